/*
 * Writers and readers for creature and dropped-item messages. Each writer puts its type byte and
 * then the fields, and the matching reader takes the same fields in the same order but not the
 * type byte, so the caller must read and dispatch on that byte first. A snapshot goes out as a
 * head naming the tick and pose count, with the poses written after it by MobPose.Write, while
 * ReadSnapshot reads head fields and poses together.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Items;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public static class MobMessages
{
    public static void WriteGone(NetDataWriter w, int netId, bool died)
    {
        w.Put((byte)91);
        w.Put(netId);
        w.Put(died);
    }

    public static (int NetId, bool Died) ReadGone(NetDataReader r) => (r.GetInt(), r.GetBool());

    public static void WriteCleared(NetDataWriter w) => w.Put((byte)93);

    public static void WriteSnapshotHead(NetDataWriter w, uint tick, int count)
    {
        w.Put((byte)92);
        w.Put(tick);
        w.Put((ushort)count);
    }

    /// <summary>The received twin: the tick and every pose that follows the head.</summary>
    public static (uint Tick, List<MobPose> Poses) ReadSnapshot(NetDataReader r)
    {
        uint tick = r.GetUInt();
        int n = r.GetUShort();
        // The capacity is capped at 256 so a large count from the wire does not preallocate, but
        // the list still grows to hold all n poses.
        var poses = new List<MobPose>(System.Math.Min(n, 256));
        for (int i = 0; i < n; i++) poses.Add(MobPose.Read(r));
        return (tick, poses);
    }

    public static void WriteDropAppeared(NetDataWriter w, int netId, Vector3 at, float age,
        byte[] packedItem)
    {
        w.Put((byte)94);
        w.Put(netId);
        w.PutVector(at);
        w.Put(age);
        w.PutBlob(packedItem);
    }

    public static (int NetId, Vector3 At, float Age, byte[] PackedItem) ReadDropAppeared(NetDataReader r)
        => (r.GetInt(), r.GetVector(), r.GetFloat(), r.GetBlob());

    public static void WriteDropGone(NetDataWriter w, int netId, bool taken)
    {
        w.Put((byte)95);
        w.Put(netId);
        w.Put(taken);
    }

    public static (int NetId, bool Taken) ReadDropGone(NetDataReader r) => (r.GetInt(), r.GetBool());

    /// <summary>
    /// The item is wrapped in a one-item list before serializing, and UnpackItem expects that same
    /// list shape back.
    /// </summary>
    public static byte[] PackItem(ItemDefinition item) => NetProtocol.Pack(
        JsonSerializer.Serialize(new List<ItemDefinition> { item }, SaveSystem.JsonOptions));

    public static ItemDefinition? UnpackItem(byte[] packed)
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<ItemDefinition>>(
                NetProtocol.Unpack(packed), SaveSystem.JsonOptions);
            // An empty or null list yields null, and only the first entry is used.
            if (list is null || list.Count <= 0) return null;
            var item = list[0];
            ItemDatabase.RefreshDrawn(item);
            item.Resolve();
            return item;
        }
        catch (JsonException)
        {
            // Only JsonException becomes null here, so an InvalidDataException from Unpack's size
            // cap reaches the caller.
            return null;
        }
    }
}
