using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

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
        var border = WildProviders.VillageBorder(site, VillageBorderMode.CliffFoot);

        failures += Check("A VILLAGE'S BORDER IS ITS CLIFF FOOT, bearing by bearing: a 128-vertex polygon, every vertex as far from the well as VillageGroundFeature.CliffFootToward says; the other dial is the disc of the worst layout (KeepOut less two road cross-sections)", () =>
        {
            // Each vertex is measured from the well on its own bearing: its distance must be the
            // cliff foot the ground gives toward it, and the bearings must step evenly round from
            // due east. The worst drift of a vertex from the foot is reported.
            var errors = 0;
            var drift = 0d;
            for (var index = 0; index < border.Points.Count; index++)
            {
                float dx = border.Points[index].X - site.X, dz = border.Points[index].Y - site.Z;
                var off = Math.Abs(Math.Sqrt((double)dx * dx + (double)dz * dz) - VillageGroundFeature.CliffFootToward(site, dx, dz));
                var bearing = Math.Atan2(dz, dx);
                var turn = Math.Abs(Math.IEEERemainder(bearing - index * 2 * Math.PI / border.Points.Count, 2 * Math.PI));
                drift = Math.Max(drift, off);
                if (off > 0.05d || turn > 1e-3d) errors++;
            }
            // The worst-layout disc is centred on the well and never falls inside the site's own
            // radius.
            var disc = WildProviders.VillageBorder(site, VillageBorderMode.WorstLayout);
            var radius = Math.Max(site.Radius, keepOut - VillageFootprint.KeepOutMargin);
            return border.Type == KeepOutKind.Polygon && border.Points.Count == WildProviders.PolygonVertices && border.Points.Count == 128 && errors == 0
                   && disc.Type == KeepOutKind.Disc && disc.CentreX == site.X && disc.CentreZ == site.Z && Math.Abs(disc.Radius - radius) < 1e-4d
                   || Say($"    {border.Type} of {border.Points.Count} vertices, {errors} off, worst drift {drift:F3}, disc {disc.Type} {disc.Radius:F2} wanted {radius:F2}");
        });

        var window = new RectI(site.X - 900, site.Z - 900, site.X + 900, site.Z + 900);
        // A 1800-wide window around the well, wide enough for the polygon and the hundred-block
        // margin past it.
        var scene = WildScene.Build(terrain, window, (IReadOnlyList<IWildSource>?)null, rules, 0L);
        var polygonShape = scene.KeepOuts.Where(each => each.Shape.Type == KeepOutKind.Polygon && each.Label == name).Select(each => each.Shape).FirstOrDefault();

        failures += Check("THE CLIFF FOOT KEEPS A HUNDRED: east of the village's furthest-east vertex a square a hundred out clears the polygon, one a step (8) nearer is named by the village - 'TOO NEAR <NAME> - n BLOCKS, NEEDS 100' - and is its polygon", () =>
        {
            if (polygonShape is null) return Say($"    the scene holds no polygon named {name}");
            var eastmost = polygonShape.Points.MaxBy(vertex => vertex.X);
            // The squares straddle the vertex's row, so the vertex is the polygon's nearest point
            // to them. Snapping the vertex up to the grid before adding the margin puts the clear
            // square at least a full hundred blocks past the foot.
            var row = SnapDown8(eastmost.Y) - rules.Span / 2;
            var clear = new SquareKey(SnapUp8(eastmost.X) + rules.VillageMarginVoxels, row);
            // One square step (8) nearer, so the gap falls short of the hundred by less than a step.
            var beside = new SquareKey(clear.MinX - rules.Snap, row);
            var verdict = scene.Check(clear);
            var nearer = scene.Check(beside).Offenders.FirstOrDefault(each => each.Shape == polygonShape);
            var gap = SquareGeometry.Reported(beside.MinX - (double)eastmost.X);
            return polygonShape.Points.SequenceEqual(border.Points) && !verdict.Offenders.Any(each => each.Shape == polygonShape)
                   && nearer is { Kind: OffenderKind.Village, Needed: 100 } && nearer.Label == name && nearer.Gap == gap && nearer.Words == $"TOO NEAR {name} - {gap} BLOCKS, NEEDS 100"
                   || Say($"    clear '{Describe(verdict)}' beside '{nearer?.Words ?? "nothing"}', wanted a gap of {gap}");
        });

        failures += Check("THE BALLOON STATION is a disc of 8 round the pilot's spot, a hundred off like the village", () =>
        {
            var station = Belnozo.Entities.TravelKeeper.StationAt(terrain, site);
            var disc = scene.KeepOuts.FirstOrDefault(each => each.Label == name && each.Shape.Type == KeepOutKind.Disc);
            if (disc is null) return Say($"    the scene holds no station named {name}");
            // The squares lie west of the station on its row, alone with its disc: the far one
            // ends a hundred past the rim and clears it, the near one a step (8) nearer is named.
            var lone = Pure([disc], window: new RectI((int)station.X - 1000, (int)station.Z - 1000, (int)station.X + 1000, (int)station.Z + 1000));
            var row = SnapDown8(station.Z) - rules.Span / 2;
            var far = new SquareKey(SnapDown8(station.X - WildProviders.StationRadius - rules.VillageMarginVoxels) - rules.Span, row);
            var near = new SquareKey(far.MinX + rules.Snap, row);
            var verdict = lone.Check(near);
            var gap = SquareGeometry.Reported(station.X - (double)(near.MinX + rules.Span) - WildProviders.StationRadius);
            return disc is { Kind: OffenderKind.Village, Margin: 100 } && disc.Shape.CentreX == station.X && disc.Shape.CentreZ == station.Z && disc.Shape.Radius == WildProviders.StationRadius
                   && lone.Check(far).Ok && verdict.Nearest is { Kind: OffenderKind.Village, Needed: 100 } named && named.Label == name && named.Gap == gap
                   || Say($"    station at ({station.X:F1}, {station.Z:F1}) radius {disc.Shape.Radius}: near '{Describe(verdict)}', far '{Describe(lone.Check(far))}'");
        });

        failures += Check("THE VILLAGE'S WORKS PAST ITS FOOT keep a hundred too: a board standing between the cliff foot and the keep-out is the village's (its name, a rectangle); the village's own plaza and ground are the polygon's and add nothing; a plaza that belongs to no village is DEFAULT DENY", () =>
        {
            // The board stands due east, halfway from the cliff foot to the keep-out's rim: past
            // the polygon, still in the village.
            var foot = VillageGroundFeature.CliffFootToward(site, 1, 0);
            var board = new TownBoardFeature(site.Name, site.X, site.Z, site.X + (int)((foot + keepOut) / 2), site.Z, site.GroundY);
            var style = BuildStyle.ForBiome(site.Biome);
            // The stray plaza's own site lies twenty thousand blocks off, in no village the list
            // holds.
            var stray = new PlazaFeature(site with { X = site.X + 20000, Z = site.Z + 20000 }, 20, style, terrain);
            var works = new List<IWildKeepOut>();
            WildProviders.Features(new WorldFeature[] { board, new PlazaFeature(site, 20, style, terrain), new VillageGroundFeature(site, terrain), stray }, new[] { site }, rules, works);
            var own = works.Where(each => each.Label == name).ToArray();
            var deny = works.Where(each => each.Kind == OffenderKind.Unknown).ToArray();
            // East of the board on its row, alone with the village's keep-outs: the square a
            // hundred off its column clears it, the one a step (8) nearer is the village's.
            var row = SnapDown8(board.Z) - rules.Span / 2;
            var clear = new SquareKey(SnapUp8(board.X + 1) + rules.VillageMarginVoxels, row);
            var beside = new SquareKey(clear.MinX - rules.Snap, row);
            var lone = Pure(own, window: new RectI(board.X - 1000, board.Z - 1000, board.X + 1000, board.Z + 1000));
            var named = OffenderOf(lone.Check(beside), OffenderKind.Village);
            return foot < keepOut && works.Count == 2 && own.Length == 1 && own[0] is { Kind: OffenderKind.Village, Margin: 100 } && own[0].Shape.Type == KeepOutKind.Rect
                   && deny.Length == 1 && deny[0].Margin == rules.UnknownMarginVoxels && deny[0].Shape.Bounds == SquareBox.OfRect(stray.Bounds)
                   && lone.Check(clear).Ok && named is { Needed: 100 } && named.Label == name && named.Gap == SquareGeometry.Reported(beside.MinX - (board.X + 1d))
                   || Say($"    foot {foot:F1} keep-out {keepOut:F1}: {works.Count} keep-outs ({string.Join(", ", works.Select(each => $"{each.Kind} {each.Label}"))}), beside '{Describe(lone.Check(beside))}'");
        });

        failures += Check("THE OTHER DIAL: with the border set to the worst layout the village is a disc round its well and the polygon is gone", () =>
        {
            // WorstLayout stands for the worst case, so the keep-out becomes a disc and not the
            // polygon.
            var worstScene = WildScene.Build(terrain, window, (IReadOnlyList<IWildSource>?)null, rules with { VillageBorder = VillageBorderMode.WorstLayout }, 0L);
            var radius = Math.Max(site.Radius, keepOut - VillageFootprint.KeepOutMargin);
            var wells = worstScene.KeepOuts.Where(each => each.Label == name && each.Shape.Type == KeepOutKind.Disc && each.Shape.CentreX == site.X && each.Shape.CentreZ == site.Z).ToArray();
            // The probe square's west edge lies half a step inside the disc's rim on the well's
            // row, so the village names it at a gap of nothing.
            var probe = new SquareKey(SnapDown8(site.X + radius - rules.Snap / 2), SnapDown8(site.Z) - rules.Span / 2);
            var worst = worstScene.Check(probe).Offenders.FirstOrDefault(each => wells.Length == 1 && each.Shape == wells[0].Shape);
            return wells.Length == 1 && Math.Abs(wells[0].Shape.Radius - radius) < 1e-4d && !worstScene.KeepOuts.Any(each => each.Label == name && each.Shape.Type == KeepOutKind.Polygon)
                   && worst is { Kind: OffenderKind.Village, Gap: 0 } && worst.Label == name
                   || Say($"    {wells.Length} discs round the well, radius wanted {radius:F2}; probe '{Describe(worstScene.Check(probe))}'");
        });
        return failures;
    }
}
