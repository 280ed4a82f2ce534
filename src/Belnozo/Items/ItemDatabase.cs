using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>The item store: one JSON file per item in the items directory.</summary>
public sealed class ItemDatabase
{
  public string Directory { get; }

  /// <summary>
  /// Ids compare without case, so "Coin" and "coin" are one entry and one file name.
  /// </summary>
  private readonly Dictionary<string, ItemDefinition> _items = new(StringComparer.OrdinalIgnoreCase);
  private readonly bool _seedDerived;
  /// <summary>
  /// The deed this database minted and has not saved yet, with the price it was minted at;
  /// EnsureLandDeeds may retag only that copy.
  /// </summary>
  private ItemDefinition? _mintedDeed;
  private int _mintedDeedPrice;
  /// <summary>
  /// Kept once EnsureFood or EnsureAssetItems has run, so every later Load rebuilds those rows
  /// after clearing the catalogue.
  /// </summary>
  private MobDatabase? _mobsForFood;
  private AssetDatabase? _assetsForItems;

  /// <summary>
  /// Enums are written as names, properties in camelCase, and null properties are left out of the
  /// file.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    Converters = { new JsonStringEnumConverter() },
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  public IReadOnlyCollection<ItemDefinition> All => _items.Values;

  public ItemDatabase(string directory, bool seedDerived = true)
  {
    Directory = directory;
    _seedDerived = seedDerived;
    System.IO.Directory.CreateDirectory(directory);
  }

  public ItemDefinition? Find(string id) => _items.GetValueOrDefault(id);
  public IEnumerable<ItemDefinition> Weapons => _items.Values.Where(i => i.Category == ItemCategory.Weapon);
  public IEnumerable<ItemDefinition> Armour => _items.Values.Where(i => i.Category == ItemCategory.Armour);

  public void Load()
  {
    // Everything not saved to a file is dropped here; the Ensure steps below mint the derived
    // items again.
    _items.Clear();
    foreach (string file in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
    {
      // A broken file is reported and skipped; the rest still load.
      try
      {
        ItemDefinition? item = JsonSerializer.Deserialize<ItemDefinition>(File.ReadAllText(file), Json);
        if (item is null) continue;
        // A pair lives on the player, never the shelf.
        if (item.Pair is not null)
        {
          item.Pair = null;
          Console.WriteLine($"Item '{Path.GetFileName(file)}' carried a pair of blades, which the library never holds: loaded without it.");
        }
        // A file with no id takes its file name, so "worn_shortsword.json" loads as
        // "worn_shortsword". When two files share an id, the one read last wins.
        if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Path.GetFileNameWithoutExtension(file);
        item.Resolve();
        _items[item.Id] = item;
      }
      catch (Exception ex)
      {
        Console.WriteLine($"Item '{Path.GetFileName(file)}' failed to load: {ex.Message}");
      }
    }
    // Only loaded items are re-derived; items seeded below are not.
    EnsureDrawnStats();
    if (_seedDerived)
    {
      // Materials go in before the ladder, which is given the catalogue as it stands at that
      // point.
      EnsureMaterialItems();
      EnsureArmourLadder();
      EnsureCoin();
      EnsureFishing();
      EnsureFarm();
      EnsureLandDeeds();
    }
    // Runs after seeding and whether or not seeding is on.
    SettleUnique();
    if (_assetsForItems is not null) EnsureAssetItems(_assetsForItems);
    if (_mobsForFood is not null) EnsureFood(_mobsForFood);
  }

  public void Save(ItemDefinition item)
  {
    // A pair is neither stored nor written.
    if (item.Pair is not null)
    {
      Console.WriteLine($"Item '{item.Name}' is a pair of blades, which the library never holds: nothing was saved.");
      return;
    }
    if (string.IsNullOrWhiteSpace(item.Id)) item.Id = MakeId(item.Name);
    item.Resolve();
    _items[item.Id] = item;
    // Once the minted deed is saved, its price belongs to the author and is never retagged.
    if (ReferenceEquals(item, _mintedDeed)) _mintedDeed = null;
    File.WriteAllText(Path.Combine(Directory, item.Id + ".json"), JsonSerializer.Serialize(item, Json));
  }

  public bool Delete(ItemDefinition item)
  {
    // Both the given object and the stored copy under that id are checked, so a stale copy without
    // the quest flag cannot remove a quest item.
    if (item.Quest || (_items.GetValueOrDefault(item.Id)?.Quest ?? false)) return false;
    _items.Remove(item.Id);
    string path = Path.Combine(Directory, item.Id + ".json");
    // Returns true even when neither an entry nor a file existed.
    if (File.Exists(path)) File.Delete(path);
    return true;
  }

  public string MakeId(string name)
  {
    // Letters are lower-cased and every other character becomes '_'. "  Fire!! Sword" gives
    // "__fire___sword", then "fire_sword" after the trim and collapse below. Non-ASCII letters are
    // kept.
    string slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    slug = slug.Trim('_');
    while (slug.Contains("__")) slug = slug.Replace("__", "_");
    // A name made only of symbols becomes "item".
    if (slug.Length == 0) slug = "item";
    if (!_items.ContainsKey(slug)) return slug;
    // Suffixes start at 2, so a second "Emberbrand" becomes "emberbrand_2". Only ids in memory are
    // checked.
    for (int n = 2; ; n++)
    {
      string id = $"{slug}_{n}";
      if (!_items.ContainsKey(id)) return id;
    }
  }

  /// <summary>Seed the library with examples on first run: moves in different
  /// build styles and a couple of effects, so hand-made items plug together.</summary>
  public void EnsureStarterContent()
  {
    // Seeds only into a catalogue that is fully empty; items added by Load's seeding count.
    if (_items.Count > 0) return;

    ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
    sword.Id = "worn_shortsword";
    sword.Name = "Worn Shortsword";
    Save(sword);

    ItemDefinition axe = ItemDefinition.NewWeapon(Archetype.Axe);
    axe.Id = "woodcutters_axe";
    axe.Name = "Woodcutter's Axe";
    axe.Rarity = Rarity.Uncommon;
    axe.Visual.Primary = "#8E9AA6";
    Save(axe);

    ItemDefinition greatsword = ItemDefinition.NewWeapon(Archetype.Greatsword);
    greatsword.Id = "emberbrand";
    greatsword.Name = "Emberbrand";
    greatsword.Rarity = Rarity.Rare;
    greatsword.Visual.Primary = "#D9552F";
    greatsword.Visual.Accent = "#F2C14E";
    greatsword.Effects.Add(new EffectInstance { Handler = "burn", Params = { ["dps"] = 9f, ["duration"] = 4f } });
    greatsword.Effects.Add(new EffectInstance { Handler = "knockback", Params = { ["force"] = 16f } });
    Save(greatsword);

    ItemDefinition dagger = ItemDefinition.NewWeapon(Archetype.Dagger);
    dagger.Id = "viper_fang";
    dagger.Name = "Viper Fang";
    dagger.Rarity = Rarity.Epic;
    dagger.Visual.Primary = "#7BC96F";
    dagger.Effects.Add(new EffectInstance { Handler = "poison", Params = { ["dps"] = 5f, ["duration"] = 12f } });
    dagger.Effects.Add(new EffectInstance { Handler = "execute", Params = { ["threshold"] = 0.3f, ["bonus"] = 2f } });
    dagger.Effects.Add(new EffectInstance { Handler = "lifesteal", Params = { ["percent"] = 0.2f } });
    Save(dagger);

    ItemDefinition cap = ItemDefinition.NewArmour(EquipSlot.Head);
    cap.Id = "leather_cap";
    cap.Name = "Leather Cap";
    cap.SetStat(StatKind.Armour, 4f);
    Save(cap);

    ItemDefinition jerkin = ItemDefinition.NewArmour(EquipSlot.Chest);
    jerkin.Id = "traveller_jerkin";
    jerkin.Name = "Traveller's Jerkin";
    jerkin.SetStat(StatKind.Armour, 8f);
    jerkin.SetStat(StatKind.MaxHealthBonus, 15f);
    Save(jerkin);
  }

  /// <summary>Every vehicle body gets a mount item; a saved one whose vehicle, slot or
  /// category no longer fits is put right and saved again.</summary>
  public void EnsureVehicles()
  {
    foreach (Belnozo.Rendering.VehicleKind kind in Belnozo.Rendering.VehicleBodies.All)
    {
      ItemDefinition mint = ItemDefinition.NewVehicle(kind);
      ItemDefinition? existing = Find(mint.Id);
      if (existing is null)
      {
        Save(mint);
        continue;
      }
      // Repairs a vehicle name that parses as no kind, ignoring case, or a wrong slot or category.
      // A valid name of another kind is left as it is.
      if (!Enum.TryParse(existing.Vehicle, true, out Belnozo.Rendering.VehicleKind _)
        || existing.Slot != EquipSlot.Mount || existing.Category != ItemCategory.Vehicle)
      {
        existing.Vehicle = kind.ToString();
        existing.Slot = EquipSlot.Mount;
        existing.Category = ItemCategory.Vehicle;
        Save(existing);
      }
    }
  }

  /// <summary>Offer each forge example once: a marker file remembers every id already
  /// offered, so an example the user deleted is not brought back.</summary>
  public void EnsureForgeExamples()
  {
    // The marker has no .json extension, so Load never reads it as an item.
    string marker = Path.Combine(Directory, ".seeded");
    HashSet<string> seeded = File.Exists(marker)
      ? new HashSet<string>(File.ReadAllLines(marker).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase)
      : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    List<(string Id, string Name, Rarity Rarity, ArmourForgeDesign Design)> armour = new()
    {
      ("pip_hard_hat", "Pip's Hard Hat", Rarity.Uncommon, ArmourForgeDesign.PipHardHat()),
    };
    foreach (var (id, name, design) in ArmourForgeDesign.MinersSet()) armour.Add((id, name, Rarity.Common, design));
    foreach (var (id, name, design) in ArmourForgeDesign.VillagersSets()) armour.Add((id, name, Rarity.Common, design));

    bool changed = false;
    foreach (var (id, name, rarity, design) in armour)
    {
      // An id is recorded even when the item already exists, so once it is deleted it is not
      // offered again.
      if (!seeded.Add(id)) continue;
      changed = true;
      if (Find(id) is not null) continue;
      ItemDefinition item = design.ToItemDefinition();
      item.Id = id;
      item.Name = name;
      item.Rarity = rarity;
      Save(item);
    }

    foreach (var (id, make) in RangedStarters())
    {
      if (!seeded.Add(id)) continue;
      changed = true;
      if (Find(id) is not null) continue;
      ItemDefinition item = make();
      item.Id = id;
      Save(item);
    }

    foreach (var shield in ForgeSeeds.Shields())
    {
      if (!seeded.Add(shield.Item1)) continue;
      changed = true;
      if (Find(shield.Item1) is null) Save(ForgeSeeds.ShieldItem(shield));
    }

    // The sorted list is written only when a new id was offered.
    if (changed) File.WriteAllLines(marker, seeded.Order());
  }

  /// <summary>
  /// Each factory runs only for an id that has not been offered yet and is not present.
  /// </summary>
  private static IEnumerable<(string Id, Func<ItemDefinition> Make)> RangedStarters()
  {
    yield return ("hunters_bow", () =>
    {
      ItemDefinition bow = ForgeSeeds.HuntersBow().ToItemDefinition();
      bow.Name = "Hunter's Bow";
      bow.Rarity = Rarity.Common;
      return bow;
    });
    yield return ("field_musket", () =>
    {
      ItemDefinition musket = ForgeSeeds.FieldMusket().ToItemDefinition();
      musket.Name = "Field Musket";
      musket.Rarity = Rarity.Uncommon;
      return musket;
    });
    yield return ("arrow", () =>
    {
      ItemDefinition arrow = ItemDefinition.NewAmmo(AmmoKind.Arrow);
      arrow.Name = "Arrow";
      arrow.SetStat(StatKind.Velocity, 30f);
      arrow.Visual.Primary = "#C9A227";
      arrow.Visual.Secondary = "#8C5A2B";
      return arrow;
    });
    yield return ("swift_arrow", () =>
    {
      ItemDefinition arrow = ItemDefinition.NewAmmo(AmmoKind.Arrow);
      arrow.Name = "Swift Arrow";
      arrow.Rarity = Rarity.Uncommon;
      arrow.SetStat(StatKind.Velocity, 45f);
      arrow.Visual.Primary = "#7BC96F";
      arrow.Visual.Secondary = "#8C5A2B";
      return arrow;
    });
    yield return ("lead_ball", () =>
    {
      ItemDefinition ball = ItemDefinition.NewAmmo(AmmoKind.Bullet);
      ball.Name = "Lead Ball";
      ball.SetStat(StatKind.Damage, 6f);
      ball.Visual.Primary = "#6E7178";
      return ball;
    });
  }

  /// <summary>The coin item: named and floored from Coins.cs every load, never the save.</summary>
  public void EnsureCoin()
  {
    // The coin stays in memory only; this method never writes a file.
    ItemDefinition mint = Coins.Mint();
    if (!_items.TryGetValue("coin", out ItemDefinition? existing))
    {
      _items["coin"] = mint;
      return;
    }
    existing.MaxStack = mint.MaxStack;
    existing.Category = mint.Category;
    existing.Unique = mint.Unique;
    existing.Slot = mint.Slot;
    // A saved positive price survives. A price of zero or below takes the mint's.
    if (existing.Price <= 0) existing.Price = mint.Price;
    existing.Resolve();
  }

  /// <summary>The angling items: born corrected, merge-floored every load,
  /// a saved price above zero survives.</summary>
  public void EnsureFishing()
  {
    foreach (ItemDefinition mint in Tackle.Mint().Concat(FishBook.Mint()))
    {
      if (!_items.TryGetValue(mint.Id, out ItemDefinition? existing))
      {
        mint.Resolve();
        _items[mint.Id] = mint;
        continue;
      }
      // Every field from here down is overwritten from the mint on each load; only a positive
      // price is kept.
      existing.Name = mint.Name;
      existing.Category = mint.Category;
      existing.Ammo = mint.Ammo;
      existing.Rarity = mint.Rarity;
      existing.Slot = mint.Slot;
      existing.MaxStack = mint.MaxStack;
      existing.Food = mint.Food?.Clone();
      if (existing.Price <= 0) existing.Price = mint.Price;
      existing.Resolve();
    }
  }

  /// <summary>The farm items: born corrected, merge-floored every load,
  /// a saved price above zero survives.</summary>
  public void EnsureFarm()
  {
    foreach (ItemDefinition mint in Farm.Mint())
    {
      if (!_items.TryGetValue(mint.Id, out ItemDefinition? existing))
      {
        mint.Resolve();
        _items[mint.Id] = mint;
        continue;
      }
      existing.Name = mint.Name;
      existing.Category = mint.Category;
      existing.Slot = mint.Slot;
      existing.MaxStack = mint.MaxStack;
      existing.Food = mint.Food?.Clone();
      if (existing.Price <= 0) existing.Price = mint.Price;
      existing.Resolve();
    }
  }

  /// <summary>The deed item: name and floor from LandDeeds, an old-format forge design shed.
  /// A deed's price is floored once; the mint's price is remembered so a later rebalance can
  /// retag the minted copy while nobody has changed it.</summary>
  public void EnsureLandDeeds()
  {
    ItemDefinition mint = LandDeeds.Mint();
    if (!_items.TryGetValue(mint.Id, out ItemDefinition? existing))
    {
      _items[mint.Id] = mint;
      _mintedDeed = mint;
      _mintedDeedPrice = mint.Price;
      return;
    }
    // Rewrites the id's casing to the mint's, since a lookup that ignores case may have found a
    // differently cased copy.
    existing.Id = mint.Id;
    existing.Name = mint.Name;
    existing.Category = mint.Category;
    existing.Slot = mint.Slot;
    existing.MaxStack = mint.MaxStack;
    existing.Unique = mint.Unique;
    existing.Archetype = mint.Archetype;
    // Without a design, RefreshDrawn never redraws the deed.
    existing.Forge = null;
    existing.ArmourForge = null;
    // Example: the deed was minted at 120 and the mint now says 150. A price still at 120 moves to
    // 150, and 150 is remembered. A price set to 130 stays at 130.
    bool unretuned = ReferenceEquals(existing, _mintedDeed)
      && (existing.Price <= 0 || existing.Price == _mintedDeedPrice);
    if (existing.Price <= 0) existing.Price = mint.Price;
    if (unretuned) existing.Price = _mintedDeedPrice = mint.Price;
    existing.Resolve();
  }

  /// <summary>The food catalogue: one row per creature. Name, category, slot, stack, uniqueness
  /// and food are floored every load; a saved price above zero survives.</summary>
  public void EnsureFood(MobDatabase mobs)
  {
    _mobsForFood = mobs;
    foreach (ItemDefinition mint in Larder.Mint(mobs.All))
    {
      if (!_items.TryGetValue(mint.Id, out ItemDefinition? existing))
      {
        _items[mint.Id] = mint;
        continue;
      }
      existing.Name = mint.Name;
      existing.Category = mint.Category;
      existing.Slot = mint.Slot;
      existing.MaxStack = mint.MaxStack;
      existing.Unique = mint.Unique;
      existing.Food = mint.Food?.Clone();
      if (existing.Price <= 0) existing.Price = mint.Price;
      existing.Resolve();
    }
  }

  /// <summary>Every piece of a shipped villager's outfit is unique.</summary>
  public void SettleUnique()
  {
    // Only ever sets Unique, never clears it.
    foreach (NpcTypeBlueprint toon in NpcTypeDatabase.Shipped())
      foreach (string id in ArmourForgeDesign.VillagerOutfit(toon.Id))
        if (_items.TryGetValue(id, out ItemDefinition? body)) body.Unique = true;
  }

  /// <summary>Re-derive every item drawn by a design, from the design as it stands today.</summary>
  public void EnsureDrawnStats()
  {
    foreach (ItemDefinition item in _items.Values) RefreshDrawn(item);
  }

  /// <summary>Re-derive a drawn item from its design, from the design as it stands today.
  /// An item is drawn only while its design has cells: a weapon design is applied whole,
  /// while an armour design derives Armour and Weight unless that stat is pinned.
  /// Any other item keeps its numbers.</summary>
  public static void RefreshDrawn(ItemDefinition item)
  {
    // Each blade is redrawn first, then the set is resolved from them.
    if (item.Pair is not null)
    {
      // A pair holds no look of its own: each blade is drawn on its own, and the
      // set is re-derived after them.
      RefreshDrawn(item.Pair.Right); RefreshDrawn(item.Pair.Left);
      item.Resolve();
      return;
    }
    // When both designs have cells, the weapon design is used and the armour design is ignored.
    if (item.Forge is { Cells.Count: > 0 } bp) new ForgeDesign(bp.Kind, bp).ApplyTo(item);
    else if (item.ArmourForge is { Cells.Count: > 0 } body)
    {
      ArmourForgeDesign design = new(body);
      // A pinned stat keeps its saved value.
      if (!item.IsPinned(StatKind.Armour)) item.SetStat(StatKind.Armour, design.ComputeArmour());
      if (!item.IsPinned(StatKind.Weight)) item.SetStat(StatKind.Weight, design.ComputeWeight());
    }
  }

  /// <summary>Let a drawn item's stats go to its design: the numbers the design
  /// computes now overwrite the pinned ones, and every pin is let go, so the next calculation
  /// moves everything. Returns false for an item no design draws, whose numbers stay as they are.</summary>
  public static bool LetGo(ItemDefinition item)
  {
    // Built only to read its numbers; it never enters the catalogue.
    ItemDefinition? fresh = item.Forge is { Cells.Count: > 0 } bp ? new ForgeDesign(bp.Kind, bp).ToItemDefinition()
      : item.ArmourForge is { Cells.Count: > 0 } body ? new ArmourForgeDesign(body).ToItemDefinition()
      : null;
    if (fresh is null) return false;
    // A pin name that does not parse as a StatKind, compared with case, gets no new value but is
    // still cleared below.
    foreach (string name in item.PinnedStats)
      if (System.Enum.TryParse(name, out StatKind kind)) item.SetStat(kind, fresh.Stat(kind));
    item.UnpinAll();
    // With every pin gone, the design sets Armour and Weight, or applies whole for a weapon.
    RefreshDrawn(item);
    return true;
  }

  /// <summary>Every piece of the armour ladder that isn't a shelf item yet, resolved and added.</summary>
  public void EnsureArmourLadder()
  {
    // The ladder gets a snapshot list, so adding to the catalogue inside the loop does not disturb
    // its enumeration.
    foreach (ItemDefinition piece in ArmourLadder.Pieces(_items.Values.ToList()))
      if (!_items.ContainsKey(piece.Id)) { piece.Resolve(); _items[piece.Id] = piece; }
  }

  /// <summary>Every forge material becomes a shelf item, so a supplier has it to sell and a
  /// chest to drop. The price is floored once: a save that carries the id keeps the price
  /// its author set.</summary>
  public void EnsureMaterialItems()
  {
    foreach (ForgeMaterial material in Enum.GetValues<ForgeMaterial>())
    {
      ItemDefinition mint = ItemDefinition.NewMaterial(material);
      ForgeMaterialInfo info = ForgeMaterials.Get(material);
      // MathF.Round rounds halves to even, so 2.5 gives 2 and is then floored to 4, while 10.5
      // gives 10.
      mint.Price = Math.Max(4, (int)MathF.Round(ForgeMaterials.UnitValue(info)));
      if (_items.TryGetValue(mint.Id, out ItemDefinition? existing))
      {
        // An existing material keeps every field, and a positive price is kept as well.
        if (existing.Price <= 0) existing.Price = mint.Price;
        continue;
      }
      _items[mint.Id] = mint;
    }
  }

  /// <summary>True when an asset earns a shelf item: buildables only. Ores, chests,
  /// second-state copies and the SPECIALS and FOOD categories stay off the shelf.</summary>
  public static bool Shelvable(AssetBlueprint asset) =>
    !AssetBlueprint.IsSecondStateId(asset.Id) && !asset.IsOre && !asset.IsChest
      && Belnozo.Core.AssetCatalogue.CategoryOf(asset) is not ("SPECIALS" or "FOOD");

  /// <summary>Every buildable asset gets a shelf item, so a shop can sell it
  /// and there is an item to carry. A hand-authored item with the same id is kept,
  /// but takes the asset's price.</summary>
  public void EnsureAssetItems(AssetDatabase assets)
  {
    _assetsForItems = assets;
    foreach (AssetBlueprint a in assets.All)
    {
      if (!Shelvable(a)) continue;
      ItemDefinition mint = ItemDefinition.NewAsset(a.Id, a.Name, a.PriceOrFloor());
      // A shop's price is live: every load re-mints it, so a retuned asset reaches every copy on the shelf.
      if (_items.TryGetValue(mint.Id, out ItemDefinition? existing))
        existing.Price = mint.Price;
      else
        _items[mint.Id] = mint;
    }
    // The relic rides the asset shelf; a saved copy is kept.
    if (!_items.ContainsKey("asset_relic"))
      _items["asset_relic"] = Relics.Item();
  }
}
