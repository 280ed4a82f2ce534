namespace Belnozo.World;

using Belnozo.Core;

/// <summary>
/// Where a weather kind can actually begin, so every trigger refuses the same
/// places.
/// </summary>
public static class WeatherGates
{
    /// A mountain biome, or any ground higher than 160 voxels.
    public static bool IsMountain(Biome b, int heightVoxels)
    {
        return b is Biome.Mountains or Biome.MegaMountains or Biome.Ashpeaks or Biome.Stormcrown
            || heightVoxels > 160;
    }

    public static bool IsSnowy(Biome b, int heightVoxels)
    {
        // Mountains always count as snowy; other biomes count through their Surface block, or
        // their Mantle above 176 voxels.
        return b is Biome.Mountains or Biome.MegaMountains
            || Biomes.Get(b).Surface == BlockType.Snow
            || (Biomes.Get(b).Mantle == BlockType.Snow && heightVoxels > 176);
    }

    /// Whether the kind can be WHERE the weather is, before any draw asks its weight.
    public static bool CanHost(WeatherKind kind, Biome b, int heightVoxels)
    {
        // Every storm trigger consults this, so a change here moves the rolled ladder and the
        // in-storm fallback together.
        return kind switch
        {
            WeatherKind.Blizzard => IsSnowy(b, heightVoxels),
            // A mountainside cannot host a tornado.
            WeatherKind.Tornado => !IsMountain(b, heightVoxels),
            _ => true,
        };
    }

    /// The gentler kind a hosted draw falls to when its own cannot be here - on the
    /// same ladder, step down, never a clear sky.
    public static WeatherKind Fallback(WeatherKind kind)
    {
        // Every kind this maps from is one CanHost can refuse, so every refused storm has a
        // gentler kind to fall to.
        return kind switch
        {
            WeatherKind.Blizzard => WeatherKind.LightRain,
            WeatherKind.Tornado => WeatherKind.Storm,
            _ => kind,
        };
    }
}
