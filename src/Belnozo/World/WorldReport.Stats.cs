using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belnozo.World;

public static partial class WorldReport
{
    /// <summary>
    /// The ground's statistics over the square of <paramref name="radius"/> voxels round
    /// (<paramref name="x"/>, <paramref name="z"/>), one sample every <paramref name="stride"/>
    /// voxels, on the ground the probe's options give: the heights' spread and percentiles, the
    /// slope between neighbouring samples, the share under the sea and in rivers, and each biome's
    /// share. With <paramref name="csvPath"/> every sample is written as a row too.
    /// </summary>
    public static void TerrainStats(int seed, int x, int z, int radius, int stride, string? csvPath, ProbeOptions options)
    {
        var probe = ProbeTerrain.Create(seed, options);
        if (options.Rivers != ProbeRivers.None) probe.Generator.PrepareRivers().Wait();
        int n = (2 * (radius / stride)) + 1;
        int x0 = x - ((radius / stride) * stride), z0 = z - ((radius / stride) * stride);
        var heights = new int[n * n];
        var biomes = new Biome[n * n];
        var rivers = new bool[n * n];
        System.Threading.Tasks.Parallel.For(0, n, j =>
        {
            for (int i = 0; i < n; i++)
            {
                int wx = x0 + (i * stride), wz = z0 + (j * stride);
                heights[(j * n) + i] = probe.Height(wx, wz);
                biomes[(j * n) + i] = probe.Biome(wx, wz);
                rivers[(j * n) + i] = probe.IsRiver(wx, wz);
            }
        });

        int sea = probe.Generator.SeaLevel;
        var sorted = heights.OrderBy(h => h).ToArray();
        double mean = heights.Average();
        double spread = Math.Sqrt(heights.Average(h => (h - mean) * (h - mean)));
        int Percentile(double p) => sorted[Math.Clamp((int)(p * (sorted.Length - 1)), 0, sorted.Length - 1)];
        var slopes = new List<double>();
        for (int j = 0; j < n; j++)
            for (int i = 0; i + 1 < n; i++)
            {
                slopes.Add(Math.Abs(heights[(j * n) + i + 1] - heights[(j * n) + i]) / (double)stride);
                if (j + 1 < n) slopes.Add(Math.Abs(heights[((j + 1) * n) + i] - heights[(j * n) + i]) / (double)stride);
            }
        slopes.Sort();
        double SlopeAt(double p) => slopes.Count == 0 ? 0 : slopes[Math.Clamp((int)(p * (slopes.Count - 1)), 0, slopes.Count - 1)];

        Console.WriteLine($"terrainstats: seed {seed}, centre ({x},{z}), radius {radius}, every {stride} voxels: {n}x{n} samples; {options.Describe()}");
        Console.WriteLine($"  height min {sorted[0]}, p10 {Percentile(0.1)}, median {Percentile(0.5)}, p90 {Percentile(0.9)}, max {sorted[^1]};" +
            $" mean {mean:F1}, spread {spread:F1}");
        Console.WriteLine($"  slope (rise over run between neighbours) median {SlopeAt(0.5):F3}, p90 {SlopeAt(0.9):F3}, p99 {SlopeAt(0.99):F3}, max {SlopeAt(1):F3}");
        Console.WriteLine($"  under the sea {heights.Count(h => h < sea) * 100.0 / heights.Length:F1}%, river {rivers.Count(r => r) * 100.0 / rivers.Length:F2}%");
        foreach (var group in biomes.GroupBy(b => b).OrderByDescending(g => g.Count()))
            Console.WriteLine($"  {group.Key,-16} {group.Count() * 100.0 / biomes.Length,5:F1}%");

        if (csvPath is null) return;
        using var writer = new StreamWriter(csvPath);
        writer.WriteLine("x,z,height,biome,river");
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                writer.WriteLine($"{x0 + (i * stride)},{z0 + (j * stride)},{heights[(j * n) + i]},{biomes[(j * n) + i]},{(rivers[(j * n) + i] ? 1 : 0)}");
        Console.WriteLine($"  -> {Path.GetFullPath(csvPath)}");
    }
}
