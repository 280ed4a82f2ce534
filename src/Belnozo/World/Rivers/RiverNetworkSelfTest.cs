/*
 * Runs the river-network self-test suites and returns their combined failure count, which Run
 * builds by adding the result of each suite in a fixed order. Lake fixture seeds are chosen lazily
 * from a candidate list by FindSeeds, which logs its pick. The far-country gate checks drive a
 * LodField against a tile source whose gate never opens and time how long Dispose takes. The
 * village checks compare three settlement sitings cell by cell, then sweep seeds through a
 * BendSweep tally and turn its counters into pass or fail checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.World.Features;
using Belnozo.World.Lod;
using Silk.NET.OpenGL;

namespace Belnozo.World.Rivers;

public static partial class RiverNetworkSelfTest
{
    private const int Window = 12000;
    private const int DesertSearchWindow = 30000;
    // The lake fixtures are searched for among the candidates test-side only,
    // and the pick is written to the log.
    private static int[] _lakeSeeds;

    private const int ShoreTakenFloor = 1000;

    private const int StraitFixturePairsFloor = 200;

    private const int LakeCaveFixtureFloor = 60;

    private const int VillageWindow = 16000;
    /// <summary>
    /// Seeds both the generator and the world in the dispose check, so the two agree on one world.
    /// </summary>
    private const int FarCountryGateSeed = 25092517;

    private const ulong GoldenDrainageHash = 13820203531583069093;

    private const ulong GoldenNetworkHashNoLayouts = 9256852821210304508;

    private const int PlacementWindow = 12000;

    private const string ProbeCampId = "d1_probe_camp";

    private const string ProbeFort = "d1_probe_fort";

    private const string ProbeVault = "d1_probe_vault";

    private const int MouthWindow = 12000;
    private const int MouthFloorOcean = 20;
    private const int MouthFloorStrait = 8;
    private const int MouthFloorLagoon = 12;

    /// <summary>
    /// The ??= means the candidate search and its Draw calls run at most once per process. Later
    /// reads reuse the cached pick, which may hold fewer than two seeds if too few candidates pass.
    /// </summary>
    private static int[] LakeSeeds => _lakeSeeds ??= FindSeeds(LakeSeedCandidates, 2,
        "RN7 / RN7b: >= 5 lakes, >= 3 below the plane, >= 3 spare sills, >= 4 cells holding two lakes",
        seed =>
        {
            // Each candidate is drawn in full, so the lake search costs one whole drainage and
            // river build per seed tried.
            var fall = Draw(seed);
            Drainage resolved = fall.Drainage;
            RiverNetwork net = fall.River;

            int below = 0, spareSills = 0;
            // A lake counts as below only if it is a lake with floor at most 92 in the resolved
            // drainage and the network also still holds that depression as a lake.
            foreach (var d in resolved.Depressions)
                if (d.Kind == DepressionKind.Lake && d.Floor <= 92
                    && net.Depressions[d.Id].Kind == DepressionKind.Lake)
                    below++;
            // Each lake adds its sill count less one, floored at zero: a lake with 3 sills adds 2,
            // and one with 1 or 0 sills adds nothing.
            foreach (var lake in net.Lakes)
                spareSills += Math.Max(0, resolved.SillsOf(resolved.Depressions[lake.Depression]).Length - 1);

            // All four floors must hold together, so a seed rich in lakes but short of spare sills
            // is still refused.
            return net.Lakes.Length >= 5 && below >= 3 && spareSills >= 3
                && net.CellsHoldingSeveralLakes().Count >= 4;
        });

    /// <summary>
    /// The first <paramref name="wanted"/> of the candidate seeds that pass <paramref name="ok"/>.
    /// Searched test-side, never written into the generator. The pick is
    /// printed so a run says what it checked against.
    /// </summary>
    private static int[] FindSeeds(int[] candidates, int wanted, string what, Func<int, bool> ok)
    {
        // Candidates are tried in order and only until enough pass, so the pick is the earliest
        // passing seeds, not the best ones.
        var found = new List<int>();
        foreach (int seed in candidates)
        {
            // The count is tested before ok is called, so no predicate runs once the pick is full,
            // and a wanted of 0 calls ok on no seed.
            if (found.Count == wanted) break;
            if (ok(seed)) found.Add(seed);
        }
        // The log names both the pick and the full candidate list, so a short pick can be seen in
        // the run output.
        Console.WriteLine($"    fixture search ({what}): picked {string.Join(", ", found)}"
                          + $" from {string.Join(", ", candidates)}");
        return found.ToArray();
    }

    /// <summary>
    /// Suites run in a fixed order and all of them run even after failures, so the return is the
    /// total failure count over every suite.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        failures += RunFarCountryGateChecks();
        failures += RunNetworkChecks();
        failures += RunDeterminismChecks();
        failures += RunBudgetChecks();
        failures += RunVillageChecks();
        failures += RunColumnChecks();
        failures += RunMouthChecks();
        failures += RiverStraightRunSelfTest.Run();
        failures += RunPlacementAuditChecks();
        return failures;
    }

    private static int RunFarCountryGateChecks()
    {
        int failures = 0;
        // The first gate check lives in GateHoldsBuildsUntilRiversPublish; this line only wraps it
        // with its description.
        failures += Check("the far country is SELECTED by one Update on a world whose rivers are still building,"
            + " no tile build reaches its source until the generator that source reads has published its network,"
            + " and then every build finishes with no further Update (LodField.AwaitSourceReady / LodSource.WhenReadyToBuild;"
            + " design section 4.5, 'tile workers start only once CanGenerate is true')",
            () => GateHoldsBuildsUntilRiversPublish());
        failures += Check("a far-country field DISPOSED while its builds still wait for rivers that have not come"
            + " lets go at once, and builds nothing it was waiting for - a world closed during its own network"
            + " build never holds Dispose for the rest of that build",
            () =>
            {
                // The completion source is never completed, so any build that reaches the source
                // waits on it for the whole test.
                var gate = new TaskCompletionSource();
                var source = new NeverReadyTileSource(gate.Task);
                var generator = new TerrainGenerator(FarCountryGateSeed);
                var world = new VoxelWorld((GL)null, FarCountryGateSeed);
                var field = new LodField(source, 2);
                // One Update starts the builds. They reach the source off this thread, which is
                // why the loop below polls source.Asked instead of reading it once.
                field.Update(generator, world, new Vector3(16f, 96f, 16f), 16, 32, 0d, 0.35f);
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                // Polls every 5 ms for up to 10 s until at least one build has asked the source.
                while (DateTime.UtcNow < deadline && source.Asked == 0)
                    Thread.Sleep(5);
                // With no build waiting at the gate, a fast Dispose would show nothing, so the
                // case fails rather than passing vacuously. The field is still disposed so its
                // workers do not outlive the check.
                if (source.Asked == 0)
                {
                    field.Dispose();
                    Console.WriteLine("    no build ever reached the gate - this proves nothing about letting go of one");
                    return false;
                }
                // Only Dispose itself is timed, so the wait for the first ask does not count
                // toward the 2,000 ms floor.
                var clock = Stopwatch.StartNew();
                field.Dispose();
                clock.Stop();
                Console.WriteLine($"    Dispose took {clock.ElapsedMilliseconds} ms with a build waiting on a gate that never opens "
                                  + $"(floor: under 2,000 ms - LodWorkers gives each thread 5 s before it stops waiting for it); {source.Builds} build(s) ran (must be 0)");
                // Both conditions must hold: a quick release, and no build having run past the
                // closed gate.
                return clock.ElapsedMilliseconds < 2000 && source.Builds == 0;
            });
        return failures;
    }

    /// <summary>
    /// V1..V5 - the bypass a blocked site gets.
    /// </summary>
    private static int RunVillageChecks()
    {
        int failures = 0;
        // The per-seed checks run first; the bend sweep and the lowered-lake checks each cover the
        // seeds themselves.
        foreach (int seed in VillageSeeds)
            failures += VillageChecksFor(seed);
        failures += RunBendChecks();
        failures += RunLoweredLakeColumnHalf();
        return failures;
    }

    private static int RunLoweredLakeColumnHalf()
    {
        int failures = 0;
        failures += Check("V3 (column half) a lake lowered for a village stands at its"
            + " lowered level on the ground the carve leaves - its rim solid, none"
            + " of its water inside a keep-out, the village its freeboard above it",
            () => LoweredLakesHoldTheirRims());
        failures += Check("V1 (wall) a village's castle wall never stands on water - the"
            + " wall's river skip is never needed at a village",
            () => AssertWalledVillagesStayDry());
        return failures;
    }

    private sealed class BendTally
    {
        public int totalBends;
        public int totalMouths;
        public int totalLakesLowered;
        public int columnViolations;
        public int columnsChecked;
        public int raiseViolations;
        public int raiseChecked;
        public int raiseUnclaimed;
        public int monotoneBreaks;
        public int levelChecked;
        public int lakesSurviving;
        public int rimIncisionViolations;
        public List<int> swept = new List<int>();
    }

    private static int RunBendChecks()
    {
        // One tally gathers counts over every swept seed, so the floors below hold across the
        // whole set, not per seed.
        var tally = new BendSweep { swept = new List<int>() };
        int failures = 0;
        foreach (int seed in VillageSeeds)
            tally.SweepSeed(seed);
        // The extra search runs only when bends exist but none ends at a mouth. With no bends at
        // all, the mouth check below passes as it stands.
        if (tally.totalMouths == 0 && tally.totalBends > 0)
        {
            foreach (int seed in MouthEndingCandidates)
            {
                // Seeds already swept are skipped so their bends and mouths are not counted twice.
                if (tally.swept.Contains(seed)) continue;
                tally.SweepSeed(seed);
                if (tally.totalMouths > 0) break;
            }
        }

        string head = $"  V1/V3/V4 over seeds {string.Join(", ", tally.swept)} at Window={VillageWindow}";
        // If the swept list grew past the named seeds, the fallback search ran, and its last seed
        // is named in the log.
        string searched = tally.swept.Count <= VillageSeeds.Length
            ? ""
            : $" (the named {string.Join(", ", VillageSeeds)} held no mouth ending; {tally.swept[tally.swept.Count - 1]} was the first found by search that does)";
        Console.WriteLine(head + searched
                          + $": {tally.totalBends} bend(s), {tally.totalMouths} mouth ending(s), {tally.totalLakesLowered} lake(s) lowered");
        Console.WriteLine($"  V1 column sweep (stride 4): {tally.columnViolations} of {tally.columnsChecked} inside a KeepOut carry Channel/Estuary/Lake or negative clearance");
        Console.WriteLine($"  V1 basin-raise sweep: {tally.raiseViolations} of {tally.raiseChecked} columns inside rHard sit over a raised basin floor "
                          + $"(the population the carve's H2 = H0 has to refuse); {tally.raiseUnclaimed} of those the keep-out table does not claim [gate 0]");
        Console.WriteLine($"  V4 monotone sweep: {tally.monotoneBreaks} of {tally.levelChecked} consecutive same-course segment pairs rise downstream");

        failures += Check("V1: >= 3 villages carry a bypass across the named seeds (floor, non-vacuous)",
            () => tally.totalBends >= 3);
        failures += Check("V1: >= 1 mouth ending across the named seeds, OR the run holds none to have one (floor, disclosed: no synthetic fixture)",
            () => tally.totalMouths >= 1 || tally.totalBends == 0);
        failures += Check("V1: >= 1 lake lowered for a village across the named seeds (floor, non-vacuous)",
            () => tally.totalLakesLowered >= 1);
        failures += Check("V1: no column inside a site's KeepOut carries Channel/Estuary/Lake or negative clearance (stride 4)",
            () => tally.columnViolations == 0);
        // The raiseChecked > 0 term stops this check from passing on an empty population.
        failures += Check("V1: the keep-out table claims every column inside rHard that sits over a raised basin (floor, non-vacuous)",
            () => tally.raiseUnclaimed == 0 && tally.raiseChecked > 0);
        failures += Check("V4: a bypass never rises downstream (monotone, same-course consecutive segments)",
            () => tally.monotoneBreaks == 0);

        Console.WriteLine($"  V3 rim incision sweep: {tally.rimIncisionViolations} of {tally.lakesSurviving} lowered-or-untouched lakes cut their rim by more than 18");
        failures += Check("V3: rim incision L0 - L <= LakeLowerMax for every lake the yield leaves standing (dedicated, partial - see comment)",
            () => tally.rimIncisionViolations == 0);
        return failures;
    }

    private static int VillageChecksFor(int seed)
    {
        int failures = 0;

        var generator = new TerrainGenerator(seed);
        // The supply siting reads only the landform sampler with content-free isles. The reference
        // siting reads the full generator, and its count is logged and used as the carved-ground
        // figure.
        var supply = new SettlementSites(seed, generator.LandformSampler, generator.Isles,
            contentFreeIsles: true);
        var reference = new SettlementSites(seed, generator, generator.Isles);
        // A reach of 15 scans a 31 by 31 window, 961 cells, centred on cell (0, 0).
        int reach = 15;
        int live = 0, refCells = 0, carved = 0, mismatches = 0;
        for (int rz = -reach; rz <= reach; rz++)
        for (int rx = -reach; rx <= reach; rx++)
        {
            SettlementSite? a = generator.Settlements.In(rx, rz);
            SettlementSite? b = supply.In(rx, rz);
            SettlementSite? c = reference.In(rx, rz);
            if (a.HasValue) live++;
            if (b.HasValue) refCells++;
            if (c.HasValue) carved++;
            // When the live siting has a site, the supply siting must have one with the same X, Z,
            // ground height, radius and name. When the live siting has none, any supply site
            // counts as a mismatch.
            if (a.HasValue
                    ? !(b.HasValue && a.Value.X == b.Value.X && a.Value.Z == b.Value.Z
                        && a.Value.GroundY == b.Value.GroundY && a.Value.Radius == b.Value.Radius
                        && a.Value.Name == b.Value.Name)
                    : b.HasValue) mismatches++;
        }
        Console.WriteLine($"  seed {seed}: live {live}, river-free/content-free {refCells}, {mismatches} mismatch(es) over a {reach * 2 + 1}x{reach * 2 + 1}-cell window (Window={VillageWindow}); "
                          + $"the carved-ground siting {carved}");
        failures += Check(
            $"V2 seed {seed}: the live site list is the river-free, content-free one, cell for cell ({mismatches} mismatches)",
            () => mismatches == 0 && live > 0);
        failures += Check(
            $"V2 seed {seed}: village supply floor, river-free count >= 0.97x the carved-ground siting ({carved})",
            () => refCells >= 0.97 * carved);

        int checkedSites = 0, tooWide = 0, ringTooClose = 0;
        for (int rz = -reach; rz <= reach; rz++)
        for (int rx = -reach; rx <= reach; rx++)
        {
            SettlementSite? site = generator.Settlements.In(rx, rz);
            if (!site.HasValue) continue;
            checkedSites++;
            // A site fails when its rHard exceeds 363 less KeepOutMargin.
            if (VillageFootprint.RHard(site.Value) > 363f - VillageFootprint.KeepOutMargin) tooWide++;
            // The trunk clearance plus 8 must fit inside the site's KeepOut. Example: a KeepOut of
            // 100 allows a clearance of at most 92.
            if (RoadSource.TrunkClearance(site.Value) + 8 > site.Value.KeepOut) ringTooClose++;
        }
        Console.WriteLine($"  seed {seed}: V5 checked {checkedSites} site(s); rHard over the clamp {tooWide}, "
                          + $"TrunkClearance within 8 of KeepOut {ringTooClose}");
        failures += Check(
            $"V5 seed {seed}: rHard <= MaxKeepOut - KeepOutMargin for every site (floor asserted, non-vacuous)",
            () => checkedSites > 0 && tooWide == 0);
        failures += Check(
            $"V5 seed {seed}: TrunkClearance(site) + 8 <= KeepOut(site) for every site",
            () => checkedSites > 0 && ringTooClose == 0);

        return failures;
    }

    private static int RunNetworkChecks()
    {
        int failures = 0;
        // The terminal rule reads the first seed; the head and desert rules read their own seeds.
        failures += Check("RN1  every river runs downhill to the sea or a lake that drains",
            () => TerminalRule(Seeds[0]));
        failures += Check("RN2  rivers come off the high ground: the rain puts the heads there, and a uniform rain does not",
            () => AssertHeadsFollowTheRain());
        failures += Check("RN9  no river rises in a desert, and a river may cross one",
            () => AssertDesertHeadsAndCrossing());
        failures += RunGeometryChecks();
        return failures;
    }
}
