namespace Belnozo.Items;

/// <summary>The four armour pieces the armour bench makes, head to foot.</summary>
public enum ArmourPieceKind
{
    Helmet,
    Chest,
    Legs,
    Boots,
}
