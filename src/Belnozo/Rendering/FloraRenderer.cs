using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Flora;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Four passes, one geometry kept on the GPU.
///
/// Near pieces are tessellated on the CPU — <see cref="FloraMesher"/> builds a mesh per
/// variant. Each variant is its own VAO reading the pass's instance block, so drawing is a
/// handful of instanced calls and no per-instance uniform reads.
///
/// Far pieces never are. The per-instance data is identical for the two bands, so the far band
/// is drawn from the very same instance block with one instanced draw of a single card, which
/// the shader textures from an atlas of each piece's side views.
/// </summary>
public sealed partial class FloraRenderer : IDisposable
{
    private sealed class PieceMesh
    {
        public readonly uint Vao, Vbo, Ebo;
        public readonly int IndexCount;

        public PieceMesh(uint vao, uint vbo, uint ebo, int indexCount)
        {
            Vao = vao;
            Vbo = vbo;
            Ebo = ebo;
            IndexCount = indexCount;
        }
    }

    /// <summary>A growable run of instances, reused frame to frame.</summary>
    private sealed class Bucket
    {
        public int Count;
        public FloraInstance[] Items = new FloraInstance[16];

        public ReadOnlySpan<FloraInstance> Span => Items.AsSpan(0, Count);

        public void Add(in FloraInstance instance)
        {
            if (Count == Items.Length)
                Array.Resize(ref Items, Items.Length * 2);
            Items[Count++] = instance;
        }

        public void AddRange(ReadOnlySpan<FloraInstance> instances)
        {
            if (Count + instances.Length > Items.Length)
                Array.Resize(ref Items, Math.Max(Items.Length * 2, Count + instances.Length));
            instances.CopyTo(Items.AsSpan(Count));
            Count += instances.Length;
        }
    }

    public ShaderProgram PieceProgram { get; }
    public ShaderProgram ImpostorProgram { get; }
    public ShaderProgram PieceDepthProgram { get; }
    public ShaderProgram ImpostorDepthProgram { get; }

    /// <summary>The kinds the far cards are drawn for.</summary>
    public int CardMask { get; private set; }

    public int Instances { get; private set; }
    public int FarInstances { get; private set; }

    public int DrawCalls { get; private set; }
    public long Triangles { get; private set; }

    private const int InstanceBytes = 20;

    public const int PiecesUnit = 5;
    public const int AtlasUnit = 6;
    public const int TreadUnit = 7;

    /// <summary>Width of the lookup table — one kind per column of the texture.</summary>
    public const int TableRowPieces = 256;

    private const int AtlasMaxWidth = 1024;

    private static readonly Vector3 ReachLow = new(1f, 0f, 1f);
    private static readonly Vector3 ReachHigh = new(1f, 3f, 1f);

    private readonly GL _gl;
    private readonly PieceMesh?[] _meshes;
    private readonly PieceMesh? _impostor;
    private readonly FloraPiece[] _pieces;

    /// <summary>Per-instance data for the two bands; sized by the most instances either shows.</summary>
    private sealed class Pass
    {
        public readonly uint Vbo;
        public int Capacity;

        /// <summary>Instances bucketed by piece, near pieces only — what this pass draws as pieces.</summary>
        public readonly Bucket[] Near;

        /// <summary>The packed instances: the near runs first, the far run after them.</summary>
        public FloraInstance[] Frame = System.Array.Empty<FloraInstance>();

        public int FarStart;
        public int FarCount;
        public int NearCount;

        public readonly Bucket Far = new();
        public readonly List<(int Piece, int Start, int Count)> Runs = new(128);

        public Pass(GL gl, int pieces)
        {
            Vbo = gl.GenBuffer();
            Near = new Bucket[pieces];
            for (var piece = 0; piece < pieces; piece++)
                Near[piece] = new Bucket();
        }
    }

    private readonly Pass _main;
    private readonly Pass _shadow;

    private readonly uint _piecesTexture;
    private readonly uint _atlasTexture;
    private readonly uint _treadTexture;
    private readonly int _slotWidth;

    public FloraTread Tread { get; } = new FloraTread();

    private void UploadTread()
    {
        // Only changed texels are uploaded; a wipe re-sends the full 128 by 128 RGBA float texture
        // instead of single texels.
        if (!Tread.Wiped && Tread.Changed.Count == 0) return;
        _gl.ActiveTexture(TextureUnit.Texture0 + TreadUnit);
        _gl.BindTexture(TextureTarget.Texture2D, _treadTexture);
        // Single-texel float uploads do not need 4-byte row alignment, but the setting is put back
        // to 4 afterwards because other uploads rely on the default.
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        unsafe
        {
            fixed (float* t = &Tread.Texels.GetPinnableReference())
            {
                if (Tread.Wiped)
                    _gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, 128, 128, PixelFormat.Rgba, PixelType.Float, t);
                else foreach (var (tx, ty) in Tread.Changed)
                    _gl.TexSubImage2D(TextureTarget.Texture2D, 0, tx, ty, 1, 1, PixelFormat.Rgba, PixelType.Float, t + (ty * 128 + tx) * 4);
            }
        }
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        _gl.ActiveTexture(TextureUnit.Texture0);
        // Clearing the changes after upload keeps the same texels from being sent again next
        // frame.
        Tread.TakeChanged();
    }

    public FloraRenderer(GL gl, string shaders, FloraLibrary library)
    {
        _gl = gl;
        var vert = Path.Combine(shaders, "voxel.vert");
        var frag = Path.Combine(shaders, "voxel.frag");
        var depthVert = Path.Combine(shaders, "shadow.vert");
        var depthFrag = Path.Combine(shaders, "shadow.frag");

        var materials = new[]
        {
            $"FLORA_MAT_PRIMARY {48}u",
            $"FLORA_MAT_SECONDARY {49}u",
            $"FLORA_MAT_ACCENT {50}u",
        };
        PieceProgram = new ShaderProgram(gl, vert, frag, ["FOLIAGE", .. materials]);
        ImpostorProgram = new ShaderProgram(gl, vert, frag, ["FOLIAGE", "IMPOSTOR", .. materials]);
        PieceDepthProgram = new ShaderProgram(gl, depthVert, depthFrag, ["FOLIAGE"]);
        ImpostorDepthProgram = new ShaderProgram(gl, depthVert, depthFrag, ["FOLIAGE", "IMPOSTOR"]);

        foreach (var set in library.ColourSets)
        {
            // Each colour set takes three consecutive slots, primary, secondary and accent; the
            // 96-slot array holds set indices 0 to 31 only.
            _colourSets[set.Index * 3] = set.Primary;
            _colourSets[set.Index * 3 + 1] = set.Secondary;
            _colourSets[set.Index * 3 + 2] = set.Accent;
        }

        // At most 4096 variants are kept; pieces past that are ignored, and Select skips runs
        // whose piece index is out of range.
        var variants = Math.Min(library.Pieces.Count, 4096);
        _pieces = library.Pieces.Take(variants).ToArray();
        _main = new Pass(gl, variants);
        _shadow = new Pass(gl, variants);

        _meshes = new PieceMesh[variants];
        var impostors = new FloraImpostor[variants];
        for (var id = 0; id < variants; id++)
        {
            _meshes[id] = Upload(FloraMesher.Build(_pieces[id]));
            impostors[id] = FloraMesher.Impostor(_pieces[id]);
            // The library kinds bitmask also limits the mask in Prepare, so a kind with no pieces
            // is never asked for.
            _libraryKinds |= 1 << (int)_pieces[id].Category;
        }
        _impostor = variants > 0 ? Upload(FloraMesher.ImpostorMesh()) : null;
        (_atlasTexture, _slotWidth, var origins) = BuildAtlas(impostors);
        _piecesTexture = BuildTable(impostors, origins);
        _treadTexture = UploadTexture(TreadUnit, Tread.Texels.ToArray(), 128, 128,
            InternalFormat.Rgba32f, PixelFormat.Rgba, PixelType.Float);
        // The constructor uploads the whole texture already, so pending changes are dropped to
        // avoid re-sending them on the first frame.
        Tread.TakeChanged();
    }

    /// <summary>Uploads a piece's mesh and points its instance attributes at the main pass; null when it has no triangles.</summary>
    private unsafe PieceMesh Upload(FloraMesh mesh)
    {
        // A mesh with no indices gets no VAO; its slot stays null, and Stream and DrawRuns skip
        // any piece whose mesh is null.
        if (mesh.Indices.Length == 0) return null!;
        var vao = _gl.GenVertexArray();
        _gl.BindVertexArray(vao);
        var vbo = _gl.GenBuffer();
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        _gl.BufferData<uint>(BufferTargetARB.ArrayBuffer, mesh.Vertices, BufferUsageARB.StaticDraw);
        // The attribute indices are the piece shader's, and must not drift from it — the
        // depth shader reads the same block on the same slots.
        GpuMesh.ConfigureAttributes(_gl, vbo, 0);

        // The instance attributes read whatever buffer is bound to ArrayBuffer when they are
        // pointed; the main pass's buffer is bound here, and PointInstances re-points them before
        // every draw so the shadow pass can use the same VAO.
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _main.Vbo);
        _gl.EnableVertexAttribArray(2);
        // Integer attributes use VertexAttribIPointer so the shader receives ints rather than
        // converted floats; divisor 1 advances them once per instance, not per vertex.
        _gl.VertexAttribIPointer(2, 4, VertexAttribIType.Int, InstanceBytes, (void*)0);
        _gl.VertexAttribDivisor(2, 1);
        _gl.EnableVertexAttribArray(3);
        _gl.VertexAttribIPointer(3, 1, VertexAttribIType.UnsignedInt, InstanceBytes, (void*)16);
        _gl.VertexAttribDivisor(3, 1);

        var ebo = _gl.GenBuffer();
        _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, ebo);
        _gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, mesh.Indices, BufferUsageARB.StaticDraw);
        _gl.BindVertexArray(0);
        return new PieceMesh(vao, vbo, ebo, mesh.Indices.Length);
    }

    /// <summary>
    /// The far band's atlas: each variant's four side views, side by side in slots as wide as the
    /// widest view, and variants packed in rows capped at <see cref="AtlasMaxWidth"/> texels.
    /// </summary>
    private (uint Texture, int SlotWidth, (int X, int Y)[] Origins) BuildAtlas(FloraImpostor[] impostors)
    {
        var maxW = 1;
        var maxH = 1;
        foreach (var imp in impostors)
        {
            // Views 0 and 2 are taken as the slot width; the shader reads slots at uFloraSlotWidth
            // steps, so the atlas layout must match it.
            maxW = Math.Max(maxW, Math.Max(imp.Width(0), imp.Width(2)));
            maxH = Math.Max(maxH, imp.Height);
        }
        // Each variant takes four slots of the widest view's width. With maxW 40, a row holds 1024
        // / 160 = 6 variants, and 20 variants need 4 rows.
        var perRow = Math.Max(1, AtlasMaxWidth / (4 * maxW));
        var rows = Math.Max(1, (impostors.Length + perRow - 1) / perRow);
        var width = perRow * 4 * maxW;
        var height = rows * maxH;

        var texels = new ushort[width * height];
        var origins = new (int X, int Y)[impostors.Length];
        for (var i = 0; i < impostors.Length; i++)
        {
            var imp = impostors[i];
            var ox = i % perRow * 4 * maxW;
            var oy = i / perRow * maxH;
            origins[i] = (ox, oy);

            for (var v = 0; v < 4; v++)
            {
                var w = imp.Width(v);
                for (var y = 0; y < imp.Height; y++)
                    for (var x = 0; x < w; x++)
                        texels[ox + v * maxW + x + (oy + y) * width] = imp.Views[v][x + y * w];
            }
        }
        return (UploadTexture(AtlasUnit, texels, width, height,
            InternalFormat.R16ui, PixelFormat.RedInteger, PixelType.UnsignedShort), maxW, origins);
    }

    /// <summary>
    /// One record per variant, three texels per record: the impostor's bounds, its height, grain
    /// and planes, then its atlas origin, category, shadow flag and sway.
    /// </summary>
    private uint BuildTable(FloraImpostor[] impostors, (int X, int Y)[] origins)
    {
        var rows = Math.Max(1, (_pieces.Length + TableRowPieces - 1) / TableRowPieces);
        const int rowTexels = TableRowPieces * 3;
        var data = new int[rowTexels * rows * 4];
        for (var piece = 0; piece < _pieces.Length; piece++)
        {
            var p = _pieces[piece];
            var imp = impostors[piece];
            // Records are three texels wide, 256 per texture row: piece 300 starts at texel (300 %
            // 256) * 3 + 1 * 768 = 900.
            var texel = piece % TableRowPieces * 3 + piece / TableRowPieces * rowTexels;
            void Put(int t, int x, int y, int z, int w)
            {
                var i = (texel + t) * 4;
                data[i] = x;
                data[i + 1] = y;
                data[i + 2] = z;
                data[i + 3] = w;
            }
            Put(0, imp.LowX, imp.HighX, imp.LowZ, imp.HighZ);
            // Height is at least 1, so a shader dividing by it never sees zero.
            Put(1, Math.Max(1, imp.Height), p.Grain, imp.PlaneX, imp.PlaneZ);
            // Category takes the low 4 bits and the shadow flag bit 4, so categories must stay
            // below 16. Sway is stored in thousandths as an int: 0.25 becomes 250.
            Put(2, origins[piece].X, origins[piece].Y, (int)p.Category & 0xF | (p.CastsShadow ? 0x10 : 0), (int)MathF.Round(p.Sway * 1000));
        }
        return UploadTexture(PiecesUnit, data, rowTexels, rows, InternalFormat.Rgba32i, PixelFormat.RgbaInteger, PixelType.Int);
    }

    private unsafe uint UploadTexture<T>(int unit, T[] data, int width, int height,
        InternalFormat internalFormat, PixelFormat format, PixelType type) where T : unmanaged
    {
        var texture = _gl.GenTexture();
        _gl.ActiveTexture(TextureUnit.Texture0 + unit);
        _gl.BindTexture(TextureTarget.Texture2D, texture);
        // Alignment 1 lets rows of any byte width upload, like R16ui rows of odd width; it is
        // reset to the default of 4 afterwards.
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
        fixed (T* p = data)
            _gl.TexImage2D(TextureTarget.Texture2D, 0, internalFormat,
                (uint)width, (uint)height, 0, format, type, p);
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        // Nearest filtering and clamped edges: these are integer textures read as exact lookups,
        // and integer formats cannot be linearly filtered.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        _gl.ActiveTexture(TextureUnit.Texture0);
        return texture;
    }

    public Vector4 Trail { get; set; }
    public Vector2 TrailSize { get; set; }
    public Vector4 Clearing { get; set; }

    public void Prepare(World.VoxelWorld world, Camera camera, GraphicsConfig graphics, Vector2 windMetresPerSecond, float time)
    {
        _time = time;
        _swayOn = graphics.FlowersSway ? 1f : 0f;
        UploadTread();
        _eye = camera.Position;
        _mask = graphics.FloraMask & _libraryKinds;
        // Clutter never gets a far card.
        CardMask = _mask & ~(1 << (int)FloraCategory.Clutter);
        var wind = windMetresPerSecond.Length();
        // Below 0.01 m/s the wind has no usable direction, so a fixed unit vector (0.8, 0.6)
        // stands in and sway keeps a heading.
        var direction = wind > 0.01f ? windMetresPerSecond / wind : new Vector2(0.8f, 0.6f);
        const float restingSeconds = 24f;
        // Sweep time grows with wind speed, clamped to 3.2 to 11 seconds: at 5 m/s it is 3.2 +
        // 3.15 = 6.35 s, giving a wind vector of length 6.35 / 24, about 0.26.
        var sweptSeconds = Math.Clamp(3.2f + 0.63f * wind, 3.2f, 11f);
        _wind = direction * (sweptSeconds / restingSeconds);

        var near = WorldScale.ToVoxels(Math.Clamp(graphics.FloraDetailMetres, 0f, 200f));
        var far = near + WorldScale.ToVoxels(MathF.Max(0f, graphics.FloraBandMetres));
        _tier = FloraTier.Around(_eye, near, far);
        _clutterReach = (_mask & (1 << (int)FloraCategory.Clutter)) != 0
            ? WorldScale.ToVoxels(MathF.Max(0f, graphics.ClutterDistanceMetres)) : 0f;
        _clutterFade = MathF.Max(0.5f, WorldScale.ToVoxels(graphics.FloraFadeMetres));

        Instances = FarInstances = 0;
        // With nothing to draw, only the main pass is cleared; DrawDepth makes the same check and
        // returns before touching the shadow pass.
        if (_mask == 0 || _pieces.Length == 0)
        {
            Clear(_main);
            return;
        }

        world.CollectFlora(_chunks);
        camera.UpdateFrustum();
        Select(_main, castersOnly: false, camera, default, default);
        Stream(_main);
        Instances = _main.NearCount + _main.FarCount;
        FarInstances = _main.FarCount;
    }

    /// <summary>
    /// The clutter of a run that straddles the clutter reach: only the instances inside it are
    /// kept, and the shader fades those in the last stretch before it.
    /// </summary>
    private void AddClutter(Bucket bucket, ReadOnlySpan<FloraInstance> instances)
    {
        var reachSq = _clutterReach * _clutterReach;
        foreach (ref readonly var instance in instances)
        {
            var dx = instance.X + 0.5f - _eye.X;
            var dy = instance.Y + 0.5f - _eye.Y;
            var dz = instance.Z + 0.5f - _eye.Z;
            if (dx * dx + dy * dy + dz * dz < reachSq)
                bucket.Add(instance);
        }
    }

    private static void Clear(Pass pass)
    {
        pass.Runs.Clear();
        pass.FarCount = pass.NearCount = 0;
    }

    private readonly List<FloraChunk> _chunks = new(1024);
    private int _mask;
    private float _time;
    private float _swayOn;
    private float _clutterReach;
    private float _clutterFade;
    private Vector2 _wind;
    private FloraTier _tier;
    private Vector3 _eye;
    private readonly int _libraryKinds;

    /// <summary>
    /// The colour sets — 3 vec3s per set in the order the shader reads them, copied out of the
    /// library once.
    /// </summary>
    private readonly Vector3[] _colourSets = new Vector3[96];

    /// <summary>
    /// Buckets the gathered chunks by distance band. <paramref name="camera"/> is null on the
    /// shadow pass, which gathers by the light box instead.
    /// </summary>
    private void Select(Pass pass, bool castersOnly, Camera? camera, Vector3 boxMin, Vector3 boxMax)
    {
        foreach (var bucket in pass.Near)
            bucket.Count = 0;
        pass.Far.Count = 0;

        var nonClutter = _libraryKinds & ~(1 << (int)FloraCategory.Clutter);
        // With every non-clutter kind drawn, the eye pass can take each chunk's stamped far list whole.
        var everything = !castersOnly && (_mask & nonClutter) == nonClutter;

        foreach (var chunk in _chunks)
        {
            var ox = new Vector3(chunk.OriginX, chunk.OriginY, chunk.OriginZ);
            // Contained instances sit inside the chunk's own volume; only reach spans past it.
            var lo = ox - ReachLow;
            // Chunks are 32 voxels on a side; ReachLow and ReachHigh widen the box by 1 sideways
            // and up to 3 above, for instances that extend past the chunk.
            var hi = (ox + new Vector3(32f)) + ReachHigh;
            var outside = camera != null
                ? !camera.IsBoxVisible(lo, hi)
                : hi.X < boxMin.X || lo.X > boxMax.X || hi.Y < boxMin.Y || lo.Y > boxMax.Y || hi.Z < boxMin.Z || lo.Z > boxMax.Z;
            if (outside)
                continue;

            var (minSq, maxSq) = _tier.Reach(
                chunk.OriginX, chunk.OriginY, chunk.OriginZ,
                chunk.OriginX + 32 - 1,
                chunk.OriginY + 32 - 1,
                chunk.OriginZ + 32 - 1);

            var allNear = maxSq <= _tier.NearSq;
            var allFar = minSq >= _tier.FarSq;

            // When every non-clutter kind is drawn, the chunk's precomputed stamped list is taken
            // whole for the far band, and the per-run far add below is skipped. The shader then
            // decides per instance whether a card shows, using uFloraNearSq and uFloraFarSq.
            if (!allNear && everything)
                pass.Far.AddRange(chunk.Stamped);
            // Subtracting 1 block keeps a chunk whose nearest corner sits just past the reach
            // counted as in.
            var nearestBlocks = MathF.Sqrt(minSq) - 1f;
            var clutterIn = _clutterReach > 0 && nearestBlocks < _clutterReach;
            var clutterDeep = clutterIn && MathF.Sqrt(maxSq) + 2f
                < _clutterReach - _clutterFade;
            // A chunk wholly in the far band, with no clutter within reach, needs no per-run work
            // once its stamped list has been taken.
            if ((allFar && !clutterIn) && everything) continue;

            foreach (var run in chunk.Runs)
            {
                if ((_mask & (1 << (int)run.Category)) == 0) continue;
                if (run.Piece >= _pieces.Length) continue;
                if (castersOnly && !_pieces[run.Piece].CastsShadow) continue;

                var span = chunk.Instances.AsSpan(run.Start, run.Count);
                // Runs that never get a card (clutter) are drawn as meshes only within the clutter
                // reach. Fully inside the reach, minus fade and a 2-block margin, they are added
                // whole; in the fade zone AddClutter filters them.
                if (!run.ReplacesCard)
                {
                    if (clutterDeep) pass.Near[run.Piece].AddRange(span);
                    else if (clutterIn) AddClutter(pass.Near[run.Piece], span);
                    continue;
                }

                // In every other case the far band collects instances run by run, so kinds masked
                // off or non-casters never reach the card draw.
                if (!allNear && !everything) pass.Far.AddRange(span);
                if (allFar) continue;
                var bucket = pass.Near[run.Piece];
                if (allNear) bucket.AddRange(span);
                else foreach (ref readonly var instance in span)
                        if (_tier.ShowsPiece(instance.X, instance.Y, instance.Z))
                            bucket.Add(instance);
            }
        }
    }

    /// <summary>
    /// Packs the selection into the pass's instance buffer: near pieces one run per piece, then
    /// the far pieces as one contiguous run after them, drawn as a single instanced card. Both
    /// passes rebuild from scratch every frame.
    /// </summary>
    private unsafe void Stream(Pass pass)
    {
        pass.Runs.Clear();
        var total = pass.Far.Count;
        foreach (var bucket in pass.Near) total += bucket.Count;
        pass.NearCount = pass.FarCount = 0;
        if (total == 0) return;
        // The frame array only grows, doubling at least, so a steady count does no allocation per
        // frame.
        if (pass.Frame.Length < total)
            pass.Frame = new FloraInstance[Math.Max(total, pass.Frame.Length * 2)];

        var cursor = 0;
        for (var id = 0; id < pass.Near.Length; id++)
        {
            var bucket = pass.Near[id];
            if (bucket.Count == 0 || _meshes[id] == null) continue;
            bucket.Span.CopyTo(pass.Frame.AsSpan(cursor));
            pass.Runs.Add((id, cursor, bucket.Count));
            cursor += bucket.Count;
        }
        pass.NearCount = cursor;
        pass.FarStart = cursor;

        // With no card mesh (no variants) the far run is dropped, so FarCount stays 0 and nothing
        // ever draws it.
        if (_impostor != null)
        {
            pass.Far.Span.CopyTo(pass.Frame.AsSpan(cursor));
            pass.FarCount = pass.Far.Count;
            cursor += pass.Far.Count;
        }

        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, pass.Vbo);
        // Sized to the high-water mark rather than the count.
        if (pass.Capacity < cursor) pass.Capacity = Math.Max(cursor, pass.Capacity * 2);
        // Re-specifying the whole store each frame before the sub-upload orphans the previous
        // contents, so the driver does not have to wait on draws still reading last frame's data.
        // Capacity doubles, so 100 then 150 instances grow the store to 200 and it stays there.
        _gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(pass.Capacity * InstanceBytes), null, BufferUsageARB.DynamicDraw);
        fixed (FloraInstance* p = pass.Frame)
            _gl.BufferSubData(BufferTargetARB.ArrayBuffer, 0, (nuint)(cursor * InstanceBytes), p);
    }

    /// <summary>
    /// Draws the eye pass. <paramref name="bindWorld"/> binds the world uniforms shared with the
    /// terrain; the flora-only bindings are set here by their owner.
    /// </summary>
    public void DrawMain(Action<ShaderProgram> bindWorld)
    {
        DrawCalls = 0;
        Triangles = 0;
        // The counters reset before the empty check, so the frame's stats read zero when nothing
        // is drawn.
        if (_main.NearCount + _main.FarCount == 0) return;
        BindTextures();
        if (_main.Runs.Count > 0)
        {
            bindWorld(PieceProgram);
            BindFlora(PieceProgram);
            PieceProgram.SetVector3Array("uFloraSets", _colourSets);
            PieceProgram.SetFloat("uFloraUpBias", 0.7f);
            DrawRuns(_main, counted: true);
        }

        if (_main.FarCount > 0)
        {
            bindWorld(ImpostorProgram);
            BindFlora(ImpostorProgram);
            BindImpostor(ImpostorProgram, castersOnly: false);
            ImpostorProgram.SetVector3Array("uFloraSets", _colourSets);
            ImpostorProgram.SetFloat("uFloraUpBias", 0.7f);
            DrawFar(_main, counted: true);
        }
    }

    /// <summary>Draws the shadow casters within a box around the focus.</summary>
    /// <param name="centre">The player's position in voxels.</param>
    /// <param name="radius">The shadow reach in voxels.</param>
    public void DrawDepth(Matrix4x4 lightViewProj, Vector3 centre, float radius)
    {
        if (_mask == 0 || _pieces.Length == 0) return;
        var lo = centre - new Vector3(radius);
        var hi = centre + new Vector3(radius);
        Select(_shadow, castersOnly: true, camera: null, lo, hi);
        Stream(_shadow);
        if (_shadow.NearCount + _shadow.FarCount == 0) return;
        BindTextures();
        if (_shadow.Runs.Count > 0)
        {
            PieceDepthProgram.Use();
            PieceDepthProgram.SetMatrix("uLightViewProj", lightViewProj);
            BindFlora(PieceDepthProgram);
            DrawRuns(_shadow, counted: false);
        }

        if (_shadow.FarCount > 0)
        {
            ImpostorDepthProgram.Use();
            ImpostorDepthProgram.SetMatrix("uLightViewProj", lightViewProj);
            BindFlora(ImpostorDepthProgram);
            BindImpostor(ImpostorDepthProgram, castersOnly: true);
            DrawFar(_shadow, counted: false);
        }
    }

    private void BindTextures()
    {
        _gl.ActiveTexture(TextureUnit.Texture0 + PiecesUnit);
        _gl.BindTexture(TextureTarget.Texture2D, _piecesTexture);
        _gl.ActiveTexture(TextureUnit.Texture0 + AtlasUnit);
        _gl.BindTexture(TextureTarget.Texture2D, _atlasTexture);
        _gl.ActiveTexture(TextureUnit.Texture0 + TreadUnit);
        _gl.BindTexture(TextureTarget.Texture2D, _treadTexture);
        _gl.ActiveTexture(TextureUnit.Texture0);
    }

    private void BindFlora(ShaderProgram program)
    {
        program.SetInt("uFloraPieces", PiecesUnit);
        program.SetFloat("uFloraTime", _time);
        program.SetFloat("uFloraSwayOn", _swayOn);
        program.SetVector2("uFloraWind", _wind);
        program.SetVector4("uFloraTrail", Trail);
        program.SetVector2("uFloraTrailSize", TrailSize);
        program.SetVector4("uFloraClearing", Clearing);
        program.SetInt("uFloraTread", TreadUnit);
    }

    private void BindImpostor(ShaderProgram program, bool castersOnly)
    {
        program.SetInt("uFloraAtlas", AtlasUnit);
        program.SetInt3("uFloraEye", _tier.EyeX, _tier.EyeY, _tier.EyeZ);
        program.SetInt("uFloraNearSq", _tier.NearSq);
        program.SetInt("uFloraFarSq", _tier.FarSq);
        program.SetInt("uFloraDrawn", CardMask);
        program.SetInt("uFloraCastersOnly", castersOnly ? 1 : 0);
        program.SetInt("uFloraSlotWidth", _slotWidth);
    }

    private unsafe void DrawRuns(Pass pass, bool counted)
    {
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, pass.Vbo);
        // Runs were built only for pieces with meshes, but the null check keeps the draw loop from
        // depending on that.
        foreach (var (id, start, count) in pass.Runs)
        {
            var mesh = _meshes[id];
            if (mesh == null) continue;
            _gl.BindVertexArray(mesh.Vao);
            PointInstances(start);
            _gl.DrawElementsInstanced(PrimitiveType.Triangles, (uint)mesh.IndexCount,
                DrawElementsType.UnsignedInt, null, (uint)count);
            if (counted)
            {
                DrawCalls++;
                // Triangles count index count divided by 3 per instance: a 36-index mesh drawn 10
                // times adds 120.
                Triangles += (long)(mesh.IndexCount / 3) * count;
            }
        }
        _gl.BindVertexArray(0);
    }

    private unsafe void DrawFar(Pass pass, bool counted)
    {
        var mesh = _impostor;
        if (mesh == null) return;
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, pass.Vbo);
        _gl.BindVertexArray(mesh.Vao);
        PointInstances(pass.FarStart);
        _gl.DrawElementsInstanced(PrimitiveType.Triangles, (uint)mesh.IndexCount,
            DrawElementsType.UnsignedInt, null, (uint)pass.FarCount);
        if (counted)
        {
            DrawCalls++;
            Triangles += (long)(mesh.IndexCount / 3) * pass.FarCount;
        }
        _gl.BindVertexArray(0);
    }

    /// <summary>
    /// The instance attributes take the buffer bound at the time they are pointed — each pass
    /// draws from its own, so each points them where it is about to read.
    /// </summary>
    private unsafe void PointInstances(int start)
    {
        // Offsets are in bytes: each instance is 20 bytes, four ints at 0 and one uint at 16, so
        // start 10 points attribute 2 at byte 200 and attribute 3 at byte 216. This must match the
        // layout set in Upload and the size of FloraInstance.
        _gl.VertexAttribIPointer(2, 4, VertexAttribIType.Int, InstanceBytes, (void*)(start * InstanceBytes));
        _gl.VertexAttribIPointer(3, 1, VertexAttribIType.UnsignedInt, InstanceBytes, (void*)(start * InstanceBytes + 16));
    }

    public void Dispose()
    {
        // The card mesh is added to the per-piece meshes so one loop frees both; it may be null
        // with no variants.
        foreach (var mesh in _meshes.Concat(new[] { _impostor }))
            if (mesh != null)
            {
                _gl.DeleteVertexArray(mesh.Vao);
                _gl.DeleteBuffer(mesh.Vbo);
                _gl.DeleteBuffer(mesh.Ebo);
            }
        _gl.DeleteBuffer(_main.Vbo);
        _gl.DeleteBuffer(_shadow.Vbo);
        _gl.DeleteTexture(_piecesTexture);
        _gl.DeleteTexture(_atlasTexture);
        _gl.DeleteTexture(_treadTexture);
        PieceProgram.Dispose();
        ImpostorProgram.Dispose();
        PieceDepthProgram.Dispose();
        ImpostorDepthProgram.Dispose();
    }
}
