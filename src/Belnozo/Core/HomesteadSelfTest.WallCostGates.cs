using Belnozo.Items;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for the homestead editor's walls and gates: what a wall
/// costs, when it is paid, and where a gate may stand.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// THE WALL: a line drawn between two anchors is priced under the
    /// pointer, paid in stone only at DONE, refused when the bag cannot
    /// buy it, and paid back when a right-click lifts it.
    /// </summary>
    internal static bool WallLineDrawsAndPays()
    {
        EditRoom room = WlRoom(EditTool.Wall, 30, 40);
        HomesteadScreen screen = room.Screen;
        EditRig rig = room.Rig;
        ClaimHost host = rig.Host;
        (int X, int Y) desk = WlDesk(rig);
        (int X, int Y) a = (desk.X - 40, desk.Y + 35);
        (int X, int Y) b = (desk.X - 29, desk.Y + 35); // eleven steps right of A
        if (!WlReaches(room, a, b)) return Say("    FLOOR: the pointer does not read the anchors' cells");

        // The line's price shows under the pointer, the bill rises by
        // exactly that, and no stone moves before DONE.
        room.ClickRel(a);
        // Read the bill after anchor A is placed but before B, so the difference spans exactly the
        // one line that B completes.
        int purse = HomesteadOffice.BillFor(host, rig.Record.Plan, screen.WorkForChecks).StoneToPay;
        room.Hover(b);
        int? sight = screen.WallLineStoneForChecks;
        room.ClickRel(b);
        int paid = HomesteadOffice.BillFor(host, rig.Record.Plan, screen.WorkForChecks).StoneToPay;
        // Eleven steps give twelve cells, and 55 for twelve cells fits the first wall paying 55,
        // so the line's price is not simply five per cell.
        if (sight != 55 || paid - purse != 55)
            return Say($"    the form said {sight} stone for the line, the bill rose from {purse} to {paid} (want 55)");
        if (WlWorkCells(room).Count != 12)
            return Say($"    FLOOR: {WlWorkCells(room).Count} cells drawn, want 12");
        // The room opened with 30 stone in the bag and 40 owed in the purse; both must be
        // untouched until DONE.
        if (host.Player.MaterialCount(ForgeMaterial.Stone) != 30 || host.Keeper.Owed.Stone != 40)
            return Say("    drawing a wall spent stone before DONE");

        // At DONE the purse's 40 is spent first and the bag covers the rest: 55 - 40 = 15, and 30
        // - 15 leaves 15, so the bag check below expects its own figure of 10.
        screen.DoneForChecks();
        if (room.Closes != 1 || host.Keeper.Owed.Stone != 0
            || host.Player.MaterialCount(ForgeMaterial.Stone) != 10 || rig.Record.Plan.Walls.Count != 1)
            return Say($"    DONE: {room.Closes} closes, the purse holds {host.Keeper.Owed.Stone}, the bag {host.Player.MaterialCount(ForgeMaterial.Stone)}, {rig.Record.Plan.Walls.Count} runs filed");

        // A diagonal run of ten steps, drawn and costed from its anchors
        // alone.
        EditRoom diag = OpenEditRoom(4, 0, null, rig, 0, null);
        diag.Screen.SetToolForChecks(EditTool.Wall);
        diag.Frame();
        // Top up the bag so the diagonal is affordable; the later checks count from the bag after
        // this gift.
        host.Player.GiveMaterial(ForgeMaterial.Stone, 100);
        (int X, int Y) d0 = (desk.X - 40, desk.Y - 20);
        (int X, int Y) d1 = (desk.X - 30, desk.Y - 10);
        if (!WlReaches(diag, d0, d1))
            return Say("    FLOOR: the pointer does not read the diagonal's cells");
        diag.ClickRel(d0);
        diag.Hover(d1);
        int? sight2 = diag.Screen.WallLineStoneForChecks;
        diag.ClickRel(d1);
        // Ten diagonal steps are priced at 50, the same five per step as the straight run's eleven
        // steps at 55.
        if (sight2 != 50)
            return Say($"    the form said {sight2} stone for ten new cells of a diagonal (want 50)");
        HomesteadOffice.ArrangeBill diagBill = HomesteadOffice.BillFor(host, rig.Record.Plan, diag.Screen.WorkForChecks);
        // The work already holds the first run's 12 cells, so 23 means the diagonal added 11 cells
        // while its bill stays 55.
        if (WlWorkCells(diag).Count != 23 || diagBill.StoneToPay != 55)
            return Say($"    a diagonal of ten steps: {WlWorkCells(diag).Count - 12} cells, {diagBill.StoneToPay} stone (want 11 and 55)");

        // A gate on the first run: marked, off the cost, and filed at DONE.
        diag.Screen.SetToolForChecks(EditTool.WallGate);
        diag.Frame();
        (int X, int Y) gate = (desk.X - 35, desk.Y + 35);
        if (!WlReaches(diag, gate))
            return Say("    FLOOR: the pointer does not read the gate's cell");
        diag.ClickRel(gate);
        if (diag.Screen.WorkForChecks.WallGates.Count != 1)
            return Say("    a gate was not marked (" + diag.Screen.BannerForChecks + ")");
        // A gate sits inside a drawn cell, so it must not change the stone owed.
        if (HomesteadOffice.BillFor(host, rig.Record.Plan, diag.Screen.WorkForChecks).StoneToPay != 55)
            return Say("    a gate changed the bill");
        diag.Screen.DoneForChecks();
        // After the diagonal is paid the bag is expected to hold 55.
        if (host.Player.MaterialCount(ForgeMaterial.Stone) != 55 || rig.Record.Plan.WallGates.Count != 1)
            return Say($"    DONE with the diagonal and a gate: {host.Player.MaterialCount(ForgeMaterial.Stone)} stone in the bag, want 55");

        // DONE on a wall the bag cannot buy is refused and costs nothing.
        EditRoom dry = OpenEditRoom(4, 0, null, rig, 0, null);
        dry.Screen.SetToolForChecks(EditTool.Wall);
        dry.Frame();
        (int X, int Y) far = (desk.X + 20, desk.Y - 40);
        (int X, int Y) farther = (desk.X + 60, desk.Y - 40);
        // This run is forty steps long, costed at roughly 200 stone, which the bag left over by
        // now cannot buy.
        if (!WlReaches(dry, far, farther))
            return Say("    FLOOR: the pointer does not read the long wall's cells");
        dry.ClickRel(far);
        dry.ClickRel(farther);
        // Record the bag and the filed runs before DONE, so a refusal can be shown to have moved
        // neither.
        int before = host.Player.MaterialCount(ForgeMaterial.Stone);
        int walls = rig.Record.Plan.Walls.Count;
        dry.Screen.DoneForChecks();
        // The refusal banner must open with the stone actually in the bag, matched ordinally
        // because the game renders it in capitals.
        if (dry.Closes != 0 || !dry.Screen.BannerForChecks.StartsWith($"YOU HAVE {before} STONE", StringComparison.Ordinal)
            || host.Player.MaterialCount(ForgeMaterial.Stone) != before || rig.Record.Plan.Walls.Count != walls)
            return Say($"    a wall too dear: {dry.Closes} closes, banner '{dry.Screen.BannerForChecks}', {host.Player.MaterialCount(ForgeMaterial.Stone)} stone");

        // A right-click on the first wall lifts its whole row, and DONE
        // pays its twelve cells back.
        EditRoom cut = OpenEditRoom(4, 0, null, rig, 0, null);
        cut.Screen.SetToolForChecks(EditTool.Wall);
        cut.Frame();
        // Clicking B first brings the saved run into this room's work, so the right-click on A has
        // a run to lift.
        cut.ClickRel(b);
        WlRight(cut, a);
        if (WlWorkCells(cut).Any(cell => cell.Y == desk.Y + 35))
            return Say("    the right-click did not lift the first wall's row");
        int given = host.Player.MaterialCount(ForgeMaterial.Stone);
        cut.Screen.DoneForChecks();
        // Lifting the first run's twelve cells pays back 60, five per cell and not the 55 it cost,
        // and none of it may drop to the ground or be left owed.
        if (host.Player.MaterialCount(ForgeMaterial.Stone) != given + 60 || host.Dropped.Count != 0
            || host.Keeper.Owed.Stone != 0)
            return Say($"    lifting the twelve cells gave back {host.Player.MaterialCount(ForgeMaterial.Stone) - given} stone (want 60), {host.Dropped.Count} on the ground");
        return true;
    }

    /// <summary>
    /// THE GATE: a closed ring of wall is washed red and refused at DONE
    /// until it carries a gate; with one it is admitted and paid for.
    /// </summary>
    internal static bool ClosedWallNeedsGate()
    {
        EditRoom room = WlRoom(EditTool.Wall, stone: 700);
        HomesteadScreen screen = room.Screen;
        EditRig rig = room.Rig;
        ClaimHost host = rig.Host;
        (int X, int Y) desk = WlDesk(rig);
        (int X, int Y) a = (desk.X - 38, desk.Y - 30);
        (int X, int Y) b = (desk.X - 13, desk.Y - 30);
        (int X, int Y) c = (desk.X - 13, desk.Y - 5);
        (int X, int Y) d = (desk.X - 38, desk.Y - 5);
        if (!WlReaches(room, a, b, c, d))
            return Say("    FLOOR: the pointer does not read the ring's corners");

        // A closed ring asks for its gate, says so, and DONE refuses it
        // without moving the land or the stone.
        foreach (var corner in new[] { a, b, c, d }) room.ClickRel(corner);
        // Count the red faces while the ring is still open; that count is the baseline the closed
        // ring must beat.
        int open = WlReds(room);
        // Clicking A again closes the ring: the fourth run ends where the first began.
        room.ClickRel(a);
        var box = WlBox(a.X, a.Y, c.X, c.Y);
        // Corners 25 steps apart give a 26-by-26 box outline; the ring must be exactly that set of
        // cells with no extra or missing corner.
        if (!WlSame(WlWorkCells(room), box))
            return Say($"    the ring drawn is {WlWorkCells(room).Count} cells, a box of 26 is {box.Count}");
        if (screen.WallCheckForChecks is not { Words: "A CLOSED WALL NEEDS A GATE" })
            return Say("    the form's check does not say the ring wants a gate");
        // Closing the ring must add to the red faces drawn: a count that
        // stops rising is the warning never shown.
        int closedWalls = WlReds(room);
        System.Console.WriteLine($"    (the ring open draws {open} red faces, closed {closedWalls})");
        // Require at least two more red faces, so a warning that never paints shows up as a
        // failure and not as an equal count.
        if (closedWalls < open + 2)
            return Say($"    the closed ring is washed in {closedWalls} red faces, the open one in {open}: the run that wants the gate is not shown");
        // Snapshot the record as JSON so any change to the land at a refused DONE shows up as a
        // string mismatch.
        string held = rig.Record.ToJson();
        int stone = host.Player.MaterialCount(ForgeMaterial.Stone);
        screen.DoneForChecks();
        if (room.Closes != 0 || screen.BannerForChecks != "A CLOSED WALL NEEDS A GATE"
            || screen.FailedForChecks is not (PieceKind.Wall, _) || rig.Record.ToJson() != held
            || host.Player.MaterialCount(ForgeMaterial.Stone) != stone)
            return Say($"    DONE on a ring with no gate: {room.Closes} closes, banner '{screen.BannerForChecks}', failed {screen.FailedForChecks}, the land or the stone moved");

        // Now the gate: on a wall cell, marked valid, off the cost.
        screen.SetToolForChecks(EditTool.WallGate);
        room.Frame();
        (int X, int Y) gate = (desk.X - 25, desk.Y - 30); // the middle of a's run
        if (!WlReaches(room, gate))
            return Say("    FLOOR: the pointer does not read the gate's cell");
        room.ClickRel(gate);
        if (screen.WorkForChecks.WallGates.Count != 1
            || screen.WorkForChecks.WallGates[0] != new Cell(gate.X, gate.Y))
            return Say($"    the gate: {screen.WorkForChecks.WallGates.Count} marked ({screen.BannerForChecks})");
        if (screen.WallCheckForChecks is not null)
            return Say($"    the ring with its gate still draws '{screen.WallCheckForChecks.Words}'");
        screen.SetToolForChecks(EditTool.Wall);
        // Hover with the wall tool so the red wash is recomputed for the gated ring and not left
        // over from the gate tool.
        room.Hover(a); // re-read the red rule now the ring is whole
        if (WlReds(room) > open) return Say($"    the ring with its gate is still washed red ({WlReds(room)} faces, {open} before it was closed)");
        screen.DoneForChecks();
        if (room.Closes != 1 || rig.Record.Plan.WallGates.Count != 1
            || host.Player.MaterialCount(ForgeMaterial.Stone) != stone - 5 * box.Count)
            return Say($"    DONE with the gate: {room.Closes} closes, {rig.Record.Plan.WallGates.Count} gates filed, {stone - host.Player.MaterialCount(ForgeMaterial.Stone)} stone paid (want {5 * box.Count})");
        return true;
    }

    /// <summary>
    /// THE GATE VALIDATION: a gate snaps to a wall up to nine rows off,
    /// keeps its distance from other gates, respects the claim's gate
    /// cap, is lifted by a right-click near it, goes with the wall under
    /// it, and a gate off every wall is refused at DONE.
    /// </summary>
    internal static bool GateSnapsToWall()
    {
        // THE ROW'S CONCERN, pure: nine off counts, either side, ten is
        // out, and the gate nearest a press is the nearest.
        RunSet row = WlSet(WlLine(new(0, 0), new(20, 0)).Concat(WlLine(new(0, 6), new(20, 6))));
        // Row y=6 is two rows from y=4 and wins over y=0; x=25 clamps to the run's end at 20; x=40
        // is more than nine cells from both runs.
        if (WallLine.NearestCell(row, 10, 4, 9) != (10, 6)
            || WallLine.NearestCell(row, 25, 1, 9) != (20, 0)
            || WallLine.NearestCell(row, 40, 3, 9) != null)
            return Say("    the wall cell nearest a press is not the bench's");
        // Reach is measured from each row on its own side: 15 is nine below row 6, -9 is nine
        // above row 0, and -10 and 16 are ten off.
        if (WallLine.NearestCell(row, 10, 15, 9) != (10, 6)
            || WallLine.NearestCell(row, 10, -9, 9) != (10, 0)
            || WallLine.NearestCell(row, 10, -10, 9) != null
            || WallLine.NearestCell(row, 10, 16, 9) != null)
            return Say("    a wall nine rows from a press, either side, is not in reach, or ten is");
        List<(int X, int Y)> gates = [(5, 0), (0, 0), (20, 20)];
        // The result is an index into the list: (5,0) at index 0 is nearest to (4,1), and -1 means
        // no gate lies within nine.
        if (WallLine.NearestGate(gates, 4, 1, 9) != 0 || WallLine.NearestGate(gates, 40, 40, 9) != -1)
            return Say("    the gate nearest a press is not the nearest");

        // The cap is lowered to two so a third gate hits it without drawing a longer wall.
        EditRoom room = WlRoom(EditTool.WallGate, book: ClaimBook with { MaxWallGates = 2 });
        HomesteadScreen scr = room.Screen;
        (int X, int Y) desk = WlDesk(room.Rig);

        // With no wall drawn a gate is refused, and the banner says why.
        (int X, int Y) a = (desk.X - 40, desk.Y + 35);
        (int X, int Y) b = (desk.X + 20, desk.Y + 35);
        if (!WlReaches(room, a, b, (desk.X - 20, desk.Y + 20)))
            return Say("    FLOOR: the pointer does not read the anchors' cells");
        // This press is fifteen above the wall line, but no wall exists yet, so it is refused for
        // lack of a wall and not for distance.
        room.ClickRel((desk.X - 20, desk.Y + 35));
        if (scr.WorkForChecks.WallGates.Count != 0 || scr.BannerForChecks != "DRAW THE WALL FIRST - A GATE NEEDS A WALL TO GO THROUGH")
            return Say($"    a gate with no wall: banner '{scr.BannerForChecks}'");

        // Draw the wall the gates go on, and then put gates UP AGAINST it
        // the way people actually aim: a click nine rows off the wall
        // snaps onto it as one undo step, ten or fifteen off is refused,
        // and a click onto a gate already there is refused too.
        scr.SetToolForChecks(EditTool.Wall);
        room.Frame();
        room.ClickRel(a);
        room.ClickRel(b);
        scr.SetToolForChecks(EditTool.WallGate);
        room.Frame();
        // A snapped gate must add exactly one undo step, no more.
        int undo = scr.UndoDepthForChecks;
        if (!WlReaches(room, (desk.X - 20, desk.Y + 25), (desk.X - 20, desk.Y + 26)))
            return Say("    FLOOR: the pointer does not read the snap's boundary cells");
        // Ten rows above the wall at y+35 is just outside the nine-row reach.
        room.ClickRel((desk.X - 20, desk.Y + 25));
        if (scr.WorkForChecks.WallGates.Count != 0 || scr.BannerForChecks != "A GATE GOES ON THE WALL - CLICK THE LINE")
            return Say($"    a gate ten off the wall: {scr.WorkForChecks.WallGates.Count} marked, banner '{scr.BannerForChecks}'");
        room.ClickRel((desk.X - 20, desk.Y + 26));
        // Nine rows off snaps straight down onto the wall cell at y+35.
        if (scr.WorkForChecks.WallGates.Count != 1 || scr.WorkForChecks.WallGates[0] != new Cell(desk.X - 20, desk.Y + 35)
            || scr.UndoDepthForChecks != undo + 1)
            return Say($"    a gate nine off the wall: {scr.WorkForChecks.WallGates.Count} marked, at " +
                $"{scr.WorkForChecks.WallGates.FirstOrDefault()} ({scr.BannerForChecks})");
        room.ClickRel((desk.X - 20, desk.Y + 20));
        if (scr.WorkForChecks.WallGates.Count != 1 || scr.BannerForChecks != "A GATE GOES ON THE WALL - CLICK THE LINE")
            return Say($"    a gate fifteen off the wall: banner '{scr.BannerForChecks}'");
        // Two rows off snaps onto the existing gate's own cell, so it is refused as a duplicate.
        room.ClickRel((desk.X - 20, desk.Y + 33));
        if (scr.BannerForChecks != "THERE IS A GATE THERE ALREADY" || scr.WorkForChecks.WallGates.Count != 1)
            return Say($"    the same gate again: banner '{scr.BannerForChecks}'");
        int free = WlReds(room);
        room.Hover((desk.X - 8, desk.Y + 35));
        int fromHere = WlReds(room);
        // The hover at x-8 sits twelve from the gate; the ghost still over the existing gate must
        // draw at least two more red faces.
        if (free < fromHere + 2)
            return Say($"    the gate ghost over a gate that is there draws {free} red faces, over a free place {fromHere}");

        // Distance between gates: five from another is too close, and
        // twelve is not.
        if (!WlReaches(room, (desk.X - 15, desk.Y + 35), (desk.X - 8, desk.Y + 35)))
            return Say("    FLOOR: the pointer does not read the second gate's cells");
        // Five cells from the gate at x-20 breaks the spacing rule.
        room.ClickRel((desk.X - 15, desk.Y + 35));
        if (scr.WorkForChecks.WallGates.Count != 1 || scr.BannerForChecks != "TWO GATES CANNOT STAND SO CLOSE")
            return Say($"    a gate five from another: banner '{scr.BannerForChecks}'");
        room.ClickRel((desk.X - 8, desk.Y + 35));
        if (scr.WorkForChecks.WallGates.Count != 2)
            return Say($"    a gate twelve from another was not marked ({scr.BannerForChecks})");

        // THE GATE CAP: the claim's book allows two.
        if (!WlReaches(room, (desk.X + 8, desk.Y + 35)))
            return Say("    FLOOR: the pointer does not read the third gate's cell");
        // Twelve and more cells from both gates, so only the cap of two can refuse this one.
        room.ClickRel((desk.X + 8, desk.Y + 35));
        if (scr.WorkForChecks.WallGates.Count != 2 || scr.BannerForChecks != "THIS LAND HOLDS AS MANY GATES AS IT MAY")
            return Say($"    a third gate with a cap of two: banner '{scr.BannerForChecks}'");

        // THE CANCEL ERASES: a far right-click lifts nothing and leaves
        // no step; a near one lifts that gate alone.
        int depth = scr.UndoDepthForChecks;
        // Twenty-eight cells from the nearest gate, outside the nine-cell reach of a right-click.
        WlRight(room, (desk.X + 20, desk.Y + 35)); // far from every gate: nothing
        if (scr.WorkForChecks.WallGates.Count != 2 || scr.UndoDepthForChecks != depth)
            return Say("    a right-click far from every gate lifted one, or left a step");
        // Five rows off and on the same column as the second gate, so that gate alone is lifted.
        WlRight(room, (desk.X - 8, desk.Y + 30));
        if (scr.WorkForChecks.WallGates.Count != 1 || scr.WorkForChecks.WallGates[0] != new Cell(desk.X - 20, desk.Y + 35))
            return Say($"    a right-click near the second gate left {scr.WorkForChecks.WallGates.Count} gates");

        // Lifting the wall under a gate takes the gate with it, and one
        // undo brings it straight back.
        scr.SetToolForChecks(EditTool.Wall);
        room.Frame();
        // Clicking A brings the run into the wall tool, so the right-click can then lift the row.
        room.ClickRel(a);
        WlRight(room, (desk.X - 10, desk.Y + 35));
        if (scr.WorkForChecks.WallGates.Count != 0)
            return Say($"    the wall under a gate was lifted and {scr.WorkForChecks.WallGates.Count} gates stood on nothing");
        // Ctrl+Z: one undo must restore the wall and its gate together.
        scr.KeyForChecksEdit(Key.Z, true, false);
        if (scr.WorkForChecks.WallGates.Count != 1)
            return Say("    undoing the lift did not bring the gate back");
        room.Frame();

        // THE DANGLING POINT: a gate off every wall, put there behind the
        // editor's back: DONE refuses it with its own banner, and the
        // refused gate is washed red.
        int marks = WlReds(room);
        // Put directly into the work, skipping the snap rules, to reach the gate check that runs
        // at DONE.
        scr.WorkForChecks.WallGates.Add(new Cell(desk.X + 45, desk.Y - 10));
        // Without this notice the screen does not re-derive its checks from the changed work.
        scr.PlanChangedForChecks();
        scr.DoneForChecks();
        if (scr.FailedForChecks is not (PieceKind.WallGate, _) || scr.BannerForChecks != "A GATE MUST STAND IN THE WALL")
            return Say($"    DONE with a gate off every wall: failed {scr.FailedForChecks}, banner '{scr.BannerForChecks}'");
        room.Frame();
        int lit = WlReds(room);
        if (lit < marks + 2)
            return Say($"    the refused gate is washed in {lit} red faces, {marks} before it was put there");
        return true;
    }
}
