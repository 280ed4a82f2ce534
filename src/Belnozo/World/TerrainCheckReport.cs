/*
 * Measures generated terrain without a window or GPU and prints a pass/fail report. Run resets the
 * shared biome rules and then calls each survey in a fixed sequence. Each survey builds
 * ProbeTerrain instances for its seeds, prints raw measurement lines, and appends Gate rows to one
 * shared list, which Run prints as a table at the end. Walk is the row-walk kernel: it classifies
 * height steps along one row into a TransectCounts, and parallel walks merge those with Add.
 * FindTransects ranks candidate rows by how often a predicate holds, and FindCoast and
 * FindRingWall return the first matching column or null.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Belnozo.World.Features;

namespace Belnozo.World;


/// <summary>
/// Runs the terrain probes through ProbeTerrain, with no window and no GPU, prints each
/// measurement and ends in a table of gates with a PASS/FAIL verdict against today's suite
/// bound and the design target.
/// </summary>
public static partial class TerrainCheckReport
{
    /// <summary>
    /// Water level. Any column whose height is at or below this counts as wet, and the surveys
    /// either skip it or stop on it.
    /// </summary>
    private const int Sea = 92;
    /// <summary>
    /// Height cap for the "below the line" counts. Stacks, paired faces and lowland heights that
    /// rise above it are left out of those counts.
    /// </summary>
    private const int MountainLine = 160;

    // The seeds and centres of the three squares the tread survey measures.
    internal static readonly (int Seed, int X, int Z)[] Squares =
    [
        (20260821, 2200, 1900),
        (4242, 1500, -2000),
        (20260904, 500, -3000),
    ];

    // The z rows the cliff and stack walks follow.
    internal static readonly int[] CliffRows = [-2100, -900, -300, 300, 900, 1500, 2100, 2700];

    /// <summary>
    /// Runs the surveys one after another on the calling thread, and the surveys may parallelise
    /// internally. Shelves through Treads add to the gate list only outside their parallel loops,
    /// so a plain List is shared.
    /// </summary>
    public static void Run(ProbeOptions options)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        List<Gate> gates = [];
        // Resets the shared biome rules before the first probe is created. Several surveys reset
        // again after creating their own probes.
        BiomeRules.Reset();

        Shelves(options, gates);
        Cliffs(options, gates);
        Seams(options, gates);
        Villages(options, gates);
        Pois(options, gates);
        Water(options, gates);
        Lowland(options, gates);
        Stacks(options, gates);
        Treads(options, gates);
        RampWalls(options, gates);

        Console.WriteLine();
        Console.WriteLine("GATES (suite = today's check bound; design = docs/terrain-v2-design.md section 9.2 " +
                          "R-1 gate, a Terraced target - informational on Legacy)");
        // The header widths match the row format below: 44, 22, 18, 5, 26 and 5. The two blank
        // five-wide columns hold the suite and design verdicts.
        Console.WriteLine(
            $"  {"row",-44} {"value",-22} {"suite",-18} {"",-5} {"design",-26} {"",-5}");
        foreach (Gate gate in gates)
            Console.WriteLine(
                $"  {gate.Row,-44} {gate.Value,-22} {gate.Suite,-18} {Verdict(gate.SuitePass),-5} {gate.Design,-26} {Verdict(gate.DesignPass),-5}");
        Console.WriteLine($"terraincheck done in {stopwatch.Elapsed.TotalSeconds:0.0} s");
    }

    /// <summary>
    /// A null flag means that side of the gate has no bound, so it prints blank. Otherwise the flag
    /// prints PASS or FAIL.
    /// </summary>
    private static string Verdict(bool? pass) => pass is null ? "" : pass.Value ? "PASS" : "FAIL";

    /// <summary>
    /// Flat discs on two seeds: up to 200 dry discs of radius 110 on a 25x25 lattice at 480-voxel
    /// spacing, sampled every 8 voxels. A disc with any sample at or below sea level is skipped; a
    /// disc whose relief is at most 4 counts as flat.
    /// </summary>
    private static void Shelves(ProbeOptions options, List<Gate> gates)
    {
        // Each seed gets its own probe and its own gate row.
        int[] seeds = [1721463370, 1];
        foreach (int seed in seeds)
        {
            ProbeTerrain terrain = ProbeTerrain.Create(seed, options);
            int boxes = 0;
            int flat = 0;
            int mild = 0;
            // Centres run row-major over bx and bz from -12 to 12, which is 625 candidates. The
            // loops stop as soon as 200 dry discs are counted, so when dry ground is common the
            // later rows are never sampled.
            for (int bz = -12; bz <= 12 && boxes < 200; bz++)
            for (int bx = -12; bx <= 12 && boxes < 200; bx++)
            {
                // Centres sit 480 apart, so discs of radius 110 never overlap one another.
                int x0 = bx * 480;
                int z0 = bz * 480;
                int low = int.MaxValue;
                int high = int.MinValue;
                bool skip = false;
                // The outer loop tests skip and the inner loop breaks, so one wet sample ends the
                // whole disc.
                for (int x = -110; x <= 110 && !skip; x += 8)
                for (int z = -110; z <= 110; z += 8)
                {
                    // Only lattice points inside the circle are kept. For example, (104, 40) gives
                    // 10816 + 1600 = 12416, which is more than 12100, so it is dropped.
                    if ((long)x * x + (long)z * z > 110 * 110)
                        continue;

                    int h = terrain.Height(x0 + x, z0 + z);
                    if (h <= Sea)
                    {
                        skip = true;
                        break;
                    }

                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                }

                // A disc hit by water is discarded rather than counted as dry. The low > high test
                // catches a disc that never updated its sentinels.
                if (skip || low > high)
                    continue;

                boxes++;
                // Relief is high minus low over the dry samples. At most 4 counts as flat and at
                // most 15 as mild, so every flat disc is also mild.
                if (high - low <= 4)
                    flat++;
                if (high - low <= 15)
                    mild++;
            }

            // Max(1, boxes) avoids dividing by zero when every disc is wet, and the percentage is
            // then 0.
            double percent = 100.0 * flat / Math.Max(1, boxes);
            Console.WriteLine(
                $"SHELVES seed {seed}: dry {boxes}, flat(<=4) {flat} = {percent:0.0}% (floor 4%), " +
                $"relief<=15 {100.0 * mild / Math.Max(1, boxes):0.0}%");
            // The suite check uses integers, flat*100 >= boxes*4, so 8 flat discs out of 200 pass
            // at exactly 4%. The design check compares the double percent against 6.
            gates.Add(new Gate(
                $"shelves {seed}: flat discs",
                $"{percent:0.0}% of {boxes}",
                "dry>=100, >=4%",
                boxes >= 100 && flat * 100 >= boxes * 4,
                ">=6.0% (M2 hard >=5.0%)",
                percent >= 6.0));
        }
    }

    /// <summary>
    /// Walks 16001 surface columns east of x0 along row z. A stride is the height change between
    /// neighbouring columns with both above sea level; river cuts of 4 or more are not counted, and
    /// strides of 3 or more within reach of a chasm are dropped from the smear, mid and stack counts.
    /// Two or three same-sign strides under 5 that add up to 5 make a smear; faces (strides of 5 or
    /// more) of one sign less than 16 columns apart make a stack.
    /// </summary>
    internal static TransectCounts Walk(ProbeTerrain probe, int x0, int z)
    {
        // 16000 strides need 16001 heights, and index i holds the column x0 + i.
        const int length = 16000;
        int[] heights = new int[length + 1];
        for (int i = 0; i <= length; i++)
            heights[i] = probe.Height(x0 + i, z);

        TransectCounts counts = new();
        // deltas[i] and counted[i] describe the step from column i-1 to column i, and index 0 is
        // unused. Each call owns these arrays and the chasm cache, so the parallel row walks share
        // nothing but the probe.
        int[] deltas = new int[length + 1];
        bool[] counted = new bool[length + 1];
        // Chasm lookups are memoised per x on this row, because NearChasm tests overlapping
        // six-column windows for many neighbouring strides.
        Dictionary<int, bool> chasmCache = [];

        bool Chasm(int x)
        {
            if (!chasmCache.TryGetValue(x, out bool chasm))
                return chasmCache[x] = probe.Generator.IsChasm(x, z);
            return chasm;
        }

        bool NearChasm(int i)
        {
            // The window is columns i-3 to i+2. It covers both ends of stride i (columns i-1 and
            // i) plus two columns on each side.
            for (int x = x0 + i - 3; x <= x0 + i + 2; x++)
                if (Chasm(x))
                    return true;
            return false;
        }

        // This is the open stack's state, shared by CloseStack and the last pass: the number of
        // faces so far, their summed stride, and the highest top of any face in it.
        int stackFaces = 0;
        int stackHeight = 0;
        int stackTop = 0;

        // Records the open stack, if there is one, and then zeroes the state. The histogram
        // buckets the summed height as <=8, 9-14, 15-20, 21-26 and 27+, so a stack of height 17
        // lands in bucket 2. Only stacks whose top is at or below MountainLine feed the below-line
        // counts.
        void CloseStack()
        {
            if (stackFaces == 0)
                return;

            counts.Stacks++;
            counts.StackHistogram[stackHeight <= 8 ? 0 : stackHeight <= 14 ? 1 : stackHeight <= 20 ? 2 : stackHeight <= 26 ? 3 : 4]++;
            if (stackTop <= MountainLine)
            {
                if (stackHeight > 18)
                    counts.StacksOver18BelowLine++;
                counts.TallestStackBelowLine = Math.Max(counts.TallestStackBelowLine, stackHeight);
            }

            stackFaces = 0;
            stackHeight = 0;
            stackTop = 0;
        }

        // The first pass classifies strides. A flat stride, or any stride touching a column at or
        // below sea level, stays uncounted and is invisible to every later pass.
        for (int i = 1; i <= length; i++)
        {
            deltas[i] = heights[i] - heights[i - 1];
            int stride = Math.Abs(deltas[i]);
            if (stride == 0 || Math.Min(heights[i], heights[i - 1]) <= Sea)
                continue;
            // A stride of 4 or more at a river column is treated as a cut and dropped. Gentler
            // strides at river columns still count.
            if (stride >= 4 && probe.IsRiver(x0 + i, z))
                continue;

            // counted marks the strides the later passes may use. Walls, Gentle, Mid, Over8 and
            // MaxStride are fixed here and are not revised when the chasm pass unmarks a stride.
            counted[i] = true;
            if (stride > 8)
                counts.Over8++;
            counts.MaxStride = Math.Max(counts.MaxStride, stride);
            // The bands are: 5 or more is a wall, 1 or 2 is gentle, and 3 or 4 is mid.
            if (stride >= 5)
                counts.Walls++;
            else if (stride <= 2)
                counts.Gentle++;
            else
                counts.Mid++;
        }

        // The second pass must run before the smear, mid and stack passes. It unmarks strides of 3
        // or more near a chasm so those passes ignore them.
        for (int i = 1; i <= length; i++)
        {
            if (counted[i] && Math.Abs(deltas[i]) >= 3 && NearChasm(i))
            {
                counted[i] = false;
                counts.ChasmSkipped++;
            }
        }

        // The smear pass starts at a counted stride under 5 and adds up to two following strides
        // of the same sign, each counted and under 5, stopping as soon as the total reaches 5. For
        // example, +2,+3 is a two-stride smear, +1,+1,+3 is a three-stride smear, and +1,+1,+1 is
        // no smear.
        for (int i = 1; i <= length; i++)
        {
            if (!counted[i] || Math.Abs(deltas[i]) >= 5)
                continue;

            int sign = Math.Sign(deltas[i]);
            int move = Math.Abs(deltas[i]);
            int span = 0;
            // The bound keeps next within the array at the row's east end, so a smear can't run
            // past index length.
            for (int k = 2; k <= 3 && i + k - 1 <= length; k++)
            {
                int next = i + k - 1;
                if (!counted[next] || Math.Sign(deltas[next]) != sign || Math.Abs(deltas[next]) >= 5)
                    break;

                move += Math.Abs(deltas[next]);
                if (move >= 5)
                {
                    span = k;
                    break;
                }
            }

            if (span != 0)
            {
                counts.Smears++;
                // Jumps past the strides this smear used so they can't start another smear. The
                // loop increment then moves on from the last one.
                i += span - 1;
            }
        }

        // The mid pass splits counted 3-4 strides by whether both neighbouring raw deltas are
        // zero. Strides at index 1 and at length always count as other. Chasm-dropped strides are
        // missing here, so LoneMids + OtherMids can fall short of Mid.
        for (int i = 1; i <= length; i++)
        {
            if (!counted[i])
                continue;

            int stride = Math.Abs(deltas[i]);
            if (stride < 3 || stride > 4)
                continue;

            if (i > 1 && i < length && deltas[i - 1] == 0 && deltas[i + 1] == 0)
                counts.LoneMids++;
            else
                counts.OtherMids++;
        }

        // lastFace starts at half of int.MinValue, so i - lastFace cannot overflow. The stackFaces
        // > 0 guard keeps the gap check idle until the first face.
        int stackSign = 0;
        int lastFace = int.MinValue / 2;
        for (int i = 1; i <= length; i++)
        {
            // A gap of 16 or more columns since the last face closes the stack. The check runs
            // before the counted test, so uncounted strides still widen the gap. Faces at 100 and
            // 115 share a stack, but faces at 100 and 116 do not.
            if (stackFaces > 0 && i - lastFace >= 16)
                CloseStack();
            if (!counted[i])
                continue;

            int stride = Math.Abs(deltas[i]);
            int top = Math.Max(heights[i], heights[i - 1]);
            // This is tallied for every counted stride, before the face filter below, using the
            // higher of the stride's two columns.
            if (stride > 6 && top < 300)
                counts.Over6Below300++;
            if (stride < 5)
                continue;

            counts.Faces++;
            // TwelveFacesBelowLine takes two adjacent counted faces of the same sign whose three
            // columns all stand at or below MountainLine. Heights 150, 156, 162 fail, because 162
            // is above 160.
            if (i < length && counted[i + 1] && Math.Abs(deltas[i + 1]) >= 5 &&
                Math.Sign(deltas[i + 1]) == Math.Sign(deltas[i]) && Math.Max(top, heights[i + 1]) <= MountainLine)
                counts.TwelveFacesBelowLine++;

            int sign = Math.Sign(deltas[i]);
            // A face of the other sign ends the current stack, and this face starts a new one.
            if (stackFaces > 0 && sign != stackSign)
                CloseStack();
            stackSign = sign;
            stackHeight += stride;
            stackFaces++;
            stackTop = Math.Max(stackTop, top);
            lastFace = i;
        }

        // Closes a stack that is still open at the row's end. Without this, that stack would be
        // lost.
        CloseStack();
        return counts;
    }

    /// <summary>
    /// Stride counts along the cliff rows on one seed, each row walked from x -8000: walls, gentle
    /// strides, mids and strides over 8 against today's bounds, and smears, lone boundary mids and
    /// 12-faces below the mountain line against the design's.
    /// </summary>
    private static void Cliffs(ProbeOptions options, List<Gate> gates)
    {
        // One seed and eight rows, with each walk covering 16000 columns east from x -8000.
        const int x0 = -8000;
        const int seed = 1721463370;
        ProbeTerrain terrain = ProbeTerrain.Create(seed, options);
        TransectCounts[] rows = new TransectCounts[CliffRows.Length];
        // The rows walk in parallel on one shared probe. Each writes its own array slot, and
        // totals fold afterwards in row order.
        Parallel.For(0, CliffRows.Length, r => rows[r] = Walk(terrain, x0, CliffRows[r]));
        TransectCounts totals = new();
        foreach (TransectCounts row in rows)
            totals.Add(row);
        Console.WriteLine(
            $"CLIFFS seed {seed}: walls {totals.Walls} (>=4), gentle {totals.Gentle} (>=100), mid " +
            $"{totals.Mid} (<=20), over8 {totals.Over8} (0), max stride {totals.MaxStride}");
        // The lone-mid bound grows with the wall count. For example, 150 walls gives floor(60) +
        // 20 = 80.
        int midBound = (int)Math.Floor(0.4 * totals.Walls) + 20;
        Console.WriteLine(
            $"CLIFFS+ seed {seed} (section 7.1 replacement, L2): smears {totals.Smears} (<=20), lone " +
            $"boundary mids {totals.LoneMids} (<=0.4*walls+20 = {midBound}), other mids " +
            $"{totals.OtherMids}, 12-faces below {MountainLine} {totals.TwelveFacesBelowLine} (0), " +
            $"strides skipped at chasms {totals.ChasmSkipped}");
        // A null suite flag marks a row that only the design bounds. The mid row has no design
        // verdict, because the design judges the smear and lone-mid rows instead.
        gates.Add(new Gate("cliffs: over8", $"{totals.Over8}", "0", totals.Over8 == 0, "0",
            totals.Over8 == 0));
        gates.Add(new Gate("cliffs: walls", $"{totals.Walls}", ">=4", totals.Walls >= 4, ">=150",
            totals.Walls >= 150));
        gates.Add(new Gate("cliffs: gentle", $"{totals.Gentle}", ">=100", totals.Gentle >= 100,
            ">=100", totals.Gentle >= 100));
        gates.Add(new Gate("cliffs: mid (today's bound)", $"{totals.Mid}", "<=20",
            totals.Mid <= 20, "replaced (7.1)", null));
        gates.Add(new Gate("cliffs: smears", $"{totals.Smears}", "-", null, "<=20",
            totals.Smears <= 20));
        gates.Add(new Gate("cliffs: lone boundary mids", $"{totals.LoneMids}", "-", null,
            $"<={midBound}", totals.LoneMids <= midBound));
        gates.Add(new Gate("cliffs: 12-faces below 160", $"{totals.TwelveFacesBelowLine}", "-",
            null, "0", totals.TwelveFacesBelowLine == 0));
    }

    /// <summary>Climate-seam neighbour steps over three seeds, then across the far country (worst <= 3).</summary>
    private static void Seams(ProbeOptions options, List<Gate> gates)
    {
        // These totals pool all three seeds and all four rows of the climate part.
        int worst = 0;
        int seams = 0;
        int over3 = 0;
        foreach (int seed in new[] { 4242, 1, 29694 })
        {
            ProbeTerrain terrain = ProbeTerrain.Create(seed, options);
            TerrainGenerator generator = terrain.Generator;
            foreach (int z in new[] { -1200, 0, 900, 2100 })
            {
                int previousHeight = terrain.Height(-3000, z);
                // The biome here comes from temperature and humidity alone through ClimateBiome,
                // not from terrain.Biome. So a seam is any change of climate class between
                // neighbouring columns.
                Biome previousBiome = TerrainGenerator.ClimateBiome(
                    generator.GetTemperature(-3000, z), generator.GetHumidity(-3000, z));
                // Each row makes 6000 steps from x -3000 to 3000. A seam counts only when both of
                // its columns are above sea level.
                for (int x = -2999; x <= 3000; x++)
                {
                    int height = terrain.Height(x, z);
                    Biome biome = TerrainGenerator.ClimateBiome(
                        generator.GetTemperature(x, z), generator.GetHumidity(x, z));
                    if (biome != previousBiome && height > Sea && previousHeight > Sea)
                    {
                        seams++;
                        int step = Math.Abs(height - previousHeight);
                        worst = Math.Max(worst, step);
                        if (step > 3)
                            over3++;
                    }

                    previousHeight = height;
                    previousBiome = biome;
                }
            }
        }

        Console.WriteLine($"SEAMS: {seams} seams, worst step {worst}, over 3: {over3} (0)");
        gates.Add(new Gate("seams: climate worst step", $"{worst} ({seams} seams)", "<=3",
            worst <= 3, "<=3", worst <= 3));

        // The far country too: six bearings walked from just inside corruption ring 2 to just
        // past ring 3, counting the steps where a far biome meets another biome on dry land.
        {
            ProbeTerrain terrain = ProbeTerrain.Create(20260904, options);
            // Resets the shared biome rules after creating this probe, before its columns are
            // read.
            BiomeRules.Reset();
            // The band starts 900 (converted by WorldScale.ToVoxels) inside ring 2's inner radius
            // and ends the same distance past ring 3's inner radius.
            long from = BiomeCorruption.InnerRadiusVoxels(2) - (long)WorldScale.ToVoxels(900f);
            long to = BiomeCorruption.InnerRadiusVoxels(3) + (long)WorldScale.ToVoxels(900f);
            // Six fixed bearings, in radians.
            float[] angles = [0.31f, 1.27f, 2.42f, 3.66f, 4.81f, 5.59f];
            (int Seams, int Worst, int Over3)[] routes =
                new (int Seams, int Worst, int Over3)[angles.Length];
            Parallel.For(0, angles.Length, a =>
            {
                float cos = MathF.Cos(angles[a]);
                float sin = MathF.Sin(angles[a]);
                // Casting to int truncates toward zero, so consecutive m can land on the same
                // column. Those repeats are skipped so each comparison is between two distinct
                // columns.
                int previousX = (int)(from * cos);
                int previousZ = (int)(from * sin);
                int previousHeight = terrain.Height(previousX, previousZ);
                Biome previousBiome = terrain.Biome(previousX, previousZ);
                int seams = 0;
                int worst = 0;
                int over3 = 0;
                for (long m = from + 1; m <= to; m++)
                {
                    int x = (int)(m * cos);
                    int z = (int)(m * sin);
                    if (x == previousX && z == previousZ)
                        continue;

                    int height = terrain.Height(x, z);
                    Biome biome = terrain.Biome(x, z);
                    // Unlike the climate part, this uses terrain.Biome and counts a seam only when
                    // a far biome is on at least one side.
                    if (biome != previousBiome &&
                        (BiomeCorruption.IsFar(biome) || BiomeCorruption.IsFar(previousBiome)) &&
                        height > Sea && previousHeight > Sea)
                    {
                        seams++;
                        int step = Math.Abs(height - previousHeight);
                        worst = Math.Max(worst, step);
                        if (step > 3)
                            over3++;
                    }

                    previousHeight = height;
                    previousBiome = biome;
                    previousX = x;
                    previousZ = z;
                }

                // Each bearing writes its own slot, and sums and the maximum are taken after the
                // parallel loop.
                routes[a] = (seams, worst, over3);
            });
            int farSeams = routes.Sum(r => r.Seams);
            int farWorst = routes.Max(r => r.Worst);
            int farOver3 = routes.Sum(r => r.Over3);
            Console.WriteLine(
                $"FARSEAMS seed 20260904: {farSeams} seams, worst step {farWorst}, over 3: " +
                $"{farOver3} (0)");
            // The suite bound also needs at least one seam, so a band that never meets a far biome
            // fails instead of passing with worst 0.
            gates.Add(new Gate("seams: far-country worst step", $"{farWorst} ({farSeams} seams)",
                "<=3, seams>0", farWorst <= 3 && farSeams > 0, "<=3", farWorst <= 3));
        }
    }

    /// <summary>
    /// Collects every settlement site in the (2r+1)^2 cells around the origin, so r 12 gives 625
    /// cells. Cells are queried in parallel into a ConcurrentBag, whose order is not fixed, so the
    /// result is sorted by X then Z.
    /// </summary>
    private static List<SettlementSite> Sites(TerrainGenerator terrain, int cellRadius)
    {
        List<(int, int)> cells = [];
        for (int z = -cellRadius; z <= cellRadius; z++)
        for (int x = -cellRadius; x <= cellRadius; x++)
            cells.Add((x, z));
        ConcurrentBag<SettlementSite> sites = [];
        Parallel.ForEach(cells, c =>
        {
            if (terrain.Settlements.In(c.Item1, c.Item2) is { } site)
                sites.Add(site);
        });
        return sites.OrderBy(s => s.X).ThenBy(s => s.Z).ToList();
    }

    /// <summary>
    /// Village counts over 25x25 cells (>= 10, design >= 20) with the mean nearest-neighbour
    /// distance, the road-reach fraction and the closest pair, then over 41x41 cells on five seeds
    /// (design total >= 236).
    /// </summary>
    private static void Villages(ProbeOptions options, List<Gate> gates)
    {
        // Annotates the output when the probe does not use the network river plan.
        string plan =
            options.Rivers == ProbeRivers.Network ? "" : " [sites stand beside the generator's own rivers]";
        foreach (int seed in new[] { 4242, 20260904, 7 })
        {
            TerrainGenerator generator = ProbeTerrain.Create(seed, options).Generator;
            BiomeRules.Reset();
            Stopwatch sw = Stopwatch.StartNew();
            // 25x25 cells.
            List<SettlementSite> sites = Sites(generator, 12);
            double nearestSum = 0;
            int count = 0;
            int reachable = 0;
            float closest = float.MaxValue;
            foreach (SettlementSite site in sites)
            {
                float nearest = float.MaxValue;
                // Brute-force nearest neighbour over the whole list. A site at identical
                // coordinates is treated as itself and skipped, and a lone site keeps
                // float.MaxValue.
                foreach (SettlementSite other in sites)
                    if (other.X != site.X || other.Z != site.Z)
                        nearest = Math.Min(nearest, SettlementSites.Distance(site, other));
                // Only sites within 9216 of the origin on both axes enter the mean, reach and
                // closest figures. Their neighbours are still searched over the whole list, so
                // sites near the edge are not penalised.
                if (Math.Abs(site.X) <= 9216 && Math.Abs(site.Z) <= 9216)
                {
                    closest = Math.Min(closest, nearest);
                    nearestSum += nearest;
                    count++;
                    if (nearest <= SettlementSites.MaxRoadLength)
                        reachable++;
                }
            }

            // Converts the mean to cells by dividing by 1024, so a mean of 4096 gives 4.0. Max(1,
            // count) keeps an empty central set from dividing by zero.
            double meanNearestCells = nearestSum / Math.Max(1, count) / 1024.0;
            Console.WriteLine(
                $"VILLAGES seed {seed}: {sites.Count} in 25x25 cells (>=10), mean nearest " +
                $"{meanNearestCells:0.0} cells (3-8), {sw.ElapsedMilliseconds} ms{plan}");
            Console.WriteLine(
                $"VILLAGES+ seed {seed}: {reachable} of {count} within road reach (>=80%), closest " +
                $"nearest {closest:0} voxels (>= 2888)");
            // The suite pass needs every test to hold. The count > 0 test stops an empty central
            // area from passing the reach test as 0 >= 0.
            bool pass = sites.Count >= 10 && count > 0 && meanNearestCells >= 3 &&
                        meanNearestCells <= 8 && reachable >= count * 0.8 &&
                        closest >= 2888f;
            gates.Add(new Gate($"villages 25x25 seed {seed}",
                $"{sites.Count}, nearest {meanNearestCells:0.0}", ">=10, 3-8, 80%", pass, ">=20",
                sites.Count >= 20));
        }

        // The design's second density, with the sums the L2 decision pins from.
        int total = 0;
        List<string> sums = [];
        foreach (int seed in new[] { 4242, 20260904, 7, 1, 20260821 })
        {
            TerrainGenerator generator = ProbeTerrain.Create(seed, options).Generator;
            BiomeRules.Reset();
            Stopwatch sw = Stopwatch.StartNew();
            // 41x41 cells, which is 1681 cells per seed.
            int count = Sites(generator, 20).Count;
            total += count;
            sums.Add($"{seed} {count}");
            Console.WriteLine($"VILLAGES41 seed {seed}: {count} in 41x41 cells, {sw.ElapsedMilliseconds} ms{plan}");
        }

        Console.WriteLine(
            $"VILLAGES41 total: {total} over 5 seeds ({string.Join(", ", sums)}); design B measured 251 at a01052a");
        gates.Add(new Gate("villages 41x41 x 5 seeds", $"{total}", "-", null, ">=236", total >= 236));
    }

    /// <summary>POIs per village over 13x13 settlement cells against the suite's 10-32.</summary>
    private static void Pois(ProbeOptions options, List<Gate> gates)
    {
        TerrainGenerator generator = ProbeTerrain.Create(20260821, options).Generator;
        int villages = 0;
        int pois = 0;
        Stopwatch sw = Stopwatch.StartNew();
        List<WorldFeature> probe = [];
        // 13x13 cells of 1024, with cx and cz from -6 to 6. RectI is built with inclusive maxima,
        // so neighbouring cells abut without overlapping.
        for (int cz = -6; cz <= 6; cz++)
        for (int cx = -6; cx <= 6; cx++)
        {
            int minX = cx * 1024;
            int minZ = cz * 1024;
            generator.Features.Collect(
                new RectI(minX, minZ, minX + 1024 - 1, minZ + 1024 - 1),
                probe);
            // One footprint per settlement, however many ground pieces it has.
            villages += probe.OfType<VillageGroundFeature>().Select(f => f.Bounds).Distinct().Count();
            pois += probe.OfType<PoiFeature>().Count();
        }

        // The ratio is 0 with no villages. The suite gate also demands villages > 0 so that case
        // fails.
        float ratio = villages == 0 ? 0f : (float)pois / villages;
        string plan = options.Rivers == ProbeRivers.Network ? "" : " [the generator's own plan]";
        Console.WriteLine(
            $"POIS seed 20260821: villages {villages} (cell-summed), POIs {pois}, ratio " +
            $"{ratio:0.0} (10-32), {sw.ElapsedMilliseconds} ms{plan}");
        // Uses a pattern range check, inclusive at both ends, against 10-32 for the suite and
        // 12-28 for the design.
        gates.Add(new Gate("POI ratio 20260821", $"{ratio:0.0} ({pois}/{villages})", "10-32",
            villages > 0 && ratio is >= 10f and <= 32f, "12-28", ratio is >= 12f and <= 28f));
    }

    /// <summary>
    /// Ocean+beach against the suite's 45, ocean against 4 and mountains against 3: each seed on a
    /// 97x97 sample at stride 250 (x and z over +/-12000), pooled over the three seeds.
    /// </summary>
    private static void Water(ProbeOptions options, List<Gate> gates)
    {
        // Biome counts are summed across seeds, so the pooled shares weigh each seed by its sample
        // count, which is 97x97 = 9409.
        Dictionary<Biome, long> pooled = [];
        long pooledTotal = 0;
        // Gives a biome's share of the pooled samples. It is only called after the seed loop, once
        // pooledTotal is nonzero.
        double P(Biome b) => 100.0 * pooled.GetValueOrDefault(b) / pooledTotal;
        int seedHighest = 0;
        List<string> censuses = [];
        foreach (int seed in new[] { 1721463370, 1, 4242 })
        {
            ProbeTerrain probe = ProbeTerrain.Create(seed, options);
            ConcurrentDictionary<Biome, int> counts = new();
            int total = 0;
            int highest = 0;
            object lockObject = new();
            // Each parallel i is one x column of 97 samples. Biome counts go into a
            // ConcurrentDictionary and the total uses Interlocked, while the column's highest
            // height is merged under the lock once per column.
            Parallel.For(-48, 49, i =>
            {
                int localHighest = 0;
                for (int j = -48; j <= 48; j++)
                {
                    int x = i * 250;
                    int z = j * 250;
                    counts.AddOrUpdate(probe.Biome(x, z), 1, (_, v) => v + 1);
                    Interlocked.Increment(ref total);
                    localHighest = Math.Max(localHighest, probe.Height(x, z));
                }

                lock (lockObject)
                    highest = Math.Max(highest, localHighest);
            });
            int Count(Biome b) => counts.TryGetValue(b, out int c) ? c : 0;
            // A biome that never appears reads as 0 through Count rather than throwing.
            double wet = 100.0 * (Count(Biome.Ocean) + Count(Biome.Beach)) / total;
            Console.WriteLine(
                $"WATER seed {seed}: ocean+beach {wet:0.0}% (<=45), ocean {100.0 * Count(Biome.Ocean) / total:0.0}% (>=4), " +
                $"mountains {100.0 * Count(Biome.Mountains) / total:0.0}% (>=3), mega {100.0 * Count(Biome.MegaMountains) / total:0.0}%");
            // This per-seed share adds Mountains and MegaMountains together, while the pooled gate
            // uses Mountains alone.
            censuses.Add($"{seed} {100.0 * (Count(Biome.Mountains) + Count(Biome.MegaMountains)) / total:0.0}%");
            foreach ((Biome b, int c) in counts)
                pooled[b] = pooled.GetValueOrDefault(b) + c;
            pooledTotal += total;
            seedHighest = Math.Max(seedHighest, highest);
            // The per-seed design gate is 42, which is tighter than the pooled suite bound of 45.
            gates.Add(new Gate($"ocean+beach seed {seed}", $"{wet:0.0}%", "-", null, "<=42", wet <= 42));
        }

        double pooledWet = P(Biome.Ocean) + P(Biome.Beach);
        Console.WriteLine(
            $"WATER pooled over the 3 seeds (the suite's assertion): ocean+beach {pooledWet:0.0}% (<=45), ocean " +
            $"{P(Biome.Ocean):0.0}% (>=4), mountains {P(Biome.Mountains):0.0}% (>=3); highest ground {seedHighest} of 512");
        Console.WriteLine($"CENSUS Mountains+Mega per seed (L1 pins these, +/-1.5 pt): {string.Join(", ", censuses)}");
        // Only the pooled figures face the suite bounds, so one wet seed can be offset by drier
        // ones.
        bool pass = pooledWet <= 45 && P(Biome.Ocean) >= 4 && P(Biome.Mountains) >= 3;
        gates.Add(new Gate("water pooled: wet/ocean/mountains",
            $"{pooledWet:0.0}/{P(Biome.Ocean):0.0}/{P(Biome.Mountains):0.0}%", "<=45/>=4/>=3", pass, "-", null));
    }

    /// <summary>
    /// The L1 over-159 count over the lowland sample: x and z over +/-12000 at stride 32, the
    /// columns with the mountain mask under 0.05, their LandformHeight through the probe. Three
    /// seeds, worst seed reported.
    /// </summary>
    private static void Lowland(ProbeOptions options, List<Gate> gates)
    {
        int worstOver159 = 0;
        foreach (int seed in new[] { 1721463370, 1, 4242 })
        {
            ProbeTerrain probe = ProbeTerrain.Create(seed, options);
            long lowland = 0;
            long over159 = 0;
            long over160 = 0;
            int highest = 0;
            object gate = new();
            // 751 rows and columns at stride 32 cover -12000 to 12000 exactly, since 750 x 32 =
            // 24000.
            Parallel.For(0, 751, j =>
            {
                long localLow = 0;
                long localOver159 = 0;
                long localOver160 = 0;
                int localHighest = 0;
                int z = -12000 + j * 32;
                for (int i = 0; i < 751; i++)
                {
                    int x = -12000 + i * 32;
                    // Any column whose mountain mask is 0.05 or more is outside the lowland
                    // sample.
                    if (probe.MountainMask(x, z) >= 0.05f)
                        continue;

                    // Measures LandformHeight rather than Height. The over-159 and over-160 counts
                    // differ only at height exactly 160.
                    int height = probe.LandformHeight(x, z);
                    localLow++;
                    if (height > 159)
                        localOver159++;
                    if (height > MountainLine)
                        localOver160++;
                    localHighest = Math.Max(localHighest, height);
                }

                // Each row's local sums merge once under the lock, so the lock is taken 751 times
                // per seed rather than once per column.
                lock (gate)
                {
                    lowland += localLow;
                    over159 += localOver159;
                    over160 += localOver160;
                    highest = Math.Max(highest, localHighest);
                }
            });
            Console.WriteLine(
                $"LOWLAND seed {seed}: {lowland} columns with mountain mask < 0.05 (+/-12000 at stride 32), " +
                $"LandformHeight over 159: {over159} (L1: 0), over 160: {over160}, highest {highest}");
            // The gate keeps the worst seed's over-159 count.
            worstOver159 = Math.Max(worstOver159, (int)over159);
        }

        gates.Add(new Gate("L1 lowland over 159 (worst seed)", $"{worstOver159}", "-", null, "0",
            worstOver159 == 0));
    }

    /// <summary>
    /// Face and stack counts over three seeds: the cliff rows walked from x -8000, plus the best
    /// desert-mesa row and near-cap lowland row the transect survey finds for each seed.
    /// </summary>
    private static void Stacks(ProbeOptions options, List<Gate> gates)
    {
        TransectCounts totals = new();
        foreach (int seed in new[] { 1721463370, 1, 4242 })
        {
            ProbeTerrain probe = ProbeTerrain.Create(seed, options);
            (int X, int Z, int Hits) desert = FindTransect(probe, (x, z) =>
                DesertWeight(probe, x, z) >= 0.9f && probe.Height(x, z) > 96);
            (int X, int Z, int Hits) nearCap = FindTransect(probe, (x, z) =>
            {
                // The near-cap predicate needs a LandformHeight of 138-156 on ground whose
                // mountain mask is under 0.1.
                int h = probe.LandformHeight(x, z);
                return h is >= 138 and <= 156 && probe.MountainMask(x, z) < 0.1f;
            });
            List<(int X0, int Z, string Label)> rows = [];
            foreach (int z in CliffRows)
                rows.Add((-8000, z, $"z {z}"));
            List<string> extras = [];
            // A pick with zero hits is only reported, not walked. Any other pick is appended to
            // the eight cliff rows and labelled with its hit count.
            foreach ((string label, (int X, int Z, int Hits) t, string found) in new[]
                     {
                         ("desert mesa", desert, $"{desert.Hits}/63 samples desert"),
                         ("near cap", nearCap, $"{nearCap.Hits}/63 samples 138-156 lowland"),
                     })
            {
                if (t.Hits == 0)
                    extras.Add($"{label}: none found (no candidate row has one sample; not walked)");
                else
                {
                    rows.Add((t.X, t.Z, $"{label} z {t.Z} x0 {t.X} ({found})"));
                    extras.Add(rows[^1].Label);
                }
            }

            TransectCounts[] counts = new TransectCounts[rows.Count];
            // Every row for this seed, cliff rows and picks alike, walks in parallel on this
            // seed's probe.
            Parallel.For(0, rows.Count, r => counts[r] = Walk(probe, rows[r].X0, rows[r].Z));
            TransectCounts total = new();
            foreach (TransectCounts c in counts)
                total.Add(c);
            // Seed totals fold into the three-seed totals that the gates below read.
            totals.Add(total);
            Console.WriteLine(
                $"STACKS seed {seed}: faces(>=5) {total.Faces}, 12-faces below {MountainLine} " +
                $"{total.TwelveFacesBelowLine} (0), strides >6 below 300 {total.Over6Below300} (0 bar " +
                $"falls/chasms), stacks {total.Stacks} (<=8 {total.StackHistogram[0]}, 9-14 " +
                $"{total.StackHistogram[1]}, 15-20 {total.StackHistogram[2]}, 21-26 {total.StackHistogram[3]}, " +
                $"27+ {total.StackHistogram[4]}), stacks >18 below {MountainLine} " +
                $"{total.StacksOver18BelowLine} (0), tallest below {MountainLine} " +
                $"{total.TallestStackBelowLine}");
            Console.WriteLine(
                $"  transects: {CliffRows.Length} cliff rows x 16001, " +
                $"{string.Join(", ", extras)}");
        }

        gates.Add(new Gate("L2 strides >6 below 300", $"{totals.Over6Below300}", "-", null, "0",
            totals.Over6Below300 == 0));
        gates.Add(new Gate("L2 12-faces below 160 (3 seeds)", $"{totals.TwelveFacesBelowLine}", "-",
            null, "0", totals.TwelveFacesBelowLine == 0));
        gates.Add(new Gate("L3 stacks >18 below 160", $"{totals.StacksOver18BelowLine}", "-", null,
            "0", totals.StacksOver18BelowLine == 0));
    }

    /// <summary>
    /// Multiplies a temperature smoothstep over 0.24 to 0.36 by one minus a humidity smoothstep
    /// over -0.18 to -0.06.
    /// </summary>
    internal static float DesertWeight(ProbeTerrain probe, int x, int z) =>
        ProbeTerrain.Smoothstep(0.24f, 0.36f, probe.Generator.GetTemperature(x, z)) *
        (1f - ProbeTerrain.Smoothstep(-0.18f, -0.06f, probe.Generator.GetHumidity(x, z)));

    /// <summary>
    /// Returns the single best row. FindTransects clamps count to at least 1, so index 0 always
    /// exists.
    /// </summary>
    internal static (int X, int Z, int Hits) FindTransect(ProbeTerrain probe, Func<int, int, bool> test) =>
        FindTransects(probe, test, 1)[0];

    internal static List<(int X, int Z, int Hits)> FindTransects(ProbeTerrain probe, Func<int, int, bool> test, int count)
    {
        // 41 z values from -20000 to 20000 in steps of 1000, times three starts, gives 123
        // candidate rows.
        List<(int X0, int Z)> candidates = [];
        for (int z = -20000; z <= 20000; z += 1000)
        foreach (int x0 in new[] { -24000, -8000, 8000 })
            candidates.Add((x0, z));
        int[] hits = new int[candidates.Count];
        Parallel.For(0, candidates.Count, k =>
        {
            int n = 0;
            // 63 samples per row at x0 + 128 + 256i run from x0+128 to x0+16000, spanning the
            // columns a Walk from x0 covers.
            for (int i = 0; i <= 62; i++)
                if (test(candidates[k].X0 + 128 + i * 256, candidates[k].Z))
                    n++;
            hits[k] = n;
        });
        // Rows rank by hits, and ties go to the lower candidate index (z first, then the starts in
        // listed order). This keeps the pick fixed despite the parallel counting.
        return Enumerable.Range(0, candidates.Count).OrderByDescending(k => hits[k]).ThenBy(k => k)
            .Take(Math.Clamp(count, 1, candidates.Count)).Select(k => (candidates[k].X0, candidates[k].Z, hits[k])).ToList();
    }

    /// <summary>
    /// One table row. A null pass flag prints no verdict for that side.
    /// </summary>
    private sealed record Gate(string Row, string Value, string Suite, bool? SuitePass, string Design, bool? DesignPass);

    /// <summary>What one row walk counted; parallel walks fold with Add.</summary>
    internal sealed class TransectCounts
    {
        public int Walls;
        public int Gentle;
        public int Mid;
        public int Over8;
        /// <summary>
        /// Largest counted stride, merged by maximum rather than summed.
        /// </summary>
        public int MaxStride;
        public int Smears;
        // Strides of 3-4 with level columns on both sides.
        public int LoneMids;
        public int OtherMids;
        public int ChasmSkipped;
        public int Faces;
        /// <summary>
        /// Stack counts by summed height: &lt;=8, 9-14, 15-20, 21-26 and 27+.
        /// </summary>
        public readonly int[] StackHistogram = new int[5];
        public int TwelveFacesBelowLine;
        public int Over6Below300;
        public int Stacks;
        public int StacksOver18BelowLine;
        /// <summary>
        /// Height of the tallest stack topping out at or below MountainLine, merged by maximum.
        /// </summary>
        public int TallestStackBelowLine;

        /// <summary>
        /// Sums every count except MaxStride and TallestStackBelowLine, which take the maximum.
        /// Folding rows in any order gives the same totals.
        /// </summary>
        public void Add(TransectCounts o)
        {
            Walls += o.Walls;
            Gentle += o.Gentle;
            Mid += o.Mid;
            Over8 += o.Over8;
            MaxStride = Math.Max(MaxStride, o.MaxStride);
            Smears += o.Smears;
            LoneMids += o.LoneMids;
            OtherMids += o.OtherMids;
            ChasmSkipped += o.ChasmSkipped;
            Faces += o.Faces;
            TwelveFacesBelowLine += o.TwelveFacesBelowLine;
            Over6Below300 += o.Over6Below300;
            Stacks += o.Stacks;
            StacksOver18BelowLine += o.StacksOver18BelowLine;
            TallestStackBelowLine = Math.Max(TallestStackBelowLine, o.TallestStackBelowLine);
            for (int i = 0; i < StackHistogram.Length; i++)
                StackHistogram[i] += o.StackHistogram[i];
        }
    }

    /// <summary>
    /// Tread statistics over the three squares (radius 3000, stride 8, rivers off): pad64 and
    /// pad128 land against >= 15/>= 5, relief and step shares, and the tread levels pooled over the
    /// squares' FLAT4 pad64 samples.
    /// </summary>
    private static void Treads(ProbeOptions options, List<Gate> gates)
    {
        // Forces rivers off for the tread statistics. The with expression builds a new options
        // value, so the caller's options keep their river plan.
        ProbeOptions noRivers = options with { Rivers = ProbeRivers.None, RiversGiven = true };
        // Pooled histogram of pad64 sample heights across the squares, with the height as the
        // index.
        long[] padAreas = new long[512];
        foreach ((int seed, int cx, int cz) in Squares)
        {
            ProbeTerrain probe = ProbeTerrain.Create(seed, noRivers);
            Stopwatch stopwatch = Stopwatch.StartNew();
            WorldReport.TerrainStatsResult stats =
                WorldReport.TerrainStats(probe, cx, cz, 3000, 8);
            // Every figure is read as a string from the FLAT4 column and printed unchanged, and
            // the gates parse them with D.
            string pad64 = stats.Value("pad64_land_pct", "FLAT4");
            string pad128 = stats.Value("pad128_land_pct", "FLAT4");
            string pad128Patches = stats.Value("pad128_patches_per_km2", "FLAT4");
            string r64 = stats.Value("relief64_median", "FLAT4");
            string r256 = stats.Value("relief256_median", "FLAT4");
            string r256p90 = stats.Value("relief256_p90", "FLAT4");
            string r1024 = stats.Value("relief1024_median", "FLAT4");
            string st1_6 = stats.Value("step1_6plus_pct", "FLAT4");
            string st1_2_3 = stats.Value("step1_2to3_pct", "FLAT4");
            string flatLevels = stats.Value("flat_levels_median", "FLAT4");
            Console.WriteLine(
                $"TREADS {seed} ({cx},{cz}) r3000 s8, FLAT4 on LandformHeight: pad64 {pad64}% pad128 {pad128}% " +
                $"pad128/km2 {pad128Patches} | relief64 {r64} relief256 {r256} (p90 {r256p90}) relief1024 {r1024} | " +
                $"step1 2-3 {st1_2_3}% 6+ {st1_6}% | flat_levels {flatLevels} | {stopwatch.ElapsedMilliseconds} ms");
            // Accumulates this square's pad64 height histogram bin by bin into the pooled one.
            for (int i = 0; i < padAreas.Length; i++)
                padAreas[i] += stats.Pad64Heights[i];
            // D returns NaN for a value it can't parse, and NaN fails every comparison, so a
            // missing figure fails its gate.
            gates.Add(new Gate($"L4 pad64/pad128 {seed}", pad64 + "/" + pad128 + "%", "-", null,
                ">=15/>=5 (R-1 >=18/>=6)", D(pad64) >= 15.0 && D(pad128) >= 5.0));
            gates.Add(new Gate($"L5 relief256/relief64/step6+ {seed}", $"{r256}/{r64}/{st1_6}%", "-",
                null, ">=18/>=5/>=0.8%", D(r256) >= 18.0 && D(r64) >= 5.0 && D(st1_6) >= 0.8));
        }

        // The tread level histogram (L6): over the squares' pooled FLAT4 pad64 samples, to the
        // nearest multiple of 6.
        long padArea = padAreas.Sum();
        SortedDictionary<int, long> levels = [];
        for (int h = 0; h < padAreas.Length; h++)
        {
            if (padAreas[h] == 0)
                continue;

            // Rounds to the nearest multiple of 6, with halves going up. So 98 -> 101/6*6 = 96, 99
            // -> 102, and 100 -> 103/6*6 = 102.
            int level = (h + 3) / 6 * 6;
            levels[level] = levels.GetValueOrDefault(level) + padAreas[h];
        }

        // A level counts as populous if it holds at least 2% of the pooled samples, tested as v*50
        // >= total so no division is needed.
        int populousLevels = levels.Values.Count(v => v * 50 >= padArea);
        // The largest share is 0 when no pad samples were found, which avoids dividing by zero.
        double largest = padArea == 0 ? 0 : 100.0 * levels.Values.DefaultIfEmpty(0).Max() / padArea;
        Console.WriteLine(
            $"TREADS levels (L6, FLAT4 pad64 samples pooled over the 3 squares, {padArea} samples, nearest " +
            $"multiple of 6): {populousLevels} levels hold >=2% (>=7), largest {largest:0.0}% (<=40%)");
        // Lists only the levels holding at least 0.5%, tested as v*200 >= total.
        Console.WriteLine("  " + string.Join(" ",
            levels.Where(kv => kv.Value * 200 >= padArea).Select(kv => $"{kv.Key}:{100.0 * kv.Value / padArea:0.0}%")));
        // Parses with the invariant culture so "12.5" reads the same on any machine locale.
        static double D(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
        gates.Add(new Gate("L6 tread levels >=2% / largest", $"{populousLevels} / {largest:0.0}%", "-", null,
            ">=7 / <=40%", populousLevels >= 7 && largest <= 40.0));
    }

    /// <summary>
    /// The coast survey: ring by ring outward from the origin, the first column standing just about
    /// sea level with both deep water (sea - 8 or lower) and raised land (sea + 12 or higher) on a
    /// 16-point ring of radius 600 around it.
    /// </summary>
    internal static (int X, int Z)? FindCoast(ProbeTerrain probe)
    {
        // Rings sit every 512 out to 16000, each sampled about every 512 along its circumference
        // with at least 8 points. Radius 512 gives 8 points and radius 1024 gives (int)(12.57) =
        // 12.
        for (int radius = 512; radius <= 16000; radius += 512)
        {
            int steps = Math.Max(8, (int)(MathF.Tau * radius / 512f));
            for (int i = 0; i < steps; i++)
            {
                float angle = i * MathF.Tau / steps;
                int px = (int)(radius * MathF.Cos(angle));
                int pz = (int)(radius * MathF.Sin(angle));
                int height = probe.LandformHeight(px, pz);
                // Candidates stand between Sea - 1 and Sea + 4, which is 91 to 96.
                if (height <= Sea - 2 || height > Sea + 4)
                    continue;

                bool low = false;
                bool high = false;
                for (int a = 0; a < 16; a++)
                {
                    float ring = a * MathF.Tau / 16;
                    int rh = probe.LandformHeight(px + (int)(600f * MathF.Cos(ring)),
                        pz + (int)(600f * MathF.Sin(ring)));
                    // Tests all 16 points with no early exit. Low means 84 or below and high means
                    // 104 or above, and a column qualifies only with both.
                    low |= rh <= Sea - 8;
                    high |= rh >= Sea + 12;
                }

                if (low && high)
                    return (px, pz);
            }
        }

        // Null when no ring out to 16000 holds a match.
        return null;
    }

    /// <summary>
    /// The first column within 1200 of the ring's outer rim whose range-wall weight is at least 0.5
    /// and whose ground stands above sea + 4.
    /// </summary>
    internal static (int X, int Z)? FindRingWall(ProbeTerrain probe, int ring)
    {
        // The search centres on the ring's outer radius and steps in and out from it.
        int rim = WorldRings.OuterRadiusVoxels(ring);
        // 256 bearings, each tried at 25 offsets from -1200 to 1200 in steps of 100. The first hit
        // returns, so earlier bearings win over any offset on later ones.
        for (int i = 0; i < 256; i++)
        {
            for (int off = -1200; off <= 1200; off += 100)
            {
                float angle = i * MathF.Tau / 256;
                int px = (int)((rim + off) * MathF.Cos(angle));
                int pz = (int)((rim + off) * MathF.Sin(angle));
                // The height test needs ground of at least 97, which is Sea + 5 or more.
                if (probe.RangeWall(px, pz) >= 0.5f && probe.LandformHeight(px, pz) > Sea + 4)
                    return (px, pz);
            }
        }

        return null;
    }
}
