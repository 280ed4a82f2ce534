/*
 * Checks for ramp roads on small fixture lands, plus helpers that sample polylines. Each of the
 * two fault checks builds a land (a mountain land with a raised ridge, or a pond land with a
 * flooded channel) and picks a village from the fixture's sites. It then has a RoadSource build
 * roads on that land and walks the result. Each check prints a one-line summary to the console and
 * returns fault strings, where an empty list means nothing was found wrong. The helpers sample
 * polylines at about one voxel or every 16 voxels to judge wetness, length and distance.
 * TrunkJoinMetrics measures how trunk roads meet, and FindJoinCandidate scans the site grid for a
 * village whose two partners lie a near-round angle apart.
 */
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    /// <summary>A ridge raised on a <see cref="MountainLand"/> across a village's way out to its
    /// gate, and the ramp into that gate, which has to bore through it: every column of the ramp
    /// outside its bore must be paved by the road's features.</summary>
    private static List<string> RampIntoBoreFaults()
    {
        // An empty list at the end means the check passed; a fixture that finds nothing to test
        // reports that as a fault, so it cannot pass silently.
        List<string> faults = [];
        // The sites are placed on a plain PondLand, while the roads below are built on the
        // MountainLand raised here, so village placement does not see the ridge.
        SettlementSites sites = new(WrapSeed, new PondLand());

        // The ridge's near edge stands this far out of the village's ground toward the gate.
        const float ridgeNear = PondRadius + 4f;
        (SettlementSite site, SettlementSite partner, Vector2 origin, float rim, Vector2 gate)? pair = FindPartnerAt(sites, 180f);
        if (pair == null)
        {
            faults.Add("no village on the fixture's land has a partner on the far side of it from its gate: nothing was tested");
            return faults;
        }
        (SettlementSite site, SettlementSite partner, Vector2 origin, float rim, Vector2 gate) = pair.Value;
        // towardEnd is the unit direction from the village centre to its gate, and rimAlong is the
        // point at distance rim from the centre in the partner's direction.
        Vector2 towardEnd = Vector2.Normalize(gate - origin);
        Vector2 rimAlong = origin + Vector2.Normalize(new Vector2(partner.X, partner.Z) - origin) * rim;
        // The ridge is meant to span from rimToward (the village ground's edge toward the gate
        // plus ridgeNear) out to far, six short of rim.
        float rimToward = VillageGroundFeature.RimToward(in site, towardEnd.X, towardEnd.Y) + ridgeNear;
        float far = rim - 6f;
        MountainLand land = new();
        land.Raise(rimAlong, PondRadius);
        // The raise is centred midway between rimToward and far, and half that span is passed as
        // its size. For example, rimToward 30 and far 70 centre it 50 out with 20 passed, covering
        // 30 to 70.
        land.Raise(origin + towardEnd * ((rimToward + far) * 0.5f), (far - rimToward) * 0.5f);

        (SettlementSite, SettlementSite) order = RoadSource.IsCanonicalPair(site, partner)
            ? (site, partner) : (partner, site);
        RoadSource roadSource = new(sites, land, WrapSeed);
        // Of the ramps built for the canonical pair, the one whose last point lies nearest the
        // gate is the one tested.
        RoadSource.WholeRoad ramp = roadSource.WholeRoadsFor(order.Item1, order.Item2)
            .Where(r => r.IsRamp).MinBy(r => Vector2.Distance(r.Points[^1], gate));
        // A ramp ending more than 4 voxels from the gate is not counted as running into it.
        if (ramp == null || Vector2.Distance(ramp.Points[^1], gate) > 4f)
        {
            faults.Add("no ramp was built into the fixture village's gate: nothing was tested");
            return faults;
        }

        // The rectangle is large enough to take in the whole road pair; only its RoadFeature parts
        // are kept for the paving test.
        List<RoadFeature> road = roadSource.FeaturesFor(order.Item1, order.Item2,
                new RectI(-10000000, -10000000, 10000000, 10000000))
            .OfType<RoadFeature>().ToList();

        // How far the ramp's start comes round from the rim point facing the partner, in degrees.
        float degrees = MathF.Acos(Math.Clamp(Vector2.Dot(Vector2.Normalize(ramp.Points[0] - origin),
            Vector2.Normalize(rimAlong - origin)), -1f, 1f)) * 180f / MathF.PI;

        // total counts distinct columns outside any bore, floating counts those left unpaved, and
        // inFace counts those lying behind the bore's face out of its reach.
        int total = 0, floating = 0, inFace = 0;
        // Once any walked point falls inside a bore, pastBore stays true, so inFace only counts
        // columns on the way up to the first bore.
        bool pastBore = false;
        string firstFloating = "";
        HashSet<(int, int)> columns = [];
        // WalkLine steps about one voxel at a time, so the same column can be reached more than
        // once; the set below keeps each column counted once.
        foreach (Vector2 point in WalkLine(ramp.Points))
        {
            // Points inside a bore belong to the tunnel and are not expected to be paved, so they
            // are skipped.
            if (ramp.Bores.Any(b => b.Contains(point)))
            {
                pastBore = true;
                continue;
            }
            // Floor maps negative coordinates to the column below, so -0.5 gives column -1 rather
            // than the 0 a plain cast would give.
            int x = (int)MathF.Floor(point.X), z = (int)MathF.Floor(point.Y);
            if (!columns.Add((x, z)))
            {
                continue;
            }
            total++;
            Vector2 centre = new(x + 0.5f, z + 0.5f);
            // A column counts as in the face when it lies past the first bore's entry portal along
            // the entry direction (positive dot product) and farther than FaceReach from that
            // portal's first point.
            if (!pastBore && ramp.Bores.Count > 0)
            {
                Vector2 entry = ramp.Bores[0].EntryPortal.Item1;
                if (Vector2.Dot(centre - entry, ramp.Bores[0].EntryDirection) > 0f && Vector2.Distance(centre, entry) > RoadFeature.FaceReach)
                {
                    inFace++;
                }
            }
            // The shape starts from the natural ground and sea level. Any road feature whose
            // bounds cover the column and whose ShapeColumn returns true marks the column paved.
            ColumnShape shape = new() { Height = land.NaturalHeight(x, z), WaterLevel = land.SeaLevel };
            bool paved = false;
            foreach (RoadFeature r in road)
            {
                if (r.Bounds.Contains(x, z) && r.ShapeColumn(x, z, ref shape))
                {
                    paved = true;
                }
            }
            if (!paved)
            {
                // The post-increment is zero only on the first unpaved column, so firstFloating
                // names that one.
                if (floating++ == 0)
                {
                    firstFloating = $"({x},{z})";
                }
            }
        }

        Console.WriteLine(
            $"    the fixture's village at ({site.X},{site.Z}), its gate at ({gate.X:0},{gate.Y:0}) behind a ridge from {rimToward:0} to {far:0} out: " +
            $"its road leaves {degrees:0} degrees off the straight line, its ramp {Length(ramp.Points):0} long with {ramp.Bores.Count} bore(s) " +
            $"({ramp.Bores.Sum(b => b.Length):0} voxels); {inFace} of its columns behind the bore's face line out of its reach; {floating} of {total} columns outside the bore not paved" +
            (floating > 0 ? $", the first at {firstFloating}" : ""));
        // Only the first of these three reasons applies. The paving fault is checked on its own
        // below and can be added alongside any of them.
        if (degrees < 1f)
        {
            faults.Add("the portal did not turn off its rise, so the ramp this was built for never came round the rim: nothing was tested");
        }
        else if (ramp.Bores.Count == 0)
        {
            faults.Add("the ramp was not bored through the ridge: nothing was tested");
        }
        else if (inFace == 0)
        {
            faults.Add("none of the ramp lies behind its bore's face line out of the face's reach: nothing was tested");
        }
        if (floating > 0)
        {
            faults.Add($"{floating} of the ramp's {total} columns outside its bore are not paved, the first at {firstFloating} - the road stops short of its tunnel");
        }
        return faults;
    }

    /// <summary>
    /// Builds a channel across the way in to a village approached round its rim, then draws ramps
    /// from two different partners into the one gate. Faults when fewer than two ramps bridge the
    /// channel on that shared way, or when decks of different ramps lie side by side.
    /// </summary>
    private static List<string> TwoRampsOneGateFaults()
    {
        List<string> faults = [];
        PondLand land = new();
        // Sites come from the unflooded land, while the roads are built on the flooded copy made
        // below, so the channel does not move any village.
        SettlementSites sites = new(WrapSeed, land);
        Wrap? maybe = FindWrap(sites, cellRadius: 3);
        if (maybe == null)
        {
            faults.Add("no village on the fixture's land is approached round its rim: no shared gate was tested");
            return faults;
        }
        Wrap wrap = maybe.Value;

        // A second partner, other than the wrap's own, far enough out of the village's bubble for
        // a ramp of its own into the same gate.
        List<SettlementSite> neighbours = [];
        sites.NeighboursOf(wrap.Home, neighbours);
        // The second partner must sit at a different position from the wrap's partner and farther
        // from the village centre than its bubble plus the partner's trunk clearance plus 64.
        SettlementSite partner = neighbours.FirstOrDefault(p => (p.X, p.Z) != (wrap.Partner.X, wrap.Partner.Z) &&
            Vector2.Distance(new Vector2(p.X, p.Z), wrap.Centre) > wrap.Bubble + RoadSource.TrunkClearance(in p) + 64f);
        // FirstOrDefault yields the default site when no neighbour qualifies.
        if (partner == default)
        {
            faults.Add($"the fixture's village at ({wrap.Home.X},{wrap.Home.Z}) has only one partner far enough for a ramp: no two ramps share its gate");
            return faults;
        }

        // A channel across the way in, halfway between the village's ground and its bubble: both
        // ramps are tested where they cross it.
        Vector2 toGate = Vector2.Normalize(wrap.Gate - wrap.Centre);
        // side is toGate turned a quarter circle, so the channel runs straight across the
        // approach.
        Vector2 side = new(-toGate.Y, toGate.X);
        float groundToward = VillageGroundFeature.RimToward(wrap.Home, toGate.X, toGate.Y) + PondRadius;
        const float half = 10f;
        // The two 8s cancel, so middle is just halfway between groundToward and the bubble. For
        // example, 40 and 120 give 80, so the channel, 10 to each side, spans 70 to 90.
        float middle = (groundToward + 8f + wrap.Bubble - 8f) * 0.5f;
        if (middle - half < groundToward)
        {
            faults.Add($"no room for a channel between the village's ground at {groundToward:0} and its bubble at {wrap.Bubble:0}: nothing was tested");
            return faults;
        }
        PondLand flooded = new();
        Vector2 on = wrap.Centre + toGate * middle;
        // The channel runs 600 voxels to either side of its centre on the approach and is flooded
        // with half as its third argument.
        flooded.FloodChannel(on - side * 600f, on + side * 600f, half);

        // A deck whose midpoint lies within 40 of this chord, from the bubble's edge straight to
        // the gate, counts as crossing on the shared way in.
        Vector2[] endpoints = [wrap.Centre + toGate * wrap.Bubble, wrap.Gate];
        RoadSource roadSource = new(sites, flooded, WrapSeed);
        List<(string from, BridgeFeature decks)> crossings = [];
        HashSet<string> sharing = [];
        foreach ((string from, SettlementSite far) in new[] { ("the first", wrap.Partner), ("the second", partner) })
        {
            // A ramp that is not drawn, or that misses the gate by more than GateDipInside, is
            // reported, and the other ramp is still tried.
            List<Vector2> ramp = roadSource.RampLineFor(wrap.Home, far, true);
            if (ramp == null)
            {
                faults.Add($"{from} ramp into the shared gate was not drawn, so nothing of it was tested");
                continue;
            }
            if (Vector2.Distance(ramp[^1], wrap.Gate) > GateDipInside)
            {
                faults.Add($"{from} ramp ends at ({ramp[^1].X:0},{ramp[^1].Y:0}), not at the gate at ({wrap.Gate.X:0},{wrap.Gate.Y:0}): the two do not share a gate");
                continue;
            }

            // Every deck line the road source returns for this ramp becomes a bridge, recorded
            // under the ramp's label.
            foreach (Vector2[] deck in roadSource.DeckLinesOver(ramp.ToArray()))
            {
                BridgeFeature bridge = new(deck, 100);
                crossings.Add((from, bridge));
                if (DistanceToChord((bridge.Span.Item1 + bridge.Span.Item2) * 0.5f, endpoints[0], endpoints[1]) <= 40f)
                {
                    // sharing holds labels, so several decks of one ramp count once; it reaches
                    // two only when both ramps have a deck near the chord.
                    sharing.Add(from);
                }
            }
        }

        Console.WriteLine(
            $"    the fixture's village at ({wrap.Home.X},{wrap.Home.Z}) with a channel {half * 2f:0} wide across the way in to its gate at {middle:0} out, " +
            $"its ground ending at {groundToward:0}: two ramps in, {crossings.Count} deck(s) laid, {sharing.Count} of the two crossing on the way in they share, " +
            $"the nearest two of different ramps {(crossings.Count < 2 ? "n/a" : NearestDecksApart(crossings).ToString("0.#"))} apart" +
            (crossings.Count == 0 ? "" : " (" + string.Join(", ",
                crossings.Select(d => $"{d.from} from ({d.decks.Span.Item1.X:0},{d.decks.Span.Item1.Y:0}) to ({d.decks.Span.Item2.X:0},{d.decks.Span.Item2.Y:0})")) + ")"));
        if (sharing.Count < 2)
        {
            faults.Add($"only {sharing.Count} of the two ramps crossed the channel on the way in they share, so no crossing was shared");
            return faults;
        }

        // Decks of different ramps may not lie side by side.
        for (int a = 0; a < crossings.Count; a++)
        {
            // Each pair of decks is compared once; decks of the same ramp are never compared with
            // each other.
            for (int b = a + 1; b < crossings.Count; b++)
            {
                if (crossings[a].from != crossings[b].from && SideBySide(crossings[a].decks, crossings[b].decks))
                {
                    faults.Add($"the two ramps into the gate at ({wrap.Gate.X:0},{wrap.Gate.Y:0}) cross on decks from " +
                        $"({crossings[a].decks.Span.Item1.X:0},{crossings[a].decks.Span.Item1.Y:0}) and ({crossings[b].decks.Span.Item1.X:0},{crossings[b].decks.Span.Item1.Y:0}), side by side");
                }
            }
        }
        return faults;
    }

    /// <summary>The longest wet run along a polyline, sampled every 16 voxels.</summary>
    private static int WetRun(PondLand land, List<Vector2> line)
    {
        // run grows by 16 for each wet sample and resets on a dry one, carrying across vertices.
        // Three wet samples followed by a dry one give a best of 48.
        int best = 0, run = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            // Each segment gets at least one sample, taken from its start; a 40-voxel segment is
            // sampled at 0 and 20, and the last vertex is never sampled.
            int steps = Math.Max(1, (int)(Vector2.Distance(line[i], line[i + 1]) / 16f));
            for (int step = 0; step < steps; step++)
            {
                run = land.Wet(Vector2.Lerp(line[i], line[i + 1], step / (float)steps)) ? run + 16 : 0;
                best = Math.Max(best, run);
            }
        }
        return best;
    }

    /// <summary>Points along a polyline about a voxel apart, the last vertex last.</summary>
    private static IEnumerable<Vector2> WalkLine(IReadOnlyList<Vector2> line)
    {
        for (int i = 0; i + 1 < line.Count; i++)
        {
            // steps is the whole part of the segment's length. A segment 3.7 long yields points at
            // 0, about 1.23 and about 2.47 along it, and its end is left to the next segment or
            // the final yield.
            int steps = Math.Max(1, (int)Vector2.Distance(line[i], line[i + 1]));
            for (int step = 0; step < steps; step++)
            {
                yield return Vector2.Lerp(line[i], line[i + 1], step / (float)steps);
            }
        }
        // An empty line yields nothing, and a single vertex yields only itself.
        if (line.Count > 0)
        {
            yield return line[^1];
        }
    }

    /// <summary>The length of a polyline.</summary>
    private static float Length(IReadOnlyList<Vector2> line)
    {
        // Lines with fewer than two points have length zero.
        float length = 0f;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            length += Vector2.Distance(line[i], line[i + 1]);
        }
        return length;
    }

    /// <summary>Whether any column on the straight run-in to a gate is river, lake, or ground
    /// below 92.</summary>
    private static bool RunInWet(TerrainGenerator generator, Vector2 runIn, Vector2 gate)
    {
        // NaturalHeight is called through the generator seen as an ITerrainSampler.
        ITerrainSampler ground = generator;
        Vector2 along = gate - runIn;
        // Ceiling together with the inclusive loop samples both ends of the run-in, at least one
        // step per voxel.
        int steps = Math.Max(1, (int)MathF.Ceiling(along.Length()));
        for (int i = 0; i <= steps; i++)
        {
            Vector2 point = Vector2.Lerp(runIn, gate, i / (float)steps);
            // Casting truncates toward zero, so -0.5 maps to column 0.
            int x = (int)point.X, z = (int)point.Y;
            // The first wet column ends the scan.
            if (generator.IsRiver(x, z) || generator.IsLake(x, z) || ground.NaturalHeight(x, z) < 92)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a polyline, sampled every 16 voxels, runs at least 24 voxels over ground
    /// at or below 92 or over a river.</summary>
    private static bool ShortWayWet(TerrainGenerator generator, List<Vector2> line)
    {
        ITerrainSampler ground = generator;
        // Each wet sample adds 16, so a single one (16) stays under 24 and two consecutive ones
        // (32) are needed. Here ground at exactly 92 counts and lakes do not, unlike RunInWet.
        const int minimum = 24;
        int standing = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            int steps = Math.Max(1, (int)(Vector2.Distance(line[i], line[i + 1]) / 16f));
            for (int step = 0; step < steps; step++)
            {
                Vector2 point = Vector2.Lerp(line[i], line[i + 1], step / (float)steps);
                int x = (int)point.X, z = (int)point.Y;
                standing = ground.NaturalHeight(x, z) <= 92 || generator.IsRiver(x, z)
                    ? standing + 16 : 0;
                if (standing >= minimum)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The straight-line distance from a point to a polyline (the minimum over its chords).</summary>
    private static float DistanceToPolyline(Vector2 point, IReadOnlyList<Vector2> line)
    {
        // A line with fewer than two points gives float.MaxValue.
        float best = float.MaxValue;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            best = MathF.Min(best, DistanceToChord(point, line[i], line[i + 1]));
        }
        return best;
    }

    /// <summary>How the trunk roads of a set of settlements meet one another.</summary>
    /// <returns>Trunk ends, away from their villages, lying on another trunk; ramps whose start is
    /// no trunk's end; and the longest run of one trunk passing between 8 and 64 voxels of another,
    /// with where it started.</returns>
    private static (int touching, int rampsDrawnAFluke, float wettest, string wetAt) TrunkJoinMetrics(
        IReadOnlyList<RoadFeature> roads, IReadOnlyList<SettlementSite> sites, string context)
    {
        // Trunks are every road that is not a ramp; they are the only roads checked for ends,
        // touching and parallel runs.
        List<RoadFeature> trunks = roads.Where(r => !r.IsRamp).ToList();
        int touching = 0, drawnAFluke = 0;
        float wettest = 0f;
        string wetAt = "";

        // A ramp has to start at either end of some trunk.
        foreach (RoadFeature ramp in roads.Where(r => r.IsRamp))
        {
            Vector2 start = ramp.Centreline[0];
            // A ramp is counted as a fluke when its first point is more than 2 voxels from both
            // ends of every trunk.
            if (!trunks.Any(t => Vector2.Distance(t.Centreline[0], start) <= 2f || Vector2.Distance(t.Centreline[^1], start) <= 2f))
            {
                drawnAFluke++;
            }
        }

        foreach (RoadFeature trunk in trunks)
        {
            foreach (Vector2 end in new[] { trunk.Centreline[0], trunk.Centreline[^1] })
            {
                // Each trunk end is tied to its nearest site. Ends within 4 of that site's trunk
                // clearance, or within its radius plus 16, are taken as the village's own and not
                // counted.
                SettlementSite home = sites.MinBy(s => Vector2.Distance(new Vector2(s.X, s.Z), end));
                float gap = Vector2.Distance(new Vector2(home.X, home.Z), end);
                // An end at its village's trunk clearance starts from that village.
                if (MathF.Abs(gap - RoadSource.TrunkClearance(in home)) <= 4f)
                {
                    continue;
                }
                // An end this close to its village belongs to it too.
                if (gap <= home.Radius + 16f)
                {
                    continue;
                }
                // A remaining end within 2 voxels of another trunk's centreline counts once as
                // touching, however many trunks it meets.
                if (trunks.Any(other => other != trunk && DistanceToPolyline(end, other.Centreline) <= 2f))
                {
                    touching++;
                }
            }
        }

        // Item1 to Item4 are the padded minX, maxX, minY and maxY. The padding is 64, the farthest
        // distance the run below measures, so trunks with boxes that do not overlap are skipped.
        List<(float minX, float maxX, float minY, float maxY)> extents = trunks
            .Select(t => (t.Centreline.Min(p => p.X) - 64f, t.Centreline.Max(p => p.X) + 64f,
                t.Centreline.Min(p => p.Y) - 64f, t.Centreline.Max(p => p.Y) + 64f)).ToList();
        for (int i = 0; i < trunks.Count; i++)
        {
            // Both orders of each pair are measured, since the run is walked along trunk i only.
            for (int j = 0; j < trunks.Count; j++)
            {
                if (i == j || extents[i].Item2 < extents[j].Item1 || extents[j].Item2 < extents[i].Item1
                    || extents[i].Item4 < extents[j].Item3 || extents[j].Item4 < extents[i].Item3)
                {
                    continue;
                }
                float run = 0f;
                Vector2 where = default;
                // run counts consecutive centreline samples lying between 8 and 64 from trunk j,
                // and any sample outside that band resets it. The longest run over all pairs wins,
                // along with where it started.
                foreach (Vector2 point in WalkCentreline(trunks[i]))
                {
                    float distance = DistanceToPolyline(point, trunks[j].Centreline);
                    if (distance < 8f || distance > 64f)
                    {
                        run = 0f;
                        continue;
                    }
                    if (run == 0f)
                    {
                        where = point;
                    }
                    run++;
                    if (run > wettest)
                    {
                        wettest = run;
                        wetAt = $"{context}: from ({where.X:0},{where.Y:0})";
                    }
                }
            }
        }
        return (touching, drawnAFluke, wettest, wetAt);
    }

    /// <summary>Of every village within <paramref name="cellRadius"/> cells of the origin with two
    /// partners, both far enough out, whose directions from it lie between 10 and 30 degrees
    /// apart, the one whose angle misses the nearest multiple of 5 degrees by the least. Null when
    /// there is none.</summary>
    private static JoinCandidate? FindJoinCandidate(SettlementSites sites, int cellRadius = 15)
    {
        JoinCandidate? found = null;
        float closest = float.MaxValue;
        List<SettlementSite> neighbours = [], others = [];
        for (int cz = -cellRadius; cz <= cellRadius; cz++)
        {
            for (int cx = -cellRadius; cx <= cellRadius; cx++)
            {
                // Empty cells hold no village and are skipped.
                if (sites.In(cx, cz) is not SettlementSite site)
                {
                    continue;
                }
                sites.NeighboursOf(site, neighbours);
                sites.ProposersOf(site, others);
                // Proposers are appended unless a neighbour already stands at the same position.
                List<SettlementSite> partners = [.. neighbours, .. others.Where(p => !neighbours.Any(n => n.X == p.X && n.Z == p.Z))];
                if (partners.Count < 2)
                {
                    continue;
                }
                for (int i = 0; i < partners.Count; i++)
                {
                    for (int j = i + 1; j < partners.Count; j++)
                    {
                        SettlementSite a = partners[i], b = partners[j];
                        (int sx, int sz) = (a.X, a.Z);
                        // Both partners must lie farther from the village than the village's trunk
                        // clearance plus the partner's, plus 64.
                        if (Vector2.Distance(new(site.X, site.Z), new(sx, sz)) <=
                                RoadSource.TrunkClearance(in site) + RoadSource.TrunkClearance(in a) + 64f ||
                            Vector2.Distance(new(site.X, site.Z), new(b.X, b.Z)) <=
                                RoadSource.TrunkClearance(in site) + RoadSource.TrunkClearance(in b) + 64f)
                        {
                            continue;
                        }
                        float sameAngle = MathF.Atan2(sz - site.Z, sx - site.X) * 180f / MathF.PI;
                        float diffAngle = MathF.Atan2(b.Z - site.Z, b.X - site.X) * 180f / MathF.PI;
                        float gap = MathF.Abs(sameAngle - diffAngle);
                        // The difference of two bearings is folded into 0 to 180; for example, 170
                        // and -170 differ by 340, which becomes 20.
                        if (gap > 180f)
                        {
                            gap = 360f - gap;
                        }
                        if (gap < 10f || gap > 30f)
                        {
                            continue;
                        }
                        // offset is how far the gap misses the nearest multiple of 5: a gap of 23
                        // is nearest 25 and misses by 2.
                        float offset = MathF.Abs(gap - 5f * MathF.Round(gap / 5f));
                        // The comparison is strict, so among equal offsets the first found in scan
                        // order (cz, cx, then partner pairs) is kept.
                        if (offset >= closest)
                        {
                            continue;
                        }
                        closest = offset;
                        found = new(site, a, b, gap);
                    }
                }
            }
        }
        return found;
    }
}
