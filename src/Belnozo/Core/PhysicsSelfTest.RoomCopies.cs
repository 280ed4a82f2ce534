using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>A small saved room with one stone block at (2, 0, 2) and a chest marker.</summary>
    private static DungeonRoomBlueprint CopyProbeRoom(string id, string name, string type)
    {
        return new DungeonRoomBlueprint
        {
            Id = id,
            Name = name,
            Type = type,
            InteriorX = 16,
            InteriorY = 8,
            InteriorZ = 16,
            Cells = [new AssetCellData { X = 2, Y = 0, Z = 2, Block = BlockType.Stone }],
            Markers = [new RoomMarker { Kind = "chest", X = 8, Y = 1, Z = 8 }],
        };
    }

    /// <summary>A tier 1 dungeon whose rooms stand in a line, each joined to the next by its
    /// north socket.</summary>
    private static DungeonBlueprint CopyProbeDungeon(string id, params string[] rooms)
    {
        var dungeon = new DungeonBlueprint { Id = id, Name = id, Tier = 1 };
        for (var i = 0; i < rooms.Length; i++)
        {
            dungeon.Rooms.Add(new DungeonRoomRef { Ref = rooms[i] });
            if (i > 0)
            {
                // Room i-1's north socket holds index i, so each room links to the next one in the
                // list. The last room has no north socket. With zero rooms the loop does nothing.
                dungeon.Rooms[i - 1].Sockets["north"] = i;
            }
        }
        return dungeon;
    }

    private static bool HasBlock(DungeonRoomBlueprint room, int x, int z)
    {
        if (room == null)
        {
            return false;
        }
        // Only the Y = 0 layer counts, and an Air cell is treated as empty. A null room counts as
        // having no block, so a lookup that finds no room fails the check instead of throwing.
        return room.Cells.Any(c => c.X == x && c.Y == 0 && c.Z == z && c.Block != BlockType.Air);
    }

    /// <summary>What a player's edit to a dungeon room does. A room saved in the builder
    /// becomes the dungeon's own copy, so two dungeons that name the same room can still both
    /// keep theirs. And a room placed twice in one dungeon is one copy: where it was edited is
    /// where it will be standing.</summary>
    public static int RunRoomCopyChecks()
    {
        var probes = new ckf();
        var failures = 0;
        failures += Check("a room saved in one dungeon becomes that dungeon's own, and the other dungeon and the saved list keep theirs", probes.apps);
        failures += Check("a room standing twice in one dungeon changes only where it was edited", probes.appz);
        failures += Check("ADD TO SAVED ROOMS puts the room on the bench on the list as a new room, once, and saves nothing else", probes.apqb);
        failures += Check("a new dungeon starts in the newest saved entrance, and its first save makes the entrance its own", probes.apqe);
        failures += Check("SWAP ROOM walks the saved rooms and comes back round to the dungeon's own room", probes.apqg);
        failures += Check("a room rolled at random comes off the saved list, never out of another dungeon", probes.apqh);
        failures += Check("a room grown on the bench is judged where it stands, not everywhere the same room stands", probes.apqj);
        // The return value is the failure count, so 0 means every check passed.
        Console.WriteLine(failures != 0 ? $"{failures} dungeon room check(s) FAILED." : "All dungeon room checks passed.");
        return failures;
    }

    /// <summary>
    /// The dungeon bench over a scratch library of its own: the saved rooms and dungeons it edits,
    /// installed as the library the world rolls its rooms from, and read back cold from disk as
    /// the next world would read them. Disposing puts the shipped library back and removes the
    /// scratch folder.
    /// </summary>
    private sealed class RoomCopyRig : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "belnozo_roomcopy_" + Guid.NewGuid().ToString("N"));

        public DungeonRoomDatabase Rooms { get; }
        public DungeonDatabase Dungeons { get; }
        public DungeonForgeScreen Bench { get; }

        public RoomCopyRig()
        {
            Rooms = new DungeonRoomDatabase(Path.Combine(_dir, "rooms"));
            Rooms.Load();
            Dungeons = new DungeonDatabase(Path.Combine(_dir, "dungeons"));
            Dungeons.Load();
            DungeonLibrary.UseOverride(Rooms, Dungeons);
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            Bench = new DungeonForgeScreen(new Widgets(new UiRenderer()), Dungeons, Rooms, mobs,
                new ItemDatabase(Path.Combine(_dir, "items"), seedDerived: true),
                new AssetDatabase(Path.Combine(_dir, "assets")));
        }

        /// <summary>The saved rooms as a fresh library reads them from the folder.</summary>
        public DungeonRoomDatabase RoomsOnDisk()
        {
            var rooms = new DungeonRoomDatabase(Rooms.Folder);
            rooms.Load();
            return rooms;
        }

        /// <summary>The saved dungeons as a fresh library reads them from the folder.</summary>
        public DungeonDatabase DungeonsOnDisk()
        {
            var dungeons = new DungeonDatabase(Dungeons.Folder);
            dungeons.Load();
            return dungeons;
        }

        public void Dispose()
        {
            DungeonLibrary.UseOverride(null, null);
            // A locked scratch file is left behind rather than failing a check that has run.
            try { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }
            catch (IOException) { }
        }
    }

    private sealed partial class ckf
    {
        /// <summary>The probe whose filters the room-copy checks cache below.</summary>
        private static readonly ckf ajpo = new();
        private static Func<DungeonRoomBlueprint, bool>? amje;
        private static Func<DungeonRoomBlueprint, string>? amjf;
        private static Func<DungeonRoomBlueprint, bool>? amjh;

        /// <summary>Whether a room is neither of the two the ADD TO SAVED ROOMS probe started with.</summary>
        internal bool apqc(DungeonRoomBlueprint r) => r.Id != "probe_ante" && r.Id != "probe_hall";

        /// <summary>Whether a room is a saved entrance other than the probe's own.</summary>
        internal bool apqf(DungeonRoomBlueprint r) => r.InSavedRooms && r.Type == "antechamber" && r.Id != "probe_ante";
    }

    /// <summary>The locals of <see cref="ckf.apqb"/>: the room the add made, matched on the + list by id.</summary>
    private sealed class cvh
    {
        public DungeonRoomBlueprint room;

        internal bool aqvg(DungeonRoomBlueprint r) => r.Id == room.Id;

        internal bool aqvh(DungeonRoomBlueprint r) => r.Id == room.Id;
    }

    /// <summary>The locals of <see cref="ckf.apqj"/>: the three probe rooms, the dungeon that places them, and the twin grown wider.</summary>
    private sealed class cvi
    {
        public DungeonRoomBlueprint ante;
        public DungeonRoomBlueprint twin;
        public DungeonRoomBlueprint side;
        public DungeonBlueprint dungeon;
        public DungeonRoomBlueprint wider;

        /// <summary>Each placement's room, by id, among the three probe rooms.</summary>
        internal DungeonRoomBlueprint aqvi(DungeonRoomRef r) => new[] { ante, twin, side }.FirstOrDefault(x => x.Id == r.Ref);

        /// <summary>
        /// Whether a placement stands by the side room as the dungeon assembles: their spans
        /// across overlap, and less than the width the twin grows by lies between them.
        /// </summary>
        internal bool aqvj(DungeonRoomRef r)
        {
            var layout = DungeonLayout.Assemble(dungeon, aqvi);
            int at = dungeon.Rooms.IndexOf(r), by = dungeon.Rooms.FindIndex(x => x.Ref == side.Id);
            if (at < 0 || by < 0 || layout.Rooms.Count <= Math.Max(at, by)) return false;
            PlacedRoom a = layout.Rooms[at], b = layout.Rooms[by];
            int grows = wider.InteriorX - twin.InteriorX;
            int gapX = Math.Max(b.X - (a.X + a.Room.InteriorX), a.X - (b.X + b.Room.InteriorX));
            int gapZ = Math.Max(b.Z - (a.Z + a.Room.InteriorZ), a.Z - (b.Z + b.Room.InteriorZ));
            return gapX >= 0 && gapX < grows && gapZ < 0;
        }
    }
}
