using System;
using System.Collections.Generic;

namespace Belnozo.World.Farlands;

/// <summary>
/// The island family: the floating-island bodies of the Farlands. Picks one island for a cell, builds its
/// authored <see cref="IslandRecord"/>, and evaluates the body's signed distance, deck height and keel on demand.
/// </summary>
public sealed class IslandBody
{
    private readonly int _fs;
    private readonly Noise _shape;
    private readonly Noise _roll;
    private readonly Noise _keel;
    private readonly Noise _ridge;
    private readonly Noise _sky;
    private readonly Noise _region;

    // The strata height field this body was built against; may be null.
    public FarlandsHeight Strata { get; }

    // Fault-injection seam (mutation testing). <see cref="FarFault.None"/> is the shipped configuration.
    private readonly FarFault _fault;

    public IslandBody(int seed, FarlandsHeight strata = null) : this(seed, strata, FarFault.None) { }

    internal IslandBody(int seed, FarlandsHeight strata, FarFault fault)
    {
        _fault = fault;
        Strata = strata;
        _fs = FarlandsRules.FarSeed(seed);
        _shape = new Noise(_fs + 50);
        _roll = new Noise(_fs + 51);
        _keel = new Noise(_fs + 52);
        _ridge = new Noise(_fs + 53);
        _sky = new Noise(_fs + 54);
        _region = new Noise(_fs + 55);
    }

    /// <summary>The derived Farlands seed.</summary>
    internal int FarSeed => _fs;

    public IslandSpec WildSpec(int cellX, int cellZ)
    {
        // The circle radius runs from 24 to 60 for draws in 0..1.
        var circle = 24 + 36 * Draw(70, cellX, cellZ, 0);
        // One draw decides whether the island is dressed at all, and which style.
        var d = Draw(70, cellX, cellZ, 1);
        // The one draw splits as Grove below 0.25, Rocky up to 0.35, Meadow up to 0.45, and no
        // style above that.
        var style = d < 0.25f ? IslandStyle.Grove : d < 0.35f ? IslandStyle.Rocky
            : d < 0.45f ? IslandStyle.Meadow : IslandStyle.None;
        return IslandSpec.Circle(circle, 16, style, IslandBand.Any, IslandDepth.Any, true, 1, false);
    }

    private float Draw(int salt, int cellX, int cellZ, int a, int b = 0) =>
        Noise.Hash2(cellX * 131 + a, cellZ * 131 + b, _fs + salt);

    /// <summary>
    /// The low-frequency field that decides how many islands a region can sustain.
    /// </summary>
    public float Region(int wx, int wz) =>
        _region.Fbm2(wx / 3000f, wz / 3000f, 2, 2.0f, 0.5f);

    /// <summary>
    /// Per-cell probability that an island is standing in its cell, capped at one half.
    /// </summary>
    public float PresentChance(int wx, int wz)
    {
        var p = 0.1f + 0.34f * FarMath.Smooth(-0.1f, 0.35f, Region(wx, wz));
        return p > 0.5f ? 0.5f : p;
    }

    /// <summary>
    /// The 0–1 altitude field that places an island between its band's floor and ceiling: smooth, large-scale
    /// noise, so a region of islands tends to share an altitude.
    /// </summary>
    public float SkyField(int wx, int wz)
    {
        var n = _sky.Fbm2(wx / 5000f, wz / 5000f, 2, 2.0f, 0.5f) * 2.2f;
        // Scaling by 2.2 before clamping widens the field, so large areas sit at the band floor or
        // ceiling.
        if (n < -1) n = -1;
        if (n > 1) n = 1;
        return 0.5f + 0.5f * n;
    }

    /// <summary>
    /// The island's deck height: its band picks a floor and a ceiling, its altitude field picks where it lies
    /// between them, a small per-cell offset is added, and the whole is pulled onto an 8-block grid.
    /// </summary>
    public int PadHeight(int cellX, int cellZ, int cx, int cz, IslandBand band)
    {
        float floor, ceiling;
        switch (band)
        {
            case IslandBand.Low: floor = 128; break;
            case IslandBand.Mid: floor = 200; break;
            case IslandBand.High: floor = 272; break;
            default: floor = 128; break;
        }
        switch (band)
        {
            case IslandBand.Low: ceiling = 200; break;
            case IslandBand.Mid: ceiling = 272; break;
            case IslandBand.High: ceiling = 336; break;
            default: ceiling = 336; break;
        }
        var th = floor + (ceiling - floor) * SkyField(cx, cz);
        // The per-cell offset is at most ±16 blocks for draws in 0..1.
        var j = (Draw(68, cellX, cellZ, 0) - 0.5f) * 2 * 16;
        // This rounds to the nearest multiple of 8. For example, a 128–200 band at field 0.5 gives
        // 164, and an offset of +5 gives 169, which rounds to 168.
        var y = MathF.Floor((th + j) / 8f + 0.5f) * 8f;
        // The clamp keeps the offset and rounding from leaving the band.
        return (int)(y < floor ? floor : y > ceiling ? ceiling : y);
    }

    /// <summary>
    /// The position (0–1) of a direction around a diamond, measured without trigonometry.
    /// </summary>
    public static float Diamond(float x, float z)
    {
        float ax = MathF.Abs(x), az = MathF.Abs(z);
        float d = ax + az;
        // The origin has no direction. It returns 0 rather than dividing by zero.
        if (d == 0) return 0f;
        float t = z / d;
        // The position runs counter-clockwise from +x and stays below 1. For example (1,0)→0,
        // (0,1)→0.25, (-1,0)→0.5 and (0,-1)→0.75.
        float u = (x >= 0 ? (z >= 0 ? t : 4 + t) : 2 - t) * 0.25f;
        return u;
    }

    /// <summary>
    /// The 32-node hull table interpolated linearly between adjacent nodes in diamond coordinates.
    /// </summary>
    internal static float HullAt(float[] nodes, float x, float z)
    {
        float span = Diamond(x, z) * 32f;
        int i = (int)MathF.Floor(span);
        float f = span - i;
        // The mask wraps node 31 back to node 0, closing the hull loop. It also keeps the index in
        // range if span rounds up to 32.
        return nodes[i & 31] * (1 - f) + nodes[(i + 1) & 31] * f;
    }

    /// <summary>
    /// The node table: each node is the larger of the hull value and its predecessor.
    /// </summary>
    internal static float[] Nodes(IslandSpec spec)
    {
        var h = spec.Hull;
        var a = new float[32];
        // (i - 1) & 31 wraps to 31 when i is 0, so node 0 compares against the last hull value.
        for (int i = 0; i < 32; i++) a[i] = MathF.Max(h[(i - 1) & 31], h[i]);
        return a;
    }

    /// <summary>The polynomial soft minimum — at most <c>k/4</c> below the true minimum, equal to it where the inputs differ by <c>k</c> or more.</summary>
    private static float Smin(float a, float b, float k)
    {
        var v = k - MathF.Abs(a - b);
        if (v < 0) v = 0;
        v /= k;
        // For example, with a = b = 0 and k = 20 the result is -5, the full k/4 dip. Where a and b
        // are 20 apart, v is 0 and the plain minimum comes back.
        return (a < b ? a : b) - v * v * k * 0.25f;
    }

    /// <summary>
    /// An approximate signed distance to one lobe's ellipse, negative inside.
    /// </summary>
    private static float Ellipse(in IslandLobe l, float u, float v)
    {
        var dx = u - l.Cu;
        var dz = v - l.Cv;
        var p = dx * l.Cos + dz * l.Sin;
        var q = -dx * l.Sin + dz * l.Cos;
        var g = (p * p) * l.InvA2 + (q * q) * l.InvB2;
        var ga = (p * p) * l.InvA4 + (q * q) * l.InvB4;
        // At the lobe centre the gradient term vanishes. The depth is taken as the smaller
        // semi-axis instead of dividing by zero.
        if (ga < 1e-12f) return -MathF.Min(l.A, l.B);
        var root = MathF.Sqrt(g);
        return (g - root) / MathF.Sqrt(ga);
    }

    /// <summary>
    /// The plan-view signed distance of the body at a body-local offset, negative inside. Also writes the radius,
    /// the padded hull radius and the rotated body coordinates of the point.
    /// </summary>
    internal float Sdf(IslandRecord r, float dx, float dz, out float rho, out float rpad, out float u, out float v)
    {
        rho = MathF.Sqrt(dx * dx + dz * dz);
        var pm = (_fault & FarFault.IslandNoPad) != 0 ? 0f : r.PadMargin;
        var skirt = (_fault & FarFault.IslandNoPad) != 0 ? 0f : 36f;
        rpad = HullAt(r.HullNodes, dx, dz) + pm;
        u = dx * r.CosPhi + dz * r.SinPhi;
        v = -dx * r.SinPhi + dz * r.CosPhi;
        // The padded hull is extended by a 36-block skirt before the lobes are blended in. The
        // fault flag removes both.
        var dLocal = rho - (rpad + skirt);
        var s = dLocal;
        var lobes = r.Lobes;
        for (int i = 0; i < lobes.Length; i++) s = Smin(s, Ellipse(in lobes[i], u, v), r.Blend);
        var bays = r.Bays;
        for (int i = 0; i < bays.Length; i++)
        {
            ref readonly var b = ref bays[i];
            var hole = MathF.Sqrt((u - b.Cu) * (u - b.Cu) + (v - b.Cv) * (v - b.Cv)) - b.R;
            // Taking the larger of the hole and -dLocal keeps a bay from cutting past the skirt
            // edge.
            var nd = hole > -dLocal ? hole : -dLocal;        // carve through the plate-and-skirt extension too
            // Taking the larger of s and -nd subtracts the bay from the body.
            s = s > -nd ? s : -nd;
        }

        s += r.Nb * _shape.Fbm2(u / r.NbScale + r.NbOffX, v / r.NbScale + r.NbOffZ, 3, 2.0f, 0.5f);
        // Inside the padded hull the body stays solid, whatever the perturbation did.
        if (dLocal <= 0 && s > -1f && (_fault & FarFault.IslandNoPad) == 0) s = -1f;
        return s;
    }

    private static int RoundDown(float x) => (int)MathF.Floor(x + 0.5f);

    /// <summary>
    /// The surface height over a point inside the body: the pad height, plus rolling relief that fades in over
    /// 40 blocks past the padded hull, less the authored bevel near the edge. <c>s</c> is the depth inside.
    /// </summary>
    private float TopOf(IslandRecord r, float s, float rho, float rpad, float u, float v)
    {
        // w is 1 on the padded hull and falls to 0 forty blocks beyond it. The relief therefore
        // grows outward.
        var w = 1 - FarMath.Smooth(0f, 40f, rho - rpad);
        var raw = r.Roll * _roll.Fbm2(u / r.RollScale + r.RollOffX, v / r.RollScale + r.RollOffZ, 2, 2.0f, 0.5f);
        float relief = 0;
        if (r.Bevel > 0 && s < r.BevelW)        // authored bevel, cut only near the boundary
        {
            // t runs from 1 at the edge (s = 0) to 0 at depth BevelW, so the bevel drops
            // quadratically to nothing inward.
            var t = 1 - s / r.BevelW;
            relief = r.Bevel * t * t;
        }

        return r.PadY + (1 - w) * raw - relief;
    }

    /// <summary>
    /// The tallest of the spike cones placed on a 40-block grid around a point.
    /// </summary>
    private float Spikes(IslandRecord r, float u, float v)
    {
        var ci = (int)MathF.Floor(u / 40f);
        var cj = (int)MathF.Floor(v / 40f);
        float m = 0;
        for (int dj = -1; dj <= 1; dj++)
            for (int di = -1; di <= 1; di++)
            {
                var ai = ci + di;
                var aj = cj + dj;
                var hi = ai + r.SpikeI;
                var hj = aj + r.SpikeJ;
                // The spike grid is offset per island by SpikeI/SpikeJ, so neighbouring islands
                // draw different spikes. Each cell hashes five values from one key.
                if (Noise.Hash2(hi * 5, hj, _fs + 69) >= r.SpikeP) continue;
                var px = (ai + Noise.Hash2(hi * 5 + 1, hj, _fs + 69)) * 40f;
                var pz = (aj + Noise.Hash2(hi * 5 + 2, hj, _fs + 69)) * 40f;
                var hw = 7 + Noise.Hash2(hi * 5 + 3, hj, _fs + 69) * 9;
                var he = 14 + Noise.Hash2(hi * 5 + 4, hj, _fs + 69) * r.SpikeMax;
                var q = MathF.Sqrt((u - px) * (u - px) + (v - pz) * (v - pz));
                // Each spike is a cone with radius 7–16 and height 14 plus up to SpikeMax, for
                // draws in 0..1.
                if (q >= hw) continue;
                var f = he * (1 - q / hw);
                if (f > m) m = f;
            }

        return m;
    }

    /// <summary>
    /// The keel depth under a surface point, shaped by the keel kind and capped so the column keeps at least
    /// 36 blocks above the bottom and at least 5 blocks of keel.
    /// </summary>
    private float KeelOf(IslandRecord r, float s, float u, float v, int top)
    {
        var t = FarMath.Clamp01(s / r.SFull);
        float basis;
        switch (r.Keel)
        {
            case IslandKeel.Cone: basis = t; break;
            // The slab keel reaches full depth 8 blocks inside the edge and starts at 15% of it.
            case IslandKeel.Slab: basis = s >= 8 ? 1 : 0.15f + 0.85f * s / 8f; break;
            case IslandKeel.Ridged:
                var ridge = 1 - MathF.Abs(_keel.Perlin2(u / 90f + r.RidgeOffX, v / 90f + r.RidgeOffZ));
                basis = FarMath.SqrtOf(t * FarMath.SqrtOf(t)) * (0.75f + 0.25f * ridge * ridge);
                break;
            default: basis = FarMath.SqrtOf(t * FarMath.SqrtOf(t)); break;   // Lens: t^(3/4)
        }

        var wobble = _keel.Perlin2(u / 60f + r.RidgeOffX * 0.5f, v / 60f + r.RidgeOffZ * 0.5f);
        var k = r.Hc * basis * (1 + 0.3f * wobble) + 6 * t;
        var spur = 1 - MathF.Abs(_ridge.Perlin2(u / 40f + r.RidgeOffZ, v / 40f + r.RidgeOffX));
        spur *= spur;
        k += (14 + 22 * (spur * spur)) * basis;
        // rim is the room left above the 36-block floor under the deck.
        float rim = top - 36;
        if (rim > 1)
        {
            var budget = k / rim;
            // This is a soft cap of k/√(1+(k/rim)²), always below rim. For example, rim 100 and k
            // 100 give about 70.7.
            k = rim * budget / FarMath.SqrtOf(1 + budget * budget);
        }

        if (r.SpikeP > 0 && basis > 0.25f)
        {
            var spike = Spikes(r, u, v) * basis;
            var room = rim - 2 - k;
            // The added height approaches but never exceeds the remaining room.
            if (spike > 0 && room > 1) k += room * spike / (spike + 0.7f * room);
        }

        if (k > rim - 2) k = rim - 2;
        if (k > rim) k = rim;
        // The 5-block floor is applied last, so it wins over the rim caps when the deck is low.
        if (k < 5) k = 5;
        return k;
    }

    /// <summary>
    /// What the body holds at one world column: its deck, one of its rocks, or the distance to the nearest of them.
    /// </summary>
    internal IslandHit Sample(IslandRecord r, int wx, int wz)
    {
        float dx = wx - r.CentreX;
        float dz = wz - r.CentreZ;
        // 176400 is 420 squared. That is the 330-block limit on body and rock reach plus the
        // 90-block distance band below. A column farther out than that can never be solid or
        // within range, so it skips all the shape work.
        if (dx * dx + dz * dz > 176400f) return IslandHit.None;
        var d = Sdf(r, dx, dz, out var rho, out var rpad, out var u, out var v);
        if (d < 0)
        {
            var s = -d;
            var top = RoundDown(TopOf(r, s, rho, rpad, u, v));
            var kb = top - RoundDown(KeelOf(r, s, u, v, top));
            var patch = (r.Spec.Style & IslandStyle.Rocky) != 0 && rho > rpad
                        && 0.5f + 0.5f * _roll.Perlin2(u / 60f + r.PatchOffX, v / 60f + r.PatchOffZ) > 0.62f;
            // The distance is offset by 40 here and for rocks, so solid and empty results share
            // one scale.
            return new IslandHit(r, true, false, d - 40f, top, kb, patch);
        }

        // Rocks. Distance to the nearest rock's surface; a column inside a rock returns that rock.
        float rock = d;
        for (int i = 0; i < r.Rocks.Length; i++)
        {
            ref readonly var k = ref r.Rocks[i];
            var ddx = dx - k.Du;
            var ddz = dz - k.Dv;
            var q = MathF.Sqrt(ddx * ddx + ddz * ddz);
            if (q - k.Bound > 90f) continue;
            // The rock radius wobbles by up to ±18% with the noise. The Id offset gives each rock
            // its own pattern.
            var span = k.R * (1 + 0.18f * _keel.Perlin2(u / 20f + k.Id * 37f,
                                                        v / 20f));
            if (q < span)
            {
                var surplus = span - q;
                // The rock top is lowered by up to 3 blocks near its edge, flattening to the full
                // height about 0.3·span inward.
                var rt = r.PadY + k.Dy - RoundDown(3 * (1 - FarMath.Smooth(0f, span * 0.3f, surplus)));
                var ts = FarMath.Clamp01(surplus / (span * 0.7f));
                var base_ = k.R * 1.3f * FarMath.SqrtOf(ts * FarMath.SqrtOf(ts)) + 5;
                var up = rt - 36f;
                // The rock base is capped to leave 36 blocks above the floor, then floored at 5.
                // The floor wins on low rocks.
                if (base_ > up) base_ = up;
                if (base_ < 5) base_ = 5;
                return new IslandHit(r, true, true, -surplus - 40f, rt, rt - RoundDown(base_), false);
            }

            // The nearest rock surface is only tracked when no rock contains the column.
            if (q - span < rock) rock = q - span;
        }

        // Past the body the reported distance is never less than rho minus 330. Since every lobe,
        // bay and rock lies within 330 of the centre, this floor stands in for the body when the
        // rock loop found nothing closer.
        var reach = rock > rho - 330f ? rock : rho - 330f;
        // Only distances under 90 are reported, shifted down by 40 like the solid results above.
        // Anything farther counts as out of range.
        return new IslandHit(r, false, false, reach < 90f ? reach - 40f : float.PositiveInfinity, 0, 0, false);
    }

    /// <summary>
    /// The weighted pick of a cell's shape family, adjusted by the spec's style, size and village flag.
    /// </summary>
    private IslandFamily Pick(IslandSpec spec, int cellX, int cellZ)
    {
        Span<float> w = stackalloc float[8];
        w[(int)IslandFamily.Round] = 1;
        w[(int)IslandFamily.Oval] = 1;
        w[(int)IslandFamily.Lobed] = 1.3f;
        w[(int)IslandFamily.Crescent] = 0.8f;
        w[(int)IslandFamily.Peninsula] = 0.8f;
        w[(int)IslandFamily.Table] = 0.6f;
        w[(int)IslandFamily.Twin] = 0.7f;
        w[(int)IslandFamily.Fragmented] = spec.MaxHull >= 120 ? 2.5f : 0;
        var st = spec.Style;
        if ((st & IslandStyle.Grove) != 0) w[(int)IslandFamily.Lobed] *= 3f;
        if ((st & IslandStyle.Rocky) != 0) { w[(int)IslandFamily.Table] *= 3f; w[(int)IslandFamily.Twin] *= 3f; }
        if ((st & IslandStyle.Ruin) != 0) w[(int)IslandFamily.Crescent] *= 4f;
        if ((st & IslandStyle.Meadow) != 0) { w[(int)IslandFamily.Round] *= 2f; w[(int)IslandFamily.Oval] *= 2f; w[(int)IslandFamily.Peninsula] *= 2f; }
        if (spec.MaxHull >= 120) { w[(int)IslandFamily.Twin] = 0; w[(int)IslandFamily.Peninsula] *= 0.5f; }
        // The village weights replace the style and size adjustments above, so this block must
        // stay after them.
        if (spec.Village)
        {
            w[(int)IslandFamily.Round] = 0.1f; w[(int)IslandFamily.Oval] = 1.2f; w[(int)IslandFamily.Lobed] = 2.2f;
            w[(int)IslandFamily.Crescent] = 2f; w[(int)IslandFamily.Peninsula] = 2f; w[(int)IslandFamily.Table] = 0.4f;
            w[(int)IslandFamily.Twin] = 0; w[(int)IslandFamily.Fragmented] = 1;
        }

        var sum = 0f;
        for (int i = 0; i < w.Length; i++) sum += w[i];
        var roll = Draw(64, cellX, cellZ, 0) * sum;
        for (int i = 0; i < w.Length; i++)
        {
            // Each family holds a slice of [0, sum) as wide as its weight. Zero-weight families
            // are never picked.
            if (roll < w[i]) return (IslandFamily)i;
            roll -= w[i];
        }

        // This return is reached only if rounding leaves roll at or above the last slice.
        return IslandFamily.Round;
    }

    /// <summary>
    /// Builds the authored island record for one cell: pick, dress, family parameters and rocks. Deterministic.
    /// </summary>
    public IslandRecord Build(int cellX, int cellZ, int cx, int cz, IslandSpec spec, int padY,
                              IslandFamily? forced = null)
    {
        IslandLobe Lobe(float kx, float kz, float li, float lo, float turns)
        {
            FarMath.Turn(turns, out var ls, out var lx);
            return new IslandLobe(kx, kz, li, lo, ls, lx);
        }

        float ShapeDraw(int i, int j = 0) => Draw(65, cellX, cellZ, i, j);

        var family = forced ?? Pick(spec, cellX, cellZ);
        var r = new IslandRecord(this, cellX, cellZ, cx, cz, spec, family, padY) { Occupant = IslandOccupant.Wild };
        var st = spec.Style;

        FarMath.Turn(Draw(63, cellX, cellZ, 0), out r.CosPhi, out r.SinPhi);
        r.HullNodes = Nodes(spec);
        r.PadMargin = spec.PadMargin;
        // A draw of 0 gives -24 and a draw near 1 gives +24.
        r.StrataLift = (short)((int)(Draw(68, cellX, cellZ, 1) * 49f) - 24);
        r.Blend = 20 + 25 * ShapeDraw(0);
        r.Nb = ((st & IslandStyle.Ruin) != 0 ? 14 : 8) + 8 * ShapeDraw(1) * ((st & IslandStyle.Ruin) != 0 ? 0.25f : 1f);
        r.NbScale = 70 + 80 * ShapeDraw(2);
        r.Roll = 2 + 6 * ShapeDraw(3);
        r.RollScale = 90 + 60 * ShapeDraw(4);
        r.Bevel = 10 * ShapeDraw(5);
        r.BevelW = 16 + 14 * ShapeDraw(6);
        r.NbOffX = 200 * ShapeDraw(7);
        r.NbOffZ = 200 * ShapeDraw(8);
        r.RollOffX = 200 * ShapeDraw(9);
        r.RollOffZ = 200 * ShapeDraw(10);
        r.RidgeOffX = 200 * ShapeDraw(11);
        r.RidgeOffZ = 200 * ShapeDraw(12);
        r.PatchOffX = 200 * ShapeDraw(13);
        r.PatchOffZ = 200 * ShapeDraw(14);
        r.SpikeI = (int)(ShapeDraw(15) * 100000);
        r.SpikeJ = (int)(ShapeDraw(16) * 100000);
        if (r.Bevel < 1) r.Bevel = 0;
        // This runs after the Ruin formula and replaces it. Village islands take 12–28 before the
        // cap.
        if (spec.Village) r.Nb = 12 + 16 * ShapeDraw(1);
        var nbCap = spec.Village ? 28f : 16f;
        // The cap is 28 for villages and 16 otherwise, so noise never swamps the hull.
        if (r.Nb > nbCap) r.Nb = nbCap;

        // The shape-family body: its lobes and bays, keel, stone height, spike draws and satellite count.
        var bound = spec.MaxHull + spec.PadMargin + 36f;
        var lobes = new List<IslandLobe>();
        var bays = new List<IslandBay>();
        var sats = 0;
        float offset = 0;
        r.Hc = 120;
        r.SpikeP = 0.3f;
        r.SpikeMax = 40;
        IslandKeel keel = IslandKeel.Lens;            // the plain body
        switch (family)
        {
            case IslandFamily.Round:
            {
                var R = 130 + 110 * ShapeDraw(20);
                lobes.Add(Lobe(40 * (ShapeDraw(21) - 0.5f), 40 * (ShapeDraw(22) - 0.5f), R,
                    R * (0.92f + 0.08f * ShapeDraw(23)), ShapeDraw(24)));
                keel = ShapeDraw(25) < 0.5f ? IslandKeel.Cone : IslandKeel.Lens;
                r.Hc = 90 + 120 * ShapeDraw(26);
                r.SpikeP = 0.3f + 0.2f * ShapeDraw(27);
                r.SpikeMax = 40 + 30 * ShapeDraw(28);
                sats = 1 + (int)(ShapeDraw(29) * 3);
                break;
            }
            case IslandFamily.Oval:
            {
                var L = spec.Village ? bound * (1.15f + 0.1f * ShapeDraw(20)) : 170 + 70 * ShapeDraw(20);
                lobes.Add(Lobe(50 * (ShapeDraw(21) - 0.5f), 50 * (ShapeDraw(22) - 0.5f), L,
                    spec.Village ? L * (0.6f + 0.12f * ShapeDraw(23)) : L * (0.52f + 0.22f * ShapeDraw(23)), ShapeDraw(24)));
                keel = ShapeDraw(25) < 0.4f ? IslandKeel.Cone : IslandKeel.Lens;
                r.Hc = 80 + 100 * ShapeDraw(26);
                r.SpikeP = 0.3f + 0.2f * ShapeDraw(27);
                r.SpikeMax = 40 + 30 * ShapeDraw(28);
                sats = 1 + (int)(ShapeDraw(29) * 3);
                break;
            }
            case IslandFamily.Lobed:
            {
                var cen = spec.Village;
                var L = cen ? bound * (0.8f + 0.1f * ShapeDraw(20)) : 140 + 70 * ShapeDraw(20);
                lobes.Add(Lobe(40 * (ShapeDraw(21) - 0.5f), 40 * (ShapeDraw(22) - 0.5f), L,
                                           L * (0.7f + 0.25f * ShapeDraw(23)), ShapeDraw(24)));
                var N = 2 + (ShapeDraw(25) > 0.5f ? 1 : 0);
                var @base = ShapeDraw(26);
                for (int i = 0; i < N; i++)
                {
                    var at = Bearing(@base + (i + 0.5f * ShapeDraw(27, i)) / N, out var s);
                    var r0 = L * ((cen ? 0.5f : 0.42f) + 0.25f * ShapeDraw(28, i));
                    var d = L * (cen ? 0.8f : 0.62f) + 25 * ShapeDraw(29, i);
                    lobes.Add(Lobe(at * d, s * d, r0, r0 * (0.75f + 0.2f * ShapeDraw(30, i)), ShapeDraw(31, i)));
                }

                if (ShapeDraw(32) < 0.7f)       // not always a marina
                {
                    var w = (cen ? 55 : 40) + 30 * ShapeDraw(33);
                    var @base2 = Bearing(ShapeDraw(34), out var s);
                    var d = cen ? bound * 0.95f + w * 0.3f : L * 0.9f + w * 0.3f;
                    bays.Add(new IslandBay(@base2 * d, s * d, w));
                }

                keel = IslandKeel.Cone;
                r.Hc = 100 + 60 * ShapeDraw(35);
                r.SpikeP = 0.45f;
                r.SpikeMax = 60;
                sats = 1 + (int)(ShapeDraw(36) * 3.5f);
                break;
            }
            case IslandFamily.Crescent:
            {
                var majA = 200 + 30 * ShapeDraw(20);
                var minA = majA * (0.85f + 0.1f * ShapeDraw(21));
                var ex0 = 90 + 30 * ShapeDraw(22);
                lobes.Add(Lobe(ex0, 25 * (ShapeDraw(23) - 0.5f), majA, minA, 0.1f * ShapeDraw(24)));
                var bm = majA * (0.5f + 0.1f * ShapeDraw(25));
                bays.Add(new IslandBay(ex0 + majA * 0.64f, 20 * (ShapeDraw(26) - 0.5f), bm));
                keel = IslandKeel.Ridged;
                r.Hc = 70 + 40 * ShapeDraw(27);
                r.SpikeP = 0.3f;
                r.SpikeMax = 45;
                sats = 2 + (int)(ShapeDraw(28) * 2.5f);
                break;
            }
            case IslandFamily.Peninsula:
            {
                var majA = 115 + 20 * ShapeDraw(20);
                lobes.Add(Lobe(50 + 20 * ShapeDraw(21), 0,
                    majA, majA * (0.9f + 0.1f * ShapeDraw(22)), 0));
                var arm = 110 + 40 * ShapeDraw(23);
                lobes.Add(Lobe(-arm, 10 * (ShapeDraw(24) - 0.5f),
                    180 + 45 * ShapeDraw(25), 40 + 20 * ShapeDraw(26),
                    0.15f * (ShapeDraw(27) - 0.5f)));
                keel = IslandKeel.Ridged;
                r.Hc = 90 + 40 * ShapeDraw(28);
                r.SpikeP = 0.4f;
                r.SpikeMax = 55;
                sats = 1 + (int)(ShapeDraw(29) * 2.5f);
                break;
            }
            case IslandFamily.Table:
            {
                var R = 215 + 25 * ShapeDraw(20);
                lobes.Add(Lobe(30 * (ShapeDraw(21) - 0.5f), 30 * (ShapeDraw(22) - 0.5f),
                    R, R * (0.88f + 0.1f * ShapeDraw(23)), ShapeDraw(24)));
                r.Bevel = 0;   // a flat top — no bevel
                keel = IslandKeel.Cone;
                r.Hc = 190 + 40 * ShapeDraw(25);
                r.SpikeP = 0.32f;
                r.SpikeMax = 55;
                r.Roll = 4;
                sats = (int)(ShapeDraw(26) * 2);
                break;
            }
            case IslandFamily.Twin:
            {
                var R = 95 + 20 * ShapeDraw(20);
                lobes.Add(Lobe(8 * (ShapeDraw(21) - 0.5f), 8 * (ShapeDraw(22) - 0.5f),
                    R, R * (0.9f + 0.1f * ShapeDraw(23)), ShapeDraw(24)));
                keel = IslandKeel.Cone;
                r.Hc = 110 + 60 * ShapeDraw(25);
                r.SpikeP = 0.5f;
                r.SpikeMax = 70;
                offset = 50 + 25 * ShapeDraw(26);
                sats = 1 + (int)(ShapeDraw(27) * 2);
                break;
            }
            default:   // Fragmented: one or two bays cut into the rim
            {
                var n = 1 + (ShapeDraw(20) > 0.5f ? 1 : 0);
                for (int i = 0; i < n; i++)
                {
                    var w = 50 + 40 * ShapeDraw(21, i);
                    var bx = Bearing(ShapeDraw(22, i) + 0.5f * i, out var s);
                    var d = bound * 0.95f + w * 0.25f;
                    bays.Add(new IslandBay(bx * d, s * d, w));
                }

                keel = IslandKeel.Lens;
                r.Hc = 150 + 30 * ShapeDraw(23); r.SpikeP = 0.28f; r.SpikeMax = 45;
                sats = 2 + (int)(ShapeDraw(24) * 1.5f); offset = 28;
                break;
            }
        }

        // Style overrides of the keel and spikes.
        if ((st & IslandStyle.Grove) != 0 && family != IslandFamily.Table) keel = IslandKeel.Cone;
        if ((st & IslandStyle.Rocky) != 0)
        {
            keel = IslandKeel.Cone;
            r.SpikeP = MathF.Max(r.SpikeP, 0.4f);
            r.SpikeMax += 12;
        }

        if ((st & IslandStyle.Ruin) != 0)
        {
            keel = ShapeDraw(37) < 0.35f ? IslandKeel.Slab : IslandKeel.Ridged;
            sats += 1;
        }

        if ((st & IslandStyle.Meadow) != 0)
        {
            keel = IslandKeel.Lens;
            r.Roll *= 0.6f;                      // flatter, not flat
        }

        // This runs after the Ruin bonus, so specs without satellites get none.
        if (!spec.Satellites) sats = 0;
        r.Keel = keel;

        // sLimit is the lobe reach that, with noise and the blend dip (k/4), still fits inside
        // 330.
        var sLimit = 330 - r.Nb - r.Blend * 0.25f - 2;
        // An oversized hull falls back to the smallest noise and blend to win back room.
        if (bound > sLimit) { r.Nb = 8; r.Blend = 20; sLimit = 330 - r.Nb - r.Blend * 0.25f - 2; }

        if (spec.Micro)
        {
            for (int i = 0; i < lobes.Count; i++) lobes[i] = lobes[i].Scaled(0.4f);
            for (int i = 0; i < bays.Count; i++) bays[i] = new IslandBay(bays[i].Cu * 0.4f, bays[i].Cv * 0.4f, bays[i].R * 0.4f);
        }

        float maxExtent = 0;
        foreach (var l in lobes) maxExtent = MathF.Max(maxExtent, l.Extent);
        // For example, a lobe extent of 400 against an sLimit of 300 scales every lobe by 0.75.
        var contract = maxExtent > sLimit ? sLimit / maxExtent : 1f;
        foreach (var l in lobes) r.Lobes = [.. r.Lobes, contract < 1 ? l.Scaled(contract) : l];
        foreach (var b in bays) r.Bays = [.. r.Bays, new IslandBay(b.Cu, b.Cv, b.R)];
        var drv = MathF.Max(bound, maxExtent * contract);
        // The extent includes noise and blend slack and is capped at the 330-block limit.
        r.Extent = MathF.Min(drv + r.Nb + r.Blend * 0.25f, 330);

        // The deepest point of the body, sampled on a 24-block lattice, sets the keel's full depth.
        var maxDepth = 0f;
        // The 24-block lattice is coarse, so maxDepth can miss the true deepest point by a little.
        for (float q = -r.Extent; q <= r.Extent; q += 24f)
            for (float w = -r.Extent; w <= r.Extent; w += 24f)
            {
                var g = Sdf(r, w, q, out _, out _, out _, out _);
                if (-g > maxDepth) maxDepth = -g;
            }

        // SFull is at least 24, which keeps the keel ratio s / SFull from dividing by a tiny
        // value.
        r.SFull = MathF.Max(24f, 0.75f * maxDepth);
        {
            var rocks = new List<IslandRock>();
            // At most 5 rocks are placed. A rock whose eight tries all fail is simply skipped.
            for (int i = 0; i < sats && rocks.Count < 5; i++)
            {
                // Twin makes its first rock a near twin of offset size. Fragmented makes its first
                // three rocks near fragments.
                var near = family == IslandFamily.Twin ? i == 0 && offset > 0 : family == IslandFamily.Fragmented && i < 3;
                var size = near ? family == IslandFamily.Fragmented ? offset + 18 * Dr(r, 0, i, 0) : offset : 7 + 9 * Dr(r, 0, i, 1);
                var dy = near ? -(14 + (int)(30 * Dr(r, 1, i, 0))) : -(10 + (int)(50 * Dr(r, 1, i, 0)));
                // Up to eight tries at a position clear of the body and of the rocks already placed.
                for (int t = 0; t < 8; t++)
                {
                    var cos = Bearing(Dr(r, 2 + t, i, 0), out var sin);
                    var inner = 0.55f * drv;
                    // The outer limit keeps the rock plus 25% margin within 330.
                    var outer = 330 - 1.25f * size;
                    // A rock too large to fit between inner and outer wastes this try.
                    if (outer <= inner) continue;
                    var dist = inner + (outer - inner) * Dr(r, 2 + t, i, 1);
                    if (family == IslandFamily.Twin && near)
                    {
                        dist = 0.3f * drv;
                        while (dist < outer && Sdf(r, cos * dist, sin * dist, out _, out _, out _, out _) < 1.25f * size + 24) dist += 6;
                    }

                    if (dist + 1.25f * size > 330) continue;
                    var px = cos * dist;
                    var pz = sin * dist;
                    // The centre must lie at least 1.25·size + 12 outside the body.
                    if (Sdf(r, px, pz, out _, out _, out _, out _) < 1.25f * size + 12) continue;
                    var touches = false;
                    // Sixteen probes on a ring at 1.18·size reject a rock that comes within 16 of
                    // the body.
                    for (int k = 0; k < 16 && !touches; k++)
                    {
                        var kc = Bearing(k / 16f, out var ks);
                        touches = Sdf(r, px + kc * size * 1.18f, pz + ks * size * 1.18f, out _, out _, out _, out _) < 16;
                    }

                    if (touches) continue;
                    var clear = true;
                    foreach (var other in rocks)
                    {
                        var ox = px - other.Du;
                        var oz = pz - other.Dv;
                        // Rocks must stay 6 blocks apart beyond their bounds.
                        if (MathF.Sqrt(ox * ox + oz * oz) < size * 1.18f + other.Bound + 6)
                        {
                            clear = false;
                            break;
                        }
                    }

                    if (clear)
                    {
                        // Ids start at 1 and count only placed rocks, so they stay dense even when
                        // tries fail.
                        rocks.Add(new IslandRock(px, pz, size, dy, rocks.Count + 1));
                        break;
                    }
                }
            }

            r.Rocks = rocks.ToArray();
            // The extent grows to cover every rock, so it can exceed the 330 cap set above.
            foreach (var k in rocks) r.Extent = MathF.Max(r.Extent, MathF.Sqrt(k.Du * k.Du + k.Dv * k.Dv) + k.Bound);
        }

        return r;
    }

    private float Dr(IslandRecord rec, int a, int rock, int b) =>
        Draw(66, rec.CellX, rec.CellZ, a * 7 + rock, b);

    internal static IslandLobe LobeAt(float cu, float cv, float a, float b, float turns)
    {
        FarMath.Turn(turns, out var s, out var c);
        return new(cu, cv, a, b, s, c);
    }

    internal static float Bearing(float turns, out float s)
    {
        FarMath.Turn(turns, out var c, out s);
        return c;
    }
}
