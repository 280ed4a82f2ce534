/*
 * Reasons a ledger may refuse; None, the zero default, means no refusal.
 */
namespace Belnozo.World.Homesteads;


public enum LedgerRefusal
{
    None,
    OffGrid,
    Overlaps,
    TooNearOwnLand,
    TooNearAnotherPlayer,
    TooWide,
    TooManyHomesteads,
    HomesteadFull,
    BookChanged
}
