// Stand-in for Silk.NET.Windowing (NuGet serves no GLFW binding here): the window over GLFW 3.3,
// with an OpenGL context, the frame loop Silk's Run drives, and the displays.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

internal sealed unsafe class GlfwWindow : IWindow
{
    /// <summary>The live windows by their GLFW handle, so the callbacks find their window.</summary>
    static readonly Dictionary<nint, GlfwWindow> Live = new();

    WindowOptions _options;
    nint _handle;
    bool _destroyed;
    GlfwContext? _context;
    GlfwNativeWindow? _native;
    WindowState _lastState;
    // Where a windowed window sat before it went fullscreen, to put it back.
    Vector2D<int> _windowedPosition, _windowedSize;
    readonly Stopwatch _updateClock = new(), _renderClock = new();
    // An exception a handler threw inside a GLFW callback; it may not cross the native frames, so
    // DoEvents throws it once the events are pumped.
    ExceptionDispatchInfo? _pending;

    public GlfwWindow(WindowOptions options) => _options = options;

    /// <summary>The GLFW window, or 0 before Run and after it ends.</summary>
    internal nint Handle => _handle;

    /// <summary>What the input stand-in hangs on the window, for its callbacks.</summary>
    internal object? Input { get; set; }

    internal static GlfwWindow? Of(nint handle) => Live.GetValueOrDefault(handle);

    public event Action? Load;
    public event Action<double>? Update;
    public event Action<double>? Render;
    public event Action<Vector2D<int>>? Resize;
    public event Action<Vector2D<int>>? FramebufferResize;
    public event Action? Closing;
    public event Action<Vector2D<int>>? Move;
    public event Action<WindowState>? StateChanged;

    public IGLContext? GLContext => _context;
    public INativeWindow? Native => _native;

    /// <summary>
    /// The loop runs one Update and one Render per pass with no pacing of its own, unlike Silk's
    /// loop, which holds them to the UpdatesPerSecond and FramesPerSecond of the options when those
    /// are above zero.
    /// </summary>
    public void Run()
    {
        Initialize();
        while (!IsClosing)
        {
            DoEvents();
            if (IsClosing) break;
            DoUpdate();
            if (IsClosing) break;
            DoRender();
        }
        DoEvents();
        Reset();
    }

    private void Initialize()
    {
        if (_handle != 0 || _destroyed) return;
        Glfw.EnsureInitialized();
        var api = _options.API;
        Glfw.DefaultWindowHints();
        Glfw.WindowHint(Glfw.ClientApi, api.API switch
        {
            ContextAPI.OpenGL => Glfw.OpenGLApi,
            ContextAPI.OpenGLES => Glfw.OpenGLEsApi,
            _ => Glfw.NoApi,
        });
        if (api.API is ContextAPI.OpenGL or ContextAPI.OpenGLES)
        {
            Glfw.WindowHint(Glfw.ContextVersionMajor, api.Version.MajorVersion);
            Glfw.WindowHint(Glfw.ContextVersionMinor, api.Version.MinorVersion);
            // GLFW refuses a profile below 3.2, where there is none.
            if (api.API == ContextAPI.OpenGL && (api.Version.MajorVersion, api.Version.MinorVersion).CompareTo((3, 2)) >= 0)
                Glfw.WindowHint(Glfw.OpenGLProfile,
                    api.Profile == ContextProfile.Core ? Glfw.OpenGLCoreProfile : Glfw.OpenGLCompatProfile);
            Glfw.WindowHint(Glfw.OpenGLForwardCompat, api.Flags.HasFlag(ContextFlags.ForwardCompatible) ? 1 : 0);
            Glfw.WindowHint(Glfw.OpenGLDebugContext, api.Flags.HasFlag(ContextFlags.Debug) ? 1 : 0);
        }
        // Shown only after it is placed, below.
        Glfw.WindowHint(Glfw.Visible, 0);
        Glfw.WindowHint(Glfw.Decorated, _options.WindowBorder == WindowBorder.Hidden ? 0 : 1);
        Glfw.WindowHint(Glfw.Resizable, _options.WindowBorder == WindowBorder.Resizable ? 1 : 0);
        Glfw.WindowHint(Glfw.Samples, _options.Samples ?? Glfw.DontCare);

        var size = _options.Size;
        var handle = Glfw.CreateWindow(size.X, size.Y, _options.Title ?? "", 0, 0);
        if (handle == 0 && _options.Samples > 0)
        {
            // Not every driver offers a multisampled default framebuffer: then go without.
            Glfw.WindowHint(Glfw.Samples, 0);
            handle = Glfw.CreateWindow(size.X, size.Y, _options.Title ?? "", 0, 0);
        }
        if (handle == 0)
            throw new PlatformNotSupportedException(
                $"GLFW could not create the window with OpenGL {api.Version.MajorVersion}.{api.Version.MinorVersion} ({Glfw.LastError})");

        _handle = handle;
        Live[handle] = this;
        _context = new GlfwContext(this);
        _native = new GlfwNativeWindow(handle);
        Glfw.SetWindowPos(handle, _options.Position.X, _options.Position.Y);
        Glfw.MakeContextCurrent(handle);
        Glfw.SwapInterval(_options.VSync ? 1 : 0);
        Glfw.SetWindowPosCallback(handle, &OnMove);
        Glfw.SetWindowSizeCallback(handle, &OnResize);
        Glfw.SetFramebufferSizeCallback(handle, &OnFramebufferResize);
        Glfw.SetWindowCloseCallback(handle, &OnClose);
        Glfw.SetWindowIconifyCallback(handle, &OnStateCallback);
        Glfw.SetWindowMaximizeCallback(handle, &OnStateCallback);
        if (_options.IsVisible) Glfw.ShowWindow(handle);
        _lastState = WindowState.Normal;
        if (_options.WindowState != WindowState.Normal) WindowState = _options.WindowState;

        _updateClock.Restart();
        _renderClock.Restart();
        Load?.Invoke();
    }

    public void DoEvents()
    {
        if (_handle == 0) return;
        Glfw.PollEvents();
        var pending = _pending;
        _pending = null;
        pending?.Throw();
    }

    private void DoUpdate()
    {
        double delta = _updateClock.Elapsed.TotalSeconds;
        _updateClock.Restart();
        Update?.Invoke(delta);
    }

    private void DoRender()
    {
        if (Glfw.GetCurrentContext() != _handle) Glfw.MakeContextCurrent(_handle);
        double delta = _renderClock.Elapsed.TotalSeconds;
        _renderClock.Restart();
        Render?.Invoke(delta);
        // The game never swaps after drawing a frame: the loop does, as Silk's does. A handler may
        // have closed and destroyed the window meanwhile.
        if (_handle != 0) Glfw.SwapBuffers(_handle);
    }

    public void Close()
    {
        if (IsClosing) return;
        Closing?.Invoke();
        if (_handle != 0) Glfw.SetWindowShouldClose(_handle, 1);
    }

    public bool IsClosing => _handle == 0 ? _destroyed : Glfw.WindowShouldClose(_handle) != 0;

    public Vector2D<int> FramebufferSize
    {
        get
        {
            if (_handle == 0) return default;
            Glfw.GetFramebufferSize(_handle, out int width, out int height);
            return new Vector2D<int>(width, height);
        }
    }

    public Vector2D<int> Size
    {
        get
        {
            if (_handle == 0) return _options.Size;
            Glfw.GetWindowSize(_handle, out int width, out int height);
            return new Vector2D<int>(width, height);
        }
        set
        {
            _options.Size = value;
            if (_handle != 0) Glfw.SetWindowSize(_handle, value.X, value.Y);
        }
    }

    public Vector2D<int> Position
    {
        get
        {
            if (_handle == 0) return _options.Position;
            Glfw.GetWindowPos(_handle, out int x, out int y);
            return new Vector2D<int>(x, y);
        }
        set
        {
            _options.Position = value;
            if (_handle != 0) Glfw.SetWindowPos(_handle, value.X, value.Y);
        }
    }

    public bool IsVisible
    {
        get => _handle == 0 ? _options.IsVisible : Glfw.GetWindowAttrib(_handle, Glfw.Visible) != 0;
        set
        {
            _options.IsVisible = value;
            if (_handle == 0) return;
            if (value) Glfw.ShowWindow(_handle);
            else Glfw.HideWindow(_handle);
        }
    }

    public string Title
    {
        // GLFW 3.3 cannot read a title back, so the last one set is kept.
        get => _options.Title;
        set
        {
            _options.Title = value;
            if (_handle != 0) Glfw.SetWindowTitle(_handle, value);
        }
    }

    public WindowState WindowState
    {
        get
        {
            if (_handle == 0) return _options.WindowState;
            if (Glfw.GetWindowAttrib(_handle, Glfw.Iconified) != 0) return WindowState.Minimized;
            if (Glfw.GetWindowMonitor(_handle) != 0) return WindowState.Fullscreen;
            if (Glfw.GetWindowAttrib(_handle, Glfw.Maximized) != 0) return WindowState.Maximized;
            return WindowState.Normal;
        }
        set
        {
            _options.WindowState = value;
            if (_handle == 0) return;
            var was = WindowState;
            if (was == value) return;
            if (was == WindowState.Fullscreen)
                Glfw.SetWindowMonitor(_handle, 0, _windowedPosition.X, _windowedPosition.Y,
                    _windowedSize.X, _windowedSize.Y, 0);
            switch (value)
            {
                case WindowState.Normal:
                    if (was != WindowState.Fullscreen) Glfw.RestoreWindow(_handle);
                    break;
                case WindowState.Minimized:
                    Glfw.IconifyWindow(_handle);
                    break;
                case WindowState.Maximized:
                    if (was == WindowState.Minimized) Glfw.RestoreWindow(_handle);
                    Glfw.MaximizeWindow(_handle);
                    break;
                case WindowState.Fullscreen:
                    if (was != WindowState.Normal) Glfw.RestoreWindow(_handle);
                    _windowedPosition = Position;
                    _windowedSize = Size;
                    var monitor = (GlfwMonitor)Monitor!;
                    var mode = Glfw.GetVideoMode(monitor.Handle);
                    Glfw.SetWindowMonitor(_handle, monitor.Handle, 0, 0, mode->Width, mode->Height, mode->RefreshRate);
                    break;
            }
            ReportState();
        }
    }

    public WindowBorder WindowBorder
    {
        get
        {
            if (_handle == 0) return _options.WindowBorder;
            if (Glfw.GetWindowAttrib(_handle, Glfw.Decorated) == 0) return WindowBorder.Hidden;
            return Glfw.GetWindowAttrib(_handle, Glfw.Resizable) != 0 ? WindowBorder.Resizable : WindowBorder.Fixed;
        }
        set
        {
            _options.WindowBorder = value;
            if (_handle == 0) return;
            Glfw.SetWindowAttrib(_handle, Glfw.Decorated, value == WindowBorder.Hidden ? 0 : 1);
            Glfw.SetWindowAttrib(_handle, Glfw.Resizable, value == WindowBorder.Resizable ? 1 : 0);
        }
    }

    public IMonitor? Monitor
    {
        get
        {
            Glfw.EnsureInitialized();
            if (_handle != 0 && Glfw.GetWindowMonitor(_handle) is var full and not 0) return new GlfwMonitor(full);
            var all = GlfwMonitor.All();
            if (_handle != 0)
            {
                // The display under the window's centre.
                var centre = Position + Size / 2;
                foreach (var monitor in all)
                    if (monitor.Bounds.Contains(centre)) return monitor;
            }
            return all.FirstOrDefault();
        }
    }

    public void SetWindowIcon(ReadOnlySpan<RawImage> icons)
    {
        if (_handle == 0) return;
        var images = new Glfw.Image[icons.Length];
        var pins = new System.Buffers.MemoryHandle[icons.Length];
        try
        {
            for (int i = 0; i < icons.Length; i++)
            {
                pins[i] = icons[i].Pixels.Pin();
                images[i] = new Glfw.Image { Width = icons[i].Width, Height = icons[i].Height, Pixels = (byte*)pins[i].Pointer };
            }
            fixed (Glfw.Image* first = images) Glfw.SetWindowIcon(_handle, images.Length, first);
        }
        finally
        {
            foreach (var pin in pins) pin.Dispose();
        }
    }

    /// <summary>Raises StateChanged when the state differs from the last one reported, whether a
    /// setter or the window manager changed it.</summary>
    private void ReportState()
    {
        var now = WindowState;
        if (now == _lastState) return;
        _lastState = now;
        StateChanged?.Invoke(now);
    }

    /// <summary>Destroys the native window; Run ends with this.</summary>
    private void Reset()
    {
        if (_handle == 0) return;
        if (Input is IDisposable input) input.Dispose();
        if (Glfw.GetCurrentContext() == _handle) Glfw.MakeContextCurrent(0);
        Live.Remove(_handle);
        Glfw.DestroyWindow(_handle);
        _handle = 0;
        _destroyed = true;
        _context = null;
        _native = null;
        if (Live.Count == 0) Glfw.Shutdown();
    }

    public void Dispose() => Reset();

    /// <summary>Runs a handler from inside a GLFW callback, keeping what it throws for DoEvents.</summary>
    private static void Raise(nint handle, Action<GlfwWindow> raise)
    {
        if (Of(handle) is not { } window) return;
        try
        {
            raise(window);
        }
        catch (Exception exception)
        {
            window._pending ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    /// <summary>Lets the input stand-in's callbacks keep exceptions the same way.</summary>
    internal static void RaiseFromCallback(nint handle, Action<GlfwWindow> raise) => Raise(handle, raise);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnMove(nint handle, int x, int y) =>
        Raise(handle, w => w.Move?.Invoke(new Vector2D<int>(x, y)));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnResize(nint handle, int width, int height) =>
        Raise(handle, w => w.Resize?.Invoke(new Vector2D<int>(width, height)));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnFramebufferResize(nint handle, int width, int height) =>
        Raise(handle, w => w.FramebufferResize?.Invoke(new Vector2D<int>(width, height)));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnClose(nint handle) => Raise(handle, w => w.Closing?.Invoke());

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnStateCallback(nint handle, int on) => Raise(handle, w => w.ReportState());
}

/// <summary>The window's OpenGL context: functions come from glfwGetProcAddress.</summary>
internal sealed class GlfwContext : IGLContext
{
    readonly GlfwWindow _window;

    public GlfwContext(GlfwWindow window) => _window = window;

    public nint Handle => _window.Handle;
    public IGLContextSource? Source => _window;
    public bool IsCurrent => _window.Handle != 0 && Glfw.GetCurrentContext() == _window.Handle;

    public nint GetProcAddress(string proc, int? slot = null) =>
        TryGetProcAddress(proc, out var address, slot)
            ? address
            : throw new EntryPointNotFoundException($"the OpenGL context has no function {proc}");

    public bool TryGetProcAddress(string proc, out nint addr, int? slot = null)
    {
        addr = Glfw.GetProcAddress(proc);
        return addr != 0;
    }

    public void SwapInterval(int interval) => Glfw.SwapInterval(interval);
    public void SwapBuffers() => Glfw.SwapBuffers(_window.Handle);
    public void MakeCurrent() => Glfw.MakeContextCurrent(_window.Handle);
    public void Clear() => Glfw.MakeContextCurrent(0);

    /// <summary>The context lives and dies with its window (glfwDestroyWindow), so disposing a
    /// GL API loaded from it leaves the window's context alone.</summary>
    public void Dispose() { }
}

/// <summary>The window's native handles: the GLFW window and, under X11, the display and window.</summary>
internal sealed class GlfwNativeWindow : INativeWindow
{
    /// <summary>
    /// Only the GLFW handle and, on Linux, the X11 pair are filled in here; Win32 and Cocoa stay
    /// null on every system, unlike Silk's GLFW backend, which fills in the native handles of the
    /// platform it runs on.
    /// </summary>
    public GlfwNativeWindow(nint handle)
    {
        Glfw = handle;
        if (OperatingSystem.IsLinux())
        {
            X11 = (Windowing.Glfw.GetX11Display(), Windowing.Glfw.GetX11Window(handle));
            Kind = NativeWindowFlags.Glfw | NativeWindowFlags.X11;
        }
        else
        {
            Kind = NativeWindowFlags.Glfw;
        }
    }

    public NativeWindowFlags Kind { get; }
    public nint? Glfw { get; }
    public (nint Display, nuint Window)? X11 { get; }
    public nint? Sdl => null;
    public nint? DXHandle => null;
    public (nint? Display, nint? Surface)? EGL => null;
    public nint? Cocoa => null;
    public (nint Display, nint Surface)? Wayland => null;
    public nint? WinRT => null;
    public (nint Window, uint Framebuffer, uint Colorbuffer, uint ResolveFramebuffer)? UIKit => null;
    public (nint Hwnd, nint HDC, nint HInstance)? Win32 => null;
    public (nint Display, nint Window)? Vivante => null;
    public (nint Window, nint Surface)? Android => null;
}

/// <summary>One GLFW display.</summary>
internal sealed unsafe class GlfwMonitor : IMonitor
{
    public GlfwMonitor(nint handle) => Handle = handle;

    public nint Handle { get; }

    public Rectangle<int> Bounds
    {
        get
        {
            Glfw.GetMonitorPos(Handle, out int x, out int y);
            var mode = Glfw.GetVideoMode(Handle);
            return new Rectangle<int>(x, y, mode->Width, mode->Height);
        }
    }

    public Rectangle<int> WorkArea
    {
        get
        {
            Glfw.GetMonitorWorkarea(Handle, out int x, out int y, out int width, out int height);
            return new Rectangle<int>(x, y, width, height);
        }
    }

    /// <summary>Every connected display, the primary one first (GLFW lists it first).</summary>
    public static List<GlfwMonitor> All()
    {
        var list = Glfw.GetMonitors(out int count);
        var all = new List<GlfwMonitor>(count);
        for (int i = 0; i < count; i++) all.Add(new GlfwMonitor(list[i]));
        return all;
    }
}
