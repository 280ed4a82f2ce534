/*
 * BUILDS THE POI FORGE'S TOOL PANEL AND ITS CAMERA VIEW OF THE OPEN BLUEPRINT, ONE IMMEDIATE-MODE
 * FRAME AT A TIME. THE PANEL WALKS A Y CURSOR DOWN FROM THE TOP FOR PLACE AND PAINT TOOLS, AND
 * ANCHORS A SECOND BLOCK (PURPOSE, ICON, TIER, SHARE, START, SAVE, CLONE, DELETE) TO THE PANEL'S
 * BOTTOM. BUTTON CALLBACKS ONLY SET SHARED FIELDS SUCH AS _TOOL, THE PICKER FLAGS AND THE STAMP
 * DIALS, WHICH THE VIEW AND PLACEMENT CODE READ LATER. THE VIEW RECOMPUTES ITS SCALE AND ORIGIN
 * EACH FRAME, AND CAN RUN A ONE-SHOT FIT THAT ZOOMS OUT TO SHOW A TALL STACKED PLACE.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;
using Belnozo.World.Features;
namespace Belnozo.Core;

public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    private void DrawTools(float x, float y, float w, float h)
    {
        // THE PANEL IS ONLY DRAWN WITH A BLUEPRINT OPEN; THE NULL-FORGIVING READ ASSUMES IT.
        var poi = _open!;
        _w.Frame(x, y, w, h, null);
        var innerW = w - 20f;
        var cy = y + 10f;
        _w.Label(x + 10f, cy, 1, "PLACE", Widgets.Dim);
        cy += 16f;

        // BUILDING LIGHTS UP WHILE SOMETHING IS HELD, NOT BY _TOOL; THE OTHER PLACE BUTTONS LIGHT
        // UP WHEN THEIR TOOL IS THE CURRENT ONE.
        _w.Button(x + 10f, cy, innerW, 24f, "BUILDING", () => { _pickingBuilding = true; _buildingScroll = 0; },
            _held != null ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        // ASSET AND CHEST OPEN THE SAME PICKER; ONLY _PICKINGCHEST TELLS THEM APART.
        _w.Button(x + 10f, cy, innerW, 24f, "ASSET", () => { _pickingAsset = true; _pickingChest = false; _assetScroll = 0; },
            _tool == PoiForgeScreen.PoiTool.Props ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        _w.Button(x + 10f, cy, innerW, 24f, "CHEST", () => { _pickingAsset = true; _pickingChest = true; _assetScroll = 0; },
            _tool == PoiForgeScreen.PoiTool.Chests ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        _w.Button(x + 10f, cy, innerW, 24f, "SPAWNER", () => { DropHeld(); _tool = PoiForgeScreen.PoiTool.Spawners; },
            _tool == PoiForgeScreen.PoiTool.Spawners ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        _w.Button(x + 10f, cy, innerW, 24f, "FOE SPAWNER", () => { DropHeld(); _tool = PoiForgeScreen.PoiTool.FoeSpawners; },
            _tool == PoiForgeScreen.PoiTool.FoeSpawners ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        _w.Button(x + 10f, cy, innerW, 24f, poi.Bosses.Count > 0 ? "BOSS - MOVE HIS MARK" : "BOSS", () => { DropHeld(); _tool = PoiForgeScreen.PoiTool.Boss; },
            _tool == PoiForgeScreen.PoiTool.Boss ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        // FIRST THROWS UNLESS _SHAPE IS ONE OF DUNGEONSHAPES.ALL, SO _SHAPE MUST ALWAYS HOLD A
        // LISTED SHAPE.
        _w.Button(x + 10f, cy, innerW, 24f, $"SHAPES: {DungeonShapes.All.First(s => s.Shape == _shape).Label}",
            () => { _pickingShape = true; _shapeScroll = 0; }, _tool == PoiForgeScreen.PoiTool.Shapes ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 24f;
        // ON AN ISLAND THE BUTTON IS DISABLED AND A TIP OVER THE SAME RECTANGLE GIVES THE REASON;
        // CLIFF LINE AND ROAD LINK FOLLOW THE SAME PATTERN.
        _w.Button(x + 10f, cy, innerW, 24f, "DUNGEON DOOR", () => { DropHeld(); _tool = PoiForgeScreen.PoiTool.Doors; },
            _tool == PoiForgeScreen.PoiTool.Doors ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight,
            enabled: !poi.IsIsland);
        if (poi.IsIsland) _w.Tip(x + 10f, cy, innerW, 24f, new Widgets.TipText("DUNGEON DOOR", "", "", "NO DUNGEON HANGS UNDER AN ISLAND YET", 1), true);
        cy += 4f + 24f;
        // THE LABEL COUNTS FURNISHED BUILDINGS, BUT THE BUTTON IS ENABLED BY ANY BUILDING AT ALL.
        int furnished = poi.Buildings.Count(b => b.Furnished);
        _w.Button(x + 10f, cy, innerW, 24f, furnished > 0 ? $"FURNISH INTERIORS ({furnished})" : "FURNISH INTERIORS",
            () =>
            {
                DropHeld();
                _pickingInterior = true;
                _interiorScroll = 0;
            },
            Widgets.PanelLight, enabled: poi.Buildings.Count > 0);
        cy += 34f;

        _w.Label(x + 10f, cy, 1, "PAINT", Widgets.Dim);
        cy += 16f;
        // EACH PAINT BUTTON TOGGLES: PRESSING THE ACTIVE TOOL AGAIN RETURNS TO NONE, AND ANY HELD
        // PIECE IS DROPPED FIRST.
        _w.Button(x + 10f, cy, innerW, 22f, "ROADS", () => { _held = null; _tool = _tool == PoiForgeScreen.PoiTool.Roads ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.Roads; },
            _tool == PoiForgeScreen.PoiTool.Roads ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 22f;
        if (_tool == PoiForgeScreen.PoiTool.Roads)
        {
            // THE BRUSH STEPS BY ONE AND STAYS IN 2..8; THIS ROW ONLY TAKES SPACE WHILE ROADS IS
            // ACTIVE.
            Step(x + 10f, cy, $"BRUSH {_brush}",
                () => _brush = Math.Max(2, _brush - 1),
                () => _brush = Math.Min(8, _brush + 1));
            cy += 22f;
        }
        _w.Button(x + 10f, cy, innerW, 22f, "TREES", () => { _held = null; _tool = _tool == PoiForgeScreen.PoiTool.Trees ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.Trees; },
            _tool == PoiForgeScreen.PoiTool.Trees ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 22f;
        _w.Button(x + 10f, cy, innerW, 22f, poi.Plots.Count > 0 ? $"FARM PLOT ({poi.Plots.Count})" : "FARM PLOT",
            () => { _held = null; _tool = _tool == PoiForgeScreen.PoiTool.Plots ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.Plots; },
            _tool == PoiForgeScreen.PoiTool.Plots ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 22f;
        _w.Button(x + 10f, cy, innerW, 22f, "CLIFF LINE", () => { _held = null; _tool = _tool == PoiForgeScreen.PoiTool.Cliffs ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.Cliffs; },
            _tool == PoiForgeScreen.PoiTool.Cliffs ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight,
            enabled: !poi.IsIsland);
        if (poi.IsIsland) _w.Tip(x + 10f, cy, innerW, 22f, new Widgets.TipText("CLIFF LINE", "", "", "THE ISLAND IS THE GROUND - THE WORLD SHAPES IT", 1), true);
        cy += 4f + 22f;
        _w.Button(x + 10f, cy, innerW, 22f, "ROAD LINK", () => { _held = null; _tool = _tool == PoiForgeScreen.PoiTool.Gates ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.Gates; },
            _tool == PoiForgeScreen.PoiTool.Gates ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight,
            enabled: !poi.IsIsland);
        if (poi.IsIsland) _w.Tip(x + 10f, cy, innerW, 22f, new Widgets.TipText("ROAD LINK", "", "", "AN ISLAND HAS NO ROAD TO JOIN", 1), true);
        cy += 4f + 22f;

        // BOTH WALL TOOLS CLEAR _WALLFROM, SO A WALL STARTED UNDER ONE TOOL IS NOT CARRIED INTO
        // THE OTHER.
        _w.Button(x + 10f, cy, innerW, 22f, poi.Walls.Count > 0 ? $"CASTLE WALL ({poi.Walls.Count})" : "CASTLE WALL",
            () => { _held = null; _wallFrom = null; _tool = _tool == PoiForgeScreen.PoiTool.Walls ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.Walls; },
            _tool == PoiForgeScreen.PoiTool.Walls ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        cy += 4f + 22f;
        // WITH WALLS BUT NO GATE THE BUTTON TURNS THE WARN COLOUR; WITHOUT WALLS IT IS DISABLED.
        _w.Button(x + 10f, cy, innerW, 22f, poi.WallGates.Count > 0 ? $"WALL GATE ({poi.WallGates.Count})" : "WALL GATE",
            () => { _held = null; _wallFrom = null; _tool = _tool == PoiForgeScreen.PoiTool.WallGates ? PoiForgeScreen.PoiTool.None : PoiForgeScreen.PoiTool.WallGates; },
            _tool == PoiForgeScreen.PoiTool.WallGates ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : poi.Walls.Count > 0 && poi.WallGates.Count == 0 ? Widgets.Warn : Widgets.PanelLight,
            enabled: poi.Walls.Count > 0);
        cy += 4f + 22f;
        if (poi.Walls.Count > 0)
        {
            // THE RUIN TOGGLE ONLY EXISTS ONCE A WALL DOES, AND ADDS ITS ROW TO THE CURSOR ONLY
            // THEN.
            _w.Button(x + 10f, cy, innerW, 22f, poi.WallsRuined ? "THE WALL: A RUIN" : "THE WALL: STANDING",
                () => { Snapshot(); poi.WallsRuined = !poi.WallsRuined; },
                poi.WallsRuined ? PoiPieces.RuinFill : Widgets.PanelLight);
            cy += 4f + 22f;
        }
        cy += 4f;

        if (_tool == PoiForgeScreen.PoiTool.Shapes)
        {
            // ONLY THE DIALS THE CHOSEN SHAPE USES ARE SHOWN. RANGES: WIDE 1..24, TALL 1..20, DEEP
            // 1..24.
            var used = DungeonShapes.Dials(_shape);
            // (_STAMPDIR + 1) & 3 CYCLES 0,1,2,3 AND WRAPS 3 BACK TO 0, E.G. NORTH (3) TURNS TO
            // EAST (0).
            _w.Button(x + 10f, cy, innerW, 20f, $"FACING {DirName(_stampDir)} (R)", () => _stampDir = (_stampDir + 1) & 3, Widgets.PanelLight);
            cy += 4f + 20f;
            if (used.Width) { Step(x + 10f, cy, $"WIDE {_stampW}", () => _stampW = Math.Max(1, _stampW - 1), () => _stampW = Math.Min(24, _stampW + 1)); cy += 4f + 16f; }
            if (used.Height) { Step(x + 10f, cy, $"TALL {_stampH}", () => _stampH = Math.Max(1, _stampH - 1), () => _stampH = Math.Min(20, _stampH + 1)); cy += 4f + 16f; }
            if (used.Depth) { Step(x + 10f, cy, $"DEEP {_stampD}", () => _stampD = Math.Max(1, _stampD - 1), () => _stampD = Math.Min(24, _stampD + 1)); cy += 4f + 16f; }
        }

        // THIS BLOCK IS PLACED FROM THE BOTTOM: ITS STEPS ADD 26+26+24+24+30+30+32 = 192, AND THE
        // LAST 24-HIGH ROW ENDS 216 BELOW THIS START, 12 ABOVE THE FRAME'S BOTTOM. THE HABITAT
        // LABELS SIT 28 AND 15 ABOVE IT.
        float tierRow = y + h - 228f;
        if (poi.IsSky)
        {
            _w.Label(x + 10f, tierRow - 28f, 1, GmTools.Fit("HABITAT: SKY - RING 5 HOST PLATES", 1, innerW), Widgets.Accent);
            // A PROBLEM REPORTED BY SKYPROBLEM REPLACES THE DEFAULT LINE AND SWITCHES IT TO THE
            // WARNING COLOUR.
            _w.Label(x + 10f, tierRow - 15f, 1,
                GmTools.Fit(poi.SkyProblem() ?? "QUARTER SCALE - ONE LEVEL PLATE", 1, innerW),
                poi.SkyProblem() == null ? Widgets.Dim : Widgets.WarnText);
        }
        if (poi.IsIsland)
        {
            _w.Label(x + 10f, tierRow - 28f, 1, GmTools.Fit("HABITAT: ISLAND - RING 5", 1, innerW), Widgets.Accent);
            _w.Label(x + 10f, tierRow - 15f, 1,
                GmTools.Fit(IslandProblemNow(poi) ?? (poi.IsMicro ? "AN ISLET - THE WORLD SHAPES IT" : "THE WORLD SHAPES THE ISLAND"), 1, innerW),
                IslandProblemNow(poi) == null ? Widgets.Dim : Widgets.WarnText);
        }
        // PURPOSE CYCLES LOOTING, RESOURCES, BOTH; BOTH OR ANY OTHER VALUE GOES BACK TO LOOTING.
        // EVERY EDIT IN THIS BLOCK CALLS SNAPSHOT BEFORE CHANGING THE BLUEPRINT.
        _w.Button(x + 10f, tierRow, innerW, 22f, $"FOR: {PurposeName(poi.Purpose)}",
            () => { Snapshot(); poi.Purpose = poi.Purpose switch { PoiPurpose.Looting => PoiPurpose.Resources, PoiPurpose.Resources => PoiPurpose.Both, _ => PoiPurpose.Looting }; },
            Widgets.PanelLight);
        tierRow += 26f;
        // THE NEXT ENUM VALUE WRAPS MODULO THE COUNT; AN ICON NOT IN THE LIST GIVES INDEX -1, SO
        // IT MOVES TO THE FIRST.
        _w.Button(x + 10f, tierRow, innerW, 22f, $"ICON: {poi.Icon.ToString().ToUpperInvariant()}",
            () => { Snapshot(); var icons = Enum.GetValues<PoiIcon>(); poi.Icon = icons[(Array.IndexOf(icons, poi.Icon) + 1) % icons.Length]; },
            Widgets.PanelLight);
        tierRow += 26f;
        // TIER STAYS IN 1..5.
        Step(x + 10f, tierRow, $"TIER {poi.Tier}", () => { Snapshot(); poi.Tier = Math.Max(1, poi.Tier - 1); }, () => { Snapshot(); poi.Tier = Math.Min(5, poi.Tier + 1); });
        tierRow += 24f;
        if (poi.Story)
        {
            _w.Label(x + 12f, tierRow + 6f, 1, "STORY PLACE - NO SHARE OF THE WILDS", Widgets.GoodText);
        }
        else
        {
            float percentageDown = x + 10f;
            float y0 = tierRow;
            // CHANCE MOVES IN STEPS OF 5 AND STAYS IN 0..100; THE LABEL READS BRIDGES OR SHARE BY
            // THE BRIDGES FLAG.
            Step(percentageDown, y0, $"{(poi.Bridges ? "BRIDGES" : "SHARE")} {poi.Chance}%", () => { Snapshot(); poi.Chance = Math.Max(0, poi.Chance - 5); }, () => { Snapshot(); poi.Chance = Math.Min(100, poi.Chance + 5); });
            // SKY AND ISLAND PLACES SHOW THEIR PLACEMENT AS A DISABLED BUTTON WITH A NO-OP ACTION;
            // ONLY A GROUND PLACE CAN TOGGLE BRIDGES.
            if (poi.IsSky)
                _w.Button(x + 96f, tierRow - 2f, innerW - 86f, 20f, "ON HOST PLATES", () => { }, new Vector4(0.16f, 0.30f, 0.44f, 1f), false);
            else if (poi.IsIsland)
                _w.Button(x + 96f, tierRow - 2f, innerW - 86f, 20f, "ON ISLANDS", () => { }, new Vector4(0.16f, 0.30f, 0.44f, 1f), false);
            else
                _w.Button(x + 96f, tierRow - 2f, innerW - 86f, 20f, poi.Bridges ? "BY RIVER BRIDGES" : "IN THE WILDS", () => { Snapshot(); poi.Bridges = !poi.Bridges; }, poi.Bridges ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        }
        tierRow += 24f;
        _w.Button(x + 10f, tierRow, innerW, 26f, "START INSTANCE", () =>
        {
            // THE INSTANCE ONLY STARTS AFTER A SUCCESSFUL SAVE, AND THE ID IS READ AFTER THAT
            // SAVE; WHILE IT IS NULL NO EVENT IS RAISED.
            if (!SaveCurrent()) return;
            string? id = _editingId;
            if (id != null) StartInstanceRequested?.Invoke(id);
        },
            new Vector4(0.55f, 0.35f, 0.15f, 1f));
        tierRow += 30f;
        _w.Button(x + 10f, tierRow, innerW, 28f, "SAVE POI", () => SaveCurrent(), Widgets.Good);
        tierRow += 30f;
        _w.Button(x + 10f, tierRow, innerW, 28f, "CLONE POI", () =>
        {
            // NO OBJECT IS DUPLICATED HERE: THE OPEN BLUEPRINT ITSELF LOSES ITS ID AND EDITING ID,
            // TAKES A COPIED NAME AND STOPS BEING A STORY PLACE, AND _SAVEDPRINT IS RESET.
            var clone = _open;
            if (clone == null) return;
            _editingId = null;                     // THE COPY IS A NEW BLUEPRINT WHEN SAVED
            clone.Id = "";
            clone.Name = AssetForgeScreen.Copied(clone.Name);
            _savedPrint = "";
            clone.Story = false;                   // A COPY IS A WORLD POI
        }, Widgets.PanelLight);
        tierRow += 32f;

        // DELETING TAKES TWO CLICKS: DELETE ARMS _CONFIRMINGDELETE, SURE? DELETES. A STORY PLACE
        // CANNOT BE DELETED, AND AN UNSAVED BLUEPRINT WITH NO ID IS ONLY CLOSED.
        if (poi.Story)
            _w.Button(x + 10f, tierRow, (innerW - 6f) * 0.5f, 24f, "STORY - KEPT", () => { }, enabled: false);
        else if (!_confirmingDelete)
            _w.Button(x + 10f, tierRow, (innerW - 6f) * 0.5f, 24f, "DELETE", () => _confirmingDelete = true, Widgets.Danger);
        else
            _w.Button(x + 10f, tierRow, (innerW - 6f) * 0.5f, 24f, "SURE?", () => { if (_editingId is { } id) _pois.Delete(id); ReturnToList(); }, Widgets.Danger);
        // EACH HALF IS (INNERW - 6) / 2 WIDE, SO BACK STARTS 6 PAST THE END OF THE LEFT BUTTON.
        _w.Button(x + 10f + (innerW + 6f) * 0.5f, tierRow, (innerW - 6f) * 0.5f, 24f, "BACK", ReturnToList, Widgets.PanelLight);
    }

    /// <summary>
    /// ANY VALUE OTHER THAN LOOTING OR RESOURCES IS NAMED AS BOTH.
    /// </summary>
    private static string PurposeName(PoiPurpose purpose) => purpose switch
    {
        PoiPurpose.Looting => "LOOTING",
        PoiPurpose.Resources => "RESOURCES",
        _ => "LOOTING AND RESOURCES",
    };

    /// <summary>
    /// ANY DIRECTION OUTSIDE 0..2 IS NAMED NORTH.
    /// </summary>
    private static string DirName(int dir) => dir switch { 0 => "EAST", 1 => "SOUTH", 2 => "WEST", _ => "NORTH" };

    // ---------------- THE VIEW: A REAL CAMERA OVER THE WORLD -------------------

    private void DrawViewport(float x, float y, float w, float h)
    {
        // THE VIEWPORT RECTANGLE IS STORED EACH FRAME BEFORE DRAWING, AND THE FIT RUNS BEFORE THE
        // SCALE IS COMPUTED SO A NEW ZOOM IS USED THIS SAME FRAME.
        var poi = _open!;
        _w.Frame(x, y, w, h, new Vector4(0.04f, 0.05f, 0.07f, 1f));
        _viewport = (x, y, w, h);
        if (_fitPending) FitStackedPlace(poi, w, h);
        // PIXELS PER WORLD UNIT: A 800X600 VIEW WITH REACH 160 AND ZOOM 1 GIVES 600 / 320 * 2.2 =
        // 4.125. THE ORIGIN SITS 55% DOWN, LEAVING MORE ROOM ABOVE FOR HEIGHT.
        _viewScale = System.MathF.Min(w, h) / (2f * (_open?.EditorReach ?? 160)) * _zoom * 2.2f;
        _viewOrigin = new Vector2(x + w * 0.5f, y + h * 0.55f);
        DrawGround();
        if (poi.IsIsland) DrawGhostIsland(poi);
        // THE CLICK REGION COVERS THE WHOLE VIEW AND HANDS CLICKS TO PLACEHELD.
        _w.Hot(x, y, w, h, PlaceHeld);
        // FACETS ARE REBUILT FROM THE BLUEPRINT EVERY FRAME; CLEARING FIRST KEEPS LAST FRAME'S
        // FACETS FROM PILING UP.
        _facets.Clear();
        BuildFacets(poi);
        EmitFacets();
        if (poi.IsIsland) DrawIslandCard(poi, x, y, w, h);

        if (poi.IsIsland) _w.Label(x + 8f, y + h - 30f, 1, "THE WORLD SHAPES ITS OWN ISLAND - THIS IS ONE OF ITS SHAPES", Widgets.Accent);
        _w.Label(x + 8f, y + h - 16f, 1, "DRAG ORBITS - WHEEL ZOOMS - EVERYTHING STANDS AS THE WORLD WILL BUILD IT", Widgets.Dim);
    }

    private void FitStackedPlace(PoiBlueprint poi, float w, float h)
    {
        // THE FLAG IS CLEARED BEFORE ANY EARLY RETURN, SO THE FIT IS TRIED ONCE PER REQUEST.
        _fitPending = false;
        // A PLAYER WHO HAS ZOOMED THIS PLACE IS NOT DISTURBED
        if (MathF.Abs(_zoom - 1) > 0.0001f) return;
        // ONLY LIFTED BUILDINGS WHOSE STRUCTURE IS FOUND COUNT; WITH NONE, SIT STAYS 0, THE
        // FUNCTION RETURNS AT THE HEIGHT CHECK AND THE SENTINEL BOUNDS ARE NEVER USED.
        float sit = 0, minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var b in poi.Buildings)
        {
            if (b.Lift is not { } floor || Belnozo.World.Features.StructureLibrary.Find(b.Structure) is not { } structure)
                continue;
            // SIT IS THE HIGHEST TOP, E.G. A FLOOR AT 60 UNDER A 12-TALL STRUCTURE GIVES 72.
            sit = MathF.Max(sit, floor + structure.SizeY);
            var (width, depth) = PoiPieces.WorldFootprint(structure, b.Rotation);
            minX = MathF.Min(minX, b.X - width / 2);
            maxX = MathF.Max(maxX, b.X - width / 2 + width);
            minZ = MathF.Min(minZ, b.Z - depth / 2);
            maxZ = MathF.Max(maxZ, b.Z - depth / 2 + depth);
        }
        // A PLACE NO TALLER THAN 64 KEEPS THE DEFAULT ZOOM.
        if (sit <= 64f) return;
        float cx = (minX + maxX) * 0.5f, cz = (minZ + maxZ) * 0.5f;
        // THE FOOTPRINT IS SHRUNK TO 80% ABOUT ITS CENTRE (HALF-EXTENT 0.4 OF THE SPAN), SO THE
        // FIT AIMS AT THE CORE, NOT THE OUTERMOST EDGES.
        float halfX = (maxX - minX) * 0.4f, halfZ = (maxZ - minZ) * 0.4f;
        minX = cx - halfX; maxX = cx + halfX; minZ = cz - halfZ; maxZ = cz + halfZ;
        // AT THE CURRENT ZOOM, HOW FAR FROM THE ORIGIN DO THESE CORNERS SIT ON SCREEN
        float top = 0, bottom = 0, side = 0;
        foreach (float y in new[] { 0f, sit })
            foreach (float cxn in new[] { minX, maxX })
                foreach (float czn in new[] { minZ, maxZ })
                {
                    var v = ToView(new Vector3(cxn, y, czn));
                    top = MathF.Max(top, v.Y);
                    bottom = MathF.Max(bottom, -v.Y);
                    side = MathF.Max(side, MathF.Abs(v.X));
                }
        // BASELINE IS THE VIEW SCALE AT ZOOM 1, MATCHING THE FORMULA IN DRAWVIEWPORT.
        float baseline = MathF.Min(w, h) / (2f * (_open?.EditorReach ?? 160)) * 2.2f;
        // EACH TERM IS ROOM DIVIDED BY EXTENT: ABOVE THE ORIGIN 55% OF H, BELOW 45%, SIDEWAYS HALF
        // OF W, EACH LESS A 28 MARGIN. WITH H = 600 THE ROOM ABOVE IS 302; A TOP OF 604 PIXELS
        // GIVES 0.5. MAX(1, ...) STOPS A DIVIDE BY ZERO.
        float toFit = MathF.Min(MathF.Min((h * 0.55f - 28f) / MathF.Max(1f, top * baseline), (h * 0.45f - 28f) / MathF.Max(1f, bottom * baseline)), (w * 0.5f - 28f) / MathF.Max(1f, side * baseline));
        // THE UPPER BOUND OF 1 MEANS THIS FIT NEVER ZOOMS IN PAST THE DEFAULT.
        _zoom = Math.Clamp(toFit, MinPitch, 1f);
    }

    internal void SetViewForPicture(float yaw, float pitch, float zoom)
    {
        // PITCH IS CLAMPED BUT ZOOM IS TAKEN AS GIVEN, AND THE PENDING FIT IS CANCELLED SO IT
        // CANNOT OVERWRITE THIS ZOOM ON THE NEXT DRAW.
        _yaw = yaw; _pitch = Math.Clamp(pitch, MinPitch, 1.5f); _zoom = zoom; _fitPending = false;
    }

    private void DrawGround()
    {
        int reach = _open?.EditorReach ?? 160;
        var line = new Vector4(0.42f, 0.50f, 0.60f, 0.20f);
        var axis = new Vector4(0.55f, 0.70f, 0.90f, 0.38f);
        // GRID LINES RUN EVERY 16 UNITS ACROSS -REACH..REACH; REACH 160 GIVES 21 LINES EACH WAY.
        // THE BRIGHTER AXIS LINE NEEDS SOME I TO HIT 0, WHICH HAPPENS ONLY WHEN REACH IS A
        // MULTIPLE OF 16.
        for (int i = -reach; i <= reach; i += 16)
        {
            var col = i == 0 ? axis : line;
            _w.Ui.Line(Project(ToView(new Vector3(i, 0, -reach))), Project(ToView(new Vector3(i, 0, reach))), 1f, col);
            _w.Ui.Line(Project(ToView(new Vector3(-reach, 0, i))), Project(ToView(new Vector3(reach, 0, i))), 1f, col);
        }
    }
}
