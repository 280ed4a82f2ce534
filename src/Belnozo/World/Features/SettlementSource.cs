using System.Linq;
using Belnozo.Items;
using Belnozo.World.Farlands;

namespace Belnozo.World.Features;

/// <summary>
/// Builds a settlement: from its pre-computed village layout where it has one,
/// otherwise as a market square with a well in the middle, a building at each
/// corner, a chapel further out and rings of homes and stalls along the sides.
/// Every building is levelled to the ground in front of its door.
/// </summary>
public sealed class SettlementSource : IFeatureSource
{
    public int StreamId => 24183;

    public const int RingSpacing = 38;
    public const int MaxAnchorDelta = 2;
    private const int PropSize = 5;
    public const int MaxNeighbourStep = 3;
    public const int TwoRingRadiusThreshold = 116;
    public const int MaxHomes = 4;
    public const int SignSetback = 3;
    public const int SignBeside = 4;
    public const int WindowCourses = 6;
    internal const int TownBoardSpotX = 30;
    internal const int TownBoardSpotZ = 37;
    internal const float TownBoardMiddleX = 30.5f;
    internal const float TownBoardMiddleZ = 37f;
    internal const int TownBoardTopCourse = 8;
    private const int DoorstepHalfWidth = 1;
    public const int VillageApron = 6;

    /// <summary>The homes a market street is built from.</summary>
    public static readonly string[] StreetHomes =
    [
        "cottage_small", "cottage_wide",
        "house_tall", "house_gable",
    ];

    /// <summary>The stalls a market street is built from.</summary>
    public static readonly string[] StreetStalls =
    [
        "merchant_stall_weapons", "merchant_stall_munitions", "merchant_stall_furnishing",
        "merchant_stall_armour", "merchant_stall_vehicles",
    ];

    /// <summary>The buildings on the square's four corners, in corner order.</summary>
    public static readonly string[] CornerBuildings =
    [
        "town_hall", "blacksmith",
        "armorer", "carpenter",
    ];

    private SettlementSites _sites;
    private ITerrainSampler _terrain;

    /// <summary>
    /// The floors of a village's base plan, one lazily computed value per site
    /// and layout, so asking for them again does not plan the village again.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(int X, int Z, int GroundY, int Radius, SettlementLayout Base, bool RingMachines),
        System.Lazy<int?[]>> _baseFloors = new();

    /// <summary>
    /// Marks a settlement's planned features as part of one village.
    /// </summary>
    private void PlanTagged(SettlementSite site, List<WorldFeature> into)
    {
        int starting = into.Count;
        PlanSite(site, into);
        // Only features added by this call are tagged; earlier entries in the list keep their own
        // village.
        for (int i = starting; i < into.Count; i++) into[i].Village = (site.X, site.Z);
    }

    public SettlementSource(SettlementSites sites, ITerrainSampler terrain, RoadSource? roads = null)
    {
        _sites = sites;
        _terrain = terrain;
        _roads = roads;
    }

    private readonly RoadSource? _roads;

    public void Plan(PlanContext context, List<WorldFeature> into)
    {
        // A cell with no settlement site plans nothing.
        if (_sites.In(context.CellX, context.CellZ) is not { } site) return;
        PlanTagged(site, into);
    }

    /// <summary>
    /// The village of one cell, optionally with its site changed by
    /// <paramref name="dress"/> first, or <c>null</c> where there is no village.
    /// </summary>
    internal List<WorldFeature>? PlanVillageIn(int cellX, int cellZ, Func<SettlementSite, SettlementSite>? dress = null)
    {
        if (_sites.In(cellX, cellZ) is not { } site) return null;
        // Changing the site before planning affects this result only.
        if (dress is not null) site = dress(site);
        var into = new List<WorldFeature>();
        PlanTagged(site, into);
        return into;
    }

    private static (BuildStyle Style, StructureRandom Random, int PlazaRadius, IPrefab? Well) PartsOf(SettlementSite site)
    {
        var style = BuildStyle.For(in site);

        // One RNG per settlement, seeded from its position.
        var random = new StructureRandom((ulong)(site.X * 73856093 ^ site.Z * 19349663) | 1);
        int plazaRadius = SettlementSites.PlazaRadiusFor(site);
        return (style, random, plazaRadius, StructureLibrary.Prefab("well", style));
    }

    private void PlanSite(SettlementSite site, List<WorldFeature> into)
    {
        var (style, random, plazaRadius, well) = PartsOf(site);

        // A site with a pre-computed layout is built from that instead.
        if (SettlementLayouts.LayoutOf(site) is { } layout)
        {
            PlanVillage(site, layout, into);
            return;
        }

        // The directions towards neighbouring settlements, which buildings keep clear of.
        var approaches = ApproachDirections(site);

        // The settlement's own ground out to the flat it stands on.
        into.Add(new VillageGroundFeature(site, _terrain));

        // The plaza, flat on this site's own ground.
        into.Add(new PlazaFeature(site, plazaRadius, style, _terrain));

        // The well in the middle of the square.
        if (well is not null)
            into.Add(Place(site, well, site.GroundY - StructureFeature.FloorY0(well), site.X, site.Z, 0, random, apron: 6));

        // The square itself is reserved first, so no building can overlap it.
        var taken = new List<RectI> { new(site.X - plazaRadius, site.Z - plazaRadius, site.X + plazaRadius, site.Z + plazaRadius) };
        int setback = plazaRadius + 5;

        // The length of the first ring's frontage, rolled per settlement.
        int frontLength = random.Range(23, TownBoardSpotX);
        int frontReach = setback + frontLength / 2 + 1;

        string[] cornerBuildings = CornerBuildings;

        // One building on each corner of the square, set back past it and
        // facing the centre.
        for (int corner = 0; corner < 4; corner++)
        {
            var (signX, signZ) = corner switch
            {
                0 => (1, 1), 1 => (-1, 1), 2 => (-1, -1), _ => (1, -1),
            };
            var prefab = StructureLibrary.Prefab(cornerBuildings[corner], style);
            if (prefab is null) continue;

            // The larger side is used whatever the rotation, so reach clears the square either way
            // round. For example, an 11 by 9 building stands setback + 6 from the centre on both
            // axes.
            int half = System.Math.Max(prefab.SizeX, prefab.SizeZ);
            int reach = setback + half / 2 + 1;
            int centreX = site.X + signX * reach;
            int centreZ = site.Z + signZ * reach;
            // Exact diagonals fall close to a half quarter-turn. MathF.Round rounds halves to
            // even, so for corner 0 the value (π/4 + π)/(π/2) = 2.5 gives rotation 2.
            int rotation = FacingCentre(System.MathF.Atan2(signZ, signX));
            var feature = Place(site, prefab,
                DoorGroundY(into, site, prefab, centreX, centreZ, rotation, site.GroundY, 2),
                centreX, centreZ, rotation, random, apron: 6);

            // Left out where it overlaps what is already placed, stands in the
            // way towards a neighbour, or would stand in water.
            if (!taken.Any(r => r.Overlaps(feature.Reserved)) && !BlocksApproach(site, feature.Reserved, approaches)
                && !DrownedPlot(feature.Footprint))
            {
                taken.Add(feature.Reserved);
                into.Add(feature);
                AddHomeSign(into, prefab, feature, signX, signZ);
                AddTownBoard(into, prefab, feature, site);
            }
        }

        // A chapel at a random angle near the edge of the site, facing the centre.
        float angleFromCentre = random.Unit() * MathF.PI * 2;
        // The chapel stands 24 cells inside the site's radius.
        int chapelDistance = site.Radius - 24;
        int chapelX = site.X + (int)(MathF.Cos(angleFromCentre) * chapelDistance);
        int chapelZ = site.Z + (int)(MathF.Sin(angleFromCentre) * chapelDistance);
        var chapel = StructureLibrary.Prefab("church", style);
        int chapelGreen = chapel is null
            ? LocalGroundY(chapelX, chapelZ, site.GroundY, 2)
            : DoorGroundY(into, site, chapel, chapelX, chapelZ, FacingCentre(angleFromCentre), site.GroundY, 2);

        if (chapel is not null)
        {
            var church = Place(site, chapel, chapelGreen, chapelX, chapelZ, FacingCentre(angleFromCentre), random, apron: 6);
            if (!taken.Any(r => r.Overlaps(church.Reserved)) && !BlocksApproach(site, church.Reserved, approaches)
                && !DrownedPlot(church.Footprint))
            {
                taken.Add(church.Reserved);
                into.Add(church);
            }
        }

        // Then the rings of homes and stalls along all four sides; a second
        // ring where the site is large enough.
        int ringsWanted = site.Radius >= TwoRingRadiusThreshold ? 2 : 1;
        int homesLeft = MaxHomes;

        // Each stall is placed at most once per settlement.
        var stallsPlaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int ring = 0; ring < ringsWanted; ring++)
        {
            int ringSetback = setback + ring * RingSpacing;

            // Outer rings run as far as the site's edge allows.
            int edgeRoom = (site.Radius - 2) * (site.Radius - 2)
                           - (ringSetback + TownBoardSpotX) * (ringSetback + TownBoardSpotX);
            int ringHalfLen = ring == 0
                ? frontReach - frontLength / 2 - 3
                : System.Math.Min(ringSetback + 8, (int)MathF.Sqrt(System.Math.Max(0, edgeRoom)));
            for (int side = 0; side < 4; side++)
            {
                FillSide(into, taken, site, style, random, approaches, side, ringSetback, ringHalfLen, ref homesLeft, stallsPlaced);
            }
        }

        // A path from every building but the well.
        foreach (var building in into.OfType<StructureFeature>().Where(b => b.Name != "Well").ToList())
            into.Add(new PathFeature(site, building.Footprint.CentreX, building.Footprint.CentreZ, building.GroundY, style));
    }

    /// <summary>
    /// Lines one side of the square with homes and stalls, along a line
    /// <paramref name="line"/> cells out from the centre. A building that does
    /// not fit is skipped rather than overlapping its neighbours.
    /// </summary>
    private void FillSide(List<WorldFeature> into, List<RectI> taken, SettlementSite site, BuildStyle style, StructureRandom random, (float X, float Z)[] approaches, int side, int line, int halfLen, ref int homesLeft, HashSet<string> stallsPlaced)
    {
        // XOR with 2 gives the opposite quarter-turn (0↔2, 1↔3), so each side's buildings face
        // back towards the square.
        int rotation = side ^ 2;
        var (outX, outZ) = side switch
        {
            0 => (1, 0), 1 => (0, 1), 2 => (-1, 0), _ => (0, -1),
        };
        // The along axis is the outward direction turned a quarter, so buildings are laid out
        // sideways along the side.
        int alongX = -outZ, alongZ = outX;
        int baseAcross = -halfLen;
        int prevGroundY = site.GroundY;

        // The cap of 40 ends the loop even when spots keep being skipped. Every pass otherwise
        // advances baseAcross.
        for (int i = 0; i < 40 && baseAcross < halfLen; i++)
        {
            var prefab = PickStreetBuilding(style, random, stallsPlaced);
            if (prefab is null) break;

            bool isHome = System.Linq.Enumerable.Contains(HomeNames(), prefab.Name);
            if (isHome && homesLeft <= 0)
            {
                // Once the homes run out, a home pick still moves six cells along, so the row
                // cannot stall on repeated home picks.
                baseAcross += 6;
                continue;
            }

            int across = prefab.SizeZ;
            int along = prefab.SizeX;
            if (baseAcross + across > halfLen) break;

            // The footprint in the world, turned with the side it stands on.
            int worldSizeX = outX != 0 ? along : across;
            int worldSizeZ = outX != 0 ? across : along;
            // On the negative sides the origin is pulled back by the depth minus one. The
            // building's nearest cell then sits exactly line cells from the centre, mirroring the
            // positive side.
            int originX = outX != 0
                ? outX > 0 ? site.X + line : site.X - line - along + 1
                : alongX > 0
                    ? site.X + baseAcross
                    : site.X - baseAcross - across + 1;
            int originZ = outZ != 0
                ? outZ > 0 ? site.Z + line : site.Z - line - along + 1
                : alongZ > 0
                    ? site.Z + baseAcross
                    : site.Z - baseAcross - across + 1;
            int centreX = originX + worldSizeX / 2;
            int centreZ = originZ + worldSizeZ / 2;

            // Each building is clamped to within 3 of the previous one, then to within 2 of the
            // site ground. A street can step gently but never drift off the square's level.
            int bandY = DoorGroundY(into, site, prefab, centreX, centreZ, rotation, prevGroundY, 3,
                bandAnchor: site.GroundY, bandDelta: 2);
            var feature = Place(site, prefab, bandY, centreX, centreZ, rotation, random, apron: 6);

            // A spot that overlaps, blocks an approach or stands in water is
            // passed over for the next one along.
            if (taken.Any(r => r.Overlaps(feature.Reserved)) || BlocksApproach(site, feature.Reserved, approaches)
                || DrownedPlot(feature.Footprint))
            {
                // A rejected spot moves four cells along, which is less than a building's width,
                // so nearby spots are still tried.
                baseAcross += 4;
                continue;
            }

            taken.Add(feature.Reserved);
            into.Add(feature);
            // The next building's band follows this one's door threshold, not its raw ground.
            prevGroundY = feature.ThresholdY;

            // Recording the stall here removes it from later picks anywhere in this settlement,
            // across all rings and sides.
            if (!isHome) stallsPlaced.Add(prefab.Name);

            if (isHome)
            {
                homesLeft--;
                AddHomeSign(into, prefab, feature, outX, outZ);
            }

            // The gap of 5 or more cells between buildings is rolled after the building's own
            // width.
            baseAcross += across + random.Range(5, 9);
        }
    }

    /// <summary>
    /// Every home a street can hold: <see cref="StreetHomes"/> first, then every
    /// other structure in the library with the home role.
    /// </summary>
    public static IEnumerable<string> HomeNames() => StreetHomes.Concat(NamesWithRole("home").Except(StreetHomes));

    /// <summary>
    /// Every stall a street can hold: <see cref="StreetStalls"/> first, then every
    /// other structure in the library with the stall role.
    /// </summary>
    public static IEnumerable<string> StallNames() => StreetStalls.Concat(NamesWithRole("stall").Except(StreetStalls));

    /// <summary>The library's names taking one role, in ordinal order.</summary>
    private static IEnumerable<string> NamesWithRole(string role) =>
        StructureLibrary.All.Where(p => string.Equals(p.Value.Role, role, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Key).OrderBy(n => n, StringComparer.Ordinal);

    /// <summary>Whether a building is a street's home or stall.</summary>
    public static bool IsStreetBuilding(string name) =>
        HomeNames().Contains(name) || StallNames().Contains(name);

    private static void AddHomeSign(List<WorldFeature> into, IPrefab prefab, StructureFeature feature, int outX, int outZ)
    {
        if (HomeSignFor(prefab, feature, outX, outZ) is { } sign) into.Add(sign);
    }

    /// <summary>
    /// Whether a building is for sale: an authored one whose definition has a price.
    /// </summary>
    public static bool ForSale(IPrefab prefab) =>
        prefab is AuthoredPrefab a && ForSale(a.Definition);

    /// <summary>
    /// Whether a building is on sale, by its definition alone: it has a price.
    /// </summary>
    public static bool ForSale(StructureDefinition definition) => definition.Price > 0;

    /// <summary>
    /// The sign offering a building for sale, or null where it is not for sale.
    /// It stands at the building's own sale-sign post where it declares one;
    /// otherwise beside its door (at the yard spot where one is clear), or,
    /// with no door, out in front of the building facing away from the square.
    /// </summary>
    public static HomeSignFeature? HomeSignFor(IPrefab prefab, StructureFeature feature, int outX, int outZ)
    {
        if (!ForSale(prefab)) return null;

        // A post above ground level still gets a sign; Placed is true only when the post sits at
        // ground height.
        if (feature.SaleSignWorld() is var (postX, postZ, postY, postDirX, postDirZ))
            return new HomeSignFeature(prefab.Name, feature.OriginX, feature.OriginZ, postX, postZ,
                feature.GroundY + postY, postDirX, postDirZ, feature.Rotation, planted: postY == 0);

        int signX, signZ, dirX, dirZ;
        if (feature.DoorWorld() is var (doorX, doorZ, doorDirX, doorDirZ, _))
        {
            if (YardSpot(prefab) is var (yardX, yardZ))
            {
                (signX, signZ) = feature.ToWorldCell(yardX, yardZ);
            }
            else
            {
                // The sign stands three cells out along the door's direction and four to one side.
                // For example, a door at (10, 20) facing +X puts it at (13, 16).
                signX = doorX + doorDirX * SignSetback - doorDirZ * SignBeside;
                signZ = doorZ + doorDirZ * SignSetback + doorDirX * SignBeside;
            }
            dirX = doorDirX;
            dirZ = doorDirZ;
        }
        else
        {
            // With no door, the sign stands two cells past the building's half-width on the
            // outward side. The +2 keeps it off the wall.
            signX = feature.OriginX + feature.WorldSizeX / 2 + outX * (feature.WorldSizeX / 2 + 2);
            signZ = feature.OriginZ + feature.WorldSizeZ / 2 + outZ * (feature.WorldSizeZ / 2 + 2);
            dirX = outX;
            dirZ = outZ;
        }

        return new HomeSignFeature(prefab.Name, feature.OriginX, feature.OriginZ, signX, signZ,
            feature.GroundY, dirX, dirZ, feature.Rotation, planted: true);
    }

    /// <summary>
    /// Where a building's sale sign belongs, in the building's own cells: in
    /// front of the door wall, beside the doorway on the first side with a clear
    /// stretch free of the lit windows; <c>null</c> where the building declares
    /// no door or there is no such stretch.
    /// </summary>
    public static (int X, int Z)? YardSpot(IPrefab prefab)
    {
        if (prefab is not AuthoredPrefab authored) return null;
        var definition = authored.Definition;

        int wallX, openingMinZ, openingMaxZ;
        if (definition.Doors.Count > 0)
        {
            var front = Belnozo.Items.FreeBuilding.FrontOf(definition.Doors, d => d.Face);
            if (front is null) return null;
            wallX = front.X1;
            openingMinZ = front.Z0;
            openingMaxZ = front.Z1;
        }
        else if (definition.Ops.FirstOrDefault(op => op.Material == "DOOR") is { } opening)
        {
            wallX = opening.X1;
            openingMinZ = System.Math.Min(opening.Z0, opening.Z1);
            openingMaxZ = System.Math.Max(opening.Z0, opening.Z1);
        }
        else return null;

        // The window rows on the door wall, with a cell either side.
        var glow = new HashSet<int>();
        // Each window marks its own cell and the one on either side, so a sign is never hard
        // against glass.
        foreach (var ((x, y, z), material) in StructureCells.Of(definition).Blocks)
            if (x == wallX && y >= 1 && y <= WindowCourses && material == "GLASS")
            { glow.Add(z - 1); glow.Add(z); glow.Add(z + 1); }

        const int Span = 4;
        bool Clear(int start)
        {
            for (int z = start; z < start + Span; z++) if (glow.Contains(z)) return false;
            return true;
        }

        // Step outwards from the doorway on both sides until a clear stretch fits.
        for (int step = 1; ; step++)
        {
            int up = openingMaxZ + 1 + step;
            // The lower stretch ends one cell short of the opening minus the step, mirroring the
            // upper start's gap from the opening.
            int down = openingMinZ - step - Span;
            bool upFits = up + Span <= definition.SizeZ;
            bool downFits = down >= 0;
            if (!upFits && !downFits) return null;
            // Above the door wins over below when both are clear at the same step.
            if (upFits && Clear(up)) return (wallX + SignSetback, up);
            if (downFits && Clear(down)) return (wallX + SignSetback, down);
        }
    }

    /// <summary>
    /// The settlement's notice board, at its fixed spot in front of the town hall.
    /// </summary>
    private static void AddTownBoard(List<WorldFeature> into, IPrefab prefab, StructureFeature feature, SettlementSite site)
    {
        // Only the town hall carries the notice board; every other building returns here with
        // nothing added.
        if (!string.Equals(prefab.Name, "town_hall", StringComparison.OrdinalIgnoreCase)) return;

        var (spotWx, spotWz) = feature.ToWorldCell(TownBoardSpotX, TownBoardSpotZ);
        int wx = spotWx, wz = spotWz;
        var (midX, midZ) = feature.ToWorldPoint(TownBoardMiddleX, TownBoardMiddleZ);
        // The middle point sits one course above the top board course, measured from the
        // building's ground.
        var middle = new System.Numerics.Vector3(midX, feature.GroundY + 1 + TownBoardTopCourse, midZ);

        into.Add(new TownBoardFeature(site.Name, site.X, site.Z, wx, wz,
            feature.GroundY, middle));
    }

    /// <summary>
    /// The next street building: one time in four a stall not yet placed in
    /// this settlement, otherwise (or when none is left) a home.
    /// </summary>
    private static IPrefab? PickStreetBuilding(BuildStyle style, StructureRandom random, HashSet<string> stallsPlaced)
    {
        // A stall is only chosen on the 0.25 roll and only while an unplaced stall remains. Every
        // other pick is a home.
        bool wantStall = random.Chance(0.25f);
        string[] candidates =
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(
                    StallNames(),
                    n => !stallsPlaced.Contains(n)));
        string[] pool = wantStall && candidates.Length > 0
            ? candidates
            : System.Linq.Enumerable.ToArray(HomeNames());

        // There is nothing to build from, which makes FillSide stop this side.
        if (pool.Length == 0) return null;

        var pick = StableChoice.Pick(
            pool,
            n => n,
            _ => 1.0,
            siteKey: random.Next());

        return pick is null ? null : StructureLibrary.Prefab(pick, style);
    }

    /// <summary>
    /// The unit direction from a site to its first neighbour or proposer, or
    /// along +X where there is none.
    /// </summary>
    public static (float X, float Z) FirstApproach(SettlementSites sites, SettlementSite site)
    {
        var neighbours = new List<SettlementSite>();
        sites.NeighboursOf(site, neighbours);
        var proposers = new List<SettlementSite>();
        sites.ProposersOf(site, proposers);
        neighbours.AddRange(proposers);
        foreach (var other in neighbours)
        {
            float dx = other.X - site.X;
            float dz = other.Z - site.Z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            // A neighbour at the same spot has no direction and is passed over for the next one.
            if (length >= 0.001f) return (dx / length, dz / length);
        }
        return (1, 0);
    }

    /// <summary>
    /// The directions buildings keep clear of: one per neighbour or proposer,
    /// unit length - or, where a road ramp is recorded towards it, the
    /// direction that ramp runs.
    /// </summary>
    private (float X, float Z)[] ApproachDirections(SettlementSite site)
    {
        var neighbours = new List<SettlementSite>();
        _sites.NeighboursOf(site, neighbours);
        var proposers = new List<SettlementSite>();
        _sites.ProposersOf(site, proposers);
        neighbours.AddRange(proposers);
        var directions = new List<(float X, float Z)>(neighbours.Count);
        foreach (var other in neighbours)
        {
            // A recorded ramp's bearing is used as is, in place of the straight line to the
            // neighbour.
            if (_roads?.RampBearingFor(site, other) is { } bearing)
            {
                directions.Add((bearing.X, bearing.Y));
                continue;
            }
            float dx = other.X - site.X;
            float dz = other.Z - site.Z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            // A neighbour standing on the site itself falls back to +X, so every direction has
            // unit length.
            directions.Add(length < 0.001f ? (1, 0) : (dx / length, dz / length));
        }
        return directions.ToArray();
    }

    /// <summary>
    /// Whether a footprint lies ahead of the centre on one of the approaches,
    /// within half its own diagonal plus four cells' worth of voxels of the
    /// approach line.
    /// </summary>
    private static bool BlocksApproach(SettlementSite site, RectI bounds, (float X, float Z)[] approaches)
    {
        float fx = bounds.CentreX - site.X;
        float fz = bounds.CentreZ - site.Z;
        // The reach is half the rectangle's diagonal plus a fixed margin converted to voxels.
        float halfReach = 0.5f
            * MathF.Sqrt(1f * (bounds.MaxX - bounds.MinX) * (bounds.MaxX - bounds.MinX)
                         + 1f * (bounds.MaxZ - bounds.MinZ) * (bounds.MaxZ - bounds.MinZ))
            + WorldScale.ToVoxels(4f);

        foreach (var (dirX, dirZ) in approaches)
        {
            // A footprint behind the centre, or level with it relative to an approach, never
            // blocks that approach.
            if (fx * dirX + fz * dirZ <= 0f) continue;
            // The cross product gives the footprint centre's distance from the approach line, for
            // unit directions.
            if (MathF.Abs(fx * dirZ - fz * dirX) < halfReach) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a footprint stands in water, on this source's terrain.
    /// </summary>
    private bool DrownedPlot(RectI footprint) => DrownedPlot(_terrain, footprint);

    /// <summary>
    /// Whether a footprint stands in water: any of nine sample points at or
    /// below sea level, or any cell of it on a river.
    /// </summary>
    public static bool DrownedPlot(ITerrainSampler terrain, RectI footprint)
    {
        for (int sx = 0; sx <= 2; sx++)
            for (int sz = 0; sz <= 2; sz++)
            {
                // Samples sit at the corners, edge midpoints and centre; integer division rounds
                // them towards the minimum.
                int x = footprint.MinX + (footprint.MaxX - footprint.MinX) * sx / 2;
                int z = footprint.MinZ + (footprint.MaxZ - footprint.MinZ) * sz / 2;
                if (terrain.NaturalHeight(x, z) <= terrain.SeaLevel) return true;
            }
        // Rivers are narrow enough to slip between the samples, so every cell is checked.
        for (int z = footprint.MinZ; z <= footprint.MaxZ; z++)
            for (int x = footprint.MinX; x <= footprint.MaxX; x++)
                if (terrain.IsRiver(x, z)) return true;
        return false;
    }

    private int LocalGroundY(int cx, int cz, int anchor, int maxDelta)
        => ClampHeight(_terrain.NaturalHeight(cx, cz), anchor, maxDelta);

    /// <summary>
    /// The ground level a building is placed at: the highest landing in front
    /// of its door on the ground as shaped so far, clamped to the anchor (and
    /// to the band where one is given); with no door, the ground at its centre.
    /// </summary>
    private int DoorGroundY(List<WorldFeature> into, SettlementSite site, IPrefab prefab, int cx, int cz, int rotation, int anchor, int maxDelta,
        int? bandAnchor = null, int bandDelta = 0)
    {
        var (anchorX, anchorZ, _, _) = StructureFeature.Anchor(cx, cz, prefab.SizeX, prefab.SizeZ, rotation);
        if (StructureFeature.DoorWorld(prefab, anchorX, anchorZ, rotation) is not var (doorX, doorZ, dirX, dirZ, doorFloorY))
        {
            // A building without a door is levelled by the land at its centre, clamped to the
            // anchor and then to the band.
            int wanted = ClampHeight(LandAt(into, cx, cz), anchor, maxDelta);
            if (bandAnchor is { } band) wanted = ClampHeight(wanted, band, bandDelta);
            return wanted - StructureFeature.FloorY0(prefab);
        }

        // The anchor clamp comes first and the band second, so the band has the last word.
        int wantedDoor = ClampHeight(HighestLanding(doorX, doorZ, dirX, dirZ, (x, z) => LandAt(into, x, z)), anchor, maxDelta);
        if (bandAnchor is { } doorBand) wantedDoor = ClampHeight(wantedDoor, doorBand, bandDelta);
        return wantedDoor - doorFloorY;
    }

    /// <summary>
    /// The highest ground in the three rows of three cells in front of a door.
    /// </summary>
    public static int HighestLanding(int doorX, int doorZ, int dirX, int dirZ, Func<int, int, int> land)
    {
        int best = int.MinValue;
        // Lanes run across the door's direction, giving a three-wide strip three cells deep.
        int across = System.Math.Abs(dirZ), along = System.Math.Abs(dirX);
        for (int step = 1; step <= 3; step++)
            for (int lane = -1; lane <= 1; lane++)
                best = System.Math.Max(best,
                    land(doorX + dirX * step + across * lane, doorZ + dirZ * step + along * lane));
        return best;
    }

    /// <summary>
    /// A building's floor level over the given land: by the highest landing in
    /// front of its door, or by the land at its centre where it has no door.
    /// </summary>
    public static int FloorOver(IPrefab prefab, int centreX, int centreZ, int rotation, Func<int, int, int> land)
    {
        var (anchorX, anchorZ, _, _) = StructureFeature.Anchor(centreX, centreZ, prefab.SizeX, prefab.SizeZ, rotation);
        if (StructureFeature.DoorWorld(prefab, anchorX, anchorZ, rotation) is not var (doorX, doorZ, dirX, dirZ, doorFloorY))
            return land(centreX, centreZ) - StructureFeature.FloorY0(prefab);
        return HighestLanding(doorX, doorZ, dirX, dirZ, land) - doorFloorY;
    }

    /// <summary>The cells in front of a building's door, or null
    /// where it declares none.</summary>
    public static RectI? DoorstepOf(IPrefab prefab, int centreX, int centreZ, int rotation)
    {
        var (anchorX, anchorZ, width, depth) = StructureFeature.Anchor(centreX, centreZ, prefab.SizeX, prefab.SizeZ, rotation);
        if (StructureFeature.DoorWorld(prefab, anchorX, anchorZ, rotation) is not var (doorX, doorZ, dirX, dirZ, _))
            return null;

        const int Steps = 3;
        // When the door cell lies inside the footprint the step starts one cell out; otherwise it
        // starts at the door cell. Either way the step is three cells deep and DoorstepHalfWidth
        // to each side.
        bool beyond = RectI.FromSize(anchorX, anchorZ, width, depth).Contains(doorX, doorZ);
        int meet = beyond ? 1 : 0;
        int across = System.Math.Abs(dirZ) * DoorstepHalfWidth, along = System.Math.Abs(dirX) * DoorstepHalfWidth;
        int x0 = doorX + dirX * meet - across, z0 = doorZ + dirZ * meet - along;
        int x1 = doorX + dirX * (meet + Steps - 1) + across, z1 = doorZ + dirZ * (meet + Steps - 1) + along;
        return new RectI(System.Math.Min(x0, x1), System.Math.Min(z0, z1), System.Math.Max(x0, x1), System.Math.Max(z0, z1));
    }

    private int LandAt(List<WorldFeature> into, int x, int z)
    {
        // Features shape the column in list order, so whatever is already in the list (ground,
        // plaza, earlier buildings) decides the land a later building is levelled to. Adding
        // features in a different order changes floors.
        var column = new ColumnShape { Height = _terrain.NaturalHeight(x, z) };
        foreach (var f in into)
            if (f.Bounds.Contains(x, z)) f.ShapeColumn(x, z, ref column);
        return column.Height;
    }

    internal static int ClampHeight(int natural, int anchor, int maxDelta)
        => System.Math.Clamp(natural, anchor - maxDelta, anchor + maxDelta);

    /// <summary>The apron a building is levelled with: the village apron for one
    /// larger than a prop in plan, none otherwise.</summary>
    public static int ApronFor(int sizeX, int sizeZ)
        => System.Math.Max(sizeX, sizeZ) > PropSize ? VillageApron : 0;

    /// <summary>The whole patch a structure plots, in cell terms: its own
    /// footprint with its apron round it.</summary>
    public static RectI PlotOf(int centreX, int centreZ, int rotation, int sizeX, int sizeZ)
    {
        var (anchorX, anchorZ, width, depth) = StructureFeature.Anchor(centreX, centreZ, sizeX, sizeZ, rotation);
        return RectI.FromSize(anchorX, anchorZ, width, depth).Expanded(ApronFor(sizeX, sizeZ));
    }

    /// <summary>Whether a plot reaches within the plaza's radius of the site's centre.</summary>
    public static bool OnSquare(in RectI plot, int siteX, int siteZ, int plazaRadius)
    {
        // This is the distance from the centre to the plot's nearest point, which is zero when the
        // centre lies inside the plot.
        int dx = System.Math.Max(0, System.Math.Max(plot.MinX - siteX, siteX - plot.MaxX));
        int dz = System.Math.Max(0, System.Math.Max(plot.MinZ - siteZ, siteZ - plot.MaxZ));
        return dx * dx + dz * dz <= plazaRadius * plazaRadius;
    }

    /// <summary>
    /// The quarter-turn rotation that faces a building at the given angle from
    /// the centre back towards it.
    /// </summary>
    private static int FacingCentre(float angleFromCentre)
        => ((int)MathF.Round((angleFromCentre + MathF.PI) / (MathF.PI / 2)) % 4 + 4) % 4;

    private StructureFeature Prop(IPrefab prefab, SettlementSite site, int x, int z, StructureRandom random)
        => Prop(site, prefab, site.GroundY, x, z, random);

    private StructureFeature Prop(SettlementSite site, IPrefab prefab, int groundY, int x, int z, StructureRandom random, int rotation = 0, ulong? seed = null)
        => new(prefab, _terrain, x, z, groundY, rotation, seed ?? random.Next())
        {
            Apron = 0,
            TreeClearance = 0,
            PlatformSurface = BlockType.Dirt,
            PlatformFiller = BlockType.Stone,
        };

    internal void PlanVillage(SettlementSite site, SettlementLayout layout, List<WorldFeature> into)
    {
        var (style, random, plazaRadius, well) = PartsOf(site);
        into.Add(new VillageGroundFeature(site, _terrain));
        // The ground feature is left out of the buildings collected below, so only features
        // planned from the layout count.
        int firstSpatial = into.Count;
        PlanFromLayout(site, layout, style, random, plazaRadius, into);
        if (well is not null)
            into.Add(Prop(site, well, site.GroundY - StructureFeature.FloorY0(well), site.X, site.Z, random));
        if (layout.Plots.Count > 0)
        {
            var yards = PlotYards.Of(
                into.Skip(firstSpatial).OfType<StructureFeature>(),
                layout.Roads.Concat(layout.Walls).Concat(layout.WallGates)
                    .Select(c => (site.X + c.X, site.Z + c.Z)));
            into.Add(new FarmPlotFeature(
                [.. layout.Plots.Select(c => (site.X + c.X, site.Z + c.Z))],
                yards) { Public = true });
        }

        // The village's roads, kept clear of its buildings and their aprons.
        if (layout.Roads.Count > 0)
        {
            var edgeBuildings = into.Skip(firstSpatial).OfType<StructureFeature>()
                .Select(b => b.Footprint.Expanded(b.Apron)).ToList();
            into.Add(new VillageRoadFeature(site, [.. layout.Roads.Select(c => (site.X + c.X, site.Z + c.Z))], style, _terrain, edgeBuildings));
        }

        if (layout.Walls.Count > 0)
            into.Add(new VillageWallFeature(site, _terrain, style,
                [.. layout.Walls.Select(c => (site.X + c.X, site.Z + c.Z))],
                [.. layout.WallGates.Select(c => (site.X + c.X, site.Z + c.Z))],
                layout.WallsRuined));
        if (layout.Props.Count > 0)
        {
            Func<int, int, int>? height = null;
            // Props get a height function only for these two terrain types; otherwise they receive
            // null.
            if (_terrain is TerrainGenerator generator) height = generator.GetHeight;
            else if (_terrain is Belnozo.World.Farlands.FarVillageGround far) height = far.Generator.GetHeight;
            into.Add(new VillagePropFeature(site, layout.Props, height));
        }
        if (layout.Trees.Count > 0)
            into.Add(new VillageTreeFeature(site,
                [.. layout.Trees.Select(c => (site.X + c.X, site.Z + c.Z))]));
    }

    /// <summary>
    /// Places a pre-computed village layout's buildings at their cells relative
    /// to the site, resolved through StructureLibrary in this settlement's
    /// style; buildings whose structure the library does not hold are skipped.
    /// Where the village has been edited, or the ring's machines differ from
    /// the tier's, floors and seeds come from the base plan so buildings stay
    /// where they were.
    /// </summary>
    private void PlanFromLayout(SettlementSite site, SettlementLayout layout, BuildStyle style, StructureRandom random, int plazaRadius, List<WorldFeature> into,
        bool? machinesAs = null, int?[]? floorsOut = null)
    {
        // Nearest the centre first, ties broken by structure name, so the order
        // does not depend on the layout's own order.
        var ordered = layout.Buildings
            .Select((building, index) => (building, index))
            .OrderBy(t => t.building.X * t.building.X + t.building.Z * t.building.Z)
            .ThenBy(t => t.building.Structure, StringComparer.Ordinal)
            .ToList();

        // The engineers' garage only appears where the ring allows it.
        bool ringBuilds = Belnozo.Items.RingGear.WrightAppears(VillageTiers.Of(site.X, site.Z));
        // The base plan forces this flag, so its floors match the machines the ring actually has.
        if (machinesAs is { } forced) ringBuilds = forced;

        var projected = VillageEdits.ProvenanceOf(site, layout);
        bool ringMachines = Belnozo.Items.RingGear.WrightAppears(WorldRings.TierAt(site.X, site.Z));
        // Base seeds are needed only where edits exist or the machine rule is forced away from the
        // ring's own. Otherwise every building draws its seed from the shared random, in placement
        // order.
        var seeds = projected is not null || ringBuilds != ringMachines
            ? BaseSeeds(projected?.Item1 ?? layout, style, ringMachines, random)
            : null;
        var floors = seeds is not null
            ? BaseFloors(site, projected?.Item1 ?? layout, ringMachines)
            : null;

        var reserved = new List<RectI>();
        foreach (var (building, _) in ordered)
        {
            if (!ringBuilds && "engineers_garage".Equals(building.Structure, StringComparison.OrdinalIgnoreCase)) continue;

            var prefab = StructureLibrary.Prefab(building.Structure, style);
            if (prefab is null) continue;

            // The plaza stands clear of every building's plot that is not in water.
            var reserve = PlotOf(site.X + building.X, site.Z + building.Z, building.Rotation,
                prefab.SizeX, prefab.SizeZ);
            // Drowned plots are not reserved, because those buildings will not be placed either.
            if (!DrownedPlot(reserve)) reserved.Add(reserve);
        }
        // The plaza goes into the list before any building, so the buildings' DoorGroundY reads
        // the ground the plaza has already flattened. That is why the reservations are gathered in
        // a separate first pass.
        into.Add(new PlazaFeature(site, plazaRadius, style, _terrain, reserved));

        foreach (var (building, index) in ordered)
        {
            if (!ringBuilds && "engineers_garage".Equals(building.Structure, StringComparison.OrdinalIgnoreCase)) continue;

            var prefab = StructureLibrary.Prefab(building.Structure, style);
            if (prefab is null) continue;

            int wx = site.X + building.X;
            int wz = site.Z + building.Z;

            var reserve = PlotOf(wx, wz, building.Rotation, prefab.SizeX, prefab.SizeZ);
            bool onSquare = OnSquare(in reserve, site.X, site.Z, plazaRadius);

            // The base plan's floor wins where it has one for this building.
            int groundY = DoorGroundY(into, site, prefab, wx, wz, building.Rotation, site.GroundY, 2);
            if (floors is not null)
            {
                // An index of -1 marks a building the edits added. It keeps its own door-levelled
                // floor rather than a base floor.
                int baseIndex = projected is { } floorEdits ? floorEdits.Item2[index] : index;
                if (baseIndex >= 0 && floors[baseIndex] is { } baseFloor)
                    groundY = baseFloor;
            }

            // The base plan's seed where it has one, else one from the site and place.
            ulong? seed = null;
            if (seeds is not null)
            {
                int seedIndex = projected is { } seedEdits ? seedEdits.Item2[index] : index;
                // An added building has no base seed, so it gets a hash of its structure, site and
                // place. That keeps it the same on every regeneration.
                seed = seedIndex >= 0 && seeds[seedIndex] is { } kept ? kept : AddedSeed(site, building);
            }

            var built = ApronFor(prefab.SizeX, prefab.SizeZ) == 0
                ? Prop(site, prefab, groundY, wx, wz, random, building.Rotation, seed)
                : Place(site, prefab, groundY, wx, wz, building.Rotation, random,
                    apron: onSquare ? 0 : VillageApron, seed: seed);
            if (!DrownedPlot(built.Footprint))
            {
                into.Add(built);
                // Floors are recorded only for buildings actually added, so a drowned building
                // leaves null at its index.
                floorsOut?[index] = groundY;

                AddHomeSign(into, prefab, built, Math.Sign(building.X), Math.Sign(building.Z));
                AddTownBoard(into, prefab, built, site);
            }
        }

        // Base buildings the edits no longer keep leave a cleared lot behind.
        if (projected is { } edits)
        {
            var roster = edits.Item1;
            var meant = edits.Item2.Where(o => o >= 0).ToHashSet();
            for (int i = 0; i < roster.Buildings.Count; i++)
            {
                if (meant.Contains(i)) continue;
                var building = roster.Buildings[i];
                if (!ringBuilds && "engineers_garage".Equals(building.Structure, StringComparison.OrdinalIgnoreCase)) continue;
                var kit = StructureLibrary.Prefab(building.Structure, style);
                if (kit is null) continue;
                var (ax, az, aw, ad) = StructureFeature.Anchor(site.X + building.X, site.Z + building.Z,
                    kit.SizeX, kit.SizeZ, building.Rotation);
                var slot = RectI.FromSize(ax, az, aw, ad);
                if (!DrownedPlot(slot))
                    into.Add(new ClearedLotFeature(slot.Expanded(ApronFor(kit.SizeX, kit.SizeZ) == 0 ? 4 : 7)));
            }
        }
    }

    /// <summary>The seeds a base layout's buildings are given, by index, rolled
    /// nearest the centre first; null for buildings that are not placed.</summary>
    private static ulong?[] BaseSeeds(SettlementLayout baseLayout, BuildStyle style, bool ringMachines, StructureRandom random)
    {
        var roster = baseLayout;
        var seeds = new ulong?[roster.Buildings.Count];
        var ordered = roster.Buildings
            .Select((building, index) => new { building, index })
            .OrderBy(t => t.building.X * t.building.X + t.building.Z * t.building.Z)
            .ThenBy(t => t.building.Structure, StringComparer.Ordinal);
        // This rolls in the same order, and skips the same buildings, as a base plan's Place and
        // Prop calls. Each building therefore gets the seed it would have drawn there, provided
        // the same fresh random is used.
        foreach (var k in ordered)
        {
            var building = k.building;
            int i = k.index;
            // Garages are skipped here exactly as in placement, so the remaining draws stay in
            // step.
            if (!ringMachines && "engineers_garage".Equals(building.Structure, StringComparison.OrdinalIgnoreCase)) continue;
            if (StructureLibrary.Prefab(building.Structure, style) is null) continue;
            seeds[i] = (ulong)random.Next();
        }
        return seeds;
    }

    /// <summary>
    /// The floor each of a base layout's buildings stands on when the village
    /// is planned without its edits, by index; computed once per site and
    /// layout and kept.
    /// </summary>
    private int?[] BaseFloors(SettlementSite site, SettlementLayout baseLayout, bool ringMachines)
    {
        var key = (site.X, site.Z, site.GroundY, site.Radius, baseLayout, ringMachines);
        if (_baseFloors.TryGetValue(key, out var cached)) return cached.Value;
        // The Lazy value is what makes the base plan run only once per key. Running it with Edit
        // cleared and the machine rule forced gives the unedited floors.
        return _baseFloors.GetOrAdd(key, k => Memo.Once(() =>
        {
            var baseSite = site;
            // SettlementSite is copied by value here, so clearing Edit affects only the base
            // plan's copy.
            baseSite.Edit = null;
            var (style, random, plazaRadius, _) = PartsOf(baseSite);
            var into = new List<WorldFeature> { new VillageGroundFeature(baseSite, _terrain) };
            var floors = new int?[baseLayout.Buildings.Count];
            PlanFromLayout(baseSite, baseLayout, style, random, plazaRadius, into,
                machinesAs: ringMachines, floorsOut: floors);
            return floors;
        })).Value;
    }

    /// <summary>A seed for a building the base plan has none for, from its
    /// structure, the site and its place, so the same site always gets the same one.</summary>
    private static ulong AddedSeed(SettlementSite site, SettlementLayoutBuilding building)
        => unchecked((uint)Belnozo.Items.StableHash.Of(building.Structure, site.X, site.Z, building.X, building.Z, building.Rotation));

    private StructureFeature Place(SettlementSite site, IPrefab prefab, int groundY, int x, int z, int rotation, StructureRandom random, int apron = 6, ulong? seed = null)
        => new(prefab, _terrain, x, z, groundY, rotation, seed ?? random.Next())
        {
            Apron = apron,
            TreeClearance = 7,
            PlatformSurface = BlockType.Dirt,
            PlatformFiller = BlockType.Stone,
        };
}
