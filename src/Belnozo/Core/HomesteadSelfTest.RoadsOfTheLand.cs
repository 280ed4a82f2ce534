using System.Numerics;
using Belnozo.Items;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// The land's roads, checked through HomesteadScreen's own surface: the
// brush's footprint and width, the stroke's undo entry, the hover hint and
// ghost, the band a road holds other roads off, the land's edge, and taking
// roads up.
//
// The numbers under test: a stroke's runs are the brush's own line; a 1-wide
// brush along a level line lays 51 cells, a 5-wide one 275, and the same drag
// again is the same stamp; right-button presses take up what they lie on, and
// an erase is a stroke like any other; a click lays the lane as one undo step;
// the ghost washes red over cells beside the road and green over good ground;
// the band is the rules' obstruct pad (8); the brush never lays a cell beyond
// the land.
internal static partial class HomesteadSelfTest
{
	/// <summary>A public road's band: as wide as the footprint it starts from, running south from
	/// that footprint's row for twice the book's square side, so it crosses a land whose north edge
	/// lies near it.</summary>
	private sealed class WildBandOfFootprint(CellRun footprint) : IWildKeepOut
	{
		public KeepOutShape Shape { get; } = KeepOutShape.Stroke(
			[new Vector2(footprint.X0 + footprint.Len / 2f, footprint.Z),
				new Vector2(footprint.X0 + footprint.Len / 2f, footprint.Z + 2 * ClaimBook.Span)],
			footprint.Len / 2.0);
		public int Margin => IWildKeepOut.UseBook;
		public OffenderKind Kind => OffenderKind.Road;
		public string Label => "A ROAD";
	}

	private sealed partial class ezm
	{
		internal bool RoadsStroke()
		{
			EditRig rig = RoadsRig();
			EditRoom room = OpenEditRoom(4, 0, null, rig);
			var screen = room.Screen;
			PatchView view = screen.EditViewForChecks;

			(int wx0, int wz0) = RoadsDryRect(rig, 63, 21, int.MinValue, int.MinValue, null);
			int fx = rig.Record.FounderX, fz = rig.Record.FounderZ;
			RoadsLook(room, wx0 + 31, wz0 + 10);
			var a = (x: fx + wx0 + 6, z: fz + wz0 + 6);
			var b = (x: fx + wx0 + 56, z: fz + wz0 + 6);
			var b2 = (x: b.x, z: fz + wz0 + 14);

			// The record is compared as serialized text, so any change to it before DONE shows,
			// not just a change to its roads.
			string json0 = rig.Record.ToJson();
			// Negative counts are floored at zero so that they cannot offset gains elsewhere in
			// the bag.
			int itemsSum0 = rig.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count));
			float yaw0 = view.Yaw, pitch0 = view.Pitch;

			// One gesture, the player's: press, drag down a street and back,
			// release. One stroke, one undo step, the bag and the purse
			// untouched, the view unmoved, and the plan is the brush's own
			// line.
			screen.SetToolForChecks(EditTool.Road);
			screen.RoadBrushForChecks = 3;
			screen.OnPointerMove(room.At(a.x, a.z));
			screen.OnPointerDown(room.At(a.x, a.z));
			if (!screen.RoadOpenForChecks)
				return Say("    the press did not open a stroke");
			RoadsDragMore(room, b, b2);
			screen.OnPointerUp(room.At(b2.x, b2.z));
			// One frame after release lets the stroke settle before the plan is read.
			room.Frame(null);

			var laid = RoadsRel(room, a, b, b2);
			if (!screen.WorkForChecks.Roads.SequenceEqual(laid))
				return Say($"    the stroke laid {screen.WorkForChecks.Roads.Count} runs, the brush's own line is {laid.Count} "
					+ $"({HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells against {HomesteadRoads.CellsOf(laid)})");
			// Both the open flag and the stroke state must close; either one left set would let
			// the next move extend this stroke.
			if (screen.RoadOpenForChecks || screen.RoadStrokeStateForChecks.open)
				return Say("    the release left the stroke open");
			if (screen.UndoDepthForChecks != 1)
				return Say($"    one drag took {screen.UndoDepthForChecks} undo steps");
			if (MathF.Abs(view.Yaw - yaw0) > 1e-6f || MathF.Abs(view.Pitch - pitch0) > 1e-6f)
				return Say("    the view turned under the brush");
			if (rig.Record.ToJson() != json0
				|| rig.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count)) != itemsSum0
				|| !rig.Host.Keeper.Owed.IsEmpty)
				return Say("    painting changed the record, the bag or the purse before DONE");
			// An empty plan fails here too, so the canonical check cannot pass vacuously.
			if (screen.WorkForChecks.Roads.Count == 0
				|| !HomesteadRoads.SameRuns(screen.WorkForChecks.Roads, HomesteadRoads.Canonical(screen.WorkForChecks.Roads)))
				return Say("    the plan's roads are not canonical");

			// Laying the same stroke again is a no-op, not a second undo step.
			RoadsDrag(room, a, b, b2);
			// A repeat of the same drag adds nothing. It must leave the depth at 1, not push an
			// empty step.
			if (!screen.WorkForChecks.Roads.SequenceEqual(laid) || screen.UndoDepthForChecks != 1)
				return Say($"    the same stroke again changed the plan or took an undo step ({screen.UndoDepthForChecks})");
			screen.UndoForChecks();
			if (screen.WorkForChecks.Roads.Count != 0)
				return Say("    one undo left part of the stroke");

			// The same stroke at two other widths lays the cells the brush's
			// own line names: 51 at a width of 1, 275 at a width of 5.
			foreach (int w in new[] { 1, 5 })
			{
				screen.RoadBrushForChecks = w;
				RoadsDrag(room, a, b);
				var expect = RoadsRel(room, a, b);
				if (!screen.WorkForChecks.Roads.SequenceEqual(expect)
					|| HomesteadRoads.CellsOf(expect) != (w == 1 ? 51 : 275))
					return Say($"    the brush of {w} laid {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells, the line is {HomesteadRoads.CellsOf(expect)}");
				screen.UndoForChecks();
			}

			// A click lays the lane as one undo step.
			screen.RoadBrushForChecks = 3;
			room.Click(a.x, a.z);
			// A click with no drag stamps the brush's own 3 × 3 square.
			if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != 9 || screen.UndoDepthForChecks != 1)
				return Say($"    a click with the lane laid {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells");

			return true;
		}

		// A road keeps other roads off by the rules' obstruct pad, and nothing
		// is laid beyond the land's edge. The painter lays only the cells of
		// the stroke whose gap to the existing road is at least the pad, the
		// banner names the refusal, and the hint line and the ghost show it
		// while the brush hovers; what the brush laid passes the door.
		internal bool RoadsReserveAndEdge()
		{
			EditRig rig = RoadsRig();
			int fx = rig.Record.FounderX, fz = rig.Record.FounderZ;
			(int wx0, int wz0) = RoadsDryRect(rig, 73, 13, int.MinValue, int.MinValue, null);
			int wx0AtNorth = fx + wx0 + 6 + 32;
			IWildKeepOut KeepOut(HomesteadRecord _) => new WildBandOfFootprint(new CellRun(fz - 32, wx0AtNorth, 13));
			EditRoom room = OpenEditRoom(4, 0, record => new[] { KeepOut(record) }, rig);
			var screen = room.Screen;
			// The ghost's cells of one colour in the last frame drawn.
			int GhostCells(Vector4 colour) => room.Ui.QueuedForChecks().Count(q => q.Colour == colour);
			screen.SetToolForChecks(EditTool.Road);
			screen.RoadBrushForChecks = 3;
			const int nz = 6;
			RoadsLook(room, wx0 + 36, wz0 + nz);
			int row = wz0 + nz;
			var a = (wx: fx + wx0 + nz, wz: fz + row);
			var b = (wx: fx + wx0 + nz + 60, wz: fz + row);

			// The cells of the stroke whose gap to the road is at least the
			// pad are what the painter may lay.
			IWildKeepOut keeps = KeepOut(rig.Record);
			var plan = HomesteadRoads.Stroke(a, b, 3);
			var farEnough = new List<CellRun>();
			foreach (var r in HomesteadRoads.SetOf(plan).Runs)
				for (int j = 0; j < r.Len; j++)
					if (keeps.Shape.Gap(SquareBox.OfRect(new RectI(r.X0 + j, r.Z, r.X0 + j, r.Z))) >= rig.Host.Rules.ObstructPad)
						farEnough.Add(new CellRun(r.Z - fz, r.X0 + j - fx, 1));
			farEnough = HomesteadRoads.Canonical(farEnough);
			// The full stroke's cell count in the same land-relative frame as farEnough, so the
			// difference counts only refused cells.
			long stride = HomesteadRoads.CellsOf(plan.Select(r => new CellRun(r.Z - fz, r.X0 - fx, r.Len)));
			// The cells the pad refuses. Under 30 of them, the road is too far off for the stroke
			// to tell a padded painter from a plain one.
			int short0 = (int)(stride - HomesteadRoads.CellsOf(farEnough));

			if (short0 < 30 || farEnough.Count == 0)
				return Say($"    FLOOR: the road takes {short0} cells of the stroke away and leaves {farEnough.Count} runs - the fixture does not exercise the pad");
			RoadsDrag(room, a, b);
			if (!screen.WorkForChecks.Roads.SequenceEqual(farEnough))
				return Say($"    the drag laid {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells; the cells whose gap to the road is eight or more are {HomesteadRoads.CellsOf(farEnough)}");
			if (!screen.BannerForChecks.StartsWith("TOO NEAR A ROAD - ", StringComparison.Ordinal)
				|| !screen.BannerForChecks.EndsWith(", NEEDS 8", StringComparison.Ordinal))
				return Say($"    the banner over a refused cell says '{screen.BannerForChecks}'");
			{
				// The door's own words over exactly what the painter drew.
				var verdict = HomesteadPlacement.Validate(HomesteadOffice.PlacementFor(rig.Host, rig.Record,
					new HomesteadOffice.PlacementExtras { Strokes = [keeps] }), screen.WorkForChecks);
				if (verdict is not null)
					return Say($"    the door refuses what the brush laid: {verdict.Words} (run {verdict.Index})");
			}
			// Just inside the kept-out band's column, so the hover lies within the pad.
			screen.OnPointerMove(room.At(wx0AtNorth + 1, fz + row));
			room.Frame(null);
			{
				string? hint = screen.HintReasonForChecks;
				if (hint is null || !hint.StartsWith("TOO NEAR A ROAD - ", StringComparison.Ordinal))
					return Say($"    over a cell beside the road the hint line says '{screen.HintReasonForChecks}'");
				// A 3-wide brush hovers over 3 × 3 = 9 cells. Beside the road all of them must
				// wash red, and none green.
				if (GhostCells(HomesteadScreen.RoadGhostBadForChecks) < 9 || GhostCells(HomesteadScreen.RoadGhostGoodForChecks) != 0)
					return Say($"    over the cells beside the road the ghost washes {GhostCells(HomesteadScreen.RoadGhostBadForChecks)} cells red and {GhostCells(HomesteadScreen.RoadGhostGoodForChecks)} green, want all nine red");
				screen.OnPointerMove(room.At(fx + wx0 + 12, fz + row));
				room.Frame(null);
				if (screen.HintReasonForChecks is not null)
					return Say($"    over a good cell the hint line says '{screen.HintReasonForChecks}'");
				if (GhostCells(HomesteadScreen.RoadGhostGoodForChecks) < 9 || GhostCells(HomesteadScreen.RoadGhostBadForChecks) != 0)
					return Say($"    over good ground the ghost washes {GhostCells(HomesteadScreen.RoadGhostGoodForChecks)} cells green and {GhostCells(HomesteadScreen.RoadGhostBadForChecks)} red, want all nine green");
			}

			// The west edge: nothing the stroke lays lies west of column 0.
			var room2 = OpenEditRoom(4, 0, null, rig);
			var s2 = room2.Screen;
			s2.SetToolForChecks(EditTool.Road);
			s2.RoadBrushForChecks = 3;
			const int wz00 = 30;
			// Row 30 of column 0 onward is checked dry, so the clip at the west edge is the only
			// refusal in play.
			var (_, wz2) = RoadsDryRect(rig, 40, 15, 0, wz00, 0);
			int row2 = wz2 + 7;
			RoadsLook(room2, 8, row2);
			// 26 cells wide, 12 of them past the land's west edge.
			RoadsDrag(room2, (wx: fx - 12, wz: fz + row2), (wx: fx + 14, wz: fz + row2));
			{
				var laid2 = HomesteadRoads.SetOf(s2.WorkForChecks.Roads);
				// The drag ends at fx + 14, and the 3-wide brush reaches one column further, so
				// the east edge is 15. The west end must be clipped at 0, not shifted.
				if (laid2.IsEmpty || laid2.Bounds!.Value.MinX < 0 || laid2.Bounds.Value.MaxX != 15)
					return Say($"    a drag across the west edge laid {laid2.Bounds}: nothing may lie west of the land's edge (x 0)");
				if (s2.BannerForChecks != "IT MUST STAND ON YOUR LAND")
					return Say($"    across the edge the banner says '{s2.BannerForChecks}'");
				s2.OnPointerMove(room2.At(fx - 6, fz + row2));
				room2.Frame(null);
				if (s2.HintReasonForChecks != "IT MUST STAND ON YOUR LAND")
					return Say($"    over the land's edge the hint line says '{s2.HintReasonForChecks}'");
			}
			return true;
		}

		// A right-button press takes up what it lies on as one undo step, and
		// over bare ground it is no step at all; an erasing drag is one step,
		// taking up all the road is one step, and one undo puts each back.
		internal bool RoadsTakeUp()
		{
			EditRig rig = RoadsRig();
			EditRoom room = OpenEditRoom(4, 0, null, rig);
			var screen = room.Screen;
			int fx = rig.Record.FounderX, fz = rig.Record.FounderZ;
			(int wx0, int wz0) = RoadsDryRect(rig, 63, 33, int.MinValue, int.MinValue, null);
			const int nz = 6;
			RoadsLook(room, wx0 + 31, wz0 + nz + 4);
			var a = (x: fx + wx0 + 6, z: fz + wz0 + nz);
			var b = (x: fx + wx0 + 56, z: fz + wz0 + nz);
			screen.SetToolForChecks(EditTool.Road);
			screen.RoadBrushForChecks = 3;
			RoadsDrag(room, a, b);

			// A copy, so the later edits to the plan cannot change what the undos are compared
			// against.
			var laid = screen.WorkForChecks.Roads.ToList();
			long cellsLaid = HomesteadRoads.CellsOf(laid);
			// A 3-wide brush reaches one cell past each end, so the 51 columns from +6 to +56
			// become 53, and 3 rows of 53 give 159. Any other count means the fixture itself is
			// off, hence FLOOR rather than a fault.
			if (cellsLaid != 159)   // 3 * 53
				return Say($"    FLOOR: the stroke laid {cellsLaid} cells, not the 3 x 53 strip");

			var rightDrag = (x: fx + wx0 + 31, z: fz + wz0 + nz);
			screen.OnPointerRightDown(room.At(rightDrag.x, rightDrag.z));
			room.Frame(null);
			// A right press at the middle of the strip takes up its 3 × 3 footprint, 9 cells. That
			// cuts each of the three rows in two, giving 6 runs. The press adds one undo step to
			// the stroke's one.
			if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != cellsLaid - 9
				|| screen.WorkForChecks.Roads.Count != 6 || screen.UndoDepthForChecks != 2)
				return Say($"    a right-click took {cellsLaid - HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells up "
					+ $"({screen.WorkForChecks.Roads.Count} runs, {screen.UndoDepthForChecks} undo steps)");

			screen.OnPointerRightDown(room.At(rightDrag.x, fz + wz0 + nz + 20));   // over bare ground
			room.Frame(null);
			// Over bare ground there is nothing to take up, so the depth must stay at 2.
			if (screen.UndoDepthForChecks != 2)
				return Say("    a right-click on bare ground took an undo step");

			// This undo reverts only the right-click, so the plan must match the full stamp again.
			screen.UndoForChecks();
			if (!screen.WorkForChecks.Roads.SequenceEqual(laid))
				return Say("    one undo did not put the stamp back");

			screen.RoadEraseForChecks = true;
			RoadsDrag(room,
				(x: rightDrag.x - 8, z: rightDrag.z),
				(x: rightDrag.x + 8, z: rightDrag.z));
			screen.RoadEraseForChecks = false;
			// The undo above dropped the depth to 1, so the erase must bring it back to exactly 2.
			// Columns −8 to +8 are 17, and the 3-wide brush adds one at each end, so 19 columns ×
			// 3 rows = 57 cells.
			if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != cellsLaid - 3 * 19
				|| screen.UndoDepthForChecks != 2)
				return Say($"    an erasing drag of 16 took {cellsLaid - HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells up in "
					+ $"{screen.UndoDepthForChecks - 1} steps");
			screen.UndoForChecks();
			if (!screen.WorkForChecks.Roads.SequenceEqual(laid))
				return Say("    one undo did not put the swathe back");

			// Take up every road of the land as one step, and one undo
			// brings it back.
			if (!screen.RoadTakeUpAllForChecks() || screen.WorkForChecks.Roads.Count != 0
				|| screen.UndoDepthForChecks != 2)
				return Say("    taking up all the road took more than one step, or did not clear it");
			screen.UndoForChecks();
			return screen.WorkForChecks.Roads.SequenceEqual(laid)
				|| Say("    one undo did not put all the road back");
		}
	}
}
