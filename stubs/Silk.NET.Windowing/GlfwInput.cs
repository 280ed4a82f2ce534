// Stand-in for Silk.NET.Input (NuGet serves no GLFW binding here): the keyboard and mouse of a
// GLFW window, fed by GLFW's input callbacks.
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Windowing;

namespace Silk.NET.Input;

/// <summary>
/// Gives a GLFW window one keyboard and one mouse, and feeds them from GLFW's input callbacks. The
/// context registers itself as the window's Input and hooks static unmanaged callbacks on the
/// window handle. Each callback looks up the window's current context through RaiseFromCallback and
/// forwards the key, character, cursor, button or scroll event to the keyboard or mouse, which
/// raise Silk-style events. Scancode state and Click/DoubleClick come from those events, while key,
/// button, cursor position, clipboard and cursor mode are read straight from GLFW, giving defaults
/// while the handle is 0. Dispose unhooks the callbacks only while this context is still the
/// window's Input.
/// </summary>
internal sealed unsafe class GlfwInputContext : IInputContext
{
    readonly GlfwWindow _window;
    readonly GlfwKeyboard _keyboard;
    readonly GlfwMouse _mouse;

    public GlfwInputContext(GlfwWindow window)
    {
        _window = window;
        _keyboard = new GlfwKeyboard(window);
        _mouse = new GlfwMouse(window);
        Keyboards = new IKeyboard[] { _keyboard };
        Mice = new IMouse[] { _mouse };
        window.Input = this;
        var handle = window.Handle;
        Glfw.SetKeyCallback(handle, &OnKey);
        Glfw.SetCharCallback(handle, &OnChar);
        Glfw.SetCursorPosCallback(handle, &OnCursor);
        Glfw.SetMouseButtonCallback(handle, &OnButton);
        Glfw.SetScrollCallback(handle, &OnScroll);
    }

    public IReadOnlyList<IKeyboard> Keyboards { get; }
    public IReadOnlyList<IMouse> Mice { get; }

    public void Dispose()
    {
        if (_window.Input != this) return;
        _window.Input = null;
        var handle = _window.Handle;
        if (handle == 0) return;
        Glfw.SetKeyCallback(handle, null);
        Glfw.SetCharCallback(handle, null);
        Glfw.SetCursorPosCallback(handle, null);
        Glfw.SetMouseButtonCallback(handle, null);
        Glfw.SetScrollCallback(handle, null);
    }

    private static void Raise(nint handle, Action<GlfwInputContext> raise) =>
        GlfwWindow.RaiseFromCallback(handle, w => { if (w.Input is GlfwInputContext input) raise(input); });

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnKey(nint handle, int key, int scancode, int action, int mods) =>
        Raise(handle, i => i._keyboard.OnKey((Key)key, scancode, action));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnChar(nint handle, uint codepoint) =>
        Raise(handle, i => i._keyboard.OnChar(codepoint));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnCursor(nint handle, double x, double y) =>
        Raise(handle, i => i._mouse.OnMove(new Vector2((float)x, (float)y)));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnButton(nint handle, int button, int action, int mods) =>
        Raise(handle, i => i._mouse.OnButton((MouseButton)button, action == Glfw.Press));

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void OnScroll(nint handle, double x, double y) =>
        Raise(handle, i => i._mouse.OnScroll(new ScrollWheel((float)x, (float)y)));
}

internal sealed unsafe class GlfwKeyboard : IKeyboard
{
    static readonly Key[] Keys = Enum.GetValues<Key>().Where(k => k != Key.Unknown).Distinct().ToArray();

    readonly GlfwWindow _window;
    readonly HashSet<int> _scancodes = new();

    public GlfwKeyboard(GlfwWindow window) => _window = window;

    public string Name => "Keyboard (via GLFW)";
    public int Index => 0;
    public bool IsConnected => true;

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public event Action<IKeyboard, char>? KeyChar;

    public IReadOnlyList<Key> SupportedKeys => Keys;

    public string ClipboardText
    {
        get => _window.Handle == 0 ? "" : Marshal.PtrToStringUTF8((nint)Glfw.GetClipboardString(_window.Handle)) ?? "";
        set { if (_window.Handle != 0) Glfw.SetClipboardString(_window.Handle, value); }
    }

    /// <summary>GLFW reports only the keys it names, from Space to Menu; anything else is up.</summary>
    public bool IsKeyPressed(Key key) =>
        _window.Handle != 0 && key >= Key.Space && key <= Key.Menu
        && Glfw.GetKey(_window.Handle, (int)key) == Glfw.Press;

    public bool IsScancodePressed(int scancode) => _scancodes.Contains(scancode);

    // GLFW delivers input as events are pumped, so a batch needs no opening or closing.
    public void BeginInput() { }
    public void EndInput() { }

    internal void OnKey(Key key, int scancode, int action)
    {
        // A held key's repeats raise nothing, as in Silk.
        if (action == Glfw.Press)
        {
            _scancodes.Add(scancode);
            KeyDown?.Invoke(this, key, scancode);
        }
        else if (action == Glfw.Release)
        {
            _scancodes.Remove(scancode);
            KeyUp?.Invoke(this, key, scancode);
        }
    }

    internal void OnChar(uint codepoint)
    {
        // A character past U+FFFF arrives as its two UTF-16 halves.
        foreach (char c in char.ConvertFromUtf32((int)codepoint)) KeyChar?.Invoke(this, c);
    }
}

internal sealed unsafe class GlfwMouse : IMouse, ICursor
{
    static readonly MouseButton[] Buttons = Enum.GetValues<MouseButton>().Where(b => b != MouseButton.Unknown).ToArray();

    readonly GlfwWindow _window;
    ScrollWheel _wheel;
    // Where the last press of each button was, and when and where the last click was, for Click
    // and DoubleClick.
    readonly Dictionary<MouseButton, Vector2> _pressedAt = new();
    (MouseButton Button, long At, Vector2 Where)? _lastClick;

    public GlfwMouse(GlfwWindow window) => _window = window;

    public string Name => "Mouse (via GLFW)";
    public int Index => 0;
    public bool IsConnected => true;

    public event Action<IMouse, MouseButton>? MouseDown;
    public event Action<IMouse, MouseButton>? MouseUp;
    public event Action<IMouse, MouseButton, Vector2>? Click;
    public event Action<IMouse, MouseButton, Vector2>? DoubleClick;
    public event Action<IMouse, Vector2>? MouseMove;
    public event Action<IMouse, ScrollWheel>? Scroll;

    public Vector2 Position
    {
        get
        {
            if (_window.Handle == 0) return default;
            Glfw.GetCursorPos(_window.Handle, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }
        set { if (_window.Handle != 0) Glfw.SetCursorPos(_window.Handle, value.X, value.Y); }
    }

    public ICursor Cursor => this;
    public IReadOnlyList<MouseButton> SupportedButtons => Buttons;
    public IReadOnlyList<ScrollWheel> ScrollWheels => new[] { _wheel };
    public int DoubleClickTime { get; set; } = 500;
    public int DoubleClickRange { get; set; } = 4;

    public bool IsButtonPressed(MouseButton button) =>
        _window.Handle != 0 && button >= MouseButton.Left && button <= MouseButton.Button12
        && Glfw.GetMouseButton(_window.Handle, (int)button) == Glfw.Press;

    public CursorMode CursorMode
    {
        get
        {
            if (_window.Handle == 0) return CursorMode.Normal;
            return Glfw.GetInputMode(_window.Handle, Glfw.Cursor) switch
            {
                Glfw.CursorHidden => CursorMode.Hidden,
                Glfw.CursorDisabled => Glfw.RawMouseMotionSupported() != 0
                    && Glfw.GetInputMode(_window.Handle, Glfw.RawMouseMotion) != 0 ? CursorMode.Raw : CursorMode.Disabled,
                _ => CursorMode.Normal,
            };
        }
        set
        {
            if (_window.Handle == 0) return;
            bool raw = Glfw.RawMouseMotionSupported() != 0;
            if (value == CursorMode.Raw && !raw)
                throw new PlatformNotSupportedException("raw mouse motion is not supported here");
            Glfw.SetInputMode(_window.Handle, Glfw.Cursor, value switch
            {
                CursorMode.Hidden => Glfw.CursorHidden,
                CursorMode.Disabled or CursorMode.Raw => Glfw.CursorDisabled,
                _ => Glfw.CursorNormal,
            });
            if (raw) Glfw.SetInputMode(_window.Handle, Glfw.RawMouseMotion, value == CursorMode.Raw ? 1 : 0);
        }
    }

    internal void OnMove(Vector2 position) => MouseMove?.Invoke(this, position);

    internal void OnScroll(ScrollWheel wheel)
    {
        _wheel = wheel;
        Scroll?.Invoke(this, wheel);
    }

    internal void OnButton(MouseButton button, bool down)
    {
        var position = Position;
        if (down)
        {
            _pressedAt[button] = position;
            MouseDown?.Invoke(this, button);
            return;
        }
        MouseUp?.Invoke(this, button);
        // A release far from its press is a drag, not a click.
        if (!_pressedAt.Remove(button, out var pressed) || Vector2.Distance(pressed, position) > DoubleClickRange) return;
        long now = Stopwatch.GetTimestamp();
        if (_lastClick is { } last && last.Button == button
            && Stopwatch.GetElapsedTime(last.At, now).TotalMilliseconds <= DoubleClickTime
            && Vector2.Distance(last.Where, position) <= DoubleClickRange)
        {
            _lastClick = null;
            DoubleClick?.Invoke(this, button, position);
            return;
        }
        _lastClick = (button, now, position);
        Click?.Invoke(this, button, position);
    }
}
