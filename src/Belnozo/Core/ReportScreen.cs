/*
 * Collects one report about the player's position: a verdict (problem or good example), one kind
 * from a fixed list, and a free-text note. The form runs in two phases sharing the same fields:
 * editing, then a read-only confirmation. Keyboard input reaches it through OnKeyDown and
 * OnCharacter, and Draw renders whichever phase is active each frame. Confirming raises Submitted
 * with the kind, the verdict and the trimmed note; the caller can then pass an outcome message
 * back through Note.
 */
using System.Numerics;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// A form for filing one note about the spot the player is standing on, marked either as a problem
/// or as a good example, under one of a fixed set of kinds.
public sealed class ReportScreen
{
    private readonly Widgets _w;
    private string _note;
    private string _status;
    /// <summary>
    /// True during the confirmation phase. While it is set, typing and Backspace are ignored, Enter
    /// files the note and Escape goes back to editing.
    /// </summary>
    private bool _confirming;

    public const int NoteLimit = 600;
    private const int PerLine = 110;
    private const int NoteLines = 6;
    private const float PanelWidth = 720f;
    private const float PanelHeight = 420f;
    private const float Pad = 12f;
    /// <summary>
    /// The panel width minus Pad on both sides (720 - 2 × 12). Two Half-wide buttons with an
    /// 8-pixel gap also fill it exactly: 344 + 8 + 344 = 696.
    /// </summary>
    private const float Inner = 696f;
    private const float FieldTop = 176f;
    private const float FieldHeight = 120f;
    private const float FooterTop = 364f;
    private const float Half = 344f;

    public static readonly string[] Kinds = { "BRIDGE", "ROAD", "VILLAGE", "TERRAIN", "WATER", "STRUCTURE", "OTHER" };

    public ReportScreen(Widgets widgets)
    {
        _w = widgets;
        Kind = Kinds[0];
        _note = "";
        _status = "";
    }

    public bool IsOpen { get; private set; }
    public Vector3 At { get; private set; }
    public Vector3 Facing { get; private set; }

    /// A note is "this is good" or "this is wrong".
    public bool Good { get; private set; }
    public string Verdict => Good ? "GOOD" : "PROBLEM";
    public string Kind { get; private set; }
    public event Action<string, string, string>? Submitted;

    /// <summary>
    /// Clears the note, the status and the confirmation phase, and resets the verdict to a problem.
    /// Kind is left as it was, so the last chosen kind carries over to the next report.
    /// </summary>
    public void Open(Vector3 at, Vector3 facing)
    {
        IsOpen = true;
        At = at;
        Facing = facing;
        _note = "";
        _status = "";
        _confirming = false;
        Good = false;
    }

    public void Close() => IsOpen = false;
    public bool IsTyping => IsOpen;

    /// Records a submit's outcome.
    public void Note(string message) => _status = message;

    /// <summary>
    /// Escape works in two steps: first it leaves the confirmation phase, and a second press closes
    /// the form. Enter likewise moves from editing to review, and then from review to filing.
    /// </summary>
    public void OnKeyDown(Key key)
    {
        if (!IsOpen)return;
        if (key == Key.Escape)
        {
            if (_confirming){_confirming = false;_status = "";}
            else Close();
        }
        else if (key == Key.Enter)
        {
            if (_confirming)File();
            else Review();
        }
        else if (!_confirming && key == Key.Backspace && _note.Length > 0)
        _note = _note[..^1];
    }

    /// <summary>
    /// Control characters are dropped because Enter and Backspace arrive through OnKeyDown instead.
    /// Any characters past NoteLimit are silently ignored.
    /// </summary>
    public void OnCharacter(char c)
    {
        if (!IsOpen || _confirming || char.IsControl(c))return;
        if (_note.Length < NoteLimit)_note += c;
    }

    /// <summary>
    /// A note made only of whitespace counts as empty and keeps the form in editing, showing a
    /// prompt that matches the verdict.
    /// </summary>
    private void Review()
    {
        if (_note.Trim().Length == 0)
        {
            _status = Good ? "SAY WHAT IS GOOD ABOUT IT FIRST" : "SAY WHAT IS WRONG WITH IT FIRST";
            return;
        }
        _confirming = true;
        _status = "";
    }
    /// <summary>
    /// The form stays open after this and stays in confirmation; any change after filing depends on
    /// the Submitted handler, for example calling Note.
    /// </summary>
    private void File()=>Submitted?.Invoke(Kind, Verdict, _note.Trim());

    public void Draw(int width, int height)
    {
        if (!IsOpen)return;
        _w.Ui.Rect(0, 0, width, height,Widgets.Fade(Widgets.Shade, 0.55f));
        // The centered panel position is floored to a multiple of 4. For a 1920-wide window, (1920
        // - 720) / 2 = 600; for 1921 it is 600.5, which snaps back to 600.
        float x = MathF.Floor((width - PanelWidth) * 0.5f / 4) * 4;
        float y = MathF.Floor((height - PanelHeight) * 0.5f / 4) * 4;
        _w.Frame(x, y, PanelWidth, PanelHeight);
        if (_confirming)
        {
            DrawReview(x, y);
            return;
        }

        Head(x, y, "REPORT THIS SPOT", $"AT {(int)At.X}, {(int)At.Y}, {(int)At.Z} - THE GROUND AROUND YOU IS CAPTURED WITH IT");
        float half = Half, top = y + 84;
        _w.Button(x + Pad, top, half, 32, "SOMETHING IS WRONG", () => Good = false, Good ? null : Widgets.Danger);
        _w.Button(x + Pad + half + 8, top, half, 32, "THIS ONE CAME OUT WELL", () => Good = true, Good ? Widgets.Good : null);
        Underline(Good ? x + Pad + half + 8 : x + Pad, top, half, 32);

        float ux = x + Pad, uy = y + 124;
        foreach (string kind in Kinds)
        {
            float w = BitmapFont.Measure(kind, 2) + 16;
            // Kind buttons flow left to right. A button that would pass the panel's inner right
            // edge starts a new row 30 pixels lower.
            if (ux + w > x + PanelWidth - Pad) 
            {ux = x + Pad; 
            uy += 30;}

            string captured = kind;
            _w.Button(ux, uy, w, 24, kind, () => Kind = captured);
            if (kind == Kind)
            {_w.Ui.Rect(ux,uy,w,24,Widgets.AccentSelect);Underline(ux,uy,w,24);}
            ux += w +8; 
        }
        _w.Label(x+Pad,y+160,1,Good?"WHAT IS GOOD ABOUT IT":"WHAT IS WRONG WITH IT",Widgets.Dim);
        _w.Frame(x + Pad, y + FieldTop, Inner, FieldHeight, new(Widgets.PanelLight.X, Widgets.PanelLight.Y, Widgets.PanelLight.Z, Widgets.PanelLight.W));
        _w.Ui.RectOutline(x + Pad, y + FieldTop, Inner, FieldHeight, 1, Widgets.Accent);
        // A trailing underscore acts as the cursor and counts toward the line total.
        string shown = _note + "_";
        // This is the ceiling of length / PerLine. At the 600-character limit, the shown text is
        // 601 characters, giving (601 + 109) / 110 = 6 lines, which exactly fills NoteLines.
        int lines = (shown.Length + PerLine - 1) / PerLine;
        // Only the last NoteLines lines are drawn, so the line with the cursor stays visible.
        int first = Math.Max(0, lines - NoteLines);
        for (int i = first; i < lines; i++)
        {
            int at = i * PerLine;
            _w.Label(x + Pad + 8, y + FieldTop + 8 + (i - first) * 16, 1, shown.Substring(at, Math.Min(PerLine, shown.Length - at)).ToUpperInvariant(),Widgets.White);
        }
        _w.Label(x+Pad,y+306,1,Good ?"SAY WHAT YOU SEE - \"THE ROAD MEETS THE BRIDGE SQUARE ON\" BEATS \"NICE\".":"SAY WHAT YOU SEE - \"THE BRIDGE CROSSES DRY GROUND\" BEATS \"BROKEN\".",Widgets.Dim);
        _w.LabelRight(x+PanelWidth-Pad,y+306,1,$"{_note.Length}/{NoteLimit}",_note.Length>=NoteLimit?Widgets.WarnText:Widgets.Dim);
        if (_status.Length>0)_w.Label(x+Pad,y+330,1,_status,Widgets.WarnText);
        _w.Button(x+Pad,y+FooterTop,half,32,"REVIEW  ENTER",Review,Widgets.Good);
        _w.Button(x+Pad+half+8,y+FooterTop,half,32,"CANCEL  ESC",Close);
    }
    private void Head(float x, float y, string title, string under)
    {
        _w.Label(x + Pad, y + Pad, 3, title, Widgets.White);
        _w.Ui.Rect(x + 1, y + 48, PanelWidth - 2, 1, Widgets.Border);
        _w.Label(x + Pad, y + 64, 1, under, Widgets.Dim);
    }
    private void Underline(float x, float y, float w, float h)
    =>_w.Ui.Rect(x, y + h - 2, w, 2, Widgets.Accent);
    private void DrawReview(float x,float y)
    {
        Head(x, y, Good ? "FILE THIS GOOD EXAMPLE?" : "FILE THIS PROBLEM?", $"AT {(int)At.X}, {(int)At.Y}, {(int)At.Z} - CAPTURED WITH THE GROUND AROUND IT");
        _w.Label(x+Pad,y+88,1,"KIND",Widgets.Dim);
        _w.Label(x+Pad+60,y+85,2,Kind,Widgets.White);
        // The verdict chip is right-aligned by measuring its text at scale 1 and adding Pad.
        _w.Chip(x+PanelWidth-Pad-(BitmapFont.Measure(Verdict,1) + Pad), y + 85, Verdict, Good ? Widgets.GoodText : Widgets.DangerText);
        _w.Label(x + Pad, y + 116, 1, Good ? "WHAT IS GOOD ABOUT IT" : "WHAT IS WRONG WITH IT", Widgets.Dim);
        _w.Frame(x + Pad, y + 132, Inner, FieldHeight, new(Widgets.PanelLight.X, Widgets.PanelLight.Y, Widgets.PanelLight.Z, Widgets.PanelLight.W));
        // The review wraps on word boundaries, unlike the editor's fixed 110-character slices. Any
        // lines past the sixth are not drawn.
        var lines = Wrap(_note.Trim().ToUpperInvariant(), PerLine);
        for (int i = 0; i < lines.Count && i < NoteLines; i++)
        _w.Label(x + Pad + 8, y + 140 + i * 16, 1, lines[i], Widgets.White);
        _w.Button(x + Pad, y + FooterTop, Half, 32, "CONFIRM  ENTER", File, Widgets.Good);
        _w.Button(x + Pad + Half + 8, y + FooterTop, Half, 32, "BACK  ESC", () => {
            _confirming = false; _status = ""; },null);
    }
    /// <summary>
    /// Packs space-separated words greedily into lines of at most perLine characters. Runs of
    /// spaces collapse, and empty text gives an empty list.
    /// </summary>
    private static List<string>Wrap(string text,int perLine)
    {
        var lines = new List<string>();
        string line = "";
        foreach (string tok in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string word = tok;
            // A word longer than a line is first cut into full-width pieces, flushing any partly
            // filled line before them. With perLine 110, a 250-character word becomes 110, 110,
            // and a 30-character remainder that starts the next line.
            while (word.Length > perLine)
            {if (line.Length > 0) { lines.Add(line); line = ""; }lines.Add(word[..perLine]);word = word[perLine..];}
            if (line.Length == 0)line = word;
            else if (line.Length + 1 + word.Length <= perLine) line = line + " " + word;
            else {lines.Add(line);line = word;}
        }
        if (line.Length > 0)lines.Add(line);
        return lines;
    }
}
