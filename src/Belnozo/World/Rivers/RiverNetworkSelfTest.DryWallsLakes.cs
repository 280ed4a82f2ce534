/*
 * Runs river-network self-checks on fixed seeds, using helpers and seed lists from the rest of
 * this class. Each check builds its own drainage or network, counts what it finds, and prints one
 * line per seed with the numbers and their gates. Each returns false when a gate is broken, and
 * also when too few villages, lakes, mouths or columns were sampled for the result to mean
 * anything. The mouth walk swaps global settlement, structure, POI and dungeon sources for empty
 * scratch paths, and its finally block always puts them back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World.Rivers;

public static partial class RiverNetworkSelfTest
{
    // A walled village of the check's own, its wall a ring round the centre: no river or lake water may stand
    // under a column a wall piece could stand on.
    static bool AssertWalledVillagesStayDry()
    {
        bool ok = true;
        // The wall ring sits at this radius round each village site; the gate at (0, -280) below
        // lies on it.
        const int ringRadius = 280;
        // Only the printed message reads wallReach. The band bounds further down are literals: 280
        // ± 10.8995, which is wallReach·√2 + 1 either way. Changing this constant alone changes
        // nothing that is measured.
        const int wallReach = 7;
        // The gate is listed both as an ordinary gate and as a wall gate, at the ring's southern
        // point.
        SettlementLayout layout = new SettlementLayout
        {
            Id = "selftest_walled_village",
            Name = "Self-test Walled Village",
            Kind = "village",
            Chance = 100,
            Gates = [new SettlementLayoutCell { X = 0, Z = -ringRadius }],
            WallGates = [new SettlementLayoutCell { X = 0, Z = -ringRadius }],
        };
        HashSet<(int, int)> ring = new();
        // With 2048 steps round a circumference of about 1759, neighbouring samples lie less than
        // one voxel apart, so the rounded cells join up with no holes. The set drops the many
        // repeats. For example, n = 0 gives (280, 0) and n = 512 gives (0, 280).
        for (int n = 0; n < 2048; n++)
        {
            float angle = n * MathF.Tau / 2048f;
            ring.Add(((int)MathF.Round(MathF.Cos(angle) * ringRadius), (int)MathF.Round(MathF.Sin(angle) * ringRadius)));
        }
        // Sorting by X and then Z fixes the order of the wall list whatever order the set
        // enumerates in.
        foreach ((int wallX, int wallZ) in ring.OrderBy(c => c.Item1).ThenBy(c => c.Item2))
            layout.Walls.Add(new SettlementLayoutCell { X = wallX, Z = wallZ });
        // The same siting context goes to the river build and to SettlementSites, so both work
        // from this one layout.
        SitingContext siting = new SitingContext([layout], VillageTable.LayoutFingerprintOf([layout]));

        int villages = 0, watered = 0;
        long columns = 0, wet = 0;
        string first = "";
        foreach (int seed in VillageSeeds)
        {
            TerrainGenerator generator = new TerrainGenerator(seed);
            RingsSnapshot rings = WorldRings.Snapshot;
            RiverLandform landform = generator.NetworkLandform;
            DrainageBuildOptions options = DrainageBuildOptions.Default;
            options.HalfExtent = VillageWindow;
            // The drainage is built uncached at the village window and the network uncached over
            // it, so nothing from another run's layouts is reused.
            RiverNetwork network = RiverNetworkCache.BuildUncached(DrainageCache.BuildUncached(generator, rings, landform, options), generator, WorldRings.Snapshot, 0, siting);
            SettlementSites sites = new SettlementSites(seed, generator.LandformSampler, generator.Isles, true, siting, null, null, true, null, null);
            const int reach = 14;
            // This scans the 29 × 29 site cells from -14 to 14 on each axis; a cell without a site
            // is skipped.
            for (int cellZ = -reach; cellZ <= reach; cellZ++)
            {
                for (int cellX = -reach; cellX <= reach; cellX++)
                {
                    if (sites.In(cellX, cellZ) is not SettlementSite site)
                        continue;
                    villages++;
                    // The watered count feeds the floor of 3 further down, so the check cannot
                    // pass on villages that have no river near them.
                    if (network.RiverWithin(site.X, site.Z, site.KeepOut + 48f))
                        watered++;
                    // The annulus holding every column within reach of a drawn wall cell.
                    const float inner = 269.1005f, outer = 290.8995f;
                    // A square of 583 × 583 offsets (span 291) covers the band; the distance test
                    // keeps only the annulus.
                    int span = (int)MathF.Ceiling(outer);
                    for (int dz = -span; dz <= span; dz++)
                    {
                        for (int dx = -span; dx <= span; dx++)
                        {
                            float distance = MathF.Sqrt(dx * dx + dz * dz);
                            if (distance < inner || distance > outer)
                                continue;
                            int x = site.X + dx;
                            int z = site.Z + dz;
                            columns++;
                            WaterSample sample = network.Sample(x, z);
                            // !(Clearance >= 0) is true both for a negative clearance and for NaN.
                            // Channel or lake water counts as wet only when it is not inlet or
                            // sea-reach water.
                            if (!(sample.Clearance >= 0f) && (sample.Flags & (WaterFlags.Channel | WaterFlags.Lake)) != 0 && (sample.Flags & (WaterFlags.Inlet | WaterFlags.SeaReach)) == 0)
                            {
                                wet++;
                                // Only the first offending column is kept, for the message.
                                if (first.Length == 0)
                                    first = $"seed {seed}: {sample.Flags} at ({x},{z}), under the wall of the village at ({site.X},{site.Z}), KeepOut {site.KeepOut:0}";
                            }
                        }
                    }
                }
            }
        }
        Console.WriteLine($"    seeds {string.Join(", ", VillageSeeds)} at Window={VillageWindow}, the check's own walled layout (ring at {ringRadius}) "
            + $"pinned: {villages} villages, {watered} with water within 48 of the keep-out [floor 3]; {columns:N0} columns a wall piece "
            + $"could stand on (the annulus holding every column within {wallReach} of a drawn wall cell), river or lake water on {wet} - "
            + $"the skip would fire there [gate 0]"
            + (first.Length > 0 ? " - first: " + first : ""));
        // A single wet column under the ring fails the check.
        if (wet > 0)
            ok = false;
        // Fewer than 10 villages, or fewer than 3 with water near them, counts as too little
        // sampled and also fails.
        if (villages < 10 || watered < 3)
        {
            Console.WriteLine("      TOO LITTLE TO MEAN ANYTHING: too few walled villages with water near them");
            ok = false;
        }
        return ok;
    }

    // Heads follow the rain: the shipped rain puts more heads on high ground than a uniform rain does, and the
    // mountain-fed share of the river length holds the gate.
    static bool AssertHeadsFollowTheRain()
    {
        bool ok = true;
        foreach (int seed in Seeds)
        {
            Drainage shipped = Solve(seed, null, null);
            // The baseline turns off the mountain and high-ground rain terms and keeps a flat base
            // rain of 1.
            Drainage uniform = Solve(seed, "rainmountain=0,rainhigh=0,rainbase=1", null);
            double shippedHigh = shipped.Stats.HeadsOnHighGroundShare;
            double uniformHigh = uniform.Stats.HeadsOnHighGroundShare;
            double shippedMountain = shipped.Stats.MountainFedShare;
            double uniformMountain = uniform.Stats.MountainFedShare;
            Console.WriteLine($"    seed {seed}: heads on mask >= 0.1 or H >= 130 - shipped rain {shippedHigh:P1} "
                + $"({shipped.Stats.HeadsOnHighGround} of {shipped.Stats.Heads}), uniform rain {uniformHigh:P1} "
                + $"({uniform.Stats.HeadsOnHighGround} of {uniform.Stats.Heads})");
            Console.WriteLine($"      mountain-fed length share - shipped {shippedMountain:P1}, uniform {uniformMountain:P1} " + "[§9.3 gate >= 50%]");
            // The head heights and the below-sea counts printed next are reported only; they are
            // not gated here.
            Console.WriteLine($"      median head height {shipped.Stats.MedianHeadHeight}, median trunk head {shipped.Stats.MedianTrunkHeadHeight}, lowest {shipped.Stats.MinHeadHeight}  "
                + "[§7.3 gates >= 122 and >= 116: read on the full box by --rivernet, not on this window; see this file's summary]");
            DrainageStats stats = shipped.Stats;
            Console.WriteLine($"      heads below sea + 4: {stats.HeadsBelowSeaPlusFour} at all, {stats.HeadsBelowSeaPlusFourOnALongCourse} on a course over 512 voxels "
                + $"[§7.3's gated row, <= 5% of long-course heads, read on the full box by --rivernet], of those {stats.HeadsBelowSeaPlusFourInABasin} inside a hollow the flood stood over "
                + $"({stats.HeadsBelowSeaPlusFourInABreach} in a breach), {stats.HeadsBelowSeaPlusFourOnOpenGround} on ground "
                + $"the flood never stood over, {stats.HeadsBelowSeaPlusFourInlandOnOpenGround} over 1024 from an ocean node, {stats.HeadsBelowSeaPlusFourTheFloorLeavesLow} on ground WP-W3's floor leaves low; lowest "
                + $"long-course head {stats.MinHeadHeightOnALongCourse}, median {stats.MedianHeadHeightOnALongCourse}");
            Console.WriteLine($"      heads standing under a lake surface {stats.HeadsUnderALakeSurface} [gate 0]");
            // There are four gates: no head under a lake surface; a mountain-fed share of at least
            // 50%; a shipped high-ground share at least 1.25 times the uniform one (uniform 20%
            // needs shipped ≥ 25%); and a mountain share strictly above the uniform one.
            if (stats.HeadsUnderALakeSurface > 0)
                ok = false;
            if (shippedMountain < 0.5)
                ok = false;
            if (shippedHigh < uniformHigh * 1.25)
                ok = false;
            if (shippedMountain <= uniformMountain)
                ok = false;
        }
        return ok;
    }

    // No head stands in desert, and some seed has a desert crossing that reaches the ocean over 512 voxels long.
    static bool AssertDesertHeadsAndCrossing()
    {
        bool ok = true;
        foreach (int seed in new[] { 4242, 20260904, 1 })
        {
            Drainage drainage = Solve(seed, null, null);
            int inDesert = 0;
            TerrainGenerator generator = new TerrainGenerator(seed);
            foreach (Course course in drainage.Courses)
            {
                // The first point of a course is its head. It counts only if it is flagged Source
                // and has a node (a negative node is skipped) whose desert weight is at least 0.5.
                CoursePoint head = drainage.PointsOf(course)[0];
                if ((head.Flags & CoursePointFlags.Source) != 0 && head.Node >= 0 && DesertWeightAt(generator, drainage, head.Node) >= 0.5f)
                    inDesert++;
            }
            Console.WriteLine($"    seed {seed}: {inDesert} of {drainage.Stats.Heads} heads stand in desert (D >= 0.5)");
            if (inDesert > 0)
                ok = false;
        }

        float longest = 0f;
        int longestSeed = 0;
        // A second pass at the wider desert search window looks for the longest crossing. It stops
        // as soon as one seed reaches 512, so later seeds are not solved.
        foreach (int seed in new[] { 4242, 20260904, 1 })
        {
            DrainageBuildOptions options = DrainageBuildOptions.Default;
            options.HalfExtent = DesertSearchWindow;
            Drainage drainage = Solve(seed, null, options);
            Console.WriteLine($"    seed {seed} at half-extent {DesertSearchWindow}: longest desert crossing that "
                + $"reaches the ocean {drainage.Stats.LongestDesertCrossingVoxels:0} voxels");
            if (drainage.Stats.LongestDesertCrossingVoxels > longest)
            {
                longest = drainage.Stats.LongestDesertCrossingVoxels;
                longestSeed = seed;
            }
            if (longest >= 512f)
                break;
        }
        Console.WriteLine($"    the crossing: seed {longestSeed}, {longest:0} voxels [gate >= 512]");
        if (longest < 512f)
            ok = false;
        return ok;
    }

    // The lake floors: where a grid cell holds more than one lake, Sample and LakeLevel agree on every column and
    // no clearance reaches past the nearer lake's shore; RiverWithin agrees with the nearest water round the lakes;
    // WaterFlags.FallNear marks exactly the columns within reach of a lip.
    static bool AssertLakeFloors()
    {
        bool ok = true;
        // At least two lake seeds are needed; otherwise the check fails at once without solving
        // anything.
        if (LakeSeeds.Length < 2)
        {
            Console.WriteLine("      NO TWO CANDIDATE SEEDS HOLD ENOUGH LAKES - the floors below cannot be exercised");
            return false;
        }
        foreach (int seed in LakeSeeds)
        {
            (Drainage drainage, RiverNetwork network, _) = Draw(seed, 0);
            // Each crowded cell is walked as a 128 × 128 block from its corner, and every column
            // there is compared.
            List<(int, int[])> crowded = network.CellsHoldingSeveralLakes();
            long columns = 0, dryWhereWet = 0, wetWhereDry = 0, otherLevel = 0;
            int clearances = 0, pastShore = 0;
            (int X, int Z, int Level) firstDry = (0, 0, 0);
            foreach ((int cell, int[] lakes) in crowded)
            {
                (int x0, int z0) = network.CellCorner(cell);
                for (int z = z0; z < z0 + 128; z++)
                {
                    for (int x = x0; x < x0 + 128; x++)
                    {
                        columns++;
                        WaterSample sample = network.Sample(x, z);
                        int level = network.LakeLevel(x, z);
                        bool lake = (sample.Flags & WaterFlags.Lake) != 0;
                        // Each column falls into one case: a LakeLevel of 0 or more while Sample
                        // shows no lake; a negative LakeLevel while Sample shows a lake; or both
                        // wet but at different surfaces. Only the first dry-where-wet column is
                        // kept, since the post-increment is 0 just once.
                        if (level >= 0 && !lake)
                        {
                            if (dryWhereWet++ == 0)
                                firstDry = (x, z, level);
                        }
                        else if (level < 0 && lake)
                            wetWhereDry++;
                        else if (level >= 0 && sample.Surface != level)
                            otherLevel++;

                        // Clearance is checked only on columns whose x and z are both multiples of
                        // 32. The bit mask also picks these out for negative coordinates.
                        if ((x & 31) == 0 && (z & 31) == 0)
                        {
                            clearances++;
                            // The allowed clearance starts capped at 48. For each lake, it takes
                            // the shore distance outside the lake, or minus that distance (floored
                            // at -21) inside it, and keeps the minimum. Outside lake A at 10 and
                            // inside lake B at 30 gives min(48, 10, -21) = -21.
                            float shore = 48f;
                            foreach (int id in lakes)
                            {
                                float distance = ShoreOf(network, drainage, network.Lakes[id], x, z);
                                bool inside = LakeWetAt(network, drainage, network.Lakes[id], x, z);
                                shore = MathF.Min(shore, inside ? -MathF.Min(21f, distance) : distance);
                            }
                            if (sample.Clearance > shore + 0.01f)
                                pastShore++;
                        }
                    }
                }
            }
            Console.WriteLine($"    seed {seed}: {crowded.Count} grid cells hold more than one lake; over {columns:N0} of their "
                + $"columns Sample says DRY where LakeLevel says wet on {dryWhereWet:N0} [gate 0], wet where it says dry on {wetWhereDry:N0} [gate 0], a different level on {otherLevel:N0} [gate 0]; of {clearances:N0} of them "
                + $"a clearance past the nearer lake's own shore on {pastShore:N0} [gate 0]"
                + (dryWhereWet > 0 ? $"; first at ({firstDry.X}, {firstDry.Z}), LakeLevel {firstDry.Level}" : ""));
            if (dryWhereWet > 0 || wetWhereDry > 0 || otherLevel > 0 || pastShore > 0)
                ok = false;

            // The radii run from 8 to 200. The pair 48 and 48.1 sits on both sides of 48.
            float[] radii = { 8f, 22f * MathF.Sqrt(2f), 48f, 48.1f, 64f, 128f, 200f };
            // Seeding the generator with the world seed makes the probe columns the same from run
            // to run.
            Random random = new Random(seed);
            int probed = 0, overReported = 0, missed = 0;
            float worstExcess = 0f;
            (int X, int Z, float Radius, float Water) worst = (0, 0, 0f, 0f);
            int half = drainage.Lattice.HalfExtent;
            foreach (LakeWater lake in network.Lakes)
            {
                // Each lake gets at most 30 attempts, and probing stops at 400 columns across all
                // lakes.
                for (int attempt = 0; attempt < 30 && probed < 400; attempt++)
                {
                    // A random lattice cell of the lake's box is mapped to world space at 4
                    // columns per cell minus the half extent, then jittered by up to 160. For
                    // example, cell 10 with half 4096 gives -4056 ± 160.
                    int x = (lake.CellX0 + random.Next(lake.CellsX)) * 4 - half + random.Next(-160, 161);
                    int z = (lake.CellZ0 + random.Next(lake.CellsZ)) * 4 - half + random.Next(-160, 161);
                    // Columns on or past the lattice edge are skipped and not counted as probed.
                    if (Math.Abs(x) > half - 1 || Math.Abs(z) > half - 1)
                        continue;
                    probed++;
                    float nearest = NearestWater(network, drainage, x, z);
                    foreach (float radius in radii)
                    {
                        bool reported = network.RiverWithin(x, z, radius);
                        // The test is strict (nearest < radius), and RiverWithin must agree both
                        // ways: any over-report or miss fails the check.
                        bool within = nearest < radius;
                        if (reported && !within)
                        {
                            overReported++;
                            // Among over-reports, the one furthest from any water is kept for the
                            // message.
                            if (nearest - radius > worstExcess)
                            {
                                worstExcess = nearest - radius;
                                worst = (x, z, radius, nearest);
                            }
                        }
                        else if (!reported && within)
                            missed++;
                    }
                }
            }
            Console.WriteLine($"      RiverWithin over {probed} columns round the lakes at {radii.Length} radii (8 to 200): "
                + $"over-reported {overReported} [gate 0], missed {missed} [gate 0]"
                + (overReported > 0 ? $"; worst at ({worst.X}, {worst.Z}) asked {worst.Radius:0.#}, " + $"water {worst.Water:0.0} away" : ""));
            if (overReported > 0 || missed > 0)
                ok = false;

            int fallColumns = 0, unflagged = 0, strayFlags = 0;
            foreach (RiverFall fall in network.Falls)
            {
                int fallX = (int)MathF.Round(fall.X);
                int fallZ = (int)MathF.Round(fall.Z);
                const int span = 192;
                // A stride of 3 over ±192 gives 129 × 129 probes per lip before edge clipping.
                for (int dz = -span; dz <= span; dz += 3)
                {
                    for (int dx = -span; dx <= span; dx += 3)
                    {
                        int x = fallX + dx;
                        int z = fallZ + dz;
                        if (Math.Abs(x) > half - 1 || Math.Abs(z) > half - 1)
                            continue;
                        bool nearLip = false;
                        // A column is near a lip if any fall, not only the current one, lies
                        // within 128. Squared distances avoid a square root. The flag must match
                        // this exactly both ways.
                        foreach (RiverFall other in network.Falls)
                        {
                            if (Sq(other.X - x) + Sq(other.Z - z) <= Sq(128f))
                            {
                                nearLip = true;
                                break;
                            }
                        }
                        bool flagged = (network.Sample(x, z).Flags & WaterFlags.FallNear) != 0;
                        fallColumns++;
                        if (nearLip && !flagged)
                            unflagged++;
                        if (!nearLip && flagged)
                            strayFlags++;
                    }
                }
            }
            Console.WriteLine($"      WaterFlags.FallNear over {fallColumns:N0} columns round {network.Falls.Length} lips: within 128 of a lip and NOT flagged {unflagged} [gate 0], outside every lip's reach and "
                + $"flagged {strayFlags} [gate 0]");
            if (unflagged > 0 || strayFlags > 0)
                ok = false;

            // These floors fail the seed when too few shared cells, columns, clearances, probes or
            // fall columns were seen.
            if (crowded.Count < 4 || columns < 50000 || clearances < 100 || probed < 100 || network.Falls.Length < 1 || fallColumns < 5000)
            {
                Console.WriteLine($"      TOO LITTLE TO MEAN ANYTHING: {crowded.Count} shared cells, {columns:N0} columns walked, {clearances} clearances, {probed} radius columns, {network.Falls.Length} falls over {fallColumns:N0} columns");
                ok = false;
            }
        }
        return ok;
    }

    // The fixture search: the first two candidate seeds with enough sea-bound mouths of each kind are walked, and
    // every mouth walked must open into the sea.
    static bool AssertMouthWalk()
    {
        // A fresh Guid keeps each run's scratch directory apart from any other's.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_rn17_fixture_" + Guid.NewGuid().ToString());
        // The current overrides are saved so the finally block can put them back.
        string settlementsOverride = Paths.SettlementsOverride;
        string structuresOverride = Paths.StructuresOverride;
        try
        {
            // Each override is set before its Reset, and the finally block repeats the same pairs
            // in the same order with the saved values.
            Paths.SettlementsOverride = Path.Combine(scratch, "no_layouts");
            SettlementLayouts.Reset();
            Paths.StructuresOverride = Path.Combine(scratch, "structures");
            StructureLibrary.Reset();
            PoiDatabase pois = new PoiDatabase(Path.Combine(scratch, "pois"));
            pois.Load();
            DungeonRoomDatabase rooms = new DungeonRoomDatabase(Path.Combine(scratch, "rooms"));
            rooms.Load();
            DungeonDatabase dungeons = new DungeonDatabase(Path.Combine(scratch, "dungeons"));
            dungeons.Load();
            PoiPlacementSource.UseOverride(pois);
            DungeonLibrary.UseOverride(rooms, dungeons);

            bool ok = true;
            List<int> walkedSeeds = new();
            // The search walks candidates in order and stops once two seeds have qualified.
            foreach (int seed in MouthSeedCandidates)
            {
                if (walkedSeeds.Count == 2)
                    break;
                Stopwatch clock = Stopwatch.StartNew();
                TerrainGenerator generator = new TerrainGenerator(seed);
                RingsSnapshot rings = WorldRings.Snapshot;
                Drainage drainage = DrainageCache.Get(generator, rings, generator.NetworkLandform);
                RiverNetwork network = RiverNetworkCache.BuildUncached(drainage, generator, rings, 0, SitingContext.NoLayouts);
                List<MouthWalk.MouthCase> mouths = MouthWalk.SeaBoundMouths(network, 12000);
                int ocean = mouths.Count(m => m.Kind == MouthWalk.MouthKind.OceanMouth);
                int straits = mouths.Count(m => m.Kind == MouthWalk.MouthKind.Inlet);
                int lagoon = mouths.Count(m => m.Kind == MouthWalk.MouthKind.LagoonArrival);
                // A seed under any per-kind floor is reported and skipped; it does not count
                // towards the two.
                if (ocean < MouthFloorOcean || straits < 8 || lagoon < MouthFloorLagoon)
                {
                    Console.WriteLine($"    seed {seed}: {ocean} ocean mouths, {straits} straits, {lagoon} rivers into a lagoon inside "
                        + $"+/-12000 [floors {MouthFloorOcean} / 8 / {MouthFloorLagoon}] - under the floors, the search moves on");
                    continue;
                }

                walkedSeeds.Add(seed);
                // The network is handed to the generator before the parallel walk starts.
                generator.DrawFrom(network);
                MouthWalk.Outcome[] outcomes = new MouthWalk.Outcome[mouths.Count];
                MouthWalk.ColumnSet shared = new MouthWalk.ColumnSet(generator);
                // Each worker writes only its own slot of outcomes, while all of them share one
                // column set; its chunk count is read after the loop.
                Parallel.For(0, mouths.Count, w => outcomes[w] = MouthWalk.Study(network, mouths[w], out _, shared));
                // Closed mouths are sorted by largest gap, then by kind and id, so the six printed
                // below are the worst in a stable order.
                List<MouthWalk.Outcome> closed = outcomes.Where(o => !o.Opens).OrderByDescending(o => o.Gap).ThenBy(o => o.Mouth.Kind).ThenBy(o => o.Mouth.Id).ToList();

                int Walked(MouthWalk.MouthKind kind) => outcomes.Count(o => o.Mouth.Kind == kind);
                int Opened(MouthWalk.MouthKind kind) => outcomes.Count(o => o.Mouth.Kind == kind && o.Opens);

                int walkedOcean = Walked(MouthWalk.MouthKind.OceanMouth);
                int walkedStraits = Walked(MouthWalk.MouthKind.Inlet);
                int walkedLagoon = Walked(MouthWalk.MouthKind.LagoonArrival);
                Console.WriteLine($"    seed {seed}: walked {walkedOcean} ocean mouths, {walkedStraits} lagoon straits and {walkedLagoon} rivers into a lagoon inside "
                    + $"+/-12000 [floors {MouthFloorOcean} / 8 / {MouthFloorLagoon}] in {shared.ChunksGenerated} "
                    + "generated chunks, " + $"{clock.Elapsed.TotalSeconds:0.0} s");
                Console.WriteLine($"      open into the sea: {Opened(MouthWalk.MouthKind.OceanMouth)} / {Opened(MouthWalk.MouthKind.Inlet)} / {Opened(MouthWalk.MouthKind.LagoonArrival)}; closed {closed.Count} [gate 0] - stopped short {closed.Count(o => o.Gap > 0)}, "
                    + $"no channel water to start from {closed.Count(o => o.NoChannelWater)}, no open sea within reach {closed.Count(o => o.NoOcean)}");
                foreach (MouthWalk.Outcome o in closed.Take(6))
                {
                    // The reasons are checked in order: no channel water first, then no open sea,
                    // and otherwise the gap with its first solid column.
                    string why = o.NoChannelWater
                        ? "no Water on its channel's last run"
                        : o.NoOcean
                            ? "no open sea within the walk's reach"
                            : $"GAP {o.Gap} voxel(s){(o.LipSteps > 0 ? $", {o.LipSteps} of them a lip" : "")}, first at " + $"({o.GapColumns[0].X},{o.GapColumns[0].Z}) solid to y {o.GapColumns[0].SolidTop}";
                    Console.WriteLine($"      CLOSED: {o.Mouth.Kind} {o.Mouth.Id} ending ({o.Mouth.EndX:0},{o.Mouth.EndZ:0}): {why}");
                }
                if (closed.Count > 0)
                    ok = false;
                // The floors are checked again on the walked outcomes, one per mouth found.
                if (walkedOcean < MouthFloorOcean || walkedStraits < 8 || walkedLagoon < MouthFloorLagoon)
                {
                    Console.WriteLine($"      TOO FEW MOUTHS WALKED on seed {seed} to mean anything");
                    ok = false;
                }
            }
            Console.WriteLine($"    fixture search (RN17: >= {MouthFloorOcean} / 8 / {MouthFloorLagoon} sea-bound mouths inside "
                + $"+/-12000): walked {string.Join(", ", walkedSeeds)} from {string.Join(", ", MouthSeedCandidates)}");
            // Fewer than two qualifying seeds fails the whole check.
            if (walkedSeeds.Count < 2)
            {
                Console.WriteLine("      NO TWO CANDIDATE SEEDS HOLD ENOUGH MOUTHS - the check walked too little to mean anything");
                ok = false;
            }
            return ok;
        }
        finally
        {
            // This runs even if a walk throws: the sources are cleared with null and each path is
            // restored before its Reset.
            PoiPlacementSource.UseOverride(null);
            DungeonLibrary.UseOverride(null, null);
            Paths.SettlementsOverride = settlementsOverride;
            SettlementLayouts.Reset();
            Paths.StructuresOverride = structuresOverride;
            StructureLibrary.Reset();
            // Failing to delete the scratch directory is ignored, so cleanup can neither throw nor
            // change the result.
            try
            {
                if (Directory.Exists(scratch))
                    Directory.Delete(scratch, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    // A dungeon pad claims its own columns and lets their water fall to sea level; a column well outside it is
    // left alone.
    static bool AssertPadClaimsWater()
    {
        // The pad spans 7 × 7 columns (-3 to 3) and is 10 high.
        DungeonLayout layout = new DungeonLayout { MinX = -3, MaxX = 3, MinZ = -3, MaxZ = 3, MinY = 0, MaxY = 10 };
        // The centre probe passes ShapeColumn the same pair of arguments the pad was built with;
        // the outside probe changes only the first of them, to 1023.
        DungeonFeature pad = new DungeonFeature(new DungeonBlueprint { Id = "probe_pad_water", Name = "Pad probe", Tier = 1 }, layout, ShoreTakenFloor, ShoreTakenFloor, 100, false, false, null, null);
        // Height and water both start at 130, well above 92, so a fall to sea level shows up.
        ColumnShape centre = new ColumnShape { Height = 130, WaterLevel = 130 };
        if (!pad.ShapeColumn(ShoreTakenFloor, ShoreTakenFloor, ref centre))
        {
            Console.WriteLine("    the pad's own centre column was not claimed at all");
            return false;
        }
        if (centre.WaterLevel != 92)
        {
            Console.WriteLine($"    the claimed pad column kept WaterLevel {centre.WaterLevel} instead of falling to SeaLevel 92");
            return false;
        }
        ColumnShape outside = new ColumnShape { Height = 130, WaterLevel = 130 };
        bool claimed = pad.ShapeColumn(1023, ShoreTakenFloor, ref outside);
        // The outside column must be neither claimed nor altered; its water must stay at 130.
        if (claimed || outside.WaterLevel != 130)
        {
            Console.WriteLine($"    a column well outside the pad was touched too (claimed {claimed}, WaterLevel {outside.WaterLevel})");
            return false;
        }
        return true;
    }
}
