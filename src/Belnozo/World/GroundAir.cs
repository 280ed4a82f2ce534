namespace Belnozo.World;

/// <summary>
/// The air of the ground at a column: the air of the biome that sits there, taken at the depth the
/// column's ground lies under the ground around it. On open ground that is the biome's surface air;
/// down a hollow, a shaft or a crevasse the biome's air under roof comes in.
/// </summary>
public static class GroundAir
{
    /// <summary>How far out, in metres, the ground around a column is read.</summary>
    private const float RimMetres = 12f;

    /// <summary>The column's ground: the top solid block's height, -1 over open sky.</summary>
    public static int Column(TerrainGenerator generator, int x, int z) => generator.Siting(x, z).Ground;

    /// <summary>
    /// The air at a column: the biome <paramref name="layerAt"/> gives for it, at the depth its
    /// ground (<paramref name="column"/>) lies under the highest ground a rim away on either axis.
    /// A column over open sky, or with no ground round it, breathes the surface air.
    /// </summary>
    public static BiomeAtmosphere At(Func<int, Biome> layerAt, int x, int z, Func<int, int, int> column)
    {
        var air = BiomeAirs.Get(layerAt(x));
        int ground = column(x, z);
        if (ground < 0) return air.Surface;
        int reach = WorldScale.ToVoxelsInt(RimMetres);
        int rim = Math.Max(Math.Max(column(x - reach, z), column(x + reach, z)),
            Math.Max(column(x, z - reach), column(x, z + reach)));
        // A rim of open sky (-1) stands lower than any ground, so it never makes a column deep.
        float depth = Math.Max(0, rim - ground) * WorldScale.MetresPerVoxel;
        return air.At(depth);
    }
}
