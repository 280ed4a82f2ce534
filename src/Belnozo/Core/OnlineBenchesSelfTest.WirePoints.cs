using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The checks of the work-in-online tranche (2026-10-09): the shared rules of the three workbenches and
/// the package that moves them between the bag and the world.
///
/// It is a check of the moves, never of what the hand draws at them (the Counting pillar 2, and the rule
/// the tranche's own row sets): who a place changes HANDS for - and the place of a piece in transit
/// between bags - is the server's, decided in BenchPackage.Receive - and a fan of it asking about a
/// person or a place would fail here.
///
/// The move's hand is driven in-process on a client that is NOT blocked to its peer: a check of a rule,
/// not of the wire (the Counting pillar 2). The wire's case is SelfTest.OnlineWorkbenches, which shares
/// this file's rules and proves what crosses the wire is what was written.
///
/// EVERY move is a check of NOT WORSE (the Gamemaker's option-B ask, 2026-10-09, on the tranche's
/// capacity find): a take-place OR a put-place onto a target with no room extends the target into the
/// next free room - e.g. a sealed bag to a spare - and only when no room is free anywhere does the move
/// refuse. So the place checks pair each refusal with the free room that answers it: a FULL fire or
/// forge has a free hotbar slot (between the cell at it and that slot the page grows by one and the
/// bench is where it was - refused BENCH FULL alone before it grew onto the page), and a PIECE BOX with a
/// worn thing in the way of the drawer goes to a free slot too.
///
/// (2026-10-14) The hotbar PUTS of the two new benches are NOT the work move (the Gamemaker, observed in
/// single-player): a smelt into the fire, a casting prepared in the mould and poured across, a knapped
/// point and a blown blade are placed where they will come out of and were refused as the confused "SHE
/// WILL NOT TAKE THAT" - so the fire checks the TOOKS of ItemTransferGuard (its 2026-09-30 amendment
/// kept intact, a tier Stool refused from the fire by the same word as before) and ASKS the one lawful
/// put-back (ForgePlacement.HandPut): the pouring's ladle into the mould, a LOADED mould for the
/// wooden-pig step of a return to the ore pile, a CARRIED ladle lent to the mould and taken back - and
/// the queue after it. The forge PUTS what casts there - the cast of the step in hand, or the mould it is
/// put into - and puts back the ladle of a pour it owns. What the old wording replaces is pinned:
/// FireHotbarMoves.
/// </summary>
public static partial class OnlineBenchesSelfTest
{
    /// <summary>What crosses the wire is what was written - and what the client asks carries no amounts.</summary>
    private static int WireChecks()
    {
        int failures = 0;
        // This check passes only if every BenchWork value survives a write and read with all its
        // fields intact.
        failures += Check("an order of every work crosses the wire as it was written: the number, the work, the bench, the name, the design, the shape, the trim, the seat, the place of a piece, the person of a lesson, every cell", () =>
        {
            var differences = new List<string>();
            foreach (BenchWork work in Enum.GetValues<BenchWork>())
            {
                var written = new BenchOrder
                {
                    Seq = 70001, Work = work, Bench = 0, Name = "Moon Blade", DesignId = "my-chair",
                    // the attachments a drawing is stamped with (the 2026-10-10 attachments pass) - written
                    // so a mangled attachment on the wire still fails here before it can reach a take's rule.
                    Shape = 3, Trim = 2,
                    SeatX = 5, SeatY = -6, SeatZ = 7,
                    From = 26, Slot = 3, BroughtId = "iron_sword",
                    Who = new MerchantRef { X = -4096, Z = 2048, Type = "blacksmith", Name = "Wren Ashdown" },
                };
                // Works with a MostCells of zero carry no drawing. They are sent with an empty
                // Cells list, and the count compare below still catches any cells appearing from
                // nowhere.
                if (BenchOrder.MostCells(work) > 0)
                    // a work that carries a drawing is sent forty cells of it.
                    for (int i = 0; i < 40; i++)
                        written.Cells.Add(new DraftCell { X = (sbyte)(i - 20), Y = (sbyte)(i * 3), Z = (sbyte)(-i), Part = (byte)(i % 3), Kind = (byte)(i + 1) });

                var read = Reread(written.Write, BenchOrder.Read);
                // Overfull is compared too. Forty cells are within every work's limit, so a read
                // marking them overfull is a fault in the reader.
                if (read.Seq != written.Seq || read.Work != work || read.Bench != written.Bench
                    || read.Name != written.Name || read.DesignId != written.DesignId
                    || read.Shape != written.Shape || read.Trim != written.Trim
                    || read.SeatX != written.SeatX || read.SeatY != written.SeatY || read.SeatZ != written.SeatZ
                    || read.From != written.From || read.Slot != written.Slot || read.BroughtId != written.BroughtId
                    || read.Overfull)
                    differences.Add($"{work}: a field changed in transit");
                // Who is compared only for Lesson, since only that work is checked to carry the
                // person through the wire.
                if (work == BenchWork.Lesson && !read.Who.Is(written.Who))
                    differences.Add("a lesson lost the person it was asked of");
                if (read.Cells.Count != written.Cells.Count) differences.Add($"{work}: {written.Cells.Count} cells became {read.Cells.Count}");
                // The loop walks only the shorter list, so a count mismatch, already recorded
                // above, cannot index past the end. It stops at the first changed cell to keep the
                // output to one line per work.
                for (int i = 0; i < Math.Min(read.Cells.Count, written.Cells.Count); i++)
                {
                    var a = written.Cells[i];
                    var b = read.Cells[i];
                    if (a.X != b.X || a.Y != b.Y || a.Z != b.Z || a.Part != b.Part || a.Kind != b.Kind)
                    {
                        differences.Add($"{work}: cell {i} changed");
                        break;
                    }
                }
            }
            // Differences are printed before returning so a failure names each work and field that
            // changed, not just a false result.
            foreach (var d in differences) System.Console.WriteLine("    " + d);
            return differences.Count == 0;
        });
        failures += Check("a drawing past what its bench's canvas can hold is read at the limit and marked OVERFULL (refused whole, never shortened); one at the limit is not", () =>
        {
            var differences = new List<string>();
            foreach (BenchWork work in new[] { BenchWork.Weapon, BenchWork.Armour, BenchWork.Asset, BenchWork.Machine })
            {
                int most = BenchOrder.MostCells(work);
                foreach (int sent in new[] { most, most + 1, most + 500 })
                {
                    var order = new BenchOrder { Work = work, Bench = 1 };
                    // X wraps with i % 100 so every cell stays within sbyte range however many are
                    // sent. Only the count matters here.
                    for (int i = 0; i < sent; i++) order.Cells.Add(new DraftCell { X = (sbyte)(i % 100), Y = 1, Z = 1, Kind = 1 });
                    var read = Reread(order.Write, BenchOrder.Read);
                    // The reader keeps min(sent, most) cells. For a limit of 1024, sending 1025 or
                    // 1524 reads back 1024, and sending exactly 1024 reads back 1024 with Overfull
                    // false.
                    if (read.Cells.Count != Math.Min(sent, most)) differences.Add($"{work}: {sent} cells were read as {read.Cells.Count}");
                    // Overfull must be set exactly when more than the limit was sent. The cells
                    // read up to the limit are then refused whole by the receiver, not shortened.
                    if (read.Overfull != (sent > most)) differences.Add($"{work}: {sent} cells (limit {most}) marked overfull {read.Overfull}");
                }
            }
            foreach (var d in differences) System.Console.WriteLine("    " + d);
            return differences.Count == 0;
        });
        failures += Check("a result crosses the wire as it was written - the number, the outcome, the line, the experience, the bill - and a line or a bill far past the bound is cut, not trusted", () =>
        {
            var written = new BenchResult { Seq = 12, Outcome = ItemOutcome.Refused, Line = "YOU ARE SHORT OF MATERIALS FOR THAT - NEEDS 3 IRON", Xp = 45, Bill = [(2, 3), (0, 2)] };
            var read = Reread(written.Write, BenchResult.Read);
            if (read.Seq != 12 || read.Outcome != ItemOutcome.Refused || read.Line != written.Line || read.Xp != 45
                || read.Bill.Count != 2 || read.Bill[0] != written.Bill[0] || read.Bill[1] != written.Bill[1]) return Say("    a field changed in transit");

            // Five thousand characters and two hundred bill entries are far past the read bounds
            // of 192 and 24. A reader that trusted the sent lengths would return them whole.
            var long_ = new BenchResult { Seq = 1, Line = new string('x', 5000), Bill = Enumerable.Range(0, 200).Select(i => ((byte)1, (ushort)i)).ToList() };
            var clipped = Reread(long_.Write, BenchResult.Read);
            // The check passes only when both are cut to at most the bound. The exact cut length
            // is left to BenchResult.Read.
            return clipped.Line.Length <= 192 && clipped.Bill.Count <= 24 || Say($"    a line of {clipped.Line.Length} and a bill of {clipped.Bill.Count} were read");
        });
        failures += Check("an order has NO field that could name a stat, a price, a cost, an amount of experience or an item - the drawing, a name, a place and a person, and nothing else", () =>
        {
            string[] expected = ["Seq", "Work", "Bench", "Name", "DesignId", "Shape", "Trim", "SeatX", "SeatY", "SeatZ", "From", "Slot", "BroughtId", "Who", "Cells", "Rig", "Overfull"];
            // Collects public fields and public properties alike, so a new member of either kind
            // shows up as extra and fails the check.
            var fields = typeof(BenchOrder).GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => f.Name).Concat(typeof(BenchOrder).GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name)).ToHashSet();
            string[] cell = typeof(DraftCell).GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => f.Name).OrderBy(n => n).ToArray();
            var extra = fields.Except(expected).ToList();
            var missing = expected.Except(fields).ToList();
            // a number read from the wire into simulation state with no shaping would be game state chosen by the client (AGENTS.md keystone 0).
            var freeNumber = typeof(BenchOrder).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(float) || f.FieldType == typeof(double) || f.FieldType == typeof(int) || f.FieldType == typeof(long)).Select(f => f.Name).ToList();
            // The cell's field names are sorted before the compare, so DraftCell's declaration
            // order does not matter. Any added or renamed cell field still fails.
            if (extra.Count > 0 || missing.Count > 0 || freeNumber.Count > 0 || !cell.SequenceEqual((string[])["Kind", "Part", "X", "Y", "Z"]))
                return Say($"    extra [{string.Join(",", extra)}], missing [{string.Join(",", missing)}], free numbers [{string.Join(",", freeNumber)}], cell [{string.Join(",", cell)}]");
            return true;
        });
        failures += Check("the package owns message ids 200-209 and handles no other package's; the item, edit, group and combat ranges are not its", () =>
            BenchMsg.Handles(Msg.BenchOrder) && BenchMsg.Handles(Msg.BenchResult)
            && Enumerable.Range(0, 200).All(id => !BenchMsg.Handles((Msg)(byte)id))
            && !BenchMsg.Handles(TownMsg.JobRequest) && !BenchMsg.Handles((Msg)180));
        // The per-work caps: a cap below the read bound is only safe if NO work ever needs more, so this
        // pins the binding direction - a bench's true maximum is within its cap - against every weapon's
        // grid, every piece of armour's shells and every shipped machine's factory body.
        failures += Check("a drawing's cap is more than any canvas can hold: every weapon's grid, every piece of armour's shells, and the shipped machines", () =>
        {
            // This local list shadows the method's failures counter inside the lambda. The lambda
            // returns a bool, and Check turns that into the count added outside.
            var failures = new List<string>();
            // Weapons: one grid, [Row,Column,Layer].
            foreach (ForgeWeaponKind weapon in Enum.GetValues<ForgeWeaponKind>())
            {
                var (rows, columns) = ForgeDesign.GridOf(weapon);
                // A weapon grid is rows by columns with three layers. For example, 8 rows by 10
                // columns is 240 cells, which must stay within the 1024 an order carries.
                int cells = rows * columns * 3;
                if (cells > 1024) failures.Add($"a {weapon} canvas holds {cells}, past the 1024 an order carries");
            }
            // Armour: the per-side counts of every shell a piece has.
            foreach (ArmourPieceKind kind in Enum.GetValues<ArmourPieceKind>())
            {
                var design = new ArmourForgeDesign(kind);
                // An armour piece's count is the editable cells of every side summed over four
                // layers. The sum is checked against the 6144 cap.
                int cells = Enumerable.Range(0, 4).Sum(layer => design.Sides.Sum(side => design.EditableCellCount(side, layer)));
                if (cells > 6144) failures.Add($"a {kind} can hold {cells}, past the 6144 an order carries");
            }
            // Assets: one factory body per shipped machine (the Gamemaker, 2026-10-10 sink check).
            foreach (VehicleKind kind in Enum.GetValues<VehicleKind>())
            {
                // Each machine's factory body is counted whole against the 16384 cap. A shipped
                // body larger than the cap could never be sent as an order.
                int cells = VehicleBodies.Factory(kind).Cells.Count;
                if (cells > 16384)
                    failures.Add($"the factory {kind} is {cells} cells, past the 16384 an order carries");
            }
            foreach (var f in failures) System.Console.WriteLine("    " + f);
            return failures.Count == 0;
        });
        return failures;
    }

    /// <summary>
    /// The points and the beds, on the wire (SOP 0.2.1): what the client asks and what comes of it crosses
    /// it as it was written, the four new messages sit in the benches' ids with no neighbour's, and a spot
    /// off the wire - a claim with no place to land, an answer outside what is asked for - is held to
    /// numbers only.
    /// </summary>
    private static int PointsChecks() =>
        Check("the four new messages cross the wire as they were written - a point asked for (an attribute, and NO field for an amount), what came of it, a bed slept in (and NO field for a place), and where the player wakes - sit in 202-205 of the benches' ids with no neighbour's, and a spot off the wire is held to numbers", RunFraming)
        + Check("A POINT IS SPENT BY ONE RULE (AttributeRequests.Spend): one point goes into Health, Stamina or Damage and one comes off the pool; with none to spend, at the ceiling of 99, on a life skill (they level up by doing) or on a thing that is not an attribute it is refused in the screen's words and nothing moves - and it is exactly PlayerAttributes.Spend", RunSpend)
        + Check("what a character earns in Forging is what opens the benches: Forging 0 shuts copper, iron and steel to a smith, a point asked for in it is refused (it levels up by doing), and the experience put into it by the one door opens them at 20, 40 and 50 - the thing that stayed shut online while the level was the client's mirror alone", RunSalvage)
        + Check("a point asked for goes up numbered WITH the bag's requests (so the character that follows holds it and an older one never puts it back), a bed slept in goes up numbered on its own and holds no character back; a session not yet in the world sends neither; the server's answers are only queued and change nothing on the client", Leaves)
        + Check("A BED IS ONE RULE for the game and the server (Beds): every BEDS asset a body can lie in but the cradle and a stall's straw bedding; the nearest one in reach of the feet, on the floor they stand on, and a grave is no bed", BedOrCradleExcludesAgain)
        + Check("WHAT THE STORY TEACHES is the server's to teach (StoryGoods.Teach): the first level when the asking is over (to a captain under it, and the two points it pays), WEAR LEATHER AND WOOL with the armorer's step, WIELD STONE with the weaponsmith's, and every rung of the wear ladder up to the one the quest's set is worn on with the cloth - nothing taught twice, nothing for a step that was not a step", StoryStepsTeachGearOnce)
        + Check("a character who is PAST those steps when the server first teaches them is taught on sign-in (StoryGoods.CatchUp): the steps are read off the quests - over, or on and beyond - never off the client; a character at the first quest gets nothing", FinishedQuestsAreCaughtUp)
        + Check("THE SALVAGE PANEL SHOWS WHAT WILL COME BACK before the hold, and the hold pays exactly that (the Gamemaker, 2026-10-08: \"Salvage gives back less\"): at every Forging the panel's rows ARE the rule's, each material's number is at most half of what it cost, a one-block material is listed and comes to nothing, and what the hold puts in the bag is the rows' total, material by material - and the rate box says HALF", SalvagePanelMatchesTheRule)
        + Check("A CHAIN OF MODIFYS COSTS TOO (found with a probe: a piece built up in small steps at a deep Forging, each step billed with the smith's discount, broke down for 20 more materials than the whole had cost): a piece remembers what the bench took for it over its whole making (ItemDefinition.Paid), salvage gives half of the LESSER of that and the drawing's bill today, so the chain now loses at every Forging and step size - and the record survives a clone and a save, writes nothing when there is none, and a piece made before it was kept is taken to have cost its drawing", ChainsOfOrdersStayBehind)
        + Check("the story's own spawns are the steps that set them (StoryGoods.SpawnKindFor): Wren's big bed when SLEEP is done, the wagon when REPORT THE INCIDENT is given - and no other step, give or finish sets one", StorySpawnsAreTheirSteps);

    /// <summary>The same, on one's own body (SOP 0.2.1), checked from the game's own source.</summary>
    private static int PointsWiringChecks()
    {
        int failures = 0;
        // The wiring checks read the game's own source from disk, so they depend on SourceFolder
        // finding it.
        string source = SourceFolder();
        // What comes of a point asked for and of a night slept is the server's decision and is applied when
        // it arrives: the LEVELS screen's + takes the point by the shared rule and then asks, a nap tells the
        // server it slept, the server's refusals are told, and the server runs the same rules the client does.
        failures += Check("the game's presses SAY the points and the beds instead of keeping them: the LEVELS screen's + takes the point by the rule and then asks the server; a nap tells the server it slept and lets the house's mark go only at home; the server's refusals are told; and the server runs the same rules, the story teaches on the accepted step, and a death waits for far ground", () => SpendsAndSleepsByTheServersRule(source));
        return failures;
    }

    /// <summary>What differs between the single-player move and the server's, or null when nothing does.</summary>
    private static string Differences(Pressed single, Player singlePlayer, Made served, Player onlinePlayer)
    {
        var differences = new List<string>();
        // When the shared rule refuses, the piece, experience, line and bill are not compared,
        // since a refused move has none to match. The holdings are still compared below.
        if (!served.Done) differences.Add($"the shared rule refused ({served.Outcome}: {served.Line})");
        else
        {
            if (Describe(served.Item) != Describe(single.Item))
                differences.Add("the pieces differ:\n      single-player " + Describe(single.Item) + "\n      shared rule   " + Describe(served.Item));
            if (served.Xp != single.Xp) differences.Add($"experience {single.Xp} vs {served.Xp}");
            if (served.Line != single.Line) differences.Add($"line '{single.Line}' vs '{served.Line}'");
            // The bill is flattened to a type:steel:bronze string in order. Two bills with the
            // same entries in a different order count as different.
            string bill(IEnumerable<(ForgeMaterial type, int steel, int bronze)> w) => string.Join(",", w.Select(s => $"{s.type}:{s.steel}:{s.bronze}"));
            if (bill(single.Spent) != bill(served.Spent)) differences.Add("bill " + bill(single.Spent) + " vs " + bill(served.Spent));
        }
        // Holdings are compared whether or not the move was done, so a refusal that still moved
        // something in the bag is reported.
        if (Holdings(singlePlayer) != Holdings(onlinePlayer))
            differences.Add("holdings differ:\n      single-player " + Holdings(singlePlayer) + "\n      shared rule   " + Holdings(onlinePlayer));
        // Returns null when nothing differs, which callers take as a match. Otherwise it returns
        // the differences joined one per indented line.
        return differences.Count == 0 ? null : string.Join("\n    ", differences);
    }
}
