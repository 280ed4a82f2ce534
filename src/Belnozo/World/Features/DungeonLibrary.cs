/*
 * Holds shared room and dungeon databases. Each loads from disk and gets built-in content on first
 * read, unless UseOverride has supplied a pair. Reads skip the lock once a value is published, and
 * rooms always load before dungeons are seeded from them.
 */
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.World.Features;

public static class DungeonLibrary
{
    private static DungeonRoomDatabase? _rooms;
    private static DungeonDatabase? _dungeons;
    private static readonly object Gate = new();

    public static void UseOverride(DungeonRoomDatabase rooms, DungeonDatabase dungeons)
    {
        lock (Gate) { Volatile.Write(ref _rooms, rooms); Volatile.Write(ref _dungeons, dungeons); }
    }

    public static DungeonRoomDatabase Rooms { get { var r = Volatile.Read(ref _rooms); if (r is not null) return r; lock (Gate) return LoadedRooms(); } }

    public static DungeonDatabase Dungeons
    {
        get
        {
            var d = Volatile.Read(ref _dungeons);
            if (d is not null) return d;
            lock (Gate)
            {
                // A second check under the lock means threads racing past the first read load the
                // database only once.
                var existing = Volatile.Read(ref _dungeons);
                if (existing is not null) return existing;
                var db = new DungeonDatabase(Paths.Dungeons);
                db.Load();
                DungeonContent.SeedDungeons(db, LoadedRooms());
                Volatile.Write(ref _dungeons, db);
                return db;
            }
        }
    }

    /// <summary>
    /// Callers must hold Gate; the recheck reuses a load another thread already published.
    /// </summary>
    private static DungeonRoomDatabase LoadedRooms()
    {
        var r = Volatile.Read(ref _rooms);
        if (r is not null) return r;
        var db = new DungeonRoomDatabase(Paths.DungeonRooms);
        db.Load();
        DungeonContent.SeedRooms(db);
        Volatile.Write(ref _rooms, db);
        return db;
    }
}
