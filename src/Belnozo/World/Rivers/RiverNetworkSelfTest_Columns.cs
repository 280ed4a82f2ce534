/*
 * Self-checks run a river network against the ground a terrain generator produces. RunColumnChecks
 * and RunMouthChecks hand each test to Check and add up the failures. Most tests build a fresh
 * TerrainGenerator for every seed in Seeds. They take its network either from
 * RiversFor(WorldRings.Snapshot) or from Draw, which builds drainage and network uncached over a
 * 12000-voxel half extent. They then sample grids, village rims, course walks or map cells, print
 * one summary line and return false when a gate is broken or when too few samples were found to
 * prove anything. The helpers at the end pick lake shore columns, test cells and voids, and space
 * candidates out from the origin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

public static partial class RiverNetworkSelfTest
{
    /// <summary>
    /// Runs the column-level checks. Each check prints its own lines; the
    /// returned number is how many of them failed.
    /// </summary>
    private static int RunColumnChecks()
    {
        // Each Check result is added rather than tested, so every check runs even after an earlier
        // one has failed.
        int failures = 0;
        failures += Check(
            "RN10 (column half) nothing UNTOUCHED lies below the rock ceiling",
            Test_Rn10_Rivers_clear_the_rock_ceiling_and_never_drop_below_sea_level);
        failures += Check(
            "V1 (chunk half) no Water voxel stands above the sea plane inside a village's keep-out - in generated chunks",
            Test_V1_No_water_stands_above_sea_level_within_a_village_keep_out_in_generated_chunks);
        failures += Check(
            "V1c the carve holds H2 = H0 inside a village's keep-out - read off the ground the world generates",
            Test_V1c_The_carve_holds_H2_H0_inside_a_village_s_keep_out_read_off_the_ground);
        failures += Check(
            "RN11 wet chains are continuous",
            Test_Rn11_Wet_chains_are_continuous);
        failures += Check(
            "RN6  a breached basin keeps its floor dry and flat",
            Test_Rn6_A_breached_basin_keeps_its_floor_dry_and_flat);
        failures += Check(
            "RN16 the map inks exactly the water the world has",
            Test_Rn16_The_map_inks_the_water_the_world_has);

        return failures;
    }

    /// <summary>
    /// The mouth walk is a single check, so the count it returns is Check's own result.
    /// </summary>
    private static int RunMouthChecks()
    {
        return Check(
            "RN17 a river that reaches the sea opens into it: water joined from its channel to open sea in generated chunks, gap 0, on every sea-bound mouth in the window",
            AssertMouthWalk);
    }

    private static bool Test_Rn10_Rivers_clear_the_rock_ceiling_and_never_drop_below_sea_level()
    {
        bool ok = true;
        foreach (int seed in Seeds)
        {
            TerrainGenerator generator = new(seed);
            // The timer wraps only RiversFor, so the printed time shows whether that call built
            // the network or found it ready.
            Stopwatch sw = Stopwatch.StartNew();
            RiverNetwork network = generator.RiversFor(WorldRings.Snapshot);
            double firstMs = sw.Elapsed.TotalMilliseconds;
            // Columns that TestColumn exempts are tallied by kind through the ref counters; only
            // violations decide the result, and the worst height and its column are kept for the
            // report.
            int tested = 0, violations = 0;
            int exemptSea = 0, exemptSeaReach = 0, exemptLake = 0, exemptBank = 0, exemptRaised = 0;
            int worstHeight = int.MaxValue, worstX = 0, worstZ = 0;

            // A GRID, not the control points: a breach lies off the centreline as well as on it,
            // and a control point is the one column the breach pass dug, so testing only
            // control points would pass a network that broke the rule everywhere else.
            const int STEP = 32;
            // A 32-voxel stride from -8000 to 8000 gives 501 columns per axis, so each seed tests
            // 251,001 grid columns before the segment ends are added.
            for (int z = -8000; z <= 8000; z += STEP)
            {
                for (int x = -8000; x <= 8000; x += STEP)
                {
                    TestColumn(generator, network, x, z, ref tested, ref violations,
                        ref exemptSea, ref exemptSeaReach, ref exemptLake, ref exemptBank, ref exemptRaised,
                        ref worstHeight, ref worstX, ref worstZ);
                }
            }
            // Every 20th segment has both ends rounded to the nearest column and tested, so dug
            // control points are covered as well as the grid around them.
            for (int si = 0; si < network.Segments.Length; si += 20)
            {
                RiverSegment s = network.Segments[si];
                TestColumn(generator, network, (int)MathF.Round(s.AX), (int)MathF.Round(s.AZ), ref tested, ref violations,
                    ref exemptSea, ref exemptSeaReach, ref exemptLake, ref exemptBank, ref exemptRaised,
                    ref worstHeight, ref worstX, ref worstZ);
                TestColumn(generator, network, (int)MathF.Round(s.BX), (int)MathF.Round(s.BZ), ref tested, ref violations,
                    ref exemptSea, ref exemptSeaReach, ref exemptLake, ref exemptBank, ref exemptRaised,
                    ref worstHeight, ref worstX, ref worstZ);
            }
            Console.WriteLine(
                $"    seed {seed}: ambient network ready in {firstMs:0} ms (0-1 ms means it was already warm)");

            Console.WriteLine($"    seed {seed}: {tested} columns tested; " +
                              $"exempt - open sea {exemptSea}, estuary/inlet bed {exemptSeaReach}, " +
                              $"lake {exemptLake}, inside the bank cone {exemptBank}, a raised basin floor {exemptRaised}");
            Console.WriteLine($"      UNTOUCHED natural columns below 86: {violations} [gate 0]" +
                              (violations > 0 ? $" - worst {worstHeight} at ({worstX},{worstZ})" : ""));
            // Any single violation fails the test for that seed, but the loop still runs and
            // reports the remaining seeds.
            if (violations > 0)
            {
                ok = false;
            }
        }
        return ok;
    }

    private static bool Test_V1_No_water_stands_above_sea_level_within_a_village_keep_out_in_generated_chunks()
    {
        // Only the first seed is used, unlike the other column checks, which loop over every seed.
        int seed = Seeds[0];
        TerrainGenerator generator = new(seed);
        // Wait blocks until the river preparation task finishes, so RiversFor and RiverDistance
        // below run on a ready network.
        generator.PrepareRivers().Wait();
        RiverNetwork network = generator.RiversFor(WorldRings.Snapshot);

        List<SettlementSite> sites = new();
        const int SWEEP = 15;
        // The sweep covers 31 x 31 = 961 settlement cells, and both loops stop once 512 sites are
        // held.
        for (int cz = -SWEEP; cz <= SWEEP && sites.Count < 512; cz++)
        {
            for (int cx = -SWEEP; cx <= SWEEP && sites.Count < 512; cx++)
            {
                if (generator.Settlements.In(cx, cz) is {} found)
                {
                    sites.Add(found);
                }
            }
        }

        // Sorting by X then Z before Take(3) makes the choice of rims the same on every run for a
        // seed.
        List<SettlementSite> check = sites
            .Where(s => RimWalkSite(generator, network, s))
            .OrderBy(s => s.X).ThenBy(s => s.Z)
            .Take(3)
            .ToList();
        int walked = 0, rims = 0;
        int insideWater = 0, outsideWater = 0;
        string first = "";
        // These two values are passed unchanged to WalkWaterBand for every rim.
        int layer0 = 2, layer1 = 4;
        List<string> directions = new();
        foreach (SettlementSite site in check)
        {
            float keepOut = site.KeepOut;
            float direction = 0f;
            bool foundChannel = false;
            // The search tests 128 evenly spaced angles on a circle 48 voxels outside the keep-out
            // and stops at the first one whose column lies within 10.5 of a river. With a keep-out
            // of 100, neighbouring probes are about 7.3 voxels apart on that circle.
            for (int i = 0; i < 128 && !foundChannel; i++)
            {
                float angle = i * (2f * MathF.PI / 128f);
                int px = site.X + (int)((keepOut + 48f) * MathF.Cos(angle));
                int pz = site.Z + (int)((keepOut + 48f) * MathF.Sin(angle));
                if (generator.RiverDistance(px, pz) < 10.5f)
                {
                    direction = angle;
                    foundChannel = true;
                }
            }
            // The walk starts on the keep-out circle itself. When no channel was found, direction
            // is still 0, so the start lies due +x of the village. The int casts truncate toward
            // zero.
            int ox = site.X + (int)(keepOut * MathF.Cos(direction));
            int oz = site.Z + (int)(keepOut * MathF.Sin(direction));
            directions.Add(foundChannel
                ? $"({ox},{oz}) on the rim of the village at ({site.X},{site.Z}), KeepOut {keepOut:0}, towards the water the rim walk found"
                : $"({ox},{oz}) on the rim of the village at ({site.X},{site.Z}), KeepOut {keepOut:0}, NO wet column found on the rim walk");

            // The callback sorts every Water voxel the band walk reports into inside or outside
            // this site's keep-out, and keeps the first one found as a text note.
            WalkWaterBand(generator, network, layer0, layer1, ox, oz, ref walked,
                (x, y, z) => TallyWater(site, keepOut, x, y, z, ref insideWater, ref outsideWater, ref first));
            rims++;
        }
        Console.WriteLine($"    seed {seed}: {rims} village rim(s), {walked} generated chunk(s) over the water band; " +
                          $"Water voxels above the sea plane: {insideWater} INSIDE the keep-out [gate 0], {outsideWater} outside it (the floor, > 0)");
        foreach (string at in directions)
        {
            Console.WriteLine("      at " + at);
        }
        if (first.Length > 0)
        {
            Console.WriteLine("      first: " + first);
        }
        // Water outside the keep-out is the floor. If none is found, nothing was close enough to
        // test the keep-out, so the run fails instead of passing with no evidence.
        if (outsideWater == 0)
        {
            Console.WriteLine("      NO WATER ABOVE THE SEA PLANE IN ANY WINDOW - nothing was near enough to be kept out, so this proves nothing");
            return false;
        }
        return insideWater == 0;
    }

    private static bool Test_V1c_The_carve_holds_H2_H0_inside_a_village_s_keep_out_read_off_the_ground()
    {
        bool ok = true;
        foreach (int seed in Seeds)
        {
            TerrainGenerator generator = new(seed);
            generator.PrepareRivers().Wait();
            const int SWEEP = 15;
            int siteCount = 0, raised = 0, lifted = 0;
            int worstLift = 0, worstX = 0, worstZ = 0;
            for (int cz = -SWEEP; cz <= SWEEP; cz++)
            {
                for (int cx = -SWEEP; cx <= SWEEP; cx++)
                {
                    // Each settlement cell in the 31 x 31 sweep contributes at most one site;
                    // empty cells are skipped.
                    if (generator.Settlements.In(cx, cz) is not {} site)
                    {
                        continue;
                    }
                    siteCount++;
                    // RHard is floored to an int radius. With rHard 40 the offsets run from -40 to
                    // 40 in steps of 8, giving 11 per axis, and the corner points beyond the disc
                    // are dropped by the test below.
                    int rHard = (int)MathF.Floor(VillageFootprint.RHard(in site, null));
                    for (int dz = -rHard; dz <= rHard; dz += 8)
                    {
                        for (int dx = -rHard; dx <= rHard; dx += 8)
                        {
                            if (dx * dx + dz * dz > rHard * rHard)
                            {
                                continue;
                            }
                            int x = site.X + dx, z = site.Z + dz;
                            // Only columns where BasinRaise is positive count; elsewhere the carve
                            // is not being tested.
                            if (generator.BasinRaise(x, z) <= 0)
                            {
                                continue;
                            }
                            raised++;
                            // Lift is how far the generated ground stands above the landform. Any
                            // positive value inside rHard over a raised basin is a failure, and
                            // the largest one is kept for the report.
                            int lift = generator.NaturalHeight(x, z) - generator.LandformHeight(x, z);
                            if (lift <= 0)
                            {
                                continue;
                            }
                            lifted++;
                            if (lift > worstLift)
                            {
                                worstLift = lift;
                                worstX = x;
                                worstZ = z;
                            }
                        }
                    }
                }
            }
            Console.WriteLine($"    seed {seed}: {siteCount} site(s) in a {VillageWindow}-voxel window; {raised} column(s) inside rHard " +
                              $"sit over a raised basin (stride 8); ground lifted above the landform on {lifted} of them [gate 0]" +
                              (lifted > 0 ? $" - worst +{worstLift} at ({worstX},{worstZ})" : ""));
            // A seed fails on any lifted column, and also when no raised column was found at all,
            // because zero columns would pass the gate without proving anything.
            if (raised == 0 || lifted > 0)
            {
                ok = false;
            }
        }
        return ok;
    }

    private static bool Test_Rn11_Wet_chains_are_continuous()
    {
        bool ok = true;
        foreach (int seed in Seeds)
        {
            // Continuity is a property of the network, not of the terrain around
            // one settlement, so both seeds' networks are drawn whole rather than
            // cropped to where their settlements happen to sit.
            (_, RiverNetwork network, TerrainGenerator generator) = Draw(seed);

            // Courses, not arbitrary id slices: the continuity walk below starts a new
            // chain at every course.
            Dictionary<int, List<RiverSegment>> byCourse = new();
            foreach (RiverSegment s in network.Segments)
            {
                if (!byCourse.TryGetValue(s.Course, out List<RiverSegment> bucket))
                {
                    // Segments are appended in network order, so each course's list keeps the
                    // order the network holds them in.
                    byCourse[s.Course] = bucket = new List<RiverSegment>();
                }
                bucket.Add(s);
            }
            // Only the 100 courses with the most segments are walked, ties broken by course id so
            // the sample is fixed for a seed.
            List<int> courses = byCourse
                .OrderByDescending(kv => kv.Value.Count)
                .ThenBy(kv => kv.Key)
                .Take(100)
                .Select(kv => kv.Key)
                .ToList();
            int sampledCourses = 0, gapStarts = 0, worstRun = 0, offGrid = 0;
            foreach (int courseId in courses)
            {
                List<RiverSegment> segs = byCourse[courseId];
                sampledCourses++;
                // The dry run resets at the start of each course but carries across segment
                // boundaries within one.
                int run = 0;
                for (int iSeg = 0; iSeg < segs.Count; iSeg++)
                {
                    RiverSegment ns = segs[iSeg];
                    float dxc = ns.BX - ns.AX;
                    float dzc = ns.BZ - ns.AZ;
                    // Steps are about one voxel long. A segment 10.4 voxels long rounds to 10
                    // steps, and a zero-length segment still gets one step, which avoids dividing
                    // by zero.
                    int steps = Math.Max(1, (int)MathF.Round(MathF.Sqrt(dxc * dxc + dzc * dzc)));
                    // Later segments start at step 1, so a point shared with the end of the
                    // segment before, when the course's segments join end to start, is not tested
                    // twice.
                    for (int step = iSeg == 0 ? 0 : 1; step <= steps; step++)
                    {
                        float t = (float)step / steps;
                        int x = (int)MathF.Round(ns.AX + dxc * t);
                        int z = (int)MathF.Round(ns.AZ + dzc * t);
                        // Points outside the network's query grid neither reset nor extend the dry
                        // run; they are only counted.
                        if (!InNetworkGrid(network, x) || !InNetworkGrid(network, z))
                        {
                            offGrid++;
                        }
                        else if (IsWetForContinuity(network, generator, x, z))
                        {
                            run = 0;
                        }
                        else
                        {
                            run++;
                            if (run > worstRun)
                            {
                                worstRun = run;
                            }
                            // Every dry column past the second adds to gapStarts, so a dry run of
                            // 5 adds 3. Any nonzero count fails the seed.
                            if (run > 2)
                            {
                                gapStarts++;
                            }
                        }
                    }
                }
            }
            Console.WriteLine(
                $"    seed {seed}: {sampledCourses} of {courses.Count} sampled courses (most segments first) walked at " +
                $"stride 1 over their own {byCourse.Where(kv => courses.Contains(kv.Key)).Sum(kv => kv.Value.Count)} segments; " +
                $"worst run without water {worstRun} columns [gate <= 2]; columns starting a longer gap: {gapStarts}; " +
                $"{offGrid} column(s) skipped past the network's own query grid");
            if (gapStarts > 0)
            {
                ok = false;
            }
        }
        return ok;
    }

    private static bool Test_Rn16_The_map_inks_the_water_the_world_has()
    {
        bool ok = true;
        foreach (int seed in Seeds)
        {
            (_, RiverNetwork drawn, TerrainGenerator generator) = Draw(seed);
            _ = drawn.Drainage;
            Random rng = new(seed);
            int random = 0, missed = 0;
            float worstMissed = float.PositiveInfinity, worstReach = 0f;
            const int RES = 16;
            for (int i = 0; i < 5000; i++)
            {
                int left = rng.Next(-12000, 12001);
                int top = rng.Next(-12000, 12001);
                // Adding RES and taking the remainder again snaps negatives down as well. For -5,
                // -5 % 16 is -5, plus 16 gives 11, and -5 - 11 = -16.
                left -= (left % RES + RES) % RES;
                top -= (top % RES + RES) % RES;
                bool ink = MapSurvey.IsWaterCell(generator, left, top, RES, out _, out _);
                bool wet = false;
                float reach = float.PositiveInfinity;
                // The cell counts as wet if any river or lake column lies in the 17 x 17 square
                // centred on (left, top). Reach is the distance to the nearest such column.
                for (int dz = -RES / 2; dz <= RES / 2; dz++)
                {
                    for (int dx = -RES / 2; dx <= RES / 2; dx++)
                    {
                        if (generator.IsRiver(left + dx, top + dz) || generator.IsLake(left + dx, top + dz))
                        {
                            wet = true;
                            reach = MathF.Min(reach, MathF.Sqrt(dx * dx + dz * dz));
                        }
                    }
                }
                // Over missed cells only, worstMissed keeps the smallest reach and worstReach the
                // largest. The report prints them as a range next to the half-diagonal of a cell.
                if (wet && !ink)
                {
                    worstMissed = MathF.Min(worstMissed, reach);
                    worstReach = MathF.Max(worstReach, reach);
                }
                random++;
                if (wet && !ink)
                {
                    missed++;
                }
            }
            Stopwatch ambientTimer = Stopwatch.StartNew();
            // The network timed here is the ambient one, separate from the drawn network the
            // random cells above were tested against.
            RiverNetwork network = generator.RiversFor(WorldRings.Snapshot);
            double ambientMs = ambientTimer.Elapsed.TotalMilliseconds;
            Dictionary<int, List<RiverSegment>> byCourse = new();
            foreach (RiverSegment s in network.Segments)
            {
                if (!byCourse.TryGetValue(s.Course, out List<RiverSegment> bucket))
                {
                    byCourse[s.Course] = bucket = new List<RiverSegment>();
                }
                bucket.Add(s);
            }
            // The 20 courses with the most segments are walked, ties broken by course id.
            const int RANKED = 20;
            List<int> courses = byCourse.OrderByDescending(kv => kv.Value.Count).ThenBy(kv => kv.Key)
                .Take(RANKED).Select(kv => kv.Key).ToList();
            int gapViolations = 0, notInkedOnCourse = 0;
            foreach (int courseId in courses)
            {
                // The last inked cell is cleared per course, so gaps are only measured between
                // inked cells of the same course.
                int? lastInkedCx = null, lastInkedCz = null;
                foreach (RiverSegment ns in byCourse[courseId])
                {
                    float dxc = ns.BX - ns.AX, dzc = ns.BZ - ns.AZ;
                    // Steps are about 8 voxels long, half a map cell. Truncation gives a 20-voxel
                    // segment 2 steps, and a 7-voxel one still gets 1.
                    int steps = Math.Max(1, (int)(MathF.Sqrt(dxc * dxc + dzc * dzc) / 8f));
                    for (int i = 0; i <= steps; i++)
                    {
                        float t = i / (float)steps;
                        CourseContinuityInk(generator, ns.AX + dxc * t, ns.AZ + dzc * t,
                            ref gapViolations, ref notInkedOnCourse, ref lastInkedCx, ref lastInkedCz);
                    }
                }
            }
            Console.WriteLine(
                $"    seed {seed}: {random} random cells at stride {RES} - the ink MISSED real water in {missed} [gate 0]" +
                (missed > 0
                    ? $" (the missed water stood {worstMissed:0.0}-{worstReach:0.0} voxels from the cell's sample point; the cell's own corner is " +
                      $"{MathF.Sqrt(2f) * RES / 2f:0.0} voxels out - see MapSurvey.IsWaterCell)"
                    : "") + "; " +
                $"ambient (full-size) network ready in {ambientMs:0} ms (0-1 ms means it was already warm); " +
                $"{courses.Count} of its longest-by-segment-count courses walked for continuity - cells the course passes through that " +
                $"the ink left dry {notInkedOnCourse}, gaps > 1 cell between inked cells {gapViolations} [both gate 0]");
            // All three counts are hard gates, and any of them fails the seed.
            if (missed > 0 || gapViolations > 0 || notInkedOnCourse > 0)
            {
                ok = false;
            }

            // The lake samples use their own generator seeded from the seed, so they repeat from
            // run to run for a given seed.
            Random lakeIndex = new(seed ^ 6734);
            // Only lakes with wet cells are sampled. If there are none, the loop never runs,
            // seaFloor stays 0, and the floor check below fails the seed.
            LakeWater[] lakeWater = network.Lakes.Where(l => l.WetCells > 0).ToArray();
            int lakeArea = network.Lattice.HalfExtent;
            int lakePoints = 0, seaFloor = 0, lakeInked = 0;
            (int x, int z)? straitPair = null;
            string bedAnomalies = "";
            for (int i = 0; i < 4000 && lakeWater.Length > 0; i++)
            {
                LakeWater l = lakeWater[lakeIndex.Next(lakeWater.Length)];
                // Lake cells are 4 voxels wide, and subtracting the half extent turns a lattice
                // index into a world coordinate. The random offset can land anywhere in the lake's
                // bounding box, so points off the water are dropped next.
                int x = l.CellX0 * 4 - lakeArea + lakeIndex.Next(l.CellsX * 4);
                int z = l.CellZ0 * 4 - lakeArea + lakeIndex.Next(l.CellsZ * 4);
                if (generator.LakeLevel(x, z) < 0)
                {
                    continue;
                }
                lakePoints++;
                // 92 is the height the printed line calls the sea plane; these lake points have
                // their bed at or under it.
                if (generator.NaturalHeight(x, z) <= 92)
                {
                    seaFloor++;
                    // The low-bed point nearest the origin is kept, with squared distances
                    // compared in long. It centres the map window below.
                    if (straitPair is not {} p || (long)x * x + (long)z * z < (long)p.x * p.x + (long)p.z * p.z)
                    {
                        straitPair = (x, z);
                    }
                }
                // Any lake point the map marks as sea counts against the gate, and the first one
                // is kept as a text note.
                MapSurvey.IsWaterCell(generator, x, z, RES, out bool inkSea, out _);
                if (!inkSea)
                {
                    continue;
                }
                lakeInked++;
                if (bedAnomalies.Length == 0)
                {
                    bedAnomalies = $"({x},{z}) on a lake at {generator.LakeLevel(x, z)}, bed {generator.NaturalHeight(x, z)}, inked SEA";
                }
            }
            int mapCells = 0, lakeDryBed = 0, coverMismatch = 0, shownOffLake = 0;
            if (straitPair is {} strait)
            {
                const int SIZE = 96;
                // The window is 96 cells of 16 voxels, so its corner lies 768 voxels left of and
                // above the chosen point, and each cell is sampled at its centre.
                int left = strait.x - SIZE / 2 * RES, top = strait.z - SIZE / 2 * RES;
                for (int dz = 0; dz < SIZE; dz++)
                {
                    for (int dx = 0; dx < SIZE; dx++)
                    {
                        int x = left + dx * RES + RES / 2, z = top + dz * RES + RES / 2;
                        int level = generator.LakeLevel(x, z);
                        if (level < 0)
                        {
                            continue;
                        }
                        MapSurvey.CellInk ink = MapSurvey.InkCell(generator, x, z, RES);
                        mapCells++;
                        if (generator.NaturalHeight(x, z) <= 92)
                        {
                            lakeDryBed++;
                        }
                        // A lake cell must be drawn at its own level, or at 92 when the lake lies
                        // lower; a lake at 90 should show 92.
                        int want = Math.Max(level, 92);
                        // Any cover other than ClothBolt, or a sea flag, is a mismatch. Height is
                        // only checked once the cover is right.
                        if (ink.Cover != BlockType.ClothBolt || ink.Sea)
                        {
                            coverMismatch++;
                            if (bedAnomalies.Length == 0)
                            {
                                bedAnomalies = $"map cell ({x},{z}) on a lake at {level} inked {ink.Cover}";
                            }
                        }
                        else if (ink.Shown != want)
                        {
                            shownOffLake++;
                            if (bedAnomalies.Length == 0)
                            {
                                bedAnomalies = $"map cell ({x},{z}) on a lake at {level} drawn at {ink.Shown}, not {want}";
                            }
                        }
                    }
                }
            }
            Console.WriteLine(
                $"      lake ink: {lakePoints} random lake points, {seaFloor} of them with the bed at or under the sea plane " +
                $"[floor {StraitFixturePairsFloor}] - inked as SEA {lakeInked} [gate 0]; 96 x 96 map cells over such a lake: {mapCells} lake cells, {lakeDryBed} with a low bed " +
                $"[floor {MouthFloorOcean}], inked other than fresh water {coverMismatch}, drawn off the lake's own " +
                $"surface {shownOffLake} [both gate 0]" + (bedAnomalies.Length > 0 ? " - first: " + bedAnomalies : ""));
            if (lakeInked > 0 || coverMismatch > 0 || shownOffLake > 0)
            {
                ok = false;
            }
            // These floors make sure enough low-bed lake samples turned up. Without them the lake
            // half could pass on a seed where it tested nothing.
            if (seaFloor < StraitFixturePairsFloor || lakeDryBed < MouthFloorOcean)
            {
                Console.WriteLine("      TOO FEW LAKE CELLS WITH A BED UNDER THE PLANE - the lake-ink half proved nothing on this seed");
                ok = false;
            }
        }
        return ok;
    }

    /// <summary>
    /// Whether a 4x4 lake cell centred on (cx, cz) gives onto a neighbouring cell of the
    /// same lake through a column on its facing side whose land stands at or below the
    /// lake's level.
    /// </summary>
    private static bool TakenIntoTheLake(RiverNetwork network, TerrainGenerator generator, int cx, int cz, int level)
    {
        // The cell spans x0 to x0 + 3. For cx = 10 that is columns 8 to 11, so a +x neighbour's
        // facing side is the single column 11, taken across all four z rows.
        int x0 = cx - 2;
        int z0 = cz - 2;
        foreach ((int dx, int dz) in new (int, int)[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            // A neighbour counts only if its centre, one cell over, holds exactly the same lake
            // level.
            if (network.LakeLevel(cx + dx * 4, cz + dz * 4) != level)
            {
                continue;
            }
            int xFrom = dx > 0 ? x0 + 4 - 1 : x0;
            int xTo = dx != 0 ? xFrom : x0 + 4 - 1;
            int zFrom = dz > 0 ? z0 + 4 - 1 : z0;
            int zTo = dz != 0 ? zFrom : z0 + 4 - 1;
            for (int z = zFrom; z <= zTo; z++)
            {
                for (int x = xFrom; x <= xTo; x++)
                {
                    // The first facing column whose land is at or below the lake level settles the
                    // answer; the scan does not look further.
                    if (LandAt(generator, x, z) <= level)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Fills <paramref name="into"/> with the dry columns along a raised lake's shore
    /// edges, each with the lake column beside it. Rim columns outside the network's
    /// query grid, or already channel or lake, are left out.
    /// </summary>
    private static void LakeRimColumns(RiverNetwork network, in LakeWater lake, List<(int, int, int, int)> into)
    {
        // The list is cleared first, so a caller can reuse one list across lakes.
        into.Clear();
        // A lake at or below the 92 plane gives no rim columns and leaves the list empty.
        if (lake.Level <= 92)
        {
            return;
        }
        HashSet<long> seen = new();
        int half = network.Lattice.HalfExtent;
        // Rim columns farther than one lattice spacing inside the half extent, on either axis, are
        // dropped.
        int inner = half - network.Lattice.Spacing;
        for (int e = lake.EdgeFirst; e < lake.EdgeFirst + lake.EdgeCount; e++)
        {
            ShoreEdge edge = network.ShoreEdges[e];
            int x0 = edge.CellX * 4 - half;
            int z0 = edge.CellZ * 4 - half;
            for (int h = 0; h < 4; h++)
            {
                // An AlongZ edge lies between columns x0 - 1 and x0 on rows z0 to z0 + 3. Any
                // other edge lies between rows z0 - 1 and z0 on columns x0 to x0 + 3.
                int ax = edge.AlongZ ? x0 - 1 : x0 + h;
                int az = edge.AlongZ ? z0 + h : z0 - 1;
                int bx = edge.AlongZ ? x0 : x0 + h;
                int bz = edge.AlongZ ? z0 + h : z0;
                bool aInLake = network.LakeLevel(ax, az) == lake.Level;
                bool bInLake = network.LakeLevel(bx, bz) == lake.Level;
                // A pair only counts where exactly one side is in this lake; the dry side becomes
                // the rim and the lake side its wet partner.
                if (aInLake == bInLake)
                {
                    continue;
                }
                (int rimX, int rimZ, int wetX, int wetZ) = aInLake ? (bx, bz, ax, az) : (ax, az, bx, bz);
                if (Math.Abs(rimX) > inner || Math.Abs(rimZ) > inner)
                {
                    continue;
                }
                WaterSample sample = network.Sample(rimX, rimZ);
                // Columns with negative clearance, or already flagged as channel or lake, are left
                // out.
                if (sample.Clearance < 0f || (sample.Flags & (WaterFlags.Channel | WaterFlags.Lake)) != 0)
                {
                    continue;
                }
                // X goes in the high 32 bits and z, cast to uint, in the low bits, so a negative z
                // cannot spill into x. A column reached from two edges is added once.
                if (seen.Add((long)rimX << 32 | (uint)rimZ))
                {
                    into.Add((rimX, rimZ, wetX, wetZ));
                }
            }
        }
    }

    /// <summary>
    /// Whether a void at (x, y, z) is closed over: something other than air or water
    /// stands between it and the natural ground, or the column is breached there.
    /// </summary>
    private static bool FillVoid(TerrainGenerator generator, Func<int, int, int, BlockType> blockAt, int x, int y, int z)
    {
        int ground = generator.NaturalHeight(x, z);
        // If y is at or above the natural ground, the loop does nothing and the result comes from
        // Breached alone.
        for (int above = y + 1; above <= ground; above++)
        {
            if (blockAt(x, above, z) is not (BlockType.Air or BlockType.Water))
            {
                return true;
            }
        }
        return generator.Breached(x, z, ground);
    }

    /// <summary>
    /// Up to <paramref name="count"/> candidates, nearest the origin first, none of them
    /// within <paramref name="spacing"/> on both axes of one already taken.
    /// </summary>
    private static List<T> NearOrigin<T>(IEnumerable<T> candidates, Func<T, (int, int)> at, int count, int spacing)
    {
        List<T> picked = new();
        List<(int x, int z)> taken = new();
        // Candidates are ordered by squared distance from the origin in long, then by x, then by
        // z, so equal distances pick the same way every time.
        foreach ((T item, (int x, int z)) in candidates
                     .Select(c => (c, at(c)))
                     .OrderBy(c => (long)c.Item2.Item1 * c.Item2.Item1 + (long)c.Item2.Item2 * c.Item2.Item2)
                     .ThenBy(c => c.Item2.Item1)
                     .ThenBy(c => c.Item2.Item2))
        {
            // A candidate is rejected only when it is within spacing on both axes. With spacing 64
            // and (0,0) taken, (50,70) is kept, since 70 is not under 64.
            if (taken.Any(p => Math.Abs(p.x - x) < spacing && Math.Abs(p.z - z) < spacing))
            {
                continue;
            }
            picked.Add(item);
            taken.Add((x, z));
            // The break fires only on an exact match, so a count of zero or less returns every
            // candidate that passes the spacing test. If candidates run out first, the list comes
            // back short.
            if (picked.Count == count)
            {
                break;
            }
        }
        return picked;
    }

    private static (Drainage Drainage, RiverNetwork River, TerrainGenerator Generator) Draw(int seed, int threads = 0)
    {
        TerrainGenerator generator = new(seed);
        RingsSnapshot snapshot = WorldRings.Snapshot;
        // The defaults are kept except for a 12000-voxel half extent and the thread count, which
        // is passed through unchanged to both builds.
        DrainageBuildOptions options = DrainageBuildOptions.Default with
        {
            HalfExtent = 12000,
            Threads = threads,
        };
        // Both builds bypass their caches, so each call gets a fresh drainage and network, built
        // from the generator's network landform with no settlement layouts.
        Drainage drainage = DrainageCache.BuildUncached(generator, snapshot, generator.NetworkLandform, options);
        RiverNetwork network = RiverNetworkCache.BuildUncached(drainage, generator, snapshot, threads, SitingContext.NoLayouts);
        return (drainage, network, generator);
    }
}
