/*
 * Drives a village at the origin from tier 1 to tier 5 through a test rig and checks every effect
 * along the way. A cottage commit gives the village an edit, then a garage is refused at tier 1
 * with the state unchanged. Four paid climbs follow, each checked for price, purse, stored tier,
 * revision, notices and hook arguments. At tier 5 a further climb is refused and the garage then
 * commits.
 */
using System;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class MayorRulesSelfTest
{
    private static bool VillageClimbsTheTiers()
    {
        using Rig rig = new(200_000, 0, 0);

        MayorVerdict start = rig.Commit(rig.Plan(layout => layout.Buildings.Add(B("cottage_small", -75, -80, 0))));
        if (!start.Done) return Say("    FLOOR: the first commit failed");
        string townAtOne = rig.Keeper.Town(0, 0).Edit.ToJson();
        // This snapshot lets the refused garage commit be checked for leaving no trace at all, not
        // only for its error line.
        string snapshot = rig.Snapshot();

        MayorVerdict rejected = rig.Commit(rig.Plan(layout =>
            layout.Buildings.Add(B("engineers_garage", -40, 95, 0))));
        if (rejected.Done || !rejected.Line.StartsWith("NEEDS VILLAGE TIER", StringComparison.Ordinal)
            || rig.Snapshot() != snapshot)
            return Say($"    a garage at tier 1: {rejected.Outcome} '{rejected.Line}'");

        // Climb prices for tiers 1→2 through 4→5, rising by 2500 a step; the loop indexes them by
        // n, so tier = n + 1 is the tier being left.
        int[] prices = [10000, 12500, 15000, 17500];
        int ring = WorldRings.TierAt(0, 0);
        if (ring != 1 || VillageTiers.Of(0, 0) != 1)
            return Say($"    FLOOR: the origin trades at tier {VillageTiers.Of(0, 0)} (ring {ring})");
        for (int n = 0; n < 4; n++)
        {
            int tier = n + 1;
            int before = rig.Player.Coins;
            int revisionBefore = rig.Revision;
            int toldBefore = rig.Told.Count;
            int settledBefore = rig.Settled.Count;

            MayorVerdict v = rig.Tier();

            if (!v.Done || v.Paid != prices[n] || v.Line != $"THE VILLAGE IS NOW TIER {tier + 1}")
                return Say($"    tier {tier} to {tier + 1}: {v.Outcome} '{v.Line}' paid {v.Paid}, not {prices[n]}");
            if (rig.Player.Coins != before - prices[n])
                return Say($"    tier {tier} to {tier + 1}: the purse went from {before} to {rig.Player.Coins}");
            if (rig.Keeper.StoredTier(0, 0) != tier + 1 || VillageTiers.Of(0, 0) != tier + 1)
                return Say($"    tier {tier + 1} is stored as {rig.Keeper.StoredTier(0, 0)}, the village trades at {VillageTiers.Of(0, 0)}");
            if (rig.Revision != revisionBefore + 1 || v.Revision != revisionBefore + 1)
                return Say($"    the revision went from {revisionBefore} to {rig.Revision}");
            if (rig.Told.Count != toldBefore + 1)
                return Say($"    the keeper told {rig.Told.Count - toldBefore} times");

            // The hook sees the keeper's state before the climb. On the first climb it sees stored
            // tier 0, as nothing was stored yet. After that it sees the old tier, and in every
            // climb the old revision.
            int tierPut = n == 0 ? 0 : tier;
            if (rig.Settled[^1].At != rig.Now)
                return Say($"    the hook was given the time {rig.Settled[^1].At}, not the clock's {rig.Now}");
            if (rig.Settled.Count != settledBefore + 1
                || rig.Settled[^1].Revision != revisionBefore || rig.Settled[^1].Tier != tierPut)
                return Say($"    the hook was asked {rig.Settled.Count - settledBefore} times, with revision {rig.Settled[^1].Revision} and stored tier {rig.Settled[^1].Tier} (the keeper held revision {revisionBefore} and tier {tierPut})");
        }

        string held = rig.Snapshot();
        MayorVerdict top = rig.Tier();
        if (top.Outcome != MayorOutcome.Max || top.Line != "ALREADY THE HIGHEST TIER" || rig.Snapshot() != held)
            return Say($"    at the top: {top.Outcome} '{top.Line}'");
        // Climbing must not touch the layout, so the edit JSON has to match what the first commit
        // left.
        if (rig.Keeper.Town(0, 0).Edit.ToJson() != townAtOne)
            return Say("    the village's edit did not survive the climb");

        MayorVerdict now = rig.Commit(rig.Plan(layout =>
            layout.Buildings.Add(B("engineers_garage", -40, 95, 0))));
        // The garage refused at tier 1 now commits for 5000, with the village still at tier 5.
        return now.Done && now.Paid == 5000 && rig.Keeper.StoredTier(0, 0) == 5 && VillageTiers.Of(0, 0) == 5
            || Say($"    a garage after the climb: {now.Outcome} '{now.Line}', tier {rig.Keeper.StoredTier(0, 0)}");
    }
}
