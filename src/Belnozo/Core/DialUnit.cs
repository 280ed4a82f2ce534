namespace Belnozo.Core;

/// <summary>What a homestead dial counts in, which decides its unit word and how its value reads.</summary>
internal enum DialUnit
{
    Blocks,
    Voxels,
    Seconds,
    Coin,
    Stone,
    Kilobytes,
    Days,
    Quads,
    Percent,
    Corner,
    EveryNth,
    Count,
    Pick,
    Choice,
    Switch,
}
