using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The notes for the update that has just been applied, shown as a modal card one page at a time:
/// a dimmer, a framed panel, the text scrolling inside it, any gift the update brings, and one
/// primary button that takes the page.
/// </summary>
internal sealed class UpdateNotesScreen
{
    public const float Width = 1040f;

    private const float Pad = 28f;
    private const float TextWidth = 968f;
    private const float HeadHeight = 112f;
    private const float FootHeight = 76f;
    private const float LinePitch = 24f;
    private const float ParagraphGap = 10f;
    private const float SectionGap = 18f;
    private const float GiftGap = 18f;
    private const int GiftColumns = 2;
    private const float GiftHeadRoom = 44f;
    private const float GiftRowGap = 8f;
    private const int Text = 2;

    private readonly Widgets _w;
    private readonly List<UpdateNote> _pages = new();
    private int _page;

    /// <summary>Which notes to show, oldest first, and the place to describe a rewarded item from.</summary>
    public void Open(IEnumerable<UpdateNote> notes, Func<string, Items.ItemDefinition?> items)
    {
        _pages.Clear();
        _pages.AddRange(notes);
        _page = 0;
        // The scroll is reset so a new set of notes never opens partway down the page.
        _scroll = 0;
        _items = items;
        GiftPreview = null;
    }

    /// <summary>Put the screen away - nothing here is the player's, so nothing is reverted.</summary>
    public void Close()
    {
        _pages.Clear();
        _page = 0;
        GiftPreview = null;
    }

    /// <summary>Fires for every note as it is taken.</summary>
    public event Action<UpdateNote>? PageTaken;

    /// <summary>Fires once, when the last of them has been taken.</summary>
    public event Action? Finished;
    private float _scroll;
    private Func<string, Items.ItemDefinition?> _items = _ => null;

    /// <summary>Whether the first gift item is drawn turning in 3D, in place of its flat icon.</summary>
    public bool TurnsIn3D { get; set; }

    public bool IsOpen => _page < _pages.Count;
    internal UpdateNote? Showing => IsOpen ? _pages[_page] : null;

    /// <summary>
    /// The first gift item and the centre and size of its tile, as last drawn.
    /// </summary>
    public (Items.ItemDefinition Item, float CentreX, float CentreY, float Size)? GiftPreview { get; private set; }

    public void Confirm()
    {
        if (!IsOpen) return;
        // The note is taken as it is read, not when the list becomes empty.
        var note = _pages[_page];
        // The page advances and the preview is cleared before the events fire, so a handler that
        // reads Showing or calls Open again sees the new state.
        _page++;
        _scroll = 0;
        GiftPreview = null;
        PageTaken?.Invoke(note);
        // Finished fires only on the confirm that empties the list; later calls return early
        // because IsOpen is false.
        if (!IsOpen) Finished?.Invoke();
    }

    /// <summary>Take every page left, in their own order - for state that does not need to be shown again.</summary>
    public void TakeAll()
    {
        while (IsOpen)
        {
            var note = _pages[_page];
            _page++;
            PageTaken?.Invoke(note);
        }
        GiftPreview = null;
        // Finished fires even when nothing was left to take.
        Finished?.Invoke();
    }

    /// <summary>A positive wheel moves up the page.</summary>
    public void OnScroll(float wheel) => _scroll -= wheel * LinePitch * 3f;

    /// <summary>Where the confirm button last was, so input can be tested after drawing.</summary>
    internal (float X, float Y, float W, float H) ButtonForChecks { get; private set; }

    public UpdateNotesScreen(Widgets widgets) => _w = widgets;

    /// <summary>
    /// The note laid out: each line, the top of the page, and where the page ends. Pure arithmetic, so
    /// the scroll can be clamped before anything is drawn.
    /// </summary>
    internal static (List<Line> Lines, float Content) Lay(UpdateNote note)
    {
        var lines = new List<Line>();
        float y = 0;
        if (note.Summary.Length > 0)
        {
            Add(note.Summary, Widgets.White, 0, "");
        }
        foreach (var point in note.Points) Add(point, Widgets.White, 0, "- ");
        foreach (var section in note.Sections)
        {
            // Sections after any earlier line get an extra 8 px, added on top of the previous
            // block's ParagraphGap.
            if (lines.Count > 0) y += 8;
            if (section.Heading.Length > 0)
            {
                lines.Add(new Line(y, UpdateFiles.Plain(section.Heading), Widgets.Legend, 0));
                y += Pad;
            }
            foreach (var point in section.Points) Add(point, Widgets.White, 0, "- ");
        }
        // The trailing ParagraphGap after the last block is dropped so the content height ends at
        // the last line; an empty note gives 0, never negative.
        return (lines, MathF.Max(0, y - ParagraphGap));

        void Add(string text, Vector4 colour, float indent, string lead = "")
        {
            // The lead's width is taken out of the room so wrapped rows line up under the first
            // row's text, not under the dash.
            var rows = Wrap(UpdateFiles.Plain(text), TextWidth - indent - BitmapFont.Measure(lead, Text));
            for (int i = 0; i < rows.Count; i++)
            {
                if (i == 0 && lead.Length > 0) lines.Add(new Line(y, lead, Widgets.Legend, indent));
                lines.Add(new Line(y, rows[i], colour, indent + BitmapFont.Measure(lead, Text)));
                y += LinePitch;
            }
            y += ParagraphGap;
        }
    }

    internal readonly record struct Line(float Y, string Text, Vector4 Colour, float Indent);

    /// <summary>
    /// One screen's worth. The card is sized from the note rather than from a fraction of the window,
    /// and the text scrolls inside it when there is more than fits.
    /// </summary>
    public void Draw(int width, int height)
    {
        var note = Showing;
        if (note is null) return;
        _w.Dimmer(width, height);

        var (lines, content) = Lay(note);
        bool gives = note.Gives;
        float giftHeight = gives ? GiftHeightFor(note, Width - Pad * 2f) : 0;

        // Never taller than the window, and short notes do not leave a hole in the middle.
        float chrome = HeadHeight + FootHeight + (gives ? giftHeight + SectionGap : 0);
        // The text area is clamped between 72 px and what the window leaves after 96 px of margin
        // and the chrome; when the window is too short the 72 px floor wins and the card
        // overflows. A 200 px note with no gift in 1080 px gives min(200, 1080-96-188) = 200.
        float view = MathF.Max(72, MathF.Min(content, height - 96f - chrome));
        float page = chrome + view + 8;

        // Positions are floored to a multiple of 4 so the card stays on the same pixel grid as the
        // bitmap font.
        float x = MathF.Floor((width - Width) * 0.5f / 4f) * 4f;
        float y = MathF.Floor((height - page) * 0.5f / 4f) * 4f;
        _w.Frame(x, y, Width, page);
        _w.Ui.Rect(x + 1, y + 1, Width - 2, 3, Widgets.Legend);

        _w.Label(x + Pad, y + 22, Text, "UPDATE " + UpdateFiles.Plain(note.Version), Widgets.Legend);
        if (note.Date.Length > 0) _w.LabelRight(x + Width - Pad, y + 22, Text, UpdateFiles.Plain(note.Date), Widgets.Dim);

        var (size, title) = Widgets.Fit(UpdateFiles.Plain(note.Title), Width - Pad * 2f, 3, Text);
        _w.Label(x + Pad, y + (size == 3 ? 50 : 54), size, title, Widgets.White);
        _w.Ui.Rect(x + Pad, y + HeadHeight - 20, Width - Pad * 2f, 1, Widgets.Border);

        float top = y + HeadHeight;
        float max = MathF.Max(0, content - view);
        // Clamped here because the maximum depends on the laid-out content and the view, which are
        // only known at draw time; OnScroll can push the value out of range.
        _scroll = Math.Clamp(_scroll, 0, max);

        foreach (var line in lines)
        {
            float ly = line.Y - _scroll;
            // Lines partly outside the view are skipped, not clipped; 16 is taken as the glyph
            // height at text size 2.
            if (ly < -0.5f || ly + 16 > view + 0.5f) continue;
            _w.Label(x + Pad + line.Indent, top + ly, Text, line.Text, line.Colour);
        }
        if (max > 0)
        {
            int shown = (int)(view / LinePitch);
            int lineCount = (int)MathF.Ceiling(content / LinePitch);
            _w.ScrollTrack(x + Width - Pad + 4, top, view, shown, lineCount, (int)(_scroll / LinePitch));
        }

        float y0 = top + view + 8 + SectionGap;
        // Cleared each frame so a note without a gift item leaves no stale preview from the
        // previous page.
        GiftPreview = null;
        if (gives) DrawGift(note, x + Pad, y0, Width - Pad * 2f);

        float foot = y + page - LinePitch - 32;
        // Decides the button label: the last page says OKAY or TAKE THE GIFT instead of NEXT.
        bool last = _page == _pages.Count - 1;
        string counter = _pages.Count > 1 ? $"{_page + 1} OF {_pages.Count}" : "";
        // The half-pixel tolerance keeps the hint from showing when the scroll sits at the maximum
        // after float rounding.
        if (_scroll < max - 0.5f)
        {
            counter = counter.Length > 0 ? counter + "   -   SCROLL FOR MORE" : "SCROLL FOR MORE";
        }
        if (counter.Length > 0) _w.Label(x + Pad, foot + 9, Text, counter, Widgets.Dim);

        string goLabel = gives ? last ? "TAKE THE GIFT" : "TAKE IT - NEXT" : last ? "OKAY" : "NEXT";
        ButtonForChecks = (x + Width - Pad - 260, foot, 260, 32);
        _w.Button(x + Width - Pad - 260, foot, 260, 32, goLabel, Confirm, Widgets.Good, true);
        _w.LabelRight(x + Width - Pad - 260 - 16, foot + 9, Text, "ENTER", Widgets.Dim);
    }

    /// <summary>The height of the gift panel.</summary>
    internal static float GiftHeightFor(UpdateNote note, float width)
    {
        var gift = note.Gift;
        if (gift is null) return 0;
        // Rounds up: 3 items in 2 columns make 2 rows.
        int rows = (gift.Items.Count + GiftColumns - 1) / GiftColumns;
        float tiles = GiftHeadRoom + rows * 84f; // 76 px tile and the gap below it
        // With no item rows, Pad makes room for the "ADDED TO YOUR CHARACTER" line that DrawGift
        // draws there.
        if (rows == 0) tiles += Pad;
        // At most two note lines are counted, matching the two that DrawGift draws.
        int noteLines = Math.Min(2, Wrap(UpdateFiles.Plain(note.GiftNote), width - 32).Count);
        if (noteLines > 0) tiles += 6 + noteLines * 20;
        return tiles + ParagraphGap;
    }

    private void DrawGift(UpdateNote note, float x, float y, float w)
    {
        var gift = note.Gift!;
        float height = GiftHeightFor(note, w);
        _w.Ui.Rect(x, y, w, height, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, height, 1, Widgets.Legend);
        _w.Label(x + 16, y + 14, Text, "A GIFT FROM THE GAMEMAKER", Widgets.Legend);
        var gainsGift = new List<string>();
        if (gift.Coins > 0) gainsGift.Add($"+{gift.Coins} COINS");
        if (gift.Experience > 0) gainsGift.Add($"+{gift.Experience} XP");
        if (gainsGift.Count > 0)
        {
            _w.LabelRight(x + w - 16, y + 14, Text, string.Join("   ", gainsGift), Widgets.WarnText);
        }
        float tile = FootHeight;
        // The width of one column: the panel less 16 px margins on both sides and the 16 px gap
        // between columns, split in two.
        float remindHeight = (w - 32 - 16) / GiftColumns;
        float textArea = remindHeight - tile - 14;
        for (int i = 0; i < gift.Items.Count; i++)
        {
            var reward = gift.Items[i];
            var item = _items(reward.ItemId);
            float cx = x + 16 + (i % GiftColumns) * (remindHeight + 16);
            float cy = y + GiftHeadRoom + (i / GiftColumns) * (tile + GiftRowGap);
            _w.Ui.Rect(cx, cy, tile, tile, Widgets.Panel);
            _w.Ui.RectOutline(cx, cy, tile, tile, 1, Widgets.Border);
            // The preview is recorded before the icon is drawn, so a 3D renderer can draw the
            // first item over the tile even when its flat icon is skipped.
            if (i == 0 && item is not null) GiftPreview = (item, cx + tile * 0.5f, cy + tile * 0.5f, tile);
            if (item is not null && (i != 0 || !TurnsIn3D))
            {
                ItemIcon.Draw(_w.Ui, cx + 8, cy + 8, tile - 16, item);
            }
            string what = UpdateFiles.Plain(item?.Name ?? reward.ItemId);
            if (reward.Count > 1) what = $"{reward.Count} {what}";
            var rows = Wrap(what, textArea);
            // Item names longer than two rows are folded into a second row fitted to the space, so
            // the text never spills out of its tile.
            if (rows.Count > 2)
            {
                rows = new List<string> {
                    rows[0],
                    Widgets.Fit(string.Join(" ", rows.Skip(1)), textArea, 2, 2).Item2
                };
            }
            float textTop = cy + (tile - (rows.Count * 20 - 6)) * 0.5f;
            for (int r = 0; r < rows.Count; r++)
                _w.Label(cx + tile + 14, textTop + r * 20, Text, rows[r],
                    item is null ? Widgets.DangerText : Widgets.White);
        }
        int giftRows = (gift.Items.Count + GiftColumns - 1) / GiftColumns;
        float below = y + GiftHeadRoom + giftRows * (tile + GiftRowGap) + (giftRows == 0 ? Pad : 0);
        if (giftRows == 0)
        {
            _w.Label(x + 16, y + GiftHeadRoom, Text, "ADDED TO YOUR CHARACTER", Widgets.Dim);
        }
        var noteRows = Wrap(UpdateFiles.Plain(note.GiftNote), w - 32);
        for (int r = 0; r < Math.Min(2, noteRows.Count); r++)
            _w.Label(x + 16, below + 6 + r * 20, Text, noteRows[r], Widgets.Dim);
    }

    /// <summary>Word-wrapped to the room; a word too long for it gets a row of its own.</summary>
    internal static List<string> Wrap(string text, float room)
    {
        var rows = new List<string>();
        string row = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string next = row.Length == 0 ? word : row + " " + word;
            // A word is only moved to a new row when the row already holds something, so a word
            // wider than the room sits alone on its row instead of making an empty row.
            if (row.Length > 0 && BitmapFont.Measure(next, Text) > room)
            {
                rows.Add(row);
                row = word;
            }
            else
            {
                row = next;
            }
        }
        if (row.Length > 0) rows.Add(row);
        return rows;
    }
}
