/*
 * Self-test for the deterministic place draw used in place placement. Each check builds throwaway
 * libraries under a per-process temporary folder, draws a place for a fixed run of far-apart
 * sites, and compares the picks between libraries or against expected shares and pinned values;
 * the last check calls StableChoice.Pick directly on string lists. Check turns each test into 0 or
 * 1 and prints pass or FAIL, Say prints the reason and yields false, and Run returns the number of
 * failed checks after deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The place draw, checked as the numbers themselves: adding, removing or
// reweighting a place moves only the sites that place wins or loses, the
// library's order changes nothing, and the draw is pinned across runs.
public static class PoiChoiceSelfTest
{
    /// <summary>
    /// Sites drawn per check when no count is given.
    /// </summary>
    private const int Sites = 20000;
    /// <summary>
    /// Expected outputs of the pinned check: the id hash of poi_a, one site's score, and the
    /// combined hash of the first 2000 picks, compared exactly (the score within 1e-12) so a shift
    /// in the draw between runs or machines shows as a failure.
    /// </summary>
    private const ulong PinnedIdHash = 8403358692678535847UL;
    private const double PinnedScore = 0.29837850286442746;
    private const ulong PinnedPicksHash = 10247857953796047082UL;

    // Sites spread far apart, so no two share a key.
    private static (int X, int Z) Site(int i) => (i * 977 - 9000000, i * 1409 + 313 * (i % 7) - 12000000);

    // A throwaway library in its own folder.
    private static PoiDatabase Library(string dir, params (string Id, int Chance, bool Micro)[] places)
    {
        // Deleting first means a folder built twice, as w2 is in the weight check, starts empty
        // instead of keeping the previous library's blueprints.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var db = new PoiDatabase(dir);
        foreach (var p in places)
            db.Save(new PoiBlueprint { Id = p.Id, Name = p.Id, Chance = p.Chance, Size = p.Micro ? PoiSize.Micro : PoiSize.Full });
        return db;
    }

    // What each of the first count sites draws from the library.
    private static string[] Picks(PoiDatabase db, int count = Sites, Biome? biome = null)
    {
        var picks = new string[count];
        for (int i = 0; i < count; i++)
        {
            var (wx, wz) = Site(i);
            // ?.Id leaves null where nothing is drawn, which the all-zero check counts on.
            picks[i] = PoiPlacementSource.ChoosePoi(db, wx, wz, biome, PoiStanding.Land, null)?.Id;
        }
        return picks;
    }

    public static int Run()
    {
        int failures = 0;
        // The process id in the name keeps concurrent runs apart; the finally block removes the
        // whole tree.
        string root = Path.Combine(Path.GetTempPath(), "bw_poichoice_" + Environment.ProcessId);
        try
        {
            (string, int, bool)[] baseline =
            {
                ("camp_a", 20, false), ("mine_b", 30, false), ("farm_c", 25, false), ("shrine_d", 25, true),
            };

            // New weight 40 against a total of 100 gives 40/140, about 28.6% or 5714 of 20000
            // sites, and the window 5000 to 6400 allows for noise; any site not won by tower_e
            // must keep its old pick.
            failures += Check("adding a place changes only the sites where the new one wins", () =>
            {
                var before = Picks(Library(Path.Combine(root, "a1"), baseline));
                var after = Picks(Library(Path.Combine(root, "a2"), [.. baseline, ("tower_e", 40, false)]));
                int changed = 0, won = 0;
                for (int i = 0; i < Sites; i++)
                {
                    if (after[i] == "tower_e") won++;
                    else if (after[i] != before[i]) changed++;
                }
                if (changed != 0)
                    return Say($"    {changed} sites changed to something OTHER than the new place");
                return (won >= 5000 && won <= 6400) || Say($"    the new place won {won} of {Sites} sites, expected about 28.6%");
            });

            failures += Check("removing a place changes only the sites it held", () =>
            {
                var before = Picks(Library(Path.Combine(root, "r1"), baseline));
                var after = Picks(Library(Path.Combine(root, "r2"), baseline.Where(p => p.Item1 != "mine_b").ToArray()));
                int held = 0;
                for (int i = 0; i < Sites; i++)
                {
                    // Sites mine_b held may go anywhere, every other site must keep its pick, and
                    // held > 0 keeps the check from passing vacuously.
                    if (before[i] == "mine_b") held++;
                    else if (after[i] != before[i])
                        return Say($"    site {i} held {before[i]} and now holds {after[i]}");
                }
                return held > 0 || Say("    the removed place held nothing");
            });

            failures += Check("changing one place's weight changes only sites where it wins or stops winning", () =>
            {
                var before = Picks(Library(Path.Combine(root, "w1"), baseline));
                // farm_c's baseline weight is 25, hence the comparisons with 25: at 5 it may only
                // lose sites, at 90 only gain them, and every changed site must have farm_c on one
                // side.
                foreach (int chance in new[] {5, 90})
                {
                    var places = baseline.Select(p => p.Item1 == "farm_c" ? (p.Item1, chance, p.Item3) : p).ToArray();
                    var after = Picks(Library(Path.Combine(root, "w2"), places));
                    for (int i = 0; i < Sites; i++)
                    {
                        if (after[i] == before[i]) continue;
                        if (before[i] != "farm_c" && after[i] != "farm_c")
                            return Say($"    at weight {chance}, site {i} went {before[i]} -> {after[i]} without farm_c either side");
                        if (chance > 25 && after[i] != "farm_c")
                            return Say($"    raising farm_c's weight took site {i} from it");
                        if (chance < 25 && before[i] != "farm_c")
                            return Say($"    lowering farm_c's weight gave it site {i}");
                    }
                }
                return true;
            });

            failures += Check("the library's order changes nothing", () =>
            {
                var ordered = Picks(Library(Path.Combine(root, "o1"), baseline));
                var reversed = Picks(Library(Path.Combine(root, "o2"), baseline.Reverse().ToArray()));
                // Rotated order is farm_c, shrine_d, camp_a, mine_b.
                var rotated = Picks(Library(Path.Combine(root, "o3"), baseline.Skip(2).Concat(baseline.Take(2)).ToArray()));
                for (int i = 0; i < Sites; i++)
                    if (ordered[i] != reversed[i] || ordered[i] != rotated[i])
                        return Say($"    site {i}: {ordered[i]} / {reversed[i]} / {rotated[i]}");
                return true;
            });

            failures += Check("over 100,000 sites each place's share is its weight over the total, within five standard deviations", () =>
            {
                (string, int, bool)[] places = {("p10", 10, false), ("p20", 20, false), ("p30", 30, false), ("p40", 40, false)};
                var picks = Picks(Library(Path.Combine(root, "d1"), places), 100000);
                foreach (var (id, chance, _) in places)
                {
                    int won = picks.Count(p => p == id);
                    double share = chance / 100.0;
                    double expected = 100000.0 * share;
                    // Weights sum to 100, so each share is chance / 100; for p40 the expected
                    // count is 40000 with sigma = sqrt(100000 x 0.4 x 0.6) ≈ 155, so a count off
                    // by more than about 775 fails.
                    double sigma = Math.Sqrt(100000.0 * share * (1.0 - share));
                    Console.WriteLine($"    {id}: {won} of 100000 (expected {expected:F0} +/- {sigma:F0})");
                    if (Math.Abs(won - expected) > 5.0 * sigma)
                        return Say($"    {id} won {won}, expected {expected:F0}");
                }
                return true;
            });

            failures += Check("zero-weight places never win, a lone place takes every site, and weights of nothing give nothing", () =>
            {
                var picks = Picks(Library(Path.Combine(root, "z1"), ("live_a", 10, false), ("dead_b", 0, false), ("live_c", 10, false)));
                if (picks.Any(p => p == "dead_b"))
                    return Say("    a zero-weight place won a site");
                if (!picks.Contains("live_a") || !picks.Contains("live_c"))
                    return Say("    one of the live places never wins");
                // A single place is expected to take every site even at weight 0, while two
                // zero-weight places must give null everywhere.
                if (Picks(Library(Path.Combine(root, "z2"), ("only", 0, false)), 500).Any(p => p != "only"))
                    return Say("    a lone place did not take every site");
                return Picks(Library(Path.Combine(root, "z3"), ("a", 0, false), ("b", 0, false)), 500).All(p => p == null)
                       || Say("    all-zero weights still stood a place");
            });

            failures += Check("mountains take only micro places; micro places are welcome everywhere", () =>
            {
                var db = Library(Path.Combine(root, "m1"), baseline);
                // In baseline only shrine_d is micro, so mountain sites may draw nothing else, and
                // 3000 plain sites must draw each of the four at least once.
                if (Picks(db, 3000, Biome.Mountains).Any(p => p != "shrine_d"))
                    return Say("    a full-size place was drawn on a mountain");
                var plains = Picks(db, 3000, Biome.Plains);
                return (plains.Contains("shrine_d") && plains.Contains("camp_a") && plains.Contains("mine_b") && plains.Contains("farm_c"))
                       || Say("    a plain site never drew one of the places");
            });

            failures += Check("the draw is the same on every run and machine (pinned hash, score and picks)", () =>
            {
                ulong idHash = StableChoice.IdHash("poi_a");
                if (idHash != PinnedIdHash)
                    return Say($"    FNV-1a of poi_a is {idHash:X16}");
                // The third SiteKey argument is 0 here, 1 in the layout loop and 2 in the street
                // loop below.
                double score = StableChoice.Score(StableChoice.SiteKey(123, -456, 0UL), "poi_a", 1.0);
                if (Math.Abs(score - PinnedScore) > 1e-12)
                    return Say($"    score {score:R}");
                var picks = Picks(Library(Path.Combine(root, "h1"), baseline), 2000);
                // Folds the picks with the 64-bit FNV-1a offset basis and prime, one id hash per
                // pick and "none" for an empty site, so both order and every pick affect the
                // result.
                ulong hash = 14695981039346656037UL;
                foreach (var id in picks)
                    hash = (hash ^ StableChoice.IdHash(id ?? "none")) * 1099511628211UL;
                return hash == PinnedPicksHash || Say($"    picks hash {hash:X16}");
            });

            failures += Check("the other draws are stable too: a street building and a village layout keep theirs when others are added", () =>
            {
                string[] buildings = {"cottage", "farmhouse", "longhouse", "hovel", "cabin"};
                string[] more = [.. buildings, "manor"];
                int changed = 0, won = 0;
                for (int i = 0; i < Sites; i++)
                {
                    ulong key = StableChoice.SiteKey(i, i * 31, 2UL);
                    // With equal weights of 1.0, adding manor as a sixth should take about 20000 /
                    // 6 ≈ 3333 slots, checked against 2500 to 4000, and no slot may change to
                    // anything else.
                    var before = StableChoice.Pick(buildings, n => n, _ => 1.0, key, null);
                    var after = StableChoice.Pick(more, n => n, _ => 1.0, key, null);
                    if (after == "manor") won++;
                    else if (before != after) changed++;
                }
                if (changed != 0)
                    return Say($"    {changed} street slots changed to something other than the new building");
                if (won < 2500 || won > 4000)
                    return Say($"    the new building won {won} of {Sites} slots, expected about one in six");

                string[] layouts = {"hamlet", "crossroads", "ring"};
                string[] shuffled = {"ring", "hamlet", "crossroads"};
                for (int i = 0; i < 2000; i++)
                {
                    ulong key = StableChoice.SiteKey(i, -i, 1UL);
                    // The last argument marks hamlet; the check expects hamlet never to be the
                    // pick and the same layout for both list orders.
                    var first = StableChoice.Pick(layouts, n => n, _ => 1.0, key, n => n == "hamlet");
                    var second = StableChoice.Pick(shuffled, n => n, _ => 1.0, key, n => n == "hamlet");
                    if (first != second || first == "hamlet")
                        return Say($"    the fallback depends on library order at site {i}");
                }
                return true;
            });
        }
        finally
        {
            // Runs however the checks ended, so no library folders are left in the temp directory.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
        return failures;
    }

    /// <summary>
    /// Prints the reason and returns false, so "condition || Say(...)" reads as a pass or an
    /// explained failure.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            // A thrown exception counts as a failure, with its type and message printed above the
            // FAIL line.
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        // 0 or 1, so Run can sum the failures.
        return passed ? 0 : 1;
    }
}
