using Belnozo.Core;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// The guard rails around the village-sites table: the same worlds seed to
/// seed after any layout is built or read or not, a biome the siting refuses
/// costs no ground read, and a town hall is read once however many layouts
/// draw it.
/// </summary>
public static partial class VillageSitingSelfTest
{
    /// <summary>
    /// The walk covers cells -8 to 8 on both axes, so 17 × 17 = 289 cells are asked, of which only
    /// the village-cells cost reads.
    /// </summary>
    private const int Window = 8;
    /// <summary>
    /// Ground reads each town hall plot is expected to cost at one village-cell; the expected hall
    /// cost is this times the village-cell count.
    /// </summary>
    private const int PlotColumns = 529;

    public static int Run()
    {
        // Each check adds one on failure, so the result is the number of failed checks, and zero
        // means all passed.
        int failures = 0;
        failures += Check(
            "the whole box of three seeds, sited against no layouts and against five made here, holds " +
            "the villages it has always held - every site's place, anchor, radius, name, label and keep-out",
            IdenticalWorld);
        failures += Check(
            "a candidate the biome refuses costs no ground read: ocean, mountains and the far country site " +
            "nothing and read nothing, while plains and Scourlands (the far biome that keeps its villages) site and read",
            () => VillageSitingFixture.WithEmptyLibrary(RefusalCostsNothing));
        failures += Check(
            "a town hall's plot is read once however many layouts draw a hall on it, once for each place a hall " +
            "stands that a layout can be built from, and never for a layout switched off",
            () => VillageSitingFixture.WithEmptyLibrary(EachPlotOnce));
        failures += Check(
            "the village-cells decided side by side ahead of the walk are exactly the ones the walk would decide, " +
            "and the table that follows is the one the walk alone builds",
            VillageCellsAheadOfTheWalk);
        failures += Check(
            "each village-cell is decided once: the table's own pre-pass reads the ground exactly as much " +
            "as deciding every village-cell once does, and as the walk alone does, and the walk after it reads nothing",
            () => VillageSitingFixture.WithEmptyLibrary(DecidedOnce));
        failures += Check(
            "the structure library reads its files side by side and merges them in file order: of two files that name " +
            "one building the later wins however long the earlier took to read, and an unreadable file (not JSON, or a " +
            "name of null) is skipped with its one line and costs the library nothing",
            LibraryMergesInFileOrder);
        return failures;
    }

    /// <summary>
    /// The seeds the check stands on, each with the hash its sites have always
    /// had against no layouts and against the five layouts the fixture makes.
    /// </summary>
    private static readonly (int Seed, ulong Hash, ulong WithLayouts)[] Goldens =
    {
        (4242, 0xa1e1799de222d9f2, 0x6f05823800d7435e),
        (20260821, 0x3238acf262099033, 0x77e5cc331bc3f80c),
        (20260904, 0x159187c594b03c94, 0x6b56bdfbd1f3b962),
    };

    private static bool IdenticalWorld()
    {
        bool ok = true;
        // The lambda's return value is unused; failures are carried out through ok.
        VillageSitingFixture.WithEmptyLibrary(() =>
        {
            foreach (var (seed, bareHash, layoutsHash) in Goldens)
            {
                var terrain = new TerrainGenerator(seed);
                foreach (var (label, siting, expected) in new[]
                {
                    ("no layouts", SitingContext.NoLayouts, bareHash),
                    ("five layouts", VillageSitingFixture.Context(), layoutsHash),
                })
                {
                    // Built uncached so a table cached by an earlier check can't stand in for a
                    // fresh siting of this seed.
                    var table = VillageTableCache.BuildUncached(terrain, WorldRings.Snapshot, siting);
                    ulong hash = VillageSitesReport.HashOf(table.Sites);
                    // Say always returns false, so ok turns false but the loop goes on and reports
                    // every seed and context that differs.
                    if (hash != expected)
                        ok &= Say($"    seed {seed}, {label}: {table.Sites.Count} sites, hash {hash:x16} where the world has " +
                                  $"always had {expected:x16} (--villagesites {seed} {(label == "no layouts" ? "none" : "synthetic")} writes the list)");
                }
            }
            return 0;
        });
        return ok;
    }

    // --- Ground reads: the table's own counting land, not the world's ---

    /// <summary>
    /// A flat sampler of one biome that counts every natural-height read.
    /// </summary>
    private sealed class CountingLand : ITerrainSampler
    {
        private readonly Biome _biome;
        /// <summary>
        /// Counted with Interlocked because the pre-pass decides cells side by side, so reads can
        /// arrive from several threads at once.
        /// </summary>
        private long _reads;

        public CountingLand(Biome biome) { _biome = biome; }

        public long Reads => Interlocked.Read(ref _reads);

        public int NaturalHeight(int wx, int wz)
        {
            Interlocked.Increment(ref _reads);
            // A constant height above a sea level of 0 makes the land flat and dry everywhere, so
            // only the biome decides whether a village can stand.
            return 120;
        }

        public Biome NaturalBiome(int wx, int wz) => _biome;

        public bool IsRiver(int wx, int wz) => false;

        public int SeaLevel => 0;
    }

    /// <summary>The settlement siting the table builds for one seed over the given land.</summary>
    private static SettlementSites TableSiting(int seed, ITerrainSampler land, SitingContext siting) =>
        new SettlementSites(seed, land, null, false, siting, null, null, false, null, null);

    /// <summary>The villages sited in the cells within the window around the origin.</summary>
    private static int Walk(SettlementSites sites)
    {
        int villages = 0;
        for (int cz = -Window; cz <= Window; cz++)
        {
            for (int cx = -Window; cx <= Window; cx++)
            {
                if (sites.In(cx, cz).HasValue)
                    villages++;
            }
        }
        return villages;
    }

    /// <summary>
    /// A biome the siting refuses sites nothing and reads no ground; plains
    /// and Scourlands site villages and read the ground to do it.
    /// </summary>
    private static bool RefusalCostsNothing()
    {
        // The refused biomes include the far-country ones, so Scourlands are checked as the one
        // far biome that keeps its villages.
        foreach (var biome in new[] { Biome.Ocean, Biome.Mountains, Biome.WickedPlains, Biome.Whitepan, Biome.Ashpeaks, Biome.Hollows })
        {
            var land = new CountingLand(biome);
            // Seed 1 and no layouts, so any read here can only come from siting itself, not from a
            // hall plot.
            int villages = Walk(TableSiting(1, land, SitingContext.NoLayouts));
            if (land.Reads != 0 || villages != 0)
                return Say($"    {biome}: {villages} villages and {land.Reads} ground reads where a refused biome sites none and reads none");
        }

        // Plains and Scourlands site, and they read: a positive control, so a
        // refusal that stopped reading anything can't hide behind ocean.
        foreach (var biome in new[] { Biome.Plains, Biome.Scourlands })
        {
            var land = new CountingLand(biome);
            int villages = Walk(TableSiting(1, land, SitingContext.NoLayouts));
            if (land.Reads == 0 || villages == 0)
                return Say(biome == Biome.Plains
                    ? $"    {biome}: {villages} villages and {land.Reads} ground reads - nothing is sited on a flat dry plain, so the fixture proves nothing"
                    : $"    {biome}: {villages} villages and {land.Reads} ground reads where this far biome keeps its villages (a village in a fin corridor is the only shelter there)");
        }
        return true;
    }

    // --- Town halls: each plot read once, across every layout ---

    /// <summary>A layout whose only building is a town hall at (x, z).</summary>
    private static SettlementLayout Hall(string id, int chance, int x, int z) =>
        new() { Id = id, Name = id, Chance = chance,
                Buildings = new() { new SettlementLayoutBuilding { Structure = "town_hall", X = x, Z = z } } };

    /// <summary>The ground reads and villages of a walk over flat plains under these layouts.</summary>
    private static (long Reads, int Villages) Spend(List<SettlementLayout> layouts)
    {
        var land = new CountingLand(Biome.Plains);
        var siting = new SitingContext(layouts, VillageTable.LayoutFingerprintOf(layouts));
        int villages = Walk(TableSiting(1, land, siting));
        return (land.Reads, villages);
    }

    /// <summary>
    /// Each place a drawn layout stands a hall costs one plot's read at every
    /// village-cell in the window; a hall that several layouts draw in one
    /// place is read once, and a layout switched off costs nothing.
    /// </summary>
    private static bool EachPlotOnce()
    {
        // The walk with no layouts is the baseline. Each case's reads minus this are what its
        // halls alone cost.
        var (reference, none) = Spend(new());
        if (none == 0)
            return Say("    no village was sited on the flat plain - the fixture proves nothing");
        int cells = ExpectedVillageCells(Window).Count;
        // Widened to long before multiplying so that a larger window or plot size can't overflow
        // int.
        long costPerHall = cells * (long)PlotColumns;

        foreach (var (label, layouts, plots) in new (string Label, List<SettlementLayout> Layouts, int Plots)[]
        {
            ("one layout with a hall",
                new() { Hall("one", 100, 60, 30) }, 1),
            ("the same hall drawn by three layouts (a clone, and a clone of that)",
                new() { Hall("a", 40, 60, 30), Hall("b", 40, 60, 30), Hall("c", 20, 60, 30) }, 1),
            ("two halls that stand in different places",
                new() { Hall("a", 50, 60, 30), Hall("b", 50, -45, 70) }, 2),
            ("a hall in the same place under each of two layouts and a third elsewhere",
                new() { Hall("a", 40, 60, 30), Hall("b", 40, 60, 30), Hall("c", 20, 127, 0) }, 2),
            ("a layout switched off beside one that is drawn",
                new() { Hall("a", 100, 60, 30), Hall("off", 0, -150, -90) }, 1),
        })
        {
            var (reads, villages) = Spend(layouts);
            // Halls must not change which cells site on a flat plain. Otherwise the read
            // difference would also include sites gained or lost.
            if (villages != none)
                return Say($"    {label}: {villages} villages where none of the halls matters on this plain " +
                           $"and {none} stand without one");
            long beyond = reads - reference;
            // Shared placements count once. The three-layout clone case is expected to cost one
            // plot, and the switched-off layout (chance 0) costs none.
            if (beyond != plots * costPerHall)
                return Say($"    {label}: {beyond} reads beyond the ground's own, where {plots} plot(s) of " +
                           $"{PlotColumns} columns at each of {cells} village-cells is " +
                           $"{plots * costPerHall}");
        }
        return true;
    }
}
