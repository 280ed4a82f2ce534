using System;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The slice of terrain the weather system reads: which biome a column is in, how high its natural surface
/// is, and where its top surface is.
/// </summary>
public sealed record WeatherTerrain(Func<int, int, Biome> BiomeAt, Func<int, int, int> NaturalHeight,
                                    Func<int, int, int> SurfaceHeight)
{
    // Reads the three views straight from a terrain generator.
    public static WeatherTerrain Of(TerrainGenerator generator)
        => new(generator.NaturalBiome, generator.NaturalHeight, generator.GetHeight);

    /// <summary>
    /// A flat world of a single biome at one height, where both the natural and the surface height are
    /// <paramref name="heightVoxels"/>.
    /// </summary>
    public static WeatherTerrain Level(Biome biome, int heightVoxels)
        => new((_, _) => biome, (_, _) => heightVoxels, (_, _) => heightVoxels);
}
