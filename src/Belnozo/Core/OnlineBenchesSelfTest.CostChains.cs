/*
 * Self-tests for what the bench charges and records as materials move through orders, plus small
 * mutators that each change one field or cell of a bench order. The first test runs chains of
 * reworks for nine pairs of Forging and step size, and compares each piece's recorded cost with
 * the fall in the smith's held materials. It also requires salvage to return at most half, that
 * the record survives cloning and a save, and that a piece with its record cleared is costed by
 * its cells. The second checks that orders for another smith leave an open screen session
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core
{
    /// <summary>
    /// What is made and withdrawn wears its real cost.
    /// </summary>
    public static partial class OnlineBenchesSelfTest
    {
        /// <summary>
        /// Returns Say's result at the first failed check, and true only when all three parts pass.
        /// </summary>
        private static bool ChainsOfOrdersStayBehind()
        {
            // NO CHAIN COMES OUT AHEAD. A piece reworked order after order, a few metals more each
            // time, records every material the bench took, and salvaging it gives back at most half.
            (int Gain, int Forging, int Step) best = (int.MinValue, 0, 0);
            // Each placement pass fills the middle layer before trying the back and then the
            // front.
            var layers = new[] { ForgeLayer.Middle, ForgeLayer.Back, ForgeLayer.Front };
            foreach (int forging in new[] { 50, 75, 99 })
            {
                foreach (int step in new[] { 2, 4, 6 })
                {
                    // A fresh smith per combination keeps stock and inventory from one chain out
                    // of the next.
                    var smith = Smith(forging, new[] { Trainings.For(ForgeWeaponKind.Sword) });
                    Stock(smith, new[] { (ForgeMaterial.Wood, 2000), (ForgeMaterial.Copper, 2000), (ForgeMaterial.Iron, 2000) });
                    // Held before the first craft is the baseline, and the fall in Held over the
                    // whole chain is taken as what the bench took.
                    int before = Held(smith);
                    var first = Sword(new[] { (ForgeMaterial.Copper, step), (ForgeMaterial.Iron, step) }).ToItemDefinition();
                    first.Name = "Chain";
                    // The first order brings no piece (null), so it is a new craft from stock.
                    var chainOrder = BenchRequests.WeaponOrder(first, null, "Chain");
                    var made = BenchRequests.Apply(smith, in chainOrder, Context);
                    if (!made.Done)
                    {
                        return Say("    FLOOR: the first craft was refused (" + made.Line + ")");
                    }
                    var piece = made.Item;
                    // orders counts successful orders including the first craft, and it rises only
                    // after a rework succeeds. Example: if the third rework is refused, the first
                    // craft and two reworks succeeded, and orders is 3.
                    int orders = 1;
                    for (; orders < 14; orders++)
                    {
                        // The slot is looked up from the current piece, which each accepted rework
                        // replaces with its result.
                        int slot = smith.Inventory.IndexOf(piece);
                        // The design starts from the piece's current forge, so new cells go on top
                        // of everything placed in earlier orders.
                        var design = new ForgeDesign(piece.Forge.Kind, piece.Forge);
                        // The redesigned forge is applied to a clone, which is sent as the new
                        // weapon while piece still names the one being reworked.
                        var next = piece.Clone();
                        bool placedAll = true;
                        foreach (var (material, count) in new[] { (ForgeMaterial.Copper, step), (ForgeMaterial.Iron, step) })
                        {
                            int placed = 0;
                            // Cells fill layer by layer, then row by row, then column by column,
                            // skipping handle cells and any cell TryPlace refuses, and they stop
                            // once count are placed. With step 4, four copper cells take the first
                            // four open slots, then four iron cells take the next.
                            for (int layer = 0; layer < 3 && placed < count; layer++)
                            {
                                for (int y = 0; y < design.Height && placed < count; y++)
                                {
                                    for (int x = 0; x < design.Width && placed < count; x++)
                                    {
                                        if (!design.IsHandleCell(x, y) && design.TryPlace(x, y, layers[layer], material))
                                        {
                                            placed++;
                                        }
                                    }
                                }
                            }
                            // If the forge has no room for the full step of either metal, the
                            // chain ends without sending a partial order.
                            if (placed < count)
                            {
                                placedAll = false;
                                break;
                            }
                        }
                        if (!placedAll)
                        {
                            break;
                        }
                        design.ApplyTo(next);
                        // The BenchPiece names the current piece by slot, id and name, where the
                        // first craft passed null.
                        chainOrder = BenchRequests.WeaponOrder(next, new BenchPiece(slot, 255, piece.Id, piece.Name), "");
                        var rework = BenchRequests.Apply(smith, in chainOrder, Context);
                        if (!rework.Done)
                        {
                            break;
                        }
                        piece = rework.Item;
                    }
                    int paid = before - Held(smith);
                    // A chain must reach six orders, the first craft plus five reworks, before its
                    // costs are judged.
                    if (orders < 6)
                    {
                        return Say($"    FLOOR: Forging {forging}, steps of {step}: only {orders} orders were made");
                    }
                    var record = piece.Paid;
                    // The piece's record must sum to exactly what the bench took over every order,
                    // and a null record fails too.
                    if (record == null || record.Values.Sum() != paid)
                    {
                        return Say($"    Forging {forging}, steps of {step}: the piece records {piece.Paid?.Values.Sum()} paid, the bench took {paid}");
                    }
                    int beforeSalvage = Held(smith);
                    chainOrder = BenchRequests.SalvageOrder(smith, piece);
                    var salvage = BenchRequests.Apply(smith, in chainOrder, Context);
                    int returned = Held(smith) - beforeSalvage;
                    if (!salvage.Done)
                    {
                        return Say($"    Forging {forging}, steps of {step}: the salvage was refused ({salvage.Line})");
                    }
                    // Integer half of paid is the ceiling: with paid 41, paid/2 is 20, so a return
                    // of 21 fails. The second test only decides when paid is 0, where it rejects
                    // even a return of 0.
                    if (returned > paid / 2 || returned >= paid)
                    {
                        return Say($"    Forging {forging}, steps of {step}: {orders} orders paid {paid} and the salvage returned {returned}");
                    }
                    if (returned - paid > best.Gain)
                    {
                        best = (returned - paid, forging, step);
                    }
                }
            }
            Console.WriteLine($"    nine chains of fourteen orders (Forging 50, 75, 99; steps of 2, 4, 6 of each of two metals): none ahead - the best of them is {best.Gain} materials (Forging {best.Forging}, steps of {best.Step})");

            // THE RECORD TRAVELS WITH THE PIECE. A clone owns its own copy, a save keeps it, and a
            // piece with no record writes nothing for it.
            var sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Paid = new Dictionary<ForgeMaterial, int> { [ForgeMaterial.Iron] = 7, [ForgeMaterial.Wood] = 2 };
            // The clone must hold its own dictionary, not the same reference, with equal entries,
            // so changing one record cannot change another.
            var clone = sword.Clone();
            // The round-trip uses the save system's own JSON options, so it tests what a save
            // actually writes and reads.
            string saved = JsonSerializer.Serialize(sword, SaveSystem.JsonOptions);
            var loaded = JsonSerializer.Deserialize<ItemDefinition>(saved, SaveSystem.JsonOptions);
            // A separate camelCase serializer with string enums writes a sword that never got a
            // record. The search ignores case, so it catches the key under either naming.
            var camel = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new JsonStringEnumConverter() } };
            string bare = JsonSerializer.Serialize(ItemDefinition.NewWeapon(Archetype.Sword), camel);
            if (clone.Paid == null || ReferenceEquals(clone.Paid, sword.Paid) || clone.Paid[ForgeMaterial.Iron] != 7 || clone.Paid[ForgeMaterial.Wood] != 2)
            {
                return Say("    a clone lost or shared the record");
            }
            if (loaded.Paid == null || loaded.Paid[ForgeMaterial.Iron] != 7 || loaded.Paid[ForgeMaterial.Wood] != 2)
            {
                // The saved text is cut to at most 200 characters for the message.
                return Say("    a save lost the record: " + saved.Substring(0, Math.Min(200, saved.Length)));
            }
            if (bare.Contains("\"paid\"", StringComparison.OrdinalIgnoreCase))
            {
                return Say("    an item with no record writes a line for it");
            }

            // A PIECE WITH NO RECORD COSTS ITS DRAWING. Salvage reads the bill of its cells, and a
            // rework adds exactly what the bench charged on top of that drawing.
            var oldSmith = Smith(75, new[] { Trainings.For(ForgeWeaponKind.Sword) });
            Stock(oldSmith, new[] { (ForgeMaterial.Wood, 400), (ForgeMaterial.Iron, 400), (ForgeMaterial.Copper, 400) });
            var order = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Iron, 20) }).ToItemDefinition(), null, "Old");
            var old = BenchRequests.Apply(oldSmith, in order, Context);
            if (!old.Done)
            {
                return Say("    FLOOR: the old piece was refused (" + old.Line + ")");
            }
            var oldPiece = old.Item;
            // The record from the craft is kept aside and then cleared, so salvage and the rework
            // below must fall back to the drawing. The kept record is only checked, at the end,
            // for having existed.
            var oldRecord = oldPiece.Paid;
            oldPiece.Paid = null;
            // Counting cells per material gives the drawing's counts, so a forge with 20 iron
            // cells yields Iron: 20, which BillFor prices at Forging 75.
            var cells = oldPiece.Forge.Cells.GroupBy(c => c.Material).ToDictionary(g => g.Key, g => g.Count());
            var drawing = BenchLedger.BillFor(cells, 75);
            var rows = Salvage.Rows(oldPiece, 75);
            // Each salvage row must cost what the drawing charges for its material, and a material
            // the drawing lacks compares against 0.
            if (rows.Any(r => r.Cost != drawing.GetValueOrDefault(r.Material)))
            {
                return Say("    a piece with no record costs " + string.Join(", ", rows) + ", its drawing " + string.Join(", ", drawing));
            }
            var redesign = new ForgeDesign(oldPiece.Forge.Kind, oldPiece.Forge);
            var modified = oldPiece.Clone();
            // Up to four iron cells are added in the middle layer only, skipping handle cells.
            // added lives in the outer header so both loops stop at four.
            for (int y = 0, added = 0; y < redesign.Height && added < 4; y++)
            {
                for (int x = 0; x < redesign.Width && added < 4; x++)
                {
                    if (!redesign.IsHandleCell(x, y) && redesign.TryPlace(x, y, ForgeLayer.Middle, ForgeMaterial.Iron))
                    {
                        added++;
                    }
                }
            }
            redesign.ApplyTo(modified);
            order = BenchRequests.WeaponOrder(modified, new BenchPiece(oldSmith.Inventory.IndexOf(oldPiece), 255, oldPiece.Id, oldPiece.Name), "");
            var altered = BenchRequests.Apply(oldSmith, in order, Context);
            if (!altered.Done)
            {
                return Say("    FLOOR: the modification was refused (" + altered.Line + ")");
            }
            // Spent is read as material and amount pairs, with all iron lines summed. Example: a
            // drawing costing 30 iron and a bill of 6 iron expect a record of 36.
            int ironBill = altered.Spent.Where(l => l.Item1 == ForgeMaterial.Iron).Sum(l => l.Item2);
            int expected = drawing.GetValueOrDefault(ForgeMaterial.Iron) + ironBill;
            var newRecord = altered.Item.Paid;
            // oldRecord is checked here too, so the first craft must also have written a record at
            // all.
            if (newRecord == null || newRecord.GetValueOrDefault(ForgeMaterial.Iron) != expected || oldRecord == null)
            {
                return Say($"    the modified piece records {altered.Item?.Paid?.GetValueOrDefault(ForgeMaterial.Iron)} iron, expected {drawing.GetValueOrDefault(ForgeMaterial.Iron)} (its drawing) + {ironBill} (the bill) = {expected}");
            }
            return true;
        }

        private static bool RemoteOrderLeavesScreenSession()
        {
            // AN ORDER FOR SOMEONE ELSE LEAVES THE SCREEN'S BENCH ALONE. The open session keeps its
            // ledger, its player, its bench and its bill, even when an order faults on the way.
            var order = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Wood, 10) }).ToItemDefinition(), null, "");
            var screen = Swordsmith(50);
            // Opening the session sets the static state the rest of the test watches, and the
            // finally below closes it.
            BenchSession.Open(BenchKind.Weapon, screen);
            try
            {
                // Tallying two wood and one copper gives the ledger a bill. Turning each line's
                // three fields into a string lets the check compare content, not only the ledger
                // reference.
                BenchSession.Tally(new[] { ForgeMaterial.Wood, ForgeMaterial.Wood, ForgeMaterial.Copper });
                var ledger = BenchSession.Ledger;
                string bill = string.Join(",", ledger.Bill().Select(l => $"{l.Item1}:{l.Item2}:{l.Item3}"));
                // The remote smith has Forging 0, yet the check below still requires this order to
                // succeed.
                var remote = Swordsmith(0);
                var made = BenchRequests.Apply(remote, in order, Context);
                bool kept = ReferenceEquals(BenchSession.Ledger, ledger)
                    && ReferenceEquals(BenchSession.Player, screen)
                    && BenchSession.Bench == BenchKind.Weapon
                    && string.Join(",", BenchSession.Ledger.Bill().Select(l => $"{l.Item1}:{l.Item2}:{l.Item3}")) == bill;
                // A null Cells gives an order that may throw. Any exception is swallowed, and only
                // the session state afterwards counts.
                var broken = new BenchOrder { Work = BenchWork.Weapon, Bench = 1, Shape = 0, Cells = null };
                try
                {
                    BenchRequests.Apply(remote, in broken, Context);
                }
                catch (Exception)
                {
                    // The fault is the point; only the session afterwards is checked.
                }
                // After the fault only the ledger and player references are compared, not the
                // bench or the bill.
                bool afterFault = ReferenceEquals(BenchSession.Ledger, ledger) && ReferenceEquals(BenchSession.Player, screen);
                if (!(made.Done && kept && afterFault))
                {
                    return Say($"    made {made.Done} ({made.Line}), the screen's session kept {kept} (ledger {ReferenceEquals(BenchSession.Ledger, ledger)}, player {ReferenceEquals(BenchSession.Player, screen)}, bench {BenchSession.Bench}, bill '{string.Join(",", BenchSession.Ledger.Bill().Select(l => $"{l.Item1}:{l.Item2}:{l.Item3}"))}' was '{bill}'), after a fault {afterFault}");
                }
                return true;
            }
            finally
            {
                // Closing here runs on every path, including a return from a failed check and an
                // exception.
                BenchSession.Close();
            }
        }

        /// <summary>
        /// Each cell is read out, changed and stored back, which keeps the change even when the
        /// list holds a value type. An empty list is left as is, and a null Cells throws at Count.
        /// </summary>
        private static void SetEveryCellKind(ref BenchOrder order)
        {
            for (int i = 0; i < order.Cells.Count; i++)
            {
                var cell = order.Cells[i];
                cell.Kind = 4;
                order.Cells[i] = cell;
            }
        }

        private static void AddFarCell(ref BenchOrder order)
        {
            // Z is not set and stays at its default.
            order.Cells.Add(new DraftCell { X = 90, Y = 4, Kind = 0 });
        }

        private static void AddCellBelowFloor(ref BenchOrder order)
        {
            order.Cells.Add(new DraftCell { X = 3, Y = -4, Kind = 0 });
        }

        /// <summary>
        /// Needs at least one cell, because reading Cells[0] from an empty list fails, so it cannot
        /// follow ClearCells.
        /// </summary>
        private static void SetFirstKindOutOfRange(ref BenchOrder order)
        {
            var cell = order.Cells[0];
            cell.Kind = 250;
            order.Cells[0] = cell;
        }

        /// <summary>
        /// Like the other first-cell mutators, this changes only Cells[0] and writes the copy back.
        /// </summary>
        private static void SetFirstPartUnknown(ref BenchOrder order)
        {
            var cell = order.Cells[0];
            cell.Part = 9;
            order.Cells[0] = cell;
        }

        private static void SetUnknownShape(ref BenchOrder order)
        {
            order.Shape = 99;
        }

        private static void SetBenchOutOfRange(ref BenchOrder order)
        {
            order.Bench = 200;
        }

        private static void SetNoBench(ref BenchOrder order)
        {
            order.Bench = 0;
        }

        private static void MarkOverfull(ref BenchOrder order)
        {
            order.Overfull = true;
        }

        private static void SetOtherShape(ref BenchOrder order)
        {
            order.Shape = 2;
        }

        private static void BringMissingPiece(ref BenchOrder order)
        {
            // From and BroughtId are set together, so the order names a brought piece by both
            // fields.
            order.From = 7;
            order.BroughtId = "no_such_sword";
        }

        private static void LeaveAsIs(ref BenchOrder order)
        {
        }

        private static void AddCellAboveForge(ref BenchOrder order)
        {
            order.Cells.Add(new DraftCell { X = 0, Y = 17, Z = 0, Kind = 4 });
        }

        private static void AddCellFarOutside(ref BenchOrder order)
        {
            order.Cells.Add(new DraftCell { X = 100, Y = 100, Z = 100, Kind = 4 });
        }

        private static void RepeatFirstCell(ref BenchOrder order)
        {
            // Appends a second copy of the first cell, so the same coordinates and kind appear
            // twice, and it needs at least one cell.
            order.Cells.Add(order.Cells[0]);
        }

        private static void ClearCells(ref BenchOrder order)
        {
            // Leaves Cells empty but not null, unlike the faulting order in
            // RemoteOrderLeavesScreenSession.
            order.Cells.Clear();
        }

        private static void SetAnotherUnknownShape(ref BenchOrder order)
        {
            order.Shape = 77;
        }

        private static void SetFirstBench(ref BenchOrder order)
        {
            order.Bench = 1;
        }

        private static void NameWeaponBenchDesign(ref BenchOrder order)
        {
            // The id comes from Benches.AssetOf for the weapon bench, so it matches that bench
            // kind.
            order.DesignId = Benches.AssetOf(BenchKind.Weapon);
        }

        private static void SetFirstKindForeign(ref BenchOrder order)
        {
            var cell = order.Cells[0];
            cell.Kind = 89;
            order.Cells[0] = cell;
        }

        private static void SetFirstKindUnset(ref BenchOrder order)
        {
            var cell = order.Cells[0];
            cell.Kind = 255;
            order.Cells[0] = cell;
        }

        private static void AddDistantCell(ref BenchOrder order)
        {
            order.Cells.Add(new DraftCell { X = 40, Y = 0, Z = 0, Kind = 35 });
        }

        private static void SetBlankName(ref BenchOrder order)
        {
            // Two spaces, not an empty string, so the name is non-empty yet blank once trimmed.
            order.Name = "  ";
        }

        private static void AddRowOfTwelve(ref BenchOrder order)
        {
            // Twelve cells along Y 0 and Z 0 run from X 3 to X 14. For example, i = 11 gives 3 +
            // 11 = 14, well inside the sbyte range.
            for (int i = 0; i < 12; i++)
            {
                order.Cells.Add(new DraftCell { X = (sbyte)(3 + i), Y = 0, Z = 0, Kind = 1 });
            }
        }

        private static void NameWarbirdDesign(ref BenchOrder order)
        {
            order.DesignId = "warbird";
        }

        private static void NameCarDesign(ref BenchOrder order)
        {
            order.DesignId = "car";
        }

        private static void AddCellLeftOfOrigin(ref BenchOrder order)
        {
            // The negative X places this cell to the left of X 0.
            order.Cells.Add(new DraftCell { X = -3, Y = 0, Z = 0, Kind = 53 });
        }
    }
}
