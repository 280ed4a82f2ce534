using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// When another player goes into a dungeon, this card asks whether to join
/// them or not now: a small card with key hints while walking, a full card
/// with buttons while the mouse is free.
internal static class DungeonPromptCard
{
    public const string KeyHint = "Y - JOIN THEM        N - NOT NOW";
    public const float CardTop = 206f;
    public const float StandingCardWidth = 520f;

    /// `secondsLeft` counts down the answer window, out of `window` seconds.
    public static void Draw(Widgets w, int width, int height, DungeonOffer offer, double secondsLeft, double window,
                            bool mouseFree, Action? onJoin, Action? onNotNow)
    {
        string who = offer.From.ToUpperInvariant(), where = offer.Dungeon.ToUpperInvariant();
        // Rounded up so the count shows one until the window is fully over, and never goes
        // negative.
        int s = Math.Max(0, (int)Math.Ceiling(secondsLeft));

        // Standing in the world: a small card at the top, the keys in the
        // hint line and a bar for the time left.
        if (!mouseFree)
        {
            float x = (width - StandingCardWidth) * 0.5f, y = CardTop;
            w.Ui.Rect(x, y, StandingCardWidth, 74f, new Vector4(0.05f, 0.06f, 0.09f, 0.94f));
            w.Ui.RectOutline(x, y, StandingCardWidth, 74f, 1, Widgets.Accent);
            w.Ui.Rect(x, y, 4f, 74f, Widgets.Accent);
            w.LabelCentred(width * 0.5f, y + 10f, 2, $"{who} WENT INTO {where}", Widgets.White);
            w.LabelCentred(width * 0.5f, y + 34f, 1, KeyHint, Widgets.Accent);
            // Window is floored at one second so a zero or negative window cannot divide by zero;
            // the fill is clamped to 0 to 1.
            w.Bar(x + 14f, y + 74f - 16f,
                  492f, 6f, (float)Math.Clamp(secondsLeft / Math.Max(1d, window), 0d, 1d), Widgets.Accent);
            return;
        }

        w.Dimmer(width, height);
        const float cardWidth = StandingCardWidth, cardHeight = 196f;
        float cx = (width - cardWidth) * 0.5f, cy = (height - cardHeight) * 0.5f;
        // A full-screen hot area with an empty action takes clicks that miss the buttons, so
        // nothing behind the card reacts.
        w.Hot(0, 0, width, height, () => { });
        w.Frame(cx, cy, cardWidth, cardHeight, new Vector4(0.06f, 0.08f, 0.11f, 0.98f));
        w.Ui.RectOutline(cx, cy, cardWidth, cardHeight, 1, Widgets.Accent);
        w.LabelCentred(width * 0.5f, cy + 20f, 3, "DUNGEON", Widgets.Accent);
        w.LabelCentred(width * 0.5f, cy + 62f, 2, $"{who} WENT INTO {where}", Widgets.White);
        w.LabelCentred(width * 0.5f, cy + 88f, 1, $"JOIN THEM? - {s} SECONDS TO ANSWER - YOU CAN JOIN LATER", Widgets.Dim);
        const float buttonWidth = 242f, buttonHeight = 32f;
        const float gap = 12f;
        // Two 242-wide buttons with 12-pixel gaps on both sides and between fill the 520-wide card
        // exactly.
        float left = cx + gap, by = cy + cardHeight - 52f;
        w.Button(left, by, buttonWidth, buttonHeight, "JOIN", onJoin, Widgets.Good, true);
        w.Button(left + buttonWidth + gap, by, buttonWidth, buttonHeight, "NOT NOW", onNotNow, Widgets.Danger, true);
    }

    /// The quiet card shown while walking: who is in the dungeon, and
    /// the keys — Y joins, N puts the card away, and
    /// O reaches the social tab.
    public static void Standing(Widgets w, int width, DungeonOffer offer)
    {
        const float cardWidth = StandingCardWidth;
        float x = (width - cardWidth) * 0.5f, y = CardTop;
        w.Ui.Rect(x, y, cardWidth, 54f, new Vector4(0.05f, 0.06f, 0.09f, 0.88f));
        w.Ui.RectOutline(x, y, cardWidth, 54f, 1, Widgets.Dim);
        w.Ui.Rect(x, y, 4f, 54f, Widgets.Dim);
        (int s, string text) = Widgets.Fit($"{offer.From.ToUpperInvariant()} IS IN {offer.Dungeon.ToUpperInvariant()} - {offer.Inside} IN", cardWidth - 24f, 1, 1);
        w.LabelCentred(width * 0.5f, y + 10f, s, text, Widgets.White);
        w.LabelCentred(width * 0.5f, y + 30f, 1, StandingHint(offer.AtDoor), Widgets.Accent);
    }

    /// The control hint under the standing card — at the door, E is offered too.
    public static string StandingHint(bool atDoor) =>
        atDoor
            ? "Y - JOIN     N - PUT AWAY     E AT THE DOOR     O - SOCIAL TAB"
            : "Y - JOIN     N - PUT AWAY     O - SOCIAL TAB";
}
