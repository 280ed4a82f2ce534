using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>Where the game meets the machine: the pointer in the pages' own units, the clipboard,
/// and the high-resolution timer the frame pacer sleeps on where Windows offers one.</summary>
public sealed partial class Game
{
    /// <summary>A pointer position in window pixels, in the units the pages are laid out in: the
    /// framebuffer's pixels (which differ from the window's on a scaled display) over the UI scale.</summary>
    private Vector2 ToUiSpace(Vector2 position)
    {
        var framebuffer = _window.FramebufferSize;
        var window = _window.Size;
        float toFramebuffer = window.X > 0 ? (float)framebuffer.X / window.X : 1f;
        return position * toFramebuffer / UiScaleFor(framebuffer);
    }

    /// <summary>Where a world point lands on a page of the given size, through a view-projection:
    /// false when it is behind the eye.</summary>
    internal static bool OnScreen(Vector3 world, Matrix4x4 viewProjection, int width, int height, out Vector2 screen)
    {
        var clip = Vector4.Transform(new Vector4(world, 1f), viewProjection);
        screen = default;
        if (clip.W <= 1e-4f) return false;
        // The page's Y grows downward, where the clip space's grows up.
        screen = new Vector2((clip.X / clip.W * 0.5f + 0.5f) * width, (0.5f - clip.Y / clip.W * 0.5f) * height);
        return true;
    }

    /// <summary>What the clipboard holds, for a paste into the chat.</summary>
    private static string ClipboardText(IKeyboard keyboard) => keyboard.ClipboardText;

    /// <summary>CREATE_WAITABLE_TIMER_HIGH_RESOLUTION: a timer that wakes within the millisecond.</summary>
    private const uint CreateWaitableTimerHighResolution = 0x00000002;

    /// <summary>TIMER_ALL_ACCESS.</summary>
    private const uint TimerAllAccess = 0x001F0003;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period, nint completion,
        nint argument, [MarshalAs(UnmanagedType.Bool)] bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
}
