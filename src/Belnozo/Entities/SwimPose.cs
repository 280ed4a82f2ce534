namespace Belnozo.Entities;

/// <summary>
/// A body's way in the water, as the animation runtime reads it: how far the body blends
/// into the swim clip, the stroke's phase, its effort and sprint, how far the surface is
/// above, and the body's pitch.
/// </summary>
public readonly record struct SwimPose(
    float Blend,        // 0 at the surface .. 1 fully swimming (the stroke's share of the body)
    float Phase,        // radians along this stroke
    float Effort,       // 0 calm .. 1 panic — scales the stroke
    float Sprint,       // 0 at a stride .. 1 in a burst — the cadence's quickening
    float SurfaceAbove, // how far the surface lies above the body
    float Pitch)        // radians: the body's tilt in the water
{
    /// <summary>The stroke in motion — the creature keeps its own stance where strokes stop.</summary>
    public bool Swimming => Blend > 0f;
}
