using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using static Belnozo.Rendering.Widgets;

namespace Belnozo.Core;

/// <summary>
/// The Armour Forge - pick where each armour block sits and what it is made of, and the
/// editor shows live how much Armour the piece has, how heavy it is, how much it covers
/// and what it will cost to craft.
/// </summary>
public sealed class ArmourForgeScreen : IForgeTab
{
    string _savedPrint = "";

    readonly Widgets _w;
    readonly ItemDatabase _database;
    readonly ItemDatabase _mine;
    ItemDatabase? _shelf;
    readonly TimedNotice _notice;
    bool _noticeBad;

    public event Action? CloseRequested;

    /// <summary>Salvage - the host opens the salvage screen.</summary>
    public event Action? SalvageRequested;

    /// <summary>A stroke that changed the piece.</summary>
    public event Action? Struck;

    /// <summary>A design was finalised - the item and whether it counts as crafted.</summary>
    public event Action<ItemDefinition, bool>? ForgeCompleted;

    /// <summary>
    /// This compares a fingerprint of the current blueprint with the one taken at the last open,
    /// save or reset. With no design open there is never unsaved work.
    /// </summary>
    public bool HasUnsavedWork => _design != null && ForgeChrome.Fingerprint(_design.ToBlueprint()) != _savedPrint;

    /// <summary>Kept only when finalised. An empty design, or one the bag cannot pay for,
    /// stays here.</summary>
    public bool TrySaveWork()
    {
        // An empty design is never kept. This matches the guard in FinalizeForge, so false here
        // means nothing changed.
        if (_design == null || _design.BlockCount() == 0)
        {
            SaveSound.NotKept();
            return false;
        }
        // Standing at a bench the piece has to be affordable before it is kept - the same
        // bill the header keeps running.
        if (BenchSession.Active && BenchSession.Ledger.Short)
        {
            Say("NOT ENOUGH MATERIAL - THE BILL IS IN THE HEADER", 2.5f, bad: true);
            SaveSound.NotKept();
            return false;
        }
        FinalizeForge();
        SaveSound.Kept();
        return true;
    }

    public void DiscardWork() => DiscardDesign();

    /// <summary>
    /// Reloads the player's own shelf from disk.
    /// </summary>
    public void ReloadMine() => _mine.Load();

    // At a bench the forge works from the player's own shelf; elsewhere from the shared
    // library.
    private ItemDatabase Library => BenchSession.Active ? _mine : _database;

    // The shelf the open design came from, else the current library.
    private ItemDatabase SaveShelf => _shelf ?? Library;

    void Say(string text, float seconds, bool bad)
    {
        _noticeBad = bad;
        _notice.Show(text, seconds);
    }

    public ArmourForgeScreen(Widgets widgets, ItemDatabase database)
    {
        _w = widgets;
        _database = database;
        _mine = new ItemDatabase(Paths.PlayerItems, false);
        _notice = new TimedNotice();
        _name = "";
        _selectedMaterial = ForgeMaterial.Iron;
        _turn = new PreviewTurn(0.9f, -0.35f, 1.35f);
        _shell = new ArmourShellView(widgets);
    }

    string _name;
    bool _renaming;

    /// <summary>True while the name is being typed - the host suppresses its hotkeys meanwhile.</summary>
    public bool IsTyping => _renaming;

    public void OnCharacter(char c)
    {
        // Names are capped at 22 characters, and control characters are ignored, so Backspace and
        // Enter reach OnKeyDown and are not appended.
        if (_renaming && _name.Length < 22 && !char.IsControl(c))
            _name += c;
    }

    public void OnKeyDown(Key key)
    {
        if (!_renaming) return;
        if (key is Key.Enter or Key.Escape) _renaming = false;
        else if (key == Key.Backspace && _name.Length > 0) _name = _name[..^1];
    }

    void ApplyName(ItemDefinition item)
    {
        // A name that is blank after trimming leaves the item's own name as it was.
        if (_name.Trim().Length > 0) item.Name = _name.Trim();
    }

    void ForgetName()
    {
        _name = "";
        _renaming = false;
    }

    // ---------- entry points ----------

    List<ItemDefinition> Editable() =>
        Library.All.Where(i => i.ArmourForge != null)
                   .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Opens a saved armour design in the editor.</summary>
    public void EditDesign(ItemDefinition item) => StartEditing(item);

    /// <summary>The armour the player carries or wears that has a design inside it.</summary>
    List<ItemDefinition> Carried()
    {
        Player? player = BenchSession.Player;
        if (player == null) return new List<ItemDefinition>();
        return player.CarriedAndWorn(i => i.ArmourForge != null)
                     .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The slot it is worn in, or null.</summary>
    EquipSlot? SlotOf(ItemDefinition item)
    {
        Player? player = BenchSession.Player;
        if (player == null) return null;
        foreach ((EquipSlot slot, ItemDefinition piece) in player.Equipment.Worn)
            if (ReferenceEquals(piece, item)) return slot;
        return null;
    }

    void StartDesign(ArmourPieceKind kind)
    {
        _liveModel?.Dispose();
        _liveModel = null;
        _design = new ArmourForgeDesign(kind);
        _editing = null;
        ForgetName();
        // The shelf is fixed when the design is opened. Saving after the bench state changes still
        // writes back to the library the design came from.
        _shelf = Library;
        _modifying = null;
        // A fresh piece has nothing from before the bench it was begun at.
        BenchSession.ClearBaseline();
        Reset();
    }

    void StartEditing(ItemDefinition item, bool carried = false)
    {
        if (item.ArmourForge == null)
            return;
        _liveModel?.Dispose();
        _liveModel = null;
        _design = new ArmourForgeDesign(item.ArmourForge);
        _editing = item;
        ForgetName();
        _shelf = Library;
        // A carried piece is reworked by the finalise itself, where a saved design stays
        // what it was.
        _modifying = carried ? item : null;
        // The open design's materials are tallied before the baseline is taken. A carried piece's
        // baseline therefore already counts the blocks it was built from.
        BenchSession.Tally(_design.FilledCells().Select(c => c.material));
        if (carried)
            BenchSession.TakeBaseline();
        else
            BenchSession.ClearBaseline();
        Reset();
    }

    void Reset()
    {
        _selectedMaterial = ForgeMaterial.Iron;
        _materialScroll = 0;
        _shell.Recentre();
        _confirmingRestart = false;
        _showLoadList = false;
        _modelDirty = true;
        // The baseline fingerprint is taken here, so a design that was just opened or started does
        // not count as unsaved until it is changed.
        _savedPrint = _design == null ? "" : ForgeChrome.Fingerprint(_design.ToBlueprint());
    }

    void DiscardDesign()
    {
        _liveModel?.Dispose();
        _liveModel = null;
        _design = null;
        _editing = null;
        ForgetName();
        _shelf = null;
        _confirmingRestart = false;
        _showLoadList = false;
        // An empty print together with a null design keeps HasUnsavedWork false.
        _savedPrint = "";
    }

    void SaveDesignOnly()
    {
        if (_design == null)
        {
            SaveSound.NotKept();
            return;
        }
        ItemDatabase shelf = SaveShelf;
        ItemDefinition piece;
        // The open design is written back into the stored entry only if its id is still on the
        // shelf. Otherwise a new item is made, and it takes the old id so a later save finds it
        // again.
        if (_editing != null && shelf.Find(_editing.Id) is { } existing)
        {
            piece = existing;
            _design.ApplyTo(piece);
        }
        else
        {
            piece = _design.ToItemDefinition();
            // The id is carried over from the opened design, so an entry that was deleted and then
            // saved again keeps the id it had.
            if (_editing != null) piece.Id = _editing.Id;
        }
        ApplyName(piece);

        shelf.Save(piece);
        _savedPrint = ForgeChrome.Fingerprint(_design.ToBlueprint());
        Say("DESIGN SAVED - IT IS YOURS TO MAKE AGAIN", 2.5f, bad: false);
        SaveSound.Kept();
    }

    // ---------- smoke-test drivers ----------
    //
    // Read BEFORE FinalizeForge() clears _design/_editing - the post-condition a check
    // needs can only be read while there is still something to be the post-condition
    // of.

    internal void SaveDesignForChecks() => SaveDesignOnly();
    internal void CraftForChecks() => TryCraft();
    internal void StartDesignForChecks(ArmourPieceKind kind) => StartDesign(kind);
    internal ArmourForgeDesign? DesignForChecks => _design;
    internal ArmourShellView ShellForChecks => _shell;

    /// <summary>
    /// Bring one design up - picked by predicate, because the list is sorted by name and
    /// an index is wherever it happens to sit then.
    /// </summary>
    internal ItemDefinition? PickForChecks(bool carried, Func<ItemDefinition, bool> which)
    {
        OpenList(carried: carried);
        List<ItemDefinition> pool = carried ? Carried() : Editable();
        int index = pool.FindIndex(item => which(item));
        if (index < 0) return null;
        _loadSelected = index;
        OpenIndex(index);
        // This succeeds only if OpenIndex really opened that exact object. A blocked goal, or a
        // list that sorted differently, returns null.
        return _editing != null && ReferenceEquals(_editing, pool[index]) ? pool[index] : null;
    }

    void FinalizeForge()
    {
        if (_design == null || _design.BlockCount() == 0)
            return;

        // This starts true for an opened design. It drops to false if the shelf no longer holds
        // that id, because then a new item is written in place of an update.
        bool crafted = _editing != null;
        ItemDatabase shelf = SaveShelf;
        ItemDefinition piece;
        if (_editing != null && shelf.Find(_editing.Id) is { } existing)
        {
            piece = existing;
            _design.ApplyTo(piece);
        }
        else
        {
            piece = _design.ToItemDefinition();
            crafted = false;
        }
        ApplyName(piece);

        // A carried piece is *reworked* - the thing carried is rebuilt by what the forge
        // did to it, so the stock and the bag cannot come apart.
        ItemDefinition? modified = _modifying;
        // The carried piece is consumed before the shelf is saved and before the design is applied
        // to it, so the ledger settles against the piece as it was when opened.
        if (modified != null)
            BenchSession.ConsumeModified(modified);
        _modifying = null;

        shelf.Save(piece);

        // What the host receives - the saved piece itself, or at a bench the reworked
        // carried piece or a copy of the saved one.
        ItemDefinition result = piece;
        // At a bench the host never gets the shelf's own object. It gets either the reworked
        // carried piece or a clone, so changing what is carried later cannot touch the saved
        // design.
        if (BenchSession.Active)
        {
            if (modified != null)
            {
                _design.ApplyTo(modified);
                ApplyName(modified);
                result = modified;
            }
            else
                result = piece.Clone();
            // A bench result is always reported as not crafted. It counts as crafted only away
            // from a bench, and only when an existing shelf entry was updated.
            crafted = false;
        }

        // All of this is cleared after the save and before the event fires, so a handler that
        // reads this screen sees no open design.
        _liveModel?.Dispose();
        _liveModel = null;
        _design = null;
        _editing = null;
        ForgetName();
        _shelf = null;
        _confirmingRestart = false;
        _showLoadList = false;

        ForgeCompleted?.Invoke(result, crafted);
    }

    // ---------- frame ----------

    public void Draw(int width, int height)
    {
        // The design's materials are tallied every frame, so the cost the editor shows is
        // always the current bill.
        if (_design != null)
            BenchSession.Tally(_design.FilledCells().Select(c => c.material));

        // Away from a bench the world behind is dimmed.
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
            ForgeChrome.Notice(_w, ForgeChrome.PanelX(width),
                BenchSession.Active ? 72f : ForgeChrome.Height + 4f,
                1600f, _notice.Text, _notice.Alpha, bad: _noticeBad);
    }

    void DrawEntryPanel(int width)
    {
        float panelX = (width - 520f) * 0.5f;

        ArmourPieceKind[] kinds = Enum.GetValues<ArmourPieceKind>();
        _w.Ui.Rect(panelX, 260f, 520f, 488f, Widgets.Panel);
        _w.Ui.RectOutline(panelX, 260f, 520f, 488f, 1f, Widgets.Border);
        _w.Label(panelX + 12f, 272f, 3, "WHAT ARE YOU MAKING", White);
        _w.Ui.Rect(panelX + 1f, 308f, 518f, 1f, Widgets.Border);

        int taught = kinds.Count(p => Trainings.MayMake(p));
        ForgeChrome.Heading(_w, panelX + 12f, 324f, 496f, "PIECES", $"{taught} OF {kinds.Length} TAUGHT");

        float y = 348f;
        foreach (ArmourPieceKind kind in kinds)
        {
            ArmourPieceKind captured = kind;
            bool taughtNow = Trainings.MayMake(kind);
            string slot = EquipSlots.DisplayName(ArmourForgeDesign.SlotFor(kind)).ToUpperInvariant();
            ForgeChrome.EntryRow(_w, panelX + 12f, y, 496f, Icon.Armour,
                kind.ToString().ToUpperInvariant(), () => StartDesign(captured), taughtNow,
                taughtNow ? slot : "NOT TAUGHT", taughtNow ? Widgets.Dim : Widgets.WarnText);
            y += 40f;
        }

        ForgeChrome.Heading(_w, panelX + 12f, 556f, 496f, "OR", "");
        y = 580f;

        List<ItemDefinition> pieces = Editable();
        Player? player = BenchSession.Player;
        bool canSalvage = player != null && Salvage.UnlockedFor(player);
        if (pieces.Count > 0)
        {
            ForgeChrome.EntryRow(_w, panelX + 12f, y, 496f, Icon.Sort, "LOAD DESIGNS", () => OpenList(false), true,
                $"{pieces.Count} SAVED");
            y += 40f;
        }
        if (BenchSession.Active)
        {
            ForgeChrome.EntryRow(_w, panelX + 12f, y, 496f, Icon.Equip,
                "MODIFY WHAT YOU CARRY", () => OpenList(carried: true), true, "");
            y += 40f;
        }
        if (canSalvage)
        {
            ForgeChrome.EntryRow(_w, panelX + 12f, y, 496f, Icon.Salvage,
                "SALVAGE A PIECE", () => SalvageRequested?.Invoke(), true, "");
        }

        _w.Button(panelX + 12f, 700f, 496f, 32f, "BACK",
            () => CloseRequested?.Invoke(), Widgets.PanelLight);
    }

    void OpenList(bool carried)
    {
        _showLoadList = true;
        _showingCarried = carried;
        _loadScroll = 0;
        _loadSelected = 0;
        _confirmingDelete = false;
    }

    void DrawLoadList(int width)
    {
        List<ItemDefinition> editable = _showingCarried ? Carried() : Editable();
        float panelX = (width - 800f) * 0.5f;
        const float panelTop = 180f;
        const float panelHeight = 720f;
        float tableTop = panelTop + 88f;
        float tableBottom = panelTop + panelHeight - 112f;

        _w.Ui.Rect(panelX, panelTop, 800f, panelHeight, Widgets.Panel);
        _w.Ui.RectOutline(panelX, panelTop, 800f, panelHeight, 1f, Widgets.Border);
        _w.Label(panelX + 12f, panelTop + 12f, 3, _showingCarried ? "MODIFY WHAT YOU CARRY" : "LOAD DESIGNS", White);
        _w.Ui.Rect(panelX + 1f, panelTop + 48f, 798f, 1f, Widgets.Border);

        int goals = editable.Count(i => Blueprints.Blocked(i) != null);
        ForgeChrome.Heading(_w, panelX + 12f, panelTop + 64f, 776f, _showingCarried ? "IN YOUR BAG" : "YOUR PATTERNS",
            $"{editable.Count - goals} BUILDABLE - {goals} GOALS");

        // The scroll and the selection are clamped every frame because the list can shrink between
        // frames through a delete or a change to the bag. An empty list clamps both to 0.
        _loadScroll = Math.Clamp(_loadScroll, 0, Math.Max(0, editable.Count - 1));
        _loadSelected = Math.Clamp(_loadSelected, 0, Math.Max(0, editable.Count - 1));

        if (editable.Count == 0)
        {
            _w.Label(panelX + 12f, tableTop + 8f, 2, "NOTHING HERE", Dim);
            _w.Label(panelX + 12f, tableTop + 32f, 1,
                _showingCarried ? "NOTHING YOU CARRY HAS A DESIGN INSIDE IT" : "YOU HAVE NOT SAVED A DESIGN YET", Dim);
            if (_showingCarried)
                _w.Label(panelX + 12f, tableTop + 48f, 1, "ONLY ARMOUR BUILT AT A BENCH CAN BE TAKEN APART AGAIN", Dim);
        }
        float at = tableTop;
        int shown = 0;
        for (int index = _loadScroll; index < editable.Count; index++)
        {
            ItemDefinition item = editable[index];
            string? why = Blueprints.Blocked(item);
            // A goal row uses RowHeight, which is 44, so there is room for its reason under the
            // name. A buildable row is 28.
            float rowHeight = why == null ? 28f : RowHeight; // a goal row is taller - it carries its reason
            // Rows have different heights, so the loop stops at the first row that would cross the
            // bottom of the table, not after a fixed count.
            if (at + rowHeight > tableBottom) break;

            DrawDesignRow(panelX + 12f, at, 768f, rowHeight, item, why, index == _loadSelected, index);
            at += rowHeight;
            shown++;
        }
        // Math.Max(1, shown) keeps the track from being given a zero-row window when nothing fits.
        ForgeChrome.Track(_w, panelX + 780f, tableTop, tableBottom - tableTop, Math.Max(1, shown), editable.Count, _loadScroll);

        bool any = editable.Count > 0;
        // OPEN is offered only when the selected row is buildable. The `any` guard keeps
        // editable[0] from being read on an empty list.
        bool buildable = any && Blueprints.Blocked(editable[_loadSelected]) == null;
        ForgeChrome.ChromeButton(_w, panelX + 12f, panelTop + panelHeight - 60f, 160f, 32f, Icon.Craft,
            "OPEN", () => OpenIndex(_loadSelected), buildable,
            Widgets.Fade(Widgets.Accent, 0.14f));
        // Delete and clone are offered only for saved designs, never for what is carried.
        bool deletable = any && !_showingCarried;
        ForgeChrome.ChromeButton(_w, panelX + 180f, panelTop + panelHeight - 60f, 160f, 32f, null,
            _confirmingDelete ? "CONFIRM" : "DELETE", () => DeleteSelected(editable), deletable,
            Widgets.Danger);
        ForgeChrome.ChromeButton(_w, panelX + 348f, panelTop + panelHeight - 60f, 160f, 32f, null,
            "CLONE", () => CloneSelected(editable), deletable,
            Widgets.Fade(Widgets.Good, 0.18f));
        _w.Button(panelX + 628f, panelTop + panelHeight - 60f, 160f, 32f, "BACK", () =>
        {
            _showLoadList = false;
            _confirmingDelete = false;
        }, Widgets.PanelLight);
    }

    /// <summary>
    /// Clone - open the selected saved design as a *new* design under a copied name,
    /// deleting nothing; the next save writes it as a second design. Not offered for what
    /// the player carries.
    /// </summary>
    void CloneSelected(List<ItemDefinition> editable)
    {
        if (editable.Count == 0 || _showingCarried) return;
        int index = Math.Clamp(_loadSelected, 0, editable.Count - 1);
        ItemDefinition item = editable[index];
        if (Blueprints.Blocked(item) != null)
            return; // a goal cannot be cloned, just as it cannot be opened
        StartEditing(item);
        // StartEditing is reused to load the blocks, and then _editing is cleared. SaveDesignOnly
        // and FinalizeForge then take their new-item branch, and the original stays untouched.
        _editing = null; // a copy - the next save keeps both
        // The copied name is set after StartEditing, because StartEditing calls ForgetName and
        // would wipe it.
        _name = AssetForgeScreen.Copied(item.Name);
        _confirmingDelete = false;
        Say("COPY - SAVE MAKES IT A SECOND DESIGN", 2.5f, bad: false);
    }

    /// <summary>Clone a design chosen by predicate, because the list sorts.</summary>
    internal bool CloneForChecks(Func<ItemDefinition, bool> which)
    {
        OpenList(carried: false);
        List<ItemDefinition> pool = Editable();
        int index = pool.FindIndex(item => which(item));
        if (index < 0) return false;
        _loadSelected = index;
        CloneSelected(pool);
        return _design != null && _editing == null;
    }

    /// <summary>
    /// One saved design. A buildable one opens on a second click; a goal is only *shown* -
    /// name and why it will not build.
    /// </summary>
    void DrawDesignRow(float x, float y, float width, float height, ItemDefinition item, string? why,
        bool selected, int index)
    {
        bool buildable = why == null;
        bool hover = buildable && _w.Hovered(x, y, width, height);
        if (selected && buildable)
            _w.Ui.Rect(x, y, width, height, Widgets.AccentSelect);
        else if (hover)
            _w.Ui.Rect(x, y, width, height, Widgets.AccentWash);
        _w.Ui.Rect(x, y, 3f, height - 1f,
            !buildable ? Widgets.Fade(Widgets.Border, 0.3f)
            : selected || hover ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
        _w.Ui.Rect(x, y + height - 1f, width, 1f, Widgets.Fade(Widgets.Border, 0.35f));

        Vector4 name = buildable ? White : Widgets.Fade(Dim, 0.55f);
        Icons.Draw(_w.Ui, Icon.Armour, x + 11f, y + (buildable ? 8f : 9f), 12f, name);
        _w.Label(x + 31f, y + (buildable ? 7f : 8f), 2, item.Name.ToUpperInvariant(), name);

        if (item.Quest)
            _w.Label(x + 31f + BitmapFont.Measure(item.Name.ToUpperInvariant(), 2) + 8f,
                y + (buildable ? 10f : 11f), 1, "(QUEST ITEM)", Widgets.Legend);

        if (!buildable)
            _w.Label(x + 31f, y + 30f, 1, why!, Widgets.WarnText);

        float rightEdge = x + width - 12f;
        if (buildable)
        {
            ForgeChrome.Chevron(_w, rightEdge - 12f, y + 8f, 12f, selected || hover ? Widgets.Accent : Widgets.Dim);
            rightEdge -= 22f;
        }
        else
        {
            float w = _w.Chip(rightEdge - (BitmapFont.Measure("A GOAL", 1) + 12f), y + 15f, "A GOAL",
                Widgets.WarnText);
            rightEdge -= w + 10f;
        }

        // Where it is worn is legible - a piece from the bag reads the same as one the
        // player has on, so the name alone cannot be enough to choose between them.
        string tag = SlotOf(item) is EquipSlot worn
            ? "WORN"
            : item.ArmourForge is { } forge
                ? forge.Kind.ToString().ToUpperInvariant()
                : "";
        if (tag.Length > 0)
            _w.LabelRight(rightEdge, y + (height - 7f) * 0.5f, 1, tag, Dim);

        if (!buildable) return; // a goal cannot be opened

        // The row index is copied into a local before the click lambda captures it.
        int captured = index; // never a closure over a loop variable
        _w.Hot(x, y, width, height, () =>
        {
            // A first click only selects the row. A second click on the row already selected opens
            // it.
            if (_loadSelected == captured)
                OpenIndex(captured);
            else
            {
                _loadSelected = captured;
                _confirmingDelete = false;
            }
        });
    }

    void OpenIndex(int index)
    {
        List<ItemDefinition> editable = _showingCarried ? Carried() : Editable();
        if (index < 0 || index >= editable.Count)
            return;
        ItemDefinition item = editable[index];
        if (Blueprints.Blocked(item) != null)
            return; // a goal cannot be opened for editing
        StartEditing(item, _showingCarried);
    }

    void DeleteSelected(List<ItemDefinition> editable)
    {
        if (_showingCarried || _loadSelected < 0 || _loadSelected >= editable.Count)
            return;
        // The first press only arms the confirm. The second press deletes.
        if (!_confirmingDelete)
        {
            _confirmingDelete = true;
            return;
        }

        // Delete returns false for a quest item. The confirm state is then reset, so the next
        // press asks again.
        if (!Library.Delete(editable[_loadSelected]))
        {
            _confirmingDelete = false;
            Say("A QUEST ITEM CANNOT BE DELETED", 2f, bad: true);
            return;
        }
        _confirmingDelete = false;
        // The selection steps back one row so it stays inside the shorter list. At row 0 it stays
        // at 0.
        _loadSelected = Math.Max(0, _loadSelected - 1);
        Say("DESIGN DELETED", 2f, bad: false);
    }

    void DrawEditor(int width, int height)
    {
        float panelX = ForgeChrome.PanelX(width);
        float top = ForgeChrome.Height;
        ForgeChrome.DrawPanel(_w, top);
        PublishHeaderLine();

        DrawMaterials(16f, top);
        DrawCanvas(ForgeChrome.CanvasLeft, top);
        DrawReadout(ForgeChrome.ReadoutX, top, width, height);
    }

    /// <summary>
    /// The piece's name in the header - it names the piece at a glance without a row of its
    /// own. At a bench a click on it starts renaming. A carried piece keeps its own name
    /// unless renamed.
    /// </summary>
    void PublishHeaderLine()
    {
        string fallbackName = _name.Trim().Length > 0 ? _name.ToUpperInvariant()
            : _editing is { } editing ? editing.Name.ToUpperInvariant()
            : _design!.Kind.ToString().ToUpperInvariant();
        // While renaming, the header shows the raw name followed by a cursor underscore. Otherwise
        // the unsaved-changes note comes first, and the naming prompt appears only for a new
        // design that has no name.
        ForgeChrome.BenchLine = _renaming
            ? (_name.Length > 0 ? _name.ToUpperInvariant() : "") + "_"
            : HasUnsavedWork ? fallbackName + " - UNSAVED CHANGES"
            : _name.Trim().Length > 0 || _editing != null ? fallbackName
            : fallbackName + " - CLICK TO NAME IT";
        if (BenchSession.Active)
            ForgeChrome.BenchLineAction = () => _renaming = true;
    }

    // ---------- materials ----------

    void DrawMaterials(float x, float top)
    {
        List<ForgeMaterialInfo> all = ForgeMaterials.ForArmour.ToList();
        // This counts the materials that LockedFor returns null for, which is the usable ones,
        // despite the variable name.
        int locked = all.Count(m => ForgeMaterials.LockedFor(m) == null);
        ForgeChrome.Heading(_w, x, top + 16f, 300f, "MATERIALS", $"{locked} / {all.Count}");

        const float rowHeight = 44f;
        float y = top + 40f;
        float bottom = ForgeChrome.CanvasFloor - 40f;
        float listHeight = bottom - y;

        _w.Ui.Rect(x, y, 292f, listHeight, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, 292f, listHeight, 1f, Widgets.Border);

        // The visible row count is at least 1 and at most the number of materials. This keeps the
        // scroll clamp below from getting a negative upper bound.
        int visibleRows = Math.Clamp((int)(listHeight / rowHeight), 1, all.Count);
        _materialScroll = Math.Clamp(_materialScroll, 0, all.Count - visibleRows);

        float rowY = y + 1f;
        foreach (ForgeMaterialInfo material in all.Skip(_materialScroll).Take(visibleRows))
        {
            string? why = ForgeMaterials.LockedFor(material);
            bool selected = material.Material == _selectedMaterial;
            bool hover = why == null && _w.Hovered(x + 1f, rowY, 290f, rowHeight);
            if (selected)
                _w.Ui.Rect(x + 1f, rowY, 290f, rowHeight, Widgets.AccentSelect);
            else if (hover)
                _w.Ui.Rect(x + 1f, rowY, 290f, rowHeight, Widgets.AccentWash);

            _w.Ui.Rect(x + 1f, rowY, 3f, rowHeight - 1f,
                why != null ? Widgets.Fade(Widgets.Border, 0.3f) :
                selected || hover ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
            _w.Ui.Rect(x + 1f, rowY + rowHeight - 1f, 290f, 1f, Widgets.Fade(Widgets.Border, 0.35f));

            Vector4 swatch = new(SceneRenderer.ParseHex(material.SwatchHex), 1f);
            _w.Ui.Rect(x + 12f, rowY + 14f, 16f, 16f, why == null ? swatch : Widgets.Fade(Dim, 0.1f));
            _w.Ui.RectOutline(x + 12f, rowY + 14f, 16f, 16f, 1f,
                why == null ? Widgets.Border : Widgets.Fade(Widgets.Border, 0.45f));
            Vector4 label = why == null ? White : Widgets.Fade(Dim, 0.55f);
            _w.Label(x + 36f, rowY + 8f, 2, material.Display.ToUpperInvariant(), label);

            _w.Label(x + 36f, rowY + 29f, 1,
                why != null
                    ? "NEEDS " + why
                    : $"{material.ArmourPerBlock:0.000} ARM   {material.WeightPerBlock:0.000} KG",
                why != null ? Widgets.WarnText : Dim);

            ForgeMaterial captured = material.Material;
            if (why == null)
                _w.Hot(x + 1f, rowY, 290f, rowHeight, () => _selectedMaterial = captured);

            rowY += rowHeight;
        }

        ForgeChrome.Track(_w, x + 292f, y, listHeight, visibleRows, all.Count, _materialScroll);

        // If the chosen material has become locked, a fallback is picked, so a locked material is
        // never placed.
        if (ForgeMaterials.LockedFor(ForgeMaterials.Get(_selectedMaterial)) != null)
            _selectedMaterial = ForgeMaterials.FallbackFor(all);

        DrawPlacing(x);
    }

    void DrawPlacing(float x)
    {
        ForgeMaterialInfo material = ForgeMaterials.Get(_selectedMaterial);
        _w.Ui.Rect(x, 944f, 300f, 56f, Widgets.Fade(Widgets.Accent, 0.14f));
        _w.Ui.RectOutline(x, 944f, 300f, 56f, 1f, Widgets.Accent);
        _w.Label(x + 12f, 950f, 1, "PLACING", Widgets.Accent);
        _w.Ui.Rect(x + 12f, 966f, 16f, 16f, new Vector4(SceneRenderer.ParseHex(material.SwatchHex), 1f));
        _w.Ui.RectOutline(x + 12f, 966f, 16f, 16f, 1f, Widgets.Border);
        _w.Label(x + 36f, 967f, 2, material.Display.ToUpperInvariant(), White);
        _w.Label(x + 36f, 986f, 1, $"{material.ArmourPerBlock:0.000} ARM   {material.WeightPerBlock:0.000} KG", Dim);
    }

    public void OnPointerDown(Vector2 position)
    {
        if (_design == null)
            return;

        // The dial gets the first look at a press, so a drag inside the preview never builds on
        // the shell.
        if (_turn.TryGrab(position))
            return; // the preview dial has the input

        // The shell takes its own strokes.
        _shell.OnPointerDown(position);
    }

    public void OnPointerMove(Vector2 position)
    {
        _turn.Drag(position); // one preview turn at a time - gestures never cross
        _shell.OnPointerMove(position);
    }

    public void OnPointerUp(Vector2 position)
    {
        // While the preview dial holds the pointer, the release goes to the dial. A release that
        // was not a drag falls through as a click.
        if (_turn.Held)
        {
            if (!_turn.Release())
                _w.Click(position, false);
            return;
        }

        // The shell takes the release when it ends a stroke. Otherwise the release becomes an
        // ordinary UI click.
        if (!_shell.OnPointerUp())
            _w.Click(position, false);
    }

    public void OnPointerRightDown(Vector2 position) => _w.ClickRight(position);

    // ---------- editing panel ----------

    void DrawCanvas(float x, float top)
    {
        ArmourForgeDesign design = _design!;

        // One tab per layer, with its block count and a tip.
        for (int tab = 0; tab < 4; tab++)
        {
            float tabX = x + tab * 120f;
            _w.Ui.Rect(tabX, top + 16f, 120f, 36f, Widgets.Shade);
            _w.Ui.Rect(tabX + 10f, top + 27f, 14f, 14f, ArmourShellView.LayerTint(tab));
            _w.Ui.RectOutline(tabX + 10f, top + 27f, 14f, 14f, 1f, Widgets.Border);
            _w.Label(tabX + 32f, top + 22f, 1, $"LAYER {tab + 1}", White);
            _w.Label(tabX + 32f, top + 34f, 1, $"{design.BlockCountOn(tab)} BLOCKS", Dim);
            _w.Tip(tabX, top + 16f, 120f, 36f,
                new Widgets.TipText($"LAYER {tab + 1}",
                    tab == 0 ? "THE LAYER AGAINST THE BODY. EVERYTHING GROWS OUT FROM IT." : $"{tab + 1} BLOCKS OUT FROM THE BODY. A BLOCK GOES ON A FACE OF ONE ALREADY BUILT."));
        }

        _w.Ui.Rect(x + 480f, top + 51f, ForgeChrome.CanvasSpan - 480f, 1f, Widgets.Border);

        // The canvas hint
        _w.Ui.Rect(x, top + 52f, ForgeChrome.CanvasSpan, 24f, Widgets.PanelLight);
        _w.Ui.RectOutline(x, top + 52f, ForgeChrome.CanvasSpan, 24f, 1f, Widgets.Border);
        _w.Label(x + 12f, top + 60f, 1, "CLICK A FACE TO BUILD ON IT - RIGHT CLICK REMOVES - DRAG TO TURN", Dim);

        // The rack - a ruler strip down the left edge and a hole that fills the rest.
        float holeTop = top + 76f;
        float holeSpan = ForgeChrome.CanvasFloor - holeTop;
        _w.Ui.Rect(x, holeTop, 56f, holeSpan, Widgets.PanelLight);
        _w.Ui.RectOutline(x, holeTop, 56f, holeSpan, 1f, Widgets.Border);
        float holeX = x + 56f;
        float holeWidth = ForgeChrome.CanvasSpan - 56f;
        // CanvasRect is static and is updated every time the canvas is drawn. The shell's gesture
        // arithmetic reads it, so this must run before the shell draws.
        CanvasRect = (holeX, holeTop, holeWidth, holeSpan);
        _w.Ui.Rect(holeX, holeTop, holeWidth, holeSpan,
            new Vector4(0.008f, 0.012f, 0.02f, 0.35f));
        _w.Ui.RectOutline(holeX, holeTop, holeWidth, holeSpan, 1f, Widgets.Border);

        DrawHoleCorners(holeX, holeTop, holeWidth, holeSpan);
        _shell.Draw(design, _selectedMaterial, (holeX, holeTop, holeWidth, holeSpan),
            placed: MarkDirty, removed: () => { MarkDirty(); Struck?.Invoke(); }, interactive: true);
        DrawStateChips(design, holeX, holeTop + holeSpan);

        // Recentre - brings the shell back into the middle of the rack; below the canvas.
        ForgeChrome.ChromeButton(_w, x, ForgeChrome.CanvasFloor + 8f, 100f, 24f, null,
            "RECENTRE", _shell.Recentre);
    }

    /// <summary>Corner brackets, not a border box - the forge's "canvas" language.</summary>
    void DrawHoleCorners(float x, float y, float w, float h)
    {
        Vector4 a = Widgets.Accent;
        // Top edge.
        _w.Ui.Rect(x, y, 16f, 2f, a);
        _w.Ui.Rect(x, y, 2f, 16f, a);
        _w.Ui.Rect(x + w - 16f, y, 16f, 2f, a);
        _w.Ui.Rect(x + w - 2f, y, 2f, 16f, a);
        // Bottom edge.
        _w.Ui.Rect(x, y + h - 2f, 16f, 2f, a);
        _w.Ui.Rect(x, y + h - 16f, 2f, 16f, a);
        _w.Ui.Rect(x + w - 16f, y + h - 2f, 16f, 2f, a);
        _w.Ui.Rect(x + w - 2f, y + h - 16f, 2f, 16f, a);
    }

    void DrawStateChips(ArmourForgeDesign design, float holeX, float holeBottom)
    {
        (int minX, int maxX, int minY, int maxY, int minZ, int maxZ) = design.LayerBox(design.Sides[0], 3);
        float chipY = holeBottom - 32f;
        float cx = holeX + 12f;
        // The bounds are inclusive, so a box from 0 to 2 is 3 blocks wide.
        string boxText = $"UP TO {maxX - minX + 1} X {maxY - minY + 1} X {maxZ - minZ + 1}";
        if (design.IsTwoSided)
            boxText += design.Kind == ArmourPieceKind.Boots ? " PER FOOT" : " PER LEG";
        cx += ForgeChrome.StateChip(_w, cx, chipY, design.Kind.ToString().ToUpperInvariant(), false) + 6f;
        cx += ForgeChrome.StateChip(_w, cx, chipY, boxText, false) + 6f;
        cx += ForgeChrome.StateChip(_w, cx, chipY, $"{design.BlockCount()} BLOCKS", false) + 6f;
        ForgeChrome.StateChip(_w, cx, chipY, "PLACING " + ForgeMaterials.Get(_selectedMaterial).Display.ToUpperInvariant(), true);
    }

    void DrawReadout(float x, float top, int width, int height)
    {
        ArmourForgeDesign design = _design!;
        float armour = design.ComputeArmour();
        float coverage = design.ComputeCoverage() * 100f;

        // ---------------- WHAT YOU HAVE MADE ----------------
        ForgeChrome.Heading(_w, x, top + 16f, 424f, "WHAT YOU HAVE MADE", "");
        const float rowPitch = 30f;
        const float boxPadY = 8f;

        float y = top + 40f;
        _w.Ui.Rect(x, y, 424f, 204f, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, 424f, 204f, 1f, Widgets.Border);

        float rowY = y + boxPadY;
        ForgeChrome.StatRow(_w, x, rowY, 424f, "ARMOUR - FROM EVERY BLOCK", $"{armour:F0}", "",
            3, armour > 0f ? White : Widgets.Fade(Dim, 0.6f));
        ForgeChrome.StatRow(_w, x, rowY + rowPitch, 424f, "BLOCKS USED", $"{design.BlockCount()}", "", 3);
        ForgeChrome.StatRow(_w, x, rowY + 2f * rowPitch, 424f, "WEIGHT", $"{design.ComputeWeight():F1}", "KG",
            3);
        ForgeChrome.StatRow(_w, x, rowY + 3f * rowPitch, 424f, "COVERAGE", $"{coverage:F0}", "%", 3,
            coverage >= 50f ? GoodText : White);

        ForgeChrome.StatRow(_w, x, rowY + 4f * rowPitch, 424f, "PIECE", design.Kind.ToString().ToUpperInvariant(), "", 2);
        ForgeChrome.StatRow(_w, x, rowY + 5f * rowPitch, 424f, "WORN AS",
            EquipSlots.DisplayName(ArmourForgeDesign.SlotFor(design.Kind)).ToUpperInvariant(), "", 2);
        _w.Label(x + 12f, y + 190f, 1, design.IsTwoSided
            ? "EACH LEG IS BUILT ON ITS OWN - THEY MAY OVERLAP INSIDE"
            : "THE GAP UNDERNEATH IS THE NECK", Dim);

        // ---------------- WHAT IT WILL COST ----------------
        const float costHeading = 260f;
        ForgeChrome.Heading(_w, x, top + costHeading, 424f, "WHAT IT WILL COST", "AFTER CRAFTING");
        BenchStock.DrawCost(_w, x, top + costHeading + 24f, 424f, 196f);
        BenchStock.DrawDiscount(_w, x, top + 496f, 424f, 80f);

        float previewTop = top + 576f;
        float previewBottom = 896f;
        float previewLeft = x + 212f;
        float previewCenterY = (previewTop + previewBottom) * 0.5f;
        // The preview's centre is turned into normalised device coordinates. For example, x = 1500
        // on a 2000-wide screen gives 0.5, and y = 736 on a 1000-high screen gives 1 - 1.472 =
        // -0.472.
        PreviewNdc = (previewLeft / width * 2f - 1f, 1f - previewCenterY / height * 2f);
        _turn.SetHole(x, previewTop, 424f, previewBottom - previewTop);

        _turn.DrawReset(_w, _w.Hot, x + 424f - 120f, previewBottom - 34f, 120f, 28f);

        DrawCommit(x, design.BlockCount() > 0);
    }

    void DrawCommit(float x, bool canForge)
    {
        // A bench makes two things of its work: the piece crafted - which is paid for out of
        // the bag - or a *design* filed for later without any of it being bought.
        BenchLedger ledger = BenchSession.Ledger;
        string stock = "";
        if (BenchSession.Active && ledger.Short)
        {
            // The first material short, named - not the whole bill.
            foreach ((ForgeMaterial material, int need, int have) in ledger.Bill())
            {
                if (need > have)
                {
                    stock = $"NEEDS {need - have} {ForgeMaterials.Get(material).Display.ToUpperInvariant()}";
                    break;
                }
            }
        }

        // At a bench: CRAFT first, then SAVE DESIGN. Elsewhere one button forges a new
        // design or saves the changes to an opened one.
        if (BenchSession.Active)
        {
            // Crafting needs at least one block and a bag that can pay. SAVE DESIGN needs only a
            // block, because filing a design buys nothing.
            bool craftable = canForge && !ledger.Short;
            ForgeChrome.ChromeButton(_w, x, 896f, 424f, 32f, Icon.Craft,
                "CRAFT", TryCraft, craftable, Widgets.Good,
                craftable ? "" : !canForge ? "ADD AT LEAST ONE BLOCK" : stock, Widgets.DangerText);
            ForgeChrome.ChromeButton(_w, x, 936f, 424f, 32f, Icon.Sort,
                "SAVE DESIGN", SaveDesignOnly, canForge);
        }
        else
            ForgeChrome.ChromeButton(_w, x, 896f, 424f, 32f, Icon.Craft, _editing == null ? "FORGE" : "SAVE CHANGES", () => TrySaveWork(), canForge, Widgets.Good,
            canForge ? "" : "ADD AT LEAST ONE BLOCK", Widgets.DangerText);

        // Two-click confirm, apart from the keep so it cannot land under the cursor once the
        // confirm label arrives.
        ForgeChrome.ChromeButton(_w, x, 976f, 424f, 24f, null,
            _confirmingRestart ? "PRESS AGAIN TO START OVER" : "START OVER",
            () =>
            {
                if (_confirmingRestart) DiscardDesign();
                else _confirmingRestart = true;
            },
            true, Widgets.Danger);
    }

    void TryCraft()
    {
        // An opened design that is still a goal is refused before the teaching check and before
        // the bill.
        if (_editing is { } quest)
        {
            string? why = Blueprints.Blocked(quest);
            if (why != null)
            {
                Say(why, 3f, bad: true);
                return;
            }
        }
        // The kind has to be taught before it can be made.
        if (_design is { } laid && !Trainings.MayMake(laid.Kind))
        {
            Say(Trainings.Untrained(laid.Kind), 3f, bad: true);
            return;
        }
        // The ledger decides whether the bag can pay; the bill is in the header.
        if (BenchSession.Ledger.Short)
        {
            Say("NOT ENOUGH MATERIAL - THE BILL IS IN THE HEADER", 2.5f, bad: true);
            return;
        }
        FinalizeForge();
    }

    /// <summary>The hole the shell stands in, in screen space - what the shell's gesture
    /// arithmetic is anchored to.</summary>
    public static (float X, float Y, float W, float H) CanvasRect { get; private set; } =
        (564f, 244f, 724f, 724f);

    public static (float X, float Y) PreviewNdc { get; private set; } = (0.46f, -0.12f);

    /// <summary>The preview turn mediator - see <see cref="PreviewTurn"/>.</summary>
    readonly PreviewTurn _turn;
    readonly ArmourShellView _shell;

    // ---------------- state ----------------

    ArmourForgeDesign? _design;
    ForgeMaterial _selectedMaterial;
    bool _confirmingRestart;
    bool _showingCarried;
    bool _showLoadList;
    int _loadScroll;
    int _loadSelected;
    bool _confirmingDelete;
    ItemDefinition? _editing;
    /// <summary>The carried piece behind the open design - set by
    /// <see cref="StartEditing"/> and taken by <see cref="FinalizeForge"/>, so the crafted
    /// result is an edit of what the player carries rather than a new item.</summary>
    ItemDefinition? _modifying;

    // --- live 3D preview model (built on the render thread) ---
    VoxelModel? _liveModel;
    bool _modelDirty;
    const float RowHeight = 44f;
    int _materialScroll;

    public VoxelModel? LiveModel => _liveModel;
    public float PreviewSpin => _turn.Spin;
    public float PreviewTilt => _turn.Tilt;

    public void Update(float dt)
    {
        _turn.Tick(dt);
        _notice.Tick(dt);
    }

    public void EnsureModelCurrent(GL gl)
    {
        // The preview is rebuilt only when a stroke has marked it dirty, and only here, where a GL
        // context is at hand. The old model is disposed first so its GPU buffers are not leaked.
        if (_design == null || !_modelDirty)
            return;

        _liveModel?.Dispose();
        _liveModel = ArmourForgeModelBuilder.BuildPreviewModel(gl, _design);
        _modelDirty = false;
    }

    void MarkDirty() => _modelDirty = true;

    public void Dispose() => _liveModel?.Dispose();

    /// <summary>Mouse-wheel scroll over the load-list or material-picker column.</summary>
    public void OnScroll(float delta)
    {
        if (_showLoadList)
            _loadScroll = Math.Max(0, _loadScroll - Math.Sign(delta));
        else
            _materialScroll = Math.Max(0, _materialScroll - Math.Sign(delta));
    }
}
