/*
 * Draws the social panel each frame from a SocialView snapshot, and turns button presses into
 * events instead of acting on them. Draw splits the width into three columns with ColumnX and
 * hands one to each drawer. Each drawer lays its rows out top-down and stacks its action buttons
 * leftward from the row's right edge, so the name gets whatever width is left. Presses go out
 * through Command (via Ask), QuestLeave or DungeonJoin, while muting calls the IsMuted and
 * ToggleMute hooks directly. Between frames the screen keeps two scroll offsets, which OnScroll
 * nudges and the drawers clamp, and a status message set by Say and faded out by DrawStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The players page. Three columns side by side - who is on the server, who
/// you marked as a friend, and the group you are in - and for each name the
/// buttons that act on it.
///
/// The screen holds no game state. Anything a button does goes back out as a
/// command, and the server alone changes it.
///
/// Muting is the one thing here that does not go through the server. The
/// caller hands us the hooks.
/// </summary>
internal sealed class SocialScreen
{
    /// <summary>
    /// Drawing helpers shared by every part of the panel; this class only issues calls to them.
    /// </summary>
    private readonly Widgets _w;

    /// <summary>
    /// Index of the first visible row in the players list. OnScroll only keeps it from going below
    /// zero; DrawPlayers clamps the upper end against the current list length.
    /// </summary>
    private int _playersScroll;
    /// <summary>
    /// The friends column's equivalent of _playersScroll, clamped in the same way by DrawFriends.
    /// </summary>
    private int _friendsScroll;

    /// <summary>
    /// Text of the message under the panel; an empty string hides it.
    /// </summary>
    private string _status;
    /// <summary>
    /// Chooses the refused styling when the message is passed to ForgeChrome.Notice.
    /// </summary>
    private bool _statusBad;
    /// <summary>
    /// Time passed to Say, on the same clock as SocialView.Now. DrawStatus measures the message's
    /// age from it.
    /// </summary>
    private double _statusAt;

    public SocialScreen(Widgets widgets)
    {
        _w            = widgets;
        _status       = "";
        // Negative infinity makes the age in DrawStatus infinite, so nothing shows until the first
        // Say.
        _statusAt     = double.NegativeInfinity;
    }

    /// <summary>A player acted on. The caller decides what that means once the
    /// server has answered - nothing has happened yet.</summary>
    public event Action<GroupCommandKind, string>? Command;

    /// <summary>The player pressed to leave, or end, the quest party.</summary>
    public event Action? QuestLeave;

    /// <summary>The player pressed JOIN on the group's dungeon; carries its instance.</summary>
    public event Action<int>? DungeonJoin;

    /// <summary>
    /// Both lists go back to their first row. Nothing else, such as the status line, is cleared.
    /// </summary>
    public void Reset() => _playersScroll = _friendsScroll = 0;

    /// <summary>
    /// The message under the panel, shown for a few seconds and then faded.
    /// </summary>
    public void Say(string text, bool refused, double now)
    {
        // Replacing the text restarts the fade timer, so a new message always gets its full time
        // on screen.
        _status   = text;
        _statusBad = refused;
        _statusAt  = now;
    }

    public void OnScroll(float wheel, float mouseX, int width)
    {
        // This is the right edge of the players column (Pad plus its width). The mouse is tested
        // against it to decide which list the wheel scrolls.
        float left = ColumnX(width, 0).w + Pad;
        // This is the right edge of the friends column. The group column lies beyond it and does
        // not scroll, so the wheel is ignored there.
        float right = left + ColumnX(width, 1).w + ColumnGap;
        // Each notch moves two rows, and wheel-up (positive) moves toward the top. For example, a
        // wheel of 1 gives -2.
        int by = -Math.Sign(wheel) * 2;
        // Only the floor is enforced here, because the row count is known only while drawing.
        // Scrolling past the end is pulled back on the next Draw.
        if (mouseX < left) _playersScroll = Math.Max(0, _playersScroll + by);
        else if (mouseX < right) _friendsScroll = Math.Max(0, _friendsScroll + by);
    }

    //   THE LAYOUT

    const float Pad = 16f;
    /// <summary>
    /// The space between columns. The code also uses it as a small inset and vertical offset within
    /// rows and headings.
    /// </summary>
    const float ColumnGap = 14f;
    /// <summary>
    /// The height of a row in the players and friends lists. Visible row counts are the list's
    /// height divided by this value, rounded down.
    /// </summary>
    const float RowH = 36f;          // a player row, one line
    /// <summary>
    /// The height of a group member row, which holds a name line above a health bar. The member
    /// loop itself advances by 62, leaving a gap below each row.
    /// </summary>
    const float GroupRowH = 58f;     // a member row
    const float HeaderY = 70f;       // where a column's own heading lives
    const float ListTop = 90f;       // where its first row is

    /// <summary>
    /// Left edges and widths. The three columns are not equal: the last one
    /// is the group you are in, and takes what the two lists leave over.
    /// </summary>
    static (float x, float w) ColumnX(int width, int column)
    {
        // The usable width after the two outer pads and the two gaps between columns. The players
        // and friends columns take fixed shares of it, and the group column gets the rest.
        float whole = width - Pad - Pad - ColumnGap * 2;
        // For example, a width of 1000 gives whole = 940 and players = floor(291.4) = 291.
        // Flooring keeps the columns on whole pixels.
        float players = MathF.Floor(whole * 0.31f);
        // With the same width, friends = floor(253.8) = 253, and the group column gets 940 - 291 -
        // 253 = 396. It starts at x = 588 and ends at 984, one Pad short of the edge.
        float friends = MathF.Floor(whole * 0.27f);
        return column switch
        {
            0 => (Pad, players),
            1 => (Pad + players + ColumnGap, friends),
            _ => (Pad + players + friends + ColumnGap * 2, whole - players - friends),
        };
    }

    //   DRAWING

    public void Draw(int width, int height, SocialView v)
    {
        // Darkens what lies behind the panel before the panel itself is drawn.
        _w.Dimmer(width, height);

        float top = 40f;
        _w.Ui.Rect(0, top, width, height - top, Widgets.Panel);
        _w.Ui.RectOutline(0, top, width, height - top, 1, Widgets.Border);

        // The count comes from the player list the server sent, so it reads 0 until the first list
        // arrives.
        int online = v.Group.Players.Count;
        _w.Label(Pad, top + 18, 3, "SOCIAL", Widgets.White);
        // The count is made plural unless it is exactly one, so "1 PLAYER ONLINE" but "0 PLAYERS
        // ONLINE". It is green only when someone is listed.
        _w.LabelRight(width - Pad, top + 24, 1,
                      $"{online} PLAYER{(online == 1 ? "" : "S")} ONLINE",
                      online > 0 ? Widgets.GoodText : Widgets.Dim);
        _w.Ui.Rect(Pad, top + 46, width - Pad - Pad, 1, Widgets.Fade(Widgets.Border, 0.8f));

        // The lists stop 44 above the bottom edge. DrawStatus draws its notice in that strip.
        float bottom = height - 44;
        var (px, pw) = ColumnX(width, 0);
        var (fx, fw) = ColumnX(width, 1);
        var (gx, gw) = ColumnX(width, 2);

        // Each column draws independently from the same view. The order matters only for overlap,
        // since tooltips drawn later can sit over earlier columns.
        DrawPlayers(px, top, pw, bottom, v);
        DrawFriends(fx, top, fw, bottom, v);
        DrawGroup(gx, top, gw, bottom, v);

        // The status message is drawn last, so it sits above the columns.
        DrawStatus(width, height, v.Now);
    }

    void DrawPlayers(float x, float top, float w, float bottom, SocialView v)
    {
        RemoteGroup g = v.Group;

        _w.SectionHeading(x, top + HeaderY - ColumnGap, w, $"ONLINE NOW - {g.Players.Count}");

        // This is how many rows fit between the list top and the bottom, and it is never less than
        // one. For example, at height 720 it gives (676 - 130) / 36 = 15.
        int visible = Math.Max(1, (int)((bottom - (top + ListTop)) / RowH));
        // Clamping against the current count means that when the list shrinks, the view moves up
        // instead of showing empty rows. With 20 players and 15 visible, the offset stays between
        // 0 and 5.
        _playersScroll = Math.Clamp(_playersScroll, 0, Math.Max(0, g.Players.Count - visible));

        // An empty list is taken to mean the server has not answered yet, so the scroll track is
        // not drawn either.
        if (g.Players.Count == 0)
        {
            _w.Label(x + Pad - 4, top + ListTop + ColumnGap, 1,
                     "ASKING THE SERVER WHO IS ABOUT...", Widgets.Dim);
            return;
        }

        float rowY = top + ListTop;

        for (int i = _playersScroll; i < Math.Min(g.Players.Count, _playersScroll + visible); i++, rowY += RowH)
        {
            PlayerEntry p = g.Players[i];
            bool self = (p.Flags & PlayerFlags.Self) != 0;
            bool friend = (p.Flags & PlayerFlags.Friend) != 0;
            bool yourGroup = (p.Flags & PlayerFlags.YourGroup) != 0;
            bool grouped = (p.Flags & PlayerFlags.Grouped) != 0;

            // Buttons are placed from this right edge leftward. Each call returns the width it
            // took plus a 6 gap, and that amount is added to used.
            float actions = x + w - 6;
            float used = 0;

            // A player gets no buttons on their own row. The full width then goes to the name and
            // chips.
            if (!self)
            {
                // MuteButton reads IsMuted without a null check, so every call to it is guarded by
                // CanMute.
                if (CanMute)
                    used += MuteButton(actions - used, rowY, p.Name);

                if (!friend)
                    used += ActionButton(actions - used, rowY, 62, "FRIEND",
                                         true, "",
                                         () => Ask(GroupCommandKind.FriendAdd, p.Name),
                                         ("ADD FRIEND", "KEEPS THEM ON YOUR LIST, ONLINE OR NOT."));

                // The reasons are checked in order: already in your group, then in another group,
                // then your group full. The first that applies disables INVITE and becomes the
                // tooltip's explanation; an empty string leaves the button enabled.
                string whyNot = yourGroup ? "ALREADY IN YOUR GROUP"
                              : grouped ? "IN A GROUP ALREADY"
                              : g.Full ? "YOUR GROUP IS FULL"
                              : "";
                // INVITE is always drawn, even when disabled, so that its tooltip can say why it
                // cannot be used.
                used += ActionButton(actions - used, rowY, 62, "INVITE",
                                     whyNot.Length == 0, whyNot,
                                     () => Ask(GroupCommandKind.Invite, p.Name),
                                     ("INVITE TO GROUP", "THEY ARE ASKED, AND MAY JOIN OR DECLINE."),
                                     good: whyNot.Length == 0);
            }

            var chips = new List<(string text, Vector4 tint)>();
            if (self) chips.Add(("YOU", Widgets.Accent));
            if (friend) chips.Add(("FRIEND", Widgets.GoodText));
            // Group chips are not shown on your own row. If a player is both in your group and
            // grouped, only "GROUP" appears.
            if (yourGroup && !self) chips.Add(("GROUP", Widgets.Accent));
            else if (grouped && !self) chips.Add(("IN A GROUP", Widgets.Dim));

            // The room given to the name is what the buttons left, less an 8 margin. Row fits the
            // name and the chips into that room.
            Row(x, rowY, w, w - used - 8, p.Name, p.Level, chips, self,
                _w.Hovered(x, rowY, w, RowH));
        }

        // The track is drawn beside the column, in the gap before the next one, and spans exactly
        // the visible rows.
        _w.ScrollTrack(x + w + 2, top + ListTop, visible * RowH, visible,
                       g.Players.Count, _playersScroll);
    }

    void DrawFriends(float x, float top, float w, float bottom, SocialView v)
    {
        RemoteGroup g = v.Group;

        // The heading shows a cap of 50 friends as fixed text; this screen does not check the cap
        // anywhere.
        _w.SectionHeading(x, top + HeaderY - ColumnGap, w, $"FRIENDS - {g.Friends.Count} OF 50");

        // Another 40 is kept back at the bottom for the two-line hint drawn below the list. At
        // height 720 this gives 14 rows instead of 15.
        int visible = Math.Max(1, (int)((bottom - 40 - (top + ListTop)) / RowH));
        _friendsScroll = Math.Clamp(_friendsScroll, 0, Math.Max(0, g.Friends.Count - visible));

        // The loop and the scroll track still run on an empty list. With no friends they draw no
        // rows and an empty track.
        if (g.Friends.Count == 0)
            _w.Label(x + Pad - 4, top + ListTop + ColumnGap, 1,
                     "NO FRIENDS YET - PRESS FRIEND BESIDE A PLAYER", Widgets.Dim);

        float rowY = top + ListTop;

        for (int i = _friendsScroll; i < Math.Min(g.Friends.Count, _friendsScroll + visible); i++, rowY += RowH)
        {
            FriendInfo f = g.Friends[i];
            // The friend's group flags are taken from the online player list, matched by name
            // without regard to case.
            PlayerEntry entry = g.Players.FirstOrDefault(
                p => string.Equals(p.Name, f.Name, StringComparison.OrdinalIgnoreCase));
            bool yourGroup = (entry.Flags & PlayerFlags.YourGroup) != 0;
            bool grouped = (entry.Flags & PlayerFlags.Grouped) != 0;

            float actions = x + w - 6;
            float used = 0;

            used += ActionButton(actions - used, rowY, HeaderY, "REMOVE",
                                 true, "",
                                 () => Ask(GroupCommandKind.FriendRemove, f.Name),
                                 ("REMOVE FRIEND", "TAKES THEM OFF YOUR LIST."),
                                 danger: true);

            // Offline friends get only REMOVE, since MUTE and INVITE are drawn only when the
            // friend is online.
            if (f.Online && CanMute)
                used += MuteButton(actions - used, rowY, f.Name);

            if (f.Online)
            {
                // These checks follow the same order as in the players column, using the flags of
                // the matching player entry.
                string whyNot = yourGroup ? "ALREADY IN YOUR GROUP"
                              : grouped ? "IN A GROUP ALREADY"
                              : g.Full ? "YOUR GROUP IS FULL"
                              : "";
                used += ActionButton(actions - used, rowY, 62, "INVITE",
                                     whyNot.Length == 0, whyNot,
                                     () => Ask(GroupCommandKind.Invite, f.Name),
                                     ("INVITE TO GROUP", "THEY ARE ASKED, AND MAY JOIN OR DECLINE."),
                                     good: whyNot.Length == 0);
            }

            var chips = new List<(string text, Vector4 tint)>
            {
                f.Online ? ("ONLINE", Widgets.GoodText) : ("OFFLINE", Widgets.Dim),
            };

            // Offline friends have their names dimmed. They are never marked as self, so the
            // accent stripe is not used here.
            Row(x, rowY, w, w - used - 8, f.Name, f.Level, chips, false,
                _w.Hovered(x, rowY, w, RowH), dim: !f.Online);
        }

        _w.ScrollTrack(x + w + 2, top + ListTop, visible * RowH, visible,
                       g.Friends.Count, _friendsScroll);

        // The two hint lines sit inside the 40 kept back from this column's visible rows.
        float footY = bottom - 30;
        _w.Label(x + 4, footY, 1, "TYPE /FRIEND NAME IN CHAT TO ADD", Widgets.Dim);
        _w.Label(x + 4, footY + 12, 1, "SOMEONE WHO IS NOT ONLINE", Widgets.Dim);
    }

    void DrawGroup(float x, float top, float w, float bottom, SocialView v)
    {
        RemoteGroup g = v.Group;
        int n = g.Members.Count;

        _w.SectionHeading(x, top + HeaderY - ColumnGap, w,
                          n == 0 ? "YOUR GROUP" : $"YOUR GROUP - {n} OF 5");

        float rowY = top + ListTop;

        // A pending invite comes first in the column, and the rest of the content moves down by
        // the card's 52 height plus a 10 gap.
        if (g.InviteAt(v.Now) is { } invite)
        {
            _w.Ui.Rect(x, rowY, w, 52, Widgets.Fade(Widgets.Accent, 0.12f));
            _w.Ui.RectOutline(x, rowY, w, 52, 1, Widgets.Accent);
            _w.Label(x + Pad - 4, rowY + 9, 2,
                     invite.From.ToUpperInvariant() + " INVITES YOU", Widgets.White);
            // The seconds are rounded up and floored at zero. For example, 4.2 seconds left shows
            // as 5.
            int secondsLeft = Math.Max(0, (int)Math.Ceiling(invite.ExpiresAt - v.Now));
            _w.Label(x + Pad - 4, rowY + 31, 1,
                     $"{secondsLeft} SECONDS TO ANSWER", Widgets.Dim);
            // JOIN and DECLINE send no name, because the pending invite is itself what they
            // answer.
            _w.Button(x + w - 132, rowY + ColumnGap, GroupRowH, 24, "JOIN",
                      () => Ask(GroupCommandKind.Accept, ""), Widgets.Good);
            _w.Button(x + w - 66, rowY + ColumnGap, GroupRowH, 24, "DECLINE",
                      () => Ask(GroupCommandKind.Decline, ""), Widgets.Danger);
            rowY += 52 + 10;
        }

        // Someone in the group went into a dungeon: JOIN puts you in it.
        foreach (DungeonOffer o in v.Dungeons ?? Array.Empty<DungeonOffer>())
        {
            _w.Ui.Rect(x, rowY, w, 52, Widgets.Fade(Widgets.Good, 0.12f));
            _w.Ui.RectOutline(x, rowY, w, 52, 1, Widgets.Good);
            (int s, string line) = Widgets.Fit(
                "YOUR GROUP IS IN " + o.Dungeon.ToUpperInvariant(),
                w - 24 - HeaderY - 8, 2, 1);
            _w.Label(x + Pad - 4, rowY + 9, s, line, Widgets.White);
            // Offers with an empty From leave out the "WENT IN" part and show only how many are
            // inside.
            string who = o.From.Length > 0 ? o.From.ToUpperInvariant() + " WENT IN - " : "";
            _w.Label(x + Pad - 4, rowY + 31, 1,
                     $"{who}{o.Inside} INSIDE - JOIN THEM", Widgets.Dim);
            _w.Button(x + w - HeaderY, rowY + ColumnGap, GroupRowH, 24, "JOIN",
                      () => DungeonJoin?.Invoke(o.Instance), Widgets.Good);
            _w.Tip(x + w - HeaderY, rowY + ColumnGap, GroupRowH, 24,
                   new("JOIN THEIR DUNGEON",
                       "YOU ARE SET DOWN IN THE FIRST ROOM OF THEIR COPY OF IT. "
                       + "A BOSS FIGHT THAT IS ON KEEPS YOU OUTSIDE ITS DOOR UNTIL IT IS OVER."));
            rowY += 52 + 10;
        }

        // With no members, the panel shows an explanation and the rules and then returns. LEAVE,
        // the quest party controls and the member rows are not drawn.
        if (n == 0)
        {
            _w.Label(x + Pad - 4, rowY + 8, 2, "YOU ARE NOT IN A GROUP", Widgets.Dim);
            _w.Label(x + Pad - 4, rowY + 34, 1,
                     "PRESS INVITE BESIDE A PLAYER. THE GROUP IS MADE WHEN YOU ASK,", Widgets.Dim);
            _w.Label(x + Pad - 4, rowY + 46, 1,
                     "AND HOLDS UP TO FIVE.", Widgets.Dim);
            DrawRules(x, rowY + 86, w);
            return;
        }

        // Whether you lead is worked out once, because it decides whether every other member's row
        // gets KICK and PROMOTE.
        bool imLeader = g.IsLeader(v.SelfNetId);

        foreach (RemoteGroup.Member m in g.Members)
        {
            bool self = m.NetId == v.SelfNetId;
            bool leader = m.NetId == g.LeaderNetId;
            bool hover = _w.Hovered(x, rowY, w, GroupRowH);

            _w.Ui.Rect(x, rowY, w, GroupRowH, hover ? Widgets.AccentWash
                                                     : Widgets.Fade(Widgets.PanelLight, 0.5f));
            // A gold stripe marks the leader's row; all other rows get a faded border stripe.
            _w.Ui.Rect(x, rowY, 3, GroupRowH, leader
                ? new Vector4(0.96f, 0.78f, 0.28f, 1)
                : Widgets.Fade(Widgets.Border, 0.9f));
            _w.Ui.Rect(x, rowY + GroupRowH - 1, w, 1, Widgets.Fade(Widgets.Border, 0.5f));

            float actions = x + w - 6;
            float used = 0;

            // KICK is placed first, so it ends up rightmost, and PROMOTE goes to its left.
            if (imLeader && !self)
            {
                used += ActionButton(actions - used, rowY + 11, 56, "KICK",
                                     true, "",
                                     () => Ask(GroupCommandKind.Kick, m.Name),
                                     ("REMOVE FROM GROUP", "ONLY THE LEADER CAN."),
                                     danger: true);
                used += ActionButton(actions - used, rowY + 11, 82, "PROMOTE",
                                     true, "",
                                     () => Ask(GroupCommandKind.Promote, m.Name),
                                     ("MAKE LEADER", "HANDS THE GROUP TO THEM."));
            }
            if (!self && CanMute)
                used += MuteButton(actions - used, rowY + 11, m.Name);

            (int ns, string nm) = Widgets.Fit(m.Name.ToUpperInvariant(),
                                              w - used - 150, 2, 1);
            _w.Label(x + ColumnGap, rowY + 8, ns, nm, self ? Widgets.Accent : Widgets.White);

            _w.Label(x + ColumnGap + BitmapFont.Measure(nm, ns) + 10, rowY + 11,
                     1, $"LVL {m.Level}", Widgets.Dim);

            if (leader)
            {
                // The leader chip's x repeats the measurements used above, placing it after the
                // name and level with a 10 gap each.
                float lx = x + ColumnGap + BitmapFont.Measure(nm, ns) + 10
                             + BitmapFont.Measure($"LVL {m.Level}", 1) + 10;
                _w.Chip(lx, rowY + 9, "LEADER", new Vector4(0.96f, 0.78f, 0.28f, 1));
            }

            // The health bar, with the number over it. A member's is unknown
            // until their movement has told us their record.
            float barX = x + ColumnGap;
            // The bar shortens to leave room for the buttons, but is never narrower than 60.
            float barW = Math.Max(60f, w - used - 30f);
            float barY = rowY + 34;
            // Only one state shows, in this order: dead, in another phase, then far. Far is only
            // judged for others whose position is known (HasPulse), measured from your own
            // position.
            string state = m.Dead ? "DEAD"
                         : m.OtherPhase ? "ELSEWHERE"
                         : m.HasPulse && !self && GroupRules.IsFar(v.SelfPosition, m.Position) ? "FAR"
                         : "";

            _w.Ui.Rect(barX, barY, barW, 12, new Vector4(0.08f, 0.08f, 0.1f, 0.92f));
            float fraction = m.Fraction;
            // A zero fraction draws no fill. Any state fades the fill to half strength, so dead,
            // elsewhere and far members look greyed.
            if (fraction > 0)
                _w.Ui.Rect(barX + 1, barY + 1, (barW - 2) * fraction, 10,
                           Widgets.Fade(PartyFrames.HealthColour(fraction),
                                        state.Length > 0 ? 0.5f : 0.95f));

            // Health is shown rounded up, so 0.4 of 10 reads "1 / 10". It shows "..." until
            // HasPulse is set.
            string hp = m.HasPulse
                ? $"{(int)MathF.Ceiling(m.Health)} / {(int)MathF.Ceiling(m.MaxHealth)}"
                : "...";
            // A dead member's bar shows "DEAD" in the danger colour in place of the numbers. The
            // other states keep the numbers and get a chip instead.
            _w.LabelCentred(barX + barW * 0.5f, barY + 2, 1,
                            state.Length > 0 && m.Dead ? "DEAD" : hp,
                            m.Dead ? Widgets.DangerText : Widgets.White);

            // The chip is right-aligned inside the bar. It is not drawn for dead members, whose
            // bar text already says so.
            if (state.Length > 0 && !m.Dead)
                _w.Chip(barX + barW - BitmapFont.Measure(state, 1) - ColumnGap, rowY + 9,
                        state, Widgets.WarnText);

            rowY += 62;
        }

        // A group of one is shown as a pending group still waiting on an invite to be answered.
        if (g.Members.Count == 1)
        {
            _w.Label(x + Pad - 4, rowY + 4, 1, "WAITING ON AN ANSWER - THE GROUP STANDS ONCE SOMEONE JOINS", Widgets.Dim);
            rowY += 20;
        }

        // LEAVE on its own row
        _w.Button(x, rowY + 6, 200, 32, "LEAVE GROUP",
                  () => Ask(GroupCommandKind.Leave, ""), Widgets.Danger);

        // The quest party controls appear only when the party state exists and you have a role in
        // it. The host can end the party, and a helper can only leave it.
        if (v.Party is { } q && q.State is { } qs && qs.Role != GqRole.None)
        {
            string line = qs.Role == GqRole.Host
                ? "END THE QUEST'S PARTY" : "LEAVE THE QUEST'S PARTY";

            // The button sits to the right of LEAVE GROUP, sharing its row, and is at most 300
            // wide.
            _w.Button(x + 212, rowY + 6, MathF.Min(w - 212, 300), 32,
                      line, () => QuestLeave?.Invoke(), Widgets.Danger);
            _w.Label(x + 4, rowY + 6 + 32 + 8, 1,
                     qs.Role == GqRole.Host
                         ? "YOU HOST " + qs.Title
                         : "YOU HELP " + qs.Host + " WITH " + qs.Title,
                     Widgets.WarnText);
            rowY += Pad;
        }

        // The rules text follows whatever was drawn last, so its position depends on the invite,
        // the offers, the member count and the quest rows.
        DrawRules(x, rowY + 54, w);
    }

    void DrawRules(float x, float y, float w)
    {
        _w.Ui.Rect(x, y, w, 1, Widgets.Fade(Widgets.Border, 0.6f));
        // These lines only describe the rules. Nothing in this class applies the 200-block range
        // or the five-member cap.
        _w.Label(x + 4, y + 10, 1,
                 "GROUPS OF UP TO FIVE. EVERY MEMBER WITHIN 200 BLOCKS OF A KILL IS PAID ITS FULL",
                 Widgets.Dim);
        _w.Label(x + 4, y + 22, 1,
                 "EXPERIENCE. MEMBERS SEE EACH OTHER ON THE MAP, AND THEIR HEALTH DOWN THE LEFT.",
                 Widgets.Dim);
        _w.Label(x + 4, y + 34, 1,
                 "WHEN THE LEADER LEAVES, THE NEXT TO JOIN LEADS. /G TALKS TO YOUR GROUP.",
                 Widgets.Dim);
    }

    //   BUTTONS THAT ACT ON A ROW

    void Ask(GroupCommandKind kind, string name) => Command?.Invoke(kind, name);

    float ActionButton(float right, float y, float w, string label,
                       bool enabled, string whyNot, Action action,
                       (string title, string body) tip = default,
                       bool good = false, bool danger = false)
    {
        // The button's right edge is at right, and it sits 6 below the row top so that it is
        // centred in a 36 row.
        float bx = right - w, by = y + 6;

        // Danger styling wins over good, and with neither set the button is drawn in the default
        // style.
        _w.Button(bx, by, w, 24, label, action,
                  danger ? Widgets.Danger : (good ? Widgets.Good : null),
                  enabled);

        // A default tip tuple has a null title, and then no tooltip is drawn. A disabled button's
        // tooltip carries whyNot as its explanation.
        if (tip.title != null)
            _w.Tip(bx, by, w, 24,
                   new(tip.title, tip.body, "", whyNot),
                   dead: !enabled);

        // The extra 6 is the gap before the next button to the left. Callers add the result to
        // their used total.
        return w + 6;
    }

    float MuteButton(float right, float y, string name)
    {
        // This is read on every draw, so the label follows the hook's current answer. It is only
        // reached when CanMute holds.
        bool muted = IsMuted!(name);
        const float w = 56;

        // UNMUTE is wider than MUTE, so the buttons to its left shift when the state changes.
        return ActionButton(right, y, muted ? 74 : w, muted ? "UNMUTE" : "MUTE",
                            true, "", () => ToggleMute!(name),
                            (muted ? "UNMUTE" : "MUTE VOICE",
                             muted ? "YOU HEAR THEM AGAIN."
                                   : "YOU WILL NOT HEAR THEM TALK. KEPT ON THIS MACHINE."));
    }

    void Row(float x, float y, float width, float nameRoom,
             string name, int level, List<(string text, Vector4 tint)> chips,
             bool self, bool hover, bool dim = false)
    {
        _w.Ui.Rect(x, y, width, RowH, hover ? Widgets.AccentWash
                                            : Widgets.Fade(Widgets.PanelLight, 0.35f));
        _w.Ui.Rect(x, y, 3, RowH, self ? Widgets.Accent
                                       : Widgets.Fade(Widgets.Border, 0.9f));
        _w.Ui.Rect(x, y + RowH - 1, width, 1, Widgets.Fade(Widgets.Border, 0.5f));

        string up = name.ToUpperInvariant();
        // Each chip is counted at its text width plus 18 for its padding and spacing.
        float chipRoom = chips.Sum(c => BitmapFont.Measure(c.text, 1) + 18);
        (int s, string nm) = Widgets.Fit(up, Math.Max(40, nameRoom - 64 - chipRoom), 2, 1);

        var nameTint = dim ? Widgets.Fade(Widgets.Dim, 0.9f)
                     : self ? Widgets.Accent : Widgets.White;
        // The name is centred vertically from its scale. For example, at scale 2 the top is (36 -
        // 14) / 2 = 11 below the row.
        _w.Label(x + ColumnGap, y + (RowH - s * 7) * 0.5f, s, nm, nameTint);

        float cx = x + ColumnGap + BitmapFont.Measure(nm, s) + 8;
        _w.Label(cx, y + 14, 1, $"LVL {level}", Widgets.Dim);
        cx += BitmapFont.Measure($"LVL {level}", 1) + 8;

        foreach (var c in chips)
        {
            // A chip that would run past the name room is dropped, and so are all chips after it,
            // so they never overlap the buttons.
            if (cx + BitmapFont.Measure(c.text, 1) + 12 > x + nameRoom) break;
            cx += _w.Chip(cx, y + 11, c.text, c.tint) + 4;
        }
    }

    void DrawStatus(int width, int height, double now)
    {
        double age = now - _statusAt;
        // Empty text, or text older than 8 seconds, is not drawn.
        if (_status.Length == 0 || age > 8) return;

        // Holds, then dissolves over its last two seconds.
        float alpha = age > 6 ? (float)Math.Clamp((8 - age) / 2, 0, 1) : 1f;
        float w = width - Pad - Pad;

        ForgeChrome.Notice(_w, Pad, height - 34, w, _status, alpha, _statusBad);
    }

    /// <summary>
    /// Hooks from whoever owns this client. Null when there is no voice
    /// system to hang them on, and the mute buttons go with them.
    /// </summary>
    public Func<string, bool>? IsMuted { get; set; }
    /// <summary>
    /// Called with the player's name when the mute button is pressed. The new state shows on the
    /// next draw through IsMuted.
    /// </summary>
    public Action<string>? ToggleMute { get; set; }

    /// <summary>
    /// Both hooks must be set. If either is missing, no mute buttons are drawn anywhere.
    /// </summary>
    bool CanMute => IsMuted != null && ToggleMute != null;
}
