namespace Belnozo.Items;

/// <summary>What a mayor raises: a home, a special building, or a market stall — each priced on its own.</summary>
public enum MayorKind
{
    Home,
    Special,
    Stall,
}
