namespace Belnozo.Items;

/// <summary>How a chest purchase (or its sale back) came out.</summary>
public enum ChestSale
{
    Bought,
    Sold,
    NoHome,
    TooPoor,
    NoSuchStyle,
    NoBag,
    Fight,
}
