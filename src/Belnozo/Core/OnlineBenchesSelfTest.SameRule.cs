/*
 * Checks that a bench produces identical results whether it runs on the single-player path or
 * through BenchRequests.Apply, the shared rule a server runs. For each case, one or more fresh
 * players are built and the reference is made in single-player: a weapon or armour bench, a
 * carpenter's or wright's BenchSession with its ledger, Salvage.Break, or Trainings.Teach. The
 * same drawing, order or lesson then goes through BenchRequests for a second player, and the
 * results are compared with Differences, Holdings or Describe. BenchSession is static shared
 * state: Open binds it to one game, Tally and the ledger bill that game, and Close must run on
 * every path before a BenchRequests call. Each Check's result is summed into the count this method
 * returns.
 */
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class OnlineBenchesSelfTest
{
        /// <summary>The heart of this lane: the same item must come out of the workbench whether
        /// its drawing is made in single-player or asked of the server over the wire. Each check
        /// asserts the bill paid, the item, the experience, the record and the resulting bag
        /// equal; and a floor checks the examples are not vacuous.</summary>
        private static int SameRuleChecks()
        {
            // Every Check's return value is added here, and the sum is the method's result.
            var fails = 0;
            // Within each check, a failing condition reaches Say with the reason, and the lambda
            // returns what Say returns; a passing condition short-circuits past it.
            fails += Check("a SWORD drawn on the real weapon bench and made again by the shared rule from nothing but its cells: the same item (every number the drawing is worth), the same bill after the smith's discount, the same experience, the same line, the same bag", () =>
            {
                // Two separately built swordsmiths at the same Forging start with matching bags,
                // so any difference in what each ends up holding comes from the bench itself.
                var a = Swordsmith(50);
                // The drawn blade has 9 copper, 5 iron and 2 steel cells, 16 in all, which is
                // enough to show a discount and to include the dearest of the three metals.
                var reference = SinglePlayerWeapon(a, d => DrawBlade(d, (ForgeMaterial.Copper, 9), (ForgeMaterial.Iron, 5), (ForgeMaterial.Steel, 2)));
                // A FLOOR: the reference must spend less than its cells cost, earn experience
                // and do damage - or the discount went unexercised and this check is vacuous.
                if (reference == null)
                    return Say("    FLOOR: the single-player bench did not finish and settle");
                // The cell count stands for the undiscounted bill, one unit per cell: 16 here, so
                // the floor below expects the reference to have spent fewer than 16.
                var cost = reference.Item.Forge.Cells.Count;
                // The second element of each spent entry is the amount paid for that material, and
                // the entries are summed across materials.
                var spent = reference.Spent.Sum(s => s.Item2);
                if (spent >= cost || reference.Xp <= 0 || reference.Item.Stat(StatKind.Damage) <= 0f)
                    return Say($"    FLOOR: the reference did not exercise the rule - {cost} cells cost {spent}, earned {reference.Xp} xp, damage {reference.Item.Stat(StatKind.Damage):0.#} (the Forging discount and the dearest rung should show)");

                // Only the finished item is handed to the shared rule, so it has to work out the
                // bill, stats and experience again from the item's cells.
                var b = Swordsmith(50);
                var made = BenchRequests.Apply(b, BenchRequests.WeaponOrder(reference.Item, null, reference.Item.Name), Context);
                // Differences compares the reference outcome and player a against the served
                // outcome and player b, and it returns null only when they agree.
                var difference = Differences(reference, a, made, b);
                if (difference != null) return Say("    " + difference);
                // A served item that is the same object it was shown would make every comparison
                // pass trivially, so it must be a new instance.
                return made.Item != reference.Item || Say("    the shared rule handed back the very object it was shown");
            });

            // The helm case has no spend floor, only experience and armour, because its 20 cells
            // (14 leather, 6 steel) are placed cell by cell on the armour bench.
            fails += Check("a HELM drawn on the real armour bench, made again by the shared rule: the same piece, bill, experience and bag", () =>
            {
                var a = Armourer(50);
                // The callback places each filled cell of a Helm drawing through the bench's
                // TryPlace, the way a player's brush would.
                var reference = SinglePlayerArmour(a, d =>
                {
                    foreach (var (x, y, z, material) in Helm((ForgeMaterial.Leather, 14), (ForgeMaterial.Steel, 6)).FilledCells())
                        d.TryPlace(x, y, z, material);
                });
                if (reference == null)
                    return Say("    FLOOR: the single-player armour bench did not finish and settle");
                if (reference.Xp <= 0 || reference.Item.Stat(StatKind.Armour) <= 0f)
                    return Say($"    FLOOR: the reference earned {reference.Xp} xp with armour {reference.Item.Stat(StatKind.Armour):0.#}");

                var b = Armourer(50);
                // The armour order is built from the reference piece alone, like the weapon order
                // above.
                var made = BenchRequests.Apply(b, BenchRequests.ArmourOrder(reference.Item, null, reference.Item.Name), Context);
                var difference = Differences(reference, a, made, b);
                return difference == null || Say("    " + difference);
            });

            fails += Check("a FURNISHING at the carpenter's, billed and paid the way Game writes it: the same bill, experience, line and bag - and the piece is minted exactly as a game on its own mints it (a price of no one's saying: a merchant scores it), whatever the client believes its chair is worth", () =>
            {
                // The chair is 4 by 4 by 2 planks (32), then four red awning along the top edge and
                // one cobble: 37 blocks in all, which is over the minimum, so it earns experience.
                var chair = new List<(int x, int y, int z, BlockType block)>();
                for (var x = 0; x < 4; x++)
                    for (var z = 0; z < 4; z++)
                        for (var y = 0; y < 2; y++)
                            chair.Add((x, y, z, BlockType.Plank));
                for (var x = 0; x < 4; x++) chair.Add((x, 2, 0, BlockType.AwningRed));
                chair.Add((0, 3, 0, BlockType.Cobble));

                // Open binds the static BenchSession to this game; Tally and Ledger below read
                // that binding until Close.
                var game = StockedCarpenter();
                BenchSession.Open(BenchKind.Carpenter, game);
                try
                {
                    // A refused Paint counts as a floor failure, because the chair would then
                    // differ from the 37 blocks counted above.
                    var design = new AssetDesign();
                    foreach (var (x, y, z, block) in chair)
                        if (!design.Paint(x, y, z, block))
                            return Say($"    FLOOR: the carpenter's brush refused {block} at {x},{y},{z}");
                    // Tally loads the painted blocks into the session's ledger. Settle then bills
                    // the game and returns the spent entries, or null when the bag is short.
                    BenchSession.Tally(design.Cells.Values);
                    var stool = design.ToBlueprint("my-stool", "My Stool");
                    var spent = BenchSession.Ledger.Settle(game);
                    if (spent == null)
                        return Say("    FLOOR: the single-player bill was short");
                    // The piece is minted at price 0, matching the single-player path, so the
                    // served piece must also come back at price 0 and leave its value to
                    // TradeScreen.
                    var minted = ItemDefinition.NewAsset(stool.Id, stool.Name, 0);
                    game.GiveOrDrop(minted);
                    // Experience is worked out from the spent materials and the cell count, 37
                    // here, which is over the minimum.
                    var xp = PlayXp.ForCraft(PlayXpRules.Default, minted, spent.Select(s => s.Item1), false, stool.Cells.Count);
                    game.GainExperience(xp);
                    // The reference outcome is assembled by hand in the same Pressed shape that
                    // BenchRequests.Apply returns, so Differences can compare the two directly.
                    var reference = new Pressed(minted, xp, BenchRequests.Stowed(stool.Name, true, xp), spent);
                    // The session is closed before the server path so that BenchRequests does not
                    // run inside this game's session. The finally block also closes it when one of
                    // the early returns is taken.
                    BenchSession.Close();

                    var server = StockedCarpenter();
                    var made = BenchRequests.Apply(server, BenchRequests.AssetOrder(stool), Context);
                    var difference = Differences(reference, game, made, server);
                    if (difference != null) return Say("    " + difference);
                    var piece = made.Item;
                    // The piece counts as priced when its own Price is 0 and the merchant's asking
                    // price and buyback both equal those of the single-player piece.
                    var priced = piece.Price == 0 && TradeScreen.PriceOf(piece) == TradeScreen.PriceOf(minted) && TradeScreen.BuybackOf(piece) == TradeScreen.BuybackOf(minted);
                    System.Console.WriteLine($"    note: a merchant asks {TradeScreen.PriceOf(piece)} and pays {TradeScreen.BuybackOf(piece)} for the chair, as in a game on its own (minted at the shelf's floor price of 35 it asked 35 and paid 17)");
                    // The served piece's Id must be "asset_" followed by the blueprint id, and its
                    // Asset must be that id.
                    return piece.Id == "asset_my-stool" && piece.Asset == "my-stool" && priced && piece.Category == ItemCategory.Asset && xp > 0
                        || Say($"    the piece is {piece.Id} for {piece.Asset} at {piece.Price} (asks {TradeScreen.PriceOf(piece)}, pays {TradeScreen.BuybackOf(piece)}; a game on its own: asks {TradeScreen.PriceOf(minted)}, pays {TradeScreen.BuybackOf(minted)}), xp {xp}");
                }
                finally { BenchSession.Close(); }
            });

            fails += Check("A FURNISHING UNDER THE MINIMUM IS STILL MADE AND PAYS NOTHING, online as at home (the Gamemaker, 2026-10-08: \"Add a minimum\"): a one-block chair is billed one plank and handed over with no experience; a piece of 31 blocks likewise; 32 pays the ladder's 5 - and the experience is the server's, banked on its Player", () =>
            {
                // The smith is at Forging 0 and trained for the first asset category, with 120
                // wood, which covers the whole run: 1+2+31+32+40 = 106.
                var a = Smith(0, Trainings.ForAssets(Trainings.AssetCategories[0]));
                Stock(a, (ForgeMaterial.Wood, 120));
                var done = new List<string>();
                // Each pair is a block count and the experience it should pay. Counts below 32 pay
                // 0, while 32 and 40 both pay 5, so the boundary is tested from both sides.
                foreach (var (cells, pays) in new[] { (1, 0), (2, 0), (31, 0), (32, 5), (40, 5) })
                {
                    // These snapshots are taken before each order, so the checks below measure
                    // only what this one order billed and banked.
                    var wood = a.MaterialCount(ForgeMaterial.Wood);
                    var xp = a.Experience;
                    var made = BenchRequests.Apply(a, BenchRequests.AssetOrder(ProbeChair(cells)), Context);
                    // A refusal is recorded, and the rest of that pass is skipped because there is
                    // no chair to inspect.
                    if (!made.Done) { done.Add($"    the chair of {cells} blocks was refused: {made.Line}"); continue; }
                    // The reported experience and the experience actually banked on the player
                    // must both equal the expected amount.
                    if (made.Xp != pays || a.Experience - xp != pays)
                        done.Add($"    a chair of {cells} blocks paid {made.Xp} (banked {a.Experience - xp}), not {pays}");
                    // The check expects exactly one wood billed per block, so a 31-block chair
                    // must cost 31.
                    if (wood - a.MaterialCount(ForgeMaterial.Wood) != cells)
                        done.Add($"    a chair of {cells} blocks was billed {wood - a.MaterialCount(ForgeMaterial.Wood)} wood");
                    if (a.CarriedAndWorn(i => i.Id == "asset_probe-chair").Count == 0)
                        done.Add($"    a chair of {cells} blocks was not handed over");
                    // The chair is removed after each pass, so the next pass's lookup by id finds
                    // only the chair that pass made.
                    a.RelinquishItem(a.CarriedAndWorn(i => i.Id == "asset_probe-chair").First());
                }
                foreach (var line in done) System.Console.WriteLine(line);
                return done.Count == 0;
            });

            fails += Check("A CRAFT-THEN-SALVAGE LOOP COSTS MATERIALS, through the shared rule (the Gamemaker, 2026-10-08: \"Salvage gives back less\"): a sword of one block of each of four metals - 55 experience a craft - made and broken down five times by a smith with the Forging for it loses materials every lap (none ever comes out ahead in any), at every Forging that can do both, and a bigger piece gets back half", () =>
            {
                // Five laps at one Forging: a craft then a break of that same piece.
                foreach (var forging in new[] { 50, 60, 75, 99 })
                {
                    // Each Forging in the list gets a fresh smith, so the laps at one level never
                    // carry over into another.
                    var a = Smith(forging, Trainings.For(ForgeWeaponKind.Sword));
                    Stock(a, (ForgeMaterial.Wood, 200), (ForgeMaterial.Stone, 50), (ForgeMaterial.Copper, 50), (ForgeMaterial.Iron, 50), (ForgeMaterial.Steel, 50));
                    // The blade has one cell each of stone, copper, iron and steel, and the same
                    // definition is ordered on every lap.
                    var blade = Sword((ForgeMaterial.Stone, 1), (ForgeMaterial.Copper, 1), (ForgeMaterial.Iron, 1), (ForgeMaterial.Steel, 1)).ToItemDefinition();
                    blade.Name = "Loop Blade";
                    var paid = 0;
                    for (var lap = 1; lap <= 5; lap++)
                    {
                        // Every material's count is snapshotted, so a gain in any single material
                        // is caught even when the total falls.
                        var before = Enum.GetValues<ForgeMaterial>().ToDictionary(m => m, a.MaterialCount);
                        var beforeTotal = before.Values.Sum();
                        var made = BenchRequests.Apply(a, BenchRequests.WeaponOrder(blade, null, "Loop Blade"), Context);
                        if (!made.Done) return Say($"    Forging {forging}, lap {lap}: the craft was refused ({made.Line})");
                        paid += made.Xp;
                        var brought = made.Item;
                        // The piece just made is the one broken down, which closes one
                        // craft-then-salvage lap.
                        var broke = BenchRequests.Apply(a, BenchRequests.SalvageOrder(a, brought), Context);
                        // When the salvage is refused and the piece is still carried, it is
                        // dropped, so a refusal cannot leave an extra item behind for later laps.
                        if (!broke.Done && a.Inventory.IndexOf(brought) >= 0) a.RelinquishItem(brought);
                        var after = Enum.GetValues<ForgeMaterial>().ToDictionary(m => m, a.MaterialCount);
                        // The lap fails if the total did not drop or if any single material rose.
                        // For example, with 200 wood and 50 of each other material, the total
                        // before the first lap is 400.
                        if (after.Values.Sum() >= beforeTotal || after.Any(kv => kv.Value > before[kv.Key]))
                            return Say($"    Forging {forging}, lap {lap}: {beforeTotal} materials before, {after.Values.Sum()} after ({string.Join(", ", after.Where(kv => kv.Value != before[kv.Key]).Select(kv => $"{kv.Key} {before[kv.Key]}->{kv.Value}"))})");
                    }
                    // A FLOOR: the loop under test is the one the Gamemaker asked about - it
                    // paid experience.
                    if (paid <= 0)
                        return Say($"    FLOOR: Forging {forging}: the five laps paid no experience, so the loop under test is not the one the Gamemaker asked about");
                }

                // The floor for the salvage itself: a bigger piece - 41 iron - gets back half
                // of its bill at this Forging.
                {
                    // The smith is at Forging 30 with no stock, so after salvage the iron count
                    // equals exactly what came back.
                    var a = Smith(30, Trainings.For(ForgeWeaponKind.Sword));
                    var slab = ItemDefinition.NewWeapon(Archetype.Sword);
                    slab.Id = "big_slab";
                    slab.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
                    // The slab has 41 iron cells in a row along x, which makes an undiscounted
                    // bill of 41.
                    for (var k = 0; k < 41; k++) slab.Forge.Cells.Add(new ForgeCellData { X = k, Y = 0, Material = ForgeMaterial.Iron });
                    a.Inventory.Place(3, slab);
                    const int bill = 41;
                    // BillFor gives the discounted iron bill at Forging 30, and the expected
                    // return is that bill halved by integer division: a bill of 37, for example,
                    // would give back 18.
                    var at = BenchLedger.BillFor(new Dictionary<ForgeMaterial, int> { [ForgeMaterial.Iron] = bill }, 30)[ForgeMaterial.Iron];
                    var back = BenchRequests.Apply(a, BenchRequests.SalvageOrder(a, slab), Context);
                    // The bill must also fall between 36 and 41, so the halving is tested on a
                    // bill that the discount has actually touched.
                    return back.Done && a.MaterialCount(ForgeMaterial.Iron) == at / 2 && at >= 36 && at <= bill || Say($"    a 41-iron piece (bill {at} at Forging 30) came back as {a.MaterialCount(ForgeMaterial.Iron)} ({back.Line}), not half of the bill");
                }
            });

            fails += Check("a MACHINE at the wright's, billed and paid the way Game writes it (the bill spent whole, the machine handed over): the same bag; and a boat is refused unless it is one - a raft of three planks costs nothing", () =>
            {
                // The cells cycle through iron, dark and wood by x mod 3, four of each across 12
                // cells, and one canvas cell on top makes 13.
                var card = new VehicleBlueprint
                {
                    Id = "my-car", Name = "My Car", Kind = VehicleKind.Car, SeatX = 1, SeatY = 2, SeatZ = 1,
                };
                for (var x = 0; x < 12; x++)
                    card.Cells.Add(new VehicleCellData
                    {
                        X = x, Y = 0, Z = 0,
                        Block = x % 3 == 0 ? BlockType.ForgeIron : x % 3 == 1 ? BlockType.Dark : BlockType.ForgeWood,
                    });
                card.Cells.Add(new VehicleCellData { X = 0, Y = 1, Z = 0, Block = BlockType.Canvas });
                var game = StockedWright();
                BenchSession.Open(BenchKind.Vehicle, game);
                try
                {
                    // Spend returns whether the tallied bill could be paid; unlike the carpenter's
                    // Settle, it returns no spent list.
                    BenchSession.Tally(card.Cells.Select(c => c.Block));
                    if (!BenchSession.Ledger.Spend(game)) return Say("    FLOOR: the single-player bill was short");
                    game.GiveOrDrop(ItemDefinition.NewVehicle(card));
                }
                finally { BenchSession.Close(); }

                var server = StockedWright();
                var served = BenchRequests.Apply(server, BenchRequests.MachineOrder(card), Context);
                // The served Id must start with "vehicle_my-car_" and equal "vehicle_" plus its
                // Vehicle, so Vehicle is the blueprint id followed by a suffix. A machine pays no
                // experience.
                if (!served.Done || Holdings(game) != Holdings(server) ||
                    !served.Item.Id.StartsWith("vehicle_my-car_", StringComparison.Ordinal) ||
                    served.Item.Id != "vehicle_" + served.Item.Vehicle || served.Xp != 0)
                    return Say($"    done {served.Done} ({served.Line}), made {served.Item?.Id}/{served.Item?.Vehicle}, xp {served.Xp}\n      single-player {Holdings(game)}\n      shared rule   {Holdings(server)}");

                // A boat too small to be one is refused in the machine's own words with nothing
                // taken; a real one is made.
                var raft = new VehicleBlueprint { Id = "my-raft", Name = "Raft", Kind = VehicleKind.Boat, SeatX = 1, SeatY = 1, SeatZ = 1 };
                // A three-plank boat is the small case, and it must be refused.
                for (var x = 0; x < 3; x++) raft.Cells.Add(new VehicleCellData { X = x, Y = 0, Z = 0, Block = BlockType.ForgeWood });
                var player = StockedWright();
                // Holdings is snapshotted so the refusal can be shown to have taken nothing.
                var wood = Holdings(player);
                var refused = BenchRequests.Apply(player, BenchRequests.MachineOrder(raft), Context);
                var stillWood = Holdings(player);
                var big = new VehicleBlueprint { Id = "my-boat", Name = "My Boat", Kind = VehicleKind.Boat, SeatX = 5, SeatY = 1, SeatZ = 5 };
                // The boat's floor is 24 by 12, which is 288 planks, plus one plank at the seat:
                // 289 cells.
                for (var x = 0; x < 24; x++) for (var z = 0; z < 12; z++) big.Cells.Add(new VehicleCellData { X = x, Y = 0, Z = z, Block = BlockType.ForgeWood });
                big.Cells.Add(new VehicleCellData { X = 5, Y = 1, Z = 5, Block = BlockType.ForgeWood });
                // The same player orders the real boat after the refusal, which also shows that
                // the refused raft left the stock usable.
                var floats = BenchRequests.Apply(player, BenchRequests.MachineOrder(big), Context);
                // The raft counts as refused properly only if its line names a flat bottom and the
                // player's holdings are unchanged.
                var flat = !refused.Done && refused.Line.Contains("FLAT BOTTOM", StringComparison.Ordinal) && stillWood == wood;
                var boat = floats.Done && floats.Item.Vehicle.StartsWith("my-boat_", StringComparison.Ordinal);
                return flat && boat
                    ? true
                    : Say($"    the raft: refused {flat} '{refused.Line}'; the boat: {floats.Outcome} '{floats.Line}'");
            });

            fails += Check("SALVAGE, the same: a forged sword broken down returns what Salvage.Break returns - half of what the piece cost, rounded down for each material - the piece out of every place it was, the same line; and a smith not yet deep enough, a piece never forged and a piece the story gave are refused with the piece still theirs", () =>
            {
                // Breaking is half of the bill, not of the melt.
                var a = Smith(40, Trainings.For(ForgeWeaponKind.Sword));
                // Two smiths at Forging 40 each hold an identical piece in slot 4, so
                // single-player and the shared rule break down equal pieces from equal bags.
                var b = Smith(40, Trainings.For(ForgeWeaponKind.Sword));
                var sword = SalvagePiece();
                var alsoSword = SalvagePiece();
                a.Inventory.Place(4, sword);
                b.Inventory.Place(4, alsoSword);
                // Salvage.Break is the single-player reference. Its returned materials and items
                // also produce the line that the served salvage must match.
                var (returned, items) = Salvage.Break(a, sword);
                var made = BenchRequests.Apply(b, BenchRequests.SalvageOrder(b, alsoSword), Context);
                // Besides the same line and bag, the served piece must be gone from b's inventory.
                if (!made.Done || made.Line != BenchRequests.SalvageLine(returned, items) ||
                    Holdings(a) != Holdings(b) || b.Inventory.IndexOf(alsoSword) >= 0)
                    return Say($"    done {made.Done} '{made.Line}' vs '{BenchRequests.SalvageLine(returned, items)}'\n      single-player {Holdings(a)}\n      shared rule   {Holdings(b)}");

                // Forging 5 is the smith's level for the too-early case.
                var early = Smith(5, Trainings.For(ForgeWeaponKind.Sword));
                var tooEarly = SalvagePiece();
                early.Inventory.Place(4, tooEarly);
                var bag = Holdings(early);
                var refusedYoung = BenchRequests.Apply(early, BenchRequests.SalvageOrder(early, tooEarly), Context);
                // A refusal only counts if the piece is still in slot 4 and nothing else in the
                // bag moved.
                var young = refusedYoung != null && !refusedYoung.Done && early.Inventory.IndexOf(tooEarly) == 4 && Holdings(early) == bag;

                var mine = Smith(40, Trainings.For(ForgeWeaponKind.Sword));
                // A sword made with NewWeapon and given no Forge drawing is the never-forged case.
                var bought = ItemDefinition.NewWeapon(Archetype.Sword);
                bought.Id = "bought_sword";
                mine.Inventory.Place(4, bought);
                var refusedBought = BenchRequests.Apply(mine, BenchRequests.SalvageOrder(mine, bought), Context);
                var neverForged = refusedBought != null && !refusedBought.Done && mine.Inventory.IndexOf(bought) == 4;

                var given = SalvagePiece();
                given.Quest = true;
                // This piece goes in slot 5 because slot 4 already holds the bought sword.
                mine.Inventory.Place(5, given);
                var refusedGift = BenchRequests.Apply(mine, BenchRequests.SalvageOrder(mine, given), Context);
                var story = refusedGift != null && !refusedGift.Done && mine.Inventory.IndexOf(given) == 5;
                return young && neverForged && story || Say($"    too early {young}, never forged {neverForged}, the story's {story}");
            });

            fails += Check("a LESSON, the same: the person's trade and ring and the player's purse decide - paid and learnt together or not at all - in the conversation's own words, as Trainings.Teach says them", () =>
            {
                // The course is the axe training, looked up by its id.
                var course = Trainings.All.First(o => o.Id == Trainings.For(ForgeWeaponKind.Axe));
                const int price = 1;
                var single = Smith(0);
                single.GiveCoins(2000);
                // Single-player teaching returns a Lesson. The served Teach gets the course id,
                // the teacher's trade and the same price.
                var lesson = Trainings.Teach(single, course, price);
                var wire = Smith(0);
                wire.GiveCoins(2000);
                var made = BenchRequests.Teach(wire, course.Id, "blacksmith", price);
                // The served line must match LessonSays for the single-player result, and the
                // coins and knowledge must match too.
                var same = lesson == Lesson.Taught && made.Done && made.Line == BenchRequests.LessonSays(lesson, course, single) &&
                    Holdings(single) == Holdings(wire) && wire.KnowsTraining(course.Id);

                // Asking again for a course already learnt must be refused with the "ALREADY KNOW"
                // line.
                var again = BenchRequests.Teach(wire, course.Id, "blacksmith", price);
                var empty = Smith(0);
                var before = Holdings(empty);
                // This smith is given none of the 2000 coins the others got. The lesson must then
                // be refused as short, with nothing taken and nothing learnt.
                var broke = BenchRequests.Teach(empty, course.Id, "blacksmith", price);
                // A teacher whose trade does not match the course, and a course id that does not
                // exist, must both be refused.
                var wrong = BenchRequests.Teach(Smith(0), course.Id, "armorer", price);
                var invented = BenchRequests.Teach(Smith(0), "craft_everything", "blacksmith", price);
                var refused = !again.Done && again.Line.Contains("ALREADY KNOW", StringComparison.Ordinal) &&
                    !broke.Done && broke.Line.Contains("SHORT", StringComparison.Ordinal) && Holdings(empty) == before && !empty.KnowsTraining(course.Id) &&
                    !wrong.Done && !invented.Done;
                return same && refused
                    ? true
                    : Say($"    same {same}, again '{again.Line}', broke '{broke.Line}', wrong person '{wrong.Line}', invented '{invented.Line}'");
            });

            fails += Check("a smith's FORGING is the player's own, read off the player and not off the process: two smiths forging one drawing at the same moment get their own quality, discount and materials - and the session each was stood in is gone", () =>
            {
                var a = Swordsmith(0);
                var b = Swordsmith(40);
                // One order object is reused for all three requests, so any state kept between
                // them would show as a difference.
                var order = BenchRequests.WeaponOrder(Sword((ForgeMaterial.Wood, 14)).ToItemDefinition(), null, "Plain Blade");
                var rookieBlade = BenchRequests.Apply(a, order, Context);
                var masterBlade = BenchRequests.Apply(b, order, Context);
                // A second rookie ordered after the master must match the first rookie, which
                // shows that the master's Forging did not carry over into the next request.
                var again = BenchRequests.Apply(Swordsmith(0), order, Context);
                if (!rookieBlade.Done || !masterBlade.Done || !again.Done)
                    return Say($"    {rookieBlade.Line} | {masterBlade.Line} | {again.Line}");

                // The master's blade is minted at the forger's quality; read back from a save it
                // is worked out again at quality 1 by RefreshDrawn. This says by how much.
                var savedAndReloaded = new Func<ItemDefinition, ItemDefinition>(made => { var c = made.Clone(); ItemDatabase.RefreshDrawn(c); return c; });
                var reloaded = savedAndReloaded(masterBlade.Item);
                System.Console.WriteLine($"    note: the master's blade hits for {masterBlade.Item.Stat(StatKind.Damage):0.##}; read back from a save it is worked out again at quality 1 and hits for {reloaded.Stat(StatKind.Damage):0.##} (RefreshDrawn, as in single-player)");

                // Expected quality is 1 plus 40 times the per-point gain, capped at
                // ForgeQualityMax. For example, a gain of 0.01 per point would make the master hit
                // 1.4 times as hard as the rookie.
                var quality = 1f + 40f * CombatTuning.Current.ForgeQualityPerPoint;
                var ratio = masterBlade.Item.Stat(StatKind.Damage) / rookieBlade.Item.Stat(StatKind.Damage);
                var paidC = rookieBlade.Spent.Sum(s => s.Drawn);
                var paidB = masterBlade.Spent.Sum(s => s.Drawn);
                // The damage ratio must match that quality within 1e-3, and the master must pay
                // less for the same drawing.
                var dealt = Math.Abs(ratio - Math.Min(quality, CombatTuning.Current.ForgeQualityMax)) < 1e-3f && paidB < paidC;
                // A session closed on every path: a leaked one would make the next request nobody's.
                var closed = !BenchSession.Active && BenchSession.Player == null;
                // Describe compares the whole item as text, so any stat difference between the two
                // rookies shows up.
                var same = Describe(rookieBlade.Item) == Describe(again.Item);
                return dealt && closed && same ? true : Say($"    damage ratio {ratio:0.####} (quality {quality:0.####}), paid {paidC} vs {paidB}, session active {BenchSession.Active}");
            });

            fails += Check("THE DRAWING IS THE AUTHORITY: what the shared rule makes, for a smith whose Forging adds nothing, is exactly what ItemDatabase.RefreshDrawn (the rule a load runs on every drawn piece) says of its cells - a sword and a helm, whatever numbers the piece is given afterwards", () =>
            {
                // At Forging 0 the quality multiplier is 1, so the served stats should be exactly
                // what the drawing alone gives.
                var a = Smith(0, Trainings.For(ForgeWeaponKind.Sword), Trainings.For(ArmourPieceKind.Helmet));
                Stock(a, (ForgeMaterial.Wood, 80), (ForgeMaterial.Stone, 40), (ForgeMaterial.Leather, 40));
                // The sword has 13 cells and the helm 14, both within the stock given above.
                var blade = Sword((ForgeMaterial.Stone, 9), (ForgeMaterial.Wood, 4)).ToItemDefinition();
                var hat = Helm((ForgeMaterial.Leather, 10), (ForgeMaterial.Wood, 4)).ToItemDefinition();
                var made = BenchRequests.Apply(a, BenchRequests.WeaponOrder(blade, null, ""), Context);
                var worn = BenchRequests.Apply(a, BenchRequests.ArmourOrder(hat, null, ""), Context);
                if (!made.Done || !worn.Done) return Say("    sword: " + made.Line + "; helm: " + worn.Line);
                var failures = new List<string>();
                foreach (var sent in new[] { made.Item, worn.Item })
                {
                    var read = sent.Clone();
                    // An item with a Forge drawing is checked on weapon stats, and any other item
                    // on armour stats.
                    var stats = sent.Forge != null
                        ? new[] { StatKind.Damage, StatKind.Durability, StatKind.Weight, StatKind.AttackSpeed, }
                        : new[] { StatKind.Armour, StatKind.Weight, };
                    // The stats are overwritten with 12345 first, so any stat that RefreshDrawn
                    // fails to recompute will differ from the served item.
                    foreach (var k in stats) read.SetStat(k, 12345f);
                    ItemDatabase.RefreshDrawn(read);
                    if (Describe(read) != Describe(sent))
                        failures.Add($"{sent.Name}: made\n      {Describe(sent)}\n      read back\n      {Describe(read)}");
                }
                foreach (var line in failures) System.Console.WriteLine("    " + line);
                return failures.Count == 0;
            });
            // The result is the total gathered from every Check above.
            return fails;
        }
}
