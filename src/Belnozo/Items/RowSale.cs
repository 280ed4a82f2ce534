namespace Belnozo.Items;

/// <summary>How a try to buy another vault row ended.</summary>
public enum RowSale
{
    Bought,
    TooPoor,
    Fight,
    AtMax,
}
