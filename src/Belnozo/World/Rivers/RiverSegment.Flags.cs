using System;

namespace Belnozo.World.Rivers;

/// <summary>Why a segment earns what it does, one bit per reason (up to 16).</summary>
[Flags]
public enum SegmentFlags : ushort
{
    /// <summary>
    /// Eight of the sixteen bits are used, so eight remain for new reasons.
    /// </summary>
    None = 0,
    Estuary = 1 << 0,
    Inlet = 1 << 1,
    SeaReach = 1 << 2,
    LakeInflow = 1 << 3,
    LakeOutlet = 1 << 4,
    FallAtStart = 1 << 5,
    FallAtEnd = 1 << 6,
    Mountain = 1 << 7,
}

/// <summary>What the per-block lookup tells WaterProvider about a column, beyond the column's ordinary profile.</summary>
[Flags]
public enum WaterFlags : byte
{
    None = 0,
    Channel = 1 << 0,
    Lake = 1 << 1,
    Estuary = 1 << 2,
    Inlet = 1 << 3,
    FallNear = 1 << 4,
    SeaReach = 1 << 5,
}
