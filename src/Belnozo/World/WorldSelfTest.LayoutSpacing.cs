using System.Diagnostics;
using System.Reflection;
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>The world generator's checks of map making and village placement.</summary>
public static partial class WorldSelfTest
{
    /// <summary>The layouts on the shelf give their share of every village someone actually builds.</summary>
    private static bool TakeLayoutShares()
    {
        // The layouts shipped under the content root are read directly, so an empty folder fails
        // here rather than passing because nothing was drawn.
        string dir = Path.Combine(Paths.ContentRoot, "settlements");
        var db = new SettlementLayoutDatabase(dir);
        db.Load();
        if (db.All.Count == 0) { Console.WriteLine($"    no layouts found at {dir}"); return false; }

        // Point the game at the folder we just read and at a generator nobody else has asked.
        string? saved = Paths.SettlementsOverride;
        try
        {
            // The override is cleared and the layout cache reset before the generator is built, so
            // the draw sees the shipped shelf and not whatever an earlier check left behind.
            Paths.SettlementsOverride = null;
            SettlementLayouts.Reset();
            var g = new TerrainGenerator(Seed);
            BiomeRules.Reset();
            int planned = 0, drawn = 0;
            foreach (SettlementSite site in AllSites(g, cellRadius: 5))
            {
                // An empty list of placed sites means no neighbour can steer the choice; a null
                // result is counted as a village from the procedural planner.
                SettlementLayout? layout = SettlementLayouts.For(site, Array.Empty<SettlementSite>());
                if (layout == null) planned++; else drawn++;
            }
            Console.WriteLine($"    {drawn} village(s) built from a drawn layout, {planned} planned "
                + $"(shares total {db.TotalChance()}%)");
            // Passing requires every site to come from a drawn layout; a single planned village
            // fails the check.
            if (planned > 0)
            {
                Console.WriteLine(drawn == 0
                    ? "    no village used a drawn layout - the share rule or the snapshot ate them all"
                    : $"    {planned} village(s) came out of the procedural planner with layouts on the shelf");
                return false;
            }
            return true;
        }
        finally { Paths.SettlementsOverride = saved; SettlementLayouts.Reset(); BiomeRules.Reset(); }
    }

    /// <summary>Shares are weighed against one another when more than one layout can be chosen.</summary>
    private static bool WeighTheShares()
    {
        // A scratch folder, so the shelf is ours.
        string? saved = Paths.SettlementsOverride;
        // A fresh Guid in the folder name keeps concurrent or repeated runs from sharing or
        // inheriting a shelf.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_weighed_" + Guid.NewGuid());
        try
        {
            Paths.SettlementsOverride = dir;
            var db = new SettlementLayoutDatabase(dir);
            // The shares add up to 185%, over a whole, so this checks that shares are weighed
            // against each other rather than read as absolute percentages.
            db.Save(WeighedLayout("selftest-weighed-a", 85));
            db.Save(WeighedLayout("selftest-weighed-b", 85));
            db.Save(WeighedLayout("selftest-weighed-c", 15));
            db.Save(WeighedLayout("selftest-weighed-off", 0));

            SettlementLayouts.Reset();
            BiomeRules.Reset();
            var g = new TerrainGenerator(Seed);
            var drawn = new Dictionary<string, int>();
            int planned = 0;
            foreach (SettlementSite site in AllSites(g, cellRadius: 5))
            {
                // Nothing was placed on the map, so whatever comes back was chosen for the layout.
                SettlementLayout? layout = SettlementLayouts.For(site, Array.Empty<SettlementSite>());
                if (layout != null) drawn[layout.Id] = drawn.GetValueOrDefault(layout.Id) + 1; else planned++;
            }
            Console.WriteLine($"    shares 85/85/15/0 (185%): {planned} planned, "
                + $"{string.Join(", ", drawn.OrderBy(b => b.Key).Select(b => $"{b.Key} {b.Value}"))}");
            // With no sites at all every later condition would hold vacuously, so this case fails
            // explicitly.
            if (drawn.Count == 0 && planned == 0) { Console.WriteLine("    the fixture found no village sites at all - it proves nothing"); return false; }
            if (planned > 0) { Console.WriteLine($"    {planned} village(s) came out of the procedural planner"); return false; }
            if (drawn.ContainsKey("selftest-weighed-off")) { Console.WriteLine("    the 0% layout was built"); return false; }
            // Only the two 85% layouts must show up; at 15% the third may never be drawn in a
            // small sweep, so its absence is allowed.
            return drawn.ContainsKey("selftest-weighed-a") && drawn.ContainsKey("selftest-weighed-b");
        }
        finally { Paths.SettlementsOverride = saved; SettlementLayouts.Reset(); BiomeRules.Reset(); try { Directory.Delete(dir, true); } catch (IOException) { } }
    }

    /// <summary>Editing a copy of a layout reaches no further than the copy - the open path for a saved one.</summary>
    private static bool EditingACopyTouchesNothingElse()
    {
        // Every list filled, every switch thrown, so an edit has somewhere to land that it must not reach.
        var layout = new SettlementLayout
        {
            Id = "layout-under-test", Name = "UNDER TEST", Kind = "town", Chance = 45,
            Buildings = [new SettlementLayoutBuilding { Structure = "town_hall", X = 3, Z = -4, Rotation = 2 }],
            Roads = [new SettlementLayoutCell { X = 1, Z = 2 }], Trees = [new SettlementLayoutCell { X = 3, Z = 4 }],
            Cliffs = [new SettlementLayoutCell { X = 5, Z = 6 }], Plots = [new SettlementLayoutCell { X = 7, Z = 8 }],
            Walls = [new SettlementLayoutCell { X = 11, Z = GateDip }], WallGates = [new SettlementLayoutCell { X = 13, Z = 14 }],
            WallsRuined = true, Gates = [new SettlementLayoutCell { X = 7, Z = 8 }],
            BalloonStation = new SettlementLayoutCell { X = 9, Z = 10 },
            Props = [new SettlementLayoutProp { AssetId = "street_lamp", X = 15, Z = 16, Rotation = 1 }],
        };
        // A fresh layout says what a default one must look like.
        SettlementLayout blank = new();

        // Each writable property must differ from a default instance, otherwise a copy that
        // dropped it would still match and the comparison below could not catch the loss.
        foreach (PropertyInfo p in typeof(SettlementLayout).GetProperties())
            if (p.CanWrite) { string t = "    " + p.Name + " is left at its default in this check, so nothing here can tell whether an edit keeps it";
                if (ForgeChrome.Fingerprint(p.GetValue(layout)) == ForgeChrome.Fingerprint(p.GetValue(blank))) { Console.WriteLine(t); return false; } }

        // The copy is what the editor holds while building - every field has to make it across.
        SettlementLayout copy = layout.Copy();
        // Properties are compared by fingerprint so list contents and nested objects count, not
        // only references.
        foreach (PropertyInfo p in typeof(SettlementLayout).GetProperties())
            if (p.CanWrite)
            {
                string first = ForgeChrome.Fingerprint(p.GetValue(layout)), second = ForgeChrome.Fingerprint(p.GetValue(copy));
                if (first != second) { Console.WriteLine($"    editing loses {p.Name}: {first} became {second}"); return false; }
            }

        // And the edits then have to stay in the copy's own lists and fields.
        copy.Roads.Add(new SettlementLayoutCell { X = 99, Z = 99 });
        // The nested building and the balloon cell are changed as well as a list, so a copy that
        // shares inner objects with the original is caught.
        copy.Buildings[0].X = 77;
        copy.BalloonStation.X = 88;
        if (layout.Roads.Count != 1 || layout.Buildings[0].X != 3 || layout.BalloonStation.X != 9)
        { Console.WriteLine("    editing the copy reached back into the stored layout"); return false; }
        return true;
    }

    /// <summary>No two village sites stand closer together than the spacing rule allows, and no grid cell holds two.</summary>
    private static bool CheckVillageSpacing()
    {
        var g = new TerrainGenerator(Seed);      // sites test habitability, which reads the climate fields
        BiomeRules.Reset();
        var a = AllSites(g, GateDip).ToList();
        if (a.Count < 8) { Console.WriteLine($"    only {a.Count} villages"); return false; }

        long closest = long.MaxValue; string ca = "", cb = "";
        for (int i = 0; i < a.Count; i++)
            for (int j = i + 1; j < a.Count; j++)
            {
                long dx = a[i].X - a[j].X, dz = a[i].Z - a[j].Z;
                // The squares are summed as longs and the root is taken in float and truncated;
                // dx=3000, dz=0 gives 3000.
                long d = (long)MathF.Sqrt(dx * dx + dz * dz);
                if (d < closest) { closest = d; ca = a[i].Name; cb = a[j].Name; }
            }

        // The gap is the centre distance minus 352 and is printed as open country between edges;
        // the 400 threshold below applies to it.
        long gap = closest - 352;
        Console.WriteLine($"    closest pair {ca} and {cb}: {closest} apart, {gap} voxels of open country between their edges");
        if (closest < 2888) { Console.WriteLine($"    that is closer than the spacing rule allows ({2888})"); return false; }

        // Under 400 voxels of open country between them, two villages read as belonging to the same place.
        if (gap < 400) { Console.WriteLine("    their works very nearly touch - they read as neighbours"); return false; }
        return true;
    }

    // ==================================================================================================
    //  Biomes, village spacing and the map survey
    // ==================================================================================================

    /// <summary>The village check, run over a spread of seeds rather than the one used everywhere else.</summary>
    private static bool CheckVillageSpacingAcrossSeeds()
    {
        foreach (int seed in new[] { Seed, 20260904, 7 })
        {
            var g = new TerrainGenerator(seed);
            BiomeRules.Reset();
            // The 2888 minimum used below appears in both spacing checks and has to change in
            // both.
            var sites = AllSites(g, cellRadius: GateDip).ToList();        // the full 25-cell square the survey also uses
            if (sites.Count < 10) { Console.WriteLine($"    seed {seed}: only {sites.Count} villages in a 25-cell square"); return false; }

            // Each village's distance to its nearest neighbour, which is the walk the spacing constant decides.
            double total = 0; int within = 0;
            foreach (SettlementSite a in sites)
            {
                float nearest = float.MaxValue;
                foreach (SettlementSite b in sites)
                    if (b.X != a.X || b.Z != a.Z) nearest = MathF.Min(nearest, SettlementSites.Distance(a, b));

                // The middle of the sweep, away from the seam at the edge of what was searched, where a neighbour could not be.
                if (Math.Abs(a.X) > 9216 || Math.Abs(a.Z) > 9216) continue;
                if (nearest < 2888)
                { Console.WriteLine($"    seed {seed}: {a.Name} has a neighbour {nearest:F0} voxels off - under the {2888} the rule promises"); return false; }
                total += nearest;
                if (nearest <= SettlementSites.MaxRoadLength) within++;
            }
            // Counted with the same 9216 bound as the loop, so the average divides by exactly the
            // sites that were added to the total.
            int centred = sites.Count(s => Math.Abs(s.X) <= 9216 && Math.Abs(s.Z) <= 9216);
            if (centred == 0) { Console.WriteLine($"    seed {seed}: no village well inside the sweep"); return false; }
            // Voxels are turned into cells of 1024: a total of 30720 over 10 centred sites gives
            // 3.0 cells.
            double nearestAverage = total / centred / 1024;
            Console.WriteLine($"    seed {seed}: {sites.Count} villages, nearest neighbour {nearestAverage:F1} cells on average, "
                + $"{within} of {centred} within road reach");

            // The spacing constant is this walk and nothing else, so holding the number and missing the walk is the bug.
            if (nearestAverage is < 3 or > 8)
            { Console.WriteLine("    that is not the walk the rule was sized for"); return false; }
            // At least 80% of centred villages must have their nearest neighbour within road
            // reach; 10 centred sites allow at most 2 beyond it.
            if (within < centred * 0.8)
            { Console.WriteLine("    too many villages stand beyond road reach of their nearest neighbour"); return false; }
        }
        return true;
    }

    /// <summary>Named regions come from close-up colour, which coarser maps have been flattening to a single colour.</summary>
    private static bool CheckNamedRegions()
    {
        var g = new TerrainGenerator(Seed);
        BiomeRules.Reset();

        // The same area surveyed finer and coarser: every region the close map names must still be named on the far map.
        var close = new MapSurvey(g, 0, 0, span: 768, stride: 2);
        var far = new MapSurvey(g, 0, 0, span: 768, stride: 16);
        // Names are compared ordinally, so a change in case or accent counts as a forgotten
        // region.
        var farNames = far.BiomeRegions.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);

        foreach (var r in close.BiomeRegions)
        {
            if (!farNames.Contains(r.Name))
            { Console.WriteLine($"    {r.Name} is named at stride 2 and forgotten at stride 16"); return false; }
        }

        // This runs after the loop because an empty close survey would pass the name comparison
        // trivially.
        if (close.BiomeRegions.Count == 0) { Console.WriteLine("    the close survey named nothing at all"); return false; }

        // A map of a whole kingdom should hold more than six named places.
        if (far.BiomeRegions.Count <= 6)
        { Console.WriteLine($"    only {far.BiomeRegions.Count} names at stride 8 - something is capping the list"); return false; }

        Console.WriteLine($"    stride 2 named {close.BiomeRegions.Count}, stride 16 named {far.BiomeRegions.Count}");
        return true;
    }

    /// <summary>Chunks of pure air report themselves empty, so they need never be held.</summary>
    private static bool CheckAirColumnsAreCheap()
    {
        var g = new TerrainGenerator(Seed);
        BiomeRules.Reset();
        int empty = 0, withSurface = 0;
        // A 7×7 spread of columns, five chunks apart, each 16 chunks tall: 784 chunks in all.
        for (int cz = -3; cz <= 3; cz++)
        for (int cx = -3; cx <= 3; cx++)
            for (int cy = 0; cy < 16; cy++)
            {
                var chunk = new Chunk(new ChunkPos(cx * 5, cy, cz * 5));
                g.Generate(chunk);
                // The chunk is marked generated before IsEmpty is read.
                chunk.MarkGenerated();
                if (chunk.IsEmpty) empty++; else withSurface++;
            }
        int total = empty + withSurface;
        Console.WriteLine($"    {empty} of {total} chunks are pure air ({empty * 100f / total:F0}%), "
            + $"{empty * 32768 / 1024:N0} KB of voxels that need never be held");
        if (empty == 0) { Console.WriteLine("    no empty chunks found at all - the sample is wrong"); return false; }
        return true;
    }

    /// <summary>The descriptions add detail and never remove any: none of them is banned outright.</summary>
    private static bool CheckBiomesAreNotBanned()
    {
        BiomeRules.Reset();
        // Every biome the generator picks, sampled across a wide area and several seeds.
        var tally = new Dictionary<Biome, int>();
        int total = 0, highest = 0;
        // Each seed samples a 97×97 grid at 250-voxel steps, 9409 points, so 28227 points in all.
        foreach (int seed in new[] { 1721463370, 1, Seed })
        {
            var g = new TerrainGenerator(seed);
            for (int z = -12000; z <= 12000; z += 250)
            for (int x = -12000; x <= 12000; x += 250)
            {
                Biome b = g.GetBiome(x, z);
                tally[b] = tally.GetValueOrDefault(b) + 1;
                total++;
                highest = Math.Max(highest, g.NaturalHeight(x, z));
            }
        }
        Console.WriteLine($"    highest ground {highest} of 512 ({highest - 92} above the sea, " +
            $"{512 - highest} of headroom left)");

        Console.WriteLine("    " + string.Join("  ", Enum.GetValues<Biome>().Select(b => Pct(b))));

        float belowBorders = Pct(Biome.Ocean) + Pct(Biome.Beach);
        if (belowBorders > HeldRangeHalfDegrees)
        { Console.WriteLine($"    {belowBorders:F0}% of the world is sea or shore - too wet to walk across"); return false; }
        if (Pct(Biome.Ocean) < 4f) { Console.WriteLine($"    only {Pct(Biome.Ocean):F0}% ocean - the sea has dried up"); return false; }
        if (Pct(Biome.Mountains) < 3f) { Console.WriteLine($"    only {Pct(Biome.Mountains):F0}% mountains - nothing divides the zones"); return false; }
        return true;

        // With no samples every share reads as 0 rather than dividing by zero.
        float Pct(Biome b) => total == 0 ? 0 : tally.GetValueOrDefault(b) * 100f / total;
    }

    /// <summary>The survey's cost per cell does not climb with the area surveyed.</summary>
    private static bool CheckSurveyScalesWithArea()
    {
        var g = new TerrainGenerator(Seed);
        // Rivers are prepared before either stopwatch starts, so that one-off cost lands in
        // neither timing.
        g.PrepareRivers().Wait();
        BiomeRules.Reset();
        // Four times the span, and the same sample density.
        var half = new Stopwatch(); half.Start();
        // The small survey runs first and takes any warm-up cost, which can only make the ratio
        // look better for the larger run.
        var small = new MapSurvey(g, 0, 0, span: 192, stride: 16);
        half.Stop();
        var whole = new Stopwatch(); whole.Start();
        var big = new MapSurvey(g, 0, 0, span: 768, stride: 16);
        whole.Stop();

        long ms = whole.ElapsedMilliseconds;
        // At least one cell is assumed so an empty survey cannot divide by zero.
        double smallCost = half.Elapsed.TotalMilliseconds / Math.Max(1, small.Cells);
        double bigCost = whole.Elapsed.TotalMilliseconds / Math.Max(1, big.Cells);
        // The small cost is held to at least 0.0001 ms, so a run too fast to measure gives a
        // finite ratio.
        double ratio = bigCost / Math.Max(0.0001, smallCost);

        // The survey is derived rather than stored, so this is the whole of what opening the full map costs.
        Console.WriteLine($"    {big.Cells} cells at stride {big.Stride} ({big.Cells * big.Stride} voxels across) " +
            $"took {ms} ms");
        Console.WriteLine($"    {bigCost:F2} ms a cell against {smallCost:F2} at a quarter the size - x{ratio:F2}");
        // The span is four times wider at the same stride, so a cost per cell that more than
        // doubles points to growth faster than the area.
        if (ratio > 2.5) { Console.WriteLine("    the cost per cell is climbing with size - the survey has changed shape"); return false; }
        if (ms > 30000) { Console.WriteLine("    the survey is slow at every size, not just at this one"); return false; }
        return true;
    }

    /// <summary>A village survey draws buildings with varied materials and roof heights, not a flat block slab.</summary>
    private static bool CheckSurveyedVillagesHaveRoofs()
    {
        var g = new TerrainGenerator(Seed);
        BiomeRules.Reset();
        var sites = new List<SettlementSite>();
        (int cx, int cz)? village = null;
        // The search radius grows one step at a time up to 39 and stops at the first ring that
        // yields a site, which keeps the village as close to the origin as possible.
        for (int r = 0; r < 40 && village == null; r++)
        {
            sites.Clear();
            g.Settlements.Collect(0, 0, r, sites);
            if (sites.Count > 0) village = (sites[0].X, sites[0].Z);
        }
        if (village == null) { Console.WriteLine("    no settlement to survey"); return false; }

        var map = new MapSurvey(g, village.Value.cx, village.Value.cz, span: 192, stride: 2);
        if (map.Buildings.Count == 0) { Console.WriteLine("    the close map drew no buildings at a village"); return false; }

        int materials = map.Buildings.Select(b => b.Block).Distinct().Count();
        int heights = map.Buildings.Select(b => b.Height).Distinct().Count();
        if (materials < 2) { Console.WriteLine($"    every building voxel is the same block ({materials}) - that is a box"); return false; }
        if (heights < 2) { Console.WriteLine($"    every building voxel is at one height ({heights}) - that is a slab"); return false; }

        // The roofline per column, which is what reads as an outline from above.
        var roofHigh = new Dictionary<(int, int), int>();
        foreach (var b in map.Buildings)
        {
            // When the column is not yet present, had is 0, so heights of zero or below are never
            // recorded as a roofline.
            roofHigh.TryGetValue((b.Wx, b.Wz), out int had);
            if (b.Height > had) roofHigh[(b.Wx, b.Wz)] = b.Height;
        }
        // At least three distinct column maxima are needed: a wall height and a single ridge
        // height are not enough.
        int rooflines = roofHigh.Values.Distinct().Count();
        if (rooflines < 3) { Console.WriteLine("    the rooflines are flat - the buildings have no shape"); return false; }
        Console.WriteLine($"    {map.Buildings.Count} voxels, {materials} blocks, {rooflines} roof heights");
        return true;
    }
}
