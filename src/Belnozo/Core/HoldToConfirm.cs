using System.Numerics;
using Belnozo.Rendering;
using static Belnozo.Rendering.Widgets;

namespace Belnozo.Core;

/// <summary>
/// Press and hold to do the thing that cannot be undone.
///
/// One timer is shared by every button: a press belongs to the button it started on, and
/// moving off that button releases it.
/// </summary>
internal sealed class HoldToConfirm
{
    public const float Seconds = 0.6f;

    /// <summary>
    /// An empty key means no press is in progress; Tick does nothing until a press begins.
    /// </summary>
    private string _key = "";
    private float _held;
    private Action? _action;
    private (float X, float Y, float W, float H) _rect;

    // Buttons drawn this frame, tested in reverse draw order.
    private readonly List<(string key, float x, float y, float w, float h, Action action)> _offered = [];

    /// <summary>
    /// Must run before any Draw in a frame, or PressAt can match buttons from an earlier frame.
    /// </summary>
    public void BeginFrame() => _offered.Clear();

    /// <summary>0..1 - how much of the fill this button shows.</summary>
    public float Progress(string key) =>
        string.Equals(_key, key, StringComparison.Ordinal) ? Math.Clamp(_held / Seconds, 0f, 1f) : 0f;

    public void Begin(string key, float x, float y, float width, float height, Action go)
    {
        _key = key;
        _held = 0f;
        _action = go;
        _rect = (x, y, width, height);
    }

    /// <summary>
    /// A press at an absolute point, against the buttons drawn this frame.
    /// First match in reverse draw order wins.
    /// </summary>
    public bool PressAt(Vector2 point)
    {
        // Later draws sit on top, so searching backwards gives the press to the topmost button
        // under the point.
        for (int i = _offered.Count - 1; i >= 0; i--)
        {
            var (key, x, y, width, height, go) = _offered[i];
            if (point.X >= x && point.X <= x + width && point.Y >= y && point.Y <= y + height)
            {
                _key = key;
                _held = 0f;
                _action = go;
                _rect = (x, y, width, height);
                return true;
            }
        }
        return false;
    }

    public void Release()
    {
        _key = "";
        _held = 0f;
        _action = null;
    }

    public void Tick(float dt, Vector2 pointer)
    {
        if (_key.Length == 0)
        {
            return;
        }
        // The rectangle is the one stored when the press began; leaving it cancels the hold with
        // no action.
        if (pointer.X < _rect.X || pointer.X > _rect.X + _rect.W ||
            pointer.Y < _rect.Y || pointer.Y > _rect.Y + _rect.H)
        {
            Release();
            return;
        }
        _held += dt;
        if (_held < Seconds)
        {
            return;
        }
        // The action is taken and the state released before the call, so an action that starts a
        // new press or releases again is not undone afterwards, and it fires only once.
        var action = _action;
        Release();
        action?.Invoke();
    }

    /// <summary>
    /// One button, filling from the left as it is held.
    /// </summary>
    public void Draw(Widgets w, float x, float y, float width, float height,
        string key, string label, Action action, Action<float, float, float, float, Action>? hot = null)
    {
        // Progress is nonzero only for the button whose key matches the active press, so buttons
        // sharing a key would all show the fill.
        float progress = Progress(key);
        bool hover = w.Hovered(x, y, width, height);

        w.Ui.Rect(x, y, width, height, Panel);
        if (progress > 0f)
        {
            w.Ui.Rect(x + 1f, y + 1f, (width - 2f) * progress, height - 2f, Fade(Danger, 0.35f));
        }
        w.Ui.RectOutline(x, y, width, height, 1f, hover || progress > 0f ? DangerText : Danger);
        w.LabelCentred(x + width * 0.5f, y + (height - 7f) * 0.5f, 1, label, DangerText);

        _offered.Add((key, x, y, width, height, action));
        // The hot callback starts the same hold as PressAt, for callers that route clicks through
        // the form's hot areas.
        hot?.Invoke(x, y, width, height, () => Begin(key, x, y, width, height, action));
    }
}
