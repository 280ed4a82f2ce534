using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Rendering;

namespace Belnozo.Items;

/// <summary>
/// The achievements the game has, and the rewards they pay.
///
/// The list is built in code, from the things the game actually has - one
/// achievement per kind of weapon, per forge metal, per ride, per tier of
/// teaching. What you are paid lives on the World, as achievements.json, and
/// AchievementBook below is that file.
/// </summary>
public static class Achievements
{
    public const string OwnHouse = "town.house";
    public const string BecomeMayor = "town.mayor";
    public const string PutDownRoots = "town.homestead";
    public const string CraftArmour = "craft.armour";
    public const string CraftFurniture = "craft.furniture";
    public const string CraftFurnitureMany = "craft.furniture.many";
    public const string CompleteDungeon = "dungeon.complete";
    public const string LearnBossAbility = "dungeon.ability";
    public const string CatchFish = "fish.catch";
    public const string CatchGiant = "fish.giant";
    public const string DiscoverVillages = "milestone.villages";
    public const string KillMany = "milestone.kills";
    public const string KillAllBosses = "milestone.bosses";

    public const int FurnitureGoal = 50;
    public const int VillagesGoal = 10;
    public const int KillsGoal = 500;

    /// <summary>
    /// Ids are built from enum names lower-cased, so renaming an enum member changes the id and
    /// orphans any book row saved under the old one.
    /// </summary>
    public static string KillWith(Archetype weapon) => "kill." + weapon.ToString().ToLowerInvariant();
    public static string Craft(Archetype weapon) => "craft." + weapon.ToString().ToLowerInvariant();
    public static string CraftWith(ForgeMaterial metal) => "metal." + metal.ToString().ToLowerInvariant();
    public static string Ride(VehicleKind machine) => "ride." + machine.ToString().ToLowerInvariant();
    /// <summary>
    /// Any use other than Wear is spelled "wield", so Learn(GearUse.Wield, 3) gives
    /// "learn.wield.3".
    /// </summary>
    public static string Learn(GearUse use, int tier) => $"learn.{(use == GearUse.Wear ? "wear" : "wield")}.{tier}";

    /// <summary>
    /// Every achievement the game has, in one list. It is built on first use, once every field
    /// initialiser of the class (Metals among them) has run.
    /// </summary>
    public static IReadOnlyList<Achievement> All => all ??= Build();
    private static IReadOnlyList<Achievement>? all;

    public static Achievement? Find(string id)
    {
        // The match ignores case, so a hand-typed "Kill.Sword" in the book still finds
        // "kill.sword".
        return All.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static Achievement? ForKill(Archetype weapon)
    {
        // An archetype outside Weapons has no achievement and gives null here, without searching
        // the list.
        return Array.IndexOf(Weapons, weapon) < 0 ? null : Find(KillWith(weapon));
    }

    public static Achievement? ForCraft(Archetype weapon)
    {
        return Array.IndexOf(Weapons, weapon) < 0 ? null : Find(Craft(weapon));
    }

    public static Achievement? ForMetal(ForgeMaterial material)
    {
        return Array.IndexOf(Metals, material) < 0 ? null : Find(CraftWith(material));
    }

    /// <summary>
    /// The key one boss in one dungeon is known by.
    /// </summary>
    public static string BossKey(string dungeonId, string mob)
    {
        // Lower-cased so the same boss is one key however its dungeon id or Mob name is cased.
        return (dungeonId + "/" + mob).ToLowerInvariant();
    }

    /// <summary>
    /// The bosses the given dungeons hold, one line each. The same Mob standing
    /// in one dungeon twice is one fight and gets one line.
    /// </summary>
    public static List<(string Key, string Line)> BossesIn(IEnumerable<DungeonBlueprint> dungeons)
    {
        var made = new List<(string Key, string Line)>();
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dungeon in dungeons)
        {
            foreach (var boss in dungeon.Bosses)
            {
                // A boss with no Mob name cannot be keyed and is left out.
                if (string.IsNullOrWhiteSpace(boss.Mob))
                    continue;
                var key = BossKey(dungeon.Id, boss.Mob);
                // HashSet.Add returns false for a key already seen, which is what folds a repeated
                // Mob into a single line.
                if (!done.Add(key))
                    continue;
                // A Mob of "cave_troll" in a dungeon named "Old Mine" prints as "CAVE TROLL - OLD
                // MINE"; a dungeon with an empty Name falls back to its Id.
                var mob = boss.Mob.Replace('_', ' ').Replace('-', ' ').Trim().ToUpperInvariant();
                var under = (dungeon.Name.Length > 0 ? dungeon.Name : dungeon.Id).ToUpperInvariant();
                made.Add((key, mob + " - " + under));
            }
        }
        return made;
    }

    /// <summary>
    /// The group heading as the achievements book prints it.
    /// </summary>
    public static string GroupName(AchievementGroup group)
    {
        return group switch
        {
            AchievementGroup.Weapons => "WEAPONS",
            AchievementGroup.Crafting => "CRAFTING",
            AchievementGroup.Metalwork => "METALWORK",
            AchievementGroup.Wielding => "WIELDING",
            AchievementGroup.Wearing => "WEARING",
            AchievementGroup.Dungeons => "DUNGEONS",
            AchievementGroup.Machines => "MACHINES",
            AchievementGroup.Fishing => "FISHING",
            AchievementGroup.Milestones => "MILESTONES",
            _ => "TOWN LIFE"
        };
    }

    private static List<Achievement> Build()
    {
        var made = new List<Achievement>();

        // Every entry in this table must also be listed in Weapons, or ForKill returns null for it
        // even though the achievement exists.
        foreach (var (weapon, name, how, difficulty) in new[]
        {
            (Archetype.Sword, "Kill With a Sword", "Land the killing blow on a creature with a sword", 1),
            (Archetype.Axe, "Kill With an Axe", "Land the killing blow on a creature with an axe", 1),
            (Archetype.Spear, "Kill With a Spear", "Thrust or throw - land the killing blow with a spear", 2),
            (Archetype.Bow, "Kill With a Bow", "Bring a creature down with an arrow", 2),
            (Archetype.Musket, "Kill With a Musket", "Bring a creature down with a musket ball", 3)
        })
            made.Add(new Achievement(KillWith(weapon), AchievementGroup.Weapons, name, how, Icon.Cull, difficulty));

        foreach (var (weapon, name, difficulty) in new[]
        {
            (Archetype.Sword, "Craft a Sword", 1),
            (Archetype.Axe, "Craft an Axe", 1),
            (Archetype.Spear, "Craft a Spear", 2),
            (Archetype.Bow, "Craft a Bow", 2),
            (Archetype.Musket, "Craft a Firearm", 3)
        })
        {
            // Drops the leading "Craft " so "Craft an Axe" becomes "forge an axe at..."; each name
            // here must start with exactly "Craft ".
            var what = name["Craft ".Length..].ToLowerInvariant();
            made.Add(new Achievement(Craft(weapon), AchievementGroup.Crafting, name,
                "Forge " + what + " at a weapon bench of your own", Icon.Craft, difficulty));
        }

        made.Add(new Achievement(CraftArmour, AchievementGroup.Crafting, "Craft a Piece of Armour",
            "Forge a helm, chest, leggings or boots at an armour bench of your own", Icon.Armour, 2));
        made.Add(new Achievement(CraftFurniture, AchievementGroup.Crafting, "Craft a Piece of Furniture",
            "Build a piece at a carpenter's bench of your own and take it with you", Icon.Furniture, 1));
        made.Add(new Achievement(CraftFurnitureMany, AchievementGroup.Crafting,
            $"Craft {FurnitureGoal} Pieces of Furniture",
            $"Build {FurnitureGoal} pieces at carpenter's benches of your own", Icon.Furniture, 4));

        // Metals is ordered by forging level, so the cheapest metal gets difficulty 1 and the
        // fifth gets 5.
        for (var index = 0; index < Metals.Length; index++)
        {
            var display = ForgeMaterials.Get(Metals[index]).Display;
            made.Add(new Achievement(CraftWith(Metals[index]), AchievementGroup.Metalwork,
                "Craft Something Using " + display,
                "Spend " + display.ToLowerInvariant() + " on a thing you make at a bench of your own",
                Icon.Forging, index + 1));
        }

        made.Add(new Achievement(CompleteDungeon, AchievementGroup.Dungeons, "Complete a Dungeon",
            "Fell every boss a dungeon holds", Icon.Ruin, 3));
        made.Add(new Achievement(LearnBossAbility, AchievementGroup.Dungeons, "Learn a Boss Ability",
            "Fell a boss that teaches - what it taught waits on the Skills tab", Icon.Damage, 3));

        foreach (var (machine, name, how, difficulty) in new[]
        {
            (VehicleKind.Car, "Drive a Motor Car", "Take the wheel of a motor car", 3),
            (VehicleKind.Balloon, "Fly a Hot Air Balloon", "Go up in a hot air balloon of your own", 4),
            (VehicleKind.Plane, "Fly a Biplane", "Take a biplane off the ground", 5),
            (VehicleKind.Boat, "Sail a Boat", "Take a boat of your own out on the water", 3)
        })
            made.Add(new Achievement(Ride(machine), AchievementGroup.Machines, name, how, Icon.Vehicle, difficulty));

        made.Add(new Achievement(CatchFish, AchievementGroup.Fishing, "Catch a Fish",
            "Land anything at all with a fishing pole and bait", Icon.Harvesting, 1));
        made.Add(new Achievement(CatchGiant, AchievementGroup.Fishing, "Catch a Really Big Fish",
            "Land a shark, a whale or an octopus out in the deep sea", Icon.Trophy, 4));

        made.Add(new Achievement(DiscoverVillages, AchievementGroup.Milestones,
            $"Discover {VillagesGoal} Villages", $"Stand in {VillagesGoal} different villages - each goes on your map",
            Icon.Map, 4));
        made.Add(new Achievement(KillMany, AchievementGroup.Milestones, $"Kill {KillsGoal} Enemies",
            $"Bring down {KillsGoal} creatures yourself, with anything", Icon.Cull, 4));
        made.Add(new Achievement(KillAllBosses, AchievementGroup.Milestones, "Kill All Bosses at Least Once",
            "Fell the boss of every dungeon there is", Icon.Trophy, 5));

        foreach (var use in new[] { GearUse.Wield, GearUse.Wear })
            for (var tier = 1; tier <= 5; tier++)
            {
                // Wielding tier 2 prints its own fixed metals line in place of what GearTier gives
                // for it.
                var metals = use == GearUse.Wield && tier == 2 ? "COPPER AND BRASS" : GearTier.MetalsOf(use, tier);
                var wore = use == GearUse.Wear ? "Wear" : "Wield";
                var teacher = use == GearUse.Wear ? "an armorer" : "a blacksmith";
                // Tier doubles as difficulty, so tier 5 pays the top default reward.
                made.Add(new Achievement(Learn(use, tier), use == GearUse.Wear ? AchievementGroup.Wearing : AchievementGroup.Wielding,
                    "Learn to " + wore + " " + metals,
                    tier == 1 ? "Be taught it by " + teacher : $"Be taught it by {teacher} in ring {tier} or beyond",
                    use == GearUse.Wear ? Icon.Armour : Icon.Weapon, tier));
            }

        made.Add(new Achievement(OwnHouse, AchievementGroup.Town, "Own a House",
            "Buy a house from the board beside its door", Icon.Furniture, 4));
        made.Add(new Achievement(BecomeMayor, AchievementGroup.Town, "Become Mayor",
            "Win a town's election at the mayor's podium", Icon.Trophy, 5));
        made.Add(new Achievement(PutDownRoots, AchievementGroup.Town, "Put Down Roots",
            "Claim your first homestead with a land deed", Icon.Deed, 3));

        // Names are kept in capitals, as the book, the toasts and the bench's pay table print them.
        // OrderBy is stable, so within each group the order written above is kept; groups come out
        // in enum order, which the book follows when it prints.
        return made.Select(a => a with { Name = a.Name.ToUpperInvariant() }).OrderBy(a => a.Group).ToList();
    }

    public static readonly Archetype[] Weapons =
    {
        Archetype.Sword, Archetype.Axe, Archetype.Spear, Archetype.Bow, Archetype.Musket
    };

    /// <summary>
    /// Build reads this, so All is built lazily rather than by an initialiser above it.
    /// </summary>
    public static readonly ForgeMaterial[] Metals =
        new[] { ForgeMaterial.Iron, ForgeMaterial.Copper, ForgeMaterial.Brass, ForgeMaterial.Steel, ForgeMaterial.Skysteel }
            .OrderBy(metal => ForgeMaterials.Get(metal).RequiredForgingLevel).ToArray();

    /// <summary>
    /// What an achievement pays when the world's book has not set it: more the
    /// harder it is, and the most for becoming mayor.
    /// </summary>
    public static AchievementReward DefaultReward(Achievement achievement)
    {
        // Mayor pays the full caps in points and coins, whatever its Difficulty says.
        if (achievement.Id == BecomeMayor)
            return new AchievementReward { Experience = 2500, Points = 2, Coins = 100 };

        // Difficulty 3 pays 300 XP, 1 point and 55 coins; difficulty 1 pays no points at all.
        var difficulty = Math.Clamp(achievement.Difficulty, 1, 5);
        return new AchievementReward
        {
            Experience = difficulty switch { 1 => 60, 2 => 150, 3 => 300, 4 => 550, _ => 900 },
            Points = difficulty >= 4 ? 2 : difficulty >= 2 ? 1 : 0,
            Coins = difficulty switch { 1 => 15, 2 => 35, 3 => 55, 4 => 80, _ => 100 }
        };
    }
}

/// <summary>
/// The world owner's achievements.json. Only the rewards an owner has changed
/// live here; achievements she has not touched pay what the game says, so she
/// can tune the achievements she cares about without having to write all of
/// them down first.
/// </summary>
public sealed class AchievementBook
{
    public const string FileName = "achievements.json";

    /// <summary>
    /// Case-insensitive reading lets an owner write "Experience" or "experience" in the file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private sealed class Document
    {
        /// <summary>Achievement id -> reward, for every achievement the owner has changed.</summary>
        public Dictionary<string, AchievementReward> Rewards { get; set; } = new();
    }

    /// <summary>
    /// Keys are always stored under the achievement's own Id as All spells it, whatever casing the
    /// file used.
    /// </summary>
    private readonly Dictionary<string, AchievementReward> _set = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _path;

    public AchievementBook(string path)
    {
        _path = path;
    }

    /// <summary>The book that lives in the given folder.</summary>
    public static AchievementBook In(string folder) => new(Path.Combine(folder, FileName));

    public void Load()
    {
        // Cleared first, so a missing or broken file leaves every achievement on its default and
        // not on stale values.
        _set.Clear();
        if (!File.Exists(_path))
            return;

        try
        {
            var doc = System.Text.Json.JsonSerializer.Deserialize<Document>(File.ReadAllText(_path), JsonOptions);
            // A file holding just "null", or one with no rewards, leaves the book empty.
            foreach (var (id, reward) in doc?.Rewards ?? new())
            {
                if (reward == null)
                    continue;
                var achievement = Achievements.Find(id);
                // Ids the game does not have are dropped on load, so the next Save removes them
                // from the file.
                if (achievement != null)
                    _set[achievement.Id] = reward.Clamped();
            }
        }
        catch (Exception error)
        {
            // A mis-typed number should cost the owner the book, not the game.
            Console.WriteLine("Achievement rewards failed to load: " + error.Message);
        }
    }

    /// <summary>What this achievement pays here.</summary>
    public AchievementReward RewardFor(Achievement achievement)
    {
        // A copy is handed out so that a caller changing it cannot alter the book.
        return (_set.TryGetValue(achievement.Id, out var reward) ? reward : Achievements.DefaultReward(achievement))
            .Copy();
    }

    public bool IsSet(Achievement achievement) => _set.ContainsKey(achievement.Id);

    /// <summary>
    /// Setting an achievement to the game's own reward takes the row back out of
    /// the file - the book then stays a list of how this world differs from the
    /// game's.
    /// </summary>
    public void Set(Achievement achievement, AchievementReward reward)
    {
        // The comparison is made after clamping, so an out-of-range value that clamps to the
        // default also removes the row.
        var clamped = reward.Clamped();
        if (clamped.SameAs(Achievements.DefaultReward(achievement)))
            _set.Remove(achievement.Id);
        else
            _set[achievement.Id] = clamped;
    }

    public void Save()
    {
        var doc = new Document();
        // Rows are written in the order of All, which keeps the file steady from one save to the
        // next.
        foreach (var achievement in Achievements.All)
        {
            if (_set.TryGetValue(achievement.Id, out var reward))
                doc.Rewards[achievement.Id] = reward;
        }

        // The null-forgiving operator assumes _path has a folder part, as paths made by In always
        // do.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(doc, JsonOptions));
    }
}
