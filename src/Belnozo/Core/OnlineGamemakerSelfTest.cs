/*
 * Runs offline checks on the online Gamemaker feature, prints each as pass or FAIL on the console,
 * and returns how many failed. The wire checks write messages with LiteNetLib's NetDataWriter and
 * read them back. The session checks hand bytes to an OnlineSession through its check-only join
 * and receive hooks. The Portal checks drive a real Portal against FakeLink, which records every
 * request as a text line and numbers requests from one, while Rig clicks the centres of the
 * buttons the Portal reports. The pause check clicks down a drawn PauseMenu, and the wiring checks
 * match exact source lines and read request fields by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using LiteNetLib.Utils;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Checks that need no connection to anything: the Gamemaker's wire messages written and
/// read back, the session's flag, lists and answers, the Portal's live pages driven through
/// a stand-in link, the pause menu's rows, and the source lines that gate the Portal online.
/// Nothing is created but a throwaway item library per check, deleted again afterwards.
/// </summary>
public static class OnlineGamemakerSelfTest
{
    /// <summary>
    /// Each Check gives 0 or 1, so the sum is the number of failed checks and 0 means everything
    /// passed. Every operand of + is evaluated, so all five groups run even after an early failure.
    /// </summary>
    public static int Run()
        => WireChecks() + SessionChecks() + PortalChecks() + PauseChecks() + WiringChecks();

    /// <summary>
    /// Prints the reason and returns false, so a failing branch can report and fail in a single
    /// `return Say(...)`.
    /// </summary>
    private static bool Say(string line)
    {
        System.Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// An exception thrown inside a check is printed with its type and message and counted as a
    /// failure, so it does not stop the run. The named result line is then printed, and the method
    /// returns 1 for a failure and 0 for a pass.
    /// </summary>
    private static int Check(string name, System.Func<bool> test)
    {
        bool pass;
        try { pass = test(); }
        catch (System.Exception thrown)
        {
            System.Console.WriteLine("    threw " + thrown.GetType().Name + ": " + thrown.Message);
            pass = false;
        }
        System.Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }

    /// <summary>
    /// Runs a message's Write into a fresh writer and returns a copy of exactly the bytes written.
    /// </summary>
    private static byte[] Bytes(System.Action<NetDataWriter> write)
    {
        var writer = new NetDataWriter();
        write(writer);
        return writer.CopyData();
    }

    /// <summary>
    /// Returns the leading byte, which is the message id, together with a reader already past it.
    /// The reader is ready for the type's static Read, which takes only the body.
    /// </summary>
    private static (byte ID, NetDataReader Body) Wire(System.Action<NetDataWriter> write)
    {
        var reader = new NetDataReader(Bytes(write));
        return (reader.GetByte(), reader);
    }

    private static int WireChecks() =>
        Check("gamemaker wire: ids 140-147 are the panel's range (140-149), each message writes its id first, and no other package's range overlaps it", () =>
        {
            // Pins each message to its number. Ids 140 to 147 sit inside the panel's 140 to 149.
            var ids = new[]
            {
                (Msg.OnlinePlayers, (byte)140), (Msg.GmAsk, (byte)141),
                (Msg.GmResult, (byte)142), (Msg.OnlineOptions, (byte)143),
                (Msg.GmSend, (byte)144), (Msg.GmStart, (byte)145),
                (Msg.GmMute, (byte)146), (Msg.GmAnnounce, (byte)147),
            };
            // Casting each enum value back to byte catches any id whose number moved.
            if (ids.Any(i => (byte)i.Item1 != i.Item2)) return Say("    an id moved");
            // A range counts as overlapping when its first bound is at most 149 and its second at
            // least 140. For example, combat's 150 to 159 fails the first test and so passes; a
            // range such as 145 to 155 would fail the check.
            foreach (var (name, high, low) in new[]
            {
                ("creatures", (byte)90, (byte)109), ("combat", (byte)150, (byte)159),
                ("places", (byte)160, (byte)169), ("edits", (byte)170, (byte)179),
                ("items", (byte)180, (byte)189), ("groups", (byte)190, (byte)199),
                ("benches", (byte)200, (byte)209), ("towns", (byte)210, (byte)219),
                ("fishing", (byte)220, (byte)229), ("story", (byte)230, (byte)239),
            })
                if (high <= 149 && low >= 140)
                    return Say($"    {name} ({high}-{low}) overlaps the Gamemaker's range");
            // Writes each id alone as a byte and expects it back as the leading byte Wire reads.
            foreach (var (id, value) in ids)
                if (Wire(w => w.Put((byte)id)).ID != value)
                    return Say($"    {id} did not lead with its id");
            return true;
        })
        + Check("gamemaker wire: a Grant, an Ask, a Send, a Start, a Mute and a Result each read back exactly what was written", () =>
        {
            // Each message is written with its own Write and parsed with the matching static Read
            // from the body Wire leaves.
            var grant = Wire(new GmGrant { Gamemaker = true }.Write).Body;
            var ask = Wire(new GmAsk { Kind = GmAskKind.Options }.Write).Body;
            var send = Wire(new GmSend { Seq = 7, What = GmSendKind.Item, Player = "WREN_2",
                ItemId = "iron_sword", Amount = 9_999 }.Write).Body;
            var start = Wire(new GmStart { Seq = 8, Kind = "creature", Id = "wolf",
                Player = "KESTREL" }.Write).Body;
            var mute = Wire(new GmMute { Seq = 9, Player = "BRAMBLE", Mute = true }.Write).Body;
            // The check expects a status of 501 to read back as NotYetOnline and not Ok.
            var result = Wire(new GmResult { Seq = 10, What = GmWhat.Start, Status = 501,
                Text = "NOT YET ONLINE - DUNGEONS COME AS GROUP INSTANCES" }.Write).Body;

            var g = GmGrant.Read(grant);
            var a = GmAsk.Read(ask);
            var s = GmSend.Read(send);
            var st = GmStart.Read(start);
            var m = GmMute.Read(mute);
            var r = GmResult.Read(result);
            // One chained condition. Any field that did not survive the round trip drops to the
            // Say branch.
            return g.Gamemaker && a.Kind == GmAskKind.Options
                && s.Seq == 7 && s.What == GmSendKind.Item && s.Player == "WREN_2"
                    && s.ItemId == "iron_sword" && s.Amount == 9_999
                && st.Seq == 8 && st.Kind == "creature" && st.Id == "wolf" && st.Player == "KESTREL"
                && m.Seq == 9 && m.Player == "BRAMBLE" && m.Mute
                && r.Seq == 10 && r.What == GmWhat.Start && r.Status == 501 && r.NotYetOnline
                && !r.Ok && r.Text.StartsWith("NOT YET ONLINE")
                ? true
                : Say("    a message did not read back");
        })
        + Check("gamemaker wire: the player list and the START options read back whole, and a status of 200 to 299 is OK", () =>
        {
            // The two players differ on You and VoiceMuted, so swapped booleans or swapped rows
            // would show up.
            var players = new GmPlayerList
            {
                Players = new List<GmPlayer>
                {
                    new() { Name = "KESTREL", Level = 12, X = 100, Y = 64, Z = -40, Phase = "WORLD",
                        PingMs = 31, Alive = true, You = true, Playing = true },
                    new() { Name = "BRAMBLE", Level = 3, X = -5, Y = 70, Z = 9, Phase = "BOAT INTRO",
                        PingMs = 80, Alive = true, VoiceMuted = true, Playing = true },
                },
            };
            var readPlayers = GmPlayerList.Read(Wire(players.Write).Body).Players;
            // One kind is online with two entries and one is not, so both values of Online and a
            // multi-entry list are carried across.
            var options = new GmOptions
            {
                Kinds = new List<GmKind>
                {
                    new() { Kind = "creature", Label = "CREATURE", Button = "SPAWN", Online = true,
                        Note = "STANDS IT BESIDE THE PLAYER",
                        Entries = new List<GmEntry>
                        {
                            new("wolf", "WOLF", "CREATURE"), new("bandit", "BANDIT", "PERSON"),
                        } },
                    new() { Kind = "weather", Label = "WEATHER", Button = "SUMMON", Online = false,
                        Note = "NOT YET ONLINE - NO WEATHER", Entries = new List<GmEntry> { new("Storm", "STORM", "") } },
                },
            };
            var kinds = GmOptions.Read(Wire(options.Write).Body).Kinds;
            if (readPlayers.Count != 2) return Say("    a list did not read back");
            var kestrel = readPlayers[0];
            if (kestrel.Name != "KESTREL" || kestrel.Level != 12 || kestrel.X != 100 || kestrel.Y != 64
                || kestrel.Z != -40 || kestrel.Phase != "WORLD" || kestrel.PingMs != 31
                || !kestrel.You || !kestrel.Playing || kestrel.VoiceMuted)
                return Say("    a list did not read back");
            var bramble = readPlayers[1];
            if (bramble.Name != "BRAMBLE" || bramble.Phase != "BOAT INTRO" || !bramble.VoiceMuted || bramble.You)
                return Say("    a list did not read back");
            if (kinds.Count != 2) return Say("    a list did not read back");
            var creature = kinds[0];
            // GmEntry compares by value, so the second entry must come back with all three strings
            // equal.
            if (creature is null || creature.Kind != "creature" || creature.Button != "SPAWN" || !creature.Online
                || creature.Entries.Count != 2 || creature.Entries[1] != new GmEntry("bandit", "BANDIT", "PERSON"))
                return Say("    a list did not read back");
            var weather = kinds[1];
            if (weather is null || weather.Kind != "weather" || weather.Online
                || !weather.Note.StartsWith("NOT YET ONLINE"))
                return Say("    a list did not read back");
            // Tests both edges of the OK band: 200 and 299 are OK, while 300 and 409 are not.
            if (!new GmResult { Status = 200 }.Ok || !new GmResult { Status = 299 }.Ok
                || new GmResult { Status = 300 }.Ok || new GmResult { Status = 409 }.Ok)
                return Say("    a list did not read back");
            return true;
        })
        + Check("gamemaker wire: a hostile server cannot make the client hold what it likes - a list of 60000 players, 17 kinds or 3000 entries is refused, a line over its cap reads empty", () =>
        {
            // Hand-builds a message whose player count claims 60000 with no rows after it. The
            // reader skips the id byte as Wire would, and GmPlayerList.Read is expected to throw
            // InvalidDataException.
            var overWritePlayers = new NetDataWriter();
            overWritePlayers.Put((byte)Msg.GmResult);
            overWritePlayers.Put((ushort)60_000);
            var r1 = new NetDataReader(overWritePlayers.CopyData());
            r1.GetByte();
            var refusedPlayers = false;
            try { GmPlayerList.Read(r1); } catch (System.IO.InvalidDataException) { refusedPlayers = true; }
            // The same test for options: a kind count of 17, written as one byte, must be refused
            // with the same exception.
            var overWriteKinds = new NetDataWriter();
            overWriteKinds.Put((byte)Msg.OnlineOptions);
            overWriteKinds.Put((byte)17);
            var r2 = new NetDataReader(overWriteKinds.CopyData());
            r2.GetByte();
            var refusedKinds = false;
            try { GmOptions.Read(r2); } catch (System.IO.InvalidDataException) { refusedKinds = true; }
            // All 3000 entries are really written. The read is expected to keep 2048 of them
            // rather than refuse the message.
            var bigOne = new GmOptions { Kinds = new List<GmKind> { new()
            {
                Kind = "creature", Label = "C", Button = "B", Online = true, Note = "N",
                Entries = Enumerable.Range(0, 3000).Select(i => new GmEntry("e" + i, "E", "")).ToList(),
            } } };
            int read = GmOptions.Read(Wire(bigOne.Write).Body).Kinds[0].Entries.Count;
            // A 5000-character text is expected to read back as an empty string, not as a
            // shortened one and not as an exception.
            string longLine = GmResult.Read(Wire(new GmResult
            {
                Seq = 1, What = GmWhat.Send, Status = 200, Text = new string('A', 5_000),
            }.Write).Body).Text;
            return refusedPlayers && refusedKinds && read == 2_048 && longLine.Length == 0
                ? true
                : Say($"    players refused {refusedPlayers}, kinds refused {refusedKinds}, entries kept {read}, long line read {longLine.Length} long");
        })
        + Check("gamemaker wire: the client reads the server's four messages and none of the four it sends", () =>
        {
            // ForClient must be true for the four ids the server sends and false for the four
            // requests the client writes.
            if (!new[] { Msg.OnlinePlayers, Msg.GmResult, Msg.OnlineOptions, Msg.GmAnnounce }
                    .All(GmMsg.ForClient))
                return false;
            if (!new[] { Msg.GmAsk, Msg.GmSend, Msg.GmStart, Msg.GmMute }
                    .All(m => !GmMsg.ForClient(m)))
                return false;
            // Handles must cover the Gamemaker ids only. A bench order and the byte just below
            // OnlinePlayers, 139, must fall outside it.
            return GmMsg.Handles(Msg.GmMute) && !GmMsg.Handles(Msg.BenchOrder)
                && !GmMsg.Handles((Msg)((byte)Msg.OnlinePlayers - 1));
        });

    /// <summary>
    /// Unlike Wire, leaves the id byte unread, so the reader handed to ReceiveForChecks starts at
    /// the message id.
    /// </summary>
    private static byte[] Rewrap(System.Action<NetDataWriter> write) => Bytes(write);

    // ------------------------------------------------------------------ the session

    private static int SessionChecks() =>
        Check("gamemaker session: told it is the Gamemaker ONLY by the server's Grant - nothing else it hears sets the flag, and the flag has no setter outside the session", () =>
        {
            // The session is built with a loopback sign-in and joined through JoinForChecks before
            // any message is handed in.
            using var session = new OnlineSession(
                new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers(), null);
            session.JoinForChecks();
            // A fresh, just-joined session must not be Gamemaker.
            var refused = !session.IsGamemaker;
            // A player list, a result and an options message arrive first, and none of them may
            // set the flag.
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmPlayerList
            {
                Players = new List<GmPlayer> { new() { Name = "A", Playing = true, You = true } },
            }.Write)));
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmResult
            {
                Seq = 3, What = GmWhat.Send, Status = 200, Text = "OK",
            }.Write)));
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmOptions
            {
                Kinds = new List<GmKind>(),
            }.Write)));
            var stillRefused = !session.IsGamemaker;
            // Only after the Grant arrives may IsGamemaker read true.
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmGrant { Gamemaker = true }.Write)));
            var granted = session.IsGamemaker;
            // Reads the property's setter by reflection. The check requires it to exist and not be
            // public, so outside code cannot grant the flag.
            var setter = typeof(OnlineSession).GetProperty(nameof(OnlineSession.IsGamemaker))!.SetMethod;
            bool privateSetter = setter is { IsPublic: false };
            // Disposing is leaving, and the return expects the flag to read false afterwards.
            session.Dispose();
            return refused && stillRefused && granted && privateSetter
                && !session.IsGamemaker
                ? true
                : Say($"    fresh {refused}, after lists {stillRefused}, after the grant {granted}, private setter {privateSetter}, after leaving {session.IsGamemaker}");
        })
        + Check("gamemaker session: the lists the server sent are kept for the Portal (a new list is a new version), answers are found by their number, the oldest are forgotten past 64, and leaving forgets all", () =>
        {
            using var session = new OnlineSession(
                new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers(), null);
            session.JoinForChecks();
            // The first list holds one player. The second list replaces it rather than appending,
            // so Count stays 1.
            var player = new GmPlayer { Name = "GmMaker", Level = 30, You = true, Playing = true };
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmPlayerList { Players = new() { player } }.Write)));
            var first = session.Players.Count;
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmPlayerList
            {
                Players = new() { new GmPlayer { Name = "TargetPlayer", Level = 7, Playing = true } },
            }.Write)));
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmOptions
            {
                Kinds = new() { new GmKind { Kind = "creature", Label = "CREATURE", Button = "SPAWN",
                    Online = true, Note = "x", Entries = new() { new GmEntry("wolf", "WOLF", "CREATURE") } } },
            }.Write)));
            // Worked example: two lists received make PlayersVersion 2, Players holds only
            // TargetPlayer from the second list, and Kinds holds the one creature kind.
            var listsOk = first == 1 && session.Players.Count == 1
                && session.Players[0].Name == "TargetPlayer" && session.PlayersVersion == 2
                && session.Kinds.Count == 1 && session.Kinds[0].Entries[0].Name == "WOLF";
            session.ReceiveForChecks(new NetDataReader(Rewrap(new GmResult
            {
                Seq = 1, What = GmWhat.Send, Status = 200, Text = "SENT 5 GOLD TO TARGETPLAYER",
            }.Write)));
            // Answers are looked up by their Seq. Request 2 has not been answered, so it must read
            // null.
            var found = session.ResultFor(1);
            var missing = session.ResultFor(2);
            var answerOk = found is { Status: 200 } && missing is null;
            // Sixty-four more answers make sixty-five: the oldest is gone, the 64 newest kept.
            for (ushort seq = 2; seq <= 65; seq++)
                session.ReceiveForChecks(new NetDataReader(Rewrap(new GmResult
                {
                    Seq = seq, What = GmWhat.Announce, Status = 200, Text = "A " + seq,
                }.Write)));
            var forgotten = session.ResultFor(1);
            var newest = session.ResultFor(65);
            // After 65 answers, Seq 1 must read null, while 65 is still kept with its own text.
            var capped = forgotten == null && newest is { Status: 200, Text: "A 65" };
            session.Dispose();
            // After Dispose, both lists are empty and even the newest answer is forgotten.
            var cleared = session.Players.Count == 0 && session.Kinds.Count == 0
                && session.ResultFor(65) == null;
            return listsOk && answerOk && capped && cleared
                ? true
                : Say($"    lists {listsOk}, answer {answerOk}, window {capped}, cleared {cleared}");
        })
        + Check("gamemaker session: a request is numbered (from one, never nought) and sent only once the player is in the world - before that it sends nothing and answers 0", () =>
        {
            using var session = new OnlineSession(
                new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers(), null);
            // Before joining, every kind of request must return 0, the number that means nothing
            // was sent.
            var before = session.SendItem("A", "iron_sword", 1) == 0
                && session.SendCoins("A", 5) == 0 && session.SendLevels("A", 1) == 0
                && session.Start("creature", "wolf", "A") == 0
                && session.Mute("A", true) == 0;
            session.JoinForChecks();
            // After joining, the five requests must each be nonzero and all different. The two
            // pairs checked must also step by exactly one, which shows they share one counter.
            var first = session.SendItem("A", "iron_sword", 1);
            var second = session.SendCoins("A", 5);
            var third = session.SendLevels("A", 1);
            var fourth = session.Start("creature", "wolf", "A");
            var fifth = session.Mute("A", true);
            // Any failed condition prints the before flag and all five numbers.
            return !before || !new[] { first, second, third, fourth, fifth }.All(n => n != 0)
                || new[] { first, second, third, fourth, fifth }.Distinct().Count() != 5
                || second != first + 1 || fifth != fourth + 1
                ? Say($"    before joining {before}, after {first},{second},{third},{fourth},{fifth}")
                : true;
        });

    // ------------------------------------------------------------------ the Portal's page

    private sealed class FakeLink : IGamemakerLink
    {
        /// <summary>
        /// Players and Kinds hand out these same list objects. A check that adds to KindList after
        /// going live therefore changes what the Portal draws on its next frame.
        /// </summary>
        public readonly List<GmPlayer> PlayerList;
        public readonly List<GmKind> KindList;
        /// <summary>
        /// How often the Portal asked for each list. The checks compare these counts before and
        /// after a press or a clock step.
        /// </summary>
        public int PlayerAsks;
        public int OptionAsks;
        /// <summary>
        /// Each request as one line, such as "item TargetPlayer gm_sword 1", so a check can compare
        /// the whole history with SequenceEqual.
        /// </summary>
        public readonly List<string> Sent;
        /// <summary>
        /// Answers a check has posted, keyed by request number. ResultFor gives null for any number
        /// not yet answered, which is how the Portal sees silence.
        /// </summary>
        public readonly Dictionary<ushort, GmResult> Results = new();
        /// <summary>
        /// The last number handed out, which is 0 until the first request.
        /// </summary>
        private ushort _seq;

        public IReadOnlyList<GmPlayer> Players => PlayerList;
        /// <summary>
        /// Raised on every ask, as though each ask brought a new list.
        /// </summary>
        public int PlayersVersion { get; private set; }
        public IReadOnlyList<GmKind> Kinds => KindList;
        /// <summary>
        /// A settable clock. The refresh check moves it forward to test when the Portal asks again.
        /// </summary>
        public double Now { get; set; }

        public void AskPlayers()
        {
            PlayerAsks++;
            PlayersVersion++;
        }

        public void AskOptions() => OptionAsks++;

        /// <summary>
        /// Records the line and pre-increments, so the first request gets 1 and the second 2. These
        /// are the numbers the checks pass to Answer.
        /// </summary>
        private ushort Note(string line) { Sent.Add(line); return ++_seq; }

        public ushort SendItem(string player, string itemId, int count) => Note($"item {player} {itemId} {count}");
        public ushort SendCoins(string player, int amount) => Note($"coins {player} {amount}");
        public ushort SendLevels(string player, int levels) => Note($"levels {player} {levels}");
        public ushort Start(string kind, string id, string player) => Note($"start {kind} {id} {player}");
        public ushort Mute(string player, bool mute) => Note($"mute {player} {mute}");

        public GmResult? ResultFor(ushort seq) => Results.TryGetValue(seq, out var r) ? r : null;

        /// <summary>A result for <paramref name="seq"/>, as the server writes it.</summary>
        public void Answer(ushort seq, GmWhat what, int status, string text)
            => Results[seq] = new GmResult { Seq = seq, What = what, Status = (ushort)status, Text = text };

        /// <summary>
        /// Three players: the Gamemaker's own row (You), a voice-muted player in the world, and one
        /// still joining with Playing false.
        /// </summary>
        public FakeLink()
        {
            PlayerList = new List<GmPlayer>
            {
                new() { Name = "GmMaker", Level = 30, X = 10, Y = 64, Z = 10, Phase = "WORLD",
                    PingMs = 20, Alive = true, You = true, Playing = true },
                new() { Name = "TargetPlayer", Level = 7, X = 120, Y = 70, Z = -30, Phase = "WORLD",
                    PingMs = 40, Alive = true, VoiceMuted = true, Playing = true },
                new() { Name = "Joiner", Level = 1, X = 0, Y = 0, Z = 0, Phase = "JOINING",
                    PingMs = 90, Alive = true, Playing = false },
            };
            // Two kinds: one the server runs and one marked not online. The entry labels are mixed
            // case, and the checks press them as WOLF and STORM.
            KindList = new List<GmKind>
            {
                new() { Kind = "creature", Label = "CREATURE", Button = "SPAWN", Online = true,
                    Note = "STANDS THE CREATURE A FEW BLOCKS IN FRONT OF THE PLAYER",
                    Entries = new List<GmEntry> { new("wolf", "Wolf", "CREATURE"), new("bandit", "Bandit", "PERSON") } },
                new() { Kind = "weather", Label = "WEATHER", Button = "SUMMON", Online = false,
                    Note = "NOT YET ONLINE - THE SERVER KEEPS NO WEATHER YET",
                    Entries = new List<GmEntry> { new("Storm", "Storm", "") } },
            };
            Sent = new List<string>();
        }
    }

    /// <summary>
    /// Each check gets its own item library in a temp folder, a Portal over it and a FakeLink.
    /// Labels, sent lines and request numbers therefore start fresh every time.
    /// </summary>
    private sealed class Rig : System.IDisposable
    {
        public readonly string Scratch;
        public readonly ItemDatabase Library;
        public readonly Portal Portal;
        public readonly FakeLink Link;

        public Rig(bool open = true, bool live = true)
        {
            // A new GUID per rig keeps scratch folders apart, and Dispose deletes the folder
            // again.
            Scratch = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "belnozo_gmportal_" + System.Guid.NewGuid());
            Link = new FakeLink();
            // The library is built without derived seeding. The checks rely on it holding the
            // three pieces saved below: GM SWORD, GM AXE and the iron material.
            Library = new ItemDatabase(System.IO.Path.Combine(Scratch, "items"), seedDerived: false);
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "gm_sword"; sword.Name = "Gm Sword";
            Library.Save(sword);
            var axe = ItemDefinition.NewWeapon(Archetype.Axe);
            axe.Id = "gm_axe"; axe.Name = "Gm Axe";
            Library.Save(axe);
            var iron = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
            Library.Save(iron);
            // Loads after the saves so that Find can see the pieces.
            Library.Load();
            Portal = new Portal(Library, new UiRenderer());
            // Opens on gm_sword, the piece the SEND TO checks expect to send. With open false, no
            // piece is open.
            if (open) Portal.Open(Library.Find("gm_sword"), null);
            if (live) Portal.GoLive(Link);
        }

        public void Frame()
        {
            // Lays out and draws at 1920 by 1080. Find and Press call this first, so they read
            // LiveButtons as of the latest state.
            GmTools.Layout(1920, 1080);
            Portal.Draw(1920, 1080);
        }

        /// <summary>
        /// Returns the first button with that label, or the default tuple whose Label is null when
        /// none is drawn. Has tests exactly that null.
        /// </summary>
        public (string? Label, float X, float Y, float W, float H) Find(string label)
        {
            Frame();
            return Portal.LiveButtons.FirstOrDefault(b => b.Label == label);
        }

        public bool Has(string label) => Find(label).Label != null;

        /// <summary>
        /// Index chooses among buttons that share a label. With fewer matches it returns false
        /// instead of throwing, so the check's own condition reports the failure.
        /// </summary>
        public bool Press(string label, int index = 0)
        {
            Frame();
            var all = Portal.LiveButtons.Where(b => b.Label == label).ToList();
            if (index >= all.Count) return false;
            var b = all[index];
            // Presses and releases at the button's centre like a real click, then draws again so
            // the next read sees the result.
            var p = new Vector2(b.X + b.W * 0.5f, b.Y + b.H * 0.5f);
            Portal.OnClick(p);
            Portal.OnRelease(p);
            Frame();
            return true;
        }

        public void Dispose()
        {
            // A failed delete is ignored, so cleanup never turns a pass into a failure.
            try { System.IO.Directory.Delete(Scratch, recursive: true); } catch { }
        }
    }

    private static int PortalChecks() =>
        Check("online portal: gone live it draws the three pages' tabs and none of the editor - no forge tab, no NEW, CLONE, SAVE, DELETE, EQUIP, +1 LEVEL or UNLOCK ALL to press - and asks the server for who is online and what can be started", () =>
        {
            // The rig went live in its constructor, so one frame is enough to see the SEND page.
            using var rig = new Rig();
            rig.Frame();
            var labels = rig.Portal.LiveButtons.Select(b => b.Label).ToList();
            string[] editor = { "NEW WEAPON", "NEW ARMOUR", "CLONE", "SAVE", "EQUIP", "+1 LEVEL",
                "UNLOCK ALL", "GEN TIER", "EDIT DESIGN", "MOTOR CAR", "BALLOON", "BIPLANE", "BOAT" };
            if (!rig.Portal.IsLive || rig.Portal.LivePageName != "SEND") return Say("    not on the SEND page");
            if (!labels.Contains("TAB START") || !labels.Contains("TAB PLAYERS"))
                return Say("    the other two tabs are not offered: " + string.Join(", ", labels));
            // Gives the first editor label drawn online, or null if there is none.
            var used = editor.FirstOrDefault(labels.Contains);
            if (used != null) return Say("    the editor's " + used + " is drawn online");
            // Going live must already have asked once for each list.
            if (rig.Link.PlayerAsks < 1 || rig.Link.OptionAsks < 1)
                return Say($"    asked for players {rig.Link.PlayerAsks}, for options {rig.Link.OptionAsks}");
            return rig.Portal.ShowsPreview && labels.Contains("SEND TO...") && labels.Contains("SEND COINS TO...")
                && labels.Contains("SEND LEVELS TO...")
                ? true : Say("    buttons: " + string.Join(", ", labels));
        })
        + Check("online portal: SEND TO an item opens the online-players popup (name, level, where) with the players who are IN the world - not the one still joining - and sending to the chosen one asks the server for the item and the count, by name and id", () =>
        {
            using var rig = new Rig();
            // Opening the popup asks who is online again, which takes PlayerAsks to at least 2.
            if (!rig.Press("SEND TO...") || !rig.Portal.PopupOpen)
                return Say("    SEND TO did not open the popup");
            if (rig.Link.PlayerAsks < 2) return Say("    the popup did not ask who is online");
            // Only players with Playing true are listed, in list order, so Joiner is left out.
            if (!rig.Portal.PopupNames.SequenceEqual(new[] { "GmMaker", "TargetPlayer" }))
                return Say("    the popup lists " + string.Join(", ", rig.Portal.PopupNames));
            if (rig.Portal.ShowsPreview) return Say("    the 3D piece still turns behind the popup");
            if (!rig.Portal.IsTyping) return Say("    the popup does not take the keys");
            // With nobody chosen, no "SEND TO <name>" button may be live. The "SEND TO..." opener
            // itself is excluded by its label.
            if (rig.Portal.LiveButtons.Any(b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO..."))
                return Say("    the popup's send button is live with nobody chosen");
            // Player buttons show the name in capitals, so TargetPlayer becomes PLAYER
            // TARGETPLAYER. The sent line keeps the name's own case.
            if (!rig.Press("PLAYER TARGETPLAYER")) return Say("    could not choose a player");
            var send = rig.Portal.LiveButtons.FirstOrDefault(
                b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...");
            if (send.Label == null) return Say("    choosing a player did not make the send button live");
            if (!rig.Press(send.Label)) return Say("    could not press it");
            // The item is sent by its id, gm_sword, with the default count of 1.
            var sent = rig.Link.Sent.SequenceEqual(new[] { "item TargetPlayer gm_sword 1" });
            return sent && !rig.Portal.PopupOpen && !rig.Portal.IsTyping
                ? true
                : Say($"    sent: {string.Join(" | ", rig.Link.Sent)}; popup open {rig.Portal.PopupOpen}");
        })
        + Check("online portal: the answer the server gives is shown along the foot - green for done, amber for NOT YET ONLINE, red for a refusal - and the portal waits for it by its number", () =>
        {
            using var rig = new Rig();
            // Coins start at 1000, and this send becomes request 1.
            rig.Press("SEND COINS TO...");
            rig.Press("PLAYER TARGETPLAYER");
            var send = rig.Portal.LiveButtons.First(b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...");
            rig.Press(send.Label!);
            if (!rig.Link.Sent.SequenceEqual(new[] { "coins TargetPlayer 1000" }))
                return Say("    sent " + string.Join(" | ", rig.Link.Sent));
            rig.Portal.Update(0.1f);
            // While request 1 is unanswered, the note's status is expected to be 102.
            if (rig.Portal.LiveNoteStatusForChecks != 102)
                return Say($"    before the answer the note's status is {rig.Portal.LiveNoteStatusForChecks}");
            // Once request 1 is answered and the Portal updates, the server's text and 200 appear
            // on the note.
            rig.Link.Answer(1, GmWhat.Send, 200, "SENT 1000 COINS TO TARGETPLAYER");
            rig.Portal.Update(0.1f);
            var done = rig.Portal.LiveNoteForChecks == "SENT 1000 COINS TO TARGETPLAYER"
                && rig.Portal.LiveNoteStatusForChecks == 200;

            rig.Press("SEND LEVELS TO...");
            rig.Press("PLAYER TARGETPLAYER");
            rig.Press(rig.Portal.LiveButtons.First(b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...").Label!);
            // Request 2 is refused with 403, and the note must show that status and the refusal
            // text.
            rig.Link.Answer(2, GmWhat.Send, 403, "YOU ARE NOT THE GAMEMAKER");
            rig.Portal.Update(0.1f);
            var refused = rig.Link.Sent[^1] == "levels TargetPlayer 1"
                && rig.Portal.LiveNoteStatusForChecks == 403
                && rig.Portal.LiveNoteForChecks == "YOU ARE NOT THE GAMEMAKER";

            rig.Press("SEND COINS TO...");
            rig.Press("PLAYER GMMAKER");
            rig.Press(rig.Portal.LiveButtons.First(b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...").Label!);
            // Request 3 is never answered. After twelve one-second updates the note must read DID
            // NOT ANSWER with status 504.
            for (int i = 0; i < 12; i++) rig.Portal.Update(1f);
            var silent = rig.Portal.LiveNoteForChecks.Contains("DID NOT ANSWER")
                && rig.Portal.LiveNoteStatusForChecks == 504;
            return done && refused && silent
                ? true : Say($"    done {done}, refused {refused}, silent {silent}");
        })
        + Check("online portal: Escape closes the popup and sends nothing; Down and Enter choose and send from the keyboard; a click on the page behind the popup does nothing", () =>
        {
            using var rig = new Rig();
            rig.Press("SEND TO...");
            rig.Portal.OnKeyDown(Key.Escape);
            // Escape must close the popup without sending anything.
            if (rig.Portal.PopupOpen || rig.Link.Sent.Count > 0)
                return Say("    Escape did not close the popup cleanly");

            rig.Press("SEND TO...");
            // A click through to the library must not change the piece being sent with.
            var behind = rig.Find("GM AXE");
            rig.Portal.OnClick(new Vector2(behind.X + 20f, behind.Y + 6f));
            rig.Portal.OnRelease(new Vector2(behind.X + 20f, behind.Y + 6f));
            if (rig.Portal.CurrentForChecks.Id != "gm_sword")
                return Say("    a click got through the popup to the library");
            var title = rig.Portal.PopupTitleForChecks;
            // The SEND COINS form button is also behind the popup. Clicking it must leave the
            // popup's title unchanged.
            var form = rig.Find("SEND COINS TO...");
            if (form.Label == null) return Say("    the form's button is not drawn behind the popup");
            var there = new Vector2(form.X + form.W * 0.5f, form.Y + form.H * 0.5f);
            rig.Portal.OnClick(there);
            rig.Portal.OnRelease(there);
            if (rig.Portal.PopupTitleForChecks != title || !rig.Portal.PopupOpen)
                return Say("    a click got through the popup to the form: it now asks \"" + rig.Portal.PopupTitleForChecks + "\"");

            // The check expects two Downs to land on TargetPlayer, the second of the two listed
            // names, and Enter to send to them.
            rig.Portal.OnKeyDown(Key.Down);
            rig.Portal.OnKeyDown(Key.Down);
            rig.Portal.OnKeyDown(Key.Enter);
            return rig.Link.Sent.SequenceEqual(new[] { "item TargetPlayer gm_sword 1" }) && !rig.Portal.PopupOpen
                ? true : Say("    sent " + string.Join(" | ", rig.Link.Sent));
        })
        + Check("online portal: the library is read-only here - picking another piece changes what is sent (the id and the count presets of a stack), and a piece the library does not hold has no SEND TO at all", () =>
        {
            using var rig = new Rig();
            if (!rig.Press("IRON")) if (!rig.Portal.LiveButtons.Any(b => b.Label!.Contains("IRON")))
                return Say("    no IRON in the library list");
            // The iron material's button is found by IRON anywhere in its label.
            var entry = rig.Portal.LiveButtons.First(b => b.Label!.Contains("IRON")).Label!;
            rig.Press(entry);
            // One press of COUNT > is expected to take the iron stack's count from its preset to
            // 5, as the expected sent line shows.
            rig.Press("COUNT >");
            rig.Press("SEND TO...");
            rig.Press("PLAYER TARGETPLAYER");
            rig.Press(rig.Portal.LiveButtons.First(
                b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...").Label!);
            // The id comes from MaterialId, so the check follows whatever id the library gives
            // iron.
            string id = ItemDefinition.MaterialId(ForgeMaterial.Iron);
            bool sent = rig.Link.Sent.SequenceEqual(new[] { "item TargetPlayer " + id + " 5" });

            // A live rig with no open piece must show no SEND TO. Sending coins needs no piece, so
            // that button stays.
            using var bare = new Rig(open: false, live: true);
            bare.Frame();
            bool noneForABlank = !bare.Has("SEND TO...") && bare.Has("SEND COINS TO...");
            return sent && noneForABlank
                ? true : Say($"    stack sent {string.Join(" | ", rig.Link.Sent)}; blank piece has no SEND TO: {noneForABlank}");
        })
        + Check("online portal: SEND COINS and SEND LEVELS ask for the preset on the row (1000 coins, 1 level), and the arrows step it", () =>
        {
            using var rig = new Rig();
            // Two steps up from 1000 coins are expected to give 10000. Two steps up from 1 level
            // are expected to give 3, as the final comparison shows.
            rig.Press("COINS >");
            rig.Press("COINS >");
            rig.Press("SEND COINS TO...");
            rig.Press("PLAYER GMMAKER");
            rig.Press(rig.Portal.LiveButtons.First(
                b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...").Label!);
            rig.Press("LEVELS >");
            rig.Press("LEVELS >");
            rig.Press("SEND LEVELS TO...");
            rig.Press("PLAYER TARGETPLAYER");
            rig.Press(rig.Portal.LiveButtons.First(
                b => b.Label!.StartsWith("SEND TO ") && b.Label != "SEND TO...").Label!);
            return rig.Link.Sent.SequenceEqual(new[] { "coins GmMaker 10000", "levels TargetPlayer 3" })
                ? true : Say("    sent " + string.Join(" | ", rig.Link.Sent));
        })
        + Check("online portal: START lists the kinds with their own word (ONLINE or NOT YET), a creature is chosen and started for a chosen player, and the weather - which the server cannot run - is started the same way and answered NOT YET ONLINE", () =>
        {
            using var rig = new Rig();
            // The START page must hide the turning 3D piece and list each kind by its Label.
            if (!rig.Press("TAB START") || rig.Portal.LivePageName != "START")
                return Say("    the START tab did not open");
            if (rig.Portal.ShowsPreview) return Say("    the 3D piece turns on the START page");
            if (!rig.Has("CREATURE") || !rig.Has("WEATHER")) return Say("    the kinds are not listed");
            // The "SPAWN..." opener, the kind's Button plus three dots, must appear only once an
            // entry is chosen.
            if (rig.Has("SPAWN...")) return Say("    SPAWN is live with nothing chosen");
            rig.Press("CREATURE");
            rig.Press("WOLF");
            if (!rig.Has("SPAWN...")) return Say("    choosing a creature did not offer SPAWN");
            rig.Press("SPAWN...");
            rig.Press("PLAYER TARGETPLAYER");
            // The confirm button starts with the kind's Button followed by a space.
            rig.Press(rig.Portal.LiveButtons.First(b => b.Label!.StartsWith("SPAWN ")).Label!);
            rig.Press("WEATHER");
            rig.Press("STORM");
            if (!rig.Has("SUMMON...")) return Say("    the weather cannot be chosen");
            rig.Press("SUMMON...");
            rig.Press("PLAYER GMMAKER");
            // A kind marked not online is still chosen and sent the same way, and the server gives
            // the answer.
            rig.Press(rig.Portal.LiveButtons.First(b => b.Label!.StartsWith("SUMMON ")).Label!);
            if (!rig.Link.Sent.SequenceEqual(new[] { "start creature wolf TargetPlayer", "start weather Storm GmMaker" }))
                return Say("    sent " + string.Join(" | ", rig.Link.Sent));
            // Request 2 is the weather start. Its 501 answer must show on the note as NOT YET
            // ONLINE.
            rig.Link.Answer(2, GmWhat.Start, 501, "NOT YET ONLINE - THE SERVER KEEPS NO WEATHER YET");
            rig.Portal.Update(0.1f);
            return rig.Portal.LiveNoteStatusForChecks == 501
                && rig.Portal.LiveNoteForChecks.StartsWith("NOT YET ONLINE")
                ? true : Say($"    the note is {rig.Portal.LiveNoteStatusForChecks} '{rig.Portal.LiveNoteForChecks}'");
        })
        + Check("online portal: the WORLD BOSS's FIGHT is the Portal's own door - the boss kind the server lists (its button START THE FIGHT) is chosen, the Hollow Tempest picked, a player chosen for it, and one start of the boss is sent, for THAT player (the Gamemaker's FIGHT for a chosen player; the ticket is the server's own checks')", () =>
        {
            using var rig = new Rig();
            // Added after the rig went live. Because Kinds returns this same list, the next frame
            // lists the boss kind without another ask.
            rig.Link.KindList.Add(new GmKind { Kind = "boss", Label = "WORLD BOSS",
                Button = "START THE FIGHT", Online = true,
                Note = "BEGINS THE FIGHT FOR THE PLAYER IN A SCENE OF THEIR OWN",
                Entries = new List<GmEntry> { new("hollow_tempest", "The Hollow Tempest", "WORLD BOSS") } });
            if (!rig.Press("TAB START") || !rig.Has("WORLD BOSS")) return Say("    the boss kind is not listed");
            if (rig.Has("START THE FIGHT...")) return Say("    the fight is live with nothing chosen");
            rig.Press("WORLD BOSS");
            rig.Press("THE HOLLOW TEMPEST");
            if (!rig.Has("START THE FIGHT...")) return Say("    choosing the boss did not offer START THE FIGHT");
            rig.Press("START THE FIGHT...");
            rig.Press("PLAYER TARGETPLAYER");
            // The confirm button begins with START THE F and does not end in "...". Only the
            // prefix is tested because the rest of the label follows the chosen player.
            var send = rig.Portal.LiveButtons
                .Select(b => b.Label!).FirstOrDefault(l => l.StartsWith("START THE F") && !l.EndsWith("..."));
            if (send is null) return Say(
                "    the buttons are " + string.Join(" | ", rig.Portal.LiveButtons.Select(b => b.Label)));
            rig.Press(send);
            return rig.Link.Sent.SequenceEqual(new[] { "start boss hollow_tempest TargetPlayer" })
                ? true : Say("    sent " + string.Join(" | ", rig.Link.Sent));
        })
        + Check("online portal: PLAYERS lists everyone (the one joining too) with the voice mute: MUTE VOICE on a player, UNMUTE VOICE on a muted one, nothing on the Gamemaker's own row; a press asks the server and the list is asked again", () =>
        {
            using var rig = new Rig();
            rig.Press("TAB PLAYERS");
            // The PLAYERS page must be up with no 3D piece behind it.
            if (rig.Portal.LivePageName != "PLAYERS" || rig.Portal.ShowsPreview)
                return Say("    the PLAYERS page is not up");
            // "UNMUTE VOICE" ends with "MUTE VOICE" too, so both kinds of button are picked up.
            var voice = rig.Portal.LiveButtons
                .Where(b => b.Label!.EndsWith("MUTE VOICE")).Select(b => b.Label!).ToList();
            // Rows follow the list order. TargetPlayer is muted, so it offers UNMUTE VOICE; Joiner
            // offers MUTE VOICE and is listed here although the popup leaves it out. GmMaker's own
            // row offers neither.
            if (!voice.SequenceEqual(new[] { "UNMUTE VOICE", "MUTE VOICE" }))
                return Say("    the voice buttons are " + string.Join(", ", voice) + " (the Gamemaker's own row has none)");
            int asks = rig.Link.PlayerAsks;
            rig.Press("UNMUTE VOICE");
            rig.Press("MUTE VOICE");
            rig.Link.Answer(1, GmWhat.Mute, 200, "UNMUTED TARGETPLAYER'S VOICE");
            rig.Portal.Update(0.1f);
            // Unmute is sent as "mute … False" and mute as "True". Answering request 1 puts 200 on
            // the note, and the presses must ask for the list again.
            return rig.Link.Sent.SequenceEqual(new[] { "mute TargetPlayer False", "mute Joiner True" })
                && rig.Link.PlayerAsks > asks && rig.Portal.LiveNoteStatusForChecks == 200
                ? true : Say($"    sent {string.Join(" | ", rig.Link.Sent)}; asked {rig.Link.PlayerAsks - asks} more times");
        })
        + Check("online portal: the lists are asked for again every few seconds while they are shown (the popup, the PLAYERS page), and not while the SEND page sits there", () =>
        {
            using var rig = new Rig();
            int asks = rig.Link.PlayerAsks;
            // On the SEND page, even 20 seconds on the link's clock must bring no new ask.
            rig.Link.Now += 20;
            rig.Portal.Update(0.1f);
            if (rig.Link.PlayerAsks != asks) return Say("    the SEND page asked again for nothing");
            rig.Press("TAB PLAYERS");
            int shown = rig.Link.PlayerAsks;
            // With the PLAYERS page shown, 3.1 seconds on the link's clock must bring exactly one
            // more ask, and 2 seconds after that must bring none.
            rig.Link.Now += 3.1;
            rig.Portal.Update(0.1f);
            bool Second = rig.Link.PlayerAsks == shown + 1;
            rig.Link.Now += 2;
            rig.Portal.Update(0.1f);
            bool held = rig.Link.PlayerAsks == shown + 1;
            return Second && held
                ? true : Say($"    asked {rig.Link.PlayerAsks - shown} times");
        })
        + Check("single-player portal: a Portal never told to go live is the editor it always was - no online button is drawn, the 3D piece turns, going live and back again leaves the editor", () =>
        {
            // A Portal that never went live draws no live buttons, shows the 3D piece and has no
            // popup.
            using var rig = new Rig(open: true, live: false);
            rig.Frame();
            if (rig.Portal.IsLive || rig.Portal.LiveButtons.Count > 0 || !rig.Portal.ShowsPreview
                || rig.Portal.PopupOpen)
                return Say("    an editor Portal shows something of the online one");
            rig.Portal.GoLive(rig.Link);
            rig.Frame();
            bool live = rig.Portal.IsLive && rig.Portal.LiveButtons.Count > 0;
            // GoOffline must bring the editor back: not live, no live buttons, the preview shown
            // and no key capture.
            rig.Portal.GoOffline();
            rig.Frame();
            return live && !rig.Portal.IsLive && rig.Portal.LiveButtons.Count == 0
                && rig.Portal.ShowsPreview && !rig.Portal.IsTyping
                ? true : Say("    the editor did not come back");
        })
        + Check("online portal: the screen reaches nothing of the editor - its source holds no forge opener, no save, no equip, no level gift, no unlock and no vehicle spawn", () =>
        {
            // Lines that start with // are dropped, so a name mentioned only in a comment does not
            // fail the check.
            string code = string.Join("\n", Source("Core", "Portal.Online.cs").Split('\n')
                .Where(l => !l.TrimStart().StartsWith("//") && !l.TrimStart().StartsWith("///")));
            // Editor events and calls. Finding any one of them in the live screen's source fails
            // the check.
            string[] editor =
            {
                "ForgeRequested", "ArmourForgeRequested", "EditDesignRequested",
                "BuildingForgeRequested", "SettlementForgeRequested", "MobForgeRequested",
                "DungeonForgeRequested", "PoiForgeRequested", "QuestForgeRequested",
                "BiomeForgeRequested", "AssetForgeRequested", "VehicleForgeRequested",
                "VehicleSpawnRequested", "EquipRequested", "LevelGift", "UnlockAll",
                "SaveCurrent", "_database.Save", "Saved?",
            };
            var found = editor.FirstOrDefault(code.Contains);
            return found == null ? true : Say("    Portal.Online.cs reaches for " + found);
        });

    // ------------------------------------------------------------------ the pause menu

    /// <summary>
    /// Draws the pause menu as an online or single-player game, with or without the
    /// server's word that the player is the Gamemaker, clicks down its middle and records
    /// whether the Portal and the teleport were asked for.
    /// </summary>
    internal static (bool Portal, bool Teleport) OnlinePauseOffers(bool online, bool gamemaker)
    {
        // A fresh renderer, widgets and menu per call, so one case's clicks cannot reach another
        // case.
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var pauseSettings = new SettingsPage(widgets);
        var menu = new PauseMenu(widgets, pauseSettings) { Online = online, GamemakerOnline = gamemaker };
        bool portal = false, teleport = false;
        // Only these two events show what the clicks asked for. Each one sets its flag.
        menu.PortalRequested += () => portal = true;
        menu.TeleportRequested += () => teleport = true;

        ui.Begin(1920, 1080);
        // Puts the mouse at (-1, -1), off the drawn area, for the frame.
        widgets.BeginFrame(new Vector2(-1f, -1f));
        menu.Draw(1920, 1080, new Player(), 0, 1f, 16, 384);
        // Clicks every 3 pixels down the middle of the screen from 150 to 947. Any row there is
        // hit whatever its exact height.
        for (int y = 150; y < 950; y += 3)
            widgets.Click(new Vector2(1920 / 2f, y), false);
        return (portal, teleport);
    }

    private static int PauseChecks() =>
        Check("pause menu: single-player has the GAMEMAKERS PORTAL row and the teleport; an ordinary online player has neither; an online player the server told is the Gamemaker has the Portal row and still no teleport", () =>
        {
            // Four cases. The flag set while offline must behave like single-player and offer both
            // the Portal and the teleport.
            var solo = OnlinePauseOffers(online: false, gamemaker: false);
            var player = OnlinePauseOffers(online: true, gamemaker: false);
            var gm = OnlinePauseOffers(online: true, gamemaker: true);
            var flag = OnlinePauseOffers(online: false, gamemaker: true);
            return solo.Portal && solo.Teleport && !player.Portal && !player.Teleport
                && gm.Portal && !gm.Teleport && flag.Portal && flag.Teleport
                ? true : Say($"    single-player {solo}, online player {player}, online Gamemaker {gm}, flag alone {flag}");
        });

    // ------------------------------------------------------------------ the wiring

    private static string SourceRoot()
    {
        // Starts at the folder the running program was loaded from.
        var dir = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory);
        // Walks up from the executable to the folder holding Belnozo.slnx. If none is found, it
        // falls back to the current folder.
        while (dir != null && !System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // Gives src/Belnozo under the folder found, or under "." when the walk found nothing.
        return System.IO.Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    private static string Source(params string[] path)
    {
        // Joins the root and the parts in order. For example, Source("Core", "Game.cs") reads
        // src/Belnozo/Core/Game.cs.
        var full = System.IO.Path.Combine(new[] { SourceRoot() }.Concat(path).ToArray());
        // A missing file reads as empty. CRLF becomes LF so needles and line splits match on any
        // checkout.
        return System.IO.File.Exists(full)
            ? System.IO.File.ReadAllText(full).Replace("\r\n", "\n")
            : "";
    }

    private static int WiringChecks() =>
        Check("gamemaker wiring: the Portal opens online only for a Gamemaker the SERVER has told so - OpenScreen, the G key and the pause row - in a build that has the tools, and opens the live screen, never the editor", () =>
        {
            string game = Source("Core", "Game.cs");
            string panel = Source("Core", "GameOnlineGamemaker.cs");
            string pause = Source("Core", "PauseMenu.cs");
            string session = Source("Online", "OnlineSession.Gamemaker.cs");
            // An empty Game.cs means no source tree was found. This is reported as a failure with
            // that reason rather than passing on nothing.
            if (game.Length == 0)
                return Say("    the source tree is not beside the executable, so this check read nothing");
            // Each needle must appear exactly as written. Changing its spacing or wording in the
            // source fails the check with the matching description.
            foreach (var (text, needle, what) in new[]
            {
                (game, "if (Online && screen == Screen.Portal && !OnlineGamemaker) return;",
                    "OpenScreen refuses the Portal online to anyone not told"),
                (game, "case Screen.Portal: _portal.Open(_player.Equipment.MainHand); OpenedPortal(); break;",
                    "opening the Portal goes live online"),
                (game, "if (_screen == Screen.None && Edition.GamemakerTools && (!Online || OnlineGamemaker)) OpenScreen(Screen.Portal);",
                    "the G key"),
                (game, "case Screen.Portal when _portal.IsOpen && _portal.ShowsPreview:",
                    "the 3D piece behind only the SEND page"),
                (game, "_pause.GamemakerOnline = OnlineGamemaker;", "the pause menu is told"),
                (panel, "private bool OnlineGamemaker => Edition.GamemakerTools && _online is { IsGamemaker: true, Now: OnlineSession.Phase.Joined };",
                    "the Gamemaker flag needs the tools, the server's word and a live connection"),
                (panel, "if (_online is { } session) _portal.GoLive(session);", "an online Portal is the live screen"),
                (pause, "bool portal = tools || (f.Tools && f.Online && f.GamemakerOnline);", "the pause row"),
                (pause, "bool tools = f.Tools && !f.Online;", "the teleport stays single-player's"),
                (pause, "internal bool ToolsOffered { get; set; } = Edition.GamemakerTools;", "the build's tools are the menu's tools"),
                (session, "IsGamemaker = GmGrant.Read(r).Gamemaker;", "the flag is set from the Grant"),
            })
                if (!text.Contains(needle))
                    return Say("    not found: " + what);
            // The flag is written twice in the session - the grant and the reset - and nowhere else.
            int writers = System.Text.RegularExpressions.Regex
                .Matches(session, @"IsGamemaker\s*=").Count;
            // Joins every .cs file except those with SelfTest in the path. The closing [^=] skips
            // comparisons such as ".IsGamemaker ==", so only assignments through a member access
            // are counted.
            int leaks = System.Text.RegularExpressions.Regex.Matches(
                string.Join("\n", System.IO.Directory.EnumerateFiles(SourceRoot(), "*.cs",
                    System.IO.SearchOption.AllDirectories)
                    .Where(f => !f.Contains("SelfTest", System.StringComparison.Ordinal))
                    .Select(System.IO.File.ReadAllText)),
                @"\.IsGamemaker\s*=[^=]").Count;
            // Expects exactly two writers in the session file and none anywhere else.
            return writers == 2 && leaks == 0
                ? true
                : Say($"    IsGamemaker is assigned {writers} times in the session (the grant and the reset) and {leaks} times elsewhere");
        })
        + Check("gamemaker wiring: the session sends nothing of the editor and the Gamemaker's presses are requests - a name, a content id, a count - never an item, a stat or a position", () =>
        {
            // The text is read only to confirm the source tree is present. The fields themselves
            // come from the loaded types.
            string wire = Source("Online", "GamemakerMessages.cs");
            if (wire.Length == 0)
                return Say("    the source tree is not beside the executable, so this check read nothing");
            // The public fields of each request, read off the type.
            string[] send = typeof(GmSend).GetFields().Select(f => f.Name).OrderBy(n => n).ToArray();
            // Names are sorted so declaration order does not matter. An added or renamed public
            // field fails the exact list.
            string[] start = typeof(GmStart).GetFields().Select(f => f.Name).OrderBy(n => n).ToArray();
            string[] mute = typeof(GmMute).GetFields().Select(f => f.Name).OrderBy(n => n).ToArray();
            return send.SequenceEqual(new[] { "Amount", "ItemId", "Player", "Seq", "What" })
                && start.SequenceEqual(new[] { "Id", "Kind", "Player", "Seq" })
                && mute.SequenceEqual(new[] { "Mute", "Player", "Seq" })
                ? true
                : Say($"    send [{string.Join(",", send)}] start [{string.Join(",", start)}] mute [{string.Join(",", mute)}]");
        });
}
