/*
 * Byte enum of three trap kinds, each pinned to an explicit value.
 */
namespace Belnozo.World.Features;

public enum TrapKind : byte
{
    Geyser = 0,
    Axe = 1,
    Crusher = 2,
}
