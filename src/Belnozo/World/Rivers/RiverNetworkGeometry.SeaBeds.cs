/*
 * Works out the short beds that carry a trunk course, or either end of a strait, from its last
 * point into a sea body or open ocean, and turns such beds into river segments and summary
 * records. For an ocean trunk, HandOverAt first tries StraightOn, a straight run along the end
 * direction. If that finds nothing it falls back to AlongTheSea, a least-cost search over low
 * nodes, and IntoTheWater then points any bed that is already at the water a short way out. A
 * lagoon trunk is routed along its body to the start of the strait, and StraitEnds applies the
 * straight-then-search order to both ends of a strait. EntryNear and InBody pick the nodes those
 * searches start from and aim at. CornerCut, At and Cut shape the resulting polylines, and LayBed
 * and RecordOf consume finished beds; no member here writes the shared lattice, drainage or cache
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Belnozo.World;
using Belnozo.World.Rivers;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>
    /// Open water whose four side neighbours are open water too; a node on the lattice's edge never counts.
    /// </summary>
    private bool OceanWater(int node)
    {
        // A node counts only when its own _openWater mark is -2 and each of its four side
        // neighbours carries the same mark.
        if (_openWater[node] != -2)
        {
            return false;
        }

        int column = _lattice.Column(node);
        int row = _lattice.Row(node);
        foreach (var (dColumn, dRow) in FourSides)
        {
            int neighbourColumn = column + dColumn;
            int neighbourRow = row + dRow;
            // A missing neighbour beyond the lattice edge disqualifies the node, so an edge node
            // is never ocean water.
            if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= _lattice.Side || neighbourRow >= _lattice.Side)
            {
                return false;
            }

            if (_openWater[_lattice.NodeAt(neighbourColumn, neighbourRow)] != -2)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// How the course's last bed meets water, or nothing if the course is not a trunk. A kept answer is reused
    /// while the course's end point and end direction still match it.
    /// </summary>
    private Bed? HandOverOf(int id)
    {
        Profile stream = _profile[id];
        // The end direction needs the last two profile points, so a profile with fewer than two
        // points gets no bed.
        if (!_drainage.Courses[id].IsTrunk || stream.Count < 2)
        {
            return null;
        }

        float[] x = stream.X;
        float xEnd = x[^1];
        float[] z = stream.Z;
        float zEnd = z[^1];
        float xDirection = xEnd - x[^2];
        float zDirection = zEnd - z[^2];

        // The kept entry is reused only on exact float equality of end point and direction; any
        // change in the profile's tail recomputes the bed.
        if (_handOvers?[id] is (var cachedX, var cachedZ, var cachedDx, var cachedDz, var cachedBed)
            && cachedX == xEnd && cachedZ == zEnd && cachedDx == xDirection && cachedDz == zDirection)
        {
            return cachedBed;
        }

        return HandOverAt(id, xEnd, zEnd, xDirection, zDirection);
    }

    private Bed? HandOverAt(int id, float x, float z, float dx, float dz)
    {
        Course course = _drainage.Courses[id];
        if (!course.IsTrunk)
        {
            return null;
        }

        if (course.Root == CourseRoot.Ocean)
        {
            // The entry is the last node of the working course when that node has a coast distance
            // of zero, otherwise the lowest suitable ocean node found around the end point.
            CoursePoint[] sea = _working[id];
            int seaEnd = sea[^1].Node;
            int entry = seaEnd >= 0 && IsOcean(seaEnd) ? seaEnd : EntryNear(x, z, IsOcean);

            Bed onto = StraightOn(x, z, dx, dz, OceanWater);
            // A straight run wins when it finds water. Otherwise the search runs with no strait
            // target, so it stops at ocean water, at its cost cap or when it runs out of low
            // nodes, and an already-there result is then nudged into the water.
            return onto.Route != BedRoute.None ? onto : IntoTheWater(AlongTheSea(x, z, entry, -1, OceanWater), entry, OceanWater);
        }

        // A trunk arrives through a strait some way short of this node, and the node it knocked the inlet
        // open from can lie off the shore in water no channel reaches. The strait itself is what the water
        // has to cross instead.

        if (course.Root == CourseRoot.LagoonInlet && course.RootBody >= 0 && _drainage.SeaBodies[course.RootBody].Inlet >= 0)
        {
            int body = course.RootBody;
            int inlet = _drainage.SeaBodies[body].Inlet;
            // Membership in the body is tested by InBody's flood, so each candidate here can cost
            // a bounded search.
            int entry = EntryNear(x, z, node => InBody(node, body));

            (float X, float Z)? strait = StraitStart(inlet);
            // With no strait start there is nothing to aim at, and the trunk gets an empty bed
            // rather than no answer at all.
            if (strait is not (var straitX, var straitZ))
            {
                return Bed.Nothing;
            }

            int straitNode = EntryNear(straitX, straitZ, node => InBody(node, body));
            if (straitNode < 0)
            {
                // If no body node lies near the strait start, the inlet's first node stands in as
                // the target.
                straitNode = _drainage.NodesOf(_drainage.Inlets[inlet])[0];
            }

            // The open test never succeeds, so the search can end only at the strait node, as
            // ToTheStrait, or at the lowest node it reached; the strait start is appended as the
            // final point.
            return AlongTheSea(x, z, entry, straitNode, _ => false, (straitX, straitZ));
        }

        return null;
    }

    /// <summary>
    /// A bed that is already at the water is pointed a short way toward the lowest open neighbour of its entry
    /// node, so its end does not stop on the bank.
    /// </summary>
    private Bed IntoTheWater(Bed bed, int entry, Func<int, bool> open)
    {
        // Only a bed already at the water with at least one point and a known entry node is
        // extended; any other bed is returned unchanged.
        if (bed.Route != BedRoute.AlreadyThere || entry < 0 || bed.X.Length == 0)
        {
            return bed;
        }

        int column = _lattice.Column(entry);
        int row = _lattice.Row(entry);
        int covered = -1;
        for (int dRow = -1; dRow <= 1; dRow++)
        {
            for (int dColumn = -1; dColumn <= 1; dColumn++)
            {
                if (dColumn == 0 && dRow == 0)
                {
                    continue;
                }

                int neighbourColumn = column + dColumn;
                int neighbourRow = row + dRow;
                if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= _lattice.Side || neighbourRow >= _lattice.Side)
                {
                    continue;
                }

                int candidate = _lattice.NodeAt(neighbourColumn, neighbourRow);
                if (!open(candidate))
                {
                    continue;
                }

                // Among the eight neighbours, the lowest open one wins, and on equal height the
                // smaller node index wins, so the choice does not depend on loop order.
                if (covered < 0 || _drainage.H[candidate] < _drainage.H[covered]
                    || (_drainage.H[candidate] == _drainage.H[covered] && candidate < covered))
                {
                    covered = candidate;
                }
            }
        }

        if (covered < 0)
        {
            return bed;
        }

        float fromX = bed.X[0];
        float fromZ = bed.Z[0];
        float towardX = _lattice.WorldX(covered) - fromX;
        float towardZ = _lattice.WorldZ(covered) - fromZ;
        float length = MathF.Sqrt(towardX * towardX + towardZ * towardZ);
        // A neighbour whose world position coincides with the bed's first point gives no
        // direction, so the bed is left as it was.
        if (length < 0.001f)
        {
            return bed;
        }

        float cover = 24f;
        // The new bed runs 24 units from the original first point toward the chosen neighbour,
        // replacing any other points the bed had.
        return new Bed(new[] { fromX, fromX + towardX / length * cover }, new[] { fromZ, fromZ + towardZ / length * cover }, BedRoute.AlreadyThere);
    }

    /// <summary>
    /// The beds at both ends of a strait: from its first point into its own sea body, and from its last point
    /// out into open water.
    /// </summary>
    private (Bed From, Bed To) StraitEnds(int inletId, float[] x, float[] z)
    {
        LagoonInlet inlet = _drainage.Inlets[inletId];
        ReadOnlySpan<int> nodes = _drainage.NodesOf(inlet);
        int body = inlet.SeaBody;

        // The start end defaults to a single point at the strait's first point, so it is never
        // left empty.
        Bed from = new Bed(new[] { x[0] }, new[] { z[0] }, BedRoute.AlreadyThere);
        if (InBody(_drainage.SeaBodies[body].LowestNode, body))
        {
            // The direction x[0]-x[1] points backward out of the strait, so the straight run heads
            // from its first point into the body; at least two strait points are needed here.
            Bed onto = StraightOn(x[0], z[0], x[0] - x[1], z[0] - z[1], node => InBody(node, body));
            from = onto.Route != BedRoute.None ? onto : AlongTheSea(x[0], z[0], nodes[0], -1, node => InBody(node, body));
        }

        // The far end continues in the strait's own final direction, and its fallback search
        // starts from the inlet's last node looking for ocean water.
        Bed to = StraightOn(x[^1], z[^1], x[^1] - x[^2], z[^1] - z[^2], OceanWater);
        Bed ocean = to.Route != BedRoute.None ? to : AlongTheSea(x[^1], z[^1], nodes[^1], -1, OceanWater);

        return (from, ocean);
    }

    /// <summary>
    /// Follows the given direction a bounded distance. Once a long enough run of water lies behind a point whose
    /// nearest node is open and reached over water, the bed is the straight line to that point; anything rising
    /// past the hand-over height on the way gives nothing.
    /// </summary>
    private Bed StraightOn(float x, float z, float dirX, float dirZ, Func<int, bool> open)
    {
        float directionLength = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        if (directionLength < 0.001f)
        {
            // A zero-length direction cannot be stepped along, so no bed results.
            return Bed.Nothing;
        }

        float stepX = dirX / directionLength;
        float stepZ = dirZ / directionLength;

        int wet = 0;
        int wetRun = 24;
        // Steps are one unit long. With a spacing of 16 the reach is 128 + 24 + 8 = 160, giving
        // 161 sample points counting the start.
        int reach = 128 + wetRun + _lattice.Spacing / 2;
        for (int step = 0; step <= reach; step++)
        {
            float px = x + stepX * step;
            float pz = z + stepZ * step;

            // Any sample above a height of 96 ends the attempt at once, even if water lay before
            // it.
            if (Height(px, pz) > 96)
            {
                return Bed.Nothing;
            }

            // The wet counter resets at each dry sample, so a candidate needs at least 25
            // consecutive wet samples behind it.
            wet = WetAcross(px, pz, stepX, stepZ) ? wet + 1 : 0;
            if (wet <= wetRun)
            {
                continue;
            }

            int node = _lattice.Nearest(px, pz);
            // The sample is accepted only if its nearest node passes the open test and the line
            // from the sample to that node stays wet, so the bed never ends across a bank from its
            // water.
            if (!open(node) || !WetLine(px, pz, _lattice.WorldX(node), _lattice.WorldZ(node)))
            {
                continue;
            }

            return new Bed(new[] { x, px }, new[] { z, pz }, BedRoute.Straight);
        }

        return Bed.Nothing;
    }

    /// <summary>
    /// Whether every metre between two points is water across its width.
    /// </summary>
    private bool WetLine(float ax, float az, float bx, float bz)
    {
        float length = Distance(ax, az, bx, bz);
        // Samples are about one unit apart and include both ends: a 3.2-unit line is cut into 4
        // steps and tested at 5 points; a zero-length line is tested twice at the same point.
        int steps = Math.Max(1, (int)MathF.Ceiling(length));
        // For a zero-length line the side test uses the x axis as its direction, since there is no
        // real one.
        float stepX = length < 0.001f ? 1f : (bx - ax) / length;
        float stepZ = length < 0.001f ? 0f : (bz - az) / length;
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps;
            if (!WetAcross(ax + (bx - ax) * t, az + (bz - az) * t, stepX, stepZ))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The point and the points one block to either side of the direction all lie below the water level.
    /// </summary>
    private bool WetAcross(float x, float z, float ux, float uz)
    {
        int limit = 92;
        // The offsets (-uz, ux) and (uz, -ux) are perpendicular to the direction, one unit to each
        // side when it is a unit vector, so the test covers a three-point width.
        return Height(x, z) < limit && Height(x - uz, z + ux) < limit && Height(x + uz, z - ux) < limit;
    }

    /// <summary>
    /// Searches outward from the entry node over low ground for an open node, or for the strait node when there
    /// is one, falling back to the lowest node reached. The path is rounded and then ends a short way past its
    /// last metre that is not water.
    /// </summary>
    private Bed AlongTheSea(float x, float z, int entry, int strait, Func<int, bool> open, (float X, float Z)? finish = null)
    {
        short[] heights = _drainage.H;
        int limit = 92;
        // An entry node that is missing or above the 92 limit cannot start a search.
        if (entry < 0 || heights[entry] > limit)
        {
            return Bed.Nothing;
        }

        Dictionary<int, float> costs = new() { [entry] = 0f };
        Dictionary<int, int> from = new();
        // Priority is the cost and then the node index, so equal-cost nodes leave the queue in a
        // fixed order.
        PriorityQueue<int, (float Cost, int Node)> open2 = new();
        open2.Enqueue(entry, (0f, entry));

        int found = -1;
        int lowest = entry;
        BedRoute route = BedRoute.AlongTheSea;

        while (open2.TryDequeue(out int node, out var leftBy))
        {
            // A dequeued entry whose cost is above the best one recorded is a stale duplicate left
            // behind by a later improvement, and is skipped.
            if (leftBy.Cost > costs[node])
            {
                continue;
            }

            // The lowest node reached so far is kept as the fallback target; equal heights are
            // settled by the smaller index.
            if (heights[node] < heights[lowest] || (heights[node] == heights[lowest] && node < lowest))
            {
                lowest = node;
            }

            // The open test is checked before the strait test, so an open node met first ends the
            // search as an ordinary AlongTheSea route.
            if (open(node))
            {
                found = node;
                break;
            }

            if (node == strait)
            {
                found = node;
                route = BedRoute.ToTheStrait;
                break;
            }

            // Without a strait to reach, the search gives up past its cost cap.
            if (strait < 0 && leftBy.Cost > 2048f)
            {
                break;
            }

            int column = _lattice.Column(node);
            int row = _lattice.Row(node);
            for (int dRow = -1; dRow <= 1; dRow++)
            {
                for (int dColumn = -1; dColumn <= 1; dColumn++)
                {
                    if (dColumn == 0 && dRow == 0)
                    {
                        continue;
                    }

                    int neighbourColumn = column + dColumn;
                    int neighbourRow = row + dRow;
                    if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= _lattice.Side || neighbourRow >= _lattice.Side)
                    {
                        continue;
                    }

                    int neighbour = _lattice.NodeAt(neighbourColumn, neighbourRow);
                    // Only neighbours at or below the 92 limit are entered, so the path never
                    // climbs above that height.
                    if (heights[neighbour] > limit)
                    {
                        continue;
                    }

                    // Diagonal and straight moves are weighted by the lattice's step length, and a
                    // neighbour is requeued only when its cost strictly improves.
                    float cost = leftBy.Cost + _lattice.StepLength(dColumn, dRow);
                    if (costs.TryGetValue(neighbour, out float known) && known <= cost)
                    {
                        continue;
                    }

                    costs[neighbour] = cost;
                    from[neighbour] = node;
                    open2.Enqueue(neighbour, (cost, neighbour));
                }
            }
        }

        if (found < 0)
        {
            found = lowest;
            route = BedRoute.Lowest;
        }

        List<int> trace = new();
        // Following the from links back from the found node always reaches the entry, since every
        // other reached node had its predecessor recorded; the list is then reversed to run from
        // entry outward.
        for (int node = found; ; node = from[node])
        {
            trace.Add(node);
            if (node == entry)
            {
                break;
            }
        }

        trace.Reverse();

        // The polyline starts at the given point, and node positions less than one unit from the
        // previous point are dropped so no zero-length edges are made.
        List<float> xs = new() { x };
        List<float> zs = new() { z };
        foreach (int node in trace)
        {
            float nodeX = _lattice.WorldX(node);
            float nodeZ = _lattice.WorldZ(node);
            if (Distance(xs[^1], zs[^1], nodeX, nodeZ) < 1f)
            {
                continue;
            }

            xs.Add(nodeX);
            zs.Add(nodeZ);
        }

        // The strait start is added only for a strait route and only when it is at least one unit
        // past the last node.
        if (route == BedRoute.ToTheStrait && finish is (var strX, var strZ) && Distance(xs[^1], zs[^1], strX, strZ) >= 1f)
        {
            xs.Add(strX);
            zs.Add(strZ);
        }

        // If every node lay within a unit of the start, the result is the start point alone,
        // marked as already at the water.
        if (xs.Count < 2)
        {
            return new Bed(new[] { x }, new[] { z }, BedRoute.AlreadyThere);
        }

        float[] rxs = xs.ToArray();
        float[] rzs = zs.ToArray();

        // Twice, the second run rounding what the first cut.
        for (int pass = 0; pass < 2; pass++)
        {
            CornerCut(ref rxs, ref rzs);
        }

        // A draw that never found water is still the best this search could find.
        if (route == BedRoute.Lowest)
        {
            return new Bed(rxs, rzs, route);
        }

        // The last metre that is not water across its width; the bed ends a fixed distance past it.
        float mass = 0f;
        float[] arcs = new float[rxs.Length];
        for (int i = 1; i < rxs.Length; i++)
        {
            // arcs[i] holds the distance along the polyline to point i, with arcs[0] left at zero.
            arcs[i] = mass = mass + Distance(rxs[i - 1], rzs[i - 1], rxs[i], rzs[i]);
        }

        float dryMost = -1f;
        // The path is sampled once per unit of length, each sample tested across the local
        // direction taken from points one unit behind and ahead.
        for (float along = 0f; along <= mass; along += 1f)
        {
            (float X, float Z) centre = At(rxs, rzs, arcs, along);
            (float X, float Z) forward = At(rxs, rzs, arcs, MathF.Min(mass, along + 1f));
            (float X, float Z) back = At(rxs, rzs, arcs, MathF.Max(0f, along - 1f));
            float tangentX = forward.X - back.X;
            float tangentZ = forward.Z - back.Z;
            float tangentLength = MathF.Sqrt(tangentX * tangentX + tangentZ * tangentZ);
            if (tangentLength < 0.001f)
            {
                tangentX = 1f;
                tangentZ = 0f;
                tangentLength = 1f;
            }

            if (!WetAcross(centre.X, centre.Z, tangentX / tangentLength, tangentZ / tangentLength))
            {
                dryMost = along;
            }
        }

        // Example: with a 60-unit path whose last dry sample is at 10, the end is 10 + 1 + 24 = 35
        // and the bed is cut there; with no dry sample the end is 24.
        float end = (dryMost < 0f ? 0f : dryMost + 1f) + 24f;
        if (end <= mass)
        {
            return Cut(rxs, rzs, arcs, end, route);
        }

        // A strait route that is too short to reach the end is kept whole, so it still ends at the
        // strait start.
        if (route == BedRoute.ToTheStrait)
        {
            return new Bed(rxs, rzs, route);
        }

        float lastX = rxs[^1];
        float lastZ = rzs[^1];
        float dirX = lastX - rxs[^2];
        float dirZ = lastZ - rzs[^2];
        float dirLength = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        if (dirLength < 0.001f)
        {
            return new Bed(rxs, rzs, route);
        }

        float[] grown = new float[rxs.Length + 1];
        Array.Copy(rxs, grown, rxs.Length);
        // Other routes are extended straight along their last edge by the shortfall: a 30-unit
        // path with a dry sample at 20 has an end of 45 and grows by 15 units.
        grown[^1] = lastX + dirX / dirLength * (end - mass);
        float[] grownZ = new float[rzs.Length + 1];
        Array.Copy(rzs, grownZ, rzs.Length);
        grownZ[^1] = lastZ + dirZ / dirLength * (end - mass);
        return new Bed(grown, grownZ, route);
    }

    /// <summary>
    /// The lowest low-lying node around a point that belongs to the wanted water, or failing that the nearest
    /// such node a little farther out; -1 if there is none.
    /// </summary>
    private int EntryNear(float x, float z, Func<int, bool> belongs)
    {
        int nearest = _lattice.Nearest(x, z);
        int column = _lattice.Column(nearest);
        int row = _lattice.Row(nearest);
        int best = -1;
        // The first pass looks only at the nearest node and its eight neighbours, preferring the
        // lowest height and then the smaller index.
        for (int dRow = -1; dRow <= 1; dRow++)
        {
            for (int dColumn = -1; dColumn <= 1; dColumn++)
            {
                int candidateColumn = column + dColumn;
                int candidateRow = row + dRow;
                if (candidateColumn < 0 || candidateRow < 0 || candidateColumn >= _lattice.Side || candidateRow >= _lattice.Side)
                {
                    continue;
                }

                int candidate = _lattice.NodeAt(candidateColumn, candidateRow);
                if (_drainage.H[candidate] > 92 || !belongs(candidate))
                {
                    continue;
                }

                if (best < 0 || _drainage.H[candidate] < _drainage.H[best]
                    || (_drainage.H[candidate] == _drainage.H[best] && candidate < best))
                {
                    best = candidate;
                }
            }
        }

        if (best >= 0)
        {
            return best;
        }

        float bestDistance = float.MaxValue;
        for (int dRow = -3; dRow <= 3; dRow++)
        {
            for (int dColumn = -3; dColumn <= 3; dColumn++)
            {
                // The second pass covers the ring at two and three steps out and picks the node
                // closest to the point in world distance instead of the lowest.
                if (Math.Abs(dRow) <= 1 && Math.Abs(dColumn) <= 1)
                {
                    continue;
                }

                int candidateColumn = column + dColumn;
                int candidateRow = row + dRow;
                if (candidateColumn < 0 || candidateRow < 0 || candidateColumn >= _lattice.Side || candidateRow >= _lattice.Side)
                {
                    continue;
                }

                int candidate = _lattice.NodeAt(candidateColumn, candidateRow);
                if (_drainage.H[candidate] > 92 || !belongs(candidate))
                {
                    continue;
                }

                float distance = Distance(x, z, _lattice.WorldX(candidate), _lattice.WorldZ(candidate));
                if (distance < bestDistance || (distance == bestDistance && candidate < best))
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// A node counts as ocean when its coast distance is zero.
    /// </summary>
    private bool IsOcean(int node) => _drainage.CoastDist[node] == 0;

    private static bool IsSea(in RiverSegment segment) => StraightRuns.IsSea(in segment);

    private bool InBody(int node, int body)
    {
        int lowest = _drainage.SeaBodies[body].LowestNode;
        if (node == lowest)
        {
            return true;
        }

        // A flood over low ground from the node, capped by area, looking for the body's lowest node.
        HashSet<int> seen = new() { node };
        Stack<int> stack = new();
        stack.Push(node);
        // The budget is 4,000,000 square units divided by the area of one lattice cell, plus one:
        // with a spacing of 16 the flood may see up to 15626 nodes before it gives up and reports
        // false.
        long budget = 4000000L / ((long)_lattice.Spacing * _lattice.Spacing) + 1;
        while (stack.Count > 0 && seen.Count <= budget)
        {
            int at = stack.Pop();
            int column = _lattice.Column(at);
            int row = _lattice.Row(at);
            for (int dRow = -1; dRow <= 1; dRow++)
            {
                for (int dColumn = -1; dColumn <= 1; dColumn++)
                {
                    int otherColumn = column + dColumn;
                    int otherRow = row + dRow;
                    if (otherColumn < 0 || otherRow < 0 || otherColumn >= _lattice.Side || otherRow >= _lattice.Side)
                    {
                        continue;
                    }

                    int other = _lattice.NodeAt(otherColumn, otherRow);
                    // Only nodes at or below the 92 limit are crossed, and each is visited once;
                    // any node in the start's 3×3 neighbourhood, including the start itself, is
                    // never pushed a second time.
                    if (_drainage.H[other] > 92 || !seen.Add(other))
                    {
                        continue;
                    }

                    if (other == lowest)
                    {
                        return true;
                    }

                    stack.Push(other);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Lays a bed as segments no longer than sixteen blocks each.
    /// </summary>
    private static void LayBed(List<RiverSegment> segments, in Bed bed, float width, float depth, SegmentFlags flags, int course)
    {
        // Width is rounded and held to 1 through 21, depth to 1 through 255, so both fit in a
        // byte.
        byte laidWidth = (byte)Math.Clamp((int)MathF.Round(width), 1, 21);
        byte laidDepth = (byte)Math.Clamp((int)MathF.Round(depth), 1, 255);
        for (int i = 1; i < bed.X.Length; i++)
        {
            float span = Distance(bed.X[i - 1], bed.Z[i - 1], bed.X[i], bed.Z[i]);
            if (span < 0.001f)
            {
                continue;
            }

            // Each edge is split into equal pieces no longer than 16 units: a 40-unit edge gives 3
            // pieces of about 13.3; zero-length edges are skipped.
            int pieces = Math.Max(1, (int)MathF.Ceiling(span / 16f));
            for (int piece = 0; piece < pieces; piece++)
            {
                float from = piece / (float)pieces;
                float to = (piece + 1) / (float)pieces;
                segments.Add(new RiverSegment(
                    bed.X[i - 1] + (bed.X[i] - bed.X[i - 1]) * from,
                    bed.Z[i - 1] + (bed.Z[i] - bed.Z[i - 1]) * from,
                    bed.X[i - 1] + (bed.X[i] - bed.X[i - 1]) * to,
                    bed.Z[i - 1] + (bed.Z[i] - bed.Z[i - 1]) * to,
                    laidWidth, laidDepth, 92, 92, flags, course));
            }
        }
    }

    /// <summary>
    /// The points run in the opposite order while the route is kept.
    /// </summary>
    private static Bed Reversed(in Bed bed) => new(Enumerable.Reverse(bed.X).ToArray(), Enumerable.Reverse(bed.Z).ToArray(), bed.Route);

    private BedRecord RecordOf(BedKind kind, in Bed bed)
    {
        float laid = bed.Length;
        int classed = 0;
        int exact = 0;
        bool keptOut = false;
        for (int i = 1; i < bed.X.Length; i++)
        {
            float pieceLength = Distance(bed.X[i - 1], bed.Z[i - 1], bed.X[i], bed.Z[i]);
            int pieces = Math.Max(1, (int)MathF.Ceiling(pieceLength));
            // Each edge is sampled at about one-unit spacing; edges after the first skip their
            // starting sample, so shared points are counted once.
            for (int piece = i == 1 ? 0 : 1; piece <= pieces; piece++)
            {
                float along = piece / (float)pieces;
                float x = bed.X[i - 1] + (bed.X[i] - bed.X[i - 1]) * along;
                float z = bed.Z[i - 1] + (bed.Z[i] - bed.Z[i - 1]) * along;

                int height = Height(x, z);
                // classed counts samples at or above 92 and exact counts those above 96, so every
                // exact sample is also a classed one.
                if (height >= 92)
                {
                    classed++;
                }

                if (height > 96)
                {
                    exact++;
                }

                // The keep-out lookup runs on every fourth sample of each edge, and stops once a
                // hit is found; with no village table it never runs.
                if (!keptOut && _villages is { } table && piece % 4 == 0
                    && table.KeepOutAt((int)MathF.Round(x), (int)MathF.Round(z)) is not null)
                {
                    keptOut = true;
                }
            }
        }

        // An empty bed is recorded as starting at the origin.
        float startX = bed.X.Length > 0 ? bed.X[0] : 0f;
        float startZ = bed.Z.Length > 0 ? bed.Z[0] : 0f;
        return new BedRecord(kind, bed.Route, startX, startZ, laid, classed, exact, keptOut);
    }

    /// <summary>
    /// Chaikin's corner cutting, one pass: each inner corner is replaced by points a quarter and three quarters
    /// along its edges, and both ends stay where they are.
    /// </summary>
    private static void CornerCut(ref float[] x, ref float[] z)
    {
        int count = x.Length;
        // Fewer than three points have no inner corner, so the polyline is left unchanged.
        if (count < 3)
        {
            return;
        }

        List<float> cutX = new(count * 2) { x[0] };
        List<float> cutZ = new(count * 2) { z[0] };
        // Example: A, B, C becomes A, the point three quarters along AB, the point a quarter along
        // BC, and C; the first and last edges only get their inner point.
        for (int i = 0; i < count - 1; i++)
        {
            if (i > 0)
            {
                cutX.Add(x[i] + 0.25f * (x[i + 1] - x[i]));
                cutZ.Add(z[i] + 0.25f * (z[i + 1] - z[i]));
            }

            if (i + 1 < count - 1)
            {
                cutX.Add(x[i] + 0.75f * (x[i + 1] - x[i]));
                cutZ.Add(z[i] + 0.75f * (z[i + 1] - z[i]));
            }
        }

        cutX.Add(x[^1]);
        cutZ.Add(z[^1]);
        x = cutX.ToArray();
        z = cutZ.ToArray();
    }

    private static (float X, float Z) At(float[] x, float[] z, float[] arcs, float arc)
    {
        for (int i = 1; i < x.Length; i++)
        {
            // The first segment whose end arc reaches the requested arc is used, or the last
            // segment when the arc runs past the path.
            if (arcs[i] < arc && i < x.Length - 1)
            {
                continue;
            }

            float span = arcs[i] - arcs[i - 1];
            // The fraction is clamped to 0 through 1, so arcs outside the path return an end
            // point; a zero-length segment returns its start.
            float fraction = span <= 1e-6f ? 0f : Math.Clamp((arc - arcs[i - 1]) / span, 0f, 1f);
            return (x[i - 1] + (x[i] - x[i - 1]) * fraction, z[i - 1] + (z[i] - z[i - 1]) * fraction);
        }

        // This is reached only for a single-point polyline.
        return (x[^1], z[^1]);
    }

    private static Bed Cut(float[] x, float[] z, float[] arcs, float end, BedRoute route)
    {
        List<float> cutX = new() { x[0] };
        List<float> cutZ = new() { z[0] };
        // Points whose arc is at or before the end are kept, and the first segment crossing it
        // gets an interpolated end point: arcs 0, 10, 30 cut at 20 keep the first two points and
        // add the point halfway along the second segment.
        for (int i = 1; i < x.Length && arcs[i - 1] < end; i++)
        {
            if (arcs[i] <= end)
            {
                cutX.Add(x[i]);
                cutZ.Add(z[i]);
                continue;
            }

            (float X, float Z) at = At(x, z, arcs, end);
            cutX.Add(at.X);
            cutZ.Add(at.Z);
            break;
        }

        return new Bed(cutX.ToArray(), cutZ.ToArray(), route);
    }
}
