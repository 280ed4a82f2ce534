namespace Belnozo.World;

/// <summary>
/// Biome corruption: past each outer ring, ordinary climate biomes turn into their far variants.
/// </summary>
public sealed class BiomeCorruption
{
    private const int V = 2;

    public const float FinBearingDegrees = 30f;

    private const float RaggedMetres = 400f;
    private const float RaggedScaleMetres = 900f;
    private const float KarstCut = 0.34f;
    public const float SumpCut = 0.42f;

    public const int ShallowsLo = 96;
    public const int ShallowsHi = 102;
    private const float GlassDry = -0.2f;

    private readonly Noise _edge;
    private readonly Noise _karst;
    private readonly Noise _sump;
    private const float RampMetres = 600f;
    public BiomeCorruption(int seed)
    {
        _edge = new Noise(seed + 12);
        _karst = new Noise(seed + 13);
        _sump = new Noise(seed + 14);
    }

    // -- Membership; ring 0 is the seam --

    public static int RingOf(Biome biome)
    {
        // Any biome not listed falls to ring 0, which counts as ordinary. IsFar only holds for the
        // listed far variants.
        return biome switch
        {
            Biome.WickedPlains or Biome.Sporewood or Biome.Scourlands => 2,
            Biome.Whitepan or Biome.Ashpeaks or Biome.Rimefall or Biome.Shallows or Biome.Hollows => 3,
            Biome.Glasswaste or Biome.Stormcrown => 4,
            _ => 0,
        };
    }

    public static bool IsFar(Biome biome) => RingOf(biome) > 0;

    /// <returns>0 for ring 0 and below — the seam itself.</returns>
    public static long InnerRadiusVoxels(int ring)
    {
        return InnerRadiusVoxels(ring, WorldRings.Snapshot);
    }

    public static long InnerRadiusVoxels(int ring, RingsSnapshot rings)
    {
        // A ring's inner edge lies 1408 voxels past the outer radius of the previous ring. For
        // ring 1 it uses OuterRadiusVoxels(0).
        return ring <= 0 ? 0 : rings.OuterRadiusVoxels(ring - 1) + 1408;
    }

    // -- The edge scatter --

    /// <summary>True when the column lies past the ring's inner radius. Two octaves of noise
    /// on a 900 m scale make the line a wander of lobes instead of a clean circle. Ring 0
    /// and below are always beyond.</summary>
    public bool Beyond(int wx, int wz, int ring)
    {
        return Beyond(wx, wz, ring, WorldRings.Snapshot);
    }

    public bool Beyond(int wx, int wz, int ring, RingsSnapshot rings)
    {
        if (ring <= 0)
            return true;

        var metres = System.Math.Sqrt((double)wx * wx + (double)wz * wz);
        // The halving turns voxels into metres, so a voxel is 0.5 m. The distance on the next line
        // stays in voxels and is compared with voxel radii.
        float x = wx * 0.5f;
        float z = wz * 0.5f;
        // Fbm2 output scaled by 800 moves the edge. This adds voxels to a voxel radius, so the
        // shift is 400 m either way when the noise spans -1..1.
        float scatter = _edge.Fbm2(x / RaggedScaleMetres + 41.3f, z / RaggedScaleMetres - 17.9f, 2, 2f, 0.5f) * RaggedMetres * 2f;
        // Ties count as beyond. PastMetres uses the same scatter, so both agree on where the edge
        // is.
        return metres >= InnerRadiusVoxels(ring, rings) + scatter;
    }

    // -- Fields --

    /// <summary>Karst noise on a 640 m scale.</summary>
    public float Karst(int wx, int wz)
    {
        // The offsets separate this field's sample origin from the sump field's. The two also use
        // their own seeds, seed+13 and seed+14.
        return _karst.Fbm2(wx * 0.5f / 640f + 7.1f, wz * 0.5f / 640f - 3.3f, 2, 2f, 0.5f);
    }

    /// <summary>Sump noise on a 520 m scale.</summary>
    public float Sump(int wx, int wz)
    {
        return _sump.Fbm2(wx * 0.5f / 520f - 9.7f, wz * 0.5f / 520f + 12.4f, 2, 2f, 0.5f);
    }

    /// <summary>True where the karst field exceeds 0.34.</summary>
    public bool Karstic(int wx, int wz)
    {
        return Karst(wx, wz) > KarstCut;
    }

    // -- The ring map --

    /// <summary>Corrupt a column's climate biome by the ring it lies in.</summary>
    /// <param name="climate">The true biome (Height-Temp-Humid).</param>
    public Biome Corrupt(Biome climate, int height, float temp, float humid, int wx, int wz)
    {
        return Corrupt(climate, height, temp, humid, wx, wz, WorldRings.Snapshot);
    }

    public Biome Corrupt(Biome climate, int height, float temp, float humid, int wx, int wz, RingsSnapshot rings)
    {
        // Rings are tested outermost first. The outer variant wins where bands overlap, and a
        // Plains column past ring 3 that is not karstic falls through to WickedPlains.
        switch (climate)
        {
            case Biome.Plains:
                if (Beyond(wx, wz, 3, rings) && Karstic(wx, wz))
                    return Biome.Hollows;
                if (Beyond(wx, wz, 2, rings))
                    return Biome.WickedPlains;
                return climate;

            case Biome.Forest:
                return Beyond(wx, wz, 2, rings) ? Biome.Sporewood : climate;

            case Biome.Desert:
                // The humidity test runs first, so for wet deserts the ring-4 noise is never
                // sampled.
                if (humid < GlassDry && Beyond(wx, wz, 4, rings))
                    return Biome.Glasswaste;
                if (Beyond(wx, wz, 3, rings))
                    return Biome.Whitepan;
                if (Beyond(wx, wz, 2, rings))
                    return Biome.Scourlands;
                return climate;

            case Biome.Tundra:
                return Beyond(wx, wz, 3, rings) ? Biome.Rimefall : climate;

            default:
                return climate;
        }
    }

    /// <summary>A column within the shallows band, past ring 3, where the sump field exceeds
    /// its cut.</summary>
    public bool Drowned(int height, int wx, int wz)
    {
        return Drowned(height, wx, wz, WorldRings.Snapshot);
    }

    public bool Drowned(int height, int wx, int wz, RingsSnapshot rings)
        => height > ShallowsLo && height <= ShallowsHi && Beyond(wx, wz, 3, rings) && Sump(wx, wz) > SumpCut;

    /// <summary>Metres past ring `ring`'s ragged edge — the same scatter as
    /// <see cref="Beyond(int, int, int)"/>.</summary>
    public float PastMetres(int wx, int wz, int ring)
    {
        return PastMetres(wx, wz, ring, WorldRings.Snapshot);
    }

    /// <summary>Metres past ring `ring`'s ragged edge — negative inside it,
    /// <see cref="float.MaxValue"/> for ring 0 and below.</summary>
    public float PastMetres(int wx, int wz, int ring, RingsSnapshot rings)
    {
        if (ring <= 0)
            return float.MaxValue;

        var metres = System.Math.Sqrt((double)wx * wx + (double)wz * wz);
        float x = wx * 0.5f;
        float z = wz * 0.5f;
        float scatter = _edge.Fbm2(x / RaggedScaleMetres + 41.3f, z / RaggedScaleMetres - 17.9f, 2, 2f, 0.5f) * RaggedMetres * 2f;
        // This is voxels divided by 2, which gives metres. It is zero exactly where Beyond first
        // turns true.
        return (float)(metres - InnerRadiusVoxels(ring, rings) - scatter) / 2f;
    }

    // -- The landform layer --

    /// <summary>Pan (0..1) and Fin (0..1): how much dry-desert ground is lifted. Pan ramps in
    /// past ring 3, fin past ring 2 and is damped where pan is strong. Scaled by
    /// climate-desertness (warm, dry).</summary>
    public void DesertLandform(int wx, int wz, float temp, float humid, out float pan, out float fin)
    {
        DesertLandform(wx, wz, temp, humid, WorldRings.Snapshot, out pan, out fin);
    }

    public void DesertLandform(int wx, int wz, float temp, float humid, RingsSnapshot rings, out float pan, out float fin)
    {
        // dry is 0 below temp 0.24 and 1 from temp 0.36 upward when humid is at or below -0.18. It
        // falls to 0 once humid reaches -0.06.
        float dry = Smoothstep(0.24f, 0.36f, temp) * (1f - Smoothstep(-0.18f, -0.06f, humid));
        if (dry <= 0f)
        {
            pan = 0f;
            fin = 0f;
            return;
        }

        pan = dry * Smoothstep(0f, RampMetres, PastMetres(wx, wz, 3, rings));
        // Fin is damped by (1 - pan). Where pan is near 1, past ring 3, fin fades to nothing.
        fin = dry * Smoothstep(0f, RampMetres, PastMetres(wx, wz, 2, rings)) * (1f - pan);
    }

    /// <summary>Stormcrown's lift: 0 below ring 4, ramping to 1 over 1200 metres past it,
    /// gated on the mountain mask (0.45 to 0.45 + 0.35).</summary>
    public float Crown(int wx, int wz, float mountainMask)
    {
        return Crown(wx, wz, mountainMask, WorldRings.Snapshot);
    }

    public float Crown(int wx, int wz, float mountainMask, RingsSnapshot rings)
    {
        if (mountainMask <= 0.45f)
            return 0f;

        var past = PastMetres(wx, wz, 4, rings);
        // PastMetres is float.MaxValue only for ring 0, so for ring 4 this check just rejects
        // columns inside the edge.
        if (past <= 0f)
            return 0f;

        return Smoothstep(0f, 1200f, past) * Smoothstep(0.45f, 0.8f, mountainMask);
    }

    private static float Smoothstep(float a, float b, float t)
    {
        // If a equals b this divides by zero. All shown callers pass different bounds.
        t = System.Math.Clamp((t - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
