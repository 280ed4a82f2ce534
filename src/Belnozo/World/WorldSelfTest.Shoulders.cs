/*
 * Runs road and water self-tests on the generated world, each as a method that prints a summary
 * and returns true only on a pass. Most checks build a TerrainGenerator for one or more fixed
 * seeds, then walk a square of 1024-wide cells. For each cell they collect features into one
 * reused list and pick out the roads or points of interest. Where a road can come back for several
 * cells, CentrelineKey dedupes it within one seed. Each check fails on its first offender, and
 * also fails when too little was sampled to prove anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    /// <summary>
    /// Slices across every road's shoulder and fails on a face over 4 voxels that is taller than the
    /// land's own face at the same spot.
    /// </summary>
    private static bool CheckShoulderFaces()
    {
        // Cells run from -6 to 6 on both axes, 13 by 13, so the sweep covers world coordinates
        // -6144 to 7167. Roads are not deduped here, so a road returned for several cells is
        // sliced again each time.
        TerrainGenerator gen = new TerrainGenerator(Seed);
        List<WorldFeature> found = new List<WorldFeature>();
        int slices = 0, landFaces = 0;
        // Keeps only the first face that the land itself explains, for the closing summary.
        string firstLandFace = "";
        for (int cz = -6; cz <= 6; cz++)
            for (int cx = -6; cx <= 6; cx++)
            {
                gen.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), found);
                foreach (RoadFeature road in found.OfType<RoadFeature>())
                {
                    IReadOnlyList<Vector2> pts = road.Centreline;
                    // Stepping by 2 from index 2 up to Count-3 keeps k-1 and k+1 in range. It also
                    // skips the two points at each end and samples every other point.
                    for (int k = 2; k < pts.Count - 2; k += 2)
                    {
                        // The direction comes from a central difference of the two neighbours. It
                        // is skipped when they are under one voxel apart, so Normalize never gets
                        // a near-zero vector.
                        Vector2 along = pts[k + 1] - pts[k - 1];
                        if (along.LengthSquared() < 1f) continue;
                        along = Vector2.Normalize(along);
                        // Rotating the unit direction by 90 degrees, (x, y) to (-y, x), gives a
                        // unit sideways vector.
                        Vector2 side = new Vector2(-along.Y, along.X);
                        Vector2 p = pts[k];
                        // Samples only points that fall inside this road's own bounds, with their
                        // coordinates truncated to integers.
                        if (!road.Bounds.Contains((int)p.X, (int)p.Y)) continue;
                        foreach (float sign in new[] { 1f, -1f })
                        {
                            // Each side is probed at 6.2 and 8.5 voxels out, and the shoulder face
                            // is the height step between those two columns.
                            Vector2 near = p + side * (6.2f * sign);
                            Vector2 far = p + side * (8.5f * sign);
                            // A river column on either probe skips that side, since water breaks
                            // the height comparison.
                            if (gen.IsRiver((int)near.X, (int)near.Y) || gen.IsRiver((int)far.X, (int)far.Y)) continue;
                            int nearHeight = gen.GetHeight((int)near.X, (int)near.Y);
                            int farHeight = gen.GetHeight((int)far.X, (int)far.Y);
                            slices++;
                            int face = Math.Abs(nearHeight - farHeight);
                            // Example: near 100 and far 94 give a face of 6, which goes on to the
                            // land test. A face of 4 or less passes outright.
                            if (face <= 4) continue;
                            // If the natural heights at the same two columns differ by at least as
                            // much, grading made the step no taller. For example, natural 101 and
                            // 94 give 7, which covers a face of 6.
                            int landFace = Math.Abs(gen.NaturalHeight((int)near.X, (int)near.Y) - gen.NaturalHeight((int)far.X, (int)far.Y));
                            if (face <= landFace)
                            {
                                // The post-increment is 0 only on the first land-owned face, so
                                // only that one is recorded.
                                if (landFaces++ == 0)
                                    firstLandFace = $"a {face}-voxel face at ({(int)near.X},{(int)near.Y}) where the land's own is {landFace}";
                                continue;
                            }
                            // The first face that grading made taller than the land's fails at
                            // once. The report lists the heights, the natural heights, the feature
                            // kinds at both probes and whether the road is a ramp.
                            Console.WriteLine($"    a {face}-voxel shoulder face at ({(int)near.X},{(int)near.Y})");
                            IEnumerable<string> nearKinds = gen.Features.At((int)near.X, (int)near.Y).Select(f => f.GetType().Name).Distinct();
                            IEnumerable<string> farKinds = gen.Features.At((int)far.X, (int)far.Y).Select(f => f.GetType().Name).Distinct();
                            Console.WriteLine($"      near {nearHeight} (natural {gen.NaturalHeight((int)near.X, (int)near.Y)}; {string.Join(", ", nearKinds)}) "
                                + $"far {farHeight} (natural {gen.NaturalHeight((int)far.X, (int)far.Y)}; {string.Join(", ", farKinds)}) at ({(int)far.X},{(int)far.Y}), ramp {road.IsRamp}");
                            return false;
                        }
                    }
                }
            }
        // The summary goes out before the sample floor is tested, so even an under-sampled run
        // reports its counts.
        Console.WriteLine($"    {slices} shoulder slices; faces over 4 that are the land's own, no taller for the grading: {landFaces}"
            + (landFaces > 0 ? " - first " + firstLandFace : ""));
        // Fewer than 50 slices is a failure, even with no offending face.
        if (slices < 50)
        {
            Console.WriteLine($"    only {slices} shoulder slices sampled");
            return false;
        }
        return true;
    }

    /// <summary>A channel below the sea plane reads as standing water; an ordinary river reads as a river.</summary>
    private static bool CheckChannelLattice()
    {
        // The two lattices differ only in ChannelTerrain's first argument, 88 against 94. By the
        // messages below, 88 stands 4 below the sea plane.
        WaterLattice channel = new WaterLattice(new ChannelTerrain(88, 96));
        WaterLattice river = new WaterLattice(new ChannelTerrain(94, 96));
        // The checks run in order and return on the first miss, each with its own message. The
        // channel's centre must read wet.
        if (!channel.IsWet(0, 0))
        {
            Console.WriteLine("    a channel 4 below the sea plane reads as dry - the corridor is open again");
            return false;
        }
        // Column 4 is dry land beside the channel, and must read as neither wet nor river.
        if (channel.IsWet(4, 0) || channel.IsRiver(4, 0))
        {
            Console.WriteLine("    dry land beside the channel misreads");
            return false;
        }
        // The ordinary river must not read as standing water but must still read as a river.
        if (river.IsWet(0, 0))
        {
            Console.WriteLine("    an ordinary river reads as standing water - every crossing would wrap upstream");
            return false;
        }
        if (!river.IsRiver(0, 0))
        {
            Console.WriteLine("    an ordinary river carries no toll - the search may ride it for free");
            return false;
        }
        return true;
    }

    /// <summary>No point of interest has a road on its ground, nor in its yard where it bridges.</summary>
    private static bool CheckPoiGroundClear()
    {
        // POIs are counted per cell hit and not deduped, so one found in several cells counts more
        // than once toward the floor of 50.
        int count = 0;
        foreach (int seed in new[] { Seed, 1, 29694 })
        {
            TerrainGenerator gen = new TerrainGenerator(seed);
            List<WorldFeature> found = new List<WorldFeature>();
            for (int cz = -6; cz <= 6; cz++)
                for (int cx = -6; cx <= 6; cx++)
                {
                    gen.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), found);
                    foreach (PoiFeature poi in found.OfType<PoiFeature>())
                    {
                        count++;
                        // A bridging POI is tested only for roads in its yard, and then always
                        // leaves this iteration. It never reaches the ground test below.
                        if (poi.Blueprint.Bridges)
                        {
                            (int, int)? yard = RoadInYard(gen, poi);
                            // A null result from RoadInYard means no road was found in the yard.
                            if (yard is null) continue;
                            Console.WriteLine($"    seed {seed}: {poi.Name} at ({poi.SiteX},{poi.SiteZ}) has a road in its yard at ({yard.Value.Item1},{yard.Value.Item2})");
                            return false;
                        }
                        // Ground is a radius around the site: the POI's content reach plus the
                        // widest road cross-section, so a road's edge counts and not only its
                        // centreline.
                        if (gen.Roads.RoadWithin(poi.SiteX, poi.SiteZ, poi.ContentReach + RoadSource.MaxCrossSection))
                        {
                            Console.WriteLine($"    seed {seed}: {poi.Name} at ({poi.SiteX},{poi.SiteZ}) has a road on its ground");
                            return false;
                        }
                    }
                }
        }
        Console.WriteLine($"    {count} points of interest, none with a road on its ground");
        // A pass needs at least 50 points of interest seen and none with a road on its ground.
        return count >= 50;
    }

    /// <summary>
    /// Walks every road and counts the columns that lie low or on a lake, the longest such runs,
    /// the river runs, and the low columns that are neither carried on a bridge nor above the water.
    /// </summary>
    private static bool CheckRoadsKeepOutOfWater()
    {
        // The totals span all four seeds, and each seed sweeps 11 by 11 cells.
        long wetColumns = 0L, columns = 0L;
        int longestRun = 0, longWaders = 0, roads = 0, longestRiverRun = 0, drowned = 0, bridged = 0;
        foreach (int seed in new[] { Seed, 1, 29694, 1721463370 })
        {
            TerrainGenerator gen = new TerrainGenerator(seed);
            List<WorldFeature> found = new List<WorldFeature>();
            List<WorldFeature> nearby = new List<WorldFeature>();
            // The dedupe set is per seed, since keys from different seeds describe different
            // worlds.
            HashSet<string> seen = new HashSet<string>();
            for (int cz = -5; cz <= 5; cz++)
                for (int cx = -5; cx <= 5; cx++)
                {
                    gen.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), found);
                    foreach (RoadFeature road in found.OfType<RoadFeature>())
                    {
                        if (!seen.Add(CentrelineKey(road))) continue;
                        roads++;
                        // run counts the current stretch of wet columns and riverRun the current
                        // stretch of river. roadLongest keeps this road's longest wet stretch.
                        int run = 0, roadLongest = 0, riverRun = 0;
                        foreach (Vector2 point in WalkCentreline(road))
                        {
                            int x = (int)point.X, z = (int)point.Y;
                            columns++;
                            bool lake = gen.IsLake(x, z);
                            // A river column that is not lake ends any wet run and extends the
                            // river run. A column that is both goes on to the lake path.
                            if (gen.IsRiver(x, z) && !lake)
                            {
                                run = 0;
                                longestRiverRun = Math.Max(longestRiverRun, ++riverRun);
                                continue;
                            }
                            riverRun = 0;
                            // Off a lake, natural ground at 92 or above is dry and resets the run.
                            // Lower ground counts as wet even with no water on it.
                            if (!lake && gen.NaturalHeight(x, z) >= 92)
                            {
                                run = 0;
                                continue;
                            }
                            wetColumns++;
                            roadLongest = Math.Max(roadLongest, ++run);
                            // On a lake the waterline is the lake's own surface, and elsewhere it
                            // is 92. Graded ground 3 or more above it is fine.
                            int waterLevel = lake ? gen.WaterSurface(x, z) : 92;
                            if (gen.GetHeight(x, z) >= waterLevel + 3) continue;
                            // Looks for bridges within 24 voxels. A column counts as bridged only
                            // if some bridge passes UnderBridge with these widths and its deck is
                            // not below the waterline plus 3.
                            gen.Features.Collect(new RectI(x - 24, z - 24, x + 24, z + 24), nearby);
                            if (nearby.OfType<BridgeFeature>().Any(b => UnderBridge(b, point, 2f, 33f) && !(b.DeckY < waterLevel + 3)))
                                bridged++;
                            else
                                drowned++;
                        }
                        // Any road with a wet run of 256 or more is counted as a long wader.
                        longestRun = Math.Max(longestRun, roadLongest);
                        if (roadLongest >= 256) longWaders++;
                    }
                }
        }
        // Math.Max keeps the divisor at least 1 when nothing was walked. For example, 600 wet
        // columns out of 30000 gives 2.00%.
        double wetPercent = 100d * wetColumns / Math.Max(1L, columns);
        Console.WriteLine($"    {roads} roads, {columns} columns, {wetPercent:F2}% wet, "
            + $"longest run {longestRun}, {longWaders} road(s) wading past 256, "
            + $"longest river run {longestRiverRun}, {bridged} carried on a bridge, {drowned} drowned causeway column(s)");
        // At least 20 roads and 20000 columns must be walked before the limits below mean
        // anything.
        if (roads < 20 || columns < 20000L)
        {
            Console.WriteLine("    too little sampled - this check proved nothing");
            return false;
        }
        // The limits: at most 3% wet, no wet run of 256, no river run over 320 and no drowned
        // column.
        if (wetPercent > 3d) return false;
        if (longestRun >= 256)
        {
            Console.WriteLine($"    a road wades {longestRun} columns, past the 256 the router builds");
            return false;
        }
        if (longestRiverRun > 320) return false;
        if (drowned > 0) return false;
        return longWaders == 0;
    }

    /// <summary>
    /// Roads must go round lakes rather than across them: sweeps several seeds, then the roads
    /// through the boxes of lowered lakes near the origin, and fails on any lake column off a deck.
    /// </summary>
    private static bool CheckRoadsGoRoundLakes()
    {
        // The tally is a struct passed by ref, so its list and string fields are set here before
        // any helper uses them.
        LakeRoadTally tally = default;
        int loweredLakes = 0, loweredRoads = 0;
        tally.first = "";
        tally.nearby = new List<WorldFeature>();
        tally.sweptSeeds = new List<int>();
        // The first sweep covers four seeds. The message below reports each swept seed as 11 by 11
        // cells.
        foreach (int seed in new[] { Seed, 1, 29694, 1721463370 })
            SweepLakeRoads(seed, ref tally);
        List<int> loweredSeeds = new List<int>();
        // Seeds are tried in turn until at least two have been used, one lowered lake was found
        // and 150 shore columns gathered. A seed joins loweredSeeds before it is processed.
        foreach (int seed in new[] { 20260904, 20260821, Seed, 7, 314159, 12345, 557494309, 42 })
        {
            if (loweredSeeds.Count >= 2 && loweredLakes >= 1 && tally.loweredShoreColumns >= 150L) break;
            loweredSeeds.Add(seed);
            TerrainGenerator gen = new TerrainGenerator(seed);
            RiverNetwork rivers = gen.RiversFor(WorldRings.Snapshot);
            // Lattice cells are 4 voxels wide and offset by HalfExtent. With CellX0 10 and a half
            // extent of 2048, x0 is 40 - 2048 = -2008, and 5 cells wide puts x1 at -1988.
            int half = rivers.Lattice.HalfExtent;
            int cell = 1024;
            int reach = 8 * cell;
            List<WorldFeature> found = new List<WorldFeature>();
            // The set is shared by all lakes of one seed, so a road through two lake boxes is
            // walked once.
            HashSet<string> seen = new HashSet<string>();
            foreach (LakeWater lake in rivers.Lakes)
            {
                // Only lakes with wet cells whose level sits below their depression's level count
                // as lowered. The negated comparison also skips a NaN level.
                if (lake.WetCells == 0 || !(lake.Level < rivers.Drainage.Depressions[lake.Depression].Level)) continue;
                int x0 = lake.CellX0 * 4 - half, z0 = lake.CellZ0 * 4 - half;
                int x1 = x0 + lake.CellsX * 4, z1 = z0 + lake.CellsZ * 4;
                // The box centre must lie within 8 cells, 8192 voxels, of the origin on both axes.
                if (Math.Max(Math.Abs(x0 + x1) / 2, Math.Abs(z0 + z1) / 2) > reach) continue;
                loweredLakes++;
                // The box grows by MinTorchlight on every side. The cells then cover it with one
                // more cell of margin, and FloorDiv keeps negative coordinates in the right cell.
                RectI box = new RectI(x0 - MinTorchlight, z0 - MinTorchlight, x1 + MinTorchlight, z1 + MinTorchlight);
                for (int cz = VoxelWorld.FloorDiv(box.MinZ, cell) - 1; cz <= VoxelWorld.FloorDiv(box.MaxZ, cell) + 1; cz++)
                    for (int cx = VoxelWorld.FloorDiv(box.MinX, cell) - 1; cx <= VoxelWorld.FloorDiv(box.MaxX, cell) + 1; cx++)
                    {
                        gen.Features.Collect(new RectI(cx * cell, cz * cell, cx * cell + cell - 1, cz * cell + cell - 1), found);
                        foreach (RoadFeature road in found.OfType<RoadFeature>())
                        {
                            if (!seen.Add(CentrelineKey(road))) continue;
                            tally.roads++;
                            loweredRoads++;
                            // A road whose straight chord crosses a lake counts as exposed, a case
                            // where the route had to go round. Either way its lake columns are
                            // tallied.
                            if (ChordCrossesLake(gen, road, ref tally)) tally.exposedRoads++;
                            WalkLakeColumns(gen, seed, road, box, ref tally);
                        }
                    }
            }
        }
        // More seeds are swept only until three exposed roads are found, up to eight extra seeds.
        foreach (int seed in new[] { 20260904, 20260821, 7, 314159, 12345, 557494309, 42, 20260912 })
        {
            if (tally.exposedRoads >= 3) break;
            SweepLakeRoads(seed, ref tally);
        }
        Console.WriteLine($"    {tally.roads} roads over the seeds {string.Join(", ", tally.sweptSeeds)} (11x11 cells each) and the lowered shores, {tally.total} centreline columns, {tally.lakeColumns} on a lake, {tally.offenders} of them off any deck [gate 0]"
            + (tally.first.Length > 0 ? " - first: " + tally.first : ""));
        Console.WriteLine($"    exposed: {tally.exposedRoads} road(s) whose straight chord crosses a lake ({tally.chordLake} chord points on lake water) "
            + $"[floor 3]; lowered shores: {loweredLakes} lowered lake(s) near the origin of seeds {string.Join(", ", loweredSeeds)}, {loweredRoads} road(s) through their boxes, {tally.loweredShoreColumns} centreline columns within 64 of those boxes "
            + $"[floor {RoundLakesLoweredShoreFloor}]");
        // Both floors must hold: enough roads and columns, and enough lakes actually in the way.
        // Only then does a zero offender count prove that roads go round lakes.
        if (tally.roads < 20 || tally.total < 20000L)
        {
            Console.WriteLine("    too little sampled - this check proved nothing");
            return false;
        }
        if (tally.exposedRoads < 3 || loweredLakes < 1 || tally.loweredShoreColumns < 150L)
        {
            Console.WriteLine("    no lake stood in the way of enough road - this check proved nothing about going round one");
            return false;
        }
        return tally.offenders == 0;
    }

    /// <summary>
    /// A lip upstream of a road's river crossing moves the crossing away from it; with no lip the
    /// same road is left alone, and a road straight through the lip keeps its line and is counted once.
    /// </summary>
    private static bool CheckLipMovesCrossing()
    {
        // The down road runs south-to-north along x = -20 and then turns east along y = 0. The
        // through road is a straight line along y = 20.
        List<Vector2> down = new List<Vector2> { new Vector2(-20f, -160f), new Vector2(-20f, 0f), new Vector2(40f, 0f), new Vector2(160f, 0f) };
        List<Vector2> through = new List<Vector2> { new Vector2(-160f, 20f), new Vector2(160f, 20f) };
        bool ok = true;
        LipLand noLip = new LipLand(false);
        // The control uses land with no lip, so its road must come back unchanged.
        RoadSource plain = new RoadSource(new SettlementSites(1, noLip, null, false, default(SitingContext?), null, null, true, null, null), noLip, 1, null);
        List<Vector2> control = plain.StraightenedOver(down);
        // Points are compared by index within FloatCoordSlack. The count check comes first because
        // Zip stops at the shorter list.
        bool controlKept = control.Count == down.Count
            && control.Zip(down).All(p => Vector2.Distance(p.First, p.Second) < FloatCoordSlack);
        LipLand withLip = new LipLand(true);
        RoadSource lipped = new RoadSource(new SettlementSites(1, withLip, null, false, default(SitingContext?), null, null, true, null, null), withLip, 1, null);
        List<Vector2> moved = lipped.StraightenedOver(down);
        // With the lip present, the moved road's river column nearest the lip must be at least 32
        // voxels from it.
        float clearance = NearestRiverToLip(moved, withLip);
        // The counter is read before and after the through road, so only that road's effect on
        // CrossingsLeftByALip is measured.
        int before = lipped.CrossingsLeftByALip;
        List<Vector2> crossing = lipped.StraightenedOver(through);
        bool crossingKept = crossing.Count == through.Count
            && crossing.Zip(through).All(p => Vector2.Distance(p.First, p.Second) < FloatCoordSlack);
        int counted = lipped.CrossingsLeftByALip - before;
        // The whole report prints before any verdict, and ok gathers every failure instead of
        // returning early.
        Console.WriteLine($"    no lip: the road down the bank {(controlKept ? "is left as it was" : "was MOVED")}; with the lip {Vector2.Distance(Vector2.Zero, LipLand.Lip):0} voxels upstream of its crossing: its crossing's nearest river column now {clearance:0.0} from the lip [gate >= 32], the line {string.Join(" ", moved.Select(p => $"({p.X:0},{p.Y:0})"))}; "
            + $"through the lip: {(crossingKept ? "kept its line" : "MOVED")}, counted {counted} [gate 1]");
        if (!controlKept)
        {
            Console.WriteLine("      the control road moved with no lip anywhere near it - the fixture is not testing the lip");
            ok = false;
        }
        // Passing needs 32 voxels of clearance, an unchanged through road and exactly one counted
        // crossing.
        if (clearance < 32f || !crossingKept || counted != 1)
            ok = false;
        return ok;
    }

    /// <summary>Samples across every road and fails where grading left ground at or under the waterline.</summary>
    private static bool CheckGradingAboveWaterline()
    {
        int submerged = 0, samples = 0;
        foreach (int seed in new[] { Seed, 1, 29694 })
        {
            TerrainGenerator gen = new TerrainGenerator(seed);
            List<WorldFeature> found = new List<WorldFeature>();
            HashSet<string> seen = new HashSet<string>();
            // Each of the three seeds sweeps only the 5 by 5 cells around the origin.
            for (int cz = -2; cz <= 2; cz++)
                for (int cx = -2; cx <= 2; cx++)
                {
                    gen.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), found);
                    foreach (RoadFeature road in found.OfType<RoadFeature>())
                    {
                        if (!seen.Add(CentrelineKey(road))) continue;
                        IReadOnlyList<Vector2> pts = road.Centreline;
                        int n = 0;
                        foreach (Vector2 p in WalkCentreline(road))
                        {
                            // Only even-numbered walked points are sampled, one in every two.
                            if ((n++ & 1) != 0) continue;
                            Vector2 along = Bearing(pts, p);
                            Vector2 side = new Vector2(-along.Y, along.X);
                            // Probes at 6, 8 and 10 voxels on both sides of the centreline, along
                            // the perpendicular to the local bearing.
                            foreach (float offset in new[] { -10f, -8f, -6f, 6f, 8f, 10f })
                            {
                                Vector2 at = p + side * offset;
                                int x = (int)at.X, z = (int)at.Y;
                                if (gen.IsRiver(x, z)) continue;
                                int graded = gen.GetHeight(x, z);
                                int natural = gen.NaturalHeight(x, z);
                                samples++;
                                // A sample counts as submerged only where grading changed the
                                // height and left it at 92 or below. Untouched low ground is not
                                // counted, and only the first case is printed.
                                if (graded != natural && graded <= 92 && submerged++ == 0)
                                    Console.WriteLine($"    seed {seed}: graded to {graded} under a waterline of 92 at ({x},{z})");
                            }
                        }
                    }
                }
        }
        Console.WriteLine($"    {samples} cross-section samples, {submerged} submerged");
        // Fewer than 20000 samples fails, as too little to prove anything.
        if (samples < 20000)
        {
            Console.WriteLine("    too little sampled - this check proved nothing");
            return false;
        }
        return submerged == 0;
    }

    /// <summary>
    /// Plans the cells around the origin in one order and then in the other: every road must come out
    /// the same, and no waypoint may stray more than one cell outside its road's endpoints.
    /// </summary>
    private static bool CheckRoadsIndependentOfOrder()
    {
        // Each pass maps a road's truncated endpoints to its centreline key and the cell where it
        // was first seen.
        var forward = new Dictionary<(int, int, int, int), (string Key, int CellX, int CellZ)>();
        var backward = new Dictionary<(int, int, int, int), (string Key, int CellX, int CellZ)>();
        int copies = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            // Each pass gets a fresh generator, so nothing planned in the first pass carries into
            // the second.
            TerrainGenerator gen = new TerrainGenerator(Seed);
            List<WorldFeature> found = new List<WorldFeature>();
            var roads = pass == 0 ? forward : backward;
            for (int n = 0; n < 49; n++)
            {
                // Pass 0 goes through indices 0 to 48, and pass 1 goes 48 down to 0. Index 10 maps
                // to cx = 10 % 7 - 3 = 0 and cz = 10 / 7 - 3 = -2.
                int index = pass == 0 ? n : 48 - n;
                int cx = index % 7 - 3;
                int cz = index / 7 - 3;
                gen.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), found);
                foreach (RoadFeature road in found.OfType<RoadFeature>())
                {
                    IReadOnlyList<Vector2> pts = road.Centreline;
                    var ends = ((int)pts[0].X, (int)pts[0].Y, (int)pts[pts.Count - 1].X, (int)pts[pts.Count - 1].Y);
                    string key = CentrelineKey(road);
                    // A road met again from another cell in the same pass is a copy, and must have
                    // the same centreline key.
                    if (roads.TryGetValue(ends, out var seen))
                    {
                        copies++;
                        if (seen.Key != key)
                        {
                            Console.WriteLine($"    the road from ({ends.Item1},{ends.Item2}) differs "
                                + $"between cells ({seen.CellX},{seen.CellZ}) and ({cx},{cz})");
                            return false;
                        }
                    }
                    else
                    {
                        roads[ends] = (key, cx, cz);
                    }
                    // The endpoints' cells span a range on each axis, and each waypoint may lie at
                    // most one cell outside it.
                    int fromX = FeaturePlanner.CellOf(ends.Item1);
                    int fromZ = FeaturePlanner.CellOf(ends.Item2);
                    int toX = FeaturePlanner.CellOf(ends.Item3);
                    int toZ = FeaturePlanner.CellOf(ends.Item4);
                    foreach (Vector2 w in pts)
                    {
                        int x = FeaturePlanner.CellOf((int)w.X);
                        int z = FeaturePlanner.CellOf((int)w.Y);
                        // The distance outside the range is 0 when inside. With ends in cells 2
                        // and 4, a waypoint in cell 6 gives max(0, max(2 - 6, 6 - 4)) = 2, which
                        // fails.
                        int outX = Math.Max(0, Math.Max(Math.Min(fromX, toX) - x, x - Math.Max(fromX, toX)));
                        int outZ = Math.Max(0, Math.Max(Math.Min(fromZ, toZ) - z, z - Math.Max(fromZ, toZ)));
                        if (Math.Max(outX, outZ) > 1)
                        {
                            Console.WriteLine($"    a waypoint at ({(int)w.X},{(int)w.Y}) sits {Math.Max(outX, outZ)} cells outside its road's own endpoints");
                            return false;
                        }
                    }
                }
            }
        }
        // Every forward road must appear backward with the same key. Together with equal counts,
        // this means both passes made the same set of roads.
        foreach (var (ends, first) in forward)
        {
            if (!backward.TryGetValue(ends, out var second))
            {
                Console.WriteLine($"    the road from ({ends.Item1},{ends.Item2}) exists in one " + "sweep and not the other");
                return false;
            }
            if (first.Key != second.Key)
            {
                Console.WriteLine($"    the road from ({ends.Item1},{ends.Item2}) is drawn differently " + "when the cells are planned in the other order");
                return false;
            }
        }
        if (forward.Count != backward.Count)
        {
            Console.WriteLine($"    {forward.Count} roads one way, {backward.Count} the other");
            return false;
        }
        // At least 5 distinct roads and 10 cross-cell copies are needed for the order comparison
        // to prove anything.
        if (forward.Count < 5 || copies < 10)
        {
            Console.WriteLine($"    only {forward.Count} roads in {copies} copies - nothing proven");
            return false;
        }
        return true;
    }
}
