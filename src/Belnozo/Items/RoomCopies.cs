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

    /// <summary>Adds a room to the saved rooms, under a fresh id when its own is taken, and saves
    /// it. A room already on the list comes back as it stands, not added.</summary>
    public static (DungeonRoomBlueprint Room, bool Added) AddToSaved(DungeonRoomDatabase rooms, DungeonRoomBlueprint room, DateTime now)
    {
        if (rooms.Find(room.Id) is { InSavedRooms: true } already) return (already, false);
        if (rooms.Find(room.Id) != null || rooms.OnDisk(room.Id))
        {
            string stem = room.Id;
            string fresh = stem;
            for (int n = 2; rooms.Find(fresh) != null || rooms.OnDisk(fresh); n++) fresh = stem + "_" + n;
            room.Id = fresh;
        }
        room.InSavedRooms = true;
        room.SavedAt = now;
        rooms.Save(room);
        return (room, true);
    }
}
