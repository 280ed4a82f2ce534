/*
 * Edits mob blueprints. A library lists the creatures, people or world bosses in MobDatabase. The
 * chosen one is split into a MobDesign holding its cells and a copied stats blueprint, and the
 * form edits those in place until SaveCurrent writes them back. Creatures and bosses are built
 * slice by slice on an orbiting 3D canvas drawn as depth-sorted projected quads. Clicks are
 * hit-tested against the quads from the last Draw, so Draw must run before pointer input means
 * anything. People are only recoloured, through CharacterBrush on a turning preview. Input reaches
 * the type and loot panels first, then dropdowns, the canvas and the widgets.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The Mob Forge: pick a creature, person or world boss from the library, paint its
/// body slice by slice, set its numbers, and save it.
/// </summary>
public sealed class MobForgeScreen : IForgeTab
{
    /// <summary>
    /// Drawing surface, hover tests, hit regions and the mouse position; every draw and every
    /// widget click in this screen goes through it.
    /// </summary>
    private readonly Widgets _w;
    /// <summary>
    /// Supplies the library roster, free ids for new saves, saving, deleting and lookups of
    /// creatures by id for boss minions.
    /// </summary>
    private readonly MobDatabase _database;
    /// <summary>
    /// Item lookups for worn armour, the held weapon, slot dropdowns and the outfit and weapon
    /// cells shown on the canvas.
    /// </summary>
    private readonly ItemDatabase _items;
    private readonly NpcTypeDatabase _types;

    /// <summary>The open types panel.</summary>
    private readonly NpcTypePanel _typePanel;
    /// <summary>The open drop table.</summary>
    private readonly LootPanel _lootPanel;

    /// <summary>
    /// Bottom-of-screen message; Update ticks it down and Draw fades it by its alpha.
    /// </summary>
    private readonly TimedNotice _notice;

    /// <summary>
    /// Fingerprint of the design as it was when opened or last saved; DesignChanged compares
    /// against it, and it stays empty while nothing is open.
    /// </summary>
    private string _savedPrint = "";
    /// <summary>
    /// Memo for DesignChanged, keyed on the design instance, its revision, name, person and flying
    /// flags, the editing id, the stats fingerprint and the saved fingerprint, so the full
    /// blueprint fingerprint is rebuilt only when one of these moves.
    /// </summary>
    private ((MobDesign, int, string, bool, bool, string?, string, string) Key, bool Changed)? _changedMemo;

    /// <summary>
    /// The open design's cells and marks; null means the library is showing with nothing on the
    /// bench, and most handlers return early on null.
    /// </summary>
    private MobDesign? _design;
    /// <summary>
    /// Non-cell fields edited by the form, mutated in place; it is a copy, so the database
    /// blueprint is untouched until a save.
    /// </summary>
    private MobBlueprint _stats;
    /// <summary>
    /// Id of the saved blueprint being edited; null for a new design or a clone, in which case
    /// SaveCurrent asks the database for a free id.
    /// </summary>
    private string? _editingId;
    private Tool _tool;
    private MobMaterial _material;
    /// <summary>
    /// Slice (depth layer) that painting, the plane and the halo work on; kept inside SliceRange by
    /// the scroll handler and by DrawSliceSwitcher each frame.
    /// </summary>
    private int _slice;

    /// <summary>
    /// Spin and tilt of the person preview; PersonFacing and PersonTip read it, and the pointer
    /// handlers grab, drag and release it.
    /// </summary>
    private readonly PreviewTurn _person = new(0f, 0f, 1.05f);
    /// <summary>
    /// Which part of a person the brush may hit; passed to CharacterBrush.SquareAt on every person
    /// pick.
    /// </summary>
    private CharacterBrush.Reach _reach;
    /// <summary>
    /// Material that the most recent person paint replaced; ReplaceLastOnPerson repaints every
    /// square still holding it and then clears it back to null.
    /// </summary>
    private MobMaterial? _lastTouched;
    /// <summary>
    /// Person preview rectangle, stored on each draw so PersonSquareAt maps the pointer through the
    /// same well that was drawn.
    /// </summary>
    private (float X, float Y, float W, float H) _personWell;

    /// <summary>
    /// Roster tab. It is only ever compared with == true or != true, so null behaves like false and
    /// shows creatures. World bosses show only when _buildingBosses is set and this is not true.
    /// </summary>
    private bool? _buildingNpcs;
    private bool _buildingBosses;

    /// <summary>
    /// The design NAME field is being typed; OnCharacter appends to the design name and Ctrl+Z is
    /// disabled while it is set.
    /// </summary>
    private bool _renaming;
    /// <summary>The person's CALLED field is being typed - its own flag, so naming a
    /// character does not rename the blueprint too.</summary>
    private bool _namingPerson;
    /// <summary>
    /// First visible library row; clamped in DrawLibrary against the roster length.
    /// </summary>
    private int _listScroll;

    /// <summary>
    /// Form built lazily on first use; it needs _w and its hit-region callback.
    /// </summary>
    private PropertyForm? _formCache;
    /// <summary>
    /// Drives the hold-to-confirm buttons (delete and start over); ticked in Update, pressed and
    /// released by the pointer handlers.
    /// </summary>
    private readonly HoldToConfirm _hold = new();
    /// <summary>The editor beside the canvas.</summary>
    private float _formX = 1336f;
    /// <summary>
    /// Form rows scrolled past; clamped in DrawForm against last frame's row count.
    /// </summary>
    private int _formScroll;
    /// <summary>
    /// Number of form rows built last frame, which bounds the next frame's scroll.
    /// </summary>
    private int _formRows;

    /// <summary>
    /// Open equipment dropdown. At most one dropdown is live: SlotRow clears _dropdownList when it
    /// sets this, ChoiceRow clears this when it sets the list, and CloseDropdowns clears both.
    /// </summary>
    private EquipSlot? _dropdownSlot;
    /// <summary>
    /// Dropdown placement, set by HangList under the pressed form row and pulled up in the draw
    /// when it would leave the screen.
    /// </summary>
    private float _dropdownX;
    private float _dropdownY;
    private float _dropdownW;
    private int _dropdownScroll;
    private ChoiceList? _dropdownList;

    /// <summary>
    /// A paint or erase brush stroke is held, so pointer moves keep applying the tool; cleared on
    /// every pointer up.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Box mode from the rail toggle: paint and erase then drag a rectangle instead of brushing
    /// block by block.
    /// </summary>
    private bool _fillMode;
    /// <summary>
    /// Anchor cell of a pending box or joint drag; non-null means OnPointerUp will apply the
    /// rectangle between it and _fillTo.
    /// </summary>
    private (int, int)? _fillFrom;
    /// <summary>
    /// Far corner of the pending drag, clamped into the canvas as the pointer moves over the plane.
    /// </summary>
    private (int, int) _fillTo;
    /// <summary>
    /// Whether the pending box erases, captured at press time so a tool change mid-drag has no
    /// effect on it.
    /// </summary>
    private bool _fillErases;

    /// <summary>
    /// Undo snapshots, newest at index 0, each taken before a change; callers that end up changing
    /// nothing remove the snapshot they just added.
    /// </summary>
    private readonly List<MobBlueprint> _history = [];
    /// <summary>
    /// Oldest snapshots beyond this count are dropped by BeginStroke.
    /// </summary>
    private const int UndoDepth = 32;

    /// <summary>
    /// Projected quads for the current view. Each facet stores the index of its first corner in
    /// _corners, and its four corners sit there consecutively.
    /// </summary>
    private readonly List<Facet> _facets = [];
    private readonly List<Vector2> _corners = [];
    /// <summary>
    /// Facet indices sorted far to near by depth, with the single ground plate left out; only the
    /// first _paintCount entries are valid, and the array only grows.
    /// </summary>
    private int[] _paintOrder = [];
    /// <summary>
    /// The inputs the facets were last built from: design, revision, slice, yaw, pitch, scale,
    /// origin, centre, worn-gear key and person flag.
    /// </summary>
    private (MobDesign, int, int, float, float, float, Vector2, Vector3, string, bool)? _facetKey;
    /// <summary>
    /// Quads kept free for whatever draws after the canvas in the frame, such as the form,
    /// dropdowns, panels and notice; EmitFacets drops the farthest facets rather than eat into it.
    /// </summary>
    internal const int AfterCanvasReserve = 8000;
    /// <summary>
    /// Index of the one flat ground plate when one was built, else -1 and the ground is made of
    /// separate tiles that sort with everything else.
    /// </summary>
    private int _groundFacet = -1;
    /// <summary>
    /// For each paint position, the quads needed to draw it and everything nearer the eye; the
    /// entry at the end is 0, so its length is at least count + 1.
    /// </summary>
    private int[] _costToNearest = new int[1];

    /// <summary>
    /// Screen rectangle of the canvas, inset 4 pixels; pointer handlers ignore presses outside it.
    /// </summary>
    private (float X, float Y, float W, float H) _viewport;
    /// <summary>
    /// Screen point where _viewCentre lands; the centre of _viewport.
    /// </summary>
    private Vector2 _viewOrigin;
    /// <summary>
    /// Pixels per cell, refitted every draw so the design and its margin fill the viewport.
    /// </summary>
    private float _viewScale = 8f;
    /// <summary>
    /// View angles in radians; the orbit drag turns yaw freely and clamps pitch to ±1.35, and RESET
    /// VIEW and opening a design restore 0.7 and 0.3.
    /// </summary>
    private float _yaw = 0.7f;
    private float _pitch = 0.3f;
    /// <summary>
    /// Orbit state: set on a press in the viewport that hit no workable cell. _orbitFrom tracks the
    /// last pointer position for deltas, _orbitStart the press point for the click test.
    /// </summary>
    private bool _orbiting;
    private bool _orbitMoved;
    private Vector2 _orbitFrom;
    private Vector2 _orbitStart;
    private const float DragThreshold = 4f;
    /// <summary>
    /// Model point shown at the viewport centre: the middle of the used bounds, recomputed each
    /// draw.
    /// </summary>
    private Vector3 _viewCentre = new(32f, 12f, 16f);

    public const string PersonRigKey = "mobbench:person";
    /// <summary>
    /// Shown both after a dragged arm joint and after a clicked one when the hold rule reports an
    /// arm cut.
    /// </summary>
    private const string ArmCutNotice = "PART OF AN ARM STAYS ON THE BODY - MARK JUST INSIDE THE ARM";

    /// <summary>
    /// Library thumbnails keyed by blueprint instance; a ConditionalWeakTable does not keep its
    /// keys alive, so entries go away with their blueprints. A cached one is reused only while the
    /// cell count matches.
    /// </summary>
    private readonly ConditionalWeakTable<MobBlueprint, Portrait> _portraits = new();
    /// <summary>
    /// Memo for CellsOnSlice, keyed on design instance, revision and slice.
    /// </summary>
    private ((MobDesign, int, int) Key, int Count)? _onSliceMemo;
    /// <summary>
    /// Memo for UsedBounds; the slice is in the key because the measured slice range always
    /// includes the current slice.
    /// </summary>
    private ((MobDesign, int, int) Key, (int MinX, int MaxX, int MinY, int MaxY, int MinS, int MaxS) Bounds)? _boundsMemo;

    /// <summary>
    /// Exposed cube faces with their shaded colours for the current design revision and slice. They
    /// do not depend on the view, so orbiting reuses them and only reprojects.
    /// </summary>
    private readonly List<Panel> _panels = [];
    /// <summary>
    /// Empty workable cells on the current slice, drawn as clickable plane squares.
    /// </summary>
    private readonly List<(int, int)> _halo = [];
    /// <summary>
    /// Design, revision and slice that _panels and _halo were built for.
    /// </summary>
    private (MobDesign, int, int)? _panelKey;
    /// <summary>
    /// How many facets take part in painting, excluding a separate ground plate.
    /// </summary>
    private int _paintCount;
    /// <summary>
    /// First paint position actually drawn; positions before it are the farthest facets, skipped
    /// when the quad budget runs short.
    /// </summary>
    private int _firstPainted;
    /// <summary>
    /// Whether the separate ground plate was drawn this frame.
    /// </summary>
    private bool _groundPainted;

    /// <summary>
    /// Whether the person is shown and painted in their armour and held weapon.
    /// </summary>
    private bool _showOutfit = true;
    /// <summary>
    /// Armour cells in canvas space with their colours; rebuilt only when _outfitKey, the sorted
    /// armour ids joined by '|', changes.
    /// </summary>
    private readonly Dictionary<(int, int, int), Vector4> _outfit = new();
    private string _outfitKey = "";
    /// <summary>
    /// Held-weapon cells in canvas space. Its key starts as the empty string, so an empty weapon id
    /// builds nothing until a real id appears.
    /// </summary>
    private readonly Dictionary<(int, int, int), Vector4> _heldWeapon = new();
    private string? _heldWeaponKey = "";
    /// <summary>
    /// Checks whether the design can hold a weapon and whether an arm joint leaves part of an arm
    /// behind; Refresh must run on the current design before ArmCut, CanHold or Reason are read.
    /// </summary>
    private HoldRuleCache _holdRule;

    /// <summary>
    /// Hair and type dropdown arrays, kept across frames and replaced only when the labels change.
    /// </summary>
    private string[]? _styleIds;
    private string[]? _styleLabels;
    private string[]? _typeIds;
    private string[]? _typeLabels;

    public MobForgeScreen(Widgets widgets, MobDatabase database, ItemDatabase items,
        NpcTypeDatabase types)
    {
        // Starts with nothing open: an empty stats blueprint and slice 16 until a design is
        // started or opened.
        _w = widgets;
        _database = database;
        _items = items;
        _types = types;
        _typePanel = new NpcTypePanel(widgets, types, items);
        _lootPanel = new LootPanel(widgets, items);
        _notice = new TimedNotice();
        _stats = new MobBlueprint();
        _slice = 16;
    }

    /// <summary>Anything made that has not been saved, the form or the canvas.</summary>
    public bool HasUnsavedWork => _typePanel.HasUnsavedType || DesignChanged;

    /// <summary>
    /// True only when a design is open and its fingerprint differs from the one recorded at open or
    /// save.
    /// </summary>
    private bool DesignChanged
    {
        get
        {
            if (_design is null)
            {
                return false;
            }
            // The stats fingerprint goes into the memo key because form edits mutate _stats in
            // place without touching the design's revision.
            string print = ForgeChrome.Fingerprint(_stats);
            var key = (_design, _design.Revision, _design.Name, _design.IsNpc, _design.Flies, _editingId, print,
                _savedPrint);
            if (_changedMemo is { } memo && memo.Key.Equals(key))
            {
                return memo.Changed;
            }
            // The full blueprint is rebuilt and fingerprinted only on a memo miss.
            bool changed = FingerprintOfOpen() != _savedPrint;
            _changedMemo = (key, changed);
            return changed;
        }
    }

    /// <summary>
    /// Built with the third ToBlueprint argument true, while SaveCurrent builds with false and
    /// records the fingerprint of the file packing; the two must fingerprint alike for a just-saved
    /// design to read as SAVED.
    /// </summary>
    private string FingerprintOfOpen() =>
        ForgeChrome.Fingerprint(_design!.ToBlueprint(_editingId ?? "", _stats, true));

    private static string FingerprintOfSaved(MobBlueprint print) =>
        ForgeChrome.Fingerprint(MobCellPacking.ForFile(print));

    /// <summary>
    /// Saves the type panel first and gives up if that fails. Otherwise it succeeds when the design
    /// is unchanged or SaveCurrent wrote it.
    /// </summary>
    public bool TrySaveWork()
    {
        if (!_typePanel.TrySaveType())
        {
            return false;
        }
        return !DesignChanged || SaveCurrent() is not null;
    }

    /// <summary>
    /// Closes both panels and drops the open design without saving either.
    /// </summary>
    public void DiscardWork()
    {
        _typePanel.Close();
        _lootPanel.Close();
        ReturnToList();
    }

    /// <summary>
    /// True while any text field has the keyboard, whether the design name, the person's name, or a
    /// field in either panel.
    /// </summary>
    public bool IsTyping => _renaming || _namingPerson || _typePanel.IsTyping || _lootPanel.IsTyping;

    private PropertyForm Form => _formCache ??= new PropertyForm(_w, _w.Hot);

    private bool DropdownOpen => _dropdownSlot.HasValue || _dropdownList is not null;

    /// <summary>
    /// Closes whichever dropdown is open; both fields must be null for DropdownOpen to turn false.
    /// </summary>
    private void CloseDropdowns()
    {
        _dropdownSlot = null;
        _dropdownList = null;
    }

    /// <summary>
    /// Counts facet rebuilds in EnsureFacets, so a check can see whether a frame reused the cached
    /// facets.
    /// </summary>
    internal int FacetRebuilds { get; private set; }

    private void MarkDirty()
    {
    }

    // ---------------------------------------------------------------------
    // The view
    // ---------------------------------------------------------------------

    private Vector3 RotateDir(Vector3 d)
    {
        // Turns a model direction into view space: yaw about the vertical axis, then pitch about
        // the horizontal one. View Z grows toward the eye, so a face whose turned normal has
        // positive Z faces the viewer. With yaw and pitch both 0 the direction is unchanged.
        float cy = MathF.Cos(_yaw);
        float sy = MathF.Sin(_yaw);
        float x = d.X * cy + d.Z * sy;
        float z = -d.X * sy + d.Z * cy;
        float cp = MathF.Cos(_pitch);
        float sp = MathF.Sin(_pitch);
        return new Vector3(x, d.Y * cp - z * sp, d.Y * sp + z * cp);
    }

    /// <summary>
    /// Offsets by the view centre before turning, so the centre lands at view origin.
    /// </summary>
    private Vector3 ToView(Vector3 point) => RotateDir(point - _viewCentre);

    /// <summary>
    /// View X maps to screen right; view Y is subtracted because screen Y grows downward.
    /// </summary>
    private Vector2 Project(Vector3 view) =>
        new(_viewOrigin.X + view.X * _viewScale, _viewOrigin.Y - view.Y * _viewScale);

    /// <summary>
    /// Like PlaneUnder, but only succeeds for a cell inside the canvas width and height.
    /// </summary>
    private bool CellUnder(Vector2 p, out int x, out int y) =>
        PlaneUnder(p, out x, out y) && _design is { } design
        && x >= 0 && x < design.CanvasWidth && y >= 0 && y < design.CanvasHeight;

    /// <summary>
    /// Inverts the projection onto the current slice's mid-plane. A screen point fixes view X and Y
    /// but leaves depth t free; Model(t) gives the model point at depth t, its Z is linear in t,
    /// and t is solved for Z = slice + 0.5.
    /// </summary>
    private bool PlaneUnder(Vector2 p, out int x, out int y)
    {
        x = 0;
        y = 0;
        if (_viewScale <= 0.0001f)
        {
            return false;
        }
        float vx = (p.X - _viewOrigin.X) / _viewScale;
        float vy = (_viewOrigin.Y - p.Y) / _viewScale;
        float cp = MathF.Cos(_pitch);
        float sp = MathF.Sin(_pitch);
        float cy = MathF.Cos(_yaw);
        float sy = MathF.Sin(_yaw);

        Vector3 Model(float t)
        {
            float up = vy * cp + t * sp;
            float depth = -vy * sp + t * cp;
            return new Vector3(vx * cy - depth * sy, up, vx * sy + depth * cy) + _viewCentre;
        }

        // Worked case with yaw and pitch at 0: Model(t) is the view point plus the centre with Z =
        // centre.Z + t, so the step is 1 and the hit is (vx + cx, vy + cy, slice + 0.5).
        float start = Model(0f).Z;
        float step = Model(1f).Z - start;
        // A tiny step means the slice plane is seen nearly edge-on, where t would blow up, so the
        // point is rejected.
        if (MathF.Abs(step) < 0.02f)
        {
            return false;
        }
        Vector3 hit = Model((_slice + 0.5f - start) / step);
        if (!float.IsFinite(hit.X) || !float.IsFinite(hit.Y))
        {
            return false;
        }
        // Clamped before the cast so a huge but finite hit cannot overflow int; the floor maps
        // -0.5 to -1, which CellUnder then rejects.
        x = (int)MathF.Floor(Math.Clamp(hit.X, -1e6f, 1e6f));
        y = (int)MathF.Floor(Math.Clamp(hit.Y, -1e6f, 1e6f));
        return true;
    }

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private bool InViewport(Vector2 p) =>
        p.X >= _viewport.X && p.X <= _viewport.X + _viewport.W
        && p.Y >= _viewport.Y && p.Y <= _viewport.Y + _viewport.H;

    /// <summary>
    /// Slices the user may reach. People get exactly the slices their cells occupy; other designs
    /// get one more on each side, clamped to the canvas. Cells on slices 14 to 17 of a creature
    /// give 13 to 18. An empty creature gives the middle slice ±1, and no design gives 0 to 31.
    /// </summary>
    private (int Lo, int Hi) SliceRange()
    {
        if (_design is null)
        {
            return (0, 31);
        }
        int slices = _design.CanvasSlices;
        int lo = _design.CanvasMiddle;
        int hi = _design.CanvasMiddle;
        bool any = false;
        foreach ((int, int, int) cell in _design.Cells.Keys)
        {
            int s = cell.Item3;
            if (!any)
            {
                lo = hi = s;
                any = true;
            }
            else
            {
                lo = Math.Min(lo, s);
                hi = Math.Max(hi, s);
            }
        }
        if (_design.IsNpc && any)
        {
            return (lo, hi);
        }
        return (Math.Max(0, lo - 1), Math.Min(slices - 1, hi + 1));
    }

    /// <summary>
    /// Each read rescans every cell through SliceRange.
    /// </summary>
    private int SliceLo => SliceRange().Lo;
    private int SliceHi => SliceRange().Hi;

    public event Action? CloseRequested;
    public event Action? BackRequested;
    public event Action<MobBlueprint>? Saved;
    public event Action<MobBlueprint>? SpawnRequested;
    public event Action<MobBlueprint>? FightRequested;
    public event Action? PersonChanged;

    public bool PaintingPerson => _design?.IsNpc ?? false;

    public bool PersonCovered => _typePanel.IsOpen || _lootPanel.IsOpen;

    /// <summary>
    /// The person preview area: the canvas column inset 4 pixels on each side.
    /// </summary>
    public (float X, float Y, float W, float H) PersonWell(int width) =>
        (Gm.CanvasX + 4f, Gm.BodyY + 4f, Gm.CanvasWidth(width) - 8f, Gm.BodyHeight - 8f);

    /// <summary>
    /// Spin measured from a quarter turn, which is the facing CharacterBrush gets for picking.
    /// </summary>
    public float PersonFacing => MathF.PI / 2f + _person.Spin;

    public float PersonTip => _person.Tilt;

    /// <summary>
    /// Yields nothing unless a person is open. Avatar cells come first; outfit cells follow only
    /// while worn gear is shown, shifted by -32 in x and -16 in s, so an outfit cell at (40, 10,
    /// 20) comes out at (8, 10, 4).
    /// </summary>
    public IEnumerable<(int, int, int, BlockType)> PersonCells()
    {
        if (_design is not { } design || !design.IsNpc)
        {
            yield break;
        }
        foreach ((int, int, int, BlockType) cell in MobDatabase.AvatarCells(design.ToBlueprint(_editingId ?? "", _stats, false)))
        {
            yield return cell;
        }
        if (!_showOutfit)
        {
            yield break;
        }
        foreach ((int x, int y, int s, BlockType block) in MobDatabase.OutfitCells(_stats.ArmourItemIds, _items))
        {
            yield return (x - 32, y, s - 16, block);
        }
    }

    /// <summary>
    /// Null for anything but a person; otherwise the hair Hairstyles works out from the stats.
    /// </summary>
    public IEnumerable<(int, int, int, BlockType)>? PersonHair()
    {
        if (_design is not { IsNpc: true })
        {
            return null;
        }
        return Hairstyles.WornBy(_stats);
    }

    // ---------------------------------------------------------------------
    // For the build checks
    // ---------------------------------------------------------------------

    internal void OpenForChecks(MobBlueprint print)
    {
        // Points the roster tab at the blueprint's kind before opening it, as a player's library
        // click would.
        _buildingNpcs = print.IsNpc;
        _buildingBosses = print.IsWorldBoss;
        StartEditing(print);
    }

    internal MobDesign? DesignForChecks => _design;

    internal MobBlueprint StatsForChecks => _stats;

    internal void PickColourForChecks(MobMaterial material)
    {
        _material = material;
        _tool = Tool.Paint;
    }

    /// <summary>Which half of the person the brush is allowed to paint.</summary>
    internal CharacterBrush.Reach ReachForChecks
    {
        // Read and written as is; no clamping.
        get => _reach;
        set => _reach = value;
    }

    internal void ReplaceLastForChecks() => ReplaceLastOnPerson();

    /// <summary>Face the person straight ahead again.</summary>
    internal void FaceForwardForChecks() => _person.Reset();

    internal void ShowWornForChecks(bool on)
    {
        // Raises PersonChanged only when the setting really flips.
        if (_showOutfit == on)
        {
            return;
        }
        _showOutfit = on;
        PersonChanged?.Invoke();
    }

    internal (int X, int Y, int S)? SquareAtForChecks(Vector2 position)
        => PersonSquareAt(position);

    internal MobBlueprint? SaveForChecks() => SaveCurrent();

    /// <summary>
    /// Writes are clamped into the current slice range, so a check cannot put the slice where the
    /// user could not.
    /// </summary>
    internal int SliceForChecks
    {
        get => _slice;
        set => _slice = Math.Clamp(value, SliceLo, SliceHi);
    }

    internal (int Lo, int Hi) SliceRangeForChecks => SliceRange();

    /// <summary>Which screen point a cell's centre draws at, under the current view.</summary>
    internal Vector2 CellScreenForChecks(int x, int y) =>
        Project(ToView(new Vector3(x + 0.5f, y + 0.5f, _slice + 0.5f)));

    internal float ViewScaleForChecks => _viewScale;

    /// <summary>Turn the scroll wheel one notch at a point, the way a player does.</summary>
    internal void ScrollForChecks(float delta, Vector2 over)
    {
        // The mouse is moved first because OnScroll routes by the mouse's X position.
        _w.SetMouse(over);
        OnScroll(delta);
    }

    /// <summary>
    /// Enum.Parse throws for a name that is not a Tool member.
    /// </summary>
    internal void PickToolForChecks(string tool) => _tool = Enum.Parse<Tool>(tool);

    /// <summary>
    /// Setting it drops any pending anchor, as the rail toggle does.
    /// </summary>
    internal bool BoxForChecks
    {
        get => _fillMode;
        set { _fillMode = value; _fillFrom = null; }
    }

    /// <summary>Where the box's far corner is - null until one is held.</summary>
    internal (int, int)? BoxCornerForChecks => _fillFrom is not null ? _fillTo : null;

    internal void OpenLootForChecks()
    {
        // Throws if no design is open.
        _lootPanel.Open(_stats.Loot, _design!.Name + " drops");
    }

    internal bool UnsavedForChecks => HasUnsavedWork;

    /// <summary>
    /// Ticks the notice and the hold-to-confirm timer; the hold also reads where the mouse is.
    /// </summary>
    public void Update(float dt)
    {
        _notice.Tick(dt);
        _hold.Tick(dt, _w.Mouse);
    }

    /// <summary>
    /// Opening from a portal always lands on the creatures tab with nothing open.
    /// </summary>
    public void OpenedFromPortal()
    {
        ReturnToList();
        _buildingNpcs = false;
        _buildingBosses = false;
    }

    /// <summary>
    /// Drops the open design and its typing, drag and dropdown state. _stats is left as it is;
    /// DesignChanged reads false with no design, so it stops counting as unsaved.
    /// </summary>
    public void ReturnToList()
    {
        _design = null;
        _editingId = null;
        _renaming = false;
        _namingPerson = false;
        _dragging = false;
        _listScroll = 0;
        CloseDropdowns();
        _typePanel.Close();
        _lootPanel.Close();
    }

    /// <summary>
    /// World bosses are made only when the people tab is not chosen. People start from the NPC
    /// template; creatures from a MobDesign given 1, bosses from one given 2. The stats copy the
    /// design's Detail, and a boss also starts named, flying, 30 metres tall and with a fresh boss
    /// card.
    /// </summary>
    private void StartNew()
    {
        bool boss = _buildingBosses && _buildingNpcs != true;
        _design = _buildingNpcs == true ? MobDatabase.NpcTemplate() : new MobDesign(boss ? 2 : 1);
        _stats = new MobBlueprint
        {
            Detail = _design.Detail,
        };
        if (boss)
        {
            _design.Name = "World Boss";
            _design.Flies = true;
            _stats.WorldBoss = new WorldBossCard();
            _stats.HeightMetres = 30f;
        }
        _editingId = null;
        ResetEditor();
    }

    /// <summary>
    /// Stats are copied so the form's in-place edits do not reach the database's blueprint before a
    /// save.
    /// </summary>
    private void StartEditing(MobBlueprint print)
    {
        _design = MobDesign.FromBlueprint(print);
        _stats = CopyStats(print);
        _editingId = print.Id;
        ResetEditor();
    }

    /// <summary>
    /// Every mode, selection, drag, dropdown and panel goes back to its default, the undo history
    /// empties and the person view faces forward. The saved fingerprint is recorded last, from the
    /// design as opened, so a design that was just opened reads as SAVED.
    /// </summary>
    private void ResetEditor()
    {
        _tool = Tool.Paint;
        _material = _design?.IsNpc == true
            ? MobMaterial.SkinLight
            : MobMaterial.Fur;
        // Falls back to 16 when nothing is open.
        _slice = _design?.CanvasMiddle ?? 16;
        _renaming = false;
        _namingPerson = false;
        CloseDropdowns();
        _typePanel.Close();
        _lootPanel.Close();
        _orbiting = false;
        _fillFrom = null;
        _yaw = 0.7f;
        _pitch = 0.3f;
        _history.Clear();
        _person.Reset();
        _reach = CharacterBrush.Reach.Everything;
        _lastTouched = null;
        PersonChanged?.Invoke();
        MarkDirty();
        _notice.Clear();
        _savedPrint = _design is null ? "" : FingerprintOfOpen();
    }

    /// <summary>
    /// Lists are copied with ToList, and the serpent and boss cards go through their own Clone, so
    /// later edits to the copy's lists leave the source's lists untouched. Fields not listed keep a
    /// new blueprint's defaults; the cells come from the design at save time.
    /// </summary>
    internal static MobBlueprint CopyStats(MobBlueprint from) => WithTuning(from, new()
    {
        HealthPoints = from.HealthPoints,
        DamagePoints = from.DamagePoints,
        HeightMetres = from.HeightMetres,
        WalkSpeedMetres = from.WalkSpeedMetres,
        ChaseSpeedMetres = from.ChaseSpeedMetres,
        AttackRangeMetres = from.AttackRangeMetres,
        AttackInterval = from.AttackInterval,
        AggroRangeMetres = from.AggroRangeMetres,
        ExperienceReward = from.ExperienceReward,
        DropChance = from.DropChance,
        SpecialAttacks = from.SpecialAttacks.ToList(),
        Aggressive = from.Aggressive,
        Temper = from.Temper,
        ArmourItemIds = from.ArmourItemIds.ToList(),
        WeaponItemId = from.WeaponItemId,
        BigLeaps = from.BigLeaps,
        Voice = from.Voice,
        Gait = from.Gait,
        Serpent = from.Serpent?.Clone(),
        HairStyle = from.HairStyle,
        HairColour = from.HairColour,
        NpcType = from.NpcType,
        PersonName = from.PersonName,
        Gender = from.Gender,
        Hostile = from.Hostile,
        RangedWeapon = from.RangedWeapon,
        RangedRangeMetres = from.RangedRangeMetres,
        RangedInterval = from.RangedInterval,
        Loot = from.Loot.ToList(),
        Source = from.Source,
        WorldBoss = from.WorldBoss?.Clone(),
        Detail = from.Detail,
    });

    /// <summary>Copies each tuned attack into the new blueprint as a fresh entry.</summary>
    private static MobBlueprint WithTuning(MobBlueprint from, MobBlueprint to)
    {
        // Each tuning is copied field by field into a new AbilityTuning, so changing one in the
        // copy never reaches the source blueprint.
        foreach ((string key, AbilityTuning tuning) in from.AbilityTuning)
        {
            to.AbilityTuning[key] = new AbilityTuning
            {
                Level = tuning.Level,
                Damage = tuning.Damage,
                Cooldown = tuning.Cooldown,
                Duration = tuning.Duration,
                Speed = tuning.Speed,
                Radius = tuning.Radius,
            };
        }
        return to;
    }

    // ---------------------------------------------------------------------
    // Editing the open design
    // ---------------------------------------------------------------------

    private void BeginStroke()
    {
        // Called before a change is made, so undo restores the state before the stroke. A whole
        // brush drag takes one snapshot at its press, so it undoes as one step.
        if (_design is null)
        {
            return;
        }
        // Newest first, so Undo and the callers that back out a no-op stroke both work on index 0.
        _history.Insert(0, _design.Snapshot());
        if (_history.Count > UndoDepth)
        {
            _history.RemoveAt(_history.Count - 1);
        }
    }

    /// <summary>
    /// Rebuilds the design from the newest snapshot but keeps the current name and flying flag, so
    /// an undo never reverts a rename. _stats is not in the snapshot and is left alone.
    /// </summary>
    private void Undo()
    {
        if (_design is null)
        {
            return;
        }
        if (_history.Count == 0)
        {
            _notice.Show("NOTHING TO UNDO", 4f);
            return;
        }
        MobDesign restored = MobDesign.FromBlueprint(_history[0]);
        _history.RemoveAt(0);
        restored.Name = _design.Name;
        restored.Flies = _design.Flies;
        _design = restored;
        MarkDirty();
        PersonChanged?.Invoke();
        _notice.Show($"UNDID A STROKE ({_design.Cells.Count} BLOCKS LEFT)", 2f);
    }

    /// <summary>Writes the open design to disk and returns it.</summary>
    private MobBlueprint? SaveCurrent()
    {
        // An invalid design is refused with the design's own reason shown and the refusal sound
        // played, and null is returned.
        if (_design is null)
        {
            return null;
        }
        if (!_design.Valid(out string reason))
        {
            _notice.Show(reason, 4f);
            SaveSound.NotKept();
            return null;
        }
        // A new design takes a free id derived from its name; storing it means later saves
        // overwrite the same blueprint.
        string id = _editingId ?? _database.FreeId(_design.Name);
        MobBlueprint print = _design.ToBlueprint(id, _stats, false);
        _database.Save(print);
        _editingId = id;
        // Recorded from the packed blueprint that was written, so the design reads as SAVED right
        // after.
        _savedPrint = FingerprintOfSaved(print);
        SaveSound.Kept();
        Saved?.Invoke(print);
        return print;
    }

    // ---------------------------------------------------------------------
    // Keyboard and scroll
    // ---------------------------------------------------------------------

    public void OnKeyDown(Key key, bool control = false)
    {
        // A dialog is on top of everything, and a key that landed on the page
        // looking at it would be a stroke nobody made.
        if (_typePanel.OnKeyDown(key))
        {
            return;
        }
        if (_lootPanel.OnKeyDown(key))
        {
            return;
        }
        // Ctrl+Z is ignored while either name field is being typed.
        if (control && key == Key.Z && _design is not null && !_renaming && !_namingPerson)
        {
            Undo();
            return;
        }
        // While a name field has the keyboard, Enter and Escape leave it and Backspace drops the
        // last character; other keys do nothing, since characters come through OnCharacter.
        if (_renaming && _design is not null)
        {
            if (key is Key.Enter or Key.Escape)
            {
                _renaming = false;
            }
            else if (key == Key.Backspace && _design.Name.Length > 0)
            {
                _design.Name = _design.Name[..^1];
            }
        }
        else if (_namingPerson && _design is not null)
        {
            if (key is Key.Enter or Key.Escape)
            {
                _namingPerson = false;
            }
            else if (key == Key.Backspace && _stats.PersonName.Length > 0)
            {
                _stats.PersonName = _stats.PersonName[..^1];
            }
        }
        else if (key == Key.Escape)
        {
            // Escape peels back one layer at a time: first an open dropdown, then the open design
            // through BackRequested, then the whole screen through CloseRequested.
            if (DropdownOpen)
            {
                CloseDropdowns();
            }
            else if (_design is not null)
            {
                BackRequested?.Invoke();
            }
            else
            {
                CloseRequested?.Invoke();
            }
        }
    }

    /// <summary>
    /// The panels get first refusal. Control characters are dropped here because Backspace and
    /// Enter arrive through OnKeyDown. Both names stop at 22 characters, and the person's name
    /// takes priority when both flags could be set.
    /// </summary>
    public void OnCharacter(char c)
    {
        if (_typePanel.OnCharacter(c))
        {
            return;
        }
        if (_lootPanel.OnCharacter(c))
        {
            return;
        }
        if (_design is null || char.IsControl(c))
        {
            return;
        }
        if (_namingPerson)
        {
            if (_stats.PersonName.Length < 22)
            {
                _stats.PersonName += c;
            }
            return;
        }
        if (!_renaming)
        {
            return;
        }
        if (_design.Name.Length < 22)
        {
            _design.Name += c;
        }
    }

    /// <summary>
    /// Routing goes panels first, then an open dropdown, then the form when the mouse is right of
    /// _formX, then the library rows, and only then the slices. Each notch moves one row: a
    /// positive delta scrolls a list up and moves to the next slice.
    /// </summary>
    public void OnScroll(float delta)
    {
        if (_typePanel.OnScroll(delta))
        {
            return;
        }
        if (_lootPanel.OnScroll(delta))
        {
            return;
        }
        if (DropdownOpen)
        {
            _dropdownScroll = Math.Max(0, _dropdownScroll - MathF.Sign(delta));
            return;
        }
        if (_w.Mouse.X >= _formX)
        {
            _formScroll = Math.Max(0, _formScroll - MathF.Sign(delta));
            return;
        }
        // The library half scrolls its rows; the middle scrolls slices.
        if (_design is null || _w.Mouse.X < Gm.RailX || PaintingPerson)
        {
            _listScroll = Math.Max(0, _listScroll - MathF.Sign(delta));
            return;
        }
        (int lo, int hi) = SliceRange();
        int next = _slice + (delta > 0 ? 1 : -1);
        if ((next > hi && hi < _design.CanvasSlices - 1) || (next < lo && lo > 0))
        {
            _notice.Show(_design.IsNpc ? "THE BODY ENDS HERE" : "BUILD ON THIS SLICE TO UNLOCK THE NEXT", 2f);
        }
        _slice = Math.Clamp(next, lo, hi);
    }

    // ---------------------------------------------------------------------
    // Mouse
    // ---------------------------------------------------------------------

    /// <summary>Whether a cell on the current slice can be worked: inside the empty
    /// starting area, or on or beside a filled block.</summary>
    private bool Workable(int x, int y)
    {
        // People never have workable cells; they are only recoloured.
        if (_design is null || _design.IsNpc)
        {
            return false;
        }
        // An empty design works inside the starting box from UsedBounds. With a canvas 64 wide at
        // detail 1, that is x 22 to 41 and y 0 to 15.
        if (_design.Cells.Count == 0)
        {
            var (left, right, bottom, top, _, _) = UsedBounds();
            return x >= left && x <= right && y >= bottom && y <= top;
        }
        if (_design.Filled(x, y, _slice))
        {
            return true;
        }
        // The neighbours include the slices in front and behind, so a new slice can be started
        // against a block on the one before.
        return _design.Filled(x + 1, y, _slice) || _design.Filled(x - 1, y, _slice)
            || _design.Filled(x, y + 1, _slice) || _design.Filled(x, y - 1, _slice)
            || _design.Filled(x, y, _slice + 1) || _design.Filled(x, y, _slice - 1);
    }

    /// <summary>
    /// The hold buttons are checked first, then grabbing the person preview, then the plane. After
    /// that, people send the press to widgets, a creature press in the viewport starts an
    /// orbit-or-click, and anything else goes to widgets.
    /// </summary>
    public void OnPointerDown(Vector2 position)
    {
        if (_hold.PressAt(position))
        {
            return;
        }
        if (PaintingPerson && !DropdownOpen && !_typePanel.IsOpen && !_lootPanel.IsOpen && _person.TryGrab(position))
        {
            return;
        }
        if (_design is not null && !DropdownOpen && !_typePanel.IsOpen && !_lootPanel.IsOpen && InViewport(position)
            && CellUnder(position, out int x, out int y) && Workable(x, y))
        {
            // Joint tools and box mode only record an anchor here; the work happens on release,
            // over the dragged rectangle.
            if (_tool is Tool.LegJoint or Tool.ArmJoint || (_fillMode && FillsRectangles))
            {
                _fillFrom = (x, y);
                _fillTo = (x, y);
                _fillErases = _tool == Tool.Erase;
                return;
            }
            // Only paint and erase keep applying while dragged; the mark tools apply once at the
            // press, with no snapshot taken here.
            _dragging = _tool is Tool.Paint or Tool.Erase;
            if (_dragging)
            {
                BeginStroke();
            }
            ApplyTool(x, y);
            return;
        }
        if (PaintingPerson)
        {
            _w.Click(position, false);
            return;
        }
        if (_design is not null && !DropdownOpen && !_typePanel.IsOpen && !_lootPanel.IsOpen && InViewport(position))
        {
            // No work happens yet: release decides between an orbit and a click on whatever facet
            // lies under the press.
            _orbiting = true;
            _orbitMoved = false;
            _orbitFrom = position;
            _orbitStart = position;
            return;
        }
        _w.Click(position, false);
    }

    public void OnPointerMove(Vector2 position)
    {
        // The mouse is always recorded, so hover effects follow it even with nothing open.
        _w.SetMouse(position);
        if (_design is null)
        {
            return;
        }
        if (_person.Held)
        {
            _person.Drag(position);
            return;
        }
        if (_orbiting)
        {
            // Yaw turns 0.012 radians per pixel across and pitch 0.01 per pixel down. Pitch is
            // clamped to ±1.35 so the view never flips over the top.
            Vector2 moved = position - _orbitFrom;
            _orbitFrom = position;
            // Moving more than 4 pixels from the press, measured as |dx| + |dy|, turns it into an
            // orbit. A press that never moves that far is treated as a click on release.
            Vector2 travel = position - _orbitStart;
            if (MathF.Abs(travel.X) + MathF.Abs(travel.Y) > DragThreshold)
            {
                _orbitMoved = true;
            }
            _yaw += moved.X * 0.012f;
            _pitch = Math.Clamp(_pitch + moved.Y * 0.01f, -1.35f, 1.35f);
            return;
        }
        // The corner follows the plane even outside the canvas and is then clamped into it, so a
        // box can be dragged off the edge.
        if (_fillFrom.HasValue)
        {
            if (PlaneUnder(position, out int px, out int py))
            {
                _fillTo = (Math.Clamp(px, 0, _design.CanvasWidth - 1), Math.Clamp(py, 0, _design.CanvasHeight - 1));
            }
            return;
        }
        // A held stroke applies at each cell the pointer crosses; the tool's own rules decide
        // whether a block lands or a notice shows.
        if (_dragging && CellUnder(position, out int x, out int y))
        {
            ApplyTool(x, y);
        }
    }

    public void OnPointerUp(Vector2 position)
    {
        // A drag and a hold always end on release, whatever else the release does.
        _dragging = false;
        _hold.Release();
        if (_person.Held)
        {
            // When Release reports false, the grab counts as a click and paints the square under
            // the pointer.
            if (!_person.Release())
            {
                PaintPerson(position);
            }
            return;
        }
        if (_orbiting)
        {
            _orbiting = false;
            // A press that never passed the drag threshold is a click: a facet under it gets the
            // tool, otherwise it goes to widgets.
            if (!_orbitMoved && !TryFacetClick(position, false))
            {
                _w.Click(position, false);
            }
            return;
        }
        if (_design is null || _fillFrom is not { } from)
        {
            return;
        }
        // The anchor is cleared before anything else, so no early return can leave a stale box
        // behind.
        _fillFrom = null;
        (int fromX, int fromY) = from;
        (int toX, int toY) = _fillTo;
        BeginStroke();
        if (_tool is Tool.LegJoint or Tool.ArmJoint)
        {
            MobJointKind kind = _tool == Tool.LegJoint ? MobJointKind.Leg : MobJointKind.Arm;
            string word = kind == MobJointKind.Leg ? "LEG" : "ARM";
            // Dragging from a marked column removes that mark instead, and the snapshot is kept so
            // it can be undone.
            if (_design.UnmarkColumn(fromX, fromY))
            {
                MarkDirty();
                return;
            }
            // On failure the snapshot is dropped, since nothing changed. With fewer than 4 joints
            // of that kind the problem is where the drag went: a limb beyond means the drag
            // crossed empty cells, and otherwise nothing lies beyond. With 4 already, the limit is
            // named.
            if (!_design.MarkJoint(kind, fromX, fromY, _slice, toX, toY))
            {
                _history.RemoveAt(0);
                string why = _design.Joints.Count(j => j.Kind == kind) < 4
                    ? (_design.LimbBeyond(kind, fromX, fromY, _slice, toX, toY)
                        ? "DRAG A JOINT ACROSS SOLID BLOCKS"
                        : NothingBeyond(kind))
                    : $"NO MORE THAN 4 {word} JOINTS";
                _notice.Show(why, 4f);
                return;
            }
            MarkDirty();
            if (kind == MobJointKind.Arm && ArmCutNow())
            {
                _notice.Show(ArmCutNotice, 5f);
                return;
            }
            _notice.Show(word + " JOINT MARKED", 1.5f);
            return;
        }
        // People can only have existing squares recoloured; creatures fill or erase the rectangle.
        // Each returns how many blocks changed.
        int count = _design.IsNpc
            ? _design.Recolour(fromX, fromY, toX, toY, _slice, _material)
            : _fillErases
                ? _design.EraseRegion(fromX, fromY, toX, toY, _slice)
                : _design.Fill(fromX, fromY, toX, toY, _slice, _material);
        // Zero changes drops the snapshot, so undo never lands on a no-op.
        if (count == 0)
        {
            _history.RemoveAt(0);
            _notice.Show(_design.IsNpc ? "NOTHING TO PAINT THERE - THE BODY IS FIXED" : "THAT BOX REACHED NOTHING TO BUILD FROM", 2.5f);
            return;
        }
        MarkDirty();
        _notice.Show($"{(_fillErases ? "CLEARED" : "FILLED")} {count} BLOCKS", 1.5f);
    }

    /// <summary>
    /// Box mode only changes paint and erase; the mark tools always click.
    /// </summary>
    private bool FillsRectangles => _tool is Tool.Paint or Tool.Erase;

    /// <summary>
    /// Null unless a person is open; CharacterBrush picks the square under the pointer, using the
    /// last drawn well, the current facing and tilt, and the reach limit.
    /// </summary>
    private (int X, int Y, int S)? PersonSquareAt(Vector2 position)
    {
        if (_design is { IsNpc: true } design)
        {
            return CharacterBrush.SquareAt(design.Cells.Keys, position, _personWell, PersonFacing, PersonTip, _reach);
        }
        return null;
    }

    /// <summary>
    /// Only an existing square can be recoloured, and painting it its own colour takes no snapshot.
    /// The replaced colour is kept for REPLACE.
    /// </summary>
    private void PaintPerson(Vector2 position)
    {
        if (_design is not { IsNpc: true } design || PersonSquareAt(position) is not { } square)
        {
            return;
        }
        if (!design.Cells.TryGetValue((square.X, square.Y, square.S), out MobMaterial was))
        {
            return;
        }
        if (was == _material)
        {
            return;
        }
        BeginStroke();
        _lastTouched = was;
        design.Paint(square.X, square.Y, square.S, _material);
        MarkDirty();
        PersonChanged?.Invoke();
    }

    /// <summary>Repaint every square still holding the colour the last paint replaced.</summary>
    private void ReplaceLastOnPerson()
    {
        // Does nothing when no colour was recorded, when it equals the current brush, or when no
        // square still holds it. Every match is repainted under one snapshot, so a single undo
        // reverses the lot.
        if (_design is not { IsNpc: true } design || _lastTouched is not { } was || was == _material)
        {
            return;
        }
        List<(int, int, int)> squares = design.Cells.Where(c => c.Value == was).Select(c => c.Key).ToList();
        if (squares.Count == 0)
        {
            return;
        }
        BeginStroke();
        foreach ((int x, int y, int s) in squares)
        {
            design.Paint(x, y, s, _material);
        }
        _lastTouched = null;
        MarkDirty();
        PersonChanged?.Invoke();
        _notice.Show($"{squares.Count} SQUARES REPAINTED", 2f);
    }

    /// <summary>
    /// On a person a right-click lifts the colour under it into the brush and switches to paint. On
    /// a creature it erases the filled cell on the plane, else the cell face under the pointer,
    /// else goes to widgets.
    /// </summary>
    public void OnPointerRightDown(Vector2 position)
    {
        if (PaintingPerson && !DropdownOpen && !_typePanel.IsOpen && !_lootPanel.IsOpen)
        {
            if (PersonSquareAt(position) is { } square
                && _design!.Cells.TryGetValue((square.X, square.Y, square.S), out MobMaterial lifted))
            {
                _material = lifted;
                _tool = Tool.Paint;
            }
            return;
        }
        if (_design is not null && !DropdownOpen && !_typePanel.IsOpen && !_lootPanel.IsOpen && InViewport(position)
            && CellUnder(position, out int x, out int y) && _design.Filled(x, y, _slice))
        {
            BeginStroke();
            EraseAt(x, y);
            return;
        }
        if (TryFacetClick(position, true))
        {
            return;
        }
        _w.ClickRight(position);
    }

    /// <summary>
    /// People are never changed here. Each mark tool first tries to remove a mark on the clicked
    /// column, so clicking an existing mark takes it off. The callers take the undo snapshot.
    /// </summary>
    private void ApplyTool(int x, int y)
    {
        if (_design is null || _design.IsNpc)
        {
            return;
        }
        MarkDirty();
        switch (_tool)
        {
            case Tool.Paint:
                // Painting an already filled cell is not an error; the notice shows only when the
                // block could not attach.
                if (!_design.Paint(x, y, _slice, _material) && !_design.Filled(x, y, _slice))
                {
                    _notice.Show("EVERY BLOCK MUST TOUCH THE CREATURE - NO FLOATING PARTS", 4f);
                }
                break;
            case Tool.Erase:
                EraseAt(x, y);
                break;
            case Tool.Foot:
                if (_design.UnmarkColumn(x, y))
                {
                    break;
                }
                // Feet go only on row 0 and only on a filled block; MarkFoot refusing means the
                // limit of 4 is reached.
                if (y != 0)
                {
                    _notice.Show("FEET GO ON THE BOTTOM ROW ONLY", 4f);
                }
                else if (!_design.Filled(x, y, _slice))
                {
                    _notice.Show("MARK FEET ON A FILLED BLOCK", 4f);
                }
                else if (!_design.MarkFoot(x, y, _slice))
                {
                    _notice.Show("NO MORE THAN 4 FEET", 4f);
                }
                break;
            case Tool.Hand:
                if (_design.UnmarkColumn(x, y))
                {
                    break;
                }
                // A hand needs some arm joint to exist and must sit above the foot rows, e.g. at
                // row 4 or higher when there are 4 foot rows.
                if (!_design.Joints.Any(j => j.Kind == MobJointKind.Arm))
                {
                    _notice.Show("MARK AN ARM JOINT FIRST - A HAND GOES ON AN ARM", 4f);
                }
                else if (y < _design.CanvasFootRows)
                {
                    _notice.Show("HANDS CANNOT GO ON THE BOTTOM " + RowsWord(_design.CanvasFootRows) + " ROWS", 4f);
                }
                else if (!_design.Filled(x, y, _slice))
                {
                    _notice.Show("MARK HANDS ON A FILLED BLOCK", 4f);
                }
                else if (!_design.MarkHand(x, y, _slice))
                {
                    _notice.Show("NO MORE THAN 4 HANDS", 4f);
                }
                break;
            case Tool.LegJoint:
            case Tool.ArmJoint:
            {
                MobJointKind kind = _tool == Tool.LegJoint ? MobJointKind.Leg : MobJointKind.Arm;
                // A joint must sit on a filled block with limb cells beyond it, and there are at
                // most 4 of each kind. An arm joint that succeeds is then checked for a cut arm.
                if (_design.UnmarkColumn(x, y))
                {
                    break;
                }
                if (!_design.Filled(x, y, _slice))
                {
                    _notice.Show("ANCHOR JOINTS ON A FILLED BLOCK", 4f);
                }
                else if (!_design.LimbBeyond(kind, x, y, _slice))
                {
                    _notice.Show(NothingBeyond(kind), 4f);
                }
                else if (!_design.MarkJoint(kind, x, y, _slice))
                {
                    _notice.Show($"NO MORE THAN 4 {(kind == MobJointKind.Leg ? "LEG" : "ARM")} JOINTS", 4f);
                }
                else if (kind == MobJointKind.Arm && ArmCutNow())
                {
                    _notice.Show(ArmCutNotice, 5f);
                }
                break;
            }
            case Tool.WeakPoint:
                if (_design.UnmarkColumn(x, y))
                {
                    break;
                }
                // Weak points need a filled block; at most 6.
                if (!_design.Filled(x, y, _slice))
                {
                    _notice.Show("MARK A WEAK POINT ON A FILLED BLOCK", 4f);
                }
                else if (!_design.MarkWeakPoint(x, y, _slice))
                {
                    _notice.Show("NO MORE THAN 6 WEAK POINTS", 4f);
                }
                break;
        }
    }

    /// <summary>
    /// Refreshes the hold rule on the open design before reading it; it throws if nothing is open.
    /// </summary>
    private bool ArmCutNow()
    {
        _holdRule.Refresh(_design!);
        return _holdRule.ArmCut;
    }

    private static string NothingBeyond(MobJointKind kind) =>
        kind == MobJointKind.Leg
            ? "NOTHING BELOW THAT JOINT FOR A LEG TO HANG FROM"
            : "NOTHING OUTWARD OF THAT JOINT FOR AN ARM TO REACH WITH";

    /// <summary>
    /// Spells out 4 and 8; any other count is printed as digits, so 6 gives "6".
    /// </summary>
    private static string RowsWord(int rows) => rows switch
    {
        4 => "FOUR",
        8 => "EIGHT",
        _ => rows.ToString(),
    };

    /// <summary>
    /// A mark on the cell is removed first and the block stays; a second erase then removes the
    /// block. A joint matches on its anchor cell.
    /// </summary>
    private void EraseAt(int x, int y)
    {
        if (_design is null)
        {
            return;
        }
        if (_design.Feet.Contains((x, y, _slice)) || _design.Hands.Contains((x, y, _slice))
            || _design.WeakPoints.Contains((x, y, _slice))
            || _design.Joints.Any(j => j.X == x && j.Y == y && j.S == _slice))
        {
            _design.UnmarkAt(x, y, _slice);
            return;
        }
        _design.Erase(x, y, _slice);
    }

    // ---------------------------------------------------------------------
    // Drawing
    // ---------------------------------------------------------------------

    public void Draw(int width, int height)
    {
        // Background panel, library, canvas and form are drawn first, so a dropdown, then the
        // panels, then the notice paint over them in that order. The hold buttons are reset at the
        // start of each frame.
        _hold.BeginFrame();
        Gm.Panel(_w, width, height);
        DrawLibrary(width);
        DrawCanvasColumn(width);
        DrawForm(width);
        if (_design is not null && _dropdownSlot is { } slot)
        {
            DrawDropdown(width, height, slot);
        }
        else if (_design is not null && _dropdownList is { } list)
        {
            DrawChoices(width, height, list);
        }
        _typePanel.Draw(width, height);
        _lootPanel.Draw(width, height);
        if (_notice.Showing)
        {
            _w.LabelCentred(width * 0.5f, height - 34, 2, _notice.Text, Widgets.Fade(Widgets.WarnText, _notice.Alpha));
        }
    }

    private void DrawLibrary(int width)
    {
        // The same filter as RosterListForChecks: bosses only on the boss tab, otherwise people or
        // creatures with bosses left out.
        bool bosses = _buildingBosses && _buildingNpcs != true;
        bool npcs = _buildingNpcs == true;
        List<MobBlueprint> roster = _database.All
            .Where(m => bosses ? m.IsWorldBoss : m.IsNpc == npcs && !m.IsWorldBoss)
            .ToList();
        Gm.Head(_w, Gm.LibraryX, Gm.HeadY, 420f, "LIBRARY",
            $"{roster.Count} {(bosses ? "WORLD BOSSES" : npcs ? "PEOPLE" : "CREATURES")}");

        const float tabWidth = 140f;
        // Switching tab also resets the list scroll, since the new roster may be shorter.
        RosterTab(Gm.LibraryX, tabWidth, "CREATURES", !npcs && !bosses, () =>
        {
            _buildingNpcs = false;
            _buildingBosses = false;
            _listScroll = 0;
        });
        RosterTab(Gm.LibraryX + tabWidth, tabWidth, "PEOPLE", npcs, () =>
        {
            _buildingNpcs = true;
            _buildingBosses = false;
            _listScroll = 0;
        });
        RosterTab(Gm.LibraryX + tabWidth * 2f, tabWidth, "WORLD BOSSES", bosses, () =>
        {
            _buildingNpcs = false;
            _buildingBosses = true;
            _listScroll = 0;
        });

        _w.Ui.Rect(Gm.LibraryX, Gm.ListY, 420f, Gm.ListHeight, Widgets.PanelLight);
        _w.Ui.RectOutline(Gm.LibraryX, Gm.ListY, 420f, Gm.ListHeight, 1f, Widgets.Border);
        // 28-pixel rows. The scroll is clamped so the last page stays full: 30 entries with 20
        // rows give a maximum of 10.
        int rows = (int)(Gm.ListHeight / 28f);
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, roster.Count - rows));
        if (roster.Count == 0)
        {
            _w.Label(Gm.LibraryX + 14f, Gm.ListY + 10f, 1, "NOTHING HERE YET", Widgets.Dim);
        }
        for (int i = 0; i < rows && i + _listScroll < roster.Count; i++)
        {
            MobBlueprint print = roster[i + _listScroll];
            float rowY = Gm.ListY + i * 28f;
            // People show their type; bosses their weak-point count; creatures BUILT-IN when they
            // have a source, else their special count, else MOB.
            string tag = npcs
                ? RosterTag(print)
                : bosses
                    ? $"{print.WeakPoints.Count} WEAK POINTS"
                    : print.Source.Length > 0
                        ? "BUILT-IN"
                        : print.SpecialAttacks.Count > 0 ? $"{print.SpecialAttacks.Count} SPECIALS" : "MOB";
            // A person with no type is flagged in the warning colour, both in the tag and in the
            // edge bar.
            bool untyped = npcs && tag == "NO TYPE";
            // The open row is matched by id, ignoring case, not by instance.
            bool open = _editingId is { } editing && string.Equals(editing, print.Id, StringComparison.OrdinalIgnoreCase);
            bool hovered = _w.Hovered(Gm.LibraryX, rowY, 410f, 28f);
            if (open)
            {
                _w.Ui.Rect(Gm.LibraryX, rowY, 410f, 28f, Widgets.AccentSelect);
            }
            else if (hovered)
            {
                _w.Ui.Rect(Gm.LibraryX, rowY, 410f, 28f, Widgets.AccentWash);
            }
            _w.Ui.Rect(Gm.LibraryX, rowY, 3f, 27f,
                untyped ? Widgets.WarnText : open || hovered ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            _w.Ui.Rect(Gm.LibraryX, rowY + 28f - 1f, 410f, 1f, Widgets.Fade(Widgets.Border, 0.35f));
            DrawPortrait(print, Gm.LibraryX + 9f, rowY + 3f, 22f);
            string name = RosterName(print, npcs);
            // Names are cut to 21 characters to fit the row.
            if (name.Length > 21)
            {
                name = name[..21];
            }
            _w.Label(Gm.LibraryX + 36f, rowY + 7f, 2, name, Widgets.White);
            _w.LabelRight(Gm.LibraryX + 410f - 8f, rowY + 10f, 1, tag, untyped ? Widgets.WarnText : Widgets.Dim);
            // Clicking a row opens a copy and replaces whatever is open without asking.
            _w.Hot(Gm.LibraryX, rowY, 410f, 28f, () => StartEditing(print));
        }
        Gm.Track(_w, Gm.LibraryX + 410f, Gm.ListY, Gm.ListHeight - 2f, rows, roster.Count, _listScroll);

        bool hasDesign = _design is not null;
        Gm.Button(_w, _w.Hot, Gm.LibraryX, Gm.ActionY, 96f, 24f,
            bosses ? "NEW BOSS" : npcs ? "NEW PERSON" : "NEW MOB", StartNew, Widgets.Good, true);
        // Cloning clears the editing id, so the next save asks for a free id and writes a second
        // blueprint rather than overwriting.
        Gm.Button(_w, _w.Hot, Gm.LibraryX + 104f, Gm.ActionY, 96f, 24f, "CLONE", () =>
        {
            _editingId = null;
            _stats.Id = "";
            _stats.Name = AssetForgeScreen.Copied(_stats.Name);
            _notice.Show("COPY - SAVE MAKES IT A SECOND ONE", 2.5f);
        }, null, hasDesign);
        // A world boss gets FIGHT; anything else gets SPAWN. Both save first and hand on the saved
        // blueprint only if the save succeeded.
        if (hasDesign && _stats.WorldBoss is not null)
        {
            Gm.Button(_w, _w.Hot, Gm.LibraryX + 208f, Gm.ActionY, 96f, 24f, "FIGHT", StartFight, Widgets.Danger, true);
        }
        else
        {
            Gm.Button(_w, _w.Hot, Gm.LibraryX + 208f, Gm.ActionY, 96f, 24f, "SPAWN", () =>
            {
                if (SaveCurrent() is { } saved)
                {
                    SpawnRequested?.Invoke(saved);
                }
            }, null, hasDesign);
        }
        // Delete is offered only for a design that has been saved, and needs a held press.
        if (hasDesign && _editingId is not null)
        {
            _hold.Draw(_w, Gm.LibraryX + 312f, Gm.ActionY, 108f, 24f, "delete", "HOLD: DELETE", () =>
            {
                _database.Delete(_editingId);
                ReturnToList();
            }, null);
        }
    }

    /// <summary>
    /// Does nothing without a boss card; a refused save also stops the fight.
    /// </summary>
    private void StartFight()
    {
        if (_stats.WorldBoss is null)
        {
            return;
        }
        if (SaveCurrent() is { } saved)
        {
            FightRequested?.Invoke(saved);
        }
    }

    /// <summary>
    /// Listens to FightRequested just for this call, and the finally block unsubscribes even if
    /// StartFight throws. Returns null when no fight was asked for.
    /// </summary>
    internal MobBlueprint? StartFightForChecks()
    {
        MobBlueprint? asked = null;
        void Catch(MobBlueprint print) => asked = print;
        FightRequested += Catch;
        try
        {
            StartFight();
        }
        finally
        {
            FightRequested -= Catch;
        }
        return asked;
    }

    internal (bool People, bool Bosses) RosterForChecks =>
        (_buildingNpcs == true, _buildingBosses && _buildingNpcs != true);

    internal void PickRosterForChecks(bool people, bool bosses)
    {
        _buildingNpcs = people;
        _buildingBosses = bosses;
    }

    internal IReadOnlyList<MobBlueprint> RosterListForChecks()
    {
        bool bosses = _buildingBosses && _buildingNpcs != true;
        bool npcs = _buildingNpcs == true;
        return [.. _database.All.Where(m => bosses ? m.IsWorldBoss : m.IsNpc == npcs && !m.IsWorldBoss)];
    }

    internal void StartNewForChecks() => StartNew();

    /// <summary>
    /// A 24-pixel tab across the top of the library; pressing it runs the given action.
    /// </summary>
    private void RosterTab(float x, float w, string label, bool on, Action press)
    {
        bool hovered = _w.Hovered(x, Gm.BodyY, w, 24f);
        _w.Ui.Rect(x, Gm.BodyY, w, 24f, on ? Widgets.AccentSelect : hovered ? Widgets.AccentWash : Widgets.Panel);
        _w.Ui.RectOutline(x, Gm.BodyY, w, 24f, 1f, on || hovered ? Widgets.Accent : Widgets.Border);
        _w.LabelCentred(x + w * 0.5f, Gm.BodyY + 8f, 1, label, on || hovered ? Widgets.White : Widgets.Dim);
        _w.Hot(x, Gm.BodyY, w, 24f, press);
    }

    /// <summary>
    /// Thumbnails are fitted into a square of the given size. For example, 10 columns by 5 rows at
    /// size 22 give 2.2-pixel squares, no horizontal offset and a 5.5-pixel top offset. Squares are
    /// at least one pixel.
    /// </summary>
    private void DrawPortrait(MobBlueprint print, float x, float y, float size)
    {
        if (print.Cells.Count == 0)
        {
            return;
        }
        Portrait portrait = _portraits.TryGetValue(print, out Portrait? cached) && cached.Cells == print.Cells.Count
            ? cached
            : CutPortrait(print);
        float span = Math.Max(portrait.Columns, portrait.Rows);
        float cell = size / span;
        float left = x + (size - portrait.Columns * cell) * 0.5f;
        float top = y + (size - portrait.Rows * cell) * 0.5f;
        foreach ((int column, int row, Vector4 colour) in portrait.Squares)
        {
            _w.Ui.Rect(left + column * cell, top + row * cell, MathF.Max(cell, 1f), MathF.Max(cell, 1f), colour);
        }
    }

    /// <summary>
    /// Takes the front view: of all cells on a column and row it keeps the one with the highest
    /// slice. Detail above 1 shrinks designs into at most about 32 squares across; an 80-cell span
    /// gives a step of ceil(80 / 32) = 3.
    /// </summary>
    private Portrait CutPortrait(MobBlueprint print)
    {
        int step = 1;
        if (print.Detail > 1)
        {
            int across = print.Cells.Max(c => c.X) - print.Cells.Min(c => c.X) + 1;
            int tall = print.Cells.Max(c => c.Y) - print.Cells.Min(c => c.Y) + 1;
            step = Math.Max(1, (int)Math.Ceiling(Math.Max(across, tall) / 32d));
        }
        var front = new Dictionary<(int, int), MobCellData>();
        int minX = int.MaxValue;
        int maxX = int.MinValue;
        int minY = int.MaxValue;
        int maxY = int.MinValue;
        foreach (MobCellData cell in print.Cells)
        {
            (int, int) at = (cell.X / step, cell.Y / step);
            if (!front.TryGetValue(at, out var seen) || seen.S < cell.S)
            {
                front[at] = cell;
                minX = Math.Min(minX, at.Item1);
                maxX = Math.Max(maxX, at.Item1);
                minY = Math.Min(minY, at.Item2);
                maxY = Math.Max(maxY, at.Item2);
            }
        }
        var squares = new (int, int, Vector4)[front.Count];
        int n = 0;
        foreach (((int fx, int fy), MobCellData cell) in front)
        {
            // Rows count down from the top (maxY - fy) because screen Y grows downward.
            squares[n++] = (fx - minX, maxY - fy,
                new Vector4(Blocks.Palette[(byte)MobDesign.BlockOf(cell.Material)], 1f));
        }
        var portrait = new Portrait(print.Cells.Count, maxX - minX + 1, maxY - minY + 1, squares);
        _portraits.AddOrUpdate(print, portrait);
        return portrait;
    }

    /// <summary>
    /// People show their own name when it is not blank after trimming, else the blueprint name;
    /// everything is uppercased.
    /// </summary>
    private static string RosterName(MobBlueprint print, bool npcs)
    {
        if (!npcs)
        {
            return print.Name.ToUpperInvariant();
        }
        string called = print.PersonName.Trim();
        return (called.Length > 0 ? called : print.Name).ToUpperInvariant();
    }

    /// <summary>
    /// Falls back to the raw role when the type has no display name; an empty role reads NO TYPE.
    /// </summary>
    private string RosterTag(MobBlueprint print)
    {
        string role = MobDatabase.RoleOf(print);
        if (role.Length == 0)
        {
            return "NO TYPE";
        }
        string? display = _types.Find(role)?.Display;
        return (display is { Length: > 0 } ? display : role).ToUpperInvariant();
    }

    /// <summary>Another person already holding this type.</summary>
    private MobBlueprint? HolderOf(string type, MobBlueprint except) =>
        _database.All.FirstOrDefault(m => m.IsNpc && !ReferenceEquals(m, except)
            && !string.Equals(m.Id, except.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(m.NpcType, type, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The assignment is left to the blueprint's own AssignType.
    /// </summary>
    private static void TakeType(MobBlueprint design, string type) => design.AssignType(type);

    /// <summary>
    /// Creatures and bosses get the 3D canvas; people get the preview column, and nothing open gets
    /// a placeholder.
    /// </summary>
    private void DrawCanvasColumn(int width)
    {
        Gm.CanvasFrame(_w, width, _design is null
            ? "PICK A DESIGN FROM THE LIBRARY, OR START A NEW ONE"
            : _design.IsNpc
                ? "CLICK THE PERSON TO PAINT A SQUARE - DRAG ACROSS TO TURN THEM, UP AND DOWN TO TIP"
                : "DRAG THE PLANE TO PAINT - DRAG THE VOID TO ORBIT - SCROLL WALKS THE SLICES");
        float canvasWidth = Gm.CanvasWidth(width);
        if (_design is null)
        {
            _w.LabelCentred(Gm.CanvasX + canvasWidth * 0.5f, Gm.BodyY + Gm.BodyHeight * 0.5f, 2,
                "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.6f));
            return;
        }
        if (_design.IsNpc)
        {
            DrawPersonColumn(width);
            return;
        }
        DrawToolRail();
        _viewport = (Gm.CanvasX + 4f, Gm.BodyY + 4f, canvasWidth - 8f, Gm.BodyHeight - 8f);
        var bounds = UsedBounds();
        // Worn gear widens the bounds, so the view frames it too.
        if (OutfitBounds() is { } worn)
        {
            bounds = (Math.Min(bounds.MinX, worn.MinX), Math.Max(bounds.MaxX, worn.MaxX),
                Math.Min(bounds.MinY, worn.MinY), Math.Max(bounds.MaxY, worn.MaxY),
                Math.Min(bounds.MinS, worn.MinS), Math.Max(bounds.MaxS, worn.MaxS));
        }
        _viewCentre = new Vector3((bounds.MinX + bounds.MaxX + 1) * 0.5f, (bounds.MinY + bounds.MaxY + 1) * 0.5f,
            (bounds.MinS + bounds.MaxS + 1) * 0.5f);
        // The fit uses the bounding sphere of the bounds plus a 3-cell margin, rounded up to a
        // multiple of 4 × detail; the scale then changes only when the radius crosses a step.
        // Example at detail 1: bounds 20 × 16 × 12 give half sizes 13, 11 and 9, sqrt(371) ≈ 19.3,
        // so the radius becomes 20, and an 800-pixel viewport gets 800 / 40 = 20 pixels per cell.
        float halfX = (bounds.MaxX - bounds.MinX + 1) * 0.5f + 3f;
        float halfY = (bounds.MaxY - bounds.MinY + 1) * 0.5f + 3f;
        float halfS = (bounds.MaxS - bounds.MinS + 1) * 0.5f + 3f;
        float snap = 4f * _design.Detail;
        float radius = MathF.Ceiling(MathF.Sqrt(halfX * halfX + halfY * halfY + halfS * halfS) / snap) * snap;
        // The radius never goes below 2 × snap, so a tiny design is not blown up too far.
        _viewScale = MathF.Min(_viewport.W, _viewport.H) / (2f * MathF.Max(2f * snap, radius));
        _viewOrigin = new Vector2(_viewport.X + _viewport.W * 0.5f, _viewport.Y + _viewport.H * 0.5f);
        // The facets are rebuilt first, then drawn, and only then are the box preview, chips and
        // slice buttons drawn over them.
        EnsureFacets();
        EmitFacets();
        DrawFillPreview();
        DrawCanvasChips();
        DrawSliceSwitcher();
    }

    private void DrawPersonColumn(int width)
    {
        // The well is stored each draw for PersonSquareAt and handed to the preview turner so
        // drags are measured inside it.
        var well = PersonWell(width);
        _personWell = well;
        _person.SetHole(well.X, well.Y, well.W, well.H);
        DrawPersonRail();
        float x = Gm.CanvasX + 12f;
        float y = Gm.BodyY + Gm.BodyHeight - 32f;
        x += Gm.Chip(_w, x, y, $"{_design!.Cells.Count} SQUARES", false);
        string reach = _reach switch
        {
            CharacterBrush.Reach.Body => "PAINTING THE BODY ONLY",
            CharacterBrush.Reach.Limbs => "PAINTING ARMS AND LEGS ONLY",
            _ => "PAINTING ANYTHING",
        };
        x += Gm.Chip(_w, x, y, reach, false);
        if (_showOutfit)
        {
            Gm.Chip(_w, x, y, "SEEN IN THEIR GEAR", false);
        }
        // FACE FORWARD is enabled only while the preview is turned.
        Gm.Button(_w, _w.Hot, Gm.RailX, Gm.ActionY, 160f, 24f, "FACE FORWARD", () => _person.Reset(), null, _person.Taken);
        Gm.Button(_w, _w.Hot, Gm.RailX + 168f, Gm.ActionY, 120f, 24f, "PUT AWAY", () => BackRequested?.Invoke(), null, true);
    }

    /// <summary>
    /// Stacks the three reach buttons and the gear toggle in 46-pixel steps; toggling gear raises
    /// PersonChanged.
    /// </summary>
    private void DrawPersonRail()
    {
        float x = Gm.RailX + 8f;
        float y = Gm.BodyY + 8f;
        (CharacterBrush.Reach, string, Widgets.TipText)[] reaches =
        [
            (CharacterBrush.Reach.Everything, "ALL", new Widgets.TipText("PAINT ON ANYTHING",
                "THE BRUSH TAKES WHICHEVER SQUARE IS NEAREST THE EYE.", "", "", 1)),
            (CharacterBrush.Reach.Body, "BODY", new Widgets.TipText("PAINT ON THE BODY",
                "ONLY THE TORSO AND HEAD. USE IT TO REACH THE SIDE OF A CHEST BEHIND AN ARM.", "", "", 1)),
            (CharacterBrush.Reach.Limbs, "ARMS", new Widgets.TipText("PAINT ON THE LIMBS",
                "ONLY ARMS AND LEGS. USE IT TO REACH THE INNER FACE OF AN ARM.", "", "", 1)),
        ];
        foreach ((CharacterBrush.Reach reach, string label, Widgets.TipText tip) in reaches)
        {
            RailButton(x, y, label, _reach == reach, () => _reach = reach, tip);
            y += 46f;
        }
        y += 6f;
        RailButton(x, y, "WORN", _showOutfit, () =>
        {
            _showOutfit = !_showOutfit;
            PersonChanged?.Invoke();
        }, new Widgets.TipText("WORN GEAR",
            "SHOW THE PERSON IN THEIR GEAR - OR TURN IT OFF TO PAINT THEM UNDERNEATH IT.", "", "", 1));
    }

    /// <summary>
    /// The box/brush toggle sits at the top; the tool buttons follow, and the weak-point tool is
    /// added only for a design with a boss card.
    /// </summary>
    private void DrawToolRail()
    {
        (Tool, string, Widgets.TipText)[] tools =
        [
            (Tool.Paint, "PAINT", new Widgets.TipText("PAINT",
                "LAY BLOCKS ON THIS SLICE. EVERY BLOCK MUST TOUCH THE CREATURE.", "", "", 1)),
            (Tool.Erase, "ERASE", new Widgets.TipText("ERASE", "TAKE BLOCKS AWAY.", "", "", 1)),
            (Tool.Foot, "FOOT", new Widgets.TipText("FEET",
                "MARK A FOOT ON THE BOTTOM ROW. CLICK A MARK AGAIN TO TAKE IT OFF.", "", "", 1)),
            (Tool.Hand, "HAND", new Widgets.TipText("HANDS",
                "MARK WHERE A WEAPON IS HELD. A HAND GOES ON AN ARM - MARK AN ARM JOINT FIRST.", "", "", 1)),
            (Tool.LegJoint, "LEG", new Widgets.TipText("LEG JOINT",
                "MARK WHERE A LEG SWINGS FROM. CLICK A MARK AGAIN TO TAKE IT OFF.", "", "", 1)),
            (Tool.ArmJoint, "ARM", new Widgets.TipText("ARM JOINT",
                "MARK WHERE AN ARM SWINGS FROM - JUST INSIDE THE ARM - SO THE WHOLE ARM COMES AWAY.", "", "", 1)),
        ];
        if (_stats.WorldBoss is not null)
        {
            tools =
            [
                .. tools,
                (Tool.WeakPoint, "WEAK", new Widgets.TipText("WEAK POINT",
                    "MARK WHERE THE GUNS CAN HURT IT - A FACE, A HEART. CLICK A MARK AGAIN TO TAKE IT OFF.", "", "", 1)),
            ];
        }
        float x = Gm.RailX + 8f;
        float y = Gm.BodyY + 8f;
        RailButton(x, y, _fillMode ? "BOX" : "BRUSH", _fillMode, () =>
        {
            // Switching mode drops any pending box anchor.
            _fillMode = !_fillMode;
            _fillFrom = null;
        }, _fillMode
            ? new Widgets.TipText("BOX FILL", "DRAG TO FILL A RECTANGLE. CLICK FOR THE BRUSH.", "", "", 1)
            : new Widgets.TipText("BRUSH", "DRAG TO PAINT BLOCK BY BLOCK. CLICK FOR BOX FILL.", "", "", 1));
        y += 46f;
        foreach ((Tool tool, string label, Widgets.TipText tip) in tools)
        {
            RailButton(x, y, label, _tool == tool, () => _tool = tool, tip);
            y += 46f;
        }
    }

    /// <summary>
    /// A 40-pixel square button with a tooltip; lit when on or hovered.
    /// </summary>
    private void RailButton(float x, float y, string label, bool on, Action press, Widgets.TipText tip)
    {
        _w.Tip(x, y, 40f, 40f, tip, false);
        bool hovered = _w.Hovered(x, y, 40f, 40f);
        _w.Ui.Rect(x, y, 40f, 40f, on ? Widgets.AccentSelect : hovered ? Widgets.AccentWash : Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, 40f, 40f, 1f, on || hovered ? Widgets.Accent : Widgets.Border);
        _w.LabelCentred(x + 20f, y + 17f, 1, label, on || hovered ? Widgets.White : Widgets.Dim);
        _w.Hot(x, y, 40f, 40f, press);
    }

    /// <summary>
    /// Counts cells on the current slice, memoised per design, revision and slice.
    /// </summary>
    private int CellsOnSlice(MobDesign design)
    {
        var key = (design, design.Revision, _slice);
        if (_onSliceMemo is { } memo && memo.Key.Equals(key))
        {
            return memo.Count;
        }
        int count = design.Cells.Count(c => c.Key.Item3 == _slice);
        _onSliceMemo = (key, count);
        return count;
    }

    /// <summary>
    /// Slices are shown numbered from 1. Flying designs warn until a weak point exists; walking
    /// ones warn until a foot exists; otherwise the counts are shown against their limits.
    /// </summary>
    private void DrawCanvasChips()
    {
        MobDesign design = _design!;
        (int lo, int hi) = SliceRange();
        float x = Gm.CanvasX + 12f;
        float y = Gm.BodyY + Gm.BodyHeight - 32f;
        int onSlice = CellsOnSlice(design);
        x += Gm.Chip(_w, x, y, $"{onSlice} ON THIS SLICE - {design.Cells.Count} TOTAL", false);
        x += Gm.Chip(_w, x, y, $"SLICES {lo + 1}-{hi + 1} OPEN", false);
        if (design.IsNpc)
        {
            return;
        }
        int legs = design.Joints.Count(j => j.Kind == MobJointKind.Leg);
        int arms = design.Joints.Count(j => j.Kind == MobJointKind.Arm);
        if (design.Flies)
        {
            if (design.WeakPoints.Count == 0)
            {
                _w.Ui.Rect(x, y, 380f, 20f, Widgets.Fade(Widgets.Warn, 0.35f));
                _w.Ui.RectOutline(x, y, 380f, 20f, 1f, Widgets.Warn);
                _w.Label(x + 4f, y + 6f, 1, "MARK A WEAK POINT - NOTHING ELSE CAN BE HURT", Widgets.WarnText);
                return;
            }
            Gm.Chip(_w, x, y, $"WEAK POINTS {design.WeakPoints.Count}/6 - JOINTS {legs}L {arms}A", false);
            return;
        }
        if (design.Feet.Count == 0)
        {
            _w.Ui.Rect(x, y, 340f, 20f, Widgets.Fade(Widgets.Danger, 0.35f));
            _w.Ui.RectOutline(x, y, 340f, 20f, 1f, Widgets.Danger);
            _w.Label(x + 4f, y + 6f, 1, "MARK ONE FOOT - WHERE IT TOUCHES THE GROUND", Widgets.DangerText);
            return;
        }
        Gm.Chip(_w, x, y,
            $"FEET {design.Feet.Count}/4 - HANDS {design.Hands.Count}/4 - JOINTS {legs}L {arms}A", false);
    }

    /// <summary>
    /// The slice is clamped every frame because erasing can shrink the range. As an example, with
    /// 32 slices, middle 16 and slice 18 the label reads "19/32 FRONT 2".
    /// </summary>
    private void DrawSliceSwitcher()
    {
        (int lo, int hi) = SliceRange();
        _slice = Math.Clamp(_slice, lo, hi);
        Gm.Button(_w, _w.Hot, Gm.RailX, Gm.ActionY, 120f, 24f, "< BACK A SLICE",
            () => _slice = Math.Max(lo, _slice - 1), null, _slice > lo);
        int middle = _design!.CanvasMiddle;
        string where = _slice == middle ? "MIDDLE" : _slice < middle ? $"BACK {middle - _slice}" : $"FRONT {_slice - middle}";
        _w.Ui.Rect(Gm.RailX + 128f, Gm.ActionY, 120f, 24f, Widgets.Panel);
        _w.Ui.RectOutline(Gm.RailX + 128f, Gm.ActionY, 120f, 24f, 1f, Widgets.Border);
        _w.LabelCentred(Gm.RailX + 188f, Gm.ActionY + 8f, 1, $"{_slice + 1}/{_design.CanvasSlices} {where}", Widgets.White);
        Gm.Button(_w, _w.Hot, Gm.RailX + 256f, Gm.ActionY, 120f, 24f, "ON A SLICE >",
            () => _slice = Math.Min(hi, _slice + 1), null, _slice < hi);
        Gm.Button(_w, _w.Hot, Gm.RailX + 384f, Gm.ActionY, 120f, 24f, "RESET VIEW", () =>
        {
            _yaw = 0.7f;
            _pitch = 0.3f;
        }, null, true);
        Gm.Button(_w, _w.Hot, Gm.RailX + 512f, Gm.ActionY, 120f, 24f, "PUT AWAY", () => BackRequested?.Invoke(), null, true);
    }

    /// <summary>
    /// The scroll is clamped against last frame's row count before the form is rebuilt; the new
    /// count is stored for the next frame. The heading's SAVED or UNSAVED comes from
    /// HasUnsavedWork.
    /// </summary>
    private void DrawForm(int width)
    {
        float x = Gm.FormX(width);
        _formX = x;
        _w.Ui.Rect(x, Gm.BodyY, 408f, Gm.BodyHeight, Widgets.PanelLight);
        _w.Ui.RectOutline(x, Gm.BodyY, 408f, Gm.BodyHeight, 1f, Widgets.Border);
        int rows = (int)(Gm.BodyHeight / 28f);
        _formScroll = Math.Clamp(_formScroll, 0, Math.Max(0, _formRows - rows));
        Form.Begin(x, Gm.BodyY, 398f, Gm.BodyY + Gm.BodyHeight, _formScroll);
        BuildForm();
        _formRows = Form.Count;
        Gm.Track(_w, x + 398f, Gm.BodyY, Gm.BodyHeight - 2f, rows, Form.Count, _formScroll);
        Gm.Head(_w, x, Gm.HeadY, 408f, _design is null ? "NOTHING OPEN" : _design.Name.ToUpperInvariant(),
            _design is null ? "" : HasUnsavedWork ? "UNSAVED" : "SAVED", Widgets.Accent,
            HasUnsavedWork ? Widgets.WarnText : Widgets.Dim);
        if (_design is null)
        {
            return;
        }
        Gm.Button(_w, _w.Hot, x, Gm.ActionY, 196f, 24f, "SAVE", () =>
        {
            if (SaveCurrent() is not null)
            {
                _notice.Show("SAVED", 2f);
            }
        }, Widgets.Good, true);
        _hold.Draw(_w, x + 204f, Gm.ActionY, 204f, 24f, "startover", "HOLD TO START OVER", StartOver, null);
    }

    /// <summary>
    /// Reloads the saved blueprint when one exists under the editing id; a new or cloned design
    /// starts over as a fresh one.
    /// </summary>
    private void StartOver()
    {
        if (_editingId is { } id && _database.Find(id) is { } saved)
        {
            StartEditing(saved);
            _notice.Show("BACK TO THE SAVED DESIGN", 2f);
            return;
        }
        StartNew();
        _notice.Show("STARTED OVER", 2f);
    }

    /// <summary>
    /// Every design shows the name field; people then get the person panel, bosses the boss panel
    /// and creatures the stats.
    /// </summary>
    private void BuildForm()
    {
        if (_design is null)
        {
            Form.Heading("NOTHING OPEN");
            Form.Note("PICK A DESIGN FROM THE LIBRARY, OR PRESS NEW.");
            return;
        }
        Form.Heading("IDENTITY");
        Form.Field("NAME", _design.Name.ToUpperInvariant(), "22 MAX", _renaming, () =>
        {
            _renaming = true;
            _namingPerson = false;
        }, 170f, false);
        if (_design.IsNpc)
        {
            DrawNpcPanel();
            return;
        }
        if (_stats.WorldBoss is not null)
        {
            DrawWorldBossPanel();
            return;
        }
        DrawStats();
    }

    internal static IReadOnlyList<MobMaterial> NpcPaletteForChecks => NpcPalette;

    // ---------------------------------------------------------------------
    // The canvas's faces
    // ---------------------------------------------------------------------

    private (int MinX, int MaxX, int MinY, int MaxY, int MinS, int MaxS) UsedBounds()
    {
        // Cached per design, revision and slice; throws if nothing is open.
        MobDesign design = _design!;
        var key = (design, design.Revision, _slice);
        if (_boundsMemo is { } memo && memo.Key.Equals(key))
        {
            return memo.Bounds;
        }
        var bounds = MeasureUsedBounds(design);
        _boundsMemo = (key, bounds);
        return bounds;
    }

    /// <summary>
    /// An empty design returns a starting box centred on the canvas: 20 × detail wide, 16 × detail
    /// tall from row 0 and 12 × detail slices deep. Otherwise it returns the cells' extent, with
    /// the slice range widened to take in the current slice.
    /// </summary>
    private (int MinX, int MaxX, int MinY, int MaxY, int MinS, int MaxS) MeasureUsedBounds(MobDesign design)
    {
        if (design.Cells.Count == 0)
        {
            int detail = design.Detail;
            int centre = design.CanvasWidth / 2;
            return (centre - 10 * detail, centre + 10 * detail - 1, 0, 16 * detail - 1,
                design.CanvasMiddle - 6 * detail, design.CanvasMiddle + 6 * detail - 1);
        }
        int minX = int.MaxValue;
        int maxX = int.MinValue;
        int minY = int.MaxValue;
        int maxY = int.MinValue;
        int minS = int.MaxValue;
        int maxS = int.MinValue;
        foreach ((int x, int y, int s) in design.Cells.Keys)
        {
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            minS = Math.Min(minS, s);
            maxS = Math.Max(maxS, s);
        }
        return (minX, maxX, minY, maxY, Math.Min(minS, _slice), Math.Max(maxS, _slice));
    }

    /// <summary>
    /// Top faces are full brightness, bottoms 0.74, X-facing sides 0.66 and slice-facing sides
    /// 0.84, so the three visible sides of a cube read apart.
    /// </summary>
    private static float FaceShade(Vector3 normal)
    {
        if (normal.Y > 0.5f)
        {
            return 1f;
        }
        if (normal.Y < -0.5f)
        {
            return 0.74f;
        }
        return MathF.Abs(normal.X) > 0.5f ? 0.66f : 0.84f;
    }

    /// <summary>
    /// Facets are rebuilt only when something in the key changed. The key holds every view input as
    /// well as the design, revision and slice; for a person with gear shown it also holds the
    /// outfit and weapon keys.
    /// </summary>
    private void EnsureFacets()
    {
        MobDesign design = _design!;
        string worn = design.IsNpc && _showOutfit ? _outfitKey + "|" + _heldWeaponKey : "";
        var key = (design, design.Revision, _slice, _yaw, _pitch, _viewScale, _viewOrigin, _viewCentre, worn, design.IsNpc);
        if (_facetKey is { } built && built.Equals(key))
        {
            return;
        }
        _facetKey = key;
        FacetRebuilds++;
        BuildFacets();
    }

    /// <summary>
    /// Builds the view-independent faces: a face is skipped when its neighbour cell is filled,
    /// since it could never be seen. Faces on the current slice are brightened; a channel of 0.5
    /// becomes 0.5 × 1.15 + 0.04 = 0.615.
    /// </summary>
    private void EnsurePanels()
    {
        MobDesign design = _design!;
        var key = (design, design.Revision, _slice);
        if (_panelKey is { } built && built.Equals(key))
        {
            return;
        }
        _panelKey = key;
        _panels.Clear();
        _halo.Clear();
        foreach (((int x, int y, int s), MobMaterial material) in design.Cells)
        {
            var colour = new Vector4(Blocks.Palette[(byte)MobDesign.BlockOf(material)], 1f);
            bool active = s == _slice;
            for (int face = 0; face < BoxFaces.Length; face++)
            {
                Vector3 normal = BoxFaces[face].Normal;
                if (design.Filled(x + (int)normal.X, y + (int)normal.Y, s + (int)normal.Z))
                {
                    continue;
                }
                float shade = FaceShade(normal);
                var fill = new Vector4(colour.X * shade, colour.Y * shade, colour.Z * shade, 1f);
                if (active)
                {
                    fill = new Vector4(MathF.Min(1f, fill.X * 1.15f + 0.04f), MathF.Min(1f, fill.Y * 1.15f + 0.04f),
                        MathF.Min(1f, fill.Z * 1.15f + 0.04f), 1f);
                }
                _panels.Add(new Panel(x, y, s, (byte)face, fill, active));
            }
        }
        // The halo is for building, so people get none.
        if (design.IsNpc)
        {
            return;
        }
        var bounds = UsedBounds();
        // An empty design's whole starting box is open; otherwise workable empty cells within 2 of
        // the bounds, clamped to the canvas.
        if (design.Cells.Count == 0)
        {
            for (int y = bounds.MinY; y <= bounds.MaxY; y++)
            {
                for (int x = bounds.MinX; x <= bounds.MaxX; x++)
                {
                    _halo.Add((x, y));
                }
            }
            return;
        }
        for (int y = Math.Max(0, bounds.MinY - 2); y <= Math.Min(design.CanvasHeight - 1, bounds.MaxY + 2); y++)
        {
            for (int x = Math.Max(0, bounds.MinX - 2); x <= Math.Min(design.CanvasWidth - 1, bounds.MaxX + 2); x++)
            {
                if (!design.Filled(x, y, _slice) && Workable(x, y))
                {
                    _halo.Add((x, y));
                }
            }
        }
    }

    /// <summary>
    /// The build runs in a set order: ground, cube faces facing the eye, mark tints, worn gear for
    /// a person, then the halo, and finally one depth sort over everything. Which face directions
    /// face the eye is worked out once, since every cube shares the same rotation.
    /// </summary>
    private void BuildFacets()
    {
        EnsurePanels();
        _facets.Clear();
        _corners.Clear();
        _groundFacet = -1;
        MobDesign design = _design!;
        var turn = new EyeTurn(_yaw, _pitch, _viewCentre, _viewOrigin, _viewScale);
        AddGroundPlate(in turn);
        Span<bool> facing = stackalloc bool[BoxFaces.Length];
        for (int face = 0; face < BoxFaces.Length; face++)
        {
            facing[face] = RotateDir(BoxFaces[face].Normal).Z > 0f;
        }
        bool outlines = OutlinesShow;
        foreach (Panel panel in _panels)
        {
            if (!facing[panel.Face])
            {
                continue;
            }
            (_, int a, int b, int c, int d) = BoxFaces[panel.Face];
            Vector3 ea = CornerEye(in turn, in panel, a);
            Vector3 eb = CornerEye(in turn, in panel, b);
            Vector3 ec = CornerEye(in turn, in panel, c);
            Vector3 ed = CornerEye(in turn, in panel, d);
            AddFacet((ea.Z + eb.Z + ec.Z + ed.Z) * 0.25f, turn.Screen(ea), turn.Screen(eb), turn.Screen(ec), turn.Screen(ed),
                panel.Fill, panel.Active && outlines, panel.Active ? FacetAction.Cell : FacetAction.None, panel.X, panel.Y);
        }
        AddMarkOverlays(in turn);
        if (design.IsNpc && _showOutfit)
        {
            BuildOutfitFacets();
        }
        if (!design.IsNpc)
        {
            bool anyCells = design.Cells.Count > 0;
            foreach ((int x, int y) in _halo)
            {
                // Halo squares are outlined only once the design has cells.
                AddPlaneCell(in turn, x, y, GridOpen, anyCells);
            }
        }
        SortFacets();
    }

    /// <summary>
    /// Corner bits: 1 adds one in x, 2 in y, 4 in s; corner 5 is (x + 1, y, s + 1).
    /// </summary>
    private static Vector3 CornerEye(in EyeTurn turn, in Panel panel, int corner) =>
        turn.Eye(panel.X + ((corner & 1) == 0 ? 0f : 1f), panel.Y + ((corner & 2) == 0 ? 0f : 1f),
            panel.S + ((corner & 4) == 0 ? 0f : 1f));

    /// <summary>
    /// Below 5 pixels per cell, outlines would bury the faces.
    /// </summary>
    private bool OutlinesShow => _viewScale >= 5f;

    /// <summary>
    /// Covers row 0 under the design, with a margin of 2 slices and 3 columns, clamped to the
    /// canvas. At detail above 1, a ground larger than 1200 tiles (say 40 slices × 50 columns =
    /// 2000) becomes one plate drawn before everything and kept out of the sort.
    /// </summary>
    private void AddGroundPlate(in EyeTurn turn)
    {
        MobDesign design = _design!;
        var bounds = UsedBounds();
        int backS = Math.Max(0, bounds.MinS - 2);
        int frontS = Math.Min(design.CanvasSlices - 1, bounds.MaxS + 2);
        int left = Math.Max(0, bounds.MinX - 3);
        int right = Math.Min(design.CanvasWidth - 1, bounds.MaxX + 3);
        if (design.Detail > 1 && (long)(frontS - backS + 1) * (right - left + 1) > 1200L)
        {
            Vector3 a = turn.Eye(left, 0f, backS);
            Vector3 b = turn.Eye(right + 1, 0f, backS);
            Vector3 c = turn.Eye(right + 1, 0f, frontS + 1);
            Vector3 d = turn.Eye(left, 0f, frontS + 1);
            _groundFacet = _facets.Count;
            AddFacet(float.MinValue, turn.Screen(a), turn.Screen(b), turn.Screen(c), turn.Screen(d), GroundPlate, false,
                FacetAction.None, 0, 0);
            return;
        }
        for (int s = backS; s <= frontS; s++)
        {
            for (int x = left; x <= right; x++)
            {
                // Tiles under a filled bottom block are skipped, and the rest sit 0.1 farther back
                // so a block's bottom edge sorts ahead of the ground at the same depth.
                if (design.Filled(x, 0, s))
                {
                    continue;
                }
                Vector3 a = turn.Eye(x, 0f, s);
                Vector3 b = turn.Eye(x + 1, 0f, s);
                Vector3 c = turn.Eye(x + 1, 0f, s + 1);
                Vector3 d = turn.Eye(x, 0f, s + 1);
                AddFacet((a.Z + b.Z + c.Z + d.Z) * 0.25f - 0.1f, turn.Screen(a), turn.Screen(b), turn.Screen(c),
                    turn.Screen(d), GroundPlate, false, FacetAction.None, 0, 0);
            }
        }
    }

    /// <summary>
    /// Each facet takes four consecutive corners, starting where _corners ended before the call.
    /// </summary>
    private void AddFacet(float depth, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector4 fill, bool outline,
        FacetAction action, int x, int y)
    {
        _facets.Add(new Facet(depth, _corners.Count, fill, outline, action, x, y));
        _corners.Add(a);
        _corners.Add(b);
        _corners.Add(c);
        _corners.Add(d);
    }

    /// <summary>
    /// Sorts by depth ascending, so paint order runs far to near, with the separate plate left out.
    /// It then builds the suffix costs: one quad per facet plus four for an outline's lines. For
    /// three facets where only the last is outlined, the costs are 7, 6, 5 and 0.
    /// </summary>
    private void SortFacets()
    {
        int count = _facets.Count - (_groundFacet >= 0 ? 1 : 0);
        float[] depths = new float[count];
        if (_paintOrder.Length < count)
        {
            _paintOrder = new int[count];
        }
        for (int i = 0, n = 0; i < _facets.Count; i++)
        {
            if (i == _groundFacet)
            {
                continue;
            }
            depths[n] = _facets[i].Depth;
            _paintOrder[n++] = i;
        }
        Array.Sort(depths, _paintOrder, 0, count);
        _paintCount = count;
        if (_costToNearest.Length < count + 1)
        {
            _costToNearest = new int[count + 1];
        }
        _costToNearest[count] = 0;
        for (int i = count - 1; i >= 0; i--)
        {
            _costToNearest[i] = _costToNearest[i + 1] + 1 + (_facets[_paintOrder[i]].Outline ? 4 : 0);
        }
        // A provisional start from a fixed budget; EmitFacets recomputes it from the quads
        // actually left in the frame.
        _firstPainted = FirstThatFits(123072);
    }

    /// <summary>The first facet in paint order from which everything nearer the eye fits in
    /// <paramref name="room"/> quads.</summary>
    private int FirstThatFits(int room)
    {
        // The costs fall as the index rises, so a binary search finds the first index whose cost
        // fits. With costs 7, 6, 5, 0 and room 6 it returns 1. No room at all returns _paintCount,
        // which draws nothing.
        if (room <= 0)
        {
            return _paintCount;
        }
        int lo = 0;
        int hi = _paintCount;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (_costToNearest[mid] <= room)
            {
                hi = mid;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return lo;
    }

    internal (int Total, int Painted, bool HasGround, bool GroundPainted) FacetsPaintedForChecks
    {
        get
        {
            // Counts the separate plate in both totals when it exists and was drawn.
            bool hasGround = _groundFacet >= 0;
            int total = _paintCount + (hasGround ? 1 : 0);
            int painted = _paintCount - _firstPainted + (hasGround && _groundPainted ? 1 : 0);
            return (total, painted, hasGround, hasGround && _groundPainted);
        }
    }

    internal int QuadsAfterFacetsForChecks { get; private set; }

    /// <summary>
    /// Armour cells are recomputed only when the sorted id list changes; cells outside 64 × 64 × 32
    /// are dropped. Faces shared between two worn cells are skipped.
    /// </summary>
    private void BuildOutfitFacets()
    {
        string key = string.Join('|', _stats.ArmourItemIds.OrderBy(id => id, StringComparer.Ordinal));
        if (key != _outfitKey)
        {
            _outfitKey = key;
            _outfit.Clear();
            foreach ((int x, int y, int s, BlockType block) in MobDatabase.OutfitCells(_stats.ArmourItemIds, _items))
            {
                if (x >= 0 && x < 64 && y >= 0 && y < 64 && s >= 0 && s < 32)
                {
                    _outfit[(x, y, s)] = new Vector4(Blocks.Palette[(byte)block], 1f);
                }
            }
        }
        foreach (((int x, int y, int s), Vector4 colour) in _outfit)
        {
            AddWornCell(x, y, s, colour, (nx, ny, ns) => _outfit.ContainsKey((nx, ny, ns)));
        }
        BuildWeaponFacets();
    }

    /// <summary>
    /// Rebuilt only when the weapon id changes. The weapon is built into a 32-cube chunk, from its
    /// forge blueprint when it has one and otherwise from the archetype model. Each solid cell is
    /// scaled about the chunk's centre and placed on the canvas, chunk z to canvas x, chunk y to
    /// canvas y and chunk x to slice, around an offset of 38, 6 and 16. Cells that round onto the
    /// same spot overwrite each other, and ones off the canvas are dropped.
    /// </summary>
    private void BuildWeaponFacets()
    {
        string weaponId = _stats.WeaponItemId;
        if (weaponId != _heldWeaponKey)
        {
            _heldWeaponKey = weaponId;
            _heldWeapon.Clear();
            if (_items.Find(weaponId) is { } weapon)
            {
                ForgeBlueprint? forged = weapon.Forge;
                Action<Chunk> build = forged is not null
                    ? ForgeModelBuilder.Build(forged)
                    : ModelLibrary.Weapon(weapon.Archetype);
                var chunk = new Chunk(new ChunkPos(0, 0, 0));
                build(chunk);
                float forgedScale = weapon.Forge is null ? 1f : 1.5f;
                float scale = MathF.Max(0.6f, weapon.Stat(StatKind.Reach) * 0.45f) * 1.25f * forgedScale * 0.03125f / 0.072f;
                for (int y = 0; y < 32; y++)
                {
                    for (int z = 0; z < 32; z++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            BlockType block = chunk.Get(x, y, z);
                            if (block == default)
                            {
                                continue;
                            }
                            int cx = 38 + (int)MathF.Round((z - 16) * scale);
                            int cy = 6 + (int)MathF.Round(y * scale);
                            int cs = 16 + (int)MathF.Round((x - 16) * scale);
                            if (cx >= 0 && cx < 64 && cy >= 0 && cy < 64 && cs >= 0 && cs < 32)
                            {
                                _heldWeapon[(cx, cy, cs)] = new Vector4(ColourOf(block, weapon), 1f);
                            }
                        }
                    }
                }
            }
        }
        foreach (((int x, int y, int s), Vector4 colour) in _heldWeapon)
        {
            AddWornCell(x, y, s, colour, (nx, ny, ns) => _heldWeapon.ContainsKey((nx, ny, ns)));
        }
    }

    /// <summary>
    /// The three material slots take the item's own visual colours; any other block uses the shared
    /// palette.
    /// </summary>
    private static Vector3 ColourOf(BlockType block, ItemDefinition weapon) => block switch
    {
        BlockType.MatPrimary => SceneRenderer.ParseHex(weapon.Visual.Primary),
        BlockType.MatSecondary => SceneRenderer.ParseHex(weapon.Visual.Secondary),
        BlockType.MatAccent => SceneRenderer.ParseHex(weapon.Visual.Accent),
        _ => Blocks.Palette[(byte)block],
    };

    /// <summary>
    /// Null when gear is hidden or none was built; otherwise the extent of the cached armour and
    /// weapon cells from the last build.
    /// </summary>
    private (int MinX, int MaxX, int MinY, int MaxY, int MinS, int MaxS)? OutfitBounds()
    {
        if (!_showOutfit || (_outfit.Count == 0 && _heldWeapon.Count == 0))
        {
            return null;
        }
        int minX = int.MaxValue;
        int maxX = int.MinValue;
        int minY = int.MaxValue;
        int maxY = int.MinValue;
        int minS = int.MaxValue;
        int maxS = int.MinValue;
        foreach ((int x, int y, int s) in _outfit.Keys.Concat(_heldWeapon.Keys))
        {
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            minS = Math.Min(minS, s);
            maxS = Math.Max(maxS, s);
        }
        return (minX, maxX, minY, maxY, minS, maxS);
    }

    /// <summary>
    /// Each click on a facet takes its own snapshot before the tool applies.
    /// </summary>
    private void ApplyToolFromFacet(int x, int y)
    {
        if (_design is null)
        {
            return;
        }
        BeginStroke();
        ApplyTool(x, y);
    }

    /// <summary>
    /// People cannot be erased, so the right-click is ignored for them.
    /// </summary>
    private void RightClickCell(int x, int y)
    {
        if (_design is null || _design.IsNpc)
        {
            return;
        }
        BeginStroke();
        EraseAt(x, y);
    }

    /// <summary>
    /// Projects the cube's eight corners once and emits each face that faces the eye and has no
    /// same-set neighbour. Depth is raised by 0.03 so the gear sorts just ahead of a body face at
    /// the same depth.
    /// </summary>
    private void AddWornCell(int cx, int cy, int cs, Vector4 colour, Func<int, int, int, bool> filled)
    {
        Span<Vector3> eye = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            eye[i] = ToView(new Vector3(cx + ((i & 1) == 0 ? 0f : 1f), cy + ((i & 2) == 0 ? 0f : 1f),
                cs + ((i & 4) == 0 ? 0f : 1f)));
        }
        foreach ((Vector3 normal, int a, int b, int c, int d) in BoxFaces)
        {
            if (RotateDir(normal).Z <= 0f || filled(cx + (int)normal.X, cy + (int)normal.Y, cs + (int)normal.Z))
            {
                continue;
            }
            float shade = FaceShade(normal);
            AddFacet((eye[a].Z + eye[b].Z + eye[c].Z + eye[d].Z) * 0.25f + 0.03f, Project(eye[a]), Project(eye[b]),
                Project(eye[c]), Project(eye[d]), new Vector4(colour.X * shade, colour.Y * shade, colour.Z * shade, 1f),
                false, FacetAction.None, 0, 0);
        }
    }

    /// <summary>
    /// Marks are tinted only where their cell is still filled. Feet, hands and weak points each
    /// have their own colour, and a joint tints every cell it covers on its slice.
    /// </summary>
    private void AddMarkOverlays(in EyeTurn turn)
    {
        MobDesign design = _design!;
        foreach ((int x, int y, int s) in design.Feet)
        {
            if (design.Filled(x, y, s))
            {
                AddCellTint(in turn, x, y, s, new Vector4(0.35f, 0.9f, 0.4f, 0.5f));
            }
        }
        foreach ((int x, int y, int s) in design.Hands)
        {
            if (design.Filled(x, y, s))
            {
                AddCellTint(in turn, x, y, s, new Vector4(0.4f, 0.75f, 1f, 0.5f));
            }
        }
        foreach ((int x, int y, int s) in design.WeakPoints)
        {
            if (design.Filled(x, y, s))
            {
                AddCellTint(in turn, x, y, s, new Vector4(1f, 0.25f, 0.85f, 0.6f));
            }
        }
        foreach (MobJoint joint in design.Joints)
        {
            Vector4 tint = joint.Kind == MobJointKind.Leg
                ? new Vector4(1f, 0.45f, 0.35f, 0.55f)
                : new Vector4(1f, 0.75f, 0.3f, 0.55f);
            foreach ((int x, int y) in joint.Cells())
            {
                if (design.Filled(x, y, joint.S))
                {
                    AddCellTint(in turn, x, y, joint.S, tint);
                }
            }
        }
    }

    /// <summary>
    /// The tint box overhangs the cell by 0.06 on every side and is raised 0.05 in depth, so it
    /// draws over the cell's own faces. No neighbour culling is done; every face toward the eye is
    /// emitted.
    /// </summary>
    private void AddCellTint(in EyeTurn turn, int cx, int cy, int cs, Vector4 colour)
    {
        Span<Vector3> eye = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            eye[i] = turn.Eye(cx + ((i & 1) == 0 ? -0.06f : 1.06f), cy + ((i & 2) == 0 ? -0.06f : 1.06f),
                cs + ((i & 4) == 0 ? -0.06f : 1.06f));
        }
        foreach ((Vector3 normal, int a, int b, int c, int d) in BoxFaces)
        {
            if (RotateDir(normal).Z <= 0f)
            {
                continue;
            }
            AddFacet((eye[a].Z + eye[b].Z + eye[c].Z + eye[d].Z) * 0.25f + 0.05f, turn.Screen(eye[a]),
                turn.Screen(eye[b]), turn.Screen(eye[c]), turn.Screen(eye[d]), colour, false, FacetAction.None, 0, 0);
        }
    }

    /// <summary>
    /// An inset square on the slice's mid-plane, from 0.08 to 0.92 of the cell, so neighbouring
    /// squares show gaps. It is tagged as a plane cell for clicks.
    /// </summary>
    private void AddPlaneCell(in EyeTurn turn, int gx, int gy, Vector4 colour, bool outline)
    {
        float s = _slice + 0.5f;
        Vector3 a = turn.Eye(gx + 0.08f, gy + 0.08f, s);
        Vector3 b = turn.Eye(gx + 0.92f, gy + 0.08f, s);
        Vector3 c = turn.Eye(gx + 0.92f, gy + 0.92f, s);
        Vector3 d = turn.Eye(gx + 0.08f, gy + 0.92f, s);
        AddFacet((a.Z + b.Z + c.Z + d.Z) * 0.25f, turn.Screen(a), turn.Screen(b), turn.Screen(c), turn.Screen(d),
            colour, outline, FacetAction.Plane, gx, gy);
    }

    /// <summary>
    /// Re-cuts the painted range from the quads really left after the reserve, less one for the
    /// plate. The plate is drawn first and only if there is room past the reserve. The hovered
    /// facet is the nearest clickable one under the mouse, found from the near end; then everything
    /// is drawn far to near.
    /// </summary>
    private void EmitFacets()
    {
        Span<Vector2> corners = CollectionsMarshal.AsSpan(_corners);
        Span<Facet> facets = CollectionsMarshal.AsSpan(_facets);
        bool hasGround = _groundFacet >= 0;
        _firstPainted = FirstThatFits(_w.Ui.QuadsLeft - AfterCanvasReserve - (hasGround ? 1 : 0));
        _groundPainted = hasGround && _w.Ui.QuadsLeft > AfterCanvasReserve;
        if (_groundPainted)
        {
            int at = facets[_groundFacet].Corner;
            _w.Ui.Polygon(corners[at], corners[at + 1], corners[at + 2], corners[at + 3], facets[_groundFacet].Fill);
        }
        int hovered = -1;
        for (int i = _paintCount - 1; i >= _firstPainted; i--)
        {
            ref readonly Facet facet = ref facets[_paintOrder[i]];
            if (facet.Action != FacetAction.None && InQuad(corners, facet.Corner, _w.Mouse))
            {
                hovered = i;
                break;
            }
        }
        for (int i = _firstPainted; i < _paintCount; i++)
        {
            ref readonly Facet facet = ref facets[_paintOrder[i]];
            Vector4 fill = facet.Fill;
            if (i == hovered)
            {
                // The hovered face is brightened and made at least 70% opaque, so even a faint
                // halo square shows clearly.
                fill = new Vector4(MathF.Min(1f, fill.X * 1.35f + 0.22f), MathF.Min(1f, fill.Y * 1.35f + 0.26f),
                    MathF.Min(1f, fill.Z * 1.35f + 0.22f), MathF.Max(fill.W, 0.7f));
            }
            int at = facet.Corner;
            _w.Ui.Polygon(corners[at], corners[at + 1], corners[at + 2], corners[at + 3], fill);
            if (facet.Outline)
            {
                // Outline lines are black at 40% of the face's alpha; (k + 1) & 3 wraps the fourth
                // edge back to the first corner.
                var edge = new Vector4(0f, 0f, 0f, fill.W * 0.4f);
                for (int k = 0; k < 4; k++)
                {
                    _w.Ui.Line(corners[at + k], corners[at + ((k + 1) & 3)], 1f, edge);
                }
            }
        }
        QuadsAfterFacetsForChecks = _w.Ui.QuadsQueued;
    }

    /// <summary>
    /// Only facets drawn this frame are hit-tested, nearest first, so a hidden face cannot be
    /// clicked through. A right-click takes only cell faces; a left-click also takes plane squares.
    /// Returns false when no dialog-free creature canvas is under the point.
    /// </summary>
    private bool TryFacetClick(Vector2 position, bool right)
    {
        if (_design is null || _design.IsNpc || DropdownOpen || _typePanel.IsOpen || _lootPanel.IsOpen)
        {
            return false;
        }
        if (!InViewport(position))
        {
            return false;
        }
        Span<Vector2> corners = CollectionsMarshal.AsSpan(_corners);
        Span<Facet> facets = CollectionsMarshal.AsSpan(_facets);
        for (int i = _paintCount - 1; i >= _firstPainted; i--)
        {
            ref readonly Facet facet = ref facets[_paintOrder[i]];
            bool usable = right ? facet.Action == FacetAction.Cell : facet.Action != FacetAction.None;
            if (!usable || !InQuad(corners, facet.Corner, position))
            {
                continue;
            }
            int x = facet.X;
            int y = facet.Y;
            Sfx.Play("ui_click", AudioTuning.Current.UiVolume, 1f);
            if (right)
            {
                RightClickCell(x, y);
            }
            else
            {
                ApplyToolFromFacet(x, y);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The point is inside when no two edges put it on opposite sides; a zero cross product, on an
    /// edge, counts as inside. This holds for a convex quad in either winding.
    /// </summary>
    private static bool InQuad(ReadOnlySpan<Vector2> corners, int at, Vector2 p)
    {
        bool positive = false;
        bool negative = false;
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = corners[at + i];
            Vector2 b = corners[at + ((i + 1) & 3)];
            float cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (cross > 0f)
            {
                positive = true;
            }
            else if (cross < 0f)
            {
                negative = true;
            }
            if (positive && negative)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Uses the same search and rules as TryFacetClick, but only reports what it found and whether
    /// it is a plane square.
    /// </summary>
    internal (int X, int Y, bool Plane)? FacetAtForChecks(Vector2 position, bool right = false)
    {
        Span<Vector2> corners = CollectionsMarshal.AsSpan(_corners);
        Span<Facet> facets = CollectionsMarshal.AsSpan(_facets);
        for (int i = _paintCount - 1; i >= _firstPainted; i--)
        {
            ref readonly Facet facet = ref facets[_paintOrder[i]];
            bool usable = right ? facet.Action == FacetAction.Cell : facet.Action != FacetAction.None;
            if (usable && InQuad(corners, facet.Corner, position))
            {
                return (facet.X, facet.Y, facet.Action == FacetAction.Plane);
            }
        }
        return null;
    }

    /// <summary>
    /// The rectangle is outlined on the slice's mid-plane, with its size labelled above it. The
    /// per-cell grid is drawn only up to 900 cells, so 30 × 30 gets a grid and 31 × 30 only the
    /// outline.
    /// </summary>
    private void DrawFillPreview()
    {
        if (_fillFrom is not { } from)
        {
            return;
        }
        int left = Math.Min(from.Item1, _fillTo.Item1);
        int right = Math.Max(from.Item1, _fillTo.Item1);
        int bottom = Math.Min(from.Item2, _fillTo.Item2);
        int top = Math.Max(from.Item2, _fillTo.Item2);
        float s = _slice + 0.5f;
        var edge = new Vector4(1f, 1f, 1f, 0.9f);
        if ((long)(right - left + 1) * (top - bottom + 1) <= 900L)
        {
            var grid = new Vector4(1f, 1f, 1f, 0.3f);
            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    Vector2 a = Project(ToView(new Vector3(x, y, s)));
                    Vector2 b = Project(ToView(new Vector3(x + 1, y, s)));
                    Vector2 c = Project(ToView(new Vector3(x + 1, y + 1, s)));
                    Vector2 d = Project(ToView(new Vector3(x, y + 1, s)));
                    _w.Ui.Line(a, b, 1f, grid);
                    _w.Ui.Line(b, c, 1f, grid);
                    _w.Ui.Line(c, d, 1f, grid);
                    _w.Ui.Line(d, a, 1f, grid);
                }
            }
        }
        Vector2 p0 = Project(ToView(new Vector3(left, bottom, s)));
        Vector2 p1 = Project(ToView(new Vector3(right + 1, bottom, s)));
        Vector2 p2 = Project(ToView(new Vector3(right + 1, top + 1, s)));
        Vector2 p3 = Project(ToView(new Vector3(left, top + 1, s)));
        _w.Ui.Line(p0, p1, 2f, edge);
        _w.Ui.Line(p1, p2, 2f, edge);
        _w.Ui.Line(p2, p3, 2f, edge);
        _w.Ui.Line(p3, p0, 2f, edge);
        Vector2 centre = (p0 + p1 + p2 + p3) * 0.25f;
        _w.LabelCentred(centre.X, MathF.Min(p0.Y, MathF.Min(p1.Y, MathF.Min(p2.Y, p3.Y))) - 14f, 1,
            $"{right - left + 1} x {top - bottom + 1}", edge);
    }

    // ---------------------------------------------------------------------
    // The form
    // ---------------------------------------------------------------------

    private void DrawStats()
    {
        // Every stepper clamps to its range, so the value cannot leave it however often it is
        // pressed. Nature cycles one way forward and the other way back, through aggressive,
        // skittish and peaceful.
        MobBlueprint s = _stats;
        Form.Heading("TEMPERAMENT");
        Form.Choice("NATURE", s.Nature.ToString().ToUpperInvariant(), "", () =>
        {
            s.Nature = s.Nature switch
            {
                MobTemper.Aggressive => MobTemper.Skittish,
                MobTemper.Skittish => MobTemper.Peaceful,
                _ => MobTemper.Aggressive,
            };
        }, () =>
        {
            s.Nature = s.Nature switch
            {
                MobTemper.Peaceful => MobTemper.Skittish,
                MobTemper.Aggressive => MobTemper.Peaceful,
                _ => MobTemper.Aggressive,
            };
        }, false, true, s.Nature switch
        {
            MobTemper.Peaceful => Widgets.GoodText,
            MobTemper.Aggressive => Widgets.DangerText,
            _ => Widgets.WarnText,
        });
        Form.Note(s.Nature switch
        {
            MobTemper.Peaceful => "FIGHTS BACK ONLY IF STRUCK",
            MobTemper.Aggressive => "HUNTS ANYONE WHO COMES NEAR",
            _ => "RUNS WHEN YOU COME NEAR, AND RUNS HARDER IF STRUCK",
        });

        Form.Heading("NUMBERS");
        Form.Stepper("HEALTH", s.HealthPoints.ToString("0"), "HP",
            () => s.HealthPoints = MathF.Max(5f, s.HealthPoints - 5f),
            () => s.HealthPoints = MathF.Min(2000f, s.HealthPoints + 5f), false, true, false);
        Form.Stepper("DAMAGE", s.DamagePoints.ToString("0"), "PER HIT",
            () => s.DamagePoints = MathF.Max(0f, s.DamagePoints - 1f),
            () => s.DamagePoints = MathF.Min(200f, s.DamagePoints + 1f), false, true, false);
        // Height steps 0.1 up to 3 metres and 0.5 above. At exactly 3.0, down gives 2.9 and up
        // gives 3.5.
        Form.Stepper("HEIGHT", s.HeightMetres.ToString("0.0"), "METRES",
            () => s.HeightMetres = MathF.Max(0.4f, s.HeightMetres - (s.HeightMetres <= 3f ? 0.1f : 0.5f)),
            () => s.HeightMetres = MathF.Min(30f, s.HeightMetres + (s.HeightMetres < 3f ? 0.1f : 0.5f)), false, true, false);
        Form.Stepper("WALK", s.WalkSpeedMetres.ToString("0.0"), "M/S",
            () => s.WalkSpeedMetres = MathF.Max(0.2f, s.WalkSpeedMetres - 0.2f),
            () => s.WalkSpeedMetres = MathF.Min(8f, s.WalkSpeedMetres + 0.2f), false, true, false);
        Form.Stepper("CHASE", s.ChaseSpeedMetres.ToString("0.0"), "M/S",
            () => s.ChaseSpeedMetres = MathF.Max(0.2f, s.ChaseSpeedMetres - 0.2f),
            () => s.ChaseSpeedMetres = MathF.Min(12f, s.ChaseSpeedMetres + 0.2f), false, true, false);
        Form.Stepper("REACH", s.AttackRangeMetres.ToString("0.00"), "METRES",
            () => s.AttackRangeMetres = MathF.Max(0.5f, s.AttackRangeMetres - 0.25f),
            () => s.AttackRangeMetres = MathF.Min(8f, s.AttackRangeMetres + 0.25f), false, true, false);
        Form.Stepper("ATTACK EVERY", s.AttackInterval.ToString("0.0"), "SECONDS",
            () => s.AttackInterval = MathF.Max(0.3f, s.AttackInterval - 0.1f),
            () => s.AttackInterval = MathF.Min(5f, s.AttackInterval + 0.1f), false, true, false);
        Form.Stepper("AGGRO", s.AggroRangeMetres.ToString("0"), "METRES",
            () => s.AggroRangeMetres = MathF.Max(2f, s.AggroRangeMetres - 2f),
            () => s.AggroRangeMetres = MathF.Min(60f, s.AggroRangeMetres + 2f), false, true, false);
        Form.Stepper("XP REWARD", s.ExperienceReward.ToString(), "POINTS",
            () => s.ExperienceReward = Math.Max(0, s.ExperienceReward - 5),
            () => s.ExperienceReward = Math.Min(500, s.ExperienceReward + 5), false, true, false);

        Form.Heading("DROPS");
        // The chance reads IGNORED once the drop table lists entries.
        Form.Stepper("DROP CHANCE", $"{s.DropChance * 100f:0}%", s.Loot.Count > 0 ? "IGNORED" : "OF THE TIME",
            () => s.DropChance = MathF.Max(0f, s.DropChance - 0.05f),
            () => s.DropChance = MathF.Min(1f, s.DropChance + 0.05f), false, s.Loot.Count == 0, false);
        Form.Press("TABLE", s.Loot.Count == 0 ? "THE USUAL ROLL" : $"{s.Loot.Count} LISTED",
            () => _lootPanel.Open(s.Loot, _design!.Name + " drops"), true);

        DrawCarryRows();

        Form.Heading("SPECIAL ATTACKS");
        foreach (MobSpecialAttack attack in MobSpecialAttacks.All)
        {
            bool on = s.SpecialAttacks.Contains(attack);
            // Removing returns false when the attack was off, and it is then added, so one press
            // toggles it.
            Form.Toggle(MobSpecialAttacks.Label(attack), on, "ON", "OFF", () =>
            {
                if (!s.SpecialAttacks.Remove(attack))
                {
                    s.SpecialAttacks.Add(attack);
                }
            }, false, true);
            if (!on)
            {
                continue;
            }
            // Only enabled attacks show dials, and only the dials the attack declares. A zero
            // value reads DEFAULT.
            AbilityTuning tuning = ReadTuning(s, attack);
            AbilityDial dials = MobSpecialAttacks.DialsOf(attack);
            if ((dials & AbilityDial.Damage) != 0)
            {
                Form.Stepper("  DAMAGE", $"X{tuning.Damage:0.0#}", "OF THE MOVE",
                    () => EditTuning(s, attack).Damage = MathF.Max(0f, ReadTuning(s, attack).Damage - 0.1f),
                    () => EditTuning(s, attack).Damage = MathF.Min(10f, ReadTuning(s, attack).Damage + 0.1f),
                    false, true, false);
            }
            if ((dials & AbilityDial.Cooldown) != 0)
            {
                Form.Stepper("  COOLDOWN", tuning.Cooldown <= 0f ? "DEFAULT" : tuning.Cooldown.ToString("0.#"),
                    tuning.Cooldown <= 0f ? "" : "SECONDS",
                    () => EditTuning(s, attack).Cooldown = MathF.Max(0f, ReadTuning(s, attack).Cooldown - 1f),
                    () => EditTuning(s, attack).Cooldown = MathF.Min(120f, ReadTuning(s, attack).Cooldown + 1f),
                    false, true, false);
            }
            if ((dials & AbilityDial.Duration) != 0)
            {
                Form.Stepper("  LASTS", tuning.Duration <= 0f ? "DEFAULT" : tuning.Duration.ToString("0.#"),
                    tuning.Duration <= 0f ? "" : "SECONDS",
                    () => EditTuning(s, attack).Duration = MathF.Max(0f, ReadTuning(s, attack).Duration - 1f),
                    () => EditTuning(s, attack).Duration = MathF.Min(120f, ReadTuning(s, attack).Duration + 1f),
                    false, true, false);
            }
            if ((dials & AbilityDial.Speed) != 0)
            {
                Form.Stepper("  SLOWS BY", tuning.Speed <= 0f ? "DEFAULT" : $"{tuning.Speed * 100f:0}%",
                    tuning.Speed <= 0f ? "" : "OF THEIR PACE",
                    () => EditTuning(s, attack).Speed = MathF.Max(0f, ReadTuning(s, attack).Speed - 0.05f),
                    () => EditTuning(s, attack).Speed = MathF.Min(0.95f, ReadTuning(s, attack).Speed + 0.05f),
                    false, true, false);
            }
            if ((dials & AbilityDial.Radius) != 0)
            {
                Form.Stepper("  REACHES", tuning.Radius <= 0f ? "DEFAULT" : tuning.Radius.ToString("0.#"),
                    tuning.Radius <= 0f ? "" : "METRES",
                    () => EditTuning(s, attack).Radius = MathF.Max(0f, ReadTuning(s, attack).Radius - 1f),
                    () => EditTuning(s, attack).Radius = MathF.Min(60f, ReadTuning(s, attack).Radius + 1f),
                    false, true, false);
            }
        }
        DrawMaterialRows();
    }

    /// <summary>Whether the range and rate of fire mean anything for what it carries.</summary>
    internal static bool ShootingDialsMatter(MobBlueprint stats, ItemDatabase items)
    {
        // A held weapon that is found in the item database decides; only without one does the
        // separate ranged choice count.
        if (stats.WeaponItemId.Length > 0 && items.Find(stats.WeaponItemId) is { } held)
        {
            return MobKind.RangedOf(held.Archetype) != default;
        }
        return stats.RangedWeapon.Length > 0;
    }

    /// <summary>
    /// The hold rule is refreshed before it is read. A design that cannot hold shows NOTHING with
    /// the reason, and the weapon rows are skipped.
    /// </summary>
    private void DrawCarryRows()
    {
        MobBlueprint s = _stats;
        if (_design is not null)
        {
            _holdRule.Refresh(_design);
        }
        Form.Heading("WHAT IT CARRIES");
        if (_holdRule.ArmCut)
        {
            Form.Note("PART OF AN ARM STAYS ON THE BODY WHEN IT SWINGS", Widgets.WarnText);
            Form.Note("MARK ITS JOINT JUST INSIDE THE ARM, NOT ON IT", Widgets.WarnText);
        }
        if (!_holdRule.CanHold)
        {
            Form.Read("HOLDS", "NOTHING - NO HAND", "", false);
            Form.Read("SHOOTS", "NOTHING - NO HAND", "", false);
            Form.Note(_holdRule.Reason, Widgets.WarnText);
            return;
        }
        SlotRow("HOLDS", EquipSlot.MainHand);
        ChoiceRow("SHOOTS", RangedIds, RangedLabels, () => s.RangedWeapon, id => s.RangedWeapon = id);
        ItemDefinition? held = s.WeaponItemId.Length > 0 ? _items.Find(s.WeaponItemId) : null;
        // A held melee weapon ends the section; the range dials are hidden, with a warning when a
        // ranged choice is also set.
        if (held is not null && MobKind.RangedOf(held.Archetype) == default)
        {
            if (s.RangedWeapon.Length > 0)
            {
                Form.Note("HOLDS " + held.Name.ToUpperInvariant() + " - SWINGS IT, SHOOTS NOTHING", Widgets.WarnText);
            }
            return;
        }
        if (!ShootingDialsMatter(s, _items))
        {
            return;
        }
        Form.Note(held is null
            ? "CARRIES A PLAIN ONE UNLESS HOLDS NAMES A WEAPON"
            : "SHOOTS THE " + held.Name.ToUpperInvariant() + " IN ITS HAND");
        Form.Stepper("SHOOTS FROM", s.RangedRangeMetres.ToString("0"), "METRES",
            () => s.RangedRangeMetres = MathF.Max(4f, s.RangedRangeMetres - 2f),
            () => s.RangedRangeMetres = MathF.Min(60f, s.RangedRangeMetres + 2f), false, true, false);
        Form.Stepper("SHOOTS EVERY", s.RangedInterval.ToString("0.0"), "SECONDS",
            () => s.RangedInterval = MathF.Max(0.4f, s.RangedInterval - 0.2f),
            () => s.RangedInterval = MathF.Min(8f, s.RangedInterval + 0.2f), false, true, false);
    }

    /// <summary>
    /// Keyed by the attack's enum name. An attack without an entry reads the shared default, and
    /// nothing is stored.
    /// </summary>
    private static AbilityTuning ReadTuning(MobBlueprint print, MobSpecialAttack attack) =>
        print.AbilityTuning.TryGetValue(attack.ToString(), out AbilityTuning? tuning) ? tuning : DefaultTuning;

    /// <summary>
    /// Creates and stores an entry on first edit, so untouched attacks stay out of the blueprint.
    /// </summary>
    private static AbilityTuning EditTuning(MobBlueprint print, MobSpecialAttack attack)
    {
        string key = attack.ToString();
        if (!print.AbilityTuning.TryGetValue(key, out AbilityTuning? tuning))
        {
            print.AbilityTuning[key] = tuning = new AbilityTuning();
        }
        return tuning;
    }

    /// <summary>
    /// People, bosses and creatures each have their own palette with parallel names. Swatches run
    /// in rows of 13, so the 20 creature colours make rows of 13 and 7. Nothing is highlighted
    /// unless the paint tool is active.
    /// </summary>
    private void DrawMaterialRows()
    {
        bool npc = _design!.IsNpc;
        bool boss = _stats.WorldBoss is not null;
        MobMaterial[] materials = npc ? NpcPalette : boss ? BossPalette : MobPalette;
        string[] names = npc ? NpcPaletteNames : boss ? BossPaletteNames : MobPaletteNames;
        Form.Heading("MATERIAL");
        var colours = new Vector4[materials.Length];
        for (int i = 0; i < materials.Length; i++)
        {
            colours[i] = new Vector4(Blocks.Palette[(byte)MobDesign.BlockOf(materials[i])], 1f);
        }
        int picked = _tool == Tool.Paint ? Array.IndexOf(materials, _material) : -1;
        for (int start = 0; start < materials.Length; start += 13)
        {
            Form.Swatches(start == 0 ? "BRUSH" : "", colours, index =>
            {
                _material = materials[index];
                _tool = Tool.Paint;
            }, start, 13, picked);
        }
        int chosen = Array.IndexOf(materials, _material);
        // A material outside the palette still reads by its enum name.
        Form.Read("CHOSEN", chosen >= 0 ? names[chosen] : _material.ToString().ToUpperInvariant(), "", true);
        if (npc)
        {
            Form.Press("REPLACE",
                _lastTouched is { } touched ? "EVERY " + ColourName(touched) + " SQUARE" : "PAINT A SQUARE FIRST",
                ReplaceLastOnPerson, _lastTouched is { } last && last != _material);
        }
        Form.Note(npc
            ? "RIGHT-CLICK LIFTS A COLOUR OFF THEM - CTRL-Z UNDOES A STROKE"
            : "RIGHT-CLICK ERASES - CTRL-Z UNDOES A STROKE");
    }

    /// <summary>
    /// Palette names are used for person colours; any other material shows its enum name.
    /// </summary>
    private static string ColourName(MobMaterial material)
    {
        int at = Array.IndexOf(NpcPalette, material);
        return at < 0 ? material.ToString().ToUpperInvariant() : NpcPaletteNames[at];
    }

    /// <summary>
    /// Edits the boss card in place. Song and minion choices step through lists rebuilt on each
    /// press, with an empty entry standing for the default or none.
    /// </summary>
    private void DrawWorldBossPanel()
    {
        WorldBossCard card = _stats.WorldBoss!;
        Form.Heading("THE FIGHT");
        Form.Press("START", "START THE FIGHT", StartFight, true);
        Form.Note("UNLOCKS EVERYTHING, KITS YOU IN SKYSTEEL WITH THE BEST MUSKET AND GOD SKIMMY,");
        Form.Note("TAKES YOU TO THE FLOATING ISLANDS AND PUTS YOU IN THE GUNSHIP.");
        Form.Stepper("HEALTH", card.Health.ToString("0"), "BOTH HALVES",
            () => card.Health = MathF.Max(500f, card.Health - 250f),
            () => card.Health = MathF.Min(60000f, card.Health + 250f), false, true, false);
        Form.Stepper("SIZE", card.SizeMetres.ToString("0"), "METRES TALL",
            () => card.SizeMetres = MathF.Max(10f, card.SizeMetres - 2f),
            () => card.SizeMetres = MathF.Min(80f, card.SizeMetres + 2f), false, true, false);
        Form.Choice("SONG", card.Music.Length == 0 ? "TRUMPETS, TILTED" : SongLabel(card.Music), "",
            () => card.Music = NextSong(card.Music, -1),
            () => card.Music = NextSong(card.Music, 1), false, true);
        Form.Choice("FLYERS", card.MinionDesign.Length == 0 ? "NONE" : MinionLabel(card.MinionDesign), "",
            () => card.MinionDesign = NextMinion(card.MinionDesign, -1),
            () => card.MinionDesign = NextMinion(card.MinionDesign, 1), false, true);

        Form.Heading("IN THE AIR");
        Form.Stepper("PLANE HULL", card.PlaneHull.ToString("0"), "POINTS",
            () => card.PlaneHull = MathF.Max(100f, card.PlaneHull - 50f),
            () => card.PlaneHull = MathF.Min(5000f, card.PlaneHull + 50f), false, true, false);
        Form.Stepper("GUN DAMAGE", card.GunDamage.ToString("0.0"), "A ROUND",
            () => card.GunDamage = MathF.Max(0.5f, card.GunDamage - 0.5f),
            () => card.GunDamage = MathF.Min(100f, card.GunDamage + 0.5f), false, true, false);
        Form.Stepper("DEBRIS", card.DebrisDamage.ToString("0"), "A HIT",
            () => card.DebrisDamage = MathF.Max(0f, card.DebrisDamage - 5f),
            () => card.DebrisDamage = MathF.Min(1000f, card.DebrisDamage + 5f), false, true, false);
        Form.Stepper("BEAM", card.BeamDamage.ToString("0"), "A SECOND",
            () => card.BeamDamage = MathF.Max(0f, card.BeamDamage - 5f),
            () => card.BeamDamage = MathF.Min(1000f, card.BeamDamage + 5f), false, true, false);
        Form.Stepper("FLYERS UP", card.MinionsAtOnce.ToString(), "AT ONCE",
            () => card.MinionsAtOnce = Math.Max(0, card.MinionsAtOnce - 1),
            () => card.MinionsAtOnce = Math.Min(12, card.MinionsAtOnce + 1), false, true, false);
        Form.Stepper("LEASH", card.LeashMetres.ToString("0"), "METRES",
            () => card.LeashMetres = MathF.Max(80f, card.LeashMetres - 10f),
            () => card.LeashMetres = MathF.Min(600f, card.LeashMetres + 10f), false, true, false);

        Form.Heading("ON THE ISLAND");
        Form.Stepper("PILLARS", card.Pillars.ToString(), "TO THE ORB",
            () => card.Pillars = Math.Max(3, card.Pillars - 1),
            () => card.Pillars = Math.Min(10, card.Pillars + 1), false, true, false);
        Form.Stepper("STUNNED FOR", card.StunSeconds.ToString("0.0"), "SECONDS",
            () => card.StunSeconds = MathF.Max(2f, card.StunSeconds - 0.5f),
            () => card.StunSeconds = MathF.Min(30f, card.StunSeconds + 0.5f), false, true, false);
        Form.Stepper("A BLOW TAKES", $"{card.HitShare * 100f:0}%", "OF YOUR HEALTH",
            () => card.HitShare = MathF.Max(0f, card.HitShare - 0.02f),
            () => card.HitShare = MathF.Min(1f, card.HitShare + 0.02f), false, true, false);
        Form.Choice("HOUNDS", card.HoundDesign.Length == 0 ? "NONE" : MinionLabel(card.HoundDesign), "",
            () => card.HoundDesign = NextMinion(card.HoundDesign, -1),
            () => card.HoundDesign = NextMinion(card.HoundDesign, 1), false, true);
        Form.Stepper("HOUNDS UP", card.HoundsAtOnce.ToString(), "AT ONCE",
            () => card.HoundsAtOnce = Math.Max(0, card.HoundsAtOnce - 1),
            () => card.HoundsAtOnce = Math.Min(10, card.HoundsAtOnce + 1), false, true, false);

        Form.Heading("CANVAS");
        Form.Stepper("DRAWN AT", _stats.HeightMetres.ToString("0.0"), "METRES",
            () => _stats.HeightMetres = MathF.Max(2f, _stats.HeightMetres - 0.5f),
            () => _stats.HeightMetres = MathF.Min(30f, _stats.HeightMetres + 0.5f), false, true, false);
        Form.Read("WEAK POINTS", $"{_design!.WeakPoints.Count} OF 6", "MARKED", true);
        Form.Note(_design.WeakPoints.Count == 0
            ? "MARK WEAK POINTS WITH THE WEAK TOOL - THE GUNS HURT NOTHING ELSE"
            : "THE AIR'S HALF OF ITS HEALTH IS SPLIT BETWEEN THEM");
        DrawMaterialRows();
    }

    /// <summary>
    /// Songs from the boss, combat and story folders, in that order, skipping a folder that does
    /// not exist. Each folder's mp3 and wav files are sorted together ignoring case and named as
    /// folder/file.
    /// </summary>
    private static List<string> BossSongs()
    {
        List<string> songs = [];
        string[] folders = ["boss", "combat", "story"];
        foreach (string folder in folders)
        {
            string dir = Path.Combine(Paths.Music, folder);
            if (!Directory.Exists(dir))
            {
                continue;
            }
            songs.AddRange(Directory.GetFiles(dir, "*.mp3").Concat(Directory.GetFiles(dir, "*.wav"))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(p => folder + "/" + Path.GetFileName(p)));
        }
        return songs;
    }

    /// <summary>
    /// Steps through the default (empty) followed by the songs, wrapping both ways; an unknown
    /// current counts as the default. With 3 songs, stepping back from the default gives ((0 - 1) %
    /// 4 + 4) % 4 = 3, the last song.
    /// </summary>
    private static string NextSong(string current, int step)
    {
        List<string> choices = [""];
        choices.AddRange(BossSongs());
        int at = choices.FindIndex(s => string.Equals(s, current, StringComparison.OrdinalIgnoreCase));
        if (at < 0)
        {
            at = 0;
        }
        return choices[((at + step) % choices.Count + choices.Count) % choices.Count];
    }

    /// <summary>
    /// Shows the file name without extension, cut to 22 characters.
    /// </summary>
    private static string SongLabel(string song)
    {
        string name = Path.GetFileNameWithoutExtension(song).ToUpperInvariant();
        return name.Length <= 22 ? name : name[..22];
    }

    /// <summary>
    /// Only saved creatures, not people or bosses, can be minions. The empty entry means none, and
    /// stepping wraps the same way as NextSong.
    /// </summary>
    private string NextMinion(string current, int step)
    {
        List<string> choices = [""];
        choices.AddRange(_database.All.Where(m => !m.IsNpc && !m.IsWorldBoss && m.Id.Length > 0).Select(m => m.Id));
        int at = choices.FindIndex(s => string.Equals(s, current, StringComparison.OrdinalIgnoreCase));
        if (at < 0)
        {
            at = 0;
        }
        return choices[((at + step) % choices.Count + choices.Count) % choices.Count];
    }

    /// <summary>
    /// Falls back to the id when the design is gone; cut to 22 characters.
    /// </summary>
    private string MinionLabel(string id)
    {
        string name = (_database.Find(id)?.Name ?? id).ToUpperInvariant();
        return name.Length <= 22 ? name : name[..22];
    }

    /// <summary>
    /// Turning a person into a foe fills in zero damage, aggro and reward with starting values and
    /// makes them aggressive. Turning them friendly again changes nothing else.
    /// </summary>
    private void DrawNpcPanel()
    {
        MobBlueprint s = _stats;
        bool hostile = s.Hostile;
        NameRow();
        Form.Choice("GENDER", s.Gender == Gender.Female ? "FEMALE" : "MALE", "",
            () => TurnGender(s), () => TurnGender(s), false, true);
        Form.Toggle("FRIENDLY", !hostile, "YES", "FOE", () =>
        {
            s.Hostile = !s.Hostile;
            if (!s.Hostile)
            {
                return;
            }
            if (s.DamagePoints <= 0f)
            {
                s.DamagePoints = 8f;
            }
            if (s.AggroRangeMetres <= 0f)
            {
                s.AggroRangeMetres = 20f;
            }
            if (s.ExperienceReward <= 0)
            {
                s.ExperienceReward = 20;
            }
            s.Nature = MobTemper.Aggressive;
        }, false, true);
        Form.Note(hostile
            ? "A FOE: FIGHTS, BLEEDS AND DROPS WHAT IT CARRIES"
            : "STANDARD BODY - PAINT IT, AND EQUIP THE REST");
        if (!hostile)
        {
            Form.Heading("THEIR TRADE");
            List<string> typeIds = [""];
            // Type ids are sorted with the empty none entry first.
            typeIds.AddRange(_types.All.Select(t => t.Id).OrderBy(id => id, StringComparer.Ordinal));
            string[] ids = typeIds.ToArray();
            string[] labels = ids
                .Select(id => id.Length == 0 ? "NO TYPE" : (_types.Find(id)?.Display ?? id).ToUpperInvariant())
                .ToArray();
            // The arrays are replaced only when the labels change, so an open dropdown and this
            // row keep the same instances from frame to frame.
            if (_typeLabels is null || !_typeLabels.AsSpan().SequenceEqual(labels))
            {
                _typeIds = ids;
                _typeLabels = labels;
            }
            ChoiceRow("TYPE", _typeIds!, _typeLabels, () => s.NpcType, id => TakeType(s, id));
            // A type another person holds is flagged here; the takeover itself is left to the
            // save.
            if (s.NpcType.Length > 0 && HolderOf(s.NpcType, s) is { } holder)
            {
                Form.Note("TAKES IT FROM " + RosterName(holder, true) + " ON SAVE", Widgets.WarnText);
            }
            Form.Press("TYPES", "EDIT NPC TYPES", _typePanel.Open, true);
        }
        Form.Heading("WHAT THEY WEAR");
        SlotRow("HELM", EquipSlot.Head);
        SlotRow("CHEST", EquipSlot.Chest);
        SlotRow("LEGS", EquipSlot.Legs);
        SlotRow("BOOTS", EquipSlot.Feet);
        SlotRow("HOLDS", EquipSlot.MainHand);
        if (hostile)
        {
            DrawEnemyStats();
        }
        DrawHairRows();
        DrawMaterialRows();
    }

    /// <summary>
    /// Flips between the two genders and plays a sample of the new voice: a cry for a foe, a hum
    /// otherwise.
    /// </summary>
    private static void TurnGender(MobBlueprint s)
    {
        s.Gender = s.Gender == Gender.Female ? Gender.Male : Gender.Female;
        if (s.Hostile)
        {
            Sfx.Play(PersonVoice.Cry(s.Gender), 0.6f, 1f);
            return;
        }
        Sfx.Play(Babble.Sound("hum", s.Gender), 0.6f, Babble.Pitch(1.21f, 0, s.Gender));
    }

    /// <summary>
    /// The first colour swatch, panel-coloured, means as painted and stores an empty colour; the
    /// rest map one to one onto Hairstyles.Colours.
    /// </summary>
    private void DrawHairRows()
    {
        MobBlueprint s = _stats;
        Form.Heading("HAIR");
        string[] ids = Hairstyles.StyleChoices().ToArray();
        string[] labels = ids
            .Select(id => id.Length == 0 ? "AS PAINTED" : (Hairstyles.Find(id)?.Name ?? id).ToUpperInvariant())
            .ToArray();
        if (_styleLabels is null || !_styleLabels.AsSpan().SequenceEqual(labels))
        {
            _styleIds = ids;
            _styleLabels = labels;
        }
        ChoiceRow("STYLE", _styleIds!, _styleLabels, () => s.HairStyle, SetHairStyle);
        var colours = new Vector4[Hairstyles.Colours.Length + 1];
        colours[0] = Widgets.PanelLight;
        for (int i = 0; i < Hairstyles.Colours.Length; i++)
        {
            colours[i + 1] = new Vector4(Blocks.Palette[(byte)MobDesign.BlockOf(Hairstyles.Colours[i])], 1f);
        }
        int picked = Hairstyles.ChoiceIndex(Hairstyles.ColourChoices, s.HairColour);
        Form.Swatches("COLOUR", colours,
            index => SetHairColour(index == 0 ? "" : Hairstyles.Colours[index - 1].ToString()),
            0, colours.Length, picked);
        Form.Read("CHOSEN", s.HairColour.Length == 0
            ? "AS PAINTED"
            : s.HairColour.Replace("Hair", "", StringComparison.Ordinal).ToUpperInvariant(), "", true);
    }

    /// <summary>
    /// A choice equal to the current one, ignoring case, is a no-op and raises no PersonChanged.
    /// </summary>
    private void SetHairStyle(string id)
    {
        if (string.Equals(_stats.HairStyle, id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _stats.HairStyle = id;
        MarkDirty();
        PersonChanged?.Invoke();
    }

    private void SetHairColour(string material)
    {
        if (string.Equals(_stats.HairColour, material, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _stats.HairColour = material;
        MarkDirty();
        PersonChanged?.Invoke();
    }

    /// <summary>
    /// The range dials show only when shooting matters. The aggro label warns when a shooter would
    /// spot targets from nearer than it can shoot.
    /// </summary>
    private void DrawEnemyStats()
    {
        MobBlueprint s = _stats;
        Form.Heading("IN A FIGHT");
        ChoiceRow("SHOOTS", RangedIds, RangedLabels, () => s.RangedWeapon, id => s.RangedWeapon = id);
        if (ShootingDialsMatter(s, _items))
        {
            Form.Stepper("SHOOTS FROM", s.RangedRangeMetres.ToString("0"), "METRES",
                () => s.RangedRangeMetres = MathF.Max(4f, s.RangedRangeMetres - 2f),
                () => s.RangedRangeMetres = MathF.Min(60f, s.RangedRangeMetres + 2f), false, true, false);
            Form.Stepper("SHOOTS EVERY", s.RangedInterval.ToString("0.0"), "SECONDS",
                () => s.RangedInterval = MathF.Max(0.4f, s.RangedInterval - 0.2f),
                () => s.RangedInterval = MathF.Min(8f, s.RangedInterval + 0.2f), false, true, false);
        }
        Form.Stepper("HEALTH", s.HealthPoints.ToString("0"), "HP",
            () => s.HealthPoints = MathF.Max(5f, s.HealthPoints - 5f),
            () => s.HealthPoints = MathF.Min(2000f, s.HealthPoints + 5f), false, true, false);
        Form.Stepper("DAMAGE", s.DamagePoints.ToString("0"), "PER HIT",
            () => s.DamagePoints = MathF.Max(0f, s.DamagePoints - 1f),
            () => s.DamagePoints = MathF.Min(200f, s.DamagePoints + 1f), false, true, false);
        Form.Stepper("CHASE", s.ChaseSpeedMetres.ToString("0.0"), "M/S",
            () => s.ChaseSpeedMetres = MathF.Max(0.2f, s.ChaseSpeedMetres - 0.2f),
            () => s.ChaseSpeedMetres = MathF.Min(12f, s.ChaseSpeedMetres + 0.2f), false, true, false);
        Form.Stepper("REACH", s.AttackRangeMetres.ToString("0.00"), "METRES",
            () => s.AttackRangeMetres = MathF.Max(0.5f, s.AttackRangeMetres - 0.25f),
            () => s.AttackRangeMetres = MathF.Min(8f, s.AttackRangeMetres + 0.25f), false, true, false);
        Form.Stepper("ATTACK EVERY", s.AttackInterval.ToString("0.0"), "SECONDS",
            () => s.AttackInterval = MathF.Max(0.3f, s.AttackInterval - 0.1f),
            () => s.AttackInterval = MathF.Min(5f, s.AttackInterval + 0.1f), false, true, false);
        Form.Stepper("AGGRO", s.AggroRangeMetres.ToString("0"),
            s.RangedWeapon.Length > 0 && s.AggroRangeMetres < s.RangedRangeMetres ? "= SHOT RANGE" : "METRES",
            () => s.AggroRangeMetres = MathF.Max(2f, s.AggroRangeMetres - 2f),
            () => s.AggroRangeMetres = MathF.Min(60f, s.AggroRangeMetres + 2f), false, true, false);
        Form.Stepper("XP REWARD", s.ExperienceReward.ToString(), "POINTS",
            () => s.ExperienceReward = Math.Max(0, s.ExperienceReward - 5),
            () => s.ExperienceReward = Math.Min(500, s.ExperienceReward + 5), false, true, false);
        Form.Press("DROPS", s.Loot.Count == 0 ? "THE USUAL ROLL" : $"{s.Loot.Count} LISTED",
            () => _lootPanel.Open(s.Loot, _design!.Name + " drops"), true);
    }

    /// <summary>
    /// An empty name reads as random each spawn. Focusing this field takes the keyboard away from
    /// the design name.
    /// </summary>
    private void NameRow()
    {
        string called = _stats.PersonName;
        Form.Field("CALLED", called.ToUpperInvariant(), called.Length > 0 ? "22 MAX" : "RANDOM EACH SPAWN",
            _namingPerson, () =>
            {
                _namingPerson = true;
                _renaming = false;
            }, 170f, false);
    }

    // ---------------------------------------------------------------------
    // Dropdowns
    // ---------------------------------------------------------------------

    private List<ItemDefinition> OptionsFor(EquipSlot slot)
    {
        // Armour dropdowns list armour for that slot only; the main hand lists every weapon. Both
        // are sorted by name ignoring case.
        if (slot != EquipSlot.MainHand)
        {
            return _items.All
                .Where(i => i.Category == ItemCategory.Armour && i.Slot == slot)
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        return _items.All
            .Where(i => i.Category == ItemCategory.Weapon)
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Finds the first worn armour id whose item sits in that slot; ids of items that no longer
    /// exist are passed over. Empty means nothing.
    /// </summary>
    private string WornIn(EquipSlot slot)
    {
        if (slot == EquipSlot.MainHand)
        {
            return _stats.WeaponItemId;
        }
        return _stats.ArmourItemIds.FirstOrDefault(id => _items.Find(id) is { } item && item.Slot == slot) ?? "";
    }

    /// <summary>
    /// Armour already in that slot is removed first, so a slot holds at most one item; an empty id
    /// just clears it.
    /// </summary>
    private void Wear(EquipSlot slot, string id)
    {
        if (slot == EquipSlot.MainHand)
        {
            _stats.WeaponItemId = id;
            return;
        }
        _stats.ArmourItemIds.RemoveAll(worn => _items.Find(worn) is { } item && item.Slot == slot);
        if (id.Length > 0)
        {
            _stats.ArmourItemIds.Add(id);
        }
        PersonChanged?.Invoke();
    }

    /// <summary>
    /// The click handler reads top when clicked, and by then top holds Form.LastY set below, so the
    /// list hangs under this row.
    /// </summary>
    private void SlotRow(string label, EquipSlot slot)
    {
        string worn = WornIn(slot);
        string shown = _items.Find(worn)?.Name.ToUpperInvariant() ?? "NOTHING";
        float top = 0f;
        Form.Press(label, shown, () =>
        {
            _dropdownSlot = slot;
            _dropdownList = null;
            HangList(top);
        }, true);
        top = Form.LastY;
    }

    /// <summary>
    /// Every newly opened list starts scrolled to the top.
    /// </summary>
    private void HangList(float rowY)
    {
        _dropdownX = _formX + 150f;
        _dropdownY = rowY + 28f;
        _dropdownW = 236f;
        _dropdownScroll = 0;
    }

    /// <summary>
    /// A screen-wide hit area is laid under the list, so a click anywhere else closes it. Row 0 is
    /// NOTHING, and 3 to 12 rows show. For example, height 900 with the list at 800 fits 3 rows;
    /// ten entries then need 92 pixels, and the top stays at 800.
    /// </summary>
    private void DrawDropdown(int width, int height, EquipSlot slot)
    {
        _w.Hot(0f, 0f, width, height, CloseDropdowns);
        List<ItemDefinition> options = OptionsFor(slot);
        int visible = Math.Max(3, (int)Math.Min(12f, (height - _dropdownY - 16f) / 28f));
        int total = options.Count + 1;
        _dropdownScroll = Math.Clamp(_dropdownScroll, 0, Math.Max(0, total - visible));
        float listHeight = Math.Min(total, visible) * 28f + 8f;
        float top = Math.Min(_dropdownY, height - listHeight - 8f);
        _w.Frame(_dropdownX, top, _dropdownW, listHeight, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        bool scrolls = total > visible;
        float rowWidth = _dropdownW - 4f - (scrolls ? 10f : 0f);
        string worn = WornIn(slot);
        float y = top + 4f;
        for (int i = _dropdownScroll; i < Math.Min(total, _dropdownScroll + visible); i++)
        {
            string id = i == 0 ? "" : options[i - 1].Id;
            string name = i == 0 ? "NOTHING" : options[i - 1].Name.ToUpperInvariant();
            _w.Row(_dropdownX + 2f, y, rowWidth, i == 0 ? "" : name, "", id == worn, null, true);
            if (i == 0)
            {
                _w.Label(_dropdownX + 14f, y + 8f, 1, name, Widgets.Dim);
            }
            _w.Hot(_dropdownX + 2f, y, _dropdownW - 4f, 28f, () =>
            {
                Wear(slot, id);
                CloseDropdowns();
            });
            y += 28f;
        }
        _w.ScrollTrack(_dropdownX + _dropdownW - 8f, top + 4f, Math.Min(total, visible) * 28f, visible, total, _dropdownScroll);
    }

    /// <summary>
    /// A non-empty current id missing from the list reads MISSING with the id. An empty one falls
    /// back to the first label.
    /// </summary>
    private void ChoiceRow(string label, string[] ids, string[] labels, Func<string> current, Action<string> pick)
    {
        string now = current();
        int at = Array.FindIndex(ids, id => string.Equals(id, now, StringComparison.OrdinalIgnoreCase));
        string shown = at < 0 && now.Length > 0 ? "MISSING: " + now.ToUpperInvariant() : labels[Math.Max(0, at)];
        float top = 0f;
        Form.Press(label, shown, () =>
        {
            _dropdownSlot = null;
            _dropdownList = new ChoiceList { Ids = ids, Labels = labels, Current = current, Pick = pick };
            HangList(top);
        }, true);
        top = Form.LastY;
    }

    /// <summary>
    /// Laid out like DrawDropdown; an empty id is the none row, drawn dimmed, and the current
    /// choice is read fresh every frame.
    /// </summary>
    private void DrawChoices(int width, int height, ChoiceList list)
    {
        _w.Hot(0f, 0f, width, height, CloseDropdowns);
        int total = list.Ids.Length;
        int visible = Math.Max(3, (int)Math.Min(12f, (height - _dropdownY - 16f) / 28f));
        _dropdownScroll = Math.Clamp(_dropdownScroll, 0, Math.Max(0, total - visible));
        float listHeight = Math.Min(total, visible) * 28f + 8f;
        float top = Math.Min(_dropdownY, height - listHeight - 8f);
        _w.Frame(_dropdownX, top, _dropdownW, listHeight, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        bool scrolls = total > visible;
        float rowWidth = _dropdownW - 4f - (scrolls ? 10f : 0f);
        string now = list.Current();
        float y = top + 4f;
        for (int i = _dropdownScroll; i < Math.Min(total, _dropdownScroll + visible); i++)
        {
            bool none = list.Ids[i].Length == 0;
            _w.Row(_dropdownX + 2f, y, rowWidth, none ? "" : list.Labels[i], "",
                string.Equals(list.Ids[i], now, StringComparison.OrdinalIgnoreCase), null, true);
            if (none)
            {
                _w.Label(_dropdownX + 14f, y + 8f, 1, list.Labels[i], Widgets.Dim);
            }
            string picked = list.Ids[i];
            _w.Hot(_dropdownX + 2f, y, _dropdownW - 4f, 28f, () =>
            {
                list.Pick(picked);
                CloseDropdowns();
            });
            y += 28f;
        }
        _w.ScrollTrack(_dropdownX + _dropdownW - 8f, top + 4f, Math.Min(total, visible) * 28f, visible, total, _dropdownScroll);
    }

    // ---------------------------------------------------------------------
    // Tables
    // ---------------------------------------------------------------------

    private static readonly MobMaterial[] MobPalette =
    [
        MobMaterial.Fur, MobMaterial.FurDark, MobMaterial.Hide, MobMaterial.Bone,
        MobMaterial.Chitin, MobMaterial.SlimeBody, MobMaterial.Eye, MobMaterial.Claw,
        MobMaterial.Cloth, MobMaterial.Iron, MobMaterial.Frost, MobMaterial.Slate,
        MobMaterial.Denim, MobMaterial.Periwinkle, MobMaterial.Lamp, MobMaterial.Brass,
        MobMaterial.GridPanel, MobMaterial.GridLine, MobMaterial.GridLineHot,
        MobMaterial.GridLineDim,
    ];

    /// <summary>
    /// Indexed in step with MobPalette; DrawMaterialRows reads both by the same index.
    /// </summary>
    private static readonly string[] MobPaletteNames =
    [
        "FUR", "DK FUR", "HIDE", "BONE", "CHITIN", "SLIME", "EYE", "CLAW", "CLOTH",
        "IRON", "FROST", "SLATE", "DENIM", "LILAC", "LAMP", "BRASS", "GRID", "NEON",
        "HOT NEON", "DIM NEON",
    ];

    /// <summary>What a world boss is made of.</summary>
    private static readonly MobMaterial[] BossPalette =
    [
        MobMaterial.HairBlack, MobMaterial.EyeDark, MobMaterial.FurDark, MobMaterial.Iron,
        MobMaterial.Chitin, MobMaterial.Bone, MobMaterial.Crystal, MobMaterial.Emberglow,
        MobMaterial.Eye, MobMaterial.Claw,
    ];

    /// <summary>
    /// Indexed in step with BossPalette.
    /// </summary>
    private static readonly string[] BossPaletteNames =
        ["VOID", "DARK", "DK FUR", "IRON", "CHITIN", "GLOW WHITE", "GLOW VIOLET", "GLOW EMBER", "EYE", "CLAW"];

    /// <summary>A person's cells, and nothing else.</summary>
    private static readonly MobMaterial[] NpcPalette =
    [
        MobMaterial.SkinLight, MobMaterial.SkinMid, MobMaterial.SkinDeep, MobMaterial.SkinShade,
        MobMaterial.HairBlack, MobMaterial.HairBrown, MobMaterial.HairGinger, MobMaterial.HairGrey,
        MobMaterial.EyeDark, MobMaterial.Cloth, MobMaterial.Iron, MobMaterial.FurDark, MobMaterial.Bone,
    ];

    /// <summary>
    /// Indexed in step with NpcPalette; ColourName relies on that.
    /// </summary>
    private static readonly string[] NpcPaletteNames =
    [
        "SKIN LGT", "SKIN MID", "SKIN DEEP", "SHADE",
        "HAIR BLK", "HAIR BRN", "GINGER", "GREY", "EYES", "CLOTH", "IRON", "DK FUR", "WHITE",
    ];

    /// <summary>Each face of a cube: its outward normal and its four corners, as bit
    /// indices (x = 1, y = 2, s = 4).</summary>
    private static readonly (Vector3 Normal, int A, int B, int C, int D)[] BoxFaces =
    [
        (new Vector3(1f, 0f, 0f), 1, 3, 7, 5),
        (new Vector3(-1f, 0f, 0f), 0, 4, 6, 2),
        (new Vector3(0f, 1f, 0f), 2, 3, 7, 6),
        (new Vector3(0f, -1f, 0f), 0, 1, 5, 4),
        (new Vector3(0f, 0f, 1f), 4, 5, 7, 6),
        (new Vector3(0f, 0f, -1f), 0, 1, 3, 2),
    ];

    /// <summary>
    /// Faint green for open plane squares; the ground is an opaque darker green.
    /// </summary>
    private static readonly Vector4 GridOpen = new(0.55f, 0.78f, 0.58f, 0.25f);
    private static readonly Vector4 GroundPlate = new(0.13f, 0.24f, 0.13f, 1f);
    /// <summary>
    /// Returned for attacks with no stored tuning and never edited, since EditTuning stores a new
    /// entry instead.
    /// </summary>
    private static readonly AbilityTuning DefaultTuning = new();

    /// <summary>
    /// Ids and labels in step; the empty id means melee only.
    /// </summary>
    private static readonly string[] RangedIds = ["", "bow", "musket", "spear"];
    private static readonly string[] RangedLabels = ["NOTHING - MELEE ONLY", "BOW", "MUSKET", "THROWN SPEARS"];

    /// <summary>An open dropdown, holding what it draws.</summary>
    private sealed class ChoiceList
    {
        /// <summary>
        /// Parallel to Labels; an empty id is the none row.
        /// </summary>
        public required string[] Ids;
        public required string[] Labels;
        /// <summary>Read every frame, so the list shows a choice made while it is open.</summary>
        public required Func<string> Current;
        public required Action<string> Pick;
    }

    /// <summary>
    /// Corner indexes _corners; X and Y are the cell a Cell or Plane action works on.
    /// </summary>
    private readonly record struct Facet(float Depth, int Corner, Vector4 Fill, bool Outline, FacetAction Action, int X, int Y);

    /// <summary>
    /// Cells records the blueprint's cell count when cut, so DrawPortrait can tell a stale
    /// thumbnail.
    /// </summary>
    private sealed class Portrait(int cells, int columns, int rows, (int, int, Vector4)[] squares)
    {
        public int Cells { get; } = cells;
        public int Columns { get; } = columns;
        public int Rows { get; } = rows;
        public (int, int, Vector4)[] Squares { get; } = squares;
    }

    /// <summary>
    /// Face indexes BoxFaces; Active marks a face on the current slice.
    /// </summary>
    private readonly record struct Panel(int X, int Y, int S, byte Face, Vector4 Fill, bool Active);

    /// <summary>The view's rotation worked out once, for turning many points.</summary>
    private readonly struct EyeTurn
    {
        private readonly float _cy;
        private readonly float _sy;
        private readonly float _cp;
        private readonly float _sp;
        private readonly float _scale;
        private readonly Vector3 _centre;
        private readonly Vector2 _origin;

        /// <summary>
        /// Sine and cosine are taken once per build rather than once per corner.
        /// </summary>
        public EyeTurn(float yaw, float pitch, Vector3 centre, Vector2 origin, float scale)
        {
            _cy = MathF.Cos(yaw);
            _sy = MathF.Sin(yaw);
            _cp = MathF.Cos(pitch);
            _sp = MathF.Sin(pitch);
            _centre = centre;
            _origin = origin;
            _scale = scale;
        }

        /// <summary>
        /// Does the same as ToView with RotateDir, using the stored angles and centre.
        /// </summary>
        public Vector3 Eye(float x, float y, float z)
        {
            float dx = x - _centre.X;
            float dy = y - _centre.Y;
            float dz = z - _centre.Z;
            float rx = dx * _cy + dz * _sy;
            float rz = -dx * _sy + dz * _cy;
            return new Vector3(rx, dy * _cp - rz * _sp, dy * _sp + rz * _cp);
        }

        /// <summary>
        /// Does the same as Project, with the stored origin and scale.
        /// </summary>
        public Vector2 Screen(Vector3 eye) =>
            new(_origin.X + eye.X * _scale, _origin.Y - eye.Y * _scale);
    }

    /// <summary>
    /// None is decoration only; Cell is a block face on the current slice; Plane is an open
    /// workable square.
    /// </summary>
    private enum FacetAction : byte
    {
        None,
        Cell,
        Plane,
    }

    private enum Tool
    {
        Paint,
        Erase,
        Foot,
        Hand,
        LegJoint,
        ArmJoint,
        WeakPoint,
    }
}
