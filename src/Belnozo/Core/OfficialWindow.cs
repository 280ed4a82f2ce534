using System.Numerics;
using Belnozo.Audio;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core
{
    // THE OFFICIAL LIBRARY. The player's window onto OfficialJournal. It shows whether this machine is signed in,
    // what is waiting to go and what was refused, and how this game stands against the library's newest copy of
    // every file. Its buttons do what the library can be asked: check, pull, send, or take the official copy when
    // this machine's differs. Pulled files are in place for the next start, so a restart is offered.
    // Notices from OfficialJournal.TryNotice and OfficialStartup.StartLine are drawn as small cards by DrawToasts.
    public sealed class OfficialWindow
    {
        readonly Widgets _w;

        const float PanelW = 760f, PanelH = 520f, Pad = 24f;

        string _name = "", _password = "";      // the two sign-in fields (name; password)
        int _field;                             // which one the keyboard goes to
        string _line = "";                      // one line under the buttons
        bool _lineBad;
        Task? _task;                            // the library conversation buttons start, so it never runs twice at once
        string _working = "";
        OfficialComparison? _comparison;        // the last comparison, shown as counts
        int _pulled;
        bool _sure;                             // "TAKE OFFICIAL" hands the counter to the library, so it asks once

        // The notices on screen, each with the seconds it has left. The freshest three are kept.
        readonly List<(OfficialNotice Notice, float Ttl)> _toasts;
        public const string SavedSound = "official_saved";  // the chime a sent notice rings
        public const float ChimeGap = 0.6f;                 // closer than this to the last chime rings nothing
        float _clock;                                       // seconds counted by DrawToasts
        float _chimedAt = -10f;                             // _clock at the last chime; starts far enough back that the first rings

        // Whether the panel is up.
        public bool IsOpen { get; private set; }

        public event Action? RestartRequested;

        public OfficialWindow(Widgets widgets)
        {
            _w = widgets;
            _toasts = [];
        }

        // THE PILL: the one state indicator, placed after the chrome's tabs. Null when there is no room for it.
        public static (float X, float Y, float W, float H)? PillAt(int uiWidth, bool portal)
        {
            // Each tab takes 145 px, plus a small gap that is narrower in portal mode.
            float x = ForgeChrome.Tabs.Length * 145 + (portal ? 4 : 8);
            // Portal mode reserves 98 px at the right edge; the pill never grows beyond 240 px.
            float width = MathF.Min((portal ? uiWidth - 84 - 14 : uiWidth - 8) - x, 240);
            if (width < 64) return null;       // not enough room beside the tabs: the pill steps aside
            return (x, 8, width, 24);
        }

        // THE TEXT each state folds to, in a wide and a narrow form, with its colour.
        public static (string Text, Vector4 Colour) PillText(OfficialJournal? journal, bool wide)
        {
            if (journal == null) return (wide ? "LIBRARY OFF" : "OFF", Widgets.Dim);
            var outbox = journal.Outbox;
            // A parcel with no Refused reason is still waiting; the rest of the outbox has been
            // refused.
            int waiting = outbox.Count(p => p.Refused == null);
            int refused = outbox.Count - waiting;

            // Order matters: the phase arms come first, so refusals show only once nothing is
            // reading, signed out, waiting or sending.
            return journal.Phase switch
            {
                OfficialPhase.Reading => (wide ? "LIBRARY: READING" : "READING", Widgets.WarnText),
                OfficialPhase.SignedOut => (waiting > 0 ? wide ? $"SIGN IN - {waiting} WAIT" : "SIGN IN" : "SIGN IN", Widgets.DangerText),
                OfficialPhase.Waiting => (wide ? $"{waiting} WAITING" : "WAITING", Widgets.DangerText),
                OfficialPhase.Sending => (wide ? $"SENDING {waiting}" : "SENDING", Widgets.WarnText),
                _ when refused > 0 => (wide ? $"{refused} REFUSED" : "REFUSED", Widgets.DangerText),
                _ when wide && journal.Rev > 0 => ($"OFFICIAL  REV {journal.Rev}", Widgets.GoodText),
                _ => ("OFFICIAL", Widgets.GoodText),
            };
        }

        public void DrawPill((float X, float Y, float W, float H) at, OfficialJournal? journal)
        {
            var (x, y, width, height) = at;
            bool over = _w.Hovered(x, y, width, height);
            _w.Ui.Rect(x, y, width, height, over ? Widgets.AccentWash : Widgets.PanelLight);
            _w.Ui.RectOutline(x, y, width, height, 1, over ? Widgets.Accent : Widgets.Border);

            var (text, colour) = PillText(journal, true);
            // Falls back to the narrow text when the wide one plus the 26 px dot and margins would
            // overflow the pill.
            if (BitmapFont.Measure(text, 1) + 26 > width) (text, colour) = PillText(journal, false);

            _w.Ui.Rect(x + 8, y + height / 2 - 3, 6, 6, colour);
            _w.Label(x + 20, y + (height - 7) / 2, 1, text, colour);
            _w.Tip(x, y, width, height, new("THE OFFICIAL LIBRARY",
                journal == null ? "OFF FOR THIS RUN: " + OfficialStartup.OffBecause
                                : "EVERY SAVE YOU MAKE HERE IS SENT TO THE LIBRARY AND KEPT. PRESS FOR SIGN-IN, PULL AND SEND."));
        }

        // THE NOTICES: whatever the journal has queued, plus the startup line once, drawn as cards at the right edge.
        public void DrawToasts(int uiWidth, float top, OfficialJournal? journal, float dt)
        {
            _clock += dt;
            if (journal != null)
            {
                while (journal.TryNotice(out var n))
                {
                    // Lifetimes in seconds: refusals 8, sent notices 5, anything else 4, so bad
                    // news stays longest.
                    _toasts.Add((n, n.Bad ? 8 : n.Sent ? 5.0f : 4));

                    // A chime only for sent notices, and at most one per ChimeGap.
                    if (n.Sent && _clock - _chimedAt >= ChimeGap)
                    {
                        Sfx.Play(SavedSound, 0.8f);
                        _chimedAt = _clock;
                    }
                }
            }
            if (OfficialStartup.StartLine is { } start)
            {
                _toasts.Add((new OfficialNotice(start, false, false), 6));
                // Cleared after use so the startup line is added only once per process, even
                // though DrawToasts runs every frame.
                OfficialStartup.StartLine = null;   // shown once per started process
            }

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                var (notice, ttl) = _toasts[i];
                // A notice whose time runs out this frame is removed before drawing, so none is
                // drawn at zero or negative alpha.
                if (ttl - dt <= 0) { _toasts.RemoveAt(i); continue; }
                _toasts[i] = (notice, ttl - dt);
            }
            while (_toasts.Count > 3) _toasts.RemoveAt(0);  // only the freshest few: a stale batch never owns the screen
            float y = top + 6;
            foreach (var (notice, ttl) in _toasts)
            {
                // Full alpha until the last half-second; e.g. 0.25 s left gives alpha 0.5.
                float alpha = MathF.Min(1, ttl / 0.5f);     // the last half-second fades

                if (notice.Sent)
                {
                    y += DrawSentCard(uiWidth, y, notice.Text, alpha) + 4;
                    continue;
                }

                // One line, shortened - a refusal line can be the server's whole sentence.
                string shown = notice.Text.Length > 110 ? notice.Text[..110] : notice.Text;
                float width = BitmapFont.Measure(shown, 1) + 24;
                float x = uiWidth - 12 - width;
                _w.Ui.Rect(x, y, width, 22, Widgets.Fade(Widgets.Panel, 0.94f * alpha));
                _w.Ui.Rect(x, y, 3, 22, Widgets.Fade(notice.Bad ? Widgets.DangerText : Widgets.GoodText, alpha));
                _w.Label(x + 12, y + 8, 1, shown, Widgets.Fade(notice.Bad ? Widgets.WarnText : Widgets.White, alpha));
                y += 26;
            }
        }

        // THE SENT CARD: a green bordered card with a check mark, the text before the first " - " large and the
        // rest as a smaller line under it.
        float DrawSentCard(int uiWidth, float y, string text, float alpha)
        {
            // Ordinal search so the split does not depend on the machine's culture; with no " - "
            // the whole text is the large line and no sub line is drawn.
            int cut = text.IndexOf(" - ", StringComparison.Ordinal);
            string main = cut < 0 ? text : text[..cut];
            string sub = cut < 0 ? "" : text[(cut + 3)..];
            if (sub.Length > 90) sub = sub[..90];
            float mainW = MathF.Max(BitmapFont.Measure(main, 2), BitmapFont.Measure(sub, 1));
            // The card is as wide as the wider of the two lines; e.g. text 200 px wide gives a
            // card 270 px wide.
            float width = mainW + 30 + 40;            // 30 px check square plus margins around the text
            float x = uiWidth - 12 - width;
            _w.Ui.Rect(x, y, width, 50, Widgets.Fade(Widgets.Panel, 0.96f * alpha));
            _w.Ui.RectOutline(x, y, width, 50, 1, Widgets.Fade(Widgets.GoodText, 0.55f * alpha));
            _w.Ui.Rect(x, y, 4, 50, Widgets.Fade(Widgets.GoodText, alpha));          // confirm bar

            // A 30x30 green square with a white mark drawn from five widening rows and a tail.
            float left = x + 14, top = y + 10, flat = left + 15;   // flat: the mark's center column
            _w.Ui.Rect(left, top, 30, 30, Widgets.Fade(Widgets.Good, alpha));
            for (int i = 0; i < 5; i++)
            {
                // Row i is 2 + 4i wide and sits 2i below the previous, so the five rows span y
                // 6..14 inside the square.
                float w = 2 + i * 4;                               // 2,6,10,14,18
                _w.Ui.Rect(flat - w / 2, top + 6 + i * 2, w, 2, Widgets.Fade(Widgets.White, alpha));  // 6..14
            }
            _w.Ui.Rect(flat - 2, top + 16, 4, 9, Widgets.Fade(Widgets.White, alpha));        // the tail, 16..24
            float tx = left + 30 + 12;
            _w.Label(tx, y + 10, 2, main, Widgets.Fade(Widgets.GoodText, alpha));
            if (sub.Length > 0) _w.Label(tx, y + 33, 1, sub, Widgets.Fade(Widgets.White, alpha));
            return 50;
        }

        // Puts the window up in a given state, for a screenshot.
        internal void StageForShot(OfficialComparison? comparison, string line, bool bad = false, string name = "", int pulled = 0)
        {
            IsOpen = true;
            _comparison = comparison;
            _line = line; _lineBad = bad;
            _name = name;
            _password = name.Length > 0 ? "secret12" : "";
            _field = 1;
            _pulled = pulled;
        }

        // Open asks for a fresh comparison when signed in.
        public void Open(OfficialJournal? journal)
        {
            IsOpen = true;
            _sure = false;
            _line = "";
            // Focus starts on the password when a name is already kept, since the name survives
            // Close but the password does not.
            _field = _name.Length == 0 ? 0 : 1;
            // A comparison is asked for only when signed in and no conversation has ever been
            // started; once _task is set, reopening does not check again.
            if (journal?.SignIn != null && _task == null) Check(journal);
        }

        public void Close()
        {
            IsOpen = false;
            // The typed password is wiped on close so it never stays in the field between
            // openings.
            _password = "";
            _sure = false;
        }

        /// <summary>
        /// A finished task, faulted or not, counts as idle; _task is never cleared, so null only
        /// means nothing has run yet.
        /// </summary>
        bool Working => _task is { IsCompleted: false };

        // One library conversation at a time, off the foreground, so the window keeps painting while it goes.
        // The caller's message shows meanwhile, and the buttons are disabled in Draw.
        void Run(string working, Func<Task> job)
        {
            // A second press while a conversation is still running is dropped, not queued, so two
            // library calls never overlap.
            if (Working) return;
            _working = working;
            _line = "";
            // The job runs on a thread-pool thread, so Say and _comparison are written from off
            // the drawing thread; any exception from the job becomes a red line instead of going
            // unobserved.
            _task = Task.Run(async () =>
            {
                try { await job(); }
                catch (Exception e) { Say($"SOMETHING WENT WRONG: {e.Message}".ToUpperInvariant(), bad: true); }
            });
        }

        void Say(string line, bool bad = false) { _line = line; _lineBad = bad; }

        void Check(OfficialJournal journal)
            => Run("ASKING THE LIBRARY...", async () =>
            {
                var (answer, comparison, _) = await journal.CompareAsync();
                if (comparison == null) { Say(answer.Error, bad: true); return; }
                _comparison = comparison;
            });

        void SignIn(OfficialJournal journal)
        {
            // The name is trimmed but the password is not: spaces can be part of a password.
            if (_name.Trim().Length == 0 || _password.Length == 0)
            {
                Say("TYPE THE GAMEMAKER PANEL'S NAME AND PASSWORD", bad: true);
                return;
            }
            // Name and password are copied before the job starts so typing during the conversation
            // cannot change what is sent.
            string name = _name.Trim(), password = _password;
            Run("SIGNING IN...", async () =>
            {
                var answer = await journal.SignInAsync(name, password);
                if (!answer.Ok) { Say(answer.Error, bad: true); return; }
                // The password is cleared only on success, so a failed sign-in can be retried
                // without retyping it.
                _password = "";
                Say("SIGNED IN - THIS COMPUTER KEEPS ITS KEY. SAVES THAT WAITED ARE GOING NOW");
                // Item2 is the comparison; it is null when the check failed, which hides the
                // counts rather than showing stale ones.
                _comparison = (await journal.CompareAsync()).Item2;
            });
        }

        void Pull(OfficialJournal journal, bool takeOfficial)
            => Run(takeOfficial ? "TAKING THE OFFICIAL COPY..." : "PULLING...", async () =>
            {
                var result = await journal.PullAsync(takeOfficial);
                if (!result.Answer.Ok) { Say(result.Answer.Error, bad: true); return; }
                // Removed files count as pulled too, since they also change what the next start
                // loads; e.g. 3 fetched and 1 removed reads "4 FILES".
                int count = result.Fetched + result.Removed;
                // Accumulates across pulls for the whole life of the window, so the restart button
                // stays once anything has come in, even after closing and reopening.
                _pulled += count;
                Say(count == 0 ? "NOTHING NEWER IN THE LIBRARY"
                    : $"{count} FILE{(count == 1 ? "" : "S")} FROM THE LIBRARY - THE GAME LOADS THEM WHEN IT STARTS AGAIN"
                      + (result.Backup == null ? "" : " (THIS COMPUTER'S COPIES ARE IN " + Path.GetFileName(result.Backup).ToUpperInvariant() + ")"));
                _comparison = (await journal.CompareAsync()).Item2;
            });

        // Sends every file that differs from the library, then waits for the outbox to go and compares again.
        void SendMine(OfficialJournal journal)
            => Run("SENDING...", async () =>
            {
                var (answer, comparison, _) = await journal.CompareAsync();
                if (comparison == null) { Say(answer.Error, bad: true); return; }
                // Everything that differs from the library goes, including files changed on both
                // sides and files this computer was never in step with, so this send overwrites
                // the library's newer copy for those paths.
                var paths = comparison.ChangedHere.Concat(comparison.OnlyHere).Concat(comparison.Both).Concat(comparison.Unknown).ToList();
                if (paths.Count == 0)
                {
                    Say("NOTHING HERE DIFFERS FROM THE LIBRARY");
                    _comparison = comparison;
                    return;
                }
                journal.Send(paths, "SENT FROM THE LIBRARY WINDOW");
                // Waits up to five minutes for the outbox to drain; the success line below is said
                // whether or not it drained in that time.
                await journal.FlushAsync(TimeSpan.FromMinutes(5));
                Say($"{paths.Count} FILE{(paths.Count == 1 ? "" : "S")} SENT FROM THIS COMPUTER");
                _comparison = (await journal.CompareAsync()).Item2;
            });

        public bool OnKeyDown(Key key, OfficialJournal? journal)
        {
            if (!IsOpen) return false;
            switch (key)
            {
                case Key.Escape: Close(); break;
                // Toggles between field 0 and field 1.
                case Key.Tab: _field = 1 - _field; break;
                case Key.Backspace:
                    if (_field == 0 && _name.Length > 0) _name = _name[..^1];
                    if (_field == 1 && _password.Length > 0) _password = _password[..^1];
                    break;
                case Key.Enter: case Key.KeypadEnter:
                    if (journal != null && journal.SignIn == null) SignIn(journal);
                    break;
            }
            return true;
        }

        public bool OnCharacter(char c, OfficialJournal? journal)
        {
            if (!IsOpen) return false;
            // Keystrokes are still consumed while the panel is open even when nothing is typed, so
            // they never reach the game behind it.
            if (journal == null || journal.SignIn != null || char.IsControl(c)) return true;
            // The name is capped at 40 characters and the password at 128.
            if (_field == 0 && _name.Length < 40) _name += c;
            if (_field == 1 && _password.Length < 128) _password += c;
            return true;
        }

        public void Draw(int width, int height, OfficialJournal? journal)
        {
            if (!IsOpen) return;
            _w.Dimmer(width, height);
            // An empty handler across the whole screen catches clicks outside the panel.
            _w.Hot(0, 0, width, height, () => { });      // a click outside the panel does nothing rather than falling through

            float x = MathF.Round((width - PanelW) / 2), y = MathF.Round((height - PanelH) / 2);
            _w.Frame(x, y, PanelW, PanelH);

            _w.Label(x + Pad, y + 16, 3, "THE OFFICIAL LIBRARY", Widgets.White);
            // Only the host of the library's address is shown; Uri throws if Url is not an
            // absolute address.
            _w.LabelRight(x + PanelW - Pad, y + 22, 1, journal == null ? "OFF" : new Uri(journal.Url).Host.ToUpperInvariant(), Widgets.Dim);
            _w.Ui.Rect(x + 1, y + 50, PanelW - 2, 1, Widgets.Border);
            _w.Label(x + Pad, y + 64, 1, "EVERY SAVE YOU MAKE AT A GAMEMAKER'S BENCH IS SENT HERE AND KEPT - EVERY REVISION OF EVERY FILE.", Widgets.Dim);

            float row = y + 92;
            if (journal == null)
            {
                _w.Label(x + Pad, row, 2, "OFF FOR THIS RUN", Widgets.WarnText);
                _w.Label(x + Pad, row + 30, 1, OfficialStartup.OffBecause ?? "", Widgets.White);
                _w.Label(x + Pad, row + 50, 1, "NOTHING SAVED IN THIS RUN IS SENT. START THE GAME THE ORDINARY WAY TO SAVE OFFICIAL.", Widgets.Dim);
            }
            else if (journal.SignIn == null) DrawSignIn(x, row, journal);
            else DrawSignedIn(x, row, journal);

            // The line under the buttons: what is going on, else how the last act went.
            if (Working) _w.Label(x + Pad, y + PanelH - 96, 1, _working, Widgets.Accent);
            else if (_line.Length > 0) _w.Label(x + Pad, y + PanelH - 96, 1, Fit(_line), _lineBad ? Widgets.DangerText : Widgets.GoodText);

            _w.Button(x + PanelW - Pad - 160, y + PanelH - Pad - 32, 160, 32, "CLOSE  ESC", Close);
        }

        static string Fit(string text, float width = PanelW - Pad * 2)
        {
            while (text.Length > 4 && BitmapFont.Measure(text, 1) > width) text = text[..^4] + "...";
            return text;
        }

        void DrawSignIn(float x, float row, OfficialJournal journal)
        {
            _w.Label(x + Pad, row, 1, "SIGN IN ONCE ON THIS COMPUTER, WITH THE NAME AND PASSWORD OF THE GAMEMAKER PANEL.", Widgets.White);
            int waiting = journal.Outbox.Count(p => p.Refused == null);
            if (waiting > 0) _w.Label(x + Pad, row + 20, 1, $"{waiting} SAVE{(waiting == 1 ? "" : "S")} WAIT ON THIS COMPUTER - THEY GO THE MOMENT YOU SIGN IN.", Widgets.WarnText);
            Field(x + Pad, row + 48, "NAME", _name, 0);
            Field(x + Pad, row + 96, "PASSWORD", new string('*', _password.Length), 1);
            _w.Button(x + Pad, row + 150, 200, 32, "SIGN IN  ENTER", () => SignIn(journal), Widgets.Good, enabled: !Working);
            _w.Label(x + Pad + 216, row + 162, 1, "TAB MOVES BETWEEN THE TWO", Widgets.Dim);
        }

        void Field(float x, float y, string label, string shown, int index)
        {
            bool focused = _field == index;
            _w.Label(x, y + 12, 1, label, Widgets.Dim);
            _w.Frame(x + 110, y, 360, 32, fill: Widgets.PanelLight);
            _w.Ui.RectOutline(x + 110, y, 360, 32, 1, focused ? Widgets.Accent : Widgets.Border);
            // The cursor blinks on a 500 ms half-period taken from the system tick count.
            _w.Label(x + 120, y + 12, 1, shown + (focused && Environment.TickCount64 / 500 % 2 == 0 ? "_" : ""), Widgets.White);
            _w.Hot(x + 110, y, 360, 32, () => _field = index);
        }

        void DrawSignedIn(float x, float row, OfficialJournal journal)
        {
            // Only called when SignIn is not null, so the null-forgiving operator holds.
            var who = journal.SignIn!;
            _w.Label(x + Pad, row, 1, "SIGNED IN AS " + (who.Name.Length > 0 ? who.Name.ToUpperInvariant() : "A KEY") + " ON " + who.Machine.ToUpperInvariant(), Widgets.White);
            var outbox = journal.Outbox;
            int waiting = outbox.Count(p => p.Refused == null);
            var (pill, colour) = PillText(journal, wide: true);
            _w.Ui.Rect(x + Pad, row + 26, 6, 6, colour);
            _w.Label(x + Pad + 14, row + 24, 1, journal.Phase switch
            {
                OfficialPhase.InStep when outbox.Count == 0 => "EVERY SAVE MADE HERE IS IN THE LIBRARY (" + pill + ")",
                OfficialPhase.Waiting => $"{waiting} SAVE{(waiting == 1 ? "" : "S")} WAIT ON THIS COMPUTER - THE LIBRARY CANNOT BE REACHED; THEY ARE TRIED AGAIN",
                _ => pill,
            }, colour);

            float line = row + 44;
            // The first few refusals, each with the library's reason.
            foreach (var refused in outbox.Where(p => p.Refused != null).Take(3))
            {
                _w.Label(x + Pad + 14, line, 1, Fit("REFUSED: " + refused.Path.ToUpperInvariant() + " - " + refused.Refused, PanelW - Pad * 2 - 14), Widgets.DangerText);
                line += 16;
            }

            if (_comparison is { } comparison)
            {
                line += 8;
                _w.Label(x + Pad, line, 1, $"AGAINST LIBRARY REVISION {comparison.Rev}: {comparison.Same} FILES THE SAME", Widgets.Dim);
                line += 20;
                Fact(x, ref line, comparison.Pullable, "NEWER IN THE LIBRARY (PULL BRINGS THEM IN)", Widgets.WarnText);
                Fact(x, ref line, comparison.ChangedHere.Count + comparison.OnlyHere.Count, "CHANGED ON THIS COMPUTER OUTSIDE A BENCH (SEND MINE SENDS THEM)", Widgets.WarnText);
                Fact(x, ref line, comparison.Both.Count, "CHANGED HERE AND IN THE LIBRARY", Widgets.DangerText);
                Fact(x, ref line, comparison.Unknown.Count, "DIFFERENT, AND THIS COMPUTER WAS NEVER IN STEP (TAKE OFFICIAL, OR SEND MINE)", Widgets.DangerText);
                // The all-clear shows only when nothing is pullable and nothing differs.
                if (comparison.Pullable + comparison.Differ == 0) { _w.Label(x + Pad + 14, line, 1, "THIS COMPUTER HAS THE OFFICIAL COPY", Widgets.GoodText); line += 18; }
            }

            // Three equal buttons with two 8 px gaps between them fill the panel's inner width.
            float buttons = row + PanelH - 280, width = (PanelW - Pad * 2 - 16) / 3;
            _w.Button(x + Pad, buttons, width, 32, "CHECK", () => Check(journal), enabled: !Working);
            _w.Button(x + Pad + width + 8, buttons, width, 32, _comparison is { Pullable: > 0 } held ? $"PULL {held.Pullable}" : "PULL", () => Pull(journal, takeOfficial: false), enabled: !Working);
            _w.Button(x + Pad + (width + 8) * 2, buttons, width, 32, "SEND MINE", () => SendMine(journal), enabled: !Working);
            buttons += 40;
            // Two presses are needed: the first only arms _sure and explains the backup; Open and
            // Close disarm it, so a stale arming never carries over.
            _w.Button(x + Pad, buttons, width, 32, _sure ? "SURE? PRESS AGAIN" : "TAKE OFFICIAL", () =>
            {
                if (!_sure) { _sure = true; Say("THIS COMPUTER'S DIFFERING COPIES ARE MOVED INTO CONTENT\\OFFICIAL-BACKUP-DATE FIRST - NOTHING IS DELETED"); return; }
                _sure = false;
                Pull(journal, takeOfficial: true);
            }, _sure ? Widgets.Danger : Widgets.Warn, enabled: !Working);
            _w.Button(x + Pad + width + 8, buttons, width, 32, "TRY AGAIN NOW", journal.TryNow, enabled: !Working);
            _w.Button(x + Pad + (width + 8) * 2, buttons, width, 32, "SIGN OUT", () => Run("SIGNING OUT...", async () =>
            {
                await journal.SignOutAsync();
                _comparison = null;
                Say("SIGNED OUT - SAVES WAIT ON THIS COMPUTER UNTIL YOU SIGN IN AGAIN");
            }), enabled: !Working);

            // Pulled files load on the next start, so a restart is offered once anything came in.
            if (_pulled > 0) _w.Button(x + PanelW - Pad - 160 - 8 - 260, row - 92 + PanelH - Pad - 32, 260, 32, "START THE GAME AGAIN", () => RestartRequested?.Invoke(), Widgets.Good, enabled: !Working);
        }

        void Fact(float x, ref float line, int count, string what, Vector4 colour)
        {
            if (count == 0) return;
            _w.Label(x + Pad + 14, line, 1, $"{count} {what}", colour);
            line += 18;
        }
    }
}
