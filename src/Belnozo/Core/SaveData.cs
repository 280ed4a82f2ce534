using System.Text.Json.Serialization;

namespace Belnozo.Core;

// Snapshot of a world's persistent state for single-player save and load. These types hold only
// gameplay fields - no rendering or audio state - so they serialise cleanly with the
// source-generation JSON context (AOT-friendly). Deliberately *not* captured here: the live
// Sky/Culling/Lighting caches (rebuilt from the loaded blocks next frame), in-flight
// Spear/Chest/FallenBlock/Signpost objects (runtime-only), the WorldMap marker (a reference into
// the live POI list) and pure menu-UI state.
public sealed class SaveData
{
    /// <summary>
    /// Defaults apply when a field is absent from the JSON, so a save missing this property reads
    /// as 1.
    /// </summary>
    public int Version { get; set; } = 1;

    public string Name { get; set; } = "Save";

    public float UiScale { get; set; } = 1f;

    public int Seed { get; set; }

    /// <summary>
    /// Defaults to 16 chunks when the save does not carry a view distance.
    /// </summary>
    public int ViewChunks { get; set; } = 16;

    public SavedPlayer Player { get; set; } = new();

    public SavedCamera Camera { get; set; } = new();

    public List<SavedEquip> Equipment { get; set; } = new();

    // Generic bag contents per grid slot (null = empty slot), saved and restored verbatim from
    // the inventory model.
    public List<Items.ItemDefinition?> Inventory { get; set; } = new();

    public Items.SavedVault Vault { get; set; } = new();

    public List<Items.SavedChest> Chests { get; set; } = new();

    /// <summary>
    /// Inventory, Hotbar and HotbarItems are parallel per-slot lists in save order; their positions
    /// line up with the grid, so entries must not be reordered or compacted.
    /// </summary>
    public List<int> InventorySlots { get; set; } = new();

    public List<string?> Hotbar { get; set; } = new();

    public List<Items.ItemDefinition?> HotbarItems { get; set; } = new();

    /// <summary>
    /// Index into the hotbar lists; zero when absent.
    /// </summary>
    public int HotbarSelected { get; set; }

    /// <summary>
    /// Omitted from the JSON while false, so only saves where it was set carry the key; reading one
    /// without it leaves false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HomesFiled { get; set; }

    public double PlayedSeconds { get; set; }

    public float MerchantClock { get; set; }

    public List<SavedDrop> Drops { get; set; } = new();

    /// <summary>
    /// These intro and marker records are kept as the declared types with no initialiser, so a save
    /// without them reads back with each type's default.
    /// </summary>
    public Intro.SavedWreckChest WreckChest { get; set; }

    public Intro.SavedStoryTown StoryTown { get; set; }

    public Intro.SavedAmbush Ambush { get; set; }

    public Intro.SavedFreePoint FightPoint { get; set; }

    public SavedMapMarker MapMarker { get; set; }

    public SavedSpawn Spawn { get; set; }

    public bool BedsExplained { get; set; }

    public bool MillBeatSeen { get; set; }

    public List<SavedSpear> Spears { get; set; } = new();

    public List<SavedBlock> Blocks { get; set; } = new();

    public World.Homesteads.HomesteadOwed HomesteadOwed { get; set; } = new();

    public List<Entities.SavedResource> Resources { get; set; } = new();

    public List<Entities.SavedCrop> Crops { get; set; } = new();

    public List<Entities.SavedDungeon> Dungeons { get; set; } = new();

    public List<Entities.SavedPoi> Pois { get; set; } = new();

    public List<Entities.SavedHome> Homes { get; set; } = new();

    public List<string> HomesBought { get; set; } = new();

    public List<Entities.SavedTravelPoint> Travel { get; set; } = new();

    /// <summary>
    /// Stored as plain ints so the list serialises compactly; its meaning comes from the code that
    /// fills it.
    /// </summary>
    public List<int> Explored { get; set; } = new();

    public List<Entities.VillageTownRecord> VillageTowns { get; set; } = new();

    public List<Entities.MayorHolding> MayorHoldings { get; set; } = new();

    public string? Slot { get; set; }

    public string? SlotName { get; set; }

    /// <summary>
    /// Serialised as an ISO 8601 string by System.Text.Json; the Kind of the DateTime is kept only
    /// as far as that format records it.
    /// </summary>
    public DateTime SavedAt { get; set; }

    public List<string> Posts { get; set; } = new();

    public List<string> Relics { get; set; } = new();

    public List<Entities.SavedVehicle> Vehicles { get; set; } = new();

    public List<string> Learned { get; set; } = new();

    public List<Entities.SavedTownBoard> TownBoards { get; set; } = new();

    public List<Entities.SavedTownJob> TownJobs { get; set; } = new();

    public List<Items.SavedMerchantCounter> Merchants { get; set; } = new();

    // Every achievement's unlocked/threshold/currency flags in one table (Leveling.AchievementLadders).
    public List<string> Achievements { get; set; } = new();
    // Cumulative event count per base id (e.g. "kills" -> 137) that drives that ladder - every
    // allied kill, every harass of the free point, every boss, every goal helper - so a later
    // hunt can only RAISE a threshold never lower one, and the progress line is real numbers.
    public Dictionary<string, int> AchievementCounts { get; set; } = new();

    // Bosses defeated lifetime (Normal + Hard + Extreme), for the Wests statue's "Slain" count.
    public List<string> BossesFelled { get; set; } = new();

    public List<SavedQuest> Quests { get; set; } = new();

    public List<SavedStorySite> StorySites { get; set; } = new();

    public List<Entities.Grave> Graves { get; set; } = new();

    // Patch-note ids already shown to this save (City.UpdateNews); persisted so each note opens only once.
    public List<string> UpdatesSeen { get; set; } = new();

    public List<World.Homesteads.HomesteadRecord> Homesteads { get; set; } = new();

    public List<World.Homesteads.SavedPlan> HomesteadPlans { get; set; } = new();

    /// <summary>
    /// A high-water mark kept separately from the Homesteads list, so selling or losing a homestead
    /// does not lower it.
    /// </summary>
    public int HomesteadsHeldMost { get; set; }
}

// Where the player wakes up: their last bed, or the world's spawn point at first load.
public sealed class SavedSpawn
{
    public float X { get; set; }

    public float Y { get; set; }

    public float Z { get; set; }

    // Where the wake point came from ("bed" | "spawn" | "fight"), so one tally can show wake
    // points by source. defaults to "bed" for the saves that predate the field.
    public string Kind { get; set; } = "bed";
}

// One modified world block (only non-default blocks are stored - the rest regenerate from
// the seed).
public sealed class SavedBlock
{
    public int X { get; set; }

    public int Y { get; set; }

    public int Z { get; set; }

    public World.BlockType Block { get; set; }
}

public sealed class SavedPlayer
{
    public float X { get; set; }

    public float Y { get; set; }

    public float Z { get; set; }

    public float Facing { get; set; }

    /// <summary>
    /// Level, Health and Stamina default to 1, 100 and 100 so a freshly created player or a save
    /// lacking them starts at full health.
    /// </summary>
    public int Level { get; set; } = 1;

    public float Health { get; set; } = 100f;

    public float Stamina { get; set; } = 100f;

    public int Experience { get; set; }

    public int Coins { get; set; }

    // ===== ATTRIBUTES & CHARACTER LEVEL =====
    public int AttrHealth { get; set; }

    public int AttrStamina { get; set; }

    public int AttrDamage { get; set; }

    public int AttrForging { get; set; }

    public int AttrHarvesting { get; set; }

    public int AttrCooking { get; set; }

    public int AttrFishing { get; set; }

    public int AttrFarming { get; set; }

    public int AttrSmithing { get; set; }

    public int UnspentPoints { get; set; }

    public int AttrForgingXp { get; set; }

    public int AttrHarvestingXp { get; set; }

    public int AttrCookingXp { get; set; }

    public int AttrFishingXp { get; set; }

    public int AttrFarmingXp { get; set; }

    public int AttrSmithingXp { get; set; }

    /// <summary>
    /// Nullable so a save that never wrote this field can be told apart from one that stored zero.
    /// </summary>
    public int? AttrLegacySkillPoints { get; set; }

    /// <summary>
    /// No initialiser here, unlike Satchel below, so these read back null when absent from the JSON
    /// and callers must handle null.
    /// </summary>
    public List<string> Trained { get; set; }

    public List<string> Abilities { get; set; }

    // { family -> purchased ABILITY-tree tier }; survivable missing key for old saves.
    public Dictionary<string, int> AbilityTiers { get; set; }

    // The two trained abilities bound to F / Q (Abilities.SlotF/SlotQ).
    public string SkillF { get; set; }

    public string SkillQ { get; set; }

    // The player's own oven (Items/Oven.cs) - its queue, fire, finished bread and clock.
    public Items.Oven.Saved Oven { get; set; }

    // The Master Cook's Oven sockets (Kitchen level 2): slot key -> that oven's state.
    public Dictionary<string, Items.Oven.Saved> Ovens { get; set; }

    // SmithingSkill mine-valve millworks (SmithingMastery tier 2): pool per slot key.
    public Dictionary<string, Items.Mill.Saved> Mills { get; set; }
    // Master Smelter hearth sockets (Smelting level 2): fuel/timer/product by slot key.
    public Dictionary<string, Items.Furnace.Saved> Furnaces { get; set; }

    // The brew now riding: its kind id and how much is left (empty kind = no brew).
    public string FarmBuff { get; set; }

    public float FarmBuffRemaining { get; set; }

    // The brew's full running time - without it an old save would count the leftover as 100% forever.
    public float FarmBuffTotal { get; set; }

    // The trail snack now riding: its Food.Snacks kind id.
    public string Snack { get; set; }

    // The gathered harvest forged into blocks (Items.Satchel.Quantities tally), keyed by
    // forge material.
    public Dictionary<Items.ForgeMaterial, int> Satchel { get; set; } = new();
}

public sealed class SavedCamera
{
    public float Yaw { get; set; }

    public float Pitch { get; set; }
}

// One equipped item and the slot it sits in.
public sealed class SavedEquip
{
    public Items.EquipSlot Slot { get; set; }

    /// <summary>
    /// Starts as a new definition rather than null so an entry read without an Item field still
    /// holds an object.
    /// </summary>
    public Items.ItemDefinition Item { get; set; } = new();
}

// One dropped item lying on the ground.
public sealed class SavedDrop
{
    public float X { get; set; }

    public float Y { get; set; }

    public float Z { get; set; }

    public Items.ItemDefinition Item { get; set; } = new();
}

// One airborne spear.
public sealed class SavedSpear
{
    public float X { get; set; }

    public float Y { get; set; }

    public float Z { get; set; }

    public float DirX { get; set; }

    /// <summary>
    /// Defaults to pointing straight up so a spear read without direction fields still has a
    /// non-zero direction.
    /// </summary>
    public float DirY { get; set; } = 1f;

    public float DirZ { get; set; }

    public Items.ItemDefinition Item { get; set; } = new();
}
