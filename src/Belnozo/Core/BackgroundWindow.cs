using System;
using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// Puts a window at the bottom of the Z-order, keeps it from taking focus, and keeps it off the
/// taskbar.
/// </summary>
public static class BackgroundWindow
{
    private const int GwlExStyle      = -20;
    private const long WsExToolWindow = 128;
    private const long WsExNoActivate = 134217728;
    private const int SwShowNoActivate = 4;

    // Park it behind. NOT SWP_NOZORDER - that says "don't touch the Z-order", which parks nothing.
    private static readonly nint HwndBottom = 1; // (HWND)1

    private const uint SwpNoSize     = 0x0001;
    private const uint SwpNoMove     = 0x0002;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// Read once, at first use of the type. Only the exact value "1" turns it on, and a later
    /// change to the variable has no effect.
    /// </summary>
    public static bool On { get; } = Environment.GetEnvironmentVariable("BW_BACKGROUND") == "1";

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    // Not a window anyone can reach. NoActivate: the world never takes the keyboard. ToolWindow: no taskbar button, no alt-tab card.
    // SetWindowLongPtr REPLACES the whole ex-style, so the read-modify-write is the entire contract - and why this is a pure function.
    public static long ExStyleOf(long style) => style | WsExNoActivate | WsExToolWindow;

    public static void Show(IWindow window)
    {
        if (OperatingSystem.IsWindows() && window.Native?.Win32 is { } native)
        {
            nint hwnd = native.Hwnd;
            try
            {
                // The OR keeps every ex-style bit already set, so only the two bits in ExStyleOf
                // are added.
                SetWindowLongPtr(hwnd, GwlExStyle, (nint)ExStyleOf(GetWindowLongPtr(hwnd, GwlExStyle)));
                // Park it BEFORE it shows - then it is never a topmost window for an instant, or even a frame.
                SetWindowPos(hwnd, HwndBottom, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
                ShowWindow(hwnd, SwShowNoActivate);
                ShowWindow(hwnd, SwShowNoActivate);
                SetWindowPos(hwnd, HwndBottom, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
            }
            catch (Exception)
            {
                // If the interop calls throw, the window is still shown the ordinary way, without
                // the background styles.
                window.IsVisible = true;
            }
        }
        else
        {
            // Off Windows, or with no Win32 handle, the window is plainly visible and is neither
            // parked nor hidden from the taskbar.
            window.IsVisible = true;
        }
    }
}
