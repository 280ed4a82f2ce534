/*
 * Edits one block-built piece at a time, switching between a library page (when `_design` is null)
 * and an editor with a tool rail, an orbiting canvas and a property form. Pointer handlers hand
 * clicks to the widgets or to the canvas, whose callbacks send a cell to `Apply`, `EraseCell` or
 * `SelectCell` according to the current tool. Each stroke first pushes a snapshot onto `_history`
 * so Ctrl+Z can restore it, and a stroke that changes nothing drops that snapshot. An optional
 * second state lives apart in `_otherState` with its own history; `ToggleLid` swaps it in, and
 * `SaveCurrent` writes both states into one blueprint. The fingerprint taken on open and on save
 * is compared with the live one to report unsaved work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// THE FORGE AGAIN, BUILDING ONE PIECE - A CHAIR, A GATE, A BED, A CHEST.
///
/// Layout: library left, a canvas between the tool rail and the form, the
/// hold-to-start-over beside SAVE. Tools PAINT blocks onto an assembly grid.
/// </summary>
public sealed partial class AssetForgeScreen : IForgeTab
{
    private readonly Widgets _w;
    /// <summary>
    /// The game's own pieces. `TheGames` tests membership against it, and off the bench `Library`
    /// writes to it.
    /// </summary>
    private readonly AssetDatabase _database;
    private readonly AssetDatabase _mine;           // one PLAYER's pieces
    // The second state of the piece, if any. Held OUTSIDE the design so it is
    // never painted on by accident - the lid toggle swaps it in to edit it.
    private AssetDesign _otherState;
    /// <summary>
    /// -1 while no pair is open; otherwise an index into `AssetBlueprint.SecondStates`, used for
    /// the pair's label and to write its cells on save.
    /// </summary>
    private int _otherKind = -1;
    /// <summary>
    /// True while the second state is swapped into `_design`, so `_otherState` then holds the whole
    /// piece. `PairFingerprint` and `SaveCurrent` undo this swap when they read the pair.
    /// </summary>
    private bool _showingOpen;
    /// <summary>
    /// `BeginStroke` trims the oldest snapshot once the list passes this depth, so a 33rd stroke
    /// drops the first one.
    /// </summary>
    private const int UndoDepth = 32;
    /// <summary>
    /// Undo snapshots of the design on show, with the newest at index 0.
    /// </summary>
    private readonly List<AssetBlueprint> _history = new();
    /// <summary>
    /// Undo snapshots of the state not on show. `ToggleLid` exchanges its contents with `_history`.
    /// </summary>
    private readonly List<AssetBlueprint> _otherHistory = new();
    /// <summary>
    /// Left edge of the form, refreshed by `DrawForm` every frame. `OnScroll` compares the mouse
    /// against it to decide that the wheel scrolls the form; the starting value serves until the
    /// first draw.
    /// </summary>
    private float _formX = 1336f;
    private int _formScroll;
    /// <summary>
    /// Row count of the form from the last frame. `DrawForm` clamps `_formScroll` with it before
    /// the form is rebuilt and recounted.
    /// </summary>
    private int _formRows;
    private readonly TimedNotice _notice = new();
    private AssetDesign _design;                    // null -> the human is on the LIBRARY page
    private string _name = "";
    /// <summary>
    /// Starts at 35, the same floor `SaveCurrent` holds the saved price to.
    /// </summary>
    private int _price = 35;
    /// <summary>
    /// The value given to `GearTier.Teaching`; `CycleTeaches` sets it back to an empty string after
    /// the weapons step.
    /// </summary>
    private string _teaches = "";
    private string _editingId;                      // the piece being redesigned, or null for new
    private Tool _tool = Tool.Paint;
    private (int x, int y, int z)? _selectA, _selectB;   // THE SELECT CORNERS - two clicks, waiting for a third
    private BlockType _block = BlockType.Plank;
    /// <summary>
    /// The wheel and the form steppers keep width, height and depth within 1..32 and the radius
    /// within 1..16.
    /// </summary>
    private int _shapeW = 3, _shapeH = 3, _shapeD = 3, _shapeR = 2;
    /// <summary>
    /// While true, keys and typed characters edit `_name` instead of acting as commands; `IsTyping`
    /// reports it.
    /// </summary>
    private bool _renaming;
    // The fingerprint of the saved state.
    private string _savedPrint = "";
    private int _listScroll;
    private string _listFilter = "ALL";             // CATEGORY FILTER for the library list
    // One cached form per screen rather than a fresh one every frame.
    private PropertyForm _formCache;
    private PropertyForm Form =>
        _formCache ??= new PropertyForm(_w, _w.Hot);
    // YOUR OWN SHELF - the run-time instance of the same class the game's own
    // blueprints are loaded through. BenchSession.Active redirects Library to
    // it, so SAVE / CLONE / DELETE all land on YOUR pack and never near the
    // game's.
    private AssetDatabase Library => BenchSession.Active ? _mine : _database;
    // The game's pieces first, yours after. Off-bench only the game's show.
    private IEnumerable<AssetBlueprint> Shelf => BenchSession.Active ? _database.All.Concat(_mine.All) : _database.All;

    // LIVE against the game's own database - a piece is made BY it or it is not.
    private bool TheGames(string id) => _database.Find(id) != null;
    /// <summary>
    /// The two corners normalised so each lower bound is the smaller coordinate. It is null until
    /// both corners are set. For example, corners (5,1,2) and (3,4,2) give (3,1,2)-(5,4,2), a 3 x 4
    /// x 1 box.
    /// </summary>
    private (int x0, int y0, int z0, int x1, int y1, int z1)? Selection
    {
        get
        {
            if (_selectA is not (int ax, int ay, int az) a || _selectB is not (int bx, int by, int bz) b) return null;
            return (Math.Min(ax, bx), Math.Min(ay, by), Math.Min(az, bz),
                    Math.Max(ax, bx), Math.Max(ay, by), Math.Max(az, bz));
        }
    }
    // True when a cell is inside the selected box. Falls back to the single
    // noted cell if exactly one corner is set.
    private bool InSelection(int x, int y, int z) =>
        Selection is (int x0, int y0, int z0, int x1, int y1, int z1)
            ? x >= x0 && x <= x1 && y >= y0 && y <= y1 && z >= z0 && z <= z1
            : _selectA is (int ax, int ay, int az) && ax == x && ay == y && az == z;

    // The first corner ARMS a selection at THAT spot; the second COMPLETES it - a
    // THIRD resets by arming a fresh one there.
    private void SelectCell(int x, int y, int z)
    {
        // A fresh first corner is armed when none is set or when a box is already complete; only a
        // lone pending corner gets completed.
        if (_selectA is null || _selectB is not null)
        {
            _selectA = (x, y, z);
            _selectB = null;
            _notice.Show("CORNER SET - CLICK THE OPPOSITE ONE", 1.8f);
            return;
        }
        _selectB = (x, y, z);
        // Both corners are now set, so `Selection` has a value.
        var (x0, y0, z0, x1, y1, z1) = Selection!.Value;
        // Bounds are inclusive, hence the +1. Two clicks on the same cell report 1 X 1 X 1.
        _notice.Show($"{x1 - x0 + 1} X {y1 - y0 + 1} X {z1 - z0 + 1} SELECTED", 1.8f);
    }

    // Nudges the selection WHOLE one cell.
    private void MoveSelection(int dx, int dy, int dz)
    {
        // Only a complete two-corner box can be moved.
        if (_design is null || Selection is not (int x0, int y0, int z0, int x1, int y1, int z1)) return;
        // The snapshot comes before the move so that Ctrl+Z restores the blocks to their old
        // place.
        BeginStroke();
        // A refused move has nothing to take back: the one stroke BeginStroke
        // saved goes in the bin.
        if (!_design.MoveRegion(x0, y0, z0, x1, y1, z1, dx, dy, dz))
        {
            _history.RemoveAt(0);
            _notice.Show("NOTHING TO MOVE, OR IT WOULD LEAVE THE CANVAS", 1.8f);
            return;
        }
        // Both corners shift by the same offset so the box keeps framing the blocks it moved.
        _selectA = (_selectA!.Value.x + dx, _selectA.Value.y + dy, _selectA.Value.z + dz);
        _selectB = (_selectB!.Value.x + dx, _selectB.Value.y + dy, _selectB.Value.z + dz);
    }
    /// <summary>
    /// Press-and-hold control behind DELETE and START OVER. It is ticked in `Update`, pressed in
    /// `OnPointerDown`, released in `OnPointerUp` and started each frame in `Draw`.
    /// </summary>
    private readonly HoldToConfirm _hold = new();

    public bool IsTyping => _renaming;

    private bool EditingPair => _otherState != null;

    /// <summary>
    /// Reads "OPEN" until a kind is chosen, and otherwise the upper-cased fourth item of that
    /// `SecondStates` entry.
    /// </summary>
    private string OtherLabel =>
        _otherKind < 0 ? "OPEN" : AssetBlueprint.SecondStates[_otherKind].Item4.ToUpperInvariant();

    // You look at whichever of the pair the LID says - not both at once - and every
    // tool paints it. Each side keeps its own undo history.
    private void ToggleLid()
    {
        // With no pair open there is nothing to swap.
        if (_design is null || _otherState is null) return;
        (_design, _otherState) = (_otherState, _design);
        // The lists are readonly fields, so their contents are exchanged through a copy rather
        // than by swapping references.
        List<AssetBlueprint> mine = _history.ToList();
        _history.Clear();
        _history.AddRange(_otherHistory);
        _otherHistory.Clear();
        _otherHistory.AddRange(mine);
        _showingOpen = !_showingOpen;
    }

    // Both states of the pair, plus price and teaching.
    private string PairFingerprint()
    {
        // An empty string matches the `_savedPrint` kept on the library page.
        if (_design is null) return "";
        // Undoes the lid swap so the whole piece is always printed first. Without this, toggling
        // the lid alone would read as an unsaved change.
        AssetDesign whole = _showingOpen ? _otherState : _design;
        AssetDesign other = _showingOpen ? _design : _otherState;
        string print = ForgeChrome.Fingerprint(whole.ToBlueprint(_editingId ?? "", _name)) + "|" + _price + "|" + _teaches;
        // The paired state is printed with an empty id and name and appended only when a pair
        // exists.
        return other != null ? print + "|" + ForgeChrome.Fingerprint(other.ToBlueprint("", "")) : print;
    }

    // The orbiting canvas the design is drawn and clicked on.
    private readonly AssetCanvasView _view;

    /// <summary>
    /// `_mine` is built from `Paths.PlayerAssets`; both databases are loaded in `OpenedFromPortal`.
    /// </summary>
    public AssetForgeScreen(Widgets widgets, AssetDatabase database)
    {
        _w = widgets;
        _database = database;
        _mine = new AssetDatabase(Paths.PlayerAssets);
        _view = new AssetCanvasView(widgets);
    }

    /// <summary>
    /// Raised by Escape on the library page. Escape with a piece open and PUT AWAY raise
    /// `BackRequested` instead.
    /// </summary>
    public event Action CloseRequested;

    /// <summary>Fired when a tool stroke changes the design.</summary>
    public event Action Struck;
    public event Action BackRequested;
    /// <summary>
    /// Raised by PLACE, and only after `SaveCurrent` succeeds, with the blueprint it saved.
    /// `GiveRequested` follows TAKE or CRAFT the same way.
    /// </summary>
    public event Action<AssetBlueprint> PlaceRequested;
    public event Action<AssetBlueprint> GiveRequested;

    public void Update(float dt)
    {
        _notice.Tick(dt);
        _hold.Tick(dt, _w.Mouse);
    }

    /// <summary>
    /// False on the library page, even though `_savedPrint` is empty there.
    /// </summary>
    public bool HasUnsavedWork => _design is not null && PairFingerprint() != _savedPrint;

    /// <summary>
    /// True only when `SaveCurrent` actually saved; a refusal has already shown its reason.
    /// </summary>
    public bool TrySaveWork() => SaveCurrent() != null;

    // The shared discard step: back to the library without saving.
    public void DiscardWork() => ReturnToList();

    /// <summary><see cref="IForgeTab.OpenedFromPortal"/>.</summary>
    public void OpenedFromPortal()
    {
        // Reloads both databases and drops any open piece, so the screen starts on the library
        // page.
        _database.Load();
        _mine.Load();
        _design = null;
        _editingId = null;
    }

    /// <summary>Back to the LIBRARY page.</summary>
    public void ReturnToList()
    {
        _design = null;
        _editingId = null;
        _renaming = false;
        _history.Clear();
        _otherState = null;   _otherKind = -1;
        _otherHistory.Clear();
        _showingOpen = false;
        _savedPrint = "";
    }

    // ---- OPENING WORK ---------------------------------------------------------
    internal static string Copied(string name) =>
        name.EndsWith(" Copy", StringComparison.OrdinalIgnoreCase) ? name + " 2" : name + " Copy";

    /// <summary>
    /// A blank design with default name, price and teaching, and no pair. `ResetEditor` then takes
    /// its fingerprint as the saved state.
    /// </summary>
    private void StartNew()
    {
        _design = new AssetDesign();
        _name = "New Asset";
        _price = 35;
        _teaches = "";
        _editingId = null;
        _otherState = null;
        _otherKind = -1;
        ResetEditor();
    }

    // RESTORE THE SAVED STATE - your edits die with it, which is the honest
    // meaning of "back to saved".
    private void StartOver()
    {
        // Looks in `Library`, which is the player's shelf on the bench. A game piece opened there
        // is not found, so this falls through to a blank design.
        if (_editingId is string id && Library.Find(id) is AssetBlueprint saved)
        {
            StartEditing(saved);
            _notice.Show("BACK TO THE SAVED PIECE", 2f);
            return;
        }
        StartNew();
        _notice.Show("STARTED OVER", 2f);
    }

    private void StartEditing(AssetBlueprint print)
    {
        _design = AssetDesign.FromBlueprint(print);
        // An unnamed print shows its id as its name.
        _name = print.Name.Length > 0 ? print.Name : print.Id;
        _price = print.PriceOrFloor();
        _teaches = print.Gives;
        _editingId = print.Id;
        _otherState = null;
        _otherKind = -1;
        // The first `SecondStates` entry whose reader finds cells becomes the pair; any later
        // kinds in the same print are not loaded.
        for (int k = 0; k < AssetBlueprint.SecondStates.Length; k++)
        {
            List<AssetCellData> written = AssetBlueprint.SecondStates[k].Read(print);
            if (written != null)
            {
                // The cells are wrapped in a bare blueprint so they load through the same
                // `FromBlueprint` path as the whole piece.
                _otherState = AssetDesign.FromBlueprint(new AssetBlueprint { Cells = written });
                _otherKind = k;
                break;
            }
        }
        ResetEditor();
    }

    /// <summary>
    /// Must run after `_design`, the pair, name, price and teaching are set, because it
    /// fingerprints them as the saved state.
    /// </summary>
    private void ResetEditor()
    {
        _tool = Tool.Paint;
        _selectA = null;
        _selectB = null;
        _block = BlockType.Plank;
        _renaming = false;
        _history.Clear();
        _otherHistory.Clear();
        // Clears the lid flag so each newly opened piece starts on the whole state.
        _showingOpen = false;   // only relevant while a pair is open
        _savedPrint = PairFingerprint();
        _view.Recentre();
    }

    // ---- SHAPE EDITING ---------------------------------------------------------

    private void BeginStroke()
    {
        if (_design is null) return;
        // The id and name are blank because only the shape is restored from a snapshot.
        _history.Insert(0, _design.ToBlueprint("", ""));
        if (_history.Count > UndoDepth) _history.RemoveAt(_history.Count - 1);
    }

    private void Undo()
    {
        if (_design is null || _history.Count == 0) return;
        // Undo replaces the design object; the selection corners stay where they were.
        _design = AssetDesign.FromBlueprint(_history[0]);
        _history.RemoveAt(0);
        _notice.Show("UNDONE", 1.2f);
    }

    // Saves the piece, returning the saved print - or NULL when refused.
    private AssetBlueprint SaveCurrent()
    {
        if (_design is null) return null;
        // Refusals show the reason from `Valid` and play the not-kept sound.
        if (!_design.Valid(out string why))
        {
            _notice.Show(why, 4f);
            SaveSound.NotKept();
            return null;
        }
        // The paired state must pass the same check, and its reason is prefixed with its label.
        if (_otherState != null && !_otherState.Valid(out string otherWhy))
        {
            _notice.Show(OtherLabel + " STATE: " + otherWhy, 4f);
            SaveSound.NotKept();
            return null;
        }
        // Undoes the lid swap so the whole piece, not the one on show, is saved as the main shape.
        AssetDesign whole = _showingOpen ? _otherState : _design;
        AssetDesign other = _showingOpen ? _design : _otherState;
        // A game's piece saved from the bench becomes a new piece of YOURS.
        bool theGames = BenchSession.Active && _editingId is string editing && TheGames(editing);
        // A new id comes from `Library.FreeId` for a new or cloned piece, or for a game piece
        // saved from the bench; otherwise the piece keeps its own id and is overwritten.
        string id = theGames || _editingId is null ? Library.FreeId(_name) : _editingId;
        AssetBlueprint print = whole.ToBlueprint(id, _name);
        // Holds the saved price to at least 35 whatever the form shows.
        print.Price = Math.Max(35, _price);
        print.Gives = _teaches;
        if (_otherKind >= 0)
            AssetBlueprint.SecondStates[_otherKind].Item3(print, other?.ToBlueprint("", "").Cells);
        Library.Save(print);
        // Later saves overwrite this id. Bench copies of a game piece therefore keep saving to the
        // player's copy.
        _editingId = id;
        // Taken after the save, so the status reads SAVED until the next edit.
        _savedPrint = PairFingerprint();
        SaveSound.Kept();
        return print;
    }

    private void Apply(int x, int y, int z)
    {
        if (_design is null) return;
        // Select only marks corners and leaves no undo step.
        if (_tool == Tool.Select)
        {
            SelectCell(x, y, z);
            return;
        }
        BeginStroke();
        // Any tool not listed, which leaves Dome, stamps a dome.
        bool changed = _tool switch
        {
            Tool.Paint => _design.Paint(x, y, z, _block),
            Tool.Erase => _design.Erase(x, y, z) > 0,
            Tool.Box => _design.StampBox(x, y, z, _shapeW, _shapeH, _shapeD, _block),
            Tool.Cylinder => _design.StampCylinder(x, y, z, _shapeR, _shapeH, _block),
            Tool.Wedge => _design.StampWedge(x, y, z, _shapeW, _shapeH, _shapeD, _block),
            _ => _design.StampDome(x, y, z, _shapeR, _block),
        };
        if (changed)
        {
            Struck?.Invoke();
            return;
        }
        // The stroke changed nothing, so its snapshot is discarded.
        _history.RemoveAt(0);
        // A refused paint, or a refused stamp on a non-empty design, is reported as not touching.
        // A refused stamp on an empty design can only have fallen outside.
        _notice.Show(_tool == Tool.Paint || _design.CellCount > 0 ? "MUST TOUCH THE STRUCTURE" : "OUT OF BOUNDS", 1.5f);
    }

    private void EraseCell(int x, int y, int z)
    {
        // Empty cells are ignored so they leave no undo step.
        if (_design is null || !_design.Filled(x, y, z)) return;
        BeginStroke();
        int removed = _design.Erase(x, y, z);
        // `Erase` counts the clicked block plus any that lost their hold. Removing one block that
        // held up two others returns 3 and reports "2 FLOATING BLOCKS FELL AWAY".
        if (removed > 1) _notice.Show($"{removed - 1} FLOATING BLOCKS FELL AWAY", 1.5f);
    }

    // ---- INPUT ------------------------------------------------------------------

    public void OnPointerDown(Vector2 position)
    {
        // The hold control takes the press first.
        if (_hold.PressAt(position)) return;
        bool handled = _w.Click(position, false);
        // A press on the canvas that no widget took starts an orbit. It is resolved as a click or
        // a turn on release.
        if (_design != null && _view.InViewport(position) && !handled) _view.BeginOrbit(position);
    }

    public void OnPointerMove(Vector2 position)
    {
        _w.SetMouse(position);
        _view.OnPointerMove(position);
    }

    public void OnPointerUp(Vector2 position)
    {
        _hold.Release();
        if (!_view.Orbiting) return;
        // A press that never turned the view was a click.
        if (!_view.EndOrbit()) _w.Click(position, false);
    }

    public void OnPointerRightDown(Vector2 position) => _w.ClickRight(position);

    public void OnScroll(float delta)
    {
        if (_w.Mouse.X >= _formX)
        {
            // A positive delta moves toward the top. The floor is 0 here; `DrawForm` clamps the
            // top end.
            _formScroll = Math.Max(0, _formScroll - MathF.Sign(delta));
            return;
        }
        // With nothing open, the wheel scrolls the library wherever the mouse is left of the form.
        if (_design is null || _w.Mouse.X < Gm.RailX)
        {
            _listScroll = Math.Max(0, _listScroll - MathF.Sign(delta));
            return;
        }
        int step = delta > 0f ? 1 : -1;
        switch (_tool)
        {
            case Tool.Box:
            case Tool.Wedge:
                // For box and wedge, the wheel grows width and depth together. Height changes only
                // through the form.
                _shapeW = Math.Clamp(_shapeW + step, 1, 32);
                _shapeD = Math.Clamp(_shapeD + step, 1, 32);
                break;
            case Tool.Cylinder:
            case Tool.Dome:
                _shapeR = Math.Clamp(_shapeR + step, 1, 16);
                break;
        }
    }

    public void OnKeyDown(Key key, bool ctrl)
    {
        // While renaming, only Backspace, Escape and Enter act; text arrives through
        // `OnCharacter`.
        if (_renaming)
        {
            if (key == Key.Backspace && _name.Length > 0) _name = _name[..^1];
            if (key is Key.Escape or Key.Enter) _renaming = false;
            return;
        }
        if (ctrl && key == Key.Z)
        {
            Undo();
            return;
        }
        if (key == Key.Escape)
        {
            if (_design != null) BackRequested?.Invoke();
            else CloseRequested?.Invoke();
        }
    }

    public void OnCharacter(char c)
    {
        // Matches the "22 MAX" shown on the name field.
        if (!_renaming || _name.Length >= 22) return;
        if (!char.IsControl(c)) _name += c;
    }

    // ---- DRAWING ----------------------------------------------------------------

    public void Draw(int width, int height)
    {
        if (_design != null) BenchSession.Tally(_design.Cells.Values);
        // Readies the hold control before the library and form draw their hold buttons this frame.
        _hold.BeginFrame();
        Gm.Panel(_w, width, height);
        DrawLibrary(width);
        DrawCanvasColumn(width);
        DrawForm(width);
        if (_notice.Showing)
            _w.LabelCentred(width * 0.5f, height - 34, 2, _notice.Text, Widgets.Fade(Widgets.WarnText, _notice.Alpha));
    }

    private void DrawLibrary(int width)
    {
        List<AssetBlueprint> shown = Shelf
            .Where(p => Trainings.MayMakeAssets(AssetCatalogue.CategoryOf(p)))
            .Where(p => AssetCatalogue.Matches(p, _listFilter))
            .ToList();
        // `total` skips the category filter but keeps the training filter, so the header reads,
        // for example, "4 OF 12".
        int total = Shelf.Count(p => Trainings.MayMakeAssets(AssetCatalogue.CategoryOf(p)));
        Gm.Head(_w, Gm.LibraryX, Gm.HeadY, 420f, "LIBRARY", $"{shown.Count} OF {total}", null, null);

        // The category strip.
        _w.Ui.Rect(Gm.LibraryX, Gm.BodyY, 420f, 24f, Widgets.Panel);
        _w.Ui.RectOutline(Gm.LibraryX, Gm.BodyY, 420f, 24f, 1f, Widgets.Border);
        ArrowBox(Gm.LibraryX, Gm.BodyY, "<", () => StepShelf(-1));
        ArrowBox(Gm.LibraryX + 420f - 24f, Gm.BodyY, ">", () => StepShelf(1));
        _w.LabelCentred(Gm.LibraryX + 210f, Gm.BodyY + 5f, 2, _listFilter, Widgets.White);

        _w.Ui.Rect(Gm.LibraryX, Gm.ListY, 420f, Gm.ListHeight, Widgets.PanelLight);
        _w.Ui.RectOutline(Gm.LibraryX, Gm.ListY, 420f, Gm.ListHeight, 1f, Widgets.Border);
        int rows = (int)(Gm.ListHeight / 28f);
        // Keeps the last page full. With 30 pieces and 20 rows, the scroll tops out at 10.
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, shown.Count - rows));
        if (shown.Count == 0)
            _w.Label(Gm.LibraryX + 14f, Gm.ListY + 10f, 1, "NOTHING ON THIS SHELF", Widgets.Dim);

        for (int row = 0; row < rows && row + _listScroll < shown.Count; row++)
        {
            AssetBlueprint print = shown[row + _listScroll];
            float y = Gm.ListY + row * 28f;
            // Case-insensitive, so a differently cased id still highlights the open piece.
            bool current = _editingId is string id && string.Equals(id, print.Id, StringComparison.OrdinalIgnoreCase);
            bool hovered = _w.Hovered(Gm.LibraryX, y, 410f, 28f);
            if (current) _w.Ui.Rect(Gm.LibraryX, y, 410f, 28f, Widgets.AccentSelect);
            else if (hovered) _w.Ui.Rect(Gm.LibraryX, y, 410f, 28f, Widgets.AccentWash);
            _w.Ui.Rect(Gm.LibraryX, y, 3f, 27f, current || hovered ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            _w.Ui.Rect(Gm.LibraryX, y + 28f - 1f, 410f, 1f, Widgets.Fade(Widgets.Border, 0.35f));
            AssetThumbnail.Draw(_w, print, Gm.LibraryX + 9f, y + 3f, 22f, false);
            string label = (print.Name.Length > 0 ? print.Name : print.Id).ToUpperInvariant();
            if (label.Length > 21) label = label.Substring(0, 21);
            // Chests are labelled in the warning colour.
            _w.Label(Gm.LibraryX + 36f, y + 7f, 2, label, print.IsChest ? Widgets.WarnText : Widgets.White);
            _w.LabelRight(Gm.LibraryX + 410f - 8f, y + 10f, 1, AssetCatalogue.CategoryOf(print), Widgets.Dim);
            _w.Hot(Gm.LibraryX, y, 410f, 28f, () => StartEditing(print));
        }
        Gm.Track(_w, Gm.LibraryX + 410f, Gm.ListY, Gm.ListHeight - 2f, rows, shown.Count, _listScroll);

        bool open = _design != null;
        Gm.Button(_w, _w.Hot, Gm.LibraryX, Gm.ActionY, 96f, 24f, "NEW", StartNew, Widgets.Good, true, null);
        // On the bench the list stops after NEW, leaving out CLONE, TAKE and DELETE.
        bool gamemaker = !Items.BenchSession.Active;
        if (!gamemaker) return;
        Gm.Button(_w, _w.Hot, Gm.LibraryX + 104f, Gm.ActionY, 96f, 24f, "CLONE", () =>
        {
            if (_design is null) return;
            // Clearing the id makes the next save take a fresh one, so the original piece stays.
            _editingId = null;
            _name = Copied(_name);
            _notice.Show("COPY - SAVE MAKES IT A SECOND PIECE", 2.5f);
        }, null, open, null);
        Gm.Button(_w, _w.Hot, Gm.LibraryX + 208f, Gm.ActionY, 96f, 24f, "TAKE", () =>
        {
            if (SaveCurrent() is AssetBlueprint saved) GiveRequested?.Invoke(saved);
        }, null, open, null);
        if (open && _editingId != null)
        {
            _hold.Draw(_w, Gm.LibraryX + 312f, Gm.ActionY, 108f, 24f, "delete", "HOLD: DELETE", () =>
            {
                // Runs only off the bench, so `Library` here is the game's database.
                Library.Delete(_editingId);
                ReturnToList();
            }, null);
        }
    }

    private void ArrowBox(float x, float y, string glyph, Action press)
    {
        bool hovered = _w.Hovered(x, y, 24f, 24f);
        _w.Ui.Rect(x, y, 24f, 24f, hovered ? Widgets.AccentWash : Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, 24f, 24f, 1f, hovered ? Widgets.Accent : Widgets.Border);
        _w.LabelCentred(x + 12f, y + 8f, 1, glyph, Widgets.White);
        _w.Hot(x, y, 24f, 24f, press);
    }

    // Steps the category filter, skipping categories you are not trained to make.
    private void StepShelf(int direction)
    {
        string[] categories = AssetCatalogue.Categories;
        // An unknown filter yields -1, which becomes 0 before stepping.
        int at = Math.Max(0, Array.IndexOf(categories, _listFilter));
        // At most one full lap. If no category is allowed and "ALL" is absent, the lap ends back
        // on the starting one.
        for (int tries = 0; tries < categories.Length; tries++)
        {
            // The double modulo keeps the index non-negative: from 0 stepping -1 over five
            // categories gives ((-1 % 5) + 5) % 5 = 4.
            at = ((at + direction) % categories.Length + categories.Length) % categories.Length;
            if (categories[at] == "ALL" || Trainings.MayMakeAssets(categories[at])) break;
        }
        _listFilter = categories[at];
        _listScroll = 0;
    }

    private void DrawCanvasColumn(int width)
    {
        Gm.CanvasFrame(_w, width, "CLICK A FACE TO BUILD ON IT - RIGHT-CLICK REMOVES - DRAG TO TURN");
        float canvasWidth = Gm.CanvasWidth(width);
        (float, float, float, float) viewport = (Gm.CanvasX + 4f, Gm.BodyY + 4f, canvasWidth - 8f, Gm.BodyHeight - 8f);

        (Tool tool, string label, Widgets.TipText tip)[] tools =
        {
            (Tool.Paint, "BLOCK", new Widgets.TipText("BLOCK", "CLICK A FACE TO LAY ONE BLOCK ON IT.", "", "", 1)),
            (Tool.Erase, "ERASE", new Widgets.TipText("ERASE", "CLICK A BLOCK TO TAKE IT AWAY.", "", "", 1)),
            (Tool.Box, "BOX", new Widgets.TipText("BOX", "STAMP A BOX WHERE YOU CLICK. SET ITS SIZE IN THE FORM.", "", "", 1)),
            (Tool.Cylinder, "CYL", new Widgets.TipText("CYLINDER", "STAMP A CYLINDER WHERE YOU CLICK. SET ITS RADIUS AND HEIGHT IN THE FORM.", "", "", 1)),
            (Tool.Wedge, "WEDGE", new Widgets.TipText("WEDGE", "STAMP A SLOPE WHERE YOU CLICK. SET ITS SIZE IN THE FORM.", "", "", 1)),
            (Tool.Dome, "DOME", new Widgets.TipText("DOME", "STAMP A DOME WHERE YOU CLICK. SET ITS RADIUS IN THE FORM.", "", "", 1)),
            (Tool.Select, "SELECT", new Widgets.TipText("SELECT", "CLICK TWO CORNERS TO SELECT A BOX OF BLOCKS - THEN MOVE IT WITH THE FORM.", "", "", 1)),
        };
        for (int i = 0; i < tools.Length; i++)
        {
            Tool tool = tools[i].tool;
            float x = Gm.RailX + 8f;
            // Rail buttons are 40 px tall and spaced 46 px apart, in the order of the `tools`
            // array.
            float y = Gm.BodyY + 8f + i * 46f;
            _w.Tip(x, y, 40f, 40f, tools[i].tip, false);
            bool active = _tool == tool;
            bool hovered = _w.Hovered(x, y, 40f, 40f);
            _w.Ui.Rect(x, y, 40f, 40f, active ? Widgets.AccentSelect : hovered ? Widgets.AccentWash : Widgets.PanelLight);
            _w.Ui.RectOutline(x, y, 40f, 40f, 1f, active || hovered ? Widgets.Accent : Widgets.Border);
            _w.LabelCentred(x + 20f, y + 17f, 1, tools[i].label, active || hovered ? Widgets.White : Widgets.Dim);
            // Captures the loop's local `tool`, so each button sets its own tool.
            _w.Hot(x, y, 40f, 40f, () => _tool = tool);
        }

        if (_design is null)
        {
            _w.LabelCentred(Gm.CanvasX + canvasWidth * 0.5f, Gm.BodyY + Gm.BodyHeight * 0.5f, 2,
                "NOTHING ON THE BENCH - PICK A PIECE, OR PRESS NEW", Widgets.Fade(Widgets.Dim, 0.6f));
            return;
        }

        // The six-coordinate callback gets two cells: select and erase act on the first, and every
        // other tool is applied at the second.
        _view.Draw(_design, viewport, AssetCanvasView.WholePlate(_design), InSelection, Apply,
            (ox, oy, oz, fx, fy, fz) =>
            {
                if (_tool == Tool.Select)
                {
                    SelectCell(ox, oy, oz);
                    return;
                }
                if (_tool == Tool.Erase)
                {
                    EraseCell(ox, oy, oz);
                    return;
                }
                Apply(fx, fy, fz);
            },
            EraseCell);

        float chipX = Gm.CanvasX + 12f;
        float chipY = Gm.BodyY + Gm.BodyHeight - 32f;
        chipX += Gm.Chip(_w, chipX, chipY, $"{_design.CellCount} BLOCKS", false);
        chipX += Gm.Chip(_w, chipX, chipY, _block.ToString().ToUpperInvariant(), false);
        if (Selection is (int x0, int y0, int z0, int x1, int y1, int z1))
            chipX += Gm.Chip(_w, chipX, chipY, $"{x1 - x0 + 1} X {y1 - y0 + 1} X {z1 - z0 + 1} SELECTED", false);
        if (EditingPair)
            Gm.Chip(_w, chipX, chipY, "SHOWING " + (_showingOpen ? OtherLabel : "WHOLE"), true);

        float buttonX = Gm.RailX;
        Gm.Button(_w, _w.Hot, buttonX, Gm.ActionY, 120f, 24f, "RESET VIEW", _view.Recentre, null, true, null);
        buttonX += 128f;
        // On the bench the canvas offers CRAFT and PUT AWAY only, with no lid toggle and no PLACE.
        if (BenchSession.Active)
        {
            Gm.Button(_w, _w.Hot, buttonX, Gm.ActionY, 120f, 24f, "CRAFT", () =>
            {
                // A short ledger stops CRAFT before anything is saved.
                if (BenchSession.Ledger.Short)
                {
                    _notice.Show("NOT ENOUGH MATERIAL - THE BILL IS IN THE HEADER", 2.5f);
                    return;
                }
                if (SaveCurrent() is AssetBlueprint saved) GiveRequested?.Invoke(saved);
            }, Widgets.Good, true, null);
            buttonX += 128f;
            Gm.Button(_w, _w.Hot, buttonX, Gm.ActionY, 120f, 24f, "PUT AWAY", () => BackRequested?.Invoke(), null, true, null);
            return;
        }
        if (EditingPair)
        {
            // Labelled with the state on show, and highlighted while the paired one is swapped in.
            Gm.Button(_w, _w.Hot, buttonX, Gm.ActionY, 120f, 24f, _showingOpen ? OtherLabel : "WHOLE", ToggleLid,
                _showingOpen ? Widgets.AccentSelect : (Vector4?)null, true, null);
            buttonX += 128f;
        }
        Gm.Button(_w, _w.Hot, buttonX, Gm.ActionY, 120f, 24f, "PLACE", () =>
        {
            if (SaveCurrent() is AssetBlueprint saved) PlaceRequested?.Invoke(saved);
        }, null, true, null);
        buttonX += 128f;
        Gm.Button(_w, _w.Hot, buttonX, Gm.ActionY, 120f, 24f, "PUT AWAY", () => BackRequested?.Invoke(), null, true, null);
    }

    private void DrawForm(int width)
    {
        float x = Gm.FormX(width);
        _formX = x;
        _w.Ui.Rect(x, Gm.BodyY, 408f, Gm.BodyHeight, Widgets.PanelLight);
        _w.Ui.RectOutline(x, Gm.BodyY, 408f, Gm.BodyHeight, 1f, Widgets.Border);
        int rows = (int)(Gm.BodyHeight / 28f);
        // Clamped with last frame's `_formRows`, because the form is counted only while
        // `BuildForm` runs.
        _formScroll = Math.Clamp(_formScroll, 0, Math.Max(0, _formRows - rows));
        Form.Begin(x, Gm.BodyY, 398f, Gm.BodyY + Gm.BodyHeight, _formScroll);
        BuildForm();
        // The count is stored for next frame's clamp and scroll-track.
        _formRows = Form.Count;
        Gm.Track(_w, x + 398f, Gm.BodyY, Gm.BodyHeight - 2f, rows, Form.Count, _formScroll);

        string status = _design is null ? "NOTHING OPEN" : HasUnsavedWork ? "UNSAVED" : "SAVED";
        Gm.Head(_w, x, Gm.HeadY, 408f, _design is null ? "NO PIECE" : _name.ToUpperInvariant(), status,
            Widgets.Accent, HasUnsavedWork ? Widgets.WarnText : Widgets.Dim);
        if (_design is null) return;

        Gm.Button(_w, _w.Hot, x, Gm.ActionY, 196f, 24f, BenchSession.Active ? "SAVE DESIGN" : "SAVE", () =>
        {
            if (SaveCurrent() != null)
                _notice.Show(BenchSession.Active ? "DESIGN SAVED - IT IS YOURS TO MAKE AGAIN" : "SAVED", 2f);
        }, Widgets.Good, true, null);
        // Holding runs `StartOver`, which reloads the saved piece or starts blank.
        _hold.Draw(_w, x + 204f, Gm.ActionY, 204f, 24f, "startover", "HOLD TO START OVER", StartOver, null);
    }

    // The form beside the canvas: the piece's name, price and teaching, the block in hand, the
    // stamp's size, the selection's nudges and a second state to pair it with.
    private void BuildForm()
    {
        if (_design is null)
        {
            Form.Heading("NOTHING OPEN");
            Form.Note("PICK A PIECE FROM THE LIBRARY, OR PRESS NEW.");
            return;
        }
        Form.Heading("IDENTITY");
        Form.Field("NAME", _name.ToUpperInvariant(), "22 MAX", _renaming, () => _renaming = true);
        // The floor is the same 35 SaveCurrent holds the price to.
        Form.Stepper("PRICE", _price.ToString(), "COINS",
            () => _price = Math.Max(AssetBlueprint.FloorPrice, _price - 5), () => _price += 5);
        Form.Press("TEACHES", TeachesLabel(), CycleTeaches);

        Form.Heading("BLOCK");
        // One opaque colour for each palette entry, in palette order, so a chip's index maps back
        // to its block.
        var colours = AssetDesign.Palette.Select(b => new Vector4(Blocks.Palette[(byte)b], 1f)).ToList();
        // -1 when the block in hand is not in the palette, so no chip is marked.
        int chosen = Array.IndexOf(AssetDesign.Palette, _block);
        Form.Swatch("IN HAND", new Vector4(Blocks.Palette[(byte)_block], 1f), _block.ToString().ToUpperInvariant());
        // The palette runs over two rows of twelve chips.
        Form.Swatches("", colours, i => _block = AssetDesign.Palette[i], 0, 12, chosen);
        Form.Swatches("", colours, i => _block = AssetDesign.Palette[i], 12, 12, chosen);

        switch (_tool)
        {
            case Tool.Box:
            case Tool.Wedge:
                Form.Heading(_tool == Tool.Box ? "BOX" : "WEDGE");
                Form.Stepper("WIDTH", _shapeW.ToString(), "CELLS", () => _shapeW = Math.Max(1, _shapeW - 1), () => _shapeW = Math.Min(32, _shapeW + 1));
                Form.Stepper("HEIGHT", _shapeH.ToString(), "CELLS", () => _shapeH = Math.Max(1, _shapeH - 1), () => _shapeH = Math.Min(32, _shapeH + 1));
                Form.Stepper("DEPTH", _shapeD.ToString(), "CELLS", () => _shapeD = Math.Max(1, _shapeD - 1), () => _shapeD = Math.Min(32, _shapeD + 1));
                break;
            case Tool.Cylinder:
                Form.Heading("CYLINDER");
                Form.Stepper("RADIUS", _shapeR.ToString(), "CELLS", () => _shapeR = Math.Max(1, _shapeR - 1), () => _shapeR = Math.Min(16, _shapeR + 1));
                Form.Stepper("HEIGHT", _shapeH.ToString(), "CELLS", () => _shapeH = Math.Max(1, _shapeH - 1), () => _shapeH = Math.Min(32, _shapeH + 1));
                break;
            case Tool.Dome:
                Form.Heading("DOME");
                Form.Stepper("RADIUS", _shapeR.ToString(), "CELLS", () => _shapeR = Math.Max(1, _shapeR - 1), () => _shapeR = Math.Min(16, _shapeR + 1));
                break;
            case Tool.Select:
                Form.Heading("SELECTION");
                if (Selection is null)
                {
                    Form.Note("CLICK TWO CORNERS ON THE CANVAS.");
                    break;
                }
                // An empty value makes each stepper a plain nudge of the whole box.
                Form.Stepper("MOVE X", "", "", () => MoveSelection(-1, 0, 0), () => MoveSelection(1, 0, 0));
                Form.Stepper("MOVE Y", "", "", () => MoveSelection(0, -1, 0), () => MoveSelection(0, 1, 0));
                Form.Stepper("MOVE Z", "", "", () => MoveSelection(0, 0, -1), () => MoveSelection(0, 0, 1));
                break;
        }

        Form.Heading("SECOND STATE");
        if (EditingPair)
        {
            // While paired, the form only names the pair. Swapping states is done with the lid
            // button on the canvas.
            Form.Read("PAIRED WITH", OtherLabel);
            return;
        }
        // A second state starts as a copy of the piece, to be painted on through the lid.
        for (int k = 0; k < AssetBlueprint.SecondStates.Length; k++)
        {
            // Copied into a local so each button's lambda keeps its own kind.
            int kind = k;
            string state = AssetBlueprint.SecondStates[k].State.ToUpperInvariant();
            Form.Press(state, "ADD " + state, () =>
            {
                // A round trip through a blueprint gives the second state its own copy of the
                // cells, separate from `_design`.
                _otherState = AssetDesign.FromBlueprint(_design.ToBlueprint("", ""));
                _otherKind = kind;
            });
        }
    }

    private string TeachesLabel() => GearTier.Teaching(_teaches) switch
    {
        null => "NOTHING",
        GearUse.Wear => "ARMOUR - WHERE IT STANDS",
        _ => "WEAPONS - WHERE IT STANDS",
    };

    // Nothing -> armour -> weapons -> nothing.
    private void CycleTeaches() => _teaches = GearTier.Teaching(_teaches) switch
    {
        null => GearTier.TeachesValue(GearUse.Wear),
        GearUse.Wear => GearTier.TeachesValue(GearUse.Wield),
        _ => "",
    };

    /// <summary>
    /// Listed in the same order as the rail. `Apply` treats any value not matched above it as Dome.
    /// </summary>
    private enum Tool
    {
        Paint,
        Erase,
        Box,
        Cylinder,
        Wedge,
        Dome,
        Select,
    }
}
