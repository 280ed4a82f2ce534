/*
 * Tests the homestead office's arrange door and its bill from start to finish. Each EditCheck
 * scenario builds its own rig, runs inside WithParityAssets, and returns true or prints a reason
 * through Say. Together the scenarios pin down how a plan is settled against the filed record:
 * what the bag and the owed purse pay or get back, how the revision is kept, and which gates
 * refuse a plan whole. Later scenarios follow a filed record into the terrain commit and follow a
 * player-drawn asset through the global asset resolver. Many steps snapshot the record's JSON and
 * the bag so a refused arrangement can be shown to change nothing.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.OpenGL;
using Cell = Belnozo.World.Homesteads.Cell;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Adds up the results of the EditCheck calls starting from 0, so each scenario is one more
    /// term in the sum. Lines marked FLOOR report a failed setup step, not the behaviour under
    /// test.
    /// </summary>
    private static int EditOffice() =>
        0
        + EditCheck(
            "PLACE AND LIFT ARE ONE SETTLEMENT, AND REFUND (HR36, HR38, HR81): two chairs put down take two from the bag and file the plan with the revision counted; lifting one gives it back to the bag; with the bag FULL the lifted piece waits in the OWED purse - and nothing, ever, is dropped on the ground; COLLECT then pays it",
            () => WithParityAssets(() =>
            {
                // The rig starts with three chairs in the bag. Putting two down should leave 1,
                // and the land should then hold 2.
                var rig = NewEditRig(3);
                if (rig.Cells.Count < 8) return Say($"    FLOOR: only {rig.Cells.Count} free cells on the rig's land");
                // A settlement that changes something bumps the revision by exactly one, so the
                // check expects before + 1.
                var before = rig.Record.Revision;
                var plan = rig.Plan();
                plan.Props.Add(ChairAt(rig, 0, 0));
                plan.Props.Add(ChairAt(rig, 1, 0));
                var put = rig.Arrange(plan);
                if (!put.Ok || !put.Changed || rig.Count("pp_chair") != 1 || rig.Record.Plan.Props.Count != 2
                    || rig.Record.Revision != before + 1) return Say($"    two chairs down: ok {put.Ok}, {rig.Count("pp_chair")} left in the bag, {rig.Record.Plan.Props.Count} on the land, revision {rig.Record.Revision} ('{put.Line}')");
                if (!put.Line.Contains("2 PIECES USED", StringComparison.Ordinal)) return Say($"    the line does not say what was used: '{put.Line}'");
                var lift = rig.Plan();
                // Removing index 1 lifts the second chair, so the bag goes from 1 back to 2 and
                // the land holds 1.
                lift.Props.RemoveAt(1);
                if (!rig.Arrange(lift).Ok || rig.Count("pp_chair") != 2 || rig.Record.Plan.Props.Count != 1) return Say($"    a lifted chair did not come back: {rig.Count("pp_chair")} in the bag");
                var round = rig.Plan();
                // The two extra chairs use up the remaining two, which empties the bag and leaves
                // three chairs on the land for the full-bag case.
                round.Props.Add(ChairAt(rig, 2, 0));
                round.Props.Add(ChairAt(rig, 3, 0));
                if (!rig.Arrange(round).Ok || rig.Count("pp_chair") != 0) return Say("    FLOOR: the bag was not emptied of chairs");
                // Filling the bag means a refund cannot fit. Clearing Dropped first means any
                // count afterwards comes only from this arrangement.
                FillTheBag(rig.Host.Player, 0);
                rig.Host.Dropped.Clear();
                var lift2 = rig.Plan();
                // Index 2 is the third chair. With the bag full it must go to Owed.Assets, the bag
                // stays at 0 chairs, and nothing goes to Dropped.
                lift2.Props.RemoveAt(2);
                var backSpill = rig.Arrange(lift2);
                if (!backSpill.Ok || rig.Count("pp_chair") != 0 || !rig.Host.Keeper.Owed.Assets.Contains("pp_chair") || rig.Host.Dropped.Count != 0)
                    return Say($"    with a full bag: ok {backSpill.Ok}, {rig.Count("pp_chair")} chairs in the bag, owed {string.Join(",", rig.Host.Keeper.Owed.Assets)}, {rig.Host.Dropped.Count} dropped on the ground");
                if (!backSpill.Line.Contains("WAIT IN YOUR PURSE", StringComparison.Ordinal)) return Say($"    the line does not say where the piece is: '{backSpill.Line}'");
                // Frees two ballast slots so Collect has room to pay the owed chair into the bag.
                // Item1 of Collect's result carries what was paid.
                foreach (var ballast in rig.Host.Player.Inventory.Items.Where(i => i.Id.StartsWith("asset_ballast", StringComparison.Ordinal)).Take(2).ToList()) rig.Host.Player.RelinquishItem(ballast);
                var paid = HomesteadOffice.Collect(rig.Host).Item1;
                return paid.Bag.Assets.Count == 1 && rig.Count("pp_chair") == 1 && rig.Host.Keeper.Owed.IsEmpty && rig.Host.Dropped.Count == 0
                    || Say("    COLLECT did not pay the lifted chair into the bag");
            }))
        + EditCheck(
            "MOVING A PIECE COSTS NOTHING AND A PLAN THAT CHANGES NOTHING CHANGES NOTHING (HR36, HR38): a chair moved a few cells is a change (the revision counts) that spends and refunds nothing; the same plan again is Ok and unchanged - no revision, nothing to lay",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(2);
                var laid = rig.Plan();
                laid.Props.Add(ChairAt(rig, 0, 0));
                if (!rig.Arrange(laid).Ok) return Say("    FLOOR: the chair was not put down");
                var revision = rig.Record.Revision;
                var bag = rig.Count("pp_chair");
                var moved = rig.Plan();
                // Swaps the only chair for one at cell 1 turned to rotation 2. The number of
                // chairs stays the same, so nothing is spent or refunded.
                moved.Props[0] = ChairAt(rig, 1, 2);
                var answer = rig.Arrange(moved);
                // A move must still count as a change: the revision goes up by one, the bill is
                // free, the bag count is unchanged and the purse stays empty.
                if (!answer.Ok || !answer.Changed || rig.Record.Revision != revision + 1 || rig.Count("pp_chair") != bag
                    || answer.Bill is not { IsFree: true } || !rig.Host.Keeper.Owed.IsEmpty) return Say($"    a moved chair: ok {answer.Ok}, changed {answer.Changed}, revision {rig.Record.Revision}, bag {rig.Count("pp_chair")} of {bag}, free {answer.Bill?.IsFree}");
                if (rig.Record.Plan.Props[0].X != rig.Cells[1].Item1 || rig.Record.Plan.Props[0].Rotation != 2)
                    return Say("    the moved chair is not where the plan put it");
                // Arranging the record's own plan again must give NOTHING CHANGED and leave the
                // revision where the move put it.
                var again = rig.Arrange(rig.Plan());
                if (!again.Ok || again.Changed || again.Line != "NOTHING CHANGED" || rig.Record.Revision != revision + 1)
                    return Say($"    the same plan again: ok {again.Ok}, changed {again.Changed}, '{again.Line}', revision {rig.Record.Revision}");
                var turned = rig.Plan();
                // Rotation 7 must be filed as 3. That matches 7 & 3, the masking used on chair
                // rotations in the commit scenario further on.
                turned.Props.Add(ChairAt(rig, 2, 7));
                var beyond = rig.Arrange(turned);
                return beyond.Ok && rig.Record.Plan.Props.Count == 2 && rig.Record.Plan.Props[1].Rotation == 3
                    || Say($"    a piece turned seven quarters: ok {beyond.Ok}, filed at {rig.Record.Plan.Props.LastOrDefault()?.Rotation}");
            }))
        + EditCheck(
            "A STALE REVISION IS REFUSED WHOLE (HR36, HR61): a plan made against an older record is refused YOUR LAND CHANGED - OPEN IT AGAIN and nothing is spent or filed; so is a second settlement made against the revision the first one has since moved on",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(4);
                // The revision is taken before the first settlement, so after it succeeds this
                // value is one behind the record.
                var taken = rig.Record.Revision;
                var first = rig.Plan();
                first.Props.Add(ChairAt(rig, 0, 0));
                if (!rig.Arrange(first, taken).Ok || rig.Record.Revision != taken + 1) return Say("    FLOOR: the first settlement was refused");
                // A JSON snapshot after the first settlement lets the test compare the whole
                // record after the stale attempt.
                var afterFirst = rig.Record.ToJson();
                var bagAfter = rig.Count("pp_chair");
                var second = rig.Plan();
                second.Props.Add(ChairAt(rig, 1, 0));
                var stale = rig.Arrange(second, taken);
                if (stale.Ok || stale.Line != "YOUR LAND CHANGED - OPEN IT AGAIN" || rig.Record.ToJson() != afterFirst || rig.Count("pp_chair") != bagAfter) return Say($"    an older revision: ok {stale.Ok}, '{stale.Line}', the land or the bag moved");
                // A base revision five ahead of the record is refused too, so the base must match
                // the record exactly, not merely be at least as new.
                var future = rig.Arrange(second, taken + 5);
                if (future.Ok || future.Line != "YOUR LAND CHANGED - OPEN IT AGAIN") return Say("    a revision from the future was taken");
                // Resubmitting the same plan against the current revision succeeds, which shows
                // only the stale base caused the refusal.
                return rig.Arrange(second, rig.Record.Revision).Ok || Say("    the fresh revision was refused");
            }))
        + EditCheck(
            "THE COST IS RECOMPUTED FROM THE RECORD, NEVER TRUSTED FROM THE SCREEN (HR38): the door takes a plan and no price - a plan listing more chairs than the bag holds is refused whole naming the shortfall, with the bag, the purse and the land exactly as they were; the bill is the plan against the record (pieces used, pieces back), pure, and equals what the door then takes",
            () => WithParityAssets(() =>
            {
                // One chair in the bag against a plan of two gives a shortfall of one.
                var rig = NewEditRig(1);
                var before = rig.Record.ToJson();
                var plan = rig.Plan();
                plan.Props.Add(ChairAt(rig, 0, 0));
                plan.Props.Add(ChairAt(rig, 1, 0));
                // BillFor prices the new plan against the record's plan and changes nothing. The
                // Short text it builds is what the door must return word for word.
                var bill = HomesteadOffice.BillFor(rig.Host, rig.Record.Plan, plan);
                if (bill.Affordable || bill.PiecesUsed != 2 || bill.Short != "YOU HAVE 1 OF ASSET pp_chair - THIS NEEDS 2")
                    return Say($"    the bill: affordable {bill.Affordable}, {bill.PiecesUsed} used, '{bill.Short}'");
                var answer = rig.Arrange(plan);
                // The refused door must leave the record JSON, the single chair and the empty
                // purse exactly as they were.
                if (answer.Ok || answer.Line != bill.Short || rig.Record.ToJson() != before || rig.Count("pp_chair") != 1 || !rig.Host.Keeper.Owed.IsEmpty)
                    return Say($"    a short bag: ok {answer.Ok}, '{answer.Line}', something moved");
                // Source read: the door has no price parameter.
                if (!Pins(Read("Core", nameof(HomesteadOffice) + ".Arrange.cs"),
                    ("public static ArrangeResult Arrange(IHomesteadHost host, string id, int baseRevision, HomesteadPlan plan, PlacementExtras? extras = null)",
                        "the door's signature changed - it must take no price")))
                    return false;
                // One more chair makes the bag two. The recomputed bill is then affordable, and
                // the door spends both chairs, leaving 0.
                rig.Give("pp_chair", 1);
                var recomputed = HomesteadOffice.BillFor(rig.Host, rig.Record.Plan, plan);
                var paid2 = rig.Arrange(plan);
                return recomputed.Affordable && paid2.Ok && paid2.Bill is { PiecesUsed: 2 } && rig.Count("pp_chair") == 0
                    || Say("    the bill the screen shows is not the one the door takes");
            }))
        + EditCheck(
            "THE WALL BILL (HR38, HR55): a wall costs the book's rate for every cell more - 5 stone a cell at the default unit - drawn from the OWED purse FIRST and then the bag, all or nothing (30 stone against a bill of 60 is refused YOU HAVE 30 STONE (BAG + PUT BY) - THIS NEEDS 60 with nothing spent); taken away it is refunded in full, bag first then the purse",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig();
                var keeper = rig.Host;
                // 40 stone owed plus 30 in the bag gives 70 held. At 5 stone a cell, 12 cells bill
                // 60.
                keeper.Keeper.SetOwed(new HomesteadOwed { Stone = 40 });
                keeper.Player.GiveMaterial(ForgeMaterial.Stone, 30);
                var bill12 = HomesteadOffice.BillFor(keeper, rig.Record.Plan, PlanWithWallRun(12, rig));
                if (bill12.StoneToPay != 60 || bill12.StoneHeld != 70 || !bill12.Affordable)
                    return Say($"    the bill of 12 cells: {bill12.StoneToPay} stone, {bill12.StoneHeld} held");
                var ok = rig.Arrange(PlanWithWallRun(12, rig));
                // The purse pays first: its 40 goes to 0, and the remaining 20 comes from the bag,
                // so 30 becomes 10.
                if (!ok.Ok || keeper.Keeper.Owed.Stone != 0 || keeper.Player.MaterialCount(ForgeMaterial.Stone) != 10)
                    return Say($"    12 cells: ok {ok.Ok}, purse {keeper.Keeper.Owed.Stone}, bag {keeper.Player.MaterialCount(ForgeMaterial.Stone)} (want 0 and 10) '{ok.Line}'");
                // 20 put by and 10 in the bag against twelve cells more (a bill of 60) is refused
                // whole; nothing the bag or the purse held is spent.
                keeper.Keeper.SetOwed(new HomesteadOwed { Stone = 20 });
                var shortBefore = rig.Record.ToJson();
                var short_ = rig.Arrange(PlanWithWallRun(24, rig));
                // The 24-cell plan is refused with the combined 30 named, and the purse at 20, the
                // bag at 10 and the record JSON must all be unchanged.
                if (short_.Ok || short_.Line != "YOU HAVE 30 STONE (BAG + PUT BY) - THIS NEEDS 60" || keeper.Keeper.Owed.Stone != 20 || keeper.Player.MaterialCount(ForgeMaterial.Stone) != 10 || rig.Record.ToJson() != shortBefore)
                    return Say($"    a short bill: ok {short_.Ok}, '{short_.Line}', purse {keeper.Keeper.Owed.Stone}, bag {keeper.Player.MaterialCount(ForgeMaterial.Stone)}");
                // Four cells come down into the bag first; with the bag FULL the rest waits in the
                // owed purse - nothing is dropped.
                var half = rig.Arrange(PlanWithWallRun(8, rig));
                // Going from 12 to 8 cells takes four down: 4 × 5 = 20 stone back. The bag has
                // room and takes it all, 10 becoming 30, and the purse stays at 20.
                if (!half.Ok || keeper.Player.MaterialCount(ForgeMaterial.Stone) != 30 || keeper.Keeper.Owed.Stone != 20)
                    return Say($"    4 cells down: ok {half.Ok}, bag {keeper.Player.MaterialCount(ForgeMaterial.Stone)} (want 30), purse {keeper.Keeper.Owed.Stone}");
                // Removes every material item and then fills the bag, so none of the coming stone
                // refund can fit in it.
                foreach (var mat in keeper.Player.Inventory.Items.Where(i => i.Category == ItemCategory.Material).ToList()) keeper.Player.RelinquishItem(mat);
                FillTheBag(keeper.Player, 0);
                keeper.Dropped.Clear();
                // Taking the last 8 cells down refunds 8 × 5 = 40 stone, all of it to the purse:
                // 20 + 40 = 60. Back must report 40 owed for this one settlement.
                var spilled = rig.Arrange(PlanWithWallRun(0, rig));
                if (!spilled.Ok || keeper.Keeper.Owed.Stone != 60 || keeper.Dropped.Count != 0 || spilled.Back is not { Owed.Stone: 40 })
                    return Say($"    all taken down with a full bag: ok {spilled.Ok}, purse {keeper.Keeper.Owed.Stone} (want 60), dropped {keeper.Dropped.Count}");
                return true;
            }))
        + EditCheck(
            "THE WALL'S STONE ROUNDS SO NO LOOP MINTS IT (HR55): a block of two voxels (2.5 stone a cell) - three cells are billed 8 (rounded UP) and taken away give back 7 (rounded DOWN); drawing and lifting a wall over and over only ever loses stone",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig();
                // Two voxels per block halves the rate to 2.5 stone a cell, so three cells cost
                // 7.5. The bill rounds that up to 8 and the refund rounds it down to 7.
                rig.Host.Rules = ClaimBook with { VoxelsPerBlock = 2 };
                rig.Host.Player.GiveMaterial(ForgeMaterial.Stone, 30);
                if (HomesteadOffice.BillFor(rig.Host, rig.Record.Plan, PlanWithWallRun(3, rig)).StoneToPay != 8) return Say("    three cells at 2.5 are not billed 8");
                // Each draw-and-lift round must lose exactly one stone: 30 → 29 → 28 → 27. Any
                // gain or bigger loss means the rounding is wrong.
                for (var round = 1; round <= 3; round++)
                {
                    var before = rig.Host.Player.MaterialCount(ForgeMaterial.Stone);
                    if (!rig.Arrange(PlanWithWallRun(3, rig)).Ok || !rig.Arrange(PlanWithWallRun(0, rig)).Ok) return Say($"    round {round}: the wall was not drawn and lifted");
                    var after = rig.Host.Player.MaterialCount(ForgeMaterial.Stone);
                    if (after != before - 1) return Say($"    round {round}: drawn and lifted, the bag went from {before} to {after} stone (8 paid, 7 back: one lost)");
                }
                return true;
            }))
        + EditCheck(
            "THE PROPERTY DESK IS NEVER LIFTED (HR20): it is not among the owner's pieces, so no plan can lift it - the planned layer's first prop is the desk before and after any arrangement; a piece put on the desk's cells is refused THE PROPERTY DESK STANDS THERE at the door as the ghost refuses it",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(3);
                // The desk's asset id comes from the office bench kind. It must be missing from
                // the owner's props but be the first prop of the planned layer.
                var desk = Benches.AssetOf(BenchKind.Office);
                if (rig.Record.Plan.Props.Any(p => p.Asset == desk) || new DeskPlan { rig = rig }.PlannedAsset() != desk)
                    return Say("    the desk is among the owner's pieces, or is not the planned layer's first prop");
                var plan = rig.Plan();
                plan.Props.Add(ChairAt(rig, 0, 0));
                if (!rig.Arrange(plan).Ok || new DeskPlan { rig = rig }.PlannedAsset() != desk || rig.Record.Plan.Props.Any(p => p.Asset == desk))
                    return Say("    an arrangement moved or lifted the desk");
                var onDesk = rig.Plan();
                // A chair two cells along from the desk's origin stands on the desk's cells. The
                // record already holds one chair, so the refused piece is reported at index 1.
                onDesk.Props.Add(Prop("pp_chair", rig.Record.Desk.X + 2, rig.Record.Desk.Z, 0, false));
                var fail = rig.Arrange(onDesk);
                if (fail.Ok || fail.Line != "THE PROPERTY DESK STANDS THERE" || fail.Failure is not { Kind: PieceKind.Prop, Index: 1 })
                    return Say($"    a chair beside the desk: ok {fail.Ok}, '{fail.Line}'");
                // The plan never names the desk: an empty plan takes down only the chairs.
                return rig.Arrange(new HomesteadPlan()).Ok && new DeskPlan { rig = rig }.PlannedAsset() == desk && rig.Count("pp_chair") == 3
                    || Say("    an empty plan lifted the desk or spent a chair");
            }))
        + EditCheck(
            "NOTHING OF ANYONE'S UNDER A PIECE, AT THE DOOR (HR37): a grave three columns from a chair refuses the settlement - SOMETHING LIES HERE - A GRAVE, naming the piece - with the bag untouched; four away it is taken; a parked machine says A MACHINE",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(2);
                var plan = rig.Plan();
                plan.Props.Add(ChairAt(rig, 0, 0));
                // The world position of the chair's cell: the founder's origin plus the cell
                // offset. The obstacles below are placed relative to it.
                var fw = rig.Record.FounderX + rig.Cells[0].Item1;
                var fz = rig.Record.FounderZ + rig.Cells[0].Item2;
                rig.Host.Obstacles.Add(new Obstacle(fw + 3, fz, ObstacleKind.Grave));
                var refused = rig.Arrange(plan);
                // A grave three columns east refuses prop 0. The bag stays at 2 because nothing is
                // spent on a refusal.
                if (refused.Ok || refused.Line != "SOMETHING LIES HERE - A GRAVE" || refused.Failure is not { Kind: PieceKind.Prop, Index: 0 } || rig.Count("pp_chair") != 2)
                    return Say($"    a grave three off: ok {refused.Ok}, '{refused.Line}', {refused.Failure}");
                // A parked machine on the same ring refuses too.
                rig.Host.Obstacles.Clear();
                rig.Host.Obstacles.Add(new Obstacle(fw, fz - 3, ObstacleKind.Machine));
                if (rig.Arrange(plan).Line != "SOMETHING LIES HERE - A MACHINE") return Say("    a machine three off did not say A MACHINE");
                // Four away lets it down.
                rig.Host.Obstacles.Clear();
                // Four columns off the grave no longer refuses, so the clear ring reaches three
                // columns. This arrangement files the chair and leaves 1 in the bag.
                rig.Host.Obstacles.Add(new Obstacle(fw + 4, fz, ObstacleKind.Grave));
                if (!rig.Arrange(plan).Ok) return Say("    a grave four off refused the chair");
                rig.Host.Obstacles.Clear();
                // A grave outside the land, three off its east edge column, is among the facts the
                // placement is judged by and refuses a chair standing on that column.
                var rulesH = rig.Host.Rules;
                // Bounds gives the land's rectangle. The grave goes ObstacleClear columns past its
                // east edge at land z 20, outside the land.
                var clear = HomesteadPlacement.Bounds(rig.Record, rulesH);
                var graveX = clear.MaxX + rulesH.ObstacleClear;
                var edgeZ = rig.Record.FounderZ + 20;
                rig.Host.Obstacles.Add(new Obstacle(graveX, edgeZ, ObstacleKind.Grave));
                // PlacementFor collects the facts placement is judged by. The grave outside the
                // land must be among its obstacles for the edge chair to be refused.
                var context = HomesteadOffice.PlacementFor(rig.Host, rig.Record, null);
                if (!context.Obstacles.Any(o => o.X == graveX && o.Z == edgeZ))
                    return Say("    the grave outside the east edge, three off the edge column, was not among the facts the placement is judged by");
                // Subtracting FounderX turns the world edge column into the land-relative X a plan
                // prop uses.
                var edge = new HomesteadPlan { Props = [Prop("pp_chair", clear.MaxX - rig.Record.FounderX, 20, 0, false)] };
                // Validate is called directly, with the context wrapped by OnAnyGround. A null
                // result means the plan passed, and a failure carries its Words.
                var failure = HomesteadPlacement.Validate(OnAnyGround(context), edge);
                if (failure is null || failure.Words != "SOMETHING LIES HERE - A GRAVE")
                    return Say("    a chair on the edge column was not refused for a grave three off, outside the land");
                rig.Host.Obstacles.Clear();
                // A road stroke drawn across the chair refuses the settlement, naming the road.
                IWildKeepOut road = new WildKeepOut(KeepOutShape.Stroke([new Vector2(fw + 0.5f, fz - 300f), new Vector2(fw + 0.5f, fz + 300f)], RoadFeature.HalfWidth), 75, OffenderKind.Road, "A ROAD");
                var walled2 = rig.Arrange(plan, null, new HomesteadOffice.PlacementExtras { Strokes = [road] });
                // The bag stays at 1 because the refusal spends nothing beyond the chair filed
                // when the grave was four off.
                return !walled2.Ok && walled2.Line.StartsWith("TOO NEAR A ROAD", StringComparison.Ordinal) && walled2.Failure is { Kind: PieceKind.Prop, Index: 0 } && rig.Count("pp_chair") == 1
                    || Say($"    a road through the chair at the door: ok {walled2.Ok}, '{walled2.Line}'");
            }))
        + EditCheck(
            "THE DOOR'S OWN GATES (HR21, HR25, HR59): a fight (the host's scripted one, and the player's own probe) shuts it in the commerce words; away from the land's own desk it is refused EDITING IS DONE AT THE LAND'S OWN DESK, with the server's reading slack allowed; another account's land is NOT YOURS; a land that is gone is gone - each with the bag and the land exactly as they were",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(2);
                var plan = rig.Plan();
                plan.Props.Add(ChairAt(rig, 0, 0));
                var before = rig.Record.ToJson();
                // Only the seventh of the eight ClaimFacts flags is set, and it is the one this
                // check treats as the host's fight.
                rig.Host.Facts = new ClaimFacts(false, false, false, false, false, false, true, false);
                var byHost = rig.Arrange(plan);
                // Each fight source is reset straight after its own call, so the probe's answer is
                // not mixed with the host's.
                rig.Host.Facts = default;
                rig.Host.Player.FightProbe = () => true;
                var byProbe = rig.Arrange(plan);
                rig.Host.Player.FightProbe = null;
                if (byHost.Ok || byHost.Line != "NOT NOW - THE FIGHT IS ON" || byProbe.Ok || byProbe.Line != "NOT NOW - THE FIGHT IS ON" || !ChairsUntouched(rig, before))
                    return Say($"    a fight: '{byHost.Line}' / '{byProbe.Line}'");
                // 6.9 m off the desk is not at it; the server's reading slack lets it through.
                var land = rig.Record;
                // The feet go 6.9 m east of the desk cell's centre (the + 0.5 centres within the
                // cell). With no slack that is too far.
                rig.Host.Feet = new Vector3(land.FounderX + land.Desk.X + 0.5f + 6.9f, 130f, land.FounderZ + land.Desk.Z + 0.5f);
                var away = rig.Arrange(plan);
                if (away.Ok || away.Line != "EDITING IS DONE AT THE LAND'S OWN DESK" || !ChairsUntouched(rig, before)) return Say($"    6.9 from the desk: ok {away.Ok}, '{away.Line}'");
                // A slack of 2.5 lets the same 6.9 m arrangement through. The slack is put back to
                // 0 before the answer is checked.
                rig.Host.ReachSlack = 2.5f;
                var slack = rig.Arrange(plan);
                rig.Host.ReachSlack = 0f;
                if (!slack.Ok) return Say($"    the server's reading slack was not allowed: '{slack.Line}'");
                // Moving back to the desk means only the account gate can refuse the next
                // arrangement.
                AtDesk(rig.Host, rig.Id);
                rig.Host.Account = 7;
                var others = rig.Arrange(rig.Plan());
                rig.Host.Account = 0;
                if (others.Ok || others.Line != "THIS IS NOT YOUR LAND") return Say($"    another account: '{others.Line}'");
                // Twenty metres off the desk, only the host's word that the desk was checked lets it through.
                var reading = rig.Record;
                rig.Host.Feet = new Vector3(reading.FounderX + reading.Desk.X + 0.5f + 20f, 130f, reading.FounderZ + reading.Desk.Z + 0.5f);
                var adjacent = rig.Plan();
                // Cell 0 already holds the chair filed under slack, so the new chair goes on cell
                // 1. Success leaves two props on the land.
                adjacent.Props.Add(ChairAt(rig, 1, 0));
                var shutWithout = rig.Arrange(adjacent);
                // At 20 m only DeskChecked in the extras lets the same plan through. Without it
                // the desk refusal stands.
                var openWith = rig.Arrange(adjacent, null, new HomesteadOffice.PlacementExtras { DeskChecked = true });
                AtDesk(rig.Host, rig.Id);
                if (shutWithout.Ok || shutWithout.Line != "EDITING IS DONE AT THE LAND'S OWN DESK" || !openWith.Ok || rig.Record.Plan.Props.Count != 2)
                    return Say($"    twenty off the desk: with no word '{shutWithout.Line}' (ok {shutWithout.Ok}), with the word ok {openWith.Ok} ('{openWith.Line}'), {rig.Record.Plan.Props.Count} on the land");
                // An id with no record must be answered THAT LAND IS GONE, whatever the revision
                // and plan.
                var no = HomesteadOffice.Arrange(rig.Host, "hs_nothere", 1, new HomesteadPlan());
                return no is { Ok: false, Line: "THAT LAND IS GONE" } || Say("    a land that is gone was arranged");
            }))
        + EditCheck(
            "ALL OR NOTHING (HR38): a plan whose pieces are fine but whose stone is short, one whose record would overflow its 256 KB, and one with a piece the land refuses each change NOTHING - the bag, the purse and the record are exactly as they were; the caps refuse whole (the book's MaxRecordBytes turned down)",
            () => WithParityAssets(() =>
            {
                var rig = NewEditRig(3);
                var before = rig.Record.ToJson();
                var inBag = rig.Count("pp_chair");
                var one = rig.Plan();
                one.Props.Add(ChairAt(rig, 0, 0));
                // The bag holds no stone, so any wall run makes the bill short even though the
                // chair alone would fit.
                one.Walls = [new CellRun(60, 30, 10)];
                var noStone = rig.Arrange(one);
                // NothingTaken compares the record JSON and the chair count with the snapshot
                // taken before any attempt.
                if (noStone.Ok || !noStone.Line.StartsWith("YOU HAVE 0 STONE", StringComparison.Ordinal) || !NothingTaken(rig, before, inBag))
                    return Say($"    a wall with no stone: ok {noStone.Ok}, '{noStone.Line}'");
                var four = rig.Plan();
                for (var i = 0; i < 4; i++) four.Props.Add(ChairAt(rig, i, 0));
                var fourAnswer = rig.Arrange(four);
                if (fourAnswer.Ok || !fourAnswer.Line.StartsWith("YOU HAVE 3 OF", StringComparison.Ordinal) || !NothingTaken(rig, before, inBag))
                    return Say($"    four chairs from a bag of three: ok {fourAnswer.Ok}, '{fourAnswer.Line}'");
                var good = rig.Plan();
                good.Props.Add(ChairAt(rig, 0, 0));
                // Prop 0 is fine and prop 1 sits on the desk. The whole plan is refused, naming
                // index 1, and the good chair is not placed either.
                good.Props.Add(Prop("pp_chair", rig.Record.Desk.X, rig.Record.Desk.Z, 0, false));
                var air = rig.Arrange(good);
                if (air.Ok || air.Failure is not { Index: 1 } || !NothingTaken(rig, before, inBag))
                    return Say($"    a good chair and a bad one: ok {air.Ok}, {air.Failure}");
                // A cap a real arrangement crosses: 256 KB is many thousands of cells, so the test
                // turns the shared book's limit down.
                rig.Host.Rules = ClaimBook with { MaxRecordBytes = 1024 };
                var overflow = rig.Plan();
                for (var i = 0; i < 3; i++) overflow.Props.Add(ChairAt(rig, i, 0));
                // Forty tree-clear runs push the record past the 1024-byte cap set above.
                overflow.TreeClear = Enumerable.Range(0, 40).Select(z => new CellRun(z, 0, 7)).ToList();
                var tooBig = rig.Arrange(overflow);
                // The book is put back before the answer is checked, so a failed check cannot
                // leave the low cap in place.
                rig.Host.Rules = ClaimBook;
                if (tooBig.Ok || tooBig.Line != "THIS LAND HOLDS AS MUCH AS IT MAY" || !NothingTaken(rig, before, inBag))
                    return Say($"    a record over its cap: ok {tooBig.Ok}, '{tooBig.Line}'");
                // A keeper that will not file the record refuses the arrangement whole.
                rig.Host.Keeper.Authoritative = false;
                var nokeeper = rig.Plan();
                nokeeper.Props.Add(ChairAt(rig, 0, 0));
                var refused = rig.Arrange(nokeeper);
                // Authoritative is put back before the check, for the same reason as the record
                // cap above.
                rig.Host.Keeper.Authoritative = true;
                if (refused.Ok || refused.Line != "THE LAND OFFICE CANNOT KEEP THAT" || !NothingTaken(rig, before, inBag)) return Say($"    a keeper that will not file the record: ok {refused.Ok}, '{refused.Line}'");
                // Every count cap refuses whole.
                var roads = rig.Plan();
                // One plan per run list is filled by RunsPastCap. Gates and buildings are built at
                // their book maximum plus one.
                roads.Roads = RunsPastCap();
                var plots = rig.Plan();
                plots.Plots = RunsPastCap();
                var walls = rig.Plan();
                walls.Walls = RunsPastCap();
                var trees = rig.Plan();
                trees.TreeClear = RunsPastCap();
                var setAside = rig.Plan();
                setAside.SuspendedWalls = RunsPastCap();
                var gates = rig.Plan();
                gates.WallGates = Enumerable.Range(0, ClaimBook.MaxWallGates + 1).Select(i => new Cell(i, i)).ToList();
                var buildings = rig.Plan();
                // The buildings are spread over a 150-wide grid starting at 20, so no two share
                // coordinates.
                buildings.Buildings = Enumerable.Range(0, ClaimBook.MaxBuildings + 1).Select(i => new PlacedBuilding { Plan = "cottage_small", X = 20 + i % 150, Z = 20 + i / 150 }).ToList();
                foreach (var (name, tooMany) in new[] { ("road runs", roads), ("plot runs", plots), ("wall runs", walls), ("tree runs", trees), ("set-aside wall runs", setAside), ("gates", gates), ("buildings", buildings) })
                {
                    var capped = rig.Arrange(tooMany);
                    if (capped.Ok || capped.Line != "THIS LAND HOLDS AS MUCH AS IT MAY" || !NothingTaken(rig, before, inBag))
                        return Say($"    too many {name}: ok {capped.Ok}, '{capped.Line}'");
                }
                return true;
            }))
        + EditCheck(
            "A PROP-ONLY COMMIT REMAKES ONLY THE PROP'S COLUMNS (HR30, HR32 - the union-rect trap), END TO END: a homestead laid, a chair arranged by the office and the filed record planned and committed as the game does remakes exactly the columns the chair's reach touches and a chunk round them, handed to Regenerate and the far country as those rectangles - far fewer than the homestead's own; lifting it remakes the same",
            () => WithParityAssets(() =>
            {
                var terrain = FreshEngineWorld();
                var rig = NewEditRig(2, 0, 0, terrain, 0);
                using var world = new VoxelWorld((GL)null!, terrain, 2);
                // The homestead is laid first, so the chair's commit later measures only what the
                // chair changes.
                var laid = HomesteadWorks.Commit(world, HomesteadWorks.Prepare(terrain, rig.Record, null), null, null, null);
                if (!laid.Changed) return Say("    FLOOR: the claim's own commit changed nothing");
                var plan = rig.Plan();
                plan.Props.Add(ChairAt(rig, 0, 0));
                var placed = rig.Arrange(plan);
                if (!placed.Ok || placed.Record == null) return Say($"    FLOOR: the chair was not arranged: '{placed.Line}'");
                var told = new List<RectI>();
                var prepared = HomesteadWorks.Prepare(terrain, placed.Record, null);
                // told.Add collects every rectangle handed to the far country, so it can be
                // compared with the ground rectangles actually remade.
                var done = HomesteadWorks.Commit(world, prepared, null, null, told.Add);
                var chair = placed.Record.Plan.Props[0];
                // The chair's reach in world coordinates, with its rotation masked to 0–3, mapped
                // to 32-wide chunk columns. This is the exact set the commit must remake.
                var want = ColumnsOf([VillagePropFeature.ReachOf(new VillagePropFeature.Placed(chair.Asset, placed.Record.FounderX + chair.X, placed.Record.FounderZ + chair.Z, chair.Rotation & 3))], 32);
                var remade = new HashSet<(int, int)>();
                // FloorDiv keeps negative coordinates in the right chunk: x = -1 gives chunk -1,
                // not 0.
                foreach (var rect in done.Ground)
                    for (var cz = VoxelWorld.FloorDiv(rect.MinZ, 32); cz <= VoxelWorld.FloorDiv(rect.MaxZ, 32); cz++)
                        for (var cx = VoxelWorld.FloorDiv(rect.MinX, 32); cx <= VoxelWorld.FloorDiv(rect.MaxX, 32); cx++)
                            remade.Add((cx, cz));
                if (!done.Changed || !remade.SetEquals(want) || done.Columns != want.Count)
                    return Say($"    one chair remakes {done.Columns} columns, want exactly the {want.Count} its reach and a chunk round it touch");
                if (!told.SequenceEqual(done.Ground) || done.Columns > 16)
                    return Say("    the far country is told other rectangles than the ones remade, or the chair is a great many columns");
                // If the whole homestead is not more than four times the chair's columns, a union
                // rectangle could not be told apart from a tight one.
                var whole = ColumnsOf([FeaturePlanner.BoundsOf(prepared.Features).Value], 32).Count;
                if (whole <= done.Columns * 4)
                    return Say($"    FLOOR: the homestead's whole is {whole} columns, not enough more than a chair's {done.Columns} to tell a union from a tight rectangle");
                var lift = rig.Plan();
                // Clearing the props lifts the chair, and committing that record must remake the
                // same number of columns as placing it did.
                lift.Props.Clear();
                var lifted = rig.Arrange(lift);
                if (!lifted.Ok) return Say("    FLOOR: the chair was not lifted");
                var again = HomesteadWorks.Commit(world, HomesteadWorks.Prepare(terrain, lifted.Record, null), null, null, null);
                return again.Changed && again.Columns == want.Count || Say($"    lifting the chair remakes {again.Columns} columns, want {want.Count}");
            }))
        + EditCheck(
            "A PLAYER-DRAWN CHAIR PLACES AND DRAWS IN SINGLE PLAYER (HR39): a furnishing the player drew - an id the game's own library does not hold - is on the shelf with the bag's, is accepted at the door, is laid as a prop of the homestead's layer, and the shared model emitter draws it through the very resolver the game's renderer uses (Game.cs: the game's shelf, then the player's); online a host that knows game assets only refuses it (L-PROPNET: the server stores no player furniture)",
            () =>
            {
                // The game's library first, then the player's own drawing, in the renderer's order.
                var game = ParityMap;
                // The player's asset copies the chair's cells under an id the game's library does
                // not hold.
                var own = new AssetBlueprint { Id = "pp_my_chair", Name = "MY OWN CHAIR", Cells = [.. ParityOf("pp_chair").Cells] };
                // The global resolver is swapped out and put back in finally, so later checks see
                // the original.
                var resolveWas = BuildingDesign.ResolveAsset;
                // The game's library is searched first and the player's drawing only as a
                // fallback.
                BuildingDesign.ResolveAsset = id => game.GetValueOrDefault(id) ?? (id == own.Id ? own : null);
                try
                {
                    var rig = NewEditRig();
                    // Two of the player's chairs go in the bag, so placing one must leave exactly
                    // 1.
                    var made = ItemDefinition.NewAsset(own.Id, own.Name, 0);
                    made.Count = 2;
                    rig.Host.Player.Inventory.TryAdd(made);
                    var plan = rig.Plan();
                    plan.Props.Add(Prop(own.Id, rig.Cells[0].Item1, rig.Cells[0].Item2, 0, false));
                    var answer = rig.Arrange(plan);
                    if (!answer.Ok || HomesteadOffice.AssetsInBag(rig.Host.Player, own.Id) != 1)
                        return Say($"    the player's own chair was not accepted: '{answer.Line}'");
                    // The planned layer must have exactly one prop feature, and it must carry the
                    // player's asset id.
                    if (!HomesteadPlanner.Plan(rig.Record, rig.World, ShippedPlans.Instance, false).OfType<VillagePropFeature>().Single().Props.Any(p => p.AssetId == own.Id))
                        return Say("    the layer does not carry the player's chair");
                    var facets = new List<PoiPieces.Facet>();
                    // AddPropModel resolves the id through the swapped resolver. No facets means
                    // the player's drawing was not found.
                    PoiPieces.AddPropModel(new FlatView(facets), own.Id, 10.5f, 0f, 10.5f, 0, 1f, null, null);
                    if (facets.Count == 0)
                        return Say("    the player's own chair drew no facet");
                    // A host that knows only the game's assets turns the player's drawing away.
                    var gameOnly = new HomesteadOffice.PlacementExtras { Placeable = id => game.ContainsKey(id) };
                    var online = rig.Plan();
                    online.Props.Add(Prop(own.Id, rig.Cells[1].Item1, rig.Cells[1].Item2, 0, false));
                    var refused = rig.Arrange(online, null, gameOnly);
                    if (refused.Ok || refused.Line != "THAT CANNOT BE PUT DOWN ON LAND")
                        return Say($"    a game-assets-only host took the player's chair: '{refused.Line}'");
                    // The source text of Game.cs and SceneRenderer.cs must still hold the resolver
                    // lines, tying the resolver used here to the real one.
                    var renderer = Read("Rendering", "SceneRenderer.cs");
                    return Pins(Read("Core", "Game.cs"),
                            ("BuildingDesign.ResolveAsset = id => _assetDatabase.Find(id) ?? _playerAssets.Find(id);", "the game's resolver no longer reads the player's own drawings"))
                        && Pins(renderer,
                            ("if (Items.BuildingDesign.ResolveAsset(assetId) is not { } print) return null;", "the world's prop renderer does not resolve through BuildingDesign.ResolveAsset"));
                }
                finally { BuildingDesign.ResolveAsset = resolveWas; }
            });
}
