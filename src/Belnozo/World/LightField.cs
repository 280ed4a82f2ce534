using System;
using System.Buffers;
using System.Collections.Generic;

namespace Belnozo.World;

/// <summary>
/// A read-only view of a solved light field, so entity lighting reads the
/// same values the block faces were built from.
/// </summary>
public readonly struct FieldLight : ILightReader
{
    private readonly LightField _field;

    public FieldLight(LightField field) => _field = field;

    public int Sky(int x, int y, int z) => _field.Sky(x, y, z);
    public int Block(int x, int y, int z) => _field.Block(x, y, z);
}

/// <summary>
/// One chunk's worth of sky and block light, solved from the chunk and its
/// neighbours over a padded volume.
/// </summary>
public sealed class LightField : IDisposable
{
    /// <summary>The brightest level a cell can hold: full sky, or a light at its source.</summary>
    public const int Max = 255;

    /// <summary>What each step into an open neighbouring cell costs.</summary>
    public const int Falloff = 10;

    /// <summary>How far outside the chunk, in blocks, the solve reaches.</summary>
    public const int Pad = 26;
    /// <summary>
    /// D is the padded edge length: 32 + 2*26 = 84 cells, so Volume is 84^3 = 592,704 bytes per
    /// array.
    /// </summary>
    private const int D = 32 + 2 * Pad;
    private const int Volume = D * D * D;

    /// <summary>The brightest level of the packed four-bit form that Extract returns.</summary>
    public const int ExtractMax = 15;

    // Field coordinates span [-Pad, 32 + Pad); the conversion to an array
    // index happens here rather than at every site.
    private static int At(int x, int y, int z) => (x + Pad) + (z + Pad) * D + (y + Pad) * D * D;

    private byte[] _sky;
    private byte[] _block;

    private LightField(byte[] sky, byte[] block)
    {
        _sky = sky;
        _block = block;
    }

    public int Sky(int x, int y, int z) => _sky[At(x, y, z)];
    public int Block(int x, int y, int z) => _block[At(x, y, z)];

    /// <summary>
    /// Lights one chunk from the 3x3x3 block of chunks around it: opacity
    /// first, then sunlight seeded down each column and spread, then every
    /// emitter seeded and spread.
    /// </summary>
    public static LightField Solve(Chunk?[] chunks, int baseY)
    {
        // Rent may hand back arrays longer than Volume and holding stale data, so only the first
        // Volume bytes are used and they are cleared explicitly.
        var pool = ArrayPool<byte>.Shared;
        byte[] opaque = pool.Rent(Volume);
        byte[] sky = pool.Rent(Volume);
        byte[] block = pool.Rent(Volume);
        try
        {
            sky.AsSpan(0, Volume).Clear();
            block.AsSpan(0, Volume).Clear();

            // Opacity must be complete before either seed or spread, since both stop at opaque
            // cells.
            FillOpacity(chunks, baseY, opaque);
            SeedSky(chunks, baseY, opaque, sky);
            Spread(sky, opaque);

            // Block light is solved only after sky light is done, into its own array; the two
            // never mix, and each keeps its own maximum.
            SeedEmitters(chunks, block);
            Spread(block, opaque);

            var field = new LightField(sky, block);
            // Nulling the locals keeps the finally block from returning arrays the field now
            // holds; opaque is always returned because nothing keeps it.
            sky = block = null!;       // ownership transferred to the returned LightField
            return field;
        }
        finally
        {
            pool.Return(opaque);
            if (sky != null) pool.Return(sky);
            if (block != null) pool.Return(block);
        }
    }

    public void Dispose()
    {
        // A second Dispose sees the empty arrays and returns nothing twice to the pool.
        if (_sky.Length == 0) return;     // already disposed
        var pool = ArrayPool<byte>.Shared;
        pool.Return(_sky);
        pool.Return(_block);
        _sky = _block = Array.Empty<byte>();
    }

    public byte[] Extract()
    {
        // Extract always returns exactly 32768 bytes, one per chunk cell; a longer rented array is
        // swapped for a fresh one so callers can rely on the length.
        byte[] packed = ArrayPool<byte>.Shared.Rent(32768);
        if (packed.Length != 32768)
        {
            ArrayPool<byte>.Shared.Return(packed);
            packed = new byte[32768];
        }
        for (int dy = 0; dy < 32; dy++)
            for (int dz = 0; dz < 32; dz++)
                for (int dx = 0; dx < 32; dx++)
                {
                    int i = At(dx, dy, dz);
                    // Each byte holds sky in the low nibble and block light in the high nibble,
                    // each the top four bits of 0..255: sky 255 and block 160 pack to 0xAF.
                    packed[Chunk.Index(dx, dy, dz)] =
                        (byte)((_sky[i] >> 4) | (_block[i] >> 4 << 4));
                }
        return packed;
    }

    public static byte[] UniformSkyArray { get; } = BuildUniformSkyArray();

    private static byte[] BuildUniformSkyArray()
    {
        var packed = new byte[32768];
        // Full sky and no block light packs to 15 in every cell, the same as Extract on an open
        // column.
        Array.Fill(packed, (byte)ExtractMax);
        return packed;
    }

    private static void FillOpacity(Chunk?[] chunks, int oy, byte[] opaque)
    {
        for (int y = -Pad; y < D - Pad; y++)
            for (int z = -Pad; z < D - Pad; z++)
                for (int x = -Pad; x < D - Pad; x++)
                    opaque[At(x, y, z)] = Blocks.IsOpaque(GetBlock(chunks, oy, x, y, z)) ? (byte)1 : (byte)0;
    }

    // What lies below the world is answered as stone; a missing chunk is air.
    private static BlockType GetBlock(Chunk?[] chunks, int oy, int x, int y, int z)
    {
        if (oy + y < 0) return BlockType.Stone;
        // Arithmetic shift floors negatives, so x = -1 gives chunk -1 and x & 31 gives local 31.
        int cx = x >> 5, cy = y >> 5, cz = z >> 5;
        Chunk? c = chunks[(cx + 1) + (cy + 1) * 3 + (cz + 1) * 9];
        if (c is null) return BlockType.Air;
        return c.Get(x & 31, y & 31, z & 31);
    }

    /// <summary>
    /// The sun, by column. Each column is lit from the top of the field down
    /// to the first opaque block found from the top chunk layer downward,
    /// raised to the own chunk's RoofAbove where that is known.
    /// </summary>
    private static void SeedSky(Chunk?[] chunks, int oy, byte[] opaque, byte[] sky)
    {
        for (int z = -Pad; z < D - Pad; z++)
            for (int x = -Pad; x < D - Pad; x++)
            {
                // int.MinValue means no roof was found, so the column is lit all the way to the
                // bottom of the field.
                int caveSeen = int.MinValue;
                for (int cy = 1; cy >= -1; cy--)
                {
                    int cx = x >> 5, cz = z >> 5;
                    Chunk? c = chunks[(cx + 1) + (cy + 1) * 3 + (cz + 1) * 9];
                    if (c is null)
                    {
                        // A missing chunk is air, unless it lies below the world's floor.
                        if (oy + cy * 32 >= 0) continue;
                        caveSeen = cy * 32 + 31;
                        break;
                    }
                    int top = c.TopOpaque(x & 31, z & 31);
                    if (top >= 0) { caveSeen = cy * 32 + top; break; }
                }
                int? roof = chunks[(x >> 5) + 1 + 3 + ((z >> 5) + 1) * 9]?.RoofAbove(x & 31, z & 31);
                if (roof is int r && r != int.MinValue)
                    caveSeen = Math.Max(caveSeen, r - oy);
                for (int y = D - Pad - 1; y >= -Pad; y--)
                {
                    if (y <= caveSeen) break;
                    sky[At(x, y, z)] = Max;
                }
            }
    }

    // Emitters come from the chunks themselves, where they are actually to hand.
    private static void SeedEmitters(Chunk?[] chunks, byte[] block)
    {
        for (int cy = -1; cy <= 1; cy++)
            for (int cz = -1; cz <= 1; cz++)
                for (int cx = -1; cx <= 1; cx++)
                {
                    Chunk? c = chunks[(cx + 1) + (cy + 1) * 3 + (cz + 1) * 9];
                    if (c is null) continue;
                    foreach (int p in c.Emitters)
                    {
                        // Emitter positions pack x in bits 0-4, z in bits 5-9 and y from bit 10
                        // up.
                        int bx = p & 31, lz = (p >> 5) & 31, by = p >> 10;
                        int x = cx * 32 + bx, y = cy * 32 + by, z = cz * 32 + lz;
                        // Emitters up to Pad blocks into a neighbour still seed; farther ones are
                        // skipped, since their light can fade out within the padding only if
                        // Max/Falloff stays near Pad.
                        if (x < -Pad || x >= 32 + Pad || z < -Pad || z >= 32 + Pad ||
                            y < -Pad || y >= D - Pad)
                            continue;
                        int value = Blocks.Emission(c.Get(bx, by, lz));
                        if (value <= 0) continue;
                        // Where two emitters fall on one cell, the brighter wins.
                        if (value > block[At(x, y, z)])
                            block[At(x, y, z)] = (byte)value;
                    }
                }
    }

    // Flood fill by level: every lit cell that can still brighten a
    // neighbour is queued in its level's bucket, and buckets are drained
    // from the brightest down.
    private static void Spread(byte[] light, byte[] opaque)
    {
        var buckets = new List<int>[Max + 1];
        for (int level = 1; level <= Max; level++)
            buckets[level] = new List<int>();

        for (int y = -Pad; y < D - Pad; y++)
            for (int z = -Pad; z < D - Pad; z++)
                for (int x = -Pad; x < D - Pad; x++)
                {
                    int i = At(x, y, z);
                    int level = light[i];
                    // Only cells above Falloff can pass on light, and only those with a dimmer
                    // open neighbour are queued, which keeps the inside of a fully sunlit region
                    // out of the buckets.
                    if (level > Falloff && HasDimmerNeighbour(light, opaque, x, y, z, level))
                        buckets[level].Add(i);
                }

        // Brightest first means a cell is final when its bucket drains; a later, dimmer source can
        // never raise it.
        for (int level = Max; level > Falloff; level--)
        {
            List<int> bucket = buckets[level];
            for (int j = 0; j < bucket.Count; j++)
            {
                int i = bucket[j];
                // A cell already raised past this level was requeued in a brighter bucket and has
                // spread from there.
                if (light[i] != level) continue;     // raised since it was queued
                int px = i % D, pz = i / D % D, py = i / (D * D);
                SpreadTo(light, opaque, buckets, px - 1, py, pz, level);
                SpreadTo(light, opaque, buckets, px + 1, py, pz, level);
                SpreadTo(light, opaque, buckets, px, py - 1, pz, level);
                SpreadTo(light, opaque, buckets, px, py + 1, pz, level);
                SpreadTo(light, opaque, buckets, px, py, pz - 1, level);
                SpreadTo(light, opaque, buckets, px, py, pz + 1, level);
            }
        }
    }

    // Takes array coordinates in [0, D), not field coordinates.
    private static void SpreadTo(byte[] light, byte[] opaque, List<int>[] buckets, int px, int py, int pz, int fromLevel)
    {
        if (px < 0 || px >= D || py < 0 || py >= D || pz < 0 || pz >= D) return;
        int i = px + pz * D + py * D * D;
        if (opaque[i] != 0) return;
        int level = fromLevel - Falloff;
        // Each step costs Falloff, so full light reaches 25 steps: 255 drops to 5 and stops.
        if (level <= 0 || light[i] >= level) return;
        light[i] = (byte)level;
        if (level > Falloff)
            buckets[level].Add(i);
    }

    private static bool HasDimmerNeighbour(byte[] light, byte[] opaque, int x, int y, int z, int level)
    {
        ReadOnlySpan<int> offsets = new[] { 1, 0, 0, -1, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 1, 0, 0, -1 };
        for (int n = 0; n < 6; n++)
        {
            int nx = x + offsets[n * 3], ny = y + offsets[n * 3 + 1], nz = z + offsets[n * 3 + 2];
            if (nx < -Pad || nx >= D - Pad || ny < -Pad || ny >= D - Pad || nz < -Pad || nz >= D - Pad)
                continue;
            int i = At(nx, ny, nz);
            if (opaque[i] == 0 && light[i] < level - Falloff)
                return true;
        }
        return false;
    }
}
