using System;
using System.Numerics;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// The window water is traced through: three 3D textures holding the voxel form of the water
/// around the eye, bound for the shader's water trace.
/// </summary>
/// <remarks>
/// The voxel texture holds a stop value and a light value per voxel. The slab texture marks
/// 4x4 columns and the brick texture marks 8x8x8 bricks that hold anything, so the trace can
/// skip empty space. The textures span 8 chunks on each axis.
/// </remarks>
public sealed class WaterVolume : IDisposable
{
    public const int VoxelUnit = 6;
    public const int SlabUnit = 7;
    public const int BrickUnit = 8;
    public const int ChunksPerFrame = 12;

    const int Places = 8 * 8 * 8;

    // Per chunk edge: a slab covers 4 voxels across, a brick 8.
    const int SlabsAcross = 8;
    const int BricksAcross = 4;

    /// <summary>
    /// Never a real stamp, so the first Update after a new world finds every held slot out of date.
    /// </summary>
    const int NeverSent = int.MinValue;

    /// <summary>The stamp of a slot whose chunk is air or absent.</summary>
    const int SentEmpty = -1;

    /// <summary>The stamp of a slot whose bricks were cleared while it waited for its chunk.</summary>
    const int Cleared = int.MinValue + 1;

    public WaterVolume(GL gl) => _gl = gl;

    /// <summary>
    /// The block minimum corner of the volume as last placed. The shader's origin uniform is set
    /// from it, so the texture and the ray that reads it cannot disagree.
    /// </summary>
    public (int X, int Y, int Z) Min { get; private set; }

    /// <summary>Chunks the last Update sent - what the budget caps.</summary>
    public int SentLastFrame { get; private set; }

    /// <summary>Chunks currently up to date in the volume.</summary>
    public int Current { get; private set; }

    readonly GL _gl;
    uint _voxels, _slabs, _bricks;
    bool _made;
    VoxelWorld? _world;

    // The chunk each slot was last sent as, and at what stamp. Compared against the world's drawn
    // chunks to decide what changed. Nowhere = not yet sent.
    readonly ChunkPos[] _held = new ChunkPos[Places];
    readonly int[] _stamp     = new int[Places];
    /// <summary>One chunk's stop and light values, two bytes per voxel. A chunk without blocks
    /// stages zeros, so Update sends it over rather than leaving the slot's old data.</summary>
    readonly byte[] _stageVoxels = new byte[32768 * 2];
    readonly byte[] _stageSlabs  = new byte[SlabsAcross * SlabsAcross * 32];
    readonly byte[] _stageBricks = new byte[BricksAcross * BricksAcross * BricksAcross];
    readonly (int Slot, ChunkPos Pos, int Stamp, int Distance)[] _wanted = new (int, ChunkPos, int, int)[Places];
    static readonly ChunkPos Nowhere = new(int.MinValue, int.MinValue, int.MinValue);

    // Per block type, the stop value the water trace reads. Built once, so the hot loop stages a
    // chunk with one table lookup per voxel.
    static readonly byte[] Stops = BuildStops();

    static byte[] BuildStops()
    {
        var map = new byte[128];
        // Types beyond Blocks.Count keep stop 0.
        for (int t = 0; t < map.Length && t < Blocks.Count; t++)
            map[t] = WaterLaw.StopsAt((BlockType)t);
        return map;
    }

    /// <summary>
    /// Advance the window to the eye and make the textures show it. Call once per frame, before Bind.
    /// </summary>
    public void Update(VoxelWorld world, Vector3 eye)
    {
        Make();
        // A new world makes every held stamp meaningless, so all slots are marked unsent and the
        // whole window is sent again over the next frames.
        if (!ReferenceEquals(world, _world))
        {
            _world = world;
            Array.Fill(_stamp, NeverSent);
            Array.Fill(_held, Nowhere);
        }

        ChunkPos min = WaterLaw.WindowMinChunk(eye);
        // From chunks to blocks. For example, min chunk (-3,0,2) gives Min (-96,0,64).
        Min = (min.X * 32, min.Y * 32, min.Z * 32);
        // Floor before FloorDiv so negative coordinates land in the right chunk. For example, -0.5
        // floors to -1, and FloorDiv(-1, 32) is chunk -1, not 0.
        int eyeX = VoxelWorld.FloorDiv((int)MathF.Floor(eye.X), 32);
        int eyeY = VoxelWorld.FloorDiv((int)MathF.Floor(eye.Y), 32);
        int eyeZ = VoxelWorld.FloorDiv((int)MathF.Floor(eye.Z), 32);

        int wantedCount = 0;
        int upToDate = 0;
        for (int y = 0; y < 8; y++)
            for (int z = 0; z < 8; z++)
                for (int x = 0; x < 8; x++)
                {
                    var pos = new ChunkPos(min.X + x, min.Y + y, min.Z + z);
                    int slot = WaterLaw.SlotOf(pos);
                    int stamp = world.TryGetDrawnChunk(pos, out _, out _, out int drawn) ? drawn : SentEmpty;
                    // A slot is current only if it holds this very chunk at this very stamp. The
                    // slot is shared by every chunk that maps to it, so a matching stamp alone
                    // could belong to another chunk.
                    if (_stamp[slot] == stamp && _held[slot] == pos)
                    {
                        upToDate++;
                        continue;
                    }
                    // Chebyshev distance in chunks from the eye's chunk. For example, the eye in
                    // (2,0,5) and pos (4,1,3) give max(2,1,2) = 2.
                    int distance = Math.Max(Math.Abs(pos.X - eyeX), Math.Max(Math.Abs(pos.Y - eyeY), Math.Abs(pos.Z - eyeZ)));
                    _wanted[wantedCount++] = (slot, pos, stamp, distance);
                }

        // Nearest first: only the chunks the budget will send need to be in order.
        int sent = Math.Min(wantedCount, ChunksPerFrame);
        // A partial selection sort. Only the first `sent` entries are put in order; the rest stay
        // unsorted. The cost is about sent × wantedCount comparisons.
        for (int i = 0; i < sent; i++)
        {
            int nearest = i;
            for (int k = i + 1; k < wantedCount; k++)
                if (_wanted[k].Distance < _wanted[nearest].Distance) nearest = k;
            (_wanted[i], _wanted[nearest]) = (_wanted[nearest], _wanted[i]);
        }

        // Staging buffers are tightly packed bytes. Alignment 1 keeps GL from padding rows. It is
        // set back to 4, the GL default, so other uploads are unaffected.
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        for (int i = 0; i < sent; i++)
        {
            var (slot, pos, stamp, _) = _wanted[i];
            // The chunk is looked up again to get its blocks and light. If the lookup now fails,
            // zeros are sent in its place.
            if (stamp != SentEmpty && world.TryGetDrawnChunk(pos, out var chunk, out var light, out _))
                Stage(chunk, light);
            else
                StageEmpty();
            Send(pos);
            _held[slot] = pos;
            _stamp[slot] = stamp;
        }
        // Out of budget: a slot that now stands for another chunk has its bricks cleared, so the trace
        // skips it rather than showing the chunk it held before. It is sent on a later frame.
        for (int i = sent; i < wantedCount; i++)
        {
            var (slot, pos, _, _) = _wanted[i];
            // The slot already holds this chunk, only out of date. It keeps showing that data
            // until its turn comes, instead of being blanked.
            if (_held[slot] == pos) continue;
            ClearBricks(pos);
            _held[slot] = pos;
            // Cleared never equals a real stamp or SentEmpty, so the slot stays wanted until it is
            // actually sent.
            _stamp[slot] = Cleared;
        }
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);

        SentLastFrame = sent;
        // Cleared slots are not counted, because they show nothing until sent.
        Current = upToDate + sent;
    }

    unsafe void ClearBricks(ChunkPos pos)
    {
        var (x, y, z) = WaterLaw.Texel(pos.X * 32, pos.Y * 32, pos.Z * 32);
        // One chunk's 4×4×4 bricks. Zero bricks make the trace skip the whole chunk. Its voxel and
        // slab data stay as they were.
        Span<byte> zeros = stackalloc byte[BricksAcross * BricksAcross * BricksAcross];
        zeros.Clear();
        _gl.BindTexture(TextureTarget.Texture3D, _bricks);
        fixed (byte* data = zeros)
            _gl.TexSubImage3D(TextureTarget.Texture3D, 0, x / 8, y / 8, z / 8, BricksAcross, BricksAcross, BricksAcross, PixelFormat.RedInteger, PixelType.UnsignedByte, data);
        _gl.BindTexture(TextureTarget.Texture3D, 0);
    }

    internal void Stage(Chunk chunk, byte[] light)
    {
        Array.Clear(_stageSlabs);
        Array.Clear(_stageBricks);
        BlockType[]? blocks = chunk.BlocksOrNull;
        // A light array of any other length is treated as unlit, not read out of range.
        bool lit = light.Length == 32768;
        for (int i = 0; i < 32768; i++)
        {
            // A chunk with no block array stages all stops as 0, so only its light is sent.
            byte stop = blocks == null ? (byte)0 : Stops[(byte)blocks[i]];
            _stageVoxels[i * 2] = stop;
            _stageVoxels[i * 2 + 1] = lit ? light[i] : (byte)0;
            if (stop != 0)
            {
                // Decodes i as x fastest, then z, then y, 32 each. The slab and brick staging use
                // the same order.
                int x = i & 31;
                int z = (i >> 5) & 31;
                int y = i >> 10;
                // A slab is 4×4 in x and z but one voxel tall, so y is not shifted.
                _stageSlabs[(x >> 2) + (z >> 2) * SlabsAcross + y * SlabsAcross * SlabsAcross] = 1;
                _stageBricks[(x >> 3) + (z >> 3) * BricksAcross + (y >> 3) * BricksAcross * BricksAcross] = 1;
            }
        }
    }

    void StageEmpty()
    {
        Array.Clear(_stageVoxels);
        Array.Clear(_stageSlabs);
        Array.Clear(_stageBricks);
    }

    internal (byte Stop, byte Light) Staged(int x, int y, int z)
    {
        int index = Chunk.Index(x, y, z);
        return (_stageVoxels[index * 2], _stageVoxels[index * 2 + 1]);
    }

    internal (bool Slab, bool Brick) StagedHolds(int x, int y, int z) =>
        (_stageSlabs[(x >> 2) + (z >> 2) * SlabsAcross + y * SlabsAcross * SlabsAcross] != 0,
         _stageBricks[(x >> 3) + (z >> 3) * BricksAcross + (y >> 3) * BricksAcross * BricksAcross] != 0);

    /// <summary>Upload the staged chunk into the slot of <paramref name="pos"/> in all three textures.</summary>
    unsafe void Send(ChunkPos pos)
    {
        var (x, y, z) = WaterLaw.Texel(pos.X * 32, pos.Y * 32, pos.Z * 32);
        _gl.BindTexture(TextureTarget.Texture3D, _voxels);
        fixed (byte* data = _stageVoxels)
            _gl.TexSubImage3D(TextureTarget.Texture3D, 0, x, y, z, 32, 32, 32, PixelFormat.RGInteger, PixelType.UnsignedByte, data);
        _gl.BindTexture(TextureTarget.Texture3D, _slabs);
        fixed (byte* data = _stageSlabs)
            _gl.TexSubImage3D(TextureTarget.Texture3D, 0, x / 4, y / 4, z, SlabsAcross, SlabsAcross, 32, PixelFormat.RedInteger, PixelType.UnsignedByte, data);
        _gl.BindTexture(TextureTarget.Texture3D, _bricks);
        fixed (byte* data = _stageBricks)
            _gl.TexSubImage3D(TextureTarget.Texture3D, 0, x / 8, y / 8, z / 8, BricksAcross, BricksAcross, BricksAcross, PixelFormat.RedInteger, PixelType.UnsignedByte, data);
        _gl.BindTexture(TextureTarget.Texture3D, 0);
    }

    void Make()
    {
        if (_made) return;
        _made = true;
        // 256 = 8 chunks × 32 blocks per axis. Slabs are 256/4 = 64 on two axes, and bricks are
        // 256/8 = 32 on all three.
        _voxels = Texture(256, 256, 256, InternalFormat.RG8ui, PixelFormat.RGInteger);
        _slabs  = Texture(64, 64, 256, InternalFormat.R8ui, PixelFormat.RedInteger);
        _bricks = Texture(32, 32, 32, InternalFormat.R8ui, PixelFormat.RedInteger);
        // TexImage3D with null leaves the contents undefined. Every slot is filled with zeros
        // first, so the trace never reads undefined texels.
        StageEmpty();

        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        // Chunk positions 0..7 on each axis cover the whole 8×8×8 texture once.
        for (int y = 0; y < 8; y++) for (int z = 0; z < 8; z++) for (int x = 0; x < 8; x++)
            Send(new ChunkPos(x, y, z));
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);

        // The zero fill above is not a real send, so each slot is still marked unsent.
        Array.Fill(_stamp, NeverSent);
        Array.Fill(_held, Nowhere);
    }

    unsafe uint Texture(int width, int height, int depth, InternalFormat internalFormat, PixelFormat pixelFormat)
    {
        uint id = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture3D, id);
        _gl.TexImage3D(TextureTarget.Texture3D, 0, internalFormat, (uint)width, (uint)height, (uint)depth, 0, pixelFormat, PixelType.UnsignedByte, null);
        // Integer textures are only complete with nearest filtering and no mipmaps. Otherwise the
        // shader would read them as incomplete.
        _gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMaxLevel, 0);
        _gl.BindTexture(TextureTarget.Texture3D, 0);
        return id;
    }

    public void Bind(ShaderProgram program)
    {
        _gl.ActiveTexture(TextureUnit.Texture6); _gl.BindTexture(TextureTarget.Texture3D, _voxels);
        _gl.ActiveTexture(TextureUnit.Texture7); _gl.BindTexture(TextureTarget.Texture3D, _slabs);
        _gl.ActiveTexture(TextureUnit.Texture8); _gl.BindTexture(TextureTarget.Texture3D, _bricks);
        // Unit 0 is made active again so that later BindTexture calls elsewhere do not replace the
        // water textures on units 6–8.
        _gl.ActiveTexture(TextureUnit.Texture0);
        program.SetInt("uWaterVoxels", 6);
        program.SetInt("uWaterSlabs", 7);
        program.SetInt("uWaterBricks", 8);
        // Set from Min, which the last Update placed, so Update must run first in the frame.
        program.SetInt3("uWaterVolumeMin", Min.X, Min.Y, Min.Z);
        program.SetInt3("uWaterVolumeSize", 256, 256, 256);
        program.SetInt("uWaterTraceSteps", 160);
    }

    public void Dispose()
    {
        if (!_made) return;
        _gl.DeleteTexture(_voxels);
        _gl.DeleteTexture(_slabs);
        _gl.DeleteTexture(_bricks);
        // Clearing the flag lets a later Update build fresh textures.
        _made = false;
    }
}
