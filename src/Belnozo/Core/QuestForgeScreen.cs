/*
 * A bench for editing what the game pays and asks for, split into pages: town needs and the need
 * board, main-quest pay, achievement pay, area-clearing rules, play-experience rules and the
 * homestead. Each page edits a draft held in this class. A quest, achievement or need draft is
 * made the first time its form is drawn, and the rule drafts are cloned whole from their books.
 * Draw picks the page, draws the switches and the SAVE/REVERT foot, and puts the item picker over
 * everything while it is up. SaveAll writes only the drafts that differ into their books and then
 * rebuilds every draft from the books through DiscardWork.
 */
using System.Numerics;
using System.Reflection;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Homesteads;
using Silk.NET.Input;
using static Belnozo.Core.GmTools;

namespace Belnozo.Core;

/// <summary>
/// The quest bench: what the world pays and asks for, page by page - the towns' needs, what the
/// story's quests pay, what the journal's achievements pay, a cleared area's pay and its rules,
/// the experience play earns, and the land book. Every page edits a draft; nothing reaches a book
/// or a file until SAVE, and REVERT puts the drafts back to what the books hold.
/// </summary>
public sealed partial class QuestForgeScreen(Widgets widgets, TownNeedDatabase needs, AchievementBook achievements,
    QuestRewardBook? rewards, ItemDatabase? items) : IForgeTab
{
    /// <summary>
    /// The pages a switch can show; Pages decides which of them get a switch, by which books are
    /// present.
    /// </summary>
    private enum BenchPage { Needs, Quests, Achievements, Clearing, PlayXp, Homestead }

    /// <summary>
    /// Horizontal room left between two neighbouring page switches in DrawSwitches.
    /// </summary>
    private const float SwitchGap = 8f;
    /// <summary>
    /// Every coin and experience click moves the value by 5, so 40 coins becomes 35 or 45; StepXp
    /// also uses ExperienceStep for all but its one-step dials.
    /// </summary>
    private const int CoinStep = 5, ExperienceStep = 5;

    private readonly Widgets _w = widgets;
    private readonly TownNeedDatabase _needs = needs;
    private readonly AchievementBook? _achievements = achievements;
    private readonly QuestRewardBook? _rewards = rewards;
    private readonly ItemDatabase? _items = items;
    /// <summary>
    /// The one item picker, opened only from a quest's THINGS rows; PickItem receives its choice.
    /// </summary>
    private readonly ItemSearchPicker _search = new(widgets);

    /// <summary>
    /// The page on show; every page switch and Open set it, and each resets the scroll.
    /// </summary>
    private BenchPage _page;
    /// <summary>
    /// Index of the first list row drawn; OnScroll only floors it at zero, and DrawList clamps its
    /// top end each frame.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Heading text on the right: "SAVED" after a save, cleared by Touch on the next edit and by
    /// DiscardWork.
    /// </summary>
    private string _status = "";

    // The drafts: a need, a quest's pay or an achievement's pay is held here once touched; the
    // book-wide rules are held whole.
    private readonly Dictionary<string, TownNeedBlueprint> _needDrafts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by quest id with case ignored, the same way QuestOf matches ids.
    /// </summary>
    private readonly Dictionary<string, QuestReward> _questDrafts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AchievementReward> _achievementDrafts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A separate copy of the board settings, so steppers never write to the live settings before
    /// SAVE.
    /// </summary>
    private TownNeedSettings _board = new();
    /// <summary>
    /// Set by any board stepper, even one stepped back to the old value, and it alone counts as
    /// unsaved work.
    /// </summary>
    private bool _boardTouched;
    /// <summary>
    /// Null when there is no ClearingBook; DrawClearing then draws nothing.
    /// </summary>
    private AreaClearingRules? _clearingDraft;
    private PlayXpRules? _xpDraft;

    /// <summary>
    /// Id of the need whose form is open; the empty string means none is picked.
    /// </summary>
    private string _needOpen = "";
    private Quest? _questOpen;
    private Achievement? _achievementOpen;
    /// <summary>
    /// True while the item picker is up; keys, characters and the wheel then go to it.
    /// </summary>
    private bool _picking;

    /// <summary>The bench over the needs and the achievements' pay alone.</summary>
    public QuestForgeScreen(Widgets widgets, TownNeedDatabase needs, AchievementBook achievements)
        : this(widgets, needs, achievements, null, null)
    {
    }

    /// <summary>The book a cleared area's pay and rules are kept in; the page is shut without it.</summary>
    public AreaClearingBook? ClearingBook { get; set; }

    /// <summary>The book of what play earns; the page is shut without it.</summary>
    public PlayXpBook? XpBook { get; set; }

    /// <summary>While the item list is up, keys go to its search.</summary>
    public bool IsTyping => _picking;

    internal ItemSearchPicker ItemSearchForChecks => _search;

    /// <summary>Opens on the needs, with every draft put back to what the books hold.</summary>
    public void Open()
    {
        // Opening always starts on the needs page at the top of its list, with the picker shut and
        // its search cleared.
        _page = BenchPage.Needs;
        _scroll = 0;
        _status = "";
        _picking = false;
        _search.Reset();
        DiscardWork();
        // The homestead is picked only on the first open, when no homestead draft is held yet.
        if (_homeDraft is null && HomesteadBook is { } land) PickHomestead(land);
    }

    // ------------------------------------------------------------------ drafts

    public bool HasUnsavedWork => Changed();

    /// <summary>
    /// Always returns true, after SaveAll has run.
    /// </summary>
    public bool TrySaveWork()
    {
        SaveAll();
        return true;
    }

    /// <summary>Every page's draft into its book and onto the disk, then the drafts start again from the books.</summary>
    private void SaveAll()
    {
        // Only need drafts that differ from the kept need, or whose id the database no longer
        // finds, are saved.
        foreach (var need in _needDrafts.Values.Where(NeedChanged).ToList())
            _needs.Save(need.Copy());

        // Every held quest draft is written, including ones only opened and never changed, each
        // clamped first; the book is saved once.
        if (_rewards is not null && _questDrafts.Count > 0)
        {
            // A draft whose id no longer matches a payable quest is skipped.
            foreach (var (id, reward) in _questDrafts)
                if (QuestOf(id) is { } quest) _rewards.Set(quest, reward.Clamped());
            _rewards.Save();
        }

        // Achievement drafts are written as they stand, with no clamping, and the book is saved
        // once.
        if (_achievements is not null && _achievementDrafts.Count > 0)
        {
            foreach (var (id, reward) in _achievementDrafts)
                if (Achievements.Find(id) is { } achievement) _achievements.Set(achievement, reward);
            _achievements.Save();
        }

        // The clearing rules are set and saved only when the draft differs from the book's rules.
        if (ClearingBook is { } clearing && _clearingDraft is { } rules && !rules.SameAs(clearing.Rules))
        {
            clearing.Set(rules);
            clearing.Save();
        }

        if (XpBook is { } xp && _xpDraft is { } earned && !earned.SameAs(xp.Rules))
        {
            xp.Set(earned);
            xp.Save();
        }

        if (HomesteadChanged()) SaveHomestead();

        // The board's three values are copied one by one into the live settings before those are
        // saved.
        if (_boardTouched)
        {
            _needs.Settings.RestockHours = _board.RestockHours;
            _needs.Settings.Slots = _board.Slots;
            _needs.Settings.HoursToRevered = _board.HoursToRevered;
            _needs.SaveSettings();
        }

        // The drafts are rebuilt from the freshly saved books, which also clears the status, so
        // "SAVED" has to be set after this call.
        DiscardWork();
        _status = "SAVED";
    }

    public void OnScroll(float wheel)
    {
        // While the picker is up the wheel scrolls its list, not the page's.
        if (_picking) { _search.Scroll(wheel); return; }
        // These pages have no scrolling list, so the wheel does nothing on them.
        if (_page is BenchPage.Clearing or BenchPage.PlayXp or BenchPage.Homestead) return;
        // One row per notch whatever the wheel's size; a positive wheel moves toward the top.
        _scroll = Math.Max(0, _scroll - Math.Sign(wheel));
    }

    /// <summary>Every draft back to what its book holds.</summary>
    public void DiscardWork()
    {
        _needDrafts.Clear();
        _questDrafts.Clear();
        _achievementDrafts.Clear();
        // Copied field by field, so edits to _board never reach _needs.Settings until SAVE.
        _board = new TownNeedSettings
        {
            RestockHours = _needs.Settings.RestockHours, Slots = _needs.Settings.Slots,
            HoursToRevered = _needs.Settings.HoursToRevered,
        };
        _boardTouched = false;
        // The clearing and play-experience drafts are null whenever their book is not set.
        _clearingDraft = ClearingBook?.Rules.Copy();
        // A `with` clone of the book's rules, so edits go to the draft and not to the book.
        _xpDraft = XpBook is { } xp ? xp.Rules with { } : null;
        // The homestead draft is restored only when there is an original to restore it from.
        if (_homeOriginal is { } land) _homeDraft = land.Copy();
        _status = "";
    }

    /// <summary>
    /// Drafts only opened compare equal to their books and do not count, but a touched board always
    /// does.
    /// </summary>
    private bool Changed() =>
        _needDrafts.Values.Any(NeedChanged) || _boardTouched
        || _questDrafts.Any(d => _rewards is not null && QuestOf(d.Key) is { } q && !d.Value.SameAs(_rewards.RewardFor(q)))
        || _achievementDrafts.Any(d => _achievements is not null && Achievements.Find(d.Key) is { } a && !d.Value.SameAs(_achievements.RewardFor(a)))
        || ClearingBook is not null && _clearingDraft is not null && !_clearingDraft.SameAs(ClearingBook.Rules)
        || XpChanged() || HomesteadChanged();

    private bool XpChanged() => XpBook is not null && _xpDraft is not null && !_xpDraft.SameAs(XpBook.Rules);

    /// <summary>
    /// Finds a quest among the payable ones by id, ignoring case; null when it is not payable.
    /// </summary>
    private static Quest? QuestOf(string id) =>
        QuestRewardBook.Payable.FirstOrDefault(q => string.Equals(q.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the enabled flag, amount, coins, reputation and weight are compared; a draft whose id
    /// is missing from the database counts as changed.
    /// </summary>
    private bool NeedChanged(TownNeedBlueprint draft) => _needs.Find(draft.Id) is not { } kept
        || kept.Enabled != draft.Enabled || kept.Amount != draft.Amount || kept.RewardCoins != draft.RewardCoins
        || kept.RewardReputation != draft.RewardReputation || kept.Weight != draft.Weight;

    /// <summary>
    /// Returns the held draft, or makes one from the kept need on first use; an unknown id gives
    /// null and holds nothing.
    /// </summary>
    private TownNeedBlueprint? NeedDraft(string id)
    {
        if (_needDrafts.TryGetValue(id, out var draft)) return draft;
        if (_needs.Find(id) is not { } kept) return null;
        return _needDrafts[id] = kept.Copy();
    }

    /// <summary>
    /// The `!` relies on callers checking _rewards first, as DrawQuests and PickItem do.
    /// </summary>
    private QuestReward QuestDraft(Quest quest) =>
        _questDrafts.TryGetValue(quest.Id, out var draft) ? draft : _questDrafts[quest.Id] = _rewards!.RewardFor(quest).Copy();

    private AchievementReward AchievementDraft(Achievement achievement) =>
        _achievementDrafts.TryGetValue(achievement.Id, out var draft) ? draft
            : _achievementDrafts[achievement.Id] = _achievements!.RewardFor(achievement).Copy();

    /// <summary>
    /// Any edit clears the "SAVED" status.
    /// </summary>
    private void Touch() => _status = "";

    // ------------------------------------------------------------------ input

    /// <summary>Keys while the item list is up: Escape shuts it, Backspace takes a letter back.</summary>
    public void OnKeyDown(Key key)
    {
        // Keys are ignored unless the picker is up.
        if (!_picking) return;
        if (key == Key.Escape) _picking = false;
        else if (key == Key.Backspace) _search.Erase();
    }

    public void OnCharacter(char c)
    {
        if (_picking) _search.Type(c);
    }

    // ------------------------------------------------------------------ drawing

    public void Draw(int width, int height)
    {
        // The shell, heading and switches come first, then the page, then the foot.
        Shell(_w, width, height);
        Heading(_w, LibX, HeadY, width - 2 * Pad, "QUEST BENCH", _status, rightColour: Widgets.GoodText);
        DrawSwitches();

        float top = ListTop;
        switch (_page)
        {
            case BenchPage.Needs: DrawNeeds(top); break;
            case BenchPage.Quests: DrawQuests(top); break;
            case BenchPage.Achievements: DrawAchievements(top); break;
            case BenchPage.Clearing: DrawClearing(); break;
            case BenchPage.PlayXp: DrawPlayXp(); break;
            case BenchPage.Homestead: DrawHomestead(top); break;
        }

        DrawFoot();

        // The picker is drawn last so it sits over the page beneath it.
        if (_picking && _items is not null)
        {
            // The picker's rows are rebuilt from the whole item database every frame.
            var rows = _items.All.Select(i => (i.Id, i.Name)).ToList();
            _search.Draw(ViewX, ViewY, ViewW, ViewH, rows, PickItem);
        }
    }

    /// <summary>The library's list starts under the row of switches.</summary>
    private static float ListTop => ListY;

    /// <summary>The pages this bench has books for, in the order their switches stand.</summary>
    private (BenchPage Page, string Text, Icon Mark)[] Pages()
    {
        (BenchPage Page, string Text, Icon Mark)[] pages = [(BenchPage.Needs, "TOWN NEEDS", Icon.Post)];
        // Each optional page is appended only when its book is present, so the switches always
        // stand in this order.
        if (_rewards is not null) pages = [.. pages, (BenchPage.Quests, "MAIN QUESTS", Icon.Journal)];
        if (_achievements is not null) pages = [.. pages, (BenchPage.Achievements, "ACHIEVEMENTS", Icon.Trophy)];
        if (ClearingBook is not null) pages = [.. pages, (BenchPage.Clearing, "CLEARING", Icon.Ruin)];
        if (XpBook is not null) pages = [.. pages, (BenchPage.PlayXp, "PLAY XP", Icon.Stamina)];
        if (HomesteadBook is not null) pages = [.. pages, (BenchPage.Homestead, "HOMESTEAD", Icon.Deed)];
        return pages;
    }

    /// <summary>The page switches share the search row across the library: each as wide as its
    /// word, and the room left over shared out evenly, so every word stays whole.</summary>
    private void DrawSwitches()
    {
        var pages = Pages();
        // Each switch's natural width is its text measured at scale 1 plus 4.
        float[] natural = pages.Select(p => BitmapFont.Measure(p.Text, 1) + 4f).ToArray();
        // The spare room is shared evenly: with LibW 600, three words of 100, 120 and 80 and two
        // gaps of 8, spare is (600 - 16 - 300) / 3, about 94.7 per switch.
        float spare = (LibW - SwitchGap * (pages.Length - 1) - natural.Sum()) / pages.Length;
        float x = LibX;
        for (int i = 0; i < pages.Length; i++)
        {
            var (page, text, _) = pages[i];
            float w = natural[i] + spare;
            // The page on show is drawn selected, and the hovered switch gets a wash.
            bool on = _page == page, hover = _w.Hovered(x, SearchY, w, SearchH);
            _w.Ui.Rect(x, SearchY, w, SearchH, on ? Widgets.AccentSelect : hover ? Widgets.AccentWash : Widgets.PanelLight);
            _w.Ui.RectOutline(x, SearchY, w, SearchH, 1f, on || hover ? Widgets.Accent : Widgets.Border);
            // The label is fitted to the switch's width less 4, so Fit gives both the scale and
            // the text drawn.
            var (scale, label) = Widgets.Fit(text, w - 4f, 2);
            // The label is centred vertically by taking its height as 7 per unit of scale.
            _w.LabelCentred(x + w * 0.5f, SearchY + (SearchH - scale * 7) * 0.5f, scale, label, on ? Widgets.White : Widgets.Dim);
            _w.Hot(x, SearchY, w, SearchH, () =>
            {
                // A switch resets the scroll and shuts the picker, so no page opens part-way down
                // or under the picker.
                _page = page;
                _scroll = 0;
                _picking = false;
            });
            x += w + SwitchGap;
        }
    }

    private void DrawFoot()
    {
        // SAVE and REVERT can be pressed only while there is unsaved work.
        Foot(_w, LibX, FootY, 120f, "SAVE", SaveAll, enabled: HasUnsavedWork, tint: Widgets.Good);
        Foot(_w, LibX + 128f, FootY, 120f, "REVERT", DiscardWork, enabled: HasUnsavedWork);
        if (HasUnsavedWork) _w.Label(LibX + 264f, FootY + 8f, 1, "UNSAVED", Widgets.WarnText);
    }

    /// <summary>A scrolling list in the library; the rows that fit from the scroll down.</summary>
    private void DrawList<T>(float top, IReadOnlyList<T> rows, Func<T, string> name, Func<T, string> meta,
        Func<T, bool> selected, Action<T> open)
    {
        // The list fills from top down to FootGap above the foot.
        float h = FootY - FootGap - top;
        ListGround(_w, LibX, top, LibW, h);
        // At least one row always fits.
        int fits = Math.Max(1, (int)(h / RowH));
        // The scroll is clamped so the last rows fill the list: with 30 rows and 12 that fit, it
        // stops at 18.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, rows.Count - fits));
        for (int i = _scroll; i < Math.Min(rows.Count, _scroll + fits); i++)
        {
            var row = rows[i];
            float y = top + (i - _scroll) * RowH;
            ListRow(_w, LibX, y, ListRowW, null, Fit(name(row), 1, ListRowW - 120f), meta(row), selected(row));
            // Picking a row also shuts the item picker.
            _w.Hot(LibX, y, ListRowW, RowH, () => { open(row); _picking = false; });
        }
        // The scroll track, drawn just right of the rows.
        Track(_w, LibX + ListRowW + 1f, top, h, fits, rows.Count, _scroll);
    }

    // ---------------------------------------------------------------- needs

    private void DrawNeeds(float top)
    {
        var all = _needs.All;
        // A row shows its draft's enabled state when a draft is held; an enabled need shows its
        // kind, a disabled one shows OFF.
        DrawList(top, all, n => n.Name.ToUpperInvariant(), n => (_needDrafts.TryGetValue(n.Id, out var held) ? held.Enabled : n.Enabled) ? n.Kind.ToString().ToUpperInvariant() : "OFF",
            n => n.Id == _needOpen, n => _needOpen = n.Id);

        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, "THE BOARD");
        // Restock hours and hours to revered run from 0.5 to 48 in halves; slots run from 1 to 24.
        y = Real(y, "RESTOCK HOURS", () => _board.RestockHours, v => { _board.RestockHours = v; _boardTouched = true; }, 0.5f, 48f, 0.5f);
        y = Whole(y, "SLOTS", () => _board.Slots, v => { _board.Slots = v; _boardTouched = true; }, 1, 24, 1);
        y = Real(y, "HOURS TO REVERED", () => _board.HoursToRevered, v => { _board.HoursToRevered = v; _boardTouched = true; }, 0.5f, 48f, 0.5f);
        y = Group(_w, FormX, y, FormRowW, "WHAT A TOWN ASKS FOR");
        // Drawing the form calls NeedDraft, so a need gets a draft as soon as it is picked.
        if (_needOpen.Length == 0 || NeedDraft(_needOpen) is not { } need)
        {
            Note(_w, FormX, y, FormRowW, "PICK A NEED FROM THE LIST");
            return;
        }
        y = Note(_w, FormX, y, FormRowW, need.Name.ToUpperInvariant() + " - " + need.Target.ToUpperInvariant());
        y = Toggle(_w, FormX, y, FormRowW, "ASKED", need.Enabled, () => { need.Enabled = !need.Enabled; Touch(); });
        // The amount never drops below 1; coins, reputation and weight floor at 0 and have no
        // ceiling.
        y = Stepper(_w, FormX, y, FormRowW, "AMOUNT", need.Amount.ToString(),
            () => { need.Amount = Math.Max(1, need.Amount - 1); Touch(); }, () => { need.Amount++; Touch(); });
        y = Stepper(_w, FormX, y, FormRowW, "COINS", need.RewardCoins.ToString(),
            () => { need.RewardCoins = Math.Max(0, need.RewardCoins - CoinStep); Touch(); },
            () => { need.RewardCoins += CoinStep; Touch(); }, "COIN");
        y = Stepper(_w, FormX, y, FormRowW, "REPUTATION", need.RewardReputation.ToString(),
            () => { need.RewardReputation = Math.Max(0, need.RewardReputation - 1); Touch(); },
            () => { need.RewardReputation++; Touch(); });
        Stepper(_w, FormX, y, FormRowW, "WEIGHT", need.Weight.ToString(),
            () => { need.Weight = Math.Max(0, need.Weight - 1); Touch(); }, () => { need.Weight++; Touch(); });
    }

    // ---------------------------------------------------------------- quests

    private void DrawQuests(float top)
    {
        if (_rewards is null) return;
        var quests = QuestRewardBook.Payable.ToList();
        DrawList(top, quests, q => q.Title,
            q => _rewards.IsSet(q) || _questDrafts.ContainsKey(q.Id) ? "SET" : "",
            q => _questOpen == q, q => _questOpen = q);

        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, "WHAT THE STORY PAYS");
        if (_questOpen is not { } quest)
        {
            Note(_w, FormX, y, FormRowW, "PICK A QUEST FROM THE LIST");
            return;
        }
        // Taken every frame, so the form and its closures always edit the held draft.
        var reward = QuestDraft(quest);
        y = Note(_w, FormX, y, FormRowW, quest.Title.ToUpperInvariant());
        y = PayRows(y, () => reward.Experience, v => reward.Experience = v, QuestReward.MaxExperience,
            () => reward.Coins, v => reward.Coins = v, QuestReward.MaxCoins);
        ItemRows(y, reward);
    }

    /// <summary>The experience and coin rows every pay has.</summary>
    private float PayRows(float y, Func<int> experience, Action<int> setExperience, int maxExperience,
        Func<int> coins, Action<int> setCoins, int maxCoins)
    {
        // Through the getter and setter closures the same rows edit quest, achievement and
        // clearing pay; clicks clamp to 0..max, so at a max of 100 a value of 98 goes up to 100.
        y = Stepper(_w, FormX, y, FormRowW, "EXPERIENCE", experience().ToString(),
            () => { setExperience(Math.Max(0, experience() - ExperienceStep)); Touch(); },
            () => { setExperience(Math.Min(maxExperience, experience() + ExperienceStep)); Touch(); }, "XP");
        y = Stepper(_w, FormX, y, FormRowW, "COINS", coins().ToString(),
            () => { setCoins(Math.Max(0, coins() - CoinStep)); Touch(); },
            () => { setCoins(Math.Min(maxCoins, coins() + CoinStep)); Touch(); }, "COIN");
        return y;
    }

    /// <summary>The things a pay hands over, each with its count, and the row that adds one.</summary>
    private void ItemRows(float y, QuestReward reward)
    {
        y = Group(_w, FormX, y, FormRowW, "THINGS");
        // The loop runs over a snapshot, so a row's minus button removing its item cannot disturb
        // it.
        foreach (var thing in reward.Items.ToList())
        {
            string name = _items?.Find(thing.ItemId)?.Name ?? thing.ItemId;
            y = Stepper(_w, FormX, y, FormRowW, "+ " + name.ToUpperInvariant(), thing.Count.ToString(),
                () =>
                {
                    // Stepping a count of 1 down removes the item from the pay altogether.
                    if (thing.Count <= 1) reward.Items.Remove(thing);
                    else thing.Count--;
                    Touch();
                },
                () => { thing.Count = Math.Min(QuestReward.MaxCount, thing.Count + 1); Touch(); });
        }
        // The add button shows only when there is an item database and the pay holds fewer than
        // MaxItems items; it opens the picker with a fresh search.
        if (_items is not null && reward.Items.Count < QuestReward.MaxItems)
            _w.Button(FormX + 12f, y + 4f, FormRowW - 24f, 24f, "+ ADD AN ITEM", () =>
            {
                _picking = true;
                _search.Reset();
            });
    }

    /// <summary>An item picked from the list joins the open quest's pay, one of it.</summary>
    private void PickItem(string id)
    {
        // The picker shuts on every pick, even when no quest is open.
        _picking = false;
        if (_questOpen is not { } quest || _rewards is null) return;
        var reward = QuestDraft(quest);
        // An item already in the pay gains one, up to MaxCount; a new one is added only below
        // MaxItems, and otherwise the pick adds nothing.
        if (reward.Items.FirstOrDefault(i => string.Equals(i.ItemId, id, StringComparison.OrdinalIgnoreCase)) is { } held)
            held.Count = Math.Min(QuestReward.MaxCount, held.Count + 1);
        else if (reward.Items.Count < QuestReward.MaxItems)
            reward.Items.Add(new QuestRewardItem { ItemId = id, Count = 1 });
        Touch();
    }

    // ---------------------------------------------------------------- achievements

    private void DrawAchievements(float top)
    {
        if (_achievements is null) return;
        var all = Achievements.All;
        // The page opens on the first achievement, so its pay is on the form at once.
        _achievementOpen ??= all.FirstOrDefault();
        DrawList(top, all, a => a.Name, a => _achievements.IsSet(a) || _achievementDrafts.ContainsKey(a.Id) ? "SET" : "",
            a => _achievementOpen == a, a => _achievementOpen = a);

        // The pay table: every achievement and what it pays, in the view.
        float ty = ViewY;
        Heading(_w, ViewX, ty, ViewW, "WHAT THE JOURNAL PAYS", "");
        ty += 20f;
        // The table has no scroll: rows 14 high fit from under its heading down to the rail's
        // bottom, at least one, and the rest are left out.
        int fits = Math.Max(1, (int)((RailY + RailH - ty) / 14f));
        foreach (var a in all.Take(fits))
        {
            // The table shows a held draft's pay, so edits show at once.
            var pay = _achievementDrafts.TryGetValue(a.Id, out var held) ? held : _achievements.RewardFor(a);
            _w.Label(ViewX + 8f, ty, 1, a.Name, _achievementOpen == a ? Widgets.Accent : Widgets.White);
            _w.LabelRight(ViewX + ViewW - 8f, ty, 1, $"{pay.Experience} XP  {pay.Points} PT  {pay.Coins} COIN", Widgets.Dim);
            ty += 14f;
        }

        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, "WHAT THE JOURNAL PAYS");
        if (_achievementOpen is not { } achievement)
        {
            Note(_w, FormX, y, FormRowW, "PICK AN ACHIEVEMENT FROM THE LIST");
            return;
        }
        var reward = AchievementDraft(achievement);
        y = Note(_w, FormX, y, FormRowW, achievement.Name);
        y = PayRows(y, () => reward.Experience, v => reward.Experience = v, AchievementReward.MaxExperience,
            () => reward.Coins, v => reward.Coins = v, AchievementReward.MaxCoins);
        // Points move one at a time between 0 and MaxPoints.
        Stepper(_w, FormX, y, FormRowW, "POINTS", reward.Points.ToString(),
            () => { reward.Points = Math.Max(0, reward.Points - 1); Touch(); },
            () => { reward.Points = Math.Min(AchievementReward.MaxPoints, reward.Points + 1); Touch(); });
    }

    // ---------------------------------------------------------------- clearing

    private void DrawClearing()
    {
        // Without a clearing draft the page stays blank.
        if (_clearingDraft is not { } rules) return;

        // What the player meets, as the page's own example.
        float ty = ViewY;
        Heading(_w, ViewX, ty, ViewW, "AREA CLEARED", "");
        // The preview reads the draft, so it follows every click; the coin line shows only when
        // the pay has coins.
        _w.Label(ViewX + 8f, ty + 20f, 2, $"+{rules.Reward.Experience} XP", Widgets.GoodText);
        if (rules.Reward.Coins > 0) _w.Label(ViewX + 8f, ty + 40f, 2, $"+{rules.Reward.Coins} COIN", Widgets.GoodText);
        Heading(_w, ViewX, ty + 70f, ViewW, "PLACE LOST", "");
        _w.Label(ViewX + 8f, ty + 90f, 1, $"AFTER {rules.SafeMinutes} SAFE MINUTES, {rules.ChancePerMinute}% A MINUTE", Widgets.Dim);

        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, "WHAT A CLEARING PAYS");
        // A clearing's pay is capped by the quest pay's maximums.
        y = PayRows(y, () => rules.Reward.Experience, v => rules.Reward.Experience = v, QuestReward.MaxExperience,
            () => rules.Reward.Coins, v => rules.Reward.Coins = v, QuestReward.MaxCoins);
        y = Group(_w, FormX, y, FormRowW, "WHEN THE MOBS COME BACK");
        y = Whole(y, "SAFE MINUTES", () => rules.SafeMinutes, v => rules.SafeMinutes = v, 0, AreaClearingRules.MaxSafeMinutes, 1, "MIN");
        // The chance a minute starts at 1, while the trader chance can be 0; both are capped by
        // MaxChancePerMinute.
        y = Whole(y, "CHANCE A MINUTE", () => rules.ChancePerMinute, v => rules.ChancePerMinute = v, 1, AreaClearingRules.MaxChancePerMinute, 1, "%");
        y = Whole(y, "TRADER CHANCE", () => rules.TraderChance, v => rules.TraderChance = v, 0, AreaClearingRules.MaxChancePerMinute, 1, "%");
        y = Whole(y, "MOST PEOPLE", () => rules.MostPeople, v => rules.MostPeople = v, AreaClearingRules.FewestPeople, AreaClearingRules.MaxPeople, 1);
        y = Real(y, "PEOPLE HEALTH", () => rules.PeopleHealth, v => rules.PeopleHealth = v, 0.5f, AreaClearingRules.MaxPeopleHealth, 0.5f);
        Real(y, "PEOPLE BLOW", () => rules.PeopleBlow, v => rules.PeopleBlow = v, 1f, AreaClearingRules.MaxPeopleBlow, 1f);
    }

    /// <summary>
    /// The value is clamped after stepping, so one outside the range snaps in on the first click
    /// either way: at min 1, a value of 0 becomes 1 on both + and -.
    /// </summary>
    private float Whole(float y, string label, Func<int> get, Action<int> set, int min, int max, int step, string unit = "") =>
        Stepper(_w, FormX, y, FormRowW, label, get().ToString(),
            () => { set(Math.Clamp(get() - step, min, max)); Touch(); },
            () => { set(Math.Clamp(get() + step, min, max)); Touch(); }, unit);

    /// <summary>
    /// Shown with at most one decimal in the invariant culture: 2.5 shows "2.5" and 3 shows "3";
    /// steps of 0.5 and 1 are exact in binary, so repeated clicks do not drift.
    /// </summary>
    private float Real(float y, string label, Func<float> get, Action<float> set, float min, float max, float step) =>
        Stepper(_w, FormX, y, FormRowW, label, get().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            () => { set(Math.Clamp(get() - step, min, max)); Touch(); },
            () => { set(Math.Clamp(get() + step, min, max)); Touch(); });

    // ---------------------------------------------------------------- play xp

    /// <summary>Every whole-number dial of the play-experience rules, in declaration order.</summary>
    private static readonly PropertyInfo[] XpDials = typeof(PlayXpRules)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.PropertyType == typeof(int) && p.CanWrite)
        .ToArray();

    /// <summary>
    /// Rows come from XpDials, the rules' public writable int properties; this page does not
    /// scroll.
    /// </summary>
    private void DrawPlayXp()
    {
        if (_xpDraft is null) return;
        float y = FormY;
        y = Group(_w, FormX, y, FormRowW, "WHAT PLAY EARNS");
        foreach (var dial in XpDials)
        {
            var held = dial;
            // The cast holds because XpDials keeps only int properties.
            int value = (int)held.GetValue(_xpDraft)!;
            y = Stepper(_w, FormX, y, FormRowW, Words(held.Name), value.ToString(),
                () => StepXp(held, -1), () => StepXp(held, +1));
            // Rows stop once the next one would reach the foot, so any dials past that point are
            // not drawn.
            if (y > FootY - FootGap - RowH) break;
        }
    }

    /// <summary>
    /// A dial whose name contains "Least" or "Blocks" moves by 1, and every other dial by 5.
    /// </summary>
    private void StepXp(PropertyInfo dial, int direction)
    {
        if (_xpDraft is null) return;
        int value = (int)dial.GetValue(_xpDraft)!;
        int step = dial.Name.Contains("Least") || dial.Name.Contains("Blocks") ? 1 : ExperienceStep;
        // The new value is set on a clone, floored at 0, and the clamped clone becomes the draft;
        // at 3 a step of -5 gives 0 before Clamped runs.
        var next = _xpDraft with { };
        dial.SetValue(next, Math.Max(0, value + direction * step));
        _xpDraft = next.Clamped();
        Touch();
    }

    /// <summary>A property's name as the page's words: WeaponPerRung reads WEAPON PER RUNG.</summary>
    private static string Words(string name)
    {
        // A space goes before every capital but the first, and all letters are uppercased, so each
        // capital in a run gets its own space: "HPBonus" reads "H P BONUS".
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) text.Append(' ');
            text.Append(char.ToUpperInvariant(name[i]));
        }
        return text.ToString();
    }
}
