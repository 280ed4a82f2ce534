/*
 * Finds each trunk river that the river network roots in a drawn lake and builds an Inflow record
 * for it from the network's segments. It then generates the real chunks around the river and
 * checks two things: whether the river's water joins the lake's water (Walk), and whether the
 * banks of its bed hold that water (ReadBedBanks). Run parses the seed and options, prepares the
 * network, and then does one of two things: it lists the courses near a point, or it walks every
 * inflow in parallel and prints one line per course followed by totals. Walk and ReadBedBanks each
 * build their own Columns cache. The cache generates a chunk column only when one of its cells is
 * first read, and only within Band of the lake's water top.
 */
using System.Diagnostics;

namespace Belnozo.World;

// ONE question, answered by generation and nothing else: does a river that
// drains into one of the drawn lakes reach the lake?
//
// The walk starts on the course's own water near its start and searches the
// generated chunks around its end for the lake's water: a step costs nothing while
// it stays in water that meets the column it came from, and one column otherwise.
internal static partial class LakeInflowWalk
{
    /// <summary>
    /// Everything the walk and the bank reader need about one lake-bound trunk, computed once from
    /// the network by LakeInflows.
    /// </summary>
    internal sealed class Inflow
    {
        /// <summary>
        /// Course is an index into network.Drainage.Courses, Lake an index into network.Lakes, and
        /// Level the water top from WaterTop, not the lake's raw level.
        /// </summary>
        public required int Course { get; init; }
        public required int Lake { get; init; }
        public required int Level { get; init; }
        /// <summary>Where the course ends.</summary>
        public required float EndX { get; init; }
        public required float EndZ { get; init; }
        public required float StartX { get; init; }
        public required float StartZ { get; init; }
        /// <summary>How far the course is drawn on past its nearest wet cell.</summary>
        public required float Drawn { get; init; }
        /// <summary>How far the nearest wet cell of the lake is from the course's end.</summary>
        public required float Nearest { get; init; }
        /// <summary>The course's bed segment range.</summary>
        public required int BedFirst { get; init; }
        public required int BedLast { get; init; }
        /// <summary>The course's own last water level.</summary>
        public required int OwnLastWater { get; init; }
    }

    /// <summary>
    /// One block column reduced to the band generated around the lake. Top and Bottom are the
    /// highest and lowest water y of the first water run found scanning downward, and both are -1
    /// when the column is dry. Solid is the first block under that run, or the highest solid
    /// non-tree block of a dry column.
    /// </summary>
    internal readonly record struct Col(short Top, short Bottom, short Solid)
    {
        public bool Wet => Top >= 0;
        /// <summary>
        /// True when both columns are wet and their water runs do not overlap in height. For
        /// example, runs 93..95 and 90..92 give max(93,90)=93 &gt; min(95,92)=92, so one column's
        /// water stands wholly above the other's.
        /// </summary>
        public bool LipWith(in Col other) =>
            Wet && other.Wet && Math.Max(Bottom, other.Bottom) > Math.Min(Top, other.Top);
    }

    /// <summary>
    /// The result of one Walk. Gap is the number of one-cost steps on the cheapest path to the
    /// lake.
    /// </summary>
    internal sealed class Outcome
    {
        public required Inflow Inflow { get; init; }
        public bool NoRiverWater { get; set; }
        public bool NoLake { get; set; }
        public int StartX { get; set; }
        public int StartZ { get; set; }
        /// <summary>
        /// This stays at int.MaxValue when no start water is found or no lake column is reached, so
        /// Opens is false in both cases.
        /// </summary>
        public int Gap { get; set; } = int.MaxValue;
        public int ChunkColumns { get; set; }
        /// <summary>The columns where the path to the lake costs a step (column, its solid,
        /// its water top, whether it was wet) - at most eight.</summary>
        public List<(int X, int Z, int Solid, int Top, bool Wet)> GapColumns { get; } = [];
        /// <summary>
        /// Opens is true only when a lake column was reached through water alone, at zero cost.
        /// </summary>
        public bool Opens => !NoRiverWater && !NoLake && Gap == 0;
        /// <summary>The top of the nearest wet column at the course's end that is not the lake,
        /// or -1.</summary>
        public int EndTop { get; set; } = -1;
        /// <summary>The water top of the column the path crossed into the lake from,
        /// or -1 where it was dry.</summary>
        public int JunctionTop { get; set; } = -1;
    }

    /// <summary>How far from the course's end the walk goes, in columns, each way.</summary>
    internal const int Reach = 320;

    /// <summary>How far around the course's start and end wet columns are looked for.</summary>
    private const int StartSearch = 4;

    /// <summary>How far above and below the lake's level the chunk layers are generated.</summary>
    private const int Band = 40;

    /// <summary>
    /// The distance, in blocks, that LakeInflows steps back up the course from where its bed
    /// begins, to place the walk's start.
    /// </summary>
    internal const float StartBack = 24;

    /// <summary>
    /// Lake levels under 92 are lifted to 92. Walk's IsLake compares generated water tops against
    /// this value.
    /// </summary>
    internal static int WaterTop(int level) => Math.Max(level, 92);

    /// <summary>The nearest of a lake's cells to a point: below the plane, any sampled ground of
    /// its depression under the plane within the limit, and always its wet cells.</summary>
    private static float NearestWater(TerrainGenerator generator, Rivers.RiverNetwork network, in Rivers.LakeWater lake, float x, float z, int limit)
    {
        float nearest = float.MaxValue;
        // Only for a lake whose level is under 92 is dry depression ground also counted as the
        // lake's water.
        if (lake.Level < 92)
        {
            var rings = WorldRings.Snapshot;
            var lattice = network.Lattice;
            // Samples a square grid with a spacing of 4 around the point. With limit 4, the
            // offsets run from -1 to 1, and the circle test keeps the centre and its four axis
            // neighbours at distance 4.
            for (int sz = -limit / 4; sz <= limit / 4; sz++)
                for (int sx = -limit / 4; sx <= limit / 4; sx++)
                {
                    float px = x + sx * 4, pz = z + sz * 4;
                    float distance = MathF.Sqrt((px - x) * (px - x) + (pz - z) * (pz - z));
                    // Points no nearer than the best so far, or outside the circle, are skipped
                    // before the costlier lattice and height lookups.
                    if (distance >= nearest || distance > limit) continue;
                    // A sample counts only if its nearest lattice cell belongs to this lake's
                    // depression and the landform there is under 92.
                    if (lattice.Contains(px, pz) && network.Drainage.DepId[lattice.Nearest(px, pz)] == lake.Depression
                        && generator.LandformHeight((int)MathF.Floor(px), (int)MathF.Floor(pz), rings) < 92)
                        nearest = distance;
                }
        }
        return MathF.Min(nearest, NearestWet(network, in lake, x, z));
    }

    /// <summary>The distance from a point to the nearest wet cell of a lake, or float.MaxValue.</summary>
    private static float NearestWet(Rivers.RiverNetwork network, in Rivers.LakeWater lake, float x, float z)
    {
        int halfExtent = network.Lattice.HalfExtent;
        float best = float.MaxValue;
        for (int cellZ = 0; cellZ < lake.CellsZ; cellZ++)
            for (int cellX = 0; cellX < lake.CellsX; cellX++)
            {
                // The lake's cells are numbered row by row from BitFirst in one bitset of 64-bit
                // words. Bit n lives in word n/64 at position n%64.
                long bit = lake.BitFirst + (long)cellZ * lake.CellsX + cellX;
                if (((long)network.WetBits[(int)(bit >> 6)] & (1L << (int)(bit & 63))) == 0) continue;
                // A cell's centre in world coordinates is its cell index times 4, plus 2, shifted
                // by halfExtent. For example, cell 0 with a HalfExtent of 100 is centred at -98.
                float dx = (lake.CellX0 + cellX) * 4f + 2f - halfExtent - x;
                float dz = (lake.CellZ0 + cellZ) * 4f + 2f - halfExtent - z;
                float distance2 = dx * dx + dz * dz;
                if (distance2 < best) best = distance2;
            }
        // Squared distances are compared inside the loop, and only the best one gets a root. An
        // empty or dry lake returns float.MaxValue unrooted.
        return best == float.MaxValue ? best : MathF.Sqrt(best);
    }

    /// <summary>Every trunk the network roots in a drawn lake whose drawn end lies within
    /// halfExtent of the origin, by course: its segments in the order they were laid, the trailing
    /// run flagged as the lake inflow being its bed, its start StartBack before that run.</summary>
    internal static List<Inflow> LakeInflows(TerrainGenerator generator, Rivers.RiverNetwork network, int halfExtent)
    {
        // Maps each depression to the first lake index that carries it. TryAdd keeps the earlier
        // entry when a depression repeats.
        var lakeOf = new Dictionary<int, int>();
        for (int i = 0; i < network.Lakes.Length; i++) lakeOf.TryAdd(network.Lakes[i].Depression, i);
        var segmentsOf = new Dictionary<int, List<int>>();
        for (int s = 0; s < network.Segments.Length; s++)
        {
            // Segments are grouped by course in array order, which LakeInflows treats as the order
            // they were laid. Negative course numbers, which Run prints as inlet straits, are left
            // out.
            int owner = network.Segments[s].Course;
            if (owner < 0) continue;
            if (!segmentsOf.TryGetValue(owner, out var list)) segmentsOf[owner] = list = [];
            list.Add(s);
        }
        var inflows = new List<Inflow>();
        var courses = network.Drainage.Courses;
        for (int c = 0; c < courses.Length; c++)
        {
            var course = courses[c];
            // Only trunks whose root is a lake, with a body that maps to a drawn lake, are kept.
            // Tributaries and other roots are skipped.
            if (!course.IsTrunk || course.Root != Rivers.CourseRoot.Lake || !lakeOf.TryGetValue(course.RootBody, out int lake)) continue;
            if (!segmentsOf.TryGetValue(c, out var own) || own.Count == 0) continue;
            ref readonly var last = ref network.Segments[own[^1]];
            // Courses are kept only when their last segment's end lies inside the square of
            // halfExtent around the origin.
            if (MathF.Abs(last.BX) > halfExtent || MathF.Abs(last.BZ) > halfExtent) continue;
            ref readonly var water = ref network.Lakes[lake];
            // The bed is the trailing run of segments flagged as flowing into the lake.
            int bedAt = own.Count;
            while (bedAt > 0 && (network.Segments[own[bedAt - 1]].Flags & Rivers.SegmentFlags.LakeInflow) != 0) bedAt--;
            // The start lies StartBack back along the course from where the bed begins.
            float startX = bedAt < own.Count ? network.Segments[own[bedAt]].AX : last.BX;
            float startZ = bedAt < own.Count ? network.Segments[own[bedAt]].AZ : last.BZ;
            float back = StartBack;
            // Walks earlier segments from B toward A until StartBack is used up. For example, with
            // 10- and 30-long segments before the bed, the first is taken whole (back 14), the
            // start lands 14/30 of the way up the second, and the loop stops. A course with no
            // earlier segments starts at the bed's first point or at its end.
            for (int k = bedAt - 1; k >= 0 && back > 0; k--)
            {
                ref readonly var s = ref network.Segments[own[k]];
                float length = MathF.Sqrt((s.BX - s.AX) * (s.BX - s.AX) + (s.BZ - s.AZ) * (s.BZ - s.AZ));
                float t = length <= back ? 1f : back / length;
                startX = s.BX + (s.AX - s.BX) * t;
                startZ = s.BZ + (s.AZ - s.BZ) * t;
                back -= length;
            }
            // Drawn on: the length of course after the first of its points that stands within a
            // cell of the lake's water.
            float drawn = 0;
            bool reached = false;
            foreach (int index in own)
            {
                ref readonly var s = ref network.Segments[index];
                // Once a segment's start point lies within 4 of the lake's water, that segment and
                // every later one add their length to Drawn.
                if (!reached && NearestWater(generator, network, in water, s.AX, s.AZ, 4) <= 4) reached = true;
                if (reached) drawn += MathF.Sqrt((s.BX - s.AX) * (s.BX - s.AX) + (s.BZ - s.AZ) * (s.BZ - s.AZ));
            }
            inflows.Add(new Inflow
            {
                Course = c,
                Lake = lake,
                Level = WaterTop(water.Level),
                EndX = last.BX,
                EndZ = last.BZ,
                StartX = startX,
                StartZ = startZ,
                Drawn = drawn,
                Nearest = NearestWet(network, in water, last.BX, last.BZ),
                BedFirst = bedAt < own.Count ? own[bedAt] : 0,
                BedLast = bedAt < own.Count ? own[^1] : -1,
                OwnLastWater = bedAt > 0 ? network.Segments[own[bedAt - 1]].SB : network.Segments[own[0]].SA,
            });
        }
        return inflows;
    }

    /// <summary>
    /// Counts from ReadBedBanks for one course, plus the text of the first leak and the first thin
    /// bank found. An empty string means none was found.
    /// </summary>
    internal sealed class BedBanks
    {
        public int WetColumns, Pairs, Leaks, Thin, ThinDeep, LeaksOverAVoid, ThinOverAVoid;
        public int ChunkColumns;
        public string First = "", FirstThin = "";
    }

    /// <summary>The water columns of generated chunks between two heights, one chunk column
    /// at a time.</summary>
    private sealed class Columns(TerrainGenerator generator, int low, int high)
    {
        /// <summary>
        /// Holds one Col array per chunk column, keyed by chunk coordinates. Each Walk or
        /// ReadBedBanks call makes its own instance, so the parallel loops in Run do not share this
        /// dictionary.
        /// </summary>
        private readonly Dictionary<(int, int), Col[]> _made = [];
        public int Made => _made.Count;
        public Col At(int x, int z)
        {
            // FloorDiv keeps local offsets in 0..31 for negative coordinates. For example, x = -1
            // is chunk -1, local 31.
            int cx = VoxelWorld.FloorDiv(x, 32), cz = VoxelWorld.FloorDiv(z, 32);
            if (!_made.TryGetValue((cx, cz), out var made)) _made[(cx, cz)] = made = Make(cx, cz);
            return made[(x - cx * 32) + (z - cz * 32) * 32];
        }
        private Col[] Make(int cx, int cz)
        {
            // Only the vertical chunk layers covering low..high are generated, clamped to layers
            // 0..15. With Level 100 and Band 40, that is layers 1 to 4, y 32 to 159.
            int layerLow = Math.Max(0, low / 32), layerHigh = Math.Min(15, high / 32);
            var layers = new Chunk[layerHigh - layerLow + 1];
            for (int cy = layerLow; cy <= layerHigh; cy++)
            {
                var c = new Chunk(new(cx, cy, cz));
                generator.Generate(c);
                layers[cy - layerLow] = c;
            }
            // Reads a block from whichever generated layer holds height y.
            BlockType At(int lx, int y, int lz) => layers[y / 32 - layerLow].Get(lx, y % 32, lz);
            int hi = (layerHigh + 1) * 32 - 1, lo = layerLow * 32;
            var cols = new Col[32 * 32];
            for (int lz = 0; lz < 32; lz++) for (int lx = 0; lx < 32; lx++)
            {
                short top = -1, bottom = -1, solid = -1;
                // Scans from the top of the generated layers down. The first water seen sets Top,
                // and each further water block lowers Bottom.
                for (int y = hi; y >= lo; y--)
                {
                    var b = At(lx, y, lz);
                    if (b == BlockType.Water) { if (top < 0) top = (short)y; bottom = (short)y; }
                    else
                    {
                        // The first non-water block under the water run ends the scan. It becomes
                        // Solid whatever its type, so an air gap under water is recorded too.
                        if (top >= 0) { solid = (short)y; break; }
                        // For a dry column, Solid is the highest solid block that is not part of a
                        // tree. Later solid blocks leave it unchanged.
                        if (b != BlockType.Air && Blocks.IsSolid(b) && !Blocks.IsTreePart(b) && solid < 0) solid = (short)y;
                    }
                }
                // A column with neither water nor ground in the band reports the band's bottom as
                // its ground.
                if (top < 0 && solid < 0) solid = (short)lo;
                cols[lx + lz * 32] = new(top, bottom, solid);
            }
            return cols;
        }
    }

    internal static BedBanks ReadBedBanks(TerrainGenerator generator, Rivers.RiverNetwork network, Inflow inflow)
    {
        var read = new BedBanks();
        if (inflow.BedFirst > inflow.BedLast) return read;
        // The same band as Walk, centred on the lake's water top.
        var columns = new Columns(generator, inflow.Level - Band, inflow.Level + Band);
        var beds = new HashSet<(int X, int Z)>();
        for (int segment = inflow.BedFirst; segment <= inflow.BedLast; segment++)
        {
            ref readonly var owned = ref network.Segments[segment];
            // Every cell whose centre lies within Width + 1 of a bed segment counts as a bed cell.
            // The test is the distance from the centre to the segment's nearest point, with t
            // clamped to 0..1.
            float carveRadius = owned.Width + 1;
            int xMin = (int)MathF.Floor(Math.Min(owned.AX, owned.BX) - carveRadius), xMax = (int)MathF.Ceiling(Math.Max(owned.AX, owned.BX) + carveRadius);
            int zMin = (int)MathF.Floor(Math.Min(owned.AZ, owned.BZ) - carveRadius), zMax = (int)MathF.Ceiling(Math.Max(owned.AZ, owned.BZ) + carveRadius);
            float segDx = owned.BX - owned.AX, segDz = owned.BZ - owned.AZ;
            float segLen2 = segDx * segDx + segDz * segDz;
            for (int cz = zMin; cz <= zMax; cz++)
                for (int cx = xMin; cx <= xMax; cx++)
                {
                    // A segment shorter than about a thousandth of a block is treated as its start
                    // point, which avoids dividing by a near-zero length.
                    float segT = segLen2 < 1e-6f ? 0 : Math.Clamp(((cx + 0.5f - owned.AX) * segDx + (cz + 0.5f - owned.AZ) * segDz) / segLen2, 0, 1);
                    float segDistX = cx + 0.5f - owned.AX - segDx * segT, segDistZ = cz + 0.5f - owned.AZ - segDz * segT;
                    if (segDistX * segDistX + segDistZ * segDistZ <= carveRadius * carveRadius) beds.Add((cx, cz));
                }
        }
        ReadOnlySpan<ValueTuple<int, int>> wetNeighbours = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        // Visiting cells sorted by Z then X fixes which cell First and FirstThin describe, despite
        // the HashSet's order.
        foreach (var bed in beds.OrderBy(p => p.Z).ThenBy(p => p.X))
        {
            // only cells the course's own bed segments sample
            int segment = network.Sample(bed.X, bed.Z).Segment;
            // Keeps only cells whose network sample lies in this course's bed segment range,
            // dropping bed discs that spill onto other courses.
            if (segment < inflow.BedFirst || segment > inflow.BedLast) continue;
            var own = columns.At(bed.X, bed.Z);
            if (!own.Wet) continue;
            read.WetColumns++;
            int water = own.Top;
            foreach (var (dx, dz) in wetNeighbours)
            {
                var bank = columns.At(bed.X + dx, bed.Z + dz);
                if (bank.Wet) continue;
                read.Pairs++;
                // A dry neighbour whose ground is below the bed's water top is a leak. It is filed
                // as over a void instead when the shaped column stands more than one block above
                // that ground.
                if (bank.Solid < water)
                {
                    if (generator.ShapedColumn(bed.X + dx, bed.Z + dz).Height > bank.Solid + 1) { read.LeaksOverAVoid++; continue; }
                    read.Leaks++;
                    if (read.First.Length == 0) read.First = $"water {water} at ({bed.X},{bed.Z}) beside dry ground at {bank.Solid}";
                    continue;
                }
                // The bank is high enough, so the check moves to the columns two and three steps
                // out. If the lower of the two is below the water, the bank is thin. For example,
                // water 95, bank 96, ground 90 and 92 gives a thin bank over ground 90 at two
                // steps, which is 5 under the water and so not deep.
                var deeper = columns.At(bed.X + 2 * dx, bed.Z + 2 * dz);
                var beyond = columns.At(bed.X + 3 * dx, bed.Z + 3 * dz);
                if (deeper.Wet || beyond.Wet) continue;
                int ground = Math.Min(deeper.Solid, beyond.Solid);
                if (ground >= water) continue;
                // Picks the farther column on which the lower ground stands. A tie takes the
                // nearer, second column.
                int cellX = bed.X + dx * (deeper.Solid <= beyond.Solid ? 2 : 3), cellZ = bed.Z + dz * (deeper.Solid <= beyond.Solid ? 2 : 3);
                if (generator.ShapedColumn(cellX, cellZ).Height > ground + 1) { read.ThinOverAVoid++; continue; }
                read.Thin++;
                if (read.FirstThin.Length == 0)
                    read.FirstThin = $"water {water} at ({bed.X},{bed.Z}) held by a bank at {bank.Solid} over ground at {ground} ({water - ground} under it)";
                // A fall of six or more under the water also counts as deep. If no leak has been
                // recorded, it becomes First.
                if (water - ground >= 6) { read.ThinDeep++; if (read.First.Length == 0) read.First = $"water {water} at ({bed.X},{bed.Z}) held by a bank at {bank.Solid} over ground at {ground} ({water - ground} under it)"; }
            }
        }
        read.ChunkColumns = columns.Made;
        return read;
    }

    public static int Run(string[] args)
    {
        // A fixed culture keeps the decimal and number formatting of the printed values the same
        // on every machine.
        var invariant = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        System.Globalization.CultureInfo.CurrentCulture = invariant;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = invariant;
        // args[1] must be the seed. The position of --lakeinflows and --landform is looked up
        // separately.
        if (args.Length < 2 || !int.TryParse(args[1], out int seed))
        {
            Console.WriteLine("usage: Belnozo --oceanplain seed --lakeinflows [halfExtent=22528] [--landform legacy|terraced]");
            return 2;
        }
        var halfExtent = 22528;
        var half = System.Array.IndexOf(args, "--lakeinflows");
        if (half >= 0 && half + 1 < args.Length && int.TryParse(args[half + 1], out var extent)) halfExtent = extent;
        var landformAt = System.Array.IndexOf(args, "--landform");
        var landform = landformAt >= 0 && landformAt + 1 < args.Length && Enum.TryParse<LandformKind>(args[landformAt + 1], ignoreCase: true, out var named)
            ? named : LandformKind.Terraced;
        var clock = Stopwatch.StartNew();
        var generator = new TerrainGenerator(seed, landform);
        // The network must be prepared before RiversFor is asked for it, and Walk asks for it
        // again on each thread.
        generator.PrepareRivers().Wait();
        Rivers.RiverNetwork network = generator.RiversFor(WorldRings.Snapshot);
        // --courseat x z within: the courses with a segment end that close to the point
        int timesPlace = Array.IndexOf(args, "--courseat");
        if (timesPlace >= 0 && timesPlace + 3 < args.Length
            && int.TryParse(args[timesPlace + 1], out int atX) && int.TryParse(args[timesPlace + 2], out int atZ)
            && int.TryParse(args[timesPlace + 3], out int within))
        {
            // Keyed by course and sorted, so courses print in ascending order. Distance is the
            // nearest segment endpoint to the point, Nearest that segment, and Last the latest
            // segment of the course seen.
            var closest = new SortedDictionary<int, (float Distance, int Nearest, int Last)>();
            for (int i = 0; i < network.Segments.Length; i++)
            {
                ref readonly var at = ref network.Segments[i];
                float reach = MathF.Min(MathF.Sqrt(((at.AX - atX) * (at.AX - atX)) + ((at.AZ - atZ) * (at.AZ - atZ))),
                    MathF.Sqrt(((at.BX - atX) * (at.BX - atX)) + ((at.BZ - atZ) * (at.BZ - atZ))));
                // A course enters only when a segment is within range. After that, every later
                // segment of the course updates Last, and Nearest whenever it is closer.
                if (closest.TryGetValue(at.Course, out var best)) closest[at.Course] = (Math.Min(best.Distance, reach), reach < best.Distance ? i : best.Nearest, i);
                else if (reach <= within) closest[at.Course] = (reach, i, i);
            }
            foreach (var (course, (distance, nearest, last)) in closest)
            {
                if (distance > within) continue;
                ref readonly var near = ref network.Segments[nearest];
                ref readonly var end = ref network.Segments[last];
                // Negative courses are printed as inlets, with -1 - course as the inlet number.
                // For example, course -3 is inlet 2.
                string root = course >= 0
                    ? $"course {course}: {(network.Drainage.Courses[course].IsTrunk ? "trunk" : $"tributary of {network.Drainage.Courses[course].ParentCourse}")}, root {network.Drainage.Courses[course].Root} {network.Drainage.Courses[course].RootBody}, leaves lake {network.Drainage.Courses[course].UpstreamLake}"
                    : $"strait of inlet {-1 - course}";
                Console.WriteLine($"  {root}; nearest segment {distance:0} away, water {near.SA}..{near.SB}, w {near.Width}, flags {near.Flags}; its last segment ends ({end.BX:0},{end.BZ:0}) water {end.SB}, flags {end.Flags}");
            }
            return 0;
        }
        var inflows = LakeInflows(generator, network, halfExtent);
        Console.WriteLine($"seed {seed} ({landform}): network ready in {clock.ElapsedMilliseconds} ms; " +
            $"{network.Lakes.Length} drawn lakes, {inflows.Count} rivers into them within {halfExtent} of the origin");
        var outcomes = new Outcome[inflows.Count];
        // Results are stored by index, so the printed lines keep the inflow order even though
        // walks finish in any order.
        Parallel.For(0, inflows.Count, i => outcomes[i] = Walk(generator, inflows[i]));
        int opened = 0, noWater = 0, noLake = 0, chunks = 0;
        var lakes = new HashSet<int>();
        var reachedLake = new HashSet<int>();
        foreach (var result in outcomes)
        {
            var inflow = result.Inflow;
            lakes.Add(inflow.Lake);
            chunks += result.ChunkColumns;
            if (result.Opens) { opened++; reachedLake.Add(inflow.Lake); }
            if (result.NoRiverWater) noWater++;
            if (result.NoLake) noLake++;
            string where = result.NoRiverWater ? "NO RIVER WATER at its start"
                : result.NoLake ? $"NO LAKE WATER within {Reach}"
                : result.Opens ? $"runs into its lake, meeting it at {result.JunctionTop}"
                : $"STOPS {result.Gap} column(s) short";
            // whether the solver refused the course a bed into its lake
            var refusedBed = network.Stats.LakeBedsRefused.FirstOrDefault(r => r.Course == inflow.Course);
            // refusedBed is used only when Any finds a refusal for this course, so a default value
            // is never printed.
            Console.WriteLine($"  course {inflow.Course} into lake {network.Lakes[inflow.Lake].Depression} (water {inflow.Level}): course ends ({inflow.EndX:0},{inflow.EndZ:0}) with its own water at {inflow.OwnLastWater} " +
                $"(in chunks {result.EndTop}), {inflow.Nearest:0} from its nearest wet cell, drawn {inflow.Drawn:0} on past it" +
                (network.Stats.LakeBedsRefused.Any(r => r.Course == inflow.Course) ? $" - NO BED, {refusedBed.Why} at ({refusedBed.X:0},{refusedBed.Z:0}) reading {refusedBed.Read:0}" : "") +
                $"; walked from ({result.StartX},{result.StartZ}): {where}" +
                (result.GapColumns.Count > 0 ? $"; gap " + string.Join(" ", result.GapColumns.Select(g => g.Wet ? $"({g.X},{g.Z}) lip {g.Top} on {g.Solid}" : $"({g.X},{g.Z}) dry {g.Solid}")) : ""));
        }
        if (args.Contains("--banks"))
        {
            // the bed banks, read from the chunks the generator actually serves
            var withBeds = inflows.Where(i => i.BedFirst <= i.BedLast).ToList();
            var read = new BedBanks[withBeds.Count];
            Parallel.For(0, withBeds.Count, b => read[b] = ReadBedBanks(generator, network, withBeds[b]));
            // Only courses with some leak or thin bank get a line. The summary after the loop
            // covers all of them.
            for (int b = 0; b < withBeds.Count; b++) if (read[b].Leaks + read[b].ThinDeep + read[b].Thin + read[b].LeaksOverAVoid + read[b].ThinOverAVoid > 0)
                Console.WriteLine($"  BANKS course {withBeds[b].Course}: {read[b].WetColumns} bed water columns, {read[b].Pairs} bank pairs - leaks {read[b].Leaks} (+{read[b].LeaksOverAVoid} over a void the fill opened), " +
                    $"thin {read[b].Thin} of which over a fall of 6+ {read[b].ThinDeep} (+{read[b].ThinOverAVoid} over a void); {read[b].First} {read[b].FirstThin}");
            Console.WriteLine($"BANKS seed {seed}: {withBeds.Count} beds read, {read.Sum(b => b.WetColumns)} bed water columns, {read.Sum(b => b.Pairs)} bank pairs: leaks {read.Sum(b => b.Leaks)} " +
                $"(+{read.Sum(b => b.LeaksOverAVoid)} over a void the fill opened), thin {read.Sum(b => b.Thin)}, over a fall of 6+ {read.Sum(b => b.ThinDeep)} (+{read.Sum(b => b.ThinOverAVoid)} over a void)");
        }
        foreach (var refused in network.Stats.LakeBedsRefused)
            Console.WriteLine($"REFUSED course {refused.Course}: {refused.Why} at ({refused.X:0},{refused.Z:0}) reading {refused.Read:0}, its lake's water {refused.Water}");
        Console.WriteLine($"network: {network.Stats.LakeBedsRefused.Count} rivers into a lake refused a bed " +
            $"({string.Join(", ", network.Stats.LakeBedsRefused.GroupBy(r => r.Why).Select(g => $"{g.Key} {g.Count()}"))}), {network.Stats.LakeBedsAlreadyThere} already in their lake's water");
        Console.WriteLine($"TOTAL seed {seed}: {inflows.Count} rivers into {lakes.Count} lakes; {opened} run into their lake's water in generated chunks, " +
            $"{inflows.Count - opened} do not ({noWater} with no river water at the start, {noLake} with no lake water within reach); " +
            $"lakes with a river running in {reachedLake.Count}; {chunks} chunk columns read; {clock.Elapsed.TotalSeconds:0.0} s");
        return 0;
    }

    internal static Outcome Walk(TerrainGenerator generator, Inflow inflow)
    {
        var result = new Outcome { Inflow = inflow };
        // Walk's chunk cache: 32-by-32 chunk columns are generated on first read and reused for
        // the rest of this walk.
        var chunks = new Columns(generator, inflow.Level - Band, inflow.Level + Band);
        int cx = (int)MathF.Floor(inflow.EndX), cz = (int)MathF.Floor(inflow.EndZ);
        // The search window is a square 641 columns wide, centred on the course's end column. Cell
        // (x, z) is stored at (x - cx + Reach) + (z - cz + Reach) * side, and divide and remainder
        // by side recover it.
        int side = Reach * 2 + 1;
        var rings = WorldRings.Snapshot;
        Rivers.RiverNetwork network = generator.RiversFor(rings);
        var drainage = network.Drainage;
        int depression = network.Lakes[inflow.Lake].Depression;
        // The lake's raw level, not WaterTop, decides whether dry ground of its depression can
        // count as lake.
        bool underThePlane = network.Lakes[inflow.Lake].Level < 92;
        bool InWindow(int x, int z) => Math.Abs(x - cx) <= Reach && Math.Abs(z - cz) <= Reach;
        bool OnLake(int x, int z) => drainage.Lattice.Contains(x, z) && drainage.DepId[drainage.Lattice.Nearest(x, z)] == depression;
        // A column of the lake's water: generation calls it lake, or, for a lake under the
        // plane, its depression's ground there lies under the plane.
        bool IsLake(int x, int z, in Col col) => col.Wet && col.Top == inflow.Level
            && (generator.IsLake(x, z) || (underThePlane && OnLake(x, z) && generator.ClassifyHeight(x, z, rings) < 92));
        // Searches square rings of growing Chebyshev radius, up to StartSearch, around the start
        // for the first wet column, taking lower dz then lower dx within a ring. The break leaves
        // the dx loop, and the start check stops the outer two.
        int startX = int.MinValue, startZ = int.MinValue;
        for (int step = 0; step <= StartSearch && startX == int.MinValue; step++)
            for (int dz = -step; dz <= step && startX == int.MinValue; dz++)
                for (int dx = -step; dx <= step; dx++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == step)
                        if (chunks.At((int)MathF.Floor(inflow.StartX) + dx, (int)MathF.Floor(inflow.StartZ) + dz).Wet)
                        { startX = (int)MathF.Floor(inflow.StartX) + dx; startZ = (int)MathF.Floor(inflow.StartZ) + dz; break; }
        // The same ring search around the course's end records the nearest wet column that is not
        // lake. It runs even when no start water is found.
        for (int step = 0; step <= StartSearch && result.EndTop < 0; step++)
            for (int dz = -step; dz <= step && result.EndTop < 0; dz++)
                for (int dx = -step; dx <= step; dx++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == step)
                    {
                        var near = chunks.At(cx + dx, cz + dz);
                        if (near.Wet && !IsLake(cx + dx, cz + dz, in near)) { result.EndTop = near.Top; break; }
                    }
        // Gap stays at int.MaxValue here, so Opens is false.
        if (startX == int.MinValue) { result.NoRiverWater = true; result.ChunkColumns = chunks.Made; return result; }
        result.StartX = startX;
        result.StartZ = startZ;
        // 0-1 breadth-first search with 4-connectivity over a window of Reach each way.
        int origin = (startX - cx + Reach) + ((startZ - cz + Reach) * side);
        var dist = new int[side * side];
        var prev = new int[side * side];
        Array.Fill(dist, int.MaxValue);
        // A linked list serves as the double-ended queue of a 0-1 breadth-first search. Zero-cost
        // steps go to the front and one-cost steps to the back, so columns leave in order of cost.
        var queue = new LinkedList<(int X, int Z)>();
        dist[origin] = 0; prev[origin] = -1;
        queue.AddFirst((startX, startZ));
        ReadOnlySpan<(int, int)> steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        while (queue.Count > 0)
        {
            var (x, z) = queue.First!.Value;
            queue.RemoveFirst();
            // The cost is read from dist, not carried in the queue. A column queued twice, once
            // before a cheaper path was found, is expanded again at its best cost.
            int d = dist[(x - cx + Reach) + ((z - cz + Reach) * side)];
            var col = chunks.At(x, z);
            // A lake column is tested when it leaves the queue, not when it is queued. The first
            // one out therefore has the lowest Gap.
            if (IsLake(x, z, in col))
            {
                result.Gap = d;
                result.ChunkColumns = chunks.Made;
                // the water's top of the column it came from
                int earlier = prev[(x - cx + Reach) + ((z - cz + Reach) * side)];
                var passed = earlier < 0
                    ? col
                    : chunks.At((earlier % side) + cx - Reach, (earlier / side) + cz - Reach);
                result.JunctionTop = passed.Wet ? passed.Top : -1;
                var back = new List<(int X, int Z)>();
                // Follows prev back to the start, whose entry is -1, then reverses the list so it
                // runs from start to lake.
                for (int i = (x - cx + Reach) + ((z - cz + Reach) * side); i >= 0; i = prev[i])
                    back.Add(((i % side) + cx - Reach, (i / side) + cz - Reach));
                back.Reverse();
                for (int i = 1; i < back.Count && result.GapColumns.Count < 8; i++)
                {
                    // Only the steps where the cost rose are kept, the first eight of them.
                    if (dist[(back[i].X - cx + Reach) + ((back[i].Z - cz + Reach) * side)] == dist[(back[i - 1].X - cx + Reach) + ((back[i - 1].Z - cz + Reach) * side)]) continue;
                    var c = chunks.At(back[i].X, back[i].Z);
                    result.GapColumns.Add((back[i].X, back[i].Z, c.Solid, c.Top, c.Wet));
                }
                return result;
            }
            foreach (var (dx, dz) in steps)
            {
                int nx = x + dx, nz = z + dz;
                if (!InWindow(nx, nz)) continue;
                var next = chunks.At(nx, nz);
                // a wet column whose water meets this one's costs nothing
                bool provisioned = next.Wet && !col.LipWith(in next);
                int index = (nx - cx + Reach) + ((nz - cz + Reach) * side);
                if (d + (provisioned ? 0 : 1) < dist[index])
                {
                    dist[index] = d + (provisioned ? 0 : 1);
                    prev[index] = (x - cx + Reach) + ((z - cz + Reach) * side);
                    // Each cell is queued again only when its cost drops.
                    if (provisioned) queue.AddFirst((nx, nz)); else queue.AddLast((nx, nz));
                }
            }
        }
        // The queue emptied without reaching a lake column anywhere in the window.
        result.NoLake = true;
        result.ChunkColumns = chunks.Made;
        return result;
    }
}
