// A small card with a title, wrapped text and a confirm button, with an optional cancel
// button beside it. The caller only asks to be told when it is confirmed.
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;

internal sealed class BedNoteScreen
{
    private readonly Widgets _w;

    private string _title;
    private string _text;
    private string _confirm;
    private string _cancel;
    private Action? _onConfirm;

    private const int Scale = 2;
    private const float TextY = 64f;
    private const float LinePitch = 22f;

    public BedNoteScreen(Widgets widgets)
    {
        _w = widgets;
        _title = _text = _confirm = _cancel = "";
    }

    public event Action? CloseRequested;

    /// <summary>The words the card is built from, or null with it closed. Nothing caps the
    /// length any of them arrives at, so the click tests have to be able to read the size the
    /// card is actually drawn at.</summary>
    internal (string Title, string Text, string Confirm)? ShowingForChecks =>
        _onConfirm is null ? null : (_title, _text, _confirm);

    /// <summary>Where the confirm button is, so the click tests can aim at it instead of at a
    /// number copied into the test.</summary>
    internal (float X, float Y, float W, float H) ConfirmForChecks { get; private set; }

    public void Open(string title, string text, string confirm, string cancel, Action onConfirm)
    {
        _title = title; _text = text; _confirm = confirm; _cancel = cancel; _onConfirm = onConfirm;
    }

    public void Close() => _onConfirm = null;

    public void Confirm()
    {
        // The callback is taken and cleared before anything runs, so a second Confirm, or one
        // raised from inside CloseRequested or the callback, finds null and does nothing.
        var onConfirm = _onConfirm;
        if (onConfirm is null) return;
        _onConfirm = null;
        CloseRequested?.Invoke();
        // Runs after CloseRequested, so a callback that opens a new card is not closed again by
        // the close handler.
        onConfirm?.Invoke();
    }

    public void Draw(int width, int height)
    {
        var lines = Wrap(_text, Scale);
        // Text top plus one pitch per line, then 24 padding, 32 button and 24 bottom margin; three
        // lines give 64 + 66 + 80 = 210.
        float cardH = TextY + lines.Count * LinePitch + 24 + 32 + 24;
        var (cardX, cardY) = SmallWindow.Place(width, height, cardH);

        _w.Frame(cardX, cardY, 400f, cardH);
        SmallWindow.Head(_w, cardX, cardY, _title);

        for (int i = 0; i < lines.Count; i++)
            _w.Label(cardX + 12, cardY + TextY + i * LinePitch, Scale, lines[i], Widgets.White);

        float buttonY = cardY + cardH - 24 - 32;
        bool two = _cancel.Length > 0;
        // Two buttons of 184 with an 8 gap fill the same 376 as one wide button: 184 + 8 + 184 =
        // 376.
        float buttonW = two ? 184f : 376f;
        // Recorded every draw from the same numbers the button uses, so tests follow any change in
        // card height.
        ConfirmForChecks = (cardX + 12, buttonY, buttonW, 32);

        _w.Button(cardX + 12, buttonY, buttonW, 32,
            _confirm, Confirm, Widgets.Good);

        if (two)
        {
            _w.Button(cardX + 12 + buttonW + 8, buttonY, buttonW, 32,
                _cancel, () => { _onConfirm = null; CloseRequested?.Invoke(); });
        }
    }

    /// <summary>Break the sentence on word boundaries; '|' is a paragraph break.</summary>
    internal static List<string> Wrap(string text, int scale)
    {
        var lines = new List<string>();
        // Every '|' starts a new line; spaces around it are dropped because empty words are
        // removed.
        foreach (var paragraph in text.Split('|'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                // A line's first word is always kept even if it alone is wider than 376, so a long
                // word overflows rather than looping or leaving an empty line.
                if (line.Length > 0 && BitmapFont.Measure(candidate, scale) > 376f)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }
            // Added even when empty, so an empty paragraph or empty text still yields one blank
            // line and "a||b" keeps a gap.
            lines.Add(line);
        }
        return lines;
    }
}
