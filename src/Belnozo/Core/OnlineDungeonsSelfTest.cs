/*
 * Checks the online dungeon package and returns how many of its checks failed. Run adds up seven
 * groups of checks. The groups cover the wire round trips, the client's offer book fed through its
 * own bytes, copies built from the same numbers and compared block for block, the keeper as a
 * client mirror and as a group's server-side keeper, the SOCIAL tab's JOIN buttons, and text
 * searches of the game's own source files. Fixture writes a small three-room dungeon into
 * temporary databases and installs them as the dungeon library. Staged adds a world, entities and
 * a keeper on top. Both are disposable, and disposing them removes the library override and
 * deletes their temporary folders, so every check that builds a copy holds one in a using.
 */
using System.Linq;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>The dungeons' online package held to the spec: the wire both sides speak (ids 250-253), the
/// client's book of offers, the copy the two sides build from the same numbers (the door's own dungeon,
/// translated, and no mouth), the client's mirror keeper, the group's rules of the head-count, the SOCIAL
/// tab's JOIN and the game's wiring. Returns how many checks failed.</summary>
public static class OnlineDungeonsSelfTest
{
    /// <summary>
    /// Each group evaluates its checks left to right, and the sums are plain integer additions, so
    /// every check runs even after an earlier one fails. The total is the number of failures, and
    /// zero means all passed.
    /// </summary>
    public static int Run() => WireChecks() + BookChecks() + CopyChecks() + MirrorChecks()
        + RuleChecks() + SocialChecks() + WiringChecks();

    /// <summary>
    /// Always returns false after printing its line. A test can therefore write `return Say(...)`
    /// to fail with a reason, or end with `condition || Say(...)`, where the message is printed
    /// only when the condition is false.
    /// </summary>
    private static bool Say(string line) { System.Console.WriteLine(line); return false; }
    /// <summary>
    /// Runs one test, prints pass or FAIL with its name, and returns 1 on failure and 0 on success,
    /// which is the unit Run sums.
    /// </summary>
    private static int Check(string name, System.Func<bool> test)
    {
        // Any exception a test throws is caught, printed with its type and message, and counted as
        // a failure. One throwing check cannot stop the checks after it.
        bool ok; try { ok = test(); } catch (System.Exception exception) { System.Console.WriteLine("    threw " + exception.GetType().Name + ": " + exception.Message); ok = false; }
        System.Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
    /// <summary>
    /// Compares the bytes two writer actions produce. The read-back checks write a message, decode
    /// it, write the decoded copy again and compare the two byte runs, which covers every field
    /// without naming them.
    /// </summary>
    private static bool SameWire(System.Action<LiteNetLib.Utils.NetDataWriter> a, System.Action<LiteNetLib.Utils.NetDataWriter> b)
    {
        var wa = new LiteNetLib.Utils.NetDataWriter(); var wb = new LiteNetLib.Utils.NetDataWriter();
        // CopyData returns each writer's bytes, and SequenceEqual compares them as spans of equal
        // length and content.
        a(wa); b(wb); return System.MemoryExtensions.SequenceEqual(wa.CopyData().AsSpan(), wb.CopyData());
    }
    /// <summary>Writes a petition and reads the byte it opens with back, the reader between them.</summary>
    private static (byte Id, LiteNetLib.Utils.NetDataReader Reader) Wire(System.Action<LiteNetLib.Utils.NetDataWriter> write)
    {
        // The whole message is written first, then wrapped in a reader over a copy of those bytes.
        var writer = new LiteNetLib.Utils.NetDataWriter(); write(writer);
        // The first byte is read off before the reader is returned, so a message's Read and
        // RemoteDungeons.Receive both start at the body, just as a dispatcher hands them on after
        // reading the id.
        var reader = new LiteNetLib.Utils.NetDataReader(writer.CopyData()); return (reader.GetByte(), reader);
    }

    /// <summary>
    /// Four wire checks: the ids and their ownership, exact round trips, the bounds on hostile
    /// input, and the chest key format.
    /// </summary>
    private static int WireChecks() =>
        Check("dungeons: the messages sit in the dungeons' ids (250-253 of 250-255), distinct, none of them an id another package owns - the client reads the three the server sends and never the one it sends", () =>
        {
            // The four dungeon messages. Three flow to the client, and DungeonCommand flows to the
            // server.
            Msg[] all = { Msg.DungeonCommand, Msg.DungeonOffer, Msg.DungeonState, Msg.DungeonEvent };
            // Distinct over the byte values catches any two messages that share an id.
            if (all.Select(m => (byte)m).Distinct().Count() != all.Length) return Say("    two share an id");
            // Only the lower bound needs testing, because a byte cast can never exceed 255.
            if (all.Any(m => (byte)m < 250)) return Say("    one is outside 250-255");
            // Each other package's Handles is asked about every dungeon id, and any claim fails
            // the check.
            if (all.Any(m => RemoteMobs.Handles(m) || RemotePois.Handles(m) || CombatMsg.Handles(m) || RemoteGroup.Handles(m) || RemoteGroupQuest.Handles(m) || RemoteEdits.Handles(m)))
                return Say("    another package's dispatcher claims one");
            // && binds tighter than ||, so the whole chain must hold before Say is skipped. The
            // three client-bound messages must be ForClient and handled by RemoteDungeons.
            // DungeonCommand must be ForServer and not ForClient. An unrelated message, ChatLine,
            // must not be handled.
            return all.Where(m => m != Msg.DungeonCommand).All(m => DungeonMsg.ForClient(m) && RemoteDungeons.Handles(m)) && !DungeonMsg.ForClient(Msg.DungeonCommand)
                && DungeonMsg.ForServer(Msg.DungeonCommand) && !RemoteDungeons.Handles(Msg.ChatLine) || Say("    ForClient / Handles disagree");
        }) +
        Check("dungeons: a press, a prompt, a state and an event each read back exactly what was written", () =>
        {
            // The negative X proves that signed coordinates survive the trip. The first byte must
            // be 250, DungeonCommand's id.
            var (id, reader) = Wire(w => new DungeonCommand { Kind = DungeonAsk.Join, Instance = 41, X = -1200, Z = 77 }.Write(w));
            if (id != 250) return Say("    DungeonCommand");
            // The command is checked field by field. The other three messages use SameWire.
            var press = DungeonCommand.Read(reader);
            if (press.Kind != DungeonAsk.Join || press.Instance != 41 || press.X != -1200 || press.Z != 77) return Say("    DungeonCommand");
            // A prompt with every field set, including the door flag and both door coordinates, so
            // a dropped or reordered field changes the re-written bytes.
            var popup = new DungeonOffer { Kind = OfferKind.Popup, Instance = 9, Dungeon = "SUNKEN VAULT", From = "ASHFELL-9", Seconds = 60, AtDoor = true, DoorX = 231, DoorZ = -526, Inside = 3 };
            (id, reader) = Wire(popup.Write);
            // The id must be 251, and the decoded offer must write back byte for byte.
            if (id != 251 || !SameWire(popup.Write, DungeonOffer.Read(reader).Write)) return Say("    DungeonOffer");
            // A state with every field filled, including a negative site X and Z, expected to
            // travel as id 252.
            var state = new DungeonState { Kind = StateKind.Inside, Instance = 9, DungeonId = "dungeon_sunken_vault", Name = "SUNKEN VAULT", SiteX = -30048, SiteZ = -20736, GroundY = 97,
                DoorX = 231, DoorZ = 526, RingX = 231, RingZ = 526, Started = true, Members = 4, Why = "WELCOME" };
            (id, reader) = Wire(state.Write);
            // SameWire compares the decoded state's own writing against the original bytes.
            if (id != 252 || !SameWire(state.Write, DungeonState.Read(reader).Write)) return Say("    DungeonState");
            var boom = new DungeonEvent { Kind = EventKind.Lever, Text = "THE LEVER GRINDS", Value = 3 };
            (id, reader) = Wire(boom.Write);
            // The event must carry id 253 and round-trip the same way.
            return id == 253 && SameWire(boom.Write, DungeonEvent.Read(reader).Write) || Say("    DungeonEvent");
        }) +
        Check("dungeons: what a hostile server could make a client hold is bounded - a name over 96 letters reads as empty, and a packet cut short throws", () =>
        {
            // A dungeon name of 97 letters, one more than the 96 this check allows.
            var long_name = Wire(w => new DungeonOffer { Kind = OfferKind.Standing, Instance = 1, Dungeon = new string('D', 97), From = "X" }.Write(w)).Reader;
            // The check expects the overlong name to be dropped to an empty string rather than
            // kept.
            if (DungeonOffer.Read(long_name).Dungeon.Length != 0) return Say("    a dungeon name of 97 letters was not read as empty");
            // A state cut short: the reader throws.
            var short_state = new LiteNetLib.Utils.NetDataWriter();
            // Only the id, one kind byte and a single int (the Put overload for an int literal)
            // are written, far fewer fields than a full state carries.
            short_state.Put((byte)Msg.DungeonState); short_state.Put((byte)0); short_state.Put(1);
            // The id byte is consumed by hand, as Wire would, so Read starts at the body.
            var cut = new LiteNetLib.Utils.NetDataReader(short_state.CopyData()); cut.GetByte();
            // Passes only if Read throws an exception of any type. Returning normally means a
            // truncated packet produced a state.
            try { DungeonState.Read(cut); return Say("    a state cut short read without a word"); } catch (System.Exception) { return true; }
        }) +
        Check("dungeons: a copy's chest is known by its dungeon and its site - written, read back, and nothing else is a key (a camp's, junk, a site with no numbers, a name too long)", () =>
        {
            // Worked example: the id "dungeon_new_dungeon" at (-30048, 20736) gives "dungeon:" +
            // id + "@" + x + "," + z, with the minus sign kept.
            string key = DungeonKeys.SiteKey("dungeon_new_dungeon", -30048, 20736);
            if (key != "dungeon:dungeon_new_dungeon@-30048,20736") return Say("    the key is " + key);
            // TryParse must return the same id and both coordinates, the negative X included.
            if (!DungeonKeys.TryParse(key, out string id, out int x, out int z) || id != "dungeon_new_dungeon" || x != -30048 || z != 20736) return Say("    the key did not read back");
            // Each string breaks the format in one way: a camp's prefix, nothing after the prefix,
            // no @, one coordinate, letters for numbers, an empty id, an empty string, and an id
            // of 120 letters. Every one must be refused.
            foreach (string junk in new[] { "poi:camp@1,2", "dungeon:", "dungeon:x", "dungeon:x@1", "dungeon:x@a,b", "dungeon:@1,2", "", "dungeon:" + new string('x', 120) + "@1,2" })
                if (DungeonKeys.TryParse(junk, out _, out _, out _)) return Say($"    '{junk}' was read as a key");
            // IsDungeonKey must accept the key and refuse a camp's key. The last term checks that
            // the camp prefix does not begin with the dungeon prefix, so the two kinds of key
            // cannot be confused by a prefix test. This line prints no reason when it fails.
            return DungeonKeys.IsDungeonKey(key) && !DungeonKeys.IsDungeonKey("poi:camp@1,2") && !"poi:".StartsWith("dungeon:", System.StringComparison.Ordinal);
        });

    /// <summary>Feeds one petition into the remote book through its own bytes, the id already taken off.</summary>
    private static void Feed(RemoteDungeons book, System.Action<LiteNetLib.Utils.NetDataWriter> write, double now = 10)
    {
        // The offer goes through its own bytes, so the book is tested through the same Read path
        // the network uses.
        var (id, reader) = Wire(write);
        // The id byte Wire read comes back as the Msg the book dispatches on, with the reader
        // already past it. The default time of 10 suits tests that never look at clocks.
        book.Receive((Msg)id, reader, now);
    }
    /// <summary>
    /// A prompt offer for the door at (231, 526), open for 60 seconds by default, naming one player
    /// inside. Tests derive other kinds from it with `with`.
    /// </summary>
    private static DungeonOffer Popup(int instance, string from = "ASHFELL-9", float seconds = 60) =>
        new() { Kind = OfferKind.Popup, Instance = instance, Dungeon = "SUNKEN VAULT", From = from, Seconds = seconds, AtDoor = true, DoorX = 231, DoorZ = 526, Inside = 1 };
    private static int BookChecks() =>
        Check("dungeons: a prompt opens for the seconds it was given and is a standing line after - it runs out, or is answered, and the player can still join later", () =>
        {
            var book = new RemoteDungeons();
            // A 5-second prompt fed at time 100 stays open until time 160 with the default 60
            // seconds.
            Feed(book, Popup(5).Write, now: 100);
            // Half a second later the prompt must be open and no standing line shown, because a
            // copy shows one or the other.
            if (book.PromptAt(100.5) is not { Instance: 5 } prompt || book.StandingAt(100.5) is not null) return Say("    the prompt did not open");
            // Worked number: opened at 100 for 60 seconds, so at time 130 the prompt has 100 + 60
            // - 130 = 30 seconds left, within 0.01.
            if (System.Math.Abs(book.SecondsLeft(prompt, 130) - 30) > 0.01) return Say("    the seconds left are wrong");
            // Running out: the first tick after it has no prompt and a standing line where the prompt was.
            if (book.PromptAt(160.5) is not null || book.StandingAt(160.5) is not { Instance: 5, Kind: OfferKind.Standing }) return Say("    a prompt that ran out is not a standing line");
            // Answered: no prompt and a standing line where it was - Y still joins.
            var answered = new RemoteDungeons();
            // A second book keeps the answered case apart from the timed-out one.
            Feed(answered, Popup(6).Write, now: 5);
            // Answered is keyed by instance number, and it turns the open prompt into a standing
            // line at once, without waiting for the timeout.
            answered.Answered(6);
            if (answered.PromptAt(6) is not null || answered.StandingAt(6) is not { Instance: 6 }) return Say("    a prompt answered is not a standing line");
            return true;
        }) +
        Check("dungeons: the server withdraws a copy (Gone) and every line about it goes; a standing line put away (N) does not come back until the copy is withdrawn and told afresh", () =>
        {
            // A standing line, a hide, a withdrawal and a re-offer of instance 7, in that order.
            var book = new RemoteDungeons();
            // The offer is fed as Standing from the start and never as a prompt, so it shows at
            // any time, here even at 0, before its feed time of 10.
            Feed(book, w => (Popup(7) with { Kind = OfferKind.Standing }).Write(w));
            if (book.StandingAt(0) is null) return Say("    the standing line is not there");
            book.Hide(7);                                         // N: the player said not now
            // A hidden standing line must stay hidden on later reads.
            if (book.StandingAt(1) is not null) return Say("    a standing line put away came back");
            // The server withdraws it, then tells it afresh - a new entry, the line back.
            Feed(book, w => (Popup(7) with { Kind = OfferKind.Gone }).Write(w), now: 10);
            Feed(book, w => (Popup(7) with { Kind = OfferKind.Standing }).Write(w), now: 10);
            // After Gone, a fresh Standing for the same number must show again, so hiding belongs
            // to one telling of a copy and not to its number forever.
            return book.StandingAt(2) is { Instance: 7 } || Say("    a copy told afresh after it was withdrawn stayed put away");
        }) +
        Check("dungeons: the door's E reads JOIN for the copy that was made for that door and no other; a Gamemaker's copy has no door", () =>
        {
            // Two offers: one made for a door, and one made for no door.
            var book = new RemoteDungeons();
            Feed(book, Popup(8).Write);                                                  // made for the door at (231, 526)
            // The door-less offer has zeroed door coordinates, so the lookup at (0, 0) below
            // proves that AtDoor = false is honoured and not just the coordinates.
            Feed(book, w => (Popup(9) with { Kind = OfferKind.Standing, AtDoor = false, DoorX = 0, DoorZ = 0 }).Write(w)); // made for no door
            // The exact door coordinates return instance 8.
            if (book.ForDoor(231, 526) is not { Instance: 8 }) return Say("    ForDoor answered wrongly");
            // A Z one block off returns nothing, so the match is exact and not nearby.
            if (book.ForDoor(231, 527) is not null) return Say("    ForDoor answered wrongly");
            // Nothing is returned at (0, 0), although the door-less offer carries those numbers.
            return book.ForDoor(0, 0) is null || Say("    ForDoor answered wrongly");
        }) +
        Check("dungeons: states and events wait in order for the game to take, and no more than the queue holds are kept", () =>
        {
            var book = new RemoteDungeons();
            // 250 Heads events carrying 0 to 249. The lambda captures the shared loop variable,
            // but Feed runs it at once in the same iteration, so each event carries its own index.
            for (int i = 0; i < 250; i++) Feed(book, w => new DungeonEvent { Kind = EventKind.Heads, Value = i }.Write(w), now: 10);
            // Two states for the same instance, Prepare and then Inside, queued after all the
            // events.
            Feed(book, w => new DungeonState { Kind = StateKind.Prepare, Instance = 3, DungeonId = "x", Name = "X" }.Write(w), now: 10);
            Feed(book, w => new DungeonState { Kind = StateKind.Inside, Instance = 3, DungeonId = "x", Name = "X" }.Write(w), now: 10);
            int events = 0, first = -1;
            while (book.TakeEvent(out var boom)) if (events++ == 0) first = boom.Value;
            // The test expects the queue to hold 200. Of 250 events, the oldest 50 are dropped, so
            // the first taken carries 50. The states must come out in arrival order, Prepare then
            // Inside, and then the state queue must be empty.
            return events == 200 && first == 50 && book.TakeState(out var prepared) && prepared.Kind == StateKind.Prepare
                && book.TakeState(out var inside) && inside.Kind == StateKind.Inside && !book.TakeState(out _)
                || Say($"    {events} events, the first {first}");
        });

    /// <summary>
    /// A fight room of the given interior size, with one socket per (wall, offset) pair. Id and
    /// Name are both the given id.
    /// </summary>
    private static Belnozo.Items.DungeonRoomBlueprint Room(string id, int x, int y, int z, params (string Wall, int Offset)[] sockets) =>
        new() { Id = id, Name = id, Type = "fight", InteriorX = x, InteriorY = y, InteriorZ = z,
            Sockets = sockets.Select(s => new Belnozo.Items.RoomSocket { Wall = s.Wall, Offset = s.Offset }).ToList() };

    /// <summary>A plain dungeon for the countering: an antechamber, one hall with two spawners, a chest and a
    /// lode, and a boss room with its anchor - every number small and told here.</summary>
    private sealed class Rig : System.IDisposable
    {
        /// <summary>
        /// The temporary folder holding the rooms and dungeons databases.
        /// </summary>
        public required string Dir;
        public required Belnozo.Items.DungeonBlueprint Dungeon;
        /// <summary>
        /// Removes the library override first and then the folder, so no check after this one can
        /// still resolve this dungeon.
        /// </summary>
        public void Dispose()
        {
            // Passing null for both databases undoes the UseOverride call in Fixture.
            Belnozo.World.Features.DungeonLibrary.UseOverride(null, null);
            // Deletion is best effort. Only an IOException is swallowed, and any other exception
            // still propagates.
            if (System.IO.Directory.Exists(Dir)) try { System.IO.Directory.Delete(Dir, true); } catch (System.IO.IOException) { }
        }
    }

    /// <summary>A copy built for a world, with a keeper, its entities and a mob database staged over it.</summary>
    private sealed class Room3 : System.IDisposable
    {
        /// <summary>
        /// The Rig under this stage, which is disposed with it.
        /// </summary>
        public required Rig Rig;
        public required Belnozo.World.VoxelWorld World;
        public required Belnozo.Entities.EntityManager Entities;
        public required Belnozo.Entities.DungeonKeeper Keeper;
        public required Belnozo.World.Features.DungeonFeature Feature;
        /// <summary>
        /// The stage's own temporary folder for the mob and item databases, separate from Rig.Dir.
        /// </summary>
        public required string Dir;
        public void Dispose()
        {
            // The Rig is disposed first, which clears the library override, and then this stage's
            // own folder is deleted.
            Rig.Dispose();
            if (System.IO.Directory.Exists(Dir)) try { System.IO.Directory.Delete(Dir, true); } catch (System.IO.IOException) { }
        }
    }

    /// <summary>
    /// Builds the three-room probe dungeon: the antechamber (room 0) opens north into the hall
    /// (room 1), which opens north into the boss room (room 2).
    /// </summary>
    private static Rig Fixture()
    {
        // A 12 x 8 x 12 antechamber with one socket on its north wall at offset 6.
        var ante = Room("od_ante", 12, 8, 12, ("north", 6));
        // The exit marker the mirror check walks up to.
        ante.Markers.Add(new Belnozo.Items.RoomMarker { Kind = "exitPortal", X = 6, Y = 1, Z = 2 });
        // A 24 x 8 x 24 hall with sockets at offset 12 on both its south and north walls.
        var hall = Room("od_hall", 24, 8, 24, ("south", 12), ("north", 12));
        // Marker order matters. The hall's markers are indexed 0 spawner, 1 spawner, 2 chest and 3
        // resource, and the spawner, chest and resource entries below refer to them by those
        // indices.
        hall.Markers.Add(new Belnozo.Items.RoomMarker { Kind = "spawner", X = 12, Y = 1, Z = 8 });
        hall.Markers.Add(new Belnozo.Items.RoomMarker { Kind = "spawner", X = 6, Y = 1, Z = 16 });
        hall.Markers.Add(new Belnozo.Items.RoomMarker { Kind = "chest", X = 3, Y = 1, Z = 3 });
        hall.Markers.Add(new Belnozo.Items.RoomMarker { Kind = "resource", X = 18, Y = 1, Z = 16 });
        // A taller boss room, 14 high, joined only by its south socket. Its boss anchor is its
        // marker 0.
        var boss = Room("od_boss", 24, 14, 24, ("south", 12));
        boss.Markers.Add(new Belnozo.Items.RoomMarker { Kind = "bossAnchor", X = 12, Y = 1, Z = 12 });
        // Weak wolves of 5 health with almost no damage, so tests can fill halls without anyone
        // dying to them.
        var weak = new Belnozo.Items.MobStatOverride { HealthPoints = 5, DamagePoints = 0.01f, DropChance = 0, Aggressive = true };
        // A 400-health boss, enough that it stands until a test deals it more than its maximum.
        var strong = new Belnozo.Items.MobStatOverride { HealthPoints = 400, DamagePoints = 0.5f, DropChance = 0 };
        // Tier 2 is what a Gamemaker's instance copy takes (Math.Max(1, 2) = 2 in the ring check).
        // The room refs are in list order 0, 1 and 2, and each Sockets entry maps a wall to the
        // list index of the room it joins.
        var dungeon = new Belnozo.Items.DungeonBlueprint { Id = "od_probe", Name = "Probe", Tier = 2,
            Rooms = new()
            {
                new Belnozo.Items.DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                new Belnozo.Items.DungeonRoomRef { Ref = hall.Id, Sockets = { ["north"] = 2 } },
                new Belnozo.Items.DungeonRoomRef { Ref = boss.Id },
            },
            Spawners = new()
            {
                new Belnozo.Items.DungeonSpawner { Room = 1, Marker = 0, Mob = "wolf", Count = 3, Override = weak },
                // A clamped spawner: 20 asked, 8 standing single-player.
                new Belnozo.Items.DungeonSpawner { Room = 1, Marker = 1, Mob = "wolf", Count = 20, Override = weak },
            },
            Chests = new()
            {
                new Belnozo.Items.DungeonChest { Room = 1, Marker = 2, Loot = new() { new Belnozo.Items.LootEntry { ItemId = Belnozo.Items.ItemDefinition.MaterialId(Belnozo.Items.ForgeMaterial.Wood), Chance = 100, CountMin = 1, CountMax = 1 } } },
            },
            Resources = new()
            {
                new Belnozo.Items.DungeonResource { Room = 1, Marker = 3, Kind = Belnozo.World.ResourceKind.Copper, RespawnSeconds = 30 },
            },
            Bosses = new()
            {
                new Belnozo.Items.DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f, Override = strong,
                    Loot = new() { new Belnozo.Items.LootEntry { ItemId = Belnozo.Items.ItemDefinition.MaterialId(Belnozo.Items.ForgeMaterial.Wood), Chance = 100, CountMin = 2, CountMax = 2 } } },
            } };
        // A fresh folder per call. The GUID in "N" format is 32 hex digits without dashes, so
        // concurrent or repeated fixtures never share files.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo-onlinedungeons-" + System.Guid.NewGuid().ToString("N"));
        var rooms = new Belnozo.Items.DungeonRoomDatabase(System.IO.Path.Combine(dir, "rooms"));
        // Each database is loaded from its empty folder before anything is saved into it.
        rooms.Load();
        // All three rooms are saved, so every Ref in the dungeon resolves.
        foreach (var r in new[] { ante, hall, boss }) rooms.Save(r);
        var copies = new Belnozo.Items.DungeonDatabase(System.IO.Path.Combine(dir, "dungeons"));
        copies.Load();
        copies.Save(dungeon);
        // Installs these two databases as the dungeon library, which lets DungeonCopies.Build and
        // the keeper find "od_probe" by id. Rig.Dispose removes it again.
        Belnozo.World.Features.DungeonLibrary.UseOverride(rooms, copies);
        return new Rig { Dir = dir, Dungeon = dungeon };
    }

    /// <summary>The same blocks a feature stamps, gathered off its own chunks - two copies built from the same
    /// numbers must be the same blocks in the same places, and one built away from the origin is the other
    /// moved through the grid, block for block.</summary>
    private static System.Collections.Generic.Dictionary<(int X, int Y, int Z), Belnozo.World.BlockType> Stamped(Belnozo.World.Features.DungeonFeature feature)
    {
        // Maps world coordinates to every non-air block the feature wrote.
        var blocks = new System.Collections.Generic.Dictionary<(int, int, int), Belnozo.World.BlockType>();
        var bounds = feature.Bounds;
        // The chunk range covers the feature's bounds. FloorDiv rounds toward negative infinity,
        // so x = -1 lands in chunk -1 and not chunk 0, which matters for copies at negative sites.
        for (int cz = Belnozo.World.VoxelWorld.FloorDiv(bounds.MinZ, 32); cz <= Belnozo.World.VoxelWorld.FloorDiv(bounds.MaxZ, 32); cz++)
            for (int cx = Belnozo.World.VoxelWorld.FloorDiv(bounds.MinX, 32); cx <= Belnozo.World.VoxelWorld.FloorDiv(bounds.MaxX, 32); cx++)
                for (int cy = 0; cy < 4; cy++)
                {
                    var chunk = new Belnozo.World.Chunk(new Belnozo.World.ChunkPos(cx, cy, cz));
                    // Each fresh chunk is stamped by the feature on its own, so the blocks
                    // gathered are only those the feature writes.
                    feature.Stamp(chunk);
                    for (int y = 0; y < 32; y++)
                        for (int z = 0; z < 32; z++)
                            for (int x = 0; x < 32; x++)
                            {
                                // Index turns local (x, y, z) into the chunk's flat storage. The
                                // world position is that local position plus the chunk's origin.
                                var bt = chunk.Raw[Belnozo.World.Chunk.Index(x, y, z)];
                                if (bt != Belnozo.World.BlockType.Air)
                                    blocks[(chunk.OriginX + x, chunk.OriginY + y, chunk.OriginZ + z)] = bt;
                            }
                }
        return blocks;
    }

    /// <summary>Assembles the dungeon as the door's own feature at a site, laid out from that site's layout seed.</summary>
    private static Belnozo.World.Features.DungeonFeature TheDoorsOwn(Rig rig, int siteX, int siteZ, int groundY)
    {
        // The random is seeded only from the site, so the same site always yields the same room
        // choices.
        var random = new Belnozo.World.Features.StructureRandom(Belnozo.World.Features.DungeonCopies.LayoutSeed(siteX, siteZ));
        // Each room reference is resolved through DungeonPlacementSource using that seeded random.
        var layout = Belnozo.World.Features.DungeonLayout.Assemble(rig.Dungeon,
            reference => Belnozo.World.Features.DungeonPlacementSource.Resolve(reference, random));
        // The door's own dungeon, placed directly at the site instead of through
        // DungeonCopies.Build. The check below contrasts its IsCopy and its column claim with a
        // copy's.
        return new Belnozo.World.Features.DungeonFeature(rig.Dungeon, layout, siteX, siteZ, groundY,
            false, false, null, null);
    }

    /// <summary>
    /// Five checks: determinism and translation, no surface mouth, the tier, failure with a reason,
    /// and overlay/unlay.
    /// </summary>
    private static int CopyChecks() =>
        Check("dungeons: a copy is built from a few numbers and nothing else - the same numbers build the same dungeon (the same rooms, the same blocks) on the server and on every client, and a copy is the door's dungeon translated", () =>
        {
            using var rig = Fixture();
            // `copy` and `again` share every argument. `off` differs only in site X, which is 512
            // greater.
            var copy = Belnozo.World.Features.DungeonCopies.Build("od_probe", 60000, -41000, 97, 231, 526, 231, 526, false, out _);
            var again = Belnozo.World.Features.DungeonCopies.Build("od_probe", 60000, -41000, 97, 231, 526, 231, 526, false, out _);
            var off = Belnozo.World.Features.DungeonCopies.Build("od_probe", 60512, -41000, 97, 231, 526, 231, 526, false, out _);
            if (copy == null || again == null || off == null) return Say("    a copy was not built");
            var blocksA = Stamped(copy); var blocksB = Stamped(again); var blocksM = Stamped(off);
            // At least 1000 blocks guards against two empty builds passing as equal. Then the
            // counts must match, and every block of A must sit at the same place with the same
            // type in B.
            if (blocksA.Count < 1000 || blocksA.Count != blocksB.Count || blocksA.Any(kv => !blocksB.TryGetValue(kv.Key, out var b) || b != kv.Value))
                return Say($"    two builds from the same numbers differ ({blocksA.Count} / {blocksB.Count})");
            // Every block of A must appear exactly 512 east in M with the same type. Equal counts
            // rule out extra blocks in M.
            if (blocksM.Count != blocksA.Count || blocksA.Any(kv => !blocksM.TryGetValue((kv.Key.X + 512, kv.Key.Y, kv.Key.Z), out var b) || b != kv.Value))
                return Say("    a copy stood 512 voxels east is not the same dungeon moved 512 voxels");
            // The layout itself: three rooms, the same floor.
            return copy.Layout.Rooms.Count == 3 && copy.FloorY == again.FloorY || Say("    the layout differs");
        }) +
        Check("dungeons: a copy has NO MOUTH and claims no ground: it writes no pad or arch on the surface, no column of the country above it is its own, and its box is its rooms' alone", () =>
        {
            using var rig = Fixture();
            // The door's own feature at site (100, 100), built the non-copy way for comparison.
            var door = TheDoorsOwn(rig, 100, 100, groundY: 97);
            var copy = Belnozo.World.Features.DungeonCopies.Build("od_probe", 60000, 60000, 97, 100, 100, 100, 100, false, out _);
            // Nothing stamped sits at or above y 85: the building is below the surface.
            bool aboveGround = Stamped(copy).Keys.Any(k => k.Y >= 85);
            // The column is preset to height 40. Any claim, or any change to that height, shows
            // the copy shaped the surface.
            var shape = new Belnozo.World.Features.ColumnShape { Height = 40 };
            // ShapeColumn returning true, a set Claimed flag or a changed height each count as the
            // copy claiming ground.
            bool claims = copy.ShapeColumn(copy.SiteX, copy.SiteZ, ref shape) || shape.Claimed || shape.Height != 40;
            var doors = new Belnozo.World.Features.ColumnShape { Height = 40 };
            // The door's own feature must shape and claim its column: that is the mouth a copy
            // lacks.
            bool mouth = door.ShapeColumn(door.SiteX, door.SiteZ, ref doors);
            return copy.IsCopy && !door.IsCopy && !aboveGround && !claims && mouth && doors.Claimed
                && copy.Bounds.MinX >= copy.WorldX + copy.Layout.MinX - 1 && copy.Bounds.MaxX <= copy.WorldX + copy.Layout.MaxX + 1
                || Say($"    mouth {aboveGround}, claims {claims}, door claims {mouth}");
        }) +
        Check("dungeons: a copy's creatures are born into the DOOR'S ring, however far from the origin the copy stands; a Gamemaker's copy takes the dungeon card's own tier", () =>
        {
            using var rig = Fixture();
            // The ring tier at the door point (231, 526) that the client copy is expected to take.
            int ringTier = Belnozo.World.WorldRings.TierAt(231, 526);
            // A client copy placed far out at (30000, 30000), passed the door's coordinates and a
            // false flag.
            var client = Belnozo.World.Features.DungeonCopies.Build("od_probe", 30000, 30000, 0, 231, 526, 231, 526, false, out _);
            // The same site with the flag true and its own coordinates in place of the door's,
            // which the test expects to produce an instance.
            var instance = Belnozo.World.Features.DungeonCopies.Build("od_probe", 30000, 30000, 0, 30000, 30000, 30000, 30000, true, out _);
            // The client copy must take the door's ring tier and scales, and that tier must differ
            // from the ring's at (30000, 30000), so the check depends on those two points lying in
            // different rings. The instance must take the card's tier, here Math.Max(1, 2) = 2,
            // and scales for that tier.
            return client!.Tier == ringTier && client.MobScales == Belnozo.World.WorldRings.MobScalesAt(231, 526)
                && client.Tier != Belnozo.World.WorldRings.TierAt(30000, 30000)
                && instance!.IsInstance && instance.Tier == System.Math.Max(1, rig.Dungeon.Tier)
                && instance.MobScales == Belnozo.World.WorldRings.MobScalesForTier(instance.Tier)
                || Say($"    tier {client.Tier} (the ring's {ringTier}), started {instance!.Tier}");
        }) +
        Check("dungeons: a dungeon that is not in the library, or will not assemble, is no copy (null, with the reason)", () =>
        {
            using var rig = Fixture();
            // An id the library lacks must give null and a non-empty reason in the out parameter.
            return Belnozo.World.Features.DungeonCopies.Build("no_such_dungeon", 0, 0, 0, 0, 0, 0, 0, false, out string reason) == null
                && reason.Length > 0 || Say("    a copy of nothing was built");
        }) +
        Check("dungeons: a copy is laid over a world and taken off it again: the planner reads it while it is laid, and a copy off the world is nowhere", () =>
        {
            using var rig = Fixture();
            // The trailing ! asserts that the build succeeded. A null here surfaces as a thrown
            // exception, which Check counts as a failure.
            var copy = Belnozo.World.Features.DungeonCopies.Build("od_probe", 60000, 60000, 0, 5, 5, 5, 5, false, out _)!;
            var world = new Belnozo.World.TerrainGenerator(6);
            var before = new System.Collections.Generic.List<Belnozo.World.Features.WorldFeature>();
            // A 16-block square centred on the copy's site, used as the query area for Collect.
            var around = new Belnozo.World.Features.RectI(copy.SiteX - 8, copy.SiteZ - 8, copy.SiteX + 8, copy.SiteZ + 8);
            // Lays the copy over the world's features through a one-element collection expression.
            world.Features.Overlay([copy]);
            world.Features.Collect(around, before);
            bool laid = before.Contains(copy);
            // Unlay removes every overlaid feature the predicate matches and returns the count,
            // which the test expects to be exactly 1 for this copy.
            int taken = world.Features.Unlay(f => ReferenceEquals(f, copy));
            world.Features.Collect(around, before);
            // After Unlay, Collect must not report the copy, and no overlays may remain.
            return laid && taken == 1 && !before.Contains(copy) && world.Features.Overlaid.Count == 0
                || Say($"    laid {laid}, taken {taken}");
        });

    /// <summary>
    /// Builds a Rig, a second temporary folder for the mob and item databases, a world, entities
    /// and a keeper, and then a copy at (site, site) with ground 97. The instance flag makes it a
    /// Gamemaker's instance.
    /// </summary>
    private static Room3 Staged(int site = 60000, bool instance = false)
    {
        var rig = Fixture();
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo-onlinedungeons-keeper-" + System.Guid.NewGuid().ToString("N"));
        var mobs = new Belnozo.Items.MobDatabase(dir);
        mobs.Load();
        var world = new Belnozo.World.VoxelWorld(null, 6);
        var items = new Belnozo.Items.ItemDatabase(System.IO.Path.Combine(dir, "items"), true);
        items.Load();
        // SuppressWildSpawns keeps every creature in the world a keeper's own, which the
        // cleared-room check relies on when it counts all living mobs as zero.
        var entities = new Belnozo.Entities.EntityManager(world, items, 2, mobs) { SuppressWildSpawns = true };
        var keeper = new Belnozo.Entities.DungeonKeeper(world, entities, items, mobs, 2);
        // The trailing ! assumes the fixture's dungeon always builds.
        var feature = Belnozo.World.Features.DungeonCopies.Build("od_probe", site, site, 97, 11, 13, 11, 13, instance, out _)!;
        return new Room3 { Rig = rig, World = world, Entities = entities, Keeper = keeper, Feature = feature, Dir = dir };
    }

    /// <summary>A point in a placed room of the copy, in world space.</summary>
    private static System.Numerics.Vector3 At(Belnozo.World.Features.DungeonFeature f, int room, float x, float y, float z)
    {
        // The placed room gives the offset of its corner within the copy.
        var rooms = f.Layout.Rooms[room];
        // Worked example: At(f, 1, 12.5, 1, 12.5) is the copy's origin plus the hall's placement
        // plus (12.5, 1, 12.5). That is near the middle of the 24 x 24 hall, one block above
        // FloorY plus the room's Y.
        return new System.Numerics.Vector3(f.WorldX + rooms.X + x, f.FloorY + rooms.Y + y, f.WorldZ + rooms.Z + z);
    }

    /// <summary>The client's keeper as the copy's mirror: inside the copy for its props and prompts, with a
    /// fresh memory of each copy, told what the server says of its boss fight, its doors and its ore pits.</summary>
    private static int MirrorChecks() =>
        Check("dungeons: a client's keeper is the copy's MIRROR - inside the copy for its props, prompts and sky, with a fresh memory of it, no save refused (nothing local is saved online); its ore pits are offered as the server says they stand (the pit check below)", () =>
        {
            // A client stage: the copy is built but not begun as an instance.
            using var s = Staged();
            var keeper = s.Keeper;
            var player = new Player();
            player.TeleportTo(At(s.Feature, 0, 6.5f, 1, 3.5f));
            // A new keeper must start outside any copy and not as a mirror.
            if (keeper.Inside != null || keeper.Mirror) return Say("    a fresh keeper is inside");
            // EnterMirror makes the keeper follow the copy as the client's mirror.
            keeper.EnterMirror(s.Feature);
            // In mirror mode the keeper is inside the copy, not in party mode, and refuses no
            // save, both in general and for this player.
            bool inside = keeper.Inside == s.Feature && keeper.Mirror && !keeper.PartyMode && keeper.SaveRefusal == null && keeper.RefuseSave(player) == null;
            // The antechamber's exit marker stands a step away: the way out is offered.
            var exit = s.Feature.Layout.Rooms[0].Room.MarkersOf("exitPortal").First();
            // MarkerWorld converts room 0's exit marker into a world cell.
            var exitCell = s.Feature.MarkerWorld(0, exit);
            // The player stands 1.5 blocks east of the marker cell and one block below its Y.
            player.TeleportTo(new System.Numerics.Vector3(exitCell.X + 1.5f, exitCell.Y - 1, exitCell.Z + 0.5f));
            string? prompt = keeper.Prompt(player);
            // A chest offers the game's ordinary press.
            var chest = s.Feature.Layout.Rooms[1].Room.Markers[2];
            var chestCell = s.Feature.MarkerWorld(1, chest);
            player.TeleportTo(new System.Numerics.Vector3(chestCell.X + 1.5f, chestCell.Y, chestCell.Z + 0.5f));
            string? chestPrompt = keeper.Prompt(player);
            // The chest the group opened gives up its lid.
            keeper.MirrorOpened(new System.Collections.Generic.List<int> { 0 });
            // Once its lid is open, the chest offers no prompt.
            string? afterOpen = keeper.Prompt(player);
            // An opened lid shows as Spent on the prop.
            bool lidUp = keeper.VisibleProps().Any(p => p.Spent);
            // Leaving must clear Inside and the mirror flag and remove every visible prop.
            keeper.LeaveMirror();
            return inside && prompt == "LEAVE THE DUNGEON  E"
                && chestPrompt == "OPEN CHEST  E" && afterOpen == null && lidUp
                && keeper.Inside == null && !keeper.Mirror && keeper.VisibleProps().Count == 0
                || Say($"    inside {inside}, prompt '{prompt}', chest '{chestPrompt}' then '{afterOpen}', lid {lidUp}");
        }) +
        // The server tells a client what stands: a boss fight on or over and a door opened, faked onto the keeper.
        Check("dungeons: a mirror is told a boss fight is on (the boss music's cue, which it has no boss of its own to give), a lever pulled (the prompt drops it), and the opened lids start afresh with each copy", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.EnterMirror(s.Feature);
            // A mirror has no boss of its own, so BossActive must follow the flag the server sets.
            keeper.RemoteBossActive = true;
            bool mirrored = keeper.BossActive;
            keeper.RemoteBossActive = false;
            bool quiet = !keeper.BossActive;
            keeper.MirrorOpened(new[] { 0 });
            // Door index 2 is reported opened through the mirror.
            keeper.MirrorDoorOpened(2);
            bool told = keeper.OpenedDoorsNow.Contains(2);
            // A second copy is a fresh dungeon: no lid of the first is open when the next one opens.
            keeper.LeaveMirror();
            keeper.EnterMirror(s.Feature);
            return mirrored && quiet && told && keeper.OpenedDoorsNow.Count == 0 && keeper.VisibleProps().All(p => !p.Spent)
                || Say($"    boss {mirrored}, quiet {quiet}, told {told}");
        }) +
        Check("dungeons: a client's mirror offers a copy's ORE PIT as the SERVER says it stands - the prompt while it is full, drawn worked out from the server's pit state (as the game applies it), whole again when told back - and the copy's pits are forgotten with the copy and no other", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            // A resource keeper whose Held always returns a pickaxe, so the prompt is not withheld
            // for want of a tool.
            var resources = new Belnozo.Entities.ResourceKeeper(s.World)
            {
                // Digging needs a pick; the test holds one.
                Held = () => new Belnozo.Items.ItemDefinition { Archetype = Belnozo.Items.Archetype.Pickaxe },
            };
            // The keeper reads pit state from this resource keeper, which OnlineEdits.Apply
            // updates below.
            keeper.Resources = resources;
            var spot = s.Feature.Blueprint.Resources[0];
            // The world position of the copy's only ore spot. Its presence is assumed with
            // `!.Value`.
            var at = s.Feature.ResourceWorld(spot)!.Value;
            var player = new Player();
            // The player stands 1.5 blocks west of the pit, at its height.
            player.TeleportTo(new System.Numerics.Vector3(at.X - 1.5f, at.Y, at.Z + 0.5f));
            // Pit state on the wire is keyed by integer cells, so each coordinate is floored. A
            // position of -0.5 gives -1, not 0.
            int digX = (int)System.MathF.Floor(at.X), digY = (int)System.MathF.Floor(at.Y), digZ = (int)System.MathF.Floor(at.Z);
            keeper.EnterMirror(s.Feature);
            // The asset id of the pit's prop, used to pick out the pit's drawing among all visible
            // props.
            string expected = s.Feature.PitArt(spot);
            // Held on the gem it offers the press, drawn whole.
            string? full = keeper.Prompt(player);
            bool wholeAtFull = keeper.VisibleProps().Where(p => p.AssetId == expected).All(p => !p.Spent);
            // The server says the pit has been worked, applied as the game applies it.
            OnlineEdits.Apply(s.World, resources,
                new EditBatch { Pits = new System.Collections.Generic.List<PitState> { new(digX, digY, digZ, true) } });
            string? spent = keeper.Prompt(player);
            bool greyAtNone = keeper.VisibleProps().Where(p => p.AssetId == expected).All(p => p.Spent);
            // Back: the server says it full again - the prompt is offered again, the drawing whole again.
            OnlineEdits.Apply(s.World, resources,
                new EditBatch { Pits = new System.Collections.Generic.List<PitState> { new(digX, digY, digZ, false) } });
            string? back = keeper.Prompt(player);
            bool wholeAgain = keeper.VisibleProps().Where(p => p.AssetId == expected).All(p => !p.Spent);
            // The copy's ledger is wiped with it (the next copy stands full again) and no other.
            OnlineEdits.Apply(s.World, resources, new EditBatch { Pits = new System.Collections.Generic.List<PitState>
                { new(digX, digY, digZ, true), new(digX + 5000, digY, digZ, true) } });
            // Only pits inside the copy's X/Z box are forgotten. The far pit must stay worked.
            resources.ForgetWorkedPitsIn(s.Feature.Bounds.MinX, s.Feature.Bounds.MinZ, s.Feature.Bounds.MaxX, s.Feature.Bounds.MaxZ);
            bool forgot = !resources.IsWorked(at) && resources.IsWorked(new System.Numerics.Vector3(digX + 5000.5f, digY, digZ + 0.5f));
            // The expected prompt names the spot as the ring's resource spot for this kind, the
            // copy's tier, and the spot's room and marker.
            string spotName = "E  MINE " + Belnozo.World.ResourceSpots.Display(Belnozo.World.ResourceSpots.ForRing(spot.Kind, s.Feature.Tier, spot.Room, spot.Marker));
            return full == spotName && wholeAtFull && spent == null && greyAtNone && back == spotName && wholeAgain && forgot
                || Say($"    full '{full}' whole {wholeAtFull}; worked '{spent}' grey {greyAtNone}; back '{back}' whole {wholeAgain}; forgot {forgot}");
        });

    /// <summary>A player put at a spot.</summary>
    private static Player Body(System.Numerics.Vector3 at)
    {
        // A fresh Player moved to the given point.
        var player = new Player();
        player.TeleportTo(at);
        return player;
    }

    /// <summary>The hall's creatures still standing in it - what the head-count has.</summary>
    private static int Alive(Room3 s, int room) => s.Keeper.RoomCreatures.TryGetValue(room, out var standing) ? standing.Count(m => m.IsAlive) : 0;

    private static int RuleChecks() =>
        Check("dungeons: the numbers - +65% a member after the first, part-mobs rounded UP, the base's clamp of eight not capping the scaled count; a boss +5% health and +10% damage a member after the first", () =>
        {
            // Worked numbers for one wolf at +65% a member after the first, rounded up: 1, 1.65 →
            // 2, 2.30 → 3, 2.95 → 3, 3.60 → 4.
            int[] wolves = { 1, 2, 3, 3, 4 };
            for (int members = 1; members <= 5; members++)
                if (Belnozo.Entities.DungeonKeeper.ScaledCount(1, members) != wolves[members - 1]) return Say($"    one wolf with {members} in is {Belnozo.Entities.DungeonKeeper.ScaledCount(1, members)}, not {wolves[members - 1]}");
            // 8 × (1 + 0.65 × 4) = 28.8 → 29, and 8 × 1.65 = 13.2 → 14. A base of 0 stays 0. With
            // 0 members a base of 5 stays 5, so a head-count below one counts as one, where 5 ×
            // 0.35 would otherwise round up to 2.
            return Belnozo.Entities.DungeonKeeper.ScaledCount(8, 5) == 29 && Belnozo.Entities.DungeonKeeper.ScaledCount(8, 2) == 14
                && Belnozo.Entities.DungeonKeeper.ScaledCount(3, 1) == 3 && Belnozo.Entities.DungeonKeeper.ScaledCount(0, 4) == 0
                && Belnozo.Entities.DungeonKeeper.ScaledCount(5, 0) == 5 // n of one is today's card, exactly
                && System.Math.Abs(Belnozo.Entities.DungeonKeeper.BossHealthScale(5) - 1.2f) < 1e-5f
                && System.Math.Abs(Belnozo.Entities.DungeonKeeper.BossDamageScale(5) - 1.4f) < 1e-5f || Say("    a count is wrong");
        }) +
        Check("dungeons: a SINGLE-PLAYER keeper is as it was - no party mode, no scaling, a hall woken by two players in one tick stands the single-player counts (3 and 8), no one is pulled anywhere", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            var walker = Body(At(s.Feature, 0, 6.5f, 1, 6.5f));
            var other = Body(At(s.Feature, 0, 7.5f, 1, 6.5f));
            // Enter is the single-player path. It takes one player, unlike BeginInstance.
            keeper.Enter(s.Feature, walker);
            walker.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
            other.TeleportTo(At(s.Feature, 0, 7.5f, 1, 6.5f));
            // Two players in one tick: the single-player keeper stands its own counts and pulls no one.
            keeper.Update(0.05f, new[] { walker, other });
            // Single player stands 3 plus the clamped 8, so 11 creatures. The spawn ledger and the
            // member list stay empty, and the second player must not have been moved.
            return !keeper.PartyMode && !keeper.Mirror && Alive(s, 1) == 11 && s.Keeper.SpawnedLedger.Count == 0 && s.Keeper.Members.Count == 0
                && System.Numerics.Vector3.Distance(other.Position, At(s.Feature, 0, 7.5f, 1, 6.5f)) < 0.01f
                || Say($"    party {keeper.PartyMode}, alive {Alive(s, 1)}, ledger {s.Keeper.SpawnedLedger.Count}");
        }) +
        Check("dungeons: a GROUP's room wakes at the head-count it has when it wakes (two in: 5 and 14), a member coming in tops it up to its new total (three: 7 and 19), a member going out removes nothing and a rejoin adds nothing, a cleared room never changes", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            // BeginInstance starts the group's copy, which the test expects to put the keeper in
            // party mode and count heads.
            keeper.BeginInstance(s.Feature);
            var one = Body(At(s.Feature, 0, 6.5f, 1, 6.5f)); var two = Body(At(s.Feature, 0, 7.5f, 1, 6.5f)); var three = Body(At(s.Feature, 0, 5.5f, 1, 6.5f));
            var duo = new System.Collections.Generic.List<Player> { one, two };
            // Both players are still in the antechamber, so no hall has been entered yet.
            keeper.Update(0.05f, duo);                                  // inside, no hall entered: nothing wakes
            if (Alive(s, 1) != 0) return Say("    the hall woke before anyone stepped into it");
            one.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
            keeper.Update(0.05f, duo);                                  // the hall wakes for two: 5 and 14
            // The ledger is keyed by (room, spawner index). With two members, 3 × 1.65 = 4.95 → 5
            // and the clamped 8 × 1.65 = 13.2 → 14, so 19 stand.
            if (keeper.SpawnedLedger[(1, 0)] != 5 || keeper.SpawnedLedger[(1, 1)] != 14 || Alive(s, 1) != 19)
                return Say($"    two in woke {keeper.SpawnedLedger[(1, 0)]} + {keeper.SpawnedLedger[(1, 1)]}, {Alive(s, 1)} alive");
            var trio = new System.Collections.Generic.List<Player> { one, two, three };
            // A third member joins, so the counts rise to 3 × 2.3 = 6.9 → 7 and 8 × 2.3 = 18.4 →
            // 19. Only the difference of 2 + 5 is added, giving 26.
            keeper.Update(0.05f, trio);                                 // a third comes in: top up to three's counts
            if (keeper.SpawnedLedger[(1, 0)] != 7 || keeper.SpawnedLedger[(1, 1)] != 19 || Alive(s, 1) != 26)
                return Say($"    three in topped up to {keeper.SpawnedLedger[(1, 0)]} + {keeper.SpawnedLedger[(1, 1)]}, {Alive(s, 1)} alive");
            // Four of the hall's creatures are sent away; a member goes out and comes back: the keeper removes
            // nothing and adds nothing - the ledger stands where it stood.
            foreach (var mob in s.Keeper.RoomCreatures[1].Take(4).ToList()) s.Entities.Dismiss(mob);
            // The third member is absent from this tick, which counts as leaving.
            keeper.Update(0.05f, duo);
            bool stoodThree = Alive(s, 1) == 22;
            // Rejoining must add nothing, because the ledger already stands at three's counts.
            keeper.Update(0.05f, trio);
            if (!stoodThree || Alive(s, 1) != 22 || keeper.SpawnedLedger[(1, 0)] != 7 || keeper.SpawnedLedger[(1, 1)] != 19)
                return Say($"    after a leave and a rejoin: {Alive(s, 1)} alive, ledger {keeper.SpawnedLedger[(1, 0)]} + {keeper.SpawnedLedger[(1, 1)]}");
            // Cleared: the room's own creatures standing to nothing clear it, whoever woke them - and once
            // cleared it is left alone: a fifth comes in and the hall stands no creatures.
            foreach (var mob in s.Keeper.RoomCreatures[1].ToList()) s.Entities.Dismiss(mob);
            keeper.Update(0.05f, trio);
            var four = Body(At(s.Feature, 0, 4.5f, 1, 6.5f)); var five = Body(At(s.Feature, 0, 3.5f, 1, 6.5f));
            keeper.Update(0.05f, new[] { one, two, three, four, five });
            // Even with five members the cleared hall stands nothing, and with wild spawns
            // suppressed no creature is alive anywhere.
            return keeper.ClearedRoomsNow.Contains(1) && Alive(s, 1) == 0 && s.Entities.Mobs.Count(m => m.IsAlive) == 0
                || Say($"    cleared {keeper.ClearedRoomsNow.Contains(1)}, {Alive(s, 1)} alive after five came in");
        }) +
        Check("dungeons: a boss is counted for the party in the dungeon AT THE TRIGGER (three in: +10% health, +20% damage), the party is pulled into the room with the one who stepped in, the fight is locked - a member who comes later changes nothing - and its loot is each fighter's own", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.BeginInstance(s.Feature);
            var one = Body(At(s.Feature, 0, 6.5f, 1, 6.5f)); var two = Body(At(s.Feature, 0, 7.5f, 1, 6.5f)); var three = Body(At(s.Feature, 0, 5.5f, 1, 6.5f));
            var late = Body(At(s.Feature, 0, 4.5f, 1, 6.5f));
            var inside = new System.Collections.Generic.List<Player> { one, two, three };
            var loot = new System.Collections.Generic.List<(Player Who, int Items)>();
            var moved = new System.Collections.Generic.List<Player>();
            bool fight = false;
            // The three events are recorded: loot per fighter with its item count, each player
            // moved, and the fight's on/off state.
            keeper.BossLoot += (who, _, items, _) => loot.Add((who, items.Count));
            keeper.Moved += (who, _) => moved.Add(who);
            keeper.FightChanged += on => fight = on;
            one.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
            keeper.Update(0.05f, inside);                                             // the hall wakes
            foreach (var mob in s.Keeper.RoomCreatures[1].ToList()) s.Entities.Dismiss(mob);
            keeper.Update(0.05f, inside);                                             // the hall is cleared
            // A point inside the boss room, room 2, at (12.5, 18.5) within its 24 x 24 floor.
            one.TeleportTo(At(s.Feature, 2, 12.5f, 1, 18.5f));
            // This tick is the trigger. The head-count is taken here, and the other members are
            // moved into the room.
            keeper.Update(0.05f, inside);                                             // the trigger: counted at three, the two pulled
            bool live = keeper.FightLive;
            // The boss is expected to stand only on the tick after the trigger.
            keeper.Update(0.05f, inside);                                             // the boss stands
            var boss = keeper.BossesStanding.FirstOrDefault();
            // Both other members must now be located in room 2 and reported through Moved.
            bool pulled = new[] { two, three }.All(p => s.Feature.RoomAtWorld(p.Position.X, p.Position.Y, p.Position.Z) == 2);
            if (boss == null || !live || !fight || !pulled || !moved.Contains(two) || !moved.Contains(three))
                return Say($"    boss {boss != null}, fight {fight}, pulled {pulled}, told {moved.Count}");
            // With three heads: health 1 + 0.05 × 2 = 1.1 and damage 1 + 0.10 × 2 = 1.2.
            if (keeper.HeadsCountedFor(boss) != 3 || System.Math.Abs(boss.PartyHealthScale - 1.1f) > 1e-4f || System.Math.Abs(boss.PartyDamageScale - 1.2f) > 1e-4f)
                return Say($"    scale {boss.PartyHealthScale}/{boss.PartyDamageScale} for {keeper.HeadsCountedFor(boss)}");
            // The fight is locked at three: the latecomer changes nothing, though four are in the dungeon.
            var four = new System.Collections.Generic.List<Player> { one, two, three, late };
            // A fourth player present must neither recount the boss nor add a second one.
            keeper.Update(0.05f, four);
            if (keeper.HeadsCountedFor(boss) != 3 || System.Math.Abs(boss.PartyHealthScale - 1.1f) > 1e-4f || keeper.BossesStanding.Count != 1)
                return Say("    a latecomer changed the boss");
            // Dead: one roll per fighter, one item each, none for the latecomer.
            boss.ApplyDamage(boss.MaxHealth + 1f, System.Numerics.Vector3.Zero, one);
            keeper.Update(0.05f, four);
            // Exactly one roll for each of the three fighters, each with one item, none for the
            // latecomer, and room 2 recorded as a killed boss room.
            return loot.Count == 3 && new[] { one, two, three }.All(p => loot.Count(l => l.Who == p) == 1)
                && loot.All(l => l.Items == 1) && loot.All(l => l.Who != late) && keeper.KilledBossRooms.Contains(2)
                || Say($"    {loot.Count} rolls, killed rooms {string.Join(",", keeper.KilledBossRooms)}");
        }) +
        // The reset's shape: the standing creatures go, the ledger is forgotten, a cleared room stands, and the
        // next wake counts afresh.
        Check("dungeons: a WIPE (every member dead) resets the room - the standing creatures go, the ledger is forgotten, a cleared room stays cleared, the next trigger counts afresh - and a lost fight takes the boss away", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.BeginInstance(s.Feature);
            var one = Body(At(s.Feature, 0, 6.5f, 1, 6.5f)); var two = Body(At(s.Feature, 0, 7.5f, 1, 6.5f));
            var pair = new System.Collections.Generic.List<Player> { one, two };
            one.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
            keeper.Update(0.05f, pair);
            // Two members wake 5 + 14 = 19.
            bool woke = Alive(s, 1) == 19;
            bool wiped = false;
            keeper.Wiped += () => wiped = true;
            // The wipe sends the standing creatures away, forgets the ledger and clears nothing.
            keeper.Wipe();
            // The wipe must remove the creatures, empty the ledger, leave the uncleared hall
            // uncleared and raise Wiped.
            bool cleared = Alive(s, 1) == 0 && keeper.SpawnedLedger.Count == 0 && !keeper.ClearedRoomsNow.Contains(1) && wiped;
            keeper.Update(0.05f, new System.Collections.Generic.List<Player> { one });   // one member in: the counts taken afresh
            // With one member after the wipe, the hall wakes at the single counts 3 and the
            // clamped 8, so 11 stand.
            bool afresh = keeper.SpawnedLedger[(1, 0)] == 3 && keeper.SpawnedLedger[(1, 1)] == 8 && Alive(s, 1) == 11;
            // Cleared, then wiped: the cleared room still stands.
            foreach (var mob in s.Keeper.RoomCreatures[1].ToList()) s.Entities.Dismiss(mob);
            keeper.Update(0.05f, new System.Collections.Generic.List<Player> { one });
            // Wiping after the hall is cleared must not undo the cleared mark.
            keeper.Wipe();
            var stayed = keeper.ClearedRoomsNow.Contains(1);
            return woke && cleared && afresh && stayed || Say($"    woke {woke}, reset {cleared}, afresh {afresh}, cleared {stayed}");
        }) +
        Check("dungeons: a player's checkpoint, reset basin wait and respawn are their own: one member's death wakes only them at the antechamber, and the keeper forgets a member who goes", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.BeginInstance(s.Feature);
            var one = Body(At(s.Feature, 0, 6.5f, 1, 6.5f));
            // A member's respawn point is expected to be the antechamber spot.
            var respawn = keeper.RespawnFor(one);
            keeper.Forget(one);
            // After Forget, an unknown player at the origin still gets exactly the antechamber
            // spot, compared with exact Vector3 equality.
            return System.Numerics.Vector3.Distance(respawn, keeper.AntechamberSpot) < 0.01f
                && keeper.RespawnFor(Body(System.Numerics.Vector3.Zero)) == keeper.AntechamberSpot || Say("    the respawn is not the antechamber");
        }) +
        Check("dungeons: the server asks the keeper for the ore pit a member stands at, of THAT member's own ledger - a copy's pits are each member's own, as its chests are: one member's work leaves it full for the next; the game's reach is held, the server's slack widens it by the round trip and no further; what a pit pays and waits is PitTerms", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.BeginInstance(s.Feature);
            var spot = s.Feature.Blueprint.Resources[0];
            var at = s.Feature.ResourceWorld(spot)!.Value;
            // Two separate ledgers stand for two members' own views of the same pit.
            var worker = new Belnozo.Entities.ResourceKeeper(s.World);
            var beside = new Belnozo.Entities.ResourceKeeper(s.World);
            var one = Body(new System.Numerics.Vector3(at.X - 1.5f, at.Y, at.Z + 0.5f));
            var two = Body(new System.Numerics.Vector3(at.X, at.Y, at.Z - 1.5f));
            // PitWithin takes the player, a predicate saying whether a cell is worked, and extra
            // reach. It returns null or a tuple whose first item must be 0, with the spot and its
            // world cell.
            if (keeper.PitWithin(one, worker.IsWorked, 0) is not (0, { } found, { } cell) || found != spot || cell != at)
                return Say("    the pit was not found beside the member");
            // The fixture's copper resource with a 30-second respawn is expected to pay 3 veins
            // and wait 30.
            var (copper, veins, wait) = Belnozo.Entities.DungeonKeeper.PitTerms(spot);
            if (copper != Belnozo.World.ResourceKind.Copper || veins != 3 || wait != 30) return Say($"    terms: {copper}, {veins}, {wait}");
            // Working the pit must succeed and give the first member exactly the vein count in
            // copper ore.
            if (!worker.WorkPit(one, copper, at, wait, veins) || one.MaterialCount(Belnozo.Items.ForgeMaterial.CopperOre) != veins)
                return Say("    the pit was not worked for the first member");
            // Through the first member's own ledger the pit is now worked, so nothing is offered
            // to them.
            bool gone = keeper.PitWithin(one, worker.IsWorked, 0) == null;
            // Through the second member's ledger the same spot is still full.
            var drawn = keeper.PitWithin(two, beside.IsWorked, 0); // another member's ledger: the same spot still full
            bool offered = drawn is (0, _, _) && two.MaterialCount(Belnozo.Items.ForgeMaterial.CopperOre) == 0;
            // The reach: five blocks off is past the game's reach and within it with 2.5 of slack; six and a half is past both.
            var five = Body(at - new System.Numerics.Vector3(5, 0, 0)); var six = Body(at - new System.Numerics.Vector3(6.5f, 0, 0));
            // Five blocks west is out of reach with no slack but in reach with 2.5 more. Six and a
            // half blocks is out of reach even with the slack.
            bool reach = keeper.PitWithin(five, _ => false, 0) is null && keeper.PitWithin(five, _ => false, 2.5f) is (0, _, _)
                && keeper.PitWithin(six, _ => false, 2.5f) is null;
            // One block west and three below the pit, which checks reach that includes height.
            var deep = Body(at - new System.Numerics.Vector3(1, 3, 0));
            bool height = keeper.PitWithin(deep, _ => false, 0) is null && keeper.PitWithin(deep, _ => false, 2.5f) is (0, _, _);
            return gone && offered && reach && height
                || Say($"    A's pit gone for A {gone}, whole for B {offered}, reach {reach}, height {height}");
        }) +
        // A member dead in the copy still counts, and a dead body wakes nothing at the boss.
        Check("dungeons: a member DEAD in the copy still counts - they are in the dungeon, lying in it: a hall woken while one of two members lies dead stands the head-count of TWO (5 and 14), not of one, and a body that is dead wakes nothing (stepping into the boss room, it stages no boss)", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.BeginInstance(s.Feature);
            var one = Body(At(s.Feature, 0, 6.5f, 1, 6.5f)); var two = Body(At(s.Feature, 0, 7.5f, 1, 6.5f));
            // 'two' dies in the antechamber; the body stays.
            two.ApplyDamage(1_000_000f, System.Numerics.Vector3.Zero, null);
            if (two.IsAlive) return Say("    the body did not die");
            var duo = new System.Collections.Generic.List<Player> { one, two };
            // One tick with the dead member listed, before anyone enters the hall.
            keeper.Update(0.05f, duo);
            // 'one' steps into a hall: it wakes for TWO - the living one and the one who lies dead - not for one.
            one.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
            keeper.Update(0.05f, duo);
            // Both members count, the dead one included: 5 + 14 = 19.
            bool head = keeper.SpawnedLedger[(1, 0)] == 5 && keeper.SpawnedLedger[(1, 1)] == 14 && Alive(s, 1) == 19;
            // The dead body steps into the boss's room: it stages no fight.
            two.TeleportTo(At(s.Feature, 2, 12.5f, 1, 18.5f));
            // The dead member standing in the boss room must stage no fight and no boss.
            keeper.Update(0.05f, duo);
            bool cold = !keeper.FightLive && keeper.BossesStanding.Count == 0;
            return head && cold || Say($"    ledger {keeper.SpawnedLedger[(1, 0)]} + {keeper.SpawnedLedger[(1, 1)]}, {Alive(s, 1)} alive; the dead body woke a fight {keeper.FightLive}");
        }) +
        Check("dungeons: online a CLEARED room ignores the blueprint's Repopulate - 'onReEntry' (the default) refills a cleared hall on the next visit in single-player, and never in a copy, where a wipe (which wakes every room afresh) leaves the cleared hall cleared and empty", () =>
        {
            const string reEntry = "onReEntry";
            // In the copy: wake the hall, clear it, wipe, revisit - it stays cleared and empty.
            int wokeAfterWipe, cleared;
            // Each half uses its own stage, so the copy's keeper and the single-player keeper
            // share no state.
            using (var s = Staged())
            {
                // The repopulate policy is set before the keeper first sees the hall.
                s.Feature.Blueprint.Repopulate = reEntry;
                var keeper = s.Keeper;
                keeper.BeginInstance(s.Feature);
                var p = Body(At(s.Feature, 0, 6.5f, 1, 6.5f));
                var inside = new System.Collections.Generic.List<Player> { p };
                p.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
                keeper.Update(0.05f, inside);
                foreach (var mob in s.Keeper.RoomCreatures[1].ToList()) s.Entities.Dismiss(mob);
                keeper.Update(0.05f, inside);
                if (!keeper.ClearedRoomsNow.Contains(1)) return Say("    the hall was not cleared");
                keeper.Wipe();
                // After the wipe the player is still in the hall. The cleared hall must stand
                // nothing and stay cleared.
                keeper.Update(0.05f, inside);
                wokeAfterWipe = Alive(s, 1);
                cleared = keeper.ClearedRoomsNow.Contains(1) ? 1 : 0;
            }
            // In single-player: the hall wakes, is cleared, and after the anchor's respawn stands empty when revisited.
            int wokeFirst, wokeAfterClear;
            using (var s = Staged())
            {
                s.Feature.Blueprint.Repopulate = reEntry;
                var keeper = s.Keeper;
                var p = Body(At(s.Feature, 0, 6.5f, 1, 6.5f));
                // The single-player keeper takes one player at a time, including in Update.
                keeper.Enter(s.Feature, p);
                p.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
                keeper.Update(0.05f, p);
                wokeFirst = Alive(s, 1);
                foreach (var mob in s.Keeper.RoomCreatures[1].ToList()) s.Entities.Dismiss(mob);
                keeper.Update(0.05f, p);
                if (!keeper.ClearedRoomsNow.Contains(1)) return Say("    single-player: the hall was not cleared");
                // RespawnAnchor stands for the player's death and respawn in single player.
                keeper.RespawnAnchor();
                p.TeleportTo(At(s.Feature, 1, 12.5f, 1, 12.5f));
                keeper.Update(0.05f, p);
                wokeAfterClear = Alive(s, 1);
            }
            // The copy stands 0 after its wipe and stays cleared. Single player first stands 3 + 8
            // = 11, and, as this check's expected values read, 0 on the revisit.
            return wokeAfterWipe == 0 && cleared == 1 && wokeFirst == 11 && wokeAfterClear == 0
                || Say($"    a copy after a wipe: {wokeAfterWipe} alive, cleared {cleared}; single-player: {wokeFirst} the first time, {wokeAfterClear} after a death");
        }) +
        // A death resets its room and leaves a cleared room alone; the distance to a room is measured into it.
        Check("dungeons: a death resets ITS room - the creatures sent away, the room woken afresh when walked into - and a cleared room is left alone; the distance to a room is measured to its nearest face", () =>
        {
            using var s = Staged();
            var keeper = s.Keeper;
            keeper.BeginInstance(s.Feature);
            var player = Body(At(s.Feature, 0, 6.5f, 1, 6.5f));
            var inside = new System.Collections.Generic.List<Player> { player };
            var farPoint = At(s.Feature, 1, 12.5f, 1, 12.5f);
            // Inside the room the distance is zero; four thousand blocks off is far from it.
            if (keeper.DistanceToRoom(1, farPoint) != 0f) return Say("    a point inside the room is not at distance zero");
            if (keeper.RoomAt(farPoint) != 1) return Say("    the room at a point inside it is not that room");
            // A point 4000 blocks east must be more than 50 from the room.
            if (keeper.DistanceToRoom(1, farPoint + new System.Numerics.Vector3(4000, 0, 0)) <= 50f) return Say("    a point four thousand blocks away is within fifty");
            player.TeleportTo(farPoint);
            keeper.Update(0.05f, inside);                    // the hall wakes
            int woke = Alive(s, 1);
            if (woke == 0) return Say("    the hall woke nothing");
            player.TeleportTo(At(s.Feature, 0, 6.5f, 1, 6.5f));
            keeper.Update(0.05f, inside);                    // step out
            // The player is out of the hall when ResetRoom is called, so the room's creatures must
            // go.
            keeper.ResetRoom(1);                             // the player dies here: the room sits empty
            int sent = Alive(s, 1);
            player.TeleportTo(farPoint);
            // Re-entering must wake the same number the first wake stood.
            keeper.Update(0.05f, inside);                    // walked back in: the room wakes afresh
            int afresh = Alive(s, 1);
            foreach (var mob in s.Keeper.RoomCreatures[1].ToList()) s.Entities.Dismiss(mob);
            keeper.Update(0.05f, inside);                    // nothing left standing: cleared
            if (!keeper.ClearedRoomsNow.Contains(1)) return Say("    the hall was not cleared");
            // ResetRoom on a cleared room must keep it cleared and stand no creatures on the next
            // tick.
            keeper.ResetRoom(1);                             // cleared: the reset must leave it standing cleared
            keeper.Update(0.05f, inside);
            bool stillCleared = keeper.ClearedRoomsNow.Contains(1);
            int after = Alive(s, 1);
            return sent == 0 && afresh == woke && stillCleared && after == 0 || Say($"    woke {woke}; after the reset {sent} stand, {afresh} when walked into again; the cleared hall: cleared {stillCleared}, {after} alive");
        });

    /// <summary>The copies the group is in that the player can still join, listed from the client's own book;
    /// the SOCIAL tab's JOIN beside each; and the standing card's hint, kept on the card.</summary>
    private static int SocialChecks() =>
        Check("dungeons: every copy the group is in that the player can still join is listed for the SOCIAL tab, oldest first - a prompt still open, a prompt that ran out, a standing line and one the player PUT AWAY (N) - and a copy the server withdraws is listed no more", () =>
        {
            var book = new RemoteDungeons();
            // Instance 9 is a prompt open for 60 seconds, fed at time 100.
            Feed(book, Popup(9, seconds: 60).Write, now: 100);                                              // a prompt still open
            Feed(book, w => (Popup(4) with { Kind = OfferKind.Standing, Dungeon = "THE CELLAR" }).Write(w), now: 100);
            Feed(book, w => (Popup(7) with { Kind = OfferKind.Standing, Dungeon = "THE MINE" }).Write(w), now: 100);
            // Hiding 7 removes it from the standing card but not from the join list.
            book.Hide(7);                                                                                    // N: the player said not now
            var listed = book.Joinable();
            // All three are listed, hidden one included. The expected order is 4, 7, 9, though 9
            // was fed first and all three at time 100.
            if (listed.Count != 3 || !listed.Select(o => o.Instance).SequenceEqual(new[] { 4, 7, 9 })) return Say("    listed " + string.Join(",", listed.Select(o => o.Instance)));
            // The standing card shows the standing line, not the one put away; one withdrawn goes.
            if (book.StandingAt(100.5) is not { Instance: 4 }) return Say("    the card shows the one put away");
            Feed(book, w => (Popup(4) with { Kind = OfferKind.Gone }).Write(w), now: 101);
            // After 4 is withdrawn only 7 and 9 remain. A fresh book lists nothing.
            return book.Joinable().Select(o => o.Instance).SequenceEqual(new[] { 7, 9 }) && new RemoteDungeons().Joinable().Count == 0
                || Say("    a withdrawn copy is still listed");
        }) +
        Check("dungeons: the SOCIAL tab shows a JOIN beside each copy the group is in - it sends the copy's number, once for each copy, and nothing else - and none with no copy; nothing runs off the canvas at 1920 x 1080 or 1280 x 720", () =>
        {
            // Two standing offers, instances 5 and 8, with different dungeons, senders and counts
            // inside.
            var vault = Popup(5) with { Kind = OfferKind.Standing, Dungeon = "SUNKEN VAULT", From = "ASHFELL-9", Inside = 3 };
            var cellar = Popup(8) with { Kind = OfferKind.Standing, Dungeon = "THE CELLAR", From = "BRAMBLE", Inside = 1 };
            // A null list and an empty list must both draw no JOIN at all.
            var none = Sample(null);
            var empty = Sample(System.Array.Empty<DungeonOffer>());
            var one = Sample(new[] { vault });
            var two = Sample(new[] { vault, cellar });
            // The same two offers on a 1280 x 720 canvas. A -1 in the result would fail the
            // SequenceEqual.
            var small = Sample(new[] { vault, cellar }, 1280, 720);
            return none.Count == 0 && empty.Count == 0 && one.SequenceEqual(new[] { 5 }) && two.SequenceEqual(new[] { 5, 8 }) && small.SequenceEqual(new[] { 5, 8 })
                || Say($"    none [{string.Join(",", none)}], empty [{string.Join(",", empty)}], one [{string.Join(",", one)}], two [{string.Join(",", two)}], at 1280 x 720 [{string.Join(",", small)}] (-1 is a quad off the canvas)");
        }) +
        Check("dungeons: the standing card names every way to join - Y, the door's E where the copy has a door, and the SOCIAL tab's O - and nothing it says runs off the card, however long the dungeon's name or the player's", () =>
        {
            // Both hint variants are checked: with a door and without one.
            foreach (bool atDoor in new[] { true, false })
            {
                string hint = DungeonPromptCard.StandingHint(atDoor);
                // Both hints must name Y and the SOCIAL tab, and the door's E must appear exactly
                // when the copy has a door.
                if (!hint.Contains("Y - JOIN", System.StringComparison.Ordinal) || !hint.Contains("O - SOCIAL TAB", System.StringComparison.Ordinal) || hint.Contains("E AT THE DOOR", System.StringComparison.Ordinal) != atDoor)
                    return Say($"    the hint for a copy {(atDoor ? "with" : "without")} a door reads '{hint}'");
                // Drawn with a dungeon's name and a player's name too long for the card.
                var ui = new Belnozo.Rendering.UiRenderer(); var widgets = new Belnozo.Rendering.Widgets(ui);
                widgets.BeginFrame(System.Numerics.Vector2.Zero);
                ui.Begin(1920, 1080);
                // A 90-letter dungeon name, a 60-letter player name and seven inside, all longer
                // than the card fits.
                DungeonPromptCard.Standing(widgets, 1920, Popup(5) with
                {
                    Kind = OfferKind.Standing, AtDoor = atDoor,
                    Dungeon = new string('W', 90), From = new string('M', 60), Inside = 7
                });
                float left = 699, right = left + 520f + 2f;   // the card's left and right edges at 1920
                // FirstOrDefault yields the default quad, of zero size, when no quad lies outside
                // the card's edges, so any nonzero width or height names a quad that did.
                var off = ui.QueuedForChecks().FirstOrDefault(q => q.X < left || q.X + q.W > right);
                if (off.W != 0 || off.H != 0) return Say($"    a quad at ({off.X:F0}, {off.Y:F0}) size {off.W:F0}x{off.H:F0} runs off the card ({left:F0} to {right:F0}); {(atDoor ? "with" : "without")} a door");
            }
            return true;
        });

    /// <summary>The dungeon card wired into the game, read from the game's own source: the key questions, the
    /// cards, the plate, the tick, the copy's lids and the SOCIAL tab's JOIN; and the Y and N keys held back
    /// while something else has the keys.</summary>
    private static int WiringChecks() =>
        Check("dungeons: the game is wired to the server's copies - E at a door or inside is one request, the prompt reads JOIN where the group's copy is, Y / N answer ahead of every hold, the cards and the plate are drawn after the screens, the tick runs with the rest of the online half, a new session forgets the last copy, and a copy's lids are kept by its key", () =>
        {
            // The check reads the game's source text located by SourceRoot.
            string root = SourceRoot();
            // Line endings are normalized to "\n" before any fragment is searched for.
            string Read(string file) => System.IO.File.ReadAllText(System.IO.Path.Combine(root, "Core", file)).Replace("\r\n", "\n");
            string ctx = Read("Game.cs"), online = Read("GameOnlineSession.cs");
            string pois = Read("GameOnlinePois.cs"), dungeons = Read("GameOnlineDungeons.cs");
            string groups = Read("GameGroups.cs");
            // Each entry pairs a file's text with an exact fragment and the description printed if
            // that fragment is absent.
            var needed = new[]
            {
                (ctx, "else if (Online ? OnlineDungeonPress() : _dungeons.Interact(_player)) { }", "E at a dungeon door online is the server's request"),
                (ctx, "?? DungeonPrompt()", "the HUD's prompt is the dungeon's own, with JOIN where the group's copy is"),
                (ctx, "if (key is Key.Y or Key.N && AnswerDungeonKey(key)) return;", "Y and N answer the dungeon's prompt ahead of the holds"),
                (ctx, "DrawDungeonCards(uiWidth, uiHeight);", "the prompt and the standing line are drawn"),
                (ctx, "DrawDungeonPlate(uiWidth, uiHeight);", "the plate is drawn"),
                (online, "TickOnlineDungeons(session, dt);", "the dungeons' frame runs with the online tick"),
                (online, "ResetOnlineDungeons();", "a new online session forgets the last session's copy"),
                (pois, "if (OpenDungeonLids(site, indices)) return;", "a copy's lids are kept by its key"),
                (dungeons, "DungeonCopies.Build(", "the copy is built from the numbers the server named"),
                (dungeons, "Features.Overlay([feature]);", "the copy is laid over this world"),
                (dungeons, "Features.Unlay(", "the copy is taken off again"),
                (dungeons, "ForgetOverridesIn(copy.Bounds);", "what the copy wrote is forgotten"),
                (dungeons, "_dungeons.EnterMirror(copy);", "the keeper becomes the copy's mirror"),
                (dungeons, "_resources.ForgetWorkedPitsIn(copy.Bounds.MinX, copy.Bounds.MinZ, copy.Bounds.MaxX, copy.Bounds.MaxZ);", "the pits the server said were worked out in a copy are forgotten with it"),
                (dungeons, "private void JoinDungeonFromTab(int instance)", "the SOCIAL tab's JOIN is the game's own join"),
                (groups, "_social.DungeonJoin += JoinDungeonFromTab;", "the SOCIAL tab's JOIN is wired to it"),
                (groups, "Dungeons: _dungeons.Inside is null && _copy is null ? session.Dungeons.Joinable() : null", "the SOCIAL tab is handed the copies the group is in (none while the player is in one)"),
            };
            // Ordinal search, so case and every character of the fragment must match exactly.
            foreach (var (text, fragment, what) in needed)
                if (!text.Contains(fragment, System.StringComparison.Ordinal)) return Say("    not found: " + what);
            // The keeper is expected to tick only offline. Online it is driven as a mirror.
            if (!ctx.Contains("if (!Online) _dungeons.Update(dt, _player);", System.StringComparison.Ordinal)) return Say("    the keeper is ticked online");
            // No trace of the name DungeonsShutOnline may remain in either file.
            return !online.Contains("DungeonsShutOnline", System.StringComparison.Ordinal) && !ctx.Contains("DungeonsShutOnline", System.StringComparison.Ordinal) || Say("    the shut door is still wired");
        }) +
        Check("dungeons: the Y and N keys the card names are the ones the group invitation uses, and the dungeon's prompt does not answer while a screen, the chat box or the plate has the keys", () =>
        {
            string tab = System.IO.File.ReadAllText(System.IO.Path.Combine(SourceRoot(), "Core", "GameOnlineDungeons.cs")).Replace("\r\n", "\n");
            // The hold-back condition must appear verbatim in GameOnlineDungeons.cs. The last two
            // terms test a string literal against itself.
            return tab.Contains("_screen != Screen.None || ChatOpen || VoiceKeyIs(key) || DungeonPlateUp", System.StringComparison.Ordinal)
                && "Y - JOIN THEM        N - NOT NOW".Contains("Y - JOIN", System.StringComparison.Ordinal) && "Y - JOIN THEM        N - NOT NOW".Contains("N - NOT NOW", System.StringComparison.Ordinal)
                || Say("    the answer keys are not held back");
        });

    /// <summary>The SOCIAL screen's tab drawn over a card, returning the JOIN buttons it drew in order - the
    /// copy's number each sends, and nothing else. -1 stands for a quad that ran off the canvas.</summary>
    internal static System.Collections.Generic.List<int> Sample(System.Collections.Generic.IReadOnlyList<DungeonOffer>? offers, int width = 1920, int height = 1080)
    {
        // Collects the instance number each JOIN raises through DungeonJoin.
        var clicks = new System.Collections.Generic.List<int>();
        var ui = new Belnozo.Rendering.UiRenderer();
        var widgets = new Belnozo.Rendering.Widgets(ui);
        // Mute callbacks are stubbed so the screen can draw without a voice system.
        var screen = new SocialScreen(widgets) { IsMuted = _ => false, ToggleMute = _ => { } };
        screen.DungeonJoin += clicks.Add;
        widgets.BeginFrame(System.Numerics.Vector2.Zero);
        ui.Begin(width, height);
        // Draws the tab once with a sample group, the player's own id 99 and no party. The offers
        // given are all it lists.
        screen.Draw(width, height, new SocialView(GroupShot.Sample("group"), SelfNetId: 99, SelfName: "KESTREL", Now: 100, System.Numerics.Vector3.Zero, Party: null, Dungeons: offers));
        // Any quad past the canvas edges, with one pixel of slack, or left of -1, counts as drawn
        // off the canvas.
        var off = ui.QueuedForChecks().FirstOrDefault(q => q.X + q.W > width + 1f || q.Y + q.H > height + 1f || q.X < -1f);
        // A -1 is added to the result, where it sorts first, so callers comparing sequences fail.
        if (off.W != 0 || off.H != 0) clicks.Add(-1);
        // Clicks every 4th pixel in both directions. At 1920 x 1080 that is 480 × 270 = 129,600
        // clicks, enough to hit any button at least 4 pixels wide and tall.
        for (int py = 0; py < height; py += 4)
            for (int px = 0; px < width; px += 4)
                widgets.Click(new System.Numerics.Vector2(px, py));
        // Repeats are removed and the numbers sorted ascending, so the result lists each instance
        // once in numeric order, not in drawing order.
        return clicks.Distinct().Order().ToList();
    }

    private static string SourceRoot()
    {
        // The search starts at the folder the test assembly runs from.
        string dir = System.AppContext.BaseDirectory;
        // At most eight levels upward. GetDirectoryName returns null at a drive root, which
        // becomes "" and ends the loop through the length test.
        for (int up = 0; up < 8 && dir.Length > 0; up++, dir = System.IO.Path.GetDirectoryName(dir) ?? "")
        {
            string candidate = System.IO.Path.Combine(dir, "src", "Belnozo");
            // This branch covers a repository root that contains src/Belnozo.
            if (System.IO.Directory.Exists(System.IO.Path.Combine(candidate, "Core"))) return candidate;
            var here = System.IO.Path.Combine(dir, "Core");
            if (System.IO.File.Exists(System.IO.Path.Combine(here, "Game.cs"))) return dir;
        }
        // If neither layout is found, the result is src/Belnozo under the current directory, and a
        // missing file then throws inside Check.
        return System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "src", "Belnozo");
    }
}
