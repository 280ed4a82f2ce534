/*
 * Holds the session's opening message and the per-tick input frame. Welcome carries type byte 1,
 * and Read starts after it. InputFrame has no type byte of its own, because InputBundle writes the
 * type and count before the frames. Each Read takes its fields in exactly the order Write puts
 * them.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The first message on the reliable control stream.</summary>
public struct Welcome
{
    public int NetId;
    public string Name;
    public int Seed;
    public int Epoch;
    public float TimeOfDay;
    public float DayLength;
    public bool IsNew;
    public Vector3 Feet;
    public float Facing;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)1);
        w.Put(NetId);
        w.Put(Name);
        w.Put(Seed);
        w.Put(Epoch);
        w.Put(TimeOfDay);
        w.Put(DayLength);
        w.Put(IsNew);
        w.PutVector(Feet);
        w.Put(Facing);
    }

    public static Welcome Read(NetDataReader r) => new()
    {
        NetId = r.GetInt(),
        Name = r.GetString(),
        Seed = r.GetInt(),
        Epoch = r.GetInt(),
        TimeOfDay = r.GetFloat(),
        DayLength = r.GetFloat(),
        IsNew = r.GetBool(),
        Feet = r.GetVector(),
        Facing = r.GetFloat(),
    };
}

/// <summary>One tick of input.</summary>
public struct InputFrame
{
    public uint Seq;
    public float Dt;
    public Vector3 Wish;
    public InputFlags Flags;
    public float FaceYaw;
    public float Pitch;
    public CombatKeys Keys;
    /// <summary>The client's selected slot.</summary>
    public byte Slot;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(Seq);
        w.Put(Dt);
        w.PutVector(Wish);
        // Flags and Keys go as 16 bits each, so only their low sixteen bits survive.
        w.Put((ushort)Flags);
        w.Put(FaceYaw);
        w.Put(Pitch);
        w.Put((ushort)Keys);
        // The slot is a single byte, so it carries values from 0 to 255.
        w.Put(Slot);
    }

    public static InputFrame Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(),
        Dt = r.GetFloat(),
        Wish = r.GetVector(),
        Flags = (InputFlags)r.GetUShort(),
        FaceYaw = r.GetFloat(),
        Pitch = r.GetFloat(),
        Keys = (CombatKeys)r.GetUShort(),
        Slot = r.GetByte(),
    };
}
