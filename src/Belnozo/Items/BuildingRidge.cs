namespace Belnozo.Items;

/// <summary>Which way a gable roof's ridge runs; the saved form of
/// <see cref="Belnozo.World.Features.GableRoof.Ridge"/>.</summary>
public enum BuildingRidge
{
    AlongZ,
    AlongX,
}
