/*
 * Runs a full-screen salvage menu over a player's forged pieces, carried or worn. Open binds a
 * player and clears the pick, message and timers, and Draw then runs once per frame. Each frame
 * Draw rebuilds the sorted list of salvageable pieces, recomputes the shared layout fields from
 * the screen size, and draws the header, grid, return column, commit bar and outcome line in that
 * order. Clicking a tile stores the pick, and holding the cursor on the commit bar fills _hold. A
 * click after a full hold calls Confirm, which reports a bench order, breaks the piece and posts
 * the result line.
 */
using System.Diagnostics;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;

using Belnozo.World;

namespace Belnozo.Core;

// =============================================================================
// SALVAGE_SCREEN -
//
//   Giving a kept piece back and taking half of what it cost out of it.
//   A dimmer, a header frame with a way out, a grid of everything forged that
//   is carried or worn, and a column that shows what comes back:
//
//     The hold-to-destroy button. The commit only fires once the cursor has
//     sat on it and the bar behind the words has run its length.
//     The return rows. What salvaging actually does is LESS than the piece
//     cost, rounded down per material, so the figures come before the button.
//
//   Breaking a piece DESTROYS it. A worn piece is taken off as well.
// =============================================================================

public sealed class SalvageScreen
{
    /// <summary>
    /// Every drawing, hover test and click region goes through this one widget set.
    /// </summary>
    private readonly Widgets _w;

    private const float PanelWidth = 1600f;
    /// <summary>
    /// These layout values are static and rewritten at the start of each Draw from the current
    /// screen size, before any drawing helper reads them.
    /// </summary>
    private static float _panelW;
    private static float _headY;
    private static float _bodyY;
    private static float _bodyH;
    private static float _columnX;
    private static float _stripW;
    private static float _commitY;
    private static float _rise;

    /// <summary>
    /// Fixed offsets laid out against a body top of BodyY; drawing code passes the Y values through
    /// Up so they follow the actual body top.
    /// </summary>
    private const float HeaderY = 48f;
    private const float HeaderH = 72f;
    private const float BodyY = 168f;
    private const float BodyH = 848f;
    private const float GridInset = 16f;
    private const float StripY = 184f;
    private const float StripH = 16f;
    private const float GridStripW = 1032f;
    private const float GridY = 208f;
    private const float Tile = 76f;
    private const float Foot = 16f;
    private const float PitchX = 82f;
    private const float PitchY = 98f;
    private const int Columns = 6;
    private const float ColumnOffset = 1080f;
    private const float ColumnWidth = 504f;
    private const float ReturnY = 208f;
    private const float ReturnH = 560f;
    private const float CommitY = 952f;
    private const float CommitH = 32f;
    private const float ChipsY = 48f;
    private const float AbilitiesY = 76f;
    private const float ChipH = 14f;
    private const float LineH = 7f;
    private const float DividerY = 96f;
    private const float RowsY = 112f;
    private const float MaterialRowH = 44f;
    private const int MaterialRows = 4;
    private const float RateY = 312f;
    private const float RateH = 60f;
    private const float BannerY = 388f;
    private const float BannerH = 44f;
    private const float WhereY = 456f;
    private const float WhereSecondY = 470f;
    /// <summary>
    /// Seconds the cursor must stay on the commit bar before a click is accepted.
    /// </summary>
    private const float HoldSeconds = 0.6f;

    private const string CommitCaption = "HOLD TO SALVAGE";
    private const float CommitTextPad = 20f;
    private const float IconPx = 12f;

    private Player? _player;
    private ItemDefinition? _picked;
    /// <summary>
    /// Outcome line shown under the return panel; an empty string hides it.
    /// </summary>
    private string _told;
    /// <summary>
    /// Seconds of hover gathered on the commit bar, capped at HoldSeconds and reset to zero
    /// whenever the bar is not hovered.
    /// </summary>
    private float _hold;
    /// <summary>
    /// Stopwatch timestamp of the previous frame; zero means no frame yet, so the next delta counts
    /// as zero.
    /// </summary>
    private long _tick;

    public SalvageScreen(Widgets widgets)
    {
        _w = widgets;
        _told = "";
    }

    /// <summary>
    /// Shifts a design-time Y by _rise; with the body at 88 and BodyY 168 the shift is -80, so
    /// StripY 184 lands at 104.
    /// </summary>
    private static float Up(float y) => y + _rise;

    public bool IsOpen { get; private set; }

    public event Action<string>? Told;

    public Action<BenchOrder>? Report { get; set; }

    /// <summary>
    /// Sets the outcome line from outside without raising Told.
    /// </summary>
    public void Said(string line)
    {
        _told = line;
    }

    /// <summary>
    /// Clearing _tick makes the first frame after opening count zero seconds, so no elapsed time
    /// from before the screen opened fills the hold bar.
    /// </summary>
    public void Open(Player player)
    {
        _player = player;
        _picked = null;
        _told = "";
        _hold = 0;
        _tick = 0;
        IsOpen = true;
    }

    /// <summary>
    /// _told is left as it is here; Open clears it instead.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        _player = null;
        _picked = null;
        _hold = 0;
        _tick = 0;
    }

    /// <summary>
    /// Sorting by name with a case-insensitive compare keeps grid positions steady from frame to
    /// frame.
    /// </summary>
    private List<ItemDefinition> Salvageable()
    {
        var player = _player;
        if (player == null)
            return new List<ItemDefinition>();
        return player.CarriedAndWorn(Salvage.CanSalvage)
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Gives the equipment slot that holds the piece, or null when it is only carried; a null
    /// return is what marks a tile as not worn.
    /// </summary>
    private EquipSlot? SlotOf(ItemDefinition item)
    {
        var player = _player;
        if (player == null)
            return null;
        return Salvage.SlotOf(player, item);
    }

    public void Draw(int width, int height)
    {
        if (!IsOpen || _player == null) return;

        var items = Salvageable();
        // A pick that is no longer in the list (for example, one just broken) is dropped by
        // reference, and its hold is cleared so the bar starts empty.
        if (_picked != null && !items.Any(i => ReferenceEquals(i, _picked)))
        {
            _picked = null;
            _hold = 0;
        }

        float dt = Tick();
        _w.Dimmer(width, height);

        float px = 0;
        _panelW = width;
        _headY = 0;
        _bodyY = 88;
        // At 1080 pixels high the body is 1080 - 16 - 88 = 976 tall.
        _bodyH = height - 16 - _bodyY;
        _rise = _bodyY - BodyY;
        // At 1920 wide the return column starts at 1920 - 16 - 504 = 1400 and the grid strip is
        // 1400 - 40 = 1360 wide.
        _columnX = width - 16 - ColumnWidth;
        _stripW = _columnX - 24 - 16;
        // The commit bar sits two bar-heights above the body's bottom: at 1080 high that is 88 +
        // 976 - 64 = 1000.
        _commitY = _bodyY + _bodyH - CommitH - CommitH;

        DrawHeader(px);
        _w.Frame(px, _bodyY, _panelW, _bodyH, null);
        DrawGridHeading(px, items);
        DrawGrid(px, items);
        DrawReturn(px);
        DrawCommit(px, dt);
        DrawOutcome(px);
    }

    /// <summary>
    /// Returns the seconds since the last call. The value is capped at 0.1 so that a long stall
    /// between frames cannot fill most of the hold bar at once.
    /// </summary>
    private float Tick()
    {
        long now = Stopwatch.GetTimestamp();
        float dt = _tick == 0 ? 0f : (float)((double)(now - _tick) / Stopwatch.Frequency);
        _tick = now;
        return MathF.Min(dt, 0.1f);
    }

    private void DrawHeader(float px)
    {
        _w.Frame(px, _headY, _panelW, HeaderH, null);
        _w.Label(px + 12, _headY + 12, 3, "SALVAGE", Widgets.White);
        _w.Label(px + 12, _headY + 44, 1, "BREAKING A PIECE DESTROYS IT. YOU GET HALF OF WHAT IT COST BACK.", Widgets.Dim);

        float x = px + _panelW - 144;
        float y = _headY + 20;
        bool hot = _w.Hovered(x, y, 120, CommitH);
        _w.Ui.Rect(x, y, 120, CommitH, hot ? Widgets.AccentWash : Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, 120, CommitH, 1, hot ? Widgets.Accent : Widgets.Border);
        if (hot)
            _w.Ui.Rect(x, y, 2, CommitH, Widgets.Accent);

        float captionWidth = BitmapFont.Measure("LEAVE", 2);
        // Centres the close icon and caption together: a 20-pixel slot for the icon plus the
        // caption width, placed in the middle of the 120-wide button.
        float left = x + (120 - (20 + captionWidth)) * 0.5f;
        Icons.Draw(_w.Ui, Icon.Close, left, y + 10, 12, Widgets.Dim);
        _w.Label(left + 20, y + 9, 2, "LEAVE", Widgets.White);
        _w.LabelCentred(x + 60, _headY + 56, 1, "ESC", Widgets.Dim);
        // Clicking the LEAVE button closes the screen.
        _w.Hot(x, y, 120, CommitH, Close);
    }

    private void DrawGridHeading(float px, List<ItemDefinition> items)
    {
        // A piece counts as worn when SlotOf finds an equipment slot for it.
        int worn = items.Count(i => SlotOf(i).HasValue);
        string title = "EVERYTHING YOU CARRY THAT WAS FORGED";
        string count = $"{items.Count} PIECES - {worn} WORN";

        float left = px + 16;
        float right = left + _stripW;
        _w.Label(left, Up(StripY), 1, title, Widgets.Dim);
        _w.LabelRight(right, Up(StripY), 1, count, Widgets.Dim);

        float ruleFrom = left + BitmapFont.Measure(title, 1) + 8;
        float ruleTo = right - BitmapFont.Measure(count, 1) - 8;
        // The divider between title and count is drawn only when the two labels leave room for it
        // on a narrow screen.
        if (ruleTo > ruleFrom)
            _w.Ui.Rect(ruleFrom, Up(StripY) + 8, ruleTo - ruleFrom, 1, Widgets.Border);
    }

    private void DrawGrid(float px, List<ItemDefinition> items)
    {
        float left = px + GridInset;
        if (items.Count == 0)
        {
            _w.LabelCentred(left + 243, Up(GridY) + 180, 2, "NOTHING YOU CARRY WAS FORGED", Widgets.Dim);
            return;
        }

        // Tiles stop where the body frame ends, less the inset.
        float bottom = _bodyY + _bodyH - GridInset;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Six tiles to a row: index 7 falls in column 1, row 1, at left + 82 and Up(208) + 98.
            float x = left + i % Columns * PitchX;
            float y = Up(GridY) + i / Columns * PitchY;
            // The loop ends at the first tile whose foot would cross the bottom, so pieces past
            // that point are not drawn or clickable.
            if (y + Tile + Foot > bottom)
                break;
            DrawTile(x, y, item);
        }
    }

    private void DrawTile(float x, float y, ItemDefinition item)
    {
        bool picked = ReferenceEquals(item, _picked);
        bool hot = _w.Hovered(x, y, Tile, Tile + Foot);

        // The fill is chosen in order: picked first, then hovered, then plain.
        _w.Ui.Rect(x, y, Tile, Tile, picked ? Widgets.AccentSelect : hot ? Widgets.AccentWash : Widgets.PanelLight);
        ItemIcon.Draw(_w.Ui, x + 14, y + 14, 48, item, 1f);

        if (SlotOf(item).HasValue)
        {
            _w.Ui.Rect(x, y, Tile, 14, Widgets.Fade(Widgets.Warn, 0.45f));
            _w.LabelCentred(x + Tile / 2, y + 4, 1, "WORN", Widgets.WarnText);
        }

        // The outline is accent-coloured when the tile is picked or hovered, and coloured by
        // rarity otherwise.
        _w.Ui.RectOutline(x, y, Tile, Tile, picked ? 2 : 1, picked || hot ? Widgets.Accent : Rarities.Colour(item.Rarity));
        if (hot && !picked)
            CornerTicks(x, y);

        var edge = picked ? Widgets.Accent : Widgets.Border;
        _w.Ui.Rect(x, y + Tile, Tile, Foot, picked ? Widgets.AccentSelect : Widgets.PanelLight);
        _w.Ui.Rect(x, y + Tile, 1, Foot, edge);
        _w.Ui.Rect(x + Tile - 1, y + Tile, 1, Foot, edge);
        _w.Ui.Rect(x, y + Tile + Foot - 1, Tile, 1, edge);

        string name = item.Name.ToUpperInvariant();
        // Names longer than 12 characters are cut so they fit the 76-pixel foot.
        if (name.Length > 12)
            name = name.Substring(0, 12);
        _w.LabelCentred(x + Tile / 2, y + Tile + 4, 1, name, Widgets.White);

        // Picking a tile resets the hold, so progress made on one piece never carries over to
        // another.
        _w.Hot(x, y, Tile, Tile + Foot, () =>
        {
            _picked = item;
            _hold = 0;
        });
    }

    private void CornerTicks(float x, float y)
    {
        // Marks holds four floats per rectangle (x offset, y offset, width, height), so the loop
        // steps by four.
        for (int i = 0; i < Marks.Length; i += 4)
            _w.Ui.Rect(x + Marks[i], y + Marks[i + 1], Marks[i + 2], Marks[i + 3], Widgets.Accent);
    }

    private void DrawReturn(float px)
    {
        float x = px + _columnX;
        _w.Label(x, Up(StripY), 1, "WHAT COMES BACK", Widgets.Accent);
        float ruleFrom = x + BitmapFont.Measure("WHAT COMES BACK", 1) + 8;
        _w.Ui.Rect(ruleFrom, Up(StripY) + 8, x + ColumnWidth - ruleFrom, 1, Widgets.Border);
        _w.Frame(x, Up(ReturnY), ColumnWidth, ReturnH, Widgets.PanelLight);

        var picked = _picked;
        if (picked == null)
        {
            _w.Label(x + 12, Up(ReturnY) + 12, 2, "PICK A PIECE.", Widgets.Dim);
            return;
        }

        string name = picked.Name.ToUpperInvariant();
        if (name.Length > 26)
            name = name.Substring(0, 26);
        _w.Label(x + 12, Up(ReturnY) + 12, 3, name, Widgets.White);

        float chipX = x + 12;
        // Each chip is placed after the previous one, using the width Chip returns plus an 8-pixel
        // gap.
        foreach (var (text, tone) in Chips(picked))
            chipX += _w.Chip(chipX, Up(ReturnY) + ChipsY, text, tone) + 8;

        var special = ItemFacts.Special(picked);
        if (special.Count > 0)
        {
            // Special lines are joined into one label and fitted into 480 pixels at scale 1.
            var (scale, fitted) = Widgets.Fit("* " + string.Join("   * ", special), 480, 1, 1);
            _w.Label(x + 12, Up(ReturnY) + AbilitiesY, scale, fitted, Widgets.WarnText);
        }

        _w.Ui.Rect(x + 1, Up(ReturnY) + DividerY, ColumnWidth - 2, 1, Widgets.Border);
        DrawReturnRows(x, picked);
        DrawRule(x);

        float bannerY = Up(ReturnY) + BannerY;
        // The banner matches the commit bar's rule: when every material row gives back zero, the
        // piece is shown as kept.
        if (!GivesSomething(picked))
        {
            _w.Ui.Rect(x + 12, bannerY, 478, BannerH, Widgets.Fade(Widgets.Border, 0.25f));
            _w.Ui.RectOutline(x + 12, bannerY, 478, BannerH, 1, Widgets.Border);
            _w.Label(x + 24, bannerY + 15, 2, "NOTHING COMES BACK - IT STAYS", Widgets.Dim);
        }
        else
        {
            _w.Ui.Rect(x + 12, bannerY, 478, BannerH, Widgets.Fade(Widgets.Danger, 0.18f));
            _w.Ui.RectOutline(x + 12, bannerY, 478, BannerH, 1, Widgets.Danger);
            _w.Ui.Rect(x + 13, bannerY + 1, 4, BannerH - 2, Widgets.Danger);
            _w.Label(x + 24, bannerY + 15, 2, "THE PIECE IS DESTROYED", Widgets.DangerText);
        }

        _w.Label(x + 12, Up(ReturnY) + WhereY, 1, "SALVAGING A WORN PIECE ALSO TAKES IT OFF.", Widgets.Dim);
        _w.Label(x + 12, Up(ReturnY) + WhereSecondY, 1,
            SlotOf(picked).HasValue ? "THIS ONE IS ON YOU." : "THIS ONE IS IN YOUR BAG.", Widgets.Dim);
    }

    private void DrawRule(float x)
    {
        // 208 equals ReturnY, so this box sits RateY below the top of the return panel.
        float y = Up(208) + RateY;
        _w.Ui.Rect(x + 12, y, 478, RateH, Widgets.Fade(Widgets.Warn, 0.25f));
        _w.Ui.RectOutline(x + 12, y, 478, RateH, 1, Widgets.Warn);

        _w.Label(x + 24, y + 12, 2, RateHeadline(CombatTuning.Current.SalvageBlocksPerBlock), Widgets.WarnText);
        _w.Label(x + 24, y + 36, 1, "ROUNDED DOWN FOR EACH MATERIAL - ONE BLOCK ALONE COMES BACK AS NOTHING.", Widgets.Dim);
    }
    /// <summary>
    /// Values below one are raised to one, so 0 or a negative rate reads as all coming back, 2
    /// reads as half, and 5 reads as one in 5.
    /// </summary>
    internal static string RateHeadline(int per)
    {
        int n = Math.Max(1, per);
        string text = n switch
        {
            1 => "ALL OF WHAT IT COST COMES BACK",
            2 => "HALF OF WHAT IT COST COMES BACK",
            _ => $"ONE IN {n} OF WHAT IT COST COMES BACK",
        };
        return text;
    }
    private void DrawCommit(float px, float dt)
    {
        float x = px + _columnX;
        var picked = _picked;
        // The bar can only be used when a piece is picked and at least one of its materials would
        // give something back.
        bool ready = picked != null && GivesSomething(picked);
        bool hot = ready && _w.Hovered(x, _commitY, ColumnWidth, CommitH);
        // Hover time gathers only while the bar is hot and drops to zero the moment the cursor
        // leaves. At 60 frames a second the 0.6 seconds take about 36 frames.
        _hold = hot ? MathF.Min(HoldSeconds, _hold + dt) : 0;
        // Fill fraction from 0 to 1; the min above keeps it from passing 1.
        float f = _hold / HoldSeconds;

        var edge = ready ? Widgets.Danger : Widgets.Fade(Widgets.Border, 0.45f);
        var ink = ready ? Widgets.DangerText : Widgets.Fade(Widgets.Dim, 0.5f);

        _w.Ui.Rect(x, _commitY, ColumnWidth, CommitH, Widgets.Panel);
        if (f > 0)
            _w.Ui.Rect(x + 1, _commitY + 1, (ColumnWidth - 2) * f, CommitH - 2, Widgets.Fade(Widgets.Danger, 0.35f));
        _w.Ui.RectOutline(x, _commitY, ColumnWidth, CommitH, 1, edge);

        var captionWidth = BitmapFont.Measure(CommitCaption, 2);
        var left = x + (ColumnWidth - (CommitTextPad + captionWidth)) * 0.5f;
        Icons.Draw(_w.Ui, Icon.Salvage, left, _commitY + ((CommitH - IconPx) * 0.5f), IconPx, ink);
        _w.Label(
            left + CommitTextPad,
            _commitY + 9,
            2,
            CommitCaption,
            ink);

        // When the bar is not ready it is drawn greyed and gets no click region.
        if (!ready) return;
        var kept = picked!;
        // The piece is captured now, and the click only confirms if the hold has reached its full
        // length when the handler runs.
        _w.Hot(x, _commitY, ColumnWidth, CommitH, () => { if (_hold >= HoldSeconds) Confirm(kept); });
    }

    private void DrawOutcome(float px)
    {
        if (_told.Length == 0) return;

        float x = px + _columnX;
        // Placed 24 pixels below the return panel: at a body top of 88 that is 128 + 560 + 24 =
        // 712.
        float y = Up(ReturnY) + ReturnH + 24;
        _w.Ui.Rect(x, y, ColumnWidth, 28, Widgets.Fade(Widgets.Good, 0.18f));
        _w.Ui.Rect(x, y, 3, 28, Widgets.Good);
        _w.Label(x + 12, y + 10, 1, _told, Widgets.GoodText);
    }

    private static Vector4 Swatch(ForgeMaterialInfo info)
        => new Vector4(Blocks.Palette[(byte)info.Block], 1f);

    private void Confirm(ItemDefinition item)
    {
        var player = _player;
        if (player == null) return;

        // The zero-return check is repeated here, so a call that gets past the bar's readiness
        // check still leaves a piece that would return nothing in place.
        if (!GivesSomething(item))
        {
            _told = "TOO SMALL - NOTHING WOULD COME BACK, SO IT STAYS";
            Told?.Invoke(_told);
            return;
        }

        // The order is reported before Break runs, so it is built from the player and piece as
        // they were before the break.
        Report?.Invoke(BenchRequests.SalvageOrder(player, item));
        var result = Salvage.Break(player, item);
        _picked = null;
        _hold = 0;
        // The two parts of Break's result become the outcome line, which is also passed to Told
        // listeners.
        _told = BenchRequests.SalvageLine(result.Item1, result.Item2);
        Told?.Invoke(_told);
    }

    private static readonly float[] Marks =
    {
        0, 0, 8, 2,
        0, 0, 2, 8,
        68, 0, 8, 2,
        72, 0, 2, 8,
        0, 68, 2, 8,
        0, 72, 8, 2,
        72, 64, 2, 8,
        66, 72, 8, 2,
    };

    internal static List<ValueTuple<string, Vector4>> Chips(ItemDefinition item)
    {
        // Rarity is always the first chip; the stat chips follow in a fixed order.
        var chips = new List<ValueTuple<string, Vector4>> { (item.Rarity.ToString().ToUpperInvariant(), Rarities.Colour(item.Rarity)) };
        CarriedStat("DAMAGE", StatKind.Damage, Widgets.White);
        CarriedStat("SPEED", StatKind.AttackSpeed, Widgets.White);
        CarriedStat("ARMOUR", StatKind.Armour, Widgets.White);
        CarriedStat("DURABILITY", StatKind.Durability, Widgets.WarnText);

        // Adds a stat chip only for stats the piece carries. Durability uses the warning tone
        // while the others use white.
        void CarriedStat(string label, StatKind kind, Vector4 tone)
        {
            if (ItemFacts.Carries(item, kind))
                chips.Add((label + " " + ItemFacts.Format(kind, item.Stat(kind)), tone));
        }

        return chips;
    }

    // ==========================================================================
    // GEOMETRY
    // ==========================================================================

    internal static ReturnBlocks ReturnLadder => new ReturnBlocks(
        ChipsY, ChipH, AbilitiesY, LineH, DividerY, RowsY,
        MaterialRowH, MaterialRows, RateY, RateH, BannerY, BannerH, WhereY, WhereSecondY, ReturnH);

    internal readonly record struct ReturnBlocks(
        float ChipsTop, float ChipHeight, float AbilitiesTop, float LineHeight, float Divider,
        float RowsTop, float RowHeight, int Rows,
        float RateTop, float RateHeight, float BannerTop, float BannerHeight,
        float WhereTop, float WhereSecondTop, float PanelHeight);
    /// <summary>
    /// Turns the same chips and special lines drawn in the column into plain text, without their
    /// colours.
    /// </summary>
    internal static List<string> PieceLines(ItemDefinition item)
    {
        var lines = new List<string>();
        foreach (var (text, _) in Chips(item))
            lines.Add(text); // rarity and the live stats
        lines.AddRange(ItemFacts.Special(item));
        return lines;
    }
    /// <summary>
    /// The rows depend on the smith's Forging attribute as well as on the piece.
    /// </summary>
    internal static List<Salvage.Row> ReturnRows(Player smith, ItemDefinition item)
        => Salvage.Rows(item, smith.Attributes.Forging);

    /// <summary>
    /// Returns false when no player is bound, so nothing can be committed once the screen is
    /// closed.
    /// </summary>
    private bool GivesSomething(ItemDefinition item)
    {
        var player = _player;
        if (player != null)
            return ReturnRows(player, item).Any(r => r.Back > 0);
        return false;
    }

    private void DrawReturnRows(float x, ItemDefinition item)
    {
        var player = _player;
        if (player == null) return;

        var rows = ReturnRows(player, item);
        float left = x + 1;
        // At most MaterialRows rows are drawn.
        for (int i = 0; i < rows.Count && i < MaterialRows; i++)
        {
            float y = Up(ReturnY) + RowsY + i * MaterialRowH;
            // When there are more materials than rows, the last row becomes a summary instead:
            // with 6 materials it reads "+3 MORE", and its figure is the sum of rows 3 through 5.
            bool overflow = i == MaterialRows - 1 && rows.Count > MaterialRows;
            var info = ForgeMaterials.Get(rows[i].Material);
            string name = overflow ? $"+{rows.Count - MaterialRows + 1} MORE" : info.Display.ToUpperInvariant();
            string note = overflow ? "MATERIALS" : $"OF {rows[i].Cost} IT COST";
            int back = overflow ? rows.Skip(MaterialRows - 1).Sum(r => r.Back) : rows[i].Back;

            _w.Ui.Rect(left, y, 3, MaterialRowH - 1, overflow ? Widgets.Border : Swatch(info));
            _w.Label(left + 12, y + 15, 2, name, Widgets.White);
            _w.Label(left + 160, y + 18, 1, note, Widgets.Dim);
            // The return figure is drawn in the good tone when above zero, and dimmed when nothing
            // comes back.
            _w.LabelRight(left + (ColumnWidth - 2) - 12, y + 11, 3, $"+ {back}", back > 0 ? Widgets.GoodText : Widgets.Dim);
            _w.Ui.Rect(left, y + MaterialRowH - 1, ColumnWidth - 2, 1, Widgets.Fade(Widgets.Border, 0.35f));
        }
    }
}
