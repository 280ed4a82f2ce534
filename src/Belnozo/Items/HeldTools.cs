namespace Belnozo.Items;

/// <summary>Tools that occupy the hand while held.</summary>
public static class HeldTools
{
    /// <summary>
    /// Whether an item keeps the hand busy: a fishing pole or a land deed.
    /// </summary>
    public static bool Busy(ItemDefinition? item) => Tackle.IsPole(item) || LandDeeds.Is(item);
}
