using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.World.Features;

public sealed partial class RoadSource : IFeatureSource
{
    /// <summary>What a trunk keeps from the villages it passes: their whole clearance.</summary>
    private static readonly Berth[] TrunkBerth = [new(site => TrunkClearance(in site))];

    /// <summary>What a ramp keeps from a village with no berth of its own: the rim and room to turn.</summary>
    private static readonly Func<SettlementSite, float> RampKeepOut = site => VillageGroundFeature.MaxRim(in site) + PortalTurn;

    /// <summary>A pair's trunk line, drawn once for everyone asking after it.</summary>
    private TrunkLine? Line(SettlementSite from, SettlementSite to)
    {
        var key = (from.X, from.Z, to.X, to.Z);
        return _lines.TryGetValue(key, out var memo) ? memo.Value
             : _lines.GetOrAdd(key, _ => Memo.Once(() => DrawLine(from, to))).Value;
    }

    /// <summary>Whether a pair's road is built at all, decided once.</summary>
    private bool Admitted(SettlementSite from, SettlementSite to)
    {
        var key = (from.X, from.Z, to.X, to.Z);
        return _admitted.TryGetValue(key, out var memo) ? memo.Value
             : _admitted.GetOrAdd(key, _ => Memo.Once(() => Admit(from, to))).Value;
    }

    /// <summary>
    /// A road is built unless its longest sea bridge is longer than a bridge can be; such a
    /// crossing is kept on record as refused.
    /// </summary>
    private bool Admit(SettlementSite from, SettlementSite to)
    {
        if (Line(from, to) is not { } trunk) return false;
        var (span, start, end) = trunk.SeaBridge;
        if (span <= MaxSeaBridgeSpan) return true;
        _refusedSeaCrossings.Add((new Vector2(from.X, from.Z), new Vector2(to.X, to.Z), span, start, end));
        return false;
    }

    /// <summary>The sea crossings too long to bridge, whose roads were never built.</summary>
    internal IReadOnlyCollection<(Vector2 From, Vector2 To, float Span, Vector2 Start, Vector2 End)> RefusedSeaCrossings
        => [.. _refusedSeaCrossings];

    /// <summary>
    /// The way out of a village along a heading: from its rim that way to the point its road
    /// leaves it by.
    /// </summary>
    internal static List<Vector2> ApproachPath(SettlementSite site, Vector2 centre, Vector2 direction)
    {
        // A drawn street's open end facing this way (within sixty degrees) is where the road
        // meets the village, rather than a point on its rim.
        if (SettlementLayouts.LayoutOf(site)?.Exits()
                .Select(e => new Vector2(e.X, e.Z))
                .Where(e => e.LengthSquared() > 0f && Vector2.Dot(Vector2.Normalize(e), direction) >= 0.5f)
                .OrderByDescending(e => Vector2.Dot(Vector2.Normalize(e), direction))
                .Cast<Vector2?>().FirstOrDefault() is { } exit)
            return [centre + exit];
        float rim = VillageGroundFeature.RimToward(in site, direction.X, direction.Y);
        float clearance = MathF.Max(rim, TrunkClearance(in site));
        var path = new List<Vector2>();
        // A point every segment's length, so the approach can be sampled like any other line.
        for (float along = rim; along < clearance; along += SegmentLength)
            path.Add(centre + direction * along);
        path.Add(centre + direction * clearance);
        return path;
    }

    /// <summary>The straight ramp a village would get along a heading, for weighing portals.</summary>
    private List<Vector2> RampRoute(SettlementSite site, Vector2 centre, Vector2 toward)
        => ApproachPath(site, centre, toward);

    /// <summary>
    /// A ramp as first drawn: from the trunk's end back to the village's gate along the heading
    /// the trunk left by, led round standing water.
    /// </summary>
    private List<Vector2> DrawRamp(SettlementSite first, SettlementSite second, bool atFirst)
    {
        var village = atFirst ? first : second;
        if (Line(first, second) is not { } trunk || trunk.Line.Count == 0) return new List<Vector2>();
        var centre = new Vector2(village.X, village.Z);
        Vector2 toward = atFirst ? trunk.OutA : trunk.OutB;
        Vector2 end = atFirst ? trunk.Line[0] : trunk.Line[^1];
        Vector2 gate = centre + toward * VillageGroundFeature.RimToward(in village, toward.X, toward.Y);
        float length = Vector2.Distance(end, gate);
        int segments = Math.Max(1, (int)MathF.Ceiling(length / SegmentLength));
        var line = new List<Vector2>(segments + 1);
        for (int s = 0; s <= segments; s++)
            line.Add(Vector2.Lerp(end, gate, (float)s / segments));
        return AvoidStandingWater(line, first, second, 0, 0, new List<SettlementSite> { village }, village);
    }

    /// <summary>A ramp once its water crossings are straightened, keeping clear of its own town's way in.</summary>
    private List<Vector2>? StraightenRamp(SettlementSite first, SettlementSite second, bool atFirst)
    {
        var raw = RampRaw(first, second, atFirst);
        if (raw.Count < 2) return null;
        var village = atFirst ? first : second;
        return StraightenCrossings(raw, new List<SettlementSite> { village }, [Berth.OwnGroundAndTaper], null, true, raw[^1]);
    }

    /// <summary>The ramp into <paramref name="home"/> on its road to <paramref name="partner"/>, whichever of the two names the pair.</summary>
    internal List<Vector2>? RampLineFor(SettlementSite home, SettlementSite partner)
        => IsCanonicalPair(home, partner) ? RampLine(home, partner, true) : RampLine(partner, home, false);

    /// <summary>
    /// The bearing a village's recorded ramp towards another runs out by, from its gate to the
    /// trunk; null where no ramp has been drawn between them yet.
    /// </summary>
    internal Vector2? RampBearingFor(SettlementSite site, SettlementSite other)
    {
        var (first, second) = IsCanonicalPair(site, other) ? (site, other) : (other, site);
        bool atFirst = first.X == site.X && first.Z == site.Z;
        var key = (first.X, first.Z, second.X, second.Z, atFirst);
        // Only a ramp already drawn is read: asking for one here would plan roads from inside the
        // settlement planner.
        if (!_rampLines.TryGetValue(key, out var memo) || !memo.IsValueCreated || memo.Value is not { Count: >= 2 } line)
            return null;
        Vector2 run = line[0] - line[^1];
        return run.LengthSquared() < 1e-6f ? null : Vector2.Normalize(run);
    }

    // ---- emitting ----------------------------------------------------------------

    /// <summary>Everything one pair's road puts into a window: its pieces, tunnels, bridges and ramps.</summary>
    internal List<WorldFeature> FeaturesFor(SettlementSite first, SettlementSite second, RectI window)
    {
        var into = new List<WorldFeature>();
        if (Built(first, second) is { } road)
            Emit(road, first, second, window, into, [(first, second, road)]);
        return into;
    }

    /// <summary>The ramp that meets a trunk at one of its ends, as the ground it covers there; none where no ramp meets it.</summary>
    private static Vector2[] EndFootprint(Vector2 end, BuiltRoad built)
    {
        foreach (var ramp in new[] { built.FromRamp, built.ToRamp })
            if (ramp is { Points.Length: > 0 } && Vector2.DistanceSquared(ramp.Points[0], end) <= RampRunInReach * RampRunInReach)
                return ramp.Points;
        return Array.Empty<Vector2>();
    }

    /// <summary>
    /// Puts one road's piece for a cell into the plan, with its tunnels; false where neither the
    /// road nor the ground at its ends comes near the cell, so nothing else of it needs planning.
    /// </summary>
    private bool EmitRoadAndTunnels(Vector2[] points, float[] heights, List<Bored> tunnels, List<Crossing> crossings,
        Biome biome, RectI cell, bool ramp, List<WorldFeature> into, Vector2[] fromEnd, Vector2[] toEnd)
    {
        if (points.Length < 2) return false;
        var reach = cell.Expanded(RoadFeature.StampRadius);
        bool near = points.Concat(fromEnd).Concat(toEnd).Any(p => reach.Contains((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)));
        if (!near) return false;
        var road = new RoadFeature(points, heights, cell, SurfaceFor(biome), _seed, _terrain.SeaLevel)
        {
            IsRamp = ramp,
            Bores = [.. tunnels.Select(t => t.Bore)],
            Bridged = [.. crossings.Select(c => (c.From, c.To))],
        };
        if (road.Bounds.MinX <= road.Bounds.MaxX && road.Bounds.MinZ <= road.Bounds.MaxZ)
            into.Add(road);
        foreach (var tunnel in tunnels)
        {
            var feature = new TunnelFeature(tunnel.Bore, cell);
            if (!feature.IsEmpty) into.Add(feature);
        }
        return true;
    }

    /// <summary>
    /// A bridge over each crossing, planted in the cell that holds its near bank. A crossing that
    /// another road of the cell already bridges within reach is left to that road's bridge.
    /// </summary>
    private void EmitBridges(List<Crossing> crossings, SettlementSite from, SettlementSite to, RectI cell,
        List<WorldFeature> into, List<(SettlementSite, SettlementSite, BuiltRoad)> all)
    {
        foreach (var crossing in crossings)
        {
            if (crossing.Path.Length < 2) continue;
            Vector2 bank = crossing.Path[0];
            if (!cell.Contains((int)MathF.Floor(bank.X), (int)MathF.Floor(bank.Y))) continue;
            if (SharedElsewhere(crossing, from, to, all))
            {
                System.Threading.Interlocked.Increment(ref _sharedCrossings);
                continue;
            }
            into.Add(new BridgeFeature(crossing.Path, crossing.Deck));
        }
    }

    /// <summary>Whether an earlier road of the list bridges the same water within reach of this crossing.</summary>
    private static bool SharedElsewhere(Crossing crossing, SettlementSite from, SettlementSite to,
        List<(SettlementSite, SettlementSite, BuiltRoad)> all)
    {
        foreach (var (a, b, road) in all)
        {
            // Only roads before this pair in the list answer for a shared crossing, so exactly
            // one of two sharing roads builds the bridge.
            if (a.X == from.X && a.Z == from.Z && b.X == to.X && b.Z == to.Z) return false;
            foreach (var other in road.Crossings)
                if (Vector2.Distance(other.Entry, crossing.Entry) <= ShareReach && Vector2.Distance(other.Exit, crossing.Exit) <= ShareReach
                    || Vector2.Distance(other.Entry, crossing.Exit) <= ShareReach && Vector2.Distance(other.Exit, crossing.Entry) <= ShareReach)
                    return Math.Abs((other.To - other.From) - (crossing.To - crossing.From)) <= ShareLink;
        }
        return false;
    }

    /// <summary>A ramp's piece for a cell, its tunnels and its bridges; it starts at the trunk's end.</summary>
    private void EmitRamp(BuiltRamp ramp, SettlementSite from, SettlementSite to, SettlementSite village, RectI cell,
        List<WorldFeature> into, List<(SettlementSite, SettlementSite, BuiltRoad)> all, Vector2[] trunk)
    {
        if (!EmitRoadAndTunnels(ramp.Points, ramp.Heights, ramp.Tunnels, ramp.Crossings, village.Biome, cell, true, into,
                trunk, Array.Empty<Vector2>()))
            return;
        EmitBridges(ramp.Crossings, from, to, cell, into, all);
    }

    // ---- the shore route ---------------------------------------------------------

    /// <summary>
    /// The way round standing water, high ground or a deep cutting between two points of a line,
    /// found on the water lattice: dry first, then wading where no dry way exists.
    /// </summary>
    private List<Vector2>? ShoreRouteBetween(List<Vector2> line, int lo, int hi, List<SettlementSite> bystanders,
        int wetTotal, bool cutTrigger, SettlementSite? home)
    {
        Vector2 a = line[lo], b = line[hi];
        var start = (WaterLattice.NearestNode(a.X), WaterLattice.NearestNode(a.Y));
        var goal = (WaterLattice.NearestNode(b.X), WaterLattice.NearestNode(b.Y));
        if (start == goal) return null;
        var rect = SearchRect(PlanningWindow(a, b), a, b, DetourBudgets[^1], start, goal);
        var keep = (home is { } village ? new List<SettlementSite> { village } : bystanders)
            .Select(s => (Centre: new Vector2(s.X, s.Z), Radius: TrunkClearance(in s) * 0.5f)).ToList();
        bool Blocked(int nx, int nz)
        {
            var p = new Vector2(WaterLattice.WorldOf(nx), WaterLattice.WorldOf(nz));
            return keep.Any(k => Vector2.DistanceSquared(p, k.Centre) < k.Radius * k.Radius);
        }
        long ceiling = ShoreRoute.DryCeiling(_water, line, lo, hi);
        var nodes = ShoreRoute.Find(_water, start, goal, rect, true, ceiling, Blocked, false, cutTrigger);
        // Wading is allowed only where the line itself wades, and never more than it does.
        if (nodes == null && wetTotal > 0)
            nodes = ShoreRoute.Find(_water, start, goal, rect, false, ceiling + wetTotal, Blocked, false, cutTrigger);
        if (nodes == null || nodes.Count < 2) return null;
        Vector2 startPoint = new(WaterLattice.WorldOf(nodes[0].Item1), WaterLattice.WorldOf(nodes[0].Item2));
        Vector2 goalPoint = new(WaterLattice.WorldOf(nodes[^1].Item1), WaterLattice.WorldOf(nodes[^1].Item2));
        return Stitch(a, b, startPoint, goalPoint, nodes);
    }

    // ---- landing a crossing on its shore -------------------------------------------

    /// <summary>The point and segment at a distance along the shore state's line.</summary>
    private static (Vector2 Point, int Segment) AlongShore(float along, ref ShoreState shore)
    {
        var reach = shore.Reach;
        int segment = Array.BinarySearch(reach, along);
        if (segment < 0) segment = ~segment - 1;
        segment = Math.Clamp(segment, 0, shore.Points.Length - 2);
        float length = reach[segment + 1] - reach[segment];
        float t = length < 0.001f ? 0f : Math.Clamp((along - reach[segment]) / length, 0f, 1f);
        return (Vector2.Lerp(shore.Points[segment], shore.Points[segment + 1], t), segment);
    }

    /// <summary>
    /// How far along the line a sea crossing's end moves to reach dry land, walking away from the
    /// water up to the shore reach or the limit; null where no shore is found before them.
    /// </summary>
    private float? ShoreEnd(float along, float way, float limit, bool bounded, ref ShoreState shore)
    {
        for (float step = 2f; step <= MaxShoreReach; step += 2f)
        {
            float at = along + way * step;
            // A neighbouring crossing's end stops the walk; the line's own end leaves room too.
            if (way < 0f ? at <= limit : at >= limit) return bounded ? null : limit;
            var (point, _) = AlongShore(at, ref shore);
            int x = (int)point.X, z = (int)point.Y;
            if (_terrain.IsRiver(x, z)) return null;
            if (_terrain.NaturalHeight(x, z) > _terrain.SeaLevel + ShoreRise) return at;
        }
        return null;
    }

    /// <summary>A sea crossing laid between two distances along the line at a deck height; null where it is no bridge.</summary>
    private Crossing? SpanBetween(float from, float to, int deck, ref ShoreState shore)
    {
        if (to - from < MinSeaSpan || to - from > MaxSeaBridgeSpan) return null;
        var (entry, first) = AlongShore(from, ref shore);
        var (exit, last) = AlongShore(to, ref shore);
        var path = new List<Vector2> { entry };
        for (int k = first + 1; k <= last; k++) path.Add(shore.Points[k]);
        path.Add(exit);
        var deckPath = DeckLine(path, q => _terrain.IsRiver((int)q.X, (int)q.Y) || _terrain.NaturalHeight((int)q.X, (int)q.Y) < _terrain.SeaLevel);
        return new Crossing(entry, exit, deck, first, Math.Min(last + 1, shore.Points.Length - 1), deckPath, from, to, true);
    }

    /// <summary>
    /// A moved crossing, if it still fits: clear of the crossing before it and the one after it,
    /// and pinning no point the village holds.
    /// </summary>
    private static Crossing? Landed(Crossing? span, int index, ref ShoreState shore)
    {
        if (span is not { } crossing) return null;
        if (shore.Result.Count > 0 && crossing.From < shore.Result[^1].To) return null;
        if (index + 1 < shore.Crossings.Count && crossing.To > shore.Crossings[index + 1].From) return null;
        for (int i = crossing.FirstPinned; i <= crossing.LastPinned; i++)
            if (shore.Locked[i]) return null;
        return crossing;
    }

    // ---- laying a line -------------------------------------------------------------

    /// <summary>A line being laid point by point.</summary>
    private struct LaidRoute
    {
        public List<Vector2> laid;
    }

    /// <summary>Lays a point on a line, merging it into the last one where they stand within a block.</summary>
    private static void Lay(Vector2 point, ref LaidRoute route)
    {
        if (route.laid.Count > 0 && Vector2.DistanceSquared(route.laid[^1], point) <= 1f) return;
        route.laid.Add(point);
    }

    /// <summary>
    /// Whether a way passes between a village and its gate - across the way in - on land.
    /// </summary>
    private static bool CutsTheTown(ReadOnlySpan<Vector2> way, SettlementSite village, Vector2 door, Func<Vector2, bool> isWater)
    {
        var centre = new Vector2(village.X, village.Z);
        for (int i = 0; i + 1 < way.Length; i++)
            if (Crosses(way[i], way[i + 1], centre, door, out Vector2 at) && !isWater(at))
                return true;
        return false;
    }

    /// <summary>Where two segments cross, if they do.</summary>
    private static bool Crosses(Vector2 p, Vector2 q, Vector2 a, Vector2 b, out Vector2 at)
    {
        at = default;
        Vector2 r = q - p, s = b - a;
        float denominator = r.X * s.Y - r.Y * s.X;
        if (MathF.Abs(denominator) < 1e-6f) return false;
        Vector2 ap = a - p;
        float t = (ap.X * s.Y - ap.Y * s.X) / denominator;
        float u = (ap.X * r.Y - ap.Y * r.X) / denominator;
        if (t < 0f || t > 1f || u < 0f || u > 1f) return false;
        at = p + r * t;
        return true;
    }

    private sealed partial class StraightenPass
    {
        private ShoreCutoff? _cutoff;

        /// <summary>The same pass seen as a shore cutoff, sharing its line, columns and runs.</summary>
        private ShoreCutoff Cutoff => _cutoff ??= new ShoreCutoff
        {
            columns = Columns,
            owner = Owner,
            reach = Reach,
            line = Line,
            keepOuts = KeepOuts,
            runs = Runs,
            total = Total,
            villages = Villages,
            gate = Gate,
            joins = Joins,
            tally = Tally,
            result = Result,
        };

        public bool IsWater(Vector2 p, out bool sea) => Cutoff.IsWater(p, out sea);

        public (float Along, Vector2 Point, bool Land)? FindShore(float from, float way, float limit)
            => Cutoff.FindShore(from, way, limit);

        /// <summary>The line with its wet runs cut off across the land beside them, or null where none can be.</summary>
        public List<Vector2>? Reroute() => Cutoff.LayCutoffs();

        /// <summary>Adds a point to the result, merging it into the last where they stand within a block.</summary>
        public void Append(Vector2 point)
        {
            if (Result.Count > 0 && Vector2.DistanceSquared(Result[^1], point) <= 1f) return;
            Result.Add(point);
        }

        /// <summary>
        /// A wet stretch crossed straight, shore to shore, in place of the road's bends over it:
        /// the chord between its two ends, where it fits between the floor and the ceiling, is no
        /// longer than a bridge, keeps its distance from the villages and their ways in and passes
        /// no waterfall. Dropped (left as it is, and not tried again run by run) where it is
        /// already straight or a fall is near.
        /// </summary>
        public (float From, float To, Vector2[] Path)? Straighten(
            (float From, float To, Vector2 Start, Vector2 End, bool RestsStart, bool RestsEnd) stretch,
            float floor, float ceiling, out bool dropped, out bool nearLip)
        {
            dropped = false;
            nearLip = false;
            if (stretch.From < floor || stretch.To > ceiling || stretch.To - stretch.From < 1f) return null;
            if (Cutoff.StretchNearsFall(stretch))
            {
                dropped = true;
                nearLip = true;
                return null;
            }
            float chord = Vector2.Distance(stretch.Start, stretch.End);
            if (chord > MaxSeaBridgeSpan) return null;
            // A road that already runs within reach of its chord gains nothing from straightening.
            if (Cutoff.DistanceAlong(Vector2.Lerp(stretch.Start, stretch.End, 0.5f), stretch.From, stretch.To) <= StraightWithin
                && stretch.To - stretch.From - chord <= StraightenStep)
            {
                dropped = true;
                return null;
            }
            Vector2[] way = [stretch.Start, stretch.End];
            if (Cutoff.WayPassesFall(way))
            {
                nearLip = true;
                return null;
            }
            if (Cutoff.CrowdsVillage(way, stretch.From, stretch.To, KeepOuts[KeepOuts.Count - 1])) return null;
            return (stretch.From, stretch.To, way);
        }
    }
}
