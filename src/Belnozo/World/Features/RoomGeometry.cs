using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>One room at its place.</summary>
public sealed record PlacedRoom(DungeonRoomBlueprint Room, int X, int Y, int Z)
{
    /// <summary>
    /// Stays -1 until an index is assigned with init.
    /// </summary>
    public int Index { get; init; } = -1;

    /// <summary>Is this LOCAL interior cell part of the room?</summary>
    public bool Contains(int lx, int ly, int lz) =>
        lx >= X && lx < X + Room.InteriorX &&
        ly >= Y && ly < Y + Room.InteriorY &&
        lz >= Z && lz < Z + Room.InteriorZ;
}

/// <summary>A doorway: where two rooms open onto each other.</summary>
public sealed record PlacedDoorway(int X0, int Y0, int Z0, int X1, int Y1, int Z1, int FromRoom, int ToRoom, int Axis);
