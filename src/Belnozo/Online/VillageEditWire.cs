using System;
using System.Collections.Generic;
using System.IO;
using LiteNetLib.Utils;
using Belnozo.World.Features;

namespace Belnozo.Online;

/// <summary>One readable, correctable CHUNK of a town's fittings (Belnozo.MayorEdits.md).</summary>
/// <remarks>
/// A town's fittings are JSON text with no size limit of their own, so changes travel in pieces
/// and <see cref="MayorEditBook"/> puts them back together.
/// </remarks>
public struct VillageEditChunk
{
    public int SiteX, SiteZ;
    /// <summary>Which change this chunk belongs to (<see cref="EditKey"/>).</summary>
    public int Revision;
    public MayorEditFlags Flags;
    /// <summary>This chunk's place among the <see cref="Count"/>.</summary>
    public byte Index;
    public byte Count;
    /// <summary>This chunk's share of the text — empty for a removal and for <see cref="Empty"/>.</summary>
    public byte[] Data;

    public VillageEditChunk() { SiteX = SiteZ = 0; Revision = 0; Flags = MayorEditFlags.None; Index = 0; Count = 0; Data = []; }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.VillageEditChunk);
        w.Put(SiteX); w.Put(SiteZ);
        w.Put(Revision);
        w.Put((byte)Flags);
        w.Put(Index); w.Put(Count);
        NetVectors.PutBlob(w, Data ?? []);
    }

    public static VillageEditChunk Read(NetDataReader r) => MayorWireIo.Strictly(r, "edit chunk", r =>
    {
        // A negative revision is refused here, and Of and Removal clamp theirs to zero, so
        // revisions compared in the book are never below zero.
        var c = new VillageEditChunk { SiteX = r.GetInt(), SiteZ = r.GetInt(), Revision = MayorWireIo.NotNegative(r.GetInt(), "a revision") };
        var flags = r.GetByte();
        // Only the two lowest bits may be set; any other bit makes the whole chunk unreadable
        // instead of being dropped.
        if ((flags & ~3) != 0) throw new InvalidDataException($"{flags} are not edit flags.");
        c.Flags = (MayorEditFlags)flags;
        c.Index = r.GetByte(); c.Count = r.GetByte();
        // A single piece carries at most 8 KiB, so with at most eight pieces one record tops out
        // near 64 KiB.
        c.Data = NetVectors.GetBlob(r, 8 * 1024);
        MayorWireIo.End(r, "edit chunk");

        // A removal and a clear-all must be bare: no count, no index, no data. Anything else is
        // read as a broken chunk.
        if (c.Flags.HasFlag(MayorEditFlags.Remove))
        {
            if (c.Count != 0 || c.Index != 0 || c.Data.Length != 0)
                throw new InvalidDataException("A removal carries no JSON.");
        }
        else
        {
            // A record is one to eight pieces, and each index must fall inside its own count, so
            // index 3 of a count of 3 is refused.
            if (c.Count is < 1 or > 8) throw new InvalidDataException($"A record of {c.Count} chunks (1 to {8}).");
            if (c.Index >= c.Count) throw new InvalidDataException("A chunk past the end of its record.");
            if (c.Data.Length == 0) throw new InvalidDataException("A chunk with nothing in it.");
        }
        return c;
    });

    public static bool TryRead(NetDataReader r, out VillageEditChunk chunk) => MayorWireIo.Try(r, Read, out chunk);

    /// <summary>Every chunk of one change, to be sent in order (<see cref="MayorMsg"/>).</summary>
    public static List<VillageEditChunk> Of(VillageEdit edit, int revision, MayorEditFlags flags = MayorEditFlags.None)
    {
        var pieces = MayorChunks.Split(edit.ToJson());
        var chunks = new List<VillageEditChunk>(pieces.Count);
        for (var i = 0; i < pieces.Count; i++)
            chunks.Add(new VillageEditChunk
            {
                SiteX = edit.SiteX, SiteZ = edit.SiteZ,
                Revision = Math.Max(0, revision),
                Flags = flags & MayorEditFlags.Replace,
                Index = (byte)i, Count = (byte)pieces.Count,
                Data = pieces[i],
            });
        return chunks;
    }

    /// <summary>Take a village's edits down.</summary>
    public static VillageEditChunk Removal(int siteX, int siteZ, int revision) => new()
    {
        SiteX = siteX, SiteZ = siteZ,
        Revision = Math.Max(0, revision),
        Flags = MayorEditFlags.Remove,
    };

    /// <summary>Start over: every town's edits are taken down.</summary>
    public static VillageEditChunk Empty() => new() { Flags = MayorEditFlags.Replace | MayorEditFlags.Remove };
}

/// <summary>One republished village, ready to be checked and applied.</summary>
/// <param name="SiteX">Which town.</param>
/// <param name="Removed">A removal; the town's edits are dropped.</param>
/// <param name="Json">The record, untouched — or nothing on a removal.</param>
public readonly record struct MayorEditWord(int SiteX, int SiteZ, int Revision, bool Removed, string Json)
{
    /// <summary>The change as the village laid it down, or null when it could not be read — a removal, or
    /// a record that does not match its town.</summary>
    public VillageEdit Edit() =>
        Removed || !VillageEdit.TryParse(Json, out var edit, out _) || edit is null
        || edit.SiteX != SiteX || edit.SiteZ != SiteZ
            ? null : edit;
}

/// <summary>Everything waiting for the town table, taken in one piece.</summary>
public sealed class MayorEditDrain
{
    /// <summary>Take every town's edits down first.</summary>
    public bool ClearAll;
    /// <summary>In the order they were completed. A clear-all can leave none at all.</summary>
    public List<MayorEditWord> Words = [];
}

/// <summary>The changes to place that arrive in more than one piece, and the towns that waited for them
/// (Belnozo.MayorEdits.md).</summary>
public sealed class MayorEditBook
{
    public const int MaxTowns = 4096;
    public const int MaxBytes = 16 * 1024 * 1024;

    readonly MayorChunkAssembler<EditKey> _assembler = new();
    readonly Dictionary<(int x, int z), MayorEditWord> _held = new();
    readonly List<(int x, int z)> _order = [];
    bool _cleared;
    long _bytes;

    /// <summary>Chunks heard (every piece counts).</summary>
    public int Heard { get; private set; }
    /// <summary>Changes that went all the way through and are waiting.</summary>
    public int Completed { get; private set; }
    /// <summary>Pieces or records that could not be used.</summary>
    public int Damaged { get; private set; }
    /// <summary>Changes older than the one already waiting for their town.</summary>
    public int Stale { get; private set; }
    public int Voided => _assembler.Voided;
    /// <summary>Anything here — or a clear-all waiting to be said.</summary>
    public bool Waiting => _cleared || _order.Count > 0;
    public int Towns => _held.Count;
    public long Bytes => _bytes;

    /// <summary>Read in one chunk.</summary>
    public bool Hear(in VillageEditChunk chunk)
    {
        // Every chunk counts as heard, including the ones refused below.
        Heard++;

        if (chunk.Flags.HasFlag(MayorEditFlags.Remove))
        {
            // Any removal drops half-assembled records from every town, not just this one.
            _assembler.Reset();
            if (chunk.Flags.HasFlag(MayorEditFlags.Replace))
            {
                // A clear-all skips the revision check and empties the whole book, so a later
                // Drain reports ClearAll with no words.
                Clear();
                return true;
            }
            if (OlderThanWaiting(chunk.SiteX, chunk.SiteZ, chunk.Revision)) return false;
            Put(new MayorEditWord(chunk.SiteX, chunk.SiteZ, chunk.Revision, true, ""));
            return true;
        }

        // Until the last piece of a record arrives the state stays default and nothing is counted.
        var state = _assembler.Offer(EditKey.Of(chunk), chunk.Index, chunk.Count, chunk.Data, out var record);
        if (state == ChunkState.Bad) { Damaged++; return false; }
        if (state == default) return false;

        var text = MayorChunks.TextOf(record);
        if (text == null) { Damaged++; return false; }
        // A record whose JSON names another town than its chunks is counted as damaged, so one
        // town's text cannot land on another.
        if (!VillageEdit.TryParse(text, out var edit, out _) || edit is null
            || edit.SiteX != chunk.SiteX || edit.SiteZ != chunk.SiteZ)
        {
            Damaged++;
            return false;
        }

        // The clear lands with the change, so a stale record cannot lift a village's own edits back off.
        if (chunk.Flags.HasFlag(MayorEditFlags.Replace)) Clear();
        // Equal revisions pass and replace what is held; only a strictly lower revision is dropped
        // as stale.
        if (OlderThanWaiting(chunk.SiteX, chunk.SiteZ, chunk.Revision)) return false;
        if (!Put(new MayorEditWord(chunk.SiteX, chunk.SiteZ, chunk.Revision, false, text)))
        {
            Damaged++;
            return false;
        }
        Completed++;
        return true;
    }

    /// <summary>Take everything waiting down.</summary>
    public MayorEditDrain Drain()
    {
        // Words come out in the order their towns were last put, because Put moves a replaced town
        // to the end.
        var drain = new MayorEditDrain { ClearAll = _cleared };
        foreach (var key in _order)
            if (_held.TryGetValue(key, out var word)) drain.Words.Add(word);
        _held.Clear();
        _order.Clear();
        _cleared = false;
        _bytes = 0;
        return drain;
    }

    /// <summary>Forget everything, counters included.</summary>
    public void Reset()
    {
        _assembler.Reset();
        _held.Clear();
        _order.Clear();
        _cleared = false;
        _bytes = 0;
        // Voided is kept by the assembler and is not zeroed here.
        Heard = Completed = Damaged = Stale = 0;
    }

    bool OlderThanWaiting(int siteX, int siteZ, int revision)
    {
        // Nothing held for the town means nothing to be stale against, even after a clear.
        if (!_held.TryGetValue((siteX, siteZ), out var word) || word.Revision <= revision) return false;
        Stale++;
        return true;
    }

    void Clear() { _held.Clear(); _order.Clear(); _cleared = true; _bytes = 0; }

    /// <summary>Hold the change, or false when the book has no room for it.</summary>
    bool Put(MayorEditWord word)
    {
        var key = (word.SiteX, word.SiteZ);
        // The size budget counts UTF-8 bytes of the JSON, so a removal with empty text costs
        // nothing but still takes a town slot.
        var bytes = System.Text.Encoding.UTF8.GetByteCount(word.Json);
        if (_held.TryGetValue(key, out var old))
        {
            // The old record's bytes come off before the fit check, so a smaller replacement
            // always fits where the old one did.
            _bytes -= System.Text.Encoding.UTF8.GetByteCount(old.Json);
            _order.Remove(key);
        }
        if (!MayorMsg.BookFits(_bytes + bytes, _held.Count + (_held.ContainsKey(key) ? 0 : 1)))
        {
            // On refusal the town's older record has already been taken out of the order and is
            // dropped here too, so the town loses what it had waiting.
            _held.Remove(key);
            return false;
        }
        _held[key] = word;
        _order.Add(key);
        _bytes += bytes;
        return true;
    }
}
