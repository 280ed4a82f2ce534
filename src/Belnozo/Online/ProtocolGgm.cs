/*
 * Turns world-editing messages into bytes and back: door use, NPC door moves, gather requests,
 * edit results, and batches of block edits with pit states. Each Write puts the message id byte
 * and then its fields, and each Read takes the fields in the same order, so the caller must read
 * the id before calling Read. Reads check enum bytes, counts and block ids against fixed limits
 * and throw InvalidDataException instead of building unknown values or oversized lists. EditResult
 * and EditBatch share ReadBlock for checking block ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using LiteNetLib.Utils;
using Belnozo.World;

namespace Belnozo.Online;

/// <summary>A block for the pit floor's measurement to work against: where a dig was worked, or the floor
/// itself as it stands.</summary>
public readonly record struct PitState(int X, int Y, int Z, bool Worked);

/// <summary>Open a door: the one at that floor-slab, whoever owns the room it is on, whoever is asking.</summary>
public struct UseDoorRequest
{
    public int X, Y, Z;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.UseDoor);
        w.Put(X);
        w.Put(Y);
        w.Put(Z);
    }

    public static UseDoorRequest Read(NetDataReader r) => new() { X = r.GetInt(), Y = r.GetInt(), Z = r.GetInt() };
}

/// <summary>An NPC going out a door, or coming in one.</summary>
public struct NpcDoorRequest
{
    public NpcDoorOp Op;
    public bool WantOpen;
    public ushort Walker;
    public int X, Y, Z;
    public float FeetX, FeetY, FeetZ;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.NpcDoor);
        w.Put((byte)Op);
        w.Put(WantOpen);
        w.Put(Walker);
        w.Put(X);
        w.Put(Y);
        w.Put(Z);
        w.Put(FeetX);
        w.Put(FeetY);
        w.Put(FeetZ);
    }

    public static NpcDoorRequest Read(NetDataReader r)
    {
        var op = r.GetByte();
        // Only op bytes 0 through 2 are accepted. The check runs before any other field is read,
        // so a bad op stops the whole message.
        if (op > 2) throw new System.IO.InvalidDataException("a door request of a kind this game does not have");
        return new NpcDoorRequest
        {
            Op = (NpcDoorOp)op,
            WantOpen = r.GetBool(),
            Walker = r.GetUShort(),
            X = r.GetInt(),
            Y = r.GetInt(),
            Z = r.GetInt(),
            FeetX = r.GetFloat(),
            FeetY = r.GetFloat(),
            FeetZ = r.GetFloat()
        };
    }
}

/// <summary>Ask for a block's place to be opened up.</summary>
public struct GatherRequest
{
    public GatherKind Kind;
    public int X, Y, Z;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.Gather);
        w.Put((byte)Kind);
        w.Put(X);
        w.Put(Y);
        w.Put(Z);
    }

    public static GatherRequest Read(NetDataReader r)
    {
        var kind = r.GetByte();
        // Only kind bytes 0 and 1 are accepted, and nothing after the kind is read when the check
        // fails.
        if (kind > 1)
            throw new System.IO.InvalidDataException("a gather request of a kind this game does not have");
        return new GatherRequest { Kind = (GatherKind)kind, X = r.GetInt(), Y = r.GetInt(), Z = r.GetInt() };
    }
}

/// <summary>The fate of one request, told to the one who asked — or to no one, when another
/// connection wanted the block that made it.</summary>
public struct EditResult
{
    public const byte NotAPit = 255;

    public EditRequest Request;
    public EditOutcome Outcome;
    public int X, Y, Z;
    public bool Open;
    public int Count;
    public BlockType Block;
    public byte PitKind;
    public float Size;
    public float Seconds;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.EditResult);
        w.Put((byte)Request);
        w.Put((byte)Outcome);
        w.Put(X);
        w.Put(Y);
        w.Put(Z);
        w.Put(Open);
        // Count is clamped to the ushort range before the cast, so it never wraps. For example,
        // 70000 goes out as 65535 and -5 goes out as 0.
        w.Put((ushort)System.Math.Clamp(Count, 0, ushort.MaxValue));
        w.Put((byte)Block);
        w.Put(PitKind);
        w.Put(Size);
        w.Put(Seconds);
        w.Put(Line ?? "");
    }

    /// <summary>
    /// Fields are read in Write's order. Count comes back as a ushort widened to int, the block
    /// byte may throw in ReadBlock, and Line is capped at 120 characters.
    /// </summary>
    public static EditResult Read(NetDataReader r) => new()
    {
        Request = (EditRequest)r.GetByte(),
        Outcome = (EditOutcome)r.GetByte(),
        X = r.GetInt(),
        Y = r.GetInt(),
        Z = r.GetInt(),
        Open = r.GetBool(),
        Count = r.GetUShort(),
        Block = EditBatch.ReadBlock(r.GetByte()),
        PitKind = r.GetByte(),
        Size = r.GetFloat(),
        Seconds = r.GetFloat(),
        Line = r.GetString(120)
    };
}

/// <summary>A block that changed, or what a column holds now.</summary>
public sealed class EditBatch
{
    public bool IsColumn;
    public int Cx, Cz;
    public bool ReplacesPits;
    public List<BlockEdit> Edits = new();
    public List<PitState> Pits = new();

    public void Write(NetDataWriter w)
    {
        // Longer lists are cut short rather than rejected. Only the first 4000 edits and the first
        // 2000 pits are written, which matches the limits Read enforces.
        var edits = System.Math.Min(Edits.Count, 4000);
        var pits = System.Math.Min(Pits.Count, 2000);
        if (IsColumn)
        {
            w.Put((byte)Msg.EditColumn);
            w.Put(Cx);
            w.Put(Cz);
            w.Put(ReplacesPits);
            w.Put((ushort)edits);
            // Column edits are sent relative to the column origin, with X and Z as one byte each.
            // For example, Cx = 3 gives ox = 96, so an edit at X = 100 goes out as 4.
            var ox = Cx * 32;
            var oz = Cz * 32;
            for (var i = 0; i < edits; i++)
            {
                var edit = Edits[i];
                w.Put((byte)(edit.X - ox));
                w.Put((byte)(edit.Z - oz));
                w.Put((ushort)edit.Y);
                w.Put((byte)edit.Block);
            }
        }
        else
        {
            // Live edits carry full int coordinates, with no column origin.
            w.Put((byte)Msg.EditLive);
            w.Put((ushort)edits);
            for (var i = 0; i < edits; i++)
            {
                var edit = Edits[i];
                w.Put(edit.X);
                w.Put(edit.Y);
                w.Put(edit.Z);
                w.Put((byte)edit.Block);
            }
        }

        // Both branches end with the same pit section, written after the edits.
        w.Put((ushort)pits);
        for (var i = 0; i < pits; i++)
        {
            var pit = Pits[i];
            w.Put(pit.X);
            w.Put(pit.Y);
            w.Put(pit.Z);
            w.Put(pit.Worked);
        }
    }

    /// <summary>
    /// The column flag has to match the message id the caller has already consumed (EditColumn or
    /// EditLive). A mismatch misreads every byte that follows.
    /// </summary>
    public static EditBatch Read(NetDataReader r, bool column)
    {
        var batch = new EditBatch { IsColumn = column };
        if (column)
        {
            batch.Cx = r.GetInt();
            batch.Cz = r.GetInt();
            batch.ReplacesPits = r.GetBool();
        }

        var edits = r.GetUShort();
        // The count is checked before the list is allocated, so a bad count cannot cause a large
        // allocation.
        if (edits > 4000) throw new System.IO.InvalidDataException("more block edits in a message than a server sends");
        batch.Edits = new List<BlockEdit>(edits);
        // For a live batch, Cx and Cz stay 0, so these origins are 0 and go unused.
        var ox = batch.Cx * 32;
        var oz = batch.Cz * 32;
        for (var i = 0; i < edits; i++)
        {
            if (column)
            {
                var x = r.GetByte();
                var z = r.GetByte();
                var y = r.GetUShort();
                // This reverses Write's offset: with ox = 96, a byte of 4 gives back X = 100.
                batch.Edits.Add(new BlockEdit(ox + x, y, oz + z, ReadBlock(r.GetByte())));
            }
            else
            {
                batch.Edits.Add(new BlockEdit(r.GetInt(), r.GetInt(), r.GetInt(), ReadBlock(r.GetByte())));
            }
        }

        var pits = r.GetUShort();
        // Same rule as for edits: the cap is checked before the list is sized.
        if (pits > 2000) throw new System.IO.InvalidDataException("more pit states in a message than a server sends");
        batch.Pits = new List<PitState>(pits);
        for (var i = 0; i < pits; i++) batch.Pits.Add(new PitState(r.GetInt(), r.GetInt(), r.GetInt(), r.GetBool()));
        return batch;
    }

    public static BlockType ReadBlock(byte id)
    {
        // Ids from 128 up throw; anything lower is cast directly to BlockType.
        if (id >= 128) throw new System.IO.InvalidDataException("a block this game does not have");
        return (BlockType)id;
    }
}
