using System.Numerics;
using Silk.NET.OpenGL;
using Belnozo.Core;
using static Belnozo.World.WorldScale;

namespace Belnozo.Rendering;

/// <summary>
/// The post-process passes over the drawn scene. After the scene has been drawn into the offscreen target,
/// <see cref="RunAmbientOcclusion"/> rebuilds the depth as a normal and works out, pixel by pixel, how
/// shut-in each one is, blurred edge-aware into a single-channel target; <see cref="RunRays"/> marches the
/// sun's or moon's rays; and <see cref="Resolve"/> composites depth of field, fog, occlusion and rays into
/// the final picture.
/// </summary>
public sealed class PostProcess : IDisposable
{
    private readonly GL _gl;
    private readonly ShaderProgram _shader;
    private readonly ShaderProgram _ssaoShader;
    private readonly ShaderProgram _ssaoBlurShader;
    private readonly uint _vao;
    private readonly bool _reversedDepth;

    private uint _fbo;
    private uint _colour;      // GL_RGBA8 attachment
    private uint _depth;       // GL_DEPTH_COMPONENT32F (reversed) or GL_DEPTH_COMPONENT24
    private int _width;
    private int _height;

    // The scene's per-object velocity, at the size of the scene itself (RGBA32F): a second colour
    // attachment the object pass writes where a moving model covers a pixel.
    private uint _objectMotion;
    private bool _objectMotionWanted;

    // Ambient occlusion: its own render passes, at the AO target's own size. The raw pass writes the
    // occlusion into one target (and the pixel's own normal into another, so the blur may not smear one
    // object over another's edge); two blur passes, horizontal then vertical, edge-aware, end in the
    // finished target that the resolve reads.
    private uint _aoRawFbo;
    private uint _aoRawTex;
    private uint _aoNormalTex;
    private uint _aoBlurHFbo;
    private uint _aoBlurHTex;
    private uint _aoBlurFbo;
    private uint _aoBlurTex;
    private int _aoWidth;
    private int _aoHeight;

    // The post-off frame's own multisampled target (depth-renderable — the scene is still depth-tested
    // against it), and its size. Not used when depth of field is running: MSAA renderbuffers cannot be
    // sampled, and that path needs to read the geometry's own depth.
    private uint _msFbo;
    private uint _msColour;     // GL_RGBA8 renderbuffer
    private uint _msDepth;      // GL_DEPTH_COMPONENT32F renderbuffer
    private int _msWidth;
    private int _msHeight;
    private const uint MsaaSamples = 4;

    // The world's copy of the frame as it stood before the water was drawn — colour and the depth its
    // opaque geometry left behind — so the water can refract what is behind it and read how deep each
    // pixel of it lies. Made on first request, and not needed for as long as there is no water.
    private uint _waterFbo;
    private uint _waterColour;
    private uint _waterDepth;
    private int _waterWidth;
    private int _waterHeight;
    private bool _waterReady;

    // The volumetric rays of the sun and moon, at half the scene's linear resolution: built after the
    // scene draws (so what the depth holds is what was marched past), remembered only until the next
    // resolve that carries the effects.
    private readonly ShaderProgram _raysShader;
    private uint _raysFbo;
    private uint _raysTex;
    private int _raysWidth;
    private int _raysHeight;
    private bool _raysReady;
    private bool _raysRan;

    // What the marches take — and, for the halo, what the resolve must find. One set of numbers, named
    // once, so the reach the resolve blends with is the reach the texture was captured at.
    public const int RaysSamples = 48;
    public const float RaysReach = 0.92f;
    public const float RaysDecay = 0.975f;
    public const float RaysHaloRadius = 0.3f;

    /// <summary>Whether this pass will need a velocity target at all. Changing it marks the scene target
    /// for rebuilding, which is how turning it on mid-session gets the attachment without a restart.</summary>
    public bool WantsObjectMotion
    {
        get => _objectMotionWanted;
        set
        {
            if (_objectMotionWanted == value)
            {
                return;
            }

            _objectMotionWanted = value;
            Ready = false;
        }
    }

    /// <summary>
    /// The framebuffer the scene is drawn into when post-processing is running: the sky and everything after
    /// it go here too, so what <see cref="Resolve"/> works on is the whole picture. Zero when it is not — the
    /// scene then draws straight to the window.
    /// </summary>
    public uint SceneFramebuffer => _fbo;

    /// <summary>The scene framebuffer's colour attachment (0 when there is no scene target).</summary>
    public uint SceneColour => _colour;

    /// <summary>The scene framebuffer's depth attachment, readable once the scene has been drawn into it —
    /// zero when there is no scene target.</summary>
    public uint SceneDepth => _depth;

    /// <summary>Where the object-motion pass writes, for drawing it. Zero when there is no velocity
    /// target (<see cref="WantsObjectMotion"/> off).</summary>
    public uint ObjectMotion => _objectMotion;

    public int Width => _width;
    public int Height => _height;

    // Whether the ambient-occlusion targets came up complete.
    public bool AoReady { get; private set; }

    public PostProcess(GL gl, string shaderDirectory, bool reversedDepth)
    {
        _gl = gl;
        _reversedDepth = reversedDepth;
        _shader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "post.vert"), Path.Combine(shaderDirectory, "post.frag"));
        _ssaoShader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "post.vert"), Path.Combine(shaderDirectory, "ssao.frag"));
        _ssaoBlurShader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "post.vert"), Path.Combine(shaderDirectory, "ssao_blur.frag"));
        try
        {
            _raysShader = new ShaderProgram(gl, Path.Combine(shaderDirectory, "post.vert"), Path.Combine(shaderDirectory, "rays.frag"));
        }
        catch (Exception error)
        {
            _raysShader = null!;
            Console.WriteLine("The sun and moon rays are unavailable on this machine. " + error.Message);
        }
        _vao = _gl.GenVertexArray();
    }

    /// <summary>
    /// True once the scene target exists and is complete; cleared when it is released or has to be rebuilt.
    /// </summary>
    public bool Ready { get; private set; }

    /// <summary>
    /// Whether there is anything to put over the scene at all: depth of field, volumetric fog, ambient
    /// occlusion, the sun and moon rays, or any of them.
    /// </summary>
    public static bool NeedsOffscreen(GraphicsConfig graphics) =>
        graphics.DepthOfFieldEnabled || graphics.VolumetricFogEnabled || graphics.AmbientOcclusionEnabled
            || graphics.SunMoonRaysEnabled;

    /// <summary>
    /// Whether the frame is captured only for ambient occlusion or the sun and moon rays, with neither depth
    /// of field nor volumetric fog running.
    /// </summary>
    public static bool IsCaptureOnly(GraphicsConfig graphics) =>
        (graphics.AmbientOcclusionEnabled || graphics.SunMoonRaysEnabled)
            && !graphics.DepthOfFieldEnabled && !graphics.VolumetricFogEnabled;

    /// <summary>(Re)creates the scene target at the given size, once a size is worth having.</summary>
    private unsafe void EnsureTarget(int width, int height)
    {
        // Rebuilds only when the target is missing, incomplete or the size changed; clearing Ready
        // (as WantsObjectMotion does) is what forces a rebuild at the same size.
        if (Ready && width == _width && height == _height)
        {
            return;
        }

        // Everything is released before it is rebuilt, so the velocity attachment comes and goes
        // with the scene target and never outlives it.
        Release();
        // A zero or negative size is raised to one pixel, because GL rejects zero-sized textures;
        // a window minimised to 0×0 still gets a 1×1 target.
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);

        _colour = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _colour);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)_width, (uint)_height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.LinearMipmapLinear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
        // Up to four mip levels below the base: the depth-of-field blur reads the smaller levels,
        // and Resolve regenerates them each frame the blur runs.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 4);

        _depth = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
        // The same depth range the scene is drawn with: this is the depth the scene and the sky actually
        // wrote, and the passes after it reconstruct each pixel's distance from it.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, _reversedDepth ? InternalFormat.DepthComponent32f : InternalFormat.DepthComponent24,
            (uint)_width, (uint)_height, 0, PixelFormat.DepthComponent, PixelType.Float, null);
        // Depth is sampled with nearest filtering, because blending two depths across an object's
        // edge would make up a distance that belongs to neither.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        _fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(GLEnum.Framebuffer, _fbo);
        _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, TextureTarget.Texture2D, _colour, 0);
        _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.DepthAttachment, TextureTarget.Texture2D, _depth, 0);

        // The velocity target is its own colour attachment, beside the scene's colour.
        if (_objectMotionWanted)
        {
            _objectMotion = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, _objectMotion);
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba32f, (uint)_width, (uint)_height, 0, PixelFormat.Rgba, PixelType.Float, null);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
            // The velocity target is attachment 1, so shaders that write it must output to
            // location 1, and ClearObjectMotion clears draw buffer 1.
            _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment1, TextureTarget.Texture2D, _objectMotion, 0);
        }

        // With the velocity target on, both attachments are draw buffers; attachment 1 is left masked off
        // so only the passes that open it write velocity there.
        if (_objectMotionWanted)
        {
            unsafe
            {
                // The draw-buffer list belongs to this framebuffer, so it only has to be set once
                // here, while _fbo is still bound.
                GLEnum* buffers = stackalloc GLEnum[2];
                buffers[0] = GLEnum.ColorAttachment0;
                buffers[1] = GLEnum.ColorAttachment1;
                _gl.DrawBuffers(2, buffers);
            }

            // The mask is indexed per draw buffer and is global state, not part of the
            // framebuffer: from here on, attachment 1 takes no writes until a pass opens mask 1,
            // which ClearObjectMotion does and then closes again.
            _gl.ColorMask(1, false, false, false, false);
        }

        GLEnum status = _gl.CheckFramebufferStatus(GLEnum.Framebuffer);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);
        // An incomplete target leaves Ready false and its names in place; the next EnsureTarget
        // call frees them and tries again.
        Ready = status == GLEnum.FramebufferComplete;

        if (!Ready)
        {
            Console.WriteLine($"Post-process framebuffer incomplete ({status}); depth of field disabled.");
        }
    }

    /// <summary>The SSAO target's size for the given scene size: the scene's own, never below one pixel.</summary>
    public static (int Width, int Height) AoTargetSizeFor(int width, int height)
    {
        // The occlusion is worked out at full scene size, so each raw and blurred texel lines up
        // with one depth texel.
        return (Math.Max(1, width), Math.Max(1, height));
    }

    /// <summary>(Re)creates the ambient-occlusion targets at the given size, once a size is worth having —
    /// the same checks as the scene target before it.</summary>
    private void EnsureAoTargets(int width, int height)
    {
        (int aoWidth, int aoHeight) = AoTargetSizeFor(width, height);
        // Like the scene target, the AO targets are rebuilt only when the size changes or one of
        // them failed to come up.
        if (AoReady && aoWidth == _aoWidth && aoHeight == _aoHeight)
        {
            return;
        }

        ReleaseAo();
        _aoWidth = aoWidth;
        _aoHeight = aoHeight;

        (_aoRawFbo, _aoRawTex, _aoNormalTex) = BuildAoRawTarget(_aoWidth, _aoHeight);
        (_aoBlurHFbo, _aoBlurHTex) = BuildAoTarget(_aoWidth, _aoHeight);
        (_aoBlurFbo, _aoBlurTex) = BuildAoTarget(_aoWidth, _aoHeight);
        // All three have to be complete. If any one failed, AoReady stays false, the resolve sets
        // the occlusion strength to zero, and the next frame tries again.
        AoReady = _aoRawFbo != 0 && _aoBlurHFbo != 0 && _aoBlurFbo != 0;

        if (!AoReady)
        {
            Console.WriteLine($"Ambient occlusion framebuffer incomplete; ambient occlusion disabled.");
        }
    }

    /// <summary>
    /// The raw-occlusion target's two attachments: the occlusion itself (red only, because nothing but red
    /// is ever read out of it) and the pixel's own normal, at the same size. The blur reads the normal to
    /// stop one object smearing over the edge of another.
    /// </summary>
    private unsafe (uint Fbo, uint Occlusion, uint Normal) BuildAoRawTarget(int width, int height)
    {
        uint occlusion = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, occlusion);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.R8, (uint)width, (uint)height, 0, PixelFormat.Red, PixelType.UnsignedByte, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        uint normal = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, normal);
        // RG8 holds two components of the normal, not three; the blur only compares normals, and
        // it reads this texture with nearest filtering, the same way as depth.
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.RG8, (uint)width, (uint)height, 0, PixelFormat.RG, PixelType.UnsignedByte, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        uint fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(GLEnum.Framebuffer, fbo);
        _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, TextureTarget.Texture2D, occlusion, 0);
        _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment1, TextureTarget.Texture2D, normal, 0);
        unsafe
        {
            // Both attachments are draw buffers, so the raw pass writes the occlusion and the
            // normal in a single draw.
            GLEnum* buffers = stackalloc GLEnum[2];
            buffers[0] = GLEnum.ColorAttachment0;
            buffers[1] = GLEnum.ColorAttachment1;
            _gl.DrawBuffers(2, buffers);
        }
        GLEnum status = _gl.CheckFramebufferStatus(GLEnum.Framebuffer);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);

        if (status == GLEnum.FramebufferComplete)
        {
            return (fbo, occlusion, normal);
        }

        // On failure all three names are deleted here, and zeros come back so the caller can use 0
        // as "not built".
        _gl.DeleteFramebuffer(fbo);
        _gl.DeleteTexture(occlusion);
        _gl.DeleteTexture(normal);
        return (0, 0, 0);
    }

    /// <summary>One single-channel target, the same format as the raw occlusion one.</summary>
    private unsafe (uint Fbo, uint Tex) BuildAoTarget(int width, int height)
    {
        uint tex = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, tex);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.R8, (uint)width, (uint)height, 0, PixelFormat.Red, PixelType.UnsignedByte, null);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

        uint fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(GLEnum.Framebuffer, fbo);
        _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, TextureTarget.Texture2D, tex, 0);
        GLEnum status = _gl.CheckFramebufferStatus(GLEnum.Framebuffer);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);

        if (status == GLEnum.FramebufferComplete)
        {
            return (fbo, tex);
        }

        _gl.DeleteFramebuffer(fbo);
        _gl.DeleteTexture(tex);
        return (0, 0);
    }

    /// <summary>
    /// Runs the ambient occlusion over the depth the frame has just been drawn into: one pass turns the
    /// depth into a normal and compares it with the pixels around, the next two blur that occlusion into
    /// one target the resolve can read. Leaves the colour/depth framebuffer untouched — the resolve still
    /// decides what reaches the screen.
    /// </summary>
    public void RunAmbientOcclusion(float near, float far, Matrix4x4 projection, Matrix4x4 inverseProjection)
    {
        if (!Ready)
        {
            return;
        }

        EnsureAoTargets(_width, _height);
        if (!AoReady)
        {
            return;
        }

        // A full-screen triangle should neither test against nor write any depth. Culling is off
        // so its winding doesn't matter.
        _gl.Disable(EnableCap.DepthTest);
        _gl.DepthMask(false);
        _gl.Disable(EnableCap.CullFace);
        _gl.BindVertexArray(_vao);

        // Raw occlusion and the pixel's own normal, in one pass into both attachments.
        _gl.BindFramebuffer(GLEnum.Framebuffer, _aoRawFbo);
        // The viewport must be set to the AO size, because the caller left it at whatever the last
        // target used.
        _gl.Viewport(0, 0, (uint)_aoWidth, (uint)_aoHeight);
        _ssaoShader.Use();
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
        _ssaoShader.SetInt("uDepth", 0);
        _ssaoShader.SetMatrix("uProj", projection);
        _ssaoShader.SetMatrix("uInvProj", inverseProjection);
        _ssaoShader.SetFloat("uReversedDepth", _reversedDepth ? 1f : 0f);
        _ssaoShader.SetFloat("uNear", near);
        _ssaoShader.SetFloat("uFar", far);
        // The radius is clamped by uRadiusCap, the bias keeps flat surfaces from shading
        // themselves, and the occlusion fades out between 60 and 140. The resolve fades with the
        // same 60/140 pair, so the two should stay equal.
        _ssaoShader.SetFloat("uRadius", 2.2f);
        _ssaoShader.SetFloat("uRadiusCap", 0.5f);
        _ssaoShader.SetFloat("uBias", 0.06f);
        _ssaoShader.SetFloat("uFadeStart", 60f);
        _ssaoShader.SetFloat("uFadeEnd", 140f);
        // Mask 1 is global state and may have been closed for the velocity target; the normal
        // attachment here needs it open, and it is closed again afterwards.
        _gl.ColorMask(1, true, true, true, true);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        if (_objectMotion != 0)
        {
            _gl.ColorMask(1, false, false, false, false);
        }

        // Two separable, edge-aware blur passes: horizontal into one target, vertical into the next. Each
        // pass's edge test is evaluated on the raw depth and normal.
        _ssaoBlurShader.Use();

        // Depth and normal sit on units 1 and 2 for both blur passes. Only unit 0 is rebound
        // between them, so only the source image changes.
        _gl.ActiveTexture(TextureUnit.Texture1);
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
        _ssaoBlurShader.SetInt("uDepth", 1);
        _gl.ActiveTexture(TextureUnit.Texture2);
        _gl.BindTexture(TextureTarget.Texture2D, _aoNormalTex);
        _ssaoBlurShader.SetInt("uNormal", 2);
        // One texel step in each direction. Each pass's uDirection is multiplied by this: 1920
        // wide gives a step of about 0.00052 horizontally.
        _ssaoBlurShader.SetVector2("uAoTexel", new Vector2(1f / _aoWidth, 1f / _aoHeight));
        _ssaoBlurShader.SetFloat("uNear", near);
        _ssaoBlurShader.SetFloat("uFar", far);
        _ssaoBlurShader.SetFloat("uReversedDepth", _reversedDepth ? 1f : 0f);
        _ssaoBlurShader.SetFloat("uBlurTolerance", 0.011f);
        _ssaoBlurShader.SetFloat("uNormalFloor", 0.4f);
        _ssaoBlurShader.SetFloat("uNormalCeiling", 0.9f);

        // The horizontal pass reads the raw occlusion and writes the half-blurred target. The
        // vertical pass reads that result and writes _aoBlurTex, which the resolve samples.
        _gl.BindFramebuffer(GLEnum.Framebuffer, _aoBlurHFbo);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _aoRawTex);
        _ssaoBlurShader.SetInt("uAoRaw", 0);
        _ssaoBlurShader.SetVector2("uDirection", new Vector2(1f, 0f));
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);

        _gl.BindFramebuffer(GLEnum.Framebuffer, _aoBlurFbo);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _aoBlurHTex);
        _ssaoBlurShader.SetInt("uAoRaw", 0);
        _ssaoBlurShader.SetVector2("uDirection", new Vector2(0f, 1f));
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);

        // Depth test and culling are left off here. Resolve turns them off again itself, and the
        // caller restores them.
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);
        _gl.BindVertexArray(0);
    }

    /// <summary>Copies one frame's colour and depth — the post-off multisampled target's when
    /// <paramref name="fromMsaaTarget"/> is set, otherwise the window's — into the scene target, so the
    /// passes after it can read it. Does nothing when the source or the scene target is unavailable.</summary>
    public void CaptureMsaaScene(int width, int height, bool fromMsaaTarget)
    {
        EnsureTarget(width, height);
        if (!Ready)
        {
            return;
        }

        // A source of 0 is the window's default framebuffer, so without MSAA this reads straight
        // back from what was drawn to the window.
        uint source = (uint)(fromMsaaTarget ? _msFbo : 0);
        // If MSAA was asked for but its target doesn't exist, nothing is copied, rather than
        // falling back to reading the window.
        if (fromMsaaTarget && !MsaaReady)
        {
            return;
        }

        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, source);
        _gl.BindFramebuffer(GLEnum.DrawFramebuffer, _fbo);
        // A blit from a multisampled source must use the same size at both ends, with nearest
        // filtering when depth is included, so the rectangles here match exactly.
        _gl.BlitFramebuffer(0, 0, width, height, 0, 0, width, height,
            ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit, BlitFramebufferFilter.Nearest);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);
    }

    /// <summary>The water's copy of the scene colour (0 until one has been made).</summary>
    public uint WaterColour => _waterColour;

    /// <summary>The water's copy of the opaque geometry's depth (0 until one has been made).</summary>
    public uint WaterDepth => _waterDepth;

    /// <summary>Whether depth is stored reversed (near = 1, far = 0).</summary>
    public bool ReversedDepth => _reversedDepth;

    /// <summary>
    /// Copies the frame as it stands into the world's own copy, which the water draws from: its colour (so
    /// the water can read what is behind itself) and the depth of the opaque geometry (so it can tell how
    /// deep the water there is, rather than how far away its surface is). False when there is nothing to
    /// capture yet, or the copy could not be made.
    /// </summary>
    /// <remarks>
    /// Reads from the offscreen scene target when it is in use, or from the post-off frame's own
    /// multisampled target (<see cref="BeginMsaa"/> / <see cref="ResolveMsaa"/>) when MSAA ran — never from
    /// the window.
    /// </remarks>
    public unsafe bool CaptureForWater(int width, int height, bool offscreen, bool msaa)
    {
        // The scene target comes first, then the MSAA target. With neither there is nothing to
        // copy, since this never reads the window.
        uint source = offscreen && Ready ? _fbo : (msaa && MsaaReady ? _msFbo : 0u);
        if (source == 0)
        {
            return false;
        }

        // The copy is rebuilt only on first use, after a failure, or when the size changes. An
        // unchanged size goes straight to the blit.
        if (!_waterReady || width != _waterWidth || height != _waterHeight)
        {
            ReleaseWater();
            _waterWidth = Math.Max(1, width);
            _waterHeight = Math.Max(1, height);

            _waterColour = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, _waterColour);
            _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba8, (uint)_waterWidth, (uint)_waterHeight, 0, PixelFormat.Rgba, PixelType.UnsignedByte, null);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
            // A single level only: the water samples the copy directly, and there are no mips to
            // keep up to date.
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 0);

            _waterDepth = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, _waterDepth);
            // Same depth format as the scene target, because a blit that includes depth needs
            // matching depth formats at both ends.
            _gl.TexImage2D(TextureTarget.Texture2D, 0, _reversedDepth ? InternalFormat.DepthComponent32f : InternalFormat.DepthComponent24,
                (uint)_waterWidth, (uint)_waterHeight, 0, PixelFormat.DepthComponent, PixelType.Float, null);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Nearest);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Nearest);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

            _waterFbo = _gl.GenFramebuffer();
            _gl.BindFramebuffer(GLEnum.Framebuffer, _waterFbo);
            _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, TextureTarget.Texture2D, _waterColour, 0);
            _gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.DepthAttachment, TextureTarget.Texture2D, _waterDepth, 0);
            _waterReady = _gl.CheckFramebufferStatus(GLEnum.Framebuffer) == GLEnum.FramebufferComplete;

            // Tested before anything is blitted: a blit into an incomplete target does nothing and raises
            // nothing, and the copy would be drawn as though it had worked.
            _gl.BindFramebuffer(GLEnum.Framebuffer, source);
            if (!_waterReady)
            {
                ReleaseWater();
                Console.WriteLine("The water's copy of the scene could not be made; the water draws without it.");
                return false;
            }
        }

        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, source);
        _gl.BindFramebuffer(GLEnum.DrawFramebuffer, _waterFbo);
        _gl.BlitFramebuffer(0, 0, width, height, 0, 0, width, height,
            ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit, BlitFramebufferFilter.Nearest);
        // Left bound to the source afterwards so the water and everything after it draw into the
        // same frame.
        _gl.BindFramebuffer(GLEnum.Framebuffer, source);
        return true;
    }

    private void ReleaseWater()
    {
        if (_waterFbo != 0) _gl.DeleteFramebuffer(_waterFbo);
        if (_waterColour != 0) _gl.DeleteTexture(_waterColour);
        if (_waterDepth != 0) _gl.DeleteTexture(_waterDepth);
        // Zeroed names are what Release and the rebuild check go by, so repeated releases do
        // nothing.
        _waterFbo = _waterColour = _waterDepth = 0;
        _waterReady = false;
    }

    /// <summary>
    /// Where the sun or the moon falls on the screen, for the ray march to gather toward.
    /// </summary>
    /// <param name="LightUv">Where it lies on the screen, 0..1 both ways.</param>
    /// <param name="Aspect">Viewport width / height.</param>
    public readonly record struct RaysView(
        Vector2 LightUv,
        float Aspect);

    /// <summary>
    /// Marches the body's rays over the scene's depth into a half-resolution single-channel target, which
    /// the next resolve adds in. Does nothing when there is no scene target or the rays shader did not
    /// build; leaves the frame without rays when the target cannot be made.
    /// </summary>
    public void RunRays(RaysView view)
    {
        if (!Ready || _raysShader is null)
        {
            return;
        }

        // Half of each side, so a quarter of the pixels: 1920×1080 marches at 960×540. The
        // one-pixel floor covers a 1-pixel-wide scene.
        int width = Math.Max(1, _width / 2), height = Math.Max(1, _height / 2);
        if (!_raysReady || width != _raysWidth || height != _raysHeight)
        {
            if (_raysFbo != 0) _gl.DeleteFramebuffer(_raysFbo);
            if (_raysTex != 0) _gl.DeleteTexture(_raysTex);
            _raysWidth = width;
            _raysHeight = height;
            (_raysFbo, _raysTex) = BuildAoTarget(width, height);   // single-channel, the same format as the occlusion
            _raysReady = _raysFbo != 0;
            if (!_raysReady)
            {
                // No rays for this frame. _raysRan stays as it was, so a resolve with effects
                // still only binds rays that were actually built.
                return;
            }
        }

        _gl.Disable(EnableCap.DepthTest);
        _gl.DepthMask(false);
        _gl.Disable(EnableCap.CullFace);

        _gl.BindFramebuffer(GLEnum.Framebuffer, _raysFbo);
        _gl.Viewport(0, 0, (uint)_raysWidth, (uint)_raysHeight);
        _raysShader.Use();
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
        _raysShader.SetInt("uDepth", 0);
        _raysShader.SetFloat("uReversedDepth", _reversedDepth ? 1f : 0f);
        _raysShader.SetVector2("uLightUv", view.LightUv);
        _raysShader.SetFloat("uAspect", view.Aspect);
        _raysShader.SetFloat("uHaloRadius", RaysHaloRadius);
        _raysShader.SetInt("uSamples", RaysSamples);
        _raysShader.SetFloat("uReach", RaysReach);
        _raysShader.SetFloat("uDecay", RaysDecay);
        _gl.BindVertexArray(_vao);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        _gl.BindVertexArray(0);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);
        // The depth test, depth writes and culling go back on, because the scene may still be
        // drawing after the march.
        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Enable(EnableCap.DepthTest);
        // Marks the texture as fresh. The next resolve with effects on uses it and clears this, so
        // stale rays are never composited twice.
        _raysRan = true;
    }

    /// <summary>
    /// Redirects the next frame's draws into the scene framebuffer — the whole picture, the sky included,
    /// which is what lets the resolve blur a cloud or a mountain rather than only the terrain. Returns
    /// false (draw to the window as usual) when there is no target to draw into.
    /// </summary>
    public bool Begin(int width, int height)
    {
        EnsureTarget(width, height);
        if (!Ready)
        {
            return false;
        }

        _gl.BindFramebuffer(GLEnum.Framebuffer, _fbo);
        // The viewport is set to the target size; the caller draws the whole frame from here.
        _gl.Viewport(0, 0, (uint)_width, (uint)_height);
        return true;
    }

    /// <summary>True once this pass has a complete MSAA framebuffer (set by <see cref="EnsureMsaaTarget"/>).</summary>
    public bool MsaaReady { get; private set; }

    // Set once MSAA has failed to come up on this device/context, so every later frame in the same
    // session stops retrying.
    private bool _msFailed;

    /// <summary>(Re)creates the post-off MSAA target at the given size. Once creation has failed, it is
    /// not retried for the rest of the session.
    /// </summary>
    private void EnsureMsaaTarget(int width, int height)
    {
        if (MsaaReady && width == _msWidth && height == _msHeight)
        {
            return;
        }
        // Once failed, never retried. Retrying each frame would mean a create, a failed check and
        // a log line every frame.
        if (_msFailed)
        {
            return;
        }

        ReleaseMsaa();
        _msWidth = Math.Max(1, width);
        _msHeight = Math.Max(1, height);

        _msColour = _gl.GenRenderbuffer();
        _gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _msColour);
        _gl.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, MsaaSamples, InternalFormat.Rgba8, (uint)_msWidth, (uint)_msHeight);

        _msDepth = _gl.GenRenderbuffer();
        _gl.BindRenderbuffer(RenderbufferTarget.Renderbuffer, _msDepth);
        // The same 32-bit float depth format the reversed-depth scene target uses.
        _gl.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, MsaaSamples, InternalFormat.DepthComponent32f, (uint)_msWidth, (uint)_msHeight);

        _msFbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(GLEnum.Framebuffer, _msFbo);
        _gl.FramebufferRenderbuffer(GLEnum.Framebuffer, GLEnum.ColorAttachment0, RenderbufferTarget.Renderbuffer, _msColour);
        _gl.FramebufferRenderbuffer(GLEnum.Framebuffer, GLEnum.DepthAttachment, RenderbufferTarget.Renderbuffer, _msDepth);
        GLEnum status = _gl.CheckFramebufferStatus(GLEnum.Framebuffer);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);

        MsaaReady = status == GLEnum.FramebufferComplete;
        if (!MsaaReady)
        {
            _msFailed = true;
            ReleaseMsaa();
            Console.WriteLine($"Post-off MSAA framebuffer incomplete ({status}); drawing straight to the window instead for the rest of this session.");
        }
    }

    /// <summary>
    /// The post-off renderer's own MSAA path, mirroring <see cref="Begin"/> — redirects this frame's draws
    /// into this pass's own multisampled target, which <see cref="ResolveMsaa"/> then resolves straight to
    /// the window at the end of the frame. Returns false (draw to the window unchanged) when depth is not
    /// reversed, or the target could not be created.
    /// </summary>
    public bool BeginMsaa(int width, int height)
    {
        // The MSAA path is only taken with reversed depth; without it the frame draws to the
        // window directly.
        if (!_reversedDepth)
        {
            return false;
        }

        EnsureMsaaTarget(width, height);
        if (!MsaaReady)
        {
            return false;
        }

        _gl.BindFramebuffer(GLEnum.Framebuffer, _msFbo);
        _gl.Viewport(0, 0, (uint)_msWidth, (uint)_msHeight);
        return true;
    }

    /// <summary>
    /// Resolves this pass's own completed multisampled frame straight to the window with a plain colour
    /// blit. No-op when MSAA is not available (<see cref="MsaaReady"/> false).
    /// </summary>
    public void ResolveMsaa(int width, int height)
    {
        if (!MsaaReady)
        {
            return;
        }

        _gl.BindFramebuffer(GLEnum.ReadFramebuffer, _msFbo);
        _gl.BindFramebuffer(GLEnum.DrawFramebuffer, 0);
        // Colour only, since the window's depth is not needed after the frame. The sizes match
        // unless the window changed size since BeginMsaa.
        _gl.BlitFramebuffer(0, 0, _msWidth, _msHeight, 0, 0, width, height, ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
        _gl.BindFramebuffer(GLEnum.Framebuffer, 0);
    }

    /// <summary>
    /// What one resolve pass draws, and into what: the target framebuffer and its size, the colour to read
    /// (0 for the scene target's own), and whether depth of field and the other effects run on it.
    /// </summary>
    /// <param name="Width">The size to draw at, measured by the caller.</param>
    /// <param name="Colour">The captured scene colour to read, or 0 for the scene target's own.</param>
    /// <param name="Blur">Whether depth of field runs on this pass.</param>
    /// <param name="Effects">Whether ambient occlusion, the rays and fog run on this pass.</param>
    public readonly record struct ResolveStage(
        uint Fbo, int Width, int Height,
        uint Colour,
        bool Blur, bool Effects);

    /// <summary>Resolves the drawn scene straight to the window, at the scene target's size, with every
    /// effect on.</summary>
    public void Resolve(float near, float far, GraphicsConfig graphics, SceneView view)
    {
        Resolve(near, far, graphics, view, new ResolveStage(0, _width, _height, 0, true, true));
    }

    /// <summary>
    /// Composites the drawn scene into one stage: depth of field, ambient occlusion, the volumetric rays and
    /// fog, in one full-screen pass.
    /// </summary>
    public void Resolve(float near, float far, GraphicsConfig graphics, SceneView view, ResolveStage stage)
    {
        if (!Ready)
        {
            return;
        }

        // The size comes from the stage, not the scene target, so a stage at a different size gets
        // its own texel step and viewport.
        int width = Math.Max(1, stage.Width), height = Math.Max(1, stage.Height);
        _gl.BindFramebuffer(GLEnum.Framebuffer, stage.Fbo);
        _gl.Viewport(0, 0, (uint)width, (uint)height);

        _gl.Disable(EnableCap.DepthTest);
        _gl.DepthMask(false);
        _gl.Disable(EnableCap.CullFace);

        _shader.Use();
        // The stage can supply a captured colour, for instance the one CaptureMsaaScene filled; 0
        // means the scene target's own.
        uint colour = stage.Colour != 0 ? stage.Colour : _colour;
        // Mipmapped only when the blur that reads the mips runs this frame; otherwise plain linear
        // sampling of level 0.
        bool blurReads = stage.Blur && graphics.DepthOfFieldEnabled;
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, colour);
        // These parameters apply to whichever texture is bound, which may be the stage's captured
        // colour. Mipmap filtering is only used when the mips were just regenerated, since stale
        // levels would blur the wrong frame.
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, blurReads ? (int)GLEnum.LinearMipmapLinear : (int)GLEnum.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, blurReads ? 4 : 0);
        if (blurReads)
        {
            _gl.GenerateMipmap(TextureTarget.Texture2D);
        }
        _shader.SetInt("uColour", 0);
        _gl.ActiveTexture(TextureUnit.Texture1);
        _gl.BindTexture(TextureTarget.Texture2D, _depth);
        _shader.SetInt("uDepth", 1);
        _shader.SetVector2("uTexel", new Vector2(1f / width, 1f / height));
        _shader.SetFloat("uNear", near);
        _shader.SetFloat("uFar", far);
        _shader.SetFloat("uReversedDepth", _reversedDepth ? 1f : 0f);
        // The focus settings are in metres; the shader works in voxels.
        _shader.SetFloat("uFocusDistance", ToVoxels(graphics.FocusDistanceMetres));
        _shader.SetFloat("uFocusRange", ToVoxels(graphics.FocusRangeMetres));
        // Blur strength and the far blur radius are zero when depth of field is off, so the shader
        // does no blurring even if the settings hold values.
        _shader.SetFloat("uBlurStrength", blurReads ? graphics.BlurStrength : 0f);
        _shader.SetFloat("uNearBlurScale", graphics.NearBlurScale);
        _shader.SetFloat("uLines", height);
        // The frame height the blur radii are specified at; the shader scales them to the actual height.
        _shader.SetFloat("uFocusReferenceLines", 2160f);
        _shader.SetFloat("uBlurFarStart", view.BlurFarStartVoxels);
        _shader.SetFloat("uBlurFarEnd", view.BlurFarEndVoxels);
        _shader.SetFloat("uBlurFarPixels2160", blurReads ? view.BlurFarPixelsAt2160 : 0f);
        _gl.ActiveTexture(TextureUnit.Texture2);
        _gl.BindTexture(TextureTarget.Texture2D, _aoBlurTex);
        _shader.SetInt("uAo", 2);
        // The occlusion counts only when this stage has effects on, the setting is on, and the
        // targets exist. Otherwise the strength is zero and whatever is bound to unit 2 goes
        // unused.
        _shader.SetFloat("uAoStrength", stage.Effects && graphics.AmbientOcclusionEnabled && AoReady ? 0.85f : 0f);
        _shader.SetFloat("uAoGain", 2f);
        _shader.SetFloat("uAoFloor", 0.55f);
        _shader.SetFloat("uAoFadeStart", 60f);
        _shader.SetFloat("uAoFadeEnd", 140f);
        _shader.SetFloat("uAoEmissiveStart", 0.62f);
        // The emissive band's upper edge reuses RaysReach, so moving the rays' reach moves this
        // fade along with it.
        _shader.SetFloat("uAoEmissiveEnd", RaysReach);
        _gl.ActiveTexture(TextureUnit.Texture3);
        bool ghosts = stage.Effects && _raysRan;
        _gl.BindTexture(TextureTarget.Texture2D, ghosts ? _raysTex : 0);   // bound to nothing when no rays were built
        // Unit 0 is left active again, so GL calls after this that act on the active unit touch
        // the colour texture's unit.
        _gl.ActiveTexture(TextureUnit.Texture0);
        _shader.SetInt("uRays", 3);
        _shader.SetVector3("uRaysColour", ghosts ? view.RaysColour : Vector3.Zero);
        // The rays are used once: a resolve with the effects on consumes them.
        if (stage.Effects)
        {
            _raysRan = false;
        }
        // Zero steps when fog is off, which is what skips it in the shader.
        _shader.SetInt("uFogSteps", stage.Effects && graphics.VolumetricFogEnabled ? graphics.FogSteps : 0);
        _shader.SetFloat("uFogDensity", view.FogDensity);
        _shader.SetFloat("uFogCoverage", view.FogCoverage);
        _shader.SetFloat("uFogBase", view.FogBaseVoxels);
        _shader.SetFloat("uFogFade", view.FogFadeVoxels);
        _shader.SetFloat("uFogCloudSize", view.FogCloudSizeVoxels);
        _shader.SetFloat("uFogDrift", view.Drift);
        _shader.SetFloat("uFogMaxDistance", view.FogMaxDistanceVoxels);
        _shader.SetMatrix("uInvViewProj", view.InverseViewProjection);
        _shader.SetVector3("uCameraPos", view.CameraPosition);
        _shader.SetVector3("uSunDir", view.LightDirection);
        _shader.SetVector3("uFogLit", view.FogLit);
        _shader.SetVector3("uFogShadow", view.FogShadow);

        _gl.BindVertexArray(_vao);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        _gl.BindVertexArray(0);

        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Enable(EnableCap.DepthTest);

        // Only when the resolve went to the window: its depth is cleared so later draws, such as
        // an overlay, aren't tested against the depth left over from the scene.
        if (stage.Fbo == 0)
        {
            _gl.Clear(ClearBufferMask.DepthBufferBit);
        }
    }

    /// <summary>
    /// What one resolve needs from the scene, captured while the view and the frame's depth range were
    /// still live — the resolve runs later, after the frame has moved on.
    /// </summary>
    /// <param name="InverseViewProjection">The inverse of the view-projection matrix — takes a pixel back
    /// to world space.</param>
    /// <param name="CameraPosition">Where the view ray starts.</param>
    /// <param name="LightDirection">The key light's own direction.</param>
    /// <param name="FogLit">The colour of the fog's lit side.</param>
    /// <param name="FogShadow">The colour of the fog's shadowed side.</param>
    /// <param name="Drift">How far the wind has moved the fog field, in voxels.</param>
    /// <param name="FogDensity">How thick the fog is.</param>
    /// <param name="FogCoverage">How much of the fog field is covered, 0..1.</param>
    /// <param name="FogBaseVoxels">The altitude the fog's bottom sits at, in voxels.</param>
    /// <param name="FogFadeVoxels">How far above that the fog fades back to nothing, in voxels.</param>
    /// <param name="FogCloudSizeVoxels">The size of one billow of the fog field, in voxels.</param>
    /// <param name="FogMaxDistanceVoxels">How far along a view ray the fog is marched, in voxels.</param>
    /// <param name="BlurFarStartVoxels">Where the background blur begins, in voxels.</param>
    /// <param name="BlurFarEndVoxels">…and where it reaches full strength.</param>
    /// <param name="BlurFarPixelsAt2160">The background blur's largest radius, in pixels at 2160 lines,
    /// scaled to this image's own height.</param>
    /// <param name="RaysColour">The rays' colour, premultiplied by their strength.</param>
    public readonly record struct SceneView(
        Matrix4x4 InverseViewProjection, Vector3 CameraPosition, Vector3 LightDirection,
        Vector3 FogLit, Vector3 FogShadow, float Drift, float FogDensity, float FogCoverage,
        float FogBaseVoxels, float FogFadeVoxels, float FogCloudSizeVoxels, float FogMaxDistanceVoxels,
        float BlurFarStartVoxels, float BlurFarEndVoxels, float BlurFarPixelsAt2160,
        Vector3 RaysColour = default);

    /// <summary>Releases the scene target and its textures.</summary>
    private void Release()
    {
        if (_fbo != 0) _gl.DeleteFramebuffer(_fbo);
        if (_colour != 0) _gl.DeleteTexture(_colour);
        if (_depth != 0) _gl.DeleteTexture(_depth);
        if (_objectMotion != 0) _gl.DeleteTexture(_objectMotion);
        // Zero is used everywhere as "none": the public accessors report it, and the next
        // EnsureTarget rebuilds.
        _fbo = _colour = _depth = _objectMotion = 0;
        Ready = false;
    }

    private static readonly float[] _zeroClear = new float[4];

    /// <summary>
    /// Clears the velocity target to zero — nothing moved — opening its colour mask for the clear and
    /// closing it again after. No-op when this pass has no velocity target (see
    /// <see cref="WantsObjectMotion"/>).
    /// </summary>
    public unsafe void ClearObjectMotion()
    {
        if (_objectMotion == 0)
        {
            return;
        }

        // Opened for the clear only: glClearBuffer follows the colour mask, so with mask 1 closed
        // it would write nothing.
        _gl.ColorMask(1, true, true, true, true);
        fixed (float* zero = _zeroClear)
        {
            // Draw buffer 1 is the velocity attachment; the whole target is cleared to zero,
            // meaning no motion. The scene framebuffer must be bound when this is called.
            _gl.ClearBuffer(BufferKind.Color, 1, zero);
        }
        _gl.ColorMask(1, false, false, false, false);
    }

    private void ReleaseMsaa()
    {
        if (_msFbo != 0) _gl.DeleteFramebuffer(_msFbo);
        if (_msColour != 0) _gl.DeleteRenderbuffer(_msColour);
        if (_msDepth != 0) _gl.DeleteRenderbuffer(_msDepth);
        _msFbo = _msColour = _msDepth = 0;
        MsaaReady = false;
    }

    private void ReleaseAo()
    {
        if (_aoRawFbo != 0) _gl.DeleteFramebuffer(_aoRawFbo);
        if (_aoRawTex != 0) _gl.DeleteTexture(_aoRawTex);
        if (_aoNormalTex != 0) _gl.DeleteTexture(_aoNormalTex);
        if (_aoBlurHFbo != 0) _gl.DeleteFramebuffer(_aoBlurHFbo);
        if (_aoBlurHTex != 0) _gl.DeleteTexture(_aoBlurHTex);
        if (_aoBlurFbo != 0) _gl.DeleteFramebuffer(_aoBlurFbo);
        if (_aoBlurTex != 0) _gl.DeleteTexture(_aoBlurTex);
        _aoRawFbo = _aoRawTex = _aoNormalTex = _aoBlurHFbo = _aoBlurHTex = _aoBlurFbo = _aoBlurTex = 0;
        AoReady = false;
    }

    public void Dispose()
    {
        Release();
        ReleaseMsaa();
        ReleaseAo();
        ReleaseWater();
        // The rays target has no release helper of its own, so its names are freed here.
        if (_raysFbo != 0) _gl.DeleteFramebuffer(_raysFbo);
        if (_raysTex != 0) _gl.DeleteTexture(_raysTex);
        _gl.DeleteVertexArray(_vao);
        _shader.Dispose();
        _ssaoShader.Dispose();
        _ssaoBlurShader.Dispose();
        // Null when the rays shader failed to build in the constructor.
        _raysShader?.Dispose();
    }
}
