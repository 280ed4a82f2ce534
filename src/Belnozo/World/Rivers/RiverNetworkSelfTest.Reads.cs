namespace Belnozo.World.Rivers;

/// <summary>
/// The river checks' small readings: columns read back out of generated chunks, the falls picked
/// along a course, and a river found near the origin.
/// </summary>
public static partial class RiverNetworkSelfTest
{
    /// <summary>A column's water top as one scan reads it: between which heights it looks, and the
    /// columns it has already read.</summary>
    private struct WaterTopScan
    {
        public int hi;
        public int lo;
        public Dictionary<(int, int), int> tops;
    }

    /// <summary>The ground a generated chunk holds at a column, read near the height the carve gave
    /// it; int.MinValue when none is there.</summary>
    private static int ReadChunkGround(Dictionary<(int, ChunkPos), Chunk> chunks, TerrainGenerator generator, int x, int z, int near)
    {
        var cache = new GeneratedChunkCache { chunks = chunks };
        return TerrainTopNear(generator, x, z, near, ref cache);
    }

    /// <summary>The water a generated chunk holds at a column, read near the surface the network gave
    /// it; int.MinValue when none is there.</summary>
    private static int ReadChunkWater(Dictionary<(int, ChunkPos), Chunk> chunks, TerrainGenerator generator, int x, int z, int near)
    {
        var cache = new WaterChunkCache { chunks = chunks };
        return WaterSurfaceNear(generator, x, z, near, ref cache);
    }

    /// <summary>A fall with the distance to the nearest other fall on its own course; MaxValue when it
    /// falls alone.</summary>
    private static (RiverFall, float) CourseSpacing(Dictionary<int, List<RiverFall>> byCourse, RiverFall fall)
    {
        float nearest = float.MaxValue;
        foreach (RiverFall other in byCourse[fall.Course])
        {
            if (other == fall) continue;
            float dx = other.X - fall.X, dz = other.Z - fall.Z;
            nearest = MathF.Min(nearest, MathF.Sqrt(dx * dx + dz * dz));
        }
        return (fall, nearest);
    }

    /// <summary>Whether a fall is new to the picks: not picked already, and on a course no pick is on.</summary>
    private static bool IsFreshPick(Dictionary<int, List<RiverFall>> byCourse, List<RiverFall> picks, RiverFall fall)
        => byCourse.ContainsKey(fall.Course) && !picks.Contains(fall) && picks.All(p => p.Course != fall.Course);

    /// <summary>The river column nearest the origin, looked for on squares widening 16 at a time out
    /// to 4096; false when there is none.</summary>
    private static bool NearestRiverTile(TerrainGenerator generator, out int wx, out int wz)
    {
        if (generator.IsRiver(0, 0)) { wx = wz = 0; return true; }
        for (int r = 16; r <= 4096; r += 16)
            for (int i = -r; i < r; i += 2)
                foreach (var (x, z) in new[] { (i, -r), (r, i), (-i, r), (-r, -i) })
                    if (generator.IsRiver(x, z))
                    {
                        wx = x;
                        wz = z;
                        return true;
                    }
        wx = wz = 0;
        return false;
    }
}
