using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The self-test of a village the mayor has changed (decisions R4, R12, R20 and R21).
///   - Taking a building down moves nothing else (R4): in every shipped layout, taking
///     each building down on its own leaves the village the planner stands, less that
///     one, line for line.
///   - The edge building the mayor takes down leaves a cleared lot (R21): the ground the
///     building kept trees off, banned to trees, neither dug nor filled, and the signs
///     and boards of the other buildings still standing.
///   - An added building is seeded by a stable hash of the village, the structure, its
///     place and its turn (R4), the same whichever order the buildings were added in.
///   - A building taken down and put back, in one edit, is the building it was (R4, R20).
///   - The swap is told before it is made (R20): a trial is committed, counted, planted
///     and installed nowhere, and an edit is tried only against its own village.
///   - A ring without a wright has no garage, and a tier the mayor raises it to brings it
///     (R12).
/// </summary>
public static partial class VillageEditSelfTest
{
    /// <summary>
    /// Runs every check in turn and returns how many failed, so zero means the village edit rules
    /// all held. Each check ends on the first thing it finds wrong and reports it through Say.
    /// </summary>
    private static int RunStableChecks()
    {
        int failed = 0;

        failed += Check(
            "TAKING A BUILDING DOWN MOVES NOTHING ELSE (decisions R4): in every shipped " +
            "layout, each building taken away on its own leaves every other building with the " +
            "very origin, turn, floor and seed it had - the buildings the planner stands are " +
            "the base's less that one, line for line",
            () =>
            {
                // Two counts feed the floor at the end of this check: every removal tried, and the
                // removals whose building the planner actually drew lines for.
                int taken = 0;
                int drawn = 0;
                foreach (string name in ShippedLayouts)
                {
                    VillageEditHarness.Standing village = VillageEditHarness.Stand(4242, name);
                    // A layout that does not stand fails the whole check straight away instead of
                    // being skipped, so a lost layout cannot pass unnoticed.
                    if (village == null)
                        return Say("    no village for " + name);

                    SettlementLayout layout = SettlementLayouts.BaseLayoutOf(village.Site);
                    List<WorldFeature> canonical = PlanOf(village);
                    List<string> before = Lines(canonical);

                    foreach (SettlementLayoutBuilding gone in layout.Buildings)
                    {
                        // A new edit is made for each building against the base layout, so only
                        // one building is ever down at a time and no removal carries over to the
                        // next.
                        VillageEdit small = VillageEdit.Against(layout, village.Site.X, village.Site.Z);
                        small.Removed = [Building(gone.Structure, gone.X, gone.Z, gone.Rotation)];
                        SetEdit(village, small);

                        // The lines the taken-down building drew go with it, so the check
                        // takes those away from the base's lines.
                        List<string> expected = new(before);
                        // The lines are taken from the plan before the edit. A building the
                        // planner never stood takes no lines, and then the plan must come out
                        // exactly as it was.
                        List<string> took = LinesOf(canonical, village.Site, gone);
                        // List.Remove takes away only the first equal line, so if two buildings
                        // draw the same line, removing one still leaves the other's.
                        foreach (string fence in took)
                            expected.Remove(fence);
                        // Sorting ordinally puts the expected lines in the same order as the lines
                        // of the new plan, so SequenceEqual compares content and not order.
                        expected.Sort(StringComparer.Ordinal);

                        List<string> after = Lines(PlanOf(village));
                        taken++;
                        // This counts only removals that took lines away. A layout whose buildings
                        // the planner mostly skips would push drawn down and trip the floor.
                        if (took.Count > 0) drawn++;
                        if (!after.SequenceEqual(expected))
                            return Say(
                                $"    {name}: taking down {gone.Structure}@{gone.X},{gone.Z} moved: " +
                                string.Join(" ; ", expected.Except(after)) + " -> " +
                                string.Join(" ; ", after.Except(expected)));
                    }

                    // Put the village back identical for the next layout.
                    SetEdit(village, null);
                }

                Console.WriteLine(
                    $"    ({taken} removals over the {ShippedLayouts.Length} layouts, " +
                    $"{drawn} of them of a building the planner stands)");
                // The check also fails when too few removals ran, for example with at least 100
                // taken but fewer than 90 drawn, because passing over so few buildings would prove
                // nothing.
                return taken >= 100 && drawn >= 90 ||
                       Say("    FLOOR: too few buildings were taken down for the check to tell");
            });

        failed += Check(
            "THE EDGE BUILDING DOWN LEAVES A CLEARED LOT AND NOTHING ELSE CHANGED (decisions " +
            "R21): the ground the building kept trees off is banned to them still, no column " +
            "of it is dug or filled (the village ground's own band holds), the building's yard " +
            "and platform are gone, and the planner stands the other buildings and the signs " +
            "and boards that were",
            () =>
            {
                var village = VillageEditHarness.Stand(4242, Pinned);
                if (village == null)
                    return Say("    no village");

                SettlementLayout layout = SettlementLayouts.BaseLayoutOf(village.Site);
                // First throws if the pinned layout has no cottage_wide. This check and the
                // put-back check both rely on Pinned having one.
                SettlementLayoutBuilding gone = layout.Buildings.First(b => b.Structure == "cottage_wide");

                // The cottage's own structure in the village as planned.
                List<WorldFeature> plain = PlanOf(village);
                // The cottage's own structure is the one whose line is among the lines the
                // building drew, so no structure of any other building can be picked by mistake.
                StructureFeature mine = plain.OfType<StructureFeature>()
                    .First(s => LinesOf(plain, village.Site, gone).Contains(Line(s)));

                // Take it down, against the village as it stands.
                VillageEdit without = VillageEdit.Against(layout, village.Site.X, village.Site.Z);
                without.Removed = [Building(gone.Structure, gone.X, gone.Z, gone.Rotation)];
                SetEdit(village, without);
                List<WorldFeature> after = PlanOf(village);

                // The building is gone, and all that came is the ground it stood on as
                // growing ground - one lot, 7 around the footprint - so what it kept trees
                // off is still its own.
                var lots = after.OfType<ClearedLotFeature>().ToList();
                // Exactly one lot must appear. None would mean the ground is handed back to trees,
                // and two would mean the removal touched more than its own building.
                if (lots.Count != 1)
                    return Say($"    {lots.Count} cleared lots stand for the one building taken down");
                ClearedLotFeature lot = lots[0];
                // The lot must match the footprint grown by 7 on each side, so a footprint from x
                // 10 to 20 gives a lot from x 3 to 27.
                RectI yard = mine.Footprint.Expanded(7);
                if (lot.Area != yard)
                    return Say($"    the lot is {lot.Area}, not the ground the building kept trees off ({yard})");
                // This guards the counts above: if the base plan already had a lot, the single lot
                // after the edit could be that old one and not the cottage's.
                if (plain.OfType<ClearedLotFeature>().Any())
                    return Say("    a village nobody changed has a cleared lot");

                // The home sign of the house taken down goes with it; the other signs and
                // the town board stay.
                if (after.OfType<HomeSignFeature>().Count() != plain.OfType<HomeSignFeature>().Count() - 1)
                    return Say("    the FOR SALE board of the house taken down still stands (or another went)");
                // The sign count must drop by exactly one, so a removal that takes away the wrong
                // sign or an extra one also fails.
                if (after.OfType<TownBoardFeature>().Count() != plain.OfType<TownBoardFeature>().Count())
                    return Say("    the town board moved");

                // The ground the lot kept trees off: banned to trees at every column.
                SettlementSite site = SiteOf(village);
                // Sampling every third column keeps the loop cheap while still reaching both
                // edges, because each step starts at MinX and MinZ.
                for (int z = yard.MinZ; z <= yard.MaxZ; z += 3)
                {
                    for (int x = yard.MinX; x <= yard.MaxX; x += 3)
                    {
                        // The column starts at the site's ground height, and every feature whose
                        // bounds hold it shapes it, so a ban set by any feature there counts.
                        var column = new ColumnShape { Height = site.GroundY };
                        foreach (WorldFeature feature in after)
                            if (feature.Bounds.Contains(x, z))
                                feature.ShapeColumn(x, z, ref column);
                        if (!column.TreesBanned)
                            return Say($"    the column {x},{z} of the lot is not kept off the trees");
                    }
                }

                // Where the building stood and no street is near, the lot stands at the
                // village ground's own height: nothing dug, nothing filled.
                int looked = 0;
                // Every second column of the old footprint is checked. Columns near a street are
                // skipped because a street may set its own height there.
                for (int z = mine.Footprint.MinZ; z <= mine.Footprint.MaxZ; z += 2)
                    for (int x = mine.Footprint.MinX; x <= mine.Footprint.MaxX; x += 2)
                    {
                        if (NearStreet(after, x, z))
                            continue;
                        // The column starts at natural height and shapes it with everything except
                        // structures, so the height comes only from ground features such as the
                        // lot and the village ground.
                        var column = new ColumnShape { Height = village.Generator.NaturalHeight(x, z) };
                        foreach (WorldFeature feature in after)
                            if (feature.Bounds.Contains(x, z) && feature is not StructureFeature)
                                feature.ShapeColumn(x, z, ref column);
                        // The expected height is the village ground height, never lower than 93,
                        // so a ground of 88 is expected to stand at 93.
                        int banked = Math.Max(
                            VillageGroundFeature.HeightAt(village.Generator, site, x, z),
                            93);
                        if (column.Height != banked)
                            return Say($"    the lot at {x},{z} stands at {column.Height}, the village ground's {banked}");
                        looked++;
                    }
                // More than 20 columns must be checked, so a footprint that is almost all street
                // cannot pass by checking nothing.
                return looked > 20 || Say("    FLOOR: the lot was barely looked at");
            });

        failed += Check(
            "ADDED BUILDINGS ARE SEEDED BY WHAT THEY ARE (decisions R4): a building a mayor " +
            "adds is seeded by a stable hash of the village, the structure, its place and its " +
            "turn - the same whichever order the buildings were added in, whichever others there " +
            "are - and adding it moves no other building",
            () =>
            {
                // A village of its own.
                var village = VillageEditHarness.Stand(4242, "small--blacksmith--weap-mer");
                if (village == null)
                    return Say("    no village");

                SettlementSite site = SiteOf(village);
                SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);
                List<string> untouched = Lines(PlanOf(village));

                // Room for two cottages, one of each kind, each tried beside those found
                // before it.
                var chosen = new List<SettlementLayoutBuilding>();
                (string Structure, (int X, int Z)[] Spots)[] rounds =
                [
                    ("cottage_small", [(-40, -60), (60, 40), (40, -70), (-70, 60), (-30, 90)]),
                    ("cottage_wide", [(60, -50), (-80, 50), (30, 85), (-60, -45), (90, 30)]),
                ];
                // Each cottage takes the first spot where the trial moves nothing and brings
                // exactly the cottages chosen so far plus this one. The break stops the search at
                // that spot.
                foreach ((string structure, (int x, int z)[] spots) in rounds)
                    foreach ((int x, int z) in spots)
                    {
                        var trial = VillageEdit.Against(layout, site.X, site.Z);
                        trial.Added =
                        [
                            .. chosen.Select(b => Building(b.Structure, b.X, b.Z, b.Rotation)),
                            Building(structure, x, z, 1),
                        ];
                        // PlanTrial is used here only to find room; it makes no change, as the
                        // PlanTrial check below holds.
                        VillageSwap told = village.Generator.Features.PlanTrial(site.X, site.Z, trial);
                        if (told != null && told.Moved is { Count: 0 } &&
                            told.Came is { Count: > 0 } && told.Came.Count == chosen.Count + 1)
                        {
                            chosen.Add(Building(structure, x, z, 1));
                            break;
                        }
                    }
                // If fewer than two spots are found, the order and seed tests below would have
                // nothing to compare, so this counts as a failure of the floor.
                if (chosen.Count != 2)
                    return Say($"    FLOOR: found room for {chosen.Count} of the 2 cottages");

                // Both for the list, in one edit, and the same two in the other order.
                var forwards = VillageEdit.Against(layout, site.X, site.Z);
                forwards.Added = [Building(chosen[0].Structure, chosen[0].X, chosen[0].Z, 1),
                                  Building(chosen[1].Structure, chosen[1].X, chosen[1].Z, 1)];
                var reversed = VillageEdit.Against(layout, site.X, site.Z);
                // The same two buildings in the other order. Both edits must plan the same lines,
                // which shows that seeds come from what a building is and not from its place in
                // the list.
                reversed.Added = [forwards.Added[1], forwards.Added[0]];

                SetEdit(village, forwards);
                List<string> both = Lines(PlanOf(village));
                SetEdit(village, reversed);
                List<string> swapped = Lines(PlanOf(village));
                // The village is put back to no edit before any early return, so the later checks
                // start from the base plan.
                SetEdit(village, null);
                if (!both.SequenceEqual(swapped))
                    return Say("    the same two buildings added in the other order are planned another way");
                if (!untouched.All(both.Contains))
                    return Say("    adding two cottages moved: " +
                               string.Join(" ; ", untouched.Except(both)));
                var cottages = both.Except(untouched).ToList();
                if (cottages.Count != 2)
                    return Say($"    {cottages.Count} lines came, not the 2 cottages");

                // Each cottage added is seeded by a stable hash of what it is, where it
                // stands, the village's own place and the turn, and stands where the
                // structures library anchors it.
                foreach (var added in forwards.Added)
                {
                    (int cx, int cz, int floor, _) = StructureFeature.Anchor(
                        site.X + added.X, site.Z + added.Z,
                        StructureLibrary.Find(added.Structure).SizeX,
                        StructureLibrary.Find(added.Structure).SizeZ, added.Rotation);
                    // The expected seed is the stable hash cut to its low 32 bits and then
                    // widened, matching the " s" part at the end of each line.
                    ulong seed = (uint)StableHash.Of(added.Structure, site.X, site.Z, added.X, added.Z, added.Rotation);
                    // Rotation is masked to 0 to 3 here, matching how lines print the turn.
                    string line = $"{added.Structure}@{cx},{cz} r{added.Rotation & 3}";
                    if (!cottages.Any(c => c.StartsWith(line, StringComparison.Ordinal) &&
                                           c.EndsWith($" s{seed}", StringComparison.Ordinal)))
                        return Say(
                            $"    {added.Structure} is not seeded by the stable hash {seed}: " +
                            string.Join(" ; ", cottages));
                }

                // With only one of them added, what came is one cottage, with the same line
                // as in the pair.
                var single = VillageEdit.Against(layout, site.X, site.Z);
                single.Added = [Building(chosen[1].Structure, chosen[1].X, chosen[1].Z, 1)];
                SetEdit(village, single);
                List<string> alone = Lines(PlanOf(village));
                SetEdit(village, null);
                // Single throws unless exactly one line comes, so a lone cottage that moves or
                // brings anything else also fails the check.
                string cameAlone = alone.Except(untouched).Single();
                string cameOfTwo = cottages.First(c => c.StartsWith(
                    chosen[1].Structure + "@", StringComparison.Ordinal));
                return cameAlone == cameOfTwo ||
                       Say("    a building's line changed with the other buildings added");
            });

        failed += Check(
            "A BUILDING TAKEN DOWN AND PUT BACK IS THE BUILDING IT WAS (decisions R4, R20): " +
            "removed and added at the same place and turn, the village is planned line for line " +
            "as it was drawn, with the seeds the base dealt, and the swap against the village as " +
            "it stands changes nothing at all",
            () =>
            {
                var village = VillageEditHarness.Stand(4242, Pinned);
                if (village == null)
                    return Say("    no village");

                SettlementSite site = SiteOf(village);
                SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);
                List<string> untouched = Lines(PlanOf(village));

                SettlementLayoutBuilding cottage = layout.Buildings.First(b => b.Structure == "cottage_wide");
                var swap = VillageEdit.Against(layout, site.X, site.Z);
                swap.Removed = [Building(cottage.Structure, cottage.X, cottage.Z, cottage.Rotation)];
                swap.Added = [Building(cottage.Structure, cottage.X, cottage.Z, cottage.Rotation)];

                SetEdit(village, swap);
                // With the same building removed and added back, the plan must equal the base line
                // for line, seed included, so the building keeps the base's seed and not a seed
                // for an added one.
                if (!Lines(PlanOf(village)).SequenceEqual(untouched))
                    return Say("    a building taken down and put back is planned another way");
                if (PlanOf(village).OfType<ClearedLotFeature>().Any())
                    return Say("    a building put back leaves a cleared lot");

                // And the swap against the village as it stands: a cottage taken off one
                // place and put back at the same place and turn reports exactly no change.
                SetEdit(village, null);
                // The trial runs with no edit set, so it is measured against the base village: it
                // must say there is no change and have empty Gone, Came and Moved lists.
                VillageSwap škoda = village.Generator.Features.PlanTrial(site.X, site.Z, swap);
                if (škoda == null || škoda.Changes || škoda.Gone.Count + škoda.Came.Count + škoda.Moved.Count != 0)
                    return Say("    the swap for a building taken down and put back changes something");

                // Every shipped layout, with an edit that names nothing, is planned as it
                // was drawn.
                foreach (string name in ShippedLayouts)
                {
                    VillageEditHarness.Standing remark = VillageEditHarness.Stand(4242, name);
                    List<string> first = Lines(PlanOf(remark));
                    // An edit against the base layout that names nothing must plan the same as
                    // having no edit at all.
                    SetEdit(remark, VillageEdit.Against(
                        SettlementLayouts.BaseLayoutOf(remark.Site), remark.Site.X, remark.Site.Z));
                    if (!Lines(PlanOf(remark)).SequenceEqual(first))
                        return Say("    an edit that names nothing changes " + name);
                }

                return true;
            });

        failed += Check(
            "PlanTrial tells what a change would do before it is made, without making it: the " +
            "building that would go and the ground it would change, the building that would come and " +
            "that it moves no building the village was drawn with, nothing at all for no change - and " +
            "a trial cannot be committed, plans no cell and installs nothing",
            () =>
            {
                var village = VillageEditHarness.Stand(4242, "large--all-buildings");
                if (village == null)
                    return Say("    no village");

                SettlementSite site = SiteOf(village);
                SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);
                // The cell holding the village's origin; a trial must never mark it as planned.
                int cellX = FeaturePlanner.CellOf(site.X);
                int cellZ = FeaturePlanner.CellOf(site.Z);
                // The version is recorded before any trial, so the check can tell if a committed
                // trial bumped it.
                int startedAt = village.Generator.Features.Version;

                // Nothing to change: no change and no area.
                VillageSwap none = village.Generator.Features.PlanTrial(site.X, site.Z, null);
                // A null edit must come back as a swap, not as null, with no change and no area.
                if (none == null || none.Changes || none.Area != null)
                    return Say("    no change reports a change");

                // One building taken down: one gone, none came, none moved, and an area
                // the change reaches.
                VillageEdit hamlet = VillageEdit.Against(layout, site.X, site.Z);
                SettlementLayoutBuilding gone = layout.Buildings.First(b => b.Structure == "cottage_wide");
                hamlet.Removed = [Building(gone.Structure, gone.X, gone.Z, gone.Rotation)];
                VillageSwap swap = village.Generator.Features.PlanTrial(site.X, site.Z, hamlet);
                if (swap == null || !swap.Trial || !swap.Changes ||
                    swap.Gone.Count != 1 || swap.Came.Count != 0 || swap.Moved.Count != 0 ||
                    swap.Area is not RectI)
                    return Say("    taking a cottage down is not reported as one building gone, none came, none moved");
                // The building's own ground stands among the grounds the swap says it changes.
                if (!swap.Areas.Any(a => a.Overlaps(swap.Gone[0])))
                    return Say("    the ground the swap changes leaves out the building's own");

                // A trial is what the trial says it is: nothing committed, nothing counted.
                if (village.Generator.Features.ReplaceVillage(swap) is not null ||
                    village.Generator.Features.Version != startedAt)
                    return Say("    a trial was committed");
                if (village.Generator.Features.IsPlanned(cellX, cellZ) ||
                    village.Generator.Settlements.EditCount != 0)
                    return Say("    a trial planned a cell or installed the edit");
                // An edit made against an origin one block away must be refused, with PlanTrial
                // returning null.
                if (village.Generator.Features.PlanTrial(site.X, site.Z,
                        VillageEdit.Against(layout, site.X + 1, site.Z)) != null)
                    return Say("    an edit made for another village was tried");

                // Where the village's cell is already planned, a trial still commits nothing.
                var leaf = VillageEditHarness.Stand(4242, "large--all-buildings");
                // Collecting over the origin plans the village's cell in this second world first,
                // so the next trial runs against a cell that is already planned.
                leaf.Generator.Features.Collect(new RectI(site.X, site.Z, site.X, site.Z), new List<WorldFeature>());
                int plannedAt = leaf.Generator.Features.Version;
                {
                    // If the cell did not get planned, told stays null and the floor failure below
                    // reports it, instead of checking nothing.
                    VillageSwap told = leaf.Generator.Features.IsPlanned(cellX, cellZ)
                        ? leaf.Generator.Features.PlanTrial(site.X, site.Z, hamlet)
                        : null;
                    if (told == null || !told.Trial || !told.Changes)
                        return Say("    FLOOR: no trial over a planned cell");
                    if (leaf.Generator.Features.ReplaceVillage(told) is not null ||
                        leaf.Generator.Features.Version != plannedAt)
                        return Say("    a trial was committed over a planned cell");
                }

                // Adding a cottage moves no building the village was drawn with, and what
                // came is nothing bigger than itself - checked over a grid so a cottage
                // anywhere it fits is covered.
                int spotLooked = 0;
                // A grid from -120 to 120 in steps of 20 has 13 by 13 spots. A spot may hold no
                // cottage, but it must never move a base building or bring more than one.
                for (int z = -120; z <= 120; z += 20)
                    for (int x = -120; x <= 120; x += 20)
                    {
                        VillageEdit added = VillageEdit.Against(layout, site.X, site.Z);
                        added.Added = [Building("cottage_small", x, z, 1)];
                        VillageSwap told = village.Generator.Features.PlanTrial(site.X, site.Z, added);
                        if (told == null)
                            return Say($"    no trial for a cottage at {x},{z}");
                        if (told.Moved.Count > 0)
                            return Say(
                                $"    a cottage at {x},{z} moves {told.Moved[0].Item1}@{told.Moved[0].Item2}," +
                                $"{told.Moved[0].Item3} y{told.Moved[0].Item4}->{told.Moved[0].Item5}, a building the village was drawn with");
                        if (told.Came.Count > 1 || told.Gone.Count > 0)
                            return Say($"    a cottage at {x},{z} is told as {told.Came.Count} came, {told.Gone.Count} gone");
                        spotLooked += told.Came.Count;
                    }
                // More than 20 cottages must actually come across the grid, or the check cannot
                // tell anything.
                return spotLooked > 20 ||
                       Say($"    FLOOR: only {spotLooked} cottages on the grid were built, so the check cannot tell");
            });

        failed += Check(
            "A RING WITHOUT A WRIGHT HAS NO GARAGE, AND A TIER THE MAYOR RAISES IT TO BRINGS " +
            "IT (decisions R12): the planner reads VillageTiers.Of, not the ring - with " +
            "nothing bought the garage a ring forbids is not planned; with the tier bought " +
            "it is, planned in the village's cell in place, and every other building is " +
            "exactly as it was",
            RingWithoutWrightCheck);

        // 0 when every check held.
        return failed;
    }
}
