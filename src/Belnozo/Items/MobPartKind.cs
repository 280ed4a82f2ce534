namespace Belnozo.Items;

/// <summary>Which part of a creature's body a <see cref="MobPart"/> is.</summary>
public enum MobPartKind
{
    Body,
    Head,
    Torso,
    Arm,
    Leg,
}
