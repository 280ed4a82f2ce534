using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>The oriented box that stands in for a trap part: its centre, its long and up axes and
/// its half extents along the long axis, across it and through it.</summary>
public readonly record struct TrapStandIn(Vector3 Centre, Vector3 Forward, Vector3 Up,
    float HalfLength, float HalfWidth, float HalfThick);
