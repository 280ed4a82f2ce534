/*
 * Runs console self-checks over the online progress messages, the online session's progress
 * queues, the achievement keeper with and without mirroring, the update-note keeper, the game's
 * source text, and the village-start search. Run adds up six groups of checks, and each check
 * counts as 1 if it fails and 0 if it passes. Each check body returns true on success, or calls
 * Say, which prints a detail line and returns false. Messages go through Bytes and Wire, so each
 * check reads back real serialized bytes. The wiring checks read the game's own source files from
 * disk, found by walking up to the solution file.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>Self-checks for the online progress package (ids 80–89): the wire and its bounds, the session's queues, a keeper that
/// only mirrors the server's journal, the update notes the server offers, the game's wiring to all of it, and the village start
/// that single player and the server share.</summary>
public static class OnlineProgressSelfTest
{
    /// <summary>Count of problems found; 0 = all good.</summary>
    public static int Run()
    {
        // The total counts failing checks, not failed conditions: a check stops at its first
        // failing condition and adds only 1, so a result of 0 means every check in every group
        // passed.
        int bad = 0;
        bad += WireChecks();
        bad += SessionChecks();
        bad += MirrorChecks();
        bad += NotesChecks();
        bad += WiringChecks();
        bad += VillageChecks();
        return bad;
    }

    /// <summary>
    /// Always returns false so it can sit on the right of "condition || Say(...)". Because ||
    /// short-circuits and &amp;&amp; binds tighter than ||, the message prints only when the whole
    /// chain on the left is false.
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Wraps one named check. An exception thrown by the test counts as a failure: its type and
    /// message print first, then the FAIL line. The return value is what each group adds to its own
    /// bad count.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception exception) { Console.WriteLine($"    threw {exception.GetType().Name}: {exception.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Runs the given write against a fresh writer and returns a copy of the bytes written.
    /// </summary>
    private static byte[] Bytes(Action<NetDataWriter> write)
    {
        NetDataWriter writer = new();
        write(writer);
        return writer.CopyData();
    }

    /// <summary>
    /// Serializes through Bytes, then reads the first byte as the message id. The reader it returns
    /// is already past that byte, which is where the message Read methods expect to start. The
    /// hand-built frames below therefore put the id byte first too.
    /// </summary>
    private static (byte Id, NetDataReader Reader) Wire(Action<NetDataWriter> write)
    {
        NetDataReader reader = new(Bytes(write));
        return (reader.GetByte(), reader);
    }

    // ------------------------------------------------------------------ the wire

    private static int WireChecks()
    {
        int bad = 0;

        // Checks ids 80–84 against their Msg values. Each other package's inclusive range is
        // tested against 80–89 with the overlap rule from <= 89 && to >= 80. For example, vehicles
        // at 70–79 fails "to >= 80" and passes, and creatures at 90–109 fails "from <= 89".
        bad += Check("progress wire: ids 80-84 are this package's (80-89), each message writes its id first, only the claim goes up, and no other package's range overlaps it", () =>
        {
            (Msg Msg, byte Expected)[] imports = [(Msg.AchievementState, (byte)80), (Msg.AchievementUnlocked, (byte)81), (Msg.NotesPending, (byte)82), (Msg.NotesClaim, (byte)83), (Msg.NotesPaid, (byte)84)];
            // Any Msg whose byte value differs from the expected id fails the check at once.
            if (imports.Any(i => (byte)i.Msg != i.Expected))
                return Say("    an id moved");
            foreach ((string name, byte from, byte to) in new[]
            {
                ("creatures", (byte)90, (byte)109), ("combat", (byte)150, (byte)159), ("places", (byte)160, (byte)169), ("edits", (byte)170, (byte)179),
                ("items", (byte)180, (byte)189), ("groups", (byte)190, (byte)199), ("benches", (byte)200, (byte)209), ("towns", (byte)210, (byte)219),
                ("fishing", (byte)220, (byte)229), ("story", (byte)230, (byte)239), ("gamemaker", (byte)140, (byte)149), ("dungeons", (byte)250, (byte)255),
                ("weather", (byte)245, (byte)249), ("vehicles", (byte)70, (byte)79),
            })
                if (from <= 89 && to >= 80)
                    return Say($"    {name} ({from}-{to}) overlaps the progress range");
            // Core message ids are listed one by one, and none may fall inside 80–89.
            foreach (byte core in new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 64, 65, 66, 67, 110, 111, 120, 121, 122 })
                if (core >= 80 && core <= 89)
                    return Say($"    core message {core} is inside the progress range");
            // Writes only the id byte and reads it back through Wire, so this confirms each enum
            // value survives as the leading byte.
            foreach ((Msg msg, byte expected) in imports)
                if (Wire(writer => writer.Put((byte)msg)).Id != expected) return Say($"    {msg} did not lead with its id");
            // ForClient must hold for the four server-to-client messages and not for NotesClaim,
            // the one message that goes up. Handles must accept the claim and reject 79 and 90,
            // the ids just outside each end of the range.
            return ProgressMsg.ForClient(Msg.AchievementState) && ProgressMsg.ForClient(Msg.AchievementUnlocked)
                && ProgressMsg.ForClient(Msg.NotesPending) && ProgressMsg.ForClient(Msg.NotesPaid) && !ProgressMsg.ForClient(Msg.NotesClaim)
                && ProgressMsg.Handles(Msg.NotesClaim) && !ProgressMsg.Handles((Msg)90) && !ProgressMsg.Handles((Msg)79)
                || Say("    ForClient / Handles say something else");
        });

        // Builds one instance of each of the five messages, writes each through Wire and reads it
        // back, then compares field by field.
        bad += Check("progress wire: a state, an unlock, the notes offered, a claim and an answer each read back exactly what was written", () =>
        {
            // The state mixes an id built by Achievements.KillWith with plain string ids, two
            // named counts and one boss path, so each of its three lists is non-empty.
            AchievementState earned = new()
            {
                Earned = [Items.Achievements.KillWith(Archetype.Sword), "town.mayor"],
                Counts = [("kills", 212), ("furniture", 7)],
                Bosses = ["abandoned_church/glare_skeleton"],
            };
            // Passes the Write method group as the writer action, so the bytes come from the
            // message's own serializer.
            NetDataReader state = Wire(earned.Write).Reader;
            AchievementUnlocked unlocked = new() { Id = "milestone.bosses", Experience = 900, Points = 2, Coins = 100 };
            NetDataReader unlock = Wire(unlocked.Write).Reader;
            NotesPending offer = new() { Versions = ["0.23", "0.22"] };
            NetDataReader offered = Wire(offer.Write).Reader;
            NotesClaim claim = new() { Version = "0.22" };
            NetDataReader claimed = Wire(claim.Write).Reader;
            NotesPaid paid = new() { Version = "0.22", Lines = ["+ WOODEN ROUNDSHIELD", "+ 99 POOR QUALITY FISHING BAIT"] };
            NetDataReader answer = Wire(paid.Write).Reader;

            AchievementState read = AchievementState.Read(state);
            AchievementUnlocked unlockedRead = AchievementUnlocked.Read(unlock);
            NotesPending pending = NotesPending.Read(offered);
            NotesClaim claimed_ = NotesClaim.Read(claimed);
            NotesPaid answered = NotesPaid.Read(answer);
            // CountsByName turns the (name, count) pairs into a lookup, so "kills" must give 212
            // and "furniture" must give 7. The unlock's four fields are compared in
            // UnlockReadBack.
            return read.Earned.SequenceEqual(earned.Earned) && read.Counts.SequenceEqual(earned.Counts) && read.Bosses.SequenceEqual(earned.Bosses)
                && read.CountsByName()["kills"] == 212 && read.CountsByName()["furniture"] == 7 && UnlockReadBack(unlockedRead)
                && pending.Versions.SequenceEqual(["0.23", "0.22"]) && claimed_.Version == "0.22"
                && answered.Version == "0.22" && answered.Lines.SequenceEqual(["+ WOODEN ROUNDSHIELD", "+ 99 POOR QUALITY FISHING BAIT"])
                || Say("    a message did not read back");
        });

        // Writes lists larger than their bounds and expects the read-back sizes to equal the
        // bounds: 128 earned, 8 counts, 128 bosses, 32 versions and 12 lines. The failure message
        // reports only the state's three sizes.
        bad += Check("progress wire: every list is bounded where it is written and where it is read - a state of three hundred achievements, forty versions and fifty lines is cut to what the bounds hold, never to what a hostile peer says", () =>
        {
            // The state goes through Write and Read in one expression, so whatever cut the writer
            // or the reader makes shows up in the counts compared below.
            AchievementState state = AchievementState.Read(Wire(new AchievementState
            {
                Earned = [.. Enumerable.Range(0, 300).Select(i => "a" + i)],
                Counts = [.. Enumerable.Range(0, 20).Select(i => ("c" + i, i))],
                Bosses = [.. Enumerable.Range(0, 300).Select(i => "b" + i)],
            }.Write).Reader);
            NetDataReader pending = Wire(new NotesPending { Versions = [.. Enumerable.Range(0, 40).Select(i => "v" + i)] }.Write).Reader;
            NetDataReader paid = Wire(new NotesPaid { Version = "v", Lines = [.. Enumerable.Range(0, 50).Select(i => "line " + i)] }.Write).Reader;
            // Expected sizes: 300 earned ids read back as 128, 20 counts as 8, 300 bosses as 128.
            // For the notes, 40 versions read back as 32 and 50 lines as 12.
            return state.Earned.Count == 128 && state.Counts.Count == 8 && state.Bosses.Count == 128
                && NotesPending.Read(pending).Versions.Count == 32 && NotesPaid.Read(paid).Lines.Count == 12
                || Say($"    read back {state.Earned.Count}/{state.Counts.Count}/{state.Bosses.Count} of 300/20/300");
        });

        // Hand-writes frames whose count byte claims more entries than the bound, but only the
        // bound's worth of entries follows. A reader that trusted the count would try to read past
        // the end. The second half checks that the bounds fit the whole achievement list.
        bad += Check("progress wire: a peer that CLAIMS more than the bounds hold is not believed on the read side (a count of two hundred and fifty read as the bound, where a reader that believed it would run off the end), and the bounds are wide enough for the journal itself - every achievement the game has fits in one state, each id fits the id bound, and the state of a character who has earned the lot reads back whole", () =>
        {
            NetDataReader raw = Wire(w =>
            {
                w.Put((byte)Msg.AchievementState);
                // The earned-list count is written as a single byte. Here it claims 250, yet only
                // 128 strings follow.
                w.Put((byte)250);
                for (int i = 0; i < 128; i++) w.Put("a" + i, 0);
                // Zero counts for the counts list and the bosses list end the frame, so a reader
                // that stops at 128 finds exactly the bytes it expects.
                w.Put((byte)0);
                w.Put((byte)0);
            }).Reader;
            NetDataReader peopled = Wire(w =>
            {
                w.Put((byte)Msg.NotesPending);
                // The version list claims 200 entries, but only 32 strings follow, matching the
                // NotesPending bound.
                w.Put((byte)200);
                for (int i = 0; i < 32; i++) w.Put("v" + i, 0);
            }).Reader;
            NetDataReader announced = Wire(w =>
            {
                w.Put((byte)Msg.NotesPaid);
                // NotesPaid carries its version string before the line count. The count claims
                // 200, and 12 lines follow.
                w.Put("v", 0);
                w.Put((byte)200);
                for (int i = 0; i < 12; i++) w.Put("line " + i, 0);
            }).Reader;
            int whole = AchievementState.Read(raw).Earned.Count;
            int notes = NotesPending.Read(peopled).Versions.Count;
            int lines = NotesPaid.Read(announced).Lines.Count;
            bool capped = whole == 128 && notes == 32 && lines == 12;
            // A state holding every achievement id the game defines must survive a round trip
            // unchanged, so the 128 bound never cuts a real journal.
            AchievementState full = new() { Earned = [.. Items.Achievements.All.Select(a => a.Id)], Counts = [("kills", 500), ("furniture", 50)], Bosses = [] };
            AchievementState back = AchievementState.Read(Wire(full.Write).Reader);
            // The content must have at most 128 achievements, and every id must be 64 characters
            // or fewer.
            bool roomy = Items.Achievements.All.Count <= 128 && Items.Achievements.All.All(a => a.Id.Length <= 64)
                && back.Earned.SequenceEqual(full.Earned);
            return capped && roomy || Say($"    a claim of 250/200/200 read as {whole}/{notes}/{lines} (bounds 128/32/12); the whole journal ({Items.Achievements.All.Count} achievements) fits in a state of 128: {roomy}");
        });

        return bad;
    }

    /// <summary>
    /// Compares the read-back unlock with the values written in the round-trip check. The session
    /// check builds its unlocks separately and does not use this.
    /// </summary>
    internal static bool UnlockReadBack(AchievementUnlocked r) => r.Id == "milestone.bosses" && r.Experience == 900 && r.Points == 2 && r.Coins == 100;

    // ------------------------------------------------------------------ the session

    private static int SessionChecks()
    {
        int bad = 0;

        // Runs one session through its whole progress lifecycle with the check hooks: join,
        // receive, claim and clear. The order matters, because the first claim is made before
        // joining on purpose.
        bad += Check("progress session: the newest state is kept and counted, each unlock and offer and answer is queued oldest first (and bounded past 64), a claim is sent only once the player is in the world, and the checks can forget it all", () =>
        {
            using OnlineSession session = new(new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers(), null);
            // Sent before JoinForChecks, so ClaimsSent must stay 0: no claim goes out before the
            // player is in the world.
            session.SendNotesClaim("0.22");
            bool silent = session.ClaimsSent == 0;
            session.JoinForChecks();
            // Two states arrive one after the other. Only the second (two ids, kills 2) may be
            // kept, while StatesHeard counts both.
            session.ReceiveForChecks(new NetDataReader(Bytes(new AchievementState { Earned = ["kill.sword"], Counts = [("kills", 1)], Bosses = [] }.Write)));
            session.ReceiveForChecks(new NetDataReader(Bytes(new AchievementState { Earned = ["kill.sword", "kill.axe"], Counts = [("kills", 2)], Bosses = [] }.Write)));
            bool newest = session.StatesHeard == 2 && session.ServerAchievements is { Earned.Count: 2 } kept && kept.CountsByName()["kills"] == 2;
            // Queues 100 unlocks with Experience 0 to 99. With the bound of 64 the oldest 36 are
            // dropped, so the front of the queue holds Experience 36, which is 100 − 64.
            for (int i = 0; i < 100; i++)
                session.ReceiveForChecks(new NetDataReader(Bytes(new AchievementUnlocked { Id = "kill.sword", Experience = i }.Write)));
            bool bounded = session.Unlocks.Count == 64 && session.Unlocks.Peek().Experience == 100 - 64;
            // An offer and an answer each go into their own queue, oldest first, and are read back
            // with Peek without being removed.
            session.ReceiveForChecks(new NetDataReader(Bytes(new NotesPending { Versions = ["0.23"] }.Write)));
            session.ReceiveForChecks(new NetDataReader(Bytes(new NotesPaid { Version = "0.23", Lines = ["+ A"] }.Write)));
            bool queued = session.NoteOffers.Count == 1 && session.NotePayments.Count == 1
                && session.NoteOffers.Peek().Versions.SequenceEqual(["0.23"]) && session.NotePayments.Peek().Lines.SequenceEqual(["+ A"]);
            // After joining, the claim for "0.23" is sent, but the empty version is not, which
            // leaves ClaimsSent at exactly 1.
            session.SendNotesClaim("0.23");
            session.SendNotesClaim("");
            bool claimed = session.ClaimsSent == 1;
            // ClearProgress must reset the kept state, all three queues and both counters.
            session.ClearProgress();
            bool cleared = session.ServerAchievements is null && session.Unlocks.Count == 0 && session.NoteOffers.Count == 0
                && session.NotePayments.Count == 0 && session.StatesHeard == 0 && session.ClaimsSent == 0;
            return silent && newest && bounded && queued && claimed && cleared
                || Say($"    nothing sent before joining {silent}, newest {newest}, bounded {bounded}, queued {queued}, one claim {claimed}, cleared {cleared}");
        });

        return bad;
    }

    // ------------------------------------------------------------------ the keeper

    private static AchievementKeeper Keeper(bool mirror, Func<IEnumerable<DungeonBlueprint>>? dungeons = null)
    {
        // Each keeper gets its own achievement book in a new temp folder named with a GUID, so no
        // check sees another's saved progress. The book is loaded before the keeper is built on
        // it.
        AchievementBook book = AchievementBook.In(Path.Combine(Path.GetTempPath(), "bw_progress_book_" + Guid.NewGuid().ToString("N")));
        book.Load();
        // Dungeons falls back to EmptyDungeons when no source is given.
        return new AchievementKeeper(book)
        {
            Mirror = mirror,
            Dungeons = dungeons ?? EmptyDungeons,
        };
    }

    /// <summary>
    /// An empty dungeon source for keepers that need no dungeon content.
    /// </summary>
    private static IEnumerable<DungeonBlueprint> EmptyDungeons() => [];

    /// <summary>
    /// Player level, experience, coins and unspent points as one tuple, so two players can be
    /// compared in a single equality.
    /// </summary>
    private static (int Level, int Experience, int Coins, int Unspent) Numbers(Player p) => (p.Level, p.Experience, p.Coins, p.Attributes.Unspent);

    /// <summary>Put a brute 2 voxels from a player striking with a sword, strike it dead and let the world tick once - so the
    /// kill runs through the world's MobKilled event, the way it runs in the game. Passing nothing for the keeper makes the
    /// same kill with no journal behind it at all.</summary>
    private static void KillWithSword(AchievementKeeper? keeper, Player player)
    {
        // Builds a throwaway world with seed 4242 and an item database under its own temp root for
        // each kill.
        World.VoxelWorld ground = new(null, 4242);
        string root = Path.Combine(Path.GetTempPath(), "bw_progress_kill_" + Guid.NewGuid().ToString("N"));
        ItemDatabase items = new(root);
        // Wild spawns are suppressed, so the brute added below is the only mob in this world.
        EntityManager entities = new(ground, items, 7) { SuppressWildSpawns = true };
        // Without a keeper, nothing listens to MobKilled. This gives the no-journal baseline used
        // in the mirror and single-player checks.
        if (keeper is not null) entities.MobKilled += keeper.OnMobKilled;
        player.Position = new System.Numerics.Vector3(200, 64, 200);
        // The brute stands 2 voxels along X from the player.
        Mob brute = new(MobKind.Brute, player.Position + new System.Numerics.Vector3(2, 0, 0), 1, new Random(5));
        entities.AddMobForChecks(brute);
        // The archetype is set before the damage so the kill is credited to a sword, then cleared
        // so the player carries nothing over.
        player.StrikingWith = Archetype.Sword;
        // Damage of health + 1 makes sure the hit is lethal whatever the brute's health is.
        brute.ApplyDamage(brute.Health + 1, System.Numerics.Vector3.Zero, player);
        player.StrikingWith = null;
        // One world update of 1/60 s runs the kill through the world's MobKilled event, as
        // described in the summary.
        entities.Update(1f / 60f, player);
    }

    private static int MirrorChecks()
    {
        int bad = 0;

        // Runs the same list of events on a mirror keeper and on a non-mirror control. The control
        // proves the events really earn. The mirror must then earn nothing, raise nothing and
        // leave the player's numbers as they would be without any keeper.
        bad += Check("a MIRROR keeper earns and pays NOTHING by itself, whatever happens to the player: a kill with a sword, a piece made at a bench, a boss's fall, a finished dungeon, a catch, a rung learnt, a house, a chain of office, ten villages - the very events that earn on a keeper that is not a mirror (the control) - and the player's experience, points and purse are untouched", () =>
        {
            // A one-boss dungeon, handed to the keeper through its Dungeons source, so the boss
            // and completion events have content to match.
            DungeonBlueprint dungeon = new() { Id = "probe", Name = "Probe", Bosses = [new DungeonBoss { Room = 1, Mob = "wolf" }] };
            // First throws if no fish species is a giant, and Check then reports that exception as
            // a failure.
            FishSpecies giant = FishBook.All.First(f => f.Giant);
            (AchievementKeeper Keeper, Player Player, List<string> Raised) Online(bool mirror)
            {
                // The local function builds a keeper, records every Unlocked event, and runs the
                // whole event list against a fresh player.
                AchievementKeeper keeper = Keeper(mirror, () => [dungeon]);
                Player onto = new();
                List<string> raised = [];
                keeper.Unlocked += (achievement, _) => raised.Add(achievement.Id);
                KillWithSword(keeper, onto);
                keeper.OnCrafted(onto, ItemDefinition.NewWeapon(Archetype.Sword), [ForgeMaterial.Iron]);
                keeper.OnCrafted(onto, ItemDefinition.NewAsset("probe_stool", "Probe Stool"), []);
                keeper.OnBossFelled(dungeon, dungeon.Bosses[0], onto);
                keeper.OnDungeonCompleted(dungeon, onto);
                keeper.OnCaught(onto, giant);
                // Learning goes to the player, not the keeper. The control's expected list
                // includes the learn achievement, so the keeper has to notice it through the Watch
                // call below.
                onto.Learn(GearTier.LearnId(GearUse.Wield, 1));
                // The last argument is a village count, 10 here. The later check passes 7 and
                // reads back (7, 10) for milestone.villages.
                keeper.Watch(onto, VehicleKind.Car, true, true, 10);
                keeper.Earn("milestone.bosses", onto);
                return (keeper, onto, raised);
            }
            (AchievementKeeper control, Player controlPlayer, List<string> controlRaised) = Online(false);
            (AchievementKeeper mirrored, Player mirroredPlayer, List<string> mirroredRaised) = Online(true);
            // Lists every id the control should have earned from these events. A missing one means
            // the setup is wrong, and the message says so as a FLOOR failure rather than blaming
            // the mirror.
            List<string> controlMissing = new[]
            {
                Items.Achievements.KillWith(Archetype.Sword), Items.Achievements.Craft(Archetype.Sword), Items.Achievements.CraftWith(ForgeMaterial.Iron),
                "craft.furniture", "dungeon.complete", "milestone.bosses", "fish.catch", "fish.giant", Items.Achievements.Learn(GearUse.Wield, 1),
                Items.Achievements.Ride(VehicleKind.Car), "town.house", "town.mayor", "milestone.villages",
            }.Where(id => !control.Has(id)).ToList();
            if (controlMissing.Count > 0) return Say($"    FLOOR: the control keeper did not earn {string.Join(", ", controlMissing)} - the staging is wrong, not the mirror");

            // The same sword kill with no keeper gives the baseline numbers, because the kill can
            // change the player whether or not a journal is behind it.
            Player fresh = new();
            KillWithSword(null, fresh);
            (int, int, int, int) mirroredNumbers = Numbers(mirroredPlayer);
            (int, int, int, int) noKeeper = Numbers(fresh);
            // The mirror's player must equal that baseline. The control's player must differ from
            // it, which shows the control actually paid something.
            if (mirroredNumbers != noKeeper || Numbers(controlPlayer) == Numbers(fresh))
                return Say($"    FLOOR or FAULT: the mirror's player is {Numbers(mirroredPlayer)}, the same kill with no keeper {Numbers(fresh)}, the control's {Numbers(controlPlayer)}");
            // The mirror must have no achievements, no raised events and no tallies. A direct Earn
            // call must also return false.
            return mirrored.Count == 0 && mirroredRaised.Count == 0 && mirrored.Tally("kills") == 0 && mirrored.Tally("furniture") == 0
                && mirrored.Bosses().Item1 == 0 && !mirrored.Earn("town.mayor", mirroredPlayer)
                || Say($"    the mirror earned {mirrored.Count} ({string.Join(", ", mirroredRaised)}), counted {mirrored.Tally("kills")} kills and {mirrored.Tally("furniture")} pieces, felled {mirrored.Bosses().Item1}");
        });

        // Checks that a mirror still reads the village count and that ApplyState replaces its
        // journal with the server's state, dropping anything it does not know.
        bad += Check("... but it LOOKS at the villages on the map (the journal says how many, \"7 OF 10\"), and it is the server's word it holds: a state taken whole replaces what it had - unknown ids dropped, counts and bosses put in - and pays nothing, raises nothing", () =>
        {
            AchievementKeeper keeper = Keeper(true);
            Player player = new();
            List<string> raised = [];
            keeper.Unlocked += (a, _) => raised.Add(a.Id);
            // The last argument of 7 villages must show as progress (7, 10) on milestone.villages,
            // even under a mirror.
            keeper.Watch(player, null, false, false, 7);
            bool looked = keeper.Progress(Items.Achievements.Find("milestone.villages")) is (7, 10);

            // The state mixes a real id with an unknown one, a real count with an unknown name,
            // and a boss list with one path and one blank entry.
            keeper.ApplyState(
                [Items.Achievements.KillWith(Archetype.Axe), "not.an.achievement"],
                new Dictionary<string, int> { ["kills"] = 212, ["nonsense"] = 0 },
                ["probe/wolf", " "]);
            // Only the known id survives, so Count is 1, and the kills tally takes the server's
            // 212.
            bool taken = keeper.Count == 1 && keeper.Has(Items.Achievements.KillWith(Archetype.Axe)) && keeper.Tally("kills") == 212;
            // Applying a state pays nothing: no event is raised, and the player still matches a
            // new Player.
            bool paid = raised.Count == 0 && Numbers(player) == Numbers(new Player());

            // Taken whole: a new state replaces the old one outright - nothing held over, counts a state said nothing of back to zero.
            keeper.ApplyState([Items.Achievements.KillWith(Archetype.Sword)], null, null);
            // Null counts and bosses leave the kills tally at 0, not at the earlier 212.
            bool replaced = keeper.Count == 1 && keeper.Has(Items.Achievements.KillWith(Archetype.Sword)) && !keeper.Has(Items.Achievements.KillWith(Archetype.Axe)) && keeper.Tally("kills") == 0;

            // A counted achievement under a mirror then shows what the SERVER counted.
            keeper.ApplyState([], new Dictionary<string, int> { ["kills"] = 212 }, []);
            // milestone.kills reads its progress from the server's tally, giving (212, 500).
            bool counted = keeper.Progress(Items.Achievements.Find("milestone.kills")) is (212, 500);
            return looked && taken && paid && replaced && counted
                || Say($"    looked {looked}, taken {taken}, silent {paid}, replaced {replaced}, progress {counted}");
        });

        // ShowUnlocked raises the keeper's own Unlocked event with the reward the server gave,
        // after clamping it. It also records the achievement. An id this release lacks returns
        // false and raises nothing.
        bad += Check("the server's unlock is SHOWN as a single-player unlock is (the card in the corner and the chime come from the keeper's own Unlocked event) with what the SERVER paid - the book there is the Gamemaker's word for the release, clamped to the caps - and the achievement is written down; one this release does not have shows nothing", () =>
        {
            AchievementKeeper keeper = Keeper(true);
            List<(string, AchievementReward)> shown = [];
            keeper.Unlocked += (a, r) => shown.Add((a.Id, r));
            // A reward within the caps is passed through unchanged: 2500 experience, 2 points, 100
            // coins.
            bool showed = keeper.ShowUnlocked("town.mayor", new AchievementReward { Experience = 2500, Points = 2, Coins = 100 });
            // 9 points and 5000 coins come out as 2 points and 100 coins, while the 100 experience
            // is untouched. These are the values the pattern on shown[1] expects.
            bool capped = keeper.ShowUnlocked(Items.Achievements.KillWith(Archetype.Sword), new AchievementReward { Experience = 100, Points = 9, Coins = 5_000 });
            // An unknown id returns false and adds nothing to shown.
            bool unknown = keeper.ShowUnlocked("not.an.achievement", new AchievementReward { Experience = 1 });
            // Exactly two events are expected, in call order, and both known achievements end up
            // recorded.
            return showed && capped && !unknown && shown.Count == 2
                && shown[0] is ("town.mayor", { Experience: 2500, Points: 2, Coins: 100 })
                && shown[1] is (_, { Experience: 100, Points: 2, Coins: 100 })
                && keeper.Has("town.mayor") && keeper.Has(Items.Achievements.KillWith(Archetype.Sword)) && keeper.Count == 2
                || Say($"    known {showed}, capped {capped}, unknown {unknown}, shown {shown.Count}, count {keeper.Count}");
        });

        // A non-mirror keeper, the default, earns the sword-kill achievement once across two kills
        // and pays its reward once.
        bad += Check("single player is as it was: a keeper that is NOT a mirror (the default) still earns and pays - a kill with a sword pays its experience, its coins and its points on the player, once", () =>
        {
            AchievementKeeper keeper = Keeper(false);
            Player mine = new();
            Player reference = new();
            List<string> raised = [];
            keeper.Unlocked += (a, _) => raised.Add(a.Id);
            // Two kills go through the keeper and two go through no keeper, so the kills
            // themselves affect both players the same way.
            KillWithSword(keeper, mine);
            KillWithSword(keeper, mine);
            KillWithSword(null, reference);
            KillWithSword(null, reference);
            // Adds the keeper's reward for the achievement to the reference player once, by hand.
            // Equal numbers afterwards mean the keeper paid exactly once.
            AchievementReward pay = keeper.RewardFor(Items.Achievements.Find(Items.Achievements.KillWith(Archetype.Sword)));
            reference.GainExperience(pay.Experience);
            reference.Attributes.Unspent += pay.Points;
            reference.GiveCoins(pay.Coins);
            // Only one raised event is allowed after two kills, while the kills tally counts both.
            // Requiring pay.Coins > 0 keeps the comparison from passing when the reward is empty.
            return !keeper.Mirror && raised.SequenceEqual([Items.Achievements.KillWith(Archetype.Sword)]) && keeper.Tally("kills") == 2
                && Numbers(mine) == Numbers(reference) && pay.Coins > 0
                || Say($"    raised [{string.Join(",", raised)}], kills {keeper.Tally("kills")}, the player {Numbers(mine)} against {Numbers(reference)}");
        });

        return bad;
    }

    // ------------------------------------------------------------------ the update notes

    private static int NotesChecks()
    {
        int bad = 0;

        // Checks that server offers bring up notes even after Fresh has marked every note seen.
        // Unknown versions are skipped, a note already pending is not added again, and a note
        // marked seen leaves the list.
        bad += Check("the notes the server offers are put up to show though a world begun for the session had counted every note seen (Fresh): newest first, a version this copy has no note for skipped, one already pending not doubled, and a page turned never shows again", () =>
        {
            UpdateNoteKeeper keeper = new();
            // Loads three notes. The offer below expects 0.24 before 0.22, which is newest first
            // by version.
            keeper.Use([Note("0.24"), Note("0.23"), Note("0.22")]);
            // Fresh marks every loaded note as seen, so nothing is pending and 0.23 counts as
            // seen.
            keeper.Fresh();
            bool listed = keeper.Pending.Count == 0 && keeper.HasSeen("0.23");
            // 9.9.9 has no loaded note and is skipped. 0.24 and 0.22 become pending and no longer
            // count as seen, while 0.23, which was not offered, stays seen.
            keeper.Offer(["0.22", "0.24", "9.9.9"]);
            bool offered = keeper.Pending.Select(n => n.Version).SequenceEqual(["0.24", "0.22"]) && !keeper.HasSeen("0.24") && !keeper.HasSeen("0.22") && keeper.HasSeen("0.23");
            // Offering a version that is already pending leaves two notes pending.
            keeper.Offer(["0.24"]);
            bool once = keeper.Pending.Count == 2;
            // Marking the first pending note (0.24) removes it and records it as seen, leaving
            // only 0.22.
            keeper.MarkSeen(keeper.Pending[0]);
            bool turned = keeper.Pending.Select(n => n.Version).SequenceEqual(["0.22"]) && keeper.HasSeen("0.24");
            return listed && offered && once && turned || Say($"    none {listed}, offered {offered}, once {once}, turned {turned}");
        });

        return bad;
    }

    /// <summary>
    /// A minimal note with just a version and a title, enough for the note keeper checks.
    /// </summary>
    internal static UpdateNote Note(string version) => new() { Version = version, Title = "Note " + version };

    // ------------------------------------------------------------------ the wiring

    private static string SourceRoot()
    {
        // Walks up from the application's base directory until a folder holds Belnozo.slnx. If
        // none does, the path starts at ".", and a source file that is not found makes
        // File.ReadAllText throw, which Check reports as a failure.
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Line endings become "\n" so the text searches do not depend on how the files were checked
    /// out.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    /// <summary>
    /// Returns the text from the start of "from" up to, but not including, the first "to" found
    /// after it. If either marker is missing it returns "", and every Contains check on that result
    /// then fails. For example, with "a X b Y c", from "X" and to "Y", it returns "X b ".
    /// </summary>
    private static string Between(string text, string from, string to)
    {
        int start = text.IndexOf(from, StringComparison.Ordinal);
        int end = start < 0 ? -1 : text.IndexOf(to, start + from.Length, StringComparison.Ordinal);
        return start >= 0 && end >= 0 ? text[start..end] : "";
    }

    private static int WiringChecks()
    {
        int bad = 0;

        // Each tuple holds a source text, an exact fragment that must appear in it, and the claim
        // printed if it is missing. The matching is ordinal text search, not parsing.
        bad += Check("the game is wired to the server's journal: every world's keeper is made a MIRROR online, the server's word is taken each frame the captain is in the world (the state, the unlocks, the notes, the answers to a claim), and the session hears the package's ids", () =>
        {
            string game = Source("Core", "Game.cs");
            string online = Source("Core", "GameOnlineSession.cs");
            string progress = Source("Core", "GameOnlineProgress.cs");
            string onlineSession = Source("Online", "OnlineSession.cs");
            foreach ((string text, string needle, string claim) in new (string, string, string)[]
            {
                (game, "Mirror = Online,", "the keeper made with each world is not a mirror online"),
                (game, "_progressStatesTaken = 0;", "a new world's keeper is not given the server's state again"),
                (online, "TickOnlineProgress(session);", "the server's word on progress is never taken"),
                (progress, "_achievements.ApplyState(state.Earned, state.CountsByName(), state.Bosses);", "the journal is not the server's state"),
                (progress, "_achievements.ShowUnlocked(unlocked.Id, paid);", "an unlock is not shown with what the server paid"),
                (progress, "_updateNotes.Offer(offer.Versions);", "the notes the server offers are not put up"),
                (onlineSession, "else if (ProgressMsg.Handles(msg) && ProgressMsg.ForClient(msg)) HearProgress(msg, r);", "the session does not read the package's ids"),
            })
                if (!text.Contains(needle, StringComparison.Ordinal)) return Say($"    {claim} ({needle})");
            // The progress tick must appear in the text between the in-world guard and the story
            // tick. This is checked by position in the text, not by how the braces nest.
            return Between(online, "if (WorldInPlay && _intro is null)", "TickOnlineStory(session, dt);").Contains("TickOnlineProgress(session);", StringComparison.Ordinal)
                || Say("    the server's word on progress is taken outside the block that runs while the captain is in the world");
        });

        // Looks for earning calls on the keeper in each listed online file. Finding any one of
        // them fails the check.
        bad += Check("NO ONLINE PATH CALLS THE KEEPER (the journal is the server's): the bench's answers, the catch's answer and the progress tick say nothing to it that earns - a call here would be a client saying a thing was earned", () =>
        {
            foreach (string file in new[] { "GameOnlineBenches.cs", "GameOnlineFishing.cs", "GameOnlineItems.cs", "GameOnlineStory.cs", "GameOnlineHomes.cs", "GameOnlinePois.cs", "GameOnlineDungeons.cs" })
            {
                string text = Source("Core", file);
                foreach (string call in new[] { "_achievements.OnCrafted(", "_achievements.OnCaught(", "_achievements.OnMobKilled(", "_achievements.OnBossFelled(", "_achievements.OnDungeonCompleted(", "_achievements.Earn(" })
                    if (text.Contains(call, StringComparison.Ordinal)) return Say($"    {file} calls {call}");
            }
            // The progress tick file is searched for the call names with no receiver, so a call on
            // any object with these names counts.
            string tick = Source("Core", "GameOnlineProgress.cs");
            foreach (string call in new[] { ".OnCrafted(", ".OnCaught(", ".OnMobKilled(", ".OnBossFelled(", ".OnDungeonCompleted(", ".Earn(" })
                if (tick.Contains(call, StringComparison.Ordinal)) return Say($"    the progress tick calls {call}");
            return true;
        });

        bad += Check("the update notes online: a page turned CLAIMS the gift of the server (and pays nothing here), ahead of the single-player gift; the notes seen are not said in the personal record; and the world begun for the session still counts every note seen until the server offers one", () =>
        {
            string notes = Source("Core", "GameUpdateNotes.cs");
            string online = Source("Core", "GameOnlineSession.cs");
            // Takes the TakeUpdateGift body up to the next doc comment, so both calls below are
            // looked for in that method only.
            string take = Between(notes, "private void TakeUpdateGift(", "/// <summary>The gift's first item turning");
            int sent = take.IndexOf("_online?.SendNotesClaim(note.Version);", StringComparison.Ordinal);
            // Fails if the claim is missing, if the single-player hand call is missing, or if the
            // claim comes after it. "is var single" binds the second index inside the condition.
            if (sent < 0 || take.IndexOf("UpdateGift.Hand(_player, _items.Find, gift)", StringComparison.Ordinal) is var single && (single < 0 || sent > single))
                return Say("    a page turned online is not a claim made ahead of the single-player gift");
            if (!take.Contains("if (Online)", StringComparison.Ordinal)) return Say("    the claim is not made only online");
            // The personal record capture, up to its "return data;", must not call
            // CaptureUpdateNotes.
            if (Between(online, "private SaveData CapturePersonalRecord()", "return data;").Contains("CaptureUpdateNotes(", StringComparison.Ordinal))
                return Say("    the personal record still says the notes seen");
            // A world started online calls Fresh and returns at once, so every note counts as seen
            // until the server offers one.
            return notes.Contains("if (Online) { _updateNotes.Fresh(); return; }", StringComparison.Ordinal)
                || Say("    a world begun online is not given every note as seen");
        });

        return bad;
    }

    // ------------------------------------------------------------------ the village start

    private static int VillageChecks()
    {
        int bad = 0;

        // Two generators with one seed stand for a single-player game and the server. For every
        // layout, both must find the same nearest village, and that village must be built from the
        // layout that was asked for.
        bad += Check("VILLAGE START uses the same village content and generator in both modes: two generators of one seed (as a single-player game and the server each build one) give the same nearest village of every layout, and the layout the world builds a village from (the neighbour rule's answer: SettlementSites.Draw) is the one asked for, in either world", () =>
        {
            World.TerrainGenerator first = new(4242);
            World.TerrainGenerator second = new(4242);
            IReadOnlyList<World.Features.SettlementLayout> layouts = World.Features.SettlementLayouts.All;
            // With no layouts, the loop below would pass without testing anything, so this is
            // reported as a FLOOR failure.
            if (layouts.Count == 0) return Say("    FLOOR: the content has no village layout");
            int found = 0;
            foreach (World.Features.SettlementLayout layout in layouts)
            {
                // The search starts at the origin (0, 0) with a reach of 30 cells.
                World.Features.SettlementSite? one = VillageSearch.Nearest(first, layout.Id, 0, 0, 30);
                World.Features.SettlementSite? two = VillageSearch.Nearest(second, layout.Id, 0, 0, 30);
                // Both results agree when both found a village at the same X and Z with the same
                // name, or when both found none.
                bool same = one is { } oneSite && two is { } twoSite
                    ? oneSite.X == twoSite.X && oneSite.Z == twoSite.Z && oneSite.Name == twoSite.Name
                    : one is null && two is null;
                if (!same)
                    return Say($"    layout '{layout.Id}': one generator says {one?.Name}, the other {two?.Name}");
                if (one is { } site)
                {
                    found++;
                    // Layout ids are compared case-insensitively, in the same way as in the
                    // brute-force walk of the next check.
                    World.Features.SettlementLayout? built = VillageSearch.LayoutOf(first, site);
                    if (built is null || !string.Equals(built.Id, layout.Id, StringComparison.OrdinalIgnoreCase))
                        return Say($"    the village {site.Name} was found for '{layout.Id}' but is built from '{VillageSearch.LayoutOf(first, site)?.Id}'");
                    // Handed passes the first world's site to the second generator, which must
                    // build the same layout from it.
                    if (VillageSearch.LayoutOf(second, second.Settlements.Handed(site))?.Id != built.Id)
                        return Say($"    the village {site.Name} is built from '{built.Id}' in one world of the seed and '{VillageSearch.LayoutOf(second, second.Settlements.Handed(site))?.Id}' in another");
                }
            }
            return found > 0 || Say("    FLOOR: no layout has a village within reach of the origin on this seed");
        });

        // Compares VillageSearch.Nearest against a brute-force walk of every cell in reach. It
        // then checks that no search started past the world's edge returns a site beyond the last
        // ring, and that an unknown layout finds nothing.
        bad += Check("... and the village found is the NEAREST one the layout is worn by (a brute-force walk of every cell within reach agrees), a layout no village within reach wears is none, and the one with a share of nought is worn by nobody while any other has a share", () =>
        {
            World.TerrainGenerator terrain = new(4242);
            IReadOnlyList<World.Features.SettlementLayout> layouts = World.Features.SettlementLayouts.All;
            foreach (World.Features.SettlementLayout layout in layouts)
            {
                World.Features.SettlementSite? brute = null;
                long bruteDistance = long.MaxValue;
                // Walks cells from −30 to 30 on both axes, the same 30-cell reach the search is
                // given, and skips sites past the last ring.
                for (int cellZ = -30; cellZ <= 30; cellZ++)
                    for (int cellX = -30; cellX <= 30; cellX++)
                        if (terrain.Settlements.In(cellX, cellZ) is { } site && !World.WorldRings.Beyond(site.X, site.Z)
                            && VillageSearch.LayoutOf(terrain, site) is { } built && string.Equals(built.Id, layout.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            // Squared distance in long avoids overflow: a site at (30000, 40000)
                            // gives 2.5e9, which is more than int can hold.
                            long distance = (long)site.X * site.X + (long)site.Z * site.Z;
                            if (distance < bruteDistance) { brute = site; bruteDistance = distance; }
                        }
                World.Features.SettlementSite? search = VillageSearch.Nearest(terrain, layout.Id, 0, 0, 30);
                bool agree = brute is { } walked && search is { } searched
                    ? walked.X == searched.X && walked.Z == searched.Z
                    : brute is null && search is null;
                if (!agree)
                    return Say($"    layout '{layout.Id}': the search says {search?.Name} at ({search?.X}, {search?.Z}), a walk of every cell says {brute?.Name} at ({brute?.X}, {brute?.Z})");
                // A layout with a share of 0 must find no village, but only while some other
                // layout has a share above 0.
                if (layout.Chance <= 0 && layouts.Any(other => other.Chance > 0) && search is not null)
                    return Say("    the layout '" + layout.Id + "' has a share of nought and a village wears it");
            }

            // The start point lies 2000 voxels past the edge radius, on the X axis.
            int fromBeyond = World.WorldRings.EdgeRadiusVoxels + 2_000;
            int planned = 0;
            // Counts the planned sites past the last ring in a 61×61 cell window around that start
            // point. The count is only printed.
            for (int cellZ = -30; cellZ <= 30; cellZ++)
                for (int cellX = World.Features.FeaturePlanner.CellOf(fromBeyond) - 30; cellX <= World.Features.FeaturePlanner.CellOf(fromBeyond) + 30; cellX++)
                    if (terrain.Settlements.In(cellX, cellZ) is { } site && World.WorldRings.Beyond(site.X, site.Z))
                        planned++;
            // A search from past the edge may find nothing or a site inside the rings, but never a
            // site beyond them.
            foreach (World.Features.SettlementLayout layout in layouts)
                if (VillageSearch.Nearest(terrain, layout.Id, fromBeyond, 0, 30) is { } answered && World.WorldRings.Beyond(answered.X, answered.Z))
                    return Say($"    asked from past the edge ({planned} planned sites out there), '{layout.Id}' was answered with {answered.Name} at ({answered.X}, {answered.Z}), which is past the last ring too");
            Console.WriteLine($"    ({planned} village sites are planned past the last ring in the window beyond the edge; none is ever answered)");

            // An id that matches no layout finds no village.
            return VillageSearch.Nearest(terrain, "no_such_village_layout", 0, 0, 30) is null
                || Say("    a layout that does not exist is worn by a village");
        });

        bad += Check("the stance a player is stood at to see a village is ONE FUNCTION in both modes: a single-player START INSTANCE (VillageInstance.Plant) and the server's START both ask VillageSearch.StandFor - on the square south of the well, clear of it, two voxels above the ground, looking north at it", () =>
        {
            World.TerrainGenerator terrain = new(4242);
            // The id is set on the object Copy returns, so the planted instance is identified by
            // this check's own layout id.
            World.Features.SettlementLayout kept = World.Features.SettlementLayouts.All[0].Copy();
            kept.Id = "progress_stance_check";
            int number = 0;
            // Plant updates number through ref. A null result is reported with the "48 tries"
            // message.
            if (VillageInstance.Plant(terrain, System.Numerics.Vector3.Zero, kept, ref number) is not { } planted)
                return Say("    no fresh ground for an instance in 48 tries");
            (System.Numerics.Vector3 stand, float yaw) = VillageSearch.StandFor(terrain, planted.Site);
            // The offset is measured from the centre of the village's cell, which is the site
            // coordinate + 0.5.
            float dx = stand.X - (planted.Site.X + 0.5f), dz = stand.Z - (planted.Site.Z + 0.5f);
            // The planted stance and yaw must equal StandFor's exactly. The yaw must be within
            // 0.01 of −π/2, the stance must be on the +Z side at least 6 voxels from the centre,
            // and it must sit 2 above the ground height at its floored cell. For example, ground
            // at 70 needs stand.Y of 72.
            return stand == planted.Stand && yaw == planted.Yaw && MathF.Abs(yaw + MathF.PI / 2) < 0.01f && dz > 0
                && MathF.Sqrt(dx * dx + dz * dz) >= 6
                && stand.Y - 2f == terrain.GetHeight((int)MathF.Floor(stand.X), (int)MathF.Floor(stand.Z))
                || Say($"    the instance's stance {planted.Stand} / {planted.Yaw}, the shared one {stand} / {yaw}");
        });

        return bad;
    }
}
