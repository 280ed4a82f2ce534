namespace Belnozo.Items;

/// <summary>
/// One line of an item's card: the stat it names, its label, and the value
/// already unit-suffixed.
/// </summary>
public readonly record struct ItemFact(StatKind Kind, string Label, string Value);

/// <summary>
/// Every fact worth putting on a tag or an infobox, in one place, so the
/// forge, the inspection panel and the inventory card read numbers the same way.
/// </summary>
public static class ItemFacts
{
    /// <summary>The card's own abbreviation for a fact the book spells in full.</summary>
    public const string SpeedShortLabel = "SPEED";

    // Percent stats read as percent; everything else uses the meta's place count, capped at four.
    public static string Format(StatKind kind, float value)
    {
        // A percent stat is stored as a fraction: 0.08 shows as "8%". Other stats use Places: 2
        // decimals gives "0.##", 6 is capped at "0.####", and 0 gives "0".
        var meta = StatCatalog.MetaFor(kind);
        return meta.Suffix == "%"
            ? $"{value * 100f:0.#}%"
            : value.ToString(Places(meta.Decimals)) + meta.Suffix;
    }

    private static string Places(int decimals) => decimals > 0 ? "0." + new string('#', Math.Min(decimals, 4)) : "0";

    /// <summary>
    /// True when the number is far enough from zero to be worth the space it takes.
    /// </summary>
    public static bool Carries(ItemDefinition item, StatKind kind)
        => MathF.Abs(item.Stat(kind)) >= 0.005f;

    /// <summary>
    /// Every catalog stat the item carries a meaningful number for, in catalog order.
    /// </summary>
    public static List<ItemFact> Stats(ItemDefinition item)
    {
        var facts = new List<ItemFact>();
        foreach (var meta in StatCatalog.Meta)
        {
            // Numbers under 0.005 in magnitude, of either sign, are left off the card.
            if (!Carries(item, meta.Kind)) continue;
            facts.Add(new ItemFact(meta.Kind, meta.Display.ToUpperInvariant(), Format(meta.Kind, item.Stat(meta.Kind))));
        }
        return facts;
    }

    /// <summary>The attack speed line, or null when the item has none.</summary>
    public static ItemFact? Speed(ItemDefinition item)
        => Carries(item, StatKind.AttackSpeed)
            ? new ItemFact(StatKind.AttackSpeed, "ATTACK SPEED", Format(StatKind.AttackSpeed, item.Stat(StatKind.AttackSpeed)))
            : null;

    /// <summary>
    /// One line per effect: the handler's name and each of its parameters.
    /// </summary>
    public static List<string> Abilities(ItemDefinition item)
    {
        var lines = new List<string>();
        foreach (var effect in item.Effects)
        {
            var handler = EffectRegistry.Find(effect.Handler);
            if (handler == null) continue;   // named by a handler this build does not have: nothing to say of it
            // A parameter the effect does not set shows the handler's default.
            var values = handler.Parameters.Select(p => p.Display.ToUpperInvariant() + " " + Number(effect.Get(p.Name, p.Default), p.Suffix)).ToList();
            string tail = string.Join(", ", values);
            // A handler with no parameters shows its name alone, with no dash.
            lines.Add(tail.Length == 0 ? handler.Display.ToUpperInvariant()
                : handler.Display.ToUpperInvariant() + " - " + tail);
        }
        return lines;
    }

    private static string Number(float value, string suffix)
        => suffix == "%" ? $"{value * 100f:0.#}%" : $"{value:0.##}{suffix}";

    /// <summary>
    /// The ways a weapon is used that are written into the item rather than its
    /// numbers: a ranged weapon's ammunition and a spear's throw.
    /// </summary>
    public static List<string> Traits(ItemDefinition item)
    {
        var lines = new List<string>();
        // Only weapons get trait lines.
        if (item.Category != ItemCategory.Weapon) return lines;
        if (Archetypes.IsRanged(item.Archetype))
            lines.Add("FIRES " + Archetypes.AmmoFor(item.Archetype).ToString().ToUpperInvariant() + "S - ONE DURABILITY A SHOT");
        else if (item.Archetype == Archetype.Spear)
            lines.Add("RIGHT BUTTON THROWS IT");
        return lines;
    }

    /// <summary>One list for both: the special row and the sentences under it are one thing.</summary>
    public static List<string> Special(ItemDefinition item)
    {
        // Abilities come first and traits follow, in one list.
        var lines = Abilities(item);
        lines.AddRange(Traits(item));
        return lines;
    }
}
