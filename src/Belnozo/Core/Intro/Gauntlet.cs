namespace Belnozo.Core.Intro;

public sealed class Gauntlet
{
    public const float HullRadius = 1f;
    public const float BoltWarningSeconds = 1.4f;
    public const float CrashShove = 8.5f;
    public const float FlotsamShove = 2.5f;
    public const float WindInsetMetres = 4f;
    public const float SharkRadius = 3f;
    public const float SharkScale = 3f;
    public const float SharkLeapSeconds = 1.8f;
    public const float SharkArrivalPhase = 0.92f;
    /// <summary>
    /// This is SharkArrivalPhase times SharkLeapSeconds: 0.92 of 1.8 seconds.
    /// </summary>
    public const float SharkLeadSeconds = 1.656f;
    public const float SharkFinSeconds = 1.8f;
    public const float SharkPeakMetres = 9f;
    public const float SharkStrikeMetres = 3.5f;

    private readonly IntroConfig _config;
    private int _first;

    /// <summary>0 when the shark leaps, 1 when it is back under; measured at cruising pace.</summary>
    public float SharkPhase(in Hazard shark, float along) =>
        ((along - shark.Along) / MathF.Max(0.1f, Cruise) + SharkLeadSeconds) / SharkLeapSeconds;

    /// <summary>Where across a leaping shark is at a phase of its leap, and how high above the water.</summary>
    public static (float Across, float Height) SharkAt(in Hazard shark, float phase) =>
        (shark.Across - shark.Leap * (1f - phase), 4f * SharkPeakMetres * phase * (1f - phase));

    /// <summary>Every shark the hull has come up to this step, in the order it came to them; cleared at the top of each step so
    /// that calm water reads as calm water rather than as the last pitch.</summary>
    public List<int> SharkLeaps { get; } = new List<int>();

    /// <summary>Every shark that went back under this step.</summary>
    public List<int> SharkDives { get; } = new List<int>();

    private readonly HashSet<int> _broken = new HashSet<int>();
    private readonly HashSet<int> _struck = new HashSet<int>();

    public List<GauntletCrash> Crashes { get; } = new List<GauntletCrash>();

    /// <summary>Every bolt that came down this step, whether or not it hit.</summary>
    public List<int> Strikes { get; } = new List<int>();

    public Gauntlet(GauntletCourse course, IntroConfig config, float speed)
    {
        Course = course;
        _config = config;
        Cruise = speed;
        Speed = speed;
    }

    public GauntletCourse Course { get; }

    /// <summary>The pace the helm is asked to hold, without the throttle.</summary>
    public float Cruise { get; }
    public float Speed { get; private set; }

    /// <summary>The fastest the ship may be driven, which is the cruising speed plus whatever the throttle has been given.</summary>
    public float Fastest => Cruise * (1f + _config.ThrottleShare);

    /// <summary>Where, relative to the hurry it may still make, the throttle is being held: 0 a comfortable cruise, 1 flat out.</summary>
    public float Hurry => _config.ThrottleShare > 0f ? Math.Clamp((Speed - Cruise) / (Cruise * _config.ThrottleShare), 0f, 1f) : 0f;

    public float Along { get; private set; }
    public float Across { get; private set; }
    public float AcrossSpeed { get; private set; }
    public float Wind { get; private set; }
    public float Grace { get; private set; }
    public float SwingSpeed =>
        _config.SteerMetresPerSecondSquared / MathF.Max(0.1f, _config.SteerDamping);

    public float Heading =>
        Math.Clamp(MathF.Atan2(AcrossSpeed, Speed) * 1.5f, -0.6f, 0.6f);

    public bool IsBroken(int index) => _broken.Contains(index);

    public bool HasStruck(int index) => _struck.Contains(index);

    /// <summary>0 a long way off and 1 at the hazard, so the telegraph grows as the gap closes.</summary>
    public float Warning(int index)
    {
        const float lead = BoltWarningSeconds;
        var hazard = Course.Hazards[index];
        // Time to the hazard is measured at cruising pace, so the throttle does not change when
        // the warning starts.
        float time = (hazard.Along - Along) / MathF.Max(0.1f, Cruise);
        return time > lead || _struck.Contains(index) ? 0f : Math.Clamp(1f - time / lead, 0f, 1f);
    }

    public void Reset()
    {
        Wind = 0f;
        Grace = 0f;
        AcrossSpeed = 0f;
        Across = 0f;
        Along = 0f;
        Speed = Cruise;
        _first = 0;
        _broken.Clear();
        _struck.Clear();
        Crashes.Clear();
        Strikes.Clear();
    }

    public void Step(float dt, float helm, float throttle = 0f)
    {
        // Per-step event lists are cleared before the zero-time check, so a paused step reports
        // nothing rather than repeating the last events.
        Crashes.Clear();
        Strikes.Clear();
        SharkLeaps.Clear();
        SharkDives.Clear();
        if (dt <= 0f)
        {
            return;
        }

        float was = Along;
        float fastest = Cruise * (1f + Math.Clamp(throttle, -1f, 1f) * _config.ThrottleShare);
        float accelerate = _config.ThrottleMetresPerSecondSquared * dt;

        // Speed moves toward the throttle's target by at most ThrottleMetresPerSecondSquared per
        // second, so a change of throttle eases in rather than jumping.
        Speed = Math.Clamp(fastest, Speed - accelerate, Speed + accelerate);

        float aground = MathF.Abs(Across) - _config.CourseHalfWidthMetres;
        // Wind starts WindInsetMetres inside the channel edge and ramps smoothly to full over
        // WindRampMetres plus that inset; with half width 10 and an inset of 4 it begins at 6
        // across.
        Wind = aground <= -WindInsetMetres
            ? 0f
            : Smooth((aground + WindInsetMetres) / MathF.Max(0.1f, _config.WindRampMetres + WindInsetMetres));
        // The push always points back toward the middle; at exactly zero across the sign is zero
        // and there is no push.
        float strength = -MathF.Sign(Across) * Wind * _config.WindMetresPerSecondSquared;
        float thrust = Math.Clamp(helm, -1f, 1f) * _config.SteerMetresPerSecondSquared;

        // Damping pulls across speed toward thrust over damping, so steady full helm settles at
        // SwingSpeed.
        AcrossSpeed += (thrust + strength - AcrossSpeed * _config.SteerDamping) * dt;
        Across += AcrossSpeed * dt;
        Along += Speed * dt;
        Grace = MathF.Max(0f, Grace - dt);
        // Collide needs the previous along position so that shark leaps and dives are caught when
        // a step jumps past the phase boundary.
        Collide(was);
    }

    private void Collide(float was)
    {
        var hazards = Course.Hazards;
        float bank = Heading;
        float cos = MathF.Cos(bank);
        float sin = MathF.Sin(bank);

        // Hazards sorted by along are skipped for good once 14 metres plus their radius behind, so
        // _first only ever moves forward until Reset.
        while (_first < hazards.Count && hazards[_first].Along + hazards[_first].Radius + 14f < Along)
        {
            _first++;
        }

        for (int i = _first; i < hazards.Count; i++)
        {
            var hazard = hazards[i];
            // A shark leaps SharkLeadSeconds before the hull reaches it, so it must be checked
            // that far ahead; other hazards only 4 metres ahead.
            float about = hazard.Kind == HazardKind.Shark ? SharkLeadSeconds * Cruise + 4f : 4f;
            if (hazard.Along - hazard.Radius - about > Along)
            {
                // Hazards are sorted along the course, so once even a shark's lead is out of reach nothing further can be.
                if (hazard.Along - hazard.Radius - SharkLeadSeconds * Cruise - 6f > Along)
                {
                    return;
                }
                continue;
            }

            if (_broken.Contains(i))
            {
                continue;
            }

            if (hazard.Kind == HazardKind.Shark)
            {
                float before = SharkPhase(in hazard, was);
                float now = SharkPhase(in hazard, Along);

                // Crossing phase 0 or 1 between the two positions fires each event once, even at a
                // large dt.
                if (before < 0f && now >= 0f) SharkLeaps.Add(i);
                if (before < 1f && now >= 1f) SharkDives.Add(i);

                // The strike uses where the shark actually is now, and only while it is low enough to reach the hull.
                if (now >= 0f && now <= 1f && !_struck.Contains(i) && Grace <= 0f)
                {
                    var (across, height) = SharkAt(in hazard, now);
                    if (height < SharkStrikeMetres)
                    {
                        foreach (float forward in HullCircles)
                        {
                            float bowAlong = Along + forward * cos, gy = Across + forward * sin;
                            float alongGap = bowAlong - hazard.Along, crossGap = gy - across;
                            float blow = SharkRadius + HullRadius;
                            if (alongGap * alongGap + crossGap * crossGap >= blow * blow) continue;
                            _struck.Add(i);
                            // The shark's shove follows the direction of its leap, not which side
                            // the hull hit.
                            Land(i, hazard, bowAlong, gy, _config.SharkDamage, 5.95f * MathF.Sign(hazard.Leap));
                            break;
                        }
                    }
                }
            }
            else if (hazard.Kind == HazardKind.Bolt)
            {
                // A bolt fires once, when the hull passes its along position, and is marked struck
                // whether or not it hits.
                if (_struck.Contains(i) || Along < hazard.Along)
                {
                    continue;
                }

                _struck.Add(i);
                Strikes.Add(i);
                // Only distance across counts for a bolt; it hits anywhere within its radius plus
                // half a metre of the hull's line.
                if (Grace <= 0f && MathF.Abs(Across - hazard.Across) < hazard.HitRadius + 0.5f)
                {
                    Land(i, hazard, hazard.Along, Across, _config.LightningDamage, 0f);
                }
            }
            else
            {
                // While in grace only breakable debris is still touched, so it shatters without costing anything.
                if (Grace > 0f && !hazard.Breaks)
                {
                    continue;
                }

                foreach (float forward in HullCircles)
                {
                    float bowAlong = Along + forward * cos;
                    float aboveHazard = Across + forward * sin;
                    float alongGap = bowAlong - hazard.Along;
                    float acrossGap = aboveHazard - hazard.Across;
                    float limit = hazard.HitRadius + HullRadius;
                    if (alongGap * alongGap + acrossGap * acrossGap >= limit * limit) continue;

                    if (hazard.Breaks)
                    {
                        // Breakable debris is marked broken even during grace, so it is never
                        // tested again.
                        _broken.Add(i);
                        if (Grace > 0f)
                        {
                            break;
                        }

                        Land(i, hazard, bowAlong, aboveHazard, _config.FlotsamDamage,
                            FlotsamShove * MathF.Sign(acrossGap == 0f ? 1f : acrossGap));
                        break;
                    }

                    Land(i, hazard, bowAlong, aboveHazard, _config.WreckDamage,
                        CrashShove * MathF.Sign(acrossGap == 0f ? (Across >= 0f ? 1f : -1f) : acrossGap));
                    break;
                }
            }
        }
    }

    /// <summary>Records a crash as a share of the hull, starts the grace period and shoves the hull aside.</summary>
    private void Land(int index, Hazard hazard, float along, float across, float share, float shove)
    {
        // Damage is a share of ship health; health is floored at 0.1 so a zero health cannot
        // divide by zero.
        Crashes.Add(new GauntletCrash(index, hazard, along, across, share / MathF.Max(0.1f, _config.ShipHealth)));
        Grace = _config.CrashGraceSeconds;
        // A shove replaces the across speed rather than adding to it; a shove of zero leaves
        // steering alone.
        if (shove != 0f) AcrossSpeed = shove;
    }

    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>The hull is tested as three circles: bow, middle and stern.</summary>
    public static readonly float[] HullCircles = { 2.2f, 0f, -2.2f };
}
