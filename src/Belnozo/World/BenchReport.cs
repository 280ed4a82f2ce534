using System.Diagnostics;
using System.Globalization;

namespace Belnozo.World;

/// <summary>
/// The probe kit's benches: what the ground's height costs to read, a dump of it round a few
/// places that a later build can be compared against cell for cell, what a block of chunks costs
/// to generate at each place, and one hash over a square of generated chunks.
/// </summary>
public static class BenchReport
{
    /// <summary>The places "all" means, in order.</summary>
    public static readonly string[] PlaceNames = ["plains", "forest", "desert", "coast", "mountain", "ringwall"];

    // Every place a bench can be asked for: river only by name.
    private static readonly string[] Places = [.. PlaceNames, "river"];

    // How far out a place is looked for, and the step.
    private const int PlaceReach = 16384;
    private const int PlaceStep = 64;

    // The dump's square round each place: DumpCells a side, a cell every DumpStride voxels.
    private const int DumpCells = 64;
    private const int DumpStride = 4;

    // The chunk bench's block: columns a side round the place.
    private const int BenchColumns = 3;

    /// <summary>Whether a bench knows the place by this name.</summary>
    public static bool IsPlace(string name) => Places.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the ground's height over a 512-column square round the heart once to warm up and then
    /// <paramref name="passes"/> times on the clock: each pass's time, the cost a column and a sum
    /// of the heights that must not move from pass to pass.
    /// </summary>
    public static void HeightBench(int seed, int passes, ProbeOptions options)
    {
        var probe = Ready(seed, options);
        const int Side = 512;
        long Pass()
        {
            long sum = 0;
            for (int z = -Side / 2; z < Side / 2; z++)
                for (int x = -Side / 2; x < Side / 2; x++)
                    sum += probe.Height(x, z);
            return sum;
        }
        long first = Pass();
        var times = new List<double>();
        bool steady = true;
        for (int p = 0; p < passes; p++)
        {
            var timer = Stopwatch.StartNew();
            long sum = Pass();
            times.Add(timer.Elapsed.TotalMilliseconds);
            steady &= sum == first;
            Console.WriteLine($"  pass {p + 1}: {times[^1],8:F1} ms, {times[^1] * 1e6 / (Side * Side),7:F0} ns a column, sum {sum}");
        }
        times.Sort();
        Console.WriteLine($"heightbench: seed {seed}, {Side}x{Side} columns, {passes} pass(es): best {times[0]:F1} ms, median {times[times.Count / 2]:F1} ms;" +
            $" {(steady ? "every pass read the same ground" : "THE PASSES READ DIFFERENT GROUND")}");
    }

    /// <summary>
    /// Writes the ground's height round every place to <paramref name="file"/>: a header with the
    /// seed and the options, then each place and its square of heights.
    /// </summary>
    public static void HeightDump(int seed, string file, ProbeOptions options)
    {
        var probe = Ready(seed, options);
        using var writer = new StreamWriter(file);
        writer.WriteLine($"heightdump seed {seed} probe {options.Describe()}");
        int cells = 0;
        foreach (string name in Places)
        {
            if (Find(probe, name) is not { } place)
            {
                writer.WriteLine($"place {name} none");
                continue;
            }
            var (px, pz) = place;
            writer.WriteLine($"place {name} {px} {pz}");
            for (int j = 0; j < DumpCells; j++)
            {
                var line = new System.Text.StringBuilder();
                for (int i = 0; i < DumpCells; i++)
                {
                    int x = px + ((i - (DumpCells / 2)) * DumpStride), z = pz + ((j - (DumpCells / 2)) * DumpStride);
                    line.Append(i == 0 ? "" : " ").Append(probe.Height(x, z).ToString(CultureInfo.InvariantCulture));
                    cells++;
                }
                writer.WriteLine(line);
            }
        }
        Console.WriteLine($"heightdump: seed {seed}, {cells} cells round {Places.Length} place(s) -> {Path.GetFullPath(file)}");
    }

    /// <summary>
    /// Compares two dumps cell for cell. Returns 0 when they agree, the count of cells that differ
    /// when only heights do, and -1 when the two were taken with other options or round other
    /// places (a pair that cannot be compared).
    /// </summary>
    public static int HeightDiff(string fileA, string fileB)
    {
        if (!File.Exists(fileA) || !File.Exists(fileB))
        {
            Console.WriteLine($"heightdiff: {(File.Exists(fileA) ? fileB : fileA)} is not there");
            return -1;
        }
        string[] a = File.ReadAllLines(fileA), b = File.ReadAllLines(fileB);
        if (a.Length == 0 || b.Length == 0 || a[0] != b[0])
        {
            Console.WriteLine($"heightdiff: the dumps were taken differently:\n  {a.FirstOrDefault()}\n  {b.FirstOrDefault()}");
            return -1;
        }
        var placesA = a.Where(l => l.StartsWith("place ", StringComparison.Ordinal)).ToList();
        var placesB = b.Where(l => l.StartsWith("place ", StringComparison.Ordinal)).ToList();
        if (!placesA.SequenceEqual(placesB) || a.Length != b.Length)
        {
            Console.WriteLine($"heightdiff: the dumps stand round other places:\n  {string.Join("; ", placesA)}\n  {string.Join("; ", placesB)}");
            return -1;
        }
        int differ = 0, cells = 0, row = 0;
        string place = "";
        for (int line = 1; line < a.Length; line++, row++)
        {
            if (a[line].StartsWith("place ", StringComparison.Ordinal)) { place = a[line]; row = -1; continue; }
            string[] ca = a[line].Split(' '), cb = b[line].Split(' ');
            for (int i = 0; i < Math.Min(ca.Length, cb.Length); i++)
            {
                cells++;
                if (ca[i] == cb[i]) continue;
                if (differ < 10) Console.WriteLine($"  {place}: cell {i} of its row {row}: {ca[i]} against {cb[i]}");
                differ++;
            }
        }
        Console.WriteLine($"heightdiff: {cells} cells, {differ} differ{(differ == 0 ? " - parity" : "")}");
        return differ;
    }

    /// <summary>
    /// Generates a block of chunk columns round each named place <paramref name="reps"/> times and
    /// prints the time each place takes; with <paramref name="baseline"/> (an earlier run's output)
    /// each place is set beside its earlier time, and with <paramref name="samePlaces"/> every
    /// place stands where that run found it.
    /// </summary>
    public static void ChunkBench(int seed, string[] names, int reps, string? baseline, bool samePlaces, ProbeOptions options)
    {
        var probe = Ready(seed, options);
        var earlier = baseline is null ? new Dictionary<string, (int X, int Z, double Ms)>() : ReadBench(baseline);
        Console.WriteLine($"chunkbench: seed {seed}, {BenchColumns}x{BenchColumns} columns of {VoxelWorld.Layers} chunks a place, {reps} rep(s)");
        foreach (string raw in names)
        {
            string name = raw.ToLowerInvariant();
            (int X, int Z)? at = samePlaces && earlier.TryGetValue(name, out var before) ? (before.X, before.Z) : Find(probe, name);
            if (at is not { } spot)
            {
                Console.WriteLine($"  place {name} none within {PlaceReach}");
                continue;
            }
            var (px, pz) = spot;
            var times = new List<double>();
            for (int r = 0; r < reps; r++)
            {
                // A fresh generator each rep, so no rep reads what the one before it cached.
                var generator = new TerrainGenerator(seed, probe.Generator.Landform);
                if (options.Rivers != ProbeRivers.None) generator.PrepareRivers().Wait();
                var timer = Stopwatch.StartNew();
                Block(generator, px, pz, BenchColumns);
                times.Add(timer.Elapsed.TotalMilliseconds);
            }
            times.Sort();
            double median = times[times.Count / 2];
            string against = earlier.TryGetValue(name, out var then) && then.Ms > 0
                ? $", earlier {then.Ms.ToString("F1", CultureInfo.InvariantCulture)} ms (x{median / then.Ms:F2})" : "";
            Console.WriteLine($"  place {name} at {px},{pz} median {median.ToString("F1", CultureInfo.InvariantCulture)} ms, best {times[0]:F1} ms{against}");
        }
    }

    /// <summary>
    /// One hash over every voxel of a square of <paramref name="span"/> chunk columns round a named
    /// place's column, or round chunk column (<paramref name="cx"/>, <paramref name="cz"/>). False
    /// when the named place is nowhere to be found.
    /// </summary>
    public static bool ChunkHash(int seed, string? named, int cx, int cz, int span, ProbeOptions options)
    {
        var probe = Ready(seed, options);
        if (named is not null)
        {
            if (Find(probe, named.ToLowerInvariant()) is not { } place)
            {
                Console.WriteLine($"chunkhash: no {named} within {PlaceReach} of the heart");
                return false;
            }
            cx = VoxelWorld.FloorDiv(place.X, Chunk.Size);
            cz = VoxelWorld.FloorDiv(place.Z, Chunk.Size);
        }
        var timer = Stopwatch.StartNew();
        var chunks = Block(probe.Generator, (cx * Chunk.Size) + (Chunk.Size / 2), (cz * Chunk.Size) + (Chunk.Size / 2), span);
        ulong hash = WorldPrint.Print(chunks);
        Console.WriteLine($"chunkhash: seed {seed}{(named is null ? "" : $" {named}")}, {span}x{span} columns round chunk {cx},{cz}," +
            $" {chunks.Count} chunks: {hash:x16} ({timer.ElapsedMilliseconds} ms)");
        return true;
    }

    // The generator the probe asked for, its rivers drawn where it keeps them.
    private static ProbeTerrain Ready(int seed, ProbeOptions options)
    {
        var probe = ProbeTerrain.Create(seed, options);
        if (options.Rivers != ProbeRivers.None) probe.Generator.PrepareRivers().Wait();
        return probe;
    }

    // Every chunk of the span x span columns round the column holding (x, z), bottom to top.
    private static List<Chunk> Block(TerrainGenerator generator, int x, int z, int span)
    {
        int ccx = VoxelWorld.FloorDiv(x, Chunk.Size) - (span / 2), ccz = VoxelWorld.FloorDiv(z, Chunk.Size) - (span / 2);
        var chunks = new List<Chunk>();
        for (int dz = 0; dz < span; dz++)
            for (int dx = 0; dx < span; dx++)
                for (int cy = 0; cy < VoxelWorld.Layers; cy++)
                {
                    var chunk = new Chunk(new ChunkPos(ccx + dx, cy, ccz + dz));
                    generator.Generate(chunk);
                    chunks.Add(chunk);
                }
        return chunks;
    }

    // The nearest column of the kind a place names, searched square by square from the heart.
    private static (int X, int Z)? Find(ProbeTerrain probe, string name)
    {
        int sea = probe.Generator.SeaLevel;
        Func<int, int, bool> wanted = name switch
        {
            "plains" => (x, z) => probe.Biome(x, z) == Biome.Plains && probe.Height(x, z) > sea + 2 && !probe.IsRiver(x, z),
            "forest" => (x, z) => probe.Biome(x, z) == Biome.Forest && !probe.IsRiver(x, z),
            "desert" => (x, z) => probe.Biome(x, z) == Biome.Desert,
            "coast" => (x, z) => Math.Abs(probe.Height(x, z) - sea) <= 2 && probe.Height(x + PlaceStep / 2, z) < sea - 4,
            "mountain" => (x, z) => probe.Biome(x, z) is Biome.Mountains or Biome.MegaMountains or Biome.Stormcrown,
            "ringwall" => (x, z) => probe.RangeWall(x, z) > 0.5f,
            "river" => (x, z) => probe.IsRiver(x, z),
            _ => (_, _) => false,
        };
        for (int ring = 0; ring * PlaceStep <= PlaceReach; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    int x = dx * PlaceStep, z = dz * PlaceStep;
                    if (wanted(x, z)) return (x, z);
                }
        return null;
    }

    // The places an earlier chunk bench printed: "  place NAME at X,Z median M ms ...".
    private static Dictionary<string, (int X, int Z, double Ms)> ReadBench(string file)
    {
        var found = new Dictionary<string, (int, int, double)>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(file))
        {
            Console.WriteLine($"chunkbench: {file} is not there; nothing to compare against");
            return found;
        }
        foreach (string line in File.ReadLines(file))
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 7 || words[0] != "place" || words[2] != "at" || words[4] != "median") continue;
            string[] xz = words[3].Split(',');
            if (xz.Length == 2 && int.TryParse(xz[0], out int x) && int.TryParse(xz[1], out int z)
                && double.TryParse(words[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double ms))
                found[words[1]] = (x, z, ms);
        }
        return found;
    }
}
