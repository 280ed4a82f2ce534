using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

// Skydome + voxel clouds under one roof so their one-seam rule is ours to keep (memory 33).
public sealed class SkyRenderer : IDisposable
{
    private readonly GL _gl;
    private readonly ShaderProgram _skyShader;
    private readonly ShaderProgram _cloudShader;
    private readonly uint _domeVao, _domeVbo, _cloudVao, _cloudVbo;

    /// <summary>
    /// The unit cube is scaled by this in the sky shader, so the dome stays well inside a far plane
    /// of more than this many voxels.
    /// </summary>
    private const float DomeRadiusVoxels = 1000f;

    private const int MaxBoxes = 16_384;

    private const int VerticesPerBox = 36;
    /// <summary>
    /// Must match the stride and the shade attribute offset set up in the constructor.
    /// </summary>
    private const int FloatsPerCloudVertex = 4; // xyz + shade

    // Fixed per-face shades, so every cloud face shades as the sun changes angle with no
    // vertex-smoothing seams. Only the one vertical face turned to the sun's quadrant takes the
    // brighter sun-side tone.
    private const float TopShade = 1f;
    private const float SunSideShade = 0.78f;
    private const float SideShade = 0.62f;
    private const float BottomShade = 0.50f;

    // The sun's quadrant as SunSide reports it and PushBox reads it.
    private const int SunEast = 0;  // +X
    private const int SunWest = 1;  // -X
    private const int SunSouth = 2; // +Z
    private const int SunNorth = 3; // -Z

    /// <summary>
    /// Sized for MaxBoxes boxes of 36 vertices at 4 floats each (16,384 x 144 = 2,359,296 floats);
    /// Rebuild caps the box count at MaxBoxes so Push never runs past the end.
    /// </summary>
    private readonly float[] _cloudVertices = new float[FloatsPerCloudVertex * VerticesPerBox * 16_384];

    private int _cloudFloatCount;
    private readonly List<CloudBox> _boxes = [];
    private CloudKey _builtKey;
    private int _builtCentreX = int.MinValue;
    private int _builtCentreZ = int.MinValue;
    private float _lastRebuild = float.NegativeInfinity;
    private bool _cloudsDrawn;

    // Where the light comes from: cloud faces bake their shades, so the sun's quadrant has to be known
    // here at build time. Set by DrawDome; below the horizon the light is taken from the opposite side.
    private Vector3 _lightDir = Vector3.UnitY;

    public unsafe SkyRenderer(GL gl, string shaderDirectory)
    {
        _gl = gl;
        _skyShader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "sky.vert"), Path.Combine(shaderDirectory, "sky.frag"));
        _cloudShader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "cloud.vert"), Path.Combine(shaderDirectory, "cloud.frag"));

        _domeVao = gl.GenVertexArray();
        gl.BindVertexArray(_domeVao);
        _domeVbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _domeVbo);
        // Position only: the dome needs no per-vertex data beyond the unit cube's corners.
        var cube = UnitCube();
        unsafe
        {
            fixed (float* p = cube)
                gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(cube.Length * sizeof(float)), p, BufferUsageARB.StaticDraw);
        }

        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 3 * sizeof(float), (void*)0);

        _cloudVao = gl.GenVertexArray();
        gl.BindVertexArray(_cloudVao);
        _cloudVbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _cloudVbo);
        // Sized once for the most boxes a rebuild may write: the rebuild reuploads it in place.
        unsafe
        {
            // The store is allocated empty here; Rebuild fills only the used part of it.
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(_cloudVertices.Length * sizeof(float)), null, BufferUsageARB.DynamicDraw);

            const uint stride = FloatsPerCloudVertex * sizeof(float);
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, (void*)0);
            gl.EnableVertexAttribArray(1);
            gl.VertexAttribPointer(1, 1, VertexAttribPointerType.Float, false, stride, (void*)(3 * sizeof(float)));
            // The VAO is unbound so later buffer binds can't change its state.
            gl.BindVertexArray(0);
        }
    }

    // ----- Dome -----

    // The whole cycle is in these dials; the sunset and sunrise colouring itself is the shader's (sky.frag).
    public void DrawDome(Camera camera, Vector3 sky, Vector3 haze, Vector3 sunDir, float sunHeight, float cover)
    {
        // Below the horizon the light comes from the opposite side, so night clouds still get one
        // lit vertical face instead of flipping with every small dip of the sun.
        _lightDir = sunHeight >= 0f ? sunDir : -sunDir;
        _skyShader.Use();
        _skyShader.SetMatrix("uViewProj", camera.ViewProjectionScene);
        _skyShader.SetVector3("uCameraPos", camera.Position);
        _skyShader.SetFloat("uScale", DomeRadiusVoxels);
        // The zenith is kept a little darker than the sky colour passed in, so the dome grades
        // toward the horizon haze.
        _skyShader.SetVector3("uZenith", sky * 0.85f);
        _skyShader.SetVector3("uHorizon", haze);
        _skyShader.SetVector3("uSunDir", Vector3.Normalize(sunDir));
        _skyShader.SetFloat("uSunHeight", sunHeight);
        _skyShader.SetFloat("uCloudCover", Math.Clamp(cover, 0f, 1f));
        // Night ramps in over the first quarter unit below the horizon: sunHeight -0.1 gives 0.4,
        // and -0.25 or lower gives 1.
        _skyShader.SetFloat("uNight", Math.Clamp(-sunHeight * 4f, 0f, 1f));
        var weather = WeatherTuning.Current;
        _skyShader.SetFloat("uStarDensity", Math.Clamp(weather.StarDensity, 0f, 1f));
        _skyShader.SetFloat("uStarCells", MathF.Max(1f, weather.StarCellsAcross));
        _skyShader.SetFloat("uStarBias", MathF.Max(0.01f, weather.StarMagnitudeBias));
        _skyShader.SetFloat("uStarFaint", Math.Clamp(weather.StarFaintest, 0f, 1f));
        FogFrame.Current.Apply(_skyShader);

        // The dome is drawn with no depth test and no depth writes, so it sits behind whatever
        // follows; it must therefore be drawn before the terrain and the clouds.
        _gl.Disable(EnableCap.DepthTest);
        _gl.DepthMask(false);
        _gl.Disable(EnableCap.Blend);
        _gl.Disable(EnableCap.CullFace);

        _gl.BindVertexArray(_domeVao);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, VerticesPerBox);
        _gl.BindVertexArray(0);

        // The depth and cull state is restored to what the opaque passes expect; blending stays
        // off.
        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Enable(EnableCap.DepthTest);
    }

    // ----- Clouds -----

    // `light` and `ambientSky` are what reach a mid-tone surface just under the bank and `sky`/`fogColor`
    // what reach one at full aerial depth; each becomes the bake's top/bottom pair. Graded here, once
    // per draw: the lumps are static and the shader takes a baked shade, so there is nothing per
    // fragment to grade -- and grading here leaves the shader's one contract, "multiply these, adds
    // nothing", unbroken.
    //
    // `look` and `strength` blend the weather's cover and tint from a clear sky's.
    public void DrawClouds(Camera camera, WeatherLook look, float strength, float deckVoxels, Vector3 light, Vector3 ambientSky,
        Vector3 sky, Vector3 fogColor, float farVoxels, float elapsed)
    {
        var tuning = WeatherTuning.Current;
        strength = Math.Clamp(strength, 0f, 1f);
        var clear = WeatherLook.Of(WeatherKind.Clear, 0f);
        var cover = float.Lerp(clear.CloudCover, look.CloudCover, strength);
        var tint = Tone.Lerp(Tone.Keep, look.CloudTint, strength);
        var plan = CloudField.Plan(tuning, MathF.Max(1f, farVoxels), camera.FarPlane);

        var deck = (int)MathF.Round(deckVoxels);
        var driftMetres = elapsed * tuning.CloudWindMetresPerSecond;
        var shift = (int)MathF.Floor(CloudField.DriftCells(driftMetres, plan.FineCellVoxels));

        // Shape key only: the drift's fraction enters nothing here, so it flows continuously via uDriftX
        // and the noise domain moves a whole cell at a time, when the key changes.
        var (centreX, centreZ) = CloudField.Centre(in plan, driftMetres, camera.Position.X, camera.Position.Z);
        // Cover enters as whole percent steps (0.537 becomes 53), so small weather changes do not
        // force a rebuild every frame.
        var key = new CloudKey(plan.FineCellVoxels, deck, shift, (int)(cover * 100f), plan.ReachVoxels, SunSide(_lightDir));

        var sinceRebuild = elapsed - _lastRebuild;
        var timeDue = sinceRebuild >= tuning.CloudRebuildSeconds;
        var coverageChanged = key != _builtKey;

        // A centre move waits out a quarter of the rebuild interval, so recentring and the cell motion
        // share one cost schedule.
        var centreMoved = centreX != _builtCentreX || centreZ != _builtCentreZ;
        var centreStale = centreMoved && sinceRebuild >= tuning.CloudRebuildSeconds * 0.25f;
        // Compared against the shift last built, so the first frame (default key, shift 0) still
        // rebuilds if the drift is already past a cell.
        var cellsMoved = shift != _builtKey.Shift;
        // A changed key alone waits for the rebuild interval, but a whole-cell drift step or a
        // stale centre rebuilds at once; otherwise the noise would jump a cell while uDriftX had
        // already wrapped.
        if ((timeDue && coverageChanged) || cellsMoved || centreStale)
        {
            // The rebuild takes the sun side from the key it is about to store, so the baked
            // shades and _builtKey always agree.
            Rebuild(driftMetres, cover, in plan, deck, camera.Position, key.SunSide);
            _builtKey = key;
            _builtCentreX = centreX;
            _builtCentreZ = centreZ;
            _lastRebuild = elapsed;
        }

        // Remembered so DrawCloudsThrough draws nothing until a build has produced geometry.
        _cloudsDrawn = _cloudFloatCount > 0;
        if (_cloudFloatCount == 0)
            return;

        // Lit leans on the sun, ambient on the air; both take the weather's tint and the scene's grade,
        // and the baked face shades scale between them in the shader.
        var lit = tint.Apply(light * 0.9f + ambientSky * 0.6f);
        var ambient = tint.Apply(ambientSky * 0.75f + sky * 0.2f);
        var cloudLit = Grade(lit);
        var cloudShade = Grade(ambient);

        _cloudShader.Use();
        _cloudShader.SetMatrix("uViewProj", camera.ViewProjectionScene);
        _cloudShader.SetVector3("uCameraPos", camera.Position);
        _cloudShader.SetFloat("uDriftX", CloudField.DriftOffsetVoxels(driftMetres, plan.FineCellVoxels));
        _cloudShader.SetVector3("uCloudLit", cloudLit);
        _cloudShader.SetVector3("uCloudShade", cloudShade);
        _cloudShader.SetVector3("uFogColor", fogColor);
        _cloudShader.SetFloat("uFar", plan.FadeFarVoxels);
        _cloudShader.SetFloat("uFadeStart", Math.Clamp(tuning.CloudFadeStart, 0f, 0.999f));
        _cloudShader.SetFloat("uSquashStart", plan.SquashStartVoxels);
        _cloudShader.SetFloat("uSquashLimit", plan.SquashLimitVoxels);

        // Clouds are opaque and depth-tested like the terrain, with back faces culled.
        _gl.Enable(EnableCap.DepthTest);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
        _gl.Enable(EnableCap.CullFace);

        _gl.BindVertexArray(_cloudVao);
        // Each vertex holds FloatsPerCloudVertex floats, so the float count divided by four is the
        // vertex count.
        _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)(_cloudFloatCount / FloatsPerCloudVertex));
        _gl.BindVertexArray(0);
    }

    // Redraws the clouds last built by DrawClouds from another view; false when there is nothing to draw.
    public bool DrawCloudsThrough(Matrix4x4 viewProjection, Vector3 eye)
    {
        // Reuses the shader uniforms DrawClouds last set, apart from the view, so it only makes
        // sense after DrawClouds this frame.
        if (!_cloudsDrawn || _cloudFloatCount == 0)
            return false;

        _cloudShader.Use();
        _cloudShader.SetMatrix("uViewProj", viewProjection);
        _cloudShader.SetVector3("uCameraPos", eye);

        _gl.Enable(EnableCap.DepthTest);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
        _gl.Enable(EnableCap.CullFace);

        _gl.BindVertexArray(_cloudVao);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)(_cloudFloatCount / FloatsPerCloudVertex));
        _gl.BindVertexArray(0);
        return true;
    }

    private unsafe void Rebuild(float drift, float coverage, in CloudPlan plan, int deck, Vector3 eye, int sunSide)
    {
        // The count is reset before the boxes are gathered, so an empty field leaves nothing to
        // draw and the stale upload is never used.
        _cloudFloatCount = 0;
        CloudField.Boxes(drift, coverage, in plan, deck, eye.X, eye.Z, _boxes);

        // Extra boxes beyond MaxBoxes are dropped rather than written past the vertex array.
        var lumps = Math.Min(_boxes.Count, MaxBoxes);
        for (var i = 0; i < lumps; i++)
        {
            var extent = CloudField.Extent(_boxes[i], deck, 0f);
            PushBox(extent, sunSide);
        }

        if (_cloudFloatCount == 0)
            return;

        _gl.BindVertexArray(_cloudVao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _cloudVbo);
        // Orphaning the full-size store before the partial upload lets the driver hand back fresh
        // memory instead of waiting on last frame's draw.
        GlStream.Orphan(_gl, BufferTargetARB.ArrayBuffer, _cloudVertices.Length * sizeof(float));
        fixed (float* p = _cloudVertices)
            _gl.BufferSubData(BufferTargetARB.ArrayBuffer, 0, (nuint)(_cloudFloatCount * sizeof(float)), p);
        _gl.BindVertexArray(0);
    }

    // Six faces, each baked to its own shade -- field-independent, so no smooth-lighting neighbourhood
    // machinery: a cloud face and the voxel faces near it may legitimately differ in shade (memory 33).
    private void PushBox(CloudExtent e, int sunSide)
    {
        var min = new Vector3(e.MinX, e.MinY, e.MinZ);
        var max = new Vector3(e.MaxX, e.MaxY, e.MaxZ);
        var p000 = new Vector3(min.X, min.Y, min.Z);
        var p100 = new Vector3(max.X, min.Y, min.Z);
        var p101 = new Vector3(max.X, min.Y, max.Z);
        var p001 = new Vector3(min.X, min.Y, max.Z);
        var p010 = new Vector3(min.X, max.Y, min.Z);
        var p110 = new Vector3(max.X, max.Y, min.Z);
        var p111 = new Vector3(max.X, max.Y, max.Z);
        var p011 = new Vector3(min.X, max.Y, max.Z);

        Quad(p010, p011, p111, p110, TopShade);
        Quad(p000, p100, p101, p001, BottomShade);
        // Only the face pointing into the sun's quadrant gets SunSideShade; the other three sides
        // share SideShade.
        Quad(p100, p110, p111, p101, sunSide == SunEast ? SunSideShade : SideShade);
        Quad(p001, p011, p010, p000, sunSide == SunWest ? SunSideShade : SideShade);
        Quad(p001, p101, p111, p011, sunSide == SunSouth ? SunSideShade : SideShade);
        Quad(p100, p000, p010, p110, sunSide == SunNorth ? SunSideShade : SideShade);
    }

    // Two triangles, counter-clockwise seen from outside (the voxel terrain's convention).
    private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float shade)
    {
        Push(a, shade); Push(b, shade); Push(c, shade);
        Push(a, shade); Push(c, shade); Push(d, shade);
    }

    private void Push(Vector3 p, float shade)
    {
        _cloudVertices[_cloudFloatCount++] = p.X;
        _cloudVertices[_cloudFloatCount++] = p.Y;
        _cloudVertices[_cloudFloatCount++] = p.Z;
        _cloudVertices[_cloudFloatCount++] = shade;
    }

    /// <summary>
    /// The dominant horizontal axis wins, with ties going to X: (0.5, y, -0.5) is SunEast, and a
    /// straight-overhead sun is also SunEast.
    /// </summary>
    private static int SunSide(Vector3 lightDir) =>
        float.Abs(lightDir.X) >= float.Abs(lightDir.Z)
            ? lightDir.X >= 0f ? SunEast : SunWest
            : lightDir.Z >= 0f ? SunSouth : SunNorth;

    // Keyed on everything the bakes or the window depend on and nothing they don't, so the shape rebuilds
    // exactly when -- and only when -- the geometry could differ.
    private readonly record struct CloudKey(int CellVoxels, int DeckVoxels, int Shift, int CoverageSteps,
        int RadiusVoxels, int SunSide);

    // ----- Shared -----

    // The grade the scene colour gets: exposure, a blend toward an ACES roll-off, then contrast and
    // saturation. The clouds reach their shader already graded, so they land in the same colour space
    // the voxels do.
    private static Vector3 Grade(Vector3 colour)
    {
        var grade = GraphicsTuning.Current;
        // Exposure is applied first, so the tone curve and the plain clamp see the same scaled
        // input.
        colour *= grade.Exposure;
        colour = Vector3.Lerp(
            Clamp01(colour),
            Tonemap(colour),
            Math.Clamp(grade.Filmic, 0f, 1f));
        // Pow is applied only to clamped values, so negative inputs can't yield NaN.
        var c = Clamp01(colour);
        colour = new Vector3(
            MathF.Pow(c.X, grade.Contrast),
            MathF.Pow(c.Y, grade.Contrast),
            MathF.Pow(c.Z, grade.Contrast));
        // Saturation lerps from Rec. 709 luminance grey toward the colour; values above 1 push
        // saturation past the original, and the result is clamped again.
        return Clamp01(Vector3.Lerp(new Vector3(Vector3.Dot(colour, new Vector3(0.2126f, 0.7152f, 0.0722f))), colour, grade.Saturation));
    }

    private static Vector3 Tonemap(Vector3 x)
    {
        // An ACES filmic fit: a toe and a shoulder, so -- unlike a bare x / (1 + x) -- mainly the
        // extremes are compressed.
        static float Curve(float v) => v * (2.51f * v + 0.03f) / (v * (2.43f * v + 0.59f) + 0.14f);
        return Clamp01(new Vector3(Curve(x.X), Curve(x.Y), Curve(x.Z)));
    }

    private static Vector3 Clamp01(Vector3 v) =>
        Vector3.Clamp(v, Vector3.Zero, Vector3.One);

    // Twelve triangles, outward-facing: the dome is inside, so back-face culling must be off.
    private static float[] UnitCube()
    {
        // 36 vertices of three floats each, 108 in all.
        var verts = new List<float>(VerticesPerBox * 3);

        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3[] tri = [a, b, c, a, c, d];
            foreach (var v in tri) { verts.Add(v.X); verts.Add(v.Y); verts.Add(v.Z); }
        }

        var a0 = new Vector3(-1, -1, -1);
        var b0 = new Vector3(1, -1, -1);
        var c0 = new Vector3(-1, 1, -1);
        var d0 = new Vector3(1, 1, -1);
        var a1 = new Vector3(-1, -1, 1);
        var b1 = new Vector3(1, -1, 1);
        var c1 = new Vector3(-1, 1, 1);
        var d1 = new Vector3(1, 1, 1);

        // The faces are the -Z, +Z, -X, +X, -Y and +Y sides, each wound so it faces outward.
        Quad(a0, b0, d0, c0);
        Quad(b1, a1, c1, d1);
        Quad(a1, a0, c0, c1);
        Quad(b0, b1, d1, d0);
        Quad(a1, b1, b0, a0);
        Quad(c0, d0, d1, c1);
        return [.. verts];
    }

    public void Dispose()
    {
        // Buffers and arrays are deleted before the shaders; none of them depend on the others for
        // deletion.
        _gl.DeleteBuffer(_cloudVbo);
        _gl.DeleteVertexArray(_cloudVao);
        _gl.DeleteBuffer(_domeVbo);
        _gl.DeleteVertexArray(_domeVao);
        _cloudShader.Dispose();
        _skyShader.Dispose();
    }
}
