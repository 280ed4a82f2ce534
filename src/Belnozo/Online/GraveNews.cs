/*
 * Turns grave changes into LiteNetLib messages and back. Write puts a message tag, a kind byte
 * and, for Add or Remove, a count byte and then the entries or ids. Read starts at the kind byte,
 * so the tag must already be consumed before it is called. Both sides hold the count to 64: the
 * writer drops the excess, the reader throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>A standing grave on the wire. <paramref name="Id"/> is the address of the dead;
/// <paramref name="Turn"/> the dead's own counter, cut to two bits.</summary>
public readonly record struct GraveEntry(uint Id, Vector3 At, int Turn, GraveFlags Flags)
{
    public bool Mine => (Flags & GraveFlags.Mine) != 0;
    public bool MapOnly => (Flags & GraveFlags.MapOnly) != 0;
}

/// <summary>graves that changed: those added, or those removed.</summary>
public struct GraveNews
{
    public GraveNewsKind Kind;
    public List<GraveEntry> Added;
    public List<uint> Removed;

    /// <summary>sizes precede, so no count runs past the payload.</summary>
    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GraveNews);
        w.Put((byte)Kind);
        switch (Kind)
        {
            case GraveNewsKind.Add:
                List<GraveEntry> added = Added ?? [];
                // the count byte is clamped to 64 and the loop stops at the same bound, so 70
                // graves send a count of 64 and only the first 64 entries.
                w.Put((byte)System.Math.Min(added.Count, 64));
                for (int i = 0; i < added.Count && i < 64; i++)
                {
                    GraveEntry g = added[i];
                    w.Put(g.Id);
                    w.Put(g.At.X);
                    w.Put(g.At.Y);
                    w.Put(g.At.Z);
                    // only the low two bits travel: a Turn of 6 goes out as 2.
                    w.Put((byte)(g.Turn & 3));
                    w.Put((byte)g.Flags);
                }

                break;
            case GraveNewsKind.Remove:
                List<uint> removed = Removed ?? [];
                w.Put((byte)System.Math.Min(removed.Count, 64));
                for (int i = 0; i < removed.Count && i < 64; i++)
                    w.Put(removed[i]);
                break;
        }
    }

    /// <summary>throws on a grave that stands nowhere, and on kinds it does not know. A count past 64 throws, too.</summary>
    public static GraveNews Read(NetDataReader r)
    {
        // both lists start empty, so callers get non-null lists for every kind, Reset included.
        GraveNews a = new()
        {
            Kind = (GraveNewsKind)r.GetByte(),
            Added = [],
            Removed = [],
        };
        switch (a.Kind)
        {
            case GraveNewsKind.Add:
                int add = r.GetByte();
                if (add > 64)
                    throw new InvalidDataException($"{add} graves in one message (at most 64).");
                for (int i = 0; i < add; i++)
                {
                    uint id = r.GetUInt();
                    float x = r.GetFloat(), y = r.GetFloat(), z = r.GetFloat();
                    // a non-finite coordinate, NaN or infinity, rejects the whole message and not
                    // just this grave.
                    if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                        throw new InvalidDataException("a grave stands nowhere.");
                    // arguments run left to right, so the turn byte is read before the flags byte,
                    // matching Write's order.
                    a.Added.Add(new GraveEntry(id, new Vector3(x, y, z), r.GetByte() & 3, (GraveFlags)r.GetByte()));
                }

                break;
            case GraveNewsKind.Remove:
                int gone = r.GetByte();
                if (gone > 64)
                    throw new InvalidDataException($"{gone} graves in one message (at most 64).");
                for (int i = 0; i < gone; i++)
                    a.Removed.Add(r.GetUInt());
                break;
            // a reset carries no count or entries; Write puts only the tag and kind for it.
            case GraveNewsKind.Reset:
                break;
            default:
                throw new InvalidDataException($"graves news of kind {(byte)a.Kind}.");
        }

        return a;
    }
}
