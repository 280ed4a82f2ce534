/*
 * Defines the boss fight's message type bytes and, for each message, a struct that writes its type
 * byte and payload to a LiteNetLib NetDataWriter and reads the payload back from a NetDataReader.
 * Each Write puts the type byte first, but each Read starts at the field after it, so a caller
 * must already have read that byte and picked the struct from it. Reads mirror writes field for
 * field. Strings are read with the caps declared in BossMsg, null strings are sent as empty, and a
 * frame that is too long comes back as null instead of a struct.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// The boss fight's wire: the message types 130 to 139 and the limits their payloads keep.
/// </summary>
public static class BossMsg
{
    public const Msg Begin = (Msg)130;
    public const Msg Report = (Msg)131;
    public const Msg Answer = (Msg)132;
    public const Msg AllyBegin = (Msg)133;
    public const Msg AllyReady = (Msg)134;
    public const Msg Frame = (Msg)135;
    public const Msg AllyEnd = (Msg)136;

    public const byte First = 130;
    public const byte Last = 139;

    public const int MaxDesign = 64;
    public const int MaxLine = 120;
    public const int MaxLines = 8;
    public const int MaxFrame = 1000;
    /// <summary>
    /// A frame message carries these bytes before its data, in the order BossFrame.Write puts them:
    /// 1 type byte, 4 for the uint ticket and 2 for the ushort length, so 1 + 4 + 2 = 7.
    /// </summary>
    public const int FrameOverhead = 7;
    public const int MaxName = 32;

    /// <summary>
    /// True for any byte from 130 to 139, including 137 to 139, which no constant here names.
    /// </summary>
    public static bool Handles(Msg msg)
    {
        var value = (byte)msg;
        return value is >= First and <= Last;
    }

    /// <summary>Whether the server sends this type to clients.</summary>
    public static bool ForClient(Msg msg) =>
        msg is Begin or Answer or AllyBegin or Frame or AllyEnd;
}

public struct BossBegin
{
    public uint Ticket;
    public string Design;
    public Vector3 From;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BossMsg.Begin);
        w.Put(Ticket);
        w.Put(Design ?? "");
        NetVectors.PutVector(w, From);
    }

    public static BossBegin Read(NetDataReader r) => new BossBegin
    {
        Ticket = r.GetUInt(),
        Design = r.GetString(BossMsg.MaxDesign),
        From = NetVectors.GetVector(r),
    };
}

public struct BossReport
{
    public uint Ticket;
    public BossReportKind Kind;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BossMsg.Report);
        w.Put(Ticket);
        w.Put((byte)Kind);
    }

    public static BossReport Read(NetDataReader r) =>
        new BossReport { Ticket = r.GetUInt(), Kind = (BossReportKind)r.GetByte() };
}

public struct BossAnswer
{
    public uint Ticket;
    public BossReportKind About;
    public BossVerdict Verdict;
    public List<string> Lines;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BossMsg.Answer);
        w.Put(Ticket);
        w.Put((byte)About);
        w.Put((byte)Verdict);
        var lines = Lines ?? new List<string>();
        // The count goes out as a byte and is clamped to MaxLines first, so a list of 10 lines
        // sends a count of 8 and only its first 8 lines; a null list sends 0, and a null line is
        // sent as empty.
        w.Put((byte)Math.Min(lines.Count, BossMsg.MaxLines));
        for (var i = 0; i < Math.Min(lines.Count, BossMsg.MaxLines); i++)
            w.Put(lines[i] ?? "");
    }

    public static BossAnswer Read(NetDataReader r)
    {
        var answer = new BossAnswer
        {
            Ticket = r.GetUInt(),
            About = (BossReportKind)r.GetByte(),
            Verdict = (BossVerdict)r.GetByte(),
            Lines = new List<string>(),
        };
        // The count is clamped to 8 again on read, and each line is read with the MaxLine cap of
        // 120.
        var count = Math.Min((int)r.GetByte(), BossMsg.MaxLines);
        for (var i = 0; i < count; i++)
            answer.Lines.Add(r.GetString(BossMsg.MaxLine));
        return answer;
    }
}

public struct BossAllyBegin
{
    public uint Ticket;
    public string Design;
    public Vector3 From;
    public string Captain;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BossMsg.AllyBegin);
        w.Put(Ticket);
        w.Put(Design ?? "");
        NetVectors.PutVector(w, From);
        w.Put(Captain ?? "");
    }

    public static BossAllyBegin Read(NetDataReader r) => new BossAllyBegin
    {
        Ticket = r.GetUInt(),
        Design = r.GetString(BossMsg.MaxDesign),
        From = NetVectors.GetVector(r),
        Captain = r.GetString(BossMsg.MaxName),
    };
}

public struct BossAllyReady
{
    public uint Ticket;
    public bool Ready;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BossMsg.AllyReady);
        w.Put(Ticket);
        w.Put(Ready);
    }

    public static BossAllyReady Read(NetDataReader r) =>
        new BossAllyReady { Ticket = r.GetUInt(), Ready = r.GetBool() };
}

public struct BossFrame
{
    public uint Ticket;
    public byte[] Data;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BossMsg.Frame);
        w.Put(Ticket);
        var data = Data ?? Array.Empty<byte>();
        // The length is written as a ushort, so data over 65,535 bytes is cut to its first 65,535;
        // Read on the other end accepts at most MaxFrame of them.
        var length = Math.Min(data.Length, ushort.MaxValue);
        w.Put((ushort)length);
        w.Put(data, 0, length);
    }

    /// <summary>The frame, or null when it is longer than a frame may be or than what arrived.</summary>
    public static BossFrame? Read(NetDataReader r)
    {
        // The ticket is consumed before the length check, so a rejected frame has still moved the
        // reader past its ticket and length. With length 1,200, or with length 500 when only 300
        // bytes remain, the result is null and the data is left unread.
        var ticket = r.GetUInt();
        int length = r.GetUShort();
        if (length > BossMsg.MaxFrame || r.AvailableBytes < length)
            return null;
        var data = new byte[length];
        r.GetBytes(data, 0, length);
        return new BossFrame { Ticket = ticket, Data = data };
    }
}
