using System.Diagnostics;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The story's farm: a <see cref="PoiBlueprint">blueprint</see> placed inland of the beach
/// the story lands on, and restated from the saved site on reload.</summary>
public static class StoryFarmstead
{
    /// <summary>POI library id of the story's farm.</summary>
    public const string PoiId = "story_farmstead";

    /// <summary>The farmhouse piece.</summary>
    public const string House = "bramble_farmhouse";

    /// <summary>The farm's windmill piece.</summary>
    public const string Windmill = "farm_windmill_great";

    /// <summary>The nearest the farm is looked for from the beach.</summary>
    public const float NearestMetres = 120f;

    /// <summary>How far out the first look goes.</summary>
    public const float FarthestMetres = 210f;

    /// <summary>The preferred distance from the beach; candidates are scored by how far they stray from it.</summary>
    public const float BestMetres = 160f;

    /// <summary>Where the second look stops, and the third begins.</summary>
    public const float FallbackMetres = 320f;

    /// <summary>How far the last walking look goes.</summary>
    public const float LongWalkMetres = 700f;

    /// <summary>How many beaches are tried before the road's landing is taken.</summary>
    public const int BeachesTried = 4;

    /// <summary>How far the last-resort look goes.</summary>
    public const float AnywhereMetres = 1200f;

    /// <summary>How many candidate plans a look will attempt before giving up.</summary>
    public const int PlansPerLook = 60;

    /// <summary>How close the farm's ground may come to the beach, in metres.</summary>
    public const float BeachClearMetres = 34f;

    /// <summary>How steep a single step of the walk may be, in blocks.</summary>
    public const int SteepestStep = 4;

    /// <summary>
    /// The width of ground cleared around the beach when the farm is kept; Keep passes the same 120
    /// directly rather than this constant.
    /// </summary>
    public const float WildsBeachClear = 120f;

    /// <summary>The width of the cleared strip between the beach and the farm.</summary>
    public const float WildsWalkClear = 64f;

    /// <summary>
    /// Metres to whole voxels, rounded to nearest, so ring radii and clearances land on block
    /// boundaries.
    /// </summary>
    private static int V(float metres) => (int)MathF.Round(WorldScale.ToVoxels(metres));

    /// <summary>Which of the four quarter turns faces most nearly along <paramref name="toward"/>.</summary>
    public static int TurnFacing(Vector2 toward)
    {
        // The four facings in turn order: north (negative Z), east, south, west; the index is the
        // quarter turn.
        ReadOnlySpan<Vector2> chords = [new(0, -1), new(1, 0), new(0, 1), new(-1, 0)];
        int best = 0;
        for (int i = 1; i < 4; i++)
        {
            // Strictly greater keeps the earlier turn on a tie, so a diagonal such as (1, -1)
            // gives turn 0.
            if (Vector2.Dot(chords[i], toward) > Vector2.Dot(chords[best], toward)) best = i;
        }
        return best;
    }

    /// <summary>Where the farm is to stand: each beach is tried in turn until one has a walk to a place
    /// for the farm; failing all, the first beach (or the road's) gets the farm wherever it will stand.</summary>
    /// <returns>The beach that worked, and the farm on it; <see cref="ValueTuple{T1,T2}.Item2"/> is
    /// null when no beach had a place for it.</returns>
    /// <param name="tally">The run's failures, for one line that says how far a farm search got.</param>
    public static (LandfallSite site, StoryFarm? farm) LandAndLay(
        TerrainGenerator g, Vector2 moonward, Func<LandfallSite> road,
        Dictionary<string, int>? tally = null)
    {
        // Callers that pass no tally still get counts, so the failure log line always has
        // something to say.
        tally ??= [];
        List<Vector2> tried = [];
        LandfallSite? chosen = null;
        for (int beach = 0; beach < BeachesTried; beach++)
        {
            // Each found beach joins the exclusion list below, so the next call returns a
            // different beach.
            LandfallSite? found = Landfall.Find(g, moonward, tried);
            // No more beaches: stop early and fall back on the first one found, or the road's.
            if (found is null) break;
            // The first beach found is the fallback even when a later beach is the last one tried.
            chosen ??= found;
            var farm = Lay(g, found, tally);
            if (farm is not null)
            {
                // Logged only when the first beach failed, since beach 0 is the expected landing.
                if (beach > 0) Console.WriteLine(
                    $"Story: the landing moved to the beach at {found.Rest:F0} (beach {beach + 1} tried) - no walk from the first reached a place for the farm.");
                return (found, farm);
            }
            // The beach is excluded by its resting point in the horizontal plane; Y is dropped.
            tried.Add(new Vector2(found.Rest.X, found.Rest.Z));
        }

        // The road is consulted only if no beach was found at all, and only then.
        var landed = chosen ?? road();
        // A found beach has already failed Lay, so only the road's landing gets a fresh walking
        // search.
        var done = chosen is null ? Lay(g, landed, tally) : null;
        // Every path ends with LayAnyway, so the farm is null only when even the forced look
        // fails.
        return (landed, done ?? LayAnyway(g, landed, tally));
    }

    /// <summary>Put the farm inland of the beach, reachable from it by a walk.</summary>
    public static StoryFarm? Lay(TerrainGenerator g, LandfallSite site, Dictionary<string, int>? tally = null)
    {
        PoiBlueprint? blueprint = Blueprint();
        if (blueprint is null || Source(g) is not { } source) return null;
        tally ??= [];

        var (rest, inland) = Bearings(site);

        // Staged nearest out: a narrow fan close in, then a wide fan, then the long walk.
        var asked = Asked.Walk;
        var clock = Stopwatch.StartNew();
        // Each stage runs only if the one before found nothing, so nearer and narrower fans win
        // over farther ones.
        StoryFarm? farm =
            Find(g, source, blueprint, rest, inland, nearest: 120f, farthest: FarthestMetres, fanDegrees: 60f, stepDegrees: 20f, asked, tally)
            ?? Find(g, source, blueprint, rest, inland, nearest: 120f, farthest: FallbackMetres, fanDegrees: 180f, stepDegrees: 30f, asked, tally)
            ?? Find(g, source, blueprint, rest, inland, nearest: FallbackMetres, farthest: LongWalkMetres, fanDegrees: 180f, stepDegrees: 15f, asked, tally);
        if (farm is null)
        {
            Console.WriteLine($"Story: no walk from the beach at {site.Rest:F0} reaches a place that will take the farm " +
                $"({clock.Elapsed.TotalSeconds:F1} s; turned down: {Said(tally)}).");
            return null;
        }
        return Laid(g, farm, rest, clock);
    }

    /// <summary>The beach's resting point and the direction inland from it.</summary>
    private static (Vector2 rest, Vector2 inland) Bearings(LandfallSite site)
    {
        var rest = new Vector2(site.Rest.X, site.Rest.Z);
        Vector2 seaward = new(site.Seaward.X, site.Seaward.Z);
        // A degenerate seaward vector falls back to +X so Normalize never divides by zero.
        return (rest, seaward.LengthSquared() > 1e-6f ? -Vector2.Normalize(seaward) : Vector2.UnitX);
    }

    /// <summary>Restate a saved farm at its recorded place and turn. Null if the plan cannot stand.</summary>
    public static StoryFarm? Relay(TerrainGenerator g, SavedStorySite saved)
    {
        if (saved.Poi != PoiId || Blueprint() is not { } blueprint || Source(g) is not { } source) return null;
        // Replanned without the clash check (false) and with no tally, so a saved farm is restated
        // even if other plans now overlap it.
        var plan = source.PlanStory(blueprint.Turned(saved.Turn), saved.X, saved.Z, false, null);
        if (plan is null) return null;
        // Ground is cleared before the overlay so the farm's features are not fighting others
        // already placed.
        Keep(g, saved);
        g.Features.Overlay(plan);
        return new StoryFarm(saved, plan);
    }

    /// <summary>Record the beach on the site, clear the ground and overlay the farm's features.</summary>
    private static StoryFarm Laid(TerrainGenerator g, StoryFarm farm, Vector2 rest, Stopwatch clock)
    {
        // The beach is rounded onto the site so a reload can clear the same strip between beach
        // and farm.
        farm.Site.RestX = (int)MathF.Round(rest.X);
        farm.Site.RestZ = (int)MathF.Round(rest.Y);
        Keep(g, farm.Site);
        g.Features.Overlay(farm.Features);

        // The 0.5 factor turns block distance to metres, matching WorldScale's two voxels per
        // metre implied here.
        Console.WriteLine($"Story: the farm laid {Vector2.Distance(rest, new Vector2(farm.Site.X, farm.Site.Z)) * 0.5f:F0} m " +
            $"inland of the beach, at {farm.Site.X}, {farm.Site.Z}, turned {farm.Site.Turn}, " +
            $"found in {clock.Elapsed.TotalSeconds:F1} s.");
        return farm;
    }

    /// <summary>The last resort: the farm on a beach with no walk inland the plan would take.</summary>
    public static StoryFarm? LayAnyway(TerrainGenerator g, LandfallSite site, Dictionary<string, int>? tally = null)
    {
        PoiBlueprint? blueprint = Blueprint();
        if (blueprint is null || Source(g) is not { } source) return null;
        tally ??= [];

        var (rest, inland) = Bearings(site);

        var clock = Stopwatch.StartNew();
        StoryFarm? none =
            Find(g, source, blueprint, rest, inland, nearest: 120f, farthest: AnywhereMetres, fanDegrees: 180f, stepDegrees: 15f, asked: Asked.Anywhere, tally)
            ?? Find(g, source, blueprint, rest, inland, nearest: 120f, farthest: AnywhereMetres, fanDegrees: 180f, stepDegrees: 15f, asked: Asked.Forced, tally);
        if (none is null)
        {
            // Say which measures turned every spot down.
            Console.WriteLine($"Story: no dry ground within {AnywhereMetres:F0} m of {site.Rest:F0} - the first quest ends without its farm " +
                $"(turned down: {Said(tally)}).");
            return null;
        }
        Console.WriteLine("Story: no walk reached a place for the farm - laid wherever it would stand.");
        return Laid(g, none, rest, clock);
    }

    /// <summary>Clear other features off the farm's footprint, the beach, and the strip between them.</summary>
    private static void Keep(TerrainGenerator g, SavedStorySite site)
    {
        // Falls back to 160 when there is no blueprint; the extra 24 blocks give a margin past the
        // farm's reach.
        float farm = (Blueprint()?.Reach() ?? 160) + 24f;
        g.Features.Clear(site.X, site.Z, site.X, site.Z, farm);
        // Sites saved without a beach point clear only the farm's footprint.
        if (site.RestX is not { } restX || site.RestZ is not { } restZ) return;

        g.Features.Clear(restX, restZ, restX, restZ, 120f);

        // The strip runs from beach to farm so the walk in stays free of other features.
        g.Features.Clear(restX, restZ, site.X, site.Z, WildsWalkClear);
    }

    /// <summary>The blueprint, or a logged reason there is no farm.</summary>
    private static PoiBlueprint? Blueprint()
    {
        if (PoiPlacementSource.Pois.Find(PoiId) is { Story: true } found) return found;
        Console.WriteLine($"Story: the POI library holds no story place '{PoiId}' - no farm is laid.");
        return null;
    }

    /// <summary>The world's POI placement source, or none.</summary>
    internal static PoiPlacementSource? Source(TerrainGenerator g)
        => g.Features.Sources.OfType<PoiPlacementSource>().FirstOrDefault();

    private static StoryFarm? Find(TerrainGenerator g, PoiPlacementSource source, PoiBlueprint blueprint, Vector2 rest, Vector2 inland, float nearest, float farthest, float fanDegrees, float stepDegrees, Asked asked, Dictionary<string, int> tally)
    {
        // Counts each distinct reason a spot or plan was refused; the keys are the text shown in
        // the log.
        void Tally(string why) => tally[why] = tally.GetValueOrDefault(why) + 1;

        int reach = blueprint.Reach();
        List<(float shape, int x, int z, int chord)> candidates = [];

        // Every ring between the two edges, every fan step across them.
        for (float nearHere = nearest; nearHere <= farthest + 0.01f; nearHere += 15f)
        {
            for (float shoot = -fanDegrees; shoot <= fanDegrees + 0.01f; shoot += stepDegrees)
            {
                // Rotates the inland direction by the fan angle; 0 degrees is straight inland.
                float f = shoot * MathF.PI / 180f;
                Vector2 v = new(inland.X * MathF.Cos(f) - inland.Y * MathF.Sin(f),
                                inland.X * MathF.Sin(f) + inland.Y * MathF.Cos(f));
                Vector2 candidate = rest + v * V(nearHere);
                int hereX = (int)MathF.Floor(candidate.X), hereZ = (int)MathF.Floor(candidate.Y);
                // Centres at height 94 or lower are treated as sea and never scored.
                if (g.NaturalHeight(hereX, hereZ) <= 94) { Tally("its middle is at the sea's height"); continue; }

                float decided = WalkCost(g, rest, candidate, out string? blocked);
                if (blocked is not null)
                {
                    if (asked == Asked.Walk) { Tally(blocked); continue; }
                    // A blocked walk still ranks, but behind any spot whose walk was clear.
                    decided = 400f; // over every plausible walk's own cost
                }
                // Lower is better. A spot 200 m out at 30 degrees with relief 5 and walk cost 12
                // scores 40 + 10.5 + 10 + 12 = 72.5.
                float hereShape = MathF.Abs(nearHere - BestMetres) + MathF.Abs(shoot) * 0.35f + Relief(g, hereX, hereZ, reach) * 2f + decided;
                // The farm is turned to face back toward the beach.
                candidates.Add((hereShape, hereX, hereZ, TurnFacing(rest - candidate)));
            }
        }

        int planned = 0;
        foreach (var (_, x, z, chord) in candidates.OrderBy(c => c.shape))
        {
            // Caps planning work at PlansPerLook candidates, taken best first.
            if (++planned > PlansPerLook) { Tally("the look gave up planning"); break; }
            var plan = source.PlanStory(blueprint.Turned(chord), x, z, asked != Asked.Forced, Tally);
            if (plan is null) { continue; }

            var ground = plan.OfType<PoiFeature>().FirstOrDefault();
            if (ground is null) { Tally("it has no ground of its own"); continue; }
            // Measured from the footprint's edge, not its centre, so a large farm cannot spill
            // onto the beach.
            if (Distance(ground.Bounds, rest) < V(BeachClearMetres)) { Tally("its ground reaches the beach"); continue; }
            if (asked != Asked.Forced && SomethingPlanned(g, ground)) { Tally("something else is planned there"); continue; }

            return new StoryFarm(new SavedStorySite { Poi = PoiId, X = x, Z = z, Turn = chord }, plan);
        }
        return null;
    }

    /// <summary>How many tries there were and what each failed at.</summary>
    internal static string Said(Dictionary<string, int> tally)
        => tally.Count == 0 ? "no spot was tried" : string.Join(", ", tally.OrderByDescending(t => t.Value).Select(t => $"{t.Value} {t.Key}"));

    /// <summary>Lay the farm for a run of seeds and log where it went, how long it took and what turned spots down.</summary>
    public static int Scan(int first, int count, TextWriter log)
    {
        var biomes = new BiomeDatabase(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);
        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);

        // A fixed moonward bearing so every seed in the scan is tested the same way.
        var southwest = new Vector2(-0.936f, -0.352f);
        int placed = 0, tried = 0;
        for (int seed = first; seed < first + count; seed++)
        {
            var generator = new TerrainGenerator(seed);
            generator.PrepareRivers();
            while (!generator.RiversReady) Thread.Sleep(20);

            var firstBeach = Landfall.Find(generator, southwest, null);
            if (firstBeach is null) { log.WriteLine($"FARMSCAN seed {seed,11}: no beach - the road landing (not scanned)"); continue; }
            tried++;

            var clock = Stopwatch.StartNew();
            var tally = new Dictionary<string, int>();
            var landed = StoryFarmstead.LandAndLay(generator, southwest, () => firstBeach, tally);
            var site = landed.site;
            var farm = landed.farm;
            var result = new Vector2(site.Rest.X, site.Rest.Z);
            string moved = Vector2.Distance(result, new(firstBeach.Rest.X, firstBeach.Rest.Z)) > 1f
                ? $", the landing moved {Vector2.Distance(result, new(firstBeach.Rest.X, firstBeach.Rest.Z)) * 0.5f:F0} m" : "";
            if (farm is null) { log.WriteLine($"FARMSCAN seed {seed,11}: NO FARM ({clock.Elapsed.TotalSeconds:F1} s{moved}) - turned down: {Said(tally)}"); continue; }
            placed++;
            float miles = Vector2.Distance(result, new Vector2(farm.Site.X, farm.Site.Z)) * 0.5f;
            log.WriteLine($"FARMSCAN seed {seed,11}: farm {miles:F0} m off, turned {farm.Site.Turn} ({clock.Elapsed.TotalSeconds:F1} s{moved}) - turned down first: {Said(tally)}");

            var ground = farm.Ground;
            if (ground is not null)
            {
                var flax = ground.Blueprint.Resources.Where(r => r.Kind == ResourceKind.Flax).ToList();
                var grown = flax.Where(ground.Grows).ToList();
                string biomeList = string.Join(", ", grown.GroupBy(r => generator.NaturalBiome(ground.SiteX + r.X, ground.SiteZ + r.Z)).OrderByDescending(b => b.Count()).Select(b => $"{b.Count()} {b.Key}"));
                // PlansPerLook doubles as the half-width, in blocks, of the area sampled around
                // the site.
                var area = generator.DebugShapeArea(new RectI(ground.SiteX - PlansPerLook, ground.SiteZ - PlansPerLook, ground.SiteX + PlansPerLook, ground.SiteZ + PlansPerLook));
                string surfaces = string.Join(", ", grown.GroupBy(r => area.ColumnAt(ground.SiteX + r.X, ground.SiteZ + r.Z).Surface).OrderByDescending(b => b.Count()).Select(b => $"{b.Count()} {b.Key}"));
                log.WriteLine($"FARMSCAN seed {seed,11}: flax {grown.Count} of {flax.Count} standing - on {biomeList} land; in {surfaces}");
                // Reports flax standing on any surface outside the soil-like list.
                var unexpected = grown.Where(r => { var s = area.ColumnAt(ground.SiteX + r.X, ground.SiteZ + r.Z).Surface; return s is not (BlockType.GrassForest or BlockType.GrassPlains or BlockType.Dirt or BlockType.RedSand or BlockType.Clay or BlockType.Cobble or BlockType.Basalt); }).ToList();
                if (unexpected.Count > 0) log.WriteLine($"FARMSCAN seed {seed,11}: flax off the soil at {string.Join(" ", unexpected.Select(r => $"({r.X},{r.Z})={area.ColumnAt(ground.SiteX + r.X, ground.SiteZ + r.Z).Surface}"))}");
            }
        }
        log.WriteLine($"FARMSCAN laid {placed} of {tried} beaches");
        return 0;
    }

    /// <summary>Distance from a point to a footprint, in blocks — 0 for a point inside it.</summary>
    internal static float Distance(RectI rect, Vector2 point)
    {
        // MaxX + 1 treats the rect as inclusive blocks, so a point within the last block counts as
        // inside.
        float dx = MathF.Max(0f, MathF.Max(rect.MinX - point.X, point.X - (rect.MaxX + 1)));
        float dz = MathF.Max(0f, MathF.Max(rect.MinZ - point.Y, point.Y - (rect.MaxZ + 1)));
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Whether another plan owns ground the farm's footprint reaches into.</summary>
    internal static bool SomethingPlanned(TerrainGenerator g, PoiFeature ground)
    {
        // Samples every 8 blocks, 22 past the content reach, so a small claim between samples can
        // go unseen.
        int reach = ground.ContentReach + 22;
        for (int dz = -reach; dz <= reach; dz += 8)
        {
            for (int dx = -reach; dx <= reach; dx += 8)
            {
                int x = ground.SiteX + dx, z = ground.SiteZ + dz;
                var shape = g.ShapedColumn(x, z);
                if (shape.Claimed || shape.TreesBanned) return true;

                // Any reshaped height means another plan has already dug or raised this ground.
                if (shape.Height != g.NaturalHeight(x, z)) return true;
            }
        }

        return false;
    }

    /// <summary>The spread between the lowest and highest natural ground within <paramref name="reach"/> of a spot.</summary>
    internal static float Relief(TerrainGenerator g, int x, int z, int reach)
    {
        int lowest = int.MaxValue, highest = int.MinValue;
        // A 6-block sampling grid; relief is exact only at the sampled points.
        for (int dz = -reach; dz <= reach; dz += 6)
        {
            for (int dx = -reach; dx <= reach; dx += 6)
            {
                int height = g.NaturalHeight(x + dx, z + dz);
                lowest = Math.Min(lowest, height);
                highest = Math.Max(highest, height);
            }
        }
        return highest - lowest;
    }

    /// <summary>The summed height change of a straight walk from the beach to a spot, or infinity with a
    /// reason when the walk crosses water past the beach or climbs a cliff.</summary>
    internal static float WalkCost(TerrainGenerator g, Vector2 from, Vector2 to, out string? blocked)
    {
        blocked = null;
        float length = Vector2.Distance(from, to);
        // About one step per two blocks, and at least one so a zero-length walk still samples its
        // end.
        int steps = Math.Max(1, (int)(length / 2f));
        float shore = V(14f);
        float cost = 0f;
        int last = g.NaturalHeight((int)MathF.Floor(from.X), (int)MathF.Floor(from.Y));
        for (int i = 1; i <= steps; i++)
        {
            Vector2 at = Vector2.Lerp(from, to, (float)i / steps);
            int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Y);
            int height = g.NaturalHeight(x, z);
            // The first 14 m from the beach may be low or wet; past it, height under 92 or a river
            // blocks the walk.
            if (i * 2f > shore && (height < 92 || g.IsRiver(x, z)))
            {
                blocked = "the walk to it crosses water";
                return float.PositiveInfinity;
            }
            // Only climbs are limited; a descent of any height is allowed but still adds to the
            // cost.
            if (height - last > SteepestStep)
            {
                blocked = "the walk to it climbs a cliff";
                return float.PositiveInfinity;
            }
            cost += Math.Abs(height - last);
            last = height;
        }
        return cost;
    }

    private enum Asked
    {
        Walk,
        Anywhere,
        Forced,
    }
}
