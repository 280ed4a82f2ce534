namespace Belnozo.Items;

/// <summary>
/// The room library's two kinds of record: saved rooms, offered on the builder's + list
/// (<see cref="DungeonRoomBlueprint.InSavedRooms"/>), and a dungeon's own rooms, copies it edits
/// without changing any other dungeon.
/// </summary>
public static class RoomCopies
{
    /// <summary>The saved rooms of a library.</summary>
    public static IEnumerable<DungeonRoomBlueprint> Saved(IEnumerable<DungeonRoomBlueprint> library) =>
        library.Where(r => r.InSavedRooms);

    /// <summary>Gives a dungeon its own copy of the room at one of its steps when the room is
    /// shared - a saved room, or one another step or another dungeon also uses: the room is given
    /// a fresh id, remembers what it was copied from, and the step points at it. Returns the new
    /// id, or null when the room was the dungeon's own already. Nothing is saved.</summary>
    public static string? MakeOwn(DungeonRoomDatabase rooms, IEnumerable<DungeonBlueprint> dungeons, DungeonBlueprint open,
        int index, DungeonRoomBlueprint room)
    {
        if (index < 0 || index >= open.Rooms.Count) return null;
        string id = open.Rooms[index].Ref;
        bool Uses(DungeonRoomRef r) => string.Equals(r.Ref, id, StringComparison.OrdinalIgnoreCase);
        bool saved = rooms.Find(id)?.InSavedRooms ?? false;
        bool sharedHere = open.Rooms.Where((r, i) => i != index).Any(Uses);
        bool sharedElsewhere = dungeons.Any(d => !string.Equals(d.Id, open.Id, StringComparison.OrdinalIgnoreCase) && d.Rooms.Any(Uses));
        if (!saved && !sharedHere && !sharedElsewhere) return null;
        string origin = rooms.Find(id)?.CopyOf is { Length: > 0 } first ? first : id;
        string stem = origin + "_" + (open.Id.Length > 0 ? open.Id : "own");
        string fresh = stem;
        for (int n = 2; rooms.Find(fresh) != null || rooms.OnDisk(fresh); n++) fresh = stem + "_" + n;
        room.Id = fresh;
        room.CopyOf = origin;
        room.InSavedRooms = false;
        room.SavedAt = null;
        open.Rooms[index].Ref = fresh;
        return fresh;
    }

    /// <summary>Adds a room to the saved rooms as a new room, under a fresh id and the next number of
    /// its name when its own are taken, and saves it. A saved room that already stands the same comes
    /// back as it stands, not added.</summary>
    public static (DungeonRoomBlueprint Room, bool Added) AddToSaved(DungeonRoomDatabase rooms, DungeonRoomBlueprint room, DateTime now)
    {
        if (Saved(rooms.All).FirstOrDefault(r => SameRoom(r, room)) is { } already) return (already, false);
        if (rooms.Find(room.Id) != null || rooms.OnDisk(room.Id))
        {
            string stem = room.Id;
            string fresh = stem;
            for (int n = 2; rooms.Find(fresh) != null || rooms.OnDisk(fresh); n++) fresh = stem + "_" + n;
            room.Id = fresh;
            room.Name = NextName(rooms.All, room.Name);
        }
        room.CopyOf = "";
        room.InSavedRooms = true;
        room.SavedAt = now;
        rooms.Save(room);
        return (room, true);
    }

    /// <summary>Whether two rooms stand the same: kind, size, blocks, furniture, doors, markers and traps.</summary>
    static bool SameRoom(DungeonRoomBlueprint a, DungeonRoomBlueprint b)
    {
        static string Json<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value);
        static HashSet<(int, int, int, Belnozo.World.BlockType)> Blocks(DungeonRoomBlueprint r) =>
            r.Cells.Select(c => (c.X, c.Y, c.Z, c.Block)).ToHashSet();
        return string.Equals(a.Type, b.Type, StringComparison.OrdinalIgnoreCase)
            && a.InteriorX == b.InteriorX && a.InteriorY == b.InteriorY && a.InteriorZ == b.InteriorZ
            && Blocks(a).SetEquals(Blocks(b))
            && Json(a.Furniture) == Json(b.Furniture) && Json(a.Sockets) == Json(b.Sockets)
            && Json(a.Markers) == Json(b.Markers) && Json(a.Traps ?? []) == Json(b.Traps ?? []);
    }

    /// <summary>The name itself when no room of the library carries it, else the next number none
    /// carries: "Hall" gives "Hall 2", and "Hall 2" beside it gives "Hall 3".</summary>
    static string NextName(IEnumerable<DungeonRoomBlueprint> library, string name)
    {
        string stem = System.Text.RegularExpressions.Regex.Replace(name, @"\s+\d+$", "");
        var names = library.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(name)) return name;
        int n = 2;
        while (names.Contains(stem + " " + n)) n++;
        return stem + " " + n;
    }
}
