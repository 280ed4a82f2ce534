using System;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Online;

/// <summary>the rules of a group, kept together: the group's size, the stat match on join, the joiner's
/// shared experience, and the pulse's timing.</summary>
public static class GroupRules
{
    public const int MaxMembers = 5;

    /// <summary>the radius a member still earns within, in blocks.</summary>
    public const float XpRangeBlocks = 200f;

    public const float InviteSeconds = 60f;

    public const float DeclineCooldownSeconds = 10f;
    public const float DeclineCooldownGrowth = 3f;
    public const float DeclineCooldownMaxSeconds = 600f;
    public const float DeclineStreakSeconds = 1800f;
    public const float InviteGapSeconds = 1f;

    /// <summary>the most people a player keeps on their friends list.</summary>
    public const int FriendsMax = 50;

    /// <summary>seconds between pulses.</summary>
    public const double PulseSeconds = 1.0;

    /// <summary>the fastest a pulse refreshes.</summary>
    public const double PulseFastestSeconds = 0.25;

    /// <summary>the ratio at which a joiner's stat is matched to the leader's.</summary>
    public const double StatMatchTrigger = 1.2;

    /// <summary>
    /// the XP range in blocks, converted to the world's voxel units on each read.
    /// </summary>
    public static float XpRangeVoxels => WorldScale.ToVoxels(XpRangeBlocks);

    /// <summary>the cooling after n declined invites: ten seconds, tripling, capped at ten minutes.</summary>
    public static float DeclineCooldownFor(int strikes) =>
        MathF.Min(DeclineCooldownMaxSeconds,
            DeclineCooldownSeconds * MathF.Pow(DeclineCooldownGrowth, MathF.Max(0, strikes - 1)));

    /// <summary>a joiner's stat becomes the leader's when it is at least 1.2 times it. a leader without a finite,
    /// positive stat leaves the joiner's as it is; an infinite joiner takes the leader's.</summary>
    public static float MatchedStat(float joiner, float leader)
    {
        // a NaN, infinite, zero or negative leader stat gives nothing to match against.
        if (!float.IsFinite(leader) || leader <= 0f) return joiner;
        if (float.IsPositiveInfinity(joiner)) return leader;
        // NaN and negative infinity pass through unchanged.
        if (!float.IsFinite(joiner)) return joiner;
        // joiner * 5 >= leader * 6 is the 1.2 ratio without the rounding of 1.2 as a float. with a
        // leader of 100, 120 becomes 100 and 119 stays.
        return joiner * 5.0 >= leader * 6.0 ? leader : joiner;
    }

    public static StatPair Match(StatPair joiner, StatPair leader) =>
        new(MatchedStat(joiner.Health, leader.Health), MatchedStat(joiner.Damage, leader.Damage));

    /// <summary>far when the member stands nowhere or beyond the XP range.</summary>
    public static bool IsFar(Vector3 from, Vector3 member)
    {
        // a member with no real position counts as far, so it earns no shared experience.
        if (!float.IsFinite(member.X) || !float.IsFinite(member.Y) || !float.IsFinite(member.Z)) return true;
        float range = XpRangeVoxels;
        // squared distances are compared to avoid a square root; 200 blocks is squared after
        // conversion.
        return Vector3.DistanceSquared(from, member) > range * range;
    }
}

public readonly record struct StatPair(float Health, float Damage);
