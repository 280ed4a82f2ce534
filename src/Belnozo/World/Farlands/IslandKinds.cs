/*
 * Byte-sized enums classify Farlands islands by band, depth, outline family, keel, occupant, style
 * and plate kind.
 */
using System;

namespace Belnozo.World.Farlands;

public enum IslandBand : byte { Any, Low, Mid, High }

public enum IslandDepth : byte { Any, Frontier, Deep }

public enum IslandFamily : byte
{
    Round,
    Oval,
    Lobed,
    Crescent,
    Peninsula,
    Table,
    Twin,
    Fragmented
}

public enum IslandKeel : byte { Lens, Cone, Slab, Ridged }

public enum IslandOccupant : byte { Wild, Poi, Village }

/// <summary>
/// Bit flags, so styles combine with bitwise OR; None, at zero, carries no style.
/// </summary>
[Flags]
public enum IslandStyle : byte
{
    None   = 0,
    Grove  = 1 << 0,
    Rocky  = 1 << 1,
    Ruin   = 1 << 2,
    Meadow = 1 << 3,
}

public enum PlateKind : byte { Normal, Host, Village }
