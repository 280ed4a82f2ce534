/*
 * Defines the homestead messages sent over LiteNetLib: a client ask, the server's result, ledger
 * updates built from homestead summaries, and plan content, plus packing and checked unpacking of
 * plans. Each Write puts a leading type byte (40 to 43) before its fields, but Read starts at the
 * first field, so the caller must consume that byte before calling Read. Counts and blob sizes are
 * capped on both sides with InvalidDataException. Strings are written unbounded but read back with
 * a cap. TryUnpack inflates a plan under a byte ceiling, optionally counts its lists against
 * rules, then deserializes it.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.World.Homesteads;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// A client's request about a homestead. Read accepts Kind only from 1 to 10, and Packed can carry
/// a packed plan of up to 65536 bytes.
/// </summary>
public struct HsAsk
{
    public uint Seq;
    public HsAskKind Kind;
    public string Homestead = "";
    public int BaseRevision;
    public int MinX;
    public int MinZ;
    public string Name = "";
    public MerchantRef Who = new();
    public byte[] Packed = Array.Empty<byte>();

    public HsAsk() { }

    public readonly void Write(NetDataWriter w)
    {
        if ((Packed?.Length ?? 0) > 65536)
            throw new InvalidDataException("An ask carries at most 65536 packed bytes.");
        w.Put((byte)40);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(Homestead ?? "", 0);
        w.Put(BaseRevision);
        w.Put(MinX);
        w.Put(MinZ);
        w.Put(Name ?? "", 0);
        Who.Write(w);
        NetVectors.PutBlob(w, Packed);
    }

    public static HsAsk Read(NetDataReader r)
    {
        // Fields are read in the order Write puts them after its type byte, with 40 and 24 as the
        // limits for Homestead and Name.
        var a = new HsAsk
        {
            Seq = r.GetUInt(), Kind = (HsAskKind)r.GetByte(), Homestead = HsMsg.Text(r, 40), BaseRevision = r.GetInt(),
            MinX = r.GetInt(), MinZ = r.GetInt(), Name = HsMsg.Text(r, 24), Who = MerchantRef.Read(r),
        };
        a.Packed = NetVectors.GetBlob(r, 65536);
        if ((byte)a.Kind is < 1 or > 10)
            throw new InvalidDataException($"No such ask: {(byte)a.Kind}.");
        return a;
    }
}

/// <summary>
/// The server's answer to an HsAsk, paired with it by Seq. Its three owed amounts are clamped to 0
/// or more both when written and when read.
/// </summary>
public struct HsResult
{
    public uint Seq;
    public HsAskKind Kind;
    public HsOutcome Outcome = HsOutcome.Done;
    public string Line = "";
    public string Homestead = "";
    public int Revision;
    public int OwedDeeds;
    public int OwedStone;
    public int OwedAssets;

    public HsResult() { }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)41);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put((byte)Outcome);
        // Line is cut to 96 characters because Read accepts at most 96.
        w.Put(Cut(Line, 96), 0);
        w.Put(Homestead ?? "", 0);
        w.Put(Revision);
        w.Put(Math.Max(0, OwedDeeds));
        w.Put(Math.Max(0, OwedStone));
        w.Put(Math.Max(0, OwedAssets));
    }

    public static HsResult Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Kind = (HsAskKind)r.GetByte(), Outcome = (HsOutcome)r.GetByte(),
        Line = r.GetString(96), Homestead = r.GetString(40), Revision = r.GetInt(),
        OwedDeeds = Math.Max(0, r.GetInt()), OwedStone = Math.Max(0, r.GetInt()), OwedAssets = Math.Max(0, r.GetInt()),
    };

    /// <summary>
    /// Returns "" for null or empty input. A longer line is cut to max characters and then stripped
    /// of trailing whitespace, so the result can be shorter than max.
    /// </summary>
    public static string Cut(string line, int max)
    {
        if (string.IsNullOrEmpty(line)) return "";
        return line.Length <= max ? line : line.Substring(0, max).TrimEnd();
    }
}

public sealed class HsSummary
{
    public string Id = "";
    public long Owner;
    public string OwnerName = "";
    public string Name = "";
    public int FounderX;
    public int FounderZ;
    public List<(sbyte I, sbyte J)> Squares = new();
    public int Revision;
    public int DeskX;
    public int DeskZ;
    public byte DeskRotation;
    public bool HasStation;
    public int StationX;
    public int StationZ;
    public byte StationRotation;
    public bool Review;
    public long Founded;

    public static HsSummary Of(HomesteadRecord record)
    {
        // The checked cast throws OverflowException for a square coordinate outside -128 to 127
        // instead of wrapping it. Rotations keep only their low two bits, so 5 becomes 1. Without
        // a station, its coordinates and rotation are all 0.
        return new HsSummary
        {
            Id = record.Id, Owner = record.Owner, OwnerName = record.OwnerName ?? "", Name = record.Name ?? "",
            FounderX = record.FounderX, FounderZ = record.FounderZ,
            Squares = record.Squares.Select(s => checked(((sbyte)s.I, (sbyte)s.J))).ToList(),
            Revision = record.Revision,
            DeskX = record.Desk.X, DeskZ = record.Desk.Z, DeskRotation = (byte)(record.Desk.Rotation & 3),
            HasStation = record.Station != null, StationX = record.Station?.X ?? 0, StationZ = record.Station?.Z ?? 0,
            StationRotation = (byte)((record.Station?.Rotation ?? 0) & 3),
            Review = record.Review, Founded = record.FoundedUtc,
        };
    }

    // The account's own town is filed with owner 0.
    public HomesteadRecord ToRecord(long mine)
    {
        return new HomesteadRecord
        {
            Id = Id, Owner = Owner == mine ? 0 : Owner, OwnerName = OwnerName, Name = Name,
            FounderX = FounderX, FounderZ = FounderZ,
            Squares = Squares.Select(s => new Lattice(s.I, s.J)).ToList(),
            Desk = new DeskSpot { X = DeskX, Z = DeskZ, Rotation = DeskRotation },
            Revision = Revision, FoundedUtc = Founded, Review = Review,
            Station = HasStation ? new BalloonStation { X = StationX, Z = StationZ, Rotation = StationRotation } : null,
        };
    }

    public void Write(NetDataWriter w)
    {
        // This is the same 100-square limit Read applies. The count goes out as a ushort and each
        // square as two signed bytes.
        if (Squares.Count > 100)
            throw new InvalidDataException("A summary names at most 100 squares.");
        w.Put(Id ?? "", 0);
        w.Put(Owner);
        w.Put(OwnerName ?? "", 0);
        w.Put(Name ?? "", 0);
        w.Put(FounderX);
        w.Put(FounderZ);
        w.Put((ushort)Squares.Count);
        foreach ((sbyte i, sbyte j) in Squares) { w.Put(i); w.Put(j); }
        w.Put(Revision);
        w.Put(DeskX);
        w.Put(DeskZ);
        w.Put(DeskRotation);
        w.Put(HasStation);
        // Station fields are present only when the flag is true, so Read must test the same flag
        // at the same point to stay aligned.
        if (HasStation) { w.Put(StationX); w.Put(StationZ); w.Put(StationRotation); }
        w.Put(Review);
        w.Put(Founded);
    }

    public static HsSummary Read(NetDataReader r)
    {
        var s = new HsSummary
        {
            Id = r.GetString(40), Owner = r.GetLong(),
            OwnerName = r.GetString(40), Name = r.GetString(24),
            FounderX = r.GetInt(), FounderZ = r.GetInt(),
        };
        int count = r.GetUShort();
        // Each square takes two bytes, so a count above half the remaining bytes is refused; for
        // example, 50 squares need 100 bytes still unread.
        if (count > 100 || count * 2 > r.AvailableBytes)
            throw new InvalidDataException($"A summary names {count} squares.");
        for (int i = 0; i < count; i++) s.Squares.Add((r.GetSByte(), r.GetSByte()));
        s.Revision = r.GetInt();
        s.DeskX = r.GetInt();
        s.DeskZ = r.GetInt();
        s.DeskRotation = r.GetByte();
        s.HasStation = r.GetBool();
        if (s.HasStation)
        {
            s.StationX = r.GetInt();
            s.StationZ = r.GetInt();
            s.StationRotation = r.GetByte();
        }
        s.Review = r.GetBool();
        s.Founded = r.GetLong();
        return s;
    }
}

public struct HsLedger
{
    public bool Replace;
    public long Mine;
    public bool OnlineOpen;
    public List<HsSummary> Upserts = new();
    public List<string> Removed = new();

    public HsLedger() { }

    public readonly void Write(NetDataWriter w)
    {
        if (Upserts.Count > 64 || Removed.Count > 256)
            throw new InvalidDataException("A ledger message names too many homesteads.");
        w.Put((byte)42);
        w.Put(Replace);
        w.Put(Mine);
        w.Put(OnlineOpen);
        w.Put((ushort)Upserts.Count);
        foreach (HsSummary s in Upserts) s.Write(w);
        w.Put((ushort)Removed.Count);
        foreach (string id in Removed) w.Put(id ?? "", 0);
    }

    public static HsLedger Read(NetDataReader r)
    {
        var l = new HsLedger { Replace = r.GetBool(), Mine = r.GetLong(), OnlineOpen = r.GetBool() };
        int upserts = r.GetUShort();
        if (upserts > 64)
            throw new InvalidDataException($"A ledger message names {upserts} homesteads.");
        for (int i = 0; i < upserts; i++) l.Upserts.Add(HsSummary.Read(r));
        int removed = r.GetUShort();
        // Each id needs at least one byte, so more removals than bytes left is refused before any
        // string is read.
        if (removed > 256 || removed > r.AvailableBytes)
            throw new InvalidDataException($"A ledger message removes {removed} homesteads.");
        for (int i = 0; i < removed; i++) l.Removed.Add(r.GetString(40));
        return l;
    }

    // Splits a ledger into messages of at most 64 summaries, 256 removals and about 8192 bytes of
    // summaries each; a summary is never split.
    public static List<HsLedger> Pack(bool replace, long mine, bool onlineOpen, IEnumerable<HsSummary> upserts, IEnumerable<string> removed)
    {
        // Removals are placed first, then summaries. Only the first message keeps the caller's
        // Replace value, because Next starts every later one with Replace false. With 300
        // removals, the first message holds 256 and the second holds 44 plus the first summaries.
        var packed = new List<HsLedger>();
        var writer = new NetDataWriter();
        var message = new HsLedger { Replace = replace, Mine = mine, OnlineOpen = onlineOpen };
        int size = 0;
        foreach (string id in removed)
        {
            if (message.Removed.Count >= 256)
                { packed.Add(message); message = Next(); size = 0; }
            message.Removed.Add(id);
        }
        foreach (HsSummary summary in upserts)
        {
            // Each summary is written alone into a scratch writer only to measure its byte length.
            writer.Reset();
            summary.Write(writer);
            int entry = writer.Length;
            // A non-empty message is closed at 64 summaries or when the next summary would pass
            // 8192 bytes. An empty message always takes the summary, so an oversized one gets a
            // message of its own. With 3000-byte summaries, two fit (6000) and a third would make
            // 9000.
            if (message.Upserts.Count > 0 && (message.Upserts.Count >= 64 || size + entry > 8192))
                { packed.Add(message); message = Next(); size = 0; }
            message.Upserts.Add(summary);
            size += entry;
        }
        packed.Add(message);
        return packed;

        HsLedger Next() => new() { Replace = false, Mine = mine, OnlineOpen = onlineOpen };
    }
}

/// <summary>
/// Content is either packed plan bytes, or Same with no bytes, or neither, which Forget reports.
/// </summary>
public struct HsContent
{
    public string Id = "";
    public int Revision;
    public byte[] Packed = Array.Empty<byte>();
    public bool Same;

    public HsContent() { }

    public readonly bool Forget => (Packed?.Length ?? 0) == 0 && !Same;

    public readonly void Write(NetDataWriter w)
    {
        if ((Packed?.Length ?? 0) > 65536) throw new InvalidDataException("A content carries at most 65536 packed bytes.");
        if (Same && (Packed?.Length ?? 0) > 0) throw new InvalidDataException("A content that says the plan is the same carries no plan.");
        w.Put((byte)43);
        w.Put(Id ?? "", 0);
        w.Put(Revision);
        NetVectors.PutBlob(w, Packed ?? Array.Empty<byte>());
        w.Put(Same);
    }

    public static HsContent Read(NetDataReader r)
    {
        var c = new HsContent { Id = HsMsg.Text(r, 40), Revision = r.GetInt(), Packed = NetVectors.GetBlob(r, 65536), Same = r.GetBool() };
        if (c.Same && c.Packed.Length != 0) throw new InvalidDataException("A content that says the plan is the same carries no plan.");
        return c;
    }
}

public static class HsPlans
{
    static readonly JsonSerializerOptions Compact = new(SaveSystem.JsonOptions) { WriteIndented = false };

    public static byte[] Pack(HomesteadPlan plan) => NetProtocol.Pack(JsonSerializer.Serialize(plan, Compact));

    // What decompression stops at: a plan is a few kilobytes, so this is far above any honest
    // plan while still being a ceiling.
    public const int MaxUnpacked = 256 * 1024;

    /// <summary>
    /// Walks only the root object's top-level properties and counts the elements of known lists
    /// without building them. It returns the refusal text for the first list over its cap. It
    /// returns null when all lists fit, when the root is not an object, or when the JSON cannot be
    /// read, leaving the deserializer to decide.
    /// </summary>
    static string? OverTheCaps(ReadOnlySpan<byte> json, HomesteadRules caps)
    {
        try
        {
            var r = new Utf8JsonReader(json, new JsonReaderOptions());
            if (!r.Read() || r.TokenType != JsonTokenType.StartObject) return null;
            while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
            {
                string name = r.GetString() ?? "";
                r.Read();
                int cap = name switch
                {
                    "buildings" => caps.MaxBuildings,
                    "props" => caps.MaxProps,
                    "treeClear" or "roads" or "plots" or "walls" or "suspendedWalls" => caps.MaxRuns,
                    "wallGates" => caps.MaxWallGates,
                    _ => -1,                                                // not a list a plan has: ignore
                };
                if (cap < 0 || r.TokenType != JsonTokenType.StartArray) { r.Skip(); continue; }
                int count = 0;
                // Each element is counted and then skipped, so a nested object counts once. A cap
                // of 50 props fails at the 51st.
                while (r.Read() && r.TokenType != JsonTokenType.EndArray)
                    if (++count > cap) return name == "props" ? "TOO MANY PIECES" : "TOO MUCH";
                else r.Skip();
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }
        return null;
    }

    public static bool TryUnpack(byte[]? packed, out HomesteadPlan plan, out string why, HomesteadRules? caps = null)
    {
        plan = new HomesteadPlan();
        why = "";
        // On every failure, plan stays a new empty HomesteadPlan and why holds a short reason.
        if (packed is null || packed.Length == 0) { why = "NO PLAN"; return false; }
        try
        {
            // A stream rather than one call: the caller's number is never allowed to be the one
            // that decides how much inflating this blob does.
            using MemoryStream block = new(packed);
            using var brotli = new System.IO.Compression.BrotliStream(block, System.IO.Compression.CompressionMode.Decompress);
            using MemoryStream json = new();
            var buffer = new byte[16 * 1024];
            int got;
            while ((got = brotli.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The check runs before each write, so a blob may inflate to exactly MaxUnpacked
                // (262144 bytes) but not one byte more.
                if (json.Length + got > MaxUnpacked) { why = "TOO BIG"; return false; }
                json.Write(buffer, 0, got);
            }
            // GetBuffer exposes the whole backing array, which can be longer than the data, so
            // only the first Length bytes are used.
            if (caps is not null && OverTheCaps(json.GetBuffer().AsSpan(0, (int)json.Length), caps) is { } over)
                { why = over; return false; }
            var value = System.Text.Json.JsonSerializer.Deserialize<HomesteadPlan>(json.GetBuffer().AsSpan(0, (int)json.Length), Compact);
            if (value is null) { why = "NOT A PLAN"; return false; }
            plan = value.Copy();
            return true;
        }
        catch (Exception e) when (e is JsonException or IOException or System.IO.InvalidDataException
            or ArgumentException or InvalidOperationException or NotSupportedException)
        { why = "NOT A PLAN"; return false; }
    }
}
