namespace Belnozo.Items;

/// <summary>What a merchant deals in; None is no merchant at all.</summary>
public enum MerchantKind
{
    None,
    Anything,
    Weapons,
    Armour,
    Ammo,
    Food,
    Assets,
    Vehicles,
    General,
    Supplier,
}
