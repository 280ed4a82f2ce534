using System.Text.Json.Serialization;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The single object that describes an item, whether it came from the forge or
/// was typed by hand.
/// </summary>
public sealed class ItemDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Unnamed";
    public ItemCategory Category { get; set; }

    /// <summary>Weapon shape; seeds the default stats of a new weapon.</summary>
    public Archetype Archetype { get; set; }
    public EquipSlot Slot { get; set; }

    public Rarity Rarity { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public WeaponEffect VisualEffect { get; set; }

    public int StackPrice { get; set; }
    public int Price { get; set; }

    /// <summary>Which quiver this load fits.</summary>
    public AmmoKind Ammo { get; set; }

    public bool Unique { get; set; }

    /// <summary>True for an item that exists only for a quest.</summary>
    public bool Quest { get; set; }

    public Dictionary<string, float> Stats { get; set; } = new();
    public List<string> PinnedStats { get; set; } = new();
    public List<EffectInstance> Effects { get; set; } = new();
    public ItemVisual Visual { get; set; } = new();
    public string Vehicle { get; set; } = "";
    public string Asset { get; set; } = "";
    public string Material { get; set; } = "";
    public int MaxStack { get; set; } = 1;
    public int Count { get; set; } = 1;

    // Resolved is the StatBlock the game uses, rebuilt from Stats by Resolve().
    [JsonIgnore] public StatBlock Resolved { get; private set; } = new();

    /// <summary>The display name, marked when the item is a quest item.</summary>
    public string ForgeName => Quest ? Name + " (Quest Item)" : Name;
    [JsonIgnore] public bool Stackable => MaxStack > 1;

    /// <summary>The pattern a weapon's blocks are forged to.</summary>
    public ForgeBlueprint? Forge { get; set; }
    /// <summary>The pattern a suit of armour is forged to.</summary>
    public ArmourBlueprint? ArmourForge { get; set; }
    /// <summary>What each material in the print cost in the forge.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<ForgeMaterial, int>? Paid { get; set; }
    public FoodBlueprint? Food { get; set; }
    /// <summary>The two sides of a twin weapon. Null on every other item.</summary>
    public DualPair? Pair { get; set; }
    [JsonIgnore] public bool IsPair => Pair != null;

    public void Resolve()
    {
        // A twin's two sides are resolved before DualPairs.DeriveStats runs, and Resolved is
        // rebuilt only after it, so the block the game reads reflects whatever the pair derivation
        // wrote into Stats.
        if (Pair is { } twin)
        {
            twin.Right.Resolve();
            twin.Left.Resolve();
            DualPairs.DeriveStats(this);
        }
        Resolved = StatBlock.FromDictionary(Stats);
    }

    public float Stat(StatKind kind) => Resolved[kind];

    /// <summary>Changes a number and re-resolves the item.</summary>
    public void SetStat(StatKind kind, float value)
    {
        // The value goes through a fresh StatBlock before it is stored, so Stats keeps the number
        // the StatBlock indexer gives back rather than the raw argument.
        var stats = new StatBlock();
        stats[kind] = value;
        Stats[kind.ToString()] = stats[kind];
        Resolve();
    }

    // Pins record a deliberate number: a pinned stat is not taken from the
    // catalog when the item follows its authored card.

    public bool IsPinned(StatKind kind) => PinnedStats.Contains(kind.ToString());
    /// <summary>
    /// Pins are stored by enum name, and pinning a stat that is already pinned adds nothing.
    /// </summary>
    public void Pin(StatKind kind) { if (!IsPinned(kind)) PinnedStats.Add(kind.ToString()); }

    /// <summary>SetStat plus a pin.</summary>
    public void Override(StatKind kind, float value)
    {
        SetStat(kind, value);
        Pin(kind);
    }

    public void UnpinAll() => PinnedStats.Clear();

    /// <summary>
    /// True when this item is a copy of the authored one: same id, category, archetype,
    /// slot, string trim and forged cells. An item with no id is never anyone's copy.
    /// </summary>
    public bool IsCopyOf(ItemDefinition authored)
    {
        if (ReferenceEquals(this, authored)) return true;
        // An empty id never matches, even against an authored item with an empty id. Ids compare
        // without regard to case.
        if (Id.Length == 0 || !string.Equals(Id, authored.Id, StringComparison.OrdinalIgnoreCase)) return false;
        if (Category != authored.Category || Archetype != authored.Archetype || Slot != authored.Slot)
            return false;
        // An item with no forge print counts as string trim 0, so it matches a print whose trim is
        // 0.
        if ((Forge?.StringTrim ?? 0) != (authored.Forge?.StringTrim ?? 0)) return false;
        // Cells compare as sets of tuples in any order. Two missing prints are equal, but a print
        // on only one side is not.
        return SameCells(Forge?.Cells.Select(c => (c.X, c.Y, (int)c.Layer, (int)c.Material)),
                         authored.Forge?.Cells.Select(c => (c.X, c.Y, (int)c.Layer, (int)c.Material)))
            && SameCells((ArmourForge == null ? null : Cells(ArmourForge)),
                         (authored.ArmourForge == null ? null : Cells(authored.ArmourForge)));
    }

    /// <summary>Cell-for-cell, in any order.</summary>
    internal static bool SameCells<T>(IEnumerable<T>? mine, IEnumerable<T>? theirs)
        => mine == null || theirs == null ? mine == null && theirs == null
        : (mine.ToHashSet() is var a && theirs.ToList() is var b) && a.Count == b.Count && b.All(a.Contains);

    /// <summary>
    /// The armour side is part of each tuple, so two cells at the same place and material still
    /// differ when they fall on different sides.
    /// </summary>
    internal static IEnumerable<(int, int, int, int, ArmourSide)> Cells(ArmourBlueprint print)
        => print.Cells.Select(c => (c.X, c.Y, c.Z, (int)c.Material, ArmourForgeDesign.SideOf(print.Kind, c)));

    /// <summary>
    /// Brings a live item up to its authored card: every pinned stat of either item takes
    /// the authored value, the pins and the visual effect follow, and the drawn look is refreshed.
    /// </summary>
    public void FollowAuthored(ItemDefinition authored)
    {
        if (ReferenceEquals(this, authored)) return;
        // The union means a stat pinned only on the live item is also reset to the authored
        // number. Names that do not parse as a StatKind are skipped. ToList takes a snapshot
        // before PinnedStats is replaced below.
        foreach (var name in PinnedStats.Union(authored.PinnedStats).ToList())
            if (Enum.TryParse<StatKind>(name, out var kind)) Stats[name] = authored.Stat(kind);
        // The pins are copied, so pinning the live item later never changes the authored list.
        PinnedStats = authored.PinnedStats.ToList();
        VisualEffect = authored.VisualEffect;
        // Resolve runs last, so Resolved picks up the stats copied above.
        ItemDatabase.RefreshDrawn(this);
        Resolve();
    }

    /// <summary>A deep copy: never shares stats, pins or effects with the original.</summary>
    public ItemDefinition Clone()
    {
        // Visual, Stats and Paid get new objects and the blueprints are cloned, so editing the
        // copy leaves the original untouched.
        var copy = new ItemDefinition
        {
            Id = Id, Name = Name, Category = Category, Archetype = Archetype, Slot = Slot, Rarity = Rarity,
            Ammo = Ammo, Vehicle = Vehicle, Asset = Asset, Material = Material, Price = Price, StackPrice = StackPrice, MaxStack = MaxStack, Unique = Unique, Quest = Quest, Count = Count,
            Stats = new(Stats), PinnedStats = PinnedStats.ToList(), Effects = Effects.Select(e => e.Clone()).ToList(),
            Visual = new ItemVisual { Primary = Visual.Primary, Secondary = Visual.Secondary, Accent = Visual.Accent },
            VisualEffect = VisualEffect,
            Forge = Forge?.Clone(), ArmourForge = ArmourForge?.Clone(), Paid = Paid == null ? null : new(Paid),
            Food = Food?.Clone(), Pair = Pair?.Clone(),
        };
        // Resolved is not serialized and is not copied, so it is rebuilt from the copied Stats.
        copy.Resolve();
        return copy;
    }

    /// <summary>A weapon seeded with the catalog's weapon defaults and its archetype's shape.</summary>
    public static ItemDefinition NewWeapon(Archetype archetype)
    {
        // The empty id means the weapon is nobody's copy until it is given one (see IsCopyOf).
        var item = new ItemDefinition { Id = "", Name = "New " + archetype, Category = ItemCategory.Weapon, Archetype = archetype, Slot = EquipSlot.MainHand };
        foreach (var meta in StatCatalog.Meta)
            if (meta.ForWeapons) item.Stats[meta.Kind.ToString()] = meta.Default;
        // The shape runs after the catalog defaults, so its six stats override them.
        ApplyArchetypeShape(item);
        item.Resolve();
        return item;
    }

    /// <summary>A quiver load: an arrow carries a velocity, a bullet a damage.</summary>
    public static ItemDefinition NewAmmo(AmmoKind kind)
    {
        // A MaxStack of 99 makes every ammo load stackable.
        var item = new ItemDefinition { Id = "", Name = kind == AmmoKind.Arrow ? "New Arrow" : "New Bullet", Category = ItemCategory.Ammo, Ammo = kind, MaxStack = 99 };
        if (kind == AmmoKind.Arrow) item.Stats[StatKind.Velocity.ToString()] = 30f;
        else item.Stats[StatKind.Damage.ToString()] = 6f;
        item.Resolve();
        return item;
    }

    /// <summary>A settlement resource as a held stack.</summary>
    public static ItemDefinition NewAsset(string assetId, string name, int price = 0)
    {
        var item = new ItemDefinition
        {
            Id = "asset_" + assetId,
            Name = name,
            Category = ItemCategory.Asset,
            Asset = assetId,
            MaxStack = 16,
            Rarity = Rarity.Common,
            Price = price,
        };
        item.Resolve();
        return item;
    }

    /// <summary>A cooked meal held in the hand: a bite heals <paramref name="heals"/>, and it cooks into nothing.</summary>
    public static ItemDefinition Meal(string id, string name, float heals)
    {
        var item = new ItemDefinition
        {
            Id = id,
            Name = name,
            Category = ItemCategory.Food,
            Slot = EquipSlot.MainHand,
            Rarity = Rarity.Common,
            MaxStack = 20,
            Food = new FoodBlueprint { Raw = false, Heals = heals, EatSeconds = 1f, CookSeconds = 0, Becomes = "" },
        };
        item.Resolve();
        return item;
    }

    /// <summary>A forge material as something that can be held, coloured with the material's swatch.</summary>
    public static ItemDefinition NewMaterial(ForgeMaterial material)
    {
        var info = ForgeMaterials.Get(material);
        var item = new ItemDefinition
        {
            Id = MaterialId(material),
            Name = ForgeMaterials.ItemName(material),
            Category = ItemCategory.Material,
            Material = material.ToString(),
            MaxStack = 99,
            Rarity = Rarity.Common,
            Visual = { Primary = info.SwatchHex, Secondary = info.SwatchHex, Accent = info.SwatchHex },
        };
        item.Resolve();
        return item;
    }

    public static string MaterialId(ForgeMaterial material) => "material_" + material.ToString().ToLowerInvariant();

    /// <summary>One machine sold as a single piece of gear, held in the mount slot.</summary>
    public static ItemDefinition NewVehicle(VehicleBlueprint machine)
    {
        var item = new ItemDefinition
        {
            Id = "vehicle_" + machine.Id.ToLowerInvariant(),
            Name = machine.Name,
            Category = ItemCategory.Vehicle,
            Slot = EquipSlot.Mount,
            Vehicle = machine.Id,
            MaxStack = 1,
            Rarity = Rarity.Rare,
        };
        item.Resolve();
        return item;
    }

    /// <summary>
    /// A built-in machine sold as its own item. The kind is stored in <see cref="Vehicle"/>,
    /// and the name comes off the shape.
    /// </summary>
    public static ItemDefinition NewVehicle(VehicleKind kind)
    {
        var shape = VehicleBodies.For(kind);
        var item = new ItemDefinition
        {
            Id = "vehicle_" + kind.ToString().ToLowerInvariant(),
            Name = shape.Name,
            Category = ItemCategory.Vehicle,
            Slot = EquipSlot.Mount,
            Vehicle = kind.ToString(),
            MaxStack = 1,
            Rarity = Rarity.Rare,
            Price = MachinePrice(kind),
        };
        item.Resolve();
        return item;
    }

    public static int MachinePrice(VehicleKind kind) => kind switch
    {
        VehicleKind.Balloon => 6000,
        VehicleKind.Plane => 10000,
        VehicleKind.Boat => 2500,
        _ => 3500,
    };

    public static ItemDefinition NewArmour(EquipSlot slot)
    {
        var item = new ItemDefinition { Id = "", Name = "New " + slot, Category = ItemCategory.Armour, Slot = slot };
        foreach (var meta in StatCatalog.Meta)
            if (meta.ForArmour) item.Stats[meta.Kind.ToString()] = meta.Default;
        item.Resolve();
        return item;
    }

    /// <summary>Shape defaults for <see cref="NewWeapon"/>.</summary>
    private static void ApplyArchetypeShape(ItemDefinition item)
    {
        // Tuple order is Damage, AttackSpeed, Reach, Weight, CritChance, StaggerPower. An unlisted
        // archetype gets the Sword values.
        var feel = item.Archetype switch
        {
            Archetype.Dagger => (7f, 2.2f, 1.6f, 1.0f, 0.22f, 4f),
            Archetype.Sword => (12f, 1.4667f, 2.6f, 3f, 0.08f, 12f),
            Archetype.Axe => (17f, 1.2222f, 2.4f, 5, 0.06f, 22f),
            Archetype.Hammer => (22f, 1.1579f, 2.4f, 8, 0.03f, 40f),
            Archetype.Spear => (13f, 1.2941f, 4.2f, 4, 0.1f, 14f),
            Archetype.Greatsword => (26f, 1.1f, 3.4f, 9, 0.07f, 34f),
            Archetype.Staff => (9f, 1.375f, 3.0f, 2.5f, 0.05f, 8f),
            Archetype.Bow => (11f, 1.4f, 2.0f, 2f, 0.1f, 6f),
            Archetype.Musket => (24f, 0.6f, 2.2f, 5.5f, 0.12f, 20f),
            Archetype.Pickaxe => (10f, 1.2222f, 2.4f, 4.5f, 0.04f, 14f),
            _ => (12f, 1.4667f, 2.6f, 3f, 0.08f, 12f),
        };
        item.Stats[StatKind.Damage.ToString()] = feel.Item1;
        item.Stats[StatKind.AttackSpeed.ToString()] = feel.Item2;
        item.Stats[StatKind.Reach.ToString()] = feel.Item3;
        item.Stats[StatKind.Weight.ToString()] = feel.Item4;
        item.Stats[StatKind.CritChance.ToString()] = feel.Item5;
        item.Stats[StatKind.StaggerPower.ToString()] = feel.Item6;
    }

    /// <summary>
    /// The shopkeeper's one-number summary of what a thing is worth in a fight.
    /// Criticals count in full.
    /// </summary>
    public float PowerScore()
    {
        // Sword defaults give a swing of 12 * 1.4667 ≈ 17.6. With a CritMultiplier of 2, crit is 1
        // + 0.08 * 1 = 1.08, so the score is about 19.0 before armour. Each effect adds a flat 6.
        float swing = Stat(StatKind.Damage) * Stat(StatKind.AttackSpeed);
        float crit = 1f + Stat(StatKind.CritChance) * (Stat(StatKind.CritMultiplier) - 1f);
        float effects = Effects.Count * 6f;
        return swing * crit + Stat(StatKind.Armour) * 1.5f + effects;
    }
}
