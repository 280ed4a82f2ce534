using System.Text.Json;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>Keeps a dungeon's chest, resource and spawner records in step with its rooms' markers: adds
/// missing ones, and shifts or removes them when markers are removed or moved.</summary>
public static class DungeonBindings
{
    /// <summary>
    /// Kinds compare without regard to case, so "Chest" and "chest" are the same marker kind.
    /// </summary>
    static bool IsKind(RoomMarker marker, string kind) =>
        string.Equals(marker.Kind, kind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A deep copy made by a JSON round trip, so edits to the copy never reach the original. Only
    /// what System.Text.Json serializes survives; a Traps list that is null stays null.
    /// </summary>
    public static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>Guarantee every chest, resource and spawner marker of the room has its record. A new chest
    /// starts with one rolled loot line; a new spawner with two wolves.</summary>
    public static void Ensure(DungeonBlueprint dungeon, int roomIndex, DungeonRoomBlueprint room)
    {
        // A room index outside the dungeon gets no records at all.
        if (roomIndex < 0 || roomIndex >= dungeon.Rooms.Count) return;
        // Chest and resource records are keyed by the marker's index in the full marker list.
        for (int i = 0; i < room.Markers.Count; i++)
        {
            // A marker that already has a record for this room and index is left alone, so calling
            // this twice adds nothing.
            if (IsKind(room.Markers[i], "chest")
                && !dungeon.Chests.Any(c => c.Room == roomIndex && c.Marker == i))
                dungeon.Chests.Add(new DungeonChest
                {
                    Room = roomIndex, Marker = i,
                    Loot = { new LootEntry { ItemId = "rolled", Chance = 100 } },
                });
            if (IsKind(room.Markers[i], "resource")
                && !dungeon.Resources.Any(r => r.Room == roomIndex && r.Marker == i))
                dungeon.Resources.Add(new DungeonResource { Room = roomIndex, Marker = i });
        }
        // Spawner records are keyed by ordinal among the room's spawner markers. Markers [chest,
        // spawner, spawner] give spawner records 0 and 1, not 2 and 3.
        int spawners = room.Markers.Count(m => IsKind(m, "spawner"));
        for (int n = 0; n < spawners; n++)
            if (!dungeon.Spawners.Any(s => s.Room == roomIndex && s.Marker == n))
                dungeon.Spawners.Add(new DungeonSpawner { Room = roomIndex, Marker = n, Mob = "wolf", Count = 2 });
    }

    /// <summary>A marker leaves the layout: its record goes with it, and the ones after shift down.</summary>
    public static void RemoveMarker(DungeonRoomBlueprint room, int index, DungeonBlueprint? dungeon, int roomIndex)
    {
        // An out-of-range index does nothing, not even the marker removal.
        if (index < 0 || index >= room.Markers.Count) return;
        bool spawner = IsKind(room.Markers[index], "spawner");
        // The ordinal must be taken before RemoveAt, because counting afterwards would shift it.
        // With [spawner, chest, spawner] and index 2, the ordinal is 1.
        int ordinal = spawner ? room.Markers.Take(index).Count(m => IsKind(m, "spawner")) : -1;
        room.Markers.RemoveAt(index);
        // Without a dungeon, only the room's marker list changes.
        if (dungeon is null || roomIndex < 0) return;
        // The record at the index is dropped first, then later ones shift down by one. Done in the
        // other order, the shifted record would land on the index and be removed too.
        dungeon.Chests.RemoveAll(c => c.Room == roomIndex && c.Marker == index);
        foreach (var chest in dungeon.Chests.Where(c => c.Room == roomIndex && c.Marker > index)) chest.Marker--;
        dungeon.Resources.RemoveAll(r => r.Room == roomIndex && r.Marker == index);
        foreach (var res in dungeon.Resources.Where(r => r.Room == roomIndex && r.Marker > index)) res.Marker--;
        // Spawner ordinals only change when a spawner is removed, so other kinds return here.
        if (!spawner) return;
        dungeon.Spawners.RemoveAll(s => s.Room == roomIndex && s.Marker == ordinal);
        foreach (var sp in dungeon.Spawners.Where(s => s.Room == roomIndex && s.Marker > ordinal)) sp.Marker--;
    }

    /// <summary>After a layout edit, lines the old markers up against the new ones by kind and cell.
    /// Records whose marker is gone are removed; the rest follow their marker to its new index.
    /// Returns how many records were removed.</summary>
    public static int Remap(DungeonBlueprint dungeon, string roomId, IReadOnlyList<RoomMarker> before,
        IReadOnlyList<RoomMarker> after, out bool changed)
    {
        changed = false;
        // Every slot in the dungeon that uses this room blueprint is remapped, not just one.
        // Matching ignores case.
        var mine = new HashSet<int>(dungeon.Rooms
            .Select((r, i) => (r.Ref, i)).Where(p => string.Equals(p.Ref, roomId, StringComparison.OrdinalIgnoreCase)).Select(p => p.i));
        // The dungeon doesn't use the room, so nothing changes and changed stays false.
        if (mine.Count == 0) return 0;

        // Markers are matched on kind, x, y and z; asset and rotation are ignored. Kind is
        // compared with case, unlike IsKind.
        var pairs = after.Select((m, i) => (Key: mad(m), i)).ToList();
        var moved = new int[before.Count];
        for (int i = 0; i < before.Count; i++)
        {
            var want = mad(before[i]);
            // The first unclaimed match wins and is then removed. Two identical old markers pair
            // with two identical new ones in order, and never both with the same one.
            int hit = pairs.FindIndex(r => r.Key == want);
            // moved[i] is the new index of old marker i, or -1 when it has no counterpart in the
            // new layout.
            moved[i] = hit < 0 ? -1 : pairs[hit].i;
            if (hit >= 0) pairs.RemoveAt(hit);
        }
        // Spawners are numbered by their own order, so their records are keyed by ordinal too.
        var spawnerOrdinal = new Dictionary<int, int>();
        for (int i = 0, ord = 0; i < before.Count; i++)
        {
            // Maps an old spawner ordinal to its new ordinal: the number of spawner markers before
            // its new index. -1 means it was deleted.
            if (IsKind(before[i], "spawner")) spawnerOrdinal[ord++] = moved[i] < 0 ? -1
                : after.Take(moved[i]).Count(m => IsKind(m, "spawner"));
        }

        // Records whose index is out of range for the old layout are removed as well as those
        // whose marker vanished. This keeps the moved[] lookups below inside bounds.
        int removed = dungeon.Chests.RemoveAll(c => mine.Contains(c.Room)
            && (c.Marker < 0 || c.Marker >= moved.Length || moved[c.Marker] < 0));
        foreach (var chest in dungeon.Chests.Where(c => mine.Contains(c.Room)))
        {
            // This runs after RemoveAll, so every remaining index is valid in moved[] and maps to
            // a value of 0 or more.
            if (chest.Marker != moved[chest.Marker]) { chest.Marker = moved[chest.Marker]; changed = true; }
        }
        removed += dungeon.Resources.RemoveAll(r => mine.Contains(r.Room)
            && (r.Marker < 0 || r.Marker >= moved.Length || moved[r.Marker] < 0));
        foreach (var res in dungeon.Resources.Where(r => mine.Contains(r.Room)))
        {
            if (res.Marker != moved[res.Marker]) { res.Marker = moved[res.Marker]; changed = true; }
        }
        // An ordinal missing from the map, meaning the old layout had no such spawner, counts as
        // gone.
        removed += dungeon.Spawners.RemoveAll(s => mine.Contains(s.Room)
            && (!spawnerOrdinal.TryGetValue(s.Marker, out int to) || to < 0));
        foreach (var spawner in dungeon.Spawners.Where(s => mine.Contains(s.Room)))
        {
            // After the RemoveAll, every remaining ordinal has a map entry, so the indexer cannot
            // throw.
            if (spawner.Marker != spawnerOrdinal[spawner.Marker])
            {
                spawner.Marker = spawnerOrdinal[spawner.Marker]; changed = true;
            }
        }
        // A removal alone also marks the dungeon as changed, so it gets saved.
        if (removed > 0) changed = true;
        return removed;
    }

    /// <summary>
    /// The key used to pair old and new markers in Remap.
    /// </summary>
    internal static (string Kind, int X, int Y, int Z) mad(RoomMarker m) => (m.Kind, m.X, m.Y, m.Z);

    /// <summary>Saves the room, then remaps its markers in every other dungeon that uses it and saves
    /// each dungeon that changed. Returns how many records were removed.</summary>
    public static int CommitRoom(DungeonRoomBlueprint room, IReadOnlyList<RoomMarker> markersAtOpen,
        DungeonRoomDatabase rooms, DungeonDatabase dungeons, DungeonBlueprint? open)
    {
        // The room is saved as a copy, so later edits to the live room don't reach the stored one.
        rooms.Save(Copy(room));
        int removed = 0;
        // ToList snapshots the list, because Save may change dungeons.All while the loop runs.
        foreach (var other in dungeons.All.ToList())
        {
            // The open dungeon is skipped here. Its records are the caller's to handle.
            if (open is not null && string.Equals(other.Id, open.Id, StringComparison.OrdinalIgnoreCase)) continue;
            // Remap runs on a copy, so a dungeon that doesn't change is never touched or saved.
            var copy = Copy(other);
            removed += Remap(copy, room.Id, markersAtOpen, room.Markers, out bool changed);
            if (changed) dungeons.Save(copy);
        }
        return removed;
    }
}
