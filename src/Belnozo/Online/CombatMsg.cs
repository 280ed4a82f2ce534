using System;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// Swings, hits and health between players. Codes 150-159
/// (<see cref="Handles"/> names the bounds).
///
/// Owner-authoritative: a player's host is the authority for that player's
/// vitals, swings and projectiles.
/// </summary>
public static class CombatMsg
{
    /// <summary>Vitals + equipped summary: one player.</summary>
    public const Msg Vitals = (Msg)150;

    /// <summary>Damage taken by a mob (<see cref="Online.MobHit"/>).</summary>
    public const Msg MobHit = (Msg)151;

    /// <summary>A spoken line, floating over its speaker (<see cref="Online.Said"/>).</summary>
    public const Msg Said = (Msg)152;

    /// <summary>A projectile in flight, fired (<see cref="Online.Shot"/>).</summary>
    public const Msg Shot = (Msg)153;

    /// <summary>A thrown spear's phase change (<see cref="Online.SpearState"/>).</summary>
    public const Msg SpearState = (Msg)154;

    /// <summary>A player's named-skill summary.</summary>
    public const Msg Skills = (Msg)155;

    /// <summary>A player's combat cues.</summary>
    public const Msg Cues = (Msg)156;

    /// <summary>
    /// First and Last bound the whole block of codes 150-159, which leaves room for new codes above
    /// 156.
    /// </summary>
    public const byte First = 150;
    public const byte Last = 159;

    /// <summary>How far from a player combat messages are of interest.</summary>
    public const float InterestRadius = 192f;

    /// <summary>True when msg lies in the combat code range.</summary>
    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    /// <summary>A wire field's cell encoding (0=None, 1+cell).</summary>
    public static byte SlotOnWire(int cell) => (byte)(cell + 1);

    /// <summary>
    /// Only slots 1..6 decode to cells 0..5; slot 0 and any slot above 6 give -1.
    /// </summary>
    public static int CellOf(byte slot) => slot is >= 1 and <= 6 ? slot - 1 : -1;
}

/// <summary>
/// A player's health, stamina, level, coins and loaded ammunition.
///
/// Owner-authoritative: a player's host computes that player's vitals;
/// remote machines apply what they receive.
/// </summary>
public struct Vitals
{
    public float Health;
    public float MaxHealth;
    public float Stamina;
    public float MaxStamina;

    /// <summary>Level and progress: the over-the-head readout.</summary>
    public int Level;

    public int Experience;

    /// <summary>Coins held.</summary>
    public int Coins;

    /// <summary>Equipped-weapon ammunition for remote views.</summary>
    public byte Ammo;

    public int Rounds;
    public bool Loaded;

    /// <summary>The held item's durability, 0..1 of full.</summary>
    public float Durability;

    public readonly void Write(NetDataWriter w)
    {
        // The write order below is the wire format, and Read must take fields in exactly this
        // sequence.
        w.Put((byte)CombatMsg.Vitals);
        w.Put(Health);
        w.Put(MaxHealth);
        w.Put(Stamina);
        w.Put(MaxStamina);
        w.Put(Level);
        w.Put(Experience);
        w.Put(Coins);
        // Ammo is a byte on the wire, while Rounds is a full int.
        w.Put(Ammo);
        w.Put(Rounds);
        w.Put(Loaded);
        w.Put(Durability);
    }

    public static Vitals Read(NetDataReader r) => new()
    {
        Health = r.GetFloat(),
        MaxHealth = r.GetFloat(),
        Stamina = r.GetFloat(),
        MaxStamina = r.GetFloat(),
        Level = r.GetInt(),
        Experience = r.GetInt(),
        Coins = r.GetInt(),
        Ammo = r.GetByte(),
        Rounds = r.GetInt(),
        Loaded = r.GetBool(),
        Durability = r.GetFloat(),
    };

    /// <summary>
    /// Change test: stamina counts as changed only once it moved by at least
    /// staminaStep, so tiny drift is not a stream worth sending; the float
    /// fields allow a 0.05 tolerance, every other field changes exactly.
    /// </summary>
    public static bool Differs(in Vitals a, in Vitals b, float staminaStep) =>
        MathF.Abs(a.Health - b.Health) > 0.05f || MathF.Abs(a.MaxHealth - b.MaxHealth) > 0.05f ||
        MathF.Abs(a.Stamina - b.Stamina) >= staminaStep || MathF.Abs(a.MaxStamina - b.MaxStamina) > 0.05f ||
        a.Level != b.Level || a.Experience != b.Experience || a.Coins != b.Coins || a.Ammo != b.Ammo ||
        a.Rounds != b.Rounds || a.Loaded != b.Loaded || MathF.Abs(a.Durability - b.Durability) > 0.05f;
}

/// <summary>
/// A mob's damage taken, sent so the damage number can float over the struck
/// position on other machines exactly as a local strike's does.
/// </summary>
public struct MobHit
{
    /// <summary>
    /// The struck mob's id (Strike.Target.NetId): the key the receiver's own
    /// replicas take it by.
    /// </summary>
    public int MobNetId;

    /// <summary>The strike's landing point (Strike.At): the number's anchor.</summary>
    public Vector3 At;

    /// <summary>Damage taken (Strike.Amount).</summary>
    public float Amount;

    public MobHitFlags Flags;

    public readonly void Write(NetDataWriter w)
    {
        // The code byte comes from CombatMsg.MobHit, so the numbering stays in one place.
        w.Put((byte)CombatMsg.MobHit);
        w.Put(MobNetId);
        NetVectors.PutVector(w, At);
        w.Put(Amount);
        // The flags travel as one byte, so MobHitFlags must fit in eight bits.
        w.Put((byte)Flags);
    }

    public static MobHit Read(NetDataReader r)
    {
        MobHit m = new()
        {
            MobNetId = r.GetInt(),
            At = NetVectors.GetVector(r),
            Amount = r.GetFloat(),
            Flags = (MobHitFlags)r.GetByte(),
        };
        return m;
    }

    /// <summary>
    /// The one builder every sender of a mob hit calls, so the broadcasters
    /// cannot diverge in how they set the flags.
    /// </summary>
    public static MobHit From(in PlayerStrike e, bool seenFromNear) => new MobHit
    {
        MobNetId = e.Target.NetId,
        At = e.At,
        Amount = e.Amount,
        Flags = (e.Crit ? MobHitFlags.Crit : MobHitFlags.None)
            | (e.Killed ? MobHitFlags.Killed : 0) | (e.Finisher ? MobHitFlags.Finisher : 0)
            | (e.Shot ? MobHitFlags.Shot : 0) | (seenFromNear ? MobHitFlags.Other : 0),
    };
}

/// <summary>
/// A spoken line floating above its speaker.
/// </summary>
public struct Said
{
    /// <summary>The line's anchor over its speaker.</summary>
    public Vector3 At;

    public string Text;

    /// <summary>The line's colour.</summary>
    public Vector4 Colour;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)CombatMsg.Said);
        NetVectors.PutVector(w, At);
        w.Put(Text ?? "");
        // Unit floats at 8 bits (NetQuant).
        w.Put(NetQuant.Unit(Colour.X));
        w.Put(NetQuant.Unit(Colour.Y));
        w.Put(NetQuant.Unit(Colour.Z));
        w.Put(NetQuant.Unit(Colour.W));
    }

    public static Said Read(NetDataReader r) => new()
    {
        At = NetVectors.GetVector(r),
        Text = r.GetString(),
        Colour = new Vector4(NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte()), NetQuant.Unit(r.GetByte())),
    };
}

/// <summary>
/// A fired projectile's snapshot: enough for a remote machine to spawn its
/// own copy. Owner is the firing player's id.
/// </summary>
public struct Shot
{
    /// <summary>The projectile kind.</summary>
    public byte Kind;

    public int Owner;
    public Vector3 Position;
    public Vector3 Velocity;

    public float Gravity;
    public float MaxAge;

    /// <summary>Whether the shot can hurt players.</summary>
    public bool Hostile;

    /// <summary>
    /// The carried item encoding; only sent for a hostile shot.
    /// </summary>
    public byte[] Item;

    public readonly void Write(NetDataWriter w)
    {
        // The field order must match Read, including the blob, which is always present even when
        // empty.
        w.Put((byte)CombatMsg.Shot);
        w.Put(Kind);
        w.Put(Owner);
        NetVectors.PutVector(w, Position);
        NetVectors.PutVector(w, Velocity);
        w.Put(Gravity);
        w.Put(MaxAge);
        w.Put(Hostile);
        // Empty when not hostile: the sender pays nothing for the item's width.
        NetVectors.PutBlob(w, Hostile ? Item ?? Array.Empty<byte>() : Array.Empty<byte>());
    }

    public static Shot Read(NetDataReader r) => new()
    {
        Kind = r.GetByte(),
        Owner = r.GetInt(),
        Position = NetVectors.GetVector(r),
        Velocity = NetVectors.GetVector(r),
        Gravity = r.GetFloat(),
        MaxAge = r.GetFloat(),
        Hostile = r.GetBool(),
        Item = NetVectors.GetBlob(r, 16777216),
    };
}

/// <summary>
/// One thrown spear's phase. A Gone phase carries no position; only a
/// Flying phase carries velocity and the item.
/// </summary>
public struct SpearState
{
    /// <summary>The spear's id on its host.</summary>
    public int Id;

    public SpearPhase Phase;

    /// <summary>The owning player's id.</summary>
    public int Owner;

    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 Direction;

    /// <summary>
    /// The carried item encoding. Empty on every phase but Flying.
    /// </summary>
    public byte[] Item;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)CombatMsg.SpearState);
        w.Put(Id);
        w.Put((byte)Phase);
        w.Put(Owner);
        // A Gone phase stops after the owner, and Read stops at the same point; the two must
        // agree.
        if (Phase == SpearPhase.Gone) return;   // no last position known
        NetVectors.PutVector(w, Position);
        NetVectors.PutVector(w, Direction);
        // Only a Flying phase carries velocity and the item.
        if (Phase != SpearPhase.Flying) return;
        NetVectors.PutVector(w, Velocity);
        NetVectors.PutBlob(w, Item ?? Array.Empty<byte>());
    }

    public static SpearState Read(NetDataReader r)
    {
        SpearState m = new()
        {
            Id = r.GetInt(),
            Phase = (SpearPhase)r.GetByte(),
            Owner = r.GetInt(),
            Item = Array.Empty<byte>(),
        };
        if (m.Phase == SpearPhase.Gone) return m;
        m.Position = NetVectors.GetVector(r);
        m.Direction = NetVectors.GetVector(r);
        if (m.Phase != SpearPhase.Flying) return m;
        m.Velocity = NetVectors.GetVector(r);
        m.Item = NetVectors.GetBlob(r, 16777216);
        return m;
    }
}
