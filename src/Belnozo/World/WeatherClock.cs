namespace Belnozo.World;

using Belnozo.Core;

/// <summary>
/// The sky over one stretch of ground: a quiet spell, then a storm rolled from the
/// site's ladder, ramping up, holding and winding down back to calm.
/// </summary>
public sealed class WeatherClock
{
    readonly Random _rng;

    public const int NeutralDial = 5;

    bool _fresh;

    public WeatherClock(Random random)
    {
        _rng = random;
        _fresh = true;
        Rolls = true;
    }

    public WeatherKind Current { get; private set; }
    public float Intensity { get; private set; }
    public float Strength { get; private set; }
    public float Remaining { get; private set; }
    public float Calm { get; private set; }
    public bool Summoned { get; private set; }

    /// Whether this clock draws its own weather; a clock that does not only counts
    /// its calm down.
    public bool Rolls { get; set; }

    /// Overwrite the clock with a cell's frozen state. Constructs nothing; the next
    /// tick carries on from here.
    public void Impose(WeatherKind kind, float intensity, float strength, float remaining, bool summoned)
    {
        bool clear = kind == WeatherKind.Clear;
        Current = kind;
        // A storm never reads weaker than 0.2; Clear always reads zero in every field, whatever is
        // passed.
        Intensity = clear ? 0f : Math.Clamp(intensity, 0.2f, 1f);
        Strength = clear ? 0f : Math.Clamp(strength, 0f, 1f);
        Remaining = clear ? 0f : MathF.Max(0f, remaining);
        Summoned = !clear & summoned;
        _fresh = false;
    }

    /// Set where a clock stands inside its remaining span. Constructs nothing.
    public void SetStrength(float strength, float remaining)
    {
        Strength = Math.Clamp(strength, 0f, 1f);
        Remaining = MathF.Max(0f, remaining);
    }

    /// How fierce the storm reads, re-aimed mid-storm. Constructs nothing.
    public void SetIntensity(float intensity)
        => Intensity = Math.Clamp(intensity, 0.2f, 1f);

    public void Update(float dt, WeatherSite site)
    {
        // Read once per tick, so a tuning change takes effect on the next Update, never mid-step.
        WeatherConfig cfg = WeatherTuning.Current;
        if (Current == WeatherKind.Clear)
        {
            if (!Rolls)
            {
                // A non-rolling clock only runs its calm down, floored at zero, and never starts a
                // storm itself.
                Calm = MathF.Max(0f, Calm - dt);
                return;
            }
            // The first tick on a fresh clock spends its dt drawing the calm; nothing counts down
            // until the next tick.
            if (_fresh)
            {
                // A fresh clock starts with a quiet stretch it might actually have drawn.
                Calm = DrawCalm(site, cfg);
                _fresh = false;
                return;
            }
            Calm -= dt;
            if (Calm > 0f)
            {
                return;
            }
            WeatherKind next = Roll(site, cfg);
            if (next == WeatherKind.Clear)
            {
                Calm = DrawCalm(site, cfg); // an honest run of dry days, re-rolled
                return;
            }
            Begin(next, site, cfg);
            return;
        }

        // A rolled storm keeps to what the ground here can host; summoned ones stay.
        if (!Summoned && Rolls)
        {
            // Only rolled storms re-check the ground each tick; summoned or non-rolling storms
            // keep their kind.
            if (!WeatherGates.CanHost(Current, site.Biome, site.HeightVoxels))
            {
                Current = WeatherGates.Fallback(Current); // the biome moved underfoot: gentler, not lighter
            }
            if (site.Multiplicity(Current) <= 0)
            {
                Remaining = 0f; // the sky here never reaches for it - wind it down
            }
        }

        // RampSeconds is floored at 0.01 to avoid dividing by zero; e.g. RampSeconds 4 and dt 0.5
        // move Strength by 0.125.
        float step = dt / MathF.Max(0.01f, cfg.RampSeconds);
        if (Remaining > 0f)
        {
            // Strength climbs while time remains and falls once it is spent; End runs only when
            // Strength reaches zero.
            Remaining -= dt;
            Strength = MathF.Min(1f, Strength + step);
            return;
        }

        Strength = MathF.Max(0f, Strength - step);
        if (Strength <= 0f)
        {
            End(site, cfg);
        }
    }

    public SummonResult Summon(WeatherKind kind, float seconds, WeatherSite site)
    {
        if (kind == WeatherKind.Clear)
        {
            // Clearing winds the current storm down; clearing while already clear does nothing.
            if (Current != WeatherKind.Clear)
            {
                Remaining = 0f;
            }

            return SummonResult.Accepted;
        }
        // A tornado must not dig into a mountainside; nothing else refuses ground.
        if (kind == WeatherKind.Tornado && WeatherGates.IsMountain(site.Biome, site.HeightVoxels))
        {
            return SummonResult.RefusedMountains;
        }
        Current = kind;
        // Summoned storms always read full intensity; Strength is left alone and ramps up from
        // where it was.
        Intensity = 1f;
        Remaining = MathF.Max(0f, seconds);
        Summoned = true;
        return SummonResult.Accepted;
    }

    /// Keep the current storm standing at full strength for at least this long.
    /// Never begins one in calm.
    public void Stand(float seconds)
    {
        if (Current == WeatherKind.Clear)
        {
            return;
        }
        Strength = 1f;
        Remaining = MathF.Max(Remaining, seconds);
    }

    /// Call the sky down to calm for at least this long; whatever storm is in the
    /// sky goes with it.
    public void Hush(float seconds)
    {
        Current = WeatherKind.Clear;
        Intensity = 0f;
        Strength = 0f;
        Remaining = 0f;
        Summoned = false;
        _fresh = false;
        Calm = MathF.Max(Calm, seconds);
    }

    /// Step the current kind down its own ladder one rung in place, keeping the
    /// timer; Clear stays Clear.
    public void Demote()
    {
        if (Current != WeatherKind.Clear)
        {
            Current = WeatherGates.Fallback(Current);
        }
    }

    void Begin(WeatherKind kind, WeatherSite site, WeatherConfig cfg)
    {
        float sev = Math.Clamp(site.Severity, 0f, 1f);
        Current = kind;
        // Severity 0.5 gives 0.675 plus a jitter of up to 0.1 either way, clamped to 0.2 to 1.
        Intensity = Math.Clamp(0.35f + 0.65f * sev + (Next() * 0.2f - 0.1f), 0.2f, 1f);
        // For example, a mean of 100 seconds at severity 0.5 gives 100 x 1.0 x (0.75 to 1.25), so
        // 75 to 125 seconds.
        Remaining = cfg.ConditionMeanSeconds.Of(kind) * (0.7f + 0.6f * sev) * (0.75f + 0.5f * Next());
        Summoned = false;
    }

    void End(WeatherSite site, WeatherConfig cfg)
    {
        Current = WeatherKind.Clear;
        Intensity = 0f;
        Strength = 0f;
        Remaining = 0f;
        Summoned = false;
        // A non-rolling clock ends with no calm, so Hush or a summon decides what comes next.
        Calm = Rolls ? DrawCalm(site, cfg) : 0f;
        _fresh = false;
    }

    WeatherKind Roll(WeatherSite site, WeatherConfig cfg)
    {
        // A dial of zero or less turns the sky off entirely: every roll comes up clear.
        if (site.Dial <= 0)
        {
            return WeatherKind.Clear;
        }
        float sev = Math.Clamp(site.Severity, 0f, 1f);
        Span<float> weights = stackalloc float[Kinds.Length];
        float total = 0f;
        for (int i = 0; i < Kinds.Length; i++)
        {
            WeatherKind kind = Kinds[i];
            LadderRung rung = cfg.Ladder.Of(kind);
            // The weight rises or falls with severity away from the rung's Floor and never goes
            // below zero.
            float weight = MathF.Max(0f, rung.Base + rung.PerSeverity * (sev - rung.Floor));
            if (!WeatherGates.CanHost(kind, site.Biome, site.HeightVoxels))
            {
                weight = 0f; // the rung stays where it is; it simply cannot be here
            }
            // Negative multiplicities count as zero; a kind listed twice is weighted twice.
            weight *= Math.Max(0, site.Multiplicity(kind));
            weights[i] = weight;
            total += weight;
        }
        float clear = cfg.ClearWeight * Math.Max(0, site.Multiplicity(WeatherKind.Clear));
        total += clear;
        if (total <= 0f)
        {
            return WeatherKind.Clear;
        }
        // Clear's weight is added to the total but has no slot in the loop; a draw that passes
        // every storm weight lands on Clear.
        float draw = Next() * total;
        for (int i = 0; i < Kinds.Length; i++)
        {
            draw -= weights[i];
            // The weights[i] check stops a zero-weight kind from being returned when draw is
            // already negative.
            if (draw < 0f && weights[i] > 0f)
            {
                return Kinds[i];
            }
        }
        return WeatherKind.Clear;
    }

    float DrawCalm(WeatherSite site, WeatherConfig cfg)
    {
        float sev = Math.Clamp(site.Severity, 0f, 1f);
        float dial = site.Dial <= 0
            ? 1f
            : (float)NeutralDial / site.Dial;
        // Exponential draw: -mean x ln(1 - u). With mean 60, severity 0.6 and dial 5 the scale is
        // 60, so u = 0.5 gives about 41.6 seconds, floored at CalmMinSeconds.
        float span = -(cfg.CalmMeanSeconds * (1.6f - sev) * dial) * MathF.Log(1f - Next());
        return MathF.Max(cfg.CalmMinSeconds, span);
    }

    float Next()
    {
        // Capped just below 1 so Log(1 - u) never receives zero and never returns infinity.
        return MathF.Min(0.99999994f, (float)_rng.NextDouble());
    }

    static readonly WeatherKind[] Kinds =
    [
        WeatherKind.LightRain, WeatherKind.Storm, WeatherKind.Blizzard,
        WeatherKind.Tornado, WeatherKind.LightningStorm, WeatherKind.AcidRain,
    ];

}

/// <summary>
/// Decides when the next storm is due: an exponential wait, in units of
/// MeanSeconds, drawn from its own random stream.
/// </summary>
public sealed class StormClock
{
    readonly Random _rng;
    float _due;

    public StormClock(Random random)
    {
        _rng = random;
        // Any negative _due means no wait has been drawn yet; setting MeanSeconds to zero or less
        // resets it.
        _due = -1f; // unset: draw the first wait on the first tick
    }

    /// Mean seconds between storms. Zero or less disables the storms outright.
    public float MeanSeconds { get; set; }

    public bool Tick(float dt)
    {
        if (MeanSeconds <= 0f)
        {
            _due = -1f;
            return false;
        }
        if (_due < 0f)
        {
            _due = Draw();
        }

        // _due is measured in units of the mean, so changing MeanSeconds mid-wait rescales the
        // time left rather than restarting it.
        _due -= dt / MeanSeconds;
        if (_due > 0f)
        {
            return false;
        }
        // Fires at most once per tick; when a large dt covers several waits, the surplus is lost.
        _due = Draw();
        return true;
    }

    float Draw()
    {
        return -MathF.Log(1f - MathF.Min(0.99999994f, (float)_rng.NextDouble()));
    }
}
