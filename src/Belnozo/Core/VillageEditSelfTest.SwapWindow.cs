/*
 * Checks that swapping a mayor's edit into a village already planned gives the same result as
 * planning with that edit from the start. Each check stands several worlds from the same seed and
 * changes only one of them. It then compares what each world collects for the village's planning
 * cell. Unchanged neighbours are compared by object reference, so they must be the very same
 * instances. The swapped and the freshly planned villages are different objects, so they are
 * compared through sorted signature strings built from bounds and hashed geometry. The window
 * checks run the same comparison at voxel level through Window.
 */
using Belnozo.Entities;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The proof that swapping a mayor's change in is planning it from the start, and that nothing else
/// moves when it does (decisions: round 3, "it reshapes EXACTLY the area the mayor described ... inside
/// nothing else moves, so no neighbour is disturbed").
/// </summary>
public static partial class VillageEditSelfTest
{
    /// <summary>Whether a village street the planner drew passes within three cells of (x, z).</summary>
    private static bool NearStreet(List<WorldFeature> planned, int x, int z) =>
        planned.OfType<VillageRoadFeature>().Any(r =>
        {
            // Scans the 7 x 7 square centred on (x, z), so a cell counts when it is at most three
            // cells away on both axes; for example (x+3, z-3) counts and (x+4, z) does not.
            for (int dz = -3; dz <= 3; dz++)
                for (int dx = -3; dx <= 3; dx++)
                    if (r.Cells.Contains((x + dx, z + dz))) return true;
            return false;
        });

    /// <summary>
    /// Sums what Check returns for the two swap checks, so the result is the count of checks that
    /// passed.
    /// </summary>
    private static int RunSwapChecks()
    {
        int passed = 0;

        passed += Check("ReplaceVillage SWAPS A PLANNED VILLAGE IN PLACE (decisions R3): the new village stands where the old one stood in the planning cell - every feature before it and after it the very same objects in the same order, the village still before the roads that claim after it - the version moves once, a change that changes nothing swaps nothing, and a cell not planned yet, or no village of that well, is no swap at all; the village planned from the start with the edit is the village swapped in later, feature for feature", () =>
        {
            // Three scratch worlds of the same village, so each check of a swap has its own world.
            var before = VillageEditHarness.Stand(4242, Pinned);
            // Each check mutates its world, so the same seed is stood three times and every
            // scenario starts from an identical, separate state.
            var planned = VillageEditHarness.Stand(4242, Pinned);
            var swapped = VillageEditHarness.Stand(4242, Pinned);
            // Stand can give back null, and the check then reports through Say instead of failing
            // on a null world.
            if (before is null || planned is null || swapped is null) return Say("    no village");
            var town = SiteOf(before);
            var baseLayout = SettlementLayouts.BaseLayoutOf(town);
            // The planning cell is 1024 blocks square with inclusive bounds; for cx = 2 the
            // rectangle runs from 2048 to 3071.
            int cx = FeaturePlanner.CellOf(town.X), cz = FeaturePlanner.CellOf(town.Z);
            var cell = new RectI(cx * 1024, cz * 1024, (cx + 1) * 1024 - 1, (cz + 1) * 1024 - 1);

            // Not planned yet: nothing to swap, and asking did not plan it.
            if (swapped.Generator.Features.PlanReplacement(town.X, town.Z) is not null
                || swapped.Generator.Features.ReplaceVillage(town.X, town.Z) is not null) return Say("    a cell not planned yet was swapped");
            // The version is read only after the two failed requests, so the next line proves
            // those requests neither planned the cell nor bumped the version.
            int version = swapped.Generator.Features.Version;
            if (swapped.Generator.Features.IsPlanned(cx, cz) || swapped.Generator.Features.Version != version) return Say("    asking for a swap planned the cell");

            // The village as planned first, with no edit.
            var asFirstPlanned = new List<WorldFeature>();
            // Collect plans the cell as a side effect, which the IsPlanned test just after relies
            // on.
            before.Generator.Features.Collect(cell, asFirstPlanned);
            if (!before.Generator.Features.IsPlanned(cx, cz)) return Say("    the village's cell is not planned");
            // Neither (1, 1) nor a point one block east of the village is a village's well, so
            // both calls must yield null.
            if (before.Generator.Features.ReplaceVillage(1, 1) is not null
                || before.Generator.Features.PlanReplacement(town.X + 1, town.Z) is not null) return Say("    a swap was made for a well that is not a village's");

            // Two mayors with the same edit - one swaps it on a village which already stands (the plan
            // a load leaves), the other plans with it from the start.
            var edit = EdgeAndStreets(town, baseLayout);
            SetEdit(before, edit);
            SetEdit(planned, edit);
            // Only the "before" world carries a plan made without the edit, so only it can have a
            // village swapped into it.
            var swap = before.Generator.Features.PlanReplacement(town.X, town.Z)!;
            // Every standing feature must carry the village's tag, because the checks below find
            // the village's span by that tag alone.
            if (swap is null || !swap.Changes || swap.Trial || swap.Standing.Any(f => f.Village != (town.X, town.Z))) return Say("    no swap, or a swap of features not tagged with the village");
            version = before.Generator.Features.Version;
            // Replacing must report the same area the plan promised and advance the version by
            // exactly one.
            if (before.Generator.Features.ReplaceVillage(swap) is not { } area || area != swap.Area || before.Generator.Features.Version != version + 1) return Say("    the swap's area or the version is not what the swap said");

            // The village is where it was, and nothing round it has moved.
            var swapped1 = new List<WorldFeature>();
            before.Generator.Features.Collect(cell, swapped1);
            // The village is taken as the run from the first to the last feature tagged with its
            // coordinates; the two lists may differ in length inside that run.
            int from = asFirstPlanned.FindIndex(f => f.Village == (town.X, town.Z)), until = asFirstPlanned.FindLastIndex(f => f.Village == (town.X, town.Z));
            int from1 = swapped1.FindIndex(f => f.Village == (town.X, town.Z)), until1 = swapped1.FindLastIndex(f => f.Village == (town.X, town.Z));
            if (from < 0 || from1 != from) return Say("    the village does not start where it started");
            // Reference equality proves the features before the village were kept as they were,
            // not re-planned into equal copies.
            if (!asFirstPlanned.Take(from).SequenceEqual(swapped1.Take(from), ReferenceEqualityComparer.Instance)) return Say("    the features before the village are not the very same, in the same order");
            // The "after" part is aligned on each list's own end of the village, so a village that
            // grew or shrank still compares correctly.
            if (!asFirstPlanned.Skip(until + 1).SequenceEqual(swapped1.Skip(until1 + 1), ReferenceEqualityComparer.Instance)) return Say("    the features after the village are not the very same, in the same order");
            if (!swapped1.Skip(from1).Take(until1 - from1 + 1).SequenceEqual(swap.Standing, ReferenceEqualityComparer.Instance)) return Say("    what stands in the village's place is not what the swap planned");
            if (swapped1[from1] is not VillageGroundFeature) return Say("    the village ground is not the first thing the village lays");
            // FindIndex gives -1 when no road overlaps the envelope, and that case passes;
            // otherwise the road must come after the village's last feature.
            int meetsTheVillage = swapped1.FindIndex(f => f is RoadFeature r && r.Bounds.Overlaps(VillageEnvelope.Of(town)));
            if (meetsTheVillage >= 0 && meetsTheVillage < until1) return Say("    a road that meets the village is read before the village");

            // Swapping the same village on the world where it already stands swaps nothing.
            version = before.Generator.Features.Version;
            // A fresh plan on the already edited world must report no change, and neither replace
            // overload may act or move the version.
            if (before.Generator.Features.PlanReplacement(town.X, town.Z) is not { Changes: false } same
                || before.Generator.Features.ReplaceVillage(same) is not null
                || before.Generator.Features.ReplaceVillage(town.X, town.Z) is not null || before.Generator.Features.Version != version) return Say("    swapping the same village again swapped it again");

            // The swapped village is the village planned with the edit, feature for feature.
            var asPlanned = new List<WorldFeature>();
            planned.Generator.Features.Collect(cell, asPlanned);
            // The swapped and planned villages are distinct objects, so they are compared as
            // ordinal-sorted signatures, which ignores order.
            var signatures = Signatures(swapped1);
            var plannedSignatures = Signatures(asPlanned);
            // On a mismatch, up to four signatures found only on each side are reported.
            if (!signatures.SequenceEqual(plannedSignatures)) return Say("    the swapped village is not the village planned with the edit: swapped only " + string.Join(" ; ", signatures.Except(plannedSignatures).Take(4))
                + " | planned only " + string.Join(" ; ", plannedSignatures.Except(signatures).Take(4)));

            // And the mayor changing his mind swaps it back.
            SetEdit(before, null);
            // Clearing the edit has to yield a plan that changes something and a replacement that
            // succeeds.
            if (before.Generator.Features.PlanReplacement(town.X, town.Z) is not { Changes: true } back || before.Generator.Features.ReplaceVillage(back) is null) return Say("    taking the edit away does not swap the village back");
            var backInPlace = new List<WorldFeature>();
            before.Generator.Features.Collect(cell, backInPlace);
            // The result is either true or whatever Say returns for the failure message.
            return Signatures(backInPlace).SequenceEqual(Signatures(asFirstPlanned)) || Say("    the village swapped back is not the village as it was drawn");
        });

        passed += Check("VillageWorks.Install LAYS A LOAD'S EDITS (decisions R3): into a world whose village is not planned yet it installs the edit and the village is planned as its mayor left it; into a world whose village is planned already (the story's search plans the country round the beach first) it swaps the village in place - the same village either way, and the same as planned from the start with the edit; a town with no edit lays nothing", () =>
        {
            // "loaded" is left unplanned, "running" is planned before the install, and "planned"
            // gets the edit from the start as the reference.
            var loaded = VillageEditHarness.Stand(4242, Pinned);
            var running = VillageEditHarness.Stand(4242, Pinned);
            var planned = VillageEditHarness.Stand(4242, Pinned);
            if (loaded is null || running is null || planned is null) return Say("    no village");
            var town = SiteOf(loaded);
            var edit = EdgeAndStreets(town, SettlementLayouts.BaseLayoutOf(town));
            int cx = FeaturePlanner.CellOf(town.X), cz = FeaturePlanner.CellOf(town.Z);
            var cell = new RectI(cx * 1024, cz * 1024, (cx + 1) * 1024 - 1, (cz + 1) * 1024 - 1);
            var record = new VillageTownRecord { X = town.X, Z = town.Z, Edit = edit, Revision = 1 };
            // This record is 1000 blocks away and has no edit, so Install must lay nothing for it.
            var bare = new VillageTownRecord { X = town.X + 1000, Z = town.Z, Tier = 3 };

            // "running" has its village's cell planned already, as a search run before the load leaves it.
            running.Generator.Features.Collect(cell, new List<WorldFeature>());
            if (!running.Generator.Features.IsPlanned(cx, cz) || loaded.Generator.Features.IsPlanned(cx, cz)) return Say("    the worlds are not in the states the check needs");

            // Install returns how many edits it laid; each world expects exactly one, whichever
            // path was taken.
            int onLoaded = VillageWorks.Install(loaded.Generator, new[] { record, bare });
            int onRunning = VillageWorks.Install(running.Generator, new[] { record });
            // SetEdit on the reference world comes before any Landed call on it, so its cell is
            // first planned with the edit.
            SetEdit(planned, edit);
            if (onLoaded != 1 || onRunning != 1) return Say($"    {onLoaded} and {onRunning} edits were laid, not one each (a town with no edit lays nothing)");

            var asPlanned = Signatures(Landed(planned, cell));
            // Both installed worlds must match the same reference signatures.
            return (Signatures(Landed(loaded, cell)).SequenceEqual(asPlanned) && Signatures(Landed(running, cell)).SequenceEqual(asPlanned))
                || Say("    the village a load laid is not the village planned with the edit from the start");
        });

        return passed;
    }

    /// <summary>The features a world plans in the given cell.</summary>
    private static List<WorldFeature> Landed(VillageEditHarness.Standing m, RectI cell)
    {
        // Collecting plans the cell first if it is not planned yet, so the call can change the
        // world it reads.
        var planned = new List<WorldFeature>();
        m.Generator.Features.Collect(cell, planned);
        return planned;
    }

    /// <summary>
    /// A village changed at the rim and inside: the building at the edge (a house taken down pushes the
    /// rim out) and the streets redrawn, so the swap reshapes several cells and a neighbour road meets
    /// the village.
    /// </summary>
    private static VillageEdit EdgeAndStreets(SettlementSite site, SettlementLayout baseLayout)
    {
        // The village must have a building whose removal pushes the rim out; if it has none, the
        // scenario cannot be built and it throws.
        var before = EdgeBuilding(site, baseLayout) ?? throw new InvalidOperationException("no building pushes this village's rim out");
        var edit = VillageEdit.Against(baseLayout, site.X, site.Z, 0);
        // The removed building is rebuilt from the base layout's structure, position and rotation.
        edit.Removed = new List<SettlementLayoutBuilding> { Building(before.Structure, before.X, before.Z, before.Rotation) };
        // Base road cells are kept only where the larger of |X| and |Z| exceeds 50; (60, -3) is
        // kept, (40, 45) is dropped.
        var cells = baseLayout.Roads.Where(c => Math.Max(Math.Abs(c.X), Math.Abs(c.Z)) > 50).Select(c => Cell(c.X, c.Z)).ToList();
        // Two straight streets of 101 cells along both axes are laid over the cleared middle, so
        // (0, 0) is added twice.
        for (int i = -50; i <= 50; i++) { cells.Add(Cell(i, 0)); cells.Add(Cell(0, i)); }
        edit.Roads = VillageEdit.RunsOf(cells);
        return edit;
    }

    /// <summary>Every feature as a comparable string, sorted ordinally.</summary>
    private static List<string> Signatures(IEnumerable<WorldFeature> features) => features.Select(Signature).OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The signature is built from the feature's bounds plus details for its kind, so two features
    /// with equal bounds but different geometry still differ.
    /// </summary>
    private static string Signature(WorldFeature f)
    {
        var b = f.Bounds;
        string bounds = $"{b.MinX},{b.MinZ},{b.MaxX},{b.MaxZ}";
        return f switch
        {
            RoadFeature r => $"Road|{bounds}|{r.IsRamp}|{r.Centreline.Count}|{Hash(r.Centreline.SelectMany(p => new[] { p.X, p.Y }))}|{Hash(r.Heights)}|{string.Join(";", r.Bridged.Select(x => $"{x.Item1:R}-{x.Item2:R}"))}",
            StructureFeature s => $"Structure|{Line(s)}|{bounds}|{s.Apron}",
            VillageRoadFeature v => $"VillageRoad|{bounds}|{v.Cells.Count}|{CellHash(v.Cells)}",
            _ => f.GetType().Name + "|" + bounds,
        };
    }

    /// <summary>
    /// Cells are sorted by Z then X before hashing, so the same set gives the same hash in any
    /// order.
    /// </summary>
    private static string CellHash(IEnumerable<(int X, int Z)> cells)
    {
        ulong h = 14695981039346656037UL;
        foreach (var (x, z) in cells.OrderBy(c => c.Z).ThenBy(c => c.X))
            h = ((h ^ (uint)x) * 1099511628211UL ^ (uint)z) * 1099511628211UL;
        return h.ToString("x16");
    }

    /// <summary>
    /// Hashes in the given order, so a reversed centreline gives a different value.
    /// </summary>
    private static string Hash(IEnumerable<float> numbers)
    {
        ulong h = 14695981039346656037UL;
        // Hashing the raw float bits means 0 and -0 differ and no tolerance is applied.
        foreach (float v in numbers) h = (h ^ (uint)BitConverter.SingleToInt32Bits(v)) * 1099511628211UL;
        return h.ToString("x16");
    }

    /// <summary>
    /// Sums the two window checks' results, each driven by Window with a seed, a layout and a flag.
    /// </summary>
    private static int RunWindowChecks()
    {
        int passed = 0;

        passed += Check("THE FIRST GATE - a 7 x 7 planning-cell window round a village where the building at the EDGE is taken down and the streets inside are redrawn: every neighbour road (its whole centreline and heights) and every feature that is not the village is the same, every voxel beyond the village's cliff is the same, every voxel that differs lies in the ground the swap said it changes and inside the village's own envelope, and the village planned with the edit from the start is the village swapped in later, voxel for voxel", () =>
            Window(4242, Pinned, false));

        // A different seed and a named layout with the flag set cover added buildings and a moved
        // balloon.
        passed += Check("THE FIRST GATE, EVERY KIND OF CHANGE - the same window round another village (the big layout) with a building ADDED and the BALLOON moved as well: nothing outside the village's envelope differs, a neighbour's road is the same line for line, and swapping in place is planning from the start", () =>
            Window(20260821, "large--all-buildings", true));

        // The count covers only these two window checks.
        return passed;
    }
}
