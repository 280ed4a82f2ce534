/*
 * Draws three quest-party views: an invitation screen listing people from a server offer, a small
 * status card once a party is under way, and a popup for an incoming invitation. The screen takes
 * its rectangle from Place and reports clicks through its Invite, BeginPressed and CancelPressed
 * events; the popup takes join and decline callbacks instead. Each row's state picks both its
 * colour and its word. The Joined and Invited rows are counted to build the begin button's label.
 * The card and popup build and wrap their lines first, then size their rectangles from the line
 * count.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core
{
    /// <summary>
    /// The invitation step that sits BETWEEN choosing a quest and setting off.
    /// It lists who the server reports as near enough to ask, with their level, distance and
    /// state. A person's state is shown as a WORD as well as a colour, and the note above the
    /// buttons is the server's own when it sends one.
    /// </summary>
    internal sealed class QuestPartyScreen
    {
        private readonly Widgets _w;

        public QuestPartyScreen(Widgets widgets) { _w = widgets; }

        public const float Width = 780f;
        public const float RowH = 54f;
        public const float Pad = 20f;

        /// <summary>
        /// The note shown on a hand-over when the server sends none of its own.
        /// </summary>
        public const string HandOverNote =
            "THE QUEST BEGINS WHEN YOU PRESS BEGIN - ESC BEGINS IT ALONE";

        /// <summary>
        /// The card's rectangle - the ONE calculation the screen draws and the hit tests read,
        /// so clicking an invite button is always clicking the button you can see.
        /// <paramref name="rows"/> is how many people it is laid out for; the card grows to
        /// meet them up to the height of the screen, it never scrolls.
        /// </summary>
        public static (float X, float Y, float H) Place(int width, int height, int rows)
        {
            // The card is 214 tall plus one RowH per person, counting at least one row so the
            // waiting or empty message has room. For example, 3 people give 214 + 162 = 376.
            float panelH = 214f + Math.Max(1, rows) * RowH;
            // The height is capped at 40 below the screen height, but the row count is not
            // reduced, so the list never scrolls.
            panelH = MathF.Min(panelH, height - 40f);
            float panelX = (width - Width) * 0.5f;
            // The card is centred vertically but kept at least Pad from the top. For example,
            // height 600 and panelH 376 give Y = 112.
            float panelY = MathF.Max(Pad, (height - panelH) * 0.5f);
            return (panelX, panelY, panelH);
        }

        public void Draw(int width, int height, string title, GqOffer? offer, double waited,
                         bool handOver = false)
        {
            // A null offer, meaning no answer yet, becomes an empty list, so Place and the row
            // loop work the same as for an empty answer.
            List<GqEntry> shown = offer?.Entries ?? new List<GqEntry>();
            (float panelX, float panelY, float panelH) = Place(width, height, shown.Count);

            _w.Dimmer(width, height);
            _w.Hot(0, 0, width, height, () => { });
            _w.Frame(panelX, panelY, Width, panelH, new Vector4(0.06f, 0.08f, 0.11f, 0.98f));
            _w.Ui.RectOutline(panelX, panelY, Width, panelH, 1f, Widgets.Accent);

            _w.LabelCentred(panelX + Width * 0.5f, panelY + 18f, 3, "BEGIN A QUEST", Widgets.Accent);
            // The upper-cased title is fitted to the card width minus 40 at a scale between 2 and
            // 1, and the returned scale and text are drawn together.
            var (tscale, tshown) = Widgets.Fit(title.ToUpperInvariant(), Width - 40f, 2, 1);
            _w.LabelCentred(panelX + Width * 0.5f, panelY + 54f, tscale, tshown, Widgets.White);

            _w.LabelCentred(panelX + Width * 0.5f, panelY + 82f, 1,
                $"ASK THE MEMBERS OF YOUR GROUP WITHIN {offer?.RadiusMetres ?? Pad:F0} BLOCKS OF YOU TO TAKE PART",
                Widgets.Dim);

            float listY = panelY + 108f;
            // These tallies are filled in by the row loop and only read afterwards by BeginLabel.
            int onQuest = 0, answering = 0;
            // Before the server answers, the message changes once more than 4 seconds have been
            // waited. An answer with no entries gets its own message instead.
            if (offer == null)
                _w.Label(panelX + Pad, listY + 14f, 2,
                    waited > 4 ? "THE SERVER IS SLOW TO ANSWER - YOU CAN STILL BEGIN"
                               : "ASKING THE SERVER WHO IS NEAR...", Widgets.Dim);
            else if (shown.Count == 0)
                _w.Label(panelX + Pad, listY + 14f, 2, "NOBODY OF YOUR GROUP CAN BE ASKED", Widgets.Dim);

            for (int i = 0; i < shown.Count; i++)
            {
                GqEntry m = shown[i];
                float rowY = listY + i * RowH;
                // The hover test uses the same rectangle as the row's background. RowH - 4 leaves
                // a 4-unit gap between rows.
                bool rowHot = _w.Hovered(panelX + Pad, rowY, Width - Pad * 2, RowH - 4f);
                _w.Ui.Rect(panelX + Pad, rowY, Width - Pad * 2, RowH - 4f,
                           rowHot ? Widgets.AccentWash : Widgets.Fade(Widgets.PanelLight, 0.5f));
                // This 3-wide strip on the row's left edge carries the state colour. The button or
                // chip on the right shows the state in words.
                _w.Ui.Rect(panelX + Pad, rowY, 3f, RowH - 4f, Colour(m.State));

                (int ns, string nn) = Widgets.Fit(m.Name, 260f, 2, 1);
                _w.Label(panelX + Pad + 14f, rowY + 8f, ns, nn, Widgets.White);
                // Level and distance start 10 past the measured width of the fitted name at its
                // chosen scale, so shorter names pull them left.
                _w.Label(panelX + Pad + 14f + BitmapFont.Measure(nn, ns) + 10f, rowY + 11f, 1,
                         $"LVL {m.Level}   {m.Metres} M", Widgets.Dim);
                _w.Label(panelX + Pad + 14f, rowY + 30f, 1, m.Credit, Widgets.Dim);

                // Only somebody who can be asked gets a per-person INVITE button; everyone
                // else shows the word for their state instead.
                float sideR = panelX + Width - Pad - 8f;
                if (m.State == GqEntryState.Eligible)
                {
                    // The lambda captures this row's m, so each row's button raises Invite with
                    // its own NetId. With no subscriber the click does nothing.
                    _w.Button(sideR - 96f, rowY + 10f, 96f, 28f, "INVITE",
                              () => Invite?.Invoke(m.NetId), Widgets.Good);
                }
                else
                {
                    string word = WordOf(m.State);
                    // The chip is right-aligned: its left edge sits the word's width plus 12 in
                    // from sideR.
                    _w.Chip(sideR - BitmapFont.Measure(word, 1) - 12f, rowY + 17f, word,
                            Colour(m.State));
                }
                // Only Joined and Invited rows are counted. Declined, far or busy people do not
                // affect the begin label.
                if (m.State == GqEntryState.Joined) onQuest++;
                else if (m.State == GqEntryState.Invited) answering++;
            }

            // The note block is anchored 104 above the card's bottom, so it follows the card as
            // panelH changes.
            float noteY = panelY + panelH - 104f;
            const string dead =
                "20% OR MORE ABOVE YOURS IN HEALTH OR DAMAGE IS BROUGHT DOWN TO YOURS WHILE THE QUEST LASTS";
            // A non-empty server note always wins. Otherwise HandOverNote shows only on a
            // hand-over, and in every other case the note line is skipped.
            string note = (offer?.Note is { Length: > 0 } server) ? server
                        : handOver ? HandOverNote : "";
            if (note.Length > 0)
                _w.Label(panelX + Pad, noteY - 2f, 1, note, Widgets.WarnText);
            _w.Label(panelX + Pad, noteY + 14f, 1, dead, Widgets.Dim);

            // For example, 2 joined and 1 invited give "BEGIN WITH 2 - WITHDRAW 1 UNANSWERED", and
            // 0 and 0 give "BEGIN ALONE".
            string begin = BeginLabel(onQuest, answering);
            // A hand-over has no Cancel button, so Begin spans the full 740. Otherwise Begin is
            // 560 wide, followed by a 12 gap and a 168-wide Cancel, which together also end at
            // 740.
            float beginW = Width - 40f - (handOver ? 0f : 180f);
            _w.Button(panelX + Pad, panelY + panelH - 64f, beginW, 40f, begin,
                      () => BeginPressed?.Invoke(), Widgets.Good);
            if (!handOver)
                _w.Button(panelX + Pad + beginW + 12f, panelY + panelH - 64f, 168f, 40f, "CANCEL",
                          () => CancelPressed?.Invoke(), Widgets.Danger);
        }

        /// <summary>
        /// The begin button says how many have joined and how many unanswered invitations
        /// pressing it will withdraw.
        /// </summary>
        internal static string BeginLabel(int joined, int pending) =>
            (joined > 0 ? $"BEGIN WITH {joined}" : "BEGIN ALONE") +
            (pending > 0 ? $" - WITHDRAW {pending} UNANSWERED" : "");

        /// <summary>
        /// Eligible falls through to the empty string, but eligible rows get an INVITE button and
        /// never call this.
        /// </summary>
        private static string WordOf(GqEntryState state) => state switch
        {
            GqEntryState.Invited => "ASKED",
            GqEntryState.Joined => "JOINED",
            GqEntryState.Declined => "SAID NO",
            GqEntryState.TooFar => "TOO FAR",
            GqEntryState.Dead => "DEAD",
            GqEntryState.Elsewhere => "ELSEWHERE",
            GqEntryState.Busy => "BUSY",
            GqEntryState.Loading => "LOADING",
            _ => "",
        };

        /// <summary>
        /// Only four states get their own colour. Every other state, including TooFar, Dead and
        /// Busy, is drawn Dim.
        /// </summary>
        private static Vector4 Colour(GqEntryState state) => state switch
        {
            GqEntryState.Eligible => Widgets.Accent,
            GqEntryState.Invited => Widgets.WarnText,
            GqEntryState.Joined => Widgets.GoodText,
            GqEntryState.Declined => Widgets.DangerText,     // said no - asked and answered.
            _ => Widgets.Dim,
        };

        /// <summary>
        /// Raised when the INVITE button of a row is clicked, with that person's network id.
        /// </summary>
        public event Action<int> Invite;
        /// <summary>
        /// Begin and Cancel are raised without arguments. With no subscriber, pressing either
        /// button does nothing.
        /// </summary>
        public event Action BeginPressed;
        public event Action CancelPressed;
    }

    /// <summary>
    /// The small panel shown once a quest party is under way: for the host, who he has
    /// taken with him; for a member, who he is helping and the standing rules.
    /// </summary>
    internal static class QuestPartyCard
    {
        public const float X = 336f;
        public const float Y = 112f;
        public const float W = 304f;

        /// <summary>
        /// The lines are collected first because the panel's height depends on their count.
        /// </summary>
        public static void Draw(Widgets w, GqState s)
        {
            var lines = new List<(string, Vector4)>();
            if (s.Role == GqRole.Member)
            {
                lines.Add(($"HELPING {s.Host}", Widgets.White));
                lines.Add((s.Title, Widgets.Accent));
                // The credit text is wrapped to W - 24 = 280 so it stays inside the 12-unit side
                // margins.
                foreach (string part in QuestText.Wrap(s.Credit, W - 24f, 1)) lines.Add((part, Widgets.WarnText));
                string line = QuestText.Balance(s);
                // The balance text is added only when QuestText.Balance returns something.
                if (line.Length > 0)
                    foreach (string part in QuestText.Wrap(line, W - 24f, 1)) lines.Add((part, Widgets.Dim));
                lines.Add(s.InScene ? ("YOU ARE IN THEIR SCENE", Widgets.GoodText)
                                    : ("NOT IN THEIR SCENE - KEEP NEAR THEM", Widgets.Dim));
                lines.Add(("O - SOCIAL TAB - LEAVE THE PARTY", Widgets.Dim));
            }
            else
            {
                lines.Add(("YOUR PARTY", Widgets.White));
                lines.Add((s.Title, Widgets.Accent));
                foreach (GqPerson m in s.Members)
                    lines.Add((m.Name + (m.InScene ? " - IN YOUR SCENE" : ""),
                               m.InScene ? Widgets.GoodText : Widgets.Dim));
                lines.Add(("O - SOCIAL TAB - END THE PARTY", Widgets.Dim));
            }

            // Each line takes 13, plus 8 above and 8 below. For example, 6 lines give 16 + 78 =
            // 94.
            float h = 16f + lines.Count * 13f;
            w.Ui.Rect(X, Y, W, h, new Vector4(0.05f, 0.06f, 0.09f, 0.86f));
            w.Ui.RectOutline(X, Y, W, h, 1f, Widgets.Border);
            // The left strip tells the roles apart: accent for a member, gold for the host.
            w.Ui.Rect(X, Y, 3f, h, s.Role == GqRole.Member ? Widgets.Accent
                                                             : new Vector4(0.96f, 0.78f, 0.28f, 1f));
            float ty = Y + 8f;
            foreach (var (text, colour) in lines)
            {
                w.Label(X + 12f, ty, 1, text, colour);
                ty += 13f;
            }
        }
    }

    /// <summary>
    /// Shows an incoming quest invitation either as a card with key hints or, when the mouse is
    /// free, as a centred panel with JOIN and DECLINE buttons.
    /// </summary>
    internal static class QuestInvitePopup
    {
        public const float PanelW = 640f;
        public const float CardW = 700f;

        /// <summary>
        /// What the keys do when the invitation is shown as a card.
        /// </summary>
        public static string KeyHint => "Y - JOIN        N - DECLINE";

        public static void Draw(Widgets w, int width, int height, GqInvited invite,
                                double secondsLeft, bool mouseFree,
                                Action onJoin, Action onDecline)
        {
            string host = invite.Host.ToUpperInvariant();
            // The remaining time is rounded up to whole seconds and never goes below zero. For
            // example, 4.2 shows as 5 and -1 shows as 0.
            int left = Math.Max(0, (int)Math.Ceiling(secondsLeft));
            // Both sets of lines are wrapped to the width of the layout chosen below: 600 for the
            // panel, 660 for the card.
            float contentW = (mouseFree ? PanelW : CardW) - 40f;
            var creditLines = QuestText.Wrap(invite.Credit, contentW, 1);
            var clampLines = QuestText.Wrap(invite.Clamp, contentW, 1);

            if (!mouseFree)
            {
                // The card height is 62 plus 12 per wrapped line plus 16 for the bar. For example,
                // 3 lines give 114.
                float cardH = 62f + (creditLines.Count + clampLines.Count) * 12f + 16f;
                float x = (width - CardW) * 0.5f;
                float cy = 118f;
                w.Ui.Rect(x, cy, CardW, cardH, new Vector4(0.05f, 0.06f, 0.09f, 0.94f));
                w.Ui.RectOutline(x, cy, CardW, cardH, 1f, Widgets.Accent);
                w.Ui.Rect(x, cy, 4f, cardH, Widgets.Accent);
                var (qscale, qtitle) = Widgets.Fit(host + " ASKS YOU TO HELP: " + invite.Title,
                                                   CardW - 24f, 2, 1);
                w.LabelCentred(width * 0.5f, cy + 10f, qscale, qtitle, Widgets.White);
                float qy = cy + 34f;
                foreach (string line in creditLines)
                {
                    w.Label(x + 20f, qy, 1, line, Widgets.WarnText);
                    qy += 12f;
                }
                foreach (string line in clampLines)
                {
                    w.Label(x + 20f, qy, 1, line, Widgets.Dim);
                    qy += 12f;
                }
                w.LabelCentred(width * 0.5f, qy + 4f, 1, KeyHint, Widgets.Accent);
                // The bar shows the time left as a fraction of 30 seconds, clamped to 0..1. For
                // example, 15 seconds left fills half the bar.
                w.Bar(x + 14f, cy + cardH - 12f, CardW - 28f, 5f,
                      (float)Math.Clamp(secondsLeft / 30.0, 0, 1), Widgets.Accent);
                // The card path returns here without a dimmer or buttons, and onJoin and onDecline
                // are not used. Only KeyHint shows how to answer.
                return;
            }

            w.Dimmer(width, height);
            // The panel height is 196 fixed plus 12 per wrapped line. The extra 4 gap added
            // between the two blocks comes out of that fixed space.
            float h = 196f + (creditLines.Count + clampLines.Count) * 12f;
            float px = (width - PanelW) * 0.5f;
            float py = (height - h) * 0.5f;
            // This full-screen Hot area with an empty action is registered after the dimmer and
            // before the panel's own controls, as on the party screen.
            w.Hot(0, 0, width, height, () => { });
            w.Frame(px, py, PanelW, h, new Vector4(0.06f, 0.08f, 0.11f, 0.98f));
            w.Ui.RectOutline(px, py, PanelW, h, 1f, Widgets.Accent);

            w.LabelCentred(width * 0.5f, py + 18f, 3, "A QUEST TO SHARE", Widgets.Accent);
            w.LabelCentred(width * 0.5f, py + 58f, 2, host + " ASKS YOU TO HELP", Widgets.White);
            var (scale, shown) = Widgets.Fit(invite.Title.ToUpperInvariant(), PanelW - 40f, 2, 1);
            w.LabelCentred(width * 0.5f, py + 82f, scale, shown, Widgets.Accent);

            float y = py + 110f;
            foreach (string line in creditLines)
            {
                w.Label(px + 20f, y, 1, line, Widgets.WarnText);
                y += 12f;
            }
            // A 4-unit gap separates the credit lines from the clamp lines, which the card layout
            // does not have.
            y += 4f;
            foreach (string line in clampLines)
            {
                w.Label(px + 20f, y, 1, line, Widgets.Dim);
                y += 12f;
            }
            w.LabelCentred(width * 0.5f, y + 8f, 1,
                $"{left} SECONDS TO ANSWER - THE RADIUS IS JUDGED AGAIN WHEN YOU SAY YES", Widgets.Dim);

            // The two buttons are equal, 302 wide each, with 12 at both edges and between them: 12
            // + 302 + 12 + 302 + 12 = 640.
            float bw = (PanelW - 36f) / 2f;
            float by = py + h - 52f;
            w.Button(px + 12f, by, bw, 32f, "JOIN", onJoin, Widgets.Good);
            w.Button(px + 24f + bw, by, bw, 32f, "DECLINE", onDecline, Widgets.Danger);
        }
    }
}
