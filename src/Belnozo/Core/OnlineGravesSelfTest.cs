/*
 * Runs the online graves' self-test in the console and returns how many checks failed. Run adds up
 * five groups, and each group chains Check calls whose 0 or 1 results are summed. Wire checks
 * write messages with NetDataWriter and read them back. Book and session checks drive RemoteGraves
 * and OnlineSession through their check hooks, and rule checks call GraveRules on a real Player
 * and on small test worlds. Wiring checks read the game's own source files from disk and look for
 * exact lines, or for the order in which lines appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

// The online graves' own checks, printed without a window: the messages on the
// wire, the client's book of the server's stones, the session's press and the
// answers it hears, the shared grave rules (Entities/GraveRules.cs), and the
// game's wiring, read from its own source.
public static class OnlineGravesSelfTest
{
    /// <summary>
    /// Zero means every check passed. Because + does not short-circuit, every group runs even after
    /// an earlier one has failed.
    /// </summary>
    public static int Run()
        => WireChecks() + BookChecks() + SessionChecks() + RuleChecks() + WiringChecks();

    /// <summary>
    /// Returns false so that `condition || Say(...)` stays false and prints its detail line only
    /// when the condition failed.
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Scores one named check as 0 for a pass or 1 for a failure, and prints a pass or FAIL line
    /// either way.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception inside a test counts as that check failing instead of ending the run, so
        // the checks after it still report.
        try { pass = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            // Only the first line of the stack trace is printed, trimmed. A null trace prints an
            // empty line.
            Console.WriteLine(e.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            pass = false;
        }
        Console.WriteLine($"  {(pass ? "pass" : "FAIL")}  {name}");
        return pass ? 0 : 1;
    }

    // The source's own text, found by walking up from the build's folder to the
    // solution file.
    private static string SourceRoot()
    {
        // Climbs from the build output folder through its parents until one holds Belnozo.slnx. If
        // none does, dir ends null and the path falls back to src/Belnozo under the current
        // directory, where a missing file makes File.ReadAllText throw and Check record a failure.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (; dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")); dir = dir.Parent)
        {
        }
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }
    /// <summary>
    /// Line endings are turned into \n, so the text the wiring checks search for matches however
    /// the file was checked out.
    /// </summary>
    private static string Source(string relative) => File.ReadAllText(Path.Combine(SourceRoot(), relative)).Replace("\r\n", "\n");

    /// <summary>
    /// Write puts the message id byte first, so this copies the bytes and skips that one byte,
    /// leaving the reader at the start of the message body.
    /// </summary>
    private static NetDataReader Read(NetDataWriter w)
    {
        var reader = new NetDataReader(w.CopyData());
        reader.GetByte();
        return reader;
    }

    /// <summary>
    /// Round-trips a news message the way a client would decode it. A null list is written as
    /// empty, so a Reset or a Remove needs only the lists it uses.
    /// </summary>
    private static GraveNews NewsOf(GraveNewsKind kind, List<GraveEntry>? added = null, List<uint>? removed = null)
    {
        var w = new NetDataWriter();
        new GraveNews { Kind = kind, Added = added ?? [], Removed = removed ?? [] }.Write(w);
        return GraveNews.Read(Read(w));
    }

    // ---- 10/11/12: the messages, byte for byte ----

    private static int WireChecks()
    {
        // The press must come out as exactly 9 bytes: the id byte plus Seq and Id at four bytes
        // each. Those same offsets, 1 and 5, are read back in the session check.
        return Check("the graves' messages are 10 (the press, up), 11 (the answer) and 12 (the news) - a block no other family and none of the core's uses - and the press is a number and nothing more",
            () =>
            {
                var w = new NetDataWriter();
                new GraveLoot { Seq = 3, Id = 77 }.Write(w);
                var reader = new NetDataReader(w.CopyData());
                var pressed = reader.GetByte() == (byte)Msg.GraveLoot
                    && GraveLoot.Read(reader) is { Seq: 3, Id: 77 } && reader.AvailableBytes == 0
                    && w.Length == 9;
                // Each range stands for another message family. Each one must lie wholly below 10
                // or above 19, so that nothing else claims the graves' block.
                var families = new (byte First, byte Last)[] { (70, 79), (80, 89), (90, 109), (130, 139), (140, 149), (150, 159),
                    (160, 169), (170, 179), (180, 189), (190, 199), (200, 209), (210, 219), (220, 229), (230, 239),
                    (245, 249), (250, 255), (110, 129) };
                var apart = families.All(o => o.First > 19 || o.Last < 10);
                // Every Msg value that falls in 10..19 must be one GraveMsg handles. A stray id in
                // the block fails this even if nothing sends it.
                var ours = Enum.GetValues<Msg>().All(m => (byte)m is < 10 or > 19 || GraveMsg.Handles(m));
                // && binds tighter than ||, so Say runs only when the whole chain is false. The
                // press must not be client-bound, while the answer and the news must be.
                return pressed && apart && ours
                    && !GraveMsg.ForClient(Msg.GraveLoot) && GraveMsg.ForClient(Msg.GraveResult) && GraveMsg.ForClient(Msg.GraveNews)
                    || Say("    the ids or the press's shape are wrong");
            }) + Check("the answer and the news read back to the byte (a turn is a quarter turn, the flags and the places keep), and a reader refuses what no server writes: too many graves in a message, a stone nowhere, a kind that is none, a message cut short",
            () =>
            {
                var w = new NetDataWriter();
                new GraveResult { Seq = 9, Id = 5, Outcome = GraveOutcome.NotNow, Line = "NOT NOW" }.Write(w);
                var reader = new NetDataReader(w.CopyData());
                // The answer must read back field for field, with no bytes left over.
                var answered = reader.GetByte() == (byte)Msg.GraveResult
                    && GraveResult.Read(reader) is { Seq: 9, Id: 5, Outcome: GraveOutcome.NotNow, Line: "NOT NOW" }
                    && reader.AvailableBytes == 0;

                var many = new List<GraveEntry>();
                // The test expects the turn written as 6 to come back as 2, so turns past the four
                // quarter turns wrap. The two flags must survive together and show through the
                // Mine and MapOnly properties.
                many.Add(new GraveEntry(4, new Vector3(1.5f, 64f, -2.5f), 6, GraveFlags.Mine | GraveFlags.MapOnly));
                var shaped = NewsOf(GraveNewsKind.Add, many).Added is [var entry]
                    && entry is { Id: 4, Turn: 2, Flags: GraveFlags.Mine | GraveFlags.MapOnly } && entry.At == new Vector3(1.5f, 64f, -2.5f)
                    && entry.Mine && entry.MapOnly;

                // The hand-written bytes follow the news layout the writer uses: id, kind, a
                // one-byte count, then per entry a uint, three floats and two bytes. Here the
                // count is 65 and all 65 entries follow, so the refusal must come from the count
                // alone, which puts the bound at 64 or below.
                var bounded = Refuses(x => { x.Put((byte)Msg.GraveNews); x.Put((byte)GraveNewsKind.Add); x.Put((byte)65);
                        for (var i = 0; i <= 64; i++) { x.Put((uint)i); x.Put(1f); x.Put(2f); x.Put(3f); x.Put((byte)0); x.Put((byte)0); } })
                    && Refuses(x => { x.Put((byte)Msg.GraveNews); x.Put((byte)GraveNewsKind.Add); x.Put((byte)1); x.Put((uint)1);
                        // A single entry whose x is positive infinity, so the coordinates
                        // themselves must be checked.
                        x.Put(float.PositiveInfinity); x.Put(0f); x.Put(0f); x.Put((byte)0); x.Put((byte)0); })
                    && Refuses(x => { x.Put((byte)Msg.GraveNews); x.Put((byte)200); })
                    && Refuses(x => { x.Put((byte)Msg.GraveNews); x.Put((byte)GraveNewsKind.Remove); x.Put((byte)65);
                        for (var i = 0; i <= 64; i++) x.Put((uint)i); })
                    && Refuses(x => { x.Put((byte)Msg.GraveNews); x.Put((byte)GraveNewsKind.Remove); x.Put((byte)3); x.Put((uint)1); });
                return answered && shaped && bounded || Say($"    answer {answered}, entry {shaped}, bounds {bounded}");
            });
    }

    // ---- what the book keeps ----

    private static int BookChecks()
    {
        return Check("the book keeps what the server tells - a stone added is drawn, a stone told again is moved, a stone taken away is gone, a reset forgets all - and a stone told for the map alone is marked on the map and is no stone to draw or to press E at",
                () =>
                {
                    // Three stones are used: 1 is the player's own, 2 belongs to someone else, and
                    // 3 is the player's but map-only and 5000 voxels away.
                    var graves = new RemoteGraves();
                    graves.Apply(NewsOf(GraveNewsKind.Add, [
                        new GraveEntry(1, new Vector3(10f, 64f, 10f), 1, GraveFlags.Mine),
                        new GraveEntry(2, new Vector3(30f, 64f, 10f), 2, GraveFlags.None),
                        new GraveEntry(3, new Vector3(5000f, 0f, 5000f), 0, GraveFlags.Mine | GraveFlags.MapOnly)]));
                    var feet = new Vector3(10f, 64f, 11f);
                    // Within 256 of the feet only stones 1 and 2 are drawn. Stone 3 is excluded
                    // both by distance and by being map-only, and every drawn prop must be a
                    // closed gravestone.
                    var drawn = graves.Props(feet, 256f).Select(p => p.Position.X).Order().SequenceEqual([10f, 30f])
                        && graves.Props(feet, 256f).All(p => p.AssetId == "gravestone_large" && !p.Open);
                    // Marks come from the player's own stones, the map-only one included, so stone
                    // 2 (not Mine) has no mark.
                    var marked = graves.Marks().OrderBy(m => m.X).SequenceEqual([(10, 10), (5000, 5000)]);
                    // Standing right on stone 2 still gives no reach, because only one's own stone
                    // can be pressed.
                    var reached = graves.InReach(feet) is { Id: 1 } && graves.InReach(new Vector3(30f, 64f, 10f)) is null;
                    // Telling id 1 again replaces its place and turn instead of adding a fourth
                    // stone.
                    graves.Apply(NewsOf(GraveNewsKind.Add, [new GraveEntry(1, new Vector3(30f, 64f, 30f), 3, GraveFlags.Mine)]));
                    var moved = graves.TryGet(1, out var g) && g.At.X == 30f && g.Turn == 3 && graves.Count == 3;
                    // Id 99 was never told, so removing it must be ignored: only stone 1 goes, and
                    // 2 are left.
                    graves.Apply(NewsOf(GraveNewsKind.Remove, null, [1, 99]));
                    var removed = !graves.Contains(1) && graves.Count == 2;
                    graves.Apply(NewsOf(GraveNewsKind.Reset));
                    // NewsHeard counts each Apply, which is four here: two adds, one remove and
                    // one reset.
                    return drawn && marked && reached && moved && removed && graves.Count == 0 && graves.NewsHeard == 4
                        || Say($"    drawn {drawn}, marks {marked}, reach {reached}, moved {moved}, gone {removed}, held {graves.Count}");
                }) + Check("the reach for E is single player's own - the book and the single-player keeper say yes and no to the same two thousand spots, on the ground, a little above and below it, and out to the rim",
                () =>
                {
                    var graves = new RemoteGraves();
                    graves.Apply(NewsOf(GraveNewsKind.Add, [new GraveEntry(1, new Vector3(40f, 64f, 40f), 0, GraveFlags.Mine)]));
                    // The single-player keeper's grave stands at the same x, y and z as the book's
                    // stone, facing rotation 0.
                    var grave = new Grave { X = 40f, Y = 64f, Z = 40f, Rot = 0f };
                    const int size = 128, half = size / 2;
                    // All 128 × 128 offsets from -64 to 63 are asked of both sides. The book is
                    // probed at o - 0.5 on x and z, the keeper at o itself, and the first four
                    // spots where they disagree are kept for the report.
                    var bad = Enumerable.Range(0, size).SelectMany(z => Enumerable.Range(0, size).Select(x => (X: x - half, Z: z - half)))
                        .Where(o => graves.InReach(new Vector3(40f + o.X - 40.5f, 64f, 40f + o.Z - 40.5f)) is not null
                            != GraveRules.Within(grave.Feet, new Vector3(o.X, 64f, o.Z), grave.Rot)).Take(4).ToList();
                    // Single steps along +x, asked at the same point of both sides, including
                    // spots just inside and just outside 2 units from the stone.
                    var probes = new[] { 0.6f, 1.0f, 1.5f, 1.99f, 2.01f, (float)GraveRules.RotationCount / 2f - 0.05f };
                    var off = probes.All(up => graves.InReach(new Vector3(40f + up, 64f, 40f)) is not null
                        == GraveRules.Within(grave.Feet, new Vector3(40f + up, 64f, 40f), grave.Rot));
                    return bad.Count == 0 && off || Say($"    same reach {bad.Count == 0}, beside it {off}");
                });
    }

    // ---- the pump ----

    private static int SessionChecks()
    {
        return Check("the session sends the press as the game does - a number, and nothing but the number of the stone - only once the player is in the world, and hears the server's word and news through the one dispatcher (a news message that does not read is the server and the game disagreeing, not the end of the session)",
            () =>
            {
                // The sign-in points at a local address. SentForChecks then captures every packet
                // the session would send.
                using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
                var written = new List<byte[]>();
                session.SentForChecks = written.Add;
                // Before the join the press returns 0 and sends nothing. After it, each press gets
                // the next Seq, 1 and then 2.
                var before = session.SendGraveLoot(5);
                session.JoinForChecks();
                var later = session.SendGraveLoot(5);
                var second = session.SendGraveLoot(6);
                var pressed = before == 0 && written.Count == 2 && later == 1 && second == 2
                    && written.All(b => b.Length == 9 && b[0] == (byte)Msg.GraveLoot)
                    && BitConverter.ToUInt32(written[0], 1) == 1 && BitConverter.ToUInt32(written[0], 5) == 5
                    && BitConverter.ToUInt32(written[1], 1) == 2 && BitConverter.ToUInt32(written[1], 5) == 6
                    && session.GraveLootsSent == 2;

                var w = new NetDataWriter();
                new GraveResult { Seq = 1, Id = 5, Outcome = GraveOutcome.Done, Line = "YOUR THINGS ARE BACK" }.Write(w);
                // ReceiveForChecks is given the full packet, id byte included, as the dispatcher
                // would be.
                session.ReceiveForChecks(new NetDataReader(w.CopyData()));
                w.Reset();
                new GraveNews { Kind = GraveNewsKind.Add, Added = [new GraveEntry(5, new Vector3(1f, 2f, 3f), 0, GraveFlags.Mine)] }.Write(w);
                session.ReceiveForChecks(new NetDataReader(w.CopyData()));
                // The answer must wait in GraveResults, and the news must land in the session's
                // book.
                var heard = session.GraveResults.TryPeek(out var answer) && answer.Seq == 1 && answer.Outcome == GraveOutcome.Done
                    && session.GraveResultsHeard == 1 && session.Graves.Contains(5) && session.Graves.NewsHeard == 1;

                w.Reset();
                // A news body that reads wrongly must leave the book as it was and the session
                // still Joined.
                w.Put((byte)Msg.GraveNews);
                w.Put((byte)0);
                w.Put((byte)200);
                session.ReceiveForChecks(new NetDataReader(w.CopyData()));
                w.Reset();
                // A press arriving at the client is not client-bound, so it must change neither
                // the book nor the answers.
                new GraveLoot { Seq = 9, Id = 5 }.Write(w);
                session.ReceiveForChecks(new NetDataReader(w.CopyData()));
                return pressed && heard && session.Graves.Count == 1 && session.GraveResults.Count == 1 && session.Now == OnlineSession.Phase.Joined
                    || Say($"    bytes {pressed}, heard {heard}, book {session.Graves.Count}, answers {session.GraveResults.Count}, phase {session.Now}");
            }) + Check("the answers waiting for the game are bounded (a game that never takes them does not grow without end): the oldest are dropped past the queue's bound",
                () =>
                {
                    using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null);
                    session.JoinForChecks();
                    var w = new NetDataWriter();
                    // 296 answers are sent into a queue bounded at 256. The 40 oldest are dropped,
                    // so the head holds Seq 41, while the heard counter still counts all 296.
                    for (uint i = 1; i <= 296; i++)
                    {
                        w.Reset();
                        new GraveResult { Seq = i, Id = 1, Outcome = GraveOutcome.NotThere, Line = "" }.Write(w);
                        session.ReceiveForChecks(new NetDataReader(w.CopyData()));
                    }
                    return session.GraveResults.Count == 256
                        && session.GraveResults.Peek().Seq == 41 && session.GraveResultsHeard == 296;
                });
    }

    // ---- the rules, ours ----

    private static int RuleChecks()
    {
        return Check("the grave's rules are written once (Entities/GraveRules.cs) and single player's own functions ARE that code: the strip takes everything but the hand, the put-back gives it back to its own squares, the reach is a chest's and a little, a turn is a quarter turn",
            () =>
            {
                // Ground collects anything the rules would drop to the ground. PutBack must leave
                // it empty.
                var captain = new Player { Position = new Vector3(0f, 64f, 0f) };
                var dropped = new List<ItemDefinition>();
                captain.Ground = dropped.Add;
                var sword = ItemDefinition.NewWeapon(Archetype.Sword);
                sword.Id = "shared_sword";
                // The sword is placed in reserve index 0, selected and equipped, so it is what the
                // player holds.
                captain.Inventory.Place(Inventory.ReserveIndex(0), sword);
                captain.Hotbar.Select(0);
                captain.EquipFromInventory(sword);
                var wood = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
                // A stack of four iron sits in slot 7.
                wood.Count = 4;
                captain.Inventory.Place(7, wood);
                // Spending whatever coins there are and then giving 50 makes the count exactly 50,
                // whatever a new Player starts with.
                captain.TrySpend(captain.Coins);
                captain.GiveCoins(50);

                var stripped = GraveRules.Strip(captain, out var coins);
                // The strip must return just the iron, as the same object and at its slot 7, with
                // 50 coins. The sword stays in hand, and the purse is left at zero.
                var left = stripped is [{ Item: var one, Slot: 7 }] && ReferenceEquals(one, wood) && coins == 50
                    && ReferenceEquals(captain.Wielded, sword) && captain.Coins == 0;
                var grave = new Grave { Items = stripped, Coins = coins };
                GraveRules.PutBack(captain, grave);
                // Putting back must return the same object to slot 7 and restore the 50 coins
                // without dropping anything.
                var back = ReferenceEquals(captain.Inventory.At(7), wood) && captain.Coins == 50 && dropped.Count == 0;

                var game = Source("Core/GameDeath.cs");
                // GameDeath's functions must be one-line forwards into GraveRules. This is checked
                // by their exact text.
                var same = game.Contains("StripForTheGrave(Player player, out int coins) => GraveRules.Strip(player, out coins);")
                    && game.Contains("PutBackFromTheGrave(Player player, Grave grave) => GraveRules.PutBack(player, grave);")
                    && game.Contains("GraveRules.FloorAt(_world, at)") && game.Contains("GraveRules.BesideTheGrave(_world, feet, face)");

                var here = new Vector3(50.5f, 64f, 50.5f);
                // Horizontal reach is the converted 2.6 and vertical reach the converted 2. Each
                // is probed 0.01 inside and 0.05 outside.
                var chestReach = WorldScale.ToVoxels(2.6f);
                var lootReach = WorldScale.ToVoxels(2f);
                var reached = GraveRules.Within(here, here + new Vector3(chestReach - 0.01f, 0f, 0f), 0f)
                    && !GraveRules.Within(here, here + new Vector3(chestReach + 0.05f, 0f, 0f), 0f)
                    && GraveRules.Within(here, here + new Vector3(0f, lootReach - 0.01f, 0f), 0f)
                    && !GraveRules.Within(here, here + new Vector3(0f, lootReach + 0.05f, 0f), 0f)
                    && GraveRules.Within(here, here + new Vector3(chestReach + 0.5f, 0f, 0f), 1.5f);
                bool turns;
                // Angles map to quarter turns as 0 → 0, -π/2 → 1, π/2 → 3 and π → 2. Any angle, -7
                // included, must give a turn from 0 to 3.
                turns = GraveRules.TurnOf(0f) == 0 && GraveRules.TurnOf(-MathF.PI / 2f) == 1
                    && GraveRules.TurnOf(MathF.PI / 2f) == 3 && GraveRules.TurnOf(MathF.PI) == 2
                    && GraveRules.TurnOf(-7f) is >= 0 and <= 3;
                return left && back && same && reached && turns
                    || Say($"    stripped {left} ({stripped.Count} things, first {stripped.FirstOrDefault()?.Item.Id} at {stripped.FirstOrDefault()?.Slot}, {coins} coins, hand {captain.Wielded?.Id}), back {back}, same {same}, within {reached}, turns {turns}");
            }) + Check("where a grave stands and where a captain stands up: the ground under the body (a long way down over a lake or a hole), a step beside the grave on the spot - the tutorial's wake - never in the grave itself, and nowhere when there is no ground",
            () =>
            {
                var world = new FlatWorld();
                var body = new Vector3(20.5f, 67f, 20.5f);
                // From a body at y 67 the floor is found at y 64, the top of the stone, with x
                // kept.
                var onFloor = GraveRules.FloorAt(world, body);
                var grounded = onFloor is { } f && MathF.Abs(f.X - 20.5f) < 0.01f && MathF.Abs(f.Y - FlatWorld.Floor) < 0.01f;
                // Starting 30 voxels above the floor, the search must still come down to y 64.
                var down = GraveRules.FloorAt(world, new Vector3(20.5f, 94f, 20.5f)); // over a lake or a hole
                var lake = down is { } b && MathF.Abs(b.Y - FlatWorld.Floor) < 0.01f;
                var spot = GraveRules.OnTheSpot(world, new Vector3(20.5f, 64f, 20.5f), 0f);
                var reach = WorldScale.ToVoxels(1.8f);
                // The stand-up point must be about the converted 1.8 away from the grave across
                // the ground, within 0.6. Its height must sit just above the floor, between 64 and
                // 64.2.
                var beside = spot is Vector3 s && MathF.Abs(Vector2.Distance(new Vector2(s.X, s.Z), new Vector2(20.5f, 20.5f)) - reach) < 0.6f
                    && s.Y > 64f && s.Y < 64.2f;
                // With no solid block anywhere, both the stand-up point and the floor must be
                // null.
                var nowhere = GraveRules.OnTheSpot(new EmptyWorld(), new Vector3(20.5f, 70f, 20.5f), 0f);
                return grounded && lake && beside && nowhere is null && GraveRules.FloorAt(new EmptyWorld(), body) is null
                    || Say($"    ground {grounded} ({onFloor}), lake {lake} ({down}), beside {beside} ({spot}), nowhere {nowhere}");
            });
    }

    // ---- the wiring ----

    private static int WiringChecks()
    {
        return Check("ONLINE THE GAME NEITHER DIGS NOR OPENS A GRAVE ON ITS OWN AUTHORITY: the burial returns before it strips anyone, E at a stone asks the server (and puts nothing in the bag), and the one file that handles the server's stones takes nothing off the captain and gives nothing to them",
                () =>
                {
                    var game = Source("Core/GameDeath.cs");
                    // The order check works by text offsets. If the strip line is missing, strip
                    // is -1 and so less than online, which also fails the check.
                    var bury = game.IndexOf("private void BuryTheDeath()", StringComparison.Ordinal);
                    var online = game.IndexOf("if (Online) return;", bury, StringComparison.Ordinal);
                    var strip = game.IndexOf("var items = StripForTheGrave(_player, out int coins);", bury, StringComparison.Ordinal);
                    if (bury < 0 || online < 0 || strip < online)
                        return Say("    BuryTheDeath strips the captain before it asks whether the server has the death");
                    var loot = game.IndexOf("private bool LootGrave()", StringComparison.Ordinal);
                    var branch = game.IndexOf("if (Online) return LootOnlineGrave();", loot, StringComparison.Ordinal);
                    // The local put-back must come after the online branch inside LootGrave, and a
                    // missing put-back fails the same way.
                    var putBack = game.IndexOf("PutBackFromTheGrave(_player, grave);", loot, StringComparison.Ordinal);
                    if (loot < 0 || branch < 0 || putBack < branch)
                        return Say("    LootGrave puts a grave's things back locally before it asks the server");
                    var co = Source("Core/GameOnlineGraves.cs");
                    // None of these calls may appear anywhere in the client's online graves file.
                    // Each is matched as plain text, so even a comment naming one fails the check.
                    var banned = new[] { "StripForTheGrave", "PutBackFromTheGrave", "GraveRules.Strip", "GraveRules.PutBack", "GiveOrDrop(", "GiveCoins(", "TrySpend",
                        "RelinquishItem(", ".Equip(", "Inventory.Place(" };
                    if (banned.FirstOrDefault(co.Contains) is { } applied)
                        return Say($"    GameOnlineGraves.cs applies {applied} on the client");
                    // The press must send the stone's own id to the server.
                    return co.Contains("session.SendGraveLoot(grave.Id);") || Say("    E at a stone does not ask the server with the stone's number");
                }) + Check("the stones the server tells are DRAWN where single player draws its own (the dungeon's props and the surface's), the prompt and the map's marks come from the book online and from the keeper at home, and the frame takes the server's word every tick",
                () =>
                {
                    var game = Source("Core/Game.cs");
                    var deaths = Source("Core/GameDeath.cs");
                    var session = Source("Core/GameOnlineSession.cs");
                    var net = Source("Online/OnlineSession.cs");
                    var props = game.IndexOf("private List<(string AssetId, System.Numerics.Vector3 Position, bool Open, int Rotation)> VisibleProps()", StringComparison.Ordinal);
                    var inside = game.IndexOf("_visiblePropsBuffer.AddRange(OnlineGraveProps());", props, StringComparison.Ordinal);
                    // The second search starts past the first hit, so the same line must appear
                    // twice: once for inside a dungeon and once for the surface.
                    var above = inside < 0 ? -1 : game.IndexOf("_visiblePropsBuffer.AddRange(OnlineGraveProps());", inside + 10, StringComparison.Ordinal);
                    if (props < 0 || inside < 0 || above < 0)
                        return Say("    VisibleProps does not add the server's stones in both places (inside a dungeon, and on the surface)");
                    // Each piece must choose the online source when Online is set. The frame must
                    // tick the graves every session tick, and the dispatcher must pass only grave
                    // messages that are client-bound.
                    return deaths.Contains("=> Online ? OnlineGravePrompt()")
                        && deaths.Contains("private List<(int X, int Z)> GraveMarks() => Online ? OnlineGraveMarks() :")
                        && game.Contains("_map.Graves = GraveMarks();")
                        && game.Contains("else if (LootGrave()) { }") && game.Contains("?? GravePrompt()")
                        && session.Contains("TickOnlineGraves(session);")
                        && net.Contains("else if (GraveMsg.Handles(msg) && GraveMsg.ForClient(msg)) HearGraves(msg, r);")
                        || Say("    the prompt, the map, the key, the frame or the dispatcher does not meet the server's stones");
                }) + Check("only a player's OWN stone is offered and pressed (a stranger's is a prop with no prompt), not while the player is in a scene of their own or dead, and the server's line is what is said",
                () =>
                {
                    var co = Source("Core/GameOnlineGraves.cs");
                    var prompt = co.IndexOf("private string? OnlineGravePrompt()", StringComparison.Ordinal);
                    // The prompt needs a live player, no story phase and a stone in reach from the
                    // book. The text is searched only after the prompt method.
                    var reach = co.IndexOf("_player.IsAlive && !InStoryPhase && _online?.Graves.InReach(_player.Position) is not null ? \"LOOT GRAVE  E\" : null;", prompt, StringComparison.Ordinal);
                    var press = co.IndexOf("private bool LootOnlineGrave()", StringComparison.Ordinal);
                    // The press's guard must come after the press method's start and return false
                    // in the same three cases.
                    var guard = co.IndexOf("if (!_player.IsAlive || InStoryPhase || _online is not { } session) return false;", press, StringComparison.Ordinal);
                    // The server's line is shown only when it is not empty.
                    var line = co.IndexOf("if (result.Line.Length > 0) Told(result.Line);", StringComparison.Ordinal);
                    // The book's reach skips any stone that is not the player's own, is map-only,
                    // or is out of reach.
                    var own = Source("Online/RemoteGraves.cs").Contains("if (!grave.Mine || grave.MapOnly || !GraveRules.Within(grave.At, feet)) continue;");
                    return prompt >= 0 && reach > prompt && press >= 0 && guard > press && line >= 0 && own
                        || Say("    the prompt, the press or the line is not where it must be");
                }) + Check("the graves test pilot (the harness's hands, tools/graves/run.ps1) is INERT without BW_GRAVES_PILOT - the devices are the game's own, its frame returns at once, a frame is kept only when asked for - and it presses what a hand presses (E): it never calls the grave's rules or the session",
                () =>
                {
                    var pilot = Source("Core/GameGravesPilot.cs");
                    var game = Source("Core/Game.cs");
                    // The pilot must be switched on by the BW_GRAVES_PILOT environment variable.
                    var asked = pilot.Contains("Environment.GetEnvironmentVariable(\"BW_GRAVES_PILOT\")");
                    // With the pilot off, the game keeps its own keyboard and mouse, and the
                    // wrapper returns them unchanged.
                    var wrapped = pilot.Contains("if (!GravesPilot) return (keyboard, mouse);") && game.Contains("if (GravesPilot) (_keyboard, _mouse) = WrapForTheGravesPilot(_keyboard, _mouse);");
                    // The pilot's tick returns at once unless it is on and holds both wrapped
                    // devices.
                    var frame = pilot.Contains("if (!GravesPilot || _gravesKeys is not { } keys || _gravesMouse is not { } mouse) return;") && game.Contains("TickGravesPilot(dt);");
                    var shot = pilot.Contains("if (GravesShots is not { } folder) return;") && game.Contains("CaptureGravesShot();");
                    // The pilot may tap E but must not name the session's press, the grave rules
                    // or any inventory or coin call.
                    var hands = pilot.Contains("keys.Tap(Key.E);")
                        && new[] { "SendGraveLoot", "LootOnlineGrave", "LootGrave", "GraveRules.", "GiveCoins(", "RelinquishItem(", "Inventory.Place(" }
                            .All(banned => !pilot.Contains(banned));
                    // Reads Game's private static GravesPilot by reflection. The field must exist
                    // and be false in this process.
                    var off = typeof(Game).GetField("GravesPilot", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(null) is bool value && !value;
                    return asked && wrapped && frame && shot && hands && off
                        || Say($"    asked {asked}, wrap {wrapped}, frame {frame}, shot {shot}, hands {hands}, off in this environment {off}");
                });
    }

    // Whether the news reader refuses what the writer put down, with one of the
    // exceptions a bad message raises.
    internal static bool Refuses(Action<NetDataWriter> write)
    {
        var bad = new NetDataWriter();
        write(bad);
        try { GraveNews.Read(Read(bad)); return false; }
        catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentException or InvalidOperationException) { return true; }
    }

    // A test world flat at y = 64: stone below, air above.
    private sealed class FlatWorld : IVoxelSource
    {
        /// <summary>
        /// Blocks below y 64 are stone, so the walkable top is y 64. Every block reports as loaded,
        /// so no search stops early for lack of loaded ground.
        /// </summary>
        public const int Floor = 64;
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Floor ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    // A test world with no ground ANYWHERE (not even a long way under the body).
    private sealed class EmptyWorld : IVoxelSource
    {
        /// <summary>
        /// Every block is air and loaded, so a floor search finds nothing however far down it goes.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
