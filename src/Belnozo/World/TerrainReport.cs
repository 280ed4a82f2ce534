using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// A wide, coarse picture of the ground around one point, written down rather than
/// turned into pixels.
///
/// One sample every stride blocks across a square of twice the radius, taken while
/// the player looks at the thing, so the report says what they were looking at.
/// </summary>
public sealed class TerrainReport
{
    public int Seed { get; set; }
    public string At { get; set; } = "";
    public string Verdict { get; set; } = "PROBLEM";
    public string Kind { get; set; } = "";
    public string Note { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public float FacingX { get; set; }
    public float FacingZ { get; set; }
    public int SeaLevel { get; set; }
    public int Radius { get; set; }
    public int Stride { get; set; }
    public int Cells { get; set; }
    public string Biome { get; set; } = "";
    /// <summary>The terrain under every cell, no edits, no decoration.</summary>
    public List<int> NaturalHeight { get; set; } = [];
    /// <summary>The world's answer for the same cell, edits and decoration included.</summary>
    public List<int> SurfaceHeight { get; set; } = [];
    public List<string> SurfaceBlock { get; set; } = [];
    public List<string> BiomeGrid { get; set; } = [];
    public List<bool> River { get; set; } = [];
    public List<bool> UnderWater { get; set; } = [];
    public List<FeatureNote> Features { get; set; } = [];

    public const int DefaultRadius = 96;
    public const int DefaultStride = 4;

    public static TerrainReport Capture(VoxelWorld world, Vector3 at, Vector3 facing,
                                        string kind, string note, string stamp,
                                        string verdict = "PROBLEM",
                                        int radius = DefaultRadius, int stride = DefaultStride)
    {
        TerrainGenerator gen = world.Generator;
        int px = (int)MathF.Floor(at.X);
        int pz = (int)MathF.Floor(at.Z);
        // Cells per side: 2 * 96 / 4 = 48, so the default report holds 48 * 48 = 2304 samples per
        // list. Integer division drops any remainder when stride does not divide twice the radius.
        int side = 2 * radius / stride;

        var report = new TerrainReport
        {
            At = stamp,
            Verdict = verdict,
            Kind = kind,
            Note = note,
            Seed = gen.Seed,
            X = px,
            Y = (int)MathF.Floor(at.Y),
            Z = pz,
            FacingX = facing.X,
            FacingZ = facing.Z,
            Biome = gen.GetBiome(px, pz).ToString(),
            SeaLevel = 92,
            Radius = radius,
            Stride = stride,
            Cells = side,
        };

        // Rows run over z and cells over x, so the flat lists are row-major: index = cz * side +
        // cx.
        for (int cz = 0; cz < side; cz++)
        for (int cx = 0; cx < side; cx++)
        {
            // The first sample sits at px - radius and the last at px + radius - stride, so the
            // far edge of the square is never sampled.
            int wx = px - radius + cx * stride;
            int wz = pz - radius + cz * stride;

            report.NaturalHeight.Add(gen.NaturalHeight(wx, wz));
            report.BiomeGrid.Add(gen.GetBiome(wx, wz).ToString());
            report.River.Add(gen.IsRiver(wx, wz));

            (int y, BlockType block) = SurfaceAt(world, wx, wz);
            report.SurfaceHeight.Add(y);
            report.SurfaceBlock.Add(block.ToString());
            // A column with nothing drawn reports -1 and so also counts as under water.
            report.UnderWater.Add(y <= 92);
        }

        var overlapping = new List<WorldFeature>();
        // The feature rectangle covers the full square including its far edge, one stride wider
        // than the sampled cells.
        gen.Features.Collect(new RectI(px - radius, pz - radius, px + radius, pz + radius), overlapping);
        foreach (WorldFeature f in overlapping)
            report.Features.Add(new FeatureNote
            {
                Type = f.GetType().Name,
                Name = f.Name,
                MinX = f.Bounds.MinX,
                MinZ = f.Bounds.MinZ,
                MaxX = f.Bounds.MaxX,
                MaxZ = f.Bounds.MaxZ,
            });

        return report;
    }

    /// <summary>
    /// The highest block the world itself would show, edits and decoration included.
    /// A column with nothing drawn answers -1.
    /// </summary>
    private static (int Y, BlockType Block) SurfaceAt(VoxelWorld world, int wx, int wz)
    {
        // The scan starts at 212; a block drawn above that height is never found.
        for (int y = 212; y >= 0; y--)
        {
            BlockType block = world.GetBlock(wx, y, wz);
            if (Blocks.Draws(block)) return (y, block);
        }
        return (-1, default);
    }

    static readonly JsonSerializerOptions LogJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Appends one report as a line of JSON. Returns the path written.
    ///
    /// The file is a log - every capture, oldest first.
    /// </summary>
    public static string Append(string directory, TerrainReport report)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "terrain-reports.jsonl");
        // One object per line, with a newline after it, so the file grows in capture order and can
        // be read line by line.
        File.AppendAllText(path, JsonSerializer.Serialize(report, LogJson) + Environment.NewLine);
        return path;
    }

    /// <summary>How many reports the log holds, for the capture message: "report 3".</summary>
    public static int Count(string directory)
    {
        string path = Path.Combine(directory, "terrain-reports.jsonl");
        if (!File.Exists(path)) return 0;
        int n = 0;
        // Empty lines are skipped, so a trailing newline does not count as a report.
        foreach (string line in File.ReadLines(path)) if (line.Length > 0) n++;
        return n;
    }

    public sealed class FeatureNote
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public int MinX { get; set; }
        public int MinZ { get; set; }
        public int MaxX { get; set; }
        public int MaxZ { get; set; }
    }
}
