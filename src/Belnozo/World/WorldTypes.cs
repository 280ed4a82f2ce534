/*
 * World enums and small records: biomes, per-column verdicts, cover, far-map kinds, a far
 * placement record, grab verdicts, landform and river probe choices, litter, overhead,
 * precipitation, resources, summon results, tone modes, tree shapes and the default landform.
 */
namespace Belnozo.World;

/// <summary>
/// Biome values run 0 to 18 with no gaps, nineteen in all, and fit in a byte.
/// </summary>
public enum Biome : byte
{
    Ocean = 0,
    Beach = 1,
    Plains = 2,
    Forest = 3,
    Desert = 4,
    Mountains = 5,
    Tundra = 6,
    MegaMountains = 7,
    WickedPlains = 8,
    Sporewood = 9,
    Scourlands = 10,
    Whitepan = 11,
    Glasswaste = 12,
    Ashpeaks = 13,
    Rimefall = 14,
    Stormcrown = 15,
    Shallows = 16,
    Hollows = 17,
    FloatingIslands = 18,
}

public enum ColumnVerdict : byte
{
    Unreached = 0,
    Walled = 1,
    Dry = 2,
    Raining = 3,
}

public enum Cover : byte
{
    Open = 0,
    Sheltered = 1,
    Unknown = 2,
}

internal enum FarMapKind : byte
{
    Nature = 0,
    Void = 1,
    Plate = 2,
    Island = 3,
}

internal struct FarPlace
{
    public bool Located;
    public bool Protected;
    public float R;
    public float T;
    public Farlands.PlateHit Plate;
    public Farlands.IslandHit Island;
}

public enum GrabVerdict : byte
{
    Skip = 0,
    Grab = 1,
    EjectThenGrab = 2,
}

/// <summary>
/// LandformKind and ProbeLandform share the values Legacy 0 and Terraced 1 but are separate types,
/// so converting between them needs a cast.
/// </summary>
public enum LandformKind
{
    Legacy = 0,
    Terraced = 1,
}

public enum Litter : byte
{
    None = 0,
    Leaves = 1,
    Chaff = 2,
    Sand = 3,
    Snow = 4,
    Grit = 5,
    Spores = 6,
    Ash = 7,
    Cinders = 8,
    Shards = 9,
    Heat = 10,
}

public enum Overhead : byte
{
    AnythingSolid = 0,
    RoofsOnly = 1,
}

public enum Precip : byte
{
    None = 0,
    Rain = 1,
    Snow = 2,
    Acid = 3,
}

public enum ProbeLandform
{
    Legacy = 0,
    Terraced = 1,
}

public enum ProbeRivers
{
    Legacy = 0,
    None = 1,
    Network = 2,
}

public enum ResourceKind
{
    Wood = 0,
    Stone = 1,
    Copper = 2,
    Iron = 3,
    Flax = 4,
    Aluminum = 5,
}

public enum SummonResult
{
    Accepted = 0,
    RefusedMountains = 1,
}

internal static class TerrainDials
{
    public const LandformKind DefaultLandform = LandformKind.Terraced;
}

public enum ToneMode : byte
{
    None = 0,
    Blob = 1,
    Vein = 2,
}

public enum TreeShape : byte
{
    None = 0,
    Canopy = 1,
    Pine = 2,
    Cactus = 3,
    Cap = 4,
    Spire = 5,
}
