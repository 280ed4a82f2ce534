/*
 * Self-tests for world generation, each a parameterless check that prints its measurements and any
 * faults to the console and returns true only when everything it measured passes. The tunnel
 * checks build small synthetic worlds from flat rock, air boxes and tunnel features, then count
 * voxels or read a tunnel inspection report. The road checks run planners (tunnel spans, shore
 * routes, bluff roads) over fixture land and test where the result goes. The rest build real
 * terrain generators from fixed seeds and sample heights, sites, chunks, river banks, biome
 * borders and bridges. Several tests first check their own fixture and fail with a "FIXTURE"
 * message when it could not exercise the behaviour at all.
 */
using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    /// <summary>
    /// Two bores through flat rock, each beside caves: every cave must be partly made solid by the
    /// bore or its headwall and partly left open, and each bore must come out sealed, clear and faced.
    /// </summary>
    private static bool BoresSealTheirCaves()
    {
        // The rock is uniform, so inside each cave box the only difference between solid and open
        // voxels comes from the cave itself and the bores.
        var rock = new FlatRock(120);
        // Both bores run along z from 0 to 64 and are given two values of 70. The second sits at a
        // fractional x of 180.1, so its cross-section falls between voxel columns differently from
        // the first.
        TunnelBore[] bores =
        [
            new TunnelBore([new Vector2(100f, 0f), new Vector2(100f, 64f)], [70f, 70f]),
            new TunnelBore([new Vector2(180.1f, 0f), new Vector2(180.1f, 64f)], [70f, 70f]),
        ];
        // The first two caves lie 4 to 10 voxels to the side of each bore's line. The third spans
        // x 93..107 across the first bore and z -8..2 across its start at z = 0, so it meets the
        // bore's entry end.
        var caves = new List<AirBox>
        {
            new AirBox(104, 110, 75, 86, 24, 36),
            new AirBox(184, 190, 75, 86, 24, 36),
            new AirBox(93, 107, 78, 94, -8, 2),
        };
        var features = new List<WorldFeature>(caves);
        foreach (var bore in bores)
            features.Add(new TunnelFeature(bore, new RectI(-1000, -1000, 1000, 1000)));
        var world = new TunnelInspection.SyntheticWorld(rock, features);
        var faults = new List<string>();

        // Checks the fixture rather than the bores: the clearance at two offsets one voxel apart
        // must drop by at least 2. Otherwise the second bore's fractional placement produces the
        // same shoulder as the first, and the second bore adds nothing to the test.
        int shoulderStep = TunnelFeature.ClearAt(3.399994f) - TunnelFeature.ClearAt(4.399994f);
        if (shoulderStep < 2)
            faults.Add($"FIXTURE: the second bore's shoulder steps {shoulderStep} voxel(s) between two columns, not two - it tests nothing the first does not");

        foreach (var cave in caves)
        {
            // The counts cover only cave voxels outside every bore, so air the bores dig
            // themselves is never taken for cave left open.
            int open = 0;
            int madeSolid = 0;
            for (int y = cave.Y0; y <= cave.Y1; y++)
            {
                for (int z = cave.Z0; z <= cave.Z1; z++)
                {
                    for (int x = cave.X0; x <= cave.X1; x++)
                    {
                        if (InsideBores(bores, x, y, z))
                            continue;
                        if (Blocks.IsSolid(world.GetBlock(x, y, z)))
                            madeSolid++;
                        else
                            open++;
                    }
                }
            }
            Console.WriteLine($"    the cave x {cave.X0}..{cave.X1}, y {cave.Y0}..{cave.Y1}, z {cave.Z0}..{cave.Z1}: {madeSolid} of its voxels made solid by the bore or its headwall, {open} still open beyond them");
            // A cave that is all solid or all open never touched a bore or headwall, so it proves
            // nothing and is reported as a fixture fault.
            if (madeSolid == 0 || open == 0)
                faults.Add($"FIXTURE: the cave at x {cave.X0}..{cave.X1}, z {cave.Z0}..{cave.Z1} is not against the bore - {madeSolid} made solid, {open} still open");
        }

        foreach (var bore in bores)
        {
            // No roads are passed, so the report describes the bore alone.
            var report = TunnelInspection.Inspect(world, bore, Array.Empty<RoadFeature>(), false);
            Console.WriteLine($"    the bore along x = {bore.EntryPortal.Item1.X:0.0}: {report.OpenFaces} open face(s) of its air, {report.Holes} hole(s), {report.WallGaps} wall gap(s), {report.Blocked} solid voxel(s) inside, {report.LowHeadroom} column(s) under {TunnelInspection.StepHeadroom} clear, {report.PortalIssues} portal facade issue(s)");
            // Any nonzero count fails the bore. The six counts are the same ones printed just
            // above.
            if (report.OpenFaces != 0 || report.Holes != 0 || report.WallGaps != 0 || report.Blocked != 0 ||
                report.LowHeadroom != 0 || report.PortalIssues != 0)
            {
                faults.Add($"the bore along x = {bore.EntryPortal.Item1.X:0.0} is not sealed, clear and faced - the counts above");
                // Faults about roads, walking through or vehicle passage are dropped because this
                // fixture carries no road. Only faults about sealing, clearance and the portal
                // stay.
                faults.AddRange(report.Faults().Where(f =>
                    !f.Contains("no road") && !f.Contains("could not walk it") && !f.Contains("feet rose") &&
                    !f.Contains("could not get through") && !f.Contains("car-sized")));
                // At most three notes are added, chosen to explain open faces, low headroom or the
                // portal.
                faults.AddRange(report.Notes
                    .Where(n => n.StartsWith("open face") || n.StartsWith("low headroom") || n.Contains("portal"))
                    .Take(3));
            }
        }

        foreach (string fault in faults)
            Console.WriteLine("    " + fault);
        return faults.Count == 0;
    }

    /// <summary>
    /// The headwall's blocks are solid, opaque, drawn cubes with a colour of their own, and the ring
    /// differs from the wall it sits in.
    /// </summary>
    private static bool PortalBlocksShow()
    {
        var faults = new List<string>();
        // Brick and Stone are the two portal blocks checked here, and each must pass every test on
        // its own.
        BlockType[] types = [BlockType.Brick, BlockType.Stone];
        foreach (var type in types)
        {
            Vector3 colour = Blocks.Palette[(byte)type];
            Console.WriteLine($"    {type}: solid {Blocks.IsSolid(type)}, opaque {Blocks.IsOpaque(type)}, drawn {Blocks.Draws(type)}, ground cover {Blocks.IsGroundCover(type)}, " +
                $"colour ({colour.X:0.00},{colour.Y:0.00},{colour.Z:0.00})");
            if (!Blocks.IsSolid(type) || !Blocks.IsOpaque(type) || !Blocks.Draws(type) || Blocks.IsGroundCover(type))
                faults.Add($"{type} is not a solid, opaque, drawn cube");
            // A colour whose brightest channel is under 0.05 is treated as having no colour of its
            // own.
            if (MathF.Max(colour.X, MathF.Max(colour.Y, colour.Z)) < 0.05f)
                faults.Add($"{type} has no colour of its own in the palette");
        }
        // If both entries were the same block, the ring could not be told apart from the wall
        // around it.
        if (types.Distinct().Count() < types.Length)
            faults.Add("the headwall and its ring are one block - the ring would not show");

        foreach (string fault in faults)
            Console.WriteLine("    " + fault);
        return faults.Count == 0;
    }

    /// <summary>
    /// A road through a range with a river along it or across it in a gorge: the bores keep off the
    /// river and still carry the road through most of the range.
    /// </summary>
    private static bool BoresKeepOffRivers()
    {
        var faults = new List<string>();
        // The same plan is run twice, once with the river along the road and once with it crossing
        // in a gorge.
        foreach (bool gorge in new[] { false, true })
        {
            var land = new GorgeLand(gorge);
            // The line runs from -300 to 500 over the fixture land. The heights returned with it
            // are passed unchanged to the planner.
            var (line, heights) = LineOver(land, -300f, 500f);
            bool[] pinned = new bool[line.Length];
            // Both ends are pinned so the planner cannot start or end a bore at the line's ends.
            pinned[0] = pinned[pinned.Length - 1] = true;
            var spans = RoadSource.PlanTunnels(land, line, heights, pinned);
            // Total bored length is the sum of the spans' lengths along the line. For example,
            // spans 40..90 and 120..200 give 50 + 80 = 130.
            float bored = spans.Sum(s => s.To - s.From);
            int riverSamples = 0;
            foreach (var span in spans)
            {
                // Walks each span one voxel at a time along the line.
                for (float along = span.From; along <= span.To; along++)
                {
                    var (point, ahead) = PointAndAhead(line, along);
                    // The side vector is the heading rotated a quarter turn, so it points straight
                    // across the road.
                    var side = new Vector2(ahead.Y, -ahead.X);
                    // Thirteen samples from -6 to +6 across cover a bore's width. A river in any
                    // one of them fails the case.
                    for (int across = -6; across <= 6; across++)
                    {
                        Vector2 sample = point + side * across;
                        if (land.IsRiver((int)MathF.Floor(sample.X), (int)MathF.Floor(sample.Y)))
                            riverSamples++;
                    }
                }
            }
            string label = gorge ? "a river across the road in a gorge" : "a river along the road into the range";
            Console.WriteLine($"    {label}: {spans.Count} bore(s), {bored:0} voxels, {riverSamples} river sample(s) across a bore's width");
            if (riverSamples > 0)
                faults.Add($"{label}: a bore runs over {riverSamples} river sample(s)");
            // Under 100 bored voxels is less than half of the 200-voxel range, which counts as the
            // river stopping the bore rather than shifting its portal.
            if (bored < 100f)
                faults.Add($"{label}: only {bored:0} of a 200-voxel range bored - the river refused the mountain instead of moving the portal");
        }

        foreach (string fault in faults)
            Console.WriteLine("    " + fault);
        return faults.Count == 0;
    }

    /// <summary>
    /// A route across a flat riser with a gully beside it goes through the gully rather than jumping
    /// the riser's face.
    /// </summary>
    private static bool ShoreRouteTakesTheGully()
    {
        var terrace = new Terrace(15, 6, 8, 3);
        // Searches from (2,5) to (28,5) inside the 32 by 16 box, with a budget of ten million.
        var route = ShoreRoute.Find(terrace, (2, 5), (28, 5), new RectI(0, 0, 31, 15), false, 10000000L, null, false, true);
        if (route == null)
        {
            Console.WriteLine("    no route at all across a flat riser with a gully beside it");
            return false;
        }
        int worstJump = 0;
        // Takes the largest absolute relief change between consecutive nodes. A route that climbs
        // the riser's face directly shows that jump in a single step.
        for (int i = 0; i + 1 < route.Count; i++)
            worstJump = Math.Max(worstJump, Math.Abs(terrace.Relief(route[i + 1].Item1, route[i + 1].Item2) - terrace.Relief(route[i].Item1, route[i].Item2)));
        // The gully band is x 15..21, y 6..8, and one node inside it is enough.
        bool throughGully = route.Any(n => n.Item2 >= 6 && n.Item2 <= 8 && n.Item1 >= 15 && n.Item1 <= 21);
        Console.WriteLine($"    {route.Count} node route from (2,5) to (28,5): worst single-step relief jump {worstJump}, {(throughGully ? "" : "NOT ")}through the gully band");
        // Passes only with every step's jump under 18 and the route going through the gully.
        return worstJump < 18 && throughGully;
    }

    /// <summary>
    /// A bluff between two villages: the relief trigger searches it and takes the way through the gully.
    /// </summary>
    private static bool BluffRoadTakesTheGully()
    {
        // Passing false selects the plain bluff fixture. The lattice-gap test below passes true.
        var fixture = BluffFixtureFor(false);
        if (fixture is null)
        {
            Console.WriteLine("    no pair of villages on the fixture's land to put a bluff between");
            return false;
        }
        // Search is null when the relief trigger never searched this bluff. The other three values
        // describe the road that was built.
        var (search, deepestCut, inGully, built) = BluffRoad(fixture);
        string head = $"    a bluff across the road from ({fixture.A.X},{fixture.A.Z}) to ({fixture.B.X},{fixture.B.Z}): ";
        string searched = search.HasValue
            ? $"the relief trigger searched it (the straight line cut deeper than 8 at {search.Value.LineDeep} column(s), to {search.Value.LineDeepest}; the way found, at {search.Value.FoundDeep}, to {search.Value.FoundDeepest}) and {(search.Value.Taken ? "took" : "REFUSED")} the way found"
            : "the relief trigger NEVER SEARCHED it";
        Console.WriteLine(string.Concat(head, searched, $"; built: {built} column(s), the deepest cut {deepestCut}, {inGully} of them in the gully"));
        // A straight line cutting no deeper than 8 never needed a search, so the outcome would
        // test nothing and is treated as a fixture failure.
        if (!search.HasValue || search.Value.LineDeepest <= 8)
        {
            Console.WriteLine("    FIXTURE: the relief trigger was never asked about this bluff, or its straight line cut no deeper than 8 - nothing was tested");
            return false;
        }
        var asked = search.Value;
        // Passes only if the trigger took the way it found, the built road uses the gully, and no
        // built column cuts deeper than 8.
        return asked.Taken && inGully > 0 && deepestCut <= 8;
    }

    /// <summary>
    /// A bluff whose gap only the lattice sees: the way found cuts deeper than the straight line, so
    /// the relief trigger refuses it and the road stays out of the gap.
    /// </summary>
    private static bool BluffRoadRefusesTheLatticeGap()
    {
        var fixture = BluffFixtureFor(true);
        if (fixture is null)
        {
            Console.WriteLine("    no pair of villages on the fixture's land to put a bluff between");
            return false;
        }
        var (search, deepestCut, inGap, built) = BluffRoad(fixture);
        string head = $"    a bluff with a gap only the lattice sees, across the road from ({fixture.A.X},{fixture.A.Z}) to ({fixture.B.X},{fixture.B.Z}): ";
        string searched = search.HasValue
            ? $"the relief trigger searched it (the straight line cut deeper than 8 at {search.Value.LineDeep} column(s), to {search.Value.LineDeepest}; the way found, at {search.Value.FoundDeep}, to {search.Value.FoundDeepest}) and {(search.Value.Taken ? "TOOK" : "refused")} the way found"
            : "the relief trigger NEVER SEARCHED it";
        Console.WriteLine(string.Concat(head, searched, $"; built: {built} column(s), the deepest cut {deepestCut}, {inGap} of them in the gap"));
        // This fixture must give a found way that cuts deeper than the straight line. Otherwise
        // there is no reason to refuse it and nothing is tested.
        if (!search.HasValue || search.Value.FoundDeepest <= search.Value.LineDeepest)
        {
            Console.WriteLine("    FIXTURE: the relief trigger was never asked about this bluff, or the way it found cut no deeper than the line - nothing was tested");
            return false;
        }
        var asked = search.Value;
        // Passes only if the trigger refused the way, no built column lies in the gap, and the
        // road's deepest cut stays below the refused way's deepest cut.
        return !asked.Taken && inGap == 0 && deepestCut < asked.FoundDeepest;
    }

    private static (CrossingSweep, string) Unlabelled(CrossingSweep sweep) => (sweep, "");

    private static float StretchStart((float, float) stretch) => stretch.Item1;

    private static BridgeFeature BridgeOf((float, float, BridgeFeature) crossing) => crossing.Item3;

    /// <summary>Two generators on one seed find the same settlement site.</summary>
    private static bool SiteSearchRepeats()
    {
        // Two separate generators on one seed must find equal sites, so the site search depends
        // only on the seed.
        var first = FindSite(new TerrainGenerator(Seed));
        var second = FindSite(new TerrainGenerator(Seed));
        return first.HasValue && second.HasValue && first.Value == second.Value;
    }

    /// <summary>Every site found stands above the water, and at least five are found.</summary>
    private static bool SitesStandAboveWater()
    {
        var generator = new TerrainGenerator(Seed);
        int count = 0;
        foreach (var site in AllSites(generator, 10))
        {
            // Ground at height 92 or lower counts as water here, as it does in the disc and biome
            // checks below. One such site fails at once.
            if (site.GroundY <= 92)
                return false;
            count++;
        }
        // Every site must be dry, and AllSites must yield at least five.
        return count >= 5;
    }

    /// <summary>The chunk under a site generates the same voxels twice.</summary>
    private static bool SiteChunkRepeats()
    {
        var generator = new TerrainGenerator(Seed);
        var site = FindSite(generator);
        if (!site.HasValue)
            return false;
        // Both chunks are built at the position holding the site's ground voxel.
        ChunkPos pos = ChunkContaining(site.Value.X, site.Value.GroundY, site.Value.Z);
        var first = new Chunk(pos);
        generator.Generate(first);
        var second = new Chunk(pos);
        generator.Generate(second);
        // Compares the first 32768 raw entries of both chunks. Any difference means generation is
        // not repeatable.
        for (int i = 0; i < 32768; i++)
        {
            if (first.Raw[i] != second.Raw[i])
                return false;
        }
        return true;
    }

    private static bool RoadFound() => FindRoad(new TerrainGenerator(Seed)) != null;

    private static bool CrossCellRoadFound() => FindCrossCellRoad(new TerrainGenerator(Seed)) != null;

    /// <summary>
    /// Enough dry discs across a grid of cells, and at least four in a hundred of them flat enough to
    /// build on.
    /// </summary>
    private static bool FlatDiscsExist()
    {
        // Both seeds must pass. The first seed that fails returns false.
        foreach (int seed in new[] { 1721463370, 1 })
        {
            var generator = new TerrainGenerator(seed);
            int dry = 0;
            int flat = 0;
            // Cells run from -12 up to GateDip in both directions, and the scan stops once 200 dry
            // discs have been found.
            for (int row = -12; row <= GateDip && dry < 200; row++)
            {
                for (int col = -12; col <= GateDip && dry < 200; col++)
                {
                    // Disc centres sit 480 voxels apart.
                    int cx = col * 480;
                    int cz = row * 480;
                    int lowest = int.MaxValue;
                    int highest = int.MinValue;
                    bool wet = false;
                    // Samples every 8 voxels across a square of ±110. Once a wet sample is found,
                    // the outer loop's condition also stops the scan of that disc.
                    for (int dz = -110; dz <= 110 && !wet; dz += 8)
                    {
                        for (int dx = -110; dx <= 110; dx += 8)
                        {
                            // 12100 is 110 squared, so only samples within radius 110 of the
                            // centre are used.
                            if (dx * dx + dz * dz > 12100)
                                continue;
                            int height = generator.NaturalHeight(cx + dx, cz + dz);
                            if (height <= 92)
                            {
                                wet = true;
                                break;
                            }
                            lowest = Math.Min(lowest, height);
                            highest = Math.Max(highest, height);
                        }
                    }
                    // A disc counts only if no sample was wet and at least one height was
                    // recorded.
                    if (!wet && lowest <= highest)
                    {
                        dry++;
                        // A disc is flat when its highest and lowest samples differ by 4 or less.
                        if (highest - lowest <= 4)
                            flat++;
                    }
                }
            }
            if (dry < 100)
            {
                Console.WriteLine($"    seed {seed}: only {dry} dry discs found");
                return false;
            }
            // Integer form of a 4% floor. With 200 dry discs, at least 8 must be flat.
            if (flat * 100 < dry * 4)
            {
                Console.WriteLine($"    seed {seed}: {flat}/{dry} flat discs — under the 4% floor");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Transects across the land: no stride over a full step, enough sheer walls and gentle strides,
    /// few smeared drops, and region boundaries that do not step too often.
    /// </summary>
    private static bool CliffTransects()
    {
        var probe = ProbeTerrain.Create(1721463370, ProbeOptions.World);
        var total = new TerrainCheckReport.TransectCounts();
        int[] rows = TerrainCheckReport.CliffRows;
        var walked = new TerrainCheckReport.TransectCounts[rows.Length];
        // Each row writes only its own slot of the array, so the parallel walks share no counters.
        // The totals are summed afterwards on this thread.
        Parallel.For(0, rows.Length, r => walked[r] = TerrainCheckReport.Walk(probe, -8000, rows[r]));
        foreach (var counts in walked)
            total.Add(counts);

        // 16001 is the column count from -8000 to 8000 inclusive.
        Console.WriteLine($"    {rows.Length} transects x 16001: walls {total.Walls}, gentle {total.Gentle}, smears {total.Smears}, " +
            $"lone boundary mids {total.LoneMids}, other mids {total.OtherMids}, over 8 {total.Over8}, tallest {total.MaxStride}, " +
            $"skipped at a crevasse {total.ChasmSkipped}");
        if (total.Over8 > 0)
        {
            Console.WriteLine($"    {total.Over8} strides over 8 voxels (tallest {total.MaxStride}) — more than one full step");
            return false;
        }
        if (total.Walls < 4)
        {
            Console.WriteLine($"    only {total.Walls} sheer walls across eight transects — the land is too tame");
            return false;
        }
        if (total.Gentle < 100)
        {
            Console.WriteLine($"    only {total.Gentle} gentle strides — the gullies are missing and plateaus are islands");
            return false;
        }
        if (total.Smears > 20)
        {
            Console.WriteLine($"    {total.Smears} smeared drops — a cliff is being paid out in instalments again");
            return false;
        }
        // The allowed lone mids grow with the wall count. With 50 walls the bound is 20 + 20 = 40.
        int bound = (int)(0.4 * total.Walls) + 20;
        if (total.LoneMids > bound)
        {
            Console.WriteLine($"    {total.LoneMids} lone boundary mids against {total.Walls} walls (bound {bound}) — the region boundaries are stepping too often");
            return false;
        }
        return true;
    }

    /// <summary>
    /// River banks sampled along fixed rows and across the river network's segments: enough banks,
    /// and no more than one in twenty standing tall over its water.
    /// </summary>
    private static bool RiverBanksStayLow()
    {
        // The counters run across both seeds and are updated through ref by SampleBank, so the
        // thresholds apply to the combined total.
        int pairs = 0;
        int tall = 0;
        foreach (int seed in new[] { 1721463370, 1 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (int row in new[] { -2100, -1200, -300, 0, 900, 1200, 2100, 2400 })
            {
                // Each fixed row is sampled with direction (1, 0), starting from x = -8000. A
                // false result from SampleBank ends the whole test.
                if (!SampleBank(generator, -8000f, row, 1f, 0f, ref pairs, ref tall))
                    return false;
            }
            var network = RiverNetworkCache.Get(generator, WorldRings.Snapshot, generator.NetworkLandform);
            int segments = network.Segments.Length;
            // A seed with no river segments adds only its fixed-row samples.
            if (segments == 0)
                continue;
            // The stride keeps segment samples near 200 per seed. With 1000 segments the stride is
            // 5, and with fewer than 200 every segment is used.
            int stride = Math.Max(1, segments / 200);
            for (int i = 0; i < segments; i += stride)
            {
                RiverSegment segment = network.Segments[i];
                float midX = (segment.AX + segment.BX) / 2f;
                float midZ = (segment.AZ + segment.BZ) / 2f;
                float dx = segment.BX - segment.AX;
                float dz = segment.BZ - segment.AZ;
                // Each segment is sampled at its midpoint, along (-dz, dx) divided by its length,
                // which is the unit direction across the river.
                float length = MathF.Sqrt(dx * dx + dz * dz);
                // Segments shorter than 0.001 have no usable direction and are skipped.
                if (length >= 0.001f && !SampleBank(generator, midX, midZ, -dz / length, dx / length, ref pairs, ref tall))
                    return false;
            }
        }
        if (pairs < 50)
        {
            Console.WriteLine($"    only {pairs} banks sampled");
            return false;
        }
        // More than one tall bank in twenty fails. With 100 banks, 5 tall ones still pass and 6
        // fail.
        if (tall * 20 > pairs)
        {
            Console.WriteLine($"    {tall} of {pairs} banks stand tall over their water");
            return false;
        }
        return true;
    }

    /// <summary>Where the climate biome changes along a row on dry land, the ground steps no more than three voxels.</summary>
    private static bool BiomeBordersStaySmooth()
    {
        foreach (int seed in new[] { Seed, 1, 29694 })
        {
            var generator = new TerrainGenerator(seed);
            foreach (int z in new[] { -1200, 0, 900, 2100 })
            {
                // Each column from -2999 onward is compared with the one before it, starting from
                // x = -3000.
                int lastHeight = generator.NaturalHeight(-3000, z);
                Biome lastBiome = TerrainGenerator.ClimateBiome(generator.GetTemperature(-3000, z), generator.GetHumidity(-3000, z));
                for (int x = -2999; x <= 3000; x++)
                {
                    int height = generator.NaturalHeight(x, z);
                    Biome biome = TerrainGenerator.ClimateBiome(generator.GetTemperature(x, z), generator.GetHumidity(x, z));
                    // Only a biome change between two dry columns is judged. A height step of 4 or
                    // more across that change fails.
                    if (biome != lastBiome && height > 92 && lastHeight > 92 && Math.Abs(height - lastHeight) > 3)
                    {
                        Console.WriteLine($"    seed {seed}: {lastBiome}->{biome} at ({x},{z}) " +
                            $"steps {Math.Abs(height - lastHeight)} voxels ({lastHeight} -> {height})");
                        return false;
                    }
                    lastHeight = height;
                    lastBiome = biome;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Bridges across three seeds: none ends in the water, and none lets the road it carries off the deck.
    /// </summary>
    private static bool BridgesEndOnLand()
    {
        int bridgeCount = 0;
        int wetEnds = 0;
        int offDeck = 0;
        int readAgainst = 0;
        string worst = "";
        foreach (int seed in new[] { 1640623546, 1721463370, Seed })
        {
            var generator = new TerrainGenerator(seed);
            var bridges = new List<BridgeFeature>();
            var roads = new List<RoadFeature>();
            var collected = new List<WorldFeature>();
            for (int row = -3; row <= 3; row++)
            {
                for (int col = -3; col <= 3; col++)
                {
                    // Collects features over a 7 by 7 grid of 1024-voxel tiles, covering -3072 to
                    // 4095 on both axes.
                    generator.Features.Collect(new RectI(col * 1024, row * 1024, col * 1024 + 1023, row * 1024 + 1023), collected);
                    bridges.AddRange(collected.OfType<BridgeFeature>());
                    roads.AddRange(collected.OfType<RoadFeature>());
                }
            }
            // Bridges with the same span ends and deck height are counted once, since the same
            // bridge can appear in the collected lists more than once.
            foreach (var bridge in bridges.DistinctBy(b => (b.Span.Item1, b.Span.Item2, b.DeckY)))
            {
                var (from, to) = bridge.Span;
                float length = Vector2.Distance(from, to);
                // Spans shorter than one voxel are skipped and not counted as bridges.
                if (length < 1f)
                    continue;
                bridgeCount++;
                Vector2 direction = (to - from) / length;
                // Only the two end columns decide whether a bridge ends in water. Their
                // coordinates are truncated to ints.
                if (generator.IsRiver((int)from.X, (int)from.Y) || generator.IsRiver((int)to.X, (int)to.Y))
                {
                    wetEnds++;
                    int wet = 0;
                    int columns = 0;
                    // Walks the span one voxel at a time to count wet columns, and uses the count
                    // only in the printed message.
                    for (float along = 0f; along <= length; along++)
                    {
                        Vector2 at = from + direction * along;
                        columns++;
                        if (generator.IsRiver((int)at.X, (int)at.Y))
                            wet++;
                    }
                    // Only the first wet-ended bridge found is kept as the example.
                    if (worst.Length == 0)
                        worst = $"seed {seed} ({from.X:0},{from.Y:0})->({to.X:0},{to.Y:0}), {length:0} long, {wet} of {columns} columns wet";
                }
                // RoadOnDeck picks the road nearest the deck. It also returns that distance,
                // whether the road leaves the deck, and where it leaves.
                var (road, nearest, leaves, leavesAt) = RoadOnDeck(bridge, roads);
                // A bridge with no road line near its entry is printed as a diagnostic and is not
                // counted against the deck test.
                if (road == null)
                {
                    Console.WriteLine($"      [diag] seed {seed}: the deck ({from.X:0},{from.Y:0})->({to.X:0},{to.Y:0}), {length:0} long, " +
                        $"has no road's line within 8 of its entry (the nearest {nearest:0.0} off) - not read against a road");
                }
                else
                {
                    readAgainst++;
                    if (leaves)
                    {
                        offDeck++;
                        IReadOnlyList<Vector2> line = road.Centreline;
                        Console.WriteLine($"      [diag] seed {seed}: the road nearest the deck ({from.X:0},{from.Y:0})->({to.X:0},{to.Y:0}) " +
                            $"leaves it at ({leavesAt.X:0},{leavesAt.Y:0}); that road runs ({line[0].X:0},{line[0].Y:0})->" +
                            $"({line[line.Count - 1].X:0},{line[line.Count - 1].Y:0}), ramp {road.IsRamp}, nearest approach to the deck's end {nearest:0.0}");
                    }
                }
            }
        }
        Console.WriteLine($"    {bridgeCount} bridges across three seeds: {wetEnds} ending in the " +
            $"water, {offDeck} letting their road off the deck; {readAgainst} read against the road they carry");
        if (worst.Length > 0)
            Console.WriteLine("    worst: " + worst);
        // With fewer than 10 bridges across the three seeds, the test fails whatever the other
        // counts show.
        if (bridgeCount < 10)
        {
            Console.WriteLine("    too few bridges to be saying anything about bridges");
            return false;
        }
        // Passes only if no bridge ends in water and no carried road leaves its deck.
        return wetEnds == 0 && offDeck == 0;
    }
}
