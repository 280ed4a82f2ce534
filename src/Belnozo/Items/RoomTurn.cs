/*
 * Rotates a room blueprint clockwise by whole quarter turns, building a new blueprint for each
 * quarter. Rotate folds the count into 0–3 and repeats Once. Once swaps the X and Z interior
 * sizes, maps cells, furniture and markers through the old Z span, advances their rotations, turns
 * socket walls and offsets, and hands traps to RoomTraps.Turned.
 */
using System;
using System.Linq;

namespace Belnozo.Items;

/// <summary>Turns a room blueprint by clockwise quarters: every cell, furniture item and marker maps
/// to <c>(S − 1 − z, x)</c> for the pre-turn span S, along with its sockets and traps.</summary>
public static class RoomTurn
{
    public static DungeonRoomBlueprint Rotate(DungeonRoomBlueprint room, int quarterTurns)
    {
        // Negative counts fold too: −1 gives ((−1 % 4) + 4) % 4 = 3, so one anticlockwise quarter
        // becomes three clockwise ones.
        var n = ((quarterTurns % 4) + 4) % 4;
        // No turn returns the same instance, not a copy, so editing the result edits the input.
        if (n == 0) return room;
        var turned = room;
        for (var i = 0; i < n; i++) turned = Once(turned);
        return turned;
    }

    private static DungeonRoomBlueprint Once(DungeonRoomBlueprint room)
    {
        // The old Z size becomes the new X size, so z maps to span − 1 − z and stays within
        // 0..span − 1.
        var span = room.InteriorZ;
        var stand = new DungeonRoomBlueprint
        {
            Id = room.Id, Name = room.Name, Type = room.Type, SizeClass = room.SizeClass,
            Notes = room.Notes, InSavedRooms = room.InSavedRooms, CopyOf = room.CopyOf,
            SavedAt = room.SavedAt,
            InteriorX = room.InteriorZ, InteriorY = room.InteriorY, InteriorZ = room.InteriorX,
        };
        foreach (var c in room.Cells)
            stand.Cells.Add(new AssetCellData { X = span - 1 - c.Z, Y = c.Y, Z = c.X, Block = c.Block });
        foreach (var f in room.Furniture)
            stand.Furniture.Add(new BuildingFurnitureItem { AssetId = f.AssetId, X = span - 1 - f.Z, Y = f.Y, Z = f.X, Rotation = (f.Rotation + 1) & 3, Upper = f.Upper });
        foreach (var m in room.Markers)
            stand.Markers.Add(new RoomMarker { Kind = m.Kind, X = span - 1 - m.Z, Y = m.Y, Z = m.X, Asset = m.Asset, Rotation = (m.Rotation + 1) & 3 });
        // East and west offsets are mirrored against the old span, and north and south offsets
        // carry over; an unknown wall's offset is clamped to the new X size.
        foreach (var s in room.Sockets)
            stand.Sockets.Add(new RoomSocket { Wall = TurnWall(s.Wall), Offset = TurnOffset(s.Wall, s.Offset, span, stand.InteriorX) });
        // A null trap list stays null.
        if (room.Traps != null) stand.Traps = room.Traps
            .Select(trap => RoomTraps.Turned(trap, span)).ToList();
        return stand;
    }

    // Wall names walk north→west→south→east→north; anything else is kept.
    internal static string TurnWall(string wall) => wall.ToLowerInvariant() switch
    {
        "east" => "north",
        "north" => "west",
        "west" => "south",
        "south" => "east",
        _ => wall,
    };

    private static int TurnOffset(string wall, int offset, int span, int newSpanX) => wall.ToLowerInvariant() switch
    {
        "north" or "south" => offset,
        "east" or "west" => span - 1 - offset,
        _ => Math.Clamp(offset, 0, Math.Max(0, newSpanX - 1)),
    };
}
