// Stand-in for Silk.NET.Windowing (NuGet serves no GLFW binding here): the options and interfaces of
// the game's window, with the same names and shapes as Silk's, declaring only what the game uses.
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

public enum ContextAPI { None = 0, Vulkan = 1, OpenGL = 2, OpenGLES = 3 }

public enum ContextProfile { Core = 0, Compatability = 1 }

[Flags]
public enum ContextFlags { Default = 0, Debug = 1, ForwardCompatible = 2 }

public enum WindowState { Normal = 0, Minimized = 1, Maximized = 2, Fullscreen = 3 }

public enum WindowBorder { Resizable = 0, Fixed = 1, Hidden = 2 }

/// <summary>A graphics API version, such as OpenGL 3.3.</summary>
public struct APIVersion
{
    public int MajorVersion;
    public int MinorVersion;

    public APIVersion(int majorVersion, int minorVersion)
    {
        MajorVersion = majorVersion;
        MinorVersion = minorVersion;
    }
}

/// <summary>Which context the window is created with.</summary>
public struct GraphicsAPI
{
    public GraphicsAPI(ContextAPI api, ContextProfile profile, ContextFlags flags, APIVersion apiVersion)
    {
        API = api;
        Profile = profile;
        Flags = flags;
        Version = apiVersion;
    }

    public ContextAPI API { get; set; }
    public ContextProfile Profile { get; set; }
    public ContextFlags Flags { get; set; }
    public APIVersion Version { get; set; }
}

/// <summary>How a window is to be built; <see cref="Window.Create"/> reads them.</summary>
public struct WindowOptions
{
    /// <summary>Silk's defaults: a visible, resizable 1280x720 OpenGL 3.3 window at (50, 50),
    /// synced to the display.</summary>
    public static WindowOptions Default => new()
    {
        Size = new Vector2D<int>(1280, 720),
        Position = new Vector2D<int>(50, 50),
        Title = "Silk.NET Window",
        IsVisible = true,
        VSync = true,
        WindowState = WindowState.Normal,
        WindowBorder = WindowBorder.Resizable,
        API = new GraphicsAPI(ContextAPI.OpenGL, ContextProfile.Compatability, ContextFlags.Default, new APIVersion(3, 3)),
    };

    public Vector2D<int> Size { get; set; }
    public Vector2D<int> Position { get; set; }
    public WindowState WindowState { get; set; }
    public WindowBorder WindowBorder { get; set; }
    public string Title { get; set; }
    public bool IsVisible { get; set; }
    public bool VSync { get; set; }
    public int? Samples { get; set; }
    public GraphicsAPI API { get; set; }
}

/// <summary>A window's view: its frame loop, events and drawable surface. Its GL context is what
/// <c>GL.GetApi(view)</c> and <c>view.CreateOpenGL()</c> load functions from.</summary>
public interface IView : IGLContextSource, INativeWindowSource, IDisposable
{
    event Action? Load;
    event Action<double>? Update;
    event Action<double>? Render;
    event Action<Vector2D<int>>? Resize;
    event Action<Vector2D<int>>? FramebufferResize;
    event Action? Closing;

    Vector2D<int> FramebufferSize { get; }
    bool IsClosing { get; }

    /// <summary>Creates the window, raises Load, then loops: events, Update, Render and the buffer
    /// swap, until the window closes; then destroys the native window.</summary>
    void Run();
    void DoEvents();
    /// <summary>Raises Closing and ends Run after the current frame.</summary>
    void Close();
}

public interface IWindow : IView
{
    event Action<Vector2D<int>>? Move;
    event Action<WindowState>? StateChanged;

    Vector2D<int> Size { get; set; }
    Vector2D<int> Position { get; set; }
    WindowState WindowState { get; set; }
    WindowBorder WindowBorder { get; set; }
    bool IsVisible { get; set; }
    string Title { get; set; }
    /// <summary>The display the window is on (for fullscreen, the one it fills).</summary>
    IMonitor? Monitor { get; }

    void SetWindowIcon(ReadOnlySpan<RawImage> icons);
}

/// <summary>A display.</summary>
public interface IMonitor
{
    /// <summary>Its place on the desktop and its current mode's size.</summary>
    Rectangle<int> Bounds { get; }
    /// <summary>Not in Silk: the part of the display left free of panels and docks.</summary>
    Rectangle<int> WorkArea { get; }
}

public static class Window
{
    /// <summary>Builds a window from the options; the native window is made when it runs.</summary>
    public static IWindow Create(WindowOptions options) => new GlfwWindow(options);
}

public static class Monitor
{
    /// <summary>Every display connected now, the primary one first.</summary>
    public static IEnumerable<IMonitor> GetMonitors(IView? view)
    {
        Glfw.EnsureInitialized();
        return GlfwMonitor.All();
    }
}
