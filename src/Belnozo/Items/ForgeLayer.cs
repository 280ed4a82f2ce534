namespace Belnozo.Items;

/// <summary>
/// The three sheets of a forged weapon. Middle is the first, so a cell saved before layers
/// existed reads back as middle; ForgeDesign.SpatialIndex gives their order back to front.
/// </summary>
public enum ForgeLayer
{
    Middle,
    Back,
    Front,
}
