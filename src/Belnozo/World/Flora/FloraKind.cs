/*
 * Byte enum of flora kinds with pinned values; None is zero, so an unset field reads as None.
 */
namespace Belnozo.World.Flora;

public enum FloraKind : byte
{
    None = 0,
    GrassTuft = 1,
    GrassTall = 2,
    DryTuft = 3,
    Fern = 4,
    Mushrooms = 5,
    Reeds = 6,
    FlowerLow = 7,
    FlowerStemmed = 8,
    LeafClump = 9,
    BushBloom = 10,
    DesertPlant = 11,
    Wheat = 12,
}
