using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The vehicle messages and their limits.</summary>
public static class VehMsg
{
    public const Msg Appeared = Msg.VehicleAppeared;
    public const Msg Gone = Msg.VehicleGone;
    public const Msg State = Msg.VehicleState;
    public const Msg Design = Msg.VehicleDesign;
    public const Msg Request = Msg.VehicleRequest;
    public const Msg Answer = Msg.VehicleAnswer;
    public const Msg DesignAsk = Msg.VehicleDesignAsk;
    public const Msg RideState = Msg.VehicleRideState;
    /// <summary>
    /// Handles treats every byte from the first vehicle message through 79 as a vehicle message,
    /// including ids with no constant here.
    /// </summary>
    public const byte First = (byte)Appeared, Last = 79;

    public const int MaxText = 96;
    public const int MaxDesignBytes = 786432;
    /// <summary>The most poses one <see cref="State"/> datagram may carry.</summary>
    public const int MaxPoses = 24;

    public const float EnterRadius = 512f;
    /// <summary>
    /// The leave radius is larger than the enter radius, so a vehicle at the boundary does not
    /// flicker in and out; the gap is 25.6 units, a twentieth of 512.
    /// </summary>
    public const float LeaveRadius = 537.6f;
    public const double RequestGap = 0.25;

    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    /// <summary>
    /// Request and DesignAsk are left out because they travel from client to host.
    /// </summary>
    public static bool ForClient(Msg msg) => msg is Appeared or Gone or State or Design or Answer or RideState;
}

/// <summary>
/// A vehicle appearing in the town: its id, design, kind, owner, flags and where it stands.
/// Pitch and motion follow in <see cref="VehiclePose"/>.
/// </summary>
public struct VehicleAppeared
{
    /// <summary>The id the vehicle is named by in every later message, until
    /// <see cref="VehicleGone"/> retires it.</summary>
    public int NetId;

    /// <summary>Which design to build.</summary>
    public string Design;
    public VehicleKind Kind;
    public string Owner;
    public VehicleFlags Flags;
    public Vector3 Position;
    /// <summary>Yaw, in radians.</summary>
    public float Facing;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.Appeared);
        w.Put(NetId);
        w.Put(Design ?? "");
        w.Put((byte)Kind);
        w.Put(Owner ?? "");
        w.Put((byte)Flags);
        NetVectors.PutVector(w, Position);
        w.Put(Facing);
    }

    public static VehicleAppeared Read(NetDataReader r) => new()
    {
        NetId = r.GetInt(),
        Design = r.GetString(VehMsg.MaxText),
        Kind = KindOf(r.GetByte()),
        Owner = r.GetString(VehMsg.MaxText),
        Flags = (VehicleFlags)r.GetByte(),
        Position = NetVectors.GetVector(r),
        Facing = r.GetFloat(),
    };

    // A kind this build does not know falls back to a car rather than failing the packet.
    private static VehicleKind KindOf(byte kind)
        => Enum.IsDefined(typeof(VehicleKind), (VehicleKind)kind) ? (VehicleKind)kind : VehicleKind.Car;
}

/// <summary>
/// A vehicle moving through the town: where it is, which way it faces, its pitch, speed,
/// throttle and flags.
/// </summary>
public struct VehiclePose
{
    public int NetId;
    public Vector3 Position;
    public float Facing;
    public float Pitch;
    /// <summary>Units per second, along the heading; negative in reverse.</summary>
    public float Speed;
    public float Throttle;
    public VehicleFlags Flags;

    // One sbyte each for speed and pitch, quantised across these ranges.
    public const float SpeedRange = 40f;

    public const float PitchRange = 1.25f;

    /// <summary>
    /// The fixed pose size is used to fit poses into a datagram; it must change whenever Write's
    /// fields do.
    /// </summary>
    public const int Bytes = 32;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(NetId);
        NetVectors.PutVector(w, Position);
        w.Put(Facing);
        // Pitch and speed each lose precision to one signed byte; a value beyond its range cannot
        // be told apart from the range's end after the trip.
        w.Put(NetQuant.Signed(Pitch, PitchRange));
        w.Put(NetQuant.Signed(Speed, SpeedRange));
        w.Put(NetQuant.Unit(Throttle));
        w.Put((byte)Flags);
    }

    public static VehiclePose Read(NetDataReader r) => new()
    {
        NetId = r.GetInt(),
        Position = NetVectors.GetVector(r),
        Facing = r.GetFloat(),
        Pitch = NetQuant.Signed(r.GetSByte(), PitchRange),
        Speed = NetQuant.Signed(r.GetSByte(), SpeedRange),
        Throttle = NetQuant.Unit(r.GetByte()),
        Flags = (VehicleFlags)r.GetByte(),
    };
}

public struct VehicleGone
{
    public int NetId;
    public VehicleGoneReason Reason;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.Gone);
        w.Put(NetId);
        w.Put((byte)Reason);
    }

    public static VehicleGone Read(NetDataReader r) => new()
    {
        NetId = r.GetInt(),
        Reason = (VehicleGoneReason)r.GetByte(),
    };
}

public static class VehicleStateMsg
{
    /// <summary>One <see cref="VehMsg.State"/> datagram for
    /// <c>poses[start..start+count)</c>. <c>count</c> must be at
    /// most <see cref="VehMsg.MaxPoses"/>.</summary>
    public static void Write(NetDataWriter w, IReadOnlyList<VehiclePose> poses, int start, int count)
    {
        w.Put((byte)VehMsg.State);
        // Count is cast to a byte with no check, so the caller must keep it within MaxPoses; a
        // larger value would wrap and the reader would stop early.
        w.Put((byte)count);
        for (int i = 0; i < count; i++) poses[start + i].Write(w);
    }

    public static List<VehiclePose> Read(NetDataReader r)
    {
        // The reader trusts no count above MaxPoses, whatever the byte says.
        int count = Math.Min((int)r.GetByte(), VehMsg.MaxPoses);
        var list = new List<VehiclePose>(count);
        for (int i = 0; i < count; i++)
        {
            // The pose is always read, even when dropped, so later poses in the datagram stay
            // aligned.
            var pose = VehiclePose.Read(r);
            // A pose whose floats are not finite cannot be legitimate, and placing one
            // would put the vehicle at NaN in the client's world.
            if (float.IsFinite(pose.Position.X) && float.IsFinite(pose.Position.Y) && float.IsFinite(pose.Position.Z) && float.IsFinite(pose.Facing))
                list.Add(pose);
        }
        return list;
    }
}

/// <summary>
/// One design's packed bytes, limited to <see cref="VehMsg.MaxDesignBytes"/> on reading.
/// </summary>
public struct VehicleDesignMsg
{
    public string Id;
    public byte[] Packed;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.Design);
        w.Put(Id ?? "");
        // Null packed data goes out as an empty blob.
        NetVectors.PutBlob(w, Packed ?? Array.Empty<byte>());
    }

    public static VehicleDesignMsg Read(NetDataReader r) => new()
    {
        Id = r.GetString(VehMsg.MaxText),
        Packed = NetVectors.GetBlob(r, VehMsg.MaxDesignBytes),
    };
}

public struct VehicleRequest
{
    public uint Seq;
    public VehicleAsk Kind;
    public int NetId;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.Request);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(NetId);
    }

    public static VehicleRequest Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(),
        Kind = (VehicleAsk)r.GetByte(),
        NetId = r.GetInt(),
    };
}

public struct VehicleAnswer
{
    public uint Seq;
    public VehicleAnswerKind Kind;
    public int NetId;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.Answer);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(NetId);
        w.Put(Line ?? "");
    }

    public static VehicleAnswer Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(),
        Kind = (VehicleAnswerKind)r.GetByte(),
        NetId = r.GetInt(),
        Line = r.GetString(VehMsg.MaxText),
    };
}

/// <summary>The driver's own speed and pitch coming back at them, echoing the
/// <see cref="AckSeq"/> of the input it answers.</summary>
public struct VehicleRideState
{
    public uint AckSeq;
    public float Speed;
    public float Pitch;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.RideState);
        w.Put(AckSeq);
        // Speed and pitch go out as full floats here, unlike the quantised bytes in VehiclePose.
        w.Put(Speed);
        w.Put(Pitch);
    }

    public static VehicleRideState Read(NetDataReader r) => new()
    {
        AckSeq = r.GetUInt(),
        Speed = r.GetFloat(),
        Pitch = r.GetFloat(),
    };
}

public struct VehicleDesignAsk
{
    public string Id;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)VehMsg.DesignAsk);
        w.Put(Id ?? "");
    }

    public static VehicleDesignAsk Read(NetDataReader r) => new()
    {
        Id = r.GetString(VehMsg.MaxText),
    };
}
