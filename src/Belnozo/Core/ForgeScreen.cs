using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// The forge as a tab of the crafting bench. The room, the header and the Forge/Craft chrome
/// belong to <see cref="AssetForgeScreen"/> and <see cref="ForgeChrome"/>; this class owns the
/// design and everything under it — shapes, designs, materials, the canvas and the readout.
///
/// Left click adds a block in the selected material. Right click removes one. The three layer tabs
/// choose which plane the add/remove acts on.
/// </summary>
public sealed class ForgeScreen : IForgeTab
{
    /// <summary>Fingerprint of the design as it was last saved, forged or opened.</summary>
    private string _savedPrint = "";

    private readonly Widgets _w;
    private readonly ItemDatabase _database;
    private readonly TimedNotice _notice;
    private bool _noticeBad;
    private string _name;
    private bool _renaming;
    private bool _showingCarried;

    /// <summary>Everything the player owns that came out of this forge, kept apart from the
    /// authored catalogue.</summary>
    private readonly ItemDatabase _mine;

    /// <summary>
    /// Which table a finished design is written to. Decided once, when the design begins
    /// (<see cref="StartDesign"/>): at the bench a design saves to what the player owns
    /// (<see cref="_mine"/>), everywhere else to the authored catalogue this screen was handed.
    /// </summary>
    private ItemDatabase _shelf;

    // ── the design being worked on ──
    private ForgeDesign _design;
    private ForgeMaterial _selectedMaterial;
    private ForgeLayer _selectedLayer;
    private bool _confirmingRestart;
    private bool _showLoadList;
    private int _loadScroll;
    private int _loadSelected;
    private bool _confirmingDelete;
    private int _materialScroll;

    /// <summary>The saved pattern being edited, or null for a fresh design. Decided once, at entry.</summary>
    private ItemDefinition _editing;

    private VoxelModel _liveModel;
    private bool _modelDirty;

    private readonly PreviewTurn _turn;
    private bool _pressCtrl;

    /// <summary>
    /// The carried piece being modified at the bench, if any. Forging files the result back over
    /// it; outside a modify it is null.
    /// </summary>
    private ItemDefinition _modifying;

    private const float ShapeRowsGrew = 80f;
    private const float RowHeight = 44f;     // material rows

    /// <summary>Reason shown when a bow's string ends are not tied to the bow.</summary>
    internal const string LooseString =
        "TIE BOTH STRING ENDS TO THE BOW - EACH END MUST TOUCH A BLOCK";
    /// <summary>Shown when the string cannot lengthen because a block stands in its way.</summary>
    internal const string StringInTheWay =
        "MATERIAL IN THE WAY - THE STRING CANNOT GROW INTO A BLOCK";
    private List<(int X, int Y)> _inTheWay = new();
    private float _inTheWayFor;
    private const float InTheWaySeconds = 2.5f;

    public ForgeScreen(Widgets widgets, ItemDatabase database)
    {
        _w = widgets;
        _database = database;
        _notice = new TimedNotice();
        _name = "";
        // The player's own table.
        _mine = new ItemDatabase(Paths.PlayerItems, false);
        _turn = new PreviewTurn(0.9f, -0.35f, 1.35f);
    }

    /// <summary>
    /// Whether the design being worked differs from what was last saved or forged. A design
    /// nobody has opened is not unsaved — there is nothing in it to lose.
    /// </summary>
    public bool HasUnsavedWork =>
        _design != null && ForgeChrome.Fingerprint(_design.ToBlueprint()) != _savedPrint;

    /// <summary>
    /// Keep what has been done here (<see cref="IForgeTab.TrySaveWork"/>): refused for a design
    /// that cannot be kept, a bow with a loose string end, or a bench bill that is short.
    /// </summary>
    public bool TrySaveWork()
    {
        // The checks run in order: a design that is missing or cannot be kept, then a loose
        // string, then a short bill. Each failure plays the not-kept sound and returns before
        // anything is written.
        if (_design == null || !_design.Keepable)
        {
            SaveSound.NotKept();
            return false;
        }
        if (!_design.StringTied)
        {
            Say(LooseString, 3f, bad: true);
            SaveSound.NotKept();
            return false;
        }
        // The bill is checked only while a bench session is active. Away from the bench, materials
        // are never counted.
        if (BenchSession.Active && BenchSession.Ledger.Short)
        {
            Say("NOT ENOUGH MATERIAL - THE BILL IS IN THE HEADER", InTheWaySeconds, bad: true);
            SaveSound.NotKept();
            return false;
        }

        FinalizeForge();
        SaveSound.Kept();
        return true;
    }

    /// <inheritdoc cref="IForgeTab.DiscardWork"/>
    public void DiscardWork() => DiscardDesign();

    private void Say(string text, float seconds, bool bad)
    {
        _noticeBad = bad;
        _notice.Show(text, seconds);
    }

    /// <inheritdoc cref="IForgeTab.IsTyping"/>
    public bool IsTyping => _renaming;

    public void OnCharacter(char c)
    {
        // Names are capped at 22 characters. Control characters such as backspace are ignored here
        // and handled in OnKeyDown.
        if (!_renaming || _name.Length >= 22)
            return;
        if (!char.IsControl(c))
            _name += c;
    }

    public void OnKeyDown(Key key)
    {
        if (!_renaming)
            return;
        // Enter and Escape both end renaming and keep the typed text. Escape does not revert the
        // name.
        if (key is Key.Enter or Key.Escape)
            _renaming = false;
        else if (key == Key.Backspace && _name.Length > 0)
            _name = _name[..^1];
    }

    private void ApplyName(ItemDefinition item)
    {
        // A blank or all-space name leaves the item's existing name unchanged.
        if (_name.Trim().Length > 0)
            item.Name = _name.Trim();
    }

    private void ForgetName()
    {
        _name = "";
        _renaming = false;
    }

    // The LOAD DESIGNS list: every forge design in the current table, by name.
    private List<ItemDefinition> Editable() =>
        Library.All
            .Where(i => i.Forge != null)
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Forge output the player is carrying or wearing — the modify list. Editable()'s
    /// counterpart: same order, different underlying set.</summary>
    private List<ItemDefinition> Carried()
    {
        // With no player, the modify list is empty.
        if (BenchSession.Player is not Player p)
            return new List<ItemDefinition>();
        return p.CarriedAndWorn(i => i.Forge != null)
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private EquipSlot? SlotOf(ItemDefinition item)
    {
        if (BenchSession.Player is not Player p)
            return null;
        foreach (var (slot, worn) in p.Equipment.Worn)
        {
            // The worn match uses reference identity, so a separate item with equal fields is not
            // reported as worn.
            if (ReferenceEquals(worn, item))
                return slot;
        }
        return null;
    }

    /// <summary>Re-reads the player's own design file.</summary>
    public void ReloadMine() => _mine.Load();

    /// <summary>Open a saved forge design straight into the editor.</summary>
    public void EditDesign(ItemDefinition item) => StartEditing(item);

    /// <summary>The database this forge reads and writes under — at the bench, what the player owns
    /// (see <see cref="_mine"/>); elsewhere, the authored catalogue handed in at construction.</summary>
    private ItemDatabase Library => BenchSession.Active ? _mine : _database;

    /// <summary>Where Save Design writes. Reads like <see cref="Library"/> wherever there is no
    /// in-flight design to have chosen.</summary>
    private ItemDatabase SaveShelf => _shelf ?? Library;

    public event Action CloseRequested;

    /// <summary>Raised when the player opens the salvage tool from the entry panel.</summary>
    public event Action SalvageRequested;

    public event Action Struck;

    /// <summary>
    /// Raised when the player forges a design. The flag is true when an existing pattern was
    /// reworked in place away from the bench.
    /// </summary>
    public event Action<ItemDefinition, bool> ForgeCompleted;

    /// <summary>
    /// The design as it is right now, tessellated by the same builder the finished item uses
    /// (<see cref="ForgeModelBuilder"/>). Rebuilt lazily when the design has changed.
    /// </summary>
    public VoxelModel LiveModel => _liveModel;

    /// <inheritdoc/>
    public float PreviewSpin => _turn.Spin;

    /// <inheritdoc/>
    public float PreviewTilt => _turn.Tilt;

    public void Update(float dt)
    {
        _turn.Tick(dt);
        _notice.Tick(dt);
        // The timer stops at zero, so the red cells and the probe switch off cleanly.
        _inTheWayFor = MathF.Max(0f, _inTheWayFor - dt);
    }

    public void OnPointerDown(Vector2 position, bool ctrl)
    {
        _pressCtrl = ctrl;
        if (!_turn.TryGrab(position))
            _w.Click(position, ctrl);
    }

    public void OnPointerMove(Vector2 position)
    {
        _turn.Drag(position);
    }

    /// <summary>
    /// Only a press that grabbed the preview reaches this test. A press on the widgets was already
    /// clicked in OnPointerDown.
    /// </summary>
    public void OnPointerUp(Vector2 position)
    {
        // A release that was not a real drag of the preview is a click.
        if (_turn.Held && !_turn.Release())
            _w.Click(position, _pressCtrl);
    }

    /// <summary>Rebuild the preview model when the design has changed since the last frame.</summary>
    public void EnsureModelCurrent(GL gl)
    {
        // The model is rebuilt at most once per frame, and the old one is disposed first so its GL
        // resources are freed.
        if (_design == null || !_modelDirty)
            return;
        _liveModel?.Dispose();
        _liveModel = ForgeModelBuilder.BuildModel(gl, _design);
        _modelDirty = false;
    }

    private void MarkDirty() => _modelDirty = true;

    public void Dispose() => _liveModel?.Dispose();

    public void OnScroll(float delta)
    {
        // Each wheel notch moves one row, whatever its size. Scrolling up moves toward the top,
        // and the value stops at 0 here; the upper bound is clamped when the list draws.
        if (_showLoadList)
            _loadScroll = Math.Max(0, _loadScroll - Math.Sign(delta));
        else
            _materialScroll = Math.Max(0, _materialScroll - Math.Sign(delta));
    }

    // ── Design lifecycle ──

    private void StartDesign(ForgeWeaponKind kind)
    {
        // The model is disposed before being dropped, and dirtying the design rebuilds it on the
        // next EnsureModelCurrent.
        _liveModel?.Dispose();
        _liveModel = null;
        _design = new ForgeDesign(kind);
        _editing = null;
        ForgetName();
        // The shelf is fixed here, so a design keeps its save target even if the bench session
        // changes before it is saved.
        _shelf = Library;
        _modifying = null;
        BenchSession.ClearBaseline();
        _selectedMaterial = ForgeMaterial.Wood;
        _selectedLayer = ForgeLayer.Middle;
        _confirmingRestart = false;
        _showLoadList = false;
        _materialScroll = 0;
        _modelDirty = true;
        _inTheWayFor = 0f;
        // A design nobody has built in is not unsaved.
        _savedPrint = ForgeChrome.Fingerprint(_design.ToBlueprint());
    }

    /// <summary>
    /// Open a piece the player already owns and work it. The piece is updated in place by
    /// <see cref="FinalizeForge"/>, never duplicated.
    /// </summary>
    /// <param name="carried">Whether the piece comes from what the player carries or wears, and
    /// is therefore being modified at the bench.</param>
    private void StartEditing(ItemDefinition item, bool carried = false)
    {
        if (item.Forge == null)
            return;
        _liveModel?.Dispose();
        _liveModel = null;
        // The opened item's archetype is carried into the design so that names such as HAMMER
        // survive the round trip.
        _design = new ForgeDesign(item.Forge.Kind, item.Forge) { ItemArchetype = item.Archetype };
        _editing = item;
        ForgetName();
        _shelf = Library;
        _selectedMaterial = ForgeMaterial.Wood;
        _selectedLayer = ForgeLayer.Middle;
        _confirmingRestart = false;
        _showLoadList = false;
        _materialScroll = 0;
        _modelDirty = true;
        _inTheWayFor = 0f;
        // A design you did not change is not unsaved work.
        _savedPrint = ForgeChrome.Fingerprint(_design.ToBlueprint());
        // Forging files back over the carried piece only when it came from the carried list.
        _modifying = carried ? item : null;
        // The bench ledger starts from the blocks already in the opened piece, not from zero.
        BenchSession.Tally(_design.FilledCells().Select(c => c.Material));
        // Only a carried piece sets a baseline; a pattern on the shelf does not.
        if (carried)
            BenchSession.TakeBaseline();
        else
            BenchSession.ClearBaseline();
    }

    /// <summary>Leave the current design unsaved.</summary>
    private void DiscardDesign()
    {
        _liveModel?.Dispose();
        _liveModel = null;
        _design = null;
        _editing = null;
        ForgetName();
        _shelf = null;
        _confirmingRestart = false;
        _showLoadList = false;
        // With the design cleared, HasUnsavedWork is false whatever this holds. Resetting it keeps
        // a stale print from carrying over.
        _savedPrint = "";
    }

    /// <summary>
    /// Save the design under its own name without forging it.
    /// </summary>
    private void SaveDesignOnly()
    {
        if (_design == null)
        {
            SaveSound.NotKept();
            return;
        }
        if (!_design.StringTied)
        {
            Say(LooseString, 3f, bad: true);
            SaveSound.NotKept();
            return;
        }
        ItemDatabase shelf = SaveShelf;
        ItemDefinition result;
        // Saving an opened design rewrites its own record when that record is still on the shelf.
        // Otherwise the new record takes the old id, so a later save lands on the same row.
        if (_editing != null && shelf.Find(_editing.Id) is { } existing)
        {
            result = existing;
            _design.ApplyTo(result);
        }
        else
        {
            result = _design.ToItemDefinition();
            if (_editing != null)
                result.Id = _editing.Id;
        }
        ApplyName(result);
        shelf.Save(result);
        // Only a successful save moves the saved fingerprint. Refused saves above leave the work
        // marked unsaved.
        _savedPrint = ForgeChrome.Fingerprint(_design.ToBlueprint());
        Say("DESIGN SAVED - IT IS YOURS TO MAKE AGAIN", InTheWaySeconds, bad: false);
        SaveSound.Kept();
    }

    /// <summary>Verify-only hook: the bench's Save Design verb without a mouse.</summary>
    internal void SaveDesignForChecks() => SaveDesignOnly();

    /// <summary>Verify-only hook: the bench's CRAFT verb without a mouse.</summary>
    internal void CraftForChecks() => TryCraft();

    /// <summary>Verify-only hook: open a named design without a mouse.</summary>
    internal void StartDesignForChecks(ForgeWeaponKind kind) => StartDesign(kind);

    /// <summary>Verify-only probe: the live design.</summary>
    internal ForgeDesign DesignForChecks => _design;

    /// <summary>Verify-only: the LOAD DESIGNS list's own selection path. Returns the design it
    /// opened, or null.</summary>
    internal ItemDefinition PickForChecks(bool carried, Func<ItemDefinition, bool> which)
    {
        OpenList(carried);
        var list = carried ? Carried() : Editable();
        int target = list.FindIndex(item => which(item));
        if (target < 0)
            return null;
        _loadSelected = target;
        OpenIndex(target);
        // This returns the design only when opening actually took that exact item, so a refused
        // open reports null.
        return ReferenceEquals(_editing, list[target]) ? list[target] : null;
    }

    /// <summary>
    /// Hand the finished design back to the bench via <see cref="ForgeCompleted"/>.
    /// </summary>
    private void FinalizeForge()
    {
        // The same three rules as TrySaveWork apply here. This call is a no-op for anything those
        // checks would refuse, so TryCraft cannot bypass them.
        if (_design == null || !_design.Keepable || !_design.StringTied)
            return;

        // Editing an existing design replaces that record in place.
        bool continuing = _editing != null;
        ItemDatabase shelf = SaveShelf;
        ItemDefinition result;
        // The record is updated in place only while it is still on the shelf. If the edited
        // pattern has gone from this table, a fresh record is written and the result is no longer
        // treated as a continuation.
        if (_editing != null && shelf.Find(_editing.Id) is { } existing)
        {
            result = existing;
            _design.ApplyTo(result);
        }
        else
        {
            result = _design.ToItemDefinition();
            // A fresh record is not a rework in place, so the flag passed to ForgeCompleted is
            // false here.
            continuing = false;
        }
        ApplyName(result);

        // The carried piece is consumed before anything is saved, and _modifying is cleared at
        // once. A second forge therefore cannot consume it again.
        ItemDefinition carried = _modifying;
        if (carried != null)
            BenchSession.ConsumeModified(carried);
        _modifying = null;

        shelf.Save(result);

        ItemDefinition delivered = result;
        if (BenchSession.Active)
        {
            // A carried piece is reworked over itself; otherwise the crafted piece is a copy of
            // the pattern, which stays on the shelf as it was.
            if (carried != null)
            {
                _design.ApplyTo(carried);
                ApplyName(carried);
                delivered = carried;
            }
            else
            {
                // Crafting a pattern hands over a clone, so later changes to the crafted piece
                // never reach the saved pattern.
                delivered = result.Clone();
            }
            // At the bench the flag is always false. It reports a rework in place only away from
            // the bench.
            continuing = false;
        }

        _liveModel?.Dispose();
        _liveModel = null;

        _design = null;
        _editing = null;
        ForgetName();
        _shelf = null;
        _confirmingRestart = false;
        _showLoadList = false;

        // The event fires last, after the editor is reset. Handlers see the forge back on its
        // entry panel and may start a new design safely.
        ForgeCompleted?.Invoke(delivered, continuing);
    }

    // ── UI ──

    public void Draw(int width, int height)
    {
        // The bench bill is recounted every frame from the blocks on the canvas. Any add, remove
        // or repaint shows up without further bookkeeping.
        if (_design != null)
            BenchSession.Tally(_design.FilledCells().Select(c => c.Material));
        // At the bench the scene is already dimmed.
        if (!BenchSession.Active)
            _w.Dimmer(width, height);

        if (_design == null)
        {
            if (_showLoadList)
                DrawLoadList(width);
            else
                DrawEntryPanel(width);
        }
        else
            DrawEditor(width, height);

        if (_notice.Showing)
        {
            // At the bench the notice sits in a fixed spot. Elsewhere it sits just under the
            // chrome header.
            float noticeY = BenchSession.Active ? 72f : ForgeChrome.Height + 4f;
            ForgeChrome.Notice(_w, ForgeChrome.PanelX(width), noticeY, 1600f, _notice.Text, _notice.Alpha, _noticeBad);
        }
    }

    /// <summary>The entry panel: shapes to start from, loading, modifying and salvaging.</summary>
    private void DrawEntryPanel(int width)
    {
        float px = (width - 520f) * 0.5f;
        float py = 260f;
        _w.Ui.Rect(px, py, 520f, 568f, Widgets.Panel);
        _w.Ui.RectOutline(px, py, 520f, 568f, 1f, Widgets.Border);

        _w.Label(px + 12f, py + 12f, 3, "WHAT ARE YOU MAKING", Widgets.White);
        _w.Ui.Rect(px + 1f, py + 48f, 518f, 1f, Widgets.Border);

        int taughtShapes = Shapes.Count(s => Trainings.MayMake(s.Kind));
        ForgeChrome.Heading(_w, px + 12f, py + 64f, 496f, "SHAPES", $"{taughtShapes} OF {Shapes.Length} TAUGHT");
        float sy = py + 88f;
        foreach (var (kind, label, glyph) in Shapes)
        {
            var captured = kind;
            bool taught = Trainings.MayMake(kind);
            ForgeChrome.EntryRow(_w, px + 12f, sy, 496f, glyph, label,
                () => StartDesign(captured), taught, taught ? "" : "NOT TAUGHT", Widgets.WarnText);
            sy += 40f;
        }

        ForgeChrome.Heading(_w, px + 12f, py + 376f, 496f, "OR", "");
        sy = py + 400f;
        bool hasDesigns = Editable().Count > 0;
        var player = BenchSession.Player;
        bool canSalvage = player != null && Salvage.UnlockedFor(player);
        if (hasDesigns)
        {
            // This counts the same list again, so the badge matches what LOAD DESIGNS will show.
            int count = Editable().Count;
            ForgeChrome.EntryRow(_w, px + 12f, sy, 496f, Icon.Sort, "LOAD DESIGNS",
                () => OpenList(false), true, $"{count} SAVED");
            sy += 40f;
        }
        if (BenchSession.Active)
        {
            // A carried piece of forge output may be made over at the bench.
            ForgeChrome.EntryRow(_w, px + 12f, sy, 496f, Icon.Equip, "MODIFY WHAT YOU CARRY",
                () => OpenList(true), true);
            sy += 40f;
        }
        if (canSalvage)
        {
            ForgeChrome.EntryRow(_w, px + 12f, sy, 496f, Icon.Salvage, "SALVAGE A PIECE",
                () => SalvageRequested?.Invoke(), true);
        }

        _w.Button(px + 12f, py + 520f, 496f, 32f, "BACK",
            () => CloseRequested?.Invoke(), Widgets.PanelLight);
    }

    // ── LOAD DESIGNS ──

    private void OpenList(bool carried)
    {
        _showLoadList = true;
        _showingCarried = carried;
        _loadScroll = 0;
        _loadSelected = 0;
        _confirmingDelete = false;
    }

    private void DrawLoadList(int width)
    {
        var editable = _showingCarried ? Carried() : Editable();
        float px = (width - 800f) * 0.5f;
        const float py = 180f;
        _w.Ui.Rect(px, py, 800f, 720f, Widgets.Panel);
        _w.Ui.RectOutline(px, py, 800f, 720f, 1f, Widgets.Border);
        _w.Label(px + 12f, py + 12f, 3, _showingCarried ? "MODIFY WHAT YOU CARRY" : "LOAD DESIGNS", Widgets.White);
        _w.Ui.Rect(px + 1f, py + 48f, 798f, 1f, Widgets.Border);

        // Designs that cannot be built yet count as goals.
        int goals = editable.Count(i => Blueprints.Blocked(i) != null);
        ForgeChrome.Heading(_w, px + 12f, py + 64f, 776f,
            _showingCarried ? "IN YOUR BAG" : "YOUR PATTERNS",
            $"{editable.Count - goals} BUILDABLE - {goals} GOALS");

        // An empty list clamps both values to 0, so they never go negative. An index that survived
        // a delete or a shrinking list is pulled back inside it.
        _loadScroll = Math.Clamp(_loadScroll, 0, Math.Max(0, editable.Count - 1));
        _loadSelected = Math.Clamp(_loadSelected, 0, Math.Max(0, editable.Count - 1));

        if (editable.Count == 0)
        {
            _w.Label(px + 12f, py + 96f, 2, "NOTHING HERE", Widgets.Dim);
            _w.Label(px + 12f, py + 120f, 1,
                _showingCarried ? "NOTHING YOU CARRY HAS A DESIGN INSIDE IT" : "YOU HAVE NOT SAVED A DESIGN YET",
                Widgets.Dim);
            if (_showingCarried)
                _w.Label(px + 12f, py + 136f, 1,
                    "ONLY WEAPONS BUILT AT A BENCH CAN BE TAKEN APART AGAIN", Widgets.Dim);
        }

        // Buildable rows are short; a goal row is taller to carry its reason.
        const float rowHeight = 44f;
        const float buildableRowHeight = 28f;
        float iy = py + 88f;
        int visible = 0;
        // Rows stop where the next one would cross the list's floor.
        const float listFloor = py + 608f;
        // Rows differ in height: a buildable row is 28 px and a goal row is 44 px. The number that
        // fit therefore depends on which designs follow the scroll position, and visible is
        // counted rather than computed.
        for (int index = _loadScroll; index < editable.Count; index++)
        {
            var item = editable[index];
            string blocked = Blueprints.Blocked(item);
            float rh = blocked == null ? buildableRowHeight : rowHeight;
            // The row that would cross the floor is not drawn at all, so it is never clipped.
            if (iy + rh > listFloor)
                break;
            DrawDesignRow(px + 12f, iy, 768f, rh, item, blocked, index == _loadSelected, index);
            iy += rh;
            visible++;
        }
        ForgeChrome.Track(_w, px + 780f, py + 88f, 520f, Math.Max(1, visible),
            editable.Count, _loadScroll);

        // A goal cannot be opened.
        bool canAct = editable.Count > 0;
        // The guard on canAct keeps an empty list from being indexed. _loadSelected has already
        // been clamped into range above.
        bool drawable = canAct && Blueprints.Blocked(editable[_loadSelected]) == null;
        ForgeChrome.ChromeButton(_w, px + 12f, 840f, 160f, 32f, Icon.Craft, "OPEN",
            () => OpenSelected(editable), enabled: drawable, tint: Widgets.Fade(Widgets.Accent, 0.14f), note: "");
        // A carried piece is not a file: nothing to delete.
        bool canDelete = canAct && !_showingCarried;
        ForgeChrome.ChromeButton(_w, px + 180f, 840f, 160f, 32f, null, _confirmingDelete ? "CONFIRM" : "DELETE",
            () => DeleteSelected(editable), enabled: canDelete, tint: Widgets.Danger);
        // CLONE opens the selected design as a new one under a copied name.
        ForgeChrome.ChromeButton(_w, px + 348f, 840f, 160f, 32f, null, "CLONE",
            () => CloneSelected(editable), enabled: canDelete, tint: Widgets.Fade(Widgets.Good, 0.18f));
        _w.Button(px + 628f, 840f, 160f, 32f, "BACK",
            () => { _showLoadList = false; _confirmingDelete = false; }, Widgets.PanelLight);
    }

    // CLONE: the selected design opened as a new design, named as a copy of the source, so
    // SAVE files it on its own row.
    private void CloneSelected(List<ItemDefinition> editable)
    {
        if (editable.Count == 0 || _showingCarried)
            return;
        var source = editable[Math.Clamp(_loadSelected, 0, editable.Count - 1)];
        // A goal cannot be cloned, just as it cannot be opened.
        if (Blueprints.Blocked(source) != null)
            return;
        StartEditing(source);
        // StartEditing set _editing to the source. Clearing it makes Save and Forge write a new
        // record instead of overwriting the source.
        _editing = null; // a copy shelves on its own row, never over the source
        // The copied name is used only when the design is saved. Until then, the header shows it
        // as the title.
        _name = AssetForgeScreen.Copied(source.Name);
        _confirmingDelete = false;
        Say("COPY - SAVE MAKES IT A SECOND DESIGN", InTheWaySeconds, bad: false);
    }

    /// <summary>Verify-only hook: the list's CLONE path. False when nothing cloned.</summary>
    internal bool CloneForChecks(Func<ItemDefinition, bool> which)
    {
        OpenList(false);
        var list = Editable();
        int target = list.FindIndex(item => which(item));
        if (target < 0)
            return false;
        _loadSelected = target;
        CloneSelected(list);
        return _design != null && _editing == null;
    }

    /// <summary>One design as a row in the LOAD DESIGNS list.</summary>
    private void DrawDesignRow(float x, float y, float width, float height, ItemDefinition item,
        string why, bool selected, int index)
    {
        bool drawable = why == null;
        bool row = drawable && _w.Hovered(x, y, width, height);

        // The selected row keeps its wash; otherwise the hovered one gets a lighter one.
        if (selected && drawable)
        {
            _w.Ui.Rect(x, y, width, height, Widgets.AccentSelect);
        }
        else if (row)
        {
            _w.Ui.Rect(x, y, width, height, Widgets.AccentWash);
        }

        // The left edge bar marks the selected or hovered row.
        _w.Ui.Rect(x, y, 3f, height - 1f,
            !drawable ? Widgets.Fade(Widgets.Border, 0.3f)
            : selected || row ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
        _w.Ui.Rect(x, y + height - 1f, width, 1f, Widgets.Fade(Widgets.Border, 0.35f));
        var name = drawable ? Widgets.White : Widgets.Fade(Widgets.Dim, 0.55f);

        var glyph = item.Forge?.Kind switch
        {
            ForgeWeaponKind.Axe => Icon.Harvesting,
            ForgeWeaponKind.Bow => Icon.Ammunition,
            ForgeWeaponKind.Musket => Icon.Damage,
            ForgeWeaponKind.Shield => Icon.Shield,
            ForgeWeaponKind.Pickaxe => Icon.Harvesting,
            _ => Icon.Weapon, // Sword, Spear
        };
        Icons.Draw(_w.Ui, glyph, x + 11f, y + (drawable ? 8f : 9f), 12f, name);
        _w.Label(x + 31f, y + (drawable ? 7f : 8f), 2, item.Name.ToUpperInvariant(), name);
        if (item.Quest)
        {
            float tagX = x + 31f + BitmapFont.Measure(item.Name.ToUpperInvariant(), 2) + 8f;
            _w.Label(tagX, y + (drawable ? 10f : 11f), 1, "(QUEST ITEM)", Widgets.Legend);
        }
        if (!drawable)
            _w.Label(x + 31f, y + 30f, 1, why, Widgets.WarnText);

        // The right edge: a chevron on an openable row, a goal chip otherwise.
        float edge = x + width - 12f;
        if (drawable)
        {
            ForgeChrome.Chevron(_w, edge - 12f, y + 8f, 12f, selected || row ? Widgets.Accent : Widgets.Dim);
            edge -= 22f;
        }
        else
        {
            float gw = _w.Chip(edge - (BitmapFont.Measure("A GOAL", 1) + 12f), y + 15f, "A GOAL", Widgets.WarnText);
            edge -= gw + 10f;
        }
        // A worn piece says so; otherwise the row names its kind.
        string mark = SlotOf(item) is not null ? "WORN" : item.Forge?.Kind.ToString().ToUpperInvariant() ?? "";
        if (mark.Length > 0)
            _w.LabelRight(edge, y + (height - 7f) / 2f, 1, mark, Widgets.Dim);

        if (!drawable)
            return;
        int captured = index;
        _w.Hot(x, y, width, height, () =>
        {
            // A click on an already selected row opens it. A click on any other row only selects
            // it and disarms delete.
            if (_loadSelected == captured)
                OpenIndex(captured);
            else
            {
                _loadSelected = captured;
                _confirmingDelete = false;
            }
        });
    }

    private void OpenSelected(List<ItemDefinition> editable) => OpenIndex(_loadSelected);

    private void OpenIndex(int index)
    {
        var list = _showingCarried ? Carried() : Editable();
        // The list is rebuilt here rather than taken from the caller, so an index that went stale
        // since drawing is rejected instead of thrown on.
        if (index < 0 || index >= list.Count)
            return;
        var item = list[index];
        // A goal cannot be opened, even by a direct call.
        if (Blueprints.Blocked(item) != null)
            return;
        StartEditing(item, carried: _showingCarried);
    }

    private void DeleteSelected(List<ItemDefinition> editable)
    {
        if (_showingCarried)
            return; // a carried piece is not a file
        if (_loadSelected < 0 || _loadSelected >= editable.Count)
            return;
        // Delete takes two presses: the first arms CONFIRM and the second deletes. Changing the
        // selection disarms it.
        if (!_confirmingDelete)
        {
            _confirmingDelete = true;
            return;
        }

        // The database refuses to delete a quest item.
        if (!Library.Delete(editable[_loadSelected]))
        {
            _confirmingDelete = false;
            Say("A QUEST ITEM CANNOT BE DELETED", 2f, bad: true);
            return;
        }
        _confirmingDelete = false;
        // After a delete, selection moves to the row above, stopping at 0, so it stays on a nearby
        // design.
        _loadSelected = Math.Max(0, _loadSelected - 1);
        Say("DESIGN DELETED", 2f, bad: false);
    }

    /// <summary>Editor view: the bench's header line, the material list on the left, the canvas
    /// in the middle and the live readout on the right.</summary>
    private void DrawEditor(int width, int height)
    {
        float panelX = ForgeChrome.PanelX(width);
        float workTop = ForgeChrome.Height;
        ForgeChrome.DrawPanel(_w, workTop);

        PublishHeaderLine();

        DrawMaterials(16f, workTop);
        DrawCanvas(ForgeChrome.CanvasLeft, workTop, width, height);
        DrawReadout(ForgeChrome.ReadoutX, workTop);
    }

    /// <summary>The design's name on the bench header line, or an invitation to name it. At the
    /// bench, clicking the line starts renaming.</summary>
    private void PublishHeaderLine()
    {
        // The title comes from the typed name, then the opened pattern's name, then the kind.
        string title = _name.Trim().Length > 0 ? _name.ToUpperInvariant()
            : _editing != null ? _editing.Name.ToUpperInvariant()
            : _design.Kind.ToString().ToUpperInvariant();
        // While renaming, the line shows the typed text with an underscore cursor, and an empty
        // name shows the cursor alone.
        ForgeChrome.BenchLine = _renaming
            ? (_name.Length > 0 ? _name.ToUpperInvariant() : "") + "_"
            : HasUnsavedWork
                ? title + " - UNSAVED CHANGES"
                : _name.Trim().Length > 0 || _editing != null
                    ? title
                    : title + " - CLICK TO NAME IT";
        if (BenchSession.Active)
            ForgeChrome.BenchLineAction = () => _renaming = true;
    }

    /// <summary>The material list down the left side: each material's name, what it brings to a
    /// hit and its durability per block.</summary>
    private void DrawMaterials(float x, float top)
    {
        var all = ForgeMaterials.ForKind(_design?.Kind ?? ForgeWeaponKind.Sword).ToList();
        int available = all.Count(m => ForgeMaterials.LockedFor(m) == null);

        ForgeChrome.Heading(_w, x, top + 16f, 300f, "MATERIALS", $"{available} / {all.Count}");
        float paletteTop = top + 40f;
        float paletteBottom = ForgeChrome.CanvasFloor - 40f;
        float paletteHeight = paletteBottom - paletteTop;
        _w.Ui.Rect(x, paletteTop, 292f, paletteHeight, Widgets.PanelLight);
        _w.Ui.RectOutline(x, paletteTop, 292f, paletteHeight, 1f, Widgets.Border);

        int visible = Math.Clamp((int)(paletteHeight / RowHeight), 1, all.Count);
        // The scroll is clamped so the last page of materials stays full. With 12 materials and 9
        // visible rows, the scroll runs from 0 to 3.
        _materialScroll = Math.Clamp(_materialScroll, 0, all.Count - visible);
        float py = paletteTop + 1f;
        foreach (var info in all.Skip(_materialScroll).Take(visible))
        {
            string why = ForgeMaterials.LockedFor(info);
            bool active = info.Material == _selectedMaterial;
            bool row = why == null && _w.Hovered(x + 1f, py, 290f, RowHeight);

            if (active)
            {
                _w.Ui.Rect(x + 1f, py, 290f, RowHeight, Widgets.AccentSelect);
            }
            else if (row)
            {
                _w.Ui.Rect(x + 1f, py, 290f, RowHeight, Widgets.AccentWash);
            }
            // The left edge bar marks the selected or hovered row.
            _w.Ui.Rect(x + 1f, py, 3f, RowHeight - 1f,
                why != null ? Widgets.Fade(Widgets.Border, 0.3f)
                : active || row ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            // A locked material's swatch and words are faded.
            _w.Ui.Rect(x + 1f, py + RowHeight - 1f, 290f, 1f, Widgets.Fade(Widgets.Border, 0.35f));

            var swatch = new Vector4(SceneRenderer.ParseHex(info.SwatchHex), 1f);
            _w.Ui.Rect(x + 12f, py + 14f, 16f, 16f, why == null ? swatch : Widgets.Fade(Widgets.Dim, 0.1f));
            _w.Ui.RectOutline(x + 12f, py + 14f, 16f, 16f, 1f, why == null ? Widgets.Border : Widgets.Fade(Widgets.Border, 0.45f));

            var nameTint = why == null ? Widgets.White : Widgets.Fade(Widgets.Dim, 0.55f);
            var sub = why == null ? Widgets.Dim : Widgets.Fade(Widgets.Dim, 0.45f);
            _w.Label(x + 36f, py + (why == null ? 15f : 8f), 2, info.Display.ToUpperInvariant(), nameTint);
            if (why != null)
                _w.Label(x + 36f, py + 29f, 1, "NEEDS " + why, Widgets.WarnText);
            _w.LabelRight(x + 227f, py + 18f, 1, FirstFigure(info), sub);
            _w.LabelRight(x + 281f, py + 18f, 1, $"{info.DurabilityPerBlock:0.#} DUR", sub);

            var captured = info.Material;
            if (why == null)
                _w.Hot(x + 1f, py, 290f, RowHeight, () => _selectedMaterial = captured);
            py += RowHeight;
        }

        ForgeChrome.Track(_w, x + 292f, paletteTop, paletteHeight, visible, all.Count, _materialScroll);

        // A selected material that is locked falls back to one that is not.
        bool stocked = ForgeMaterials.LockedFor(ForgeMaterials.Get(_selectedMaterial)) == null;
        // This runs after the rows are drawn, so a material locked since the last frame is
        // replaced on the next frame's rows.
        if (!stocked)
            _selectedMaterial = ForgeMaterials.FallbackFor(all);

        DrawPlacing(x);
    }

    // The material's headline figure: block chance on a shield, damage per block otherwise.
    private string FirstFigure(ForgeMaterialInfo info) =>
        _design?.Kind == ForgeWeaponKind.Shield
            ? $"{Shields.BlockOf(CombatTuning.Current) * 100f:0}% BLK"
            : $"{info.DamagePerBlock:0.#} DMG";

    /// <summary>What an added block will be, named below the material list.</summary>
    private void DrawPlacing(float x)
    {
        float blockY = 944f;
        var selected = ForgeMaterials.Get(_selectedMaterial);
        _w.Ui.Rect(x, blockY, 300f, 56f, Widgets.Fade(Widgets.Accent, 0.14f));
        _w.Ui.RectOutline(x, blockY, 300f, 56f, 1f, Widgets.Accent);
        _w.Label(x + 12f, blockY + 10f, 1, "PLACING", Widgets.Accent);
        _w.Ui.Rect(x + 12f, blockY + 28f, 16f, 16f, new Vector4(SceneRenderer.ParseHex(selected.SwatchHex), 1f));
        _w.Ui.RectOutline(x + 12f, blockY + 28f, 16f, 16f, 1f, Widgets.Border);
        _w.Label(x + 36f, blockY + 29f, 2, selected.Display.ToUpperInvariant(), Widgets.White);
        _w.LabelRight(x + 288f, ForgeChrome.CanvasFloor + 8f, 1,
            $"{FirstFigure(selected)} - {selected.DurabilityPerBlock:0.#} DUR", Widgets.Dim);
    }

    /// <summary>
    /// The canvas: the layer tabs, the key line, the string rail and the hole, with the design
    /// drawn as solid blocks. Left click adds a block on the active layer; right click removes one.
    /// </summary>
    private void DrawCanvas(float x, float top, int width, int height)
    {
        var d = _design;
        float tabsX = x, tabY = top + 16f, tabW = 120f, tabH = 36f;
        for (int i = 0; i < LayerTabs.Length; i++)
        {
            var (layer, name) = LayerTabs[i];
            // Tabs sit edge to edge. The line drawn after the loop continues the tabs' underline
            // across the rest of the canvas width.
            float bx = tabsX + i * (tabW + 0f);
            bool selected = layer == _selectedLayer;
            bool row = !selected && _w.Hovered(bx, tabY, tabW, tabH);
            var captured = layer;

            _w.Ui.Rect(bx, tabY, tabW, tabH, selected ? Widgets.PanelLight : Widgets.Shade);
            if (selected)
                _w.Ui.RectOutline(bx, tabY, tabW, tabH, 1f, Widgets.Border);

            // A strip along the tab's foot: thick on the selected layer, accented when hovered.
            float yoke = (selected ? 3f : 1f);
            _w.Ui.Rect(bx, tabY + tabH - yoke, tabW - 2f, yoke, selected || row ? Widgets.Accent : Widgets.Border);
            _w.LabelCentred(bx + tabW / 2f, tabY + 11f, 2, name, selected || row ? Widgets.White : Widgets.Dim);
            _w.Hot(bx, tabY, tabW, tabH, () => _selectedLayer = captured);
        }
        _w.Ui.Rect(tabsX + LayerTabs.Length * (tabW + 0f), tabY + tabH - 1f,
            ForgeChrome.CanvasSpan - LayerTabs.Length * (tabW + 0f), 1f, Widgets.Border);

        float holeY = top + 76f;
        float holeH = ForgeChrome.CanvasFloor - holeY;

        // The canvas key, right above where it is used.
        _w.Ui.Rect(x, top + 52f, ForgeChrome.CanvasSpan, 24f, Widgets.PanelLight);
        _w.Ui.RectOutline(x, top + 52f, ForgeChrome.CanvasSpan, 24f, 1f, Widgets.Border);
        _w.Label(x + 12f, top + 60f, 1,
            "LEFT CLICK ADDS A BLOCK - RIGHT CLICK REMOVES - THE DEPTH TABS PICK THE PLANE", Widgets.Dim);

        // The band left of the hole carries the bow's string rail.
        _w.Ui.Rect(x, holeY, 56f, holeH, Widgets.PanelLight);
        _w.Ui.RectOutline(x, holeY, 56f, holeH, 1f, Widgets.Border);
        if (d.Kind == ForgeWeaponKind.Bow)
            DrawStringRail(d, x, holeY);
        float holeX = x + 56f;
        float holeW = ForgeChrome.CanvasSpan - 56f;
        CanvasRect = (holeX, holeY, holeW, holeH);
        _w.Ui.Rect(holeX, holeY, holeW, holeH, new Vector4(0.008f, 0.012f, 0.02f, 0.35f));
        _w.Ui.RectOutline(holeX, holeY, holeW, holeH, 1f, Widgets.Border);
        DrawHoleCorners(holeX, holeY, holeW, holeH);

        DrawGrid(d, holeX, holeY, holeW, holeH, width, height);
        DrawStateChips(d, holeX, holeY + holeH);
    }

    /// <summary>
    /// The bow's string rail: a plus and a minus with the string length between them.
    /// </summary>
    private void DrawStringRail(ForgeDesign design, float x, float y)
    {
        float cx = x + 28f;
        StringPlusForChecks = new Vector2(cx, y + 48f);
        StringMinusForChecks = new Vector2(cx, y + 138f);
        _w.LabelCentred(cx, y + 12f, 1, "STRING", Widgets.Dim);
        // Plus is enabled only while some trim remains to give back.
        RailGlyph(x + 8f, y + 28f, "+", LengthenString, design.StringTrim > 0,
            new Widgets.TipText("LONGER STRING", "A CELL BACK ON EACH END. FEWER ARROWS, HARDER ONES. IT CANNOT GROW INTO A BLOCK.",
                WhyNot: "THE STRING IS ALREADY AT FULL LENGTH"));
        _w.LabelCentred(cx, y + 78f, 3, $"{design.StringLength}", Widgets.White);
        _w.LabelCentred(cx, y + 104f, 1, $"OF {design.FullStringLength}", Widgets.Dim);
        // Minus is enabled only while the trim is under 4. This caps how short the rail lets the
        // string become.
        RailGlyph(x + 8f, y + 118f, "-", ShortenString, design.StringTrim < 4,
            new Widgets.TipText("SHORTER STRING", "A CELL OFF EACH END. MORE ARROWS, SOFTER ONES - THE SAME DAMAGE A SECOND.",
                WhyNot: "THE STRING IS AS SHORT AS IT GOES"));
    }

    /// <summary>
    /// One rail button. The tip is registered even while the button is disabled.
    /// </summary>
    private void RailGlyph(float x, float y, string glyph, Action action, bool enabled, Widgets.TipText tip)
    {
        _w.Tip(x, y, 40f, 40f, tip, dead: !enabled);
        bool row = enabled && _w.Hovered(x, y, 40f, 40f);
        _w.Ui.Rect(x, y, 40f, 40f, !enabled ? Widgets.Panel : row ? Widgets.AccentWash : Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, 40f, 40f, 1f,
            !enabled ? Widgets.Fade(Widgets.Border, 0.45f) : row ? Widgets.Accent : Widgets.Border);
        _w.LabelCentred(x + 20f, y + 9.5f, 3, glyph, !enabled ? Widgets.Fade(Widgets.Dim, 0.5f) : row ? Widgets.White : Widgets.Dim);
        if (enabled)
            _w.Hot(x, y, 40f, 40f, action);
    }

    /// <summary>Shorten the string by a cell on each end; says so when that leaves its ends
    /// loose.</summary>
    private void ShortenString()
    {
        var d = _design;
        if (d == null) return;
        bool wasTied = d.StringTied;
        if (!d.TryShortenString())
            return;
        MarkDirty();
        _inTheWayFor = 0f;
        // The player is warned only on the change from tied to loose. Shortening a string that was
        // already loose stays silent.
        if (wasTied && !d.StringTied)
            Say("THE STRING'S ENDS ARE LOOSE - BUILD THE LIMBS OUT TO MEET THEM", InTheWaySeconds, bad: false);
    }

    /// <summary>Lengthen the string. Blocks standing where it wants to go are marked red for
    /// two and a half seconds.</summary>
    private void LengthenString()
    {
        var d = _design;
        if (d == null) return;
        if (d.TryLengthenString(out var blocking))
        {
            MarkDirty();
            _inTheWayFor = 0f;
            return;
        }
        // A failed lengthen with no blocking cells has no red cells to show. It is refused
        // silently, with no sound or notice.
        if (blocking.Count == 0)
            return;
        // The blocking cells are kept for the pulse in DrawZoneGuides and are shown only while
        // _inTheWayFor is above zero.
        _inTheWay = blocking;
        _inTheWayFor = InTheWaySeconds;
        Sfx.Play("ui_deny", AudioTuning.Current.UiVolume, 1f);
        Say(StringInTheWay, InTheWaySeconds, bad: true);
    }

    /// <summary>Verify-only: the centres of the string rail's two buttons, set each frame it
    /// draws.</summary>
    internal Vector2 StringPlusForChecks { get; private set; }
    internal Vector2 StringMinusForChecks { get; private set; }
    /// <summary>
    /// This reads -1 when no design is open, which is not a valid trim.
    /// </summary>
    internal int StringTrimForChecks => _design?.StringTrim ?? -1;

    /// <summary>The notice line's text and whether it is a bad one.</summary>
    internal (string Text, bool Bad) NoticeForChecks =>
        (_notice.Showing ? _notice.Text : "", _noticeBad);

    /// <summary>The cells drawn red this frame.</summary>
    internal IReadOnlyList<(int X, int Y)> InTheWayForChecks =>
        _inTheWayFor > 0f ? _inTheWay : Array.Empty<(int, int)>();

    private void DrawHoleCorners(float x, float y, float w, float h)
    {
        var cyan = Widgets.Accent;
        _w.Ui.Rect(x, y, 16f, 2f, cyan);
        _w.Ui.Rect(x, y, 2f, 16f, cyan);
        _w.Ui.Rect(x + w - 16f, y, 16f, 2f, cyan);
        _w.Ui.Rect(x + w - 2f, y, 2f, 16f, cyan);
        _w.Ui.Rect(x, y + h - 2f, 16f, 2f, cyan);
        _w.Ui.Rect(x, y + h - 16f, 2f, 16f, cyan);
        _w.Ui.Rect(x + w - 16f, y + h - 2f, 16f, 2f, cyan);
        _w.Ui.Rect(x + w - 2f, y + h - 16f, 2f, 16f, cyan);
    }

    /// <summary>
    /// The shape the chips name, from what is built rather than only from its kind.
    /// </summary>
    internal static string ShapeChipText(ForgeDesign design) =>
        design.Kind == ForgeWeaponKind.Musket
            ? GunClassText(design)
            : DualPairs.MicroName(design.MicroFamily, design.ItemArchetype)
              ?? (design.Kind == ForgeWeaponKind.Axe && design.ItemArchetype == Archetype.Hammer ? "HAMMER"
                 : design.Kind.ToString().ToUpperInvariant());

    // A barrel under half the length makes a pistol.
    internal static string GunClassText(ForgeDesign design) =>
        design.BarrelExtentFraction() < 0.5f ? "PISTOL" : "MUSKET";

    private void DrawStateChips(ForgeDesign design, float holeX, float holeBottom)
    {
        float cx = holeX + 12f, cy = holeBottom - 32f;
        cx += ForgeChrome.StateChip(_w, cx, cy, ShapeChipText(design), false) + 6f;
        cx += ForgeChrome.StateChip(_w, cx, cy, $"{design.Width} X {design.Height}", false) + 6f;
        cx += ForgeChrome.StateChip(_w, cx, cy, $"{design.BlockCount()} BLOCKS", false) + 6f;
        ForgeChrome.StateChip(_w, cx, cy, "PLACING " + ForgeMaterials.Get(_selectedMaterial).Display.ToUpperInvariant(), true);
    }

    private void DrawGrid(ForgeDesign design, float holeX, float holeY, float holeW, float holeH,
        int width, int height)
    {
        // The cell is the largest square that fits both ways, after reserving 280 px of the hole's
        // width for the preview and margins and 56 px of its height for the chips. It is then
        // clamped to 8..34 and floored so that cells land on whole pixels. For example, a 668 px
        // wide hole with a 10-wide design gives (668 - 280) / 10 = 38.8, which clamps to 34.
        float cell = MathF.Min((holeW - 240f - 40f) / design.Width, (holeH - 56f) / design.Height);
        cell = MathF.Floor(Math.Clamp(cell, 8f, 34f));
        float gridW = design.Width * cell, gridH = design.Height * cell;
        float originX = holeX + 24f;
        float originY = holeY + (holeH - gridH) / 2f;

        // Row 0 is the bottom of the grid, so rows are counted up from the floor. With a height of
        // 12 and a 30 px cell, row 0 sits at originY + 330 and row 11 at originY.
        float CellTop(int gy) => originY + (design.Height - 1 - gy) * cell;

        for (int gy = 0; gy < design.Height; gy++)
        {
            float cellY = CellTop(gy);

            for (int gx = 0; gx < design.Width; gx++)
            {
                float cellX = originX + gx * cell;
                DrawCell(design, cellX, cellY, cell, gx, gy, design.IsHandleCell(gx, gy));
            }
        }

        DrawZoneGuides(design, originX, originY, gridW, gridH, cell);
        DrawMicroMeasure(design, originX, originY, gridW, cell);

        // The live preview turns in the space right of the grid.
        float previewX = originX + gridW + 24f;
        float rightEdge = holeX + holeW - 20f;
        float cx = (previewX + rightEdge) / 2f, cy = holeY + holeH / 2f;
        // This converts the preview centre from pixels to normalised device coordinates, with y
        // flipped because screen y grows downward. A centre of (960, 540) on a 1920x1080 screen
        // gives (0, 0).
        PreviewNdc = (cx / width * 2f - 1f, 1f - cy / height * 2f);
        _turn.SetHole(previewX, holeY, rightEdge - previewX, holeH);
        _turn.DrawReset(_w, _w.Hot, rightEdge - 124f, holeY + holeH - 40f, 120f, 28f);
    }

    /// <summary>The guides drawn around the grid: the shield's grip, the bow's string, the
    /// handle column or the handle rows, with their labels.</summary>
    private void DrawZoneGuides(ForgeDesign design, float originX, float originY,
        float gridW, float gridH, float cell)
    {
        float CellTop(int row) => originY + (design.Height - 1 - row) * cell;

        if (design.Kind == ForgeWeaponKind.Shield)
        {
            var (gipTop, gipBottom) = ForgeDesign.ShieldGripRows(design.Height);
            // The GRIP label is centred on the grip rows. It starts at the lower grip row's top,
            // adds half the span of the grip rows, and subtracts 6 px, about half the label's
            // height.
            float bearing = originY + (design.Height - 1 - gipBottom) * cell
                + (gipBottom - gipTop + 1) * cell / 2f - 6f;
            _w.Label(originX + gridW + 8f, bearing, 1, "GRIP", Widgets.Dim);
            _w.Label(originX, originY - 14f, 1,
                "THE FACE - FRONT LAYER FACES THE BLOW", Widgets.Dim);
            return;
        }
        if (design.Kind == ForgeWeaponKind.Bow)
        {
            var gold = new Vector4(0.95f, 0.92f, 0.8f, 1f);
            float spineX = originX + (design.StringColumn + 0.5f) * cell - 1f;
            float topWall = CellTop(design.StringTopRow), botWall = CellTop(design.StringBottomRow) + cell - 2f;
            // A shortened string shows its full run faintly behind it.
            if (design.StringTrim > 0)
            {
                float fullTop = CellTop(ForgeDesign.BowStringTopRow(design.Height)), fullBot = CellTop(3) + cell - 2f;
                _w.Ui.Rect(spineX, fullTop, 2f, topWall - fullTop, Widgets.Fade(gold, 0.14f));
                _w.Ui.Rect(spineX, botWall, 2f, fullBot - botWall, Widgets.Fade(gold, 0.14f));
            }
            _w.Ui.Rect(spineX, topWall, 2f, botWall - topWall, Widgets.Fade(gold, 0.55f));
            // The string's ends: gold when tied, red and labelled LOOSE when not.
            foreach (var (cellY, highEnd) in new (float CellY, bool High)[]
                { (topWall, true), (botWall, false) })
            {
                bool tied = design.StringEndTied(highEnd);
                _w.Ui.Rect(spineX - 3f, cellY - 2f, 8f, 4f,
                    tied ? Widgets.Fade(gold, 0.8f) : Widgets.DangerText);
                // A loose end is labelled beside the grid at that end's height, so the player sees
                // which end needs a block.
                if (!tied)
                    _w.Label(originX + gridW + 8f, cellY - 3f, 1, "LOOSE", Widgets.DangerText);
            }
            // Blocks that stopped the string from lengthening pulse red while they fade.
            if (_inTheWayFor > 0f)
            {
                // t runs from 1 to 0 over the 2.5 seconds, so the red fill and outline fade
                // together. The cosine at 14 rad/s makes the outline pulse about twice a second on
                // top of that fade.
                float t = _inTheWayFor / InTheWaySeconds;
                float pulse = 0.5f + 0.5f * MathF.Cos(_inTheWayFor * 14f);
                foreach (var (bx, by) in _inTheWay)
                {
                    float ccx = originX + bx * cell, ccy = CellTop(by);
                    _w.Ui.Rect(ccx, ccy, cell - 2f, cell - 2f, Widgets.Fade(Widgets.Danger, 0.45f * t));
                    _w.Ui.RectOutline(ccx, ccy, cell - 2f, cell - 2f, 2f, Widgets.Fade(Widgets.DangerText, t * (0.4f + 0.6f * pulse)));
                }
            }
            _w.Label(originX + gridW + 8f, topWall + (botWall - topWall) / 2f - 6f, 1,
                "STRING", Widgets.Dim);
            _w.Label(originX, originY - 14f, 1, "EACH STRING END MUST TOUCH A BLOCK", Widgets.Dim);
            return;
        }

        // Axes and firearms have a vertical handle column.
        if (design.Kind is ForgeWeaponKind.Axe or ForgeWeaponKind.Musket)
        {
            // The guide sits on the boundary after the last handle column, between handle and
            // blade, or between stock and barrel.
            float column = originX + design.HandleColumns * cell;
            _w.Ui.Rect(column - 1f, originY - 4f, 2f, gridH + 8f, Widgets.Fade(Widgets.White, 0.25f));
            bool gun = design.Kind == ForgeWeaponKind.Musket;
            _w.Label(originX, originY - 14f, 1, gun ? "STOCK" : "HANDLE", Widgets.Dim);
            _w.LabelRight(originX + gridW, originY - 14f, 1, gun ? "BARREL" : "BLADE", Widgets.Dim);
            return;
        }

        // The handle rows are the bottom rows, so the guide sits HandleRows cells above the grid's
        // floor.
        float handleY = originY + (design.Height - design.HandleRows) * cell;
        _w.Ui.Rect(originX - 4f, handleY - 1f, gridW + 8f, 2f, Widgets.Fade(Widgets.White, 0.25f));
        _w.Label(originX + gridW + 8f, handleY + design.HandleRows * cell / 2f - 6f,
            1, "HANDLE", Widgets.Dim);
        _w.Label(originX, originY - 14f, 1, design.Kind == ForgeWeaponKind.Pickaxe ? "HEAD" : "BLADE", Widgets.Dim);
    }

    /// <summary>The measure beside the grid that spans the blade's run, with its row count and,
    /// when the design is or nearly is the small form, its name.</summary>
    private void DrawMicroMeasure(ForgeDesign design, float originX, float originY, float gridW,
        float cell)
    {
        if (design.RuleFamily == BladeFamily.None)
            return;
        var (microBottom, microTop) = design.MicroExtent;
        // An empty or inverted extent means there is no run to measure, so nothing is drawn.
        if (microTop < microBottom)
            return;
        bool axe = design.RuleFamily == BladeFamily.Axe;
        bool defined = design.MicroFamily != BladeFamily.None;
        var tint = defined ? Widgets.GoodText
            : design.IsNearMicro ? Widgets.WarnText : Widgets.Dim;
        float measureX = originX + gridW + 8f;
        // The top edge of the measure is microTop's cell top. The bottom edge is the bottom of
        // microBottom's cell, less 2 px for the cell gap. The bar therefore covers whole cells.
        float measureTop = originY + (design.Height - 1 - microTop) * cell;
        float measureBottom = originY + (design.Height - microBottom) * cell - 2f;
        _w.Ui.Rect(measureX, measureTop, 2f, measureBottom - measureTop, tint);
        _w.Ui.Rect(measureX, measureTop, 7f, 2f, tint);
        _w.Ui.Rect(measureX, measureBottom - 2f, 7f, 2f, tint);
        int run = design.MicroRows;
        string rows;
        if (!axe)
            rows = $"BLADE {run} {(run == 1 ? "ROW" : "ROWS")}";
        else rows = $"{run} {(run == 1 ? "ROW" : "ROWS")} END TO END";
        float midY = (measureTop + measureBottom) / 2f;
        if (defined || design.IsNearMicro)
        {
            string name = MicroWord(design);
            _w.Label(measureX + 14f, midY - 11f, 1, rows, tint);
            _w.Label(measureX + 14f, midY + 1f, 1, defined
                ? name
                : $"{name} IS {design.MicroRowsAtMost} OR LESS", tint);
        }
        else
            _w.Label(measureX + 14f, midY - 3f, 1, rows, tint);
    }

    private static string MicroWord(ForgeDesign design)
        => DualPairs.MicroName(design.RuleFamily, design.ItemArchetype) ?? "DAGGER";

    /// <summary>One canvas cell: a block on the active layer, a placeable empty cell, or an
    /// empty cell that cannot take a block.</summary>
    private void DrawCell(ForgeDesign design, float cellX, float cellY, float cellSize,
        int gx, int gy, bool handleRow)
    {
        if (design.At(gx, gy, _selectedLayer) is { } block)
        {
            var tint = new Vector4(SceneRenderer.ParseHex(ForgeMaterials.Get(block.Material).SwatchHex), 1f);
            _w.Ui.Rect(cellX, cellY, cellSize - 2f, cellSize - 2f, tint);

            // A core cell cannot be removed, only repainted; any other block can be removed.
            // Left click repaints a block in another material.
            if (block.IsCore)
            {
                _w.Ui.RectOutline(cellX, cellY, cellSize - 2f, cellSize - 2f, 1f, Widgets.Fade(Widgets.White, 0.6f));
            }
            else
            {
                // Right click removes a block and left click repaints it, so one cell can carry
                // both handlers. A core block gets only the repaint handler.
                _w.HotRight(cellX, cellY, cellSize - 2f, cellSize - 2f, () =>
                {
                    if (design.TryRemove(gx, gy, _selectedLayer, out _))
                        MarkDirty();
                });
            }
            // The repaint handler is registered only when the click would change the material.
            // Clicking a block in the material already selected therefore does nothing.
            if (block.Material != _selectedMaterial)
            {
                _w.Hot(cellX, cellY, cellSize - 2f, cellSize - 2f, () =>
                {
                    if (design.TryRepaint(gx, gy, _selectedLayer, _selectedMaterial))
                    {
                        MarkDirty();
                        Struck?.Invoke();
                    }
                });
            }
        }
        else
        {
            // An empty cell is clickable only where the design allows a block on the active layer.
            // An empty handle cell that cannot take a block is tinted as a warning rather than
            // greyed out.
            bool hasSupport = design.CanPlace(gx, gy, _selectedLayer);
            bool row = _w.Hovered(cellX, cellY, cellSize - 2f, cellSize - 2f);
            Vector4 tint = hasSupport
                ? (row ? Widgets.Fade(Widgets.Accent, 0.45f) : Widgets.Fade(Widgets.Good, 0.55f))
                : (handleRow ? Widgets.Fade(Widgets.Warn, 0.45f) : Widgets.Fade(Widgets.Border, 0.28f));
            _w.Ui.Rect(cellX, cellY, cellSize - 2f, cellSize - 2f, tint);
            if (hasSupport)
            {
                _w.Hot(cellX, cellY, cellSize - 2f, cellSize - 2f, () =>
                {
                    if (design.TryPlace(gx, gy, _selectedLayer, _selectedMaterial))
                    {
                        MarkDirty();
                        Struck?.Invoke();
                    }
                });
            }
        }

        // Small swatches in the cell's corner show which layers are filled, the active layer
        // in a white ring.
        DrawLayerDots(design, cellX, cellY, cellSize, gx, gy);
    }

    private void DrawLayerDots(ForgeDesign design, float cellX, float cellY, float cellSize,
        int gx, int gy)
    {
        // The dots scale with the cell but never shrink below 3 px. A 34 px cell gives 6.12 px
        // dots, and an 8 px cell gives 3 px dots.
        float dot = MathF.Max(3f, cellSize * 0.18f);
        float gap = 1f;
        for (int i = 0; i < LayerTabs.Length; i++)
        {
            var layer = LayerTabs[i].Layer;
            // The dots follow the tab order, back, middle and front from left to right. The active
            // layer's dot is ringed even when that layer is empty.
            float dx = cellX + 1f + i * (dot + gap);
            float dy = cellY + 1f;
            if (design.At(gx, gy, layer) is { } block)
            {
                var tint = new Vector4(SceneRenderer.ParseHex(ForgeMaterials.Get(block.Material).SwatchHex), 1f);
                _w.Ui.Rect(dx, dy, dot, dot, tint);
            }

            if (layer == _selectedLayer)
                _w.Ui.RectOutline(dx, dy, dot, dot, 1f, Widgets.White);
        }
    }

    /// <summary>One live-readout row: a label, a value and a unit after it. Dead dims the value;
    /// a row with a <see cref="RuleTone"/> is drawn as a rule line instead.</summary>
    internal readonly record struct ReadoutRow(string Label, string Value, string Suffix, int Scale,
        bool Dead, RuleTone Rule = RuleTone.None);

    /// <summary>
    /// The ground tones of rule lines: good when the design pairs for dual wield, warn when it
    /// is near to.
    /// </summary>
    internal enum RuleTone { None, Pairs, Near }

    /// <summary>The stats the design will carry, as readout rows.</summary>
    internal static List<ReadoutRow> ReadoutRows(ForgeDesign design)
    {
        if (design.Kind == ForgeWeaponKind.Shield)
            return ShieldReadoutRows(design);

        float damage = design.ComputeDamage();

        string actionSpeedLabel = design.Kind == ForgeWeaponKind.Bow ? "FIRE RATE - FROM THE STRING"
            : Archetypes.IsRanged(design.Archetype) ? "FIRE RATE - FROM TYPE"
            : "ATTACK SPEED - FROM HEIGHT";

        var (damageBasis, durabilityBasis) = design.Kind switch
        {
            ForgeWeaponKind.Bow => ("EVERY BLOCK AND THE STRING", "EVERY BLOCK"),
            ForgeWeaponKind.Musket => ("THE BARREL", "THE STOCK"),
            ForgeWeaponKind.Pickaxe => ("THE HEAD", "THE HANDLE"),
            _ => ("THE BLADE", "THE HANDLE"),
        };
        var rows = new List<ReadoutRow>
        {
            new("DAMAGE - FROM " + damageBasis, $"{damage:F0}", "", 3, damage <= 0f),
            new(actionSpeedLabel, ItemFacts.Format(StatKind.AttackSpeed, design.ComputeAttackSpeed()), "", 3, false),
            new("DURABILITY - FROM " + durabilityBasis, $"{design.ComputeDurability():F0}", "", 3, false),
            new("BLOCKS USED", $"{design.BlockCount()}", "", 3, false),
            new("WEIGHT", $"{design.ComputeWeight():F1}", "KG", 3, false),
            design.Kind == ForgeWeaponKind.Musket
                ? new ReadoutRow("WEAPON TYPE", GunClassText(design), "", 2, false)
                : new ReadoutRow("WEAPON TYPE", DualPairs.MicroName(design.MicroFamily, design.ItemArchetype)
                    ?? Archetypes.DisplayName(design.ItemArchetype).ToUpperInvariant(), "", 2, false),
            design.Kind == ForgeWeaponKind.Musket
                ? new ReadoutRow("BARREL - UNDER 50% IS A PISTOL", $"{design.BarrelExtentFraction() * 100f:F0}", "%", 3, false)
            : design.Kind == ForgeWeaponKind.Bow
                ? new ReadoutRow("STRING - SHORTER FIRES FASTER, HITS SOFTER", $"{design.StringLength}",
                    $"OF {design.FullStringLength}", 3, false)
            : new ReadoutRow("HEIGHT - TALLER SWINGS SLOWER", $"{design.ComputeHeightFraction() * 100f:F0}", "%", 3, false),
        };
        if (design.Kind == ForgeWeaponKind.Pickaxe)
        {
            var head = Mining.HeadOf(design.ToBlueprint());
            rows.Add(new ReadoutRow("MINING SPEED - FROM THE HEAD",
                $"{Mining.SpeedOf(head) * 100f:F0}", "%", 3, false));
            // The bonus blocks this head yields on each ore.
            rows.Add(new ReadoutRow("EXTRA YIELD - STONE / COPPER / IRON",
                string.Join(" / ", new[] { ResourceKind.Stone, ResourceKind.Copper, ResourceKind.Iron }
                    .Select(r => $"+{Mining.BonusBlocks(Mining.YieldPoints(head, r))}")), "", 2, false));
        }
        if (design.RuleFamily != BladeFamily.None)
            rows.AddRange(RuleRows(design));
        return rows;
    }

    /// <summary>The readout rows as plain text lines.</summary>
    internal static List<string> ReadoutLines(ForgeDesign design) =>
        ReadoutRows(design).Select(row => (row.Label + " " + row.Value + row.Suffix).TrimEnd()).ToList();

    /// <summary>
    /// A shield's own facts: what a raised one blocks and what it is made of.
    /// </summary>
    private static List<ReadoutRow> ShieldReadoutRows(ForgeDesign design)
    {
        var config = CombatTuning.Current;
        return new List<ReadoutRow>
        {
            new("BLOCK - EVERY SHIELD, RAISED", $"{design.ComputeBlock() * 100f:F0}",
                "%", 3, !design.Keepable),
            new("BARE BLADE GUARD FOR COMPARISON", $"{config.BlockMitigation * 100f:F0}",
                "%", 3, false),
            new("DURABILITY - FROM EVERY BLOCK", $"{design.ComputeDurability():F0}", "", 3, false),
            new("BLOCKS USED", $"{design.BlockCount()}", "", 3, false),
            new("WEIGHT", $"{design.ComputeWeight():F1}", "KG", 3, false),
            new("WEAPON TYPE", "SHIELD", "", 2, false),
            new("HELD ALONE, OR WITH A ONE-HANDED SWORD OR AXE", "", "", 0, false, RuleTone.Pairs),
        };
    }

    private static IEnumerable<ReadoutRow> RuleRows(ForgeDesign design)
    {
        bool axe = design.RuleFamily == BladeFamily.Axe;
        string name = MicroWord(design);
        // The threshold is shown as a percentage with at most one decimal. For example, 0.333
        // shows as 33.3%.
        string dagger = $"{DualPairs.MicroLine(design.RuleFamily) * 100f:0.#}%";
        string shape = Archetypes.DisplayName(design.ItemArchetype).ToUpperInvariant();

        // The rule: the run's row count against the most it may have to count as the small form.
        int rows = design.MicroRows;
        int most = design.MicroRowsAtMost;
        yield return new ReadoutRow(
            axe
                ? $"WHOLE {shape} - UNDER {dagger} IS A {name}, {most} ROWS OR LESS"
                : $"BLADE - UNDER {dagger} IS A {name}, {most} ROWS OR LESS",
            $"{rows}",
            $"OF {design.MicroZoneRows}",
            3, rows == 0);

        if (design.MicroFamily != BladeFamily.None)
            yield return new ReadoutRow(name + " - PAIRS FOR DUAL WIELD", "", "", 0, false, RuleTone.Pairs);
        else if (design.IsNearMicro)
            yield return new ReadoutRow(
                axe
                    ? $"{name} AT {most} ROWS OR LESS END TO END - THIS IS {rows}"
                    : $"{name} AT A {most}-ROW BLADE OR LESS - THIS IS {rows}",
                "", "", 0, false, RuleTone.Near);
    }

    /// <summary>The readout column: the stats, what crafting will cost and the commit buttons.</summary>
    private void DrawReadout(float x, float top)
    {
        var design = _design;
        ForgeChrome.Heading(_w, x, top + 16f, 424f, "WHAT YOU HAVE MADE", "");
        var rows = ReadoutRows(design);
        // The panel is sized for seven rows and grows by 30 px for each row beyond that. The cost
        // and commit sections below shift down by the same amount. For example, nine rows add 60
        // px.
        float extra = Math.Max(0, rows.Count - 7) * 30f;
        float panelTop = top + 40f;
        _w.Ui.Rect(x, panelTop, 424f, 234f + extra, Widgets.PanelLight);
        _w.Ui.RectOutline(x, panelTop, 424f, 234f + extra, 1f, Widgets.Border);
        float rowTop = panelTop + 8f;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.Rule != RuleTone.None)
                DrawRuleRow(x, rowTop + i * 30f, 424f, row);
            else
                ForgeChrome.StatRow(_w, x, rowTop + i * 30f, 424f, row.Label, row.Value, row.Suffix, row.Scale,
                    row.Dead ? Widgets.Fade(Widgets.Dim, 0.6f) : Widgets.White);
        }
        ForgeChrome.Heading(_w, x, top + 290f + extra, 424f, "WHAT IT WILL COST", "AFTER CRAFTING");
        BenchStock.DrawCost(_w, x, top + 314f + extra, 424f, 196f);
        BenchStock.DrawDiscount(_w, x, top + 526f + extra, 424f, ShapeRowsGrew);
        DrawCommit(x, design.Keepable);
    }

    /// <summary>A rule line: its label on a tinted ground with a bar on the left.</summary>
    private void DrawRuleRow(float x, float y, float width, ReadoutRow row)
    {
        bool pairs = row.Rule == RuleTone.Pairs;
        var ground = pairs ? Widgets.Good : Widgets.Warn;
        var text = pairs ? Widgets.GoodText : Widgets.WarnText;
        _w.Ui.Rect(x + 1f, y + 1f, width - 2f, 28f, Widgets.Fade(ground, 0.55f));
        _w.Ui.Rect(x + 1f, y + 1f, 3f, 28f, text);
        // A label that is too wide at scale 2 falls back to scale 1 rather than overflowing the
        // row. The 28 px margin covers the left bar and the padding.
        int scale = BitmapFont.Measure(row.Label, 2) <= width - 28f ? 2 : 1;
        _w.Label(x + 14f, y + (scale == 2 ? 8f : 11f), scale, row.Label, text);
        _w.Ui.Rect(x + 1f, y + 29f, width - 2f, 1f, Widgets.Fade(Widgets.Border, 0.35f));
    }

    /// <summary>The commit buttons: CRAFT and SAVE DESIGN at the bench, FORGE or SAVE CHANGES
    /// elsewhere, and START OVER. A disabled button carries the reason beside it.</summary>
    private void DrawCommit(float x, bool hasDamage)
    {
        var ledger = BenchSession.Ledger;
        string why;
        // The parameter receives the design's Keepable flag. The reason text names the block each
        // kind is missing.
        if (!hasDamage)
        {
            why = _design.Kind switch
            {
                ForgeWeaponKind.Bow or ForgeWeaponKind.Shield => "ADD AT LEAST ONE BLOCK",
                ForgeWeaponKind.Musket => "ADD AT LEAST ONE BARREL BLOCK",
                ForgeWeaponKind.Pickaxe => "ADD AT LEAST ONE HEAD BLOCK",
                _ => "ADD AT LEAST ONE BLADE BLOCK",
            };
        }
        else
            why = !_design.StringTied ? "TIE BOTH STRING ENDS TO THE BOW" : "";
        // The button is ready only when there is no reason against it. A loose string is named
        // only once the design is keepable.
        bool ready = why.Length == 0;

        // The first material the bill is short of.
        string shortBy = "";
        if (BenchSession.Active && ledger.Short)
        {
            // Only the first short material in bill order is named on the disabled button. The
            // full bill is shown elsewhere.
            foreach (var (material, needed, held) in ledger.Bill())
            {
                if (needed > held)
                {
                    shortBy = $"NEEDS {needed - held} {ForgeMaterials.Get(material).Display.ToUpperInvariant()}";
                    break;
                }
            }
        }

        if (BenchSession.Active)
        {
            // CRAFT needs both a ready design and a full bill. SAVE DESIGN needs only a ready
            // design, so a pattern can be kept without the materials.
            bool canCraft = ready && !ledger.Short;
            ForgeChrome.ChromeButton(_w, x, 896f, 424f, 32f, Icon.Craft, "CRAFT", TryCraft, canCraft,
                Widgets.Good, canCraft ? "" : !ready ? why : shortBy, Widgets.DangerText);
            ForgeChrome.ChromeButton(_w, x, 936f, 424f, 32f, Icon.Sort, "SAVE DESIGN", SaveDesignOnly, ready,
                null, "", null);
        }
        else
        {
            ForgeChrome.ChromeButton(_w, x, 896f, 424f, 32f, Icon.Craft, _editing == null ? "FORGE" : "SAVE CHANGES",
                () => TrySaveWork(), ready, Widgets.Good, ready ? "" : why, Widgets.DangerText);
        }
        ForgeChrome.ChromeButton(_w, x, ForgeChrome.CanvasFloor + 8f, 424f, 24f, null,
            _confirmingRestart ? "PRESS AGAIN TO START OVER" : "START OVER",
            () =>
            {
                // The first press only arms START OVER. The second press discards the design. The
                // flag is reset whenever a design starts, opens, forges or is discarded.
                if (_confirmingRestart)
                    DiscardDesign();
                else
                    _confirmingRestart = true;
            }, true, Widgets.Danger, "", null);
    }

    /// <summary>The bench's CRAFT: refused for a blocked pattern, an untaught shape, a short bill
    /// or a loose string; otherwise the design is forged.</summary>
    private void TryCraft()
    {
        // The checks run in order: blocked pattern, untaught shape, short bill, loose string. Only
        // the first failing reason is shown. Unlike TrySaveWork, none of them plays a sound.
        if (_editing != null && Blueprints.Blocked(_editing) is { } blocked)
        {
            Say(blocked, 3f, bad: true);
            return;
        }
        if (_design != null && !Trainings.MayMake(_design.Kind))
        {
            Say(Trainings.Untrained(_design.Kind), 3f, bad: true);
            return;
        }
        // The ledger is read without checking BenchSession.Active, because CRAFT is drawn only at
        // the bench.
        if (BenchSession.Ledger.Short)
        {
            Say("NOT ENOUGH MATERIAL - THE BILL IS IN THE HEADER", InTheWaySeconds, bad: true);
            return;
        }
        if (_design != null && !_design.StringTied)
        {
            Say(LooseString, 3f, bad: true);
            return;
        }
        FinalizeForge();
    }

    /// <summary>The hole's rectangle as last drawn.</summary>
    public static (float X, float Y, float W, float H) CanvasRect { get; private set; } = (564f, 244f, 724f, 724f);

    /// <summary>The centre of the preview area in normalised device coordinates.</summary>
    public static (float X, float Y) PreviewNdc { get; private set; } = (0.42f, -0.18f);

    internal static readonly (ForgeWeaponKind Kind, string Label, Icon Glyph)[] Shapes =
    {
        (ForgeWeaponKind.Sword, "SWORD", Icon.Weapon),
        (ForgeWeaponKind.Axe, "AXE", Icon.Harvesting),
        (ForgeWeaponKind.Shield, "SHIELD", Icon.Shield),
        (ForgeWeaponKind.Spear, "SPEAR", Icon.Weapon),
        (ForgeWeaponKind.Bow, "BOW", Icon.Ammunition),
        (ForgeWeaponKind.Musket, "FIREARM", Icon.Damage),
        (ForgeWeaponKind.Pickaxe, "PICKAXE", Icon.Harvesting),
    };

    private static readonly (ForgeLayer Layer, string Name)[] LayerTabs =
    {
        (ForgeLayer.Back, "BACK"),
        (ForgeLayer.Middle, "MIDDLE"),
        (ForgeLayer.Front, "FRONT"),
    };
}
