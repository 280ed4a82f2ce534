/*
 * Computes the Serpent's body pose as a stateless function of one SerpentMoment, with every tuning
 * number held in named constants and readonly tables. PoseOf is the entry point: it returns the
 * flat pose for a dead Serpent, otherwise it tries the playing clip's name, then the bite windup
 * or recovery state, and falls back to the resting pose raised by the moment's lift. Each curve
 * turns clip progress (0..1) into pose fields by multiplying clamped smoothstep ramps, each ramp
 * covering its own window of that progress.
 */
using System.Numerics;
using Belnozo.Animation;

namespace Belnozo.Entities;

/// <summary>
/// The Serpent's whole moveset as <b>pure data and pure functions</b> - no Mob, no world, no GameRoot. The windups,
/// the strikes and the cooldowns live here as tables with names, and the pose curves are these static methods,
/// handed the wind phase as plain floats.
/// </summary>
public static class SerpentMoves
{
    /// <summary>
    /// Head heights and pitches that the curves blend between: the resting head, the lowered spit
    /// head and the skyward venomfall head.
    /// </summary>
    public const float RaisedRise = 1.4f;
    public const float RaisedPitch = -0.3f;
    public const float SpitRise = 0.45f;
    public const float SkyRise = 2.7f;
    public const float SkyPitch = 1.45f;

    /// <summary>Bite styles the Serpent rotates through.</summary>
    public const int BiteStyles = 4;

    /// <summary>
    /// Double modulo keeps the index in 0..7 even for negative counts, so bites = -1 picks
    /// BiteOrder[7] = 2 and bites = 9 picks BiteOrder[1] = 1.
    /// </summary>
    public static int BiteStyleOf(int bites) => BiteOrder[((bites % BiteOrder.Length) + BiteOrder.Length) % BiteOrder.Length];

    /// <summary>
    /// Windup fraction where the coil-back ends and the strike starts; the strike then runs 0.24
    /// more, reaching full extension at p = 0.96.
    /// </summary>
    public const float StrikeFrom = 0.72f;

    // tailswipe-mob phases, one number per moment, all as fractions of its own 3.0s clock.
    public const float SwipeInnerMetres = 2.5f;
    public const float SwipeOuterMetres = 10f;

    public const float SwipeDamageScale = 1.8f;
    public const float SwipeKnockBlocks = 10f;
    /// <summary>
    /// Fractions of the 3 s swipe clock, so the warning spans 0.53 s to 1.58 s and the hit lands at
    /// 0.56 × 3 = 1.68 s.
    /// </summary>
    public const float SwipeWarnFrom = 0.176f;
    public const float SwipeWarnTo = 0.52800006f;
    public const float SwipeAt = 0.56f;
    public const float SwipeSeconds = 3f;

    // venomspit.
    public const float Stretch = 0.8f;

    /// <summary>
    /// Windows read by TailSwipePose; the sweep starts 0.016 after the draw ends, and the coil
    /// starts exactly when the sweep ends.
    /// </summary>
    public const float DrawFrom = 0.224f;
    public const float DrawTo = 0.48000002f;
    public const float SweepFrom = 0.49600002f;
    public const float SweepTo = 0.64000005f;

    public const float CoilFrom = 0.64000005f;
    public const float CoilTo = 0.73333335f;
    public const float SettleFrom = 0.7833333f;
    public const float SettleTo = 0.98333335f;

    /// <summary>The swipe's beats as fractions of its clip: the lash begins at the end of the draw,
    /// is done when the coil begins, the coil winds, and it is held until the body settles.</summary>
    public const float SweepStart = SweepFrom;
    public const float SwipeStart = SweepTo;
    /// <summary>
    /// Works out to about 0.093 of the clip for the coil and 0.05 of hold before settling.
    /// </summary>
    public const float CoilHold = CoilTo - CoilFrom;
    public const float CoilReturn = SettleFrom - CoilTo;
    public const float HitTime = SwipeAt;
    public const float Duration = 1f;

    /// <summary>How high the resting head stands.</summary>
    public const float RestRise = RaisedRise;

    public const float LashDirection = 1f;
    public const float CoilDirection = -1f;

    public const float CoilInnerMetres = 3.2f;
    public const float CoilOuterMetres = 4.8f;
    public const float CoilStackMetres = 1.4f;

    // tailwhack-mob.
    public const float LashReachMetres = 8.8f;
    public const float LashDrawnShare = 0.85f;
    public const float LashRunOutBy = 0.45f;
    public const float LashBow = 2.2f;
    public const float LashFlexTurns = 0.15f;
    public const float LashLiftMetres = 1.6f;
    public const float LashCockShare = 0.3f;

    // venomfall.
    public const float FallCooldownSeconds = 30f;
    public const float FallOpeningSeconds = 4f;
    public const int FallSpotsFirst = 12;
    public const int FallSpotsMost = 18;
    public const float FallCircleMetres = 3f;
    public const float FallTelegraphSeconds = 2f;
    public const float FallPuddleSeconds = 15f;
    public const float FallScatterMetres = 18f;
    public const float FallApartMetres = 5.2f;

    public const float FallDamageScale = 0.9f;

    public const float FallPulseSeconds = 0.5f;

    public const float FallPoisonShare = 0.4f;

    public const float FallPoisonLeast = 2f;
    public const float FallPoisonSeconds = 3f;
    public const float FallVomitFrom = 0.34f;
    public const float FallVomitTo = 0.72f;
    public const string TailSwipeClip = "tailswipe-mob";
    public const string VenomFallClip = "venomfall-mob";
    public const string VenomSpitClip = "venomspit";
    public const string EnrageClip = "enrage";
    public const string TailWhackClip = "tailwhack-mob";

    public const float StrikeUpMetres = 5.5f;

    public const float LiftNearMetres = 9f;

    public const float LiftPerSecond = 9f;
    public const float WhackLengthMetres = 5.5f;
    public const float WhackPadMetres = 2f;
    public const float WhackTallMetres = 3.5f;

    public const float WhackDamageScale = 1.4f;

    public const float WhackThrowMetres = 24f;
    public const float WhackLiftMetres = 9f;
    /// <summary>
    /// The warning covers the raise and cock, and the hit at 0.68 falls midway through the 0.58 to
    /// 0.78 lash window.
    /// </summary>
    public const float WhackWarnFrom = 0.14f;

    public const float WhackWarnTo = 0.66f;
    public const float WhackAt = 0.68f;
    public const float WhackRaiseFrom = 0.06f;
    public const float WhackRaiseTo = 0.3f;
    public const float CockFrom = 0.1f;
    public const float CockTo = 0.46f;
    public const float LashFrom = 0.58f;
    public const float LashTo = 0.78f;
    public const float DropFrom = 0.78f;
    public const float DropTo = 0.92f;
    public const float CockTurns = -0.12f;
    public const float LashLagTurns = 0.18f;

    public const float WhackRaiseMetres = 2.4f;

    public const float TailZoneMetres = 6f;
    public const float TailFocusReachMetres = 9f;

    public const float TailFocusBlows = 3f;
    public const float TailFocusSlack = 0.5f;
    public const float TailFocusDrainPerSecond = 0.35f;
    public const float WhackCooldownSeconds = 7f;
    public const float LookAheadMetres = 4f;

    public const float LiftNose = 0.22f;

    /// <summary>
    /// Starts at 85 % of full length and ramps to 100 % by sweep 0.45, staying there after.
    /// </summary>
    public static float LashExtent(float sweep) => LashDrawnShare + (1f - LashDrawnShare) * Smooth(sweep / LashRunOutBy);

    /// <summary>
    /// Radius grows fast near the lead and flattens toward reach; at along 0.5 it covers 1 -
    /// 0.5^2.2 ≈ 78 % of the distance.
    /// </summary>
    public static float LashRadius(float along, float lead, float reach) => lead + (reach - lead) * (1 - MathF.Pow(1 - Math.Clamp(along, 0f, 1f), LashBow));

    /// <summary>
    /// Bulge is zero at sweep 0 and 1; the 1.6 exponent moves the peak to sweep ≈ 0.65 instead of
    /// 0.5.
    /// </summary>
    public static float LashFlex(float sweep) => MathF.Sin(MathF.PI * MathF.Pow(Math.Clamp(sweep, 0f, 1f), LashLiftMetres));

    public static SerpentPose PoseOf(in SerpentMoment m)
    {
        if (!m.Alive) return SerpentPose.Flat;
        // A clip name that matches none of the five cases falls through to the bite-state checks
        // below.
        if (m.Clip.Length > 0)
        {
            var p = Math.Clamp(m.ClipProgress, 0f, 1f);
            switch (m.Clip)
            {
                case TailSwipeClip: return TailSwipePose(p);
                case VenomFallClip: return VenomFallPose(p);
                case VenomSpitClip: return VenomSpitPose(p);
                case EnrageClip: return EnragePose(p);
                case TailWhackClip: return TailWhackPose(p, m.Lift);
            }
        }
        // Windup and recovery share one curve; the blow count picks the style through BiteOrder.
        if (m.State == MobState.Windup) return BitePose(BiteStyleOf(m.Blow), Math.Clamp(m.Windup, 0f, 1f), m.ReachMetres, false, m.Lift);
        if (m.State == MobState.Recover && m.Recover > 0f) return BitePose(BiteStyleOf(m.Blow), Math.Clamp(m.Recover, 0f, 1f), m.ReachMetres, true, m.Lift);
        return RaisedBy(m.Lift);
    }

    /// <summary>The resting pose, lifted by <paramref name="lift"/>.</summary>
    public static SerpentPose RaisedBy(float lift)
    {
        // Below this threshold the shared Raised pose is returned instead of building a new one.
        if (lift <= 0.0001f) return SerpentPose.Raised;
        // Nose tip stops growing at lift 1; lift 0.5 gives rise 1.9 and pitch -0.3 + 0.11 = -0.19.
        return new SerpentPose(RaisedRise + lift, RaisedPitch + LiftNose * Math.Min(1f, lift), 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
    }

    /// <summary>
    /// Clamped smoothstep: input beyond 0..1 holds its end value, which lets each ramp be written
    /// as an unbounded (t - from) / span.
    /// </summary>
    private static float Smooth(float x) { x = Math.Clamp(x, 0f, 1f); return x * x * (3 - 2 * x); }
    /// <summary>
    /// Cubic ease-out, used for recovery so the head leaves the strike fast and slows into rest.
    /// </summary>
    private static float EaseOut(float x) { x = Math.Clamp(x, 0f, 1f); return 1 - (1 - x) * (1 - x) * (1 - x); }
    private static float Between(float a, float b, float x) => a + ((b - a) * x);

    /// <summary>One strike, parameterised by the bite style it belongs to.</summary>
    public static SerpentPose BitePose(int style, float p, float reachMetres, bool recovering, float lift = 0f)
    {
        // An out-of-range style is clamped to the nearest table entry rather than throwing.
        var style1 = Bites[Math.Clamp(style, 0, Bites.Length - 1)];
        // Reach below 1 is treated as 1, so Peak is a minimum lunge.
        var peak = MathF.Max(1f, reachMetres) * style1.Peak;

        lift = MathF.Max(0f, lift);
        var c = Math.Min(1f, lift);
        var top = RaisedRise + lift;
        // Taken from RaisedBy so recovery ends exactly on the resting pitch for this lift.
        var restPitch = RaisedBy(lift).Pitch;
        var strikeRise = style1.StrikeRise + lift;
        // As lift approaches 1 the strike pitch moves from the style's own value toward -0.15.
        var strikePitch = Between(style1.StrikePitch, -0.15f, c);

        if (!recovering)
        {
            // w ramps over 0..0.72 and x over 0.72..0.96, so each field first coils toward its
            // rear value and then blends to the strike; at p = 0.36, w = 0.5 and x = 0.
            var w = Smooth(p / StrikeFrom);
            var x = Smooth((p - StrikeFrom) / 0.23999998f);
            return new SerpentPose(
                Rise: Between(top + (style1.Rear * w), strikeRise, x),
                Pitch: Between(restPitch + (CockFrom * w), strikePitch, x),
                Lunge: Between(-style1.Back * w, peak, x),
                Side: Between(style1.SideCoil * w, style1.SideStrike, x),
                Yaw: 0, Swipe: 0, Sweep: 0, Whack: 0, WhackLift: 0, Coil: 0);
        }

        // Recovery runs from the strike values back to rest, with lunge and side shrinking to
        // zero.
        var e = EaseOut(p);
        return new SerpentPose(
            Rise: Between(strikeRise, top, e),
            Pitch: Between(strikePitch, restPitch, e),
            Lunge: peak * (1f - e),
            Side: style1.SideStrike * (1f - e),
            Yaw: 0, Swipe: 0, Sweep: 0, Whack: 0, WhackLift: 0, Coil: 0);
    }

    public static SerpentPose TailWhackPose(float t, float lift = 0f)
    {
        // Rises over 0.06..0.3 and falls over 0.78..0.92, so it is 1 through the cock and lash.
        var toCurse = Smooth((t - WhackRaiseFrom) / (WhackRaiseTo - WhackRaiseFrom)) * (1f - Smooth((t - DropFrom) / (DropTo - DropFrom)));
        var cock = Smooth((t - CockFrom) / (CockTo - CockFrom));
        var lash = Smooth((t - LashFrom) / (LashTo - LashFrom));
        // Cocks back to -0.12 and then lashes; at the end of the clip the total is -0.12 + 1.12 =
        // 1 turn.
        var turns = (CockTurns * cock) + (1.12f * lash);

        var rest = RaisedBy(lift);
        // Head bobs up by at most 0.35 at mid-lash, back to rest when the lash completes.
        var rise = rest with { Rise = rest.Rise + (TailFocusDrainPerSecond * MathF.Sin(MathF.PI * lash)) };

        return rise with { Whack = turns, WhackLift = toCurse };
    }

    public static SerpentPose TailSwipePose(float t)
    {
        // Settle falls from 1 to 0 over 0.78..0.98 and multiplies the retreat, reach and draw
        // ramps, returning them to rest at the end.
        var settle = 1f - Smooth(((t - SettleFrom)) / (SettleTo - SettleFrom));
        // Head drops from RaisedRise to 0 over the first 0.16 while yaw swings up to a half turn
        // starting 0.048 later.
        var retreat = Smooth(t / 0.16000001f) * settle;
        var reach = Smooth((t - 0.048f) / 0.16000001f) * settle;
        var draw = Smooth((t - DrawFrom) / (DrawTo - DrawFrom)) * settle;
        var sweep = Smooth((t - SweepFrom) / (SweepTo - SweepFrom));
        var coil = Smooth((t - CoilFrom) / (CoilTo - CoilFrom));
        // Sweep and coil are forced to 0 whenever draw is near zero, so once settled they do not
        // stay at their finished value of 1.
        return new SerpentPose(
            Rise: RaisedRise * (1f - retreat),
            Pitch: Between(RaisedPitch, -0.05f, retreat),
            Lunge: 0,
            Side: 0,
            Yaw: MathF.PI * reach,
            Swipe: draw,
            Sweep: draw > 0.0001f ? sweep : 0f,
            Whack: 0, WhackLift: 0,
            Coil: draw > 0.0001f ? coil : 0f);
    }

    public static SerpentPose VenomFallPose(float t)
    {
        // Rises over 0..0.28, holds, and drops back over 0.74..0.96.
        var lift = Smooth(t / 0.28f) * (1f - Smooth((t - 0.74f) / 0.22f));
        // Hard on/off window 0.34..0.72, with no easing.
        var vomiting = t >= FallVomitFrom && t <= FallVomitTo ? 1f : 0f;

        // The fourth field shakes at sin(70t), about four cycles across the vomit window, scaled
        // by the lift.
        return new SerpentPose(
            RaisedRise + ((SkyRise - RaisedRise) * lift),
            Between(RaisedPitch, SkyPitch, lift),
            -0.6f * lift,
            TailFocusDrainPerSecond * lift * vomiting * MathF.Sin(t * 70),
            0, 0, 0, 0, 0, 0);
    }

    public static SerpentPose VenomSpitPose(float t)
    {
        // Track lowers the head to SpitRise by 0.3 and releases it over 0.55..1.
        var track = Smooth(t / 0.30f) * (1f - Smooth((t - 0.55f) / 0.45f));
        // Welling peaks near 0.55..0.58 and briefly raises and tips the head while adding lunge.
        var welling = Smooth((t - 0.45f) / 0.10f) * (1f - Smooth((t - 0.58f) / 0.30f));

        return new SerpentPose(
            Between(RaisedRise, SpitRise, track) + (0.5f * welling),
            Between(RaisedPitch, -0.2f, track) + (0.45f * welling),
            welling,
            0, 0, 0, 0, 0, 0, 0);
    }

    public static SerpentPose EnragePose(float t)
    {
        // Single sine arc, peaking at t = 0.5 with rise 2.2 and back to rest at both ends.
        var flex = MathF.Sin(MathF.PI * Math.Clamp(t, 0f, 1f));
        return new SerpentPose(RaisedRise + ((2.2f - RaisedRise) * flex), Between(RaisedPitch, 0.5f, flex), -0.4f * flex, 0, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>Whether a point lies in the flat ring around the head, within the given height of it.</summary>
    public static bool InSwipeRing(Vector3 head, Vector3 point, float innerVoxels, float outerVoxels, float tallVoxels)
    {
        // Vertical gap is tested separately from flat distance, giving a cylindrical ring; both
        // distance bounds are inclusive.
        var offset = point - head;
        var up = MathF.Abs(offset.Y);
        offset.Y = 0f;
        var flat = offset.Length();
        return flat >= innerVoxels && flat <= outerVoxels && up <= tallVoxels;
    }

    public static readonly string[] BiteNames = { "STAB", "HOOK FROM THE LEFT", "HOOK FROM THE RIGHT", "DIVE" };

    /// <summary>
    /// Eight-step rotation: STAB three times, each hook twice, DIVE once.
    /// </summary>
    public static readonly int[] BiteOrder = { 0, 1, 0, 2, 3, 1, 0, 2 };

    /// <summary>One entry per bite style.</summary>
    private readonly record struct Bite(float Back, float Rear, float SideCoil, float SideStrike, float StrikeRise, float Peak, float StrikePitch);
    /// <summary>
    /// Indexed by bite style; the two hook entries mirror each other by flipping the signs of
    /// SideCoil and SideStrike.
    /// </summary>
    private static readonly Bite[] Bites =
    {
        new(Back: 1.5f, Rear: 0.35f, SideCoil: 0f, SideStrike: 0, StrikeRise: 0.95f, Peak: 1f, StrikePitch: -0.55f),
        new(Back: 0.9f, Rear: 0.2f, SideCoil: -1.9f, SideStrike: 0.9f, StrikeRise: 1.05f, Peak: 0.95f, StrikePitch: -0.5f),
        new(Back: 0.9f, Rear: 0.2f, SideCoil: 1.9f, SideStrike: -0.9f, StrikeRise: 1.05f, Peak: 0.95f, StrikePitch: -0.5f),
        new(Back: 0.4f, Rear: 1, SideCoil: 0, SideStrike: 0, StrikeRise: 0.25f, Peak: 0.7f, StrikePitch: -1), // dive: dig the nose in
    };

    public static readonly (float FromTop, int Spots)[] FallOwed = { (0.66f, 2), (0.33f, 3) };
}
