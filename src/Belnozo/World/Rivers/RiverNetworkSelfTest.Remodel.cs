// RN7b, moved out of RiverNetworkSelfTest.JunctionWater.cs unchanged: it is written against another water model
// (ChunkCarver, RiverPipeline, BankedWaterTop, WaterSample.Shore, WorldRings.Extent) that the game's
// generator does not have, so this piece stays out of the build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belnozo.World;

namespace Belnozo.World.Rivers
{
    public static partial class RiverNetworkSelfTest
    {
        /// <summary>RN7b: the queries describe the water the published grid holds, checked against the
        /// published bits and nothing else.</summary>
        private static int RunQueryChecks() =>
            Check("RN7b the queries answer the published water: Sample against the bits, RiverWithin against the shore, FallNear at its own reach", () =>
            {
                // ok starts true and each failing column clears it, but the scan carries on, so
                // every failure is printed before the result is returned.
                var ok = true;
                // The four edge neighbours of a column; each grid-wet column is compared with
                // these.
                var fours = new (int X, int Z)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
                var generator = new TerrainGenerator(1);
                generator.PrepareRivers().Wait();
                var network = generator.RiversFor(WorldRings.Snapshot);
                // steps counts neighbours that are grid-dry or at another surface, and dry counts
                // grid-wet columns the true-water walk finds dry; the dry count is bumped inside
                // the neighbour loop, once per neighbour.
                long steps = 0; long dry = 0;
                var lowestWet = 0;
                var everStepped = new HashSet<(int A, int B)>();
                long wetBlocks = 0; long sandyCushions = 0;
                var (ox, oz) = WorldRings.Snapshot.Metres;
                // Every chunk of the ring extent is visited, but only five columns in each are
                // sampled: the four corners and (7,7). For example, chunk (2,1) samples x from
                // ox+32 to ox+47.
                for (var cz = 0; cz < WorldRings.Extent; cz++)
                    for (var cx = 0; cx < WorldRings.Extent; cx++)
                        foreach (var (lx, lz) in new[] { (0, 0), (0, 15), (15, 0), (15, 15), (7, 7) })
                        {
                            var bx = ox + cx * 16 + lx; var bz = oz + cz * 16 + lz;
                            // Columns whose second Surface value is at or under BeachCeiling are
                            // passed over.
                            if (generator.Surface(bx, bz)[1] <= Terrain.BeachCeiling) continue;
                            var a = network.Sample(bx, bz);
                            // Only grid-wet columns go on: a negative clearance and a surface of
                            // zero or more.
                            if (a.Clearance >= 0f || a.Surface < 0) continue;
                            // top is the waterline with the land test applied. lowest, two steps
                            // on, is the same call with false, and their largest difference must
                            // reach 20 at the end.
                            var top = Voxels.WaterlineBy(bx, bz, a.Surface, generator.BedHeight(bx, bz),
                                generator.LandformForRivers(bx, bz, WorldRings.Snapshot).Class == LandformClass.Land);
                            // Columns that report a sandy cushion are counted apart and take no
                            // further checks.
                            if (ChunkCarver.SandyCushionReferenced(generator, bx, bz, top, a.Surface))
                            { sandyCushions++; continue; }
                            wetBlocks++;
                            var lowest = Voxels.WaterlineBy(bx, bz, a.Surface, generator.BedHeight(bx, bz), false);
                            lowestWet = Math.Max(lowestWet, lowest - top);
                            // The flow must be a unit vector within a tenth. For example, (0.6,
                            // 0.8) has length 1.0 and passes, while (0.5, 0.5) has length 0.71 and
                            // fails.
                            var len = MathF.Sqrt(a.FlowX * a.FlowX + a.FlowZ * a.FlowZ);
                            if (len < 0.9f || len > 1.1f) { Console.WriteLine($"      RN7b: flow at ({bx},{bz}) (shore {a.Shore}) is {len:F3}"); ok = false; }
                            foreach (var (nx, nz) in fours)
                            {
                                var nbx = bx + nx; var nbz = bz + nz;
                                var beside = network.Sample(nbx, nbz);
                                // A step is a neighbour that is dry on the grid or stands at
                                // another surface.
                                if (beside.Clearance < 0f || beside.Surface != a.Surface)
                                {
                                    steps++;
                                    // The pair is stored with the smaller segment first, so
                                    // segments 5 and 3 or 3 and 5 make one entry.
                                    everStepped.Add(a.Segment < beside.Segment ? (a.Segment, beside.Segment) : (beside.Segment, a.Segment));
                                    // Inside one segment, a still-water column beside a neighbour
                                    // of lower clearance is reported as having no edge.
                                    if (beside.Clearance < a.Clearance && a.Segment == beside.Segment
                                        && RiverPipeline.StillWater(a.Flags))
                                    { Console.WriteLine($"      RN7b: ({bx},{bz}) has no edge, tied with nothing beside it"); ok = false; }
                                }
                                if (!ChunkCarver.TrueWaterAt(generator, bx, bz, out _).IsWater)
                                {
                                    dry++;
                                    if (ok) Console.WriteLine($"      RN7b: ({bx},{bz}) grid-wet but the true-wet walk finds nothing");
                                    var depth = generator.BankedWaterTop(bx, bz, ChunkCarver.SurfaceHeight(generator, bx, bz));
                                    // Only water banked more than one block under the grid surface
                                    // needs wet water one flow step downstream.
                                    if (depth < a.Surface - 1)
                                    {
                                        var below = network.Sample(bx + a.FlowX, bz + a.FlowZ);
                                        if (!(below.Surface >= 0 && below.Clearance < 0f))
                                        {
                                            Console.WriteLine($"      RN7b: ({bx},{bz}) banks {depth} below its level {a.Surface} with no wet water below it");
                                            ok = false;
                                        }
                                    }
                                }                                    }
                            // Deep water, at a clearance of -64 or less, gets the reach check.
                            if (a.Clearance <= -64f)
                            {
                                if (network.Sample(bx + a.FlowX, bz + a.FlowZ).Surface != a.Surface) continue;
                                // Downstream at the same level but in another segment, the column
                                // fails when its first and last reach are the same.
                                if (network.Sample(bx + a.FlowX, bz + a.FlowZ).Segment != a.Segment)
                                {
                                    if (a.ReachFirst == a.ReachLast)
                                    {
                                        Console.WriteLine($"      RN7b: ({bx},{bz}) below its reach across a level step, with its own reach unchanged at {a.ReachFirst} (measurement order)");
                                        ok = false;
                                    }
                                    continue;
                                }
                            }
                        }
                Console.WriteLine($"    RN7b: {wetBlocks} grid-wet blocks set against their leg; {sandyCushions} holding a sandy cushion instead (its column standing on the rock the sandy cushion does *** over); {steps} of them step against a grid-dry neighbour, {dry} of them bank under the remodel's own margin, {everStepped.Count} segment pairs (gate 0)");
                // Any single grid-wet column the walk finds dry fails the whole check.
                if (dry > 0) ok = false;
                // With under 5000 wet blocks, or no column more than 19 blocks deep under its top,
                // the run is treated as too little to judge and fails.
                if (wetBlocks < 5000 || lowestWet < 20)
                { Console.WriteLine("      TOO LITTLE TO MEAN ANYTHING: too few wet blocks, or never deeper than the remodel's own margin"); ok = false; }
                return ok;
            });

    }
}
