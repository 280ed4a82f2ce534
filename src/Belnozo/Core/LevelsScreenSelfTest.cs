/*
 * Draws the character tab's Levels screen into a private renderer through a small `Rig` and reads
 * back the words and quads it queued, so each check can measure layout, colour and wording without
 * a window. `Run` calls the checks in a fixed order, and each returns a bool: `Say` prints why a
 * check failed and returns false, and `Check` turns a throw into one failure and prints a pass or
 * FAIL line. Most checks use a `Veteran` at level 4 with Smithing 7, a fresh `Player`, or one of
 * those changed in a single field. Some checks change process-wide state (the tooltip delay, the
 * art override and cache, the smithing tuning) and put it back in `finally` blocks, so later
 * checks see it as before.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Checks of the character tab's Levels screen: its layout at common window sizes, the
/// attribute strip and its + buttons, the six life-skill tiles, the chosen skill's guide and
/// its rail, that reading the screen changes nothing, the keys, the header and the art, the
/// first level's lesson and the tooltips on the guide's rungs.
/// </summary>
public static class LevelsScreenSelfTest
{
    /// <summary>
    /// Adds up the 0-or-1 results of every check and returns the total, which is zero only when
    /// every check held; a failing check does not stop the ones after it.
    /// </summary>
    public static int Run()
    {
        // Running count of failed checks; each `Check` adds exactly 0 or 1.
        int failures = 0;

        // The long string is only the line printed beside pass or FAIL; whether the check held is
        // decided solely by the delegate passed after it.
        failures += Check("C1 THE LAYOUT, on 1920 x 1080, an ultrawide window's 2580 x 1080, a 4:3 window's 1920 x 1440, a tall 1920 x 1920 and a wall's 3440 x 1440: the window is exactly its width, centred, inside the canvas and under the tab bar; six equal tiles never taller than wide in a 3 x 2 grid in the order Forging to Smithing, none overlapping, all in their panel with the caption under them; the guide beside them; the strip across the top", C1TheLayout);
        failures += Check("C2 THE ATTRIBUTE STRIP: ATTRIBUTE UPGRADES with its points, Health, Stamina and Damage and nothing else, each with the points in it and what the next buys; three square + buttons with no word on them; live with a point and room (and never on a life skill), dead without, a press asking to spend by the attribute's number and only then", C2TheStrip);
        failures += Check("C3 THE LIFE-SKILL TILES: LIFE SKILLS and the six names in the grid's order, each with LEVEL and its level and nothing else (no bar, no button, no experience figure, no SELECTED); the chosen tile is outlined thin in gold on a warm fill with an ivory name and a gold numeral, the others dark with an ivory numeral; a click on a tile chooses it", C3TheTiles);
        failures += Check("C4 THE GUIDE: the chosen skill's rungs are the game's own ladder (every level its rules open something at, no more, no fewer), earliest first; an earned rung is a gold square with a check, the one next is tagged NEXT and stays dark, the rest dark; the first frame opens on the skill furthest along", C4TheGuide);
        failures += Check("C4 ... THE RAIL IS THE PROGRESS BAR: between two nodes a rail of constant width at the nodes' own x whose gold height is clamp((xp - previous rung) / (next rung - previous rung)) of the link, drawn from its top - the figures of the formula, the same at a threshold exactly (the rung earned, the link below it empty), a gain across rungs (every link passed full), and none past the next rung", C4TheRail);
        failures += Check("C5 OPENING EARNS NOTHING: drawing the tab, choosing every tile by hand, click and key, scrolling the guide, pressing a dead +, a lesson and its GOT IT change no skill's level or experience, no point, no attribute and no save field - the screen asks to spend and nothing else", C5ReadingChangesNothing);
        failures += Check("C6 THE KEYS: the arrows walk the six tiles in the grid's order (right and left along a row and on, up and down between rows), Home and End the first and last, each moving the choice and showing the focus ring from then on; any other key is not the screen's", C6TheKeys);
        failures += Check("C7 THE HEADER AND THE ART: CHARACTER, the level and the one XP bar (its fill the fraction to the next level, MAX LEVEL at the top); the nine pictures are drawn transparent and sized by the box they are asked for (one each in the strip, the tiles and the guide's head); without the art the vector icons are drawn and nothing throws", C7TheHeaderAndArt);
        failures += Check("C8 THE LESSON, the first level's: its points and every + ringed, its panel inside the guide's side of the window with every line in it and GOT IT inside the panel, GOT IT putting it away and saying so once", C8TheLesson);
        failures += Check("C9 THE TOOLTIPS (the Gamemaker: \"we need tooltips for things like RICH SMELT\"): every rung of every skill's guide has an explanation in plain words, in the font's letters and short enough for a tooltip, worded from the rules' own dials (RICH SMELT's chance and its next step move with the file); Harvesting's, which nothing in the game reads yet, say so", C9TheWords);
        failures += Check("C9 ... pointing at a row asks for its tooltip - the rung's name, LEVEL n, the words and, for a rung not yet earned, the experience still to make (the title dimmed) - and nothing is asked past the list's edge or while the lesson is up", C9ThePointing);

        // A single closing line, worded by whether the count is zero.
        Console.WriteLine(failures == 0
                              ? "All character tab checks passed."
                              : $"{failures} character tab check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Runs one check and prints its verdict, giving 1 for a false result or a throw and 0
    /// otherwise, so `Run` can simply add the results.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool held;
        try
        {
            // The whole check runs inside the try, so an exception deep in layout or drawing
            // becomes one reported failure instead of ending the run.
            held = check();
        }
        catch (Exception e)
        {
            // Prints the exception's type, message and stack trace under the check's description,
            // because a throw has no `Say` line to explain it.
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            return 1;
        }

        // A check that returned false has already printed its reason through `Say`; this line adds
        // the verdict.
        Console.WriteLine((held ? "  pass  " : "  FAIL  ") + what);
        return held ? 0 : 1;
    }

    /// <summary>A check has to say WHICH failure it held over, not throw.</summary>
    private static bool Say(string why)
    {
        // Always returns false, so a check can write `return Say(...)`, or `cond || Say(...)`, and
        // report and fail in one expression.
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>A tab with a life of activities behind it: Level 4, Smithing 7.</summary>
    private static Player Veteran()
    {
        // A character at level 4 with Health 2 and four unspent points; the strip, header and rail
        // checks read exactly these figures.
        var player = new Player();
        player.RestoreVitals(4, 231, float.MaxValue, float.MaxValue, 120,
            new PlayerAttributes { Health = 2, Unspent = 4, LegacySkillPoints = 0 });
        // Smithing is set to level 7 and then given two fifths of the experience gap to level 8,
        // in integer arithmetic: a gap of 1000 would add 400. That leaves the skill part way
        // along, which the rail and tooltip checks need.
        player.Attributes.SetSkillLevel(Attribute.Smithing, 7);
        player.Attributes.AddXp(Attribute.Smithing,
            (LifeSkills.XpForLevel(8) - LifeSkills.XpForLevel(7)) * 2 / 5);
        return player;
    }

    /// <summary>
    /// Rectangle containment with a small `slack` on every edge, so float rounding on a shared edge
    /// still counts as inside; word checks pass a slack of 1 pixel.
    /// </summary>
    private static bool Inside((float X, float Y, float W, float H) inner, (float X, float Y, float W, float H) outer,
                               float slack = 0.01f) =>
        inner.X >= outer.X - slack && inner.Y >= outer.Y - slack &&
        inner.X + inner.W <= outer.X + outer.W + slack && inner.Y + inner.H <= outer.Y + outer.H + slack;

    /// <summary>
    /// Strict overlap with a 0.01 margin, so two rectangles that only touch along an edge do not
    /// count as overlapping.
    /// </summary>
    private static bool Overlap((float X, float Y, float W, float H) a, (float X, float Y, float W, float H) b) =>
        a.X < b.X + b.W - 0.01f && b.X < a.X + a.W - 0.01f && a.Y < b.Y + b.H - 0.01f && b.Y < a.Y + a.H - 0.01f;

    /// <summary>
    /// Turns a read-back word into the same (X, Y, W, H) shape as the screen's rectangles, so
    /// `Inside` and `Overlap` can take it.
    /// </summary>
    private static (float X, float Y, float W, float H) Box(PhysicsSelfTest.Written word) =>
        (word.X, word.Y, word.Right - word.X, word.Bottom - word.Y);

    private static bool C1TheLayout()
    {
        // The canvases no one may cover: 1280 x 720, both common 16:9 displays, a full HD window
        // on an ultrawide panel, the 4:3 window of the old fixed size, a tall window, and a
        // wall. 1280 and 1366 are narrower than the window itself; 1851 and 1852 straddle the
        // window's full width by one pixel at a time.
        foreach (var (width, height) in new[]
                                        {
                                            (1280, 720), (1366, 768), (1600, 900), (1851, 1080), (1852, 1080),
                                            (1920, 1080), (1920, 1440), (2580, 1080), (3440, 1440),
                                        })
        {
            // The width rule is min(1820, width - 32): a 1280 canvas gets 1248, 1851 gets 1819 and
            // 1852 gets exactly 1820, which every larger canvas keeps.
            var window = LevelsScreen.WindowFor(width, height);
            // A journal and the inventory are laid out on the same canvas so their window
            // rectangles can be compared with the Levels screen's.
            var journal = new JournalScreen(new Widgets(new UiRenderer()));
            journal.Layout(width, height);
            InventoryScreen.Layout(width, height);

            // The window is as wide as the rule says, never wider than the canvas, and the
            // journal and the bag lay out the very same window.
            if (window.W != MathF.Min(1820f, width - 32f) ||
                window.X < 0 || window.X + window.W > width)
            {
                return Say($"{width}x{height}: the window is {window}, the rule says " +
                           $"{MathF.Min(1820f, width - 32f)} wide inside the canvas");
            }

            // The journal's rectangle has to match exactly, so moving between tabs does not shift
            // the window.
            if (window != journal.WindowRect)
            {
                return Say($"{width}x{height}: the window is {window}, the journal's is {journal.WindowRect}");
            }

            // `InventoryScreen` is laid out statically, and its `PanelRect` is whatever the last
            // `Layout` call above set for this canvas.
            if (window != InventoryScreen.PanelRect)
            {
                return Say($"{width}x{height}: the window is {window}, the bag's is {InventoryScreen.PanelRect}");
            }
        }

        // Laid out, the tab's pieces partition the window: six tiles in a 3 x 2 grid in their
        // panel, the caption under them, the guide beside them, the strip across the top - for
        // a fresh character and a veteran, and every word the window owns inside it.
        foreach (var (width, height) in new[] { (1920, 1080), (2580, 1080), (1920, 1440), (1920, 1920), (3440, 1440) })
        {
            foreach (var who in new[] { "veteran", "fresh" })
            {
                // A fresh rig for each size and each character, so no choice, scroll or focus
                // carries over from the case before.
                var rig = new Rig(who == "veteran" ? Veteran() : new Player(), width, height).Laid();
                string where = $"{width} x {height} ({who})";

                var window = rig.Screen.WindowForChecks;
                var expected = LevelsScreen.WindowFor(width, height);

                // Every canvas in this loop is at least 1920 wide, so the rule gives the full 1820
                // each time.
                if (window != expected || window.W != 1820f)
                {
                    return Say($"{where}: the window is {window}, the rule says {expected}");
                }

                // Centring uses floor((width - 1820) / 2): 1920 gives 50, 2580 gives 380 and 3440
                // gives 810. The top must stay at 40 or more and the bottom inside the canvas.
                if (window.X != MathF.Floor((width - 1820f) * 0.5f) || window.X < 0 ||
                    window.X + window.W > width || window.Y < 40 || window.Y + window.H > height)
                {
                    return Say($"{where}: the window {window} is not centred inside the canvas under the tab bar");
                }

                var strip = rig.Screen.StripForChecks;

                // The strip may be inset from the window by up to 120 in total width, but no more.
                if (!Inside(strip, window) || strip.W < window.W - 120)
                {
                    return Say($"{where}: the strip {strip} is not across the window {window}");
                }

                var marks = rig.Screen.PlusBoxesForChecks;

                // Three + boxes, one for each attribute in the strip, whether or not they are
                // live.
                if (marks.Count != 3)
                {
                    return Say($"{where}: {marks.Count} + buttons, not three");
                }

                for (int i = 0; i < 3; i++)
                {
                    // Each box is stored as a corner and a side, so it is checked as a square with
                    // that side.
                    var box = (marks[i].X, marks[i].Y, marks[i].S, marks[i].S);

                    // Each is a square inside the strip, in attribute order, none overlapping.
                    if (!Inside(box, strip) || i > 0 && marks[i].X <= marks[i - 1].X + marks[i - 1].S ||
                        marks[i].S < 56f || marks[i].S > 96f)
                    {
                        return Say($"{where}: the + of cell {i} is {box}");
                    }
                }

                var tiles = rig.Screen.TilesForChecks;
                var panel = rig.Screen.LifeSkillsPanelForChecks;
                var guide = rig.Screen.GuidePanelForChecks;
                var caption = rig.Screen.CaptionForChecks;

                // All six tiles must be the same size, no taller than wide, and at least 120 high.
                if (tiles.Count != 6 || tiles.Any(t => t.W != tiles[0].W || t.H != tiles[0].H) ||
                    tiles[0].H > tiles[0].W || tiles[0].H < 120)
                {
                    return Say($"{where}: the tiles are {string.Join(" ", tiles)}");
                }

                for (int i = 0; i < 6; i++)
                {
                    var tile = tiles[i];
                    // Index to grid place: tile 4 is column 1, row 1, so it must share its X with
                    // tile 1 and its Y with tile 3.
                    int column = i % 3;
                    int row = i / 3;

                    // Three to a row, two rows: a column shares its x, a row its y.
                    if (tile.X != tiles[column].X || tile.Y != tiles[row * 3].Y ||
                        column > 0 && tile.X <= tiles[i - 1].X || row > 0 && tile.Y <= tiles[0].Y)
                    {
                        return Say($"{where}: tile {i} is not in its place of the grid: {tile}");
                    }

                    // Tiles must stay in their panel and clear of the caption under them.
                    if (!Inside(tile, panel) || Overlap(tile, caption))
                    {
                        return Say($"{where}: tile {i} {tile} is outside its panel {panel} or on its caption");
                    }

                    // Starting j after i tests each pair of tiles once.
                    for (int j = i + 1; j < 6; j++)
                    {
                        if (Overlap(tile, tiles[j]))
                        {
                            return Say($"{where}: tiles {i} and {j} overlap");
                        }
                    }
                }

                // Tile 3 begins the bottom row, so the caption must start at or below that row's
                // bottom edge.
                if (!Inside(caption, panel) || caption.Y < tiles[3].Y + tiles[3].H)
                {
                    return Say($"{where}: the caption {caption} is not under the tiles in their panel");
                }

                // The guide must start to the right of the tiles' panel and both panels must begin
                // below the strip, so the three parts share the window without overlapping.
                if (!Inside(panel, window) || !Inside(guide, window) || Overlap(panel, guide) ||
                    guide.X < panel.X + panel.W || panel.Y < strip.Y + strip.H || guide.Y < strip.Y + strip.H)
                {
                    return Say($"{where}: the panels {panel} and {guide} are not side by side under the strip in the window");
                }

                foreach (var word in rig.Words)
                {
                    // The guide's list below its head is left out; every other word is inside
                    // the window.
                    if (word.X >= guide.X && word.Y >= guide.Y + 100f)
                    {
                        // Words in the guide's list more than 100 below the guide's top are not
                        // held to the window test; every other word must lie inside it.
                        continue;
                    }

                    // One pixel of slack covers glyph edges that land a fraction outside.
                    if (!Inside(Box(word), window, 1f))
                    {
                        return Say($"{where}: '{word.Text}' at {Box(word)} is outside the window {window}");
                    }
                }
            }
        }

        // Reached only when every canvas and both characters passed.
        return true;
    }

    private static bool C2TheStrip()
    {
        // The veteran has four unspent points and Health 2, which decide what the strip shows and
        // which + buttons are live.
        var player = Veteran();
        var rig = new Rig(player, 1920, 1080).Laid();
        var words = rig.Words;

        // The points figure is told apart from other "4"s by its scale 5 and its gold colour.
        if (!words.Any(w => w.Text == "ATTRIBUTE UPGRADES") ||
            !words.Any(w => w.Text == "CHOOSE WHERE TO SPEND YOUR POINTS.") ||
            !words.Any(w => w.Text == "POINTS AVAILABLE") ||
            !words.Any(w => w.Text == "4" && w.Scale == 5 && w.Colour == CharacterTheme.Gold))
        {
            return Say("the strip's heading, its words or its four points (gold) are not there");
        }

        // The strip's own words: the three attributes, and no life skill.
        var strip = rig.Screen.StripForChecks;
        // The strip's words are taken as every word whose box lies inside the strip's rectangle.
        var inCell = words
                    .Where(w => Inside(Box(w), strip, 1f)).ToList();

        foreach (var name in new[] { "HEALTH", "STAMINA", "DAMAGE" })
        {
            if (!inCell.Any(w => w.Text == name))
            {
                return Say($"{name} is not in the strip");
            }
        }

        // No life skill's name may show in the strip; life skills are shown only as tiles.
        foreach (var skill in LifeSkills.All)
        {
            if (inCell.Any(w => w.Text == PlayerAttributes.NameOf(skill)))
            {
                return Say($"{skill} is in the strip of attribute upgrades");
            }
        }

        // Health's two invested points pass either as the full phrase or as a gold "2" inside the
        // strip.
        if (!inCell.Any(w => w.Text == "2 POINTS INVESTED" || w.Text == "2" && w.Colour == CharacterTheme.Gold))
        {
            return Say("Health's two points invested are not in the strip");
        }

        // The "NEXT: " lines are built from `NextBenefitOf`, so the check follows whatever benefit
        // text the attribute rules give.
        if (!inCell.Any(w => w.Text == "NEXT: " + PlayerAttributes.NextBenefitOf(Attribute.Health)) ||
            !inCell.Any(w => w.Text == "NEXT: " + PlayerAttributes.NextBenefitOf(Attribute.Damage)))
        {
            return Say("what the next point buys is not under Health and Damage");
        }

        // Live: a + square with no word on it - four points, Health not at its cap. On a life
        // skill: nothing pressable. With no point: none at all.
        var quads = rig.Quads.Where(q => q.U != UiRenderer.CellU('\t')).ToList();

        // Quads sampled from the '\t' cell are set aside; any other quad lying wholly inside a +
        // box counts as a word on the button.
        foreach (var (x, y, size) in rig.Screen.PlusBoxesForChecks)
        {
            if (quads.Any(q => q.X >= x && q.Y >= y && q.X + q.W <= x + size && q.Y + q.H <= y + size))
            {
                return Say("a + button has a word on it");
            }
        }

        // The strip's left-to-right order, which matches the order of `PlusBoxesForChecks`.
        var order = new[] { Attribute.Health, Attribute.Stamina, Attribute.Damage };

        for (int i = 0; i < 3; i++)
        {
            // A null centre means that attribute has no live + this frame.
            var at = rig.Screen.PlusCentreForChecks(order[i]);

            if (at is null)
            {
                return Say($"{order[i]} has no live + with four points to spend");
            }

            // The same index in the box list as in `order`, so the centre is compared with its own
            // box to within 0.6 on each axis.
            var box = rig.Screen.PlusBoxesForChecks[i];

            // Each live + is centred on its box, so pressing it is pressing the box.
            if (MathF.Abs(at.Value.X - (box.X + box.S * 0.5f)) > 0.6f ||
                MathF.Abs(at.Value.Y - (box.Y + box.S * 0.5f)) > 0.6f)
            {
                return Say($"{order[i]}'s + centre {at.Value} is not its box's middle");
            }
        }

        // Life skills are levelled by doing, so none may offer a + even with points to spend.
        foreach (var skill in LifeSkills.All)
        {
            if (rig.Screen.PlusCentreForChecks(skill) is not null)
            {
                return Say($"{skill} has a + to press");
            }
        }

        // The press itself: a point asks to spend by the attribute's number.
        var asked = new List<Attribute>();
        // `SpendRequested` is raised with the attribute pressed; collecting it shows what each
        // press asked for.
        rig.Screen.SpendRequested += asked.Add;

        // The presses go in an order different from the strip's, so a match shows the request
        // follows the button pressed and not its place in the row.
        foreach (var attribute in new[] { Attribute.Stamina, Attribute.Damage, Attribute.Health })
        {
            // Each press comes after a fresh frame, so the click is tested against buttons drawn
            // in that frame.
            rig.Frame();

            // `Click` returns whether it hit anything; the `!` is sound because each of these
            // attributes was found live above.
            if (!rig.W.Click(rig.Screen.PlusCentreForChecks(attribute)!.Value))
            {
                return Say($"a press on {attribute}'s + hit nothing");
            }
        }

        // The screen only asks; no point has been spent yet, so all three presses still have
        // points behind them.
        if (!asked.SequenceEqual([Attribute.Stamina, Attribute.Damage, Attribute.Health]))
        {
            return Say("the presses asked for " + string.Join(", ", asked));
        }

        // A press on the strip's own empty middle edge asks for nothing and does nothing.
        asked.Clear();
        // The click lands 6 below the strip's top edge at its middle, clear of every + box.
        rig.Frame();
        rig.W.Click(new Vector2(strip.X + strip.W * 0.5f, strip.Y + 6f));

        // A press on empty strip space must raise nothing.
        if (asked.Count != 0)
        {
            return Say("a press on the strip's empty edge asked to spend");
        }

        // Dead: no points to spend - nothing drawn, nothing pressable.
        var broke = new Rig(new Player(), 1920, 1080).Laid();

        // A fresh player has no points, so no attribute may have a live +.
        if (order.Any(a => broke.Screen.PlusCentreForChecks(a) is not null))
        {
            return Say("a + is live with nothing to spend");
        }

        var unasked = new List<Attribute>();
        broke.Screen.SpendRequested += unasked.Add;
        // The first box is still laid out when no + is live, so its centre can be clicked to prove
        // a dead button asks for nothing.
        var none = broke.Screen.PlusBoxesForChecks[0];
        broke.W.Click(new Vector2(none.X + none.S * 0.5f, none.Y + none.S * 0.5f));

        if (unasked.Count != 0)
        {
            return Say("a dead + asked to spend");
        }

        // At its cap Health has nothing to buy: no button, and the word says so, while
        // Stamina still has its +.
        var capped = Veteran();
        // Health is put at 99 directly; the screen should then treat it as capped while Stamina
        // keeps its +.
        capped.Attributes.Health = 99;
        var rigCapped = new Rig(capped, 1920, 1080).Laid();

        // The cap wording is accepted whole or by its "AS HIGH" start, so a shorter line still
        // passes.
        if (rigCapped.Screen.PlusCentreForChecks(Attribute.Health) is not null ||
            rigCapped.Screen.PlusCentreForChecks(Attribute.Stamina) is null ||
            !rigCapped.Words.Any(w => w.Text == "AS HIGH AS IT GOES" || w.Text.StartsWith("AS HIGH", StringComparison.Ordinal)))
        {
            return Say("Health at 99 has a live + or does not say it is as high as it goes");
        }

        // Nothing to spend is grey, like the levels screen's, not ivory.
        var noPoints = new Rig(new Player(), 1920, 1080).Laid();

        // With no points both the numeral "0" and its label are drawn in the `Future` grey.
        if (!noPoints.Words.Any(w => w.Text == "0" && w.Scale == 5 && w.Colour == CharacterTheme.Future) ||
            !noPoints.Words.Any(w => w.Text == "POINTS AVAILABLE" && w.Colour == CharacterTheme.Future))
        {
            return Say("no points to spend are not grey");
        }

        return true;
    }

    private static bool C3TheTiles()
    {
        var player = Veteran();
        // The rig is built without drawing so the choice can be set to Smithing before the first
        // frame.
        var rig = new Rig(player, 1920, 1080);

        rig.Screen.Select(Attribute.Smithing);
        rig.Laid();

        var words = rig.Words;
        var tiles = rig.Screen.TilesForChecks;

        // The panel's own heading and caption, word for word.
        if (!words.Any(w => w.Text == "LIFE SKILLS") ||
            !words.Any(w => w.Text == "LEVEL UP BY DOING" && w.Colour == CharacterTheme.Green) ||
            !words.Any(w => w.Text == "PRACTICE AN ACTIVITY TO GAIN SKILL XP."))
        {
            return Say("the panel's heading or its caption is not there");
        }

        // `Contains` on a string array matches whole words only, so a heading such as "LEVEL UP BY
        // DOING" does not trip the banned words below.
        string[] text = words.Select(w => w.Text).ToArray();

        // No selected or active-skill label wording anywhere.
        foreach (var gone in new[] { "SELECTED", "SELECT", "ACTIVE", "CURRENT" })
        {
            if (text.Contains(gone))
            {
                return Say($"the screen says {gone}");
            }
        }

        var quads = rig.Quads;

        for (int i = 0; i < 6; i++)
        {
            // Tiles and `LifeSkills.All` share one order, so index i names tile i's skill.
            var skill = LifeSkills.All[i];
            var tile = tiles[i];
            bool chosen = skill == Attribute.Smithing;

            // The name, LEVEL and the level in a scale-4 numeral, and nothing else.
            var inTile = words.Where(w => Inside(Box(w), tile, 1f)).ToList();
            // The words in a tile are those whose boxes fit inside it to within a pixel; the name,
            // "LEVEL" and the scale-4 numeral are picked out of them.
            var name = inTile.FirstOrDefault(w => w.Text == PlayerAttributes.NameOf(skill));
            var label = inTile.FirstOrDefault(w => w.Text == "LEVEL");
            // The numeral is the player's current level in that skill, as a string.
            var numeral = inTile.FirstOrDefault(w => w.Text == rig.Player.Attributes.Get(skill).ToString() && w.Scale == 4);

            // `FirstOrDefault` on a struct yields a default with null `Text` when nothing matched,
            // and the count of three rules out any extra word in the tile.
            if (name.Text is null || label.Text is null || numeral.Text is null || inTile.Count != 3)
            {
                return Say($"{skill}'s tile says {string.Join(" | ", inTile.Select(w => w.Text))}, not its name, LEVEL and its level");
            }

            // A percent sign, "XP" or a slash in a tile would be an experience figure, which tiles
            // must not show.
            if (inTile.Any(w => w.Text.Contains('%') || w.Text.Contains("XP", StringComparison.Ordinal) || w.Text.Contains('/')))
            {
                return Say($"{skill}'s tile shows an experience figure");
            }

            // Every tile's name is ivory, chosen or not; only the numeral's colour marks the
            // choice.
            if (name.Colour != CharacterTheme.Text)
            {
                return Say($"{skill}'s name is not ivory");
            }

            if (numeral.Colour != (chosen ? CharacterTheme.Gold : CharacterTheme.Text))
            {
                return Say($"{skill}'s numeral is {numeral.Colour}, chosen {chosen}");
            }

            // The chosen tile carries the four thin gold edges, the others none.
            int edges = quads.Count(q => q.Colour == CharacterTheme.Gold &&
                                         ((q.W == tile.W && q.H == 3f &&
                                           (q.Y == tile.Y || q.Y == tile.Y + tile.H - 3f) && q.X == tile.X) ||
                                          (q.H == tile.H - 6f && q.W == 3f && (q.X == tile.X || q.X == tile.X + tile.W - 3f) &&
                                           q.Y == tile.Y + 3f)));

            // Edges are 3-wide bars: two full-width bars at the tile's top and bottom and two side
            // bars 6 shorter starting 3 down. On a 300 x 200 tile that is two 300 x 3 and two 3 x
            // 194 quads, so four on the chosen tile.
            if (edges != (chosen ? 4 : 0))
            {
                return Say($"{skill}'s tile has {edges} gold edges (chosen {chosen})");
            }

            // The fill: warm on the chosen tile, dark on the others.
            bool warm = quads.Any(q => q.X == tile.X && q.Y == tile.Y && q.W == tile.W && q.H == tile.H &&
                                       q.Colour == CharacterTheme.SelectedFill);
            // The fill is a quad exactly the tile's size, in `SelectedFill` when chosen and
            // `PanelDeep` otherwise.
            bool cool = quads.Any(q => q.X == tile.X && q.Y == tile.Y && q.W == tile.W && q.H == tile.H &&
                                       q.Colour == CharacterTheme.PanelDeep);

            // The chosen tile needs the warm fill and not the dark one; every other tile the
            // reverse.
            if (warm != chosen || cool == chosen)
            {
                return Say($"{skill}'s tile fill is warm {warm} / dark {cool} (chosen {chosen})");
            }
        }

        // The six names read in the grid's order, row by row.
        var names = LifeSkills.All.Select(PlayerAttributes.NameOf).ToList();
        // Names are sorted into 40-pixel bands of Y, then by X, so the six read row by row even if
        // a row's baselines differ slightly.
        var ring = words.Where(w => names.Contains(w.Text) && tiles.Any(t => Inside(Box(w), t, 1f)))
                       .OrderBy(w => MathF.Round(w.Y / 40f))
                       .ThenBy(w => w.X).Select(w => w.Text).ToList();

        // The required order: Forging, Harvesting and Cooking across the top row, Fishing, Farming
        // and Smithing across the bottom.
        if (!ring.SequenceEqual(["FORGING", "HARVESTING", "COOKING", "FISHING", "FARMING", "SMITHING"]))
        {
            return Say("the tiles read " + string.Join(", ", ring));
        }

        // Chosen by click too: every tile, and the chosen tile's guide opens on it.
        for (int i = 0; i < 6; i++)
        {
            var skill = LifeSkills.All[i];

            // A frame before each click keeps the tile buttons current; after the loop's first
            // pass the previous click has changed the choice.
            rig.Frame();

            var tile = tiles[i];

            // The click must hit something and make the clicked tile's skill the one being read.
            if (!rig.W.Click(new Vector2(tile.X + tile.W * 0.5f, tile.Y + tile.H * 0.5f)) ||
                rig.Screen.ReadingForChecks != skill)
            {
                return Say($"a click on {skill}'s tile chose {rig.Screen.ReadingForChecks}");
            }

            // A second frame draws the guide for the new choice.
            rig.Frame();

            // The guide's head names its skill at scale 4 in gold, which distinguishes it from the
            // tile's ivory name.
            if (!rig.Words.Any(w => w.Text == PlayerAttributes.NameOf(skill) && w.Scale == 4 && w.Colour == CharacterTheme.Gold))
            {
                return Say($"the guide did not open on {skill}");
            }
        }

        return true;
    }

    private static bool C4TheGuide()
    {
        // Every skill's rungs are named, within the levels, at their own thresholds, earliest
        // first; an occupation's are the levels its rules open something at.
        foreach (var skill in LifeSkills.All)
        {
            // `BenefitsOf` is the list of rungs the guide draws for a skill.
            var guideBenefits = LevelsScreen.BenefitsOf(skill);

            if (guideBenefits.Count == 0)
            {
                return Say($"{skill}'s guide has no rungs");
            }

            for (int i = 0; i < guideBenefits.Count; i++)
            {
                var rung = guideBenefits[i];

                // A rung needs a name, a level in 1..99 and the exact experience threshold of that
                // level, and both level and threshold must rise strictly from the rung before.
                if (rung.Name.Length == 0 || rung.Level is < 1 or > 99 ||
                    rung.ThresholdXp != LifeSkills.XpForLevel(rung.Level) ||
                    i > 0 && (rung.Level <= guideBenefits[i - 1].Level || rung.ThresholdXp <= guideBenefits[i - 1].ThresholdXp))
                {
                    return Say($"{skill}'s rung {i} is {rung}");
                }
            }

            // Only these three skills have a milestone function to compare with; the others are
            // left null and skip the comparison.
            Func<int, string>? ladder = skill switch
            {
                Attribute.Fishing => FishingSkill.MilestoneAt,
                Attribute.Farming => FarmingSkill.MilestoneAt,
                Attribute.Smithing => SmithingSkill.MilestoneAt,
                _ => null,
            };

            if (ladder is not null)
            {
                // The rules' ladder is every level from 1 to 99 whose milestone text is not empty.
                var ladderLevels = Enumerable.Range(1, 99).Where(level => ladder(level).Length > 0).ToList();

                // The guide's levels must equal the ladder's exactly, in the same order, with
                // nothing added or missing.
                if (!guideBenefits.Select(r => r.Level).SequenceEqual(ladderLevels))
                {
                    return Say($"{skill}'s guide lists levels {string.Join(",", guideBenefits.Select(r => r.Level))}, the rules open something at {string.Join(",", ladderLevels)}");
                }

                // An occupation's guide rungs are the rules' own milestone text, word
                // for word: what opens at a level is said once, by the rules that read
                // it.
                if (guideBenefits.Any(r => r.Name != ladder(r.Level)))
                {
                    // Each rung's name must equal the milestone text at its level, word for word.
                    return Say($"{skill}'s guide says something other than the rules' own words");
                }
            }
        }

        // Forging's guide is the ladder the forge's level gate walks: one rung per
        // material an opened level unlocks, named the way the bench's prompt names it.
        var forging = LevelsScreen.BenefitsOf(Attribute.Forging);

        // Materials opened at level 1 are there from the start and need no rung; every material
        // gated higher needs one.
        foreach (var info in ForgeMaterials.All.Where(m => m.RequiredForgingLevel > 1))
        {
            // The rung's name is "WORK " followed by the material's display name in upper case, at
            // the material's required level.
            if (!forging.Any(r => r.Level == info.RequiredForgingLevel &&
                                  r.Name == "WORK " + info.Display.ToUpperInvariant()))
            {
                return Say($"Forging's guide does not open {info.Display} at {info.RequiredForgingLevel}");
            }
        }

        // A fresh character has all skills level, so the guide opens on the first tile, Forging.
        var rig = new Rig(new Player(), width: 1920, height: 1080).Laid();

        if (rig.Screen.ReadingForChecks != Attribute.Forging)
        {
            return Say($"a new character opens the guide on {rig.Screen.ReadingForChecks}");
        }

        // Opened on a character the guide comes up on the skill furthest along.
        var veteran = new Rig(Veteran(), 1920, 1080).Laid();

        // The veteran's Smithing 7 is the furthest along, so the guide must open on Smithing.
        if (veteran.Screen.ReadingForChecks != Attribute.Smithing)
        {
            return Say($"a veteran's guide opens on {veteran.Screen.ReadingForChecks}, not the skill furthest along");
        }

        var words = veteran.Words;
        var guide = veteran.Screen.GuidePanelForChecks;

        // The rungs: gold nodes for the rungs earned at level 7, dark ones beside them and
        // below them, and exactly one rung tagged NEXT.
        var quads = veteran.Quads;
        // Guide nodes are 40 x 40 squares, which tells them apart from other gold and dark quads.
        const float nodeSize = 40f;
        // Only nodes inside the guide panel are counted, in gold for earned rungs and `NodeFuture`
        // for the rest.
        var golds = quads.Where(q => q.W == nodeSize && q.H == nodeSize && q.Colour == CharacterTheme.Gold &&
                                     Inside((q.X, q.Y, q.W, q.H), guide)).ToList();
        var darks = quads.Where(q => q.W == nodeSize && q.H == nodeSize && q.Colour == CharacterTheme.NodeFuture &&
                                     Inside((q.X, q.Y, q.W, q.H), guide)).ToList();
        // Rungs at or below Smithing 7 are the earned ones.
        int earned = LevelsScreen.BenefitsOf(Attribute.Smithing).Count(r => r.Level <= 7);

        // At least one gold node and no more than the earned count (not all need be in view), at
        // least two dark ones, never a gold and a dark on one row, and every gold above every
        // dark.
        if (golds.Count < 1 || golds.Count > earned || darks.Count < 2 ||
            darks.Any(d => golds.Any(g => g.Y == d.Y)) || golds.Max(g => g.Y) >= darks.Min(d => d.Y))
        {
            return Say($"{golds.Count} gold nodes for {earned} earned rungs, {darks.Count} dark ones");
        }

        // Exactly one NEXT tag may be drawn inside the guide.
        if (words.Count(w => w.Text == "NEXT" && Inside(Box(w), guide, 1f)) != 1)
        {
            return Say("the guide does not tag exactly one rung NEXT");
        }

        // The next rung is the first one above level 7.
        var next = LevelsScreen.BenefitsOf(Attribute.Smithing).First(r => r.Level > 7);
        var nextWord = words.First(w => w.Text == "NEXT");
        // The tag's "LEVEL n" must sit on the NEXT tag's line, within 4 pixels of Y.
        var tag = words.FirstOrDefault(w => w.Text == $"LEVEL {next.Level}" && MathF.Abs(w.Y - nextWord.Y) < 4f);

        // Neither the tag nor its level may be gold, as gold marks earned rungs.
        if (tag.Text is null || tag.Colour == CharacterTheme.Gold || nextWord.Colour == CharacterTheme.Gold)
        {
            return Say("the NEXT tag is not on the next rung's own line, or it is gold (it would say the rung is earned)");
        }

        // An earned rung's name is gold, a rung still to get ivory - on a wrapped rung
        // too: its first line carries that colour.
        var lastEarned = LevelsScreen.BenefitsOf(Attribute.Smithing).Last(r => r.Level <= 7);
        // Names longer than 40 characters wrap onto two lines; only the first line is compared,
        // since that line carries the name's colour.
        string lastName = LevelsScreen.Wrap(lastEarned.Name, 40, 2)[0];
        string nextName = LevelsScreen.Wrap(next.Name, 40, 2)[0];
        var earnedWord = words.FirstOrDefault(w => w.Text == lastName && w.Scale == 3);
        var nextWordName = words.FirstOrDefault(w => w.Text == nextName && w.Scale == 3);

        // The last earned name must be gold and the next rung's name ivory.
        if (earnedWord.Text is null || nextWordName.Text is null ||
            earnedWord.Colour != CharacterTheme.Gold || nextWordName.Colour != CharacterTheme.Text)
        {
            return Say($"the earned rung's name is {earnedWord.Colour}, the next's {nextWordName.Colour}");
        }

        return true;
    }

    private static bool C4TheRail()
    {
        // The formula: between rung e and rung e+1 the gold height over the link is
        // clamp((xp - e) / (e+1 - e)) of it, including the edges and the extremes.
        foreach (var (xp, link, span, want) in new[]
                                               {
                                                   (0L, 724L, 2524L, 0f), (723L, 724L, 2524L, 0f),
                                                   (724L, 724L, 2524L, 0f), (1624L, 724L, 2524L, 0.5f),
                                                   (2523L, 724L, 2524L, 0.9994444f), (2524L, 724L, 2524L, 1f),
                                                   (9999L, 724L, 2524L, 1f), (50L, 100L, 100L, 0f),
                                                   (50L, 100L, 90L, 0f), (-5L, 0L, 10L, 0f),
                                                   (long.MaxValue, 0L, 10L, 1f), (long.MinValue, 0L, 10L, 0f),
                                               })
        {
            // Worked cases between a rung at 724 and one at 2524: 1624 gives 900 / 1800 = 0.5,
            // 2523 gives 1799 / 1800, 0.99944, and 724 itself gives 0. A span no wider than its
            // start gives 0, a negative xp gives 0, and long's extremes clamp to 1 and 0.
            if (MathF.Abs(LevelsScreen.LinkFill(xp, link, span) - want) > 1e-5f)
            {
                return Say($"LinkFill({xp}, {link}, {span}) is {LevelsScreen.LinkFill(xp, link, span)}, not {want}");
            }
        }

        // Laid out, between each two nodes a rail at the nodes' own x - the same width on
        // every link, the gold height the formula says, from the link's top.
        var player = Veteran();
        // The veteran's Smithing is 40% of the way from level 7 to 8, which lies inside one link
        // of the guide.
        var rig = new Rig(player, 1920, 1080).Laid();
        // A scroll of 1000 followed by a frame, so the rails are measured in the scrolled list.
        rig.Screen.OnScroll(1000f);
        rig.Frame();

        var guide = rig.Screen.GuidePanelForChecks;
        // The x at which every rail is expected, offset from the guide's left edge.
        float railX = guide.X + 12f + 26f + 16f;
        // Rails are 8 wide in the `Rail` colour, and the gold over them 8 wide in `Gold`, both
        // counted inside the guide only.
        var rails = rig.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Rail &&
                                         Inside((q.X, q.Y, q.W, q.H), guide)).ToList();
        var golds = rig.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Gold &&
                                         Inside((q.X, q.Y, q.W, q.H), guide)).ToList();

        // Every rail and every gold fill must start at that same x.
        if (rails.Count == 0 || rails.Any(r => r.X != railX) || golds.Any(f => f.X != railX))
        {
            return Say($"the rails are not all at the nodes' x {railX}: {string.Join(", ", rails.Select(r => r.X).Distinct())}");
        }

        // The link after the rung the skill is on carries the partial fill.
        var benefits = LevelsScreen.BenefitsOf(Attribute.Smithing);
        // The expected fill is worked out from the skill's real experience and the thresholds of
        // the rung it has reached (e) and the next one (e + 1).
        long smithXp = player.Attributes.XpOf(Attribute.Smithing);
        int e = benefits.FindLastIndex(r => r.Level <= player.Attributes.Smithing);
        float expected = LevelsScreen.LinkFill(smithXp, benefits[e].ThresholdXp, benefits[e + 1].ThresholdXp);

        // A fill under 5% or over 95% would not tell a partial bar from an empty or full one, so
        // the setup itself is reported as the failure.
        if (expected is <= 0.05f or >= 0.95f)
        {
            return Say($"FLOOR: the staged smith is {expected:P0} of the way along its link - not a partial fill to read");
        }

        // A partial fill is a gold quad on a rail's row but shorter than that rail.
        var partial = golds.Where(g => rails.Any(r => r.Y == g.Y && g.H < r.H)).ToList();

        if (partial.Count != 1)
        {
            return Say($"{partial.Count} partly gold rails, not one (gold rects {golds.Count}, rails {rails.Count})");
        }

        var gold = partial[0];
        var rail = rails.First(r => r.Y == gold.Y && gold.H < r.H);

        // The gold's share of its rail must match the formula to within about one pixel of the
        // rail's height.
        if (MathF.Abs(gold.H / rail.H - expected) > 1.01f / rail.H)
        {
            return Say($"the gold is {gold.H / rail.H:P1} of its link, the formula says {expected:P1}");
        }

        // ... it is the skill's own link.
        var byHeight = rails.OrderBy(r => r.Y).ToList();

        // Sorted from the top, the partial link must be the e-th rail, the link just after rung e.
        if (byHeight.Count < e + 2 || byHeight[e].Y != gold.Y)
        {
            return Say($"the partial link is not the {e}th from the top ({byHeight.Count} links drawn)");
        }

        // The links above its rung are full gold, the ones below it none.
        int full = golds.Count(f => rails.Any(r => r.Y == f.Y && f.H == r.H));

        // The e links above are wholly gold and the partial one makes e + 1 gold quads in all.
        if (full != e || golds.Count != e + 1)
        {
            return Say($"{full} full gold links and {golds.Count - full} partial for {e} earned rungs before the next");
        }

        // At exactly a rung's threshold the link below it is none and every link above
        // it is full.
        var smith10 = Veteran();
        // Smithing is set to exactly level 10, and its experience is expected to sit at that
        // level's threshold.
        smith10.Attributes.SetSkillLevel(Attribute.Smithing, 10);
        var at10 = new Rig(smith10, 1920, 1080).Laid();
        at10.Screen.OnScroll(1000f);
        at10.Frame();

        var guideAt10 = at10.Screen.GuidePanelForChecks;
        var railsAt10 = at10.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Rail &&
                                              Inside((q.X, q.Y, q.W, q.H), guideAt10)).ToList();
        var goldsAt10 = at10.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Gold &&
                                              Inside((q.X, q.Y, q.W, q.H), guideAt10)).ToList();
        // `nAt10` is level 10's index among the rungs, which is also the count of links above it.
        int nAt10 = benefits.FindIndex(r => r.Level == 10);

        // That many gold links, each the full height of its rail; the link below level 10 is
        // expected to have no gold.
        if (nAt10 < 1 || goldsAt10.Count != nAt10 || goldsAt10.Any(f => !railsAt10.Any(r => r.Y == f.Y && r.H == f.H)))
        {
            return Say($"at exactly level 10's experience: {goldsAt10.Count} gold links, the {nAt10} before it should be full and the one below it empty");
        }

        // And after a gain across many rungs every link the skill has passed is full gold.
        var far = Veteran();
        // A gain of level 30's whole threshold on top of the veteran's experience, which should
        // carry Smithing past many rungs at once.
        far.Attributes.AddXp(Attribute.Smithing, LifeSkills.XpForLevel(30));

        var atFar = new Rig(far, 1920, 1080).Laid();
        atFar.Screen.OnScroll(1000f);
        atFar.Frame();

        // `farE` is the last rung at or below the level reached after the gain.
        int farE = benefits.FindLastIndex(r => r.Level <= far.Attributes.Smithing);
        var guideFar = atFar.Screen.GuidePanelForChecks;
        var goldsFar = atFar.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Gold &&
                                              Inside((q.X, q.Y, q.W, q.H), guideFar)).ToList();
        var railsFar = atFar.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Rail &&
                                              Inside((q.X, q.Y, q.W, q.H), guideFar)).OrderBy(q => q.Y).ToList();

        // If the gain did not pass level 30 and three rungs with three links drawn, the setup, not
        // the screen, is reported.
        if (far.Attributes.Smithing < 30 || farE < 3 || railsFar.Count < 3)
        {
            return Say($"FLOOR: the gain reached level {far.Attributes.Smithing}, rung {farE}, with {railsFar.Count} links in view");
        }

        // Each link above a passed rung that is drawn must be wholly gold.
        for (int i = 0; i < Math.Min(farE, railsFar.Count); i++)
        {
            if (!goldsFar.Any(f => f.Y == railsFar[i].Y && f.H == railsFar[i].H))
            {
                return Say($"after a gain to level {far.Attributes.Smithing} the link below rung {i} of {farE} passed is not full gold");
            }
        }

        // A character who has done nothing yet has no rung passed and no link gold.
        var unstarted = new Rig(new Player(), 1920, 1080).Laid();
        var guideNone = unstarted.Screen.GuidePanelForChecks;

        // A fresh player's Smithing has no experience, so no gold rail may be drawn in the guide.
        if (unstarted.Quads.Any(q => q.W == 8f && q.Colour == CharacterTheme.Gold &&
                                     Inside((q.X, q.Y, q.W, q.H), guideNone)))
        {
            return Say("a character who has done nothing has gold on its rail");
        }

        // The same experience laid out twice draws the same rail at the same place.
        rig.Frame();
        // Redrawing the same veteran must give the same gold rails at the same places; this
        // comparison reads every 8-wide gold quad of the new frame.
        return rig.Quads.Where(q => q.W == 8f && q.Colour == CharacterTheme.Gold)
                  .Select(q => (q.X, q.Y, q.H)).ToList().SequenceEqual(
                      golds.Select(q => (q.X, q.Y, q.H))) || Say("the rail changed between two frames of the same character");
    }

    /// <summary>Every attribute and skill, their numbers and experience - what opening the tab must not change.</summary>
    private static string Snapshot(Player player)
    {
        // Lists every `Attribute` value's level and experience, then the point counters, level,
        // experience and coins, as one string, so any change shows as a different string.
        var a = player.Attributes;
        string flat = string.Join("|", Enum.GetValues<Attribute>().Select(w => $"{w}:{a.Get(w)}:{a.XpOf(w)}"));

        return $"{flat}|unspent {a.Unspent}|spent {a.Spent}|legacy {a.LegacySkillPoints}|level {player.Level}|xp {player.Experience}|coins {player.Coins}";
    }

    /// <summary>
    /// Serialises only the player part of a captured save, with the save system's JSON options; the
    /// other arguments are fixed so only the player can differ between two calls.
    /// </summary>
    private static string Save(Player player) =>
        System.Text.Json.JsonSerializer.Serialize(
            SaveSystem.Capture(player, 0, 0, 1, 1, "reading", Array.Empty<(ItemDefinition, System.Numerics.Vector3)>()).Player,
            SaveSystem.JsonOptions);

    private static bool C5ReadingChangesNothing()
    {
        // The snapshot and save text are taken before the screen is built or drawn, so the
        // comparisons include everything the screen did.
        var player = Veteran();
        string before = Snapshot(player);
        string saved = Save(player);
        var rig = new Rig(player, 1920, 1080);
        var spent = new List<Attribute>();
        // Any spend request during reading is collected and fails the check below.
        rig.Screen.SpendRequested += spent.Add;
        rig.Laid();

        // Every tile opened on, every tile clicked by hand, the arrows, the scroll
        // - the whole of reading the screen.
        foreach (var skill in LifeSkills.All)
        {
            // Choosing each skill through the screen's own method, one frame each.
            rig.Screen.Select(skill);
            rig.Frame();
        }

        foreach (var tile in rig.Screen.TilesForChecks)
        {
            // Each tile is hovered near its corner for a frame, then clicked at its centre.
            rig.Frame(new Vector2(tile.X + 4, tile.Y + 4));
            rig.W.Click(new Vector2(tile.X + tile.W * 0.5f, tile.Y + tile.H * 0.5f));
        }

        // Arrows, Home, End and the stray A key, each followed by a frame.
        foreach (var key in new[] { Key.Right, Key.Right, Key.Down, Key.Left, Key.Home, Key.End, Key.Up, Key.A })
        {
            rig.Screen.OnKeyDown(key);
            rig.Frame();
        }

        for (int i = 0; i < 12; i++)
        {
            // Twelve scrolls that go down by 3 and up by 2 in turn, so the list moves and comes
            // back.
            rig.Screen.OnScroll(i % 2 == 0 ? 3f : -2f);
            rig.Frame();
        }

        // The first-time lesson up, clicked through - and then the rows under it.
        bool done = false;
        // `LessonDone` sets a flag, showing GOT IT was really pressed.
        rig.Screen.LessonDone += () => done = true;
        rig.Screen.Lesson = ("LEVELS",
                             ["YOU HAVE LEVELLED UP.", "PRESS THE + BESIDE HEALTH TO SPEND A POINT.", "NOTHING IS SPENT FOR YOU."]);
        rig.Frame();
        // The click lands 4 in from GOT IT's top-left corner.
        rig.W.Click(new Vector2(rig.Screen.LessonButtonForChecks.X + 4, rig.Screen.LessonButtonForChecks.Y + 4));
        rig.Frame();

        foreach (var (x, y, _) in rig.Screen.PlusBoxesForChecks)
        {
            // Clicks 30 up and 30 to the left of each + box's corner, close to the buttons but not
            // on them.
            rig.W.Click(new Vector2(x - 30, y - 30));
        }

        // Without the lesson dismissed this check would not have exercised it, so that is reported
        // on its own.
        if (!done)
        {
            return Say("FLOOR: the lesson's GOT IT was not pressed");
        }

        string after = Snapshot(player);

        // Both snapshots are printed in full so the changed field can be found.
        if (after != before)
        {
            return Say("reading changed the character:\n      then " + before + "\n      now  " + after);
        }

        if (spent.Count > 0)
        {
            return Say("reading asked to spend a point: " + string.Join(", ", spent));
        }

        // The save comparison also covers fields the snapshot does not list.
        if (Save(player) != saved)
        {
            return Say("reading changed what a save writes of the character");
        }

        // The other half: a press on a + changes nothing but asks.
        rig.Frame();
        // A real press on Health, after a frame so its button is current.
        rig.W.Click(rig.Screen.PlusCentreForChecks(Attribute.Health)!.Value);

        // Exactly one request, for Health, and the character still equal to its first snapshot:
        // the screen asks and does not spend.
        return spent.SequenceEqual([Attribute.Health]) && Snapshot(player) == before ||
               Say("a press on a + changed the character itself, or asked for something else");
    }

    private static bool C6TheKeys()
    {
        // A fresh player's guide opens on Forging, so every key below starts from the first tile.
        var rig = new Rig(new Player(), 1920, 1080).Laid(); // Forging, the first tile.
        var skills = LifeSkills.All;

        // The focus ring stays hidden until some arrow or Home/End key is handled.
        if (rig.Screen.FocusForChecks.Shown)
        {
            return Say("the focus ring shows before a key was pressed");
        }

        // Left on the first tile stays there, but the ring shows from then on.
        if (!rig.Screen.OnKeyDown(Key.Left) || rig.Screen.ReadingForChecks != Attribute.Forging)
        {
            // Left on the first tile is still handled (true) but leaves the choice on Forging.
            return Say($"Left on the first tile reads {rig.Screen.ReadingForChecks}");
        }

        // Even a key that moved nothing turns the ring on.
        if (!rig.Screen.FocusForChecks.Shown)
        {
            return Say("the focus ring did not show at the first arrow");
        }

        // Right walks along the top row.
        foreach (var want in new[] { Attribute.Harvesting, Attribute.Cooking, Attribute.Cooking })
        {
            // The third `want` repeats Cooking but is never reached: the loop stops once Cooking
            // is confirmed, so it tests two steps.
            rig.Screen.OnKeyDown(Key.Right);

            // Both the skill being read and the skill the focus ring sits on must follow the key.
            if (rig.Screen.ReadingForChecks != want || rig.Screen.FocusForChecks.Skill != want)
            {
                return Say($"Right reads {rig.Screen.ReadingForChecks}, wanted {want}");
            }

            if (want == Attribute.Cooking)
            {
                break;
            }
        }

        // At the end of a row Right goes on to the next row; Up and Down move between rows.
        rig.Screen.OnKeyDown(Key.Right);

        // Right at the end of the top row wraps to the first tile of the next row, Fishing.
        if (rig.Screen.ReadingForChecks != Attribute.Fishing)
        {
            return Say($"Right at the end of a row reads {rig.Screen.ReadingForChecks}, wanted Fishing");
        }

        // Up from Fishing goes to the tile above it, column 0 of the top row.
        rig.Screen.OnKeyDown(Key.Up);

        if (rig.Screen.ReadingForChecks != Attribute.Forging)
        {
            return Say($"Up from Fishing reads {rig.Screen.ReadingForChecks}, wanted Forging");
        }

        rig.Screen.OnKeyDown(Key.Down);

        if (rig.Screen.ReadingForChecks != Attribute.Fishing)
        {
            return Say($"Down from Forging reads {rig.Screen.ReadingForChecks}");
        }

        // End jumps to the sixth tile.
        rig.Screen.OnKeyDown(Key.End);

        if (rig.Screen.ReadingForChecks != Attribute.Smithing)
        {
            return Say("End did not go to the last tile");
        }

        // Past the last tile nothing moves off the grid.
        rig.Screen.OnKeyDown(Key.Right);
        // Right and Down on the last tile must not move the choice off the grid.
        rig.Screen.OnKeyDown(Key.Down);

        if (rig.Screen.ReadingForChecks != Attribute.Smithing)
        {
            return Say("Right or Down past the last tile moved off the grid");
        }

        // Up from Smithing, column 2 of the bottom row, lands on Cooking.
        rig.Screen.OnKeyDown(Key.Up);

        if (rig.Screen.ReadingForChecks != Attribute.Cooking)
        {
            return Say($"Up from Smithing reads {rig.Screen.ReadingForChecks}");
        }

        // Home returns to the first tile.
        rig.Screen.OnKeyDown(Key.Home);

        if (rig.Screen.ReadingForChecks != Attribute.Forging)
        {
            return Say("Home did not go to the first tile");
        }

        foreach (Key stray in new[] { Key.A, Key.Space, Key.Enter, Key.Tab, Key.Number1, Key.F5 })
        {
            // These keys must return false and leave the choice alone, so the rest of the game can
            // handle them.
            if (rig.Screen.OnKeyDown(stray) || rig.Screen.ReadingForChecks != Attribute.Forging)
            {
                return Say($"{stray} was taken by the screen");
            }
        }

        // Right moves to Harvesting, then two frames draw it with its focus ring.
        rig.Screen.OnKeyDown(Key.Right);
        rig.Frame();
        rig.Frame();
        var moved = rig.Screen.TilesForChecks[1];

        // The ring is round the keyboard's tile, and drawn on no tile before any key.
        int ringed = rig.Quads.Count(q => q.Colour == CharacterTheme.Focus &&
                                          q.X >= moved.X - 4 && q.X <= moved.X + moved.W + 4 &&
                                          q.Y >= moved.Y - 4 && q.Y <= moved.Y + moved.H + 4);
        // A separate fresh rig that no key has touched, for the no-ring half.
        var still = new Rig(new Player(), 1920, 1080).Laid();

        var sel = still.Screen.TilesForChecks[0];
        int ringedAgain = still.Quads.Count(q => q.Colour == CharacterTheme.Focus);
        // At least four `Focus` quads within 4 pixels of tile 1 (the ring's edges), none on the
        // untouched rig, and six life skills in all.
        return ringed >= 4 && ringedAgain == 0 && skills.Length == 6
            || Say($"the focus ring is {ringed} rects round the keyboard's tile, and {ringedAgain} drawn before any key (tile {sel})");
    }

    private static bool C7TheHeaderAndArt()
    {
        var player = Veteran();
        var rig = new Rig(player, 1920, 1080).Laid();
        var words = rig.Words;

        // The header is taken to be the window's top 95 pixels.
        float headerBottom = rig.Screen.WindowForChecks.Y + 95f;

        // The header needs "CHARACTER" at scale 5, "LEVEL" at scale 3 and a gold scale-5 "4" above
        // the header's bottom.
        if (!words.Any(w => w.Text == "CHARACTER" && w.Scale == 5) ||
            !words.Any(w => w.Text == "LEVEL" && w.Scale == 3) ||
            !words.Any(w => w.Text == "4" && w.Scale == 5 && w.Colour == CharacterTheme.Gold && w.Y < headerBottom))
        {
            return Say("the header does not say CHARACTER and LEVEL 4");
        }

        // The one XP bar: its figures and its fill, the fraction to the next level.
        string figures = $"{player.Experience:N0} / {player.ExperienceForNextLevel:N0} XP";

        // The figures use the N0 format, so they group digits the same way as the screen's text
        // built with that format.
        if (!words.Any(w => w.Text == figures))
        {
            return Say($"the XP figures '{figures}' are not shown: " + string.Join(" | ", words.Where(w => w.Text.Contains("XP")).Select(w => w.Text)));
        }

        // Only two words carry experience: the character's and the caption's.
        if (words.Count(w => w.Text.Contains(" XP", StringComparison.Ordinal) || w.Text.EndsWith("XP", StringComparison.Ordinal)) != 2)
        {
            // Exactly two experience words are allowed, the header's figures and the caption's
            // line; any other "XP" text fails.
            return Say($"the screen shows {words.Count(w => w.Text.Contains("XP", StringComparison.Ordinal))} experience figures, not the character's and the caption's");
        }

        // The fraction to the next level, from the player's own experience figures.
        float fraction = (float)player.Experience / player.ExperienceForNextLevel;
        // The fill is the gold quad 12 high in the header.
        var bar = rig.Quads.Where(q => q.Colour == CharacterTheme.Gold && q.H == 12f && q.Y < headerBottom).ToList();

        // Only one fill, 286 times the fraction wide, to within 1.5: a quarter of the way gives
        // 71.5.
        if (bar.Count != 1 || MathF.Abs(bar[0].W - 286f * fraction) > 1.5f)
        {
            return Say($"the bar's fill is {string.Join(", ", bar.Select(f => f.W))} wide, {286f * fraction:F1} wanted for {fraction:P1}");
        }

        // At the top level the level's two numbers become MAX LEVEL.
        var maxed = new Player();
        // A character restored at `Player.MaxLevel` with no attributes passed.
        maxed.RestoreVitals(Player.MaxLevel, 0, float.MaxValue, float.MaxValue, 0, null);

        if (!new Rig(maxed, 1920, 1080).Laid().Words.Any(w => w.Text == "MAX LEVEL"))
        {
            return Say("a character at the top level does not say MAX LEVEL");
        }

        // The art: ten transparent square pictures. The cached art is dropped first so the
        // absent-art half below is exercised, not a previous run's load.
        AttributeArt.Forget();
        // The cache was dropped just before, so this rig loads the art fresh and reports every
        // picture drawn.
        var pictures = new Rig(Veteran(), 1920, 1080).Laid().Ui.PicturesForChecks;

        // Ten pictures are expected, each flagged transparent.
        if (pictures.Count != 10 || pictures.Any(f => !f.Picture.Transparent))
        {
            return Say($"{pictures.Count} pictures drawn, {pictures.Count(f => f.Picture.Transparent)} transparent (nine and the guide's head are wanted)");
        }

        // Each picture is square, between 50 and 150 on a side.
        if (pictures.Any(f => f.W < 50f || f.W > 150f || f.W != f.H))
        {
            return Say("a picture is " + string.Join(", ", pictures.Select(f => $"{f.W}x{f.H}")));
        }

        // ... and without it the vector drawing: nothing throws, the layout stays.
        string empty = Path.Combine(Path.GetTempPath(), "belnozo_noskillart_" + Guid.NewGuid().ToString("N"));
        // A new empty folder with a unique name stands where the art is looked for, so no art can
        // be found.
        Directory.CreateDirectory(empty);
        // The old override is kept to be put back in `finally`.
        string? wasOverride = Paths.UiArtOverride;

        try
        {
            // Forgetting the cache after pointing at the empty folder makes the next rig look
            // there instead of reusing loaded art.
            Paths.UiArtOverride = empty;
            AttributeArt.Forget();

            var bareRig = new Rig(Veteran(), 1920, 1080).Laid();

            // No pictures and at least 400 quads means the vector icons were drawn in place of the
            // art.
            if (bareRig.Ui.PicturesForChecks.Count != 0 ||
                bareRig.Quads.Count < 400)
            {
                return Say($"with no art the screen draws {bareRig.Ui.PicturesForChecks.Count} pictures and {bareRig.Quads.Count} quads");
            }

            if (!bareRig.Words.Any(w => w.Text == "ATTRIBUTE UPGRADES") ||
                bareRig.Screen.TilesForChecks.Count != 6)
            {
                return Say("with no art the screen lost its layout");
            }
        }
        finally
        {
            // The override and the cache are restored even when a return above left early, so
            // later checks see the real art.
            Paths.UiArtOverride = wasOverride;
            AttributeArt.Forget();
            // A failure to delete the temporary folder is ignored; it does not decide the check.
            try { Directory.Delete(empty, recursive: true); } catch (IOException) { }
        }

        return true;
    }

    private static bool C8TheLesson()
    {
        var player = new Player();
        // Level 2 with two unspent points and no legacy points, the state the first lesson is
        // written for.
        player.RestoreVitals(2, 0, float.MaxValue, float.MaxValue, 0,
                             new PlayerAttributes { Unspent = 2, LegacySkillPoints = 0 });

        var rig = new Rig(player, 1920, 1080);
        bool done = false;
        rig.Screen.LessonDone += () => done = true;
        // The lesson is a title and its lines, here the ones `LevelsLines` writes for 2 and 2, set
        // before the first frame.
        rig.Screen.Lesson = ("LEVELS", Intro.Gear.LevelsLines(2, 2));
        rig.Laid();

        // Panel and button rectangles are those the lesson frame drew; a panel of width 0 means
        // none.
        var panel = rig.Screen.LessonPanelForChecks;
        var button = rig.Screen.LessonButtonForChecks;
        var guide = rig.Screen.GuidePanelForChecks;
        var window = rig.Screen.WindowForChecks;

        // Over the guide's side of the window, every line and GOT IT inside it.
        if (panel.W <= 0 || !Inside(panel, window) || panel.X < guide.X - 1f || panel.X + panel.W > guide.X + guide.W + 1f)
        {
            // The panel lies in the window and within the guide's horizontal span, to within a
            // pixel.
            return Say($"the lesson's panel {panel} is not on the guide's side of the window {guide}");
        }

        // GOT IT must have size and lie inside the panel.
        if (!Inside(button, panel) || button.W <= 0)
        {
            return Say($"GOT IT {button} is not inside the panel {panel}");
        }

        // Each line is looked up by exact text and must be drawn inside the panel.
        foreach (string line in Intro.Gear.LevelsLines(2, 2))
        {
            var word = rig.Words.FirstOrDefault(w => w.Text == line);

            if (word.Text is null || !Inside(Box(word), panel, 1f))
            {
                return Say($"'{line}' is not drawn inside the panel");
            }
        }

        // Every + is ringed, and so are the points to spend.
        var quads = rig.Quads;

        foreach (var (x, y, size) in rig.Screen.PlusBoxesForChecks)
        {
            // A ring is found by its top edge: a 2-high quad starting 5 up and 5 left of the box,
            // 10 wider than it.
            if (!quads.Any(q => q.X == x - 5f && q.Y == y - 5f && q.H == 2f && q.W == size + 10f))
            {
                return Say($"the + at {x}, {y} is not ringed");
            }
        }

        var points = rig.Screen.PointsForChecks;

        // The points figure is ringed the same way as the + boxes.
        if (!quads.Any(q => q.X == points.X - 5f && q.Y == points.Y - 5f && q.H == 2f && q.W == points.W + 10f))
        {
            return Say("the points to spend are not ringed");
        }

        // GOT IT puts the lesson away and says so once.
        rig.W.Click(new Vector2(button.X + button.W * 0.5f, button.Y + button.H * 0.5f));

        // After GOT IT the flag is set and `Lesson` has no value.
        if (!done || rig.Screen.Lesson.HasValue)
        {
            return Say("GOT IT did not put the lesson away");
        }

        // A frame after the press draws the screen without the lesson.
        rig.Frame();

        // The panel's width drops to 0 and the ring quad at the points is gone.
        if (rig.Screen.LessonPanelForChecks.W != 0 || rig.Quads.Any(q => q.X == points.X - 5f && q.Y == points.Y - 5f && q.H == 2f))
        {
            return Say("the lesson's panel or its rings are still drawn after GOT IT");
        }

        return true;
    }

    private static bool C9TheWords()
    {
        // Every rung of every guide says what it is worth, in words a tooltip can carry.
        foreach (var skill in LifeSkills.All)
        {
            foreach (var rung in LevelsScreen.BenefitsOf(skill))
            {
                // `Explain` is the text the rung's tooltip shows.
                string said = rung.Explain;

                // Between 30 and 700 characters: enough to say something, short enough for a
                // tooltip.
                if (said.Length < 30 || said.Length > 700)
                {
                    return Say($"{skill} level {rung.Level} ({rung.Name}) has {said.Length} characters of explanation: '{said}'");
                }

                // No lower case, and no character other than space or newline for which
                // `BitmapFont.IndexOf` returns 1, which is taken as one the font cannot draw.
                if (said.Any(char.IsLower) || said.Any(c => c != ' ' && c != '\n' && BitmapFont.IndexOf(c) == 1))
                {
                    return Say($"{skill} level {rung.Level}'s words use a letter the font cannot draw: '{said}'");
                }

                // The text must end in '.' or ')' and hold no double space, no space before a
                // newline, no blank line, no "NaN" and no '{' left from formatting.
                if (!said.EndsWith('.') && !said.EndsWith(')') || said.Contains("  ") || said.Contains(" \n") ||
                    said.Contains("\n\n") || said.Contains("NaN", StringComparison.Ordinal) || said.Contains('{'))
                {
                    return Say($"{skill} level {rung.Level}'s words are not a finished sentence: '{said}'");
                }
            }
        }

        // RICH SMELT names the chance the rules roll and where the game takes it next - the
        // figures a tooltip must say, off the file.
        var smithing = LevelsScreen.BenefitsOf(Attribute.Smithing);
        // Every Smithing rung whose name mentions RICH SMELT, in ladder order.
        var rich = smithing.Where(r => r.Name.Contains("RICH SMELT", StringComparison.Ordinal)).ToList();

        // The chance as a whole percent: 0.35 rounds to 35.
        int Pct(int level) => (int)MathF.Round(SmithingSkill.RichChance(level) * 100f);

        if (rich.Count < 2)
        {
            return Say($"the Smithing guide has {rich.Count} RICH SMELT rungs");
        }

        for (int i = 0; i < rich.Count; i++)
        {
            string said = rich[i].Explain;
            // The sentence is built from the rules' chance at that rung's level and `RichWord`, so
            // changing the tuning changes what is expected.
            string want = $"A BATCH YOU PUT IN HAS A {Pct(rich[i].Level)}% CHANCE TO COME OUT {SmithingSkill.RichWord} OVER";

            if (!said.Contains(want, StringComparison.Ordinal))
            {
                return Say($"RICH SMELT at {rich[i].Level} says '{said}', wanted '{want}'");
            }

            // Every RICH SMELT rung but the last names the next one's chance and level; the last
            // says the guide's final level makes it every time.
            string step = i + 1 < rich.Count
                              ? $"THE NEXT STEP IS {Pct(rich[i + 1].Level)}% AT LEVEL {rich[i + 1].Level}."
                              : $"AT LEVEL {smithing.Last().Level} IT IS EVERY TIME.";

            if (!said.Contains(step, StringComparison.Ordinal))
            {
                return Say($"RICH SMELT at {rich[i].Level} should say '{step}': '{said}'");
            }
        }

        // MASTER SMELTER is the last rung and says it is the ceiling.
        var capstone = smithing.Last();

        // The last Smithing rung must be MASTER SMELTER, say every batch comes out, and mention no
        // next step.
        if (!capstone.Name.StartsWith("MASTER SMELTER", StringComparison.Ordinal) ||
            !capstone.Explain.StartsWith($"EVERY BATCH YOU SMELT NOW COMES OUT {SmithingSkill.RichWord} OVER", StringComparison.Ordinal) ||
            capstone.Explain.Contains("NEXT STEP", StringComparison.Ordinal))
        {
            return Say($"MASTER SMELTER says '{capstone.Explain}'");
        }

        // And on a ladder that says otherwise, the words say that instead.
        var wasSmithing = SmithingTuning.Swap(new SmithingConfig { RichLevels = [10, 20], RichChances = [0.35f, 1f] });

        // `Swap` gives back the tuning in force, so it can be put back in `finally` however the
        // check ends.
        try
        {
            // A ladder of two levels: at 10 the chance is 0.35, so "35% CHANCE" and a pointer to
            // level 20, and at 20 the chance is 1, worded as every batch.
            string tenSays = SmithingSkill.ExplainAt(10);
            string twentySays = SmithingSkill.ExplainAt(20);

            if (!tenSays.Contains("35% CHANCE", StringComparison.Ordinal) ||
                !tenSays.Contains("AT LEVEL 20 IT IS EVERY TIME.", StringComparison.Ordinal) ||
                !twentySays.StartsWith("EVERY BATCH YOU SMELT NOW", StringComparison.Ordinal))
            {
                return Say($"a retuned ladder reads '{tenSays}' / '{twentySays}'");
            }
        }
        finally
        {
            SmithingTuning.Swap(wasSmithing);
        }

        // The recipes are in the words in the file's own terms.
        var brass = SmithingSkill.Brass;
        // The brass rung is the one at the brass recipe's level.
        var brassRung = smithing.First(r => r.Level == brass.Level);

        // The rung must quote the furnace's cost and the bill for the recipe's output and yield,
        // as the furnace and forge rules word them.
        if (!brassRung.Explain.Contains($"SMELT {FurnaceRules.Cost(brass)} INTO {ForgeMaterials.BillName(brass.Output, brass.Yield)}",
                                        StringComparison.Ordinal))
        {
            return Say("the BRASS rung does not say what the furnace takes and makes");
        }

        // Fishing: bait's headline chance against poor bait, and doubles at the top.
        var fishing = LevelsScreen.BenefitsOf(Attribute.Fishing);
        var medium = fishing.First(r => r.Name == "MEDIUM QUALITY BAIT");
        var weights = FishBook.TierWeights(BaitQuality.Medium);
        // The legendary share is the third tier weight over the sum of all weights for medium
        // bait, rounded to a whole percent.
        string bait = $"AT BEST {(int)MathF.Round(weights[2] / weights.Sum() * 100f)}% OF CATCHES ARE LEGENDARY";

        if (!medium.Explain.Contains(bait, StringComparison.Ordinal) || !medium.Explain.Contains("AGAINST 5% ON POOR BAIT", StringComparison.Ordinal))
        {
            return Say($"the MEDIUM BAIT rung says '{medium.Explain}'");
        }

        // The last Fishing rung opens with the double-catch wording.
        if (!fishing.Last().Explain.StartsWith("EVERY FISH YOU LAND IS NOW A DOUBLE CATCH", StringComparison.Ordinal))
        {
            return Say($"the last Fishing rung says '{fishing.Last().Explain}'");
        }

        // Farming: the bumper crop at the top, and the seed rungs.
        var farming = LevelsScreen.BenefitsOf(Attribute.Farming);

        // The last Farming rung opens with the bumper-crop wording built from `BumperWord`.
        if (!farming.Last().Explain.StartsWith($"EVERY RIPE PLANT YOU HARVEST NOW GIVES {FarmingSkill.BumperWord} THE CROP", StringComparison.Ordinal))
        {
            return Say($"the last Farming rung says '{farming.Last().Explain}'");
        }

        // A SECOND SEED rung that mentions ONE SEED, and a THIRD SEED rung.
        if (!farming.Any(r => r.Name.StartsWith("SECOND SEED", StringComparison.Ordinal) && r.Explain.Contains("ONE SEED", StringComparison.Ordinal)) ||
            !farming.Any(r => r.Name.StartsWith("THIRD SEED", StringComparison.Ordinal)))
        {
            return Say("the seed rungs are not worded");
        }

        // Forging: the material rungs name what opens, and the salvage rung names the
        // bench's own numbers.
        var forging = LevelsScreen.BenefitsOf(Attribute.Forging);
        var copperInfo = ForgeMaterials.Get(ForgeMaterial.Copper);
        // The copper rung is found at copper's required forging level, not by name.
        var copper = forging.First(r => r.Level == copperInfo.RequiredForgingLevel);

        if (!copper.Explain.StartsWith("COPPER OPENS AT THE FORGE BENCH", StringComparison.Ordinal))
        {
            return Say("the COPPER rung does not say what it opens");
        }

        var salvage = forging.First(r => r.Name.StartsWith("SALVAGE", StringComparison.Ordinal));

        // The salvage rung must contain the same rate headline the salvage screen builds from the
        // current tuning.
        if (!salvage.Explain.Contains(SalvageScreen.RateHeadline(CombatTuning.Current.SalvageBlocksPerBlock), StringComparison.Ordinal))
        {
            return Say($"the SALVAGE rung says '{salvage.Explain}', not the bench's own rate");
        }

        // The first discount rung has to say one block less per craft and a cap of three off each
        // material.
        var discount = forging.First(r => r.Name == "1 BLOCK OFF EVERY CRAFT");

        if (!discount.Explain.Contains("COSTS 1 BLOCK LESS", StringComparison.Ordinal) ||
            !discount.Explain.Contains("UP TO 3 OFF EACH MATERIAL", StringComparison.Ordinal))
        {
            return Say($"the first discount rung says '{discount.Explain}'");
        }

        // Cooking: the pieces it cooks and the healing read off the meal rules.
        var cooking = LevelsScreen.BenefitsOf(Attribute.Cooking);

        // The level 60 and level 50 cooking rungs, with fixed wording for two pieces and a 25%
        // heal.
        if (!cooking.First(r => r.Level == 60).Explain.Contains("TWO COOKED PIECES", StringComparison.Ordinal) ||
            !cooking.First(r => r.Level == 50).Explain.Contains("HEALS 25% MORE", StringComparison.Ordinal))
        {
            return Say("the meal rungs are not worded from the larder's own numbers");
        }

        // The small print of every rung: the furnace's queue, its time and the fuel's life.
        foreach (var extra in smithing)
        {
            // Each Smithing rung's small print is rebuilt from the rules at its level: a
            // smelt-time cut of 0.2 would read 20%, and a fuel life of 1.25 reads 25% longer.
            int cut = (int)MathF.Round(SmithingSkill.SmeltTimeCut(extra.Level) * 100f);
            int burn = (int)MathF.Round((SmithingSkill.FuelLife(extra.Level) - 1f) * 100f);

            // Queue size is always named; "LESS TIME" may appear only when the rounded cut is
            // above zero, and "BURNS LONGER" is required only when the burn figure is.
            if (!extra.Explain.Contains($"THE FURNACE HOLDS {SmithingSkill.QueueSize(extra.Level)} BATCHES.", StringComparison.Ordinal) ||
                extra.Explain.Contains("LESS TIME", StringComparison.Ordinal) != cut > 0 ||
                (cut > 0 && !extra.Explain.Contains($"SMELTING TAKES {cut}% LESS TIME", StringComparison.Ordinal)) ||
                (burn > 0 && !extra.Explain.Contains($"A LOG BURNS {burn}% LONGER", StringComparison.Ordinal)))
            {
                return Say($"Smithing {extra.Level}'s small print is not said in full: '{extra.Explain}' (time {cut}%, logs {burn}%)");
            }
        }

        foreach (var rung in fishing)
        {
            // Double-catch and scare chances are formatted with no decimals, the same as the
            // rung's text is expected to write them.
            if (!rung.Explain.Contains($"{FishingSkill.DoubleChance(rung.Level) * 100f:0}% OF YOUR CATCHES ARE DOUBLES", StringComparison.Ordinal) ||
                !rung.Explain.Contains($"SCARED OFF {FishingSkill.ScareChance(rung.Level) * 100f:0}% OF THE TIME", StringComparison.Ordinal))
            {
                return Say($"Fishing {rung.Level}'s small print is not said in full: '{rung.Explain}'");
            }
        }

        foreach (var rung in farming)
        {
            // The seed phrase comes from `SeedsWord` with its " BACK" removed, and a small-print
            // line starting "BY THIS LEVEL " must follow a newline.
            if (!rung.Explain.Contains($"A PLANT HANDS BACK {FarmingSkill.SeedsWord(rung.Level).Replace(" BACK", "")}", StringComparison.Ordinal) ||
                !rung.Explain.Contains("\nBY THIS LEVEL ", StringComparison.Ordinal))
            {
                return Say($"Farming {rung.Level}'s small print is not said in full: '{rung.Explain}'");
            }
        }

        foreach (var rung in cooking)
        {
            // Heal bonus and yield at the rung's level decide which cooking phrases must appear
            // and which must not.
            bool heals = Larder.HealBonusAt(rung.Level) > 0;
            bool two = Larder.YieldAt(rung.Level) > 1;
            int heal = (int)MathF.Round(Larder.HealBonusAt(rung.Level) * 100);

            // The heal phrase appears exactly when the bonus is above zero, and "AS TWO COOKED"
            // exactly when the yield is above one.
            if (!rung.Explain.Contains("\nBY THIS LEVEL EVERY PIECE COOKS ", StringComparison.Ordinal) ||
                rung.Explain.Contains("EVERY MEAL HEALS", StringComparison.Ordinal) != heals ||
                (heals && !rung.Explain.Contains($"EVERY MEAL HEALS {heal}% MORE", StringComparison.Ordinal)) ||
                rung.Explain.Contains("AS TWO COOKED", StringComparison.Ordinal) != two)
            {
                return Say($"Cooking {rung.Level}'s small print is not said in full: '{rung.Explain}' (heal {heal}%, two {two})");
            }
        }

        // A skill with no small print says none rather than inventing a rule.
        foreach (var skill in new[] { Attribute.Forging, Attribute.Harvesting })
        {
            // Forging and Harvesting have no small print, so "BY THIS LEVEL " must not appear in
            // their rungs.
            foreach (var rung in LevelsScreen.BenefitsOf(skill))
            {
                if (rung.Explain.Contains("BY THIS LEVEL ", StringComparison.Ordinal))
                {
                    return Say($"{skill} {rung.Level} has small print to say, and it has none");
                }
            }
        }

        // Harvesting's rungs read as what the game does not do - its screen must not promise
        // what the words say is not built.
        foreach (var rung in LevelsScreen.BenefitsOf(Attribute.Harvesting))
        {
            // Every Harvesting rung has to say "NOT BUILT YET".
            if (!rung.Explain.Contains("NOT BUILT YET", StringComparison.Ordinal))
            {
                return Say($"Harvesting level {rung.Level} ({rung.Name}) promises what the game does not do: '{rung.Explain}'");
            }
        }

        // ... and no other skill's guide measures itself against what the game lacks.
        foreach (var skill in LifeSkills.All.Where(s => s != Attribute.Harvesting))
        {
            // Every other skill's rungs must avoid "NOT BUILT" altogether.
            if (LevelsScreen.BenefitsOf(skill).Any(r => r.Explain.Contains("NOT BUILT", StringComparison.Ordinal)))
            {
                return Say($"{skill} level {LevelsScreen.BenefitsOf(skill).First(r => r.Explain.Contains("NOT BUILT", StringComparison.Ordinal)).Level} says it is not built");
            }
        }

        return true;
    }

    private static bool C9ThePointing()
    {
        // The hand never leaves its rig, so the hover delay is switched off for the checks.
        double wasDelay = Widgets.TipDelay;
        // With no delay a tooltip is asked for on the first frame the pointer rests on a row; the
        // old delay is put back in `finally`.
        Widgets.TipDelay = 0;

        try
        {
            // Pointing at a rung of the chosen skill's guide asks for its tooltip: the rung's
            // name, its level, its words and, not yet earned, the experience still to make.
            var player = Veteran();
            var benefits = LevelsScreen.BenefitsOf(Attribute.Smithing);
            long smithXp = player.Attributes.XpOf(Attribute.Smithing);

            var rig = new Rig(player, 1920, 1080).Laid();
            var guide = rig.Screen.GuidePanelForChecks;
            var words = rig.Words;

            // Level 5 is below the veteran's Smithing 7, so earned, and level 10 is above it, so
            // not yet earned.
            foreach (var (level, earned) in new[] { (5, true), (10, false) })
            {
                var rung = benefits.First(r => r.Level == level);
                // The row is found by its "LEVEL n" word inside the guide panel.
                var word = words.First(w => w.Text == $"LEVEL {level}" && Inside(Box(w), guide, 1f));
                // Clearing the last request first means `TipAsked` reflects only this frame.
                Widgets.ForgetTip();
                // The pointer is placed 30 right of and 20 below the row's label.
                rig.Frame(new Vector2(word.X + 30, word.Y + 20));

                if (!Widgets.TipAsked)
                {
                    return Say($"pointing at the level {level} row asked for no tooltip");
                }

                // `RungTip` builds the tooltip from the rung, the skill's experience and whether
                // it is earned.
                var tip = LevelsScreen.RungTip(rung, smithXp, earned);
                // The shortfall is the threshold minus the experience, never below zero, formatted
                // N0.
                string shortfall = $"NOT YET - {Math.Max(0L, rung.ThresholdXp - smithXp):N0} MORE XP TO REACH LEVEL {level}.";

                // Title, key and body must be the rung's name, "LEVEL n" and explanation, and the
                // warning must be empty for an earned rung or equal the shortfall otherwise.
                if (tip.Title != rung.Name || tip.Key != $"LEVEL {level}" || tip.Body != rung.Explain ||
                    tip.WhyNot != (earned ? "" : shortfall))
                {
                    return Say($"the tooltip for level {level} is {tip}");
                }

                // The tooltip is drawn into the same renderer, so the words re-read below include
                // it.
                rig.W.DrawTip(rig.Width, rig.Height);
                var faces = rig.Words;

                // The title is the rung's - an earned rung's white, one not yet earned dimmed.
                var wanted = faces.FirstOrDefault(w => w.Text == rung.Name && w.Scale == 3 &&
                                                       (w.Colour == Widgets.White || w.Colour == Widgets.Dim));

                // The title must be white when earned and `Dim` when not.
                if (wanted.Text is null || wanted.Colour != (earned ? Widgets.White : Widgets.Dim))
                {
                    return Say($"the tooltip's title for level {level} is '{wanted.Text}' in {wanted.Colour} (an earned rung's is white, one not yet earned dimmed)");
                }

                // The card's scale-2 words in `Dim` or `WarnText`, sorted top to bottom and then
                // left to right so they read in order.
                var card = faces.Where(w => w.Scale == 2 && (w.Colour == Widgets.Dim || w.Colour == Widgets.WarnText))
                                .OrderBy(w => w.Y)
                                .ThenBy(w => w.X)
                                .ToList();

                // The key's box shows "LEVEL n" in `Dim`.
                if (!card.Any(w => w.Text == $"LEVEL {level}" && w.Colour == Widgets.Dim))
                {
                    return Say($"the key's box does not say LEVEL {level}");
                }

                // The words: the rung's own explanation in short lines, its small print
                // starting a line of its own, and - not yet earned - the warning.
                var lines = card.Where(w => w.Colour == Widgets.Dim && w.Text != $"LEVEL {level}").Select(w => w.Text).ToList();

                // The dim lines joined with spaces must give the explanation with its newlines as
                // spaces, and no line may exceed 34 characters.
                if (string.Join(" ", lines) != rung.Explain.Replace('\n', ' ') || lines.Any(l => l.Length > 34))
                {
                    return Say($"the tooltip's words are '{string.Join(" | ", lines)}' for '{rung.Explain}'");
                }

                // `standing` is the small print, the text after the explanation's first newline.
                string standing = rung.Explain[(rung.Explain.IndexOf('\n') + 1)..];

                // Some wrapped line must start with "BY THIS LEVEL" and begin the small print,
                // which shows the newline forced a new line in the tooltip.
                if (!rung.Explain.Contains('\n') ||
                    !lines.Any(l => standing.StartsWith(l, StringComparison.Ordinal) &&
                                    l.StartsWith("BY THIS LEVEL", StringComparison.Ordinal)))
                {
                    return Say($"the small print does not start a line of its own in the tooltip for level {level}: '{string.Join(" | ", lines)}'");
                }

                // Warning words are those in `WarnText`.
                var warning = card.Where(w => w.Colour == Widgets.WarnText).Select(w => w.Text).ToList();

                // An earned rung has none; one not yet earned has lines that join to the shortfall
                // sentence.
                if (earned ? warning.Count != 0 : string.Join(" ", warning) != shortfall)
                {
                    return Say($"the warning for level {level} is '{string.Join(" ", warning)}', wanted '{(earned ? "" : shortfall)}'");
                }

                // The tooltip stays on the screen and to the left of the row.
                var drawn = faces.Where(w => w.Scale >= 2 &&
                                             (w.Colour == Widgets.Dim || w.Colour == Widgets.White || w.Colour == Widgets.WarnText) &&
                                             w.Text != "")
                                 .ToList();
                // The tooltip's extent is taken from all its drawn words, not from its background.
                float minX = drawn.Min(w => w.X);
                float maxX = drawn.Max(w => w.Right);
                float minY = drawn.Min(w => w.Y);
                float maxY = drawn.Max(w => w.Bottom);
                // The row's frame is fetched by level; its X is where the tooltip must end before.
                var rowFrame = rig.Screen.RowForChecks(level)!.Value;

                // The whole tooltip must lie on the canvas and finish left of the row's start.
                if (minX < 0 || minY < 0 || maxX > rig.Width || maxY > rig.Height || maxX > rowFrame.X)
                {
                    return Say($"the tooltip ({minX:F0},{minY:F0} to {maxX:F0},{maxY:F0}) is off the screen or on the row (which starts at {rowFrame.X:F0})");
                }
            }

            // Outside the list nothing is asked.
            var list = rig.Screen.GuidePanelForChecks;

            // One point just above the guide panel's bottom edge and one 30 below its top, in the
            // guide's head; neither is on a rung row.
            foreach (var point in new[] { new Vector2(list.X + 300f, list.Y + list.H - 5f), new Vector2(list.X + 500f, list.Y + 30f) })
            {
                Widgets.ForgetTip();
                rig.Frame(point);

                if (Widgets.TipAsked)
                {
                    return Say($"a tooltip was asked for at {point}, outside the list");
                }
            }

            // Nor while the lesson is up.
            var lesson = new Rig(Veteran(), 1920, 1080);
            // A lesson set before the rig's first frames, so it is up while the pointer rests on
            // the level 5 row.
            lesson.Screen.Lesson = ("LEVELS", Intro.Gear.LevelsLines(2, 2));
            lesson.Laid();
            var row = lesson.Words.First(w => w.Text == "LEVEL 5" && Inside(Box(w), lesson.Screen.GuidePanelForChecks, 1f));
            Widgets.ForgetTip();
            // Pointing at the same row with the lesson up must ask for no tooltip.
            lesson.Frame(new Vector2(row.X + 30, row.Y + 20));

            if (Widgets.TipAsked)
            {
                return Say("a row's tooltip was asked for while the lesson was up");
            }

            // A life-skill tile keeps its own tooltip, naming the skill.
            var tile = rig.Screen.TilesForChecks[3];
            // Tile 3 in grid order is Fishing.
            Widgets.ForgetTip();
            // Pointing at the tile's centre must ask for a tooltip.
            rig.Frame(new Vector2(tile.X + tile.W * 0.5f, tile.Y + tile.H * 0.5f));

            if (!Widgets.TipAsked)
            {
                return Say("a life-skill tile lost its tooltip");
            }

            rig.W.DrawTip(rig.Width, rig.Height);

            // The tile's tooltip must name Fishing at scale 2 in white.
            return rig.Words.Any(w => w.Text == PlayerAttributes.NameOf(Attribute.Fishing) && w.Scale == 2 && w.Colour == Widgets.White) ||
                   Say("the tile's tooltip does not name the skill");
        }
        finally
        {
            // Both pieces of tooltip state are reset, so no later check or screen starts with a
            // zero delay or a request held over.
            Widgets.TipDelay = wasDelay;
            Widgets.ForgetTip();
        }
    }

    /// <summary>A screen drawn into its own renderer, with a character and a canvas size.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// The widgets and the screen are built around this rig's own `Ui`, so reading back the
        /// renderer sees only this screen's output.
        /// </summary>
        public readonly Widgets W;
        public readonly LevelsScreen Screen;
        public readonly Player Player;
        public readonly int Width;
        public readonly int Height;
        /// <summary>
        /// The field initialiser runs before the constructor body, so `Ui` exists when `W` is made
        /// from it.
        /// </summary>
        public readonly UiRenderer Ui = new UiRenderer();

        /// <summary>
        /// A null player becomes a fresh `Player`; the canvas size is fixed for the rig's life.
        /// </summary>
        public Rig(Player? player = null, int width = 1920, int height = 1080)
        {
            W = new Widgets(Ui);
            Screen = new LevelsScreen(W);
            Player = player ?? new Player();
            Width = width;
            Height = height;
        }

        public void Frame(Vector2? mouse = null)
        {
            // Each frame starts the renderer afresh, so words and quads read afterwards belong to
            // this frame only.
            Ui.Begin(Width, Height);
            // With no mouse given, the pointer is at (-1, -1), off the canvas, so nothing is
            // hovered.
            W.BeginFrame(mouse ?? new Vector2(-1f, -1f));
            Screen.Draw(Width, Height, Player);
        }

        /// <summary>
        /// Draws two frames and returns the rig for chaining, so checks read the screen as drawn
        /// after it has been laid out once already.
        /// </summary>
        public Rig Laid()
        {
            Frame();
            Frame();
            return this;
        }

        /// <summary>
        /// Read back from the renderer on each access, so after another `Frame` it returns the new
        /// frame's words.
        /// </summary>
        public List<PhysicsSelfTest.Written> Words => PhysicsSelfTest.ReadBack(Ui);

        /// <summary>
        /// The renderer's queued quads, read on each access like `Words`.
        /// </summary>
        public List<UiRenderer.QueuedQuad> Quads => Ui.QueuedForChecks();
    }
}
