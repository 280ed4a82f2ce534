/*
 * Draws the settlement forge's tool switcher, building-library sidebar and layout property form,
 * and turns pointer input into either orbiting the plan view or brush edits on the layout's cell
 * lists. Rotate and Project map plan points to the screen, and PlanePoint inverts that for ground
 * points, so PlanePointUnder can turn a pointer position into a clamped plan cell stored in
 * _cursor. The pointer handlers refresh _cursor first, and the wall, cliff, gateway, station and
 * gate brushes read it. A press starts a road edit or a plot when those tools are on, moves paint
 * or orbit, and the release finishes the plot, delivers a click unless the press orbited or played
 * a hold, and ends the edit.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class SettlementForgeScreen : IForgeTab
{
    /// <summary>The structure placer's palette, drawn from the library rather than hand-maintained here.</summary>
    private static List<string> PlaceableStructures() =>
        StructureLibrary.All.Keys
            .Where(n => n != WellStructure)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Underscores become spaces and the result is upper-cased, so "market_hall" shows as "MARKET
    /// HALL".
    /// </summary>
    private static string Title(string name) => name.Replace('_', ' ').ToUpperInvariant();

    private void DrawModeSwitcher(float x)
    {
        int gates = _layout?.Gates.Count ?? 0;
        bool balloonPlaced = _layout?.BalloonStation != null;
        // Capped at 128 or a tenth of the canvas so all ten buttons fit across; on a 1000-wide
        // canvas each slot is 100 and each button 92, leaving an 8-pixel gap.
        float switcherWidth = MathF.Min(128f, GmTools.CanvasW / 10f);
        float btn = switcherWidth - 8f;
        float by = GmTools.FootY;
        // Each tool button below reads the negation of its flag into `on` before ClearTools runs
        // and then assigns it, so pressing the button of the active tool leaves that tool off.
        GmTools.Foot(_w, x, by, btn, "PLACE", () => { ClearTools(); _markingStation = false; }, !_drawingRoads && !_plantingTrees && !_placingProps && !_markingGates && !_drawingCliffs && !_markingStation && !_drawingPlots, true);
        GmTools.Foot(_w, x + switcherWidth, by, btn, $"ROADS ({_layout?.Roads.Count ?? 0})", () => { bool on = !_drawingRoads; ClearTools(); _markingStation = false; _drawingRoads = on; }, _drawingRoads, true);
        GmTools.Foot(_w, x + switcherWidth * 2, by, btn, $"TREES ({_layout?.Trees.Count ?? 0})", () => { bool on = !_plantingTrees; ClearTools(); _markingStation = false; _plantingTrees = on; }, _plantingTrees, true);
        // The 3 matches the gate cap in MarkGate; the button turns danger-red when the layout has
        // no gate and the gate tool is not on.
        GmTools.Foot(_w, x + switcherWidth * 3, by, btn, $"GATES ({gates}/{3})", () => { bool on = !_markingGates; ClearTools(); _markingStation = false; _markingGates = on; }, _markingGates, true, _markingGates || gates != 0 ? null : Widgets.Danger);
        GmTools.Foot(_w, x + switcherWidth * 4, by, btn, $"CLIFFS ({_layout?.Cliffs.Count ?? 0})", () => { bool on = !_drawingCliffs; ClearTools(); _markingStation = false; _drawingCliffs = on; }, _drawingCliffs, true);
        GmTools.Foot(_w, x + switcherWidth * 5, by, btn, $"WALL ({_layout?.Walls.Count ?? 0})", () => { bool on = !_drawingWalls; ClearTools(); _markingStation = false; _drawingWalls = on; }, _drawingWalls, true);
        int wallGates = _layout?.WallGates.Count ?? 0;
        bool walledNotOpen = (_layout?.Walls.Count ?? 0) > 0 && wallGates == 0;
        // Warns when a wall exists but has no gateway, because such a wall has no way in.
        GmTools.Foot(_w, x + switcherWidth * 6, by, btn, $"GATEWAYS ({wallGates})", () => { bool on = !_markingWallGates; ClearTools(); _markingStation = false; _markingWallGates = on; }, _markingWallGates, true, _markingWallGates || !walledNotOpen ? null : Widgets.Warn);
        // Tinted good only while a placed station exists and the station tool is not active.
        GmTools.Foot(_w, x + switcherWidth * 7, by, btn, balloonPlaced ? "BALLOON (PLACED)" : "BALLOON (AUTO)", () => { bool on = !_markingStation; ClearTools(); _markingStation = on; }, _markingStation, true, balloonPlaced && !_markingStation ? Widgets.Good : null);
        GmTools.Foot(_w, x + switcherWidth * 8, by, btn, $"PROPS ({_layout?.Props.Count ?? 0})", () =>
        {
            bool on = !_placingProps;
            ClearTools(); _markingStation = false;
            // The prop picker opens only when turning props on with no prop already held and an
            // asset set present.
            _placingProps = on; _pickingProp = on && _heldProp == null && Assets != null;
        }, _placingProps, true);
        GmTools.Foot(_w, x + switcherWidth * 9, by, btn, $"FARM ({_layout?.Plots.Count ?? 0})", () => { bool on = !_drawingPlots; ClearTools(); _markingStation = false; _drawingPlots = on; }, _drawingPlots, true);
    }

    private void DrawSidebar(float x, float y, float w, float h)
    {
        List<string> structures = PlaceableStructures();

        GmTools.Heading(_w, x, GmTools.HeadY, w, "LIBRARY", $"{structures.Count} BUILDINGS");
        GmTools.Search(_w, x, GmTools.SearchY, w, _held.HasValue ? Title(_held.Value.Name) : "EVERYTHING A VILLAGE BUILDS",
            _held.HasValue ? "CARRIED" : $"{structures.Count} OF {structures.Count}");

        GmTools.ListGround(_w, x, y, w, h);
        // Rows are a fixed 28 pixels: with h = 300 there are 10 rows, and 14 buildings let the
        // scroll reach 4, so the last page is always full.
        int rows = (int)(h / 28f);
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, structures.Count - rows));
        _listRect = (x, y, w, rows * 28f);

        // Stops at the visible row count or the end of the list, whichever comes first.
        for (int i = 0; i < rows && i + _listScroll < structures.Count; i++)
        {
            string name = structures[i + _listScroll];
            bool held = _held.HasValue && _held.Value.Name == name;
            float ry = y + i * 28f;
            StructureDefinition? def = StructureLibrary.Find(name);

            // A building the library cannot find shows no size label instead of failing.
            GmTools.ListRow(_w, x, ry, 410, Icon.Furniture, Title(name), def == null ? "" : $"{def.SizeX}X{def.SizeZ}", held);
            // Picking a row drops any active tool and carries that building at facing 0.
            _w.Hot(x, ry, 410, 28, () => { ClearTools(); _markingStation = false; _held = (name, 0); });
        }
        GmTools.Track(_w, x + 410f, y, h - 2f, rows, structures.Count, _listScroll);

        // Records the centre of the 148-wide clone button below (74 is half its width).
        CloneAtForChecks = new Vector2(x + 74f, GmTools.FootY + 12f);
        GmTools.Foot(_w, x, GmTools.FootY, 148f, "CLONE LAYOUT", () =>
        {
            if (_layout == null) return;
            Edit("THE CLONE", () =>
            {
                // Clearing the id and taking a copied name makes the clone a separate entry, and a
                // chance of 0 gives it no share of the spawn weight until one is set.
                _editingId = null;
                _editingName = AssetForgeScreen.Copied(_editingName);
                _layout.Name = _editingName;
                _layout.Chance = 0;
            });
        }, enabled: true, icon: Icon.Craft);
        GmTools.Foot(_w, x + 156f, GmTools.FootY, 148f, "BACK", ReturnToMenu, enabled: true);
    }

    /// <summary>
    /// The layout on the panel: the floor plan on the left, this layout's
    /// properties on the right - the same shape the asset forge gives a part.
    /// </summary>
    private void DrawLayoutForm(float x, float y, float w, float h)
    {
        // Only called with a layout loaded; the null-forgiving operator assumes it.
        SettlementLayout layout = _layout!;
        float fw = w - 10;
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1, Widgets.Border);

        int gates = layout.Gates.Count;
        GmTools.Heading(_w, x, GmTools.HeadY, w, _editingName.ToUpperInvariant(),
            gates == 0 ? "NO GATE" : "", Widgets.Accent, Widgets.DangerText);

        // Each GmTools call returns the y below what it drew, so the form stacks by threading fy
        // through.
        float fy = GmTools.Group(_w, x, y, fw, "IDENTITY");
        fy = GmTools.Field(_w, x, fy, fw, "NAME", (_renaming ? _renameText : _editingName).ToUpperInvariant(),
            () => { _renaming = true; _renameText = _editingName; }, _renaming, "24 MAX");
        if (_renaming)
        {
            fy = GmTools.Action(_w, x, fy, fw, "RENAMING", "DONE", () =>
            {
                // The new name is trimmed, and a blank or whitespace-only entry keeps the old one;
                // renaming ends either way.
                Edit("THE NAME", () => { if (_renameText.Trim().Length > 0) _editingName = _renameText.Trim(); });
                _renaming = false;
            }, enabled: true, tint: Widgets.Good);
        }
        // When the chances do not add to 100, the total and this layout's effective share are
        // shown beside its raw chance.
        fy = GmTools.ReadOnly(_w, x, fy, fw, "SHARE", $"{_database.ChanceOf(layout)}%",
            _database.ChancesBalanced() ? "OF 100" :
            $"OF {_database.TotalChance()} = {_database.EffectiveChanceOf(layout)}%");

        fy = GmTools.Group(_w, x, fy, fw, "WHAT STANDS IN IT");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "BUILDINGS", layout.Buildings.Count.ToString(), "");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "ROAD CELLS", layout.Roads.Count.ToString(), "");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "TREES", layout.Trees.Count.ToString(), "");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "FARM PLOT CELLS", layout.Plots.Count.ToString(), "");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "PROPS", layout.Props.Count.ToString(), "");
        fy = GmTools.ReadOnly(_w, x, fy, fw, "CLIFF CELLS", layout.Cliffs.Count.ToString(), "");
        if (layout.Walls.Count > 0)
        {
            System.Collections.Generic.List<(int, int)> gateCells = layout.WallGates.Select(g => (g.X, g.Z)).ToList();
            // Wall cells are split into runs, and each run's standing towers, given the gateway
            // cells, are summed into one count.
            int towered = VillageWall.Runs(layout.Walls.Select(c => (c.X, c.Z))).Sum(run => VillageWall.Standing(run, gateCells).Count);
            fy = GmTools.ReadOnly(_w, x, fy, fw, "WALL CELLS", layout.Walls.Count.ToString(), $"{towered} TOWER{(towered == 1 ? "" : "S")}");
            fy = GmTools.ReadOnly(_w, x, fy, fw, "GATEWAYS", layout.WallGates.Count.ToString(), layout.WallGates.Count == 0 ? "NO WAY IN" : "", layout.WallGates.Count == 0 ? Widgets.WarnText : Widgets.White);
            fy = GmTools.Toggle(_w, x, fy, fw, "THE WALL", !layout.WallsRuined, () => Edit("the wall's condition", () => layout.WallsRuined = !layout.WallsRuined), "KEPT", "RUIN", layout.WallsRuined ? "BREACHED, MOSSED, TOWERS DOWN" : "");
        }
        fy = GmTools.ReadOnly(_w, x, fy, fw, "ROAD GATES", $"{gates} / {3}",
            gates == 0 ? "ONE REQUIRED" : "", gates == 0 ? Widgets.DangerText : Widgets.White);
        fy = GmTools.ReadOnly(_w, x, fy, fw, "BALLOON",
            layout.BalloonStation == null ? "AUTOMATIC" : "PLACED",
            layout.BalloonStation == null ? "ALONG THE FIRST ROAD" : "OVERRIDE IN FORCE",
            layout.BalloonStation == null ? Widgets.Dim : Widgets.GoodText);

        fy = GmTools.Group(_w, x, fy, fw, "THE ROAD BRUSH");
        // If the brush is not in BrushSizes, IndexOf gives -1 and both steps land on the first
        // size (Max(0, -2) and Min(last, 0) are both 0); the stepper only works while the road
        // tool is on.
        fy = GmTools.Stepper(_w, x, fy, fw, "WIDTH", $"{_brush}",
            () => _brush = BrushSizes[Math.Max(0, Array.IndexOf(BrushSizes, _brush) - 1)],
            () => _brush = BrushSizes[Math.Min(BrushSizes.Length - 1, Array.IndexOf(BrushSizes, _brush) + 1)],
            "CELLS", enabled: _drawingRoads);

        fy = GmTools.Group(_w, x, fy, fw, "ON THE CURSOR");
        if (_held.HasValue)
        {
            (string held, int facing) = _held.Value;
            fy = GmTools.ReadOnly(_w, x, fy, fw, "CARRYING", Title(held));
            // The 180-wide thumbnail is centred in the form width.
            StructureThumbnail.Draw(_w, held, x + (fw - 180f) * 0.5f, fy + 8f, 180f);
        }
        else
        {
            fy = GmTools.ReadOnly(_w, x, fy, fw, "CARRYING", "NOTHING");
            GmTools.Note(_w, x, fy + 6, fw, "CLICK A BUILDING ON THE LEFT TO PICK IT UP.");
        }

        DrawNotice(x + w * 0.5f, GmTools.FootY - 18f);
        GmTools.Foot(_w, x, GmTools.FootY, 124f, "SAVE LAYOUT", SaveLayout, enabled: true, tint: Widgets.Good);
        GmTools.Foot(_w, x + 124f + 8f, GmTools.FootY, 128f, "START INSTANCE", StartInstance, enabled: true);
        // Holding reloads the database and returns to the menu, so edits that were not saved are
        // not kept on screen.
        GmTools.HoldFoot(_w, "village_start_over", x + 124f + 8f + 128f + 8f, GmTools.FootY, 140f, "HOLD TO START OVER", () => { _database.Load(); ReturnToMenu(); });
    }

    /// <summary>
    /// Turns a direction by the yaw about the vertical axis, then tilts it by the pitch.
    /// </summary>
    internal static Vector3 Rotate(Vector3 d, float yaw, float pitch)
    {
        // First a yaw turn about the vertical axis: (1, 0, 0) at yaw π/2 becomes x1 = 0, z1 = -1.
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        float x1 = d.X * cy + d.Z * sy;
        float z1 = -d.X * sy + d.Z * cy;
        float cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        // Then a pitch turn in the Y/Z plane; at pitch 0 the example above stays (0, 0, -1).
        return new Vector3(x1, d.Y * cp - z1 * sp, d.Y * sp + z1 * cp);
    }

    private Vector3 RotateDir(Vector3 d) => Rotate(d, _yaw, _pitch);
    /// <summary>
    /// Only a rotation: plan points are not translated before projecting, so the plan origin sits
    /// at _viewOrigin.
    /// </summary>
    private Vector3 ToView(Vector3 point) => RotateDir(point);

    /// <summary>
    /// Screen y grows downward, so view y is subtracted from the origin.
    /// </summary>
    private Vector2 Project(Vector3 view) =>
        new(_viewOrigin.X + view.X * _viewScale, _viewOrigin.Y - view.Y * _viewScale);

    /// <summary>
    /// The ground-plane point under a view offset: the vertical offset is stretched by
    /// the pitch, then both are turned back by the yaw.
    /// </summary>
    internal static (float X, float Z) PlanePoint(float vx, float vy, float yaw, float pitch)
    {
        float sp = MathF.Sin(pitch);
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        // For a ground point (Y = 0), Rotate gives view x = x1 and view y = -z1·sin(pitch), so z1
        // = -vy/sp and undoing the yaw gives this; at yaw 0 and pitch π/2, (3, 2) maps to (3, -2).
        return (cy * vx + sy * vy / sp, sy * vx - cy * vy / sp);
    }

    /// <summary>The plan coordinate the cursor's ray is over, or null edge-on.</summary>
    private (int X, int Z)? PlanePointUnder(Vector2 screen)
    {
        // Also keeps the division by sin(pitch) in PlanePoint away from zero.
        if (MathF.Sin(_pitch) < 0.05f)
        {
            return null; // EDGE-ON: THERE IS NO GROUND UNDER A RAY PARALLEL TO IT.
        }
        var ray = (screen.X - _viewOrigin.X) / _viewScale;
        var py = (_viewOrigin.Y - screen.Y) / _viewScale;
        (float rx, float rz) = PlanePoint(ray, py, _yaw, _pitch);
        // Rounds to the nearest cell and clamps both axes to ±160, so a far-off ray still yields
        // an in-range cell.
        return (Math.Clamp((int)MathF.Round(rx), -160, 160), Math.Clamp((int)MathF.Round(rz), -160, 160));
    }

    /// <summary>Where the current press began, so travel is measured from it.</summary>
    private Vector2 _pressAt;

    public void OnPointerDown(Vector2 position)
    {
        // The hold widget sees every press; its PointerUp result later decides whether the release
        // still clicks.
        GmHold.PointerDown(position);
        // _dragFrom follows the pointer move by move, while _pressAt stays at the press for the
        // click-or-drag test.
        _dragFrom = position;
        _pressAt = position;
        _dragMoved = false;
        // A press is where the pointer is, even when no move came before it.
        if (_layout != null && InViewport(position))
        {
            _cursor = PlanePointUnder(position);
        }
        // A drag starts only with a layout loaded, no submenu asking, and the press inside the
        // viewport.
        _dragging = _layout != null && !AskingNow && InViewport(position);
        if (_dragging && _drawingRoads)
        {
            // The road stroke opens one edit so that a whole drag is one step; OnPointerUp closes
            // it with EndEdit.
            BeginEdit("A ROAD STROKE");
        }
        if (_dragging && _drawingPlots)
        {
            BeginPlot();
        }
    }

    public void OnPointerMove(Vector2 position)
    {
        if (_layout != null && InViewport(position))
        {
            _cursor = PlanePointUnder(position);
        }
        if (!_dragging)
        {
            return;
        }
        // delta is the step since the last move and drives orbiting; travel is the total since the
        // press and decides whether this is still a click.
        Vector2 delta = position - _dragFrom;
        Vector2 travel = position - _pressAt;
        // Up to four pixels of travel from the press (summed per axis) still count as a click, so
        // a slightly shaky press places rather than orbits.
        if (MathF.Abs(travel.X) + MathF.Abs(travel.Y) > 4f)
        {
            _dragMoved = true;
        }
        if (_drawingRoads)
        {
            // Roads paint on every move and never orbit.
            PaintRoad(false);
            _dragFrom = position;
            return;
        }
        if (_drawingPlots)
        {
            // While drawing plots the pointer is only tracked; the plot is finished on release.
            _dragFrom = position;
            return;
        }
        // With a building held, small travel does not orbit, so a placement click does not turn
        // the view; past 4 pixels it orbits as usual.
        if (!_held.HasValue || _dragMoved)
        {
            _yaw += delta.X * 0.012f;
            // 0.012 radians per pixel: a 100-pixel horizontal drag turns 1.2 radians; pitch stays
            // between MinPitch and 1.45.
            _pitch = Math.Clamp(_pitch + delta.Y * 0.012f, MinPitch, 1.45f);
        }
        _dragFrom = position;
    }

    public void OnPointerUp(Vector2 position)
    {
        // Must run before the click test: a release that finished a hold does not also click.
        bool playing = GmHold.PointerUp();
        bool orbited = _dragging && _dragMoved;
        if (_dragging && _drawingPlots)
        {
            FinishPlot();
        }
        _dragging = false;
        // Forgets the road stroke's last point so the next stroke does not join the old one.
        _roadFrom = null;
        if (!orbited && !playing)
        {
            _w.Click(position);
        }
        // Runs on every release, also when no edit was begun on the press.
        EndEdit();
    }

    /// <summary>Ignored while a submenu is asking.</summary>
    public void OnPointerRightDown(Vector2 position)
    {
        if (AskingNow)
        {
            return;
        }
        // A press is where the pointer is, even when no move came before it.
        if (_layout != null && InViewport(position))
        {
            // Refreshing the cursor first lets the right-click act on the cell under the pointer
            // even with no move before it.
            _cursor = PlanePointUnder(position);
        }
        _w.ClickRight(position);
    }

    /// <summary>
    /// _viewport holds (x, y, width, height); edges count as inside.
    /// </summary>
    private bool InViewport(Vector2 p) =>
        p.X >= _viewport.Item1 && p.X <= _viewport.Item1 + _viewport.Item3 &&
        p.Y >= _viewport.Item2 && p.Y <= _viewport.Item2 + _viewport.Item4;

    /// <summary>
    /// The wall brush: a drag lays (or erases) the cells along the line from the last
    /// point; the first touch of a stroke does the one cell.
    /// </summary>
    private void PaintWall(bool erase)
    {
        // Does nothing while _desk is set.
        if (_desk != null) return;
        if (_layout is not { } layout || _cursor is not (int cx, int cz)) return;
        // Once the stroke has a previous point, the whole line to the cursor is laid or erased so
        // fast drags leave no gaps; the first touch does only the cursor cell.
        if (_wallFrom is { } from)
            (erase ? (Action<List<SettlementLayoutCell>, (int, int), (int, int)>)BiteLine : LayLine)(layout.Walls, from, (cx, cz));
        else
            (erase ? (Action<List<SettlementLayoutCell>, int, int>)Bite : Lay)(layout.Walls, cx, cz);
        // The current cell becomes the start of the next segment.
        _wallFrom = (cx, cz);
    }

    /// <summary>
    /// Puts a gateway on the wall cell nearest the cursor, or takes the nearest one off.
    /// Refused off the wall.
    /// </summary>
    private void MarkWallGate(bool remove)
    {
        if (_desk != null) return;
        if (_layout is not { } layout || _cursor is not (int cx0, int cz0)) return;
        var gates = layout.WallGates;
        if (remove)
        {
            // Removal takes the gateway nearest by Chebyshev distance (the larger of the two axis
            // gaps), but only within 6 cells.
            int nearest = -1, nearestDistance = int.MaxValue;
            for (int i = 0; i < gates.Count; i++)
            {
                int d = Math.Max(Math.Abs(gates[i].X - cx0), Math.Abs(gates[i].Z - cz0));
                if (d < nearestDistance) { (nearest, nearestDistance) = (i, d); }
            }
            if (nearest >= 0 && nearestDistance <= 6) gates.RemoveAt(nearest);
            return;
        }
        if (layout.Walls.Count == 0)
        {
            _notice.Show("DRAW THE WALL FIRST - A GATE NEEDS A WALL TO GO THROUGH", 4f);
            return;
        }
        // The gateway snaps to the wall cell nearest the cursor; on a tie the stable OrderBy keeps
        // the one earliest in the list.
        SettlementLayoutCell on = layout.Walls.OrderBy(c => Math.Max(Math.Abs(c.X - cx0), Math.Abs(c.Z - cz0))).First();
        // A click more than 9 cells from every wall cell is refused with a notice.
        if (Math.Max(Math.Abs(on.X - cx0), Math.Abs(on.Z - cz0)) > 9)
        {
            _notice.Show("A GATE GOES ON THE WALL - CLICK THE LINE", 4f);
            return;
        }
        // A gateway already on that wall cell is not added twice.
        if (gates.Any(g => g.X == on.X && g.Z == on.Z)) return;
        gates.Add(new SettlementLayoutCell { X = on.X, Z = on.Z });
    }

    /// <summary>The cliff brush gets the same stroke the paths do, so a long ridge is one drag.</summary>
    private void PaintCliff(bool erase)
    {
        if (_desk != null) return;
        if (_layout is not { } layout || _cursor is not (int cx, int cz)) return;
        // Same stroke rule as PaintWall, kept in its own _cliffFrom so wall and cliff strokes do
        // not share a start point.
        if (_cliffFrom is { } from)
            (erase ? (Action<List<SettlementLayoutCell>, (int, int), (int, int)>)BiteLine : LayLine)(layout.Cliffs, from, (cx, cz));
        else
            (erase ? (Action<List<SettlementLayoutCell>, int, int>)Bite : Lay)(layout.Cliffs, cx, cz);
        _cliffFrom = (cx, cz);
    }

    /// <summary>Lays one cell into a list of cells, unless it is there already.</summary>
    private static void Lay(List<SettlementLayoutCell> cells, int x, int z)
    {
        // A linear scan keeps each cell at most once in the list.
        if (!cells.Any(c => c.X == x && c.Z == z)) cells.Add(new SettlementLayoutCell { X = x, Z = z });
    }

    /// <summary>Takes the cell at (x, z) out of a list of cells.</summary>
    private static void Bite(List<SettlementLayoutCell> cells, int x, int z) => cells.RemoveAll(c => c.X == x && c.Z == z);

    /// <summary>Lays every cell on the straight line between two cells, both ends included.</summary>
    private static void LayLine(List<SettlementLayoutCell> cells, (int, int) from, (int, int) to)
    {
        foreach (var (x, z) in Line(from, to)) Lay(cells, x, z);
    }

    /// <summary>Takes every cell on the straight line between two cells out, both ends included.</summary>
    private static void BiteLine(List<SettlementLayoutCell> cells, (int, int) from, (int, int) to)
    {
        foreach (var (x, z) in Line(from, to)) Bite(cells, x, z);
    }

    /// <summary>The cells of a straight line, end to end, each touching the one before it at a side or a corner.</summary>
    private static IEnumerable<(int X, int Z)> Line((int, int) from, (int, int) to)
    {
        var (x, z) = from;
        var (tx, tz) = to;
        // Bresenham's line over all octants: dz is stored negative so one error term handles both
        // axes.
        int dx = Math.Abs(tx - x), dz = -Math.Abs(tz - z);
        int sx = Math.Sign(tx - x), sz = Math.Sign(tz - z);
        // From (0,0) to (3,1): dx = 3, dz = -1, err starts at 2, and the cells come out as (0,0),
        // (1,0), (2,1), (3,1).
        int err = dx + dz;
        while (true)
        {
            yield return (x, z);
            // Equal ends yield exactly one cell.
            if (x == tx && z == tz) yield break;
            int e2 = 2 * err;
            // When both tests pass in one step, x and z both move, giving a diagonal
            // (corner-touching) step.
            if (e2 >= dz) { err += dz; x += sx; }
            if (e2 <= dx) { err += dx; z += sz; }
        }
    }

    /// <summary>Places the balloon station on the cell the cursor is over, or clears the override.</summary>
    private void MarkStation(bool remove)
    {
        if (_layout is not { } layout) return;
        // With _desk set the station can still be moved but not cleared, and the mayor says so.
        if (remove && _desk != null) { MayorSay("THE BALLOON CAN BE MOVED, NOT REMOVED", MayorTone.Info); return; }
        // Clearing returns the layout to the automatic station along the first road.
        if (remove) { layout.BalloonStation = null; return; }
        if (_cursor is not (int cx, int cz)) return;
        layout.BalloonStation = new SettlementLayoutCell { X = cx, Z = cz };
    }

    /// <summary>
    /// Marks a road gate on the cell the cursor is over, or removes the nearest one
    /// within three cells.
    /// </summary>
    private void MarkGate(bool remove)
    {
        if (_desk != null) return;
        if (_layout is not { } layout || _cursor is not (int cx0, int cz0)) return;
        (int, int) cell = (cx0, cz0);
        int i = -1;
        int closest = int.MaxValue;
        for (int g = 0; g < layout.Gates.Count; g++)
        {
            // Squared Euclidean distance, so d <= 9 means within a radius of 3 cells.
            int dx = layout.Gates[g].X - cell.Item1, dz = layout.Gates[g].Z - cell.Item2, d = dx * dx + dz * dz;
            if (d <= 9 && d < closest) { (i, closest) = (g, d); }
        }
        if (remove) { if (i >= 0) layout.Gates.RemoveAt(i); return; }
        // A click within 3 cells of an existing gate, or with 3 gates already placed, adds nothing
        // and shows no notice.
        if (i >= 0 || layout.Gates.Count >= 3) return;
        layout.Gates.Add(new SettlementLayoutCell { X = cell.Item1, Z = cell.Item2 });
    }
}
