/*
 * Plans a road's way around open sea and shortens a laid road across short water runs. SeaDetour
 * holds one search's inputs and runs ShoreRoute.Find under each detour budget in two rounds.
 * SeaDetourProbe classifies lattice nodes and caches node kinds and wide-water answers, and one
 * probe is shared by every pass of a search. SeaDetourPass gives the finder its blocking rule and
 * records refused high nodes for its budget. ShoreCutoff works on a polyline whose cumulative
 * distances are held in reach, and caches terrain columns; LayCutoffs swaps the ends of a water
 * run for short overland legs found by TryCutoff.
 */
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.World.Features;

public sealed partial class RoadSource : IFeatureSource
{
    /// <summary>
    /// One detour search; the probe and pass objects read these fields through search, and owner
    /// supplies water, terrain and the stitching and measuring helpers.
    /// </summary>
    private sealed class SeaDetour
    {
        /// <summary>
        /// A lattice node is blocked when its world position lies strictly inside any of these
        /// circles; radii are kept squared so no square root is needed.
        /// </summary>
        public List<(float X, float Z, float RadiusSquared)> circles;
        public bool keepOut;
        public Vector2 homeCentre;
        public float homeInside;
        public Vector2 runIn;
        public Vector2 target;
        public RoadSource owner;
        public (int, int) start;
        public (int, int) goal;
        public RectI window;
        public Vector2 origin;
        public long wading;
        public Vector2 startPoint;
        public Vector2 goalPoint;
        public List<SettlementSite> villages;
        public Berth[] berth;
        /// <summary>
        /// Only the first item is used, and it is recorded next to the longest bridge of the
        /// accepted detour.
        /// </summary>
        public (float, Vector2, Vector2) directBridge;

        /// <summary>
        /// Converts lattice indices to world coordinates before testing. Example: a circle at (0,0)
        /// with RadiusSquared 100 blocks a node at (6,7), where 85 &lt; 100, but not one at (6,8),
        /// where 100 is not &lt; 100.
        /// </summary>
        public bool IsBlocked(int nx, int nz)
        {
            float x = WaterLattice.WorldOf(nx);
            float z = WaterLattice.WorldOf(nz);
            foreach (var (cx, cz, radiusSquared) in circles)
            {
                float dx = x - cx;
                float dz = z - cz;
                if (dx * dx + dz * dz < radiusSquared)
                {
                    return true;
                }
            }
            // With keepOut set, the disc around homeCentre is closed except for a corridor within
            // 24 units of runIn–target as measured by DistanceToLine.
            if (keepOut)
            {
                Vector2 point = new Vector2(x, z);
                if (Vector2.Distance(point, homeCentre) < homeInside && DistanceToLine(point, new[] { runIn, target }) > 24f)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsHighNode((int, int) node) => owner._water.IsHigh(node.Item1, node.Item2);

        /// <summary>
        /// Round true tries every budget with high nodes blocked, and each pass marks its budget
        /// when it refused one. Round false retries only those marked budgets with high nodes
        /// allowed. The first stitched path that passes the bridge and wading checks is recorded
        /// and returned, else null.
        /// </summary>
        public List<Vector2> FindDetour()
        {
            // The probe outlives both rounds, so its kind and wide-water caches are reused and
            // round false can read the refusals written in round true.
            var probe = new SeaDetourProbe
            {
                search = this,
                kinds = new Dictionary<long, byte>(),
                wide = new Dictionary<long, bool>(),
                refusedHigh = new bool[DetourBudgets.Length],
            };
            foreach (bool round in new[] { true, false })
            {
                var pass = new SeaDetourPass { probe = probe, round = round };
                // pass.k is the pass's own field, so Blocks records refusals against the budget
                // being tried.
                for (pass.k = 0; pass.k < DetourBudgets.Length; pass.k++)
                {
                    if (!pass.round && !probe.refusedHigh[pass.k])
                    {
                        continue;
                    }
                    List<(int, int)> nodes = ShoreRoute.Find(owner._water, start, goal, SearchRect(window, origin, target, DetourBudgets[pass.k], start, goal), false, wading, pass.Blocks, false, false);
                    if (nodes == null)
                    {
                        continue;
                    }
                    // In round false, a route that still runs over high nodes is only taken at the
                    // last budget.
                    if (!pass.round && pass.k != DetourBudgets.Length - 1 && nodes.Any(IsHighNode))
                    {
                        continue;
                    }
                    List<Vector2> path = owner.Stitch(origin, target, startPoint, goalPoint, nodes);
                    var longest = owner.LongestSeaBridge(owner.DeckGeometry(path, villages, berth));
                    // Written as !(x < MaxWade), so a NaN measure is rejected as well as a long
                    // one.
                    if (longest.Item1 > MaxSeaBridgeSpan || !(owner.MeasureWater(path, 0, path.Count - 1).Item1 < MaxWade))
                    {
                        continue;
                    }
                    owner._wrappedSeaCrossings.Add((origin, target, directBridge.Item1, longest.Item1));
                    return path;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Node classification shared by all passes of one search, memoised per lattice node.
    /// </summary>
    private sealed class SeaDetourProbe
    {
        public Dictionary<long, byte> kinds;
        public Dictionary<long, bool> wide;
        public bool[] refusedHigh;
        public SeaDetour search;

        /// <summary>
        /// Kinds: 3 wet, 2 negative relief, 1 relief 0 to 2, 0 higher ground. Where relief is
        /// positive the lattice water flags decide wetness, otherwise the terrain's river and lake
        /// tests at world coordinates do. Example: relief 0 with no river or lake gives 1.
        /// </summary>
        public byte KindOf(int nx, int nz)
        {
            // Shifting nx into the high 32 bits and zero-extending nz into the low bits gives each
            // pair its own key.
            long key = (long)nx << 32 ^ (uint)nz;
            if (kinds.TryGetValue(key, out byte kind))
            {
                return kind;
            }
            int relief = search.owner._water.Relief(nx, nz);
            bool wet = relief > 0
                ? search.owner._water.IsRiver(nx, nz) || search.owner._water.IsWet(nx, nz)
                : search.owner._terrain.IsRiver(WaterLattice.WorldOf(nx), WaterLattice.WorldOf(nz)) || search.owner._terrain.IsLake(WaterLattice.WorldOf(nx), WaterLattice.WorldOf(nz));
            if (wet)
            {
                kind = 3;
            }
            else
            {
                kind = relief < 0 ? (byte)2 : (byte)(relief <= 2 ? 1 : 0);
            }
            kinds[key] = kind;
            return kind;
        }

        /// <summary>
        /// Walks from the node in 16-unit steps, counting distance as step minus 8. Example: step
        /// 16 lands on kind 1, so shore becomes 8; step 32 lands on kind 0 and 24 is returned.
        /// </summary>
        public float ShoreReach(int nx, int nz, Vector2 direction)
        {
            float offset = 8f;
            float shore = -1f;
            // The loop has no bound of its own; each branch below returns once its distance limit
            // is passed.
            for (float step = 16f; ; step += 16f)
            {
                byte kind = KindOf(
                    WaterLattice.NearestNode(WaterLattice.WorldOf(nx) + direction.X * step),
                    WaterLattice.NearestNode(WaterLattice.WorldOf(nz) + direction.Y * step));
                if (shore < 0f)
                {
                    // Still over sea: once beyond MaxSeaBridgeSpan that distance is returned at
                    // once, so the caller's sum exceeds the span.
                    if (kind == 2)
                    {
                        if (step - offset > MaxSeaBridgeSpan)
                        {
                            return step - offset;
                        }
                        continue;
                    }
                    // The first non-sea sample fixes shore and falls through, so a kind 0 or kind
                    // 3 there returns in the same step.
                    shore = step - offset;
                }
                if (kind == 0)
                {
                    return step - offset;
                }
                // Reaching water again, or going MaxShoreReach past the shore without high ground,
                // falls back to the shore distance.
                if (kind == 3 || step - offset - shore >= MaxShoreReach)
                {
                    return shore;
                }
            }
        }

        /// <summary>
        /// Only kind 2 nodes can be wide. A node is wide when, along every axis in SpanAxes, the
        /// reaches in both directions add up to more than MaxSeaBridgeSpan; one shorter axis makes
        /// it bridgeable.
        /// </summary>
        public bool IsWideWater(int nx, int nz)
        {
            if (KindOf(nx, nz) != 2)
            {
                return false;
            }
            long key = (long)nx << 32 ^ (uint)nz;
            if (wide.TryGetValue(key, out bool known))
            {
                return known;
            }
            bool isWide = true;
            foreach (Vector2 axis in SpanAxes)
            {
                if (!(ShoreReach(nx, nz, axis) + ShoreReach(nx, nz, -axis) > MaxSeaBridgeSpan))
                {
                    isWide = false;
                    break;
                }
            }
            wide[key] = isWide;
            return isWide;
        }
    }

    /// <summary>
    /// One pass per budget and round; round and k decide whether a high node blocks and where the
    /// refusal is noted.
    /// </summary>
    private sealed class SeaDetourPass
    {
        public bool round;
        public int k;
        public SeaDetourProbe probe;

        /// <summary>
        /// Circles, the home disc and wide sea always block; high nodes block only in round true,
        /// and each refusal sets the flag for budget k.
        /// </summary>
        public bool Blocks(int nx, int nz)
        {
            if (probe.search.IsBlocked(nx, nz) || probe.IsWideWater(nx, nz))
            {
                return true;
            }
            if (!round || !probe.search.owner._water.IsHigh(nx, nz))
            {
                return false;
            }
            probe.refusedHigh[k] = true;
            return true;
        }
    }

    private sealed partial class ShoreCutoff
    {
        /// <summary>
        /// Keyed by truncated integer x and z, so every point in the same unit cell shares one
        /// terrain lookup.
        /// </summary>
        public Dictionary<long, (int Height, bool River, bool Lake)> columns;
        public RoadSource owner;
        /// <summary>
        /// Cumulative distance at each point of line, in line's order; BinarySearch below relies on
        /// it being ascending and as long as line.
        /// </summary>
        public float[] reach;
        public List<Vector2> line;
        public IReadOnlyList<Berth> keepOuts;
        /// <summary>
        /// Each run is entry distance, exit distance, entry point, exit point and whether it is
        /// water.
        /// </summary>
        public List<(float, float, Vector2, Vector2, bool)> runs;
        public float total;
        public IReadOnlyList<SettlementSite> villages;
        /// <summary>
        /// When set, CrowdsVillage also rejects a way that CutsTheTown reports against this point.
        /// </summary>
        public Vector2? gate;
        public IReadOnlyList<float> joins;
        public bool tally;
        public List<Vector2> result;

        public (int Height, bool River, bool Lake) Column(Vector2 p)
        {
            int x = (int)p.X;
            int z = (int)p.Y;
            long key = (long)x << 32 | (uint)z;
            if (!columns.TryGetValue(key, out var column))
            {
                column = (owner._terrain.NaturalHeight(x, z), owner._terrain.IsRiver(x, z), owner._terrain.IsLake(x, z));
                columns[key] = column;
            }
            return column;
        }

        /// <summary>
        /// Lakes are sea, and so is any ground below sea level that is not river; river counts as
        /// water but not as sea.
        /// </summary>
        public bool IsWater(Vector2 p, out bool sea)
        {
            var (height, river, lake) = Column(p);
            sea = lake || !river && height < owner._terrain.SeaLevel;
            return river | sea;
        }

        /// <summary>
        /// Dry land needs more than 2 units above sea level, so the band just above sea level is
        /// neither water nor dry land.
        /// </summary>
        public bool IsDryLand(Vector2 p)
        {
            var (height, river, _) = Column(p);
            return !river && height > owner._terrain.SeaLevel + 2;
        }

        /// <summary>
        /// A miss yields ~index, the first larger entry, so ~index - 1 is the segment starting
        /// before along. Example: reach {0,10,25} and along 12 give 1; along 30 gives 2, clamped to
        /// 1 so segment + 1 stays valid.
        /// </summary>
        public int SegmentAt(float along)
        {
            int index = Array.BinarySearch(reach, along);
            if (index < 0)
            {
                index = ~index - 1;
            }
            return Math.Clamp(index, 0, line.Count - 2);
        }

        public Vector2 PointAt(float along)
        {
            int segment = SegmentAt(along);
            float length = reach[segment + 1] - reach[segment];
            // Zero-length segments yield their start point, and the clamp pins distances outside
            // the line to its ends.
            float t = length < 0.001f ? 0f : Math.Clamp((along - reach[segment]) / length, 0f, 1f);
            return Vector2.Lerp(line[segment], line[segment + 1], t);
        }

        /// <summary>
        /// Arriving looks backward for the last non-degenerate segment before along, otherwise
        /// forward for the next one after it; a zero vector means none was found.
        /// </summary>
        public Vector2 DirectionAt(float along, bool arriving)
        {
            if (arriving)
            {
                for (int i = SegmentAt(along - 0.001f); i >= 0; i--)
                {
                    if (reach[i] < along - 0.001f && reach[i + 1] - reach[i] > 0.001f)
                    {
                        return Vector2.Normalize(line[i + 1] - line[i]);
                    }
                }
            }
            else
            {
                for (int i = SegmentAt(along + 0.001f); i + 1 < line.Count; i++)
                {
                    if (reach[i + 1] > along + 0.001f && reach[i + 1] - reach[i] > 0.001f)
                    {
                        return Vector2.Normalize(line[i + 1] - line[i]);
                    }
                }
            }
            return Vector2.Zero;
        }

        /// <summary>
        /// Steps 2 units at a time along the line; reaching limit gives that point marked as not
        /// land, a river aborts with null, and dry land returns where it starts.
        /// </summary>
        public (float Along, Vector2 Point, bool Land)? FindShore(float from, float way, float limit)
        {
            for (float step = 2f; step <= MaxShoreReach; step += 2f)
            {
                float along = from + way * step;
                if (way < 0f ? along <= limit : along >= limit)
                {
                    return (limit, PointAt(limit), false);
                }
                Vector2 point = PointAt(along);
                var (height, river, _) = Column(point);
                if (river)
                {
                    return null;
                }
                if (height > owner._terrain.SeaLevel + 2)
                {
                    return (along, point, true);
                }
            }
            return null;
        }

        /// <summary>
        /// Distance from point to the part of line between from and to, with the first and last
        /// segments cut at PointAt(from) and PointAt(to).
        /// </summary>
        public float DistanceAlong(Vector2 point, float from, float to)
        {
            float nearest = float.MaxValue;
            Vector2 previous = PointAt(from);
            for (int i = SegmentAt(from) + 1; i < line.Count && reach[i] < to; i++)
            {
                if (reach[i] <= from)
                {
                    continue;
                }
                nearest = MathF.Min(nearest, DistanceToSegment(point, previous, line[i]));
                previous = line[i];
            }
            return MathF.Min(nearest, DistanceToSegment(point, previous, PointAt(to)));
        }

        /// <summary>
        /// For each water run, a head cutoff behind the entry and a tail cutoff past the exit are
        /// tried. A run keeps its cutoffs only if the crossing plus shore approaches fits
        /// MaxSeaBridgeSpan; the line is then rebuilt with those legs, or null is returned when
        /// none were laid.
        /// </summary>
        public List<Vector2> LayCutoffs()
        {
            var cutoffs = new List<(float From, float To, Vector2[] Way)>();
            float laidTo = 0f;
            for (int i = 0; i < runs.Count; i++)
            {
                var (entryAlong, exitAlong, entry, exit, water) = runs[i];
                if (!water)
                {
                    continue;
                }
                Vector2 direction = exit - entry;
                if (direction.LengthSquared() < 1f)
                {
                    continue;
                }
                direction = Vector2.Normalize(direction);
                // Searches stay between neighbouring runs; the first and last runs keep 8 units
                // clear of the line's ends.
                float lower = i > 0 ? runs[i - 1].Item2 : 8f;
                float upper = i + 1 < runs.Count ? runs[i + 1].Item1 : total - 8f;
                var head = TryCutoff(entryAlong, entry, -1f, -direction, lower);
                var tail = TryCutoff(exitAlong, exit, 1f, direction, upper);
                if (!head.HasValue && !tail.HasValue)
                {
                    continue;
                }
                float span = Vector2.Distance(entry, exit);
                float before;
                if (head.HasValue)
                {
                    before = head.Value.Reach;
                }
                else
                {
                    // Without a head cutoff the approach counts only as far back as FindShore
                    // reaches dry land; otherwise it adds nothing.
                    before = (FindShore(entryAlong, -1f, lower) is { Land: true } back) ? entryAlong - back.Along : 0f;
                }
                float spanAndBefore = span + before;
                float after;
                if (tail.HasValue)
                {
                    after = tail.Value.Reach;
                }
                else
                {
                    after = (FindShore(exitAlong, 1f, upper) is { Land: true } ahead) ? ahead.Along - exitAlong : 0f;
                }
                if (spanAndBefore + after > MaxSeaBridgeSpan)
                {
                    continue;
                }
                // Head comes before tail, and a cutoff starting before the end of the last one
                // laid is dropped, so kept cutoffs are ordered and never overlap.
                foreach (var cutoff in new[] { head, tail })
                {
                    if (cutoff is { } found && !(found.From < laidTo))
                    {
                        cutoffs.Add((found.From, found.To, found.Way));
                        laidTo = found.To;
                    }
                }
            }
            if (cutoffs.Count == 0)
            {
                return null;
            }
            // LaidRoute is a struct assigned field by field, so it is passed by ref for Lay's
            // changes to persist.
            LaidRoute layout;
            layout.laid = new List<Vector2>(line.Count + 4);
            int next = 0;
            // Line points before a cutoff are laid, then its way, then the line points it replaces
            // up to its end are skipped.
            foreach (var (from, to, way) in cutoffs)
            {
                for (; next < line.Count && reach[next] < from; next++)
                {
                    Lay(line[next], ref layout);
                }
                foreach (Vector2 point in way)
                {
                    Lay(point, ref layout);
                }
                while (next < line.Count && reach[next] <= to)
                {
                    next++;
                }
            }
            for (; next < line.Count; next++)
            {
                Lay(line[next], ref layout);
            }
            // The ends are pinned to the original ends; a last point more than 1 unit off gets the
            // true end appended instead of overwritten.
            layout.laid[0] = line[0];
            if (Vector2.DistanceSquared(layout.laid[^1], line[^1]) > 1f)
            {
                layout.laid.Add(line[^1]);
            }
            else
            {
                layout.laid[^1] = line[^1];
            }
            return layout.laid;
        }

        /// <summary>
        /// Three stages: the line beyond the bank must stay low and river-free for MaxShoreReach; a
        /// probe outward must find dry land before river, lake or deep ground; then farther line
        /// points are tried as the far end of a leg from that landing.
        /// </summary>
        public (float From, float To, Vector2[] Way, float Reach)? TryCutoff(float bankAlong, Vector2 bank, float way, Vector2 outward, float limit)
        {
            for (float step = 2f; step <= MaxShoreReach; step += 2f)
            {
                float along = bankAlong + way * step;
                if (way < 0f ? along <= limit : along >= limit)
                {
                    return null;
                }
                var (height, river, _) = Column(PointAt(along));
                if (river || height > owner._terrain.SeaLevel + 2)
                {
                    return null;
                }
            }
            Vector2? landing = null;
            float reachOut = 0f;
            for (float step = 2f; step <= MaxShoreReach; step += 2f)
            {
                Vector2 probe = bank + outward * step;
                var (height, river, lake) = Column(probe);
                if (river | lake || height < owner._terrain.SeaLevel - 2)
                {
                    return null;
                }
                if (height > owner._terrain.SeaLevel + 2)
                {
                    landing = probe;
                    reachOut = step;
                    break;
                }
            }
            if (landing is not Vector2 shore)
            {
                return null;
            }
            // Candidates start 8 units past the bank and step 4 units until limit; only dry points
            // at least 8 units from the landing count.
            for (float along = bankAlong + way * 8f; way < 0f ? along > limit : along < limit; along += way * 4f)
            {
                Vector2 point = PointAt(along);
                var (height, river, _) = Column(point);
                if (river)
                {
                    return null;
                }
                if (height <= owner._terrain.SeaLevel + 2)
                {
                    continue;
                }
                Vector2 toward = point - shore;
                float length = toward.Length();
                if (length < 8f)
                {
                    continue;
                }
                toward /= length;
                // Cos(1.308997) is the cosine of about 75 degrees, so the leg must point within
                // that angle of outward.
                if (Vector2.Dot(outward, toward) < MathF.Cos(1.308997f))
                {
                    continue;
                }
                // The leg must also agree with the line's direction of travel at that point, so it
                // does not double back.
                if (Vector2.Dot(way > 0f ? toward : -toward, DirectionAt(along, way < 0f)) < 0f)
                {
                    continue;
                }
                // With most at 0 any wet sample returns null, so the leg from landing to point
                // must be all dry.
                if (!WaterBetween(shore, point, 0f).HasValue)
                {
                    continue;
                }
                bool tooHigh = false;
                // Sampled every 4 units; any column above 160 rejects the candidate.
                for (float t = 0f; t <= length && !tooHigh; t += 4f)
                {
                    tooHigh = Column(shore + toward * t).Height > 160;
                }
                if (tooHigh)
                {
                    continue;
                }
                // Points follow the line's direction so the cut can be spliced in place of
                // from..to.
                Vector2[] cut = way > 0f ? new[] { bank, shore, point } : new[] { point, shore, bank };
                float from = way > 0f ? bankAlong : along;
                float to = way > 0f ? along : bankAlong;
                if (!CrowdsVillage(cut, from, to, keepOuts[keepOuts.Count - 1]))
                {
                    return (from, to, cut, reachOut);
                }
            }
            return null;
        }

        /// <summary>
        /// Samples about once per unit at interior points only and estimates the wet length.
        /// Example: length 10 gives 10 steps; 3 wet samples give 3. Null is returned once the
        /// estimate exceeds most.
        /// </summary>
        public float? WaterBetween(Vector2 start, Vector2 end, float most)
        {
            float length = Vector2.Distance(start, end);
            int steps = Math.Max(1, (int)MathF.Ceiling(length));
            int wet = 0;
            for (int i = 1; i < steps; i++)
            {
                if (IsWater(Vector2.Lerp(start, end, (float)i / steps), out _))
                {
                    wet++;
                    if (wet * length / steps > most)
                    {
                        return null;
                    }
                }
            }
            return wet * length / steps;
        }

        /// <summary>
        /// A village only matters if the way passes inside its keep-out radius and nearer than the
        /// original line between from and to did.
        /// </summary>
        public bool CrowdsVillage(ReadOnlySpan<Vector2> way, float from, float to, Berth keepOut)
        {
            foreach (SettlementSite village in villages)
            {
                Vector2 centre = new Vector2(village.X, village.Z);
                float nearest = float.MaxValue;
                for (int i = 0; i + 1 < way.Length; i++)
                {
                    nearest = MathF.Min(nearest, DistanceToSegment(centre, way[i], way[i + 1]));
                }
                // Without an explicit radius, RampKeepOut gives the village's radius.
                if (nearest >= (keepOut.Radius ?? RampKeepOut)(village))
                {
                    continue;
                }
                if (gate is Vector2 door && CutsTheTown(way, village, door, IsWaterAt))
                {
                    return true;
                }
                float lineDistance = DistanceAlong(centre, from, to);
                if (nearest >= lineDistance)
                {
                    continue;
                }
                // With an explicit radius, any such closer approach crowds the village.
                if (keepOut.Radius != null)
                {
                    return true;
                }
                // Otherwise every unit-spaced sample nearer than the line is checked against the
                // village rim toward that sample.
                for (int i = 0; i + 1 < way.Length; i++)
                {
                    int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(way[i], way[i + 1])));
                    for (int s = 0; s <= steps; s++)
                    {
                        Vector2 sample = Vector2.Lerp(way[i], way[i + 1], (float)s / steps);
                        Vector2 offset = sample - centre;
                        float distance = offset.Length();
                        if (distance >= lineDistance)
                        {
                            continue;
                        }
                        float rim = VillageGroundFeature.RimToward(in village, offset.X, offset.Y);
                        // Over water the margin is 5 units past the rim unless TaperOverWater is
                        // set; elsewhere it is PortalTurn plus half the road width.
                        float clearance = IsWater(sample, out _) && !keepOut.TaperOverWater
                            ? rim + 5f
                            : rim + PortalTurn + RoadFeature.HalfWidth;
                        if (distance < clearance)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public bool IsWaterAt(Vector2 p) => IsWater(p, out _);

        /// <summary>
        /// Uses a circle around the stretch's midpoint with half its length plus 112 units of
        /// margin.
        /// </summary>
        public bool StretchNearsFall((float, float, Vector2, Vector2, bool, bool) stretch)
        {
            Vector2 middle = (stretch.Item3 + stretch.Item4) * 0.5f;
            float radius = Vector2.Distance(stretch.Item3, stretch.Item4) * 0.5f + 48f + 32f + 32f;
            return owner._terrain.FallWithin((int)middle.X, (int)middle.Y, radius);
        }

        /// <summary>
        /// Samples each segment at most 2 units apart and reports a fall within 32 units of any
        /// sample.
        /// </summary>
        public bool WayPassesFall(IReadOnlyList<Vector2> way)
        {
            for (int i = 0; i + 1 < way.Count; i++)
            {
                int steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(way[i], way[i + 1]) / 2f));
                for (int s = 0; s <= steps; s++)
                {
                    Vector2 point = Vector2.Lerp(way[i], way[i + 1], (float)s / steps);
                    if (owner._terrain.FallWithin((int)point.X, (int)point.Y, 32f))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
