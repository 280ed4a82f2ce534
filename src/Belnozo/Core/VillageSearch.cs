using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Finding a village by the layout it is built from, and where a player is stood to see one.
/// Single player and the server ask the same questions here, so both modes find the same
/// village and stand the player at the same spot.
/// </summary>
public static class VillageSearch
{
    /// <summary>The layout a village is built from, asked of the site as the settlements hand it
    /// out now - its pin, its draw and its edit included.</summary>
    public static SettlementLayout? LayoutOf(TerrainGenerator generator, SettlementSite site) =>
        SettlementLayouts.LayoutOf(generator.Settlements.Handed(site));

    /// <summary>
    /// The village nearest (<paramref name="x"/>, <paramref name="z"/>) built from the layout
    /// <paramref name="layoutId"/>, over every cell within <paramref name="rings"/> cells; a
    /// village past the last ring is never answered. Null when none within reach wears it.
    /// </summary>
    public static SettlementSite? Nearest(TerrainGenerator generator, string layoutId, int x, int z, int rings)
    {
        int cellX = FeaturePlanner.CellOf(x), cellZ = FeaturePlanner.CellOf(z);
        SettlementSite? best = null;
        long bestDistance = long.MaxValue;
        for (int dz = -rings; dz <= rings; dz++)
        {
            for (int dx = -rings; dx <= rings; dx++)
            {
                if (generator.Settlements.In(cellX + dx, cellZ + dz) is not { } site) continue;
                if (WorldRings.Beyond(site.X, site.Z)) continue;
                long ox = site.X - (long)x, oz = site.Z - (long)z;
                long distance = ox * ox + oz * oz;
                if (distance >= bestDistance) continue;
                if (LayoutOf(generator, site) is not { } built
                    || !string.Equals(built.Id, layoutId, StringComparison.OrdinalIgnoreCase)) continue;
                best = site;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Where a player is stood to see a village: on its square, south of the well and clear of
    /// it, two voxels above the ground, looking north at the well.
    /// </summary>
    public static (Vector3 Stand, float Yaw) StandFor(TerrainGenerator generator, SettlementSite site)
    {
        // Halfway out across the square: nine voxels from the well on the smallest square (18),
        // and never off it.
        int back = SettlementSites.PlazaRadiusFor(site) / 2;
        int x = site.X, z = site.Z + back;
        var stand = new Vector3(x + 0.5f, generator.GetHeight(x, z) + 2f, z + 0.5f);
        // Yaw -pi/2 looks along -Z, north, back at the well.
        return (stand, -MathF.PI / 2f);
    }
}
