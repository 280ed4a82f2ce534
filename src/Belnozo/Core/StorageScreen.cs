/*
 * Draws and drives one storage window for three uses: the bank vault, a placed chest, and the
 * chest shop. OpenBank, OpenChest or OpenShop sets the mode and the objects to show, and Draw then
 * runs once per frame. Each frame it recomputes the layout fields from the screen size before any
 * drawing helper reads them, so the layout must be placed first. Clicks call the hook delegates
 * the owner assigns. Their answers land in _note, which the foot shows, and the centres of the
 * controls drawn that frame are recorded in Seen for the checks.
 */
using System;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The bank vault, a placed chest and the carpenter's chest shop, all drawn in one
/// window: a frame over a dimmed world, a header band, one or two panels of cells,
/// and a foot with the last answer and the buttons.
///
/// THE DESIGN IS WRITTEN IN CELLS. Nothing here is a fixed-size window: the cell
/// size is chosen from the screen's height and width, and the window is then sized
/// to that, so it never runs off the screen on any resolution.
/// </summary>
internal sealed class StorageScreen
{
    /// <summary>
    /// Chooses which Draw path runs. Bank also needs _vault, Chest also needs _chest, and Shop
    /// needs only _player.
    /// </summary>
    private enum Mode { Bank, Shop, Chest }

    private readonly Widgets _w;
    private Mode _mode;
    private Player _player;
    private Vault _vault;
    /// <summary>
    /// Index of the vault page being shown, each page holding VisibleRows rows. DrawBank clamps it
    /// every frame, so a stale value is harmless.
    /// </summary>
    private int _page;
    /// <summary>
    /// The last answer. While it is non-empty the foot shows it in gold in place of the standing
    /// explanation, and an empty string means there is no answer.
    /// </summary>
    private string _note = "";

    // The open chest and the one being named.
    private Chest _chest;
    /// <summary>
    /// While this is false, OnKeyDown and OnCharacter ignore all input.
    /// </summary>
    private bool _typing;
    /// <summary>
    /// The edit buffer for the chest label. Clicking the field reloads it from chest.Label, and
    /// Commit replaces it with the label actually applied.
    /// </summary>
    private string _labelText = "";

    // Layout, in cells. Width never depends on the cell, which is what lets it be
    // chosen from the height.
    private const int Columns = 6;
    /// <summary>
    /// Serves both as the number of rows the cell height is solved for and as the page size for a
    /// large vault.
    /// </summary>
    private const int VisibleRows = 8;
    /// <summary>
    /// Caps the height that cells may fill, so a very tall screen stops at this window height
    /// rather than stretching to fill it.
    /// </summary>
    private const float MaxWindowH = 1040f;

    /// <summary>
    /// Set when the height is below 960. Every spacing below has a smaller compact value.
    /// </summary>
    private bool _compact;
    /// <summary>
    /// These layout fields are written by LayoutCommon and Place at the start of each draw, then
    /// read by the drawing helpers and by the rectangle properties the checks use.
    /// </summary>
    private float _winX, _winY, _winW, _winH;
    private float _innerX, _innerW;
    private float _gap, _pad, _headBand, _subBand;
    private float _headerY, _headerH, _top, _panelH, _footY, _footH;
    private float _cell, _cellGap, _gridW, _gridH;
    private float _tile, _tileH;

    /// <summary>
    /// Raised by the DONE button. The screen does not close itself.
    /// </summary>
    public event Action CloseRequested;

    /// <summary>
    /// Each of these hooks returns true when the move worked. When a hook is unset, `?? false` in
    /// the callers turns the click into the failure line.
    /// </summary>
    public Func<ItemDefinition, bool> Deposit { get; set; }
    public Func<ItemDefinition, bool> Withdraw { get; set; }
    public Func<ItemDefinition, bool> Collect { get; set; }
    public Func<string> BuyRow { get; set; }    // null when it worked, the reason when it did not
    /// <summary>
    /// The returned line always replaces the note. The bought flag only decides whether the coin
    /// sound plays, and an unset hook makes the click do nothing.
    /// </summary>
    public Func<string, (string line, bool bought)> BuyChest { get; set; }

    public Func<Chest, ItemDefinition, bool> DepositChest { get; set; }
    public Func<Chest, ItemDefinition, bool> WithdrawChest { get; set; }
    /// <summary>
    /// Returns the label to show. When the hook is unset or returns null, Commit falls back to the
    /// chest's own SetLabel result.
    /// </summary>
    public Func<Chest, string, string> LabelChest { get; set; }
    /// <summary>
    /// Receives an empty string to clear the icon, which is what clicking the current icon sends.
    /// </summary>
    public Action<Chest, string> IconChest { get; set; }

    public StorageScreen(Widgets widgets)
    {
        _w = widgets;
    }

    // ------------------------------------------------------------------
    // Rectangles, read from what the last Draw laid out.
    // ------------------------------------------------------------------

    /// <summary>Centres of the controls the screen drew last frame, keyed by what
    /// they do. A cell the screen is not drawing is simply absent.</summary>
    internal System.Collections.Generic.Dictionary<string, Vector2> Seen { get; set; }

    /// <summary>
    /// Stores the centre of a rectangle: a cell at (100, 200) that is 60 wide maps to (130, 230).
    /// It does nothing while no dictionary is attached.
    /// </summary>
    private void See(string name, float x, float y, float w, float h)
    {
        if (Seen != null) Seen[name] = new Vector2(x + w * 0.5f, y + h * 0.5f);
    }

    internal string NoteForChecks => _note;
    internal string TypedForChecks => _typing ? _labelText : "(not typing)";
    /// <summary>
    /// Puts the field into typing with the given text without a click, bypassing the click that
    /// would reload the buffer from the chest.
    /// </summary>
    internal void TypeForChecks(string text) { _typing = true; _labelText = text; }
    internal bool BankUp => _mode == Mode.Bank && _vault != null;
    internal bool ShopUp => _mode == Mode.Shop && _player != null;
    internal (float X, float Y, float W, float H) WindowRect => (_winX, _winY, _winW, _winH);
    internal (float X, float Y, float W, float H) HeaderRect => (_innerX, _headerY, _innerW, _headerH);
    internal (float X, float Y, float W, float H) FootRect => (_innerX, _footY, _innerW, _footH);
    internal (float X, float Y, float W, float H) LeftPanelRect => (_innerX, _top, PanelW, _panelH);
    /// <summary>
    /// The shop has only one panel, so the right rectangle reads as all zeros there.
    /// </summary>
    internal (float X, float Y, float W, float H) RightPanelRect =>
        _mode == Mode.Shop ? default : (_innerX + PanelW + _gap, _top, PanelW, _panelH);
    internal float CellForChecks => _cell;

    // The bank and the chest are two equal panels either side of the gap; the shop
    // is one panel as wide as the window.
    private float PanelW => _mode == Mode.Shop ? _innerW : _gridW + _pad * 2f;
    /// <summary>
    /// Uses the same terms that Chrome and Place add above the grid, so the grid starts exactly
    /// where the panel's bands end.
    /// </summary>
    private float GridTop => _top + _pad + _headBand + _subBand + (_compact ? 4f : 6f);

    // ------------------------------------------------------------------
    // Layout. Everything is a count of cells or of lines; the pixels only exist here.
    // ------------------------------------------------------------------

    private void LayoutCommon(int height)
    {
        _compact = height < 960;
        _gap = _compact ? 10f : 14f;
        _cellGap = _compact ? 4f : 6f;
        // The pad is used on both sides of every panel and below the grid.
        _pad = (_compact ? 12f : 16f) + 3f;
        _headBand = _compact ? 28f : 36f;
        _subBand = _compact ? 18f : 24f;
        _headerH = _compact ? 56f : 74f;
        _footH = _compact ? 46f : 60f;
    }

    // Everything in the window that is not a cell: the frame, the panel chrome, the
    // two bands, the header, the foot and the gaps between. This is what is
    // subtracted from the room before a cell scale is chosen.
    private float Chrome()
    {
        // This sum equals _winH from Place minus gridH. LayoutTwoPanels relies on that equality to
        // solve for the grid height. It comes to 232 compact and 304 otherwise.
        float border = 7f, frameGap = _compact ? 6f : 8f, titleBand = _compact ? 10f : 16f;
        return border * 2f + frameGap + titleBand + _headerH + _footH + _gap * 2f +
               (_pad + _headBand + _subBand + (_compact ? 4f : 6f)) + _pad;
    }

    private void Place(int width, int height, float innerW, float gridH)
    {
        float border = 7f, frameGap = _compact ? 6f : 8f;
        // The side margin from the window edge to the inner area. The vertical margins instead use
        // border, frameGap and titleBand.
        float bezel = border + (_compact ? 14f : 22f);
        float titleBand = _compact ? 10f : 16f;
        _innerW = innerW;
        _winW = innerW + bezel * 2f;
        // Panel height is the bands above the grid, plus the grid itself, plus the bottom pad.
        // These are the same terms GridTop adds.
        _panelH = _pad + _headBand + _subBand + (_compact ? 4f : 6f) + gridH + _pad;
        _winH = border * 2f + frameGap + titleBand + _headerH + _gap * 2f + _footH + _panelH;
        // Floored so the window starts on a whole pixel. A window wider than the screen gets a
        // negative position.
        _winX = MathF.Floor((width - _winW) * 0.5f);
        _winY = MathF.Floor((height - _winH) * 0.5f);
        _innerX = _winX + bezel;
        _headerY = _winY + border + frameGap;
        _top = _headerY + _headerH + _gap;
        _footY = _top + _panelH + _gap;
    }

    private void LayoutTwoPanels(int width, int height)
    {
        LayoutCommon(height);
        // Adding one cellGap turns the room into a whole number of cell pitches, because a grid of
        // n rows is n*(cell+gap) minus one gap.
        float room = MathF.Min(height - (_compact ? 20f : 40f), MaxWindowH) - Chrome() + _cellGap;
        // Example at 1366x768 (compact): room = 748 - 232 + 4 = 520, giving floor(520/8 - 4) = 61.
        // The window then comes out exactly 748 tall.
        float byRoom = MathF.Floor(room / VisibleRows - _cellGap);
        float border = 7f;
        float bezel = border + (_compact ? 14f : 22f);
        // Half of the width left after margins, bezels and the middle gap goes to each panel, and
        // that half is divided into six columns. At 1920 wide, this gives 140.
        float byWidth = MathF.Floor(((width - 32f - bezel * 2f - _gap) * 0.5f - _pad * 2f + _cellGap) / Columns - _cellGap);
        // The smaller of the height and width answers wins, held within 38 to 72. At 1920x1080 the
        // height allows 86 and the width 140, so the clamp gives 72.
        _cell = Math.Clamp(MathF.Min(byRoom, byWidth), 38f, 72f);
        _gridW = Columns * (_cell + _cellGap) - _cellGap;
        _gridH = VisibleRows * (_cell + _cellGap) - _cellGap;
        // The inner width is two grids, four pads and the gap between the panels. For 72-pixel
        // cells that is 924 + 76 + 14 = 1014.
        Place(width, height, _gridW * 2f + _pad * 4f + _gap, _gridH);
    }

    private void LayoutShop(int width, int height, int styles)
    {
        LayoutCommon(height);
        float border = 7f;
        float bezel = border + (_compact ? 14f : 22f);
        // The widest shelf that fits, inside the screen edges, the bezels and the panel pads.
        float maxInner = width - 32f - bezel * 2f - _pad * 2f;
        float maxTile = _compact ? 150f : 190f;
        // At least one tile is assumed, so zero styles never divides by zero.
        int n = Math.Max(1, styles);
        // Each tile is as wide as fits, up to the cap. At 1920 wide with four styles, (1792 - 42)
        // / 4 = 437.5, so the cap of 190 applies.
        _tile = MathF.Floor(MathF.Min(maxTile, (maxInner - (n - 1) * _gap) / n));
        // The height below the art holds the name, the price and the buy hint.
        _tileH = _tile + (_compact ? 62f : 86f);
        float row = n * _tile + (n - 1) * _gap;
        // The window keeps a minimum width, so few styles still give a full-sized window. Four 190
        // tiles give 802 + 38 = 840.
        float innerW = MathF.Max(row + _pad * 2f, _compact ? 520f : 700f);
        Place(width, height, innerW, _tileH);
    }

    // ------------------------------------------------------------------
    // Drawing. The window, the header band with its title, subheading and purse, the
    // panel band with its heading (and a fact floated right) and a smaller one under
    // it, the foot with its line, and the wells.
    // ------------------------------------------------------------------

    private void DrawWindow(int width, int height)
    {
        _w.Dimmer(width, height);
        // Reads the window rectangle, so Place must have run this frame.
        CharacterTheme.WindowFrame(_w.Ui, _winX, _winY, _winW, _winH);
    }

    private void DrawHeader(string title, string sub, long? coins, string icon)
    {
        CharacterTheme.Raised(_w.Ui, _innerX, _headerY, _innerW, _headerH, null, 3f);

        // The purse sits at the right edge when coins are given; otherwise the
        // chest's own icon does.
        float rightEdge = _innerX + _innerW - (_compact ? 14f : 24f);
        // The margin above and below the chest icon inside the header.
        float glyph = _compact ? 6f : 8f;
        float titleRight = rightEdge;
        if (coins != null)
            titleRight = WarmControls.Purse(_w, rightEdge, _headerY, _headerH, _compact, coins.Value);
        else if (icon != null && icon.Length > 0)
        {
            float size = _headerH - glyph * 2f;
            // The icon is a square as tall as the header less its margins, placed flush against
            // the right edge.
            titleRight = rightEdge - size;
            ChestIconArt.Draw(_w.Ui, titleRight, _headerY + glyph, size, icon, 1f);
        }

        float textX = _innerX + (_compact ? 16f : 26f);
        float textRight = titleRight - _gap;
        int big = _compact ? 3 : 4, small = _compact ? 1 : 2;
        float subGap = _compact ? 4f : 6f;
        // Each line is taken as seven units tall per scale step, as elsewhere in this file. The
        // non-compact block is 28 + 6 + 14 = 48, which is centred in the 74-pixel header at offset
        // 13.
        float blockH = 7 * big + subGap + 7 * small;
        float textY = _headerY + MathF.Floor((_headerH - blockH) * 0.5f);
        // Fit may shrink or clip the title to the room left of the purse or icon.
        var (tScale, tClipped) = Widgets.Fit(title.ToUpperInvariant(), textRight - textX, big, 1);
        _w.Label(textX, textY, tScale, tClipped, CharacterTheme.Text);
        var (sScale, sClipped) = Widgets.Fit(sub, textRight - textX, small, 1);
        // Placed under the title's actual fitted scale, so a shrunken title pulls the subheading
        // up.
        _w.Label(textX, textY + 7 * tScale + subGap, sScale, sClipped, CharacterTheme.Muted);
    }

    private void DrawPanel(float x, float width, string heading, string fact, Vector4 factInk, string sub,
        float? subRoom = null)
    {
        CharacterTheme.Raised(_w.Ui, x, _top, width, _panelH, null, 3f);
        float inner = width - _pad * 2f;
        // The fact is drawn alongside the heading in its own ink, at a smaller scale than the
        // heading.
        JournalKit.Heading(_w, x + _pad, _top + _pad, inner, _headBand, heading,
            _compact ? 2 : 3, fact, factInk, _compact ? 1 : 2);
        // a panel's own subheading is measured against that panel's width unless
        // it is given less room
        SubLine(x + _pad, subRoom ?? inner, sub, CharacterTheme.Muted);
    }

    // One line under a panel's heading, fitted to the room it has.
    private void SubLine(float x, float room, string text, Vector4 ink)
    {
        var (scale, clipped) = Widgets.Fit(text, room, _compact ? 1 : 2, 1);
        // Placed two pixels into the sub band, directly under the heading band.
        _w.Label(x, _top + _pad + _headBand + 2f, scale, clipped, ink);
    }

    private void DrawFoot(string standing, float reserved)
    {
        CharacterTheme.Raised(_w.Ui, _innerX, _footY, _innerW, _footH, null, 3f);
        float x = _innerX + _pad;
        // The last answer if there is one, else the standing explanation, in the
        // room left of the buttons. It wraps to two lines before it shrinks.
        float room = _innerW - _pad * 2f - reserved - _gap;
        string line = _note.Length > 0 ? _note : standing;
        Vector4 ink = _note.Length > 0 ? CharacterTheme.Gold : CharacterTheme.Muted;

        // Compact tries only scale 1. Otherwise it tries 2 before 1, allowing up to two lines at
        // each scale.
        foreach (int scale in _compact ? new[] { 1 } : new[] { 2, 1 })
        {
            var lines = JournalKit.Wrap(line, scale, room, 2);
            // The scale is accepted when the wrapped lines, rejoined with spaces, are at least as
            // long as the original. Anything shorter is taken as text cut by the two-line limit.
            if (string.Join(' ', lines).Length >= line.Length)
            {
                float rowPitch = 7 * scale + (scale == 2 ? 6f : 5f);
                // The block height drops the trailing gap. Two lines at scale 2 give 2*20 - 6 =
                // 34, which is centred in 60 at offset 13.
                float blockTop = _footY + MathF.Floor((_footH - (lines.Count * rowPitch - (scale == 2 ? 6f : 5f))) * 0.5f);
                for (int i = 0; i < lines.Count; i++)
                    _w.Label(x, blockTop + i * rowPitch, scale, lines[i], ink);
                return;
            }
        }
        // Reached only when no scale fits within two lines. One line at scale 1, clipped by Fit,
        // is drawn instead.
        var (s1, c1) = Widgets.Fit(line, room, 1, 1);
        _w.Label(x, JournalKit.Mid(_footY, _footH, s1), s1, c1, ink);
    }

    private (float X, float Y, float W, float H) ButtonBox(float widthFromRight, float width)
    {
        // Buttons are the foot height less a margin and are centred vertically in it.
        float h = _footH - (_compact ? 12f : 16f);
        // The right end of a button sits widthFromRight minus width short of the inner right edge,
        // less the pad. A button whose two widths are equal sits flush right.
        return (_innerX + _innerW - _pad - widthFromRight, _footY + (_footH - h) * 0.5f, width, h);
    }

    private void DrawDone()
    {
        float width = _compact ? 110f : 150f;
        // Equal widths put DONE at the far right. The bank's row button is placed one gap to its
        // left.
        var (x, y, w, h) = ButtonBox(width, width);
        WarmControls.Button(_w, x, y, w, h, "DONE", null, () => CloseRequested?.Invoke(),
            true, false, false, null, true);
    }

    // One cell of the grid: a well, the piece in it, and the count in its corner.
    private void DrawCell(float x, float y, ItemDefinition item, Action click, string name = null)
    {
        // The cell is recorded even when empty, so checks can find empty slots.
        if (name != null) See(name, x, y, _cell, _cell);
        // Only a filled cell lights up on hover.
        bool hot = item != null && _w.Hovered(x, y, _cell, _cell);
        WarmControls.Well(_w.Ui, x, y, _cell, _cell, false, hot, item?.Rarity);
        if (item == null) return;

        var (px, piY, side) = InventoryScreen.IconBox(x, y, _cell);
        ItemIcon.Draw(_w.Ui, px, piY, side, item);
        if (item.Count > 1)
        {
            // The larger count is used only for cells of 70 or more, which happens only near the
            // 72 cap.
            int scale = _cell >= 70f ? 2 : 1;
            var (countScale, countText) = Widgets.Fit(item.Count.ToString(), _cell - 8f, scale, 1);
            float lx = x + _cell - 6f, ly = y + _cell - 6f - 7 * countScale;
            // The same count drawn one scale unit down and right in translucent black, under the
            // main text, acts as its shadow.
            _w.LabelRight(lx + countScale, ly + countScale, countScale, countText,
                new Vector4(0f, 0f, 0f, 0.8f));
            _w.LabelRight(lx, ly, countScale, countText, CharacterTheme.Text);
        }

        // The click area is registered for empty cells too. Every caller's action checks for a
        // null item itself.
        _w.Hot(x, y, _cell, _cell, click);
    }

    /// <summary>
    /// Cells step by one cell plus one gap. Column 2 of a 72-pixel grid starts 156 in.
    /// </summary>
    private float CellX(float left, int column) => left + column * (_cell + _cellGap);
    private float CellY(float top, int row) => top + row * (_cell + _cellGap);

    // ------------------------------------------------------------------
    // Modes
    // ------------------------------------------------------------------

    public void OpenBank(Vault vault, Player player)
    {
        _mode = Mode.Bank;
        _vault = vault;
        _player = player;
        // Opening always starts on the first page.
        _page = 0;
        // Set as a note so the welcome shows in gold until the first answer replaces it.
        _note = "THE BLOCK BANK KEEPS WHAT YOU CANNOT CARRY - IN ANY TOWN, THE SAME VAULT.";
    }

    public void OpenChest(Chest chest, Player player)
    {
        _mode = Mode.Chest;
        _chest = chest;
        // Clearing the vault keeps BankUp false while a chest is open.
        _vault = null;
        _player = player;
        // A fresh chest never opens with an edit in progress.
        _typing = false;
        _note = "";
    }

    // The label field types like a field while it has focus.
    public bool IsTyping => _typing;
    internal bool ChestUp => _mode == Mode.Chest && _chest != null;

    public void OnKeyDown(Key key)
    {
        if (!_typing || _chest == null) return;
        // Escape leaves the buffer as typed. The field shows the chest's label again because
        // typing is off, and the next click reloads it.
        if (key == Key.Escape) { _typing = false; return; }
        if (key == Key.Enter) { Commit(); return; }
        // Backspace on an empty buffer does nothing.
        if (key == Key.Backspace && _labelText.Length > 0)
            _labelText = _labelText[..^1];
    }

    public void OnCharacter(char c)
    {
        // Control characters such as Enter and Backspace arrive here too and are handled as keys
        // instead.
        if (!_typing || char.IsControl(c)) return;
        // Characters beyond the label length from StorageDials are dropped, and those kept are
        // stored in upper case.
        if (_labelText.Length < StorageDials.Current.LabelLength)
            _labelText += char.ToUpperInvariant(c);
    }

    private void Commit()
    {
        // Typing stops before the chest check, so Enter always releases focus.
        _typing = false;
        if (_chest == null) return;
        // the city's hook names the chest when there is one and answers; otherwise
        // the chest takes the label itself
        _labelText = LabelChest?.Invoke(_chest, _labelText) ?? _chest.SetLabel(_labelText);
    }

    public void OpenShop(Player player)
    {
        _mode = Mode.Shop;
        _vault = null;
        _player = player;
        _note = "";
    }

    public void Close()
    {
        // With the player cleared, Draw draws nothing until the next Open call. The mode is left
        // as it was.
        _chest = null;
        _typing = false;
        _vault = null;
        _player = null;
        _note = "";
    }

    /// <summary>
    /// The owner's answer, shown in the foot until the next answer or the next Open.
    /// </summary>
    public void Say(string line) => _note = line;

    public void Draw(int width, int height)
    {
        // Only what this frame draws is seen.
        Seen?.Clear();
        // Seen was cleared first, so a closed screen leaves it empty.
        if (_player == null) return;
        // The mode is checked together with its object. A bank mode without a vault draws nothing.
        if (_mode == Mode.Bank && _vault != null) { DrawBank(width, height, _vault, _player); return; }
        if (_mode == Mode.Shop) { DrawShop(width, height, _player); return; }
        if (_mode == Mode.Chest && _chest != null) DrawChest(width, height, _chest, _player);
    }

    /// <summary>
    /// When set and returning true, successful moves play no sound.
    /// </summary>
    public Func<bool> QuietMoves { get; set; }

    private void Report(bool ok, string failure)
    {
        if (ok)
        {
            // A success clears the note, so the foot returns to its standing explanation.
            _note = "";
            if (QuietMoves?.Invoke() != true) Sfx.Play("pickup", 0.5f);
        }
        else
        {
            _note = failure;
        }
    }

    // ------------------------------ bank ------------------------------

    private void DrawBank(int width, int height, Vault vault, Player player)
    {
        // Layout comes first because every later call reads the cell and panel fields.
        LayoutTwoPanels(width, height);
        DrawWindow(width, height);
        DrawHeader("BLOCK BANK", "THE SAME VAULT IN EVERY TOWN", player.Coins, null);

        float leftX = _innerX;
        float rightX = _innerX + PanelW + _gap;
        float gridTop = GridTop;
        float vaultX = leftX + _pad;
        float bagX = rightX + _pad;

        // A vault grown past eight rows pages eight at a time behind two small
        // buttons and says which page it shows.
        int pages = Math.Max(1, (vault.Rows + VisibleRows - 1) / VisibleRows);
        // Keeps the page valid if the vault changed or the last page vanished.
        _page = Math.Clamp(_page, 0, pages - 1);
        float pagerW = _compact ? 52f : 68f;
        float pagerH = _subBand - 2f;
        // Measured from a fixed sample, so the pager buttons do not move as the page digits
        // change.
        float lineW = BitmapFont.Measure("00 / 00", 1);
        // PREV, the page text and NEXT end at the grid's right edge, with 8 pixels either side of
        // the text.
        float pagerX = vaultX + _gridW - (pagerW * 2f + lineW + 16f);
        DrawPanel(leftX, PanelW, "YOUR VAULT", $"{vault.Grid.Used} OF {vault.Slots} FULL", CharacterTheme.Muted,
            $"{vault.Rows} OF {Vault.Dials.MaxRows} ROWS BOUGHT", pages > 1 ? pagerX - vaultX - 8f : (float?)null);
        if (pages > 1)
        {
            float pagerY = _top + _pad + _headBand + (_subBand - pagerH) * 0.5f;
            string lineText = $"{_page + 1} / {pages}";
            WarmControls.Button(_w, vaultX + _gridW - pagerW, pagerY, pagerW, pagerH, "NEXT", null,
                () => _page++, _page < pages - 1, false, false, null, true);
            WarmControls.Button(_w, pagerX, pagerY, pagerW, pagerH, "PREV", null,
                () => _page--, _page > 0, false, false, null, true);
            _w.Label(pagerX + pagerW + 8f + (lineW - BitmapFont.Measure(lineText, 1)) * 0.5f,
                JournalKit.Mid(pagerY, pagerH, 1), 1, lineText, CharacterTheme.Muted);
        }

        int top = _page * VisibleRows;
        // On page 1 of a 10-row vault, top is 8 and two rows are shown. An empty vault shows none.
        int rowsShown = Math.Min(VisibleRows, vault.Rows - top);
        if (vault.Rows == 0)
        {
            // Placed half a cell down inside the first two rows, which the outline loop leaves
            // free.
            float noteY = gridTop + _cell * 0.5f;
            _w.Label(vaultX, noteY, _compact ? 2 : 3, "NO ROOM YET", CharacterTheme.Gold);
            _w.Label(vaultX, noteY + (_compact ? 22f : 34f), _compact ? 1 : 2, "BUY A ROW BELOW TO BEGIN", CharacterTheme.Muted);
        }

        for (int row = 0; row < rowsShown; row++)
        {
            // A row draws only as many slots as both RowWidth and Columns allow.
            for (int col = 0; col < Vault.Dials.RowWidth && col < Columns; col++)
            {
                // The slot index counts whole vault rows from the page top. Row 1, column 2 on
                // page 1 is (8+1)*RowWidth+2.
                int slot = (top + row) * Vault.Dials.RowWidth + col;
                // Declared inside the loop, so each click closure captures this cell's own item.
                ItemDefinition item = vault.Grid.At(slot);
                DrawCell(CellX(vaultX, col), CellY(gridTop, row), item,
                    () => { if (item != null) Report(Withdraw?.Invoke(item) ?? false, "YOUR BAG IS FULL"); },
                    $"vault:{slot}");
            }
        }

        // Rows not yet bought are drawn as faint outlines.
        for (int row = Math.Max(rowsShown, vault.Rows == 0 ? 2 : 0); row < VisibleRows && top + row < Vault.Dials.MaxRows; row++)
            for (int col = 0; col < Vault.Dials.RowWidth && col < Columns; col++)
                _w.Ui.RectOutline(CellX(vaultX, col), CellY(gridTop, row), _cell, _cell, 1f, CharacterTheme.Edge with { W = 0.5f });

        // The player's own grid - the source of everything stored - on the right.
        DrawPanel(rightX, PanelW, "YOUR BAG", $"{player.Inventory.Count} OF 24 FULL", CharacterTheme.Muted, "CLICK A THING TO STORE IT");
        // 24 slots at six per row fill rows 0 to 3 of the right panel.
        for (int slot = 0; slot < 24; slot++)
        {
            ItemDefinition item = player.Inventory.At(slot);
            DrawCell(CellX(bagX, slot % Columns), CellY(gridTop, slot / Columns), item,
                () =>
                {
                    if (item == null) return;
                    // Checked before the hook, so an empty vault gets its own message in place of
                    // "full".
                    if (vault.Rows == 0) { _note = "BUY A ROW FIRST"; return; }
                    Report(Deposit?.Invoke(item) ?? false, "THE VAULT IS FULL");
                },
                $"bag:{slot}");
        }

        // Waiting for collection, under the bag.
        if (vault.Waiting.Count > 0)
        {
            // Row 4 is the first row below the four bag rows.
            int row = VisibleRows / 2;
            float waitY = CellY(gridTop, row) + (_compact ? 2f : 6f);
            _w.Label(bagX, waitY, _compact ? 1 : 2, "WAITING FOR YOU", CharacterTheme.Gold);
            _w.Label(bagX + BitmapFont.Measure("WAITING FOR YOU", _compact ? 1 : 2) + 10f, waitY + (_compact ? 0f : 4f),
                1, "CLICK TO COLLECT", CharacterTheme.Muted);
            float waitTop = waitY + (_compact ? 14f : 24f);
            // At most two rows, twelve items, are shown. Any beyond that stay waiting.
            for (int i = 0; i < vault.Waiting.Count && i < 2 * Columns; i++)
            {
                ItemDefinition item = vault.Waiting[i];
                DrawCell(CellX(bagX, i % Columns), CellY(waitTop, i / Columns), item,
                    () => Report(Collect?.Invoke(item) ?? false, "YOUR BAG IS FULL"), $"waiting:{i}");
            }
        }

        // stopR matches DONE's width. The foot reserves both buttons and the gap between them.
        float stopR = _compact ? 110f : 150f, moreR = _compact ? 264f : 270f;
        DrawFoot("CLICK A THING IN YOUR BAG TO STORE IT, A THING IN THE VAULT TO TAKE IT BACK.",
            moreR + _gap + stopR);

        string caption = vault.AtMax ? "VAULT IS FULL SIZE" : $"BUY A ROW - {vault.NextRowPrice:N0}";
        // widthFromRight covers DONE and the gap as well, so this button ends one gap left of
        // DONE.
        var (x, y, w, h) = ButtonBox(stopR + _gap + moreR, moreR);
        Icon? icon = vault.AtMax ? null : Icon.Coin;
        WarmControls.Button(_w, x, y, w, h, caption, icon, () =>
        {
            string error = BuyRow?.Invoke();
            // A null answer means the row was bought. The note is then left as it was.
            if (error != null) _note = error;
        }, !vault.AtMax, !vault.AtMax && player.Coins >= vault.NextRowPrice,
            !vault.AtMax && player.Coins < vault.NextRowPrice, null, true);

        DrawDone();
    }

    // ------------------------------- chest -------------------------------

    private void DrawChest(int width, int height, Chest chest, Player player)
    {
        // The same two-panel window and the same measured cells the bank uses, so
        // opening a chest looks like opening any other storage. The left panel is
        // the chest.
        LayoutTwoPanels(width, height);
        DrawWindow(width, height);
        // An empty label falls back to a generic title. The chest's icon takes the purse's place
        // in the header.
        DrawHeader(chest.Label.Length > 0 ? chest.Label : "STORAGE CHEST", "KEEPS WHAT YOU PUT IN IT", null, chest.Icon);

        float leftX = _innerX;
        float rightX = _innerX + PanelW + _gap;
        float gridTop = GridTop;
        float chestX = leftX + _pad;
        float bagX = rightX + _pad;

        DrawPanel(leftX, PanelW, "THIS CHEST", $"{chest.Grid.Used} OF {chest.Grid.Capacity} FULL",
            CharacterTheme.Muted, "CLICK A THING TO TAKE IT");
        // The chest's cells run six to a row for as many slots as it has.
        for (int slot = 0; slot < chest.Grid.Capacity; slot++)
        {
            ItemDefinition item = chest.Grid.At(slot);
            DrawCell(CellX(chestX, slot % Columns), CellY(gridTop, slot / Columns), item,
                () => { if (item != null) Report(WithdrawChest?.Invoke(chest, item) ?? false, "YOUR BAG IS FULL"); },
                $"chest:{slot}");
        }

        DrawPanel(rightX, PanelW, "YOUR BAG", $"{player.Inventory.Count} OF 24 FULL", CharacterTheme.Muted, "CLICK A THING TO STORE IT");
        for (int slot = 0; slot < 24; slot++)
        {
            ItemDefinition item = player.Inventory.At(slot);
            DrawCell(CellX(bagX, slot % Columns), CellY(gridTop, slot / Columns), item,
                () => { if (item != null) Report(DepositChest?.Invoke(chest, item) ?? false, "THE CHEST IS FULL"); },
                $"bag:{slot}");
        }

        // The label field: clicking it arms it, Enter commits, Escape drops the edit.
        int afterCells = chest.Grid.Capacity;
        // The field goes under the last chest row, rounding up. With 24 slots, it starts at row 4.
        float labelY = CellY(gridTop, (afterCells + Columns - 1) / Columns) + (_compact ? 2f : 6f);
        float labelH = _compact ? 28f : 36f;
        _w.Label(chestX, labelY, 1, "LABEL", CharacterTheme.Muted);
        // Twelve pixels leave room for the small LABEL caption above the field.
        float fieldY = labelY + 12f;
        See("label", chestX, fieldY, _gridW, labelH);
        bool fieldHot = _w.Hovered(chestX, fieldY, _gridW, labelH);
        CharacterTheme.Recess(_w.Ui, chestX, fieldY, _gridW, labelH,
            _typing ? CharacterTheme.SelectedFill : CharacterTheme.PanelDeep, 2f);
        if (_typing) _w.Ui.RectOutline(chestX, fieldY, _gridW, labelH, 2f, CharacterTheme.Gold);
        else if (fieldHot) _w.Ui.Rect(chestX, fieldY, _gridW, labelH, CharacterTheme.Hover);
        var (labelScale, labelText) = Widgets.Fit(
            _typing ? _labelText + "_" : chest.Label.Length > 0 ? chest.Label : "CLICK TO NAME THIS CHEST",
            _gridW - 20f, 2, 1);
        _w.Label(chestX + 10f, JournalKit.Mid(fieldY, labelH, labelScale), labelScale, labelText,
            _typing || chest.Label.Length > 0 ? CharacterTheme.Text : CharacterTheme.Future);
        // Clicking loads the saved label, so the edit starts from the current name.
        _w.Hot(chestX, fieldY, _gridW, labelH, () => { _typing = true; _labelText = chest.Label; });

        // The icon choices, on their own rows under the label field. Clicking the
        // current one clears it.
        float blockTop = fieldY + labelH + (_compact ? 8f : 12f);
        _w.Label(chestX, blockTop, 1, "ICON - FLOATS ABOVE THE CHEST", CharacterTheme.Muted);
        float tileSize = _compact ? 32f : 40f;
        var styles = StorageDials.Current.ChestIcons;
        for (int i = 0; i < styles.Count; i++)
        {
            // Icons run eight to a row, stepping by tile plus cell gap.
            float x = chestX + i % 8 * (tileSize + _cellGap);
            float y = blockTop + 12f + i / 8 * (tileSize + _cellGap);
            string style = styles[i];
            bool current = chest.Icon == style;
            See("icon:" + style, x, y, tileSize, tileSize);
            WarmControls.Well(_w.Ui, x, y, tileSize, tileSize, current, _w.Hovered(x, y, tileSize, tileSize), null);
            ChestIconArt.Draw(_w.Ui, x + 4f, y + 4f, tileSize - 8f, style, 1f);
            _w.Hot(x, y, tileSize, tileSize, () =>
                IconChest?.Invoke(chest, chest.Icon == style ? "" : style));
        }

        // Row 4 of the right panel sits just below the 24 bag cells.
        float moveY = CellY(gridTop, 4) + (_compact ? 2f : 6f);
        int moveScale = _compact ? 1 : 2;
        JournalKit.Wrapped(_w, bagX, moveY, _gridW, moveScale,
            "TO MOVE A CHEST, PICK IT UP AT THE BENCH IN YOUR HOME OR THE LAND SCREEN - ITS THINGS GO WITH IT.",
            CharacterTheme.Muted, 4);

        // Only DONE sits in this foot, so only its width is reserved.
        DrawFoot("CLICK A THING TO MOVE IT BETWEEN THE CHEST AND YOUR BAG.", _compact ? 110f : 150f);

        DrawDone();
    }

    // ------------------------------- shop -------------------------------

    private void DrawShop(int width, int height, Player player)
    {
        var dials = StorageDials.Current;
        int styles = dials.ChestStyles.Count;
        // The tiles are sized from the style count before anything is drawn.
        LayoutShop(width, height, styles);
        DrawWindow(width, height);
        DrawHeader("STORAGE CHESTS", "FROM THE CARPENTER", player.Coins, null);
        DrawPanel(_innerX, _innerW, "CHOOSE A STYLE", $"{dials.ChestPrice:N0} EACH", CharacterTheme.Gold,
            $"EVERY CHEST HOLDS {dials.ChestSlots} THINGS, A BAG'S WORTH");

        float shelfW = styles * _tile + (styles - 1) * _gap;
        // Centres the shelf, which may be narrower than the minimum window width.
        float shelfX = _innerX + (_innerW - shelfW) * 0.5f;
        float gridTop = GridTop;
        // Decides the price colour on every tile. Buying is still left to the hook.
        bool canBuy = player.Coins >= dials.ChestPrice;
        float nameRoom = _tile - 12f;

        // One name scale for the whole shelf: the largest every style's name fits.
        int nameScale = _compact ? 1 : 2;
        // A scale is stepped down, never below 1, until every name fits. All tiles then share the
        // smallest scale any name needs.
        foreach (string style in dials.ChestStyles)
        {
            string name = (BuildingDesign.ResolveAsset(style)?.Name ?? style).ToUpperInvariant();
            while (nameScale > 1 && BitmapFont.Measure(name, nameScale) > nameRoom) nameScale--;
        }

        for (int i = 0; i < styles; i++)
        {
            string style = dials.ChestStyles[i];
            float x = shelfX + i * (_tile + _gap);
            bool hot = _w.Hovered(x, gridTop, _tile, _tileH);
            See($"style:{i}", x, gridTop, _tile, _tileH);
            JournalKit.Plate(_w.Ui, x, gridTop, _tile, _tileH, false, hot);

            float inset = _compact ? 10f : 14f;
            float art = _tile - inset * 2f;
            // When no art is drawn for the style, a question mark fills the art square.
            if (!ItemIcon.DrawAsset(_w.Ui, x + inset, gridTop + inset, art, style))
                _w.LabelCentred(x + _tile * 0.5f, gridTop + inset + art * 0.5f - 7f, 2, "?", CharacterTheme.Future);

            float nameY = gridTop + inset + art + (_compact ? 6f : 10f);
            // The asset's name is used when it resolves, otherwise the style string itself, fitted
            // at the shared scale.
            var (shownScale, shownName) = Widgets.Fit(
                (BuildingDesign.ResolveAsset(style)?.Name ?? style).ToUpperInvariant(), nameRoom, nameScale, 1);
            _w.LabelCentred(x + _tile * 0.5f, nameY, shownScale, shownName, CharacterTheme.Text);

            int priceScale = _compact ? 2 : 3;
            string price = dials.ChestPrice.ToString("N0");
            Vector4 priceInk = canBuy ? CharacterTheme.Green : Widgets.DangerText;
            float coin = _compact ? 14f : 20f;
            // The coin, a six-pixel space and the price text are measured together, so the pair is
            // centred as one.
            float priceW = coin + 6f + BitmapFont.Measure(price, priceScale);
            // Placed from the shared name scale, so prices line up across tiles.
            float priceY = nameY + 7 * nameScale + (_compact ? 6f : 8f);
            float priceX = x + (_tile - priceW) * 0.5f;
            // The coin is centred on the price text's height.
            Icons.Draw(_w.Ui, Icon.Coin, priceX, priceY + (7 * priceScale - coin) * 0.5f, coin, priceInk, null);
            _w.Label(priceX + coin + 6f, priceY, priceScale, price, priceInk);
            _w.LabelCentred(x + _tile * 0.5f, priceY + 7 * priceScale + (_compact ? 6f : 8f), 1,
                "CLICK TO BUY", CharacterTheme.Muted);

            _w.Hot(x, gridTop, _tile, _tileH, () =>
            {
                var answer = BuyChest?.Invoke(style);
                // An unset hook leaves the note and sound untouched.
                if (answer == null) return;
                _note = answer.Value.line;
                // The coin sound plays only when the answer says a chest was bought.
                if (answer.Value.bought) Sfx.Play("coins", 0.8f);
            });
        }

        // Only DONE is reserved.
        DrawFoot("CLICK A STYLE TO BUY ONE. IT GOES IN YOUR BAG, READY TO PLACE.", _compact ? 110f : 150f);

        DrawDone();
    }
}
