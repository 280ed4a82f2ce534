/*
 * Packs creature poses into a compact wire form and unpacks them. NetQuant turns each animation
 * value into a byte, signed byte or two-byte angle, while the id, feet and health go as full
 * values. Write and Read walk the fields in the same order, and two flag bits decide whether the
 * clip block and the previous-swing block follow, so the writer derives those bits from the data
 * itself.
 */
using System;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>A wild creature's pose on the wire, packed like <see cref="RemotePose"/>: angles into two
/// bytes, blends and swings into one. The clip and its time travel only when there is a clip, the
/// previous swing only while a lead is running; the flags for both are set here.</summary>
public struct MobPose
{
    public int NetId;
    public Vector3 Feet;
    public float Facing;
    public byte State;
    public MobPoseFlags Flags;
    public float WalkPhase, WalkIntensity, Sidestep, SprintBlend;
    public float Windup, Recover;
    public byte SwingSet, SwingBlow, Run;
    public float AimPitch, AimBlend, FireRecoil, OffFireRecoil, ThrowProgress, Reload, Stance;
    public float HitFlash, Air;
    public float Health;
    public string Clip;
    public float ClipTime;
    public byte LastSet, LastBlow;
    public float LastProgress;
    public float LeadFraction, LeadSeconds;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(NetId);
        NetVectors.PutVector(w, Feet);
        w.Put(NetQuant.Angle(Facing));
        w.Put(State);
        // The bits in 0x30 are cleared from the caller's flags before Clip and Leading are set
        // from the data, so the reader's branches below match exactly what gets written.
        var flags = Flags & ~(MobPoseFlags)0x30;
        bool has_clip = !string.IsNullOrEmpty(Clip);
        bool has_past = LeadSeconds > 0f;
        if (has_clip) flags |= MobPoseFlags.Clip;
        if (has_past) flags |= MobPoseFlags.Leading;
        w.Put((ushort)flags);
        w.Put(NetQuant.Angle(WalkPhase));
        // Intensity is divided by WalkMax into the unit range. For example, 0.75 becomes 0.5, then
        // byte 128, which reads back as 128/255*1.5, about 0.753, and anything above 1.5 comes
        // back as 1.5.
        w.Put(NetQuant.Unit(WalkIntensity / WalkMax));
        w.Put(NetQuant.Signed(Sidestep, SidestepRange));
        w.Put(NetQuant.Unit(SprintBlend));
        w.Put(NetQuant.Unit(Windup));
        w.Put(NetQuant.Unit(Recover));
        w.Put(SwingSet);
        w.Put(SwingBlow);
        w.Put(Run);
        w.Put(NetQuant.Signed(AimPitch, PitchRange));
        w.Put(NetQuant.Unit(AimBlend));
        w.Put(NetQuant.Unit(FireRecoil));
        w.Put(NetQuant.Unit(OffFireRecoil));
        w.Put(NetQuant.Unit(ThrowProgress));
        w.Put(NetQuant.Unit(Reload));
        w.Put(NetQuant.Unit(Stance));
        w.Put(NetQuant.Unit(HitFlash));
        w.Put(NetQuant.Unit(Air));
        w.Put(Health);
        if (has_clip)
        {
            w.Put(Clip!);
            w.Put(ClipTime);
        }
        if (has_past)
        {
            w.Put(LastSet);
            w.Put(LastBlow);
            w.Put(NetQuant.Unit(LastProgress));
            w.Put(NetQuant.Unit(LeadFraction));
            // Dividing by LeadMax lets leads up to two seconds fit. For example, 0.5 s becomes
            // 0.25, then byte 64, and reads back as about 0.502 s.
            w.Put(NetQuant.Unit(LeadSeconds / LeadMax));
        }
    }

    const float PitchRange = 1.5807964f;
    const float SidestepRange = 1.5f;
    const float WalkMax = 1.5f;
    const float LeadMax = 2f;

    public static MobPose Read(NetDataReader r)
    {
        // Clip starts as an empty string, so a pose without the clip block never carries null, and
        // the other conditional fields stay zero.
        var p = new MobPose
        {
            NetId = r.GetInt(),
            Feet = r.GetVector(),
            Facing = NetQuant.Angle(r.GetUShort()),
            State = r.GetByte(),
            Flags = (MobPoseFlags)r.GetUShort(),
            WalkPhase = NetQuant.Angle(r.GetUShort()),
            WalkIntensity = NetQuant.Unit(r.GetByte()) * WalkMax,
            Sidestep = NetQuant.Signed(r.GetSByte(), SidestepRange),
            SprintBlend = NetQuant.Unit(r.GetByte()),
            Windup = NetQuant.Unit(r.GetByte()),
            Recover = NetQuant.Unit(r.GetByte()),
            SwingSet = r.GetByte(),
            SwingBlow = r.GetByte(),
            Run = r.GetByte(),
            AimPitch = NetQuant.Signed(r.GetSByte(), PitchRange),
            AimBlend = NetQuant.Unit(r.GetByte()),
            FireRecoil = NetQuant.Unit(r.GetByte()),
            OffFireRecoil = NetQuant.Unit(r.GetByte()),
            ThrowProgress = NetQuant.Unit(r.GetByte()),
            Reload = NetQuant.Unit(r.GetByte()),
            Stance = NetQuant.Unit(r.GetByte()),
            HitFlash = NetQuant.Unit(r.GetByte()),
            Air = NetQuant.Unit(r.GetByte()),
            Health = r.GetFloat(),
            Clip = "",
        };
        if ((p.Flags & MobPoseFlags.Clip) != 0)
        {
            p.Clip = r.GetString();
            p.ClipTime = r.GetFloat();
        }
        if ((p.Flags & MobPoseFlags.Leading) != 0)
        {
            p.LastSet = r.GetByte();
            p.LastBlow = r.GetByte();
            p.LastProgress = NetQuant.Unit(r.GetByte());
            p.LeadFraction = NetQuant.Unit(r.GetByte());
            p.LeadSeconds = NetQuant.Unit(r.GetByte()) * LeadMax;
        }
        return p;
    }
}

/// <summary>The compressions a pose travels in: a unit value into a byte, a signed range into a
/// signed byte, an angle into two bytes.</summary>
public static class NetQuant
{
    public static byte Unit(float v)
    {
        // Non-finite input becomes 0, and the value is then clamped to 0..1 and rounded to 0..255.
        // For example, 0.5 gives 127.5, which MathF.Round takes to the even 128.
        float c = float.IsFinite(v) ? v : 0f;
        return (byte)MathF.Round(System.Math.Clamp(c, 0f, 1f) * 255f);
    }

    public static float Unit(byte b) => b / 255f;

    public static sbyte Signed(float v, float range)
    {
        float c = float.IsFinite(v) ? v / range : 0f;
        // The value over range is clamped to -1..1 and scaled to -127..127, so -128 is never
        // written. For example, -3 with a range of 1.5 gives -127 and reads back as -1.5.
        return (sbyte)MathF.Round(System.Math.Clamp(c, -1f, 1f) * 127f);
    }

    public static float Signed(sbyte b, float range) => b / 127f * range;

    public static ushort Angle(float radians)
    {
        float full = MathF.PI * 2f;
        float f = float.IsFinite(radians) ? radians / full : 0f;
        // Subtracting the floor wraps any angle into one turn. For example, -π/2 is -0.25 turns,
        // which becomes 0.75 and rounds to 49151.
        f -= MathF.Floor(f);
        return (ushort)System.Math.Min(65535f, MathF.Round(f * 65535f));
    }

    /// <summary>
    /// Decoding maps back into (-π, π]. For example, 49151 is about 4.712 radians, which is above
    /// π, so 2π is taken off to give about -1.571, and both 0 and 65535 decode to 0.
    /// </summary>
    public static float Angle(ushort turns) => turns / 65535f * (MathF.PI * 2f) is var a && a > MathF.PI
        ? a - MathF.PI * 2f : a;
}
