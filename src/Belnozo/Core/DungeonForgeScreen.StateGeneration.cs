using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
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
    private Vector2 _orbitFrom, _orbitStart;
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

    public void Update(float dt)
    {
        _notice.Tick(dt);
        TakeGeneration(dt);
    }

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
        var entrance = RoomCopies.Saved(_rooms.All).Where(r => r.Type == "antechamber")
            .OrderBy(r => r.SavedAt ?? DateTime.MinValue).LastOrDefault()?.Id;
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

    /// <summary>The faces each furniture model is drawn with, worked out once per blueprint.</summary>
    private static readonly ConditionalWeakTable<AssetBlueprint, ModelFaces> FaceCache = new();

    /// <summary>Steps a value round 1..max.</summary>
    private static class Stat
    {
        public static int Wrap(int value, int max, int step) => ((value - 1 + step) % max + max) % max + 1;
    }

    /// <summary>The tiers a dungeon can be set to: the overworld's rings.</summary>
    private static class Tiering
    {
        public const int OverworldMax = 5;
    }

    /// <summary>The furniture the overview draws bigger than one cell.</summary>
    private static class AssetCatalog
    {
        public const string Island = "island";
        public const string Altar = "relic_altar";
    }

    /// <summary>A blank room, written to the room library, for a dungeon to hang where no saved
    /// room was chosen; its id.</summary>
    private string NewBlankRoom()
    {
        string id = "room_blank";
        for (int n = 2; _rooms.Find(id) != null || _rooms.OnDisk(id); n++) id = $"room_blank_{n}";
        _rooms.Save(new DungeonRoomBlueprint { Id = id, Name = "Blank Room", Type = "fight", InSavedRooms = false });
        return id;
    }

    /// <summary>A room moved up or down: kept where it stands, or put back with the reason when
    /// the dungeon will not stand with it there.</summary>
    private void NudgeLevel(DungeonBlueprint open, int index, int oldY)
    {
        _layoutCache = null;
        if (WhyItCannotStand(out _) is { } why)
        {
            open.Rooms[index].ShiftY = oldY;
            _layoutCache = null;
            _notice.Show("IT WILL NOT STAND THERE: " + why, 3f);
            return;
        }
        _notice.Show($"ROOM {index} AT LEVEL {open.Rooms[index].ShiftY}", 1.5f);
    }

    // ---- the boss card ----

    private void DrawBoss(float x, float row, float rowW, DungeonBlueprint open)
    {
        row = GmTools.Group(_w, x, row, rowW, "THE BOSS");
        if (open.Bosses.Count == 0)
        {
            // The boss waits in the last room, so a dungeon of one room has nowhere to put him.
            GmTools.Action(_w, x, row, rowW, "BOSS", "ADD A BOSS",
                () => open.Bosses.Add(new DungeonBoss { Room = BossRoomIndex(open) }), open.Rooms.Count > 1);
            _bossListRect = (x, row + GmTools.RowH, rowW, 0f);
            _bossRowCount = 0;
            return;
        }
        var boss = open.Bosses[0];
        row = GmTools.Choice(_w, x, row, rowW, "ROOM", BossRoomLabel(open, boss),
            () => WalkBossRoom(open, boss, -1), () => WalkBossRoom(open, boss, 1));
        row = GmTools.Choice(_w, x, row, rowW, "MOB", MobLabel(boss.Mob), () => WalkBoss(boss, -1), () => WalkBoss(boss, 1));
        row = GmTools.Field(_w, x, row, rowW, "NAME", (boss.Override.Name ?? "").ToUpperInvariant(),
            () => _namingBoss = boss, _namingBoss == boss, $"{BossNameMax} MAX");
        if (BossHasHands(boss))
        {
            row = GmTools.Choice(_w, x, row, rowW, "WEAPON", BossWeaponLabel(boss),
                () => WalkBossWeapon(boss, -1), () => WalkBossWeapon(boss, 1));
            row = GmTools.Choice(_w, x, row, rowW, "OFF HAND", BossOffHandLabel(boss),
                () => WalkBossOffHand(boss, -1), () => WalkBossOffHand(boss, 1));
        }
        row = GmTools.Choice(_w, x, row, rowW, "TEACHES", boss.Teaches.Length > 0 ? boss.Teaches.ToUpperInvariant() : "NOTHING",
            () => WalkTeaches(boss, -1), () => WalkTeaches(boss, 1));
        // How big he stands, warned where the game or his room cannot deliver it.
        string sizeWarning = DungeonBoss.SizeWarning(BossDesign(boss), boss.SizeMultiplier, BossRoomHeight(open, boss));
        row = GmTools.Stepper(_w, x, row, rowW, "SIZE", $"X{boss.SizeMultiplier:0.0#}",
            () => boss.SizeMultiplier = MathF.Max(0.1f, boss.SizeMultiplier - 0.1f), () => boss.SizeMultiplier += 0.1f,
            "", false, sizeWarning.Length > 0);
        if (sizeWarning.Length > 0) row = GmTools.Note(_w, x, row, rowW, sizeWarning, Widgets.WarnText);
        if (BossDesign(boss) is { } design)
        {
            BossAttackRowForChecks = row;
            _w.Label(x + 12f, row + 10f, 1, "ATTACK", Widgets.Dim);
            AttackStep(x + 162f, row + 4f, boss.Override, design);
            row += GmTools.RowH;
        }
        row = GmTools.Action(_w, x, row, rowW, "LOOT", boss.Loot.Count == 1 ? "1 LINE" : $"{boss.Loot.Count} LINES",
            () => _lootPanel.Open(boss.Loot, "THE BOSS DROPS"));

        // The moves he fights with, five rows at a time; the wheel over them scrolls the rest.
        var moves = Enum.GetValues<MobSpecialAttack>();
        _bossRowCount = moves.Length;
        _bossScroll = Math.Clamp(_bossScroll, 0, Math.Max(0, _bossRowCount - 5));
        _bossListRect = (x, row, rowW, 5 * GmTools.RowH);
        for (int i = 0; i < 5 && i + _bossScroll < moves.Length; i++)
        {
            var move = moves[i + _bossScroll];
            string id = move.ToString();
            GmTools.Toggle(_w, x, row + i * GmTools.RowH, rowW, MobSpecialAttacks.Label(move), boss.Abilities.Contains(id),
                () => { if (!boss.Abilities.Remove(id)) boss.Abilities.Add(id); });
        }
    }

    // ---- generating a dungeon ----

    private Task<DungeonBlueprint?>? _generation;
    private float _generatingFor;

    /// <summary>A dungeon is being drawn up off the frame.</summary>
    private bool Generating => _generation is { IsCompleted: false };

    /// <summary>GENERATE DUNGEON: an entrance, rooms chained east from it, the boss room last, from
    /// the saved rooms - tried until the layout stands, then opened on the bench unsaved.</summary>
    private void BeginGeneration()
    {
        if (Generating) return;
        var saved = RoomCopies.Saved(_rooms.All).ToList();
        var entrances = saved.Where(r => r.Type == "antechamber").ToList();
        var bosses = saved.Where(r => r.Type == "boss").ToList();
        var middles = saved.Where(r => r.Type is not ("antechamber" or "boss")).ToList();
        if (entrances.Count == 0 || middles.Count == 0)
        {
            _notice.Show("SAVE AN ANTECHAMBER AND A ROOM FIRST - THE GENERATOR BUILDS FROM SAVED ROOMS", 4f);
            return;
        }
        int seed = Environment.TickCount;
        _generatingFor = 0f;
        _generation = Task.Run(() =>
        {
            var random = new Random(seed);
            for (int attempt = 0; attempt < 64; attempt++)
            {
                var print = new DungeonBlueprint { Id = "", Name = "Generated Dungeon" };
                print.Rooms.Add(new DungeonRoomRef { Ref = entrances[random.Next(entrances.Count)].Id });
                int length = 2 + random.Next(3);
                for (int i = 0; i < length; i++) Chain(print, middles[random.Next(middles.Count)].Id);
                if (bosses.Count > 0)
                {
                    Chain(print, bosses[random.Next(bosses.Count)].Id);
                    print.Bosses.Add(new DungeonBoss { Room = print.Rooms.Count - 1 });
                }
                var layout = DungeonLayout.Assemble(print, r => DungeonPlacementSource.Resolve(r, new StructureRandom(42)));
                if (layout.Rooms.Count > 0 && layout.Problems.Count == 0 && DungeonFeature.WhyItWillNotFit(layout) is null)
                    return print;
            }
            return (DungeonBlueprint?)null;
        });
    }

    /// <summary>Hangs a room off the last one's east wall.</summary>
    private static void Chain(DungeonBlueprint print, string room)
    {
        print.Rooms[^1].Sockets["east"] = print.Rooms.Count;
        print.Rooms.Add(new DungeonRoomRef { Ref = room });
    }

    /// <summary>Takes a finished generation onto the bench.</summary>
    private void TakeGeneration(float dt)
    {
        if (_generation is null) return;
        if (!_generation.IsCompleted) { _generatingFor += dt; return; }
        var made = _generation.IsCompletedSuccessfully ? _generation.Result : null;
        _generation = null;
        if (made is null) { _notice.Show("NO LAYOUT OF THE SAVED ROOMS WOULD STAND - TRY AGAIN", 4f); return; }
        _open = made;
        _editingId = null;
        _savedPrint = "";
        Opened();
        _notice.Show("GENERATED - SAVE IT TO KEEP IT", 2.5f);
    }

    private void DrawGenerationBar(int width, int height)
    {
        _w.Dimmer(width, height);
        float w = 420f, h = 64f, x = (width - w) * 0.5f, y = (height - h) * 0.5f;
        _w.Frame(x, y, w, h);
        _w.LabelCentred(x + w * 0.5f, y + 12f, 2, "GENERATING A DUNGEON", Widgets.White);
        // The bar runs round while the layouts are tried; how many remain is not known.
        float run = (_generatingFor * 0.6f) % 1f;
        _w.Ui.Rect(x + 12f, y + 40f, w - 24f, 10f, Widgets.Panel);
        _w.Ui.Rect(x + 12f + (w - 24f) * run * 0.75f, y + 40f, (w - 24f) * 0.25f, 10f, Widgets.Accent);
    }
}
