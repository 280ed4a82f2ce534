using System.Runtime.InteropServices;

namespace Belnozo.Rendering.Upscale;

/// <summary>
/// The calls into the interposer: the core sl* exports, resolved once it is loaded, and the DLSS
/// functions it hands out for the feature once a device is set.
/// </summary>
internal static unsafe partial class Streamline
{
    /// <summary>Custom engine, D3D11, the default log level and the DLSS feature alone.</summary>
    private const uint EngineCustom = 0;
    private const uint RenderApiD3D11 = 0;
    private const uint LogLevelDefault = 1;
    /// <summary>sl::ResourceLifecycle::eValidUntilEvaluate: the tags live for one evaluate.</summary>
    private const int LifecycleValidUntilEvaluate = 2;
    /// <summary>The id NGX files a custom engine's project under.</summary>
    private const string ProjectGuid = "a4b7c3d2-5e61-4f08-9b1c-2d3e4f5a6b7c";

    private static delegate* unmanaged<Preferences*, ulong, Result> _slInit;
    private static delegate* unmanaged<Result> _slShutdown;
    private static delegate* unmanaged<uint, AdapterInfo*, Result> _slIsFeatureSupported;
    private static delegate* unmanaged<uint, ViewportHandle*, Result> _slFreeResources;
    private static delegate* unmanaged<uint, nint, BaseStructure**, uint, nint, Result> _slEvaluateFeature;
    private static delegate* unmanaged<Constants*, nint, ViewportHandle*, Result> _slSetConstants;
    private static delegate* unmanaged<uint, byte*, nint*, Result> _slGetFeatureFunction;
    private static delegate* unmanaged<nint*, uint*, Result> _slGetNewFrameToken;
    private static delegate* unmanaged<nint, Result> _slSetD3DDevice;

    private static delegate* unmanaged<DlssOptions*, DlssOptimalSettings*, Result> _dlssGetOptimalSettings;
    private static delegate* unmanaged<ViewportHandle*, DlssOptions*, Result> _dlssSetOptions;

    private static bool _initialised;

    /// <summary>
    /// Loads sl.interposer.dll from <paramref name="directory"/> and resolves its core exports.
    /// Every file Streamline ships must be there and signed by NVIDIA first.
    /// </summary>
    public static bool Load(string directory, out string why)
    {
        foreach (string file in Files)
            if (!IsSignedByNvidia(Path.Combine(directory, file), out why))
                return false;

        if (_interposer == nint.Zero
            && !NativeLibrary.TryLoad(Path.Combine(directory, Files[0]), out _interposer))
        {
            why = Files[0] + " could not be loaded";
            return false;
        }

        _slInit = (delegate* unmanaged<Preferences*, ulong, Result>)GetExport("slInit");
        _slShutdown = (delegate* unmanaged<Result>)GetExport("slShutdown");
        _slIsFeatureSupported = (delegate* unmanaged<uint, AdapterInfo*, Result>)GetExport("slIsFeatureSupported");
        _slFreeResources = (delegate* unmanaged<uint, ViewportHandle*, Result>)GetExport("slFreeResources");
        _slEvaluateFeature = (delegate* unmanaged<uint, nint, BaseStructure**, uint, nint, Result>)GetExport("slEvaluateFeature");
        _slSetConstants = (delegate* unmanaged<Constants*, nint, ViewportHandle*, Result>)GetExport("slSetConstants");
        _slGetFeatureFunction = (delegate* unmanaged<uint, byte*, nint*, Result>)GetExport("slGetFeatureFunction");
        _slGetNewFrameToken = (delegate* unmanaged<nint*, uint*, Result>)GetExport("slGetNewFrameToken");
        _slSetD3DDevice = (delegate* unmanaged<nint, Result>)GetExport("slSetD3DDevice");

        if (_slInit == null || _slShutdown == null || _slIsFeatureSupported == null || _slFreeResources == null
            || _slEvaluateFeature == null || _slSetConstants == null || _slGetFeatureFunction == null
            || _slGetNewFrameToken == null || _slSetD3DDevice == null)
        {
            why = Files[0] + " is missing part of the Streamline API";
            return false;
        }

        why = "";
        return true;
    }

    /// <summary>
    /// slInit with the plugins beside the game, DLSS alone, and <paramref name="logCallback"/>
    /// receiving Streamline's log lines.
    /// </summary>
    public static Result Init(string directory, nint logCallback)
    {
        // The strings and the feature list are allocated once and never freed: Streamline keeps
        // the pointers.
        if (_pluginPath == nint.Zero) _pluginPath = Marshal.StringToHGlobalUni(directory);
        if (_pluginPaths == nint.Zero)
        {
            _pluginPaths = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(_pluginPaths, _pluginPath);
        }
        if (_features == nint.Zero)
        {
            _features = Marshal.AllocHGlobal(sizeof(uint));
            Marshal.WriteInt32(_features, (int)FeatureDlss);
        }
        if (_engineVersion == nint.Zero) _engineVersion = Marshal.StringToHGlobalAnsi("1.0");
        if (_projectId == nint.Zero) _projectId = Marshal.StringToHGlobalAnsi(ProjectGuid);

        var preferences = new Preferences
        {
            Base = new BaseStructure(Preferences.Guid, 1u),
            ShowConsole = False,
            LogLevel = LogLevelDefault,
            PathsToPlugins = _pluginPaths,
            NumPathsToPlugins = 1,
            PathToLogsAndData = nint.Zero,
            AllocateCallback = nint.Zero,
            ReleaseCallback = nint.Zero,
            LogMessageCallback = logCallback,
            Flags = InitFlags,
            FeaturesToLoad = _features,
            NumFeaturesToLoad = 1,
            ApplicationId = 0,
            Engine = EngineCustom,
            EngineVersion = _engineVersion,
            ProjectId = _projectId,
            RenderApi = RenderApiD3D11,
        };
        var result = _slInit(&preferences, SdkVersion);
        _initialised = result == Result.Ok;
        return result;
    }

    /// <summary>Whether DLSS runs on the adapter with this LUID.</summary>
    public static Result IsDlssSupported(ulong luid)
    {
        var info = new AdapterInfo
        {
            Base = new BaseStructure(AdapterInfo.Guid, 1u),
            DeviceLuid = (nint)(&luid),
            DeviceLuidSizeInBytes = sizeof(ulong),
            VkPhysicalDevice = nint.Zero,
        };
        return _slIsFeatureSupported(FeatureDlss, &info);
    }

    /// <summary>Hands Streamline the D3D11 device, then fetches DLSS's own functions.</summary>
    public static Result SetDevice(nint device)
    {
        var result = _slSetD3DDevice(device);
        if (result != Result.Ok) return result;
        result = FeatureFunction("slDLSSGetOptimalSettings", out nint optimal);
        if (result != Result.Ok) return result;
        result = FeatureFunction("slDLSSSetOptions", out nint options);
        if (result != Result.Ok) return result;
        _dlssGetOptimalSettings = (delegate* unmanaged<DlssOptions*, DlssOptimalSettings*, Result>)optimal;
        _dlssSetOptions = (delegate* unmanaged<ViewportHandle*, DlssOptions*, Result>)options;
        return Result.Ok;
    }

    private static Result FeatureFunction(string name, out nint function)
    {
        byte* text = stackalloc byte[name.Length + 1];
        for (int i = 0; i < name.Length; i++) text[i] = (byte)name[i];
        text[name.Length] = 0;
        nint found = nint.Zero;
        var result = _slGetFeatureFunction(FeatureDlss, text, &found);
        function = found;
        return result == Result.Ok && found == nint.Zero ? Result.ErrorFeatureMissing : result;
    }

    /// <summary>Shuts Streamline down, once; nothing happens when it never started.</summary>
    public static void Shutdown()
    {
        if (!_initialised) return;
        _initialised = false;
        _dlssGetOptimalSettings = null;
        _dlssSetOptions = null;
        _slShutdown();
    }

    public static Result GetOptimalSettings(in DlssOptions options, out DlssOptimalSettings settings)
    {
        settings = new DlssOptimalSettings { Base = new BaseStructure(DlssOptimalSettings.Guid, 1u) };
        if (_dlssGetOptimalSettings == null) return Result.ErrorNotInitialized;
        var copy = options;
        fixed (DlssOptimalSettings* into = &settings)
            return _dlssGetOptimalSettings(&copy, into);
    }

    public static Result SetOptions(uint viewport, in DlssOptions options)
    {
        if (_dlssSetOptions == null) return Result.ErrorNotInitialized;
        var handle = new ViewportHandle(viewport);
        var copy = options;
        return _dlssSetOptions(&handle, &copy);
    }

    /// <summary>The token for frame <paramref name="frameIndex"/>, or zero when Streamline has none.</summary>
    public static nint NewFrameToken(uint frameIndex)
    {
        if (_slGetNewFrameToken == null) return nint.Zero;
        nint token = nint.Zero;
        return _slGetNewFrameToken(&token, &frameIndex) == Result.Ok ? token : nint.Zero;
    }

    public static Result SetConstants(in Constants constants, nint token, uint viewport)
    {
        if (_slSetConstants == null) return Result.ErrorNotInitialized;
        var handle = new ViewportHandle(viewport);
        var copy = constants;
        return _slSetConstants(&copy, token, &handle);
    }

    /// <summary>
    /// DLSS over one frame: the viewport and the four textures are handed in as local tags, valid
    /// until this evaluate returns, and the work is recorded on <paramref name="context"/>.
    /// </summary>
    public static Result Evaluate(nint token, uint viewport, nint context,
        nint colourIn, int renderWidth, int renderHeight,
        nint depth, nint motion,
        nint colourOut, int outputWidth, int outputHeight)
    {
        if (_slEvaluateFeature == null) return Result.ErrorNotInitialized;

        var handle = new ViewportHandle(viewport);
        var resources = stackalloc Resource[4];
        resources[0] = Resource.Texture(colourIn);
        resources[1] = Resource.Texture(depth);
        resources[2] = Resource.Texture(motion);
        resources[3] = Resource.Texture(colourOut);

        var render = new Extent { Top = 0, Left = 0, Width = (uint)renderWidth, Height = (uint)renderHeight };
        var output = new Extent { Top = 0, Left = 0, Width = (uint)outputWidth, Height = (uint)outputHeight };
        var tags = stackalloc ResourceTag[4];
        tags[0] = Tag(&resources[0], BufferScalingInputColor, render);
        tags[1] = Tag(&resources[1], BufferDepth, render);
        tags[2] = Tag(&resources[2], BufferMotionVectors, render);
        tags[3] = Tag(&resources[3], BufferScalingOutputColor, output);

        var inputs = stackalloc BaseStructure*[5];
        inputs[0] = &handle.Base;
        for (int i = 0; i < 4; i++) inputs[i + 1] = &tags[i].Base;
        return _slEvaluateFeature(FeatureDlss, token, inputs, 5, context);
    }

    private static ResourceTag Tag(Resource* resource, uint buffer, Extent extent) => new()
    {
        Base = new BaseStructure(ResourceTag.Guid, 1u),
        Resource = resource,
        Type = buffer,
        Lifecycle = LifecycleValidUntilEvaluate,
        Extent = extent,
    };

    /// <summary>
    /// Closes the frame for Streamline: with no swap chain of ours to present, its present hooks
    /// are run here so its per-frame housekeeping still happens.
    /// </summary>
    public static void EndFrame()
    {
        if (!HasPresentHooks) return;
        byte skip = 0;
        _hookPresent(nint.Zero, 0u, 0u, &skip);
        _hookAfterPresent(nint.Zero, 0u, 0u);
    }

    public static Result FreeResources(uint viewport)
    {
        if (_slFreeResources == null) return Result.ErrorNotInitialized;
        var handle = new ViewportHandle(viewport);
        return _slFreeResources(FeatureDlss, &handle);
    }
}
