namespace Belnozo.Core;

using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

public static partial class VillageEditSelfTest
{
    /// <summary>
    /// A hostile edit builds nothing past the rim. Its parts are a street running out along the shortest rim, a
    /// cottage past that rim and a balloon past it. The cottage is not put up and the balloon is not moved. Of the
    /// new street, only the cells inside the rim are kept. The base's own streets at the rim stay, and no column
    /// past the rim line differs from the same village without the edit.
    /// </summary>
    private static bool Take_a_building_away_and_only_that()
    {
        int seeds = 0;

        foreach (var (seed, pinned) in new[] { (4242, Pinned), (20260821, "village-layout-1-3"), (4242, "village-layout-1") })
        {
            VillageEditHarness.Standing? stand = VillageEditHarness.Stand(seed, pinned);
            // Two standings are raised from the same seed and key. Only spare gets the edit, and
            // stand stays as the unedited village it is diffed against column by column.
            VillageEditHarness.Standing? spare = VillageEditHarness.Stand(seed, pinned);
            if (stand == null || spare == null) return Say($"    seed {seed} {pinned}: no village");

            SettlementSite site = SiteOf(spare);
            SettlementLayout job = SettlementLayouts.BaseLayoutOf(site);

            // The EDGE is read off the same two noise samples an edit is judged against, so the end of the
            // crossing line is decided before the check runs rather than by anything the check throws.
            (float dx, float dz, float reach) = ShortestRim(site);
            int extent = VillageEnvelope.Of(site).MaxX - site.X;

            var line = job.Roads.Select(c => Cell(c.X, c.Z)).ToList();

            var crossing = new HashSet<(int X, int Z)>();
            // The crossing starts ten steps out from the centre and stops three short of the
            // square's extent. Each step adds the cell and its +x neighbour, so the street is two
            // cells wide. With dx 0.6, dz 0.8 and step 10, the cells are (6,8) and (7,8).
            for (int step = 10; step <= extent - 3; step++)
            {
                int x = (int)MathF.Round(dx * step);
                int z = (int)MathF.Round(dz * step);
                crossing.Add((x, z));
                crossing.Add((x + 1, z));
            }

            line.AddRange(crossing.Select(c => Cell(c.X, c.Z)));

            // span puts the cottage ten units past the shortest rim. With reach 60 and dx 0.6, the
            // cottage's X is round(0.6 * 70) = 42.
            int span = (int)reach + 10;
            VillageEdit edit = VillageEdit.Against(job, site.X, site.Z)!;
            edit.Roads = VillageEdit.RunsOf(line);
            edit.Added = [Building("cottage_small", (int)MathF.Round(dx * span), (int)MathF.Round(dz * span), 1)];
            // The balloon sits four units past the rim along the same direction, so only the rim
            // refuses it.
            edit.Balloon = Cell((int)MathF.Round(dx * (reach + 4)), (int)MathF.Round(dz * (reach + 4)));

            // The edit must pass its own bounds check first. Otherwise a refused edit would prove
            // nothing about what the layout keeps.
            string? problem = edit.Problem();
            if (problem != null) return Say($"    the hostile edit is out of bounds ({problem})");

            VillageEditSelfTest.SetEdit(spare, edit);
            SettlementLayout made = SettlementLayouts.LayoutOf(SiteOf(spare));

            // ... makes no building past the rim and moves no machine aloft ...
            if (made.Buildings.Count != job.Buildings.Count)
                return Say($"    seed {seed} {pinned}: the cottage past the rim (inside the square) was built");

            SettlementLayoutCell? station = made.BalloonStation;
            if (station != null && edit.Balloon != null && station.X == edit.Balloon.X && station.Z == edit.Balloon.Z)
                return Say($"    seed {seed} {pinned}: the balloon was moved past the rim");

            // ... keeps the street inside the rim, takes none of the base's own away, and that street DOES something ...
            var kept = new HashSet<(int X, int Z)>(job.Roads.Select(c => (c.X, c.Z)));
            int inside = 0;
            foreach (SettlementLayoutCell cell in made.Roads)
            {
                bool admitted = VillageEnvelope.AdmitsStreet(site, site.X + cell.X, site.Z + cell.Z);

                if (!admitted && !kept.Contains((cell.X, cell.Z)))
                    return Say($"    seed {seed} {pinned}: the edit's street cell {cell.X},{cell.Z} is kept though it writes at or past the rim");

                // Only crossing cells that are new and admitted are counted. Cells already in the
                // base and cells past the rim add nothing to the floor.
                if (admitted && crossing.Contains((cell.X, cell.Z)) && !kept.Contains((cell.X, cell.Z))) inside++;
            }

            // The floor of 20 makes sure the street really reached inside the rim. Without it, an
            // edit that kept nothing would pass the rim checks trivially.
            if (inside < 20)
                return Say($"    FLOOR: seed {seed} {pinned}: only {inside} cells of the street inside the rim were kept - the edit did nothing the check can see");

            // Every base street cell the rim would refuse must still be in the result. The edit
            // may not drop the base's own streets at the rim.
            if (kept.Any(c => !VillageEnvelope.AdmitsStreet(site, site.X + c.X, site.Z + c.Z) &&
                              !made.Roads.Any(r => r.X == c.X && r.Z == c.Z)))
                return Say($"    seed {seed} {pinned}: a street of the base at the rim was taken away");

            // ... writes nothing past the rim line ...
            //
            // Sweep 4 voxels past the square's edge along the crossing, with a margin on every side, and compare
            // the village with the edit against the same village without it, column by column.
            int ringAt = extent + 4;
            // Min and max against 0 keep the centre inside the rectangle whichever way the
            // direction points, and 40 is added on every side. With extent 80, ringAt is 84, so dx
            // -0.5 gives a low X of site.X - 42 - 40.
            var swept = new RectI(
                site.X + (int)MathF.Floor(MathF.Min(0f, dx * ringAt)) - 40,
                site.Z + (int)MathF.Floor(MathF.Min(0f, dz * ringAt)) - 40,
                site.X + (int)MathF.Ceiling(MathF.Max(0f, dx * ringAt)) + 40,
                site.Z + (int)MathF.Ceiling(MathF.Max(0f, dz * ringAt)) + 40);

            Dictionary<ChunkPos, BlockType[]> main =
                VillageEditHarness.Read(stand.Generator, swept, site.GroundY - 48, site.GroundY + 96);
            Dictionary<ChunkPos, BlockType[]> side =
                VillageEditHarness.Read(spare.Generator, swept, site.GroundY - 48, site.GroundY + 96);

            (int differing, HashSet<(int X, int Z)> columns) = VillageEditHarness.Diff(main, side);

            int pastTheRim = columns.Count(col =>
            {
                int px = col.X - site.X, pz = col.Z - site.Z;
                // A column counts as past the rim when its distance from the centre exceeds the
                // rim radius in that column's own direction.
                return MathF.Sqrt(px * px + pz * pz) > VillageGroundFeature.RimToward(in site, px, pz);
            });

            // Columns past the cliff's foot are only reported, and they never fail the check.
            int pastTheCliff = columns.Count(col =>
            {
                int px = col.X - site.X, pz = col.Z - site.Z;
                return MathF.Sqrt(px * px + pz * pz) > VillageGroundFeature.CliffFootToward(in site, px, pz);
            });

            Console.WriteLine($"    (seed {seed} {pinned}: shortest rim {reach:F0} on ({dx:F2},{dz:F2}), the square reaches {extent}; " +
                              $"{inside} cells of the line kept; {differing:N0} voxels in {columns.Count} columns differ, " +
                              $"{pastTheRim} past the rim line, {pastTheCliff} beyond the cliff's foot)");

            // If no voxel differs, the street inside the rim had no visible effect, so the check
            // could not tell anything.
            if (differing == 0) return Say("    FLOOR: the street inside the rim changed no voxel");
            if (pastTheRim > 0)
                return Say($"    seed {seed} {pinned}: {pastTheRim} columns past the rim line differ, e.g. " +
                           string.Join(" ", columns.Where(col => { int px = col.X - site.X, pz = col.Z - site.Z; return MathF.Sqrt(px * px + pz * pz) > VillageGroundFeature.RimToward(in site, px, pz); }).Take(4)));

            seeds++;
        }

        // All three seed/key pairs must pass. An early return on any of them fails the whole
        // check.
        return seeds == 3;
    }

    /// <summary>
    /// This applies the rim's own judgement along the shortest rim. A cottage is admitted exactly when every column
    /// it writes lies inside, a street cell exactly when the columns it writes do, and a balloon by its own cell.
    /// The sweep must cross the rim, with more than ten steps on each side of it.
    /// </summary>
    private static bool Bounded_to_the_village()
    {
        VillageEditHarness.Standing? stand = VillageEditHarness.Stand(4242, Pinned);
        if (stand == null) return Say("    no village");

        SettlementSite site = SiteOf(stand);
        (float dx, float dz, float reach) = ShortestRim(site);

        int farthest = 0;
        int beyond = 0;
        StructureDefinition definition = StructureLibrary.Find("cottage_small")!;

        // The sweep runs 20 steps past the rim, so both admitted and refused positions occur.
        for (int step = 0; step <= (int)reach + 20; step++)
        {
            SettlementLayoutBuilding building = Building("cottage_small", (int)MathF.Round(dx * step), (int)MathF.Round(dz * step), 1);

            RectI footprint = VillageEnvelope.FootprintOf(site, building, definition);

            // ... a building is admitted by every column it writes, not by its centre ...
            bool withinACell = VillageEnvelope.AdmitsBuilding(site, footprint);
            // Each kind is judged over its own reach: 12 columns around a cottage's footprint, 4
            // around a street cell, and the bare cell for a balloon.
            bool withinEveryColumn = Swept(footprint.Expanded(12), ref site);

            if (withinACell != withinEveryColumn)
                return Say($"    a cottage {step} out: admitted {withinACell}, every column inside {withinEveryColumn}");

            if (withinACell) farthest++; else beyond++;

            // ... a street cell by the columns it writes, and a balloon by its cell ...
            int x = site.X + building.X, z = site.Z + building.Z;

            if (VillageEnvelope.AdmitsStreet(site, x, z) !=
                Swept(new RectI(x, z, x, z).Expanded(4), ref site))
                return Say($"    a street cell {step} out is not judged by the columns it writes");

            if (VillageEnvelope.AdmitsBalloon(site, x, z) != Swept(new RectI(x, z, x, z), ref site))
                return Say($"    a balloon {step} out is not judged by its cell");
        }

        // && binds tighter than ||, so Say is reached only when either side of the rim saw ten or
        // fewer steps.
        return farthest > 10 && beyond > 10 || Say($"    FLOOR: {farthest} admitted, {beyond} refused - the sweep did not cross the rim");
    }

    /// <summary>
    /// Taking any one building of the base down removes exactly that building's lines from the plan and moves
    /// nothing else. A cottage put up anywhere on a grid over the village only adds to the plan. This is checked
    /// over three villages, with a floor on how many removals and built additions were seen.
    /// </summary>
    private static bool Edits_are_applied_to_every_base_of_the_village()
    {
        int swaps = 0;
        int additions = 0;
        int builds = 0;

        // The third value picks which village of the seed and key is stood up.
        foreach (var (seed, pinned, branch) in new[] { (20260821, Pinned, 0), (1, Pinned, 1), (777, "village-layout-1-2", 0) })
        {
            VillageEditHarness.Standing? stand = VillageEditHarness.Stand(seed, pinned, branch);
            if (stand == null) return Say($"    seed {seed} {pinned} #{branch}: no village");

            SettlementSite site = SiteOf(stand);
            SettlementLayout job = SettlementLayouts.BaseLayoutOf(site);

            var before = PlanOf(stand);
            var base0 = Lines(before);

            foreach (SettlementLayoutBuilding cottage in job.Buildings)
            {
                // Every removal starts from a fresh edit against the base. Edits never pile up
                // across iterations.
                VillageEdit take = VillageEdit.Against(job, site.X, site.Z)!;
                take.Removed = [Building(cottage.Structure, cottage.X, cottage.Z, cottage.Rotation)];
                SetEdit(stand, take);

                // List.Remove drops one occurrence per line, so a line the base holds twice loses
                // only the copy this building owns.
                var minus = new List<string>(base0);
                foreach (string line in LinesOf(before, site, cottage)) minus.Remove(line);

                var afterTake = Lines(PlanOf(stand));
                swaps++;

                // SequenceEqual depends on order. A removal must also leave the remaining lines in
                // their original order.
                if (!afterTake.SequenceEqual(minus))
                    return Say($"    seed {seed} {pinned} at {site.X},{site.Z}: taking down " +
                               $"{cottage.Structure}@{cottage.X},{cottage.Z} r{cottage.Rotation} moved: " +
                               $"{string.Join(" ; ", minus.Except(afterTake))} -> {string.Join(" ; ", afterTake.Except(minus))}");
            }

            // ... and a cottage put up at every point of a grid over the village; a position the village cannot
            // take builds nothing, so the additions that were built are counted for the floor ...
            for (int z = -120; z <= 120; z += 30)
            for (int x = -120; x <= 120; x += 30)
            {
                VillageEdit add = VillageEdit.Against(job, site.X, site.Z)!;
                // Integer division truncates toward zero, and &3 keeps the rotation in 0..3. For x
                // = -120 and z = 30, -4 + 1 = -3, and -3 & 3 is 1.
                add.Added = [Building("cottage_small", x, z, (x / 30 + z / 30) & 3)];
                SetEdit(stand, add);

                var after = Lines(PlanOf(stand));
                builds++;

                // A cottage is counted as built only when the plan grew. A refused position leaves
                // the line count unchanged.
                if (after.Count > base0.Count) additions++;

                // Putting a cottage up may only add lines: every line of the base must still be there.
                var moved = base0.Where(line => !after.Contains(line)).ToList();
                if (moved.Count > 0)
                    return Say($"    seed {seed} {pinned}: a cottage put up at {x},{z} moved: " +
                               $"{string.Join(" ; ", moved)} -> {string.Join(" ; ", after.Except(base0))}");
            }

            // The edit is cleared so the next village starts from its plain base.
            SetEdit(stand, null);
        }

        Console.WriteLine($"    ({swaps} removals and {builds} additions over the 3 villages, {additions} of the additions built)");
        // The floors guard against villages too small or too crowded for the checks to mean
        // anything.
        if (swaps < 60 || additions < 20) return Say("    FLOOR: too few changes were made for the check to tell");
        return true;
    }

    /// <summary>
    /// One cottage is lifted a voxel and a wide cottage is taken away. The swap names the first as the only
    /// building MOVED and the second as the only one gone, with nothing come. It remakes the ground under the
    /// moved building and changes the surroundings of both. On commit it forgets the block edits only where the
    /// building went.
    /// </summary>
    private static bool Footprint_is_the_village_as_it_stands()
    {
        VillageEditHarness.Standing? stand = VillageEditHarness.Stand(4242, Pinned);
        if (stand == null) return Say("    no village");

        SettlementSite site = SiteOf(stand);
        SettlementLayout job = SettlementLayouts.BaseLayoutOf(site);

        List<WorldFeature> plain = PlanOf(stand);
        SettlementLayoutBuilding lifts = job.Buildings.First(b => b.Structure == "cottage_small");
        SettlementLayoutBuilding goes = job.Buildings.First(b => b.Structure == "cottage_wide");

        StructureFeature was = plain.OfType<StructureFeature>().First(s => LinesOf(plain, site, lifts).Contains(Line(s)));
        StructureFeature gone = plain.OfType<StructureFeature>().First(s => LinesOf(plain, site, goes).Contains(Line(s)));
        StructureFeature lifted = new(was.Prefab, stand.Generator, site.X + lifts.X, site.Z + lifts.Z,
                                   was.GroundY + 1, was.Rotation, was.Seed)
                                  { Apron = was.Apron, Village = was.Village };

        // The cottage is remade a voxel higher but at the same X and Z. Its footprint must be
        // unchanged, or the swap would see it as gone and come, not moved.
        if (lifted.Footprint != was.Footprint)
            return Say("    FLOOR: the cottage made again does not stand where it stood");

        // Features are matched by reference. Every other feature object passes through unchanged,
        // so only these two differ.
        var after = plain.Where(f => !ReferenceEquals(f, gone)).Select(f => ReferenceEquals(f, was) ? lifted : f).ToList();

        VillageSwap swap = new(site.X, site.Z,
                               FeaturePlanner.CellOf(site.X), FeaturePlanner.CellOf(site.Z), plain, after);

        // The cottage a voxel higher is the one building moved, the wide cottage the only one gone, and none came.
        if (swap.Moved.Count != 1 || swap.Moved[0].Item1 != was.Name || swap.Moved[0].Item5 != was.GroundY + 1)
            return Say($"    the cottage a voxel higher is not the one building MOVED ({swap.Moved.Count})");

        if (swap.Gone.Count != 1 || swap.Gone[0] != gone.Footprint || swap.Came.Count != 0)
            return Say($"    gone {swap.Gone.Count}, came {swap.Came.Count}: a building that moved is counted gone or come");

        if (!swap.MovedFootprints.Contains(was.Footprint))
            return Say("    the moved building's footprint is not named");

        // The ground under the moved building is made again, and the surroundings of both buildings change.
        if (!swap.Areas.Contains(was.Footprint.Expanded(16)))
            return Say("    the ground under the moved building is not made again");

        IReadOnlyList<RectI> ground = VillageWorks.Changing(swap);

        if (!ground.Contains(was.Footprint.Expanded(10)) || !ground.Contains(gone.Footprint.Expanded(10)))
            return Say("    a body is not set down from the moved building, or from the one taken away");

        using VoxelWorld world = new(null!, stand.Generator, 3);

        var forgotten = new List<RectI>();

        NpcDoorLedger ledger = new(world, _ => { }, System.Array.Empty<DoorBody>);
        // The forget callback only records each rectangle and reports zero, so the commit's calls
        // can be counted.
        VillageWorks.Commit(world, swap, rect => { forgotten.Add(rect); return 0; }, ledger);

        // The edit changed exactly where the building went, so forgetting re-runs exactly there.
        return forgotten.Count == 1 && forgotten[0] == gone.Footprint ||
               Say($"    the commit forgot the block edits in [{string.Join(", ", forgotten)}], not only where the building went ({gone.Footprint})");
    }

    /// <summary>
    /// A village's edit follows the base registered for its pinned key. The edit is applied over its own base.
    /// Over a redrawn base the same edit object is suspended and the village stands as that base. When a matching
    /// base comes back, the edit is worked out afresh and applied again. A site of another radius is not handed
    /// this site's village. The original base is registered again at the end.
    /// </summary>
    private static bool The_edit_and_the_base_both_follow_a_registered_base()
    {
        VillageEditHarness.Standing? stand = VillageEditHarness.Stand(4242, Pinned);
        string? key = stand?.PinnedKey;
        if (key == null) return Say("    no village");

        SettlementSite site = SiteOf(stand!);
        SettlementLayout layout = SettlementLayouts.BaseLayoutOf(site);

        SettlementLayoutBuilding cottage = layout.Buildings.First(b => b.Structure == "cottage_small");
        VillageEdit edit = VillageEdit.Against(layout, site.X, site.Z)!;
        edit.Removed = [Building(cottage.Structure, cottage.X, cottage.Z, cottage.Rotation)];
        SetEdit(stand!, edit);

        SettlementSite applied = SiteOf(stand!);
        if (SettlementLayouts.EditStateOf(applied) != VillageEditState.Applied)
            return Say("    FLOOR: the edit is not applied over its own base");

        SettlementLayout current = SettlementLayouts.LayoutOf(applied);

        // Written through a copy and then wound back, so the base that gave the key is left as it was drawn.
        SettlementLayout rebound;
        try
        {
            // The redrawn base is a copy. Buildings[2] needs at least three buildings in the base.
            rebound = layout.Copy();
            rebound.Buildings[2].X += 1;
            SettlementLayouts.RegisterPinned(key!, rebound);

            // ... a site handed the redrawn base keeps the very same edit, suspended, and stands as that base ...
            SettlementSite after = SiteOf(stand!);
            if (!ReferenceEquals(after.Edit, applied.Edit))
                return Say("    FLOOR: the world's edit is not the very same object");
            if (SettlementLayouts.EditStateOf(after) != VillageEditState.Suspended)
                return Say("    the same edit is still APPLIED over a base the Gamemaker redrew");
            if (!ReferenceEquals(SettlementLayouts.LayoutOf(after), rebound))
                return Say("    the village does not stand as the redrawn base while the edit is suspended");

            // ... and a base that can carry it is worked out afresh and kept applied ...
            SettlementLayouts.RegisterPinned(key!, layout.Copy());
            SettlementSite restored = SiteOf(stand!);
            SettlementLayout back = SettlementLayouts.LayoutOf(restored);
            if (SettlementLayouts.EditStateOf(restored) != VillageEditState.Applied ||
                back.Buildings.Count != layout.Buildings.Count - 1 || ReferenceEquals(back, current))
                return Say("    the edit does not come back, worked out afresh, when a base that matches comes back");

            // ... and a site of another RADIUS is not handed the village worked out for this one.
            SettlementSite scaled = restored;
            scaled.Radius++;
            return !ReferenceEquals(SettlementLayouts.LayoutOf(scaled), SettlementLayouts.LayoutOf(restored)) ||
                   Say("    a site of another radius is handed the village worked out for this one");
        }
        finally
        {
            // The original base is registered again even on an early return, so later checks see
            // the key as it was drawn.
            SettlementLayouts.RegisterPinned(key!, layout);
        }
    }
}
