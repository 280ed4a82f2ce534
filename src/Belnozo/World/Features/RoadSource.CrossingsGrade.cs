/*
 * Finds where road polylines cross water and reshapes them, and grades per-point road heights.
 * StraightenCrossings samples a line every two blocks to collect wet runs, widens sea runs to
 * their shores, and splices the spans that StraightenPass manages to straighten back into the
 * original points, after at most one reroute. FindCrossings samples a line with a height profile
 * to build bridge crossings with deck heights; ReachShore then extends sea crossings to land and
 * levels decks that touch. Static helpers then adjust height arrays in place or bend a line around
 * settlements. When tallying, shared counters are bumped with Interlocked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Belnozo.World.Features;

public sealed partial class RoadSource : IFeatureSource
{
    /// <summary>
    /// Sorted by the two endpoint coordinates of each key, so the returned order does not depend on
    /// the dictionary's internal order.
    /// </summary>
    internal IReadOnlyCollection<Vector2[]> WaterAloneWays =>
        [.. _waterAloneWays
            .OrderBy(w => (w.Key.Item1.X, w.Key.Item1.Y, w.Key.Item2.X, w.Key.Item2.Y))
            .Select(w => w.Value)];

    internal int CrossingsLeftByALip => _nearLip;

    internal List<Vector2> StraightenedOver(List<Vector2> line)
    {
        // Runs with no villages and the trunk keep-outs, with tally left on, so calls here also
        // bump the shared counters.
        return StraightenCrossings(line, Array.Empty<SettlementSite>(), TrunkBerth);
    }

    /// <summary>
    /// Returns the input list itself whenever nothing is straightened. `carried` marks a call made
    /// on an already rerouted line, which stops any further reroute.
    /// </summary>
    private List<Vector2> StraightenCrossings(
        List<Vector2> line,
        IReadOnlyList<SettlementSite> villages,
        IReadOnlyList<Berth> keepOuts,
        IReadOnlyList<float> joins = null,
        bool tally = true,
        Vector2? gate = null,
        bool carried = false)
    {
        var pass = new StraightenPass
        {
            Owner = this,
            Line = line,
            KeepOuts = keepOuts,
            Villages = villages,
            Gate = gate,
            Joins = joins,
            Tally = tally,
        };
        if (line.Count < 2)
        {
            return line;
        }

        // Reach[i] is the distance along the line up to point i, so Reach[0] is 0 and Reach[^1] is
        // the full length.
        pass.Reach = new float[line.Count];
        for (int i = 1; i < line.Count; i++)
        {
            pass.Reach[i] = pass.Reach[i - 1] + Vector2.Distance(line[i - 1], line[i]);
        }
        pass.Total = pass.Reach[^1];
        pass.Columns = new Dictionary<long, (int, bool, bool)>();
        pass.Runs = new List<(float From, float To, Vector2 Start, Vector2 End, bool Sea)>();

        // Walk the line in two-block steps and collect each wet run with the dry point before it.
        float? wetFrom = null;
        float dryReach = 0f;
        Vector2 dryPoint = line[0];
        Vector2 shoreStart = line[0];
        bool seaRun = false;
        for (int segment = 0; segment < line.Count - 1; segment++)
        {
            float length = pass.Reach[segment + 1] - pass.Reach[segment];
            // One sample per two blocks, with at least one per segment. A 7-block segment gives 3
            // samples at t = 0, 1/3 and 2/3. The far end of a segment is sampled as the start of
            // the next segment.
            int steps = Math.Max(1, (int)(length / 2f));
            for (int step = 0; step < steps; step++)
            {
                float t = (float)step / steps;
                float at = pass.Reach[segment] + length * t;
                Vector2 point = Vector2.Lerp(line[segment], line[segment + 1], t);
                if (pass.IsWater(point, out bool seaHere))
                {
                    if (!wetFrom.HasValue)
                    {
                        // A run is measured from the last dry sample rather than the first wet
                        // one. Its width therefore includes the approach from shore.
                        wetFrom = dryReach;
                        shoreStart = dryPoint;
                        seaRun = seaHere;
                    }
                    else
                    {
                        // A run counts as sea if any of its samples is sea.
                        seaRun |= seaHere;
                    }
                }
                else
                {
                    if (wetFrom is float from)
                    {
                        float width = at - from;
                        // Sea runs must span at least 12 blocks and other water at least 4. A run
                        // whose recorded shore point is itself wet is dropped. A run still wet at
                        // the last sample is never closed and is not collected.
                        if ((seaRun ? width >= 12f : width >= 4f) && !pass.IsWater(shoreStart, out _))
                        {
                            pass.Runs.Add((from, at, shoreStart, point, seaRun));
                        }
                        wetFrom = null;
                    }
                    dryReach = at;
                    dryPoint = point;
                }
            }
        }

        if (pass.Runs.Count == 0)
        {
            return line;
        }

        // Rerouting is only tried on a fresh call with no gate and no join positions. The
        // recursive call passes carried = true, so a rerouted line is never rerouted again.
        if (!carried && !gate.HasValue && joins == null)
        {
            List<Vector2> rerouted = pass.Reroute();
            if (rerouted != null)
            {
                return StraightenCrossings(rerouted, villages, keepOuts, joins, tally, gate, true);
            }
        }

        // Land sea runs on their shores; a run whose shore cannot be reached is merged with its neighbour.
        var ends = new List<(float From, float To, Vector2 Start, Vector2 End, bool RestsStart, bool RestsEnd)>();
        bool mergeBack = false;
        for (int r = 0; r < pass.Runs.Count; r++)
        {
            var (from, to, start, end, sea) = pass.Runs[r];
            bool restsStart = false;
            bool restsEnd = false;
            // A run enters here if it is sea, or if the previous sea run could not find land ahead
            // and asked to be merged into this one.
            if (mergeBack | sea)
            {
                bool hasPrevious = ends.Count > 0;
                (float, Vector2, bool)? back = mergeBack
                    ? null
                    : pass.FindShore(from, -1f, hasPrevious ? ends[^1].To : 8f);
                // `&` binds tighter than `||`. The test is mergeBack, or (a shore was found but is
                // unusable and a previous run exists). In that case the previous entry is removed
                // and its start is taken over, so both become one run.
                if (mergeBack || (back.HasValue && !back.Value.Item3) & hasPrevious)
                {
                    var previous = ends[^1];
                    restsStart = previous.RestsStart;
                    start = previous.Start;
                    from = previous.From;
                    ends.RemoveAt(ends.Count - 1);
                }
                else if (back.HasValue && back.Value.Item3)
                {
                    restsStart = true;
                    start = back.Value.Item2;
                    from = back.Value.Item1;
                }
                mergeBack = false;
            }
            if (sea)
            {
                bool hasNext = r + 1 < pass.Runs.Count;
                (float, Vector2, bool)? ahead = pass.FindShore(to, 1f, hasNext ? pass.Runs[r + 1].From : pass.Total - 8f);
                if (ahead.HasValue && ahead.Value.Item3)
                {
                    restsEnd = true;
                    end = ahead.Value.Item2;
                    to = ahead.Value.Item1;
                }
                else if ((ahead.HasValue && !ahead.Value.Item3) & hasNext)
                {
                    // No usable shore ahead but a later run exists: the next iteration absorbs
                    // this run through the merge branch above.
                    mergeBack = true;
                }
            }
            ends.Add((from, to, start, end, restsStart, restsEnd));
        }

        // Runs that lie within 24 blocks of each other are tried as one.
        var groups = new List<(int First, int Last)>();
        for (int e = 0; e < ends.Count; e++)
        {
            // Grouping compares the straight distance from the group's last end to this run's
            // start. For example, runs ending at (0,0) and starting at (20,10) are about 22.4
            // apart and are joined.
            if (groups.Count > 0 && Vector2.Distance(ends[groups[^1].Last].End, ends[e].Start) <= 24f)
            {
                groups[^1] = (groups[^1].First, e);
            }
            else
            {
                groups.Add((e, e));
            }
        }

        var spans = new List<(float From, float To, Vector2[] Path)>();
        float floor = 0f;
        for (int g = 0; g < groups.Count; g++)
        {
            var (first, last) = groups[g];
            // Each span may extend no further than the start of the next group, and no further
            // back than `floor`, the end of the last accepted or skipped span. This keeps spans
            // ordered and free of overlap.
            float ceiling = g + 1 < groups.Count ? ends[groups[g + 1].First].From : pass.Total;
            if (first < last)
            {
                var whole = (ends[first].From, ends[last].To, ends[first].Start, ends[last].End, ends[first].RestsStart, ends[last].RestsEnd);
                // A multi-run group is first tried as one span from the first run's start to the
                // last run's end.
                var span = pass.Straighten(whole, floor, ceiling, out bool dropped, out bool nearLip);
                if (span.HasValue)
                {
                    spans.Add(span.Value);
                    floor = span.Value.Item2;
                    if (tally)
                    {
                        Interlocked.Increment(ref _straightened);
                    }
                    continue;
                }
                // If the whole group is dropped, its members are not tried one by one. The floor
                // moves past the group.
                if (dropped)
                {
                    floor = whole.To;
                    if (tally & nearLip)
                    {
                        Interlocked.Increment(ref _nearLip);
                    }
                    continue;
                }
            }
            // Single runs, and groups whose combined attempt failed without being dropped, are
            // straightened run by run. Each run is bounded by the start of the next run in the
            // group.
            for (int e = first; e <= last; e++)
            {
                var span = pass.Straighten(ends[e], floor, e < last ? ends[e + 1].From : ceiling, out bool dropped, out bool nearLip);
                if (span.HasValue)
                {
                    spans.Add(span.Value);
                    floor = span.Value.Item2;
                    if (tally)
                    {
                        Interlocked.Increment(ref _straightened);
                    }
                }
                else
                {
                    floor = ends[e].To;
                    // A failure that was not a drop is counted as a crossing left bent. A result
                    // near a lip is counted in either case.
                    if (tally && !dropped)
                    {
                        Interlocked.Increment(ref _leftBent);
                    }
                    if (tally & nearLip)
                    {
                        Interlocked.Increment(ref _nearLip);
                    }
                }
            }
        }

        if (spans.Count == 0)
        {
            return line;
        }

        pass.Result = new List<Vector2>(line.Count);
        int next = 0;
        foreach (var (from, to, path) in spans)
        {
            // Splicing copies the original points that lie before the span, then the span's path,
            // then skips the original points the span covers, up to and including Reach == to.
            for (; next < line.Count && pass.Reach[next] < from; next++)
            {
                pass.Append(line[next]);
            }
            foreach (Vector2 point in path)
            {
                pass.Append(point);
            }
            while (next < line.Count && pass.Reach[next] <= to)
            {
                next++;
            }
        }
        for (; next < line.Count; next++)
        {
            pass.Append(line[next]);
        }

        // The first point is restored exactly, and the last point is appended or snapped. This
        // keeps the line's endpoints where they were, because other lines may join them.
        pass.Result[0] = line[0];
        if (Vector2.DistanceSquared(pass.Result[^1], line[^1]) > 1e-06f)
        {
            // A gap of more than one block keeps the spliced end and adds the true end after it. A
            // smaller gap only moves the last point onto the true end.
            if (Vector2.DistanceSquared(pass.Result[^1], line[^1]) > 1f)
            {
                pass.Result.Add(line[^1]);
            }
            else
            {
                pass.Result[^1] = line[^1];
            }
        }
        return pass.Result;
    }

    /// <summary>
    /// Projects the point onto the segment, clamped to its ends. For (1,1) against (0,0)–(2,0), t =
    /// 0.5 and the distance is 1. A segment of near-zero length is treated as its start point.
    /// </summary>
    private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 along = b - a;
        float lengthSquared = along.LengthSquared();
        float t = lengthSquared < 1e-06f ? 0f : Math.Clamp(Vector2.Dot(point - a, along) / lengthSquared, 0f, 1f);
        return Vector2.Distance(point, a + along * t);
    }

    /// <summary>
    /// `heights` must match `points` one to one. Sampling, width limits and the last-dry-point
    /// anchoring mirror StraightenCrossings, but here the terrain is queried directly and a deck
    /// height is set for each crossing.
    /// </summary>
    private List<Crossing> FindCrossings(Vector2[] points, float[] heights, bool[] locked)
    {
        var crossings = new List<Crossing>();
        Vector2? wetStart = null;
        float startHeight = 0f;
        float startReach = 0f;
        int startIndex = 0;
        bool sea = false;
        int surface = -1;
        Vector2 lastDry = points[0];
        float lastDryHeight = heights[0];
        float lastDryReach = 0f;
        int lastDryIndex = 0;
        float travelled = 0f;
        for (int i = 0; i < points.Length - 1; i++)
        {
            float length = Vector2.Distance(points[i], points[i + 1]);
            int steps = Math.Max(1, (int)(length / 2f));
            for (int step = 0; step < steps; step++)
            {
                float t = (float)step / steps;
                Vector2 point = Vector2.Lerp(points[i], points[i + 1], t);
                float height = float.Lerp(heights[i], heights[i + 1], t);
                float at = travelled + length * t;
                int x = (int)point.X;
                int z = (int)point.Y;
                bool lake = _terrain.IsLake(x, z);
                bool river = _terrain.IsRiver(x, z);
                // Because `&&` binds tighter than `||`, this means: lake, or ground below sea
                // level that is not river. Rivers alone count as wet but not as sea.
                bool seaHere = lake || !river && _terrain.NaturalHeight(x, z) < _terrain.SeaLevel;
                bool wet = river | seaHere;
                if (!wet && !wetStart.HasValue)
                {
                    lastDry = point;
                    lastDryHeight = height;
                    lastDryReach = at;
                    // lastDryIndex is the index of the segment holding the last dry sample. It
                    // marks the first point the crossing affects.
                    lastDryIndex = i;
                }
                if (wet && !wetStart.HasValue)
                {
                    wetStart = lastDry;
                    startHeight = lastDryHeight;
                    startReach = lastDryReach;
                    startIndex = lastDryIndex;
                    sea = seaHere;
                    // -1 marks "no lake surface seen". A lake sample met later in the run raises
                    // it.
                    surface = lake ? _terrain.WaterSurface(x, z) : -1;
                }
                else if (wet)
                {
                    sea |= seaHere;
                    if (lake)
                    {
                        surface = Math.Max(surface, _terrain.WaterSurface(x, z));
                    }
                }
                else if (wetStart is Vector2 start)
                {
                    float width = at - startReach;
                    int startGround = _terrain.NaturalHeight((int)start.X, (int)start.Y);
                    int endGround = _terrain.NaturalHeight(x, z);
                    // Both banks must be at or above sea level and the start must not be on a
                    // river. Otherwise the run is discarded without a crossing.
                    if ((sea ? width >= 12f : width >= 4f)
                        && startGround >= _terrain.SeaLevel
                        && endGround >= _terrain.SeaLevel
                        && !_terrain.IsRiver((int)start.X, (int)start.Y))
                    {
                        var path = new List<Vector2> { start };
                        for (int k = startIndex + 1; k <= i && k < points.Length; k++)
                        {
                            path.Add(points[k]);
                        }
                        path.Add(point);
                        // The path runs from the dry start through the original vertices to the
                        // dry end point, and is then reshaped by DeckLine with the same wet test.
                        path = DeckLine(path, q => _terrain.IsRiver((int)q.X, (int)q.Y) || _terrain.NaturalHeight((int)q.X, (int)q.Y) < _terrain.SeaLevel).ToList();

                        int highestWater = -1;
                        for (int k = 0; k + 1 < path.Count; k++)
                        {
                            highestWater = Math.Max(highestWater, _terrain.MaxWaterSurfaceAlong(path[k], path[k + 1], BridgeFeature.HalfWidthFor(width)));
                        }
                        // The deck is at least the higher of the two bank heights, rounded. It is
                        // raised to 2 above any water found within the bridge half-width along the
                        // path. For sea runs it is raised to 3 above the lake surface, or above
                        // sea level if no lake was seen.
                        int deck = (int)MathF.Round(MathF.Max(startHeight, height));
                        if (highestWater >= 0)
                        {
                            deck = Math.Max(deck, highestWater + 2);
                        }
                        if (sea)
                        {
                            deck = Math.Max(deck, (surface >= 0 ? surface : _terrain.SeaLevel) + 3);
                        }
                        // The point range passed runs from the segment of the start bank to i + 1,
                        // clamped to the last index.
                        crossings.Add(new Crossing(start, point, deck, startIndex, Math.Min(i + 1, points.Length - 1), path.ToArray(), startReach, at, sea));
                    }
                    wetStart = null;
                    sea = false;
                    surface = -1;
                    lastDry = point;
                    lastDryHeight = height;
                    lastDryReach = at;
                    lastDryIndex = i;
                }
            }
            travelled += length;
        }
        return ReachShore(points, heights, crossings, locked);
    }

    internal List<Vector2[]> DeckLinesOver(Vector2[] points)
    {
        return DecksOver(points).Select(deck => deck.Item1).ToList();
    }

    internal List<(Vector2[], int)> DecksOver(Vector2[] points)
    {
        // Uses a flat profile 8 above sea level and no locked points. Decks here therefore come
        // from water levels or that flat height, not from a graded road.
        float[] heights = points.Select(_ => _terrain.SeaLevel + 8f).ToArray();
        return FindCrossings(points, heights, new bool[points.Length])
            .Select(c => (c.Path, c.Deck))
            .ToList();
    }

    private List<Crossing> ReachShore(Vector2[] points, float[] heights, List<Crossing> crossings, bool[] locked)
    {
        var shore = new ShoreState
        {
            Points = points,
            Heights = heights,
            Locked = locked,
            Crossings = crossings,
        };
        // Without a sea crossing the same list is returned unchanged.
        if (!crossings.Exists(c => c.Sea))
        {
            return crossings;
        }

        shore.Reach = new float[points.Length];
        for (int i = 1; i < points.Length; i++)
        {
            shore.Reach[i] = shore.Reach[i - 1] + Vector2.Distance(points[i - 1], points[i]);
        }
        float total = shore.Reach[^1];

        shore.Result = new List<Crossing>(crossings.Count);
        for (int i = 0; i < crossings.Count; i++)
        {
            Crossing crossing = crossings[i];
            if (crossing.Sea)
            {
                float backLimit = shore.Result.Count <= 0 ? 8f : shore.Result[^1].To;
                float aheadLimit = i + 1 >= crossings.Count ? total - 8f : crossings[i + 1].From;
                // ShoreEnd returns null when no new end is found, so the crossing keeps its own
                // end. Back and ahead limits are the previous result's end and the next crossing's
                // start, or 8 blocks inside the line ends.
                float from = ShoreEnd(crossing.From, -1f, backLimit, shore.Result.Count > 0, ref shore) ?? crossing.From;
                float to = ShoreEnd(crossing.To, 1f, aheadLimit, i + 1 < crossings.Count, ref shore) ?? crossing.To;
                if (from != crossing.From || to != crossing.To)
                {
                    // Tries the crossing moved at both ends, then only the start moved, then only
                    // the end moved. The first landing that succeeds is used, and if all fail the
                    // crossing stays as found.
                    Crossing? landed = Landed(SpanBetween(from, to, crossing.Deck, ref shore), i, ref shore)
                        ?? (from == crossing.From ? null : Landed(SpanBetween(from, crossing.To, crossing.Deck, ref shore), i, ref shore))
                        ?? (to == crossing.To ? null : Landed(SpanBetween(crossing.From, to, crossing.Deck, ref shore), i, ref shore));
                    if (landed.HasValue)
                    {
                        crossing = landed.Value;
                    }
                }
            }

            // Crossings that touch share the higher deck.
            if (shore.Result.Count > 0
                && crossing.From - shore.Result[^1].To < 0.5f
                && crossing.Deck != shore.Result[^1].Deck)
            {
                // Crossing is a struct, so the raised previous crossing must be written back into
                // the list. Only the immediately previous crossing is raised.
                int deck = Math.Max(crossing.Deck, shore.Result[^1].Deck);
                Crossing previous = shore.Result[^1];
                previous.Deck = deck;
                shore.Result[^1] = previous;
                crossing.Deck = deck;
            }
            shore.Result.Add(crossing);
        }
        return shore.Result;
    }

    /// <summary>
    /// Sets every unlocked point in the pinned range to the deck height. Locked points keep their
    /// height.
    /// </summary>
    private static void PinDeck(float[] heights, Crossing crossing, bool[] locked)
    {
        for (int i = crossing.FirstPinned; i <= crossing.LastPinned; i++)
        {
            if (!locked[i])
            {
                heights[i] = crossing.Deck;
            }
        }
    }

    private static bool[] VillageGround(Vector2[] points, List<SettlementSite> sites)
    {
        bool[] inside = new bool[points.Length];
        foreach (SettlementSite site in sites)
        {
            // A point counts as village ground when it lies strictly inside the settlement's
            // largest rim plus PortalTurn. Any one site is enough to mark it.
            float radius = VillageGroundFeature.MaxRim(in site) + PortalTurn;
            float radiusSquared = radius * radius;
            for (int i = 0; i < points.Length; i++)
            {
                float dx = points[i].X - site.X;
                float dz = points[i].Y - site.Z;
                if (dx * dx + dz * dz < radiusSquared)
                {
                    inside[i] = true;
                }
            }
        }
        return inside;
    }

    /// <summary>
    /// Only raises heights. The forward pass lifts each unlocked point to within MaxRoadGrade per
    /// block below its predecessor, and the backward pass does the same against its successor. For
    /// example, heights [20, 5] four blocks apart become [20, 20 − 4·MaxRoadGrade] when that is
    /// higher than 5. Locked points are never changed but still pull their neighbours up. Runs
    /// shorter than one block count as one.
    /// </summary>
    private static void RaiseToGrade(Vector2[] points, float[] heights, bool[] locked)
    {
        for (int i = 1; i < heights.Length; i++)
        {
            if (!locked[i])
            {
                float run = MathF.Max(1f, Vector2.Distance(points[i - 1], points[i]));
                heights[i] = MathF.Max(heights[i], heights[i - 1] - MaxRoadGrade * run);
            }
        }
        for (int i = heights.Length - 2; i >= 0; i--)
        {
            if (!locked[i])
            {
                float run = MathF.Max(1f, Vector2.Distance(points[i], points[i + 1]));
                heights[i] = MathF.Max(heights[i], heights[i + 1] - MaxRoadGrade * run);
            }
        }
    }

    /// <summary>
    /// Only lowers heights. The two passes cut any point that rises more than MaxRoadGrade per
    /// block above a neighbour. The sea-level floor is applied last, so every result is at least
    /// seaLevel + 1 even where that exceeds the grade.
    /// </summary>
    private static void LimitGrade(Vector2[] points, float[] heights, int seaLevel)
    {
        for (int i = 1; i < heights.Length; i++)
        {
            float run = MathF.Max(1f, Vector2.Distance(points[i - 1], points[i]));
            float highest = heights[i - 1] + MaxRoadGrade * run;
            if (heights[i] > highest)
            {
                heights[i] = highest;
            }
        }
        for (int i = heights.Length - 2; i >= 0; i--)
        {
            float run = MathF.Max(1f, Vector2.Distance(points[i], points[i + 1]));
            float highest = heights[i + 1] + MaxRoadGrade * run;
            if (heights[i] > highest)
            {
                heights[i] = highest;
            }
        }
        for (int i = 0; i < heights.Length; i++)
        {
            if (heights[i] < seaLevel + 1)
            {
                heights[i] = seaLevel + 1;
            }
        }
    }

    private (Vector2[], float[]) Densify(Vector2[] points, float[] heights)
    {
        float spacing = SegmentLength * 0.5f;
        var densePoints = new List<Vector2>(points.Length * 2);
        var denseHeights = new List<float>(points.Length * 2);
        for (int i = 0; i < points.Length - 1; i++)
        {
            densePoints.Add(points[i]);
            denseHeights.Add(heights[i]);
            // Every segment gets at least one new midpoint. A 10-block segment with spacing 4 is
            // cut into ceil(2.5) = 3 pieces, adding points at 1/3 and 2/3. Original points keep
            // their given heights, while inserted points take terrain heights from GradeHeight.
            int pieces = Math.Max(2, (int)MathF.Ceiling(Vector2.Distance(points[i], points[i + 1]) / spacing));
            for (int piece = 1; piece < pieces; piece++)
            {
                Vector2 point = Vector2.Lerp(points[i], points[i + 1], (float)piece / pieces);
                densePoints.Add(point);
                denseHeights.Add(GradeHeight(point));
            }
        }
        densePoints.Add(points[^1]);
        denseHeights.Add(heights[^1]);
        return (densePoints.ToArray(), denseHeights.ToArray());
    }

    private float GradeHeight(Vector2 point)
    {
        int x = (int)point.X;
        int z = (int)point.Y;
        int natural = _terrain.NaturalHeight(x, z);
        if (_terrain.IsLake(x, z))
        {
            // Over a lake the height is 3 above its surface. Elsewhere ground below sea level is
            // lifted to sea level + 3.
            return _terrain.WaterSurface(x, z) + 3;
        }
        return DeckHeight(natural, _terrain.SeaLevel);
    }

    internal static int DeckHeight(int natural, int seaLevel)
    {
        if (natural < seaLevel)
        {
            return seaLevel + 3;
        }
        return natural;
    }

    private static void Smooth(float[] heights)
    {
        if (heights.Length < 3)
        {
            return;
        }
        // Reads from a copy so every point averages its original neighbours with weights 1-2-1.
        // Endpoints are left untouched. [0, 4, 0] becomes [0, 2, 0].
        float[] original = (float[])heights.Clone();
        for (int i = 1; i < heights.Length - 1; i++)
        {
            heights[i] = (original[i - 1] + original[i] * 2f + original[i + 1]) * 0.25f;
        }
    }

    private static BlockType SurfaceFor(Biome biome)
    {
        return biome switch
        {
            Biome.Desert or Biome.Scourlands => BlockType.Sandstone,
            Biome.Mountains or Biome.Tundra or Biome.Rimefall => BlockType.Cobble,
            Biome.Ashpeaks or Biome.Stormcrown => BlockType.Basalt,
            _ => BlockType.Gravel,
        };
    }

    internal static Vector2 ApproachFor(SettlementSite site, Vector2 centre, Vector2 direction)
    {
        List<Vector2> path = ApproachPath(site, centre, direction);
        // The approach point is the end of the path that ApproachPath builds.
        return path[^1];
    }

    /// <summary>
    /// Sites are handled in turn, each working on the line produced for the previous one. Each
    /// stretch of points inside a site's clearance is replaced by an arc on the clearance circle.
    /// </summary>
    internal static List<Vector2> DetourAround(List<Vector2> line, IReadOnlyList<SettlementSite> others)
    {
        foreach (SettlementSite other in others)
        {
            var centre = new Vector2(other.X, other.Z);
            float clearance = TrunkClearance(in other);
            var detoured = new List<Vector2>();
            int i = 0;
            while (i < line.Count)
            {
                // The 0.5 slack counts points just inside the circle, including arc points placed
                // on it, as outside. They are kept as they are.
                if (Vector2.Distance(line[i], centre) >= clearance - 0.5f)
                {
                    detoured.Add(line[i]);
                    i++;
                    continue;
                }

                // The arc starts at the last kept point, or at the first inside point when nothing
                // has been kept yet. It ends at the first point outside again, or at the line's
                // last point when the line ends inside.
                Vector2 entry = detoured.Count > 0 ? detoured[^1] : line[i];
                int exit = i;
                while (exit < line.Count && Vector2.Distance(line[exit], centre) < clearance - 0.5f)
                {
                    exit++;
                }
                Vector2 leave = exit < line.Count ? line[exit] : line[^1];

                float startAngle = MathF.Atan2(entry.Y - centre.Y, entry.X - centre.X);
                float sweep = MathF.Atan2(leave.Y - centre.Y, leave.X - centre.X) - startAngle;
                // Wraps the sweep into −π..π so the arc takes the shorter way around the centre.
                while (sweep > MathF.PI)
                {
                    sweep -= MathF.Tau;
                }
                while (sweep < -MathF.PI)
                {
                    sweep += MathF.Tau;
                }

                // One step per 24 blocks of arc, with at least 2. A quarter turn at clearance 48
                // is about 75 blocks, giving 3 steps and 2 new points at one and two thirds of the
                // sweep. Only interior arc points are added, because the exit point is kept on the
                // next loop iteration.
                int steps = Math.Max(2, (int)(MathF.Abs(sweep) * clearance / 24f));
                for (int step = 1; step < steps; step++)
                {
                    float angle = startAngle + sweep * step / steps;
                    detoured.Add(centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * clearance);
                }
                i = exit;
            }
            line = detoured;
        }
        return line;
    }

    private sealed partial class StraightenPass
    {
        public RoadSource Owner;
        public List<Vector2> Line;
        public IReadOnlyList<Berth> KeepOuts;
        public IReadOnlyList<SettlementSite> Villages;
        public Vector2? Gate;
        public IReadOnlyList<float> Joins;
        public bool Tally;
        public float[] Reach;
        public float Total;
        /// <summary>
        /// Keyed by a packed long. The tuple flags are filled in by StraightenPass members.
        /// </summary>
        public Dictionary<long, (int, bool, bool)> Columns;
        /// <summary>
        /// Wet runs in line order: reach interval, the dry points before and after, and whether any
        /// part was sea.
        /// </summary>
        public List<(float From, float To, Vector2 Start, Vector2 End, bool Sea)> Runs;
        public List<Vector2> Result;
    }

    /// <summary>
    /// A struct passed by ref to the shore helpers, so their changes to Result and the arrays are
    /// seen by ReachShore.
    /// </summary>
    private struct ShoreState
    {
        public Vector2[] Points;
        public float[] Heights;
        public bool[] Locked;
        public List<Crossing> Crossings;
        public float[] Reach;
        public List<Crossing> Result;
    }
}
