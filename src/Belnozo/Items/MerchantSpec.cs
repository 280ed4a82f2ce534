using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// What an NPC type sells at his counter: the kind of goods, a named stock (which overrides the
/// kind's draw), how many goods a draw puts out, whether the offer rotates on a timer, and the
/// goods he never sells. A spec made in code is no counter and does not rotate until its
/// Gamemaker says otherwise.
/// </summary>
public sealed class MerchantSpec
{
    public MerchantKind Kind { get; set; }

    /// <summary>Item ids he sells, in order; empty draws from the kind instead.</summary>
    public List<string> Stock { get; set; } = new();

    /// <summary>How many goods a draw from the kind puts on the counter.</summary>
    public int StockSize { get; set; } = 6;

    /// <summary>The offer is drawn again each time the counter turns over.</summary>
    public bool Rotates { get; set; }

    /// <summary>Item ids he never sells, whatever his kind.</summary>
    public List<string> Blacklist { get; set; } = new();

    /// <summary>He keeps a counter at all: a supplier (the drafter) works from his table, not a counter.</summary>
    [JsonIgnore]
    public bool Trades => Kind is not (MerchantKind.None or MerchantKind.Supplier);

    /// <summary>His kind is one that can be sold: every kind but none, a supplier's and the settled ones too.</summary>
    [JsonIgnore]
    public bool Sellable => Kind != MerchantKind.None;

    /// <summary>How many of each good a shelf holds, lowest and highest, for a furniture seller; null is no limit.</summary>
    [JsonIgnore]
    public (int, int)? ShelfDepth => Kind == MerchantKind.Assets ? (1, 3) : null;

    /// <summary>His counter turns over on a timer: drawn again when it rotates, or its shelves refilled.</summary>
    [JsonIgnore]
    public bool Timed => Trades && (Rotates || ShelfDepth != null);

    /// <summary>
    /// The Gamemaker's rule for a newly chosen kind: weapons, armour, furniture and general goods
    /// rotate; food, vehicles and ammunition keep one range.
    /// </summary>
    public static bool RotatesByDefault(MerchantKind kind) =>
        kind is MerchantKind.Weapons or MerchantKind.Armour or MerchantKind.Assets or MerchantKind.Anything;

    /// <summary>Whether a good is of his kind and not on his never-sell list.</summary>
    public bool Carries(ItemDefinition item)
    {
        if (item == null || Blacklist.Contains(item.Id, StringComparer.OrdinalIgnoreCase)) return false;
        // A named stock is his whole range, whatever his kind.
        if (Stock.Count > 0) return Stock.Contains(item.Id, StringComparer.OrdinalIgnoreCase);
        return Kind switch
        {
            MerchantKind.Anything or MerchantKind.General => true,
            MerchantKind.Weapons => item.Category == ItemCategory.Weapon,
            MerchantKind.Armour => item.Category == ItemCategory.Armour,
            MerchantKind.Ammo => item.Category == ItemCategory.Ammo,
            MerchantKind.Food => item.Category == ItemCategory.Food,
            MerchantKind.Assets => item.Category == ItemCategory.Asset,
            MerchantKind.Vehicles => item.Category == ItemCategory.Vehicle,
            MerchantKind.Supplier => item.Category is ItemCategory.Material or ItemCategory.Tool,
            _ => false,
        };
    }

    public MerchantSpec Copy() => new()
    {
        Kind = Kind,
        Stock = [.. Stock],
        StockSize = StockSize,
        Rotates = Rotates,
        Blacklist = [.. Blacklist],
    };
}
