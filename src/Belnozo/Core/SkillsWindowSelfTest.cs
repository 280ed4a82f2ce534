using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Checks for the Skills tab in its window: that the tab sits in the journal's
/// own window with SKILLS large at its left and the tally of what is learned at
/// its right; that at every canvas every word is inside the window and clear of
/// the rest; that the proportions and the selection read right; that there is an
/// icon for every skill and it is inside its square; that the buttons do what
/// they say, including that a key for a skill not yet learned does nothing.
/// </summary>
public static class SkillsWindowSelfTest
{
    public static int Run()
    {
        // Only sounds the sound bank actually holds are accepted while the animations load.
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);
        // The world rings go back to their reset state so this section does not start on state
        // left by whatever ran before it.
        WorldRings.Reset();
        // A fresh folder per run, named with a 32-digit hex Guid, so repeated runs never share a
        // dungeon database.
        string path = Path.Combine(Path.GetTempPath(), "belnozo_skillswin_" + Guid.NewGuid().ToString("N"));
        // Kept so the finally block can put the real icon pieces back whether or not the checks
        // pass.
        AssetDatabase realPieces = ItemIcon.Pieces;
        try
        {
            Directory.CreateDirectory(path);
            DungeonDatabase dungeons = new(path);
            dungeons.Load();
            // The override goes in before the saves, so the library sees exactly the three
            // blueprints below and nothing else.
            DungeonLibrary.UseOverride(null, dungeons);
            // Chains is taught by two bosses on purpose: SW9 requires two teachers and an unlock
            // line that counts one other boss.
            dungeons.Save(new DungeonBlueprint { Id = "skills_a", Name = "Abandoned Church Basement",
                Bosses = [new DungeonBoss { Room = 1, Mob = "glare_skeleton", Teaches = "chains" }] });
            dungeons.Save(new DungeonBlueprint { Id = "skills_b", Name = "Second Deep",
                Bosses = [new DungeonBoss { Room = 1, Mob = "brute", Teaches = "chains" }] });
            // Venomspit has a single teacher, so the library holds one-teacher, two-teacher and
            // untaught skills.
            dungeons.Save(new DungeonBlueprint { Id = "skills_c", Name = "The Molten Grid",
                Bosses = [new DungeonBoss { Room = 1, Mob = "grid_serpent", Teaches = "venomspit" }] });
            // The icon pieces come from the game's own asset designs, so the icons checked are the
            // ones the game draws.
            AssetDatabase pieces = new(Paths.AssetDesigns);
            pieces.Load();
            ItemIcon.Pieces = pieces;
            return RunChecks();
        }
        finally
        {
            // The override and the pieces are undone even when a check throws, so later suites see
            // the real library.
            DungeonLibrary.UseOverride(null, null);
            ItemIcon.Pieces = realPieces;
            // A temp folder that cannot be deleted is left behind instead of turning a passing run
            // into a failure.
            try { Directory.Delete(path, true); } catch (IOException) { }
        }
    }

    private static int RunChecks()
    {
        // Each Check adds 0 or 1, so the result counts failed sections, from 0 to 9.
        int failures = 0;
        failures += Check("SW1 THE FRAME: SKILLS large at the left of a raised header in the journal's own window; at the right the tally of what is learned (n OF 14 LEARNED, gold while there is more to find, green when all, muted when none) over the line that says what the tab is for; the old full-width panel and the bar's hint are gone", SW1Frame);
        failures += Check("SW2 THE PROPORTIONS: the selected skill's column a quarter of the width, the list of skills a quarter and the tree half - the list a third of a row and the five tier columns the rest", SW2Proportions);
        failures += Check("SW3 ONE SELECTION: the chosen skill's row and the chosen tier's line wear the thin gold outline on a warm brown, the tier looked at wears one round its node, and nothing else does; no SELECTED label, no gold fill; a press moves it", SW3Selection);
        failures += Check("SW4 THE NODES: a gold square for each tier held, a paler outline for the next to earn (only where a skill is learned or a boss teaches it), a dark one for the rest; the rail gold as far as the tier held; the key a skill is on in a gold square at the end of its plate", SW4Nodes);
        failures += Check("SW5 THE ICONS: a coloured icon made for every skill - each its own picture, each inside its square, three colours at least, never the thin brown drawing - drawn faded for a skill nothing teaches, none for a clip that is not one; the hotbar's slot wears the same", SW5Icons);
        failures += Check("SW6 EVERY CANVAS: from the smallest window to an ultrawide and a tall 4:3, every word is inside the window and none touches another; all skills on screen where the window is big enough (a track and the wheel where it is not); the film first in its column, the five tiers and the two keys clear of each other", SW6Sweep);
        failures += Check("SW7 BEHAVIOUR: a press on a row chooses the skill, on a node that tier of it, on a tier's line that tier; the keys bind, swap and let go, and are dead for a skill not learned (and not reported as buttons); the wheel scrolls the smallest window's list; Reset goes back to the top", SW7Behaviour);
        failures += Check("SW8 WIRING: the bar's hint for the tab is gone (the header says it), the hotbar slot draws the icon set, the old circles and column constants are gone, the screen is split into its three files, the shot tool takes a canvas, and the suite runs this section", SW8Wiring);
        failures += Check("SW9 THE WORDING: a skill held says TIER n OF 5 on its row and in the column's pill, in green, and the film opens on the tier held; one a boss teaches says TAUGHT BY the boss, NOT LEARNED in gold and the unlock line (DEFEAT THE boss IN dungeon ON TIER n TO UNLOCK THIS LEVEL, with the other bosses counted) on the tier to earn, the film on tier 1; one nobody teaches says NOT YET EARNABLE and has no unlock line; the top tier says so; the headings SKILL and TIER 1 to TIER 5 with the tier looked at lit", () => SW9Wording());
        Console.WriteLine(failures == 0 ? "All skills window checks passed." : $"{failures} skills window check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// A throwing check counts as one failure and prints its stack, and the sections after it still
    /// run.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (Exception ex) { Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); return 1; }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// This always returns false, so "return Say(...)" and "cond || Say(...)" print the reason and
    /// fail in one expression.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    // src/Belnozo under the folder that holds the solution, or under the
    // working folder when no such folder is found.
    private static string SourceRoot()
    {
        // The search climbs from the binary's folder until a folder holding Belnozo.slnx turns
        // up; with none, the path falls back to one relative to the working folder.
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    // The colour of the last quad queued over a point, or null where none is.
    private static Vector4? TopColourAt(UiRenderer ui, float x, float y)
    {
        Vector4? top = null;
        // Later quads paint over earlier ones, so the last quad that holds the point wins. The
        // bounds are half-open, so a point on a shared edge belongs to the right or lower quad.
        foreach (UiRenderer.QueuedQuad q in ui.QueuedForChecks())
            if (x >= q.X && x < q.X + q.W && y >= q.Y && y < q.Y + q.H) top = q.Colour;
        return top;
    }

    // Outside a window by less than a pixel over a thousand is the float sums
    // meeting themselves, not a border slipping off the panel.
    private static bool Inside((float X, float Y, float W, float H) inner, (float X, float Y, float W, float H) outer, float slack = 0.01f)
        => inner.X >= outer.X - slack && inner.Y >= outer.Y - slack
           && inner.X + inner.W <= outer.X + outer.W + slack && inner.Y + inner.H <= outer.Y + outer.H + slack;

    // SW1. The window is the journal's, with the title at the left, the tally at
    // the right and the line about the tab under it. Runs at 1920 x 1080.
    private static bool SW1Frame()
    {
        Rig rig = new Rig();
        rig.Frame();
        (float X, float Y, float W, float H) window = rig.Screen.WindowRect;
        List<PhysicsSelfTest.Written> said = rig.Said();
        // The default rig teaches five skills, hence the "5 OF total" tally below.
        int total = SkillsScreen.Abilities().Count;
        // The title at the left, large, where the Journal's is.
        List<PhysicsSelfTest.Written> title = said.Where(r => r.Text == "SKILLS").ToList();
        // Large means scale 4 or more, and left means starting within the first fifth of the
        // window.
        if (title.Count != 1 || title[0].Scale < 4 || title[0].X > window.X + window.W * 0.2f)
            return Say($"SKILLS is not written once, large, at the left of the header ({title.Count} runs)");
        // The tally at the right, in gold while there is more to learn.
        List<PhysicsSelfTest.Written> tally = said.Where(r => r.Text == $"5 OF {total} LEARNED").ToList();
        if (tally.Count != 1 || tally[0].X < window.X + window.W * 0.5f || tally[0].Colour != CharacterTheme.Gold)
            return Say($"the tally '5 OF {total} LEARNED' is not at the right in gold ({tally.Count} runs)");
        // And the line under the tally saying what the tab is for.
        List<PhysicsSelfTest.Written> tip = said.Where(r => r.Text.Contains("BIND WHAT YOU KNOW TO F AND Q")
            && r.Text.StartsWith("BOSSES TEACH ABILITIES", StringComparison.Ordinal)).ToList();
        // The tip must start past 30% of the width and must not sit above the tally.
        if (tip.Count != 1 || tip[0].X < window.X + window.W * 0.3f || tip[0].Y < tally[0].Y)
            return Say("the line that says what the tab is for is not under the tally at the right");
        // No "SELECTED" label floating in a corner.
        if (said.Any(r => r.Text.Contains("SELECTED", StringComparison.Ordinal)))
            return Say("a SELECTED label is written");
        List<UiRenderer.QueuedQuad> quads = rig.Ui.QueuedForChecks();
        // The match uses exact float equality, so the frame band has to be queued at precisely the
        // window's rect.
        if (!quads.Any(q => q.Colour == CharacterTheme.EdgeDark && q.X == window.X && q.Y == window.Y && q.W == window.W && q.H == window.H))
            return Say("the window's frame band is not drawn at the window's rect");
        // The journal's own screen lays out the same window.
        JournalScreen journal = new(rig.Widgets);
        journal.Layout(1920, 1080);
        (float X, float Y, float W, float H) jw = journal.WindowRect;
        if (jw.X != window.X || jw.Y != window.Y || jw.W != window.W || jw.H != window.H)
            return Say($"the window {window} is not the journal's {journal.WindowRect}");
        // The old full-width panel under the bar is gone.
        if (quads.Any(q => q.Colour == Widgets.Panel && q.W >= 1919 && q.Y >= 39f && q.Y <= 41f))
            return Say("the old full-width panel is still drawn under the bar");
        // The tally with every skill learned reads green.
        Rig all = new Rig(taught: false);
        foreach (string id in SkillsScreen.Abilities()) all.Player.TeachAbility(id, 5);
        all.Frame();
        // When nothing matches, FirstOrDefault gives the default, whose Text is null; that is what
        // the check reads as missing.
        PhysicsSelfTest.Written greenTally = all.Said().FirstOrDefault(r => r.Text == $"{total} OF {total} LEARNED");
        if (greenTally.Text == null || greenTally.Colour != CharacterTheme.Green)
            return Say("with every skill learned the tally is not green");
        // And muted when none is.
        Rig none = new Rig(taught: false);
        none.Frame();
        PhysicsSelfTest.Written mutedTally = none.Said().FirstOrDefault(r => r.Text == $"0 OF {total} LEARNED");
        return mutedTally.Text != null && mutedTally.Colour == CharacterTheme.Muted
            || Say("with none learned the tally is not muted");
    }

    // SW2. The column, the list and the tree against the window's inside, at
    // every canvas.
    private static bool SW2Proportions()
    {
        foreach ((int width, int height) in Canvases)
        {
            Rig rig = new Rig { Width = width, Height = height };
            rig.Frame();
            (float X, float Y, float W, float H) detail = rig.Screen.DetailRect;
            (float X, float Y, float W, float H) tree = rig.Screen.TreeRect;
            // The gap between the column and the tree is taken out so the fractions are of the
            // usable inside. For example, with a column of 450, a tree of 1350 and no gutter, the
            // inside is 1800 and 450/1800 = 0.25.
            float gutter = tree.X - (detail.X + detail.W);
            float inside = detail.W + tree.W - gutter;
            // The column is held to within 0.4% of a quarter.
            if (MathF.Abs(detail.W / inside - 0.25f) > 0.004f)
                return Say($"{width}x{height}: the selected skill's column is {detail.W / inside:P1} of the width, not a quarter");
            // The list and the tree, from the row's left edge and where its first
            // and last nodes sit.
            string first = SkillsScreen.Abilities().First(a => SkillsScreen.TeachersOf(a).Count > 0 && new Player().TierOf(a) == 0);
            (float X, float Y, float W, float H) row = rig.Screen.RowBox(first)!.Value;
            (float X, float Y, float W, float H) from = rig.Screen.NodeBox(first, 1)!.Value;
            (float X, float Y, float W, float H) to = rig.Screen.NodeBox(first, 5)!.Value;
            // The nodes sit at 10%, 30%, and so on up to 90% of the tree. Tier 1's centre to tier
            // 5's centre therefore covers 0.8 of the span, and the tree starts 0.1 of the span
            // before tier 1. For example, centres at 600 and 1400 give a span of 1000, so the tree
            // starts at 500.
            float originX = from.X + from.W * 0.5f;
            float span = (to.X + to.W * 0.5f - originX) / 0.8f;
            float list = originX - span * 0.1f - row.X;
            // The list may be off a quarter by 3% and the tree off a half by 5%, because they are
            // read back from node centres, not from a rect.
            if (MathF.Abs(list / inside - 0.25f) > 0.03f)
                return Say($"{width}x{height}: the list is {list / inside:P1} of the width, not a quarter");
            if (MathF.Abs(span / inside - 0.5f) > 0.05f)
                return Say($"{width}x{height}: the tree is {span / inside:P1} of the width, not a half");
            // The list is a third of a row.
            if (MathF.Abs(list / row.W - 1f / 3f) > 0.01f)
                return Say($"{width}x{height}: the list is {list / row.W:P1} of a row, not a third");
        }
        return true;
    }

    // Every plate outlined in gold sits on the warm brown.
    private static bool BrownUnderGold(UiRenderer ui, out string why)
    {
        why = "";
        List<UiRenderer.QueuedQuad> quads = ui.QueuedForChecks();
        // A gold quad 2 high and at least 200 wide is the top or bottom edge of a plate's outline.
        // Grouping by X and width joins the two edges of one plate.
        foreach (IGrouping<(float X, float W), UiRenderer.QueuedQuad> plate in quads
                     .Where(q => q.Colour == CharacterTheme.Gold && q.H == 2 && q.W >= 200).ToList()
                     .GroupBy(q => (q.X, q.W)))
        {
            float top = plate.Min(q => q.Y);
            // The brown fill must start at the plate's top edge (the smaller Y of the pair), with
            // the same left and width.
            if (!quads.Any(q => q.Colour == CharacterTheme.SelectedFill && q.X == plate.Key.X && q.W == plate.Key.W && MathF.Abs(q.Y - top) < 0.01f))
            { why = $"the plate outlined in gold at {plate.Key.X:0},{top:0} ({plate.Key.W:0} wide) is not on the warm brown"; return false; }
        }
        return true;
    }

    // SW3. The selection is a warm brown wash on the chosen skill's row and the
    // chosen tier's line, each outlined in thin gold, a gold ring round the node
    // looked at, and not a word of it written.
    private static bool SW3Selection()
    {
        Rig rig = new Rig();
        // Tier 3 is looked at, and it is index 2 of TierRowBoxes further down.
        rig.Screen.Select("shriek", 3);
        rig.Frame();
        string failure;
        if (!BrownUnderGold(rig.Ui, out failure)) return Say(failure);
        // Two outlined plates - the row and the tier's line.
        List<IGrouping<(float X, float W), UiRenderer.QueuedQuad>> plates = rig.Ui.QueuedForChecks()
            .Where(q => q.Colour == CharacterTheme.Gold && q.H == 2 && q.W >= 200).ToList()
            .GroupBy(q => (q.X, q.W)).ToList();
        // Exactly two plates are allowed, so any other plate wearing the outline fails here.
        if (plates.Count != 2)
            return Say($"{plates.Count} plates wear the gold outline (the row and the tier's line make two)");
        (float X, float Y, float W, float H) row = rig.Screen.RowBox("shriek")!.Value;
        if (!plates.Any(g => g.Key.X == row.X && g.Key.W == row.W))
            return Say("the chosen skill's row is not one of them");
        (float X, float Y, float W, float H) tierLine = rig.Screen.TierRowBoxes[2];
        if (!plates.Any(g => g.Key.X == tierLine.X && g.Key.W == tierLine.W))
            return Say("the chosen tier's line is not one of them");
        // One ring of gold round the tree's node for that tier, and no other.
        (float X, float Y, float W, float H) node = rig.Screen.NodeBox("shriek", 3)!.Value;
        // A ring is a gold edge 2 high that starts 2 to 8 px above and left of the node and is
        // wider than the node by less than 14.
        if (!rig.Ui.QueuedForChecks().Any(q => q.Colour == CharacterTheme.Gold && q.H == 2
            && q.X < node.X - 2 && q.X > node.X - 8 && q.W > node.W && q.W < node.W + 14
            && q.Y < node.Y - 2 && q.Y > node.Y - 8))
            return Say("the tier looked at is not ringed in gold");
        // Every node of every skill is tried, so a second ring anywhere is caught, not just near
        // the chosen node.
        int rings = 0;
        foreach (string id in SkillsScreen.Abilities())
            for (int tier = 1; tier <= 5; tier++)
            {
                (float X, float Y, float W, float H) at = rig.Screen.NodeBox(id, tier)!.Value;
                if (rig.Ui.QueuedForChecks().Any(q => q.Colour == CharacterTheme.Gold && q.H == 2
                    && q.X < at.X - 2 && q.X > at.X - 8 && q.W > at.W && q.W < at.W + 14
                    && q.Y < at.Y - 2 && q.Y > at.Y - 8)) rings++;
            }
        if (rings != 1) return Say($"{rings} nodes are ringed in gold, one is looked at");
        // No SELECTED label, and the only wide gold fill is the free Q key.
        if (rig.Said().Any(r => r.Text.Contains("SELECTED", StringComparison.Ordinal)))
            return Say("a SELECTED label is written");
        // A wide gold fill of at least 100x20 is a key offering to bind. With shriek chosen and
        // bound to F, only Q offers, and it is picked out by its Y.
        List<UiRenderer.QueuedQuad> wide = rig.Ui.QueuedForChecks().Where(q => q.Colour == CharacterTheme.Gold && q.W >= 100 && q.H >= 20).ToList();
        if (wide.Count != 1 || wide[0].Y != rig.Screen.BindRect(false).Y)
            return Say($"{wide.Count} wide gold fills are drawn, one - the Q key - is wanted");
        // With no key set, both keys read as buttons.
        Rig free = new Rig(taught: false);
        free.Player.TeachAbility("leap", 3);
        // An empty string is an unbound key, so both keys offer to bind and both should be gold.
        free.Player.SkillF = ""; free.Player.SkillQ = "";
        // Tier 0 leaves the screen to choose which tier to open on.
        free.Screen.Select("leap", 0);
        free.Frame();
        List<UiRenderer.QueuedQuad> none = free.Ui.QueuedForChecks().Where(q => q.Colour == CharacterTheme.Gold && q.W >= 100 && q.H >= 20).ToList();
        if (none.Count != 2 || !none.Any(q => q.Y == free.Screen.BindRect(true).Y) || !none.Any(q => q.Y == free.Screen.BindRect(false).Y))
            return Say($"with no key set, {none.Count} wide gold fills are drawn - both keys are wanted");
        // Moving it refills, and nothing of the old selection is left wearing it.
        rig.Screen.Select("chains", 0);
        rig.Frame();
        (float X, float Y, float W, float H) chains = rig.Screen.RowBox("chains")!.Value;
        List<UiRenderer.QueuedQuad> quads = rig.Ui.QueuedForChecks();
        if (!quads.Any(q => q.Colour == CharacterTheme.SelectedFill && q.X == chains.X && q.Y == chains.Y && q.W == chains.W))
            return Say("the new row is not on the warm brown");
        return !quads.Any(q => q.Colour == CharacterTheme.SelectedFill && q.X == row.X && q.Y == row.Y && q.W == row.W)
            || Say("the old row is still on the warm brown");
    }

    // SW4. The nodes of every skill, the rail between them and the keys on
    // their plates.
    private static bool SW4Nodes()
    {
        Rig rig = new Rig();
        rig.Screen.Select("shriek", 0);
        rig.Frame();
        List<string> abilities = SkillsScreen.Abilities();
        foreach (string id in abilities)
        {
            int known = rig.Player.TierOf(id);
            // A skill not learned but taught by a boss still has a next tier to earn.
            bool taught = known == 0 && SkillsScreen.TeachersOf(id).Count > 0;
            for (int tier = 1; tier <= 5; tier++)
            {
                (float X, float Y, float W, float H)? nodeAt = rig.Screen.NodeBox(id, tier);
                (float X, float Y, float W, float H) box = nodeAt!.Value;
                // The fill is sampled 5 px inside the node and the outline 1 px inside, both on
                // its middle line.
                Vector4? disc = TopColourAt(rig.Ui, box.X + 5, box.Y + box.H * 0.5f);
                Vector4? outline = TopColourAt(rig.Ui, box.X + 1, box.Y + box.H * 0.5f);
                if (tier <= known)
                {
                    if (disc != CharacterTheme.Gold) return Say($"{id} tier {tier} is held but its node is {disc}, not gold");
                }
                else
                {
                    // A paler outline belongs only to the tier straight after the held one, and
                    // only when something is held or a boss teaches the skill. Every other unheld
                    // tier takes the rail's dark colour.
                    bool next = tier == known + 1 && (known > 0 || taught);
                    if (disc != CharacterTheme.NodeFuture) return Say($"{id} tier {tier} is not held but its node is filled {disc}, not dark");
                    if (outline != (next ? CharacterTheme.EdgeLight : CharacterTheme.Rail))
                        return Say($"{id} tier {tier} ({(next ? "next to earn" : "further off")}) is outlined {outline}");
                }
            }
        }
        // The library holds a skill that is shut and one that is taught but not learned.
        string shut = abilities.FirstOrDefault(a => rig.Player.TierOf(a) == 0 && SkillsScreen.TeachersOf(a).Count == 0);
        string taughtSkill = abilities.FirstOrDefault(a => rig.Player.TierOf(a) == 0 && SkillsScreen.TeachersOf(a).Count > 0);
        if (shut == null || taughtSkill == null) return Say("the library has no skill that is shut and no skill that is taught but not learned to look at");
        // The rail between the held tier and the next is dark, before it gold.
        (float X, float Y, float W, float H) fi = rig.Screen.NodeBox("fissure", 1)!.Value;
        (float X, float Y, float W, float H) f2 = rig.Screen.NodeBox("fissure", 2)!.Value;
        (float X, float Y, float W, float H) fRow = rig.Screen.RowBox("fissure")!.Value;
        float fCentre = fRow.Y + fRow.H * 0.5f;
        float before = fi.X - (f2.X - fi.X) * 0.1f - 20f;
        // Fissure is held at tier 1. Halfway between node 1's right edge and node 2's left edge is
        // rail that has not been earned.
        if (TopColourAt(rig.Ui, (fi.X + fi.W + f2.X) * 0.5f, fCentre) != CharacterTheme.Rail)
            return Say("between a held tier and the next the rail is not dark");
        // 20 px to the left of fissure's first node is rail leading up to a held tier.
        if (TopColourAt(rig.Ui, fi.X - 20f, fCentre) != CharacterTheme.Gold)
            return Say($"before the held tier (at {before:0}) the rail is not gold");
        // A skill held at the top tier has its rail gold to the end.
        (float X, float Y, float W, float H) en = rig.Screen.NodeBox("enrage", 4)!.Value;
        (float X, float Y, float W, float H) en5 = rig.Screen.NodeBox("enrage", 5)!.Value;
        (float X, float Y, float W, float H) enRow = rig.Screen.RowBox("enrage")!.Value;
        // Enrage is held at 5, so even the last stretch, between nodes 4 and 5, is gold.
        if (TopColourAt(rig.Ui, (en.X + en.W + en5.X) * 0.5f, enRow.Y + enRow.H * 0.5f) != CharacterTheme.Gold)
            return Say("a skill held at the top tier does not have its rail gold to the end");
        // The two keys: each letter written dark on gold inside the plate of the
        // skill it is bound to.
        (float X, float Y, float W, float H) leapRow = rig.Screen.RowBox("leap")!.Value;
        (float X, float Y, float W, float H) shriekRow = rig.Screen.RowBox("shriek")!.Value;
        List<PhysicsSelfTest.Written> said = rig.Said();
        // A letter counts as on the plate when it starts inside the row and its 20 px height ends
        // within the row's bottom, give or take 0.01.
        bool KeyOnPlate(string letter, (float X, float Y, float W, float H) row)
            => said.Any(r => r.Text == letter && r.Colour == CharacterTheme.GoldInk && r.X >= row.X
                && r.X < row.X + row.W && r.Y >= row.Y && r.Y + 20 <= row.Y + row.H + 0.01f);
        if (!KeyOnPlate("Q", leapRow)) return Say("leap, on Q, does not wear a Q in its plate");
        if (!KeyOnPlate("F", shriekRow)) return Say("shout, on F, does not wear an F in its plate");
        if (KeyOnPlate("F", leapRow) || KeyOnPlate("Q", shriekRow)) return Say("a key is written on the wrong plate");
        // Scale 2 or more singles out the key squares from any small F or Q written elsewhere.
        int keySquares = said.Count(r => (r.Text == "F" || r.Text == "Q") && r.Colour == CharacterTheme.GoldInk && r.Scale >= 2);
        return keySquares == 2 || Say($"{keySquares} keys are written on plates, two skills are bound");
    }

    // SW5. Every ability has an icon, each its own picture and drawn inside its
    // square, with three colours at least and an outline round it. A skill nothing
    // teaches is drawn faded; an ability with no icon falls back to the padlock.
    private static bool SW5Icons()
    {
        List<string> abilities = SkillsScreen.Abilities();
        // Every skill in the library must have an icon of its own.
        foreach (string id in abilities) if (!AbilityIcons.Has(id)) return Say($"{id} has no icon of its own");
        // The padlock is the fallback for a clip with no icon, so it must exist too.
        if (!AbilityIcons.Has("locked")) return Say("the padlock the unknown fall back to is missing");
        // Every icon is a 24-cell square, opaque, of three colours at least, with
        // the outline colour round the picture and nothing on the rim.
        List<(string Id, Vector4?[,] Grid)> drawn = [];
        foreach (string id in AbilityIcons.Known)
        {
            Vector4?[,] grid = AbilityIcons.GridOf(id) ?? throw new InvalidOperationException(id);
            // Art means a painted cell inside the 24-cell grid that is not the outline colour;
            // out-of-range neighbours count as bare.
            bool Art(int x, int y) => x >= 0 && y >= 0 && x < 24 && y < 24 && grid[x, y] is { } c && c != IconCanvas.OutlineColour;
            if (grid.GetLength(0) != 24 || grid.GetLength(1) != 24)
                return Say($"{id}'s icon is {grid.GetLength(0)}x{grid.GetLength(1)}, not 24 square");
            HashSet<Vector4> colours = [];
            int drawnPixels = 0;
            foreach (Vector4? c in grid)
                if (c is { } got) { drawnPixels++; colours.Add(got); if (got.W != 1f) return Say($"{id}'s icon has a translucent cell"); }
            if (colours.Count < 3) return Say($"{id}'s icon is {colours.Count} colours");
            // 90 painted cells out of 576 is the least that counts as a picture.
            if (drawnPixels < 90) return Say($"{id}'s icon fills {drawnPixels} cells - hardly a picture");
            // No bare cell touches the picture, and the picture stays off the rim.
            int touched = 0;
            for (int y = 0; y < 24; y++)
            for (int x = 0; x < 24; x++)
            {
                Vector4? c = grid[x, y];
                if (c is { } got)
                {
                    // Outline cells may touch the rim; only the picture itself must stay one cell
                    // in from the edge.
                    if (got == IconCanvas.OutlineColour) touched++;
                    else if (x == 0 || y == 0 || x == 23 || y == 23)
                        return Say($"{id}'s icon has picture on the rim of its square, at {x},{y}");
                }
                else if (Art(x - 1, y) || Art(x + 1, y) || Art(x, y - 1) || Art(x, y + 1))
                    return Say($"{id}'s icon has a bare cell at {x},{y} touching the picture - no outline");
            }
            // At least 30 outline cells are needed for a picture to count as outlined.
            if (touched < 30) return Say($"{id}'s icon has {touched} cells of outline");
            drawn.Add((id, grid));
        }
        // No two pictures the same, cell for cell.
        for (int a = 0; a < drawn.Count; a++)
            for (int b = a + 1; b < drawn.Count; b++)
            {
                bool same = true;
                for (int x = 0; x < 24 && same; x++)
                    for (int y = 0; y < 24 && same; y++)
                {
                    Vector4? c1 = drawn[a].Grid[x, y], c2 = drawn[b].Grid[x, y];
                    same = c1.HasValue == c2.HasValue && (!c1.HasValue || c1.GetValueOrDefault() == c2.GetValueOrDefault());
                }
                if (same) return Say($"{drawn[a].Id} and {drawn[b].Id} have the same icon");
            }
        // Every size the slot, the row and the column use paints, and only inside
        // the square it was given.
        float[] sizes = [24f, 48f, 72f];
        for (int z = 0; z < sizes.Length; z++)
        {
            float size = sizes[z];
            foreach (string id in AbilityIcons.Known)
            {
                UiRenderer checks = new UiRenderer();
                checks.Begin(400, 400);
                if (!AbilityIcons.Draw(checks, id, 100, 100, size, false)) return Say($"{id} would not draw");
                foreach (UiRenderer.QueuedQuad q in checks.QueuedForChecks())
                    if (q.X < 99.99f || q.Y < 99.99f || q.X + q.W > 100.01f + size || q.Y + q.H > 100.01f + size)
                        return Say($"{id} at {size} drew a cell at {q.X:0},{q.Y:0} {q.W:0}x{q.H:0}, outside 100,100 {size}x{size}");
            }
        }
        // An ability with no icon draws nothing of its own.
        UiRenderer empty = new UiRenderer();
        empty.Begin(100, 100);
        // A clip with no icon must be unknown, must report that it drew nothing and must queue no
        // quads.
        if (AbilityIcons.Has("not_a_skill") || AbilityIcons.Draw(empty, "not_a_skill", 0, 0, 48) || empty.QuadsQueued != 0)
            return Say("an ability with no icon drew something");
        // Every row carries its own icon in a 48-pixel square.
        Rig rig = new Rig();
        rig.Frame();
        foreach (string id in abilities)
        {
            (float X, float Y, float W, float H) rowAt = rig.Screen.RowBox(id)!.Value;
            (float X, float Y, float W, float H) box = (rowAt.X + 12,
                rowAt.Y + MathF.Floor((rowAt.H - 48) * 0.5f), 48, 48);
            List<UiRenderer.QueuedQuad> cells = rig.Ui.QueuedForChecks()
                .Where(q => q.X >= box.X - 0.01f && q.Y >= box.Y - 0.01f && q.X + q.W <= box.X + box.W + 0.01f && q.Y + q.H <= box.Y + box.H + 0.01f).ToList();
            // Only RGB is compared, because fading changes alpha, not colour.
            if (cells.Count < 20 || cells.Select(q => (q.Colour.X, q.Colour.Y, q.Colour.Z)).Distinct().Count() < 3)
                return Say($"{id}'s row does not carry its icon ({cells.Count} cells)");
            // Carries ITS icon - its own colours and only those.
            if (!cells.Select(q => (q.Colour.X, q.Colour.Y, q.Colour.Z)).ToHashSet().SetEquals(RgbOf(id)))
                return Say($"{id}'s row does not carry ITS icon (the colours drawn are not the icon's)");
            // A skill nothing teaches is faded, and a held or taught one is not.
            bool unaware = rig.Player.TierOf(id) == 0 && SkillsScreen.TeachersOf(id).Count == 0;
            // Faded means every cell at an alpha of 0.42; full means at least one cell fully
            // opaque.
            bool faded = cells.All(q => MathF.Abs(q.Colour.W - 0.42f) < 0.001f);
            bool full = cells.Any(q => q.Colour.W >= 0.999f);
            if (unaware && !faded) return Say($"{id}, which nothing teaches, is not faded");
            if (!unaware && (faded || !full)) return Say($"{id}, which is held or taught, is faded");
        }
        // The column's name block wears the selected skill's icon at three pixels
        // to a cell.
        (float X, float Y, float W, float H) filmIn = rig.Screen.FilmRect;
        // The name block starts 19 px into the column and 14 px below the film, a 72 px square. At
        // 3 px a cell, the icon's quads are 3 high.
        float nameX = rig.Screen.DetailRect.X + 19f;
        float nameY = filmIn.Y + filmIn.H + 14f;
        List<UiRenderer.QueuedQuad> inBox = rig.Ui.QueuedForChecks()
            .Where(q => q.X >= nameX - 0.01f && q.X + q.W <= nameX + 72.01f && q.Y >= nameY - 0.01f && q.Y + q.H <= nameY + 72.01f).ToList();
        int icons = inBox.Count(q => q.H == 3);
        if (icons < 30) return Say($"the column's name block does not wear the selected skill's icon at three pixels to a cell ({icons} runs)");
        if (!inBox.Select(q => (q.Colour.X, q.Colour.Y, q.Colour.Z)).ToHashSet().SetEquals(RgbOf(rig.Screen.Selected)))
            return Say("the column's name block does not wear " + rig.Screen.Selected + "'s own icon");
        // A skill nothing teaches wears its own icon in the column, faded.
        string selected = abilities.First(a => rig.Player.TierOf(a) == 0 && SkillsScreen.TeachersOf(a).Count == 0);
        rig.Screen.Select(selected, 0);
        rig.Frame();
        (float X, float Y, float W, float H) detail = rig.Screen.FilmRect;
        // The film's rect is read again because choosing another skill can move it.
        nameY = detail.Y + detail.H + 14f;
        List<UiRenderer.QueuedQuad> unknown = rig.Ui.QueuedForChecks()
            .Where(q => q.X >= nameX - 0.01f && q.X + q.W <= nameX + 72.01f && q.Y >= nameY - 0.01f && q.Y + q.H <= nameY + 72.01f).ToList();
        if (unknown.Count < 30 || !unknown.All(q => MathF.Abs(q.Colour.W - 0.42f) < 0.001f)
            || !unknown.Select(q => (q.Colour.X, q.Colour.Y, q.Colour.Z)).ToHashSet().SetEquals(RgbOf(selected)))
            return Say($"the name block of {selected}, which nothing teaches, is not its icon faded");
        // An ability with no icon is drawn as the padlock, faded only when asked.
        bool[] atSlot = [false, true];
        for (int z = 0; z < atSlot.Length; z++)
        {
            bool slot = atSlot[z];
            Rig lockRig = new Rig();
            lockRig.Ui.Begin(400, 400);
            lockRig.Screen.DrawIconForChecks(100, 100, 48, "not_a_skill", slot);
            List<UiRenderer.QueuedQuad> padlock = lockRig.Ui.QueuedForChecks();
            if (padlock.Count < 20 || !padlock.Select(q => (q.Colour.X, q.Colour.Y, q.Colour.Z)).ToHashSet().SetEquals(RgbOf("locked")))
                return Say($"a clip with no icon (faded: {slot}) is not drawn as the padlock ({padlock.Count} cells)");
            if (padlock.All(q => MathF.Abs(q.Colour.W - 0.42f) < 0.001f) != slot)
                return Say("the padlock for a clip with no icon is " + (slot ? "not faded when it should be" : "faded when it should not be"));
        }
        // The hotbar's slot wears every colour of the icon.
        UiRenderer ui = new UiRenderer();
        Hud hud = new Hud(ui);
        Player player = new Player { SkillQ = "enrage" };
        ui.Begin(1920, 1080);
        hud.DrawAbilitySlot(100, 100, 64, "Q", "enrage", player);
        // Full colours, alpha included, are compared here, because a bound skill in the hotbar is
        // drawn unfaded.
        HashSet<Vector4> slotColours = ui.QueuedForChecks()
            .Where(q => q.X >= 100 && q.X + q.W <= 164 && q.Y >= 100 && q.Y + q.H <= 164).Select(q => q.Colour).ToHashSet();
        Vector4?[,] magnet = AbilityIcons.GridOf("enrage")!;
        for (int y = 0; y < 24; y++)
            for (int x = 0; x < 24; x++)
                if (magnet[x, y] is { } c && !slotColours.Contains(c))
                    return Say($"enrage's icon colour {c} is not in its hotbar slot");
        return true;
    }

    // SW6. Every canvas and a range of selections: every word drawn is inside the
    // window and clear of every other, the film, tiers and keys are in order in
    // the column, and the rows fit the tree or scroll where they cannot.
    private static bool SW6Sweep()
    {
        int runs = 0, frames = 0;
        List<string> all = SkillsScreen.Abilities();
        // A new Player holds nothing, so this finds a skill that only a boss teaches.
        string taught = all.First(a => SkillsScreen.TeachersOf(a).Count > 0 && new Player().TierOf(a) == 0);
        // The skills the rig teaches are left out, so the shut skill is one the player neither
        // holds nor can earn.
        string shut = all.First(a => SkillsScreen.TeachersOf(a).Count == 0 && a != "shriek" && a != "leap" && a != "fissure" && a != "enrage" && a != "groundslam");
        // Six canvases times nine selections makes 54 frames in the first sweep.
        foreach ((int width, int height) in Canvases)
            foreach ((string skill, string id, int hasTier) in new[] {
                ("held", "leap", 0), ("held tier 5", "enrage", 5), ("taught", taught, 0), ("taught tier 4", taught, 4),
                ("shut", shut, 0), ("shut tier 5", shut, 5), ("lowest", "fissure", 1), ("longest tiers", "shackle", 5), ("long tier 3", "shriek", 3) })
            {
                Rig rig = new Rig { Width = width, Height = height };
                rig.Screen.Select(id, hasTier);
                rig.Frame();
                frames++;
                (float X, float Y, float W, float H) window = rig.Screen.WindowRect;
                List<PhysicsSelfTest.Written> words = rig.Said();
                runs += words.Count;
                // The window is the journal's, to the pixel, and as wide as the bag's.
                JournalScreen journal = new(rig.Widgets);
                journal.Layout(width, height);
                (float X, float Y, float W, float H) claimed = journal.WindowRect;
                // The window must match the journal's, to exact float equality.
                if (window != claimed)
                    return Say($"{skill} on {width}x{height}: the window {window} is not the journal's {claimed}");
                // For example, a 1280 canvas gives a 1248-wide window, and a 1920 or wider canvas
                // caps it at 1820.
                if (window.W != MathF.Min(1820, width - 32))
                    return Say($"{skill} on {width}x{height}: the window is {window.W} wide, the bag's is {MathF.Min(1820, width - 32)}");
                // Nothing cut short with an ellipsis.
                PhysicsSelfTest.Written cut = words.FirstOrDefault(r => r.Text.EndsWith("...", StringComparison.Ordinal));
                if (cut.Text != null) return Say($"{skill} on {width}x{height}: '{cut.Text}' is cut short");
                // Every word inside the window.
                foreach (PhysicsSelfTest.Written r in words)
                    if (r.X < window.X - 0.01f || r.Right > window.X + window.W + 0.01f
                        || r.Y < window.Y - 0.01f || r.Bottom > window.Y + window.H + 0.01f)
                        return Say($"{skill} on {width}x{height}: '{r.Text}' ({r.X:0},{r.Y:0} to {r.Right:0},{r.Bottom:0}) is outside the window ({window.X:0},{window.Y:0} {window.W:0}x{window.H:0})");
                // Clear of every other word.
                for (int a = 0; a < words.Count; a++)
                    for (int b = a + 1; b < words.Count; b++)
                    {
                        PhysicsSelfTest.Written wa = words[a], wb = words[b];
                        // Runs that only meet at an edge still count as clear; any overlap at all
                        // fails.
                        bool clear = wa.Right <= wb.X || wb.Right <= wa.X || wa.Bottom <= wb.Y || wb.Bottom <= wa.Y;
                        if (!clear) return Say($"{skill} on {width}x{height}: '{wa.Text}' ({wa.X:0},{wa.Y:0}) and '{wb.Text}' ({wb.X:0},{wb.Y:0}) touch");
                    }
                // The film, the five tiers and the keys below them.
                (float X, float Y, float W, float H) detail = rig.Screen.DetailRect;
                (float X, float Y, float W, float H) film = rig.Screen.FilmRect;
                List<(float X, float Y, float W, float H)> tiersBoxes = rig.Screen.TierRowBoxes;
                if (tiersBoxes.Count != 5) return Say($"{skill} on {width}x{height}: {tiersBoxes.Count} tier lines, not five");
                // The film would like a 16:9 box as wide as the column less its padding, which is
                // 15 on each side below 960 tall and 19 at or above it. For example, a 455 column
                // gives (455 - 38) * 9 / 16 = 234.56, floored to 234.
                float cap = MathF.Floor((detail.W - 2 * (height < 960 ? 15 : 19)) * 9 / 16);
                // A narrow tall canvas may drop the film, but not shrink it below
                // two fifths; every other canvas keeps at least 55 per cent of it.
                bool narrowTall = width < 1920 && height >= 960;
                // Of the sizes swept, only 1440x1080 counts as narrow and tall. There the film is
                // either dropped, to 0, or kept at no less than 40% of its wanted height.
                if (narrowTall ? film.H != 0 && film.H < 0.4f * cap : film.H < 0.55f * cap)
                    return Say($"{skill} on {width}x{height}: the film is only {film.H:0} high of the {cap:0} it would like");
                if (!Inside(film, detail) || !Inside(rig.Screen.BindRect(true), detail) || !Inside(rig.Screen.BindRect(false), detail))
                    return Say($"{skill} on {width}x{height}: the film or a key is outside the column");
                // Each tier line must start at or below where the thing above it ends, beginning
                // with the film's bottom.
                float previous = film.Y + film.H;
                foreach ((float X, float Y, float W, float H) line in tiersBoxes)
                {
                    if (line.Y < previous - 0.01f || !Inside(line, detail)) return Say($"{skill} on {width}x{height}: a tier's line at {line.Y:0} overlaps what is above it or leaves the column");
                    previous = line.Y + line.H;
                }
                if (rig.Screen.BindRect(true).Y < previous - 0.01f)
                    return Say($"{skill} on {width}x{height}: the keys (at {rig.Screen.BindRect(true).Y:0}) are over the last tier line (ending {previous:0})");
                // The Q key must start no higher than the bottom of the F key.
                if (rig.Screen.BindRect(false).Y < rig.Screen.BindRect(true).Y + rig.Screen.BindRect(true).H)
                    return Say($"{skill} on {width}x{height}: the two keys overlap");
                // The tree: every skill on screen where the height allows, most of
                // them and a scroll where it does not.
                (float X, float Y, float W, float H) tree = rig.Screen.TreeRect;
                // A row off screen has no box, so rows holds only the visible ones, sorted from
                // top to bottom.
                List<(string Id, (float X, float Y, float W, float H)? Box)> rows = all
                    .Select(a => (Id: a, Box: rig.Screen.RowBox(a))).Where(r => r.Box.HasValue)
                    .OrderBy(r => r.Box!.Value.Y).ToList();
                if (height >= 960 && rows.Count != all.Count)
                    return Say($"{skill} on {width}x{height}: {rows.Count} of {all.Count} skills are on screen");
                if (height < 960)
                {
                    // Below 960 tall, the list must scroll and still show at least 8 rows.
                    if (rows.Count == all.Count || rows.Count < 8)
                        return Say($"{skill} on {width}x{height}: {rows.Count} skills are on screen at the smallest size (it should scroll, with most of them showing)");
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    (float X, float Y, float W, float H) box = rows[i].Box!.Value;
                    if (!Inside(box, tree)) return Say($"{skill} on {width}x{height}: {rows[i].Id}'s row leaves the panel");
                    if (i > 0 && box.Y < rows[i - 1].Box!.Value.Y + rows[i - 1].Box!.Value.H - 0.01f)
                        return Say($"{skill} on {width}x{height}: {rows[i].Id}'s row is over {rows[i - 1].Id}'s");
                    for (int tier = 1; tier <= 5; tier++)
                    {
                        (float X, float Y, float W, float H) node = rig.Screen.NodeBox(rows[i].Id, tier)!.Value;
                        if (!Inside(node, box)) return Say($"{skill} on {width}x{height}: {rows[i].Id}'s tier {tier} node leaves its row");
                    }
                }
                // One picture, the film's.
                if (rig.Ui.PicturesForChecks.Count > 1)
                    return Say($"{skill} on {width}x{height}: {rig.Ui.PicturesForChecks.Count} pictures are drawn (the film is the one)");
            }
        // Each ability at tier 1 and tier 5, at the common canvases: no word cut short.
        foreach ((int width, int height) in new[] { (1920, 1080), (1440, 1080), (1280, 960), (1280, 720) })
            foreach (string id in SkillsScreen.Abilities())
                foreach (int at in new[] { 1, 5 })
                {
                    Rig rig = new Rig { Width = width, Height = height };
                    rig.Screen.Select(id, at);
                    rig.Frame();
                    frames++;
                    PhysicsSelfTest.Written cut = rig.Said().FirstOrDefault(r => r.Text.EndsWith("...", StringComparison.Ordinal));
                    if (cut.Text != null) return Say($"{id} tier {at} on {width}x{height}: '{cut.Text}' is cut short");
                }
        Console.WriteLine($"    {runs} runs of words over {frames} frames, each inside the window and clear of every other");
        return true;
    }

    // SW7. A click on a row selects; on a node, that tier; on a tier's line, that
    // tier. F and Q get their buttons - but only on a skill learned, a press on a
    // dead one doing nothing and reporting nothing. Scroll only where the rows do
    // not all fit, and Reset brings the top back.
    private static bool SW7Behaviour()
    {
        List<string> abilities = SkillsScreen.Abilities();
        Rig rig = new Rig();
        rig.Frame();
        (float X, float Y, float W, float H) row = rig.Screen.RowBox("chains")!.Value;
        // 150 px in is past the 48 px icon, which ends at 60, and still inside the list part of
        // the row.
        rig.Click(new Vector2(row.X + 150, row.Y + row.H * 0.5f));
        if (rig.Screen.Selected != "chains") return Say("a press on the chains row left '" + rig.Screen.Selected + "' chosen");
        if (!rig.Said().Any(r => r.Text == "CHAINS" && r.Scale >= 4))
            return Say("the column does not write the chosen skill's name out large");
        (float X, float Y, float W, float H) node = rig.Screen.NodeBox("fissure", 4)!.Value;
        // A click on a node chooses that skill's row and that tier together.
        rig.Click(Rig.Centre(node));
        (float X, float Y, float W, float H) film = rig.Screen.FilmRect;
        if (rig.Screen.Selected != "fissure") return Say("a press on a node did not choose its skill");
        // The film opens on the tier that was pressed.
        if (!rig.Said().Any(r => r.Text == "TIER 4" && r.X >= film.X && r.X < film.X + film.W && r.Y >= film.Y && r.Y < film.Y + film.H))
            return Say("the film's badge does not say TIER 4 after a press on tier 4's node");
        // And says that tier is not earned yet.
        if (!rig.Said().Any(r => r.Text == "NOT EARNED YET" && r.X >= film.X && r.X < film.X + film.W))
            return Say("the film does not say that tier 4 is not earned yet");
        (float X, float Y, float W, float H) line = rig.Screen.TierRowBoxes[1];
        // TierRowBoxes is 0-based, so index 1 is tier 2.
        rig.Click(new Vector2(line.X + line.W * 0.5f, line.Y + line.H * 0.5f));
        if (!rig.Said().Any(r => r.Text == "TIER 2" && r.X >= film.X && r.X < film.X + film.W && r.Y >= film.Y && r.Y < film.Y + film.H))
            return Say("a press on tier 2's line did not show tier 2");
        // The keys bind, swap, and let go.
        rig.Screen.Select("leap", 0);
        rig.Frame();
        if (rig.Player.SkillF != "shriek" || rig.Player.SkillQ != "leap") return Say($"the rig's keys are F='{rig.Player.SkillF}' Q='{rig.Player.SkillQ}'");
        List<string> seen = new();
        // ButtonSeen is static, so it is put back in a finally block to keep later checks and
        // other suites from recording into this list.
        Action<string, float, float, float, float>? saved = Widgets.ButtonSeen;
        Widgets.ButtonSeen = (label, _, _, _, _) => seen.Add(label);
        try { rig.Frame(); } finally { Widgets.ButtonSeen = saved; }
        // Leap is on Q, so F offers to replace shriek and Q offers to let go.
        string slotted = "BIND TO F (REPLACES " + AbilityTiers.NameOf("shriek") + ")";
        if (!seen.Contains(slotted) || !seen.Contains("UNBIND FROM Q"))
            return Say("the buttons said " + string.Join(" / ", seen));
        rig.Click(Rig.Centre(rig.Screen.BindRect(true)));
        // Bound to F now, and shriek moves over to Q.
        if (rig.Player.SkillF != "leap" || rig.Player.SkillQ != "shriek")
            return Say($"binding leap to F left F='{rig.Player.SkillF}' Q='{rig.Player.SkillQ}' (they swap)");
        // Pressing it again lets the key go.
        rig.Click(Rig.Centre(rig.Screen.BindRect(true)));
        // The second press on F lets the key go; Q keeps shriek from the swap.
        if (rig.Player.SkillF != "") return Say("a second press left F='" + rig.Player.SkillF + "'");
        // A skill not learned has dead keys: the plates say so and a press binds nothing.
        string selected = abilities.First(a => rig.Player.TierOf(a) == 0);
        rig.Screen.Select(selected, 0);
        List<string> offered = new();
        Widgets.ButtonSeen = (label, _, _, _, _) => offered.Add(label);
        try { rig.Frame(); } finally { Widgets.ButtonSeen = saved; }
        if (offered.Any(l => l.StartsWith("BIND", StringComparison.Ordinal) || l.StartsWith("UNBIND", StringComparison.Ordinal)))
            return Say("a key was reported as a button for a skill not learned");
        if (!rig.Said().Any(r => r.Text == "BIND TO F - NOT LEARNED") || !rig.Said().Any(r => r.Text == "BIND TO Q - NOT LEARNED"))
            return Say("the keys do not say NOT LEARNED");
        // The bindings are recorded so the presses that follow can be shown to change nothing.
        string unteachedF = rig.Player.SkillF, unteachedQ = rig.Player.SkillQ;
        rig.Click(Rig.Centre(rig.Screen.BindRect(true)));
        rig.Click(Rig.Centre(rig.Screen.BindRect(false)));
        if (rig.Player.SkillF != unteachedF || rig.Player.SkillQ != unteachedQ) return Say("a press on a dead key changed a binding");
        // The hover wash lands on the row pointed at and no other.
        Rig over = new Rig();
        over.Screen.Select("shriek", 0);
        over.Frame();
        (float X, float Y, float W, float H) lookedAt = over.Screen.RowBox("chains")!.Value;
        (float X, float Y, float W, float H) other = over.Screen.RowBox("venomspit")!.Value;
        over.Frame(new Vector2(lookedAt.X + 150, lookedAt.Y + lookedAt.H * 0.5f));
        // The hover wash is inset 2 px on each side of the row.
        bool WashAt((float X, float Y, float W, float H) r) => over.Ui.QueuedForChecks().Any(q => q.Colour == CharacterTheme.Hover && q.X == r.X + 2 && q.Y == r.Y + 2 && q.W == r.W - 4);
        if (!WashAt(lookedAt) || WashAt(other)) return Say("the row pointed at is not the only one with the light wash");
        // A node pointed at takes a wash of its own.
        (float X, float Y, float W, float H) nodeBox = over.Screen.NodeBox("fissure", 2)!.Value;
        // A node pointed at is washed over its exact box.
        over.Frame(SkillsWindowSelfTest.Rig.Centre(nodeBox));
        if (!over.Ui.QueuedForChecks().Any(quad => quad.Colour == CharacterTheme.Hover
            && quad.X == nodeBox.X && quad.Y == nodeBox.Y && quad.W == nodeBox.W && quad.H == nodeBox.H))
            return Say("a node pointed at takes no wash of its own");
        // The live keys take their hover colours; a dead key takes none.
        (float X, float Y, float W, float H) key = over.Screen.BindRect(false);
        over.Frame(SkillsWindowSelfTest.Rig.Centre(key));
        Vector4? keyWash = TopColourAt(over.Ui, key.X + 8, key.Y + key.H * 0.5f);
        if (keyWash != CharacterTheme.GoldLight) return Say("the live gold key does not take its hover colour");
        (float X, float Y, float W, float H) loose = over.Screen.BindRect(true);
        over.Frame(SkillsWindowSelfTest.Rig.Centre(loose));
        keyWash = TopColourAt(over.Ui, loose.X + 8, loose.Y + loose.H * 0.5f);
        if (keyWash != CharacterTheme.SelectedFill) return Say("the live plain key (UNBIND FROM F) does not take its hover colour");
        over.Screen.Select(selected, 0);
        over.Frame(SkillsWindowSelfTest.Rig.Centre(over.Screen.BindRect(true)));
        keyWash = TopColourAt(over.Ui, loose.X + 8, loose.Y + loose.H * 0.5f);
        if (keyWash != CharacterTheme.Panel) return Say("a dead key takes a hover colour");
        // Scrolling, at the smallest window: the list is ordered held, taught,
        // then the rest, each by name.
        Rig small = new Rig { Width = 1280, Height = 720 };
        small.Frame();
        // The order is held first, then taught, then the rest, each group by name ignoring case.
        string firstInOrder = SkillsScreen.Abilities().OrderBy(a => small.Player.Knows(a) ? 0 : SkillsScreen.TeachersOf(a).Count > 0 ? 1 : 2).ThenBy(a => a, StringComparer.OrdinalIgnoreCase).First();
        string lastInOrder = SkillsScreen.Abilities().OrderBy(a => small.Player.Knows(a) ? 0 : SkillsScreen.TeachersOf(a).Count > 0 ? 1 : 2).ThenBy(a => a, StringComparer.OrdinalIgnoreCase).Last();
        if (small.Screen.RowBox(firstInOrder) == null || small.Screen.RowBox(lastInOrder) != null)
            return Say("at 1280x720 the list does not start at the top with the last skill below the fold");
        // Twenty notches downward is enough to bring the end of the list into view.
        for (int i = 0; i < 20; i++) small.Screen.OnScroll(-1);
        small.Frame();
        if (small.Screen.RowBox(lastInOrder) == null || small.Screen.RowBox(firstInOrder) != null)
            return Say("the wheel did not bring the last skill into view");
        // Reset must bring the first skill back into view.
        small.Screen.Reset();
        small.Frame();
        return small.Screen.RowBox(firstInOrder) != null || Say("Reset left the list scrolled");
    }

    private static HashSet<(float, float, float)> RgbOf(string ability)
    {
        HashSet<(float, float, float)> set = [];
        // Returns the RGB of every painted cell. Alpha is left out so a faded drawing still
        // matches.
        Vector4?[,] grid = AbilityIcons.GridOf(ability)!;
        for (int y = 0; y < grid.GetLength(1); y++)
            for (int x = 0; x < grid.GetLength(0); x++)
                if (grid[x, y] is { } c) set.Add((c.X, c.Y, c.Z));
        return set;
    }

    // Whole inside - the word reached and was not carried over the border.
    private static bool InBox(PhysicsSelfTest.Written run, (float X, float Y, float W, float H) box)
        => run.X >= box.X - 0.01f && run.Y >= box.Y - 0.01f && run.Right <= box.X + box.W + 0.01f && run.Bottom <= box.Y + box.H + 0.01f;

    private static bool SW9Wording()
    {
        // The default rig holds shriek at tier 2, which is what the row, the pill and the film are
        // checked against.
        Rig rig = new Rig();
        rig.Screen.Select("shriek", 0);
        rig.Frame();
        List<PhysicsSelfTest.Written> said = rig.Said();
        (float X, float Y, float W, float H) row = rig.Screen.RowBox("shriek")!.Value;
        (float X, float Y, float W, float H) detail = rig.Screen.DetailRect;
        (float X, float Y, float W, float H) tree = rig.Screen.TreeRect;
        // Held at tier 2 - green on the row, the column's pill and the film opening on it.
        if (!said.Any(r => r.Text == "TIER 2 OF 5" && InBox(r, row) && r.Colour == CharacterTheme.Green))
            return Say("a skill held at tier 2 does not say TIER 2 OF 5 in green on its row");
        if (!said.Any(r => r.Text == "TIER 2 OF 5" && InBox(r, detail) && r.Colour == CharacterTheme.Green))
            return Say("the column's pill does not say TIER 2 OF 5 in green");
        if (!said.Any(r => r.Text == "TIER 2" && InBox(r, rig.Screen.FilmRect)))
            return Say("the film does not open on the tier held");
        // No dungeon here teaches shriek, and the column says so.
        if (!said.Any(r => r.Text == "NOT YET EARNABLE - NO DUNGEON TEACHES THIS" && InBox(r, detail)))
            return Say("a skill nobody teaches does not say so in the column");
        // The headings: SKILL and TIER 1..5, the tier looked at wearing the lit colour.
        List<PhysicsSelfTest.Written> heads = said.Where(r => InBox(r, (tree.X, tree.Y, tree.W, 56))
            && (r.Text == "SKILL" || r.Text.StartsWith("TIER ", StringComparison.Ordinal))).OrderBy(r => r.X).ToList();
        if (heads.Count != 6 || heads[0].Text != "SKILL" || Enumerable.Range(1, 5).Any(k => heads[k].Text != $"TIER {k}"))
            return Say("the headings are " + string.Join(" | ", heads.Select(h => h.Text)) + ", not SKILL and TIER 1 to TIER 5");
        if (heads.Count(h => h.Colour == CharacterTheme.Gold) != 1 || heads[2].Colour != CharacterTheme.Gold)
            return Say("the heading of the tier looked at (2) is not the one that is lit");
        // A skill a boss teaches says so on its row - chains is taught here by
        // two bosses, so the unlock sentence counts them.
        rig.Screen.Select("chains", 0);
        rig.Frame();
        List<PhysicsSelfTest.Written> chains = rig.Said();
        (float X, float Y, float W, float H) chainsRow = rig.Screen.RowBox("chains")!.Value;
        List<(string Dungeon, string Mob)> teachers = SkillsScreen.TeacherPairs("chains");
        // Two teachers of chains were saved in Run; any other count means the library is not the
        // one built here.
        if (teachers.Count != 2) return Say($"the library built for these checks has {teachers.Count} teachers of chains, two were made");
        // The mob id is shown with underscores turned into spaces.
        string taughtBy = "TAUGHT BY " + teachers[0].Mob.Replace('_', ' ');
        if (!chains.Any(r => r.Text == taughtBy && InBox(r, chainsRow)))
            return Say("a skill a boss teaches does not say '" + taughtBy + "' on its row");
        if (!chains.Any(r => r.Text == "NOT LEARNED" && InBox(r, detail) && r.Colour == CharacterTheme.Gold))
            return Say("the column's pill does not say NOT LEARNED in gold for a skill a boss teaches");
        if (!chains.Any(r => r.Text == "TIER 1" && InBox(r, rig.Screen.FilmRect)))
            return Say("the film does not open on tier 1 for a skill not learned");
        if (chains.Any(r => r.Text.StartsWith("NOT YET EARNABLE - NO DUNGEON", StringComparison.Ordinal)))
            return Say("a skill a boss teaches says that no dungeon does");
        // The unlock line may wrap, so its scale-1 runs in tier 1's box are read top to bottom,
        // then left to right, and joined with spaces.
        List<PhysicsSelfTest.Written> lineRuns = chains.Where(r => r.Scale == 1 && InBox(r, rig.Screen.TierRowBoxes[0]))
            .OrderBy(r => r.Y).ThenBy(r => r.X).ToList();
        // The sentence, in the Gamemaker's words. It rides tier 1's line.
        string needed = SkillsScreen.UnlockLine(teachers, 1);
        // With two teachers, the sentence names the first and counts one other.
        string expected = $"DEFEAT THE {teachers[0].Mob.Replace('_', ' ')} BOSS IN {teachers[0].Dungeon} ON TIER 1 TO UNLOCK THIS LEVEL (1 OTHER BOSS TEACH IT TOO)";
        if (needed != expected) return Say($"the unlock line is '{needed}', the Gamemaker's words are '{expected}'");
        if (string.Join(' ', lineRuns.Select(r => r.Text)) != needed) return Say($"tier 1's line says '{string.Join(' ', lineRuns.Select(r => r.Text))}', not '{needed}'");
        if (lineRuns.Any(r => r.Colour != CharacterTheme.Gold)) return Say("the unlock line of the tier to earn is not gold");
        // Looking at another tier lights that tier's heading.
        rig.Screen.Select("chains", 4);
        rig.Frame();
        List<PhysicsSelfTest.Written> looked = rig.Said();
        List<PhysicsSelfTest.Written> lookedHeads = looked.Where(r => InBox(r, (tree.X, tree.Y, tree.W, 56))
            && (r.Text == "SKILL" || r.Text.StartsWith("TIER ", StringComparison.Ordinal))).OrderBy(r => r.X).ToList();
        // Index 4 is TIER 4, the tier now looked at.
        if (lookedHeads.Count(h => h.Colour == CharacterTheme.Gold) != 1 || lookedHeads[4].Colour != CharacterTheme.Gold)
            return Say("the heading of the tier looked at (4) is not the one that is lit");
        // A skill nobody teaches and nobody knows: NOT YET EARNABLE, no unlock
        // line, and muted, not gold, in the pill.
        string unknown = SkillsScreen.Abilities().First(a => rig.Player.TierOf(a) == 0 && SkillsScreen.TeachersOf(a).Count == 0);
        rig.Screen.Select(unknown, 0);
        rig.Frame();
        List<PhysicsSelfTest.Written> shut = rig.Said();
        row = rig.Screen.RowBox(unknown)!.Value;
        if (!shut.Any(r => r.Text == "NOT YET EARNABLE" && InBox(r, row)))
            return Say(unknown + " does not say NOT YET EARNABLE on its row");
        if (!shut.Any(r => r.Text == "NOT LEARNED" && InBox(r, detail) && r.Colour == CharacterTheme.Muted))
            return Say("the column's pill does not say NOT LEARNED, muted, for " + unknown);
        if (!shut.Any(r => r.Text == "NOT YET EARNABLE - NO DUNGEON TEACHES THIS" && InBox(r, detail)))
            return Say(unknown + " does not say that no dungeon teaches it");
        if (shut.Any(r => r.Text.Contains("UNLOCK", StringComparison.Ordinal) || r.Text.StartsWith("DEFEAT", StringComparison.Ordinal)))
            return Say(unknown + ", which nobody teaches, has an unlock line");
        // A skill held at the top tier says so.
        Rig maxed = new Rig();
        // Chains is taught to 5 here, so the pill and the line about the top tier can be read.
        maxed.Player.TeachAbility("chains", 5);
        maxed.Screen.Select("chains", 0);
        maxed.Frame();
        List<PhysicsSelfTest.Written> top = maxed.Said();
        if (!top.Any(r => r.Text == "YOU HOLD THE TOP TIER" && InBox(r, detail) && r.Colour == CharacterTheme.Green))
            return Say("a skill held at the top tier does not say YOU HOLD THE TOP TIER in green");
        return top.Any(r => r.Text == $"TIER {5} OF {5}" && InBox(r, detail)) || Say("the pill of a skill at the top tier does not say TIER 5 OF 5");
    }

    private static bool SW8Wiring()
    {
        string root = SourceRoot();
        string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
        // The subtitle the Skills tab had on the bar is gone.
        int start = game.IndexOf("private static string SubtitleOf", StringComparison.Ordinal);
        int end = game.IndexOf("};", start, StringComparison.Ordinal);
        if (start >= 0 && game[start..end].Contains("Screen.Skills", StringComparison.Ordinal))
            return Say("Game still gives the Skills tab a subtitle on the bar");
        if (!game.Contains("_skills.Draw(uiWidth, uiHeight, _player)", StringComparison.Ordinal)
            || !game.Contains("_skills.OnScroll(wheel.Y)", StringComparison.Ordinal))
            return Say("Game no longer draws the skills screen or hands it the wheel");
        string root2 = File.ReadAllText(Path.Combine(root, "Core", "Hud.cs"));
        if (!root2.Contains("AbilityIcons.Draw(_ui, skillId", StringComparison.Ordinal))
            return Say("the hotbar's ability slot does not draw the icon set");
        string screen = File.ReadAllText(Path.Combine(root, "Core", "SkillsScreen.cs"));
        string tree = File.ReadAllText(Path.Combine(root, "Core", "SkillsScreen.Tree.cs"));
        if (!screen.Contains("public sealed partial class SkillsScreen", StringComparison.Ordinal)
            || !File.Exists(Path.Combine(root, "Core", "SkillsScreen.Detail.cs")))
            return Say("the screen is not split into its files");
        if (screen.Contains("private void Disc(", StringComparison.Ordinal) || tree.Contains("Polygon(", StringComparison.Ordinal))
            return Say("the old circles are still drawn");
        if (screen.Contains("Widgets.AccentSelect", StringComparison.Ordinal) || tree.Contains("Widgets.AccentSelect", StringComparison.Ordinal))
            return Say("the old cool-blue selection colour is still used");
        foreach (string gone in new[] { "ColumnGap", "RowHeight", "LockedIcon" })
            if (screen.Contains(gone, StringComparison.Ordinal) || tree.Contains(gone, StringComparison.Ordinal)
                || Read("Core", "SkillsScreen.Detail.cs").Contains(gone, StringComparison.Ordinal))
                return Say("the old constant " + gone + " is still in the screen");
        string shot = File.ReadAllText(Path.Combine(root, "Core", "SkillsShot.cs"));
        if (shot.Contains("BIND WHAT YOU KNOW TO F AND Q\", _ =>", StringComparison.Ordinal))
            return Say("the shot tool still passes the old hint to the bar");
        // A canvas size is written with '@', so the shot tool is looked at for that character.
        if (!shot.Contains("'@'", StringComparison.Ordinal)) return Say("the shot tool does not take a canvas size");
        if (!File.ReadAllText(Path.Combine(root, "Program.cs")).Contains("SkillsWindowSelfTest.Run()", StringComparison.Ordinal))
            return Say("the suite does not run this section");
        return true;

        // A source file is read from the project's own src/Belnozo.
        string Read(params string[] path) => File.ReadAllText(Path.Combine(new[] { root }.Concat(path).ToArray()));
    }

    // Every shape SW2 and SW6 sweep, the default first: an odd width, an
    // ultrawide, a tall 4:3, the smallest window and a 4:3 at 1080.
    private static readonly (int Width, int Height)[] Canvases =
        { (1920, 1080), (1921, 1080), (2580, 1080), (1920, 1440), (1280, 720), (1440, 1080) };

    private sealed class Rig
    {
        public readonly UiRenderer Ui = new();
        public readonly Widgets Widgets;
        public readonly SkillsScreen Screen;
        public readonly Player Player = new();
        public int Width = 1920, Height = 1080;

        public Rig(bool taught = true)
        {
            Widgets = new Widgets(Ui);
            // FrozenAt pins the screen's animated time, so every frame draws the same thing.
            Screen = new SkillsScreen(Widgets) { FrozenAt = 1.2f };
            // Without taught, the player starts holding nothing.
            if (!taught) return;
            // Five skills held at set tiers, from tier 1 up to the top.
            Player.TeachAbility("shriek", 2);
            Player.TeachAbility("leap", 3);
            Player.TeachAbility("fissure", 1);
            Player.TeachAbility("enrage", 5);
            Player.TeachAbility("groundslam", 4);
        }

        public void Frame(Vector2? mouse = null)
        {
            Ui.Begin(Width, Height);
            // With no mouse given, the pointer is parked off the canvas, so nothing is hovered.
            Widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
            Screen.Draw(Width, Height, Player);
        }

        /// <summary>
        /// Clicks are applied against a drawn frame, so one frame is drawn before the click and one
        /// after to show its effect.
        /// </summary>
        public void Click(Vector2 at)
        {
            Frame();
            Widgets.Click(at);
            Frame();
        }

        /// <summary>
        /// Reads back the text written in the last frame.
        /// </summary>
        public List<PhysicsSelfTest.Written> Said() => PhysicsSelfTest.ReadBack(Ui);

        public static Vector2 Centre((float X, float Y, float W, float H) r) => new(r.X + r.W * 0.5f, r.Y + r.H * 0.5f);

        // A wide plate outlined in gold is the selection, and only that.
        public int GoldEdges()
            => Ui.QueuedForChecks().Count(q => q.Colour == CharacterTheme.Gold && q.H == 2 && q.W >= 200);
    }
}
