using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>The settings of a world boss: its size and strength, its
/// minions and hounds, its stun rules and the per-player reward.</summary>
public sealed class WorldBossCard
{
    /// <summary>A tuned size, in metres.</summary>
    public const float TunedMetres = 38f;

    /// <summary>The boss's health pool.</summary>
    public float Health { get; set; } = 8000f;

    /// <summary>The boss's size, in metres.</summary>
    public float SizeMetres { get; set; } = 76f;

    /// <summary>The fight's music. Empty plays nothing.</summary>
    public string Music { get; set; } = "";

    /// <summary>The asset design the minions spawn as.</summary>
    public string MinionDesign { get; set; } = "shardwing";

    /// <summary>The minions' hull.</summary>
    public float PlaneHull { get; set; } = 600f;

    /// <summary>What the boss's guns hit for.</summary>
    public float GunDamage { get; set; } = 6f;

    /// <summary>What each thrown chunk of the boss's debris hits for.</summary>
    public float DebrisDamage { get; set; } = 55f;

    /// <summary>What each beam hits for.</summary>
    public float BeamDamage { get; set; } = 45f;

    /// <summary>How many minions the boss keeps airborne at once.</summary>
    public int MinionsAtOnce { get; set; } = 5;

    /// <summary>Metres outside which a minion breaks off and flies back to
    /// the boss — the leash.</summary>
    public float LeashMetres { get; set; } = 480f;

    /// <summary>How many stunnable weak points the boss has.</summary>
    public int Pillars { get; set; } = 6;

    /// <summary>Seconds a stun lasts.</summary>
    public float StunSeconds { get; set; } = 12f;

    /// <summary>The hit share used while the boss is stunned.</summary>
    public float HitShare { get; set; } = 0.18f;

    /// <summary>The asset design the hounds spawn as, and how many at once.</summary>
    public string HoundDesign { get; set; } = "hollow_hound";
    /// <summary>
    /// A value of 0 or less spawns no hounds.
    /// </summary>
    public int HoundsAtOnce { get; set; } = 4;

    /// <summary>The per-player reward: levels, coins and items by id.</summary>
    public float RewardLevels { get; set; } = 1f;
    /// <summary>
    /// Coins and levels are paid to each player, not split among them.
    /// </summary>
    public int RewardCoins { get; set; } = 2000;
    public List<QuestRewardItem> RewardItems { get; set; } = new();

    public WorldBossCard Clone()
    {
        // MemberwiseClone copies every number and string as it is. The reward list is the only
        // member shared by reference, so it gets rebuilt below.
        var copy = (WorldBossCard)MemberwiseClone();
        // Each reward item is copied field by field, so editing the copy's rewards never changes
        // the card it was cloned from.
        copy.RewardItems = RewardItems.Select(i => new QuestRewardItem
        {
            ItemId = i.ItemId, Count = i.Count,
        }).ToList();
        return copy;
    }
}
