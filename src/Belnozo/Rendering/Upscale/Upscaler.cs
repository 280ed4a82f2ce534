/*
 * Runs DLSS upscaling through Streamline on a D3D11 device whose textures OpenGL can draw into.
 * Setup is split in two: Begin runs Prepare on a pool thread to load Streamline and make the
 * device, then Finish builds the GL interop and motion shader on the GL thread, releasing the
 * session if either step fails. Each frame, Prepare(sizes) makes the shared targets and the 3D
 * pass draws into InputFramebuffer. WriteMotion then fills motion and depth, Evaluate lends the
 * textures to D3D11 for DLSS and takes them back, and Present or OutputForBlur copies the result
 * out. Any failure after setup sets _failed, and from then on Prepare and Evaluate return false.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering.Upscale;

/// <summary>
/// DLSS through Streamline, with its D3D11 textures shared into OpenGL so the 3D pass can draw
/// straight into them.
/// </summary>
public sealed partial class Upscaler : IDisposable
{
    /// <summary>
    /// Carries the D3D11 device and context that Prepare made; Finish either hands them to the new
    /// Upscaler or releases them.
    /// </summary>
    public sealed record Session(nint Device, nint Context, string AdapterName);

    /// <summary>
    /// Passed unchanged to the motion shader's uInvViewProjDrawn, uViewProjCurrent and
    /// uViewProjPrevious uniforms.
    /// </summary>
    public readonly record struct MotionMatrices(Matrix4x4 InverseDrawn, Matrix4x4 Current, Matrix4x4 Previous);

    /// <summary>
    /// Per-frame camera data for Evaluate: the projection and both view-projections build the
    /// clip-space matrices, and the rest is copied into the Streamline constants.
    /// </summary>
    public readonly record struct Camera(
        Matrix4x4 Projection,
        Matrix4x4 ViewProjectionCurrent,
        Matrix4x4 ViewProjectionPrevious,
        Vector3 Position,
        Vector3 Up,
        Vector3 Right,
        Vector3 Forward,
        float Near,
        float Far,
        float FovRadians,
        float Aspect,
        bool ReversedDepth);

    // -------- state

    private readonly GL _gl;
    /// <summary>
    /// Released last in Dispose, after Streamline has shut down.
    /// </summary>
    private readonly nint _device;
    private readonly nint _context;
    private readonly WglDxInterop _interop;
    private readonly ShaderProgram _motionShader;
    private readonly uint _vao;

    /// <summary>
    /// Streamline viewport id used for the options, constants, evaluate and free calls.
    /// </summary>
    private const uint Viewport = 0u;

    /// <summary>
    /// Each target exists three ways: the D3D11 texture, the GL texture name sharing it, and the
    /// interop handle linking the two. All of them are zero while no targets exist.
    /// </summary>
    private nint _dxColourIn;
    private nint _dxDepth;
    private nint _dxMotion;
    private nint _dxColourOut;
    private uint _glColourIn;
    private uint _glDepth;
    private uint _glMotion;
    private uint _glColourOut;
    private nint _hColourIn;
    private nint _hDepth;
    private nint _hMotion;
    private nint _hColourOut;
    private uint _inputFbo;
    private uint _motionFbo;
    private uint _outputFbo;
    private uint _blurFbo;
    private uint _blurTex;
    private int _renderWidth;
    private int _renderHeight;
    private int _outputWidth;
    private int _outputHeight;
    /// <summary>
    /// What was last sent with SetOptions. Evaluate compares against these so it resends only on a
    /// change, and ReleaseTargets sets the mode to Off to force a resend.
    /// </summary>
    private Streamline.DlssMode _optionsMode;
    private int _optionsWidth;
    private int _optionsHeight;
    /// <summary>
    /// Advances on every Evaluate that gets past the options step, whether or not a token comes
    /// back.
    /// </summary>
    private uint _frameIndex;
    /// <summary>
    /// Once set, Prepare and Evaluate refuse to run; nothing in this class clears it.
    /// </summary>
    private bool _failed;

    private Upscaler(GL gl, nint device, nint context, WglDxInterop interop, ShaderProgram motionShader, string description)
    {
        _gl = gl;
        _device = device;
        _context = context;
        _interop = interop;
        _motionShader = motionShader;
        // Empty vertex array bound for WriteMotion's draw, which uses no vertex buffer; deleted in
        // Dispose.
        _vao = gl.GenVertexArray();
        Description = description;
    }

    /// <summary>
    /// The Streamline half. It runs on a thread of its own, not the calling one.
    /// </summary>
    public static Task<Session?> Begin() => Task.Run(Prepare);

    /// <summary>
    /// The GL half, back on the thread that asked.
    /// </summary>
    public static Upscaler? Finish(GL gl, string shaderDirectory, Session session)
    {
        var (device, context, name) = session;

        // Undoes what Begin's session made, shutting Streamline down before releasing context and
        // device, and records the reason in Unavailable.
        Upscaler? Abandon(string why)
        {
            Streamline.Shutdown();
            D3D11Interop.Release(context);
            D3D11Interop.Release(device);
            Unavailable = why;
            Log($"DLSS unavailable: {why}");
            return null;
        }

        WglDxInterop? interop = WglDxInterop.Open(gl, device, out string createFailure);
        if (interop is null)
            return Abandon(createFailure);

        ShaderProgram motionShader;
        try
        {
            motionShader = new ShaderProgram(gl,
                Path.Combine(shaderDirectory, "post.vert"),
                Path.Combine(shaderDirectory, "motion.frag"));
        }
        catch (Exception ex)
        {
            // The interop is disposed here because Abandon only frees what the session made.
            interop.Dispose();
            return Abandon($"the motion shader did not compile ({ex.Message})");
        }

        Log($"DLSS ready on {name}" + (Streamline.HasPresentHooks
            ? $" (present hooks in {Streamline.PresentHooksModule})"
            : " (Streamline's present hooks were not found; its housekeeping will not run)"));
        // From here on the Upscaler owns the device, context, interop and shader, and Dispose
        // frees them.
        return new Upscaler(gl, device, context, interop, motionShader, "DLSS on " + name);
    }

    private static Session? Fail(string why) { Unavailable = why; Log($"DLSS unavailable: {why}"); return null; }

    /// <summary>
    /// Loads and starts Streamline, finds the NVIDIA adapter and makes the D3D11 device DLSS runs
    /// on. Null, with <see cref="Unavailable"/> set, when any step fails.
    /// </summary>
    private static unsafe Session? Prepare()
    {
        // Each failure after Init shuts Streamline down and releases whichever of adapter, device
        // and context already exist.
        if (!OperatingSystem.IsWindows()) return Fail("DLSS needs Windows");

        string directory = AppContext.BaseDirectory;
        if (!Streamline.Load(directory, out string loadFailure)) return Fail(loadFailure);

        // OnStreamlineLog is passed as an unmanaged function pointer so that Streamline's own
        // messages reach the same log.
        var init = Streamline.Init(directory, (nint)(delegate* unmanaged<uint, byte*, void>)&OnStreamlineLog);
        if (init != Streamline.Result.Ok) return Fail($"Streamline did not start ({init})");

        if (!D3D11Interop.FindNvidia(out var adapter, out string adapterFailure))
        {
            Streamline.Shutdown();
            return Fail(adapterFailure);
        }

        var supported = Streamline.IsDlssSupported(adapter.Luid);
        if (supported != Streamline.Result.Ok)
        {
            D3D11Interop.Release(adapter.Native);
            Streamline.Shutdown();
            return Fail($"DLSS is not supported on {adapter.Name} ({supported})");
        }

        bool made = D3D11Interop.CreateDevice(adapter.Native, out nint device, out nint context, out string deviceFailure);
        // The adapter is needed only to create the device, so it is released whether or not that
        // worked.
        D3D11Interop.Release(adapter.Native);
        if (!made)
        {
            Streamline.Shutdown();
            return Fail(deviceFailure);
        }

        var set = Streamline.SetDevice(device);
        if (set != Streamline.Result.Ok)
        {
            Streamline.Shutdown();
            D3D11Interop.Release(context);
            D3D11Interop.Release(device);
            return Fail($"Streamline refused the D3D11 device ({set})");
        }

        Log($"Streamline started on {adapter.Name}");
        return new Session(device, context, adapter.Name);
    }

    // -------- sizes

    public string Description { get; }

    public int RenderWidth => _renderWidth;
    public int RenderHeight => _renderHeight;

    /// <summary>The framebuffer the 3D pass writes into.</summary>
    public uint InputFramebuffer => _inputFbo;
    public bool Failed => _failed;

    /// <summary>What DLSS says to render at for this mode and output size, memoized per resolution.</summary>
    private readonly Dictionary<(UpscaleMode Mode, int W, int H), (int W, int H)> _optimal = new();

    public (int W, int H) RenderSize(UpscaleMode mode, int outputWidth, int outputHeight)
    {
        // DLAA renders at output size, so DLSS is not asked: a 2560x1440 output renders at
        // 2560x1440.
        if (mode == UpscaleMode.Dlaa) return (outputWidth, outputHeight);
        if (_optimal.TryGetValue((mode, outputWidth, outputHeight), out var hit)) return hit;

        // If the query fails or reports a zero size, the nominal size is used instead. That
        // fallback is cached too, so a failed query is not repeated for the same mode and size.
        var options = Options(mode, outputWidth, outputHeight);
        (int, int) size = Streamline.GetOptimalSettings(in options, out var settings) == Streamline.Result.Ok
            && settings.OptimalRenderWidth > 0 && settings.OptimalRenderHeight > 0
            ? ((int)settings.OptimalRenderWidth, (int)settings.OptimalRenderHeight)
            : UpscaleMath.NominalRenderSize(mode, outputWidth, outputHeight);
        _optimal[(mode, outputWidth, outputHeight)] = size;
        return size;
    }

    /// <summary>
    /// Shared by RenderSize and Evaluate, so the suggested render size comes from the same settings
    /// DLSS later runs with.
    /// </summary>
    private static Streamline.DlssOptions Options(UpscaleMode mode, int outputWidth, int outputHeight) => new()
    {
        Base = new Streamline.BaseStructure(Streamline.DlssOptions.Guid, 3u),
        Mode = UpscaleMath.ToStreamline(mode),
        OutputWidth = (uint)outputWidth,
        OutputHeight = (uint)outputHeight,
        Sharpness = 0f,
        PreExposure = 1f,
        ExposureScale = 1f,
        ColorBuffersHdr = 0,
        IndicatorInvertAxisX = 0,
        IndicatorInvertAxisY = 0,
        UseAutoExposure = 0,
        AlphaUpscalingEnabled = 0,
    };

    // -------- per-frame plumbing

    /// <summary>(Re)makes the four shared textures and their framebuffers at these sizes. Returns false,
    /// and turns DLSS off for the rest of the session, if any part of it fails.</summary>
    public bool Prepare(int renderWidth, int renderHeight, int outputWidth, int outputHeight)
    {
        if (_failed) return false;
        // Unchanged sizes are a no-op when a non-zero _inputFbo shows that an earlier build
        // finished its framebuffers.
        if (renderWidth == _renderWidth && renderHeight == _renderHeight
            && outputWidth == _outputWidth && outputHeight == _outputHeight && _inputFbo != 0)
            return true;

        // Dropping the old targets also drops the blur copy, so OutputForBlur rebuilds it at the
        // new output size.
        ReleaseTargets();
        _renderWidth = renderWidth;
        _renderHeight = renderHeight;
        _outputWidth = outputWidth;
        _outputHeight = outputHeight;

        // Formats: 28 R8G8B8A8_UNORM, 41 R32_FLOAT, 34 R16G16_FLOAT.
        // Binds: 40 shader resource and render target, 168 also unordered access.
        _dxColourIn = D3D11Interop.CreateTexture(_device, renderWidth, renderHeight, 28u, 40u);
        _dxDepth = D3D11Interop.CreateTexture(_device, renderWidth, renderHeight, 41u, 40u);
        _dxMotion = D3D11Interop.CreateTexture(_device, renderWidth, renderHeight, 34u, 40u);
        // Only the output uses output size, and it alone also allows unordered access, since DLSS
        // writes it.
        _dxColourOut = D3D11Interop.CreateTexture(_device, outputWidth, outputHeight, 28u, 168u);
        // On any failure below, partly made resources stay in the fields, and ReleaseTargets in
        // Dispose frees them.
        if (_dxColourIn == 0 || _dxDepth == 0 || _dxMotion == 0 || _dxColourOut == 0)
            return FailSession("the D3D11 textures could not be made");

        _glColourIn = _gl.GenTexture();
        _glDepth = _gl.GenTexture();
        _glMotion = _gl.GenTexture();
        _glColourOut = _gl.GenTexture();
        // Each D3D11 texture is linked to the GL name just generated, so both APIs see one image.
        _hColourIn = _interop.Register(_dxColourIn, _glColourIn);
        _hDepth = _interop.Register(_dxDepth, _glDepth);
        _hMotion = _interop.Register(_dxMotion, _glMotion);
        _hColourOut = _interop.Register(_dxColourOut, _glColourOut);
        if (_hColourIn == 0 || _hDepth == 0 || _hMotion == 0 || _hColourOut == 0)
            return FailSession("OpenGL could not share the D3D11 textures");

        // The textures stay locked for GL between frames; only Evaluate unlocks them, around the
        // DLSS call.
        if (!_interop.Lock()) return FailSession("the shared textures could not be locked for OpenGL");

        _inputFbo = Framebuffer(_glColourIn, 0);
        // The motion pass writes motion to attachment 0 and depth, held as a float colour texture,
        // to attachment 1.
        _motionFbo = Framebuffer(_glMotion, _glDepth);
        _outputFbo = Framebuffer(_glColourOut, 0);
        if (_inputFbo == 0 || _motionFbo == 0 || _outputFbo == 0)
            return FailSession("the shared textures could not be drawn into");

        Log($"DLSS targets: render {renderWidth}x{renderHeight}, output {outputWidth}x{outputHeight}");
        return true;
    }

    /// <summary>
    /// Returns 0, after deleting the framebuffer, when it is incomplete. Framebuffer 0 is left
    /// bound in both cases.
    /// </summary>
    private unsafe uint Framebuffer(uint colour0, uint colour1)
    {
        uint fbo = _gl.GenFramebuffer();
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, colour0, 0);
        if (colour1 != 0)
            _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment1,
                TextureTarget.Texture2D, colour1, 0);
        // With two attachments both fragment outputs must be enabled; a single attachment keeps
        // the default draw buffer.
        if (colour1 != 0)
        {
            var buffers = stackalloc GLEnum[] { GLEnum.ColorAttachment0, GLEnum.ColorAttachment1 };
            _gl.DrawBuffers(2, buffers);
        }
        bool complete = _gl.CheckFramebufferStatus(FramebufferTarget.Framebuffer) == GLEnum.FramebufferComplete;
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        if (complete) return fbo;

        _gl.DeleteFramebuffer(fbo);
        return 0;
    }

    /// <summary>
    /// Writes the frame's motion vectors into the shared motion target, from the scene's depth and
    /// its object-motion texture.
    /// </summary>
    public void WriteMotion(PostProcess post, in MotionMatrices matrices, bool reversedDepth)
    {
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _motionFbo);
        _gl.Viewport(0, 0, (uint)_renderWidth, (uint)_renderHeight);
        // No depth test, and no depth write either.
        _gl.Disable(EnableCap.DepthTest);
        _gl.DepthMask(false);
        _gl.Disable(EnableCap.CullFace);
        _gl.Disable(EnableCap.Blend);

        // Depth goes to unit 0 and object motion to unit 1, then unit 0 is made active again so
        // later binds land where they did before.
        _motionShader.Use();
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.BindTexture(TextureTarget.Texture2D, post.SceneDepth);
        _motionShader.SetInt("uDepth", 0);
        _gl.ActiveTexture(TextureUnit.Texture1);
        _gl.BindTexture(TextureTarget.Texture2D, post.ObjectMotion);
        _motionShader.SetInt("uObjectMotion", 1);
        _gl.ActiveTexture(TextureUnit.Texture0);
        // A zero ObjectMotion texture switches the shader's object-motion input off.
        _motionShader.SetFloat("uObjectMotionOn", post.ObjectMotion != 0 ? 1f : 0f);
        _motionShader.SetMatrix("uInvViewProjDrawn", matrices.InverseDrawn);
        _motionShader.SetMatrix("uViewProjCurrent", matrices.Current);
        _motionShader.SetMatrix("uViewProjPrevious", matrices.Previous);
        _motionShader.SetVector2("uRenderSize", new Vector2(_renderWidth, _renderHeight));
        _motionShader.SetFloat("uReversedDepth", reversedDepth ? 1f : 0f);

        _gl.BindVertexArray(_vao);
        // One triangle with no vertex buffer covers the screen; the empty vertex array satisfies
        // core-profile drawing.
        // Mask 1 is closed while the velocity target exists; the depth attachment here needs it open.
        _gl.ColorMask(1, true, true, true, true);
        _gl.DrawArrays(PrimitiveType.Triangles, 0, 3);
        // Closed again only when the velocity target exists, so the mask is left as it was found.
        if (post.ObjectMotion != 0) _gl.ColorMask(1, false, false, false, false);
        _gl.BindVertexArray(0);
        // Culling, depth writes and the depth test are switched on whatever their state was on
        // entry; blending stays off.
        _gl.Enable(EnableCap.CullFace);
        _gl.DepthMask(true);
        _gl.Enable(EnableCap.DepthTest);
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>
    /// Runs DLSS over what the 3D pass drew. Returns false, and turns DLSS off for the rest of the
    /// session, if it refuses.
    /// </summary>
    public bool Evaluate(UpscaleMode mode, in Camera camera, Vector2 jitterPixels, bool reset)
    {
        if (_failed || _inputFbo == 0) return false;

        var streamlineMode = UpscaleMath.ToStreamline(mode);
        // Options go to Streamline only when the mode or output size changes. A change also forces
        // a reset, so DLSS drops history made under the old settings.
        if (streamlineMode != _optionsMode || _outputWidth != _optionsWidth || _outputHeight != _optionsHeight)
        {
            var options = Options(mode, _outputWidth, _outputHeight);
            var sr = Streamline.SetOptions(Viewport, in options);
            if (sr != Streamline.Result.Ok) return FailSession($"DLSS refused its options ({sr})");
            _optionsMode = streamlineMode;
            _optionsWidth = _outputWidth;
            _optionsHeight = _outputHeight;
            reset = true;
        }

        // Each Evaluate asks for a token with a new frame index.
        nint token = Streamline.NewFrameToken(_frameIndex++);
        if (token == 0) return FailSession("Streamline gave no frame token");

        Matrix4x4.Invert(camera.Projection, out var invProj);
        Matrix4x4.Invert(camera.ViewProjectionCurrent, out var invCurrent);
        // With System.Numerics row vectors, a clip position times the inverse current
        // view-projection gives world space, and times the previous view-projection gives last
        // frame's clip position. The inverse of that product maps back the other way.
        var clipToPrev = invCurrent * camera.ViewProjectionPrevious;
        Matrix4x4.Invert(clipToPrev, out var prevClipToClip);

        // MvecScale is 1/width by 1/height, so at 1280x720 the motion values are scaled by 1/1280
        // and 1/720. DepthInverted follows the camera's reversed-depth flag.
        var constants = new Streamline.Constants
        {
            Base = new Streamline.BaseStructure(Streamline.Constants.Guid, 2u),
            CameraViewToClip = Streamline.ToFloat4x4(camera.Projection),
            ClipToCameraView = Streamline.ToFloat4x4(invProj),
            // No lens correction at all.
            ClipToLensClip = Streamline.ToFloat4x4(Matrix4x4.Identity),
            ClipToPrevClip = Streamline.ToFloat4x4(clipToPrev),
            PrevClipToClip = Streamline.ToFloat4x4(prevClipToClip),
            JitterOffset = jitterPixels,
            MvecScale = new Vector2(1f / _renderWidth, 1f / _renderHeight),
            CameraPinholeOffset = Vector2.Zero,
            CameraPos = camera.Position,
            CameraUp = camera.Up,
            CameraRight = camera.Right,
            CameraFwd = camera.Forward,
            CameraNear = camera.Near,
            CameraFar = camera.Far,
            CameraFov = camera.FovRadians,
            CameraAspectRatio = camera.Aspect,
            MotionVectorsInvalidValue = float.MaxValue,
            DepthInverted = (byte)(camera.ReversedDepth ? 1 : 0),
            CameraMotionIncluded = 1,
            MotionVectors3D = 0,
            Reset = (byte)(reset ? 1 : 0),
            OrthographicProjection = 0,
            MotionVectorsDilated = 0,
            MotionVectorsJittered = 0,
            MinRelativeLinearDepthObjectSeparation = 40f,
        };
        var cr = Streamline.SetConstants(in constants, token, Viewport);
        if (cr != Streamline.Result.Ok) return FailSession($"DLSS refused the frame's constants ({cr})");

        // Unlocking hands the shared textures to D3D11 for the evaluate, and the flush submits
        // that work before GL locks them back.
        _interop.Unlock();
        var result = Streamline.Evaluate(token, Viewport, _context,
            _dxColourIn, _renderWidth, _renderHeight,
            _dxDepth, _dxMotion,
            _dxColourOut, _outputWidth, _outputHeight);
        D3D11Interop.Flush(_context);

        Streamline.EndFrame();

        // Taken back unconditionally, even on a failed evaluate.
        bool back = _interop.Lock();

        // Running out of VRAM is only a warning and leaves DLSS on.
        if (result is not (Streamline.Result.Ok or Streamline.Result.WarnOutOfVRAM))
            return FailSession($"DLSS failed to evaluate ({result})");

        // Succeeds only if the lock was regained; otherwise the session fails here.
        return back || FailSession("the shared textures could not be taken back by OpenGL");
    }

    /// <summary>Renders the evaluated frame into <paramref name="targetFbo"/> with a linear blit.</summary>
    public void Present(uint targetFbo, int width, int height)
    {
        // The linear blit stretches output to target, so a 1920x1080 output blitted into a
        // 3840x2160 target is doubled each way. Both read and draw bindings end at 0.
        _gl.BindFramebuffer(FramebufferTarget.ReadFramebuffer, _outputFbo);
        _gl.BindFramebuffer(FramebufferTarget.DrawFramebuffer, targetFbo);
        _gl.BlitFramebuffer(0, 0, _outputWidth, _outputHeight, 0, 0, width, height,
            ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Linear);
        _gl.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    /// <summary>The upscaled colour, as an OpenGL texture.</summary>
    public uint OutputTexture => _glColourOut;

    public uint InputTexture => _glColourIn;

    /// <summary>
    /// Copies the evaluated frame into a mipmapped texture of its own for the blur chain to read.
    /// </summary>
    public unsafe uint OutputForBlur()
    {
        // Made once per set of targets at the current output size; ReleaseTargets deletes it, so a
        // size change rebuilds it.
        if (_blurTex == 0)
        {
            _blurTex = _gl.GenTexture();
            _gl.BindTexture(TextureTarget.Texture2D, _blurTex);
            int w = _outputWidth, h = _outputHeight;
            // Allocates five levels, each half the last with a floor of 1, for example 1920x1080,
            // 960x540, 480x270, 240x135 and 120x67. The blit fills level 0 only.
            for (int level = 0; level < 5; level++)
            {
                _gl.TexImage2D(TextureTarget.Texture2D, level, InternalFormat.Rgba8, (uint)w, (uint)h, 0,
                    PixelFormat.Rgba, PixelType.UnsignedByte, null);
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            // Caps the level range at 4, the last level allocated, so the five levels form a
            // complete texture.
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMaxLevel, 4);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
            _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);

            _blurFbo = _gl.GenFramebuffer();
            _gl.BindFramebuffer(FramebufferTarget.Framebuffer, _blurFbo);
            _gl.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, _blurTex, 0);
        }
        Present(_blurFbo, _outputWidth, _outputHeight);
        return _blurTex;
    }

    // -------- teardown

    private bool FailSession(string why) { _failed = true; Unavailable = why; Log($"DLSS turned off for this session: {why}"); return false; }

    /// <summary>
    /// Framebuffers and textures are deleted only when non-zero, and every field ends at zero, so
    /// this runs on partial or empty targets and the next Prepare rebuilds.
    /// </summary>
    private void ReleaseTargets()
    {
        if (_inputFbo != 0) _gl.DeleteFramebuffer(_inputFbo);
        if (_motionFbo != 0) _gl.DeleteFramebuffer(_motionFbo);
        if (_outputFbo != 0) _gl.DeleteFramebuffer(_outputFbo);
        if (_blurFbo != 0) _gl.DeleteFramebuffer(_blurFbo);
        if (_blurTex != 0) _gl.DeleteTexture(_blurTex);
        _blurTex = _blurFbo = _outputFbo = _motionFbo = _inputFbo = 0;
        // Streamline's viewport resources are freed only if targets were made; setting the mode to
        // Off makes the next Evaluate resend options.
        if (_dxColourIn != 0) Streamline.FreeResources(Viewport);
        _optionsMode = Streamline.DlssMode.Off;
        // The shared textures must be handed back before either API lets them go.
        _interop.Unlock();
        foreach (nint h in new[] { _hColourIn, _hDepth, _hMotion, _hColourOut })
            _interop.Unregister(h);
        _hColourIn = _hDepth = _hMotion = _hColourOut = 0;
        foreach (uint t in new[] { _glColourIn, _glDepth, _glMotion, _glColourOut })
            if (t != 0) _gl.DeleteTexture(t);
        _glColourOut = _glMotion = _glDepth = _glColourIn = 0;
        D3D11Interop.Release(_dxColourIn);
        D3D11Interop.Release(_dxDepth);
        D3D11Interop.Release(_dxMotion);
        D3D11Interop.Release(_dxColourOut);
        _dxColourIn = _dxDepth = _dxMotion = _dxColourOut = 0;
        _renderWidth = _renderHeight = _outputWidth = _outputHeight = 0;
    }

    /// <summary>
    /// Targets go first, while the interop can still unregister them. Streamline shuts down before
    /// the context and device it was given are released.
    /// </summary>
    public void Dispose()
    {
        ReleaseTargets();
        _interop.Dispose();
        _motionShader.Dispose();
        _gl.DeleteVertexArray(_vao);
        Streamline.Shutdown();
        D3D11Interop.Release(_context);
        D3D11Interop.Release(_device);
    }

    // -------- logging

    private static readonly object LogLock = new();
    /// <summary>
    /// Opened on the first Log and kept for the process; opening with append false truncates any
    /// earlier file.
    /// </summary>
    private static StreamWriter? _log;

    public static void Log(string line)
    {
        // The lock serialises writers, since Prepare logs from a pool thread and the rest runs
        // elsewhere. Write failures are swallowed, so Log never throws.
        lock (LogLock)
        {
            try
            {
                _log ??= new StreamWriter(Path.Combine(AppContext.BaseDirectory, "dlss.log"), false) { AutoFlush = true };
                _log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Called by Streamline through the pointer from Init. Type 1 is logged as warn, 2 as error and
    /// anything else as info, and a null message becomes empty text.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void OnStreamlineLog(uint type, byte* message)
    {
        string text = Marshal.PtrToStringAnsi((nint)message)?.TrimEnd() ?? "";
        Log("streamline " + type switch { 1 => "warn", 2 => "error", _ => "info" } + ": " + text);
    }

    /// <summary>
    /// Holds the reason for the latest failure from setup or a session; reads "not started" until
    /// one occurs.
    /// </summary>
    public static string Unavailable { get; private set; } = "not started";
}
