/*
 * Draws the POI forge's island settings card and its modal pickers for buildings, interiors, props
 * or chests, dungeon shapes and loot items, plus the loot table rows that open the loot picker.
 * Each picker dims the screen, registers a full-screen hot area that closes it by clearing its own
 * picking flag, frames a panel and lays out a grid or list. The grid's scroll field is clamped
 * again on every draw. Clicking a cell stores the choice in shared state such as `_held`, `_tool`
 * or a held asset id, then clears the flag so the picker stops drawing. Every edit to the
 * blueprint or to a loot entry calls `Snapshot()` before it changes anything.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    /// <summary>
    /// Draws a fixed 236 by 266 card at the viewport's top-left corner, with buttons that change
    /// the POI's island nudges and a readout of the island measurements for the chosen sample.
    /// </summary>
    private void DrawIslandCard(PoiBlueprint poi, float vx, float vy, float vw, float vh)
    {
        // `g` supplies the hull radius, pad radius and across-range printed at the bottom of the
        // card.
        var g = Ghost(poi);
        float x = vx + 8, y = vy + 8, w = 220;
        _w.Frame(x, y, 236, 266, new Vector4(0.05f, 0.06f, 0.08f, 0.9f));
        float row = y + 8;
        _w.Label(x + 8, row, 1, "THE ISLAND - THE WORLD SHAPES IT", Widgets.Accent); row += 14;

        // THE ISLAND AROUND THE PAD.
        var n = poi.IslandNudges;
        // Every button closes over the record `n` read at draw time and replaces `IslandNudges`
        // with a `with` copy, so each click changes one field and keeps the rest.
        _w.Button(x + 8, row, w, 20, "STYLE: " + StyleName(n.Style), () => { Snapshot(); poi.IslandNudges = n with { Style = NextStyle(n.Style) }; }, Widgets.PanelLight); row += 22;
        // Altitude and depth step through their value counts via `Cycle`, with `BandCount` and
        // `DepthNames.Length` as the counts.
        _w.Button(x + 8, row, w, 20, "ALTITUDE: " + BandName(n.Altitude), () => { Snapshot(); poi.IslandNudges = n with { Altitude = (Belnozo.World.Farlands.IslandBand)Cycle((int)n.Altitude, 1, BandCount) }; }, Widgets.PanelLight); row += 22;
        _w.Button(x + 8, row, w, 20, "DEPTH: " + DepthName(n.Depth), () => { Snapshot(); poi.IslandNudges = n with { Depth = (Belnozo.World.Farlands.IslandDepth)Cycle((int)n.Depth, 1, DepthNames.Length) }; }, Widgets.PanelLight); row += 22;
        // Pad is kept between 0 and 10. For example, plus at 10 stays 10 and minus at 0 stays 0.
        Step(x + 8, row, $"PAD +{n.Pad}", () => { Snapshot(); poi.IslandNudges = n with { Pad = Math.Min(10, n.Pad + 1) }; },
                            () => { Snapshot(); poi.IslandNudges = n with { Pad = Math.Max(0, n.Pad - 1) }; });
        _w.Label(x + 96, row + 4, 1, $"EXTRA FLAT GROUND", Widgets.Dim); row += 22;
        _w.Button(x + 8, row, w, 20, n.Facing == PoiIslandFacing.Turned ? "FACING: TURNED BY THE WORLD" : "FACING: AS DRAWN",
                  () => { Snapshot(); poi.IslandNudges = n with { Facing = n.Facing == PoiIslandFacing.Turned ? PoiIslandFacing.AsDrawn : PoiIslandFacing.Turned }; }, Widgets.PanelLight); row += 22;
        // `Satellites` is compared with `false` rather than read as a bool, so any value other
        // than `false` shows rocks. The toggle sets `false` from anything else and `true` from
        // `false`.
        _w.Button(x + 8, row, w, 20, n.Satellites != false ? "ROCKS: DRIFTING BESIDE" : "ROCKS: NONE",
                  () => { Snapshot(); poi.IslandNudges = n with { Satellites = n.Satellites == false }; }, Widgets.PanelLight); row += 22;
        _w.Button(x + 8, row, w, 20, $"LOOSE BLOCKS: {n.Debris.ToString().ToUpperInvariant()}",
                  () => { Snapshot(); poi.IslandNudges = n with { Debris = (PoiIslandDebris)Cycle((int)n.Debris, 1, DebrisNames.Length) }; }, Widgets.PanelLight); row += 24;

        // THREE DRAWINGS OF THE SAME GROUND
        float pw = (w - 8) / 3;
        // With `w` = 220, each button is `pw` ≈ 70.7 wide with 4 between them, so the three fill
        // exactly 212, the inner width.
        for (int sample = 1; sample <= 3; sample++)
        {
            // A copy of the loop variable is taken because the lambda runs after the loop ends.
            // Capturing `sample` itself would see its final value, 4.
            int captured = sample;
            _w.Button(x + 8 + (sample - 1) * (pw + 4), row, pw, 20, $"SAMPLE {sample}",
                      () => _islandGhostSample = captured,
                      _islandGhostSample == sample ? new Vector4(0.16f, 0.30f, 0.44f, 1) : Widgets.PanelLight);
        }
        row += 26;
        _w.Label(x + 8, row, 1, $"HULL R {g.HullR} / PAD R {g.PadR}", Widgets.White);
        _w.Label(x + 8, row + 13, 1, $"ISLAND ~{g.AcrossMin}-{g.AcrossMax} ACROSS", Widgets.White);
        // `IslandProblemNow` is evaluated twice, once for the text and once for the colour. A
        // non-null problem is fitted to the card width and shown in warning colour.
        _w.Label(x + 8, row + 26, 1, GmTools.Fit(IslandProblemNow(poi) is { } bad ? bad : "THE PAD IS DEAD FLAT GROUND",
                                                 1, w), IslandProblemNow(poi) == null ? Widgets.Dim : Widgets.WarnText);
    }

    /// <summary>
    /// Pick a building to carry on the cursor.
    /// </summary>
    private void DrawBuildingPicker(int width, int height)
    {
        // The whole-screen hot area closes the picker when a click lands outside any building
        // cell.
        _w.Dimmer(width, height);
        _w.Hot(0, 0, width, height, () => _pickingBuilding = false);
        float panelW = GmTools.PanelW - 32, panelH = GmTools.PanelH - 32;
        float px = GmTools.PanelX + GmTools.Origin(width) + 16;
        float py = GmTools.PanelY + 16;
        _w.Frame(px, py, panelW, panelH);
        _w.LabelCentred(px + panelW * 0.5f, py + 10, 3, "CHOOSE A BUILDING", Widgets.White);
        // Lists every library structure except "well", matched case-insensitively, sorted
        // ordinally so the order is stable between frames.
        var names = StructureLibrary.All.Keys
            .Where(n => !string.Equals(n, "well", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        // Cells sit on a 120-pixel pitch, with 110 of cell and 10 of gap. A 600-wide panel gives
        // (600 - 24) / 120 = 4.8, so 4 columns.
        int cols = Math.Max(1, (int)((panelW - 24) / 120));
        // Centres the grid. The trailing gap of 10 is added back, so 600 wide with 4 columns
        // starts (600 - 480 + 10) / 2 = 65 in.
        float startX = px + (panelW - cols * 120 + 10) * 0.5f;
        float top = py + 40;
        int rows = Math.Max(1, (int)((py + panelH - 36 - top) / 148));
        // Ceiling division: 9 names in 4 columns need 3 rows.
        int totalRows = (names.Count + cols - 1) / cols;
        // Keeps the scroll between 0 and the last full page. When everything fits, it is 0.
        _buildingScroll = Math.Clamp(_buildingScroll, 0, Math.Max(0, totalRows - rows));
        for (int row = 0; row < rows; row++) for (int c = 0; c < cols; c++)
        {
            // The break only leaves the column loop. Later rows recompute larger indices and break
            // at once.
            int i = (_buildingScroll + row) * cols + c;
            if (i >= names.Count) break;
            string name = names[i];
            var def = StructureLibrary.Find(name);
            float cx = startX + c * 120, cy = top + row * 148;
            // The cell is highlighted when the building currently carried on the cursor has this
            // name.
            bool chosen = _held is { } had && had.Structure == name;
            bool hot = _w.Hovered(cx, cy, 110, 138);
            _w.Ui.Rect(cx, cy, 110, 138, chosen ? Widgets.AccentSelect : hot ? Widgets.AccentWash : Widgets.Panel);
            _w.Ui.RectOutline(cx, cy, 110, 138, 1, chosen || hot ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            StructureThumbnail.Draw(_w, name, cx + 6, cy + 4, 98);
            string shown = name.Replace('_', ' ').ToUpperInvariant();
            // Long names are cut to 16 characters so they fit the 110-wide cell.
            if (shown.Length > 16) shown = shown.Substring(0, 16);
            _w.LabelCentred(cx + 55, cy + 110 + 2, 1, shown, Widgets.White);
            // Names without a library definition show no footprint size.
            if (def != null) _w.LabelCentred(cx + 55, cy + 110 + 14, 1, $"{def.SizeX}X{def.SizeZ}", Widgets.Dim);
            _w.Hot(cx, cy, 110, 138, () =>
            {
                // Picking carries the building with 0 as its second value, drops any active tool
                // and closes the picker.
                _held = (name, 0);
                _tool = PoiTool.None;
                _pickingBuilding = false;
            });
        }
        _w.ScrollTrack(px + panelW - 14, top, rows * 148 - 10, rows, totalRows, _buildingScroll);
        _w.LabelCentred(px + panelW * 0.5f, py + panelH - 24, 1, "CLICK OUTSIDE TO CLOSE - R TURNS THE CARRIED BUILDING", Widgets.Dim);
    }

    /// <summary>
    /// Furnish one of THIS POI'S OWN buildings. It shows THIS POI'S arrangement - and says
    /// so, because the default at the same spot is the village's.
    /// </summary>
    private void DrawInteriorPicker(int width, int height)
    {
        // Assumes a POI is open. The picker lists its placed buildings one per 74-pixel row.
        var poi = _open!;
        _w.Dimmer(width, height);
        _w.Hot(0, 0, width, height, () => _pickingInterior = false);
        float panelW = GmTools.PanelW - 32, panelH = GmTools.PanelH - 32;
        float px = GmTools.PanelX + GmTools.Origin(width) + 16;
        float py = GmTools.PanelY + 16;
        _w.Frame(px, py, panelW, panelH);
        _w.LabelCentred(px + panelW * 0.5f, py + 10, 3, "FURNISH INTERIORS", Widgets.White);
        _w.LabelCentred(px + panelW * 0.5f, py + 38, 1,
                        "AN ARRANGEMENT HERE CHANGES THIS POI ONLY - NEVER THE VILLAGE COPY", Widgets.Dim);
        Icons.Draw(_w.Ui, Icon.Furniture, px + 12, py + 12, 14, Widgets.Dim);
        float top = py + 62;
        int rows = Math.Max(1, (int)((py + panelH - 36 - top) / 74));
        // One row per building, so scroll is clamped against the building count directly.
        _interiorScroll = Math.Clamp(_interiorScroll, 0, Math.Max(0, poi.Buildings.Count - rows));
        // Stops at the visible row count or at the end of the list, whichever comes first.
        for (int i = 0; i < rows && i + _interiorScroll < poi.Buildings.Count; i++)
        {
            var placed = poi.Buildings[i + _interiorScroll];
            float cy = top + i * 74;
            bool hot = _w.Hovered(px + 16, cy, panelW - 32, 66);
            float bandH = 66;
            if (hot) _w.Ui.Rect(px + 16, cy, panelW - 32, bandH, Widgets.AccentWash);
            _w.Ui.Rect(px + 16, cy, 3, bandH, hot ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            _w.Ui.Rect(px + 16, cy + bandH - 1, panelW - 32, 1, Widgets.Fade(Widgets.Border, 0.5f));
            StructureThumbnail.Draw(_w, placed.Structure, px + 22, cy + 4, 58);
            float nx = px + 22 + 74 - 8;
            _w.Label(nx, cy + 10, 1, placed.Structure.Replace('_', ' ').ToUpperInvariant(), Widgets.White);
            _w.Label(nx, cy + 26, 1, $"AT {placed.X}, {placed.Z}", Widgets.Dim);
            if (placed.Furnished)
            {
                // The piece count is pluralised and doors are added only when there are any. For
                // example, 1 piece and no doors reads "1 PIECE", and 3 pieces with 2 doors reads
                // "3 PIECES, 2 DOOR".
                _w.Chip(nx, cy + 42, $"THIS POI'S OWN - {placed.Furniture.Count} PIECE" +
                        (placed.Furniture.Count == 1 ? "" : "S") + (placed.Doors.Count > 0 ? $", {placed.Doors.Count} DOOR" : ""), Widgets.GoodText);
            }
            else _w.Chip(nx, cy + 42, "FOLLOWS THE VILLAGE COPY", Widgets.Dim);
            // Copied so the click handler keeps this row's building.
            var captured = placed;
            _w.Hot(px + 16, cy, panelW - 32, 66, () =>
            {
                // The picker closes before the request is raised. Nothing happens beyond closing
                // if no handler is attached.
                _pickingInterior = false;
                FurnishInteriorRequested?.Invoke(captured);
            });
        }
        _w.ScrollTrack(px + panelW - 14, top, rows * 74, rows, poi.Buildings.Count, _interiorScroll);
        _w.LabelCentred(px + panelW * 0.5f, py + panelH - 24, 1,
                        poi.Buildings.Count == 0 ? "NO BUILDINGS PLACED YET" : "CLICK OUTSIDE TO CLOSE", Widgets.Dim);
    }

    private void DrawAssetPicker(int width, int height)
    {
        // In chest mode the shelf holds only chests, sorted by name, or by id when the name is
        // empty. Otherwise it holds whatever passes the current category filter, in catalogue
        // order.
        var shelf = _pickingChest
            ? _assets.All.Where(a => a.IsChest).OrderBy(a => a.Name.Length > 0 ? a.Name : a.Id, StringComparer.Ordinal).ToList()
            : (from a in _assets.All where MatchesAssetFilter(a) select a).ToList();
        _w.Dimmer(width, height);
        // Clicking outside clears both flags, since this one picker serves both chest and piece
        // picking.
        _w.Hot(0, 0, width, height, () => { _pickingChest = false; _pickingAsset = false; });
        float panelW = GmTools.PanelW - 32, panelH = GmTools.PanelH - 32;
        float px = GmTools.PanelX + GmTools.Origin(width) + 16;
        float py = GmTools.PanelY + 16;
        _w.Frame(px, py, panelW, panelH);
        _w.LabelCentred(px + panelW * 0.5f, py + 10, 3, _pickingChest ? "CHOOSE A LOOT CHEST" : "CHOOSE A PIECE", Widgets.White);
        Icons.Draw(_w.Ui, _pickingChest ? Icon.Bag : Icon.Furniture, px + 12, py + 12, 14, Widgets.Dim);
        float catX = px + 12, catY = py + 34;
        // Category buttons appear only when picking pieces. Each is 24 wider than its label
        // measured at scale 2.
        foreach (var label in _pickingChest ? Array.Empty<string>() : AssetCatalogue.Categories)
        {
            float bw = 24 + BitmapFont.Measure(label, 2);
            if (catX + bw > px + panelW - 12) { catX = px + 12; catY += 26; }
            string captured = label;
            _w.Button(catX, catY, bw, 24, label, () => _assetFilter = captured,
                      _assetFilter == label ? Widgets.AccentSelect : Widgets.PanelLight);
            catX += bw + 6;
        }
        const float cellW = 106, cellH = 122;
        int cols = Math.Max(1, (int)((panelW - 24) / cellW));
        float gridX = px + (panelW - cols * cellW + 10) * 0.5f;
        // The grid starts below the last category line, so wrapping pushes it down. In chest mode
        // it starts at `py` + 66.
        float gridY = catY + 32;
        int rows = Math.Max(1, (int)((py + panelH - 36 - gridY) / cellH));
        int totalRows = (shelf.Count + cols - 1) / cols;
        _assetScroll = Math.Clamp(_assetScroll, 0, Math.Max(0, totalRows - rows));
        for (int row = 0; row < rows; row++) for (int col = 0; col < cols; col++)
        {
            int index = (_assetScroll + row) * cols + col;
            if (index >= shelf.Count) break;
            var asset = shelf[index];
            float cx = gridX + col * cellW, cy = gridY + row * cellH;
            // Compares against the held id for the kind this cell would fill: the chest id in
            // chest mode, the pit asset for ores, otherwise the prop id.
            bool holding = asset.Id == (_pickingChest ? _heldChestId : asset.IsOre ? _heldPitAsset : _heldAssetId);
            bool hot = _w.Hovered(cx, cy, 96, 112);
            _w.Ui.Rect(cx, cy, 96, 112, holding ? Widgets.AccentSelect : hot ? Widgets.AccentWash : Widgets.Panel);
            _w.Ui.RectOutline(cx, cy, 96, 112, 1, holding || hot ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            AssetThumbnail.Draw(_w, asset, cx + 6, cy + 4, 84);
            string name = (asset.Name.Length > 0 ? asset.Name : asset.Id).ToUpperInvariant();
            // Names are cut to 15 characters. The label colour marks chests and ores apart from
            // other pieces.
            if (name.Length > 15) name = name.Substring(0, 15);
            _w.LabelCentred(cx + 48, cy + 96 + 2, 1, name, asset.IsChest ? Widgets.WarnText : asset.IsOre ? Widgets.GoodText : Widgets.Dim);
            _w.Hot(cx, cy, 96, 112, () =>
            {
                // The tool for the kind that was picked comes up and the picker closes.
                if (_pickingChest) _heldChestId = asset.Id;
                else if (asset.IsOre) _heldPitAsset = asset.Id;
                else _heldAssetId = asset.Id;
                // Chest mode selects the chest tool, ores select resources, and everything else
                // selects props.
                _tool = _pickingChest ? PoiTool.Chests : asset.IsOre ? PoiTool.Resources : PoiTool.Props;
                _pickingChest = false;
                _pickingAsset = false;
            });
        }
        _w.ScrollTrack(px + panelW - 14, gridY, rows * cellH - 10, rows, totalRows, _assetScroll);
        _w.LabelCentred(px + panelW * 0.5f, py + panelH - 24, 1, shelf.Count == 0 ? "NOTHING ON THIS SHELF" : "CLICK OUTSIDE TO CLOSE", Widgets.Dim);
    }

    private void DrawShapePicker(int width, int height)
    {
        _w.Dimmer(width, height);
        _w.Hot(0, 0, width, height, () => _pickingShape = false);
        float panelW = GmTools.PanelW - 32, panelH = GmTools.PanelH - 32;
        float px = GmTools.PanelX + GmTools.Origin(width) + 16;
        float py = GmTools.PanelY + 16;
        _w.Frame(px, py, panelW, panelH);
        _w.LabelCentred(px + panelW * 0.5f, py + 10, 3, "CHOOSE A SHAPE", Widgets.White);
        Icons.Draw(_w.Ui, Icon.Material, px + 12, py + 12, 14, Widgets.Dim);
        const float cellW = 106, cellH = 122;
        int cols = Math.Max(1, (int)((panelW - 24) / cellW));
        float gridX = px + (panelW - cols * cellW + 10) * 0.5f;
        float gridY = py + 44;
        int rows = Math.Max(1, (int)((py + panelH - 36 - gridY) / cellH));
        // `DungeonShapes.All` holds shape and label pairs. The grid uses the same 106 by 122 cells
        // as the asset picker.
        int totalRows = (DungeonShapes.All.Length + cols - 1) / cols;
        _shapeScroll = Math.Clamp(_shapeScroll, 0, Math.Max(0, totalRows - rows));
        for (int row = 0; row < rows; row++) for (int col = 0; col < cols; col++)
        {
            int index = (_shapeScroll + row) * cols + col;
            if (index >= DungeonShapes.All.Length) break;
            var (shape, label) = DungeonShapes.All[index];
            float cx = gridX + col * cellW, cy = gridY + row * cellH;
            bool chosen = shape == _shape;
            bool hot = _w.Hovered(cx, cy, 96, 112);
            _w.Ui.Rect(cx, cy, 96, 112, chosen ? Widgets.AccentSelect : hot ? Widgets.AccentWash : Widgets.Panel);
            _w.Ui.RectOutline(cx, cy, 96, 112, 1, chosen || hot ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            // Each portrait is drawn with the current stamp block.
            AssetThumbnail.Draw(_w, DungeonShapes.Portrait(shape, _stampBlock), cx + 6, cy + 4, 84);
            _w.LabelCentred(cx + 48, cy + 96 + 2, 1, label, Widgets.Dim);
            var captured = shape;
            _w.Hot(cx, cy, 96, 112, () =>
            {
                _shape = captured;
                // Choosing a shape drops any carried building so only the shape tool is active.
                _held = null;
                _tool = PoiTool.Shapes;
                _pickingShape = false;
            });
        }
        _w.ScrollTrack(px + panelW - 14, gridY, rows * cellH - 10, rows, totalRows, _shapeScroll);
        _w.LabelCentred(px + panelW * 0.5f, py + panelH - 24, 1, "CLICK OUTSIDE TO CLOSE - THEY STAMP IN COBBLE", Widgets.Dim);
    }

    /// <summary>
    /// `null` reads "AT DOOR", 0 reads "JOINED", and any other value reads as that many "UP".
    /// </summary>
    internal static string LiftLabel(int? lift) => lift switch { null => "AT DOOR", 0 => "JOINED", _ => lift + " UP" };

    /// <summary>
    /// Stepping up treats `null` as -1, so `null` becomes 0, then 1 and so on, capped at 192.
    /// Stepping down from 1 gives 0, and from 0 or `null` gives `null`.
    /// </summary>
    internal static int? StepLift(int? lift, int direction)
        => direction > 0 ? Math.Min(192, (lift ?? -1) + 1) : (lift is > 0 ? lift - 1 : null);

    /// <summary>
    /// Draws the group header and its remove hold only when `shows` is true, but always returns the
    /// next row 28 lower.
    /// </summary>
    private float ChestGroup(float formX, float row, string title, bool shows, string id, Action remove)
    {
        if (shows)
        {
            GmTools.Group(_w, formX, row, 398, GmTools.Fit(title, 1, 300));
            GmTools.MiniHold(_w, id, formX + 398 - 32, row + 4, remove);
        }
        return row + 28;
    }

    /// <summary>One loot line: the item, how likely it is, how many.</summary>
    private void LootRow(float formX, float row, List<LootEntry> table, LootEntry entry, Vector4 edge)
    {
        // The remove hold is drawn at the row's right end, `mini` = 32 in from the 398-wide row.
        const float rowW = 398, mini = 32;
        var (standing, valueX) = GmTools.RowStart(_w, formX, row, rowW, LootLabel(entry.ItemId));
        var ink = GmTools.ValueInk(false, true);
        var keep = GmTools.BoxEdge(standing, false, true);
        // THE NAME OPENS THE SEARCH
        GmTools.LabelPick(_w, formX, row, () => ChooseLoot(entry));
        float x = valueX;
        // Chance moves in steps of 5 within 5 to 100. For example, 7 minus 5 gives 5, and 98 plus
        // 5 gives 100.
        x += GmTools.MiniStepper(_w, x, row + 4, mini, $"{entry.Chance:0}%", () => { Snapshot(); entry.Chance = MathF.Max(5, entry.Chance - 5); }, () => { Snapshot(); entry.Chance = MathF.Min(100, entry.Chance + 5); }, keep, ink) + 6;
        // Minus lowers the minimum to no less than 1, then lowers the maximum to no less than the
        // new minimum. So 3-5 becomes 2-4, and 1-5 becomes 1-4. Plus raises only the maximum, up
        // to 20.
        x += GmTools.MiniStepper(_w, x, row + 4, 34, entry.CountMin == entry.CountMax ? $"X{entry.CountMin}" : $"{entry.CountMin}-{entry.CountMax}",
                                 () => { Snapshot(); entry.CountMin = Math.Max(1, entry.CountMin - 1); entry.CountMax = Math.Max(entry.CountMin, entry.CountMax - 1); },
                                 () => { Snapshot(); entry.CountMax = Math.Min(20, entry.CountMax + 1); }, keep, ink) + 6;
        // The hold's id comes from the entry's hash code. Holding it removes that entry from its
        // table.
        GmTools.MiniHold(_w, $"poi_loot_{entry.GetHashCode()}", formX + rowW - 32, row + 4, () => { Snapshot(); table.Remove(entry); });
    }

    /// <summary>The rarity a roll lands on for this line.</summary>
    private void RarityRow(float formX, float row, LootEntry entry)
    {
        // A line is flagged when it has a rarity that `LootGenerator.CanPay` rejects for the
        // line's kind. A line without a rarity is never flagged.
        bool unpriced = entry.Rarity is { } r && !LootGenerator.CanPay(_items, LootTable.KindOf(entry), r);
        // Flagged lines show "NONE" and no rarity colour. Unflagged lines use the rarity's colour,
        // or dim when the rarity is null.
        GmTools.Choice(_w, formX, row, 398, "  RARITY", LootTable.RarityName(entry.Rarity),
                       () => { Snapshot(); entry.Rarity = LootTable.StepRarity(entry.Rarity, -1); },
                       () => { Snapshot(); entry.Rarity = LootTable.StepRarity(entry.Rarity, 1); },
                       unpriced ? "NONE" : "", false, unpriced, true,
                       unpriced ? null : entry.Rarity is { } rv ? Items.Rarities.Colour(rv) : Widgets.Dim);
    }

    /// <summary>The window for choosing WHAT a line pays. THE PLAYER SEARCHES.</summary>
    internal void ChooseLoot(LootEntry entry)
    {
        // Setting `_pickingLoot` is what makes the loot picker draw. The search is reset so it
        // opens empty.
        _pickingLoot = entry;
        _lootSearch.Reset();
    }

    private void DrawLootPicker(int width, int height, LootEntry entry)
    {
        _w.Dimmer(width, height);
        _w.Hot(0, 0, width, height, () => _pickingLoot = null);
        // The panel is at most 480 wide and centred within the standard panel area.
        float panelW = MathF.Min(480, GmTools.PanelW - 32), panelH = GmTools.PanelH - 32;
        float px = GmTools.PanelX + GmTools.Origin(width) + (GmTools.PanelW - panelW) * 0.5f, py = GmTools.PanelY + 16;
        _w.Frame(px, py, panelW, panelH);
        // Covers the panel with a hot area that does nothing, registered after the full-screen
        // close area.
        _w.Hot(px, py, panelW, panelH, () => { });
        _w.LabelCentred(px + panelW * 0.5f, py + 10, 3, "WHAT THIS LINE PAYS", Widgets.White);
        _lootSearch.Draw(px + 12, py + 40, panelW - 24, panelH - 52, LootChoices(), picked =>
        {
            Snapshot();
            // The chosen id replaces the line's item, and the change is snapshotted first.
            entry.ItemId = picked;
            // A NEW ITEM KEEPS ITS RARITY ONLY WHERE THAT RARITY MEANS ANYTHING
            if (!LootTable.TakesRarity(entry)) entry.Rarity = null;
            _pickingLoot = null;
        }, id => string.Equals(id, entry.ItemId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The wildcard lines, then every item, by name.
    /// </summary>
    internal List<(string Id, string Label)> LootChoices()
    {
        // Wildcard entries come first, in roster order, labelled by `LootLabel`. Roster entries
        // with no wildcard meaning are skipped.
        var choices = new List<(string, string)>();
        foreach (var each in LootRoster())
        {
            if (LootTable.Wildcard(each) != null) choices.Add((each, LootLabel(each)));
        }
        // Items with an empty id are left out. The rest are sorted by name, ignoring case, and an
        // empty name falls back to the id as the label.
        choices.AddRange(_items.All.Where(i => !string.IsNullOrEmpty(i.Id)).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                                .Select(i => (i.Id, i.Name.Length > 0 ? i.Name : i.Id)));
        return choices;
    }

    /// <summary>
    /// Exposes the search widget and the entry being picked, if any, as a pair.
    /// </summary>
    internal (ItemSearchPicker, LootEntry?) LootPickerForChecks => (_lootSearch, _pickingLoot);

    internal void DrawLootPickerForChecks(int width, int height)
    {
        // Sets up the panel layout from the screen size first, then draws the loot picker only
        // while an entry is being picked.
        GmTools.Layout(width, height);
        if (_pickingLoot is { } entry) DrawLootPicker(width, height, entry);
    }

}
