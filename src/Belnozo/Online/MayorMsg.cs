/*
 * Names the mayor message ids 30 to 36, the block 30 to 39 they belong to, and the size limits and
 * book-full line used with them.
 */
using LiteNetLib.Utils;

namespace Belnozo.Online;

public static class MayorMsg
{
    public const Msg Request = (Msg)30;
    public const Msg Result = (Msg)31;
    public const Msg Book = (Msg)32;
    public const Msg Desk = (Msg)33;
    public const Msg Edit = (Msg)34;
    public const Msg Tiers = (Msg)35;
    public const Msg Rules = (Msg)36;

    public const byte First = (byte)Request;
    public const byte Last = 39;

    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    /// <summary>
    /// Only ids 31 to 36, from Result to Rules, count as client-bound. Request and the unnamed ids
    /// 37 to 39 do not.
    /// </summary>
    public static bool ForClient(Msg msg) => (byte)msg is >= (byte)Result and <= (byte)Rules;

    public const int MaxName = 32;
    public const int MaxLine = 160;
    public const int MaxChunkBytes = 1024 * 8;
    public const int MaxChunks = 8;
    public const int MaxBook = 128;
    public const int MaxTiers = 256;
    public const int MaxSeats = 256;

    public const int RuleCount = 20;

    public const int MaxBookTowns = 4096;
    public const int MaxBookBytes = 16 << 20;    // what a client will inflate a book to, whatever its host sent

    public const string BookFullLine = "THE WORLD'S BOOK OF VILLAGE CHANGES IS FULL";

    /// <summary>
    /// Both bounds are inclusive: 4096 towns or exactly 16 MiB of JSON fits, while 4097 towns or a
    /// negative size does not.
    /// </summary>
    public static bool BookFits(long jsonBytes, int towns) => jsonBytes is >= 0 and <= MaxBookBytes && towns is >= 0 and <= MaxBookTowns;
}
