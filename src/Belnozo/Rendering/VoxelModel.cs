using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed class VoxelModel : IDisposable
{
    private readonly (GpuMesh Part, Vector3 At)[] _parts;

    // Above this many parts the sweep is taken from the filled box instead of the vertices.
    private const int MeasuredParts = 8;

    private readonly Vector3? _headLow;

    private readonly Vector3? _headHigh;

    private readonly (float Radial, float Y)[] _hull;

    // The solid in local model units, already hulled; null when nothing is filled.
    private readonly Vector3[] _solid;

    // Directions swept round the solid's axis when the solid is measured.
    private const int SolidRolls = 24;

    /// <summary>
    /// Observes every draw call's world position and model matrix before anything is drawn.
    /// Null unless something sets it.
    /// </summary>
    internal static Action<VoxelModel, Vector3, Matrix4x4> DrawObserver;

    /// <summary>World-units per model-unit.</summary>
    public float Scale { get; }

    /// <summary>The world height the model is scaled to.</summary>
    public float WorldHeight { get; }

    /// <summary>The origin the render is translated, scaled and rotated about.</summary>
    public Vector3 LocalPivot { get; }

    /// <summary>
    /// The centre of the filled box in model units. Equals <see cref="LocalPivot"/> when nothing
    /// in the model is filled.
    /// </summary>
    public Vector3 FilledCentre { get; }

    public float FilledSpan { get; }

    /// <summary>The farthest the solid reaches from its centre in the horizontal plane.</summary>
    public float SpinRadius { get; }

    /// <summary>The farthest the solid reaches from its centre in the Y–Z plane.</summary>
    public float RollRadius { get; }

    public VoxelModel(GL gl, Action<Chunk> build, int modelUnitsTall, float worldHeight)
        : this(gl, canvas => build(canvas.SoleChunk), 1, 1, 1, modelUnitsTall, worldHeight)
    {
    }

    /// <summary>
    /// A model built as a grid of chunks instead of one. The pivot is the middle of the grid's
    /// X and Z extent.
    /// </summary>
    public VoxelModel(GL gl, Action<MicroCanvas> build, int chunksX, int chunksY, int chunksZ, int modelUnitsTall, float worldHeight)
        : this(gl, Bake(build, chunksX, chunksY, chunksZ), modelUnitsTall, worldHeight)
    {
    }

    /// <summary>
    /// The generation, not the upload: the chunks, the blocks and the meshes built from them.
    /// Needs no GL context. With <paramref name="loose"/> the meshes are built loose and carry
    /// the <paramref name="payload"/> sampled at each cell's model position.
    /// </summary>
    public static Baked Bake(Action<MicroCanvas> build, int chunksX, int chunksY, int chunksZ, bool parallel = false, bool loose = false, Func<int, int, int, uint> payload = null)
    {
        var canvas = new MicroCanvas(chunksX, chunksY, chunksZ);
        build(canvas);

        int count = chunksX * chunksY * chunksZ;
        var meshes = new MeshData[count];
        (int Cx, int Cy, int Cz) At(int i) => (i % chunksX, i / chunksX % chunksY, i / (chunksX * chunksY));

        MeshData MeshOf(Chunk chunk, int cx, int cy, int cz, Neighborhood neighborhood)
        {
            if (!loose)
            {
                return ChunkMesher.Build(chunk, neighborhood, null, null, null);
            }

            return ChunkMesher.BuildLoose(chunk, neighborhood, payload == null
                ? null
                : new Func<int, int, int, uint>((x, y, z) => payload(x + cx * 32, y + cy * 32, z + cz * 32)));
        }

        if (parallel)
        {
            // The whole canvas is marked serially, then the meshing — which only reads — fans out.
            for (int i = 0; i < count; i++)
            {
                var (cx, cy, cz) = At(i);
                // Meshing reads a chunk's neighbours, so every chunk must be marked before any
                // mesh is built in parallel.
                canvas.ChunkAt(cx, cy, cz).MarkGenerated();
            }

            Parallel.For(0, count, i =>
            {
                var (cx, cy, cz) = At(i);
                var chunk = canvas.ChunkAt(cx, cy, cz);
                if (!chunk.IsEmpty)
                {
                    // Each index writes only its own slot, so the parallel writes never overlap.
                    meshes[i] = MeshOf(chunk, cx, cy, cz, canvas.NeighborhoodOf(cx, cy, cz));
                }
            });
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                var (cx, cy, cz) = At(i);
                var chunk = canvas.ChunkAt(cx, cy, cz);
                chunk.MarkGenerated();
                if (!chunk.IsEmpty)
                {
                    meshes[i] = MeshOf(chunk, cx, cy, cz, canvas.NeighborhoodOf(cx, cy, cz));
                }
            }
        }

        var placed = new List<(MeshData Mesh, Vector3 At)>();
        for (int i = 0; i < count; i++)
        {
            var (cx, cy, cz) = At(i);
            var mesh = meshes[i];
            if (mesh != null)
            {
                // A chunk is 32 model units on a side, so a part sits at its chunk coordinates
                // times 32.
                placed.Add((mesh, new Vector3(cx, cy, cz) * 32f));
            }
        }

        // The filled voxels' bounds, in model units.
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        bool any = false;
        for (int cz = 0; cz < chunksZ; cz++)
        {
            for (int cy = 0; cy < chunksY; cy++)
            {
                for (int cx = 0; cx < chunksX; cx++)
                {
                    var chunk = canvas.ChunkAt(cx, cy, cz);
                    if (chunk.IsEmpty)
                    {
                        continue;
                    }

                    var origin = new Vector3(cx, cy, cz) * 32f;
                    for (int y = 0; y < 32; y++)
                    {
                        for (int z = 0; z < 32; z++)
                        {
                            for (int x = 0; x < 32; x++)
                            {
                                if (chunk.Raw[Chunk.Index(x, y, z)] != BlockType.Air)
                                {
                                    var cell = origin + new Vector3(x, y, z);
                                    low = Vector3.Min(low, cell);
                                    // high is the far corner of the cell. A single voxel at (3, 4,
                                    // 5) gives a low of (3, 4, 5) and a high of (4, 5, 6).
                                    high = Vector3.Max(high, cell + Vector3.One);
                                    any = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Payload is carried only by a loose bake that was given a payload function.
        return new Baked { ChunksX = chunksX, ChunksZ = chunksZ, Parts = placed.ToArray(), Low = low, High = high, Any = any, CarriesPayload = loose && payload != null };
    }

    /// <summary>
    /// Uploads a baked model. Call on the main thread with the context made current.
    /// </summary>
    public VoxelModel(GL gl, Baked baked, int modelUnitsTall, float worldHeight)
        : this(gl, baked, modelUnitsTall, worldHeight, false)
    {
    }

    /// <summary>A model with nothing uploaded that keeps its baked geometry.</summary>
    internal static VoxelModel Headless(Baked baked, int modelUnitsTall, float worldHeight) =>
        new(null, baked, modelUnitsTall, worldHeight, true);

    /// <summary>The profiles the clearances above are the maxima of.</summary>
    public (float Z, float Radius)[] SpinProfile { get; } = Array.Empty<(float, float)>();

    public (float Height, float Radius)[] RollProfile { get; } = Array.Empty<(float, float)>();

    private VoxelModel(GL gl, Baked baked, int modelUnitsTall, float worldHeight, bool keepBaked)
    {
        // World units per model unit. For 32 units tall and a world height of 1.6, the scale is
        // 0.05.
        Scale = worldHeight / modelUnitsTall;
        WorldHeight = worldHeight;
        // The pivot is the middle of the X and Z extent, at the floor. For 3 × 1 × 2 chunks it is
        // (48, 0, 32).
        LocalPivot = new Vector3(baked.ChunksX * 32 / 2f, 0f, baked.ChunksZ * 32 / 2f);
        if (keepBaked)
        {
            Mesh = baked;
        }

        var parts = new List<(GpuMesh, Vector3)>();
        foreach (var (mesh, at) in baked.Parts)
        {
            // With no GL context nothing is uploaded, so a headless model draws nothing.
            if (gl == null)
            {
                break;
            }

            // Per-vertex light is uploaded only when the bake sampled a payload into it.
            var gpu = GpuMesh.Create(gl, mesh.OpaqueVertices, mesh.OpaqueIndices, baked.CarriesPayload ? mesh.OpaqueLight : null);
            // Parts for which GpuMesh.Create returns null are left out of the drawn list.
            if (gpu != null)
            {
                parts.Add((gpu, at));
            }
        }

        _parts = parts.ToArray();
        bool any = baked.Any;
        Vector3 low = baked.Low;
        Vector3 high = baked.High;
        // An empty model collapses its box onto the pivot, which gives FilledSpan 0.
        FilledCentre = any ? (low + high) * 0.5f : LocalPivot;
        FilledLow = any ? low : LocalPivot;
        FilledHigh = any ? high : LocalPivot;
        var filledSpan = any ? high - low : Vector3.Zero;
        FilledSpan = MathF.Max(filledSpan.X, MathF.Max(filledSpan.Y, filledSpan.Z));

        if (any)
        {
            (SpinRadius, RollRadius, SpinProfile, RollProfile) = baked.Parts.Length > MeasuredParts
                ? BoxSweep((high - low) * 0.5f)
                : MeasureSweep(baked, FilledCentre);
        }
        // Head, hull and solid are measured only for single-chunk models. Larger models leave them
        // null, and Frame passes those nulls on.
        if (any && baked.Parts.Length <= 1)
        {
            (_headLow, _headHigh) = MeasureHead(baked, LocalPivot, low, high);
            _hull = MeasureHull(baked, LocalPivot);
            _solid = MeasureSolid(baked, LocalPivot);
        }
    }

    // The extremes a box reaches from its own centre, in both planes.
    private static (float SpinRadius, float RollRadius, (float, float)[] SpinProfile, (float, float)[] RollProfile) BoxSweep(Vector3 half)
    {
        // The farthest corner of the box from its centre in plan. For half (3, 5, 4) this gives 5,
        // and planted gives √(25+16) ≈ 6.4.
        var horizontal = MathF.Sqrt(half.X * half.X + half.Z * half.Z);
        var planted = MathF.Sqrt(half.Y * half.Y + half.Z * half.Z);

        return (
            horizontal,
            planted,
            new[] { (-half.Y, horizontal), (half.Y, horizontal) },
            new[] { (-half.X, planted), (half.X, planted) }
        );
    }

    private static (float SpinRadius, float RollRadius, (float, float)[] SpinProfile, (float, float)[] RollProfile) MeasureSweep(Baked baked, Vector3 centre)
    {
        var spin = new Dictionary<float, float>();
        var roll = new Dictionary<float, float>();
        foreach (var (mesh, at) in baked.Parts)
        {
            foreach (uint p in mesh.OpaqueVertices)
            {
                // Each packed vertex keeps x, y and z in 6 bits apiece at bits 0, 6 and 12. Six
                // bits hold 0..63, which covers a chunk's corner range of 0..32.
                Vector3 q = new(p & 63u, (p >> 6) & 63u, (p >> 12) & 63u);
                q += at - centre;
                float horizontal = q.X * q.X + q.Z * q.Z;
                float planted = q.Y * q.Y + q.Z * q.Z;
                // Only the largest squared horizontal reach is kept for each height. The square
                // root is taken once per key later, in Profile.
                spin[q.Y] = spin.TryGetValue(q.Y, out float a) && a > horizontal ? a : horizontal;
                // Keyed by negated X, so the ascending sort in Profile runs the roll profile from
                // +X towards −X.
                roll[-q.X] = roll.TryGetValue(-q.X, out float b) && b > planted ? b : planted;
            }
        }

        var spinProfile = Profile(spin);
        var rollProfile = Profile(roll);
        if (spinProfile.Length == 0)
        {
            // Reached when the parts carry no opaque vertices, even though blocks were counted as
            // filled.
            return (0, 0, Array.Empty<(float, float)>(), Array.Empty<(float, float)>());
        }

        return (spinProfile.Max(e => e.Item2), rollProfile.Max(e => e.Item2), spinProfile, rollProfile);
    }

    // The SHAPE of what is carried, not its bounding box.
    private static Vector3[] MeasureSolid(Baked baked, Vector3 pivot)
    {
        var cells = new HashSet<Vector3>();
        foreach (var (mesh, at) in baked.Parts)
        {
            foreach (uint p in mesh.OpaqueVertices)
            {
                // Neighbouring faces share corners, so the set collapses duplicate vertices before
                // any hull work.
                cells.Add(new Vector3(p & 63u, (p >> 6) & 63u, (p >> 12) & 63u) + at - pivot);
            }
        }

        if (cells.Count == 0)
        {
            return null;
        }

        // First the hull of each row in plan.
        var candidates = new List<Vector3>();
        // Heights are whole numbers, so grouping on an exact float key is reliable.
        foreach (var row in cells.GroupBy(p => p.Y))
        {
            var belt = row.ToArray();
            var belted = new (float X, float Z)[belt.Length];
            for (int k = 0; k < belt.Length; k++)
            {
                belted[k] = (belt[k].X, belt[k].Z);
            }

            foreach (int i in Silhouette.HullOf(belted))
            {
                candidates.Add(belt[i]);
            }
        }

        // Then the candidates rolled about the vertical, keeping every point on any roll's hull.
        var keep = new SortedSet<int>();
        var swept = new (float Z, float Radius)[candidates.Count];
        for (int r = 0; r < SolidRolls; r++)
        {
            // Only half a turn is swept, because a roll and the same roll plus π project onto
            // mirrored lines with the same hull. With 24 rolls the step is 7.5°.
            float roll = r * MathF.PI / SolidRolls;
            float cosine = MathF.Cos(roll);
            float sine = MathF.Sin(roll);
            for (int k = 0; k < swept.Length; k++)
            {
                // Each candidate is projected onto the rolled horizontal direction, with its
                // height kept alongside.
                swept[k] = (candidates[k].Y, candidates[k].X * cosine + candidates[k].Z * sine);
            }

            foreach (int i in Silhouette.HullOf(swept))
            {
                keep.Add(i);
            }
        }

        // The SortedSet drops indices that turned up on several rolls' hulls and keeps candidate
        // order stable.
        return keep.Select(i => candidates[i]).ToArray();
    }

    private static (float Radial, float Y)[] MeasureHull(Baked baked, Vector3 pivot)
    {
        var pool = new HashSet<(float, float)>();
        foreach (var (mesh, at) in baked.Parts)
        {
            foreach (uint p in mesh.OpaqueVertices)
            {
                pool.Add(((p & 63u) + at.X - pivot.X, ((p >> 6) & 63u) + at.Y - pivot.Y));
            }
        }

        if (pool.Count == 0)
        {
            return null;
        }

        // The monotone chain needs the points sorted by the first coordinate, then the second.
        var cells = pool.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();

        // Monotone chain.
        if (cells.Count < 3)
        {
            // With fewer than three distinct points there is no turn to test, so the points are
            // returned as sorted, swapped into the same order used below.
            return cells.Select(p => (p.Item2, p.Item1)).ToArray();
        }

        var hull = new List<(float, float)>();
        foreach (var p in cells)
        {
            // A cross product of zero or less also drops collinear points, so only corners stay on
            // the hull.
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(p);
        }

        // The upper chain may pop back only to its own start. Without this floor it would eat into
        // the finished lower chain.
        int floor = hull.Count + 1;
        for (int i = cells.Count - 2; i >= 0; i--)
        {
            while (hull.Count >= floor && Cross(hull[hull.Count - 2], hull[hull.Count - 1], cells[i]) <= 0f)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(cells[i]);
        }

        // The final point repeats the first cell, which both chains share.
        hull.RemoveAt(hull.Count - 1);
        return hull.Select(p => (p.Item2, p.Item1)).ToArray();
    }

    /// <summary>
    /// The item's head: the bounds of every vertex at least a quarter of the model's height
    /// away from the pivot's vertical axis, widened to reach that axis. Null when no vertex
    /// is that far out.
    /// </summary>
    private static (Vector3? Low, Vector3? High) MeasureHead(Baked baked, Vector3 pivot, Vector3 low, Vector3 high)
    {
        // The radius is a quarter of the filled height. For a height of 24 it is 6 units from the
        // axis.
        float about = 0.25f * (high.Y - low.Y);
        var headLow = new Vector3(float.MaxValue);
        var headHigh = new Vector3(float.MinValue);
        bool held = false;
        foreach (var (mesh, at) in baked.Parts)
        {
            foreach (uint p in mesh.OpaqueVertices)
            {
                Vector3 q = new(p & 63u, (p >> 6) & 63u, (p >> 12) & 63u);
                q += at;
                // When the filled height is zero or less, every vertex is skipped, so the head
                // comes back null.
                if (MathF.Sqrt((q.X - pivot.X) * (q.X - pivot.X) + (q.Z - pivot.Z) * (q.Z - pivot.Z)) < about || about <= 0f)
                {
                    continue;
                }

                headLow = Vector3.Min(headLow, q);
                headHigh = Vector3.Max(headHigh, q);
                held = true;
            }
        }

        if (!held)
        {
            return (null, null);
        }

        // A design may put nothing at the axis itself — then grip and head coincide on it.
        headLow = Vector3.Min(headLow, new Vector3(pivot.X, headLow.Y, pivot.Z));
        headHigh = Vector3.Max(headHigh, new Vector3(pivot.X, headHigh.Y, pivot.Z));
        return (headLow, headHigh);
    }

    public Vector3 FilledLow { get; }

    public Vector3 FilledHigh { get; }

    /// <summary>The baked geometry, kept only by a headless model.</summary>
    internal Baked Mesh { get; }

    /// <summary>The model's measurements, for placing it as a held item.</summary>
    public ItemFrame Frame => new(
        LocalPivot, Scale, WorldHeight,
        FilledLow, FilledHigh,
        _headLow, _headHigh, _hull, _solid);

    /// <summary>
    /// Translate by the negative pivot (so the grip lands on the hand), scale, then rotate
    /// about the world-up.
    /// </summary>
    public Matrix4x4 Transform(float facing, float extraScale = 1f) =>
        Matrix4x4.CreateTranslation(-LocalPivot) * Matrix4x4.CreateScale(Scale * extraScale) * Matrix4x4.CreateRotationY(-facing);

    /// <summary>Draws the model positioned at <paramref name="worldPosition"/>.</summary>
    public void Draw(ShaderProgram shader, Vector3 worldPosition, float facing, float extraScale = 1f)
    {
        DrawWithMatrix(shader, worldPosition, Transform(facing, extraScale));
    }

    /// <summary>Whether the model is drawn with the gear shine.</summary>
    public bool Shines { get; set; }

    public WeaponMotion Motion { get; init; }

    public void DrawWithMatrix(ShaderProgram shader, Vector3 worldPosition, Matrix4x4 model)
    {
        // The observer runs even when nothing is uploaded, so headless models are still seen.
        DrawObserver?.Invoke(this, worldPosition, model);
        if (_parts.Length == 0)
        {
            return;
        }

        shader.SetVector3("uChunkOrigin", worldPosition);
        if (Shines)
        {
            shader.SetFloat("uGearShine", GearShine.Strength);
        }

        // Part offsets are sent only when the motion's Bind reports it is active.
        bool carried = Motion?.Bind(shader, WeaponRest.Now()) ?? false;
        foreach (var (mesh, at) in _parts)
        {
            // The part offset is applied in model units, before the shared transform. Parts at the
            // origin reuse the matrix as it is.
            shader.SetMatrix("uModel", at == Vector3.Zero ? model : Matrix4x4.CreateTranslation(at) * model);
            if (carried)
            {
                shader.SetVector3("uFxPart", at);
            }

            mesh.Draw();
        }

        // The shine is reset so the next thing drawn with this shader does not shine.
        if (Shines)
        {
            shader.SetFloat("uGearShine", 0);
        }

        if (Motion != null)
        {
            WeaponMotion.Unbind(shader);
        }
    }

    public void Dispose()
    {
        foreach (var part in _parts)
        {
            part.Part.Dispose();
        }
    }

    /// <summary>The frame's centering and scaling.</summary>
    public Matrix4x4 CentreAndScale(float extraScale = 1f) =>
        Frame.CentreAndScale(extraScale);

    /// <summary>
    /// The same centering and scaling, but about the centre of the filled box instead of the pivot.
    /// </summary>
    public Matrix4x4 CentreSolidAndScale(float extraScale = 1f) =>
        Matrix4x4.CreateTranslation(-FilledCentre) * Matrix4x4.CreateScale(Scale * extraScale);

    /// <summary>
    /// The placement that FITS the whole model in a cube of the given world size.
    /// </summary>
    public Matrix4x4 FitInBox(float worldSize)
    {
        // A zero span would divide by zero, so an empty model falls back to the pivot placement.
        if (FilledSpan <= 0f)
        {
            return CentreAndScale();
        }

        // The largest side is fitted to the cube. A span of 20 in a 0.5 cube gives a scale of
        // 0.025.
        return Matrix4x4.CreateTranslation(-FilledCentre) * Matrix4x4.CreateScale(worldSize / FilledSpan);
    }

    /// <summary>Fills the axis-aligned block [x0..x1] × [y0..y1] × [z0..z1] with one type (inclusive, clipped to the grid).</summary>
    public static void Box(Chunk chunk, int x0, int x1, int y0, int y1, int z0, int z1, BlockType type)
    {
        // The bounds are inclusive and clamped to 0..31, so coordinates outside the grid are
        // ignored.
        for (int y = Math.Max(0, y0); y <= Math.Min(31, y1); y++)
        {
            for (int z = Math.Max(0, z0); z <= Math.Min(31, z1); z++)
            {
                for (int x = Math.Max(0, x0); x <= Math.Min(31, x1); x++)
                {
                    chunk.Raw[Chunk.Index(x, y, z)] = type;
                }
            }
        }
    }

    /// <summary>
    /// Fills a solid ellipsoid centred at (cx,cy,cz) with semi-axes (rx,ry,rz), clipped to the grid.
    /// </summary>
    public static void Ellipsoid(Chunk chunk, int cx, int cy, int cz, int rx, int ry, int rz, BlockType type)
    {
        for (int y = -ry; y <= ry; y++)
        {
            for (int z = -rz; z <= rz; z++)
            {
                for (int x = -rx; x <= rx; x++)
                {
                    if ((float)(x * x) / (rx * rx) + (float)(y * y) / (ry * ry) + (float)(z * z) / (rz * rz) > 1f)
                    {
                        continue;
                    }

                    int px = cx + x, py = cy + y, pz = cz + z;
                    // Casting to uint turns negative coordinates into large values, so one
                    // comparison rejects both sides of 0..31.
                    if ((uint)px < 32u && (uint)py < 32u && (uint)pz < 32u)
                    {
                        chunk.Raw[Chunk.Index(px, py, pz)] = type;
                    }
                }
            }
        }
    }

    /// <summary>
    /// This matches LocalPivot for a single-chunk model: the middle of 32 in X and Z, at Y 0.
    /// </summary>
    public static readonly Vector3 Pivot = new(16f, 0f, 16f);

    /// <summary>
    /// The entries come back sorted by key, with the stored squared reach turned into a distance.
    /// </summary>
    internal static (float, float)[] Profile(Dictionary<float, float> squared) =>
        squared.OrderBy(e => e.Key).Select(e => (e.Key, MathF.Sqrt(e.Value))).ToArray();

    /// <summary>The cross product of <c>OA</c> and <c>OB</c>: positive when OAB turns anticlockwise.</summary>
    internal static float Cross((float, float) o, (float, float) a, (float, float) b) =>
        (a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (a.Item2 - o.Item2) * (b.Item1 - o.Item1);

    /// <summary>A model's generated geometry and filled bounds, ready to upload.</summary>
    public sealed class Baked
    {
        /// <summary>How many chunks wide this is. Needed to place the pivot: the middle of the
        /// model's X and Z extent.</summary>
        internal int ChunksX;
        internal int ChunksZ;

        internal Vector3 Low, High;

        internal bool Any;

        internal bool CarriesPayload;

        /// <summary>The meshes alone, with the offsets dropped.</summary>
        internal IEnumerable<MeshData> Meshes => Parts.Select(p => p.Mesh);
        internal IEnumerable<(MeshData Mesh, Vector3 At)> PlacedMeshes => Parts;
        /// <summary>
        /// The chunks that produced a mesh, each with its offset in model units. Empty chunks are
        /// absent.
        /// </summary>
        internal (MeshData Mesh, Vector3 At)[] Parts = Array.Empty<(MeshData, Vector3)>();
    }
}
