/*
 * Lays out the levelled ground for an outpost and answers the working height of any column. The
 * constructor first lays fixed ground (the cliff loop, the wall band, the block footprint and
 * zero-lift building pads), then places the remaining buildings, loose chests and up to three
 * gates one at a time. Each goes beside its nearest placed neighbour, at a level that every source
 * placed so far admits. It then lays stepped lanes between pads that sit apart and out from gates.
 * HeightAt clamps a natural height into the window that every anchor and nearby lane station
 * allows, with an optional water brake applied last.
 */
using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>
/// The grounds an outpost is built on: a flat for the walled loop, the wall band, the block footprint
/// and every building's pad, each chest and gate placed as near its own natural level as the pads
/// already placed allow, and stepped lanes connecting pads that sit apart and leading out from the
/// gates to the surrounding land. <see cref="HeightAt(int, int, int)"/> then answers the working
/// height of any column against all of them.
/// </summary>
internal sealed class PoiGround
{
    /// <summary>How far one mark of rise reaches along the ground.</summary>
    public const int Face = 6;

    /// <summary>How many columns carry one mark of rise.</summary>
    public const int Pitch = 2;

    /// <summary>How far apart two neighbouring levels may be and still meet as one step.</summary>
    public const int LevelBand = 1;

    public const int YardBand = 0;

    public const int Seam = 2;

    /// <summary>How far a building's or the block footprint's pad reaches past its plan.</summary>
    public const int PadMargin = 6;

    /// <summary>Half the width of a chest's own pad.</summary>
    public const int ChestPadMargin = 4;

    /// <summary>How far the wall's reservation reaches past the wall line.</summary>
    public const int WallHold = 13;

    /// <summary>
    /// Used twice by the constructor: as the clamp width around a neighbour's level when a part
    /// lies within a level band of it, and as the least gap to that neighbour that earns a
    /// connecting lane.
    /// </summary>
    public const int LaneHalfWidth = 2;

    public const int LaneGrade = 1;

    /// <summary>How close the ground must already be to a level to count as meeting it.</summary>
    public const int LaneBand = 2;

    /// <summary>The most stations one lane may run.</summary>
    public const int MaxLane = 96;

    /// <summary>How far past every pad and lane the extent reaches.</summary>
    public const int ConeMargin = 24;

    /// <summary>
    /// Seal is the half-size of gate pads and lane stations, so each covers 5x5 columns and stays
    /// level within two marks. ExitDirections is how many headings WayIn tries, evenly spaced
    /// around the circle.
    /// </summary>
    private const int Seal = 2, ExitDirections = 32;

    /// <summary>
    /// When set, the allowed rise grows by one mark per column instead of in steps of Face every
    /// Pitch columns.
    /// </summary>
    private readonly bool _smooth;
    private readonly ITerrainSampler _terrain;
    /// <summary>
    /// Null when the blueprint has no walls or the wall line yields no region; OnWallGround then
    /// reports false everywhere.
    /// </summary>
    private readonly Patch _wall;
    /// <summary>
    /// Surveyed over Extent on first use only, so a HeightAt call that is answered before any
    /// braking never triggers the survey.
    /// </summary>
    private readonly Lazy<WaterBrake> _water;

    /// <summary>How far the ground may rise or fall at a distance from a level.</summary>
    public static int Rise(int d) => Face * ((d + Pitch - 1) / Pitch);

    /// <summary>How far from a level a drop of the given depth still has to be graded.</summary>
    public static int ReachFor(int need) =>
        need <= 0 ? 0 : Pitch * ((need + Face - 1) / Face) - 1;

    /// <summary>
    /// Smooth variants: for example need 7 reaches 7 columns here, against ReachFor(7) = 3 stepped,
    /// because Rise(3) = 12 is the first stepped rise that covers 7.
    /// </summary>
    private int RiseHere(int d) => _smooth ? Math.Max(d, 0) : Rise(d);
    private int ReachHere(int need) => _smooth ? Math.Max(need, 0) : ReachFor(need);

    /// <summary>Whether a column lies on the ground reserved for the wall.</summary>
    public bool OnWallGround(int x, int z) => _wall != null && _wall.Holds(x, z);

    /// <summary>The level the working ground is pulled toward.</summary>
    public int GroundY { get; }
    /// <summary>The enclosed ring drawn by the cliffs, or null where they enclose nothing.</summary>
    public RunRegion Loop { get; }
    /// <summary>The rectangle the ground is read through, the claim and every placed source plus a margin.</summary>
    public RectI Extent { get; }
    /// <summary>Whether the water survey has been made and found water.</summary>
    public bool WaterFound => _water.IsValueCreated && _water.Value != null;

    /// <summary>How many parts or stations could not be fitted between the levels already placed.</summary>
    public int Dropped { get; private set; }
    /// <summary>How many lane stations landed more than one level band from the station before.</summary>
    public int Kinks { get; private set; }

    /// <summary>How many pads are anchors.</summary>
    public int Pads => _anchors.Count(a => a is Pad);
    /// <summary>How many lanes were kept.</summary>
    public int LaneCount => _lanes.Count;
    /// <summary>How many stations all lanes hold.</summary>
    public int Stations => _lanes.Sum(l => l.Stations.Count);

    /// <summary>
    /// Every source HeightAt bounds columns against directly: fixed ground plus placed pads.
    /// </summary>
    private readonly List<Source> _anchors = [];
    private readonly List<Lane> _lanes = [];
    /// <summary>
    /// Anchors plus every lane station; Admit checks each new pad or station against all of these,
    /// so later lanes respect earlier ones.
    /// </summary>
    private readonly List<Source> _all = [];
    /// <summary>
    /// Ground laid before any part is priced; Covered and the wall-gate lookup read only these.
    /// </summary>
    private readonly List<Source> _fixed = [];

    /// <summary>
    /// Order matters: fixed ground must exist before Covered and the greedy placement, and every
    /// source must be in _all before Extent is widened around them.
    /// </summary>
    public PoiGround(PoiBlueprint blueprint, int siteX, int siteZ, int groundY,
        ITerrainSampler terrain, BuildStyle style, int claim,
        int? buildingLevel = null, bool smooth = false,
        (int Sx, int Sz)? openSide = null)
    {
        _terrain = terrain;
        _smooth = smooth;
        GroundY = groundY;
        Source wallRoot = null;

        var cliffs = new List<(int, int)>();
        cliffs.AddRange(from c in blueprint.Cliffs select (siteX + c.X, siteZ + c.Z));
        // A radius of zero adds no band around the cliff line, so Loop is null unless the cliffs
        // truly enclose ground.
        Loop = Enclosed(cliffs, 0);
        if (Loop != null)
        {
            // Flat blueprints hold the loop exactly at groundY; others allow one mark either way
            // before grading starts.
            Patch p = new Patch(Loop, groundY, blueprint.Flat ? 0 : LevelBand);
            wallRoot = p;
            AddFixed(p);
        }

        if (blueprint.Walls.Count > 0)
        {
            var walls = new List<(int, int)>();
            walls.AddRange(from c in blueprint.Walls select (siteX + c.X, siteZ + c.Z));
            // The wall line widened by WallHold is reserved even if it encloses nothing, so an
            // open wall run still gets ground.
            RunRegion reg = Enclosed(walls, WallHold);
            if (reg != null)
            {
                _wall = new Patch(reg, groundY, LevelBand);
                AddFixed(_wall);
                wallRoot ??= _wall;
            }
        }

        if (blueprint.Blocks.Count > 0)
        {
            int minX = blueprint.Blocks.Min(c => c.X), maxX = blueprint.Blocks.Max(c => c.X);
            int minZ = blueprint.Blocks.Min(c => c.Z), maxZ = blueprint.Blocks.Max(c => c.Z);
            var anchor = new RectI(siteX + minX, siteZ + minZ, siteX + maxX, siteZ + maxZ);
            var pad = new Pad(anchor.Expanded(PadMargin), groundY, 0);
            AddFixed(pad);
            wallRoot ??= pad;
        }

        // Each building's pad covers its plan and the walk out of its door; a building with a stated
        // lift of zero stands on the ground level, the others are placed as parts below.
        var priced = new List<Part>();
        foreach (PoiBuilding b in blueprint.Buildings)
        {
            IPrefab prefab = StructureLibrary.Prefab(b.Structure, style);
            if (prefab == null)
            {
                continue;
            }

            // Buildings with a positive lift are left out entirely and put no pad down here.
            if ((b.Lift ?? 0) > 0)
            {
                continue;
            }

            int x0 = siteX + b.X, z0 = siteZ + b.Z;
            (int minX, int minZ, int sizeX, int sizeZ) =
                StructureFeature.Anchor(x0, z0, prefab.SizeX, prefab.SizeZ, b.Rotation);
            RectI plan = RectI.FromSize(minX, minZ, sizeX, sizeZ);
            var area = plan.Expanded(PadMargin);
            // On each side that openSide points toward, the pad stops at the building's plan
            // instead of reaching PadMargin further. For example Sx = -1 keeps MinX at plan.MinX.
            if (openSide != null)
            {
                int sx = openSide.Value.Sx, sz = openSide.Value.Sz;
                area = new RectI(sx < 0 ? plan.MinX : area.MinX, sz < 0 ? plan.MinZ : area.MinZ,
                    sx > 0 ? plan.MaxX : area.MaxX, sz > 0 ? plan.MaxZ : area.MaxZ);
            }

            var door = StructureFeature.DoorWorld(prefab, minX, minZ, b.Rotation);
            if (door != null)
            {
                var (doorX, doorZ, stepX, stepZ, _) = door.Value;
                const int walk = 10;
                // The door's walk is a box from the door to ten steps out, widened by 8, then
                // merged into the pad area.
                RectI path = new RectI(Math.Min(doorX, doorX + stepX * walk), Math.Min(doorZ, doorZ + stepZ * walk),
                    Math.Max(doorX, doorX + stepX * walk), Math.Max(doorZ, doorZ + stepZ * walk)).Expanded(8);
                area = new RectI(Math.Min(area.MinX, path.MinX), Math.Min(area.MinZ, path.MinZ),
                    Math.Max(area.MaxX, path.MaxX), Math.Max(area.MaxZ, path.MaxZ));
            }

            // Reached only with a lift of zero, since positive lifts were skipped: such buildings
            // are fixed at groundY rather than priced.
            if (b.Lift.HasValue)
            {
                var pad = new Pad(area, groundY, 0);
                AddFixed(pad);
                wallRoot ??= pad;
            }
            else
            {
                // Priced buildings take the caller's level when given, else the smoothed natural
                // height at the building's anchor cell.
                priced.Add(new Part(area, buildingLevel ?? Natural(x0, z0), -1, 0));
            }
        }

        int buildingCount = priced.Count;
        foreach (PoiChest c in blueprint.Chests)
        {
            if (c.InteriorBuilding != null)
            {
                continue;
            }

            int x = siteX + c.X, z = siteZ + c.Z;
            // Only the building parts are checked (Take stops before the chests being appended),
            // so chests never swallow each other. A chest inside a building's pad gets no pad of
            // its own.
            if (!priced.Take(buildingCount).Any(p => p.Area.Contains(x, z)))
            {
                priced.Add(new Part(Square(x, z, ChestPadMargin), Natural(x, z), -1, 1));
            }
        }

        // At most three gates are priced; a part's Gate is its index into this list, which the
        // gate-lane pass uses later.
        List<PoiCell> grid = blueprint.Gates.Take(3).ToList();
        for (int i = 0; i < grid.Count; i++)
        {
            int x = siteX + grid[i].X, z = siteZ + grid[i].Z;
            priced.Add(new Part(Square(x, z, Seal), Natural(x, z), i, 1));
        }

        // Parts lying wholly on fixed ground are settled first and skip the greedy placement.
        foreach (Part p in priced)
        {
            if (Covered(p.Area))
            {
                // Covered: the fixed ground that answers for this area answers for the part too.
                p.Done = true;
                p.Placed = _fixed.FirstOrDefault(f => f.Gap(p.Area) == 0);
                // Only zero-half parts (buildings) get their own flat anchor at groundY; chests
                // and gates, with half 1, rely on the fixed source that touches them.
                if (p.Half < LevelBand)
                {
                    var pl = new Pad(p.Area, groundY, p.Half);
                    AddAnchor(pl);
                    p.Placed = pl;
                }
            }
        }

        // Greedy placement: each round picks the unplaced part closest to any anchor, so each part
        // is set beside ground already fixed. Ties keep the first part and anchor found. The loop
        // ends once every part is done, whether placed or dropped.
        while (true)
        {
            Part pick = null;
            Source beside = null;
            int bestGap = int.MaxValue;
            foreach (Part p in priced)
            {
                if (p.Done)
                {
                    continue;
                }
                else if (_anchors.Count == 0)
                {
                    // With no anchors yet, the part nearest the site centre goes first and keeps
                    // its raw level.
                    int g = Chebyshev(p.Area, siteX, siteZ);
                    if (g < bestGap)
                    {
                        bestGap = g;
                        pick = p;
                    }

                    continue;
                }

                foreach (Source anchor in _anchors)
                {
                    int g = anchor.Gap(p.Area);
                    if (g < bestGap)
                    {
                        bestGap = g;
                        pick = p;
                        beside = anchor;
                    }
                }
            }

            if (pick == null)
            {
                break;
            }

            pick.Done = true;
            int level = pick.Raw;
            if (beside != null)
            {
                int g = beside.Gap(pick.Area);
                // A touching or adjacent part stays within two marks of its neighbour. A farther
                // one may differ by as much as its gap: for example gap 0, neighbour 64, raw 70
                // gives 66; gap 5 would allow 69.
                int w = g <= LevelBand ? LaneHalfWidth : g;
                level = Math.Clamp(level, beside.Level - w, beside.Level + w);
            }

            // A part that no admissible level fits is counted and left unplaced, though it stays
            // marked done.
            if (!Admit(pick.Area, pick.Half, ref level))
            {
                Dropped++;
                continue;
            }

            var placed = new Pad(pick.Area, level, pick.Half);
            AddAnchor(placed);
            pick.Placed = placed;
            wallRoot ??= placed;
            // Pads at least two columns apart get a stepped lane between them; nearer ones meet
            // directly.
            if (beside != null && beside.Gap(pick.Area) >= LaneHalfWidth)
            {
                Connect(beside, placed);
            }
        }

        foreach (Part part in priced)
        {
            if (part.Gate >= 0)
            {
                Source root = part.Placed;
                if (root != null)
                {
                    PoiCell src = grid[part.Gate];
                    (float dx, float dz) = Outward(src.X, src.Z);
                    // Outward scales the larger component to exactly 1, so this comes to 41
                    // stations before the lane may stop on meeting land.
                    int longest = (int)MathF.Ceiling(40f * MathF.Max(MathF.Abs(dx), MathF.Abs(dz))) + 1;
                    RunOut(root, siteX + src.X, siteZ + src.Z, dx, dz, longest);
                }
            }
        }

        foreach (PoiCell gate in blueprint.WallGates)
        {
            int gx = siteX + gate.X, gz = siteZ + gate.Z;
            // A wall gate only gets a lane when some fixed source holds its cell; the lane starts
            // at that source's level.
            Source held = _fixed.FirstOrDefault(f => f.Holds(gx, gz));
            if (held != null)
            {
                (float dx, float dz) = Outward(gate.X, gate.Z);
                RunOut(held, gx, gz, dx, dz, 17);
            }
        }

        // A site with no gate of any kind still gets one way in, from its first placed ground.
        if (grid.Count == 0 && blueprint.WallGates.Count == 0 && wallRoot != null)
        {
            WayIn(wallRoot, siteX, siteZ);
        }

        // Starts from the claim square around the site and grows to cover every source, lane
        // stations included, plus ConeMargin.
        int wx0 = siteX - claim, wz0 = siteZ - claim;
        int wx1 = siteX + claim, wz1 = siteZ + claim;
        foreach (Source root in _all)
        {
            wx0 = Math.Min(wx0, root.Box.MinX - ConeMargin);
            wz0 = Math.Min(wz0, root.Box.MinZ - ConeMargin);
            wx1 = Math.Max(wx1, root.Box.MaxX + ConeMargin);
            wz1 = Math.Max(wz1, root.Box.MaxZ + ConeMargin);
        }

        Extent = new RectI(wx0, wz0, wx1, wz1);

        RectI extent = Extent;
        // The closure reads the local copy of the extent.
        _water = new Lazy<WaterBrake>(() => WaterBrake.Survey(terrain, extent),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The working height of a column: its natural height where every anchor and lane in
    /// reach allows it, else the nearest height they allow.</summary>
    public int HeightAt(int x, int z, int natural)
    {
        return HeightAt(x, z, natural, true);
    }

    /// <param name="brake">whether the water survey may narrow the allowed heights</param>
    internal int HeightAt(int x, int z, int natural, bool brake)
    {
        // The window starts unbounded; each source in reach can only narrow it.
        int lo = int.MinValue, hi = int.MaxValue;
        foreach (Source anchor in _anchors)
        {
            Bound(anchor, x, z, natural, ref lo, ref hi);
        }

        foreach (Lane lane in _lanes)
        {
            // A cheap pre-check per lane. Stations have Half = LaneBand, so no station's need
            // exceeds neededHere, and their Euclidean distance is never below the Chebyshev
            // distance to the lane box. A lane skipped here would bound nothing.
            int neededHere = Math.Max(Math.Abs(natural - lane.Low), Math.Abs(natural - lane.High)) - LaneBand;
            if (neededHere > 0 && Chebyshev(lane.Box, x, z) < ReachHere(neededHere))
            {
                foreach (Pad station in lane.Stations)
                {
                    Bound(station, x, z, natural, ref lo, ref hi);
                }
            }
        }

        // Columns already inside every window keep their natural height, and the water survey is
        // not consulted.
        if (natural >= lo && natural <= hi)
        {
            return natural;
        }

        if (brake)
        {
            _water.Value?.Brake(x, z, ref lo, ref hi);
        }

        // Conflicting windows resolve to the upper cap. Otherwise the natural height is clamped:
        // lo 60, hi 70, natural 75 gives 70.
        return lo > hi ? hi : natural < lo ? lo : natural > hi ? hi : natural;
    }

    /// <summary>
    /// Narrows lo/hi to what source s allows at this column. A natural height within s.Half of its
    /// level, or a column far enough away that the rise covers the difference, adds no bound.
    /// </summary>
    private void Bound(Source s, int x, int z, int natural, ref int lo, ref int hi)
    {
        int need = Math.Abs(natural - s.Level) - s.Half;
        if (need <= 0)
        {
            return;
        }

        // The distance is capped at reach, since anything at or past it is discarded anyway.
        int reach = ReachHere(need), d = s.Distance(x, z, reach);
        if (d >= reach)
        {
            return;
        }

        // Example, stepped: level 64, half 0, natural 80 gives need 16 and reach 5. At distance 2
        // the lift is 6, so hi drops to 70.
        int lift = RiseHere(d);
        lo = Math.Max(lo, s.Level - s.Half - lift);
        hi = Math.Min(hi, s.Level + s.Half + lift);
    }

    /// <summary>
    /// Intersects the level window every placed source allows for a box at its gap, then clamps the
    /// wanted level into it. It returns false when the windows share no level.
    /// </summary>
    private bool Admit(RectI box, int half, ref int level)
    {
        int lo = int.MinValue, hi = int.MaxValue;
        foreach (Source s in _all)
        {
            // Both halves count, plus the rise over the gap. For example a source at 64 with half
            // 1, a part with half 0 and gap 3 gives need 13, allowing 51 to 77.
            int need = s.Half + half + RiseHere(s.Gap(box));
            lo = Math.Max(lo, s.Level - need);
            hi = Math.Min(hi, s.Level + need);
        }

        if (lo > hi)
        {
            return false;
        }

        level = Math.Clamp(level, lo, hi);
        return true;
    }

    /// <summary>
    /// Fixed ground is also an anchor, and every anchor is in _all.
    /// </summary>
    private void AddFixed(Source s)
    {
        _fixed.Add(s);
        AddAnchor(s);
    }

    private void AddAnchor(Source s)
    {
        _anchors.Add(s);
        _all.Add(s);
    }

    /// <summary>
    /// True only when every column of the area lies in some fixed source. Cost grows with area
    /// times fixed-source count.
    /// </summary>
    private bool Covered(RectI area)
    {
        if (_fixed.Count == 0)
        {
            return false;
        }

        for (int z = area.MinZ; z <= area.MaxZ; z++)
        {
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                bool held = false;
                foreach (Source f in _fixed)
                {
                    if (f.Holds(x, z))
                    {
                        held = true;
                        break;
                    }
                }

                if (!held)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The lane runs from the point of `from` nearest `to`, to the point of `to` nearest that
    /// start.
    /// </summary>
    private void Connect(Source from, Source to)
    {
        (int x0, int z0) = from.NearestTo(to.Box);
        (int x1, int z1) = to.NearestTo(new RectI(x0, z0, x0, z0));
        // Span is the Chebyshev length, so one station per column along the longer axis; touching
        // ends need no lane.
        int span = Math.Max(Math.Abs(x1 - x0), Math.Abs(z1 - z0));
        if (span == 0)
        {
            return;
        }

        var lane = new Lane();
        int previous = from.Level;
        for (int i = 0; i <= span; i++)
        {
            float u = (float)i / span;
            int x = x0 + (int)MathF.Round((x1 - x0) * u), z = z0 + (int)MathF.Round((z1 - z0) * u);
            // Wanted levels interpolate between the two ends: from 64 to 70 over span 6 gives 64,
            // 65 and so on up to 70.
            int wanted = (int)MathF.Round(float.Lerp(from.Level, to.Level, u));
            if (!Station(lane, x, z, wanted, previous))
            {
                // A station that cannot be admitted ends the lane, but stations already laid are
                // kept.
                break;
            }

            previous = lane.Stations[^1].Level;
        }

        Keep(lane);
    }

    /// <summary>
    /// Walks outward from a gate cell in steps of (dx, dz). Stations touching the source hold its
    /// level; beyond it each station moves toward the land by at most one mark. For example
    /// previous 64 and land 70 gives 65, then 66.
    /// </summary>
    private void RunOut(Source from, int x0, int z0, float dx, float dz, int least)
    {
        var lane = new Lane();
        int previous = from.Level;
        for (int i = 1; i <= MaxLane; i++)
        {
            int x = x0 + (int)MathF.Round(dx * i), z = z0 + (int)MathF.Round(dz * i);
            int here = Land(x, z);
            bool found = from.Gap(Square(x, z, Seal)) == 0;
            if (!Station(lane, x, z, found ? from.Level : previous + Math.Clamp(here - previous, -LevelBand, LevelBand),
                    previous))
            {
                break;
            }

            previous = lane.Stations[^1].Level;

            // The lane stops once it has run at least `least` stations beyond the source and the
            // land is within a level band of it; otherwise it stops after MaxLane stations or on a
            // failed station.
            if (!found && i >= least && Math.Abs(here - previous) <= LevelBand)
                break;
        }

        Keep(lane);
    }

    /// <summary>
    /// Leads a lane out of a source that no gate opens: of the exit directions, the one whose ground
    /// meets the source's level soonest, unless the edge already meets it or no direction reaches it.
    /// </summary>
    private void WayIn(Source rooted, int siteX, int siteZ)
    {
        // The start is the site centre when the source holds it, else the centre of the source's
        // box.
        RectI box = rooted.Box;
        int x0 = rooted.Holds(siteX, siteZ) ? siteX : (box.MinX + box.MaxX) / 2;
        int z0 = rooted.Holds(siteX, siteZ) ? siteZ : (box.MinZ + box.MaxZ) / 2;
        int bestGap = int.MaxValue;
        (int x, int z, float dx, float dz) best = default;
        for (int dir = 0; dir < ExitDirections; dir++)
        {
            float angle = dir * MathF.Tau / ExitDirections;
            (float dx, float dz) = Outward(MathF.Cos(angle), MathF.Sin(angle));
            int x = x0, z = z0;
            bool exited = false;
            // Steps out along the heading until the first column the source does not hold, giving
            // up after 600 steps.
            for (int i = 0; i < 600; i++)
            {
                x = x0 + (int)MathF.Round(dx * i);
                z = z0 + (int)MathF.Round(dz * i);
                if (rooted.Holds(x, z))
                {
                    continue;
                }

                exited = true;
                break;
            }

            if (!exited)
            {
                continue;
            }

            int gap = CostOut(rooted.Level, x, z, dx, dz);
            if (gap < bestGap)
            {
                bestGap = gap;
                best = (x, z, dx, dz);
            }
        }

        // No lane is laid when the ground within one step already meets the level, or when no
        // heading reaches it.
        if (bestGap <= LevelBand || bestGap == int.MaxValue)
        {
            return;
        }

        // Starts one step back so the lane's first station lands on the exit column; a `least` of
        // 1 lets it stop as soon as it meets the land.
        RunOut(rooted, best.x - (int)MathF.Round(best.dx), best.z - (int)MathF.Round(best.dz), best.dx, best.dz, 1);
    }

    /// <summary>
    /// Scores a heading by how many one-mark steps a simulated lane needs before meeting the land.
    /// It returns 0 when the exit already lies within LaneBand, and int.MaxValue when it reaches
    /// sea level or a river, or does not meet within MaxLane.
    /// </summary>
    private int CostOut(int level, int x0, int z0, float dx, float dz)
    {
        if (Math.Abs(Land(x0, z0) - level) <= LaneBand)
        {
            return 0;
        }

        for (int i = 1; i <= MaxLane; i++)
        {
            int x = x0 + (int)MathF.Round(dx * i), z = z0 + (int)MathF.Round(dz * i);
            int here = Land(x, z);
            if (here <= _terrain.SeaLevel || _terrain.IsRiver(x, z))
            {
                return int.MaxValue;
            }

            level += Math.Clamp(here - level, -LevelBand, LevelBand);
            if (Math.Abs(here - level) <= LevelBand)
            {
                return i;
            }
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Lays one 5x5 station at the admitted level. Stations enter _all but not the anchors, so
    /// HeightAt sees them only through their lane.
    /// </summary>
    private bool Station(Lane lane, int x, int z, int wanted, int previous)
    {
        RectI box = Square(x, z, Seal);
        int level = wanted;
        if (!Admit(box, Seal, ref level))
        {
            Dropped++;
            return false;
        }

        // Admit's clamp can move a station away from its wanted level; a step of more than one
        // mark from the previous station is counted as a kink.
        if (lane.Stations.Count > 0 && Math.Abs(level - previous) > LevelBand)
        {
            Kinks++;
        }

        var result = new Pad(box, level, Seal);
        lane.Add(result);
        _all.Add(result);

        return true;
    }

    /// <summary>
    /// Lanes whose first station failed are discarded.
    /// </summary>
    private void Keep(Lane lane)
    {
        if (lane.Stations.Count > 0)
        {
            _lanes.Add(lane);
        }
    }

    /// <summary>
    /// Parts are priced on the smoothed natural height, while lanes use Land's raw height.
    /// </summary>
    private int Natural(int x, int z)
    {
        return PlazaFeature.SmoothedNatural(_terrain, x, z);
    }

    private int Land(int x, int z)
    {
        return _terrain.NaturalHeight(x, z);
    }

    /// <summary>
    /// Scales a direction so its larger component is ±1, making each step advance one column on the
    /// main axis. A near-zero vector falls back to +X.
    /// </summary>
    private static (float, float) Outward(float x, float z)
    {
        float scale = MathF.Max(MathF.Abs(x), MathF.Abs(z));
        return scale < 1e-3f ? (1, 0) : (x / scale, z / scale);
    }

    private static RectI Square(int x, int z, int half)
    {
        return new RectI(x - half, z - half, x + half, z + half);
    }

    /// <summary>
    /// Chebyshev distance from a column to the rectangle; 0 inside.
    /// </summary>
    private static int Chebyshev(RectI r, int x, int z)
    {
        return Math.Max(Math.Max(r.MinX - x, x - r.MaxX), Math.Max(Math.Max(r.MinZ - z, z - r.MaxZ), 0));
    }

    /// <summary>
    /// Euclidean distance from a column to the rectangle, rounded up to a whole number. For example
    /// offsets 3 and 4 give 5, and 1 and 1 give 2.
    /// </summary>
    private static int Round(RectI r, int x, int z)
    {
        int a = Math.Max(Math.Max(r.MinX - x, x - r.MaxX), 0);
        int b = Math.Max(Math.Max(r.MinZ - z, z - r.MaxZ), 0);
        if (a == 0)
        {
            return b;
        }

        if (b == 0)
        {
            return a;
        }

        // The two loops correct any floating-point error in Math.Sqrt so the result is exactly the
        // integer ceiling of the root.
        long s = (long)a * a + (long)b * b;
        int root = (int)Math.Sqrt(s);
        while ((long)root * root < s)
        {
            root++;
        }

        while (root > 0 && (long)(root - 1) * (root - 1) >= s)
        {
            root--;
        }

        return root;
    }

    /// <summary>
    /// Chebyshev gap between two rectangles: 0 when they overlap or share a column, 1 when they are
    /// side by side.
    /// </summary>
    private static int RectGap(RectI a, RectI b)
    {
        return Math.Max(
            Math.Max(Math.Max(a.MinX - b.MaxX, b.MinX - a.MaxX), Math.Max(a.MinZ - b.MaxZ, b.MinZ - a.MaxZ)), 0);
    }

    /// <summary>
    /// A coordinate within [lo, hi] nearest the other interval. For example lo 0, hi 10 against 4
    /// to 20 gives the overlap's midpoint, 7.
    /// </summary>
    private static int Toward(int lo, int hi, int otherLo, int otherHi)
    {
        if (otherHi < lo)
        {
            return lo;
        }

        if (otherLo > hi)
        {
            return hi;
        }

        return (Math.Max(lo, otherLo) + Math.Min(hi, otherHi)) / 2;
    }

    /// <summary>The ground a line of cells encloses, together with the line itself widened by
    /// <paramref name="hold"/>; null where the line encloses nothing and holds nothing.</summary>
    internal static RunRegion Enclosed(IReadOnlyCollection<(int x, int z)> line, int hold)
    {
        if (line.Count == 0)
        {
            return null;
        }

        // The margin leaves room around the line so the radius-2 thickening, the hold band and the
        // border flood never run off the grid.
        int margin = Math.Max(hold, 2) + 2;
        int x0 = line.Min(c => c.x) - margin;
        int z0 = line.Min(c => c.z) - margin;
        int w = line.Max(c => c.x) + margin - x0 + 1;
        int h = line.Max(c => c.z) + margin - z0 + 1;
        var wall = new bool[w * h];
        foreach ((int x, int z) in line)
        {
            wall[(z - z0) * w + (x - x0)] = true;
        }

        // Thickening by 2 closes small breaks in the line before the flood, so a gappy ring still
        // encloses.
        bool[] thick = Dilate(wall, w, h, 2);
        bool[] outside = Flood(thick, w, h);
        // Removes the outer half of the thickened band from the mask while keeping the line
        // itself. The mask is then the line, its inner band and the interior.
        bool[] nearOutside = Dilate(outside, w, h, 2);
        var mask = new bool[w * h];
        bool enclosed = false;
        for (int i = 0; i < mask.Length; i++)
        {
            // Enclosure counts only when some mask cell lies beyond the thickened band, meaning
            // real interior exists.
            if (!outside[i] && (!nearOutside[i] || wall[i]))
            {
                mask[i] = true;
                if (!thick[i])
                {
                    enclosed = true;
                }
            }
        }

        if (!enclosed)
        {
            Array.Clear(mask);
        }

        // A positive hold always adds the widened line, so the result is non-null for any
        // non-empty line.
        if (hold > 0)
        {
            bool[] held = Dilate(wall, w, h, hold);
            for (int i = 0; i < mask.Length; i++)
            {
                mask[i] |= held[i];
            }
        }
        else if (!enclosed)
        {
            return null;
        }

        return RunRegion.FromMask(mask, x0, z0, w, h);
    }

    /// <summary>
    /// Square (Chebyshev) dilation by r, done as a row pass then a column pass, each sweeping both
    /// ways with the last set index. The half-range sentinels keep the subtraction from overflowing
    /// while staying far out of reach.
    /// </summary>
    private static bool[] Dilate(bool[] mask, int w, int h, int r)
    {
        var rows = new bool[mask.Length];
        for (int z = 0; z < h; z++)
        {
            int last = int.MinValue / 2;
            for (int x = 0; x < w; x++)
            {
                if (mask[z * w + x])
                {
                    last = x;
                }

                if (x - last <= r)
                {
                    rows[z * w + x] = true;
                }
            }

            last = int.MaxValue / 2;
            for (int x = w - 1; x >= 0; x--)
            {
                if (mask[z * w + x])
                {
                    last = x;
                }

                if (last - x <= r)
                {
                    rows[z * w + x] = true;
                }
            }
        }

        var result = new bool[mask.Length];
        for (int x = 0; x < w; x++)
        {
            int last = int.MinValue / 2;
            for (int z = 0; z < h; z++)
            {
                if (rows[z * w + x])
                {
                    last = z;
                }

                if (z - last <= r)
                {
                    result[z * w + x] = true;
                }
            }

            last = int.MaxValue / 2;
            for (int z = h - 1; z >= 0; z--)
            {
                if (rows[z * w + x])
                {
                    last = z;
                }

                if (last - z <= r)
                {
                    result[z * w + x] = true;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// 4-connected flood from every border cell not on the barrier, yielding the cells reachable
    /// from outside.
    /// </summary>
    private static bool[] Flood(bool[] barrier, int w, int h)
    {
        var outside = new bool[barrier.Length];
        var stack = new Stack<int>();

        // Marks a cell before pushing it, so each cell is pushed at most once.
        void Seed(int i)
        {
            if (barrier[i] || outside[i])
            {
                return;
            }

            outside[i] = true;
            stack.Push(i);
        }

        for (int x = 0; x < w; x++)
        {
            Seed(x);
            Seed((h - 1) * w + x);
        }

        for (int z = 0; z < h; z++)
        {
            Seed(z * w);
            Seed(z * w + w - 1);
        }

        while (stack.Count > 0)
        {
            int i = stack.Pop();
            int x = i % w, z = i / w;
            if (x > 0)
            {
                Seed(i - 1);
            }

            if (x < w - 1)
            {
                Seed(i + 1);
            }

            if (z > 0)
            {
                Seed(i - w);
            }

            if (z < h - 1)
            {
                Seed(i + w);
            }
        }

        return outside;
    }

    /// <summary>
    /// A placed ground: a level with a band of Half marks either way needing no grading, plus the
    /// geometry queries placement and height bounding use.
    /// </summary>
    private abstract class Source
    {
        public int Level;
        public readonly int Half;

        protected Source(int level, int half)
        {
            Level = level;
            Half = half;
        }

        public abstract RectI Box { get; }
        public abstract int Distance(int x, int z, int cap);
        public abstract int Gap(RectI area);
        public abstract bool Holds(int x, int z);
        public abstract (int, int) NearestTo(RectI area);
    }

    private sealed class Pad : Source
    {
        private readonly RectI _area;

        public Pad(RectI area, int level, int half) : base(level, half)
        {
            _area = area;
        }

        public override RectI Box => _area;

        /// <summary>
        /// Euclidean distance to the rectangle, capped at cap.
        /// </summary>
        public override int Distance(int x, int z, int cap) => Math.Min(cap, Round(_area, x, z));

        public override int Gap(RectI other) => RectGap(_area, other);

        public override bool Holds(int x, int z) => _area.Contains(x, z);

        public override (int, int) NearestTo(RectI other) =>
            (Toward(_area.MinX, _area.MaxX, other.MinX, other.MaxX),
                Toward(_area.MinZ, _area.MaxZ, other.MinZ, other.MaxZ));
    }

    /// <summary>
    /// Ground shaped by an irregular region; every query defers to it.
    /// </summary>
    private sealed class Patch : Source
    {
        public readonly RunRegion Region;

        public Patch(RunRegion region, int level, int half) : base(level, half)
        {
            Region = region;
        }

        public override RectI Box => Region.Box;

        public override int Distance(int x, int z, int cap) => Region.Distance(x, z, cap);

        public override int Gap(RectI other) => Region.Gap(other);

        public override bool Holds(int x, int z) => Region.Contains(x, z);

        public override (int, int) NearestTo(RectI other) => Region.NearestTo(other);
    }

    /// <summary>
    /// A run of stations, with its bounding box and level range kept up to date for the pre-check
    /// in HeightAt.
    /// </summary>
    private sealed class Lane
    {
        public readonly List<Pad> Stations = [];
        /// <summary>
        /// Starts inverted so the first station's box replaces it outright.
        /// </summary>
        public RectI Box = new RectI(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
        public int Low = int.MaxValue;
        public int High = int.MinValue;

        public void Add(Pad station)
        {
            Stations.Add(station);
            RectI box = station.Box;
            Box = new RectI(Math.Min(Box.MinX, box.MinX), Math.Min(Box.MinZ, box.MinZ),
                Math.Max(Box.MaxX, box.MaxX), Math.Max(Box.MaxZ, box.MaxZ));
            Low = Math.Min(Low, station.Level);
            High = Math.Max(High, station.Level);
        }
    }

    /// <summary>
    /// A building, chest or gate waiting for a level.
    /// </summary>
    private sealed class Part
    {
        public readonly RectI Area;
        /// <summary>
        /// The level the part would like before clamping.
        /// </summary>
        public readonly int Raw;
        /// <summary>
        /// Index into the gate list, or -1 for buildings and chests.
        /// </summary>
        public readonly int Gate;
        public readonly int Half;
        public Source Placed;
        public bool Done;

        public Part(RectI area, int raw, int gate, int half)
        {
            Area = area;
            Raw = raw;
            Gate = gate;
            Half = half;
        }
    }
}
