using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.Core.Intro;

/// <summary>
/// Where the balloon comes down at the start of a world. The search walks outward in rings from the origin, trying each shallow water
/// square against the tiers in order, and keeps the cheapest site, where a coarser tier costs extra distance.
/// </summary>
public static class Landfall
{
    /// <summary>How far out the open water in front of the site is checked.</summary>
    public const float SeaMetres = 140f;

    /// <summary>How far inland of the water the balloon lands.</summary>
    public const float LandingInland = 5f;

    /// <summary>How far inland of the water the resting spot lies.</summary>
    public const float RestInland = 13f;

    public const int SandRise = 5;

    /// <summary>How far out in front of the water the funnel point sits.</summary>
    public const float FunnelOffshore = 72f;

    private const int Sea = 92;

    /// <summary>Why sites have been turned down this run, for the scan's log line.</summary>
    internal static System.Collections.Generic.Dictionary<string, int>? Tally;

    /// <summary>How far from each shunned point a candidate must be.</summary>
    public const float ShunMetres = 400f;

    /// <summary>What coarser ground costs a candidate, as extra distance per tier.</summary>
    public const float TierPenaltyMetres = 300f;

    private static int V(float metres)
    {
        return (int)System.MathF.Round(WorldScale.ToVoxels(metres));
    }

    private static LandfallSite? No(string why)
    {
        var t = Tally;
        // Rejections are counted only while a scan has set Tally; otherwise this just returns
        // null.
        if (t != null)
            t[why] = t.GetValueOrDefault(why) + 1;
        return null;
    }

    /// <summary>
    /// Fields follow Rules: tier, reach, moonward, plains only, clear, sea metres, dry metres, rise
    /// voxels, lakes allowed.
    /// </summary>
    internal static readonly Rules[] Tiers =
    [
        new(0, 3600f, true, true, true, SeaMetres, 48f, 10, false),
        new(1, 3600f, false, true, true, SeaMetres, 48f, 10, false),
        new(2, 5000f, false, false, false, SeaMetres, 40f, 14, false),
        new(3, 7000f, false, false, false, 90f, 28f, 16, true),
    ];

    private static readonly float[] NearTurns = [0f, 0.26f, -0.26f, 0.52f, -0.52f, 0.78f, -0.78f];

    private static readonly float[] AnyTurns = Enumerable.Range(0, 16).Select(i => i * MathF.Tau / 16f).ToArray();

    public static LandfallSite? Find(VoxelWorld world, Vector2 moonward)
    {
        return Find(world.Generator, moonward);
    }

    private static bool Shunned(System.Collections.Generic.IReadOnlyList<Vector2>? shunned, int x, int z)
    {
        if (shunned == null) return false;
        // Distances are compared squared, so this radius is squared to match.
        float m = WorldScale.ToVoxels(ShunMetres);
        foreach (var s in shunned)
            if (Vector2.DistanceSquared(s, new Vector2(x, z)) < m * m) return true;
        return false;
    }

    public static LandfallSite? Find(TerrainGenerator g, Vector2 moonward, System.Collections.Generic.IReadOnlyList<Vector2>? shunned = null)
    {
        // A zero or near-zero bearing falls back to +X so Normalize never divides by zero.
        moonward = moonward.LengthSquared() > 1e-6f ? Vector2.Normalize(moonward) : Vector2.UnitX;

        // The first three tiers are searched together, ring by ring; the last tier is searched on its own only when none of them found a site.
        LandfallSite? near = null;
        float nearCost = float.MaxValue;
        int step = V(8f), bound = V(Tiers[2].ReachMetres);

        for (int r = 0; r <= bound; r += step)
        {
            // A ring's distance only grows outward, so once it alone costs more than the best site found, no later ring can win.
            float ring = r * 0.5f;
            if (ring >= nearCost) break;

            // About one sample per step of arc, so sample spacing stays near 8 metres on every
            // ring; the centre ring gets a single sample.
            int count = Math.Max(1, (int)(MathF.Tau * r / step));
            for (int i = 0; i < count; i++)
            {
                float a = i * MathF.Tau / count;
                int x = (int)(MathF.Cos(a) * r), z = (int)(MathF.Sin(a) * r);
                int h = g.NaturalHeight(x, z);

                // Only squares whose natural height lies from Sea to 94 are tried as the shoreline
                // start.
                if (h < Sea || h > 94 || Shunned(shunned, x, z)) continue;

                for (int t = 0; t < 3; t++)
                {
                    var rules = Tiers[t];
                    // A coarser tier pays TierPenaltyMetres per step, so a tier 1 site must be
                    // more than 300 metres nearer than a tier 0 site to win it.
                    float cost = ring + t * TierPenaltyMetres;

                    // Once a square's site at a finer tier is found, coarser tiers at that square
                    // cost more and are skipped by this check or by the break below.
                    if (cost >= nearCost || ring > rules.ReachMetres) continue;

                    if (Try(g, x, z, moonward, rules) is { } site)
                    {
                        near = site;
                        nearCost = cost;
                        // The first tier that fits this square is the cheapest for it, since later
                        // tiers only add penalty.
                        break;
                    }
                }
            }
        }

        // The ring search covers only the first three tiers; the last tier gets its own full
        // sweep, and only when none of the three produced a site, so its looser bars never beat a
        // stricter site.
        return near ?? Search(g, moonward, Tiers[^1], shunned);
    }

    private static LandfallSite? Try(TerrainGenerator g, int x, int z, Vector2 moonward, Rules rules)
    {
        // A moonward tier only turns the bearing by up to about ±0.78 rad, trying the straight
        // heading first; other tiers try sixteen even headings.
        foreach (float a in rules.Moonward ? NearTurns : AnyTurns)
        {
            var fw = rules.Moonward ? Rotate(moonward, a) : new Vector2(MathF.Cos(a), MathF.Sin(a));
            if (At(g, x, z, fw, rules) is { } site) return site;
        }

        return null;
    }

    private static LandfallSite? Search(TerrainGenerator g, Vector2 moonward, Rules rules, System.Collections.Generic.IReadOnlyList<Vector2>? shunned = null)
    {
        int step = V(8f), bound = V(rules.ReachMetres);

        for (int r = 0; r <= bound; r += step)
            for (int i = 0; i < Math.Max(1, (int)(MathF.Tau * r / step)); i++)
            {
                // This repeats the count from the loop bound; i == 0 divides by one, which gives
                // angle zero whatever the count.
                float a = i * MathF.Tau / (i == 0 ? 1 : (int)(MathF.Tau * r / step));
                int x = (int)(MathF.Cos(a) * r), z = (int)(MathF.Sin(a) * r);
                int h = g.NaturalHeight(x, z);

                if (h < Sea || h > 94 || Shunned(shunned, x, z)) continue;

                if (Try(g, x, z, moonward, rules) is { } site) return site;
            }

        return null;
    }

    /// <summary>
    /// The site at one square facing <paramref name="seaward"/>, or null when one of the rules turns it down.
    /// </summary>
    internal static LandfallSite? At(TerrainGenerator g, int x, int z, Vector2 seaward, Rules rules)
    {
        int HeightSquared(Vector2 cs) => g.NaturalHeight((int)MathF.Floor(cs.X), (int)MathF.Floor(cs.Y));

        var side = new Vector2(-seaward.Y, seaward.X);
        var centre = new Vector2(x + 0.5f, z + 0.5f);
        Vector2? water = null;

        // The water in front.
        for (int i = 1; i <= V(6f); i++)
        {
            var p = centre + seaward * i;
            // The water point is the last square before the first one at height 91 or lower, so it
            // sits on the land side of the edge.
            if (HeightSquared(p) <= 91) { water = p - seaward; break; }
        }

        if (water is not { } wa) return No("no water in front");

        // The sea stretch: the centre line and one line to each side.
        for (int i = V(4f); i <= V(rules.SeaMetres); i += V(4f))
            foreach (int off in new[] { -V(7f), 0, V(7f) })
            {
                var p = wa + seaward * i + side * off;
                int px = (int)MathF.Floor(p.X), pz = (int)MathF.Floor(p.Y);
                int ph = g.NaturalHeight(px, pz);
                // On tiers that allow lakes, lake squares are skipped before any height check, so
                // a lake can fill the sea stretch.
                if (rules.LakesDo && g.IsLake(px, pz)) continue;
                if (ph > 91) return No("land in the water");
                // The first 14 metres may be shallow; beyond that anything higher than 89 counts
                // as shallows.
                if (i > V(14f) && ph > 89) return No("shallows");
                if (g.IsRiver(px, pz)) return No("a river in front");
                // WaterSurface returns -1 where there is no river water, so any other value marks
                // a river mouth.
                if (g.WaterSurface(px, pz) != -1) return No("a river's mouth in front");
            }

        // The dry margin behind the water.
        int fh = HeightSquared(wa);
        for (int i = V(2f); i <= V(rules.DryMetres); i += V(2f))
            foreach (int off in new[] { -V(9f), 0, V(9f) })
            {
                var p = wa - seaward * i + side * off;
                int px = (int)MathF.Floor(p.X), pz = (int)MathF.Floor(p.Y);
                int ph = g.NaturalHeight(px, pz);
                if (ph < Sea) return No("water behind");
                if (ph > Sea + rules.RiseVoxels) return No("too steep behind");
                if (g.IsRiver(px, pz)) return No("a river behind");

                if (off == 0)
                {
                    // Only the centre line is checked for steps, each sample against the one
                    // before, so a slope may climb in steps of up to 3.
                    if (Math.Abs(ph - fh) > 3) return No("a step behind");
                    fh = ph;
                }

                // Biome is judged only from 14 metres inland, leaving the beach strip itself out.
                if (i >= V(14f))
                {
                    var biome = g.NaturalBiome(px, pz);
                    if (rules.PlainsOnly && biome != Biome.Plains)
                        return No("not plains behind");
                    // Tier 3 skips the grassland bar entirely.
                    if (!rules.PlainsOnly && !Grassy(biome) && rules.Tier < 3)
                        return No("not grassland behind");
                }
            }

        // The landing and the resting spot, both inland of the water.
        var land = wa - seaward * V(LandingInland);
        var rest = wa - seaward * V(RestInland);

        int lx = (int)MathF.Floor(land.X), lz = (int)MathF.Floor(land.Y);
        if (g.NaturalHeight(lx, lz) > 97 || g.NaturalBiome(lx, lz) != Biome.Beach) return No("no sand to come down on");

        int rx = (int)MathF.Floor(rest.X), rz = (int)MathF.Floor(rest.Y);
        if (rules.Clear && (g.NaturalHeight(rx, rz) > 97 || g.NaturalBiome(rx, rz) != Biome.Beach))
            return No("no sand to rest on");

        // Clear tiers pad the tree-free box by the full rest depth; others pad it by only six
        // metres.
        int depth = V(rules.Clear ? RestInland : 6f);

        // The square around landing and rest that must be free of trees.
        var box = new RectI((int)MathF.Min(land.X, rest.X) - depth, (int)MathF.Min(land.Y, rest.Y) - depth,
                            (int)MathF.Max(land.X, rest.X) + depth, (int)MathF.Max(land.Y, rest.Y) + depth);

        if (g.HasTrees(box)) return No("trees");

        // Ground a village has reserved is left alone.
        var rivers = g.RiversIfReady();
        if (rivers != null)
            foreach (var spot in new[] { land, rest })
                if (rivers.KeepOutAt((int)spot.X, (int)spot.Y).HasValue) return No("a village's ground");

        if (rules.Clear)
            foreach (var spot in new[] { land, rest, wa - seaward * V(15f) })
            {
                int sx = (int)MathF.Floor(spot.X), sz = (int)MathF.Floor(spot.Y);
                // Where the planned height differs from the natural height, something has been
                // placed there, so the spot is turned down.
                if (g.GetHeight(sx, sz) != g.NaturalHeight(sx, sz)) return No("something planned there");
            }

        // The caller passes the water point, not the centre square, so landing and rest are
        // measured from the edge.
        return Site(g, land, rest, wa, seaward, beach: true, tier: rules.Tier);
    }

    /// <summary>True for the grassland-family biomes the tier rules accept behind the site.</summary>
    private static bool Grassy(Biome biome)
    {
        return biome is Biome.Plains or Biome.Forest or Biome.Hollows
            || biome.ToString() is "Savanna" or "Meadow" or "Grassland" or "Jungle" or "WickedPlains";
    }

    public static int Scan(int first, int count, TextWriter log)
    {
        var biomes = new BiomeDatabase(Paths.Biomes);
        biomes.Load();
        BiomeRules.Adopt(biomes);

        var rings = new RingDatabase(Paths.Rings);
        rings.Load();
        WorldRings.Adopt(rings);

        var bearing = new Vector2(-0.936f, -0.352f);
        // The extra last slot counts seeds with no shore.
        var turns = new int[Tiers.Length + 1];

        for (int seed = first; seed < first + count; seed++)
        {
            var sw = Stopwatch.StartNew();
            var g = new TerrainGenerator(seed);

            g.PrepareRivers();
            while (!g.RiversReady) Thread.Sleep(20);

            double saw = sw.Elapsed.TotalSeconds;
            // Tally is static and set for one seed at a time, so concurrent searches would mix
            // their counts.
            Tally = new();
            LandfallSite? site = Find(g, bearing);
            string why = string.Join(", ", Tally.OrderByDescending(t => t.Value).Take(5).Select(t => $"{t.Value} {t.Key}"));
            Tally = null;

            if (site is null) { turns[^1]++; log.WriteLine($"seed {seed,6}: rivers {saw:F1} s, search {sw.Elapsed.TotalSeconds - saw:F1} s | NO SHORE | {why}"); continue; }

            turns[site.Tier]++;
            var from = new Vector2(site.Landing.X, site.Landing.Z);
            // Landing distance from origin in voxels, halved to metres.
            float metres = from.Length() * 0.5f;
            // Samples the biome 40 voxels inland of the resting spot for the log line.
            var behind = g.NaturalBiome((int)(site.Rest.X - site.Seaward.X * 40), (int)(site.Rest.Z - site.Seaward.Z * 40));

            log.WriteLine(
                $"seed {seed,6}: rivers {saw:F1} s, search {sw.Elapsed.TotalSeconds - saw:F1} s | tier {site.Tier}, {metres:F0} m out, " +
                $"sea {MathF.Atan2(site.Seaward.Z, site.Seaward.X):F2} rad, {behind} behind | turned down: {why}");
        }

        log.WriteLine("by tier: " + string.Join(", ", turns.Select((n, i) => i < Tiers.Length ? $"{i}: {n}" : $"none: {n}")));
        return 0;
    }

    public static LandfallSite? AtRoad(VoxelWorld world)
    {
        var spawn = world.FindSpawn();
        var seaward = new Vector2(1, 0);
        var center = new Vector2(spawn.X, spawn.Z);
        var rest = center + seaward * V(RestInland);
        // Road sites use the tier index past the last tier, and seaward is fixed to +X.
        return Site(world.Generator, rest - seaward * V(LandingInland), center, rest, seaward, beach: false, tier: Tiers.Length);
    }

    /// <summary>
    /// Assembles the site from the landing, the resting spot and the water's edge the caller has already checked.
    /// </summary>
    private static LandfallSite Site(TerrainGenerator g, Vector2 landing, Vector2 rest, Vector2 water, Vector2 d, bool beach, int tier)
    {
        // Top is the first voxel above natural ground.
        float Top(Vector2 p) => g.NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)) + 1;

        var front = water + d * V(FunnelOffshore);

        var a = new Vector3(landing.X, Top(landing), landing.Y);
        var r = new Vector3(rest.X, Top(rest), rest.Y);

        // Beach sites pin the funnel point at height 93; road sites use ground height plus one.
        var b = new Vector3(front.X, beach ? 93f : Top(front), front.Y);

        // The hover point is the midpoint of landing and rest.
        var c = (a + r) * 0.5f + new Vector3(0, WorldScale.ToVoxels(3f), 0);                         // the balloon floats three metres up, between landing and rest

        return new LandfallSite(a, r, new Vector3(d.X, 0, d.Y), b, c, beach, tier);
    }

    private static Vector2 Rotate(Vector2 v, float radians)
    {
        float c = MathF.Cos(radians), s = MathF.Sin(radians);
        return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>The bars one tier of the search holds a site to.</summary>
    internal sealed record Rules(int Tier, float ReachMetres, bool Moonward, bool PlainsOnly, bool Clear, float SeaMetres, float DryMetres, int RiseVoxels, bool LakesDo);
}

public sealed class LeatherStoneRun
{
    public int BalloonFrom { get; set; } = 4;

    public (int x, int z, string biome)? Town { get; set; }

    public (int x, int z, string biome)? SmithTown { get; set; }

    public Belnozo.Entities.Villager? Smith { get; set; }
    public Belnozo.Entities.Villager? Armorer { get; set; }

    public bool Offered { get; set; }

    public LeatherTalk Talk { get; set; }

    public float Unanswered { get; set; }

    public bool OnTheBalloon { get; set; }

    public bool Teaches { get; set; }

    public System.Numerics.Vector3? Balloon { get; set; }

    public bool TravelTaught { get; set; }

    public bool DemoDue { get; set; }

    public bool DemoShown { get; set; }
}
