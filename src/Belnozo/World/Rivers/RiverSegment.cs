namespace Belnozo.World.Rivers;

/// <summary>
/// One edge of a river course, from (<c>AX</c>, <c>AZ</c>) to (<c>BX</c>, <c>BZ</c>) in plan, with its
/// channel width and depth and the surface heights <c>SA</c> and <c>SB</c> at its two ends.
/// </summary>
public readonly record struct RiverSegment(
    float AX, float AZ,
    float BX, float BZ,
    byte Width,
    byte Depth,
    short SA,
    short SB,
    SegmentFlags Flags,
    int Course);

/// <summary>Where a fall on a course sits in plan, with the heights of its top and bottom.</summary>
public readonly record struct RiverFall(int Course, float X, float Z, short Top, short Bottom);
