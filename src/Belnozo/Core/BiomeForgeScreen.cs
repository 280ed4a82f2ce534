/*
 * A two-part editor tab for the world's layout. The biome part lists biome blueprints, opens one,
 * and edits its enabled flag, rings, mob and POI lists, POI dials and weather, beside a voxel
 * slice cut from a real patch of generated terrain. The radius part edits the ring book: each
 * ring's size, tier, mob scales, ores and permission lists. Draw picks a part each frame, and
 * widget hot regions run callbacks that change the data directly. Biome edits call Touch and are
 * written by Save, which re-adopts them into BiomeRules and WeatherRules. Ring edits do not go
 * through Touch and are written only by the radius part's own save button.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using static Belnozo.Core.GmTools;
using Silk.NET.Input;
using BlockTypes = Belnozo.World.Blocks;

namespace Belnozo.Core;

public sealed class BiomeForgeScreen : IForgeTab
{
    /// <summary>
    /// Which half of the bench is shown. Draw, OnScroll and RadiusScroll branch on it, and it
    /// starts as Biomes, the first member.
    /// </summary>
    private enum Part { Biomes, Radius }

    private readonly BiomeDatabase _biomes;
    private readonly MobDatabase _mobs;
    private readonly PoiDatabase _pois;
    private readonly RingDatabase _rings;
    private readonly ItemDatabase _items;
    private readonly AssetDatabase _assets;
    private readonly Widgets _w;
    private readonly IsoCanvas _canvas;
    /// <summary>
    /// The blueprint on the bench, or null for the list view. It is the same object held in
    /// _biomes.All, so panel edits change the library entry that Save writes.
    /// </summary>
    private BiomeBlueprint? _open;
    private string _status = "";
    /// <summary>
    /// Set by Touch and cleared by Save and DiscardWork. It drives HasUnsavedWork, the UNSAVED
    /// heading and the save button's tint.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Which picker overlay is showing. Escape, a click outside the picker and a picked row all
    /// clear both flags together.
    /// </summary>
    private bool _pickingMob, _pickingPoi;
    /// <summary>
    /// Scroll offsets in rows. Input only stops them going below zero; each draw clamps the top end
    /// against the current count.
    /// </summary>
    private int _listScroll, _pickScroll;

    /// <summary>
    /// Id of the blueprint the cached slice was built for. BuildSlice returns early while it
    /// matches, so the terrain search and sampling run once per biome, not once per frame.
    /// </summary>
    private string _sliceOf = "";
    /// <summary>
    /// The cached slice, keyed by local voxel coordinates (X and Z from 0 to 21, Y up from the
    /// lowest column's base).
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z), BlockType> _slice = new();
    /// <summary>
    /// World column where the biome was found, or null when the id is not a biome or the search
    /// came back empty.
    /// </summary>
    private (int X, int Z)? _sliceAt;
    /// <summary>
    /// A terrain generator with a fixed seed, used only for the preview, so a biome's slice comes
    /// from the same ground every time.
    /// </summary>
    private readonly TerrainGenerator _preview = new(20260829);

    /// <summary>
    /// Width of the summon picks. It is also reused as a plain offset on the radius part, for the
    /// page width and the checklist's first row.
    /// </summary>
    private const float PickW = 36f;
    private const float PickPitch = 39f;
    /// <summary>
    /// Density used by EstimatedPois to turn a band's area in square kilometres into a
    /// point-of-interest count.
    /// </summary>
    private const float PoisPerSquareKm = 3.4f;
    /// <summary>
    /// Index into the ring book's rings for the page shown. It is clamped every time DrawRadius
    /// runs.
    /// </summary>
    private int _ringOpen;

    /// <summary>
    /// Raised by Escape at the top level and by either CLOSE button.
    /// </summary>
    public event Action? CloseRequested;
    /// <summary>
    /// Raised with the kind picked in the summon rows: one of the six conditions, or Clear.
    /// </summary>
    public event Action<WeatherKind>? SummonRequested;

    public BiomeForgeScreen(Widgets widgets, BiomeDatabase biomes, MobDatabase mobs,
        PoiDatabase pois, RingDatabase rings, ItemDatabase items, AssetDatabase assets)
    {
        _biomes = biomes;
        _mobs = mobs;
        _pois = pois;
        _rings = rings;
        _items = items;
        _assets = assets;
        _w = widgets;
        _canvas = new IsoCanvas(widgets);
    }

    // --- Shared edit state ---

    public bool HasUnsavedWork => _dirty;

    /// <summary>
    /// Saves the biome library and always reports success. The ring book is not part of this save.
    /// </summary>
    public bool TrySaveWork()
    {
        Save();
        return true;
    }

    /// <summary>
    /// Reloads the library from storage, then re-adopts it so the rule tables match the reloaded
    /// data rather than the discarded edits. Finally it closes the open biome and drops the dirty
    /// flag.
    /// </summary>
    public void DiscardWork()
    {
        _biomes.Load();
        BiomeRules.Adopt(_biomes);
        WeatherRules.Adopt(_biomes);
        _open = null;
        _dirty = false;
    }

    /// <summary>
    /// Reloads the library and returns the biome part to its list with no picker open. The dirty
    /// flag, the selected part and the ring page are left as they were.
    /// </summary>
    public void OpenedFromPortal()
    {
        _biomes.Load();
        _open = null;
        _status = "";
        _listScroll = 0;
        _pickingMob = _pickingPoi = false;
    }

    /// <summary>
    /// Writes first, then adopts, so the rules the world reads reflect exactly what was saved.
    /// </summary>
    private void Save()
    {
        _biomes.SaveAll();
        BiomeRules.Adopt(_biomes);
        WeatherRules.Adopt(_biomes);
        _dirty = false;
        _status = "SAVED - THE WORLD USES THIS FROM NOW ON";
        SaveSound.Kept();
    }

    // --- Input ---

    private void Touch()
    {
        // Every biome edit ends here. Clearing the status removes a stale SAVED message once
        // something has changed again.
        _dirty = true;
        _status = "";
    }

    /// <summary>
    /// Escape unwinds one layer per press: an open picker, then the open biome, then the tab
    /// itself. It does this even when the radius part is showing.
    /// </summary>
    public void OnKeyDown(Key key)
    {
        if (key != Key.Escape) return;
        if (_pickingMob || _pickingPoi) _pickingMob = _pickingPoi = false;
        else if (_open != null) _open = null;
        else CloseRequested?.Invoke();
    }

    // On the radius part the wheel scrolls the ring checklist; elsewhere the picker or the list.
    public void OnScroll(float delta)
    {
        // Only the sign of the wheel delta is used, so each event moves one row however large the
        // delta. A positive delta scrolls towards the top.
        if (RadiusScroll(MathF.Sign(delta))) return;
        if (_pickingMob || _pickingPoi) _pickScroll = Math.Max(0, _pickScroll - MathF.Sign(delta));
        else _listScroll = Math.Max(0, _listScroll - MathF.Sign(delta));
    }

    /// <summary>
    /// The six conditions in display order. The condition row, the summon row and ConditionCount
    /// all iterate this array, so Clear is never counted or shown as a condition box.
    /// </summary>
    private static readonly (WeatherKind Kind, string Name)[] Conditions =
    {
        (WeatherKind.LightRain, "RAIN"), (WeatherKind.Storm, "STORM"), (WeatherKind.Blizzard, "SNOW"),
        (WeatherKind.Tornado, "TWIST"), (WeatherKind.LightningStorm, "BOLT"), (WeatherKind.AcidRain, "ACID"),
    };

    /// <summary>
    /// The hold tracker and the canvas both see every press. The canvas is also told whether a
    /// biome is open.
    /// </summary>
    public void OnPointerDown(Vector2 position)
    {
        GmHold.PointerDown(position);
        _canvas.OnPointerDown(position, _open != null);
    }

    public void OnPointerMove(Vector2 position) => _canvas.OnPointerMove(position);

    /// <summary>
    /// A widget click is delivered on release only when the canvas's OnPointerUp returns true and
    /// GmHold.PointerUp returned false.
    /// </summary>
    public void OnPointerUp(Vector2 position)
    {
        bool helped = GmHold.PointerUp();
        if (_canvas.OnPointerUp() && !helped) _w.Click(position);
    }

    /// <summary>
    /// Right presses skip the canvas and hold tracker and go straight to the widgets.
    /// </summary>
    public void OnPointerRightDown(Vector2 position) => _w.ClickRight(position);

    // --- Drawing ---

    private Part _part;

    // One bar, two parts - what to build is one toggle apart from how the world is sliced.
    private const float PartBarHeight = 30f;
    /// <summary>
    /// Top of the radius page: below the shared chrome and the part bar.
    /// </summary>
    private static float BenchTop => ForgeChrome.Height + PartBarHeight;

    // Sky Isles cells are 1024 units; the island search walks actual cells.
    private const int SkyIslesCell = 1024;

    /// <summary>
    /// Labels for the part bar, laid out left to right in this order.
    /// </summary>
    private static readonly (Part Part, string Text)[] PartBar =
    {
        (Part.Biomes, "BIOMES"), (Part.Radius, "RADIUS DIFFICULTY"),
    };

    /// <summary>
    /// The radius part draws its page and then the bar, and returns. The biome part draws the list
    /// or the bench, then the bar, then the picker last, so the picker's dimmer and panel lie over
    /// everything else.
    /// </summary>
    public void Draw(int width, int height)
    {
        if (_part == Part.Radius) { DrawRadius(width, height); DrawPartBar(width); return; }

        if (_open == null) DrawList(width, height);
        else DrawBiome(width, height);
        DrawPartBar(width);

        if (_pickingMob) DrawPicker(width, height, true);
        else if (_pickingPoi) DrawPicker(width, height, false);
    }

    /// <summary>
    /// Buttons are 120 wide on a 128 step, starting at the canvas column. Switching parts clears
    /// the status so a save message from one part does not carry over.
    /// </summary>
    private void DrawPartBar(int width)
    {
        float x = CanvasX + Origin(width);
        for (int i = 0; i < PartBar.Length; i++)
        {
            // Copied per iteration so each button's callback selects its own part.
            var part = PartBar[i].Part;
            Foot(_w, x + i * 128f, FootY, 120f, PartBar[i].Text,
                () => { _part = part; _status = ""; }, selected: _part == part);
        }
    }

    // --- Biome forge ---

    // Without an open biome the bench is a browser: the whole library on a scrolling list.
    private void DrawList(int width, int height)
    {
        // Shell returns the horizontal origin for this width, and every x below adds it.
        float ox = Shell(_w, width, height);
        float libX = LibX + ox;
        int off = _biomes.All.Count(b => !b.Enabled);
        Heading(_w, libX, HeadY, LibW, "LIBRARY", $"{_biomes.All.Count} BIOMES");
        Search(_w, libX, SearchY, LibW, "WHAT THE WORLD MAY PRODUCE",
            off == 0 ? "ALL ON" : $"{off} OFF");
        ListGround(_w, libX, ListY, LibW, ListH);

        // Rows that fit in the list. The clamp lets the last page fill the list: with 30 biomes
        // and 12 rows the offset stops at 18.
        int rows = (int)(ListH / RowH);
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, _biomes.All.Count - rows));
        for (int i = 0; i < rows && i + _listScroll < _biomes.All.Count; i++)
        {
            var held = _biomes.All[i + _listScroll];
            float rowY = ListY + i * RowH;
            // Rings are stored zero-based and shown one-based, so a blueprint with rings {0, 2}
            // reads RINGS 1,3. An empty list reads EVERY RING.
            ListRow(_w, libX, rowY, 410f, Icon.Map, held.Name.ToUpperInvariant(),
                !held.Enabled ? "OFF"
                    : held.Rings.Count > 0 ? "RINGS " + string.Join(",", held.Rings.Select(r => r + 1))
                    : "EVERY RING", false, !held.Enabled ? Widgets.Warn : null);
            // Opening a biome also resets the canvas view, so a new slice never inherits the last
            // one's turn and zoom.
            _w.Hot(libX, rowY, 410f, RowH, () =>
            {
                _open = held;
                _status = "";
                _canvas.ResetView();
            });
        }
        Track(_w, libX + 410f, ListY, ListH - 2f, rows, _biomes.All.Count, _listScroll);

        _w.Label(libX, FootY + 8f, 1, "CLICK A BIOME TO OPEN IT", Widgets.Dim);
        Hint(_w, CanvasX + ox, HeadY, CanvasW, "PICK A BIOME ON THE LEFT - THE SLICE IS A REAL PATCH OF THE WORLD");
        CanvasFrame(_w, ViewX + ox, ViewY, ViewW, ViewH);
        _w.LabelCentred(ViewX + ox + ViewW * 0.5f, ViewY + ViewH * 0.5f - 4f, 1,
            "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.55f));

        float x = FormX + ox;
        Heading(_w, x, HeadY, FormW, "THE WORLD", _dirty ? "UNSAVED" : "", null, Widgets.WarnText);
        _w.Ui.Rect(x, FormY, FormW, FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(x, FormY, FormW, FormH, 1f, Widgets.Border);
        float y = Group(_w, x, FormY, FormW - 10f, "WHAT IT MAY PRODUCE");
        y = ReadOnly(_w, x, y, FormW - 10f, "BIOMES", _biomes.All.Count.ToString());
        y = ReadOnly(_w, x, y, FormW - 10f, "SWITCHED OFF", off.ToString(),
            off == 0 ? "" : "NEAREST WINS", off == 0 ? Widgets.White : Widgets.WarnText);
        // The ring count shown here is fixed text, not read from the ring book.
        y = ReadOnly(_w, x, y, FormW - 10f, "RINGS", "5", "ORE AND LOOT TOO");
        y = Group(_w, x, y, FormW - 10f, "WHAT THIS BENCH IS");
        y += 4f;
        y = Note(_w, x, y, FormW - 10f, "NOT WHAT A FOREST IS MADE OF -");
        y = Note(_w, x, y, FormW - 10f, "THE LAYER ABOVE: THE WORLD S");
        Note(_w, x, y, FormW - 10f, "DIFFICULTY CURVE, WRITTEN AS GEOGRAPHY.");

        if (_status.Length > 0)
            _w.Label(x, FootY - 16f, 1, _status, Widgets.GoodText);
        Foot(_w, x, FootY, 196f, "SAVE BIOMES", Save,
            tint: _dirty ? Widgets.Good : null);
        Foot(_w, x + 196f + 8f, FootY, 204f, "CLOSE  G", () => CloseRequested?.Invoke());
    }

    // On the bench: the same library at the same place, one slice, one biome's numbers, and a
    // back control. The library never left - so neither did your place in it.
    private void DrawBiome(int width, int height)
    {
        // The library keeps its place: it uses the same _listScroll as the list view and
        // highlights the open row.
        float ox = Shell(_w, width, height);
        var biome = _open!;
        DrawBiomeLibrary(LibX + ox, ox);
        Hint(_w, CanvasX + ox, HeadY, CanvasW, "DRAG TO TURN THE SLICE - THE WHEEL ZOOMS IT");
        Rail(_w, RailX + ox, RailY, RailH);
        var (rx, ry) = RailSlot(RailX + ox, RailY, 0);
        RailTool(_w, rx, ry, Icon.Map, new Widgets.TipText("RESET VIEW",
            "TURN AND ZOOM THE VIEW BACK TO WHERE IT STARTED.", "", "", 1), false, _canvas.ResetView, true);
        DrawPreview(ViewX + ox, ViewY, ViewW, ViewH, biome);
        DrawPanel(FormX + ox, FormY, FormW, FormH, biome);
    }

    /// <summary>
    /// The same library as DrawList, but the subtitle shows mob counts and the footer offers a way
    /// back to the list view.
    /// </summary>
    private void DrawBiomeLibrary(float libX, float ox)
    {
        Heading(_w, libX, HeadY, LibW, "LIBRARY", $"{_biomes.All.Count} BIOMES");
        Search(_w, libX, SearchY, LibW, "WHAT THE WORLD MAY PRODUCE",
            $"{_biomes.All.Count} OF {_biomes.All.Count}");
        ListGround(_w, libX, ListY, LibW, ListH);

        int rows = (int)(ListH / RowH);
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, _biomes.All.Count - rows));
        for (int i = 0; i < rows && i + _listScroll < _biomes.All.Count; i++)
        {
            var held = _biomes.All[i + _listScroll];
            float y = ListY + i * RowH;
            ListRow(_w, libX, y, 410f, Icon.Map, held.Name.ToUpperInvariant(),
                held.Enabled ? (held.Mobs.Count > 0 ? $"{held.Mobs.Count} MOBS" : "DEFAULT MOBS") : "OFF",
                held == _open, held.Enabled ? null : Widgets.Warn);
            _w.Hot(libX, y, 410f, RowH, () =>
            {
                _open = held;
                _status = "";
                _canvas.ResetView();
            });
        }
        Track(_w, libX + 410f, ListY, ListH - 2f, rows, _biomes.All.Count, _listScroll);
        Foot(_w, libX, FootY, 148f, "BACK TO THE LIST", () => _open = null);
    }

    /// <summary>
    /// Builds the cached slice for a blueprint. Ids are matched to Biome names ignoring case. Any
    /// other id leaves the slice empty, and the preview then says the biome is produced nowhere.
    /// </summary>
    private void BuildSlice(BiomeBlueprint blueprint)
    {
        if (_sliceOf == blueprint.Id) return;
        _sliceOf = blueprint.Id;
        _slice.Clear();
        _sliceAt = null;
        if (!Enum.TryParse<Biome>(blueprint.Id, true, out var wanted)) return;

        // The search runs with BiomeRules reset, and the finally block puts the previous Live
        // value back even if the search or sampling throws.
        var live = BiomeRules.Live;
        BiomeRules.Reset();
        try
        {
            var at = FindBiome(_preview, wanted);
            if (at is not { } spot) return;
            _sliceAt = spot;

            var info = Biomes.Get(wanted);
            // A 22 by 22 patch of columns centred on the found spot, running from spot - 11 to
            // spot + 10 on each axis, with five layers kept under the lowest column's top.
            int size = 22, depth = 5;
            int floor = int.MaxValue;
            var heights = new int[size, size];
            for (int i = 0; i < size; i++)
                for (int x = 0; x < size; x++)
                {
                    int h = _preview.NaturalHeight(spot.X + x - size / 2, spot.Z + i - size / 2);
                    heights[x, i] = h;
                    floor = Math.Min(floor, h);
                }

            for (int i = 0; i < size; i++)
                for (int x = 0; x < size; x++)
                {
                    // Heights are rebased so the lowest column's top sits at y = 5. For example, a
                    // column of height 70 with floor 64 has top 11, and its blocks fill y = 6 to
                    // 11.
                    int top = heights[x, i] - floor + depth;
                    // Each column keeps six blocks: the top is water when the natural height is at
                    // or below the water line, and surface otherwise. The two below it are filler
                    // and the last three are stone.
                    for (int y = Math.Max(0, top - depth); y <= top; y++)
                        _slice[(x, y, i)] = y == top
                            ? (heights[x, i] <= BiomeInfo.WaterWhenBelow ? BlockType.Water : info.Surface)
                            : (y > top - 3 ? info.Filler : BlockType.Stone);
                }

            AddSliceTrees(info, size, floor, depth, heights);
        }
        finally
        {
            BiomeRules.Live = live;
        }
    }

    /// <summary>
    /// Adds a few simple trees to the slice. The random generator is seeded from the id's string
    /// hash, so rebuilding the same biome within one process places the same trees.
    /// </summary>
    private void AddSliceTrees(BiomeInfo info, int span, int floor, int depth, int[,] heights)
    {
        if (info.Shape == TreeShape.None || info.TreeDensity <= 0f) return;
        var rng = new Random(_sliceOf.GetHashCode());
        // Density times ten, clamped to 1 to 7 trees. For example, a density of 0.35 gives 3
        // trees.
        int count = Math.Clamp((int)(info.TreeDensity * 10f), 1, 7);
        for (int t = 0; t < count; t++)
        {
            // Positions run from 3 to 18, which keeps a three-column margin for the leaf discs.
            int x = 3 + rng.Next(span - 6);
            int i = 3 + rng.Next(span - 6);
            int baseY = heights[x, i] - floor + depth;
            // A height between the biome's minimum and maximum is converted to voxels, then
            // divided by three and clamped. For example, a conversion of 24 voxels gives a trunk
            // of 8 blocks.
            int trunk = (int)WorldScale.ToVoxels(info.MinTreeHeight + (float)rng.NextDouble()
                * (info.MaxTreeHeight - info.MinTreeHeight));
            trunk = Math.Clamp(trunk / 3, 3, 14);
            // The trunk overwrites whatever the slice already holds, starting one block above the
            // column's top.
            for (int y = 1; y <= trunk; y++) _slice[(x, baseY + y, i)] = info.Trunk;
            if (info.Shape == TreeShape.Cactus) continue;

            // Leaves form three layers centred on the trunk's top block, each a disc of radius 2
            // for pines and 3 otherwise. TryAdd keeps leaves from replacing trunk or ground, and
            // blocks outside the 22-column square are skipped.
            int leafR = info.Shape == TreeShape.Pine ? 2 : 3;
            for (int dy = -1; dy <= 1; dy++)
                for (int gz = -leafR; gz <= leafR; gz++)
                    for (int gx = -leafR; gx <= leafR; gx++)
                    {
                        if (gx * gx + gz * gz > leafR * leafR) continue;
                        int px = x + gx, pz = i + gz, py = baseY + trunk + dy;
                        if (px < 0 || pz < 0 || px >= span || pz >= span) continue;
                        _slice.TryAdd((px, py, pz), info.Leaves);
                    }
        }
    }

    // Where a biome IS, in the terrain as it stands - the slice shows a real patch of the
    // world itself. In voxels, Y up: SampleBiome's ground plane is Z.
    /// <summary>Where in the world a biome stands - the same search the bench's slice runs, so
    /// a test can name a real spot of real ground instead of the sample-plane shortcut.</summary>
    public static (int X, int Z)? FindBiome(TerrainGenerator terrain, Biome wanted)
    {
        // The Sky Isles are a scatter of floating cells, so ask the cells themselves.
        if (wanted == Biome.FloatingIslands)
            return FindIsland(terrain, reach: 42000);
        // The centre of the world is checked first: the outward walk below starts further out.
        if (terrain.GetBiome(0, 0) == wanted) return (0, 0);

        // A far biome's walk starts just inside the inner edge of its own ring.
        int startRadius = BiomeCorruption.IsFar(wanted)
            ? (int)BiomeCorruption.InnerRadiusVoxels(BiomeCorruption.RingOf(wanted)) - 2816
            : 96;
        // Radii step by 96 voxels up to 42000. The start is rounded down to a multiple of 96 and
        // never goes below 96: a start of 10000 becomes 9984.
        for (int radius = Math.Max(96, startRadius / 96 * 96);
             radius <= 42000; radius += 96)
        {
            // About one sample per 48 voxels of radius, with at least 8. That spaces samples about
            // 96π, roughly 302 voxels, apart along every ring, whatever its size.
            int ring = Math.Max(8, radius / 48);
            for (int step = 0; step < ring; step++)
            {
                // Samples start on the +X axis and turn towards +Z. The first match wins, so the
                // result is the nearest hit on the first ring that has one.
                float angle = step * (MathF.PI * 2f) / ring;
                int x = (int)(radius * MathF.Cos(angle));
                int z = (int)(radius * MathF.Sin(angle));
                if (terrain.GetBiome(x, z) == wanted) return (x, z);
            }
        }
        return null;
    }

    // Nearest cells first.
    private static (int X, int Z)? FindIsland(TerrainGenerator terrain, int reach)
    {
        // With a reach of 42000 this searches rings 0 to 41 of cells.
        int radius = reach / SkyIslesCell;
        for (int ring = 0; ring <= radius; ring++)
            for (int gz = -ring; gz <= ring; gz++)
                for (int gx = -ring; gx <= ring; gx++)
                {
                    // Rings are squares in cell units. Only cells on the border of the current
                    // square are tried, so ring 0 is the single cell (0, 0) and ring 1 is its
                    // eight neighbours.
                    if (Math.Max(Math.Abs(gx), Math.Abs(gz)) != ring) continue;
                    var isle = terrain.Isles.In(gx, gz);
                    // Returns the centre of the first island found, trying cells within a ring row
                    // by row.
                    if (isle != null) return (isle.CentreX, isle.CentreZ);
                }
        return null;
    }

    /// <summary>
    /// Draws the slice, then four readouts along the bottom edge. Each Readout returns its width,
    /// so the next one starts where the last ended.
    /// </summary>
    private void DrawPreview(float x, float y, float w, float h, BiomeBlueprint blueprint)
    {
        CanvasFrame(_w, x, y, w, h);
        // Cheap after the first frame for a given blueprint, because of the id check in
        // BuildSlice.
        BuildSlice(blueprint);
        if (_slice.Count > 0)
        {
            _canvas.Frame((x + 8f, y + 8f, w - 16f, h - 40f), 12f, 18f);
            // The middle of the 22-column square, just above the lowest column top at y = 5.
            _canvas.Centre = new Vector3(11f, 6f, 11f);
            _canvas.Clear();
            _canvas.Voxels.Clear();
            // The whole voxel map is filled before any faces are added, so every AddCellFaces call
            // sees the complete slice.
            foreach (var v in _slice) _canvas.Voxels[v.Key] = v.Value;
            foreach (var v in _slice)
                _canvas.AddCellFaces(v.Key.X, v.Key.Y, v.Key.Z,
                    new Vector4(BlockTypes.Palette[(byte)v.Value], 1f));
            _canvas.Emit();
        }
        else
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 4f, 1,
                "NOWHERE IN THE WORLD PRODUCES THIS BIOME", Widgets.WarnText);
        }

        // What the slice is and what dialling will do to it, spelled out.
        float sx = x + 12f;
        sx += Readout(_w, sx, y + h - 32f, _sliceAt is { } a ? $"FOUND AT {a.X}, {a.Z}" : "NOT FOUND");
        sx += Readout(_w, sx, y + h - 32f, $"{_slice.Count} BLOCKS");
        sx += Readout(_w, sx, y + h - 32f, blueprint.Enabled ? "PRODUCED" : "SWITCHED OFF",
            blueprint.Enabled);
        // Zero reads as CALM. The count comes from the same weighting the weather row uses.
        int conditions = ConditionCount(blueprint);
        Readout(_w, sx, y + h - 32f, conditions == 0 ? "CALM" : $"{conditions} CONDITIONS");
    }

    // --- The enable/pick right column ---

    private void DrawPanel(float x, float y, float w, float h, BiomeBlueprint biome)
    {
        // Each helper below returns the y where the next row starts, and the panel is laid out by
        // threading that value down.
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        float iw = w - 10f;

        Heading(_w, x, HeadY, w, biome.Name.ToUpperInvariant(), _dirty ? "UNSAVED" : "",
            Widgets.Accent, Widgets.WarnText);
        y = Group(_w, x, y, iw, "THE COUNTRY");
        y = GmTools.Toggle(_w, x, y, iw, "PRODUCED",
            biome.Enabled, () => { biome.Enabled = !biome.Enabled; Touch(); },
            "ON", "OFF", biome.Enabled ? "" : "NEAREST WINS", _dirty, true);
        y = Note(_w, x, y, iw, biome.Enabled
            ? "THE WORLD MAY PRODUCE THIS BIOME."
            : "COLUMNS HERE BECOME THE NEAREST BIOME STILL ON.") + 4f;

        // Where it may appear at all: an empty list, or all five ticked, is every ring.
        y = Group(_w, x, y, iw, "RINGS IT APPEARS IN");
        var (track, rowX) = RowStart(_w, x, y, iw, "RINGS");
        var edge = BoxEdge(track, false, true);
        for (int i = 0; i < 5; i++)
        {
            bool on = biome.Rings.Count == 0 || biome.Rings.Contains(i);
            int held = i;
            float tx = rowX + i * 38f, ty = y + 4f;
            _w.Ui.Rect(tx, ty, 32f, 20f, on ? Widgets.AccentSelect : Widgets.Panel);
            _w.Ui.RectOutline(tx, ty, 32f, 20f, 1f, on ? Widgets.Accent : edge);
            _w.LabelCentred(tx + 16f, ty + 6f, 1, $"{i + 1}", on ? Widgets.White : Widgets.Dim);
            // An empty list means every ring. Clicking on an empty list writes out the other four,
            // which removes the one clicked. Otherwise a click removes or adds one ring. Five
            // rings collapse back to empty, and the list is kept sorted for the labels. For
            // example, clicking ring 3 on an empty list gives {0, 1, 3, 4}. Removing the last lit
            // ring also leaves the list empty, which again means every ring.
            _w.Hot(tx, ty, 32f, 20f, () =>
            {
                if (biome.Rings.Count == 0)
                {
                    for (int r = 0; r < 5; r++) if (r != held) biome.Rings.Add(r);
                }
                else if (!biome.Rings.Remove(held))
                {
                    biome.Rings.Add(held);
                }
                if (biome.Rings.Count == 5) biome.Rings.Clear();
                biome.Rings.Sort();
                Touch();
            });
        }
        y += 28f;
        y = Note(_w, x, y, iw, biome.Rings.Count == 0
            ? "EVERY RING - THIS COUNTRY IS EVERYWHERE."
            : "ONLY THE RINGS LIT ABOVE.") + 4f;

        // Each add button opens the picker in its mode, with its scroll reset to the top.
        y = DrawNameList(x, y, iw, "WHAT LIVES HERE", biome.Mobs, "DEFAULT FOR THIS BIOME",
            "ADD A CREATURE", () => { _pickingMob = true; _pickScroll = 0; }, "biome_mob");
        y = DrawNameList(x, y, iw, "WHAT STANDS HERE", biome.Pois, "ANY POI",
            "ALLOW A POI", () => { _pickingPoi = true; _pickScroll = 0; }, "biome_poi");

        y = Group(_w, x, y, iw, "HOW MANY PLACES");
        y = Dial(x, y, iw, biome, "LOOTING", PoiPurpose.Looting, biome.LootingIntensity,
            v => biome.LootingIntensity = v);
        y = Dial(x, y, iw, biome, "RESOURCES", PoiPurpose.Resources, biome.ResourceIntensity,
            v => biome.ResourceIntensity = v);
        y = Dial(x, y, iw, biome, "BOTH", PoiPurpose.Both, biome.BothIntensity,
            v => biome.BothIntensity = v);
        y = Note(_w, x, y, iw, "FIVE IS THE WORLD AS IT WAS. ALL THREE AT ZERO IS EMPTY COUNTRY.") + 4f;
        y = DrawWeather(x, y, iw, biome);

        y = Group(_w, x, y, iw, "RESOURCES");
        Note(_w, x, y, iw, "COMING LATER - NOTHING READS THIS YET.");

        if (_status.Length > 0)
            _w.Label(x, FootY - 16f, 1, Fit(_status, 1, w), Widgets.GoodText);
        Foot(_w, x, FootY, 196f, "SAVE BIOMES", Save,
            tint: _dirty ? Widgets.Good : null);
        Foot(_w, x + 196f + 8f, FootY, 204f, "CLOSE  G", () => CloseRequested?.Invoke());
    }

    // A ten-step dial turned in tenths, the weighting's own vocabulary. Five is the set as
    // written; ten doubles a dial's reach. A POI the biome does not flag for this purpose is
    // said plainly, so nobody turns a dial that turns nothing.
    private float Dial(float x, float y, float w, BiomeBlueprint biome, string title,
        PoiPurpose purpose, int value, Action<int> set)
    {
        bool flagged = _pois.All.Any(p => p.Purpose == purpose
            && (biome.Pois.Count == 0
                || biome.Pois.Any(id => string.Equals(id, p.Id, StringComparison.OrdinalIgnoreCase))));
        // The callbacks capture the value as it was drawn, so each click moves the value exactly
        // one step from what was shown.
        y = Slider(_w, x, y, w, title, value / 10f, value.ToString(),
            () => { set(Math.Max(0, value - 1)); Touch(); },
            () => { set(Math.Min(10, value + 1)); Touch(); }, false, flagged);
        if (!flagged)
            y = Note(_w, x, y, w, "NO POI IS FLAGGED FOR THIS - THE DIAL IS IGNORED.", Widgets.WarnText);
        return y;
    }

    // --- Weather: which of these falls here, and how often ---

    private static Biome? BiomeOf(BiomeBlueprint blueprint) =>
        Enum.TryParse<Biome>(blueprint.Id, true, out var biome) ? biome : null;

    // Snow falls nowhere but on snowy ground, and twisters never on mountain ground; every
    // other condition may fall anywhere.
    private static bool NeverHere(Biome biome, WeatherKind kind) => kind switch
    {
        WeatherKind.Blizzard => !WeatherGates.IsSnowy(biome, 512),
        WeatherKind.Tornado => WeatherGates.IsMountain(biome, 0),
        _ => false,
    };

    // How many of the six conditions this biome's ground produces now - counted by the
    // model itself, under the blueprint's dials, so the count and the pass cannot disagree.
    private static int ConditionCount(BiomeBlueprint blueprint)
    {
        // An id that names no biome counts no conditions.
        if (BiomeOf(blueprint) is not { } biome) return 0;
        // The weighting comes back as an array indexed by the WeatherKind value.
        var weigh = WeatherRules.Weigh(biome, blueprint.Weather, false);
        int count = 0;
        foreach (var (kind, _) in Conditions)
            if (weigh[(int)kind] > 0 && !NeverHere(biome, kind)) count++;
        return count;
    }

    private float DrawWeather(float x, float y, float w, BiomeBlueprint blueprint)
    {
        y = Group(_w, x, y, w, "WEATHER");
        // For an id that is not a biome, the fallback is an all-zero array sized to the enum.
        // Indexing still works, every box reads off, and no box gets a click region.
        var weigh = BiomeOf(blueprint) is { } biome
            ? WeatherRules.Weigh(biome, blueprint.Weather, false)
            : new int[Enum.GetValues<WeatherKind>().Length];
        var (track, rowX) = RowStart(_w, x, y, w, "CONDITIONS");
        var edge = BoxEdge(track, false, true);
        var refused = BoxEdge(false, false, false);
        bool snowRefused = false, twistRefused = false;
        for (int i = 0; i < Conditions.Length; i++)
        {
            var (kind, name) = Conditions[i];
            // A gated condition is drawn faded with the refused outline and is never clickable.
            // The two refused flags collect which warning notes to add below the row.
            bool gated = BiomeOf(blueprint) is { } b && NeverHere(b, kind);
            bool on = !gated && weigh[(int)kind] > 0;
            snowRefused |= gated && kind == WeatherKind.Blizzard;
            twistRefused |= gated && kind == WeatherKind.Tornado;
            float tx = rowX + i * 38f, ty = y + 4f;
            _w.Ui.Rect(tx, ty, 32f, 20f, on ? Widgets.AccentSelect : Widgets.Panel);
            _w.Ui.RectOutline(tx, ty, 32f, 20f, 1f, on ? Widgets.Accent : (gated ? refused : edge));
            _w.LabelCentred(tx + 16f, ty + 6f, 1, name,
                on ? Widgets.White : (gated ? Widgets.Fade(Widgets.Dim, 0.5f) : Widgets.Dim));
            // A click flips the condition in the blueprint's weather list and marks the edit.
            if (!gated && BiomeOf(blueprint) is { } home)
                _w.Hot(tx, ty, 32f, 20f, () => { FlipCondition(blueprint, home, kind); Touch(); });
        }
        y += 28f;
        if (snowRefused)
            y = Note(_w, x, y, w, "SNOW NEVER HERE - NOTHING ON THIS GROUND IS SNOW.", Widgets.WarnText);
        if (twistRefused)
            y = Note(_w, x, y, w, "TWISTERS NEVER HERE - THIS IS MOUNTAIN GROUND.", Widgets.WarnText);
        y = Note(_w, x, y, w, "EMPTY IS THE BUILT-IN SET.") + 4f;

        // How often, not whether: 0 is never, 5 is as designed, 10 is twice as often.
        int dial = blueprint.WeatherIntensity;
        // A whole-step dial from 0 to 10, clamped at both ends, using the same captured-value
        // pattern as the POI dials.
        y = Slider(_w, x, y, w, "HOW OFTEN", dial / 10f, dial.ToString(),
            () => { blueprint.WeatherIntensity = Math.Max(0, dial - 1); Touch(); },
            () => { blueprint.WeatherIntensity = Math.Min(10, dial + 1); Touch(); }, false, true);
        y = Note(_w, x, y, w, "FIVE IS AS DESIGNED. ZERO NEVER. TEN IS TWICE AS OFTEN.") + 4f;

        // Today - a real pass starting the chosen weather here now.
        y = Group(_w, x, y, w, "SUMMON ON THE SPOT");
        float summonRowX = RowStart(_w, x, y, w, "NOW").Item2;
        var summonEdge = BoxEdge(false, false, true);
        // Summon picks sit PickPitch apart, and each raises SummonRequested with its kind. Nothing
        // is stored on the blueprint.
        for (int i = 0; i < Conditions.Length; i++)
        {
            var (kind, name) = Conditions[i];
            MiniPick(_w, summonRowX + i * PickPitch, y + 4f, PickW, name,
                () => SummonRequested?.Invoke(kind), summonEdge, Widgets.White, true);
        }
        y += 28f;
        // Clear gets its own row, because it is not one of the six conditions.
        MiniPick(_w, RowStart(_w, x, y, w, "CALM").Item2, y + 4f, PickW, "CLEAR",
            () => SummonRequested?.Invoke(WeatherKind.Clear), summonEdge, Widgets.White, true);
        y += 28f;
        return Note(_w, x, y, w, "HAPPENS HERE WHATEVER THIS BIOME SAYS. BENCH CLOSES.") + 4f;
    }

    // Flipping a condition on a biome with no list first writes out its built-in set. A list
    // emptied this way stores CLEAR instead.
    private static void FlipCondition(BiomeBlueprint blueprint, Biome biome, WeatherKind kind)
    {
        string name = WeatherRules.NameOf(kind);
        var names = blueprint.Weather;
        if (names.Count == 0)
        {
            bool wasPresent = false;
            foreach (var k in WeatherRules.Defaults(biome))
            {
                if (k == kind) wasPresent = true;
                else names.Add(WeatherRules.NameOf(k));
            }
            if (!wasPresent) names.Add(name);
        }
        else if (names.RemoveAll(n => WeatherRules.TryParse(n, out var k) && k == kind) == 0)
        {
            names.Add(name);
        }

        // The CLEAR entry keeps an emptied list from being read back as the built-in set. This
        // branch returns before the default check.
        if (names.Count == 0)
        {
            names.Add(WeatherRules.NameOf(WeatherKind.Clear));
            return;
        }
        // Back to exactly the built-in set is recorded as the empty list, so the default
        // still follows the dial rather than pinning its shape.
        if (WeatherRules.IsDefaultSet(biome, names)) names.Clear();
    }

    /// <summary>
    /// Shows the first five names with a hold-to-remove control on each. The controls are keyed by
    /// the id prefix and row index, so the mob and POI lists do not share hold state.
    /// </summary>
    private float DrawNameList(float x, float y, float w, string title, List<string> names,
        string whenEmpty, string addLabel, Action add, string id)
    {
        y = Group(_w, x, y, w, title);
        if (names.Count == 0)
            y = ReadOnly(_w, x, y, w, "NONE NAMED", whenEmpty);
        int show = Math.Min(5, names.Count);
        for (int i = 0; i < show; i++)
        {
            string held = names[i];
            int index = i;
            RowStart(_w, x, y, w, Fit(held.ToUpperInvariant(), 1, 146f));
            // Removal is by captured index, so when a name appears twice only that row goes.
            MiniHold(_w, $"{id}_{i}", x + w - 32f, y + 4f, () => { names.RemoveAt(index); Touch(); });
            y += 28f;
        }
        if (names.Count > show)
            y = ReadOnly(_w, x, y, w, "AND MORE", $"{names.Count - show} NOT SHOWN");
        return GmTools.Action(_w, x, y, w, "ADD", addLabel, add, true, Widgets.Good, false);
    }

    /// <summary>
    /// POIs offer every entry. Mobs offer blueprints that are neither NPCs nor world bosses, plus
    /// every built-in species except Designed, labelled as built in.
    /// </summary>
    private List<(string Id, string Display)> PickerChoices(bool forMobs)
    {
        if (!forMobs)
            return _pois.All.Select(p => (p.Id, p.Name)).ToList();

        var choices = new List<(string, string)>();
        choices.AddRange(_mobs.All.Where(m => !m.IsNpc && !m.IsWorldBoss).Select(m => (m.Id, m.Name)));
        // Built-ins can be names too - a species is a valid NAME - so they can stand in a
        // list even though no blueprint carries the name.
        choices.AddRange(Enum.GetNames<MobSpecies>().Where(n => n != nameof(MobSpecies.Designed))
            .Select(n => (n, n + " (BUILT IN)")));
        return choices;
    }

    private void DrawPicker(int width, int height, bool forMobs)
    {
        // Guards against a picker flag left set with nothing open: the flags are cleared and
        // nothing is drawn.
        if (_open is not { } biome) { _pickingMob = _pickingPoi = false; return; }
        var choices = PickerChoices(forMobs);
        _w.Dimmer(width, height);
        // The full-screen region that closes the picker is registered before the rows.
        _w.Hot(0f, 0f, width, height, () => _pickingMob = _pickingPoi = false);

        float ox = Origin(width);
        float pw = PanelW - 32f, ph = PanelH - 32f;
        float x = PanelX + ox + 16f, y = PanelY + 16f;
        _w.Frame(x, y, pw, ph);
        _w.LabelCentred(x + pw * 0.5f, y + 12f, 3, forMobs ? "WHAT LIVES HERE" : "WHAT STANDS HERE",
            Widgets.White);
        const float rowH = RowH;
        float top = y + 46f;
        // Rows that fit between the title and the footer line, always at least one.
        int rows = Math.Max(1, (int)((y + ph - 40f - top) / rowH));
        _pickScroll = Math.Clamp(_pickScroll, 0, Math.Max(0, choices.Count - rows));
        for (int i = 0; i < rows && i + _pickScroll < choices.Count; i++)
        {
            var (id, display) = choices[i + _pickScroll];
            float ry = top + i * rowH;
            ListRow(_w, x + 16f, ry, pw - 32f,
                forMobs ? Icon.People : Icon.Pillar, display.ToUpperInvariant(),
                id.ToUpperInvariant(), false);
            // Picking adds the id without checking for a copy, so the same mob can be listed
            // twice.
            _w.Hot(x + 16f, ry, pw - 32f, rowH, () =>
            {
                (forMobs ? biome.Mobs : biome.Pois).Add(id);
                _pickingMob = _pickingPoi = false;
                Touch();
            });
        }
        _w.ScrollTrack(x + pw - 12f, top, rows * rowH - 6f, rows, choices.Count, _pickScroll);
        _w.LabelCentred(x + pw * 0.5f, y + ph - 24f, 1, choices.Count == 0
            ? "NOTHING TO CHOOSE FROM YET"
            : (forMobs ? "ADDING THE SAME ONE TWICE MAKES IT TWICE AS LIKELY" : "CLICK OUTSIDE TO CLOSE"),
            Widgets.Dim);
    }

    /// <summary>The width of a button holding this label at text size 2, plus padding.</summary>
    private static float ButtonWidth(string label, float padding = 22f) =>
        BitmapFont.Measure(label, 2) + padding;

    private float Chip(float x, float y, float h, string label, Action action, Vector4 tint)
    {
        // Width is the label's measured size at text size 2 plus padding, and the return value is
        // the x for the next chip, 8 px further on.
        float w = ButtonWidth(label);
        _w.Button(x, y, w, h, label, action, tint);
        return x + w + 8f;
    }

    // --- Radius difficulty: the world's rings, as a dial and a page ---

    private void DrawRadius(int width, int height)
    {
        var book = _rings.Book;
        // Keeps the page index valid after rings are removed or the book is reloaded.
        _ringOpen = Math.Clamp(_ringOpen, 0, book.Rings.Count - 1);

        float x = 18f, y = BenchTop;
        float pw = width - PickW, ph = height - y - 18f;
        _w.Frame(x, y, pw, ph);
        _w.Label(x + 14f, y + 10f, 2, "THE WORLD, RING BY RING", Widgets.Accent);
        _w.Label(x + 14f, y + PartBarHeight, 1,
            $"TIER 1 IS FOR LEVELS 1-10, AND SO ON TO {WorldRings.MaxLevel}." +
            "  BORDERS BEND TO FOLLOW BIOME EDGES.", Widgets.Dim);

        float top = y + 50f;
        // The dial is square, at most 42% of the page width and no taller than the page allows.
        // The dial and the editor appear side by side only when the dial is at least 220 px and
        // the page is wider than 900 px.
        float dial = MathF.Min(ph - 70f, pw * 0.42f);
        if (dial >= 220f && pw > 900f)
        {
            DrawRingDial(x + 14f, top, dial, book);
            DrawRingEditor(x + dial + 30f, top, pw - dial - 46f, ph - (top - y) - 14f, book);
        }
        else
        {
            // Too narrow for both - the page comes first; the dial returns above a threshold.
            DrawRingEditor(x + 14f, top, pw - 28f, ph - (top - y) - 14f, book);
        }
    }

    private void DrawRingDial(float x, float y, float size, RingBook book)
    {
        _w.Ui.Rect(x, y, size, size, new Vector4(0.05f, 0.06f, 0.08f, 0.95f));
        float cx = x + size * 0.5f, cy = y + size * 0.5f;
        // The last ring's outer radius is the world's edge. The scale maps it to 46% of the
        // square, so the outermost disc fills 92% of its width.
        float outer = book.Rings[^1].OuterRadiusMetres;
        float scale = size * 0.46f / MathF.Max(1f, outer);

        // Outermost first, so each inner disc draws over it.
        for (int i = book.Rings.Count - 1; i >= 0; i--)
        {
            var ring = book.Rings[i];
            float r = ring.OuterRadiusMetres * scale;
            // Darker towards the middle of the world: the gradient the rings are.
            float depth = book.Rings.Count <= 1 ? 0f : (float)i / (book.Rings.Count - 1);
            var shade = ring.Enabled
                ? new Vector4(0.10f + depth * 0.34f, 0.20f - depth * 0.10f, 0.26f - depth * 0.14f, 1f)
                : new Vector4(0.10f, 0.10f, 0.11f, 1f);
            // The selected ring is lifted by 0.1 and outlined with a dotted circle.
            Disc(cx, cy, r, i == _ringOpen ? Lift(shade, 0.1f) : shade);
            if (i == _ringOpen) Circle(cx, cy, r, Widgets.Accent);
        }
        // Labels between consecutive boundaries, where the band is wide enough to hold them.
        for (int i = 0; i < book.Rings.Count; i++)
        {
            var ring = book.Rings[i];
            float r = ring.OuterRadiusMetres * scale;
            float inner = i == 0 ? 0f : book.Rings[i - 1].OuterRadiusMetres * scale;
            if (r - inner < 16f) continue; // too narrow for a legible label at this zoom
            // Each label sits above the centre, at the middle of its band's radius.
            float ly = cy - (inner + (r - inner) * 0.5f);
            _w.LabelCentred(cx, ly - 8f, 1, $"{ring.Name.ToUpperInvariant()}  T{ring.Tier}",
                ring.Enabled ? Widgets.White : Widgets.Dim);
            _w.LabelCentred(cx, ly + 3f, 1, $"~{EstimatedPois(book, i)} POIS", Widgets.Dim);
            int picked = i;
            // The label's 180 by 24 region opens that ring's page.
            _w.Hot(cx - 90f, ly - 10f, 180f, 24f, () => _ringOpen = picked);
        }
        _w.LabelCentred(cx, y + size - 14f, 1,
            $"{outer:F0} M TO THE EDGE OF THE WORLD", Widgets.Dim);
    }

    /// <summary>An estimate of the points of interest in this band, from its area.</summary>
    private static int EstimatedPois(RingBook book, int index)
    {
        // Band area in square kilometres times the density, rounded. For example, a band from 1000
        // m to 2000 m covers π × 3 ≈ 9.42 km², which gives 32.
        float outer = book.Rings[index].OuterRadiusMetres / 1000f;
        float inner = index == 0 ? 0f : book.Rings[index - 1].OuterRadiusMetres / 1000f;
        float area = MathF.PI * (outer * outer - inner * inner);
        return (int)MathF.Round(area * PoisPerSquareKm);
    }

    private void DrawRingEditor(float x, float y, float w, float h, RingBook book)
    {
        // Shows and edits the selected ring. Every control changes the ring book directly; nothing
        // is written until SAVE WORLD.
        var ring = book.Rings[_ringOpen];
        var (lo, hi) = WorldRings.LevelsForTier(ring.Tier);

        _w.Ui.Rect(x, y, w, h, new Vector4(0.06f, 0.07f, 0.09f, 0.95f));
        float iy = y + 10f;
        _w.Label(x + 12f, iy, 3, $"{_ringOpen}   {ring.Name.ToUpperInvariant()}",
            ring.Enabled ? Widgets.Accent : Widgets.Dim);
        string chip = ring.Enabled ? "ON" : "OFF";
        float chipW = ButtonWidth(chip, PartBarHeight);
        _w.Button(x + w - chipW - 12f, iy, chipW, 26f, chip,
            () => ring.Enabled = !ring.Enabled, ring.Enabled ? Widgets.PanelLight : Widgets.Warn with { W = 0.4f });
        iy += PartBarHeight;
        _w.Label(x + 12f, iy, 1, $"FOR PLAYERS OF LEVEL {lo} TO {hi}", Widgets.Good);
        iy += 16f;
        _w.Label(x + 12f, iy, 1, $"ABOUT {EstimatedPois(book, _ringOpen)} POINTS OF INTEREST IN THIS BAND", Widgets.Dim);
        iy += 24f;

        // Radius moves in 200 m steps and never goes below 200 m.
        iy = Stepper(x + 12f, iy, "REACHES OUT TO", $"{ring.OuterRadiusMetres} M",
            () => ring.OuterRadiusMetres = Math.Max(200, ring.OuterRadiusMetres - 200),
            () => ring.OuterRadiusMetres += 200);
        // Tier stays between 1 and the number of tiers WorldRings defines.
        iy = Stepper(x + 12f, iy, "DIFFICULTY TIER", $"{ring.Tier}",
            () => ring.Tier = Math.Max(1, ring.Tier - 1),
            () => ring.Tier = Math.Min(WorldRings.Count, ring.Tier + 1));
        // Each mob scale moves in steps of 0.1, between 0.1 and 10.
        iy = Stepper(x + 12f, iy, "MOB HEALTH", $"x{ring.MobHealthScale:F1}",
            () => ring.MobHealthScale = MathF.Max(0.1f, ring.MobHealthScale - 0.1f),
            () => ring.MobHealthScale = MathF.Min(10f, ring.MobHealthScale + 0.1f));
        iy = Stepper(x + 12f, iy, "MOB DAMAGE", $"x{ring.MobDamageScale:F1}",
            () => ring.MobDamageScale = MathF.Max(0.1f, ring.MobDamageScale - 0.1f),
            () => ring.MobDamageScale = MathF.Min(10f, ring.MobDamageScale + 0.1f));
        iy = Stepper(x + 12f, iy, "MOB XP", $"x{ring.MobXpScale:F1}",
            () => ring.MobXpScale = MathF.Max(0.1f, ring.MobXpScale - 0.1f),
            () => ring.MobXpScale = MathF.Min(10f, ring.MobXpScale + 0.1f));
        iy += 6f;

        // What this band mines: a yield promise, so it has to pay - at least one lode here.
        _w.Label(x + 12f, iy, 1, "MINE PITS HERE HOLD", Widgets.Dim);
        iy += 18f;
        float chipX = x + 12f;
        foreach (var lode in ResourceSpots.Minable)
        {
            bool picked = ring.Ores.Contains(lode);
            var held = lode;
            chipX = Chip(chipX, iy, 24f,
                ResourceSpots.Display(lode), () =>
                {
                    // A click toggles the lode. If that empties the list, stone is added back, so
                    // a band always mines at least one thing.
                    if (!ring.Ores.Remove(held)) ring.Ores.Add(held);
                    if (ring.Ores.Count == 0) ring.Ores.Add(ResourceKind.Stone);
                }, picked ? new Vector4(0.16f, 0.34f, 0.26f, 1f) : Widgets.PanelLight);
        }
        iy += 32f;

        // The checklist takes the space between the lode chips and the bottom buttons.
        DrawRingChecklist(x + 12f, iy, w - 24f, (y + h - 34f) - iy - 10f, ring);

        // The width is measured from the longer of the two labels, so the button keeps its size
        // when the text changes.
        _w.Button(x + 12f, y + h - 34f, ButtonWidth("THE WORLD ENDS AT THE LAST RING"), 26f,
            book.EdgeOfTheWorld ? "THE WORLD ENDS AT THE LAST RING" : "THE WORLD GOES ON FOR EVER",
            () => book.EdgeOfTheWorld = !book.EdgeOfTheWorld,
            book.EdgeOfTheWorld ? Widgets.PanelLight : Widgets.Warn with { W = 0.4f });

        float saveW = ButtonWidth("SAVE WORLD");
        // Writes the ring book, then adopts it into WorldRings so the running world picks up the
        // saved rings.
        _w.Button(x + w - saveW - 12f, y + h - 34f, saveW, 26f, "SAVE WORLD", () =>
        {
            _rings.Save();
            WorldRings.Adopt(_rings);
            _status = "SAVED - THE WORLD USES THESE RINGS FROM NOW ON";
            SaveSound.Kept();
        }, new Vector4(0.14f, 0.30f, 0.20f, 1f));
        if (_status.Length > 0)
            _w.LabelRight(x + w - saveW - 24f, y + h - 26f, 1, _status, Widgets.Good);
    }

    /// <summary>
    /// A label with minus and plus buttons and the value centred between them. It returns the y for
    /// the next row, 28 px down.
    /// </summary>
    private float Stepper(float x, float y, string label, string shown, Action less, Action more)
    {
        _w.Label(x, y + 6f, 1, label, Widgets.Dim);
        float fx = x + 190f;
        _w.Button(fx, y, PartBarHeight, 24f, "-", less, Widgets.PanelLight);
        _w.LabelCentred(fx + 66f, y + 6f, 2, shown, Widgets.White);
        _w.Button(fx + 102f, y, PartBarHeight, 24f, "+", more, Widgets.PanelLight);
        return y + 28f;
    }

    // One list open at a time - which of the library's own entries are allowed to appear here.
    private enum RingList { Pois, Biomes, Items, Assets, Materials, Shapes, Vehicles }
    /// <summary>
    /// The list open in the checklist. It starts on POIs.
    /// </summary>
    private RingList _ringList;
    private int _ringListScroll;

    /// <summary>
    /// Draws nothing when less than 60 px is left. The lists are rebuilt every draw, and items and
    /// assets are sorted by ordinal id so rows keep their order. Materials leave out ores, which
    /// the lode chips already cover.
    /// </summary>
    private void DrawRingChecklist(float x, float y, float w, float h, RingSpec ring)
    {
        if (h < 60f) return;
        var lists = new (RingList List, string Name, List<string> Chosen, List<(string Id, string Display)> All)[]
        {
            (RingList.Pois, "POIS", ring.Pois,
                _pois.All.Select(p => (p.Id, p.Name)).ToList()),
            (RingList.Biomes, "BIOMES", ring.Biomes,
                Enum.GetNames<Biome>().Select(n => (n, n)).ToList()),
            (RingList.Items, "ITEMS", ring.Items,
                _items.All.OrderBy(i => i.Id, StringComparer.Ordinal).Select(i => (i.Id, i.Name)).ToList()),
            (RingList.Assets, "ASSETS", ring.Assets,
                _assets.All.OrderBy(a => a.Id, StringComparer.Ordinal)
                    .Select(a => (a.Id, a.Name.Length > 0 ? a.Name : a.Id)).ToList()),
            (RingList.Materials, "DROPPED/SOLD", ring.Materials,
                Enum.GetValues<ForgeMaterial>()
                    .Where(m => !ForgeMaterials.IsOre(m))
                    .Select(m => (m.ToString(), m.ToString())).ToList()),
            (RingList.Shapes, "SHAPES", ring.Archetypes,
                Enum.GetNames<Archetype>().Select(n => (n, n)).ToList()),
            (RingList.Vehicles, "MACHINES", ring.Vehicles,
                Enum.GetNames<VehicleKind>().Select(n => (n, n)).ToList()),
        };
        // Only machines treat an empty list as none. Every other list treats an empty list as all.
        bool noneWhenEmpty = _ringList == RingList.Vehicles;

        float chipX = x;
        foreach (var list in lists)
        {
            bool on = list.Chosen.Count > 0;
            string chipText = on ? $"{list.Name}: {list.Chosen.Count}/{list.All.Count}"
                : list.List == RingList.Vehicles ? $"{list.Name}: NONE" : $"{list.Name}: ALL";
            var held = list.List;
            chipX = Chip(chipX, y, 24f, chipText,
                () => { _ringList = held; _ringListScroll = 0; },
                _ringList == list.List ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        }
        // Picks the open list's name, chosen ids and entries from the table above.
        var (_, name, chosen, entries) = lists.First(l => l.List == _ringList);

        float top = y + 30f, height = h - 30f;
        _w.Ui.Rect(x, top, w, height, new Vector4(0.04f, 0.05f, 0.07f, 0.95f));
        _w.Label(x + 6f, top - 14f, 1, _ringList switch
        {
            RingList.Materials => "WHAT GEAR HERE MAY BE MADE OF - DROPPED, SOLD OR LOOTED",
            RingList.Shapes => "WHICH WEAPON SHAPES EXIST HERE AT ALL",
            RingList.Vehicles => "WHICH MACHINES A WRIGHT SELLS HERE - NONE MEANS NO WRIGHT",
            RingList.Pois => "WHICH POINTS OF INTEREST STAND HERE",
            RingList.Biomes => "WHICH BIOMES THIS RING IS MADE OF",
            RingList.Items => "WHICH NAMED ITEMS MAY APPEAR HERE",
            _ => "WHICH FURNISHINGS MAY APPEAR HERE",
        }, Widgets.Dim);

        // For machines an empty list means none and ALL is every entry ticked; elsewhere an
        // empty list means all.
        bool all = noneWhenEmpty
            ? entries.Count > 0 && chosen.Count(e => e.Length > 0) == entries.Count
            : chosen.Count == 0;
        string allLabel = all ? "[X] SELECT ALL" : "[ ] SELECT ALL";
        _w.Button(x + 6f, top + 6f, ButtonWidth(allLabel), 24f, allLabel, () =>
        {
            // Turning ALL off clears the list. Other lists also get an empty-string entry, which
            // the counts skip, so the list is non-empty and no longer reads as all. Turning ALL on
            // clears the other lists back to empty, while machines get every id written out.
            if (all)
            {
                chosen.Clear();
                if (!noneWhenEmpty) chosen.Add("");
            }
            else
            {
                chosen.Clear();
                if (noneWhenEmpty) chosen.AddRange(entries.Select(e => e.Id));
            }
        }, all ? new Vector4(0.16f, 0.34f, 0.26f, 1f) : Widgets.PanelLight);
        bool sold = noneWhenEmpty && chosen.Count(e => e.Length > 0) > 0;
        _w.LabelRight(x + w - 8f, top + 12f, 1, all && !noneWhenEmpty ? $"ANYTHING MAY - {entries.Count} IN THE LIBRARY"
            : sold ? $"{chosen.Count(e => e.Length > 0)} OF {entries.Count} ALLOWED"
            : noneWhenEmpty ? "NO MACHINES SOLD HERE - SO NO WRIGHT STANDS HERE" : $"{chosen.Count(e => e.Length > 0)} OF {entries.Count} ALLOWED",
            all ? Widgets.Dim : Widgets.Good);

        float listTop = top + PickW;
        // Rows of 26 px that fit below the select-all line, always at least one.
        int rows = Math.Max(1, (int)((top + height - 6f - listTop) / 26f));
        _ringListScroll = Math.Clamp(_ringListScroll, 0, Math.Max(0, entries.Count - rows));
        if (entries.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, listTop + 10f, 1, $"NO {name} EXIST YET.", Widgets.Dim);
            return;
        }
        for (int i = 0; i < rows && i + _ringListScroll < entries.Count; i++)
        {
            var (id, display) = entries[i + _ringListScroll];
            // With ALL on an ordinary list, every row shows ticked. Otherwise a row is ticked when
            // its id is in the chosen list, ignoring case.
            bool on = (all && !noneWhenEmpty) || chosen.Any(c => string.Equals(c, id, StringComparison.OrdinalIgnoreCase));
            string held = id;
            var chosenRef = chosen;
            var everyRef = entries;
            _w.Button(x + 6f, listTop, w - 26f, 23f, (on ? "[X]  " : "[ ]  ") + display.ToUpperInvariant(),
                () => { if (noneWhenEmpty) ToggleListed(chosenRef, held); else Toggle(chosenRef, everyRef, held); },
                on ? new Vector4(0.13f, 0.24f, 0.19f, 1f) : Widgets.PanelLight);
            listTop += 26f;
        }
        _w.ScrollTrack(x + w - 14f, top + PickW, rows * 26f - 3f, rows, entries.Count, _ringListScroll);
    }

    /// <summary>Tick one entry, keeping the world's own way of writing ALL - an empty
    /// permission list - so ticking every entry of a book that ships "all" is no change at
    /// all, and unticking the last one of the rest means every record instead of none.</summary>
    internal static void Toggle(List<string> chosen, List<(string Id, string Display)> all, string id)
    {
        // For example, with entries A, B and C and an empty list, ticking B stores [A, C]. Ticking
        // B again gives [A, C, B], which reaches three and clears back to empty.
        if (chosen.Count == 0)
        {
            chosen.AddRange(all.Select(e => e.Id).Where(e => !string.Equals(e, id, StringComparison.OrdinalIgnoreCase)));
            return;
        }
        int at = chosen.FindIndex(c => string.Equals(c, id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) chosen.RemoveAt(at);
        else chosen.Add(id);
        // Only non-empty ids count towards the total, so an empty-string entry alone never
        // collapses the list.
        if (chosen.Count(c => c.Length > 0) >= all.Count) chosen.Clear();
    }

    // For a list where empty means none, a tick only adds or removes the one id.
    private static void ToggleListed(List<string> chosen, string id)
    {
        // There is no collapse here, so ticking every machine keeps the full list written out.
        int at = chosen.FindIndex(c => string.Equals(c, id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) chosen.RemoveAt(at);
        else chosen.Add(id);
    }

    // Hand-drawn disc and circle.
    private void Disc(float cx, float cy, float radius, Vector4 fill)
    {
        // Horizontal strips about 3 px tall, at least 8 of them. Each strip is as wide as the
        // circle's chord at its middle. A radius of 60 gives 40 strips.
        int strips = Math.Max(8, (int)(radius * 2f / 3f));
        float step = radius * 2f / strips;
        for (int i = 0; i < strips; i++)
        {
            float dy = -radius + step * (i + 0.5f);
            float half = MathF.Sqrt(MathF.Max(0f, radius * radius - dy * dy));
            // Each strip is half a pixel taller than its step, so neighbouring strips overlap and
            // leave no seam.
            _w.Ui.Rect(cx - half, cy + dy - step * 0.5f, half * 2f, step + 0.5f, fill);
        }
    }

    private void Circle(float cx, float cy, float radius, Vector4 tint)
    {
        // At least 24 dots, and about 0.9 dots per pixel of radius. Each dot is a 2.5 px square
        // centred near the point on the circle.
        int dots = Math.Max(24, (int)(radius * 0.9f));
        for (int i = 0; i < dots; i++)
        {
            float angle = i / (float)dots * MathF.PI * 2f;
            _w.Ui.Rect(cx + MathF.Cos(angle) * radius - 1f, cy + MathF.Sin(angle) * radius - 1f,
                2.5f, 2.5f, tint);
        }
    }

    /// <summary>
    /// Brightens the RGB channels by the same amount, capped at 1, and keeps alpha unchanged.
    /// </summary>
    private static Vector4 Lift(Vector4 colour, float by)
        => new(MathF.Min(1f, colour.X + by), MathF.Min(1f, colour.Y + by),
            MathF.Min(1f, colour.Z + by), colour.W);

    // On the radius part the wheel scrolls the ring checklist.
    private bool RadiusScroll(float delta)
    {
        // Returning true tells OnScroll the wheel is used up. On the radius part, the biome list
        // and picker offsets never move.
        if (_part != Part.Radius) return false;
        // The delta is already a sign, so rounding changes nothing here and the list moves one row
        // per event.
        _ringListScroll = Math.Max(0, _ringListScroll - (int)MathF.Round(delta));
        return true;
    }
}
