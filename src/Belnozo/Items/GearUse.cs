namespace Belnozo.Items;

/// <summary>The two ladders of gear a rung is learned on: armour worn, weapons wielded.</summary>
public enum GearUse
{
    Wear,
    Wield,
}
