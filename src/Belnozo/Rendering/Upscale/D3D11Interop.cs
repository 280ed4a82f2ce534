using System.Runtime.InteropServices;

namespace Belnozo.Rendering.Upscale;

/// <summary>Raw D3D11/DXGI interop shapes for the upscaler: native entry points, constants and structure layouts.</summary>
internal static partial class D3D11Interop {
    /// <summary>
    /// These values are DXGI_FORMAT enumeration members and must match the native numbering
    /// exactly.
    /// </summary>
    public const uint DxgiFormatR8G8B8A8Unorm       = 28;
    public const uint DxgiFormatR16G16B16A16Float   = 10;
    public const uint DxgiFormatR32Float             = 41;
    public const uint DxgiFormatR16G16Float          = 34;

    /// <summary>
    /// These are D3D11_BIND_FLAG bits and may be OR'd together in a texture description's
    /// BindFlags.
    /// </summary>
    public const uint BindShaderResource  = 0x8;
    public const uint BindRenderTarget    = 0x20;
    public const uint BindUnorderedAccess  = 0x80;

    // --- DXGI factory / adapters ---

    private static readonly Guid IidDxgiFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

    public readonly record struct Adapter(nint Native, string Name, ulong Luid);

    /// <summary>
    /// The field order and the 128-character inline description must match the native
    /// DXGI_ADAPTER_DESC1 layout, or every later field is read from the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1 {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    // --- D3D11 device ---

    private const uint D3D11SdkVersion = 7;
    /// <summary>
    /// With an explicit adapter, D3D11CreateDevice requires the unknown driver type.
    /// </summary>
    private const uint D3DDriverTypeUnknown = 0; // real adapter, no driver-type guessing
    private const uint NvidiaVendorId = 0x10DE;

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    private static extern unsafe int D3D11CreateDevice(
        nint adapter, uint driverType, nint software, uint flags,
        uint* featureLevels, uint featureLevelCount, uint sdkVersion,
        out nint device, out uint featureLevel, out nint context);

    /// <summary>Base vtable pointer of a COM object (its first 64-bit word is its vtable).</summary>
    private static unsafe void** VTable(nint com) => *(void***)com;

    /// <summary>Creates a D3D11 device on <paramref name="adapter"/>, asking for feature level 11.1, then 11.0. Returns false with <paramref name="why"/> on failure.</summary>
    public static unsafe bool CreateDevice(nint adapter, out nint device, out nint context, out string why) {
        device = context = nint.Zero;
        uint levels = 0xB100; // D3D_FEATURE_LEVEL_11_1
        uint minLevels = 0xB000; // D3D_FEATURE_LEVEL_11_0
        // The levels are listed highest first; the runtime takes the first one the adapter
        // supports and reports it through the discarded out value.
        uint* featureLevels = stackalloc uint[2];
        featureLevels[0] = levels;
        featureLevels[1] = minLevels;
        int hr;
        try {
            hr = D3D11CreateDevice(adapter, D3DDriverTypeUnknown, nint.Zero, 0,
                featureLevels, 2, D3D11SdkVersion, out device, out _, out context);
        } catch (Exception ex) { why = $"D3D11 unavailable ({ex.Message})"; return false; }
        // A negative HRESULT means failure; the context is released and both outputs zeroed so the
        // caller never holds half a device.
        if (hr < 0 || device == nint.Zero) { why = $"D3D11CreateDevice failed (0x{hr:X8})"; Release(context); device = context = nint.Zero; return false; }
        why = "";
        return true;
    }

    // --- D3D11 resources ---

    private struct Texture2DDesc {
        /// <summary>
        /// These eleven uints are declared in the same order as the native structure, with the
        /// sample count and quality fields written out in place of a nested struct.
        /// </summary>
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }

    /// <summary>
    /// The first NVIDIA adapter DXGI lists, with its name and LUID. The adapter is held (its
    /// reference is the caller's to release); false with <paramref name="why"/> when there is none.
    /// </summary>
    public static unsafe bool FindNvidia(out Adapter adapter, out string why) {
        adapter = default;
        nint factory;
        try {
            int hr = CreateDXGIFactory1(in IidDxgiFactory1, out factory);
            if (hr < 0 || factory == nint.Zero) { why = $"CreateDXGIFactory1 failed (0x{hr:X8})"; return false; }
        } catch (Exception ex) { why = $"DXGI unavailable ({ex.Message})"; return false; }

        try {
            // IDXGIFactory1::EnumAdapters1 is slot 12; it fails once the index passes the last adapter.
            var enumAdapters = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)VTable(factory)[12];
            for (uint i = 0; ; i++) {
                nint found;
                if (enumAdapters(factory, i, &found) < 0 || found == nint.Zero) break;
                // IDXGIAdapter1::GetDesc1 is slot 10.
                var getDesc = (delegate* unmanaged[Stdcall]<nint, nint, int>)VTable(found)[10];
                nint raw = Marshal.AllocHGlobal(Marshal.SizeOf<AdapterDesc1>());
                try {
                    if (getDesc(found, raw) >= 0) {
                        var desc = Marshal.PtrToStructure<AdapterDesc1>(raw);
                        if (desc.VendorId == NvidiaVendorId) {
                            ulong luid = (ulong)(uint)desc.LuidHigh << 32 | desc.LuidLow;
                            adapter = new Adapter(found, desc.Description.TrimEnd('\0'), luid);
                            why = "";
                            return true;
                        }
                    }
                } finally { Marshal.FreeHGlobal(raw); }
                Release(found);
            }
        } finally { Release(factory); }
        why = "no NVIDIA adapter was found";
        return false;
    }

    /// <summary>
    /// A 2D texture of one level and one slice on <paramref name="device"/>, in the given DXGI
    /// format with the given bind flags; zero when the device refuses it.
    /// </summary>
    public static unsafe nint CreateTexture(nint device, int width, int height, uint format, uint bindFlags) {
        if (device == nint.Zero || width <= 0 || height <= 0) return nint.Zero;
        var desc = new Texture2DDesc {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = format,
            SampleCount = 1, SampleQuality = 0, Usage = 0, BindFlags = bindFlags, CpuAccessFlags = 0, MiscFlags = 0,
        };
        // ID3D11Device::CreateTexture2D is slot 5, after IUnknown's three, CreateBuffer and CreateTexture1D.
        var create = (delegate* unmanaged[Stdcall]<nint, Texture2DDesc*, nint, nint*, int>)VTable(device)[5];
        nint texture;
        int hr = create(device, &desc, nint.Zero, &texture);
        return hr < 0 ? nint.Zero : texture;
    }

    /// <summary>Sends the context's queued commands to the GPU (ID3D11DeviceContext::Flush, slot 111).</summary>
    public static unsafe void Flush(nint context) {
        if (context == nint.Zero) return;
        ((delegate* unmanaged[Stdcall]<nint, void>)VTable(context)[111])(context);
    }

    /// <summary>Drops one reference to a COM object (IUnknown::Release, slot 2); zero is let through.</summary>
    public static unsafe void Release(nint com) {
        if (com == nint.Zero) return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)VTable(com)[2])(com);
    }
}
