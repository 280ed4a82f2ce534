/*
 * Defines the item, counter and trade messages and their message ids. Each Write starts with its
 * id byte from ItemMsg, and Read begins after it, so the caller consumes that byte first. Strings
 * are written without a limit but read back with MaxText. List lengths are cut to MaxLines or
 * MaxGoods on both sides, and Seq pairs a request with its answer.
 */
using Belnozo.Core;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// Ids 180 to 186 are named, but Handles accepts the whole block from 180 to 189.
/// </summary>
public static class ItemMsg
{
    public const Msg Request = (Msg)180;
    public const Msg Result = (Msg)181;
    public const Msg Settled = (Msg)182;
    public const Msg CounterAsk = (Msg)183;
    public const Msg Counter = (Msg)184;
    public const Msg Trade = (Msg)185;
    public const Msg TradeResult = (Msg)186;

    public const byte First = (byte)Request;
    public const byte Last = 189;
    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    public const int MaxText = 96;
    public const int MaxLines = 24;
    public const int MaxPerLine = 99;
    public const int MaxGoods = 64;          // one answer's mixed shop list, well above any honest one
}

/// <summary>
/// An item action request. Read takes every field in the order Write puts them and caps both ids at
/// MaxText.
/// </summary>
public struct ItemRequest
{
    public uint Seq;                // echoed on the answer
    public ItemKind Kind;
    public ItemFlags Flags;
    public short From = -1;
    public short To = -1;
    public string Id = "";
    public string OtherId = "";
    public int Count;
    public int Amount;
    public byte Slot;

    public ItemRequest() { }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)ItemMsg.Request); // the single authority for the value
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put((byte)Flags);
        w.Put(From);
        w.Put(To);
        w.Put(Id ?? "", 0);
        w.Put(OtherId ?? "", 0);
        w.Put(Count);
        w.Put(Amount);
        w.Put(Slot);
    }

    public static ItemRequest Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Kind = (ItemKind)r.GetByte(), Flags = (ItemFlags)r.GetByte(),
        From = r.GetShort(), To = r.GetShort(), Id = r.GetString(ItemMsg.MaxText),
        OtherId = r.GetString(ItemMsg.MaxText), Count = r.GetInt(), Amount = r.GetInt(),
        Slot = r.GetByte(),
    };
}

public struct ItemResult
{
    public uint Seq;
    public ItemOutcome Outcome;
    /// <summary>
    /// Line has no initializer, so a default result holds null, which Write sends as an empty
    /// string.
    /// </summary>
    public string Line;
    public readonly void Write(NetDataWriter w) { w.Put((byte)ItemMsg.Result); w.Put(Seq); w.Put((byte)Outcome); w.Put(Line ?? "", 0); }
    public static ItemResult Read(NetDataReader r) => new() { Seq = r.GetUInt(), Outcome = (ItemOutcome)r.GetByte(), Line = r.GetString(ItemMsg.MaxText) };
}

public struct ItemSettled
{
    public uint Seq;
    public readonly void Write(NetDataWriter w) { w.Put((byte)ItemMsg.Settled); w.Put(Seq); }
    public static ItemSettled Read(NetDataReader r) => new() { Seq = r.GetUInt() };
}

public struct MerchantRef
{
    public int X;
    public int Z;
    public string Type = "";
    public string Name = "";

    public MerchantRef() { }

    public readonly void Write(NetDataWriter w) { w.Put(X); w.Put(Z); w.Put(Type ?? "", 0); w.Put(Name ?? "", 0); }
    public static MerchantRef Read(NetDataReader r) => new() { X = r.GetInt(), Z = r.GetInt(), Type = r.GetString(ItemMsg.MaxText), Name = r.GetString(ItemMsg.MaxText) };

    /// <summary>
    /// Type is compared ignoring case and Name exactly, so the types "Stall" and "stall" match, but
    /// names that differ only in case do not.
    /// </summary>
    public readonly bool Is(MerchantRef other) =>
        X == other.X && Z == other.Z
        && string.Equals(Type, other.Type, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Name, other.Name, StringComparison.Ordinal);

    public override readonly string ToString() => $"{X},{Z},{Type},{Name}";
}

public struct CounterAsk
{
    public MerchantRef Who;
    public readonly void Write(NetDataWriter w) { w.Put((byte)ItemMsg.CounterAsk); Who.Write(w); }
    public static CounterAsk Read(NetDataReader r) => new() { Who = MerchantRef.Read(r) };
}

/// <summary>
/// Goods and Left are parallel arrays, so Left[i] belongs to Goods[i].
/// </summary>
public struct CounterIs
{
    public MerchantRef Who;
    public CounterOutcome Outcome;
    public string[] Goods;
    public short[] Left;
    public float RotatesIn;
    public string Explain;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)ItemMsg.Counter);
        Who.Write(w);
        w.Put((byte)Outcome);
        string[] goods = Goods ?? Array.Empty<string>();
        short[] left = Left ?? Array.Empty<short>();
        // At most 64 goods are sent, so the count fits one byte. When Left is shorter than Goods,
        // the missing entries go out as -1: three goods with one left value send that value, then
        // -1 and -1.
        int n = Math.Min(goods.Length, ItemMsg.MaxGoods);
        w.Put((byte)n);
        for (int i = 0; i < n; i++)
        {
            w.Put(goods[i] ?? "", 0);
            w.Put(i < left.Length ? left[i] : (short)-1);
        }
        w.Put(RotatesIn);
        w.Put(Explain ?? "", 0);
    }

    public static CounterIs Read(NetDataReader r)
    {
        var c = new CounterIs { Who = MerchantRef.Read(r), Outcome = (CounterOutcome)r.GetByte() };
        // The reader applies the same 64 cap and always builds Goods and Left with equal lengths.
        int n = Math.Min((int)r.GetByte(), ItemMsg.MaxGoods);
        c.Goods = new string[n];
        c.Left = new short[n];
        for (int i = 0; i < n; i++)
        {
            c.Goods[i] = r.GetString(ItemMsg.MaxText);
            c.Left[i] = r.GetShort();
        }
        c.RotatesIn = r.GetFloat();
        c.Explain = r.GetString(ItemMsg.MaxText);
        return c;
    }
}

/// <summary>
/// A batch trade with one merchant. Sells and buys are each cut to 24 lines, and a null list is
/// sent as zero lines.
/// </summary>
public struct TradeRequest
{
    public uint Seq;
    public MerchantRef Who;
    public List<TradeSell> Sells;
    public List<TradeBuy> Buys;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)ItemMsg.Trade);
        w.Put(Seq);
        Who.Write(w);
        List<TradeSell> sells = Sells ?? new List<TradeSell>();
        // The count byte and the loop share the same limit, so the count always matches the lines
        // written. Lines past the 24th are dropped without any error.
        w.Put((byte)Math.Min(sells.Count, ItemMsg.MaxLines));
        for (int i = 0; i < sells.Count && i < ItemMsg.MaxLines; i++)
        {
            w.Put(sells[i].Square);
            w.Put(sells[i].Id ?? "", 0);
            w.Put(sells[i].Count);
            w.Put(sells[i].Amount);
        }
        List<TradeBuy> buys = Buys ?? new List<TradeBuy>();
        w.Put((byte)Math.Min(buys.Count, ItemMsg.MaxLines));
        for (int i = 0; i < buys.Count && i < ItemMsg.MaxLines; i++)
        {
            w.Put(buys[i].Index);
            w.Put(buys[i].Id ?? "", 0);
            w.Put(buys[i].Lots);
        }
    }

    public static TradeRequest Read(NetDataReader r)
    {
        var t = new TradeRequest { Seq = r.GetUInt(), Who = MerchantRef.Read(r), Sells = new List<TradeSell>(), Buys = new List<TradeBuy>() };
        int sells = Math.Min((int)r.GetByte(), ItemMsg.MaxLines);
        for (int i = 0; i < sells; i++)
            t.Sells.Add(new TradeSell { Square = r.GetShort(), Id = r.GetString(ItemMsg.MaxText), Count = r.GetInt(), Amount = r.GetInt() });
        int buys = Math.Min((int)r.GetByte(), ItemMsg.MaxLines);
        for (int i = 0; i < buys; i++)
            t.Buys.Add(new TradeBuy { Index = r.GetShort(), Id = r.GetString(ItemMsg.MaxText), Lots = r.GetInt() });
        return t;
    }
}

public struct TradeResult
{
    public uint Seq;
    public TradeOutcome Outcome;
    public int Bought;
    public int Sold;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)ItemMsg.TradeResult);
        w.Put(Seq);
        w.Put((byte)Outcome);
        w.Put(Bought);
        w.Put(Sold);
        w.Put(Line ?? "", 0);
    }

    public static TradeResult Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Outcome = (TradeOutcome)r.GetByte(), Bought = r.GetInt(), Sold = r.GetInt(), Line = r.GetString(ItemMsg.MaxText),
    };
}
