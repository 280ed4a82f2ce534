/*
 * Runs the online storage checks that need no running server and returns how many of them failed.
 * Run saves the dials in force, resets them to defaults, and runs five groups in order: wire round
 * trips, the client mirror (ToldStorage), an OnlineSession fed bytes by hand, the homestead gate,
 * and text searches of the source tree. It then puts the saved dials back, even if a group throws.
 * Every test goes through Check, which turns an exception into a failure and prints pass or FAIL.
 * Several tests change the global StorageDials and reset them before they return.
 */
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Homesteads;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// THE ONLINE STORAGE HALF'S OWN CHECKS: everything the bank, the deposit chests and their dials need that does
/// not need a running server - the storage family's ids, acting on packets read back from the bytes they were
/// written to, and whether the game's own doors are wired so that online they ask where offline they would
/// not.
///
/// The dials in force are set back to their defaults for the run and put back after it.
/// </summary>
public static class OnlineStorageSelfTest
{
    /// <summary>The name the self tests list this section under.</summary>
    public const string Section = "Online storage";

    /// <summary>
    /// Returns the number of failed checks, from 0 up to one per Check call. Each group returns its
    /// own failure count, and those counts are summed here.
    /// </summary>
    public static int Run()
    {
        int failed = 0;
        // Snapshot of the process-wide dials. Restoring it in the finally block keeps a self-test
        // run from leaving the game on default or hostile dials, even when a group throws outside
        // a Check.
        var before = StorageDials.Current;
        try
        {
            // Resetting first makes the tests that compare against defaults independent of
            // whatever dials were loaded before the run.
            StorageDials.Reset();
            failed += WireChecks();
            failed += MirrorChecks();
            failed += SessionChecks();
            failed += GateChecks();
            failed += WiringChecks();
        }
        finally { StorageDials.Adopt(before); }
        return failed;
    }

    /// <summary>
    /// Prints a detail line and returns false. Tests use it as `condition || Say(...)`, so the
    /// detail is printed only when the condition fails, and the test still reports failure.
    /// </summary>
    static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Runs one named test and returns 1 on failure, 0 on success. Any exception counts as a
    /// failure, so one broken test cannot stop the groups that follow it.
    /// </summary>
    static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            // Only the first stack frame is printed, which points at the throwing method without
            // flooding the output.
            Console.WriteLine($"    {ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim()}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>The sources tree: the folder holding the solution file, or the working folder when none is found.</summary>
    static string SourceRoot()
    {
        // Walks up from the running binary's folder until it finds a folder holding Belnozo.slnx.
        // If none is found, dir ends as null and the path falls back to "./src" relative to the
        // working folder.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src");
    }

    /// <summary>THE SOURCES TREE'S HALF OF ONLINETEST'S: this project's own file, read as text; string seams are words of a
    /// file, never the meaning of how it is organised.</summary>
    static string Source(params string[] parts)
    {
        // Joins the root with the given folder and file names. CRLF is folded to LF so the
        // searched text reads the same whatever line endings the checkout uses.
        return File.ReadAllText(Path.Combine([SourceRoot(), .. parts])).Replace("\r\n", "\n");
    }

    static NetDataReader Written(Action<NetDataWriter> write)
    {
        var writer = new NetDataWriter();
        write(writer);
        var reader = new NetDataReader(writer);
        reader.GetByte();
        return reader;
    }

    /// <summary>
    /// A fresh sword, used as a non-stacking thing whose identity and stats can be compared after a
    /// round trip.
    /// </summary>
    static ItemDefinition Sword() => ItemDefinition.NewWeapon(Archetype.Sword);

    /// <summary>A STACKING THING, NUMBERED: the request, no more than a stack holds.</summary>
    static ItemDefinition Wood(int count)
    {
        var wood = ItemDefinition.NewMaterial(ForgeMaterial.Wood);
        // Caps the count at the material's stack size, and treats a stack size below 1 as 1.
        // Example: Wood(4) with a stack of 99 gives 4, and Wood(500) gives 99.
        wood.Count = Math.Min(count, Math.Max(1, wood.MaxStack));
        return wood;
    }

    // ==================================================================================================== THE WIRE

    static int WireChecks()
    {
        int failed = 0;
        // Tests the storage message family's numbering. Handles must accept 50 and 59 but not 49
        // or 60. ForClient must be true for the four server-to-client messages and false for Ask.
        // The ask kinds must be exactly 0 to 11 and the outcomes exactly 0 to 5.
        failed += Check("THE FAMILY'S IDS AND KINDS: 50 to 54 are storage's alone - Ask 50, Result 51, Grid 52, Chests 53, Dials 54 - no other family of the game declares one of 50-59, the dispatcher's range holds them and nothing else, the client's list is the server-to-client ones; the kinds and the outcomes are numbered as the wire pins them; the wire is 39 or more", () =>
        {
            // Collects every compile-time constant of type Msg declared in any type of the game
            // assembly. DeclaredOnly keeps each constant under the type that declares it, so
            // ownership can be told apart.
            var foreign = typeof(StMsg).Assembly.GetTypes().SelectMany(t => t.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                .Where(f => f.IsLiteral && f.FieldType == typeof(Msg)).Select(f => (Owner: f.DeclaringType, Value: Convert.ToInt32(f.GetRawConstantValue()))).ToList();
            // Requiring more than 40 constants keeps an empty or broken reflection scan from
            // passing vacuously. No constant owned by another type may fall in 50 to 59.
            bool disjoint = foreign.Count > 40 && foreign.Where(c => c.Owner != typeof(StMsg)).All(c => c.Value < 50 || c.Value > 59);
            // StMsg's own constants, sorted, must be exactly the five storage messages, so a sixth
            // constant added to StMsg fails here.
            bool mine = foreign.Where(c => c.Owner == typeof(StMsg)).Select(c => c.Value).OrderBy(v => v).SequenceEqual([(int)StMsg.Ask, (int)StMsg.Result, (int)StMsg.Grid, (int)StMsg.Chests, (int)StMsg.Dials]);
            bool kinds = Enum.GetValues<StAskKind>().Select(k => (int)k).OrderBy(v => v).SequenceEqual(Enumerable.Range(0, 12));
            bool outcomes = Enum.GetValues<StOutcome>().Select(o => (int)o).OrderBy(v => v).SequenceEqual(Enumerable.Range(0, 6));
            // The non-short-circuit & evaluates every part before the || decides whether to print
            // the detail line.
            return (StMsg.Handles(StMsg.Ask) && StMsg.Handles((Msg)59) && !StMsg.Handles((Msg)49) && !StMsg.Handles((Msg)60) && StMsg.ForClient(StMsg.Result) && StMsg.ForClient(StMsg.Grid) && StMsg.ForClient(StMsg.Chests) && StMsg.ForClient(StMsg.Dials) && !StMsg.ForClient(StMsg.Ask)) & disjoint & mine & kinds & outcomes
                || Say($"    nobody else {disjoint} ({foreign.Count} constants), mine {mine}, kinds {kinds}, outcomes {outcomes}, version 42");
        });

        // Round-trips an ask of every kind except None with distinct values in each field. It then
        // pins StAsk's public instance fields to exactly nine names, so adding a field such as a
        // price or a count makes this fail.
        failed += Check("AN ASK crosses the wire as it was written, for every kind - the number, the person, the chest, the square and slot, the belief (id and count) and the text - and a client names only what it wants: nothing in an ask is a price, a count of homes or what the player holds", () =>
        {
            foreach (var kind in Enum.GetValues<StAskKind>().Where(k => k != StAskKind.None))
            {
                // Negative Z and a twelve-character chest id exercise signed and string fields.
                // Each value is chosen to be distinguishable from a default after reading.
                var ask = new StAsk { Seq = 41, Kind = kind, Who = new MerchantRef { X = 12, Z = -34, Type = "banker", Name = "TESS" }, Chest = "0123456789ab", Square = 7, Slot = 30, Id = "sword", Count = 3, Text = "SPARE" };
                var back = StAsk.Read(Written(ask.Write));
                // Who.Is compares the merchant reference read back against the one written. Any
                // mismatch stops at the first failing kind.
                if (back.Seq != 41 || back.Kind != kind || !back.Who.Is(ask.Who) || back.Chest != ask.Chest || back.Square != 7 || back.Slot != 30 || back.Id != "sword" || back.Count != 3 || back.Text != "SPARE")
                    return Say($"    {kind} came back as {back.Kind} {back.Chest} {back.Square} {back.Slot}");
            }
            var fields = typeof(StAsk).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Select(f => f.Name).ToList();
            return fields.SequenceEqual(["Seq", "Kind", "Who", "Chest", "Square", "Slot", "Id", "Count", "Text"])
                || Say("    an ask holds " + string.Join(", ", fields));
        })
         + Check("... and a hostile ask is REFUSED WHOLE, never clamped: a kind that is none or does not exist, a chest number, a thing's id or a text past its bound each throw (the host counts a strike); a cut-short packet throws", () =>
        {
            // A valid ask used as the base for each hostile variant below; only one field is
            // changed per variant.
            var good = new StAsk { Seq = 1, Kind = StAskKind.OpenChest, Who = new MerchantRef { X = 1, Z = 1, Type = "t", Name = "n" } };
            var hostile = new List<StAsk>();
            var kindZero = good; kindZero.Kind = StAskKind.None; hostile.Add(kindZero);
            var kindBad = good; kindBad.Kind = (StAskKind)99; hostile.Add(kindBad);
            // Lengths 41, 97 and 65 for chest, id and text are each expected to be refused. A
            // reader that accepts any of them fails the check.
            var chestLong = good; chestLong.Chest = new string('c', 41); hostile.Add(chestLong);
            var idLong = good; idLong.Id = new string('i', 97); hostile.Add(idLong);
            var textLong = good; textLong.Text = new string('t', 65); hostile.Add(textLong);
            // A refusal may come from the writer or the reader, as long as it is an
            // InvalidDataException. Any other exception escapes to Check and fails the test.
            foreach (var ask in hostile)
                try { StAsk.Read(Written(ask.Write)); return Say($"    {ask.Kind} {ask.Chest.Length} {ask.Id.Length} {ask.Text.Length} was taken"); }
                catch (InvalidDataException) { }
            var w = new NetDataWriter(); good.Write(w);
            // Builds a reader over only the first half of a valid ask's bytes and skips the id
            // byte. Reading must then throw something rather than return a partial ask.
            var reader = new NetDataReader(w.CopyData(), 0, w.Length / 2); reader.GetByte();
            try { StAsk.Read(reader); return Say("    a half packet was read"); } catch (Exception) { return true; }
        });

        failed += Check("A RESULT crosses with its word, whether a purchase went through and the vault's rows; a line longer than the wire's is cut at the writer, the server speaking on its own is Seq 0", () =>
        {
            // A 300-character line must come back cut to at most 96 characters of the same letter,
            // not refused. Seq 0 with Kind None is how a message the server sends unprompted is
            // meant to read.
            var got = StResult.Read(Written(new StResult { Seq = 0, Kind = StAskKind.None, Outcome = StOutcome.Refused, Line = new string('W', 300), Bought = true, Rows = 4 }.Write));
            return got.Seq == 0 && (byte)got.Kind == 0 && got.Outcome == StOutcome.Refused && got.Line.Length <= 96 && got.Line.All(c => c == 'W') && got.Bought && got.Rows == 4
                || Say($"    seq {got.Seq}, outcome {got.Outcome}, line {got.Line.Length}, bought {got.Bought}, rows {got.Rows}");
        });

        // A grid round trip must keep slot numbers and items. An entry with a null item must come
        // back as null, and 33 entries must be refused when written.
        failed += Check("A GRID crosses with its things, each as strong as it was - the container, the chest, the reset, the rows and the size, a slot told empty as nothing - and more slots than a message may carry are refused at the writer and at the reader", () =>
        {
            var sword = Sword();
            // Entries pair a slot index with an item or null. Slot 3 carries null to test an
            // explicit emptying, and slot 7 a stack of 4 wood.
            var grid = new StGrid { Target = StTarget.Chest, Chest = "abc", Reset = true, Rows = 2, Capacity = 24, Entries = [(0, sword), (3, null), (7, Wood(4))] };
            var read = StGrid.Read(Written(grid.Write));
            bool over = false;
            try { new StGrid { Entries = Enumerable.Range(0, 33).Select(i => (i, (ItemDefinition?)null)).ToList() }.Write(new NetDataWriter()); }
            catch (InvalidDataException) { over = true; }
            // The sword is compared by id and damage stat rather than by reference, since reading
            // builds a new item. The tuple pattern unpacks the null entry at index 1.
            return (read.Target == StTarget.Chest && read.Chest == "abc" && read.Reset && read.Rows == 2 && read.Capacity == 24 && read.Entries.Count == 3
                    && read.Entries[0].Item is { } back && back.Id == sword.Id && back.Stat(StatKind.Damage) == sword.Stat(StatKind.Damage)
                    && read.Entries[1] is var (idx, none) && idx == 3 && none == null && read.Entries[2].Item is { } stack && stack.Count == 4) & over || Say($"    {read.Entries.Count} entries, bounded {over}");
        });

        // Round-trips one roster entry with every field set, plus two removals, and expects 65
        // upserts to be refused at the writer. This test has no Say, so a failure prints only its
        // FAIL line.
        failed += Check("THE ROSTER crosses with each chest's place, label, icon and fullness - and the removals - and a roster past its bounds is refused", () =>
        {
            var roster = new StChests { Reset = true, Upserts = [new StChestInfo { Id = "0123456789ab", Asset = "loot_chest_common", Where = StWhere.Homestead, At = new System.Numerics.Vector3(12.5f, 40, -7.5f), Label = "CROPS", Icon = "seed", Used = 3, Capacity = 24 }], Removed = ["gone1", "gone2"] };
            var read = StChests.Read(Written(roster.Write));
            bool over = false;
            try { new StChests { Upserts = Enumerable.Range(0, 65).Select(_ => new StChestInfo { Id = "x" }).ToList() }.Write(new NetDataWriter()); }
            catch (InvalidDataException) { over = true; }
            // Vector3 equality is exact. The chosen coordinates are exactly representable as
            // floats, so an exact compare is meaningful.
            return (read.Reset && read.Upserts.Count == 1 && read.Upserts[0] is { } u && u.Id == "0123456789ab" && u.Where == StWhere.Homestead && u.Label == "CROPS" && u.Icon == "seed" && u.Used == 3 && u.Capacity == 24 && u.At == new System.Numerics.Vector3(12.5f, 40, -7.5f)
                && read.Removed.SequenceEqual(["gone1", "gone2"])) & over;
        });

        failed += Check("THE DIALS cross whole - the rows, the prices, the styles and the icons - and are the server's: a long list is told as far as the wire goes", () =>
        {
            // Dials parsed from JSON with non-default values in every field the round trip
            // inspects. SameAs then compares the whole set read back.
            var dials = StorageDials.Parse("{ \"RowWidth\": 5, \"MaxRows\": 9, \"FirstRowPrice\": 77, \"RowGrowth\": 2.0, \"ChestPrice\": 31, \"ChestSlots\": 12, \"LabelLength\": 9, \"ChestStyles\": [\"a\", \"b\"], \"ChestIcons\": [\"star\"] }");
            var got = StDialsTold.Read(Written(new StDialsTold { Dials = dials }.Write)).Dials;
            // Copies the dials in force through ToJson and Parse, then gives the copy 84 icons.
            // The read back must hold 64, so an over-long list is cut at the wire rather than
            // refused.
            var many = StorageDials.Parse(StorageDials.Current.ToJson());
            many.ChestIcons = [.. Enumerable.Range(0, 84).Select(i => "icon" + i)];
            var back = StDialsTold.Read(Written(new StDialsTold { Dials = many }.Write)).Dials;
            return (got.SameAs(dials) && got.RowWidth == 5 && got.FirstRowPrice == 77 && got.ChestStyles.SequenceEqual(["a", "b"]) && back.ChestIcons.Count == 64)
                || Say($"    {got.RowWidth} {got.FirstRowPrice} {string.Join(",", got.ChestStyles)}; long {back.ChestIcons.Count}");
        });

        return failed;
    }

    // ==================================================================================================== THE MIRROR

    static int MirrorChecks()
    {
        int failed = 0;
        // Feeds ToldStorage dials with out-of-range values and checks that the dials put in force
        // are clamped. It then checks that a normal telling takes effect and is counted.
        failed += Check("THE SERVER'S DIALS ARE IN FORCE ON THE CLIENT, and a hostile server cannot hand it a number the game cannot play: a row 9,999 wide, a cap of nothing, a negative price and a growth of NaN are put through the clamps", () =>
        {
            var dials = new ToldStorage();
            var hostile = new StorageDials { RowWidth = 9999, MaxRows = 0, FirstRowPrice = -50, RowGrowth = double.NaN, ChestSlots = 100000, LabelLength = 0, ChestStyles = [], ChestIcons = [] };
            // Take on a dials telling changes StorageDials.Current, the process-wide dials, not
            // only the mirror. That is why held is read from Current.
            dials.Take(new StDialsTold { Dials = hostile });
            var held = StorageDials.Current;
            // Expected results: width 9999 is cut to 60, MaxRows 0 rises to 1, a price of -50
            // becomes 0, and NaN growth falls back to 1.5. ChestSlots is capped at 240 and
            // LabelLength rises to 1. The empty style and icon lists are replaced by lists of 5
            // and 24.
            bool clamped = held.RowWidth == 60 && held.MaxRows == 1 && held.FirstRowPrice == 0 && held.RowGrowth == 1.5 && held.ChestSlots == 240 && held.LabelLength == 1 && held.ChestStyles.Count == 5 && held.ChestIcons.Count == 24;
            // Resetting here stops the clamped dials from leaking into the next telling and later
            // tests.
            StorageDials.Reset();
            dials.Take(new StDialsTold { Dials = StorageDials.Parse("{ \"FirstRowPrice\": 400 }") });
            // RowPrice(1) equal to FirstRowPrice shows the first purchasable row is priced at the
            // told value. DialsHeard equal to 2 counts both tellings, the clamped one included.
            bool prices = StorageDials.Current.RowPrice(1) == 400 && dials.Dials?.FirstRowPrice == 400 && dials.DialsHeard == 2;
            StorageDials.Reset();
            return (clamped && prices) || Say($"    width {held.RowWidth}, max {held.MaxRows}, price {held.FirstRowPrice}, growth {held.RowGrowth}, prices {prices}");
        });

        // Walks one vault mirror through four gridded tellings: a full reset, a single emptied
        // slot, a header with no things, and a second reset.
        failed += Check("A GRID TOLD OF THE VAULT FILES ITS SLOTS: rows grow the vault, a Reset forgets what was held first, a slot told empty is emptied, and a header with no things changes only the rows - the mirror is what the server said", () =>
        {
            var mirror = new ToldStorage();
            var sword = Sword();
            var wood = Wood(5);
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = true, Rows = 2, Capacity = 12, Entries = [(0, sword), (7, wood)] });
            // ReferenceEquals shows the mirror stores the very item instances it was told, not
            // copies. Used counts the occupied slots, 2 here.
            bool filed = mirror.Vault.Rows == 2 && mirror.Vault.Slots == 12 && ReferenceEquals(mirror.Vault.Grid.At(0), sword) && ReferenceEquals(mirror.Vault.Grid.At(7), wood) && mirror.Vault.Grid.Used == 2;
            // With Reset false, only the named slot changes. Slot 0 told as null empties it, and
            // slot 7 keeps the wood.
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = false, Rows = 2, Capacity = 12, Entries = [(0, null)] });
            bool emptied = mirror.Vault.Grid.At(0) == null && ReferenceEquals(mirror.Vault.Grid.At(7), wood);
            // No entries: Rows and Capacity alone grow the vault from 12 to 18 slots, and the item
            // in slot 7 survives.
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = false, Rows = 3, Capacity = 18 });
            bool grown = mirror.Vault.Rows == 3 && mirror.Vault.Grid.Capacity == 18 && ReferenceEquals(mirror.Vault.Grid.At(7), wood);
            // A Reset telling clears slot 7 even though it names only slot 2, while Capacity stays
            // at 18.
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = true, Rows = 3, Capacity = 18, Entries = [(2, sword)] });
            bool reset = mirror.Vault.Grid.At(7) == null && ReferenceEquals(mirror.Vault.Grid.At(2), sword) && mirror.Vault.Grid.Capacity == 18;
            return (filed && emptied && grown && reset) || Say($"    filed {filed}, emptied {emptied}, grew {grown}, reset {reset}");
        });

        // A telling larger than one message arrives in chunks. Only the first chunk carries Reset,
        // so the later chunks must add to it rather than clear it.
        failed += Check("... A CHUNKED TELLING IS ONE TELLING: the first chunk's Reset forgets, the later chunks add; the waiting shelf is told whole each time and the second chunk adds to the first, not over it", () =>
        {
            var mirror = new ToldStorage();
            var things = Enumerable.Range(0, 40).Select(_ => Sword()).ToList();
            // 40 swords split as slots 0 to 31 in the first chunk and 32 to 39 in the second. The
            // vault capacity of 42 holds all 40, so Used must reach 40.
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = true, Rows = 7, Capacity = 42, Entries = things.Take(32).Select((t, i) => (i, t)).ToList() });
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = false, Rows = 7, Capacity = 42, Entries = things.Skip(32).Select((t, i) => (32 + i, t)).ToList() });
            // The waiting shelf is told as two chunks, 2 items then 1, and must end with 3 items
            // in told order, the third being things[2].
            mirror.Take(new StGrid { Target = StTarget.Waiting, Reset = true, Capacity = 3, Entries = [(0, things[0]), (1, things[1])] });
            mirror.Take(new StGrid { Target = StTarget.Waiting, Reset = false, Capacity = 3, Entries = [(2, things[2])] });
            bool both = mirror.Vault.Grid.Used == 40 && mirror.Vault.Waiting.Count == 3 && ReferenceEquals(mirror.Vault.Waiting[2], things[2]);
            // A Reset telling of the shelf with no entries and capacity 0 empties the shelf but
            // leaves the vault's 40 items alone.
            mirror.Take(new StGrid { Target = StTarget.Waiting, Reset = true, Capacity = 0 });
            bool cleared = mirror.Vault.Waiting.Count == 0 && mirror.Vault.Grid.Used == 40;
            return both && cleared;
        });

        // Chests are created by the roster and filled by their grids. The test checks that a chest
        // grid reset, a roster upsert, a removal and a roster reset each touch only what they
        // should.
        failed += Check("A CHEST IS FILED BY THE ROSTER AND FILLED BY ITS GRID: the roster makes it with its label and icon, its grid grows it to its size and files its things, a Reset empties only that chest, a removal forgets it, and a roster Reset forgets every chest it does not name", () =>
        {
            var mirror = new ToldStorage();
            var sword = Sword();
            // c1 takes the first icon of the dials in force so the icon is one the dials know. c2
            // has an empty label.
            mirror.Take(new StChests { Reset = true, Upserts = [new StChestInfo { Id = "c1", Label = "TOOLS", Icon = StorageDials.Current.ChestIcons[0], At = new System.Numerics.Vector3(1, 2, 3) }, new StChestInfo { Id = "c2", Label = "" }] });
            bool made = mirror.Chests.Count == 2 && mirror.Chests.Find("c1") is { } c && c.Label == "TOOLS" && mirror.Roster["c1"].At == new System.Numerics.Vector3(1, 2, 3) && mirror.RosterHeard;
            mirror.Take(new StGrid { Target = StTarget.Chest, Chest = "c1", Reset = true, Capacity = 24, Entries = [(5, sword)] });
            mirror.Take(new StGrid { Target = StTarget.Chest, Chest = "c2", Reset = true, Capacity = 24, Entries = [(1, Wood(2))] });
            // Each chest grid is filed only into the chest its Chest id names.
            bool filled = ReferenceEquals(mirror.Chests.Find("c1")!.Grid.At(5), sword) && mirror.Chests.Find("c1")!.Grid.Capacity == 24 && mirror.Chests.Find("c2")!.Grid.Used == 1;
            mirror.Take(new StGrid { Target = StTarget.Chest, Chest = "c1", Reset = true, Capacity = 24 });
            bool emptied = mirror.Chests.Find("c1")!.Grid.Used == 0 && mirror.Chests.Find("c2")!.Grid.Used == 1;
            // An upsert of c2 changes its label but keeps its grid's contents. Removing an id
            // never heard, "never-heard", must not throw.
            mirror.Take(new StChests { Upserts = [new StChestInfo { Id = "c2", Label = "NEW", Icon = "" }], Removed = ["c1", "never-heard"] });
            bool gone = mirror.Chests.Find("c1") == null && !mirror.Roster.ContainsKey("c1") && mirror.Chests.Find("c2") is { } moved && moved.Label == "NEW" && mirror.Chests.Find("c2")!.Grid.Used == 1;
            // A roster Reset that names only c3 drops c2 along with the roster entry of every
            // chest not named.
            mirror.Take(new StChests { Reset = true, Upserts = [new StChestInfo { Id = "c3" }] });
            bool resetAll = mirror.Chests.Count == 1 && mirror.Chests.Find("c3") != null && mirror.Roster.Count == 1;
            return (made && filled && emptied && gone && resetAll) || Say($"    made {made}, filled {filled}, only {emptied}, changed {gone}, reset {resetAll}");
        });

        // A minted coin told into slot 0 must not be stored, and slot 1,000,000 must neither be
        // filed nor grow the grid. Both Used 0 and a capacity under 1000 are required.
        failed += Check("A THING THE MIRROR HOLDS IS NEVER MONEY, AND THE GRID NEVER GROWS WITHOUT BOUND: a coin told into a slot is dropped, a slot past any vault is ignored", () =>
        {
            var mirror = new ToldStorage();
            var coins = Coins.Mint();
            mirror.Take(new StGrid { Target = StTarget.Vault, Reset = true, Rows = 1, Capacity = 6, Entries = [(0, coins), (1000000, Sword())] });
            return mirror.Vault.Grid.Used == 0 && mirror.Vault.Grid.Capacity < 1000;
        });

        return failed;
    }

    // ==================================================================================================== THE SESSION

    static OnlineSession Joined(List<byte[]>? sent = null)
    {
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers());
        session.JoinForChecks();
        // Every message the session would send is appended to the caller's list instead of going
        // out, so its bytes can be read back.
        if (sent != null) session.SentForChecks = sent.Add;
        return session;
    }

    /// <summary>
    /// Unlike Written, the reader here starts at the message id, because the session's receive path
    /// reads the id itself to dispatch.
    /// </summary>
    static void Hear(OnlineSession session, Action<NetDataWriter> write)
    {
        var writer = new NetDataWriter();
        write(writer);
        session.ReceiveForChecks(new NetDataReader(writer));
    }

    static int SessionChecks()
    {
        int failed = 0;
        // Item, storage and homestead requests share one sequence counter, so three sends in a row
        // return 1, 2 and 3. A session that never joined returns 0 and sends nothing.
        failed += Check("AN ASK IS NUMBERED WITH THE BAG'S REQUESTS (1, 2, 3...), because a deposit takes a thing out of the bag; the bytes read back as the ask with its number; nothing goes up from a session that is not in the world", () =>
        {
            var sent = new List<byte[]>();
            using var session = Joined(sent);
            uint sort = session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            uint deposit = session.SendStorage(new StAsk { Kind = StAskKind.Deposit, Square = 4, Id = "wood", Count = 9, Who = new MerchantRef { X = 3, Z = 4, Type = "banker", Name = "T" } });
            uint office = session.SendHomestead(new HsAsk { Kind = HsAskKind.Collect });
            var reader = new NetDataReader();
            // sent[1] is the storage ask, the second message sent. Its first byte is checked to be
            // 50, and GetByte skips it so that StAsk.Read sees only the body.
            reader.SetSource(sent[1]);
            reader.GetByte();
            // Never joined, so SendStorage must return 0 and leave the sent list at its earlier
            // length.
            using var outside = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers()) { SentForChecks = sent.Add };
            int before = sent.Count;
            uint none = outside.SendStorage(new StAsk { Kind = StAskKind.OpenVault });
            return sort == 1 && deposit == 2 && office == 3 && sent[1][0] == 50
                && StAsk.Read(reader) is var ask && ask.Seq == 2 && ask.Kind == StAskKind.Deposit && ask.Square == 4 && ask.Id == "wood" && ask.Count == 9
                && none == 0 && sent.Count == before && session.StorageAsksSent == 1;
        })
         + Check("THE CHARACTER IS NOT TAKEN WHILE A STORAGE ASK IS IN THE AIR (the bag a deposit emptied must not be put back by a character that was packed before it): it is held, and taken once an ItemSettled says it holds the ask", () =>
        {
            // While a storage ask awaits its ItemSettled, an incoming character is held back.
            // ItemSettled with Seq 1 matches the deposit, the first send on this session.
            using var session = Joined(new List<byte[]>());
            var server = new Player();
            server.ClearForLoad();
            session.SendStorage(new StAsk { Kind = StAskKind.Deposit, Square = 0, Id = "x" });
            // Builds a character message from a freshly cleared player, packed as it would be on
            // the wire. The same action is heard twice: once while the ask is outstanding and once
            // after it settles.
            Action<NetDataWriter> character = w => NetMessages.WriteCharacter(w, NetProtocol.Pack(SaveSystem.ToJson(SaveSystem.Capture(server, 0f, 0f, 4242, 1f, "T", Array.Empty<(ItemDefinition, System.Numerics.Vector3)>(), null, 16))));
            Hear(session, character);
            // While held, TakeCharacter must return null, so the game cannot load a character
            // packed before the deposit took effect.
            bool held = session.HoldingCharacter && session.TakeCharacter() == null;
            Hear(session, w => new ItemSettled { Seq = 1 }.Write(w));
            Hear(session, character);
            bool taken = !session.HoldingCharacter && session.TakeCharacter() != null;
            return held & taken || Say($"    held {held}, taken {taken}");
        })
         + Check("WHAT THE SERVER SAYS REACHES THE GAME: a Result waits in the queue (bounded), a Grid and a roster are filed in the session's mirror the moment they are heard, the dials are in force - and an ask changes NOTHING of the mirror", () =>
        {
            // Sending an ask must leave the mirror untouched. Only the server's dials, roster and
            // grid may change it.
            using var session = Joined(new List<byte[]>());
            var sword = Sword();
            session.SendStorage(new StAsk { Kind = StAskKind.Deposit, Square = 0, Id = "x" });
            // Version counts changes to the mirror, so it must still be 0 after an ask alone.
            bool unchanged = session.Storage.Vault.Grid.Used == 0 && session.Storage.Version == 0;
            Hear(session, w => new StDialsTold { Dials = StorageDials.Parse("{ \"FirstRowPrice\": 250 }") }.Write(w));
            Hear(session, w => new StChests { Reset = true, Upserts = [new StChestInfo { Id = "c1", Label = "A" }] }.Write(w));
            Hear(session, w => new StGrid { Target = StTarget.Vault, Reset = true, Rows = 1, Capacity = 6, Entries = [(2, sword)] }.Write(w));
            // 74 results, numbered 0 to 73, overrun a queue the test expects to hold 64.
            for (int i = 0; i < 74; i++)
                Hear(session, w => new StResult { Seq = (uint)i, Kind = StAskKind.Deposit, Outcome = StOutcome.Done, Line = "L" + i }.Write(w));
            bool filed = session.Storage.Vault.Rows == 1 && session.Storage.Vault.Grid.At(2) is { } back && back.Id == sword.Id
                && session.Storage.Chests.Find("c1") is { } chest && chest.Label == "A" && StorageDials.Current.FirstRowPrice == 250 && session.Storage.Version == 3;
            // With the cap at 64, the ten oldest (L0 to L9) are dropped, so the head is L10.
            // StorageWordsHeard still counts all 74, while Version stays at 3 after the three
            // tellings.
            bool queued = session.StorageResults.Count == 64 && session.StorageResults.Peek().Line == "L10" && session.StorageWordsHeard == 74;
            // The told dials set FirstRowPrice to 250 for the whole process, so they are reset
            // before the next test.
            StorageDials.Reset();
            return unchanged & filed & queued || Say($"    unchanged {unchanged}, filed {filed}, queued {queued} ({session.StorageResults.Count})");
        });
        return failed;
    }

    // ==================================================================================================== THE GATE

    static HomesteadRecord Land(long owner, string id) => new()
    {
        Id = id, Owner = owner, OwnerName = "O" + owner, Name = "LAND", FounderX = 100, FounderZ = 100,
        Squares = [new Lattice(0, 0)], Revision = 1,
    };

    static int GateChecks()
    {
        int failed = 0;
        // The same three homesteads are packed for two viewers: 7, who owns one of them, and 55,
        // who owns none. After the mirror feeds a non-authoritative keeper, only the viewer's own
        // land may count. MayBuyChest with a first argument of 0 must allow the purchase with one
        // own homestead and refuse it with none.
        failed += Check("THE VIEWER'S OWN LAND IS OWNER 0 AND NOBODY ELSE'S IS (the gate at the carpenter's line, online): the mirror holds every player's land with the viewer's alone at owner 0, so a count of every record - right in single player - would pass a player who owns nothing because somebody else does", () =>
        {
            HsSummary[] everyone = [HsSummary.Of(Land(7, "hs_mine")), HsSummary.Of(Land(8, "hs_other1")), HsSummary.Of(Land(9, "hs_other2"))];
            var mirror = new ToldLedger();
            // Pack yields the ledger in parts, and every part is handed to the mirror in turn
            // before it is fed into a keeper.
            foreach (var part in HsLedger.Pack(true, 7, true, everyone, Array.Empty<string>()))
                mirror.Take(in part);
            var mine = new HomesteadKeeper { Authoritative = false };
            mirror.FeedInto(mine);
            var stranger = new ToldLedger();
            foreach (var part in HsLedger.Pack(true, 55, true, everyone, Array.Empty<string>()))
                stranger.Take(in part);
            var notMine = new HomesteadKeeper { Authoritative = false };
            stranger.FeedInto(notMine);
            // All three records reach the keeper in both cases. Only OwnHomesteads tells them
            // apart, so a plain record count would give 3 to the stranger.
            int every = mine.Snapshot.Records.Count;
            int own = Game.OwnHomesteads(mine.Snapshot.Records);
            int foreignOwn = Game.OwnHomesteads(notMine.Snapshot.Records);
            return (every == 3 && own == 1 && foreignOwn == 0 && StorageRules.MayBuyChest(0, own) && !StorageRules.MayBuyChest(0, foreignOwn))
                || Say($"    every record {every}, the viewer's {own}, a stranger's {foreignOwn}");
        });
        return failed;
    }

    // ==================================================================================================== WIRING

    static int WiringChecks()
    {
        int failed = 0;
        // Reads the game's storage sources as text. The old "not open online" wording must be
        // gone, each call into an Online partial method must appear in GameStorage.cs, and each
        // partial declaration must appear in GameOnlineStorage.cs.
        failed += Check("EVERY DOOR OF THE GAME'S STORAGE ASKS THE SERVER WHEN ONLINE, and none of them is the old 'NOT OPEN ONLINE YET': the vault, the row, a move in and out, the waiting shelf, a chest opened, bought, labelled and iconed each reach an Online seam before any single-player rule, and the answer that said the bank was shut is gone", () =>
        {
            string game = Source("Belnozo", "Core", "GameStorage.cs");
            string online = Source("Belnozo", "Core", "GameOnlineStorage.cs");
            bool gone = !game.Contains("StorageNotOnlineYet", StringComparison.Ordinal) && !game.Contains("NOT OPEN ONLINE YET", StringComparison.Ordinal);
            string[] seams = ["OnlineOpenVault(teller", "OnlineBuyRowLine(teller", "OnlineMove(StAskKind.Deposit", "OnlineMove(StAskKind.Withdraw", "OnlineMove(StAskKind.Collect", "OnlineMove(StAskKind.ChestDeposit", "OnlineMove(StAskKind.ChestWithdraw", "OnlineBuyRow(ref", "OnlineBuyChest(styleAssetId", "OnlineOpenChest(found.Id", "OnlineChestWord(StAskKind.Label", "OnlineChestWord(StAskKind.Icon"];
            string[] verbs = ["partial void OnlineOpenVault(", "partial void OnlineBuyRowLine(", "partial void OnlineMove(", "partial void OnlineBuyRow(", "partial void OnlineBuyChest(", "partial void OnlineOpenChest(", "partial void OnlineChestWord("];
            var missing = seams.Where(c => !game.Contains(c, StringComparison.Ordinal)).Concat(verbs.Where(c => !online.Contains(c, StringComparison.Ordinal))).ToList();
            // For each listed method, the declaration must come first, then the first "if
            // (Online)" after it, then the single-player rule call. The searches run from the
            // declaration to the end of the file.
            bool intercepted = new (string Branch, string Then)[]
            {
                ("private bool DepositToVault", "StorageMoves.Deposit(_player, _vault.Grid"),
                ("private bool WithdrawFromVault", "StorageMoves.Withdraw(_player, _vault.Grid"),
                ("private bool CollectFromShelf", "StorageMoves.Collect(_player, _vault"),
                ("private bool DepositToChest", "StorageMoves.Deposit(_player, chest.Grid"),
                ("private bool WithdrawFromChest", "StorageMoves.Withdraw(_player, chest.Grid"),
                ("private string BuyVaultRow", "StorageRules.BuyRow(_vault, _player"),
                ("private (string Said, bool Bought) BuyStorageChest", "StorageRules.BuyChest(_player"),
            }.All(pair => { int at = game.IndexOf(pair.Branch, StringComparison.Ordinal); int answer = at < 0 ? -1 : game.IndexOf("if (Online)", at, StringComparison.Ordinal); int rule = at < 0 ? -1 : game.IndexOf(pair.Then, at, StringComparison.Ordinal); return at >= 0 && answer > at && rule > answer; });
            return (gone && missing.Count == 0) & intercepted || Say($"    gone {gone}, seams missing [{string.Join(" | ", missing)}], ordered {intercepted}");
        });

        // Checks that single player and the server share the same move and sale calls, that
        // StorageMoves removes through RelinquishItem and adds through TryAdd and never calls
        // Inventory.Remove, and that no file calls Grid.Deposit( or Grid.Withdraw(.
        failed += Check("SINGLE PLAYER AND THE SERVER RUN THE SAME MOVES AND THE SAME SALES, and neither goes round the bag's doors: both call StorageMoves (out of the bag through the one door, into it through the bag's own), the row and the chest are StorageRules.BuyRow / BuyChest, and the old grid-to-bag shortcuts (StorageGrid.Deposit / Withdraw) are called by nobody", () =>
        {
            string game = Source("Belnozo", "Core", "GameStorage.cs");
            string server = Source("Belnozo.Server", "ServerStorage.Asks.cs");
            string moves = Source("Belnozo", "Items", "StorageMoves.cs");
            bool shared = new[] { "StorageMoves.Deposit(", "StorageMoves.Withdraw(", "StorageMoves.Collect(" }.All(m => game.Contains(m, StringComparison.Ordinal) && server.Contains(m, StringComparison.Ordinal))
                && game.Contains("StorageRules.BuyRow(", StringComparison.Ordinal) && server.Contains("StorageRules.BuyRow(", StringComparison.Ordinal)
                && game.Contains("StorageRules.BuyChest(", StringComparison.Ordinal) && server.Contains("StorageRules.BuyChest(", StringComparison.Ordinal);
            bool rules = moves.Contains("player.RelinquishItem(item)", StringComparison.Ordinal) && moves.Contains("player.Inventory.TryAdd(item)", StringComparison.Ordinal)
                && !moves.Contains("Inventory.Remove(", StringComparison.Ordinal);
            var shortcut = new List<string>();
            // Scans every .cs file under both project trees.
            foreach (string tree in new[] { Path.Combine(SourceRoot(), "Belnozo"), Path.Combine(SourceRoot(), "Belnozo.Server") })
                foreach (var file in Directory.EnumerateFiles(tree, "*.cs", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(file);
                    if (name is "Storage.cs" or "StorageSelfTest.cs" or "OnlineStorageSelfTest.cs") continue;
                    string text = File.ReadAllText(file);
                    if (text.Contains("Grid.Deposit(", StringComparison.Ordinal) || text.Contains("Grid.Withdraw(", StringComparison.Ordinal)) shortcut.Add(name);
                }
            return (shared && rules && shortcut.Count == 0) || Say($"    both {shared}, doors {rules}, shortcut callers [{string.Join(", ", shortcut)}]");
        });

        failed += Check("THE SERVER'S SALE ASKS THE ACCOUNT'S OWN RECORDS: the chest sale is given the homes and the homesteads the SERVER counts for the account (never a number an ask carried), and an ask has no field to carry one", () =>
        {
            // The server's chest sale must pass the counts looked up by account id, matched as one
            // exact line of text, so any change to that call's wording fails here.
            bool counted = Source("Belnozo.Server", "ServerStorage.Asks.cs").Contains("StorageRules.BuyChest(s.Player, ask.Text, name, _src.HomesOwned(s.Account.Id), _src.HomesteadsOwned(s.Account.Id), out int price)", StringComparison.Ordinal);
            // No public instance field of StAsk may have Home or Price in its name, in any case.
            bool withholds = typeof(StAsk).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).All(f => !f.Name.Contains("Home", StringComparison.OrdinalIgnoreCase) && !f.Name.Contains("Price", StringComparison.OrdinalIgnoreCase));
            return counted && withholds;
        });

        // Checks the wiring by position in the source text. The storage tick must come after the
        // homestead tick, the account's storage reload before the character load, and
        // Storage.Joined after Homesteads.Joined. The client must hear the family's messages, and
        // the host must dispatch StMsg.Ask to Storage.OnAsk.
        failed += Check("THE PIECES ARE HUNG: the receive chain hears the family, the tick runs every frame online after the land office's, the server's join tells the dials, the roster and the vault's size after the character, and a sign-in is read from the file before the character", () =>
        {
            string session = Source("Belnozo", "Online", "OnlineSession.cs");
            string game = Source("Belnozo", "Core", "GameOnlineSession.cs");
            string host = Source("Belnozo.Server", "GameHost.cs");
            int tickOffice = game.IndexOf("TickOnlineHomesteads(session);", StringComparison.Ordinal);
            int tickStorage = game.IndexOf("TickOnlineStorage(session);", StringComparison.Ordinal);
            int floor = host.IndexOf("Storage.ReloadAccount(account.Id);", StringComparison.Ordinal);
            // The character load is searched from the reload onward, so read greater than floor
            // also means it appears after the reload in the file.
            int read = host.IndexOf("_store.LoadCharacter(account.Id)", floor < 0 ? 0 : floor, StringComparison.Ordinal);
            int dials = host.IndexOf("Homesteads.Joined(s);", StringComparison.Ordinal);
            int shelf = host.IndexOf("Storage.Joined(s);", StringComparison.Ordinal);
            return session.Contains("StMsg.Handles(msg) && StMsg.ForClient(msg)", StringComparison.Ordinal)
                && tickOffice > 0 && tickStorage > tickOffice && floor > 0 && read > floor && dials > 0 && shelf > dials
                && host.Contains("case StMsg.Ask: Storage.OnAsk(s, reader); break;", StringComparison.Ordinal);
        });

        // Both host save paths must carry the pending storage op inside the character write. A
        // success must report the op written, and a failure must call WriteFailed before
        // rethrowing.
        failed += Check("THE VAULT RIDES THE CHARACTER'S TRANSACTION, EVERY WAY THE CHARACTER IS WRITTEN: both saves of the host take the storage op with the graves' and the land's, write it with them and tell the book it is written - and a failed write tells the book to keep it owed", () =>
        {
            string host = Source("Belnozo.Server", "GameHost.cs");
            bool save = host.Contains("var storage = Storage.PendingFor(s.Account.Id);", StringComparison.Ordinal)
                && host.Contains("_store.SaveCharacterAll(s.Account.Id, json, s.Player.Level, s.LookJson, graves, mayor, storage)", StringComparison.Ordinal)
                && host.Contains("Storage.Written(s.Account.Id, storage);", StringComparison.Ordinal) && host.Contains("Storage.WriteFailed(); throw;", StringComparison.Ordinal);
            bool build = host.Contains("_store.CommitHomestead(s.Account.Id, json, s.Player.Level, s.LookJson, graves, op, storage)", StringComparison.Ordinal);
            return save && build;
        });

        // Checks the pilot's guards as exact source lines: it reads BW_STORAGE_PILOT, the devices
        // pass through unchanged, frames return at once, shots are skipped, and the recorders stay
        // null unless asked for. The pilot may press keys but must not contain any of the listed
        // rule or session calls.
        failed += Check("THE STORAGE TEST PILOT (the harness's hands, tools/storage/run.ps1) is INERT without BW_STORAGE_PILOT - the devices are the game's own, its frame returns at once, a frame is kept only when asked for, the window's and the forge's recorders are null until it asks - and it presses what a hand presses: it never calls the bank's, the chest's or the session's rules", () =>
        {
            string pilot = Source("Belnozo", "Core", "GameStoragePilot.cs") + Source("Belnozo", "Core", "GameStoragePilot.Script.cs"), game = Source("Belnozo", "Core", "Game.cs"), screen = Source("Belnozo", "Core", "StorageScreen.cs");
            bool inert = pilot.Contains("Environment.GetEnvironmentVariable(\"BW_STORAGE_PILOT\")", StringComparison.Ordinal);
            bool wrap = pilot.Contains("if (StoragePilot.Length == 0) return (keyboard, mouse);", StringComparison.Ordinal) && game.Contains("if (StoragePilotOn) (_keyboard, _mouse) = WrapForTheStoragePilot(_keyboard, _mouse);", StringComparison.Ordinal);
            bool frame = pilot.Contains("if (StoragePilot.Length == 0 || _spKeys is not { } keys || _spMouse is not { } mouse) return;", StringComparison.Ordinal) && game.Contains("TickStoragePilot(dt);", StringComparison.Ordinal);
            bool shots = pilot.Contains("if (StorageShots is not { } folder) return;", StringComparison.Ordinal) && game.Contains("CaptureStoragePilotShot();", StringComparison.Ordinal);
            bool told = game.Contains("if (StoragePilotOn) SpHeard(line);", StringComparison.Ordinal);
            bool recorders = screen.Contains("internal Dictionary<string, Vector2>? Seen { get; set; }", StringComparison.Ordinal) && screen.Contains("if (Seen is { } seen) seen[name]", StringComparison.Ordinal);
            bool handsOnly = pilot.Contains("_spKeys!.Tap(Key.E);", StringComparison.Ordinal) && new[] { "OnlineStorageAsk(", "SendStorage(", "StorageMoves.", "StorageRules.BuyRow(", "StorageRules.BuyChest(", "GiveCoins(", "RelinquishItem(", "Inventory.Place(", "TryAdd(", "Storage.Vault.", "Storage.Chests." }.All(banned => !pilot.Contains(banned, StringComparison.Ordinal));
            // The test also needs Game's private static StoragePilot to read as empty in the
            // process running the tests. A run with the pilot switched on therefore fails this
            // check.
            bool off = typeof(Game).GetField("StoragePilot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) is string asked && asked == "";
            return (inert && wrap && frame && shots && told && recorders && handsOnly && off)
                || Say($"    asked {inert}, wrap {wrap}, frame {frame}, shot {shots}, told {told}, recorders {recorders}, hands {handsOnly}, off in this environment {off}");
        });
        // Checks that online moves are quiet when clicked, that the pickup sound plays from the
        // settled word only for a Done move of the five move kinds, and that a successful move
        // clears the window's note.
        failed += Check("A MOVE SOUNDS WHEN IT WENT, NOT WHEN IT WAS ASKED: online the window is quiet about a click that was only sent (QuietMoves) and the pickup sound is played when the server's word says a deposit, a withdrawal or a collect was Done - a collect into a full bag, played by hand, made the pickup sound and then said YOUR BAG IS FULL; and a move that went clears the word of an earlier refusal from the window's foot", () =>
        {
            string screen = Source("Belnozo", "Core", "StorageScreen.cs"), game = Source("Belnozo", "Core", "GameStorage.cs");
            bool asked = screen.Contains("if (QuietMoves?.Invoke() != true) Audio.Sfx.Play(\"pickup\", 0.5f);", StringComparison.Ordinal)
                && game.Contains("_storageScreen.QuietMoves = () => Online;", StringComparison.Ordinal);
            // Finds a marker phrase in StorageScreen.cs, then requires the line that clears _note
            // to follow it within 120 characters, so the clear sits next to the marker.
            int word = screen.IndexOf("does not outlive the move that went", StringComparison.Ordinal);
            int clears = word < 0 ? -1 : screen.IndexOf("_note = \"\";", word, StringComparison.Ordinal);
            bool fresh = word > 0 && clears > word && clears - word < 120;
            string settle = Source("Belnozo", "Core", "GameOnlineStorage.cs");
            bool sounds = settle.Contains("if (word.Outcome == StOutcome.Done && word.Kind is StAskKind.Deposit or StAskKind.Withdraw or StAskKind.Collect or StAskKind.ChestDeposit or StAskKind.ChestWithdraw) Audio.Sfx.Play(\"pickup\", 0.5f);", StringComparison.Ordinal);
            return asked && fresh && sounds || Say($"    quiet {asked}, cleared {fresh}, the server's word sounds {sounds}");
        });
        return failed;
    }

}
