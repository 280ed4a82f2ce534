namespace Belnozo.Core;

/// <summary>
/// How a rider sits on a machine; sent over the wire as a byte. None is a player on foot.
/// </summary>
public enum RidePose
{
    None,
    Free,
    Seated,
    Standing,
}
