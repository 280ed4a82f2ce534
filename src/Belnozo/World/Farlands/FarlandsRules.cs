/*
 * Holds the island field's numbers as compile-time constants, along with a process-wide switch and
 * a seed derivation. The switch is a volatile flag: UseForTest writes it and UseForNextGenerator
 * reads it, and it is the only mutable state here. FarSeed turns a world seed into a far-site seed
 * using one XOR with a fixed mask. The constants carry no logic in this class, and const values
 * are copied into other assemblies that use them, so changing one reaches those assemblies only
 * when they are rebuilt.
 */
using System;

namespace Belnozo.World.Farlands;

/// <summary>
/// The named numbers of the island field, a test switch for the next generator,
/// and the seed mixing for far sites.
/// </summary>
public static class FarlandsRules
{
    public const int Version = 1;
    /// <summary>
    /// Volatile means that once UseForTest writes a value on one thread, later reads through
    /// UseForNextGenerator on other threads see it without a lock. It starts false, so the switch
    /// stays off until a test turns it on.
    /// </summary>
    private static volatile bool _useForTest;

    public const int V = 2;
    public const int RingIndex = 4;
    public const int BorderVoxels = 800;
    public const float BorderScale = 1400f;
    public const float BorderGain = 1.4f;
    public const int SeaDepthMax = 92;
    /// <summary>
    /// Coarse cells are twice the size of fine cells on both axes (480 against 240, and 720 against
    /// 360). On each level the T size is 1.5 times the R size.
    /// </summary>
    public const float CoarseCellR = 480f;
    public const float CoarseCellT = 720f;
    public const float FineCellR = 240f;
    public const float FineCellT = 360f;
    public const float CoarseGrowth = 1.06f;
    public const float FineGrowth = 1f;
    public const float RowReach = 12500f;
    public const int RowFirst = -4;
    public const float Jitter = 1f;
    public const int CoarseReach = 2;
    public const int FineReach = 2;
    public const float CoarseWeight = 0.2f;
    public const float FineWeight = 0.17f;
    public const float WarpVoxels = 90f;
    public const float WarpScale = 180f;
    public const float WarpLowVoxels = 150f;
    public const float WarpLowScale = 700f;
    /// <summary>
    /// MergeMin is below MergeMax, and MergeGrowFrom (1000) is below MergeGrowTo (5000).
    /// </summary>
    public const float MergeMin = 0.2f;
    public const float MergeMax = 0.45f;
    public const float MergeGrowFrom = 1000f;
    public const float MergeGrowTo = 5000f;
    public const float MergeAlong = 0.7f;
    /// <summary>
    /// In this class every From value is below its matching To value. For example, Drain runs from
    /// 0 to 480, Lift from 600 to 2280 and Dead from 1440 to 2520. Keep that order when retuning a
    /// pair.
    /// </summary>
    public const float DrainFrom = 0f;
    public const float DrainTo = 480f;
    public const float DrainMax = 96f;
    public const float BankFrom = 360f;
    public const float BankTo = 2160f;
    public const float BankMax = 40f;
    public const float SeamCoarse = 24f;
    public const float SeamCoarseFrom = 540f;
    public const float SeamCoarseTo = 2520f;
    public const float CrackVisibleHalfWidth = 1f;
    public const float SeamFine = 8f;
    public const float SeamFineFrom = 1320f;
    public const float SeamFineTo = 2340f;
    public const float RimBiteVoxels = 6f;
    public const float RimBiteScale = 40f;
    public const float LiftFrom = 600f;
    public const float LiftTo = 2280f;
    public const float LiftMax = 160f;
    public const float LiftFineMax = 40f;
    public const float TiltMax = 0.3f;
    public const float KarstOffAt = 600f;
    public const float UndercutFrom = 720f;
    public const float UndercutTo = 1680f;
    public const float LowCutFrom = 900f;
    public const float LowCutTo = 1620f;
    public const float LowCutMax = 92f;
    public const float DressFrom = 960f;
    public const float DressTo = 1680f;
    public const float FloorMinFrom = 1200f;
    public const float FloorMinTo = 1680f;
    public const float FloorMin = 36f;
    public const float BridgesFrom = 1320f;
    public const float BridgesTo = 2400f;
    public const float BridgeHalfWidth = 22f;
    public const float CurlsFrom = 1740f;
    public const float CurlsTo = 2640f;
    public const float CurlsShare = 0.06f;
    public const float DeadFrom = 1440f;
    public const float DeadTo = 2520f;
    public const float DeadMin = 0.14f;
    public const float DeadSpan = 0.42f;
    public const float DeadRegionScale = 2200f;
    public const float DeadGrow = 0.35f;
    public const float DeadGrowTo = 6500f;
    public const float HostShare = 0.5f;
    public const float HostFragMax = 0.5f;
    public const float PoiFullUntil = 150f;
    public const float PillarFreeFrom = 500f;
    public const float DressBlotchScale = 180f;
    public const float DressRowScale = 260f;
    public const float DressForest = 0.14f;
    public const float DressMeadow = -0.1f;
    public const float SkySiteFrom = 540f;
    public const float SkyEdgeMargin = 24f;
    public const float SkyThicknessMin = 24f;
    public const int SkyStride = 12;
    public const int SkyCapRoom = 8;
    public const int SkyLowRoom = 12;
    public const int SkyRelief = 12;
    public const int SkyPlacesPerCell = 1;
    public const int NoiseDressRow = 19;
    public const int NoiseDressBlotch = 20;
    public const int SaltHost = 22;
    public const int NoiseDressWarm = 23;
    public const int NoiseDressWet = 24;
    public const float DressClimateScale = 1800f;
    public const float DressClimateAmp = 0.3f;
    public const float TopCap = 360f;
    /// <summary>
    /// TopCapFree, at 511, is above TopCap, at 360.
    /// </summary>
    public const float TopCapFree = 511f;
    public const float ThickBase = 64f;
    public const float ThickPerHeight = 0.9f;
    public const float ThickHeightFrom = 120f;
    public const float ThickScaleMin = 0.8f;
    public const float ThickScaleSpan = 0.45f;
    public const float LumpAmp = 0.3f;
    public const float LumpScale = 60f;
    public const float ConeBase = 14f;
    public const float ConeRidge = 22f;
    public const float ConeScale = 40f;
    public const float LensEdge = 40f;
    public const float LensHeight = 12f;
    public const float ThinVoid = 5f;
    public const float FloorSnap = 8f;
    public const float BankScale = 260f;
    public const float TiltReach = 90f;
    public const float StrataBand = 8f;
    public const float StrataWarpVoxels = 6f;
    public const float StrataWarpScale = 96f;
    /// <summary>
    /// The three strata thresholds rise in order, from 0.52 through 0.7 to 0.88.
    /// </summary>
    public const float StrataStone = 0.52f;
    public const float StrataGranite = 0.7f;
    public const float StrataDirt = 0.88f;
    public const int SoilDepth = 8;
    /// <summary>
    /// No Noise constant in this class has the same value as any Salt constant. The Tier values 1
    /// to 5 do reuse numbers that appear among both the Noise and the Salt constants.
    /// </summary>
    public const int NoiseWarp = 1;
    public const int NoiseBias = 2;
    public const int NoiseRim = 10;
    public const int NoiseBorder = 18;
    public const int NoiseStrata = 11;
    public const int NoiseBank = 13;
    public const int NoiseLump = 14;
    public const int NoiseCones = 15;
    public const int SaltDead = 3;
    public const int SaltLift = 4;
    public const int SaltTiltU = 5;
    public const int SaltTiltV = 6;
    public const int SaltThick = 7;
    public const int SaltFrag = 8;
    public const int SaltTint = 9;
    public const int SaltStrata = 21;
    public const int SaltCoarse = 30;
    public const int SaltFine = 40;
    public const int TierSiteU = 1;
    public const int TierSiteV = 2;
    public const int TierWeight = 3;
    public const int TierLeaf = 4;
    public const int TierDirection = 5;
    public const int NoiseIsleShape = 50;
    public const int NoiseIsleRoll = 51;
    public const int NoiseIsleKeel = 52;
    public const int NoiseIsleRidge = 53;
    public const int NoiseIsleSky = 54;
    public const int NoiseIsleRegion = 55;
    public const int SaltIslePresent = 60;
    public const int SaltIsleX = 61;
    public const int SaltIsleZ = 62;
    public const int SaltIslePhi = 63;
    public const int SaltIsleFamily = 64;
    public const int SaltIsleShape = 65;
    public const int SaltIsleSat = 66;
    public const int SaltIsleDebris = 67;
    public const int SaltIsleAlt = 68;
    public const int SaltIsleSpike = 69;
    public const int SaltIsleWild = 70;
    public const int SaltIslePoi = 71;

    /// <summary>
    /// Reads the volatile flag with no lock. It returns false until UseForTest(true) has run.
    /// </summary>
    public static bool UseForNextGenerator => _useForTest;
    /// <summary>
    /// Sets a static flag, so once a test turns the switch on, every later reader in the process
    /// sees it on until UseForTest(false) turns it off again.
    /// </summary>
    public static void UseForTest(bool on) => _useForTest = on;

    /// <summary>
    /// XOR with a fixed mask is one to one and undoes itself, so FarSeed(FarSeed(s)) equals s and
    /// no two seeds share a far seed. For example, seed 1 becomes 0x46415201. XOR cannot overflow,
    /// so unchecked has no effect on the result.
    /// </summary>
    public static int FarSeed(int seed) => unchecked(seed ^ 0x46415200);
}
