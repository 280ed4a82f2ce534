using System.Diagnostics;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The Skills page lists every ability the game has and how many tiers the
/// player holds of each. It also shows which bosses teach each ability.
/// Buttons bind the selected ability to F or Q. Bosses teach abilities, and
/// relics offered at an altar raise their tier.
/// </summary>
public sealed partial class SkillsScreen
{
    private readonly Widgets _w;

    // Footage of a skill: a recorded capture when there is one, else a generated preview.
    private readonly SkillPreview _preview;
    private readonly SkillFootageView _footage;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// The real-time seconds the preview is held at. It is null while the
    /// preview runs on its own clock.
    /// </summary>
    public float? FrozenAt { get; set; }

    /// <summary>The empty ability id: nothing selected.</summary>
    public const string Nothing = "";

    public SkillsScreen(Widgets widgets)
    {
        _w = widgets;
        _preview = new SkillPreview();
        _footage = new SkillFootageView();
    }

    // State kept across frames. Selected is an ability id, 0..5 is the highlighted tier.
    private string _selected = Nothing;
    private int _tier;
    private int _scroll;

    private const string Hint = "BOSSES TEACH ABILITIES - RELICS AT AN ALTAR RAISE THEM - BIND WHAT YOU KNOW TO F AND Q";

    // Each frame's rectangles, set by Layout.
    private bool _compact;
    private float _winX, _winY, _winW, _winH;
    private float _innerX, _innerW;
    private float _gap, _pad;
    private float _headerY, _headerH;
    private float _bodyY, _bodyH;
    private (float X, float Y, float W, float H) _detailRect;
    private (float X, float Y, float W, float H) _treeRect;

    /// <summary>The largest the frame grows.</summary>
    private const float MaxWindowW = 1820f, MaxWindowH = 1040f;
    private const float RowGap = 3f;
    private const float LineRoom = 280f;

    // Rectangles from the last frame, for the driver. Game state never reads these.
    private (float X, float Y, float W, float H) _bindF, _bindQ;
    private readonly Dictionary<string, (float X, float Y, float W, float H)> _rowBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string, int), (float X, float Y, float W, float H)> _nodeBoxes = new();
    internal readonly List<(float X, float Y, float W, float H)> TierRowBoxes = new();

    public void Reset()
    {
        _scroll = 0;
        _tier = 0;
    }

    /// <summary>Wheel notches; a notch is one ability.</summary>
    public void OnScroll(float wheel) => _scroll = Math.Max(0, _scroll - Math.Sign(wheel));

    /// <summary>Show the details of an ability, optionally at a given tier.</summary>
    public void Select(string ability, int tier = 0)
    {
        _selected = ability;
        _tier = tier;
    }

    /// <summary>What the details sheet is showing. The driver's contract probe.</summary>
    public string Selected => _selected;

    public void Draw(int width, int height, Player player)
    {
        Layout(width, height);
        _w.Dimmer(width, height);
        CharacterTheme.WindowFrame(_w.Ui, _winX, _winY, _winW, _winH);

        var all = Ordered(player);
        int known = all.Count(player.Knows);
        DrawHeader(known, all.Count);

        // With no abilities there is nothing to select, and DrawTree would divide by a total of
        // zero.
        if (all.Count == 0) return;
        // A selection that is missing from the list, including the empty id, falls back to the
        // first ability. This runs before DrawDetail, which reads _selected.
        if (!all.Contains(_selected, StringComparer.OrdinalIgnoreCase)) _selected = all[0];

        DrawDetail(player);
        DrawTree(player, all);
    }

    /// <summary>
    /// The order of the page's list. Held skills come first. Skills that some
    /// boss teaches come next, and skills that nothing teaches come last.
    /// Skills in the same group are sorted by name.
    /// </summary>
    private static List<string> Ordered(Player player) =>
        Abilities().OrderBy(a => player.Knows(a) ? 0 : TeachersOf(a).Count > 0 ? 1 : 2)
                   .ThenBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The tier the details sheet is showing, for the pips; the highest held when nothing is pressed.</summary>
    private int TierShown(Player player)
    {
        int held = player.TierOf(_selected);
        // A _tier of 0 means no tier was pressed, so the highest held tier is shown, or tier 1
        // when none is held. A pressed tier is clamped to 1..5.
        return _tier <= 0 ? Math.Max(1, held) : Math.Clamp(_tier, 1, 5);
    }

    // The regions the screen is painted into, as this frame laid them out.
    internal (float X, float Y, float W, float H) WindowRect => (_winX, _winY, _winW, _winH);
    internal (float X, float Y, float W, float H) DetailRect => _detailRect;
    internal (float X, float Y, float W, float H) TreeRect => _treeRect;
    /// <summary>The box the film occupied this frame, zero-height when none drew.</summary>
    internal (float X, float Y, float W, float H) FilmRect { get; private set; }

    // The frame and the two panels inside it. Everything is a function of the
    // window, so there is nowhere for a fixed pitch to fall off the bottom.
    internal void Layout(int width, int height)
    {
        // Under 960 pixels of height, every size on the page switches to the smaller compact set.
        _compact = height < 960;
        const float frame = 7f;
        _winW = Math.Min(MaxWindowW, width - 32f);
        _winX = MathF.Floor((width - _winW) * 0.5f);
        _winY = 40f + (_compact ? 8f : 14f);
        float bottom = height - _winY - (_compact ? 10f : 24f);
        _winH = Math.Min(bottom, MaxWindowH);
        // Whatever height is left after capping at MaxWindowH is split evenly above and below the
        // frame.
        _winY += MathF.Floor((bottom - _winH) * 0.5f);

        float inset = frame + (_compact ? 14f : 22f);
        _innerX = _winX + inset;
        _innerW = _winW - inset * 2f;
        _gap = _compact ? 10f : 14f;
        _pad = (_compact ? 12f : 16f) + 3f;     // the panel's own padding, then readability.

        _headerY = _winY + frame + (_compact ? 6f : 8f);
        _headerH = _compact ? 56f : 74f;
        _bodyY = _headerY + _headerH + _gap;
        _bodyH = _winY + _winH - frame - (_compact ? 10f : 16f) - _bodyY;

        // The detail panel takes a quarter; the tree takes the rest.
        float detailW = MathF.Floor((_innerW - _gap * 2f) * 0.25f);
        _detailRect = (_innerX, _bodyY, detailW, _bodyH);
        _treeRect = (_innerX + detailW + _gap, _bodyY, _innerW - detailW - _gap, _bodyH);
    }

    /// <summary>Padded content rectangle for a panel.</summary>
    private (float X, float Y, float W, float H) Panel(float x, float y, float w, float h)
    {
        CharacterTheme.Raised(_w.Ui, x, y, w, h, null, 3f);
        return (x + _pad, y + _pad, w - _pad * 2f, h - _pad * 2f);
    }

    private void DrawHeader(int known, int total)
    {
        CharacterTheme.Raised(_w.Ui, _innerX, _headerY, _innerW, _headerH, null, 3f);
        int scale = _compact ? 4 : 5;
        float left = _innerX + 26f;
        _w.Label(left, JournalKit.Mid(_headerY, _headerH, scale), scale, "SKILLS", CharacterTheme.Text);

        // The title on the left; the count and the hint on the right.
        int count = _compact ? 2 : 3;
        int hint = _compact ? 1 : 2;
        float right = _innerX + _innerW - 28f;
        // The count and the hint both fit into the room between the title's right end, plus 40,
        // and the right margin.
        float countW = right - (left + BitmapFont.Measure("SKILLS", scale) + 40f);
        var (cs, count_) = Widgets.Fit($"{known} OF {total} LEARNED", countW, count);
        var (hs, gloss) = Widgets.Fit(Hint, countW, hint);
        float textGap = _compact ? 6f : 10f;
        // Text at scale s is 7*s pixels tall. This centres the two stacked lines within the
        // header.
        float textTop = _headerY + MathF.Floor((_headerH - (7 * cs + textGap + 7 * hs)) * 0.5f);
        // Green when every ability is learned, gold when some are, muted when none are. The total
        // > 0 test keeps "0 of 0" from showing green.
        var countColour = total > 0 && known >= total ? CharacterTheme.Green
                        : known > 0 ? CharacterTheme.Gold : CharacterTheme.Muted;
        _w.LabelRight(right, textTop, cs, count_, countColour);
        _w.LabelRight(right, textTop + 7 * cs + textGap, hs, gloss, CharacterTheme.Muted);
    }

    // ---- Tier stories ------------------------------------------------------
    // The text is game data someone else owns (AbilityTiers). What belongs to
    // this screen is fitting it into the panel, so the wrap is plain.

    /// <summary>
    /// Words wrapped to lines no wider than <paramref name="chars"/>, in order.
    /// A word is never split, and a line is never empty.
    /// </summary>
    internal static List<string> Wrap(string text, int chars)
    {
        var lines = new List<string>();
        var line = new System.Text.StringBuilder();
        // Runs of spaces collapse, so empty or all-space text gives no lines.
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A word longer than chars still gets a line to itself, since a word is never split.
            // The line-is-not-empty test keeps such a word from adding an empty line.
            if (line.Length > 0 && line.Length + 1 + word.Length > chars)
            {
                lines.Add(line.ToString());
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    /// <summary>
    /// Every animation clip that carries an attack move, with creature-only
    /// cuts left out. The list is sorted by name.
    /// </summary>
    public static List<string> Abilities()
    {
        var found = new List<string>();
        foreach (var id in AnimationLibrary.Ids)
        {
            var clip = AnimationLibrary.TryGet(id);
            // A clip with no attack move is not an ability. Creature cuts are left out even when
            // they carry a move.
            if (clip is { Move: not MoveKind.None } && !SpecialMoves.IsCreatureCut(id)) found.Add(id);
        }
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>
    /// The bosses that teach a skill, each as its place and its name. Which
    /// dungeons a boss guards is world layout owned by DungeonLibrary. A change
    /// to that layout changes this list without any edit to the page.
    /// </summary>
    public static List<string> TeachersOf(string ability) =>
        TeacherPairs(ability).Select(t => $"{t.Place} - {t.Boss}").ToList();

    /// <summary>The same teachers, split into place and boss so the layout decides the joining line.</summary>
    public static List<(string Place, string Boss)> TeacherPairs(string ability)
    {
        var found = new List<(string, string)>();
        // The empty id means nothing is selected and matches no boss.
        if (ability.Length == 0) return found;
        foreach (var dungeon in DungeonLibrary.Dungeons.All)
            foreach (var boss in dungeon.Bosses)
                if (string.Equals(boss.Teaches, ability, StringComparison.OrdinalIgnoreCase))
                {
                    // A dungeon with no name falls back to its id.
                    string place = dungeon.Name.Length > 0 ? dungeon.Name : dungeon.Id;
                    found.Add((place.ToUpperInvariant(), boss.Mob.ToUpperInvariant()));
                }
        return found;
    }

    /// <summary>
    /// How a tier is reached, as a sentence. You get tier 1 by defeating a boss
    /// that teaches the skill. Every tier above that comes from an altar. A
    /// skill that no boss teaches says so.
    /// </summary>
    public static string UnlockLine(IReadOnlyList<(string Place, string Boss)> teachers, int tier)
    {
        if (teachers.Count == 0) return "NO BOSS TEACHES THIS YET";
        // Every tier above 1 comes from an altar, so any taught skill gets the same line for those
        // tiers.
        if (tier > 1) return "OFFER A RELIC AT AN ALTAR TO UNLOCK THIS LEVEL";

        string first = $"{teachers[0].Boss.Replace('_', ' ')} BOSS IN {teachers[0].Place} ON TIER {tier}";
        string line = $"DEFEAT THE {first} TO UNLOCK THIS LEVEL";
        // Only the first teacher is named, and the others are counted. For example, 3 teachers
        // gives "(2 OTHER BOSSES TEACH IT TOO)".
        return teachers.Count > 1 ? $"{line} ({teachers.Count - 1} OTHER BOSS{(teachers.Count > 2 ? "ES" : "")} TEACH IT TOO)" : line;
    }

    /// <summary>Characters per line of the story card.</summary>
    public static int CardLineChars => 46;

    /// <summary>
    /// What the skill does, in one sentence. Enrage gets a general line;
    /// everything else uses <see cref="Describe"/>.
    /// </summary>
    public static string Blurb(string ability) =>
        ability.ToLowerInvariant() == "enrage"
            ? "SWELL UP: A FEW SECONDS OF UNLIMITED STAMINA, AND MORE THE HIGHER THE TIER"
            : Describe(ability);

    /// <summary>What the F/Q action is for, by bound id.</summary>
    public static string Describe(string bound) => bound switch
    {
        "leap" => "LEAP AT THE NEAREST ENEMY AND SLAM DOWN ON LANDING",
        "boulderheave" => "TEAR THE GROUND OUT IN FRONT OF YOU AND THROW IT",
        "groundslam" => "BOTH FISTS DOWN: RINGS OF SPIKES TRAVEL OUT",
        "fissure" => "STAMP, AND THE GROUND SPLITS AWAY AHEAD OF YOU",
        "summonkin" => "CALL COPIES OF YOURSELF TO FIGHT BESIDE YOU",
        "shackle" => "CHAINS TO EVERYTHING NEARBY - ALL OF IT MOVES SLOWER",
        "whirlwind" => "SPIN WITH THE WEAPON OUT, STRIKING EVERYTHING IN REACH",
        "chains" => "CHAINS FROM YOUR CHEST DRAG THE NEAREST ENEMY TO YOU",
        "charge" => "HEAD DOWN AND RUN; THE LINE IS FIXED WHEN YOU COMMIT",
        "venomspit" => "LOB A GLOB OF VENOM ON A HIGH ARC",
        "enrage" => EnrageLine(CombatTuning.Current),
        "regenerate" => "HUNCH AND KNIT BACK TOGETHER WHILE THE CLIP RUNS",
        "burrow" => "GO UNDER THE FLOOR AND COME UP BEHIND YOUR QUARRY",
        "shriek" => "A SHOUT THAT SHOVES EVERYTHING BACK AND LEAVES IT SLOW",
        "" => "THIS KEY DOES NOTHING",
        // A raw boss clip can be bound directly.
        _ => "A CLIP FROM CONTENT/ANIMATIONS",
    };

    /// <summary>
    /// The Enrage story, with its numbers taken from the combat tuning. A change
    /// to the tuning shows up here without editing the text. A bonus of zero is
    /// left out.
    /// </summary>
    public static string EnrageLine(CombatConfig tuning)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture keeps the decimal point fixed across locales. For example, 4.25 is
        // shown as "4.3".
        string seconds = tuning.PlayerEnrageSeconds.ToString("0.#", inv);
        // A bonus is a fraction turned into a whole percent. For example, 0.25 gives 25. When both
        // are equal they share one phrase.
        int move = (int)MathF.Round(tuning.PlayerEnrageMoveSpeedBonus * 100f);
        int swing = (int)MathF.Round(tuning.PlayerEnrageSwingSpeedBonus * 100f);
        string speed = move > 0 && swing > 0
            ? move == swing ? $", MOVE + SWING {move}% FASTER" : $", MOVE +{move}%, SWING +{swing}%"
            : move > 0 ? $", MOVE {move}% FASTER"
            : swing > 0 ? $", SWING {swing}% FASTER"
            : "";
        return $"{seconds}S: NO STAMINA SPENT{speed}";
    }

    /// <summary>The last frame's box for the F or the Q bind button.</summary>
    internal (float X, float Y, float W, float H) BindRect(bool f) => f ? _bindF : _bindQ;

    // Story panel, from the top: footage, then the icon and name with the held
    // tier, the blurb, each tier's story with its unlock note, and the two bind
    // buttons at the bottom.
    private void DrawDetail(Player player)
    {
        var (x, y, w, h) = _detailRect;
        var (cx, cy, cw, ch) = Panel(x, y, w, h);
        string ability = _selected;
        int held = player.TierOf(ability);
        int shown = TierShown(player);
        bool learned = held > 0;
        var teachers = TeacherPairs(ability);
        // Teachable means the skill is not held but a boss could teach it. Held skills are never
        // teachable.
        bool teachable = !learned && teachers.Count > 0;
        // Each tier's story, from the tier data.
        var fixedTiers = AbilityTiers.Lines(ability);

        int body = _compact ? 1 : 2;
        float bodyLine = 7 * body + (_compact ? 5f : 7f);
        float gap = _compact ? 8f : 14f;
        float gapSmall = _compact ? 6f : 10f;
        float nodeSize = _compact ? 22f : 30f;
        float iconSize = _compact ? 48f : 72f;
        float rowInset = _compact ? 8f : 12f;

        float wordsX = cx + rowInset + nodeSize + (_compact ? 10f : 14f);
        float wordsW = cx + cw - 10f - wordsX;
        float keyH = _compact ? 30f : 42f, keyGap = _compact ? 6f : 8f;
        float keysH = keyH * 2f + keyGap;
        // The bind buttons are pinned to the panel's foot, whatever height the card above them
        // takes.
        float bottom = cy + ch - keysH;

        // The film gets the height that the card below it leaves over. It is
        // never taller than 16:9 of the panel's width.
        var blurbLines = Cap(Wrap(Blurb(ability), Chars(cw, body)), 4);
        float blurbH = blurbLines.Count * bodyLine;
        float headH = 7 * body + (_compact ? 6f : 10f);
        string? banner = teachers.Count == 0 ? "NOT YET EARNABLE - NO DUNGEON TEACHES THIS"
              : held >= 5 ? "YOU HOLD THE TOP TIER" : null;
        float bannerH = banner is null ? 0f : (_compact ? 6f : 10f) + 7 * body;
        // The cap is a 16:9 frame at the panel's width. For example, a width of 320 gives a cap of
        // 180.
        float mediaCap = MathF.Floor(cw * 9f / 16f);
        // The film is good enough at 60% of its cap. For a 320-wide panel the cap is 180 and the
        // 60% mark is 108.
        float mediaFloor = MathF.Floor(mediaCap * 0.6f);
        var tierRows = new List<TierRow>();

        // Take unlock notes off the rows one mode at a time. Stop when the film
        // gets at least 60% of its full height. If it still gets less than 40%,
        // there is no film.
        float mediaH = 0f;
        // Each mode drops more unlock notes, so the rows only get shorter as the mode rises. The
        // loop stops at the first mode whose card leaves at least 60% of the cap. tierRows keeps
        // the last mode tried, which is what the rows below draw.
        for (int mode = 0; mode <= 3; mode++)
        {
            tierRows = BuildRows(mode, fixedTiers, held, shown, teachers, body, bodyLine, wordsW, nodeSize);
            // A skill with no tiers still takes one line for the "no tiers" notice, so the
            // measurement matches what is drawn later.
            float railH = fixedTiers.Count == 0 ? bodyLine + gapSmall : tierRows.Sum(r => r.Height + RowGap);
            // This must add the same parts, in the same order, as the drawing code below. If a
            // part is added to the card and not to this sum, the card overflows into the bind
            // buttons.
            float cardH = gap + iconSize + gapSmall + blurbH + gap + headH + railH + bannerH + gap + keysH;
            mediaH = MathF.Min(mediaCap, ch - cardH);
            if (mediaH >= mediaFloor) break;
        }
        // The loop can end on mode 3 with the film still short of 60%. At 40% of the cap it is
        // dropped entirely rather than drawn as a thin strip. Example: a 320-wide panel caps the
        // film at 180 and needs at least 72 to show it.
        if (mediaH < MathF.Floor(mediaCap * 0.4f)) mediaH = 0f;

        float contentY = cy;
        // Floored before use, so the film's height and the card's offsets land on whole pixels. A
        // film of 8 pixels or less is treated as none, and FilmRect is then zero-height.
        mediaH = MathF.Floor(mediaH);
        FilmRect = mediaH <= 8f ? (cx, contentY, cw, 0) : (cx, contentY, cw, mediaH);
        if (mediaH > 8f)
        {
            DrawFilm(cx, contentY, cw, mediaH, ability, held, shown);
            contentY += mediaH;
        }

        contentY += gap;
        DrawIcon(cx, contentY, iconSize, ability, !learned && !teachable);
        float nameX = cx + iconSize + (_compact ? 12f : 18f);
        // The name is fitted to the band beside the icon, with the held tier as a pill under it.
        int nameScale = _compact ? 3 : 4;
        int tierScale = _compact ? 1 : 2;
        float pillH = JournalKit.PillHeight(tierScale);
        var (ts, ttext) = Widgets.Fit(AbilityTiers.NameOf(ability), cx + cw - nameX, nameScale);
        float textTop = contentY + MathF.Floor((iconSize - (7 * ts + (_compact ? 6f : 10f) + pillH)) * 0.5f);
        _w.Label(nameX, textTop, ts, ttext, CharacterTheme.Text);
        JournalKit.Pill(_w, nameX, textTop + 7 * ts + (_compact ? 6f : 10f),
            learned ? $"TIER {held} OF 5" : "NOT LEARNED",
            learned ? CharacterTheme.Green : teachable ? CharacterTheme.Gold : CharacterTheme.Muted, tierScale);
        contentY += iconSize + gapSmall;

        foreach (string line in blurbLines)
        { _w.Label(cx, contentY, body, line, CharacterTheme.Muted); contentY += bodyLine; }

        // The tier rows, under their heading.
        contentY += gap;
        _w.Label(cx, contentY, body, "WHAT EACH TIER DOES", CharacterTheme.Muted);
        contentY += headH;

        // The rows, as the layout decided when it measured them.
        TierRowBoxes.Clear();
        if (fixedTiers.Count == 0)
        {
            _w.Label(cx, contentY, body, "THIS SKILL HAS NO TIERS", CharacterTheme.Muted);
            contentY += bodyLine + gapSmall;
        }
        for (int rung = 1; rung <= tierRows.Count; rung++)
        {
            var row = tierRows[rung - 1];
            int pressed = rung;
            bool reached = pressed <= held;
            // The next rung is only highlighted when it can actually be earned.
            bool next = pressed == held + 1 && (learned || teachable);
            bool watching = pressed == shown;

            JournalKit.Plate(_w.Ui, cx, contentY, cw, row.Height, watching, _w.Hovered(cx, contentY, cw, row.Height));
            TierRowBoxes.Add((cx, contentY, cw, row.Height));
            // Pressing a rung keeps the same skill selected and shows that tier.
            _w.Hot(cx, contentY, cw, row.Height, () => _tier = pressed);

            DrawNode(cx + rowInset, contentY + MathF.Floor((row.Height - nodeSize) * 0.5f), nodeSize,
                     pressed, reached ? NodeState.Held : next ? NodeState.Next : NodeState.Far, false, false);

            // This must match the height sum in BuildRows, which uses 11 pixels per unlock line
            // plus a 5-pixel gap, so the text is centred in the row that was measured.
            float textH = row.Words.Count * bodyLine + (row.Unlock.Count > 0 ? row.Unlock.Count * 11f + 5f : 0f);
            float textY = contentY + MathF.Floor((row.Height - textH) * 0.5f) + 1f;
            for (int i = 0; i < row.Words.Count; i++)
                _w.Label(wordsX, textY + i * bodyLine, body, row.Words[i],
                         reached || next ? CharacterTheme.Text : CharacterTheme.Muted);
            float unlockY = textY + row.Words.Count * bodyLine + 5f;
            for (int i = 0; i < row.Unlock.Count; i++)
                _w.Label(wordsX, unlockY + i * 11f, 1, row.Unlock[i], next ? CharacterTheme.Gold : CharacterTheme.Future);

            contentY += row.Height + RowGap;
        }

        if (banner is not null)
        {
            contentY += _compact ? 6f : 10f;
            var (s, t) = Widgets.Fit(banner, cw, body);
            _w.Label(cx, contentY, s, t, teachers.Count == 0 ? CharacterTheme.Future : CharacterTheme.Green);
        }

        // The two bind buttons sit at the panel's foot; their boxes are kept for BindRect.
        _bindF = (cx, bottom, cw, keyH);
        _bindQ = (cx, bottom + keyH + keyGap, cw, keyH);
        BindButton(_bindF, "F", player.SkillF, learned, () => Bind(player, ability, true));
        BindButton(_bindQ, "Q", player.SkillQ, learned, () => Bind(player, ability, false));
    }

    /// <summary>
    /// The rungs for one layout mode. Each unreached rung of a taught skill may
    /// carry an unlock note. Mode 0 puts the note on every such rung, and mode 1
    /// puts it on the shown and next rungs. Mode 2 puts it on the shown rung
    /// only, and mode 3 puts it nowhere.
    /// </summary>
    private List<TierRow> BuildRows(int mode, IReadOnlyList<string> fixedTiers, int held, int shown,
        List<(string Place, string Boss)> teachers, int body, float bodyLine, float wordsW, float nodeSize)
    {
        var rows = new List<TierRow>();
        for (int tier = 1; tier <= fixedTiers.Count; tier++)
        {
            bool reached = tier <= held;
            var words = Cap(Wrap(fixedTiers[tier - 1], Chars(wordsW, body)), 6);
            bool takeable = !reached && teachers.Count > 0 && mode switch
            {
                0 => true,
                1 => tier == shown || tier == held + 1,
                2 => tier == shown,
                _ => false,
            };
            // Unlock notes are always drawn at scale 1, so they are wrapped at scale 1.
            var unlock = takeable ? Cap(Wrap(UnlockLine(teachers, tier), Chars(wordsW, 1)), 6) : new List<string>();
            float textH = words.Count * bodyLine + (unlock.Count > 0 ? unlock.Count * 11f + 5f : 0f);
            // A row is never shorter than its node plus 12 pixels, whatever its text needs.
            rows.Add(new TierRow(words, unlock, Math.Max(nodeSize + 12f, textH + 14f)));
        }
        return rows;
    }

    /// <summary>Characters a width holds at a text scale, never fewer than 4.</summary>
    private static int Chars(float width, int scale) => Math.Max(4, (int)(width / (6 * scale)));

    /// <summary>Keep the first <paramref name="most"/> lines, ending the last in "...".</summary>
    private static List<string> Cap(List<string> lines, int most)
    {
        if (lines.Count <= most) return lines;
        var c = lines.GetRange(0, most);
        string last = c[^1];
        // The "..." takes the place of the line's last three characters, so the width stays the
        // same. A line of three characters or fewer is kept unchanged.
        c[^1] = last.Length > 3 ? last[..^3] + "..." : last;
        return c;
    }

    /// <summary>A tier's words, its unlock note and the height it will be given.</summary>
    private readonly record struct TierRow(List<string> Words, List<string> Unlock, float Height);

    /// <summary>
    /// The skill's footage. It is a recorded capture when the library has one.
    /// Otherwise it is the generated moveset, in the same character as the rest
    /// of the page. The caption names the tier the footage shows. It also says
    /// when that tier is not one the player holds.
    /// </summary>
    private void DrawFilm(float x, float y, float w, float h, string ability, int held, int shown)
    {
        CharacterTheme.Recess(_w.Ui, x, y, w, h, CharacterTheme.EdgeDark, 3f);
        float rx = x + 3, ry = y + 3, rw = w - 6, rh = h - 6;
        // Footage is tried first, and the generated preview runs only when it draws nothing. Both
        // are held at FrozenAt when it is set.
        bool filmed = _footage.Draw(_w.Ui, rx, ry, rw, rh, ability, shown, FrozenAt);
        if (!filmed)
            _preview.Draw(_w.Ui, rx, ry, rw, rh, ability, shown, FrozenAt ??
                (float)_clock.Elapsed.TotalSeconds);

        int scale = _compact ? 1 : 2;
        // A tier above the held one is shown, but flagged as not yet the player's.
        bool havePlayer = shown <= held;
        string caption = $"TIER {shown}";
        float capW = BitmapFont.Measure(caption, scale) + 16f;
        float capH = 7 * scale + 12f;
        float capX = rx + 8, capY = ry + 8;
        _w.Ui.Rect(capX, capY, capW, capH, CharacterTheme.PanelDeep with { W = 0.92f });
        _w.Ui.RectOutline(capX, capY, capW, capH, 2f, havePlayer ? CharacterTheme.Gold : CharacterTheme.Edge);
        _w.Label(capX + 8, capY + 6, scale, caption, havePlayer ? CharacterTheme.Gold : CharacterTheme.Text);
        // When the tier shown is beyond what is held, say so under the caption.
        if (!havePlayer)
        {
            string whose = held == 0 ? "NOT LEARNED YET" : "NOT EARNED YET";
            float tag = BitmapFont.Measure(whose, 1) + 14f;
            _w.Ui.Rect(capX, capY + capH + 4, tag, 20, CharacterTheme.PanelDeep with { W = 0.92f });
            _w.Label(capX + 7, capY + capH + 9, 1, whose, CharacterTheme.Muted);
        }

        // Playback progress: the footage's own, or a five-second loop for the preview.
        float t = !filmed ? (FrozenAt ?? (float)_clock.Elapsed.TotalSeconds) % 5f / 5f : _footage.Progress;
        _w.Ui.Rect(rx, ry + rh - 4, rw * t, 3, CharacterTheme.Gold with { W = 0.8f });
    }

    /// <summary>
    /// Puts the skill on F or Q. Pressed on the key it is already on, the key lets it go; a skill
    /// on the other key swaps over, so the other key takes what this one held.
    /// </summary>
    internal static void Bind(Player player, string ability, bool f)
    {
        // An ability nobody taught wears no key.
        if (!player.Knows(ability)) return;
        string held = f ? player.SkillF : player.SkillQ;
        string other = f ? player.SkillQ : player.SkillF;
        if (string.Equals(held, ability, StringComparison.OrdinalIgnoreCase))
        {
            if (f) player.SkillF = ""; else player.SkillQ = "";
            return;
        }
        if (string.Equals(other, ability, StringComparison.OrdinalIgnoreCase))
        {
            if (f) player.SkillQ = held; else player.SkillF = held;
        }
        if (f) player.SkillF = ability; else player.SkillQ = ability;
    }

    private void BindButton(
        (float X, float Y, float W, float H) box,
        string key,
        string bound,
        bool learned,
        Action press)
    {
        // The key is already bound to this skill, so pressing it unbinds.
        bool atTier = string.Equals(bound, _selected, StringComparison.OrdinalIgnoreCase);
        var (x, y, w, h) = box;
        string label =
            // An unlearned skill says why it cannot be bound.
            !learned ? $"BIND TO {key} - NOT LEARNED"
            : atTier ? $"UNBIND FROM {key}"
            : bound.Length > 0 ? $"BIND TO {key} (REPLACES {AbilityTiers.NameOf(bound)})"
            : $"BIND TO {key}";
        WarmButton(x, y, w, h, label, press, learned, gold: learned && !atTier);
    }

    // A button in the shared warm look; gold when it is the call to action.
    private void WarmButton(float x, float y, float w, float h, string label, Action action, bool enabled = true,
                            bool gold = false)
    {
        bool hovered = enabled && _w.Hovered(x, y, w, h);
        // Gold fill with dark ink for the call to action.
        if (gold && enabled) CharacterTheme.GoldButton(_w.Ui, x, y, w, h, hovered);
        else CharacterTheme.Raised(_w.Ui, x, y, w, h, hovered ? CharacterTheme.SelectedFill : CharacterTheme.Panel, 2f);
        var ink = !enabled ? CharacterTheme.Future : gold ? CharacterTheme.GoldInk : CharacterTheme.Text;
        var (s, t) = Widgets.Fit(label, w - 12f, 2);
        _w.LabelCentred(x + w * 0.5f, JournalKit.Mid(y, h, s), s, t, ink);
        // A disabled button takes no clicks.
        if (!enabled) return;
        Widgets.ButtonSeen?.Invoke(label, x, y, w, h);
        _w.Hot(x, y, w, h, action);
    }

    /// <summary>The header strip's height - the listbox's own title band.</summary>
    private float HeadH => _compact ? 24f : 34f;
    /// <summary>The smallest row pitch; below it the list scrolls.</summary>
    private float MinPitch => _compact ? 40f : 52f;
    /// <summary>The largest row pitch.</summary>
    private float MaxPitch => _compact ? 50f : 62f;

    /// <summary>The last frame's box for a known skill's row, null when it was not drawn.</summary>
    internal (float X, float Y, float W, float H)? RowBox(string ability) =>
        _rowBoxes.TryGetValue(ability, out var b) ? b : null;

    /// <summary>The last frame's box for one node of a skill, null when the page was not showing it.</summary>
    internal (float X, float Y, float W, float H)? NodeBox(string ability, int tier) =>
        _nodeBoxes.TryGetValue((ability.ToLowerInvariant(), tier), out var b) ? b : null;

    // The main panel: the rungs of every skill, from tier 1 up to 5.
    private void DrawTree(Player player, List<string> all)
    {
        var (x, y, w, h) = _treeRect;
        var (cx, cy, cw, ch) = Panel(x, y, w, h);
        _rowBoxes.Clear();
        _nodeBoxes.Clear();

        // Rows share the height up to MaxPitch; below MinPitch the list scrolls.
        int body = _compact ? 1 : 2;
        float headH = HeadH;
        float gap = _compact ? 6f : 8f;
        float listH = ch - headH - gap;
        int total = all.Count;
        // The rows share the list height evenly, up to MaxPitch. If total were zero this would
        // divide by zero, but Draw returns earlier when there are no abilities. Example: a list
        // height of 500 with 12 skills gives floor(41.6) = 41, which is below MinPitch on a
        // full-size screen, so the list scrolls.
        float pitch = Math.Min(MaxPitch, MathF.Floor(listH / total));
        int visible = total;
        // Once the list scrolls, the pitch is fixed at MinPitch and only as many whole rows as fit
        // are shown, never fewer than one.
        if (pitch < MinPitch) { pitch = MinPitch; visible = Math.Max(1, (int)(listH / pitch)); }
        // The scroll is clamped here and not in OnScroll, because only this frame's layout knows
        // how many rows fit.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, total - visible));
        bool more = visible < total;
        float trackW = more ? 8f + 8f : 0f;
        float listW = cw - trackW;
        float rowH = pitch - RowGap;

        // The names take the first third of the list; the tier ladder takes the rest.
        float nodeSize = MathF.Floor(listW / 3f);
        float treeX = cx + nodeSize, treeW = listW - nodeSize;
        // Each tier sits at the centre of its fifth of the ladder. For example, tier 1 is at 0.5/5
        // of treeW and tier 5 at 4.5/5.
        float tierCentre(int t) => treeX + treeW * (t - 0.5f) / 5f;
        float headY = JournalKit.Mid(cy, headH, body);
        int tier = TierShown(player);
        _w.Label(cx + 12, headY, body, "SKILL", CharacterTheme.Muted);
        for (int t = 1; t <= 5; t++)
            _w.LabelCentred(tierCentre(t), headY, body, $"TIER {t}", t == tier ? CharacterTheme.Gold : CharacterTheme.Muted);

        JournalKit.Rule(_w.Ui, cx, cy + headH - 2, listW);
        float listY = cy + headH + gap;
        // The final page can hold fewer rows than fit, and this keeps the index into all in range.
        int shown = Math.Min(visible, total - _scroll);
        float step = rowH + RowGap;

        for (int i = 0; i < shown; i++)
        {
            DrawRow(cx, listY + i * step, listW, rowH, nodeSize, tierCentre, all[_scroll + i], player);
        }
        if (more)
        {
            _w.ScrollTrack(cx + cw - 8, listY, listH, visible, total, _scroll);
        }
    }

    // One skill's row: icon, name and state, the tier ladder, and the bind chip.
    private void DrawRow(
        float x, float y, float w, float h,
        float listW, Func<int, float> centre,
        string ability, Player player)
    {
        int held = player.TierOf(ability);
        bool learned = held > 0;
        bool teachable = !learned && TeachersOf(ability).Count > 0;
        bool look = string.Equals(ability, _selected, StringComparison.OrdinalIgnoreCase);
        JournalKit.Plate(_w.Ui, x, y, w, h, look, _w.Hovered(x, y, w, h));
        _rowBoxes[ability] = (x, y, w, h);
        var id = ability;
        // Clicking a row resets the tier to 0, so the sheet shows the held tier.
        _w.Hot(x, y, w, h, () => { _selected = id; _tier = 0; });

        // The ladder: a rail from the name column to the top rung, gold up to the held tier.
        float barHeight = _compact ? 4f : 6f;
        float barLeft = x + listW, barTop = MathF.Floor(y + (h - barHeight) * 0.5f);
        _w.Ui.Rect(barLeft, barTop, centre(5) - barLeft, barHeight, CharacterTheme.Rail);
        // The gold part of the rail runs to the held tier's node, capped at 5.
        if (held > 0) _w.Ui.Rect(barLeft, barTop, centre(Math.Min(held, 5)) - barLeft, barHeight, CharacterTheme.Gold);
        float nodeSize = MathF.Floor(Math.Min(h - (_compact ? 12f : 16f), _compact ? 26f : 38f));
        float nodeY = y + MathF.Floor((h - nodeSize) * 0.5f);
        int shown = TierShown(player);
        for (int tier = 1; tier <= 5; tier++)
        {
            float nodeX = MathF.Floor(centre(tier) - nodeSize * 0.5f);
            var state = tier <= held ? NodeState.Held
                : tier == held + 1 && (learned || teachable) ? NodeState.Next : NodeState.Far;
            DrawNode(nodeX, nodeY, nodeSize, tier, state, look && tier == shown, _w.Hovered(nodeX, nodeY, nodeSize, nodeSize));
            // The key is lowercased here to match the lookup in NodeBox. _rowBoxes ignores case
            // through its comparer instead.
            _nodeBoxes[(ability.ToLowerInvariant(), tier)] = (nodeX, nodeY, nodeSize, nodeSize);
            int pressed = tier;
            _w.Hot(nodeX, nodeY, nodeSize, nodeSize, () => { _selected = id; _tier = pressed; });
        }

        // Icon, then the name over a line saying the held tier or who teaches it.
        bool faded = !learned && !teachable;
        // A 48-pixel icon is only used when the row is at least 50 pixels tall.
        float iconSize = h >= 50f ? 48f : 24f;
        float iconX = x + (_compact ? 8 : 12), iconY = y + MathF.Floor((h - iconSize) * 0.5f);
        DrawIcon(iconX, iconY, iconSize, ability, faded);
        float badge = _compact ? 22f : 30f, badgeX = iconX + iconSize + (_compact ? 8f : 14f);
        float textW = x + listW - 10 - badge - 8 - badgeX;
        int nameScale = _compact ? 2 : 3, stateScale = _compact ? 1 : 2;
        float textGap = _compact ? 4f : 6f;
        float textTop = y + MathF.Floor((h - (7 * nameScale + textGap + 7 * stateScale)) * 0.5f);
        var (ns, name) = Widgets.Fit(AbilityTiers.NameOf(ability), textW, nameScale);
        _w.Label(badgeX, textTop, ns, name, faded ? CharacterTheme.Future : CharacterTheme.Text);
        var (cs, cond) = Widgets.Fit(
            learned ? $"TIER {held} OF 5"
            : teachable ? "TAUGHT BY " + TeacherPairs(ability)[0].Boss.Replace('_', ' ')
            : "NOT YET EARNABLE", textW, stateScale);
        _w.Label(badgeX, textTop + 7 * nameScale + textGap, cs, cond,
                 learned ? CharacterTheme.Green : teachable ? CharacterTheme.Muted : CharacterTheme.Future);

        // The bound key, as a chip at the name column's right end.
        string bound = string.Equals(player.SkillF, ability, StringComparison.OrdinalIgnoreCase) ? "F"
                     : string.Equals(player.SkillQ, ability, StringComparison.OrdinalIgnoreCase) ? "Q" : "";
        if (bound.Length > 0)
        {
            float markX = x + listW - 10 - badge, markY = y + MathF.Floor((h - badge) * 0.5f);
            int key = _compact ? 2 : 3;
            CharacterTheme.GoldButton(_w.Ui, markX, markY, badge, badge, false);
            _w.LabelCentred(markX + badge * 0.5f, JournalKit.Mid(markY, badge, key), key, bound, CharacterTheme.GoldInk);
        }
    }

    private enum NodeState { Held, Next, Far }

    /// <summary>
    /// One rung of a skill's ladder. A held rung is gold with a bevel. The other
    /// rungs are dark squares, and the next rung has a brighter outline. Every
    /// rung carries its number.
    /// </summary>
    private void DrawNode(float x, float y, float size, int tier, NodeState state, bool looking, bool hover)
    {
        float edge = size >= 34f ? 3f : 2f;
        if (state == NodeState.Held)
        {
            // Gold body under a bevelled edge.
            _w.Ui.Rect(x, y, size, size, CharacterTheme.Gold);
            CharacterTheme.Bevel(_w.Ui, x, y, size, size, edge, CharacterTheme.GoldLight, CharacterTheme.GoldDark);
        }
        else
        {
            _w.Ui.Rect(x, y, size, size, CharacterTheme.NodeFuture);
            _w.Ui.RectOutline(x, y, size, size, edge, state == NodeState.Next ? CharacterTheme.EdgeLight : CharacterTheme.Rail);
        }
        if (hover) _w.Ui.Rect(x, y, size, size, CharacterTheme.Hover);

        int scale = size >= 34f ? 3 : size >= 20f ? 2 : 1;
        // Dark ink on gold, text colour on the next rung, faded beyond.
        var colour = state switch { NodeState.Next => CharacterTheme.Text, NodeState.Held => CharacterTheme.GoldInk, _ => CharacterTheme.Future };
        _w.LabelCentred(x + size * 0.5f, JournalKit.Mid(y, size, scale), scale, tier.ToString(), colour);

        if (looking)
        {
            float grow = size >= 34f ? 4f : 3f;
            _w.Ui.RectOutline(x - grow, y - grow, size + grow * 2f, size + grow * 2f, 2f, CharacterTheme.Gold);
        }
    }

    private void DrawIcon(float x, float y, float size, string ability, bool faded)
    {
        // The fallbacks are tried in order: a built-in icon, then an asset named after the
        // ability, then the locked icon.
        if (AbilityIcons.Draw(_w.Ui, ability, x, y, size, faded)) return;
        if (ItemIcon.DrawAsset(_w.Ui, x, y, size, "ability_" + ability.ToLowerInvariant())) return;
        AbilityIcons.Draw(_w.Ui, "locked", x, y, size, faded);
    }

    internal void DrawIconForChecks(float x, float y, float size, string ability, bool faded) =>
        DrawIcon(x, y, size, ability, faded);
}
