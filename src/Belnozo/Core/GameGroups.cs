using System;
using Belnozo.Online;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ==== The player group - making one, the panels, the map's questmates ====

    private void InitGroups()
    {
        _social = new SocialScreen(_widgets);
        // Every group command, from the tab or from chat, goes through the same SendGroup call,
        // and both do nothing while offline.
        _social.Command += (kind, name) => _online?.SendGroup(kind, name);
        _social.QuestLeave += () => _online?.PartyCommand(GqCommandKind.Leave);
        _social.DungeonJoin += JoinDungeonFromTab;
        _social.IsMuted = name => _voice.IsMuted(name);
        _social.ToggleMute = name => _voice.ToggleMute(name);
        // The chat's social commands send the same note the Social tab's button sends.
        _chat.SocialAsked += (kind, name) => _online?.SendGroup(kind, name);
    }

    // Toggles the Social tab - from the open world or another player tab only.
    private void ToggleSocial()
    {
        if (!Online || !OnlineInPlay) return;
        if (_screen == Screen.Social) { CloseScreen(); return; }
        // From any other screen the key does nothing, so the tab never stacks on top of a menu or
        // a story screen.
        if (_screen == Screen.None || IsPlayerTab(_screen)) OpenScreen(Screen.Social);
    }

    // The title menu's door to the same tab.
    private void OpenSocialFromMenu()
    {
        if (!Online || !OnlineInPlay || StoryHoldsControls) return;
        OpenScreen(Screen.Social);
    }

    // Fresh tab, fresh ask - the first visit asks at once.
    private void OpenedSocial()
    {
        _social.Reset();
        // Negative infinity makes now minus the last ask pass the four-second check at once, so
        // the first tick asks for the player list.
        _socialAskedAt = double.NegativeInfinity;
    }

    private SocialView SocialViewNow()
    {
        // Only reached through DrawSocial after it has checked that _online is not null.
        var session = _online!;
        return new SocialView(session.Group, session.SelfNetId,
            session.Welcome?.Name ?? session.SignIn.Name, session.ClockNow, _player.Position,
            // The learner group quest, for the tab's PARTY row.
            session.Party,
            // The dungeons open to join - only from outside one.
            _dungeons.Inside == null && _copy == null ? session.Dungeons.Joinable() : null);
    }

    private void DrawSocial(int uiWidth, int uiHeight)
    {
        if (_online == null) { _widgets.Dimmer(uiWidth, uiHeight); return; }
        _social.Draw(uiWidth, uiHeight, SocialViewNow());
    }

    // The wheel scrolls the tab, at the UI's scale.
    private void ScrollSocial(float wheel)
    {
        var fb = _window!.FramebufferSize;
        // The framebuffer width is divided by the UI scale and clamped to 1, so the scroll hit
        // test works in UI units; for example 1920 wide at scale 2 gives 960.
        int uiWidth = Math.Max(1, (int)(fb.X / UiScaleFor(fb)));
        _social.OnScroll(wheel, _widgets.Mouse.X, uiWidth);
    }

    // ===================== One tick's group reading ==================

    private void TickGroups(OnlineSession session, float dt)
    {
        RemoteGroup group = session.Group;
        double now = session.ClockNow;
        // An invite from a blocked player is declined the instant it is seen.
        group.IsBlocked ??= name => _chat.Blocks.Contains(name);
        while (group.TakeBlockedInvite()) session.DeclineInvite();

        bool formedNow = group.Formed;
        // The notice is shown only when the group really ends and the chat actually leaves the
        // group channel.
        if (_groupWasFormed && !formedNow && _chat.LeaveGroupChannel())
            _chat.Notice("YOUR GROUP IS GONE - THE BOX IS BACK ON WORLD");
        _groupWasFormed = formedNow;

        // Every queued note is drained each tick, so none is carried over to the next one.
        while (group.TakeNote(out var note))
        {
            _chat.Notice(note.Text);
            _social.Say(note.Text, note.Kind == GroupNoteKind.Refused, now);
            // And told where the game happens.
            if (WorldInPlay) Told(note.Text);
        }

        if (group.InviteAt(now) is { } open)
        {
            // Comparing the invite object means each invitation is told once; a new invite object
            // is told again.
            if (_inviteTold != open && OnlineInPlay)
            {
                _inviteTold = open;
                Audio.Sfx.Play("level_up", 0.5f, 1f);
                Told($"{open.From.ToUpperInvariant()} INVITES YOU TO A GROUP - Y JOINS - N DECLINES");
            }
        }
        else _inviteTold = null;

        // The player list, every four seconds while the Social tab is open.
        if (_screen == Screen.Social && now - _socialAskedAt >= 4.0)
        { _socialAskedAt = now; session.ListPlayers(); }

        // The full map's GROUP layer: only while the map is OPEN.
        if (_screen == Screen.Map)
            _map.Mates = MapMates(session);
    }
}
