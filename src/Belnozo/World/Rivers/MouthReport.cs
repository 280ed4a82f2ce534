using System.Diagnostics;
using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

/// <summary>
/// How each shape the runtime can send a river to the sea is drawn at a seed. There are three shapes. An ocean mouth
/// is a course that ends at the ocean. An inlet is a lagoon's one strait to the open sea. A lagoon arrival is a course
/// that ends in a lagoon and is walked on through its strait to the sea. For every one of them this builds the REAL
/// network at the seed and walks from the draw's drawn lower end down the water the renderer reads, through every
/// column it reads. It then names where the walk ends: a walk that ends short of the ocean leaves a <b>GAP</b>.
///
/// Read-only for the world. A CSV of every walk is written on request.
/// </summary>
public static partial class MouthReport
{
    /// <summary>
    /// Prints the report for one seed. With <c>census</c> it prints only the census. With <c>at</c> it keeps the three
    /// mouths nearest that point and prints them in detail. With <c>csvPath</c> it also writes every walk as CSV.
    /// </summary>
    public static void Run(int seed, int halfExtent, string? csvPath, (int X, int Z)? at, ProbeOptions options,
        bool census = false)
    {
        var terrain = ProbeTerrain.Create(seed, options);
        var generator = terrain.Generator;
        var clock = Stopwatch.StartNew();
        // Blocks until the rivers are prepared, so the timing printed below includes preparing
        // them.
        generator.PrepareRivers().Wait();
        var network = generator.RiversFor(WorldRings.Snapshot);
        double ready = clock.Elapsed.TotalMilliseconds;
        if (census)
        {
            Console.WriteLine($"Seed {seed}: network ready in {ready:0} ms");
            Census(network);
            return;
        }

        // A non-positive halfExtent means the whole lattice.
        int extent = halfExtent > 0 ? halfExtent : network.Lattice.HalfExtent;
        var cases = MouthWalk.SeaBoundMouths(network, extent);
        // A point narrows the census to the three courses whose drawn ends lie nearest to it, whatever their kind.
        if (at is { } point)
            cases = cases.OrderBy(m => Sq(m.EndX - point.X) + Sq(m.EndZ - point.Z)).Take(3).ToList();
        PrintBeds(network.Stats, "  ");
        Console.WriteLine($"Seed {seed}: network ready in {ready:0} ms; " +
            $"{cases.Count(m => m.Kind == MouthWalk.MouthKind.OceanMouth)} ocean mouths, " +
            $"{cases.Count(m => m.Kind == MouthWalk.MouthKind.Inlet)} lagoon straits and " +
            $"{cases.Count(m => m.Kind == MouthWalk.MouthKind.LagoonArrival)} rivers into a lagoon drawn inside |x|,|z| <= {extent}" +
            (at is { } near ? $" (the 3 nearest ({near.X},{near.Z}))" : ""));

        var outcomes = new System.Collections.Concurrent.ConcurrentBag<MouthWalk.Outcome>();
        // ONE ColumnSet across every mouth, not one per mouth: the walks cross each other's ground (two rivers into
        // one beach), so per-mouth sets would re-read what is about to be read anyway.
        var shared = new MouthWalk.ColumnSet(generator);
        clock.Restart();
        // Leaves four cores free, but never drops below one worker. The shared ColumnSet and the
        // ConcurrentBag are the only state the walks write to concurrently. Each walk is capped at
        // 320.
        Parallel.ForEach(cases, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 4) },
            mouth => outcomes.Add(MouthWalk.Walk(generator, network, mouth, 320, shared)));
        // Parallel completion order is arbitrary. Sorting by kind then id keeps the printout and
        // the CSV the same from run to run.
        var walked = outcomes.OrderBy(o => o.Mouth.Kind).ThenBy(o => o.Mouth.Id).ToList();
        Console.WriteLine($"  walked in {clock.Elapsed.TotalSeconds:0.0} s, {shared.ChunksGenerated} chunks generated " +
            $"({walked.Sum(o => o.ChunksRead)} read by the walks)");

        foreach (var kind in new[] { MouthWalk.MouthKind.OceanMouth, MouthWalk.MouthKind.Inlet, MouthWalk.MouthKind.LagoonArrival })
        {
            var these = walked.Where(o => o.Mouth.Kind == kind).ToList();
            // A gap is measured only when the walk had channel water to start from and found open
            // ocean. The unmeasured ones are listed on their own below, capped at ten.
            var walkable = these.Where(o => !o.NoChannelWater && !o.NoOcean).ToList();
            var gaps = walkable.Where(o => o.Gap > 0).ToList();
            string what = kind switch
            {
                MouthWalk.MouthKind.OceanMouth => "OCEAN MOUTHS (trunks rooted at the ocean)",
                MouthWalk.MouthKind.Inlet => "LAGOON STRAITS (inlets)",
                _ => "RIVERS INTO A LAGOON (trunks rooted at a lagoon, walked on through its strait to the sea)",
            };
            Console.WriteLine($"  {what}: {these.Count} walked");
            Console.WriteLine($"    open into the sea (gap 0): {walkable.Count - gaps.Count}");
            Console.WriteLine($"    STOP SHORT (gap > 0):      {gaps.Count}" +
                (gaps.Count > 0 ? $"  - of which lip-only (water at a level the sea's does not share): " +
                    $"{gaps.Count(o => o.LipSteps == o.Gap)}" : ""));
            Console.WriteLine($"    no channel water to start from: {these.Count(o => o.NoChannelWater)}; " +
                $"no open ocean inside the reach: {these.Count(o => o.NoOcean)}");
            if (gaps.Count > 0)
            {
                // What stops the walk, column by column, over every gap's whole span: a non-lip column whose landform
                // is under the sea plane is sea the carve raised, one at or above it is beach never cut.
                int seaOnly = 0, beachOnly = 0, both = 0;
                long seaColumns = 0, beachColumns = 0;
                foreach (var o in gaps)
                {
                    // 92 is the sea plane used throughout this report, the same value as seaLevel
                    // in PrintMaps. Lip columns are left out here: they are counted apart, as
                    // water standing at a level the sea does not share.
                    int rose = o.GapColumns.Count(g => !g.Lip && generator.LandformHeight(g.X, g.Z) < 92);
                    int shore = o.GapColumns.Count(g => !g.Lip && generator.LandformHeight(g.X, g.Z) >= 92);
                    seaColumns += rose;
                    beachColumns += shore;
                    // Each gap falls into exactly one of three buckets, or none if its span is all
                    // lip columns. Those lip-only gaps are the ones reported above as LipSteps ==
                    // Gap.
                    if (rose > 0 && shore == 0) seaOnly++;
                    else if (shore > 0 && rose == 0) beachOnly++;
                    else if (rose > 0 && shore > 0) both++;
                }

                Console.WriteLine($"    what stops them: SEA RAISED by the carve only {seaOnly}, natural BEACH never cut only {beachOnly}, both {both} " +
                    $"({seaColumns} raised-sea and {beachColumns} beach columns over all their gaps)");

                var sorted = gaps.Select(o => o.Gap).OrderBy(g => g).ToArray();
                Console.WriteLine($"    gap (voxels): min {sorted[0]}, p25 {Pct(sorted, 0.25)}, p50 {Pct(sorted, 0.5)}, p75 {Pct(sorted, 0.75)}, p90 {Pct(sorted, 0.9)}, max {sorted[^1]}");
                Console.WriteLine("    histogram: " + string.Join(", ",
                    new (int low, int high)[] { (1, 1), (2, 2), (3, 4), (5, 8), (9, 16), (17, 32), (33, 64), (65, 9999) }
                        .Select(b => $"{(b.low == b.high ? b.low.ToString() : b.high == 9999 ? $"{b.low}+" : $"{b.low}-{b.high}")}: {sorted.Count(g => g >= b.low && g <= b.high)}")));
            }

            foreach (var o in these.Where(o => o.NoChannelWater || o.NoOcean).Take(10))
                Console.WriteLine("      unmeasured " + Describe(o));
            foreach (var o in gaps.OrderByDescending(o => o.Gap).ThenBy(o => o.Mouth.Id).Take(at is null ? 12 : 3))
                Console.WriteLine("      " + Describe(o));
        }

        if (at is not null)
        {
            foreach (var o in walked)
            {
                Console.WriteLine("  DETAIL " + Describe(o));
                Console.WriteLine($"    drawn channel end ({o.Mouth.EndX:0.0},{o.Mouth.EndZ:0.0}); drawn past it: " +
                    (o.Mouth.PastX.Length == 0 ? "nothing" : string.Join(" -> ",
                        o.Mouth.PastX.Select((x, i) => $"({x:0.0},{o.Mouth.PastZ[i]:0.0})"))));
                foreach (var g in o.GapColumns)
                {
                    var sample = network.Sample(g.X, g.Z);
                    var features = new List<WorldFeature>();
                    generator.Features.Collect(new RectI(g.X, g.Z, g.X, g.Z), features);
                    string feats = features.Count == 0 ? "none" : string.Join("+", features.Select(f => f.Name).Distinct());
                    Console.WriteLine($"      gap column ({g.X},{g.Z}): top solid y {g.SolidTop}, water top {g.WaterTop}{(g.Lip ? " (LIP)" : "")}; " +
                        $"LandformHeight {generator.LandformHeight(g.X, g.Z)}, NaturalHeight {generator.NaturalHeight(g.X, g.Z)}; " +
                        $"network flags {sample.Flags}, clearance {sample.Clearance:0.0}, segment {sample.Segment}; features {feats}");
                }

                PrintMaps(generator, network, o);
            }
        }

        // Ties on gap size are broken by kind, then id, so the same three are picked every run.
        var worst = walked.Where(o => o.Gap > 0).OrderByDescending(o => o.Gap).ThenBy(o => o.Mouth.Kind).ThenBy(o => o.Mouth.Id).Take(3).ToList();
        if (worst.Count > 0)
        {
            Console.WriteLine("  THE WORST, to render:");
            foreach (var o in worst)
                Console.WriteLine($"    Belnozo --shot {seed} {(int)MathF.Round(o.Mouth.EndX)} {(int)MathF.Round(o.Mouth.EndZ)} 120   ({Describe(o)})");
        }

        if (csvPath is not null)
        {
            var sb = new System.Text.StringBuilder("kind,id,endX,endZ,startX,startZ,startSlide,opens,gap,lipSteps,noChannelWater,noOcean,oceanX,oceanZ,chunksRead,visited\n");
            foreach (var o in walked)
                sb.Append(FormattableString.Invariant($"{o.Mouth.Kind},{o.Mouth.Id},{o.Mouth.EndX:0.0},{o.Mouth.EndZ:0.0},{o.StartX},{o.StartZ},{o.StartSlide:0},{o.Opens},{o.Gap},{o.LipSteps},{o.NoChannelWater},{o.NoOcean},{o.OceanX},{o.OceanZ},{o.ChunksRead},{o.ColumnsVisited}\n"));
            File.WriteAllText(csvPath, sb.ToString());
            Console.WriteLine($"  CSV {csvPath}");
        }
    }

    /// <summary>
    /// The beds run to the sea, per kind: the route counts, the length and sand-cut spreads, the cuts over a beach's
    /// top and the beds through a village keep-out.
    /// </summary>
    /// <remarks>
    /// <c>indent</c> is the caller's leading whitespace: the labels are a stage's own text, and a report section that
    /// calls this helper must not print flush left against its neighbours' (the workshop's reports indent theirs).
    /// </remarks>
    public static void PrintBeds(NetworkStats stats, string indent)
    {
        Console.WriteLine($"{indent}beds to the sea (§3.7 step 6, run on to 24 past the REAL shoreline): {stats.Beds.Count}");
        foreach (var kind in Enum.GetValues<BedKind>())
        {
            var these = stats.Beds.Where(b => b.Kind == kind).ToList();
            if (these.Count == 0) continue;
            var lengths = these.Select(b => b.Length).OrderBy(v => v).ToList();
            var cuts = these.Select(b => (float)b.SandCut).OrderBy(v => v).ToList();
            var routes = string.Join(", ", Enum.GetValues<BedRoute>().Select(r => (r, n: these.Count(b => b.Route == r)))
                .Where(t => t.n > 0).Select(t => $"{t.r} {t.n}"));
            Console.WriteLine($"{indent}  {kind,-16} {these.Count,5}: {routes}; length p50 {Percentile(lengths, 0.5):0} p90 {Percentile(lengths, 0.9):0} max {lengths[^1]:0}; " +
                $"sand cut p50 {Percentile(cuts, 0.5):0} p90 {Percentile(cuts, 0.9):0} max {cuts[^1]:0} (total {these.Sum(b => b.SandCut):N0} voxels of centreline); " +
                $"over a beach's top {these.Sum(b => b.HighCut):N0} on {these.Count(b => b.HighCut > 0)} beds; through a village keep-out {these.Count(b => b.ThroughKeepOut)}");
        }
    }

    private static void PrintMaps(TerrainGenerator generator, RiverNetwork network, MouthWalk.Outcome o)
    {
        int seaLevel = 92;

        // One character per height, relative to the sea plane. Below sea-9 it gives '_'. From
        // sea-9 to sea-1 it gives 'a'..'i', so with sea 92, 83 gives 'a' and 91 gives 'i'. From
        // sea to sea+9 it gives '0'..'9', and above that '^'. The bands are exactly ten wide, so
        // each stays one digit or letter.
        static char Height(int w, int sea) => w >= sea - 9
            ? (w >= sea ? (w > sea + 9 ? '^' : (char)('0' + (w - sea))) : (char)('a' + (w - (sea - 9))))
            : '_';
        int cx = (int)MathF.Round(o.Mouth.EndX);
        int cz = (int)MathF.Round(o.Mouth.EndZ);
        const int half = 48;
        const int side = half * 2 + 1;
        var survey = MouthWalk.Survey(generator, cx - half, cz - half, side, side);
        int ex = (int)MathF.Round(o.Mouth.EndX), ez = (int)MathF.Round(o.Mouth.EndZ);
        // int.MinValue stands for "no sea-reach bed drawn". No map column can equal it, so 'E' is
        // then never drawn.
        int ox = o.Mouth.PastX.Length == 0 ? int.MinValue : (int)MathF.Round(o.Mouth.PastX[^1]);
        int oz = o.Mouth.PastZ.Length == 0 ? int.MinValue : (int)MathF.Round(o.Mouth.PastZ[^1]);
        var gapColumns = o.GapColumns.Select(g => (g.X, g.Z)).ToHashSet();
        Console.WriteLine($"    MAPS round ({cx},{cz}), {side} columns a side, north up, x rising to the right.");
        Console.WriteLine("    blocks: ~ water at the sea plane (ground under it < 92), r water standing above the plane, 0-9 dry ground 92..101, ^ higher;");
        Console.WriteLine("            P the channel's drawn end, E the end of its sea-reach bed, S where the walk started, O the open sea it reached, * a gap column");
        Console.WriteLine("    network: C a river channel column, B a sea-reach bed/strait column, L lake, . nothing; landform: a-i 83..91 (under the plane), 0-9 92..101, _ lower, ^ higher");
        for (int j = 0; j < side; j++)
        {
            var rowTop = new System.Text.StringBuilder();
            var rowNetwork = new System.Text.StringBuilder();
            var rowLand = new System.Text.StringBuilder();
            for (int i = 0; i < side; i++)
            {
                int x = cx - half + i, z = cz - half + j;
                var (top, _, land) = survey[i, j];
                // Water over the plane gives 'r' and water level with it gives '~'. With no water,
                // dry ground at or above the plane draws its height. A top below the plane over
                // land below the plane falls to '?'.
                char glyph = top > seaLevel ? 'r' : top == seaLevel ? '~' : land >= seaLevel ? Height(land, seaLevel) : '?';
                // Markers are applied in rising priority, so where several share a column the
                // later one wins. 'E' beats 'P', 'P' beats 'O', 'O' beats 'S', and 'S' beats a gap
                // column.
                if (gapColumns.Contains((x, z))) glyph = '*';
                if (x == o.StartX && z == o.StartZ) glyph = 'S';
                // When the walk found no ocean, OceanX/OceanZ hold no real point, so no 'O' is
                // drawn for them.
                if (x == o.OceanX && z == o.OceanZ && !o.NoOcean) glyph = 'O';
                if (x == ex && z == ez) glyph = 'P';
                if (x == ox && z == oz) glyph = 'E';
                rowTop.Append(glyph);
                // Lake takes priority over channel. A channel column that is also a sea reach
                // shows as 'B'.
                var sample = network.Sample(x, z);
                rowNetwork.Append((sample.Flags & WaterFlags.Lake) != 0 ? 'L'
                    : (sample.Flags & WaterFlags.Channel) != 0 ? ((sample.Flags & WaterFlags.SeaReach) != 0 ? 'B' : 'C') : '.');
                rowLand.Append(Height(generator.LandformHeight(x, z), seaLevel));
            }

            Console.WriteLine($"    {rowTop}   {rowNetwork}   {rowLand}");
        }
    }

    /// <summary>
    /// The census of the sea-bound ends over the whole lattice, one row per kind: how far each is drawn on from its
    /// channel's end to the sea it is rooted at (0 where it ends in that water already). A trunk rooted at a lagoon
    /// that holds no strait has no way on, and counts as a body with no such node.
    /// </summary>
    private static void Census(RiverNetwork network)
    {
        var mouths = MouthWalk.SeaBoundMouths(network, network.Lattice.HalfExtent);
        static double Drawn(MouthWalk.MouthCase m)
        {
            double length = 0;
            float x = m.EndX, z = m.EndZ;
            for (int i = 0; i < m.PastX.Length; i++)
            {
                length += MathF.Sqrt(Sq(m.PastX[i] - x) + Sq(m.PastZ[i] - z));
                (x, z) = (m.PastX[i], m.PastZ[i]);
            }
            return length;
        }
        List<double> Of(MouthWalk.MouthKind kind) => mouths.Where(m => m.Kind == kind).Select(Drawn).ToList();
        CensusRow("ocean mouths", Of(MouthWalk.MouthKind.OceanMouth));
        CensusRow("lagoon straits", Of(MouthWalk.MouthKind.Inlet));
        var arrivals = Of(MouthWalk.MouthKind.LagoonArrival);
        var drainage = network.Drainage;
        foreach (var course in drainage.Courses)
            if (course is { IsTrunk: true, Root: CourseRoot.LagoonInlet }
                && (course.RootBody < 0 || drainage.SeaBodies[course.RootBody].Inlet < 0))
                arrivals.Add(double.PositiveInfinity);
        CensusRow("rivers into a lagoon", arrivals);
    }

    private static string Describe(MouthWalk.Outcome o)
    {
        string end = $"{(o.Mouth.Kind == MouthWalk.MouthKind.Inlet ? "inlet" : o.Mouth.Kind == MouthWalk.MouthKind.LagoonArrival ? "lagoon-fed course" : "course")} {o.Mouth.Id} " +
            $"ending ({o.Mouth.EndX:0},{o.Mouth.EndZ:0}): ";
        string verdict = o.NoChannelWater ? "NO CHANNEL WATER"
            : (o.NoOcean ? $"no open ocean within reach (start ({o.StartX},{o.StartZ}))"
                : o.Gap == 0 ? $"opens (start ({o.StartX},{o.StartZ}), ocean at ({o.OceanX},{o.OceanZ}))"
                : $"GAP {o.Gap}{(o.LipSteps > 0 ? $" ({o.LipSteps} lip)" : "")} from start ({o.StartX},{o.StartZ}) to ocean ({o.OceanX},{o.OceanZ})");
        // StartSlide is shown only when positive. It is how far the start moved down the channel
        // from the drawn end to reach water.
        return end + verdict + (o.StartSlide > 0f ? $" [start slid {o.StartSlide:0} down the channel]" : "");
    }

    /// <summary>
    /// Nearest-rank percentile over an ascending array: index ceil(q*n)-1, clamped. With 10 gaps,
    /// p25 is sorted[2] and p90 is sorted[8]. The array must hold at least one entry; callers only
    /// reach it when gaps.Count &gt; 0.
    /// </summary>
    private static int Pct(int[] sorted, double q) => sorted[Math.Clamp((int)Math.Ceiling(q * sorted.Length) - 1, 0, sorted.Length - 1)];

    private static float Sq(float v) => v * v;

    /// <summary>One percentile of an ascending-sorted list (nearest-rank), 0 from an empty one.</summary>
    internal static float Percentile(List<float> sorted, double q) => sorted.Count == 0 ? 0f
        : sorted[Math.Clamp((int)Math.Ceiling(q * sorted.Count) - 1, 0, sorted.Count - 1)];

    /// <summary>
    /// One table row for a census distribution a report measures as it goes (instead of storing the record): the
    /// count, how many were already there, the path p50/p90 (NaN from an empty list) and max (0 from an empty list),
    /// and how many of the lengths are not finite, counted as bodies that no longer hold such a node.
    /// </summary>
    internal static void CensusRow(string what, List<double> lengths)
    {
        // Non-finite lengths are left out of the percentiles and max, and counted on their own as
        // bodyless. An entry of 0 counts as "already there".
        var finite = lengths.Where(double.IsFinite).OrderBy(v => v).ToList();
        int bodyless = lengths.Count(v => !double.IsFinite(v));
        Console.WriteLine($"  CENSUS: {what}: {lengths.Count}; already there {finite.Count(v => v == 0)}; path p50 {PercentileOrNaN(finite, 0.5):0} p90 {PercentileOrNaN(finite, 0.9):0} " +
            $"max {(finite.Count > 0 ? finite[^1] : 0d):0} voxels; no such node in the body {bodyless}");
    }

    /// <summary>
    /// Nearest-rank, NaN from an empty list. The census prints that as "NaN" rather than a
    /// misleading 0.
    /// </summary>
    internal static double PercentileOrNaN(List<double> sorted, double q)
    {
        if (sorted.Count == 0)
        {
            return double.NaN;
        }

        int index = Math.Clamp((int)Math.Ceiling(q * sorted.Count) - 1, 0, sorted.Count - 1);
        return sorted[index];
    }
}
