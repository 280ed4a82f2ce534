using System.Collections.Generic;
using Belnozo.Audio;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Nature sound's view of a <see cref="TerrainGenerator"/>: biome and isle top per column, cached
/// by 4-block cell, and the generator's rivers, lakes and falls.
/// </summary>
public sealed class TerrainNatureWorld : INatureWorld
{
    private readonly TerrainGenerator _generator;

    /// <summary>
    /// Biome and isle top per 4-block cell, asked of the generator once per cell; cleared
    /// wholesale once it grows past 24,000 entries.
    /// </summary>
    private readonly Dictionary<long, (Biome Biome, int IsleTop)> _columns = new();

    private const float FarMetres = 34.5f;

    public TerrainNatureWorld(TerrainGenerator generator) => _generator = generator;

    public Biome BiomeAt(int wx, int wz) => Column(wx, wz).Biome;

    public int IsleTop(int wx, int wz) => Column(wx, wz).IsleTop;

    private (Biome Biome, int IsleTop) Column(int wx, int wz)
    {
        const int cell = 4;
        // Masking the low two bits rounds down to a multiple of 4, negatives included: -1 and -4
        // both map to -4.
        int cx = wx & ~(cell - 1);
        int cz = wz & ~(cell - 1);
        // x fills the high 32 bits and z the low 32 as unsigned, so a negative z does not spill
        // into x's bits.
        long key = ((long)cx << 32) ^ (uint)cz;
        if (_columns.TryGetValue(key, out var hit)) return hit;
        // Clearing everything at once bounds memory without eviction bookkeeping; cells are asked
        // again afterwards.
        if (_columns.Count > 24_000) _columns.Clear();
        // One sample at the cell's corner stands for all sixteen columns in the cell.
        var v = (_generator.NaturalBiome(cx, cz), _generator.IsleTop(cx, cz));
        _columns[key] = v;
        return v;
    }

    /// <summary>Whether the generator's rivers are ready to be asked about.</summary>
    public bool Ready => _generator.RiversReady;

    public float WaterEdge(int wx, int wz)
    {
        float distance = _generator.RiverDistance(wx, wz);
        // Distances at or beyond the far limit, less a small margin, read as no water at all;
        // nearer ones map linearly, so a distance of 10.5 gives 0 and 20 gives 19.
        return distance >= FarMetres - 0.01f ? float.PositiveInfinity : 2f * (distance - 10.5f);
    }

    /// <summary>River water only: a lake's column is not a river.</summary>
    public bool IsRiver(int wx, int wz)
        => _generator.IsRiver(wx, wz) && !_generator.IsLake(wx, wz);

    public bool IsLake(int wx, int wz) => _generator.IsLake(wx, wz);
    public int WaterSurface(int wx, int wz) => _generator.WaterSurface(wx, wz);
    public bool FallWithin(int wx, int wz, float radius) => _generator.FallWithin(wx, wz, radius);

    public int GroundHeight(int wx, int wz) => _generator.NaturalHeight(wx, wz);
}
