namespace Belnozo.Items;

/// <summary>One stat an item carries. <see cref="StatCatalog.Meta"/> holds a row per value, in
/// this order, and <see cref="StatBlock"/> indexes its values by it.</summary>
public enum StatKind
{
    Damage,
    AttackSpeed,
    Reach,
    Weight,
    CritChance,
    CritMultiplier,
    StaggerPower,
    Armour,
    MaxHealthBonus,
    MaxStaminaBonus,
    MoveSpeedBonus,
    Durability,
    Velocity,
    Block,
}
