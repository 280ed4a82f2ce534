using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Belnozo.World;

public static partial class WorldReport
{
    /// <summary>The flatness tests a pad is read under: FLATk holds a pad whose ground spans at
    /// most k voxels from its lowest column to its highest.</summary>
    private static readonly (string Name, int Spread)[] Flats = [("FLAT2", 2), ("FLAT4", 4), ("FLAT8", 8)];

    /// <summary>
    /// The measures of one square of ground, each under the flatness test it was read with (an
    /// empty test for the measures that take none), as invariant text; and the heights of the
    /// FLAT4 64-voxel pads, by the samples each pad holds.
    /// </summary>
    public sealed class TerrainStatsResult
    {
        private readonly Dictionary<(string Metric, string Flat), string> _values = new();

        internal TerrainStatsResult(long[] pad64Heights) => Pad64Heights = pad64Heights;

        /// <summary>Samples of FLAT4 64-voxel pads at each height, 0 to 511.</summary>
        public long[] Pad64Heights { get; }

        /// <summary>Every measure in the order it was taken: its name, its flatness test and its value.</summary>
        public List<(string Metric, string Flat, string Value)> Rows { get; } = [];

        /// <summary>A measure's value under a flatness test; a measure that takes no test answers
        /// under any; "-" for one never taken.</summary>
        public string Value(string metric, string flat) =>
            _values.TryGetValue((metric, flat), out string? value) || _values.TryGetValue((metric, ""), out value) ? value : "-";

        internal void Add(string metric, string flat, double value)
        {
            string text = value.ToString("0.##", CultureInfo.InvariantCulture);
            _values[(metric, flat)] = text;
            Rows.Add((metric, flat, text));
        }
    }

    /// <summary>
    /// The measures of the square of <paramref name="radius"/> voxels round (<paramref name="x"/>,
    /// <paramref name="z"/>) on the probe's ground, one sample every <paramref name="stride"/>
    /// voxels: for pads of 64 and 128 voxels under each flatness test, the share of the land that
    /// lies on a flat pad and the flat pads to a square kilometre; the relief (highest less lowest)
    /// of 64-, 256- and 1024-voxel windows; the steps between columns one voxel apart; and the
    /// number of tread levels the flat pads of a 1024-voxel window stand at.
    /// </summary>
    public static TerrainStatsResult TerrainStats(ProbeTerrain probe, int x, int z, int radius, int stride)
    {
        stride = Math.Max(1, stride);
        int n = (2 * (radius / stride)) + 1;
        int x0 = x - ((radius / stride) * stride), z0 = z - ((radius / stride) * stride);
        var heights = new int[n * n];
        var steps = new int[n * n];
        System.Threading.Tasks.Parallel.For(0, n, j =>
        {
            for (int i = 0; i < n; i++)
            {
                int wx = x0 + (i * stride), wz = z0 + (j * stride);
                int h = probe.Height(wx, wz);
                heights[(j * n) + i] = h;
                steps[(j * n) + i] = Math.Abs(probe.Height(wx + 1, wz) - h);
            }
        });
        int sea = probe.Generator.SeaLevel;
        int land = heights.Count(h => h >= sea);
        var pad64 = new long[512];
        var result = new TerrainStatsResult(pad64);
        double km = WorldScale.ToVoxels(1000f) / (double)stride;
        double areaKm2 = n * (double)n / (km * km);

        foreach (int pad in new[] { 64, 128 })
        {
            int w = Math.Max(1, pad / stride);
            foreach (var (flat, spread) in Flats)
            {
                int onPads = 0, pads = 0;
                for (int pj = 0; pj + w <= n; pj += w)
                    for (int pi = 0; pi + w <= n; pi += w)
                    {
                        int low = int.MaxValue, high = int.MinValue;
                        long sum = 0;
                        for (int j = pj; j < pj + w; j++)
                            for (int i = pi; i < pi + w; i++)
                            {
                                int h = heights[(j * n) + i];
                                low = Math.Min(low, h);
                                high = Math.Max(high, h);
                                sum += h;
                            }
                        if (low < sea || high - low > spread) continue;
                        pads++;
                        onPads += w * w;
                        if (pad == 64 && flat == "FLAT4")
                            pad64[Math.Clamp((int)(sum / (w * w)), 0, 511)] += w * w;
                    }
                result.Add($"pad{pad}_land_pct", flat, land == 0 ? 0 : 100.0 * onPads / land);
                result.Add($"pad{pad}_patches_per_km2", flat, areaKm2 <= 0 ? 0 : pads / areaKm2);
            }
        }

        foreach (int window in new[] { 64, 256, 1024 })
        {
            var reliefs = Windows(heights, n, Math.Max(1, window / stride)).Select(c => (double)(c.Max() - c.Min())).OrderBy(r => r).ToList();
            result.Add($"relief{window}_median", "", Quantile(reliefs, 0.5));
            result.Add($"relief{window}_p90", "", Quantile(reliefs, 0.9));
        }

        var landSteps = Enumerable.Range(0, heights.Length).Where(k => heights[k] >= sea).Select(k => steps[k]).ToList();
        result.Add("step1_0to1_pct", "", Share(landSteps, s => s <= 1));
        result.Add("step1_2to3_pct", "", Share(landSteps, s => s is 2 or 3));
        result.Add("step1_4to5_pct", "", Share(landSteps, s => s is 4 or 5));
        result.Add("step1_6plus_pct", "", Share(landSteps, s => s >= 6));

        // The tread levels of each 1024-voxel window: the distinct heights, to the nearest 6, its
        // flat 64-voxel pads stand at.
        int w64 = Math.Max(1, 64 / stride), w1024 = Math.Max(w64, 1024 / stride);
        foreach (var (flat, spread) in Flats)
        {
            var counts = new List<double>();
            for (int bj = 0; bj + w1024 <= n; bj += w1024)
                for (int bi = 0; bi + w1024 <= n; bi += w1024)
                {
                    var levels = new HashSet<int>();
                    for (int pj = bj; pj + w64 <= bj + w1024; pj += w64)
                        for (int pi = bi; pi + w64 <= bi + w1024; pi += w64)
                        {
                            int low = int.MaxValue, high = int.MinValue;
                            for (int j = pj; j < pj + w64; j++)
                                for (int i = pi; i < pi + w64; i++)
                                {
                                    low = Math.Min(low, heights[(j * n) + i]);
                                    high = Math.Max(high, heights[(j * n) + i]);
                                }
                            if (low >= sea && high - low <= spread) levels.Add((low + 3) / 6 * 6);
                        }
                    counts.Add(levels.Count);
                }
            counts.Sort();
            result.Add("flat_levels_median", flat, Quantile(counts, 0.5));
        }
        return result;
    }

    /// <summary>
    /// `--terrainstats`: the measures of the square of <paramref name="radius"/> voxels round
    /// (<paramref name="x"/>, <paramref name="z"/>) on the ground the probe's options give, with
    /// the heights' spread and each biome's share, printed; with <paramref name="csvPath"/> every
    /// measure is written as a row too.
    /// </summary>
    public static void TerrainStats(int seed, int x, int z, int radius, int stride, string? csvPath, ProbeOptions options)
    {
        var probe = ProbeTerrain.Create(seed, options);
        if (options.Rivers != ProbeRivers.None) probe.Generator.PrepareRivers().Wait();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var result = TerrainStats(probe, x, z, radius, stride);
        Console.WriteLine($"terrainstats: seed {seed}, centre ({x},{z}), radius {radius}, every {stride} voxels; {options.Describe()}; {clock.ElapsedMilliseconds} ms");

        var heights = new List<int>();
        var biomes = new Dictionary<Biome, int>();
        for (int wz = z - radius; wz <= z + radius; wz += Math.Max(stride, radius / 128))
            for (int wx = x - radius; wx <= x + radius; wx += Math.Max(stride, radius / 128))
            {
                heights.Add(probe.Height(wx, wz));
                var biome = probe.Biome(wx, wz);
                biomes[biome] = biomes.GetValueOrDefault(biome) + 1;
            }
        heights.Sort();
        Console.WriteLine($"  height min {heights[0]}, p10 {heights[heights.Count / 10]}, median {heights[heights.Count / 2]}," +
            $" p90 {heights[heights.Count * 9 / 10]}, max {heights[^1]}; under the sea {heights.Count(h => h < probe.Generator.SeaLevel) * 100.0 / heights.Count:F1}%");
        foreach (var (biome, count) in biomes.OrderByDescending(b => b.Value))
            Console.WriteLine($"  {biome,-16} {count * 100.0 / heights.Count,5:F1}%");
        foreach (var (metric, flat, value) in result.Rows)
            Console.WriteLine($"  {metric,-24} {(flat.Length == 0 ? "" : flat),-6} {value}");

        if (csvPath is null) return;
        using var writer = new StreamWriter(csvPath);
        writer.WriteLine("metric,flat,value");
        foreach (var (metric, flat, value) in result.Rows)
            writer.WriteLine($"{metric},{flat},{value}");
        Console.WriteLine($"  -> {Path.GetFullPath(csvPath)}");
    }

    // The square windows of w samples a side that fit in the grid, each as its heights.
    private static IEnumerable<List<int>> Windows(int[] heights, int n, int w)
    {
        for (int wj = 0; wj + w <= n; wj += w)
            for (int wi = 0; wi + w <= n; wi += w)
            {
                var cells = new List<int>(w * w);
                for (int j = wj; j < wj + w; j++)
                    for (int i = wi; i < wi + w; i++)
                        cells.Add(heights[(j * n) + i]);
                yield return cells;
            }
    }

    private static double Quantile(List<double> sorted, double q) =>
        sorted.Count == 0 ? 0 : sorted[Math.Clamp((int)(q * (sorted.Count - 1)), 0, sorted.Count - 1)];

    private static double Share(List<int> values, Func<int, bool> wanted) =>
        values.Count == 0 ? 0 : 100.0 * values.Count(wanted) / values.Count;
}
