/*
 * Checks a generated river network for water that steps more than two between four-neighbour
 * columns, unless a registered fall is close by. The junction check builds the network for each
 * seed and sweeps a 101x101 window round each tributary's mouth in parallel. It compares only
 * tributary/parent water pairs, then samples a fixed 25x25 fixture on seed 1. The strait check
 * sweeps 65x65 round each inlet's midpoint, then at the listed fixtures compares the query against
 * water tops read from chunks that WaterTopIn generates and caches. Each check merges per-window
 * totals under a lock and fails on any step or on too little data; the remaining helpers measure
 * distances, read lake bits, and probe flags and land heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belnozo.World;

namespace Belnozo.World.Rivers
{
    public static partial class RiverNetworkSelfTest
    {
        /// <summary>
        /// RN5 (water beside water): where a tributary's water meets its parent's, no water stands
        /// more than two above the water beside it, off a registered fall. Every junction in the
        /// world's own network is swept on two seeds, and the review's fixture at (22721,5903) on
        /// seed 1 besides.
        /// </summary>
        private static int RunJunctionWaterCheck() => Check(
            "RN5 (water beside water) a tributary's water meets its parent's: no step over 2 beside it at any junction, off a registered fall - swept round every junction in the world's own network, and at seed 1 (22721,5903)",
            () =>
            {
                // Every failed gate clears this flag, but the loop carries on, so each seed still
                // prints its line.
                var ok = true;
                // The four edge-neighbour offsets. A pair is looked at only from its higher side,
                // so each pair of unequal surfaces is counted once and equal surfaces are never
                // counted.
                var fours = new (int X, int Z)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
                foreach (var seed in new[] { 1, 4242 })
                {
                    var generator = new TerrainGenerator(seed);
                    // Wait blocks until the rivers are prepared, which has to happen before
                    // RiversFor reads them.
                    generator.PrepareRivers().Wait();
                    var network = generator.RiversFor(WorldRings.Snapshot);
                    var d = network.Drainage;
                    var junctionMouths = new Dictionary<int, (float X, float Z)>();
                    foreach (var segment in network.Segments)
                    {
                        // Segments whose Course falls outside Courses are skipped so the index
                        // below cannot throw.
                        if (segment.Course < 0 || segment.Course >= d.Courses.Length) continue;
                        // Later segments of the same course overwrite earlier ones, so a course's
                        // mouth is the B end of its last segment in Segments order.
                        if (d.Courses[segment.Course].ParentCourse >= 0)
                            junctionMouths[segment.Course] = (segment.BX, segment.BZ);
                    }
                    // Sorting by course fixes which junction each parallel index j handles.
                    var junctions = junctionMouths.OrderBy(e => e.Key).ToList();
                    long pairsSeen = 0;
                    var steps = 0; var worst = 0;
                    var stepped = 0; var first = "";
                    var gate = new object();
                    Parallel.For(0, junctions.Count, j =>
                    {
                        var (course, (x, z)) = junctions[j];
                        var parent = d.Courses[course].ParentCourse;
                        // MathF.Round rounds halves to even, so a mouth at (103.5, -7.4) centres
                        // on (104, -7), and the window runs from cx-50 to cx+50.
                        var cx = (int)MathF.Round(x); var cz = (int)MathF.Round(z);
                        long pairs = 0; var localSteps = 0; var localWorst = 0; var localFirst = "";
                        for (var bz = cz - 50; bz <= cz + 50; bz++)
                            for (var bx = cx - 50; bx <= cx + 50; bx++)
                            {
                                var own = network.Sample(bx, bz);
                                // The higher column must have negative Clearance, a surface, a
                                // segment, and no Lake flag.
                                if (own.Clearance >= 0f || own.Surface < 0 || own.Segment < 0
                                    || (own.Flags & WaterFlags.Lake) != 0) continue;
                                foreach (var (nx, nz) in fours)
                                {
                                    var beside = network.Sample(bx + nx, bz + nz);
                                    // The neighbour needs no segment-free or lake test beyond
                                    // having a segment, and it must sit strictly lower than the
                                    // column.
                                    if (beside.Clearance >= 0f || beside.Surface < 0 || beside.Segment < 0
                                        || own.Surface <= beside.Surface) continue;
                                    var mine = network.Segments[own.Segment]; var theirs = network.Segments[beside.Segment];
                                    // Either direction counts: the tributary beside its parent, or
                                    // the parent beside the tributary. Pairs from unrelated
                                    // courses are ignored.
                                    if (!((mine.Course == course && theirs.Course == parent)
                                        || (mine.Course == parent && theirs.Course == course))) continue;
                                    // Every tributary/parent pair is counted, small steps
                                    // included, because this total feeds the 5000 floor below.
                                    pairs++;
                                    // A surface of 127 beside 124 steps 3 and goes on to the fall
                                    // test, while 126 beside 124 stops here.
                                    if (own.Surface - beside.Surface <= 2) continue;
                                    // The pair is excused if either segment is flagged with a fall
                                    // at either end, or if a fall lies within 2 of either column.
                                    if ((mine.Flags & (SegmentFlags.FallAtStart | SegmentFlags.FallAtEnd)) != 0
                                        || (theirs.Flags & (SegmentFlags.FallAtStart | SegmentFlags.FallAtEnd)) != 0
                                        || network.FallWithin(bx, bz, 2f) || network.FallWithin(bx + nx, bz + nz, 2f))
                                        continue;
                                    localSteps++;
                                    localWorst = Math.Max(localWorst, own.Surface - beside.Surface);
                                    // This keeps the first offending column in the window's scan
                                    // order, z outer and x inner.
                                    if (localFirst.Length == 0)
                                        localFirst = $"({bx},{bz}) at {own.Surface} beside ({bx + nx},{bz + nz}) at {beside.Surface}, course {mine.Course} into {parent}";
                                }
                            }
                        // The totals merge under the lock. The worst step and its description are
                        // replaced only when strictly larger, so on a tie the window that merges
                        // first keeps it.
                        lock (gate) { pairsSeen += pairs; steps += localSteps; if (localSteps > 0) stepped++; if (localWorst > worst) { worst = localWorst; first = $"seed {seed}: {localFirst}"; } }
                    });
                    Console.WriteLine($"    seed {seed}: {junctions.Count} junctions swept to 50 voxels, {pairsSeen:N0} tributary/parent water pairs side by side; {steps} of them step over 2 off a fall at {stepped} junction(s) [gate 0]" +
                        (steps > 0 ? $", the worst {worst} - {first}" : ""));
                    if (steps > 0) ok = false;
                    // Too few junctions or fewer than 5000 pairs fail the seed even when no step
                    // was found.
                    if (junctions.Count < StraitFixturePairsFloor || pairsSeen < 5000)
                    { Console.WriteLine("      TOO LITTLE TO MEAN ANYTHING: too few junctions or too little water side by side"); ok = false; }
                    if (seed == 1)
                    {
                        var steppedHere = 0; var pairsHere = 0;
                        // This is a 25x25 window, 12 each way round (22721,5903). It has no course
                        // or lake filter and uses the absolute difference, so each wet pair is
                        // tested from both sides. Only the column's own side is tested for a fall.
                        for (var bz = 5891; bz <= 5915; bz++)
                            for (var bx = 22709; bx <= 22733; bx++)
                            {
                                var own = network.Sample(bx, bz);
                                if (own.Clearance >= 0f || own.Surface < 0) continue;
                                foreach (var (nx, nz) in fours)
                                {
                                    var beside = network.Sample(bx + nx, bz + nz);
                                    if (beside.Clearance >= 0f || beside.Surface < 0) continue;
                                    pairsHere++;
                                    if (Math.Abs(own.Surface - beside.Surface) > 2 && !network.FallWithin(bx, bz, 2f)) steppedHere++;
                                }
                            }
                        Console.WriteLine($"    the fixture, seed 1 round (22721,5903): {pairsHere} wet 4-neighbour pairs in 25x25, {steppedHere} stepping over 2 [gate 0; the review read 121 beside 127-130 there]");
                        // The fixture fails on any step, or when it has fewer wet pairs than
                        // StraitFixturePairsFloor.
                        if (steppedHere > 0 || pairsHere < StraitFixturePairsFloor) ok = false;
                    }
                }
                return ok;
            });

        /// <summary>RN6: any two waters that stand side by side, a river beside a strait it never joins
        /// included, stand no more than two apart off a registered fall. Every strait in the world's own
        /// network is swept, and at the named fixtures the water tops in real generated chunks are set
        /// beside what the query answers there.</summary>
        private static int RunStraitWaterCheck() => Check(
            "any two waters that stand side by side (a river beside a strait it never joins): no step over 2, off a registered fall - swept round every strait in the world's own network, and at the named fixtures",
            () =>
            {
                var ok = true;
                var fours = new (int X, int Z)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
                // The fixture centres for each seed. Seeds missing from this table get only the
                // strait sweep.
                var testedStraits = new Dictionary<int, (int X, int Z)[]>
                {
                    [1] = new[] { (35732, 8192) },
                    [4242] = new[] { (28696, -5124) },
                    [1721463370] = new[] { (-43688, -30304) },
                };
                // The chunk cache outlives the seed loop, so its key carries the seed to keep one
                // seed's chunks from answering for another.
                var chunks = new Dictionary<(int, ChunkPos), Chunk>();
                foreach (var seed in new[] { 1, 4242, 1721463370 })
                {
                    var generator = new TerrainGenerator(seed);
                    generator.PrepareRivers().Wait();
                    var network = generator.RiversFor(WorldRings.Snapshot);
                    var d = network.Drainage;
                    long pairsSeen = 0; var steps = 0; var worst = 0;
                    var straitsSwept = 0; var straitsWithWater = 0;
                    var found = new List<(int Ax, int Az, int Bx, int Bz, int At, int Bt)>();
                    var gate = new object();
                    // Each inlet is swept in its own parallel iteration, and the shared totals are
                    // touched only under gate.
                    Parallel.For(0, d.Inlets.Length, i =>
                    {
                        var inlet = d.Inlets[i];
                        // An inlet's strait runs over its nodes from the lagoon out to the ocean.
                        // One of fewer than two nodes draws no strait water and is neither swept
                        // nor counted.
                        var nodes = d.NodesOf(inlet);
                        if (nodes.Length < 2) return;
                        var a = nodes[0]; var b = nodes[^1];
                        // Node indices are row-major over the lattice's side, and the sweep is
                        // centred on the midpoint of the strait's two ends, 32 voxels each way.
                        const int AccountLand = 32;
                        var ax = d.Lattice.WorldX(a); var az = d.Lattice.WorldZ(a);
                        var bx = d.Lattice.WorldX(b); var bz = d.Lattice.WorldZ(b);
                        // The midpoint uses integer division, which truncates toward zero: ax = -9
                        // and bx = 4 give cx = -5 / 2 = -2.
                        var cx = (ax + bx) / 2; var cz = (az + bz) / 2;
                        long pairs = 0; var localSteps = 0;
                        // This marks whether the window held any wet column at all, which feeds
                        // the with-water count.
                        var localWater = false;
                        for (var z = cz - AccountLand; z <= cz + AccountLand; z++)
                            for (var x = cx - AccountLand; x <= cx + AccountLand; x++)
                            {
                                var wx = network.Sample(x, z);
                                // Unlike the junction check, there is no segment, course or lake
                                // filter here, so any two waters side by side are compared.
                                if (wx.Clearance >= 0f || wx.Surface < 0) continue;
                                localWater = true;
                                foreach (var (nx, nz) in fours)
                                {
                                    var beside = network.Sample(x + nx, z + nz);
                                    if (beside.Clearance >= 0f || beside.Surface < 0
                                        || wx.Surface <= beside.Surface) continue;
                                    pairs++;
                                    if (wx.Surface - beside.Surface <= 2) continue;
                                    // Only a fall within 2 of either column excuses a step here;
                                    // segment fall flags are not consulted.
                                    if (network.FallWithin(x, z, 2f) || network.FallWithin(x + nx, z + nz, 2f)) continue;
                                    localSteps++;
                                }
                            }
                        lock (gate)
                        {
                            pairsSeen += pairs; steps += localSteps; straitsSwept++;
                            if (localWater) straitsWithWater++;
                            // Only straits with at least 8 pairs are recorded, along with the
                            // query's surface at each end. sbyte.MinValue marks an end that is not
                            // wet.
                            if (pairs >= 8) found.Add((ax, az, bx, bz, wxAt(network, ax, az), wxAt(network, bx, bz)));
                        }
                        // This is a static local function, so it cannot capture the loop's
                        // variables and takes the network as an argument.
                        static int wxAt(RiverNetwork n, int x, int z) { var s = n.Sample(x, z); return s.Clearance < 0f ? s.Surface : sbyte.MinValue; }
                    });
                    var line = "";
                    if (found.Count > 0)
                    {
                        // The reported worst is the largest drop from the first node's surface to
                        // the last node's among recorded straits. It comes from the strait ends,
                        // not from the counted steps.
                        var f = found.OrderByDescending(p => p.At - p.Bt).First();
                        worst = f.At - f.Bt;
                        line = $"({f.Ax},{f.Az}) at {f.At} beside ({f.Bx},{f.Bz}) at {f.Bt}";
                    }
                    Console.WriteLine($"    seed {seed}: {straitsSwept} straits swept ({straitsWithWater} with water inside 32 voxels), {pairsSeen:N0} cross-course water pairs side by side; {steps} of them step over 2 off a fall [gate 0]" +
                        (steps > 0 ? $", the worst {worst} - {line}" : ""));
                    if (steps > 0) ok = false;
                    // The gate also fails when fewer than 100 straits were swept or fewer than 10
                    // pairs were seen.
                    if (straitsSwept < 100 || pairsSeen < 10)
                    { Console.WriteLine("      TOO LITTLE TO MEAN ANYTHING: too few straits or too little cross-course water side by side"); ok = false; }
                    if (!testedStraits.TryGetValue(seed, out var tested)) continue;
                    foreach (var (cx, cz) in tested)
                    {
                        const int Land = 12;
                        var queryPairs = 0; var queryStepped = 0;
                        var lo = int.MaxValue; var hi = int.MinValue;
                        // The sweep reaches one column beyond the 25x25 square so that lo and hi
                        // also cover the neighbours compared on its edge. Pairs are counted only
                        // inside the square.
                        for (var z = cz - Land - 1; z <= cz + Land + 1; z++)
                            for (var x = cx - Land - 1; x <= cx + Land + 1; x++)
                            {
                                var s = network.Sample(x, z);
                                if (s.Clearance >= 0f || s.Surface < 0) continue;
                                lo = Math.Min(lo, s.Surface); hi = Math.Max(hi, s.Surface);
                                // Columns on the outer ring add to lo and hi but are not compared.
                                if (x < cx - Land || x > cx + Land || z < cz - Land || z > cz + Land) continue;
                                foreach (var (nx, nz) in fours)
                                {
                                    var beside = network.Sample(x + nx, z + nz);
                                    if (beside.Clearance >= 0f || beside.Surface < 0 || s.Surface <= beside.Surface) continue;
                                    queryPairs++;
                                    if (s.Surface - beside.Surface > 2 && !network.FallWithin(x, z, 2f)) queryStepped++;
                                }
                            }
                        var tops = new Dictionary<(int, int), int>();
                        var eqPairs = 0; var eqStepped = 0; var eqMax = 0;
                        string eqWhere = "";
                        // When no wet sample was found, lo stays above hi, no chunk is generated,
                        // and eqPairs stays 0, so the fixture fails its floor.
                        if (lo <= hi)
                            for (var outZ = cz - Land; outZ <= cz + Land; outZ++)
                                for (var outX = cx - Land; outX <= cx + Land; outX++)
                                {
                                    var top = WaterTopIn(chunks, generator, network, tops, lo, hi, outX, outZ);
                                    if (top < 0) continue;
                                    foreach (var (nx, nz) in fours)
                                    {
                                        // Only the +x and +z neighbours are compared, so each pair
                                        // is seen once. A neighbour may lie on the outer ring.
                                        if (nx < 0 || nz < 0) continue;
                                        var beside = WaterTopIn(chunks, generator, network, tops, lo, hi, outX + nx, outZ + nz);
                                        if (beside < 0) continue;
                                        eqPairs++;
                                        // Chunk water tops carry no higher-side order, so the
                                        // absolute difference is used.
                                        var step = Math.Abs(top - beside);
                                        if (step <= 2 || network.FallWithin(outX, outZ, 2f) || network.FallWithin(outX + nx, outZ + nz, 2f)) continue;
                                        eqStepped++;
                                        if (step > eqMax) { eqMax = step; eqWhere = $"({outX},{outZ}) water top {top} beside ({outX + nx},{outZ + nz}) water top {beside}"; }
                                    }
                                }
                        Console.WriteLine($"    the fixture, seed {seed} round ({cx},{cz}), 25x25: in REAL generated chunks {eqPairs} " +
                            $"4-neighbour pairs both holding water [floor {StraitFixturePairsFloor}], {eqStepped} with water tops more " +
                            $"than 2 apart off a fall [gate 0]" + (eqStepped > 0 ? $", the worst {eqMax} - {eqWhere}" : "") +
                            $"; the query beside it: {queryPairs} wet pairs of different surfaces, {queryStepped} stepping over 2");
                        // The fixture fails with too few chunk pairs or with any step off a fall,
                        // whatever the query said.
                        if (eqPairs < StraitFixturePairsFloor) ok = false;
                        if (eqStepped > 0) ok = false;
                    }
                }
                return ok;
            });

        /// <summary>
        /// The top of the water in a column as the generator really lays it: the highest Water voxel
        /// within two of the query's surfaces there (<paramref name="lo"/> to <paramref name="hi"/>),
        /// or -1 where the column holds none. Chunks are generated once per seed and position, and
        /// each column's answer is kept in <paramref name="tops"/>.
        /// </summary>
        private static int WaterTopIn(Dictionary<(int, ChunkPos), Chunk> chunks, TerrainGenerator generator, RiverNetwork network,
            Dictionary<(int, int), int> tops, int lo, int hi, int x, int z)
        {
            // A column's answer, -1 included, is reused for the rest of this fixture's scan. tops
            // is made fresh for each fixture because lo and hi change.
            if (tops.TryGetValue((x, z), out var known)) return known;
            var top = -1;
            // The scan runs downward from hi+2 and stops at the first Water voxel or below max(0,
            // lo-2). With lo 120 and hi 124, at most the nine voxels from 126 down to 118 are
            // read.
            for (var y = hi + 2; y >= Math.Max(0, lo - 2) && top < 0; y--)
            {
                // The chunk is the one holding (x, y, z), and it may change as y crosses a chunk
                // boundary during the scan.
                var pos = new ChunkPos(VoxelWorld.FloorDiv(x, Chunk.Size), VoxelWorld.FloorDiv(y, Chunk.Size), VoxelWorld.FloorDiv(z, Chunk.Size));
                // A chunk is generated only the first time its seed and position are asked for,
                // then kept in the shared cache.
                if (!chunks.TryGetValue((generator.Seed, pos), out var chunk))
                {
                    chunk = new Chunk(pos);
                    generator.Generate(chunk);
                    chunks[(generator.Seed, pos)] = chunk;
                }
                // Subtracting the chunk's origin turns world coordinates into the chunk's local
                // coordinates.
                if (chunk.Get(x - chunk.OriginX, y - chunk.OriginY, z - chunk.OriginZ) == BlockType.Water) top = y;
            }
            tops[(x, z)] = top;
            return top;
        }

        /// <summary>
        /// Returns the least distance from the point to any of the lake's shore edges, or
        /// float.MaxValue when the lake has none.
        /// </summary>
        private static float ShoreOf(RiverNetwork network, Drainage d, LakeWater lake, int x, int z)
        {
            var most = float.MaxValue;
            for (var i = lake.EdgeFirst; i < lake.EdgeFirst + lake.EdgeCount; i++)
            {
                var edge = network.ShoreEdges[i];
                // Shore cells are 4 wide and shifted by HalfExtent: CellX 10 with HalfExtent 64
                // puts the edge's start at 40 - 64 = -24.
                var ax = edge.CellX * 4f - d.Lattice.HalfExtent;
                var az = edge.CellZ * 4f - d.Lattice.HalfExtent;
                // An edge runs 4 along z when AlongZ is set, otherwise 4 along x.
                var bx = edge.AlongZ ? ax : ax + 4f;
                var bz = edge.AlongZ ? az + 4f : az;
                most = MathF.Min(most, PointToSeg(x, z, ax, az, bx, bz));
                // A distance of zero cannot be beaten, so the scan stops early.
                if (most <= 0f) break;
            }
            return most;
        }

        private static bool LakeWetAt(RiverNetwork network, Drainage d, LakeWater lake, int x, int z)
        {
            // The point maps to a 4-wide lattice cell through integer division after the
            // HalfExtent shift.
            var cx = (x + d.Lattice.HalfExtent) / 4;
            var cz = (z + d.Lattice.HalfExtent) / 4;
            // Points outside the lake's cell rectangle are dry for this lake.
            if (cx < lake.CellX0 || cz < lake.CellZ0 || cx >= lake.CellX0 + lake.CellsX || cz >= lake.CellZ0 + lake.CellsZ) return false;
            // Bits are row-major inside the lake's rectangle, starting at BitFirst. With BitFirst
            // 130, a rectangle 10 cells wide and relative cell (3,2), the bit index is 130 + 2*10
            // + 3 = 153.
            var bit = lake.BitFirst + (long)(cz - lake.CellZ0) * lake.CellsX + (cx - lake.CellX0);
            // 64 bits are packed per word, so bit 153 is bit 25 of word 2.
            return ((network.WetBits[(int)(bit >> 6)] >> (int)(bit & 63)) & 1UL) != 0UL;
        }

        /// <summary>
        /// Returns the least distance to any water, or -1 as soon as the point lies in a wet lake
        /// cell.
        /// </summary>
        private static float NearestWater(RiverNetwork network, Drainage d, int x, int z)
        {
            var most = float.MaxValue;
            foreach (var segment in network.Segments)
                most = MathF.Min(most, PointToSeg(x, z, segment.AX, segment.AZ, segment.BX, segment.BZ) - segment.Width);
            foreach (var lake in network.Lakes)
            {
                if (LakeWetAt(network, d, lake, x, z)) return -1f;
                // A lake whose cell is dry here still offers its shore distance.
                most = MathF.Min(most, ShoreOf(network, d, lake, x, z));
            }
            return most;
        }

        private static float PointToSeg(float px, float pz, float ax, float az, float bx, float bz)
        {
            var dx = bx - ax; var dz = bz - az;
            var len = dx * dx + dz * dz;
            // The projection parameter is clamped to the segment. A segment shorter than 1e-9
            // squared length is treated as its A end. For the point (2,3) and the segment
            // (0,0)-(4,0), t is 0.5 and the distance is 3. For the point (6,0), t clamps from 1.5
            // to 1 and the distance is 2.
            var t = len < 1e-9f ? 0f : Math.Clamp(((px - ax) * dx + (pz - az) * dz) / len, 0f, 1f);
            var ex = ax + dx * t - px; var ez = az + dz * t - pz;
            return MathF.Sqrt(ex * ex + ez * ez);
        }

        private static float Sq(float v) => v * v;


        /// <summary>
        /// Land height comes from the landform the river code uses, under the current ring
        /// snapshot.
        /// </summary>
        private static int LandAt(TerrainGenerator generator, int x, int z) =>
            generator.LandformForRivers(x, z, WorldRings.Snapshot).Height;

        /// <summary>The directions a fall's segments run in, both ways.</summary>
        private static List<(float X, float Z)> Bearings(RiverNetwork network, RiverFall fall)
        {
            var list = new List<(float, float)>();
            foreach (var segment in network.Segments)
            {
                if (segment.Course != fall.Course) continue;
                // A segment counts when either of its ends lies within 0.01 of the fall on both
                // axes.
                var atA = MathF.Abs(segment.BX - fall.X) < 0.01f && MathF.Abs(segment.BZ - fall.Z) < 0.01f;
                var atB = MathF.Abs(segment.AX - fall.X) < 0.01f && MathF.Abs(segment.AZ - fall.Z) < 0.01f;
                if (!atA && !atB) continue;
                // The direction is always taken from A to B, so each matching segment adds one
                // unit vector.
                var dx = segment.BX - segment.AX; var dz = segment.BZ - segment.AZ;
                var len2 = MathF.Sqrt(dx * dx + dz * dz);
                // Zero-length segments are skipped to avoid dividing by zero.
                if (len2 < 0.001f) continue;
                list.Add((dx / len2, dz / len2));
            }
            return list;
        }

        /// <summary>Whether the land along a line through the point drops by four between neighbours,
        /// or by five over two steps.</summary>
        private static bool FaceInTheLand(TerrainGenerator generator, float x, float z, float dx, float dz)
        {
            // The line is sampled at 17 points, from 8 before the point to 8 after, along the
            // given direction.
            const int offset = 8;
            const int span = offset * 2 + 1;
            Span<int> heights = stackalloc int[span];
            for (var i = 0; i < span; i++) heights[i] = LandAt(generator, (int)MathF.Round(x + dx * (i - offset)), (int)MathF.Round(z + dz * (i - offset)));
            // Only drops in the direction of increasing i count, so the caller's direction decides
            // which way is downhill. Heights 70 then 66 drop 4 and return true.
            for (var i = 1; i < span; i++) if (heights[i - 1] - heights[i] >= 4) return true;
            // A steady fall also counts: 70, 68, 65 drops only 2 and 3 between neighbours, but 5
            // over two steps.
            for (var i = 2; i < span; i++) if (heights[i - 2] - heights[i] >= 5) return true;
            return false;
        }


        /// <summary>River or lake at a point; a sea reach does not count.</summary>
        private static bool IsChannelOrLakeOn(RiverNetwork network, int x, int z)
        {
            var flags = network.Sample(x, z).Flags;
            // A sea reach is excluded even when the channel or lake flag is also set.
            return (flags & (WaterFlags.Channel | WaterFlags.Lake)) != 0 && (flags & WaterFlags.SeaReach) == 0;
        }

        /// <summary>Lake water at a point.</summary>
        private static bool IsLakeOn(RiverNetwork network, int x, int z) =>
            (network.Sample(x, z).Flags & WaterFlags.Lake) != 0;

        /// <summary>The coordinate is inside the network's grid.</summary>
        private static bool InNetworkGrid(RiverNetwork network, int world)
        {
            // The coordinate is shifted by HalfExtent and split into 128-wide grid cells. With a
            // HalfExtent of 1024, world 300 gives 1324 / 128 = cell 10, which must be below
            // GridSide.
            var lo = (world + network.Lattice.HalfExtent) / 128;
            return world + network.Lattice.HalfExtent >= 0 && lo < network.GridSide;
        }

        /// <summary>All four corners of the lattice cell under the point belong to the basin.</summary>
        private static bool AllCornersInBasin(RiverLattice lattice, Drainage drainage, int basinId, int x, int z)
        {
            // Points outside the lattice never belong to the basin.
            if (!lattice.Contains(x, z)) return false;
            var gx = (float)(x + lattice.HalfExtent) / lattice.Spacing;
            var gz = (float)(z + lattice.HalfExtent) / lattice.Spacing;
            // The cell index is clamped to Side-2 so that the +1 and +Side neighbours below stay
            // inside DepId, even for a point on the far edge.
            var ix = Math.Clamp((int)MathF.Floor(gx), 0, lattice.Side - 2);
            var iz = Math.Clamp((int)MathF.Floor(gz), 0, lattice.Side - 2);
            var cell = iz * lattice.Side + ix;
            return drainage.DepId[cell] == basinId
                && drainage.DepId[cell + 1] == basinId
                && drainage.DepId[cell + lattice.Side] == basinId
                && drainage.DepId[cell + lattice.Side + 1] == basinId;
        }

        /// <summary>Something wet at a block: a channel, a lake, a sea reach, or land no higher than 92.</summary>
        private static bool IsWetForContinuity(RiverNetwork network, TerrainGenerator generator, int x, int z)
        {
            // A channel or lake is tested first, then a sea reach, and only then the landform
            // height.
            if (IsChannelOrLakeOn(network, x, z)) return true;
            if ((network.Sample(x, z).Flags & WaterFlags.SeaReach) != 0) return true;
            return generator.LandformHeight(x, z) <= 92;
        }
    }
}
