using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The tutorial ladder's pay for fighting. One answer to what a body of foes is worth, read
/// WHERE the player stands, so every caller banks through the same arithmetic.
/// </summary>
public static class FightXp
{
    // The fixed head counts for the ambush and the raid; the raid is five times the ambush.
    public const int AmbushGrunts = 48, AmbushBrutes = 16;
    /// <summary>
    /// Raid counts are derived from the ambush ones, so changing an ambush figure moves the raid
    /// too: 48 and 16 become 240 and 80.
    /// </summary>
    public const int RaidGrunts = AmbushGrunts * 5, RaidBrutes = AmbushBrutes * 5;

    /// <summary>
    /// One bill of foes: a design, the tier it fights at, how much of its reward an
    /// encounter that far out hands over, what each one is worth, and how many come.
    /// </summary>
    public readonly record struct Foe(string Design, int Tier, float XpScale, int Reward, int Count);

    /// <summary>
    /// The suffix that turns an objective into the mark its experience payment is recorded under.
    /// </summary>
    public const string MarkSuffix = "#xp";

    public static readonly string[] Objectives =
    {
        "kill_the_pack", "defeat_the_skeleton", "survive_the_ambush", "survive_the_raid",
        "clear_the_bandit_camp", "defeat_the_gunslinger"
    };

    /// <summary>
    /// The mark is the objective plus "#xp", so "survive_the_raid" is recorded as
    /// "survive_the_raid#xp".
    /// </summary>
    public static string MarkOf(string objective) => objective + MarkSuffix;

    /// <summary>
    /// A null objective answers false here, before the array is searched.
    /// </summary>
    public static bool Is(string objective) => objective is not null && Array.IndexOf(Objectives, objective) >= 0;

    /// <summary>
    /// Any objective outside the list maps to an empty quest name rather than throwing.
    /// </summary>
    public static string QuestOf(string objective) => objective switch
    {
        "kill_the_pack" or "defeat_the_skeleton" => "shipwrecked",
        "survive_the_ambush" => "back_on_your_feet",
        "survive_the_raid" => "bandit_raid",
        "clear_the_bandit_camp" or "defeat_the_gunslinger" => "payback",
        _ => ""
    };

    /// <summary>
    /// The foes one objective means, priced for the place the player stands. A spawner or boss
    /// whose design resolves to no blueprint, or to a world boss, is left out.
    /// </summary>
    public static List<Foe> Foes(string objective, Vector3 at, PoiDatabase pois, MobDatabase mobs)
    {
        var foes = new List<Foe>();
        // Flooring, not truncation, keeps negative coordinates in the right cell: -0.5 reads as
        // -1, not 0.
        int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Z);
        switch (objective)
        {
            case "kill_the_pack":
                foes.Add(new Foe("wolf", 1, WorldRings.MobScalesAt(x, z).Xp,
                    RewardOf("wolf", mobs, MobKind.Wolf.ExperienceReward), 3));
                break;
            case "defeat_the_skeleton":
                foes.Add(new Foe("skeleton", 1, WorldRings.MobScalesAt(x, z).Xp,
                    RewardOf("skeleton", mobs, MobKind.Skeleton.ExperienceReward), 1));
                break;
            case "survive_the_ambush":
                AddTheField(foes, mobs, AmbushGrunts, AmbushBrutes);
                break;
            case "survive_the_raid":
                AddTheField(foes, mobs, RaidGrunts, RaidBrutes);
                break;
            // The hold's spawners all take the tier and scale of the player's standing point, not
            // the hold's own location.
            case "clear_the_bandit_camp": // the camp's whole spawner roster at the player's own tier
                // The hold's men may wear an edited design, so each is priced on its edited blueprint.
                if (pois.Find("poi_blackstake_hold") is { } hold)
                {
                    int tier = WorldRings.TierAt(x, z);
                    float scale = WorldRings.MobScalesAt(x, z).Xp;
                    foreach (var spawner in hold.Spawners)
                    {
                        // A spawner whose design is unknown or is a world boss adds no foe and
                        // pays nothing.
                        var blueprint = Resolve(mobs, spawner.Mob);
                        if (blueprint is null) continue;
                        var edited = spawner.Override.Apply(blueprint);
                        // A negative edited reward counts as zero, and each spawner contributes
                        // between one and eight foes whatever its stated count.
                        foes.Add(new Foe(spawner.Mob, tier, scale, Math.Max(0, edited.ExperienceReward),
                            Math.Clamp(spawner.Count, 1, 8)));
                    }
                }
                break;
            case "defeat_the_gunslinger": // every boss of the hold counts
                if (pois.Find("poi_blackstake_hold") is { } hold2)
                {
                    foreach (var boss in hold2.Bosses)
                    {
                        var blueprint = Resolve(mobs, boss.Card.Mob);
                        if (blueprint is null) continue;
                        // Every boss counts once, and like the spawners it is priced at the
                        // player's tier and scale.
                        foes.Add(new Foe(boss.Card.Mob, WorldRings.TierAt(x, z),
                            WorldRings.MobScalesAt(x, z).Xp,
                            Math.Max(0, boss.Card.Override.Apply(blueprint).ExperienceReward), 1));
                    }
                }
                break;
        }
        return foes;
    }

    private static void AddTheField(List<Foe> foes, MobDatabase mobs, int grunts, int brutes)
    {
        // Field foes fight at tier 1 with full scale wherever the player stands, so the ambush and
        // raid pay the same everywhere.
        string design = FieldDesign(mobs, "settler");
        foes.Add(new Foe(design, 1, 1f, RewardOf(design, mobs, 0), grunts));
        string brute = FieldDesign(mobs, "blacksmith_2");
        foes.Add(new Foe(brute, 1, 1f, RewardOf(brute, mobs, 0), brutes));
    }

    private static MobBlueprint? Resolve(MobDatabase mobs, string reference)
    {
        var found = mobs.Find(reference) ?? (Enum.TryParse<MobSpecies>(reference, true, out var kind) ? mobs.ForSpecies(kind) : null);
        return found is { IsWorldBoss: false } ? found : null;
    }

    /// <summary>
    /// Falls back through a fixed list of designs to the first one the database knows; if none is
    /// known the asked name stands and its reward comes out as zero.
    /// </summary>
    private static string FieldDesign(MobDatabase mobs, string asked) =>
         new[] { asked, "settler", "blacksmith_2", "bandit" }.FirstOrDefault(d => mobs.Find(d) is not null)
         ?? asked;

    /// <summary>
    /// A known blueprint's reward wins, floored at zero; the built-in figure is used only when the
    /// design is missing.
    /// </summary>
    private static int RewardOf(string design, MobDatabase mobs, int builtin) =>
        mobs.Find(design) is { } blueprint ? Math.Max(0, blueprint.ExperienceReward) : builtin;

    /// <summary>
    /// Every single kill an objective means, each with its bounty at the foe's tier and scale.
    /// </summary>
    public static IEnumerable<(int Reward, int Tier)> Kills(string objective, Vector3 at, PoiDatabase pois, MobDatabase mobs)
    {
        // Each foe is expanded into one kill per head, so a pack of three yields three separate
        // bounties.
        foreach (var foe in Foes(objective, at, pois, mobs))
            for (int n = 0; n < foe.Count; n++)
                yield return (Mob.RewardFor(foe.Reward, foe.Tier, foe.XpScale), foe.Tier);
    }

    /// <summary>
    /// The XP for an objective, banked kill by kill through the player's own arithmetic.
    /// </summary>
    public static int Pay(Player player, string objective, Vector3 at, PoiDatabase pois, MobDatabase mobs)
    {
        int paid = 0;
        // Kills are banked one at a time, so the player's own per-kill rules apply to each rather
        // than to a lump sum.
        foreach (var (reward, tier) in Kills(objective, at, pois, mobs))
            paid += player.BankKill(reward, tier);
        return paid;
    }

    /// <summary>
    /// Which objective an allowance may be asked for: null when offline or outside the scene,
    /// empty when the objective is unknown or already paid, otherwise the objective itself.
    /// </summary>
    public static string? AllowanceFor(bool online, bool inScene, string objective, bool paid)
    {
        // Null and the empty string mean different things to callers: no context at all versus
        // nothing to allow.
        if (!online || !inScene) return null;
        return Is(objective) && !paid ? objective : "";
    }

    /// <summary>
    /// What one fight may be worth to this player, without banking anything.
    /// </summary>
    public static int Allowance(Player player, string objective, Vector3 at, PoiDatabase pois, MobDatabase mobs)
    {
        int granted = 0;
        // The level is followed kill by kill as GainExperience moves it, so a fight that levels
        // the captain up is worth here what banking it is worth.
        int level = player.Level, experience = player.Experience;
        foreach (var (reward, tier) in Kills(objective, at, pois, mobs))
        {
            int gained = Player.XpFromKill(reward, tier, WorldRings.TierForLevel(level), Player.ExperienceForLevel(level));
            if (gained <= 0) continue;
            granted += gained;
            experience += gained;
            while (level < Player.MaxLevel && experience >= Player.ExperienceForLevel(level))
                experience -= Player.ExperienceForLevel(level++);
        }
        return granted;
    }
}
