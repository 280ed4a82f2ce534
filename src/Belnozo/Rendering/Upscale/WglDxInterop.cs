namespace Belnozo.Rendering.Upscale;

/// <summary>
/// The WGL_NV_DX_interop pair Silk.NET leaves out: wglDXOpenDeviceNV opens a Direct3D device
/// for the renderer's GL to share, and wglDXRegisterObjectNV makes one of its textures
/// OpenGL-visible.
/// </summary>
internal sealed partial class WglDxInterop : IDisposable
{
    private const uint AccessReadWrite = 0x0001;

    private nint _device;
    private readonly List<nint> _objects;
    private nint[] _lockList;
    /// <summary>
    /// While this is true, the registered objects belong to GL and DirectX must not touch them.
    /// </summary>
    private bool _locked;

    /// <summary>Between Lock and Unlock - DirectX's rule: none of its work runs then.</summary>
    public bool Locked => _locked;
}
