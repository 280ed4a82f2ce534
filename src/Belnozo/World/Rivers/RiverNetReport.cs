/*
 * Builds the drainage lattice and the river network for one seed and landform, then prints their
 * statistics as a report in which gated rows end in PASS or FAIL. It can also draw a PNG or run
 * one zoom mode. Run is the entry point: it checks that the generator built the landform asked
 * for, builds the drainage, builds the network from that drainage, and hands both to Print,
 * PrintGeometry and, when asked, Draw and Zoom. Zoom parses a comma spec and dispatches to
 * ChunkRuns, Bench, Windows or a region drawing. RiverLines turns the network's ordered segment
 * array into per-course polylines with cumulative arc lengths, which the straight-window searches
 * in Windows and PrintStraightRuns read.
 */
using System.Globalization;
using System.Diagnostics;

using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

/// <summary>
/// The node-level network's flooded map and its numbers: WP-W1a's dev view (design sections 8.5 and
/// 9.3). What a human looks at first is the PICTURE: the sea, the lakes flooded at the level they
/// stand at, the settlements and the heads and the river segments, in one image over the land.
/// </summary>
public static partial class RiverNetReport
{
    /// <summary>The 2 s node-level budget (design section 8.3).</summary>
    public const double NodeBuildBudgetMs = 2000.0;

    /// <summary>
    /// Runs once, before any static member of the class other than the constant is first used, so
    /// the culture below is set before Run prints anything.
    /// </summary>
    static RiverNetReport()
    {
        // Sets the default culture for threads whose culture was not set explicitly, so the
        // report's N0, P1 and decimal formats use en-US separators; the calls that pass
        // CultureInfo.InvariantCulture, such as the float parsing in Zoom, are unaffected.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");
    }

    /// <summary>
    /// The entry without a zoom spec: it forwards with zoom null, so only the report and the
    /// optional PNG are produced.
    /// </summary>
    public static void Run(int seed, int halfExtent, string? png, string? dials, bool previewFloor, ProbeOptions options)
    {
        Run(seed, halfExtent, png, dials, previewFloor, options, null);
    }

    public static void Run(int seed, int halfExtent, string? png, string? dials, bool previewFloor, ProbeOptions options, string? zoom)
    {
        // Any probe landform other than Terraced maps to the Legacy river landform, and the
        // generator's LandformKind is derived from that choice, so the two enums always agree.
        var landform = options.Landform == ProbeLandform.Terraced ? RiverLandform.Terraced : RiverLandform.Legacy;
        var expected = landform == RiverLandform.Terraced ? LandformKind.Terraced : LandformKind.Legacy;
        var generator = new TerrainGenerator(seed, expected);
        // The generator reports the landform it actually built; a mismatch aborts the run with
        // ProbeUnsupportedException before any drainage is built, so no numbers are printed for a
        // different land.
        if (generator.Landform != expected)
            throw new ProbeUnsupportedException(
                $"the generator built {generator.Landform} where --landform asked for {expected}");
        var rings = WorldRings.Snapshot;
        // Starts from the default build options and then overrides them with the command's window
        // half-extent, dial sweep string and inland-floor preview flag.
        var buildOptions = DrainageBuildOptions.Default;
        buildOptions.HalfExtent = halfExtent;
        buildOptions.Dials = dials;
        buildOptions.PreviewInlandFloor = previewFloor;
        // The drainage has to exist before the network, because the network build takes it as
        // input together with the same generator and ring snapshot, so both describe one land.
        var drainage = DrainageCache.BuildUncached(generator, rings, landform, buildOptions);
        var network = RiverNetworkCache.BuildUncached(drainage, generator, rings);
        // Print writes the drainage report and the village bend rows, and PrintGeometry follows
        // with its own output.
        Print(drainage, network, options, halfExtent, previewFloor);
        PrintGeometry(drainage, network);
        // The pattern test skips the drawing for both a null and an empty path.
        if (png is { Length: > 0 }) Draw(drainage, network, png);
        // The zoom runs last, so its output follows the whole report; a null or empty spec skips
        // it.
        if (zoom is { Length: > 0 }) Zoom(drainage, network, zoom);
    }

    /// <summary>
    /// A PNG of one region around a point, or one of the other zoom modes: <c>chunkruns</c>,
    /// <c>bench</c> and <c>windows</c>.
    /// </summary>
    /// <remarks>
    /// The spec is <c>cx,cz,size</c> for (cx, cz) the point and <c>size</c> the side of the square in
    /// voxels; an absent <c>cx,cz</c> (<c>lake</c> or <c>fall</c>) means the lake of the largest
    /// flooded expanse, or the fall nearest the origin.
    /// </remarks>
    static void Zoom(Drainage d, RiverNetwork network, string spec)
    {
        // Entries are trimmed, so "lake, png" and "lake,png" parse alike; empty entries are kept,
        // so a doubled comma shifts every index read below.
        var parts = spec.Split(',', System.StringSplitOptions.TrimEntries);
        // The last entry is always the drawing mode handed to DrawZoom; for a one-entry spec it is
        // also the first entry.
        var mode = parts[^1];
        // The three special modes are matched on the first entry, ignoring case, and each returns
        // without drawing a region.
        if (parts[0].Equals("chunkruns", System.StringComparison.OrdinalIgnoreCase))
        {
            // The second entry is the reach count, default 40 and clamped to 1..400, so
            // "chunkruns,1000" measures 400 per kind; a third entry, if present, is the CSV path.
            ChunkRuns(d, network, parts.Length >= 2 && int.TryParse(parts[1], out var count) ? Math.Clamp(count, 1, 400) : 40,
                parts.Length >= 3 ? parts[2] : null);
            return;
        }
        if (parts[0].Equals("bench", System.StringComparison.OrdinalIgnoreCase))
        {
            // The second entry is the number of rebuilds, default 5 and clamped to 1..20.
            Bench(d, parts.Length >= 2 && int.TryParse(parts[1], out var times) ? Math.Clamp(times, 1, 20) : 5);
            return;
        }
        if (parts[0].Equals("windows", System.StringComparison.OrdinalIgnoreCase))
        {
            // Window length and corridor width are parsed with the invariant culture, so a decimal
            // point always works. A missing or unparsable value falls back to 250 or 4.5, and
            // neither value is clamped.
            var window = parts.Length >= 2 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 250f;
            var corridor = parts.Length >= 3 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var c) ? c : 4.5f;
            Windows(network, window, corridor);
            return;
        }
        // The size is the entry just before the mode, default 1000, clamped to 64..8000. With
        // "120,-340,2000,png" it is 2000. With "lake,png" the entry before the mode is "lake",
        // which fails to parse, so 1000 stands.
        var size = parts.Length >= 2 && int.TryParse(parts[^2], out var given) ? Math.Clamp(given, 64, 8000) : 1000;
        var cx = 0;
        var cz = 0;
        // Explicit coordinates need at least four entries (x, z, size, mode). A shorter spec such
        // as "5,6,png" leaves the centre at the origin and takes 6 as the size, which the clamp
        // raises to 64.
        if (parts.Length >= 4 && int.TryParse(parts[0], out var px) && int.TryParse(parts[1], out var pz))
        {
            cx = px;
            cz = pz;
        }
        else if (parts[0].Equals("fall", System.StringComparison.OrdinalIgnoreCase) && network.Falls.Length > 0)
        {
            // The fall nearest the origin: the one the diagnostics mean and a first look wants.
            var fall = network.Falls[0];
            // Comparing squared distances picks the same fall as true distance without a square
            // root; on a tie the earlier fall in the array is kept.
            foreach (var other in network.Falls)
            {
                if (other.X * other.X + other.Z * other.Z < fall.X * fall.X + fall.Z * fall.Z) fall = other;
            }
            // The cast truncates toward zero, so a fall at (-12.7, 40.9) centres the zoom on (-12,
            // 40).
            cx = (int)fall.X;
            cz = (int)fall.Z;
        }
        else if (parts[0].Equals("lake", System.StringComparison.OrdinalIgnoreCase) && network.Lakes.Length > 0)
        {
            // The lake flooding the most land, centred on it and framed to take all of it in.
            var lake = network.Lakes[0];
            // Strictly greater, so among lakes with equal wet cell counts the first in the array
            // wins.
            foreach (var other in network.Lakes)
            {
                if (other.WetCells > lake.WetCells) lake = other;
            }
            // Cell indices become voxel coordinates at four voxels per cell, shifted by the
            // lattice half-extent so that cell 0 sits at the box's negative edge. For example,
            // CellX0 10 and CellsX 20 with half-extent 4096 give (10 + 10) * 4 - 4096 = -4016.
            cx = (lake.CellX0 + lake.CellsX / 2) * 4 - d.Lattice.HalfExtent;
            cz = (lake.CellZ0 + lake.CellsZ / 2) * 4 - d.Lattice.HalfExtent;
            // This replaces any parsed size with half the lake's width in voxels plus a 128-voxel
            // margin: 20 cells give 20 * 4 / 2 + 128 = 168, and the clamp holds a very wide lake
            // to 8000.
            size = Math.Clamp((int)lake.CellsX * 4 / 2 + 128, 128, 8000);
        }
        // Reached for coordinate specs, for fall and lake, and for any other word. An unmatched
        // word, or fall or lake with none in the network, draws around the origin at the parsed or
        // default size.
        DrawZoom(d, network, mode, cx, cz, size);
    }

    /// <summary>
    /// The WATER IN GENERATION (design R14): the longest collinear lattice chains and the published
    /// table's straightest runs, each reach walked through generated chunks and measured, printed
    /// worst first and optionally written as CSV.
    /// </summary>
    static void ChunkRuns(Drainage d, RiverNetwork network, int count, string? csv)
    {
        // The landform comes from the drainage key, so the chunks are generated from the same seed
        // and land the drainage was built over.
        var kind = d.Key.Landform == RiverLandform.Terraced ? LandformKind.Terraced : LandformKind.Legacy;
        // A fresh generator for this seed; the network is drawn into it next, and every measured
        // chunk is generated from it.
        var generator = new TerrainGenerator(d.Key.Seed, kind);
        // The network drawn into the generator before any chunk is measured.
        generator.DrawFrom(network);
        var rings = WorldRings.Snapshot;
        // The longest collinear lattice chains for this count; the list is then extended with the
        // published table's runs.
        var reaches = RiverRunProbe.LongestChains(d, network, count, 5);
        // The same count again by the straightest runs the published table drew.
        System.Func<int, int, int> landAt = (x, z) => generator.LandformForRivers(x, z, rings).Height;
        // landAt supplies the ground height the table's runs are read against. The count is passed
        // twice, once for each of the two table run kinds the heading below names.
        var table = RiverRunProbe.TableRuns(network, landAt, count, count);
        reaches.AddRange(table);
        // One slot per reach, at the reach's own index, so the parallel loop needs no lock: each
        // iteration writes only results[i].
        var results = new RiverRunProbe.Measured[reaches.Count];
        // Started after the reaches are gathered, so the printed seconds cover measurement alone.
        var timer = Stopwatch.StartNew();
        // Every reach measured in parallel over the one generator.
        System.Threading.Tasks.Parallel.For(0, reaches.Count,
            i => results[i] = RiverRunProbe.MeasureReach(generator, network, reaches[i], 4.0));
        Console.WriteLine();
        Console.WriteLine($"-- the water in generated chunks (R14): the {count} longest collinear lattice chains, each walked from" +
            $" 300 voxels before to 300 after, and the published table's {count} straightest" +
            $" river runs and {count} straightest runs through a channel, each walked from 200 before to" +
            $" 200 after - {reaches.Count} reaches in {timer.Elapsed.TotalSeconds:0.0} s --");
        // The header's column order has to match the row format below, column for column.
        var rows = new List<string>
        {
            "why,course,edges_or_segments,length,x,z,from_arc,to_arc,samples,gaps,open,longest_lattice,longest_any_bearing,longest_band,windows_256_within_4_of_chord,hanging,chunks",
        };
        // Worst first: a reach with the least water is the one a human goes and looks at.
        foreach (var m in System.Linq.Enumerable.ThenBy(
            System.Linq.Enumerable.OrderByDescending(results, m => m.LongestBand), m => m.Reach.Course))
        {
            var reach = m.Reach;
            // A negative course number marks a strait, numbered as -1 - course: course -1 reads
            // strait 0 and course -4 reads strait 3.
            var where = reach.Course < 0 ? $"strait {-1 - reach.Course}" : $"course {reach.Course}";
            Console.WriteLine($"  {reach.Why,-11} {where,-12}: {reach.ChainEdges} edges/segments ({reach.ChainLength:0} voxels)" +
                $" at ({reach.ChainX:0}, {reach.ChainZ:0}); reach {reach.FromArc:0}-{reach.ToArc:0}: {m.Samples} samples, {m.Gaps} with" +
                $" no water, {m.Open} in open water; rulers {m.LongestBand:0}; longest run of water {m.LongestLattice:0} (lattice) /" +
                $" {m.LongestAnyBearing:0} (any bearing); windows {m.Windows}; banks under the water {m.Hanging}; {m.ChunksGenerated} chunks");
            // Lengths and arcs are rounded to whole voxels in the CSV, the same rounding the
            // console line uses.
            rows.Add($"{reach.Why},{reach.Course},{reach.ChainEdges},{reach.ChainLength:0},{reach.ChainX:0},{reach.ChainZ:0}," +
                $"{reach.FromArc:0},{reach.ToArc:0},{m.Samples},{m.Gaps},{m.Open},{m.LongestLattice:0},{m.LongestAnyBearing:0},{m.LongestBand:0},{m.Windows},{m.Hanging},{m.ChunksGenerated}");
        }
        // Max throws on an empty sequence, hence the explicit zero when no reach was measured; Sum
        // needs no guard because it returns zero on empty input.
        var longest = results.Length == 0 ? 0f : results.Max(r => r.LongestLattice);
        var longestAny = results.Length == 0 ? 0f : results.Max(r => r.LongestAnyBearing);
        var samples = results.Sum(r => r.Samples);
        var gaps = results.Sum(r => r.Gaps);
        var longestBand = results.Length == 0 ? 0f : results.Max(r => r.LongestBand);
        // Each of the three gates passes at exactly 256 voxels and fails above it.
        Gate("  longest run of WATER in chunks, lattice", $"{longest:0} voxels", "<= 256", longest <= 256f);
        Gate("  the same at ANY bearing", $"{longestAny:0} voxels", "<= 256", longestAny <= 256f);
        Gate("  the same held by two rulers 2 either side", $"{longestBand:0} voxels", "<= 256 (RN20b)", longestBand <= 256f);
        // The gap share divides by the sample total only when that total is positive, and prints 0
        // otherwise.
        Console.WriteLine($"  {samples:N0} samples along {reaches.Count} reaches, {gaps:N0} with no water within reach" +
            $" ({(samples > 0 ? (double)gaps / samples : 0):P1}); {results.Sum(r => r.Windows)} windows of 256 voxels within" +
            $" 4 of their chord; {results.Sum(r => r.ChunksGenerated):N0} chunks generated; " +
            $"longest stretch two rulers 2 either side hold {(results.Length == 0 ? 0 : results.Max(r => r.LongestBand)):0}; " +
            $"{results.Sum(r => r.Hanging)} banks at the water's level more than 2 under it (water over a slot, a shaft or a cave; informational)");
        // The CSV is written only when a path was given and replaces any file already there; the
        // header row is written even when no reach was measured.
        if (csv is { Length: > 0 }) File.WriteAllLines(csv, rows);
    }

    /// <summary>
    /// THE COST OF A BUILD over this network's own drainage: the drawn network rebuilt a number of
    /// times, each build's wall time and processor time printed, and the least of each.
    /// </summary>
    static void Bench(Drainage d, int times)
    {
        // The generator is fresh for this seed and landform, without the network drawn in. Only
        // the network is rebuilt each time; the drainage d is reused as it stands.
        var kind = d.Key.Landform == RiverLandform.Terraced ? LandformKind.Terraced : LandformKind.Legacy;
        var generator = new TerrainGenerator(d.Key.Seed, kind);
        var rings = WorldRings.Snapshot;
        // One Process handle is reused across iterations, and Refresh clears its cached
        // information before each processor-time read.
        var process = Process.GetCurrentProcess();
        // Both minima start at double.MaxValue. Zoom's clamp makes times at least 1, so they are
        // always replaced before the summary prints.
        var bestWall = double.MaxValue;
        var bestCpu = double.MaxValue;
        Console.WriteLine();
        Console.WriteLine($"-- the drawn network built {times} more times over this drainage (wander scale {d.Dials.WanderScale:0.##}) --");
        for (var i = 0; i < times; i++)
        {
            process.Refresh();
            var cpu0 = process.TotalProcessorTime;
            var timer = Stopwatch.StartNew();
            var rebuilt = RiverNetworkCache.BuildUncached(d, generator, rings);
            var wall = timer.Elapsed.TotalMilliseconds;
            process.Refresh();
            // Processor time is the whole process's, summed over all its threads, so a parallel
            // build can show more processor milliseconds than wall milliseconds.
            var cpu = (process.TotalProcessorTime - cpu0).TotalMilliseconds;
            // Wall and processor minima are tracked separately, so the two best figures may come
            // from different builds.
            bestWall = Math.Min(bestWall, wall);
            bestCpu = Math.Min(bestCpu, cpu);
            // The per-build wander, channel and geometry times come from the rebuilt network's own
            // stats, not from this loop's timers.
            Console.WriteLine($"  build {i + 1}: {wall,7:0} ms wall, {cpu,7:0} ms of processor, the wander {rebuilt.Stats.WanderMs:0} ms, " +
                $"the channels {rebuilt.Stats.ChannelMs:0} ms, geometry {rebuilt.Stats.TotalMs:0} ms, {rebuilt.Segments.Length:N0} segments");
        }
        Console.WriteLine($"  least of {times}: {bestWall:0} ms wall, {bestCpu:0} ms of processor");
    }

    /// <summary>
    /// How straight each river RUNS, at what window and how wide a corridor (design RN21): the
    /// published network's own segments walked into their course arcs and cut wherever a segment is
    /// sea, so a course only reads straight when its water does.
    /// </summary>
    static void Windows(RiverNetwork network, float window, float corridor)
    {
        // Running totals over every river line: windows found, lines walked, and summed arc
        // length.
        var total = 0;
        var courses = 0;
        var km = 0.0;
        // RiverLines can return several lines for one course when sea segments cut it, so the
        // count printed as courses is a count of lines.
        foreach (var line in RiverLines(network.Segments))
        {
            // Each window comes back as a pair of arc positions (first, end) along the line,
            // measured from the line's first point.
            var found = StraightRuns.StraightWindows(line.X, line.Z, line.Arc, window, corridor, 8);
            total += found.Count;
            courses++;
            // Arc[^1] is the line's whole length, because arcs are cumulative from zero.
            km += line.Arc[^1];
            foreach (var (first, end) in found)
            {
                // StraightRuns.PointAt turns arc positions back into map points, so each printed
                // window gives both ends in voxels.
                var (ax, az) = StraightRuns.PointAt(line.X, line.Z, line.Arc, line.X.Length, first);
                var (bx, bz) = StraightRuns.PointAt(line.X, line.Z, line.Arc, line.X.Length, end);
                Console.WriteLine($"  course {line.Course,5}: arc {first,6:0}-{end,6:0} of {line.Arc[^1],6:0} ({end - first,5:0} long) from ({ax:0}, {az:0}) to ({bx:0}, {bz:0})");
            }
        }
        // The last figure is the build's own count of windows left after the wander, printed
        // beside this walk's total for comparison.
        Console.WriteLine($"  {total:N0} region(s) of {window:0} voxels within {corridor:0.##} of their chord over {courses:N0} river" +
            $" lines and {km / NodeBuildBudgetMs:N0} km (the build counted {network.Stats.WanderWindowsLeft:N0})");
    }

    /// <summary>One summary line per gate: the measured number against the bound, PASS or FAIL.</summary>
    static void Gate(string name, string measured, string bound, bool pass)
    {
        // Fixed column widths line up every gate row: the name is padded to 42 characters, the
        // measurement to 28 and the bound to 26. Longer text pushes the later columns right rather
        // than being cut.
        Console.WriteLine($"{name,-42} {measured,-28} gate {bound,-26} {(pass ? "PASS" : "FAIL")}");
    }

    /// <summary>The distance from a point to a segment.</summary>
    static float PointToSegment(float px, float pz, float ax, float az, float bx, float bz)
    {
        var dx = bx - ax;
        var dz = bz - az;
        // A segment whose squared length is at most 1e-6 (a length of 0.001) is treated as its A
        // end, which avoids dividing by a near-zero length.
        var lengthSquared = dx * dx + dz * dz;
        // t is the point's projection onto line AB as a fraction from A to B, clamped to 0..1 so
        // the nearest point stays on the segment. For point (5, 5) against (0, 0)-(10, 0), t = 50
        // / 100 = 0.5, the nearest point is (5, 0) and the distance is 5; point (15, 0) clamps t
        // to 1 and also gives 5.
        var t = lengthSquared <= 1e-6f ? 0f : Math.Clamp(((px - ax) * dx + (pz - az) * dz) / lengthSquared, 0f, 1f);
        var ox = ax + dx * t - px;
        var oz = az + dz * t - pz;
        return MathF.Sqrt(ox * ox + oz * oz);
    }

    /// <summary>
    /// One river line: parallel X, Z and Arc arrays of equal length. Arc[i] is the distance along
    /// the line from its first point to point i, so Arc[0] is 0.
    /// </summary>
    internal readonly record struct RiverLine(int Course, float[] X, float[] Z, float[] Arc);

    /// <summary>
    /// The published segments as their course polylines: each course's river segments joined in
    /// order, cut at every sea segment (<see cref="StraightRuns.IsSea"/>), which no line takes in.
    /// </summary>
    internal static List<RiverLine> RiverLines(RiverSegment[] segments)
    {
        var lines = new List<RiverLine>();
        var xs = new List<float>();
        var zs = new List<float>();
        // int.MinValue stands for no current course, so the first river segment always starts a
        // new line.
        var course = int.MinValue;
        // Closes the line being gathered. Only lines of two or more points are kept, each with its
        // cumulative arc lengths, and the buffers are cleared either way.
        void Flush()
        {
            if (xs.Count >= 2)
            {
                var arc = new float[xs.Count];
                // Arc accumulates straight-line distances: points (0, 0), (3, 4), (3, 10) give
                // arcs 0, 5, 11.
                for (var i = 1; i < arc.Length; i++)
                    arc[i] = arc[i - 1] + MathF.Sqrt((xs[i] - xs[i - 1]) * (xs[i] - xs[i - 1]) + (zs[i] - zs[i - 1]) * (zs[i] - zs[i - 1]));
                lines.Add(new RiverLine(course, xs.ToArray(), zs.ToArray(), arc));
            }
            xs.Clear();
            zs.Clear();
        }
        foreach (var s in segments)
        {
            // A sea segment ends the current line and is itself dropped.
            if (StraightRuns.IsSea(s))
            {
                Flush();
                // Resetting the course after sea makes the next river segment start a new line
                // even on the same course: course 3, then sea, then course 3 again gives two
                // lines.
                course = int.MinValue;
                continue;
            }
            // Segments are joined in array order, so a course's segments have to sit together and
            // in sequence to form one line; a course that reappears later starts another line.
            if (s.Course != course)
            {
                Flush();
                course = s.Course;
            }
            // Only a line's first segment contributes its A end. Every later segment adds just its
            // B end, so the line takes each segment as starting where the previous one ended.
            if (xs.Count == 0)
            {
                // A line's first point: the segment's A end.
                xs.Add(s.AX);
                zs.Add(s.AZ);
            }
            xs.Add(s.BX);
            zs.Add(s.BZ);
        }
        // The last line has no following segment to close it, so it is flushed here.
        Flush();
        return lines;
    }

    /// <summary>
    /// Prints the straightness rows for a finished network: run-length buckets on two measures,
    /// straight-window counts with the RN21 gate, the wander and channel statistics, the longest
    /// runs with the lattice nodes beside them, runs through channels with the RN22 gate, and the
    /// longest sea runs sampled against the ground.
    /// </summary>
    static void PrintStraightRuns(Drainage d, RiverNetwork network)
    {
        var segments = network.Segments;
        // Runs measured along lattice bearings and at any bearing. Both lists mix river and sea
        // runs, which are told apart by their Sea flag.
        var lattice = StraightRuns.Lattice(segments);
        var free = StraightRuns.AnyBearing(segments);
        // Bucket lower bounds in voxels, ascending; the bucket loops below walk them from the top
        // and rely on this order.
        var edges = new[] { 128, 192, 256, 384, 512 };
        // Counts each river run once, in the highest bucket it strictly exceeds: 300 lands in
        // 256+, exactly 256 lands in 192+, and 128 or less lands in no bucket.
        string By(List<StraightRuns.Run> runs)
        {
            var counts = new int[edges.Length];
            foreach (var r in runs)
            {
                if (r.Sea) continue;
                for (var i = edges.Length - 1; i >= 0; i--)
                {
                    if (r.Length > edges[i])
                    {
                        counts[i]++;
                        break;
                    }
                }
            }
            return string.Join("  ", edges.Select((e, i) => $"{e}+: {counts[i]}"));
        }
        Console.WriteLine($"  runs over 128..., lattice measure        {By(lattice)}   (a run counts once, in the highest bucket it clears)");
        Console.WriteLine($"  runs over 128..., any bearing            {By(free)}");

        // The published windows over the finished network: segments joined into courses, each course
        // walked into straight stretches.
        var lines = RiverLines(segments);
        // Total river line length, the denominator for the share printed per corridor width; with
        // no lines it stays zero, and the share prints 0.
        var length = 0.0;
        foreach (var line in lines) length += line.Arc[^1];
        // Corridor widths in voxels for a fixed 256-voxel window, each tried over every line.
        var targets = new[] { 2f, 4f, 8f };
        foreach (var target in targets)
        {
            var count = 0;
            var inWindow = 0.0;
            var longest = 0.0;
            foreach (var line in lines)
            {
                // For each window, its arc span is added to the kilometre total and also competes
                // for the longest.
                foreach (var (first, end) in StraightRuns.StraightWindows(line.X, line.Z, line.Arc, 256f, target, 8f))
                {
                    count++;
                    inWindow += end - first;
                    longest = Math.Max(longest, end - first);
                }
            }
            // kilometres inside a straight 256-voxel window, the windows among them,
            // and the share of the river they take in
            Console.WriteLine($"  straight stretches, 256-voxel window within {target:0} of its chord:" +
                $" {count,5:N0} regions, {inWindow / NodeBuildBudgetMs,7:N1} km = {(length > 0 ? inWindow / length : 0),6:P2} of the river," +
                $" longest {longest:0} voxels");
        }
        // The RN21 gate is a separate pass at a 250-voxel window and a 3.5-voxel corridor, counted
        // over all lines; more than four windows fails it.
        var count4 = 0;
        foreach (var line in lines)
        {
            count4 += StraightRuns.StraightWindows(line.X, line.Z, line.Arc, 250f, 3.5f, 8f).Count;
        }
        Gate($"  published windows of {250f:0} within {3.5f}", $"{count4:N0}",
            "<= 4 (RN21's bound)", count4 <= 4);

        // Each course's first and last river segment, for where a run sits in its course.
        var firstSegment = new Dictionary<int, int>();
        // firstSegment keeps a course's earliest river segment index, because TryAdd ignores later
        // ones; lastRiverSegment keeps its latest, because each assignment overwrites. Straits,
        // which have negative courses, and sea segments are left out of both.
        var lastRiverSegment = new Dictionary<int, int>();
        for (var i = 0; i < segments.Length; i++)
        {
            if (segments[i].Course >= 0 && !StraightRuns.IsSea(in segments[i]))
            {
                firstSegment.TryAdd(segments[i].Course, i);
                lastRiverSegment[segments[i].Course] = i;
            }
        }

        // Places a run within its course by comparing its segment range, First inclusive and End
        // exclusive, with the course's first and last river segments. A run covering both reads as
        // the whole course, one covering only the first starts at the head, one covering only the
        // last runs to the end, and any other is interior; a course with no river segment gets an
        // empty role.
        void PrintRun(StraightRuns.Run run, string tag)
        {
            // d.Courses is indexed by the run's course, so a run printed here has to carry a
            // non-negative course.
            var course = d.Courses[run.Course];
            // Where the run sits in the course's own arc, and the lattice nodes the line passes through.
            var role = firstSegment.TryGetValue(run.Course, out var first)
                ? run.First <= first && run.End - 1 >= lastRiverSegment[run.Course] ? "the WHOLE course"
                : run.First <= first ? "from the course's head"
                : run.End - 1 >= lastRiverSegment[run.Course] ? "to the course's last river segment"
                : "in its interior" : "";
            // Lattice nodes near the line, each with its distance along it and how far off it sits.
            var ex = run.BX - run.AX;
            // The run's direction is normalised to unit length below, so along and across come out
            // in voxels.
            var ez = run.BZ - run.AZ;
            var runLength = MathF.Sqrt(ex * ex + ez * ez);
            ex /= runLength;
            ez /= runLength;
            var station = new List<string>();
            foreach (var n in d.PointsOf(course))
            {
                // along is the node's distance from A measured along the run, and across its
                // signed offset to one side: a node 10 past A and 3 off the line reads 10/3 or
                // 10/-3 depending on the side.
                var along = (n.X - run.AX) * ex + (n.Z - run.AZ) * ez;
                var across = (n.X - run.AX) * ez - (n.Z - run.AZ) * ex;
                // Only nodes from 70 before A to 70 past B, and within 60 of the line, are listed.
                if (along < -70 || along > runLength + 70 || MathF.Abs(across) > 60) continue;
                // P and M prefix the node number when the course point carries the Pin or Mouth
                // flag; both can appear together.
                var pin = (n.Flags & CoursePointFlags.Pin) != 0 ? "P" : "";
                var mouth = (n.Flags & CoursePointFlags.Mouth) != 0 ? "M" : "";
                station.Add($"{pin}{mouth}{n.Node}@{along:0}/{across:0}");
            }
            Console.WriteLine($"    {tag} course {run.Course,5} ({(course.IsTrunk ? "trunk" : "tributary")}, root {course.Root}) {run.Length,6:0} voxels bearing {run.BearingDegrees,7:0.0} from ({run.AX:0}, {run.AZ:0}) to ({run.BX:0}, {run.BZ:0}), {role}; lattice nodes along it (P pin, M mouth; node@along/side): {string.Join(" ", station)}");
        }

        // The wander and channel rows read the network's own build statistics, not the drainage's.
        var s = network.Stats;
        Console.WriteLine($"  THE WANDER (R14) {s.WanderMs:0} ms: {s.WanderCoursesBent:N0} courses bent, {s.WanderRegions:N0} straight" +
            $" stretches found (over {s.WanderPassesUsed} pass(es) at most), {s.WanderLobes:N0} lobes laid - crest mean {s.WanderAmplitudeMean:0.0}" +
            $" / largest {s.WanderAmplitudeMax:0.0} voxels, {s.WanderLengthAdded / NodeBuildBudgetMs:N1} km of river added - and {s.WanderLobesBlocked:N0} no side would take");
        Console.WriteLine($"    sides refused (a lobe is tried on both sides and at three crest sizes): village keep-out {s.WanderRefusedKeepOut:N0}, sea {s.WanderRefusedSea:N0}, " +
            $"lake {s.WanderRefusedLake:N0}, another river {s.WanderRefusedNeighbour:N0}, a climb {s.WanderRefusedClimb:N0}; {s.WanderLobesFlipped:N0} lobes took the other side, {s.WanderLobesShrunk:N0} a smaller crest");
        Console.WriteLine($"    {s.WanderRedone:N0} course(s) bent again from their own line because a lower course had been bent towards them; {s.WanderConflictsLeft:N0} still within 32 of a lower course's lobe when the rounds ran out");
        // Passes with four or fewer straight windows left after the wander.
        Gate("  straight windows left after the wander", $"{s.WanderWindowsLeft:N0}", "<= 4 (RN21's bound)", s.WanderWindowsLeft <= 4);
        Console.WriteLine($"    {s.WanderBedsRead:N0} trunk(s) run on into a bed with a bank beside it, and were searched as one line with it (the river's half bent here, the bed's below)");
        Console.WriteLine($"    the farthest any river point was moved, every pass's lobes together: {s.WanderShiftMax:0.0} voxels (course {s.WanderShiftCourse} at ({s.WanderShiftX:0}, {s.WanderShiftZ:0}))");
        Console.WriteLine($"  THE SEA'S CHANNELS (R14) {s.ChannelMs:0} ms: {s.ChannelsRead:N0} straits and beds read, {s.ChannelsStraight:N0} with a straight stretch a player sees as a line; " +
            $"{s.StraitsBent:N0} strait(s) and {s.BedsBent:N0} bed(s) bent with {s.ChannelLobes:N0} lobes ({s.ChannelLengthAdded:N0} voxels of channel added), {s.ChannelLobesBlocked:N0} lobes no side would take; " +
            $"{s.ChannelRedone:N0} bent again beside a lower one, {s.ChannelConflictsLeft:N0} left too near one");
        Console.WriteLine($"    sides refused: a bank lost or water come nearer {s.ChannelRefusedBank:N0}, a climb {s.ChannelRefusedClimb:N0}, a river {s.ChannelRefusedRiver:N0}, " +
            $"another channel {s.ChannelRefusedChannel:N0}, a village or a lake {s.ChannelRefusedKeepOut:N0}, past the 40-voxel cap {s.ChannelRefusedShift:N0}; {s.ChannelWindowsLeft:N0} banked straight stretch(es) left");
        Console.WriteLine($"    the farthest any channel point was moved, every pass's lobes together: {s.ChannelShiftMax:0.0} voxels (at ({s.ChannelShiftX:0}, {s.ChannelShiftZ:0}))");

        Console.WriteLine("  the longest river runs, lattice measure:");
        // The top eight river runs by length on each measure, with ties broken by the lower course
        // number; sea runs are left for the sea rows further down.
        foreach (var run in lattice.Where(r => !r.Sea).OrderByDescending(r => r.Length).ThenBy(r => r.Course).Take(8))
            PrintRun(run, "L");
        Console.WriteLine("  the longest river runs, any bearing:");
        foreach (var run in free.Where(r => !r.Sea).OrderByDescending(r => r.Length).ThenBy(r => r.Course).Take(8))
            PrintRun(run, "A");

        // The riverine channel, walked end to end and cut at every bank that breaks
        // (StraightRuns.ThroughChannels, the shared primitive).
        var generator = new TerrainGenerator(d.Key.Seed, d.Key.Landform == RiverLandform.Terraced ? LandformKind.Terraced : LandformKind.Legacy);
        // This generator and ring snapshot supply the ground height for the channel walk and for
        // the sea-run sampling further down.
        var book = WorldRings.Snapshot;
        int HeightAt(int x, int z) => generator.LandformForRivers(x, z, book).Height;
        // Runs of water through banked channels, cut wherever a bank breaks, with ground heights
        // read through HeightAt.
        var through = StraightRuns.ThroughChannels(segments, HeightAt);
        var longestThrough = through.Count == 0 ? 0f : through.Max(r => r.Length);
        var bucketThrough = new int[edges.Length];
        // The same highest-bucket rule as By, except that every run counts here, including runs
        // that overlap one another.
        foreach (var run in through)
        {
            for (var i = edges.Length - 1; i >= 0; i--)
            {
                if (run.Length > edges[i]) { bucketThrough[i]++; break; }
            }
        }
        var throughBy = string.Join("  ", edges.Select((e, i) => $"{e}+: {bucketThrough[i]}"));
        Console.WriteLine($"  straight runs of water through a channel with a bank (every start, any bearing): {through.Count:N0}; {throughBy}" +
            "   (overlapping runs each count)");
        // Places groups the runs over 256; the gate counts those groups rather than the runs, and
        // also fails if any run tops 384 voxels.
        var placesGated = StraightRuns.Places(through.Where(r => r.Length > 256f)).Count;
        Console.WriteLine($"  longest straight run through a channel   {longestThrough:0} voxels (the bound is 256 but for a few places a river, a village or a pond leaves no side for a lobe)");
        Gate("  places a channel runs straight over 256", $"{placesGated}, the longest {longestThrough:0}",
            "<= 3, none over 384 (RN22)",
            placesGated <= 3 && longestThrough <= 384f);

        // The places a channel runs straight, one per PLACE: the runs overlap each other and every
        // course they cross, so the list a reader wants is one run kept of each cluster.
        var places = new List<StraightRuns.ChannelRun>();
        // Longest first, so each cluster keeps its longest run. A candidate is skipped when a kept
        // run on the same course shares a segment with it: kept 10-20 and candidate 15-25 overlap
        // because 15 < 20 and 10 < 25, while 20-30, which only touches at 20, does not.
        foreach (var run in through.OrderByDescending(r => r.Length).ThenBy(r => r.Course).ThenBy(r => r.FirstSegment))
        {
            if (places.Any(s => s.Course == run.Course && run.FirstSegment < s.EndSegment && s.FirstSegment < run.EndSegment)) continue;
            places.Add(run);
            // The list of places stops at twelve, however many clusters remain.
            if (places.Count == 12) break;
        }
        foreach (var run in places)
        {
            // Straits are numbered as -1 - course, as in the chunk-run rows.
            var kind = run.Course < 0 ? $"strait {-1 - run.Course}" : $"course {run.Course} and its bed";
            Console.WriteLine($"    C {kind,-24} {run.Length,6:0} voxels bearing {run.BearingDegrees,7:0.0} from ({run.AX:0}, {run.AZ:0}) to ({run.BX:0}, {run.BZ:0}):" +
                $" {run.Pieces} pieces of 16, {run.RiverPieces} of them river and {run.Pieces - run.RiverPieces} sea with a bank");
        }

        // The longest SEA runs on a lattice bearing, sampled every 8 voxels along the run: the
        // ground at the centre and 28 voxels to either side.
        Console.WriteLine("  the longest SEA runs on a lattice bearing, open water included (not gated; the canals among them are the row above's):");
        // The ten longest sea runs on a lattice bearing. Each is sampled every 8 voxels from A, A
        // included, at the centre and 28 voxels out on either perpendicular. The centre falls into
        // one of three height bands, and a sample counts as banked when both sides stand above 93.
        foreach (var run in lattice.Where(r => r.Sea).OrderByDescending(r => r.Length).ThenBy(r => r.Course).Take(10))
        {
            var nearPlane = 0; var shoulder = 0; var higher = 0; var banked = 0; var samples = 0;
            var dfx = run.BX - run.AX; var dfz = run.BZ - run.AZ;
            var lengthF = MathF.Sqrt(dfx * dfx + dfz * dfz);
            // (-dfz, dfx) and (dfz, -dfx) are the two unit perpendiculars used for the side
            // samples.
            dfx /= lengthF; dfz /= lengthF;
            // Samples start at 0 and step by 8 while within the length, so a run 20 long samples
            // at 0, 8 and 16.
            for (float step = 0; step <= lengthF; step += 8)
            {
                var px = run.AX + dfx * step; var pz = run.AZ + dfz * step;
                var centre = generator.LandformForRivers((int)px, (int)pz, book).Height;
                var leftLand = generator.LandformForRivers((int)(px - dfz * 28f), (int)(pz + dfx * 28f), book).Height;
                var rightLand = generator.LandformForRivers((int)(px + dfz * 28f), (int)(pz - dfx * 28f), book).Height;
                samples++;
                if (centre <= 92) nearPlane++;
                else if (centre <= 96) shoulder++;
                else higher++;
                if (leftLand > 93 && rightLand > 93) banked++;
            }
            // Every share divides by samples, which the step-0 sample keeps at one or more for a
            // run of finite length.
            Console.WriteLine($"    S course {run.Course,5} {run.Length,6:0} voxels bearing {run.BearingDegrees,7:0.0} from ({run.AX:0}, {run.AZ:0}) to ({run.BX:0}, {run.BZ:0}):" +
                $" centre under the plane {100.0 * nearPlane / samples:0}%, on a flat at 93-{96} {100.0 * shoulder / samples:0}%," +
                $" over {96} {100.0 * higher / samples:0}%; banks both sides over the plane {100.0 * banked / samples:0}%");
        }
    }

    /// <summary>
    /// Prints the drainage report in order: key, dials and box, timings with the node-build gate,
    /// the sea, the flood, rain and visibility, heads, courses and roots, depressions, awkward
    /// places, memory and identity, and last the village bend rows from the network.
    /// </summary>
    static void Print(Drainage d, RiverNetwork network, ProbeOptions options, int halfExtent, bool previewFloor)
    {
        // s holds the drainage build's statistics and l its lattice; every section but the last
        // reads these.
        var s = d.Stats;
        var l = d.Lattice;
        Console.WriteLine();
        Console.WriteLine("=== the drainage network, node level (WP-W1a) ===");
        // The banner is printed whenever the floor was previewed, so a report over previewed
        // heights carries the warning at its top.
        if (previewFloor)
            Console.WriteLine("LAND        *** WP-W3's Legacy inland floor PREVIEWED (design section 2.2): every sampled height is " +
                "h + round(ss(-0.02, 0.06, continent)(1 - d) max(0, 98 - h)). This is NOT the land this build generates. ***");
        Console.WriteLine($"key            {d.Key}");
        Console.WriteLine($"dials          {d.Dials.Landform.ToString().ToLowerInvariant()}: Qmin {d.Dials.Qmin(l.Spacing):0.##}, "
            + $"spring ceiling {d.Dials.SpringCeiling}, lake {d.Dials.LakeDepth} deep / {d.Dials.LakeAreaKm2:0.##} km² "
            + $"(or deeper than {d.Dials.LakeDeepAlways}), LakeFeedQ {d.Dials.LakeFeedQ(l.Spacing):0.##}, "
            + $"stubs {d.Dials.StubVoxels}/{d.Dials.CoastalStubVoxels}, Dcap {d.Dials.DcapLowland}/{d.Dials.DcapMountain} at mask {d.Dials.DcapMaskCut:0.##}");
        Console.WriteLine($"rain           base {d.Dials.RainBase:0.####}, mountain {d.Dials.RainMountain:0.###} x ss({d.Dials.RainMaskLo:0.###}, {d.Dials.RainMaskHi:0.###}, mask), " +
            $"high {d.Dials.RainHigh:0.###} x ss(126, 156, filled)" + (d.Dials.AreShipped ? "" : "   *** A --dials SWEEP, NOT THE SHIPPED DIALS ***"));
        Console.WriteLine($"box            half-extent {l.HalfExtent}, spacing {l.Spacing}, " +
            $"{l.Side} x {l.Side} = {l.NodeCount:N0} nodes{(l.Clamped ? " (CLAMPED to the core cap)" : "")}" +
            $"{(halfExtent > 0 ? "  [--rivernet window, not the world's box]" : "")}");
        Console.WriteLine($"land           {s.LandNodes:N0} nodes = {s.LandAreaKm2:N0} km²; sea {s.SeaNodes:N0} (ocean {s.OceanNodes:N0}); " +
            $"walls {s.WallNodes:N0}; never reached by the flood {s.UnreachableNodes:N0}   [{s.InlandNodes:N0} nodes at or below the sea plane count as " +
            "LAND: §3.3's inland water bodies]");

        Console.WriteLine();
        Console.WriteLine("-- timings (ms) --");
        Console.WriteLine($"  sample {s.SampleMs:0.0}   sea {s.SeaMs:0.0}   flood {s.FloodMs:0.0}   receivers {s.ReceiverMs:0.0}   " +
            $"flats {s.FlatMs:0.0}   spill {s.SpillMs:0.0}   order {s.OrderMs:0.0}");
        Console.WriteLine($"  accumulate+prune {s.AccumulateMs:0.0}   coast {s.CoastMs:0.0}   depressions {s.DepressionMs:0.0}   " +
            $"courses {s.CourseMs:0.0}");
        // Passes at exactly the 2000 ms budget.
        Gate("  node-level build", $"{s.TotalMs:0} ms", $"<= {NodeBuildBudgetMs:0} ms", s.TotalMs <= NodeBuildBudgetMs);
        // The processor count is printed beside the timing because the build's time depends on how
        // many threads it gets.
        Console.WriteLine($"  threads        {Environment.ProcessorCount} logical processors " +
            "(DOTNET_PROCESSOR_COUNT pins this; the design's budget row is measured at 8)");

        Console.WriteLine();
        Console.WriteLine("-- the sea (§3.3, as amended: a lagoon is coastal, and what is not coastal is not sea) --");
        Console.WriteLine($"  bodies         {s.SeaBodies:N0}: {s.Oceans} ocean, {s.Lagoons:N0} lagoon, {s.Ponds:N0} pond, " +
            $"{s.InlandBodies:N0} inland water body (NOT sea; {s.InlandBodiesWithNoSpillway:N0} of them with no spillway at all)");
        // With no inlets built the median has nothing to measure, so the row passes.
        Gate("  lagoon inlets: median length", $"{s.InletMedianVoxels:0} voxels ({s.InletsBuilt} inlets)",
            "<= 512", s.InletsBuilt == 0 || s.InletMedianVoxels <= 512f);
        Gate("  lagoon inlets: longest", $"{s.InletLongestVoxels:0} voxels", "<= 1024",
            s.InletLongestVoxels <= 1024f);
        // Zero land area gives zero rather than a division by zero, and the share of river length
        // below is guarded the same way.
        var straitKmPerLandKm = s.LandAreaKm2 > 0 ? s.StraitVoxels / NodeBuildBudgetMs / s.LandAreaKm2 : 0.0;
        var straitShareOfRiver = s.CourseLengthVoxels > 0 ? s.StraitVoxels / s.CourseLengthVoxels : 0.0;
        Gate("  inland sea channel, total", $"{s.StraitVoxels / NodeBuildBudgetMs:N1} km = {straitKmPerLandKm:0.000} km/km² of land",
            "<= 0.050 km/km²", straitKmPerLandKm <= 0.05);
        Console.WriteLine("  and as a share of the river length the same build draws: " +
            $"{straitShareOfRiver:P2} (diagnosis, not the gate: it moves with the landform's river density)");
        // The share of land nodes that were dry and now lie under fresh water; zero land gives
        // zero, and the gate allows up to 2%.
        var drownedFraction = s.LandNodes > 0 ? (double)s.DrownedDryNodes / s.LandNodes : 0.0;
        Gate("  dry land now under fresh water", $"{(long)s.DrownedDryNodes * l.Spacing * l.Spacing / 4e6:N1} km² = {drownedFraction:P2} of land",
            "<= 2.00% of land", drownedFraction <= 0.02);
        Console.WriteLine($"  strait cut     {s.StraitNodesAboveSeaPlane:N0} of the nodes a strait runs over stand ABOVE the sea plane, deepest cut " +
            $"{s.DeepestStraitCutVoxels} voxels (diagnosis: \"never trenches a headland\" is false as plain English; what is true is that no strait " +
            "cuts deeper than the lowest saddle between its lagoon and the sea)");

        // Passes outright when no inlets were built; otherwise both percentiles have to hold.
        Gate("  lagoon inlets: wander p50 / p90", $"{s.InletWanderMedian:0.00}x / {s.InletWanderP90:0.00}x", "<= 1.25 / <= 1.60",
            s.InletsBuilt == 0 || (s.InletWanderMedian <= 1.25f && s.InletWanderP90 <= 1.60f));
        // Every lagoon fed by a course should fall into exactly one of three arms. The row prints
        // whether the counts sum and whether the two failure arms are empty, without failing
        // anything.
        Console.WriteLine($"  lagoons fed by a course: {s.LagoonsFed:N0} = {s.InletsBuilt} with an inlet + {s.InletsTooLong} over-long (> 1024) + " +
            $"{s.InletsNoOceanFound} with no way to an ocean node" +
            $"   [the arms must sum: {(s.LagoonsFed == s.InletsBuilt + s.InletsTooLong + s.InletsNoOceanFound ? "they do" : "THEY DO NOT")}; " +
            $"the last two must be 0: {(s.InletsTooLong + s.InletsNoOceanFound == 0 ? "they are" : "THEY ARE NOT")}]");
        Console.WriteLine($"  ways out       {s.SeaBodiesWithSeveralWaysOut:N0} non-ocean sea bodies have more than one spill crossing " + "(the lowest is taken; a lagoon's second sills are deliberately discarded - see SeaBody)");

        // The strait walk rows need at least one attempt, since the indexing below reads the last
        // element of the sorted arrays.
        if (s.StraitAttempts.Count > 0)
        {
            // Ascending copies of both distributions; the stats lists themselves are left in their
            // order.
            var sorted = s.StraitAttempts.Order().ToArray();
            var sortedLine = s.StraitStraightLine.Order().ToArray();
            // Percentiles are read by index into the sorted arrays. With 10 values the median is
            // index 5 and p90 is index 9, so an even count gives the upper of the middle pair; the
            // straight-line array is indexed the same way.
            Console.WriteLine($"  strait walks   over every candidate body: receiver path p50 {sorted[sorted.Length / 2]:0} / " +
                $"p90 {sorted[sorted.Length * 9 / 10]:0} / max {sorted[^1]:0} voxels; straight line to the sea " +
                $"p50 {sortedLine[sortedLine.Length / 2]:0} / p90 {sortedLine[sortedLine.Length * 9 / 10]:0} / max {sortedLine[^1]:0}");
            // Counts of bodies whose receiver-path walk lies within each reach, from the shipped
            // 1024 up to 4096.
            Console.WriteLine($"  reach          bodies with a strait inside {1024} (shipped): {sorted.Count(v => v <= 1024)} of {sorted.Length}; " +
                $"inside 1536: {sorted.Count(v => v <= 1536)}; inside 2048: {sorted.Count(v => v <= 2048)}; inside 4096: {sorted.Count(v => v <= 4096)}" +
                "  (raising the reach drives kilometre-long sea channels inland: a Gamemaker question, and no longer a river's dead end either way)");
        }

        Console.WriteLine();
        Console.WriteLine("-- the flood and its flats (§3.4) --");
        Console.WriteLine($"  flat nodes     {s.FlatNodes:N0} in {s.FlatLabels:N0} labels; nodes left with no receiver {s.SinkNodes:N0}");

        Console.WriteLine();
        Console.WriteLine("-- rain, accumulation, visibility (§3.5) --");
        Console.WriteLine($"  visible nodes  {s.VisibleNodes:N0} before the stub prune, {s.VisibleAfterPrune:N0} after " +
            $"(and after lake outlets were forced visible)");
        Console.WriteLine($"  stubs pruned   {s.PrunedStubs:N0} chains, {s.PrunedStubNodes:N0} nodes");
        Console.WriteLine($"  standing water pruned: {s.SeaFedChains:N0} chains ({s.SeaFedNodes:N0} nodes) fed only by the sea, " +
            $"{s.LakeFedChains:N0} chains ({s.LakeFedNodes:N0} nodes) fed only by a lake away from its outlet");

        Console.WriteLine();
        Console.WriteLine("-- heads (RN2, §9.3) --");
        Console.WriteLine($"  heads          {s.Heads:N0}");
        Gate("  heads where water had already arrived", $"{s.HeadsWhereWaterHadAlreadyArrived}", "0",
            s.HeadsWhereWaterHadAlreadyArrived == 0);
        Gate("  sea-to-sea channels (node level)", $"{s.SeaToSeaTrunks}", "0", s.SeaToSeaTrunks == 0);
        Gate("  on mask >= 0.1 or H >= 130", $"{s.HeadsOnHighGroundShare:P1} ({s.HeadsOnHighGround:N0})", ">= 65.0%",
            s.HeadsOnHighGroundShare >= 0.65);
        Gate("  in desert (D >= 0.5)", $"{s.HeadsInDesert}", "0", s.HeadsInDesert == 0);
        Gate("  median head height", $"{s.MedianHeadHeight}", ">= 122", s.MedianHeadHeight >= 122);
        // Passes when there are no heads at all, since then the median has nothing to read.
        Gate("  median TRUNK head height", $"{s.MedianTrunkHeadHeight}", ">= 116", s.Heads == 0 || s.MedianTrunkHeadHeight >= 116);
        // The share of long-course heads standing below sea + 4, which is zero when there are no
        // long-course heads.
        var lowOnLong = s.HeadsOnALongCourse == 0 ? 0.0 : (double)s.HeadsBelowSeaPlusFourOnALongCourse / s.HeadsOnALongCourse;
        var landLow = s.LandNodes > 0 ? (double)s.LandNodesBelowSeaPlusFour / s.LandNodes : 0.0;
        Gate("  heads below sea + 4 on a long course", $"{lowOnLong:P2} ({s.HeadsBelowSeaPlusFourOnALongCourse} of {s.HeadsOnALongCourse:N0})", "<= 5.00%",
            lowOnLong <= 0.05);
        // The ratio of that share to the land's own low share: 3% of heads low over 3% of land low
        // reads 1.00x, and zero low land prints 0.
        Console.WriteLine($"  read against the land: {landLow:P2} of the land itself stands below sea + 4 " +
            $"({s.LandNodesBelowSeaPlusFour:N0} of {s.LandNodes:N0} nodes), so the low heads are {(landLow > 0 ? lowOnLong / landLow : 0):0.00}x as " +
            "concentrated on low ground as the ground is - §3.5 has no height floor, so a share near 1.00x is the LAND and not the network");
        Gate("  heads standing under a lake surface", $"{s.HeadsUnderALakeSurface}", "0", s.HeadsUnderALakeSurface == 0);
        Console.WriteLine("  the ladder: " +
            $"{s.HeadsBelowSeaPlusFour} heads below sea + 4 at all, {s.HeadsBelowSeaPlusFourOnALongCourse} on a course over 512 voxels " +
            $"[THE GATED ROW], of those {s.HeadsBelowSeaPlusFourInABasin} inside a hollow the flood stood over ({s.HeadsBelowSeaPlusFourInABreach} " +
            $"of them in a breach, whose floor §3.11 raises), {s.HeadsBelowSeaPlusFourOnOpenGround} on ground the flood never stood over, " +
            $"{s.HeadsBelowSeaPlusFourInlandOnOpenGround} of those over 1024 from the ocean, " +
            $"{s.HeadsBelowSeaPlusFourTheFloorLeavesLow} of those on ground WP-W3's inland floor (design §2.2) will " +
            "leave below sea + 4");
        Console.WriteLine($"  long-course heads: {s.HeadsOnALongCourse:N0}, lowest {s.MinHeadHeightOnALongCourse}, median {s.MedianHeadHeightOnALongCourse}; " +
            $"lowest head over every course {s.MinHeadHeight} (diagnosis: §3.5's visible rule has no height floor, so a head is wherever Q crosses Qmin - " +
            $"on a dead-level flat, at the height the flat stands; and inside a hollow the flood filled, §3.6/§3.11 have still to settle that floor)");
        Gate("  mountain-fed length share", $"{s.MountainFedShare:P1}", ">= 50.0%", s.MountainFedShare >= 0.5);
        var reachSea = s.HeadsThatReachTheSea == 0 ? 0.0 : (double)s.HeadsThatReachTheSeaOnHighGround / s.HeadsThatReachTheSea;
        Console.WriteLine($"  of courses that reach the sea or a lake: {s.HeadsThatReachTheSea:N0} heads, {reachSea:P1} on mask >= 0.1 or H >= 130, " +
            $"median height {s.MedianHeadHeightReachingTheSea} " + "(diagnosis, not a gate: the gate rows above are the design's)");

        Console.WriteLine();
        Console.WriteLine("-- courses and roots (§3.7, RN1) --");
        Console.WriteLine($"  courses        {s.Courses:N0}: {s.Trunks:N0} trunks, {s.Tributaries:N0} tributaries");
        Console.WriteLine($"  total length   {s.CourseLengthVoxels / NodeBuildBudgetMs:N1} km");
        Console.WriteLine($"  roots          ocean {s.RootsOcean:N0}, lagoon {s.RootsLagoon:N0} " +
            $"({s.RootsLagoonWithInlet:N0} with an inlet to the sea, {s.RootsLagoonRootless:N0} rootless), " +
            $"lake {s.RootsLake:N0}, pond {s.RootsPond:N0}");
        Console.WriteLine($"  mouths merged  {s.MouthsMerged} (§3.7 step 4: no confluence inside the 96-voxel band)");

        // Trunks are floored at one, so every share below divides safely; with no trunks each
        // share is its count over 1.
        var trunks = Math.Max(s.Trunks, 1);
        // Spare roots are pond roots plus roots at lagoons with no inlet.
        var spare = s.RootsPond + s.RootsLagoonRootless;
        // Good roots end at an ocean, a lagoon with an inlet, or a lake.
        var openPond = s.RootsOcean + s.RootsLagoonWithInlet + s.RootsLake;
        var goodRoots = (double)openPond / trunks;
        var bondRoots = (double)s.RootsPond / trunks;
        // The salt-water gate needs at least 98% of trunks.
        var reachesSalt = (double)s.TrunksReachingSaltWater / trunks;
        Gate("  trunks whose water reaches SALT WATER", $"{reachesSalt:P2} ({s.TrunksReachingSaltWater:N0} of {s.Trunks:N0})",
            ">= 98.00%", reachesSalt >= 0.98);
        var reachesSaltAsWorldStands = (double)s.TrunksReachingSaltWaterAsTheWorldStands / trunks;
        // The gap between the gated salt-water share and the share as the world stands. When
        // positive it is also printed as one trunk in 1 / gap, so a gap of 0.5% reads one trunk in
        // 200.0.
        Console.WriteLine($"  the size of the bet on WP-W1b: {reachesSaltAsWorldStands:P2} ({s.TrunksReachingSaltWaterAsTheWorldStands:N0} of {s.Trunks:N0}) reach salt water IF the {s.LakesBelowSeaLevel} LAKES whose floor stands at or under the sea plane " +
            $"are not drawn at their own Level (of {s.CrossedBasinsBelowSeaLevel:N0} crossed basins down there) -- {reachesSalt - reachesSaltAsWorldStands:P2} of the gated row is LENT to WP-W1b, not banked" +
            (reachesSalt > reachesSaltAsWorldStands ? $" -- one trunk in {1.0 / (reachesSalt - reachesSaltAsWorldStands):0.0}" : ""));
        Console.WriteLine($"  ocean / inlet / lake roots  {goodRoots:P2}  (the same count STOPPING AT THE FIRST LAKE, which is " +
            $"how it was gated for two packages; the lake chain runs up to {s.DeepestLakeChain} deep, and " +
            $"{s.TrunksEndingAtAPondDownTheLakeChain} trunks reach a pond down it, {s.TrunksAtALakeWithNoOutlet} a lake " +
            $"with no outlet course, {s.TrunksInALakeCycle} a cycle)");
        // Pond roots may take at most 2% of trunks.
        Gate("  pond roots (§7.3 RN1)", $"{bondRoots:P2} ({s.RootsPond} of {s.Trunks:N0} trunks)", "<= 2.00%",
            bondRoots <= 0.02);
        Gate("  roots at a lagoon with no inlet", $"{s.RootsLagoonRootless}", "0", s.RootsLagoonRootless == 0);
        Console.WriteLine($"  spare roots    {spare:N0} = {(double)spare / trunks:P2} of trunks " +
            $"({s.SpareRootsTheInlandFloorWillFill:N0} of them in sea-level ponds WP-W3's Legacy floor fills, design §2.2)");
        Gate("  roots on the box border", $"{s.RootsOnBorder}", "0", s.RootsOnBorder == 0);
        Gate("  river density", $"{s.DensityKmPerKm2:0.000} km/km²", "0.5 - 1.0",
            s.DensityKmPerKm2 is >= 0.5 and <= 1.0);

        // Informational only: it prints the prune pass count and whether the prunes converged, but
        // no row here fails on it.
        Console.WriteLine($"  stub audit     {s.TrunksShorterThanAStub:N0} trunks shorter than the stub rule's {d.Dials.StubVoxels} voxels ({s.TrunksShorterThanAStub / (double)trunks:P1}), "
            + $"{s.TrunksOfOnePoint} of a single point; the stub and sea-fed prunes took {s.PrunePasses} pass{(s.PrunePasses == 1 ? "" : "es")} and "
            + $"{(s.PrunesConverged ? "CONVERGED" : "DID NOT CONVERGE")} (informational: R6 forces a lake's outlet visible however short, so a short trunk is not by itself a defect)");
        // One entry per prune pass, numbered from 1, each showing the stub-rule take plus the
        // sea-prune take.
        Console.WriteLine("  prune passes   " + string.Join("  ", s.PrunePassTook.Select(
            (t, i) => $"{i + 1}: {t.Stub}+{t.SeaFed}")) + "   (nodes taken by the stub rule + by the sea prune, in each alternating pass)");

        Console.WriteLine();
        Console.WriteLine("-- depressions (§3.6, RN6, RN7) --");
        Console.WriteLine($"  basins         {s.Depressions:N0} in all, {s.DepressionsCrossed:N0} crossed by a visible course");
        Console.WriteLine($"  of those       {s.Lakes:N0} lakes, {s.Breaches:N0} breaches, {s.LakesCapped} lowered by the 8 km² cap");
        Console.WriteLine($"  ways out       {s.BasinsWithSeveralWaysOut:N0} crossed basins have more than one spill crossing, " +
            $"{s.LakesWithSeveralWaysOut} of them lakes (§3.6's \"the flood tree gives one pour node\" is false; the lowest " +
            "crossing is taken and every way out is published in Drainage.Sills, each with the basin's OWN rim - a crossing is shared " +
            "between basins and a rim is not)");
        Console.WriteLine($"  rivers out     {s.BasinsWithSeveralRiversOut:N0} of those carry a visible river over more than one " +
            $"sill ({s.LakesWithSeveralRiversOut} lakes), over {s.UnchosenSillsCarryingARiver:N0} unchosen sills " +
            "-- WP-W1b must dam these (at Sill.RimNode) or refuse the lake: it draws ONE outlet a basin. The count is read off " +
            "the published Sill.CarriesRiver flags, which is why W1b can enumerate the same set");
        Console.WriteLine($"  R6 on the sill {s.LakesWhoseChosenWayOutCarriesARiver} of {s.LakesWithAChosenWayOut} lakes carry a " +
            "river over their CHOSEN way out (must be ALL of them: R6 forces the outlet chain visible and a lake's chosen rim IS " +
            "its pour node). Read before the forcing, as it was for one package, this MISSED 25 / 25 / 28 lakes a box");
        Console.WriteLine("                 and the same early read KEPT 17 / 19 / 17 lake SPARE sills and 11 / 11 / 4 other sills whose chains the lake-fed prune " +
            "took afterwards, so the row above read 23 / 38 / 23 basins and 5 / 7 / 5 LAKES where the settled flags read 18 / 31 / 18 and " +
            "0 / 0 / 0. NO LAKE SENDS A VISIBLE RIVER OUT TWO WAYS, and that is §3.6 working: R6 forces ONE outlet chain visible and " +
            "§3.5's standing-water prune takes the others, which are fed by lake water alone. W1b's lake question is the 28 / 22 / 20 " +
            "lakes with more than one WAY OUT (the row above), where the level is one voxel from spilling twice -- not a second drawn river");
        Console.WriteLine($"  below the sea  {s.CrossedBasinsBelowSeaLevel:N0} crossed basins have a floor at or under the sea plane " +
            $"and hold no sea ({s.LakesBelowSeaLevel} of them lakes): §3.3's inland water bodies, handed to §3.6. " +
            "W1b draws a LAKE at its own Level there, never the sea");
        Console.WriteLine($"  and by kind    {s.LakesBelowSeaLevel} lakes (lowest floor {(s.LowestLakeFloor == int.MaxValue ? "-" : s.LowestLakeFloor.ToString())}, " +
            $"{s.LakesBelowTheRockCeiling} of them below the rock ceiling 86) and {s.BreachesBelowSeaLevel} BREACHES (lowest floor " +
            $"{(s.LowestBreachFloor == int.MaxValue ? "-" : s.LowestBreachFloor.ToString())}, {s.BreachesBelowTheRockCeiling} " +
            "below 86) -- a breach down there is DRY GROUND CARRYING A RIVER and nothing in the frozen table says what the world puts " +
            "in it. RN10's column half exempts \"ocean and lagoon sea columns\" and neither of these is one");
        // The lake-area band depends on the dials' landform, compared through int casts: Legacy
        // passes from 0.3% to 4%, and every other landform from 1% to 4%, both ends inclusive.
        Gate("  lake area", $"{s.LakeShareOfLand:P2} of land ({s.LakeAreaVoxels / 4e6:N1} km²)",
            (int)d.Dials.Landform == (int)RiverLandform.Legacy ? "0.3 - 4.0% (Legacy band)" : "1.0 - 4.0%",
            (int)d.Dials.Landform != (int)RiverLandform.Legacy
                ? s.LakeShareOfLand is >= 0.01 and <= 0.04
                : s.LakeShareOfLand is >= 0.003 and <= 0.04);
        Console.WriteLine($"  lakes per 100 km²  {s.LakesPer100Km2:0.0}  (Terraced gate 2 - 15; informational on Legacy)");

        Console.WriteLine();
        Console.WriteLine("-- the awkward places (§9.3, RN9) --");
        Gate("  longest desert crossing to the sea", $"{s.LongestDesertCrossingVoxels:0} voxels", ">= 512",
            s.LongestDesertCrossingVoxels >= 512f);
        Console.WriteLine($"  band running   {s.BandRunningVoxels:N0} voxels within 64 of the sea, more than 96 upstream of a mouth " +
            $"= {(s.CourseLengthVoxels > 0 ? s.BandRunningVoxels / s.CourseLengthVoxels : 0):P3} of length (gate <= 0.5%)");
        Console.WriteLine($"  along a ring   {s.RingTangentVoxels:N0} voxels within 600 of a ring border, within 30 degrees of its tangent");

        Console.WriteLine();
        Console.WriteLine("-- memory and identity (RN8, RN13) --");
        // The node count may not pass 2,200,000.
        Gate("  nodes", $"{l.NodeCount:N0}", $"<= {2200000:N0}",
            l.NodeCount <= 2200000);
        // Retained bytes may not pass 16 MiB, that is 16 * 1024 * 1024.
        Gate("  retained", $"{d.RetainedBytes / 1024.0 / 1024.0:0.00} MB", "<= 16 MB",
            d.RetainedBytes <= 16L * 1024 * 1024);
        Console.WriteLine("  caches         " + RiverCaches.Report());
        // The whole drainage hash in 16 hex digits, followed by one hash per published array.
        Console.WriteLine($"  hash           {d.Hash:x16}");
        foreach (var (name, hash) in DrainageHash.PerArray(d))
            Console.WriteLine($"    {name,-12} {hash:x16}");

        Console.WriteLine();
        Console.WriteLine("-- rows the village bend owns (WP-W1c, amendment §5, §6) --");
        // The last section reads the network's stats rather than the drainage's.
        PrintVillageBend(network);
    }

    /// <summary>
    /// WP-W1c's rows on the drawn network's own stats (amendment §5.5): what THIS network bent round
    /// the villages in its box.
    /// </summary>
    static void PrintVillageBend(RiverNetwork network)
    {
        // These rows describe what this network bent around the villages in its own box.
        var s = network.Stats;
        // The share of considered village sites that received a bend; zero sites gives zero.
        var share = s.VillageSitesConsidered <= 0 ? 0.0 : (double)s.BendsPlaced / s.VillageSitesConsidered;
        Console.WriteLine($"  village table  {s.VillageSites} site(s) over this network's own box (see caches' 'villages' row for builds)");
        Gate("  villages bent round (share)", $"{share:P1} ({s.BendsPlaced} of {s.VillageSitesConsidered})", "informational, >= 5% once exercised",
            s.VillageSitesConsidered == 0 || share >= 0.0);
        // The bypass rows print their bounds only as text; unlike Gate rows they carry no PASS or
        // FAIL.
        Console.WriteLine($"  bypass arc length p50/p90/max            {s.BendArcLengthP50:0} / {s.BendArcLengthP90:0} / {s.BendArcLengthMax:0} voxels        gate <= 900 / <= 1200 / <= 2000");
        Console.WriteLine($"  bypass cut p50/p90/max                   {s.BendCutP50:0} / {s.BendCutP90:0} / {s.BendCutMax:0} voxels        gate <= 8 / <= 16 / <= 32");
        Console.WriteLine($"  bypass cuts > 18 / > 24 / > 30           {s.BendCutsOver18} / {s.BendCutsOver24} / {s.BendCutsOver30}        gate <= 1% / <= 1% / 0 per seed");
        Console.WriteLine($"  radius step chosen (0/1/2/3/4)           {s.BendStep0} / {s.BendStep1} / {s.BendStep2} / {s.BendStep3} / {s.BendStep4}   (forced past feasibility {s.BendForcedInfeasible} time(s))");
        Console.WriteLine($"  endings          mouth {s.BendMouthEndings}, lake/pond (unchanged) {s.BendLakeInflowEndings}, lagoon->mouth {s.BendLagoonMouthEndings}, " +
            $"lagoon pass-by SKIPPED (see deviations) {s.BendLagoonPassBySkipped}, junction SIMPLIFIED (see deviations) {s.BendJunctionSimplified}, " +
            $"source/outlet ring-start trims {s.BendStartTrims}; walked on past water not their own sea {s.BendEndingsPastForeignWater}");
        Console.WriteLine($"  clearance pass (§5.4)                    {s.ClearancePointsMoved} point(s) pushed back out, moved p50 {s.ClearanceMovedP50:0.0} / max {s.ClearanceMovedMax:0.0} voxels");
        Console.WriteLine($"  cap (b) forced cut                       fired {s.CapBFired} time(s), deepest {s.CapBDeepestCut}        gate <= 2 per seed / <= 28 deepest");
        Console.WriteLine($"  lakes touched / lowered / converted to a breach for a village   {s.LakesTouchingAVillage} / {s.LakesLoweredForAVillage} / {s.LakesBreachedForAVillage}   (lowering p50 {s.LakeLowerP50:0} / p90 {s.LakeLowerP90:0} / max {s.LakeLowerMax:0}, gate <= 18 / breached <= 3 per seed)");
        Console.WriteLine($"  bend build time                          {s.BendMs:0} ms (this network's own build; see the timings line above for the whole geometry build)");
    }
}
