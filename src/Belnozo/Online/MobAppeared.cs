using System;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>A mob as it appears: who it is, its look, and where it stands.</summary>
public struct MobAppeared
{
    public int NetId;
    public string Design;
    /// <summary>MobType.Species.</summary>
    public byte Species;
    public int Tier;
    public string Name;
    /// <summary>The model's size.</summary>
    public float HeightMetres, WidthMetres;
    public float Health, MaxHealth;
    public MobFlags Flags;
    /// <summary>Its text rides ONLY with the folk flag.</summary>
    public string FolkLook;
    /// <summary>The kit, at most eight items on reading.</summary>
    public MobOutfit.Item[] Outfit;
    public MobOutfit.Item? OffHand;
    public Vector3 Feet;
    public float Facing;

    /// <summary>The message byte first, then the fields in the order Read takes them.</summary>
    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)MobMsg.Appeared);
        w.Put(NetId); w.Put(Design ?? ""); w.Put(Species); w.Put((ushort)Math.Clamp(Tier, 0, ushort.MaxValue)); w.Put(Name ?? "");
        w.Put(HeightMetres); w.Put(WidthMetres); w.Put(Health); w.Put(MaxHealth);
        w.Put((ushort)Flags);
        if ((Flags & MobFlags.Folk) != 0) w.Put(FolkLook ?? "");
        // At most the eight items Read keeps, so the count always matches what follows.
        var outfit = Outfit ?? Array.Empty<MobOutfit.Item>();
        var n = Math.Min(outfit.Length, 8);
        w.Put((byte)n);
        for (var i = 0; i < n; i++) outfit[i].Write(w);
        w.Put(OffHand.HasValue);
        if (OffHand is { } off) off.Write(w);
        NetVectors.PutVector(w, Feet);
        w.Put(Facing);
    }

    public static MobAppeared Read(NetDataReader r)
    {
        var m = new MobAppeared
        {
            NetId = r.GetInt(), Design = r.GetString(), Species = r.GetByte(), Tier = r.GetUShort(), Name = r.GetString(),
            HeightMetres = r.GetFloat(), WidthMetres = r.GetFloat(), Health = r.GetFloat(), MaxHealth = r.GetFloat(),
            Flags = (MobFlags)r.GetUShort(),
        };
        // The folk text is only on the wire when the flag is set; reading it otherwise would shift
        // every later field.
        m.FolkLook = (m.Flags & MobFlags.Folk) != 0 ? r.GetString() : "";
        // More than eight outfit items are cut to eight, but any extra items stay unread, so a
        // count above eight leaves the reader off by those bytes.
        var n = (int)Math.Min((int)r.GetByte(), 8);
        m.Outfit = new MobOutfit.Item[n];
        for (var i = 0; i < n; i++) m.Outfit[i] = MobOutfit.Item.Read(r);
        m.OffHand = r.GetBool() ? MobOutfit.Item.Read(r) : null;
        m.Feet = NetVectors.GetVector(r);
        m.Facing = r.GetFloat();
        return m;
    }
}
