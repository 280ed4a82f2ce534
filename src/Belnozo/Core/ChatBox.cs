/*
 * Keeps the chat log, the typed input line and the speech bubbles over players' heads, all timed
 * against one clock that Update advances. Incoming lines arrive through Hear or Add. Each line is
 * filtered against Blocks, tagged with a tone and kept up to KeepLines entries. Key and character
 * handlers edit the input, and Submit passes it to ChatCommands.Parse, then either raises Sent or
 * SocialAsked or acts locally. Draw lays out wrapped rows through VisibleRows, whose cached wrap
 * width also feeds the scroll correction in Add. DrawBubbles projects each live bubble to the
 * screen and uses StackBubbles to keep overlapping boxes apart.
 */
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

internal sealed class ChatBox
{
    /// <summary>
    /// Most log entries kept; Add drops the oldest ones beyond this count.
    /// </summary>
    public const int KeepLines = 200;
    /// <summary>
    /// Most submitted lines kept for Up/Down recall; Submit drops the oldest beyond this.
    /// </summary>
    public const int HistoryKept = 20;
    /// <summary>
    /// Seconds over which a closed-box line fades out; see Alpha.
    /// </summary>
    public const float FadeLength = 2f;
    /// <summary>
    /// Bubble wrap width in characters and most rows shown; BubbleText truncates beyond these.
    /// </summary>
    public const int BubbleCols = 22;
    public const int BubbleRows = 3;

    public const string Placeholder = "ENTER SENDS - ESC CLOSES - /HELP";

    private string _input = "";
    /// <summary>
    /// Index into _history counted from the newest (0 is the newest line); -1 means the user is not
    /// browsing history.
    /// </summary>
    private int _recall = -1;
    /// <summary>
    /// Text the user had typed before starting to browse history, restored when Down steps back
    /// past the newest line.
    /// </summary>
    private string _draft = "";
    /// <summary>
    /// Seconds accumulated by Update; entry and bubble timestamps, fading and caret blink are all
    /// measured against it.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Insert position in _input, kept within 0.._input.Length.
    /// </summary>
    private int _caret;
    /// <summary>
    /// Rows scrolled up from the newest line; 0 shows the bottom. VisibleRows clamps the upper end.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Wrap width from the last VisibleRows call, so Add can count how many rows a new entry takes
    /// before it is ever drawn.
    /// </summary>
    private int _lastCols;

    public bool IsOpen { get; private set; }
    public ChatChannel Channel { get; private set; }
    public string WhisperTarget { get; private set; } = "";
    public string? LastWhisperFrom { get; private set; }
    public string Input => _input;
    public int Caret => _caret;

    public string Self { get; set; } = "";
    public int SelfNetId { get; set; } = -1;

    public ChatBlocks Blocks { get; set; } = new(null);

    /// <summary>
    /// The box may open only when every positive condition holds and every blocking condition is
    /// false.
    /// </summary>
    public static bool MayOpen(bool online, bool inPlay, bool noScreen, bool storyHoldsControls, bool napping, bool otherBoxOpen) =>
        online && inPlay && noScreen && !storyHoldsControls && !napping && !otherBoxOpen;

    public int Count => _entries.Count;

    public event Action<ChatChannel, string, string>? Sent;
    public event Action<GroupCommandKind, string>? SocialAsked;

    /// <summary>
    /// Drops speech bubbles once they are 6 seconds old. They are collected first because removing
    /// from a dictionary while enumerating it is not allowed.
    /// </summary>
    public void Update(float dt)
    {
        _clock += dt;
        List<int>? stale = null;
        foreach (var (netId, bubble) in _bubbles)
            if (_clock - bubble.At >= 6d) (stale ??= new()).Add(netId);
        if (stale is not null) foreach (var netId in stale) _bubbles.Remove(netId);
    }

    /// <summary>
    /// Empties the log and bubbles and returns to the World channel. Close also clears the input
    /// and scroll.
    /// </summary>
    public void Reset()
    {
        _entries.Clear();
        _bubbles.Clear();
        Close();
        Channel = ChatChannel.World;
        WhisperTarget = "";
        LastWhisperFrom = null;
        _scroll = 0;
    }

    /// <summary>
    /// Returns true only when the channel was Group and has been switched back to World.
    /// </summary>
    public bool LeaveGroupChannel()
    {
        if (Channel != ChatChannel.Group) return false;
        Channel = ChatChannel.World;
        return true;
    }

    /// <summary>
    /// After trimming, if the user has scrolled up, scroll grows by the new entry's row count so
    /// the rows on screen stay put. Before any layout has run (_lastCols 0) it assumes one row.
    /// </summary>
    public void Add(ChatTone tone, string text)
    {
        _entries.Add(new Entry { Tone = tone, Text = text, At = _clock });
        if (_entries.Count > KeepLines) _entries.RemoveRange(0, _entries.Count - KeepLines);
        if (_scroll > 0) _scroll += _lastCols <= 0 ? 1 : RowsOf(_entries[^1], _lastCols).Count;
    }

    public void Notice(string text) => Add(ChatTone.Notice, text);

    /// <summary>
    /// A line counts as our own by name (case-insensitive) or by net id. Own lines bypass the block
    /// list, so blocking yourself never hides what you send.
    /// </summary>
    public void Hear(ChatLine line)
    {
        var mine = Self.Length > 0 && string.Equals(line.From, Self, StringComparison.OrdinalIgnoreCase)
                   || SelfNetId >= 0 && line.FromNetId == SelfNetId;
        if (!mine && Blocks.Contains(line.From)) return;
        switch (line.Channel)
        {
            case ChatChannel.Say:
                Add(ChatTone.Say, "[SAY] " + line.From + ": " + line.Text);
                // Only Say lines make a bubble, and a newer one replaces the speaker's earlier
                // bubble and restarts its 6-second life.
                _bubbles[line.FromNetId] = new Bubble { Text = line.Text, At = _clock };
                break;
            case ChatChannel.Group:
                Add(ChatTone.Group, "[GROUP] " + line.From + ": " + line.Text);
                break;
            case ChatChannel.Whisper:
                // An echo of our own whisper is shown addressed to its recipient. A whisper from
                // someone else records the sender in LastWhisperFrom, which Submit passes to the
                // command parser.
                if (mine) Add(ChatTone.Whisper, "TO " + line.To + ": " + line.Text);
                else { LastWhisperFrom = line.From; Add(ChatTone.Whisper, line.From + " WHISPERS: " + line.Text); }
                break;
            // World and any other channel are shown without a channel prefix.
            default:
                Add(ChatTone.World, line.From + ": " + line.Text);
                break;
        }
    }

    public void Hear(ChatNote note) =>
        Add(note.Kind == ChatNoteKind.Question ? ChatTone.Question : ChatTone.Notice, note.Text);

    /// <summary>
    /// Opening clears the input, history position and scroll, so each session starts empty at the
    /// newest line.
    /// </summary>
    public void Open()
    {
        IsOpen = true;
        _input = "";
        _caret = 0;
        _recall = -1;
        _scroll = 0;
    }

    public void Close()
    {
        IsOpen = false;
        _input = "";
        _caret = 0;
        _recall = -1;
        _scroll = 0;
    }

    /// <summary>
    /// While closed, only Enter, keypad Enter, keypad divide or slash open the box, and only if
    /// mayOpen. Any other key returns false so the caller can use it. While open, every key returns
    /// true and is consumed, even unhandled ones.
    /// </summary>
    public bool OnKeyDown(Silk.NET.Input.Key key, bool ctrl = false, bool shift = false,
                          string? clipboard = null, bool mayOpen = true)
    {
        if (!IsOpen)
        {
            var opens = mayOpen && key is Silk.NET.Input.Key.Enter or Silk.NET.Input.Key.KeypadEnter or Silk.NET.Input.Key.KeypadDivide or Silk.NET.Input.Key.Slash;
            if (!opens) return false;
            Open();
            return true;
        }
        switch (key)
        {
            case Silk.NET.Input.Key.Escape:
                Close();
                break;
            case Silk.NET.Input.Key.Enter or Silk.NET.Input.Key.KeypadEnter:
                Submit();
                break;
            case Silk.NET.Input.Key.Backspace:
                // Ctrl+Backspace first skips spaces left of the caret, then one word. For "HI
                // THERE  " with the caret at 10, stop moves past two spaces to 8, then past THERE
                // to 3, and the delete leaves "HI ".
                if (ctrl)
                {
                    int stop = _caret;
                    while (stop > 0 && _input[stop - 1] == ' ') stop--;
                    while (stop > 0 && _input[stop - 1] != ' ') stop--;
                    _input = _input.Remove(stop, _caret - stop);
                    _caret = stop;
                }
                else if (_caret > 0) { _input = _input.Remove(_caret - 1, 1); _caret--; }
                break;
            case Silk.NET.Input.Key.Delete:
                if (_caret < _input.Length) _input = _input.Remove(_caret, 1);
                break;
            case Silk.NET.Input.Key.Left:
                _caret = Math.Max(0, _caret - 1);
                break;
            case Silk.NET.Input.Key.Right:
                _caret = Math.Min(_input.Length, _caret + 1);
                break;
            case Silk.NET.Input.Key.Home:
                _caret = 0;
                break;
            case Silk.NET.Input.Key.End:
                _caret = _input.Length;
                break;
            case Silk.NET.Input.Key.Up:
                Recall(+1);
                break;
            case Silk.NET.Input.Key.Down:
                Recall(-1);
                break;
            case Silk.NET.Input.Key.PageUp:
                ScrollBy(+4);
                break;
            case Silk.NET.Input.Key.PageDown:
                ScrollBy(-4);
                break;
            case Silk.NET.Input.Key.V:
                // Pasted text goes through the same filtering as typed characters.
                if (ctrl && !string.IsNullOrEmpty(clipboard)) Insert(clipboard, paste: true);
                break;
        }
        return true;
    }

    /// <summary>
    /// Typed characters are ignored while the box is closed.
    /// </summary>
    public void OnCharacter(char c)
    {
        if (!IsOpen) return;
        Insert(c.ToString(), paste: false);
    }

    /// <summary>
    /// Characters are uppercased, and anything that is a control character or that ChatText.Typable
    /// rejects is dropped. Input stops growing at 160 characters. When pasting, any whitespace
    /// becomes a space, and a space at the start or right after another space is skipped, so pasted
    /// line breaks never stack into runs of blanks. Editing leaves history browsing.
    /// </summary>
    private void Insert(string text, bool paste)
    {
        foreach (var raw in text)
        {
            var c = paste && char.IsWhiteSpace(raw) ? ' ' : char.ToUpperInvariant(raw);
            if (paste && c == ' ' && (_caret == 0 || _input[_caret - 1] == ' ')) continue;
            if (char.IsControl(c) || !ChatText.Typable(c)) continue;
            if (_input.Length >= 160) break;
            _input = _input.Insert(_caret, c.ToString());
            _caret++;
        }
        _recall = -1;
    }

    /// <summary>
    /// Up passes +1 (older) and Down passes -1. With history A,B,C: Up shows C, Up shows B, Down
    /// shows C, and Down again restores the saved draft. Going up stops at the oldest line. Down
    /// while not browsing does nothing.
    /// </summary>
    private void Recall(int step)
    {
        if (_history.Count == 0) return;
        if (_recall < 0)
        {
            if (step < 0) return;
            _draft = _input;
        }
        int at = _recall + step;
        if (at < 0)
        {
            _recall = -1;
            _input = _draft;
        }
        else
        {
            _recall = Math.Min(_history.Count - 1, at);
            _input = _history[_history.Count - 1 - _recall];
        }
        _caret = _input.Length;
    }

    /// <summary>
    /// Submitted lines, oldest first.
    /// </summary>
    private readonly List<string> _history = new();

    private void Submit()
    {
        // Parsing is based on the current channel, whisper target and last whisper sender, so the
        // same text can send or switch depending on that state.
        var typed = _input.Trim();
        var parse = ChatCommands.Parse(typed, Channel, WhisperTarget, LastWhisperFrom, Self);
        // Every non-empty submission is remembered, commands included, except an exact repeat of
        // the last one.
        if (typed.Length > 0 && (_history.Count == 0 || _history[^1] != typed))
        {
            _history.Add(typed);
            if (_history.Count > HistoryKept) _history.RemoveAt(0);
        }
        switch (parse.Do)
        {
            case ChatDo.Send:
                // The box closes before Sent fires, so listeners see it closed with the input
                // cleared.
                Close();
                Sent?.Invoke(parse.Channel, parse.Target!, parse.Text!);
                return;
            // A channel switch keeps the box open with an empty input so the user can type
            // straight into the new channel. It returns before the final Close.
            case ChatDo.Switch:
                Channel = parse.Channel;
                if (parse.Channel == ChatChannel.Whisper) WhisperTarget = parse.Target!;
                _input = "";
                _caret = 0;
                _recall = -1;
                return;
            case ChatDo.Block:
                Add(ChatTone.Notice, Blocks.Add(parse.Target!)
                    ? parse.Target + " IS BLOCKED - THEIR LINES ARE HIDDEN AND THEIR GROUP INVITES TURNED DOWN"
                    : parse.Target + " IS ALREADY BLOCKED OR THE LIST IS FULL");
                break;
            case ChatDo.Unblock:
                Add(ChatTone.Notice, Blocks.Remove(parse.Target!)
                    ? parse.Target + " IS NO LONGER BLOCKED"
                    : parse.Target + " WAS NOT BLOCKED");
                break;
            case ChatDo.ListBlocked:
                Add(ChatTone.Notice, Blocks.Names.Count == 0
                    ? "NOBODY IS BLOCKED"
                    : "BLOCKED: " + string.Join(", ", Blocks.Names));
                break;
            case ChatDo.Help:
                foreach (var line in ChatCommands.HelpLines) Add(ChatTone.Notice, line);
                break;
            case ChatDo.Usage:
                Add(ChatTone.Refusal, parse.Message!);
                break;
            case ChatDo.Social:
                SocialAsked?.Invoke(parse.Social, parse.Target!);
                break;
        }
        // All outcomes other than Send and Switch end here, closing the box after posting their
        // local notice.
        Close();
    }

    /// <summary>
    /// One wheel unit scrolls three rows. A fractional wheel value is rounded, so 0.4 moves
    /// nothing.
    /// </summary>
    public void OnScroll(float wheel) => ScrollBy((int)MathF.Round(wheel * 3f));

    /// <summary>
    /// Scrolling only applies while open and never goes below the newest row.
    /// </summary>
    private void ScrollBy(int rows)
    {
        if (!IsOpen) return;
        _scroll = Math.Max(0, _scroll + rows);
    }

    public int Scrolled => _scroll;

    /// <summary>
    /// World and any tone not listed are drawn white.
    /// </summary>
    public static Vector4 ToneColour(ChatTone tone) => tone switch
    {
        ChatTone.Say => new Vector4(1f, 0.93f, 0.55f, 1f),
        ChatTone.Group => new Vector4(0.42f, 0.66f, 1f, 1f),
        ChatTone.Whisper => new Vector4(1f, 0.58f, 0.8f, 1f),
        ChatTone.Notice => new Vector4(1f, 0.8f, 0.28f, 1f),
        ChatTone.Refusal => Widgets.DangerText,
        _ => Widgets.White,
    };

    public string ChannelLabel => Channel == ChatChannel.Whisper ? "TO " + WhisperTarget : ChatRules.Name(Channel);

    /// <summary>
    /// Colour source for the input box outline and label, following the current channel.
    /// </summary>
    private ChatTone ChannelTone => Channel switch
    {
        ChatChannel.Say => ChatTone.Say,
        ChatChannel.Group => ChatTone.Group,
        ChatChannel.Whisper => ChatTone.Whisper,
        _ => ChatTone.World,
    };

    /// <summary>
    /// A line stays fully visible while the box is open. When closed, it is opaque until 10 seconds
    /// old and fades over FadeLength: age 11 gives 0.5, and age 12 or older gives 0.
    /// </summary>
    private float Alpha(Entry entry)
    {
        if (IsOpen) return 1f;
        double age = _clock - entry.At;
        return (float)Math.Clamp((12d - age) / FadeLength, 0, 1);
    }

    /// <summary>
    /// Wrapped rows are cached on the entry and rebuilt only when the width changes. Wrapping uses
    /// cols - 2, and an empty result becomes one blank row so every entry takes at least one row.
    /// </summary>
    private static List<string> RowsOf(Entry entry, int cols)
    {
        if (entry.Rows is null || entry.RowsFor != cols)
        {
            entry.Rows = OnlineScreen.Wrap(entry.Text, cols - 2);
            if (entry.Rows.Count == 0) entry.Rows.Add("");
            entry.RowsFor = cols;
        }
        return entry.Rows;
    }

    /// <summary>
    /// Builds at most budget rows, walking from the newest entry backward. Within each entry it
    /// goes from its last row up, skipping _scroll rows first. GroupOnward marks rows after an
    /// entry's first row, which Draw indents.
    /// </summary>
    internal List<(string Text, ChatTone Tone, float Alpha, bool GroupOnward)> VisibleRows(ChatLayout lay)
    {
        int budget = IsOpen ? lay.OpenRows : lay.ClosedRows;
        _lastCols = lay.Cols;
        var rows = new List<(string Text, ChatTone Tone, float Alpha, bool GroupOnward)>();
        int skip = IsOpen ? _scroll : 0;
        int total = 0;
        foreach (var entry in _entries) total += RowsOf(entry, lay.Cols).Count;
        // Scroll is clamped here to total - budget. For example, 30 rows with a budget of 10
        // allows at most 20.
        if (IsOpen && _scroll > Math.Max(0, total - budget)) skip = _scroll = Math.Max(0, total - budget);
        for (int i = _entries.Count - 1; i >= 0 && rows.Count < budget; i--)
        {
            var entry = _entries[i];
            float alpha = Alpha(entry);
            // Entries are stored in clock order, so once one has fully faded every older one has
            // too, and the walk can stop.
            if (alpha <= 0) break;
            var shown = RowsOf(entry, lay.Cols);
            for (int r = shown.Count - 1; r >= 0 && rows.Count < budget; r--)
            {
                if (skip > 0) { skip--; continue; }
                rows.Add((shown[r], entry.Tone, alpha, r > 0));
            }
        }
        // The list was built newest-first and is turned into top-to-bottom order here.
        rows.Reverse();
        if (!IsOpen)
        {
            while (rows.Count > 1 && rows[0].GroupOnward) rows.RemoveAt(0);
        }
        return rows;
    }

    /// <summary>
    /// When closed, nothing at all is drawn if no row is still visible. When open, the panel
    /// background is drawn even with an empty log.
    /// </summary>
    public void Draw(UiRenderer ui, int canvasWidth, int canvasHeight)
    {
        var lay = ChatLayout.For(canvasWidth, canvasHeight);
        var rows = VisibleRows(lay);
        if (IsOpen)
        {
            ui.Rect(lay.X, lay.Y, lay.Width, lay.Height, new Vector4(0.03f, 0.04f, 0.06f, 0.62f));
            ui.RectOutline(lay.X, lay.Y, lay.Width, lay.Height, 1f, Widgets.Fade(Widgets.Border, 0.9f));
        }
        else if (rows.Count == 0) return;
        float cell = lay.Cell;
        float left = lay.X + lay.Pad;
        // Rows are stacked upward from LinesBottom, so the newest row always sits at the bottom.
        float y = lay.LinesBottom - rows.Count * lay.LineHeight;
        foreach (var (text, tone, alpha, cont) in rows)
        {
            if (!IsOpen)
            {
                // With the box closed, each row gets its own backing strip sized to its text plus
                // padding and indent. The strip is capped at the panel width and dimmed with the
                // row's alpha.
                float box = MathF.Min(lay.Width, BitmapFont.Measure(text, lay.Scale) + lay.Pad * 2f + (cont ? cell * 2f : 0f));
                ui.Rect(lay.X, y, box, lay.LineHeight, new Vector4(0.02f, 0.03f, 0.05f, 0.34f * alpha));
            }
            ui.TextShadowed(left + (cont ? cell * 2f : 0f), y + 2f, lay.Scale, Widgets.Fade(ToneColour(tone), alpha), text);
            y += lay.LineHeight;
        }
        if (!IsOpen) return;
        DrawScrollbar(ui, lay);
        DrawInput(ui, lay);
    }

    /// <summary>
    /// Drawn only when the wrapped log overflows the open rows. For total 40, OpenRows 10 and
    /// LineHeight 20: track is 200, thumb 50 and free 150. Scroll 0 puts the thumb at the bottom,
    /// and scroll 30 puts it at LinesTop.
    /// </summary>
    private void DrawScrollbar(UiRenderer ui, ChatLayout lay)
    {
        int total = 0;
        foreach (var entry in _entries) total += RowsOf(entry, lay.Cols).Count;
        if (total <= lay.OpenRows) return;
        float track = lay.OpenRows * lay.LineHeight;
        float thumb = MathF.Max(12f, track * lay.OpenRows / total);
        float free = track - thumb;
        float fromBottom = (float)_scroll / Math.Max(1, total - lay.OpenRows);
        float x = lay.Right - 6f;
        ui.Rect(x, lay.LinesTop, 3f, track, Widgets.Fade(Widgets.Border, 0.5f));
        ui.Rect(x, lay.LinesTop + free * (1f - fromBottom), 3f, thumb, Widgets.Fade(Widgets.Dim, 0.9f));
    }

    private void DrawInput(UiRenderer ui, ChatLayout lay)
    {
        var tone = ToneColour(ChannelTone);
        float left = lay.X + lay.Pad;
        float width = lay.Width - lay.Pad * 2f;
        ui.Rect(left, lay.InputY, width, lay.InputHeight, new Vector4(0.01f, 0.02f, 0.03f, 0.78f));
        ui.RectOutline(left, lay.InputY, width, lay.InputHeight, 1f, Widgets.Fade(tone, 0.85f));
        // Vertically centres text taken as 7 units tall times Scale in the input box.
        float textY = lay.InputY + (lay.InputHeight - 7 * lay.Scale) * 0.5f;
        string label = ChannelLabel + ":";
        float cell = lay.Cell;
        ui.Text(left + 8f, textY, lay.Scale, tone, label);
        float x = left + 8f + BitmapFont.Measure(label, lay.Scale) + cell;
        // At least 4 characters are assumed to fit, even in a very narrow box.
        int fit = Math.Max(4, (int)MathF.Floor((left + width - 8f - x) / cell));
        // Scrolls the input horizontally so the caret stays in view. With fit 10 and the caret at
        // 15, characters 6 to 15 are shown and the caret is drawn 9 cells in.
        int start = Math.Max(0, _caret - fit + 1);
        string shown = _input.Substring(start, Math.Min(fit, _input.Length - start));
        // When the input is empty, the hint is shown dimmed and cut to the space available.
        if (_input.Length == 0) ui.Text(x, textY, lay.Scale, Widgets.Fade(Widgets.Dim, 0.8f), Placeholder.Length <= fit ? Placeholder : Placeholder[..fit]);
        else ui.Text(x, textY, lay.Scale, Widgets.White, shown);
        // The caret blinks, shown for the first half of each second and hidden for the second
        // half.
        if ((int)(_clock * 2d) % 2 == 0) ui.Rect(x + (_caret - start) * cell - 1f, textY - 2f, 2f, 7 * lay.Scale + 4f, Widgets.Fade(Widgets.White, 0.9f));
    }

#region cat's cradle

    /// <summary>
    /// Latest bubble per speaker net id, added by Hear and expired by Update.
    /// </summary>
    private readonly Dictionary<int, Bubble> _bubbles = new();

    private sealed class Bubble
    {
        public double At;
        public string Text = "";
    }

    /// <summary>
    /// Keeps at most BubbleRows wrapped rows. When text overflows, the third row is cut to 19
    /// characters and gets "...", so it still fits BubbleCols.
    /// </summary>
    internal static List<string> BubbleText(string text)
    {
        var rows = OnlineScreen.Wrap(text, BubbleCols);
        if (rows.Count <= BubbleRows) return rows;
        rows = rows.GetRange(0, BubbleRows);
        string last = rows[^1];
        rows[^1] = (last.Length > BubbleCols - 3 ? last[..(BubbleCols - 3)] : last) + "...";
        return rows;
    }

    internal IEnumerable<int> BubbleOwners => _bubbles.Keys;

    /// <summary>
    /// Seconds since the speaker's bubble appeared, or null if they have none.
    /// </summary>
    internal double? BubbleAge(int netId) =>
        _bubbles.TryGetValue(netId, out var b) ? _clock - b.At : null;

    /// <summary>
    /// where gives a speaker's head position and whether they are the local player, or null to skip
    /// them. Bubbles that fail projection are skipped too.
    /// </summary>
    public void DrawBubbles(UiRenderer ui, int canvasWidth, int canvasHeight, Matrix4x4 viewProjection,
                            Func<int, (Vector3 Head, bool Local)?> where)
    {
        const float padX = 12f;
        const float lineHeight = 18f;
        var wanted = new List<(List<string> Rows, Vector2 Anchor, float X, float Wanted, float Width, float Height, float Alpha, float Tail)>();
        foreach (var (netId, bubble) in _bubbles)
        {
            if (where(netId) is not var (head, local)) continue;
            if (!Hud.Project(head, viewProjection, canvasWidth, canvasHeight, out var sc, out float dist)) continue;
            // Distance fade: full opacity up to 60% of the say range, falling to 0 at the range.
            // The time fade covers only the last second before 6 seconds.
            float near = MathF.Max(0f, 1f - dist / ChatRules.SayRangeVoxels) * 2.5f;
            float alpha = MathF.Min(1f, near) * (float)Math.Clamp(6d - (_clock - bubble.At), 0, 1);
            if (alpha <= 0.02f) continue;
            var rows = BubbleText(bubble.Text);
            if (rows.Count == 0) continue;
            // padX serves as the per-character width: a 10-character longest row gives a 136-pixel
            // box.
            float boxW = rows.Max(r => r.Length) * padX + 16f;
            float boxH = rows.Count * lineHeight + 10f;
            // The local player's bubble is raised an extra 51 pixels compared with other players'.
            float top = local ? sc.Y - 20f - 29f - 10f : sc.Y - 8f;
            // Keeps the box at least 8 pixels inside both screen edges, preferring the left margin
            // when the box is wider than the screen.
            float boxX = Math.Clamp(sc.X - boxW * 0.5f, 8f, MathF.Max(8f, canvasWidth - 8f - boxW));
            float wantedTop = MathF.Max(8f, top - boxH);
            wanted.Add((rows, sc, boxX, wantedTop, boxW, boxH, alpha, top));
        }
        var freeTops = StackBubbles(wanted.Select(p => (p.X, p.Wanted, p.Width, p.Height)).ToList(), minTop: 8f);
        // Leader lines go only to bubbles pushed up from where they wanted to be. They are drawn
        // before the boxes so the boxes cover their ends.
        for (int i = 0; i < wanted.Count; i++)
        {
            var b = wanted[i];
            if (freeTops[i] >= b.Wanted - 0.5f) continue;
            float pinX = Math.Clamp(b.Anchor.X, b.X + 10f, b.X + b.Width - 10f);
            ui.Line(new Vector2(pinX, freeTops[i] + b.Height + 7f),
                    new Vector2(b.Anchor.X, b.Tail),
                    1f, Widgets.Fade(ToneColour(ChatTone.Say), 0.45f * b.Alpha));
        }
        for (int i = 0; i < wanted.Count; i++)
        {
            var (rows, sc, boxX, _, boxW, boxH, alpha, _) = wanted[i];
            float boxTop = freeTops[i];
            var edge = Widgets.Fade(ToneColour(ChatTone.Say), 0.9f * alpha);
            ui.Rect(boxX, boxTop, boxW, boxH, new Vector4(0.03f, 0.04f, 0.06f, 0.86f * alpha));
            ui.RectOutline(boxX, boxTop, boxW, boxH, 1f, edge);
            float pinX = Math.Clamp(sc.X, boxX + 10f, boxX + boxW - 10f);
            // Pointer triangle under the box, aimed at the speaker. The apex is passed twice to
            // fill the four-point polygon. The two outline lines leave its top open to merge with
            // the box.
            ui.Polygon(new Vector2(pinX - 6f, boxTop + boxH - 1f), new Vector2(pinX + 6f, boxTop + boxH - 1f), new Vector2(pinX, boxTop + boxH + 7f), new Vector2(pinX, boxTop + boxH + 7f), new Vector4(0.03f, 0.04f, 0.06f, 0.86f * alpha));
            ui.Line(new Vector2(pinX - 6f, boxTop + boxH), new Vector2(pinX, boxTop + boxH + 7f), 1f, edge);
            ui.Line(new Vector2(pinX + 6f, boxTop + boxH), new Vector2(pinX, boxTop + boxH + 7f), 1f, edge);
            for (int r = 0; r < rows.Count; r++)
                ui.TextShadowed(boxX + 8f, boxTop + 5f + r * lineHeight, 2,
                                Widgets.Fade(ToneColour(ChatTone.Say), alpha), rows[r]);
        }
    }

    /// <summary>
    /// Places bubbles from the lowest bottom edge upward. Each starts at its wanted top, and while
    /// it overlaps a placed box within a 4-pixel gap, it moves above the highest such box. Example:
    /// B (wanted 110, height 40) is placed first; A (wanted 100, height 40, same X) overlaps it and
    /// moves to 110 - 40 - 4 = 66. A box that would land above minTop keeps its wanted top and may
    /// overlap.
    /// </summary>
    internal static float[] StackBubbles(IReadOnlyList<(float X, float Wanted, float Width, float Height)> wanted, float minTop)
    {
        var tops = new float[wanted.Count];
        var placed = new List<int>();
        foreach (int i in Enumerable.Range(0, wanted.Count).OrderByDescending(n => wanted[n].Wanted + wanted[n].Height))
        {
            var b = wanted[i];
            float top = b.Wanted;
            // One try per placed box plus one bounds the loop, since each move can hit another
            // placed box.
            for (int attempt = 0; attempt <= placed.Count; attempt++)
            {
                int hit = -1;
                foreach (int o in placed)
                {
                    var p = wanted[o];
                    bool overX = b.X < p.X + p.Width + 4f && p.X < b.X + b.Width + 4f;
                    bool overY = top < tops[o] + p.Height + 4f && tops[o] < top + b.Height + 4f;
                    if (overX && overY && (hit < 0 || tops[o] < tops[hit])) hit = o;
                }
                if (hit < 0) break;
                top = tops[hit] - b.Height - 4f;
            }
            tops[i] = top < minTop ? b.Wanted : top;
            placed.Add(i);
        }
        return tops;
    }

#endregion

    /// <summary>
    /// One log line. Rows caches its wrapping, and RowsFor records the width it was wrapped for.
    /// </summary>
    private sealed class Entry
    {
        public ChatTone Tone;
        public double At;
        public string Text = "";
        public List<string>? Rows;
        public int RowsFor;
    }

    private readonly List<Entry> _entries = new();
}
