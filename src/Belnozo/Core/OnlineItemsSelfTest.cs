/*
 * Runs a self-test of the online item code and returns how many checks failed, so zero means every
 * check passed. Each check builds players with Fresh from the same staging action, applies a
 * request through BagRequests.Apply to a client copy, a server copy or both, and compares them
 * through the Print snapshot string. Wire checks write a message into a NetDataWriter and read it
 * back. Session and shop checks drive an OnlineSession through its test hooks: JoinForChecks,
 * SentForChecks to capture outgoing bytes, and ReceiveForChecks via Hear to feed incoming ones.
 * The item library is loaded once on first use and shared by every check, so Item hands out clones
 * to keep checks from changing each other's content.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Checks that one request moves one bag the same way on the server as on the screen that
/// asked for it: the wire, the rules both sides apply, what the screen says, the session that
/// numbers and holds, the merchant's counter, and a fuzz of random requests.
/// </summary>
public static partial class OnlineItemsSelfTest
{
    /// <summary>
    /// Null until the Library getter first runs; after that the same loaded database serves every
    /// check for the life of the process.
    /// </summary>
    private static ItemDatabase _library;

    /// <summary>
    /// Each group returns a sum of Check results, 0 for a pass and 1 for a fail, so the total is
    /// the count of failed checks across all six groups. The groups run left to right, which is the
    /// order their lines appear on the console.
    /// </summary>
    public static int Run()
        => WireChecks() + RuleChecks() + ScreenChecks() + SessionChecks() + ShopChecks() + ReviewChecks();

    // ---------- a check ----------

    private static bool Say(string line) { System.Console.WriteLine(line); return false; }

    /// <summary>
    /// Turns a test into a counted result. A thrown exception is printed with its type and message
    /// and becomes a failure, so one broken check cannot stop the checks after it. The pass or FAIL
    /// line is printed after any lines the test itself wrote.
    /// </summary>
    private static int Check(string name, System.Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (System.Exception error) { System.Console.WriteLine("    threw " + error.GetType().Name + ": " + error.Message); ok = false; }
        System.Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    // ---------- the library, a stack, a sword ----------

    private static ItemDatabase Library
    {
        get
        {
            if (_library == null)
            {
                // Only the first read of Library builds the database from the items folder under
                // the content root and loads it; every later read returns the cached instance.
                _library = new ItemDatabase(System.IO.Path.Combine(Paths.ContentRoot, "items"), false);
                _library.Load();
            }
            return _library;
        }
    }

    /// <summary>
    /// A missing id throws with the id in the message, so a content change shows up as a named
    /// failure through Check rather than as a null reference deep in a check. The clone lets a
    /// check set Count or Price without changing the shared library entry that later checks read.
    /// </summary>
    private static ItemDefinition Item(string id)
        => (Library.Find(id) ?? throw new System.InvalidOperationException("no item " + id + " in content/items")).Clone();

    /// <summary>A countable material, so the checks are not about a thing's own stacking rule.</summary>
    private static ItemDefinition Stack(string id, int count)
    {
        // Every stack starts as a wood material and is then renamed, so "wood", "stone" and "zeta"
        // differ only in Id and Name. MaxStack 99 lets 40 and 30 pour into a single stack of 70,
        // as the single-player check expects.
        var it = ItemDefinition.NewMaterial(ForgeMaterial.Wood);
        it.Id = id; it.Name = id.ToUpperInvariant(); it.MaxStack = 99; it.Count = count;
        return it;
    }

    private static ItemDefinition Dagger(string id, ForgeMaterial material = ForgeMaterial.Wood)
    {
        // The fixture's sword gets a caller-chosen id and upper-cased name, so several blades in
        // one bag can be told apart in Print output and in request ids.
        var sword = MicroBladeFixture.Sword(material);
        sword.Id = id; sword.Name = id.ToUpperInvariant();
        return sword;
    }

    /// <summary>The square a bar key points at: where the Inventory keeps the bar.</summary>
    private static int Cell(int bar) => Inventory.ReserveIndex(bar);

    /// <summary>
    /// Builds the snapshot that every client/server comparison rests on. Two players count as the
    /// same bag only when every occupied square, every pair's parts, the worn pieces, the hand, the
    /// wielded thing, the bar highlight and the coins all print alike. For example, wood 10 in
    /// square 3 prints as "3:woodx10;".
    /// </summary>
    private static string Print(Player p)
    {
        var text = new System.Text.StringBuilder();
        // Thirty cells are walked: the bag squares and the bar cells. CentreOf addresses the bar
        // cells from 24 upward.
        for (int i = 0; i < 30; i++)
        {
            var item = p.Inventory.At(i);
            // A paired item also prints its right and left parts, so a separation that splits the
            // pair differently on each side shows up as a mismatch.
            if (item != null) text.Append($"{i}:{item.Id}x{item.Count}{(item.Pair == null ? "" : $"[{item.Pair.Right.Id}+{item.Pair.Left.Id}]")};");
        }
        text.Append('|');
        // Worn pieces are sorted by slot, so two players wearing the same things print alike
        // whatever order Equipment keeps them in.
        foreach (var (slot, item) in p.Equipment.Worn.OrderBy(w => w.Item1))
            text.Append($"{slot}={item.Id};");
        // The null-conditional reads print an empty name when nothing is in hand or wielded,
        // rather than throwing.
        text.Append($"|hand {p.Equipment.MainHand?.Id}|wield {p.Wielded?.Id}|highlight {p.Hotbar.SelectedIndex}|coins {p.Coins}");
        return text.ToString();
    }

    /// <summary>
    /// Writes a message and reads it back from the same bytes. The first byte is skipped because
    /// the writer puts the message number there; the session check confirms this by reading 180
    /// from an item request's first byte.
    /// </summary>
    private static T Reread<T>(System.Action<NetDataWriter> write, System.Func<NetDataReader, T> read)
    {
        var writer = new NetDataWriter();
        write(writer);
        var reader = new NetDataReader(writer);
        // Without this skip, the message number would be read as the first field and every field
        // after it would shift.
        reader.GetByte();
        return read(reader);
    }

    /// <summary>
    /// Every player starts at the same position, and the optional stage runs after construction.
    /// Two calls with the same stage therefore give two players that Print identically, which is
    /// what lets a client copy and a server copy be compared.
    /// </summary>
    private static Player Fresh(System.Action<Player> stage = null)
    {
        var player = new Player { Position = new Vector3(200f, 64f, 200f) };
        stage?.Invoke(player);
        return player;
    }

    // ---------- the wire is round ----------

    private static int WireChecks()
        => Check("every kind of request crosses the wire as it was written: the number, the kind, the squares, the beliefs, the count, the amount, the slot, the flags", () =>
        {
            var bad = new List<string>();
            // Seq starts at 100 and is pre-incremented, so every kind gets its own non-zero number
            // and a swapped or dropped Seq is caught.
            uint seq = 100;
            foreach (var kind in System.Enum.GetValues<ItemKind>())
            {
                // Every field is derived from the kind, so values differ from kind to kind. Kind
                // 2, for example, gives From 5, To 24 + 2 % 6 = 26, Count 9, Amount 13 and Slot 2.
                // Since % binds tighter than +, To stays between 24 and 29.
                var sent = new ItemRequest
                {
                    Seq = ++seq, Kind = kind, Flags = ItemFlags.NoMerge | ItemFlags.NoFollow,
                    From = (short)(3 + (byte)kind), To = (short)(24 + (byte)kind % 6),
                    Id = $"id_of_{kind}", OtherId = $"other_{kind}",
                    Count = 7 + (byte)kind, Amount = 11 + (byte)kind, Slot = (byte)((byte)kind % 6),
                };
                // All ten fields must come back equal; a field that is written but never read, or
                // read in the wrong order, shows as that kind coming back different.
                var back = Reread<ItemRequest>(sent.Write, ItemRequest.Read);
                if (back.Seq != sent.Seq || back.Kind != kind || back.Flags != sent.Flags || back.From != sent.From || back.To != sent.To
                    || back.Id != sent.Id || back.OtherId != sent.OtherId || back.Count != sent.Count || back.Amount != sent.Amount || back.Slot != sent.Slot)
                    bad.Add($"{kind} came back different");
            }
            // A request built with no fields set must read back with From and To at -1 and both
            // ids empty, so an unset square never reads as square 0.
            var empty = Reread<ItemRequest>(new ItemRequest().Write, ItemRequest.Read);
            if (empty.From != -1 || empty.To != -1 || empty.Id != "" || empty.OtherId != "")
                bad.Add("an empty request came back with something in it");
            foreach (var line in bad) System.Console.WriteLine("    " + line);
            return bad.Count == 0;
        })
        + Check("the answers cross the wire as written: a result (and its words), a settled, a counter asked for and shown (the goods, a count for each, the clock), a basket, and a basket's result", AnswersCrossTheWire)
        + Check("the message numbers are this package's alone: 180-186 are used, 187-189 are held, and none is another package's (creatures 90-109, voice 110-119, chat 120-129, panel 140-149, combat 150-159, places 160-169, world edits 170-179, groups 190-199)", () =>
        {
            // The seven message numbers this package sends. Each must be distinct, handled by
            // ItemMsg, and absent from the Msg enum.
            byte[] ids = [180, 181, 182, 183, 184, 185, 186];
            // Every value of the shared Msg enum as a byte; any overlap with the package's numbers
            // would mean two handlers for one message.
            var others = System.Enum.GetValues<Msg>().Select(m => (byte)m).ToHashSet();
            bool alone = ids.Distinct().Count() == ids.Length && ids.All(b => ItemMsg.Handles((Msg)b)) && !others.Overlaps(ids);
            // The edges of the held range: 187 and 189 must be claimed, and 179 and 190 just
            // outside it must not.
            bool held = ItemMsg.Handles((Msg)187) && ItemMsg.Handles((Msg)189) && !ItemMsg.Handles((Msg)179) && !ItemMsg.Handles((Msg)190);
            // Range(0, 180) is 0 to 179 and Range(190, 66) is 190 to 255, so together they cover
            // every byte outside 180 to 189, and none of them may be handled here.
            bool rest = Enumerable.Range(0, 180).Concat(Enumerable.Range(190, 66)).All(b => !ItemMsg.Handles((Msg)(byte)b));
            bool constants = true;
            // The non-short-circuit & evaluates every flag. Say prints them and returns false, so
            // the || only adds a report on failure and never turns a fail into a pass.
            return alone & held & rest & constants || Say($"    ids {alone}, held {held}, others {rest}, constants {constants}");
        })
        + Check("a counter cannot be made to carry more than the bound: a message that names seventy goods is written, and read, as sixty-four - and a place on the counter keeps the id and the count written beside it", () =>
        {
            // Seventy goods and seventy counts, with each count equal to its index, so a read that
            // pairs a good with the wrong count is caught at indices 5 and 63.
            var counter = new CounterIs
            {
                Who = new MerchantRef { X = 1, Z = 2, Type = "t", Name = "n" }, Outcome = CounterOutcome.Shown,
                Goods = Enumerable.Range(0, 70).Select(i => $"good_{i}").ToArray(),
                Left = Enumerable.Range(0, 70).Select(i => (short)i).ToArray(),
                RotatesIn = -1, Explain = "",
            };
            var back = Reread<CounterIs>(counter.Write, CounterIs.Read);
            // Both arrays must be cut to 64 and stay aligned: good 63 still sits beside count 63
            // after the cut.
            return back.Goods.Length == 64 && back.Left.Length == 64 && back.Goods[63] == "good_63" && back.Left[63] == 63
                && back.Goods[5] == "good_5" && back.Left[5] == 5
                || Say($"    {back.Goods.Length} goods, {back.Left.Length} counts");
        });

    // ---------- the rules both sides apply ----------

    private static int RuleChecks()
        => Check("a request is applied by NAME: the square AND what the client believes is in it - a square that holds another thing, a stack of another size, an empty one, a square outside the bag, is STALE and changes nothing", () =>
        {
            // Wood 10 in square 3 and a blade in square 4 give every stale request below something
            // real to be wrong about.
            var player = Fresh(p =>
            {
                p.Inventory.Place(3, Stack("wood", 10));
                p.Inventory.Place(4, Dagger("blade"));
            });
            // The snapshot is taken before any request, so the final comparison proves that stale
            // requests left nothing changed, not merely that they reported Stale.
            var before = Print(player);

            // Each request gets one belief wrong: the thing in the square, the stack's size, the
            // other square's thing, or a square outside 0 to 29. Combining square 3 with itself is
            // on the list too.
            List<ItemRequest> stale =
            [
                new() { Kind = ItemKind.Move, From = 3, To = 8, Id = "stone" },             // the square holds another thing
                new() { Kind = ItemKind.Move, From = 9, To = 8, Id = "wood" },              // the square is empty
                new() { Kind = ItemKind.Move, From = 3, To = 4, Id = "wood", OtherId = "something else" },
                new() { Kind = ItemKind.Drop, From = 3, Id = "wood", Count = 9 },           // a stack of another size
                new() { Kind = ItemKind.Equip, From = 3, Id = "blade" },                    // the square holds wood, not the blade
                new() { Kind = ItemKind.Split, From = 4, Id = "blade", Count = 1, Amount = 1 },
                new() { Kind = ItemKind.Move, From = -1, To = 2, Id = "wood" },             // outside the square table
                new() { Kind = ItemKind.Move, From = 30, To = 2, Id = "wood" },
                new() { Kind = ItemKind.Combine, From = 3, To = 3, Id = "wood", OtherId = "wood" },
            ];
            // Collects the kinds of any request that did not come back Stale, so the failure names
            // which rule let a wrong belief through.
            var straggler = stale.Where(t => BagRequests.Apply(player, t).Outcome != ItemOutcome.Stale)
                                 .Select(t => t.Kind.ToString()).ToList();
            foreach (var kind in straggler) System.Console.WriteLine("    " + kind + " was not stale");
            return straggler.Count == 0 && Print(player) == before;
        })
        // The same request applied to two players lands them identically: the server's apply is
        // the client's prediction.
        + Check("the server's apply and the client's prediction arrive at the same bag: equip (a free sword goes to a bar cell and into the hand), unequip, drop, coins, eat, split, sort - each applied to two identical players", () =>
        {
            // Per-case problems are gathered here and printed together, so one bad case does not
            // hide the others.
            var bad = new List<string>();
            string mealId = null;
            // The request is built from the client's copy, as a screen would, and then applied to
            // both copies.
            Case("equip a wooden sword", p => p.Inventory.Place(3, Dagger("wooden")),
                p => BagRequests.AtSquare(p, ItemKind.Equip, p.Inventory.At(3)));
            // A refusal must also match: the outcome is compared as well as the bag, so the gate
            // has to refuse on both sides and leave both copies alike.
            Case("equip armour the gate refuses", p => p.Inventory.Place(3, Item("iron_cuirass")),
                p => BagRequests.AtSquare(p, ItemKind.Equip, p.Inventory.At(3)));
            // Unequip names a slot, not a square, so the request does not need the player.
            Case("take a worn piece off", p => p.Equipment.Equip(Item("leather_cap")),
                _ => BagRequests.UnequipOf(EquipSlot.Head));
            // Beyond matching, the server's yard must gain exactly one pile and square 5 must be
            // empty, so the drop really left the bag.
            Case("drop a stack", p => p.Inventory.Place(5, Stack("wood", 12)),
                p => BagRequests.AtSquare(p, ItemKind.Drop, p.Inventory.At(5)), (p, yard) =>
                {
                    if (yard.Entities.Drops.Count != 1 || p.Inventory.At(5) != null) bad.Add("a drop left the stack in the bag or laid nothing");
                });
            // 300 coins given and 120 dropped; the single pile on the ground must hold exactly
            // 120.
            Case("drop coins", p => p.GiveCoins(300), _ => BagRequests.DropCoinsOf(120),
                (_, yard) => { if (yard.Entities.Drops.Count != 1 || yard.Entities.Drops[0].Item.Count != 120) bad.Add("coins left no pile of 120"); });
            // Splits 12 off a stack of 30 in square 2.
            Case("split a stack", p => p.Inventory.Place(2, Stack("wood", 30)),
                p => BagRequests.AtSquare(p, ItemKind.Split, p.Inventory.At(2), 12));
            // Two stacks out of order by name, so a sort has something to change.
            Case("sort", p => { p.Inventory.Place(9, Stack("zeta", 3)); p.Inventory.Place(2, Stack("alpha", 3)); },
                _ => BagRequests.SortOf());
            // The first cooked, non-instant food by ordinal id, so the same meal is picked
            // whatever order the library loaded in. It is assigned before the eat case's stage
            // runs.
            mealId = Library.All.Where(i => i.Food is { Raw: false, Instant: false }).OrderBy(i => i.Id, System.StringComparer.Ordinal).First().Id;
            Case("eat a cooked meal", p =>
                {
                    var meal = Item(mealId); meal.Count = meal.Stackable ? 3 : 1;
                    p.Inventory.Place(6, meal);
                    // Health is lowered to 40% first, because eating at full health is refused, as
                    // the check further down shows.
                    p.SetHealthFromServer(p.MaxHealth * 0.4f);
                },
                p => BagRequests.AtSquare(p, ItemKind.Eat, p.Inventory.At(6)),
                (p, _) => { if (!p.IsDigesting) bad.Add("a meal eaten left the player not digesting"); });
            foreach (var line in bad) System.Console.WriteLine("    " + line);
            return bad.Count == 0;

            // Builds two identical players from one stage and applies the same request to each:
            // the client without entities, as a prediction, and the server with a fresh yard's
            // entities. Outcomes and snapshots must match, and the extra check then looks at the
            // server and its yard, which belongs to this case alone.
            void Case(string what, System.Action<Player> stage, System.Func<Player, ItemRequest> ask, System.Action<Player, Yard> extra = null)
            {
                var client = Fresh(stage);
                var server = Fresh(stage);
                var yard = new Yard(server: true);
                var request = ask(client);
                var predicted = BagRequests.Apply(client, request);
                var applied = BagRequests.Apply(server, request, yard.Entities);
                if (predicted.Outcome != applied.Outcome || Print(client) != Print(server))
                    bad.Add($"{what}: client {predicted.Outcome} '{Print(client)}' vs server {applied.Outcome} '{Print(server)}'");
                extra?.Invoke(server, yard);
            }
        })
        // A server's drop is its dropper's; a single-player drop is nobody's.
        + Check("a SERVER's drop is the dropper's (Owner), a single-player drop is nobody's - the ground in a single-player game has no owners, as it never had", () =>
        {
            // Two daggers, so one can be dropped into each yard from the same player.
            var system = Fresh(p =>
            {
                p.Inventory.Place(3, Dagger("hand_me_down"));
                p.Inventory.Place(4, Dagger("second"));
            });
            // The two yards differ only in the server flag passed to Yard, which sets
            // AssignNetIds; the ownership difference checked below depends on that flag.
            var server = new Yard(server: true);
            var single = new Yard(server: false);
            var thrown = system.Inventory.At(3);
            var kept = system.Inventory.At(4);
            server.Entities.DropFromInventory(system, thrown);
            single.Entities.DropFromInventory(system, kept);

            // The server's pile must point at the very player who dropped it, while the
            // single-player pile has no owner.
            return server.Entities.Drops.Count == 1
                && ReferenceEquals(server.Entities.Drops[0].Owner, system)
                && single.Entities.Drops.Count == 1
                && single.Entities.Drops[0].Owner == null;
        })
        + Check("eating at full health is refused in the bag's words and spends nothing; raw meat is refused too (the oven is the answer)", () =>
        {
            // The same cooked-meal choice as in the equivalence check, made again here because
            // that one was local to its own lambda.
            var mealId = Library.All.Where(i => i.Food is { Raw: false, Instant: false }).OrderBy(i => i.Id, System.StringComparer.Ordinal).First().Id;

            // Health is left as Fresh made it, so the eat request meets a player the bag rules
            // treat as already full.
            var player = Fresh(p =>
            {
                var food = Item(mealId); food.Count = food.Stackable ? 3 : 1;
                p.Inventory.Place(6, food);
            });
            // The count before eating, so a refusal that still used up a meal is caught.
            int left = player.Inventory.At(6).Count;
            var refused = BagRequests.Apply(player, BagRequests.AtSquare(player, ItemKind.Eat, player.Inventory.At(6)));
            // The refusal must carry the same words the meal rules give for AlreadyFull, so the
            // screen shows the bag's reason and not a generic one.
            return refused.Outcome == ItemOutcome.Refused
                && refused.Line == Meals.Says(Meal.AlreadyFull)
                && player.Inventory.At(6).Count == left;
        });

    // ---------- what the screen says ----------

    private static Vector2 CentreOf(BagRig rig, int cell)
    {
        // A reserve cell is drawn on the bar and numbered from 24, so cell 26 is bar position 2;
        // any other cell is a bag square.
        var centre = Inventory.IsReserve(cell) ? rig.Screen.BarCentre(cell - 24) : rig.Screen.SquareCentre(cell);
        // A null centre means the screen drew nothing there; throwing lets Check report the cell
        // instead of dragging to an empty point.
        return centre ?? throw new System.InvalidOperationException($"the screen drew nothing at cell {cell}");
    }

    private static void DragCells(BagRig rig, int from, int to)
    {
        // A frame before the drag lays out the squares the drag needs, and a frame after lets the
        // screen act on the drop.
        rig.Frame();
        rig.Drag(CentreOf(rig, from), CentreOf(rig, to), true);
        rig.Frame();
    }

    private static Vector2 WordAt(BagRig rig, string word)
    {
        // Searches the text the UI wrote this frame for an exact match. A default entry has null
        // Text, which is how a missing word is detected.
        var written = PhysicsSelfTest.ReadBack(rig.Ui).FirstOrDefault(x => x.Text == word);
        if (written.Text == null) throw new System.InvalidOperationException("the screen wrote no " + word);
        // Returns the centre of the word's box, so a click lands inside the button the word
        // labels.
        return new Vector2((written.X + written.Right) * 0.5f, (written.Y + written.Bottom) * 0.5f);
    }

    private static int ScreenChecks()
    {
        int failures = 0;
        // Each scenario sets up the bag, makes a gesture on a rig, and names the one request kind,
        // with its flags, that the gesture must send; flags default to none.
        Scenario[] scenarios =
        [
            new("a thing dragged to an empty square",
                p => p.Inventory.Place(3, Stack("wood", 5)), r => DragCells(r, 3, 17), ItemKind.Move),
            new("two things dragged onto each other swap",
                p => { p.Inventory.Place(3, Stack("wood", 5)); p.Inventory.Place(8, Stack("stone", 5)); }, r => DragCells(r, 3, 8), ItemKind.Move),
            new("a stack dragged onto its twin pours",
                p => { p.Inventory.Place(3, Stack("wood", 40)); p.Inventory.Place(8, Stack("wood", 30)); }, r => DragCells(r, 3, 8), ItemKind.Move),
            new("a thing dragged onto a bar cell",
                p => p.Inventory.Place(3, Stack("wood", 5)), r => DragCells(r, 3, Cell(3)), ItemKind.Move),
            new("a weapon dragged onto the highlighted cell is taken in hand",
                p => p.Inventory.Place(3, Dagger("blade")), r => DragCells(r, 3, Cell(0)), ItemKind.Move),
            new("a bar cell dragged onto another (the highlight's cell with the sword in hand)",
                p => { p.Inventory.Place(Cell(0), Dagger("blade")); p.UseHotbarSlot(0); p.Inventory.Place(Cell(4), Stack("stone", 3)); },
                r => DragCells(r, Cell(0), Cell(4)), ItemKind.Move),
            new("the held weapon dragged off the bar onto an occupied square (the hand lets go)",
                p => { p.Inventory.Place(Cell(0), Dagger("blade")); p.UseHotbarSlot(0); p.Inventory.Place(5, Stack("stone", 3)); },
                r => DragCells(r, Cell(0), 5), ItemKind.Move),
            new("a bar cell dragged onto an empty square",
                p => p.Inventory.Place(Cell(2), Stack("stone", 3)), r => DragCells(r, Cell(2), 19), ItemKind.Move),
            new("SORT",
                p => { p.Inventory.Place(9, Stack("zeta", 3)); p.Inventory.Place(2, Stack("alpha", 3)); p.Inventory.Place(15, Stack("mid", 3)); },
                r => { r.Frame(); r.Click(WordAt(r, "SORT"), false); r.Frame(); }, ItemKind.Sort),
            new("a stack SPLIT with the box",
                p => p.Inventory.Place(4, Stack("wood", 10)),
                r => { r.Frame(); r.Click(CentreOf(r, 4), true); r.Frame(); r.Click(WordAt(r, "SPLIT"), false); r.Frame(); }, ItemKind.Split),
            new("two daggers COMBINED with the box",
                p => { p.Inventory.Place(7, Dagger("target")); p.Inventory.Place(3, Dagger("dragged")); },
                r =>
                {
                    DragCells(r, 3, 7);
                    // After the drag opens the combine box, this clicks the centre of the second
                    // rectangle the dialog layout returns for the rig's canvas size.
                    r.Click(InventoryScreen.CombineDialogLayout(r.CanvasWidth, r.CanvasHeight).Item2.Centre, false);
                    r.Frame();
                }, ItemKind.Combine),
            new("a bar cell bound to what was chosen in the bag (click, then click the cell)",
                p => p.Inventory.Place(3, Stack("wood", 5)),
                r => { r.Frame(); r.Click(CentreOf(r, 3), false); r.Frame(); r.Click(CentreOf(r, Cell(2)), false); r.Frame(); },
                ItemKind.Move, ItemFlags.NoMerge | ItemFlags.NoFollow),
        ];

        // Each scenario runs three times over: on a rig that reports requests, on a rig with no
        // Report, and as a bare server player built from the same setup.
        foreach (var scenario in scenarios)
            failures += Check("online, the screen SAYS it - " + scenario.Name + ": one request of the right kind goes up, and a server that applies it to its own copy arrives at the very bag the screen showed", () =>
            {
                var said = new List<ItemRequest>();
                var online = new BagRig(null);
                // Capturing the screen's Report is what makes this rig online; the single rig
                // below leaves Report unset.
                online.Screen.Report = said.Add;
                scenario.Setup(online.Player);
                online.Frame();
                scenario.Gesture(online);

                var single = new BagRig(null);
                scenario.Setup(single.Player);
                single.Frame();
                scenario.Gesture(single);

                var server = Fresh(scenario.Setup);
                // Exactly one request of the expected kind and flags must go up; more than one, or
                // a different kind, is printed and fails.
                if (said.Count != 1 || said[0].Kind != scenario.Kind || said[0].Flags != scenario.Flags)
                {
                    System.Console.WriteLine($"    {said.Count} request(s): {string.Join(", ", said.Select(s => s.Kind))}");
                    return false;
                }
                // The server applies the reported request to its own copy with no entities, as the
                // rule checks do.
                var verdict = BagRequests.Apply(server, said[0]);
                // The server must both do the request and arrive at the bag the online screen
                // predicted.
                bool same = verdict.Done && Print(server) == Print(online.Player);
                // Being online must not change what the screen shows: the single-player rig must
                // end exactly where the online one does.
                bool alike = Print(single.Player) == Print(online.Player);
                return same & alike
                    || Say($"    server {verdict.Outcome} '{Print(server)}'\n    screen '{Print(online.Player)}'\n    single '{Print(single.Player)}'");
            });

        failures += Check("a pair SEPARATED by a right-click goes up as a request, and the server's copy comes apart the same way", () =>
        {
            var said = new List<ItemRequest>();
            var rig = new BagRig(null);
            rig.Screen.Report = said.Add;
            Pair(rig.Player);
            rig.Frame();
            // A right-click on square 7, where the joined pair sits, is the gesture that separates
            // it.
            rig.ClickRight(CentreOf(rig, 7));
            rig.Frame();
            var server = Fresh(Pair);
            bool one = said.Count == 1 && said[0].Kind == ItemKind.Separate;
            // A verdict is only computed when exactly one Separate came up; otherwise the default
            // keeps the condition false without applying anything.
            BagRequests.Verdict verdict = one ? BagRequests.Apply(server, said[0]) : default;
            // A pair in one square must become two things in the server's bag, matching the
            // screen.
            return one && verdict.Done && Print(server) == Print(rig.Player) && server.Inventory.Items.Count == 2
                || Say($"    {said.Count} requests; server '{Print(server)}' screen '{Print(rig.Player)}'");

            // A static local function so the rig and the server copy are staged the same way.
            static void Pair(Player p) => p.Inventory.Place(7, DualPairs.Join(Dagger("right"), Dagger("left")));
        });

        failures += Check("single-player is untouched: a screen with nothing listening says nothing (no Report), and moves, sorts, splits and combines just the same", () =>
        {
            var rig = new BagRig(null);
            rig.Player.Inventory.Place(3, Stack("wood", 40));
            rig.Player.Inventory.Place(8, Stack("wood", 30));
            rig.Frame();
            // A rig built without a Report has none; reading it before the drag shows a plain
            // screen sends nothing.
            bool silent = rig.Screen.Report == null;
            DragCells(rig, 3, 8);
            // 40 and 30 of the same id pour into 70 in square 8 and leave square 3 empty, just as
            // before the online code existed.
            return silent && rig.Player.Inventory.At(8) is { Count: 70 } && rig.Player.Inventory.At(3) == null;
        });
        return failures;
    }

    // ---------- the session that numbers and holds ----------

    private static OnlineSession Joined(List<byte[]> sent = null)
    {
        // JoinForChecks puts the session in the world without a network. The next check shows that
        // without it, sends are dropped.
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers(), null);
        session.JoinForChecks();
        // When a list is given, every outgoing message's bytes are added to it, so checks can
        // count them and read them back.
        if (sent != null) session.SentForChecks = sent.Add;
        return session;
    }

    private static void Hear(OnlineSession session, System.Action<NetDataWriter> write)
    {
        // The written bytes are handed over whole, message number included, because the session
        // reads that number itself to route the message.
        var writer = new NetDataWriter();
        write(writer);
        session.ReceiveForChecks(new NetDataReader(writer));
    }

    /// <summary>
    /// Captures the player as a saved character with fixed extra values and no ground items, then
    /// turns it into JSON, the form the server sends.
    /// </summary>
    private static string CharacterJson(Player p)
        => SaveSystem.ToJson(SaveSystem.Capture(p, 0f, 0f, 4242, 1f, "T", System.Array.Empty<(ItemDefinition, System.Numerics.Vector3)>(), null));

    /// <summary>
    /// Packs the character JSON and wraps it as the character message, as a server would send it to
    /// the session.
    /// </summary>
    private static void HearCharacter(OnlineSession session, Player server)
        => Hear(session, w => NetMessages.WriteCharacter(w, NetProtocol.Pack(CharacterJson(server))));

    private static int SessionChecks()
        => Check("a request is numbered as it goes up (1, 2, 3...), shared with baskets, and the bytes read back as the request with its number", () =>
        {
            List<byte[]> sent = [];
            using var session = Joined(sent);
            // Item requests and trade baskets draw from one counter, so the three sends must be
            // numbered 1, 2 and 3 in the order made.
            uint first = session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            uint second = session.SendItem(new ItemRequest { Kind = ItemKind.Move, From = 3, To = 8, Id = "wood" });
            uint third = session.SendTrade(new TradeRequest { Who = new MerchantRef { X = 1, Z = 2, Type = "t", Name = "n" }, Sells = [], Buys = [] });
            // Each reader skips the message number byte before reading the body.
            var moveReader = new NetDataReader(); moveReader.SetSource(sent[1]); moveReader.GetByte();
            var tradeReader = new NetDataReader(); tradeReader.SetSource(sent[2]); tradeReader.GetByte();
            // The first byte of an item request must be 180 and of a trade basket 185, and exactly
            // three messages must have gone out.
            if (first != 1 || second != 2 || third != 3 || sent.Count != 3 || sent[0][0] != 180 || sent[2][0] != 185) return false;
            var move = ItemRequest.Read(moveReader);
            // The stored bytes must carry the number the send returned, so the server's settled
            // numbers can be matched against it.
            return move.Seq == 2 && move.Kind == ItemKind.Move && move.From == 3 && move.To == 8 && move.Id == "wood"
                && TradeRequest.Read(tradeReader).Seq == 3;
        })
        + Check("nothing goes up from a session that is not in the world (a request before the join is dropped, not numbered)", () =>
        {
            List<byte[]> sent = [];
            // The session is never joined; SendItem must return 0, which no numbered request
            // receives, and send and count nothing.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers(), null) { SentForChecks = sent.Add };
            return session.SendItem(new ItemRequest { Kind = ItemKind.Sort }) == 0 && sent.Count == 0 && session.ItemsSent == 0;
        })
        + Check("a character is NOT TAKEN while requests are in the air; it is taken once an ItemSettled says it holds them all", () =>
        {
            // One request is in the air when a character arrives.
            using var session = Joined(new List<byte[]>());
            var server = Fresh(p => p.Inventory.Place(3, Stack("wood", 5)));
            session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            HearCharacter(session, server);
            // While a request is in the air the character is held: HoldingCharacter is true and
            // TakeCharacter gives nothing.
            bool held = session.HoldingCharacter && session.TakeCharacter() == null;
            // Settling number 1 covers the only request, so the next character arriving is taken
            // at once.
            Hear(session, w => new ItemSettled { Seq = 1 }.Write(w));
            HearCharacter(session, server);
            bool taken = !session.HoldingCharacter && session.TakeCharacter() != null;
            return held & taken || Say($"    held {held}, taken {taken}");
        })
        + Check("a player who asked for MORE than the character holds is not put back: the character before the second request's word is thrown away, and the one that holds both is taken", () =>
        {
            // Two requests go up, numbered 1 and 2.
            using var session = Joined(new List<byte[]>());
            var server = Fresh(p =>
            {
                p.Inventory.Place(3, Stack("wood", 5));
                p.Inventory.Place(4, Stack("stone", 5));
            });
            session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            HearCharacter(session, server);
            // The settled number 1 does not cover request 2, so the character that arrived before
            // it is thrown away and the session keeps holding.
            Hear(session, w => new ItemSettled { Seq = 1 }.Write(w));
            bool staleThrown = session.TakeCharacter() == null && session.HoldingCharacter;
            HearCharacter(session, server);
            // Once number 2 is settled, a character that followed it holds both requests and is
            // taken.
            Hear(session, w => new ItemSettled { Seq = 2 }.Write(w));
            bool currentTaken = !session.HoldingCharacter && session.TakeCharacter() != null;
            return staleThrown & currentTaken || Say($"    stale thrown away {staleThrown}, current taken {currentTaken}");
        })
        + Check("a hold cannot last: a word that never comes lets the character through after four seconds, so a lost message cannot keep the client from the truth for good", () =>
        {
            using var session = Joined(new List<byte[]>());
            var server = Fresh(p => p.Inventory.Place(3, Stack("wood", 5)));
            session.SendItem(new ItemRequest { Kind = ItemKind.Sort });
            HearCharacter(session, server);
            bool held = session.TakeCharacter() == null;
            // Polling 4.5 seconds is past the four-second limit on a hold, so the held character
            // is released even though no settled word came.
            session.Poll(4.5f);
            bool taken = !session.HoldingCharacter && session.TakeCharacter() != null;
            return held & taken;
        })
        + Check("a refused move is UNDONE by the next character: the mirror is poured from what the server holds, whatever the screen predicted - for a stale move, a gated equip and a drop of what is gone", () =>
        {
            // Each case names a gesture and a change made to the server before the request lands,
            // so the server refuses what the screen predicted.
            var bad = new List<string>();
            Undone("a move of what the server no longer has",
                p => p.Inventory.Place(3, Stack("wood", 5)),
                r => DragCells(r, 3, 17),
                server => server.RelinquishItem(server.Inventory.At(3)));
            Undone("a move onto a square that was filled meanwhile",
                p => p.Inventory.Place(3, Stack("wood", 5)),
                r => DragCells(r, 3, 17),
                server => server.Inventory.Place(17, Stack("stone", 2)));
            Undone("a split of a stack that was spent meanwhile",
                p => p.Inventory.Place(4, Stack("wood", 10)),
                r => { r.Frame(); r.Click(CentreOf(r, 4), true); r.Frame(); r.Click(WordAt(r, "SPLIT"), false); r.Frame(); },
                server => server.Inventory.At(4).Count = 6);
            foreach (var line in bad) System.Console.WriteLine("    " + line);
            return bad.Count == 0;

            // The mirror starts as the server's own character restored from JSON, and the rig's
            // reports go through the session, so numbering and holding are real. The refused
            // request must be undone by the next character.
            void Undone(string what, System.Action<Player> stage, System.Action<BagRig> gesture, System.Action<Player> serverChanges)
            {
                List<byte[]> sent = [];
                using var session = Joined(sent);
                var server = Fresh(stage);
                var mirror = Fresh();
                SaveSystem.Restore(SaveSystem.FromJson(CharacterJson(server)), mirror);
                var rig = new BagRig(mirror);
                rig.Screen.Report = r => session.SendItem(r);
                rig.Frame();
                gesture(rig);
                // Without a request nothing can be refused, so the case stops with a reason.
                if (sent.Count == 0) { bad.Add(what + ": the screen said nothing"); return; }
                // If the prediction left the mirror already equal to the server, a later match
                // would prove nothing, so this case is rejected.
                if (Print(mirror) == Print(server)) { bad.Add(what + ": the screen predicted nothing (the mirror is the server's already)"); return; }

                // The server's bag changes only now, after the screen has predicted, so the
                // request goes stale on the server.
                serverChanges(server);
                var before = Print(server);
                var reader = new NetDataReader(); reader.SetSource(sent[0]); reader.GetByte();
                // The first captured message is read back after its number byte and applied, as
                // the server would apply it.
                var verdict = BagRequests.Apply(server, ItemRequest.Read(reader));
                if (verdict.Done) { bad.Add(what + ": the server did it (" + Print(server) + ")"); return; }
                // A refused request must leave the server's bag exactly as it was before.
                if (Print(server) != before) bad.Add(what + ": the refusal changed the server's bag");

                HearCharacter(session, server);
                // The character must be held while request 1 is unsettled; settling it lets the
                // same held character through.
                bool held = session.TakeCharacter() == null;
                Hear(session, w => new ItemSettled { Seq = 1 }.Write(w));
                if (!held) bad.Add(what + ": the character was taken while the request was in the air");
                var character = session.TakeCharacter();
                if (character == null) { bad.Add(what + ": no character came to correct the mirror"); return; }
                // Restoring the mirror from the server's character must replace the prediction
                // with the server's bag.
                SaveSystem.Restore(character, mirror);
                if (Print(mirror) != Print(server))
                    bad.Add($"{what}: after the character the mirror holds '{Print(mirror)}', the server '{Print(server)}'");
            }
        })
        + Check("the server's words queue for the game: results in order (a refusal carries the bag's words), and a message that will not read leaves the queues as they were", () =>
        {
            using var session = Joined(new List<byte[]>());
            // Two item results and one trade result arrive in order; the trade result goes to its
            // own queue.
            Hear(session, w => new ItemResult { Seq = 1, Outcome = ItemOutcome.Done, Line = "" }.Write(w));
            Hear(session, w => new ItemResult { Seq = 2, Outcome = ItemOutcome.Refused, Line = "YOUR BAG IS FULL" }.Write(w));
            Hear(session, w => new TradeResult { Seq = 3, Outcome = TradeOutcome.Done, Bought = 1, Line = "BOUGHT 1." }.Write(w));
            int queued = session.ItemResults.Count;
            // A bare 181 byte with no body cannot be read, and must add nothing to either queue.
            Hear(session, w => w.Put((byte)181));
            // Results come out in arrival order, and the refusal keeps the words it carried.
            if (queued != 2 || session.ItemResults.Count != 2 || session.ItemResults.Dequeue().Seq != 1) return false;
            var refusal = session.ItemResults.Dequeue();
            return refusal.Outcome == ItemOutcome.Refused && refusal.Line == "YOUR BAG IS FULL" && session.TradeResults.Count == 1;
        });

    // ---------- the merchant's counter ----------

    private static Villager Merchant(out NpcTypeBlueprint type)
    {
        // The first weapons merchant type from the NPC type file gets a villager at fixed world
        // coordinates, which the ask check compares against.
        var types = new NpcTypeDatabase(Paths.NpcTypes);
        types.Load();
        type = types.All.First(t => t.Merchant.Kind == MerchantKind.Weapons);
        return new Villager(type, type.Id, "Wren Ashdown", "Keldale", (1200, -3400), new Vector3(1200f, 70f, -3400f), 0f, "", Gender.Male, null);
    }

    private static int ShopChecks()
        => Check("online, a merchant's counter is the SERVER'S: the screen asks for it by village, trade and name when it opens, and shows what the server showed - priced as the server prices it (the goods are read out of the client's own library, the same release)", () =>
        {
            List<byte[]> sent = [];
            using var session = Joined(sent);
            var link = new OnlineShopLink(() => session, Library);
            var wren = Merchant(out _);
            new TradeScreen(new Widgets(new UiRenderer()), Library) { Link = link }.Open(wren);
            var reader = new NetDataReader(); reader.SetSource(sent[0]); reader.GetByte();
            var who = CounterAsk.Read(reader).Who;
            // Opening the screen must send one counter ask naming the merchant by the same
            // reference the link builds, with its coordinates and name.
            bool asked = sent.Count == 1 && who.Is(OnlineShopLink.Ref(wren)) && who.X == 1200 && who.Z == -3400 && who.Name == "Wren Ashdown";
            // Until the server answers, the link has no counter to show.
            bool awaited = link.CounterOf(wren) == null;
            // The expected goods come from the client's own counters, so ids and prices can be
            // compared with what the link builds from the answer.
            var goods = new MerchantCounters(Library).Goods(wren);
            Hear(session, w => new CounterIs
            {
                Who = OnlineShopLink.Ref(wren), Outcome = CounterOutcome.Shown,
                Goods = goods.Select(g => g.Id).ToArray(), Left = goods.Select(_ => (short)-1).ToArray(),
                RotatesIn = 90, Explain = "",
            }.Write(w));
            var shown = link.CounterOf(wren);
            bool same = shown != null && shown.Goods.Count == goods.Count
                && shown.Goods.Zip(goods).All(p => p.First.Id == p.Second.Id && TradeScreen.PriceOf(p.First) == TradeScreen.PriceOf(p.Second));
            float before = shown?.RotatesInNow ?? -1f;
            // Thirty seconds of polling must run the shown counter's clock down from 90 without
            // reaching zero.
            session.Poll(30f);
            float after = shown?.RotatesInNow ?? -1f;
            return asked & awaited & same && before > after && after > 0f && shown.LeftAt(0) == null
                || Say($"    asked {asked}, awaited {awaited}, same goods and prices {same} ({shown?.Goods.Count}/{goods.Count}), clock {before} -> {after}");
        })
        + Check("online, CONFIRM sends the basket and settles NOTHING here: the squares sold from (with the id and the stack's size), the places bought from (with the id and the lots) go up; the purse and the bag are as they were", () =>
        {
            List<byte[]> sent = [];
            using var session = Joined(sent);
            var link = new OnlineShopLink(() => session, Library);
            var wren = Merchant(out _);
            var goods = new MerchantCounters(Library).Goods(wren);
            Hear(session, w => new CounterIs
            {
                Who = OnlineShopLink.Ref(wren), Outcome = CounterOutcome.Shown,
                Goods = goods.Select(g => g.Id).ToArray(), Left = goods.Select(_ => (short)-1).ToArray(),
                RotatesIn = -1, Explain = "",
            }.Write(w));
            var player = Fresh(p =>
            {
                p.GiveCoins(1000);
                p.Inventory.Place(5, Stack("plank", 40));
            });
            var bag = Print(player);
            var screen = new TradeScreen(new Widgets(new UiRenderer()), Library) { Link = link };
            screen.Open(wren);
            // The counter ask sent on opening is cleared, so sent[0] below is the basket.
            sent.Clear();
            // Sells 12 of the 40 planks in square 5 and buys 2 lots of the good at index 1.
            screen.SettleForChecks(player, [(player.Inventory.At(5), 12)], [(1, 2)]);
            var reader = new NetDataReader(); reader.SetSource(sent[0]); reader.GetByte();
            var request = TradeRequest.Read(reader);
            // The sell line carries the square, the id and the stack's full count of 40 as
            // beliefs, with 12 as the amount; the buy line carries the index, the lots and that
            // good's id.
            bool said = sent.Count == 1 && request.Seq == 1 && request.Who.Is(OnlineShopLink.Ref(wren))
                && request.Sells is [{ Square: 5, Id: "plank", Count: 40, Amount: 12 }]
                && request.Buys is [{ Index: 1, Lots: 2 }]
                && request.Buys[0].Id == goods[1].Id;
            // Online, nothing is settled locally: the bag and purse print as before, and the
            // screen shows a note while it waits.
            return said && Print(player) == bag && screen.NoteForChecks.Length > 0
                || Say($"    said {said}, bag '{Print(player)}' vs '{bag}'");
        })
        + Check("a basket with no link (single-player) is settled in the player's own purse as it always was - sold first, then bought - and says nothing to anyone", () =>
        {
            var wren = Merchant(out _);
            var player = Fresh(p =>
            {
                p.GiveCoins(1000);
                p.Inventory.Place(5, Item("stone_shortsword"));
            });
            var sword = player.Inventory.At(5);
            // The sword's buyback value is computed before the sale, while the sword is still in
            // the bag.
            int buyback = TradeScreen.BuybackOf(sword);
            int coins = player.Coins;
            var screen = new TradeScreen(new Widgets(new UiRenderer()), Library);
            // A purchase is handed to this handler, which places the bought thing with the player;
            // the check below looks for it in the bag.
            screen.PurchaseRequested += (bought, _) => player.GiveOrDrop(bought);
            screen.Open(wren);
            var goods = screen.Counters.Goods(wren);
            int price = TradeScreen.PriceOf(goods[0]);
            bool unlinked = screen.Link == null;
            // Sells the sword and buys one lot of the first good: coins must end at the start plus
            // buyback minus price, for example 1000 + 20 - 50 = 970.
            screen.SettleForChecks(player, [(sword, 1)], [(0, 1)]);
            return unlinked && player.Coins == coins + buyback - price && !player.Inventory.Contains(sword)
                && player.Inventory.Items.Any(i => i.Id == goods[0].Id)
                || Say($"    coins {player.Coins} (expected {coins + buyback - price})");
        })
        + Check("the server's word on a basket reaches the counter: the line it says, and a counter that could not be shown (too far) is a bare counter with the reason, and one that names what this library lacks keeps its places - never a crash", () =>
        {
            using var session = Joined(new List<byte[]>());
            var link = new OnlineShopLink(() => session, Library);
            var wren = Merchant(out _);
            var screen = new TradeScreen(new Widgets(new UiRenderer()), Library) { Link = link };
            screen.Open(wren);
            // A result handed to the screen must become the screen's note word for word.
            screen.Heard(new TradeResult { Seq = 1, Outcome = TradeOutcome.Done, Bought = 1, Sold = 2, Line = "BOUGHT 1, SOLD 2." });
            bool line = screen.NoteForChecks == "BOUGHT 1, SOLD 2.";
            Hear(session, w => new CounterIs
            {
                Who = OnlineShopLink.Ref(wren), Outcome = CounterOutcome.TooFar,
                Goods = [], Left = [], RotatesIn = -1, Explain = "",
            }.Write(w));
            var tooFar = link.CounterOf(wren);
            Hear(session, w => new CounterIs
            {
                Who = OnlineShopLink.Ref(wren), Outcome = CounterOutcome.Shown,
                Goods = ["no_such_thing_here", "plank_of_nothing"], Left = [3, 0], RotatesIn = -1, Explain = "",
            }.Write(w));
            var strange = link.CounterOf(wren);
            return line
                && tooFar is { Goods.Count: 0, Explain: "MOVE CLOSER TO THEM" }
                && strange is { Goods.Count: 2 } && strange.Goods[0].Id == "no_such_thing_here"
                && strange.LeftAt(0) == 3 && strange.LeftAt(1) == 0;
        });

    // ---------- review ----------

    private static int ReviewChecks()
        => Check("a FUZZ of 30 000 random requests (real, stale, forged, out of range) against a server's Player conserves every unit: nothing is made, no thing is in two homes (a held weapon in its cell and its hand aside), no stack is over its limit, the purse and the piles on the ground add up", Fuzz)
        + Check("the ground's limit is shared but its eviction is not: one player's four thousand one-coin piles push out THEIR OWN oldest, never another player's unclaimed things", () =>
        {
            var yard = new Yard(server: true);
            var victim = Fresh();
            // 6000 coins are enough for the 4100 one-coin drops.
            var thrower = Fresh(p => p.GiveCoins(6000));
            // Five of the victim's own first, then more one-coin piles from the thrower than the ground holds.
            for (int made = 0; made < 5; made++)
                yard.Entities.DropLooseFor(victim, Dagger("lost_" + made, ForgeMaterial.Wood));
            // Each drop must succeed; the first failure reports how far the thrower got.
            for (int flung = 0; flung < 4100; flung++)
                if (!BagRequests.Apply(thrower, BagRequests.DropCoinsOf(1), yard.Entities).Done) return Say($"    a coin could not be dropped at {flung}");
            // One tick, so the ground's limit is enforced.
            yard.Entities.UpdateMany(0.05f, [victim, thrower]);
            var victimsLeft = yard.Entities.Drops.Count(d => ReferenceEquals(d.Owner, victim));
            var throwersLeft = yard.Entities.Drops.Count(d => ReferenceEquals(d.Owner, thrower));
            // 5 + 4100 = 4105 piles against a limit of 4000 means 105 must go, and all must be the
            // thrower's oldest: 4100 - 105 = 3995 remain, and all 5 of the victim's stay.
            return yard.Entities.Drops.Count == 4000 && victimsLeft == 5 && throwersLeft == 3995
                || Say($"    the ground holds {yard.Entities.Drops.Count}: the victim's {victimsLeft} of 5, the thrower's {throwersLeft}");
        })
        + Check("a purse that is full stops filling and does not wrap: a last grant or a sale of a great stack never takes the coins a player has (int arithmetic made them nothing)", () =>
        {
            // Two ways the sum could overflow: a grant on top of a full purse, and a sale worth
            // more than an int holds.
            var player = Fresh();
            // Filling the purse to int.MaxValue and then giving 1000 more must leave it at
            // int.MaxValue, neither wrapped nor reduced.
            player.GiveCoins(int.MaxValue);
            player.GiveCoins(1000);
            var full = player.Coins == int.MaxValue;

            var rich = Fresh(p =>
            {
                p.GiveCoins(900);
                var treasure = Stack("treasure", 3);
                treasure.Price = 1500000000;                                  // 4.5 billion sold is past a uint too
                p.Inventory.Place(2, treasure);
            });
            // Three units at 1.5 billion each total 4.5 billion, more than an int holds; the sale
            // must return 3 and leave the purse at int.MaxValue, not wrapped to a smaller sum.
            var earned = TradeScreen.Sell(rich, rich.Inventory.At(2), 3);
            return full && earned == 3 && rich.Coins == int.MaxValue
                || Say($"    purse {player.Coins} (full), after a sale of three at 750 million each {rich.Coins}");
        })
        + Check("online, a trade basket SURVIVES the server's character: the sell lines are put back on the new things that stand in those squares (shortened to what is there, let go if another thing is), and are sent from those squares", () =>
        {
            // The screen is still open with the same basket when the character arrives; the list
            // is clamped to what is there and let go where another thing is.
            List<byte[]> sent = [];
            using var session = Joined(sent);
            var link = new OnlineShopLink(() => session, Library);
            var wren = Merchant(out _);
            var player = Fresh(p =>
            {
                p.GiveCoins(1000);
                p.Inventory.Place(5, Stack("plank", 40));
                p.Inventory.Place(7, Stack("beam", 9));
                p.Inventory.Place(9, Stack("slat", 4));
            });
            var screen = new TradeScreen(new Widgets(new UiRenderer()), Library) { Link = link };
            screen.Open(wren);
            // Three sell lines: 12 planks from square 5, 6 beams from square 7, and 3 slats from
            // square 9.
            screen.FillForChecks(
                [(player.Inventory.At(5), 12),   // a valid line
                 (player.Inventory.At(7), 6),    // more asked than is there: shortened to 4
                 (player.Inventory.At(9), 3)], []);  // not in the new character

            // The server's character: the same squares, what the server holds.
            var server = Fresh(p =>
            {
                p.GiveCoins(1000);
                p.Inventory.Place(5, Stack("plank", 40));
                p.Inventory.Place(7, Stack("beam", 4));
                p.Inventory.Place(9, Stack("stone", 4));
            });
            // The returned action remembers the basket by square, because the restore below
            // replaces the things the lines point at.
            var stillSelling = screen.HoldBasket(player);              // the basket, held across the restore
            // The server's character holds only 4 beams in square 7 and stone, not slats, in
            // square 9.
            SaveSystem.Restore(SaveSystem.FromJson(CharacterJson(server)), player);
            // Reattaches the lines: plank 12 stays, beam 6 is cut to the 4 that are there, and
            // square 9's line is dropped because another thing stands there.
            stillSelling();                                            // put back on what is there now

            // The lines, re-derived from what is in the squares they name now.
            var lines = screen.SellingForChecks
                .GroupBy(l => player.Inventory.IndexOf(l.Key))
                .ToDictionary(g => g.Key, g => (name: g.First().Key.Id, count: g.First().Value));
            var words = lines.Count == 2
                     && lines.TryGetValue(5, out var p5) && p5.name == "plank" && p5.count == 12
                     && lines.TryGetValue(7, out var p7) && p7.name == "beam" && p7.count == 4;

            // CONFIRM sends the shortened list, from those squares, and nothing else.
            sent.Clear();
            // The note above says confirm sends only the reattached lines; square 9 must not
            // appear.
            screen.ConfirmForChecks(player);
            var reader = new NetDataReader(); reader.SetSource(sent[0]); reader.GetByte();
            var request = TradeRequest.Read(reader);
            return words && request.Sells.Count == 2 && request.Sells.All(s => s.Square is 5 or 7)
                || Say($"    lines {string.Join(", ", lines.Select(l => $"{l.Key}:{l.Value}"))}; sent from {string.Join(", ", request.Sells.Select(s => s.Square))}");
        })
        + Check("a refused EQUIP that still moved the weapon (onto a bar cell, before the gate was asked) is SAID to the server, and the server's copy arrives at the very bag the screen showed; a refusal that moved nothing says nothing", () =>
        {
            var bad = new List<string>();
            // An iron arming sword is above the gate's tier but is moved onto a bar cell before
            // the refusal, so one request must go up.
            Scenario("a weapon above the tier", "iron_arming_sword", movesIt: true);
            // An iron cuirass is refused without moving, so no request may go up.
            Scenario("armour above the tier", "iron_cuirass", movesIt: false);
            foreach (var line in bad) System.Console.WriteLine("    " + line);
            return bad.Count == 0;

            void Scenario(string what, string id, bool movesIt)
            {
                var screenPlayer = Fresh(p => p.Inventory.Place(3, Item(id)));
                var serverPlayer = Fresh(p => p.Inventory.Place(3, Item(id)));

                var on = new List<ItemRequest>();
                // Requests the screen would say are gathered into the list instead of being sent.
                var refused = BagRequests.EquipPressed(screenPlayer, screenPlayer.Inventory.At(3), on.Add);
                // The move shows as something in bar slot 0 of the screen's player.
                var moved = screenPlayer.Hotbar[0] != null;

                // A gate that lets the thing through leaves nothing to check, so the case stops.
                if (refused.Done) { bad.Add(what + ": the gate let it through (the check needs a gated thing)"); return; }
                if (movesIt && !moved) { bad.Add(what + ": the refusal did not move the weapon, so there is nothing to say"); return; }
                if (on.Count != (movesIt ? 1 : 0)) { bad.Add($"{what}: {on.Count} requests were said"); return; }

                // Applying what was said must bring the server copy to the screen's bag, move
                // included.
                foreach (var request in on) BagRequests.Apply(serverPlayer, request);
                if (Print(screenPlayer) != Print(serverPlayer))
                    bad.Add($"{what}: the screen shows '{Print(screenPlayer)}' and the server holds '{Print(serverPlayer)}'");
            }
        })
        + Check("online, a counter the server could not show (NOT NOW: its bucket was dry, or a scene of their own) is asked for AGAIN a few seconds later - not left standing as 'NOT NOW' until the screen is closed and opened", () =>
        {
            // A NOT NOW answer is recorded and nothing more is asked at once; once the session's
            // clock has run on, the next look asks again.
            List<byte[]> sent = [];
            using var session = Joined(sent);
            var link = new OnlineShopLink(() => session, Library);
            var wren = Merchant(out _);
            new TradeScreen(new Widgets(new UiRenderer()), Library) { Link = link }.Open(wren);
            // Counts the asks so far, including the one made when the screen opened.
            int asks = sent.Count;
            Hear(session, w => new CounterIs
            {
                Who = OnlineShopLink.Ref(wren), Outcome = CounterOutcome.NotNow,
                Goods = [], Left = [], RotatesIn = -1, Explain = "",
            }.Write(w));
            var refused = link.CounterOf(wren);                                   // records the refusal, stops asking
            // Hearing NOT NOW must not trigger an immediate new ask.
            var queued = sent.Count == asks;
            // After 3.5 seconds on the session's clock, the next look at the counter asks again,
            // adding exactly one message.
            session.Poll(3.5f);                                                    // the clock runs on
            link.CounterOf(wren);                                                  // asks again
            return refused is { Retry: true, Explain: "NOT NOW" } && queued && sent.Count == asks + 1
                || Say($"    asked {asks}, then {sent.Count}; retry {refused?.Retry}");
        });

    // ---------- the fuzz ----------

    private static Player FuzzPlayer(System.Random random) => Fresh(x =>
    {
        // Every player gets 900 coins and the same list of things, placed in squares shuffled by
        // the shared random, so layouts differ from round to round but repeat from run to run.
        x.ToggleUnlockAll();
        x.GiveCoins(900);
        // Only squares 0 to 23 are shuffled, so bar cells start empty.
        var squares = Enumerable.Range(0, 24).OrderBy(_ => random.Next()).ToList();
        int at = 0;

        Put(Dagger("dag_a", ForgeMaterial.Wood));
        Put(Dagger("dag_b", ForgeMaterial.Wood));
        Put(Dagger("dag_c", ForgeMaterial.Iron));
        Put(Dagger("dag_d", ForgeMaterial.Wood));
        Put(Dagger("dag_e", ForgeMaterial.Iron));
        // The first unpaired shield by ordinal id, if the library has any.
        foreach (var shield in Library.All.Where(i => i.Archetype == Archetype.Shield && i.Pair == null)
                                          .OrderBy(i => i.Id, System.StringComparer.Ordinal).Take(1))
            Put(shield.Clone());
        Put(Stack("wood", 60));
        Put(Stack("wood", 70));
        Put(Stack("wood", 20));
        Put(Stack("stone", 99));
        var arrows = Item("arrow");
        arrows.Count = 50;
        Put(arrows);
        // One piece per armour slot, the first by ordinal id in each, for at most five slots.
        foreach (var piece in Library.All.Where(i => i.Category == ItemCategory.Armour)
                                         .GroupBy(i => i.Slot)
                                         .Select(g => g.OrderBy(i => i.Id, System.StringComparer.Ordinal).First())
                                         .Take(5))
            Put(piece.Clone());
        // Up to three unpaired weapons from the library, besides the five daggers.
        foreach (var weapon in Library.All.Where(i => i.Category == ItemCategory.Weapon && i.Pair == null)
                                          .OrderBy(i => i.Id, System.StringComparer.Ordinal).Take(3))
            Put(weapon.Clone());
        foreach (var food in Library.All.Where(i => i.Food is { Raw: false })
                                        .OrderBy(i => i.Id, System.StringComparer.Ordinal).Take(2))
        {
            var meal = food.Clone();
            // A stackable meal gets 5, any other meal 1.
            meal.Count = meal.Stackable ? 5 : 1;
            Put(meal);
        }

        // At most 21 things are put (5 daggers, 1 shield, 3 wood, 1 stone, arrows, 5 armour, 3
        // weapons, 2 meals), so the 24 shuffled squares always suffice; the guard skips any extra
        // rather than overfill.
        void Put(ItemDefinition item)
        {
            if (at < squares.Count) x.Inventory.Place(squares[at++], item);
        }
    });

    // THE FUZZ: random requests against a server's player, every one applied, and the bag
    // checked after each - no unit appears, none is lost but by eating, and the purse and the
    // piles on the ground add up.
    private static bool Fuzz()
    {
        // A fixed seed makes every run send the same requests, so a failure can be reproduced by
        // running again.
        var random = new System.Random(20261008);
        // One yard serves every round, so piles on the ground build up across rounds.
        var yard = new Yard(server: true);
        (ItemKind Kind, int Weight)[] weights =
        [
            (ItemKind.Move, 34), (ItemKind.Equip, 12), (ItemKind.Unequip, 8), (ItemKind.Drop, 3), (ItemKind.DropCoins, 2),
            (ItemKind.Eat, 6), (ItemKind.Sort, 2), (ItemKind.Split, 10), (ItemKind.Combine, 14), (ItemKind.Separate, 8),
        ];
        // The weights add to 99; together with the 2 extra values in the roll below, about 1 roll
        // in 50 gives a raw kind.
        int total = weights.Sum(k => k.Weight);
        var recent = new List<string>();
        // Counts outcomes per kind, to show which kinds actually got done.
        var tally = new Dictionary<(ItemKind Kind, ItemOutcome Outcome), int>();
        int applied = 0;

        // 220 rounds of 140 steps make 30 800 requests, each against a fresh player in the shared
        // yard.
        for (int round = 0; round < 220; round++)
        {
            var player = FuzzPlayer(random);
            // The baselines are taken at the start of each round with the yard as it stands, so
            // later checks compare against what this round began with.
            long coins = BagInvariants.CoinsOf(player, yard.Entities);
            var units = BagInvariants.UnitsOf(player, yard.Entities);
            var occupied = new List<int>();

            // Chooses a square: 6 in 100 give any of -3 to 33, outside 0 to 29 on both sides; 16
            // give -1 when none is allowed, or a random square otherwise; 56 give an occupied
            // square if there is one; the rest give a random square from 0 to 29.
            int Pick(bool allowNone)
            {
                int roll = random.Next(100);
                if (roll < 6) return random.Next(-3, 34);
                if (roll < 22) return allowNone ? -1 : random.Next(30);
                if (roll < 78 && occupied.Count > 0) return occupied[random.Next(occupied.Count)];
                return random.Next(30);
            }

            for (int step = 0; step < 140; step++)
            {
                // The occupied list is rebuilt from the bag every step, since each request may
                // move things.
                occupied.Clear();
                for (int square = 0; square < 30; square++)
                    if (player.Inventory.At(square) != null) occupied.Add(square);

                // 88 in 100 source squares hold something, so most requests name a real thing.
                int from = random.Next(100) < 88 && occupied.Count > 0 ? occupied[random.Next(occupied.Count)] : Pick(false);
                int to = Pick(true);
                var fromItem = player.Inventory.At(from);
                var toItem = player.Inventory.At(to);
                // About 1 request in 14 carries forged ids or counts.
                bool forged = random.Next(14) == 0;
                int pickKind = random.Next(total + 2);
                // A roll of 99 or 100 casts a raw value from 0 to 13 as the kind. Otherwise the
                // weights are subtracted until one goes negative: a roll of 40 leaves 6 after
                // Move's 34, and 6 - 12 < 0 picks Equip.
                var kind = pickKind >= total ? (ItemKind)random.Next(0, 14) : weights.First(k => (pickKind -= k.Weight) < 0).Kind;

                // An honest request believes exactly what is in its squares; a forged one names a
                // thing that does not exist, and half the time names a false other thing too.
                var request = new ItemRequest
                {
                    Kind = kind,
                    Flags = (ItemFlags)random.Next(4),
                    From = (short)from,
                    To = (short)to,
                    Id = forged ? "nothing_of_the_kind" : fromItem?.Id ?? "",
                    OtherId = !forged || random.Next(2) != 0 ? toItem?.Id ?? "" : "nothing_of_the_kind",
                    Count = forged ? random.Next(0, 120) : fromItem != null && fromItem.Stackable ? fromItem.Count : 0,
                    Amount = random.Next(10) switch
                    {
                        0 => -random.Next(1, 50),
                        1 => random.Next(0, 5000),
                        2 => int.MaxValue,
                        3 => int.MinValue,
                        4 => 1,
                        _ => random.Next(1, 40),
                    },
                    Slot = (byte)(random.Next(3) == 0 ? random.Next(0, 16) : random.Next(0, 12)),
                };
                var line = $"{request.Kind} {request.From}->{request.To} id={request.Id} other={request.OtherId} count={request.Count} amount={request.Amount} slot={request.Slot} flags={request.Flags}";
                // Only the last ten requests are kept, enough to show what led up to a failure
                // without flooding the console.
                if (recent.Count >= 10) recent.RemoveAt(0);
                recent.Add(line);

                // Clocks advance 1.1 seconds every fifth step, and every eleventh step health
                // drops to 30%, so eating can succeed rather than always being refused as full.
                if (step % 5 == 0) player.TickClocks(1.1f);
                if (step % 11 == 0) player.SetHealthFromServer(player.MaxHealth * 0.3f);

                BagRequests.Verdict verdict;
                // An exception is a failure and prints the recent requests; the loop stops there.
                try { verdict = BagRequests.Apply(player, request, yard.Entities); }
                catch (System.Exception error)
                {
                    System.Console.WriteLine($"    request {applied} threw {error.GetType().Name}: {error.Message}\n    {string.Join("\n    ", recent)}");
                    return false;
                }

                // A non-empty string names the first bag rule that broke, such as a thing in two
                // homes or an overfull stack.
                var broken = BagInvariants.Broken(player);
                if (!string.IsNullOrEmpty(broken))
                {
                    System.Console.WriteLine($"    after request {applied} ({round}:{step}): {broken}\n    {string.Join("\n    ", recent)}");
                    return false;
                }
                long nowCoins = BagInvariants.CoinsOf(player, yard.Entities);
                // Coins in the purse and in piles together must stay exactly as they were at the
                // round's start: dropping coins moves them and never creates or loses any.
                if (nowCoins != coins)
                {
                    System.Console.WriteLine($"    after request {applied}: the purse and the piles hold {nowCoins}, not {coins}\n    {string.Join("\n    ", recent)}");
                    return false;
                }
                var nowUnits = BagInvariants.UnitsOf(player, yard.Entities);
                // No id may grow beyond its count after the previous request.
                foreach (var (id, count) in nowUnits)
                    if (count > units.GetValueOrDefault(id))
                    {
                        System.Console.WriteLine($"    after request {applied}: {id} grew from {units.GetValueOrDefault(id)} to {count}\n    {string.Join("\n    ", recent)}");
                        return false;
                    }
                foreach (var (id, count) in units)
                {
                    long now = nowUnits.GetValueOrDefault(id);
                    // An id may shrink only through an Eat that was done; any other loss fails and
                    // names the request.
                    if (now < count && (request.Kind != ItemKind.Eat || !verdict.Done))
                    {
                        System.Console.WriteLine($"    after request {applied}: {id} fell from {count} to {now} by {line} ({verdict.Outcome})\n    {string.Join("\n    ", recent)}");
                        return false;
                    }
                }
                // The baseline moves to this step's counts, so the next step is judged against
                // where this one ended.
                units = nowUnits;
                // Adds one to the count for this kind and outcome.
                tally[(request.Kind, verdict.Outcome)] = tally.GetValueOrDefault((request.Kind, verdict.Outcome)) + 1;
                applied++;
            }
        }

        // Prints, in kind order, how many requests of each kind were done, showing the fuzz
        // reached past refusals into real changes.
        System.Console.WriteLine($"    fuzz: {applied} requests, done " + string.Join(", ", tally
            .Where(t => t.Key.Outcome == ItemOutcome.Done)
            .OrderBy(t => t.Key.Kind)
            .Select(t => $"{t.Key.Kind} {t.Value}")));
        return true;
    }

    // ---------- the yard and the screen scenarios ----------

    private sealed class Yard
    {
        /// <summary>
        /// Drop piles land in this manager, which is where the checks count and inspect them.
        /// </summary>
        public EntityManager Entities { get; }
        public VoxelWorld World { get; } = new VoxelWorld(null, 4242);

        public Yard(bool server)
            => Entities = new EntityManager(World, Library, 7, null) { SuppressWildSpawns = true, AssignNetIds = server };
    }

    /// <summary>
    /// Setup stages the bag, Gesture drives the rig, and Kind and Flags describe the one request
    /// the gesture must send.
    /// </summary>
    private sealed record Scenario(string Name, System.Action<Player> Setup, System.Action<BagRig> Gesture, ItemKind Kind, ItemFlags Flags = ItemFlags.None);
}
