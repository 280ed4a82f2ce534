// Stand-in for Silk.NET.Windowing and Silk.NET.Input (NuGet serves no GLFW binding here): the native
// GLFW 3.3 calls the stand-in makes, bound to Debian's libglfw.so.3 (package libglfw3).
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Silk.NET.Windowing;

/// <summary>The GLFW entry points and constants the stand-in uses. Every call is made on the
/// thread that created the window, as GLFW asks.</summary>
internal static unsafe partial class Glfw
{
    private const string Library = "glfw";

    // Window hints and attributes.
    public const int Focused = 0x20001, Iconified = 0x20002, Resizable = 0x20003, Visible = 0x20004,
        Decorated = 0x20005, Maximized = 0x20008;
    public const int Samples = 0x2100D, RefreshRate = 0x2100F;
    public const int ClientApi = 0x22001, ContextVersionMajor = 0x22002, ContextVersionMinor = 0x22003,
        OpenGLForwardCompat = 0x22006, OpenGLDebugContext = 0x22007, OpenGLProfile = 0x22008;
    public const int NoApi = 0, OpenGLApi = 0x30001, OpenGLEsApi = 0x30002;
    public const int OpenGLCoreProfile = 0x32001, OpenGLCompatProfile = 0x32002;

    // Input modes.
    public const int Cursor = 0x33001, RawMouseMotion = 0x33005;
    public const int CursorNormal = 0x34001, CursorHidden = 0x34002, CursorDisabled = 0x34003;
    public const int Release = 0, Press = 1, Repeat = 2;

    public const int DontCare = -1;

    [StructLayout(LayoutKind.Sequential)]
    public struct VidMode
    {
        public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Image
    {
        public int Width, Height;
        public byte* Pixels;
    }

    /// <summary>The text of the last error GLFW reported, for the exceptions the stand-in throws.</summary>
    public static string LastError { get; private set; } = "no error reported";

    static bool _initialized;

    static Glfw()
    {
        // Debian installs only the soname; the unversioned name comes with libglfw3-dev.
        NativeLibrary.SetDllImportResolver(typeof(Glfw).Assembly, Resolve);
    }

    /// <summary>
    /// Only the two Linux file names are tried, and 0 hands any other name back to the runtime's
    /// default search. Silk.NET's own GLFW binding loads a GLFW build for each platform.
    /// </summary>
    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != Library) return 0;
        foreach (var candidate in new[] { "libglfw.so.3", "libglfw.so" })
            if (NativeLibrary.TryLoad(candidate, assembly, path, out var handle)) return handle;
        return 0;
    }

    /// <summary>Starts GLFW once. Without a display (or without libglfw3) it throws with a plain
    /// message instead of failing later on a null window.</summary>
    public static void EnsureInitialized()
    {
        if (_initialized) return;
        try
        {
            SetErrorCallback(&OnError);
        }
        catch (DllNotFoundException)
        {
            throw new PlatformNotSupportedException(
                "the window needs GLFW 3 (libglfw.so.3); install it with `apt-get install libglfw3`");
        }
        if (Init() == 0)
            throw new PlatformNotSupportedException(
                $"GLFW could not start ({LastError}); a window needs a display: run under a desktop or `xvfb-run -a`");
        _initialized = true;
    }

    /// <summary>Ends GLFW once its last window is gone; the next window starts it again.</summary>
    public static void Shutdown()
    {
        if (!_initialized) return;
        Terminate();
        _initialized = false;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnError(int code, byte* description) =>
        LastError = $"0x{code:X}: {Marshal.PtrToStringUTF8((nint)description)}";

    /// <summary>
    /// Init returns GLFW's raw int, 0 on failure, and every entry point here is static. In
    /// Silk.NET, Glfw is an instance got from Glfw.GetApi() and its Init returns a bool.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "glfwInit")] private static partial int Init();
    [LibraryImport(Library, EntryPoint = "glfwTerminate")] private static partial void Terminate();
    [LibraryImport(Library, EntryPoint = "glfwSetErrorCallback")]
    private static partial nint SetErrorCallback(delegate* unmanaged[Cdecl]<int, byte*, void> callback);

    [LibraryImport(Library, EntryPoint = "glfwDefaultWindowHints")] public static partial void DefaultWindowHints();
    [LibraryImport(Library, EntryPoint = "glfwWindowHint")] public static partial void WindowHint(int hint, int value);
    [LibraryImport(Library, EntryPoint = "glfwCreateWindow", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint CreateWindow(int width, int height, string title, nint monitor, nint share);
    [LibraryImport(Library, EntryPoint = "glfwDestroyWindow")] public static partial void DestroyWindow(nint window);
    [LibraryImport(Library, EntryPoint = "glfwWindowShouldClose")] public static partial int WindowShouldClose(nint window);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowShouldClose")] public static partial void SetWindowShouldClose(nint window, int value);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowTitle", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SetWindowTitle(nint window, string title);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowIcon")] public static partial void SetWindowIcon(nint window, int count, Image* images);
    [LibraryImport(Library, EntryPoint = "glfwGetWindowPos")] public static partial void GetWindowPos(nint window, out int x, out int y);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowPos")] public static partial void SetWindowPos(nint window, int x, int y);
    [LibraryImport(Library, EntryPoint = "glfwGetWindowSize")] public static partial void GetWindowSize(nint window, out int width, out int height);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowSize")] public static partial void SetWindowSize(nint window, int width, int height);
    [LibraryImport(Library, EntryPoint = "glfwGetFramebufferSize")] public static partial void GetFramebufferSize(nint window, out int width, out int height);
    [LibraryImport(Library, EntryPoint = "glfwIconifyWindow")] public static partial void IconifyWindow(nint window);
    [LibraryImport(Library, EntryPoint = "glfwRestoreWindow")] public static partial void RestoreWindow(nint window);
    [LibraryImport(Library, EntryPoint = "glfwMaximizeWindow")] public static partial void MaximizeWindow(nint window);
    [LibraryImport(Library, EntryPoint = "glfwShowWindow")] public static partial void ShowWindow(nint window);
    [LibraryImport(Library, EntryPoint = "glfwHideWindow")] public static partial void HideWindow(nint window);
    [LibraryImport(Library, EntryPoint = "glfwGetWindowMonitor")] public static partial nint GetWindowMonitor(nint window);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowMonitor")]
    public static partial void SetWindowMonitor(nint window, nint monitor, int x, int y, int width, int height, int refreshRate);
    [LibraryImport(Library, EntryPoint = "glfwGetWindowAttrib")] public static partial int GetWindowAttrib(nint window, int attrib);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowAttrib")] public static partial void SetWindowAttrib(nint window, int attrib, int value);
    [LibraryImport(Library, EntryPoint = "glfwPollEvents")] public static partial void PollEvents();

    [LibraryImport(Library, EntryPoint = "glfwSetWindowPosCallback")]
    public static partial nint SetWindowPosCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowSizeCallback")]
    public static partial nint SetWindowSizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetFramebufferSizeCallback")]
    public static partial nint SetFramebufferSizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowCloseCallback")]
    public static partial nint SetWindowCloseCallback(nint window, delegate* unmanaged[Cdecl]<nint, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowIconifyCallback")]
    public static partial nint SetWindowIconifyCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetWindowMaximizeCallback")]
    public static partial nint SetWindowMaximizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, void> callback);

    [LibraryImport(Library, EntryPoint = "glfwGetPrimaryMonitor")] public static partial nint GetPrimaryMonitor();
    [LibraryImport(Library, EntryPoint = "glfwGetMonitors")] public static partial nint* GetMonitors(out int count);
    [LibraryImport(Library, EntryPoint = "glfwGetMonitorPos")] public static partial void GetMonitorPos(nint monitor, out int x, out int y);
    [LibraryImport(Library, EntryPoint = "glfwGetMonitorWorkarea")]
    public static partial void GetMonitorWorkarea(nint monitor, out int x, out int y, out int width, out int height);
    [LibraryImport(Library, EntryPoint = "glfwGetVideoMode")] public static partial VidMode* GetVideoMode(nint monitor);

    [LibraryImport(Library, EntryPoint = "glfwMakeContextCurrent")] public static partial void MakeContextCurrent(nint window);
    [LibraryImport(Library, EntryPoint = "glfwGetCurrentContext")] public static partial nint GetCurrentContext();
    [LibraryImport(Library, EntryPoint = "glfwSwapBuffers")] public static partial void SwapBuffers(nint window);
    [LibraryImport(Library, EntryPoint = "glfwSwapInterval")] public static partial void SwapInterval(int interval);
    [LibraryImport(Library, EntryPoint = "glfwGetProcAddress", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint GetProcAddress(string name);

    [LibraryImport(Library, EntryPoint = "glfwGetX11Display")] public static partial nint GetX11Display();
    [LibraryImport(Library, EntryPoint = "glfwGetX11Window")] public static partial nuint GetX11Window(nint window);

    [LibraryImport(Library, EntryPoint = "glfwGetKey")] public static partial int GetKey(nint window, int key);
    [LibraryImport(Library, EntryPoint = "glfwGetMouseButton")] public static partial int GetMouseButton(nint window, int button);
    [LibraryImport(Library, EntryPoint = "glfwGetCursorPos")] public static partial void GetCursorPos(nint window, out double x, out double y);
    [LibraryImport(Library, EntryPoint = "glfwSetCursorPos")] public static partial void SetCursorPos(nint window, double x, double y);
    [LibraryImport(Library, EntryPoint = "glfwGetInputMode")] public static partial int GetInputMode(nint window, int mode);
    [LibraryImport(Library, EntryPoint = "glfwSetInputMode")] public static partial void SetInputMode(nint window, int mode, int value);
    [LibraryImport(Library, EntryPoint = "glfwRawMouseMotionSupported")] public static partial int RawMouseMotionSupported();
    [LibraryImport(Library, EntryPoint = "glfwGetClipboardString")] public static partial byte* GetClipboardString(nint window);
    [LibraryImport(Library, EntryPoint = "glfwSetClipboardString", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SetClipboardString(nint window, string text);

    [LibraryImport(Library, EntryPoint = "glfwSetKeyCallback")]
    public static partial nint SetKeyCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, int, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetCharCallback")]
    public static partial nint SetCharCallback(nint window, delegate* unmanaged[Cdecl]<nint, uint, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetCursorPosCallback")]
    public static partial nint SetCursorPosCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetMouseButtonCallback")]
    public static partial nint SetMouseButtonCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, void> callback);
    [LibraryImport(Library, EntryPoint = "glfwSetScrollCallback")]
    public static partial nint SetScrollCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> callback);
}
