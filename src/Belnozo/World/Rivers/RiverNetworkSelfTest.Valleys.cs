/*
 * Runs three river-valley checks through Check and returns the sum of what they return. Each
 * check, for every seed in LakeRimSeeds, builds a river network from cached drainage, draws it
 * into a fresh TerrainGenerator, and judges it twice: once against the network's own model (banks,
 * falls, fall windows), then against real generated chunks read back near the origin. Settlement,
 * structure, POI and dungeon sources are global state. Each check points them at a fresh temp
 * directory before generating, and its finally block restores them, so the set-up must come before
 * any generation. Each check prints its tallies with their bounds and floors, and fails on any
 * breach or on a sample below its floor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

public static partial class RiverNetworkSelfTest
{
    /// <summary>
    /// All three Check calls are joined with +, so each one runs in turn, and a failing check does
    /// not stop the next.
    /// </summary>
    private static int RunValleyChecks()
    {
        int failed = 0;
        // RN19: a bank beside a river is judged off the carve's profile, then read back off real
        //   generated chunks near the origin.
        failed += Check("RN19 a river valley in terraced country grades to its water, it is not walled and not " +
            "trenched: from the water's edge a bank's first column stands no more than 2 over what the " +
            "water near it needs, it climbs no more than 3 a column to the first level ground, and nowhere " +
            "past its first column drops more than 3 the land does not - and within 12 of a fall's lip, " +
            "where the bank is the fall's own face, steps no more than 5 - swept over every drawn channel of " +
            "three seeds, read back in real generated chunks (ruling R11)", () =>
        {
            // A confined library, a fresh source and a chunk table scoped to this check: without
            //   this the derivation draws the library the developer's menu has open.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_rn19_fixture_" + Guid.NewGuid());
            // The current overrides are saved first, so the finally block can put them back
            // whatever the check returns or throws.
            string savedSettlements = Paths.SettlementsOverride;
            string savedStructures = Paths.StructuresOverride;
            try
            {
                // The directory name carries a fresh Guid, so no other run's files can be read.
                // Each Reset comes after its path changes, and again after the path is restored in
                // finally, which keeps the library matched to the path in force.
                Paths.SettlementsOverride = Path.Combine(dir, "no_layouts");
                SettlementLayouts.Reset();
                Paths.StructuresOverride = Path.Combine(dir, "structures");
                StructureLibrary.Reset();
                var source = new PoiDatabase(Path.Combine(dir, "pois"));
                source.Load();
                var dungeonRooms = new DungeonRoomDatabase(Path.Combine(dir, "rooms"));
                dungeonRooms.Load();
                var dungeons = new DungeonDatabase(Path.Combine(dir, "dungeons"));
                dungeons.Load();
                // The fixture sources stay installed for every seed below; the finally block
                // clears them with null.
                PoiPlacementSource.UseOverride(source);
                DungeonLibrary.UseOverride(dungeonRooms, dungeons);

                bool ok = true;
                // Totals over all seeds. They are long because the judged-bank floor alone is
                // 200,000.
                long banks = 0, over = 0, hard = 0, atLip = 0, lipOver = 0;
                // Chunk-side tallies: banks read back, those that matched the carve and held the
                // bounds, those that were lip banks, and those skipped because the ground was
                // re-shaped.
                int chunkBanks = 0, chunkAgreed = 0, chunkReshaped = 0, chunkLip = 0;
                string firstOver = "";
                // One chunk table is shared across every seed, so its key carries an int beside
                // the chunk position. ReadChunkGround fills and reuses it.
                var chunks = new Dictionary<(int, ChunkPos), Chunk>();
                foreach (int seed in LakeRimSeeds)
                {
                    var generator = new TerrainGenerator(seed);
                    var rings = WorldRings.Snapshot;
                    // BuildUncached gives each seed a network of its own; nothing is reused from
                    // another seed or check.
                    RiverNetwork network = RiverNetworkCache.BuildUncached(
                        DrainageCache.Get(generator, rings, generator.NetworkLandform),
                        generator, rings, 0, SitingContext.NoLayouts);
                    // Every height and chunk read below is taken after the network has been drawn
                    // into the generator.
                    generator.DrawFrom(network);
                    // The gather reach stops one lattice spacing short of the lattice's half
                    // extent. For example, a half extent of 4096 with a spacing of 64 gives 4032.
                    int reach = network.Lattice.HalfExtent - network.Lattice.Spacing;
                    // offGround counts the readings left out; the console line names them as coast
                    // strip, mountain or sump.
                    List<ValleyReport.Reading> reads =
                        ValleyReport.Gather(generator, network, rings, reach, out int offGround);
                    // Judged and LipBanks split the same readings into two (Reading, Bank) lists.
                    // The lip list is held to the looser lip bound.
                    var judged = ValleyReport.Judged(reads);
                    var lipBanks = ValleyReport.LipBanks(reads);
                    long seedOver = 0, seedLipOver = 0;
                    // These maxima start at int.MinValue so that the first bank sets them. A seed
                    // with no banks prints int.MinValue.
                    int largestFirst = int.MinValue, largestClimb = int.MinValue,
                        largestDrop = int.MinValue, largestLip = int.MinValue;
                    string firstBound = "";
                    // Both lists go through one loop, and a flag picks the bound set, so the two
                    // sweeps share their tallies and their first-offender text.
                    foreach (var (sweep, lipSweep) in new (List<(ValleyReport.Reading, ValleyReport.Bank)>, bool)[]
                        { (judged, false), (lipBanks, true) })
                    {
                        foreach (var (reading, bank) in sweep)
                        {
                            int firstExcess = bank.FirstExcess;
                            int climb = ValleyReport.Bank.Climb(bank.Ground);
                            int drop = ValleyReport.Bank.Drop(bank.Ground, bank.Land);
                            // On the lip sweep, climb and drop share a single bound of 5, so the
                            // larger of the two is tracked. Off the lip, each has its own bound of
                            // 3 and is tracked on its own.
                            if (lipSweep) largestLip = Math.Max(largestLip, Math.Max(climb, drop));
                            else { largestClimb = Math.Max(largestClimb, climb); largestDrop = Math.Max(largestDrop, drop); }
                            // The first-column excess is tracked over both sweeps, since its bound
                            // of 2 holds at a lip as well.
                            largestFirst = Math.Max(largestFirst, firstExcess);
                            // WithinBounds gets the lipSweep flag, so a lip bank is tested against
                            // the lip bound rather than the ordinary ones.
                            if (!ValleyReport.WithinBounds(bank, lipSweep))
                            {
                                if (lipSweep) seedLipOver++; else seedOver++;
                                // Only the first bank out of bounds in each seed is described; the
                                // rest are only counted.
                                if (firstBound.Length == 0)
                                {
                                    string lipNote = lipSweep ? $", {reading.LipDistance:0} from a lip" : "";
                                    firstBound = $"the bank at ({bank.X0},{bank.Z0}) beside water at " +
                                        $"{reading.Water}{lipNote}: first " +
                                        $"column {firstExcess} over its water's need, climb {climb}, " +
                                        $"drop {drop}" +
                                        $", ground {string.Join(' ', bank.Ground)}" +
                                        $", land {string.Join(' ', bank.Land)}";
                                }
                            }
                        }
                    }
                    // HARD banks come from the judged list only. Lip banks are never counted as
                    // hard.
                    var hardBanks = judged.Where(p => p.Item2.Hard).ToList();
                    banks += judged.Count;
                    over += seedOver;
                    hard += hardBanks.Count;
                    atLip += lipBanks.Count;
                    lipOver += seedLipOver;

                    Console.WriteLine($"    seed {seed}: {reads.Count:N0} reaches read " +
                        $"({offGround:N0} left out as coast strip, mountain or sump), " +
                        $"{judged.Count:N0} banks judged, {hardBanks.Count:N0} of them HARD; " +
                        $"OVER THE BOUNDS {seedOver:N0} [gate 0] (the largest first column " +
                        $"{largestFirst} [bound 2], " +
                        $"climb {largestClimb} [bound 3], " +
                        $"drop {largestDrop} [bound 3]); " +
                        $"at a lip {lipBanks.Count:N0} banks, OVER {seedLipOver:N0} [gate 0] " +
                        $"(the largest climb or drop {largestLip} [bound 5])" +
                        (firstBound.Length > 0 ? " - first: " + firstBound : ""));
                    // firstOver keeps only the earliest offender across all seeds. A later seed's
                    // bank shows only if no earlier seed had one.
                    if (firstBound.Length > 0 && firstOver.Length == 0) firstOver = $"seed {seed}: {firstBound}";

                    // The same property, in real chunks: the hard banks and the lip banks nearest
                    //   the origin, each column read back and held against the carve's own ground.
                    var chunkReads = NearOrigin(hardBanks
                            .Where(p => Math.Abs(p.Item2.X0) < 12000 && Math.Abs(p.Item2.Z0) < 12000)
                            .OrderBy(p => p.Item2.X0).ThenBy(p => p.Item2.Z0),
                            p => (p.Item2.X0, p.Item2.Z0), 24, 64)
                        .Select(p => (p.Item1, p.Item2, false))
                        .Concat(NearOrigin(lipBanks
                                .Where(p => Math.Abs(p.Item2.X0) < 12000 && Math.Abs(p.Item2.Z0) < 12000)
                                .OrderBy(p => p.Item2.X0).ThenBy(p => p.Item2.Z0),
                                p => (p.Item2.X0, p.Item2.Z0), 8, 64)
                            .Select(p => (p.Item1, p.Item2, true)))
                        .ToList();
                    // Lip banks are tagged true here, so the read-back uses the lip bounds for
                    // them.
                    foreach (var (reading, bank, lipRead) in chunkReads)
                    {
                        // A bank is skipped when the generator's height at any of its columns
                        // differs from the carve's ground. A feature has then re-shaped it, and
                        // the carve's profile no longer describes it.
                        bool reshaped = false;
                        for (int i = 0; i <= MouthFloorLagoon && !reshaped; i++)
                            reshaped = generator.GetHeight(bank.Xs[i], bank.Zs[i]) != bank.Ground[i + 1];
                        if (reshaped)
                        {
                            chunkReshaped++;
                            continue;
                        }
                        chunkBanks++;
                        if (lipRead) chunkLip++;
                        var read = new int[14];
                        read[0] = reading.Water;
                        bool agreed = true;
                        for (int i = 0; i <= MouthFloorLagoon; i++)
                        {
                            // ReadChunkGround answers from real chunks. int.MinValue marks a
                            // column it could not read, and the failure text prints it as "?".
                            read[i + 1] = ReadChunkGround(chunks, generator, bank.Xs[i], bank.Zs[i], bank.Ground[i + 1]);
                            if (read[i + 1] != bank.Ground[i + 1]) agreed = false;
                        }
                        // A bank holds only if every column was read and the read-back profile
                        // passes the same WithinBounds test with the carve's land and floor.
                        bool held = read.All(h => h != int.MinValue) &&
                            ValleyReport.WithinBounds(read, bank.Land, bank.Floor, lipRead);
                        // A bank that fails is reported only when no failure text exists yet, so
                        // one line names at most one case.
                        if (agreed && held) chunkAgreed++;
                        else if (firstOver.Length == 0)
                            firstOver = $"seed {seed}: a real chunk's bank at ({bank.X0},{bank.Z0})" +
                                $"{(lipRead ? " at a lip" : "")} reads " +
                                $"{string.Join(' ', read.Select(h => h == int.MinValue ? "?" : h.ToString()))} " +
                                $"where the carve named {string.Join(' ', bank.Ground)}";
                    }
                }
                Console.WriteLine($"    {banks:N0} banks judged over {LakeRimSeeds.Length} seeds " +
                    $"[floor 200,000], {hard:N0} of them HARD [floor 10,000]: " +
                    $"OVER THE BOUNDS {over:N0} [gate 0]; " +
                    $"{atLip:N0} banks at a lip [floor 3,000]: OVER {lipOver:N0} [gate 0]; " +
                    $"{chunkAgreed} of {chunkBanks} read back from real chunks agreed " +
                    $"with the carve and held the bounds [floor 20], {chunkLip} of them at a lip " +
                    $"[floor 12] ({chunkReshaped} left out where a feature re-shaped the ground)" +
                    (firstOver.Length > 0 ? " - " + firstOver : ""));
                // The gate: a single bank over the bounds, at a lip or not, or a single chunk bank
                // that disagreed, fails the check.
                if (over > 0 || lipOver > 0L || chunkAgreed < chunkBanks) ok = false;
                // The floors keep a run that judged too few banks from passing vacuously.
                // chunkBanks is held to MouthFloorOcean and chunkLip to MouthFloorLagoon.
                if (banks < 200000 || hard < 10000 || atLip < 3000 ||
                    chunkBanks < MouthFloorOcean || chunkLip < MouthFloorLagoon)
                {
                    Console.WriteLine($"      TOO LITTLE TO MEAN ANYTHING: {banks} banks judged, {hard} hard, " +
                        $"{atLip} at a lip, {chunkBanks} read back, {chunkLip} of them at a lip");
                    ok = false;
                }
                return ok;
            }
            finally
            {
                // Teardown undoes the set-up: the source overrides are cleared, then each path is
                // restored and its library reset against it.
                PoiPlacementSource.UseOverride((PoiDatabase?)null);
                DungeonLibrary.UseOverride(null, null);
                Paths.SettlementsOverride = savedSettlements;
                SettlementLayouts.Reset();
                Paths.StructuresOverride = savedStructures;
                StructureLibrary.Reset();
                // IO and access errors while deleting the temp directory are swallowed, so cleanup
                // cannot replace the check's result with an exception.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }) + Check("RN19b no staircase of falls on a bluff: no course carries more than two falls in " +
            "any 128 voxels, and in real generated chunks the water along each course through a lip - " +
            "64 voxels above it to 64 below - drops in no more than two cascades, the lip's own " +
            "carrying at least 80% of the fall's height - on the drawn network of three seeds " +
            "(ruling R11)", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_rn19b_fixture_" + Guid.NewGuid());
            string savedSettlements = Paths.SettlementsOverride;
            string savedStructures = Paths.StructuresOverride;
            try
            {
                Paths.SettlementsOverride = Path.Combine(dir, "no_layouts");
                SettlementLayouts.Reset();
                Paths.StructuresOverride = Path.Combine(dir, "structures");
                StructureLibrary.Reset();
                var source = new PoiDatabase(Path.Combine(dir, "pois"));
                source.Load();
                var dungeonRooms = new DungeonRoomDatabase(Path.Combine(dir, "rooms"));
                dungeonRooms.Load();
                var dungeons = new DungeonDatabase(Path.Combine(dir, "dungeons"));
                dungeons.Load();
                PoiPlacementSource.UseOverride(source);
                DungeonLibrary.UseOverride(dungeonRooms, dungeons);
                bool ok = true;
                // crowding counts falls that start a 128-voxel window holding three or more falls
                // of the same course.
                long totalFalls = 0, crowding = 0;
                int readBack = 0, clean = 0, leftOut = 0, mostCascades = 0;
                string firstStair = "";
                var chunks = new Dictionary<(int, ChunkPos), Chunk>();
                foreach (int seed in LakeRimSeeds)
                {
                    var generator = new TerrainGenerator(seed);
                    var rings = WorldRings.Snapshot;
                    RiverNetwork network = RiverNetworkCache.BuildUncached(
                        DrainageCache.Get(generator, rings, generator.NetworkLandform),
                        generator, rings, 0, SitingContext.NoLayouts);
                    generator.DrawFrom(network);
                    long seedCrowding = 0;
                    // Falls are grouped by course and ordered by Top, highest first, with X as the
                    // tie-break. This puts them in descending order of height along the course.
                    foreach (var course in network.Falls.GroupBy(f => f.Course))
                    {
                        var inOrder = course.OrderByDescending(f => f.Top)
                            .ThenBy(f => f.X).ToList();
                        // From each fall, straight-line gaps to the following falls are added up
                        // until the total passes 128. For example, gaps of 60 and 70 give 130 at
                        // the third fall, so the window holds two; gaps of 60 and 60 hold three
                        // and count as crowding.
                        for (int i = 0; i < inOrder.Count; i++)
                        {
                            int inWindow = 1;
                            float along = 0f;
                            for (int j = i + 1; j < inOrder.Count; j++)
                            {
                                along += MathF.Sqrt(Sq(inOrder[j].X - inOrder[j - 1].X) +
                                    Sq(inOrder[j].Z - inOrder[j - 1].Z));
                                if (along > 128f) break;
                                inWindow++;
                            }
                            if (inWindow > 2) seedCrowding++;
                        }
                    }
                    // Every fall is counted toward the floor of 100, including those on courses
                    // with a single fall.
                    totalFalls += network.Falls.Length;
                    crowding += seedCrowding;

                    // The falls read back: up to four chosen by their spacing along the course,
                    //   then up to eight in all nearest the origin.
                    var byCourse = network.Falls.GroupBy(f => f.Course)
                        .ToDictionary(g => g.Key, g => g.ToList());
                    // Picks are capped at 8 per seed: up to 4 by spacing, then the rest filled
                    // from the falls nearest the origin.
                    var picks = new List<RiverFall>();
                    var nearFalls = network.Falls
                        .Where(f => Math.Abs(f.X) < 12000f && Math.Abs(f.Z) < 12000f).ToList();
                    // CourseSpacing pairs each fall with a spacing. Falls whose spacing is
                    // float.MaxValue are dropped, and the tightest spacing comes first, with X and
                    // Z as tie-breaks for a fixed order.
                    foreach (RiverFall fall in nearFalls
                        .Select(f => CourseSpacing(byCourse, f))
                        .Where(p => p.Item2 < float.MaxValue)
                        .OrderBy(p => p.Item2).ThenBy(p => p.Item1.X).ThenBy(p => p.Item1.Z)
                        .Select(p => p.Item1))
                    {
                        if (picks.Count == 4) break;
                        if (IsFreshPick(byCourse, picks, fall)) picks.Add(fall);
                    }
                    // The nearest-origin pass tops up the spacing picks to 8 in all, again only
                    // with falls IsFreshPick accepts.
                    foreach (RiverFall fall in NearOrigin(nearFalls.OrderBy(f => f.X).ThenBy(f => f.Z),
                        f => ((int)f.X, (int)f.Z), 8, 128))
                    {
                        if (picks.Count == 8) break;
                        if (IsFreshPick(byCourse, picks, fall)) picks.Add(fall);
                    }

                    int seedClean = 0, seedRead = 0;
                    foreach (RiverFall fall in picks)
                    {
                        // A fall's start segment is on the same course, carries FallAtStart, and
                        // begins within 0.01 of the fall on both axes.
                        int start = -1;
                        for (int i = 0; i < network.Segments.Length && start < 0; i++)
                        {
                            RiverSegment segment = network.Segments[i];
                            if (segment.Course == fall.Course && (segment.Flags & SegmentFlags.FallAtStart) != 0 &&
                                MathF.Abs(segment.AX - fall.X) < 0.01f && MathF.Abs(segment.AZ - fall.Z) < 0.01f)
                                start = i;
                        }
                        // A fall with no matching segment is counted as left out, not as failed.
                        if (start < 0)
                        {
                            leftOut++;
                            continue;
                        }

                        // The course's centre line, one sample a voxel, 64 above the lip to 64 below.
                        var centre = new List<(float X, float Z, int Arc)>();
                        // Segments up to 8 either side of the start in array order are scanned,
                        // and only those on the fall's course give samples.
                        for (int i = Math.Max(0, start - 8); i <= Math.Min(network.Segments.Length - 1, start + 8); i++)
                        {
                            RiverSegment segment = network.Segments[i];
                            if (segment.Course != fall.Course) continue;
                            float dx = segment.BX - segment.AX;
                            float dz = segment.BZ - segment.AZ;
                            float length = MathF.Sqrt(dx * dx + dz * dz);
                            // A zero-length segment would divide by zero when placing samples, so
                            // it is skipped.
                            if (length < 0.001f) continue;
                            float offset = 0f;
                            // offset is the summed length of the segments between this one and the
                            // start segment, negative upstream. For example, if the two segments
                            // before the start are 20 and 30 long, the earlier one begins at arc
                            // -50.
                            if (i < start)
                            {
                                for (int s = i; s < start; s++)
                                {
                                    RiverSegment step = network.Segments[s];
                                    offset -= MathF.Sqrt(Sq(step.BX - step.AX) + Sq(step.BZ - step.AZ));
                                }
                            }
                            else
                            {
                                for (int s = start; s < i; s++)
                                {
                                    RiverSegment step = network.Segments[s];
                                    offset += MathF.Sqrt(Sq(step.BX - step.AX) + Sq(step.BZ - step.AZ));
                                }
                            }
                            // One sample per voxel of segment length, with its arc rounded. Only
                            // samples within 64 either side of the lip are kept.
                            for (float t = 0f; t < length; t++)
                            {
                                int arc = (int)MathF.Round(offset + t);
                                if (arc >= -64 && arc <= 64)
                                    centre.Add((segment.AX + dx * t / length, segment.AZ + dz * t / length, arc));
                            }
                        }
                        // Sorting by arc puts the samples in order from above the lip to below it,
                        // which the cascade scan depends on.
                        centre = centre.OrderBy(p => p.Arc).ToList();

                        var water = new List<int>();
                        // At least 100 of the up to 129 arc positions must be present for a course
                        // to be read.
                        bool whole = centre.Count >= 100;
                        foreach (var (cx, cz, _) in centre)
                        {
                            if (!whole) break;
                            int x = (int)MathF.Round(cx);
                            int z = (int)MathF.Round(cz);
                            WaterSample sample = network.Sample(x, z);
                            // The course is left out where a sample is not under water in a
                            // channel, or where the ground differs from its natural height. Either
                            // would leave the water line with nothing comparable to measure.
                            if (sample.Clearance >= 0f || (sample.Flags & WaterFlags.Channel) == 0 ||
                                generator.GetHeight(x, z) != generator.NaturalHeight(x, z))
                            {
                                whole = false;
                                break;
                            }
                            // int.MinValue from ReadChunkWater marks water that could not be read,
                            // and the whole course is then left out.
                            int surface = ReadChunkWater(chunks, generator, x, z, sample.Surface);
                            if (surface == int.MinValue)
                            {
                                whole = false;
                                break;
                            }
                            water.Add(surface);
                        }
                        // When a course is kept, water has one entry per centre sample, so the
                        // cascade indices below index centre as well.
                        if (!whole)
                        {
                            leftOut++;
                            continue;
                        }

                        // A cascade: a drop of 4 or more within 6 voxels, runs closer than 6 joined.
                        var cascades = new List<(int From, int To, int Drop)>();
                        // Each window of 6 samples that drops 4 or more marks a cascade. A window
                        // that starts within 6 of the last cascade's end extends it. For example,
                        // windows at 0 and 3 merge into one cascade from 0 to 9.
                        for (int i = 0; i + 6 < water.Count; i++)
                        {
                            if (water[i] - water[i + 6] >= 4)
                            {
                                if (cascades.Count > 0 && i - cascades[cascades.Count - 1].To <= 6)
                                    cascades[cascades.Count - 1] = (cascades[cascades.Count - 1].From, i + 6, 0);
                                else
                                    cascades.Add((i, i + 6, 0));
                            }
                        }
                        // Drops are measured only after merging, from a cascade's first sample to
                        // its last, so a merged run counts as one drop.
                        for (int i = 0; i < cascades.Count; i++)
                            cascades[i] = (cascades[i].From, cascades[i].To,
                                water[cascades[i].From] - water[cascades[i].To]);
                        int height = fall.Top - fall.Bottom;
                        int lipCarrying = 0;
                        // A cascade belongs to the lip when its span overlaps arcs -8 to 8. The
                        // largest such drop is the lip's carrying.
                        foreach (var cascade in cascades)
                        {
                            if (centre[cascade.To].Arc >= -8 && centre[cascade.From].Arc <= 8)
                                lipCarrying = Math.Max(lipCarrying, cascade.Drop);
                        }
                        readBack++;
                        seedRead++;
                        mostCascades = Math.Max(mostCascades, cascades.Count);
                        // The 80% test is done in integers as lipCarrying × 5 ≥ height × 4. A
                        // 10-voxel fall needs 8, since 8 × 5 = 40 ≥ 40.
                        if (cascades.Count <= 2 && lipCarrying * 5 >= height * 4)
                        {
                            clean++;
                            seedClean++;
                        }
                        else if (firstStair.Length == 0)
                        {
                            firstStair = $"seed {seed}: the fall at ({fall.X:0},{fall.Z:0}), {fall.Top} to {fall.Bottom}: " +
                                $"{cascades.Count} cascade(s) in real chunks, the lip's own carrying {lipCarrying} " +
                                $"(cascades at arcs {string.Join(", ", cascades.Select(c => $"{centre[c.From].Arc}..{centre[c.To].Arc} falls {c.Drop}"))})";
                        }
                    }
                    Console.WriteLine($"    seed {seed}: {network.Falls.Length} falls; with 3 or more in 128 voxels " +
                        $"of course {seedCrowding} [gate 0]; {seedClean} of {seedRead} read from real chunks are " +
                        "one or two cascades with the fall in one of them");
                }
                Console.WriteLine($"    {totalFalls} falls over {LakeRimSeeds.Length} seeds [floor 100]: " +
                    $"crowded {crowding} [gate 0]; {clean} of {readBack} read back held [floor 6], " +
                    $"at most {mostCascades} cascade(s) on one ({leftOut} left out)" +
                    (firstStair.Length > 0 ? " - " + firstStair : ""));
                // A single crowded fall, or a single read-back fall that is not clean, fails the
                // check. Falls left out count toward neither.
                if (crowding > 0 || clean < readBack) ok = false;
                if (totalFalls < 100 || readBack < 6)
                {
                    Console.WriteLine($"      TOO LITTLE TO MEAN ANYTHING: {totalFalls} falls, {readBack} read back");
                    ok = false;
                }
                return ok;
            }
            finally
            {
                PoiPlacementSource.UseOverride((PoiDatabase?)null);
                DungeonLibrary.UseOverride(null, null);
                Paths.SettlementsOverride = savedSettlements;
                SettlementLayouts.Reset();
                Paths.StructuresOverride = savedStructures;
                StructureLibrary.Reset();
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }) + Check("RN19c a river is never carried in a trough: in real generated chunks round the terraced " +
            "falls nearest the origin, no bank within 3 of river water stands 4 or more under the water " +
            "beside it - the reach above the lip, the chute and the pool alike - on the drawn network of " +
            "three seeds (ruling R11)", () =>
        {
            // Every terraced fall near the origin has its window read in real generated chunks,
            //   each bank near the water held against the water beside it.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_rn19c_fixture_" + Guid.NewGuid());
            string savedSettlements = Paths.SettlementsOverride;
            string savedStructures = Paths.StructuresOverride;
            try
            {
                Paths.SettlementsOverride = Path.Combine(dir, "no_layouts");
                SettlementLayouts.Reset();
                Paths.StructuresOverride = Path.Combine(dir, "structures");
                StructureLibrary.Reset();
                var source = new PoiDatabase(Path.Combine(dir, "pois"));
                source.Load();
                var dungeonRooms = new DungeonRoomDatabase(Path.Combine(dir, "rooms"));
                dungeonRooms.Load();
                var dungeons = new DungeonDatabase(Path.Combine(dir, "dungeons"));
                dungeons.Load();
                PoiPlacementSource.UseOverride(source);
                DungeonLibrary.UseOverride(dungeonRooms, dungeons);
                bool ok = true;
                // perched is the gate. Fins and the other left-out tallies are only reported.
                int falls = 0, tall = 0, judged = 0, perched = 0, fins = 0;
                int leftCrisp = 0, leftReshaped = 0, leftLowLand = 0;
                string firstPerched = "";
                foreach (int seed in LakeRimSeeds)
                {
                    var generator = new TerrainGenerator(seed);
                    var rings = WorldRings.Snapshot;
                    Drainage drainage = DrainageCache.Get(generator, rings, generator.NetworkLandform);
                    RiverNetwork network = RiverNetworkCache.BuildUncached(
                        drainage, generator, rings, 0, SitingContext.NoLayouts);
                    generator.DrawFrom(network);
                    // Only falls that IsTerracedFall accepts, within 12000 of the origin on each
                    // axis, are candidates. They are ordered by X then Z before NearOrigin picks
                    // among them.
                    List<RiverFall> picks = NearOrigin(network.Falls
                            .Where(f => Math.Abs(f.X) < 12000f && Math.Abs(f.Z) < 12000f &&
                                ValleyReport.IsTerracedFall(generator, network, rings, in f))
                            .OrderBy(f => f.X).ThenBy(f => f.Z),
                        f => ((int)MathF.Floor(f.X), (int)MathF.Floor(f.Z)), MouthFloorLagoon, 128);
                    // Each pick writes only its own slot, so the parallel reads never share an
                    // output. The tally then walks the windows in pick order, whatever order they
                    // finished in.
                    var windows = new ValleyReport.FallWindow[picks.Count];
                    Parallel.For(0, picks.Count, i =>
                    {
                        RiverFall fall = picks[i];
                        windows[i] = ValleyReport.ReadFallWindow(generator, network, rings, in fall);
                    });
                    foreach (ValleyReport.FallWindow window in windows)
                    {
                        falls++;
                        // tall counts falls of 8 or more from top to bottom, held to a floor of
                        // 11.
                        if (window.Fall.Top - window.Fall.Bottom >= 8) tall++;
                        judged += window.Judged;
                        perched += window.Perched;
                        fins += window.Fins;
                        leftCrisp += window.LeftOutCrisp;
                        leftReshaped += window.LeftOutReshaped;
                        leftLowLand += window.LeftOutLowLand;
                        // Only the first window with a perched bank is described, in seed and pick
                        // order.
                        if (window.Perched > 0 && firstPerched.Length == 0)
                            firstPerched = $"seed {seed}: the fall at ({window.Fall.X:0},{window.Fall.Z:0}), " +
                                $"{window.Fall.Top} to {window.Fall.Bottom}: {window.Perched} perched banks, " +
                                $"the worst {window.Worst}";
                    }
                    Console.WriteLine($"    seed {seed}: {windows.Length} terraced falls read in real chunks " +
                        $"({windows.Count(w => w.Fall.Top - w.Fall.Bottom >= 8)} of 8 or more); " +
                        $"{windows.Sum(w => w.Judged):N0} banks judged, " +
                        $"PERCHED {windows.Sum(w => w.Perched):N0} [gate 0] in {windows.Count(w => w.Perched > 0)} of them; " +
                        "reported: thin walls (a fin: a drop of 4+ behind a bank one or two from the water) " +
                        $"{windows.Sum(w => w.Fins):N0}, " +
                        "banks 4+ under the highest water among those nearest them but not the water beside them " +
                        $"(a chute's flank) {windows.Sum(w => w.UnderUpChute):N0}");
                }
                Console.WriteLine($"    {falls} falls over {LakeRimSeeds.Length} seeds [floor 22], {tall} of them " +
                    $"8 or more [floor 11]; {judged:N0} banks judged [floor 12,000]: " +
                    $"PERCHED {perched:N0} [gate 0], fins {fins:N0}; left out: nearest a crisp river {leftCrisp:N0}, " +
                    $"re-shaped by the fill or a feature {leftReshaped:N0}, " +
                    $"land already under the water {leftLowLand:N0}" +
                    (firstPerched.Length > 0 ? " - " + firstPerched : ""));
                // A single perched bank in any window fails the check.
                if (perched > 0) ok = false;
                // The floors catch a run with too few terraced falls, too few tall ones, or too
                // few banks judged.
                if (falls < 22 || tall < 11 || judged < 12000)
                {
                    Console.WriteLine($"      TOO LITTLE TO MEAN ANYTHING: {falls} falls, {tall} tall, {judged} banks judged");
                    ok = false;
                }
                return ok;
            }
            finally
            {
                PoiPlacementSource.UseOverride((PoiDatabase?)null);
                DungeonLibrary.UseOverride(null, null);
                Paths.SettlementsOverride = savedSettlements;
                SettlementLayouts.Reset();
                Paths.StructuresOverride = savedStructures;
                StructureLibrary.Reset();
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        });
        return failed;
    }
}
