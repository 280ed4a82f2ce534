namespace Belnozo.Items;

/// <summary>The roof a building design is capped with.</summary>
public enum BuildingRoofStyle
{
    None,
    Gable,
    Hip,
    Flat,
    Castle,
}
