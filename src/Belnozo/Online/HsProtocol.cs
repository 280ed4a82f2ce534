/*
 * Codes for claiming, arranging, hiring, deed and similar asks, numbered one to ten, and outcomes
 * implicitly numbered from Done 0 to Surveying 6.
 */
using Belnozo.Items;

namespace Belnozo.Online;

public enum HsAskKind : byte
{
    Claim = 1, Arrange = 2, Rename = 3, Hire = 4, Relinquish = 5,
    BuyDeed = 6, TakeBack = 7, GiveUpSquare = 8, Collect = 9,
    PutStoneBy = 10,
}

public enum HsOutcome : byte { Done, Refused, NotNow, TooFast, Stale, Closed, Surveying }
