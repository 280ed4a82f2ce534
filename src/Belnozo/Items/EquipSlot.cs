namespace Belnozo.Items;

/// <summary>Where a worn or held thing sits on a body. Armour fits slots one to four.</summary>
public enum EquipSlot
{
    None,
    Head,
    Chest,
    Legs,
    Feet,
    MainHand,
    Mount,
}
