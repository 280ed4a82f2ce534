namespace Belnozo.Items;

/// <summary>How a chest purchase (or its sale back) came out.</summary>
public enum ChestSale
{
    Bought,
    NoHome,
    TooPoor,
    NoSuchStyle,
    NoBag,
    Fight,
    // The carpenter's word for the same outcome: the chest sold to the player.
    Sold = Bought,
}
