using Belnozo.World;

namespace Belnozo.World.Farlands;

/// <summary>
/// Every constant behind the Farlands islands, kept as data so the same numbers can be tuned without rebuilding a world.
/// </summary>
public static class FarlandsIslandRules
{
    // ----- The grid and the silhouette -----

    /// <summary>A jitter cell per this many blocks a side.</summary>
    public const int CellSize = 1024;
    /// <summary>A candidate's centre never sits closer than this to its cell's edge.</summary>
    public const int Inset = 420;
    /// <summary>Each ring point takes up to this many blocks of radial wobble.</summary>
    public const int Jitter = 184;

    /// <summary>
    /// A float, unlike the grid constants above it, so it can feed fractional distance sums without
    /// a cast.
    /// </summary>
    public const float Budget = 330f;
    public const float Moat = 40f;
    /// <summary>The distance at which a candidate stops checking the cell wall.</summary>
    public const float ReachD = 90f;
    /// <summary>The furthest the cell wall is read at all.</summary>
    public const float Reach = 420f;
    public const float RimMin = 36f;
    public const float BevelWidthMax = 30f;
    public const float NoiseMax = 16f;

    /// <summary>How low every bump floor stands, in blocks, as offset from sea level.</summary>
    public const float FloorMin = 36f;

    public const float ThinMin = 5f;

    /// <summary>
    /// Hull sizes are counted in steps of this many blocks.
    /// </summary>
    public const int HullStep = 16;
    public const int HullMin = 16;
    /// <summary>
    /// The ceiling is fourteen hull steps, 14 × 16 = 224 blocks, so a hull size stays a whole
    /// number of steps between HullMin and HullMax.
    /// </summary>
    public const int HullMax = HullStep * 14;
    public const int MaxMargin = 56;

    /// <summary>
    /// The distance at which this rule takes effect; the village rules keep their own TFrom of
    /// 1800.
    /// </summary>
    public const float TFrom = 1440f;

    // ----- Presence: how many there are, where, and what they are -----

    public const float PresentBase = 0.10f;
    /// <summary>
    /// Added on top of PresentBase, so the floor can reach 0.10 + 0.34 = 0.44 before PresentMax at
    /// 0.5 would clip it.
    /// </summary>
    public const float PresentSpan = 0.34f;
    /// <summary>The ceiling on that floor.</summary>
    public const float PresentMax = 0.5f;
    /// <summary>The fractal's value at which the floor starts rising at all.</summary>
    public const float RegionLo = -0.1f;
    /// <summary>The fractal's value at which the floor reaches its ceiling.</summary>
    public const float RegionHi = 0.35f;
    /// <summary>Noise scale for the presence field.</summary>
    public const float RegionScale = 3000f;

    /// <summary>
    /// SkyFrom and SkyTo bound the raw sky axis, 128 to 336 blocks, a span of 208.
    /// </summary>
    public const float SkyFrom = 128f;
    public const float SkyTo = 336f;
    /// <summary>Noise scale for the raw axis.</summary>
    public const float SkyScale = 5000f;
    /// <summary>The nominal-depth probe's step.</summary>
    public const float SkyStep = 8f;
    /// <summary>The probe's grid nudge.</summary>
    public const float SkyJitter = 16f;
    public const float SkyGain = 2.2f;
    public const float PadBlend = 40f;
    /// <summary>
    /// At zero this step adds no height.
    /// </summary>
    public const float Terrace = 0f;

    // ----- Placement -----

    /// <summary>A home site may sprout at most this many secondary piles around its own keel.</summary>
    public const int SatelliteMax = 5;
    /// <summary>Rings a satellite keel is picked on around its home site.</summary>
    public const int SatelliteTries = 8;
    /// <summary>The per-seed share of cells drawn through the wild book.</summary>
    public const float WildShare = 0.30f;
    /// <summary>
    /// PoiPadMargin and PoiBudget are ints, unlike the float island budget, so they add straight
    /// into block counts.
    /// </summary>
    public const int PoiPadMargin = 32;
    public const int PoiBudget = 312;

    // ----- Debris -----

    public const int DebrisSome = 6;
    public const int DebrisSomeSpan = 19;
    public const int DebrisMany = 24;
    public const int DebrisManySpan = 25;
    /// <summary>
    /// Blocks, the lowest height debris may take.
    /// </summary>
    public const int DebrisMinY = 42;
}
