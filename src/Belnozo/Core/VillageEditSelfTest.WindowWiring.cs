/*
 * Runs self-tests for village edits. Window stands three copies of one village from the same seed:
 * one left alone, one given the edit before its planner warms, and one edited after warming and
 * then swapped live. It compares their planned features and their voxels over a window of cells.
 * RunWiringChecks instead reads the engine's source text for exact phrases, phrases that must be
 * absent, and the order in which phrases appear. SourceRoot and Source find and read those files,
 * and every failure is reported through Say.
 */
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class VillageEditSelfTest
{
    /// <summary>
    /// Returns true only if every stage passes. When everything is set, the edit also gets one
    /// cottage and a balloon cell on top of what EdgeAndStreets gives it.
    /// </summary>
    private static bool Window(int seed, string layoutId, bool everything)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Each stand needs its own generator because warming and swapping change the planner's
        // state. The same seed, layout and commerce 0 make the three start alike.
        var left = VillageEditHarness.Stand(seed, layoutId, commerce: 0);
        var before = VillageEditHarness.Stand(seed, layoutId, commerce: 0);
        var after = VillageEditHarness.Stand(seed, layoutId, commerce: 0);
        if (left == null || before == null || after == null)
        {
            return Say("    no village");
        }
        var site = SiteOf(left);
        var layout = SettlementLayouts.BaseLayoutOf(site);
        // The edit is built against the base layout, the village as it was drawn.
        var edit = EdgeAndStreets(site, layout);
        if (everything)
        {
            // One spot after another is tried until a small cottage fits without moving a neighbour.
            foreach (var (bx, bz) in new[] { (60, -50), (-80, 50), (30, 85), (-60, -45), (90, 30), (-40, 100), (20, 120), (-100, -60) })
            {
                // The edit is copied so that a rejected probe leaves it untouched.
                var probe = edit.Copy();
                probe.Added = new List<SettlementLayoutBuilding> { Building("cottage_small", bx, bz, rotation: 1) };
                var plan = left.Generator.Features.PlanTrial(site.X, site.Z, probe);
                // The pattern needs a non-null plan with no neighbour moved and exactly one
                // building come in.
                if (plan is { Moved.Count: 0, Came.Count: 1 })
                {
                    edit = probe;
                    break;
                }
            }
            // If no spot was accepted, edit keeps the Added that EdgeAndStreets gave it, and the
            // test stops unless that holds exactly one building.
            if (edit.Added.Count != 1)
            {
                return Say("    FLOOR: no cottage fits in this village without moving a neighbour");
            }
            edit.Balloon = Cell(-60, 40);
        }
        var cx = FeaturePlanner.CellOf(site.X);
        var cz = FeaturePlanner.CellOf(site.Z);
        // The rectangle covers cell indices cx-2 through cx+2 on each axis, at 1024 units per cell
        // in this arithmetic. For example, cx = 0 gives X from -2048 to 3071.
        var window = new RectI((cx - 2) * 1024, (cz - 2) * 1024,
            (cx + 3) * 1024 - 1, (cz + 3) * 1024 - 1);

        // Only before gets the edit ahead of warming, so it is planned with the edit from the
        // start. after is edited only once warmed, which exercises the live replacement path.
        SetEdit(before, edit);
        foreach (var generator in new[] { left, before, after })
        {
            generator.Generator.Features.Warm(window);
        }
        // Holds seconds, despite the name, and is printed with an s.
        var planningMs = timer.Elapsed.TotalSeconds;
        SetEdit(after, edit);
        // A null plan or one without Changes means the edit has nothing to swap, so the test stops
        // here.
        var swap = after.Generator.Features.PlanReplacement(site.X, site.Z);
        if (swap == null || !swap.Changes)
        {
            return Say("    the edit changes nothing in the village");
        }
        // A null result from ReplaceVillage is read as the swap not having been made.
        if (after.Generator.Features.ReplaceVillage(swap) is not { })
        {
            return Say("    the swap was not made");
        }
        // What the planner stands over the window, feature by feature - the village the swap will hand the
        // game, and the check that the swap moved NOTHING of its neighbours'.
        var left0 = Planned(left, window);
        var before1 = Planned(before, window);
        var after1 = Planned(after, window);
        // Village-wide features: the ground, roads, wall, every building kind and anything
        // the planner files under a village. These must stay identical across all three. Whatever
        // fails this test is what the edit is allowed to change.
        var signature = new Func<WorldFeature, bool>(f => f is VillageGroundFeature or RoadFeature or VillageWallFeature
            or StructureFeature || f.Village != null);
        // Each signature list is compared in order with SequenceEqual, so both the planner's order
        // and the content must match.
        var villageBefore = Signatures(left0.Where(signature));
        var villageAfterEdit = Signatures(before1.Where(signature));
        var villageAfterSwap = Signatures(after1.Where(signature));
        // The layout string must be non-empty and the same in all three stands, or the comparisons
        // below would not be about one village.
        var layoutBefore = LayoutOf(left);
        if (layoutBefore.Length == 0 || layoutBefore != LayoutOf(before) || layoutBefore != LayoutOf(after))
        {
            return Say("    the villages of the window stand differently, or are drawn from other layouts, for an edit to one of them");
        }
        var roads = left0.Count(f => f is RoadFeature);
        var envelopePlan = VillageEnvelope.Of(site);
        // Counts features of any kind whose bounds overlap the envelope widened by the taper band
        // plus 16.
        var reaching = left0.Count(f => f.Bounds.Overlaps(envelopePlan.Expanded(VillageGroundFeature.TaperBand + 16)));
        System.Console.WriteLine($"    (seed {seed}, {layoutId} at {site.X},{site.Z}: 49 cells planned in {planningMs:F0} s, {left0.Count} features, {roads} roads of which {reaching} meet the village; the envelope reaches {envelopePlan.MaxX - site.X}, the rim {VillageGroundFeature.MaxRim(site):F0})");
        // Both floors must hold, at least one overlapping feature and at least four roads, for the
        // neighbour check to mean anything.
        if (reaching < 1 || roads < 4)
        {
            return Say("    FLOOR: no road meets the village in this window, so the gate has no neighbour to hold still");
        }
        // Village-wide features planned with the edit from the start must equal the unedited ones.
        // Up to three differing signatures from each side are shown.
        if (!villageBefore.SequenceEqual(villageAfterEdit))
        {
            return Say("    the edit from the start moved a neighbour: " + string.Join(" ; ", villageBefore.Except(villageAfterEdit).Take(3)) + " -> " + string.Join(" ; ", villageAfterEdit.Except(villageBefore).Take(3)));
        }
        if (!villageBefore.SequenceEqual(villageAfterSwap))
        {
            return Say("    the swap moved a neighbour: " + string.Join(" ; ", villageBefore.Except(villageAfterSwap).Take(3)) + " -> " + string.Join(" ; ", villageAfterSwap.Except(villageBefore).Take(3)));
        }
        // The features the edit may change must actually differ from the unedited village, or the
        // test proves nothing.
        if (Signatures(left0.Where(f => !signature(f))).SequenceEqual(Signatures(before1.Where(f => !signature(f)))))
        {
            return Say("    FLOOR: the edit changed nothing the planner stands in the village");
        }
        // The swapped village must plan the same edit-owned features as the village edited from
        // the start.
        if (!Signatures(before1.Where(f => !signature(f))).SequenceEqual(Signatures(after1.Where(f => !signature(f)))))
        {
            return Say("    the swapped village is not the village planned with the edit");
        }
        // The swap must report an area, and that area must lie entirely inside the envelope on all
        // four sides.
        if (swap.Area is not { } changed || changed.MinX < envelopePlan.MinX || changed.MinZ < envelopePlan.MinZ
            || changed.MaxX > envelopePlan.MaxX || changed.MaxZ > envelopePlan.MaxZ)
        {
            return Say($"    the ground the swap changes ({swap.Area}) is not inside the village's envelope ({envelopePlan})");
        }

        // Voxels are read 96 units beyond the envelope on each side, and from 48 below to 96 above
        // the site's ground height.
        var compared = envelopePlan.Expanded(96);
        var floor = site.GroundY - 48;
        var ceiling = site.GroundY + 96;
        var beforeAreas = VillageEditHarness.Read(left.Generator, compared, floor, ceiling);
        var afterAreas = VillageEditHarness.Read(before.Generator, compared, floor, ceiling);
        var swappedAreas = VillageEditHarness.Read(after.Generator, compared, floor, ceiling);

        // The village swapped in place must match the one edited from the start voxel for voxel.
        var (inPlace, inPlaceColumns) = VillageEditHarness.Diff(afterAreas, swappedAreas);
        if (inPlace > 0)
        {
            return Say($"    the village swapped in place is not the village planned with the edit: {inPlace} voxels in {inPlaceColumns.Count} columns differ, e.g. {string.Join(" ", inPlaceColumns.Take(4))}");
        }

        // What the edit does NOT reach: every column of this village's cell outside its envelope's own
        // ground and the open spaces around it.
        var (voxels, columns) = VillageEditHarness.Diff(beforeAreas, afterAreas);
        // Comparing the edited stand with the untouched one must show at least one changed voxel.
        if (voxels == 0)
        {
            return Say("    FLOOR: the edit changed no voxel of the village");
        }
        var outOfEnvelope = columns.Count(c => c.X < envelopePlan.MinX || c.X > envelopePlan.MaxX || c.Z < envelopePlan.MinZ || c.Z > envelopePlan.MaxZ);
        // The gap is squared in double arithmetic so it can be compared directly with
        // DistanceSquaredTo.
        var beyondCliff = columns.Count(c => new RectI(envelopePlan.MinX, envelopePlan.MinZ, envelopePlan.MaxX, envelopePlan.MaxZ)
            .DistanceSquaredTo(c.X, c.Z) > VillageGroundFeature.CliffGap * 1.0 * (VillageGroundFeature.CliffGap * 1.0));
        // Counted for the report only. The test fails on beyondCliff, not on this wider line.
        var beyondCliffLine = columns.Count(c => new RectI(envelopePlan.MinX, envelopePlan.MinZ, envelopePlan.MaxX, envelopePlan.MaxZ)
            .DistanceSquaredTo(c.X, c.Z) > (VillageGroundFeature.CliffGap + VillageGroundFeature.TaperBand) * 1.0 * (VillageGroundFeature.CliffGap + VillageGroundFeature.TaperBand));
        // A column counts as wandered if the swap reported no area, or if the column lies outside
        // that area at any distance.
        var wandered = columns.Count(c => swap.Area is not { } area || area.DistanceSquaredTo(c.X, c.Z) > 0);
        System.Console.WriteLine($"    ({voxels:N0} voxels in {columns.Count} columns differ; {outOfEnvelope} outside the envelope, {beyondCliff} beyond the cliff's foot ({beyondCliffLine} past the rim line itself), {wandered} outside the ground the swap said it changes; {timer.Elapsed.TotalSeconds:F0} s in all)");
        if (outOfEnvelope > 0)
        {
            return Say($"    {outOfEnvelope} columns outside the village's envelope differ, e.g. {string.Join(" ", columns.Where(c => !envelopePlan.Contains(c.X, c.Z)).Take(4))}");
        }
        if (beyondCliff > 0)
        {
            return Say($"    {beyondCliff} columns beyond the foot of the village's cliff differ");
        }
        // Passes only if no changed column lies outside the swap's reported area. Otherwise up to
        // four such columns are named.
        return wandered == 0 || Say($"    {wandered} columns changed outside the ground the swap said it changes, e.g. {string.Join(" ", columns.Where(c => swap.Area is not { } area || area.DistanceSquaredTo(c.X, c.Z) > 0).Take(4))}");
    }

    /// <summary>Reads the engine's own source files to check that village edits are wired as the rulings say.</summary>
    private static int RunWiringChecks() =>
        Check("the engine reads the village the way the rulings say (decisions R2, R12, R24): the rim, the gates' approach and the town board's count read the BASE layout, the square and the planner read the layout as it stands, the planner reads the commerce tier and not the ring's, and the village ground's rim and the square are filed apart", () =>
        {
            // With no source tree found, the check prints a skip and counts as passed.
            var root = SourceRoot();
            if (root == null)
            {
                System.Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            var ground = Source(root, "World", "Features", "VillageGroundFeature.cs");
            var road = Source(root, "World", "Features", "RoadSource.cs");
            var board = Source(root, "Entities", "TownBoardKeeper.cs");
            var source = Source(root, "World", "Features", "SettlementSource.cs");
            var travel = Source(root, "Entities", "TravelKeeper.cs");
            // Each entry names a file, an exact phrase it must contain, and what that phrase
            // means. The first missing phrase fails the check.
            foreach (var (file, phrase, what) in new[]
            {
                ("VillageGroundFeature", "var built = BuildRim(site, SettlementLayouts.BaseLayoutOf(site));", "the rim is read from the layout as it was drawn"),
                ("VillageGroundFeature", "var built = BuildSquare(site, SettlementLayouts.LayoutOf(site));", "the square is read from the village as it stands"),
                ("VillageGroundFeature", "var key = (x, z, radius, ground, layout, VillageEdits.KeyOf(site));", "the square is filed under the edit"),
                ("RoadSource", "if (SettlementLayouts.BaseLayoutOf(site) is { } layout)", "a road meets the village at the gates it was drawn with"),
                ("TownBoardKeeper", "(SettlementLayouts.BaseLayoutOf(site) ?? layout).Buildings.Count", "reputation counts the village as it was drawn"),
                ("SettlementSource", "if (SettlementLayouts.LayoutOf(site) is { } layout)", "the planner builds the village as it stands"),
                ("SettlementSource", "bool machines = Items.RingGear.WrightAppears(VillageTiers.Of(site.X, site.Z));", "the planner reads the commerce tier"),
                ("SettlementSource", "bool ringMachines = Items.RingGear.WrightAppears(WorldRings.TierAt(site.X, site.Z));", "the seeds follow the ring's own sequence"),
                ("TravelKeeper", "SettlementLayouts.LayoutOf(generator.Settlements.Handed(site))", "the balloon stands where the village has its station"),
            })
            {
                // Every name not matched in the switch, here only TravelKeeper, falls to the
                // travel file.
                var content = file switch { "VillageGroundFeature" => ground, "RoadSource" => road, "TownBoardKeeper" => board, "SettlementSource" => source, _ => travel };
                if (!content.Contains(phrase, StringComparison.Ordinal))
                {
                    return Say($"    {file}: {what} - no longer says: {phrase}");
                }
            }
            // Fails if the ring's tier call is followed by a blank line and the "A VILLAGE"
            // comment. That exact match relies on Source turning CRLF into plain newlines.
            return !source.Contains("WorldRings.TierAt(site.X, site.Z));\n\n        // A VILLAGE", StringComparison.Ordinal)
                || Say("    the planner reads the ring's tier for its machines");
        }) + Check("the engine NEVER touches the library or the pins (decisions R1): no file of it names PinLayout, RegisterPinned, SettlementLayouts.All, SettlementLayouts.Reset or the library's save; SetEdit clears only the memos that hold sites as they were handed out - never where villages stand, the layouts drawn, the winners or the pins", () =>
        {
            var root = SourceRoot();
            if (root == null)
            {
                System.Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            // Paths are relative to src/Belnozo. The two ending in Belnozo.Server step up to the
            // sibling project. A missing file makes File.ReadAllText throw.
            var files = new[] { Path.Combine("World", "Features", "VillageEditing.cs"), Path.Combine("World", "Features", "VillageSwap.cs"), Path.Combine("World", "Features", "ClearedLotFeature.cs"), Path.Combine("Core", "VillageWorks.cs"), Path.Combine("Core", "GameVillageEdits.cs"), Path.Combine("..", "Belnozo.Server", "ServerVillageEdits.cs"), Path.Combine("..", "Belnozo.Server", "ServerEdits.Villages.cs") };
            // These are plain ordinal substrings, so for example ".Save(" matches any Save call in
            // these files.
            var forbidden = new[] { "PinLayout(", "RegisterPinned(", "SettlementLayouts.All", "SettlementLayouts.Reset", "SettlementLayoutDatabase", ".Save(" };
            foreach (var file in files)
            {
                var content = File.ReadAllText(Path.Combine(root, file));
                foreach (var phrase in forbidden)
                {
                    if (content.Contains(phrase, StringComparison.Ordinal))
                    {
                        return Say($"    {file} names {phrase}");
                    }
                }
            }
            var sites = Source(root, "World", "Features", "SettlementSites.cs");
            // SetEdit's body is taken as the text from its declaration up to EditOf's. That only
            // works while EditOf is declared after it.
            var start = sites.IndexOf("public bool SetEdit(", StringComparison.Ordinal);
            var end = sites.IndexOf("public VillageEdit? EditOf(", StringComparison.Ordinal);
            if (start < 0 || end < start)
            {
                return Say("    SetEdit cannot be found");
            }
            var setEdit = sites[start..end];
            // All three memo clears must appear somewhere in that slice.
            if (!setEdit.Contains("_cache.Clear();", StringComparison.Ordinal)
                || !setEdit.Contains("_neighbours.Clear();", StringComparison.Ordinal)
                || !setEdit.Contains("_proposers.Clear();", StringComparison.Ordinal))
            {
                return Say("    SetEdit does not clear the memos that hold sites as they were handed out");
            }
            // These are substring matches, so "_raw" also catches names such as "_rawNeighbours".
            foreach (var phrase in new[] { "_drawn", "_raw", "_winners", "_pins", "_pinned", "_rawNeighbours", "_rawProposers", "PinLayout" })
            {
                if (setEdit.Contains(phrase, StringComparison.Ordinal))
                {
                    return Say($"    SetEdit touches {phrase}");
                }
            }
            return true;
        }) + Check("the game hears a village's change in the right order (decisions R3, section 2.9): the engine first - the world is swapped before any cache looks at it - then the FOR SALE boards, the town board's nearby sweep, the props, the windmills and the balloon; installed where a world begins, a load's edits laid before the country is planned, the far country told again every frame", () =>
        {
            var root = SourceRoot();
            if (root == null)
            {
                System.Console.WriteLine("  skip  no source tree to read");
                return true;
            }
            var edits = Source(root, "Core", "GameVillageEdits.cs");
            var more = Source(root, "Core", "Game.cs");
            // The order in which subscriptions must appear in GameVillageEdits, with
            // ApplyVillageChange first.
            string[] order = ["Hear(ApplyVillageChange);", "Hear((_, _) => _homes.ForgetNearby());", "Hear((_, _) => _boards.ForgetNearby());",
                "Hear((_, _) => _villageProps.Forget());", "Hear((_, _) => _windmills.ForgetNearby());", "Hear((x, z) => _travel.ForgetStation(x, z, _vehicles, _villagers));"];
            var at = -1;
            foreach (var phrase in order)
            {
                var found = edits.IndexOf(phrase, StringComparison.Ordinal);
                // IndexOf finds the first occurrence, so each phrase must first appear strictly
                // after the previous phrase's first appearance.
                if (found < 0 || found <= at)
                {
                    return Say($"    GameVillageEdits does not say, in order: {phrase}");
                }
                at = found;
            }
            // The file must contain an unsubscribe from VillageChanges.Changed.
            if (edits.IndexOf("VillageChanges.Changed -= heard", StringComparison.Ordinal) < 0)
            {
                return Say("    the last world's subscriptions are not taken off");
            }
            var villageMeets = more.IndexOf("_mayors = new MayorKeeper", StringComparison.Ordinal);
            // The leading spaces match BeginVillageEdits as an indented statement, so a
            // declaration of that name does not count.
            var villageSets = more.IndexOf("        BeginVillageEdits();", StringComparison.Ordinal);
            var villageFinish = more.IndexOf("private void FinishWorld(", StringComparison.Ordinal);
            // The call must come after MayorKeeper is created and before FinishWorld is declared.
            if (villageMeets < 0 || villageSets < villageMeets || villageSets > villageFinish)
            {
                return Say("    the engine is not set to hear VillageChanges where the world's keepers are made");
            }
            var restore = more.IndexOf("_mayors.RestoreFrom(saved.VillageTowns", StringComparison.Ordinal);
            var towns = more.IndexOf("var villageTowns = _mayors.Towns;", StringComparison.Ordinal);
            var planning = more.IndexOf("_arrivalPlanning = Task.Run(", StringComparison.Ordinal);
            var laid = more.IndexOf("InstallVillageEdits(world, villageTowns);", StringComparison.Ordinal);
            var farm = more.IndexOf("_arrivalFarm = RelayStory(world, sites);", StringComparison.Ordinal);
            // Required text order: restore the mayors, read their towns, start arrival planning,
            // install the edits, then relay the story.
            if (restore < 0 || towns < restore || planning < towns || laid < planning || farm < laid)
            {
                return Say("    a load does not lay the mayors' edits before the country is planned, first of all in the planning");
            }
            var travelling = more.IndexOf("_travel.Update(_player.Position, _vehicles, _villagers);", StringComparison.Ordinal);
            var ticking = more.IndexOf("        TickVillageEdits(dt);", StringComparison.Ordinal);
            // TickVillageEdits must come after the travel update and start fewer than 400
            // characters later, so both sit close together in the same frame code.
            return travelling > 0 && ticking > travelling && ticking - travelling < 400
                || Say("    the far country is not told of a village's change again every frame");
        });

    /// <summary>
    /// Walks up from the app's base directory to the first folder holding Belnozo.slnx. If none is
    /// found it tries the current directory, and it returns null when src/Belnozo is not there.
    /// </summary>
    private static string? SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
        {
            dir = dir.Parent;
        }
        var sln = dir?.FullName ?? ".";
        var root = Path.Combine(sln, "src", "Belnozo");
        return Directory.Exists(root) ? root : null;
    }

    /// <summary>
    /// Line endings are turned into plain newlines so that phrases containing "\n" match on any
    /// platform.
    /// </summary>
    private static string Source(string root, params string[] path) =>
        File.ReadAllText(Path.Combine([root, .. path])).Replace("\r\n", "\n");
}
