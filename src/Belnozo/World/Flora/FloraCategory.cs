/*
 * Byte enum grouping flora into broad categories, with None at zero.
 */
namespace Belnozo.World.Flora;

public enum FloraCategory : byte
{
    None,
    Grass,
    Flowers,
    Ferns,
    Mushrooms,
    Reeds,
    Bushes,
    Clutter
}
