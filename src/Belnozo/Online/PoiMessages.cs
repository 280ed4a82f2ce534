/*
 * Ids and limits for chests and settlers at sites, and the outcome codes of chest and settler
 * requests.
 */
namespace Belnozo.Online;

public static class PoiMsg
{
    public const Msg OpenChest = (Msg)160;
    public const Msg ChestResult = (Msg)161;
    public const Msg ChestsOpened = (Msg)162;
    public const Msg Announce = (Msg)163;
    public const Msg Holds = (Msg)164;
    public const Msg GiveSettler = (Msg)165;
    public const Msg TakeBackSettler = (Msg)166;
    public const Msg SettlerResult = (Msg)167;

    /// <summary>
    /// The band is 160 to 169 inclusive; 160 to 167 are named, leaving 168 and 169 free.
    /// </summary>
    public const byte First = 160;
    public const byte Last = 169;

    public const int MaxText = 120;

    public const int MaxLines = 16;

    public const int MaxSites = 4096;
    public const int MaxChestsPerSite = 64;
}

public enum ChestOutcome : byte
{
    Opened = 0,
    InventoryFull = 1,
    OutOfReach = 2,
    AlreadyOpened = 3,
    NoSuchChest = 4,
    NotOpenOnline = 5,
    Dead = 6,
}

public enum SettlerOutcome : byte
{
    Done = 0,
    NoSuchSettler = 1,
    TooFar = 2,
    Stale = 3,
    CannotUse = 4,
    BagFull = 5,
    NotNow = 6,
    TooFast = 7,
    NothingWorn = 8,
    NotBetter = 9,
    NotYours = 10,
}

/// <summary>
/// Implicit values: Prepare 0, Inside 1, Left 2, Failed 3.
/// </summary>
public enum StateKind : byte { Prepare, Inside, Left, Failed }
