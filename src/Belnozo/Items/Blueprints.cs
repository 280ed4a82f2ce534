namespace Belnozo.Items;
public static class Blueprints
{
    public static string Value(BlueprintKind kind)
    {
        return kind.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Trims before comparing and ignores case, so " Sword " and "SWORD" both give Sword; blank,
    /// null or unknown text gives null.
    /// </summary>
    public static BlueprintKind? KindOf(string? gives)
    {
        if (string.IsNullOrWhiteSpace(gives)) return null;
        foreach (BlueprintKind kind in Enum.GetValues<BlueprintKind>())
            if (string.Equals(gives.Trim(), Value(kind), StringComparison.OrdinalIgnoreCase))
                return kind;
        return null;
    }

    public static string Display(BlueprintKind kind)
    {
        return kind switch
        {
            BlueprintKind.Musket => "FIREARM",
            BlueprintKind.Helmet => "HELM",
            BlueprintKind.Chest => "CHESTPLATE",
            BlueprintKind.Legs => "LEGGINGS",
            _ => kind.ToString().ToUpperInvariant(),
        };
    }

    public static bool Matches(ItemDefinition item, BlueprintKind kind)
    {
        return kind switch
        {
            BlueprintKind.Sword => item.Forge?.Kind == ForgeWeaponKind.Sword,
            BlueprintKind.Axe => item.Forge?.Kind == ForgeWeaponKind.Axe,
            BlueprintKind.Spear => item.Forge?.Kind == ForgeWeaponKind.Spear,
            BlueprintKind.Bow => item.Forge?.Kind == ForgeWeaponKind.Bow,
            BlueprintKind.Musket => item.Forge?.Kind == ForgeWeaponKind.Musket,
            BlueprintKind.Helmet => item.ArmourForge?.Kind == ArmourPieceKind.Helmet,
            BlueprintKind.Chest => item.ArmourForge?.Kind == ArmourPieceKind.Chest,
            BlueprintKind.Legs => item.ArmourForge?.Kind == ArmourPieceKind.Legs,
            _ => item.ArmourForge?.Kind == ArmourPieceKind.Boots,
        };
    }

    /// <summary>Every recipe that can be found on that world ring.</summary>
    public static List<ItemDefinition> Eligible(IEnumerable<ItemDefinition> library, BlueprintKind kind, int tier)
    {
        // Sorting by id with ordinal comparison makes the order independent of how the library was
        // enumerated, so Pick always offers the same design first.
        return library.Where(i => Matches(i, kind))
            .Where(i => RingGear.Allowed(i, tier))
            .Where(i => !i.Unique)
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Owned recipes are skipped: the first eligible design not yet on the shelf, or null when
    /// every one is already owned.
    /// </summary>
    public static ItemDefinition? Pick(
        IEnumerable<ItemDefinition> library, ItemDatabase owned, BlueprintKind kind, int tier)
    {
        // Walks the eligible list in id order and returns the first whose id the owned database
        // cannot find; an empty list or a full shelf gives null.
        foreach (ItemDefinition candidate in Eligible(library, kind, tier))
            if (owned.Find(candidate.Id) == null)
                return candidate;
        return null;
    }

    /// <summary>
    /// Why a design cannot be made yet, as a block to show the player, or null when it can:
    /// the school has no bench, or a material the eye is still too low to shape.
    /// </summary>
    public static string? Blocked(ItemDefinition design)
    {
        // Training is checked before materials, so a design from an untrained school reports only
        // that, even when its materials are also locked.
        if (design.Forge is { } forge && !Trainings.MayMake(forge.Kind))
            return Trainings.Untrained(forge.Kind);
        if (design.ArmourForge is { } armour && !Trainings.MayMake(armour.Kind))
            return Trainings.Untrained(armour.Kind);

        string? reason = null;
        int shortfall = 0;
        foreach (ForgeMaterial material in MaterialsOf(design))
        {
            ForgeMaterialInfo info = ForgeMaterials.Get(material);
            string? locked = ForgeMaterials.LockedFor(info);
            // Among locked materials the one with the highest required forging level names the
            // reason; a tie keeps the first met, and a level of 0 or less never counts.
            if (locked != null && info.RequiredForgingLevel > shortfall)
            {
                shortfall = info.RequiredForgingLevel;
                reason = $"{info.Display.ToUpperInvariant()} NEEDS {locked}";
            }
        }
        return reason;
    }

    /// <summary>
    /// Yields weapon cells then armour cells, one entry per cell, so a material can repeat; Blocked
    /// handles repeats by comparing levels.
    /// </summary>
    static IEnumerable<ForgeMaterial> MaterialsOf(ItemDefinition design)
    {
        if (design.Forge is { } weapon)
            foreach (ForgeCellData cell in weapon.Cells) yield return cell.Material;
        if (design.ArmourForge is { } armour)
            foreach (ArmourCellData cell in armour.Cells) yield return cell.Material;
    }

    /// <summary>
    /// How a shelf of a kind reads on a page - a sword shelf is "SWORDS", an axe shelf "AXES",
    /// while leggings and boots are already plural.
    /// </summary>
    public static string Plural(BlueprintKind kind)
    {
        return kind switch
        {
            BlueprintKind.Axe => "AXES",
            BlueprintKind.Legs or BlueprintKind.Boots => Display(kind),
            _ => Display(kind) + "S",
        };
    }

    /// <summary>True for the weapon kinds, false for armour pieces.</summary>
    public static bool IsWeapon(BlueprintKind kind) => kind <= BlueprintKind.Musket;

    public sealed record Shelf(BlueprintKind Kind, IReadOnlyList<ItemDefinition> Collected, int Total);

    /// <summary>
    /// The Construction Collection shelves, filled by designs the player owns. A design counts for
    /// the shelf it would rule. Total is the number of that kind that can exist on any world ring.
    /// </summary>
    public static List<Shelf> Collection(IEnumerable<ItemDefinition> library, ItemDatabase shelf)
    {
        var all = library.ToList();
        HashSet<string> ids = all.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<Shelf>();
        foreach (BlueprintKind kind in Enum.GetValues<BlueprintKind>())
        {
            var everWhere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Visits rings 1 through the ring count, and at least ring 1 when the world has no
            // rings, so Total is never built from zero rings.
            for (int tier = 1; tier <= Math.Max(1, World.WorldRings.Count); tier++)
                foreach (ItemDefinition design in Eligible(all, kind, tier))
                    everWhere.Add(design.Id);

            // Only owned items whose id is also in the library count, matched without regard to
            // case.
            List<ItemDefinition> collected = shelf.All
                .Where(i => Matches(i, kind) && ids.Contains(i.Id))
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Owned designs are added to the count, so Total is never below Collected even when an
            // owned design is unique or on no ring.
            everWhere.UnionWith(collected.Select(i => i.Id));
            result.Add(new Shelf(kind, collected, everWhere.Count));
        }
        return result;
    }

    /// <summary>
    /// Puts a design on the player's own shelf - a stamped copy of it.
    /// </summary>
    public static void Grant(ItemDatabase owned, ItemDefinition design)
    {
        // Saves a clone, so later edits to the library's design do not reach the player's copy.
        owned.Save(design.Clone());
    }
}
