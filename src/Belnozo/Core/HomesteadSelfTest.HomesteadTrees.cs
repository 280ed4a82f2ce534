#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Homesteads;

#endregion

namespace Belnozo.Core;

static partial class HomesteadSelfTest
{
	/*
	 *
	 * The chop brush on the BUILD page paints runs of cells whose trees are to
	 * be cleared. A press paints a square of brush, a drag paints a band, ERASE
	 * and a right-click lift, and the brush is clipped to the land and to the
	 * run cap. Set-aside walls laid again cost nothing, and lifting them gives
	 * their stone back.
	 *
	 */

	[Serializable]
	sealed partial class EditChecks
	{
		internal bool TreeBrush()
		{
			EditRoom command = WlRoom(EditTool.ClearTrees);
			HomesteadScreen screen = command.Screen;
			EditRig rig = command.Rig;

			(int x, int z) desk = WlDesk(rig);
			(int x, int z) startWorld = (desk.x - 40, desk.z - 35);
			(int x, int z) endWorld = (desk.x - 10, desk.z - 35);

			// Every anchor cell has to be reachable by the pointer, or the checks that follow
			// would fail for reasons that have nothing to do with the brush.
			if (!WlReaches(command, startWorld, endWorld))
				return Say("    FLOOR: the pointer does not read the anchors' cells");

			//
			// The brush begins at five by five.

			if ((screen.TreeBrushForChecks != 2) || (HomesteadScreen.TreeBrushesForChecks[screen.TreeBrushForChecks] != 5))
				return Say("    the brush does not begin at five by five");

			//
			// Over the owner's land the brush gives no hint.

			command.Hover(startWorld);

			if (screen.HintReasonForChecks != null)
				return Say($"    the brush over the owner's land says '{screen.HintReasonForChecks}'");

			//
			// Off the owner's land the hint says so.

			screen.HoverOverForChecks(rig.Record.FounderX - 30,
				rig.Record.FounderZ + 100);
			// The hint is worked out during a frame, so a hover set directly only shows after one
			// runs.
			command.Frame( default );

			if (screen.HintReasonForChecks != "THE BRUSH IS OFF YOUR LAND")
				return Say($"    the brush over ground that is not the owner's says '{screen.HintReasonForChecks}'");

			//
			// One press is one stroke, and the release ends it at once.

			screen.OnPointerMove(command.At(command.World(startWorld).x, command.World(startWorld).z));
			screen.OnPointerDown(command.At(command.World(startWorld).x, command.World(startWorld).z));
			screen.OnPointerUp(command.At(command.World(startWorld).x, command.World(startWorld).z));

			// The flag is read before the frame so that only the release, not a later frame, can
			// have ended the stroke.
			bool stroked = screen.TreeStrokeForChecks;

			command.Frame( default );

			if (stroked)
				return Say("    the release of a press did not end the stroke at once");

			/*
			 *
			 * A press over one cell clears a five by five as the default brush
			 * has it, in one step. A drag from one point to another is a band:
			 * every cell under the brush along the way, in one more step.
			 *
			 */

			HashSet<(int x, int z)> square = new(Enumerable.Range(-2, 5)
				.SelectMany(ox => Enumerable.Range(-2, 5)
					.Select(oz => (startWorld.x + ox, startWorld.z + oz))));

			Func<List<(int x, int z)>> clearedCells = () =>
				WallLine.CellsOf(RunSet.FromRuns(screen.WorkForChecks.TreeClear,
					0, 0));

			// A press over one cell must leave exactly the 5 x 5 around it (25 cells) in one undo
			// step, with the stroke already closed by the release.
			if (!WlSame(clearedCells(), square) || (screen.UndoDepthForChecks != 1) ||
				screen.TreeStrokeForChecks)
				return Say(
					$"    a press cleared {clearedCells().Count} cells, {screen.UndoDepthForChecks} gestures (want the 25 of a 5 x 5)");

			Vector2 pressAt = command.At(command.World(startWorld).x, command.World(startWorld).z);
			Vector2 dragTo = command.At(command.World(endWorld).x, command.World(endWorld).z);

			screen.OnPointerMove(pressAt);
			screen.OnPointerDown(pressAt);
			screen.OnPointerMove(command.At(command.World((desk.x - 25, desk.z - 35)).x, command.World((desk.x - 25, desk.z - 35)).z));
			screen.OnPointerMove(dragTo);
			screen.OnPointerUp(dragTo);
			command.Frame( default );

			// The band runs from two cells left of the start to two right of the end: 30 + 5 = 35
			// columns by 5 rows, 175 cells, as a second undo step.
			HashSet<(int x, int z)> band = new(Enumerable
				.Range(startWorld.x - 2, endWorld.x - startWorld.x + 5)
				.SelectMany(x => Enumerable.Range(startWorld.z - 2, 5)
					.Select(z => (x, z))));

			if (!WlSame(clearedCells(), band) || (screen.UndoDepthForChecks != 2))
				return Say(
					$"    a drag cleared {clearedCells().Count} cells in {screen.UndoDepthForChecks} gestures, a band of {band.Count} was wanted in 2");

			//
			// The runs the brush leaves are canonical.

			if (!screen.WorkForChecks.TreeClear.SequenceEqual(
					WallLine.Canonical(screen.WorkForChecks.TreeClear)))
				return Say("    the cleared runs are not canonical");

			//
			// A stroke that changes nothing opens no step.

			screen.OnPointerMove(pressAt);
			// This repeats the same drag over cells already cleared, so the undo depth has to stay
			// at 2.
			screen.OnPointerDown(pressAt);
			screen.OnPointerMove(dragTo);
			screen.OnPointerUp(dragTo);
			command.Frame( default );

			if (screen.UndoDepthForChecks != 2)
				return Say($"    a stroke that changed nothing left a step ({screen.UndoDepthForChecks})");

			/*
			 *
			 * ERASE lifts, and a right-click lifts what it lands on whatever the
			 * tool said a moment before.
			 *
			 */

			screen.TreeEraseForChecks = true;

			Vector2 eraseAt = command.At(command.World((desk.x - 25, desk.z - 35)).x,
				command.World((desk.x - 25, desk.z - 35)).z);

			screen.OnPointerMove(eraseAt);
			screen.OnPointerDown(eraseAt);
			screen.OnPointerUp(eraseAt);
			command.Frame( default );

			// The erase press at (desk.x - 25) removes its own 5 x 5 from the band: 175 - 25 = 150
			// cells, as a third step.
			HashSet<(int x, int z)> lifted = new(band);
			lifted.ExceptWith(Enumerable.SelectMany(Enumerable.Range(-2, 5),
				ox => Enumerable.Range(-2, 5).Select(oz => (desk.x - 25 + ox, desk.z - 35 + oz))));

			if (!WlSame(clearedCells(), lifted) || (screen.UndoDepthForChecks != 3))
				return Say($"    ERASE left {clearedCells().Count} cells, want {lifted.Count}");

			screen.TreeEraseForChecks = false;
			// ERASE is off again first, so this proves the right-click lifts on its own and not
			// because of the tool.
			WlRight(command, startWorld);

			// The right-click square around the start (x - 42 to x - 38) does not touch the erased
			// square (x - 27 to x - 23), so 150 - 25 = 125 cells are left.
			lifted.ExceptWith(square);

			if (!WlSame(clearedCells(), lifted))
				return Say($"    the right-click left {clearedCells().Count} cells, want {lifted.Count}");

			/*
			 *
			 * The brush clips, it does not refuse: a five by five at (1, 1) of
			 * the land holds only the sixteen cells that are inside it.
			 *
			 */

			EditRoom foundered = OpenEditRoom(4, 0, null, NewEditRig(),
				0, null);

			foundered.Screen.SetToolForChecks(EditTool.ClearTrees);
			foundered.Frame( default );

			int founderX = foundered.Rig.Record.FounderX;
			int founderZ = foundered.Rig.Record.FounderZ;

			foundered.Screen.TreesPointerForChecks(EditPointerKind.Down, founderX + 1, founderZ + 1);
			foundered.Screen.TreesPointerForChecks(EditPointerKind.Up, founderX + 1, founderZ + 1);

			List<(int x, int z)> inside = WallLine.CellsOf(RunSet.FromRuns(
				foundered.Screen.WorkForChecks.TreeClear,
				0, 0));

			// Cells come back with a zero origin, so a negative coordinate means a cell off the
			// land.
			if (inside.Any(c => (c.x < 0) || (c.z < 0)))
				return Say("    the brush cleared ground off the land");

			// At land cell (1, 1) a 5 x 5 spans -1 to 3 on each axis, and only 0 to 3 falls on the
			// land: 4 x 4 = 16 cells.
			if (inside.Count != 16)
				return Say(
					$"    the brush at (1, 1) of the land cleared {inside.Count} cells, want the 16 inside");

			/*
			 *
			 * On the seam of a square added to the west of the land, the five
			 * by five lies wholly on the land and clears all twenty-five cells
			 * of its stamp.
			 *
			 */

			EditRig commanded = NewEditRig();
			HomesteadRecord record = commanded.Record;

			// The extra square only counts once the record has a new revision and is back in the
			// keeper, before the room opens.
			record.Squares = [..record.Squares, new(-1, 0)];
			record.Revision++;
			commanded.Host.Keeper.Upsert(record);

			EditRoom neighbour = OpenEditRoom(4, 0, null, commanded,
				0, null);

			neighbour.Screen.SetToolForChecks(EditTool.ClearTrees);
			neighbour.Frame( default );

			neighbour.Screen.TreesPointerForChecks(EditPointerKind.Down,
				commanded.Record.FounderX - 1, commanded.Record.FounderZ + 100);
			neighbour.Screen.TreesPointerForChecks(EditPointerKind.Up,
				commanded.Record.FounderX - 1, commanded.Record.FounderZ + 100);

			int cleared = WallLine.CellsOf(RunSet.FromRuns(
				neighbour.Screen.WorkForChecks.TreeClear,
				0, 0)).Count;

			// On the seam with the western square the whole stamp is on claimed land, so nothing
			// is clipped.
			if (cleared != 25)
				return Say(
					$"    the brush on the seam of an add-on to the west cleared {cleared} cells, want the 25 of its stamp");

			/*
			 *
			 * A stroke that would take the land past its run cap is not made
			 * and the banner says why; a stroke that fits the cap is made whole.
			 *
			 */

			EditRoom capped = WlRoom(EditTool.ClearTrees, 0, 0, ClaimBook with {MaxRuns = 8}, null);
			(int x, int z) cappedDesk = WlDesk(capped.Rig);

			// With this brush one stroke is nine runs. A cap of 8 must refuse the whole stroke,
			// not paint part of it, and a cap of 9 must take all nine; the two rooms test both
			// sides of that limit.
			capped.Screen.TreeBrushForChecks = 3;

			(int x, int z) cappedAt = capped.World((cappedDesk.x - 40, cappedDesk.z - 35));

			capped.Screen.TreesPointerForChecks(EditPointerKind.Down, cappedAt.x, cappedAt.z);
			capped.Screen.TreesPointerForChecks(EditPointerKind.Up, cappedAt.x, cappedAt.z);

			if ((capped.Screen.WorkForChecks.TreeClear.Count != 0) ||
				(capped.Screen.BannerForChecks != "THIS LAND HOLDS AS MUCH AS IT MAY"))
				return Say(
					$"    a stroke over the run cap: {capped.Screen.WorkForChecks.TreeClear.Count} runs, banner '{capped.Screen.BannerForChecks}'");

			EditRoom filling = WlRoom(EditTool.ClearTrees, 0, 0, ClaimBook with {MaxRuns = 9}, null);
			(int x, int z) fillingDesk = WlDesk(filling.Rig);

			filling.Screen.TreeBrushForChecks = 3;

			(int x, int z) fillingAt = filling.World((fillingDesk.x - 40, fillingDesk.z - 35));

			filling.Screen.TreesPointerForChecks(EditPointerKind.Down, fillingAt.x, fillingAt.z);
			filling.Screen.TreesPointerForChecks(EditPointerKind.Up, fillingAt.x, fillingAt.z);

			if (filling.Screen.WorkForChecks.TreeClear.Count != 9)
				return Say(
					$"    nine runs with a cap of nine: {filling.Screen.WorkForChecks.TreeClear.Count} runs painted, banner '{filling.Screen.BannerForChecks}'");

			/*
			 *
			 * When the survey of the land fails, the screen knows it, the brush
			 * gives no hint, and a stroke still paints.
			 *
			 */

			EditRoom baffled = WlRoom(EditTool.ClearTrees, 0, 0, null, _ =>
				throw new InvalidOperationException("the survey failed"));

			// The tick runs the survey, which throws here, so it must come before the hint and
			// paint checks.
			baffled.Screen.TickForChecks(0.016f);

			(int x, int z) baffledDesk = WlDesk(baffled.Rig);

			baffled.Hover((baffledDesk.x - 40, baffledDesk.z - 35));

			if (!baffled.Screen.SurveyFailedForChecks ||
				(baffled.Screen.HintReasonForChecks is not null))
				return Say(
					$"    the brush over a land that was not surveyed says '{baffled.Screen.HintReasonForChecks}'");

			(int x, int z) baffledAt =
				baffled.World((baffledDesk.x - 40, baffledDesk.z - 35));

			baffled.Screen.TreesPointerForChecks(EditPointerKind.Down, baffledAt.x, baffledAt.z);
			baffled.Screen.TreesPointerForChecks(EditPointerKind.Up, baffledAt.x, baffledAt.z);

			// A failed survey turns off the hint but must not block painting.
			if (baffled.Screen.WorkForChecks.TreeClear.Count == 0)
				return Say("    the brush painted nothing on a land whose roads could not be surveyed");

			#region The stroke holds while the button does.

			EditRoom held = OpenEditRoom(4, 0, null, NewEditRig(),
				0, null);

			held.Screen.SetToolForChecks(EditTool.ClearTrees);
			held.Frame( default );

			(int x, int z) heldAt = (held.Rig.Record.FounderX + 40, held.Rig.Record.FounderZ + 40);

			held.Screen.TreesPointerForChecks(EditPointerKind.Down, heldAt.x, heldAt.z);

			if (!held.Screen.TreeStrokeForChecks)
				return Say("    FLOOR: a press did not start a stroke");

			// This ends the drag without a pointer-up; the stroke must close, and a later move
			// must not paint.
			held.Screen.ToolDragEndedForChecks();
			held.Frame( default );

			if (held.Screen.TreeStrokeForChecks)
				return Say("    a stroke went on after the drag that held it ended");

			int clearedAfterDrag = held.Screen.WorkForChecks.TreeClear.Count;

			held.Screen.TreesPointerForChecks(EditPointerKind.Move, heldAt.x + 30, heldAt.z);

			if (held.Screen.WorkForChecks.TreeClear.Count != clearedAfterDrag)
				return Say("    a move after the drag ended painted");

			#endregion

			#region DONE files the cleared runs.

			int revisionBefore = rig.Record.Revision;

			// The bill is taken before DONE because DONE files the work into the plan it is
			// measured against.
			HomesteadOffice.ArrangeBill laying = HomesteadOffice.BillFor(rig.Host,
				rig.Record.Plan, screen.WorkForChecks);

			screen.DoneForChecks();

			//
			// A cleared cell pays nothing.

			return (laying.IsFree) && command.Closes == 1 &&
				(rig.Record.Revision == revisionBefore + 1) &&
				(rig.Record.Plan.TreeClear.Count > 0) &&
				rig.Host.Keeper.Owed.IsEmpty ||
				Say(
					$"    DONE: free {laying.IsFree}, {command.Closes} closes, revision {rig.Record.Revision}, {rig.Record.Plan.TreeClear.Count} runs filed");

			#endregion
		}

		#region Set-aside walls are paid for once.

		/*
		 *
		 * A wall drawn and partly lifted is billed for the cells that stay. A
		 * wall lifted with a full bag puts its stone in the purse, and COLLECT
		 * pays it out once the bag has room. A set-aside wall laid again costs
		 * nothing, and lifting it, laid or where it lies, gives its stone back.
		 *
		 */

		internal bool SetAsideWalls()
		{
			EditRoom command = WlRoom(EditTool.Wall, 100, 0, null, null);
			HomesteadScreen screen = command.Screen;
			EditRig rig = command.Rig;
			ClaimHost host = rig.Host;

			(int x, int z) desk = WlDesk(rig);

			(int x, int z) drawnAsked = (desk.x - 40, desk.z + 35);
			(int x, int z) drawn = (desk.x - 29, desk.z + 35);
			(int x, int z) lifted = (desk.x - 36, desk.z + 35);

			if (!WlReaches(command, drawnAsked, drawn, lifted))
				return Say("    FLOOR: the pointer does not read the anchors' cells");

			//
			// Twelve cells drawn and eight lifted leave four cells.

			command.ClickRel(drawnAsked);
			// Clicks at x - 40 and x - 29 draw twelve cells. The right-click at x - 36 lifts eight
			// of them, leaving x - 40 to x - 37.
			command.ClickRel(drawn);
			WlRight(command, lifted);

			if (WlWorkCells(command).Count != 4)
				return Say(
					$"    twelve drawn and eight lifted leave {WlWorkCells(command).Count} cells (want 4)");

			HomesteadOffice.ArrangeBill onTheSide = HomesteadOffice.BillFor(host,
				rig.Record.Plan, screen.WorkForChecks);
			screen.DoneForChecks();

			// Four cells bill 20 stone, which is 5 per cell, so the bag goes from 100 to 80.
			if ((onTheSide.StoneToPay != 20) ||
				(host.Player.MaterialCount(ForgeMaterial.Stone) != 80) ||
				(rig.Record.Plan.Walls.Count != 1))
				return Say(
					$"    the net of a DONE: {onTheSide.StoneToPay} stone billed, {host.Player.MaterialCount(ForgeMaterial.Stone)} left in the bag (want 20 and 80)");

			//
			// A lifted wall with a full bag: what was paid for goes into the
			// purse, and nothing is dropped.

			host.Player.TrySpendMaterial(ForgeMaterial.Stone,
				host.Player.MaterialCount(ForgeMaterial.Stone));
			// The bag is emptied of stone and then filled, so a refund cannot fit and has to go to
			// the purse.
			FillTheBag(host.Player, 0);
			host.Dropped.Clear();

			EditRoom undone = OpenEditRoom(4, 0, null, rig,
				0, null);

			undone.Screen.SetToolForChecks(EditTool.Wall);
			undone.Frame( default );
			// The click at x - 37 and the right-click back to x - 40 cover exactly the four filed
			// cells.
			undone.ClickRel((desk.x - 37, desk.z + 35));
			WlRight(undone, drawnAsked);

			if (WlWorkCells(undone).Count != 0)
				return Say(
					$"    the four cells were not lifted ({WlWorkCells(undone).Count} left)");

			undone.Screen.DoneForChecks();

			// The 20 stone paid earlier comes back into the purse. It must not be dropped on the
			// ground or forced into the full bag.
			if ((host.Keeper.Owed.Stone != 20) || host.Dropped.Count != 0 ||
				host.Player.MaterialCount(ForgeMaterial.Stone) != 0)
				return Say(
					$"    a lifted wall with a full bag: {host.Keeper.Owed.Stone} stone in the purse, {host.Dropped.Count} things on the ground");

			//
			// With room made in the bag, COLLECT pays the purse out.

			foreach (ItemDefinition item in host.Player.Inventory.Items
				.Where(i => i.Id.StartsWith("asset_ballast", StringComparison.Ordinal)).Take(2).ToList())
				host.Player.RelinquishItem(item);

			HomesteadOffice.Collect(host);

			// COLLECT must pay out all 20 stone and leave the purse empty.
			if ((host.Player.MaterialCount(ForgeMaterial.Stone) != 20) ||
				!host.Keeper.Owed.IsEmpty)
				return Say(
					$"    COLLECT paid {host.Player.MaterialCount(ForgeMaterial.Stone)} stone, the purse holds {host.Keeper.Owed.Stone}");

			/*
			 *
			 * A set-aside wall laid again is not billed a second time: the form
			 * shows no stone for it, and the laid wall takes the set-aside run's
			 * place.
			 *
			 */

			HomesteadRecord record = rig.Record;

			// A ten-cell set-aside run, placed at 5 stone per cell, is worth the 50 stone expected
			// back later.
			record.Plan.SuspendedWalls = [new CellRun(desk.z + 20, desk.x - 40, 10)];
			record.Revision++;
			host.Keeper.Upsert(record);

			EditRoom atOwn = OpenEditRoom(4, 0, null, rig,
				0, null);

			atOwn.Screen.SetToolForChecks(EditTool.Wall);
			atOwn.Frame( default );

			(int x, int z) ownFacing = (desk.x - 40, desk.z + 20);
			(int x, int z) ownRun = (desk.x - 31, desk.z + 20);

			if (!WlReaches(atOwn, ownFacing, ownRun))
				return Say("    FLOOR: the pointer does not read the set-aside wall's cells");

			// A click at x - 40 and a hover at x - 31 span the ten set-aside cells, so the form
			// price is read before the second click.
			atOwn.ClickRel(ownFacing);
			atOwn.Hover(ownRun);

			int? onOwn = atOwn.Screen.WallLineStoneForChecks;

			atOwn.ClickRel(ownRun);

			if (onOwn != 0)
				return Say(
					$"    the form says {onOwn} stone for laying a set-aside wall again (it was paid for once)");

			HomesteadOffice.ArrangeBill repeated = HomesteadOffice.BillFor(host,
				rig.Record.Plan, atOwn.Screen.WorkForChecks);

			// Laying it again has to use up the set-aside run, so it is counted once as a wall and
			// billed nothing.
			if ((atOwn.Screen.WorkForChecks.SuspendedWalls.Count != 0) ||
				(WlWorkCells(atOwn).Count != 10) || (repeated.StoneToPay != 0))
				return Say(
					$"    a set-aside wall laid again: {atOwn.Screen.WorkForChecks.SuspendedWalls.Count} set-aside runs left, {WlWorkCells(atOwn).Count} cells, {repeated.StoneToPay} stone billed");

			//
			// Lifting the laid wall gives the set-aside wall's stone back.

			WlRight(atOwn, ownFacing);

			if ((WlWorkCells(atOwn).Count != 0) ||
				(atOwn.Screen.WorkForChecks.SuspendedWalls.Count != 0))
				return Say("    the set-aside wall was not lifted with the wall");

			HomesteadOffice.ArrangeBill lifting = HomesteadOffice.BillFor(host,
				rig.Record.Plan, atOwn.Screen.WorkForChecks);

			// Lifting the re-laid wall drops the set-aside run as well and must refund the 50
			// stone already paid.
			if ((lifting.StoneBack != 50) || (lifting.StoneToPay != 0))
				return Say(
					$"    lifting the set-aside wall gives back {lifting.StoneBack} stone, bills {lifting.StoneToPay} (want 50 back)");

			/*
			 *
			 * A set-aside wall lifted where it lies gives its stone back the
			 * same way and leaves nothing behind.
			 *
			 */

			EditRoom alone = OpenEditRoom(4, 0, null, rig,
				0, null);

			alone.Screen.SetToolForChecks(EditTool.Wall);
			alone.Frame( default );
			// The room opens on the plan with the set-aside run still in it, so this lifts it
			// where it lies, with no re-laying first.
			alone.ClickRel(ownFacing);
			WlRight(alone, ownRun);

			if ((WlWorkCells(alone).Count != 0) ||
				(alone.Screen.WorkForChecks.SuspendedWalls.Count != 0))
				return Say(
					$"    a set-aside wall lifted where it lies leaves {WlWorkCells(alone).Count} standing cells and {alone.Screen.WorkForChecks.SuspendedWalls.Count} set-aside runs");

			HomesteadOffice.ArrangeBill liftedAside = HomesteadOffice.BillFor(host,
				rig.Record.Plan, alone.Screen.WorkForChecks);

			return (liftedAside.StoneBack == 50) && (liftedAside.StoneToPay == 0) ||
				Say(
					$"    lifting the set-aside wall where it lies gives back {liftedAside.StoneBack} stone, bills {liftedAside.StoneToPay} (want 50 back)");
		}
		#endregion
	}
}
