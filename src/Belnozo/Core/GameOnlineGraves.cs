using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The graves online: the stones the server tells, drawn, offered and looted through the session.
public sealed partial class Game
{
    /// <summary>The company's graves within reach of drawing.</summary>
    private IEnumerable<(string, Vector3, bool, int)> OnlineGraveProps()
    {
        if (_online is not { } session) return Array.Empty<(string, Vector3, bool, int)>();
        return session.Graves.Props(_player.Position, 256f);
    }

    private string? OnlineGravePrompt() =>
        _player.IsAlive && !InStoryPhase && _online?.Graves.InReach(_player.Position) is not null ? "LOOT GRAVE  E" : null;

    /// <summary>Ask the host to loot the grave in reach; the loot arrives with its answer.</summary>
    private bool LootOnlineGrave()
    {
        if (!_player.IsAlive || InStoryPhase || _online is not { } session) return false;
        if (session.Graves.InReach(_player.Position) is not { } grave) return false;
        session.SendGraveLoot(grave.Id);
        return true;
    }

    private List<(int, int)> OnlineGraveMarks() => _online?.Graves.Marks() ?? new List<(int, int)>();

    /// <summary>The host's answers to grave looting: its line, and a creak when it opened.</summary>
    private void TickOnlineGraves(OnlineSession session)
    {
        while (session.GraveResults.TryDequeue(out var result))
        {
            if (result.Line.Length > 0) Told(result.Line);
            // Only the default outcome plays the creak, since that is when the grave opened.
            if (result.Outcome == default) Sfx.Play("door_open", 0.6f, 1f);
        }
    }
}
