namespace Belnozo.Items;

/// <summary>The roof a building design is capped with.</summary>
/// <remarks>Gable comes first: a new design, which sets no roof, is capped with a gable.</remarks>
public enum BuildingRoofStyle
{
    Gable,
    None,
    Hip,
    Flat,
    Castle,
}
