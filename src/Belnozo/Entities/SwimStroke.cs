using System;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// The swim stroke: per-limb animation angles and the swimming/wading decision.
///
/// A plain, pure surface: no entity, no world mutation, no game calls.
/// </summary>
public static class SwimStroke
{
    // ------------------------------------------------------------------ depth bands

    /// <summary>Water deeper than this many blocks can be swum in.</summary>
    public const float DeepBlocks = 2f;

    /// <summary>How far under the surface the feet must be before a swimmer lies flat.</summary>
    public const float InBlocks = 1f;

    /// <summary>
    /// How far under the surface the feet must stay for a swimmer already lying flat to remain so.
    /// Below <see cref="InBlocks"/>, so the decision does not flicker at the boundary.
    /// </summary>
    public const float OutBlocks = 0.75f;

    /// <summary>Seconds a swimmer spends rising before the body goes flat.</summary>
    public const float LieSeconds = 0.35f;

    /// <summary>How much longer the roll takes than the pitch.</summary>
    public const float LieFlip = 1.5f;

    /// <summary>How far past dead-flat the body noses up when swimming.</summary>
    public const float MaxPitch = 0.55f;

    /// <summary>How much deeper the rotation pivot sits than the body's midline.</summary>
    public const float AxisDepthMetres = 0.1f;

    /// <summary>How far the body may be lifted at most.</summary>
    public const float MaxLiftMetres = 0.45f;

    /// <summary>What share of an arm's cycle is the pull; the rest is the recovery.</summary>
    public const float PullShare = 0.55f;

    /// <summary>Peak arm yaw during the recovery.</summary>
    public const float ArchYaw = 0.8f;

    /// <summary>Peak arm yaw during the pull.</summary>
    public const float PullYaw = 0.25f;

    // ------ how the kick varies ------

    /// <summary>The kick amplitude of a resting swimmer.</summary>
    public const float KickDrift = 0.25f;

    /// <summary>The kick amplitude at full effort.</summary>
    public const float KickSwim = 0.5f;

    /// <summary>What sprinting adds to the kick amplitude, as a share.</summary>
    public const float KickSprintBoost = 0.45f;

    /// <summary>The resting angle both legs kick about.</summary>
    public const float KickBias = 0.06f;

    /// <summary>Kicks per full stroke cycle.</summary>
    public const int KicksPerStroke = 4;

    // ------ how the cadence varies ------

    /// <summary>Strokes per second of a resting swimmer.</summary>
    public const float StrokesDrift = 0.32f;

    /// <summary>Strokes per second at full effort.</summary>
    public const float StrokesSwim = 0.72f;

    /// <summary>What sprinting adds to the strokes per second.</summary>
    public const float StrokesSprintBoost = 0.45f;

    // ------ how the roll varies ------

    /// <summary>The roll of a resting swimmer — barely rolling at all.</summary>
    public const float RollDrift = 0.12f;

    /// <summary>The roll at full effort.</summary>
    public const float RollSwim = 0.32f;

    /// <summary>What sprinting adds to the roll.</summary>
    public const float RollSprintBoost = 0.12f;

    /// <summary>Where the arm enters the water, as a phase.</summary>
    public const float EntryPhase = 0.9424779f;

    /// <summary>How far ahead of the head the stroke reaches, which is where the splash goes.</summary>
    public const float SplashReachMetres = 0.2f;

    /// <summary>
    /// Has a swimmer lain flat on the water? Only in water deeper than <see cref="DeepBlocks"/>, and
    /// only with the feet deep enough — <see cref="InBlocks"/> to lie down, <see cref="OutBlocks"/>
    /// to stay down.
    /// </summary>
    public static bool LiesFlat(float waterBlocks, float feetBlocks, bool wasFlat)
    {
        // Depth at or below DeepBlocks never allows lying flat, whatever the feet or the previous
        // state.
        if (waterBlocks <= DeepBlocks)
        {
            return false;
        }

        // The threshold to stay flat is lower than the threshold to lie down, which gives
        // hysteresis. Feet at 0.8 keep a flat swimmer flat but do not lay down an upright one.
        return feetBlocks >= (wasFlat ? OutBlocks : InBlocks);
    }

    // ------------------------------------------------------------------ wading

    /// <summary>
    /// How far along from wading (1) to the swimming stroke (<paramref name="swimShare"/>) a walker is,
    /// blended over the second block of depth at the feet.
    /// </summary>
    public static float WadePace(float feetBlocks, float swimShare) =>
        float.Lerp(1f, swimShare, Math.Clamp(feetBlocks - 1f, 0f, 1f));

    /// <summary>How fast the strokes are. See <see cref="KickAmplitude"/> on why amplitude is not part of this.</summary>
    public static float StrokesPerSecond(float effort, float sprint) =>
        float.Lerp(StrokesDrift, StrokesSwim, Math.Clamp(effort, 0f, 1f)) + StrokesSprintBoost * Math.Clamp(sprint, 0f, 1f);

    /// <summary>
    /// The large-scale roll, in radians, at a given phase. <b>Pure — no RNG, no time.</b>
    /// </summary>
    public static float Roll(float phase, float effort, float sprint) =>
        MathF.Sin(phase) * (float.Lerp(RollDrift, RollSwim, Math.Clamp(effort, 0f, 1f)) + RollSprintBoost * Math.Clamp(sprint, 0f, 1f));

    /// <summary>
    /// Which kick this is: a kick every quarter of a cycle, so <see cref="KicksPerStroke"/> to a cycle.
    /// The count runs backwards through zero with the phase.
    /// </summary>
    public static int KickIndex(float phase) => (int)MathF.Floor((phase - MathF.PI / 4f) / (MathF.PI / 2f));

    /// <summary>Which leg a kick is, so consecutive kicks alternate.</summary>
    public static bool KickIsLeft(int n) => (n & 1) != 0;

    /// <summary>
    /// The animation's limb angles at a given phase. The two arms run half a cycle apart; the legs
    /// kick in opposition about <see cref="KickBias"/>. All these are radians.
    /// </summary>
    public static Limbs LimbsAt(float phase, float effort, float sprint)
    {
        // The phase becomes a fraction of a cycle in [0, 1). Any real phase works, including
        // negative or multi-turn values: -0.25 maps to 0.75.
        float u = Wrap01(phase / (MathF.PI * 2f));

        (float rise, float yaw) = Arm(u);
        (float drop, float dropYaw) = Arm(Wrap01(u + 0.5f));

        // The amplitude is computed separately from the cadence, so a sprint makes kicks both
        // faster and larger.
        float amp = KickAmplitude(effort, sprint);
        // Half the kick count goes into the sine, because each half-wave of the surge is one kick.
        // With 4 kicks that is sin(2·phase), two full waves, so four kicks per stroke cycle.
        float surge = MathF.Sin(phase * KicksPerStroke * 0.5f) * amp;

        // The left arm runs half a cycle behind the right, and its yaw is mirrored so both arms
        // sweep outward.
        return new Limbs(
            ArmLeft: drop, ArmRight: rise,
            ArmYawLeft: -dropYaw, ArmYawRight: yaw,
            LegLeft: KickBias + surge, LegRight: KickBias - surge);

    }

    /// <summary>How far a kick reaches.</summary>
    public static float KickAmplitude(float effort, float sprint) =>
        float.Lerp(KickDrift, KickSwim, Math.Clamp(effort, 0f, 1f)) * (1f + KickSprintBoost * Math.Clamp(sprint, 0f, 1f));

    /// <summary>
    /// How hard the splash breaks water — not how often, which is <see cref="Splashes"/>. Scales with
    /// effort and with sprinting, so a resting swimmer stays quiet.
    /// </summary>
    public static float SplashScale(float effort, float sprint) =>
        (0.3f + 0.7f * Math.Clamp(effort, 0f, 1f))
        * (1f + 0.9f * Math.Clamp(sprint, 0f, 1f));

    private static (float Angle, float Yaw) Arm(float u)
    {
        // The pull takes the first 55% of u and sweeps the angle from π down to 0. The recovery
        // uses the rest and runs from 0 to -π. Both ends of the cycle meet at ±π, the same angle,
        // so the wrap at u = 1 does not jump.
        if (u < PullShare)
        {
            float t = u / PullShare;
            // Yaw is sin(πt), which is zero at both ends of the pull and peaks halfway through.
            return (MathF.PI * (1f - Ease(t)), PullYaw * MathF.Sin(MathF.PI * t));
        }

        // Recovery time is rescaled to 0..1. At u = 0.775, r is 0.5, which puts the angle at -π/2
        // and the yaw at its ArchYaw peak.
        float r = (u - PullShare) / (1f - PullShare);
        return (-MathF.PI * Ease(r), ArchYaw * MathF.Sin(MathF.PI * r));
    }

    private static float Ease(float t)
    {
        // The clamp keeps the smoothstep inside 0..1 even if rounding leaves t slightly out of
        // range. Its slope is zero at both ends, so each half of the stroke starts and stops
        // gently.
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Wrap01(float u) => u - MathF.Floor(u);

    /// <param name="ArmLeft">Arm angle, radians (+ = forward).</param>
    /// <param name="ArmRight">Arm angle, radians (+ = forward).</param>
    /// <param name="ArmYawLeft">Arm yaw about the body's up axis, radians.</param>
    /// <param name="ArmYawRight">Yaw, radians.</param>
    /// <param name="LegLeft">Leg angle, radians (+ = downward).</param>
    /// <param name="LegRight">Leg angle, radians (+ = downward).</param>
    public readonly record struct Limbs(float ArmLeft, float ArmRight, float ArmYawLeft, float ArmYawRight, float LegLeft, float LegRight);

    // ------------------------------------------------------------------ depth

    /// <summary>
    /// How far the water's surface lies above the feet, or 0 when the feet are not in water.
    /// <paramref name="surfaceY"/> is the surface height, <paramref name="open"/> says whether the
    /// block above the surface is neither water nor solid, and <paramref name="waterBlocks"/> is the
    /// depth of the water column at the feet.
    /// </summary>
    public static float Depth(IVoxelSource world, Vector3 feet, out float surfaceY, out bool open, out float waterBlocks)
    {
        // Floor, not a cast, so negative coordinates land in the block that holds them; -0.3 gives
        // block -1, where a cast would give 0.
        int fx = (int)MathF.Floor(feet.X);
        int fz = (int)MathF.Floor(feet.Z);
        int fy = (int)MathF.Floor(feet.Y);

        surfaceY = feet.Y;
        open = false;
        waterBlocks = 0f;
        // The block at the feet decides everything, so feet just above water count as dry and all
        // outputs keep their defaults: surface at the feet, not open, no depth.
        if (world.GetBlock(fx, fy, fz) != BlockType.Water)
        {
            return 0f;
        }

        int top = fy + 1;
        // Both scans stop after 48 blocks, so a deeper column reads as at most 48 blocks above or
        // below the feet.
        while (top < fy + 48 && world.GetBlock(fx, top, fz) == BlockType.Water)
        {
            top++;
        }

        int bottom = fy;
        // The scan checks the block below the current bottom, so bottom ends on the lowest water
        // block and top ends on the first block above the water.
        while (bottom > fy - 48 && world.GetBlock(fx, bottom - 1, fz) == BlockType.Water)
        {
            bottom--;
        }

        BlockType above = world.GetBlock(fx, top, fz);
        // Open means the block over the column is neither water nor solid.
        open = above != BlockType.Water && !Blocks.IsSolid(above);
        surfaceY = top;
        // For example, water in blocks 10 to 13 gives bottom 10 and top 14, so the depth is 4
        // blocks.
        waterBlocks = top - bottom;
        // The surface is the top face of the highest water block. Feet at 11.2 in that column give
        // 2.8.
        return top - feet.Y;
    }

    // ------------------------------------------------------------------ lift and splash

    /// <summary>
    /// How much higher the lying body pivots, to bring the surface up to it, clamped to
    /// <see cref="MaxLiftMetres"/>.
    /// </summary>
    public static float Lift(float surfaceAbove, float pivotHeight) =>
        Math.Clamp(surfaceAbove - WorldScale.ToVoxels(AxisDepthMetres) - pivotHeight, 0f, WorldScale.ToVoxels(MaxLiftMetres));

    /// <summary>Down near enough to the water for the stroke to break it.</summary>
    public static bool Splashes(float footY, float surfaceY) => footY >= surfaceY - WorldScale.ToVoxels(SplashReachMetres);
}
