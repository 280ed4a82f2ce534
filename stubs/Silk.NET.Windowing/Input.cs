// Stand-in for Silk.NET.Input (NuGet serves no GLFW binding here): the keyboard and mouse of a
// window, with the same names and shapes as Silk's, declaring only what the game uses.
using System.Numerics;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

/// <summary>A keyboard key. The values are GLFW's key codes.</summary>
public enum Key
{
    Unknown = -1,
    Space = 32,
    Apostrophe = 39,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    // Game.BotPlay.cs counts the number row up from D1 (Key.D1 + n).
    D1 = Number1,
    Semicolon = 59,
    Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91,
    BackSlash = 92,
    RightBracket = 93,
    GraveAccent = 96,
    World1 = 161,
    World2 = 162,
    Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
    CapsLock = 280, ScrollLock, NumLock, PrintScreen, Pause,
    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24, F25,
    Keypad0 = 320, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal, KeypadDivide, KeypadMultiply, KeypadSubtract, KeypadAdd, KeypadEnter, KeypadEqual,
    ShiftLeft = 340, ControlLeft, AltLeft, SuperLeft, ShiftRight, ControlRight, AltRight, SuperRight, Menu,
}

/// <summary>A mouse button. The values are GLFW's button numbers.</summary>
public enum MouseButton
{
    Unknown = -1,
    Left = 0, Right, Middle, Button4, Button5, Button6, Button7, Button8, Button9, Button10, Button11, Button12,
}

public enum CursorMode { Normal = 0, Hidden = 1, Disabled = 2, Raw = 3 }

/// <summary>How far a wheel turned, on each axis.</summary>
public readonly struct ScrollWheel
{
    public ScrollWheel(float x, float y)
    {
        X = x;
        Y = y;
    }

    public float X { get; }
    public float Y { get; }
}

public interface IInputDevice
{
    string Name { get; }
    int Index { get; }
    bool IsConnected { get; }
}

public interface IKeyboard : IInputDevice
{
    /// <summary>A key went down; the int is its scancode. Held keys repeat no KeyDown.</summary>
    event Action<IKeyboard, Key, int>? KeyDown;
    event Action<IKeyboard, Key, int>? KeyUp;
    /// <summary>A character was typed.</summary>
    event Action<IKeyboard, char>? KeyChar;

    IReadOnlyList<Key> SupportedKeys { get; }
    string ClipboardText { get; set; }

    bool IsKeyPressed(Key key);
    bool IsScancodePressed(int scancode);
    void BeginInput();
    void EndInput();
}

public interface IMouse : IInputDevice
{
    event Action<IMouse, MouseButton>? MouseDown;
    event Action<IMouse, MouseButton>? MouseUp;
    /// <summary>A button was pressed and let go in about the same place.</summary>
    event Action<IMouse, MouseButton, Vector2>? Click;
    event Action<IMouse, MouseButton, Vector2>? DoubleClick;
    event Action<IMouse, Vector2>? MouseMove;
    event Action<IMouse, ScrollWheel>? Scroll;

    /// <summary>The cursor, in window pixels from the top left.</summary>
    Vector2 Position { get; set; }
    ICursor Cursor { get; }
    IReadOnlyList<MouseButton> SupportedButtons { get; }
    IReadOnlyList<ScrollWheel> ScrollWheels { get; }
    /// <summary>Milliseconds within which a second click counts as a double click.</summary>
    int DoubleClickTime { get; set; }
    /// <summary>Pixels a press may move and still count as a click.</summary>
    int DoubleClickRange { get; set; }

    bool IsButtonPressed(MouseButton button);
}

public interface ICursor
{
    /// <summary>Raw throws <see cref="PlatformNotSupportedException"/> where raw motion is not
    /// offered; Disabled then does the same job.</summary>
    CursorMode CursorMode { get; set; }
}

/// <summary>A window's input devices.</summary>
public interface IInputContext : IDisposable
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
}

public static class InputWindowExtensions
{
    /// <summary>The keyboard and mouse of a window that is running (call it from Load on).</summary>
    public static IInputContext CreateInput(this IView view)
    {
        if (view is not GlfwWindow window)
            throw new NotSupportedException("input comes only from a window made by Window.Create");
        if (window.Handle == 0)
            throw new InvalidOperationException("the window has no input before it runs: create it from Load");
        return new GlfwInputContext(window);
    }
}
