using System;
using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// What the air over a biome carries: the litter the wind blows along the
/// ground (with its warm and cool tints, how thick it flies and how much it
/// glows) and the fine specks that hang in the light.
/// </summary>
public readonly record struct AmbientAir(
    Litter Litter,
    Vector3 LitterWarm,
    Vector3 LitterCool,
    float LitterDensity,
    float LitterGlow,
    Vector3 SpeckTint,
    float SpeckDensity)
{
    /// <summary>No litter at all, only a faint haze of specks.</summary>
    public static readonly AmbientAir Still = new(
        Litter.None, Vector3.Zero, Vector3.Zero, 0f, 0f, new Vector3(0.85f, 0.86f, 0.8f), 0.35f);

    /// <summary>The biome's air, turned to snowfall where the ground is high and
    /// cold enough to be snowy.</summary>
    public static AmbientAir At(Biome biome, int groundHeightVoxels)
    {
        // Looked up first so the snowy case can keep this biome's speck tint and density and
        // compare against its litter density.
        AmbientAir air = Of(biome);
        // When the ground is not snowy the biome's air is returned unchanged, so altitude only
        // ever changes the result by turning it to snow.
        if (!WeatherGates.IsSnowy(biome, groundHeightVoxels)) return air;
        // The tundra entry is the single source of the snow colours, so changing its tints also
        // changes snow on every high snowy biome.
        AmbientAir tundra = Of(Biome.Tundra);
        // Snow replaces the litter kind and both tints with the tundra's, but keeps the biome's
        // own specks. Density takes the largest of the biome's, the tundra's and 0.9, so high snow
        // never flies thinner than 0.9: a forest at 1 stays at 1, a plain at 0.7 rises to 0.9.
        // Glow is forced to zero so glowing litter such as cinders or spores does not carry its
        // glow into snowfall.
        return air with
        {
            Litter = Litter.Snow,
            LitterWarm = tundra.LitterWarm,
            LitterCool = tundra.LitterCool,
            LitterDensity = MathF.Max(air.LitterDensity, MathF.Max(tundra.LitterDensity, 0.9f)),
            LitterGlow = 0f,
        };
    }

    /// <summary>The biome's own air, ignoring altitude.</summary>
    public static AmbientAir Of(Biome biome) => biome switch
    {
        Biome.Forest => new(Litter.Leaves, new Vector3(0.52f, 0.36f, 0.14f), new Vector3(0.28f, 0.44f, 0.16f), 1f, 0f, new Vector3(0.88f, 0.9f, 0.72f), 0.85f),
        Biome.Plains => new(Litter.Chaff, new Vector3(0.72f, 0.62f, 0.32f), new Vector3(0.46f, 0.56f, 0.24f), 0.7f, 0f, new Vector3(0.92f, 0.9f, 0.72f), 0.7f),
        Biome.Desert => new(Litter.Heat, new Vector3(0.96f, 0.88f, 0.72f), new Vector3(0.9f, 0.8f, 0.62f), 0.85f, 0f, new Vector3(0.94f, 0.86f, 0.64f), 0.45f),
        Biome.Beach => new(Litter.Sand, new Vector3(0.88f, 0.82f, 0.62f), new Vector3(0.76f, 0.7f, 0.52f), 0.45f, 0f, new Vector3(0.9f, 0.92f, 0.88f), 0.4f),
        Biome.Tundra => new(Litter.Snow, new Vector3(0.96f, 0.97f, 1f), new Vector3(0.8f, 0.86f, 0.94f), 0.65f, 0f, new Vector3(0.9f, 0.94f, 1f), 0.5f),
        Biome.Mountains or Biome.MegaMountains => new(Litter.Grit, new Vector3(0.52f, 0.5f, 0.48f), new Vector3(0.38f, 0.37f, 0.36f), 0.4f, 0f, new Vector3(0.84f, 0.86f, 0.9f), 0.45f),
        Biome.Ocean or Biome.Shallows => Still with { SpeckTint = new Vector3(0.9f, 0.95f, 1f), SpeckDensity = 0.55f },
        Biome.WickedPlains => new(Litter.Chaff, new Vector3(0.34f, 0.3f, 0.26f), new Vector3(0.22f, 0.26f, 0.2f), 0.75f, 0f, new Vector3(0.56f, 0.58f, 0.52f), 0.8f),
        Biome.Sporewood => new(Litter.Spores, new Vector3(0.4f, 0.86f, 0.7f), new Vector3(0.62f, 0.5f, 0.86f), 1f, 0.75f, new Vector3(0.55f, 0.9f, 0.78f), 1f),
        Biome.Scourlands => new(Litter.Ash, new Vector3(0.4f, 0.36f, 0.33f), new Vector3(0.24f, 0.22f, 0.21f), 0.9f, 0f, new Vector3(0.6f, 0.56f, 0.52f), 0.75f),
        Biome.Whitepan or Biome.Rimefall => new(Litter.Snow, new Vector3(0.97f, 0.98f, 1f), new Vector3(0.82f, 0.88f, 0.96f), 0.85f, 0f, new Vector3(0.92f, 0.95f, 1f), 0.6f),
        Biome.Glasswaste => new(Litter.Shards, new Vector3(0.8f, 0.92f, 0.96f), new Vector3(0.56f, 0.72f, 0.82f), 0.55f, 0.3f, new Vector3(0.82f, 0.92f, 0.98f), 0.65f),
        Biome.Ashpeaks => new(Litter.Cinders, new Vector3(1f, 0.52f, 0.14f), new Vector3(0.7f, 0.18f, 0.06f), 0.85f, 0.9f, new Vector3(0.9f, 0.5f, 0.3f), 0.85f),
        Biome.Stormcrown => new(Litter.Grit, new Vector3(0.58f, 0.6f, 0.7f), new Vector3(0.36f, 0.4f, 0.52f), 0.7f, 0.2f, new Vector3(0.78f, 0.84f, 1f), 0.9f),
        Biome.Hollows => new(Litter.Ash, new Vector3(0.46f, 0.42f, 0.38f), new Vector3(0.3f, 0.28f, 0.26f), 0.6f, 0f, new Vector3(0.7f, 0.68f, 0.64f), 0.85f),
        Biome.FloatingIslands => new(Litter.Chaff, new Vector3(0.8f, 0.78f, 0.52f), new Vector3(0.54f, 0.66f, 0.4f), 0.55f, 0.25f, new Vector3(0.92f, 0.94f, 0.8f), 1f),
        _ => Still,
    };
}

/// <summary>One piece of litter in flight: a small oriented box.</summary>
public readonly record struct BlownPiece(
    Vector3 PositionMetres,
    Vector3 Forward,
    Vector3 Up,
    float HalfLengthMetres,
    float HalfWidthMetres,
    float HalfThickMetres,
    Vector3 Colour,
    float Alpha);

/// <summary>One speck hanging in the air.</summary>
public readonly record struct FloatingSpeck(
    Vector3 PositionMetres,
    float HalfSizeMetres,
    float Alpha);
