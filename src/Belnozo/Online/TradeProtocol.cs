using Belnozo.Items;

namespace Belnozo.Online;

/// <summary>What the host did with one selling request.</summary>
public enum TradeOutcome : byte
{
    /// <summary>
    /// Zero is the only success value.
    /// </summary>
    Done = 0,
    Refused = 1,
    TooFast = 2,
    NotNow = 3,
}

/// <summary>One sale.</summary>
public struct TradeSell
{
    /// <summary>
    /// A short allows square indexes up to 32767.
    /// </summary>
    public short Square;
    public string Id;
    public int Count;
    public int Amount;
}

/// <summary>One purchase.</summary>
public struct TradeBuy
{
    /// <summary>
    /// Index is a short, so it allows indexes up to 32767.
    /// </summary>
    public short Index;
    public string Id;
    public int Lots;
}

/// <summary>
/// Zero means the counter was shown. Any other value explains why it was not.
/// </summary>
public enum CounterOutcome : byte
{
    Shown = 0,
    NoSuchMerchant = 1,
    TooFar = 2,
    NotAMerchant = 3,
    NotNow = 4,
}
