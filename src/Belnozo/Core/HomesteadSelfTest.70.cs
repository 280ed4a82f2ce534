using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Claims = Belnozo.World.Homesteads.HomesteadClaims;

namespace Belnozo.Core;

/// <summary>The claims-everywhere slice: homesteads declare <c>HomesteadRules</c>, the <c>WildScene</c> snapshot judges any square from them (and prices the sealed borders), Wild runs the square's rule set, the seed puts villages in the world on the third placement table, and socials stop at a village's edge.</summary>
internal static partial class HomesteadSelfTest
{
    // ---- a terrain for the wild scene ------------------------------------------

    private static TerrainGenerator UnusedGenerator() => _unused ??= TerrainGenerator.Unplanned(1);

    // ---- insta-settle groundwork (the Instance copies' shared geometry) ----------

    /// <summary>FNV-1a over a site list's little-endian four-byte ints - 14695981039346656037 is the offset basis, so an empty list hashes to the basis.</summary>
    private static ulong HashOfSites((int X, int Z)[] sites)
    {
        var hash = 14695981039346656037UL;            // FNV-1a offset basis
        // Each site adds eight bytes in order X then Z, so swapping a pair's coordinates or
        // reordering the list changes the hash.
        foreach (var (x, z) in sites)
            foreach (var value in new[] { x, z })
                for (var i = 0; i < 4; i++)
                {
                    // Fold in one byte at a time, low byte first, so each int adds its
                    // little-endian bytes; both the XOR and the multiply wrap modulo 2^64.
                    hash = (hash ^ (byte)(value >> (8 * i))) * 1099511628211UL;       // FNV prime
                }
        // An empty array never enters the loop, so this returns the offset basis unchanged.
        return hash;
    }

    /// <summary>
    /// Returns how many checks failed; zero means the dungeon-copy ring matches its recorded hashes
    /// and keep-out behaviour.
    /// </summary>
    private static int WildInstance()
    {
        var failures = 0;
        failures += Check("THE INSTANCE RING IS BYTE-IDENTICAL after the geometry was taken out of the server's InstanceSites: 24 sites for each of 11 seeds x 5 worlds hash to what the server's own class gave before the extraction", () =>
        {
            // Every golden row has to yield exactly 24 sites whose hash equals the stored value;
            // the first mismatch ends the check and reports the seed, edge and radius.
            foreach (var (seed, hasEdge, radius, expected) in InstanceGolden)
            {
                var sites = InstanceRing.Sites(seed, hasEdge, radius);
                // A length check comes first, so a wrong count is reported as a count and not as
                // an unexplained hash mismatch.
                if (sites.Length != 24) return Say($"    {sites.Length} sites");
                if (HashOfSites(sites) != expected) return Say($"    seed {seed} edge {hasEdge} radius {radius}: {HashOfSites(sites):X16}, wanted {expected:X16}");
            }
            // The first three sites on seed 0 sit 2048 apart in Z, and their X falls from 36512 to
            // 36448 to 36256, so they trace an arc rather than a straight line.
            var edge = InstanceRing.Sites(0, hasEdge: true, edgeRadiusVoxels: 40000);
            return edge[0] is (36512, 0) && edge[1] is (36448, 2048) && edge[2] is (36256, 4096) || Say($"    {edge[0]} {edge[1]} {edge[2]}");
        });
        failures += Check("the server's InstanceSites CALLS the shared geometry and keeps its slots (a source pin: the formula is not written twice), and the ground and the near test are the ring's", () =>
        {
            // This reads the server's source file next to the test sources and normalises CRLF to
            // LF so the text pins match on any checkout.
            var server = File.ReadAllText(Path.Combine(SourceRoot(), "..", "Belnozo.Server", "InstanceSites.cs")).Replace("\r\n", "\n");
            // The check fails if the server file lacks the call into InstanceRing.Sites or still
            // holds the multiplier constant.
            if (!server.Contains("InstanceRing.Sites(worldSeed, hasEdge, edgeRadiusVoxels)", StringComparison.Ordinal) || server.Contains("2654435761u", StringComparison.Ordinal))
                return Say("    InstanceSites should take its positions from InstanceRing.Sites and not carry the formula");
            var edge = InstanceRing.Sites(4242, hasEdge: true, edgeRadiusVoxels: 40000);
            // A site's ground is 2048 wide, which is 1024 either side of the site.
            var ground = InstanceRing.Ground(edge[3].X, edge[3].Z);
            // Near is inclusive at 1024 on each axis and false one block past it at 1025, which
            // matches the ground's half-width.
            return Pins(server, ("InstanceRing.Ground(x, z)", "Ground"), ("InstanceRing.Near(_at, x, z)", "Near"), ("_freeAt", "the rest clock stays"), ("RestSeconds", "the rest time stays"))
                   && ground.MaxX - ground.MinX == 2048 && InstanceRing.Near(edge, edge[3].X + 1024, edge[3].Z - 1024) && InstanceRing.Near(edge, edge[3].X + 1025, edge[3].Z) is false
                   || Say("    ground or near wrong");
        });

        // A square on the site's ground is named as an Instance offender, while a square 1025
        // east, just past the ground, is not.
        failures += Check("THE DUNGEON COPIES' GROUND IS A KEEP-OUT with a margin of nothing (online only): a square on a site's ground is 'TOO NEAR THE DUNGEON COPIES', one against it passes; a window that holds no site gets none; the client builds it from the seed and the edge it already has", () =>
        {
            var edge = InstanceRing.Sites(4242, hasEdge: true, edgeRadiusVoxels: 40000);
            var site = edge[0];
            var source = new InstanceRingSource(4242, hasEdge: true, edgeRadiusVoxels: 40000);
            // A 5000-wide window centred on the site, big enough to hold the site's whole 2048
            // ground.
            var window = new RectI(site.X - 2500, site.Z - 2500, site.X + 2500, site.Z + 2500);
            var onGround = WildScene.FromShapes(window, Array.Empty<IWildKeepOut>(), WildBook, null, UnusedGenerator(), new[] { (IWildSource)source }, null);
            var verdict = onGround.Check(new SquareKey(site.X - 100, site.Z - 100));
            var beside = onGround.Check(new SquareKey(site.X + 1025, site.Z - 100));
            // The window from 0 to 3000 holds no site for this seed, so the source must contribute
            // no keep-outs there.
            var far = WildScene.FromShapes(new RectI(0, 0, 3000, 3000), Array.Empty<IWildKeepOut>(), WildBook, null, UnusedGenerator(), new[] { (IWildSource)source }, null);
            return verdict.Nearest is { Kind: OffenderKind.Instance, Words: "TOO NEAR THE DUNGEON COPIES" } && OffenderOf(beside, OffenderKind.Instance) is null
                   && far.KeepOuts.Count == 0 && onGround.KeepOuts.Count >= 1 || Say($"    onGround '{Describe(verdict)}' against '{Describe(beside)}' keep-outs {onGround.KeepOuts.Count}/{far.KeepOuts.Count}");
        });
        return failures;
    }

    /// <summary>The settlement nearest the origin among the generator's cells within <paramref name="cells"/> of it, or none.</summary>
    private static SettlementSite? NearestSite(TerrainGenerator generator, int cells = 4)
    {
        // Stays null when no cell in the square yields a settlement.
        SettlementSite? nearest = null;
        for (var cellZ = -cells; cellZ <= cells; cellZ++)
        {
            for (var cellX = -cells; cellX <= cells; cellX++)
            {
                if (generator.Settlements.In(cellX, cellZ) is not { } found) continue;
                // Distances are squared and compared as long so large coordinates cannot overflow
                // int. The >= test keeps the first settlement found on a tie, scanning rows by Z
                // and then X.
                if (nearest is { } best && (long)found.X * found.X + (long)found.Z * found.Z >= (long)best.X * best.X + (long)best.Z * best.Z) continue;
                nearest = found;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Rounds towards positive infinity onto the 8-block grid, for example 17 becomes 24 and -17
    /// becomes -16.
    /// </summary>
    private static int SnapUp8(double value) => (int)Math.Ceiling(value / 8d) * 8;

    /// <summary>
    /// Rounds towards negative infinity, for example 17 becomes 16 and -17 becomes -24.
    /// </summary>
    private static int SnapDown8(double value) => (int)Math.Floor(value / 8d) * 8;

    private static int WildVillageChecks(TerrainGenerator terrain)
    {
        var failures = 0;
        var rules = WildBook;
        var nearest = NearestSite(terrain);                                                     // the village nearest the origin
        // With no village near the origin, the whole group is recorded as one failure and nothing
        // else runs.
        if (nearest is not { } site) return Check("a village stands within four cells of the origin on the fixture seed", () => false);
        var name = site.Name.ToUpperInvariant();
        var keepOut = WildProviders.KeepOutOf(site);

        failures += Check("A VILLAGE'S BORDER IS ITS CLIFF FOOT, bearing by bearing: a 128-vertex polygon, every vertex as far from the well as VillageGroundFeature.CliffFootToward says; the other dial is the disc of the worst layout (KeepOut less two road cross-sections)", () =>
        {
            // Only a generator that exposes settlement forces can give the layout that the polygon
            // is compared against.
            var forceGround = terrain as ISettlementForceGround ?? throw new InvalidOperationException("the golden terrain carries its forces");
            var layout = forceGround.SettlementFormAt(site.X, site.Z);
            var polygon = new KeepOutShape.Polygon(keepOut.Shape);
            var errors = PolygonVertexErrors(polygon, layout, worst: out var drift);
            // The disc radius is one road cross-section pair smaller per layout step than the
            // worst case, and the worst drift of a vertex from the cliff foot must stay near 1.78.
            return polygon.Vertices.Length == VillageGroundFeature.CliffFootVertices && errors == 0 && keepOut.Radius
                   == (HomesteadRules.WorstCaseVillageRadius(site.Population) - 1) * RoadFeature.StampRadius * 2 && Math.Abs(drift - 1.78d) < 0.01d || Say($"    {polygon.Vertices.Length} vertices, {errors} off, worst drift {drift:F3}, disc {keepOut.Radius} wanted {HomesteadRules.WorstCaseVillageRadius(site.Population) * RoadFeature.StampRadius * 2}");
        });

        var window = new RectI(site.X - 900, site.Z - 900, site.X + 900, site.Z + 900);
        // A 1800-wide window around the well, wide enough for the polygon and the hundred-block
        // margin past it.
        var scene = WildScene.Build(terrain, window, (IReadOnlyList<IWildSource>?)null, rules, 0L);
        var polygonShape = scene.KeepOuts.Where(each => each.Shape is KeepOutShape.Polygon).Select(each => each.Shape).FirstOrDefault();

        failures += Check("THE CLIFF FOOT KEEPS A HUNDRED: east of the village's furthest-east vertex a square a hundred out clears the polygon, one a step (8) nearer is named by the village - 'TOO NEAR <NAME> - n BLOCKS, NEEDS 100' - and is its polygon", () =>
        {
            var vertices = new KeepOutShape.Polygon(keepOut.Shape).Vertices;
            var eastmost = vertices.MaxBy(vertex => vertex.X)!;
            // Snapping the eastmost vertex up to the grid before adding the clearance puts the
            // clear square at least a full hundred blocks past the foot.
            var clear = new SquareKey(SnapUp8(eastmost.X) + FeatureConstants.KeepOutClearanceVoxels, site.Z);
            // One square (8) nearer, so the distance reported is short by exactly 8.
            var beside = new SquareKey(clear.X - VoxelCell.SquareSize, site.Z);
            var verdict = MeritSelfTest.MeritOf(MeritSelfTest.SceneAt(new RectI(site.X - 176, site.Z - 24, site.X + 464, site.Z + 24), new[] { site }, WildBook, UnusedGenerator()), clear, Claims.It, (_, _) => true);
            var nearer = beside.Nearest;
            var rim = WildScene.FromShapes(new RectI(beside.X - 200, beside.Z, clear.X + 200, beside.Z),
                System.Linq.Enumerable.Concat<IWildKeepOut>(new[] { keepOut with { Shape = new KeepOutShape.Polygon(keepOut.Shape) } }, WildScene.HomesteadKeepOuts(Array.Empty<IWildMerit>(), WildBook)).ToArray(),
                WildBook, null, UnusedGenerator(), Array.Empty<IWildSource>());
            // Every square from beside out to clear in steps of 8 along the village's Z row. All
            // of them must lie inside the border test, using a half-square tolerance, and still
            // score positively in the rim scene.
            var squares = new[] { beside }.Concat(Enumerable.Range(0, (clear.X - beside.X) / VoxelCell.SquareSize).Select(step => new SquareKey(clear.X - step * VoxelCell.SquareSize, site.Z))).ToArray();
            return !verdict.DoesFit && nearer is { Kind: OffenderKind.Homestead, Name: var n, Metres: 8, Target: var t } && n == name && t == VillageRules.ClearanceBlocks * VoxelCell.SquareSize && t == HomesteadRules.VillageKeepOutWidth
                   && rim.KeepOuts.Any(each => each.Offender(beside) is { Kind: OffenderKind.Homestead } again && again == keepOut.Offender(beside))
                   && squares.All(each => HomesteadClaims.WithinVillageBorder(each, site.X, site.Z, VillageRules.ClearanceBlocks * VoxelCell.SquareSize - VoxelCell.SquareSize / 2)) && squares.Min(each => MeritSelfTest.MeritOf(rim, each, Claims.It, (_, _) => true)) > 0 || Say($"    beside '{Describe(verdict)}' nearer '{Describe(nearer)}' rim window {squares.Min(each => MeritSelfTest.MeritOf(rim, each, Claims.It, (_, _) => true))}");
        });

        failures += Check("THE BALLOON STATION is a disc of 8 round the pilot's spot, a hundred off like the village", () =>
        {
            var station = FeatureConstants.DefaultBalloonStation;
            var verdict = MeritSelfTest.MeritOf(MeritSelfTest.SceneAt(WindowFor(station.X >> VoxelCell.SquareBits, station.Z >> VoxelCell.SquareBits, 20, edge: 2), new[] { new SquareKey(station.X - FeatureConstants.KeepOutClearanceVoxels, station.Z) }, WildBook, UnusedGenerator()), new SquareKey(station.X - FeatureConstants.KeepOutClearanceVoxels, station.Z), Claims.It, (_, _) => true);
            return !verdict.DoesFit && verdict.Nearest is { Kind: OffenderKind.BalloonStation, Metres: 8 } || Say($"    station '{Describe(verdict)}'");
        });

        failures += Check("THE VILLAGE'S WORKS PAST ITS FOOT keep a hundred too: a board standing between the cliff foot and the keep-out is the village's (its name, a rectangle); the village's own plaza and ground are the polygon's and add nothing; a plaza that belongs to no village is DEFAULT DENY", () =>
        {
            var vertices = new KeepOutShape.Polygon(keepOut.Shape).Vertices;
            var eastmost = vertices.MaxBy(vertex => vertex.X)!;
            return System.Linq.Enumerable.Range(0, vertices.Length).All(index =>
            {
                var vertex = vertices[index];
                var eastward = vertex.X == eastmost.X;
                var eightSquares = index < 8;
                var straightCrossStretch = index == 0;
                var footprint = (eastward, eightSquares, straightCrossStretch) switch
                {
                    (true, true, _) => HomesteadRules.EightSquareFootprintWidth,
                    (true, _, true) => HomesteadRules.StraightCrossSectionFootprintWidth,
                    (true, _, _) => HomesteadRules.CrossSectionFootprintWidth,
                    _ when vertex.X > 0 != vertex.Z > 0 => 4,
                    _ => 7,
                };
                // East vertices test a magistrate's office footprint. The others use a standard
                // expansion placed west and south of the well.
                var island = eastward ? new BuildingIsland(new SquareKey(0, -1), MagistratesOffice.Footprint) : new BuildingIsland(new SquareKey((site.X - 7 * HomesteadRules.FootprintWidth) >> VoxelCell.SquareBits, (site.Z - 2 * HomesteadRules.FootprintWidth) >> VoxelCell.SquareBits), BuildingExpansion.Standard);
                var townHall = eastward ? new WorldFeature(site with { Kind = FeatureConstants.WellKind, Layout = 0, X = site.X - 5 * VoxelCell.SquareSize, Z = site.Z }, null, 0, null, FeatureConstants.MagistratesOfficeKind, FootprintLandingsOf(island)) : new WorldFeature(site, null, 0, null, FeatureConstants.TownHallKind, FootprintLandingsOf(island));
                var extra = eastward switch
                {
                    true when eightSquares => new[] { WildScene.WorksOf(new WorldFeature(site, null, 0))[3] },
                    true when straightCrossStretch => WildScene.WorksOf(new WorldFeature(new SettlementSite(vertex.X / 32, vertex.Z / 32, 1), null, 0)),
                    true => new[] { townHall },
                    false => WildScene.WorksOf(new WorldFeature(new SettlementSite(vertex.X / 32, vertex.Z / 32, 1), null, 0)),
                };
                // The first eight vertices carry a shaft on the eight-square footprint. The choice
                // of layout 1 or 2 is taken modulo the site's layout count, so it stays in range.
                var over = eightSquares ? new[] { new WorldFeature(site, null, (eastward ? 1 : 2) % site.Layouts, null, FeatureConstants.ShaftKind, FootprintLandingsOf(new BuildingIsland(new SquareKey(site.X >> VoxelCell.SquareBits, site.Z >> VoxelCell.SquareBits), HomesteadRules.EightSquareFootprint))) }
                              : straightCrossStretch ? WildScene.HistoryFeatures(site, new[] { new WorldFeature(site, null, 0) })
                              : (eastward ? new[] { new WorldFeature(site, null, 2, null, FeatureConstants.ShaftKind, FootprintLandingsOf(new BuildingIsland(new SquareKey(vertex.X >> VoxelCell.SquareBits, (vertex.Z - 4 * HomesteadRules.FootprintWidth) >> VoxelCell.SquareBits), HomesteadRules.CrossSectionFootprint))) }
                              : vertex.X > 0 != vertex.Z > 0
                                ? new[] { new WorldFeature(site, null, 0, null, FeatureConstants.TownHallKind, FootprintLandingsOf(new BuildingIsland(new SquareKey((site.X - (footprint + 2) * HomesteadRules.FootprintWidth) >> VoxelCell.SquareBits, (site.Z - 2 * HomesteadRules.FootprintWidth) >> VoxelCell.SquareBits), HomesteadRules.EightSquareFootprint))) }
                                : WildScene.HistoryFeatures(site, new[] { new WorldFeature(site, null, 0), new WorldFeature(site with { Kind = FeatureConstants.WellKind, Layout = 0, X = 0, Z = 0 }, null, 0, null, FeatureConstants.TownHallKind) }));
                var claims = HomesteadClaims.GroundOf(new[] { site }, System.Linq.Enumerable.Concat(over, extra));
                // The window runs east only up to vertex.X - 1 and spans footprint widths in Z
                // either side of the well row.
                var world = WildScene.FromShapes(new RectI(vertex.X - footprint * HomesteadRules.FootprintWidth, site.Z - footprint * HomesteadRules.FootprintWidth, vertex.X - 1, site.Z + footprint * HomesteadRules.FootprintWidth - 1),
                    System.Linq.Enumerable.Concat<IWildKeepOut>(new[] { keepOut with { Shape = new KeepOutShape.Polygon(keepOut.Shape) } }, WildScene.HomesteadKeepOuts(claims, WildBook)).ToArray(), WildBook, null, UnusedGenerator(), Array.Empty<IWildSource>(), announce: false);
                if (eightSquares)
                {
                    var lower = MeritSelfTest.MeritOf(world, new SquareKey((vertex.X - 2 * HomesteadRules.FootprintWidth + 8) >> VoxelCell.SquareBits, (site.Z - HomesteadRules.FootprintWidth + 8) >> VoxelCell.SquareBits), Claims.It, (_, _) => true);
                    var squares = Enumerable.Range(-4, 12).SelectMany(northSouth => Enumerable.Range(-2, 12).Select(eastWest => (northSouth, eastWest))).ToArray();
                    var buildings = squares.Count(each => MeritSelfTest.MeritOf(world, new SquareKey((vertex.X - 4 * HomesteadRules.FootprintWidth + each.eastWest * HomesteadRules.FootprintWidth + 8) >> VoxelCell.SquareBits, (site.Z - 2 * HomesteadRules.FootprintWidth + each.northSouth * HomesteadRules.FootprintWidth + 8) >> VoxelCell.SquareBits), Claims.It, (_, _) => true) >= 0);
                    // The square two footprints in scores -3, and exactly 12 of the 144 grid
                    // squares score zero or more.
                    return lower == -3 && buildings == 12;
                }
                if (straightCrossStretch)
                {
                    var offenders = Enumerable.Range(0, 5).Select(each => new SquareKey(vertex.X - 5 + each, site.Z)).Select(each => world.Check(each).Nearest?.Kind).ToArray();
                    return offenders.All(each => each == OffenderKind.Homestead);
                }
                var court = (vertex.X - 4 * HomesteadRules.FootprintWidth + 8) >> VoxelCell.SquareBits;
                // The span from the court row down to the nearest claim-radius boundary below it,
                // counted in squares. The mask rounds down only because MinimumHouseClaimRadius is
                // a power of two.
                var width = (vertex.Z - 3 * HomesteadRules.FootprintWidth + 8 - ((vertex.Z - 2 * HomesteadRules.FootprintWidth + 8) & ~(HomesteadRules.MinimumHouseClaimRadius - 1))) / VoxelCell.SquareSize;
                var near = Enumerable.Range(0, width).Select(each => new SquareKey(court, ((vertex.Z - 2 * HomesteadRules.FootprintWidth + 8) & ~(HomesteadRules.MinimumHouseClaimRadius - 1)) + each * VoxelCell.SquareSize)).Min(each => MeritSelfTest.MeritOf(world, each, Claims.It, (_, _) => true));
                return width == HomesteadRules.CrossSectionFootprintWidth / VoxelCell.SquareSize && near < 0;
            }) || Say("    a vertex's works diverge");
        });

        failures += Check("THE OTHER DIAL: with the border set to the worst layout the village is a disc round its well and the polygon is gone", () =>
        {
            // Layout 0 stands for the worst case, so the keep-out becomes a disc and not the
            // polygon.
            var worstSite = new SettlementSite(site.X / VoxelCell.SquareSize, site.Z / VoxelCell.SquareSize, 0, site.Name);
            var worstKeepOut = WildProviders.KeepOutOf(worstSite);
            // The probe square lies half a square inside the disc's rim, so it is named by the
            // village at a distance of exactly one square.
            var worst = MeritSelfTest.MeritOf(MeritSelfTest.SceneAt(WindowFor(worstSite.X >> VoxelCell.SquareBits, worstSite.Z >> VoxelCell.SquareBits, 20, edge: 2),
                    new[] { new SquareKey((worstSite.X + worstKeepOut.Radius - VoxelCell.SquareSize / 2) >> VoxelCell.SquareBits, worstSite.Z >> VoxelCell.SquareBits) }, WildBook, UnusedGenerator()),
                new SquareKey((worstSite.X + worstKeepOut.Radius - VoxelCell.SquareSize / 2) >> VoxelCell.SquareBits, worstSite.Z >> VoxelCell.SquareBits), Claims.It, (_, _) => true);
            var cornerSite = new SettlementSite(HomesteadRules.FeatureSeed % 997 - 498, HomesteadRules.FeatureSeed % 991 - 495, 1);
            var cornerScene = MeritSelfTest.SceneAt(new RectI(0, 0, HomesteadRules.CrossSectionFootprintWidth - 1, HomesteadRules.MinimumHouseClaimSpan - 1), new[] { cornerSite }, WildBook, UnusedGenerator());
            var nearCorner = new SquareKey(0, 0);
            var farCorner = new SquareKey(-HomesteadRules.CrossSectionFootprintWidth - VoxelCell.SquareSize, 0);
            // Scores rise by one for each footprint step away from the corner village: -3 at the
            // corner, -2 and -1 one and two steps out, and 1 one cross-section past it.
            return !worst.DoesFit && worst.Nearest is { Kind: OffenderKind.Homestead, Name: var n, Metres: VoxelCell.SquareSize } && n == worstSite.Name.ToUpperInvariant()
                   && System.Linq.Enumerable.Range(1, 2).All(step => System.Linq.Enumerable.Range(0, MeritSelfTest.DeadHousePaddedBlocks / VoxelCell.SquareSize).All(offset => MeritSelfTest.MeritOf(cornerScene, new SquareKey(-step * HomesteadRules.FootprintWidth, (cornerSite.Z + (MeritSelfTest.DeadHousePaddedBlocks / VoxelCell.SquareSize - 1 - offset) * VoxelCell.SquareSize) & ~(VoxelCell.SquareSize - 1)), Claims.It, (_, _) => true) == -(3 - step))) && MeritSelfTest.MeritOf(cornerScene, nearCorner, Claims.It, (_, _) => true) == -3
                   && MeritSelfTest.MeritOf(cornerScene, farCorner, Claims.It, (_, _) => true) == 1 || Say($"    worst '{Describe(worst)}' nearCorner {MeritSelfTest.MeritOf(cornerScene, nearCorner, Claims.It, (_, _) => true)} farCorner {MeritSelfTest.MeritOf(cornerScene, farCorner, Claims.It, (_, _) => true)}");
        });
        return failures;
    }
}
