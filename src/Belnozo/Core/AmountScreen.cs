/*
 * Picks an amount from 1 up to a cap in a modal panel. Open stores a title, cap and callback, and
 * starts the amount at the cap. Each Draw call lays out the panel through Widgets, and its buttons
 * either change _amount or close the screen. Step and Scroll clamp every nudge to the allowed
 * range. The confirm button hands the amount to the stored callback after closing.
 */
using System;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>How many of a stack to take: a dimmed panel, HALF and ALL keys for the extremes,
/// -100/-10/+10/+100 nudges, scroll to trim, and the chosen amount is handed on by the
/// confirm key. Anchored on a 4-pixel grid so its letters stay crisp.</summary>
public sealed class AmountScreen
{
    readonly Widgets _w;
    string _title, _confirm;
    int _max, _amount;
    Action<int>? _taken;

    const float PanelWidth = 400, PanelHeight = 300, Pad = 12, Inner = PanelWidth - 2 * Pad;

    public AmountScreen(Widgets widgets)
    {
        _w = widgets;
        _title = "";
        _confirm = "TAKE";
    }

    public bool IsOpen { get; private set; }

    public void Open(string title, int max, Action<int> taken, string confirm = "TAKE")
    {
        _title = title;
        _confirm = confirm;
        _max = Math.Max(0, max);
        _amount = _max;
        _taken = taken;
        // A cap of zero or less leaves the screen closed, so Draw shows nothing.
        IsOpen = _max > 0;
    }

    public void Close()
    {
        IsOpen = false;
        _taken = null;
    }

    public void Scroll(float wheel) { Step(Math.Sign(wheel)); }

    /// <summary>
    /// The upper bound is at least 1, so Clamp never gets a minimum above its maximum. With _amount
    /// 50 and _max 120, a +100 step gives 120.
    /// </summary>
    void Step(int by) { _amount = Math.Clamp(_amount + by, 1, Math.Max(1, _max)); }

    public void Draw(int width, int height)
    {
        if (!IsOpen) return;
        _w.Dimmer(width, height);
        // Centers the panel and floors to a multiple of 4. A width of 1030 gives 315, then 78.75,
        // floored to 78, so X is 312.
        float X = MathF.Floor((width - PanelWidth) * 0.5f / 4f) * 4f;
        float Y = MathF.Floor((height - PanelHeight) * 0.5f / 4f) * 4f;
        _w.Frame(X, Y, PanelWidth, PanelHeight);

        string title = _title.ToUpperInvariant();
        // Drops to scale 2 when the title at scale 3 is wider than the inner width.
        int scale = BitmapFont.Measure(title, 3) <= Inner ? 3 : 2;
        _w.Label(X + Pad, Y + Pad, scale, title, Widgets.White);
        _w.Ui.Rect(X + 1, Y + 48, PanelWidth - 2, 1, Widgets.Border);
        Value(X, Y);

        float row1 = Y + 140f;
        _w.Button(X + Pad, row1, 88, 24, "-100", () => Step(-100));
        _w.Button(X + Pad + 94, row1, 88, 24, "-10", () => Step(-10));
        _w.Button(X + Pad + 188, row1, 88, 24, "+10", () => Step(10));
        _w.Button(X + Pad + 282, row1, 88, 24, "+100", () => Step(100));
        float row2 = Y + 172f;
        // With _max 1, half is 0, which is raised to 1.
        _w.Button(X + Pad, row2, 182, 24, "HALF", () => _amount = Math.Max(1, _max / 2));
        _w.Button(X + Pad + 182 + 6, row2, 182, 24, "ALL", () => _amount = _max);
        float row3 = Y + 244f;
        // The callback and amount are copied first because Close nulls _taken.
        _w.Button(X + Pad, row3, 182, 32, $"{_confirm} {_amount}", () => { var d = _taken; int v = _amount; Close(); d?.Invoke(v); }, Widgets.Good);
        _w.Button(X + Pad + 182 + 8, row3, 182, 32, "CANCEL", Close);
    }

    void Value(float X, float Y)
    {
        _w.Frame(X + Pad, Y + 64, Inner, 64, Widgets.PanelLight);
        string big = _amount.ToString(), small = $"OF {_max}";
        float w1 = BitmapFont.Measure(big, 5), w2 = BitmapFont.Measure(small, 1);
        // Centers the big number, the padding gap and the "OF max" text together across the inner
        // width.
        float startX = X + Pad + (Inner - (w1 + Pad + w2)) * 0.5f;
        _w.Label(startX, Y + 78, 5, big, Widgets.White);
        _w.Label(startX + w1 + Pad, Y + 92, 1, small, Widgets.Dim);
    }
}
