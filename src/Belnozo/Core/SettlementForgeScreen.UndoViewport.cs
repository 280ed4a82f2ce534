namespace Belnozo.Core;

using Belnozo.Rendering;
using Belnozo.World.Features;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Text.Json;


/// <summary>
/// The settlement planner: a layout's buildings, roads, trees, gates, walls, cliffs and balloon station,
/// drawn over a ground grid around the well and edited with undo.
/// </summary>
public sealed partial class SettlementForgeScreen : IForgeTab
{
	/// <summary>Drag a road one layout square at a time, keeping it connected: paths only join cells that
	/// touch.</summary>
	private void PaintRoad(bool erase)
	{
		if (_layout is null || _cursor is not { } to) return;
		List<SettlementLayoutCell> cells = _layout.Roads;
		// Joining from the last cell keeps a fast drag connected; the first cell of a stroke has
		// no predecessor and is painted alone.
		if (_roadFrom is { } from) Path(from, to, erase, cells);
		else CellAt(to, cells, erase);
		// The next frame of the drag continues from here. Undo clears this so a stroke does not
		// bridge into a restored layout.
		_roadFrom = to;
	}

	/// <summary>The road brush's stroke from one square to the next, a step at a time along one axis or the
	/// other, so every square painted touches the one before it.</summary>
	private void Path((int X, int Z) from, (int X, int Z) to, bool erase, List<SettlementLayoutCell> cells)
	{
		(int x, int z) = from;
		while (x != to.X || z != to.Z)
		{
			// The axis with farther to go takes the step.
			if (Math.Abs(to.X - x) >= Math.Abs(to.Z - z)) x += Math.Sign(to.X - x);
			else z += Math.Sign(to.Z - z);
			CellAt((x, z), cells, erase);
		}
	}

	/// <summary>The road brush at one square: a square of brush-width cells centred on it, laid or erased.</summary>
	private void CellAt((int X, int Z) at, List<SettlementLayoutCell> cells, bool erase)
	{
		int width = Math.Max(1, _brush);
		int low = -(width - 1) / 2;
		for (int dz = 0; dz < width; dz++)
			for (int dx = 0; dx < width; dx++)
			{
				if (erase) Bite(cells, at.X + low + dx, at.Z + low + dz);
				else Lay(cells, at.X + low + dx, at.Z + low + dz);
			}
	}

	/// <summary>What the forge currently shows, flattened to a comparable string: the whole layout (via
	/// <see cref="ForgeChrome.Fingerprint"/>) plus the two things it does not keep — the name and the id.</summary>
	private string Print() => $"{ForgeChrome.Fingerprint(_layout)}\n{_editingName}\n{_editingId}";

	/// <summary>Snapshots the current state before a change that has not yet happened — the start of a
	/// drag, or of a single click — so whatever it does can be undone. Nothing is saved until
	/// <see cref="EndEdit"/> finds the print actually moved, so a click that changes nothing costs
	/// nothing and never enters the journal.</summary>
	private void BeginEdit(string what)
	{
		// A second Begin while one is open is ignored, so nested brackets and drags keep the first
		// snapshot only.
		if (_layout is null || _openStep is not null) return;
		_openStep = new UndoStep(_layout.Copy(), _editingName, _editingId, _held,
			_cliffFrom, _wallFrom, what);
		_openPrint = Print();
	}

	/// <summary>Closes the edit opened by <see cref="BeginEdit"/>, recording it if the layout moved.</summary>
	private void EndEdit()
	{
		UndoStep? step = _openStep;
		if (step is null) return;
		_openStep = null;
		// Comparing prints, not object identity, is what keeps a no-op click or drag out of the
		// journal. The step is still dropped from _openStep either way.
		if (_layout is null || Print() == _openPrint) return;
		_undo.Add(step);
		// Oldest entry goes first; the journal never holds more than UndoDepth steps.
		if (_undo.Count > UndoDepth) _undo.RemoveAt(0);
		// A recorded edit ends any open lift, so a later place cannot rename this entry as a move.
		_liftOpen = false;          // whatever edit follows is then entirely its own
		if (_desk is not null) MayorEdited();
	}

	/// <summary>Brackets a discrete edit — a single click — so it lands as one step. Inside the brackets are
	/// the ordinary mutations, unchanged. An edit that arrives already inside an open bracket joins it rather
	/// than recording twice.</summary>
	private void Edit(string what, Action change)
	{
		// Only the outermost caller closes the bracket. An inner Edit inside a drag leaves EndEdit
		// to the drag's end.
		bool own = _openStep is null;
		if (own) BeginEdit(what);
		change();
		if (own) EndEdit();
	}

	/// <summary>Rebuilds the previous layout and whatever was in hand with it. The journal is a fixed depth,
	/// so going too far back silently forgets that far's worth of editing; there is no redo.</summary>
	private void Undo()
	{
		// An open bracket is abandoned, not recorded, so a drag interrupted by undo leaves no half
		// step.
		_openStep = null;
		if (_layout is null || _undo.Count == 0) { _notice.Show("NOTHING TO UNDO", 4f); return; }
		UndoStep step = _undo[^1];
		_undo.RemoveAt(_undo.Count - 1);
		_layout = step.Layout;
		_editingName = step.Name;
		_editingId = step.Id;
		_cliffFrom = step.CliffFrom;
		_wallFrom = step.WallFrom;
		_roadFrom = null;       // no longer true of the restored layout
		_liftOpen = false;      // the restored layout is not the one this arc is coalescing against, so the
		                        // next edit must open afresh rather than coalesce into a building not there
		// The hand comes back only on the building tool, the one that holds it.
		_held = !_drawingRoads && !_plantingTrees && !_placingProps && !_markingGates
			&& !_drawingCliffs && !_drawingWalls && !_markingWallGates && !_markingStation
			? step.Held : null;
		_notice.Show("UNDID " + step.What, 4f);
		if (_desk is not null) MayorUndone();
	}

	/// <summary>Empties the journal. Done when the layout a name refers to is replaced wholesale — loading
	/// another layout, starting fresh, or the file changing underneath — where undoing back into it would
	/// describe a village that does not exist.</summary>
	private void ForgetEdits()
	{
		_undo.Clear();
		_openStep = null;
		_liftOpen = false;
	}

	/// <summary>Plants a tree under the pointer, or fells the nearest one within three squares of it.</summary>
	private void PlantTree(bool remove)
	{
		if (_desk is not null) return;
		if (_layout is null || _cursor is not { } cell) return;
		// nearest standing tree within three squares of where the pointer is
		int at = -1;
		int nearest = int.MaxValue;
		for (int slot = 0; slot < _layout.Trees.Count; slot++)
		{
			SettlementLayoutCell t = _layout.Trees[slot];
			int ox = t.X - cell.X;
			int oz = t.Z - cell.Z;
			int away = ox * ox + oz * oz;
			// 9 is three squares squared, so the search is a disc of radius three. Ties keep the
			// earlier tree, because the comparison is strict.
			if (away <= 9 && away < nearest) { nearest = away; at = slot; }
		}
		// Planting never checks for a tree already there, so the same square can hold duplicates.
		if (remove) { if (at >= 0) _layout.Trees.RemoveAt(at); }
		else _layout.Trees.Add(new SettlementLayoutCell { X = cell.X, Z = cell.Z });
	}

	/// <summary>Click-to-place, with whatever tool is out or whatever is in the hand.</summary>
	private void PlaceHeld()
	{
		if (_desk is not null) { MayorPlace(); return; }
		if (_drawingCliffs)
		{
			Edit("A CLIFF CLICK", () => PaintCliff(false));
		}
		else if (_drawingWalls)
		{
			Edit("A WALL CLICK", () => PaintWall(false));
		}
		else if (_markingWallGates)
		{
			Edit("A GATEWAY", () => MarkWallGate(false));
		}
		else if (_markingStation)
		{
			Edit("THE BALLOON STATION", () => MarkStation(false));
		}
		else if (_markingGates)
		{
			Edit("A ROAD GATE", () => MarkGate(false));
		}
		else if (_plantingTrees)
		{
			Edit("A TREE", () => PlantTree(false));
		}
		else if (_placingProps)
		{
			PropClick();
		}
		else if (_drawingPlots)
		{
			return;
		}
		else if (_drawingRoads)
		{
			Edit("A ROAD STROKE", () => PaintRoad(false));
		}
		else if (_layout is not null && _held is { } h && _cursor is { } spot)
		{
			Action place = () => _layout!.Buildings.Add(new SettlementLayoutBuilding
				{ Structure = h.Name, X = spot.X, Z = spot.Z, Rotation = h.Rotation });
			// While the last lift is still open the whole move coalesces into that one entry — picking up and
			// putting down is one undo, renamed for the move. The usual bracket otherwise.
			if (_liftOpen && _undo.Count > 0)
			{
				place();   // already open: only the mutation runs, under the entry Lift opened
				_liftOpen = false;
				int top = _undo.Count - 1;
				// Records are replaced whole with a copy carrying the new label. The snapshot
				// inside stays the pre-lift layout, so one undo restores the building where it was
				// lifted from.
				_undo[top] = _undo[^1] with { What = "MOVING " + Title(h.Name) };
			}
			else Edit("PLACING " + Title(h.Name), place);
			// The hand keeps the same stamp after placing, so repeated clicks keep stamping
			// copies.
			_held = (h.Name, h.Rotation);
		}
	}

	/// <summary>Lifts the building at <paramref name="index"/> off the ground: it comes away, rotation
	/// and all, into the hand, and the next click puts it back down under the pointer. A move is one
	/// entry in the undo list.</summary>
	private void Lift(int index)
	{
		if (_desk is not null) return;
		if (_layout is null || index < 0 || index >= _layout.Buildings.Count) return;
		// Coalesce across the whole arc, not just this first move — see PlaceHeld.
		int before = _undo.Count;
		Edit("LIFTING " + Title(_layout.Buildings[index].Structure), () => PickUp(index));
		// Edit only records if the print moved, so a longer journal means this lift opened an
		// entry. At full depth Add and RemoveAt(0) leave the count unchanged, so UndoDepth is also
		// taken to mean the entry landed.
		_liftOpen = _undo.Count > before || _undo.Count == UndoDepth;   // the entry we just joined, either way
	}

	/// <summary>Takes the building at <paramref name="index"/> off the layout and into the hand, rotation
	/// and all.</summary>
	private void PickUp(int index)
	{
		if (_desk is not null) return;
		if (_layout is null || index < 0 || index >= _layout.Buildings.Count) return;
		SettlementLayoutBuilding picked = _layout.Buildings[index];
		_layout.Buildings.RemoveAt(index);
		_held = (picked.Structure, picked.Rotation);
	}

	/// <summary>The viewport: the ground grid, the layout's pieces over it, then the badges and the counts.</summary>
	private void DrawViewport(float x, float y, float w, float h)
	{
		GmTools.CanvasFrame(_w, x, y, w, h);
		// The bottom 40 pixels are left out of the hit area, so the count strip cannot take clicks
		// meant for placing.
		_viewport = (x + 8f, y + 8f, w - 16f, h - 48f); // the count strip stays clear of the hit area
		// Scale follows the shorter side, so the 320-unit reference fits either orientation at
		// zoom 1.
		_viewScale = MathF.Min(_viewport.W, _viewport.H) / 320f * _zoom * 2.2f;
		_viewOrigin = new Vector2(_viewport.X + _viewport.W * 0.5f, _viewport.Y + _viewport.H * 0.55f);

		DrawGround();
		// A left click anywhere in the view goes to PlaceHeld.
		_w.Hot(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, PlaceHeld);
		// The erasers, each on its own tool so a right-drag takes off what a left-drag laid down. Otherwise a
		// right-click empties the hand — the quick way out of a held stamp you do not want.
		if (_drawingCliffs) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A CLIFF ERASE", () => PaintCliff(true)));
		else if (_drawingWalls) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A WALL ERASE", () => PaintWall(true)));
		else if (_markingWallGates) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A GATEWAY REMOVED", () => MarkWallGate(true)));
		else if (_markingGates) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A GATE REMOVED", () => MarkGate(true)));
		// This chain starts fresh with if, not else if, so the station and the tools below it get
		// a right-click eraser even when a cliff, wall or gate tool also registered one above.
		if (_markingStation) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("THE BALLOON STATION", () => MarkStation(true)));
		else if (_plantingTrees) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A TREE REMOVED", () => PlantTree(true)));
		else if (_placingProps) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A PROP LIFTED", () => PlaceProp(true)));
		else if (_drawingPlots) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A FARM PLOT LIFTED", LiftPlot));
		else if (_drawingRoads) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => Edit("A ROAD ERASE", () => PaintRoad(true)));
		else if (_held is not null) _w.HotRight(_viewport.X, _viewport.Y, _viewport.W, _viewport.H, () => { _held = null; _liftOpen = false; });
		// Facets are rebuilt from nothing every frame; nothing carries over between frames.
		_facets.Clear();
		BuildFacets();
		EmitFacets();
		if (_desk is not null) DrawDeskMarks();
		DrawNpcBadges();
		DrawCount(x, y, w, h);
		if (_desk is null) DrawTradeTally(x + w - 176f, y + 40f);
	}

	/// <summary>Each trade building's worker, named — a text overlay, drawn after the
	/// boxes and so always over them.</summary>
	private void DrawNpcBadges()
	{
		SettlementLayout layout = _layout!;
		HashSet<string> seen = [];
		// Ordering by X then Z gives a stable reading order, so the same building keeps the
		// worker's badge from frame to frame.
		foreach (var (b, _) in layout.Buildings
			.Select((building, i) => (building, i)).OrderBy(e => e.building.X).ThenBy(e => e.building.Z))
		{
			string? npc = TradeOf(b.Structure);
			if (npc is null) continue;
			StructureDefinition? def = StructureLibrary.Find(b.Structure);
			if (def is null) continue;
			if (_desk is not null) npc = DeskBadgeOf(b.Structure) ?? npc;
			// one badge per NPC, on their first building in reading order
			bool first = seen.Add(npc);
			Vector3 at = ToView(new Vector3(b.X, def.SizeY + 3f, b.Z));
			// Points behind the viewer are skipped, except on the desk, which badges everything.
			if (at.Z <= 0f && _desk is null) continue;
			Vector2 p = Project(at);
			if (p.X < _viewport.X || p.X > _viewport.X + _viewport.W
			 || p.Y < _viewport.Y || p.Y > _viewport.Y + _viewport.H) continue;
			// A second building of the same trade has no worker of its own.
			string badge = first ? npc : npc + " (NO NPC)";
			if (_desk is not null && !ClaimPlaneWords(badge, p.X, p.Y)) continue;
			_w.LabelCentred(p.X, p.Y, 1, badge, first ? Widgets.White : Widgets.DangerText);
		}
	}

	private static string? TradeOf(string structure)
	{
		foreach ((string k, string npc) in TradeBuildings)
		{
			// a wildcard key names a whole family of stamps rather than one building — the
			// market's numbered stalls
			if (k == "*stall") { if (structure.StartsWith("merchant_stall", StringComparison.Ordinal)) return npc; }
			else if (structure == k) return npc;
		}
		return null;
	}

	/// <summary>Counts each trade building across every layout in the library and the one in hand;
	/// a trade with none is shown in red.</summary>
	private void DrawTradeTally(float x, float y)
	{
		_w.Frame(x - 8f, y - 8f, 172f, 26 + TradeBuildings.Length * 13);
		_w.SectionHeading(x, y, 154f, "ACROSS ALL LAYOUTS");
		float row = y + 16f;
		foreach ((string structure, string npc) in TradeBuildings)
		{
			int got = CountAcrossLayouts(structure);
			Vector4 c = got == 0 ? Widgets.DangerText : Widgets.White;
			_w.Label(x, row, 1, npc, got == 0 ? Widgets.DangerText : Widgets.Dim);
			_w.LabelRight(x + 154f, row, 1, got.ToString(), c);
			row += 13f;
		}
	}

	/// <summary>One structure's occurrences across the library (the on-disk layouts other
	/// than the one in hand, plus the in-hand one's current contents); a wildcard key counts
	/// its whole family.</summary>
	private int CountAcrossLayouts(string structure)
	{
		int Of(IEnumerable<SettlementLayoutBuilding>? buildings)
		{
			if (buildings is null) return 0;
			// Same wildcard rule as TradeOf, so the tally and the badges agree on what counts as a
			// stall.
			return structure == "*stall" ? buildings.Count(b => b.Structure.StartsWith("merchant_stall", StringComparison.Ordinal))
				: buildings.Count(b => b.Structure == structure);
		}
		// The in-hand layout is counted from its live contents. Its saved copy is skipped below by
		// id, ignoring case, so it is not counted twice. A layout with no id yet skips nothing.
		int n = Of(_layout?.Buildings);
		foreach (SettlementLayout other in _database.All)
			if (_editingId is null || !string.Equals(other.Id, _editingId, StringComparison.OrdinalIgnoreCase))
				n += Of(other.Buildings);
		return n;
	}

	private void DrawCount(float x, float y, float w, float h)
	{
		int builds = _layout?.Buildings.Count ?? 0;
		_w.Label(x + 10f, y + h - 18f, 1, $"{builds} BUILDING{(builds == 1 ? "" : "S")}  +  THE WELL", Widgets.Dim);
	}

	/// <summary>A ground reference, drawn <i>before</i> the buildings: faint grid lines out to 160 blocks,
	/// the two through the centre brighter, and a ring 86 blocks out, so scale is never a guess.</summary>
	private void DrawGround()
	{
		Vector4 faint = new(0.42f, 0.50f, 0.60f, 0.20f);
		Vector4 ring = new(0.55f, 0.70f, 0.90f, 0.38f);
		const int Extent = 160;             // comfortably past the biggest layout in this database
		// Grid lines are spaced MassingQuads apart, so the grid step and the box cost share one
		// constant.
		for (int d = -Extent; d <= Extent; d += MassingQuads)
		{
			Vector4 colour = d == 0 ? ring : faint;   // the two lines through the centre stand out
			_w.Ui.Line(
				Project(ToView(new Vector3(d, 0f, -Extent))),
				Project(ToView(new Vector3(d, 0f, Extent))), 1f, colour);
			_w.Ui.Line(
				Project(ToView(new Vector3(-Extent, 0f, d))),
				Project(ToView(new Vector3(Extent, 0f, d))), 1f, colour);
		}
		// The ring 86 blocks from the centre.
		Vector4 limit = new(0.85f, 0.62f, 0.35f, 0.45f);
		Vector2 last = default;
		const int Segments = 48;
		// The loop runs to Segments inclusive so the last segment joins back to the first point,
		// closing the ring.
		for (int i = 0; i <= Segments; i++)
		{
			float a = i / (float)Segments * (MathF.PI * 2f);
			Vector2 p = Project(ToView(new Vector3(MathF.Cos(a) * 86f, 0f, MathF.Sin(a) * 86f)));
			if (i > 0) _w.Ui.Line(last, p, 1f, limit);
			last = p;
		}
	}

	/// <summary>The shade a box face earns from its normal alone: the top the brightest, the z-facing
	/// sides next, the x-facing sides darker, and the bottom the darkest.</summary>
	private static float FaceShade(Vector3 normal)
	{
		if (normal.Y > .5f) return 1f;
		if (normal.Y < -.5f) return .45f;
		if (MathF.Abs(normal.X) > .5f) return .64f;
		return .82f;
	}

	private void BuildFacets()
	{
		SettlementLayout layout = _layout!;
		// Buildings are drawn in full for as long as the rest, as boxes, would still fit the budget; the first
		// one that would not is rolled back, and from there on every building is drawn as a box.
		int budget = PlaneBudget;
		int spent = 0;
		int counted = 0;
		// The quads spent so far: the facets added since the last count are counted now.
		int Spent()
		{
			for (; counted < _facets.Count; counted++) spent += QuadsOf(_facets[counted]);
			return spent;
		}
		AddPlots(layout);
		AddRoads(layout);
		AddTrees(layout);
		AddCarriedProp();

		AddGates(layout);
		AddCliffLine(layout);
		AddCastleWall(layout);
		AddBalloonStation(layout);
		if (_held is { } carried && _cursor is { } pointer)
			AddBuilding(carried.Name, pointer.X, pointer.Z, carried.Rotation, null, true);   // the one building followed every frame
		AddBuilding(WellStructure, 0, 0, 0, null, true);
		int drawn = 0;
		for (int i = 0; i < layout.Buildings.Count; i++)
		{
			SettlementLayoutBuilding b = layout.Buildings[i];
			int index = i;
			// Lift and Dismantle are offered only with an empty hand and no other tool out; Dismantle only on
			// the desk's build step.
			Action? pick = _desk is null && _held is null && !_drawingRoads && !_plantingTrees && !_placingProps && !_markingGates && !_drawingCliffs && !_drawingPlots
				? () => Lift(index) : null;
			Action? tear = _desk is not null && _desk.Asking == MayorAsk.None && !_desk.Locked && _held is null && !_drawingRoads && !_markingStation
				? () => Select(index) : null;
			if (drawn == 0)
			{
				// Remember where this building's facets and quads began, so a detailed draw that
				// overruns the budget can be taken back exactly.
				int mark = _facets.Count;
				int spentBefore = Spent();
				AddBuilding(b.Structure, b.X, b.Z, b.Rotation, pick, true, tear);
				// Five quads per massed box is the assumed cost of each building still to come,
				// plus three for every prop. With 10 buildings and i = 3, that is 6 × MassingQuads
				// plus the props.
				int remaining = (layout.Buildings.Count - i - 1) * MassingQuads + layout.Props.Count * 3;
				// Enough is left for the rest as boxes, so this building stays detailed and drawn
				// stays at zero.
				if (Spent() + remaining <= budget) continue;
				// Only the facets are trimmed here. counted is reset to the mark, and spent to its
				// value before this building.
				_facets.RemoveRange(mark, _facets.Count - mark);     // roll the partial one back
				counted = mark; spent = spentBefore;
			}
			// Reached only once drawn is above zero or the rollback above has run. From here every
			// remaining building is a box, so the tail always fits.
			AddBuilding(b.Structure, b.X, b.Z, b.Rotation, pick, false, tear);
			drawn++;
		}
		// Props are charged against the same running spend through the getter and setter, so they
		// box once the buildings have used the budget.
		int props = AddPlacedProps(layout, Spent, (c, s) => { _facets.RemoveRange(c, _facets.Count - c); counted = c; spent = s; });   // every prop in the layout
		MassedLastFrame = drawn;
		PropsBoxedLastFrame = props;
		PlaneQuadsLastFrame = Spent();
		// Warns once per screen instance, the first frame anything is boxed.
		if (drawn + props > 0 && !_toldAboutMassing)
		{
			_toldAboutMassing = true;
			_notice.Show("TOO MUCH TO DRAW IN FULL - THE BOXES ARE REAL AND WILL SAVE", 4f);
		}
	}

	/// <summary>The quads a facet costs: its fill, when it has one, and the four edges of its outline.</summary>
	private static int QuadsOf(Facet facet) => (facet.Fill.W > 0 ? 1 : 0)      // the fill, when it is not zero
		+ (facet.Outline ? 4 : 0);                                   // or its four-edge outline

	/// <summary>The buildings the last frame drew as boxes.</summary>
	internal int MassedLastFrame { get; private set; }

	/// <summary>The props the last frame drew as boxes.</summary>
	internal int PropsBoxedLastFrame { get; private set; }

	/// <summary>Total quads the last frame spent.</summary>
	internal int PlaneQuadsLastFrame { get; private set; }

	/// <summary>Every road square and every border gate, as flat pavement tiles at ground level. A cell
	/// owns nothing above the ground, so nothing here ever stands in a building's way.</summary>
	private void AddRoads(SettlementLayout layout)
	{
		if (layout.Roads.Count == 0) return;
		foreach (SettlementLayoutCell road in layout.Roads)
			AddFlatQuad(road.X, road.Z, RoadFill);
		foreach (SettlementLayoutCell gate in layout.Exits())
			AddFlatQuad(gate.X, gate.Z, ExitFill);
	}

	/// <summary>Every tree, as a trunk with a box of canopy on top.</summary>
	private void AddTrees(SettlementLayout layout)
	{
		foreach (SettlementLayoutCell t in layout.Trees)
		{
			AddBox(t.X, 0, t.Z, 1, 5, 1, TrunkFill);
			AddBox(t.X - 2, 5, t.Z - 2, 5, 4, 5, CanopyFill);
		}
	}

	private void AddGates(SettlementLayout layout)
	{
		foreach (SettlementLayoutCell g in layout.Gates)
		{
			AddBox(g.X, 0, g.Z, 1, 9, 1, ExitFill);
			AddBox(g.X - 1, 9, g.Z - 1, 3, 2, 3, ExitFill);
		}
	}

	/// <summary>A balloon post: a tall mast, the basket at its foot, and the envelope up at the top of
	/// the mast.</summary>
	private void AddBalloonStation(SettlementLayout layout)
	{
		SettlementLayoutCell? station = layout.BalloonStation;
		if (station is null) return;
		AddBox(station.X, 0, station.Z, 1, 12, 1, MastFill);          // the mast, so you can see it on the map
		AddBox(station.X - 1, 0, station.Z - 1, 3, 2, 3, BasketFill);  // the basket
		AddBox(station.X - 3, 12, station.Z - 3, 7, 6, 7, EnvelopeFill);  // the envelope, over the top of the mast
	}

	private void AddCliffLine(SettlementLayout layout)
	{
		foreach (SettlementLayoutCell c in layout.Cliffs)
		{
			AddBox(c.X, 0, c.Z, 1, 3, 1, CliffFill);    // three blocks tall where you dragged it — the village's banked edge
		}
	}

	private void AddCastleWall(SettlementLayout layout)
	{
		if (layout.Walls.Count == 0) return;

		var gateways = layout.WallGates.Select(g => (g.X, g.Z)).ToList();   // every gateway square
		var runs = VillageWall.Runs(layout.Walls.Select(c => (c.X, c.Z)))
			.Select(run => VillageWall.Orient(run, 0, 0)).ToList();       // outward-out, the way the authored run walks

		// When a gate arrives each run becomes two lengths with a passage between them.
		var parted = new HashSet<(int, int)>();
		foreach (List<(int X, int Z)> cut in runs)
			foreach (var door in gateways)
			{
				// A negative index means the gateway lies on no square of this run.
				int at = VillageWall.NearestOn(cut, door);
				// Seven squares either side are left out of the wall, giving a 15-square gap that
				// matches the 15-long gatehouse below.
				if (at >= 0) for (int step = -7; step <= 7; step++)
						{
							int run = at + step;
							if (run >= 0 && run < cut.Count) parted.Add(cut[run]);
						}
			}

		float thick = 3f;
		bool ruined = layout.WallsRuined;
		float height = ruined ? 7f : 11f;
		Vector4 fill = ruined ? RuinFill : WallFill;
		foreach (SettlementLayoutCell c in layout.Walls)
		{
			if (parted.Contains((c.X, c.Z))) continue;
			AddBox(c.X - 1, 0, c.Z - 1, thick, height, thick, fill);
		}

		// Towers stand where the run puts them, proud of the walltop.
		foreach (List<(int X, int Z)> cut in runs)
			foreach (var (ox, oz) in VillageWall.Standing(cut, gateways))
				AddBox(ox - 3, 0, oz - 3, 7, ruined ? 11 : 15, 7, ruined ? RuinFill : TowerFill);

		float gateLen = 7f;
		foreach (SettlementLayoutCell g in layout.WallGates)
		{
			// the two towers that hold it, on the ground the wall stands on, across the passage
			foreach (List<(int X, int Z)> cut in runs)
			{
				int at = VillageWall.NearestOn(cut, (g.X, g.Z));
				if (at < 0) continue;
				// The gatehouse is 15 along the run and 7 across it, so its long side follows the
				// direction the wall runs.
				bool alongX = VillageWall.Bearing(cut, at).X != 0;
				float len = alongX ? 15f : gateLen;
				float wid = alongX ? gateLen : 15f;
				AddBox(g.X - len / 2f, 0, g.Z - wid / 2f, len, ruined ? 11 : 15, wid,
					ruined ? RuinFill : TowerFill);
				// Only the first run near a gate gets its gatehouse, even if several runs pass it.
				break;
			}
			// and the taller arch the gatehouse raises over it
			AddBox(g.X, 0, g.Z, 1, 18, 1, GatewayFill);
		}
	}

	/// <summary>A flat quad at the given layout square, lying just above the ground so everything
	/// standing in the square is drawn over it.</summary>
	private void AddFlatQuad(int x, int z, Vector4 fill)
	{
		Vector3 a = ToView(new Vector3(x, 0.08f, z));
		Vector3 b = ToView(new Vector3(x + 1, 0.08f, z));
		Vector3 c = ToView(new Vector3(x + 1, 0.08f, z + 1));
		Vector3 d = ToView(new Vector3(x, 0.08f, z + 1));
		// Depth sorts on the sum of the four corner depths, scaled by MinPitch.
		_facets.Add(new Facet((a.Z + b.Z + c.Z + d.Z) * MinPitch, [Project(a), Project(b), Project(c), Project(d)],
			fill, false, null, null));
	}

	/// <summary>The planes one frame may spend before buildings are drawn as boxes instead.</summary>
	internal static int PlaneBudget => 123072;

	private int AddBuilding(string structure, int cx, int cz, int rotation, Action? rightClick, bool detailed, Action? click = null)
	{
		StructureDefinition? definition = StructureLibrary.Find(structure);
		if (definition is null) return 0;                // unknown to the library: say nothing
		// Returns 6 as the cost of a massed box, whatever MassingQuads is.
		if (!detailed) { AddMassing(structure, cx, cz, rotation, PlacedFill, rightClick, false, click); return 6; }
		int spent = AddVoxels(definition, structure, cx, cz, rotation, rightClick, click);
		// the facing mark, on the footprint as rotated
		(int sizeX, int sizeZ) = WorldFootprint(definition, rotation);
		AddFacingMark(cx, cz, sizeX, sizeZ, rotation);
		return spent;
	}

	/// <summary>The massing shell for a building: one translucent box at its footprint, as high as the
	/// structure, with its facing mark.</summary>
	private void AddMassing(string structure, int cx, int cz, int rotation, Vector4 fill, Action? rightClick,
		bool outlineOnly, Action? click = null)
	{
		StructureDefinition? definition = StructureLibrary.Find(structure);
		if (definition is null) return;                  // unknown to the library: say nothing
		(int sizeX, int sizeZ) = WorldFootprint(definition, rotation);
		// Integer halving first, so an odd footprint sits one block toward positive x and z: a
		// 5-wide box spans cx − 2 to cx + 3.
		float x = cx - sizeX / 2;
		float z = cz - sizeZ / 2;
		float h = MathF.Max(2f, definition.SizeY);       // a well-height pad even for the ruin, so it is not
		                                                 // a flat slab that reads as missing
		AddBox(x, 0, z, sizeX, h, sizeZ, fill, rightClick, outlineOnly, click);
		AddFacingMark(cx, cz, sizeX, sizeZ, rotation);
	}

	/// <summary>A box from its low corner across its size, in layout squares: its faces toward the eye, shaded
	/// like the world's. An outline-only box draws its edges and no fill; the clicks go on every face.</summary>
	private void AddBox(float x, float y, float z, float w, float h, float d, Vector4 fill, Action? rightClick = null,
		bool outlineOnly = false, Action? click = null)
	{
		Span<Vector3> v = stackalloc Vector3[8];
		for (int i = 0; i < 8; i++)
			v[i] = ToView(new Vector3(
				x + ((i & 1) == 0 ? 0f : w),
				y + ((i & 2) == 0 ? 0f : h),
				z + ((i & 4) == 0 ? 0f : d)));
		foreach (var (dir, a, b, c, e) in CellFaces)
		{
			if (RotateDir(dir).Z <= 0.02f) continue;
			float shade = FaceShade(dir);
			_facets.Add(new Facet((v[a].Z + v[b].Z + v[c].Z + v[e].Z) * MinPitch,
				new[] { Project(v[a]), Project(v[b]), Project(v[c]), Project(v[e]) },
				new Vector4(fill.X * shade, fill.Y * shade, fill.Z * shade, outlineOnly ? 0f : fill.W),
				outlineOnly, click, rightClick));
		}
	}

	/// <summary>The footprint of a structure <i>as oriented</i>: a stamp rotated by 1 or 3 turns (90°, 270°)
	/// swaps x and z. Without it a rotated building's box is the wrong shape, and its facing mark lands
	/// off the building.</summary>
	private static (int SizeX, int SizeZ) WorldFootprint(StructureDefinition definition, int rotation) =>
		(rotation & 1) != 0 ? (definition.SizeZ, definition.SizeX) : (definition.SizeX, definition.SizeZ);
}
