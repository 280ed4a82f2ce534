/*
 * Defines the per-tick snapshot a client receives, along with the player poses and arrival
 * messages inside it. Snapshot.Write puts type byte 6, then this client's tick, acknowledged
 * sequence, feet, velocity and health, then a count and each RemotePose, and Read takes the same
 * fields after the type byte. Unlike creature poses, player poses go as full floats, and each
 * pose's flag byte decides which optional blocks follow, so Write and Read must keep the same
 * order.
 */
using System.Collections.Generic;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>One other player's pose. The combat, riding and spin parts travel only when their
/// <see cref="PoseFlags"/> bit is set.</summary>
public struct RemotePose
{
    public int NetId;
    public Vector3 Position;
    public float Facing;
    public float Lean;
    public float WalkPhase;
    public float WalkIntensity;
    public float SprintBlend;
    public float Sidestep;
    public string Clip;
    public float ClipTime;
    public float SwimLie;
    public float SwimStroke;
    public float SwimEffort;
    public PoseFlags Flags;
    public RemoteCombat Combat;

    public byte RideSeat;
    public float RidePitch;
    public int RideVehicle;

    public byte SpinTurns;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(NetId);
        w.PutVector(Position);
        w.Put(Facing);
        w.Put(Lean);
        w.Put(WalkPhase);
        w.Put(WalkIntensity);
        w.Put(SprintBlend);
        w.Put(Sidestep);
        w.Put(Clip ?? "");
        w.Put(ClipTime);
        w.Put(SwimLie);
        w.Put(SwimStroke);
        w.Put(SwimEffort);
        // Flags travel as one byte, so only the low eight bits of PoseFlags reach the other end.
        w.Put((byte)Flags);
        if ((Flags & PoseFlags.Fighting) != 0) Combat.Write(w);
        if ((Flags & PoseFlags.Riding) != 0)
        {
            w.Put(RideSeat);
            w.Put(RidePitch);
            w.Put(RideVehicle);
        }
        if ((Flags & PoseFlags.Spinning) != 0) w.Put(SpinTurns);
    }

    public static RemotePose Read(NetDataReader r)
    {
        var pose = new RemotePose
        {
            NetId = r.GetInt(),
            Position = r.GetVector(),
            Facing = r.GetFloat(),
            Lean = r.GetFloat(),
            WalkPhase = r.GetFloat(),
            WalkIntensity = r.GetFloat(),
            SprintBlend = r.GetFloat(),
            Sidestep = r.GetFloat(),
            Clip = r.GetString(),
            ClipTime = r.GetFloat(),
            SwimLie = r.GetFloat(),
            SwimStroke = r.GetFloat(),
            SwimEffort = r.GetFloat(),
            Flags = (PoseFlags)r.GetByte(),
        };
        // Each optional block is read only when its bit is set, in the same combat, riding and
        // spin order that Write uses, and the fields of a missing block stay at their defaults.
        if ((pose.Flags & PoseFlags.Fighting) != 0) pose.Combat = RemoteCombat.Read(r);
        if ((pose.Flags & PoseFlags.Riding) != 0)
        {
            pose.RideSeat = r.GetByte();
            pose.RidePitch = r.GetFloat();
            pose.RideVehicle = r.GetInt();
        }
        if ((pose.Flags & PoseFlags.Spinning) != 0) pose.SpinTurns = r.GetByte();
        return pose;
    }
}

/// <summary>This client's state as of a tick, plus the poses of other players.</summary>
public struct Snapshot
{
    public uint Tick;
    public uint AckSeq;
    public Vector3 Feet;
    public Vector3 Velocity;
    public float Health;
    public List<RemotePose> Others;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)6);
        w.Put(Tick);
        w.Put(AckSeq);
        w.PutVector(Feet);
        w.PutVector(Velocity);
        w.Put(Health);
        // The count travels as a ushort, so Read allocates at most 65535 entries up front.
        w.Put((ushort)Others.Count);
        foreach (var pose in Others) pose.Write(w);
    }

    public static Snapshot Read(NetDataReader r)
    {
        var snapshot = new Snapshot
        {
            Tick = r.GetUInt(),
            AckSeq = r.GetUInt(),
            Feet = r.GetVector(),
            Velocity = r.GetVector(),
            Health = r.GetFloat(),
        };
        int count = r.GetUShort();
        snapshot.Others = new List<RemotePose>(count);
        for (int i = 0; i < count; i++) snapshot.Others.Add(RemotePose.Read(r));
        return snapshot;
    }
}

/// <summary>A player entering view.</summary>
public struct PlayerAppeared
{
    public int NetId;
    public string Name;
    public int Level;
    /// <summary>The player's look and gear as packed blobs; a missing one goes out empty.</summary>
    public byte[] Look;
    public byte[] Gear;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)3);
        w.Put(NetId);
        w.Put(Name);
        w.Put(Level);
        // GetBlob always returns a new array, so Read gives an empty array rather than null for a
        // missing look or gear.
        w.PutBlob(Look ?? []);
        w.PutBlob(Gear ?? []);
    }

    public static PlayerAppeared Read(NetDataReader r) => new()
    {
        NetId = r.GetInt(),
        Name = r.GetString(),
        Level = r.GetInt(),
        Look = r.GetBlob(),
        Gear = r.GetBlob(),
    };
}
