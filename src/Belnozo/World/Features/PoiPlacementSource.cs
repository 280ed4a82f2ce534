using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Farlands;

namespace Belnozo.World.Features;

/// <summary>
/// Plans POIs into world cells. It covers the wild draw over a cell's open ground, the POIs
/// beside bridges, and the sky and island places of the farlands. It also covers the placements
/// that a test or a story asks for.
/// </summary>
public sealed partial class PoiPlacementSource : IFeatureSource
{
    public int StreamId => 0x0901;

    readonly SettlementSites settlements;
    readonly ITerrainSampler terrain;
    readonly RoadSource roads;

    public PoiPlacementSource(SettlementSites settlements, ITerrainSampler terrain,
        RoadSource roads)
    {
        this.settlements = settlements;
        this.terrain = terrain;
        this.roads = roads;
    }

    // one catalogue, read at first use (see Pois): the placer and a POI test chamber must
    // agree about which blueprints exist, and every grid cell asks for one.
    private static readonly object PoiGate = new();
    static PoiDatabase? _pois;

    /// <summary>
    /// Use a specific blueprint catalogue, such as a test's edited copy, instead of the
    /// shipped one. Call it before the world is started, because planned cells read the
    /// catalogue once.
    /// </summary>
    public static void UseOverride(PoiDatabase pois)
    {
        lock (PoiGate)
            System.Threading.Volatile.Write(ref _pois, pois);
    }

    // a sky POI's claim is its bounds widened by this margin. It must not overlap anything
    // planned before it, and it is refused when wider than SkyClaimMax.
    const int SkyClaimMargin = 8;
    private const int SkyClaimMax = 200;
    const int BuildingApron = 6;

    const float PackClearance = 4f;
    const float PieceClearance = 3f;

    // a POI keeps its claim plus this distance clear of any road.
    const int RoadKeepOut = 64;

    private const int PoisPerCell = 2;
    const int PoiAttempts = 52;

    // added to a blueprint's reach to give the claim it keeps clear of others.
    const int TaperPad = 24;

    // a ring sample whose ground the POI moves by more than this counts as rough.
    private const int RoughCutFill = 12;
    const int MaxRoughSamples = 0;

    // the flatness test samples this many rings around the site, with this many points each.
    const int FlatnessRings = 4;
    const int FlatnessPointsPerRing = 8;

    public void Plan(PlanContext context, List<WorldFeature> into)
    {
        // a POI that a test has chosen for this cell is placed there on its own. The
        // ordinary draw below takes the cell only when the test has chosen none for it.
        var forced = false;
        (int X, int Z, string Blueprint)[] manual;
        // The list is copied under its lock so that a test adding to it mid-plan cannot break the
        // loop below.
        lock (Manual)
            manual = Manual.ToArray();
        foreach (var (px, pz, id) in manual)
        {
            if (FeaturePlanner.CellOf(px) != context.CellX ||
                FeaturePlanner.CellOf(pz) != context.CellZ)
                continue;
            forced = true;
            // A blueprint id the catalogue lacks still marks the cell as forced, so the cell then
            // plans nothing at all.
            var blueprint = Pois.Find(id);
            if (blueprint != null)
                PlanSite(blueprint, px, pz, into);
        }
        if (forced)
            return;

        // a cell whose centre lies beyond the inhabited radius draws nothing.
        if (WorldRings.Beyond(context.CellX * 1024 + 512,
                context.CellZ * 1024 + 512))
            return;

        // the spaces already claimed in this cell, which the draws below keep clear of.
        var placedHere = new List<(int X, int Z, int Reach)>();
        PlanBesideBridges(context, into, placedHere);

        // how often this cell draws, how many POIs it wants and how many attempts it may
        // spend, all from the dials of the cell's biome.
        var appetite = Appetite(Pois, terrain.NaturalBiome(
            context.CellX * 1024 + 512,
            context.CellZ * 1024 + 512));
        var draws = appetite.Draws;
        var want = appetite.Want;
        var tries = appetite.Tries;
        var made = 0;
        List<(int X, int Z)>? rideout = null;
        for (var attempt = 0; attempt < tries && made < want; attempt++)
        {
            var (x, z) = context.PointInCell(260);
            // With a Draws value below one, each attempt is kept only when a roll keyed by the
            // point falls under Draws times 1000. At Draws 0.4, rolls 0 to 399 pass and the rest
            // skip. The roll depends only on the point, so a replan makes the same choice.
            if (draws < 1f &&
                new StructureRandom((ulong)(x * 6971 ^ z * 55291) | 1UL).Next(1000) >=
                (int)(draws * 1000f))
                continue;
            // a site on the far ground is offered to the sky places below.
            if (FarlandsRefuses(terrain, x, z))
                (rideout ??= new()).Add((x, z));
            var biome = terrain.NaturalBiome(x, z);
            if (biome == Biome.Ocean)
                continue;
            var blueprint = ChoosePoi(Pois, x, z, biome);
            if (blueprint == null || !context.IsBuildable(x, z, blueprint.Footing, BuildingApron))
                continue;

            // nothing of a POI's claim may come within reach of a settlement in this cell or a
            // neighbouring one, or within reach of a road.
            var reach = blueprint.Reach() + TaperPad;
            var blocked = false;
            for (var dz = -1; dz <= 1 && !blocked; dz++)
            {
                for (var dx = -1; dx <= 1 && !blocked; dx++)
                {
                    // With a claim of 54, any settlement centre within 176 + 54 + 20 = 250 cells
                    // blocks the site. The squared distance is compared, which avoids a square
                    // root, and the float casts keep the square from overflowing an int.
                    if (settlements.In(context.CellX + dx, context.CellZ + dz) is
                        { } settlement &&
                        (settlement.X - x) * (float)(settlement.X - x) +
                        (settlement.Z - z) * (float)(settlement.Z - z) <=
                        (176 + reach + 20f) *
                        (176 + reach + 20f))
                        blocked = true;
                }
            }
            // The road is kept back by the claim plus RoadKeepOut, so a claim of 54 needs 118
            // clear cells.
            if (!blocked && RoadNearby(x, z, reach + RoadKeepOut))
                blocked = true;

            // nor may it come within reach of the claims already placed in this cell.
            foreach (var (ex, ez, exReach) in placedHere)
            {
                var dx = ex - x;
                var dz = ez - z;
                var reachFar = exReach + reach + 20f;
                // Two claims of 54 and 40 must have centres more than 114 apart.
                if (dx * (float)dx + dz * (float)dz <= reachFar * reachFar)
                {
                    blocked = true;
                    break;
                }
            }
            if (blocked)
                continue;

            // no part of the POI may stand in or over water.
            if (ContentInWater(context, blueprint, x, z))
                continue;
            if (ContentOnTheSea(context, blueprint, x, z))
                continue;
            // only a POI sitting clear of the water is built. One that is not built still
            // holds its claim.
            int padY = terrain.NaturalHeight(x, z);

            PoiFeature? poi = null;
            // Ground at or below SeaLevel + 1 builds nothing, but the claim below is still
            // recorded, so later attempts keep clear of this spot.
            if (padY > terrain.SeaLevel + 1)
            {
                poi = new PoiFeature(blueprint, x, z, padY, terrain);
                // A rough site is skipped before its claim is recorded, which leaves its ground
                // free for later attempts.
                if (!ReachIsFlatEnough(poi, terrain, x, z, blueprint.Reach()))
                    continue;
            }
            placedHere.Add((x, z, reach));
            // On the far ground the claim stays while the building is dropped. The attempt still
            // counts towards Want.
            if (poi != null && FarlandsRefuses(terrain, x, z))
                poi = null;
            if (poi != null)
            {
                var before = into.Count;
                PlanSite(blueprint, x, z, into, built: poi);
                // every feature planned for this site records the wild POI it belongs to.
                var wild = new WildPoiSite(x, z, reach);
                // Only the features PlanSite added are tagged. PlanSite may add nothing when the
                // pad is too low.
                for (var i = before; i < into.Count; i++)
                    into[i].WildPoi = wild;
            }
            // The count goes up even when nothing was built, so claimed but unbuilt sites use up
            // the cell's Want.
            made++;
        }

        if (rideout != null)
            PlanSkyPlaces(context, into, rideout);
        // The island place runs on every cell, whether or not the wild draw made anything.
        PlanIslandPlace(context, into);
    }

    // an island of this cell that is occupied by a POI gets that POI. It stands on the
    // island's own seat and ground. An island whose blueprint reports a problem stays bare.
    void PlanIslandPlace(PlanContext context, List<WorldFeature> into)
    {
        // The cell must be occupied by a POI with a blueprint, and that blueprint must report no
        // island problem.
        if (terrain.FarlandsIslandAt(context.CellX, context.CellZ) is not
                { Occupant: IslandOccupant.Poi, Place: { } blueprint } island ||
            blueprint.IslandProblem() != null)
            return;
        var seat = new IslandSeat(island, terrain);
        int x = island.CentreX, z = island.CentreZ;
        var before = into.Count;
        // The island seat supplies both the pad height and the ground, not the natural terrain.
        PlanSite(blueprint, x, z, into,
            built: new PoiFeature(blueprint, x, z, seat.PadY, seat.Ground), seat: seat);
        var wild = new WildPoiSite(x, z, blueprint.Reach() + TaperPad);
        for (var i = before; i < into.Count; i++)
            into[i].WildPoi = wild;
    }

    // at most one sky POI per cell, drawn from the sites that the wild draw left to the far
    // ground. Each site is tried in order until one stands.
    void PlanSkyPlaces(PlanContext context, List<WorldFeature> into, List<(int X, int Z)> points)
    {
        var db = Pois;
        // If the catalogue has no sky blueprints, there is nothing to choose from, so the site
        // list is skipped.
        if (!db.Sky.Any())
            return;

        var placed = 0;
        foreach (var (x, z) in points)
        {
            // one POI per plan span
            if (placed >= 1)
                break;

            var biome = terrain.NaturalBiome(x, z);
            if (biome == Biome.Ocean)
                continue;
            var blueprint = ChoosePoi(db, x, z, biome, PoiStanding.Sky);
            if (blueprint == null || !context.IsBuildable(x, z, blueprint.Footing, BuildingApron))
                continue;
            // the far ground must carry a site around the centre before anything is built.
            if (!terrain.FarlandsSkySite(x - SkyClaimMargin, z - SkyClaimMargin,
                                    x + SkyClaimMargin, z + SkyClaimMargin).Stands)
                continue;

            var reach = blueprint.Reach() + TaperPad;

            // keep clear of settlements and roads, as the wild draw does.
            var blocked = false;
            for (var dz = -1; dz <= 1 && !blocked; dz++)
            {
                for (var dx = -1; dx <= 1 && !blocked; dx++)
                {
                    if (settlements.In(context.CellX + dx, context.CellZ + dz) is
                        { } settlement &&
                        (settlement.X - x) * (float)(settlement.X - x) +
                        (settlement.Z - z) * (float)(settlement.Z - z) <=
                        (176 + reach + 20f) *
                        (176 + reach + 20f))
                        blocked = true;
                }
            }
            if (!blocked && RoadNearby(x, z, reach + RoadKeepOut))
                blocked = true;
            if (blocked)
                continue;

            var level = terrain.NaturalHeight(x, z);
            if (level <= terrain.SeaLevel + 1)
                continue;

            // the claim is the POI's bounds plus a margin. It must not be too large or overlap
            // anything already planned, and the far ground must carry all of it.
            var poi = new PoiFeature(blueprint, x, z, level, terrain);
            var claim = poi.Bounds.Expanded(SkyClaimMargin);
            // With the 8-cell margin on each side, bounds wider than 184 cells push the claim past
            // 200 and the site is refused.
            if (claim.MaxX - claim.MinX > SkyClaimMax || claim.MaxZ - claim.MinZ > SkyClaimMax)
                continue;
            // The claim is checked against everything planned so far in this cell, including
            // features this source did not plan.
            if (into.Any(f => f.Bounds.Overlaps(claim)))
                continue;
            if (!terrain.FarlandsSkySite(claim.MinX, claim.MinZ, claim.MaxX, claim.MaxZ).Stands)
                continue;
            if (!ReachIsFlatEnough(poi, terrain, x, z, blueprint.Reach()))
                continue;

            var before = into.Count;
            PlanSite(blueprint, x, z, into, built: poi);
            var wild = new WildPoiSite(x, z, reach);
            for (var i = before; i < into.Count; i++)
                into[i].WildPoi = wild;
            placed++;
        }
    }

    // a site far out on the far ground carries no wild POI.
    internal static bool FarlandsRefuses(ITerrainSampler terrain, int x, int z)
    {
        var site = terrain.FarlandsAt(x, z);
        // T beyond 150 marks a point far out on the far ground. A point that is not Located never
        // refuses.
        return site.Located && site.T > 150f;
    }

    // whether any part of the blueprint would stand in water. That covers the building
    // footprints and their aprons, then the spawners, chests, pickups, props and loose blocks
    // at their own cells, and finally the dungeon doors with a wider clearance.
    internal static bool ContentInWater(PlanContext context, PoiBlueprint blueprint, int x, int z)
    {
        var terrain = context.Terrain;
        var style = BuildStyle.ForBiome(terrain.NaturalBiome(x, z));
        foreach (var placement in blueprint.Buildings)
        {
            if (StructureLibrary.Prefab(placement.Structure, style) is not { } prefab)
                continue;
            var (minX, minZ, sizeX, sizeZ) = StructureFeature.Anchor(
                x + placement.X, z + placement.Z, prefab.SizeX, prefab.SizeZ, placement.Rotation);
            var footprint = RectI.FromSize(minX, minZ, sizeX, sizeZ);
            // The apron is tested for water near the building, then every footprint column is
            // tested for ground below sea level.
            if (context.WaterNear(footprint, BuildingApron))
                return true;
            for (var cz = footprint.MinZ; cz <= footprint.MaxZ; cz++)
            {
                for (var cx = footprint.MinX; cx <= footprint.MaxX; cx++)
                {
                    if (terrain.NaturalHeight(cx, cz) < terrain.SeaLevel)
                        return true;
                }
            }
        }
        const float contentClearance = 4f;
        foreach (var spawner in blueprint.Spawners)
        {
            if (Wet(terrain, x + spawner.X, z + spawner.Z, contentClearance))
                return true;
        }
        const float catchClearance = 3f;
        foreach (var chest in blueprint.Chests)
        {
            // a chest inside a building stands where its building does
            if (chest.InteriorBuilding != null)
                continue;
            if (Wet(terrain, x + chest.X, z + chest.Z, catchClearance))
                return true;
        }
        foreach (var pickup in blueprint.Resources)
        {
            // Flax pickups are exempt from the water test.
            if (pickup.Kind == ResourceKind.Flax)
                continue;
            if (Wet(terrain, x + pickup.X, z + pickup.Z, catchClearance))
                return true;
        }
        foreach (var prop in blueprint.Props)
        {
            if (Wet(terrain, x + prop.X, z + prop.Z, catchClearance))
                return true;
        }
        if (blueprint.Blocks.Count > 0)
        {
            // one test per column of loose blocks
            var probed = new HashSet<(int X, int Z)>();
            foreach (var piece in blueprint.Blocks)
            {
                // Air pieces are skipped, and HashSet.Add returns false for a column already
                // probed.
                if (piece.Block == BlockType.Air || !probed.Add((piece.X, piece.Z)))
                    continue;
                if (Wet(terrain, x + piece.X, z + piece.Z, 1f))
                    return true;
            }
        }
        foreach (var door in blueprint.Doors)
        {
            // A door with an empty dungeon id opens nothing, so it needs no clearance.
            if (door.Dungeon.Length == 0)
                continue;
            if (terrain.RiverWithin(x + door.X, z + door.Z, 15f))
                return true;
            if (SeaNear(terrain, x + door.X, z + door.Z, 9f))
                return true;
        }
        return false;
    }

    // whether any building's footprint would reach over an ocean biome.
    internal static bool ContentOnTheSea(PlanContext context, PoiBlueprint blueprint, int x,
        int z)
    {
        var terrain = context.Terrain;
        var style = BuildStyle.ForBiome(terrain.NaturalBiome(x, z));
        foreach (var placement in blueprint.Buildings)
        {
            if (StructureLibrary.Prefab(placement.Structure, style) is not { } prefab)
                continue;
            var (minX, minZ, sizeX, sizeZ) = StructureFeature.Anchor(
                x + placement.X, z + placement.Z, prefab.SizeX, prefab.SizeZ, placement.Rotation);
            // The footprint here is a half-open range, from min up to but not including min plus
            // size.
            for (var cz = minZ; cz < minZ + sizeZ; cz++)
            {
                for (var cx = minX; cx < minX + sizeX; cx++)
                {
                    if (terrain.NaturalBiome(cx, cz) == Biome.Ocean)
                        return true;
                }
            }
        }
        return false;
    }

    static bool Wet(ITerrainSampler terrain, int x, int z, float clearance) =>
        terrain.RiverWithin(x, z, clearance) || SeaNear(terrain, x, z, clearance);

    // below sea level at the cell itself or at any of eight points on a circle around it.
    static bool SeaNear(ITerrainSampler terrain, int x, int z, float radius)
    {
        if (terrain.NaturalHeight(x, z) < terrain.SeaLevel)
            return true;
        for (var i = 0; i < 8; i++)
        {
            // The eight angles are 45 degrees apart. At radius 9, the point at 0 degrees is x + 9
            // and the point at 45 degrees is offset by about 6 on both axes.
            var a = (MathF.PI / 4f) * i;
            var sx = x + (int)MathF.Round(MathF.Cos(a) * radius);
            var sz = z + (int)MathF.Round(MathF.Sin(a) * radius);
            if (terrain.NaturalHeight(sx, sz) < terrain.SeaLevel)
                return true;
        }
        return false;
    }

    bool RoadNearby(int x, int z, float clear) => roads.RoadWithin(x, z, clear);

    /// <summary>
    /// Plans one POI for a story at the given site. When <paramref name="vetted"/> is set,
    /// the placer's own rules may refuse the site first, and they report why through
    /// <paramref name="refused"/>. Those rules are level footing, no village or road near, and
    /// nothing in water.
    /// </summary>
    /// <returns>The planned features, or <c>null</c> when nothing was planned.</returns>
    public List<WorldFeature>? PlanStory(PoiBlueprint blueprint, int x, int z,
        bool vetted, Action<string>? refused = null)
    {
        if (vetted)
        {
            // The context is built for the cell holding the site, so the settlement scan below
            // looks at that cell's neighbourhood.
            var planContext = new PlanContext(
                FeaturePlanner.CellOf(x), FeaturePlanner.CellOf(z),
                1024, terrain,
                new StructureRandom((ulong)(x * 6971 ^ z * 55291) | 1UL));
            if (!planContext.IsBuildable(x, z, blueprint.Footing, BuildingApron))
            {
                refused?.Invoke("its footing is not level ground");
                return null;
            }
            var reach = blueprint.Reach() + TaperPad;
            for (var dz = -1; dz <= 1; dz++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (settlements.In(planContext.CellX + dx, planContext.CellZ + dz) is
                        { } settlement &&
                        (settlement.X - x) * (float)(settlement.X - x) +
                        (settlement.Z - z) * (float)(settlement.Z - z) <=
                        (176 + reach + 20f) *
                        (176 + reach + 20f))
                    {
                        refused?.Invoke("a village is too near");
                        return null;
                    }
                }
            }
            if (RoadNearby(x, z, reach + RoadKeepOut))
            {
                refused?.Invoke("a road is too near");
                return null;
            }
            if (ContentInWater(planContext, blueprint, x, z))
            {
                refused?.Invoke("some of it would stand in water");
                return null;
            }
        }
        var into = new List<WorldFeature>();
        PlanSite(blueprint, x, z, into);
        // PlanSite plans nothing when the natural pad is at or below SeaLevel + 1, even when the
        // site was not vetted.
        if (into.Count == 0)
            refused?.Invoke("nothing of it could be planned");
        return into.Count > 0 ? into : null;
    }

    private void PlanBesideBridges(PlanContext context, List<WorldFeature> into,
        List<(int X, int Z, int Reach)> placedHere)
    {
        // The cell rectangle is inclusive, so its max is min + 1023.
        var cell = new RectI(context.MinX, context.MinZ,
            context.MinX + 1024 - 1,
            context.MinZ + 1024 - 1);
        // The roads are snapshotted before any POI is added, so the road claims see only roads
        // that were already planned.
        var cellRoads = into.OfType<RoadFeature>().ToList();

        var db = Pois;
        var besideBridges = db.BesideBridges.ToList();
        if (besideBridges.Count == 0)
            return;

        // ToList copies the bridges because PlanSite adds to into while this loop runs.
        foreach (var bridge in into.OfType<BridgeFeature>().ToList())
        {
            if (bridge.OverSea)
                continue;
            var (spanA, spanB) = bridge.Span;
            // The span midpoint is floored, so endpoints 3 and 6 give 4.
            var mx = (int)MathF.Floor((spanA.X + spanB.X) * 0.5f);
            var mz = (int)MathF.Floor((spanA.Y + spanB.Y) * 0.5f);
            var biome = terrain.NaturalBiome(mx, mz);
            var choices = besideBridges.Where(p =>
                BiomeRules.AllowsPoi(biome, p.Id) &&
                WorldRings.PoiAllowed(mx, mz, p.Id));
            if (BridgeSide.Roll(db, choices, bridge) is not { } blueprint)
                continue;
            if (BridgeSide.Find(blueprint, bridge, terrain, roads.RoadWithin,
                (x, z) => cell.Contains(x, z)
                    ? BridgeSide.RoadClaims(cellRoads, terrain, x, z)
                    : roads.RoadWithin(x + 0.5f, z + 0.5f,
                        RoadSource.MaxCrossSection),
                area => GroundTaken(area, context, into, placedHere)) is
                { } found)
            {
                var reach = found.Placed.Reach() + TaperPad;
                // on the far ground the site keeps its claim but builds nothing.
                if (FarlandsRefuses(terrain, found.X, found.Z))
                {
                    placedHere.Add((found.X, found.Z, reach));
                    continue;
                }
                var sideGround = new PoiFeature(found.Placed, found.X, found.Z, found.Level,
                    terrain, found.Level, true, found.Toward);
                var siteStart = into.Count;
                PlanSite(found.Placed, found.X, found.Z, into,
                    built: sideGround, path: found.Path);
                // The pier is added after the site so that the tagging loop below covers it too.
                into.Add(found.Pier.Build());

                placedHere.Add((found.X, found.Z, reach));
                var wild = new WildPoiSite(found.X, found.Z, reach);
                for (var i = siteStart; i < into.Count; i++)
                    into[i].WildPoi = wild;
            }
        }
    }

    // whether another planned ground already claims this area. That ground may be a dungeon,
    // a structure, another POI, a wall, a tunnel or a pier. It may also be a settlement of this
    // or a neighbouring cell, or a claim already placed in this cell.
    bool GroundTaken(RectI area, PlanContext context, List<WorldFeature> into,
        List<(int X, int Z, int Reach)> placedHere)
    {
        // The pattern is parsed as (A or B or ... or PierFeature) && overlap, so any of these
        // kinds counts only when its bounds overlap.
        if (into.Any(f => f is DungeonFeature or StructureFeature or PoiFeature
            or VillageWallFeature or TunnelFeature or PierFeature
            && f.Bounds.Overlaps(area)))
            return true;
        var cx = (area.MinX + area.MaxX) * 0.5f;
        var cz = (area.MinZ + area.MaxZ) * 0.5f;
        // The area is treated as a circle of half its longer side. A 20 by 10 area gives r = 10.
        var r = MathF.Max(area.MaxX - area.MinX, area.MaxZ - area.MinZ) * 0.5f;
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                if (settlements.In(context.CellX + dx, context.CellZ + dz) is
                        { } settlement &&
                    (settlement.X - cx) * (float)(settlement.X - cx) +
                    (settlement.Z - cz) * (float)(settlement.Z - cz) <=
                    (176f + r + 8f) *
                    (176f + r + 8f))
                    return true;
            }
        }
        foreach (var (ex, ez, exReach) in placedHere)
        {
            var dx = ex - cx;
            var dz = ez - cz;
            var farR = exReach + r + 8f;
            if (dx * (float)dx + dz * (float)dz <= farR * farR)
                return true;
        }
        return false;
    }

    // the ground around a site is sampled on rings out to its reach. Any dry sample that the
    // POI's ground would move by more than RoughCutFill makes the site rough, once enough dry
    // samples have been taken. With too few dry samples to judge, the site passes.
    private static bool ReachIsFlatEnough(PoiFeature poi, ITerrainSampler terrain,
        int x, int z, int reach)
    {
        if (reach <= 0)
            return true;
        var sampled = 0;
        var ragged = 0;
        for (var ring = 1; ring <= FlatnessRings; ring++)
        {
            // With a reach of 40, the rings sit at radii 10, 20, 30 and 40.
            var r = reach * (ring / (float)FlatnessRings);
            for (var i = 0; i < FlatnessPointsPerRing; i++)
            {
                // Eight points fill the circle only while FlatnessPointsPerRing stays 8, because
                // the angle step is fixed at a quarter of pi.
                var a = (MathF.PI / 4f) * i;
                var cellX = x + (int)MathF.Round(MathF.Cos(a) * r);
                var cellZ = z + (int)MathF.Round(MathF.Sin(a) * r);
                var level = terrain.NaturalHeight(cellX, cellZ);
                // Samples at or below sea level are not counted, so a mostly wet site may pass for
                // lack of data.
                if (level <= terrain.SeaLevel)
                    continue;
                sampled++;
                if (Math.Abs(poi.Ground.HeightAt(cellX, cellZ, level, false) - level) >
                    RoughCutFill)
                    ragged++;
                // The check exits early once a full ring's worth of dry samples exists and any of
                // them is rough.
                if (ragged > 0 && sampled >= FlatnessPointsPerRing)
                    return false;
            }
        }
        if (sampled < FlatnessPointsPerRing)
            return true;
        return ragged == 0;
    }

    void PlanSite(PoiBlueprint blueprint, int x, int z, List<WorldFeature> into,
        PoiFeature? built = null,
        IReadOnlyList<(int X, int Z)>? path = null,
        IslandSeat? seat = null)
    {
        // an island's POI samples its seat's own ground and pad.
        var ground = seat?.Ground ?? terrain;
        var padY = seat?.PadY ?? terrain.NaturalHeight(x, z);
        // This check repeats for a story POI and a forced POI, which have no earlier height check
        // of their own.
        if (padY <= terrain.SeaLevel + 1)
            return;
        var poi = built ?? new PoiFeature(blueprint, x, z, padY, ground);
        var style = BuildStyle.ForBiome(ground.NaturalBiome(x, z));
        // The PoiFeature goes in first, so that every caller's tagging loop starting at the
        // earlier count includes it.
        into.Add(poi);
        var claims = new List<RectI>();
        var ownStructures = new List<StructureFeature>();

        // the buildings, nearest the centre first.
        foreach (var placement in blueprint.Buildings.OrderBy(b => b.X * b.X + b.Z * b.Z)
                     .ThenBy(b => b.Structure, StringComparer.Ordinal))
        {
            if (StructureLibrary.Prefab(placement.Structure, style) is not { } prefab)
                continue;
            var (furniture, clip) = InteriorFor(placement);
            var rx = x + placement.X;
            var rz = z + placement.Z;
            var (minX, minZ, _, _) = StructureFeature.Anchor(rx, rz,
                prefab.SizeX, prefab.SizeZ, placement.Rotation);
            var liftY = placement.Lift is { } lift
                ? poi.GroundY + lift - 1
                // no lift: the floor meets the ground two steps out from the door, or the
                // ground at the anchor where the prefab has no door.
                : (StructureFeature.DoorWorld(prefab, minX, minZ, placement.Rotation)
                       is { } door
                    ? poi.HeightAt(door.Item1 + door.Item3 * 2, door.Item2 + door.Item4 * 2) -
                      door.Item5
                    : poi.HeightAt(rx, rz) - StructureFeature.FloorY0(prefab));
            ownStructures.Add(new StructureFeature(prefab, ground, rx, rz, liftY,
                placement.Rotation, (ulong)(rx * 31 + rz) | 1UL)
            {
                Apron = BuildingApron,
                TreeClearance = 7,
                PlatformSurface = BlockType.Dirt,
                PlatformFiller = BlockType.Stone,
                InteriorFurniture = furniture,
                InteriorClip = clip,
                Floating = placement.Lift is > 0,
            });
        }
        poi.StructureBase = ownStructures;
        foreach (var structure in ownStructures)
        {
            into.Add(structure);
            claims.Add(structure.Footprint.Expanded(structure.Apron));
        }
        var roadCells = new List<(int X, int Z)>(
            blueprint.Roads.Select(c => (x + c.X, z + c.Z)));
        if (path != null)
            foreach (var c in path)
                if (!roadCells.Contains(c))
                    roadCells.Add(c);
        // up to three gates each lead a two-wide road forty cells outward.
        foreach (var gate in blueprint.Gates.Take(3))
        {
            // A gate at the centre (len < 1) runs its road along +X.
            var len = MathF.Sqrt(gate.X * gate.X + gate.Z * gate.Z);
            var dirX = len < 1f ? 1f : gate.X / len;
            var dirZ = len < 1f ? 0f : gate.Z / len;
            // There are 41 steps, covering d from 0 to 40, and each step lays a 2 by 2 block.
            // Contains keeps the list free of duplicates.
            for (var d = 0; d <= 40; d++)
            {
                var rx = x + gate.X + (int)MathF.Round(dirX * d);
                var rz = z + gate.Z + (int)MathF.Round(dirZ * d);
                for (var ox = 0; ox < 2; ox++)
                    for (var oz = 0; oz < 2; oz++)
                    {
                        if (!roadCells.Contains((rx + ox, rz + oz)))
                            roadCells.Add((rx + ox, rz + oz));
                    }
            }
        }
        // the plots keep clear of the buildings' yards, the roads and the wall lines.
        if (blueprint.Plots.Count > 0)
        {
            // The yards are taken from the finished road list, so gate roads and the bridge path
            // are kept clear too.
            var yards = PlotYards.Of(ownStructures, roadCells.Concat(
                blueprint.Walls.Concat(blueprint.WallGates).Select(c => (x + c.X, z + c.Z))));
            into.Add(new FarmPlotFeature(
                blueprint.Plots.Select(c => (x + c.X, z + c.Z)).ToList(),
                yards)
            {
                Public = true,
            });
        }

        if (roadCells.Count > 0)
            into.Add(new PoiRoadFeature(poi, roadCells, style, claims));

        if (blueprint.Walls.Count > 0)
        {
            into.Add(new VillageWallFeature(x, z, poi.HeightAt, style,
                blueprint.Walls.Select(c => (x + c.X, z + c.Z)).ToList(),
                blueprint.WallGates.Select(c => (x + c.X, z + c.Z)).ToList(),
                blueprint.WallsRuined));
        }
        // dungeon doors inside buildings open at the floor height of their building's design.
        foreach (var placement in blueprint.Buildings)
        {
            if (placement.Doors.Count == 0)
                continue;
            if (StructureLibrary.Prefab(placement.Structure, style) is not { } prefab)
                continue;
            if (BuildingDesign.ResolveDesign(placement.Structure) is not { } design)
                continue;
            var rx = x + placement.X;
            var rz = z + placement.Z;
            // A second StructureFeature is built only to map door cells. It uses BuildingBase, not
            // the liftY above, and is never added.
            var structure = new StructureFeature(prefab, ground, rx, rz,
                poi.BuildingBase(placement), placement.Rotation, (ulong)(rx * 31 + rz) | 1UL);
            foreach (var door in placement.Doors)
            {
                var (wx, wz) = structure.ToWorldCell(door.X, door.Z);
                var doorY = structure.GroundY + BuildingFurniture.BaseYFor(design, door.Upper);
                PlantDungeonDoor(into, door.Dungeon, wx, wz, doorY);
            }
        }
        foreach (var door in blueprint.Doors)
        {
            var dx = x + door.X;
            var dz = z + door.Z;
            PlantDungeonDoor(into, door.Dungeon, dx, dz, poi.HeightAt(dx, dz));
        }
    }

    // plants the named dungeon under a door. It plants nothing when the dungeon is unknown,
    // fails to assemble or does not fit, or when it would overlap a dungeon already planned.
    private static void PlantDungeonDoor(List<WorldFeature> into, string dungeonId,
        int dx, int dz, int padY)
    {
        if (dungeonId.Length == 0)
            return;
        if (DungeonLibrary.Dungeons.Find(dungeonId) is not { } blueprint)
            return;
        var random = new StructureRandom((ulong)(dx * 31 + dz) | 1UL);
        var layout = DungeonLayout.Assemble(blueprint, r => DungeonPlacementSource.Resolve(r, random));
        if (layout.Problems.Count > 0 || layout.Rooms.Count == 0)
            return;
        if (DungeonFeature.WhyItWillNotFit(layout) != null)
            return;
        var door = new DungeonFeature(blueprint, layout, dx, dz, padY,
            false, false);
        foreach (var placed in into)
        {
            // A dungeon that overlaps an earlier one is dropped whole, which makes the first door
            // planned the winner.
            if (placed is DungeonFeature other && other.Bounds.Overlaps(door.Bounds))
                return;
        }
        into.Add(door);
    }

    // a furnished placement's furniture and the cells that furniture clips out of the
    // building. An unfurnished placement gets nothing, and so does one whose design cannot
    // be resolved.
    private static (IReadOnlyList<BuildingFurnitureItem>? Items, IReadOnlyList<(int X, int Y, int Z)>? Clip)
        InteriorFor(PoiBuilding placement)
    {
        if (!placement.Furnished)
            return (null, null);
        if (BuildingDesign.ResolveDesign(placement.Structure) is not { } design)
            return (null, null);
        var clip = new List<(int X, int Y, int Z)>();
        foreach (var item in placement.Furniture)
            clip.AddRange(BuildingFurniture.ClipFor(design, item));
        return (placement.Furniture, clip);
    }
}
