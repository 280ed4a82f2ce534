/*
 * Edits the plan name, builds the header line, draws the drafting-table screen and a plan's stat
 * rows and buttons, keeps the undo and redo stacks, and routes pointer input. Every edit uses the
 * same undo pattern: Checkpoint snapshots the design into _pending, the edit runs, and then Keep
 * pushes the snapshot or Drop discards it when nothing changed. A left press inside the viewport
 * becomes a stroke or an orbit. On release, the stroke is committed or the press counts as a
 * click. A right press orbits the view when dragged; a right click removes, unmarks or picks a
 * material, depending on the tool.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class BuildingForgeScreen : IForgeTab {
    /// <summary>
    /// While naming, the key is swallowed and true is returned. Here only Backspace edits the name,
    /// removing one character; Escape and either Enter key end naming.
    /// </summary>
    private bool TypedKey(Key key) {
        if (!IsTyping) return false;
        if (key == Key.Backspace && _editingName.Length > 0) _editingName = _editingName[..^1];
        if (key is Key.Escape or Key.Enter or Key.KeypadEnter) _naming = false;
        return true;
    }

    // The plan's name stands in the header line as a button that starts naming it.
    private void PublishHeaderLine() {
        // A name that is only spaces counts as no name, so "   " shows as "A NEW PLAN".
        string what = _editingName.Trim().Length > 0 ? _editingName.ToUpperInvariant() : "A NEW PLAN";
        // The first matching case wins: naming shows the raw name with an underscore cursor, then
        // unsaved work, then a named or already saved plan, and otherwise an invitation to name
        // it.
        ForgeChrome.BenchLine = _naming ? _editingName.ToUpperInvariant() + "_"
            : HasUnsavedWork ? what + " - UNSAVED CHANGES"
            : _editingName.Trim().Length > 0 || _editingId != null
                ? what
                : what + " - CLICK TO NAME IT";
        // The action is set on every call, so clicking the header starts naming in any of these
        // states.
        ForgeChrome.BenchLineAction = () => _naming = true;
    }

    // Pieces are counted once per design version.
    private int PieceCount(FreeBuilding design) {
        // The cache is keyed by both the design reference and its Version, so a different design
        // or any edit forces a recount. Empty cell sets skip the box computation.
        if (_piecesOf != design || _piecesOfVersion != design.Version) {
            _pieceCount = (design.BlockCount == 0 ? 0 : StructureCells.Boxes(design.BlockCells).Count)
                + (design.QuarterCount == 0 ? 0 : StructureCells.Boxes(design.QuarterCells).Count);
            _piecesOf = design;
            _piecesOfVersion = design.Version;
        }
        return _pieceCount;
    }
    private string SizeOf(SavedPlan plan) {
        // Results are cached by plan Id, including the empty string when the plan fails to open or
        // has no bounds, so a failure is never retried.
        if (_planSizes.TryGetValue(plan.Id, out string? s)) return s;
        string text = "";
        var opened = PlayerPlans.Open(plan, out var _);
        // Height counts from y zero, not from y0. With x0=2, x1=5, y1=3, z0=0 and z1=1, the text
        // is "4 X 4 X 2".
        if (opened != null && opened.Bounds() is var (x0, _, z0, x1, y1, z1)) text = $"{x1 - x0 + 1} X {y1 + 1} X {z1 - z0 + 1}";
        _planSizes[plan.Id] = text;
        return text;
    }
    // Saved plans by their own name and size, then a heading row and one row
    // per copy of a plan the homestead owns.
    private List<(string Left, string Muted, Icon? Icon, System.Action? Go)> TableRows(
            IReadOnlyList<SavedPlan> plans,
            List<(HomesteadPlans.Listing Copy, BuildingBlueprint Blueprint)> copies) {
        // A row whose action is null is a heading; DrawTableEntry draws it dim and makes it
        // unclickable.
        var rows = new List<(string, string, Icon?, System.Action?)>();
        foreach (var saved in plans) {
            // Each row's closure holds its own plan, so clicking opens that plan.
            var captured = saved;
            rows.Add((saved.Name.ToUpperInvariant(), SizeOf(saved), Icon.Furniture,
                () => StartPlan(captured)));
        }
        // The heading appears only when at least one copy exists.
        if (copies.Count > 0) {
            rows.Add(("COPIES OF THE PLANS YOU OWN", "", null, null));
            foreach (var copy in copies) {
                var listing = copy.Copy;
                var blueprint = copy.Blueprint;
                rows.Add(("COPY OF " + listing.Display.ToUpperInvariant(), "", Icon.Piece, () => StartCopy(listing, blueprint)));
            }
        }
        return rows;
    }
    private void DrawTableEntry(int width, int height) {
        float o = GmTools.Shell(_w, width, height);
        var plans = Shelf.All;
        var copies = OwnedCopies().ToList();

        const float formWidth = 420f;
        float column = GmTools.LibX + o;
        GmTools.Heading(_w, column, GmTools.HeadY, formWidth, "YOUR PLANS",
            $"{plans.Count} OF {PlayerPlans.MaxPlans}");
        GmTools.Search(_w, column, GmTools.SearchY, formWidth, $"WHAT YOU HAVE DRAWN",
            copies.Count > 0 ? $"{copies.Count} COPIES TO START FROM" : "");
        GmTools.ListGround(_w, column, GmTools.ListY, formWidth, GmTools.ListH);
        var rows = TableRows(plans, copies);
        // Rows are 28 units tall and the count is truncated, so a list height of 290 gives 10
        // visible rows.
        var visible = (int)(GmTools.ListH / 28f);
        // The clamp keeps the last page full: 12 rows with 10 visible allow a scroll of 0 to 2.
        // With fewer rows than slots, the scroll is pinned to 0.
        _loadScroll = System.Math.Clamp(_loadScroll, 0, System.Math.Max(0, rows.Count - visible));
        for (int i = 0; i < visible && i + _loadScroll < rows.Count; i++) {
            var (left, muted, icon, go) = rows[i + _loadScroll];
            var rowY = GmTools.ListY + i * 28f;
            if (go == null) _w.Label(column + 10f, rowY + 10f, 1, left, Widgets.Dim);
            else {
                GmTools.ListRow(_w, column, rowY, 410f, icon, left, muted);
                _w.Hot(column, rowY, 410f, 28f, go);
            }
        }
        GmTools.Track(_w, column + 410f, GmTools.ListY, GmTools.ListH - 2, visible, rows.Count, _loadScroll);
        if (rows.Count == 0) _w.LabelCentred(column + 210f, GmTools.ListY + 20f, 1, "NO PLANS YET", Widgets.Dim);

        // New plans are refused once the shelf is full.
        GmTools.Foot(_w, column, GmTools.FootY, 148f, "NEW PLAN", StartNewPlan, enabled: !Shelf.Full, tint: Widgets.Good, icon: Icon.Craft);

        GmTools.Hint(_w, GmTools.CanvasX + o, GmTools.HeadY, GmTools.CanvasW,
            "PICK A PLAN TO REDRAW, OR START A NEW ONE - NOTHING YOU DRAW HERE CHANGES THE WORLD'S BUILDINGS");
        GmTools.CanvasFrame(_w, GmTools.ViewX + o, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        _w.LabelCentred(GmTools.ViewX + o + GmTools.ViewW * 0.5f,
            GmTools.ViewY + GmTools.ViewH * 0.5f - 4, 1, "NOTHING ON THE BOARD", Widgets.Fade(Widgets.Dim, 0.55f));
        DrawNotice(GmTools.ViewX + o + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f + 16);

        var formX = GmTools.FormX + o;
        GmTools.Heading(_w, formX, GmTools.HeadY, 408f, "THE DRAFTING TABLE", "");
        _w.Ui.Rect(formX, GmTools.FormY, 408f, GmTools.FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(formX, GmTools.FormY, 408f, GmTools.FormH, 1f, Widgets.Border);
        // Each helper returns the y where the next line starts, and r carries it down the form.
        float r = GmTools.Group(_w, formX, GmTools.FormY, 398f, "WHAT YOU KEEP");
        r = GmTools.ReadOnly(_w, formX, r, 398f, "PLANS", plans.Count.ToString(),
            $"OF {PlayerPlans.MaxPlans}", Shelf.Full ? Widgets.WarnText : Widgets.White);
        r = GmTools.ReadOnly(_w, formX, r, 398f, "COPIES",
            copies.Count.ToString(), "OF PLANS YOU OWN");
        r = GmTools.Group(_w, formX, r, 398f, "WHAT A PLAN IS");
        r += 4;
        r = GmTools.Note(_w, formX, r, 398f, "A PLAN IS A BUILDING YOU HAVE DRAWN.");
        r = GmTools.Note(_w, formX, r, 398f, "PLACE IT ON YOUR OWN LAND AS OFTEN AS YOU LIKE.");
        r = GmTools.Note(_w, formX, r, 398f, "IT CARRIES NO FURNITURE, VILLAGER OR SIGN.");
        r = GmTools.Note(_w, formX, r, 398f, "REDRAWING ONE MAKES A NEW PLAN - HOUSES");
        GmTools.Note(_w, formX, r, 398f, "ALREADY STANDING KEEP THE OLD.");
        GmTools.Foot(_w, formX + 408 - 130, GmTools.FootY, 130f, "LEAVE", Close, enabled: true);
    }

    private float DrawPlanRows(float x, float row, float rowW, FreeBuilding design) {
        string name = _editingName.ToUpperInvariant();
        // While naming, only the last 13 characters show, so the end being typed stays in view.
        row = GmTools.Field(_w, x, row, rowW, "NAME", _naming && name.Length > 13 ? name[^13..] : name,
            () => _naming = true, _naming, "22 MAX", false);
        int pieces = PieceCount(design);
        // Warning starts above 90% of any limit, using integer division. A limit of 1000 warns
        // from 901.
        bool nearFull = design.BlockCount > PlayerPlans.MaxBlocks * 9 / 10
            || design.QuarterCount > PlayerPlans.MaxDetail * 9 / 10
            || pieces > PlayerPlans.MaxBoxes * 9 / 10;
        row = GmTools.ReadOnly(_w, x, row, rowW, "ROOM LEFT",
            $"{System.Math.Max(0, PlayerPlans.MaxBlocks - design.BlockCount):N0}",
            $"BLOCKS - {System.Math.Max(0, PlayerPlans.MaxDetail - design.QuarterCount):N0} DETAIL",
            nearFull ? Widgets.WarnText : Widgets.White);
        // The piece count turns to danger above the maximum and to warning above 90% of it.
        return GmTools.ReadOnly(_w, x, row, rowW, "PIECES", pieces.ToString("N0"),
            $"OF {PlayerPlans.MaxBoxes:N0}",
            pieces > PlayerPlans.MaxBoxes ? Widgets.DangerText
                : pieces > PlayerPlans.MaxBoxes * 9 / 10 ? Widgets.WarnText
                : Widgets.White);
    }
    private void DrawPlanFoot(float x, FreeBuilding design) {
        // Saving needs at least one block.
        GmTools.Foot(_w, x, GmTools.FootY, 140f, "SAVE PLAN", SavePlan, enabled: design.BlockCount > 0, tint: Widgets.Good);
        GmTools.HoldFoot(_w, "building_discard", x + 140f + 8f, GmTools.FootY, 130f, "HOLD TO DISCARD", DiscardDesign, true);
        // Deleting is offered only when the design is a plan that has already been saved.
        if (_editingId != null)
            GmTools.HoldFoot(_w, "plan_delete", x + 140f + 130f + 16f, GmTools.FootY, 114f, "HOLD TO DELETE", DeletePlan, true);
    }
    /// <summary>
    /// Npc, Sign and Guard are withheld from the player's tools.
    /// </summary>
    private static bool PlayerHasTool(Tool tool) => tool is not (Tool.Npc or Tool.Sign or Tool.Guard);

    /// <summary>
    /// These internal members let code in the same assembly read state and drive actions without
    /// real pointer or key input.
    /// </summary>
    internal static bool PlayerModeForChecks => PlayerMode;
    internal bool NamingForChecks => _naming;
    internal string NameForChecks => _editingName;
    internal void StartNamingForChecks() => _naming = true;
    internal string ToolNameForChecks => _tool.ToString();
    internal IReadOnlyList<string> PaletteForChecks => [.. PaletteFor().Select(e => e.Name)];
    internal IReadOnlyList<(string Label, bool Open)> LibraryForChecks =>
        [.. TableRows(Shelf.All, OwnedCopies().ToList()).Select(r => (r.Left, r.Go != null))];
    internal void OpenRowForChecks(int index) => TableRows(Shelf.All, OwnedCopies().ToList())[index].Go?.Invoke();
    internal void NewPlanForChecks() => StartNewPlan();
    internal void SaveForChecks() => SaveDesign();
    internal bool TrySaveForChecks() => TrySaveWork();
    internal void CloseForChecks() => Close();
    internal bool HasUnsavedForChecks => HasUnsavedWork;
    internal string ModeForChecks => _mode.ToString();
    internal void DeletePlanForChecks() => DeletePlan();
    internal void PressKeyForChecks(Key key) => OnKeyDown(key, false);
    /// <summary>
    /// Enum.Parse ignores case here and throws for an unknown tool name. _stroke is cleared before
    /// Commit, as a real pointer release does.
    /// </summary>
    internal void StrokeForChecks(string tool, (int, int, int) from, (int, int, int) to) {
        _stroke = new Stroke { Tool = System.Enum.Parse<Tool>(tool, true), Start = from, End = to };
        var stroke = _stroke;
        _stroke = null;
        Commit(stroke);
    }

    /// <summary>
    /// A null design leaves _pending null, so a following Keep adds nothing.
    /// </summary>
    private void Checkpoint() => _pending = _design?.Take();
    private void Keep() {
        if (_pending is null) return;
        _undo.Add(_pending);
        // Past UndoDepth, the oldest snapshot is dropped.
        if (_undo.Count > UndoDepth) _undo.RemoveAt(0);
        // A new edit invalidates any redo history.
        _redo.Clear();
        _pending = null;
    }
    private void Drop() => _pending = null;
    /// <summary>
    /// The current state goes onto the opposite stack before the restore, so Undo followed by Redo
    /// returns exactly to where it began.
    /// </summary>
    private void Undo() {
        if (_design == null || _undo.Count == 0) return;
        _redo.Add(_design.Take());
        _design.Restore(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
        _status = "UNDONE";
        MarkViewDirty();
    }
    private void Redo() {
        if (_design == null || _redo.Count == 0) return;
        _undo.Add(_design.Take());
        _design.Restore(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
        _status = "REDONE";
        MarkViewDirty();
    }

    /// <summary>
    /// While any picker or the load list is open, presses do not reach the design.
    /// </summary>
    private bool AnyOverlay => _pickingPiece || _pickingFurniture || _pickingChestAsset || _showLoadList;

    public void OnPointerDown(Vector2 position) {
        GmHold.PointerDown(position);
        // Any press ends naming.
        _naming = false;
        _pressAt = position;
        _orbitFrom = position;
        _orbitMoved = false;
        _orbiting = false;
        _stroke = null;
        // A press outside the viewport gets neither a stroke nor an orbit, so its release is
        // passed to the widgets as a click.
        if (_design == null || AnyOverlay || !InViewport(position)) return;
        if (!Furnishing) _stroke = BeginStroke();
        // When furnishing, or when BeginStroke returns null, the press becomes an orbit.
        if (_stroke == null) _orbiting = true;
    }
    public void OnPointerMove(Vector2 position) {
        // A right drag orbits only after moving more than 4 units (x plus y) from the press, so a
        // short wobble still counts as a right click.
        if (_rightDown) {
            if (System.MathF.Abs(position.X - _rightPress.X) + System.MathF.Abs(position.Y - _rightPress.Y) > 4f) _rightMoved = true;
            if (_rightMoved) {
                var delta = position - _orbitFrom;
                _yaw += delta.X * 0.01f;
                // Yaw turns 0.01 rad per unit of movement. Pitch is held between -0.2 and 1.45, so
                // the view never flips.
                _pitch = System.Math.Clamp(_pitch + delta.Y * 0.008f, -0.2f, 1.45f);
                MarkViewDirty();
            }
            _orbitFrom = position;
            return;
        }
        if (_orbiting) {
            var delta = position - _orbitFrom;
            // Movement is measured from the press point, not from the last move. The view turns
            // even before the 4-unit threshold, but a press with less movement still counts as a
            // click.
            if (System.MathF.Abs(position.X - _pressAt.X) + System.MathF.Abs(position.Y - _pressAt.Y) > 4f) _orbitMoved = true;
            _yaw += delta.X * 0.01f;
            _pitch = System.Math.Clamp(_pitch + delta.Y * 0.008f, -0.2f, 1.45f);
            _orbitFrom = position;
            MarkViewDirty();
        }
    }
    public void OnPointerUp(Vector2 position) {
        // When GmHold.PointerUp returns true, the release neither commits a stroke nor counts as a
        // click.
        bool held = GmHold.PointerUp();
        var stroke = _stroke;
        if (stroke != null) {
            _stroke = null;
            if (!held) Commit(stroke);
            return;
        }
        bool dragged = _orbiting && _orbitMoved;
        // _orbiting was set only for presses inside the viewport, so it doubles as "the press was
        // in view".
        bool inView = _orbiting;
        _orbiting = false;
        if (held | dragged) return;
        if (inView && Furnishing && _hover is { } hit) {
            FurnishClick(hit);
            return;
        }
        // Clicks that started outside the viewport go to the widgets.
        if (!inView) _w.Click(position, false);
    }
    public void OnPointerRightDown(Vector2 position) {
        _rightDown = true;
        _rightMoved = false;
        _rightPress = position;
        _orbitFrom = position;
    }
    public void OnPointerRightUp(Vector2 position) {
        // A right release acts as a click only when the press did not turn into a drag.
        bool dragged = _rightDown && _rightMoved;
        _rightDown = false;
        _rightMoved = false;
        if (!dragged) RightClick(position);
    }

    private void UnmarkDoor(StructureDoor door) {
        var design = _design;
        // The door's name is taken before removal, because its index is lost afterwards.
        string name = DoorName(design, design.Doors.ToList().IndexOf(door));
        Checkpoint();
        // A failed removal drops the snapshot, so undo never gets an empty step.
        if (!design.RemoveDoor(door)) {
            Drop();
            return;
        }
        Keep();
        _doorHover = null;
        _doorRowHover = null;
        _status = name + " UNMARKED - ITS BLOCKS STAY";
        MarkViewDirty();
    }
    private void TakeDownMark() {
        var design = _design;
        // Only the mark that matches the current tool is taken down. If that mark is not set,
        // nothing happens and no undo step is made.
        if (_tool == Tool.Npc && design.NpcSpawn != null) {
            Checkpoint();
            design.KeepNpcSpawn(null);
            Keep();
            _status = "THE VILLAGER STANDS AT THE DOOR AGAIN";
            MarkViewDirty();
            return;
        }
        if (_tool == Tool.Sign && design.SaleSign != null) {
            Checkpoint();
            design.KeepSaleSign(null);
            Keep();
            _status = "THE BOARD STANDS BESIDE THE FRONT DOOR AGAIN";
            MarkViewDirty();
        }
    }
    private void RightClick(Vector2 position) {
        // The tools handled first need drawing mode; in any other case the pointer must be on a
        // hit before it reaches the design.
        bool drawing = _design != null && !AnyOverlay && InViewport(position) && !Furnishing;
        if (drawing && _tool is (Tool.Npc or Tool.Sign)) {
            TakeDownMark();
            return;
        }
        if (drawing && _tool == Tool.Guard) {
            TakeDownGuard();
            return;
        }
        if (drawing && _tool == Tool.Door) {
            var door = DoorUnderPointer(position);
            if (door != null) UnmarkDoor(door);
            return;
        }
        if (_design == null || AnyOverlay || !InViewport(position) || _hover is not { } hit) {
            _w.ClickRight(position);
            return;
        }
        if (Furnishing) {
            FurnishRightClick(hit);
            return;
        }
        if (_tool == Tool.Paint) {
            // The Paint tool's right click picks up the material under the pointer. The status
            // falls back to the raw material id when the palette has no label for it.
            string? picked = hit.Kind switch {
                Hit.Block => _design.BlockAt(hit.X, hit.Y, hit.Z),
                Hit.Quarter => _design.QuarterAt(hit.X, hit.Y, hit.Z),
                _ => null,
            };
            if (picked != null) {
                _material = picked;
                _status = "PICKED UP " + (BuildingPalette.Find(picked)?.Label ?? picked);
            }
            return;
        }
        Checkpoint();
        // Any other tool's right click removes the block or quarter under the pointer, as one
        // undoable step.
        bool removed = hit.Kind switch {
            Hit.Block => _design.RemoveBlock(hit.X, hit.Y, hit.Z),
            Hit.Quarter => _design.RemoveQuarter(hit.X, hit.Y, hit.Z),
            _ => false,
        };
        if (!removed) {
            Drop();
            return;
        }
        Keep();
        MarkViewDirty();
        // Struck fires only in player mode and only after something was removed.
        if (PlayerMode) Struck?.Invoke();
    }

    /// <summary>
    /// Moves one cell across the given face by adding that face's normal, rounded to whole cells.
    /// </summary>
    private static (int X, int Y, int Z) Step((int, int, int) at, int face) {
        var normal = Normals[face];
        return (at.Item1 + (int)normal.X, at.Item2 + (int)normal.Y, at.Item3 + (int)normal.Z);
    }
    /// <summary>
    /// Faces 2k and 2k+1 share axis k.
    /// </summary>
    private static int AxisOf(int face) => face / 2;
    /// <summary>
    /// A quarter hit's coordinates are divided by 4 with FloorDiv, giving the cell that holds it;
    /// any other hit kind gives no cell.
    /// </summary>
    private static (int, int, int)? HitCell(Facet hit) => hit.Kind switch {
        Hit.Block => (hit.X, hit.Y, hit.Z),
        Hit.Quarter => (FloorDiv(hit.X, 4), FloorDiv(hit.Y, 4), FloorDiv(hit.Z, 4)),
        _ => null,
    };
}
