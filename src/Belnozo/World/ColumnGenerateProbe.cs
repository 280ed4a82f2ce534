using System;
using System.Collections.Generic;
using System.Diagnostics;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// What generating whole columns costs: every column in the disc a view of <c>visible</c> chunks
/// holds round one column, all sixteen layers each, straight from the generator with no world,
/// mesh or light. The first pass meets cold caches; the later passes show the warm cost.
/// </summary>
public static class ColumnGenerateProbe
{
    public static void Run(int seed, int cx, int cz, int visible, int passes)
    {
        StreamProbe.LoadLibraries();
        var generator = new TerrainGenerator(seed);
        var sw = Stopwatch.StartNew();
        generator.PrepareRivers().Wait();
        double riversMs = sw.Elapsed.TotalMilliseconds;

        var columns = new List<(int X, int Z)>();
        for (int dz = -visible; dz <= visible; dz++)
            for (int dx = -visible; dx <= visible; dx++)
                if ((dx * dx) + (dz * dz) <= visible * visible)
                    columns.Add((cx + dx, cz + dz));

        Console.WriteLine($"== column cost: seed {seed}, column ({cx},{cz}), visible {visible}:" +
            $" {columns.Count} columns of {VoxelWorld.Layers} chunks, {passes} passes");
        Console.WriteLine($"  rivers prepared in {riversMs:F1} ms");

        for (int pass = 1; pass <= passes; pass++)
        {
            var each = new List<double>(columns.Count);
            long solid = 0;
            var all = Stopwatch.StartNew();
            foreach (var (x, z) in columns)
            {
                sw.Restart();
                for (int cy = 0; cy < VoxelWorld.Layers; cy++)
                {
                    var chunk = new Chunk(new ChunkPos(x, cy, z));
                    generator.Generate(chunk);
                    if (!chunk.IsEmpty) solid++;
                }
                each.Add(sw.Elapsed.TotalMilliseconds);
            }
            double total = all.Elapsed.TotalMilliseconds;
            Console.WriteLine($"  pass {pass}: {total,9:F1} ms, per column mean {total / Math.Max(1, columns.Count):F2} ms," +
                $" p50 {ProbeStats.Percentile(each, 50):F2} ms, p99 {ProbeStats.Percentile(each, 99):F2} ms," +
                $" worst {ProbeStats.Percentile(each, 100):F2} ms; {solid} chunks hold blocks");
        }
    }
}
