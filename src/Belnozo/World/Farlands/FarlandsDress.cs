namespace Belnozo.World.Farlands;

/// <summary>
/// Where the plates have soil instead of stone on them: the far band's dress. It is a coarse row
/// field in plan (broad strips a few chunks across, Fbm2) gated by a mid-scale blotch field at
/// frequency 180 against <c>Weight</c> - a smoothstep over t 960 to 1680. Rows: forest strip,
/// meadow strip, plains, and the desert and tundra reads the climate bend
/// (<see cref="WithClimate"/>) turns a row into.
/// </summary>
public sealed class FarlandsDress
{
    // the dress rows' own noise fields, seeded from the far seed
    readonly Noise _row, _blotch, _warm, _wet;

    public FarlandsDress(int seed)
    {
        // Every field derives from the far seed with its own offset, so the dress does not repeat
        // the other far noise.
        int fs = FarlandsRules.FarSeed(seed);
        _row = new Noise(fs + 19);
        _blotch = new Noise(fs + 20);
        _warm = new Noise(fs + 23);                // the far band's own climate bend
        _wet = new Noise(fs + 24);
    }

    /// <summary>
    /// The dress row's own biome: <see cref="DressRow.Forest"/> dresses to
    /// <see cref="Biome.Forest"/>, <see cref="DressRow.Meadow"/> to <see cref="Biome.FloatingIslands"/>,
    /// desert and tundra rows to their biomes, and everything else to <see cref="Biome.Plains"/>.
    /// </summary>
    public static Biome BiomeOf(DressRow row) => row switch
    {
        DressRow.Forest => Biome.Forest,
        DressRow.Meadow => Biome.FloatingIslands,
        DressRow.Desert => Biome.Desert,
        DressRow.Tundra => Biome.Tundra,
        _ => Biome.Plains,
    };

    /// <summary>
    /// The climate bend: the column's temperature and humidity, each lifted by a 2-D field at a
    /// 1,800-voxel scale, scored by the generator's climate biome. A desert or tundra read turns
    /// the row into that row; anything else keeps the row. A column without a row stays without.
    /// </summary>
    public DressRow WithClimate(DressRow row, int wx, int wz, float temp, float humid)
    {
        // A bare column stays bare; the climate bend only renames rows that exist.
        if (row == DressRow.None) return row;
        const float amp = 0.30f; const float wl = 1800f;
        // The 0.30 lift at a 1,800-voxel scale shifts the climate read in broad regions, not
        // column by column.
        float t = temp + amp * _warm.Fbm2(wx / wl, wz / wl);
        float h = humid + amp * _wet.Fbm2(wx / wl, wz / wl);
        var band = TerrainGenerator.ClimateBiome(t, h);
        return band switch
        {
            Biome.Desert => DressRow.Desert,
            Biome.Tundra => DressRow.Tundra,
            _ => row,                                // plains/forest keep the row's own read
        };
    }

    /// <summary>The mid-scale mix: 0 = none, 1 = whole; a smoothstep over t 960 to 1680.</summary>
    public static float Weight(float t) => FarMath.Smooth(960, 1680, t);

    /// <summary>The dress row a far column's soil comes from, or None when the column is bare.</summary>
    public DressRow At(int wx, int wz, float t)
    {
        float w = Weight(t);
        // Below t 960 the weight is zero and no column has soil.
        if (w <= 0) return DressRow.None;
        // w >= 1: every column keeps its row; below that the blotch field decides
        if (w < 1 && 0.5f + 0.5f * _blotch.Fbm2(wx / 180f, wz / 180f) >= w) return DressRow.None;
        return RowAt(wx, wz);
    }

    /// <summary>
    /// The row a column with soil reads - the ungated base of <see cref="At"/>.
    /// <see cref="Weight"/>'s band and the blotch gate decide that a column HAS soil at all; this
    /// is the row it reads once it does.
    /// </summary>
    public DressRow RowAt(int wx, int wz)
    {
        // the row field: broad strips a few chunks across, Fbm2 at 260 voxels
        float b = _row.Fbm2(wx / 260f, wz / 260f);
        // Above 0.14 forest, below -0.10 meadow, plains in between; the band is skewed toward
        // meadow.
        if (b > 0.14f) return DressRow.Forest;
        if (b < -0.10f) return DressRow.Meadow;
        return DressRow.Plains;
    }

    /// <summary>The raw row field.</summary>
    public float Field(int wx, int wz) => _row.Fbm2(wx / 260f, wz / 260f);
}
