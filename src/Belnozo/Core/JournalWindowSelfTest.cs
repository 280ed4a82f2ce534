using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The journal as the designer asked for it in the files: a frame with JOURNAL at its left and
/// PROGRESS & DISCOVERIES at its right, four tabs of one size, a thin gold outline around the
/// chosen one, and on the three pages that have a list a row that grows and the words written
/// out beneath it. A quest's objectives run along a green rail with a green tick in each box;
/// the mission on the town board is ticked green or outlined in gold; and the achievements and
/// the collections each carry a bar that is how much of the journal is done. Then every page
/// at every canvas, because a word that slides out of its frame cannot be read at all.
/// </summary>
public static class JournalWindowSelfTest
{
    /// <summary>The quests of the main story, which a fixture finishes unless told otherwise.</summary>
    private static int Told => Quests.All.Count;

    private static readonly (int Width, int Height)[] Canvases =
        [(1920, 1080), (1921, 1080), (2580, 1080), (1920, 1440), (1280, 720)];

    /// <summary>A library of items, built once. Shared, so this runs only on the test's thread.</summary>
    private static readonly Lazy<ItemDatabase> Library = new(() =>
    {
        ItemDatabase db = new(Paths.Items, true);
        db.Load();
        return db;
    });

    /// <summary>The asset designs the game's own thumbnail table names, so the test will draw them.</summary>
    private static readonly Lazy<AssetDatabase> Assets = new(() =>
    {
        AssetDatabase db = new(Paths.AssetDesigns);
        db.Load();
        return db;
    });

    public static int Run()
    {
        int failed = 0;
        failed += Check("J1 THE FRAME: JOURNAL large at the left of its header and PROGRESS & DISCOVERIES at the right; four tabs of one size in a row - QUESTS, TOWN BOARD, ACHIEVEMENTS, COLLECTIONS - each with what stands in it (6 DONE, NONE, n / 42, n / 125); only the one that is up wears the thin gold outline, and a press on a tab shows its page", J1Frame);
        failed += Check("J2 ONE SELECTION: the chosen quest, achievement, kind and blueprint wear the thin gold outline on a warm brown and nothing else on the page does; no SELECTED label, no gold fill", J2Selection);
        failed += Check("J3 QUESTS: THE STORY SO FAR with 6 COMPLETE, each quest a ticked green box with its name, +n XP PAID and DONE; the chosen one written out - its objectives as green ticked squares joined by ONE unbroken green line - and QUEST REWARD +n XP PAID; the note that no story quest is on", J3Quests);
        failed += Check("J4 TOWN BOARD: with no work, WORK IN HAND / NONE, NO WORK IN HAND / YOU HAVE TAKEN ON NO WORK., and FIND A TOWN BOARD beside the real town hall; with work, a ticked row for each mission, the chosen one written out, and GIVE UP asking to abandon it", J4TownBoard);
        failed += Check("J5 ACHIEVEMENTS: a list that scrolls with the groups in it, EARNED ticked green and the rest +n XP; the chosen one with HOW TO EARN, REWARDS ON COMPLETION (EXPERIENCE, POINTS, COINS - never SKILL POINT), the once-for-good line and THE WHOLE JOURNAL with a line that is the share earned", J5Achievements);
        failed += Check("J6 COLLECTIONS: BLUEPRINTS n / 125 COLLECTED, WEAPONS and ARMOUR with every kind's n / total and STILL TO FIND, an empty shelf saying NO SWORDS COLLECTED YET with where to find them and where they are built; with blueprints found, each in a list and the chosen one TURNING in a well, the counter's own model view", J6Collections);
        failed += Check("J7 THE GAME'S OWN ART: the journal asks the thumbnail service for the silver sword, an axe, a spear, a bow and a firearm, the Skysteel helm, cuirass, greaves, boots and Aegis, the real town hall, the book posts and the forges - and for no armour that is not Skysteel; the pictures it draws are those, the faded one the kind behind the empty shelf's book", J7GameArt);
        failed += Check("J8 EVERY CANVAS: from the smallest window to an ultrawide and a tall 4:3, on every page and state, every word is inside the window and no two words touch", J8Sweep);
        failed += Check("J9 BEHAVIOUR AND WIRING: a press on a quest, achievement, kind or blueprint chooses it; the wheel scrolls the list under the pointer; Game hands the journal the counter's measure and spin and draws its models with the counter's own pass; the old bar hint is gone; the font has the ampersand", J9Behaviour);
        Console.WriteLine(failed == 0 ? "All journal window checks passed." : $"{failed} journal window check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    private static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>The game's source folder, found by walking up to the solution.</summary>
    private static string SourceRoot()
    {
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// One journal on one canvas, at rest, the way a test freezes it: the input service is not
    /// taken, so the real update never reaches it, and only the draw this asks for is recorded.
    /// Every word it draws is read back from the canvas itself, with its place, its size and its
    /// colour, so a check is made of what is on screen and not of what the code says is there.
    /// </summary>
    private sealed class Rig
    {
        public readonly UiRenderer Ui = new();
        public readonly Widgets Widgets;
        public readonly JournalScreen Journal;
        public readonly QuestKeeper Quests = new();
        public readonly AchievementKeeper Keeper;
        public readonly Player Player = new();
        public readonly ItemDatabase Shelf;
        public readonly JobsScreen Jobs;
        public readonly TownBoardKeeper Boards;
        public Vector3? Next;
        public int Width = 1920, Height = 1080;

        public Rig(int done = -1, bool found = false, bool nextOne = false, bool many = false)
        {
            WorldRings.Reset();
            if (done < 0) done = Told;
            Widgets = new Widgets(Ui);
            Journal = new JournalScreen(Widgets);
            Jobs = new JobsScreen(Widgets);
            VoxelWorld board = new(gl: null, seed: 4242);
            Boards = new TownBoardKeeper(board, new TownNeedDatabase(Path.Combine(Path.GetTempPath(), "belnozo_journalwin_needs_" + Guid.NewGuid().ToString("N"))));
            AchievementBook book = AchievementBook.In(Path.Combine(Path.GetTempPath(), "belnozo_journalwin_" + Guid.NewGuid().ToString("N")));
            book.Load();
            Keeper = new AchievementKeeper(book);
            Keeper.RestoreFrom([], new Dictionary<string, int> { ["kills"] = 212, ["furniture"] = 7 },
                [.. Achievements.BossesIn(Keeper.Dungeons()).Take(1).Select(boss => boss.Item1)]);
            Keeper.Watch(Player, null, false, false);
            foreach (string id in new[]
            {
                Achievements.KillWith(Archetype.Sword), Achievements.KillWith(Archetype.Axe),
                Achievements.Craft(Archetype.Sword), "craft.furniture",
                Achievements.CraftWith(ForgeMaterial.Brass), Achievements.Learn(GearUse.Wield, 1),
                Achievements.Learn(GearUse.Wield, 2), Achievements.Learn(GearUse.Wear, 1),
                Achievements.Ride(VehicleKind.Balloon),
            })
            {
                Keeper.Earn(id, Player);
            }
            foreach (Quest quest in AllQuests.Take(done))
            {
                Quests.Start(quest);
                Quests.Finish();
            }
            if (nextOne) Next = new Vector3(WorldScale.ToVoxels(140), 0, 0);
            Shelf = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_journalwin_shelf_" + Guid.NewGuid().ToString("N")), false);
            if (found || many)
            {
                foreach (BlueprintKind kind in new[] { BlueprintKind.Sword, BlueprintKind.Chest })
                {
                    foreach (ItemDefinition design in Blueprints.Eligible(Library.Value.All, kind, 1).Take(4))
                    {
                        Blueprints.Grant(Shelf, design);
                        Found.Add(design);
                    }
                }
            }
            if (many)
            {
                foreach (ItemDefinition design in Blueprints.Eligible(Library.Value.All, BlueprintKind.Sword,
                    WorldRings.Count).Take(16))
                {
                    Blueprints.Grant(Shelf, design);
                    Found.Add(design);
                }
            }
            ItemIcon.Pieces = Assets.Value;
        }

        /// <summary>The story's quests, named past the keeper this rig calls Quests.</summary>
        private static IEnumerable<Quest> AllQuests => Belnozo.Core.Quests.All;

        /// <summary>The designs the collection test drew, from this journal's own database.</summary>
        public readonly List<ItemDefinition> Found = [];

        /// <summary>One tick of the journal's own update, at rest: nothing new pressed, nothing held.</summary>
        public void Frame(Vector2? mouse = null)
        {
            Ui.Begin(Width, Height);
            Widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
            Journal.Draw(Width, Height, Keeper, Library.Value.All, Shelf, Quests, Next, Vector3.Zero,
                Jobs, Boards, Player);
        }

        /// <summary>A frame, a press on the upstroke, and the frame after, as CheckInput plays them out.</summary>
        public void Click(Vector2 at)
        {
            Frame();
            Widgets.Click(at);
            Frame();
        }

        public List<PhysicsSelfTest.Written> Said() => PhysicsSelfTest.ReadBack(Ui);

        public string Page() => string.Join(" | ", Said().Select(w => w.Text));

        public void Show(JournalScreen.Page page)
        {
            Journal.Show(page);
            Frame();
        }

        public static Vector2 Centre((float X, float Y, float Width, float Height) r) =>
            new(r.X + r.Width * 0.5f, r.Y + r.Height * 0.5f);

        /// <summary>Every thin gold outline the page has drawn, which is the selection and nothing else.</summary>
        public int GoldEdges() => Ui.QueuedForChecks()
            .Count(q => q.Colour == CharacterTheme.Gold && q.H == 2f && q.W >= 200f);
    }

    // -------------------------------------------------------------------------
    // THE FRAME AND THE TABS
    // -------------------------------------------------------------------------

    private static bool J1Frame()
    {
        foreach ((int width, int height) in new[] { (1920, 1080), (1280, 720) })
        {
            Rig rig = new() { Width = width, Height = height };
            rig.Frame();
            List<PhysicsSelfTest.Written> said = rig.Said();
            (float x, float y, float w, float h) = rig.Journal.WindowRect;

            // Left and right of the header: the left-aligned title at the left of the window ...
            PhysicsSelfTest.Written title = said.FirstOrDefault(r => r.Text == "JOURNAL");
            if (title.Text is null) return Say($"{width}x{height}: no JOURNAL");
            if (title.Scale < 4) return Say($"{width}x{height}: JOURNAL is only scale {title.Scale}");
            if (title.X > x + w * 0.25f) return Say($"{width}x{height}: JOURNAL is not at the left of its header");

            // ... and PROGRESS & DISCOVERIES flush with the right edge.
            PhysicsSelfTest.Written progress = said.FirstOrDefault(r => r.Text == "PROGRESS & DISCOVERIES");
            if (progress.Text is null) return Say($"{width}x{height}: the header does not say PROGRESS & DISCOVERIES (the font needs its ampersand)");
            if (progress.Right < x + w * 0.85f) return Say($"{width}x{height}: PROGRESS & DISCOVERIES is not at the right of the header");

            // The row: four tabs of one size, side by side in the order drawn, and over each the
            // one thing it is for and the one thing it chooses.
            JournalScreen.Page[] pages = [JournalScreen.Page.Quests, JournalScreen.Page.TownBoard,
                JournalScreen.Page.Achievements, JournalScreen.Page.Collections];
            List<(float X, float Y, float Width, float Height)> rects = [.. pages.Select(rig.Journal.TabRect)];
            for (int i = 1; i < 4; i++)
            {
                // Tabs are compared with a 0.01 tolerance because layout is computed in floats and
                // can land a hair apart on odd widths such as 1921.
                if (MathF.Abs(rects[i].Width - rects[0].Width) > 0.01f || MathF.Abs(rects[i].Height - rects[0].Height) > 0.01f
                    || MathF.Abs(rects[i].Y - rects[0].Y) > 0.01f)
                    return Say($"{width}x{height}: tab {i} is not the size and height of the first");
                // Each tab must start strictly after the previous one ends, so two tabs that touch
                // or overlap fail here as well as tabs drawn out of order.
                if (rects[i].X <= rects[i - 1].X + rects[i - 1].Width)
                    return Say($"{width}x{height}: tab {i} does not stand to the right of tab {i - 1}");
            }
            string[] names = ["QUESTS", "TOWN BOARD", "ACHIEVEMENTS", "COLLECTIONS"];
            int collected = 0, found = 0;
            foreach (Blueprints.Shelf shelf in Blueprints.Collection(Library.Value.All, rig.Shelf))
            {
                collected += shelf.Collected.Count;
                found += shelf.Total;
            }
            string[] counts = [$"{Told} DONE", "NONE", $"{rig.Keeper.Count} / {Achievements.All.Count}", $"{collected} / {found}"];
            for (int i = 0; i < 4; i++)
            {
                (float tx, float ty, float tw, float th) = rects[i];
                List<string> over = [.. said
                    .Where(t => t.X >= tx && t.X < tx + tw && t.Y >= ty && t.Y < ty + th).Select(t => t.Text)];
                if (!over.Contains(names[i])) return Say($"{width}x{height}: tab {i} does not say {names[i]}: {string.Join(" | ", over)}");
                if (!over.Contains(counts[i])) return Say($"{width}x{height}: tab {names[i]} does not say '{counts[i]}': {string.Join(" | ", over)}");
            }

            // The thin gold outline: the chosen tab, and nothing else, on every page.
            foreach (JournalScreen.Page shown in pages)
            {
                rig.Show(shown);
                List<UiRenderer.QueuedQuad> edges = [.. rig.Ui.QueuedForChecks()
                    .Where(q => q.Colour == CharacterTheme.Gold && q.H == 2f && q.W >= rects[0].Width - 1f)];
                for (int i = 0; i < 4; i++)
                {
                    (float tx, float ty, float tw, float th) = rects[i];
                    // An outline's edges sit one pixel outside the tab, so the window reaches one
                    // pixel before the tab's top and one pixel below its foot. The chosen tab must
                    // own exactly its top and bottom edges (2), and every other tab none.
                    int around = edges.Count(q => q.X >= tx - 1 && q.X < tx + tw && q.Y >= ty - 1 && q.Y < ty + th + 1);
                    // This relies on the Page enum's values running 0 to 3 in the same order as
                    // the pages array and names.
                    int want = i == (int)shown ? 2 : 0;
                    if (around != want) return Say($"{width}x{height}, {shown} up: tab {names[i]} has {around} long gold edges, not {want}");
                }
            }

            // And the press that chooses.
            foreach (JournalScreen.Page page in Enumerable.Reverse(pages))
            {
                rig.Click(Rig.Centre(rig.Journal.TabRect(page)));
                if (rig.Journal.Showing != page) return Say($"{width}x{height}: a press on {names[(int)page]} shows {rig.Journal.Showing}");
            }
        }
        return true;
    }

    // -------------------------------------------------------------------------
    // THE SELECTION
    // -------------------------------------------------------------------------

    /// <summary>
    /// The gold on a page that has a chosen line's list: two long edges for the tab and two for
    /// the chosen line. Nothing else may be outlined in it.
    /// </summary>
    private static bool J2Selection()
    {
        foreach ((JournalScreen.Page page, int outlines, string what) in new (JournalScreen.Page, int, string)[]
        {
            (JournalScreen.Page.Quests, 2, "the tab and the chosen quest"),
            (JournalScreen.Page.Achievements, 2, "the tab and the chosen achievement"),
            (JournalScreen.Page.Collections, 2, "the tab and the chosen kind"),
            (JournalScreen.Page.TownBoard, 1, "the tab"),
        })
        {
            Rig rig = new();
            rig.Show(page);
            int found = rig.GoldEdges();
            // GoldEdges counts only the horizontal strokes, so one outline counts as 2. This page
            // expects the tab plus the chosen line, which is 4 edges, and TOWN BOARD at rest has
            // only the tab, which is 2.
            if (found != outlines * 2)
                return Say($"{page}: {found} long gold edges, not {outlines * 2} ({what})");
            if (rig.Said().Any(r => r.Text.Contains("SELECTED", StringComparison.Ordinal)))
                return Say($"{page}: a SELECTED label");
            // A quad at least 120 wide and 20 high cannot be one of the 2-high outline edges, so
            // any gold one that size is a fill.
            if (rig.Ui.QueuedForChecks().Any(q => q.Colour == CharacterTheme.Gold && q.W >= 120 && q.H >= 20))
                return Say($"{page}: something is filled with gold");

            // And the ground the list has a chosen line on is the warm brown.
            if (!BrownUnderGold(rig.Ui, out string why)) return Say($"{page}: {why}");
        }

        // The collections page stacks two lists, and a kind with blueprints found means two of
        // its boxes are drawn: the kind's and the blueprint's, which are what the press chooses.
        Rig shown = new(found: true);
        shown.Show(JournalScreen.Page.Collections);
        // There are three outlines here: the tab, the kind in the left list and the blueprint in
        // the list beneath it. That gives 3 x 2 = 6 edges.
        if (shown.GoldEdges() != 6)
            return Say($"a collection with blueprints found has {shown.GoldEdges()} long gold edges, not 6 (the tab, the kind and the blueprint)");
        if (!BrownUnderGold(shown.Ui, out string two)) return Say("blueprints found: " + two);

        // With a quest on, the tab and the chosen quest are outlined: four long gold edges.
        Rig quest = new(done: 1);
        quest.Quests.Start(Quests.BackOnYourFeet);
        quest.Show(JournalScreen.Page.Quests);
        if (quest.GoldEdges() != 4)
            return Say($"with a quest on, the quests page has {quest.GoldEdges()} long gold edges, not 4 (the tab and the chosen quest): the objective on now wears the selection too");
        if (!BrownUnderGold(quest.Ui, out string on)) return Say("quest on: " + on);

        // And pointing changes nothing on a page with nothing to hover.
        Rig inert = new();
        inert.Show(JournalScreen.Page.Achievements);
        int before = inert.GoldEdges();
        PhysicsSelfTest.Written row = inert.Said().First(r => r.Text == "KILL WITH A BOW");
        // The pointer is placed 4 pixels inside the text's top-left so that it lands on the row,
        // not on its border. The gold count must not change, so hovering never adds an outline.
        inert.Frame(new Vector2(row.X + 4, row.Y + 4));
        return inert.GoldEdges() == before || Say($"pointing at an achievement changes the gold edges from {before} to {inert.GoldEdges()}");
    }

    // -------------------------------------------------------------------------
    // QUESTS
    // -------------------------------------------------------------------------

    private static bool J3Quests()
    {
        Rig rig = new();
        rig.Frame();
        List<PhysicsSelfTest.Written> said = rig.Said();

        List<QuestBookLine> read = QuestBook.Of(rig.Quests).Where(l => l.Standing == QuestStanding.Done).ToList();
        if (read.Count != Told) return Say($"the fixture has {read.Count} quests done, not {Told}");

        // THE STORY SO FAR and a count, in green, above a row that grows for each quest done.
        string[] heading = ["THE STORY SO FAR", $"{Told} COMPLETE", "NO STORY QUEST IS ON.", "THERE IS MORE OF THE STORY TO COME."];
        foreach (string wanted in heading)
            if (!said.Any(r => r.Text == wanted)) return Say("the quests page never says '" + wanted + "'");
        if (!said.Any(r => r.Text == $"{Told} COMPLETE" && r.Colour == CharacterTheme.Green))
            return Say($"{Told} COMPLETE is not green");

        // Each quest done stands in a box with its name and the XP it paid.
        foreach (QuestBookLine line in read)
        {
            string title = line.Quest.Title.ToUpperInvariant();
            if (!said.Any(r => r.Text == title)) return Say("the list does not name " + title);
            if (!said.Any(r => r.Text == $"+{rig.Journal.XpOf(line.Quest)} XP PAID"))
                return Say($"{title} does not say +{rig.Journal.XpOf(line.Quest)} XP PAID");
        }
        // There is one DONE for each finished row, plus at least one more on the written-out card.
        // With 6 quests that is 7 or more.
        if (said.Count(r => r.Text == "DONE") < Told + 1)
            return Say($"DONE is said {said.Count(r => r.Text == "DONE")} times: once for each of {Told} rows and once on the card");

        // The chosen quest is written out: its objectives as green ticked squares, the rail
        // unbroken from the first tick to the last, and the XP it paid for completing it.
        QuestBookLine finished = read[^1];
        int objectives = finished.Steps.Count;
        List<UiRenderer.QueuedQuad> ticks = [.. rig.Ui.QueuedForChecks()
            .Where(q => q.Colour == JournalKit.GreenFill && MathF.Abs(q.W - q.H) < 0.01f && q.W >= 20)];
        // A green tick box is square and at least 20 wide. One is drawn per finished quest in the
        // list and one per objective of the chosen quest, for example 6 + 4 = 10.
        if (ticks.Count != Told + objectives)
            return Say($"{ticks.Count} green boxes, not {Told + objectives} (a quest each and an objective each)");

        string[] extra = ["WHAT WAS DONE", "QUEST REWARD", "PAID", $"+{rig.Journal.XpOf(finished.Quest)} XP", "PAID WHEN THE QUEST WAS COMPLETED."];
        foreach (string wanted in extra)
            if (!said.Any(r => r.Text == wanted)) return Say("the card never says '" + wanted + "'");
        foreach (QuestBookStep step in finished.Steps)
            if (!said.Any(r => r.Text == step.Text.ToUpperInvariant())) return Say("the card does not list '" + step.Text + "'");

        // The rail: a strip back over each gap between two boxes, so the green runs through the
        // gap between them and no checker shows.
        List<UiRenderer.QueuedQuad> rail = [.. rig.Ui.QueuedForChecks()
            .Where(q => q.Colour == JournalKit.GreenFill && q.W == 6)
            .OrderBy(q => q.Y)];
        // Rail pieces are the 6-wide green strips between boxes, so n objectives need n - 1
        // pieces. Sorting them by Y lets the loop check that each piece starts where the last one
        // ends and shares its X.
        if (rail.Count != objectives - 1) return Say($"{rail.Count} pieces of rail for {objectives} objectives");
        for (int i = 1; i < rail.Count; i++)
        {
            if (MathF.Abs(rail[i].Y - (rail[i - 1].Y + rail[i - 1].H)) > 0.01f || MathF.Abs(rail[i].X - rail[0].X) > 0.01f)
                return Say($"the rail breaks between objective {i} and {i + 1}");
        }
        // Adding 3 moves to the centre of the 6-wide rail. A box counts as on the rail when it
        // spans that centre, with one pixel to spare.
        float railX = rail[0].X + 3;
        List<UiRenderer.QueuedQuad> boxes = [.. ticks
            .Where(b => b.X < railX + 1 && b.X + b.W > railX - 1)
            .OrderBy(b => b.Y)];
        if (boxes.Count != objectives) return Say($"{boxes.Count} objective boxes on the rail, not {objectives}");
        for (int i = 0; i + 1 < boxes.Count; i++)
        {
            float under = boxes[i].Y + boxes[i].H;
            // The gap between boxes is sampled every 2 pixels, keeping one pixel clear of each
            // box's edge so that the box's own edge is not read as rail.
            for (float y = boxes[i + 1].Y, target = under + 1; target < y - 1; target += 2)
            {
                // The samples sit 2.5 pixels either side of centre, which is inside the 6-wide
                // strip. Anything drawn later over either side counts as covering the rail.
                foreach (float x in new[] { railX - 2.5f, railX + 2.5f })
                {
                    if (TopColourAt(rig.Ui, x, target) != JournalKit.GreenFill)
                        return Say($"in the gap after objective {i + 1} the rail at ({x:0.0},{target:0.0}) is covered ({TopColourAt(rig.Ui, x, target)})");
                }
            }
        }

        // And the page says no percentage.
        if (said.Any(r => r.Text.Contains('%'))) return Say("a percentage on the quests page");

        // The quest on now is the chosen quest, and its objective on now stands in a gold
        // hollow, with how far on it stands.
        Rig on = new(done: 1);
        on.Quests.Start(Quests.BackOnYourFeet);
        // Twelve flax harvests toward the objective's goal of 40 are what make the card say 12 OF
        // 40.
        for (int i = 0; i < 12; i++) on.Quests.Advance("harvest_flax");
        on.Frame();
        string page = on.Page();
        List<PhysicsSelfTest.Written> said2 = on.Said();
        string[] wanted2 = ["ONE ON NOW", "ON NOW", "SO FAR", "12 OF 40", "QUEST REWARD"];
        foreach (string wanted in wanted2) if (!said2.Any(r => r.Text == wanted))
            return Say("the quest on now: the page never says '" + wanted + "' as a run of its own: " + page);
        if (page.Contains("NO STORY QUEST IS ON", StringComparison.Ordinal)) return Say("a quest is on and the page says none is");
        // The hollow for the current objective is told apart by its 3-pixel gold stroke, which the
        // 2-pixel selection edges do not have. The 20 to 120 width range keeps it to a box rather
        // than a row.
        if (!on.Ui.QueuedForChecks().Any(q => q.Colour == CharacterTheme.Gold && q.H == 3f && q.W is >= 20 and < 120))
            return Say("the objective on now has no gold hollow box");
        if (!said2.Any(r => r.Text == "12 OF 40" && r.Colour == CharacterTheme.Gold)) return Say("the objective's count is not gold");

        // THE FINISHED QUEST, at the largest and the smallest canvas: every one of its
        // objectives is there, and nothing reads 'AND ... MORE'.
        foreach ((int w, int h) in new[] { (1920, 1080), (1280, 720) })
        {
            Rig told = new(done: 0) { Width = w, Height = h };
            told.Quests.Start(Quests.Shipwrecked);
            told.Quests.Finish();
            told.Journal.ChooseQuestForChecks(Quests.Shipwrecked.Id);
            told.Frame();
            List<PhysicsSelfTest.Written> written = told.Said();
            foreach (QuestObjective objective in Quests.Shipwrecked.Objectives)
                if (!written.Any(r => r.Text == objective.Text.ToUpperInvariant()))
                    return Say($"{w}x{h}: the finished SHIPWRECKED's card does not list '{objective.Text}'");
            // Only text to the right of 45% of the body counts, which is the card's side of the
            // page. An AND ... MORE there would mean objectives were cut off.
            if (written.Any(r => r.Text.StartsWith("AND ", StringComparison.Ordinal)
                && r.Text.EndsWith(" MORE", StringComparison.Ordinal) && r.X > told.Journal.BodyRect.X + told.Journal.BodyRect.W * 0.45f))
                return Say($"{w}x{h}: the finished SHIPWRECKED's card says there are more objectives than it shows");

            // And a quest at its last step: its current objective is written out on its card.
            Rig last = new(done: 0) { Width = w, Height = h };
            last.Quests.Start(Quests.Shipwrecked);
            // Each step's current objective is completed until the keeper stands on the last step,
            // so that the last objective is the one in progress and is never finished.
            while (last.Quests.Objective is { } objective && last.Quests.Step < Quests.Shipwrecked.Objectives.Count - 1)
                last.Quests.Complete(objective.Id);
            if (last.Quests.Step != Quests.Shipwrecked.Objectives.Count - 1)
                return Say($"the fixture could not bring SHIPWRECKED to its last step (it stands at {last.Quests.Step})");
            last.Frame();
            string currentText = Quests.Shipwrecked.Objectives[^1].Text.ToUpperInvariant();
            if (last.Said().Where(r => r.Text == currentText && r.X > last.Journal.BodyRect.X + last.Journal.BodyRect.W * 0.45f).ToList() is [])
                return Say($"{w}x{h}: SHIPWRECKED at its last step does not show its objective on now, '{currentText}', on the card");
        }

        // With no story quest on, the next one stands with how far there is to go.
        Rig next = new(done: 1, nextOne: true);
        next.Frame();
        string nextPage = next.Page();
        foreach (string wanted in new[] { "NEXT", "WHERE IT BEGINS", "HOW FAR", "140 M AWAY" })
            if (!nextPage.Contains(wanted, StringComparison.Ordinal)) return Say("the next quest: the page never says '" + wanted + "': " + nextPage);
        return true;
    }

    // -------------------------------------------------------------------------
    // THE TOWN BOARD
    // -------------------------------------------------------------------------

    private static bool J4TownBoard()
    {
        // Empty, with the thumbnail service recording what it is asked for: the large board,
        // the words that say there is no work, and where to find a board.
        ItemThumbnailService shared = ItemThumbnails.Current;
        try
        {
            Recorder painter = new();
            ItemThumbnailService service = new(painter);
            ItemThumbnails.Current = service;
            Rig empty = new();
            empty.Show(JournalScreen.Page.TownBoard);
            service.Settle();
            empty.Frame();
            string page = empty.Page();
            string[] wanted = ["WORK IN HAND", "NO WORK IN HAND", "YOU HAVE TAKEN ON NO WORK.",
                "FIND A TOWN BOARD"];
            foreach (string w in wanted) if (!empty.Said().Any(r => r.Text == w))
                return Say("the empty town board never says '" + w + "': " + page);
            // NONE at its right, on the WORK IN HAND band.
            (float bx, float by, float bw, float bh) = empty.Journal.BodyRect;
            // NONE must sit in the band at the top of the body (within its first 80 pixels) and
            // end past 80% of the body's width, which means it is right-aligned on that band.
            if (!empty.Said().Any(r => r.Text == "NONE" && r.X >= bx && r.Y >= by && r.Y < by + 80 && r.Right > bx + bw * 0.8f))
                return Say("the WORK IN HAND band has no NONE at its right");
            // And the large board is drawn in its wood.
            int boardWood = empty.Ui.QueuedForChecks().Count(q => q.Colour.X > 0.83f && q.Colour.X < 0.86f
                && q.Colour.Y > 0.59f && q.Colour.Y < 0.62f && q.Colour.Z > 0.32f && q.Colour.Z < 0.36f
                && q.Y > by + 70 && q.Y < by + bh * 0.8f && q.W >= 8);
            if (boardWood < 4) return Say($"the large notice board is not drawn ({boardWood} quads of its wood)");
            // The sentence is accepted whole or split across a line break, since a narrow body can
            // wrap it into two runs.
            if (!page.Contains("TOWN BOARDS STAND BESIDE THE HALL DOOR IN EVERY VILLAGE.", StringComparison.Ordinal))
                if (!page.Contains("TOWN BOARDS STAND BESIDE THE HALL DOOR", StringComparison.Ordinal)
                    || !page.Contains("EVERY VILLAGE", StringComparison.Ordinal))
                    return Say("the help does not say where the boards stand: " + page);
            if (!painter.Items().Any(i => i.Asset == "structure:town_hall")) return Say("the help panel never asked for the town hall");
            // The town hall is a square picture at least 60 wide in the lower 40% of the body.
            if (!empty.Ui.PicturesForChecks.Any(p => MathF.Abs(p.W - p.H) < 0.01f && p.W >= 60
                && p.Y > empty.Journal.BodyRect.Y + empty.Journal.BodyRect.H * 0.6f))
                return Say("no picture of the town hall at the foot of the page");

            // A board asks for the town's own things, and never a weapon or a piece of armour.
            if (painter.Items().Any(i => i.Category is ItemCategory.Weapon or ItemCategory.Armour))
                return Say("the empty town board asked for a weapon or armour piece");
        }
        finally { ItemThumbnails.Current = shared; }

        // With work: a ticked row for what is done, each mission written out, and GIVE UP.
        Rig work = new();
        SavedTownJob? abandoned = null;
        work.Boards.AdoptLedger([
            new SavedTownJob { Need = "n1", Kind = TownNeedKind.Cull, Village = "Thorncombe", Title = "Cull Wolves", Target = "Wolf", TargetName = "WOLVES", Amount = 5, Progress = 5, RewardCoins = 40, RewardReputation = 2 },
            new SavedTownJob { Need = "n2", Kind = TownNeedKind.Cull, Village = "Briarhold", Title = "Cull Rats", Target = "Rodback", TargetName = "RODBACKS", Amount = 8, Progress = 3, RewardCoins = 25, RewardReputation = 1 },
        ]);
        work.Jobs.AbandonRequested += job => abandoned = job;
        work.Show(JournalScreen.Page.TownBoard);
        List<PhysicsSelfTest.Written> said = work.Said();
        (float tx, float ty, float tw, float th) = work.Journal.TabRect(JournalScreen.Page.TownBoard);
        if (!said.Any(r => r.Text == "2 IN HAND" && r.X >= tx && r.X < tx + tw))
            return Say("the TOWN BOARD tab does not say 2 IN HAND: " + work.Page());
        string[] neat = ["WORK IN HAND", "CULL WOLVES", "CULL RATS", "THORNCOMBE", "BRIARHOLD", "5 / 5", "3 / 8", "GIVE UP"];
        // StartsWith is allowed because a row may add to its label on the same run, for example a
        // village name followed by more text.
        foreach (string w in neat) if (!said.Any(r => r.Text == w || r.Text.StartsWith(w, StringComparison.Ordinal)))
            return Say("the ledger never says '" + w + "': " + work.Page());
        if (work.Page().Contains("NO WORK IN HAND", StringComparison.Ordinal)) return Say("there is work and the page says none");

        // The done one is a ticked box, the other is not.
        List<UiRenderer.QueuedQuad> ticks = [.. work.Ui.QueuedForChecks()
            .Where(q => q.Colour == JournalKit.GreenFill && MathF.Abs(q.W - q.H) < 0.01f && q.W >= 20)];
        // Only the Wolves job has Progress equal to Amount (5 of 5), so exactly one green tick is
        // expected. The Rats job at 3 of 8 has none.
        if (ticks.Count != 1) return Say($"{ticks.Count} ticked boxes for one finished mission");

        // And GIVE UP is a real button that asks for an abandon.
        List<string> seen = [];
        Action<string, float, float, float, float> onButton = (label, _, _, _, _) => seen.Add(label);
        // ButtonSeen is a static event, so the handler is removed in finally. Otherwise it would
        // keep running, and keep the list alive, in later checks.
        Widgets.ButtonSeen += onButton;
        try { work.Frame(); }
        finally { Widgets.ButtonSeen -= onButton; }
        if (!seen.Contains("GIVE UP")) return Say("GIVE UP is not published as a button");
        PhysicsSelfTest.Written give = work.Said().First(r => r.Text == "GIVE UP");
        work.Click(new Vector2(give.X + 4, give.Y + 4));
        if (abandoned is null) return Say("a press on GIVE UP asked for nothing");
        return true;
    }

    // -------------------------------------------------------------------------
    // ACHIEVEMENTS
    // -------------------------------------------------------------------------

    private static bool J5Achievements()
    {
        Rig rig = new();
        rig.Show(JournalScreen.Page.Achievements);
        Achievement earned = Achievements.Find(Achievements.KillWith(Archetype.Spear));
        AchievementReward reward = rig.Keeper.RewardFor(earned);
        int of = Achievements.All.Count;
        int have = rig.Keeper.Count;
        rig.Journal.ChooseForChecks(earned.Id);
        rig.Frame();
        List<PhysicsSelfTest.Written> said = rig.Said();

        // The expected text follows the reward: 0 points reads NONE, 1 point reads +1 TO SPEND,
        // and n points reads +n TO SPEND.
        string spend = reward.Points == 0 ? "NONE" : reward.Points == 1 ? "+1 TO SPEND" : $"+{reward.Points} TO SPEND";
        string[] wanted = ["ACHIEVEMENTS", $"{have} EARNED", "WEAPONS", "KILL WITH A SWORD", "KILL WITH A SPEAR",
            "KILL WITH A MUSKET", "EARNED", "NOT YET EARNED", "HOW TO EARN", "REWARDS ON COMPLETION", "EXPERIENCE", "POINTS",
            "COINS", reward.Experience > 0 ? $"+{reward.Experience} XP" : "NONE", spend,
            reward.Coins > 0 ? $"+{reward.Coins} COINS" : "NONE", "PAID THE MOMENT IT IS DONE - ONCE, FOR GOOD.", "THE WHOLE JOURNAL",
            $"{have} OF {of} EARNED"];
        foreach (string w in wanted) if (!said.Any(r => r.Text == w)) return Say("the achievements page never says '" + w + "'");

        // SKILL POINT is the name the old screen wore and has no place in it.
        if (said.Any(r => r.Text.Contains("SKILL POINT", StringComparison.Ordinal))) return Say("the card says SKILL POINT: the word is POINTS");

        // The chosen line's whole card: how to earn it.
        if (!rig.Page().Contains("THRUST OR THROW", StringComparison.Ordinal)) return Say("the card does not say how a spear is earned");

        // A group's own count: the weapons group, which holds every kind's line.
        List<Achievement> weapons = [.. Achievements.All.Where(a => a.Group == AchievementGroup.Weapons)];
        string weaponsCount = $"{weapons.Count(a => rig.Keeper.Has(a.Id))} OF {weapons.Count}";
        if (!said.Any(r => r.Text == weaponsCount)) return Say("the WEAPONS group does not say " + weaponsCount);

        // A tick on the earned rows, and the whole journal's bar.
        if (rig.Ui.QueuedForChecks().Where(q => q.Colour == JournalKit.GreenFill && MathF.Abs(q.W - q.H) < 0.01f && q.W >= 20).ToList() is [])
            return Say("no earned row has a green tick");
        // The whole-journal bar is the lowest PanelDeep track over 300 wide, with a height of 10
        // or 6. Its gold fill is 2 shorter (8 or 4), so both are picked by the largest Y.
        UiRenderer.QueuedQuad bar = rig.Ui.QueuedForChecks()
            .Where(q => q.Colour == CharacterTheme.PanelDeep && q.H is 10 or 6 && q.W > 300).OrderByDescending(q => q.Y).FirstOrDefault();
        UiRenderer.QueuedQuad fill = rig.Ui.QueuedForChecks()
            .Where(q => q.Colour == CharacterTheme.Gold && q.H is 8 or 4 && q.W > 5).OrderByDescending(q => q.Y).FirstOrDefault();
        if (bar.W <= 0 || fill.W <= 0) return Say("the whole-journal line is not drawn");
        // The fill sits inside a 1-pixel border on each side, so the full width is the bar minus
        // 2. For example, 30 of 60 earned on a 402-wide bar gives a 200-wide fill. A 2% tolerance
        // absorbs rounding to whole pixels.
        if (MathF.Abs(fill.W / (bar.W - 2) - (float)have / of) > 0.02f)
            return Say($"the whole-journal line is {fill.W / (bar.W - 2):P1} full, not {(float)have / of:P1}");
        if (rig.Page().Contains('%')) return Say("a percentage on the achievements page");

        // Scrolled to its foot, every group's heading and every line have been on show.
        HashSet<string> seen = [];
        // There is one scroll step per achievement and per group heading, plus one. That is enough
        // to pass every row even if each step moves only one.
        for (int i = 0; i <= Achievements.All.Count + Enum.GetValues<AchievementGroup>().Length; i++)
        {
            foreach (PhysicsSelfTest.Written r in rig.Said()) seen.Add(r.Text);
            rig.Journal.OnScroll(-1);
            rig.Frame();
        }
        foreach (Achievement a in Achievements.All)
            if (!seen.Contains(a.Name.ToUpperInvariant())) return Say("scrolled top to foot, '" + a.Name + "' is never on show");
        foreach (AchievementGroup group in Enum.GetValues<AchievementGroup>())
            if (!seen.Contains(Achievements.GroupName(group))) return Say("scrolled top to foot, the group " + Achievements.GroupName(group) + " is never on show");
        return true;
    }

    // -------------------------------------------------------------------------
    // COLLECTIONS
    // -------------------------------------------------------------------------

    private static bool J6Collections()
    {
        Rig rig = new();
        rig.Show(JournalScreen.Page.Collections);
        List<Blueprints.Shelf> kinds = Blueprints.Collection(Library.Value.All, rig.Shelf);
        int found = kinds.Sum(s => s.Total);
        Blueprints.Shelf swords = kinds.First(s => s.Kind == BlueprintKind.Sword);
        List<PhysicsSelfTest.Written> said = rig.Said();
        string[] heads = ["BLUEPRINTS", $"0 / {found} COLLECTED", "WEAPONS", "ARMOUR",
            "SWORDS", "AXES", "SPEARS", "BOWS", "FIREARMS", "HELMS", "CHESTPLATES", "LEGGINGS", "BOOTS",
            $"0 / {swords.Total} COLLECTED", "NO SWORDS COLLECTED YET", $"{swords.Total} STILL TO FIND.",
            "FIND BLUEPRINTS", "BOOK POSTS HAND THEM OUT, ONE DESIGN A POST.", "CRAFTING LOCATION",
            "BUILT AT A WEAPON FORGE."];
        foreach (string w in heads) if (!said.Any(r => r.Text == w)) return Say("the collection never says '" + w + "'");
        foreach (Blueprints.Shelf shelf in kinds)
        {
            if (!said.Any(r => r.Text == $"0 / {shelf.Total}")) return Say($"{Blueprints.Plural(shelf.Kind)} does not say 0 / {shelf.Total}");
            if (!said.Any(r => r.Text == $"{shelf.Total} STILL TO FIND")) return Say($"{Blueprints.Plural(shelf.Kind)} does not say {shelf.Total} STILL TO FIND");
        }

        // A whole group's counts are rows of its own, the weapon count and the armour count.
        foreach (bool weapons in new[] { true, false })
        {
            List<Blueprints.Shelf> members = kinds.Where(s => Blueprints.IsWeapon(s.Kind) == weapons).ToList();
            if (!said.Any(r => r.Text == $"0 OF {members.Sum(s => s.Total)}"))
                return Say($"the {(weapons ? "WEAPONS" : "ARMOUR")} group does not say 0 OF {members.Sum(s => s.Total)}");
        }

        // The empty card says how many more there are.
        if (!rig.Page().Contains($"{swords.Total} MORE OUT THERE", StringComparison.Ordinal)) return Say("the note on how many more there are is gone");

        // An empty collection shows no model.
        if (rig.Ui.PicturesForChecks.Count == 0 && rig.Ui.QueuedForChecks().Count == 0) return Say("nothing drawn");
        if (rig.Journal.Views.Count != 0) return Say("an empty shelf has a model turning");
        rig.Journal.ChooseKindForChecks(BlueprintKind.Helmet);
        rig.Frame();
        if (!rig.Said().Any(r => r.Text == "NO HELMS COLLECTED YET") || !rig.Page().Contains("BUILT AT AN ARMOUR FORGE.", StringComparison.Ordinal))
            return Say("the helms' shelf does not say NO HELMS COLLECTED YET and where they are built");

        // Found: some swords and some chestplates.
        Rig found2 = new(found: true);
        found2.Show(JournalScreen.Page.Collections);
        List<ItemDefinition> designs = [.. Blueprints.Collection(Library.Value.All, found2.Shelf)
            .First(s => s.Kind == BlueprintKind.Sword).Collected];
        if (designs.Count < 2) return Say("the fixture found fewer than two swords");

        // The list under the kind: every design of it.
        string cardText = found2.Page();
        foreach (ItemDefinition design in designs)
            if (!cardText.Contains(design.Name.ToUpperInvariant(), StringComparison.Ordinal)) return Say("the list of swords found does not name " + design.Name);
        if (!found2.Said().Any(r => r.Text == $"{designs.Count} / {swords.Total} COLLECTED"))
            return Say($"the card does not say {designs.Count} / {swords.Total} COLLECTED");

        // One model turns for the blueprint chosen, in a well inside the page.
        if (found2.Said().Any(r => r.Text == "NO SWORDS COLLECTED YET")) return Say("swords are found and the shelf says none");
        // A fixed spin is set so that the view's Spin can be matched exactly against 1.25.
        found2.Journal.Spin = 1.25f;
        found2.Frame();

        if (found2.Journal.Views.Count != 1) return Say($"{found2.Journal.Views.Count} models turning, not one");
        TradeScreen.CounterView view = found2.Journal.Views[0];
        // The item may be the same object or an equal Id. The check further down requires the
        // library's own object.
        if (view.Item != designs[0] && view.Item.Id != designs[0].Id) return Say("the first blueprint is not the one turning (" + view.Item.Name + ")");
        if (view.PxPerVoxel <= 0 || MathF.Abs(view.Spin - 1.25f) > 0.0001f) return Say($"the model's scale is {view.PxPerVoxel} and its spin {view.Spin}");
        if (view.W <= 0 || view.X < found2.Journal.BodyRect.X || view.X + view.W > found2.Journal.BodyRect.X + found2.Journal.BodyRect.W)
            return Say("the model's well is not inside the page");
        // The clip must cover the whole well, or the turning model would be cut at its edges.
        if (view.ClipW < view.W || view.ClipH < view.H) return Say("the model's clip is smaller than its well");

        // The second of them too: a press on its row turns that one.
        PhysicsSelfTest.Written second = found2.Said().First(r => r.Text == designs[1].Name.ToUpperInvariant()
            && r.X > found2.Journal.BodyRect.X + found2.Journal.BodyRect.W * 0.45f);
        found2.Click(new Vector2(second.X + 4, second.Y + 4));
        if (found2.Journal.Views.Count != 1 || found2.Journal.Views[0].Item.Id != designs[1].Id)
            return Say("a press on " + designs[1].Name + " turns " + (found2.Journal.Views.FirstOrDefault().Item?.Name ?? "nothing"));

        // A kind with none found has nothing turning.
        found2.Journal.ChooseKindForChecks(BlueprintKind.Bow);
        found2.Frame();
        if (found2.Journal.Views.Count != 0) return Say("a kind with none found has a model turning");

        // An armour design turns the same way, and only on a page that has a model well.
        found2.Journal.ChooseKindForChecks(BlueprintKind.Chest);
        found2.Frame();
        if (found2.Journal.Views.Count != 1 || found2.Journal.Views[0].Item.Category != ItemCategory.Armour)
            return Say("a chestplate found does not turn");
        found2.Show(JournalScreen.Page.Quests);
        if (found2.Journal.Views.Count != 0) return Say("a model turns on the quests page");

        // The model turning is the library's own design object, visit after visit.
        ItemDefinition lone = Library.Value.All.First(i => i.Id == designs[0].Id);
        found2.Journal.Reset();
        found2.Journal.Show(JournalScreen.Page.Collections);
        found2.Journal.ChooseKindForChecks(BlueprintKind.Sword);
        found2.Frame();
        // Comparing by reference rather than by Id proves that the view holds the library's shared
        // ItemDefinition.
        if (found2.Journal.Views.Count != 1 || found2.Journal.Views[0].Item != lone)
            return Say("the model turning is not the library's own design object: each visit would bake a model of its own");

        // The card's bar: the designs found over the designs there are.
        int collected = designs.Count;
        UiRenderer.QueuedQuad done = found2.Ui.QueuedForChecks()
            .Where(q => q.Colour == CharacterTheme.PanelDeep && q.H == 14 && q.W > 200)
            .OrderBy(q => q.Y).FirstOrDefault();
        UiRenderer.QueuedQuad kindFill = found2.Ui.QueuedForChecks()
            .Where(q => q.Colour == CharacterTheme.Gold && q.H == 12 && q.W > 5).OrderBy(q => q.Y).FirstOrDefault();
        if (done.W <= 0 || kindFill.W <= 0) return Say("the card's progress line is not drawn");
        // This uses the same 2-pixel border rule as the journal bar. The collection card's track
        // is 14 high and its fill 12, with the topmost of each taken.
        if (MathF.Abs(kindFill.W / (done.W - 2) - (float)collected / swords.Total) > 0.02f)
            return Say($"the card's progress line is {kindFill.W / (done.W - 2):P1} full, not {(float)collected / swords.Total:P1} ({collected} of {swords.Total})");

        // A fresh journal reads the shelf again when it opens, so a blueprint earned while the
        // screen was shut shows.
        Rig fresh = new();
        fresh.Show(JournalScreen.Page.Collections);
        if (!fresh.Said().Any(r => r.Text == $"0 / {Blueprints.Collection(Library.Value.All, fresh.Shelf).Sum(s => s.Total)} COLLECTED"))
            return Say("the empty collection does not say 0 collected");
        ItemDefinition granted = Blueprints.Eligible(Library.Value.All, BlueprintKind.Sword, 1).First();
        Blueprints.Grant(fresh.Shelf, granted);
        fresh.Journal.Reset();
        fresh.Frame();
        if (!fresh.Said().Any(r => r.Text.StartsWith("1 / ", StringComparison.Ordinal) && r.Text.EndsWith(" COLLECTED", StringComparison.Ordinal)))
            return Say("Reset does not read the shelf again: the blueprint just granted is missing");
        if (!fresh.Said().Any(r => r.Text == granted.Name.ToUpperInvariant()))
            return Say("the blueprint just granted, " + granted.Name + ", is not listed after Reset");

        // More found than the list holds: it shows what fits, and its wheel scrolls it.
        Rig many = new(many: true);
        many.Show(JournalScreen.Page.Collections);
        List<ItemDefinition> all =
            [.. Blueprints.Collection(Library.Value.All, many.Shelf).First(s => s.Kind == BlueprintKind.Sword).Collected];
        // Four swords from the first loop and up to 16 more must reach at least 9, or the list
        // would never need to scroll.
        if (all.Count < 9) return Say($"the fixture found only {all.Count} swords: the list never outgrows its room");
        string top = all[0].Name.ToUpperInvariant();
        List<PhysicsSelfTest.Written> shown = [.. many.Said()
            .Where(r => r.X > many.Journal.BodyRect.X + many.Journal.BodyRect.W * 0.5f
                && all.Any(d => d.Name.ToUpperInvariant() == r.Text))];
        if (shown.Count == 0 || shown.Count >= all.Count)
            return Say($"{shown.Count} of {all.Count} blueprints on show: the list should show some and not all");
        if (shown[0].Text != top) return Say($"the list starts at {shown[0].Text}, not {top}");
        Vector2 onTheList = new(shown[0].X + 6, shown[0].Y + 6);
        // The kinds column is recorded before scrolling so the check can prove that the wheel over
        // the blueprints leaves that column alone.
        string before = string.Join('|', many.Said().Where(r => r.X < many.Journal.BodyRect.X + many.Journal.BodyRect.W * 0.45f).Select(r => r.Text));
        // One frame with the pointer over the list comes before the scroll, because the journal
        // learns where the pointer is only from a drawn frame.
        many.Frame(onTheList);
        many.Journal.OnScroll(-2);
        many.Frame(onTheList);
        List<PhysicsSelfTest.Written> scrolled = [.. many.Said()
            .Where(r => r.X > many.Journal.BodyRect.X + many.Journal.BodyRect.W * 0.5f
                && all.Any(d => d.Name.ToUpperInvariant() == r.Text))];
        if (scrolled.Count == 0 || scrolled[0].Text == top) return Say("the wheel over the list of blueprints did not scroll it");
        string after = string.Join('|', many.Said().Where(r => r.X < many.Journal.BodyRect.X + many.Journal.BodyRect.W * 0.45f).Select(r => r.Text));
        if (after != before) return Say("the wheel over the blueprints scrolled the kinds as well");
        PhysicsSelfTest.Written pick = scrolled[0];
        many.Click(new Vector2(pick.X + 4, pick.Y + 4));
        if (many.Journal.Views.Count != 1 || many.Journal.Views[0].Item.Name.ToUpperInvariant() != pick.Text)
            return Say("a press on " + pick.Text + ", scrolled to, turns " + (many.Journal.Views.FirstOrDefault().Item?.Name ?? "nothing"));

        // Off the list, the wheel leaves the blueprints where they are.
        Rig elsewhere = new(many: true);
        elsewhere.Show(JournalScreen.Page.Collections);
        string fromTop = elsewhere.Said().Where(r => r.X > elsewhere.Journal.BodyRect.X + elsewhere.Journal.BodyRect.W * 0.5f
            && all.Any(d => d.Name.ToUpperInvariant() == r.Text)).Select(r => r.Text).First();
        elsewhere.Journal.OnScroll(-2);
        elsewhere.Frame();
        string fromElsewhere = elsewhere.Said().Where(r => r.X > elsewhere.Journal.BodyRect.X + elsewhere.Journal.BodyRect.W * 0.5f
            && all.Any(d => d.Name.ToUpperInvariant() == r.Text)).Select(r => r.Text).First();
        // With no frame carrying a pointer position, the pointer stays at (-1,-1). A scroll must
        // then leave the list's first visible blueprint unchanged.
        return fromElsewhere == fromTop || Say("the wheel with the pointer off the list scrolled the blueprints");
    }

    // -------------------------------------------------------------------------
    // THE ART
    // -------------------------------------------------------------------------

    private static bool J7GameArt()
    {
        // The thumbnail service is a process-wide static. It is swapped for a recording one and
        // always put back in finally, so later checks see the original.
        ItemThumbnailService shared = ItemThumbnails.Current;
        try
        {
            Recorder painter = new();
            ItemThumbnailService service = new(painter);
            ItemThumbnails.Current = service;

            Rig rig = new(found: true);
            foreach (JournalScreen.Page page in new[] { JournalScreen.Page.Collections, JournalScreen.Page.Achievements, JournalScreen.Page.TownBoard })
            {
                rig.Show(page);
                // Settle waits for queued paints to finish, so that every request made by this
                // page is in the recorder before the next page is shown.
                service.Settle();
            }
            rig.Show(JournalScreen.Page.Collections);

            List<ItemDefinition> items = painter.Items();
            HashSet<string> asked = new(items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            // The simple silver sword, an axe, a spear, a bow and a firearm, and the Skysteel
            // helm, cuirass, greaves, boots and shield ...
            foreach (string id in new[] { "new_sword", "iron_felling_axe", "iron_winged_spear", "copper_nocked_bow", "steel_lined_musket",
                "skysteel_helm", "skysteel_cuirass", "skysteel_greaves", "skysteel_boots", "skysteel_aegis" })
                if (!asked.Contains(id)) return Say("the journal never asked for " + id);
            JournalArt art = new(Library.Value.All);
            foreach ((BlueprintKind kind, string name) in new[]
            {
                (BlueprintKind.Helmet, "SKYSTEEL HELM"), (BlueprintKind.Chest, "SKYSTEEL CUIRASS"),
                (BlueprintKind.Legs, "SKYSTEEL GREAVES"), (BlueprintKind.Boots, "SKYSTEEL BOOTS"),
            })
                if (art.Of(kind)?.Name.ToUpperInvariant() != name) return Say($"{kind} stands for {art.Of(kind)?.Name ?? "nothing"}, not {name}");
            if (art.Of(JournalArt.Emblem.Shield)?.Name.ToUpperInvariant().Contains("AEGIS") != true) return Say("the shield is " + art.Of(JournalArt.Emblem.Shield)?.Name);
            if (art.Of(JournalArt.Emblem.Sword)?.Id != "new_sword") return Say("the sword is not the simple silver sword");
            HashSet<string> skysteel = new(["skysteel_helm", "skysteel_cuirass", "skysteel_greaves", "skysteel_boots"]);
            // ... and of armour there is no other, but for the blueprints the fixture found.
            HashSet<string> foundIds = new(rig.Found.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
            // Blueprints the fixture granted are drawn as themselves, so they are left out. Every
            // other armour request must be one of the four Skysteel pieces.
            foreach (ItemDefinition item in items.Where(i => i.Category == ItemCategory.Armour && !foundIds.Contains(i.Id)))
            {
                if (!skysteel.Contains(item.Id)) return Say($"the journal asked for armour that is not Skysteel: {item.Name} ({item.Id})");
            }
            // ... and the game's own pieces: the post that hands blueprints out, the weapon
            // bench, and the town hall the board hangs by.
            HashSet<string> assets = new(items.Where(i => i.Category == ItemCategory.Asset).Select(i => i.Asset), StringComparer.OrdinalIgnoreCase);
            foreach (string asset in new[] { "post_sword", "bench_weapon", "structure:town_hall" })
                if (!assets.Contains(asset)) return Say("the journal never asked for the asset " + asset);

            // And the collection page draws its pictures.
            rig.Show(JournalScreen.Page.Collections);
            service.Settle();
            rig.Frame();
            IReadOnlyList<UiRenderer.QueuedPicture> pictures = rig.Ui.PicturesForChecks;
            if (pictures.Count < 9) return Say($"{pictures.Count} pictures on the collection page");

            // And the one for a kind with nothing found: the book's design in its faded form.
            // A fresh journal with no shelf.
            Rig empty = new();
            empty.Show(JournalScreen.Page.Collections);
            service.Settle();
            empty.Frame();
            // A faded picture is told apart by its alpha of 0.42. An empty shelf must show exactly
            // one, the book's design for the chosen kind.
            int absent = empty.Ui.PicturesForChecks.Count(p => MathF.Abs(p.Alpha - 0.42f) < 0.001f);
            if (absent != 1) return Say($"{absent} faded pictures on an empty shelf, not one");

            // A line's own emblem is that line's own game thing.
            Achievement a1 = Achievements.Find(Achievements.KillWith(Archetype.Sword));
            Achievement a2 = Achievements.Find(Achievements.Craft(Archetype.Bow));
            if (art.ForAchievement(a1)?.Id != "new_sword" || art.ForAchievement(a2)?.Id != "copper_nocked_bow")
                return Say("a kill with a sword or a craft of a bow is not the game's sword or bow");
            if (art.ForAchievement(Achievements.Find("craft.armour"))?.Id != "skysteel_cuirass")
                return Say("crafting armour is not the Skysteel cuirass");
        }
        finally { ItemThumbnails.Current = shared; }

        return true;
    }

    /// <summary>Records the items a paint was asked for, and hands back a plain square for each.</summary>
    private sealed class Recorder : IThumbnailPainter
    {
        public readonly List<ItemDefinition> Asked = [];
        /// <summary>
        /// Draw can be called from the service's worker threads, so additions to Asked are locked,
        /// and Items returns a copy taken under the same lock.
        /// </summary>
        public (byte[] Colour, float[] Depth) Draw(ItemDefinition item)
        {
            lock (Asked) Asked.Add(item);
            int size = 512;
            byte[] colour = new byte[size * size * 4];
            float[] depth = new float[size * size];
            // The middle half of a 512 square is filled with one opaque colour at a depth of 8,
            // which gives the finishing step a shape to crop around the margin.
            for (int y = size / 4; y < size * 3 / 4; y++)
                for (int x = size / 4; x < size * 3 / 4; x++)
                {
                    int o = (y * size + x) * 4;
                    colour[o] = 180; colour[o + 1] = 150; colour[o + 2] = 90; colour[o + 3] = 255;
                    depth[y * size + x] = 8f;
                }
            return (colour, depth);
        }
        public byte[][] FinishAll(byte[] colour, float[] depth, int[] sizes, float margin = 0.07f) =>
            ThumbnailFinish.FinishAll(colour, depth, sizes, FinishSettings.Off, margin);
        public List<ItemDefinition> Items() { lock (Asked) return [.. Asked]; }
    }

    // -------------------------------------------------------------------------
    // EVERY CANVAS
    // -------------------------------------------------------------------------

    /// <summary>
    /// The journal at rest, on every page and state, drawn where the real one draws it, with
    /// every word read back from the canvas: each is inside the window and clear of every
    /// other. A row the text does not fit is drawn over the row beneath, so a check over words
    /// can pass while the page reads as nothing.
    /// </summary>
    private static bool J8Sweep()
    {
        int words = 0;
        foreach ((int width, int height) in Canvases)
        {
            foreach (string state in new[] { "quests-done", "quests-on", "quests-next", "quests-shipwrecked", "quests-shipwrecked-last", "board-empty", "board-work",
                "ach-spear", "ach-bosses", "ach-end", "col-empty", "col-armour", "col-found", "col-found-armour", "col-many" })
            {
                // The quests-on and quests-next states need exactly one quest done so that the
                // next one has not started, and the SHIPWRECKED states need none. Every other
                // state finishes the whole story.
                Rig rig = new(done: state is "quests-on" or "quests-next" ? 1 : state.StartsWith("quests-shipwrecked", StringComparison.Ordinal) ? 0 : -1,
                    found: state.StartsWith("col-found", StringComparison.Ordinal), nextOne: state == "quests-next", many: state == "col-many")
                { Width = width, Height = height };
                switch (state)
                {
                    case "quests-on":
                        rig.Quests.Start(Quests.BackOnYourFeet);
                        for (int i = 0; i < 12; i++) rig.Quests.Advance("harvest_flax");
                        rig.Journal.Show(JournalScreen.Page.Quests);
                        break;
                    case "quests-shipwrecked":
                        rig.Quests.Start(Quests.Shipwrecked);
                        rig.Quests.Finish();
                        rig.Journal.Show(JournalScreen.Page.Quests);
                        break;
                    case "quests-shipwrecked-last":
                        rig.Quests.Start(Quests.Shipwrecked);
                        while (rig.Quests.Objective is { } objective && rig.Quests.Step < Quests.Shipwrecked.Objectives.Count - 1)
                            rig.Quests.Complete(objective.Id);
                        rig.Journal.Show(JournalScreen.Page.Quests);
                        break;
                    case "board-empty":
                        rig.Journal.Show(JournalScreen.Page.TownBoard);
                        break;
                    case "board-work":
                        rig.Boards.AdoptLedger([
                            new SavedTownJob { Need = "n1", Kind = TownNeedKind.Cull, Village = "Thorncombe", Title = "Cull Wolves", Target = "Wolf", TargetName = "WOLVES", Amount = 5, Progress = 5, RewardCoins = 40, RewardReputation = 2 },
                            new SavedTownJob { Need = "n2", Kind = TownNeedKind.Deliver, Village = "Briarhold", Title = "A Letter For Karnholt", PlaceName = "KARNHOLT", RewardCoins = 25, RewardReputation = 1 },
                        ]);
                        rig.Journal.Show(JournalScreen.Page.TownBoard);
                        break;
                    case "ach-spear":
                        rig.Journal.Show(JournalScreen.Page.Achievements);
                        rig.Journal.ChooseForChecks(Achievements.KillWith(Archetype.Spear));
                        break;
                    case "ach-bosses":
                        rig.Journal.Show(JournalScreen.Page.Achievements);
                        rig.Journal.ChooseForChecks("milestone.bosses");
                        break;
                    case "ach-end":
                        rig.Journal.Show(JournalScreen.Page.Achievements);
                        rig.Journal.ChooseForChecks("milestone.bosses");
                        rig.Journal.OnScroll(-1000);
                        break;
                    case "col-armour":
                        rig.Journal.Show(JournalScreen.Page.Collections);
                        rig.Journal.ChooseKindForChecks(BlueprintKind.Boots);
                        break;
                    case "col-found-armour":
                        rig.Journal.Show(JournalScreen.Page.Collections);
                        rig.Journal.ChooseKindForChecks(BlueprintKind.Chest);
                        break;
                    // This guard only catches quests states not handled above, which are
                    // quests-done and quests-next. Every other state, col-empty, col-found and
                    // col-many, falls to the default case with the sword shelf chosen.
                    case var _ when state.StartsWith("quests", StringComparison.Ordinal):
                        rig.Journal.Show(JournalScreen.Page.Quests);
                        break;
                    default:
                        rig.Journal.Show(JournalScreen.Page.Collections);
                        rig.Journal.ChooseKindForChecks(BlueprintKind.Sword);
                        break;
                }
                rig.Frame();
                (float wx, float wy, float ww, float wh) = rig.Journal.WindowRect;
                List<PhysicsSelfTest.Written> said = rig.Said();
                words += said.Count;
                foreach (PhysicsSelfTest.Written w in said)
                {
                    // A 0.01 slack lets text that ends exactly on the window's edge pass despite
                    // float rounding.
                    if (w.X < wx - 0.01f || w.Right > wx + ww + 0.01f || w.Y < wy - 0.01f || w.Bottom > wy + wh + 0.01f)
                        return Say($"{state} on {width}x{height}: '{w.Text}' ({w.X:0},{w.Y:0} to {w.Right:0},{w.Bottom:0}) is outside the window ({wx:0},{wy:0} {ww:0}x{wh:0})");
                }
                for (int i = 0; i < said.Count; i++)
                {
                    for (int j = i + 1; j < said.Count; j++)
                    {
                        PhysicsSelfTest.Written a = said[i], b = said[j];
                        // Two runs are clear when either one ends at or before the other begins on
                        // either axis. Edges that only meet do not count as touching.
                        if (a.Right <= b.X || b.Right <= a.X || a.Bottom <= b.Y || b.Bottom <= a.Y) continue;
                        return Say($"{state} on {width}x{height}: '{a.Text}' ({a.X:0},{a.Y:0}) and '{b.Text}' ({b.X:0},{b.Y:0}) touch");
                    }
                }
            }
        }
        // This count of 15 must match the number of states listed above.
        Console.WriteLine($"    {words} runs of words over {Canvases.Length * 15} frames, each inside the window and clear of every other");
        return true;
    }
    // -------------------------------------------------------------------------
    // BEHAVIOUR AND WIRING
    // -------------------------------------------------------------------------

    private static bool J9Behaviour()
    {
        // A press on a line writes it out: another quest, and each one's progress with it.
        Rig rig = new(done: 6);
        rig.Frame();
        List<QuestBookLine> book = QuestBook.Of(rig.Quests);
        PhysicsSelfTest.Written second = rig.Said().First(r => r.Text == book[1].Quest.Title.ToUpperInvariant()
            && r.X < rig.Journal.BodyRect.X + rig.Journal.BodyRect.W * 0.45f);
        rig.Click(new Vector2(second.X + 4, second.Y + 4));
        if (!rig.Said().Any(r => r.Text == book[1].Quest.Title.ToUpperInvariant() && r.Scale >= 3
            && r.X > rig.Journal.BodyRect.X + rig.Journal.BodyRect.W * 0.45f))
            return Say("a press on the second quest did not write it out");

        // On the achievements page a press on another line writes it out large.
        rig.Show(JournalScreen.Page.Achievements);
        PhysicsSelfTest.Written kill = rig.Said().First(r => r.Text == "KILL WITH A BOW");
        rig.Click(new Vector2(kill.X + 4, kill.Y + 4));
        if (!rig.Said().Any(r => r.Text == "KILL WITH A BOW" && r.Scale >= 4))
            return Say("a press on KILL WITH A BOW did not write it out");

        // And the wheel scrolls the list.
        HashSet<string> before = [.. rig.Said()
            .Where(r => r.X < rig.Journal.BodyRect.X + rig.Journal.BodyRect.W * 0.4f).Select(r => r.Text)];
        for (int i = 0; i < 6; i++) rig.Journal.OnScroll(-1);
        rig.Frame();
        HashSet<string> after = [.. rig.Said()
            .Where(r => r.X < rig.Journal.BodyRect.X + rig.Journal.BodyRect.W * 0.4f).Select(r => r.Text)];
        // The first row, KILL WITH A SWORD, still being on show means the list never left its top,
        // even if other text changed.
        if (before.SetEquals(after) || after.Contains("KILL WITH A SWORD")) return Say("the wheel did not scroll the achievements");

        // A press on a kind with blueprints found turns one of them.
        Rig shelf = new(found: true);
        shelf.Show(JournalScreen.Page.Collections);
        // The variable is named helmets but the press lands on the CHESTPLATES row.
        PhysicsSelfTest.Written helmets = shelf.Said().First(r => r.Text == "CHESTPLATES");
        shelf.Click(new Vector2(helmets.X + 4, helmets.Y + 4));
        if (shelf.Journal.Views.Count != 1 || shelf.Journal.Views[0].Item.Category != ItemCategory.Armour)
            return Say("a press on CHESTPLATES did not turn a chestplate");
        shelf.Journal.Reset();
        shelf.Frame();

        // The game hands the journal the counter's measure and spin, and draws its models.
        string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
        foreach ((string line, string what) in new[]
        {
            ("_journal.Measure = item => _scene.MeasureCounterItem(item);", "the journal is not given the counter's measure"),
            ("_journal.Spin = _elapsed * 0.9f;", "the journal is not given the counter's spin"),
            ("case Screen.Journal when !ModalOpen && !OnlineOfferUp:\n                DrawTradeBoxes(uiWidth, uiHeight, _journal.Views);",
                "the journal's models are not drawn by the counter's pass (and held back while an online invitation dims the screen)"),
            ("_scene?.WarmStructure(\"town_hall\");", "the town hall is not baked off the render thread as the journal opens"),
        })
        {
            if (!game.Contains(line)) return Say("Game: " + what);
        }
        // And the old hint on the tab bar is gone.
        if (game.Contains("CLICK A LINE TO READ IT", StringComparison.Ordinal)) return Say("Game still hangs the old hint on the tab bar over the journal");

        // The font carries the ampersand the header needs.
        if (BitmapFont.IndexOf('&') == BitmapFont.IndexOf(' ')) return Say("the font has no ampersand");

        // And the model is the counter's own view and fit.
        string journal = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "JournalScreen.Collections.cs")).Replace("\r\n", "\n");
        return journal.Contains("TradeScreen.CounterView(") && journal.Contains("CounterLayout.Scale(")
            || Say("the journal's well is not the counter's own view and fit");
    }

    /// <summary>Every plate outlined in gold stands on the warm brown selection fill.</summary>
    private static bool BrownUnderGold(UiRenderer ui, out string why)
    {
        why = "";
        List<UiRenderer.QueuedQuad> all = ui.QueuedForChecks();
        List<UiRenderer.QueuedQuad> links = [.. all.Where(q => q.Colour == CharacterTheme.Gold && q.H == 2f && q.W >= 200)];
        if (links.Count == 0) { why = "nothing is outlined in gold"; return false; }
        // The outlines are grouped by X and width so that the top and bottom edges of one plate
        // land together. The plate's fill must share that X and width and start at the top edge.
        foreach (IGrouping<(float X, float W), UiRenderer.QueuedQuad> plate in links.GroupBy(q => (q.X, q.W)))
        {
            float top = plate.Min(q => q.Y);
            if (!all.Any(q => q.Colour == CharacterTheme.SelectedFill && q.X == plate.Key.X && q.W == plate.Key.W
                && MathF.Abs(q.Y - top) < 0.01f))
            { why = $"the plate outlined in gold at {plate.Key.X:0},{top:0} ({plate.Key.W:0} wide) is not on the warm brown"; return false; }
        }
        return true;
    }

    /// <summary>The colour of the last quad drawn under a point, or null where nothing is drawn.</summary>
    private static Vector4? TopColourAt(UiRenderer ui, float x, float y)
    {
        Vector4? best = null;
        foreach (UiRenderer.QueuedQuad q in ui.QueuedForChecks())
            if (x >= q.X && x < q.X + q.W && y >= q.Y && y < q.Y + q.H) best = q.Colour;
        return best;
    }
}
