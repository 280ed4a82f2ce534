using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The reports on what the planner lays over the ground round a spot: planning in parallel, the
/// roads' crossings and causeways, the bridges' ends, the mountains and their tunnels, a character
/// map and the settlements of each ring.
/// </summary>
public static partial class WorldReport
{
    /// <summary>
    /// The planner cells within <paramref name="radius"/> cells of (<paramref name="x"/>,
    /// <paramref name="z"/>) planned twice on the same seed, once a cell at a time on one thread
    /// and once with every cell asked for at the same moment on many: the features each way, the
    /// time each took, and any cell whose features differ.
    /// </summary>
    public static void Parallel(int seed, int x, int z, int radius)
    {
        radius = Math.Max(0, radius);
        int ccx = FeaturePlanner.CellOf(x), ccz = FeaturePlanner.CellOf(z);
        var cells = new List<RectI>();
        for (int cz = ccz - radius; cz <= ccz + radius; cz++)
            for (int cx = ccx - radius; cx <= ccx + radius; cx++)
                cells.Add(new RectI(cx * FeaturePlanner.CellSize, cz * FeaturePlanner.CellSize,
                    (cx * FeaturePlanner.CellSize) + FeaturePlanner.CellSize - 1, (cz * FeaturePlanner.CellSize) + FeaturePlanner.CellSize - 1));
        Console.WriteLine($"parallel: seed {seed}, {cells.Count} cell(s) of {FeaturePlanner.CellSize} round ({x},{z})");

        var one = new TerrainGenerator(seed);
        one.PrepareRivers().Wait();
        var timer = Stopwatch.StartNew();
        var serial = new List<List<string>>();
        foreach (var cell in cells)
            serial.Add(Described(one, cell));
        long serialMs = timer.ElapsedMilliseconds;

        var many = new TerrainGenerator(seed);
        many.PrepareRivers().Wait();
        timer.Restart();
        var parallel = new List<string>[cells.Count];
        System.Threading.Tasks.Parallel.For(0, cells.Count, i => parallel[i] = Described(many, cells[i]));
        long parallelMs = timer.ElapsedMilliseconds;

        int differ = 0;
        for (int i = 0; i < cells.Count; i++)
        {
            if (serial[i].SequenceEqual(parallel[i])) continue;
            differ++;
            var only = serial[i].Except(parallel[i]).Take(3).ToList();
            var extra = parallel[i].Except(serial[i]).Take(3).ToList();
            Console.WriteLine($"  cell ({cells[i].MinX},{cells[i].MinZ}): {serial[i].Count} feature(s) on one thread, {parallel[i].Count} in parallel" +
                (only.Count > 0 ? $"; only on one thread: {string.Join("; ", only)}" : "") +
                (extra.Count > 0 ? $"; only in parallel: {string.Join("; ", extra)}" : ""));
        }
        Console.WriteLine($"  one thread {serial.Sum(s => s.Count)} feature(s) in {serialMs} ms, parallel {parallel.Sum(p => p.Count)} in {parallelMs} ms;" +
            $" {(differ == 0 ? "every cell the same" : $"{differ} cell(s) DIFFER")}");
    }

    // The features planned over a cell, each as its name and bounds, in a steady order.
    private static List<string> Described(TerrainGenerator generator, RectI cell)
    {
        var found = new List<WorldFeature>();
        generator.Features.Collect(cell, found);
        return found.Distinct()
            .Select(f => $"{f.Name} ({f.Bounds.MinX},{f.Bounds.MinZ})..({f.Bounds.MaxX},{f.Bounds.MaxZ})")
            .OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The bridges within <paramref name="radius"/> planner cells of (<paramref name="x"/>,
    /// <paramref name="z"/>) that carry more than one road: each such crossing and the roads that
    /// share it.
    /// </summary>
    public static void SharedCrossings(int seed, int x, int z, int radius)
    {
        var generator = new TerrainGenerator(seed);
        var area = CellsRound(x, z, radius);
        var found = Planned(generator, area);
        var bridges = found.OfType<BridgeFeature>().Distinct().OrderBy(b => b.Span.A.X).ThenBy(b => b.Span.A.Y).ToList();
        var roads = found.OfType<RoadFeature>().Distinct().ToList();
        Console.WriteLine($"shared crossings: seed {seed}, ({area.MinX},{area.MinZ})..({area.MaxX},{area.MaxZ}): {bridges.Count} bridge(s), {roads.Count} road piece(s)");
        int shared = 0;
        foreach (var bridge in bridges)
        {
            var middle = (bridge.Span.A + bridge.Span.B) / 2f;
            float reach = bridge.HalfWidth + RoadFeature.HalfWidth;
            // A road is on the bridge when its line runs over both of the bridge's ends.
            var on = roads.Where(r => Near(r.Centreline, bridge.Span.A, reach + 2f) && Near(r.Centreline, bridge.Span.B, reach + 2f))
                .Select(r => r.Centreline.Count > 0 ? (r.Centreline[0], r.Centreline[^1]) : (middle, middle))
                .Distinct().ToList();
            if (on.Count < 2) continue;
            shared++;
            Console.WriteLine($"  bridge ({bridge.Span.A.X,7:F0},{bridge.Span.A.Y,7:F0}) -> ({bridge.Span.B.X,7:F0},{bridge.Span.B.Y,7:F0}) length {bridge.Length,6:F1} carries {on.Count} roads:");
            foreach (var (from, to) in on)
                Console.WriteLine($"    road ({from.X,7:F0},{from.Y,7:F0}) .. ({to.X,7:F0},{to.Y,7:F0})");
        }
        Console.WriteLine($"  {shared} of {bridges.Count} bridge(s) shared by more than one road");
    }

    /// <summary>
    /// Both ends of every bridge within <paramref name="radius"/> planner cells of
    /// (<paramref name="x"/>, <paramref name="z"/>): the deck against the ground the end lands on,
    /// and whether the end stands in water.
    /// </summary>
    public static void BridgeEnds(int seed, int x, int z, int radius)
    {
        var generator = new TerrainGenerator(seed);
        var area = CellsRound(x, z, radius);
        var bridges = Planned(generator, area).OfType<BridgeFeature>().Distinct()
            .OrderBy(b => b.Span.A.X).ThenBy(b => b.Span.A.Y).ToList();
        Console.WriteLine($"bridge ends: seed {seed}, ({area.MinX},{area.MinZ})..({area.MaxX},{area.MaxZ}): {bridges.Count} bridge(s)");
        int wet = 0, stepped = 0;
        foreach (var bridge in bridges)
        {
            foreach (var (end, name) in new[] { (bridge.Span.A, "a"), (bridge.Span.B, "b") })
            {
                int ex = (int)MathF.Floor(end.X), ez = (int)MathF.Floor(end.Y);
                int ground = generator.GetHeight(ex, ez);
                int water = generator.WaterSurface(ex, ez);
                bool inWater = water > ground || generator.NaturalHeight(ex, ez) < generator.SeaLevel;
                int step = bridge.DeckY - ground;
                if (inWater) wet++;
                if (Math.Abs(step) > 1) stepped++;
                Console.WriteLine($"  ({ex,7},{ez,7}) end {name}: deck {bridge.DeckY,3}, ground {ground,3} (natural {generator.NaturalHeight(ex, ez),3})," +
                    $" {(step == 0 ? "level" : step > 0 ? $"deck {step} over the ground" : $"deck {-step} under the ground")}" +
                    $"{(inWater ? $", IN WATER (surface {Math.Max(water, generator.SeaLevel)})" : "")}");
            }
        }
        Console.WriteLine($"  {bridges.Count * 2} end(s): {stepped} off the ground by more than one block, {wet} in water");
    }

    /// <summary>
    /// The high country within <paramref name="radius"/> planner cells of (<paramref name="x"/>,
    /// <paramref name="z"/>): the share of mountain biomes, the highest ground, the tunnels bored
    /// through it and how high and steep the roads over it climb.
    /// </summary>
    public static void Mountains(int seed, int x, int z, int radius)
    {
        var generator = new TerrainGenerator(seed);
        var area = CellsRound(x, z, radius);
        var found = Planned(generator, area);
        int samples = 0, mountain = 0, highest = int.MinValue;
        (int X, int Z) peak = (x, z);
        for (int wz = area.MinZ; wz <= area.MaxZ; wz += 16)
            for (int wx = area.MinX; wx <= area.MaxX; wx += 16)
            {
                samples++;
                if (generator.GetBiome(wx, wz) is Biome.Mountains or Biome.MegaMountains or Biome.Stormcrown or Biome.Ashpeaks)
                    mountain++;
                int h = generator.NaturalHeight(wx, wz);
                if (h > highest) { highest = h; peak = (wx, wz); }
            }
        Console.WriteLine($"mountains: seed {seed}, ({area.MinX},{area.MinZ})..({area.MaxX},{area.MaxZ}), every 16 blocks:" +
            $" {mountain * 100.0 / Math.Max(1, samples):F1}% mountain country, highest ground {highest} at ({peak.X},{peak.Z}) ({generator.GetBiome(peak.X, peak.Z)})");

        var tunnels = found.OfType<TunnelFeature>().GroupBy(t => t.Bore.Key).Select(g => g.First()).ToList();
        Console.WriteLine($"  {tunnels.Count} tunnel(s):");
        foreach (var tunnel in tunnels)
        {
            var (a, fa) = tunnel.EntryPortal;
            var (b, fb) = tunnel.ExitPortal;
            int over = tunnel.Centreline.Max(p => generator.NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)));
            Console.WriteLine($"    ({a.X,7:F0},{a.Y,7:F0}) floor {fa,5:F1} -> ({b.X,7:F0},{b.Y,7:F0}) floor {fb,5:F1}, length {tunnel.Length,6:F1}, {over - (int)MathF.Min(fa, fb)} blocks of rock over it at most");
        }

        var roads = found.OfType<RoadFeature>().Distinct().Where(r => r.Centreline.Count > 1).ToList();
        Console.WriteLine($"  {roads.Count} road piece(s); the highest:");
        foreach (var road in roads.OrderByDescending(r => r.Heights.Max()).Take(8))
        {
            float steepest = 0f;
            for (int i = 1; i < road.Centreline.Count && i < road.Heights.Length; i++)
            {
                float run = Vector2.Distance(road.Centreline[i], road.Centreline[i - 1]);
                if (run > 1e-3f) steepest = MathF.Max(steepest, MathF.Abs(road.Heights[i] - road.Heights[i - 1]) / run);
            }
            int top = Array.IndexOf(road.Heights, road.Heights.Max());
            var at = road.Centreline[Math.Min(top, road.Centreline.Count - 1)];
            Console.WriteLine($"    {road.Name} climbs to {road.Heights.Max(),5:F1} at ({at.X,7:F0},{at.Y,7:F0}), steepest grade {steepest * 100f,5:F1}%," +
                $" {road.Bores.Count} bore(s)");
        }
    }

    /// <summary>
    /// The causeways within <paramref name="radius"/> planner cells of (<paramref name="x"/>,
    /// <paramref name="z"/>): each stretch of road raised over ground under the sea plane that no
    /// bridge carries and no bore holds, with its length and the lowest ground under it.
    /// </summary>
    public static void Causeways(int seed, int x, int z, int radius)
    {
        var generator = new TerrainGenerator(seed);
        var area = CellsRound(x, z, radius);
        var roads = Planned(generator, area).OfType<RoadFeature>().Distinct().Where(r => r.Centreline.Count > 1).ToList();
        int sea = generator.SeaLevel;
        Console.WriteLine($"causeways: seed {seed}, ({area.MinX},{area.MinZ})..({area.MaxX},{area.MaxZ}): {roads.Count} road piece(s), sea level {sea}");
        int runs = 0;
        float total = 0f;
        foreach (var road in roads)
        {
            float along = 0f, start = 0f;
            int lowest = int.MaxValue;
            Vector2 from = default;
            bool inRun = false;
            for (int i = 0; i < road.Centreline.Count; i++)
            {
                var p = road.Centreline[i];
                if (i > 0) along += Vector2.Distance(p, road.Centreline[i - 1]);
                int px = (int)MathF.Floor(p.X), pz = (int)MathF.Floor(p.Y);
                int natural = generator.NaturalHeight(px, pz);
                bool carried = road.Bridged.Any(s => along >= s.Item1 && along <= s.Item2)
                    || road.Bores.Any(b => b.Bounds.Contains(px, pz) && b.Contains(p));
                bool raised = natural < sea && !carried;
                if (raised)
                {
                    if (!inRun) { inRun = true; start = along; from = p; lowest = int.MaxValue; }
                    lowest = Math.Min(lowest, natural);
                }
                if (inRun && (!raised || i == road.Centreline.Count - 1))
                {
                    inRun = false;
                    runs++;
                    total += along - start;
                    Console.WriteLine($"  ({from.X,7:F0},{from.Y,7:F0}) -> ({p.X,7:F0},{p.Y,7:F0}): {along - start,6:F1} blocks of causeway," +
                        $" ground as low as {lowest} ({sea - lowest} under the sea), deck {Math.Max(sea + 1, (int)MathF.Round(road.Heights[Math.Min(i, road.Heights.Length - 1)]))}");
                }
            }
        }
        Console.WriteLine($"  {runs} causeway(s), {total:F0} blocks in all");
    }

    /// <summary>
    /// A character map of the country round (<paramref name="x"/>, <paramref name="z"/>) as the
    /// map screen surveys it, <paramref name="range"/> cells of 16 blocks each way, north at the
    /// top: ' ' sea, '~' river or lake, '#' road, 'V' village, '*' a place, 't' wood, and the
    /// ground's height in tens of blocks over the sea as a digit.
    /// </summary>
    public static void Map(int seed, int x, int z, int range)
    {
        range = Math.Clamp(range, 1, 512);
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        var survey = new MapSurvey(generator, x, z, (2 * range) + 1, 16);
        var marks = new Dictionary<(int, int), char>();
        foreach (var (px, pz, _, _, _, _, _) in survey.Pois) marks[(px, pz)] = '*';
        foreach (var (vx, vz, _, _) in survey.Villages) marks[(vx, vz)] = 'V';
        Console.WriteLine($"map: seed {seed}, centre ({x},{z}), {survey.Cells} cells of {survey.Stride} blocks a side, north at the top;" +
            " ' ' sea, '~' river or lake, '#' road, 'V' village, '*' place, 't' wood, a digit the ground's tens of blocks over the sea");
        var line = new System.Text.StringBuilder();
        for (int cz = 0; cz < survey.Cells; cz++)
        {
            line.Clear();
            for (int cx = 0; cx < survey.Cells; cx++)
            {
                var (wx, wz) = survey.WorldOf(cx, cz);
                var cover = survey.CoverAt(cx, cz);
                char c = marks.TryGetValue((cx, cz), out char mark) ? mark
                    : cover == MapSurvey.SeaCover ? ' '
                    : cover == MapSurvey.FreshCover ? '~'
                    : cover == MapSurvey.RoadCover ? '#'
                    : survey.TreeAt(cx, cz) ? 't'
                    : (char)('0' + Math.Clamp((generator.NaturalHeight(wx, wz) - generator.SeaLevel) / 10, 0, 9));
                line.Append(c);
            }
            Console.WriteLine($"{survey.WorldOf(0, cz).Z,7} {line}");
        }
        Console.WriteLine($"  {survey.Villages.Count} village(s), {survey.Pois.Count} place(s), {survey.RiverCells} fresh water cell(s), {survey.RoadCells} road cell(s)");
        foreach (var (vx, vz, tier, name) in survey.Villages)
            Console.WriteLine($"    {name} (tier {tier}) at ({survey.WorldOf(vx, vz).X},{survey.WorldOf(vx, vz).Z})");
    }

    /// <summary>
    /// The settlements of each ring: for every ring, up to <paramref name="perRing"/> of the
    /// settlements found walking round its middle, with where they stand, their tier and biome.
    /// </summary>
    public static void Print(int seed, int perRing)
    {
        perRing = Math.Max(1, perRing);
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        var rings = WorldRings.Snapshot;
        var found = new List<SettlementSite>();
        Console.WriteLine($"sites: seed {seed}, {rings.Count} ring(s), up to {perRing} settlement(s) each");
        for (int ring = 0; ring < rings.Count; ring++)
        {
            int inner = ring == 0 ? 0 : rings.OuterRadiusVoxels(ring - 1);
            int outer = rings.OuterRadiusVoxels(ring);
            int middle = (inner + outer) / 2;
            var seen = new HashSet<(int, int)>();
            var listed = new List<SettlementSite>();
            // A step round the ring of about one planner cell, so no cell on the way is skipped.
            int steps = Math.Clamp((int)(2 * Math.PI * Math.Max(1, middle) / FeaturePlanner.CellSize) + 1, 8, 720);
            for (int i = 0; i < steps && listed.Count < perRing; i++)
            {
                double angle = i * 2 * Math.PI / steps;
                int px = (int)Math.Round(middle * Math.Cos(angle)), pz = (int)Math.Round(middle * Math.Sin(angle));
                generator.Settlements.Collect(FeaturePlanner.CellOf(px), FeaturePlanner.CellOf(pz), 0, found);
                foreach (var site in found.OrderBy(s => s.X).ThenBy(s => s.Z))
                {
                    if (!seen.Add((site.X, site.Z)) || WorldRings.RingAt(site.X, site.Z) != ring) continue;
                    listed.Add(site);
                    if (listed.Count == perRing) break;
                }
            }
            Console.WriteLine($"  ring {ring} {WorldRings.NameOf(ring)} ({inner}..{outer}): {listed.Count} found");
            foreach (var site in listed)
                Console.WriteLine($"    {site.Name,-24} ({site.X,7},{site.Z,7}) ground {site.GroundY,3}, radius {site.Radius,3}," +
                    $" tier {WorldRings.TierAt(site.X, site.Z)}, {site.Biome}{(site.IsSky ? ", on a sky pad" : "")}");
        }
    }

    /// <summary>
    /// Every tunnel within <paramref name="radius"/> planner cells of the world's heart, and where
    /// each of its mouths lets out: the ground a few blocks past the portal against the bore's
    /// floor, and water there.
    /// </summary>
    public static void MountainExits(int seed, int radius)
    {
        var generator = new TerrainGenerator(seed);
        var area = CellsRound(0, 0, Math.Max(0, radius));
        var tunnels = Planned(generator, area).OfType<TunnelFeature>().GroupBy(t => t.Bore.Key).Select(g => g.First())
            .OrderBy(t => t.EntryPortal.Point.X).ThenBy(t => t.EntryPortal.Point.Y).ToList();
        Console.WriteLine($"mountain exits: seed {seed}, {radius} cell(s) round the heart: {tunnels.Count} tunnel(s)");
        int blocked = 0, wet = 0;
        foreach (var tunnel in tunnels)
        {
            var bore = tunnel.Bore;
            foreach (var (portal, outward, name) in new[]
            {
                (bore.EntryPortal, -bore.EntryDirection, "entry"),
                (bore.ExitPortal, bore.ExitDirection, "exit"),
            })
            {
                var past = portal.Point + (outward * 4f);
                int px = (int)MathF.Floor(past.X), pz = (int)MathF.Floor(past.Y);
                int ground = generator.GetHeight(px, pz);
                int floor = (int)MathF.Round(portal.Floor);
                int water = Math.Max(generator.WaterSurface(px, pz), generator.NaturalHeight(px, pz) < generator.SeaLevel ? generator.SeaLevel : -1);
                string verdict = water > floor ? $"INTO WATER (surface {water})"
                    : ground > floor + 2 ? $"BLOCKED, ground {ground - floor} over the floor"
                    : ground < floor - 2 ? $"drops {floor - ground} to the ground"
                    : "opens onto the ground";
                if (water > floor) wet++;
                else if (ground > floor + 2) blocked++;
                Console.WriteLine($"  ({portal.Point.X,7:F0},{portal.Point.Y,7:F0}) {name,-5} floor {floor,3}, ground past it {ground,3}: {verdict}");
            }
        }
        Console.WriteLine($"  {tunnels.Count * 2} mouth(s): {blocked} blocked, {wet} into water");
    }

    // The square of planner cells within radius cells of the one holding (x, z).
    private static RectI CellsRound(int x, int z, int radius)
    {
        radius = Math.Max(0, radius);
        int cx = FeaturePlanner.CellOf(x), cz = FeaturePlanner.CellOf(z);
        return new RectI((cx - radius) * FeaturePlanner.CellSize, (cz - radius) * FeaturePlanner.CellSize,
            ((cx + radius + 1) * FeaturePlanner.CellSize) - 1, ((cz + radius + 1) * FeaturePlanner.CellSize) - 1);
    }

    // Everything planned over the area, with the rivers drawn first.
    private static List<WorldFeature> Planned(TerrainGenerator generator, RectI area)
    {
        generator.PrepareRivers().Wait();
        var found = new List<WorldFeature>();
        generator.Features.Collect(area, found);
        return found;
    }

    // Whether the line passes within reach of the point.
    private static bool Near(IReadOnlyList<Vector2> line, Vector2 point, float reach)
    {
        for (int i = 0; i < line.Count; i++)
        {
            if (Vector2.Distance(line[i], point) <= reach) return true;
            if (i == 0) continue;
            var a = line[i - 1];
            var ab = line[i] - a;
            float t = ab.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(point - a, ab) / ab.LengthSquared(), 0f, 1f);
            if (Vector2.Distance(a + (ab * t), point) <= reach) return true;
        }
        return false;
    }
}
