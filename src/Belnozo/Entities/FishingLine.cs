using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <param name="Wait">Seconds the line waits before the fish takes an interest.</param>
/// <param name="Approach">Seconds the player gets to line the lure up before it decides.</param>
public readonly record struct FishTiming(float Wait, float Approach)
{
    /// <summary>
    /// One fish's timing, as a pure function of the catch seed and which
    /// fish in the run this is.
    /// </summary>
    public static FishTiming At(uint seed, int index)
    {
        // Index is offset by one so the first fish of a run still mixes the golden-ratio constant
        // into the seed; the multiply wraps by design inside unchecked.
        uint h = seed ^ unchecked((uint)((index + 1) * (int)0x9E3779B1)) ^ 0x7F4A7C15u;
        static uint Draw(ref uint s)
        {
            // A fixed integer mixer: every draw advances the shared state, so the order of Float
            // calls below fixes which value becomes wait and which approach.
            s ^= s >> 16; s *= 0x85ebca6bu; s ^= s >> 13; s *= 0xc2b2ae35u; s ^= s >> 16;
            s += 0x9e3779b9u;
            return s;
        }

        // The top 24 bits over 2^24 give a float in [0, 1) with no rounding up to 1, e.g.
        // 0x80000000 >> 8 = 8388608, which is 0.5.
        float Float() => (Draw(ref h) >> 8) / 16777216f;
        // The ranges repeat FirstWait/NextWait/Approach on FishingLine; keep both in step. The
        // first fish waits 2-3 s, every later one 2.5-6 s.
        float wait = index == 0 ? 2f + Float() * (3f - 2f) : 2.5f + Float() * (6f - 2.5f);
        float approach = 1f + Float() * (2f - 1f);
        return new FishTiming(wait, approach);
    }
}

/// <summary>
/// How long the catch scene plays, and what it shows when.
/// </summary>
public sealed class CatchScene
{
    /// <summary>
    /// Moments in seconds from the start of the scene, in increasing order; FishShown, RodShown and
    /// Over compare against them, so keep the order when retuning.
    /// </summary>
    public const float YankEnd = 0.55f;
    public const float TurnStart = 0.9f;
    public const float TurnEnd = 1.5f;
    public const float HeldUp = 1.85f;
    public const float PocketStart = 3.6f;
    public const float Pocketed = 4.3f;
    public const float TurnBackStart = 4.4f;
    public const float End = 5f;
    public const string ClipId = "fish-catch";

    public FishSpecies Fish { get; }
    public int Count { get; }
    public Vector3 From { get; }
    public float Seconds { get; private set; }
    public bool Over => Seconds >= End;

    /// <summary>Latches set from outside the scene.</summary>
    public bool Chimed { get; set; }
    public bool Bagged { get; set; }

    public CatchScene(FishSpecies fish, Vector3 from, int count = 1)
    {
        Fish = fish;
        From = from;
        // Only one or two fish are ever shown; zero or negative counts become 1, and anything
        // above 2 becomes 2.
        Count = Math.Clamp(count, 1, 2);
    }

    /// <summary>
    /// Negative frames are ignored so the scene never runs backwards past a moment it has already
    /// shown.
    /// </summary>
    public void Tick(float dt) => Seconds += MathF.Max(0f, dt);

    /// <summary>Cut it short.</summary>
    public void Cut() => Seconds = End;

    public bool FishShown => Seconds < Pocketed;
    public bool RodShown => Seconds < YankEnd;
}

/// <summary>
/// One cast, from the rod tip to the fish.
///
/// The line is a state machine you drive once a frame. <see cref="Tick"/>
/// takes the three things a player does with a rod — squint, pull, reel — and
/// leaves behind where the lure is, what the fish is doing, what happened this
/// frame, and whether you are holding the line still. There is no camera, no
/// screen and no animation in here.
/// </summary>
public sealed class FishingLine
{
    public enum Stage
    {
        /// <summary>Lure arcing out to the water.</summary>
        Flying,
        /// <summary>Lure on the water, waiting for a fish to make up its mind.</summary>
        Waiting,
        /// <summary>A fish has it. Reel against it.</summary>
        Fighting,
        /// <summary>In the creel. The catch scene plays now.</summary>
        Landed,
        /// <summary>Off, or already reeled in.</summary>
        Over
    }

    // --- the line's own day, in voxels ---

    /// <summary>Seconds for the lure to travel out to its mark — the arc.</summary>
    public const float FlightSeconds = 0.55f;

    /// <summary>Metres the lure moves when the stick reads fully over.</summary>
    public const float LurePullMetres = 1.2f;

    /// <summary>The largest pull the lure ever answers to, however hard you
    /// pull.</summary>
    public const float LureTopMetres = 2f;

    /// <summary>Pull deadened at the neutral centre, for a pad whose resting
    /// point is not exact.</summary>
    public const float StillMetres = 0.05f;

    /// <summary>A pull shorter than this is not a twitch.</summary>
    public const float TwitchMinSeconds = 0.05f;

    /// <summary>A pull longer than this is not a twitch — a twitch is a flick
    /// of wrist, not a hand resting on the stick.</summary>
    public const float TwitchMaxSeconds = 0.9f;

    /// <summary>Seconds over which the fuss settles on the pull.</summary>
    public const float FussSeconds = 1f;

    /// <summary>Interest a fish starts with as it swims into range.</summary>
    public const float OpeningInterest = 0.25f;

    /// <summary>Interest a twitch adds.</summary>
    public const float TwitchInterest = 0.3f;

    /// <summary>How close the lure must be before a twitch counts as the
    /// fish hearing it. Metres, voxel-scaled.</summary>
    public const float NoticeMetres = 12f;

    /// <summary>How long the line waits before a fish comes, and how long the
    /// fish watches before it decides.</summary>
    public const float FirstWaitLow = 2f;
    public const float FirstWaitHigh = 3f;
    public const float NextWaitLow = 2.5f;
    public const float NextWaitHigh = 6f;
    public const float ApproachLow = 1f;
    public const float ApproachHigh = 2f;

    /// <summary>Seconds for a fish to fade in, and out again.</summary>
    public const float FadeInSeconds = 1.2f;
    public const float FadeOutSeconds = 0.8f;

    /// <summary>Within this range of the lure an eager fish strikes.</summary>
    public const float BiteMetres = 0.35f;

    /// <summary>How long the lure may lie still before the fish is bored.</summary>
    public static (float Low, float High) PatienceOf(int tier) => tier switch
    {
        0 => (3.6f, 5f),
        1 => (3f, 4.2f),
        _ => (2.6f, 3.6f)
    };

    /// <summary>The fuss a fish puts up with, by tier: the higher the tier,
    /// the more easily it spooks.</summary>
    public static float FussLimitOf(int tier) => tier switch
    {
        0 => 0.62f,
        1 => 0.52f,
        _ => 0.44f
    };

    /// <summary>Cruising speed, in metres per second, by fish length.</summary>
    public static float CruiseOf(FishSpecies fish) => 0.75f + fish.Length * 0.18f;

    /// <summary>Where the lure is.</summary>
    public Vector3 Lure { get; private set; }

    /// <summary>The water it landed on.</summary>
    public FishingSpot Spot { get; private set; }

    /// <summary>The bait on the hook; drives what the fish will take.</summary>
    public BaitQuality Bait { get; }

    /// <summary>The fish under it, once one has come. Null while you wait.</summary>
    public FishShadow Shadow { get; private set; }

    /// <summary>Reel gauge while fighting, 0 lost to 1 landed.</summary>
    public float Fill { get; private set; }

    /// <summary>The fish that is on, once one has taken the bait.</summary>
    public FishSpecies Hooked { get; private set; }

    /// <summary>True once a fish has taken the bait this cast.</summary>
    public bool BaitTaken { get; private set; }

    /// <summary>Seconds into the current fight.</summary>
    public float FightSeconds { get; private set; }

    /// <summary>Seconds the lure has sat still on the water.</summary>
    public float StillSeconds { get; private set; }

    /// <summary>How disturbed the water is right now — the pull, settled over
    /// <see cref="FussSeconds"/>.</summary>
    public float Fuss { get; private set; }

    /// <summary>The fish's interest; at 1 it strikes once close enough.</summary>
    public float Interest { get; private set; }

    public Stage Now { get; private set; } = Stage.Flying;

    public List<FishingEvent> Events { get; } = new();

    private float _moving;
    private readonly Vector3 _from;
    private readonly Vector3 _anchor;
    private readonly Random _random;
    private readonly Func<float, float, bool> _isWater;
    private readonly Func<FishSpecies> _picker;
    private readonly Func<FishTiming?> _timer;
    private readonly int _fishing;

    /// <summary>
    /// When set, this fish is sent instead of asking the picker or FishBook.
    /// </summary>
    internal FishSpecies Forced { get; init; }

    /// <param name="fishing">Your skill, 0-99 — how spooky you are and how
    /// keen they are to bite.</param>
    public FishingLine(Vector3 from, Vector3 anchor, FishingSpot spot, BaitQuality bait,
        Random random, Func<float, float, bool> isWater, Func<FishSpecies> picker = null,
        Func<FishTiming?> timer = null, int fishing = 0)
    {
        _picker = picker;
        _timer = timer;
        // Skill is clamped so FishingSkill always sees 0-99.
        _fishing = Math.Clamp(fishing, 0, 99);
        _from = from;
        _anchor = anchor;
        Spot = spot;
        Bait = bait;
        _random = random;
        _isWater = isWater;
        // The lure starts at the rod tip; TickFlight moves it out from there.
        Lure = from;
    }

    private bool BeginWait()
    {
        if (_timer != null)
        {
            var t = _timer();
            // A timer returning null stops fish from coming: _waiting stays false and TickFish
            // asks again next frame.
            if (t == null)
                return false;
            _wait = t.Value.Wait;
            _holdFor = t.Value.Approach;
        }
        else
        {
            // With no timer the wait comes from _random, so only a timer makes a run repeatable.
            _wait = _came == 0 ? Between(FirstWaitLow, FirstWaitHigh) : Between(NextWaitLow, NextWaitHigh);
            _holdFor = Between(ApproachLow, ApproachHigh);
        }

        _waiting = true;
        return true;
    }

    // --- the fish's approach ---

    private float _wait, _patience, _bobPhase;
    private int _came;

    /// <summary>Seconds the fish holds after it appears before it starts to
    /// judge the lure.</summary>
    private float _hold, _holdFor;
    private bool _waiting;
    /// <summary>
    /// False once the fish is leaving, even if hold time is left.
    /// </summary>
    public bool Holding => Shadow is { Leaving: false } && _hold > 0f;

    private float _fussGrace, _boredGrace;

    /// <summary>Progress of the cast's flight, 0-1.</summary>
    public float FlightProgress => Math.Clamp(_flight / FlightSeconds, 0f, 1f);

    public bool Out => Now is Stage.Flying or Stage.Waiting or Stage.Fighting;

    /// <summary>
    /// The lure's offset above the water it rides. The fight swings it; the
    /// rest is a small ripple.
    /// </summary>
    public float Bob => Now switch
    {
        Stage.Fighting => -0.18f + 0.1f * MathF.Sin(_bobPhase * 9f),
        _ => 0.05f * MathF.Sin(_bobPhase * 2.2f)
    };

    private float _flight;

    private float Between(float low, float high) => low + (float)_random.NextDouble() * (high - low);

    /// <summary>Metres to voxels: the line's reach and speeds are metres,
    /// its positions are voxel space (<see cref="WorldScale"/>).</summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>One frame of the line. <paramref name="pull"/> is where you
    /// are holding the lure: X along the stick's right, Y away from you up
    /// the water. <paramref name="presses"/> is the reel button,
    /// edge-counted.</summary>
    public void Tick(float dt, Vector2 pull, int presses)
    {
        // Events only ever hold what happened in this frame; read them after Tick and before the
        // next one.
        Events.Clear();
        // A zero or negative frame clears the events but changes nothing else.
        if (dt <= 0)
            return;
        _bobPhase += dt;

        switch (Now)
        {
            case Stage.Flying: TickFlight(dt); break;
            case Stage.Waiting:
                // Reeling while waiting brings the line in.
                if (presses > 0)
                    ReelIn();
                else
                {
                    // The lure moves before the fish thinks, so a twitch or strike is judged
                    // against this frame's lure position.
                    MoveLure(dt, pull);
                    TickFish(dt);
                }
                break;
            case Stage.Fighting: TickFight(dt, presses); break;
        }
    }

    public void ReelIn()
    {
        // Calling it again once the cast is over adds no second ReeledIn event.
        if (!Out)
            return;
        if (Shadow != null)
            Shadow.Leaving = true;
        Now = Stage.Over;
        Events.Add(FishingEvent.ReeledIn);
    }

    private void TickFlight(float dt)
    {
        _flight += dt;
        float t = FlightProgress;
        var target = Spot.Surface;
        // The lure is at the rod tip at t = 0 and on the water at t = 1; the arc term adds a lift
        // that is zero at both ends.
        var on = Vector3.Lerp(_from, target, t);

        // A low parabola.
        float arc = 4f * t * (1f - t) * V(1.6f);
        Lure = on + new Vector3(0f, arc, 0f);

        // FlightProgress clamps at 1, so a long frame lands the lure instead of overshooting it.
        if (t >= 1f)
        {
            Lure = target;
            Now = Stage.Waiting;
            Events.Add(FishingEvent.Plop);
        }
    }

    private void MoveLure(float dt, Vector2 pull)
    {
        float mag = pull.Length();
        if (mag > LureTopMetres)
            pull *= LureTopMetres / mag;
        // The pull is capped at LureTopMetres in both direction and length, e.g. (3, 4) has length
        // 5 and becomes (1.2, 1.6).
        mag = Math.Min(mag, LureTopMetres);

        // The fuss follows the pull, settling over FussSeconds.
        Fuss += (mag - Fuss) * MathF.Min(1f, dt / FussSeconds);

        // A pull within StillMetres counts as the lure lying still: boredom keeps building and no
        // movement happens.
        if (mag > StillMetres)
        {
            _moving += dt;
            StillSeconds = 0f;
            _boredGrace = 0f;
            Vector2 drift = pull * dt;
            // The pull's Y maps to world Z; pull is metres per second, converted to voxels.
            var candidate = new Vector2(Lure.X + V(drift.X), Lure.Z + V(drift.Y));
            float dist = Vector2.Distance(candidate, new Vector2(_anchor.X, _anchor.Z));
            // The lure stays on water, within reach of the anchor.
            if (dist <= V(14f) && dist >= V(2f) && _isWater(candidate.X, candidate.Y))
                Lure = new(candidate.X, Lure.Y, candidate.Y);
        }
        else
        {
            // A twitch is judged when the pull ends: the seconds it was held, _moving, must fall
            // in range.
            if (_moving >= StillMetres && _moving <= TwitchMaxSeconds)
                Twitched();
            _moving = 0f;
            StillSeconds += dt;
        }
    }

    /// <summary>One flick of the rod, judged against wherever the fish is
    /// swimming right now.</summary>
    private void Twitched()
    {
        var fish = Shadow;
        if (fish == null || fish.Leaving)
            return;

        // A twitch too far from the fish goes unheard.
        float distance = Vector2.Distance(fish.Position, LurePlane);
        if (distance > V(NoticeMetres))
            return;

        // Interest can go above 1; every other use of it either tests >= 1 or clamps it first.
        Interest += TwitchInterest * FishingSkill.BiteKeenness(_fishing);

        // A twitch close by that has not yet filled the fish's interest reads
        // as a nibble; the one that does fill it leads to the strike instead.
        if (distance < V(fish.Species.Length * 0.6f + FadeOutSeconds) && Interest < 1f)
            Events.Add(FishingEvent.Nibble);
    }

    private Vector2 LurePlane => new(Lure.X, Lure.Z);

    /// <summary>
    /// One frame of the fish's mind: waiting for one to come, letting it
    /// fade in, spooking or boring it, and steering it towards the lure.
    /// </summary>
    private void TickFish(float dt)
    {
        // No fish yet: count down a wait, starting a new one the first time through.
        if (Shadow == null)
        {
            // Waiting for the next fish in this swim.
            if (!_waiting && !BeginWait())
                return;
            _wait -= dt;
            if (_wait <= 0f)
                SendAFish();
            return;
        }

        var fish = Shadow;
        fish.Age += dt;

        if (fish.Leaving)
        {
            // A leaving fish swims off at 2.2 times cruise and steers no more; it can cross banks,
            // because Swim always lets a leaving fish through.
            fish.Alpha -= dt / FadeOutSeconds;
            Swim(fish, fish.Heading, CruiseOf(fish.Species) * 2.2f, dt, false);
            if (fish.Alpha <= 0f)
            {
                // Clearing _waiting makes the next frame start a fresh wait for the next fish.
                Shadow = null;
                _waiting = false;
            }
            return;
        }

        fish.Alpha = MathF.Min(1f, fish.Alpha + dt / FadeInSeconds);

        // Too much fuss: the fish forgives once per window, then may bolt.
        if (Fuss > FussLimitOf(fish.Species.Tier))
        {
            // Fuss above the limit first runs down any forgiveness window; the next scare roll
            // comes only once it is used up.
            if (_fussGrace > 0f)
                _fussGrace -= dt;
            else if (IsScared())
            {
                Flee(fish, FishingEvent.Spooked);
                return;
            }
            else
            {
                Forgiven++;
                _fussGrace = ForgiveSeconds;
            }
        }
        else
            _fussGrace = 0f;

        // The fish holds for a moment after it appears before it judges.
        if (_hold > 0f)
        {
            _hold -= dt;
            if (_hold > 0f)
                return;
            // Boredom is counted from the end of the hold, not from when the fish first appeared.
            StillSeconds = 0f;
            _boredGrace = 0f;
        }

        // Each time the fish forgives, its patience grows by ForgiveSeconds, so it needs a longer
        // still spell before it rolls again.
        if (StillSeconds > _patience + _boredGrace)
        {
            if (IsScared())
            {
                Flee(fish, FishingEvent.Bored);
                return;
            }
            Forgiven++;
            _boredGrace += ForgiveSeconds;
        }

        var toLure = LurePlane - fish.Position;
        float dist = toLure.Length();
        // Distance is measured from the fish's nose, half a body length ahead of its centre.
        float gap = dist - V(fish.Species.Length * 0.5f);
        if (Interest >= 1f && gap <= V(BiteMetres))
        {
            Strike(fish);
            return;
        }

        // A fish that is not yet sold circles at a distance that shrinks as
        // its interest grows, and swims faster the keener it is.
        float need = Interest >= 1f ? 0f : V(fish.Species.Length * 0.5f + 0.6f + (1f - Math.Clamp(Interest, 0f, 1f)) * 1.4f);
        float speed = CruiseOf(fish.Species) * (0.35f + 0.65f * Math.Clamp(Interest, 0f, 1f));
        float want;
        // Beyond the circling distance plus a 0.15 m margin it heads straight for the lure; inside
        // that it turns 90 degrees and swims slower, circling.
        if (dist > need + V(0.15f))
            want = MathF.Atan2(toLure.Y, toLure.X);
        else
        {
            want = MathF.Atan2(toLure.Y, toLure.X) + MathF.PI / 2f;
            speed *= 0.45f;
        }
        Swim(fish, want, speed, dt, true);
    }

    private void Swim(FishShadow fish, float want, float metresPerSecond, float dt, bool steer)
    {
        if (steer)
        {
            // The heading error is wrapped into -pi..pi so the fish turns the short way, at up to
            // 2.4 rad/s.
            float bend = MathF.IEEERemainder(want - fish.Heading, MathF.PI * 2f);
            float step = MathF.Min(MathF.Abs(bend), dt * 2.4f);
            fish.Heading += MathF.Sign(bend) * step;
        }

        // A steered fish weaves a little as it swims.
        float weave = steer ? OpeningInterest * MathF.Sin(fish.Age * 2.1f) : 0f;
        float heading = fish.Heading + weave;
        var step2 = new Vector2(MathF.Cos(heading), MathF.Sin(heading)) * V(metresPerSecond) * dt;
        var at = fish.Position + step2;

        // A leaving fish moves even over land, so it can always get far enough away to fade out.
        if (_isWater(at.X, at.Y) || fish.Leaving)
        {
            fish.Position = at;
            return;
        }

        // Where the heading runs into a bank, try to the sides until it finds water.
        ReadOnlySpan<float> shunt = [0.7f, -0.7f, 1.5f, -1.5f];
        for (int i = 0; i < shunt.Length; i++)
        {
            float h = fish.Heading + shunt[i];
            var alt = fish.Position + new Vector2(MathF.Cos(h), MathF.Sin(h)) * V(metresPerSecond) * dt;
            if (_isWater(alt.X, alt.Y))
            {
                fish.Heading = h;
                fish.Position = alt;
                return;
            }
        }
    }

    private void SendAFish()
    {
        var fish = Forced;
        // A picker returning null means the swim is empty; it is asked again every 0.05 s, and
        // FishBook is never used in that case.
        if (fish is null && _picker != null)
        {
            fish = _picker();
            if (fish is null)
            {
                _wait = 0.05f; // no more fish in this swim; try again shortly
                return;
            }
        }

        fish ??= FishBook.Pick(Spot.Water, Spot.Biome, Bait, _fishing, _random);

        // A fish comes to the lure from the water around it rather than
        // appearing beside the lure: try a ring out, then closer in.
        float metres = 3.5f + fish.Length * 0.7f;
        var anchor = LurePlane;
        for (int attempt = 0; attempt < 48; attempt++)
        {
            // The first 24 tries use the full ring, the next 16 a ring 0.55 as wide, and the last
            // 8 stay 1.2 m out.
            float radius = attempt < 24 ? V(metres) : V(metres) * FlightSeconds;
            if (attempt >= 40)
                radius = V(1.2f);
            float angle = (float)_random.NextDouble() * MathF.PI * 2f;
            var at = anchor + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
            if (!_isWater(at.X, at.Y))
                continue;

            var toLure = anchor - at;
            Shadow = new FishShadow
            {
                Species = fish,
                Position = at,
                Heading = MathF.Atan2(toLure.Y, toLure.X) + (float)(_random.NextDouble() - 0.5) * 1.2f,
                Alpha = 0f
            };
            var (lo, hi) = PatienceOf(fish.Tier);
            _patience = Between(lo, hi);
            Interest = OpeningInterest;
            StillSeconds = 0f;
            _boredGrace = 0f;
            _fussGrace = 0f;
            _waiting = false;
            _came++;
            // _hold runs from the approach time taken when the wait began.
            _hold = _holdFor;
            Events.Add(FishingEvent.FishAppeared);
            return;
        }

        _wait = Between(NextWaitLow, NextWaitHigh); // no water found around the lure; try again
    }

    private bool IsScared()
    {
        float chance = FishingSkill.ScareChance(_fishing);
        // A chance of 1 or more always scares and one of 0 or less never does; neither spends a
        // random draw.
        return chance >= 1f || (chance > 0f && _random.NextDouble() < chance);
    }

    /// <summary>Seconds of forgiveness per occurrence of fuss or boredom.</summary>
    private static float ForgiveSeconds => MathF.Max(0.1f,
        FishingTuning.Current.ForgiveWindowSeconds);

    /// <summary>Near-misses this cast: how often the fish would have left but
    /// forgave the player instead.</summary>
    public int Forgiven { get; private set; }

    private void Flee(FishShadow fish, FishingEvent why)
    {
        var away = fish.Position - LurePlane;
        // A fish sitting on the lure has no direction away from it, so it turns straight round.
        fish.Heading = away.LengthSquared() > 0.0001f
            ? MathF.Atan2(away.Y, away.X)
            : fish.Heading + MathF.PI;
        fish.Leaving = true;
        Interest = 0f;
        Events.Add(why);
    }

    private void Strike(FishShadow fish)
    {
        Hooked = fish.Species;
        BaitTaken = true;
        Now = Stage.Fighting;
        // The gauge starts at TwitchInterest, 0.3; the same constant is used here.
        Fill = TwitchInterest; // a bite gives you a little to hold the line through
        FightSeconds = 0f;

        var anchor = LurePlane;
        // The fish is put so its nose touches the lure.
        fish.Position = anchor - new Vector2(MathF.Cos(fish.Heading), MathF.Sin(fish.Heading)) *
            V(fish.Species.Length * 0.5f);

        Events.Add(FishingEvent.Strike);
    }

    /// <summary>
    /// Reeling against the fish: each press fills the gauge by the fish's
    /// gain, and after a short grace the fish drains it all the while.
    /// </summary>
    private void TickFight(float dt, int presses)
    {
        var fight = FishBook.FightOf(Hooked);
        FightSeconds += dt;

        if (presses > 0)
        {
            Fill += fight.Gain * presses;
            Events.Add(FishingEvent.Reel);
        }

        // For the first 0.6 s the fish does not pull, so an early press can only add to the gauge.
        if (FightSeconds > 0.6f)
            Fill -= fight.Drain * dt;

        if (Shadow != null)
        {
            Shadow.Age += dt;
            Shadow.Heading += MathF.Sin(Shadow.Age * 7f) * dt * 3f;
            var at = LurePlane - new Vector2(MathF.Cos(Shadow.Heading), MathF.Sin(Shadow.Heading)) *
                V(Shadow.Species.Length * 0.45f);
            Shadow.Position = at;
        }

        // Landing is checked first, so a frame where the gauge both fills and drains past zero
        // counts as landed.
        if (Fill >= 1f)
        {
            Fill = 1f;
            Now = Stage.Landed;
            Events.Add(FishingEvent.Landed);
        }
        else if (Fill <= 0f)
        {
            Fill = 0f;
            Now = Stage.Over;
            if (Shadow != null)
                Flee(Shadow, FishingEvent.Escaped);
            else
                Events.Add(FishingEvent.Escaped);
        }
    }

    /// <summary>
    /// The fish finishes swimming away after a cast has ended.
    /// </summary>
    public void TickAfter(float dt)
    {
        // Moves only a fish that is leaving; one still on the line after landing stays where it
        // is.
        var fish = Shadow;
        if (fish == null || !fish.Leaving)
            return;
        fish.Age += dt;
        fish.Alpha -= dt / FadeOutSeconds;
        Swim(fish, fish.Heading, CruiseOf(fish.Species) * 2.2f, dt, false);
        if (fish.Alpha <= 0f)
            Shadow = null;
    }
}
