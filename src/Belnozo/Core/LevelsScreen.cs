using System.Diagnostics;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using TipText = Belnozo.Rendering.Widgets.TipText;

namespace Belnozo.Core;

/// <summary>
/// THE CHARACTER. Health, Stamina and Damage are paid for with attribute points; life skills level
/// up on their own. Selecting a life skill swaps the whole guide to that skill's level-by-level
/// unlocks, the way a check list reads — every rung kept on screen, the current level lit.
/// </summary>
public sealed class LevelsScreen
{
    readonly Widgets _w;
    // Where each +1 button was, so the lesson box can be drawn level with it. Only while that
    // attribute has a point that can be spent on it.
    readonly Dictionary<Attribute, Vector2> _plusAt = new();
    List<GuideRow> _rows = new();
    Attribute? _rowsFor;

    // Panels stay at the size this screen was designed for and the frame grows instead.
    const float LessonW = 680f, LessonPad = 20f, LessonLinePitch = 28f;
    // Text room inside the lesson panel: its width less a padding block each side.
    internal const float LessonTextRoom = LessonW - LessonPad * 2;
    internal const float WindowW = 1820f, WindowH = 1040f;
    const float FrameBorder = 7f, Inset = 3f;
    const float Pad = 22f;
    const float HeaderH = 74f;
    const float StripH = 144f;
    const float GuideHeaderH = 104f;
    const float NodeSize = 40f;
    const float RailW = 8f, RowGap = 6f;
    const int GridColumns = 3;

    static readonly System.Diagnostics.Stopwatch Breath = System.Diagnostics.Stopwatch.StartNew();

    // Attributes and life skills are laid out in this order — combat first, the patience skills last.
    static readonly Attribute[] Order =
    {
        Attribute.Health, Attribute.Stamina, Attribute.Damage, Attribute.Forging,
        Attribute.Harvesting, Attribute.Cooking, Attribute.Fishing, Attribute.Farming, Attribute.Smithing,
    };

    // What spends a point here. One strip — health, stamina, damage across one screen — and all
    // three buy something (see PlayerAttributes), so it shows all three.
    static readonly Attribute[] Spendable = { Attribute.Health, Attribute.Stamina, Attribute.Damage };

    // Which life skill the guide is reading. Null until the first frame starts it on the best skill.
    Attribute? _reading;

    // The keyboard cursor and its outline: the arrow keys walk the life-skill grid and the guide
    // follows, like clicking the tiles would.
    Attribute _focus = Attribute.Forging;
    bool _focusShown;

    // How far the rung list is scrolled, and whether this reading of it is placed yet. A level
    // shifts every row below it, so the position survives only while the reading survives.
    float _scroll;
    bool _positioned;

    // The frame, laid out for the screen it will be drawn on. Set at the top of Draw so drawing
    // and the checks work on the same numbers.
    float _winX, _winY, _winW, _winH;
    readonly (float X, float Y, float W, float H)[] _tiles = new (float, float, float, float)[6];
    (float X, float Y, float W, float H) _caption;
    readonly Dictionary<int, (float X, float Y, float W, float H)> _rowBoxes = new();
    (float X, float Y, float W, float H) _strip;
    (float X, float Y, float W, float H) _points;
    readonly (float X, float Y, float S)[] _plusBoxes = new (float, float, float)[Spendable.Length];
    // The two panels under the attributes: life skills on the left, the guide on the right.
    (float X, float Y, float W, float H) _left, _right;

    public LevelsScreen(Widgets widgets)
    {
        _w = widgets;
    }

    /// <summary>Fired when the player presses a +1 that has a point to spend.</summary>
    public event Action<Attribute>? SpendRequested;

    // ---------------------------------------------------------------------------------- lesson?

    /// <summary>
    /// A one-off lesson drawn over the guide: a title and its lines. Null while there is none.
    /// </summary>
    public (string Title, IReadOnlyList<string> Lines)? Lesson { get; set; }

    /// <summary>Fired when the player clicks "Got it".</summary>
    public event Action? LessonDone;

    // Where the lesson box and its button were drawn, so tests can put a cursor inside one.
    internal (float X, float Y, float W, float H) LessonPanelForChecks { get; private set; }
    internal (float X, float Y, float W, float H) LessonButtonForChecks { get; private set; }

    /// <summary>
    /// The screen centre of one +1, or null while that +1 cannot be pressed.
    /// </summary>
    internal Vector2? PlusCentreForChecks(Attribute which)
        => _plusAt.TryGetValue(which, out var p) ? p : null;

    /// <summary>
    /// Where the window sits for a given screen: centred, shifted down by a fixed top clear, and
    /// the same height on every screen it fits. Height follows the space below that clear rather
    /// than the monitor.
    /// </summary>
    internal static (float X, float Y, float W, float H) WindowFor(int width, int height)
    {
        // Below 960 pixels of height the top clear and bottom margin both shrink. At 1920x1080 the
        // window is 1820 by 1002 at (50, 54); at 1920x900 it is 1820 by 842 at (50, 48).
        var half = height < 960;                       // a short window's last slice
        var w = MathF.Min(WindowW, width - 32);
        var clear = NodeSize + (half ? 8 : 14);        // the top header line stays visible
        var room = height - clear - (half ? 10 : 24);  // so stays clear of the bottom taskbar
        // The window never grows past WindowH. Any height left over is split above and below,
        // inside the space below the clear.
        var h = MathF.Min(room, WindowH);
        return (MathF.Floor((width - w) * 0.5f), clear + MathF.Floor((room - h) * 0.5f), w, h);
    }

    /// <summary>
    /// Wheel scrolls the rung list, for the cursor wherever it sits: this screen claims the whole
    /// window, so any notch is this list's. Down reads on.
    /// </summary>
    public void OnScroll(float delta)
    {
        // Each notch moves the list 72 pixels, and a positive delta scrolls back up. Marking the
        // list as placed stops the next Draw from jumping back to the earned row. The range is
        // clamped in DrawGuide, not here.
        _scroll -= delta * 72f;
        _positioned = true;
    }

    /// <summary>Forgets the reading, the scroll and the keyboard cursor, so the screen opens fresh.</summary>
    public void Reset()
    {
        _reading = null;
        // Clearing this forces the rows to be laid out again on the next Draw, even if the same
        // skill is picked.
        _rowsFor = null;
        _scroll = 0;
        _positioned = false;
        _focusShown = false;
    }

    internal void Select(Attribute skill)
    {
        // Only life skills can be read in the guide, so a paid attribute leaves both the focus and
        // the reading alone.
        if (!LifeSkills.Is(skill)) return;
        // The cursor moves even when the skill is already being read. Only a change of reading
        // resets the scroll.
        _focus = skill;
        if (_reading == skill) return;
        _reading = skill;
        // A new reading opens at its own current level, not wherever the last list was left.
        _scroll = 0;
        _positioned = false;
    }

    internal Attribute? ReadingForChecks => _reading;
    internal (Attribute Skill, bool Shown) FocusForChecks => (_focus, _focusShown);

    public bool OnKeyDown(Key key)
    {
        const int none = -1, start = 0;
        var last = LifeSkills.All.Length - 1;  // the last index, whatever the skill count
        // Math.Max keeps the index at zero if the skill is not found in the list. The cursor
        // starts from the skill being read, so a click followed by an arrow key walks on from the
        // clicked tile.
        var current = Math.Max(start, LifeSkills.IndexOf(_reading ?? _focus));
        // With six skills in three columns, Up from index 4 goes to 1. Down from 4 stays at 4,
        // because 7 is past the last index. Left and Right stop at the ends instead of wrapping.
        var next = key switch
        {
            Key.Left => Math.Max(start, current - 1),
            Key.Right => Math.Min(last, current + 1),
            Key.Up => current >= GridColumns ? current - GridColumns : current,
            Key.Down => current + GridColumns <= last ? current + GridColumns : current,
            Key.Home => start,
            Key.End => last,
            _ => none,
        };
        // Other keys return false so the caller can handle them itself.
        if (next == none) return false;
        // The outline shows only after keyboard use, so mouse-only players never see it.
        _focusShown = true;
        Select(LifeSkills.All[next]);
        return true;
    }

    /// <summary>The thing that opens at this level for this skill, or "" when nothing does.</summary>
    static string MilestoneAt(Attribute which, int level)
    {
        // Level 0 and below never have a milestone, which keeps BenefitsOf from asking about them.
        if (level <= 0) return "";
        switch (which)
        {
            case Attribute.Forging:
            {
                // This level's line comes from the same config that unlocked it — the forge's row
                // and the level's name can never disagree on which materials the skill works.
                var forging = CombatTuning.Current;
                // Checks run in a fixed order: a material wins over salvage, and salvage wins over
                // a discount, when they share a level. Materials at level 1 are skipped, so the
                // first rung is never one the player starts with.
                foreach (var forged in ForgeMaterials.All)
                    if (forged.RequiredForgingLevel == level && level > 1)
                        return "WORK " + forged.Display.ToUpperInvariant();
                if (level == forging.SalvageForgingLevel) return "SALVAGE - BREAK GEAR BACK DOWN FOR BLOCKS";
                var discounts = forging.ForgingDiscountLevels ?? Array.Empty<int>();
                // Discount levels are ranked by their position in the array. Index 0 reads "1
                // BLOCK OFF", index 1 reads "2 BLOCKS OFF", and so on. A missing array counts as
                // no discounts.
                for (var rank = 0; rank < discounts.Length; rank++)
                    if (discounts[rank] == level)
                        return $"{rank + 1} BLOCK{(rank + 1 == 1 ? "" : "S")} OFF EVERY CRAFT";
                return "";
            }
            case Attribute.Harvesting:
                return level switch
                {
                    10 => "TIMBER PAYS BY SIZE",
                    20 => "ORE DOUBLING - 15%",
                    30 => "BIGGER ROCK CLUSTERS",
                    45 => "VEIN SENSE - ORE GLOWS THROUGH STONE",
                    60 => "ORE DOUBLING - 30%, AND DEEP VEINS",
                    75 => "HIDE QUALITY - DROPS UPGRADE A GRADE",
                    98 => "ORE DOUBLING - 50%, TIMBER DOUBLED",
                    _ => "",
                };
            case Attribute.Cooking:
            {
                // Cooking reads like the other life skills — a level, then the milestone — and the
                // meat levels always appear, named the way the larder names them.
                var raw = level == 99 ? "EVERY MEAL HEALS HALF AGAIN"
                        : level == 60 ? "TWO COOKED FROM EVERY RAW PIECE"
                        : level == 50 ? "EVERY MEAL HEALS A QUARTER MORE" : "";
                var cooks = Larder.MeatsAt(level);
                var meats = cooks.Count == 0 ? "" : "COOK " + string.Join(", ", cooks.Select(m => m.ToUpperInvariant()));
                // When both parts are present they are joined with " - ", for example "TWO COOKED
                // FROM EVERY RAW PIECE - COOK ...". Otherwise whichever part exists is returned
                // alone, or "" if neither does.
                return raw.Length > 0 && meats.Length > 0 ? raw + " - " + meats : raw + meats;
            }
            // One place holds each skill's unlocks, and the line comes out of the same tables it's built from: a
            // level-by-level screen that disagreed with the skill's own UI would be a lie you can read.
            case Attribute.Fishing:
                return FishingSkill.MilestoneAt(level);
            case Attribute.Farming:
                return FarmingSkill.MilestoneAt(level);
            case Attribute.Smithing:
                return SmithingSkill.MilestoneAt(level);
            default:
                return "";
        }
    }

    /// <summary>
    /// What the skill is putting to work at this level, told as the difference it makes. Empty
    /// where nothing is in play yet.
    /// </summary>
    static string RunningAt(Attribute which, int level)
    {
        // Every value scales linearly with level. At level 20, Harvesting reads x1.50 YIELD and
        // x1.30 RARE.
        var combat = CombatTuning.Current;
        // Put against the same tuning the game uses, so the number on the screen is the number that
        // is applied.
        return which switch
        {
            Attribute.Health => $"+{level * combat.HealthPerPoint:0.#} HEALTH, {combat.RegenPercentPerSecond + level * combat.RegenPercentPerPoint:0.##}%/S",
            Attribute.Stamina => $"+{level * combat.StaminaPerPoint:0.#} STAMINA, +{level * combat.StaminaRegenPerPoint:0.##}/S",
            Attribute.Damage => $"+{level * combat.DamageDpsPerPoint:0.#} DAMAGE A SECOND",
            Attribute.Harvesting => $"x{1f + level * 0.025f:0.00} YIELD, x{1f + level * 0.015f:0.00} RARE",
            // Cooking is speed first, then the heal and the doubling — in that order, because that
            // is the order the levels come in.
            Attribute.Cooking => $"-{level * combat.CookSecondsPerCookingPoint:0.##}S OFF EVERY COOK"
                + (Larder.HealBonusAt(level) > 0 ? $", MEALS HEAL +{Larder.HealBonusAt(level) * 100f:0}%" : "")
                + (Larder.YieldAt(level) > 1 ? ", TWO FROM EVERY RAW" : ""),
            // The other patience skills tell their own story: fishing is how much, farming is how
            // often, smithing is how good.
            Attribute.Fishing => FishingSkill.RunningAt(level),
            Attribute.Farming => FarmingSkill.RunningAt(level),
            Attribute.Smithing => SmithingSkill.RunningAt(level),
            _ => "",
        };
    }

    /// <summary>
    /// The XP shortfall is floored at zero, so a rung the player is not credited with never shows a
    /// negative amount.
    /// </summary>
    internal static TipText RungTip(Benefit rung, long xp, bool earned) => new(
        rung.Name, rung.Explain, $"LEVEL {rung.Level}",
        earned ? "" : $"NOT YET - {Math.Max(0, rung.ThresholdXp - xp):N0} MORE XP TO REACH LEVEL {rung.Level}.",
        2);

    /// <summary>Every rung of a skill that has words of its own, with what the game says about it.</summary>
    internal static List<Benefit> BenefitsOf(Attribute skill)
    {
        var rungs = new List<Benefit>();
        // Only levels 1 to 99 are scanned, and only levels with milestone text become rungs. The
        // result comes out in level order, which DrawGuide relies on to find the earned row and
        // the NEXT row.
        for (var level = 1; level <= 99; level++)
        {
            var name = MilestoneAt(skill, level);
            if (name.Length > 0)
                rungs.Add(new Benefit(level, name, RunningAt(skill, level), LifeSkills.XpForLevel(level),
                    RungWords.For(skill, level)));
        }
        return rungs;
    }

    /// <summary>How much of the rail between two rungs is covered, from 0 to 1.</summary>
    internal static float LinkFill(long xp, long from, long to)
        => to > from ? (float)Math.Clamp((double)(xp - from) / (to - from), 0d, 1d) : 0f;

    /// <summary>The vector icon and colours that stand in for an attribute without artwork.</summary>
    internal static (Icon Icon, Vector4 Fill, Vector4 Tint) Look(Attribute which) => which switch
    {
        Attribute.Health => (Icon.Health, Widgets.Good, Widgets.GoodText),
        Attribute.Stamina => (Icon.Stamina, Widgets.Good, Widgets.GoodText),
        Attribute.Damage => (Icon.Damage, Widgets.Danger, Widgets.DangerText),
        Attribute.Forging => (Icon.Forging, Widgets.Warn, Widgets.WarnText),
        Attribute.Cooking => (Icon.Cooking, Widgets.Good, Widgets.GoodText),
        Attribute.Fishing => (Icon.Fishing, Widgets.Good, Widgets.GoodText),
        Attribute.Farming => (Icon.Farming, Widgets.Good, Widgets.GoodText),
        Attribute.Smithing => (Icon.Smithing, Widgets.Warn, Widgets.WarnText),
        _ => (Icon.Harvesting, Widgets.Good, Widgets.GoodText),
    };

    internal (float X, float Y, float W, float H) WindowForChecks => (_winX, _winY, _winW, _winH);
    internal (float X, float Y, float W, float H) StripForChecks => _strip;
    internal (float X, float Y, float W, float H) PointsForChecks => _points;
    internal IReadOnlyList<(float X, float Y, float S)> PlusBoxesForChecks => _plusBoxes;
    internal IReadOnlyList<(float X, float Y, float W, float H)> TilesForChecks => _tiles;

    internal (float X, float Y, float W, float H)? RowForChecks(int level)
        => _rowBoxes.TryGetValue(level, out var box) ? box : null;

    internal (float X, float Y, float W, float H) CaptionForChecks => _caption;
    internal (float X, float Y, float W, float H) LifeSkillsPanelForChecks => _left;
    internal (float X, float Y, float W, float H) GuidePanelForChecks => _right;

    public void Draw(int width, int height, Player player)
    {
        // This is an order the rest of Draw depends on. The window is placed first. The reading is
        // settled before the grid highlights it. The attribute strip sets _strip before LowerArea
        // reads it. The grid sets _right before the guide and the lesson use it. The lesson goes
        // last so it sits on top of everything.
        _w.Dimmer(width, height);
        // A window, not a full-bleed screen. Its size and place are one calculation, kept apart so
        // the checks can ask for it without drawing.
        (_winX, _winY, _winW, _winH) = WindowFor(width, height);
        _w.Ui.Rect(_winX, _winY, _winW, _winH, CharacterTheme.EdgeDark);
        _w.Ui.Rect(_winX, _winY, _winW - 3.5f, 3.5f, CharacterTheme.EdgeLight);
        _w.Ui.Rect(_winX, _winY, 3.5f, _winH - 3.5f, CharacterTheme.EdgeLight);
        _w.Ui.Rect(_winX + FrameBorder, _winY + FrameBorder, _winW - FrameBorder * 2, _winH - FrameBorder * 2, CharacterTheme.Panel);
        // On the first frame after Reset, the guide opens on the highest skill, and that choice is
        // kept until something else is selected.
        var skill = _reading ?? BestSkill(player);
        _reading = skill;
        DrawHeader(player);
        DrawAttributes(player);
        DrawLifeSkills(player);
        DrawGuide(player);
        DrawLesson(height);
    }

    // ---------------------------------------------------------------------------------- skills

    static Attribute BestSkill(Player player)
    {
        var pick = LifeSkills.All[0];
        foreach (var skill in LifeSkills.All)
            if (player.Attributes.Get(skill) > player.Attributes.Get(pick)) pick = skill;
        return pick;
    }

    // ---------------------------------------------------------------------------------- surfaces

    // A solid bevel: light fills the top-left band, dark the bottom-right, so the rim reads whatever
    // its fill.
    void Bevel(float x, float y, float w, float h, float t, Vector4 light, Vector4 dark)
    {
        // Light is drawn first, so the dark strips cover the two corners where the colours meet.
        // The rim reads as lit from the top left.
        _w.Ui.Rect(x, y, w, t, light);
        _w.Ui.Rect(x, y, t, h, light);
        _w.Ui.Rect(x + t, y + h - t, w - t, t, dark);
        _w.Ui.Rect(x + w - t, y + t, t, h - t, dark);
    }

    void Recess(float x, float y, float w, float h, Vector4? fill = null)
    {
        _w.Ui.Rect(x, y, w, h, fill ?? CharacterTheme.PanelDeep);
        Bevel(x, y, w, h, Inset, CharacterTheme.EdgeDark, CharacterTheme.Edge);
    }

    void Raised(float x, float y, float w, float h, Vector4? fill = null)
    {
        _w.Ui.Rect(x, y, w, h, fill ?? CharacterTheme.Panel);
        Bevel(x, y, w, h, Inset, CharacterTheme.Edge, CharacterTheme.EdgeDark);
    }

    // The artwork fills its whole node, placed on whole pixels; without artwork the vector icon
    // answers instead.
    void DrawIcon(Attribute which, float x, float y, float size, float alpha = 1f)
    {
        var art = AttributeArt.Of(which);
        if (art is not null)
        {
            _w.Ui.Picture(MathF.Floor(x), MathF.Floor(y), size, size, art, 0, 0, 1, 1, alpha);
            return;
        }
        var look = Look(which);
        // The glyph is sized in whole steps of 12 pixels: a 92-pixel node gets a 72-pixel glyph, a
        // 40-pixel node gets 24, and anything under 28 gets 12. The leftover space is split evenly
        // on each side.
        var glyph = MathF.Max(1, MathF.Floor(size / 14f)) * 12f;
        var inset = (size - glyph) * 0.5f;
        Icons.Draw(_w.Ui, look.Icon, x + inset, y + inset, glyph, Widgets.Fade(look.Tint, alpha));
    }

    // The check mark, drawn cell by cell so it stays square at every scale.
    void DrawCheck(float x, float y, float cell, Vector4 colour)
    {
        // This is a 5 by 5 cell pattern, so at a cell size of 5 the check mark covers 25 pixels
        // square.
        string[] rows = { "....#", "...##", "#.##.", ".##..", "..#.." };
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c] == '#') _w.Ui.Rect(x + c * cell, y + r * cell, cell, cell, colour);
    }

    void NumberThenWords(float x, float y, int scale, string number, string words, Vector4 numberColour, Vector4 wordsColour)
    {
        _w.Label(x, y, scale, number, numberColour);
        // The words start one measured space after the number, so the gap scales with the font.
        _w.Label(x + BitmapFont.Measure(number + " ", scale), y, scale, words, wordsColour);
    }

    // ---------------------------------------------------------------------------------- header

    void DrawHeader(Player player)
    {
        var x = _winX + FrameBorder + Pad;
        var y = _winY + FrameBorder + 8;
        var w = _winW - FrameBorder * 2 - Pad * 2;
        Raised(x, y, w, HeaderH);
        _w.Label(x + 26, y + 19.5f, 5, "CHARACTER", CharacterTheme.Text);
        // The experience bar is a single fact: how full the current level is.
        var barW = 290;
        var barH = 16;
        // The bar is right-aligned inside the header. The level number and the word LEVEL are then
        // placed leftwards from the bar's left edge.
        var barX = x + w - LessonLinePitch - barW;
        var barY = y + HeaderH - 24;
        // At max level, or with no XP target, the bar shows full instead of dividing by zero.
        float frac = player.IsMaxLevel || player.ExperienceForNextLevel <= 0
            ? 1f : Math.Clamp((float)player.Experience / player.ExperienceForNextLevel, 0f, 1f);
        _w.Ui.Rect(barX, barY, barW, barH, CharacterTheme.PanelDeep);
        _w.Ui.RectOutline(barX, barY, barW, barH, 2, CharacterTheme.Edge);
        if (frac > 0) _w.Ui.Rect(barX + 2, barY + 2, (barW - 4) * frac, barH - 4, CharacterTheme.Gold);
        _w.LabelRight(barX + barW, y + 12, 2, player.IsMaxLevel ? "MAX LEVEL" : $"{player.Experience:N0} / {player.ExperienceForNextLevel:N0} XP", CharacterTheme.Text);
        var level = player.Level.ToString();
        var levelRightX = barX - LessonLinePitch;
        var levelNumberX = levelRightX - BitmapFont.Measure(level, 5);
        _w.Label(levelNumberX, y + 19.5f, 5, level, CharacterTheme.Gold);
        _w.Label(levelNumberX - 18 - BitmapFont.Measure("LEVEL", 3), y + 26.5f, 3, "LEVEL", CharacterTheme.Text);
    }

    // ---------------------------------------------------------------------------------- attributes

    void DrawAttributes(Player player)
    {
        var x = _winX + FrameBorder + Pad;
        var w = _winW - FrameBorder * 2 - Pad * 2;
        var y = _winY + FrameBorder + 8 + HeaderH + 14;
        var unspent = player.Attributes.Unspent;
        _w.Label(x + Pad + 8, y + 6, 4, "ATTRIBUTE UPGRADES", CharacterTheme.Text);
        _w.Label(x + Pad + 8, y + 42, 2, "CHOOSE WHERE TO SPEND YOUR POINTS.", CharacterTheme.Muted);
        // Points are the one thing here with a number attached, and the count reads first.
        var count = unspent.ToString();
        var noun = unspent == 1 ? "POINT AVAILABLE" : "POINTS AVAILABLE";
        var nounW = BitmapFont.Measure(noun, 3);
        var countW = BitmapFont.Measure(count, 5);
        // The count and its noun are measured together and right-aligned, so a longer number
        // pushes leftwards without overrunning the frame.
        var right = x + w - LessonPad - nounW - 12 - countW;
        var top = y + 12;
        _w.Label(right, top - 7, 5, count, unspent > 0 ? CharacterTheme.Gold : CharacterTheme.Future);
        _w.Label(right + countW + 12, top + 4, 3, noun, unspent > 0 ? CharacterTheme.Gold : CharacterTheme.Future);
        // The hover box is set a little wider than the text. The lesson ring is drawn around this
        // same box.
        _points = (right - 8, top - 14, countW + 12 + nounW + 16, 52);
        _w.Tip(_points.X, _points.Y, _points.W, _points.H,
            new TipText("POINTS TO SPEND",
                // Quoted against the level that is actually ahead.
                player.IsMaxLevel
                    ? "NO MORE POINTS ARE COMING. NOTHING IS SPENT FOR YOU."
                    : $"LEVEL {player.Level + 1} PAYS {PlayerAttributes.PointsForReaching(player.Level + 1)} POINTS. NOTHING IS SPENT FOR YOU."));

        // One strip holding all three columns; the dividers split the attributes, not the window.
        var sy = y + 70;
        Recess(x, sy, w, StripH);
        _strip = (x, sy, w, StripH);
        // Three equal columns are cut from the strip after its 3-pixel rim on each side.
        var col = (w - 6) / Spendable.Length;          // the strip's 3 px rim each side
        for (var i = 0; i < Spendable.Length; i++)
        {
            var which = Spendable[i];
            var sx = x + 3 + i * col;
            var sy0 = sy + 3;
            var sh = StripH - 6;
            if (i > 0) _w.Ui.Rect(sx - 1, sy0 + 18, 2, sh - 36, CharacterTheme.Edge);
            var value = player.Attributes.Get(which);
            // This is true while the value is under 99. At 99 the +1 goes dead and the
            // next-benefit line changes.
            var capped = value < 99;
            // A +1 is live only when a point is available and the attribute is below 99.
            var spendable = unspent > 0 && capped;
            if (_w.Hovered(sx, sy0, col, sh)) _w.Ui.Rect(sx, sy0, col, sh, CharacterTheme.Hover);
            // ONE column of meaning: figure, name and number share a left edge, and the plus sits
            // to their right — so nothing floats or wanders.
            DrawIcon(which, sx + Pad, sy0 + (sh - 92) * 0.5f, 92);
            var tx = sx + 132;
            _w.Label(tx, sy0 + Pad, 3, PlayerAttributes.NameOf(which), CharacterTheme.Text);
            NumberThenWords(tx, sy0 + 58, 2, value.ToString(), value == 1 ? "POINT INVESTED" : "POINTS INVESTED",
                CharacterTheme.Gold, CharacterTheme.Muted);
            _w.Label(tx, sy0 + 84, 2, capped ? "NEXT: " + PlayerAttributes.NextBenefitOf(which) : "AS HIGH AS IT GOES", CharacterTheme.Muted);
            // The button: the same square on every attribute's column, vertically centred, so
            // nothing shifts.
            const float plusSize = 76;
            var bx = sx + col - 24 - plusSize;
            var by = sy0 + (sh - plusSize) * 0.5f;
            var ready = spendable && _w.Hovered(bx, by, plusSize, plusSize);
            DrawPlus(bx, by, plusSize, spendable, ready);
            _plusBoxes[i] = (bx, by, plusSize);
            if (spendable)
            {
                // The +1's centre is recorded only while it can be pressed. Otherwise it is
                // removed, so the lesson and the checks never point at a dead button.
                _plusAt[which] = new Vector2(bx + plusSize * 0.5f, by + plusSize * 0.5f);
                // A per-column copy, so each button spends on its own attribute.
                var captured = which;
                _w.Hot(bx, by, plusSize, plusSize, () => SpendRequested?.Invoke(captured));
            }
            else _plusAt.Remove(which);          // no point to spend, or it is AS HIGH AS IT GOES
            // Live or not, a +1 says on hover why it can or cannot be pressed.
            var why = spendable ? "SPEND A POINT ON " + PlayerAttributes.NameOf(which)
                : !capped ? PlayerAttributes.NameOf(which) + " IS AS HIGH AS IT GOES" : "NO POINTS TO SPEND";
            _w.Tip(bx, by, plusSize, plusSize,
                new TipText("+1 " + PlayerAttributes.NameOf(which), spendable
                    ? PlayerAttributes.NextBenefitOf(which) + " FOR ONE POINT." : "", "", spendable ? "" : why),
                dead: !spendable);
            // The rest of the column explains what the body is doing with these points.
            if (!ready)
                _w.Tip(sx, sy0, col - plusSize - NodeSize, sh,
                    new TipText(PlayerAttributes.NameOf(which), BodyNote(player, which)));
        }
    }

    // What the body is doing with its points at this level of each attribute, in the screen's own
    // words: HEALTH banks recovery as well as filling the bar, which is not what its name says.
    static string BodyNote(Player player, Attribute which) => which switch
    {
        Attribute.Health => $"HEALTH {player.Health:F0} / {player.MaxHealth:F0}. RECOVERS {Recovery(player):0.##}% A SECOND.",
        Attribute.Stamina => $"STAMINA {player.Stamina:F0} / {player.MaxStamina:F0}. {PlayerAttributes.EffectOf(which)}.",
        _ => string.Join(", ", FightLines(player)) + ".",
    };

    void DrawPlus(float x, float y, float size, bool live, bool hover)
    {
        if (live)
        {
            _w.Ui.Rect(x, y, size, size, hover ? CharacterTheme.GoldLight : CharacterTheme.Gold);
            Bevel(x, y, size, size, Inset, CharacterTheme.GoldLight, CharacterTheme.GoldDark);
        }
        else
        {
            _w.Ui.Rect(x, y, size, size, CharacterTheme.PanelDeep);
            _w.Ui.RectOutline(x, y, size, size, 2, CharacterTheme.Edge);
        }
        var mark = live ? CharacterTheme.GoldInk : CharacterTheme.Rail;
        var arm = size * 0.52f;
        // The bar thickness never drops below 6 pixels, so the plus stays legible on small
        // buttons.
        var thick = MathF.Max(6, MathF.Floor(size * 0.12f));
        var cx = size * 0.5f;
        _w.Ui.Rect(MathF.Floor(x + cx - arm * 0.5f), MathF.Floor(y + cx - thick * 0.5f), arm, thick, mark);
        _w.Ui.Rect(MathF.Floor(x + cx - thick * 0.5f), MathF.Floor(y + cx - arm * 0.5f), thick, arm, mark);
    }

    // ---------------------------------------------------------------------------------- lower area

    // The area under the attributes both panels share: top line under the strip, bottom line above
    // the window's bottom clear. Made once so both columns hang on the same lines.
    void LowerArea(out float x, out float y, out float w, out float h)
    {
        x = _winX + FrameBorder + Pad;
        w = _winW - FrameBorder * 2 - Pad * 2;
        // This depends on _strip, so DrawAttributes must run first in the same frame.
        y = _strip.Y + _strip.H + 18;
        h = _winY + _winH - FrameBorder - 18 - y;
    }

    // ---------------------------------------------------------------------------------- skill grid

    void DrawLifeSkills(Player player)
    {
        LowerArea(out var x, out var y, out var w, out var h);
        // Life skills get the wider half: the tiles are the screen's reason to exist.
        const float gutter = 14f;
        // The grid takes 54.5% of the width after the gutter, and the guide gets the rest.
        var lw = MathF.Floor((w - gutter) * 0.545f);
        _left = (x, y, lw, h);
        _right = (x + lw + gutter, y, w - lw - gutter, h);
        Raised(_left.X, _left.Y, _left.W, _left.H);
        _w.Label(_left.X + 30, _left.Y + LessonPad, 4, "LIFE SKILLS", CharacterTheme.Text);
        _w.Label(_left.X + 30 + BitmapFont.Measure("LIFE SKILLS", 4) + Pad, _left.Y + LessonLinePitch, 2, "LEVEL UP BY DOING", CharacterTheme.Green);
        var gridY = _left.Y + 72;
        var gap = 14f;
        var captionH = 62f;
        var cellW = MathF.Floor((_left.W - LessonLinePitch - gap * 2) / 3);
        // What the caption below reserves, so the smallest window still fits every tile.
        var cellH = Math.Clamp(MathF.Floor((_left.H - 72 - 14 - captionH - 16 - gap) / 2), MathF.Min(150, cellW), cellW);
        for (var i = 0; i < LifeSkills.All.Length; i++)
        {
            var which = LifeSkills.All[i];
            var cx = _left.X + 14 + (i % GridColumns) * (cellW + gap);
            var cy = gridY + (i / GridColumns) * (cellH + gap);
            var selected = which == _reading;
            var hover = _w.Hovered(cx, cy, cellW, cellH);
            var value = player.Attributes.Get(which);

            // These rectangles are recorded before drawing, so the checks see exactly where the
            // clicks land.
            _tiles[i] = (cx, cy, cellW, cellH);
            Recess(cx, cy, cellW, cellH, selected ? CharacterTheme.SelectedFill : CharacterTheme.PanelDeep);
            if (hover && !selected) _w.Ui.Rect(cx, cy, cellW, cellH, CharacterTheme.Hover);
            if (selected)
                _w.Ui.RectOutline(cx, cy, cellW, cellH, 3, CharacterTheme.Gold);
            // The keyboard cursor's own outline, just outside the tile.
            if (_focusShown && which == _focus)
                _w.Ui.RectOutline(cx - 3, cy - 3, cellW + 6, cellH + 6, 2, CharacterTheme.Focus);

            // The icon leaves 40 pixels of height for margins and never takes more than 46% of the
            // tile width.
            var iconSize = MathF.Min(cellH - NodeSize, cellW * 0.46f);
            DrawIcon(which, cx + 14, cy + (cellH - iconSize) * 0.5f, iconSize);

            var skillName = PlayerAttributes.NameOf(which);
            // The long words drop to a size that fits the tile's own width; left untouched, they
            // would read across the icon that shares their row.
            var nameScale = BitmapFont.Measure(skillName, 3) <= cellW - iconSize - NodeSize ? 3 : 2;
            _w.LabelRight(cx + cellW - 16, cy + 18, nameScale, skillName, CharacterTheme.Text);

            var level = value.ToString();
            // The number in its own panel, not floating at the tile's bottom: it reads as the skill's
            // level.
            var spW = 62f;
            var spH = 52f;
            var spX = cx + cellW - 16 - spW;
            var spY = cy + cellH - 16 - spH;
            _w.LabelRight(cx + cellW - 16, spY - LessonLinePitch, 2, "LEVEL", CharacterTheme.Muted);
            Recess(spX, spY, spW, spH, CharacterTheme.PanelDeep);
            _w.LabelCentred(spX + spW * 0.5f, spY + (spH - LessonLinePitch) * 0.5f, 4, level, selected ? CharacterTheme.Gold : CharacterTheme.Text);

            var captured = which;
            _w.Hot(cx, cy, cellW, cellH, () => Select(captured));
            _w.Tip(cx, cy, cellW, cellH, new TipText(skillName, LifeSkills.Hint(which)));
        }

        // The caption sits right under the two rows of tiles but never past the panel's bottom
        // margin, so a short window lifts it into view.
        var captionY = MathF.Min(_left.Y + _left.H - 16 - captionH, gridY + cellH * 2 + gap * 2);
        _caption = (_left.X + 14, captionY, _left.W - LessonLinePitch, captionH);
        Recess(_left.X + 14, captionY, _left.W - LessonLinePitch, captionH);
        _w.LabelCentred(_left.X + _left.W * 0.5f, captionY + (captionH - 14) * 0.5f, 2, "PRACTICE AN ACTIVITY TO GAIN SKILL XP.", CharacterTheme.Muted);
    }

    // ---------------------------------------------------------------------------------- guide

    void DrawGuide(Player player)
    {
        var skill = _reading ?? BestSkill(player);
        var panel = _right;
        Raised(panel.X, panel.Y, panel.W, panel.H);

        DrawIcon(skill, panel.X + LessonPad, panel.Y + 14, 76f);
        var skillName = PlayerAttributes.NameOf(skill);
        var current = player.Attributes.Get(skill);
        var headX = panel.X + 116;
        _w.Label(headX, panel.Y + LessonPad, 4, skillName, CharacterTheme.Gold);
        NumberThenWords(headX + BitmapFont.Measure(skillName, 4) + LessonLinePitch, panel.Y + 26, 3, "LEVEL", current.ToString(), CharacterTheme.Text, CharacterTheme.Text);
        _w.Label(headX, panel.Y + 62, 2, LifeSkills.Hint(skill), CharacterTheme.Muted);

        // The list sits under a hairline below the header.
        var textX = panel.X + 12;
        var listTop = panel.Y + GuideHeaderH;
        float listW = panel.W - 24 - 14, listH = panel.H - GuideHeaderH - 14;
        _w.Ui.Rect(panel.X + 8, listTop - 4, panel.W - 16, 2, CharacterTheme.Edge);

        // Rows are laid out again only when the skill being read changes.
        if (_rowsFor != skill)
        {
            // Rows are cached per skill, because wrapping text is too costly to redo every frame.
            // A fresh layout also clears _positioned, so the list reopens on the earned rung.
            _rows = BenefitsOf(skill).Select(rung => LayOut(rung, listW)).ToList();
            _rowsFor = skill;
            _positioned = false;
        }

        var xpNow = player.Attributes.XpOf(skill);
        // Where each row starts, summed once; the list's height is the last row's end.
        var rowAt = new float[_rows.Count];
        var listBottomY = (float)0;
        for (var i = 0; i < _rows.Count; i++)
        {
            rowAt[i] = listBottomY;
            // Each row's offset is the sum of the heights and gaps above it, so rows of different
            // heights stack without overlapping.
            listBottomY += _rows[i].Height + RowGap;
        }
        // The final gap is taken off, so the last row can sit flush with the bottom of the list.
        // When everything fits, this stays at zero and the list cannot scroll.
        var maxScroll = MathF.Max(0, listBottomY - RowGap - listH);
        if (!_positioned)
        {
            _positioned = true;
            var earned = -1;
            // Rungs are in level order, so this finds the last earned rung. It is -1 if none is
            // earned.
            for (var i = 0; i < _rows.Count; i++)
                if (current >= _rows[i].Rung.Level) earned = i;
            // The earned row is pulled to 8 pixels below the top. When only the first row is
            // earned, it opens at the top anyway. The clamp that follows keeps the position within
            // range.
            _scroll = earned > 0 ? rowAt[earned] - 8 : 0;     // opens on the level just earned
        }
        _scroll = Math.Clamp(_scroll, 0, maxScroll);
        var first = -1;
        for (var i = 0; i < _rows.Count; i++)
            if (current < _rows[i].Rung.Level) { first = i; break; }

        _w.Ui.ClipTo(textX, listTop, listW + 14, listH);
        // Row boxes are rebuilt every frame, so a scrolled-away row stops answering the checks.
        _rowBoxes.Clear();
        var markerX = textX + 26;                    // the marker's left edge
        var guideRailX = markerX + 16;               // the rail runs down the marker's middle
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var y = listTop + rowAt[i] - _scroll;
            // Rows entirely outside the visible band are skipped. The clip cuts the ones that are
            // only partly visible.
            if (y + row.Height < listTop || y > listTop + listH) continue;

            var earnedRow = current >= row.Rung.Level;
            // A flat tint, not a border: the row's own rail and marker already say "done".
            if (earnedRow) _w.Ui.Rect(textX, y, listW, row.Height, CharacterTheme.EarnedRow);
            var mark = y + 16;
            // The rail: the segment between this rung and the next, lit where ground has been covered.
            if (i + 1 < _rows.Count)
            {
                // The rail runs from the bottom of this marker to the top of the next one, with
                // both markers 16 pixels below their row tops.
                var segTop = mark + NodeSize;
                var segEnd = listTop + rowAt[i + 1] - _scroll + 16;
                var segH = segEnd - segTop;
                if (segH > 0)
                {
                    // Only an earned rung fills the segment below it, in proportion to the XP
                    // earned toward the next rung.
                    var fill = earnedRow
                        ? LinkFill(xpNow, row.Rung.ThresholdXp, _rows[i + 1].Rung.ThresholdXp) : 0f;
                    _w.Ui.Rect(guideRailX, segTop, RailW, segH, CharacterTheme.Rail);
                    // The filled height is rounded, so the gold edge lands on a whole pixel.
                    if (fill > 0) _w.Ui.Rect(guideRailX, segTop, RailW, MathF.Round(segH * fill), CharacterTheme.Gold);
                }
            }
            if (earnedRow)
            {
                _w.Ui.Rect(markerX, mark, NodeSize, NodeSize, CharacterTheme.Gold);                      // settled: mark on gold
                Bevel(markerX, mark, NodeSize, NodeSize, Inset, CharacterTheme.GoldLight, CharacterTheme.GoldDark);
                // The 25-pixel check mark sits roughly centred inside the 40-pixel gold marker.
                DrawCheck(markerX + 8, mark + 9, 5, CharacterTheme.GoldInk);
            }
            else
            {
                _w.Ui.Rect(markerX, mark, NodeSize, NodeSize, CharacterTheme.NodeFuture);
                _w.Ui.RectOutline(markerX, mark, NodeSize, NodeSize, 3, CharacterTheme.Rail);
            }

            var lx = textX + 96;
            var ly = y + 10;
            var text = earnedRow ? CharacterTheme.Gold : CharacterTheme.Text;
            _w.Label(lx, ly, 2, $"LEVEL {row.Rung.Level}", earnedRow ? CharacterTheme.Gold : CharacterTheme.Muted);
            if (i == first)
            {
                // The NEXT stamp, in its own panel on the milestone line.
                var pillX = lx + BitmapFont.Measure($"LEVEL {row.Rung.Level}", 2) + 18;
                var pillW = BitmapFont.Measure("NEXT", 2) + 18;
                _w.Ui.Rect(pillX, ly - 5, pillW, 24, CharacterTheme.PanelDeep);
                _w.Ui.RectOutline(pillX, ly - 5, pillW, 24, 2, CharacterTheme.Edge);
                _w.Label(pillX + 9, ly, 2, "NEXT", CharacterTheme.Muted);
            }
            // The 24, 27 and 19 pixel steps match the heights LayOut allows for each row, so the
            // text fills exactly the row it was measured for.
            ly += 24;
            foreach (var name in row.Name)
            {
                _w.Label(lx, ly, 3, name, text);
                ly += 27;
            }
            foreach (var desc in row.Detail)
            {
                _w.Label(lx, ly, 2, desc, earnedRow ? CharacterTheme.Muted : CharacterTheme.Future);
                ly += 19;
            }

            // Each row answers for itself in words, but only where the row survives the clip: a
            // stamp over the header would answer the header.
            var rowTop = MathF.Max(y, listTop);
            var rowBottom = MathF.Min(y + row.Height, listTop + listH);
            if (rowBottom > rowTop)
            {
                _rowBoxes[row.Rung.Level] = (textX, rowTop, listW, rowBottom - rowTop);
                // While a lesson is up, the row tips are held back so they cannot cover the lesson
                // box.
                if (Lesson is null && row.Rung.Explain.Length > 0)  // the lesson explains one thing at a time
                    _w.Tip(textX, rowTop, listW, rowBottom - rowTop, RungTip(row.Rung, xpNow, earnedRow),
                        dead: !earnedRow);
            }
        }
        _w.Ui.Unclip();
        // The scrollbar is the panel's right edge, drawn after the clip so it stays put. Its thumb
        // shows only while there is more list than room.
        var barX = panel.X + panel.W - Pad;
        _w.Ui.Rect(barX, listTop, 8, listH, CharacterTheme.PanelDeep);
        if (maxScroll > 0)
        {
            // The thumb is as tall as the visible share of the list, but never shorter than 28
            // pixels. A 400-pixel view of a 1000-pixel list gives a 160-pixel thumb.
            var thumb = MathF.Max(LessonLinePitch, listH * listH / (listBottomY - RowGap));
            // The thumb's top position follows the scroll fraction, so at maximum scroll it rests
            // on the bottom of the track.
            _w.Ui.Rect(barX, listTop + (listH - thumb) * (_scroll / maxScroll), 8, thumb, CharacterTheme.Edge);
        }
    }

    /// <summary>
    /// One rung laid out for the column it will sit in. Lines are wrapped once per reading rather
    /// than per frame, and the row's height is the wording's rather than a fixed slot.
    /// </summary>
    static GuideRow LayOut(Benefit rung, float listW)
    {
        // The text starts 96 pixels in, past the marker and rail, and keeps 30 pixels clear on the
        // right.
        var textW = listW - 96 - 30;     // past rail, marker and the right-hand room
        // The character count is based on the width of W, the widest glyph, so wrapped lines never
        // overrun. At least 10 characters are always allowed per line, and each part keeps at most
        // two lines.
        var name = Wrap(rung.Name, Math.Max(10, (int)(textW / BitmapFont.Measure("W", 3))), 2);
        var detail = rung.Detail.Length == 0
            ? Array.Empty<string>()
            : Wrap(rung.Detail, Math.Max(10, (int)(textW / BitmapFont.Measure("W", 2))), 2);
        // One name line plus one detail line gives 34 + 27 + 19 + 14 = 94 pixels. No row is ever
        // shorter than 72 pixels, so short rungs still have room for their marker.
        var height = 34 + name.Length * 27 + detail.Length * 19 + 14;
        return new GuideRow(rung, name, detail, MathF.Max(height, 72));
    }

    /// <summary>Breaks words onto lines no wider than <paramref name="columns"/>, at most <paramref name="lines"/> lines.</summary>
    internal static string[] Wrap(string text, int columns, int lines)
    {
        var output = new List<string>();
        var rest = text.Trim();
        // Any text past the line limit is dropped. "ORE DOUBLING - 15%" at 10 columns gives "ORE"
        // and "DOUBLING -", and the 15% is lost.
        while (rest.Length > 0 && output.Count < lines)
        {
            if (rest.Length <= columns) { output.Add(rest); break; }
            // This searches back from the column limit for the last space at or before it, so a
            // break can land exactly on the limit.
            var cut = rest.LastIndexOf(' ', columns);
            // A cut at zero would add an empty line and loop forever, so a word with no usable
            // space before the limit is split hard.
            if (cut <= 0) cut = columns;            // a word longer than a line: split it
            output.Add(rest[..cut].TrimEnd());
            rest = rest[cut..].TrimStart();
        }
        return output.ToArray();
    }

    void DrawLesson(int height)
    {
        // Without a lesson, both check boxes are reset to zero size, so nothing can hit a stale
        // button.
        if (Lesson is not { } lesson) { LessonPanelForChecks = default; LessonButtonForChecks = default; return; }
        var (title, lines) = lesson;
        // The points and every +1 pulse while the lesson is up, so the lesson points at them.
        var pulse = 0.55f + 0.45f * MathF.Sin((float)Breath.Elapsed.TotalSeconds * MathF.Tau * 0.9f);
        var ring = Widgets.Fade(Widgets.Accent, pulse);
        _w.Ui.RectOutline(_points.X - 5, _points.Y - 5, _points.W + 10, _points.H + 10, 2, ring);
        foreach (var (px, py, ps) in _plusBoxes)
            _w.Ui.RectOutline(px - 5, py - 5, ps + 10, ps + 10, 2, ring);
        // The height is the header plus one 28-pixel pitch per line, plus room for the button. Two
        // lines give 74 + 56 + 44 = 174 pixels.
        var boxH = HeaderH + lines.Count * LessonLinePitch + 12 + 32;
        var lx = MathF.Floor(_right.X + (_right.W - LessonW) * 0.5f);
        // The box is centred in the guide panel and sits 12 pixels above its bottom edge.
        var ly = MathF.Floor(_right.Y + _right.H - 12 - boxH);
        LessonPanelForChecks = (lx, ly, LessonW, boxH);
        // Panel and outline are flat, with a line on top and the title in the legend colour.
        _w.Ui.Rect(lx, ly, LessonW, boxH, new Vector4(Widgets.Panel.X, Widgets.Panel.Y, Widgets.Panel.Z, 1));
        _w.Ui.Rect(lx, ly, LessonW, boxH, Widgets.Fade(Widgets.Panel, 0.96f));
        _w.Ui.RectOutline(lx, ly, LessonW, boxH, 1, Widgets.Legend);
        _w.Ui.Rect(lx, ly, LessonW, 3, Widgets.Legend);
        _w.Label(lx + LessonPad, ly + LessonPad, 3, title, Widgets.Legend);
        var ty = ly + LessonPad + 34;
        for (var i = 0; i < lines.Count; i++)
            _w.Label(lx + LessonPad, ty + i * LessonLinePitch, 2, lines[i], i == 1 ? Widgets.Accent : Widgets.White);
        var buttonW = 140;
        var bx = lx + LessonW - LessonPad - buttonW;
        var by = ly + boxH - LessonPad - 32;
        LessonButtonForChecks = (bx, by, buttonW, 32);
        // The one verb in the lesson.
        _w.Button(bx, by, buttonW, 32, "GOT IT", () => { Lesson = null; LessonDone?.Invoke(); }, Widgets.Good);
    }

    // ---------------------------------------------------------------------------------- fight panel

    /// <summary>
    /// The fight rows, in the order a fight is told: what the weapon does, then what the
    /// attributes add, then how the armour takes it and what the gear weighs.
    /// </summary>
    internal readonly record struct FightRow(string Label, string Value, Icon? Mark, Vector4 Tint);

    internal static List<FightRow> FightRows(Player player)
    {
        var gear = player.Equipment.Totals;
        return new List<FightRow>(6)
        {
            new("WEAPON DAMAGE", $"{gear[StatKind.Damage]:F1}", Icon.Damage, Widgets.DangerText),
            new("ATTACK SPEED", ItemFacts.Format(StatKind.AttackSpeed, gear[StatKind.AttackSpeed]), Icon.Weapon, Widgets.White),
            new("FROM ATTRIBUTES", $"+{player.AttributeDamagePerSecond:0.#} A SECOND", null, Widgets.White),
            new("ARMOUR", $"{gear[StatKind.Armour]:F0}", Icon.Armour, Widgets.White),
            new("HITS TAKEN AT", $"{Mitigation(gear[StatKind.Armour]):F0}% OF FULL", null, Widgets.White),
            new("WEIGHT", $"{gear[StatKind.Weight]:F1} KG", null, Widgets.White),
        };
    }

    /// <summary>The fight rows as the plain lines a check reads, label then value.</summary>
    internal static List<string> FightLines(Player player) => FightRows(player).Select(row => $"{row.Label} {row.Value}").ToList();

    /// <summary>Percent of health recovered a second, in the screen's own terms.</summary>
    static float Recovery(Player player) => CombatTuning.Current.RegenPercentPerSecond + player.Attributes.Health * CombatTuning.Current.RegenPercentPerPoint;

    /// <summary>
    /// The share of a blow armour lets through. Armour's whole rule seen at once: while it is below
    /// the constant every point is worth more than the last, past it each buys less.
    /// </summary>
    static float Mitigation(float armour)
    {
        // The constant is raised to at least 1, so the share never divides by zero when armour is
        // 0. With a constant of 100 and armour of 100, half of each hit comes through.
        var constant = MathF.Max(1, CombatTuning.Current.ArmourConstant);
        return constant / (constant + armour) * 100;
    }

    static (string First, string Remainder) WrapTwo(string text, int limit)
    {
        // Text within the limit comes back whole, with an empty remainder.
        if (text.Length <= limit) return (text, "");
        var cut = text.LastIndexOf(' ', Math.Min(limit, text.Length - 1));
        if (cut <= 0) cut = limit;
        var rest = text[Math.Min(cut + 1, text.Length)..];
        // The break skips the space it falls on. Whatever follows is cut to the limit, so both
        // parts fit on one line each.
        return (text[..cut], rest.Length <= limit ? rest : rest[..limit]);
    }

    /// <summary>One rung of a skill: its level, what opens there, what the skill does by then, the XP it takes and its explanation.</summary>
    internal readonly record struct Benefit(int Level, string Name, string Detail, long ThresholdXp, string Explain);

    /// <summary>One rung laid out for its column: its wording wrapped and its height settled.</summary>
    readonly record struct GuideRow(Benefit Rung, string[] Name, string[] Detail, float Height);
}
