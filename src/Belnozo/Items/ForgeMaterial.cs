namespace Belnozo.Items;

/// <summary>
/// What a forged cell is made of. <see cref="ForgeMaterials.All"/> holds one record per value in
/// this order and is indexed by the value itself, so a new material is appended here and there
/// together.
/// </summary>
public enum ForgeMaterial
{
    Wood,
    Copper,
    Iron,
    Steel,
    Leather,
    LinenCream,
    WoolRust,
    WoolBlue,
    WoolGreen,
    LeatherTan,
    LeatherDark,
    FeltBlack,
    VelvetCrimson,
    Brass,
    Soot,
    Stone,
    Skysteel,
    Flax,
    CopperOre,
    IronOre,
    Aluminum,
    AluminumOre,
}
