using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The road checks of the main run, read off the world's own roads, bridges and villages round
/// the origin: where roads cross water, how they meet decks, how they keep off villages they do not
/// serve, and how their decks sit on the ground.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>How far round the origin, in planning cells, the road checks read the world.</summary>
    private const int RoadSweepCells = 3;

    private static CrossingSweep? _roadSweep;

    /// <summary>The world's roads, bridges and villages round the origin, taken once for every road check.</summary>
    private static CrossingSweep RoadSweep() => _roadSweep ??= SweepCrossings(Seed, RoadSweepCells);

    /// <summary>Whether the road begins or ends at the village: an end of its line inside the
    /// village's keep-out.</summary>
    private static bool Serves(RoadFeature road, SettlementSite site)
    {
        var centre = new Vector2(site.X, site.Z);
        var line = road.Centreline;
        return line.Count > 0 && (Vector2.Distance(line[0], centre) <= site.KeepOut
            || Vector2.Distance(line[^1], centre) <= site.KeepOut);
    }

    /// <summary>Whether a distance along a road lies on one of its bridged stretches or in a bore.</summary>
    private static bool CarriedAt(RoadFeature road, float along, Vector2 at)
    {
        foreach (var (from, to) in road.Bridged)
            if (along >= from && along <= to) return true;
        foreach (var bore in road.Bores)
            if (bore.Contains(at)) return true;
        return false;
    }

    /// <summary>Every point of a road's line a voxel apart, with the distance along it and the
    /// line's planned height there.</summary>
    private static IEnumerable<(Vector2 At, float Along, float Height)> Walk(RoadFeature road)
    {
        var line = road.Centreline;
        var heights = road.Heights;
        float walked = 0f;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            float leg = Vector2.Distance(line[i], line[i + 1]);
            for (float d = 0f; d < leg; d += 1f)
            {
                float t = leg > 0f ? d / leg : 0f;
                yield return (Vector2.Lerp(line[i], line[i + 1], t), walked + d, float.Lerp(heights[i], heights[i + 1], t));
            }
            walked += leg;
        }
        if (line.Count > 0) yield return (line[^1], walked, heights[^1]);
    }

    /// <summary>Whether a column stands inside any village's keep-out, where the village shapes the ground.</summary>
    private static bool InAVillage(IEnumerable<SettlementSite> sites, Vector2 at) =>
        sites.Any(s => Vector2.Distance(new Vector2(s.X, s.Z), at) <= s.KeepOut);

    /// <summary>Whether a column lies under a bridge's deck.</summary>
    private static bool UnderADeck(IEnumerable<BridgeFeature> bridges, Vector2 at) =>
        bridges.Any(b => DistanceToPolyline(at, b.Path) <= RoadFeature.HalfWidth + 1.5f);

    /// <summary>A road that crosses a river does so on a bridge: no column of its line is river
    /// water that neither a bridged stretch of the road nor a bridge's deck carries.</summary>
    private static bool PoiCorridor_WherePlansTheCrossing()
    {
        var sweep = RoadSweep();
        int crossings = 0;
        foreach (var road in sweep.Roads)
            foreach (var (at, along, _) in Walk(road))
            {
                if (!sweep.Generator.IsRiver((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y))) continue;
                if (CarriedAt(road, along, at) || UnderADeck(sweep.Bridges, at)) { crossings++; continue; }
                Console.WriteLine($"    the road from ({road.Centreline[0].X:0},{road.Centreline[0].Y:0}) wades the river at ({at.X:0},{at.Y:0}) with no bridge");
                return false;
            }
        if (crossings == 0)
        {
            Console.WriteLine($"    no road round the origin crosses a river, so nothing was checked ({sweep.Roads.Count} roads, {sweep.Bridges.Count} bridges)");
            return false;
        }
        return true;
    }

    /// <summary>Where a road meets a deck, the road's own height at the deck's end is the deck's.</summary>
    private static bool PoiDeck_ArrivesLevelWithABridge()
    {
        var sweep = RoadSweep();
        int met = 0;
        foreach (var bridge in sweep.Bridges)
        {
            var (road, nearest, _, _) = RoadOnDeck(bridge, sweep.Roads);
            if (road is null) continue;
            foreach (var end in new[] { bridge.Span.A, bridge.Span.B })
            {
                var line = road.Centreline;
                int closest = 0;
                for (int i = 1; i < line.Count; i++)
                    if (Vector2.Distance(line[i], end) < Vector2.Distance(line[closest], end)) closest = i;
                if (Vector2.Distance(line[closest], end) > 8f) continue;
                met++;
                int height = Math.Max((int)MathF.Round(road.Heights[closest]), sweep.Generator.SeaLevel + 1);
                if (Math.Abs(height - bridge.DeckY) > 1)
                {
                    Console.WriteLine($"    the road meets the deck at ({end.X:0},{end.Y:0}) at height {height}; the deck stands at {bridge.DeckY}");
                    return false;
                }
            }
        }
        if (met == 0)
        {
            Console.WriteLine($"    no road met a deck's end among {sweep.Bridges.Count} bridges, so nothing was checked");
            return false;
        }
        return true;
    }

    /// <summary>No road's line passes over the ground of a village it does not serve.</summary>
    private static bool Road_BypassesVillages()
    {
        var sweep = RoadSweep();
        foreach (var road in sweep.Roads)
            foreach (var site in sweep.Sites)
            {
                if (Serves(road, site)) continue;
                float distance = DistanceToPolyline(new Vector2(site.X, site.Z), road.Centreline);
                if (distance < site.Radius)
                {
                    Console.WriteLine($"    a road runs {distance:0} from the middle of {site.Name} at ({site.X},{site.Z}), inside its {site.Radius} radius, without going there");
                    return false;
                }
            }
        return sweep.Roads.Count > 0;
    }

    /// <summary>Through-traffic keeps its shoulder off a bystander village's edge.</summary>
    private static bool Road_DoesNotWalkPastVillages()
    {
        var sweep = RoadSweep();
        foreach (var road in sweep.Roads)
            foreach (var site in sweep.Sites)
            {
                if (Serves(road, site)) continue;
                float distance = DistanceToPolyline(new Vector2(site.X, site.Z), road.Centreline);
                float edge = site.Radius + RoadFeature.StampRadius;
                if (distance < edge)
                {
                    Console.WriteLine($"    a road passes {distance:0} from the middle of bystander {site.Name} at ({site.X},{site.Z}); its shoulder reaches the village's edge at {edge:0}");
                    return false;
                }
            }
        return sweep.Roads.Count > 0;
    }

    /// <summary>A road into a village whose gate faces away from it goes round the village's rim
    /// to the gate, and comes inside the rim only on the gate's own run.</summary>
    private static bool Road_WrapsAroundAVillage()
    {
        var sweep = RoadSweep();
        int wrapped = 0;
        foreach (var site in sweep.Sites)
        {
            var centre = new Vector2(site.X, site.Z);
            float bubble = RoadSource.TrunkClearance(in site);
            var gate = centre + new Vector2(0f, -132f);
            foreach (var road in sweep.Roads)
            {
                var line = road.Centreline;
                if (line.Count < 2) continue;
                bool toGate = Vector2.Distance(line[^1], gate) <= 24f;
                if (!toGate && Vector2.Distance(line[0], gate) > 24f) continue;
                // The approach: where the line first stands a bubble and a half out, seen from the gate's end.
                var ordered = toGate ? line.Reverse().ToList() : line.ToList();
                var outside = ordered.FirstOrDefault(p => Vector2.Distance(p, centre) >= bubble * 1.5f, ordered[^1]);
                var bearing = Vector2.Normalize(outside - centre);
                if (Vector2.Dot(bearing, new Vector2(0f, -1f)) < 0f) wrapped++;
                foreach (var p in ordered)
                {
                    if (Vector2.Distance(p, centre) >= bubble - 1f) continue;
                    // Inside the rim only the straight run in to the gate is road.
                    if (MathF.Abs(p.X - centre.X) > RoadFeature.HalfWidth + 1 || p.Y > centre.Y)
                    {
                        Console.WriteLine($"    the road to the gate of {site.Name} at ({site.X},{site.Z}) cuts across the village at ({p.X:0},{p.Y:0}), {Vector2.Distance(p, centre):0} from its middle, inside its {bubble:0} rim");
                        return false;
                    }
                }
            }
        }
        if (wrapped == 0)
        {
            Console.WriteLine("    no road round the origin comes to a gate from the village's far side, so nothing was checked");
            return false;
        }
        return true;
    }

    /// <summary>Every village with a neighbour it links to has a road to it.</summary>
    private static bool Road_LinksEveryReachableSettlement()
    {
        var sweep = RoadSweep();
        var neighbours = new List<SettlementSite>();
        int linked = 0;
        // Only the villages one cell in from the sweep's edge are asked, so their roads are all in it.
        foreach (var site in AllSites(sweep.Generator, RoadSweepCells - 1))
        {
            sweep.Generator.Settlements.NeighboursOf(site, neighbours);
            if (neighbours.Count == 0 || site.IsSky) continue;
            if (!sweep.Roads.Any(r => Serves(r, site)))
            {
                Console.WriteLine($"    {site.Name} at ({site.X},{site.Z}) links to {neighbours.Count} neighbour(s) and no road reaches it");
                return false;
            }
            linked++;
        }
        return linked > 0;
    }

    /// <summary>Each road's line runs without a gap, and a road that crosses a planning cell's edge
    /// is the same road from the cells on both sides.</summary>
    private static bool Road_Continuity()
    {
        var sweep = RoadSweep();
        int crossing = 0;
        var collected = new List<WorldFeature>();
        foreach (var road in sweep.Roads)
        {
            var line = road.Centreline;
            if (line.Count < 2 || road.Heights.Length != line.Count)
            {
                Console.WriteLine($"    a road has {line.Count} points and {road.Heights.Length} heights");
                return false;
            }
            for (int i = 1; i < line.Count; i++)
                if (Vector2.Distance(line[i - 1], line[i]) > 2f * 20f)
                {
                    Console.WriteLine($"    a road's line jumps {Vector2.Distance(line[i - 1], line[i]):0} from ({line[i - 1].X:0},{line[i - 1].Y:0}) to ({line[i].X:0},{line[i].Y:0})");
                    return false;
                }
            int cellA = (int)MathF.Floor(line[0].X / 1024f), cellB = (int)MathF.Floor(line[^1].X / 1024f);
            if (cellA == cellB) continue;
            crossing++;
            string key = CentrelineKey(road);
            foreach (var end in new[] { line[0], line[^1] })
            {
                int cx = (int)MathF.Floor(end.X / 1024f), cz = (int)MathF.Floor(end.Y / 1024f);
                collected.Clear();
                sweep.Generator.Features.Collect(new RectI(cx * 1024, cz * 1024, cx * 1024 + 1023, cz * 1024 + 1023), collected);
                if (!collected.OfType<RoadFeature>().Any(r => CentrelineKey(r) == key))
                {
                    Console.WriteLine($"    the road from ({line[0].X:0},{line[0].Y:0}) to ({line[^1].X:0},{line[^1].Y:0}) is not the same road from the cell ({cx},{cz}) it ends in");
                    return false;
                }
            }
        }
        return crossing > 0;
    }

    /// <summary>Across a road's width the shaped ground stands at the deck's one height.</summary>
    private static bool RoadSurface_IsLevelAcrossItsWidth()
    {
        var sweep = RoadSweep();
        int measured = 0;
        foreach (var road in sweep.Roads.Where(r => !r.IsRamp))
        {
            int step = 0;
            var line = road.Centreline;
            foreach (var (at, along, _) in Walk(road))
            {
                if (step++ % 8 != 0 || CarriedAt(road, along, at) || InAVillage(sweep.Sites, at) || UnderADeck(sweep.Bridges, at)) continue;
                var ahead = Bearing(line, at);
                var across = new Vector2(-ahead.Y, ahead.X);
                int centre = sweep.Generator.GetHeight((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y));
                for (int d = -(RoadFeature.HalfWidth - 1); d <= RoadFeature.HalfWidth - 1; d++)
                {
                    var side = at + across * d;
                    if (DistanceToPolyline(side, line) > RoadFeature.HalfWidth - 0.5f) continue;
                    int height = sweep.Generator.GetHeight((int)MathF.Floor(side.X), (int)MathF.Floor(side.Y));
                    if (height != centre)
                    {
                        Console.WriteLine($"    across the road at ({at.X:0},{at.Y:0}) the deck stands at {centre} in the middle and {height} {d} voxels aside");
                        return false;
                    }
                }
                measured++;
            }
        }
        return measured > 0;
    }

    /// <summary>No column of a road's deck stands under water.</summary>
    private static bool Road_NeverRunsSubmerged()
    {
        var sweep = RoadSweep();
        int measured = 0;
        foreach (var road in sweep.Roads)
            foreach (var (at, along, _) in Walk(road))
            {
                if (CarriedAt(road, along, at) || InAVillage(sweep.Sites, at) || UnderADeck(sweep.Bridges, at)) continue;
                var shape = sweep.Generator.ShapedColumn((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y));
                measured++;
                if (shape.Height <= sweep.Generator.SeaLevel || shape.WaterLevel > shape.Height)
                {
                    Console.WriteLine($"    the road at ({at.X:0},{at.Y:0}) stands at {shape.Height} with water at {shape.WaterLevel} over the sea at {sweep.Generator.SeaLevel}");
                    return false;
                }
            }
        return measured > 0;
    }

    /// <summary>Where a road runs along the waterline its deck lies on the ground as the ground is;
    /// only ground under the water's plane is built up into a causeway.</summary>
    private static bool Road_RunsAlongTheWaterlineOnSand()
    {
        var sweep = RoadSweep();
        int sea = sweep.Generator.SeaLevel;
        int shore = 0;
        foreach (var road in sweep.Roads)
            foreach (var (at, along, height) in Walk(road))
            {
                if (CarriedAt(road, along, at) || InAVillage(sweep.Sites, at) || UnderADeck(sweep.Bridges, at)) continue;
                int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Y);
                var shape = sweep.Generator.ShapedColumn(x, z);
                if (shape.Height != sea + 1) continue;
                int natural = sweep.Generator.NaturalHeight(x, z);
                shore++;
                if (natural > sea && shape.Height > natural + 1)
                {
                    Console.WriteLine($"    the road at ({x},{z}) is built up to {shape.Height} on dry ground at {natural}, above the water at {sea}: a causeway where none was needed");
                    return false;
                }
            }
        return shore > 0;
    }

    /// <summary>Where a road crosses a river's bank its deck climbs a voxel at a time.</summary>
    private static bool Road_GradesUpRealBanks()
    {
        var sweep = RoadSweep();
        int banks = 0;
        foreach (var road in sweep.Roads)
        {
            int? last = null;
            Vector2 lastAt = default;
            foreach (var (at, along, _) in Walk(road))
            {
                int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Y);
                if (CarriedAt(road, along, at) || InAVillage(sweep.Sites, at) || UnderADeck(sweep.Bridges, at)
                    || !sweep.Generator.RiverWithin(x, z, 16f)) { last = null; continue; }
                int height = sweep.Generator.GetHeight(x, z);
                if (last is int before && Vector2.Distance(at, lastAt) <= 1.5f)
                {
                    banks++;
                    if (Math.Abs(height - before) > 1)
                    {
                        Console.WriteLine($"    on the bank at ({x},{z}) the road steps {height - before} voxels in one stride, from {before} to {height}");
                        return false;
                    }
                }
                last = height;
                lastAt = at;
            }
        }
        return banks > 0;
    }

    /// <summary>No stride along a road's line climbs more than a voxel.</summary>
    private static bool Road_DoesNotClimbCliffs()
    {
        var sweep = RoadSweep();
        int strides = 0;
        foreach (var road in sweep.Roads)
        {
            float? last = null;
            foreach (var (at, along, height) in Walk(road))
            {
                if (CarriedAt(road, along, at)) { last = null; continue; }
                if (last is float before)
                {
                    strides++;
                    if (MathF.Abs(MathF.Round(height) - MathF.Round(before)) > 1f)
                    {
                        Console.WriteLine($"    the road at ({at.X:0},{at.Y:0}) climbs from {before:0.0} to {height:0.0} in one stride");
                        return false;
                    }
                }
                last = height;
            }
        }
        return strides > 0;
    }
}
