/*
 * Reshapes terrain columns so a settlement sits on level ground. Columns on the plaza and
 * on-square plots are set to the site's ground height. Inside a per-angle rim the ground eases
 * toward natural height clamped to ±2. Beyond the rim it tapers to natural height over TaperBand,
 * and where natural ground lies well above or below, a noisy cliff skirt forms instead. Rim tables
 * are cached by site key, and on-square plots by site key plus the edit key from VillageEdits.
 * ShapeColumn applies HeightAt within the envelope.
 */
using System.Collections.Concurrent;

namespace Belnozo.World.Features;

public sealed class VillageGroundFeature : WorldFeature, Belnozo.World.Farlands.IIslandFeature
{
    /// <summary>
    /// Rims are always built from the base layout, so edits never change them. Squares come from
    /// the effective layout, hence the extra edit key.
    /// </summary>
    private static readonly ConcurrentDictionary<(int, int, int, int, string), float[]> RimCache = new();

    private static readonly ConcurrentDictionary<(int, int, int, int, string, ulong), RectI[]> SquareCache = new();

    public const int SkirtMin = 6;
    public const int SkirtRange = 8;
    public const int TaperBand = 30;
    public const int CliffGap = 8;
    private const int CliffThreshold = 3;
    private const int RimBins = 64;

    private readonly SettlementSite _site;
    private readonly ITerrainSampler _terrain;
    private readonly RectI _bounds;

    public VillageGroundFeature(SettlementSite site, ITerrainSampler terrain)
    {
        _site = site;
        _terrain = terrain;
        _bounds = EnvelopeOf(site);
    }

    /// <summary>
    /// Pads the farthest rim reach by the skirt and taper widths. Example: radius 40 with rim max
    /// 52.7 gives pad 52 + 6 + 8 + 30 = 96.
    /// </summary>
    internal static RectI EnvelopeOf(in SettlementSite site)
    {
        float reach = site.Radius;
        foreach (var r in RimOf(site)) reach = MathF.Max(reach, r);
        var pad = (int)reach + SkirtMin + SkirtRange + TaperBand;
        return new RectI(site.X - pad, site.Z - pad, site.X + pad, site.Z + pad);
    }
    public override string Name => "Village ground";
    public override RectI Bounds => _bounds;

    private static (int, int, int, int, string) Key(in SettlementSite site)
        => (site.X, site.Z, site.Radius, site.GroundY, site.Layout ?? site.Drawn);

    public static float MaxRim(in SettlementSite site)
    {
        var reach = (float)site.Radius;
        foreach (var r in RimOf(site)) reach = MathF.Max(reach, r);
        return reach + SkirtMin + SkirtRange;
    }

    public static void ForgetRims()
    {
        RimCache.Clear();
        SquareCache.Clear();
    }

    internal static float[] RimTableOf(in SettlementSite site) => RimOf(site);

    private static float[] RimOf(in SettlementSite site)
    {
        var key = Key(site);
        // Two threads may both miss and build. The later assignment wins with an equal table.
        if (RimCache.TryGetValue(key, out var hit)) return hit;
        var made = BuildRim(site, SettlementLayouts.BaseLayoutOf(site));
        RimCache[key] = made;
        return made;
    }

    private static RectI[] SquareOf(in SettlementSite site)
    {
        var (x, z, radius, groundY, layout) = Key(site);
        var key = (x, z, radius, groundY, layout, VillageEdits.KeyOf(site));
        if (SquareCache.TryGetValue(key, out var hit)) return hit;
        var made = BuildSquare(site, SettlementLayouts.LayoutOf(site));
        SquareCache[key] = made;
        return made;
    }

    internal static void ForgetSquaresOf(int x, int z)
    {
        foreach (var key in SquareCache.Keys)
            if (key.Item1 == x && key.Item2 == z)
                SquareCache.TryRemove(key, out _);
    }

    internal static RectI[] BuildSquare(in SettlementSite site, SettlementLayout layout)
    {
        if (layout == null) return [];
        var radius = SettlementSites.PlazaRadiusFor(site);
        var squares = new List<RectI>();
        foreach (var b in layout.Buildings)
        {
            var def = StructureLibrary.Find(b.Structure);
            if (def == null) continue;
            var plot = SettlementSource.PlotOf(site.X + b.X, site.Z + b.Z, b.Rotation, def.SizeX, def.SizeZ);
            // Plots that lie on the square are flattened to ground height in HeightAt, just like
            // the plaza.
            if (SettlementSource.OnSquare(plot, site.X, site.Z, radius)) squares.Add(plot);
        }
        return squares.ToArray();
    }

    /// <summary>
    /// A table of 64 angle bins, each holding the ground radius in that direction. Cliff points at
    /// least 4 from the centre replace the default with the farthest cliff distance, which may be
    /// smaller than the radius. Buildings then push bins outward.
    /// </summary>
    public static float[] BuildRim(in SettlementSite site, SettlementLayout layout)
    {
        var table = new float[RimBins];
        for (var i = 0; i < RimBins; i++) table[i] = site.Radius;
        if (layout != null)
        {
            var climbed = new float[RimBins];
            foreach (var c in layout.Cliffs)
            {
                var reach = MathF.Sqrt((float)c.X * c.X + (float)c.Z * c.Z);
                if (reach < 4f) continue;
                var bin = BinOf(c.X, c.Z);
                climbed[bin] = MathF.Max(climbed[bin], reach);
            }
            for (var i = 0; i < RimBins; i++) if (climbed[i] > 0) table[i] = climbed[i];

            foreach (var b in layout.Buildings)
            {
                var reach = MathF.Sqrt((float)b.X * b.X + (float)b.Z * b.Z);
                if (reach < 4f) continue;
                var need = reach + HalfSpanOf(b.Structure) + CliffGap;
                // Angular half-width in bins. Example: reach 30, half-span 10, CliffGap 8 gives
                // (18/30) rad × 64/2π ≈ 6.1, rounded up to 7, so bins ±7 get need 48.
                var span = Math.Max(1, (int)MathF.Ceiling(
                    (HalfSpanOf(b.Structure) + CliffGap) / MathF.Max(CliffGap, reach) * RimBins / (2f * MathF.PI)));
                var bin = BinOf(b.X, b.Z);
                for (var d = -span; d <= span; d++)
                {
                    // Double modulo keeps negative offsets in 0..63.
                    var i = ((bin + d) % RimBins + RimBins) % RimBins;
                    table[i] = MathF.Max(table[i], need);
                }
            }
        }
        // Two circular [1,2,1]/4 smoothing passes. Cloning first means each pass reads only the
        // previous pass's values.
        for (var pass = 0; pass < 2; pass++)
        {
            var src = (float[])table.Clone();
            for (var i = 0; i < RimBins; i++)
                table[i] = (src[(i + RimBins - 1) % RimBins] + src[i] * 2f + src[(i + 1) % RimBins]) * 0.25f;
        }
        return table;
    }

    private static int BinOf(float dx, float dz)
    {
        var a = MathF.Atan2(dz, dx) + MathF.PI;
        // Atan2 plus π gives 0..2π; the clamp folds exactly 2π (64) back to 63.
        return Math.Clamp((int)(a / (2f * MathF.PI) * RimBins), 0, RimBins - 1);
    }

    private static float HalfSpanOf(string structure)
    {
        var def = StructureLibrary.Find(structure);
        if (def == null) return 8f;
        return 0.5f * MathF.Sqrt((float)def.SizeX * def.SizeX + (float)def.SizeZ * def.SizeZ);
    }

    private static float OutsideOf(in RectI plot, int wx, int wz)
    {
        float ex = MathF.Max(0f, MathF.Max(plot.MinX - wx, wx - plot.MaxX));
        float ez = MathF.Max(0f, MathF.Max(plot.MinZ - wz, wz - plot.MaxZ));
        return MathF.Sqrt(ex * ex + ez * ez);
    }

    public static float RimToward(in SettlementSite site, float dx, float dz)
        => RimAt(RimOf(site), dx, dz);

    internal static float CliffFootToward(in SettlementSite site, float dx, float dz)
        => RimToward(site, dx, dz) + SkirtMin + SkirtRange;

    internal static bool InsideRim(in SettlementSite site, RectI area) => InsideRim(site, RimOf(site), area);

    /// <summary>
    /// Tests only the cells on the area's border against the rim.
    /// </summary>
    internal static bool InsideRim(in SettlementSite site, float[] rim, RectI area)
    {
        var cx = site.X;
        var cz = site.Z;
        for (var x = area.MinX; x <= area.MaxX; x++)
            if (!OnOrInside(rim, cx, cz, x, area.MinZ) || !OnOrInside(rim, cx, cz, x, area.MaxZ)) return false;
        for (var z = area.MinZ; z <= area.MaxZ; z++)
            if (!OnOrInside(rim, cx, cz, area.MinX, z) || !OnOrInside(rim, cx, cz, area.MaxX, z)) return false;
        return true;
    }

    private static bool OnOrInside(float[] rim, int siteX, int siteZ, int wx, int wz)
    {
        float dx = wx - siteX;
        float dz = wz - siteZ;
        return MathF.Sqrt(dx * dx + dz * dz) <= RimAt(rim, dx, dz);
    }

    public static float RimAt(float[] rim, float dx, float dz)
    {
        var a = MathF.Atan2(dz, dx) + MathF.PI;
        var f = a / (2f * MathF.PI) * RimBins;
        // At exactly 2π, f is 64 and the modulo wraps it to bin 0. Between bins the rim is
        // interpolated linearly.
        var i0 = (int)MathF.Floor(f) % RimBins;
        var i1 = (i0 + 1) % RimBins;
        var t = f - MathF.Floor(f);
        return float.Lerp(rim[i0], rim[i1], t);
    }

    public static int HeightAt(ITerrainSampler terrain, in SettlementSite site, int wx, int wz)
        => HeightAt(terrain, site, wx, wz, false);

    public static int HeightAt(ITerrainSampler terrain, in SettlementSite site, int wx, int wz, bool ramp)
        => HeightAt(terrain, site, RimOf(site), wx, wz, ramp, SquareOf(site));

    internal static int HeightAt(
        ITerrainSampler terrain, in SettlementSite site, float[] rim, int wx, int wz, bool ramp, RectI[] square = null)
    {
        var raw = PlazaFeature.SmoothedNaturalUnrounded(terrain, wx, wz);
        var natural = (int)MathF.Floor(raw + 0.5f);
        // cap keeps the unrounded natural height within ±2 of the ground height.
        var groundY = SettlementSource.ClampHeight(natural, site.GroundY, 2);
        var cap = Math.Clamp(raw, site.GroundY - 2, site.GroundY + 2);

        float dx = wx - site.X;
        float dz = wz - site.Z;
        var dist = MathF.Sqrt(dx * dx + dz * dz);
        // Distance past the plaza edge, shortened to the distance outside the nearest on-square
        // plot. Zero or less means flat ground.
        var along = dist - SettlementSites.PlazaRadiusFor(site);
        if (square != null)
            foreach (var plot in square)
            {
                if (along <= 0) break;
                along = MathF.Min(along, OutsideOf(plot, wx, wz));
            }
        if (along <= 0f) return site.GroundY;

        var r = RimAt(rim, dx, dz);
        if (dist <= r)
        {
            // Smoothstep over 8 blocks. Example: along 4 gives w 0.5, halfway between the ground
            // height and cap.
            var w = MathF.Min(1f, along / 8f);
            w = w * w * (3f - 2f * w);
            return (int)MathF.Round(float.Lerp(site.GroundY, cap, w));
        }
        var u = MathF.Min(1f, (dist - r) / TaperBand);
        u = u * u * (3f - 2f * u);
        var taper = float.Lerp(cap, raw, u);

        if (ramp) return (int)MathF.Round(taper);
        // drop is how far natural terrain lies beyond the ±2 band. Up to 3 it keeps the taper,
        // from 4 it forms a cliff, and between them it blends. Example: ground height 64 and raw
        // 70.4 give cap 66 and drop 4.4, a cliff.
        var drop = MathF.Abs(raw - cap);
        if (drop <= CliffThreshold) return (int)MathF.Round(taper);

        // Skirt width is 6 plus noise scaled by 8. Inside it the cliff keeps the clamped ground
        // height, and beyond it natural height.
        var skirt = SkirtMin + SmoothNoise(wx, wz) * SkirtRange;
        var cliff = dist <= r + skirt ? groundY : natural;
        if (drop >= CliffThreshold + 1) return cliff;
        var blend = drop - CliffThreshold;
        blend = blend * blend * (3f - 2f * blend);
        return (int)MathF.Round(float.Lerp(taper, cliff, blend));
    }

    /// <summary>
    /// Value noise on an 8-block lattice, with smoothstep weights between the four hashed corners.
    /// </summary>
    private static float SmoothNoise(int wx, int wz)
    {
        var x0 = (int)MathF.Floor(wx / 8f);
        var z0 = (int)MathF.Floor(wz / 8f);
        var tx = wx / 8f - x0;
        var tz = wz / 8f - z0;
        tx = tx * tx * (3f - 2f * tx);
        tz = tz * tz * (3f - 2f * tz);
        var a = Noise.Hash2(x0, z0, 0x51F7);
        var b = Noise.Hash2(x0 + 1, z0, 0x51F7);
        var c = Noise.Hash2(x0, z0 + 1, 0x51F7);
        var d = Noise.Hash2(x0 + 1, z0 + 1, 0x51F7);
        return float.Lerp(float.Lerp(a, b, tx), float.Lerp(c, d, tx), tz);
    }

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz)) return false;
        // Skips columns already claimed, rivers, and columns at or below sea level. A changed
        // height is kept at least one above sea level.
        if (shape.Claimed || shape.River) return false;
        if (shape.Height <= _terrain.SeaLevel) return false;
        var h = HeightAt(_terrain, _site, wx, wz);
        if (h == shape.Height) return false;
        shape.Height = Math.Max(h, _terrain.SeaLevel + 1);
        return true;
    }
}
