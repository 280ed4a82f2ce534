/*
 * Keeps one point of interest open at a time as a JSON deep copy of its stored blueprint, edits
 * that copy in place from pointer and key input, and writes a fresh copy back to the point
 * database only when the save checks pass. Unsaved work is found by comparing a fingerprint of the
 * open copy with the one taken when it was opened or last saved. Each edit first pushes a clone
 * onto a bounded undo list, which Ctrl+Z pops. A pointer press decides whether the gesture is a
 * view orbit, a plot rectangle or a painted stroke. Moves then extend it, and release finishes it;
 * right presses erase, lift plots, draw walls or drop the held tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Farlands;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The POINT OF INTEREST FORGE: the list of saved points, and the form for building
/// one as a block plan, painted onto the view of the point with the form's tools and
/// saved back to the point database.
/// </summary>
public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    // THE PLOT RECT BOX: the first PRESS of the stroke marks a corner and release
    // DRAWS the rectangle between the two. Past MaxPlotBox cells the rect ISN'T DRAWN.
    private (int, int)? _plotFrom;
    /// <summary>
    /// 1600 cells is, for example, a 40 by 40 rectangle; 41 by 40 (1640) is refused both by the
    /// live preview in AddPlots and by AddPlotBox.
    /// </summary>
    internal const int MaxPlotBox = 1600;
    private PoiDatabase _pois;

    private DungeonDatabase _dungeons;

    private MobDatabase _mobs;

    private ItemDatabase _items;

    private AssetDatabase _assets;
    private readonly Widgets _w;
    private readonly TimedNotice _notice;

    /// <summary>The point open in the pane, a copy until it is saved.</summary>
    private PoiBlueprint? _open;
    /// <summary>
    /// Id of the stored point being edited, or null for a new point; SaveCurrent then mints an id
    /// from the name and keeps it here, so later saves overwrite the same entry.
    /// </summary>
    private string? _editingId;
    /// <summary>
    /// Fingerprint taken at open or last save; it stays empty for a new point, so a freshly made
    /// point always counts as unsaved.
    /// </summary>
    private string _savedPrint;
    private int _listScroll;
    private bool _renaming;
    private bool _confirmingDelete;
    private int _screenWidth;
    private LootEntry? _pickingLoot;
    private readonly ItemSearchPicker _lootSearch;

    // WHICH KIND THIS POINT IS: a new point opens this choice first.
    private bool _choosingSize;
    private const int UndoDepth = 32;
    /// <summary>
    /// Newest snapshot sits at index 0; once UndoDepth is passed the oldest, at the end, is
    /// dropped.
    /// </summary>
    private readonly List<PoiBlueprint> _undo;

    private ResourceKind _heldResource;
    private PoiForgeScreen.PoiTool _tool;
    private (string Structure, int Rotation)? _held;

    // The spot under the shoulder's eye, on the plan.
    private (int, int)? _cursor;
    private int _brush;
    private bool _strokeOpen;
    private (int, int)? _paintFrom;
    private (int, int)? _wallFrom;
    private string _heldAssetId;
    private string _heldChestId;
    private string _heldPitAsset;
    private bool _heldRingOre;
    private int _heldRotation;
    private GeomShape _shape;
    private int _stampW;
    private int _stampH;
    private int _stampD;
    private int _stampDir;
    private bool _pickingAsset;
    private bool _pickingChest;
    private bool _pickingShape;
    private bool _pickingBuilding;
    private int _assetScroll;
    private int _shapeScroll;
    private int _buildingScroll;
    private bool _pickingInterior;
    private int _interiorScroll;
    private string _assetFilter;
    private int _contentsPage;
    /// <summary>The last page the contents scroll to: the one whose rows end the column.</summary>
    private int _contentsLastPage;
    private Vector2 _viewOrigin;
    private float _viewScale;
    private float _zoom;
    private (float, float, float, float) _viewport;

    /// <summary>
    /// Starting orbit angles; pitch drags are clamped between MinPitch and 1.45 in OnPointerMove.
    /// </summary>
    private const float DefaultYaw = 0.8f, DefaultPitch = 1.0f;
    private const float MinPitch = 0.25f;
    /// <summary>
    /// A press must travel more than 4 pixels (compared squared, against 16) before it counts as a
    /// drag rather than a click.
    /// </summary>
    private const float DragThreshold = 4;
    private float _yaw, _pitch;
    private bool _dragging;
    private bool _dragMoved;
    private Vector2 _dragFrom;
    private readonly List<PoiPieces.Facet> _facets;
    private bool _fitPending;

    private BlockType _stampBlock;

    private const int DetailBudget = 20000;

    private int _coarseFactor = 1;
    private string _coarseFor = "";

    private readonly PoiPieces.GhostCache _ghost;

    private const float FoeMarkerTall = 3.6f;

    private PoiBoss? _namingBoss;

    private const int BossNameMax = 22;

    private IReadOnlyList<string> _bossSongs;

    private const float BossMarkerTall = 3.6f;
    private const float IslandZoom = 0.5f;
    private IslandGhost? _islandGhost;
    private int _islandGhostSample;
    private long _islandGhostCheckedAt;
    private string? _islandProblem;
    private long _islandProblemAt;

    /// <summary>
    /// The snapshot is taken at the press, so the whole rectangle undoes as one step; with no point
    /// open or the cursor off the plan nothing starts.
    /// </summary>
    private void BeginPlot()
    {
        if (_open == null || _cursor is not { } at) return;
        Snapshot();
        _plotFrom = at;
    }

    /// <summary>
    /// The cursor at release is the opposite corner; if it is null no cells are added, but
    /// _plotFrom is still cleared so later moves are not held back by the plot check.
    /// </summary>
    private void FinishPlot()
    {
        if (_open is { } poi && _plotFrom is { } from && _cursor is { } to)
        {
            AddPlotBox(poi, from, to);
        }
        _plotFrom = null;
    }

    /// <summary>
    /// Corners are put in order, so either drag direction works, and the count of new cells is
    /// returned (0 when too large). Corners (3,5) and (1,2) give x 1..3 and z 2..5, 3 by 4 = 12
    /// cells.
    /// </summary>
    internal static int AddPlotBox(
        PoiBlueprint poi, (int, int) a, (int, int) b)
    {
        int x0 = Math.Min(a.Item1, b.Item1);
        int x1 = Math.Max(a.Item1, b.Item1);
        int z0 = Math.Min(a.Item2, b.Item2);
        int z1 = Math.Max(a.Item2, b.Item2);
        // Both edges are inclusive, hence the +1 on each side.
        if ((x1 - x0 + 1) * (z1 - z0 + 1) > MaxPlotBox) return 0;
        var seen = new HashSet<(int, int)>(poi.Plots
            .Select(c => (c.X, c.Z)));
        int added = 0;
        for (int z = z0; z <= z1; z++)
        {
            for (int x = x0; x <= x1; x++)
            {
                // HashSet.Add is false for a cell already in Plots, so dragging over existing
                // plots adds only the missing cells.
                if (!seen.Add((x, z))) continue;
                poi.Plots.Add(new PoiCell { X = x, Z = z });
                added++;
            }
        }
        return added;
    }

    /// <summary>LIFT ONE PLOT THE WHOLE WAY UP - every cell connected to the one the
    /// press landed on, and NOTHING else. Returns the cells taken.</summary>
    internal static int LiftPlotAt(PoiBlueprint poi, (int, int) spot)
    {
        // Plot cells indexed by position, so each neighbour test is a lookup rather than a scan.
        var at = poi.Plots.ToDictionary(c => (c.X, c.Z));
        if (!at.ContainsKey(spot)) return 0;
        // Breadth-first flood over the four side neighbours only; gone doubles as the visited set,
        // so each cell is queued once.
        var gone = new HashSet<(int, int)> { spot };
        var pending = new Queue<(int, int)>();
        pending.Enqueue(spot);
        while (pending.Count > 0)
        {
            var (x, z) = pending.Dequeue();
            foreach (var next in new (int, int)[]
                { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
            {
                if (!at.ContainsKey(next) || !gone.Add(next)) continue;
                pending.Enqueue(next);
            }
        }
        // An L of 5 cells is lifted whole, while a plot touching it only at a corner stays.
        poi.Plots.RemoveAll(c => gone.Contains((c.X, c.Z)));
        return gone.Count;
    }

    /// <summary>
    /// Painted plots are drawn first, then, during a plot drag, the rectangle from the press corner
    /// to the cursor as a preview in its own fill.
    /// </summary>
    private void AddPlots(PoiBlueprint poi)
    {
        AddPaintedCells(poi.Plots, PlotFill, PoiForgeScreen.PoiTool.Plots);
        if (_plotFrom is not (int sx, int sz) || _cursor is not (int cx, int cz)) return;
        int x0 = Math.Min(sx, cx), x1 = Math.Max(sx, cx);
        int z0 = Math.Min(sz, cz), z1 = Math.Max(sz, cz);
        // The same size rule as AddPlotBox, so the preview never shows a rectangle that release
        // would refuse.
        if ((x1 - x0 + 1) * (z1 - z0 + 1) > MaxPlotBox) return;
        var rect = new List<PoiCell>();
        for (int z = z0; z <= z1; z++)
        {
            for (int x = x0; x <= x1; x++) rect.Add(new PoiCell { X = x, Z = z });
        }
        AddPaintedCells(rect, PlotBoxFill, PoiForgeScreen.PoiTool.Plots);
    }

    public PoiForgeScreen(
        Widgets widgets, PoiDatabase pois, DungeonDatabase dungeons,
        MobDatabase mobs, ItemDatabase items, AssetDatabase assets)
    {
        _pois = pois;
        _dungeons = dungeons;
        _mobs = mobs;
        _items = items;
        _assets = assets;
        _w = widgets;
        _notice = new TimedNotice();
        _savedPrint = "";
        // Starting width; OnScroll uses it to place the form column for its hit test.
        _screenWidth = 1920;
        _lootSearch = new ItemSearchPicker(widgets);
        _undo = new List<PoiBlueprint>();
        _heldResource = ResourceKind.Stone;
        _brush = 2;
        _heldAssetId = "";
        _heldChestId = "loot_chest_common";
        _heldPitAsset = ResourceSpots.PitAsset(ResourceKind.Stone);
        _stampW = 6;
        _stampH = 4;
        _stampD = 6;
        _assetFilter = "ALL";
        _viewScale = 2f;
        _zoom = 1f;
        _yaw = DefaultYaw;
        _pitch = DefaultPitch;
        _facets = new List<PoiPieces.Facet>();
        _stampBlock = BlockType.Cobble;
        _ghost = new PoiPieces.GhostCache();
        _islandGhostSample = 1;
    }

    public event Action? CloseRequested;
    public event Action? BackRequested;
    public event Action<string>? StartInstanceRequested;
    public event Action<PoiBuilding>? FurnishInteriorRequested;

    /// <summary>
    /// True while any of the three text inputs is open; OnKeyDown and OnCharacter route keys to
    /// those inputs before anything else.
    /// </summary>
    public bool IsTyping => _renaming || _pickingLoot != null || _namingBoss != null;

    public void Update(float dt)
    {
        _notice.Tick(dt);
    }

    /// <summary>
    /// An open point whose fingerprint differs from the one taken at open or save.
    /// </summary>
    public bool HasUnsavedWork => _open != null && ForgeChrome.Fingerprint(_open) != _savedPrint;

    public bool TrySaveWork() => SaveCurrent();

    public void DiscardWork() => ReturnToList();

    public void ShowNotice(string line) => _notice.Show(line, 3f);

    /// <summary>
    /// These internal members drive the same private paths as the screen's own input, and read its
    /// state, from outside the class.
    /// </summary>
    internal void EditForChecks(PoiBlueprint poi) => StartEditing(poi);

    internal PoiBlueprint? OpenForChecks => _open;

    /// <summary>
    /// Recreates the state before a new point exists: nothing open and the kind choice showing.
    /// </summary>
    internal void ChooseKindForChecks()
    {
        _open = null;
        _choosingSize = true;
    }

    internal void StartNewForChecks(PoiSize size, PoiHabitat habitat) =>
        StartNew(size, habitat);

    internal bool SaveForChecks() => SaveCurrent();

    internal (int, int)? CursorForChecks => _cursor;

    internal (float, float, float, float) ViewportForChecks => _viewport;

    /// <summary>
    /// Calls Load on both databases and resets thumbnails, then closes any open point without
    /// keeping its edits.
    /// </summary>
    public void OpenedFromPortal()
    {
        _pois.Load();
        _dungeons.Load();
        StructureThumbnail.Reset();
        _open = null;
        _editingId = null;
    }

    /// <summary>
    /// Clears every edit mode and the undo list; unsaved edits are dropped, which is what
    /// DiscardWork relies on.
    /// </summary>
    public void ReturnToList()
    {
        _open = null;
        _editingId = null;
        _renaming = false;
        _namingBoss = null;
        _confirmingDelete = false;
        _savedPrint = "";
        DropHeld();
        _undo.Clear();
    }

    /// <summary>
    /// Edits a clone, so the database copy is untouched until SaveCurrent; the fingerprint comes
    /// from that clone, so an untouched point reports no unsaved work.
    /// </summary>
    private void StartEditing(PoiBlueprint poi)
    {
        _open = Clone(poi);
        _editingId = poi.Id;
        _renaming = false;
        _namingBoss = null;
        _confirmingDelete = false;
        _savedPrint = ForgeChrome.Fingerprint(_open);
        _undo.Clear();
        ResetView();
        _islandGhost = null;
    }

    /// <summary>
    /// The default name goes by habitat first, then size: islands split into islet and island, sky
    /// ignores size, land splits by size. The id stays empty until the first save.
    /// </summary>
    private void StartNew(PoiSize size, PoiHabitat habitat = PoiHabitat.Land)
    {
        _choosingSize = false;
        _open = new PoiBlueprint
        {
            Id = "",
            Name = habitat == PoiHabitat.Island
                ? (size == PoiSize.Micro ? "New Farlands Islet" : "New Farlands Island")
                : habitat == PoiHabitat.Sky
                    ? "New Micro Sky Point of Interest"
                    : size == PoiSize.Micro ? "New Micro Point of Interest" : "New Point of Interest",
            Tier = 2,
            Size = size,
            Habitat = habitat,
        };
        _editingId = null;
        _savedPrint = "";
        _undo.Clear();
        ResetView();
        _islandGhost = null;
    }

    public static string SizeLabel(PoiSize size) =>
        size == PoiSize.Micro ? "MICRO" : "FULL SIZE";

    public static string KindLabel(PoiBlueprint poi)
    {
        if (poi.IsIsland) return poi.IsMicro ? "ISLET" : "ISLAND";
        return poi.IsSky ? "MICRO - SKY" : SizeLabel(poi.Size);
    }

    /// <summary>
    /// A round trip through JSON gives a deep copy holding whatever the serializer writes.
    /// </summary>
    private static PoiBlueprint Clone(PoiBlueprint poi) =>
        JsonSerializer.Deserialize<PoiBlueprint>(JsonSerializer.Serialize(poi))!;

    /// <summary>
    /// Doors, then sky, then island rules are checked in that order; the first failure shows its
    /// message and returns false with nothing stored.
    /// </summary>
    private bool SaveCurrent()
    {
        if (_open == null) return false;
        if (_open.Doors.Any(d => d.Dungeon.Length == 0 || _dungeons.Find(d.Dungeon) == null))
        {
            _notice.Show("A DOOR NAMES NO DUNGEON - PICK ONE ON ITS CARD", 3f);
            SaveSound.NotKept();
            return false;
        }
        string? skyProblem = _open.SkyProblem();
        if (skyProblem != null)
        {
            _notice.Show(skyProblem, 3.5f);
            SaveSound.NotKept();
            return false;
        }
        string? islandProblem = _open.IslandProblem();
        if (islandProblem != null)
        {
            _notice.Show(islandProblem, 3.5f);
            SaveSound.NotKept();
            return false;
        }
        // After the first save the minted id is kept in _editingId, so a later rename does not
        // create a second entry.
        string id = _editingId ?? MakeId(_open.Name);
        _open.Id = id;
        _open.NormaliseIsland();
        // A clone is stored, so further edits to _open do not reach the database until the next
        // save.
        _pois.Save(Clone(_open));
        _editingId = id;
        _savedPrint = ForgeChrome.Fingerprint(_open);
        // The message is picked by story first, then island (noting ignored cliffs), sky, bridges,
        // and finally whether the chances are balanced.
        _notice.Show(
            _open.Story ? "SAVED - THE STORY LAYS IT, NEVER THE WILDS"
            : _open.IsIsland
                ? (_open.Cliffs.Count > 0
                    ? "SAVED - THE ISLAND IS THE GROUND: YOUR CLIFF LINE IS IGNORED"
                    : "SAVED - ONLY THE ISLANDS OF RING 5 CARRY IT, NEVER THE WILDS")
            : _open.IsSky ? "SAVED - ONLY THE HOST PLATES OF RING 5 STAND IT, NEVER THE WILDS"
            : _open.Bridges ? $"SAVED - NEW WORLDS STAND IT BESIDE {_pois.ChanceOf(_open)}% OF RIVER BRIDGES"
            : _pois.ChancesBalanced() ? "SAVED - NEW WORLDS SCATTER IT INTO THE WILDS"
            : $"SAVED - SHARES TOTAL {_pois.TotalChance()}%, WEIGHED AGAINST EACH OTHER",
            3.5f);
        SaveSound.Kept();
        return true;
    }

    /// <summary>
    /// "Old Mill!" becomes "old_mill_", trimmed to "old_mill", then "poi_old_mill"; if taken,
    /// "poi_old_mill_2", "_3" and so on. A name with no letters or digits becomes "poi", and
    /// "Poison Well" stays "poison_well" because it already starts with "poi".
    /// </summary>
    private string MakeId(string name)
    {
        string stem = new string(name.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        if (stem.Length == 0) stem = "poi";
        if (!stem.StartsWith("poi", StringComparison.Ordinal)) stem = "poi_" + stem;
        string id = stem;
        for (int n = 2; _pois.Find(id) != null; n++) id = $"{stem}_{n}";
        return id;
    }

    public void SyncInteriorChests(PoiBuilding placement)
    {
        if (_open is { } poi) PoiBindings.SyncInteriorChests(poi, placement);
    }

    private void Snapshot()
    {
        if (_open == null) return;
        _undo.Insert(0, Clone(_open));
        if (_undo.Count > UndoDepth) _undo.RemoveAt(_undo.Count - 1);
    }

    /// <summary>
    /// The snapshot object itself becomes the open point; it is already a clone and leaves the
    /// list, so no redo is kept.
    /// </summary>
    private void UndoLast()
    {
        if (_open == null || _undo.Count == 0) return;
        _open = _undo[0];
        _undo.RemoveAt(0);
        _notice.Show("UNDONE", 1.2f);
    }

    /// <summary>
    /// Loot search, boss naming and renaming take keys first; Escape then closes a picker, drops
    /// the held tool, asks to go back, or asks to close, in that order.
    /// </summary>
    public void OnKeyDown(Key key, bool ctrl = false)
    {
        if (_pickingLoot != null)
        {
            if (key == Key.Backspace) _lootSearch.Erase();
            if (key == Key.Escape) ClosePickers();
            return;
        }
        if (BossNameKey(key)) return;
        if (_renaming)
        {
            if (key == Key.Backspace && _open?.Name is { Length: > 0 } name)
            {
                _open.Name = name.Substring(0, name.Length - 1);
            }
            // Enter and Escape both end renaming, and the typed name is kept either way.
            if (key is Key.Escape or Key.Enter) _renaming = false;
            return;
        }
        if (key == Key.Escape)
        {
            if (ClosePickers()) return;
            if (_held != null || _tool != PoiForgeScreen.PoiTool.None)
            {
                DropHeld();
                return;
            }
            if (_open != null)
            {
                BackRequested?.Invoke();
                return;
            }
            CloseRequested?.Invoke();
            return;
        }
        if (ctrl && key == Key.Z && _open != null) UndoLast();
        if (key == Key.R) RotateHeld();
    }

    public void OnCharacter(char c)
    {
        if (_pickingLoot != null)
        {
            _lootSearch.Type(c);
            return;
        }
        if (BossNameCharacter(c)) return;
        // Names stop at 26 characters, and control characters are never added.
        if (!_renaming || _open == null || _open.Name.Length >= 26) return;
        if (!char.IsControl(c)) _open.Name += c;
    }

    /// <summary>
    /// Only the sign of the delta counts, so one notch moves one row or page whatever the wheel
    /// reports.
    /// </summary>
    public void OnScroll(float delta)
    {
        if (_open == null)
        {
            _listScroll = Math.Max(0, _listScroll - MathF.Sign(delta));
            return;
        }
        if (_pickingLoot != null)
        {
            _lootSearch.Scroll(delta);
            return;
        }
        if (_pickingAsset)
        {
            _assetScroll = Math.Max(0, _assetScroll - MathF.Sign(delta));
            return;
        }
        if (_pickingShape)
        {
            _shapeScroll = Math.Max(0, _shapeScroll - MathF.Sign(delta));
            return;
        }
        if (_pickingBuilding)
        {
            _buildingScroll = Math.Max(0, _buildingScroll - MathF.Sign(delta));
            return;
        }
        if (_pickingInterior)
        {
            _interiorScroll = Math.Max(0, _interiorScroll - MathF.Sign(delta));
            return;
        }
        float formX = GmTools.FormX + GmTools.Origin(_screenWidth);
        // The form column is 408 pixels wide; scrolling over it pages the contents instead of
        // zooming.
        if (_w.Mouse.X >= formX && _w.Mouse.X <= formX + 408f
            && _w.Mouse.Y >= GmTools.FormY && _w.Mouse.Y <= GmTools.FormY + GmTools.FormH)
        {
            _contentsPage = Math.Clamp(_contentsPage - (int)MathF.Sign(delta), 0, _contentsLastPage);
            return;
        }
        // Island reach widens the zoom range: reach 160 allows 0.2 and reach 320 allows 0.4; other
        // points stop at 0.45. Each notch multiplies or divides by 1.12, up to 3.5.
        float minZoom = _open.IsIsland ? 0.2f * _open.EditorReach / 160f : 0.45f;
        _zoom = Math.Clamp(_zoom * MathF.Pow(1.12f, MathF.Sign(delta)), minZoom, 3.5f);
    }

    public void OnPointerDown(Vector2 position)
    {
        GmHold.PointerDown(position);
        _dragFrom = position;
        _dragMoved = false;
        // A drag starts only inside the view, with a point open and no picker showing; any other
        // press is left for the click on release.
        _dragging = _open != null && InViewport(position) && !AnyPickerOpen;
        if (_dragging && _tool == PoiForgeScreen.PoiTool.Plots) BeginPlot();
        if (_dragging && _tool is PoiForgeScreen.PoiTool.Roads or PoiForgeScreen.PoiTool.Trees or PoiForgeScreen.PoiTool.Cliffs)
        {
            Snapshot();
            _strokeOpen = true;
            _paintFrom = null;
        }
    }

    public void OnPointerMove(Vector2 position)
    {
        _w.SetMouse(position);
        // The cursor is cleared whenever a picker is open, so painting and previews stop under it.
        _cursor = _open == null || !InViewport(position) || AnyPickerOpen
            ? null
            : PlanePointUnder(position);
        if (!_dragging) return;
        Vector2 moved = position - _dragFrom;
        if (moved.LengthSquared() > DragThreshold * DragThreshold) _dragMoved = true;
        // During a plot drag only the cursor moves; the rectangle follows it, with no painting or
        // orbit.
        if (_plotFrom != null) return;
        if (_strokeOpen)
        {
            if (_cursor is { } at)
            {
                if (_paintFrom is { } from && from != at)
                {
                    // Cells between the last painted cell and this one are filled in with integer
                    // steps: from (0,0) to (5,2) gives (1,0), (2,0), (3,1), (4,1), (5,2). The cap
                    // of 64 spaces the points out on very long jumps.
                    int steps = Math.Min(64, Math.Max(
                        Math.Abs(at.Item1 - from.Item1), Math.Abs(at.Item2 - from.Item2)));
                    for (int i = 1; i <= steps; i++)
                    {
                        PaintAt((from.Item1 + (at.Item1 - from.Item1) * i / steps,
                            from.Item2 + (at.Item2 - from.Item2) * i / steps));
                    }
                }
                else
                {
                    // The first cell of a stroke, or a cursor that has not left its cell.
                    PaintAt(at);
                }
                _paintFrom = at;
            }
            return;
        }
        if (_dragMoved)
        {
            // 100 pixels across turns 1 radian of yaw; moving _dragFrom each time makes every move
            // add only its own step.
            _yaw += moved.X * 0.01f;
            _pitch = Math.Clamp(_pitch + moved.Y * 0.008f, MinPitch, 1.45f);
            _dragFrom = position;
        }
    }

    public void OnPointerUp(Vector2 position)
    {
        bool held = GmHold.PointerUp();
        bool stroke = _strokeOpen;
        // Stroke state is cleared before any branch, so no stroke outlives the release.
        _strokeOpen = false;
        _paintFrom = null;
        if (!_dragging)
        {
            // Presses outside the view become widget clicks unless GmHold reports a hold.
            if (!held) _w.Click(position, false);
            return;
        }
        _dragging = false;
        if (_plotFrom != null)
        {
            FinishPlot();
            return;
        }
        if (stroke)
        {
            // A stroke that never moved has painted nothing yet, so the release paints the one
            // cell.
            if (!_dragMoved && _cursor is { } at) PaintAt(at);
            return;
        }
        // A still press in the view is a widget click; a moved drag was only an orbit.
        if (!_dragMoved && !held) _w.Click(position, false);
    }

    public void OnPointerRightDown(Vector2 position)
    {
        if (AnyPickerOpen) return;
        if (_held == null && _tool is PoiForgeScreen.PoiTool.Walls or PoiForgeScreen.PoiTool.Gates)
        {
            if (_open is { } poi && InViewport(position) && PlanePointUnder(position) is { } spot)
            {
                if (_tool == PoiForgeScreen.PoiTool.Walls)
                {
                    Snapshot();
                    // Each right press draws from the last wall point to this one, chaining
                    // segments; the first press has no previous point.
                    poi.DrawWall(_wallFrom, spot, true);
                    _wallFrom = spot;
                    return;
                }
                // A gate is marked only when WallGateToLift reports Removed, and the snapshot is
                // taken only then, so no empty undo step is pushed.
                if (poi.WallGateToLift(spot).Item1 == PoiBlueprint.WallGateMark.Removed)
                {
                    Snapshot();
                    poi.MarkWallGate(spot, true);
                }
            }
            return;
        }
        if (_held == null && _tool == PoiForgeScreen.PoiTool.Plots)
        {
            if (_open is { } poi && InViewport(position) && PlanePointUnder(position) is { } at
                && poi.Plots.Any(c => c.X == at.Item1 && c.Z == at.Item2))
            {
                Snapshot();
                LiftPlotAt(poi, at);
            }
            return;
        }
        // A held structure or any tool other than the painting ones is dropped by a right press.
        if (_held != null || _tool is not (PoiForgeScreen.PoiTool.None or PoiForgeScreen.PoiTool.Roads
                or PoiForgeScreen.PoiTool.Trees or PoiForgeScreen.PoiTool.Cliffs))
        {
            DropHeld();
            return;
        }
        if (_tool is PoiForgeScreen.PoiTool.Roads or PoiForgeScreen.PoiTool.Trees or PoiForgeScreen.PoiTool.Cliffs)
        {
            if (_open != null && InViewport(position) && PlanePointUnder(position) is { } cell)
            {
                Snapshot();
                EraseAt(cell);
            }
            return;
        }
        // With no tool held, the right press goes to the widgets.
        _w.ClickRight(position);
    }

    /// <summary>
    /// A minus button, a label centred in the gap and a plus button, 78 pixels across in all.
    /// </summary>
    private void Step(float x, float y, string label, Action down, Action up)
    {
        _w.Button(x, y, 16f, 16f, "-", down, Widgets.PanelLight, true);
        _w.LabelCentred(x + 39f, y + 4f, 1, label, null);
        _w.Button(x + 62f, y, 16f, 16f, "+", up, Widgets.PanelLight, true);
    }

    /// <summary>
    /// Null means no override, shown dimmed as "-". Plus from null sets big, and minus reaching
    /// zero or below clears it: with small 0.5 and big 2, null goes to 2 then 2.5, and 0.5 minus
    /// 0.5 goes back to null. Value is the one read when the row was drawn.
    /// </summary>
    private void OverrideStep(
        float x, float y, string name, float? value, Action<float?> set, float small, float big)
    {
        _w.Button(x, y, 14f, 14f, "-", () =>
        {
            if (value is not float current) return;
            Snapshot();
            set(current - small <= 0f ? null : current - small);
        }, Widgets.PanelLight, true);
        _w.LabelCentred(x + 46f, y + 3f, 1,
            name + " " + (value is float shown ? shown.ToString("0.#") : "-"),
            value == null ? Widgets.Dim : Widgets.White);
        _w.Button(x + 78f, y, 14f, 14f, "+", () =>
        {
            Snapshot();
            set(value == null ? big : value.Value + small);
        }, Widgets.PanelLight, true);
    }
}
