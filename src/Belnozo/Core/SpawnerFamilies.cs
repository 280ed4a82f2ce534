using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The two families a spawner holds, and the cycle among each.
///
/// The CREATURES family is the built-in wild creatures followed by
/// every mob that is neither an NPC nor a world boss. The FOES family
/// is every NPC whose mood is hostile, ordered by name then id.
/// </summary>
public static class SpawnerFamilies
{
    public const string NoFoes = "NO NPC FOES YET - MARK A PERSON AS A FOE AT THE MOB FORGE";

    /// <summary>True only for a hostile NPC reference.</summary>
    public static bool IsFoe(MobDatabase mobs, string reference)
    {
        MobBlueprint? m = mobs.Find(reference);
        return m != null && m.IsNpc && m.Hostile;
    }

    public static List<string> Creatures(MobDatabase mobs)
        => Wild.Concat(mobs.All.Where(m => !m.IsNpc && !m.IsWorldBoss && m.Id.Length > 0)
                .Select(m => m.Id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static List<string> Foes(MobDatabase mobs)
        => mobs.All.Where(m => m.IsNpc && m.Hostile && m.Id.Length > 0)
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Id, StringComparer.Ordinal).Select(m => m.Id).ToList();

    public static List<string> FamilyOf(MobDatabase mobs, string reference)
        => IsFoe(mobs, reference) ? Foes(mobs) : Creatures(mobs);

    /// <summary>
    /// Move within the same family and wrap at both ends. A reference
    /// not found in its family goes to the family's first entry.
    /// </summary>
    public static string Step(MobDatabase mobs, string reference, int by)
    {
        List<string> pool = FamilyOf(mobs, reference);
        // When the family is empty there is nothing to move to, so the reference is returned
        // unchanged.
        if (pool.Count == 0) return reference;
        int at = pool.FindIndex(id => string.Equals(id, reference, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return pool[0];
        // Adding Count before the second modulo makes a negative step land on a valid index. With
        // a pool of 4, at 0 and by -1, -1 % 4 is -1, then (-1 + 4) % 4 gives 3, the last entry.
        return pool[((at + by) % pool.Count + pool.Count) % pool.Count];
    }

    /// <summary>Across the line: from a foe to the first creature,
    /// otherwise to the first foe, or null if there are none.</summary>
    public static string Switch(MobDatabase mobs, string reference)
        => IsFoe(mobs, reference) ? Wild[0] : Foes(mobs).FirstOrDefault();

    public static readonly string[]
        Wild = { "wolf", "slime", "skeleton", "brute" };
}
