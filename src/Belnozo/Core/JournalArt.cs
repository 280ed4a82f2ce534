using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>The journal's artwork, and WHERE IT COMES FROM.
///
/// Every drawing that names a thing takes that thing's <b>definition</b> and asks it for its icon,
/// the same picture the inventory draws. Emblems name the library items that stand for a kind of
/// work; things that are not library items (buildings, posts, benches, ingots, vehicles, the
/// coin pouch) get a definition built on demand and cached.</summary>
public sealed class JournalArt
{
    /// <summary>The journal's emblems, each standing for a library item.</summary>
    public enum Emblem
    {
        Sword,
        Axe,
        Spear,
        Bow,
        Firearm,
        Helm,
        Chestplate,
        Leggings,
        Boots,
        Shield,
    }

    /// <summary>Library ids the journal uses directly.</summary>
    public const string SilverSword = "new_sword";

    /// <summary>Emblem -> library id. An id the library does not carry resolves to null.</summary>
    private static readonly Dictionary<Emblem, string> Ids = new()
    {
        [Emblem.Sword] = SilverSword,
        [Emblem.Axe] = "iron_felling_axe",
        [Emblem.Spear] = "iron_winged_spear",
        [Emblem.Bow] = "copper_nocked_bow",
        [Emblem.Firearm] = "steel_lined_musket",
        [Emblem.Helm] = "skysteel_helm",
        [Emblem.Chestplate] = "skysteel_cuirass",
        [Emblem.Leggings] = "skysteel_greaves",
        [Emblem.Boots] = "skysteel_boots",
        [Emblem.Shield] = "skysteel_aegis",
    };

    private readonly Dictionary<string, ItemDefinition> _byId;

    /// <summary>Pictures built on demand, keyed by asset id or by a made-up key.</summary>
    private readonly Dictionary<string, ItemDefinition> _made = new(StringComparer.OrdinalIgnoreCase);

    public JournalArt(IEnumerable<ItemDefinition> library)
    {
        // Ids match without regard to case; an empty id is skipped and only the first definition
        // for an id is kept.
        _byId = new(StringComparer.OrdinalIgnoreCase);
        foreach (var item in library)
            if (item.Id.Length > 0) _byId.TryAdd(item.Id, item);
    }

    /// <summary>The library's own definition for an item, or null if it is not one.</summary>
    public ItemDefinition? Library(string id) =>
        _byId.GetValueOrDefault(id);

    /// <summary>The definition an emblem draws. Null only if the library does not carry it.</summary>
    public ItemDefinition? Of(Emblem emblem) =>
        Library(Ids[emblem]);

    /// <summary>A blueprint kind's emblem definition.</summary>
    public ItemDefinition? Of(BlueprintKind kind) => Of(EmblemOf(kind));

    /// <summary>Which emblem a blueprint kind is; anything unlisted is boots.</summary>
    public static Emblem EmblemOf(BlueprintKind kind) => kind switch
    {
        BlueprintKind.Sword => Emblem.Sword,
        BlueprintKind.Axe => Emblem.Axe,
        BlueprintKind.Spear => Emblem.Spear,
        BlueprintKind.Bow => Emblem.Bow,
        BlueprintKind.Musket => Emblem.Firearm,
        BlueprintKind.Helmet => Emblem.Helm,
        BlueprintKind.Chest => Emblem.Chestplate,
        BlueprintKind.Legs => Emblem.Leggings,
        _ => Emblem.Boots,
    };

    /// <summary>
    /// Weapon kinds outside these five get no emblem and return null.
    /// </summary>
    public ItemDefinition? Of(Archetype weapon) => weapon switch
    {
        Archetype.Sword => Of(Emblem.Sword),
        Archetype.Axe => Of(Emblem.Axe),
        Archetype.Spear => Of(Emblem.Spear),
        Archetype.Bow => Of(Emblem.Bow),
        Archetype.Musket => Of(Emblem.Firearm),
        _ => null,
    };

    /// <summary>A THING, drawn by its asset id - a building, a block, furniture. Built once and
    /// cached under the asset id.</summary>
    public ItemDefinition Asset(string assetId)
    {
        // Built once per asset id, ignoring case; later calls return the same definition object.
        if (!_made.TryGetValue(assetId, out var def))
            _made[assetId] = def = ItemDefinition.NewAsset(assetId, assetId);
        return def;
    }

    /// <summary>The coin pouch. ONE thing, so every page draws the SAME pouch.</summary>
    public ItemDefinition Coin => _made.TryGetValue("coin", out var def) ? def : _made["coin"] = Coins.Mint();

    /// <summary>The town hall.</summary>
    public ItemDefinition TownHall => Asset("structure:town_hall");

    /// <summary>A blueprint's own post, one per kind.</summary>
    public ItemDefinition PostOf(BlueprintKind kind) => Asset(kind switch
    {
        BlueprintKind.Sword => "post_sword",
        BlueprintKind.Axe => "post_axe",
        BlueprintKind.Spear => "post_spear",
        BlueprintKind.Bow => "post_bow",
        BlueprintKind.Musket => "post_musket",
        BlueprintKind.Helmet => "post_helmet",
        BlueprintKind.Chest => "post_chest",
        BlueprintKind.Legs => "post_legs",
        _ => "post_boots",
    });

    /// <summary>The bench a work comes back from - which one depends on whether it is a weapon.</summary>
    public ItemDefinition BenchOf(BlueprintKind kind) => Asset(Blueprints.IsWeapon(kind)
        ? "bench_weapon"
        : "bench_armour");
    public ItemDefinition? ForAchievement(Achievement achievement)
    {
        string id = achievement.Id;

        // Every list comes FROM its game table, so a weapon or a metal that is added is already
        // on the page.
        foreach (var weapon in Achievements.Weapons)
            if (id == Achievements.KillWith(weapon) || id == Achievements.Craft(weapon))
                return Of(weapon);
        if (id == "craft.armour") return Of(Emblem.Chestplate);
        if (id == "craft.furniture" || id == "craft.furniture.many") return Asset("oak_chair");
        foreach (var metal in Achievements.Metals)
            if (id == Achievements.CraftWith(metal)) return Ingot(metal);
        foreach (var kind in Enum.GetValues<VehicleKind>())
            if (id == Achievements.Ride(kind)) return Machine(kind);

        return id switch
        {
            "fish.catch" or "fish.giant" => Library("fishing_pole"),
            var walk when walk.StartsWith("learn.wield.", StringComparison.Ordinal) => Of(Emblem.Sword),
            var walk when walk.StartsWith("learn.wear.", StringComparison.Ordinal) => Of(Emblem.Chestplate),
            // Unmapped -> null -> the caller keeps its fallback.
            _ => null,
        };
    }

    /// <summary>A metal's INGOT picture, not its ore - an achievement about making a material is
    /// about the material.</summary>
    private ItemDefinition Ingot(ForgeMaterial metal)
    {
        string key = "ingot:" + metal;
        if (!_made.TryGetValue(key, out var def))
            _made[key] = def = ItemDefinition.NewMaterial(metal);
        return def;
    }

    /// <summary>A VEHICLE, drawn as what it is. Null when its picture cannot be made.</summary>
    private ItemDefinition? Machine(VehicleKind kind)
    {
        string key = "machine:" + kind;
        if (_made.TryGetValue(key, out var def)) return def;
        // A vehicle whose picture throws gets null and is not cached, so it will be tried again on
        // the next call.
        try { _made[key] = def = ItemDefinition.NewVehicle(kind); }
        catch (Exception) { return null; } // not made -> the caller keeps the mark
        return def;
    }
}
