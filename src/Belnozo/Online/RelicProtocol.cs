/*
 * Relic and altar message ids, text and key limits, and the outcomes of taking a relic.
 */
namespace Belnozo.Online;

/// <summary>Messages 60–63: relics and altars.</summary>
public static class RelicMsg
{
    public const Msg TakeRelic = (Msg)60;
    public const Msg RelicsTaken = (Msg)61;
    public const Msg OfferRelic = (Msg)62;
    public const Msg AltarAnswer = (Msg)63;

    /// <summary>
    /// The band is exactly 60 to 63 and all four ids are named, so it has no spare id.
    /// </summary>
    public const byte First = 60;
    public const byte Last = 63;

    public const int MaxText = 160;
    public const int MaxKeys = 8192;
}

/// <summary>
/// None is 0, so a default outcome value is None rather than Taken.
/// </summary>
public enum RelicOutcome : byte
{
    None = 0,
    Taken = 1,
    BagFull = 2,
    OutOfReach = 3,
    AlreadyTaken = 4,
    Dead = 5,
}
