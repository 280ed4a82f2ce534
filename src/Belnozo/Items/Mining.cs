using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The pickaxe's rules: which materials make a pick, how fast a head mines, and the extra
/// blocks it earns on a rock. Speed is the head's weighted average of its materials, from
/// 100% for wood to 400% for skysteel. The EXTRA YIELD counts only the head's best material:
/// a point a block at the rock's own tier, one more for each tier above it, and a block of a
/// lower material takes one back; the points turn into blocks by <see cref="MiningTuning"/>'s
/// dials.
/// </summary>
public static class Mining
{
    /// <summary>One rock's work for one pick: how long it takes and how often the pick lands.</summary>
    public readonly record struct Job(float Seconds, int Strikes);

    /// <summary>The materials a pick's head is forged of, worst to best: the index is the tier.</summary>
    public static readonly ForgeMaterial[] PickMaterials =
    {
        ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Brass,
        ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel,
    };

    /// <summary>Each pick material's mining speed, in <see cref="PickMaterials"/>'s order.</summary>
    private static readonly float[] Speeds = { 1.0f, 1.5f, 2.0f, 2.5f, 3.0f, 4.0f };

    /// <summary>The rocks a pick works: the kinds that can be mined.</summary>
    public static IReadOnlyList<ResourceKind> Rocks => ResourceSpots.Minable;

    /// <summary>Seconds a rock takes at 100% for each tier of its kind: stone 2, copper 4.</summary>
    private const float SecondsPerTier = 2f;

    /// <summary>The quickest a job may be, and the time of one strike.</summary>
    private const float StrikeSeconds = 0.75f;

    /// <summary>Whether an item is a pickaxe.</summary>
    public static bool IsPickaxe(ItemDefinition? item) => item?.Archetype == Archetype.Pickaxe;

    /// <summary>Whether a material can be forged into a pick's head.</summary>
    public static bool ForPicks(ForgeMaterial material) => Array.IndexOf(PickMaterials, material) >= 0;

    /// <summary>The blocks of a pick's head by material; the haft's handle rows are left out.
    /// Empty for anything that is not a forged pickaxe.</summary>
    public static Dictionary<ForgeMaterial, int> HeadOf(ItemDefinition? item) =>
        IsPickaxe(item) && item!.Forge is { } print ? HeadOf(print) : new Dictionary<ForgeMaterial, int>();

    /// <summary>The blocks of a pick blueprint's head by material.</summary>
    public static Dictionary<ForgeMaterial, int> HeadOf(ForgeBlueprint print)
    {
        var head = new Dictionary<ForgeMaterial, int>();
        if (print.Kind != ForgeWeaponKind.Pickaxe) return head;
        foreach (var cell in print.Cells)
        {
            if (ForgeDesign.IsHandleOf(print, cell.X, cell.Y)) continue;
            head[cell.Material] = head.GetValueOrDefault(cell.Material) + 1;
        }
        return head;
    }

    /// <summary>The head's mining speed as a fraction (1 = 100%): the average of its blocks'
    /// speeds. An empty head mines at the base.</summary>
    public static float SpeedOf(Dictionary<ForgeMaterial, int> head)
    {
        var blocks = 0;
        var sum = 0f;
        foreach (var (material, count) in head)
        {
            if (count <= 0) continue;
            var tier = Array.IndexOf(PickMaterials, material);
            sum += (tier >= 0 ? Speeds[tier] : Speeds[0]) * count;
            blocks += count;
        }
        return blocks == 0 ? 1f : sum / blocks;
    }

    /// <summary>
    /// The head's yield points on a rock: each block of its best material earns one at the
    /// rock's tier and one more for every tier above it, nothing when below it, and every block
    /// of another material takes one back. Never below nought.
    /// </summary>
    public static int YieldPoints(Dictionary<ForgeMaterial, int> head, ResourceKind rock)
    {
        if (!ResourceSpots.CanBeMined(rock)) return 0;
        var best = -1;
        foreach (var (material, count) in head)
            if (count > 0) best = Math.Max(best, Array.IndexOf(PickMaterials, material));
        var over = best - ResourceSpots.TierOf(rock);
        if (best < 0 || over < 0) return 0;
        var points = 0;
        foreach (var (material, count) in head)
        {
            if (count <= 0) continue;
            points += Array.IndexOf(PickMaterials, material) == best ? count * (1 + over) : -count;
        }
        return Math.Max(0, points);
    }

    /// <summary>The extra blocks a number of yield points earns: one for every step, each step
    /// one <see cref="MiningConfig.YieldStepBlocks"/> longer than the last, up to
    /// <see cref="MiningConfig.YieldMaxBlocks"/>.</summary>
    public static int BonusBlocks(int points)
    {
        var dials = MiningTuning.Current;
        var blocks = 0;
        var needed = 0;
        while (blocks < dials.YieldMaxBlocks)
        {
            needed += dials.YieldStepBlocks * (blocks + 1);
            if (points < needed) break;
            blocks++;
        }
        return blocks;
    }

    /// <summary>The extra blocks the pick in hand earns on a rock; none for anything but a pickaxe.</summary>
    public static int BonusOn(ItemDefinition? pick, ResourceKind rock) =>
        IsPickaxe(pick) ? BonusBlocks(YieldPoints(HeadOf(pick), rock)) : 0;

    /// <summary>How long a rock takes at a speed: its tier's seconds divided by the speed, never
    /// under one strike's time.</summary>
    public static float Seconds(ResourceKind rock, float speed) =>
        MathF.Max(StrikeSeconds, SecondsPerTier * ResourceSpots.TierOf(rock) / speed);

    /// <summary>How many strikes a job of these seconds takes: one a strike's time, at least one.</summary>
    public static int Strikes(float seconds) =>
        Math.Max(1, (int)MathF.Round(seconds / StrikeSeconds, MidpointRounding.AwayFromZero));

    /// <summary>The job a pick makes of a rock.</summary>
    public static Job JobFor(ItemDefinition? pick, ResourceKind rock)
    {
        var seconds = Seconds(rock, SpeedOf(HeadOf(pick)));
        return new Job(seconds, Strikes(seconds));
    }
}
