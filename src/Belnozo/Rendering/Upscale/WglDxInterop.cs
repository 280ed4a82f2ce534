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

    private const uint GlTexture2D = 0x0DE1;

    private readonly unsafe delegate* unmanaged[Stdcall]<nint, int> _close;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, nint> _register;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, nint, int> _unregister;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, int, nint*, int> _lock;
    private readonly unsafe delegate* unmanaged[Stdcall]<nint, int, nint*, int> _unlock;

    private unsafe WglDxInterop(nint device, nint close, nint register, nint unregister, nint lockObjects, nint unlockObjects)
    {
        _device = device;
        _close = (delegate* unmanaged[Stdcall]<nint, int>)close;
        _register = (delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, nint>)register;
        _unregister = (delegate* unmanaged[Stdcall]<nint, nint, int>)unregister;
        _lock = (delegate* unmanaged[Stdcall]<nint, int, nint*, int>)lockObjects;
        _unlock = (delegate* unmanaged[Stdcall]<nint, int, nint*, int>)unlockObjects;
        _objects = new List<nint>();
        _lockList = Array.Empty<nint>();
    }

    /// <summary>
    /// Opens <paramref name="dxDevice"/> for the current GL context. Null, with the reason, when the
    /// driver has no WGL_NV_DX_interop or refuses the device.
    /// </summary>
    public static unsafe WglDxInterop? Open(Silk.NET.OpenGL.GL gl, nint dxDevice, out string why)
    {
        nint Entry(string name) => gl.Context.TryGetProcAddress(name, out nint address) ? address : nint.Zero;

        nint open = Entry("wglDXOpenDeviceNV");
        nint close = Entry("wglDXCloseDeviceNV");
        nint register = Entry("wglDXRegisterObjectNV");
        nint unregister = Entry("wglDXUnregisterObjectNV");
        nint lockObjects = Entry("wglDXLockObjectsNV");
        nint unlockObjects = Entry("wglDXUnlockObjectsNV");
        if (open == 0 || close == 0 || register == 0 || unregister == 0 || lockObjects == 0 || unlockObjects == 0)
        {
            why = "the GL driver has no WGL_NV_DX_interop";
            return null;
        }

        nint device = ((delegate* unmanaged[Stdcall]<nint, nint>)open)(dxDevice);
        if (device == 0)
        {
            why = "wglDXOpenDeviceNV refused the D3D11 device";
            return null;
        }

        why = "";
        return new WglDxInterop(device, close, register, unregister, lockObjects, unlockObjects);
    }

    /// <summary>
    /// Makes a D3D11 texture visible to GL under <paramref name="glTexture"/>. The handle, or zero
    /// when the driver refuses it.
    /// </summary>
    public unsafe nint Register(nint dxTexture, uint glTexture)
    {
        if (_device == 0 || dxTexture == 0 || glTexture == 0) return 0;
        nint handle = _register(_device, dxTexture, glTexture, GlTexture2D, AccessReadWrite);
        if (handle == 0) return 0;
        _objects.Add(handle);
        _lockList = _objects.ToArray();
        return handle;
    }

    /// <summary>Takes every registered object for GL. False when the driver refuses.</summary>
    public unsafe bool Lock()
    {
        if (_locked) return true;
        if (_lockList.Length == 0) return _locked = true;
        fixed (nint* list = _lockList)
            _locked = _lock(_device, _lockList.Length, list) != 0;
        return _locked;
    }

    /// <summary>Hands every registered object back to DirectX.</summary>
    public unsafe void Unlock()
    {
        if (!_locked) return;
        if (_lockList.Length > 0)
            fixed (nint* list = _lockList)
                _unlock(_device, _lockList.Length, list);
        _locked = false;
    }

    /// <summary>Forgets one registered object; zero, or a handle not registered here, does nothing.</summary>
    public unsafe void Unregister(nint handle)
    {
        if (handle == 0 || !_objects.Remove(handle)) return;
        _unregister(_device, handle);
        _lockList = _objects.ToArray();
    }

    public unsafe void Dispose()
    {
        if (_device == 0) return;
        Unlock();
        foreach (nint handle in _objects)
            _unregister(_device, handle);
        _objects.Clear();
        _lockList = Array.Empty<nint>();
        _close(_device);
        _device = 0;
    }
}
