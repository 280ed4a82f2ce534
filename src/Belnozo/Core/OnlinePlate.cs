using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using static Belnozo.Rendering.Widgets;

namespace Belnozo.Core;

/// <summary>
/// The card the online client draws while it connects, and the one it draws when it cannot reach a
/// server or sign in.<para>
/// Everything it puts on screen arrives in <see cref="PlateWords" />, or is derived from
/// <see cref="PlateFacts" />; nothing here decides what to say. </para></summary>
internal static class OnlinePlate
{
    /// <summary>The share of the window's width the text may take.</summary>
    private const float TextRoom = 0.62f;

    /// <summary>The most width the text gets, however wide the window is.</summary>
    private const float TextMost = 980f;

    /// <summary>The eyebrow's blue-grey at the given transparency.</summary>
    private static Vector4 Ink(float alpha) => new(EyebrowInk.X, EyebrowInk.Y, EyebrowInk.Z, alpha);

    /// <summary>
    /// The card that stands between the title screen and the game while Join connects: a loading bar,
    /// one row for each step the connection waits on, and a CANCEL button. Esc also goes back to the
    /// title.
    /// </summary>
    /// <param name="width">The backing-buffer size this is drawn at, in its own pixels - not a window's.</param>
    /// <param name="doing">The line the bar is a fraction of.</param>
    /// <param name="done">How far it has got, 0 to 1.</param>
    /// <param name="rows">
    /// What the player waits on, one line each with its current state. <see cref="Mark.Waiting" /> is an
    /// outlined square, <see cref="Mark.Doing" /> a pulsing accent square, <see cref="Mark.Done" /> a green one.
    /// </param>
    public static void DrawConnecting(Widgets w, int width, int height, string serverName, string doing, float done, IReadOnlyList<Row> rows, double seconds, Action cancel)
    {
        LoadingScreen.Draw(w, width, height, "CONNECTING TO", serverName.ToUpperInvariant(), doing, done, 1f, seconds);

        (float barX, float barY, float barW, _) = LoadingScreen.Bar(width, height);

        // The list starts under the bar and is at least as wide as it, centred on the window.
        float rowStep = 28f;
        float cardTop = barY + 62f + 32f;
        float cardW = MathF.Max(barW, 580f);
        float cardLeft = width * 0.5f - cardW * 0.5f;

        float y = cardTop;
        foreach (Row row in rows)
        {
            // Any state but Doing and Done gets the faded waiting look.
            var (box, text) = row.State switch
            {
                Mark.Doing => (Accent, White),
                Mark.Done => (GoodText, Dim),
                _ => (Fade(Border, 0.9f), Fade(Dim, 0.55f)),
            };

            // Waiting is a ring, the others a square - shape plus colour, so the list can be read at a glance.
            float pulse = row.State == Mark.Doing ? 0.55f + 0.45f * MathF.Sin((float)seconds * 5f) : 1f;
            if (row.State == Mark.Waiting)
            {
                w.Ui.RectOutline(cardLeft, y + 3f, 10f, 10f, 1f, box);
            }
            else
            {
                w.Ui.Rect(cardLeft, y + 3f, 10f, 10f, Fade(box, pulse));
            }

            (int glyphs, string label) = Widgets.Fit(row.Label, cardW - 40f - (row.Note.Length > 0 ? BitmapFont.Measure(row.Note, 1) + 16f : 0f), 2, 1);
            w.Label(cardLeft + 24f, y, glyphs, label, text);
            if (row.Note.Length > 0)
            {
                w.LabelRight(cardLeft + cardW, y + 4f, 1, row.Note, Fade(Dim, 0.9f));
            }

            y += rowStep;
        }

        // 30px below the list, but never lower than 70px above the bottom, so CANCEL stays in the window.
        float actionY = MathF.Min(y + 30f, height - 70f);

        // The button is 220px wide and centred on the window.
        w.Button(width * 0.5f - 110f, actionY, 220f, 40f, "CANCEL", cancel);
        w.LabelCentred(width * 0.5f, actionY + 52f, 1, "ESC  -  BACK TO THE TITLE", Fade(Dim, 0.7f));
    }

    /// <summary>
    /// Draws the whole failure card at the backing buffer's size - the screen the player sees when
    /// they cannot connect, were banned, and the rest. It is painted over nothing, so it has its own
    /// backdrop.
    /// <para>
    /// Every line of its text is width-limited, and the block is measured by what it draws and
    /// centred vertically as a whole.
    /// </para></summary>
    /// <param name="height">The window's height in the buffer's pixels - the card is laid out against that window.</param>
    /// <param name="facts">Numbers and names that refer to this session, for the body and for the rows.</param>
    public static void DrawFailure(
        Widgets w, int width, int height, OnlineFailure kind, PlateFacts facts, IReadOnlyList<PlateButton> buttons, double seconds)
    {
        PlateWords words = WordsFor(kind, facts);

        // Painted fully opaque, since nothing is drawn beneath this card.
        w.Ui.Rect(0, 0, width, height, MainMenu.PlateWith(1f));

        // Text width is 62% of the window plus 160, capped at TextMost. At a width of 1280 that is
        // 953.6, so the budget is 79 glyphs at 12px each.
        float room = MathF.Min(TextMost, width * TextRoom + 160f);
        // At least 10 glyphs per line, so a very narrow window still wraps instead of breaking
        // every word.
        int glyphBudget = Math.Max(10, (int)(room / 12f));

        // Each paragraph is wrapped to the budget, with a blank line between paragraphs.
        List<string> body = new();
        foreach (string paragraph in words.Lines)
        {
            body.AddRange(OnlineScreen.Wrap(paragraph, glyphBudget));
            body.Add("");
        }
        if (body.Count > 0)
        {
            // Drops the blank added after the last paragraph, so no gap is left above the details.
            // With no paragraphs the body stays empty.
            body.RemoveAt(body.Count - 1);
        }

        List<(string Label, string Value)> details = Details(kind, facts);

        // The label sits against a centre, so its whole width is on the left of it; the value's is on
        // the right, and a value wider than the half of the card the room allows wraps instead.
        float centre = width * 0.5f;
        // A value's room is half the text room, but also no more than fits right of the centre
        // after the 8px offset to valueLeft and a 40px margin.
        float valueRoom = MathF.Min(room * 0.5f, width - centre - 8f - 40f);
        // Measured at size 2, the size the value is drawn at.
        bool WrapsValue(string text) => BitmapFont.Measure(text, 2) > valueRoom;
        // Must count rows exactly as the drawing loop below does. A wrapped value costs two
        // detailRows, its label's and its own, or the block's measured height drifts from what is
        // drawn.
        int valueRows = details.Sum(d => WrapsValue(d.Value) ? 2 : 1);

        (int headlineGlyphs, string headline) = Widgets.Fit(words.Headline, width * 0.8f, 5, 1);
        // The headline's height is 7px per unit of the glyph size Fit chose, so the layout follows
        // any shrinking.
        float headlineSize = headlineGlyphs * 7;

        // The block is placed as a whole and measured by what it draws.
        const float eyebrowGap = 30f, rules = 22f, gap1 = 26f, lead = 22f, gap2 = 18f, detailRow = 24f, gap3 = 44f;
        // Total height of everything drawn below, used to centre the block. With a 5-glyph
        // headline (35px), three body lines and no details, it is 30+35+22+2+26+66+44+48 = 273,
        // where the last 48 is the button row's height.
        float block = eyebrowGap + headlineSize + rules + 2f + gap1 + body.Count * lead +
            (details.Count > 0 ? gap2 + valueRows * detailRow : 0f) + gap3 + 48f;

        // The block sits 24px above true centre but never starts higher than 36px from the top. At
        // a height of 720 and a block of 273, yTop is (720-273)/2-24 = 199.5.
        float yTop = MathF.Max(36f, (height - block) * 0.5f - 24f);
        Vector4 severity = words.Severe ? DangerText : WarnText;

        float y = yTop;
        w.LabelCentred(centre, y, 2, words.Eyebrow, severity);

        y += eyebrowGap;
        w.LabelCentred(centre, y, headlineGlyphs, headline, White);

        y += headlineSize + rules;
        w.Ui.Rect(centre - 216, y, 432, 2, Ink(0.28f));

        y += 2f + gap1;
        foreach (string segment in body)
        {
            // Blank separator lines advance y but draw nothing.
            if (segment.Length > 0)
            {
                w.LabelCentred(centre, y, 2, segment, Dim);
            }

            y += lead;
        }

        if (details.Count > 0)
        {
            y += gap2;
            float labelRight = centre - 20f, valueLeft = centre + 8f;
            foreach (var (key, value) in details)
            {
                if (!WrapsValue(value))
                {
                    w.LabelRight(labelRight, y + 2, 1, key, Fade(Dim, 0.85f));
                    w.Label(valueLeft, y, 2, value, White);
                    y += detailRow;
                    continue;
                }

                // Too long for its half of the card at this size: the label keeps its own row, the
                // value takes a row to itself, centred on the screen like the other wrapped text.
                w.LabelCentred(centre, y + 2, 1, key, Fade(Dim, 0.85f));
                y += detailRow;
                (int glyphs, string text) = Widgets.Fit(value, room, 2, 1);
                w.LabelCentred(centre, y, glyphs, text, White);
                y += detailRow;
            }
        }

        y += gap3;

        // Each button is at least 200px, otherwise its label plus 56px of padding. Buttons are
        // 16px apart, so two minimum buttons span 416px.
        float[] widths = buttons.Select(b => MathF.Max(200f, BitmapFont.Measure(b.Label, 2) + 56f)).ToArray();
        float rowWidth = widths.Sum() + 16f * Math.Max(0, widths.Length - 1);
        // The row is centred as a whole, so one button sits exactly under the centre.
        float x = centre - rowWidth * 0.5f;

        for (int i = 0; i < buttons.Count; i++)
        {
            w.Button(x, y, widths[i], 48, buttons[i].Label, buttons[i].Action, buttons[i].Tint);
            x += widths[i] + 16f;
        }

        // KeyNotSaved offers no Esc hint: its body warns that leaving now loses the newly created
        // character.
        string escape = kind == OnlineFailure.KeyNotSaved ? "" : "      ESC  -  BACK TO THE TITLE";
        var primary = buttons.FirstOrDefault(b => b.Primary);
        // With no primary button, FirstOrDefault yields a default whose Label is not a non-empty
        // string, so the ENTER hint is skipped.
        if (primary.Label is { Length: > 0 } named)
        {
            w.LabelCentred(centre, y + 48 + 14, 1, $"ENTER  -  {named}{escape}", Fade(Dim, 0.7f));
        }
        else if (escape.Length > 0)
        {
            // Without a primary button the Esc hint still shows, unless this failure suppresses
            // it.
            w.LabelCentred(centre, y + 48 + 14, 1, "ESC  -  BACK TO THE TITLE", Fade(Dim, 0.7f));
        }
    }

    /// <summary>The rows of facts the card repeats - who was refused, what about, and until when.</summary>
    private static List<(string Label, string Value)> Details(OnlineFailure kind, PlateFacts f)
    {
        var details = new List<(string, string)>();

        switch (kind)
        {
            case OnlineFailure.Banned:
                // Optional facts are left out when empty rather than shown as blank rows.
                if (f.Name.Length > 0)
                {
                    details.Add(("CHARACTER", f.Name.ToUpperInvariant()));
                }

                if (f.Reason.Length > 0)
                {
                    details.Add(("REASON", f.Reason));
                }

                // UNTIL is always listed for a ban, even with no instant; it then reads FURTHER
                // NOTICE.
                details.Add(("UNTIL", UntilText(f.Until)));
                break;

            case OnlineFailure.UnknownAccount:
                details.Add(("SERVER", f.ServerName.ToUpperInvariant()));
                if (f.Name.Length > 0)
                {
                    details.Add(("CHARACTER", f.Name.ToUpperInvariant()));
                }

                break;

            case OnlineFailure.Unreachable:
            case OnlineFailure.Restarting:
            case OnlineFailure.Busy:
                // What actually went wrong, when the game has that detail.
                if (f.Detail.Length > 0)
                {
                    // The raw detail is shown as given, not upper-cased like the names.
                    details.Add(("WHAT HAPPENED", f.Detail));
                }

                break;
        }

        return details;
    }

    /// <summary>An instant as this PC reads it, in words; more than three years away reads as further notice.</summary>
    public static string UntilText(DateTimeOffset? until)
    {
        // No instant means the ban has no end shown.
        if (until is not DateTimeOffset until2)
        {
            return "FURTHER NOTICE";
        }
        // Counted as 1095 days from now. A past instant still prints as a date.
        if (until2 - DateTimeOffset.UtcNow > TimeSpan.FromDays(365 * 3))
        {
            return "FURTHER NOTICE";
        }

        // InvariantCulture: the month name stays in English whatever the PC's culture.
        DateTimeOffset shown = until2.ToLocalTime();
        return $"{shown.ToString("MMM d yyyy", CultureInfo.InvariantCulture).ToUpperInvariant()} AT {shown:HH:mm}";
    }

    /// <summary>
    /// The words printed for a <see cref="OnlineFailure"/> - eyebrow, headline, body - given the
    /// session's numbers and names.
    /// </summary>
    public static PlateWords WordsFor(OnlineFailure kind, PlateFacts f)
    {
        // Fallback wording when the server's name or a release number is missing or zero, so the
        // sentences still read.
        string serverName = f.ServerName.Length > 0 ? f.ServerName.ToUpperInvariant() : "THE SERVER";
        string serverRelease = f.ServerRelease > 0 ? $"RELEASE {f.ServerRelease}" : "A RELEASE";
        string yourRelease = f.MyRelease > 0 ? $"RELEASE {f.MyRelease}" : "NO RELEASE";

        return kind switch
        {
            OnlineFailure.Unreachable => new PlateWords(
                "CANNOT CONNECT", "THE SERVER DID NOT ANSWER",
                [$"{serverName} COULD NOT BE REACHED. CHECK YOUR INTERNET CONNECTION - THE SERVER MAY ALSO BE DOWN FOR A MOMENT, OR BEING UPDATED.",
                    "YOUR CHARACTER IS SAFE. NOTHING IS LOST WHEN A SERVER CANNOT BE REACHED."], false),

            OnlineFailure.UpdateNeeded => new PlateWords(
                "UPDATE NEEDED", "YOUR GAME IS OUT OF DATE",
                [ $"THE SERVER IS ON {serverRelease} AND THIS GAME IS ON {yourRelease}. EVERYONE ON A SERVER PLAYS THE SAME VERSION.",
                    "UPDATE NOW DOWNLOADS THE NEW VERSION AND RESTARTS THE GAME. YOUR SAVES AND YOUR ONLINE KEY ARE KEPT."], false),

            OnlineFailure.UpdateOnWebsite => new PlateWords(
                "UPDATE NEEDED", "GET THE LATEST GAME",
                [ $"THE SERVER IS ON {serverRelease} AND THIS GAME IS ON {yourRelease}. DOWNLOAD THE LATEST VERSION FROM GAME-DOWNLOADS.EXAMPLE, THEN COME BACK.",
                    "IF YOU INSTALL IT IN A NEW FOLDER, COPY YOUR OLD CONTENT/SAVES FOLDER ACROSS: IT HOLDS YOUR ONLINE KEY."], false),

            OnlineFailure.ServerBeingUpdated => new PlateWords(
                "PLEASE WAIT", "THE SERVER IS BEING UPDATED",
                [ $"THIS GAME IS ON {yourRelease} AND THE SERVER IS STILL ON {serverRelease}: THE SERVER IS CATCHING UP. TRY AGAIN SOON."], false),

            OnlineFailure.WireMismatch => new PlateWords(
                "VERSIONS DISAGREE", "THIS GAME AND THE SERVER DISAGREE",
                [ $"BOTH ARE ON {yourRelease}, BUT THE SERVER SPEAKS VERSION {f.ServerProtocol} AND THIS GAME SPEAKS VERSION {f.MyProtocol}. ONE OF THEM IS A NEWER BUILD."], false),

            OnlineFailure.NotARelease => new PlateWords(
                "DEVELOPMENT BUILD", "THIS COPY CANNOT JOIN",
                ["THE SERVER IS ON " + serverRelease + ". THIS COPY OF THE GAME IS NOT AN OFFICIAL RELEASE, SO IT CAN ONLY JOIN A SERVER RUNNING THE SAME BUILD."], false),

            OnlineFailure.Banned => new PlateWords(
                "BANNED", "THIS CHARACTER IS BANNED",
                ["A BAN BELONGS TO THE CHARACTER, NOT THE COMPUTER. IT ENDS ON ITS OWN WHEN THE TIME BELOW HAS PASSED."], Severe: true),

            OnlineFailure.UnknownAccount => new PlateWords(
                "NOT RECOGNISED", "THIS SERVER DOES NOT KNOW YOU ANY MORE",
                [serverName + " HAS NO CHARACTER FOR THIS KEY. THE SERVER MAY HAVE BEEN RESET OR REBUILT.",
                    "YOU CAN MAKE A NEW CHARACTER ON THE SAME SERVER. YOUR OLD KEY IS KEPT BESIDE THE NEW ONE, IN CASE THE SERVER COMES BACK."], Severe: true),

            OnlineFailure.Full => new PlateWords(
                "SERVER FULL", "THE SERVER IS FULL",
                [ f.Max > 0
                        ? $"{serverName} HAS ROOM FOR {f.Max} PLAYERS AND ALL OF THEM ARE IN. TRY AGAIN IN A MOMENT."
                        : serverName + " IS FULL. TRY AGAIN IN A MOMENT."], false),

            OnlineFailure.Restarting => new PlateWords(
                "PLEASE WAIT", "THE SERVER IS RESTARTING",
                ["IT WILL BE BACK IN A MINUTE OR TWO. TRY AGAIN SOON."], false),

            OnlineFailure.SignedInElsewhere => new PlateWords(
                "ALREADY IN THE WORLD", "THIS CHARACTER IS ALREADY PLAYING",
                ["THIS CHARACTER IS SIGNED IN ON ANOTHER COMPUTER - OR WAS A MOMENT AGO. CLOSE THE OTHER GAME, OR WAIT A FEW SECONDS, AND TRY AGAIN."], false),

            OnlineFailure.Kicked => new PlateWords(
                "REMOVED", "REMOVED BY THE GAMEMAKER",
                ["YOU WERE TAKEN OUT OF THE WORLD. YOU MAY TRY AGAIN - UNLESS YOU HAVE BEEN BANNED."], Severe: true),

            OnlineFailure.Busy => new PlateWords(
                "PLEASE WAIT", "THE SERVER IS BUSY",
                ["TOO MANY REQUESTS JUST NOW. WAIT A MOMENT AND TRY AGAIN."], false),

            OnlineFailure.IdentityUnreadable => new PlateWords(
                "YOUR ONLINE KEY", "THE KEY FILE CANNOT BE READ",
                ["THE FILE THAT KEEPS YOUR ONLINE CHARACTER'S KEY IS DAMAGED. THE GAME WILL NOT MAKE A NEW CHARACTER OVER IT.",
                    "RESTORE THE FILE (A BACKUP COPY IS BESIDE IT, ENDING IN .BAK) - OR, TO START OVER, DELETE IT."], Severe: true),

            OnlineFailure.CannotSave => new PlateWords(
                "YOUR ONLINE KEY", "THE GAME CANNOT SAVE ITS KEY",
                ["NOTHING WAS CREATED ON THE SERVER. THE GAME KEEPS YOUR CHARACTER'S KEY IN ITS SAVES FOLDER, AND THAT FOLDER CANNOT BE WRITTEN TO.",
                    "CHECK THAT THE GAME IS NOT IN A READ-ONLY FOLDER AND THAT THE DISK IS NOT FULL, THEN TRY AGAIN."], Severe: true),

            OnlineFailure.KeyNotSaved => new PlateWords(
                "YOUR ONLINE KEY", "YOUR KEY WAS NOT SAVED",
                ["YOUR CHARACTER " + f.Name.ToUpperInvariant() + " WAS CREATED, BUT THE GAME COULD NOT WRITE ITS KEY TO THIS COMPUTER.",
                    "FIX THE FOLDER AND PRESS SAVE AGAIN. IF YOU LEAVE NOW, THAT CHARACTER IS LOST."], Severe: true),

            OnlineFailure.NoNewCharacters => new PlateWords(
                "SERVER TOO OLD", "THIS SERVER CANNOT TAKE NEW CHARACTERS",
                [serverName + " IS RUNNING AN OLDER VERSION OF THE ONLINE SIGN-UP THAN THIS GAME. TRY AGAIN LATER."], false),

            OnlineFailure.VersionChanged => new PlateWords(
                "PLEASE WAIT", "THE SERVER'S VERSION CHANGED",
                ["THE SERVER WAS UPDATED WHILE YOU CONNECTED. TRY AGAIN: THE GAME WILL CHECK THE VERSIONS AGAIN."], false),

            _ => new PlateWords(
                "CONNECTION FAILED",
                f.Said.Length > 0 ? f.Said.ToUpperInvariant() : "THE CONNECTION FAILED",
                ["SOMETHING WENT WRONG BETWEEN THIS GAME AND THE SERVER. YOUR CHARACTER IS SAFE. TRY AGAIN."], true),
        };
    }

    private static readonly Vector3 EyebrowInk = new(0.62f, 0.67f, 0.76f);

    /// <summary>One step of the connection: an outlined square until it comes round, a pulsing square while it is, a green one after.</summary>
    public readonly record struct Row(string Label, Mark State, string Note = "");

    /// <summary>Where one line of the plate is in the connect.</summary>
    public enum Mark { Waiting, Doing, Done }
}
