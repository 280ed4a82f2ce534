namespace Belnozo.World.Features;

/// <summary>
/// A stamped blueprint's turn in quarter turns clockwise seen from above: rotation 1 turns local
/// +X to +Z.
/// </summary>
public enum Rotation
{
    None,
    Clockwise90,
    Half,
    CounterClockwise90
}
