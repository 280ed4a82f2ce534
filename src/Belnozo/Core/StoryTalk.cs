using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using System.Numerics;
namespace Belnozo.Core;

/// <summary>
/// Someone is talking to you. A line at a time: the newest line reveals itself a letter
/// at a time, and the speaker's voice babbles along while it does.
/// </summary>
/// <remarks>
/// The voice is built from letter sounds, bent to the speaker's pitch (Babble).
///
/// A line with a <see cref="StoryLine.Reply"/> waits for your answer before it goes on, once
/// it has shown its whole line and stayed still for <see cref="ReplyAfter"/> seconds.
///
/// A Choosing line offers two replies instead. 1 and 2 pick outright; the arrow keys move
/// the highlight and E takes it. Which one was taken is kept in <see cref="Chosen"/>.
/// </remarks>
public sealed class StoryTalk
{
    /// <summary>How many columns a line of this is wrapped to on screen.</summary>
    public const int Columns = 86;

    /// <summary>Still for this long after the last letter lands before the reply counts.</summary>
    public const float ReplyAfter = 0.25f;

    /// <summary>Height of the bar the conversation is drawn in.</summary>
    public const float BarHeight = 206f;

    readonly IReadOnlyList<StoryLine> _lines;
    readonly Gender _gender;
    readonly float _voice;
    readonly uint _person;

    readonly List<string> _wrapped = new();
    List<Babble.Note> _tune = new();

    bool _firstRetuned;
    int _at;
    int _sung;
    float _spoken;
    float _said;

    /// <summary>
    /// Each speaker's voice - pitch, person and gender. Null, or a speaker not in it, and
    /// the line is voiced with the voice given to the constructor.
    /// </summary>
    public IReadOnlyDictionary<string, (float Pitch, uint Person, Gender Gender)>? Voices
    {
        get; init;
    }

    (float Pitch, uint Person, Gender Gender) VoiceOf(StoryLine line) =>
        Voices != null && Voices.TryGetValue(line.Speaker, out var v)
            ? v
            : (_voice, _person, _gender);

    public StoryTalk(IReadOnlyList<StoryLine> lines, Gender gender, float voice, uint person)
    {
        _lines = lines;
        _gender = gender;
        _voice = voice;
        _person = person;
        Begin();
    }

    /// <summary>The line on show, or null when there are none left.</summary>
    public StoryLine? Line => _at < _lines.Count ? _lines[_at] : null;
    public int At => _at;
    public bool Over => _at >= _lines.Count;

    /// <summary>Still revealing the line on show.</summary>
    public bool Typing =>
        Line is { } line && _spoken < line.Text.Length;

    public bool Answerable =>
        Line is { Reply.Length: > 0 } && !Typing && _said >= ReplyAfter;

    /// <summary>Letters revealed so far.</summary>
    public int Shown => (int)_spoken;

    /// <summary>
    /// Which of the two a Choosing line is highlighting - 0 the reply, 1 the other.
    /// Arrow keys move it; E or 1/2 are picks outright.
    /// </summary>
    public int Lit
    {
        get;
        private set;
    }

    /// <summary>True while the line on show is one you pick between.</summary>
    public bool Choosing => Line is { Choosing: true } && Answerable;

    /// <summary>Move the pick up or down - 1 or -1. Ignored when there is nothing to pick.</summary>
    public void Shift(int step)
    {
        if (!Choosing) return;
        // The extra +2 keeps the result in 0..1 when step is negative, as C# % keeps the sign of
        // the left side: (0 - 1) % 2 is -1, then (-1 + 2) % 2 is 1.
        Lit = ((Lit + step) % 2 + 2) % 2;
    }

    /// <summary>
    /// Pick what you say - 0 the reply, 1 the other. While the line is still typing this
    /// only finishes it. Does nothing when there is no choice to make.
    /// </summary>
    public bool Choose(int answer)
    {
        var line = Line;
        if (line is not { Choosing: true }) return false;
        // A key press on a line still typing only skips to its end; the choice is not taken until
        // the line is still and answerable, so an early 1 or 2 is not a pick.
        if (Typing) { Press(); return false; }
        if (!Answerable) return false;
        // Any number other than 0 or 1 is clamped onto one of the two replies rather than being
        // refused.
        Lit = Math.Clamp(answer, 0, 1);
        return Press();
    }

    /// <summary>
    /// Letters come in at forty-two a second. Once the whole line is down, the time counts
    /// towards the reply becoming answerable.
    /// </summary>
    public void Update(float dt)
    {
        var line = Line;
        if (line == null) return;
        // A negative dt is treated as zero, so neither the reveal nor the reply wait can run
        // backwards.
        dt = MathF.Max(0f, dt);
        // The still time only starts once the last letter is down; typing time never counts
        // towards ReplyAfter.
        if (_spoken >= line.Text.Length)
        {
            _said += dt;
            return;
        }
        // At 42 letters a second, a 0.1 s frame reveals 4.2 letters; the fraction carries over to
        // the next frame.
        _spoken = MathF.Min(line.Text.Length, _spoken + dt * 42f);
        // Only the first line needs this: every later line's tune is built in Begin after the
        // init-only Voices has been set, so the check is skipped once _at moves past 0.
        if (_at == 0 && Voices != null && !_firstRetuned)
        {
            // The first line's tune was built in the constructor, before Voices was set -
            // rebuild it for the real speaker before any letter of it is sung.
            _firstRetuned = true;
            _tune = Babble.Tune(_wrapped, VoiceOf(line).Person);
        }

        // Sing the letters as they land: only the latest note that came due is played.
        var said = 0;
        // Notes are in letter order; counting every note whose position has been passed lets a
        // long frame skip ahead without playing a burst of sounds at once.
        while (_sung + said < _tune.Count && _tune[_sung + said].At < (int)_spoken)
            said++;
        if (said == 0) return;
        _sung += said;
        var note = _tune[_sung - 1];
        var (pitch, _, gender) = VoiceOf(line);
        Sfx.Play(Babble.Sound(note.Vowel, gender), 0.41f * note.Weight,
            Babble.Pitch(pitch, note.Step, gender));
    }

    /// <summary>
    /// E: finish the line if it is still typing, answer it if there's an answer. True
    /// when an answer was taken and the conversation moved on.
    /// </summary>
    public bool Press()
    {
        var line = Line;
        if (line == null) return false;
        if (Typing)
        {
            _spoken = line.Text.Length;
            // Pushing _sung past the tune's length keeps the rest of the line from being sung
            // after it is shown in full, since the loop condition fails straight away.
            _sung = int.MaxValue;
            return false;
        }
        if (!Answerable) return false;
        // Chosen keeps its value across lines that offer no choice, so it always holds the last
        // pick made.
        if (line.Choosing) Chosen = Lit;
        Next();
        return true;
    }

    /// <summary>
    /// Which of a line's two replies you went with, for the last line that offered a choice -
    /// 0 the reply, 1 the other one (Line.Other). -1 until a choice has been made.
    /// </summary>
    public int Chosen
    {
        get;
        private set;
    } = -1;

    public void Next()
    {
        // Stops _at at the line count, so calling Next after the end keeps Over true and Line
        // null.
        if (_at < _lines.Count) _at++;
        Begin();
    }

    /// <summary>
    /// Resets every per-line counter, including the highlight, so every new line starts typing from
    /// its first letter with the reply highlighted.
    /// </summary>
    void Begin()
    {
        _spoken = 0f;
        _said = 0f;
        _sung = 0;
        Lit = 0;
        _wrapped.Clear();
        var line = Line;
        // With no line left the tune is emptied, so Update and Draw have nothing to sing or show.
        if (line == null) { _tune = new List<Babble.Note>(); return; }
        DialogueScreen.Wrap(line.Text, Columns, _wrapped);
        _tune = Babble.Tune(_wrapped, VoiceOf(line).Person);
    }

    public void Draw(UiRenderer ui, float width, float top, float alpha, float age)
    {
        var line = Line;
        if (line == null || alpha <= 0f) return;
        // Centres a 1032-wide column but never lets the left edge come within 24 of the screen
        // edge: a 1200 width gives 84, an 800 width gives 24.
        var left = MathF.Max(24f, (width - 1032f) * 0.5f);
        const int scale = 2;
        var y = top + 22f;

        ui.TextShadowed(left, y, 2, Widgets.Fade(Widgets.Legend, alpha), line.Speaker);
        y += 30f;

        // The revealed count is spread over the wrapped rows in order, so each row shows only the
        // letters reached so far.
        var remaining = (int)_spoken;
        for (var i = 0; i < _wrapped.Count && remaining > 0; i++)
        {
            var s = _wrapped[i];
            var shown = s.Length <= remaining ? s : s.Substring(0, remaining);
            remaining -= s.Length;
            ui.TextShadowed(left, y, 2, Widgets.Fade(Widgets.White, alpha), shown.TrimEnd());
            // The cursor sits after the row being typed; once the whole line is down, remaining
            // hits 0 with Typing false and the cursor is gone.
            if (remaining < 0 || (remaining == 0 && Typing))
            {
                ui.Rect(left + BitmapFont.Measure(shown.TrimEnd(), scale) + 4f, y, 10f, 14f,
                    Widgets.Fade(Widgets.White, alpha * (0.5f + 0.5f * MathF.Cos(age * MathF.Tau * 2f))));
            }
            y += 26f;
        }

        if (!Answerable) return;
        var breathe = 0.75f + 0.25f * MathF.Cos(age * MathF.Tau * 0.9f);

        if (line.Choosing)
        {
            DrawChoice(ui, line, left, top, alpha, breathe, age);
            return;
        }

        var keyY = top + BarHeight - 58f;
        var lit = Widgets.Fade(Widgets.Legend, alpha * breathe);
        // These two loops draw a small arrow out of 3×3 squares, the same marker DrawChoice puts
        // on the lit reply.
        for (var i = 0; i < 3; i++) ui.Rect(left + i * 3f, keyY + 2f + i * 3f, 3f, 3f, lit);
        for (var i = 0; i < 2; i++) ui.Rect(left + i * 3f, keyY + 11f - i * 3f, 3f, 3f, lit);
        ui.TextShadowed(left + 22f, keyY, 2, Widgets.Fade(Widgets.White, alpha * breathe), line.Reply);
        var after = left + 22f + BitmapFont.Measure(line.Reply, scale) + 26f;
        LessonCard.DrawKeys(ui, after, keyY - 10f, ["E"], alpha * breathe, age);
        ui.Text(after + 56f, keyY + 3f, 1, Widgets.Fade(Widgets.Dim, alpha), "OR CLICK");
    }

    void DrawChoice(UiRenderer ui, StoryLine line, float x, float top, float alpha, float breathe, float age)
    {
        var choices = new[] { line.Reply, line.Other };
        for (var c = 0; c < 2; c++)
        {
            var cy = top + BarHeight - 80f + c * 28f;
            var on = c == Lit;
            var colour = on ? alpha * breathe : alpha * 0.55f;
            if (on)
            {
                var lit = Widgets.Fade(Widgets.Legend, alpha * breathe);
                for (var i = 0; i < 3; i++) ui.Rect(x + i * 3f, cy + 2f + i * 3f, 3f, 3f, lit);
                for (var i = 0; i < 2; i++) ui.Rect(x + i * 3f, cy + 11f - i * 3f, 3f, 3f, lit);
            }
            var margin = x + 18f;
            ui.RectOutline(margin, cy - 3f, 20f, 20f, 1f,
                Widgets.Fade(on ? Widgets.Legend : Widgets.Dim, alpha));
            ui.Text(margin + 6f, cy + 3f, 1, Widgets.Fade(Widgets.White, colour), (c + 1).ToString());
            var after = margin + 32f;
            ui.TextShadowed(after, cy, 2, Widgets.Fade(on ? Widgets.White : Widgets.Dim, colour), choices[c]);

            // Only the first reply carries a tag; when no tag colour is given it falls back to
            // GoodText.
            if (c == 0 && line.ReplyTag.Length > 0)
            {
                ui.TextShadowed(after + BitmapFont.Measure(choices[c], 2) + 14f, cy, 2,
                    Widgets.Fade(line.ReplyTagColour ?? Widgets.GoodText, alpha), line.ReplyTag);
            }
        }

        var hintY = top + BarHeight - 22f;
        if (line.Note.Length > 0)
        {
            ui.Text(x + 50f, hintY, 1, Widgets.Fade(Widgets.Legend, alpha * 0.9f), line.Note);
        }
        var keys = "1 OR 2 - OR UP/DOWN AND E";
        ui.Text(x + 50f + (line.Note.Length > 0 ? BitmapFont.Measure(line.Note, 1) + 28f : 0f), hintY, 1,
            Widgets.Fade(Widgets.Dim, alpha), keys);
    }
}
