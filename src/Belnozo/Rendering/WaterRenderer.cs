/*
 * Sets up and feeds the water shaders every frame. Prepare gathers nearby lamps and, for the
 * traced path, updates the water volume. CaptureClouds refreshes the cloud cube. Bind then
 * activates a program, sets the sky, star, water, camera and lamp uniforms, and binds the scene
 * colour, scene depth and cloud cube to fixed texture units. Only for the traced program does Bind
 * also upload the block palette and bind the volume. Both programs, the volume, the cloud cube and
 * the palette texture are owned here and released in Dispose.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// The body of water. Two programs are built from the same shaders: the
/// rasterised one samples the scene colour and depth behind the water, the
/// ray-traced one also reads the block palette and the water volume, which
/// <see cref="Bind"/> stages only for it.
/// </summary>
public sealed class WaterRenderer : IDisposable
{
    /// <summary>
    /// These numbers must match the TextureUnit values that Bind activates (Texture3, 4, 5 and 9).
    /// If one is changed without the other, the sampler uniform points at the wrong texture.
    /// </summary>
    public const int SceneUnit = 3;
    public const int DepthUnit = 4;
    public const int PaletteUnit = 5;
    public const int CloudsUnit = 9;

    private readonly GL _gl;
    private readonly ShaderProgram _program;
    private readonly ShaderProgram _traced;
    private readonly WaterVolume _volume;
    private readonly WaterClouds _clouds;
    private readonly uint _palette;
    private readonly WaterLights _lights = new();
    /// <summary>
    /// Staging buffer of 128 RGBA floats that every traced Bind reuses. Each texel takes its rgb
    /// from the block palette colour and its alpha from the block's emissive value.
    /// </summary>
    private readonly float[] _paletteTexels = new float[128 * 4];

    public unsafe WaterRenderer(GL gl, string vertexPath, string fragmentPath)
    {
        _gl = gl;
        _program = new ShaderProgram(gl, vertexPath, fragmentPath, ["HDWATER"]);
        _traced = new ShaderProgram(gl, vertexPath, fragmentPath, ["HDWATER", "RAYTRACE"]);
        _volume = new WaterVolume(gl);
        _clouds = new WaterClouds(gl);

        _palette = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _palette);
        // A 128-by-1 float texture with nearest filtering, so each block index reads only its own
        // texel. TextureMaxLevel 0 keeps the texture complete without mipmaps.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba32f,
            128, 1, 0, PixelFormat.Rgba, PixelType.Float, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 0);
        _gl.BindTexture(TextureTarget.Texture2D, 0);
    }

    public WaterLights Lights => _lights;
    public WaterVolume Volume => _volume;

    public ShaderProgram ProgramFor(bool traced) => traced ? _traced : _program;

    /// <summary>
    /// Gathers the frame's lamps and, in the traced mode, refreshes the volume.
    /// </summary>
    /// <param name="blockLight">
    /// The colour inside the lampholders, when one is set. Null keeps the
    /// configured block light colour.
    /// </param>
    public void Prepare(VoxelWorld world, Vector3 eye, GraphicsConfig graphics, bool traced,
        Vector3? blockLight = null)
    {
        // Lamp reach is configured in metres and is converted to voxels before gathering.
        _lights.Gather(world, eye, WorldScale.ToVoxels(graphics.WaterLampReachMetres),
            blockLight ?? graphics.BlockLightColour);
        // The volume is refreshed only when the traced program will read it.
        if (traced) _volume.Update(world, eye);
    }

    public void CaptureClouds(SkyRenderer sky, Camera camera) =>
        _clouds.Capture(sky, camera.Position, camera.FarPlane);

    public unsafe void Bind(ShaderProgram program, in Frame frame, GraphicsConfig graphics)
    {
        program.Use();

        WeatherConfig weather = WeatherTuning.Current;
        program.SetVector3("uZenith", frame.Sky * 0.85f);
        program.SetVector3("uHorizon", frame.Haze);
        program.SetFloat("uSunHeight", frame.SunHeight);
        program.SetFloat("uCloudCover", Math.Clamp(frame.CloudCover, 0f, 1f));
        // Ramps from 0 while the sun is above the horizon up to 1 once the sun height reaches
        // -0.25. For example, a sun height of -0.1 gives 0.4.
        program.SetFloat("uNight", Math.Clamp(-frame.SunHeight * 4f, 0f, 1f));

        program.SetFloat("uStarDensity", Math.Clamp(weather.StarDensity, 0f, 1f));
        program.SetFloat("uStarCells", MathF.Max(1f, weather.StarCellsAcross));
        program.SetFloat("uStarBias", MathF.Max(0.01f, weather.StarMagnitudeBias));
        program.SetFloat("uStarFaint", Math.Clamp(weather.StarFaintest, 0f, 1f));

        program.SetVector3("uWaterSunDir", Vector3.Normalize(frame.SunDirection));
        program.SetVector3("uWaterMurk", graphics.WaterMurk);
        program.SetFloat("uWaterF0", Math.Clamp(graphics.WaterReflectivity, 0f, 1f));
        program.SetFloat("uWaterWaves", MathF.Max(0f, graphics.WaterWaves) * WavesForWind(frame.Wind));
        program.SetFloat("uWaterRain", Math.Clamp(frame.Rain, 0f, 1f));
        program.SetFloat("uWaterEdge", MathF.Max(0.05f, graphics.WaterEdgeVoxels));
        program.SetFloat("uWaterSunGlint", MathF.Max(0f, graphics.WaterSunGlint));
        program.SetFloat("uWaterLampGlint", MathF.Max(0f, graphics.WaterLampGlint));

        _gl.ActiveTexture(TextureUnit.Texture3);
        // When the scene is not ready, texture 0 is bound instead, and uWaterSceneReady below
        // tells the shader so.
        _gl.BindTexture(TextureTarget.Texture2D, frame.SceneReady ? frame.SceneColour : 0);
        _gl.ActiveTexture(TextureUnit.Texture4);
        _gl.BindTexture(TextureTarget.Texture2D, frame.SceneReady ? frame.SceneDepth : 0);
        // The active unit goes back to 0 after each group of binds, so that later texture binds by
        // other code land on unit 0.
        _gl.ActiveTexture(TextureUnit.Texture0);

        program.SetInt("uWaterScene", SceneUnit);
        program.SetInt("uWaterDepth", DepthUnit);
        program.SetFloat("uWaterSceneReady", frame.SceneReady ? 1f : 0f);

        _gl.ActiveTexture(TextureUnit.Texture9);
        _gl.BindTexture(TextureTarget.TextureCubeMap, _clouds.Texture);
        _gl.ActiveTexture(TextureUnit.Texture0);
        program.SetInt("uWaterClouds", CloudsUnit);
        // Stays 0 until a cloud capture has run, which includes the case where the cloud
        // framebuffer was incomplete.
        program.SetFloat("uWaterCloudsReady", _clouds.Fresh ? 1f : 0f);

        program.SetVector2("uWaterTexel", frame.Texel);
        program.SetFloat("uWaterNear", frame.Near);
        program.SetFloat("uWaterFar", frame.Far);
        program.SetFloat("uWaterReversed", frame.ReversedDepth ? 1f : 0f);

        program.SetInt("uWaterLightCount", _lights.Count);
        program.SetVector4Array("uWaterLightPos", _lights.Positions);
        program.SetVector4Array("uWaterLightColour", _lights.Colours);

        // This is a reference comparison, so any program other than the traced one, including the
        // rasterised one, stops here.
        if (program != _traced) return;

        ReadOnlySpan<Vector3> palette = Blocks.Palette;
        ReadOnlySpan<float> emissive = Blocks.EmissiveSpan;
        // Reads 128 entries from both Blocks.Palette and Blocks.EmissiveSpan, so each must hold at
        // least that many. The table is rebuilt and uploaded on every traced Bind.
        for (int i = 0; i < 128; i++)
        {
            _paletteTexels[i * 4 + 0] = palette[i].X;
            _paletteTexels[i * 4 + 1] = palette[i].Y;
            _paletteTexels[i * 4 + 2] = palette[i].Z;
            _paletteTexels[i * 4 + 3] = emissive[i];
        }

        _gl.ActiveTexture(TextureUnit.Texture5);
        _gl.BindTexture(TextureTarget.Texture2D, _palette);
        fixed (float* p = _paletteTexels)
            _gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, 128, 1,
                PixelFormat.Rgba, PixelType.Float, p);
        _gl.ActiveTexture(TextureUnit.Texture0);

        program.SetInt("uWaterPalette", PaletteUnit);
        // The volume binds its own data into the traced program.
        _volume.Bind(program);
    }

    /// <summary>
    /// Gives 1 in calm air, rising to 2.5 at 12 m/s or more. For example, wind 4 gives 1 + 0.5 =
    /// 1.5, and negative wind clamps to 1.
    /// </summary>
    public static float WavesForWind(float windMetresPerSecond) =>
        1f + Math.Clamp(windMetresPerSecond / 8f, 0f, 1.5f);

    /// <summary>
    /// Everything the frame knows about the air and the view, gathered before
    /// the shader is bound.
    /// </summary>
    public readonly record struct Frame(
        bool SceneReady,
        uint SceneColour, uint SceneDepth,
        Vector2 Texel,
        float Near, float Far, bool ReversedDepth,
        Vector3 SunDirection, float SunHeight,
        Vector3 Sky, Vector3 Haze,
        float CloudCover, float Wind, float Rain);

    /// <summary>
    /// Releases both programs, the volume, the cloud cube's GL objects and the palette texture.
    /// </summary>
    public void Dispose()
    {
        _program.Dispose();
        _traced.Dispose();
        _volume.Dispose();
        _clouds.Dispose();
        _gl.DeleteTexture(_palette);
    }
}
