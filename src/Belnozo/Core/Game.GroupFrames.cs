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
