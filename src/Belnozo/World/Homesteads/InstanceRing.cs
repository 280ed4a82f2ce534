using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Where the instances are: a ring of sites, placed from the world seed and its size.
/// </summary>
public static class InstanceRing
{
    /// <summary>The spacing between neighbouring sites along the ring, in blocks.</summary>
    public const int Stride = 2048;

    /// <summary>How many sites the ring has.</summary>
    public const int Count = 24;

    /// <summary>
    /// The ring's sites (each an address's block x and z), in a fixed order, functions of
    /// the world seed and its size alone.
    /// </summary>
    public static (int X, int Z)[] Sites(int worldSeed, bool hasEdge, int edgeRadiusVoxels)
    {
        // Inside the world's edge, with 3500 blocks to spare.
        var radius = hasEdge ? Math.Max(2500, edgeRadiusVoxels - 3500) : 60000;
        var start = (uint)(worldSeed * 2654435761L) % 3600 / 3600d * Math.PI * 2;
        // Adjacent sites a stride apart along the arc.
        var gap = (double)Stride / radius;

        var sites = new (int, int)[Count];
        for (var i = 0; i < Count; i++)
        {
            var angle = start + i * gap;
            sites[i] = (Snap(Math.Cos(angle) * radius), Snap(Math.Sin(angle) * radius));
        }
        return sites;
    }

    /// <summary>Snapped to a 32-block grid.</summary>
    private static int Snap(double v) => (int)Math.Round(v / 32d) * 32;

    /// <summary>One site's protected square, 1024 blocks out from the site each way.</summary>
    public static RectI Ground(int x, int z) =>
        new(x - 1024, z - 1024,
            x + 1024, z + 1024);

    public static bool Near((int X, int Z)[] sites, int x, int z)
    {
        foreach (var s in sites)
            if (Math.Abs(x - s.X) <= 1024 &&
                Math.Abs(z - s.Z) <= 1024) return true;
        return false;
    }
}
