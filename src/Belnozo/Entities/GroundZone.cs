using System.Numerics;

namespace Belnozo.Entities
{
    /// <summary>One thing on the floor: dig zones and fire so far.</summary>
    public readonly record struct GroundZone(
        Vector3 Centre, float Inner, float Outer, GroundZoneKind Kind,
        float Progress);
}
