/*
 * Estimates how far from a settlement's centre its works can reach, over every layout the site
 * might pick. RHard takes the largest of the site radius and six per-feature reaches, each walked
 * over the layouts from Choosable. KeepOutFor adds a road-width margin and caps the result at
 * MaxKeepOut.
 */
namespace Belnozo.World.Features;

public static class VillageFootprint
{
    public const float MaxKeepOut = 363f;
    public const float WMax = 21f;

    internal static List<SettlementLayout> Choosable(IReadOnlyList<SettlementLayout> pinned = null)
    {
        // An empty layout set yields a single null entry. Every reach function then still runs
        // once, with null standing for "no layout": RGround builds a plain radius rim and RStation
        // falls back to the site radius.
        var all = pinned ?? SettlementLayouts.All;
        if (all.Count == 0) return [null];
        // Layouts with positive Chance are preferred. Only when none has one are all of them kept.
        var weighted = all.Any(l => l.Chance > 0) ? all.Where(l => l.Chance > 0).ToList() : all.ToList();
        return weighted.Count == 0 ? [null] : weighted;
    }

    public static float KeepOutMargin => 2f * RoadSource.MaxCrossSection;

    public static float KeepOutFor(in SettlementSite site, IReadOnlyList<SettlementLayout> pinned = null)
        => MathF.Min(RHard(site, pinned) + KeepOutMargin, MaxKeepOut);

    public static float RHard(in SettlementSite site, IReadOnlyList<SettlementLayout> pinned = null)
    {
        var layouts = Choosable(pinned);
        var r = (float)site.Radius;
        r = MathF.Max(r, RGround(site, layouts));
        r = MathF.Max(r, RWall(layouts));
        r = MathF.Max(r, RStreet(layouts));
        r = MathF.Max(r, RPlots(layouts));
        r = MathF.Max(r, RStation(site, layouts));
        r = MathF.Max(r, RHall(layouts));
        return r;
    }

    /// <summary>
    /// Casting before multiplying keeps large offsets from overflowing int.
    /// </summary>
    private static float Dist(int x, int z) => MathF.Sqrt((float)x * x + (float)z * z);

    /// <summary>
    /// Mirrors the ground shaping: 6 + 8 equals SkirtMin + SkirtRange, and the final 30 equals
    /// TaperBand. Example: rim max 40 gives 54; a building at (30,40) with a 12×16 footprint
    /// reaches 50 + 10 + 8 = 68; the result is 68 + 30 = 98.
    /// </summary>
    private static float RGround(in SettlementSite site, List<SettlementLayout> layouts)
    {
        float r = 0f;
        foreach (var l in layouts)
        {
            float rim = site.Radius;
            foreach (var range in VillageGroundFeature.BuildRim(site, l)) rim = MathF.Max(rim, range);
            r = MathF.Max(r, rim + 6 + 8);

            if (l == null) continue;
            foreach (var b in l.Buildings)
            {
                var reach = Dist(b.X, b.Z) + HalfDiagonalOf(b.Structure) + 8;
                r = MathF.Max(r, reach);
            }
        }
        return r + 30f;
    }

    private static float HalfDiagonalOf(string structure)
    {
        var def = StructureLibrary.Find(structure);
        // A structure with no definition adds nothing here.
        return def != null ? 0.5f * MathF.Sqrt((float)def.SizeX * def.SizeX + (float)def.SizeZ * def.SizeZ) : 0f;
    }

    private static float RWall(List<SettlementLayout> layouts)
    {
        float r = 0f;
        bool any = false;
        foreach (var l in layouts)
        {
            if (l == null) continue;
            foreach (var c in l.Walls)
            {
                any = true;
                r = MathF.Max(r, Dist(c.X, c.Z) + 0f);
            }
        }
        // Returns 0 when no layout has walls, so that an empty wall list does not add the 8.
        return any ? r + 8f : 0f;
    }

    private static float RPlots(List<SettlementLayout> layouts)
    {
        float r = 0f;
        foreach (var l in layouts)
        {
            if (l == null) continue;
            foreach (var c in l.Plots)
                r = MathF.Max(r, Dist(c.X, c.Z) + 2f);
        }
        return r;
    }

    private static float RStreet(List<SettlementLayout> layouts)
    {
        float r = 0f;
        bool any = false;
        foreach (var l in layouts)
        {
            if (l == null) continue;
            foreach (var c in l.Roads)
            {
                any = true;
                r = MathF.Max(r, Dist(c.X, c.Z));
            }
        }
        return any ? r + 3f : 0f;
    }

    private static float RStation(in SettlementSite site, List<SettlementLayout> layouts)
    {
        float r = 0f;
        foreach (var l in layouts)
        {
            // A layout with no station, or a null layout, falls back to a ring at the site radius
            // plus 22.
            var ring = l?.BalloonStation is { } s ? Dist(s.X, s.Z) + 8f : site.Radius + 14 + 8f;
            r = MathF.Max(r, ring);
        }
        return r;
    }

    private static float RHall(List<SettlementLayout> layouts)
    {
        // Town halls use a fixed half-extent rather than their definition's size.
        var half = 22f * MathF.Sqrt(2f);
        float r = 0f;
        foreach (var l in layouts)
        {
            if (l == null) continue;
            foreach (var b in l.Buildings)
            {
                if (!string.Equals(b.Structure, "town_hall", StringComparison.OrdinalIgnoreCase)) continue;
                r = MathF.Max(r, Dist(b.X, b.Z) + half + 8f);
            }
        }
        return r;
    }
}
