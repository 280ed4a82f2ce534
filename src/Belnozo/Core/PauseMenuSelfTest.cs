/*
 * Runs the pause menu's self-tests and returns how many failed, printing a line for each check.
 * Rig builds a real PauseMenu over a UiRenderer and draws it once with no window. The checks read
 * back the queued quads and texts and compare them with ExpectedRows and with the layout's own
 * numbers (96 to the first row, 40 a step, 32-high buttons). Other checks read the game's source
 * files as plain text through SourceRoot, Source and Body, and look for exact lines and the order
 * they come in. The saving check writes real save files in a temporary folder and deletes it
 * afterwards. Each check runs through Check, which catches any throw, and Say prints a reason and
 * returns false so it can stand after an `||`.
 */
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The pause menu's checks: the rows the menu draws in every state a world can be in; the size of the
/// panel drawn for them, checked against the shell's own rows; what SOCIAL does; the question put up
/// before the server is left or the game is quit, in every state; and the leave's own frame.
///
/// A departure is walked with no window: its stages, the bar that never goes backwards and the plate
/// that lifts only off a full bar. The wiring of the leave and of the quit save is checked against the
/// game's own source, and the quit save is written through the game's slot and read back as CONTINUE
/// would read it.
/// </summary>
public static class PauseMenuSelfTest
{
    /// <summary>Checks the pause menu; number of failures.</summary>
    public static int Run()
    {
        // Each group returns its own count of failed checks, and the total is summed here. The
        // groups hold nothing in common in this class: each builds its own rigs and reads files
        // afresh, so their order only decides the order of the printed lines.
        int failures = 0;
        failures += RowChecks();
        failures += SocialChecks();
        failures += QuestionChecks();
        failures += LeaveWiringChecks();
        failures += SavingChecks();
        // One summary line after all five groups. The same count is returned so a caller can turn
        // it into an exit code.
        Console.WriteLine(failures == 0 ? "All pause menu checks passed." : $"{failures} pause menu check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Every row the menu should draw in a state, top to bottom: the tools, online, the server's Gamemaker,
    /// a quest on and a world boss's fight decide the optional rows (SOCIAL takes SAVE GAME's place online,
    /// LEAVE SERVER stands over QUIT TO DESKTOP online).
    /// </summary>
    private static List<string> ExpectedRows(bool tools, bool online, bool gamemaker, bool quest,
        bool bossFight)
    {
        // The portal row needs the build's tools, and then either single-player or the server's
        // Gamemaker. With tools on, online on and no Gamemaker, no portal row is expected.
        bool portal = tools && (!online || gamemaker);
        // Wandering rows, such as the teleport, need the tools and single-player. Online they
        // never appear, Gamemaker or not.
        bool wander = tools && !online;
        List<string> rows = ["BACK TO THE GAME"];
        // Online, SOCIAL takes the second place; otherwise SAVE GAME sits there. Every other row
        // keeps its place either way.
        rows.Add(online ? "SOCIAL" : "SAVE GAME");
        rows.Add("INVENTORY");
        if (portal) rows.Add("GAMEMAKERS PORTAL");
        rows.Add("REPORT THIS SPOT  F4");
        rows.Add("UNSTUCK");
        if (quest) rows.Add("ABANDON CURRENT QUEST");
        // The leave-fight row replaces the teleport row and does not add to it. For example, tools
        // off, single-player and a boss fight give neither row, because wander and online are both
        // false.
        if (bossFight && (wander || online)) rows.Add("LEAVE THE WORLD BOSS FIGHT");
        else if (wander) rows.Add("TELEPORT TO NEAREST VILLAGE");
        rows.Add("GAME SETTINGS");
        // LEAVE SERVER is added only online, and always just before QUIT TO DESKTOP, which is
        // always last.
        if (online) rows.Add("LEAVE SERVER");
        rows.Add("QUIT TO DESKTOP");
        return rows;
    }

    /// <summary>A menu over a world in this state, drawn once at a canvas size.</summary>
    private static Rig Stand(bool tools, bool online, bool gamemaker, bool quest, bool bossFight,
        int width = 1920, int height = 1080)
    {
        // The nested `Menu = { ... }` initializer sets properties on the PauseMenu that the
        // constructor already made, because the field is readonly and cannot be replaced. Width
        // and Height are plain fields and are set before the single draw.
        var rig = new Rig
        {
            Width = width,
            Height = height,
            Menu = { ToolsOffered = tools, Online = online, GamemakerOnline = gamemaker, QuestActive = quest, LeavesFight = bossFight },
        };
        // The rig is drawn once here, so every caller can read the queued quads and texts straight
        // away without a frame of its own.
        rig.Draw();
        return rig;
    }

    /// <summary>The menu standing over a world with these confirmed, drawn at a canvas size; kept to read back.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// Ui is created by its field initializer before the constructor body runs, so Widgets can
        /// wrap it there. All three share one renderer, and everything drawn can be read back from
        /// Ui.
        /// </summary>
        public readonly Widgets Widgets;
        public readonly PauseMenu Menu;
        public readonly UiRenderer Ui = new();

        public Rig()
        {
            Widgets = new Widgets(Ui);
            // The menu gets its own SettingsPage over the same Widgets, so whatever the settings
            // page draws lands in the same queue.
            Menu = new PauseMenu(Widgets, new SettingsPage(Widgets));
            // Each event adds one word to Heard. A check can then compare the whole sequence the
            // game would have been told, both what was told and how many times.
            Menu.ResumeRequested += () => Heard.Add("RESUME");
            Menu.SocialRequested += () => Heard.Add("SOCIAL");
            Menu.InventoryRequested += () => Heard.Add("INVENTORY");
            Menu.PortalRequested += () => Heard.Add("PORTAL");
            Menu.ReportRequested += () => Heard.Add("REPORT");
            Menu.UnstuckRequested += () => Heard.Add("UNSTUCK");
            Menu.AbandonRequested += () => Heard.Add("ABANDON");
            Menu.LeaveFightRequested += () => Heard.Add("LEAVE FIGHT");
            Menu.TeleportRequested += () => Heard.Add("TELEPORT");
            Menu.LeaveServerRequested += () => Heard.Add("LEAVE SERVER");
            Menu.QuitRequested += () => Heard.Add("QUIT");
        }

        /// <summary>
        /// The default canvas is 1920x1080. Stand passes other sizes through these two fields
        /// before the draw.
        /// </summary>
        public int Width = 1920, Height = 1080;
        public readonly List<string> Heard = new();

        public void Draw()
        {
            // The frame is begun at the rig's canvas size before the widgets and the menu draw
            // into it.
            Ui.Begin(Width, Height);
            // The point (-1, -1) lies outside the canvas, so it stands over no row while the menu
            // draws.
            Widgets.BeginFrame(new Vector2(-1f, -1f));
            Menu.Draw(Width, Height, new Player(), 0, 1f, 16, 384);
        }

        /// <summary>
        /// This is read back afresh on every access, so after another Draw it shows the new frame's
        /// texts.
        /// </summary>
        public List<PhysicsSelfTest.Written> Texts => PhysicsSelfTest.ReadBack(Ui);

        /// <summary>The panel drawn - the one exactly the height every row adds to - or null.</summary>
        public UiRenderer.QueuedQuad? Panel(float height) => Ui.QueuedForChecks()
            .Where(q => q.U == UiRenderer.CellU('\t') && MathF.Abs(q.W - 400f) < 0.01f && MathF.Abs(q.H - height) < 0.01f)
            .Select(q => (UiRenderer.QueuedQuad?)q).FirstOrDefault();

        /// <summary>The drawn row buttons, top to bottom (the 376-wide grey cells, not the panel's many lines).</summary>
        public List<UiRenderer.QueuedQuad> RowButtons() => Ui.QueuedForChecks()
            .Where(q => q.U == UiRenderer.CellU('\t') && MathF.Abs(q.W - 376f) < 0.01f && MathF.Abs(q.H - 32f) < 0.01f)
            .OrderBy(q => q.Y).ToList();

        /// <summary>Every row's label, top to bottom - the panel's texts at row size (scale 2), left of its middle.</summary>
        public List<string> Labels(float panelX) => Texts
            .Where(t => t.Scale == 2 && t.X < panelX + 100f).OrderBy(t => t.Y).Select(t => t.Text).ToList();

        /// <summary>Clicks at a point on the canvas.</summary>
        public bool Press(float x, float y) => Widgets.Click(new Vector2(x, y), false);

        /// <summary>Presses the drawn row with that label - wherever the panel put it.</summary>
        public bool PressRow(string label, float panelX)
        {
            // The label is looked up with the same filter Labels uses. A missing label leaves a
            // default entry whose Text is null.
            var row = Texts.FirstOrDefault(t => t.Scale == 2 && t.X < panelX + 100f && t.Text == label);
            // The click lands at the panel's middle (x + 200) and 7 below the label's top, inside
            // the 32-high button the label sits on. When the label is not drawn nothing is clicked
            // and false comes back.
            return row.Text is not null && Press(panelX + 200f, row.Y + 7f);
        }
    }

    private static int RowChecks()
    {
        int failures = 0;
        // Five two-way flags give 2^5 = 32 menus, and each one is stood up, read and compared.
        failures += Check("every combination of the build's tools x online x the server's Gamemaker x a quest on x a world boss's fight (32 menus): the rows as ruled, in order, and NONE of them a SAVE - no SAVE GAME, no SAVED - and no SAVED BY THE SERVER, anywhere on the menu", () =>
        {
            int combos = 0;
            foreach (var tools in new[] { true, false })
            foreach (var online in new[] { false, true })
            foreach (var gamemaker in new[] { false, true })
            foreach (var quest in new[] { false, true })
            foreach (var bossFight in new[] { false, true })
            {
                var rig = Stand(tools, online, gamemaker, quest, bossFight);
                // The layout is worked out on its own so that SmallWindow.Place gives the panel's
                // left edge, which Labels needs to pick the row texts.
                var layout = PauseMenu.LayoutFor(new PauseFacts(tools, online, gamemaker, quest, bossFight));
                var (x, _) = SmallWindow.Place(rig.Width, rig.Height, layout.PanelHeight);
                var expect = ExpectedRows(tools, online, gamemaker, quest, bossFight);
                var drawn = rig.Labels(x);
                string tag = $"tools {tools}, online {online}, gamemaker {gamemaker}, quest {quest}, boss {bossFight}";
                // The comparison is exact and in order. A row in the wrong place fails as surely
                // as a missing or extra one.
                if (!drawn.SequenceEqual(expect))
                    return Say($"    {tag}: the rows are [{string.Join(" | ", drawn)}], not [{string.Join(" | ", expect)}]");
                // Any drawn text containing SAVE fails, with one exception: exactly "SAVE GAME" in
                // single-player. "SAVED" fails anywhere, and so does SAVE GAME online.
                if (rig.Texts.Any(t => t.Text.Contains("SAVE", StringComparison.Ordinal)
                    && (t.Text != "SAVE GAME" || online != false)))
                    return Say($"    {tag}: the menu says SAVE somewhere it should not (SAVE GAME is single-player's alone)");
                combos++;
            }
            // The count guards against the loops walking fewer menus than the 32 the check names.
            return combos == 32 || Say($"    {combos} menus walked");
        });
        failures += Check("the panel is derived from its rows and the shell's own numbers: 96 to the first row, a step of 40 per row, 16 to the INTERFACE block and its 168, and one more step online for LEAVE SERVER over QUIT TO DESKTOP - the panel drawn is exactly that tall, every row inside it, the rows 40 apart and 32 high, the INTERFACE heading clear of the last row, the two foot rows 24 up from the foot, and the whole panel on the canvas (1920x1080 and a 1280x720 canvas)", () =>
        {
            foreach (var (width, height) in new[] { (1920, 1080), (1280, 720) })
            foreach (var tools in new[] { true, false })
            foreach (var online in new[] { false, true })
            foreach (var gamemaker in new[] { false, true })
            foreach (var quest in new[] { false, true })
            foreach (var bossFight in new[] { false, true })
            {
                var rig = Stand(tools, online, gamemaker, quest, bossFight, width, height);
                var layout = PauseMenu.LayoutFor(new PauseFacts(tools, online, gamemaker, quest, bossFight));
                // This counts only the rows laid from the top, leaving out the foot rows: QUIT,
                // and LEAVE SERVER when online. For tools on, single-player, no quest and no boss
                // fight, the nine expected rows give 8.
                int rows = ExpectedRows(tools, online, gamemaker, quest, bossFight).Count - 1 - (online ? 1 : 0);
                // For those 8 rows the height is 96 + 8*40 + 16 + 168 = 600. Online adds one more
                // step of 40 for the LEAVE SERVER foot row.
                float expectHeight = 96f + rows * 40f + 16f + 168f + (online ? 40f : 0f);
                string tag = $"{width}x{height}, tools {tools}, online {online}, gamemaker {gamemaker}, quest {quest}, boss {bossFight}";
                if (MathF.Abs(layout.PanelHeight - expectHeight) > 0.01f)
                    return Say($"    {tag}: the layout is {layout.PanelHeight} tall, the rows make {expectHeight}");
                // The property pattern both tests for a drawn panel and binds it. A layout height
                // that nothing was drawn at fails here.
                if (rig.Panel(layout.PanelHeight) is not { } panel)
                    return Say($"    {tag}: no panel {layout.PanelHeight} tall was drawn");
                // The whole panel must lie within the canvas at both sizes, so a tall online menu
                // on the 1280x720 canvas is checked as well.
                if (panel.Y < 0f || panel.Y + panel.H > height || panel.X < 0f || panel.X + panel.W > width)
                    return Say($"    {tag}: the panel is off the canvas ({panel.X},{panel.Y} {panel.W}x{panel.H})");
                var buttons = rig.RowButtons();
                // The top rows, plus QUIT, plus LEAVE SERVER when online, is the number of
                // 376-wide buttons expected.
                int rowCount = rows + 1 + (online ? 1 : 0);
                if (buttons.Count != rowCount) return Say($"    {tag}: {buttons.Count} row buttons drawn, {rowCount} expected");
                for (int i = 0; i < buttons.Count; i++)
                {
                    // Top rows are measured down from the panel's top; foot rows are measured up
                    // from its bottom. For 9 buttons offline, the last (i = 8) is expected at
                    // panel.Y + 600 - 24 - 32 = panel.Y + 544. Online, the one before it is 40
                    // higher.
                    float expectY = i < rows ? panel.Y + 96f + i * 40f : panel.Y + panel.H - 24f - 32f - (buttons.Count - 1 - i) * 40f;
                    if (MathF.Abs(buttons[i].Y - expectY) > 0.01f)
                        return Say($"    {tag}: row {i} stands at {buttons[i].Y - panel.Y}, not {expectY - panel.Y} down the panel");
                    if (buttons[i].Y < panel.Y || buttons[i].Y + buttons[i].H > panel.Y + panel.H)
                        return Say($"    {tag}: row {i} is outside the panel");
                }
                var heading = rig.Texts.FirstOrDefault(t => t.Text == "INTERFACE");
                if (heading.Text is null) return Say($"    {tag}: no INTERFACE heading");
                // This is the bottom of the last top row. The INTERFACE heading must stand more
                // than 8 below it and exactly at the layout's InterfaceTop. That second comparison
                // is an exact float match.
                float lastRow = buttons[rows - 1].Y + buttons[rows - 1].H;
                if (heading.Y <= lastRow + 8f || heading.Y - panel.Y != layout.InterfaceTop)
                    return Say($"    {tag}: the INTERFACE heading stands at {heading.Y - panel.Y}, the layout says {layout.InterfaceTop}, the last row ends at {lastRow - panel.Y}");
                var hint = rig.Texts.FirstOrDefault(t => t.Text.StartsWith("ESC BACK", StringComparison.Ordinal));
                // The key hint must end no lower than the top of the first foot row
                // (buttons[rows]), so the two cannot overlap.
                if (hint.Text is null || hint.Bottom > buttons[rows].Y)
                    return Say($"    {tag}: the key hint runs into the foot rows");
            }
            return true;
        });
        failures += Check("the free demo's menu is the same menu without the Gamemaker's two rows (no Portal, no teleport), the panel closed up round them - and online it has SOCIAL and LEAVE SERVER all the same", () =>
        {
            // All three menus have no quest and no boss fight, so the portal and teleport rows are
            // the only differences between demo and play.
            var demo = Stand(tools: false, online: false, gamemaker: false, quest: false, bossFight: false);
            var online = Stand(tools: false, online: true, gamemaker: false, quest: false, bossFight: false);
            var play = Stand(tools: true, online: false, gamemaker: false, quest: false, bossFight: false);
            float h1 = PauseMenu.LayoutFor(new PauseFacts(false, false, false, false, false)).PanelHeight;
            float h2 = PauseMenu.LayoutFor(new PauseFacts(true, false, false, false, false)).PanelHeight;
            // Turning the tools on offline adds the portal and teleport rows, so the full menu
            // must be exactly 2 * 40 = 80 taller than the demo.
            if (h2 - h1 != 80f) return Say($"    the demo is {h1} tall, the full menu {h2}: two rows are not 80 apart");
            float demoX = SmallWindow.Place(1920, 1080, h1).X;
            float onlineX = SmallWindow.Place(1920, 1080, PauseMenu.LayoutFor(new PauseFacts(false, true, false, false, false)).PanelHeight).X;
            string[] demoRows = ["BACK TO THE GAME", "SAVE GAME", "INVENTORY", "REPORT THIS SPOT  F4", "UNSTUCK", "GAME SETTINGS", "QUIT TO DESKTOP"];
            string[] onlineRows = ["BACK TO THE GAME", "SOCIAL", "INVENTORY", "REPORT THIS SPOT  F4", "UNSTUCK", "GAME SETTINGS", "LEAVE SERVER", "QUIT TO DESKTOP"];
            // `&&` binds tighter than `||`, so Say runs only when one of the three conditions
            // fails. The third condition checks that a single-player build with tools shows
            // neither online row.
            return demo.Labels(demoX).SequenceEqual(demoRows) && online.Labels(onlineX).SequenceEqual(onlineRows)
                && !play.Texts.Any(t => t.Text is "SOCIAL" or "LEAVE SERVER")
                || Say($"    the demo shows [{string.Join(" | ", demo.Labels(demoX))}], online [{string.Join(" | ", online.Labels(onlineX))}]");
        });
        failures += Check("single-player has neither SOCIAL nor LEAVE SERVER in any state (a flag the game sets only online gives the row, never a build or a quest or a fight), and the rows' order is: BACK first, SOCIAL straight under it, the foot's LEAVE SERVER straight over QUIT TO DESKTOP", () =>
        {
            foreach (var tools in new[] { true, false })
            foreach (var quest in new[] { false, true })
            foreach (var bossFight in new[] { false, true })
            {
                // The server's Gamemaker is held off here. Single-player never shows it, and the
                // portal rule already ignores it offline.
                var rig = Stand(tools, false, false, quest, bossFight);
                var layout = PauseMenu.LayoutFor(new PauseFacts(tools, false, false, quest, bossFight));
                float x = SmallWindow.Place(1920, 1080, layout.PanelHeight).X;
                var drawn = rig.Labels(x);
                if (drawn.Contains("SOCIAL") || drawn.Contains("LEAVE SERVER"))
                    return Say($"    single-player (tools {tools}, quest {quest}, boss {bossFight}) has an online row: {string.Join(" | ", drawn)}");
                // The layout's own flag is checked alongside the drawn labels, so a foot row kept
                // in the height but not drawn would also fail.
                if (layout.LeaveServer)
                    return Say("    the single-player layout asks for a LEAVE SERVER foot row");
            }
            // Every flag is on at once, so every optional row is drawn, and the check pins only
            // the two rows at each end.
            var both = Stand(true, true, true, true, true);
            var online2 = PauseMenu.LayoutFor(new PauseFacts(true, true, true, true, true));
            float x2 = SmallWindow.Place(1920, 1080, online2.PanelHeight).X;
            var drawn2 = both.Labels(x2);
            return drawn2[0] == "BACK TO THE GAME" && drawn2[1] == "SOCIAL"
                && drawn2[^2] == "LEAVE SERVER" && drawn2[^1] == "QUIT TO DESKTOP"
                || Say($"    the online menu runs [{string.Join(" | ", drawn2)}]");
        });
        failures += Check("ABANDON CURRENT QUEST is offered only with a quest on, never in the boat intro and never under a cutscene's hold - as before - and it asks first; UNSTUCK counts its cooldown down and is greyed while it does", () =>
        {
            // A quest on, nothing else: the row is there.
            var rig = new Rig();
            // Only QuestActive is set, so every other flag is whatever a new PauseMenu starts
            // with.
            rig.Menu.QuestActive = true;
            rig.Draw();
            float x = SmallWindow.Place(1920, 1080, PauseMenu.LayoutFor(new PauseFacts(true, false, false, true, false)).PanelHeight).X;
            if (!rig.Labels(x).Contains("ABANDON CURRENT QUEST")) return Say("    a quest on and no ABANDON CURRENT QUEST");

            // The boat intro: the row is not offered.
            rig.Menu.IntroOn = true;
            rig.Draw();
            // The panel's x is worked out again for a menu with no quest row, because the intro
            // hides that row and the panel's height changes with it.
            x = SmallWindow.Place(1920, 1080, PauseMenu.LayoutFor(new PauseFacts(true, false, false, false, false)).PanelHeight).X;
            if (rig.Labels(x).Contains("ABANDON CURRENT QUEST")) return Say("    the boat intro offers ABANDON CURRENT QUEST");

            // A cutscene's hold refuses it too.
            rig.Menu.IntroOn = false;
            rig.Menu.StoryHolds = true;
            rig.Draw();
            // The x from the intro case is reused, since the hold also leaves the quest row out.
            if (rig.Labels(x).Contains("ABANDON CURRENT QUEST")) return Say("    a cutscene's hold offers ABANDON CURRENT QUEST");

            // UNSTUCK counting its cooldown down, on the row itself.
            rig.Menu.StoryHolds = false;
            // A wait of 7 seconds must show on the row as a label starting with "UNSTUCK - READY
            // IN 7 S".
            rig.Menu.UnstuckWait = 7f;
            rig.Draw();
            return rig.Labels(x).Any(l => l.StartsWith("UNSTUCK - READY IN 7 S", StringComparison.Ordinal))
                || Say("    UNSTUCK does not count its cooldown on the row");
        });
        return failures;
    }

    private static int SocialChecks()
    {
        int failures = 0;
        failures += Check("SOCIAL stands straight under BACK TO THE GAME online - where SAVE GAME stood - in the SOCIAL tab's own word and mark (Icon.People), and pressing it tells the game, once, and nothing else", () =>
        {
            var rig = Stand(tools: true, online: true, gamemaker: false, quest: false, bossFight: false);
            var layout = PauseMenu.LayoutFor(new PauseFacts(true, true, false, false, false));
            // The panel's top is kept as well as its x. The second row's place and the mark's
            // corner are both measured from them.
            var (x, top) = SmallWindow.Place(1920, 1080, layout.PanelHeight);

            // The tab this row is: the SOCIAL window as the player chrome rules it.
            var chromeTabs = (System.Collections.IEnumerable?)typeof(PlayerChrome).GetField("TabsWithSocial",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
            // Reflection reads the private static field TabsWithSocial. A rename leaves it null,
            // and the check fails with its own message instead of throwing.
            if (chromeTabs is null) return Say("    the player chrome no longer lists its tabs as TabsWithSocial");
            (PlayerTab, string Label, Icon Mark)? social = null;
            // Each entry is cast to a three-part tuple. An entry of another shape throws
            // InvalidCastException, which Check catches and reports as a failure.
            foreach ((PlayerTab, string, Icon) entry in chromeTabs)
            {
                var (tab, label, mark) = entry;
                if (tab == PlayerTab.Social) social = (tab, label, mark);
            }
            if (social is not { } chrome) return Say("    the player chrome has no SOCIAL tab");
            if (chrome.Label != "SOCIAL" || chrome.Mark != Icon.People)
                return Say($"    the SOCIAL tab is '{chrome.Label}' with {chrome.Mark}, the menu's row says '{"SOCIAL"}' with Icon.People");

            // The row stands straight under BACK TO THE GAME, on the button SAVE GAME had.
            var buttons = rig.RowButtons();
            // The second button must start at top + 96 + 40, the place SAVE GAME has in
            // single-player.
            if (buttons.Count < 2 || MathF.Abs(buttons[1].Y - (top + 96f + 40f)) > 0.01f)
                return Say("    SOCIAL is not the second row, straight under BACK TO THE GAME");

            // Its mark: the SOCIAL tab's own icon, at the row's own place.
            var ui = new UiRenderer();
            // The People icon is drawn alone on a fresh renderer, so its quads are all the icon's.
            // They are then matched, square by square, against what the menu drew in the same
            // 12-pixel box.
            ui.Begin(1920, 1080);
            // The mark's corner is 12 from the panel's edge to the button, then 12 into the
            // button, and 10 down from the button's top.
            float markX = x + 12f + 12f, markY = buttons[1].Y + 10f;
            Icons.Draw(ui, Icon.People, markX, markY, 12f, Widgets.White);
            var expect = ui.QueuedForChecks()
                .Select(q => (q.X, q.Y, q.W, q.H, q.Colour)).OrderBy(q => q.Y).ThenBy(q => q.X).ToList();
            var drawn = rig.Ui.QueuedForChecks().Where(q => InMark(q, markX, markY))
                .Select(q => (q.X, q.Y, q.W, q.H, q.Colour)).OrderBy(q => q.Y).ThenBy(q => q.X).ToList();
            // An empty expectation would match an empty selection, so a count of 0 is refused
            // before the sequences are compared.
            if (expect.Count == 0 || !drawn.SequenceEqual(expect))
                return Say($"    the row's mark is not the SOCIAL tab's: {drawn.Count} squares drawn, the icon makes {expect.Count}");

            // Pressing it is SOCIAL's press: ask the game to open the window, tell it nothing else.
            if (!rig.PressRow("SOCIAL", x)) return Say("    pressing SOCIAL answered nothing");
            // Heard must be exactly one "SOCIAL": no second signal, and no other event raised
            // alongside it.
            return rig.Heard.SequenceEqual(["SOCIAL"])
                || Say($"    pressing SOCIAL told the game [{string.Join(", ", rig.Heard)}]");
        });
        failures += Check("SOCIAL is greyed under a cutscene's or a lesson's hold (as INVENTORY is - the O key is refused there too) and presses nothing; the same rows around it are untouched", () =>
        {
            var rig = new Rig();
            rig.Menu.Online = true;
            rig.Menu.StoryHolds = true;
            rig.Draw();
            float x = SmallWindow.Place(1920, 1080, PauseMenu.LayoutFor(new PauseFacts(true, true, false, false, false)).PanelHeight).X;
            // The three presses run in order on the one frame drawn under the hold. SOCIAL and
            // INVENTORY must refuse, while BACK TO THE GAME must still answer.
            bool social = rig.PressRow("SOCIAL", x), inventory = rig.PressRow("INVENTORY", x), resume = rig.PressRow("BACK TO THE GAME", x);
            return !social && !inventory && resume && rig.Heard.SequenceEqual(["RESUME"])
                || Say($"    under a hold SOCIAL answered {social}, INVENTORY {inventory}, BACK {resume}: heard [{string.Join(", ", rig.Heard)}]");
        });
        failures += Check("the game opens the SOCIAL tab from the menu as the O key does - the online world in play and no scene, cutscene or lesson holding the captain - through OpenScreen (which shuts a single-player game's tab); the menu's hint names O", () =>
        {
            // Source returns an empty string for a missing file, so every Has against it comes
            // back false rather than throwing.
            string game = Source("Core", "Game.cs");
            string session = Source("Core", "GameGroups.cs");

            // The menu's signal is handled by the game, not the menu.
            bool handled = Has(game, "_pause.SocialRequested += OpenSocialFromMenu;");

            // The handler calls the same open the O key does: the same conditions guard it...
            bool openInPlay = Has(session, "private void OpenSocialFromMenu()\n    {\n        if (!Online || !OnlineInPlay || StoryHoldsControls) return;\n\n        OpenScreen(Screen.Social);\n    }");
            bool keyConditions = Has(session, "if (!Online || !OnlineInPlay) return;\n\n        if (_screen == Screen.Social) CloseScreen();");
            bool shuts = Has(game, "if (!Online && screen == Screen.Social) return;");

            // ...and the hint in that corner names O.
            var hints = PauseMenuSelfTest.Stand(true, true, false, false, false, 1920, 1080).Texts
                .Where(t => t.Scale == 1).Select(t => t.Text).ToList();
            bool hintNamesO = hints.Contains("ESC BACK") && hints.Contains("TAB INVENTORY") && hints.Contains("O SOCIAL");

            return handled && openInPlay && keyConditions && shuts && hintNamesO
                || Say($"    the menu's SOCIAL is not wired as the O key is: handler {handled}, opens {openInPlay}, the key's own conditions {keyConditions}, shut single-player {shuts}, hint names O {hintNamesO}");
        });
        return failures;
    }

    /// <summary>Every world the question speaks of, online and alone, one at a time and all at once.</summary>
    private static IEnumerable<PauseWorld> EveryWorld(bool online)
    {
        // Thirteen worlds: plain, each single state, then four mixtures. These are fight with a
        // hosted or helped quest in a group, a boss's ally in a group, and a hosted quest in a
        // dungeon with a group.
        yield return new PauseWorld { Online = online };
        yield return new PauseWorld { Online = online, Fight = true };
        yield return new PauseWorld { Online = online, Scene = true };
        yield return new PauseWorld { Online = online, Boss = WorldBossRole.Captain };
        yield return new PauseWorld { Online = online, Boss = WorldBossRole.Ally };
        yield return new PauseWorld { Online = online, Party = GqRole.Host };
        yield return new PauseWorld { Online = online, Party = GqRole.Member };
        yield return new PauseWorld { Online = online, InGroup = true };
        yield return new PauseWorld { Online = online, InDungeon = true };
        yield return new PauseWorld { Online = online, Fight = true, Party = GqRole.Host, InGroup = true };
        yield return new PauseWorld { Online = online, Fight = true, Party = GqRole.Member, InGroup = true };
        yield return new PauseWorld { Online = online, Boss = WorldBossRole.Ally, InGroup = true };
        yield return new PauseWorld { Online = online, InDungeon = true, Party = GqRole.Host, InGroup = true };
    }

    private static int QuestionChecks()
    {
        int failures = 0;
        failures += Check("LEAVE THE SERVER? says what happens in every state: the main menu and the server keeping the character always; a scripted fight is put back to where it began with what was carried then; some other scene is left where it began; a world boss's fight is over for an ally and for everyone for its captain; a group quest ends for everyone when hosted and is left when helped; a dungeon is left at its door; the group is left - and nothing it does not do", () =>
        {
            // The plain online leave must name the main menu and the server keeping the character,
            // and must mention none of the words for the states below.
            var plain = LeaveText(new PauseWorld { Online = true });
            if (!plain.Contains("MAIN MENU") || !plain.Contains("THE SERVER KEEPS YOUR CHARACTER"))
                return Say($"    the plain question says: {plain}");
            foreach (var why in new[] { "FIGHT", "SCENE", "BOSS", "QUEST", "DUNGEON", "GROUP" })
                if (plain.Contains(why, StringComparison.Ordinal)) return Say($"    the plain question mentions {why}: {plain}");

            var fight = LeaveText(new PauseWorld { Online = true, Fight = true });
            if (!fight.Contains("THE FIGHT IS ON") || !fight.Contains("WHERE YOU STOOD BEFORE IT BEGAN")
                || !fight.Contains("WITH WHAT YOU CARRIED THEN")) return Say($"    a fight left says: {fight}");

            var scene = LeaveText(new PauseWorld { Online = true, Scene = true });
            // A scene that is not a fight must not mention what was carried, because only a fight
            // puts the captain back with its old kit.
            if (!scene.Contains("A SCENE OF THE STORY IS ON") || !scene.Contains("WHERE IT BEGAN")
                || scene.Contains("CARRIED")) return Say($"    a scene left says: {scene}");

            var captain = LeaveText(new PauseWorld { Online = true, Boss = WorldBossRole.Captain });
            var ally = LeaveText(new PauseWorld { Online = true, Boss = WorldBossRole.Ally });
            if (!captain.Contains("ENDS FOR EVERYONE IN IT") || !captain.Contains("WITH WHAT YOU CARRIED THEN"))
                return Say($"    the boss's captain is told: {captain}");
            // The ally is told the fight is over for them alone, so EVERYONE must not appear. Both
            // roles are told they keep what they carried then.
            if (!ally.Contains("IS OVER FOR YOU") || ally.Contains("EVERYONE") || !ally.Contains("WITH WHAT YOU CARRIED THEN"))
                return Say($"    the boss's ally is told: {ally}");

            var host = LeaveText(new PauseWorld { Online = true, Party = GqRole.Host });
            var helper = LeaveText(new PauseWorld { Online = true, Party = GqRole.Member });
            if (!host.Contains("YOU HOST A GROUP QUEST") || !host.Contains("ENDS FOR EVERYONE IN IT"))
                return Say($"    a quest's host is told: {host}");
            if (!helper.Contains("YOU LEAVE THE GROUP QUEST YOU ARE HELPING WITH") || helper.Contains("EVERYONE"))
                return Say($"    a quest's helper is told: {helper}");

            var dungeon = LeaveText(new PauseWorld { Online = true, InDungeon = true });
            if (!dungeon.Contains("YOU ARE IN A DUNGEON") || !dungeon.Contains("AT ITS DOOR"))
                return Say($"    a dungeon left says: {dungeon}");

            var group = LeaveText(new PauseWorld { Online = true, InGroup = true });
            if (!group.Contains("YOU ALSO LEAVE YOUR GROUP")) return Say($"    a group left says: {group}");

            // A boss fight has words of its own, and must not be told as a scripted fight or a
            // scene as well.
            if (captain.Contains("THE FIGHT IS ON") || ally.Contains("THE FIGHT IS ON") || captain.Contains("A SCENE"))
                return Say("    a world boss's fight is also told as a scripted fight or a scene");

            // The whole of it, in order.
            var whole = LeaveText(new PauseWorld { Online = true, Fight = true, Party = GqRole.Host, InDungeon = true, InGroup = true });
            // The search resumes from where the last part was found, so the five parts must appear
            // in this order. If a part appears only before the previous one, IndexOf returns -1
            // and the check fails.
            int at = 0;
            foreach (var part in new[] { "MAIN MENU", "THE FIGHT IS ON", "YOU HOST A GROUP QUEST", "YOU ARE IN A DUNGEON", "YOU ALSO LEAVE YOUR GROUP" })
            {
                int found = whole.IndexOf(part, at, StringComparison.Ordinal);
                if (found < 0) return Say($"    the whole of it says: {whole}");
                at = found;
            }
            return true;
        });
        failures += Check("QUIT? says what it does: online, the same as the leave (the server keeps the character, and the state's own words); single-player, that the game is SAVED FOR YOU as you quit - and where a game is NOT saved (inside a dungeon, in a world boss's fight) where it comes back; a scripted fight is put back to where it began; the old 'unsaved progress will be lost' is gone", () =>
        {
            // `default` is a PauseWorld with every state off and Online false. The plain
            // single-player quit must be this one sentence exactly.
            var plain = QuitText(default);
            if (plain != "YOUR GAME IS SAVED FOR YOU AS YOU QUIT.") return Say($"    a plain quit says: {plain}");
            var dungeon = QuitText(new PauseWorld { InDungeon = true });
            if (!dungeon.Contains("NOT SAVED INSIDE A DUNGEON") || !dungeon.Contains("AT ITS DOOR") || dungeon.Contains("IS SAVED FOR YOU"))
                return Say($"    a quit in a dungeon says: {dungeon}");
            var boss = QuitText(new PauseWorld { Boss = WorldBossRole.Captain });
            if (!boss.Contains("NOT SAVED IN A WORLD BOSS FIGHT") || !boss.Contains("LAST AUTOSAVE") || boss.Contains("IS SAVED FOR YOU"))
                return Say($"    a quit in a world boss's fight says: {boss}");
            var fight = QuitText(new PauseWorld { Fight = true });
            if (!fight.Contains("SAVED FOR YOU") || !fight.Contains("WHERE YOU STOOD BEFORE IT BEGAN"))
                return Say($"    a quit in a fight says: {fight}");
            // An online quit uses the leave's words: the server keeps the character, and the
            // fight, group and helped-quest lines all appear. There is no single-player SAVED FOR
            // YOU.
            var online = QuitText(new PauseWorld { Online = true, Fight = true, InGroup = true, Party = GqRole.Member });
            if (!online.Contains("THE SERVER KEEPS YOUR CHARACTER") || online.Contains("SAVED FOR YOU")
                || !online.Contains("WHERE YOU STOOD BEFORE IT BEGAN") || !online.Contains("YOU ALSO LEAVE YOUR GROUP")
                || !online.Contains("YOU LEAVE THE GROUP QUEST"))
                return Say($"    an online quit says: {online}");
            // Both menu source files are searched for the old warning, so it cannot remain in
            // either the menu or its word list.
            return !Source("Core", "PauseMenu.cs").Contains("UNSAVED PROGRESS", StringComparison.Ordinal)
                && !Source("Core", "PauseWords.cs").Contains("UNSAVED PROGRESS", StringComparison.Ordinal)
                || Say("    the quit question still threatens unsaved progress");
        });
        failures += Check("every word of every question and row is one the font can draw (no ampersand, no quotation mark, no lower case), every line is at most 62 glyphs, the wrap loses and adds nothing, and no state needs more than the shell's room: the question's panel is never under 220, on the 4-pixel grid, and its last line stands clear of the buttons", () =>
        {
            foreach (var text in new[] { "SOCIAL", "LEAVE SERVER", "QUIT TO DESKTOP", "LEAVE THE SERVER?", "LEAVE", "QUIT?", "QUIT TO DESKTOP", "CANCEL" })
                if (!FontDraws(text)) return Say($"    the font cannot draw '{text}'");

            // Every state's question and its row's words, online and alone.
            foreach (var online in new[] { false, true })
            foreach (var world in EveryWorld(online))
            {
                // The leave question is only put up online, so `with` copies each world with
                // Online forced to true. The quit words are asked for the world as it is.
                foreach (var lines in new[] { PauseWords.Quit(world), PauseWords.Leave(world with { Online = true }) })
                {
                    foreach (var text in lines)
                    {
                        if (!FontDraws(text)) return Say($"    the font cannot draw: {text}");
                        // Each paragraph is wrapped to at most 62 characters per line, the width
                        // of a row in the question's shell.
                        var rows = PauseWords.Wrap(text, 62);
                        if (rows.Any(l => l.Length > 62))
                            return Say($"    a line is wider than the shell's row: {text}");
                        // Joining the wrapped lines with single spaces must give back the original
                        // text, so the wrap may break only at single spaces, dropping nothing and
                        // adding nothing.
                        if (string.Join(" ", rows) != text) return Say($"    the wrap changed the words: {text}");
                    }
                    // The panel's height is a whole number of 4-pixel cells, never under 220.
                    float paper = PauseMenu.QuestionHeight(lines);
                    // The panel must be a whole number of 4-pixel cells and at least 220 tall.
                    // 222, for example, fails on both counts.
                    if (paper < 220f || paper % 4f != 0f) return Say($"    a question's panel is {paper} tall");
                    // And the last line stands clear of the buttons: title bottom, lines, button top.
                    int lineCount = lines.Sum(p => PauseWords.Wrap(p, 62).Count);
                    // Text starts 64 down, each wrapped line takes 14, and each gap between
                    // paragraphs takes 8. Two paragraphs wrapping to three lines end at 64 + 42 +
                    // 8 = 114.
                    float lastLine = 64f + lineCount * 14f + (lines.Count - 1) * 8f;
                    // The text must end at least 8 above the buttons' top, which is 24 + 32 up
                    // from the panel's bottom. For a 220 panel that limit is 220 - 64 = 156.
                    if (lastLine > paper - 24f - 32f - 8f)
                        return Say($"    the last line runs into the buttons: {lastLine} against {paper - 24f - 32f}");
                }
            }
            return true;
        });
        failures += Check("the question is drawn: LEAVE THE SERVER? with its words, then LEAVE and CANCEL - the confirm first, CANCEL beside it; QUIT? the same shell with QUIT TO DESKTOP and CANCEL; the question is the whole screen (no row under it answers)", () =>
        {
            var rig = new Rig();
            rig.Menu.Online = true;
            rig.Menu.Situation = new PauseWorld { Online = true, Fight = true, InGroup = true };
            // AskToLeave comes before the draw, so this frame draws the question instead of the
            // rows.
            rig.Menu.AskToLeave();
            rig.Draw();

            var lines = PauseWords.Leave(rig.Menu.Situation);
            float paper = PauseMenu.QuestionHeight(lines);
            var (x, top) = SmallWindow.Place(1920, 1080, paper);
            if (rig.Panel(paper) is null) return Say("    no panel of the question's height was drawn");
            var texts = rig.Texts;
            if (!texts.Any(t => t.Text == "LEAVE THE SERVER?" && t.Scale == 3))
                return Say("    no LEAVE THE SERVER? title");
            // Each wrapped line must sit exactly at x + 12. The first starts 64 below the panel's
            // top, with 14 a line and an extra 8 between paragraphs, as in the room check above.
            float lineY = top + 64f;
            for (int part = 0; part < lines.Count; part++)
            {
                if (part > 0) lineY += 8f;
                foreach (var row in PauseWords.Wrap(lines[part], 62))
                {
                    if (!texts.Any(t => t.Text == row && MathF.Abs(t.Y - lineY) < 0.01f && MathF.Abs(t.X - (x + 12f)) < 0.01f))
                        return Say($"    the line '{row}' is not drawn at {lineY - top}");
                    lineY += 14f;
                }
            }
            // With the rows hidden, the only scale-2 texts are the two answers. Ordering them by x
            // puts the confirm on the left and CANCEL on the right.
            var answers = texts.Where(t => t.Scale == 2).OrderBy(t => t.X).Select(t => t.Text).ToList();
            if (!answers.SequenceEqual(["LEAVE", "CANCEL"])) return Say($"    the answers are [{string.Join(", ", answers)}]");
            // The question stood alone: none of the menu's rows is drawn while it is up.
            if (texts.Any(t => t.Text is "BACK TO THE GAME" or "SOCIAL"))
                return Say("    the menu's rows are drawn under the question");

            var quit = new Rig();
            quit.Menu.AskToQuit();
            quit.Draw();
            // The quit rig's Situation was never set, so its question is the plain one asked of
            // `default`, and its height is worked out from that.
            var quitHeight = PauseMenu.QuestionHeight(PauseWords.Quit(default));
            var quitTop = SmallWindow.Place(1920, 1080, quitHeight).Y;
            // Only texts from the buttons' top (24 + 32 above the panel's bottom) down to the
            // bottom are taken, which keeps the answers apart from the question's lines.
            var quitBottom = quit.Texts.Where(t => t.Y >= quitTop + quitHeight - 24f - 32f
                && t.Y < quitTop + quitHeight).OrderBy(t => t.X).Select(t => t.Text).ToList();
            if (!quit.Texts.Any(t => t.Text == "QUIT?" && t.Scale == 3)
                || !quitBottom.SequenceEqual(["QUIT TO DESKTOP", "CANCEL"]))
                return Say($"    the QUIT question reads [{string.Join(", ", quitBottom)}]");
            return true;
        });
        failures += Check("LEAVE SERVER asks first: the row only puts the question up (nothing is told the game), LEAVE tells it once and puts the question away, CANCEL and Escape put it away and tell it nothing, and a menu opened afresh has no question up", () =>
        {
            var rig = Stand(tools: true, online: true, gamemaker: false, quest: false, bossFight: false);
            float x = SmallWindow.Place(1920, 1080, PauseMenu.LayoutFor(new PauseFacts(true, true, false, false, false)).PanelHeight).X;
            // The row is pressed on the frame that drew the menu, so the click finds the row and
            // not a question.
            if (!rig.PressRow("LEAVE SERVER", x)) return Say("    the LEAVE SERVER row answered nothing");
            if (rig.Heard.Count != 0 || !rig.Menu.Asking) return Say($"    pressing LEAVE SERVER told the game [{string.Join(", ", rig.Heard)}] or asked nothing");

            // LEAVE in the question - its own place, the asking frame's.
            rig.Draw();
            var paper = PauseMenu.QuestionHeight(PauseWords.Leave(new PauseWorld { Online = true }));
            var (qx, qTop) = SmallWindow.Place(1920, 1080, paper);
            // The answers' middle line is the button top (paper - 24 - 32) plus 16, half of the 32
            // height.
            float qy = qTop + paper - 24f - 32f + 16f;
            // Two 184-wide answers and an 8 gap fill the 376 inner width: 184 + 8 + 184 = 376.
            // LEAVE's middle is 12 + 92 from the panel's left edge.
            float half = 184f;
            if (!rig.Press(qx + 12f + half * 0.5f, qy)) return Say("    LEAVE answered nothing");
            if (!rig.Heard.SequenceEqual(["LEAVE SERVER"]) || rig.Menu.Asking)
                return Say($"    LEAVE told the game [{string.Join(", ", rig.Heard)}], question up: {rig.Menu.Asking}");

            // CANCEL: the question goes, and nothing else happens.
            rig.Heard.Clear();
            rig.Menu.AskToLeave();
            rig.Draw();
            // CANCEL's middle is 12 + 184 + 8 + 92 from the panel's left edge. It must answer the
            // click, tell the game nothing and take the question down.
            if (!rig.Press(qx + 12f + half + 8f + half * 0.5f, qy) || rig.Heard.Count != 0 || rig.Menu.Asking)
                return Say($"    CANCEL told the game [{string.Join(", ", rig.Heard)}] or left the question up");

            // Escape: the same, and no question left up for the next opening of the menu.
            rig.Menu.AskToLeave();
            // BackOut reports true when it took a question down. With nothing to back out of it
            // must return false, so that Escape can go on to close the menu.
            if (!rig.Menu.BackOut() || rig.Menu.Asking || rig.Heard.Count != 0)
                return Say("    Escape did not back out of the question");
            if (rig.Menu.BackOut()) return Say("    Escape was used up with no question to back out of");
            rig.Menu.AskToLeave();
            // Reset is what a fresh opening of the menu goes through, and it must not leave a
            // question from the last opening up.
            rig.Menu.Reset();
            return !rig.Menu.Asking || Say("    a menu opened afresh still has a question up");
        });
        failures += Check("QUIT TO DESKTOP asks first as before: the row only puts the question up, QUIT tells the game, CANCEL does not", () =>
        {
            var rig = Stand(tools: true, online: false, gamemaker: false, quest: false, bossFight: false);
            float x = SmallWindow.Place(1920, 1080, PauseMenu.LayoutFor(new PauseFacts(true, false, false, false, false)).PanelHeight).X;
            if (!rig.PressRow("QUIT TO DESKTOP", x) || rig.Heard.Count != 0 || !rig.Menu.Asking)
                return Say("    the QUIT row did not only ask");
            rig.Draw();
            var paper = PauseMenu.QuestionHeight(PauseWords.Quit(default));
            var (qx, qTop) = SmallWindow.Place(1920, 1080, paper);
            float qy = qTop + paper - 24f - 32f + 16f;
            float half = 184f;
            // CANCEL is tried first, and the question is put up again before QUIT. Heard then
            // proves that only the second answer told the game anything.
            if (!rig.Press(qx + 12f + half + 8f + half * 0.5f, qy) || rig.Heard.Count != 0 || rig.Menu.Asking)
                return Say("    CANCEL on the QUIT question did something");
            rig.Menu.AskToQuit();
            rig.Draw();
            return rig.Press(qx + 12f + half * 0.5f, qy) && rig.Heard.SequenceEqual(["QUIT"])
                || Say($"    QUIT told the game [{string.Join(", ", rig.Heard)}]");
        });
        return failures;
    }

    private static int LeaveWiringChecks()
    {
        int failures = 0;
        failures += Check("a departure walks its stages with no window: the plate closes over the world first (and the connection is only closed once it has), the main menu's world is built behind it, the bar never goes backwards, the plate lifts only off a full bar, and it ends done", () =>
        {
            // The departure is driven here only by Tick and Reach. No window or renderer is
            // involved.
            var d = new Departure();
            float bar = 0f;
            float shown = 0f;
            int frames = 0;

            // One frame of the departure: the bar must never slip back.
            void Tick(float dt)
            {
                d.Tick(dt);
                if (d.Shown < bar) throw new InvalidOperationException("the bar went backwards");
                bar = d.Shown;
                frames++;
            }

            if (d.Now != Departure.Stage.Closing || d.Closed) return Say("    a departure does not begin closing");
            // Closing is given at most 100 frames at 1/60 s, about 1.7 seconds. The plate's
            // darkness must rise or hold on every one of them.
            while (!d.Closed && frames < 100)
            {
                Tick(1f / 60f);
                if (d.PlateAlpha < shown) return Say("    the plate lightened while closing");
                shown = d.PlateAlpha;
            }
            // Hitting the frame cap, or claiming to be closed with the plate under 0.99 dark,
            // fails the check.
            if (frames >= 100 || d.PlateAlpha < 0.99f) return Say($"    the plate was {d.PlateAlpha} dark when it said it had closed");

            // Building waits for its own judgement
            d.Reach(Departure.Stage.Building);
            if (d.Closed) return Say("    it still calls itself closing in the building stage");
            // 120 frames are two seconds. The bar must stay under 0.6, so the build stage does not
            // fill its stretch of the bar without being moved on.
            for (int i = 0; i < 120; i++) Tick(1f / 60f);
            if (d.Shown >= 0.6f) return Say($"    the build wait filled its stretch by itself ({d.Shown})");

            // and settling
            d.Reach(Departure.Stage.Settling);
            // 600 frames, ten seconds of settling, must leave the bar at 0.98 or less. The bar
            // stays short of full until the departure is moved on.
            for (int i = 0; i < 600; i++) Tick(1f / 60f);
            if (d.Shown > 0.98f) return Say($"    the settle wait filled the bar by itself ({d.Shown})");

            // and the plate lifts only off a full bar
            d.Reach(Departure.Stage.Lifting);
            // At the moment Lifting is reached, the plate must still be fully dark (exactly 1).
            if (d.PlateAlpha != 1f) return Say("    the plate lifted before the bar was full");
            // Lifting is ticked for up to ten seconds, or until Done, whichever comes first.
            for (int i = 0; i < 600 && !d.Done; i++) Tick(1f / 60f);
            // A late Reach to an earlier stage must not pull a finished departure back. The return
            // requires it to be still Done, with the plate at 0.
            d.Reach(Departure.Stage.Building);
            return d.Done && d.PlateAlpha == 0f && d.Now == Departure.Stage.Done
                || Say($"    the departure ended in {d.Now}");
        });
        failures += Check("LEAVE SERVER in the game: online only and once; the personal record is taken as it is pressed (before the plate - the plate is not 'in play'); the connection is closed by the very call the window closing closes it by (LeaveOnline: one goodbye, the session's own Leave) and by no other; the online session's state is forgotten by the list ForgetOnline keeps; the main menu is stood up by the launch's own StartVista", () =>
        {
            string session = Source("Core", "GameLeaveServer.cs");
            string online = Source("Core", "GameOnlineSession.cs");
            string game = Source("Core", "Game.cs");

            // The handler: Online only, once; the personal record taken before the plate.
            string ask = Body(session, "private void LeaveServer()");
            // IndexOf gives -1 when a line is missing. The chain of comparisons then fails as
            // well, because a found guard at 0 or more makes a missing take less than it.
            int once = ask.IndexOf("if (!Online || _departure is not null) return;", StringComparison.Ordinal);
            int take = ask.IndexOf("_leaveRecord = OnlineInPlay ? TakeThePersonalRecord() : null;", StringComparison.Ordinal);
            int begin = ask.IndexOf("_screen = Screen.Loading;", StringComparison.Ordinal);
            int world = ask.IndexOf("_titleWorld ??= TitleWorld.Start();", StringComparison.Ordinal);
            // The guard must come first, the record must be taken next, and the loading screen
            // must come after that. The title world's start may stand anywhere in the handler.
            if (once < 0 || take < once || begin < take || world < 0)
                return Say("    LEAVE SERVER is not guarded, or does not take the record before the plate");

            // The tick: the connection is closed by the plate closing - the same call the closing is.
            string tick = Body(session, "private void TickDeparture(Departure departure, float dt)");
            int close = tick.IndexOf("case Departure.Stage.Closing when departure.Closed:", StringComparison.Ordinal);
            int goodbye = tick.IndexOf("LeaveOnline(_leaveRecord);", StringComparison.Ordinal);
            int forget = tick.IndexOf("ForgetTheOnlineSession();", StringComparison.Ordinal);
            int title = tick.IndexOf("case Departure.Stage.Building when _titleWorld is { IsCompleted: true } built:", StringComparison.Ordinal);
            int stand = tick.IndexOf("StandTheTitleUp();", StringComparison.Ordinal);
            // In TickDeparture the order must be: the Closing case, then the goodbye, the
            // forgetting, the Building case, and standing the title up.
            if (close < 0 || goodbye < close || forget < goodbye || title < forget || stand < title)
                return Say("    the departure does not close the connection when the plate has closed, forget the session and then stand the main menu up");

            // The main menu is stood up the way StartVista stands it up.
            string up = Body(session, "private void StandTheTitleUp()");
            if (!up.Contains("StartVista();", StringComparison.Ordinal) || !up.Contains("_mainMenu.Refresh();", StringComparison.Ordinal) || !up.Contains("_mainMenu.Online.Close();", StringComparison.Ordinal))
                return Say("    the main menu is not stood up by StartVista and put right");

            // LeaveOnline is the one place the session is said goodbye to.
            int sayings = Directory.EnumerateFiles(Path.Combine(SourceRoot(), "Core"), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith("SelfTest.cs", StringComparison.Ordinal) && !f.Contains("SelfTest.", StringComparison.Ordinal))
                .Sum(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), @"\bsession\.Leave\(").Count);
            if (sayings != 1) return Say($"    the game says goodbye to a session from {sayings} places, not one");
            // Both LeaveOnline overloads are matched in full. The parameterless one takes the
            // record only while online play is on and passes it to the other, which is the single
            // caller of session.Leave.
            if (!Has(online, "private void LeaveOnline() => LeaveOnline(OnlineInPlay ? TakeThePersonalRecord() : null);")
                || !Has(online, "private void LeaveOnline(SaveData? record)\n    {\n        if (_online is not { } session) return;\n\n        session.Leave(record);\n        _online = null;\n    }"))
                return Say("    LeaveOnline is not the one goodbye");

            // The window closing answers through the very same call.
            if (!Body(game, "private void OnClosing()").Contains("LeaveOnline();", StringComparison.Ordinal))
                return Say("    the window closing does not leave through LeaveOnline");

            // The latches' turn comes off the one list; the menu's signal is the game's to handle.
            return Body(online, "private void ForgetOnline()").Contains("ForgetTheOnlineSession();", StringComparison.Ordinal)
                && Body(online, "private void ForgetTheOnlineSession()").Contains("_pause.Online = false;", StringComparison.Ordinal)
                && Has(game, "_pause.LeaveServerRequested += LeaveServer;")
                && Has(game, "if (_departure is { } leaving)")
                || Say("    the session is not forgotten by the one list, or LEAVE SERVER is not wired");
        });
        failures += Check("the departure has the frame the way an arrival does: ticked in OnUpdate from the plate closing until it lifts, the plate drawn over everything, no key or click answered under it (Screen.Loading), and from the lift on the main menu is the screen", () =>
        {
            string game = Source("Core", "Game.cs");
            string session = Source("Core", "GameLeaveServer.cs");
            // Each needle is matched as written, with its newlines and indentation, against
            // Game.cs and the leave's own file.
            return Has(game, "if (_departure is { } departure)\n        {\n            TickDeparture(departure, dt);")
                && Has(game, "if (_departure is not null && departure.Now < Departure.Stage.Lifting)")
                && Has(game, "LoadingScreen.Draw(_widgets, uiWidth, uiHeight, Departure.Eyebrow, Departure.Name, leaving.Line,")
                && Has(game, "if (_screen == Screen.Loading) return;")
                && Has(game, "if (_screen is Screen.Loading or Screen.Intro) return;")
                && Has(session, "case Departure.Stage.Settling when _vistaSettled:\n                _screen = Screen.MainMenu;")
                || Say("    the departure is not wired as an arrival is");
        });
        failures += Check("the pause menu is told, each frame it is drawn, what the questions need: a world boss's fight as captain or ally, a scripted fight (the leave rule's) or another scene, the group quest's role, the group and a dungeon - and the QUIT and LEAVE words are asked of that, not of anything else", () =>
        {
            string game = Source("Core", "Game.cs");
            string situation = Body(Source("Core", "GameLeaveServer.cs"), "private PauseWorld PauseSituation()");
            // The situation must be assigned from PauseSituation, and that method's body must hold
            // each of the six lines that decide the question's states.
            return Has(game, "_pause.Situation = PauseSituation();")
                && situation.Contains("_worldBoss.Ally ? WorldBossRole.Ally : WorldBossRole.Captain", StringComparison.Ordinal)
                && situation.Contains("bool scene = boss == WorldBossRole.None && ScriptedFightOn;", StringComparison.Ordinal)
                && situation.Contains("bool fight = scene && FightPoints.InAFight(_quests);", StringComparison.Ordinal)
                && situation.Contains("Party = _online?.Party.State?.Role ?? GqRole.None,", StringComparison.Ordinal)
                && situation.Contains("InGroup = _online?.Group.Formed == true,", StringComparison.Ordinal)
                && situation.Contains("InDungeon = _dungeons.Inside is not null || _copy is not null,", StringComparison.Ordinal)
                || Say("    the pause menu is not told the state as pinned");
        });
        failures += Check("the way back leaves nothing of the played session in the game (found by writing the main menu's fields down at the launch and again after a way back - GameFingerprint): a world boss's fight is ended by its own end BEFORE the record is taken, the session's latches and clocks are one list the session's forgetting calls, the shop link's counters forget what they decoded and when they asked, and the main menu is stood up with a new character's fog, posts, lessons and save slot, the starter weapon in hand and the launch's hour in the sky", () =>
        {
            string session = Source("Core", "GameLeaveServer.cs");
            string online = Source("Core", "GameOnlineSession.cs");
            string items = Source("Core", "GameOnlineItems.cs");

            // The fight's own end first, then the record.
            string ask = Body(session, "private void LeaveServer()");
            // The boss fight's end must stand ahead of taking the record, so the record is taken
            // after the fight has ended.
            int end = ask.IndexOf("if (_worldBoss is not null) EndWorldBossFight(won: false);", StringComparison.Ordinal);
            int record = ask.IndexOf("_leaveRecord = OnlineInPlay ? TakeThePersonalRecord() : null;", StringComparison.Ordinal);
            if (end < 0 || record < end) return Say("    a world boss's fight is not ended (EndWorldBossFight) before the record is taken");

            // Every latch and clock of the session sits on the one list, and the list is what forgetting calls.
            if (!Body(online, "private void ForgetTheOnlineSession()").Contains("ForgetTheSessionsLatches();", StringComparison.Ordinal))
                return Say("    the session's forgetting does not call the latches' list");
            string latches = Body(session, "private void ForgetTheSessionsLatches()");
            // Each reset is looked up as an exact statement in ForgetTheSessionsLatches. The first
            // one not found fails the check with its own text.
            foreach (string latch in new[]
                     {
                         "_chat.Reset();", "_chatSession = null;", "_inviteTold = null;", "_groupWasFormed = false;",
                         "_socialAskedAt = double.NegativeInfinity;", "_partyQuest = null;", "_partyLastAt = double.NegativeInfinity;",
                         "_partyBuilt = null;", "_copy = null;", "_copyId = 0;", "_plateOn = false;", "_dungeonLids.Clear();",
                         "_vehicleAskedAt = double.NegativeInfinity;", "_abandonAsked = null;", "_abandonedQuest = null;",
                         "_boardAsked = null;", "_personAsked = null;", "_jobAsked = null;", "_sleepPending.Clear();",
                         "_spendPending.Clear();", "_fishAsk = FishAsk.None;", "_fishCast = 0;", "_fishLineOpen = false;",
                         "_onlineKeys = default;", "_hud.QuestGiver = null;", "_hud.QuestMarkAt = null;",
                     })
                if (!latches.Contains(latch, StringComparison.Ordinal)) return Say($"    the latches' list does not say {latch}");

            // The shop link's counters forget what they decoded and when they asked.
            if (!Has(items, "private void OnlineShopOff()\n    {\n        _trade.Link = null;\n        _shopLink?.Forget();")
                || !Body(items, "public void Forget()").Contains("_decoded.Clear();", StringComparison.Ordinal)
                || !Body(items, "public void Forget()").Contains("_askedAt.Clear();", StringComparison.Ordinal))
                return Say("    the shop link does not forget what it decoded and when it asked");

            // The main menu is stood up with a new character's state: the captain, then the vista, then the weapon in hand.
            string title = Body(session, "private void StandTheTitleUp()");
            int shut = title.IndexOf("CloseEverythingOverTheWorld();", StringComparison.Ordinal);
            int captain = title.IndexOf("ResetTheCaptain();", StringComparison.Ordinal);
            int vista = title.IndexOf("StartVista();", StringComparison.Ordinal);
            int weapon = title.IndexOf("_player.DrawWeapon();", StringComparison.Ordinal);
            // Each step must come after the one before: screens shut, then the captain reset, the
            // vista started, and the weapon drawn.
            if (shut < 0 || captain < shut || vista < captain || weapon < vista)
                return Say("    the main menu is not stood up in the order: screens shut, the captain a new character's, the vista, the weapon in hand");
            foreach (string fresh in new[] { "_explored.Clear();", "_posts.RestoreFrom(null);", "_tutorials.Load(null);", "_slot.Begin();", "_titleClockBefore = null;" })
                if (!title.Contains(fresh, StringComparison.Ordinal)) return Say($"    the main menu is not stood up with {fresh}");

            // The sky is put back to the launch's hour before the vista.
            int sky = title.IndexOf("_day.SetTime(GraphicsTuning.Current.StartTimeOfDay);", StringComparison.Ordinal);
            return sky >= 0 && sky <= vista || Say("    the title's sky does not begin at the launch's start hour, before the vista");
        });
        return failures;
    }

    private static int SavingChecks()
    {
        int failures = 0;
        failures += Check("the only manual save is the pause menu's SAVE GAME row (single-player): it calls the autosave and writes nothing itself; no F5 or Ctrl+S in any key handler - and the only code that writes a save file is the autosave's", () =>
        {
            // The menu asks for a save; its only signal is the event.
            var menu = typeof(PauseMenu);
            // Reflection finds only public members by name. A rename of the event, the method or
            // the property fails the check here.
            if (menu.GetEvent("SaveRequested") is null || menu.GetMethod("NoteSaved") is null || menu.GetProperty("SaveRefusal") is null)
                return Say("    the pause menu has lost its save event, note or refusal");

            // The one place a save's file is written is the autosave's; no handler answers F5.
            string dir = Path.Combine(SourceRoot(), "Core");
            // Only Core files whose names start with "Game" are checked, after self-test and
            // "Shot" files are set aside.
            foreach (string file in Directory.EnumerateFiles(dir, "*.cs", SearchOption.AllDirectories)
                         .Where(f => !f.Contains("SelfTest", StringComparison.Ordinal)
                                     && !f.Contains("Shot", StringComparison.Ordinal))
                         .ToList()
                         .Where(f => Path.GetFileName(f).StartsWith("Game", StringComparison.Ordinal)
                                     || Path.GetFileName(f) == "Game.cs"))
            {
                string text = File.ReadAllText(file);
                string name = Path.GetFileName(file);
                // Only the autosave's file may call SaveCurrentGame, and no scanned file may name
                // Key.F5 at all.
                if (name != "GameAutosave.cs" && text.Contains("SaveCurrentGame(", StringComparison.Ordinal))
                    return Say($"    {name} has a SaveCurrentGame (only GameAutosave.cs may, and it writes through the autosave)");
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"Key\.F5\b"))
                    return Say($"    {name} has a handler for F5");
                // The slot's own file and the autosave's may call SaveSystem.Write or ClaimSlot.
                // Writing the game's slot is allowed in the autosave's file alone.
                if (name is not "GameAutosave.cs" and not "GameSlot.cs" && System.Text.RegularExpressions.Regex.IsMatch(text, @"SaveSystem\.Write\(|SaveSystem\.ClaimSlot\("))
                    return Say($"    {name} writes a save file (only GameAutosave.cs, through the game's slot, may)");
                if (name != "GameAutosave.cs" && System.Text.RegularExpressions.Regex.IsMatch(text, @"_slot\.Write\("))
                    return Say($"    {name} writes the game's slot (only GameAutosave.cs may)");
            }

            // The game's key handler answers neither S nor F5; the autosave's own writes are the two it makes.
            string key = Body(Source("Core", "Game.cs"), "private void OnKeyDown(IKeyboard keyboard, Key key, int _)");
            // An empty body means the key handler's header was not found. That counts as a
            // failure, like a case for S or F5 would.
            if (key.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(key, @"case Key\.S\b|Key\.S when|Key\.F5"))
                return Say("    the key handler answers S or F5");
            string auto = File.ReadAllText(Path.Combine(dir, "GameAutosave.cs"));
            // The autosave must hold exactly one SaveSystem.Write and exactly one _slot.Write, no
            // more and no fewer.
            if (System.Text.RegularExpressions.Regex.Matches(auto, @"SaveSystem\.Write\(").Count != 1
                || System.Text.RegularExpressions.Regex.Matches(auto, @"_slot\.Write\(").Count != 1)
                return Say("    the autosave's writes are not the two it makes (the game's own slot, and the story checkpoint's testing snapshot)");
            return true;
        });
        failures += Check("AutosaveRules, the one answer to where no game is written, as a table: written in play; refused with no world begun, in the boat intro, dead, inside a dungeon (and the dungeon is asked only if the rest allow it), in a world boss's fight; refused under a screen in the middle of play - and written under a screen on the way OUT of the game, but not out of the cases above", () =>
        {
            // In play, nothing stands against the write.
            if (Refused()) return Say("    a game in play is refused");
            // Every case above stands against it.
            if (!Refused(world: false) || !Refused(intro: true) || !Refused(alive: false)
                || !Refused(dungeon: true) || !Refused(boss: true))
                return Say("    a case that may not be written is written");
            // A screen in the middle of play is refused; on the way out of the game the same screen is written.
            if (!Refused(screen: true)) return Say("    an autosave under a screen is written");
            // quitting is the one allowance for a screen. It lets the way out write under a
            // screen, but the following check shows it opens none of the other refusals.
            if (Refused(screen: true, quitting: true))
                return Say("    the way out of the game does not write under a screen");
            // The way out writes only where a game may be written at all.
            if (!Refused(world: false, quitting: true) || !Refused(intro: true, quitting: true) || !Refused(alive: false, quitting: true)
                || !Refused(dungeon: true, quitting: true) || !Refused(boss: true, quitting: true))
                return Say("    the way out of the game writes where no game may be written");
            // The dungeon is asked only when the rest allow, and the rest refuse without asking.
            bool asked = false;
            // The arguments are, in order, world begun, intro, alive, the dungeon question, boss
            // fight, screen and quitting. With no world begun the dungeon must not be asked at
            // all.
            AutosaveRules.Refuses(false, false, true, () => { asked = true; return false; }, false, false, false);
            if (asked) return Say("    the dungeon was asked with no world begun");
            asked = false;
            // A begun world that is alive, with nothing else against it, must reach the dungeon
            // question, so asked must turn true.
            AutosaveRules.Refuses(true, false, true, () => { asked = true; return false; }, false, false, false);
            return asked || Say("    the dungeon was never asked");
        });
        failures += Check("single-player saves ITSELF on the way out of the game: the window's close box, Alt+F4 and QUIT TO DESKTOP all end in OnClosing, which writes one quiet autosave (SaveOnQuit) BEFORE the online goodbye and before anything is let go of - never a faulted game, a probe, the title or the loading screen or the intro (WorldInPlay), a game still booting, or an online one; the autosave is asked by the one rule, with the way-out's own allowance, and a job's bench is left first", () =>
        {
            string game = Source("Core", "Game.cs");
            string auto = Source("Core", "GameAutosave.cs");

            // The way out the saving rides: OnClosing, where the close box, Alt+F4 and QUIT TO DESKTOP all end.
            string exit = Body(game, "private void OnClosing()");
            // In OnClosing the quit save must come before the goodbye, and the goodbye before
            // Dispose, so the save is written while everything still exists.
            int save = exit.IndexOf("SaveOnQuit();", StringComparison.Ordinal);
            int goodbye = exit.IndexOf("LeaveOnline();", StringComparison.Ordinal);
            int letGo = exit.IndexOf("Dispose();", StringComparison.Ordinal);
            if (save < 0 || goodbye < save || letGo < goodbye)
                return Say("    OnClosing does not save, then say goodbye, then let go");

            // The guard: never a game no player is in.
            string guard = Body(auto, "private void SaveOnQuit()");
            // SaveOnQuit must return early for booting, faulted or probe games and when no world
            // is in play. It must then ask the autosave with quitting set.
            if (!guard.Contains("if (_booting || _faulted || Probe is not null || !WorldInPlay) return;", StringComparison.Ordinal)
                || !guard.Contains(@"Autosave(""QUIT"", quitting: true)", StringComparison.Ordinal))
                return Say("    SaveOnQuit does not guard what it must or does not write the autosave");

            // The autosave is asked by the one rule, with the way-out's allowance, and a job's bench is left first;
            // QUIT TO DESKTOP closes the window, and WorldInPlay is false on the title, the loading screen and the intro.
            string write = Body(auto, "private bool Autosave(string? why, StoryPoint? checkpoint = null, bool quitting = false, bool manual = false)");
            // Each needle is a full statement. The AutosaveRules call must pass its seven facts in
            // this order, including `quitting || manual` as the allowance.
            return write.Contains("if (Online) return false;", StringComparison.Ordinal)
                && write.Contains("AutosaveRules.Refuses(_worldStarted, _intro is not null, _player.IsAlive, () => _dungeons.RefuseSave(_player) is not null, InWorldBossFight, _screen != Screen.None, quitting || manual)", StringComparison.Ordinal)
                && write.Contains("if (quitting && _jobReturn is not null) LeaveBench();", StringComparison.Ordinal)
                && Has(game, "_pause.QuitRequested += () => GuardedUnsaved(() => _window.Close());")
                && Has(game, "private bool WorldInPlay => _worldStarted && !_menuVista && _screen is not (Screen.MainMenu or Screen.Loading or Screen.Intro);")
                || Say("    the autosave is not asked by the one rule, or QUIT TO DESKTOP does not close the window");
        });
        failures += Check("what the way out writes is what CONTINUE takes: the game's own slot, named for the slot, newest of the saves and read back whole into a new character - while the game before it is left byte for byte; and a save is written whole or not at all (written beside and moved over, a half-written one left by a crash is never listed or read, a second write replaces the first in the same file)", () =>
        {
            // The folder is named after the process id. Anything left from an earlier run of the
            // same id is removed first, and the finally block removes it again afterwards.
            string dir = Path.Combine(Path.GetTempPath(), $"bw_pausemenu_{Environment.ProcessId}");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            try
            {
                // The starter kit and the captain the way the launch leaves them, saved through the game's slot.
                var catalogue = new Belnozo.Items.ItemDatabase(Paths.Items, true);
                catalogue.Load();
                var player = new Player();
                // The captain gets the catalogue's first weapon as a starter, and 77 coins on top
                // of whatever a new Player starts with.
                player.TakeStarterWeapon(catalogue.Weapons.First());
                player.GiveCoins(77);
                // The coin total is read back instead of assumed, because a new Player may not
                // start with zero coins.
                int coins = player.Coins;
                var game = SaveSystem.Capture(player, 0f, 0f, 5, 1f, "Save 1",
                    Array.Empty<(Belnozo.Items.ItemDefinition, System.Numerics.Vector3)>(), null, 16);
                // A fixed time stamp, an hour earlier than the quit save's, so the listing below
                // has a known newest save.
                game.SavedAt = new DateTime(2026, 10, 10, 9, 0, 0);
                SaveSystem.Write(game, Path.Combine(dir, "save_1.json"));
                byte[] theGame = File.ReadAllBytes(Path.Combine(dir, "save_1.json"));
                // A write the player started and a crash finished: a beside-file beside the game's saves.
                File.WriteAllText(Path.Combine(dir, "save_2.json.tmp"), "{ \"name\": \"AUTO");

                // The quit save: the game's own slot names it and carries the coins; the game before it is left as it was.
                var slot = new GameSlot(dir);
                slot.Begin(); // a new game: the next save takes slot 2
                player.GiveCoins(23);
                var quit = SaveSystem.Capture(player, 0f, 0f, 6, 1f, "Save",
                    Array.Empty<(Belnozo.Items.ItemDefinition, System.Numerics.Vector3)>(), null, 16);
                quit.SavedAt = new DateTime(2026, 10, 10, 10, 0, 0);
                // The slot picks its own file, and its SlotPath must be save_2.json because
                // save_1.json is already taken.
                slot.Write(quit);
                string theQuitSave = Path.Combine(dir, "save_2.json");
                if (slot.SlotPath != theQuitSave) return Say($"    the quit save went to {slot.SlotPath}");
                if (File.Exists(theQuitSave + ".tmp")) return Say("    the beside-file is left after a write");
                // The earlier game's file is compared byte for byte with what was read before the
                // quit save, so even a rewrite with the same content would count only if every
                // byte matched.
                if (!File.ReadAllBytes(Path.Combine(dir, "save_1.json")).SequenceEqual(theGame))
                    return Say("    the quit save of a new game changed the game before it");

                // CONTINUE takes the quit save first, named for its slot, with a game in it; and it comes
                // back whole: the captain's coins as they were kept at the quit.
                var games = SaveSystem.ListAll(dir);
                // The listing must hold exactly the two finished saves, with the quit save first.
                // Its name must read "Save 2", the slot's number, even though the captured data
                // was named "Save".
                if (games.Count != 2 || Path.GetFileName(games[0].Item1) != "save_2.json"
                    || games[0].Item2.Name != "Save 2")
                    return Say("    CONTINUE would take " + string.Join(", ", games.Select(g => $"{Path.GetFileName(g.Item1)}:{g.Item2.Name}")));
                if (!SaveSystem.AnyGame(dir)) return Say("    the saves are not a game");
                var onward = new Player();
                SaveSystem.Restore(games[0].Item2, onward);
                // Restoring into a new Player must give the coins held at the quit: the earlier
                // total plus the 23 given since.
                if (onward.Coins != coins + 23) return Say($"    the quit save came back with {onward.Coins} coins, not {coins + 23}");
                // A second write replaces the first in the same file.
                player.GiveCoins(1);
                var again = SaveSystem.Capture(player, 0f, 0f, 6, 1f, "Save", Array.Empty<(Belnozo.Items.ItemDefinition, System.Numerics.Vector3)>(), null, 16);
                again.SavedAt = new DateTime(2026, 10, 10, 11, 0, 0);
                slot.Write(again);
                var read = SaveSystem.Read(theQuitSave);
                // The rewrite must be read back with its own time stamp, and the folder must still
                // hold only two save files, so it landed in the same file.
                if (read is null || read.SavedAt != again.SavedAt
                    || Directory.GetFiles(dir, "save_*.json").Length != 2)
                    return Say("    a second write did not replace the first in its own slot");

                // The write itself: beside and moved over, never a single write straight in.
                string write = Body(Source("Core", "SaveGame.cs"), "public static void Write(SaveData data, string path)");
                // Write must put the text in a file beside the save and then move it over the
                // target with overwrite, so a reader sees either the old save or the new one
                // whole.
                return write.Contains("File.WriteAllText(beside, text);", StringComparison.Ordinal)
                    && write.Contains("File.Move(beside, path, overwrite: true);", StringComparison.Ordinal)
                    || Say("    SaveSystem.Write is not written beside and moved over");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        });
        return failures;
    }

    /// <summary>The game's source folder: found by walking up from the build to the solution file.</summary>
    private static string SourceRoot()
    {
        // The search walks up from the build's folder to the first one holding Belnozo.slnx. If
        // none is found, "." is used as the root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>A source file's text with its line ends made plain, or empty when it is not there.</summary>
    private static string Source(params string[] path)
    {
        // The collection expression puts the root ahead of the given parts, so Source("Core",
        // "Game.cs") becomes root/Core/Game.cs.
        string file = Path.Combine([SourceRoot(), .. path]);
        if (!File.Exists(file)) return "";
        // CRLF is turned into LF, so every needle written with \n matches whatever line endings
        // the file was saved with.
        return File.ReadAllText(file).Replace("\r\n", "\n");
    }

    private static bool Has(string text, string needle) => text.Contains(needle, StringComparison.Ordinal);

    /// <summary>A member from its header to its closing brace, or empty when it is not found.</summary>
    private static string Body(string text, string header)
    {
        // Only the first match of the header is used. The body starts at the first '{' after it,
        // even if that brace is on a later line.
        int start = text.IndexOf(header, StringComparison.Ordinal);
        if (start < 0) return "";
        int open = text.IndexOf('{', start);
        if (open < 0) return "";
        // Every '{' and '}' character is counted, wherever it stands. For "void F() { if (a) {
        // b(); } }" the depth goes 1, 2, 1, 0, and the text is cut off at the last brace.
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0) return text.Substring(start, i + 1 - start);
        }
        // A member whose braces never close returns empty, just like a header that is not found.
        return "";
    }

    private static bool Say(string why)
    {
        // The reason is printed indented, above the check's own pass or FAIL line, which Check
        // prints afterwards.
        Console.WriteLine(why);
        // The false return lets a check write `condition || Say(...)`: the message is printed only
        // when the condition fails.
        return false;
    }

    /// <summary>Runs one check and reports it; 1 when it failed or threw.</summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // A check that returns false has already printed its reason through Say; a throw is
            // reported below instead.
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            // Only the first stack frame inside Belnozo is printed, to show where the throw
            // happened.
            string? where = (e.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(l => l.Contains("Belnozo"))?.Trim();
            if (where is not null) Console.WriteLine("    " + where);
            passed = false;
        }
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        // A pass counts 0 and a failure or throw counts 1, which is what the group methods add up.
        return passed ? 0 : 1;
    }

    /// <summary>Whether a drawn square lies inside the 12-pixel mark at that corner.</summary>
    internal static bool InMark(UiRenderer.QueuedQuad q, float x0, float y0)
        => q.X >= x0 - 0.01f && q.Y >= y0 - 0.01f
            && q.X + q.W <= x0 + 12.01f && q.Y + q.H <= y0 + 12.01f;

    /// <summary>The leave question's words, joined with spaces.</summary>
    internal static string LeaveText(PauseWorld w) => string.Join(" ", PauseWords.Leave(w));

    /// <summary>The quit question's words, joined with spaces.</summary>
    internal static string QuitText(PauseWorld w) => string.Join(" ", PauseWords.Quit(w));

    /// <summary>Whether the font can draw every character of a string.</summary>
    internal static bool FontDraws(string text) => text.All(c => c == ' ' || BitmapFont.IndexOf(c) != BitmapFont.IndexOf(' '));

    /// <summary>Whether the autosave rule refuses a game in this state.</summary>
    internal static bool Refused(bool world = true, bool intro = false, bool alive = true, bool dungeon = false,
        bool boss = false, bool screen = false, bool quitting = false)
        => AutosaveRules.Refuses(world, intro, alive, () => dungeon, boss, screen, quitting);
}
