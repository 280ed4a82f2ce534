namespace Belnozo.Items;

/// <summary>
/// The field crops: the table of the four, the seed and crop items minted from it, and the buff
/// each crop gives when eaten. Flax gives no food and no buff; its harvest is the forge material.
/// </summary>
public static class Farm
{
    /// <summary>Every crop, one row each.</summary>
    public static readonly IReadOnlyList<CropSpec> All =
    [
        new(CropKind.Corn, "Corn", "crop_corn", "seed_corn", 2, 30 * 60f),
        new(CropKind.Spinach, "Spinach", "crop_spinach", "seed_spinach", 2, 30 * 60f),
        new(CropKind.Flax, "Flax", "", "seed_flax", 3, 10 * 60f),
        new(CropKind.Tomato, "Tomato", "crop_tomato", "seed_tomato", 2, 30 * 60f),
    ];

    // Back, belly and leaf of each crop: the seed sack and the ripe plant wear the same colours.
    private static (string Primary, string Secondary, string Accent) Colours(CropKind kind) => kind switch
    {
        CropKind.Corn => ("#E8C23A", "#F6E08A", "#5E8A2E"),
        CropKind.Spinach => ("#3E7A32", "#64A048", "#2A5220"),
        CropKind.Flax => ("#BFB46A", "#D8D09A", "#6A8AC8"),
        _ => ("#D2402E", "#E8735A", "#4E8A2E"),
    };

    /// <summary>The row of a crop.</summary>
    public static CropSpec Spec(CropKind kind) => All.First(c => c.Kind == kind);

    /// <summary>The crop an item is the seed of, or null.</summary>
    public static CropSpec? OfSeed(ItemDefinition? item) =>
        item is null ? null : All.FirstOrDefault(c => string.Equals(c.SeedId, item.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The crop an item is the harvest of, or null. Flax has no crop item.</summary>
    public static CropSpec? OfCrop(ItemDefinition? item) =>
        item is null ? null : All.FirstOrDefault(c => c.CropId.Length > 0 && string.Equals(c.CropId, item.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The crop a food's buff names, or null when it names none. Flax buffs nobody.</summary>
    public static CropKind? BuffOf(string? buff) =>
        !string.IsNullOrEmpty(buff) && Enum.TryParse<CropKind>(buff, ignoreCase: true, out var kind) && kind != CropKind.Flax ? kind : null;

    /// <summary>The buff's name, in capitals.</summary>
    public static string BuffName(CropKind kind) => kind switch
    {
        CropKind.Spinach => "STRENGTH",
        CropKind.Tomato => "SPRING",
        CropKind.Corn => "VIGOUR",
        _ => "",
    };

    /// <summary>What the buff does, in capitals: the multipliers the player runs under while it lasts.</summary>
    public static string BuffEffect(CropKind kind) => kind switch
    {
        CropKind.Spinach => "+10% DAMAGE",
        CropKind.Tomato => "+50% JUMP HEIGHT",
        CropKind.Corn => "+5% HEALTH",
        _ => "",
    };

    /// <summary>The seed packets from the library, in table order, for the cook's counter.</summary>
    public static List<ItemDefinition> SeedStock(ItemDatabase items) =>
        All.Select(c => items.Find(c.SeedId)).OfType<ItemDefinition>().ToList();

    /// <summary>The farm items: a stacking seed for every crop and, for each crop that has one, its
    /// food, which heals nothing and gives the crop's buff.</summary>
    public static IEnumerable<ItemDefinition> Mint()
    {
        foreach (CropSpec crop in All)
        {
            var (primary, secondary, accent) = Colours(crop.Kind);
            yield return new ItemDefinition
            {
                Id = crop.SeedId, Name = $"{crop.Name} Seeds", Category = ItemCategory.Material,
                Rarity = Rarity.Common, MaxStack = 99, Price = 4,
                Visual = new ItemVisual { Primary = primary, Secondary = secondary, Accent = accent },
            };
            if (crop.CropId.Length == 0) continue;
            yield return new ItemDefinition
            {
                Id = crop.CropId, Name = crop.Name, Category = ItemCategory.Food,
                Slot = EquipSlot.MainHand, Rarity = Rarity.Common, MaxStack = 20, Price = 10,
                Visual = new ItemVisual { Primary = primary, Secondary = secondary, Accent = accent },
                Food = new FoodBlueprint
                {
                    Raw = false, Heals = 0, EatSeconds = 1f, CookSeconds = 0, Becomes = "",
                    Instant = true, Buff = crop.Kind.ToString(),
                },
            };
        }
    }
}
