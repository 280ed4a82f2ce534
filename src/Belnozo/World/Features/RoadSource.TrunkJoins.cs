/*
 * Builds one trunk road between two settlement sites. The path runs from a seeded, jittered
 * polyline (DrawLine) through reroutes around standing water and bystanding sites, then trims each
 * end onto an earlier road wherever the two run close (JoinCut, FindJoin, ApplyJoins). After that
 * it grades heights, finds crossings and tunnels, and adds ramps at ends that were not joined.
 * Joins are memoised per ordered pair and end. FindJoin only considers pairs at the same village
 * whose coordinate tuple sorts before its own, and Approach asks for those pairs' joins in turn,
 * so every lookup reaches strictly earlier pairs. Stage timings accumulate in
 * FeaturePlanner.Profile through Charge, and Emit writes a finished road into a feature list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace Belnozo.World.Features;

public sealed partial class RoadSource : IFeatureSource
{
    /// <summary>
    /// Returns null when there is no trunk line or the pair is not admitted. Joins are applied only
    /// when the trunk is not touching, and an end that joins an earlier road gets no ramp.
    /// </summary>
    private BuiltRoad Build(SettlementSite from, SettlementSite to) {
        TrunkLine trunk = Line(from, to);
        if (trunk is null || !Admitted(from, to)) return null;

        List<Vector2> line = trunk.Line;
        List<SettlementSite> bystanders = trunk.Bystanders;
        bool touching = trunk.Touching;
        bool joinedFrom = false;
        bool joinedTo = false;
        if (!touching)
            (line, joinedFrom, joinedTo) = ApplyJoins(line, JoinCut(from, to, true), JoinCut(from, to, false));

        long clock = Stopwatch.GetTimestamp();
        // Both endpoints are added to the bystanders so the straightening keeps its berth from the
        // two villages being linked as well.
        var straightenAround = new List<SettlementSite>(bystanders) { from, to };
        line = StraightenCrossings(line, straightenAround, TrunkBerth, null, true, null, false);
        clock = Charge("RoadSource.straighten", clock);

        Vector2[] points = line.ToArray();
        float[] heights = new float[points.Length];
        for (int i = 0; i < points.Length; i++) heights[i] = VillageHeight(points[i], bystanders);
        // LimitGrade runs on both the sparse points and the densified arrays, so the grade limit
        // holds on the arrays that are finally smoothed and stored.
        LimitGrade(points, heights, _terrain.SeaLevel);
        (points, heights) = Densify(points, heights);
        LimitGrade(points, heights, _terrain.SeaLevel);
        Smooth(heights);
        clock = Charge("RoadSource.grade", clock);
        // Smooth can move the end heights. For a non-touching road they are reset to village
        // height so each end sits on its village's ground.
        if (!touching) {
            heights[0] = VillageHeight(points[0], bystanders);
            heights[^1] = VillageHeight(points[^1], bystanders);
        }

        var villages = new List<SettlementSite>(bystanders) { from, to };
        bool[] onVillage = VillageGround(points, villages);
        List<Crossing> crossings = FindCrossings(points, heights, onVillage);
        clock = Charge("RoadSource.crossings", clock);
        // Deck pinning and the follow-up RaiseToGrade run only when there is at least one
        // crossing.
        if (crossings.Count > 0) {
            foreach (Crossing crossing in crossings) PinDeck(heights, crossing, onVillage);
            RaiseToGrade(points, heights, onVillage);
        }
        List<Bored> tunnels = Tunnels(points, heights, TunnelFixed(points, onVillage, crossings));
        clock = Charge("RoadSource.tunnels", clock);
        clock = Charge("RoadSource.pin", clock);
        // A ramp is built only for an end that neither touches nor was joined to another road.
        BuiltRamp fromRamp = touching || joinedFrom ? null : BuildRamp(from, to, true);
        BuiltRamp toRamp = touching || joinedTo ? null : BuildRamp(from, to, false);
        Charge("RoadSource.ramps", clock);
        return new BuiltRoad(points, heights, crossings, fromRamp, toRamp, tunnels, joinedFrom, joinedTo);
    }

    /// <summary>
    /// Site X and Z become the vector's X and Y. Returns null when the sites are under one unit
    /// apart, or when the portal-to-portal length is under 12 voxels after scaling.
    /// </summary>
    private TrunkLine DrawLine(SettlementSite from, SettlementSite to) {
        var start = new Vector2(from.X, from.Z);
        var end = new Vector2(to.X, to.Z);
        float span = Vector2.Distance(start, end);
        if (span < 1f) return null;

        Vector2 heading = (end - start) / span;
        Vector2 fromPortal = PortalToward(in from, start, heading);
        Vector2 toPortal = PortalToward(in to, end, -heading);
        Vector2 a = Portal(in from, start, fromPortal);
        Vector2 b = Portal(in to, end, toPortal);
        // Close sites take their endpoints from the tips of their approach paths instead of the
        // portals.
        bool close = span <= TrunkClearance(in from) + TrunkClearance(in to) + WorldScale.ToVoxels(12f);
        if (close) {
            List<Vector2> fromApproach = ApproachPath(from, start, heading);
            a = fromApproach[^1];
            List<Vector2> toApproach = ApproachPath(to, end, -heading);
            b = toApproach[^1];
        }

        float length = Vector2.Distance(a, b);
        if (length < WorldScale.ToVoxels(12f)) return null;

        // The segment count is clamped to 3..48. For example, a length that gives 2.5 segments
        // still gets 3, so there are always at least two interior points to jitter.
        int segments = Math.Clamp((int)(length / SegmentLength), 3, 48);
        var random = new StructureRandom(PairHash(from, to, _seed));
        Vector2 side = Vector2.Normalize(new Vector2(-(b.Y - a.Y), b.X - a.X));
        var points = new List<Vector2>();
        // Interior points shift sideways by up to plus or minus 22 scaled voxels, times sin(t·π).
        // The shift peaks at mid-line (t = 0.5) and fades to zero, and the endpoints are never
        // moved. The random source is seeded from the pair and the world seed, so the same pair
        // always draws the same line.
        for (int s = 0; s <= segments; s++) {
            float t = (float)s / segments;
            Vector2 point = Vector2.Lerp(a, b, t);
            if (s > 0 && s < segments) {
                float taper = MathF.Sin(t * MathF.PI);
                point += side * ((random.Unit() - 0.5f) * 2f * WorldScale.ToVoxels(22f) * taper);
            }
            points.Add(point);
        }

        var bystanders = new List<SettlementSite>();
        // Bystanders are collected from cells around the from-site only. They are sorted by X then
        // Z so later passes see them in a fixed order.
        _sites.Collect(FeaturePlanner.CellOf(from.X), FeaturePlanner.CellOf(from.Z), 8, bystanders);
        bystanders.Sort((p, q) => p.X == q.X ? p.Z.CompareTo(q.Z) : p.X.CompareTo(q.X));

        long clock = Stopwatch.GetTimestamp();
        // Charge treats names ending in "pairs" as a counter, so this adds one per drawn line
        // rather than a time.
        Charge("RoadSource.pairs", 1L);
        points = AvoidStandingWater(points, from, to, 0, 0, bystanders);
        clock = Charge("RoadSource.water", clock);
        points = DetourAround(points, bystanders);
        Charge("RoadSource.detour", clock);
        // The line is dropped when its longest wet stretch still reaches MaxWade after the water
        // and detour passes.
        if (MeasureWater(points, 0, points.Count - 1).Item1 >= MaxWade) return null;

        var bridge = LongestSeaBridge(DeckGeometry(points, new List<SettlementSite>(bystanders) { from, to }, TrunkBerth));
        return new TrunkLine(points, fromPortal, toPortal, close, bystanders, bridge);
    }

    /// <summary>
    /// The key includes which end is asked for, so each end of a pair has its own cached join. The
    /// cached entry is a Memo.Once wrapper, and its Value is the FindJoin result.
    /// </summary>
    private (float Along, Vector2 Point)? JoinCut(SettlementSite first, SettlementSite second, bool atFirst) {
        var key = (first.X, first.Z, second.X, second.Z, atFirst);
        if (!_joins.TryGetValue(key, out var join))
            join = _joins.GetOrAdd(key, _ => Memo.Once(() => FindJoin(first, second, atFirst)));
        return join.Value;
    }

    /// <summary>
    /// Finds where this road, leaving the given village, first runs alongside an earlier road
    /// closely enough to merge onto it. It returns the distance along the outward line and the
    /// point on the other road, or null.
    /// </summary>
    private (float Along, Vector2 Point)? FindJoin(SettlementSite first, SettlementSite second, bool atFirst) {
        TrunkLine trunk = Line(first, second);
        if (trunk is null || trunk.Touching) return null;

        SettlementSite village = atFirst ? first : second;
        var own = (first.X, first.Z, second.X, second.Z);
        var earlier = new List<List<Vector2>>();
        foreach (var (a, b) in PairsAt(village)) {
            // Only pairs that sort before this one are candidates. This keeps the recursion
            // through Approach and JoinCut finite.
            if ((a.X, a.Z, b.X, b.Z).CompareTo(own) >= 0) continue;
            List<Vector2> approach = Approach(a, b, a.X == village.X && a.Z == village.Z);
            if (approach != null) earlier.Add(approach);
        }
        if (earlier.Count == 0) return null;

        List<Vector2> outward = Outward(trunk.Line, atFirst);
        float half = Length(outward) * 0.5f;
        var samples = new List<(float Along, Vector2 Point, float Gap, Vector2 Nearest, int Road)>();
        bool Clear(int sample) => ClearOfMountains(earlier[samples[sample].Road], samples[sample].Nearest);

        // The first half of the outward line is sampled every 8 units. Each sample records its
        // nearest point on any earlier approach and which road that point is on.
        for (float along = 0f; along <= half; along += 8f) {
            Vector2 point = PointAlong(outward, along);
            float gap = float.MaxValue;
            Vector2 nearest = point;
            int road = -1;
            for (int r = 0; r < earlier.Count; r++) {
                var (distance, onRoad) = NearestOn(earlier[r], point);
                if (distance >= gap) continue;
                gap = distance;
                nearest = onRoad;
                road = r;
            }
            samples.Add((along, point, gap, nearest, road));
        }

        // closeLength counts 8 per close sample and is never reset, while runStart resets at any
        // far sample. A sample becomes the last candidate if the road has been close for at least
        // 60% of the way once past 96 units, or if the current close run spans LongJoinRun. For
        // example, at 160 units along with 13 close samples, 104 ≥ 96 qualifies.
        int last = -1;
        float closeLength = 0f;
        float runStart = -1f;
        for (int s = 0; s < samples.Count; s++) {
            if (samples[s].Gap > JoinReach) {
                runStart = -1f;
                continue;
            }
            if (runStart < 0f) runStart = samples[s].Along;
            closeLength += 8f;
            bool mostlyClose = samples[s].Along >= 96f && closeLength >= 0.6f * samples[s].Along;
            bool longRun = samples[s].Along - runStart >= LongJoinRun;
            if (mostlyClose || longRun) last = s;
        }
        if (last < 0) return null;

        // Walks back from that sample within MaxShoreReach and keeps the smallest gap. Because of
        // <=, ties go to the sample nearer the village.
        int best = -1;
        for (int s = last; s >= 0 && samples[s].Along >= samples[last].Along - MaxShoreReach; s--)
            if (best < 0 || samples[s].Gap <= samples[best].Gap) best = s;

        // The nearest point is used directly when no high ground lies within 96 units of it along
        // the other road.
        if (Clear(best)) return (samples[best].Along, samples[best].Nearest);

        // Otherwise it tries to link across to a clear stretch further along the other road, and
        // failing that falls back to any earlier close, clear sample.
        var across = FarSide(earlier[samples[best].Road], samples[best].Nearest, outward, samples, best);
        if (across.HasValue) return across;

        for (int s = best - 1; s >= 0; s--)
            if (samples[s].Gap <= JoinReach && Clear(s)) return (samples[s].Along, samples[s].Nearest);
        return null;
    }

    /// <summary>
    /// Finds how far along the other road the point at lies, then steps 8 units further along it,
    /// up to FarSideReach or the road's end. Only the first shore point clear of mountains is
    /// tried. It links to the nearest own sample after from that is within FarSideLink, has clear
    /// ground in between and is itself clear, or it gives null.
    /// </summary>
    private (float Along, Vector2 Point)? FarSide(List<Vector2> other, Vector2 at, List<Vector2> own, List<(float Along, Vector2 Point, float Gap, Vector2 Nearest, int Road)> samples, int from) {
        float atAlong = 0f;
        float nearestGap = float.MaxValue;
        float walked = 0f;
        for (int i = 0; i + 1 < other.Count; i++) {
            Vector2 p = other[i];
            Vector2 q = other[i + 1];
            float segment = Vector2.Distance(p, q);
            float t = segment < 0.001f ? 0f : Math.Clamp(Vector2.Dot(at - p, q - p) / (segment * segment), 0f, 1f);
            float gap = Vector2.Distance(at, Vector2.Lerp(p, q, t));
            if (gap < nearestGap) {
                nearestGap = gap;
                atAlong = walked + t * segment;
            }
            walked += segment;
        }

        for (float along = atAlong + 8f; along <= MathF.Min(walked, atAlong + FarSideReach); along += 8f) {
            Vector2 shore = PointAlong(other, along);
            if (!ClearOfMountains(other, shore)) continue;

            int link = -1;
            for (int s = from + 1; s < samples.Count; s++) {
                float reach = Vector2.Distance(samples[s].Point, shore);
                if (reach > FarSideLink || !ClearBetween(shore, samples[s].Point) || !ClearOfMountains(own, samples[s].Point)) continue;
                if (link < 0 || reach < Vector2.Distance(samples[link].Point, shore)) link = s;
            }
            return link >= 0 ? (samples[link].Along, shore) : null;
        }
        return null;
    }

    private bool ClearBetween(Vector2 a, Vector2 b) {
        // Samples the straight segment at steps of at most 4 units, both ends included. Any
        // natural height above 160 blocks it.
        int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(a, b) / 4f));
        for (int s = 0; s <= steps; s++) {
            Vector2 point = Vector2.Lerp(a, b, (float)s / steps);
            if (_terrain.NaturalHeight((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y)) > 160) return false;
        }
        return true;
    }

    private bool ClearOfMountains(List<Vector2> line, Vector2 point) {
        const float radiusSquared = 96f * 96f;
        for (int i = 0; i + 1 < line.Count; i++) {
            Vector2 p = line[i];
            Vector2 q = line[i + 1];
            // These two tests skip segments whose bounding box lies more than 96 units from the
            // point on X or Y before sampling them.
            if (MathF.Max(MathF.Min(p.X, q.X) - point.X, point.X - MathF.Max(p.X, q.X)) > 96f) continue;
            if (MathF.Max(MathF.Min(p.Y, q.Y) - point.Y, point.Y - MathF.Max(p.Y, q.Y)) > 96f) continue;

            // The segment is sampled about once per unit. Only samples within 96 units of the
            // point are checked against the height limit of 160.
            int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(p, q)));
            for (int s = 0; s <= steps; s++) {
                Vector2 sample = Vector2.Lerp(p, q, (float)s / steps);
                if (Vector2.DistanceSquared(sample, point) > radiusSquared) continue;
                if (_terrain.NaturalHeight((int)MathF.Floor(sample.X), (int)MathF.Floor(sample.Y)) > 160) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Gives an earlier road's path as seen from the village end. It is either the plain outward
    /// line, or the join point followed by the rest of the line beyond the join distance.
    /// </summary>
    private List<Vector2> Approach(SettlementSite first, SettlementSite second, bool atFirst) {
        TrunkLine trunk = Line(first, second);
        if (trunk is null || trunk.Touching || !Admitted(first, second)) return null;

        List<Vector2> outward = Outward(trunk.Line, atFirst);
        if (JoinCut(first, second, atFirst) is not { } join) return outward;

        var joined = new List<Vector2> { join.Point };
        joined.AddRange(From(outward, join.Along));
        return joined;
    }

    /// <summary>
    /// atA's distance is measured from the line's start and atB's from its end, because Outward
    /// reverses for the second site. For example, with a total of 500, A at 120 and B at 80, the
    /// span 120..420 is kept. A kept span shorter than MaxShoreReach drops both joins and returns
    /// the line unchanged.
    /// </summary>
    private static (List<Vector2> Line, bool JoinedA, bool JoinedB) ApplyJoins(List<Vector2> line, (float Along, Vector2 Point)? atA, (float Along, Vector2 Point)? atB) {
        if (!atA.HasValue && !atB.HasValue) return (line, false, false);

        float total = Length(line);
        float start = atA.HasValue ? atA.GetValueOrDefault().Along : 0f;
        float end = total - (atB.HasValue ? atB.GetValueOrDefault().Along : 0f);
        if (end - start < MaxShoreReach) return (line, false, false);

        var joined = new List<Vector2>();
        if (atA is { } a) joined.Add(a.Point);
        foreach (Vector2 point in Between(line, start, end))
            if (joined.Count == 0 || Vector2.DistanceSquared(point, joined[^1]) > 1f) joined.Add(point);
        if (atB is { } b && Vector2.DistanceSquared(b.Point, joined[^1]) > 1f) joined.Add(b.Point);
        return (joined, atA.HasValue, atB.HasValue);
    }

    private (SettlementSite, SettlementSite)[] PairsAt(SettlementSite village) {
        var key = (village.X, village.Z);
        if (!_villagePairs.TryGetValue(key, out var pairs))
            pairs = _villagePairs.GetOrAdd(key, _ => Memo.Once(() => FindPairsAt(village)));
        return pairs.Value;
    }

    private (SettlementSite, SettlementSite)[] FindPairsAt(SettlementSite village) {
        // Sky sites have no ground pairs. Otherwise neighbours and proposers are merged, and each
        // pair is put in canonical order.
        if (village.IsSky) return Array.Empty<(SettlementSite, SettlementSite)>();

        var neighbours = new List<SettlementSite>();
        _sites.NeighboursOf(village, neighbours);
        var proposers = new List<SettlementSite>();
        _sites.ProposersOf(village, proposers);
        neighbours.AddRange(proposers);

        var pairs = new List<(SettlementSite, SettlementSite)>();
        var seen = new HashSet<(int, int, int, int)>();
        foreach (SettlementSite other in neighbours) {
            // Skips the village itself. The pair is ordered by IsCanonicalPair, so a neighbour listed
            // twice is added only once.
            if (other.X == village.X && other.Z == village.Z) continue;
            var (a, b) = IsCanonicalPair(village, other) ? (village, other) : (other, village);
            if (seen.Add((a.X, a.Z, b.X, b.Z)) && !HasSettlementBetween(a, b)) pairs.Add((a, b));
        }
        // The sorted order is what FindJoin compares against to decide which roads count as
        // earlier.
        pairs.Sort((p, q) => (p.Item1.X, p.Item1.Z, p.Item2.X, p.Item2.Z).CompareTo((q.Item1.X, q.Item1.Z, q.Item2.X, q.Item2.Z)));
        return pairs.ToArray();
    }

    private static List<Vector2> Outward(List<Vector2> line, bool fromStart) {
        var outward = new List<Vector2>(line);
        if (!fromStart) outward.Reverse();
        return outward;
    }

    private static float Length(List<Vector2> line) {
        float length = 0f;
        for (int i = 0; i + 1 < line.Count; i++) length += Vector2.Distance(line[i], line[i + 1]);
        return length;
    }

    /// <summary>
    /// Distances past the end give the last point. A zero-length segment gives its start point.
    /// </summary>
    private static Vector2 PointAlong(List<Vector2> line, float along) {
        for (int i = 0; i + 1 < line.Count; i++) {
            float segment = Vector2.Distance(line[i], line[i + 1]);
            if (along <= segment)
                return segment < 0.001f ? line[i] : Vector2.Lerp(line[i], line[i + 1], along / segment);
            along -= segment;
        }
        return line[^1];
    }

    private static List<Vector2> From(List<Vector2> line, float along) => Between(line, along, Length(line));

    /// <summary>
    /// Returns the interpolated start, the vertices strictly inside the span, and the interpolated
    /// end. For example, vertices at 0, 10 and 30 with the span 5..25 give the points at 5, 10 and
    /// 25.
    /// </summary>
    private static List<Vector2> Between(List<Vector2> line, float from, float to) {
        var part = new List<Vector2> { PointAlong(line, from) };
        float walked = 0f;
        for (int i = 0; i + 1 < line.Count; i++) {
            walked += Vector2.Distance(line[i], line[i + 1]);
            if (walked > from && walked < to) part.Add(line[i + 1]);
        }
        part.Add(PointAlong(line, to));
        return part;
    }

    /// <summary>
    /// Projects onto each segment with t clamped to 0..1. A one-point line returns float.MaxValue
    /// with that point.
    /// </summary>
    private static (float Distance, Vector2 Point) NearestOn(List<Vector2> line, Vector2 point) {
        float best = float.MaxValue;
        Vector2 nearest = line[0];
        for (int i = 0; i + 1 < line.Count; i++) {
            Vector2 direction = line[i + 1] - line[i];
            float lengthSquared = direction.LengthSquared();
            float t = lengthSquared < 1e-06f ? 0f : Math.Clamp(Vector2.Dot(point - line[i], direction) / lengthSquared, 0f, 1f);
            Vector2 candidate = line[i] + direction * t;
            float distance = Vector2.Distance(point, candidate);
            if (distance >= best) continue;
            best = distance;
            nearest = candidate;
        }
        return (best, nearest);
    }

    private static long Charge(string what, long began) {
        long now = Stopwatch.GetTimestamp();
        // Adds elapsed Stopwatch ticks, or one for counter names ending in "pairs". It returns the
        // current timestamp so calls chain from stage to stage.
        long spent = what.EndsWith("pairs") ? 1L : now - began;
        FeaturePlanner.Profile.AddOrUpdate(what, spent, (_, total) => total + spent);
        return now;
    }

    private void Emit(BuiltRoad built, SettlementSite from, SettlementSite to, RectI cellBounds, List<WorldFeature> into, List<(SettlementSite, SettlementSite, BuiltRoad)> all) {
        Vector2[] fromEnd = EndFootprint(built.Points[0], built);
        Vector2[] toEnd = EndFootprint(built.Points[^1], built);
        // Bridges and ramps are emitted only when the road and tunnels were emitted.
        if (!EmitRoadAndTunnels(built.Points, built.Heights, built.Tunnels, built.Crossings, from.Biome, cellBounds, false, into, fromEnd, toEnd))
            return;

        EmitBridges(built.Crossings, from, to, cellBounds, into, all);
        if (built.FromRamp is { } fromRamp) EmitRamp(fromRamp, from, to, from, cellBounds, into, all, built.Points);
        if (built.ToRamp is { } toRamp) EmitRamp(toRamp, from, to, to, cellBounds, into, all, built.Points);
    }

    /// <summary>
    /// Only indices between fromWrap and hi are considered for replacement. The route is swapped in
    /// when the stretch is wet, high, or, failing both, has a cutting of at least 32.
    /// </summary>
    private List<Vector2> AvoidStandingWater(List<Vector2> line, SettlementSite from, SettlementSite to, int fromWrap, int toWrap, List<SettlementSite> bystanders, SettlementSite? home = null) {
        int lo = fromWrap;
        int hi = line.Count - 1 - toWrap;
        if (hi <= lo) return line;

        var (wetRun, wetTotal) = MeasureWater(line, lo, hi);
        bool wet = wetRun >= MinWetRun;
        bool high = LongestHigh(line, lo, hi) >= 32;
        bool cutTrigger = !wet && !high && !(DeepestCutting(line, lo, hi) < 32);
        if (!wet && !high && !cutTrigger) return line;

        // The cache key uses the truncated endpoint coordinates, so lines sharing those endpoints
        // share one shore route.
        var key = ((int)line[lo].X, (int)line[lo].Y, (int)line[hi].X, (int)line[hi].Y);
        List<Vector2> route = _shoreRoutes.GetOrAdd(key, _ => Memo.Once(() => ShoreRouteBetween(line, lo, hi, bystanders, wetTotal, cutTrigger, home))).Value;
        if (route == null) return line;

        var result = new List<Vector2>(line.Count + route.Count);
        for (int i = 0; i < lo; i++) result.Add(line[i]);
        result.AddRange(route);
        for (int i = hi + 1; i < line.Count; i++) result.Add(line[i]);

        // A route chosen only because of a cutting is kept only when JudgeBluff accepts it. That
        // judgement is made against the home village if one is given, or else against the
        // bystanders.
        if (cutTrigger) {
            List<SettlementSite> near = home is { } village ? new List<SettlementSite> { village } : bystanders;
            if (!_bluffSearches.GetOrAdd(key, _ => Memo.Once(() => JudgeBluff(line, result, near))).Value.Taken)
                return line;
        }
        return result;
    }

    internal IEnumerable<BluffSearch> BluffSearches => _bluffSearches.Values.Select(verdict => verdict.Value);

    private BluffSearch JudgeBluff(List<Vector2> line, List<Vector2> found, IReadOnlyList<SettlementSite> near) {
        var (lineCut, lineExcess) = GradedCutting(line, near);
        var (foundCut, foundExcess) = GradedCutting(found, near);
        // The found route is taken only when its cutting is strictly smaller and its excess is not
        // larger.
        bool taken = foundCut < lineCut && !(foundExcess > lineExcess);
        return new BluffSearch(line[0], line[^1], lineCut, lineExcess, foundCut, foundExcess, taken);
    }
}
