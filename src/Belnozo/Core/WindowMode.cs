/*
 * Works out where a window goes and how big it is, for borderless fullscreen or for windowed mode,
 * and writes the result to an abstract window surface. Apply saves the windowed geometry when
 * fullscreen is entered and chooses the target display. It then gets a WindowPlan from Plan and
 * sets its values on the surface. The WindowMemory that Apply returns must be passed back on the
 * next call. Two helpers map F11 to a toggle and derive a UI scale from the framebuffer size.
 */
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;


public static class WindowMode
{
    public const int MinimumWidth = 640;
    public const int MinimumHeight = 360;
    /// <summary>
    /// Pixels a fullscreen window extends past its display edge, while the clip keeps content at
    /// the display size.
    /// </summary>
    public const int Overhang = 2;
    public const float ReferenceWidth = 1920f;
    public const float ReferenceHeight = 1080f;
    public const float MinUiScale = 0.5f;
    public const float MaxUiScale = 3f;
    public readonly record struct Display(Rectangle<int> Bounds, Rectangle<int> WorkArea);

    public readonly record struct WindowPlan(
        WindowState State,
        WindowBorder Border,
        Vector2D<int> Position,
        Vector2D<int> Size,
        Vector2D<int>? Clip);

    public readonly record struct WindowMemory(
        Vector2D<int>? Position,
        Vector2D<int> Size,
        Display? Display);

    public interface IWindowSurface
    {
        WindowState State { get; set; }
        WindowBorder Border { get; set; }
        Vector2D<int> Position { get; set; }
        Vector2D<int> Size { get; set; }
        /// <summary>
        /// Null means no clipping; Plan sets it only for fullscreen.
        /// </summary>
        Vector2D<int>? Clip { get; set; }
        Display Display { get; }
        IReadOnlyList<Display> Displays { get; }
    }

    /// <summary>
    /// Growing downward is preferred; a 1920x1080 display at (0,0) with another display at (0,1080)
    /// gets (2,0) instead. If both sides touch a neighbour, the bottom overhang is still returned.
    /// </summary>
    public static Vector2D<int> OverhangFor(Rectangle<int> display, IReadOnlyList<Display> desk)
    {
        var bottom = new Vector2D<int>(0, Overhang);
        var right = new Vector2D<int>(Overhang, 0);
        if (!ReachesAnotherDisplay(display, bottom, desk))
        {
            return bottom;
        }
        if (!ReachesAnotherDisplay(display, right, desk))
        {
            return right;
        }
        return bottom;
    }

    private static bool ReachesAnotherDisplay(Rectangle<int> display, Vector2D<int> overhang, IReadOnlyList<Display> desk)
    {
        // Strip just past the bottom edge, or past the right edge when the overhang is horizontal.
        var strand = overhang.Y > 0
            ? new Rectangle<int>(display.Origin.X, display.Origin.Y + display.Size.Y, display.Size.X, overhang.Y)
            : new Rectangle<int>(display.Origin.X + display.Size.X, display.Origin.Y, overhang.X, display.Size.Y);
        foreach (var other in desk)
        {
            var bounds = other.Bounds;
            // The overlap test is half-open, so a display that only touches the strip's edge does
            // not count; a display with identical bounds is skipped as the one being checked.
            if (bounds != display
                && bounds.Origin.X < strand.Origin.X + strand.Size.X
                && strand.Origin.X < bounds.Origin.X + bounds.Size.X
                && bounds.Origin.Y < strand.Origin.Y + strand.Size.Y
                && strand.Origin.Y < bounds.Origin.Y + bounds.Size.Y)
            {
                return true;
            }
        }
        return false;
    }

    public static WindowPlan Plan(
        bool fullscreen, Vector2D<int>? rememberedPosition, Vector2D<int> rememberedSize,
        Display display, IReadOnlyList<Display> desk)
    {
        if (fullscreen)
        {
            var bounds = display.Bounds;
            return new WindowPlan(
                WindowState.Normal, WindowBorder.Hidden, bounds.Origin,
                bounds.Size + OverhangFor(bounds, desk), bounds.Size);
        }

        var area = display.WorkArea;
        // If the work area is smaller than the minimum, the minimum wins and the window can exceed
        // the area; Math.Max keeps Clamp's upper bound from falling below its lower bound, which
        // would throw.
        var width = Math.Clamp(rememberedSize.X, MinimumWidth, Math.Max(MinimumWidth, area.Size.X));
        var height = Math.Clamp(rememberedSize.Y, MinimumHeight, Math.Max(MinimumHeight, area.Size.Y));
        Vector2D<int> position;
        if (rememberedPosition is { } saved)
        {
            // The upper bound never drops below the area origin, so a window larger than the area
            // is pinned to the origin instead of making Clamp throw.
            var maxX = Math.Max(area.Origin.X, area.Origin.X + area.Size.X - width);
            var maxY = Math.Max(area.Origin.Y, area.Origin.Y + area.Size.Y - height);
            position = new Vector2D<int>(
                Math.Clamp(saved.X, area.Origin.X, maxX),
                Math.Clamp(saved.Y, area.Origin.Y, maxY));
        }
        else
        {
            // Centred: a 1280-wide window in a 1920-wide area starting at x=0 gets x = 320.
            position = new Vector2D<int>(
                area.Origin.X + (area.Size.X - width) / 2,
                area.Origin.Y + (area.Size.Y - height) / 2);
        }
        return new WindowPlan(WindowState.Normal, WindowBorder.Resizable, position, new Vector2D<int>(width, height), null);
    }

    public static WindowMemory Apply(
        IWindowSurface window, bool fullscreen, bool wasFullscreen, WindowMemory memory)
    {
        // Only the switch into fullscreen captures the windowed geometry; repeated fullscreen
        // calls keep the earlier memory.
        if (fullscreen && !wasFullscreen)
        {
            memory = new WindowMemory(window.Position, window.Size, window.Display);
        }

        var desk = window.Displays;
        var currentDisplay = window.Display;
        // A remembered display is reused only if the current display list still contains it,
        // compared by value.
        var target = fullscreen
            ? currentDisplay
            : memory.Display is { } remembered && desk.Contains(remembered)
                ? remembered
                : currentDisplay;
        var plan = Plan(fullscreen, memory.Position, memory.Size, target, desk);
        if (window.State != plan.State)
        {
            window.State = plan.State;
        }

        if (fullscreen)
        {
            window.Border = plan.Border;
            window.Position = plan.Position;
            window.Size = plan.Size;
            window.Clip = plan.Clip;
        }
        else
        {
            // Leaving fullscreen removes the clip first and sets position last, the reverse of the
            // fullscreen order.
            window.Clip = plan.Clip;
            window.Border = plan.Border;
            window.Size = plan.Size;
            window.Position = plan.Position;
        }
        return memory;
    }

    public static bool TogglesFullscreen(Key key, bool typing) =>
        key == Key.F11 && !typing;

    /// <summary>
    /// Ratio to the 1920x1080 reference on the tighter axis: 2560x1080 gives 1, and 800x600 gives
    /// 0.417, which is raised to 0.5.
    /// </summary>
    public static float UiScale(int framebufferWidth, int framebufferHeight) =>
        Math.Clamp(MathF.Min(framebufferWidth / ReferenceWidth, framebufferHeight / ReferenceHeight), MinUiScale, MaxUiScale);
}
