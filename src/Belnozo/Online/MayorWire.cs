using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Belnozo.Core;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Online;

// The village mayor's messages, carried over the game's ordinary network.
//
//   The town hall asks  MayorRequest  ->  the server's rule answers  MayorReply
//
// Only a question and its answer cross the link. A Judge or Commit ask also carries a plan,
// sent as JSON text cut into chunks and put back together by MayorChunkAssembler.

internal static class MayorWireIo
{
    /// <summary>
    /// Writes at most max UTF-16 letters, and null goes out as the empty string. A cut can split a
    /// surrogate pair, leaving half a pair as the last letter.
    /// </summary>
    public static void Put(NetDataWriter w, string? text, int max)
    {
        text ??= "";
        w.Put(text.Length <= max ? text : text[..max]);
    }

    /// A string a peer sent, never taken at its word: its length prefix is checked against the
    /// limit and against the bytes left before the string itself is read.
    public static string Text(NetDataReader r, int max)
    {
        if (r.AvailableBytes < 2) throw new InvalidDataException("A string is cut short.");
        int prefix = r.PeekUShort();
        if (prefix == 0) { r.GetUShort(); return ""; }
        // LiteNetLib stores a length as length + 1, so a prefix of 1 is a string of nothing at all.
        int length = prefix - 1;
        // A UTF-8 letter takes at most four bytes, so a prefix past max * 4 cannot hold max
        // letters and is refused before anything is read. The +2 is the prefix itself, which is
        // still unread.
        if (length > max * 4 || length + 2 > r.AvailableBytes)
            throw new InvalidDataException($"A string of {length} bytes is out of bounds (at most {max} letters, {r.AvailableBytes - 2} bytes left).");
        string text = r.GetString(max);   // UTF-8: never more bytes than four times its own letters
        // GetString gives back an empty string when the decoded text is over max letters, so empty
        // text from a non-empty prefix means the limit was passed.
        if (text.Length == 0 && length > 0) throw new InvalidDataException($"A string is over {max} letters.");
        return text;
    }

    /// <summary>
    /// A count is a ushort, so it is never negative and never above 65535, whatever max is given.
    /// </summary>
    public static int Count(NetDataReader r, int max, string what)
    {
        if (r.AvailableBytes < 2) throw new InvalidDataException("The count of " + what + " is cut short.");
        int count = r.GetUShort();
        if (count > max) throw new InvalidDataException($"{count} {what} (at most {max}).");
        return count;
    }

    /// <summary>
    /// Reinterprets the byte as T without a range check of its own, so IsDefined is what refuses a
    /// byte that names no member. The size check keeps the reinterpretation from reading past the
    /// one byte.
    /// </summary>
    public static T Enum<T>(byte value, string what) where T : unmanaged, System.Enum
    {
        if (Unsafe.SizeOf<T>() != 1) throw new InvalidOperationException(typeof(T).Name + " is not a byte enum.");
        T kind = Unsafe.As<byte, T>(ref value);
        if (!System.Enum.IsDefined(kind)) throw new InvalidDataException($"{value} is not a {what}.");
        return kind;
    }
    public static int NotNegative(int value, string what)
        => value >= 0 ? value : throw new InvalidDataException(what + " is negative.");
    public static long NotNegative(long value, string what)
        => value >= 0 ? value : throw new InvalidDataException(what + " is negative.");
    /// <summary>
    /// Called last, so a message that carries trailing bytes is refused rather than read in part.
    /// </summary>
    public static void End(NetDataReader r, string what)
    {
        if (r.AvailableBytes != 0) throw new InvalidDataException($"The {what} has {r.AvailableBytes} bytes left over.");
    }

    /// Read a whole message or say it is bad. InvalidDataException passes through unchanged; a
    /// string that went past its own limit or a cut-off read becomes InvalidDataException instead.
    public static T Strictly<T>(NetDataReader r, string what, Func<NetDataReader, T> read)
    {
        try { return read(r); }
        catch (InvalidDataException) { throw; }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
                                    or IndexOutOfRangeException or OverflowException)
        { throw new InvalidDataException($"The {what} would not read ({e.GetType().Name}: {e.Message})", e); }
    }

    /// <summary>
    /// Any failure, not only InvalidDataException, gives false with value set to default.
    /// </summary>
    public static bool Try<T>(NetDataReader r, Func<NetDataReader, T> read, out T? value)
    {
        try { value = read(r); return true; }
        catch (Exception) { value = default; return false; }
    }
}

/// A question for the mayor. A Judge or Commit ask carries one chunk of its plan in Data;
/// every other kind carries no plan at all.
public struct MayorRequest
{
    public uint Seq;
    public MayorAskKind Kind;
    public int SiteX, SiteZ;

    /// The revision the desk shows when the ask is made.
    public int BaseRevision;

    /// <summary>
    /// ChunkIndex and ChunkCount are both zero when the ask carries no plan. For a plan, ChunkCount
    /// runs from 1 to 8 and ChunkIndex from 0 to ChunkCount - 1.
    /// </summary>
    public byte ChunkIndex;
    public byte ChunkCount;
    public byte[] Data;

    public readonly bool HasPlan => Kind is MayorAskKind.Judge or MayorAskKind.Commit;

    /// The last ask of a group (or one that is not a plan).
    public readonly bool IsLast => ChunkCount == 0 || ChunkIndex == ChunkCount - 1;

    /// <summary>
    /// Data starts as an empty array instead of null, so a request made with new() can be written
    /// straight away.
    /// </summary>
    public MayorRequest()
    {
        Seq = 0;
        Kind = 0;
        SiteX = 0;
        SiteZ = 0;
        BaseRevision = 0;
        ChunkIndex = 0;
        ChunkCount = 0;
        Data = Array.Empty<byte>();
    }

    /// Where ChunkIndex sits among the fields of a request — Seq (4), Kind (1), SiteX (4),
    /// SiteZ (4), BaseRevision (4), then ChunkIndex.
    public const int ChunkIndexAt = 4 + 1 + 4 + 4 + 4;

    /// The request waiting in the reader is the first chunk of its message, or too short to hold
    /// a chunk index at all.
    public static bool BeginsAnAsk(NetDataReader r)
        // Reader.Position is the read position itself, so the chunk index is found without touching it.
        => r.AvailableBytes <= ChunkIndexAt || r.RawData[r.Position + ChunkIndexAt] == 0;

    /// <summary>
    /// Message code 30 comes first. The field order here has to match Read and ChunkIndexAt, which
    /// is counted from Seq onward, after this code.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)30);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(SiteX); w.Put(SiteZ);
        w.Put(BaseRevision);
        w.Put(ChunkIndex);
        w.Put(ChunkCount);
        NetVectors.PutBlob(w, Data ?? Array.Empty<byte>());
    }

    /// A message that does not parse says InvalidDataException, never another .NET exception.
    /// A chunk that arrives out of turn is made void by MayorChunkAssembler, not refused here.
    public static MayorRequest Read(NetDataReader r)
        => MayorWireIo.Strictly(r, "request", static r =>
        {
            MayorRequest ask = new()
            {
                Seq = r.GetUInt(),
                Kind = MayorWireIo.Enum<MayorAskKind>(r.GetByte(), "kind of ask"),
                SiteX = r.GetInt(),
                SiteZ = r.GetInt(),
                BaseRevision = r.GetInt(),
                ChunkIndex = r.GetByte(),
                ChunkCount = r.GetByte()
            };
            // The blob is read before the plan checks, so a request whose blob is over 8192 bytes
            // is refused whatever its kind.
            ask.Data = NetVectors.GetBlob(r, 8192);
            MayorWireIo.End(r, "request");

            if (ask.HasPlan)
            {
                // Eight chunks of 8192 bytes is 65536, the most MayorChunks.Split makes and the
                // size of the assembler's buffer.
                if (ask.ChunkCount is < 1 or > 8)
                    throw new InvalidDataException($"A plan of {ask.ChunkCount} chunks (1 to 8).");
                if (ask.ChunkIndex >= ask.ChunkCount)
                    throw new InvalidDataException("A chunk past the end of its plan.");
                // Only the count and the position of a chunk are checked here. The full-size rule
                // for chunks before the last is checked by MayorChunkAssembler.
                if (ask.Data.Length == 0)
                    throw new InvalidDataException("A chunk with nothing in it.");
            }
            else if (ask.ChunkCount != 0 || ask.ChunkIndex != 0 || ask.Data.Length != 0)
                throw new InvalidDataException($"A {ask.Kind} carries no plan.");
            return ask;
        });

    public static bool TryRead(NetDataReader r, out MayorRequest ask)
        => MayorWireIo.Try(r, static r => Read(r), out ask);

    /// The requests that make up one ask: a single one, or one per chunk of the plan of a
    /// Judge or a Commit.
    public static List<MayorRequest> Make(uint seq, MayorAskKind kind, int siteX, int siteZ,
                                          int baseRevision = 0, VillageEdit? plan = null)
    {
        // Every kind without a plan is a single request with no chunk fields, as Read requires.
        if (kind is not (MayorAskKind.Judge or MayorAskKind.Commit))
            return new List<MayorRequest>(1) { new()
            {
                Seq = seq, Kind = kind, SiteX = siteX, SiteZ = siteZ, BaseRevision = baseRevision
            } };

        if (plan is null) throw new ArgumentException($"A {kind} needs a plan.");
        string? problem = plan.Problem();
        if (problem is not null) throw new ArgumentException("The plan is out of bounds: " + problem);

        // Split refuses an empty plan or one over 65536 bytes, so the count is 1 to 8 and the byte
        // casts below never wrap.
        List<byte[]> pieces = MayorChunks.Split(plan.ToJson());
        List<MayorRequest> made = new(pieces.Count);
        for (int i = 0; i < pieces.Count; i++)
            made.Add(new MayorRequest
            {
                Seq = seq, Kind = kind, SiteX = siteX, SiteZ = siteZ, BaseRevision = baseRevision,
                ChunkIndex = (byte)i, ChunkCount = (byte)pieces.Count, Data = pieces[i]
            });
        return made;
    }
}

/// Whose call this is, at what place and against what revision.
public readonly record struct AskKey(uint Seq, MayorAskKind Kind, int SiteX, int SiteZ, int BaseRevision)
{
    public static AskKey Of(in MayorRequest ask)
        => new(ask.Seq, ask.Kind, ask.SiteX, ask.SiteZ, ask.BaseRevision);
}

/// Which village edit a chunk belongs to.
public readonly record struct EditKey(int SiteX, int SiteZ, int Revision, MayorEditFlags Flags)
{
    public static EditKey Of(in VillageEditChunk chunk)
        => new(chunk.SiteX, chunk.SiteZ, chunk.Revision, chunk.Flags);
}

public static class MayorChunks
{
    // A plan over 64 KB is refused rather than cut into a ninth piece.
    public static List<byte[]> Split(string json)
    {
        // Each chunk is a run of UTF-8 bytes, so a letter can be split across two chunks. Only the
        // reassembled whole is decoded.
        byte[] all = System.Text.Encoding.UTF8.GetBytes(json ?? "");
        if (all.Length == 0) throw new ArgumentException("There is nothing to cut into chunks.");
        if (all.Length > 65536)
            throw new ArgumentException($"{all.Length} bytes is past a record's 65536.");

        // Rounds up. For example, 20000 bytes makes (20000 + 8191) / 8192 = 3 pieces: 8192, 8192
        // and 3616.
        int pieces = (all.Length + 8192 - 1) / 8192;
        List<byte[]> made = new(pieces);
        for (int i = 0; i < all.Length; i += 8192)
            made.Add(all[i..Math.Min(all.Length, i + 8192)]);
        return made;
    }

    /// The plan the chunks reassembled into, as text — or null when those bytes are no text at all.
    /// Strict UTF-8: anything that is not text is refused.
    public static string? TextOf(byte[] whole)
    {
        try { return Strict.GetString(whole); }
        catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// The false means no byte order mark is emitted. throwOnInvalidBytes makes bad bytes raise
    /// ArgumentException, which TextOf turns into null, where the default encoding would swap in
    /// replacement letters.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Strict = new(false, throwOnInvalidBytes: true);
}

/// Reassembles one multi-chunk message. A message whose chunks stop arriving, or arrive out of
/// turn, is dropped, and a new first chunk drops the one still open.
public sealed class MayorChunkAssembler<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// 65536 bytes is 8 chunks of 8192, the most Offer accepts, so CopyTo cannot overrun.
    /// </summary>
    private readonly byte[] _buffer = new byte[65536];
    private TKey _key;
    private bool _open;
    private int _next, _count, _bytes;

    /// Messages that were dropped before they finished.
    public int Voided { get; private set; }

    /// A multi-chunk message that has not finished.
    public bool Open => _open;

    /// What the chunks held so far take up.
    public int Bytes => _open ? _bytes : 0;

    public void Reset()
    {
        // Voided counts only messages that were left open, so resetting an assembler with nothing
        // open counts nothing.
        if (_open) Voided++;
        _open = false;
        _bytes = _count = _next = 0;
    }

    /// ChunkState.Complete hands back the whole message in `whole`; anything else leaves it empty.
    public ChunkState Offer(TKey key, int index, int count, ReadOnlySpan<byte> data, out byte[] whole)
    {
        whole = Array.Empty<byte>();

        if (count is < 1 or > 8 || index < 0 || index >= count)
            return Void();

        // A first chunk always starts over, even for the same key, and drops whatever was open.
        if (index == 0)
        {
            if (_open) Voided++;
            _open = true;
            _key = key;
            _count = count;
            _bytes = _next = 0;
        }
        else if (!_open || !_key.Equals(key) || count != _count || index != _next)
            return Void();

        bool last = index == count - 1;
        // Every chunk before the last is full size; the last is what is left over.
        if (!last ? data.Length != 8192 : data.Length is < 1 or > 8192)
            return Void();

        data.CopyTo(_buffer.AsSpan(_bytes));
        _bytes += data.Length;
        _next++;
        if (!last) return ChunkState.Pending;

        // A copy is handed out so the buffer can be reused by the next message.
        whole = _buffer.AsSpan(0, _bytes).ToArray();
        _open = false;
        _bytes = _count = _next = 0;
        return ChunkState.Complete;
    }

    /// Every way to refuse a chunk does the same three things, so the count of messages that arrived
    /// unfinished cannot quietly miss one of them.
    private ChunkState Void()
    {
        if (_open) Voided++;
        _open = false;
        _bytes = _count = _next = 0;
        return ChunkState.Bad;
    }
}

/// The mayor's answer to one ask.
public struct MayorReply
{
    public uint Seq;
    public MayorAskKind Kind;
    public int SiteX, SiteZ;
    public MayorWireOutcome Outcome;
    public string Line;
    public int CoinDelta;
    public int Reputation;
    public int Revision;

    public MayorReply()
    {
        Seq = 0;
        Kind = 0;
        SiteX = 0;
        SiteZ = 0;
        Outcome = MayorWireOutcome.Done;
        Line = "";
        CoinDelta = 0;
        Reputation = 0;
        Revision = 0;
    }

    public readonly bool Ok => Outcome == MayorWireOutcome.Done;
    /// <summary>
    /// When CoinDelta is int.MinValue, negating it overflows and gives int.MinValue back.
    /// </summary>
    public readonly int Spent => CoinDelta < 0 ? -CoinDelta : 0;
    public readonly int Earned => CoinDelta > 0 ? CoinDelta : 0;

    /// What the desk reads: the line the rule spoke, or the outcome's own words when there is none.
    public readonly string Words => Line is { Length: > 0 } line ? line : MayorWire.LineOf(Outcome);

    public readonly void Write(NetDataWriter w)
    {
        // Message code 31. The fields must stay in the order Read expects, with Outcome before
        // SiteX.
        w.Put((byte)31);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put((byte)Outcome);
        w.Put(SiteX); w.Put(SiteZ);
        // Write cuts the line to 160 letters, but Read checks its byte length against 160 * 4.
        // That still holds for any 160 letters, since none of them encodes to more than four
        // bytes.
        MayorWireIo.Put(w, Line, 160);
        w.Put(CoinDelta); w.Put(Reputation); w.Put(Revision);
    }

    public static MayorReply Read(NetDataReader r)
        => MayorWireIo.Strictly(r, "result", static r =>
        {
            MayorReply reply = new()
            {
                Seq = r.GetUInt(),
                Kind = MayorWireIo.Enum<MayorAskKind>(r.GetByte(), "kind of ask"),
                Outcome = MayorWireIo.Enum<MayorWireOutcome>(r.GetByte(), "outcome"),
                SiteX = r.GetInt(),
                SiteZ = r.GetInt(),
                Line = MayorWireIo.Text(r, 160),
                CoinDelta = r.GetInt(),
                Reputation = MayorWireIo.NotNegative(r.GetInt(), "the reputation"),
                Revision = MayorWireIo.NotNegative(r.GetInt(), "the revision")
            };
            MayorWireIo.End(r, "result");
            return reply;
        });

    /// False for a message that does not parse, so the caller drops it instead of trusting what it
    /// read (see MayorRequest.TryRead).
    public static bool TryRead(NetDataReader r, out MayorReply reply)
        => MayorWireIo.Try(r, static r => Read(r), out reply);

    public static MayorReply Of(in MayorRequest ask, MayorResult result) => new()
    {
        Seq = ask.Seq,
        Kind = ask.Kind,
        SiteX = ask.SiteX,
        SiteZ = ask.SiteZ,
        Outcome = MayorWire.FromRule(result.Outcome),
        Line = result.Line ?? "",
        // Earned less spent, held within an int.
        CoinDelta = (int)Math.Clamp((long)result.Earned - result.Spent, int.MinValue, int.MaxValue),
        Reputation = Math.Max(0, result.Reputation),
        Revision = Math.Max(0, result.Revision)
    };

    /// An answer to an ask that never reached the rule: the host said no before it checked.
    public static MayorReply Refusal(in MayorRequest ask, MayorWireOutcome outcome, string? line = null, int revision = 0) => new()
    {
        Seq = ask.Seq,
        Kind = ask.Kind,
        SiteX = ask.SiteX,
        SiteZ = ask.SiteZ,
        Outcome = outcome,
        Line = line ?? "",
        Revision = Math.Max(0, revision)
    };

    /// The answer in the rule's own terms, back on the asking end.
    public readonly MayorResult ToResult()
        => new(Ok, Words, Spent, Earned, Reputation, Revision, MayorWire.ToRule(Outcome));
}

/// The town book's page for one settled place: who its mayor is, its tier and its revision.
public struct TownBookEntry
{
    public int SiteX, SiteZ;
    public bool PlayerMayor;
    public string Mayor;
    public byte Tier;
    public int Revision;
    public bool Assistant;

    public TownBookEntry()
    {
        SiteX = 0;
        SiteZ = 0;
        PlayerMayor = false;
        Mayor = "";
        Tier = 0;
        Revision = 0;
        Assistant = false;
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put(SiteX); w.Put(SiteZ);
        w.Put(PlayerMayor);
        MayorWireIo.Put(w, Mayor, 32);
        w.Put(Tier); w.Put(Revision);
        w.Put(Assistant);
    }

    /// <summary>
    /// This has no Strictly wrapper and no End check, so a bad entry can throw exceptions other
    /// than InvalidDataException, and bytes after it are left for the caller.
    /// </summary>
    public static TownBookEntry Read(NetDataReader r) => new()
    {
        SiteX = r.GetInt(),
        SiteZ = r.GetInt(),
        PlayerMayor = r.GetBool(),
        Mayor = MayorWireIo.Text(r, 32),
        Tier = r.GetByte(),
        Revision = MayorWireIo.NotNegative(r.GetInt(), "a town's revision"),
        Assistant = r.GetBool()
    };
}
