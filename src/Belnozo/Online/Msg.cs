/*
 * Defines the bench message type bytes and the structs that carry bench orders, their results,
 * attribute spends, sleep reports and spawn points over LiteNetLib. Each struct writes its type
 * byte and then its fields, and each Read starts after that byte. BenchOrder is the involved one:
 * which fields follow its fixed part depends on Work, so Read must test Work exactly as Write
 * does. Its cell list is capped per kind by MostCells, and the sender's full count stays on the
 * wire so the reader can flag a cut list through Overfull.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// The bench's wire: the message types 200 to 209 and the limits their payloads keep.
/// </summary>
public static class BenchMsg
{
    public const Msg Order = (Msg)200;
    public const Msg Result = (Msg)201;

    /// <summary>An attribute point spent, and its answer.</summary>
    public const Msg Spend = (Msg)202;
    public const Msg Spent = (Msg)203;

    /// <summary>A sleep's report.</summary>
    public const Msg Slept = (Msg)204;

    /// <summary>A spawn point set: kind and place.</summary>
    public const Msg Spawn = (Msg)205;

    public const byte First = 200;
    public const byte Last = 209;

    public const int MaxText = 192;
    public const int MaxName = 22;
    public const int MaxId = 48;

    /// <summary>
    /// The cells an order may carry per kind. Truncation is the same rule everywhere: a map
    /// over its cap keeps its lowest indices and says so.
    /// </summary>
    public const int MaxWeaponCells = 1_024;
    public const int MaxArmourCells = 6_144;
    public const int MaxAssetCells = 8_192;
    public const int MaxMachineCells = 16_384;

    public const int MaxSpan = 127;

    /// <summary>The most lines a result's bill carries.</summary>
    public const int MaxBill = 24;

    /// <summary>
    /// True for any byte from 200 to 209; 206 to 209 have no named constant here.
    /// </summary>
    public static bool Handles(Msg msg)
    {
        var value = (byte)msg;
        return value is >= First and <= Last;
    }
}

/// <summary>A bench order: the work, its design and its cells.</summary>
public struct BenchOrder
{
    public uint Seq;
    public BenchWork Work;
    public byte Bench;
    public string Name;
    public string DesignId;
    public byte Shape;
    public byte Trim;
    public sbyte SeatX;
    public sbyte SeatY;
    public sbyte SeatZ;
    public short From;
    public byte Slot;
    public string BroughtId;
    public MerchantRef Who;
    public List<DraftCell> Cells;
    public MachineRig Rig;

    /// <summary>
    /// Sets the defaults a fresh order carries: empty strings, From -1, Slot 255, an empty cell
    /// list and a new MerchantRef. default(BenchOrder) and array elements skip this constructor, so
    /// they hold null strings and a null list, which Write sends as empty strings and an empty cell
    /// list.
    /// </summary>
    public BenchOrder()
    {
        Name = "";
        DesignId = "";
        BroughtId = "";
        From = -1;
        Slot = 255;
        Cells = new List<DraftCell>();
        Who = new MerchantRef();
    }

    /// <summary>True when the sender's map held more cells than its kind may carry.</summary>
    public bool Overfull { get; set; }

    /// <summary>
    /// Gives the cell cap for each kind. Any other Work, such as Lesson, gets 0, so its order
    /// carries no cells and any count sent marks it Overfull on read.
    /// </summary>
    public static int MostCells(BenchWork work) => work switch
    {
        BenchWork.Weapon => BenchMsg.MaxWeaponCells,
        BenchWork.Armour => BenchMsg.MaxArmourCells,
        BenchWork.Asset => BenchMsg.MaxAssetCells,
        BenchWork.Machine => BenchMsg.MaxMachineCells,
        _ => 0,
    };

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BenchMsg.Order);
        w.Put(Seq);
        w.Put((byte)Work);
        w.Put(Bench);
        w.Put(Name ?? "");
        w.Put(DesignId ?? "");
        w.Put(Shape);
        w.Put(Trim);
        w.Put(SeatX);
        w.Put(SeatY);
        w.Put(SeatZ);
        w.Put(From);
        w.Put(Slot);
        w.Put(BroughtId ?? "");
        // Lesson orders carry a MerchantRef, and Machine orders carry a presence flag followed by
        // the rig when there is one. Other kinds carry neither, and Read checks Work in the same
        // order to stay aligned.
        if (Work == BenchWork.Lesson)
            Who.Write(w);
        if (Work == BenchWork.Machine)
        {
            w.Put(Rig != null);
            Rig?.Write(w);
        }

        var cells = Cells ?? new List<DraftCell>();
        // The count written is the map's full size, clamped only to the ushort range, while the
        // loop stops at the kind's cap. So a Weapon map of 1,500 cells sends a count of 1,500 but
        // only its first 1,024 cells.
        var count = Math.Min(cells.Count, ushort.MaxValue);
        w.Put((ushort)count);
        for (var i = 0; i < count && i < MostCells(Work); i++)
        {
            var cell = cells[i];
            w.Put(cell.X);
            w.Put(cell.Y);
            w.Put(cell.Z);
            w.Put(cell.Part);
            w.Put(cell.Kind);
        }
    }

    public static BenchOrder Read(NetDataReader r)
    {
        var order = new BenchOrder
        {
            Seq = r.GetUInt(),
            Work = (BenchWork)r.GetByte(),
            Bench = r.GetByte(),
            Name = r.GetString(BenchMsg.MaxName * 4),
            DesignId = r.GetString(BenchMsg.MaxId * 4),
            Shape = r.GetByte(),
            Trim = r.GetByte(),
            SeatX = r.GetSByte(),
            SeatY = r.GetSByte(),
            SeatZ = r.GetSByte(),
            From = r.GetShort(),
            Slot = r.GetByte(),
            BroughtId = r.GetString(BenchMsg.MaxId * 4),
        };
        if (order.Work == BenchWork.Lesson)
            order.Who = MerchantRef.Read(r);
        if (order.Work == BenchWork.Machine && r.GetBool())
            order.Rig = MachineRig.Read(r);

        // Reads only min(count, cap) cells, which are the ones Write sent, and sets Overfull when
        // the count was larger: for the 1,500-cell Weapon map this reads 1,024 cells and sets
        // Overfull.
        int count = r.GetUShort();
        var most = MostCells(order.Work);
        order.Cells = new List<DraftCell>(Math.Min(count, most));
        for (var i = 0; i < count && i < most; i++)
        {
            order.Cells.Add(new DraftCell
            {
                X = r.GetSByte(), Y = r.GetSByte(), Z = r.GetSByte(),
                Part = r.GetByte(), Kind = r.GetByte()
            });
        }
        order.Overfull = count > most;
        return order;
    }
}

/// <summary>A bench order's answer: outcome, line, XP and the bill.</summary>
public struct BenchResult
{
    public uint Seq;
    public ItemOutcome Outcome;
    public string Line;
    public int Xp;
    public List<(byte Item, ushort Count)> Bill;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BenchMsg.Result);
        w.Put(Seq);
        w.Put((byte)Outcome);
        w.Put(Line ?? "");
        w.Put(Xp);
        var bill = Bill ?? new List<(byte Item, ushort Count)>();
        // At most MaxBill (24) bill lines go out, with the count as a byte; each line is an item
        // byte followed by a ushort count.
        var count = Math.Min(bill.Count, BenchMsg.MaxBill);
        w.Put((byte)count);
        for (var i = 0; i < count; i++)
        {
            w.Put(bill[i].Item);
            w.Put(bill[i].Count);
        }
    }

    public static BenchResult Read(NetDataReader r)
    {
        var result = new BenchResult
        {
            Seq = r.GetUInt(),
            Outcome = (ItemOutcome)r.GetByte(),
            Line = r.GetString(BenchMsg.MaxText),
            Xp = r.GetInt(),
            Bill = new List<(byte Item, ushort Count)>(),
        };
        // The count is clamped to 24 again on read, and Line is read with the MaxText cap of 192.
        var count = Math.Min((int)r.GetByte(), BenchMsg.MaxBill);
        for (var i = 0; i < count; i++)
            result.Bill.Add((r.GetByte(), r.GetUShort()));
        return result;
    }
}

public struct AttributeSpend
{
    public uint Seq;
    public byte Attribute;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BenchMsg.Spend);
        w.Put(Seq);
        w.Put(Attribute);
    }

    public static AttributeSpend Read(NetDataReader r) =>
        new AttributeSpend { Seq = r.GetUInt(), Attribute = r.GetByte() };
}

public struct AttributeSpent
{
    public uint Seq;
    public ItemOutcome Outcome;
    public byte Attribute;
    public byte Value;
    public ushort Unspent;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BenchMsg.Spent);
        w.Put(Seq);
        w.Put((byte)Outcome);
        w.Put(Attribute);
        w.Put(Value);
        w.Put(Unspent);
        w.Put(Line ?? "");
    }

    public static AttributeSpent Read(NetDataReader r) => new AttributeSpent
    {
        Seq = r.GetUInt(),
        Outcome = (ItemOutcome)r.GetByte(),
        Attribute = r.GetByte(),
        Value = r.GetByte(),
        Unspent = r.GetUShort(),
        Line = r.GetString(BenchMsg.MaxText),
    };
}

public struct SleepReport
{
    public uint Seq;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BenchMsg.Slept);
        w.Put(Seq);
    }

    public static SleepReport Read(NetDataReader r) => new SleepReport { Seq = r.GetUInt() };
}

public struct SpawnSet
{
    public uint Seq;
    public ItemOutcome Outcome;
    public SpawnKind Kind;
    public Vector3 At;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)BenchMsg.Spawn);
        w.Put(Seq);
        w.Put((byte)Outcome);
        w.Put((byte)Kind);
        // At is written as three raw floats, X then Y then Z, and Read takes them back in the same
        // order.
        w.Put(At.X);
        w.Put(At.Y);
        w.Put(At.Z);
        w.Put(Line ?? "");
    }

    public static SpawnSet Read(NetDataReader r) => new SpawnSet
    {
        Seq = r.GetUInt(),
        Outcome = (ItemOutcome)r.GetByte(),
        Kind = (SpawnKind)r.GetByte(),
        At = new Vector3(Finite(r.GetFloat()), Finite(r.GetFloat()), Finite(r.GetFloat())),
        Line = r.GetString(BenchMsg.MaxText),
    };

    /// <summary>
    /// Read passes each coordinate through here, so a NaN or infinite component arrives as 0: a
    /// sent (NaN, 5, 2) reads as (0, 5, 2).
    /// </summary>
    private static float Finite(float v) => float.IsFinite(v) ? v : 0f;
}
