using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// The game's real window as <see cref="WindowMode"/> sees one: its state, border, seat and size
/// go straight through to the window, and the displays are the monitors the window system lists.
/// A new one is made each time the window is looked at, so what is not the window's own (the
/// clip the fullscreen plan keeps rendering to) is held here for the one window there is.
/// </summary>
internal sealed class SilkWindowSurface(IWindow window) : WindowMode.IWindowSurface
{
    /// <summary>The clip last asked for: the display's size while the window overhangs it in
    /// fullscreen, null while windowed.</summary>
    private static Vector2D<int>? _clip;

    public WindowState State
    {
        get => window.WindowState;
        set => window.WindowState = value;
    }

    public WindowBorder Border
    {
        get => window.WindowBorder;
        set => window.WindowBorder = value;
    }

    public Vector2D<int> Position
    {
        get => window.Position;
        set => window.Position = value;
    }

    public Vector2D<int> Size
    {
        get => window.Size;
        set => window.Size = value;
    }

    public Vector2D<int>? Clip
    {
        get => _clip;
        set => _clip = value;
    }

    /// <summary>The display the window is on: the one holding its middle, else the one the window
    /// system names for it, else the first.</summary>
    public WindowMode.Display Display
    {
        get
        {
            var desk = Displays;
            var middle = window.Position + window.Size / 2;
            foreach (var display in desk)
            {
                var b = display.Bounds;
                if (middle.X >= b.Origin.X && middle.X < b.Origin.X + b.Size.X
                    && middle.Y >= b.Origin.Y && middle.Y < b.Origin.Y + b.Size.Y)
                    return display;
            }
            if (window.Monitor is { } monitor) return new WindowMode.Display(monitor.Bounds, monitor.WorkArea);
            return desk.Count > 0 ? desk[0] : new WindowMode.Display(
                new Rectangle<int>(0, 0, window.Size.X, window.Size.Y),
                new Rectangle<int>(0, 0, window.Size.X, window.Size.Y));
        }
    }

    public IReadOnlyList<WindowMode.Display> Displays =>
        Silk.NET.Windowing.Monitor.GetMonitors(window).Select(m => new WindowMode.Display(m.Bounds, m.WorkArea)).ToList();
}
