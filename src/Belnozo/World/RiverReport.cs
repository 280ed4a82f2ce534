/*
 * Samples the terrain on a square grid around a point and classifies each sample as lake, river,
 * sea or land, tallying counts and river depth while colouring one RGB pixel per sample for a PNG.
 * Find samples a larger grid around the origin at a fixed 32-voxel step and ranks planner cells by
 * how many river samples fall in them. Both wait on PrepareRivers before any column is asked
 * about, and both share Put and Write for the image. Stats also uses HeightRange to spread land
 * colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The probe kit's river measures: the rivers and lakes round a point, counted and drawn, and a
/// search for where in the world the rivers run thickest.
/// </summary>
public static class RiverReport
{
    private static readonly Vector3 SeaBlue = new(0.12f, 0.28f, 0.62f);
    private static readonly Vector3 RiverCyan = new(0.25f, 0.70f, 0.95f);
    private static readonly Vector3 LakeBlue = new(0.20f, 0.50f, 0.90f);

    /// <summary>
    /// The rivers and lakes in the square of <paramref name="radius"/> voxels round
    /// (<paramref name="x"/>, <paramref name="z"/>), read every <paramref name="stride"/> voxels:
    /// how much of the ground they hold, how deep the water stands, how wide the channels run, drawn
    /// to <paramref name="png"/> a pixel a sample. With <paramref name="network"/> the network's
    /// own courses, lakes and falls in the square are counted as well.
    /// </summary>
    public static void Stats(int seed, int x, int z, int radius, int stride, string png, ProbeOptions options, bool network)
    {
        var probe = ProbeTerrain.Create(seed, options);
        var generator = probe.Generator;
        generator.PrepareRivers().Wait();
        // Radius is truncated to whole strides, so the centre stays a sample. For example, radius
        // 100 and stride 8 give 12 strides, n = 25 and x0 = x - 96.
        int n = (2 * (radius / stride)) + 1;
        int x0 = x - ((radius / stride) * stride), z0 = z - ((radius / stride) * stride);
        var rgb = new byte[n * n * 3];
        long river = 0, lake = 0, sea = 0;
        long depthSum = 0;
        int deepest = 0;
        int seaLevel = generator.SeaLevel;
        var range = HeightRange(probe, x0, z0, n, stride);
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                int wx = x0 + (i * stride), wz = z0 + (j * stride);
                int ground = probe.Height(wx, wz);
                Vector3 colour;
                // Lake is tested first, then river, then sea, so each sample lands in exactly one
                // bucket. A lake column that is also river is counted as lake only.
                if (generator.IsLake(wx, wz))
                {
                    lake++;
                    colour = LakeBlue;
                }
                else if (probe.IsRiver(wx, wz))
                {
                    river++;
                    // The depth is clamped at 0 when the water surface lies below the ground.
                    int depth = Math.Max(0, generator.WaterSurface(wx, wz) - ground);
                    depthSum += depth;
                    deepest = Math.Max(deepest, depth);
                    colour = RiverCyan;
                }
                else if (ground < seaLevel)
                {
                    sea++;
                    colour = SeaBlue;
                }
                else
                {
                    // Land is shaded between the low and high of HeightRange. Max(1, …) keeps flat
                    // ground from dividing by zero. The clamp matters because HeightRange reads
                    // only a subset of samples, so real heights can fall outside it.
                    float t = Math.Clamp((ground - range.Low) / (float)Math.Max(1, range.High - range.Low), 0f, 1f);
                    colour = Vector3.Lerp(new Vector3(0.30f, 0.50f, 0.22f), new Vector3(0.92f, 0.92f, 0.90f), t);
                }
                Put(rgb, (j * n) + i, colour);
            }
        long all = (long)n * n;
        Console.WriteLine($"riverstats: seed {seed}, centre ({x},{z}), radius {radius}, every {stride} voxels: {n}x{n} samples");
        Console.WriteLine($"  river {river * 100.0 / all:F2}%, lake {lake * 100.0 / all:F2}%, sea {sea * 100.0 / all:F1}%;" +
            $" river water {(river == 0 ? 0 : depthSum / (double)river):F1} deep on average, {deepest} at most");

        // The network lines are printed only when asked for and when RiversIfReady returns a
        // network.
        if (network && generator.RiversIfReady() is { } drawn)
        {
            var box = new RectI(x0, z0, x0 + ((n - 1) * stride), z0 + ((n - 1) * stride));
            // A segment counts when either endpoint lies in the box. One that crosses the box with
            // both ends outside is not counted.
            var segments = drawn.Segments.Where(s => box.Contains((int)s.AX, (int)s.AZ) || box.Contains((int)s.BX, (int)s.BZ)).ToList();
            int courses = segments.Select(s => s.Course).Distinct().Count();
            var lakes = drawn.Lakes.Where(l => l.WetCells > 0).Where(l =>
            {
                // The lake's cell origin becomes world coordinates by multiplying by 4 and
                // subtracting the lattice half extent. The test keeps lakes whose extent overlaps
                // the box, touching edges included.
                int lx = (l.CellX0 * 4) - drawn.Lattice.HalfExtent, lz = (l.CellZ0 * 4) - drawn.Lattice.HalfExtent;
                return lx <= box.MaxX && lz <= box.MaxZ && lx + (l.CellsX * 4) >= box.MinX && lz + (l.CellsZ * 4) >= box.MinZ;
            }).ToList();
            int falls = drawn.Falls.Count(f => box.Contains((int)f.X, (int)f.Z));
            Console.WriteLine($"  the network: {segments.Count} segment(s) of {courses} course(s), widths {(segments.Count == 0 ? "-" : $"{segments.Min(s => s.Width)}..{segments.Max(s => s.Width)}")}," +
                $" {lakes.Count} lake(s) ({lakes.Sum(l => l.WetCells)} wet cells), {falls} fall(s)");
        }

        Write(png, n, n, rgb);
        Console.WriteLine($"  -> {Path.GetFullPath(png)} ({n}x{n})");
    }

    /// <summary>
    /// Where the rivers run thickest within <paramref name="span"/> voxels of the heart: the river
    /// share of every planner cell, read every 32 voxels, the richest cells listed with their
    /// middles (a point to hand to Stats), and the whole span drawn to <paramref name="png"/>
    /// when one is given.
    /// </summary>
    public static void Find(int seed, int span, string? png, ProbeOptions options)
    {
        var probe = ProbeTerrain.Create(seed, options);
        var generator = probe.Generator;
        generator.PrepareRivers().Wait();
        const int Step = 32;
        int n = (2 * (span / Step)) + 1;
        // The same origin serves for x and z, so the grid is centred on (0,0). For example, span
        // 1000 gives 31 steps, n = 63 and x0 = -992.
        int x0 = -(span / Step) * Step;
        var rgb = new byte[n * n * 3];
        var perCell = new Dictionary<(int, int), int>();
        int seaLevel = generator.SeaLevel;
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                int wx = x0 + (i * Step), wz = x0 + (j * Step);
                bool river = probe.IsRiver(wx, wz);
                int ground = probe.Height(wx, wz);
                if (river)
                {
                    // River samples are keyed by the planner cell that holds them, and only river
                    // samples create keys.
                    var cell = (Features.FeaturePlanner.CellOf(wx), Features.FeaturePlanner.CellOf(wz));
                    perCell[cell] = perCell.GetValueOrDefault(cell) + 1;
                }
                // Here land is shaded by height above sea level over a fixed 160, not by a sampled
                // range.
                Put(rgb, (j * n) + i, river ? RiverCyan : ground < seaLevel ? SeaBlue
                    : Vector3.Lerp(new Vector3(0.30f, 0.50f, 0.22f), new Vector3(0.92f, 0.92f, 0.90f), Math.Clamp((ground - seaLevel) / 160f, 0f, 1f)));
            }
        Console.WriteLine($"riverstats find: seed {seed}, within {span} of the heart, every {Step} voxels: river in {perCell.Values.Sum()} of {n * n} samples");
        // Ties in count are broken by cell key, so the eight cells listed are the same from run to
        // run.
        foreach (var ((cx, cz), count) in perCell.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(8))
        {
            // The middle is the cell's lower corner plus half a cell size.
            int mx = (cx * Features.FeaturePlanner.CellSize) + (Features.FeaturePlanner.CellSize / 2);
            int mz = (cz * Features.FeaturePlanner.CellSize) + (Features.FeaturePlanner.CellSize / 2);
            Console.WriteLine($"  cell ({cx},{cz}) middle ({mx},{mz}): {count} river sample(s)");
        }
        if (png is null) return;
        Write(png, n, n, rgb);
        Console.WriteLine($"  -> {Path.GetFullPath(png)} ({n}x{n})");
    }

    private static (int Low, int High) HeightRange(ProbeTerrain probe, int x0, int z0, int n, int stride)
    {
        int low = int.MaxValue, high = int.MinValue;
        // The scan steps so that about 64 rows and columns are read. For example, n = 201 gives a
        // step of 3, reading 67 of each.
        for (int j = 0; j < n; j += Math.Max(1, n / 64))
            for (int i = 0; i < n; i += Math.Max(1, n / 64))
            {
                int h = probe.Height(x0 + (i * stride), z0 + (j * stride));
                low = Math.Min(low, h);
                high = Math.Max(high, h);
            }
        return (low, high);
    }

    private static void Put(byte[] rgb, int pixel, Vector3 colour)
    {
        // Each 0 to 1 channel is scaled to 0 to 255 and clamped before the byte cast.
        rgb[pixel * 3] = (byte)Math.Clamp(colour.X * 255f, 0f, 255f);
        rgb[(pixel * 3) + 1] = (byte)Math.Clamp(colour.Y * 255f, 0f, 255f);
        rgb[(pixel * 3) + 2] = (byte)Math.Clamp(colour.Z * 255f, 0f, 255f);
    }

    private static void Write(string file, int width, int height, byte[] rgb)
    {
        // The full path is resolved first, so a bare file name still yields its folder, which is
        // created if it is missing.
        string? folder = Path.GetDirectoryName(Path.GetFullPath(file));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        PngFile.Write(file, width, height, rgb);
    }
}
