/*
 * Edits a caller's list of loot entries in place, drawing a modal panel each frame while that list
 * is set and treating a null list as closed. Open stores the list, Close drops it, and the input
 * handlers claim keys, characters and scroll while it is open. While the search picker is up, they
 * pass typing and scroll to it; otherwise scroll moves the rows. Draw lays out one row per entry,
 * whose buttons change the entries directly, then overlays the item search picker or the kind
 * list, and both add new lines only when the same id is not already present.
 */
using Belnozo.Items;
using Belnozo.Rendering;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// Edits one loot table inline. Adding an item uses a search picker.
/// </summary>
public sealed class LootPanel
{
    /// <summary>
    /// The item library names plain rows, flags lines whose item is gone, and supplies both
    /// pickers.
    /// </summary>
    private ItemDatabase _items;
    readonly Widgets _w;
    /// <summary>
    /// Held by reference, so every button edits the caller's own table; null means closed, and
    /// every handler and Draw checks it first.
    /// </summary>
    List<LootEntry>? _table;
    string _title;
    /// <summary>
    /// While true, typed characters, Backspace and scroll go to the search picker instead of the
    /// panel.
    /// </summary>
    bool _picking;
    /// <summary>
    /// Index of the first visible row; OnScroll only keeps it at or above zero, and Draw clamps its
    /// top end.
    /// </summary>
    int _scroll;
    readonly ItemSearchPicker _search;

    public LootPanel(Widgets widgets, ItemDatabase items)
    {
        _items = items;
        _w = widgets;
        _title = "";
        _search = new ItemSearchPicker(widgets);
    }

    public bool IsOpen => _table != null;
    public bool IsTyping => _table != null && _picking;

    /// <summary>
    /// Starts a fresh table at the top with the item search picker closed and its query reset.
    /// </summary>
    public void Open(List<LootEntry> table, string title)
    {
        _table = table;
        _title = title;
        _picking = false;
        _search.Reset();
        _scroll = 0;
    }

    public void Close()
    {
        _table = null;
        _picking = false;
    }

    /// <summary>True while it is open, so every key goes here.</summary>
    public bool OnKeyDown(Silk.NET.Input.Key key)
    {
        // Once open, every key is reported as taken; Escape first backs out of the picker and only
        // a second press closes the panel.
        if (_table == null) return false;
        if (_picking && key == Silk.NET.Input.Key.Backspace)
            _search.Erase();

        if (key == Silk.NET.Input.Key.Escape)
        {
            if (_picking) _picking = false;
            else Close();
        }
        return true;
    }

    public bool OnCharacter(char c)
    {
        if (_table == null) return false;
        if (_picking)
            _search.Type(c);
        return true;
    }

    public bool OnScroll(float delta)
    {
        if (_table == null) return false;
        if (_picking)
            _search.Scroll(delta);
        else
            _scroll = Math.Max(0, _scroll - MathF.Sign(delta));
        return true;
    }

    public void Draw(int width, int height)
    {
        var table = _table;
        if (table == null) return;

        _w.Dimmer(width, height);
        // Whole-screen click regions with empty actions sit under the frame's controls, so a stray
        // left or right click outside the frame does nothing.
        _w.Hot(0, 0, width, height, () => { });
        _w.HotRight(0, 0, width, height, () => { });

        // The frame is at most 720 by 560 and keeps 40 pixels clear on each side; at width 1280 it
        // is 720 wide at x = 280.
        float w = Math.Min(720, width - 80);
        float h = Math.Min(560, height - 80);
        float x = (width - w) * 0.5f;
        float y = (height - h) * 0.5f;
        _w.Frame(x, y, w, h);
        _w.LabelCentred(x + w * 0.5f, y + 20, 2, _title.ToUpperInvariant(), Widgets.Accent);
        _w.LabelCentred(x + w * 0.5f, y + 48, 1,
            table.Count == 0
                ? "NOTHING LISTED - THIS CREATURE DROPS THE USUAL WILDERNESS ROLL"
                : "EVERY LINE ROLLS ON ITS OWN. THIS TABLE REPLACES THE USUAL ROLL.",
            Widgets.Dim);

        float rowsEnd = y + h - 56;
        float rowsTop = y + 74;
        float rowH = 26;
        // With h = 560, rows span 430 pixels, which fits 16 rows of 26; at least one row is always
        // shown.
        int visibleRows = Math.Max(1, (int)((rowsEnd - rowsTop) / rowH));
        // Clamped each frame, so removing lines or shrinking the window never leaves the view past
        // the end; 20 lines with 16 visible allow at most 4.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, table.Count - visibleRows));

        for (int i = _scroll; i < Math.Min(table.Count, _scroll + visibleRows); i++)
        {
            DrawRow(x, rowsTop, w, table, i);
            rowsTop += rowH;
        }

        // Shown only when lines are hidden, e.g. "5-20 OF 20".
        if (table.Count > visibleRows)
            _w.LabelRight(x + w - 14, rowsEnd - 12, 1,
                $"{_scroll + 1}-{Math.Min(table.Count, _scroll + visibleRows)} OF {table.Count}", Widgets.Dim);

        float fy = y + h - 46;
        // Four equal buttons with 12 pixels at each end and between them; the last ends at x + w -
        // 12.
        float third = (w - 60) / 4;
        // All three add buttons stop at 16 lines.
        _w.Button(x + 12, fy, third, 34, "ADD ITEM", () => { _picking = true; _search.Reset(); },
            new Vector4(0.16f, 0.3f, 0.44f, 1), enabled: table.Count < 16);
        // Appends straight away, with no check for an existing line.
        _w.Button(x + 24 + third, fy, third, 34, "ADD ROLLED", () =>
            table.Add(new LootEntry { ItemId = "rolled", Chance = 50 }),
            new Vector4(0.16f, 0.3f, 0.44f, 1), enabled: table.Count < 16);
        _w.Button(x + 36 + third * 2, fy, third, 34, "ADD A KIND", () => _pickingKind = true,
            new Vector4(0.16f, 0.3f, 0.44f, 1), enabled: table.Count < 16);
        _w.Button(x + 48 + third * 3, fy, third, 34, "DONE", Close);

        // Pickers are drawn last so they sit over the rows and buttons.
        if (_picking)
            DrawPicker(width, height, x, y, w, h, table);
        if (_pickingKind)
            DrawKindPicker(width, height, x, y, w, h, table);
    }

    /// <summary>
    /// Set by ADD A KIND; cleared by a backdrop click or by choosing a kind.
    /// </summary>
    bool _pickingKind;

    void DrawKindPicker(int width, int height, float px, float py, float pw, float ph, List<LootEntry> table)
    {
        _w.Hot(0, 0, width, height, () => _pickingKind = false);
        var kinds = LootCategories.Names;
        float w = Math.Min(320, pw - 80);
        float x = px + (pw - w) * 0.5f;
        // Grows with the kind list, 24 pixels per kind plus 44 for heading and padding; 5 kinds
        // give 164.
        float ph2 = kinds.Count * 24f + 44;
        float y = py + (ph - ph2) * 0.5f;
        _w.Frame(x, y, w, ph2, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        _w.Label(x + 10, y + 8, 1, "A ROLLED...", Widgets.Dim);
        float ry = y + 26;
        foreach (var kind in kinds)
        {
            // Say what it will give before it is chosen: a kind the
            // library has no item for is a line that can never fire.
            bool stocked = _items.All.Any(i => LootCategories.Holds(kind, i));
            if (_w.Hovered(x + 4, ry, w - 8, 24)) _w.Ui.Rect(x + 4, ry, w - 8, 24, Widgets.PanelLight);
            _w.Label(x + 12, ry + 7, 1, stocked ? kind : kind + " - NONE DRAWN YET",
                stocked ? Widgets.White : Widgets.Dim);
            if (stocked)
            {
                string picked = kind;
                _w.Hot(x + 4, ry, w - 8, 24, () =>
                {
                    // A kind already on the table, compared ignoring case, adds nothing, but the
                    // list still closes.
                    string id = LootTable.WildcardFor(picked);
                    if (!table.Any(e => string.Equals(e.ItemId, id, StringComparison.OrdinalIgnoreCase)))
                        table.Add(new LootEntry { ItemId = id, Chance = 50 });
                    _pickingKind = false;
                });
            }
            ry += 24;
        }
    }

    void DrawRow(float x, float rowY, float w, List<LootEntry> table, int index)
    {
        var entry = table[index];
        // The switch below reads null as a plain item id, an empty string as a roll of any kind,
        // and anything else as a named kind.
        string? kind = LootTable.Wildcard(entry.ItemId);
        bool rolled = kind != null;
        string name = kind switch
        {
            null => (_items.Find(entry.ItemId)?.Name ?? entry.ItemId).ToUpperInvariant(),
            "" => "SOMETHING ROLLED",
            _ => "A ROLLED " + kind.ToUpperInvariant(),
        };

        _w.Ui.Rect(x + 12, rowY, w - 24, 22, new Vector4(0.08f, 0.09f, 0.12f, 0.95f));
        _w.Ui.RectOutline(x + 12, rowY, w - 24, 22, 1, Widgets.Border);
        // A vanished item or unknown kind ("MISSING") or a rarity no item
        // of the kind can supply ("NONE MADE") marks the line, though the
        // table itself is never altered.
        bool broken = kind == null
            ? _items.Find(entry.ItemId) == null
            : kind.Length > 0 && !LootCategories.Known(kind);
        // Only rolled lines with a chosen rarity are checked, and only when not already broken.
        bool unpaid = !broken && kind != null && entry.Rarity is { } r
            && !LootGenerator.CanPay(_items, LootTable.KindOf(entry), r);
        _w.Label(x + 20, rowY + 7, 1, broken ? "MISSING: " + name
            : unpaid ? "NONE MADE: " + name : name,
            broken || unpaid ? Widgets.DangerText : rolled ? Widgets.Dim : Widgets.White);

        float right = x + w - 20;
        // The callbacks capture this row's index and entry, so each button acts on its own line.
        _w.Button(right - 30, rowY + 1, 26, 20, "X", () => table.RemoveAt(index), Widgets.Danger);
        // Raises the maximum from the larger of the two counts, capped at 20: min 2 with max 1
        // becomes 3.
        _w.Button(right - 62, rowY + 1, 26, 20, "+", () => entry.CountMax = Math.Min(20, Math.Max(entry.CountMin, entry.CountMax) + 1));
        _w.Label(right - 118, rowY + 7, 1, entry.CountMax > entry.CountMin
            ? $"x{entry.CountMin}-{entry.CountMax}" : $"x{entry.CountMin}", Widgets.White);
        // Lowers the maximum but not below 1; the label shows a range only while max exceeds min.
        _w.Button(right - 148, rowY + 1, 26, 20, "-", () => entry.CountMax = Math.Max(1, entry.CountMax - 1));
        // Chance moves in steps of 5 within 1 to 100: 98 goes to 100 and 3 goes to 1.
        _w.Button(right - 190, rowY + 1, 26, 20, "+", () => entry.Chance = MathF.Min(100, entry.Chance + 5));
        _w.Label(right - 244, rowY + 7, 1, $"{entry.Chance:0}%", Widgets.White);
        _w.Button(right - 276, rowY + 1, 26, 20, "-", () => entry.Chance = MathF.Max(1, entry.Chance - 5));

        // Rolled lines get a rarity control to the left of the count and chance controls.
        if (rolled)
            DrawRarity(right - 428, rowY + 1, entry, unpaid);
    }

    /// <summary>Which rarity the line is made of. Any rarity keeps
    /// every rarity of its kind in the game in the pool.</summary>
    void DrawRarity(float x, float y, LootEntry entry, bool unpaid)
    {
        // The wide middle button steps forward like the right arrow, and the rarity name is drawn
        // over it.
        _w.Button(x, y, 26, 20, "<", () => entry.Rarity = LootTable.StepRarity(entry.Rarity, -1));
        _w.Button(x + 26 + 4, y, 84, 20, "", () => entry.Rarity = LootTable.StepRarity(entry.Rarity, 1));
        _w.Button(x + 26 + 84 + 8, y, 26, 20, ">", () => entry.Rarity = LootTable.StepRarity(entry.Rarity, 1));
        // Red when no item can supply the rarity, the rarity's own colour when one is set, dim for
        // any rarity.
        var colour = unpaid ? Widgets.DangerText
            : entry.Rarity is { } r ? Rarities.Colour(r) : Widgets.Dim;
        _w.LabelCentred(x + 26 + 4 + 42, y + 6, 1, entry.Rarity is null ? "ANY RARITY" : LootTable.RarityName(entry.Rarity), colour);
    }

    void DrawPicker(int width, int height, float px, float py, float pw, float ph, List<LootEntry> table)
    {
        // A backdrop click closes the picker; choosing an item does not.
        _w.Hot(0, 0, width, height, () => _picking = false);
        // Items without an id are left out, and the rest are sorted by name ignoring case.
        var choices = _items.All.Where(i => !string.IsNullOrEmpty(i.Id))
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(i => (i.Id, i.Name)).ToList();
        float w = Math.Min(420, pw - 80);
        float h = Math.Min(ph - 40, 422);
        float x = px + (pw - w) * 0.5f;
        float y = py + (ph - h) * 0.5f;
        _search.Draw(x, y, w, h, choices,
            picked =>
            {
                // Picking an id already on the table, ignoring case, adds nothing.
                if (!table.Any(e => string.Equals(e.ItemId, picked, StringComparison.OrdinalIgnoreCase)))
                    table.Add(new LootEntry { ItemId = picked, Chance = 50 });
            },
            marked: id => table.Any(e => string.Equals(e.ItemId, id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Lets code in the same assembly reach the panel's search picker.
    /// </summary>
    internal ItemSearchPicker SearchForChecks => _search;
}
