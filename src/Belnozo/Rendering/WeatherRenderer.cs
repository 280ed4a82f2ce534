/*
 * Builds the weather's geometry on the CPU each frame and draws it from one shared vertex buffer.
 * Draw clears two batches and fills them from precipitation, the tornado funnel with its orbiting
 * cubes, debris and lightning. It then uploads the opaque batch at the buffer's start and the
 * translucent batch at a fixed vertex offset after it. The opaque part draws first with depth
 * writes and culling, the translucent part after it with blending and no depth writes. Ground haze
 * takes a separate path: PrepareGround rebuilds the grid and uploads its texture, and BindGround
 * exposes the result to other shaders.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>Draws the world's weather. One pipeline for every world, so each looks the same.</summary>
public sealed class WeatherRenderer : IDisposable
{
    /// <summary>
    /// Equals OpaqueVertices plus TranslucentVertices, because the translucent batch is uploaded
    /// and drawn starting at vertex OpaqueVertices.
    /// </summary>
    public const int MaxVertices = 98_304;
    /// <summary>The opaque part of the buffer: drops fallen into the funnel, debris, orbit cubes.</summary>
    public const int OpaqueVertices = 32_768;
    /// <summary>The translucent part: streaks, flakes, walls, ribbons, discs.</summary>
    public const int TranslucentVertices = 65_536;
    /// <summary>
    /// Time for one orbit cube to climb from the ground to the funnel top before it wraps back to
    /// the ground.
    /// </summary>
    public const float OrbitClimbSeconds = 9f;

    /// <summary>
    /// Layout per vertex: position xyz, colour rgba, then one fog weight, so the stride is 32
    /// bytes.
    /// </summary>
    private const int FloatsPerVertex = 8;
    private const int WallSegments = 8;

    /// <summary>How much each kind of geometry fogs: precipitation fully, the funnel partly,
    /// bolts not at all.</summary>
    private const float DropFog = 1f;
    private const float FunnelFog = 0.35f;
    private const float BoltFog = 0f;
    /// <summary>
    /// Extra turn in radians added per ring, which makes the wall spiral upward.
    /// </summary>
    private const float TwistPerRing = 0.06f;

    private readonly GL _gl;
    private readonly ShaderProgram _shader;
    private readonly uint _vao, _vbo;
    private readonly Batch _opaque;
    private readonly Batch _translucent;
    private readonly RoofCache _roofs = new();
    private readonly GroundHazeGrid _ground = new();
    private readonly GroundHazeTexture _groundTexture;
    /// <summary>
    /// Filled by PrecipCurtain.Emit with a head position and a motion vector for each drop to draw
    /// this frame.
    /// </summary>
    private readonly List<DrawnDrop> _drawn = new();

    private static readonly Vector4 RainColour = new(0.75f, 0.80f, 0.90f, 0.35f);
    private static readonly Vector4 SnowColour = new(0.96f, 0.97f, 1.00f, 0.90f);
    private static readonly Vector4 AcidCore = new(0.55f, 1.00f, 0.35f, 0.95f);
    private static readonly Vector4 AcidHalo = new(0.55f, 1.00f, 0.35f, 0.22f);
    private static readonly Vector3 WallColour = new(0.28f, 0.27f, 0.30f);
    private static readonly Vector3 BoltCore = new(0.85f, 0.90f, 1.00f);
    private static readonly Vector3 BoltHalo = new(0.55f, 0.65f, 1.00f);
    private static readonly Vector3 DiscColour = new(0.75f, 0.82f, 1.00f);

    public unsafe WeatherRenderer(GL gl, string shaderDirectory)
    {
        _gl = gl;
        _shader = new ShaderProgram(gl,
            Path.Combine(shaderDirectory, "weather.vert"),
            Path.Combine(shaderDirectory, "weather.frag"));

        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);
        _vbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // Reserves 98,304 × 32 bytes (3 MiB) with no initial data; each frame fills it through
        // BufferSubData.
        gl.BufferData(BufferTargetARB.ArrayBuffer,
            (nuint)(MaxVertices * FloatsPerVertex * sizeof(float)), null, BufferUsageARB.StreamDraw);

        // Attribute locations 0, 1 and 2 take position, colour and fog at byte offsets 0, 12 and
        // 28, so the vertex shader must declare its inputs at these locations.
        uint stride = FloatsPerVertex * sizeof(float);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, stride, (void*)12);
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 1, VertexAttribPointerType.Float, false, stride, (void*)28);
        gl.BindVertexArray(0);

        _opaque = new Batch(OpaqueVertices);
        _translucent = new Batch(TranslucentVertices);
        _groundTexture = new GroundHazeTexture(gl);
    }

    public RoofCache Roofs => _roofs;

    /// <summary>For agreement tests and for the debug view.</summary>
    public GroundHazeGrid Ground => _ground;

    public void Reset()
    {
        _roofs.Clear();
        _ground.Clear();
    }

    /// <summary>Regenerates the ground haze around the eye and uploads it.</summary>
    public void PrepareGround(Vector3 eye, Func<int, int, int> naturalHeight)
    {
        // Rebuilds the haze around the eye's horizontal position; the texture upload after it must
        // follow, or BindGround would expose the previous grid.
        _ground.Update(eye.X, eye.Z, naturalHeight, 92, 512);
        _groundTexture.Upload(_ground);
    }

    /// <summary>Lets terrain shaders read the finished haze.</summary>
    public void BindGround() => _groundTexture.Bind();

    public void Draw(Camera camera, WeatherFrame frame, IVoxelSource world,
        Vector3 fogColor, float fogStartVoxels, float fogEndVoxels)
    {
        WeatherConfig cfg = WeatherTuning.Current;

        _opaque.Clear();
        _translucent.Clear();

        EmitPrecipitation(camera, frame, world, cfg);
        EmitFunnel(frame, world, cfg);
        EmitDebris(frame);
        EmitBolts(camera, frame, cfg);

        // With nothing emitted, the method returns before any shader, buffer or GL state is
        // touched.
        if (_opaque.Vertices == 0 && _translucent.Vertices == 0) return;

        _shader.Use();
        _shader.SetMatrix("uViewProj", camera.ViewProjectionScene);
        _shader.SetVector3("uCameraPos", camera.Position);
        _shader.SetVector3("uFogColor", fogColor);
        _shader.SetFloat("uFogStart", fogStartVoxels);
        _shader.SetFloat("uFogEnd", fogEndVoxels);

        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // Orphan before uploading, or the driver waits for last frame's copy.
        GlStream.Orphan(_gl, BufferTargetARB.ArrayBuffer, MaxVertices * FloatsPerVertex * sizeof(float));
        Upload(_opaque, 0);
        // Translucent data goes at vertex 32,768, a byte offset of 32,768 × 32 = 1,048,576, so
        // even a full opaque batch cannot overwrite it.
        Upload(_translucent, OpaqueVertices);

        EndOpaque();
        EndTranslucent();
        _gl.BindVertexArray(0);
    }

    private void EndOpaque()
    {
        // Depth writes are on here, so the later translucent pass is hidden behind opaque cubes
        // but never occludes them.
        if (_opaque.Vertices == 0) return;
        _gl.Enable(EnableCap.DepthTest);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
        _gl.Enable(EnableCap.CullFace);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)_opaque.Vertices);
    }

    private void EndTranslucent()
    {
        if (_translucent.Vertices > 0)
        {
            _gl.Enable(EnableCap.DepthTest);
            _gl.Enable(EnableCap.Blend);
            _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            _gl.DepthMask(false);
            _gl.Disable(EnableCap.CullFace);
            // The first vertex is OpaqueVertices, not the opaque count, because translucent data
            // always begins at that fixed offset.
            _gl.DrawArrays(PrimitiveType.Triangles, OpaqueVertices, (uint)_translucent.Vertices);
        }
        // Put state back for whatever draws next.
        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
    }

    private unsafe void Upload(Batch batch, int firstVertex)
    {
        if (batch.Vertices == 0) return;
        // Pinning the managed array gives BufferSubData a stable pointer; only the filled prefix
        // is copied.
        fixed (float* p = batch.Data)
        {
            _gl.BufferSubData(BufferTargetARB.ArrayBuffer,
                firstVertex * FloatsPerVertex * sizeof(float),
                (nuint)(batch.Vertices * FloatsPerVertex * sizeof(float)), p);
        }
    }

    // ---------------------------------------------------------------- precipitation ---

    private void EmitPrecipitation(Camera camera, WeatherFrame frame, IVoxelSource world, WeatherConfig cfg)
    {
        // The drop list is passed in each frame, so one list is reused rather than reallocated.
        PrecipCurtain.Emit(camera.Position, frame, world, cfg, _roofs, _drawn);
        foreach ((Vector3 head, Vector3 motion) in _drawn)
        {
            switch (frame.Look.Precip)
            {
                case Precip.Rain: Streak(camera, head, motion, widthMetres: 0.03f, lengthMetres: 0.6f, RainColour); break;
                case Precip.Snow: Flake(camera, head, sizeMetres: 0.05f, SnowColour); break;
                default:
                    // Any precip kind other than rain or snow gets two streaks, a wide faint halo
                    // and then a narrow bright core; since they are drawn in emit order, the core
                    // blends over the halo.
                    Streak(camera, head, motion, 0.16f, 0.6f, AcidHalo);
                    Streak(camera, head, motion, 0.05f, 0.6f, AcidCore);
                    break;
            }
        }
    }

    /// <summary>A thin quad along the drop's motion, turned to face the camera.</summary>
    private void Streak(Camera camera, Vector3 head, Vector3 motion, float widthMetres, float lengthMetres, Vector4 colour)
    {
        // Motion is not normalised, so the streak's length is lengthMetres scaled by the motion
        // vector's magnitude.
        Vector3 tail = head - motion * WorldScale.ToVoxels(lengthMetres);
        Vector3 toEye = camera.Position - head;
        // Perpendicular to both the motion and the line of sight, so the quad's width faces the
        // eye.
        Vector3 side = Vector3.Cross(motion, toEye);
        // The cross product vanishes when the drop moves straight toward or away from the eye, or
        // not at all, and Normalize would then produce NaN.
        if (side.LengthSquared() < 1e-4f) side = camera.Right;
        side = Vector3.Normalize(side) * WorldScale.ToVoxels(widthMetres * 0.5f);

        _translucent.Quad(tail - side, tail + side, head + side, head - side, colour, DropFog);
    }

    private void Flake(Camera camera, Vector3 at, float sizeMetres, Vector4 colour)
    {
        float half = WorldScale.ToVoxels(sizeMetres * 0.5f);
        Vector3 right = camera.Right * half;
        // The flake uses world up rather than camera up, so it faces the camera only around the
        // vertical axis.
        Vector3 up = Vector3.UnitY * half;
        _translucent.Quad(at - right - up, at + right - up, at + right + up, at - right + up, colour, DropFog);
    }

    // ---------------------------------------------------------------- the funnel ---

    private void EmitFunnel(WeatherFrame frame, IVoxelSource world, WeatherConfig cfg)
    {
        if (frame.Funnel is not TornadoState funnel || !funnel.Alive) return;

        // The funnel's ground point is two-dimensional; its Y holds the world Z.
        Vector3 foot = new(funnel.Ground.X, funnel.GroundY, funnel.Ground.Y);
        float top = TornadoShape.TopY(cfg);
        // Clamped to at least 1 so the density ratio in WallBand and the climb height never hit
        // zero or a negative value.
        float height = MathF.Max(1f, top - funnel.GroundY);

        float turn = funnel.Spin * frame.Time;

        float funnelBoost = MathF.Max(1f, frame.FunnelBoost);
        // A boosted funnel fogs less: a boost of 2 gives 0.35 / 2 = 0.175. Boosts below 1 count as
        // 1.
        float fog = FunnelFog / funnelBoost;
        TornadoRing? previous = null;
        int index = 0;
        foreach (TornadoRing ring in TornadoShape.Rings(funnel.GroundY, cfg))
        {
            // Each consecutive pair of rings forms one band, so N rings give N − 1 bands; index is
            // already the upper ring's position, which starts at 1 for the first band.
            if (previous is TornadoRing lower) WallBand(foot, lower, ring, turn, index, height, funnelBoost, fog);
            previous = ring;
            index++;
        }

        Vector3 ground = GroundColour(world, foot);
        // The half-size grows with boost: 0.4 m at boost 1, 0.6 m at boost 2, both converted to
        // voxels.
        float cube = WorldScale.ToVoxels(0.4f) * (0.5f + 0.5f * funnelBoost);
        // The count scales with boost and is then truncated; 10 configured cubes at boost 1.5 give
        // 15.
        int orbitCubes = (int)(Math.Max(0, cfg.TornadoOrbitCubes) * funnelBoost);
        for (int i = 0; i < orbitCubes; i++)
        {
            // Every cube keeps its own place on the climb cycle.
            float seed = Hash(i, 1), angle = Hash(i, 2), tint = Hash(i, 3);
            // Hash(i, 2) shifts the cycle's phase, so cubes start at different heights and each
            // returns to the ground after reaching the top.
            float progress = (frame.Time / OrbitClimbSeconds + angle) % 1f;
            float y = funnel.GroundY + progress * height;
            // Placed 5 % outside the wall radius at that height, so the cubes orbit just outside
            // the translucent wall.
            float radius = 1.05f * TornadoShape.RadiusAt(y, funnel.GroundY, cfg);
            // Adding turn makes the cubes rotate with the wall; Hash(i, 1) spreads them around the
            // circle.
            float theta = turn + seed * MathF.PI * 2f;
            Vector3 at = foot + new Vector3(MathF.Cos(theta) * radius, y - funnel.GroundY, MathF.Sin(theta) * radius);
            // Brightness varies per cube from 75 % to 100 % of the ground colour, and alpha stays
            // 1 for the opaque batch.
            var colour = new Vector4(ground * (0.75f + 0.25f * tint), 1f);
            _opaque.Cube(at, cube, colour, fog);
        }
    }

    /// <summary>One band of the wall — two triangles per segment, no caps.
    /// Denser toward the ground.</summary>
    private void WallBand(Vector3 foot, TornadoRing lower, TornadoRing upper, float turn, int index, float height, float boost = 1f, float fog = FunnelFog)
    {
        // Translucent, and denser toward the ground.
        float lowerDensity = MathF.Min(0.9f, float.Lerp(0.28f, 0.10f, Math.Clamp((lower.Y - foot.Y) / height, 0f, 1f)) * boost);
        // Alpha runs from 0.28 at the ground to 0.10 at the top, then is multiplied by boost and
        // capped at 0.9; halfway up at boost 2 gives 0.19 × 2 = 0.38.
        float upperDensity = MathF.Min(0.9f, float.Lerp(0.28f, 0.10f, Math.Clamp((upper.Y - foot.Y) / height, 0f, 1f)) * boost);

        for (int i = 0; i < WallSegments; i++)
        {
            // Each ring is turned a little further than the one below, so the wall twists upward.
            float lowerTheta = turn + i * MathF.PI / 4f + index * TwistPerRing;
            // Eight segments of π/4 each close the full circle.
            float upperTheta = lowerTheta + MathF.PI / 4f;
            // The upper ring's corners sit one TwistPerRing further on, which is exactly where the
            // next band's lower corners start, so bands meet without gaps.
            float lowerTheta1 = lowerTheta + TwistPerRing;
            float upperTheta1 = lowerTheta1 + MathF.PI / 4f;
            // Per band and segment, alpha varies between 0.85× and 1.15×, staying stable from
            // frame to frame because Hash is deterministic.
            float flare = 0.85f + 0.30f * Hash(i, index);
            // The lower-ring corners a and b get the lower density and the upper corners c and d
            // the upper density, so alpha fades smoothly up each band.
            var lowerA = new Vector4(WallColour, lowerDensity * flare);
            var lowerB = new Vector4(WallColour, upperDensity * flare);
            Vector3 a = foot + new Vector3(MathF.Cos(lowerTheta) * lower.RadiusVoxels, lower.Y - foot.Y, MathF.Sin(lowerTheta) * lower.RadiusVoxels);
            Vector3 b = foot + new Vector3(MathF.Cos(upperTheta) * lower.RadiusVoxels, lower.Y - foot.Y, MathF.Sin(upperTheta) * lower.RadiusVoxels);
            Vector3 c = foot + new Vector3(MathF.Cos(upperTheta1) * upper.RadiusVoxels, upper.Y - foot.Y, MathF.Sin(upperTheta1) * upper.RadiusVoxels);
            Vector3 d = foot + new Vector3(MathF.Cos(lowerTheta1) * upper.RadiusVoxels, upper.Y - foot.Y, MathF.Sin(lowerTheta1) * upper.RadiusVoxels);
            _translucent.Triangle(a, b, c, lowerA, lowerA, lowerB, fog);
            _translucent.Triangle(a, c, d, lowerA, lowerB, lowerB, fog);
        }
    }

    /// <summary>Tinted by what is underfoot, so each ground tints the wind differently.</summary>
    private static Vector3 GroundColour(IVoxelSource world, Vector3 foot)
    {
        int x = (int)MathF.Floor(foot.X), z = (int)MathF.Floor(foot.Z);
        // Starts one block below the funnel's foot; at foot Y 64.3 it checks blocks 63, 62, 61 and
        // 60.
        int probe = (int)MathF.Floor(foot.Y) - 1;
        BlockType block = BlockType.Stone;
        for (int i = 0; i < 4; i++)
        {
            BlockType candidate = world.GetBlock(x, probe - i, z);
            if (Blocks.IsSolid(candidate)) { block = candidate; break; }
        }
        int index = (byte)block;
        // Falls back to stone's colour when no solid block is found in four steps or the block has
        // no palette entry.
        return (uint)index < Blocks.Palette.Length ? Blocks.Palette[index] : Blocks.Palette[(byte)BlockType.Stone];
    }

    private void EmitDebris(WeatherFrame frame)
    {
        ReadOnlySpan<Vector3> palette = Blocks.Palette;
        foreach (DebrisCube cube in frame.Debris)
        {
            if (cube.Gone) continue;
            int index = (byte)cube.Block;
            // The palette index is bounds-checked, and any block outside it takes stone's colour.
            Vector3 colour = index >= 0 && index < palette.Length ? palette[index] : palette[(byte)BlockType.Stone];
            Vector3 at = frame.DebrisFoot + Debris.Offset(in cube);

            // Wall-carried cubes are drawn opaque.
            if (!cube.Flung)
            {
                // A half-size of 0.5 makes a cube one unit across, drawn in the opaque pass with
                // depth writes.
                _opaque.Cube(at, 0.5f, new Vector4(colour, 1f), FunnelFog);
                continue;
            }

            // In the air the mass thins as it goes: opacity and size fall together over the fade.
            float fade = Math.Clamp(cube.Fade, 0f, 1f);
            // At fade 0.5 the half-size is 0.375 and alpha 0.5; at fade 1 it is half size and
            // fully transparent.
            _translucent.Cube(at, 0.5f * (1f - 0.5f * fade), new Vector4(colour, 1f - fade), FunnelFog);
        }
    }

    // ---------------------------------------------------------------- the bolts ---

    private void EmitBolts(Camera camera, WeatherFrame frame, WeatherConfig cfg)
    {
        // The 0.01 s floor avoids dividing by zero when BoltLifeSeconds is zero or negative.
        float life = MathF.Max(1e-2f, cfg.BoltLifeSeconds);
        foreach (WeatherBolt bolt in frame.Bolts)
        {
            // Fades linearly: with a 0.4 s life and an age of 0.1 s, fade is 0.75, which scales
            // each ribbon's alpha.
            float fade = 1f - bolt.AgeSeconds / life;
            if (fade > 0f)
            {
                Ribbon(camera, bolt.Shape.Trunk, widthMetres: 1.4f, new Vector4(BoltHalo, 0.25f * fade));
                Ribbon(camera, bolt.Shape.Trunk, widthMetres: 0.25f, new Vector4(BoltCore, 1f * fade));
                foreach (Vector3[] branch in bolt.Shape.Branches)
                {
                    Ribbon(camera, branch, widthMetres: 0.9f, new Vector4(BoltHalo, 0.2f * fade));
                    Ribbon(camera, branch, widthMetres: 0.15f, new Vector4(BoltCore, 0.9f * fade));
                }
            }

            // The ground disc uses its own duration, so it can remain after the bolt itself has
            // faded, or vanish before it.
            float disc = 1f - bolt.AgeSeconds / MathF.Max(1e-2f, cfg.BoltDiscSeconds);
            if (disc > 0f)
                Disc(bolt.Shape.Foot, radiusMetres: 3f, new Vector4(DiscColour, 0.45f * disc));
        }
    }

    private void Ribbon(Camera camera, Vector3[] points, float widthMetres, Vector4 colour)
    {
        float half = WorldScale.ToVoxels(widthMetres * 0.5f);
        // Each pair of neighbouring points becomes its own quad; arrays with fewer than two points
        // emit nothing.
        for (int i = 0; i + 1 < points.Length; i++)
        {
            Vector3 a = points[i], b = points[i + 1];
            Vector3 along = b - a;
            // Segments of near-zero length are skipped, since their side vector could not be
            // normalised.
            if (along.LengthSquared() < 1e-4f) continue;
            // Uses the same camera-facing construction as Streak, with camera.Right as the
            // fallback direction.
            Vector3 side = Vector3.Cross(along, camera.Position - a);
            if (side.LengthSquared() < 1e-4f) side = camera.Right;
            side = Vector3.Normalize(side) * half;
            _translucent.Quad(a - side, a + side, b + side, b - side, colour, BoltFog);
        }
    }

    /// <summary>A faint disc the strike's footprint leaves behind.</summary>
    private void Disc(Vector3 centre, float radiusMetres, Vector4 colour)
    {
        const int segments = 12;
        float r = WorldScale.ToVoxels(radiusMetres);
        // Raised slightly so the disc does not lie in the same plane as the surface at the
        // strike's foot.
        Vector3 c = centre + new Vector3(0f, 0.05f, 0f);
        for (int i = 0; i < segments; i++)
        {
            float a0 = i * MathF.PI * 2f / segments, a1 = (i + 1) * MathF.PI * 2f / segments;
            Vector3 p0 = c + new Vector3(MathF.Cos(a0) * r, 0f, MathF.Sin(a0) * r);
            Vector3 p1 = c + new Vector3(MathF.Cos(a1) * r, 0f, MathF.Sin(a1) * r);
            _translucent.Triangle(c, p0, p1, colour, colour, colour, 0f);
        }
    }

    private static float Hash(int a, int b)
    {
        unchecked
        {
            int n = a * 73856093 ^ b * 19349663 ^ 0x2545F491;
            n = (n ^ (n >>> 13)) * 1540483477;
            n = n ^ (n >>> 15);
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) that is fixed
            // for each input pair.
            return (n & 0xFFFFFF) / (float)0x1000000;
        }
    }

    public void Dispose()
    {
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteVertexArray(_vao);
        _shader.Dispose();
        _groundTexture.Dispose();
    }

    /// <summary>A fixed-capacity list of <c>pos3 · rgba · fog</c> vertices with cube and quad helpers;
    /// triangles that no longer fit are dropped.</summary>
    private sealed class Batch
    {
        public readonly float[] Data;
        private int _floats;

        /// <summary>
        /// The capacity is given in vertices; the array holds eight floats per vertex.
        /// </summary>
        public Batch(int capacity) => Data = new float[capacity * FloatsPerVertex];

        public int Vertices => _floats / FloatsPerVertex;
        public void Clear() => _floats = 0;

        public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector4 colourA, Vector4 colourB, Vector4 colourC, float fog)
        {
            // A triangle that does not fit is dropped whole, so the batch never holds part of one;
            // Push relies on this check and does no bounds check of its own.
            if (_floats + FloatsPerVertex * 3 > Data.Length) return;
            Push(a, colourA, fog);
            Push(b, colourB, fog);
            Push(c, colourC, fog);
        }

        /// <summary>
        /// A quad near capacity may keep its first triangle and lose the second.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 colour, float fog)
        {
            Triangle(a, b, c, colour, colour, colour, fog);
            Triangle(a, c, d, colour, colour, colour, fog);
        }

        /// <summary>A cube of the given half-size: four sides, top and bottom, six quads or twelve triangles.</summary>
        public void Cube(Vector3 centre, float half, Vector4 colour, float fog)
        {
            Vector3
                l0 = centre + new Vector3(-half, -half, -half), l1 = centre + new Vector3(half, -half, -half),
                l2 = centre + new Vector3(half, -half, half), l3 = centre + new Vector3(-half, -half, half),
                u0 = centre + new Vector3(-half, half, -half), u1 = centre + new Vector3(half, half, -half),
                u2 = centre + new Vector3(half, half, half), u3 = centre + new Vector3(-half, half, half);
            // Each face winds counter-clockwise seen from outside, which the opaque pass's
            // back-face culling keeps under OpenGL's default front-face setting.
            Quad(u0, u3, u2, u1, colour, fog);
            Quad(l0, l1, l2, l3, colour, fog);
            Quad(l1, u1, u2, l2, colour, fog);
            Quad(l3, u3, u0, l0, colour, fog);
            Quad(l3, l2, u2, u3, colour, fog);
            Quad(l1, l0, u0, u1, colour, fog);
        }

        /// <summary>
        /// Writes one vertex in the attribute order the constructor set up.
        /// </summary>
        private void Push(in Vector3 p, in Vector4 colour, float fog)
        {
            Data[_floats++] = p.X; Data[_floats++] = p.Y; Data[_floats++] = p.Z;
            Data[_floats++] = colour.X; Data[_floats++] = colour.Y; Data[_floats++] = colour.Z; Data[_floats++] = colour.W;
            Data[_floats++] = fog;
        }
    }
}
