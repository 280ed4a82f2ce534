/*
 * Runs six checks on a title screen, driven only through widget clicks and the quads its renderer
 * queues. It prints pass or FAIL for each check and returns how many failed. Most checks sweep an
 * 8-pixel grid over a 1920 by 1080 canvas and reset the Title after every click that is taken, so
 * each click meets the same screen. LOAD GAME and SETTINGS raise no event, so a click is credited
 * to them when the save list or the settings page comes up. The scrim and the band rule are found
 * among the queued quads by cell, width, height and colour.
 */
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

// The title screen checked through its own clicks and the quads it queues: the column's buttons answer
// in order below the band's rule and clear of the canvas' foot, the scrim covers every row once and
// darkens downward, the settings page opens, answers and closes over the screen, and the save list pages.
// No draw and no GL are involved.
public static class TitleScreenSelfTest
{
    /// <summary>
    /// Grid 8 gives 240 by 135 = 32,400 clicks per sweep, and any measured span is only as fine as
    /// 8 pixels.
    /// </summary>
    private const int Width = 1920, Height = 1080, Grid = 8;

    // how close to the foot of the canvas the column's last button may still answer
    private const float FootAir = 24;

    public static int Run()
    {
        // Each Check adds 1 for a failure, so 0 means all six passed.
        int failures = 0;
        // For each button, the sweep records the highest and lowest grid row that pressed it.
        failures += Check("every button in the title screen's column answers, in order, below the band's rule and clear of the screen's foot", () =>
        {
            var title = new Title();
            var spans = new Dictionary<string, (float Top, float Bottom)>();
            title.Draw();
            float rule = BandRule(title.Ui);
            for (int y = 0; y < Height; y += Grid)
            {
                for (int x = 0; x < Width; x += Grid)
                {
                    string? pressed = title.Press(new Vector2(x, y));
                    if (pressed == null)
                    {
                        continue;
                    }

                    spans[pressed] = spans.TryGetValue(pressed, out (float Top, float Bottom) s)
                        ? (MathF.Min(s.Top, y), MathF.Max(s.Bottom, y)) : (y, y);
                    // The screen is reset and redrawn after every taken click, so a list or page
                    // that a click opened cannot cover the rest of the column.
                    title.Reset();
                    title.Draw();
                }
            }

            // Every column name must have answered before the spans are indexed by name below.
            List<string> missing = Column.Where(name => !spans.ContainsKey(name)).ToList();
            if (missing.Count > 0)
            {
                return Say("    nothing on the title screen answers as " + string.Join(", ", missing));
            }

            // The comparison is strict: each button's top row must lie below the previous button's
            // bottom row, so overlapping or reordered buttons fail.
            for (int i = 1; i < Column.Length; i++)
            {
                if (!(spans[Column[i]].Top > spans[Column[i - 1]].Bottom))
                {
                    return Say($"    {Column[i]} (from y {spans[Column[i]].Top:0}) does not stand under {Column[i - 1]} (to y {spans[Column[i - 1]].Bottom:0})");
                }
            }

            if (float.IsNaN(rule))
            {
                return Say("    the band has no rule across its top to measure the column against");
            }

            if (spans[Column[0]].Top < rule)
            {
                return Say($"    {Column[0]} answers at y {spans[Column[0]].Top:0}, above the band's rule at y {rule:0}");
            }

            float foot = spans[Column[^1]].Bottom;
            // The limit is 1080 - 24 = 1056. The form "condition || Say(...)" returns true when
            // the condition holds, and otherwise prints the reason and returns false.
            return foot <= Height - FootAir || Say($"    {Column[^1]} still answers at y {foot:0}, within {FootAir:0} of the foot of a {Height} canvas - the band has not grown to take the column");
        });
        failures += Check("the title screen's gradient lays one strip on every row it covers - none twice, none missed - clear at the top and darkening to the foot", () =>
        {
            var title = new Title();
            title.Draw();
            (int[] Rows, float[] Strength) scrim = Scrim(title.Ui);
            int[] rows = scrim.Rows;
            float[] strength = scrim.Strength;
            // top is the first row any strip covers. Every row from there to the canvas' last must
            // be covered exactly once, so the scrim has to reach the foot.
            int top = Array.FindIndex(rows, count => count > 0);
            if (top < 0)
            {
                return Say("    the title screen drew no scrim at all");
            }

            for (int y = top; y < Height; y++)
            {
                if (rows[y] != 1)
                {
                    return Say(rows[y] == 0 ? $"    row {y} of the scrim has nothing on it - a gap in the gradient" : $"    row {y} of the scrim is blended {rows[y]} times - a dark line across the gradient");
                }
            }

            for (int y = top + 1; y < Height; y++)
            {
                // The 0.0001 slack lets float rounding pass, while a real lightening still fails.
                if (strength[y] < strength[y - 1] - 0.0001f)
                {
                    return Say($"    the scrim lightens at row {y}, from {strength[y - 1]:0.000} to {strength[y]:0.000}");
                }
            }

            if (strength[top] > 0.05f)
            {
                return Say($"    the scrim starts at {strength[top]:0.00} - a hard edge, not a feather");
            }

            return strength[Height - 1] >= 0.85f || Say($"    the scrim is only {strength[Height - 1]:0.00} at the foot, under the controls");
        });
        failures += Check("SETTINGS on the title screen opens the settings page, and every setting on both tabs answers a click there", () =>
        {
            var title = new Title();
            if (!FindSettings(title))
            {
                return Say("    nothing on the title screen opens the settings page");
            }

            if (title.Page.Tab != SettingsTab.Graphics)
            {
                return Say($"    a new title screen opened its settings on {title.Page.Tab}, not GRAPHICS");
            }

            (var graphics, _) = SettingsTabsSelfTest.WithWaterOn(true, () => SweepPage(SettingsTab.Graphics));
            (var sound, _) = SweepPage(SettingsTab.Sound);
            // GRAPHICS is swept with water on. Because of &&, SOUND is judged only when GRAPHICS
            // held.
            return SettingsTabsSelfTest.Holds(graphics, "title screen's GRAPHICS",
                   [.. SettingsTabsSelfTest.GraphicsSettings, "TO SOUND", "BACK"])
               && SettingsTabsSelfTest.Holds(sound, "title screen's SOUND",
                   [.. SettingsTabsSelfTest.SoundSettings, "TO GRAPHICS", "BACK"]);
        });
        failures += Check("while the settings page is up over the title screen, nothing of the title screen answers a click", () =>
        {
            foreach (SettingsTab tab in new[] { SettingsTab.Graphics, SettingsTab.Sound })
            {
                // Only the second set matters here: the title screen buttons that a click reached
                // through the page.
                var (_, reached) = SweepPage(tab);
                if (reached.Count > 0)
                {
                    return Say($"    with the page up on {tab}, a click still reached the title screen's" +
                        $" {string.Join(", ", reached)}");
                }
            }

            return true;
        });
        failures += Check("BACK and Escape both close the page over the title screen and give its buttons back, and the page comes back on the tab it was left on", () =>
        {
            var title = new Title();
            title.Page.Open(SettingsTab.Sound);
            // BackOut stands for Escape. It must report true and leave the page closed, and a
            // second call with nothing up must report false.
            if (!title.Menu.BackOut() || title.Page.Showing)
            {
                return Say("    Escape did not close the settings page over the title screen");
            }

            if (title.Menu.BackOut())
            {
                return Say("    Escape with no page up claimed to have closed one");
            }

            // Answers leaves the screen as the NEW GAME click left it, and FindSettings then draws
            // and sweeps again from that state.
            if (!Answers(title, "NEW GAME"))
            {
                return Say("    after Escape, nothing on the title screen answers as NEW GAME");
            }

            // The page was opened on SOUND and then closed, so reopening must show SOUND: the page
            // keeps its tab across a close.
            if (!FindSettings(title) || title.Page.Tab != SettingsTab.Sound)
            {
                return Say("    left on SOUND, the page came back "
                    + (title.Page.Showing ? $"on {title.Page.Tab}" : "closed"));
            }

            title.Draw();
            // Clicks over the page until one closes it. A taken click that leaves the page up,
            // such as a setting or a tab switch, reopens SOUND and redraws, so each click meets
            // the same layout.
            for (int y = 0; y < Height && title.Page.Showing; y += Grid)
            {
                for (int x = 0; x < Width && title.Page.Showing; x += Grid)
                {
                    if (title.Widgets.Click(new Vector2(x, y)) && title.Page.Showing)
                    {
                        title.Page.Open(SettingsTab.Sound);
                        title.Draw();
                    }
                }
            }

            return title.Page.Showing
                ? Say("    nothing on the page over the title screen closes it")
                : Answers(title, "NEW GAME") || Say("    after BACK, nothing on the title screen answers as NEW GAME");
        });
        failures += Check("LOAD GAME TURNS ITS PAGES, newest first: every game a player keeps has a slot of its own and nothing is deleted, so a list of more than a page (twelve) has NEWER and OLDER, each row on any page loads its own save, the list opens on the newest page, and a list of a page or less has no pager", () =>
        {
            var title = new Title();
            string? loaded = null;
            title.Menu.LoadRequested += path => loaded = path;
            // With seventeen saves, page one should show saves 17 down to 6 and page two saves 5
            // down to 1.
            title.Menu.ShowSaves(MenuShot.Saves(17));
            title.Menu.BrowseSaves();
            title.Draw();
            List<int> first = Shown();
            // Shown sorts the numbers itself, so this compares which saves are listed, not the
            // order they are drawn in.
            if (!first.SequenceEqual(Enumerable.Range(6, 12).Reverse()))
            {
                return Say("    the first page lists " + string.Join(", ", first));
            }

            if (!Any("OLDER") || !Any("NEWER") || !Any("1 TO 12 OF 17"))
            {
                return Say("    the first page has no pager");
            }

            // NEWER on page 0 must leave SavePage at 0, just as OLDER on the last page must leave
            // it at 1.
            Turn("NEWER");
            if (title.Menu.SavePage != 0)
            {
                return Say("    NEWER on the newest page went somewhere");
            }

            Turn("OLDER");
            List<int> second = Shown();
            if (!second.SequenceEqual(Enumerable.Range(1, 5).Reverse()) || !Any("13 TO 17 OF 17"))
            {
                return Say("    the second page lists " + string.Join(", ", second));
            }

            Turn("OLDER");
            if (title.Menu.SavePage != 1)
            {
                return Say("    OLDER on the oldest page went somewhere");
            }

            loaded = null;
            title.Draw();
            // The click lands 8 right of and 4 below where the row's text starts, and that row
            // must load save_3.json.
            PhysicsSelfTest.Written row = Written().First(w => w.Text.StartsWith("SAVE 3 ", StringComparison.Ordinal));
            title.Widgets.Click(new Vector2(row.X + 8, row.Y + 4));
            if (loaded != "save_3.json")
            {
                return Say("    a row on the second page loaded " + (loaded ?? "nothing") + ", not save_3.json");
            }

            Turn("NEWER");
            if (!Shown().SequenceEqual(Enumerable.Range(6, 12).Reverse()))
            {
                return Say("    NEWER did not bring the first page back");
            }

            Turn("OLDER");
            Turn("BACK");
            if (title.Menu.Browsing)
            {
                return Say("    BACK did not close the list");
            }

            // After BACK, LOAD GAME must reopen on page 0, although page 1 was the last page
            // shown.
            Turn("LOAD GAME");
            if (!title.Menu.Browsing || title.Menu.SavePage != 0 || !Shown().SequenceEqual(Enumerable.Range(6, 12).Reverse()))
            {
                return Say("    LOAD GAME did not open on the newest page");
            }

            // Twelve saves fill exactly one page, so no pager should appear. Thirteen put one
            // save, number 1, on a second page.
            title.Menu.ShowSaves(MenuShot.Saves(12));
            title.Menu.BrowseSaves();
            title.Draw();
            if (Shown().Count != 12 || Any("OLDER") || Any("NEWER"))
            {
                return Say("    twelve games show a pager");
            }

            title.Menu.ShowSaves(MenuShot.Saves(13));
            title.Menu.BrowseSaves();
            title.Draw();
            if (Shown().Count != 12 || !Any("OLDER"))
            {
                return Say("    thirteen games show no pager");
            }

            Turn("OLDER");
            return Shown().SequenceEqual([1]) || Say("    the thirteenth game's page lists " + string.Join(", ", Shown()));

            // These local functions follow the return, and each call reads the text queued by the
            // latest Draw.
            List<PhysicsSelfTest.Written> Written() => PhysicsSelfTest.ReadBack(title.Ui);

            // A written text counts as a save row when it starts with "SAVE " and holds "LVL". Its
            // second space-separated word is parsed as the save number.
            List<int> Shown() => Written().Where(w => w.Text.StartsWith("SAVE ", StringComparison.Ordinal)
                && w.Text.Contains("LVL", StringComparison.Ordinal))
                .Select(w => int.Parse(w.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1])).OrderByDescending(n => n).ToList();

            bool Any(string text) => Written().Any(w => w.Text.Contains(text, StringComparison.Ordinal));

            Vector2 At(string text)
            {
                PhysicsSelfTest.Written w = Written().First(t => t.Text == text);
                return new Vector2(w.X + 8, w.Y + 4);
            }

            // Drawing before the click makes the widget exist to be clicked, and drawing after it
            // lets Written see the new state.
            void Turn(string text)
            {
                title.Draw();
                title.Widgets.Click(At(text));
                title.Draw();
            }
        });
        return failures;
    }

    // the title screen's column, top to bottom
    private static readonly string[] Column = ["CONTINUE", "NEW GAME", "LOAD GAME", "ONLINE", "CHARACTER", "SETTINGS", "QUIT"];

    // a title screen on a renderer of its own, with each of the menu's requests recorded under its button's name
    private sealed class Title
    {
        public readonly UiRenderer Ui = new();
        public readonly Widgets Widgets;
        public readonly SettingsPage Page;
        public readonly MainMenu Menu;
        /// <summary>
        /// Holds the button name of the last menu request, set by the handlers below and cleared by
        /// Reset and Press.
        /// </summary>
        public string? Heard;

        public Title()
        {
            Widgets = new Widgets(Ui);
            Page = new SettingsPage(Widgets) { UpscalerAvailable = true };
            SettingsTabsSelfTest.GiveMicrophones(Page);
            Menu = new MainMenu(Widgets, Page, OnlineUiSelfTest.QuietScreen(Widgets));
            Menu.NewGameRequested += () => Heard = "NEW GAME";
            Menu.OnlineRequested += () => Heard = "ONLINE";
            // A load request from the column is credited to CONTINUE. Check 6 listens to the same
            // event separately for the loaded path.
            Menu.LoadRequested += _ => Heard = "CONTINUE";
            Menu.CharacterRequested += () => Heard = "CHARACTER";
            Menu.QuitRequested += () => Heard = "QUIT";
            // Calling Reset here makes a new Title start with three saves listed and nothing open.
            Reset();
        }

        // back to a fresh screen: three saves listed, the online screen and the settings page closed, nothing heard
        public void Reset()
        {
            Menu.ShowSaves(MenuShot.Saves(3));
            Menu.CloseOnline();
            Page.Close();
            Heard = null;
        }

        public void Draw()
        {
            Ui.Begin(Width, Height);
            // The pointer is put at (-1, -1), off the canvas.
            Widgets.BeginFrame(new Vector2(-1, -1));
            Menu.Draw(Width, Height, "Upper Dunwood", 16, 384);
        }

        // the name of the button a click at this point pressed, "SOMETHING UNNAMED" for a click that was
        // taken but matched no button, or null when nothing took it
        public string? Press(Vector2 at)
        {
            Heard = null;
            // Both states are read before the click, so a change from off to on can be credited to
            // LOAD GAME or SETTINGS.
            bool browsing = Menu.Browsing;
            bool showing = Page.Showing;
            if (!Widgets.Click(at))
            {
                return null;
            }

            return Heard ?? (Menu.Browsing && !browsing ? "LOAD GAME" : Page.Showing && !showing ? "SETTINGS" : "SOMETHING UNNAMED");
        }
    }

    /// <summary>
    /// Returns true at the first grid point that presses the button, leaving the screen as that
    /// click left it. Other taken clicks reset the screen. FindSettings relies on this to find the
    /// page still up.
    /// </summary>
    private static bool Answers(Title title, string button)
    {
        title.Draw();
        for (int y = 0; y < Height; y += Grid)
        {
            for (int x = 0; x < Width; x += Grid)
            {
                string? pressed = title.Press(new Vector2(x, y));
                if (pressed == null)
                {
                    continue;
                }

                if (pressed == button)
                {
                    return true;
                }

                title.Reset();
                title.Draw();
            }
        }

        return false;
    }

    // clicks the column's SETTINGS, after which the settings page must be up
    private static bool FindSettings(Title title) => Answers(title, "SETTINGS") && title.Page.Showing;

    // clicks every grid point of the settings page on one tab, from a fresh screen after each click that was
    // taken; returns the settings and page controls that answered and the title screen's buttons a click reached
    private static (HashSet<string> Reached, HashSet<string> Heard) SweepPage(SettingsTab tab)
    {
        var title = new Title();
        string? setting = null;
        // Listen reports the name of each setting a click answers.
        SettingsTabsSelfTest.Listen(title.Page, name => setting = name);
        var reached = new HashSet<string>();
        var heard = new HashSet<string>();
        title.Page.Open(tab);
        title.Draw();
        for (int y = 0; y < Height; y += Grid)
        {
            for (int x = 0; x < Width; x += Grid)
            {
                setting = null;
                bool browsing = title.Menu.Browsing;
                // Press tells only whether the click was taken. setting, Heard and the states
                // after the click then tell what it did.
                if (title.Press(new Vector2(x, y)) != null)
                {
                    if (setting != null)
                    {
                        reached.Add(setting);
                    }

                    if (title.Heard is { } over)
                    {
                        heard.Add(over);
                    }

                    if (title.Menu.Browsing && !browsing)
                    {
                        heard.Add("LOAD GAME");
                    }

                    // A taken click that closes the page counts as BACK, and one that lands on the
                    // other tab counts as that tab's switch.
                    if (!title.Page.Showing)
                    {
                        reached.Add("BACK");
                    }
                    else if (title.Page.Tab != tab)
                    {
                        reached.Add(title.Page.Tab == SettingsTab.Sound ? "TO SOUND" : "TO GRAPHICS");
                    }

                    // Reset closes the page, so the tab is reopened and redrawn before the next
                    // grid point.
                    title.Reset();
                    title.Page.Open(tab);
                    title.Draw();
                }
            }
        }

        return (reached, heard);
    }

    // the rows a backdrop strip covers, counted and weighted, for the checks above
    private static (int[] Rows, float[] Strength) Scrim(UiRenderer ui)
    {
        var rows = new int[Height];
        var strength = new float[Height];
        // A quad counts as a strip only if it samples the same cell U as '\t', spans the whole
        // canvas width and has the scrim's RGB.
        float white = UiRenderer.CellU('\t');
        foreach (UiRenderer.QueuedQuad q in ui.QueuedForChecks())
        {
            if (q.U != white || q.X > 0 || q.X + q.W < Width || !InScrimColour(q.Colour))
            {
                continue;
            }

            for (int y = Math.Max(0, (int)MathF.Floor(q.Y)); y < Math.Min(Height, (int)MathF.Ceiling(q.Y + q.H)); y++)
            {
                // A row counts only when its centre, y + 0.5, falls inside [Y, Y + H). For
                // example, a strip at Y 10.6 of height 2 covers rows 11 and 12 but not 10, so
                // strips meeting at a fractional edge each count a row once.
                if (y + 0.5f >= q.Y && y + 0.5f < q.Y + q.H)
                {
                    rows[y]++;
                    // Alphas compose as stacked blends: two strips of alpha 0.5 on one row give 1
                    // - 0.5 × 0.5 = 0.75.
                    strength[y] = 1 - ((1 - strength[y]) * (1 - q.Colour.W));
                }
            }
        }

        return (rows, strength);
    }

    // the screen's band rule: the first full-width hairline not in the scrim's colour, which the column must stand under
    private static float BandRule(UiRenderer ui)
    {
        float white = UiRenderer.CellU('\t');
        foreach (UiRenderer.QueuedQuad q in ui.QueuedForChecks())
        {
            // H <= 1 picks out a hairline, and the colour test keeps a thin scrim strip from being
            // taken as the rule. The first such quad in queue order wins.
            if (q.U == white && q.X <= 0 && q.X + q.W >= Width && q.H <= 1 && !InScrimColour(q.Colour))
            {
                return q.Y;
            }
        }

        return float.NaN;
    }

    // the quad a backdrop strip is made of, on the colour the screen's scrim wears, at whatever strength
    private static bool InScrimColour(Vector4 c)
    {
        // Only RGB is compared, within 0.001, so the scrim's colour at any alpha matches.
        Vector4 scrim = MainMenu.ScrimColour(1);
        return MathF.Abs(c.X - scrim.X) <= 0.001f && MathF.Abs(c.Y - scrim.Y) <= 0.001f && MathF.Abs(c.Z - scrim.Z) <= 0.001f;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // A throw counts as a failure. The check's name is printed after any reason line the
            // test already gave.
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }

        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }
}
