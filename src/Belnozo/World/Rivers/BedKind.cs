/*
 * Byte-backed tag for a bed's kind, stored as 0, 1 or 2.
 */
namespace Belnozo.World.Rivers
{
    public enum BedKind : byte
    {
        None = 0,
        Sand = 1,
        NoneSand = 2,
    }
}
