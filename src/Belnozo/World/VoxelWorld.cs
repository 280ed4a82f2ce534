using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;
using Silk.NET.OpenGL;

namespace Belnozo.World;

/// <summary>
/// The block world the game plays in: columns of chunks generated around the player by the
/// terrain generator, the player's edits laid over them, light solved per chunk, and the meshes
/// handed to the renderer. Blocks are read and written through <see cref="IVoxelSource"/> and
/// <see cref="IVoxelEditor"/>; unloaded cells read as air.
/// </summary>
public sealed partial class VoxelWorld : IVoxelEditor, IWeatherGround, IDisposable
{
    /// <summary>Chunk layers in a column: the world is 16 chunks, 512 blocks, tall.</summary>
    public const int Layers = 16;

    /// <summary>The world's height in blocks.</summary>
    public const int Height = Layers * Chunk.Size;

    /// <summary>The detail radius a new world may be asked for, in chunks.</summary>
    public const int MinDetailChunks = 8, MaxDetailChunks = 24;

    /// <summary>The bits of a column stamp that count line-of-sight revisions.</summary>
    public const ulong LosRevisionMask = 0xFFFF_FFFFUL;

    /// <summary>
    /// Forces every chunk's light to be solved, even a chunk the sky-light shortcut would hand the
    /// shared all-sky array. Both must light every cell alike.
    /// </summary>
    public static bool DisableSkyLightShortcut;

    private readonly TerrainGenerator _generator;
    private readonly GL? _gl;
    private readonly BlockOverrides _overrides = new();
    private readonly Task _rivers;
    private readonly object _gate = new();
    private int _renderRadius;
    private volatile bool _disposed;

    public VoxelWorld(GL? gl, int seed, int viewChunks = MinDetailChunks)
        : this(gl, new TerrainGenerator(seed), viewChunks)
    {
    }

    public VoxelWorld(GL? gl, TerrainGenerator generator, int viewChunks = MinDetailChunks)
    {
        _gl = gl;
        _generator = generator;
        _renderRadius = Math.Clamp(viewChunks, MinDetailChunks, MaxDetailChunks);
        ViewRadius = _renderRadius;
        _arena = gl is null ? null : new Rendering.TerrainArena(gl);
        // The river network is laid out on its own thread; chunk jobs wait for it before they
        // generate, so a new world can queue work at once. A generator whose rivers are already
        // drawn hands back a finished task, so such a world can generate at once.
        _rivers = generator.PrepareRivers();
    }

    /// <summary>The generator this world's ground comes from.</summary>
    public TerrainGenerator Generator => _generator;

    /// <summary>The player's edits, laid over generated ground whenever a chunk is made.</summary>
    public BlockOverrides Overrides => _overrides;

    /// <summary>The story's walls, laid over every block read while they stand.</summary>
    public StoryWalls? Walls { get; set; }

    /// <summary>Told of every cell SetBlock or SetBlocks writes, so a server can pass it on.</summary>
    public Action<int, int, int, BlockType>? OnBlockSet { get; set; }

    /// <summary>Told of the column of every cell written, so the far country can redraw it.</summary>
    public Action<int, int>? OnEdited { get; set; }

    /// <summary>Called for each chunk made, after its edits were stamped and before it is published.</summary>
    public Action<ChunkPos>? BeforePublish { get; set; }

    /// <summary>The radius, in chunks, that is meshed and drawn in full detail.</summary>
    public int RenderRadius
    {
        get => _renderRadius;
        set => _renderRadius = Math.Clamp(value, 1, MaxDetailChunks);
    }

    /// <summary>The radius, in chunks, the far country is drawn to.</summary>
    public int ViewRadius { get; set; }

    /// <summary>The most chunk jobs in flight at once.</summary>
    public int MaxPendingJobs { get; set; } = Math.Max(2, Environment.ProcessorCount - 1);

    /// <summary>Chunk jobs queued or running.</summary>
    public int PendingJobs => Volatile.Read(ref _pending);

    /// <summary>The job queue is full: the world is busy streaming ground in.</summary>
    public bool Streaming => PendingJobs >= MaxPendingJobs;

    /// <summary>The river network is ready, so chunks can be generated.</summary>
    public bool CanGenerate => _rivers.IsCompleted;

    /// <summary>Floored division: -1 / 32 is -1, not 0.</summary>
    public static int FloorDiv(int value, int divisor)
    {
        int quotient = value / divisor;
        return (value % divisor != 0 && (value < 0) != (divisor < 0)) ? quotient - 1 : quotient;
    }

    /// <summary>The chunk holding a world position.</summary>
    public static ChunkPos WorldToChunk(Vector3 position) => new(
        FloorDiv((int)MathF.Floor(position.X), Chunk.Size),
        FloorDiv((int)MathF.Floor(position.Y), Chunk.Size),
        FloorDiv((int)MathF.Floor(position.Z), Chunk.Size));

    /// <summary>
    /// A remesh request against a chunk's state: a ready chunk (4) goes back to generated (2), one
    /// being meshed (3) remembers the request in <paramref name="deferred"/>, and any other state is
    /// left alone.
    /// </summary>
    public static void RequestRemesh(ref int state, ref int deferred)
    {
        if (state == (int)SlotState.Ready)
            state = (int)SlotState.Generated;
        else if (state == (int)SlotState.Meshing)
            deferred = 1;
    }

    /// <summary>
    /// A mesh reached the screen: a request deferred while it was built sends the chunk back to
    /// generated (2) to be meshed again; otherwise it is ready (4).
    /// </summary>
    public static void CompleteUpload(ref int state, ref int deferred)
    {
        if (deferred != 0)
        {
            state = (int)SlotState.Generated;
            deferred = 0;
        }
        else
            state = (int)SlotState.Ready;
    }

    public BlockType GetBlock(int wx, int wy, int wz)
    {
        var block = ReadBlock(wx, wy, wz);
        return Walls is { } walls ? StoryWalls.Read(walls, block, wx, wy, wz) : block;
    }

    // The world's own block, without the story's walls: air where nothing is loaded.
    private BlockType ReadBlock(int wx, int wy, int wz)
    {
        if ((uint)wy >= Height)
            return BlockType.Air;
        var chunk = ChunkAt(FloorDiv(wx, Chunk.Size), wy >> 5, FloorDiv(wz, Chunk.Size));
        return chunk is null ? BlockType.Air : chunk.Get(wx & Chunk.SizeMask, wy & Chunk.SizeMask, wz & Chunk.SizeMask);
    }

    public bool IsLoaded(int wx, int wy, int wz) =>
        (uint)wy < Height && ChunkAt(FloorDiv(wx, Chunk.Size), wy >> 5, FloorDiv(wz, Chunk.Size)) is not null;

    public void SetBlock(int wx, int wy, int wz, BlockType block)
    {
        if ((uint)wy >= Height)
            return;
        // Told before the write, so a listener that keeps what stood there (a scene's journal) reads it.
        OnBlockSet?.Invoke(wx, wy, wz, block);
        Write(wx, wy, wz, block);
    }

    public void SetBlocks(IEnumerable<(int, int, int, BlockType)> blocks)
    {
        foreach (var (wx, wy, wz, block) in blocks)
        {
            if ((uint)wy >= Height)
                continue;
            OnBlockSet?.Invoke(wx, wy, wz, block);
            Write(wx, wy, wz, block);
        }
    }

    // Writes one cell: into its chunk where the chunk is loaded, and always into the overrides, so
    // the edit is laid again whenever the chunk is made. Cells outside the world's height are not
    // written.
    private bool Write(int wx, int wy, int wz, BlockType block)
    {
        if ((uint)wy >= Height)
            return false;
        int cx = FloorDiv(wx, Chunk.Size), cy = wy >> 5, cz = FloorDiv(wz, Chunk.Size);
        lock (_gate)
        {
            var chunk = ChunkAt(cx, cy, cz);
            BlockType? replaced = null;
            if (chunk is not null)
            {
                int lx = wx & Chunk.SizeMask, ly = wy & Chunk.SizeMask, lz = wz & Chunk.SizeMask;
                replaced = chunk.Get(lx, ly, lz);
                chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
                chunk.RefreshColumn(lx, lz);
                RemeshAround(cx, cy, cz);
            }
            _overrides.Set(wx, wy, wz, block, replaced);
            Interlocked.Increment(ref _overrideRevision);
        }
        OnEdited?.Invoke(wx, wz);
        return true;
    }

    public BlockType? OverrideAt(int wx, int wy, int wz) => _overrides.TryGet(wx, wy, wz, out var block) ? block : null;

    public void ForgetOverride(int wx, int wy, int wz)
    {
        _overrides.Remove(wx, wy, wz);
        Interlocked.Increment(ref _overrideRevision);
    }

    /// <summary>Forget every edit whose column lies inside <paramref name="area"/>; the count forgotten.</summary>
    public int ForgetOverridesIn(RectI area)
    {
        var cells = new List<(int, int, int)>();
        _overrides.InRect(area, (x, y, z, _) => cells.Add((x, y, z)));
        foreach (var (x, y, z) in cells)
            _overrides.Remove(x, y, z);
        Interlocked.Increment(ref _overrideRevision);
        return cells.Count;
    }

    public bool FeatureAt(int wx, int wz) => _generator.Features.At(wx, wz).Count > 0;

    /// <summary>The water surface over a column, or -1 where it is dry.</summary>
    public int WaterSurface(int wx, int wz) => _generator.WaterSurface(wx, wz);

    /// <summary>The height of the ground the terrain itself laid down.</summary>
    public int GroundHeight(int wx, int wz) => _generator.NaturalHeight(wx, wz);

    /// <summary>The share of the open sea's swell that reaches a place: all of it but for a river's own flow.</summary>
    public float SwellShareAt(float x, float z)
    {
        if (!_generator.RiversReady)
            return 1f;
        var network = _generator.RiversFor(WorldRings.Snapshot);
        return RiverCurrent.At(network, (int)MathF.Floor(x), (int)MathF.Floor(z)).SwellShare;
    }

    /// <summary>
    /// A place to stand on dry land near the origin: the first column, walking outward in rings,
    /// with no water over it, with the feet one block above its ground.
    /// </summary>
    public Vector3 FindSpawn()
    {
        const int Step = 8, Reach = 4096;
        for (int ring = 0; ring * Step <= Reach; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                        continue;
                    int x = dx * Step, z = dz * Step;
                    if (_generator.WaterSurface(x, z) != -1)
                        continue;
                    return new Vector3(x + 0.5f, _generator.GetHeight(x, z) + 1f, z + 0.5f);
                }
        return new Vector3(0.5f, _generator.GetHeight(0, 0) + 1f, 0.5f);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        lock (_gate)
        {
            foreach (var column in _loaded)
                Release(column);
            _loaded.Clear();
            _making.Clear();
            _columns.Clear();
            _drawable.Clear();
        }
        _arena?.Dispose();
    }
}
