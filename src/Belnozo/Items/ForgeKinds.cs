namespace Belnozo.Items;

/// <summary>The bridge between the forge's weapon kinds and the fixed
/// archetypes, so the kind list the player sees and the one the model
/// sees speak the same numbers.</summary>
public static class ForgeKinds
{
    /// <summary>The fixed archetype a forged kind descends to for the
    /// NUMERIC fields of an item — how it is held, how fast, how hard,
    /// how far it reaches. A mace descends to the spear; unknown kinds
    /// read as a sword.</summary>
    public static Archetype ToArchetype(this ForgeWeaponKind kind) => kind switch
    {
        ForgeWeaponKind.Sword => Archetype.Sword,
        ForgeWeaponKind.Axe => Archetype.Axe,
        ForgeWeaponKind.Mace => Archetype.Spear,
        ForgeWeaponKind.Spear => Archetype.Spear,
        ForgeWeaponKind.Bow => Archetype.Bow,
        ForgeWeaponKind.Musket => Archetype.Musket,
        ForgeWeaponKind.Shield => Archetype.Shield,
        ForgeWeaponKind.Pickaxe => Archetype.Pickaxe,
        _ => Archetype.Sword,
    };

    /// <summary>The forged kind a fixed archetype IS. Null for an
    /// archetype with no forged counterpart.</summary>
    public static ForgeWeaponKind? FromArchetype(Archetype archetype) => archetype switch
    {
        Archetype.Sword => ForgeWeaponKind.Sword,
        Archetype.Axe => ForgeWeaponKind.Axe,
        Archetype.Spear => ForgeWeaponKind.Spear,
        Archetype.Bow => ForgeWeaponKind.Bow,
        Archetype.Musket => ForgeWeaponKind.Musket,
        Archetype.Shield => ForgeWeaponKind.Shield,
        Archetype.Pickaxe => ForgeWeaponKind.Pickaxe,
        _ => null,
    };
}
