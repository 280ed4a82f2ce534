/*
 * Immutable value type bundling a bed's kind, route, coordinates, length, two cut values and a
 * flag.
 */
namespace Belnozo.World.Rivers
{
    public readonly record struct BedRecord(
        BedKind Kind,
        BedRoute Route,
        float X,
        float Z,
        float Length,
        int SandCut,
        int HighCut,
        bool ThroughKeepOut);
}
