using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// One painted cell of a request, with its coordinates clamped to shorts so that a
/// design stays small on the wire.
/// </summary>
public struct JobCellLine
{
    public short X, Y, Z;
    public int   Paint;
    public byte  Side;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(X);
        w.Put(Y);
        w.Put(Z);
        w.Put(Paint);
        w.Put(Side);
    }

    public static JobCellLine Read(NetDataReader r) => new()
    {
        X = r.GetShort(),
        Y = r.GetShort(),
        Z = r.GetShort(),
        Paint = r.GetInt(),
        Side = r.GetByte(),
    };

    /// <summary>
    /// Coordinates outside the short range are pinned to its ends rather than wrapped; for example
    /// an X of 40000 is sent as 32767, so far cells land on the edge.
    /// </summary>
    public static JobCellLine Of(JobCell cell) => new()
    {
        X = (short)Math.Clamp(cell.X, short.MinValue, short.MaxValue),
        Y = (short)Math.Clamp(cell.Y, short.MinValue, short.MaxValue),
        Z = (short)Math.Clamp(cell.Z, short.MinValue, short.MaxValue),
        Paint = cell.Paint,
        Side = (byte)cell.Side,
    };

    /// <summary>
    /// Side is cast back without checking, so any byte the sender put becomes an ArmourSide.
    /// </summary>
    public readonly JobCell ToCell() => new(X, Y, Z, Paint, (ArmourSide)Side);
}

/// <summary>
/// One request asked of one employer: what is asked, who is asked, and any cells that
/// go with it.
/// </summary>
public struct JobRequest
{
    public uint        Seq;
    public JobAsk      Kind;
    public MerchantRef Employer;
    /// <summary>At most 4096 cells cross the wire.</summary>
    public List<JobCellLine> Cells;

    public JobRequest()
    {
        Seq = 0;
        Kind = 0;
        Employer = new MerchantRef();
        Cells = new();
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)217);
        w.Put(Seq);
        w.Put((byte)Kind);
        Employer.Write(w);

        var cells = Cells ?? new List<JobCellLine>();
        // Only the first 4096 cells are sent; the count goes out as a ushort.
        int n = Math.Min(cells.Count, 4096);
        w.Put((ushort)n);
        for (int k = 0; k < n; k++) cells[k].Write(w);
    }

    public static JobRequest Read(NetDataReader r)
    {
        var v = new JobRequest { Seq = r.GetUInt(), Kind = (JobAsk)r.GetByte(), Employer = MerchantRef.Read(r) };
        // Reading clamps to the same 4096, bounding how much one request can allocate.
        int n = Math.Min((int)r.GetUShort(), 4096);
        for (int k = 0; k < n; k++) v.Cells.Add(JobCellLine.Read(r));
        return v;
    }
}

/// <summary>
/// The employer's answer to one <see cref="JobRequest"/>, carrying the same
/// <see cref="Seq"/> back.
/// </summary>
public struct JobAnswer
{
    public uint  Seq;
    public JobWhat What;
    public string Line;
    public string Piece;
    public byte  Trade;
    public float Seconds;
    /// <summary>Where the trade stands.</summary>
    public Vector3 Stand;
    public Vector3 Bench;
    public float Bearing;
    public int BlocksOff;
    public int Coins;
    public int Reputation;
    public bool Passed;
    public string Headline;

    public JobAnswer()
    {
        Seq = 0;
        What = 0;
        Trade = 0;
        Seconds = 0f;
        Stand = Bench = default;
        Bearing = 0f;
        BlocksOff = 0;
        Coins = Reputation = 0;
        Passed = false;
        Line = Piece = Headline = "";
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)218);
        w.Put(Seq);
        w.Put((byte)What);
        w.Put(Line ?? "");
        w.Put(Piece ?? "");
        w.Put(Trade);
        w.Put(Seconds);
        NetVectors.PutVector(w, Stand);
        NetVectors.PutVector(w, Bench);
        w.Put(Bearing);
        w.Put(BlocksOff);
        w.Put(Coins);
        w.Put(Reputation);
        w.Put(Passed);
        w.Put(Headline ?? "");
    }

    public static JobAnswer Read(NetDataReader r) => new()
    {
        Seq        = r.GetUInt(),
        What       = (JobWhat)r.GetByte(),
        Line       = r.GetString(96),
        Piece      = r.GetString(96),
        Trade      = r.GetByte(),
        Seconds    = r.GetFloat(),
        Stand      = NetVectors.GetVector(r),
        Bench      = NetVectors.GetVector(r),
        Bearing    = r.GetFloat(),
        BlocksOff  = r.GetInt(),
        Coins      = r.GetInt(),
        Reputation = r.GetInt(),
        Passed     = r.GetBool(),
        Headline   = r.GetString(96),
    };
}

/// <summary>One mounted seat at one trade's bench, in the shape the client's registry uses.</summary>
public struct TableLine
{
    public string Key;
    public int NetId;
    public byte Trade;
    public Vector3 Bench;
    public float Bearing;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(Key ?? "");
        w.Put(NetId);
        w.Put(Trade);
        NetVectors.PutVector(w, Bench);
        w.Put(Bearing);
    }

    public static TableLine Read(NetDataReader r) => new()
    {
        Key = r.GetString(96),
        NetId = r.GetInt(),
        Trade = r.GetByte(),
        Bench = NetVectors.GetVector(r),
        Bearing = r.GetFloat(),
    };
}

/// <summary>
/// Every mounted seat, sent in full rather than as a delta, so there is no state to
/// forget.
/// </summary>
public struct JobTables
{
    public List<TableLine> Tables;

    public JobTables() => Tables = new();

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)219);
        var t = Tables ?? new List<TableLine>();
        // At most 64 seats go out, with the count in one byte; later entries are dropped.
        int n = Math.Min(t.Count, 64);
        w.Put((byte)n);
        for (int k = 0; k < n; k++) t[k].Write(w);
    }

    public static JobTables Read(NetDataReader r)
    {
        var v = new JobTables();
        int n = Math.Min((int)r.GetByte(), 64);
        for (int k = 0; k < n; k++) v.Tables.Add(TableLine.Read(r));
        return v;
    }

    /// <summary>
    /// The seats worth registering: duplicate keys and duplicate ids are skipped. Order is
    /// kept, so the first seat given a key is the one that stays.
    /// </summary>
    public static List<TableLine> Visible(IEnumerable<TableLine> told)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var ids = new HashSet<int>();
        var shown = new List<TableLine>();
        foreach (var table in told) {
            // The id is added to its set even when the key check fails, so a seat skipped for its
            // key still claims its id.
            if (keys.Contains(table.Key ?? "") || !ids.Add(table.NetId)) continue;
            // A null key counts as the empty string, so only one keyless seat is kept.
            keys.Add(table.Key ?? "");
            shown.Add(table);
        }
        return shown;
    }
}
