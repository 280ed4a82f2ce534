/*
 * Oven, mill and furnace actions and their outcomes, as byte codes.
 */
namespace Belnozo.Online;

public enum KitchenKind : byte
{
    /// <summary>
    /// Only OvenPut is numbered; the rest follow on, so FurnaceTakeBack is 15 and inserting a
    /// member renumbers all after it.
    /// </summary>
    OvenPut = 1,
    OvenPutAll,
    OvenAddWood,
    OvenTakeWood,
    OvenTakeOne,
    OvenTakeAll,
    OvenTakeBack,
    MillPut,
    MillTakeLinen,
    MillTakeBack,
    FurnacePut,
    FurnaceAddWood,
    FurnaceTakeWood,
    FurnaceTakeBars,
    FurnaceTakeBack,
}

public enum KitchenOutcome : byte { Done, TooFar, TooFast, NotNow }
