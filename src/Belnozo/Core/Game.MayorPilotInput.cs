using System.Numerics;
using System.Text.Json;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    static internal bool MayorPilotOn => MayorPilot.Length > 0;

    /// <summary>The pilot's input devices (KDR-0069 practice 6): with
    /// --story-mayor-pilot the player's keyboard and mouse are wrapped so the
    /// pilot can drive them; otherwise they are passed through.</summary>
    (IKeyboard Input, IMouse Mouse) WrapForTheMayorPilot(IKeyboard keyboard, IMouse mouse) {
        // Without the pilot nothing is wrapped, and _mayorMouse stays null, so pointer calls do
        // nothing.
        if (MayorPilot.Length == 0) return (keyboard, mouse);
        _mayorKeys = new Belnozo.Core.StoryBot.BotKeyboard(keyboard);
        _mayorMouse = new Belnozo.Core.StoryBot.BotMouse(mouse);
        return (_mayorKeys, _mayorMouse);
    }

    /// <summary>A ui-space point in the window's own pixels, where the pilot's
    /// mouse moves. UI space is the framebuffer's pixels over the ui scale, so
    /// the scale is put back and the framebuffer-to-window ratio taken out.</summary>
    Vector2 PilotMayorWindowOf(Vector2 ui)
    {
        var fb = _window.FramebufferSize;
        var ws = _window.Size;
        // Before the first frame the window may have no size yet and the
        // ratios degenerate.
        float pxPerWs = ws.X > 0 ? (float)fb.X / ws.X : 1f;
        float pxPerWh = ws.Y > 0 ? (float)fb.Y / ws.Y : 1f;
        float s = UiScaleFor(fb); // device pixels per ui pixel — follows density
        // Window-space point = ui * scale / (framebuffer/window ratio). With a ui scale of 2, a
        // 2560-wide framebuffer and a 1280-wide window, ui X 100 lands at 100 * 2 / 2 = 100 window
        // pixels.
        return new Vector2(ui.X * s / pxPerWs, ui.Y * s / pxPerWh);
    }

    /// <summary>A pointer down at a ui-space point, for the pilot's tokens.</summary>
    void PilotMayorPointerDown(Vector2 ui)
    {
        if (_mayorMouse is not { } mouse) return;
        mouse.MoveTo(PilotMayorWindowOf(ui));
        mouse.Press(MouseButton.Left);
    }

    void PilotMayorPointerUp() => _mayorMouse?.Release(MouseButton.Left);

    /// <summary>A click at the named control's centre, where the open desk
    /// drew it this frame.</summary>
    private bool PilotMayorPress(string control)
    {
        // Only controls the open desk drew this frame can be clicked. A missing one is reported
        // and the step fails without pressing.
        if (!_mayorForge.SeenForChecks.TryGetValue(control, out var at))
        {
            PilotMayorSay($"the desk drew no control called '{control}'");
            return false;
        }
        // Only the press is sent here. The release comes separately through PilotMayorPointerUp.
        PilotMayorPointerDown(at);
        return true;
    }
    void PilotMayorSay(string line) => Console.WriteLine(FormattableString.Invariant($"PILOT mayor [{_mayorClock:F1}]: {line}"));
    void PilotMayorNext(int step) { _mayorStep = step; _mayorStepAt = _mayorClock; }
}
