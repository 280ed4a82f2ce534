using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using static Belnozo.Items.Blueprints;

namespace Belnozo.Core;

/// <summary>
/// The Journal a pause-menu tab opens, in four pages the player flips between. QUESTS is the
/// story so far - what is done, what is on now, and what is still to come. TOWN BOARD is the
/// work taken on from a town's board. ACHIEVEMENTS lists every honour and what it pays.
/// COLLECTIONS is the blueprints found, shelf by shelf, held up against how many there are.
/// </summary>
public sealed class JournalScreen
{
    private readonly Widgets _w;

    /// <summary>
    /// The four pages the Journal turns between. Which is showing, and the list's place within
    /// it, are kept so they are still there when the pause menu comes back.
    /// </summary>
    public enum Page
    {
        Quests,
        TownBoard,
        Achievements,
        Collections,
    }

    private Page _page;
    private int _scroll;

    /// <summary>The story quest whose line of the story is shown in full.</summary>
    private string _chosenQuest = "";

    /// <summary>The town board's page, as the host last handed it in.</summary>
    private JobsScreen? _jobs;

    /// <summary>The achievement shown in full.</summary>
    private string _chosen = "";
    private BlueprintKind _kind;

    /// <summary>The shelves - one for every kind of weapon and armour - built once per visit.</summary>
    private List<Shelf>? _shelves;
    private JournalArt? _art;

    /// <summary>The design chosen on its shelf, and the place in the row of designs it is first in.</summary>
    private string _design = "";

    private int _designScroll;
    private (float X, float Y, float W, float H) _designsRect;

    public JournalScreen(Widgets widgets)
    {
        _w = widgets;
    }

    /// <summary>The XP a quest pays when completed.</summary>
    public Func<Quest, int> XpOf { get; set; } = quest => quest.Xp;

    /// <summary>
    /// The model-derived shape for an item, measured by the host against its own renderer.
    /// Tooling that never opens a window leaves this unset and draws with the default shape -
    /// the journal only measures when it has a GL context to measure with.
    /// </summary>
    public Func<ItemDefinition, CounterShape>? Measure { get; set; }

    /// <summary>The host's clock, so a model upheld in the window is seen turning.</summary>
    public float Spin { get; set; }

    /// <summary>Cached so a shape is derived once per design per layout, not every frame.</summary>
    private readonly Dictionary<ItemDefinition, CounterShape> _shapes =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The models the Collections page raised this frame, for the host to draw the way a
    /// shop's counters are drawn.
    /// </summary>
    private readonly List<TradeScreen.CounterView> _views = new();

    public IReadOnlyList<TradeScreen.CounterView> Views => _views;

    /// <summary>
    /// Looked up by reference, so two equal-looking definitions are measured apart. Without a
    /// Measure hook the headless shape is cached instead, and stays until Reset clears the cache.
    /// </summary>
    private CounterShape ShapeOf(ItemDefinition item) =>
        _shapes.TryGetValue(item, out var shape) ? shape
            : _shapes[item] = Measure?.Invoke(item) ?? CounterPose.HeadlessShape(item);

    /// <summary>The page the Journal is showing.</summary>
    public Page Showing => _page;

    /// <summary>Turns to a page, with its list scrolled back to the top.</summary>
    public void Show(Page page)
    {
        _page = page;
        _scroll = 0;
    }

    /// <summary>The mouse wheel over the Journal - on the town board it scrolls the board, and
    /// over a shelf's designs it slides the row of designs rather than the whole list, so the
    /// scroll moves the thing under the pointer.</summary>
    public void OnScroll(float delta)
    {
        // The board keeps its own scroll, so the journal's scroll is left alone while that page
        // shows.
        if (_page == Page.TownBoard && _jobs is { } board)
        {
            board.OnScroll(delta);
            return;
        }

        // Only the designs row takes the wheel, and only while the pointer is inside the rectangle
        // the last draw recorded; a zero-width rectangle means no designs row was drawn this
        // frame.
        if (_page == Page.Collections && Over(_designsRect, _w.Mouse))
        {
            // Only the sign and size are taken here; DesignsHeld clamps the value on its next
            // draw.
            _designScroll -= (int)MathF.Round(delta);
            return;
        }

        // Wheel up gives a positive delta, so it is subtracted to move the list towards the top.
        // ScrollWindow or the quest list clamps it.
        _scroll -= (int)MathF.Round(delta);
    }

    /// <summary>
    /// A zero-width rectangle never counts as under the pointer, so the default value set at the
    /// start of each draw turns the check off.
    /// </summary>
    private static bool Over((float X, float Y, float W, float H) rect, Vector2 at) =>
        rect.W > 0 && at.X >= rect.X && at.X < rect.X + rect.W && at.Y >= rect.Y && at.Y < rect.Y + rect.H;

    /// <summary>
    /// Chooses an achievement - the same selection a click makes, for the checks that need
    /// one picked.
    /// </summary>
    internal void ChooseForChecks(string id) => _chosen = id;

    internal void ChooseKindForChecks(BlueprintKind kind) => _kind = kind;

    internal void ChooseDesignForChecks(string id) => _design = id;

    internal void ChooseQuestForChecks(string id) => _chosenQuest = id;

    /// <summary>Back to the top shelf - a fresh journal on each visit, like the rest of the menu.</summary>
    public void Reset()
    {
        _scroll = 0;
        _designScroll = 0;
        _design = "";
        _shelves = null;
        _art = null;
        _shapes.Clear();
        _jobs?.Reset();
    }

    public void Draw(int width, int height, AchievementKeeper keeper,
        IEnumerable<ItemDefinition> library, ItemDatabase shelf, QuestKeeper? quests = null,
        Vector3? nextStart = null, Vector3 standing = default, JobsScreen? jobs = null,
        TownBoardKeeper? boards = null, Player? player = null)
    {
        // Kept so the wheel can be handed on to the board between draws.
        _jobs = jobs;
        // Cleared every draw, so the host only ever draws the models raised this frame.
        _views.Clear();
        // Reset before drawing, so the wheel only slides the designs row when this frame drew one.
        _designsRect = default;
        // Layout runs first, as every draw below and TabRect read the positions it sets.
        Layout(width, height);
        _w.Dimmer(width, height);
        // Built once per visit; Reset clears it so the next visit counts blueprints found since.
        _shelves ??= Blueprints.Collection(library, shelf);
        _art ??= new JournalArt(library);

        // The story read in book order: what is done, what is on now, and what is still to come.
        var book = quests is null ? new List<QuestBookLine>() : QuestBook.Of(quests);

        CharacterTheme.WindowFrame(_w.Ui, _winX, _winY, _winW, _winH);
        DrawHeader();
        DrawTabs(book, boards, keeper);

        switch (_page)
        {
            case Page.Quests:
                DrawQuests(book, nextStart, standing);
                break;
            case Page.TownBoard:
                DrawBoard(boards, player);
                break;
            case Page.Achievements:
                DrawAchievements(keeper);
                break;
            default:
                DrawCollections(_shelves);
                break;
        }
    }

    // The window's rectangle as a host reads it back to know what still holds the cursor.
    internal (float X, float Y, float W, float H) WindowRect => (_winX, _winY, _winW, _winH);

    /// <summary>Where the tab-specific body begins - below the tab buttons.</summary>
    internal (float X, float Y, float W, float H) BodyRect => (_innerX, _bodyY, _innerW, _bodyH);

    /// <summary>One of the tab buttons, so a host can read its own screen back and know what it
    /// just clicked - the same rectangle the button was drawn into, so the two cannot disagree.</summary>
    internal (float X, float Y, float W, float H) TabRect(Page page)
    {
        // Four tabs share the inner width with three gaps between them. For example, 1000 inner
        // width with a 14 gap gives (1000 - 42) / 4 = 239.5 per tab.
        float tabW = (_innerW - _gap * 3f) / 4f;
        // The enum's order is the order along the row, so reordering Page moves the tabs.
        return (_innerX + (int)page * (tabW + _gap), _tabsY, tabW, _tabsH);
    }

    // The window's place and size, set by Layout. The compact sizes are for screens under
    // 960 pixels high.
    private bool _compact;
    private float _winX, _winY, _winW, _winH;
    private float _innerX, _innerW;
    private float _gap, _pad;
    private float _headerY, _headerH, _tabsY, _tabsH, _bodyY, _bodyH, _titleH;

    /// <summary>The largest the window grows on a big screen.</summary>
    private const float MaxWindowW = 1820f;

    private const float MaxWindowH = 1040f;

    internal void Layout(int width, int height)
    {
        // Under 960 pixels high, every size below takes its smaller value.
        _compact = height < 960;
        float margin = 7f;
        // Keeps 16 pixels clear each side until the window reaches its greatest width. On a
        // 1280-wide screen the window is 1248 wide.
        _winW = MathF.Min(MaxWindowW, width - 32f);
        _winX = MathF.Floor((width - _winW) * 0.5f);
        _winY = 40f + (_compact ? 8f : 14f);
        // The room under the top offset, less a bottom margin.
        float bottom = height - _winY - (_compact ? 10f : 24f);
        _winH = MathF.Min(bottom, MaxWindowH);
        // Once the height is capped, the spare height is split so the window sits in the middle of
        // that room.
        _winY += MathF.Floor((bottom - _winH) * 0.5f);

        float embed = margin + (_compact ? 14f : 22f);
        _innerX = _winX + embed;
        _innerW = _winW - embed * 2f;
        _gap = _compact ? 10f : 14f;
        _pad = (_compact ? 12f : 16f) + 3f;
        _titleH = _compact ? 24f : 36f;

        _headerY = _winY + margin + (_compact ? 6f : 8f);
        _headerH = _compact ? 56f : 74f;
        _tabsY = _headerY + _headerH + _gap;
        _tabsH = _compact ? 56f : 84f;
        _bodyY = _tabsY + _tabsH + _gap;
        // The body takes whatever is left between the tabs and the frame's bottom edge, so a short
        // screen shrinks only the body.
        _bodyH = _winY + _winH - margin - (_compact ? 10f : 16f) - _bodyY;
    }

    /// <summary>
    /// The rows a list can show from the scroll position - as many as fit the room, and at
    /// least one - with the scroll clamped so the last rows still fill the view.
    /// </summary>
    private (int First, int Shown) ScrollWindow(IReadOnlyList<float> heights, float room)
    {
        int first = heights.Count;
        float bottom = 0;
        // Walk back from the last row, adding heights while they fit; "first" ends as the smallest
        // index from which the rest of the list still fills the room, and that is the highest the
        // scroll may go. The half-pixel slack keeps float rounding from dropping a row that fits
        // exactly.
        while (first > 0 && bottom + heights[first - 1] <= room + 0.5f) { bottom += heights[--first]; }
        // Clamped here rather than when the wheel turns, so a scroll past either end, or a list
        // that shrank since, settles back on the next draw. An empty list clamps to zero.
        _scroll = Math.Clamp(_scroll, 0, first);

        int shown = 0;
        float used = 0;
        // Counts forward from the clamped scroll for as many whole rows as fit; a partly fitting
        // row is left off.
        for (int i = _scroll; i < heights.Count && used + heights[i] <= room + 0.5f; i++)
        {
            used += heights[i];
            shown++;
        }
        // At least one row is always reported, so a row taller than the room is still drawn rather
        // than leaving the list blank.
        return (_scroll, Math.Max(1, shown));
    }

    private float AchievementRowH => _compact ? 52f : 76f;

    private float GroupRowH => _compact ? 30f : 44f;

    /// <summary>Every achievement, grouped, on the left; the one picked, in full, on the right.</summary>
    private void DrawAchievements(AchievementKeeper keeper)
    {
        float listW = MathF.Floor((_innerW - _gap) * 0.46f);
        float cardX = _innerX + listW + _gap;
        float cardW = _innerW - listW - _gap;

        var entries = new List<(AchievementGroup Group, Achievement? Achievement)>();
        foreach (var group in Enum.GetValues<AchievementGroup>())
        {
            entries.Add((group, null));
            foreach (var achievement in Achievements.All.Where(a => a.Group == group))
            {
                entries.Add((group, achievement));
            }
        }

        // Falls back to the first one not yet earned, then to the first of all; this assumes at
        // least one achievement exists.
        var chosen = Achievements.Find(_chosen)
            ?? Achievements.All.FirstOrDefault(a => !keeper.Has(a.Id))
            ?? Achievements.All[0];

        var (listX, listY, listInnerW, listInnerH) = Panel(_innerX, _bodyY, listW, _bodyH);
        PanelHeading(listX, listY, listInnerW, "ACHIEVEMENTS",
            keeper.Count == Achievements.All.Count ? "ALL EARNED" : $"{keeper.Count} EARNED",
            CharacterTheme.Green);

        float innerY = listY + _titleH + (_compact ? 4f : 8f);
        float innerH = listY + listInnerH - innerY;
        // Achievement rows take four extra pixels for the gap under each plate; the heading rows
        // have none.
        var heights = entries.Select(l => l.Achievement is null ? GroupRowH : AchievementRowH + 4f).ToList();
        var (first, shown) = ScrollWindow(heights, innerH);
        // Room is left for the scrollbar only when some rows are hidden.
        float rowW = listInnerW - (shown < entries.Count ? 16f : 0);

        float rowY = innerY;
        for (int i = first; i < first + shown; i++)
        {
            var (group, achievement) = entries[i];
            if (achievement is null)
            {
                // Each heading counts its own group's members over again, whatever rows the scroll
                // has hidden.
                var members = Achievements.All.Where(a => a.Group == group).ToList();
                GroupLine(listX, rowY, rowW, GroupRowH, Achievements.GroupName(group),
                    $"{members.Count(a => keeper.Has(a.Id))} OF {members.Count}");
            }
            else
            {
                AchievementRow(listX, rowY, rowW, AchievementRowH, achievement,
                    keeper.Has(achievement.Id), keeper.RewardFor(achievement),
                    keeper.Progress(achievement), achievement.Id == chosen.Id);
            }
            rowY += heights[i];
        }
        Track(listX + listInnerW - 8f, innerY, innerH, shown, entries.Count, first);

        AchievementCard(cardX, _bodyY, cardW, _bodyH, keeper, chosen);
    }

    private void GroupLine(float x, float y, float w, float h, string name, string count,
        bool emblem = false)
    {
        int nameScale = _compact ? 2 : 3, countScale = _compact ? 1 : 2;
        // Centred in the row at whatever scale it is drawn at.
        float mid = JournalKit.Mid(y, h, nameScale);
        _w.Label(x + 4f, mid, nameScale, name, CharacterTheme.Text);
        float nameX = x + 4f + BitmapFont.Measure(name, nameScale) + 12f;
        // The emblem beside the name of the weapons group, standing a little taller than the row.
        if (emblem && _art is { } art)
        {
            float size = h + (_compact ? 6f : 14f);
            if (ItemThumbnail.DrawWeaponsEmblem(_w.Ui, nameX, y + h - size + (_compact ? 2f : 4f),
                    size, art))
            {
                nameX += size + 8f;
            }
        }
        _w.LabelRight(x + w - 8f, JournalKit.Mid(y, h, countScale), countScale, count,
            CharacterTheme.Muted);
        float countX = x + w - 8f - BitmapFont.Measure(count, countScale) - 12f;
        if (countX > nameX) { _w.Ui.Rect(nameX, y + h * 0.5f, countX - nameX, 1, CharacterTheme.Edge); }
    }

    private void AchievementRow(float x, float y, float w, float h, Achievement achievement,
        bool earned, AchievementReward reward, (int Have, int Needed)? progress, bool selected)
    {
        // The whole of the row is the button that opens its detail.
        bool hovered = _w.Hovered(x, y, w, h);
        JournalKit.Plate(_w.Ui, x, y, w, h, selected, hovered);

        float box = h - (_compact ? 10f : 14f);
        float boxX = x + (_compact ? 8f : 12f);
        float boxY = y + (h - box) * 0.5f;
        DrawAchievementArt(achievement, boxX, boxY, box, earned);

        // Earned, or what it pays.
        string status = earned ? "EARNED" : $"+{reward.Experience} XP";
        // The count line only shows for an achievement not yet earned that has progress to report.
        string? countLine = !earned && progress is (int have, int needed) ? $"{have} OF {needed}" : null;
        int statusScale = _compact ? 1 : 2, statusBlock = 7 * statusScale;
        float tickBox = _compact ? 18f : 28f;
        // The status column is as wide as its widest line, with the tick box counted when earned,
        // so the wrapped text stops short of it.
        float statusWidth = MathF.Max(
            BitmapFont.Measure(status, statusScale) + (earned ? tickBox + 10f : 0f),
            countLine is null ? 0 : BitmapFont.Measure(countLine, 1));

        float textX = boxX + box + (_compact ? 10f : 16f);
        float rightEdge = x + w - (_compact ? 10f : 16f);
        float wrapWidth = rightEdge - statusWidth - 16f - textX;
        int nameScale = _compact ? 2 : 3, howScale = _compact ? 1 : 2;
        var howLines = JournalKit.Wrap(achievement.How.ToUpperInvariant(), howScale, wrapWidth,
            lines: _compact ? 1 : 2);
        // An empty description still leaves one line, so the block height below has a line to
        // centre on.
        if (howLines.Count == 0) { howLines.Add(""); }
        var eyebrow = achievement.How.ToUpperInvariant();
        // When wrapping dropped text, the last kept line swaps its last three characters for an
        // ellipsis. Lines of three characters or fewer are left as they are.
        if (string.Join(' ', howLines).Length < eyebrow.Length && howLines[^1].Length > 3)
        {
            howLines[^1] = howLines[^1][..^3] + "...";
        }

        float howLineStep = 7 * howScale + 4f;
        // Seven pixels per scale step of the bitmap font's glyph height, plus the gaps. The four
        // subtracted takes away the gap after the last description line.
        float block = 7 * nameScale + 8f + howLines.Count * howLineStep - 4f;
        float blockY = y + MathF.Floor((h - block) * 0.5f);
        var (nameFit, nameText) = Widgets.Fit(achievement.Name.ToUpperInvariant(), wrapWidth, nameScale);
        _w.Label(textX, blockY, nameFit, nameText, CharacterTheme.Text);

        for (int i = 0; i < howLines.Count; i++)
        {
            _w.Label(textX, blockY + 7 * nameFit + 8f + i * howLineStep, howScale, howLines[i],
                CharacterTheme.Muted);
        }

        float statusRightEdge = x + w - (_compact ? 10f : 16f);
        if (earned)
        {
            float glyphWidth = BitmapFont.Measure(status, statusScale);
            JournalSprites.TickBox(_w.Ui, statusRightEdge - glyphWidth - 10f - tickBox,
                y + (h - tickBox) * 0.5f, tickBox,
                JournalKit.GreenFill, JournalKit.GreenEdge);
            _w.LabelRight(statusRightEdge, JournalKit.Mid(y, h, statusScale), statusScale, status,
                CharacterTheme.Green);
        }
        else if (countLine is null)
        {
            _w.LabelRight(statusRightEdge, JournalKit.Mid(y, h, statusScale), statusScale, status,
                CharacterTheme.Muted);
        }
        else
        {
            // Status and count stacked as one block, centred: the status glyphs, a six-pixel gap,
            // and seven pixels for the count drawn at scale one.
            float statusTop = y + MathF.Floor((h - (statusBlock + 6 + 7)) * 0.5f);
            _w.LabelRight(statusRightEdge, statusTop, statusScale, status, CharacterTheme.Muted);
            _w.LabelRight(statusRightEdge, statusTop + statusBlock + 6, 1, countLine, CharacterTheme.Text);
        }
        string key = achievement.Id;
        // Copied to a local, so the click picks this achievement and not whatever the loop
        // variable holds later.
        _w.Hot(x, y, w, h, () => _chosen = key);
    }

    /// <summary>
    /// The picture an achievement is shown with - its item's thumbnail where the journal's art
    /// has one, and otherwise its mark, green once earned.
    /// </summary>
    private void DrawAchievementArt(Achievement achievement, float x, float y, float size, bool earned)
    {
        if (_art?.ForAchievement(achievement) is { } itemDef)
        {
            ItemThumbnail.Draw(_w.Ui, x, y, size, itemDef);
            return;
        }

        // The mark fills six tenths of the box and sits centred in it.
        float glyph = MathF.Floor(size * 0.6f);
        Icons.Draw(_w.Ui, achievement.Mark, x + (size - glyph) * 0.5f, y + (size - glyph) * 0.5f,
            glyph, earned ? CharacterTheme.Green : CharacterTheme.Muted);
    }

    private void AchievementCard(float x, float y, float w, float h, AchievementKeeper keeper,
        Achievement achievement)
    {
        bool earned = keeper.Has(achievement.Id);
        var reward = keeper.RewardFor(achievement);
        var (cx, cy, cw, _) = Panel(x, y, w, h);

        float art = _compact ? 56f : 100f;
        int nameScale = _compact ? 3 : 5;
        int howScale = _compact ? 1 : 2;
        DrawAchievementArt(achievement, cx, cy, art, earned);

        float bodyX = cx + art + (_compact ? 14f : 24f);
        var (nameFit, nameText) = Widgets.Fit(achievement.Name.ToUpperInvariant(),
            cx + cw - bodyX, nameScale);
        float chipBlock = JournalKit.PillHeight(howScale);
        // The block is name, gap, pill, gap and one group line, centred against the art's height.
        float block = 7 * nameFit + 10f + chipBlock + 8f + 7 * howScale;
        float blockY = cy + MathF.Floor((art - block) * 0.5f);
        _w.Label(bodyX, blockY, nameFit, nameText, CharacterTheme.Text);
        float chipY = blockY + 7 * nameFit + 10f;
        JournalKit.Pill(_w, bodyX, chipY, earned ? "EARNED" : "NOT YET EARNED",
            earned ? CharacterTheme.Green : CharacterTheme.Gold, howScale);
        _w.Label(bodyX, chipY + chipBlock + 8f, howScale,
            Achievements.GroupName(achievement.Group), CharacterTheme.Muted);

        float beginY = cy + art + (_compact ? 8f : 14f);
        JournalKit.Rule(_w.Ui, cx, beginY, cw);
        float bodyY = beginY + (_compact ? 8f : 16f);
        // The journal-wide total sits in a recess at the foot of the card.
        float rewardsH = _compact ? 58f : 94f;
        // The total is pinned to the bottom of the card; everything above is laid out downwards
        // from the rule.
        float rewardsY = cy + h - rewardsH;

        _w.Label(cx, bodyY, howScale, "HOW TO EARN", CharacterTheme.Muted);
        bodyY += 7 * howScale + (_compact ? 6f : 12f);
        int sentenceScale = _compact ? 2 : 3;
        var sentence = JournalKit.Wrap(Sentence(achievement.How), sentenceScale, cw - 32f, 3);
        float sentenceLine = 7 * sentenceScale + 8f;
        var progress = keeper.Progress(achievement);
        // The recess grows with the wrapped sentence lines, at most three, and with one more line
        // when there is progress to show.
        float recessH = 22f + sentence.Count * sentenceLine
            + (progress is null ? 0f : 7 * howScale + 18f);
        CharacterTheme.Recess(_w.Ui, cx, bodyY, cw, recessH);
        float ty = bodyY + 14f;
        foreach (string line in sentence)
        {
            _w.Label(cx + 16f, ty, sentenceScale, line, CharacterTheme.Text);
            ty += sentenceLine;
        }
        if (progress is (int have, int needed))
        {
            _w.Label(cx + 16f, ty + 2f, howScale, $"SO FAR  {have} OF {needed}",
                have >= needed || earned ? CharacterTheme.Green : CharacterTheme.Muted);
        }
        bodyY += recessH + (_compact ? 10f : 20f);

        _w.Label(cx, bodyY, howScale, earned ? "REWARDS PAID" : "REWARDS ON COMPLETION",
            CharacterTheme.Muted);
        bodyY += 7 * howScale + (_compact ? 6f : 12f);

        // The three reward cards share the width, with a gap each side of the middle card.
        bool bossHolder = achievement.Id == "milestone.bosses" && !earned;
        float footnoteBlock = 7 * howScale + (_compact ? 6f : 12f) + (7 * howScale + (_compact ? 8f : 16f));
        float spare = rewardsY - (_compact ? 10f : 18f) - bodyY - footnoteBlock;
        float idealCardH = _compact ? 72f : 142f;
        float cardH = bossHolder
            ? idealCardH
            : Math.Clamp(spare, idealCardH, _compact ? 96f : 196f);
        float cardGap = _compact ? 8f : 14f;
        // Each side card is floored to a whole pixel; the third card takes the leftover width so
        // the row meets the card's right edge.
        float cardW = MathF.Floor((cw - cardGap * 2f) / 3f);
        RewardCard(cx, bodyY, cardW, cardH, "EXPERIENCE",
            reward.Experience > 0 ? $"+{reward.Experience} XP" : "NONE",
            reward.Experience > 0 ? JournalKit.Blue : CharacterTheme.Muted, RewardArt.Experience);
        RewardCard(cx + cardW + cardGap, bodyY, cardW, cardH, "POINTS",
            reward.Points switch
            {
                0 => "NONE",
                1 => "+1 TO SPEND",
                _ => $"+{reward.Points} TO SPEND",
            },
            reward.Points > 0 ? CharacterTheme.Green : CharacterTheme.Muted, RewardArt.Points);
        RewardCard(cx + (cardW + cardGap) * 2f, bodyY, cw - (cardW + cardGap) * 2f, cardH, "COINS",
            reward.Coins > 0 ? $"+{reward.Coins} COINS" : "NONE",
            reward.Coins > 0 ? CharacterTheme.Gold : CharacterTheme.Muted, RewardArt.Coins);
        bodyY += cardH + (_compact ? 6f : 12f);
        // One line under the reward row saying when the rewards are paid.
        var (footFit, footText) = Widgets.Fit(
            earned ? "PAID WHEN IT WAS EARNED - POINTS WAIT ON THE CHARACTER TAB"
                   : "PAID THE MOMENT IT IS DONE - ONCE, FOR GOOD.", cw, howScale);
        _w.LabelCentred(cx + cw * 0.5f, bodyY, footFit, footText, CharacterTheme.Muted);
        bodyY += 7 * footFit + (_compact ? 8f : 16f);

        // The champions not yet beaten, named, for as many as fit above the total.
        if (achievement.Id == "milestone.bosses" && !earned)
        {
            var standingNames = keeper.BossesStanding();
            if (standingNames.Count > 0)
            {
                _w.Label(cx, bodyY, howScale, "STILL STANDING", CharacterTheme.Muted);
                bodyY += 7 * howScale + 8f;
            }
            float rowH = _compact ? 24f : 36f;
            for (int i = 0; i < standingNames.Count; i++)
            {
                // Stops before a row would reach the total, and counts the rest instead. For
                // example, five bosses with room for two give "AND 3 MORE".
                if (bodyY + rowH > rewardsY - 10f)
                {
                    _w.Label(cx + 4f, bodyY + 6f, howScale, $"AND {standingNames.Count - i} MORE",
                        CharacterTheme.Muted);
                    break;
                }
                _w.Ui.Rect(cx, bodyY, cw, rowH - 4f, CharacterTheme.PanelDeep);
                _w.Ui.RectOutline(cx, bodyY, cw, rowH - 4f, 1, CharacterTheme.Edge);
                var (boFit, boText) = Widgets.Fit(standingNames[i], cw - 28f, _compact ? 1 : 2);
                _w.Label(cx + 14f, JournalKit.Mid(bodyY, rowH - 4f, boFit), boFit, boText,
                    CharacterTheme.Text);
                bodyY += rowH;
            }
        }

        var (have2, goal) = (keeper.Count, Achievements.All.Count);
        CharacterTheme.Recess(_w.Ui, cx, rewardsY, cw, rewardsH);
        float first = _compact ? 12f : 20f;
        _w.Label(cx + first, rewardsY + (_compact ? 8f : 14f), howScale, "THE WHOLE JOURNAL",
            CharacterTheme.Muted);
        int totalScale = _compact ? 2 : 3;
        _w.Label(cx + first, rewardsY + (_compact ? 8f : 14f) + 7 * howScale + (_compact ? 4f : 8f),
            totalScale, $"{have2} OF {goal} EARNED",
            have2 == goal ? CharacterTheme.Green : CharacterTheme.Text);
        float barY = rewardsY + rewardsH - (_compact ? 14f : 22f);
        JournalKit.Line(_w.Ui, cx + first, barY, cw - first * 2f, _compact ? 6f : 10f,
            goal == 0 ? 0 : (float)have2 / goal, have2 == goal ? CharacterTheme.Green : CharacterTheme.Gold);
    }

    /// <summary>Ends the text in one full stop, so every card reads the same.</summary>
    private static string Sentence(string how)
    {
        string clean = how.Trim().ToUpperInvariant();
        return clean.EndsWith('.') ? clean : clean + ".";
    }

    private enum RewardArt { Experience, Points, Coins }

    /// <summary>
    /// One reward a card can carry, drawn large so what is paid is the first thing read - the
    /// mark it is paid in, its name under it, and what it is worth. A zero is still drawn, so
    /// what a card does not carry is as plain as what it does.
    /// </summary>
    private void RewardCard(float x, float y, float w, float h, string label, string figure,
        Vector4 ink, RewardArt art)
    {
        CharacterTheme.Recess(_w.Ui, x, y, w, h);
        // In the full-size layout the art takes four tenths of the card height, kept within 52 to
        // 76. A 142-high card gives floor(56.8) = 56.
        float art_ = _compact ? 24f : Math.Clamp(MathF.Floor(h * 0.4f), 52f, 76f);
        int labelScale = _compact ? 1 : 2;
        int figureScale = _compact ? 2 : 3;
        // The art, label and figure together, centred in the card.
        float block = art_ + (_compact ? 4f : 10f) + 7 * labelScale + (_compact ? 4f : 10f) + 7 * figureScale;
        float topY = y + MathF.Floor((h - block) * 0.5f);
        float cx = x + w * 0.5f;
        switch (art)
        {
            case RewardArt.Experience:
                JournalSprites.Draw(_w.Ui, JournalSprites.Sprite.GemExperience,
                    cx - art_ * 0.5f, topY, art_, alpha: 1f);
                break;
            case RewardArt.Points:
                JournalSprites.Draw(_w.Ui, JournalSprites.Sprite.GemPoints,
                    cx - art_ * 0.5f, topY, art_, alpha: 1f);
                break;
            default:
                if (_art?.Coin is { } coin)
                {
                    // The coin's thumbnail, drawn a little larger to leave room for its shadow.
                    ItemThumbnail.Draw(_w.Ui, cx - art_ * 0.5f, topY - 2f, art_ + 4f, coin);
                }
                break;
        }
        float labelTop = topY + art_ + (_compact ? 4f : 10f);
        _w.LabelCentred(cx, labelTop, labelScale, label, CharacterTheme.Muted);
        var (figureFit, figureText) = Widgets.Fit(figure, w - 12f, figureScale);
        _w.LabelCentred(cx, labelTop + 7 * labelScale + (_compact ? 4f : 10f),
            figureFit, figureText, ink);
    }

    /// <summary>
    /// The Town Board tab - the board's own page when the player is carrying work from one,
    /// and otherwise an empty board that says where boards are found.
    /// </summary>
    private void DrawBoard(TownBoardKeeper? boards, Player? player)
    {
        // The board's own page shows only while there is work in the ledger and a player to draw
        // it for; otherwise the empty board shows.
        if (_jobs is not null && boards is not null && player is not null && boards.Ledger.Count > 0)
        {
            _jobs.DrawPage(_innerX, _bodyY, _innerW, _bodyH, boards, player);
            return;
        }
        DrawBoardEmpty();
    }

    /// <summary>Nothing in hand - the empty board, and a card saying where to find one.</summary>
    private void DrawBoardEmpty()
    {
        // The work in hand, which is none.
        float holdingH = _compact ? 46f : 66f;
        CharacterTheme.Raised(_w.Ui, _innerX, _bodyY, _innerW, holdingH);
        JournalKit.Heading(_w, _innerX + _pad, _bodyY, _innerW - _pad * 2f, holdingH, "WORK IN HAND",
            _compact ? 3 : 4, "NONE", CharacterTheme.Muted, _compact ? 1 : 2);

        var cardH = _compact ? 92f : 178f;
        float cardY = _bodyY + _bodyH - cardH;
        float listTop = _bodyY + holdingH + _gap;
        var (lx, ly, lw, lh) = Panel(_innerX, listTop, _innerW, cardY - _gap - listTop);
        // The board sprite is square, as tall as the list panel up to a limit, and sits fourteen
        // percent of the way in.
        float boxSize = MathF.Min(lh, _compact ? 150f : 330f);
        float boardX = lx + MathF.Floor(lw * 0.14f);
        float boardY = ly + (lh - boxSize) * 0.5f;
        JournalSprites.Draw(_w.Ui, JournalSprites.Sprite.BoardLarge, boardX, boardY, boxSize);
        float textX = boardX + boxSize + MathF.Floor(lw * 0.08f);
        float textW = lx + lw - textX;
        int firstScale = _compact ? 4 : 6, secondScale = _compact ? 2 : 3;
        var (firstFit, first) = Widgets.Fit("NO WORK IN HAND", textW, firstScale);
        var (secondFit, second) = Widgets.Fit("YOU HAVE TAKEN ON NO WORK.", textW, secondScale);
        float textBlock = 7 * firstFit + (_compact ? 12f : 20f) + 7 * secondScale;
        float textY = ly + MathF.Floor((lh - textBlock) * 0.5f);
        _w.Label(textX, textY, firstFit, first, CharacterTheme.Text);
        _w.Label(textX, textY + 7 * firstFit + (_compact ? 12f : 20f), secondFit, second,
            CharacterTheme.Muted);

        CharacterTheme.Raised(_w.Ui, _innerX, cardY, _innerW, cardH);
        float art = cardH - _pad * 2f;
        float artX = _innerX + _pad;
        float artY = cardY + _pad;
        // Assumes Draw has already built the art.
        ItemThumbnail.Draw(_w.Ui, artX, artY, art, _art!.TownHall);
        float bodyX = artX + art + (_compact ? 16f : 26f);
        float bodyW = _innerX + _innerW - _pad - bodyX;
        int boldScale = _compact ? 2 : 3, lineScale = _compact ? 1 : 2;
        var (bodyFit, body) = Widgets.Fit("FIND A TOWN BOARD", bodyW, boldScale);
        var lines = JournalKit.Wrap("TOWN BOARDS STAND BESIDE THE HALL DOOR IN EVERY VILLAGE.",
            lineScale, bodyW, lines: 2);
        float lineStep = 7 * lineScale + 8f;
        float blockH = 7 * bodyFit + (_compact ? 8f : 14f) + lines.Count * lineStep;
        float blockY = cardY + MathF.Floor((cardH - blockH) * 0.5f);
        _w.Label(bodyX, blockY, bodyFit, body, CharacterTheme.Text);
        float ty = blockY + 7 * bodyFit + (_compact ? 8f : 14f);
        foreach (string line in lines)
        {
            _w.Label(bodyX, ty, lineScale, line, CharacterTheme.Muted);
            ty += lineStep;
        }
    }

    // ===== COLLECTIONS ==============================================================

    /// <summary>
    /// The Collections page - every kind of weapon under one heading, every kind of armour
    /// under another, each with how many of its blueprints have been found, and the shelf
    /// picked opened out on the right.
    /// </summary>
    private void DrawCollections(List<Shelf> shelves)
    {
        float listW = MathF.Floor((_innerW - _gap) * 0.45f);
        float fieldX = _innerX + listW + _gap;
        float fieldW = _innerW - listW - _gap;

        int collected = shelves.Sum(s => s.Collected.Count);
        int total = shelves.Sum(s => s.Total);
        // An unknown kind falls back to the first shelf; this assumes at least one shelf exists.
        var chosen = shelves.FirstOrDefault(s => s.Kind == _kind) ?? shelves[0];

        var (listX, listY, listInnerW, listInnerH) = Panel(_innerX, _bodyY, listW, _bodyH);
        PanelHeading(listX, listY, listInnerW, "BLUEPRINTS",
            total == 0 ? "NONE TO FIND" : $"{collected} / {total} COLLECTED");

        float innerY = listY + _titleH + (_compact ? 4f : 8f);
        float innerH = listY + listInnerH - innerY;

        // The weapons and the armour each under a heading of their own.
        var entries = new List<(bool Weapons, Shelf? Shelf)>();
        // Weapons always come before armour, each under its own heading row.
        foreach (bool weapons in new[] { true, false })
        {
            entries.Add((weapons, null));
            foreach (var shelf in shelves.Where(s => Blueprints.IsWeapon(s.Kind) == weapons))
            {
                entries.Add((weapons, shelf));
            }
        }

        // The kinds share the room between them, within a least and a greatest row height;
        // what does not fit scrolls.
        int kinds = entries.Count(l => l.Shelf is not null);
        float groupH = GroupRowH;
        // The room left after the two heading rows is split evenly between the kinds, clamped to
        // 56 to 80, or 40 to 56 when compact. With 600 of room, a 44 heading and 10 kinds:
        // floor((600 - 88) / 10) = 51, raised to 56.
        float pitch = Math.Clamp(MathF.Floor((innerH - groupH * 2) / Math.Max(1, kinds)),
            _compact ? 40f : 56f, _compact ? 56f : 80f);
        var heights = entries.Select(l => l.Shelf is null ? groupH : pitch).ToList();
        var (first, shown) = ScrollWindow(heights, innerH);
        float scrollbarW = listInnerW - (shown < entries.Count ? 16f : 0);

        float rowY = innerY;
        for (int i = first; i < first + shown; i++)
        {
            var (weapons, shelf) = entries[i];
            if (shelf is null)
            {
                var group = shelves.Where(s => Blueprints.IsWeapon(s.Kind) == weapons).ToList();
                GroupLine(listX, rowY, scrollbarW, groupH,
                    weapons ? "WEAPONS" : "ARMOUR",
                    $"{group.Sum(s => s.Collected.Count)} OF {group.Sum(s => s.Total)}", weapons);
            }
            else
            {
                // Four pixels less than the pitch, for the gap between plates.
                KindRow(listX, rowY, scrollbarW, pitch - 4f, shelf, shelf.Kind == chosen.Kind);
            }
            rowY += heights[i];
        }
        Track(listX + listInnerW - 8f, innerY, innerH, shown, entries.Count, first);

        CollectionCard(fieldX, _bodyY, fieldW, _bodyH, chosen);
    }

    /// <summary>One kind's row on the left - its name, how many of it there are, and how many
    /// are still to find.</summary>
    private void KindRow(float x, float y, float w, float h, Shelf shelf, bool selected)
    {
        bool hovered = _w.Hovered(x, y, w, h);
        // A shelf with nothing to find is never counted as complete.
        bool complete = shelf.Total > 0 && shelf.Collected.Count >= shelf.Total;
        JournalKit.Plate(_w.Ui, x, y, w, h, selected, hovered);

        float box = h - (_compact ? 8f : 10f);
        float boxX = x + (_compact ? 8f : 12f);
        float boxY = y + (h - box) * 0.5f;
        DrawKindArt(shelf.Kind, boxX, boxY, box, faded: false);

        string count = $"{shelf.Collected.Count} / {shelf.Total}";
        int scale = _compact ? 2 : 3;
        int subScale = _compact ? 1 : 2;
        float textX = boxX + box + (_compact ? 10f : 16f);
        float rightEdge = x + w - (_compact ? 12f : 20f);
        float wrapWidth = rightEdge - BitmapFont.Measure(count, scale) - 16f - textX;
        var (nameFit, name) = Widgets.Fit(Blueprints.Plural(shelf.Kind), wrapWidth, scale);

        float block = 7 * scale + 6f + 7 * subScale;
        float blockY = y + MathF.Floor((h - block) * 0.5f);
        _w.Label(textX, blockY, nameFit, name, CharacterTheme.Text);
        var (subFit, subText) = Widgets.Fit(
            shelf.Total == 0 ? "NO POST HANDS THESE OUT"
            : complete ? "EVERY ONE COLLECTED" : $"{shelf.Total - shelf.Collected.Count} STILL TO FIND",
            wrapWidth, subScale);
        _w.Label(textX, blockY + 7 * nameFit + 6f, subFit, subText,
            complete ? CharacterTheme.Green : CharacterTheme.Muted);
        _w.LabelRight(rightEdge, JournalKit.Mid(y, h, scale), scale, count,
            complete ? CharacterTheme.Green : CharacterTheme.Text);

        var kind = shelf.Kind;
        // Picking another kind clears the chosen design and the designs' scroll, as they belonged
        // to the old shelf. Clicking the same kind keeps both.
        _w.Hot(x, y, w, h, () => { if (_kind != kind) { _kind = kind; _design = ""; _designScroll = 0; } });
    }

    /// <summary>One kind's box, drawn from the journal's art for that kind.</summary>
    private void DrawKindArt(BlueprintKind kind, float x, float y, float size, bool faded)
    {
        // A kind the art cannot draw falls back to a muted weapon or armour mark.
        if (_art is { } art && ItemThumbnail.DrawKind(_w.Ui, x, y, size, art, kind, faded))
        {
            return;
        }

        float glyph = MathF.Floor(size * 0.6f);
        Icons.Draw(_w.Ui, Blueprints.IsWeapon(kind) ? Icon.Weapon : Icon.Armour,
            x + (size - glyph) * 0.5f, y + (size - glyph) * 0.5f, glyph, CharacterTheme.Muted);
    }

    /// <summary>The designs chosen out of <paramref name="shelf"/> - which post hands them out, what bench makes them.</summary>
    private void CollectionCard(float x, float y, float w, float h, Shelf shelf)
    {
        var (x2, y2, w2, h2) = Panel(x, y, w, h);

        string plural = Blueprints.Plural(shelf.Kind);
        int collected = shelf.Collected.Count;
        int remaining = shelf.Total - collected;

        float boxSize = _compact ? 44f : 76f;
        int nameScale = _compact ? 3 : 5;
        int helpScale = _compact ? 1 : 2;
        DrawKindArt(shelf.Kind, x2, y2, boxSize, faded: false);

        float textX = x2 + boxSize + (_compact ? 12f : 20f);
        string count = $"{collected} / {shelf.Total} COLLECTED";
        float countW = BitmapFont.Measure(count, helpScale);
        var (nameFit, name) = Widgets.Fit(plural, x2 + w2 - textX - countW - 20f, nameScale);
        _w.Label(textX, y2 + (_compact ? 2f : 4f), nameFit, name, CharacterTheme.Text);
        _w.LabelRight(x2 + w2, y2 + (_compact ? 4f : 10f), helpScale, count, CharacterTheme.Text);
        bool everything = shelf.Total > 0 && collected >= shelf.Total;
        float barH = _compact ? 8f : 14f;
        JournalKit.Line(_w.Ui, textX, y2 + boxSize - barH - (_compact ? 2f : 4f), x2 + w2 - textX,
            barH, shelf.Total == 0 ? 0 : (float)collected / shelf.Total,
            everything ? CharacterTheme.Green : CharacterTheme.Gold);

        float listTop = y2 + boxSize + (_compact ? 8f : 14f);
        JournalKit.Rule(_w.Ui, x2, listTop, w2);

        // The two help lines and the remainder line sit at the foot of the card; the designs
        // take whatever is left between them and the rule.
        float helpH = _compact ? 46f : 84f, helpGap = _compact ? 6f : 10f;
        int remainderScale = _compact ? 1 : 2;
        float remainderH = 7 * remainderScale + (_compact ? 6f : 12f);
        float remainderY = y2 + h2 - remainderH;
        // Laid out bottom-up from the card's foot: the remainder line, then the bench guide, then
        // the post guide; the designs get what is left above.
        float benchY = remainderY - helpGap - helpH;
        float postY = benchY - helpGap - helpH;

        // Assumes the art exists; Draw builds it before any page is drawn.
        HelpLine(x2, postY, w2, helpH, _art!.PostOf(shelf.Kind), "FIND BLUEPRINTS",
            "BOOK POSTS HAND THEM OUT, ONE DESIGN A POST.");
        HelpLine(x2, benchY, w2, helpH, _art!.BenchOf(shelf.Kind), "CRAFTING LOCATION",
            Blueprints.IsWeapon(shelf.Kind) ? "BUILT AT A WEAPON FORGE." : "BUILT AT AN ARMOUR FORGE.");

        string remainder = remaining > 0
            ? $"{remaining} MORE OUT THERE - THE FURTHER OUT A POST STANDS, THE FINER WHAT IT GIVES."
            : shelf.Total > 0 ? "THE WHOLE SET" : "";
        if (remainder.Length > 0)
        {
            var (remFit, remText) = Widgets.Fit(remainder, w2, remainderScale);
            _w.LabelCentred(x2 + w2 * 0.5f, remainderY + (remainderH - 7 * remFit) * 0.5f, remFit,
                remText, remaining > 0 ? CharacterTheme.Muted : CharacterTheme.Green);
        }

        float designsY = listTop + (_compact ? 8f : 14f), designsBottom = postY - helpGap;
        // With nothing held the designs list is never reached, so DesignsHeld may take its first
        // design as given.
        if (collected == 0)
        {
            EmptyShelf(x2, designsY, w2, designsBottom - designsY, shelf, plural);
            return;
        }
        DesignsHeld(x2, designsY, w2, designsBottom - designsY, shelf);
    }

    /// <summary>
    /// The designs the player holds out of <paramref name="shelf"/>, one under another - each
    /// one's box, name, and what it takes to use - with the one clicked shown as a turning
    /// model in a panel to the right, its name and description under it.
    /// </summary>
    private void DesignsHeld(float x, float y, float w, float h, Shelf shelf)
    {
        int collected = shelf.Collected.Count;
        float pad = _compact ? 10f : 16f;

        // An id not on this shelf falls back to its first design.
        var chosen = shelf.Collected.FirstOrDefault(d => d.Id == _design) ?? shelf.Collected[0];

        // The panel on the right: the model, framed in its rarity, with the text under it.
        int scale = _compact ? 2 : 3, smallScale = _compact ? 1 : 2;
        float block = 7 * scale + (_compact ? 6f : 10f) + 2 * (7 * smallScale + 6f) + (_compact ? 6f : 10f);
        // The model panel is square: half the width, or the height less the text block, whichever
        // is smaller, kept within 80 to 520.
        float panelW = MathF.Floor(Math.Clamp(MathF.Min(w * 0.5f, h - block - pad), 80f, 520f));
        float pileW = w - panelW - pad;

        float rowH = _compact ? 40f : 62f, pitch = rowH + 4f;
        // The four added lets the last row drop its trailing gap. In the full-size layout 300 of
        // room gives (304 / 66) = 4 rows.
        int visible = Math.Max(1, (int)((h + 4f) / pitch));
        int shown = Math.Min(collected, visible);
        // Clamped so the last rows stay filled; when everything fits this is zero.
        _designScroll = Math.Clamp(_designScroll, 0, Math.Max(0, collected - shown));
        // Recorded for OnScroll, which reads it on the next wheel event.
        _designsRect = (x, y, pileW, h);
        float rowW = pileW - (collected > shown ? 16f : 0);

        for (int i = 0; i < shown; i++)
        {
            var d = shelf.Collected[_designScroll + i];
            float cy = y + i * pitch;
            bool hovered = _w.Hovered(x, cy, rowW, rowH);
            JournalKit.Plate(_w.Ui, x, cy, rowW, rowH, d.Id == chosen.Id, hovered);

            float boxSize = rowH - 8f;
            ItemThumbnail.Draw(_w.Ui, x + 8f, cy + 4f, boxSize, d);

            // What it takes to use it, in plain words.
            var need = GearTier.Demands(d);
            string grade = need is { } wants
                ? GearTier.Display(wants.Item1, wants.Item2) : "PLAIN - ANYONE MAY USE IT";

            float textX = x + 8f + boxSize + 12f;
            float textW = x + rowW - 12f - textX;
            int nameScale = _compact ? 1 : 2;
            var (nameFit, name) = Widgets.Fit(d.Name.ToUpperInvariant(), textW, nameScale);
            var (simpleFit, simple) = Widgets.Fit(grade, textW, nameScale);
            float textBlock = 7 * nameFit + 6f + 7 * simpleFit;
            float rowTextY = cy + MathF.Floor((rowH - textBlock) * 0.5f);
            _w.Label(textX, rowTextY, nameFit, name, CharacterTheme.Text);
            _w.Label(textX, rowTextY + 7 * nameFit + 6f, simpleFit, simple, CharacterTheme.Muted);

            string id = d.Id;
            _w.Hot(x, cy, rowW, rowH, () => _design = id);
        }
        Track(x + pileW - 8f, y, h, shown, collected, _designScroll);

        float boxX = x + pileW + pad, boxY = y;
        float boxSide = panelW;

        float inset = _compact ? 6f : 10f;
        _w.Ui.Rect(boxX, boxY, boxSide, boxSide, CharacterTheme.PanelDeep);
        _w.Ui.RectOutline(boxX, boxY, boxSide, boxSide, 2,
            chosen.Rarity == Rarity.Common ? CharacterTheme.Edge : Rarities.Colour(chosen.Rarity));
        float inner = boxSide - inset * 2f;
        // The design's catalogued twin when there is one, so the box shows the thing itself
        // rather than the particular copy the player holds.
        var library = _art?.Library(chosen.Id);
        // Shows the catalogue entry only when the held design is a copy of it; otherwise the held
        // design itself.
        var boxed = library is not null && chosen.IsCopyOf(library) ? library : chosen;
        var boxShape = ShapeOf(boxed);
        float boxScale = CounterLayout.Scale(boxShape, inner, inner);
        // A measured shape is scaled up to fill its frame; a shape measured at nothing keeps
        // the scale its box was sized for.
        float widest = boxShape.Radius > 0 ? inner / (2 * boxShape.Radius) : float.MaxValue;
        float tallest = boxShape.Seen > 0 ? inner / boxShape.Seen : float.MaxValue;
        // Six percent is held back so the model does not touch the frame.
        float fit = MathF.Min(widest, tallest) * 0.94f;
        // Scale is only ever raised here, and only when some measure was found. A shape with
        // neither keeps the layout's scale.
        if (fit < float.MaxValue / 2) { boxScale = MathF.Max(boxScale, fit); }

        _views.Add(new TradeScreen.CounterView(boxed,
            boxX + inset, boxY + inset, inner, inner,
            boxX + 2, boxY + 2, boxSide - 4, boxSide - 4, boxScale, Spin,
            new Vector2(0, boxShape.Lift)));

        float cardCx = boxX + boxSide * 0.5f;
        float textY = boxY + boxSide + (_compact ? 6f : 10f);
        // The design's name, then its description.
        var (nameFit2, name2) = Widgets.Fit(chosen.Name.ToUpperInvariant(), boxSide, scale);
        _w.LabelCentred(cardCx, textY, nameFit2, name2, CharacterTheme.Text);
        textY += 7 * nameFit2 + (_compact ? 6f : 10f);

        // Characters per line for the description, taking six pixels per glyph per scale step, and
        // never fewer than eight.
        int helpW = Math.Max(8, (int)(boxSide / (6 * smallScale)));
        foreach (string line in InventoryScreen.DescribeLines(chosen, helpW, 2))
        {
            // Stops before a line would pass the panel's bottom, with two pixels of slack.
            if (textY + 7 * smallScale > y + h + 2) { break; }
            _w.LabelCentred(cardCx, textY, smallScale, line, CharacterTheme.Muted);
            textY += 7 * smallScale + 6f;
        }
    }

    /// <summary>
    /// What a shelf shows when the player holds nothing from it - the kind's art faded behind
    /// an open book, and how many there are to find, or that no post hands them out.
    /// </summary>
    private void EmptyShelf(float x, float y, float w, float h, Shelf shelf, string plural)
    {
        int bigScale = _compact ? 2 : 4;
        int smallScale = _compact ? 1 : 2;
        var (bigFit, big) = Widgets.Fit("NO " + plural + " COLLECTED YET", w - 16f, bigScale);
        string sub = shelf.Total > 0 ? $"{shelf.Total} STILL TO FIND."
            : "NO POST HANDS THESE OUT.";

        float block = 7 * bigFit + (_compact ? 4f : 10f) + 7 * smallScale;
        // The picture shrinks to fit above the text, but never below 24.
        float size = MathF.Max(24f, MathF.Min(h - block - 12f, _compact ? 90f : 230f));
        float total = size + 10f + block;
        float topY = y + MathF.Floor((h - total) * 0.5f);
        float cx = x + w * 0.5f;

        // The kind's art first, so the open book sits in front of it.
        DrawKindArt(shelf.Kind, cx - size * 0.1f, topY - size * 0.06f, size * 0.84f, faded: true);
        JournalSprites.Draw(_w.Ui, JournalSprites.Sprite.BookOpen, cx - size * 0.475f,
            topY + size * 0.33f, size * 0.95f);

        float textY = topY + size + 10f;
        _w.LabelCentred(cx, textY, bigFit, big, CharacterTheme.Text);
        _w.LabelCentred(cx, textY + 7 * bigFit + (_compact ? 4f : 10f), smallScale, sub,
            CharacterTheme.Muted);
    }

    /// <summary>A guide to where blueprints come from or where they are built, with the item
    /// it is about standing at its left end.</summary>
    private void HelpLine(float x, float y, float w, float h, ItemDefinition? item,
        string title, string body)
    {
        CharacterTheme.Recess(_w.Ui, x, y, w, h);
        float artSize = h - 10f;
        ItemThumbnail.Draw(_w.Ui, x + 10f, y + 5f, artSize, item);

        float textX = x + 10f + artSize + (_compact ? 10f : 18f);
        float textW = x + w - 12f - textX;
        int titleScale = _compact ? 1 : 3;
        int bodyScale = _compact ? 1 : 2;
        var (titleFit, titleText) = Widgets.Fit(title, textW, titleScale);
        var (bodyFit, bodyText) = Widgets.Fit(body, textW, bodyScale);
        float block = 7 * titleFit + (_compact ? 6f : 10f) + 7 * bodyFit;
        float blockY = y + MathF.Floor((h - block) * 0.5f);
        _w.Label(textX, blockY, titleFit, titleText, CharacterTheme.Text);
        _w.Label(textX, blockY + 7 * titleFit + (_compact ? 6f : 10f), bodyFit, bodyText,
            CharacterTheme.Muted);
    }

    // ===== chrome ===============================================================

    /// <summary>The header across the top of the window - the Journal's name and its legend.</summary>
    private void DrawHeader()
    {
        CharacterTheme.Raised(_w.Ui, _innerX, _headerY, _innerW, _headerH);
        int titleScale = _compact ? 4 : 5;
        _w.Label(_innerX + 26f, JournalKit.Mid(_headerY, _headerH, titleScale), titleScale, "JOURNAL",
            CharacterTheme.Text);
        int legendScale = _compact ? 1 : 2;
        _w.LabelRight(_innerX + _innerW - 28f, JournalKit.Mid(_headerY, _headerH, legendScale),
            legendScale, "PROGRESS & DISCOVERIES", CharacterTheme.Text);
    }

    private void Tab(Page page, JournalSprites.Sprite sprite, string label, string count,
        Vector4 countInk)
    {
        var (tx, ty, tw, th) = TabRect(page);
        bool selected = _page == page, hovered = _w.Hovered(tx, ty, tw, th);
        if (selected)
        {
            _w.Ui.Rect(tx, ty, tw, th, CharacterTheme.SelectedFill);
            _w.Ui.RectOutline(tx, ty, tw, th, 2, CharacterTheme.Gold);
        }
        else
        {
            CharacterTheme.Raised(_w.Ui, tx, ty, tw, th,
                hovered ? CharacterTheme.SelectedFill : CharacterTheme.Panel, 2f);
        }

        float icon = _compact ? 34f : 56f;
        float textX = tx + 16f + icon + (_compact ? 10f : 16f);
        JournalSprites.Draw(_w.Ui, sprite, tx + 16f, ty + (th - icon) * 0.5f, icon);
        int labelScale = _compact ? 2 : 3, countScale = _compact ? 1 : 2;
        // Both lines are fitted to the button, so a long label does not run past its edge.
        float textW = tx + tw - 12f - textX;
        var (labelFit, labelText) = Widgets.Fit(label, textW, labelScale);
        var (countFit, countText) = Widgets.Fit(count, textW, countScale);
        float block = 7 * labelFit + (_compact ? 6f : 10f) + 7 * countScale;
        float blockY = ty + MathF.Floor((th - block) * 0.5f);
        _w.Label(textX, blockY, labelFit, labelText, CharacterTheme.Text);
        _w.Label(textX, blockY + 7 * labelFit + (_compact ? 6f : 10f), countFit, countText,
            selected && countInk == CharacterTheme.Muted ? CharacterTheme.Gold : countInk);
        // Clicking the tab already shown does nothing, so its scroll is kept.
        _w.Hot(tx, ty, tw, th, () => { if (_page != page) { Show(page); } });
    }

    /// <summary>The tab row - the story so far, the town board, what has been achieved, and what
    /// has been collected. A count tells the player whether there is anything to read on a page
    /// before they open it.</summary>
    private void DrawTabs(IReadOnlyList<QuestBookLine> book, TownBoardKeeper? boards,
        AchievementKeeper keeper)
    {
        int done = book.Count(l => l.Standing == QuestStanding.Done);
        bool onNow = book.Any(l => l.Standing == QuestStanding.On);
        // Draw builds the shelves before the tabs are drawn.
        int collected = _shelves!.Sum(s => s.Collected.Count);
        int total = _shelves!.Sum(s => s.Total);

        // A quest on now reads in gold, finished ones in green.
        Tab(Page.Quests, JournalSprites.Sprite.Scroll, "QUESTS",
            onNow ? "ONE ON NOW" : $"{done} DONE",
            onNow ? CharacterTheme.Gold : done > 0 ? CharacterTheme.Green : CharacterTheme.Muted);
        Tab(Page.TownBoard, JournalSprites.Sprite.Board, "TOWN BOARD",
            boards is null || boards.Ledger.Count == 0 ? "NONE" : $"{boards.Ledger.Count} IN HAND",
            boards is null || boards.Ledger.Count == 0 ? CharacterTheme.Muted : CharacterTheme.Text);
        Tab(Page.Achievements, JournalSprites.Sprite.Trophy, "ACHIEVEMENTS",
            $"{keeper.Count} / {Achievements.All.Count}",
            keeper.Count == Achievements.All.Count ? CharacterTheme.Green : CharacterTheme.Muted);
        Tab(Page.Collections, JournalSprites.Sprite.Books, "COLLECTIONS",
            $"{collected} / {total}",
            total > 0 && collected >= total ? CharacterTheme.Green : CharacterTheme.Muted);
    }

    /// <summary>
    /// One of the Journal's panels with its content area worked out - the raised panel and the
    /// padding around everything inside, so the padding is not repeated for every panel.
    /// </summary>
    private (float X, float Y, float W, float H) Panel(float x, float y, float w, float h)
    {
        CharacterTheme.Raised(_w.Ui, x, y, w, h);
        // A panel smaller than twice the padding gives a negative inner size.
        return (x + _pad, y + _pad, w - _pad * 2f, h - _pad * 2f);
    }

    /// <summary>
    /// The title line of one of the Journal's panels: a title on the left and, right-aligned
    /// on the same line, whatever the panel counts. Smaller when the window is compact.
    /// </summary>
    private void PanelHeading(float x, float y, float w, string left,
        string right = "", Vector4? rightInk = null) =>
        JournalKit.Heading(_w, x, y, w, _titleH, left, _compact ? 3 : 4, right, rightInk,
            _compact ? 1 : 2);

    /// <summary>The scrollbar, to the right of the column it follows.</summary>
    private void Track(float x, float y, float h, int shown, int total, int at)
    {
        // The scrollbar is drawn only when some rows are hidden.
        if (total > shown) { _w.ScrollTrack(x, y, h, shown, total, at); }
    }

    // ===== QUESTS ===============================================================

    private float QuestRowH => _compact ? 54f : 80f;

    /// <summary>The story so far - the left column lists every quest in the story, whether it is
    /// done, on now, or still to come, and the right one talks about whichever of them is picked.</summary>
    private void DrawQuests(List<QuestBookLine> book, Vector3? nextStart, Vector3 standing)
    {
        float questsW = MathF.Floor((_innerW - _gap) * 0.43f);
        float cardX = _innerX + questsW + _gap, cardW = _innerW - questsW - _gap;

        bool onNow = book.Any(l => l.Standing == QuestStanding.On);
        bool upNext = book.Any(l => l.Standing == QuestStanding.Next);
        int complete = book.Count(l => l.Standing == QuestStanding.Done);

        var (qx, qy, qw, qh) = Panel(_innerX, _bodyY, questsW, _bodyH);
        PanelHeading(qx, qy, qw, "THE STORY SO FAR",
            onNow ? "ONE ON NOW" : complete > 0 ? $"{complete} COMPLETE" : upNext ? "NONE ON NOW" : "",
            onNow ? CharacterTheme.Gold : CharacterTheme.Green);

        if (book.Count == 0)
        {
            _w.Label(qx + 4f, qy + _titleH + 14f, 2, "NO QUESTS YET", CharacterTheme.Muted);
            QuestCardEmpty(cardX, _bodyY, cardW, _bodyH);
            return;
        }

        // Falls back to the first quest not yet done, then to the last in the book.
        var chosen = book.FirstOrDefault(l => l.Quest.Id == _chosenQuest)
            ?? book.FirstOrDefault(l => l.Standing != QuestStanding.Done)
            ?? book[^1];

        // The note under the list shows only when no quest is on and none is up next.
        bool lookahead = !onNow && !upNext;
        float lookaheadH = _compact ? 50f : 86f;
        float innerY = qy + _titleH + (_compact ? 6f : 10f);
        float innerBottom = qy + qh - (lookahead ? lookaheadH + 10f : 0f);
        float rowH = QuestRowH, pitch = rowH + 6f;
        // The six added lets the last row drop its trailing gap. The count is at least one even in
        // no room.
        int visible = Math.Max(1, (int)((innerBottom - innerY + 6) / pitch));
        // The quest list clamps the shared scroll itself instead of using ScrollWindow, as its
        // rows are all one height.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, book.Count - visible));
        float rowW = qw - (book.Count > visible ? 14f : 0);
        for (int i = 0; i < visible && i + _scroll < book.Count; i++)
        {
            var line = book[i + _scroll];
            QuestRow(qx, innerY + i * pitch, rowW, rowH, line, line.Quest.Id == chosen.Quest.Id);
        }
        Track(qx + qw - 8f, innerY, innerBottom - innerY, visible, book.Count, _scroll);

        // Nothing is on and nothing is up next - say so under the list.
        if (lookahead)
        {
            float noteY = qy + qh - lookaheadH;
            CharacterTheme.Recess(_w.Ui, qx, noteY, qw, lookaheadH);
            int noteScale = _compact ? 1 : 2;
            float textH = 7 * noteScale + 8f;
            float noteTextY = noteY + MathF.Floor((lookaheadH - (textH + 7 * noteScale)) * 0.5f);
            _w.Label(qx + 16f, noteTextY, noteScale, "NO STORY QUEST IS ON.", CharacterTheme.Muted);
            _w.Label(qx + 16f, noteTextY + textH, noteScale, "THERE IS MORE OF THE STORY TO COME.",
                CharacterTheme.Muted);
        }

        QuestCard(cardX, _bodyY, cardW, _bodyH, chosen, nextStart, standing);
    }

    /// <summary>One book row - a step mark, the quest's name, a line on where it stands, and
    /// whether it is done - a button for the quest showing in the card beside it.</summary>
    private void QuestRow(float x, float y, float w, float h, QuestBookLine line, bool selected)
    {
        bool hovered = _w.Hovered(x, y, w, h);
        JournalKit.Plate(_w.Ui, x, y, w, h, selected, hovered);

        float mark = MathF.Floor(h - (_compact ? 18f : 30f));
        float markX = x + (_compact ? 10f : 16f);
        float markY = y + (h - mark) * 0.5f;
        switch (line.Standing)
        {
            case QuestStanding.Done:
                JournalSprites.TickBox(_w.Ui, markX, markY, mark,
                    JournalKit.GreenFill, JournalKit.GreenEdge);
                break;
            case QuestStanding.On:
                _w.Ui.Rect(markX, markY, mark, mark, CharacterTheme.PanelDeep);
                _w.Ui.RectOutline(markX, markY, mark, mark, 3, CharacterTheme.Gold);
                break;
            default:
                _w.Ui.Rect(markX, markY, mark, mark, CharacterTheme.PanelDeep);
                _w.Ui.RectOutline(markX, markY, mark, mark, 3, CharacterTheme.Future);
                break;
        }

        string status = StandingWord(line.Standing);
        var tint = StandingTint(line.Standing);
        // Smaller when the window is compact, like the rest of the journal's type.
        int scale = _compact ? 1 : 2;
        float textX = markX + mark + (_compact ? 12f : 20f);
        float rightEdge = x + w - (_compact ? 12f : 20f);
        float wrapWidth = rightEdge - BitmapFont.Measure(status, scale) - 16f - textX;

        int titleScale = _compact ? 2 : 3, eyebrowScale = _compact ? 1 : 2;
        float block = 7 * titleScale + 8f + 7 * eyebrowScale;
        float blockY = y + MathF.Floor((h - block) * 0.5f);
        var (titleFit, title) = Widgets.Fit(line.Quest.Title, wrapWidth, titleScale);
        _w.Label(textX, blockY, titleFit, title, CharacterTheme.Text);

        string eyebrow = line.Standing switch
        {
            QuestStanding.Done => $"+{XpOf(line.Quest)} XP PAID",
            QuestStanding.On => line.Steps.LastOrDefault(s => s.Current) is { } step
                ? (step.Progress.Length > 0 ? step.Text + " - " + step.Progress : step.Text)
                : "WAIT FOR WHAT COMES NEXT",
            _ => "BEGINS AT " + line.Quest.StartsAt,
        };
        if (line.Quest.Side)
        {
            eyebrow = "SIDE QUEST" + (line.Quest.Level > 0 ? $" - LEVEL {line.Quest.Level}" : "")
                + " - " + eyebrow;
        }
        var (eyebrowFit, eyebrowText) = Widgets.Fit(eyebrow, wrapWidth, eyebrowScale);
        _w.Label(textX, blockY + 7 * titleFit + 8f, eyebrowFit, eyebrowText, CharacterTheme.Muted);

        _w.LabelRight(rightEdge, JournalKit.Mid(y, h, scale), scale, status, tint);
        string key = line.Quest.Id;
        _w.Hot(x, y, w, h, () => _chosenQuest = key);
    }

    /// <summary>One quest in full - the steps it asks for, the reward it pays, and where it
    /// begins when it has not begun yet.</summary>
    private void QuestCard(float x, float y, float w, float h, QuestBookLine line,
        Vector3? nextStart, Vector3 standing)
    {
        var tint = StandingTint(line.Standing);
        var (x2, y2, w2, h2) = Panel(x, y, w, h);

        // The scroll sprite, the quest's title and where it stands, across the top.
        float scroll = _compact ? 40f : 64f;
        int titleScale = _compact ? 3 : 4;
        JournalSprites.Draw(_w.Ui, JournalSprites.Sprite.Scroll, x2, y2, scroll);

        float textX = x2 + scroll + (_compact ? 12f : 18f);
        var (titleFit, title) = Widgets.Fit(line.Quest.Title, w2 - scroll - 24f, titleScale);
        float chipBlock = JournalKit.PillHeight(2);
        float blockH = 7 * titleFit + 8f + chipBlock;
        float blockY = y2 + MathF.Floor((scroll - blockH) * 0.5f);
        _w.Label(textX, blockY, titleFit, title, CharacterTheme.Text);
        JournalKit.Pill(_w, textX, blockY + 7 * titleFit + 8f, StandingWord(line.Standing), tint,
            _compact ? 1 : 2);

        float beginY = y2 + scroll + (_compact ? 8f : 14f);
        JournalKit.Rule(_w.Ui, x2, beginY, w2);
        float step0Y = beginY + (_compact ? 10f : 16f);
        int stepScale = _compact ? 1 : 2;

        // The reward sits at the foot of the card; the steps take the room above it.
        float rewardH = _compact ? 76f : 134f;
        float rewardY = y2 + h2 - rewardH;
        QuestReward(x2, rewardY, w2, rewardH, line);

        if (line.Standing == QuestStanding.Next)
        {
            _w.Label(x2, step0Y, stepScale, "WHERE IT BEGINS", CharacterTheme.Muted);
            float beginBlockY = step0Y + 7 * stepScale + 14f;
            int clueScale = _compact ? 2 : 3;
            beginBlockY = JournalKit.Wrapped(_w, x2 + 4f, beginBlockY, w2 - 8f, clueScale,
                line.Quest.StartsAt, JournalKit.QuestGold, 3);
            beginBlockY += 6f;
            if (nextStart is { } origin)
            {
                // The flat distance from where the player stands to where the quest begins.
                float distance = new Vector2(origin.X - standing.X, origin.Z - standing.Z).Length() * 0.5f;
                int awayScale = _compact ? 1 : 2;
                _w.Label(x2 + 4f, beginBlockY, awayScale, "HOW FAR", CharacterTheme.Muted);
                _w.Label(x2 + 4f, beginBlockY + 7 * awayScale + 8f, _compact ? 2 : 3,
                    $"{distance:F0} M AWAY", JournalKit.QuestGold);
            }
            return;
        }

        _w.Label(x2, step0Y, stepScale,
            line.Standing == QuestStanding.Done ? "WHAT WAS DONE" : "SO FAR", CharacterTheme.Muted);
        float listTop = step0Y + 7 * stepScale + (_compact ? 10f : 16f);
        float listH = rewardY - 12f - listTop;
        var steps = line.Steps.ToList();
        float stepH = _compact ? 40f : 58f;
        float stepPitch = _compact ? 26f : 38f, stepGap = _compact ? 4f : 6f;
        int stepLine = _compact ? 1 : 2;
        float footer = 7 * stepLine + 10f;
        // While the quest is on but no step is current, room is held back for the waiting line
        // under the steps.
        float reserve = line.Standing == QuestStanding.On
            && !steps.Any(s => s.Current) ? footer : 0;
        // The room shared between the steps, kept between a least and a greatest row height.
        float itemH = Math.Clamp(
            MathF.Floor((listH - reserve + stepGap) / Math.Max(1, steps.Count) - stepGap),
            stepPitch, stepH);
        float itemPitch = itemH + stepGap;

        // When the steps do not all fit, the ones shown are centred on the current step -
        // what is still asked of the player.
        int stepFirst = 0, stepShown = steps.Count;
        if (steps.Count * itemPitch - stepGap + reserve > listH + 0.5f)
        {
            // At least two steps are shown once they overflow, with room held back for the "more"
            // line.
            int fit = Math.Max(2, (int)((listH - footer + stepGap) / itemPitch));
            int current = steps.FindIndex(s => s.Current);
            // With no current step, the window centres on the last step.
            if (current < 0) { current = steps.Count - 1; }
            // Centres the current step where it can, clamped so the window never runs past either
            // end. For example, 10 steps, 4 fit and current 8 gives first = clamp(6, 0, 6) = 6.
            stepFirst = Math.Clamp(current - fit / 2, 0, Math.Max(0, steps.Count - fit));
            stepShown = Math.Min(fit, steps.Count - stepFirst);
        }

        float markSize = itemH - (_compact ? 10f : 16f);
        float connectX = x2 + 6f;
        float markX = connectX + markSize * 0.5f;
        // One connector fewer than steps, each running from one mark's middle down to the next;
        // green where the upper step is done.
        for (int i = 0; i + 1 < stepShown; i++)
        {
            float markY = listTop + i * itemPitch + itemH * 0.5f;
            _w.Ui.Rect(markX - 3f, markY, 6f, itemPitch,
                steps[stepFirst + i].Done ? JournalKit.GreenFill : CharacterTheme.Rail);
        }
        for (int i = 0; i < stepShown; i++)
        {
            var step = steps[stepFirst + i];
            float stepY = listTop + i * itemPitch;
            float boxX = markX + 3f;
            _w.Ui.Rect(boxX, stepY, x2 + w2 - boxX, itemH, CharacterTheme.PanelDeep);
            _w.Ui.RectOutline(boxX, stepY, x2 + w2 - boxX, itemH, 1, CharacterTheme.Edge);

            float boxY = stepY + (itemH - markSize) * 0.5f;
            if (step.Done)
            {
                JournalSprites.TickBox(_w.Ui, connectX, boxY, markSize,
                    JournalKit.GreenFill, JournalKit.GreenEdge);
            }
            else
            {
                _w.Ui.Rect(connectX, boxY, markSize, markSize, CharacterTheme.PanelDeep);
                _w.Ui.RectOutline(connectX, boxY, markSize, markSize, 3,
                    step.Current ? CharacterTheme.Gold : CharacterTheme.Future);
            }

            int scale = _compact ? 1 : 2;
            float progressW = step.Progress.Length > 0 ? BitmapFont.Measure(step.Progress, scale) + 18f : 0f;
            float textAreaX = connectX + markSize + (_compact ? 10f : 18f);
            // Fitted to the room left of the progress, so a long step does not run past the box.
            var (stepFit, stepText) = Widgets.Fit(step.Text, x2 + w2 - 14f - progressW - textAreaX, scale);
            _w.Label(textAreaX, JournalKit.Mid(stepY, itemH, stepFit), stepFit,
                stepText, step.Current || step.Done ? CharacterTheme.Text : CharacterTheme.Muted);
            if (progressW > 0)
            {
                _w.LabelRight(x2 + w2 - 14f, JournalKit.Mid(stepY, itemH, scale), scale,
                    step.Progress, step.Current ? CharacterTheme.Gold : CharacterTheme.Muted);
            }
        }

        float footerY = listTop + stepShown * itemPitch;
        // The "more" line is shown in place of the waiting line when both apply.
        if (stepFirst + stepShown < steps.Count)
        {
            // Steps past the last one shown.
            int more = steps.Count - stepFirst - stepShown;
            _w.Label(x2 + 4f, footerY + 2f, stepLine, $"AND {more} MORE", CharacterTheme.Muted);
        }
        else if (line.Standing == QuestStanding.On
                 && !steps.Any(step => step.Current))
        {
            _w.Label(x2 + 4f, footerY + 2f, stepLine, "WAIT FOR WHAT COMES NEXT", CharacterTheme.Muted);
        }
    }

    /// <summary>What finishing this pays, and whether it has been paid.</summary>
    private void QuestReward(float x, float y, float w, float h, QuestBookLine line)
    {
        CharacterTheme.Recess(_w.Ui, x, y, w, h);
        bool done = line.Standing == QuestStanding.Done;
        int cornerScale = _compact ? 1 : 2;
        int sumScale = _compact ? 3 : 5;
        int footerScale = _compact ? 1 : 2;
        float pad = _compact ? 12f : 20f;
        _w.Label(x + pad, y + (_compact ? 8f : 14f), cornerScale, "QUEST REWARD", CharacterTheme.Muted);
        string sum = $"+{XpOf(line.Quest)} XP";
        float sumY = y + (_compact ? 8f : 14f) + 7 * cornerScale + (_compact ? 6f : 12f);
        _w.Label(x + pad, sumY, sumScale, sum, CharacterTheme.Text);
        int paidScale = _compact ? 2 : 3;
        if (done)
        {
            _w.Label(x + pad + BitmapFont.Measure(sum, sumScale) + 18f,
                sumY + 7 * sumScale - 7 * paidScale, paidScale, "PAID", CharacterTheme.Green);
        }
        string footer = done ? "PAID WHEN THE QUEST WAS COMPLETED."
            : line.Standing == QuestStanding.On ? "PAID WHEN THE QUEST IS COMPLETED."
            : "PAID WHEN IT IS OVER.";
        _w.Label(x + pad, y + h - (_compact ? 8f : 14f) - 7 * footerScale, footerScale,
            footer, CharacterTheme.Muted);
    }

    /// <summary>The right card when the book holds no quests.</summary>
    private void QuestCardEmpty(float x, float y, float w, float h)
    {
        var (x2, y2, w2, _) = Panel(x, y, w, h);
        PanelHeading(x2, y2, w2, "THE QUEST");
    }

    private static Vector4 StandingTint(QuestStanding standing) => standing switch
    {
        QuestStanding.Done => CharacterTheme.Green,
        QuestStanding.On => CharacterTheme.Gold,
        _ => JournalKit.QuestGold,
    };

    private static string StandingWord(QuestStanding standing) => standing switch
    {
        QuestStanding.Done => "DONE",
        QuestStanding.On => "ON NOW",
        _ => "NEXT",
    };
}
