/*
 * Runs the settlement layout bench. Input, scrolling and drawing are routed by state: a non-null
 * _desk hands work to the desk and mayor paths and blocks most actions here, a null _layout shows
 * the library, and a non-null _layout shows the editor on a working layout. Saving checks that the
 * layout has a road gate and a home, writes it to the database, adopts its id and records a
 * fingerprint as the saved baseline. The spawn-chance panel changes chances in memory and then
 * either saves every layout or reloads the database. The ForChecks members drive the same state
 * without the UI.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class SettlementForgeScreen : IForgeTab
{
    /// <summary>
    /// With a desk open only the plan is discarded; otherwise the layout is dropped without saving.
    /// </summary>
    public void DiscardWork()
    {
        if (_desk != null) { DiscardPlan(); return; }
        ReturnToMenu();
    }

    public event Action? CloseRequested;
    public bool IsTyping => _renaming;

    /// <summary>
    /// The notice fade is the only thing here that advances with time.
    /// </summary>
    public void Update(float dt)
    {
        _notice.Tick(dt);
    }

    /// <summary>
    /// Reloads the stored layouts, resets the thumbnail cache and drops any open layout, panel,
    /// held building or rename. With no desk open, the tab therefore always comes back on the
    /// library.
    /// </summary>
    public void OpenedFromPortal()
    {
        _database.Load();
        StructureThumbnail.Reset();
        _layout = null;
        _editingId = null;
        _editingName = "";
        _showLoadList = false;
        _showChances = false;
        _held = null;
        _renaming = false;
        _notice.Clear();
    }

    /// <summary>
    /// A null _editingId makes the first save create a new id from the name rather than overwrite a
    /// stored layout.
    /// </summary>
    private void StartNew()
    {
        string name = _database.NextName("village");
        _layout = new SettlementLayout { Name = name };
        _editingId = null;
        _editingName = name;
        ResetView();
    }

    internal void EditForChecks(SettlementLayout layout) => StartEditing(layout);
    internal SettlementLayout? LayoutForChecks => _layout;
    internal Vector2 CloneAtForChecks { get; private set; }
    /// <summary>
    /// Same bounds as wheel zoom, so checks can't reach a zoom the player couldn't.
    /// </summary>
    internal void ZoomForChecks(float zoom) => _zoom = System.Math.Clamp(zoom, MinZoom, 3.5f);
    /// <summary>
    /// With a desk open the view may zoom further out, to 0.30 instead of 0.45.
    /// </summary>
    private float MinZoom => _desk == null ? 0.45f : 0.30f;

    /// <summary>
    /// Does nothing while a desk is open. Otherwise it picks up the structure unrotated, as if
    /// chosen from the list.
    /// </summary>
    internal void CarryForChecks(string structure)
    {
        if (_desk != null) return;
        ClearTools();
        _markingStation = false;
        _held = (structure, 0);
    }

    /// <summary>
    /// While trading only place, roads and balloon are allowed, and anything else falls back to
    /// place; for example "trees" becomes "place". "place", or any unknown name, leaves every mode
    /// flag false, so only building placement remains.
    /// </summary>
    internal void ModeForChecks(string mode)
    {
        bool trading = _desk != null;
        if (trading && mode is not ("place" or "roads" or "balloon")) mode = "place";
        ClearTools();
        _markingStation = mode == "balloon";
        _drawingRoads = mode == "roads";
        _plantingTrees = mode == "trees";
        _markingGates = mode == "gates";
        _drawingCliffs = mode == "cliffs";
        _drawingWalls = mode == "walls";
        _markingWallGates = mode == "wallgates";
        _placingProps = mode == "props";
        _drawingPlots = mode == "plots";
    }
    /// <summary>
    /// Projects grid cell (x, z) at ground height 0 to screen space, using the same path the
    /// viewport uses.
    /// </summary>
    internal Vector2 ScreenOfForChecks(int x, int z) => Project(ToView(new Vector3(x, 0f, z)));
    internal bool InViewportForChecks(Vector2 position) => InViewport(position);

    /// <summary>
    /// Edits a copy, so the library entry is untouched until a save. Keeping the original id makes
    /// that save overwrite it instead of adding a new layout.
    /// </summary>
    private void StartEditing(SettlementLayout layout)
    {
        _layout = layout.Copy();
        _editingId = layout.Id;
        _editingName = layout.Name;
        ResetView();
    }

    /// <summary>
    /// Zoom is left as it was; only the rail's reset tool restores it. _layout must already be set,
    /// because its fingerprint becomes the saved baseline.
    /// </summary>
    private void ResetView()
    {
        _yaw = DefaultYaw;
        _pitch = 1f;
        _held = null;
        _cursor = null;
        _renaming = false;
        _showLoadList = false;
        _showChances = false;
        _listScroll = 0;
        _drawingRoads = false;
        _plantingTrees = false;
        _roadFrom = null;
        _dragging = false;
        ForgetEdits();
        _savedPrint = ForgeChrome.Fingerprint(_layout!);
    }

    private void SaveLayout() => SaveCurrent(then: true);
    public event Action<string>? StartInstanceRequested;

    public void ShowNotice(string line) => _notice.Show(line, 3f);

    /// <summary>
    /// Saves but stays in the editor, and raises the event only when the save passed its checks.
    /// After a successful save _editingId always holds the layout's id.
    /// </summary>
    private void StartInstance()
    {
        if (_desk != null) return;
        if (SaveCurrent(then: false) && _editingId is { } id)
        {
            StartInstanceRequested?.Invoke(id);
        }
    }

    /// <returns>Whether it was kept. <c>then</c> comes back to the library too.</returns>
    private bool SaveCurrent(bool then)
    {
        // Returns false with no desk change when a desk is open or nothing is being edited.
        if (_desk != null) return false;
        if (_layout == null) return false;
        // A layout with no road gate is refused, and the gate marking tool is switched on so the
        // player can fix it right away.
        if (_layout.Gates.Count == 0)
        {
            _notice.Show("MARK AT LEAST ONE ROAD GATE BEFORE SAVING", 4f);
            _markingGates = true;
            _held = null;
            _drawingRoads = false;
            _plantingTrees = false;
            SaveSound.NotKept();
            return false;
        }
        // At least one building must be one of the street home structures; other buildings don't
        // count.
        if (!_layout.Buildings.Any(b => SettlementSource.StreetHomes.Contains(b.Structure)))
        {
            _notice.Show("PLACE AT LEAST ONE HOME BEFORE SAVING", 4f);
            _markingGates = false;
            _drawingRoads = false;
            _plantingTrees = false;
            _markingStation = false;
            SaveSound.NotKept();
            return false;
        }
        // A blank name is replaced with the next generated village name at save time.
        string name = _editingName.Length > 0 ? _editingName : _database.NextName("village");
        _layout.Name = name;
        // An existing id is kept so the save overwrites; a new layout gets an id made from its
        // name.
        _layout.Id = _editingId ?? _database.MakeId(name);
        _database.Save(_layout);
        _editingId = _layout.Id;
        // The baseline fingerprint moves to what was just written.
        _savedPrint = ForgeChrome.Fingerprint(_layout);
        SaveSound.Kept();
        // The save still succeeds at 0% chance, but the notice warns that the layout will never
        // spawn.
        _notice.Show(_database.ChanceOf(_layout) == 0
            ? $"SAVED - BUT {name.ToUpperInvariant()} HAS 0% SPAWN CHANCE"
            : $"SAVED {name.ToUpperInvariant()}", 4f);
        if (then) ReturnToMenu();
        return true;
    }

    /// <summary>
    /// Ignored while a desk is open. Clearing the fingerprint and layout puts Draw back on the
    /// library.
    /// </summary>
    private void ReturnToMenu()
    {
        if (_desk != null) return;
        _savedPrint = "";
        _layout = null;
        _editingId = null;
        _editingName = "";
        _held = null;
        _renaming = false;
        _showLoadList = false;
        _showChances = false;
        _drawingCliffs = false;
        _cliffFrom = null;
        ForgetEdits();
    }

    /// <summary>
    /// Order matters. Ctrl+Z is handled first, even with a desk open, then the desk gets every
    /// other key, then renaming swallows keys so R and Escape never reach the tools.
    /// </summary>
    public void OnKeyDown(Key key, bool control = false)
    {
        if (control && key == Key.Z)
        {
            if (!AskingNow && !DeskShut) Undo();
            return;
        }
        if (_desk != null)
        {
            MayorKeyDown(key);
            return;
        }
        // Enter commits the trimmed text through Edit, so the rename can be undone.
        // Whitespace-only text keeps the old name, and the rename ends either way.
        if (_renaming)
        {
            if (key == Key.Escape) _renaming = false;
            else if (key == Key.Enter) { Edit("THE NAME", () => { if (_renameText.Trim().Length > 0) _editingName = _renameText.Trim(); }); _renaming = false; }
            else if (key == Key.Backspace && _renameText.Length > 0)
                _renameText = _renameText[..^1];
            return;
        }
        // Quarter turns wrap with & 3, so turn 3 plus one becomes 0.
        if (key == Key.R && _placingProps) { _propTurn = (_propTurn + 1) & 3; return; }
        // Escape first closes the prop shelf, then drops the held prop, and only after that falls
        // through to the building and menu handling below.
        if (key == Key.Escape && _pickingProp) { _pickingProp = false; return; }
        if (key == Key.Escape && _placingProps && _heldProp != null) { _heldProp = null; return; }
        // R is swallowed even when nothing is held.
        if (key == Key.R)
        {
            if (_held is var (sel, turns)) _held = (sel, (turns + 1) & 3);
            return;
        }
        // Escape steps back one level: drop the carried building, else leave the editor for the
        // library, else close the tab.
        if (key != Key.Escape) return;
        if (_held != null)
        {
            // esc puts it down unplaced
            _held = null;
            _liftOpen = false;
            return;
        }
        if (_layout != null) ReturnToMenu();
        else CloseRequested?.Invoke();
    }

    /// <summary>
    /// Input is capped at 28 characters. Control characters are dropped because Backspace and Enter
    /// arrive through OnKeyDown.
    /// </summary>
    public void OnCharacter(char c)
    {
        if (!_renaming) return;
        if (char.IsControl(c)) return;
        if (_renameText.Length < 28) _renameText += c;
    }

    /// <summary>
    /// Scroll goes to the first match in order: load list, prop shelf, sidebar list under the
    /// mouse, then zoom. Only the sign of delta is used, so each notch moves one row.
    /// </summary>
    public void OnScroll(float delta)
    {
        if (AskingNow) return;
        if (_showLoadList) { _loadScroll = System.Math.Max(0, _loadScroll - System.MathF.Sign(delta)); return; }
        if (_pickingProp) { _propScroll = System.Math.Max(0, _propScroll - System.MathF.Sign(delta)); return; }
        if (_layout == null) return;
        var m = _w.Mouse;
        bool overList = m.X >= _listRect.X && m.X <= _listRect.X + _listRect.W && m.Y >= _listRect.Y && m.Y <= _listRect.Y + _listRect.H;
        if (overList) { _listScroll = System.Math.Max(0, _listScroll - System.MathF.Sign(delta)); return; }
        // Each notch scales zoom by 1.12; for example 1.0 becomes 1.12 scrolling up, or about
        // 0.893 scrolling down, clamped to MinZoom through 3.5.
        _zoom = System.Math.Clamp(_zoom * (delta > 0 ? 1.12f : 1f / 1.12f), MinZoom, 3.5f);
    }

    /// <summary>
    /// GmHold.Flush runs each frame before any drawing, whichever screen is shown.
    /// </summary>
    public void Draw(int width, int height)
    {
        GmHold.Flush();
        if (_desk != null) { DrawDesk(width, height); return; }
        if (_layout == null) DrawEntry(width, height);
        else DrawEditor(width, height);
    }

    /// <summary>
    /// The notice's alpha drives the text opacity, so it fades as its timer runs out.
    /// </summary>
    private void DrawNotice(float centreX, float y)
    {
        if (!_notice.Showing) return;
        _w.LabelCentred(centreX, y, 1, _notice.Text, Widgets.White with { W = _notice.Alpha });
    }

    /// <summary>
    /// The library screen is the left list, an empty canvas and a summary inspector. The
    /// spawn-chance and load-list panels replace it entirely while open.
    /// </summary>
    private void DrawEntry(int width, int height)
    {
        float shift = GmTools.Shell(_w, width, height);
        if (_showChances) { DrawChances(width, height); return; }
        if (_showLoadList) { DrawLoadList(width, height); return; }
        var all = _database.All;
        float x = GmTools.LibX + shift;
        bool balanced = _database.ChancesBalanced();
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "LIBRARY", all.Count == 1 ? "1 LAYOUT" : $"{all.Count} LAYOUTS");
        GmTools.Search(_w, x, GmTools.SearchY, 420f, "HOW YOUR VILLAGES ARE LAID OUT", $"{all.Count} OF {all.Count}");
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        // Rows are 28 pixels high, so this is how many fit. The scroll clamp keeps the last page
        // full; for example 12 layouts with 10 shown allow a scroll of at most 2.
        int shown = (int)(GmTools.ListH / 28f);
        _loadScroll = System.Math.Clamp(_loadScroll, 0, System.Math.Max(0, all.Count - shown));
        for (int i = 0; i < shown && i + _loadScroll < all.Count; i++)
        {
            var layout = all[i + _loadScroll];
            var captured = layout;
            float ry = GmTools.ListY + i * 28f;
            int chanceNow = _database.ChanceOf(layout);
            // A 0% row is drawn in the danger colour only when other layouts exist; a single
            // layout always spawns.
            GmTools.ListRow(_w, x, ry, 410f, Icon.Map, layout.Name.ToUpperInvariant(),
                $"{layout.Buildings.Count} BLDG - {chanceNow}%", false,
                chanceNow == 0 && all.Count > 1 ? Widgets.Danger : null);
            _w.Hot(x, ry, 410f, 28f, () => StartEditing(captured));
        }
        GmTools.Track(_w, x + 410f, GmTools.ListY, GmTools.ListH - 2f, shown, all.Count, _loadScroll);
        if (all.Count == 0) _w.LabelCentred(x + 210f, GmTools.ListY + 20f, 1, "NO LAYOUTS YET", Widgets.Dim);
        GmTools.Foot(_w, x, GmTools.FootY, 148f, "NEW VILLAGE LAYOUT", StartNew, false, true, Widgets.Good, Icon.Craft);
        GmTools.Foot(_w, x + 148f + 8f, GmTools.FootY, 148f, $"SPAWN CHANCES ({_database.TotalChance()}%)",
            () => { _showChances = true; }, enabled: all.Count > 0);
        GmTools.Hint(_w, GmTools.CanvasX + shift, GmTools.HeadY, GmTools.CanvasW, "PICK A LAYOUT ON THE LEFT - LAY IT OUT ON A FLAT PLANE, THE WORLD FITS IT");

        GmTools.CanvasFrame(_w, GmTools.ViewX + shift, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        _w.LabelCentred(GmTools.ViewX + shift + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f - 4f, 1,
            "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.55f));
        DrawNotice(GmTools.ViewX + shift + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f + 16f);

        float inspector = GmTools.FormX + shift;
        // The heading shows the total only when the chances don't add up to 100.
        GmTools.Heading(_w, inspector, GmTools.HeadY, 408f, "EVERY VILLAGE", balanced ? "" : $"{_database.TotalChance()}%", null, Widgets.Dim);
        _w.Ui.Rect(inspector, GmTools.FormY, 408f, GmTools.FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(inspector, GmTools.FormY, 408f, GmTools.FormH, 1f, Widgets.Border);
        float y = GmTools.Group(_w, inspector, GmTools.FormY, 398f, "WHAT IS LAID OUT");
        y = GmTools.ReadOnly(_w, inspector, y, 398f, "LAYOUTS", $"{all.Count}");
        y = GmTools.ReadOnly(_w, inspector, y, 398f, "BUILDINGS", $"{all.Sum(l => l.Buildings.Count)}", "ACROSS ALL");
        y = GmTools.ReadOnly(_w, inspector, y, 398f, "SHARES", $"{_database.TotalChance()}%",
            balanced ? "OF 100" : "AS WEIGHTS", balanced ? Widgets.GoodText : Widgets.White);
        y = GmTools.Group(_w, inspector, y, 398f, "WHAT THIS BENCH IS");
        y += 4f;
        y = GmTools.Note(_w, inspector, y, 398f, "LAY OUT A VILLAGE ON A FLAT PLANE.");
        _ = GmTools.Note(_w, inspector, y, 398f, "THE WORLD FITS IT TO THE GROUND.");
        GmTools.Foot(_w, inspector, GmTools.FootY, 196f, $"EDIT LAYOUTS ({all.Count})", () => { _showLoadList = true; _loadScroll = 0; }, enabled: all.Count > 0);
        GmTools.Foot(_w, inspector + 196f + 8f, GmTools.FootY, 204f, "BACK", () => CloseRequested?.Invoke());
    }

    /// <summary>
    /// The panel grows 34 pixels per layout, with room for at least one row so the empty message
    /// fits.
    /// </summary>
    private void DrawChances(int width, int height)
    {
        var all = _database.All;
        // A single layout is shown at a fixed 100% with no buttons, whatever its stored Chance.
        bool sole = all.Count == 1;
        float panelH = 168f + System.Math.Max(1, all.Count) * 34f;
        float x = GmTools.PanelX + GmTools.Origin(width) + (GmTools.PanelW - 560f) / 2f;
        float y = GmTools.PanelY + (GmTools.PanelH - panelH) / 2f;
        _w.Frame(x, y, 560f, panelH);
        _w.LabelCentred(x + 280f, y + 22f, 4, "SPAWN CHANCES", Widgets.White);
        _w.LabelCentred(x + 280f, y + 58f, 1,
            sole ? "ONE LAYOUT - EVERY VILLAGE IS THIS ONE" : "HOW OFTEN EACH LAYOUT IS THE ONE A VILLAGE GETS", Widgets.Dim);
        int total = _database.TotalChance();
        float rowY = y + 82f;
        foreach (var layout in all)
        {
            int share = _database.ChanceOf(layout);
            _w.Row(x + 24f, rowY, 560f - 48f, layout.Name.ToUpperInvariant(), "", enabled: false);
            _w.Label(x + 260f, rowY + 8f, 1, $"{layout.Buildings.Count} BUILDINGS", Widgets.Dim);
            if (sole)
            {
                _w.LabelRight(x + 560f - 24f, rowY + 8f, 2, "100%", Widgets.GoodText);
            }
            else
            {
                // Headroom is the highest chance this layout can take before the total passes 100.
                // For example, with a total of 90 and this layout at 30, headroom is 40, so +
                // steps 30 to 35 to 40 and then disables. If the total is already above 100,
                // headroom is below Chance and + stays off.
                int headroom = 100 - (total - layout.Chance);
                var l = layout;
                // - floors at 0 and + caps at headroom; both change the in-memory layout only
                // until SAVE CHANCES.
                _w.Button(x + 560f - 172f, rowY, 30f, 26f, "-", () => l.Chance = System.Math.Max(0, l.Chance - 5), Widgets.PanelLight, enabled: layout.Chance > 0);
                _w.LabelRight(x + 560f - 78f, rowY + 7f, 2, $"{share}%", share == 0 ? Widgets.DangerText : Widgets.White);
                _w.Button(x + 560f - 54f, rowY, 30f, 26f, "+", () => l.Chance = System.Math.Min(headroom, l.Chance + 5), Widgets.PanelLight, enabled: layout.Chance < headroom);
            }
            rowY += 34f;
        }
        if (all.Count == 0) _w.LabelCentred(x + 280f, rowY + 8f, 1, "NO LAYOUTS YET", Widgets.Dim);
        bool balanced = total == 100;
        _w.LabelCentred(x + 280f, rowY + 16f, 2, $"TOTAL {total}%", balanced ? Widgets.GoodText : Widgets.White);
        _w.LabelCentred(x + 280f, rowY + 38f, 1,
            balanced ? "READY - VILLAGES WILL USE THESE LAYOUTS" : "NOT 100 - EACH SHARE IS WEIGHED AGAINST THE REST",
            Widgets.Dim);
        _w.Button(x + 24f, y + panelH - 44f, 248f, 34f, "SAVE CHANCES", SaveChances, Widgets.Good);
        // BACK reloads the database, throwing away chance edits that weren't saved.
        _w.Button(x + 280f + 8f, y + panelH - 44f, 248f, 34f, "BACK", () => { _database.Load(); _showChances = false; });
    }

    /// <summary>
    /// Writes every layout so all changed chances persist together. It loops over a copied list
    /// rather than All itself.
    /// </summary>
    private void SaveChances()
    {
        if (_desk != null) return;
        foreach (var layout in _database.All.ToList()) _database.Save(layout);
        SaveSound.Kept();
        _notice.Show("SPAWN CHANCES SAVED", 4f);
        _showChances = false;
    }

    /// <summary>
    /// Shows nine rows of 34 pixels, with the scroll clamped so the last page stays full. Deleting
    /// needs a hold whose key includes the layout id, so each row tracks its own hold.
    /// </summary>
    private void DrawLoadList(int width, int height)
    {
        float panelH = 456f;
        float x = GmTools.PanelX + GmTools.Origin(width) + (GmTools.PanelW - 520f) / 2f;
        float y = GmTools.PanelY + (GmTools.PanelH - panelH) / 2f;
        _w.Frame(x, y, 520f, panelH);
        _w.LabelCentred(x + 260f, y + 22f, 4, "SETTLEMENTS", Widgets.White);
        _w.LabelCentred(x + 260f, y + 58f, 1, "PICK A LAYOUT TO EDIT", Widgets.Dim);
        var all = _database.All;
        _loadScroll = System.Math.Clamp(_loadScroll, 0, System.Math.Max(0, all.Count - 9));
        float rowY = y + 82f;
        for (int i = _loadScroll; i < System.Math.Min(all.Count, _loadScroll + 9); i++)
        {
            var layout = all[i];
            _w.Row(x + 20f, rowY, 392f, layout.Name.ToUpperInvariant(),
                $"{layout.Buildings.Count} BUILDINGS", enabled: false);
            _w.Hot(x + 20f, rowY, 392f, 28f, () => StartEditing(layout));
            GmTools.Hold(_w, $"village_delete_{layout.Id}", x + 520f - 100f, rowY, 80f, 28f,
                "HOLD: DELETE", () => { _database.Delete(layout.Id); _notice.Show("DELETED", 4f); });
            rowY += 34f;
        }
        _w.ScrollTrack(x + 520f - 14f, y + 82f, 9 * 34f, 9, all.Count, _loadScroll);
        _w.Button(x + 20f, y + panelH - 44f, 480f, 34f, "BACK", () => _showLoadList = false);
    }

    /// <summary>
    /// The hint follows the active mode in priority order: props, then plots, then roads, then the
    /// default placement text.
    /// </summary>
    private void DrawEditor(int width, int height)
    {
        float shift = GmTools.Shell(_w, width, height);
        DrawSidebar(GmTools.LibX + shift, GmTools.ListY, 420f, GmTools.ListH);
        GmTools.Hint(_w, GmTools.CanvasX + shift, GmTools.HeadY, GmTools.CanvasW,
            _placingProps ? "LEFT CLICK SETS THE PIECE DOWN - R TURNS IT - RIGHT CLICK LIFTS ONE - THE SHELF IS ON THE RAIL"
            : _drawingPlots ? "DRAG A BOX TO TILL A FARM PLOT - RIGHT CLICK LIFTS THE WHOLE PLOT UNDER THE CURSOR"
            : _drawingRoads ? "DRAG TO PAVE - RIGHT DRAG ERASES - THE BRUSH IS ON THE RAIL"
            : "LEFT CLICK PLACES THE CARRIED BUILDING - RIGHT CLICK LIFTS - DRAG TO TURN");
        GmTools.Rail(_w, GmTools.RailX + shift, GmTools.RailY, GmTools.RailH);
        DrawToolRail(GmTools.RailX + shift, GmTools.RailY);
        DrawViewport(GmTools.ViewX + shift, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        DrawModeSwitcher(GmTools.CanvasX + shift);
        DrawLayoutForm(GmTools.FormX + shift, GmTools.FormY, 408f, GmTools.FormH);
        if (_pickingProp) DrawPropPicker(width, height);
    }

    /// <summary>
    /// Rail slot 2 is left empty. The brush and piece tools work only in their own modes, while
    /// reset view is always enabled.
    /// </summary>
    private void DrawToolRail(float x, float y)
    {
        var (rx, ry) = GmTools.RailSlot(x, y, 0);
        GmTools.RailTool(_w, rx, ry, Icon.Material,
            new Widgets.TipText("ROAD WIDTH", $"HOW WIDE THE ROAD BRUSH PAINTS - NOW {_brush}. CLICK FOR THE NEXT WIDTH.", "", "ONLY WHILE DRAWING ROADS."),
            false, () =>
            {
                // Clicking steps to the next brush size and wraps at the end. If _brush isn't in
                // BrushSizes, IndexOf gives -1 and the next size is the first one.
                int at = System.Array.IndexOf(BrushSizes, _brush);
                _brush = BrushSizes[(at + 1) % BrushSizes.Length];
            }, _drawingRoads);
        _w.LabelCentred(rx + 20f, ry + 44f, 1, $"{_brush}", _drawingRoads ? Widgets.White : Widgets.Dim);
        (rx, ry) = GmTools.RailSlot(x, y, 1);
        GmTools.RailTool(_w, rx, ry, Icon.Furniture,
            new Widgets.TipText("CHOOSE A PIECE", "OPEN THE ASSET SHELF AND PICK THE PIECE TO SET DOWN IN THE VILLAGE.", "", "ONLY WHILE PLACING PROPS."),
            _pickingProp, () => { if (_placingProps && Assets != null) _pickingProp = true; }, _placingProps);
        (rx, ry) = GmTools.RailSlot(x, y, 3);
        // Unlike ResetView, this also puts zoom back to 1.
        GmTools.RailTool(_w, rx, ry, Icon.Map,
            new Widgets.TipText("RESET VIEW", "TURN AND ZOOM THE VIEW BACK TO WHERE IT STARTED."),
            false, () => { _yaw = DefaultYaw; _pitch = 1f; _zoom = 1f; }, true);
    }

    /// <summary>
    /// Drops the held building and every drawing or marking mode together with its pending start
    /// point. _markingStation is left as it is, so callers set it themselves.
    /// </summary>
    private void ClearTools()
    {
        _held = null; _drawingRoads = false; _plantingTrees = false; _markingGates = false; _drawingCliffs = false;
        _drawingWalls = false; _markingWallGates = false;
        _roadFrom = null; _cliffFrom = null; _wallFrom = null; _drawingPlots = false; _plotFrom = null; _liftOpen = false; _placingProps = false; _pickingProp = false;
    }
}
