namespace Belnozo.Core;

/// <summary>
/// A player's attributes: the three a level-up spends points on, then the six life skills,
/// which lie next to each other from Forging to Smithing (see <see cref="LifeSkills"/>).
/// </summary>
public enum Attribute
{
    Health,
    Stamina,
    Damage,
    Forging,
    Harvesting,
    Cooking,
    Fishing,
    Farming,
    Smithing,
}
