namespace Belnozo.Items;

/// <summary>What sort of thing an item is: the bag's filter chips and what a body may equip.</summary>
public enum ItemCategory
{
    Weapon,
    Armour,
    Material,
    Food,
    Asset,
    Ammo,
    Vehicle,
    Tool,
    BladeInsert,
    LeatherInsert,
    EmbroideryInsert,
}
