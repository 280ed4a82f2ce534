using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.World.Features
{
    /// <summary>
    /// The roads between villages. Every pair of <i>neighbouring</i> villages — one no other
    /// stands between — is linked by a road through the country, with a ramp down into each
    /// village at its ends.
    /// </summary>
    public sealed partial class RoadSource : IFeatureSource
    {
        private readonly SettlementSites _sites;
        private readonly ITerrainSampler _terrain;
        private readonly int _seed;
        private readonly Func<int, int, bool>? _leaves;

        private const int ScanCells = 8;
        private readonly WaterLattice _water;
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<List<Vector2>>> _shoreRoutes = new();
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<BuiltRoad>> _roads = new();
        private readonly ConcurrentDictionary<long, Lazy<(SettlementSite, SettlementSite)[]>> _pairs = new();
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<bool>> _between = new();
        private const float PortalTurnLimit = 1.5707964f;
        private const float PortalTurnStep = 0.08726647f;
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<Vector2>> _portals = new();
        private readonly ConcurrentDictionary<(int, int, int, int, bool), Lazy<List<Vector2>>> _rampRaw = new();
        private readonly ConcurrentDictionary<(int, int, int, int, bool), Lazy<List<Vector2>>> _rampLines = new();
        private const float ShareReach = 12f;
        private const float ShareLink = 16f;
        private int _sharedCrossings;
        internal const float RampRunInReach = 16f;
        private const float SliceEnd = 2f;
        public const int MaxWade = 256;
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<TrunkLine>> _lines = new();
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<bool>> _admitted = new();
        private readonly ConcurrentBag<(Vector2, Vector2, float, Vector2, Vector2)> _refusedSeaCrossings = new();
        private const float JoinReach = 64f;
        private const float MinJoinRun = 96f;
        private const float LongJoinRun = 256f;
        private readonly ConcurrentDictionary<(int, int, int, int, bool), Lazy<(float, Vector2)?>> _joins = new();
        private const float FarSideReach = 512f;
        private const float FarSideLink = 192f;
        private const float JoinMountainClear = 96f;
        private readonly ConcurrentDictionary<(int, int), Lazy<(SettlementSite, SettlementSite)[]>> _villagePairs = new();
        private const int MinWetRun = 24;
        private const int MinHighRun = 32;
        private const int MinCutDepth = 8;
        private const int MinCutRun = 32;
        private const int MaxShoreWaypoints = 96;
        private const float StraightHold = 96f;
        private readonly ConcurrentDictionary<(int, int, int, int), Lazy<BluffSearch>> _bluffSearches = new();
        private const float MountainGap = 24f;
        internal const float MinBore = 16f;
        internal const float MinOpen = 12f;
        private const float BridgeHold = 48f;
        private const int BoreReach = 16;
        private const float PortalRun = 12f;
        private const float PortalTurn = 30f;
        private readonly ConcurrentBag<(Vector2, Vector2, float, float)> _wrappedSeaCrossings = new();
        internal const float MinSeaSpan = 12f;
        internal const float MaxSeaBridgeSpan = 250f;
        private const float StraightWithin = 16f;
        private const float StraightenSlide = 48f;
        private const float StraightenStep = 4f;
        private const float CarryTurn = 75f;
        internal const float FallClearance = 32f;
        private const float BankSlip = 1f;
        internal const float JoinGap = 24f;
        internal const float Lengthwise = 2f;
        internal const float LengthwiseRun = 24f;
        private const float BesideReach = 32f;
        private int _straightened;
        private int _leftBent;
        private int _nearLip;
        private readonly ConcurrentDictionary<(Vector2, Vector2), Vector2[]> _waterAloneWays = new();
        private const float BankStandOff = 6f;
        private const int ShoreRise = 2;
        internal const float MaxShoreReach = 128f;
        private const float MaxRoadGrade = 0.2f;
        internal const int CausewayFreeboard = 3;
        private const float OnTheBubble = 0.5f;

        public RoadSource(SettlementSites sites, ITerrainSampler terrain, int seed,
                          Func<int, int, bool>? leaves = null)
        {
            _sites = sites;
            _terrain = terrain;
            _seed = seed;
            _leaves = leaves;
            _water = new WaterLattice(_terrain);
        }

        public int StreamId => 2573;

        /// <summary>
        /// Every <see cref="RoadFeature"/> in a cell. A pair of villages is always found from
        /// one of them, and each road is built once and cached. A cell the leave-out test
        /// marks plans nothing.
        /// </summary>
        public void Plan(PlanContext context, List<WorldFeature> into)
        {
            // A left-out cell plans nothing, even where a road would cross it.
            if (_leaves?.Invoke(context.CellX, context.CellZ) == true)
                return;
            var cell = new RectI(context.MinX, context.MinZ,
                                 context.MinX + context.CellSize - 1, context.MinZ + context.CellSize - 1);
            // Every road is built before any is emitted, because Emit is handed the whole set of
            // built roads.
            var built = new List<(SettlementSite First, SettlementSite Second, BuiltRoad Road)>();
            foreach (var (first, second) in PairsFor(context.CellX, context.CellZ))
            {
                var road = Built(first, second);
                // A pair whose road could not be built is left out, not emitted empty.
                if (road != null) built.Add((first, second, road));
            }
            foreach (var (first, second, road) in built)
                Emit(road, first, second, cell, into, built);
        }

        /// <summary>
        /// Drops every memory of the roads, ramps, portals and village pairs worked out so far.
        /// </summary>
        public void Forget()
        {
            _shoreRoutes.Clear();
            _roads.Clear();
            _pairs.Clear();
            _between.Clear();
            _portals.Clear();
            _rampRaw.Clear();
            _rampLines.Clear();
            _lines.Clear();
            _admitted.Clear();
            _joins.Clear();
            _villagePairs.Clear();
            _bluffSearches.Clear();
            _waterAloneWays.Clear();
        }

        /// <summary>Every village-to-village link starting in a neighbourhood, once, in a fixed order.</summary>
        private (SettlementSite First, SettlementSite Second)[] PairsFor(int cellX, int cellZ)
        {
            // The X cell goes in the high 32 bits and the Z cell in the low 32 bits; the uint cast
            // keeps a negative Z from sign-extending over X.
            long key = ((long)cellX << 32) ^ (uint)cellZ;
            // The cheap lookup skips building a closure on a hit; Memo.Once keeps racing threads
            // from running FindPairs twice for the same cell.
            return _pairs.TryGetValue(key, out var memo) ? memo.Value
                 : _pairs.GetOrAdd(key, _ => Memo.Once(() => FindPairs(cellX, cellZ))).Value;
        }

        /// <summary>
        /// Every pair of neighbouring villages seen from the settlements near a cell, each pair
        /// once in a fixed order, leaving out those with another village between them.
        /// </summary>
        private (SettlementSite First, SettlementSite Second)[] FindPairs(int cellX, int cellZ)
        {
            long charged = System.Diagnostics.Stopwatch.GetTimestamp();
            var near = new List<SettlementSite>();
            _sites.Collect(cellX, cellZ, ScanCells, near);
            charged = Charge("RoadSource.cell.collect", charged);
            // Fewer than two villages give no pair, so an empty array is returned.
            if (near.Count < 2) return Array.Empty<(SettlementSite, SettlementSite)>();
            var pairs = new List<(SettlementSite, SettlementSite)>();
            var neighbours = new List<SettlementSite>();
            var tried = new HashSet<(int AX, int AZ, int BX, int BZ)>();
            var crowd = new List<SettlementSite>();
            foreach (var site in near)
            {
                _sites.NeighboursOf(site, neighbours);
                _sites.ProposersOf(site, crowd);
                // Villages that propose this one are added as well, so a link is found from either
                // end.
                neighbours.AddRange(crowd);
                charged = Charge("RoadSource.cell.neighbours", charged);
                foreach (var other in neighbours)
                {
                    // A pair already answered is not tried again.
                    var (first, second) = IsCanonicalPair(site, other) ? (site, other) : (other, site);
                    // Add returns false for a key already present, so each pair is tested for a
                    // village between once per cell.
                    if (!tried.Add((first.X, first.Z, second.X, second.Z))) continue;
                    if (HasSettlementBetween(first, second)) continue;
                    charged = Charge("RoadSource.cell.between", charged);
                    pairs.Add((first, second));
                }
            }
            // The list follows the order of collection and of the neighbour lists, so the same
            // cell yields the same order each time.
            return pairs.ToArray();
        }

        /// <summary>
        /// Roadway within a reach of a spot, among the roads planned from the spot's cell.
        /// </summary>
        public bool RoadWithin(float x, float z, float reach)
        {
            // Mirrors Plan: a spot in a left-out cell never reports a road.
            if (_leaves?.Invoke(FeaturePlanner.CellOf((int)x), FeaturePlanner.CellOf((int)z)) == true)
                return false;
            var spot = new Vector2(x, z);
            float reachSquared = reach * reach;
            foreach (var (first, second) in PairsFor(FeaturePlanner.CellOf((int)x), FeaturePlanner.CellOf((int)z)))
            {
                var road = Built(first, second);
                if (road == null) continue;
                // The trunk is tested first, then each ramp; the first hit ends the search.
                if (Nearer(spot, road.Points, reachSquared)) return true;
                if (road.FromRamp is { } from && Nearer(spot, from.Points, reachSquared)) return true;
                if (road.ToRamp is { } to && Nearer(spot, to.Points, reachSquared)) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether any segment of the line passes within the reach of the point.
        /// </summary>
        private static bool Nearer(Vector2 point, Vector2[] line, float reachSquared)
        {
            // A line of fewer than two points has no segment and never counts as near.
            for (int i = 0; i + 1 < line.Length; i++)
            {
                var from = line[i];
                var along = line[i + 1] - from;
                float lengthSquared = along.LengthSquared();
                // A segment shorter than one unit is treated as a point at its start, which avoids
                // dividing by a near-zero length; otherwise t is the projection clamped to the
                // segment.
                float t = lengthSquared < 1f ? 0f : Math.Clamp(Vector2.Dot(point - from, along) / lengthSquared, 0f, 1f);
                if (Vector2.DistanceSquared(point, from + along * t) <= reachSquared) return true;
            }
            return false;
        }
        /// <summary>
        /// One pair's roadway, built once for everyone asking after it.
        /// </summary>
        private BuiltRoad? Built(SettlementSite first, SettlementSite second)
        {
            var key = (first.X, first.Z, second.X, second.Z);
            return _roads.TryGetValue(key, out var memo) ? memo.Value
                 : _roads.GetOrAdd(key, _ => Memo.Once(() => Build(first, second))).Value;
        }

        /// <summary>Whether another village stands along the way between the two.</summary>
        private bool HasSettlementBetween(SettlementSite first, SettlementSite second)
        {
            var key = (first.X, first.Z, second.X, second.Z);
            // Cached by the canonical pair key from FindPairs.
            return _between.TryGetValue(key, out var memo) ? memo.Value
                 : _between.GetOrAdd(key, _ => Memo.Once(() => FindSettlementBetween(first, second))).Value;
        }

        private bool FindSettlementBetween(SettlementSite first, SettlementSite second)
        {
            var near = new List<SettlementSite>();
            // The search covers only villages collected around the first village's cell, out to
            // ScanCells cells.
            _sites.Collect(FeaturePlanner.CellOf(first.X), FeaturePlanner.CellOf(first.Z), ScanCells, near);
            float direct = SettlementSites.Distance(first, second);
            foreach (var other in near)
            {
                bool isOne = other.X == first.X && other.Z == first.Z;
                bool isAnother = other.X == second.X && other.Z == second.Z;
                // The two ends themselves are skipped, matched by coordinates.
                if (isOne || isAnother) continue;
                // A village nearer to both ends than they are to each other.
                if (Math.Max(SettlementSites.Distance(first, other),
                             SettlementSites.Distance(other, second)) < direct)
                    return true;
            }
            return false;
        }

        /// <summary>One of each pair answers for it.</summary>
        internal static bool IsCanonicalPair(in SettlementSite a, in SettlementSite b)
            => a.X == b.X ? a.Z < b.Z : a.X < b.X;

        /// <summary>The widest a road reaches to either side of its centre line.</summary>
        internal static float MaxCrossSection => RoadFeature.HalfWidth + 24f;

        /// <summary>How far from a village's centre its road leaves it.</summary>
        internal static float TrunkClearance(in SettlementSite site)
            => MathF.Min(VillageGroundFeature.MaxRim(in site) + PortalTurn + MaxCrossSection,
                         site.KeepOut - MaxCrossSection);

        /// <summary>Where a road heading along a direction leaves a village.</summary>
        internal static Vector2 Portal(in SettlementSite site, Vector2 centre, Vector2 toward)
            => centre + toward * TrunkClearance(in site);

        /// <summary>The way round a village's rim from where a road travelling along
        /// <paramref name="heading"/> meets it to its gate's bearing, then in to the gate: the
        /// shorter way round, or the longer.</summary>
        internal static List<Vector2> WrapPath(Vector2 centre, float bubble, Vector2 heading, Vector2 gateOffset, bool longWay)
        {
            float start = MathF.Atan2(-heading.Y, -heading.X);
            float sweep = MathF.Atan2(gateOffset.Y, gateOffset.X) - start;
            while (sweep > MathF.PI) sweep -= MathF.Tau;
            while (sweep < -MathF.PI) sweep += MathF.Tau;
            // The long way is the same turn taken round the other side of the rim.
            if (longWay) sweep -= MathF.Sign(sweep) * MathF.Tau;
            // Arc points about 24 blocks apart, as a detour round a village spaces them.
            int steps = Math.Max(2, (int)(MathF.Abs(sweep) * bubble / 24f));
            var path = new List<Vector2>(steps + 2);
            for (int step = 0; step <= steps; step++)
            {
                float angle = start + sweep * step / steps;
                path.Add(centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * bubble);
            }
            path.Add(centre + gateOffset);
            return path;
        }

        /// <summary>The direction a road leaves a village by, chosen once for each heading.</summary>
        private Vector2 PortalToward(in SettlementSite site, Vector2 centre, Vector2 toward)
        {
            // The heading's exact float bits form the key, so two headings that differ in the last
            // bit are chosen separately.
            var key = (site.X, site.Z, BitConverter.SingleToInt32Bits(toward.X), BitConverter.SingleToInt32Bits(toward.Y));
            // A lambda cannot capture an in parameter, so the site is copied to a local first.
            var village = site;
            return _portals.TryGetValue(key, out var memo) ? memo.Value
                 : _portals.GetOrAdd(key, _ => Memo.Once(() => ChoosePortal(village, centre, toward))).Value;
        }

        /// <summary>
        /// The heading itself where its portal stands clear of water and mountains; otherwise
        /// the nearest turn to either side whose portal does, and where the straight portal is
        /// only blocked by mountains, the turn whose ramp climbs least high, then runs shortest.
        /// </summary>
        private Vector2 ChoosePortal(SettlementSite site, Vector2 centre, Vector2 toward)
        {
            float clearance = TrunkClearance(in site);
            var portal = centre + toward * clearance;
            // The straight heading wins only when its portal is clear of both water and mountains;
            // any other case searches turns.
            if (ClearAround(portal, toward, true)) return toward;
            // Records whether the straight portal fails only on mountains. If it also fails on
            // water, the first clear turn is taken at once; if mountains alone block it, turns are
            // weighed by how much high ground their ramps cross.
            bool clearBelow = ClearAround(portal, toward, false);
            int straightHigh = -1;
            bool leftFound = false;
            bool rightFound = false;
            (Vector2 Toward, int High, float Length)? best = null;
            // Turns widen in 5-degree steps up to 90 degrees each side; the small slack keeps
            // float drift in the summed steps from skipping the last 90-degree try.
            for (float angle = PortalTurnStep; angle <= PortalTurnLimit + 0.001f; angle += PortalTurnStep)
            {
                ReadOnlySpan<float> turns = [angle, -angle];
                foreach (float turn in turns)
                {
                    bool left = turn > 0f;
                    // Each side stops at its first clear turn, so only the nearest clear turn left
                    // and the nearest clear turn right are ever weighed.
                    if (left ? leftFound : rightFound) continue;
                    float cos = MathF.Cos(turn);
                    float sin = MathF.Sin(turn);
                    // Rotates the heading by the turn angle; a positive angle counts as a left
                    // turn.
                    var turned = new Vector2(toward.X * cos - toward.Y * sin, toward.X * sin + toward.Y * cos);
                    if (!ClearAround(centre + turned * clearance, turned, true)) continue;
                    // Water blocks the straight portal, so the straight ramp gives no mountain
                    // count to compare against and the first clear turn is taken.
                    if (!clearBelow) return turned;
                    if (left) leftFound = true;
                    else rightFound = true;
                    // The straight ramp's mountain count is worked out lazily, once, and only when
                    // a clear turn needs comparing.
                    if (straightHigh < 0)
                        straightHigh = HighAlong(RampRoute(site, centre, toward));
                    var route = RampRoute(site, centre, turned);
                    int high = HighAlong(route);
                    float length = Length(route);
                    // A turn that crosses more high ground than the straight ramp is never chosen.
                    if (high > straightHigh) continue;
                    // Fewest mountain steps wins; on a tie the shorter ramp wins, and an equal
                    // length keeps the turn found first, so the choice is stable.
                    if (best is { } held && (held.High < high || held.High == high && held.Length <= length)) continue;
                    best = (turned, high, length);
                }
                if (leftFound && rightFound) break;
            }
            // With no turn found, the original heading is kept even though its portal is blocked.
            return best?.Toward ?? toward;
        }

        /// <summary>How many steps along the line stand on mountain ground.</summary>
        private int HighAlong(List<Vector2> line)
        {
            int high = 0;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                // Samples about once per unit of distance, at least once per segment; the end
                // point of the last segment is not sampled.
                int steps = Math.Max(1, (int)Vector2.Distance(line[i], line[i + 1]));
                for (int step = 0; step < steps; step++)
                {
                    var at = Vector2.Lerp(line[i], line[i + 1], (float)step / steps);
                    // Ground above 160 counts as mountain here, the same threshold ClearAround
                    // uses.
                    if (_terrain.NaturalHeight((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y)) > 160)
                        high++;
                }
            }
            return high;
        }

        /// <summary>Whether the ground around a point is free of water and, if asked, of mountains.</summary>
        private bool ClearAround(Vector2 point, Vector2 along, bool mountains = true)
        {
            var across = new Vector2(-along.Y, along.X);
            // Probes a 3 by 3 grid spaced HalfWidth plus 5 apart, along and across the heading.
            float spacing = RoadFeature.HalfWidth + 5f;
            for (int side = -1; side <= 1; side++)
            {
                for (int ahead = -1; ahead <= 1; ahead++)
                {
                    var probe = point + across * (side * spacing) + along * (ahead * spacing);
                    if (IsWater((int)probe.X, (int)probe.Y)) return false;
                    if (mountains && _terrain.NaturalHeight((int)probe.X, (int)probe.Y) > 160) return false;
                }
            }
            return true;
        }

        /// <summary>The village's own ground height where the point lies on it, else the road's grade.</summary>
        private float VillageHeight(Vector2 point, IReadOnlyList<SettlementSite> near)
        {
            foreach (var village in near)
            {
                float dx = point.X - village.X;
                float dz = point.Y - village.Z;
                float rim = VillageGroundFeature.MaxRim(in village) + PortalTurn;
                // The first village whose rim plus turning room covers the point sets the height.
                if (dx * dx + dz * dz < rim * rim)
                    return VillageGroundFeature.HeightAt(_terrain, in village, (int)point.X, (int)point.Y, true);
            }
            return GradeHeight(point);
        }

        /// <summary>The ramp between a village and its road, with its heights, crossings and tunnels.</summary>
        private BuiltRamp? BuildRamp(SettlementSite first, SettlementSite second, bool atFirst)
        {
            var village = atFirst ? first : second;
            var line = RampLine(first, second, atFirst);
            if (line == null) return null;
            var points = line.ToArray();
            if (points.Length < 2) return null;
            var heights = new float[points.Length];
            var near = new List<SettlementSite> { village };
            for (int i = 0; i < points.Length; i++)
                heights[i] = VillageHeight(points[i], near);
            // The grade is limited before and after densifying, so new points begin from limited
            // heights and the pass then also spans the new spacing.
            LimitGrade(points, heights, _terrain.SeaLevel);
            (points, heights) = Densify(points, heights);
            LimitGrade(points, heights, _terrain.SeaLevel);
            Smooth(heights);
            // Smoothing shifts the ends, so both are pinned back to village ground.
            heights[0] = VillageHeight(points[0], near);
            heights[^1] = VillageHeight(points[^1], near);
            // Walks back from the far end and clamps each inner point to MaxRoadGrade of its
            // successor over at least one unit of run, so the pinned ends do not leave a steep
            // step.
            for (int i = heights.Length - 2; i > 0; i--)
            {
                float run = MathF.Max(1f, Vector2.Distance(points[i], points[i + 1]));
                heights[i] = Math.Clamp(heights[i], heights[i + 1] - MaxRoadGrade * run, heights[i + 1] + MaxRoadGrade * run);
            }
            var onVillage = VillageGround(points, near);
            var crossings = FindCrossings(points, heights, onVillage);
            if (crossings.Count > 0)
            {
                foreach (var crossing in crossings)
                    PinDeck(heights, crossing, onVillage);
                // Pinning the bridge decks can break the grade, so heights are raised back to
                // grade, sparing village ground.
                RaiseToGrade(points, heights, onVillage);
            }
            var tunnels = Tunnels(points, heights, TunnelFixed(points, onVillage, crossings));
            return new BuiltRamp(points, heights, crossings, tunnels);
        }

        /// <summary>A ramp as first drawn, once for each end of each pair.</summary>
        private List<Vector2> RampRaw(SettlementSite first, SettlementSite second, bool atFirst)
        {
            var key = (first.X, first.Z, second.X, second.Z, atFirst);
            return _rampRaw.TryGetValue(key, out var memo) ? memo.Value
                 : _rampRaw.GetOrAdd(key, _ => Memo.Once(() => DrawRamp(first, second, atFirst))).Value;
        }

        /// <summary>A ramp once straightened, once for each end of each pair.</summary>
        private List<Vector2>? RampLine(SettlementSite first, SettlementSite second, bool atFirst)
        {
            var key = (first.X, first.Z, second.X, second.Z, atFirst);
            return _rampLines.TryGetValue(key, out var memo) ? memo.Value
                 : _rampLines.GetOrAdd(key, _ => Memo.Once(() => StraightenRamp(first, second, atFirst))).Value;
        }

        /// <summary>
        /// Lets other features read the same cached ramp line.
        /// </summary>
        internal List<Vector2>? RampLineFor(SettlementSite first, SettlementSite second, bool atFirst)
            => RampLine(first, second, atFirst);

        /// <summary>A pair's road and its two ramps as lines, or nothing where no road was built.</summary>
        internal (List<Vector2> Trunk, List<Vector2>? FromRamp, List<Vector2>? ToRamp)? TrunkFor(SettlementSite first, SettlementSite second)
        {
            var road = Built(first, second);
            if (road == null) return null;
            // Copies to lists so that callers cannot change the cached arrays.
            return (road.Points.ToList(), road.FromRamp?.Points.ToList(), road.ToRamp?.Points.ToList());
        }

        /// <summary>Every road and ramp planned from a cell.</summary>
        internal IEnumerable<WholeRoad> WholeRoads(int cellX, int cellZ)
        {
            foreach (var (first, second) in PairsFor(cellX, cellZ))
            {
                foreach (var whole in WholeRoadsFor(first, second))
                    yield return whole;
            }
        }

        /// <summary>A pair's road, then its ramps, each with its tunnels.</summary>
        internal IEnumerable<WholeRoad> WholeRoadsFor(SettlementSite first, SettlementSite second)
        {
            var road = Built(first, second);
            // A pair with no road yields nothing, not even its ramps.
            if (road == null) yield break;
            yield return new WholeRoad(road.Points, road.Heights, false,
                                       [.. road.Tunnels.Select(t => t.Bore)], road.JoinedA, road.JoinedB);
            if (road.FromRamp is { } from)
                yield return new WholeRoad(from.Points, from.Heights, true,
                                           [.. from.Tunnels.Select(t => t.Bore)], false, false);
            if (road.ToRamp is { } to)
                yield return new WholeRoad(to.Points, to.Heights, true,
                                           [.. to.Tunnels.Select(t => t.Bore)], false, false);
        }
    }
}
