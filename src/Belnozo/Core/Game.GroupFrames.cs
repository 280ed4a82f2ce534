using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ==== The group's panel + map layer =========

    // Who gets a frame, and what it shows - a pure read of the group and the remote
    // layer, with the speaking mark from the voice chat.
    private void DrawPartyFrames(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay) return;
        if (_online is not { } session) return;
        // With no group formed, not even the player's own frame is drawn.
        if (!session.Group.Formed) return;
        var rows = PartyFrames.Rows(session.Group, session.SelfNetId, _player.Position,
            id => _voice.IsSpeaking(id),
            netId => _remotes.Get(netId) is { Visible: true } remote ? remote.Feet : null);
        PartyFrames.Draw(_ui, uiWidth, uiHeight, rows);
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

    // Your group, for the map's layer: everyone but yourself with a pulse. The
    // colour is the state (DEAD, ELSEWHERE, GROUP); the spot is the visible remote's
    // feet, or else the member's last known position.
    private List<MapMate> MapMates(OnlineSession session)
    {
        var marks = new List<MapMate>();
        foreach (var member in session.Group.Members)
        {
            // Members with no pulse and the player themselves get no mark on the map.
            if (member.NetId == session.SelfNetId || !member.HasPulse) continue;
            Vector3 spot = _remotes.Get(member.NetId) is { Visible: true } seen ? seen.Feet : member.Position;
            // Floor rather than a cast, so negative coordinates round down: -0.5 becomes -1, not
            // 0.
            marks.Add(new MapMate((int)MathF.Floor(spot.X), (int)MathF.Floor(spot.Z),
                member.Name.ToUpperInvariant(), member.Dead ? "DEAD" : member.OtherPhase ? "ELSEWHERE" : "GROUP"));
        }
        return marks;
    }
}
