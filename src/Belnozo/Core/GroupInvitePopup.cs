using System;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The small "X invites you to a group" window.
///
/// With the mouse free the window sits dead centre, dims the rest of
/// the screen and takes every click, offering JOIN and DECLINE
/// buttons. In normal play it is a slim banner under the crosshair
/// showing the key hint and a countdown bar.
/// </summary>
internal static class GroupInvitePopup
{
    /// <summary>The key hint line. Shared with the check that
    /// verifies it, so neither can drift to a key the popup does
    /// not answer.</summary>
    public static string KeyHint(bool socialKey)
        => socialKey ? "Y - JOIN        N - DECLINE        O - SOCIAL TAB" : "Y - JOIN        N - DECLINE";

    public static void Draw(Widgets w, int width, int height, string from,
                            double secondsLeft, bool mouseFree,
                            Action onJoin, Action onDecline, bool socialKey = true)
    {
        string who = from.ToUpperInvariant();
        // Ceiling keeps the shown number from reading 0 while time remains, so 0.2 seconds shows
        // 1. The clamp at 0 covers a timer that has run past zero.
        int seconds = Math.Max(0, (int)Math.Ceiling(secondsLeft));

        if (!mouseFree)
        {
            float bw = 520f;
            float bx = (width - bw) * 0.5f;
            float by = 118f;
            float bh = 74f;
            w.Ui.Rect(bx, by, bw, bh, new Vector4(0.05f, 0.06f, 0.09f, 0.94f));
            w.Ui.RectOutline(bx, by, bw, bh, 1f, Widgets.Accent);
            // A thin accent strip along the banner's left edge, drawn over the outline.
            w.Ui.Rect(bx, by, 4f, bh, Widgets.Accent);
            w.LabelCentred(width * 0.5f, by + 10f, 2, who + " INVITES YOU TO A GROUP", Widgets.White);
            w.LabelCentred(width * 0.5f, by + 34f, 1, KeyHint(socialKey), Widgets.Accent);
            // The bar measures the time left against 60 seconds and is clamped to [0, 1], so a
            // longer timer shows a full bar until it drops under 60. For example, 30 seconds left
            // gives a half bar.
            w.Bar(bx + 14f, by + bh - 16f, bw - 28f, 6f,
                (float)Math.Clamp(secondsLeft / 60.0, 0.0, 1.0), Widgets.Accent);
        }
        else
        {
            // The mouse-free window dims the whole screen before anything else so that every later
            // piece is drawn on top of the dimming.
            w.Dimmer(width, height);
            float bw = 520f, bh = 196f;
            float bx = (width - bw) * 0.5f, by = (height - bh) * 0.5f;
            // Swallow clicks outside the box so the world does not
            // react while the popup is up. The box's own rect is
            // hovered after this, so the buttons still work.
            w.Hot(0f, 0f, width, height, () => { });
            w.Frame(bx, by, bw, bh, new Vector4(0.06f, 0.08f, 0.11f, 0.98f));
            w.Ui.RectOutline(bx, by, bw, bh, 1f, Widgets.Accent);
            w.LabelCentred(width * 0.5f, by + 20f, 3, "GROUP INVITATION", Widgets.Accent);
            w.LabelCentred(width * 0.5f, by + 62f, 2, who + " INVITES YOU", Widgets.White);
            w.LabelCentred(width * 0.5f, by + 88f, 1,
                "TO JOIN THEIR GROUP - " + seconds + " SECONDS TO ANSWER", Widgets.Dim);
            float bwid = 242f;
            float bty = by + bh - 52f;
            w.Button(bx + 12f, bty, bwid, 32f, "JOIN", onJoin, Widgets.Good, true);
            // The second button starts 12 pixels after the first, which mirrors the 12-pixel left
            // margin. With two 242-wide buttons, 12 + 242 + 12 + 242 + 12 fills the 520 box
            // exactly.
            w.Button(bx + 24f + bwid, bty, bwid, 32f, "DECLINE", onDecline, Widgets.Danger, true);
        }
    }
}
