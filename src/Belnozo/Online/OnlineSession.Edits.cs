/*
 * Sends dungeon, door, gather, NPC door and unstuck messages over the control path. The returned
 * bool only tells the caller whether a message was handed to SendControl. Nothing here waits for
 * or reads the server's reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public sealed partial class OnlineSession
{
    // Dungeons and world edits

    public bool SendDungeon(DungeonAsk kind, int instance = 0, int x = 0, int z = 0)
    {
        // Dungeon commands need only a joined session; the edit book is not asked.
        if (Now != Phase.Joined) return false;
        SendControl(w => new DungeonCommand { Kind = kind, Instance = instance, X = x, Z = z }.Write(w));
        return true;
    }

    public bool SendUseDoor(int x, int y, int z)
    {
        // Door, gather and unstuck requests are sent only when the edit book lets one begin.
        if (Now != Phase.Joined || !Edits.TryBegin(EditRequest.Door, ClockNow)) return false;
        SendControl(w => new UseDoorRequest { X = x, Y = y, Z = z }.Write(w));
        return true;
    }

    public bool SendGather(GatherKind kind, int x, int y, int z)
    {
        if (Now != Phase.Joined || !Edits.TryBegin(EditRequest.Gather, ClockNow)) return false;
        SendControl(w => new GatherRequest { Kind = kind, X = x, Y = y, Z = z }.Write(w));
        return true;
    }

    public bool SendNpcDoor(NpcDoorRequest request)
    {
        // NPC door requests skip the edit book and are written as the caller built them.
        if (Now != Phase.Joined) return false;
        SendControl(w => request.Write(w));
        return true;
    }

    public bool SendUnstuck()
    {
        if (Now != Phase.Joined || !Edits.TryBegin(EditRequest.Unstuck, ClockNow)) return false;
        // Unstuck carries nothing but its message id byte.
        SendControl(w => w.Put((byte)Msg.Unstuck));
        return true;
    }
}
