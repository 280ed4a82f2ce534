/*
 * Runs five checks on the homestead edit screen and sums their results. Each check is a
 * description paired with a lambda that reports a failure through Say. Most checks open a room
 * with OpenEditRoom, which builds a screen, widgets and renderer over a rig and opens an edit
 * whose settlements and terrain samples it counts. The first check swaps the static
 * BuildingDesign.ResolveAsset resolver and restores it before returning. PolygonsOutside counts
 * drawn quads that are not axis-aligned and reach past a window.
 */
using System.Linq;
using System.Threading;
using System;
using System.Collections.Generic;
using Silk.NET.Input;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The homestead system's checks, kept in one place.
/// </summary>
internal static partial class HomesteadSelfTest
{
	/// <summary>The same placement context, with every column counted as standable ground.</summary>
	private static PlacementContext OnAnyGround(PlacementContext c)
		=> new PlacementContext
		{
			Record = c.Record, Rules = c.Rules, Standable = (_, _) => true,
			NaturalHeight = c.NaturalHeight, Obstacles = c.Obstacles, Strokes = c.Strokes,
			AssetOf = c.AssetOf, Placeable = c.Placeable, Plans = c.Plans,
		};

	/// <summary>
	/// Adds the results of the EditCheck calls with +. The first check sets up its own asset
	/// library; the other four run inside WithParityAssets.
	/// </summary>
	private static int EditReview()
	{
		return EditCheck("A PLAYER-DRAWN PIECE OF THE FORGE'S WHOLE CANVAS DRAWS WITHOUT RUNNING THE STACK OUT (HR39, review MAJOR-2): a furnishing of 32 x 32 x 32 cells - what the asset forge allows, 32,768 of them - may stand on the land and is drawn through the shared model emitter on a thread with a stack of one megabyte (the game's own is a megabyte and a half) without ever coming near the end of it: the emitter keeps ONE scratch for the whole piece, not 96 bytes of the stack for every cell (16,000 cells ended the process)", () =>
			{
				// 32 on a side gives 32 * 32 * 32 = 32,768 cells, filled y, then z, then x.
				int side = 32;
				var cells = new List<AssetCellData>(side * side * side);
				for (int y = 0; y < side; y++)
					for (int z = 0; z < side; z++)
						for (int x = 0; x < side; x++)
							cells.Add(new AssetCellData { X = x, Y = y, Z = z, Block = BlockType.Plank });
				// Guards the cell count, so the corner total checked below means what it says.
				if (cells.Count != 32768)
					return Say($"    FLOOR: the forge's canvas is {cells.Count} cells, not 32,768");
				var big = new AssetBlueprint { Id = "pp_whole_canvas", Name = "THE WHOLE CANVAS", Cells = cells.ToList() };
				// A copy of ParityMap with the big piece added under its id; ParityMap itself is
				// not changed.
				var library = new Dictionary<string, AssetBlueprint>(ParityMap) { [big.Id] = big };
				var resolve = BuildingDesign.ResolveAsset;
				// ResolveAsset is shared static state. The old resolver is kept in resolve and put
				// back in finally, so later checks get it back even when this check returns early
				// or throws.
				BuildingDesign.ResolveAsset = id => library.GetValueOrDefault(id);
				try
				{
					// At land column (100, 50), rotation 0, the 32-cell piece must span 9 columns
					// on each of X and Z.
					var foot = HomesteadPlacement.PropFootprint(big, 0, 100, 50);
					if (foot.MaxX - foot.MinX + 1 != 9 || foot.MaxZ - foot.MinZ + 1 != 9)
						return Say($"    the whole canvas covers {foot.MaxX - foot.MinX + 1} x {foot.MaxZ - foot.MinZ + 1} columns, not 9 x 9");
					// Words gives null when the placement is accepted and the refusal text
					// otherwise. The context has an empty lattice list and nulls except for the
					// asset lookup.
					string? why = Words(
						EditCtx(EditRec(Array.Empty<Lattice>()), null, null, null, id => library.GetValueOrDefault(id), null, null),
						Prop(big.Id, 100, 50, 0, false));
					if (why != null)
						return Say("    the whole canvas piece on open ground: '" + why + "'");
					// The probe view counts the corners worked out and the facets emitted, so the
					// check can see how far drawing got.
					var probe = new StackProbeView();
					Exception? thrown = null;
					// The Thread constructor's second argument caps the worker's stack at
					// 1,000,000 bytes. The catch keeps any exception thrown on the worker so this
					// thread can report it after the join.
					var worker = new Thread(() =>
					{
						try
						{
							PoiPieces.AddPropModel(probe, big.Id, 100.5f, 0f, 50.5f, 0, 1f, null, null);
						}
						catch (Exception e)
						{
							thrown = e;
						}
					}, 1000000);
					// Join blocks until drawing ends, so thrown and the probe counters are read
					// only after the worker is finished with them.
					worker.Start();
					worker.Join();
					if (thrown != null)
						return Say($"    drawn on a megabyte of stack the piece threw {thrown.GetType().Name} after {probe.Corners / 8} of {cells.Count} cells - the emitter takes the stack a cell at a time (the game's would be ended by it)");
					// Every cell works out 8 corners, so a full piece gives 32,768 * 8 = 262,144.
					if (probe.Corners != cells.Count * 8)
						return Say($"    FLOOR: {probe.Corners} corners were worked out for {cells.Count} cells");
					// Passes only when at least one facet was drawn.
					return probe.Facets > 0 || Say("    the piece drew no facet");
				}
				finally
				{
					BuildingDesign.ResolveAsset = resolve;
				}
			})
			+ EditCheck("A HIT SHOWS A BANNER AND THE EDIT STAYS (HR36, review MAJOR-1): a blow that reaches the player while the edit is up puts YOU ARE UNDER ATTACK on its banner and nothing else - the screen stays open, the working copy and its undo are kept, the bag and the record are as they were - and DONE still settles the work once; the CLAIM popup, a screen that is shut and one that is not an edit take no part in it (the game shuts the popup and keeps the deed, HR18)", () =>
				WithParityAssets(() =>
				{
					// Two chairs in the bag. The click places one in the working copy, but the bag
					// stays at 2 until DONE settles.
					var rig = NewEditRig(2, 0, 0, null, 0);
					var room = OpenEditRoom(rig: rig);
					var screen = room.Screen;
					screen.ChooseForChecks("pp_chair");
					room.ClickRel(rig.Cells[0]);
					// A snapshot of the record as JSON, to show that the hit left it untouched.
					string before = rig.Record.ToJson();
					// WoundedInEdit answers true when an open edit takes the hit instead of
					// letting it shut the screen.
					if (!screen.WoundedInEdit())
						return Say("    the edit did not take the hit - the game would have shut it");
					if (screen.BannerForChecks != "YOU ARE UNDER ATTACK - PRESS DONE WHEN YOU ARE READY TO LEAVE"
						|| !screen.IsOpen || !screen.EditLiveForChecks || room.Closes != 0)
						return Say($"    after a hit: banner '{screen.BannerForChecks}', open {screen.IsOpen}, {room.Closes} closes");
					// One piece in the working copy and one undo step, both from the click.
					// Arranges must still be 0.
					if (screen.WorkForChecks.Props.Count != 1 || screen.UndoDepthForChecks != 1
						|| rig.Record.ToJson() != before || rig.Count("pp_chair") != 2 || room.Arranges != 0)
						return Say("    a hit changed the working copy, the bag or the record, or settled it");
					// A second hit and a frame before DONE show that repeated blows leave the
					// settlement intact.
					screen.WoundedInEdit();
					room.Frame(null, 0.016f);
					screen.DoneForChecks();
					// DONE settles once and closes once, and the chair moves from bag to land: 2
					// in the bag becomes 1.
					if (room.Arranges != 1 || room.Closes != 1 || rig.Record.Plan.Props.Count != 1 || rig.Count("pp_chair") != 1)
						return Say($"    DONE after the blows: {room.Arranges} settlements, {room.Closes} closes, {rig.Record.Plan.Props.Count} on the land, {rig.Count("pp_chair")} in the bag");
					// A Claim popup, open or closed, a closed edit, and a screen never opened must
					// all answer false.
					var popup = new HomesteadScreen(room.Widgets);
					popup.Open(HomesteadMode.Claim);
					bool popupHit = popup.WoundedInEdit();
					popup.Close();
					bool shutPopupHit = popup.WoundedInEdit();
					var shut = OpenEditRoom(rig: rig);
					shut.Screen.Close();
					bool shutEditHit = shut.Screen.WoundedInEdit();
					// && binds tighter than ||, so Say runs only when one of the four answered
					// true.
					return !popupHit && !shutPopupHit && !shutEditHit && !new HomesteadScreen(room.Widgets).WoundedInEdit()
						|| Say($"    a screen that is not an open edit took a hit: popup {popupHit}, shut popup {shutPopupHit}, shut edit {shutEditHit}");
				}))
			+ EditCheck("A LAND WHOSE ROADS COULD NOT BE SURVEYED PUTS NOTHING DOWN AND SETTLES NOTHING NEW (HR37, review MINOR-2): when the survey's worker fails the edit still opens (the console says why) but no survey is never 'no roads' - every ghost is red with THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED, a click puts nothing down, and DONE on a changed plan is refused with the screen kept and nothing spent; DONE on an unchanged plan settles as nothing changed", () =>
				WithParityAssets(() =>
				{
					// The same text is expected as the hint, as the ghost's reason and as the
					// banner.
					const string unsurveyed = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN";
					var rig = NewEditRig(3, 0, 0, null, 0);
					// The stroke builder throws, so the survey fails while the edit still opens.
					var room = OpenEditRoom(strokes: _ => throw new InvalidOperationException("the roads could not be read (this check's own)"), rig: rig);
					var screen = room.Screen;
					// The survey must count as finished and also as failed.
					if (!screen.EditSurveyedForChecks || !screen.SurveyFailedForChecks)
						return Say("    the edit did not open on a failed survey and say so");
					room.Frame(null, 0.016f);
					if (screen.HintForChecks != unsurveyed)
						return Say("    with no piece in hand the hint line says '" + screen.HintForChecks + "'");
					screen.ChooseForChecks("pp_chair");
					room.Hover(rig.Cells[0]);
					room.Frame(null, 0.016f);
					if (screen.HintReasonForChecks != unsurveyed)
						return Say("    over good ground with no survey the ghost says '" + screen.HintReasonForChecks + "'");
					room.ClickRel(rig.Cells[0]);
					if (screen.WorkForChecks.Props.Count != 0 || screen.BannerForChecks != unsurveyed)
						return Say($"    a click with no survey: {screen.WorkForChecks.Props.Count} pieces, banner '{screen.BannerForChecks}'");
					// Adds a piece straight to the working copy, past the click that was refused,
					// so DONE sees a changed plan.
					screen.WorkForChecks.Props.Add(Prop("pp_chair", rig.Cells[0].Item1, rig.Cells[0].Item2, 0, false));
					screen.DoneForChecks();
					// A refused DONE does not close or settle, keeps all 3 chairs in the bag, and
					// leaves the edit live.
					if (room.Closes != 0 || room.Arranges != 0 || screen.BannerForChecks != unsurveyed
						|| rig.Count("pp_chair") != 3 || !screen.EditLiveForChecks)
						return Say($"    DONE on a changed plan with no survey: {room.Closes} closes, {room.Arranges} settlements, banner '{screen.BannerForChecks}'");
					// With the working copy emptied, the plan again matches the settled one. DONE
					// then settles once and closes, and the bag keeps its 3 chairs.
					screen.WorkForChecks.Props.Clear();
					screen.DoneForChecks();
					return room.Arranges == 1 && room.Closes == 1 && rig.Count("pp_chair") == 3
						|| Say($"    DONE on an unchanged plan: {room.Arranges} settlements, {room.Closes} closes");
				}))
			+ EditCheck("DONE HOLDS THE SCREEN AT BUILDING... UNTIL THE GROUND IS MADE (HR30, review MINOR-3): a DONE that changed the land settles once and keeps the screen up - BUILDING... over the land, no second settlement - and asks to close only when the world says it is settled, or when the cap is up; a DONE that changed nothing closes at once", () =>
				WithParityAssets(() =>
				{
					var rig = NewEditRig(3, 0, 0, null, 0);
					// Captured by the Settled delegate, which the screen reads on each tick.
					// Setting it later lets the wait end.
					bool settled = false;
					var room = OpenEditRoom(rig: rig, settled: () => settled);
					var screen = room.Screen;
					screen.ChooseForChecks("pp_chair");
					room.ClickRel(rig.Cells[0]);
					// Escape settles the changed plan here: one settlement, and the screen is held
					// in BUILDING... instead of closing.
					screen.OnKeyDown(Key.Escape, false, false);
					if (room.Arranges != 1 || room.Closes != 0 || !screen.BuildingForChecks || !screen.IsOpen)
						return Say($"    DONE with the ground not made: {room.Arranges} settlements, {room.Closes} closes, building {screen.BuildingForChecks}");
					room.Frame(null, 0.016f);
					// Escape and DONE while building must not start a second settlement.
					screen.OnKeyDown(Key.Escape, false, false);
					screen.DoneForChecks();
					if (room.Arranges != 1)
						return Say($"    a second DONE while the land is built settled again ({room.Arranges} settlements)");
					// Five seconds in all, 1 + 4, with the ground still not made must not close
					// the screen.
					screen.TickForChecks(1f);
					screen.TickForChecks(4f);
					if (room.Closes != 0 || !screen.BuildingForChecks)
						return Say($"    the screen let go after five seconds with the ground not made ({room.Closes} closes)");
					// Once the world reports the ground made, the next tick closes the screen once
					// and leaves building.
					settled = true;
					screen.TickForChecks(0.016f);
					if (room.Closes != 1 || screen.BuildingForChecks)
						return Say($"    the ground was made and the screen asked to close {room.Closes} times");
					// Settled is always false for this rig. No close after 11 s but one after 13 s
					// puts the cap after 11 s and no later than 13 s.
					var capRig = NewEditRig(1, 0, 0, null, 0);
					var capRoom = OpenEditRoom(rig: capRig, settled: () => false);
					capRoom.Screen.ChooseForChecks("pp_chair");
					capRoom.ClickRel(capRig.Cells[0]);
					capRoom.Screen.DoneForChecks();
					capRoom.Screen.TickForChecks(11f);
					if (capRoom.Closes != 0)
						return Say("    the cap (12 s) was not up and the screen closed");
					capRoom.Screen.TickForChecks(2f);
					if (capRoom.Closes != 1)
						return Say($"    the cap was up and the screen did not close ({capRoom.Closes} closes)");
					// No pieces and no change: DONE must close at once without entering building.
					var idleRig = NewEditRig(0, 0, 0, null, 0);
					var idleRoom = OpenEditRoom(rig: idleRig, settled: () => false);
					idleRoom.Screen.DoneForChecks();
					return idleRoom.Closes == 1 && !idleRoom.Screen.BuildingForChecks
						|| Say($"    a DONE that changed nothing waited for the ground ({idleRoom.Closes} closes, building {idleRoom.Screen.BuildingForChecks})");
				}))
			+ EditCheck("THE PUBLIC STROKES ARE THE PLANNER'S ROADS, BRIDGES, TUNNELS AND TRAVEL LINES AND NOTHING ELSE (HR37, review MINOR-2): handed a road in two pieces, two bridges, a tunnel in two pieces, a line of a future railway, a place, a stray thing, a rectangle of railway and a road a homestead laid, PublicStrokesOf keeps one road, two bridges, one tunnel and the line and nothing drawn as a rectangle; a piece seven voxels off the paved edge of each is refused with its words and eight stands; the window the edit reads them in reaches the pad past every square; and laid in the world's own planner a road and a bridge are found by PublicStrokes and refuse a chair at the door",
				() => WithParityAssets(CheckPublicStrokes));
	}

	/// <summary>Polygons of the built window lying outside it (with a ±4 px allowance for the
	/// wall stroke and its border, which hang over the edge by half their width, HR35).</summary>
	private static int PolygonsOutside(
		UiRenderer ui, (float X, float Y, float W, float H) window, float slack = 4f)
	{
		// Counts quads, not corners: each quad counts once however many corners lie outside.
		int outside = 0;
		for (int i = 0; i < ui.QuadsQueued; i++)
		{
			// The four corners of queued quad i, as the renderer reports them for checks.
			var (a, b, c, d) = ui.CornersForChecks(i);
			// A quad counts as axis-aligned when a and b share Y, a and d share X, c and b share
			// X, and c and d share Y, each within 0.01.
			if (Math.Abs(a.Y - b.Y) < 0.01f && Math.Abs(a.X - d.X) < 0.01f
				&& Math.Abs(c.X - b.X) < 0.01f && Math.Abs(c.Y - d.Y) < 0.01f)
				continue; // axis-aligned rectangles are not polygons
			var corners = new[] { a, b, c, d };
			// With window (0, 0, 100, 50) and slack 4, a corner at X 104 stays inside and one at X
			// 104.5 is outside. The break stops the same quad from being counted twice.
			foreach (var p in corners)
				if (p.X < window.X - slack || p.X > window.X + window.W + slack
					|| p.Y < window.Y - slack || p.Y > window.Y + window.H + slack)
				{
					outside++;
					break;
				}
		}
		return outside;
	}


	/// <summary>
	/// A room open in Edit over a settled rig, plus the rig itself.
	/// </summary>
	private static EditRoom OpenEditRoom(int chairs = 4, int tables = 0,
		Func<HomesteadRecord, IReadOnlyList<IWildKeepOut>>? strokes = null,
		EditRig? rig = null, int crates = 0, Func<bool>? settled = null)
	{
		// A rig passed in wins. Chairs, tables and crates only shape a new rig when none is given.
		var editRig = rig ?? NewEditRig(chairs, tables, crates: crates);
		var ui = new UiRenderer();
		var widgets = new Widgets(ui);
		var room = new EditRoom { Screen = new HomesteadScreen(widgets), Ui = ui, Widgets = widgets, Rig = editRig };
		// Every close request adds one to Closes, so checks can tell whether, and how often, the
		// screen asked to shut.
		room.Screen.CloseRequested += () => room.Closes++;
		// The edit settles through the land office itself, as the game's own session does; the
		// room counts each settlement and each patch the screen samples.
		room.Screen.OpenEdit(new EditSession
		{
			Host = editRig.Host, Id = editRig.Id,
			Arrange = (revision, plan) =>
			{
				// Counted before forwarding to the land office, so a settlement that the office
				// turns down still counts.
				room.Arranges++;
				return HomesteadOffice.Arrange(editRig.Host, editRig.Id, revision, plan);
			},
			BuildStrokes = strokes ?? (_ => []),
			Settled = settled ?? (() => true),
			SamplePatch = (tx, tz) =>
			{
				// Each terrain patch the screen asks for is counted, then sampled from the rig's
				// world using the host's rules.
				room.PatchSamples++;
				return TerrainPatch.Sample(editRig.World, tx, tz, editRig.Host.Rules);
			},
		}, null);
		// the first survey rides a worker (HR37): let it land before anything reads the roads
		room.Screen.EditSurveyAndWaitForChecks(20000);
		// One frame of 0.016 s after the survey has landed, so each check starts from a screen
		// that has already been framed once.
		room.Frame(null, 0.016f);
		return room;
	}
}
