/*
 * Runs four checks of Payback's static rules, each through Check, and returns how many failed.
 * Each check calls Payback with fixed inputs and compares the results against the stated rule,
 * printing the first mismatch through Say.
 */
using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>
/// PAYBACK's own rules, away from a world: the camp's crew comes nearest to six blades in ten and
/// the same batch is armed the same way twice, the arena and the bandit counter stand only while
/// the camp is fought, a saved run comes back on the stage its quests say, and the arena's ring
/// holds the stockade with its margin.
/// </summary>
public static class PaybackSelfTest
{
    public const string Section = "Payback";

    /// <summary>
    /// Adds up the failures, so zero means all four checks passed.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += Check("THE CREW COMES NEAREST TO SIX BLADES IN TEN: ten arriving at an empty camp carry six; a camp already all blades arms its arrivals with guns; never fewer than none nor more than arrive; the same site and count pick the same fighters, and exactly that many", Crew);
        failures += Check("THE ARENA AND THE COUNTER STAND WHILE THE CAMP IS FOUGHT: the arena from the camp through the boss and at no other stage; the counter reads BANDITS LEFT on the camp only, and never once the camp is paid or with no count", ArenaAndCounter);
        failures += Check("A SAVED RUN COMES BACK WHERE ITS QUESTS SAY: nothing before the raid is over; not begun, the camp, the boss, or done, as the raid and PAYBACK stand", Restored);
        failures += Check("THE ARENA'S RING HOLDS THE STOCKADE: every post of a square fence stands inside the ring by the margin, and the ring is no wider than the fence's far corner and the margin; with no fence the ring is the reach and the margin round the site", Ring);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    private static bool Crew()
    {
        // Worked through: ten arriving at an empty camp gives 6 of 10. With six blades already
        // there, four more make ten, and 6 of 10 needs no new blades. With ten guns there, five
        // more make fifteen, which wants 9 blades, but only 5 arrive, so all five carry blades.
        if (Payback.BladesAmong(10, 0, 0) != 6) return Say($"    ten at an empty camp carry {Payback.BladesAmong(10, 0, 0)} blades");
        if (Payback.BladesAmong(4, 6, 0) != 0) return Say($"    four joining six blades carry {Payback.BladesAmong(4, 6, 0)} blades");
        if (Payback.BladesAmong(5, 0, 10) != 5) return Say($"    five joining ten guns carry {Payback.BladesAmong(5, 0, 10)} blades");
        // For a mixed camp the check only bounds the result between none and the three that
        // arrive.
        if (Payback.BladesAmong(3, 3, 2) is var some && (some < 0 || some > 3)) return Say($"    three arriving carry {some} blades");
        // Two calls with the same arguments must give the same list of flags, and the number of
        // true flags must be the requested six.
        var first = Payback.PickBlades(10, 6, -4459, -535, 4);
        var again = Payback.PickBlades(10, 6, -4459, -535, 4);
        if (first.Count(b => b) != 6) return Say($"    {first.Count(b => b)} picked of 6");
        if (!first.SequenceEqual(again)) return Say("    the same site and count picked other fighters");
        // A count of 9 for a batch of 3 must be held to 3, and a count of -2 must pick nobody.
        if (Payback.PickBlades(3, 9, 0, 0, 0).Count(b => b) != 3 || Payback.PickBlades(3, -2, 0, 0, 0).Any(b => b))
            return Say("    a count past the batch, or under none, was not held to it");
        return true;
    }

    private static bool ArenaAndCounter()
    {
        // Goes over every stage: the arena is up exactly at Camp, Entrance and Boss, and the meter
        // returns text only at Camp.
        foreach (var stage in Enum.GetValues<PaybackStage>())
        {
            bool wanted = stage is PaybackStage.Camp or PaybackStage.Entrance or PaybackStage.Boss;
            if (Payback.ArenaUp(stage) != wanted) return Say($"    the arena is {(wanted ? "down" : "up")} at {stage}");
            var meter = Payback.MeterText(stage, 3);
            if ((meter != null) != (stage == PaybackStage.Camp)) return Say($"    the counter reads '{meter}' at {stage}");
        }
        // The meter's text is BanditsLeft, then two spaces, then the count.
        if (Payback.MeterText(PaybackStage.Camp, 3) != $"{Payback.BanditsLeft}  3") return Say($"    the counter reads '{Payback.MeterText(PaybackStage.Camp, 3)}'");
        // A paid camp, or a count below zero, must give no meter at all, even at Camp.
        if (Payback.MeterText(PaybackStage.Camp, 3, campPaid: true) != null || Payback.MeterText(PaybackStage.Camp, -1) != null)
            return Say("    the counter stands on a paid camp or with no count");
        return true;
    }

    private static bool Restored()
    {
        // Each row gives raid over, PAYBACK over, on, on the chief, and the stage expected. While
        // the raid is not over the result is null, even with both quest flags set.
        foreach (var (raidOver, paybackOver, on, chief, wanted) in new (bool, bool, bool, bool, PaybackStage?)[]
        {
            (false, false, true, true, null),
            (true, false, false, false, PaybackStage.None),
            (true, false, true, false, PaybackStage.Camp),
            (true, false, true, true, PaybackStage.Boss),
            (true, true, false, false, PaybackStage.Done),
        })
        {
            var stage = Payback.RestoredStage(raidOver, paybackOver, on, chief);
            if (stage != wanted) return Say($"    raid over {raidOver}, payback over {paybackOver}, on {on}, on the chief {chief}: {stage?.ToString() ?? "nothing"}, not {wanted?.ToString() ?? "nothing"}");
        }
        return true;
    }

    private static bool Ring()
    {
        // The site is placed far from the origin, so the ring's middle must come back in world
        // coordinates. The fence is the outline of a square of posts 41 on a side around the site;
        // the corners are added twice, which does not change the test.
        const int siteX = 1000, siteZ = 2000;
        var fence = new List<(int X, int Z)>();
        for (int i = -20; i <= 20; i++)
        {
            fence.Add((i, -20)); fence.Add((i, 20));
            fence.Add((-20, i)); fence.Add((20, i));
        }
        // The last argument is the reach in voxels. With no fence, the check below expects 40 to
        // give a ring of 20 m plus the margin.
        var (x, z, radius) = Payback.ArenaRing(fence, siteX, siteZ, 60);
        foreach (var (fx, fz) in fence)
        {
            // Two voxels to the metre: the post's distance in metres, and the margin round it.
            float metres = MathF.Sqrt(MathF.Pow(siteX + fx + 0.5f - x, 2) + MathF.Pow(siteZ + fz + 0.5f - z, 2)) / 2f;
            // The middle of each post, offset by 0.5, plus the margin must fit inside the radius,
            // with 0.01 m of slack for float rounding.
            if (metres + Payback.ArenaMarginMetres > radius + 0.01f)
                return Say($"    the post at {fx},{fz} stands {metres:0.00} m from the middle, past the ring of {radius} m less its margin");
        }
        // The far corner is sqrt(2·20²) ≈ 28.28 voxels, which is about 14.14 m, plus the margin.
        // The ring may be at most 0.2 m wider than that.
        float corner = MathF.Sqrt(2f * 20f * 20f) / 2f + Payback.ArenaMarginMetres;
        if (radius > corner + 0.2f) return Say($"    the ring is {radius} m, wider than the far corner's {corner:0.00} m");
        var open = Payback.ArenaRing([], siteX, siteZ, 40);
        // 40 voxels halved gives 20 m, so the open ring must be 20 m plus the margin, within 0.11.
        if (MathF.Abs(open.RadiusMetres - (20f + Payback.ArenaMarginMetres)) > 0.11f)
            return Say($"    with no fence the ring is {open.RadiusMetres} m");
        return true;
    }
}
