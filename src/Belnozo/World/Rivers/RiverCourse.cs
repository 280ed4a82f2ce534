using System;

namespace Belnozo.World.Rivers;

/// <summary>
/// Stored as a byte; Ocean is zero.
/// </summary>
public enum CourseRoot : byte { Ocean, LagoonInlet, Lake, Pond }

/// <summary>
/// Bits 0 to 15 are all taken, so any further flag needs bit 16, beyond a 16-bit store.
/// </summary>
[Flags]
public enum CoursePointFlags
{
    None          = 0,
    Pin           = 1 << 0,
    Source        = 1 << 1,
    Mouth         = 1 << 2,
    Junction      = 1 << 3,
    LakeInflow    = 1 << 4,
    LakeOutlet    = 1 << 5,
    LagoonInflow  = 1 << 6,
    PondEnd       = 1 << 7,
    SeaReach      = 1 << 8,
    Inlet         = 1 << 9,
    Estuary       = 1 << 10,
    Fall          = 1 << 11,
    BypassEntry   = 1 << 12,
    BypassExit    = 1 << 13,
    BypassArc     = 1 << 14,
    MountainFed   = 1 << 15,
    /// <summary>A strait line's end, where the channel meets its end beds: read as the line's junction.</summary>
    SchoolerEnd   = Junction,
}
