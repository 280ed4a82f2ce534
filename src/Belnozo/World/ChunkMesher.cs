using System.Runtime.CompilerServices;

using Belnozo.World.Flora;

namespace Belnozo.World;

/// <summary>Per-face chunk meshing with corner ambient occlusion and per-corner light, packing each vertex
/// into one word.</summary>
public static partial class ChunkMesher
{
    /// <summary>Full sky light with no block light, as a packed light word.</summary>
    public const uint FullbrightLight = 255;

    /// <summary>Largest y the packed 6-bit vertex coordinate can hold.</summary>
    public const int MaxWindowSizeY = Chunk.Size * 2 - 1;

    /// <summary>Face index packed into plant card vertices, past the six block faces.</summary>
    private const int FoliageFace = 6;

    /// <summary>Largest water surface offset either way, in eighths of a block.</summary>
    private const int WaterSurfaceEighthsMax = 7;

    /// <summary>Encoded value of a flush water surface; offsets around it are in eighths of a block.</summary>
    private const int WaterSurfaceLevel = 8;

    /// <summary>
    /// The face order is +x, -x, +y, -y, +z, -z. This differs from Chunk's face constants, which
    /// start at -x.
    /// </summary>
    private static readonly int[,] Normal =
    {
        {  1,  0,  0 },
        { -1,  0,  0 },
        {  0,  1,  0 },
        {  0, -1,  0 },
        {  0,  0,  1 },
        {  0,  0, -1 },
    };

    private static readonly int[,] AxisU =
    {
        {  0, 0, -1 }, // +x
        {  0, 0,  1 }, // -x
        {  1, 0, 0 }, // +y
        {  1, 0,  0 }, // -y
        {  1,  0, 0 }, // +z
        { -1, 0, 0 }, // -z
    };

    private static readonly int[,] AxisV =
    {
        { 0, 1,  0 }, // +x
        { 0, 1,  0 }, // -x
        { 0, 0, -1 }, // +y
        { 0, 0,  1 }, // -y
        { 0, 1,  0 }, // +z
        { 0, 1,  0 }, // -z
    };

    /// <summary>
    /// The corner of the face quad where Corner (0,0) sits, relative to the block. The U and V axes
    /// span the face from there.
    /// </summary>
    private static readonly int[,] Origin =
    {
        { 1, 0, 1 }, // +x
        { 0, 0, 0 }, // -x
        { 0, 1, 1 }, // +y
        { 0, 0, 0 }, // -y
        { 0, 0, 1 }, // +z
        { 1, 0, 0 }, // -z
    };

    private static readonly int[,] Corner = { { 0, 0 }, { 1, 0 }, { 1, 1 }, { 0, 1 } };

    /// <summary>
    /// Vertex word layout: x bits 0-5, y 6-11, z 12-17, face 18-20, AO 21-22, block 23-29, tint
    /// 30-31.
    /// </summary>
    public static int BlockOf(uint packed) => (int)(packed >>> 23) & 0x7F;

    public static int AoOf(uint packed) => (int)(packed >>> 21) & 3;

    /// <summary>Sky light 0..255 from a per-vertex word.</summary>
    public static int SkyOf(uint light) => (int)light & 255;

    /// <summary>Block light 0..255 from a per-vertex word.</summary>
    public static int BlockLightOf(uint light) => (int)(light >>> 8) & 255;

    private static uint Pack(int x, int y, int z, int face, int ao, BlockType block, int tint)
        => (uint)(x | (y << 6) | (z << 12) | (face << 18) | (ao << 21)) | ((uint)(byte)block << 23) | ((uint)tint << 30);

    /// <param name="light">Optional sky/block light field: null meshes with full sky light.</param>
    public static MeshData Build(Chunk chunk, Neighborhood n, LightField light = null, FloraLibrary flora = null,
        IWaterCurrent current = null)
    {
        // An empty chunk yields a mesh with no geometry. A chunk already generated as all air has
        // no array to read.
        if (chunk.IsEmpty)
            return new MeshData();

        var voxels = new ChunkVoxels(chunk, n);
        if (light is not null)
        {
            var lit = Build(voxels, Chunk.Size, chunk.OriginX, chunk.OriginY, chunk.OriginZ, new FieldLight(light), 1, flora, current);
            // The stamped plants ride with the mesh whose cards they replace.
            lit.Flora = FloraBuilder.Build(chunk, voxels, new FieldLight(light), flora);
            return lit;
        }
        var mesh = Build(voxels, Chunk.Size, chunk.OriginX, chunk.OriginY, chunk.OriginZ, new NoLight(), 1, flora, current);
        mesh.Flora = FloraBuilder.Build(chunk, voxels, new NoLight(), flora);
        return mesh;
    }

    /// <summary>Mesh every block as a cube, skipping air, flames and the two skipped kinds; opaque output only.
    /// Faces against opaque neighbours are drawn without occlusion unless both cells belong to the same placement.</summary>
    /// <param name="payload">Per-cell word ORed into the high 16 bits of each face's light words; null for none.</param>
    /// <param name="n">The chunk's neighbourhood, as for Build.</param>
    public static MeshData BuildLoose(Chunk chunk, Neighborhood n, Func<int, int, int, uint> payload = null)
    {
        if (chunk.IsEmpty)
            return new MeshData();
        var voxels = new ChunkVoxels(chunk, n);
        var result = new MeshData();
        var vertices = new PooledUintBuffer(1024);
        var indices = new PooledUintBuffer(1536);
        var lights = new PooledUintBuffer(1024);
        try
        {
            for (var y = 0; y < Chunk.Size; y++)
            for (var z = 0; z < Chunk.Size; z++)
            for (var x = 0; x < Chunk.Size; x++)
            {
                var block = voxels.Get(x, y, z);
                // Flames, and the two named kinds, get no cube here.
                if (block is BlockType.Air or BlockType.Flame or BlockType.Clip or BlockType.Glow)
                    continue;
                // The tint comes from world position, so it is stable across rebuilds. The hash
                // value times 4, masked to 0..3, gives 2 bits.
                var tint = (int)(Noise.Hash3(chunk.OriginX + x, chunk.OriginY + y, chunk.OriginZ + z, 0) * 4f) & 3;
                var tile = (payload is null ? 0u : payload(x, y, z)) << 16;
                for (var face = 0; face < 6; face++)
                {
                    var ax = x + Normal[face, 0];
                    var ay = y + Normal[face, 1];
                    var az = z + Normal[face, 2];
                    // Meshing against OpenAir makes every corner read unoccluded and fully lit,
                    // even though the neighbour is opaque.
                    if (Blocks.IsOpaque(voxels.Get(ax, ay, az)))
                    {
                        // Faces between cells of the same placement stay hidden.
                        if (payload is not null && SameBlock(x, y, z, tile >> 16, ax, ay, az, payload(ax, ay, az)))
                            continue;

                        // Light is always NoLight here, so only the payload bits vary between
                        // light words.
                        EmitFace(new OpenAir(), ref vertices, ref indices, ref lights, new NoLight(),
                            x, y, z, ax, ay, az, face, block, tint, false, null);
                    }
                    else
                        EmitFace(voxels, ref vertices, ref indices, ref lights, new NoLight(),
                            x, y, z, ax, ay, az, face, block, tint, false, null);
                    // Carry the cell's payload in the high bits of the face's four light words.
                    if (tile is not 0)
                        lights.OrLast(4, (uint)tile);
                }
            }
            result.OpaqueVertices = vertices.ToArray();
            result.OpaqueIndices = indices.ToArray();
            result.OpaqueLight = lights.ToArray();
            result.OpaqueGroups = [(0, result.OpaqueIndices.Length)];
            result.WaterGroups = [(0, 0)];
            return result;
        }
        finally
        {
            vertices.Return();
            indices.Return();
            lights.Return();
        }
    }

    /// <summary>Whether two cells belong to the same placement, judged by the placement cell each payload points to;
    /// two cells without payload count as the same.</summary>
    private static bool SameBlock(int x, int y, int z, uint mine, int nx, int ny, int nz, uint theirs)
    {
        // Decodes a 3-bit offset, -3..4, at the given shift. It names the placement's centre in
        // half-block steps: 2*cell + 1 + offset. Two cells match when all three axes agree.
        int Named(int cell, uint payload, int shift) => 2 * cell + 1 + (int)(payload >>> shift & 7) - 3;

        return mine != 0 && theirs != 0
            ? Named(x, mine, 3) == Named(nx, theirs, 3)
                && Named(y, mine, 6) == Named(ny, theirs, 6)
                && Named(z, mine, 9) == Named(nz, theirs, 9)
            : mine == 0 && theirs == 0;
    }

    /// <summary>The block cell a quad corner at (px, py, pz) belongs to, for the given face and corner slot.</summary>
    public static (int X, int Y, int Z) BlockOfCorner(int px, int py, int pz, int face, int corner)
    {
        var (i, j) = CornerOf(corner);
        // Reverses EmitFace's corner sum, so this stays correct only while both read the same
        // Origin, AxisU and AxisV tables.
        return (px - Origin[face, 0] - (i * AxisU[face, 0]) - (j * AxisV[face, 0]),
            py - Origin[face, 1] - (i * AxisU[face, 1]) - (j * AxisV[face, 1]),
            pz - Origin[face, 2] - (i * AxisU[face, 2]) - (j * AxisV[face, 2]));
    }

    /// <summary>A corner slot's (U, V) rim indexes, i in 0..1 along AxisU and j in 0..1 along AxisV.</summary>
    public static (int I, int J) CornerOf(int k) => (Corner[k, 0], Corner[k, 1]);

    /// <summary>A face's frame: Origin, AxisU, AxisV, the same arrays the quads are emitted from.</summary>
    public static ((int, int, int) Origin, (int, int, int) AxisU, (int, int, int) AxisV) FaceFrame(int face)
        => ((Origin[face, 0], Origin[face, 1], Origin[face, 2]),
            (AxisU[face, 0], AxisU[face, 1], AxisU[face, 2]),
            (AxisV[face, 0], AxisV[face, 1], AxisV[face, 2]));

    /// <summary>Two crossed diagonal quads for a plant card, each drawn from both sides; with <paramref name="label"/>
    /// set, each corner's light word also carries its card label.</summary>
    private static void EmitCross<TLight>(ref PooledUintBuffer verts, ref PooledUintBuffer indices, ref PooledUintBuffer lights, TLight light,
        int x, int y, int z, BlockType block, int tint, bool label, FloraCategory category, int up)
        where TLight : struct, ILightReader
    {
        // Each plane as a corner pair: (x0, z0, x1, z1).
        ReadOnlySpan<int> planes = [0, 0, 1, 1, 1, 0, 0, 1];

        // One light sample at the plant cell is used for all eight corners.
        var sky = (uint)(light.Sky(x, y, z) | (light.Block(x, y, z) << 8));
        for (var plane = 0; plane < 2; plane++)
        {
            var ax = x + planes[plane * 4];
            var az = z + planes[(plane * 4) + 1];
            var bx = x + planes[(plane * 4) + 2];
            var bz = z + planes[(plane * 4) + 3];
            var start = (uint)verts.Count;
            // AO is fixed at 3, so plant cards are never darkened by occlusion.
            verts.Add(Pack(ax, y, az, FoliageFace, 3, block, tint));
            verts.Add(Pack(bx, y, bz, FoliageFace, 3, block, tint));
            verts.Add(Pack(bx, y + 1, bz, FoliageFace, 3, block, tint));
            verts.Add(Pack(ax, y + 1, az, FoliageFace, 3, block, tint));
            if (label)
            {
                lights.Add(sky | (FloraStacks.CardLabel(ax - x, az - z, false, up, category) << 16));
                lights.Add(sky | (FloraStacks.CardLabel(bx - x, bz - z, false, up, category) << 16));
                lights.Add(sky | (FloraStacks.CardLabel(bx - x, bz - z, true, up, category) << 16));
                lights.Add(sky | (FloraStacks.CardLabel(ax - x, az - z, true, up, category) << 16));
            }
            else
            {
                lights.Add(sky);
                lights.Add(sky);
                lights.Add(sky);
                lights.Add(sky);
            }
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 3);
            // Back side.
            indices.Add(start);
            // The same four vertices with reversed winding, so back-face culling keeps the card
            // visible from both sides.
            indices.Add(start + 2);
            indices.Add(start + 1);
            indices.Add(start);
            indices.Add(start + 3);
            indices.Add(start + 2);
        }
    }

    /// <summary>Water surface height at a corner: the mean over the 2x2 columns around it that hold water above, at
    /// or below this layer; one block up if none does.</summary>
    private static float WaterCornerHeight<TVoxels>(TVoxels n, int cx, int cz, int blockY)
        where TVoxels : struct, IVoxelReader
    {
        var sum = 0f;
        var samples = 0;
        for (var dz = -1; dz <= 0; dz++)
        {
            for (var dx = -1; dx <= 0; dx++)
            {
                var x = cx + dx;
                var z = cz + dz;
                if (n.Get(x, blockY + 1, z) == BlockType.Water)
                {
                    // Water in the cell above counts as a full block higher. This keeps the
                    // surface continuous where water steps up.
                    sum += blockY + 2;
                    samples++;
                }
                else if (n.Get(x, blockY, z) == BlockType.Water)
                {
                    sum += blockY + 1;
                    samples++;
                }
                else if (n.Get(x, blockY - 1, z) == BlockType.Water)
                {
                    sum += blockY;
                    samples++;
                }
            }
        }

        // With no water sampled around the corner, the result equals a flush surface, which
        // encodes to 8.
        return samples == 0 ? blockY + 1 : sum / samples;
    }

    /// <summary>A surface offset from flush, rounded to eighths, clamped to ±<see cref="WaterSurfaceEighthsMax"/> and
    /// centred on <see cref="WaterSurfaceLevel"/>.</summary>
    private static int EncodeWaterSurface(float offset)
    {
        // Rounding the offset to eighths: for example, -0.3 times 8 is -2.4, which rounds to -2
        // and encodes to 6. Clamping to ±7 keeps the value in 1..15, so it fits 4 bits.
        var increment = (int)MathF.Round(offset * WaterSurfaceLevel,
            MidpointRounding.AwayFromZero);
        return WaterSurfaceLevel + Math.Clamp(increment, -WaterSurfaceEighthsMax, WaterSurfaceEighthsMax);
    }

    private static void EmitFace<TVoxels, TLight>(TVoxels n, ref PooledUintBuffer verts, ref PooledUintBuffer indices, ref PooledUintBuffer lights, TLight light,
        int x, int y, int z, int ax, int ay, int az, int face, BlockType block, int tint, bool isWater, IWaterCurrent current)
        where TVoxels : struct, IVoxelReader
        where TLight : struct, ILightReader
    {
        var ux = AxisU[face, 0]; var uy = AxisU[face, 1]; var uz = AxisU[face, 2];
        var vx = AxisV[face, 0]; var vy = AxisV[face, 1]; var vz = AxisV[face, 2];

        var start = (uint)verts.Count;
        Span<int> wallCorner = stackalloc int[4];

        for (var i = 0; i < 4; i++)
        {
            int ou = Corner[i, 0];
            int ov = Corner[i, 1];

            int cx = Origin[face, 0] + (ou * ux) + (ov * vx) + x;
            int cy = Origin[face, 1] + (ou * uy) + (ov * vy) + y;
            int cz = Origin[face, 2] + (ou * uz) + (ov * vz) + z;

            int corner;
            int tileVar = tint;
            if (isWater)
            {
                // Water corners carry the encoded surface offset in the AO and tint bits.
                var encoded = cy > y
                    ? EncodeWaterSurface(WaterCornerHeight(n, cx, cz, y) - (y + 1))
                    : 0;
                // The low 2 bits go in the AO field and the high 2 bits in the tint field, so
                // water has no AO or tint of its own.
                corner = encoded & 3;
                tileVar = encoded >> 2;
            }
            else
            {
                corner = CornerAo(n, ax, ay, az, ux, uy, uz, vx, vy, vz, ou, ov);
            }

            wallCorner[i] = corner;
            verts.Add(Pack(cx, cy, cz, face, corner, block, tileVar));
            uint fourth = CornerLight(light, n, ax, ay, az, ux, uy, uz, vx, vy, vz, ou, ov);
            if (current is not null && cy > y)
                fourth |= current.CurrentAt(cx, cz) << 16;
            lights.Add(fourth);
        }

        // Flips the quad's diagonal when corners 0 and 2 are brighter than 1 and 3. This splits
        // along the brighter pair and avoids anisotropic AO seams.
        if (wallCorner[0] + wallCorner[2] > wallCorner[1] + wallCorner[3])
        {
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start + 3);
            indices.Add(start + 1);
            indices.Add(start + 3);
            indices.Add(start);
        }
        else
        {
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 3);
        }
    }

    /// <summary>Mean sky and block light of the open cells among the four around a face corner, packed as
    /// sky | block &lt;&lt; 8.</summary>
    private static uint CornerLight<TVoxels, TLight>(TLight light, TVoxels n, int ax, int ay, int az,
        int ux, int uy, int uz, int vx, int vy, int vz, int i, int j)
        where TVoxels : struct, IVoxelReader
        where TLight : struct, ILightReader
    {
        var su = i == 0 ? -1 : 1;
        var sv = j == 0 ? -1 : 1;
        int sky = 0, block = 0, found = 0;

        void Sample(int cx, int cy, int cz)
        {
            if (Blocks.IsOpaque(n.Get(cx, cy, cz)))
                return;
            sky += light.Sky(cx, cy, cz);
            block += light.Block(cx, cy, cz);
            found++;
        }

        Sample(ax, ay, az);
        Sample(ax + (su * ux), ay + (su * uy), az + (su * uz));
        Sample(ax + (sv * vx), ay + (sv * vy), az + (sv * vz));
        Sample(ax + (su * ux) + (sv * vx), ay + (su * uy) + (sv * vy), az + (su * uz) + (sv * vz));

        // If the face's own cell is opaque, as in BuildLoose, found can be 0 and this division
        // throws. BuildLoose passes OpenAir there to keep a cell open.
        sky /= found; // at least one of four is open: the face's own cell, where it stands.
        block /= found;
        return (uint)(sky | (block << 8));
    }

    /// <summary>Classic corner occlusion from the up-to-four open cells around a corner, vertex level</summary>
    private static int CornerAo<TVoxels>(TVoxels n, int ax, int ay, int az,
        int ux, int uy, int uz, int vx, int vy, int vz, int i, int j)
        where TVoxels : struct, IVoxelReader
    {
        var su = i == 0 ? -1 : 1;
        var sv = j == 0 ? -1 : 1;

        bool side1 = Blocks.IsOpaque(n.Get(ax + (su * ux), ay + (su * uy), az + (su * uz)));
        bool side2 = Blocks.IsOpaque(n.Get(ax + (sv * vx), ay + (sv * vy), az + (sv * vz)));

        // Two opaque sides give full darkness whatever the diagonal holds.
        if (side1 && side2)
            return 0;

        bool corner = Blocks.IsOpaque(n.Get(ax + (su * ux) + (sv * vx), ay + (su * uy) + (sv * vy), az + (su * uz) + (sv * vz)));
        // AO runs from 3, fully open, down to 0.
        return 3 - (side1 ? 1 : 0) - (side2 ? 1 : 0) - (corner ? 1 : 0);
    }

    private readonly struct OpenAir : IVoxelReader
    {
        public BlockType Get(int x, int y, int z) => BlockType.Air;
    }
}
