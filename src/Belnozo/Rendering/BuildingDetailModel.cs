using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.OpenGL;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// The world's light around a building detail. It is read once per block over the detail's bounding box, padded one block
/// out, and served to the mesher at quarter-block resolution. A cell whose light has not settled borrows the strongest light
/// of its settled neighbours. The chunk that cell stands in is recorded, so the caller can tell when the light lands.
/// </summary>
public sealed class BuildingDetailLight
{
    private readonly int _originBlockX, _originBlockY, _originBlockZ;
    private readonly int _blocksX, _blocksY, _blocksZ;
    private readonly byte[] _sky, _block;
    private readonly int _partQuarterOriginX, _partQuarterOriginY, _partQuarterOriginZ;
    /// <summary>Each unsettled chunk a queried cell stood in, as (chunk, stamp of its light) when the detail was built.</summary>
    private readonly Dictionary<ChunkPos, int> _waitingOn = [];

    public BuildingDetailLight(VoxelWorld world, int originQuarterX, int originQuarterY, int originQuarterZ,
        int sizeQuarterX, int sizeQuarterY, int sizeQuarterZ)
    {
        _partQuarterOriginX = originQuarterX; _partQuarterOriginY = originQuarterY; _partQuarterOriginZ = originQuarterZ;
        // Padded one block out on every side so the mesher's smooth light and occlusion can sample
        // past the detail's faces. For example, quarter origin 5 gives block 1, padded to block 0;
        // quarter origin -1 floors to block -1, padded to -2.
        int originBlockX = Entities.BuildingDetail.FloorDiv(originQuarterX, 4) - 1;
        int originBlockY = Entities.BuildingDetail.FloorDiv(originQuarterY, 4) - 1;
        int originBlockZ = Entities.BuildingDetail.FloorDiv(originQuarterZ, 4) - 1;
        // The last occupied quarter is origin + size - 1. For example, origin 5 and size 8 end at
        // quarter 12, which is block 3, padded to block 4.
        int maxBlockX = Entities.BuildingDetail.FloorDiv(originQuarterX + sizeQuarterX - 1, 4) + 1;
        int maxBlockY = Entities.BuildingDetail.FloorDiv(originQuarterY + sizeQuarterY - 1, 4) + 1;
        int maxBlockZ = Entities.BuildingDetail.FloorDiv(originQuarterZ + sizeQuarterZ - 1, 4) + 1;
        _originBlockX = originBlockX; _originBlockY = originBlockY; _originBlockZ = originBlockZ;
        _blocksX = maxBlockX - originBlockX + 1;
        _blocksY = maxBlockY - originBlockY + 1;
        _blocksZ = maxBlockZ - originBlockZ + 1;
        _sky = new byte[_blocksX * _blocksY * _blocksZ];
        _block = new byte[_blocksX * _blocksY * _blocksZ];
        var known = new bool[_blocksX * _blocksY * _blocksZ];
        var windowCandidates = new List<(int Bx, int By, int Bz)>();
        // Known cells are all filled before any borrowing, so a borrowing cell reads only settled
        // neighbours and never another borrowed value.
        for (int cy = 0; cy < _blocksY; cy++)
        for (int cz = 0; cz < _blocksZ; cz++)
        for (int cx = 0; cx < _blocksX; cx++)
        {
            int wx = originBlockX + cx, wy = originBlockY + cy, wz = originBlockZ + cz;
            int i = Index(cx, cy, cz);
            if (world.TryReadCellLight(wx, wy, wz, out int sky, out int block))
            {
                _sky[i] = (byte)sky; _block[i] = (byte)block; known[i] = true;
                continue;
            }
            if (world.IsLoaded(wx, wy, wz))
            {
                // A cell whose block is known but whose light has not settled: it borrows its neighbours' light below,
                // provisionally, and its chunk is waited on so the caller can tell when the light lands. An opaque cell
                // needs no wait.
                windowCandidates.Add((cx, cy, cz));
                // Only rows 0 to 511 are asked for their block. A cell outside that range is
                // waited on only when it is unloaded.
                if (wy >= 0 && wy < 512 && !Blocks.IsOpaque(world.GetBlock(wx, wy, wz)))
                    WaitOn(world, wx, wy, wz);
                continue;
            }
            // Unloaded: open sky and no block light, and provisional, so it is revisited when that chunk streams in.
            _sky[i] = 15; _block[i] = 0; WaitOn(world, wx, wy, wz);
        }
        foreach (var (bx, by, bz) in windowCandidates)
        {
            // Starts at -1 so that a cell with no settled neighbour can be told apart from one
            // whose neighbours are dark. Such a cell falls back to full sky light (15).
            int worst = -1, strongestBlock = 0;
            foreach (var (dx, dy, dz) in Around)
            {
                int nx = bx + dx, ny = by + dy, nz = bz + dz;
                if (nx < 0 || nx >= _blocksX || ny < 0 || ny >= _blocksY || nz < 0 || nz >= _blocksZ) continue;
                int ni = Index(nx, ny, nz);
                if (!known[ni]) continue;
                worst = Math.Max(worst, _sky[ni]);
                strongestBlock = Math.Max(strongestBlock, _block[ni]);
            }
            int provisional = Index(bx, by, bz);
            // The borrowed sky light is the largest settled neighbour value, despite the name.
            _sky[provisional] = (byte)(worst < 0 ? 15 : worst);
            _block[provisional] = (byte)strongestBlock;
        }
    }

    private void WaitOn(VoxelWorld world, int wx, int wy, int wz)
    {
        var pos = new ChunkPos(VoxelWorld.FloorDiv(wx, 32),
            VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
        // TryAdd keeps the first stamp seen for a chunk, so several cells in one chunk share a
        // single entry.
        _waitingOn.TryAdd(pos, world.LightStamp(pos));
    }

    public bool Provisional => _waitingOn.Count > 0;

    /// <summary>
    /// The values and keys of an unchanged Dictionary enumerate in matching order, so the two
    /// arrays pair up index by index.
    /// </summary>
    public (ChunkPos Pos, int Stamp)[] WaitingOn()
    {
        int[] stamps = new int[_waitingOn.Count];
        int n = 0;
        foreach (var stamp in _waitingOn.Values) stamps[n++] = stamp;
        var poss = new ChunkPos[_waitingOn.Count];
        n = 0;
        foreach (var pos in _waitingOn.Keys) poss[n++] = pos;
        var result = new (ChunkPos, int)[poss.Length];
        for (int i = 0; i < poss.Length; i++) result[i] = (poss[i], stamps[i]);
        return result;
    }

    /// <summary>
    /// Any stamp differing from the recorded one counts as arrival. An empty array never reports
    /// arrival.
    /// </summary>
    public static bool LightArrived(VoxelWorld world, (ChunkPos Pos, int Stamp)[] waitingOn)
    {
        foreach (var (pos, stamp) in waitingOn)
            if (world.LightStamp(pos) != stamp) return true;
        return false;
    }

    /// <summary>
    /// Laid out x fastest, then z, then y. This layout must match the y, z, x loop order used at
    /// fill time.
    /// </summary>
    private int Index(int bx, int by, int bz) => bx + bz * _blocksX + by * _blocksX * _blocksZ;

    /// <param name="chunkOffsetQuarterX">Quarter-metre offset of the model's own chunk grid from the build's.</param>
    public Part At(int chunkOffsetQuarterX, int chunkOffsetQuarterY, int chunkOffsetQuarterZ)
        => new(this, chunkOffsetQuarterX, chunkOffsetQuarterY, chunkOffsetQuarterZ);

    private int Sample(byte[] table, int partQx, int partQy, int partQz)
    {
        // Part-local quarter coordinates are shifted back to absolute quarters before flooring to
        // blocks. The shift keeps flooring correct for negative positions.
        int x = _partQuarterOriginX + partQx, y = _partQuarterOriginY + partQy, z = _partQuarterOriginZ + partQz;
        int bx = Entities.BuildingDetail.FloorDiv(x, 4) - _originBlockX;
        int by = Entities.BuildingDetail.FloorDiv(y, 4) - _originBlockY;
        int bz = Entities.BuildingDetail.FloorDiv(z, 4) - _originBlockZ;
        // The uint casts fold the negative check into the upper-bound check. A sample outside the
        // padded box reads as full light (255).
        if ((uint)bx >= (uint)_blocksX || (uint)by >= (uint)_blocksY || (uint)bz >= (uint)_blocksZ)
            return 255;
        // Scales light level 0-15 to 0-255, since 15 * 17 = 255.
        return table[Index(bx, by, bz)] * 17;
    }

    private static readonly (int, int, int)[] Around =
        [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];

    /// <summary>One chunk's window onto the detail's light, in the chunk's own local coordinates.</summary>
    public readonly struct Part(BuildingDetailLight owner, int offsetX, int offsetY, int offsetZ) : ILightReader
    {
        /// <summary>
        /// The offset turns chunk-local cell coordinates into coordinates relative to the detail's
        /// minimum corner.
        /// </summary>
        public int Sky(int x, int y, int z) => owner.Sample(owner._sky, x + offsetX, y + offsetY, z + offsetZ);
        public int Block(int x, int y, int z) => owner.Sample(owner._block, x + offsetX, y + offsetY, z + offsetZ);
    }
}

/// <summary>
/// One building part, its micro-block cells remeshed through the ordinary chunk mesher on a grid of 32-cell chunks and
/// drawn under a 0.25 model scale, lit from the world around it through <see cref="BuildingDetailLight"/>.
/// </summary>
public sealed class BuildingDetailModel : IDisposable
{
    private readonly (GpuMesh Mesh, Vector3 Offset)[] _parts;

    /// <summary>World units per detail voxel: a quarter.</summary>
    public const float Scale = 0.25f;

    /// <summary>The cells' bounding-box minimum scaled to world units: the detail's corner.</summary>
    public Vector3 WorldOrigin { get; }

    /// <summary>The settling chunks the detail's light was provisionally made out of, each with the stamp of its light at
    /// build time.</summary>
    private readonly (ChunkPos Pos, int Stamp)[] _waitingOn;

    /// <summary>Prepares and uploads the model in one go, on the render thread.</summary>
    public BuildingDetailModel(GL gl, VoxelWorld world, IReadOnlyDictionary<(int x, int y, int z), BlockType> cells)
        : this(gl, Prepare(world, cells))
    {
    }

    /// <summary>Uploads an already-built model - the form the off-thread preparation lands as, since the GL context this
    /// creates buffers on is the render thread's alone.</summary>
    public BuildingDetailModel(GL gl, Prepared prepared)
    {
        WorldOrigin = prepared.WorldOrigin;
        _waitingOn = prepared.WaitingOn;
        var uploaded = new List<(GpuMesh, Vector3)>(prepared.Parts.Length);
        foreach (var (mesh, offset) in prepared.Parts)
        {
            // A null result is dropped, so a mesh that produced no buffer never reaches Draw.
            var gpu = GpuMesh.Create(gl, mesh.OpaqueVertices, mesh.OpaqueIndices, mesh.OpaqueLight);
            if (gpu != null) uploaded.Add((gpu, offset));
        }
        _parts = [.. uploaded];
    }

    /// <summary>The GL-free half of construction, callable off the render thread: the light resolution, the grid split, and
    /// every chunk's mesh. The main-thread-only half is the GPU upload alone.</summary>
    public static Prepared Prepare(VoxelWorld world, IReadOnlyDictionary<(int x, int y, int z), BlockType> cells)
    {
            // An empty cells dictionary leaves min at int.MaxValue and max at int.MinValue, so the
            // spans and origin computed below are not meaningful.
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            foreach (var (x, y, z) in cells.Keys)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }
            var worldOrigin = new Vector3(minX, minY, minZ) * Scale;
            int spanX = maxX - minX + 1, spanY = maxY - minY + 1, spanZ = maxZ - minZ + 1;
            // Ceiling division with at least one chunk per axis. For example, a span of 33 needs
            // (33 + 31) / 32 = 2 chunks.
            int chunksX = Math.Max(1, (spanX + 31) / 32);
            int chunksY = Math.Max(1, (spanY + 31) / 32);
            int chunksZ = Math.Max(1, (spanZ + 31) / 32);

            var shader = new BuildingDetailLight(world, minX, minY, minZ, spanX, spanY, spanZ);

            var grid = new MicroCanvas(chunksX, chunksY, chunksZ);
            foreach (var ((x, y, z), block) in cells)
                grid.Set(x - minX, y - minY, z - minZ, block);

            var uploaded = new List<(MeshData, Vector3)>();
            for (int cz = 0; cz < chunksZ; cz++)
            for (int cy = 0; cy < chunksY; cy++)
            for (int cx = 0; cx < chunksX; cx++)
            {
                var chunk = grid.ChunkAt(cx, cy, cz);
                // The mesher only builds chunks marked generated.
                chunk.MarkGenerated();
                // Empty chunks are skipped, but only after being marked generated, so neighbouring
                // chunks still mesh against them.
                if (chunk.IsEmpty) continue;
                var neighborhood = new ChunkVoxels(chunk, grid.NeighborhoodOf(cx, cy, cz));
                // The chunk's offset in detail cells equals its quarter offset, since one detail
                // cell is one quarter.
                var part = shader.At(cx * 32, cy * 32, cz * 32);
                // The world's own mesher, one detail voxel to the cell: faces, ambient occlusion, smooth light and
                // soft shadow exactly as the world's. The detail carries no flora and no water current.
                var mesh = ChunkMesher.Build(neighborhood, 32, chunk.OriginX, chunk.OriginY, chunk.OriginZ, part, 1, null, null);
                // Only opaque geometry is uploaded, so a chunk with no opaque faces is dropped.
                if (mesh.OpaqueIndices.Length == 0) continue;
                uploaded.Add((mesh, new Vector3(cx, cy, cz) * 32f));
            }
            return new Prepared(worldOrigin, [.. uploaded], shader.WaitingOn());
    }

    /// <summary>True once a chunk the detail's light waited on has changed its light stamp since the detail was built.</summary>
    public bool LightArrived(VoxelWorld world) => BuildingDetailLight.LightArrived(world, _waitingOn);

    public bool IsEmpty => _parts.Length == 0;

    public bool Provisional => _waitingOn.Length > 0;

    public void Draw(ShaderProgram shader)
    {
        if (_parts.Length == 0) return;
        shader.SetVector3("uChunkOrigin", WorldOrigin);
        foreach (var (mesh, offset) in _parts)
        {
            // The translation is applied before the scale, so the offset is given in detail cells.
            // An offset of 32 lands 8 world units over.
            shader.SetMatrix("uModel", offset == Vector3.Zero
                ? Matrix4x4.CreateScale(Scale)
                : Matrix4x4.CreateTranslation(offset) * Matrix4x4.CreateScale(Scale));
            mesh.Draw();
        }
    }

    public void Dispose()
    {
        foreach (var (mesh, _) in _parts) mesh.Dispose();
    }

    /// <summary>The GL-free result of <see cref="Prepare"/>: the detail's corner, each chunk's mesh with its offset, and
    /// the chunks its light waits on.</summary>
    public sealed record Prepared(Vector3 WorldOrigin, (MeshData Mesh, Vector3 Offset)[] Parts, (ChunkPos Pos, int Stamp)[] WaitingOn);
}
