/*
 * Declares the interop surface for Streamline: constants, structures laid out to match the native
 * headers field for field, and a few helpers. IsSignedByNvidia checks a DLL on disk in two stages,
 * first through WinTrust's Authenticode check and then through the signing certificate's subject,
 * and reports the first failure as a message. The static handle and string-pointer fields are
 * process-wide state shared across the partial class, and GetExport reads exports from the
 * interposer handle once it is set. Each structure starts with a BaseStructure header, whose type
 * GUID and version identify it to the native side and whose Next pointer chains further structures
 * onto it. ModuleOf maps the present hook address back to the file of the module that contains it.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Belnozo.Rendering.Upscale;

/// <summary>
/// Hand-rolled interop for NVIDIA Streamline, which hosts DLSS.
/// Layouts are transcribed field-for-field from source/include/sl*.h.
/// </summary>
internal static partial class Streamline
{
    /// <summary>SL_MAKE_VERSION(major, minor, sl::kStreamlineBuildSdkVersion)</summary>
    public const ulong SdkVersion = 563010083094236UL;

    /// <summary>
    /// FeatureCommon is the all-ones value, 0xFFFFFFFF, not the next small number after
    /// FeatureDlss.
    /// </summary>
    public const uint FeatureDlss = 0;
    public const uint FeatureCommon = uint.MaxValue;
    /// <summary>
    /// Buffer ids go into ResourceTag.Type and must equal the native values exactly, so the gap
    /// between 1 and 3 stays; renumbering would tag a texture as the wrong buffer.
    /// </summary>
    public const uint BufferDepth = 0;
    public const uint BufferMotionVectors = 1;
    public const uint BufferScalingInputColor = 3;
    public const uint BufferScalingOutputColor = 4;

    /// <summary>
    /// Native booleans in these structures are one byte wide, so byte fields such as ShowConsole,
    /// ColorBuffersHdr and Reset take these two values instead of a C# bool.
    /// </summary>
    public const byte False = 0;
    public const byte True = 1;

    /// <summary>
    /// Each flag is a distinct power of two, so they combine with OR: InitFlags sets bits 0, 2 and
    /// 3, which gives 1 + 4 + 8 = 13.
    /// </summary>
    public const ulong FlagDisableCLStateTracking = 1ul << 0;
    public const ulong FlagDisableDebugText = 1ul << 1;
    public const ulong FlagUseManualHooking = 1ul << 2;
    public const ulong FlagAllowOTA = 1ul << 3;
    /// <summary>
    /// Bit 6 has the value 64 and is not part of InitFlags.
    /// </summary>
    public const ulong FlagLoadDownloadedPlugins = 1ul << 6;

    /// <summary>CL tracking off, manual hooking, over-the-air updates allowed.</summary>
    public const ulong InitFlags = FlagDisableCLStateTracking | FlagUseManualHooking | FlagAllowOTA;

    // The strings handed to slInit are owned here, for the life of the process: Streamline keeps
    // the pointers it is given and reads them again later.
    private static nint _interposer;
    private static nint _pluginPath;
    private static nint _pluginPaths;
    private static nint _features;
    private static nint _engineVersion;
    private static nint _projectId;

    /// <summary>
    /// A zero return means the address maps to no loaded module.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int GetModuleHandleExW(uint flags, nint address, out nint module);

    /// <summary>
    /// Returns the number of characters written into the caller's buffer, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static unsafe extern uint GetModuleFileNameW(nint module, char* path, uint size);

    /// <summary>
    /// Whether a DLL on disk is signed by NVIDIA. Two checks: WinTrust verifies the signature,
    /// and the signing certificate's subject must name NVIDIA.
    /// </summary>
    /// <remarks>
    /// The string says why it failed, because a bare false is indistinguishable from a bug.
    /// </remarks>
    public static bool IsSignedByNvidia(string path, out string why)
    {
        // why starts empty, so it stays "" on success; each failing check overwrites it and
        // returns at once, so only the first failure is reported.
        why = "";
        // A missing file fails before any signature work, and the message names only the file, not
        // its directory.
        if (!File.Exists(path))
        {
            why = Path.GetFileName(path) + " is missing";
            return false;
        }

        // Null means WinTrust could not run, either off Windows or because the call threw; any
        // other value is the WinVerifyTrust status, where zero means the signature verified.
        int? verified = WinTrust.Verify(path);
        // On Windows a null counts as a failure. Off Windows this step is skipped, and only the
        // certificate subject check below decides.
        if (verified is null && OperatingSystem.IsWindows())
        {
            why = $"{Path.GetFileName(path)}'s signature could not be verified";
            return false;
        }

        if (verified is { } trust && trust != 0)
        {
            // The status is printed as eight hex digits, so -1 appears as 0xFFFFFFFF.
            why = $"{Path.GetFileName(path)} is not correctly signed (0x{trust:X8})";
            return false;
        }

        // CreateFromSignedFile reads the certificate embedded in the file's signature and throws
        // when there is none; the catch turns that into a failure message.
        try
        {
            using X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
            // Subject is the whole distinguished-name string, so this is a case-insensitive
            // substring match anywhere in it; "nvidia" in any field passes.
            if (!certificate.Subject.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
            {
                why = $"{Path.GetFileName(path)} is signed by {certificate.Subject}, not NVIDIA";
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading the certificate becomes false, and its message is kept
            // for the caller.
            why = $"{Path.GetFileName(path)}'s signer could not be read ({ex.Message})";
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only when both hook pointers are set; having just one counts as having no hooks.
    /// </summary>
    public static unsafe bool HasPresentHooks
        => (nint)_hookPresent != 0 && (nint)_hookAfterPresent != 0;

    /// <summary>The file of the module that supplies the present hook, or "" without hooks.</summary>
    public static unsafe string PresentHooksModule
        => HasPresentHooks ? ModuleOf((nint)_hookPresent) : "";

    /// <summary>
    /// Resolves a code address to the full path of its module, or "?" when either lookup fails.
    /// Because the refcount stays unchanged, the handle is borrowed and nothing needs to be freed.
    /// </summary>
    private static unsafe string ModuleOf(nint address)
    {
        // GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS | GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT
        if (GetModuleHandleExW(6, address, out nint module) == 0)
        {
            return "?";
        }

        // Uses a fixed 1024-character stack buffer; the returned count becomes the string length,
        // and a count of zero maps to "?".
        char* path = stackalloc char[1024];
        uint length = GetModuleFileNameW(module, path, 1024);
        return length != 0 ? new string(path, 0, (int)length) : "?";
    }

    public static readonly string[] Files =
    [
        "sl.interposer.dll", "sl.common.dll", "sl.dlss.dll", "nvngx_dlss.dll",
    ];

    /// <summary>
    /// An export of the loaded interposer, or zero when it has none of that name.
    /// </summary>
    internal static nint GetExport(string name)
    {
        // While _interposer is zero, TryGetExport is never called. A missing export also yields
        // zero, so callers cannot tell the two cases apart and must check for zero.
        return _interposer != nint.Zero && NativeLibrary.TryGetExport(_interposer, name, out nint export) ? export : nint.Zero;
    }


    // ---- structs ---------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct BaseStructure
    {
        /// <summary>
        /// Zero ends the chain, and the constructor always starts with zero.
        /// </summary>
        public nint Next;
        /// <summary>
        /// Tells the native side which structure this header begins; each struct below stores its
        /// own Guid here.
        /// </summary>
        public StructType Type;
        /// <summary>
        /// nuint keeps the field pointer-sized as in the native layout; the uint version widens
        /// into it.
        /// </summary>
        public nuint Version;

        public BaseStructure(StructType type, uint version)
        {
            Next = nint.Zero;
            Type = type;
            Version = version;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Preferences
    {
        /// <summary>
        /// Base must stay the first field, so that a pointer to the struct is also a pointer to its
        /// header.
        /// </summary>
        public BaseStructure Base;
        /// <summary>
        /// Sequential layout pads after this byte so that LogLevel starts on a 4-byte boundary,
        /// matching the native padding.
        /// </summary>
        public byte ShowConsole;
        public uint LogLevel;

        /// <summary>
        /// PathsToPlugins and NumPathsToPlugins form a pointer/count pair, so the pointer must
        /// address that many entries; FeaturesToLoad and NumFeaturesToLoad follow the same pattern.
        /// </summary>
        public nint PathsToPlugins;
        public uint NumPathsToPlugins;
        public nint PathToLogsAndData;

        public nint AllocateCallback;
        public nint ReleaseCallback;
        public nint LogMessageCallback;

        /// <summary>
        /// Takes the Flag* bits, for example InitFlags, 13.
        /// </summary>
        public ulong Flags;
        public nint FeaturesToLoad;
        public uint NumFeaturesToLoad;

        public uint ApplicationId;
        public uint Engine;
        public nint EngineVersion;
        public nint ProjectId;
        public uint RenderApi;

        /// <summary>
        /// Guid is static, so it takes no space in the marshalled layout; only instance fields
        /// count toward the native struct.
        /// </summary>
        public static readonly StructType Guid = StructType.Of(
            0x1ca10965, 0xbf8e, 0x432b, 0x8d, 0xa1, 0x67, 0x16, 0xd8, 0x79, 0xfb, 0x14);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ViewportHandle
    {
        public static readonly StructType Guid = StructType.Of(
            0x171b6435, 0x9b3c, 0x4fc8, 0x99, 0x94, 0xfb, 0xe5, 0x25, 0x69, 0xaa, 0xa4);

        public BaseStructure Base;
        public uint Value;

        public ViewportHandle(uint value)
        {
            // Version 1; because the constructor fills in the header, a ViewportHandle passed as
            // it is already identifies itself.
            Base = new BaseStructure(Guid, 1);
            Value = value;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AdapterInfo
    {
        public static readonly StructType Guid = StructType.Of(
            0x0677315f, 0xa746, 0x4492, 0x9f, 0x42, 0xcb, 0x61, 0x42, 0xc9, 0xc3, 0xd4);

        public BaseStructure Base;
        /// <summary>
        /// DeviceLuid points at the LUID bytes, and DeviceLuidSizeInBytes gives how many there are.
        /// </summary>
        public nint DeviceLuid;
        public uint DeviceLuidSizeInBytes;
        public nint VkPhysicalDevice;
    }

    /// <summary>
    /// sl::Resource. <c>Texture</c> wraps a native texture handle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Resource
    {
        public static readonly StructType Guid = StructType.Of(
            0x3a9d70cf, 0x2418, 0x4b72, 0x83, 0x91, 0x13, 0xf8, 0x72, 0x1c, 0x72, 0x61);

        public BaseStructure Base;
        /// <summary>
        /// Texture() sets this to 0.
        /// </summary>
        public byte Type;
        /// <summary>
        /// Native carries the API object handle; Texture() leaves Memory and View at zero.
        /// </summary>
        public nint Native;
        public nint Memory;
        public nint View;

        public uint State;
        public uint Width;
        public uint Height;
        public uint NativeFormat;
        public uint MipLevels;
        public uint ArrayLayers;

        public ulong GpuVirtualAddress;
        public uint Flags;
        public uint Usage;
        public ushort InternalFlags;
        public ushort Reserved;

        /// <summary>
        /// Fills only the header, Type, Native and State; every other field, including Width,
        /// Height and NativeFormat, keeps its zero default.
        /// </summary>
        public static Resource Texture(nint texture)
            => new() { Base = new BaseStructure(Guid, 1), Type = 0, Native = texture, State = 0 };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Extent
    {
        /// <summary>
        /// The order Top, Left, Width, Height must match the native struct; swapping fields would
        /// misplace the region.
        /// </summary>
        public uint Top;
        public uint Left;
        public uint Width;
        public uint Height;
    }

    /// <summary>sl::ResourceTag — binds a texture to a DLSS buffer for one frame.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ResourceTag
    {
        public static readonly StructType Guid = StructType.Of(
            0x4c6a5aad, 0xb445, 0x496c, 0x87, 0xff, 0x1a, 0xf3, 0x84, 0x5b, 0xe6, 0x53);

        public BaseStructure Base;
        /// <summary>
        /// A raw pointer into caller-owned memory, so the Resource it addresses must stay alive and
        /// fixed for the whole native call that reads this tag.
        /// </summary>
        public Resource* Resource;
        /// <summary>
        /// One of the Buffer* constants, for example BufferDepth (0) or BufferScalingOutputColor
        /// (4).
        /// </summary>
        public uint Type;
        public int Lifecycle;
        public Extent Extent;
    }

    /// <summary>
    /// sl::Constants, field-for-field. Matrices are row-major with row·vector multiplication and
    /// translation in the bottom row — which is exactly System.Numerics' convention, so they copy
    /// straight across with no transpose.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Constants
    {
        public static readonly StructType Guid = StructType.Of(
            0xdcd35ad7, 0x4e4a, 0x4bad, 0xa9, 0x0c, 0xe0, 0xc4, 0x9e, 0xb2, 0x3a, 0xfe);

        public BaseStructure Base;

        /// <summary>
        /// Each Float4x4 is 16 floats stored row by row, so the five matrices take 5 × 64 = 320
        /// bytes after the header.
        /// </summary>
        public Float4x4 CameraViewToClip;
        public Float4x4 ClipToCameraView;
        public Float4x4 ClipToLensClip;
        public Float4x4 ClipToPrevClip;
        public Float4x4 PrevClipToClip;

        /// <summary>
        /// Vector2 and Vector3 are plain sequential floats, matching native float2 and float3 with
        /// no padding between them.
        /// </summary>
        public Vector2 JitterOffset;
        public Vector2 MvecScale;
        public Vector2 CameraPinholeOffset;

        public Vector3 CameraPos;
        public Vector3 CameraUp;
        public Vector3 CameraRight;
        public Vector3 CameraFwd;

        public float CameraNear;
        public float CameraFar;
        /// <summary>Vertical FOV in radians.</summary>
        public float CameraFov;
        public float CameraAspectRatio;

        public float MotionVectorsInvalidValue;

        /// <summary>
        /// These one-byte flags take the False or True constants.
        /// </summary>
        public byte DepthInverted;
        public byte CameraMotionIncluded;
        /// <summary>False here: our vectors are 2D screen-space, which DLSS documents as optimal.</summary>
        public byte MotionVectors3D;
        /// <summary>
        /// UpscaleMath.IsCut decides this flag for a frame.
        /// </summary>
        public byte Reset;
        public byte OrthographicProjection;
        public byte MotionVectorsDilated;
        /// <summary>True: our motion vectors already carry jitter, so DLSS must not add it again.</summary>
        public byte MotionVectorsJittered;
        /// <summary>
        /// This float follows seven one-byte flags, so sequential layout pads it to the next 4-byte
        /// boundary, as the native struct does.
        /// </summary>
        public float MinRelativeLinearDepthObjectSeparation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DlssOptions
    {
        public static readonly StructType Guid = StructType.Of(
            0x6ac826e4, 0x4c61, 0x4101, 0xa9, 0x2d, 0x63, 0x8d, 0x42, 0x10, 0x57, 0xb8);

        public BaseStructure Base;

        /// <summary>
        /// DlssMode values are not in quality order; UpscaleMath.ToStreamline maps Quality to
        /// MaxQuality (3) and Performance to MaxPerformance (1).
        /// </summary>
        public DlssMode Mode;
        public uint OutputWidth;
        public uint OutputHeight;
        public float Sharpness;

        public float PreExposure;
        public float ExposureScale;
        public byte ColorBuffersHdr;
        public byte IndicatorInvertAxisX;
        public byte IndicatorInvertAxisY;

        /// <summary>
        /// Holds one preset per mode, in the native field order.
        /// </summary>
        public uint DlaaPreset;
        public uint QualityPreset;
        public uint BalancedPreset;
        public uint PerformancePreset;
        public uint UltraPerformancePreset;
        public uint UltraQualityPreset;

        public byte UseAutoExposure;
        public byte AlphaUpscalingEnabled;
    }

    /// <summary>
    /// The reply to an options query: the optimal render size and the range of render sizes
    /// the engine accepts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DlssOptimalSettings
    {
        public static readonly StructType Guid = StructType.Of(
            0xef1d0957, 0xfd58, 0x4df7, 0xb5, 0x04, 0x8b, 0x69, 0xd8, 0xaa, 0x6b, 0x76);

        public BaseStructure Base;
        /// <summary>
        /// The optimal size comes first, then the min and max bounds, all in pixels.
        /// </summary>
        public uint OptimalRenderWidth;
        public uint OptimalRenderHeight;
        public float OptimalSharpness;
        public uint RenderWidthMin;
        public uint RenderHeightMin;
        public uint RenderWidthMax;
        public uint RenderHeightMax;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DlssState
    {
        public static readonly StructType Guid = StructType.Of(
            0x9366b056, 0x8c01, 0x463c, 0xbb, 0x91, 0xe6, 0x87, 0x82, 0x63, 0x6c, 0xe9);

        public BaseStructure Base;
        public ulong EstimatedVramUsageInBytes;
    }

    // ---- enums and blittable aggregates ----------------------------------

    public enum DlssMode : uint
    {
        /// <summary>
        /// The values are fixed by the native enum and do not rank quality: Dlaa is 6, yet its
        /// nominal scale in UpscaleMath is 1.0.
        /// </summary>
        Off = 0,
        MaxPerformance = 1,
        Balanced = 2,
        MaxQuality = 3,
        UltraPerformance = 4,
        UltraQuality = 5,
        Dlaa = 6,
    }

    /// <summary>
    /// Only Ok is pinned. Every later member is the previous value plus one, so ErrorIO is 1 and
    /// WarnOutOfVRAM is 39, and inserting or removing a member would shift every code after it.
    /// </summary>
    public enum Result : int
    {
        Ok = 0,
        ErrorIO,
        ErrorDriverOutOfDate,
        ErrorOSOutOfDate,
        ErrorOSDisabledHWS,
        ErrorDeviceNotCreated,
        ErrorNoSupportedAdapterFound,
        ErrorAdapterNotSupported,
        ErrorNoPlugins,
        ErrorVulkanAPI,
        ErrorDXGIAPI,
        ErrorD3DAPI,
        ErrorNRDAPI,
        ErrorNVAPI,
        ErrorReflexAPI,
        ErrorNGXFailed,
        ErrorJSONParsing,
        ErrorMissingProxy,
        ErrorMissingResourceState,
        ErrorInvalidIntegration,
        ErrorMissingInputParameter,
        ErrorNotInitialized,
        ErrorComputeFailed,
        ErrorInitNotCalled,
        ErrorExceptionHandler,
        ErrorInvalidParameter,
        ErrorMissingConstants,
        ErrorDuplicatedConstants,
        ErrorMissingOrInvalidAPI,
        ErrorCommonConstantsMissing,
        ErrorUnsupportedInterface,
        ErrorFeatureMissing,
        ErrorFeatureNotSupported,
        ErrorFeatureMissingHooks,
        ErrorFeatureFailedToLoad,
        ErrorFeatureWrongPriority,
        ErrorFeatureMissingDependency,
        ErrorFeatureManagerInvalidState,
        ErrorInvalidState,
        WarnOutOfVRAM,
    }

    /// <summary>sl::float4x4, stored row-major.</summary>
    public struct Float4x4
    {
        /// <summary>
        /// Four Vector4 rows make 64 bytes. ToFloat4x4 copies Mij into row i−1, so a translation in
        /// M41, M42, M43 lands in Row3.X, Y and Z.
        /// </summary>
        public Vector4 Row0;
        public Vector4 Row1;
        public Vector4 Row2;
        public Vector4 Row3;
    }

    /// <summary>
    /// Our <see cref="Matrix4x4"/> copied row for row; both sides share the same convention, so
    /// no transpose is needed.
    /// </summary>
    public static Float4x4 ToFloat4x4(Matrix4x4 m) => new()
    {
        Row0 = new Vector4(m.M11, m.M12, m.M13, m.M14),
        Row1 = new Vector4(m.M21, m.M22, m.M23, m.M24),
        Row2 = new Vector4(m.M31, m.M32, m.M33, m.M34),
        Row3 = new Vector4(m.M41, m.M42, m.M43, m.M44),
    };

    /// <summary>
    /// sl::StructType, a GUID identifying each structure.
    /// </summary>
    public unsafe partial struct StructType
    {
        /// <summary>
        /// Laid out in GUID field order; Data4 is a fixed inline array, so the struct stays
        /// blittable at 16 bytes.
        /// </summary>
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        public fixed byte Data4[8];
    }

    /// <summary>
    /// Authenticode signature check via WinTrust.
    /// </summary>
    private static class WinTrust
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInfo
        {
            /// <summary>
            /// Only CbStruct and FilePath are set; File and KnownSubject stay zero, so the file is
            /// opened by path.
            /// </summary>
            public uint CbStruct;
            public nint FilePath;
            public nint File;
            public nint KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            /// <summary>
            /// The field order must match the native structure; UnionChoice selects how the File
            /// pointer is read.
            /// </summary>
            public uint CbStruct;
            public nint PolicyCallbackData;
            public nint SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public nint File;
            public uint StateAction;
            public nint StateData;
            public nint UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public nint SignatureSettings;
        }

        /// <summary>
        /// The status is the return value, so last-error is not captured.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int WinVerifyTrust(nint window, ref Guid action, ref Data data);

        // WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy.
        private static readonly Guid GenericVerifyV2 =
            new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        public static unsafe int? Verify(string path)
        {
            // wintrust.dll exists only on Windows; elsewhere the result is null.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            // Unmanaged copies are needed because the structures carry raw pointers; the finally
            // block frees both whichever path returns.
            nint pathPointer = Marshal.StringToHGlobalUni(path);
            nint dataPointer = nint.Zero;
            try
            {
                FileInfo info = new()
                {
                    CbStruct = (uint)sizeof(FileInfo),
                    FilePath = pathPointer,
                };

                // Stays zero until this allocation, which is why the finally block checks it
                // before freeing.
                dataPointer = Marshal.AllocHGlobal(sizeof(FileInfo));
                Marshal.StructureToPtr(info, dataPointer, false);

                Data data = new()
                {
                    CbStruct = (uint)sizeof(Data),
                    UiChoice = 2, // WTD_UI_NONE
                    RevocationChecks = 0, // WTD_REVOKE_NONE
                    UnionChoice = 1, // WTD_CHOICE_FILE
                    File = dataPointer,
                    StateAction = 1, // WTD_STATEACTION_VERIFY
                };

                Guid action = GenericVerifyV2;
                // Verifies with no UI and no revocation checking; this first status is the one
                // returned.
                int result = WinVerifyTrust(nint.Zero, ref action, ref data);

                // The close call releases the state that the verify call left in StateData, and
                // its own status is ignored.
                data.StateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(nint.Zero, ref action, ref data);

                return result;
            }
            catch
            {
                // Any exception during marshalling or either call is reported as null, the same as
                // "could not verify".
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(pathPointer);
                if (dataPointer != nint.Zero)
                {
                    Marshal.FreeHGlobal(dataPointer);
                }
            }
        }
    }
}
