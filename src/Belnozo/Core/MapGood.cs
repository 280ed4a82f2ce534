namespace Belnozo.Core;

/// <summary>
/// A good the map shows where to find. Lists of goods are sorted in this order.
/// </summary>
public enum MapGood
{
    Wood,
    Stone,
    Copper,
    Iron,
    Steel,
    Brass,
    Aluminum,
    Skysteel,
    Leather,
    Wool,
    Linen,
    Felt,
    Velvet,
    Flax,
    Soot,
    Meat,
}
