using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.Input;

namespace Belnozo.Core.StoryBot;

/// <summary>
/// Replaces the client's keyboard and mouse with fakes the harness can press.
///
/// Enabled only by an environment variable; when it is off the real devices
/// are handed back untouched.
/// </summary>
internal static class BotDevices
{
    public const string Variable = "BW_STORYBOT";

    /// <summary>
    /// Any non-empty value other than "0" turns the harness on. Unset, empty or "0" leaves the real
    /// devices.
    /// </summary>
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } v && v != "0";

    /// <summary>Why the unattended client ended, once it has. Null while it is
    /// still running.</summary>
    public static int? ExitCode { get; set; }

    [DllImport("kernel32.dll")]
    static extern bool TerminateProcess(nint process, uint exitCode);

    /// <summary>Ends the process at once with the given code, falling back to
    /// Environment.Exit if that fails.</summary>
    public static void Terminate(int code)
    {
        // Set before the kill so the code is recorded even if TerminateProcess fails and
        // Environment.Exit runs instead.
        ExitCode = code;
        // TerminateProcess ends the process without running managed shutdown. Environment.Exit is
        // only used if that call returns false.
        if (!TerminateProcess(Process.GetCurrentProcess().Handle, (uint)code)) Environment.Exit(code);
    }

    public static BotKeyboard? Keyboard { get; private set; }
    public static BotMouse? Mouse { get; private set; }

    /// <summary>Wraps the real keyboard and mouse in fakes the host can press, and
    /// hands those back in the real slot.</summary>
    public static (IKeyboard Keyboard, IMouse Mouse) Wrap(IKeyboard keyboard, IMouse mouse)
    {
        // When off, the real devices are returned, and Keyboard and Mouse stay null.
        if (!Enabled) return (keyboard, mouse);
        Keyboard = new(keyboard);
        Mouse = new(mouse);
        return (Keyboard, Mouse);
    }
}

/// <summary>A keyboard the harness holds: keys stay down, or are struck and
/// released, under its own control. Implements the interface Silk's input
/// runs on, so the client cannot tell it from the one in a real window.</summary>
internal sealed class BotKeyboard : IKeyboard
{
    readonly IKeyboard _real;
    readonly HashSet<Key> _down;
    readonly List<(Key Key, int Frames)> _taps;

    public BotKeyboard(IKeyboard real)
    {
        _real = real;
        _down = new();
        _taps = new();
    }

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public event Action<IKeyboard, char>? KeyChar;

    public bool IsDown(Key key) => _down.Contains(key);
    public bool IsKeyPressed(Key key) => _down.Contains(key);
    /// <summary>
    /// Scancodes are never reported pressed. Only Key values drive this keyboard.
    /// </summary>
    public bool IsScancodePressed(int scancode) => false;

    public void Press(Key key)
    {
        // A second press of a held key raises no extra KeyDown.
        if (!_down.Add(key)) return;
        KeyDown?.Invoke(this, key, 0);
    }

    public void Release(Key key)
    {
        if (!_down.Remove(key)) return;
        KeyUp?.Invoke(this, key, 0);
    }

    public void Hold(Key key, bool on)
    {
        if (on) Press(key);
        else Release(key);
    }

    /// <summary>One struck key: marked down now, released by Tick once the
    /// requested number of frames has gone by.</summary>
    public void Tap(Key key, int frames = 1)
    {
        // Release then press: a key already held still gives the client a fresh up/down edge.
        Release(key);
        Press(key);
        // One pending tap per key. A new tap restarts its frame count.
        _taps.RemoveAll(t => t.Key == key);
        // Frames below one are raised to one.
        _taps.Add((key, Math.Max(1, frames)));
    }

    /// <summary>Release struck keys whose time is up.</summary>
    public void Tick()
    {
        for (int i = _taps.Count - 1; i >= 0; i--)
        {
            var (key, frames) = _taps[i];
            // Example: frames = 2 stays down through the first Tick and is released on the second.
            if (frames > 1) _taps[i] = (key, frames - 1);
            else { Release(key); _taps.RemoveAt(i); }
        }
    }

    /// <summary>No key may be left down once the client is stopped.</summary>
    public void ReleaseAll()
    {
        // Copy first, since Release removes from the set being walked.
        foreach (var key in _down.ToArray()) Release(key);
        _taps.Clear();
    }

    /// <summary>
    /// The _real null checks let these members answer with empty defaults when no real keyboard is
    /// behind them.
    /// </summary>
    public IReadOnlyList<Key> SupportedKeys => _real?.SupportedKeys ?? Array.Empty<Key>();

    public string ClipboardText
    {
        get => _real?.ClipboardText ?? "";
        set { if (_real is not null) _real.ClipboardText = value; }
    }

    public void BeginInput() => _real?.BeginInput();
    public void EndInput() => _real?.EndInput();

    public string Name => "story bot keyboard";
    public int Index => _real?.Index ?? 0;
    public bool IsConnected => true;
    /// <summary>
    /// Connection events are accepted and dropped, and IsConnected is always true.
    /// </summary>
    public event Action<IInputDevice, bool> ConnectionChanged { add { } remove { } }

    /// <summary>One typed character, as the client's text input reads it.</summary>
    public void Type(char c) => KeyChar?.Invoke(this, c);
}

/// <summary>A mouse the harness holds: buttons, the absolute and relative
/// positions the client reads, and the wheel.</summary>
internal sealed class BotMouse : IMouse
{
    readonly IMouse _real;
    readonly HashSet<MouseButton> _down;
    Vector2 _position;

    public BotMouse(IMouse real)
    {
        _real = real;
        _down = new();
    }

    public event Action<IMouse, MouseButton>? MouseDown;
    public event Action<IMouse, MouseButton>? MouseUp;
    public event Action<IMouse, MouseButton, Vector2>? Click;
    public event Action<IMouse, MouseButton, Vector2>? DoubleClick;
    public event Action<IMouse, Vector2>? MouseMove;
    public event Action<IMouse, ScrollWheel>? Scroll;

    public bool IsDown(MouseButton button) => _down.Contains(button);
    public bool IsButtonPressed(MouseButton button) => _down.Contains(button);

    public Vector2 Position { get => _position; set => _position = value; }

    public void MoveBy(Vector2 delta)
    {
        // Zero movement raises no MouseMove.
        if (delta == Vector2.Zero) return;
        _position += delta;
        MouseMove?.Invoke(this, _position);
    }

    /// <summary>Straight to a window position - used when a screen's buttons
    /// are located, to put the cursor on the one being asked for.</summary>
    public void MoveTo(Vector2 window)
    {
        _position = window;
        MouseMove?.Invoke(this, _position);
    }

    public void Press(MouseButton button)
    {
        if (!_down.Add(button)) return;
        MouseDown?.Invoke(this, button);
    }

    public void Release(MouseButton button)
    {
        if (!_down.Remove(button)) return;
        MouseUp?.Invoke(this, button);
        // Every release also raises Click at the current position. DoubleClick is never raised
        // here.
        Click?.Invoke(this, button, _position);
    }

    public void Hold(MouseButton button, bool on)
    {
        if (on) Press(button);
        else Release(button);
    }

    public void ReleaseAll()
    {
        foreach (var button in _down.ToArray()) Release(button);
    }

    /// <summary>
    /// Only vertical scroll, with x fixed at zero.
    /// </summary>
    public void Wheel(float y) => Scroll?.Invoke(this, new ScrollWheel(0, y));

    public ICursor Cursor => _real.Cursor;

    public IReadOnlyList<MouseButton> SupportedButtons => _real?.SupportedButtons ?? Array.Empty<MouseButton>();
    public IReadOnlyList<ScrollWheel> ScrollWheels => _real?.ScrollWheels ?? Array.Empty<ScrollWheel>();
    public ScrollWheel ScrollWheel => default;
    public int DoubleClickTime { get; set; }
    public int DoubleClickRange { get; set; }

    public string Name => "story bot mouse";
    public int Index => _real?.Index ?? 0;
    public bool IsConnected => true;
    public event Action<IInputDevice, bool> ConnectionChanged { add { } remove { } }
}
