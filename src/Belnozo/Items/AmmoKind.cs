namespace Belnozo.Items;

/// <summary>What a ranged weapon or a line spends.</summary>
public enum AmmoKind
{
    None,
    Arrow,
    Bullet,
    Bait,
}
