using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using BlockType = Belnozo.World.BlockType;

namespace Belnozo.Core;

/// <summary>The building forge: the library or the palette down the left, the view with
/// the tools down its own rail, and the form on the right. Click the ground to stand the
/// first block; after that every block is laid on the face of one already there.
///
/// Saving a building puts it in the library, so villages build it from then on.</summary>
public sealed partial class BuildingForgeScreen : IForgeTab
{
    private readonly Widgets _w;
    private readonly BuildingDatabase _database;
    private readonly AssetDatabase _assets;

    private FreeBuilding? _design;
    private Mode _mode = Mode.Build;
    private Tool _tool = Tool.Block;
    private string _material = "WALL";
    private string? _editingId;
    private string _editingName = "";
    private int _savedVersion;
    private int _savedPrice;
    private string _savedName = "";
    private string _status = "";
    private readonly TimedNotice _notice = new();

    /// The plot being furnished when the forge was opened from a POI bench, or null.
    private PoiBuilding? _poiInterior;

    /// What the village gave the bench - kept so Furnish reverts here instead of wiping it.
    private List<BuildingFurnitureItem> _villageInterior = new();
    /// Building the next doorway leads into; empty leaves it unlinked.
    private string _doorDungeon = "";

    private string _furnitureId = "";
    private string _furnitureFilter = "ALL";
    private int _furnitureScroll;
    private int _furnitureRotation;
    private bool _pickingFurniture;
    private bool _placingChest;
    private string _chestAssetId = "loot_chest_common";
    private bool _pickingChestAsset;
    private bool _showLoadList;
    private int _loadScroll;
    private int _syncedIn;

    private int _paletteScroll;
    private (float X, float Y, float W, float H) _paletteRect;
    private const string PoiOnly = "ONLY IN A BUILDING OPENED FROM THE POI BENCH.";

    /// Player plans are saved by this shelf rather than by the village's library.
    private PlanShelf? _shelf;
    private bool _naming;
    private readonly Dictionary<string, string> _planSizes = new();
    /// The pieces dialogue is a viewer of this plan, not a clone.
    private int _piecesOfVersion = -1;
    private FreeBuilding? _piecesOf;
    private int _pieceCount;
    private Stroke? _stroke;
    private const int UndoDepth = 48;
    private readonly List<FreeBuilding.Snapshot> _undo = new();
    private readonly List<FreeBuilding.Snapshot> _redo = new();
    /// The state a stroke began from.
    private FreeBuilding.Snapshot? _pending;
    private bool _rightDown;
    private bool _rightMoved;
    private Vector2 _rightPress;
    private bool _pickingPiece;
    private int _pieceScroll;
    private BuildPiece _piece = BuildingPieces.All[0].Piece;
    private int _pieceW = 4;
    private int _pieceH = 5;
    private int _pieceD = 1;
    private int _pieceFacing;
    /// Direction a Sign faces, same quarter turns as everything else.
    private int _signFacing;
    /// Direction a town Guard stands facing, same quarter turns again.
    private int _guardFacing;
    private readonly Dictionary<(BuildPiece, string), AssetBlueprint?> _portraits = new();

    /// <summary>
    /// Used when working out which quarter a click lands in.
    /// </summary>
    private const float QuarterBias = 0.6f;

    /// Turntable. Yaw turns it, pitch tips it, zoom scales it.
    private float _yaw = 0.8f;
    private float _pitch = 0.52f;
    private float _zoom = 1f;
    private Vector3 _centre = new(24, 4, 24);
    private float _radius = 26f;
    private bool _orbiting;
    private bool _orbitMoved;
    private Vector2 _orbitFrom;
    private Vector2 _pressAt;
    /// <summary>
    /// Presses that move less than this many pixels count as clicks rather than orbit drags.
    /// </summary>
    private const float DragThreshold = 4f;

    /// Latest frame's region and projection, kept for hit testing.
    private (float X, float Y, float W, float H) _viewport;
    private Vector2 _viewOrigin;
    private float _viewScale = 8f;

    /// Where the model is cut across while building. 64 is above every block, which
    /// shows the whole thing.
    private int _cutY = 64;
    private bool _showMarks = true;

    private readonly List<Exposed> _exposed = new();
    /// <summary>
    /// Starting the version at -1 means the first frame never matches and always rebuilds the
    /// exposed faces.
    /// </summary>
    private (int Version, int Cut, Mode Mode, bool Stack, bool Shadow, bool Marks) _exposedKey = (-1, 0, Mode.Build, true, false, false);

    private readonly List<Facet> _scene = new();
    private string _sceneKey = "";
    private readonly List<Facet> _overlay = new();
    private Facet? _hover;
    private (int X, int Z)? _groundHover;
    private World.Features.StructureDoor? _doorHover;
    private World.Features.StructureDoor? _doorRowHover;

    public BuildingForgeScreen(Widgets widgets, BuildingDatabase database, AssetDatabase assets)
    {
        _w = widgets;
        _database = database;
        _assets = assets;
    }

    // --- unsaved work, asked about by the tab bar ---

    public bool HasUnsavedWork => _design != null &&
        (_design.Version != _savedVersion || _design.Price != _savedPrice || _editingName != _savedName);

    public bool TrySaveWork()
    {
        if (_design == null) return false;
        // A POI plot is handed back to its bench rather than written to the library, and that
        // handoff cannot refuse, so it always reports success.
        if (InteriorOnly) { CommitPoiInterior(); return true; }
        SaveDesign();
        // SaveDesign clears _design only when the save goes through, so a null design afterwards
        // is how success is read; an empty building leaves it set and this returns false.
        return _design == null;
    }

    public void DiscardWork()
    {
        // Dropping the plot before ReturnToMenu stops InteriorOnly staying true, which would
        // otherwise route the next save back to a bench that was abandoned.
        if (InteriorOnly)
        {
            _poiInterior = null;
            _doorDungeon = "";
            _placingChest = false;
        }
        ReturnToMenu();
    }

    public void Update(float dt) => _notice.Tick(dt);

    private void Note(string message) => _notice.Show(message, 4f);

    /// True while this editor is furnishing a POI plot rather than a library building.
    private bool InteriorOnly => _poiInterior != null;
    /// True while furnishing a POI plot whose doorways lead into a linked building.
    private bool PlacingDoors => InteriorOnly && _doorDungeon.Length > 0;

    /// Raised when the POI bench's room is handed back with its furniture.
    public event Action<PoiBuilding>? PoiInteriorClosed;

    /// Opens the editor on a plot's room.
    public void OpenPoiInterior(PoiBuilding placement, BuildingBlueprint design)
    {
        // In player mode the POI bench is not offered, and the editor is left untouched.
        if (PlayerMode) return;
        _poiInterior    = placement;
        _doorDungeon    = "";
        _placingChest   = false;
        // A copy of the village's own furniture, so Furnish can revert to it even after the plot's
        // saved furniture has replaced it on the design.
        _villageInterior = design.Furniture.ToList();
        _design         = FreeBuilding.Open(design);
        // A plot that was furnished before keeps its own pieces; a fresh plot starts from what the
        // blueprint ships with.
        _design.AdoptFurniture(placement.Furnished ? placement.Furniture : design.Furniture);
        // Pieces that no longer fit the design are dropped rather than failing the open, and the
        // count is reported so the loss is visible.
        if (_design.DroppedFurniture > 0)
            Note($"{_design.DroppedFurniture} PIECE{(_design.DroppedFurniture == 1 ? "" : "S")} COULD NOT BE RESTORED");
        _editingId      = design.Id;
        _editingName    = design.Name;
        _mode           = Mode.FurnishGround;
        // Reset runs last so the saved version, price and name are taken from the design as just
        // loaded, which leaves HasUnsavedWork false until something changes.
        Reset();
    }

    /// Hands the design back to the POI bench. Only the furniture goes back; nothing is
    /// written to the library.
    private void CommitPoiInterior()
    {
        var placement = _poiInterior;
        var design    = _design;
        // With no plot or no design there is nothing to hand back, and the editor is left exactly
        // as it was.
        if (placement == null || design == null)
            return;

        placement.Furnished = true;
        // Each item is copied so the plot never shares furniture objects with the design this
        // editor is about to drop.
        placement.Furniture = design.Furniture.Select(item => item.Copy()).ToList();

        // The plot and design are cleared before the event is raised, so a handler that reopens
        // the forge starts from a clean state instead of having it wiped afterwards.
        _poiInterior = null;
        _doorDungeon = "";
        _placingChest = false;
        _design = null;

        PoiInteriorClosed?.Invoke(placement);
    }

    private bool Furnishing => _mode is Mode.FurnishGround or Mode.FurnishUpper;
    private bool FurnishingUpper => _mode == Mode.FurnishUpper;

    // --- entry ---

    /// Pulls the plains village's buildings into the library, so it starts out holding
    /// them rather than an empty list.
    private void SyncFromWorld() => _syncedIn = VillageBuildingImport.Sync(_database, BuildStyle.ForBiome(World.Biome.Plains));

    /// Opening through a portal always lands on the building list.
    public void OpenedFromPortal()
    {
        // The plains village's buildings are pulled in before the list is drawn, so the library
        // and the "picked up" count are current.
        SyncFromWorld();
        ReturnToMenu();
        // Any notice left from an earlier session is cleared so it is not shown over the fresh
        // list.
        _notice.Clear();
    }

    public event Action? CloseRequested;

    /// Back in the world.
    public event Action? BackRequested;

    /// A shelf tab reopens the library rather than whatever building was on the bench.
    public void ReturnToList() => ReturnToMenu();

    private void ReturnToMenu()
    {
        _design   = null;
        _editingId = null;
        _editingName = "";
        _mode = Mode.Build;
        Reset();
    }

    private void StartNew()
    {
        _design = new FreeBuilding();
        _editingId = null;
        _editingName = "";
        _mode = Mode.Build;
        _tool = Tool.Block;
        Reset();
        _status = "CLICK THE GROUND TO LAY THE FIRST BLOCK - DRAG TO LAY A ROW";
    }

    private void StartEditing(BuildingBlueprint blueprint)
    {
        _design = FreeBuilding.Open(blueprint);
        _editingId = blueprint.Id;
        _editingName = blueprint.Name;
        _mode = Mode.Build;
        _tool = Tool.Block;
        Reset();
        if (!blueprint.IsFreeForm)
            _status = "CARRIED ACROSS FROM THE OLD FORGE - EVERY BLOCK IS YOURS TO EDIT NOW";
    }

    private void Reset()
    {
        _showLoadList = false;
        _pickingFurniture = false;
        _pickingChestAsset = false;
        _pickingPiece = false;
        _status = "";
        _stroke = null;
        _undo.Clear();
        _redo.Clear();
        // 64 puts the cut above every block, so a freshly opened design shows whole.
        _cutY = 64;
        _orbiting = false;
        ResetView();
        // The cached scene is keyed on design state, so it is marked dirty to stop a previous
        // design's facets being drawn over this one.
        MarkSceneDirty();
        // The saved markers are taken from whatever design is now on the bench, or zero with none,
        // so the tab bar's unsaved check compares against this point.
        _savedVersion = _design?.Version ?? 0;
        _savedPrice = _design?.Price ?? 0;
        _savedName = _editingName;
    }

    // --- persistence ---

    private void SaveDesign()
    {
        if (_design == null) return;

        // Player plans go to the shelf and skip the library checks and the publish step below.
        if (PlayerMode) { SavePlan(); return; }

        // An empty design is refused here and stays open on the bench, so the player does not lose
        // the session.
        if (_design.BlockCount == 0)
        {
            Note("NOTHING TO SAVE - LAY A BLOCK FIRST");
            SaveSound.NotKept();
            return;
        }

        // With no name typed, the building is named after the library's count plus one, e.g.
        // "Building 7" when six are saved; the count can repeat after a delete, so the id comes
        // from MakeId rather than the name.
        string name = _editingName.Length > 0 ? _editingName : $"Building {_database.All.Count + 1}";
        // A building opened for editing keeps its id, so saving overwrites that entry instead of
        // adding a second one.
        string id = _editingId ?? _database.MakeId(name);

        // The structure is published first so the record can carry where it lives.
        string source = BuildingExport.Publish(_design, name);
        // The source is set on the design before ToBlueprint so the saved record carries it.
        _design.Source = source;

        _database.Save(_design.ToBlueprint(id, name));

        // Saved to the library, so villages build it from now on.
        SaveSound.Kept();
        Note("SAVED - VILLAGES NOW BUILD " + source.ToUpperInvariant());
        // Returning to the menu clears _design, which TrySaveWork reads as a successful save.
        ReturnToMenu();
    }

    private void DiscardDesign()
    {
        ReturnToMenu();
        Note("DISCARDED - NOTHING WAS WRITTEN TO THE WORLD");
    }

    // --- drawing ---

    public void Draw(int width, int height)
    {
        // Flushed before the frame is chosen so it runs whether the entry screen or the editor is
        // drawn.
        GmHold.Flush();
        if (_design == null)
        {
            if (PlayerMode) DrawTableEntry(width, height);
            else DrawEntry(width, height);
        }
        else DrawEditor(width, height);
    }

    private void DrawNotice(float centreX, float y)
    {
        if (!_notice.Showing) return;
        _w.LabelCentred(centreX, y, 1, _notice.Text, Widgets.White with { W = _notice.Alpha });
    }

    // --- entry screen, on the builder ---

    private void DrawEntry(int width, int height)
    {
        float origin = GmTools.Shell(_w, width, height);
        var designs = _database.All.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();

        float x = GmTools.LibX + origin;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "LIBRARY", designs.Count == 1 ? "1 BUILDING" : $"{designs.Count} BUILDINGS");

        GmTools.Search(_w, x, GmTools.SearchY, 420f, "THE BUILDINGS YOUR WORLD IS MADE OF", designs.Count + " OF " + designs.Count);

        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);

        // Rows are 28 high, so the list shows as many whole rows as fit and a part row is dropped.
        int visible = (int)(GmTools.ListH / 28f);
        // The scroll is clamped each frame so a shorter library after a delete cannot leave it
        // past the end; with fewer designs than rows it stays at zero.
        _loadScroll = Math.Clamp(_loadScroll, 0, Math.Max(0, designs.Count - visible));
        for (int i = 0; i < visible && i + _loadScroll < designs.Count; i++)
        {
            var design = designs[i + _loadScroll];
            // A separate local is captured so each row's click opens its own design.
            var captured = design;
            float y = GmTools.ListY + i * 28f;
            GmTools.ListRow(_w, x, y, 410f, Icon.Furniture, design.Name.ToUpperInvariant(),
                design.IsFreeForm ? "" : "OLD FORGE", false);
            _w.Hot(x, y, 410f, 28f, () => { StartEditing(captured); });
        }

        GmTools.Track(_w, x + 410f, GmTools.ListY, GmTools.ListH - 2f, visible, designs.Count, _loadScroll);

        if (designs.Count == 0)
            _w.LabelCentred(x + 210f, GmTools.ListY + 20f, 1, "NOTHING SAVED YET", Widgets.Dim);

        GmTools.Foot(_w, x, GmTools.FootY, 148f, "NEW BUILDING", StartNew, icon: Icon.Craft, tint: Widgets.Good);
        GmTools.Foot(_w, x + 148f + 8f, GmTools.FootY, 148f, $"EDIT BUILDINGS ({designs.Count})", () => { _showLoadList = true; _loadScroll = 0; }, enabled: designs.Count > 0);

        GmTools.Hint(_w, GmTools.CanvasX + origin, GmTools.HeadY, GmTools.CanvasW, "PICK A BUILDING ON THE LEFT - SAVING ONE CHANGES WHAT VILLAGES BUILD");

        GmTools.CanvasFrame(_w, GmTools.ViewX + origin, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        _w.LabelCentred(GmTools.ViewX + origin + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f - 4f, 1,
            "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.55f));
        DrawNotice(GmTools.ViewX + origin + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f + 16f);

        float fx = GmTools.FormX + origin;
        GmTools.Heading(_w, fx, GmTools.HeadY, 408f, "THE WORLD S BUILDINGS", "");
        _w.Ui.Rect(fx, GmTools.FormY, 408f, GmTools.FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(fx, GmTools.FormY, 408f, GmTools.FormH, 1f, Widgets.Border);

        float cy = GmTools.Group(_w, fx, GmTools.FormY, 398f, "WHAT IS SAVED");
        cy = GmTools.ReadOnly(_w, fx, cy, 398f, "BUILDINGS", designs.Count.ToString());
        cy = GmTools.ReadOnly(_w, fx, cy, 398f, "FOR SALE", designs.Count(d => d.Price > 0).ToString(), "PRICED");
        cy = GmTools.ReadOnly(_w, fx, cy, 398f, "OLD FORGE", designs.Count(d => !d.IsFreeForm).ToString(), "COME ACROSS WHEN OPENED");
        cy = GmTools.ReadOnly(_w, fx, cy, 398f, "PICKED UP", _syncedIn > 0 ? $"{_syncedIn} NEW" : "NOTHING NEW",
            colour: _syncedIn > 0 ? Widgets.GoodText : Widgets.Dim);
        cy = GmTools.Group(_w, fx, cy, 398f, "WHAT SAVING DOES");
        cy += 4f;
        cy = GmTools.Note(_w, fx, cy, 398f, "EVERY BUILDING IN THE WORLD IS ON");
        cy = GmTools.Note(_w, fx, cy, 398f, "THE LIST. SAVING ONE CHANGES WHAT");
        cy = GmTools.Note(_w, fx, cy, 398f, "VILLAGES BUILD; VILLAGES ALREADY");
        GmTools.Note(_w, fx, cy, 398f, "STANDING KEEP THEIRS.");
        GmTools.Foot(_w, fx + 408f - 130f, GmTools.FootY, 130f, "BACK", () => Close());

        if (_showLoadList) DrawLoadList(width, height);
    }

    private void DrawLoadList(int width, int height)
    {
        var designs = _database.All.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
        float originX = GmTools.Origin(width);
        float panelW = GmTools.PanelW - 32f;
        float panelH = GmTools.PanelH - 32f;
        float panelX = GmTools.PanelX + originX + 16f;
        float panelY = GmTools.PanelY + 16f;

        _w.Dimmer(width, height);
        // A click-anywhere area closes the dialogue; it is registered before the rows so their own
        // areas sit on top of it.
        _w.Hot(0, 0, width, height, () => { _showLoadList = false; });
        _w.Frame(panelX, panelY, panelW, panelH);
        _w.LabelCentred(panelX + panelW * 0.5f, panelY + 14f, 3, "PICK A SAVED DESIGN TO EDIT", Widgets.White);

        float rowTop = panelY + 52f;
        float rowX = panelX + 16f;
        float rowW = panelW - 32f;
        // At least one row is always laid out, even when the panel is too short to fit one.
        int visibleRows = Math.Max(1, (int)((panelY + panelH - 60f - rowTop) / 28f));
        _loadScroll = Math.Clamp(_loadScroll, 0, Math.Max(0, designs.Count - visibleRows));

        for (int i = 0; i < visibleRows && i + _loadScroll < designs.Count; i++)
        {
            var design = designs[i + _loadScroll];
            var captured = design;
            float y = rowTop + i * 28f;
            GmTools.ListRow(_w, rowX, y, rowW, Icon.Furniture, design.Name.ToUpperInvariant(),
                design.IsFreeForm ? "" : "OLD FORGE", false);
            _w.Hot(rowX, y, rowW, 28f, () => { StartEditing(captured); });
        }
        GmTools.Track(_w, rowX + rowW, rowTop, visibleRows * 28f, visibleRows, designs.Count, _loadScroll);

        float footerY = panelY + panelH - 40f;
        GmTools.Foot(_w, rowX, footerY, 148f, "BACK", () => { _showLoadList = false; });
    }

    // --- editor, on the builder ---

    private void DrawEditor(int width, int height)
    {
        float origin = GmTools.Shell(_w, width, height);
        if (PlayerMode)
            PublishHeaderLine();

        if (Furnishing)
            DrawCursorColumn(GmTools.LibX + origin, GmTools.ListY, 420f, GmTools.ListH);
        else
            DrawPalette(GmTools.LibX + origin, GmTools.ListY, 420f, GmTools.ListH);

        GmTools.Hint(_w, GmTools.CanvasX + origin, GmTools.HeadY, GmTools.CanvasW, ClickHint());

        GmTools.Rail(_w, GmTools.RailX + origin, GmTools.RailY, GmTools.RailH);
        if (Furnishing) DrawFurnishRail(GmTools.RailX + origin, GmTools.RailY);
        else DrawBuildRail(GmTools.RailX + origin, GmTools.RailY);

        DrawViewport(GmTools.ViewX + origin, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        DrawModeSwitcher(GmTools.CanvasX + origin);

        DrawForm(GmTools.FormX + origin, GmTools.FormY, 408f, GmTools.FormH);

        // The piece picker belongs to building and the furniture picker to furnishing, so a picker
        // left open from the other mode stays hidden rather than drawing over the wrong rail.
        if (_pickingPiece && !Furnishing) DrawPiecePicker(width, height);

        if ((_pickingFurniture || _pickingChestAsset) && Furnishing)
            DrawFurniturePicker(width, height);
    }

    private string ClickHint()
    {
        // Furnishing ignores the current tool, which is left set from building.
        if (_mode is Mode.FurnishGround or Mode.FurnishUpper)
            return "CLICK OPEN FLOOR TO STAND THE PIECE THERE - RIGHT CLICK LIFTS ONE - DRAG TO TURN THE VIEW";

        return _tool switch
        {
            Tool.Block => "CLICK A FACE TO LAY A BLOCK ON IT - DRAG FOR A ROW OR A SHEET - RIGHT CLICK TAKES ONE AWAY",
            Tool.Detail => "CLICK A FACE TO LAY A QUARTER BLOCK - DRAG FOR A RUN - RIGHT CLICK TAKES ONE AWAY",
            Tool.Carve => "CLICK OR DRAG ACROSS BLOCKS TO CARVE THEM OUT",
            Tool.Paint => "CLICK OR DRAG ACROSS BLOCKS TO REPAINT THEM - RIGHT CLICK PICKS UP A MATERIAL",
            Tool.Piece => "CLICK A FACE TO STAND THE PIECE THERE - WALL PIECES GO INTO THE WALL THEY ARE AIMED AT - R TURNS IT",
            Tool.Door => "DRAG ACROSS A DOOR ONE BLOCK DEEP - KEEP A WALL BLOCK EITHER SIDE - RIGHT CLICK A DOOR TO UNMARK IT",
            Tool.Floor => "DRAG ACROSS THE UPSTAIRS FLOOR TO MARK WHERE THE SECOND FLOOR STARTS",
            Tool.Npc => "CLICK THE GROUND FLOOR WHERE THE VILLAGER SHOULD STAND",
            Tool.Sign => "CLICK THE GROUND WHERE THE FOR SALE BOARD STANDS - R TURNS IT - RIGHT CLICK TAKES IT DOWN",
            Tool.Guard => "CLICK THE GROUND WHERE A TOWN GUARD STANDS - R TURNS THEM - CLICK ONE TO TURN THEM - RIGHT CLICK TAKES ONE DOWN",
            _ => ""
        };
    }

    /// Which swatches show - blocks while laying, quarters while detailing - and which of
    /// those the player is allowed. Nothing outside it is drawn at all.
    private List<PaletteEntry> PaletteFor() => _tool == Tool.Detail
        ? BuildingPalette.All.Where(e => BuildingPalette.IsQuarter(e.Name) && (!PlayerMode || PlayerPlans.MaterialAllowed(e.Name))).ToList()
        : BuildingPalette.All.Where(e => BuildingPalette.IsBlock(e.Name) && (!PlayerMode || PlayerPlans.MaterialAllowed(e.Name))).ToList();
}
