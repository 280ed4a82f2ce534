namespace Belnozo.Items;

/// <summary>
/// A weapon's shape, which picks its move. The first four are the one-handed blades a settler
/// may carry (see <see cref="StatCatalog.SlotFor"/>).
/// </summary>
public enum Archetype
{
    Sword,
    Axe,
    Dagger,
    Hammer,
    Greatsword,
    Spear,
    Staff,
    Bow,
    Musket,
    Shield,
    Pickaxe,
}
