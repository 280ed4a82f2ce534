/*
 * Farlands enums: dressing rows by climate, internal fault switches as 64-bit flags, and the kinds
 * of far terrain.
 */
namespace Belnozo.World.Farlands;

public enum DressRow : byte
{
    None = 0,
    Plains = 1,
    Forest = 2,
    Meadow = 3,
    Desert = 4,
    Tundra = 5,
}

/// <summary>
/// Backed by long and built with 1L shifts so bits 31 to 42 fit; an int 1 &lt;&lt; 31 would be
/// negative and 1 &lt;&lt; 32 would wrap to bit 0.
/// </summary>
[Flags]
internal enum FarFault : long
{
    None = 0L,
    NoFloorMin = 1L << 0,
    FlatPlainClamp = 1L << 1,
    StrataByWorldHeight = 1L << 2,
    DrainByBed = 1L << 3,
    SlowDrain = 1L << 4,
    NoFragBite = 1L << 5,
    NoHostRule = 1L << 6,
    HostBanks = 1L << 7,
    NoShoreReeds = 1L << 8,
    ProtectAllPoi = 1L << 9,
    NoPoiGate = 1L << 10,
    NoDress = 1L << 11,
    NoFloorGuard = 1L << 12,
    FragZero = 1L << 13,
    NoIslandTrim = 1L << 14,
    SkyOff = 1L << 15,
    SkyLax = 1L << 16,
    SkyNoTrim = 1L << 17,
    IslandNoPad = 1L << 18,
    IslandNoCarve = 1L << 19,
    IslandDebrisInBody = 1L << 20,
    IslandsOff = 1L << 21,
    IslandNoBorder = 1L << 22,
    IslandShapedOff = 1L << 23,
    IslandPoiNoHull = 1L << 24,
    IslandPoiMisturned = 1L << 25,
    VillageNoPad = 1L << 26,
    VillageGovernsAll = 1L << 27,
    VillageNoGate = 1L << 28,
    VillageProtects = 1L << 29,
    VillageGroundNature = 1L << 30,
    VillageFeaturesUnmarked = 1L << 31,
    VillageLevelsPlates = 1L << 32,
    LodOldSea = 1L << 33,
    LodNoBottom = 1L << 34,
    LodWaterFirst = 1L << 35,
    LodFloorUp = 1L << 36,
    LodVoidAsGround = 1L << 37,
    LodAllBottoms = 1L << 38,
    /// <summary>
    /// LodOld is not a bit of its own but the union of bits 33, 34 and 37, so HasFlag(LodOld) is
    /// true only when all three are set.
    /// </summary>
    LodOld = LodOldSea | LodNoBottom | LodVoidAsGround,
    MapNature = 1L << 39,
    BossNoProbe = 1L << 40,
    NoWorldEdge = 1L << 41,
    NoClimateDress = 1L << 42,
}

public enum FarKind : byte
{
    Natural = 0,
    Plate = 1,
    Seam = 2,
    Sky = 3,
    Cut = 4,
    Thin = 5,
}
