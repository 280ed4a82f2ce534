namespace Belnozo.Items;

/// <summary>The size of meat a creature gives, by its height.</summary>
public enum MeatCut
{
    Scrap,
    Cut,
    Haunch,
}
