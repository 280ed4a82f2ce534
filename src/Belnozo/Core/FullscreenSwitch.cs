using Belnozo.Core;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// The game's memory of where its window wants to be, including while the player is playing
/// fullscreen, when the window itself can't say where its windowed seat was.
///
/// Switching does three things, in order. The window is changed first, through
/// <see cref="WindowMode"/>, which hands back the memory to keep. Then the mouse capture is
/// reasserted. Then the setting is remembered.
///
/// What the player asked for is what comes back: the windowed position, size and maximized state
/// survive the trip through fullscreen and are what the config file is given to keep.
/// </summary>
public sealed class FullscreenSwitch
{
    WindowMode.WindowMemory _memory;
    bool _maximized;

    public FullscreenSwitch(GraphicsConfig settings, Vector2D<int> windowedSize)
    {
        Fullscreen = settings.Fullscreen;
        // The seat only if it's a seat. A window that claims no place keeps its size and is placed
        // by the window manager.
        var w = settings.Window;
        // A saved seat counts only when both sizes are positive. The position is kept only when
        // both X and Y are present. Otherwise the window takes windowedSize and gets no position.
        _memory = w is not null && w.Width > 0 && w.Height > 0
            ? new(
                w.X is { } x && w.Y is { } y
                    ? new Vector2D<int>(x, y)
                    : null,
                new(w.Width, w.Height),
                Display: null)
            : new(null, windowedSize, Display: null);
        // The maximized flag is dropped along with a saved seat that has no usable size.
        _maximized = w is not null && w.Width > 0 && w.Height > 0 && w.Maximized;
    }

    public bool Fullscreen { get; private set; }

    /// <summary>
    /// What the window should be built as: a normal, resizable window at the remembered position
    /// and size. <see cref="Launch"/> settles it into fullscreen afterwards when that is wanted.
    /// </summary>
    public LaunchWindow AtLaunch =>
        new(WindowState.Normal, WindowBorder.Resizable, _memory.Position, _memory.Size);

    /// <summary>
    /// Settle the window into what the player left it as. When fullscreen, the window is switched
    /// and the memory is what the switch hands back. Otherwise the remembered seat is planned
    /// against the displays and the window is maximized again if it was.
    /// </summary>
    public void Launch(WindowMode.IWindowSurface window)
    {
        if (Fullscreen)
        {
            _memory = WindowMode.Apply(window, true, true, _memory);
            return;
        }
        var plan = WindowMode.Plan(false, _memory.Position, _memory.Size, window.Display, window.Displays);
        window.Size = plan.Size;
        window.Position = plan.Position;
        if (_maximized)
            window.State = WindowState.Maximized;
    }

    /// <summary>
    /// The player moved or resized the window: bring the seat up to date, so the next launch opens
    /// where they left it. Only while windowed. The state is the only thing that tells a maximised
    /// window from a restored one whose normal position happens to coincide.
    /// </summary>
    public void Observe(WindowMode.IWindowSurface window)
    {
        if (Fullscreen)
            return;

        switch (window.State)
        {
            case WindowState.Normal:
                _maximized = false;
                _memory = new WindowMode.WindowMemory(window.Position, window.Size, window.Display);
                break;
            // The seat is not updated here, so it keeps the last normal position and size to
            // restore to.
            case WindowState.Maximized:
                _maximized = true;
                break;
            // Minimized: the seat is left as it was.
        }
    }

    /// <summary>
    /// What the seat holds now, in the shape the config file remembers it in: <see cref="Observe"/>
    /// brought it up to date while the window was windowed, and <see cref="Toggle"/> brought it
    /// up to date across a switch.
    /// </summary>
    public SavedWindow Remembered =>
        new(_memory.Position?.X, _memory.Position?.Y, _memory.Size.X, _memory.Size.Y, _maximized);

    /// <summary>
    /// The whole act of switching, in the order described in the class summary.
    /// </summary>
    public void Toggle(WindowMode.IWindowSurface window, ISurroundings surroundings)
    {
        var going = !Fullscreen;
        // Going out of fullscreen this always passes true; going in, it passes whether the window
        // is maximized right now.
        var maximized = Fullscreen || window.State == WindowState.Maximized;
        _memory = WindowMode.Apply(window, going, maximized, _memory);
        Fullscreen = going;
        // This comes after Fullscreen is updated, so it only runs on the way back to windowed. It
        // restores the maximized state that Observe last saw.
        if (!Fullscreen && _maximized)
            window.State = WindowState.Maximized;
        // Capture is reasserted only after the window has changed, and the setting is remembered
        // last, as the class summary describes.
        surroundings.ReassertMouseCapture();
        surroundings.RememberSetting(Fullscreen);
    }

    /// <summary>How the window is to be built.</summary>
    public readonly record struct LaunchWindow(WindowState State, WindowBorder Border, Vector2D<int>? Position, Vector2D<int> Size);

    /// <summary>What the switch has to ask of the thing holding it (see the class summary).</summary>
    public interface ISurroundings
    {
        void RememberSetting(bool fullscreen);
        void ReassertMouseCapture();
    }
}

/// <summary>
/// What the game is telling the player while the furnace is alight: the light when a new unit
/// goes onto a burning fire, the note when the tray holds more bars than it did, and the smoke.
///
/// The note is measured: Done means the tray gained bars since the game last looked.
/// </summary>
public sealed class FurnaceEffects
{
    /// <summary>
    /// -1 means there is no baseline yet. The first look after a null furnace only records the tray
    /// and fire and reports nothing.
    /// </summary>
    int _tray = -1;

    Belnozo.Items.SmeltUnit _fire; // what was on the fire last time; the same unit again isn't news

    public enum Heard { Light, Done }

    public Heard? Listen(Belnozo.Items.Furnace furnace)
    {
        if (furnace is null) { _tray = -1; _fire = null; return null; }
        int tray = furnace.TrayBars;
        var fire = furnace.OnTheFire;
        Heard? heard = null;
        if (_tray >= 0)
        {
            // When the tray grew, Done wins over Light in the same look.
            if (tray > _tray) heard = Heard.Done;
            else if (fire is not null && !ReferenceEquals(fire, _fire) && furnace.Burning) heard = Heard.Light;
        }
        // The baseline is updated on every look, so each gain is reported once.
        _tray = tray; _fire = fire;
        return heard;
    }

    // A rate, so the chance of a puff doesn't depend on how long the frame took.
    public const float PuffLeast = 0.20f, PuffMost = 0.32f; // seconds between puffs
    float _smokeIn;

    public int Puffs(Belnozo.Items.Furnace furnace, float dt, System.Random dice)
    {
        // The timer resets to 0, so the first frame of a new burn puffs at once.
        if (furnace is not { Burning: true }) { _smokeIn = 0; return 0; }
        int n = 0;
        _smokeIn -= dt;
        // This allows at most 8 puffs per frame. If the cap is hit, _smokeIn stays at or below 0
        // and the next frame puffs again. For example, starting from 0 with dt 1.0, _smokeIn falls
        // to -1.0. Steps of 0.20 to 0.32 s then give 4 to 5 puffs.
        while (_smokeIn <= 0f && n < 8)
        {
            n++;
            // Each gap is uniform in [0.20, 0.32) seconds and is added to the leftover, so the
            // average rate does not depend on frame length.
            _smokeIn += PuffLeast + (float)dice.NextDouble() * (PuffMost - PuffLeast);
        }
        return n;
    }
}
