namespace Belnozo.Items;

/// <summary>What state a building's roof or walls stand in.</summary>
public enum BuildingCondition
{
    Intact,
    Abandoned,
    Destroyed,
}
