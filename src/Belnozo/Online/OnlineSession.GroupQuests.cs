/*
 * Sends group quest asks and commands, and the host's own pose, mobs, strikes and walls. Reliable
 * traffic goes through SendControl. The host pose and mob poses go through SendMotion, which sends
 * them sequenced on channel 1. If the SentForChecks hook is set, SendMotion hands the bytes to
 * that hook instead of the network. Every sender does nothing unless the session is joined.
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
    // Group quests

    public bool AskParty(string quest)
    {
        if (Now != Phase.Joined) return false;
        // A null quest is sent as an empty string, so the writer never gets null.
        SendControl(w => new GqAsk { Quest = quest ?? "" }.Write(w));
        return true;
    }

    public bool PartyCommand(GqCommandKind kind, int netId = 0)
    {
        if (Now != Phase.Joined) return false;
        SendControl(w => new GqCommand { Kind = kind, NetId = netId }.Write(w));
        return true;
    }

    public void SendHostPose(ushort seq, RemotePose pose)
    {
        if (Now != Phase.Joined) return;
        SendMotion(w => new GqHostPose { Seq = seq, Pose = pose }.Write(w));
    }

    public void SendHostMobs(GqHostMobs mobs)
    {
        if (Now != Phase.Joined) return;
        // Mob poses go sequenced on the motion channel, where the newest counts; other mob
        // words go reliably in order.
        if (mobs.Kind == GqMobsKind.Poses) SendMotion(mobs.Write);
        else SendControl(mobs.Write);
    }

    public void SendHostStrike(GqHostStrike strike)
    {
        if (Now != Phase.Joined) return;
        SendControl(strike.Write);
    }

    public void SendHostWalls(GqHostWalls walls)
    {
        if (Now != Phase.Joined) return;
        SendControl(walls.Write);
    }

    private void SendMotion(Action<NetDataWriter> write)
    {
        var checking = SentForChecks;
        if (checking != null)
        {
            // With the hook set, the peer and phase checks below are skipped entirely and nothing
            // reaches the network.
            _writer.Reset(); write(_writer); checking(_writer.CopyData()); return;
        }
        // Without a peer, or once the session has failed or closed, the motion is dropped
        // silently.
        if (_peer == null || Now is Phase.Failed or Phase.Closed) return;
        // The writer is reset before every write so no bytes from an earlier message are sent
        // again.
        _writer.Reset();
        write(_writer);
        // Motion shares channel 1 and is sequenced, so stale poses are dropped.
        _peer.Send(_writer, 1, DeliveryMethod.Sequenced);
    }
}
