using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The Drafters' Offices in villages, at most one per village layout.
///
/// A placement puts the office's door toward a street within reach, straight out of the door,
/// with a clear front yard. The office must stand on ground no other thing in the village
/// claims. Adding it must leave the village's cliff rim and hard reach exactly as they were.
/// An upkeep check reports what is wrong with an office that a layout file already holds.
/// A second check confirms that an edited layout only adds to the original.
/// The class also counts how well the offices cover each ring of villages.
/// </summary>
public static class DrafterOffices
{
    public static string Structure => "drafters_office";

    // The margins kept around each kind of thing on the plane.
    public const int YardApart = 4;
    public const int PropApart = 2;
    public const int ThingApart = 2;
    public const int TreeApart = 8;
    public const int PlotApart = 4;
    public const int WallApart = 16;
    public const int GateApart = 16;
    public const int BalloonApart = 10;
    public const int CliffApart = 8;
    public const int PlazaKeep = 30;

    // How far from the square, in voxels, the office may stand.
    public const int Reach = 150;

    // How far a front yard reaches before there must be a street, and how far the
    // walk to one may run.
    public const int PathLongest = 32;
    public const int LaneSide = 1;
    public const int FrontDepth = 8;
    public const int FrontSide = 2;

    /// <summary>The farthest a village in rings 1 to 3 may stand from an office, in voxels.</summary>
    public const int FarthestTarget = 3000;

    /// <summary>
    /// The office's footprint and its back door: the door's X, and its span along Z
    /// from <b>DoorZ0</b> to <b>DoorZ1</b> inclusive.
    /// </summary>
    public readonly record struct Shape(int SizeX, int SizeZ, int DoorX, int DoorZ0, int DoorZ1)
    {
        public int Span => DoorZ1 - DoorZ0 + 1;
    }

    /// <summary>
    /// Where the office stands, the cells opened as street from its door, and how many
    /// steps out of the door the street is.
    /// </summary>
    public sealed record Placement(int X, int Z, int Rotation, IReadOnlyList<(int X, int Z)> Path, int PathSteps);

    /// <summary>
    /// The office's footprint and back-door face from its parsed definition, or null
    /// when there is no definition or no front door.
    /// </summary>
    public static Shape? ShapeOf(StructureDefinition? definition)
    {
        if (definition == null) return null;
        var back = FreeBuilding.FrontOf(definition.Doors, static d => d.Face);
        if (back == null) return null;
        return new Shape(definition.SizeX, definition.SizeZ, back.X1, back.Z0, back.Z1);
    }

    // ----- Where a village may have one -----

    private static bool Has(SettlementLayout layout, string structure) =>
        layout.Buildings.Any(b => b.Structure.Equals(structure, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// <b>Why a village would not take one</b>, or null when it would. It must be a village
    /// that is not a ruin, with a share of the world, and neither the story town's nor the
    /// smith town's layout. <paramref name="library"/> is the whole library because those two
    /// towns are among its layouts.
    /// </summary>
    public static string? NotACandidate(SettlementLayout layout, IReadOnlyList<SettlementLayout> library)
    {
        if (!string.Equals(layout.Kind, "village", StringComparison.OrdinalIgnoreCase))
            return "not a village layout";
        if (layout.WallsRuined) return "a ruin";
        // A zero chance disqualifies a layout only when some other layout has a share; if every
        // chance is zero, none is ruled out for it.
        if (layout.Chance <= 0 && library.Any(l => l.Chance > 0)) return "no share of the world (chance 0)";
        if (StoryTown.StoryLayout(library) is { } story && story.Id == layout.Id) return "the story town's layout";
        if (StoryTown.SmithLayout(library) is { } smith && smith.Id == layout.Id) return "the smith town's layout";
        return null;
    }

    /// <summary>
    /// The candidate layouts' ids in ordinal order, in groups of <paramref name="every"/>.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Groups(
        IReadOnlyList<SettlementLayout> library, int every = 3)
    {
        // Zero or a negative size would make Chunk throw, so the group size is clamped to at least
        // one.
        every = Math.Max(1, every);
        // A candidate that already holds an office stays in the groups, so a group may include
        // layouts that need no placement.
        var ids = library.Where(l => NotACandidate(l, library) == null)
            .OrderBy(static l => l.Id, StringComparer.Ordinal).Select(static l => l.Id).ToArray();
        IReadOnlyList<IReadOnlyList<string>> groups =
            [.. ids.Chunk(every).Select(static group => (IReadOnlyList<string>)group)];
        return groups;
    }

    // ----- Finding a place -----

    /// <summary>
    /// One village's plane for the office. It marks the streets and keeps a margin around
    /// every other thing and around the square. <paramref name="except"/> is left out, so
    /// an office that is already placed does not block itself.
    /// </summary>
    private static Plane PlaneOf(SettlementLayout layout,
        Func<string, (int X, int Z)?> sizeOf, int roadMargin, SettlementLayoutBuilding? except = null)
    {
        var plane = new Plane();

        foreach (var road in layout.Roads)
        {
            plane.MarkRoad(road.X, road.Z);
            // A lane margin of -1 skips the lane grid entirely, so a street widens the footprint
            // margin only and never blocks the walk out of a door that ends on it.
            plane.Block(road.X, road.Z, roadMargin, laneMargin: -1);   // a road never blocks the lane
        }

        foreach (var building in layout.Buildings)
        {
            if (ReferenceEquals(building, except)) continue;
            if (sizeOf(building.Structure) is not { } size) continue;
            var (sx, sz) = size;
            var (x0, z0, x1, z1) = StructureFeature.Anchor(building.X, building.Z, sx, sz, building.Rotation);
            // A building with no apron gets the smaller footprint margin and only one cell of lane
            // margin, so the lane can pass close by its door.
            var open = SettlementSource.ApronFor(sx, sz) == 0;                  // a flush building keeps its door
            plane.Block(RectI.FromSize(x0, z0, x1, z1), open ? YardApart / 2 : YardApart, open ? 1 : YardApart / 2);
        }

        foreach (var prop in layout.Props) plane.Block(prop.X, prop.Z, PropApart, 1);
        foreach (var tree in layout.Trees) plane.Block(tree.X, tree.Z, TreeApart, 1);
        foreach (var plot in layout.Plots) plane.Block(plot.X, plot.Z, PlotApart, 1);
        foreach (var seg in layout.Walls) plane.Block(seg.X, seg.Z, WallApart, 3);
        foreach (var gate in layout.WallGates) plane.Block(gate.X, gate.Z, WallApart, 3);
        foreach (var path in layout.Gates) plane.Block(path.X, path.Z, GateApart, 6);
        foreach (var cliff in layout.Cliffs) plane.Block(cliff.X, cliff.Z, CliffApart, 3);
        // The grid covers ±200, so an office at Reach 150 with margins up to 16 stays inside it.
        if (layout.BalloonStation is { } balloon) plane.Block(balloon.X, balloon.Z, BalloonApart, 3);
        plane.BlockSquare();
        plane.Seal();
        return plane;
    }

    /// <summary>The unit step the door faces, as (dX, dZ) on the plan.</summary>
    private static (int X, int Z) Facing(int rotation) => (rotation & 3) switch
    {
        1 => (0, 1),
        2 => (-1, 0),
        3 => (0, -1),
        _ => (1, 0),
    };

    /// <summary>
    /// The office's footprint and the back door's span in plan coordinates. It also returns
    /// the step out of the door and the step along the span.
    /// </summary>
    private static (RectI Rect, (int X, int Z)[] Span, (int X, int Z) Out, (int X, int Z) Across) DoorOf(
        Shape shape, int cx, int cz, int rotation)
    {
        var (x0, z0, x1, z1) = StructureFeature.Anchor(cx, cz, shape.SizeX, shape.SizeZ, rotation);
        var span = new (int X, int Z)[shape.Span];
        for (var j = 0; j < span.Length; j++)
            span[j] = StructureFeature.Cell(x0, z0, shape.SizeX, shape.SizeZ, rotation, shape.DoorX, shape.DoorZ0 + j);
        var outside = Facing(rotation);
        // With a one-cell door there is no second cell to take the direction from, so the step
        // across is the outward step turned a quarter: facing (1, 0) gives (0, 1).
        var across = span.Length > 1
            ? (X: span[1].X - span[0].X, Z: span[1].Z - span[0].Z)
            : (X: -outside.Z, Z: outside.X);
        return (RectI.FromSize(x0, z0, x1, z1), span, outside, across);
    }

    /// <summary>The cell <paramref name="lane"/> across the doorway at <paramref name="step"/> out of it.</summary>
    private static (int X, int Z) Lane(
        (int X, int Z)[] span, (int X, int Z) outside, (int X, int Z) across, int lane, int step) =>
        (span[0].X + across.X * lane + outside.X * step,
         span[0].Z + across.Z * lane + outside.Z * step);

    /// <summary>
    /// What lies in the way of the doorway. The front yard, <see cref="FrontSide"/> either
    /// side of the door and <see cref="FrontDepth"/> out of it, must be clear of everything
    /// but street. The first street <b>within <see cref="PathLongest"/> voxels straight
    /// out</b> must be reached over free lane. The cells walked on the way become
    /// <paramref name="path"/>.
    /// </summary>
    private static FrontResult Front(Plane plane, Shape shape, ((int X, int Z)[] Span, (int X, int Z) Out, (int X, int Z) Across) door,
        out List<(int X, int Z)> path, out int steps)
    {
        path = [];
        steps = 0;
        // The yard runs FrontSide lanes past each edge of the door: a three-wide door checks lanes
        // -2 to 4, seven wide, for FrontDepth rows. Street cells are allowed in it.
        for (var step = 1; step <= FrontDepth; step++)
            for (var lane = -FrontSide; lane <= shape.Span - 1 + FrontSide; lane++)
            {
                var (x, z) = Lane(door.Span, door.Out, door.Across, lane, step);
                // Only the lane grid counts here; the footprint grid is ignored, so a wide
                // footprint margin around a tree or wall does not close a yard by itself.
                if (plane.LaneBlocked(x, z) && !plane.IsRoad(x, z)) return FrontResult.YardBlocked;
            }
        // The street test comes before the lane test at each step, so the row that holds the
        // street adds no path cells and is not itself checked for blocking.
        for (var step = 1; step <= PathLongest; step++)
        {
            var street = false;
            for (var lane = 0; lane < shape.Span; lane++)
            {
                var (x, z) = Lane(door.Span, door.Out, door.Across, lane, step);
                street |= plane.IsRoad(x, z) && (step > 1 || lane == 0);
            }
            if (street) { steps = step; return FrontResult.Reached; }
            // The walked lane is one cell wider than the door on each side, matching LaneSide, and
            // every such cell that is not already street is opened as street.
            for (var lane = -1; lane <= shape.Span - 1 + 1; lane++)
            {
                var (x, z) = Lane(door.Span, door.Out, door.Across, lane, step);
                if (plane.LaneBlocked(x, z)) return FrontResult.LaneBlocked;
                if (!plane.IsRoad(x, z)) path.Add((x, z));
            }
        }
        return FrontResult.NoStreet;
    }

    private enum FrontResult { Reached, YardBlocked, LaneBlocked, NoStreet }

    /// <summary>Adds the office at <paramref name="at"/> and opens the way <b>straight out of the door</b>.</summary>
    internal static SettlementLayout With(SettlementLayout layout, Placement at)
    {
        var copy = layout.Copy();
        copy.Buildings.Add(new SettlementLayoutBuilding
            { Structure = Structure, X = at.X, Z = at.Z, Rotation = at.Rotation });
        foreach (var (x, z) in at.Path) copy.Roads.Add(new SettlementLayoutCell { X = x, Z = z });
        return copy;
    }

    // The site the village's rim and reach are measured on.
    private static readonly SettlementSite RuleSite =
        new(0, 0, 64, 86, "drafters", Biome.Plains, float.PositiveInfinity, null, null, null, 0);

    /// <summary>
    /// Why the layout with the office would have a different cliff rim or hard reach from
    /// the layout without it, or null when both stay the same.
    /// </summary>
    internal static string? MovesTheWorld(SettlementLayout without, SettlementLayout with)
    {
        // Both rims are built on the same fixed site, so any difference can only come from the
        // added building and its path cells.
        var a = VillageGroundFeature.BuildRim(in RuleSite, without);
        var b = VillageGroundFeature.BuildRim(in RuleSite, with);
        for (var bearing = 0; bearing < a.Length; bearing++)
            if (a[bearing] != b[bearing])
                return $"it would push the village's cliff rim out at bearing {bearing} ({a[bearing]:0.0} to {b[bearing]:0.0})";
        var ra = VillageFootprint.RHard(in RuleSite, [without]);
        var rb = VillageFootprint.RHard(in RuleSite, [with]);
        return ra == rb ? null : $"it would move the village's hard reach ({ra:0.0} to {rb:0.0})";
    }

    /// <summary>
    /// The village's best place for a Drafters' Office, or null with <paramref name="why"/>.
    /// The place needs free ground for the footprint, a clear front yard, and a street within
    /// <see cref="PathLongest"/> voxels straight out of the door. It must also leave the
    /// village's cliff rim and reach as they were. Shorter walks to the street come first,
    /// then places nearer the square.
    /// </summary>
    public static Placement? Find(SettlementLayout layout, Shape shape,
        Func<string, (int X, int Z)?> sizeOf, out string why)
    {
        why = "";
        if (Has(layout, Structure)) { why = "it already has one"; return null; }
        // A road margin of 1 keeps the footprint one cell off every street; the upkeep check uses
        // -1 so that streets it opened under its own doorway do not count against it.
        var plane = PlaneOf(layout, sizeOf, roadMargin: 1);

        var preferred = new List<(int Order, long Distance, int X, int Z, int Rotation, List<(int X, int Z)> Path)>();
        var leastWorry = 0;
        var free = 0;
        var yardBlocked = 0;
        var noStreet = 0;
        var blockedStep = 0;
        // The scan visits 4 × 301 × 301 = 362,404 anchors, which is why the footprint test reads
        // prefix sums instead of walking each rectangle.
        for (var rotation = 0; rotation < 4; rotation++)
            for (var oz = -Reach; oz <= Reach; oz++)
                for (var ox = -Reach; ox <= Reach; ox++)
                {
                    var door = DoorOf(shape, ox, oz, rotation);
                    // Bounds are tested on the rotated footprint rather than the anchor, so a long
                    // side cannot poke past Reach.
                    if (door.Rect.MinX < -Reach || door.Rect.MaxX > Reach ||
                        door.Rect.MinZ < -Reach || door.Rect.MaxZ > Reach || plane.FootBlocked(door.Rect)) continue;
                    free++;
                    var front = Front(plane, shape, (door.Span, door.Out, door.Across), out var path, out var steps);
                    if (front != FrontResult.Reached)
                    {
                        if (front == FrontResult.YardBlocked) yardBlocked++;
                        else if (front == FrontResult.NoStreet) noStreet++;
                        else blockedStep++;
                        continue;
                    }
                    leastWorry++;            // a street within reach, so the door opens as a door
                    // Distance is the squared distance from the square in long, so no square root
                    // is needed and ordering is kept.
                    preferred.Add((steps, (long)ox * ox + (long)oz * oz, ox, oz, rotation, path));
                }

        if (preferred.Count == 0)
        {
            why = free == 0 ? "no free ground the size of the office on its plane"
                : $"{free} free spots, none with a street within {PathLongest} voxels straight out from the door and the front yard clear ({yardBlocked} had something in the front yard, {blockedStep} something in the way to the street, {noStreet} no street ahead)";
            return null;
        }

        // Nearest first: the door stands by the square.
        var moved = 0;
        // Ties on steps and distance are broken by X, Z and rotation, so the same layout always
        // yields the same placement.
        foreach (var (order, _, x, z, rotation, path) in preferred.OrderBy(static c => c.Order)
                     .ThenBy(static c => c.Distance).ThenBy(static c => c.X).ThenBy(static c => c.Z).ThenBy(static c => c.Rotation))
        {
            // Each try rebuilds the rim and reach twice, so at most 4000 sorted candidates are
            // tested; after that the message reports leastWorry, which counts all plane-passing
            // spots, not just those tried.
            if (++moved > 4000) break;
            var placement = new Placement(x, z, rotation, path, order);
            if (MovesTheWorld(layout, With(layout, placement)) == null) return placement;
        }

        why = $"{leastWorry} spots pass the plane, every one would move the village's cliff or reach";
        return null;
    }

    // ----- Leaving it alone -----

    /// <summary>
    /// What is wrong with <b>the office the layout holds</b>, or null when there is none or
    /// it is sound. There must be only one, and it must be the last building. It must stand
    /// inside the plane on ground nothing else claims, with no street under it except on the
    /// way out of its door. Its door must open onto a street that joins the village, and its
    /// front yard must be clear.
    /// </summary>
    public static string? Problem(SettlementLayout layout, Shape shape, Func<string, (int X, int Z)?> sizeOf)
    {
        var here = layout.Buildings.Count(b => b.Structure.Equals(Structure, StringComparison.OrdinalIgnoreCase));
        if (here == 0) return null;
        if (here > 1) return $"{here} offices";

        // With gives the office the last index, so if it has moved, anything added after it may
        // have been placed against a layout without the office.
        var building = layout.Buildings[^1];
        if (!building.Structure.Equals(Structure, StringComparison.OrdinalIgnoreCase))
            return "the office is not the last building: an entry was added before it, or it was moved";

        // The office itself is left out so that its own margin does not mark its footprint as
        // claimed.
        var plane = PlaneOf(layout, sizeOf, roadMargin: -1, except: building);
        var door = DoorOf(shape, building.X, building.Z, building.Rotation);
        if (door.Rect.MinX < -Reach || door.Rect.MaxX > Reach || door.Rect.MinZ < -Reach || door.Rect.MaxZ > Reach)
            return "it stands outside the plane";
        if (plane.FootBlocked(door.Rect))
            return "it stands where something else is (a building, a prop, a tree, a plot, a wall, a gate, the balloon, a cliff or the square)";

        // Its door does not front a street.
        var inside = shape.SizeX - 1 - shape.DoorX;
        for (int z = door.Rect.MinZ; z <= door.Rect.MaxZ; z++)
            for (int x = door.Rect.MinX; x <= door.Rect.MaxX; x++)
            {
                if (!plane.IsRoad(x, z)) continue;
                var covered = false;
                for (var step = 1; step <= inside && !covered; step++)
                    for (var lane = -1; lane <= shape.Span - 1 + 1 && !covered; lane++)
                    {
                        var (cx, cz) = Lane(door.Span, door.Out, door.Across, lane, step);
                        covered = cx == x && cz == z;
                    }
                if (!covered) return $"a street runs under the building at ({x}, {z})";
            }
        var front = Lane(door.Span, door.Out, door.Across, 0, 1);
        // Only lane 0 at step 1, the cell straight out of the first door cell, is tested for
        // street.
        if (!plane.IsRoad(front.X, front.Z)) return "the door opens onto no street";
        if (!JoinsTheVillage(layout, front)) return "the street at the door joins no other: the door end is a dead end";

        for (var step = 1; step <= FrontDepth; step++)
            for (var lane = -FrontSide; lane <= shape.Span - 1 + FrontSide; lane++)
            {
                var (x, z) = Lane(door.Span, door.Out, door.Across, lane, step);
                if (plane.LaneBlocked(x, z) && !plane.IsRoad(x, z)) return "something stands in the front yard";
            }
        return null;
    }

    /// <summary>
    /// A breadth-first walk from the door end's street over the streets, with eight neighbours
    /// per cell. It succeeds on reaching the square or on coming within six of a gate.
    /// </summary>
    private static bool JoinsTheVillage(SettlementLayout layout, (int X, int Z) start)
    {
        var roads = new HashSet<(int, int)>(layout.Roads.Select(static c => (c.X, c.Z)));
        if (!roads.Contains(start)) return false;
        var visited = new HashSet<(int, int)> { start };
        var queue = new Queue<(int X, int Z)>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var (x, z) = queue.Dequeue();
            // Anywhere within PlazaKeep of the origin counts as the square, the same disc
            // BlockSquare claims.
            if (x * x + z * z <= PlazaKeep * PlazaKeep) return true;
            foreach (var gate in layout.Gates)
                if (Math.Abs(gate.X - x) <= 6 && Math.Abs(gate.Z - z) <= 6) return true;
            for (var dz = -1; dz <= 1; dz++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dz == 0) continue;
                    var next = (X: x + dx, Z: z + dz);
                    if (roads.Contains(next) && visited.Add(next)) queue.Enqueue(next);
                }
        }
        return false;
    }

    /// <summary>The comparison keys of a layout's entries.</summary>
    private static string Key(SettlementLayoutBuilding b) => $"{b.Structure}|{b.X}|{b.Z}|{b.Rotation}";
    private static string Key(SettlementLayoutCell c) => $"{c.X},{c.Z}";
    private static string Key(SettlementLayoutProp p) => $"{p.AssetId}|{p.X}|{p.Z}|{p.Rotation}";

    /// <summary>
    /// Why <paramref name="after"/> is more than <paramref name="before"/> with things added,
    /// or null when it is not. The layout's own fields must be equal, and every list must keep
    /// its entries in the same order. Only the buildings and roads may grow, and the balloon
    /// station must stay where it was.
    /// </summary>
    public static string? AddOnly(SettlementLayout before, SettlementLayout after)
    {
        if (before.Id != after.Id || before.Name != after.Name || before.Kind != after.Kind ||
            before.Chance != after.Chance || before.WallsRuined != after.WallsRuined)
            return "the layout's own id, name, kind, share or ruin flag changed";
        string? need;
        if ((need = Was("buildings", before.Buildings, after.Buildings, Key, mayGrow: true)) != null) return need;
        if ((need = Was("roads", before.Roads, after.Roads, Key, mayGrow: true)) != null) return need;
        if ((need = Was("trees", before.Trees, after.Trees, Key)) != null) return need;
        if ((need = Was("plots", before.Plots, after.Plots, Key)) != null) return need;
        if ((need = Was("cliffs", before.Cliffs, after.Cliffs, Key)) != null) return need;
        if ((need = Was("walls", before.Walls, after.Walls, Key)) != null) return need;
        if ((need = Was("wall gates", before.WallGates, after.WallGates, Key)) != null) return need;
        if ((need = Was("gates", before.Gates, after.Gates, Key)) != null) return need;
        if ((need = Was("props", before.Props, after.Props, Key)) != null) return need;
        // Only the balloon station's X and Z are compared; other fields of it may differ without a
        // report.
        return before.BalloonStation == null
                ? after.BalloonStation == null ? null : "the balloon station moved"
                : after.BalloonStation != null
                    && after.BalloonStation.X == before.BalloonStation.X
                    && after.BalloonStation.Z == before.BalloonStation.Z
                    ? null : "the balloon station moved";

        // One list's prefix test: the same entries in the same order.
        static string? Was<T>(string what, IReadOnlyList<T> was, IReadOnlyList<T> now,
            Func<T, string> key, bool mayGrow = false)
        {
            // A shorter list is reported first, so the message gives how many entries were lost,
            // not which ones.
            if (now.Count < was.Count)
                return $"{what} lost {was.Count - now.Count} entr{(was.Count - now.Count == 1 ? "y" : "ies")}";
            if (!mayGrow && now.Count != was.Count) return $"{what} grew and may not";
            // Entries are compared by key text, so fields that are not in the key may change
            // without a report.
            for (var i = 0; i < was.Count; i++)
                if (key(was[i]) != key(now[i])) return $"{what} entry {i} ({key(was[i])}) is now {key(now[i])}";
            return null;
        }
    }

    // ----- Every village, every ring, counted -----

    /// <summary>
    /// One ring's record: how many villages stand in it and how many of them carry an
    /// office. <see cref="Farthest"/> is the greatest distance from any of its villages to
    /// the nearest village with an office.
    /// </summary>
    public readonly record struct RingCoverage(int Ring, int Villages, int WithOffice, double Farthest);

    /// <summary>
    /// A village's ring and position, whether it has an office, and the id of its layout.
    /// </summary>
    public readonly record struct VillageSpot(int Ring, int X, int Z, bool HasOffice, string? Layout = null);

    public static IReadOnlyList<RingCoverage> Coverage(IReadOnlyList<VillageSpot> villages, int rings)
    {
        var placed = villages.Where(static v => v.HasOffice).ToList();
        var rows = new List<RingCoverage>();
        // Rings run from 0 to rings inclusive, so rings + 1 rows come back, including empty rings
        // with a farthest of 0.
        for (var ring = 0; ring <= rings; ring++)
        {
            var members = villages.Where(v => v.Ring == ring).ToList();
            var farthest = 0.0;
            foreach (var v in members)
            {
                // With no office anywhere, every ring that has villages reports an infinite
                // farthest, and ReachesTarget then fails for rings 1 to 3.
                var nearest = placed.Count == 0 ? double.PositiveInfinity
                    : placed.Min(o => Math.Sqrt((double)(o.X - v.X) * (o.X - v.X) + (double)(o.Z - v.Z) * (o.Z - v.Z)));
                farthest = Math.Max(farthest, nearest);
            }
            rows.Add(new RingCoverage(ring, members.Count, members.Count(v => v.HasOffice), farthest));
        }
        return rows;
    }

    // ----- The ceiling, before a single placer is run -----

    /// <summary>
    /// <b>What the settings can possibly promise</b>, computed before any placer runs.
    /// Among the candidate layouts, some already hold an office. Others get one where
    /// <paramref name="hasSpot"/> says the office may stand, and the rest are listed as
    /// having no spot. Each village whose layout gains an office counts as having one,
    /// and the rings are then covered as in <see cref="Coverage"/>.
    /// </summary>
    public static Ceiling CeilingOf(IReadOnlyList<VillageSpot> villages, int rings,
        IReadOnlyList<SettlementLayout> library, Func<SettlementLayout, bool> hasSpot)
    {
        var candidates = library.Where(l => NotACandidate(l, library) == null)
            .OrderBy(static l => l.Id, StringComparer.Ordinal).ToList();
        // A layout that holds an office is never passed to hasSpot.
        var holding = new HashSet<string>(candidates.Where(static l => Has(l, Structure))
            .Select(static l => l.Id), StringComparer.Ordinal);
        var spot = new HashSet<string>(candidates.Where(l => !holding.Contains(l.Id) && hasSpot(l))
            .Select(static l => l.Id), StringComparer.Ordinal);
        var noSpot = candidates.Where(l => !holding.Contains(l.Id) && !spot.Contains(l.Id))
            .Select(static l => l.Id).ToList();
        // Villages whose layout already holds an office keep their own HasOffice value; only
        // layouts given a spot are switched on here.
        var settlements = villages.Select(v => v.Layout is { } layout && spot.Contains(layout) ? v with { HasOffice = true } : v).ToList();
        var rows = Coverage(settlements, rings);
        // Holding counts layouts with an office now plus those that could get one.
        return new Ceiling(candidates.Count, holding.Count + spot.Count, noSpot, rows);
    }

    /// <summary>The most the settings can promise: candidates, layouts with an office, those with no spot, and the rings.</summary>
    public sealed record Ceiling(int Candidates, int Holding, IReadOnlyList<string> NoSpot,
        IReadOnlyList<RingCoverage> Rows)
    {
        /// <summary>Every ring from 1 to 3 with villages has an office within <see cref="FarthestTarget"/> of each of them.</summary>
        public bool ReachesTarget =>
            Rows.Where(r => r.Ring is >= 1 and <= 3 && r.Villages > 0).All(r => r.Farthest <= FarthestTarget);
    }

    /// <summary>
    /// The village's plane around the square. It records streets, the ground other things
    /// claim for a footprint, and the cells that block the way out of a door.
    /// </summary>
    private sealed class Plane
    {
        public const int Half = 200;
        public const int Size = 2 * Half + 1;

        public readonly bool[,] Road = new bool[Size, Size];
        private readonly bool[,] _foot = new bool[Size, Size];
        public readonly bool[,] Lane = new bool[Size, Size];
        private int[,] _sum = null!;

        /// <summary>
        /// Cells outside ±Half are never road and always lane-blocked, so a walk off the grid stops
        /// as blocked.
        /// </summary>
        public static bool In(int x, int z) => x >= -Half && x <= Half && z >= -Half && z <= Half;

        /// <summary>
        /// The rectangle is clipped to the grid, so margins that reach past the edge cannot index
        /// out of range.
        /// </summary>
        private static void Fill(bool[,] grid, int minX, int minZ, int maxX, int maxZ)
        {
            minX = Math.Max(minX, -Half);
            minZ = Math.Max(minZ, -Half);
            maxX = Math.Min(maxX, Half);
            maxZ = Math.Min(maxZ, Half);
            for (var z = minZ; z <= maxZ; z++)
                for (var x = minX; x <= maxX; x++)
                    grid[x + Half, z + Half] = true;
        }

        public void Block(RectI rect, int footMargin, int laneMargin)
        {
            Fill(_foot, rect.MinX - footMargin, rect.MinZ - footMargin, rect.MaxX + footMargin, rect.MaxZ + footMargin);
            if (laneMargin >= 0)
                Fill(Lane, rect.MinX - laneMargin, rect.MinZ - laneMargin, rect.MaxX + laneMargin, rect.MaxZ + laneMargin);
        }

        /// <summary>
        /// A single cell is treated as a 1 × 1 rectangle, so its margins reach footMargin cells on
        /// every side, giving a square of 2 × margin + 1.
        /// </summary>
        public void Block(int x, int z, int footMargin, int laneMargin) =>
            Block(new RectI(x, z, x, z), footMargin, laneMargin);

        public void BlockSquare()
        {
            for (var z = -PlazaKeep; z <= PlazaKeep; z++)
                for (var x = -PlazaKeep; x <= PlazaKeep; x++)
                    if (x * x + z * z <= PlazaKeep * PlazaKeep)
                        _foot[x + Half, z + Half] = true;
        }

        public void BlockFootprint(RectI rect) => Fill(_foot, rect.MinX, rect.MinZ, rect.MaxX, rect.MaxZ);

        public void MarkRoad(int x, int z)
        {
            if (In(x, z)) Road[x + Half, z + Half] = true;
        }

        /// <summary>Builds the prefix sums <see cref="FootBlocked"/> reads.</summary>
        public void Seal()
        {
            // Seal must be called after the last Block or BlockSquare; later marks on the
            // footprint grid are not seen by FootBlocked.
            _sum = new int[Size + 1, Size + 1];
            for (var z = 0; z < Size; z++)
                for (var x = 0; x < Size; x++)
                    _sum[x + 1, z + 1] = _sum[x, z + 1] + _sum[x + 1, z] - _sum[x, z] + (_foot[x, z] ? 1 : 0);
        }

        public bool FootBlocked(RectI r)
        {
            // A rectangle that leaves the grid counts as blocked rather than being clipped.
            if (r.MinX < -Half || r.MinZ < -Half || r.MaxX > Half || r.MaxZ > Half) return true;
            var x0 = r.MinX + Half;
            var z0 = r.MinZ + Half;
            var x1 = r.MaxX + Half + 1;
            var z1 = r.MaxZ + Half + 1;
            // Inclusion-exclusion over the sums counts claimed cells inside r, and any count above
            // zero means blocked.
            return _sum[x1, z1] - _sum[x0, z1] - _sum[x1, z0] + _sum[x0, z0] > 0;
        }

        public bool IsRoad(int x, int z) => In(x, z) && Road[x + Half, z + Half];

        public bool LaneBlocked(int x, int z) => !In(x, z) || Lane[x + Half, z + Half];
    }
}
