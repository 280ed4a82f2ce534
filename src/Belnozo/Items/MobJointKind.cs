namespace Belnozo.Items;

/// <summary>What a joint drawn on a creature's canvas hinges: an arm or a leg.</summary>
public enum MobJointKind
{
    Arm,
    Leg,
}
