namespace Belnozo.Animation;

/// <summary>
/// One value a clip can animate. Each is an index into ChannelValues, so there may be at most
/// 24 of them. A clip's track names are these names in camel case.
/// </summary>
public enum Channel
{
    LegLeft,
    LegRight,
    ArmLeft,
    ArmRight,
    ArmYaw,
    ArmYawLeft,
    TorsoYaw,
    LiftLeft,
    LiftRight,
    Bob,
    Pitch,
    Spin,
    Legs,
    Arms,
    Scale,
    Weapon,
    Flip,
    Roll,
    ArmsBoth,
    ArmDrop,
    FistOut,
}
