using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The dungeon forge's state: the libraries it reads and writes, the dungeon open on the bench and
/// the room open in the geometry editor, the camera, the shelves and pickers, and what the screen
/// says back.
/// </summary>
public sealed partial class DungeonForgeScreen : IForgeTab
{
    // ---- the libraries ----
    private readonly Widgets _w;
    private readonly DungeonDatabase _dungeons;
    private readonly DungeonRoomDatabase _rooms;
    private readonly MobDatabase _mobs;
    private readonly ItemDatabase _items;
    private readonly AssetDatabase _assets;
    private readonly TimedNotice _notice = new();
    private readonly LootPanel _lootPanel;
    private readonly MusicPanel _musicPanel;
    private readonly RoomPickPanel _roomPick;

    // ---- the dungeon on the bench ----
    private DungeonBlueprint? _open;
    private string? _editingId;
    private string _savedPrint = "";
    private int _selectedRoom;
    private bool _renaming;
    private DungeonBoss? _namingBoss;
    private int _listScroll, _roomScroll, _contentsPage, _bossScroll, _bossRowCount;
    private (float X, float Y, float W, float H) _bossListRect;
    private int _screenWidth = 1920;
    /// <summary>The room each step first held, so swapping round comes back to it.</summary>
    private readonly Dictionary<DungeonRoomRef, string> _swapHome = new();
    private DungeonLayout? _layoutCache;
    private string? _layoutKey;

    // ---- the camera ----
    private float _yaw = 0.8f, _pitch = 0.6f, _zoom = 1f, _viewScale = 8f;
    private Vector2 _viewOrigin;
    private Vector3 _centre;
    private (float X, float Y, float W, float H) _viewport;
    private bool _orbiting, _orbitMoved;
    private Vector2 _orbitFrom;
    private readonly List<Facet> _facets = new();
    private readonly List<(Vector2 At, string Text, Vector4 Color)> _labels = new();
    private readonly List<(Vector3 Min, Vector3 Max, Vector3 Color)> _overviewBlocks = new();

    // ---- the room in the geometry editor ----
    private DungeonRoomBlueprint? _geom;
    private int _geomRoomIndex = -1;
    private Dictionary<(int X, int Y, int Z), BlockType>? _geomCells;
    private readonly HashSet<(int X, int Z)> _geomPits = new();
    private readonly HashSet<(int X, int Z)> _geomDefaultFloor = new();
    private readonly List<(List<AssetCellData> Cells, HashSet<(int X, int Z)> Pits, HashSet<(int X, int Z)> Defaults)> _geomUndo = new();
    private List<RoomMarker>? _geomMarkersAtOpen;
    private string? _roomNameDraft;
    private GeomTool _geomTool = GeomTool.Build;
    private BlockType _geomBlock = BlockType.Cobble;
    private int _geomMarker;
    private int _geomAssetRot;
    private string _geomAssetId = "";
    private string? _geomChestId = "loot_chest_common";
    private string _geomAssetFilter = "ALL";
    private bool _geomPickingAsset, _geomPickingChest, _geomPickingShape;
    private int _geomAssetScroll, _geomShapeScroll, _geomShelfScroll;
    private GeomShape _geomShape;
    private int _stampW = 6, _stampH = 4, _stampD = 6, _stampDir;
    private int _geomTrapKind, _geomTrapRot;
    private bool _geomTrapTurned;
    private (int X, int Y, int Z, float Depth)? _geomHover;
    private (float, float, float, float) _geomShelfRect;
    private float _geomShelfFootY;
    private readonly List<(BlockType Block, float Y, float H)> _geomShelfShown = new();
    private readonly List<(float X0, float Y0, float Z0, float X1, float Y1, float Z1)> _geomDoors = new();
    private string _geomDoorKey = "";
    private int _propCellBudget, _trapQuadBudget;
    private Vector4 _shellFill;
    private int _shellBands;

    // ---- fixed measures ----
    private const int GeomUndoDepth = 32;
    private const int BossNameMax = 22;
    private const float ShelfTightest = 12f, ShelfRoomy = 18f;
    private const float ContentsCardWidth = 300f, ChestCardHeight = 96f, SpawnerCardHeight = 148f;
    private const int PropCellsPerFrame = 24000, TrapQuadsPerFrame = 6000;
    // Depths push flat pieces behind the upright ones drawn over them: the shell furthest, then
    // its lines, then the floor, then a pit's floor.
    private const float ShellDepth = -2000f, ShellLineDepth = -1990f, FloorDepth = -1000f, PitDepth = -1200f;

    private static readonly float[] RespawnSteps = { 30f, 60f, 120f, 180f, 300f, 600f, 900f, 1800f, 3600f };

    /// <summary>Every block the room editor's shelf offers: the generic ones, then lava, spikes
    /// and the four grid blocks.</summary>
    private static readonly BlockType[] DungeonPalette = AssetDesign.Palette.Concat(new[]
    {
        BlockType.Lava, BlockType.Spikes,
        BlockType.GridPanel, BlockType.GridLine, BlockType.GridLineHot, BlockType.GridLineDim,
    }).ToArray();

    /// <summary>The markers the marker tool steps through.</summary>
    private static readonly string[] MarkerKinds = { "spawner", "resource", "bossAnchor" };

    private static readonly Dictionary<string, Vector4> MarkerColours = new(StringComparer.OrdinalIgnoreCase)
    {
        ["spawner"] = new(0.90f, 0.30f, 0.25f, 0.6f),
        ["resource"] = new(0.45f, 0.78f, 0.40f, 0.6f),
        ["bossAnchor"] = new(0.62f, 0.12f, 0.10f, 0.7f),
        ["chest"] = new(0.95f, 0.78f, 0.35f, 0.6f),
        ["exitPortal"] = new(0.45f, 0.55f, 0.95f, 0.6f),
        ["lever"] = new(0.85f, 0.62f, 0.30f, 0.6f),
    };

    /// <summary>The overview's tint for each kind of room.</summary>
    private static readonly Dictionary<string, Vector3> TypeColours = new(StringComparer.OrdinalIgnoreCase)
    {
        ["antechamber"] = new(0.55f, 0.62f, 0.72f),
        ["fight"] = new(0.72f, 0.38f, 0.32f),
        ["treasure"] = new(0.82f, 0.68f, 0.30f),
        ["parkour"] = new(0.40f, 0.62f, 0.78f),
        ["hybrid"] = new(0.62f, 0.48f, 0.72f),
        ["boss"] = new(0.55f, 0.16f, 0.14f),
    };

    /// <summary>The geometry editor's tool rail, in order.</summary>
    private static readonly (GeomTool Tool, string Label)[] ToolRows =
    {
        (GeomTool.Build, "BUILD"), (GeomTool.Carve, "CARVE"), (GeomTool.Furnish, "FURNISH"),
        (GeomTool.Chest, "CHEST"), (GeomTool.Lever, "LEVER"), (GeomTool.Exit, "EXIT"), (GeomTool.Trap, "TRAP"),
    };

    public DungeonForgeScreen(Widgets widgets, DungeonDatabase dungeons, DungeonRoomDatabase rooms,
        MobDatabase mobs, ItemDatabase items, AssetDatabase assets)
    {
        _w = widgets;
        _dungeons = dungeons;
        _rooms = rooms;
        _mobs = mobs;
        _items = items;
        _assets = assets;
        _lootPanel = new LootPanel(widgets, items);
        _musicPanel = new MusicPanel(widgets);
        _roomPick = new RoomPickPanel(widgets, rooms);
        _dungeons.Load();
        _rooms.Load();
    }

    public event Action? CloseRequested;
    public event Action? BackRequested;

    public bool IsTyping => _renaming || _roomNameDraft is not null || _namingBoss is not null || _lootPanel.IsTyping;

    public void Update(float dt) => _notice.Tick(dt);

    public void ShowNotice(string line) => _notice.Show(line, 3f);

    /// <summary>Comes up on the library, nothing open.</summary>
    public void OpenedFromPortal() => ReturnToList();

    public bool HasUnsavedWork => _open != null && ForgeChrome.Fingerprint(_open) != _savedPrint;

    public bool TrySaveWork() => SaveCurrent();

    public void DiscardWork() => ReturnToList();

    private static DungeonBlueprint Clone(DungeonBlueprint print) =>
        JsonSerializer.Deserialize<DungeonBlueprint>(JsonSerializer.Serialize(print))!;

    /// <summary>A new dungeon: one entrance, the newest saved antechamber or a blank room.</summary>
    private void StartNew()
    {
        var entrance = RoomCopies.Saved(_rooms.All).LastOrDefault(r => r.Type == "antechamber")?.Id;
        _open = new DungeonBlueprint { Id = "", Name = "New Dungeon" };
        _open.Rooms.Add(new DungeonRoomRef { Ref = entrance ?? NewBlankRoom() });
        _editingId = null;
        _savedPrint = "";
        Opened();
    }

    private void StartEditing(DungeonBlueprint print)
    {
        _open = Clone(print);
        _editingId = print.Id;
        _savedPrint = ForgeChrome.Fingerprint(_open);
        Opened();
    }

    private void Opened()
    {
        _selectedRoom = 0;
        _renaming = false;
        _namingBoss = null;
        _roomScroll = _contentsPage = _bossScroll = 0;
        _layoutCache = null;
        _layoutKey = null;
        _swapHome.Clear();
        _yaw = 0.8f; _pitch = 0.6f; _zoom = 1f;
    }

    public void ReturnToList()
    {
        ClosePrint();
        _lootPanel.Close();
    }

    /// <summary>Puts the dungeon down, saved or not.</summary>
    private void ClosePrint()
    {
        _open = null;
        _editingId = null;
        _savedPrint = "";
        _geom = null;
        _renaming = false;
        _namingBoss = null;
        _roomNameDraft = null;
    }

    /// <summary>Takes the open dungeon's file off the disk.</summary>
    private void Delete()
    {
        if (_editingId is not { } id) return;
        _dungeons.Delete(id);
        _notice.Show("DUNGEON DELETED", 2f);
    }

    private string MakeId(string name)
    {
        // "Old Crypt!" becomes "dungeon_old_crypt", then "dungeon_old_crypt_2" if that is taken.
        string stem = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        if (stem.Length == 0) stem = "dungeon";
        if (!stem.StartsWith("dungeon", StringComparison.Ordinal)) stem = "dungeon_" + stem;
        string id = stem;
        for (int n = 2; _dungeons.Find(id) != null; n++) id = $"{stem}_{n}";
        return id;
    }

    /// <summary>Writes the open dungeon under its id, or a fresh one from its name; false when it
    /// cannot stand as it is.</summary>
    private bool SaveCurrent()
    {
        if (_open is null) return false;
        if (WhyItCannotStand(out _) is { } why)
        {
            _notice.Show(why, 4f);
            SaveSound.NotKept();
            return false;
        }
        SaveDraft();
        SaveSound.Kept();
        return true;
    }

    /// <summary>SAVE: the dungeon as it stands, kept open on the bench.</summary>
    private bool SaveStable() => SaveCurrent();

    /// <summary>Writes the draft without a word, when a room split off a copy of its own; false when
    /// there is no dungeon to write.</summary>
    private bool SaveDraftQuietly()
    {
        if (_open is null) return false;
        SaveDraft();
        return true;
    }

    private void SaveDraft()
    {
        var open = _open!;
        string id = _editingId ?? MakeId(open.Name);
        open.Id = id;
        _dungeons.Save(Clone(open));
        _editingId = id;
        _savedPrint = ForgeChrome.Fingerprint(open);
    }

    /// <summary>Why the open dungeon will not assemble or fit, or null when it stands.</summary>
    private string? WhyItCannotStand(out DungeonLayout? layout)
    {
        layout = null;
        if (_open is null) return "NOTHING OPEN";
        var built = DungeonLayout.Assemble(_open, r => DungeonPlacementSource.Resolve(r, new StructureRandom(42)));
        layout = built;
        if (built.Rooms.Count == 0) return "THE DUNGEON HAS NO ROOMS";
        if (built.Problems.Count > 0) return built.Problems[0].ToUpperInvariant();
        return DungeonFeature.WhyItWillNotFit(built);
    }
}
