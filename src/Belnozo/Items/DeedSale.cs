namespace Belnozo.Items;

/// <summary>How buying a land deed came out.</summary>
public enum DeedSale
{
    Bought,
    FightIsOn,
    BagFull,
    CannotAfford,
}
