using System;

namespace Belnozo.World.Farlands;

/// <summary>The two-tier plate decoder for the far lands: a coarse tier of plates and a
/// fine tier beneath it, both assigned by jittered cells in a polar frame.
/// <see cref="Nearest"/> finds a tier's plate for a position; <see cref="PlateAt"/>
/// merges both tiers into the full per-column answer.
///
/// Stateless: every answer is a pure function of the column and the seed.</summary>
public sealed class FarlandsPlates
{
    private const float FIELD = 1f;

    private readonly FarlandsView _view;
    private readonly FarlandsBorder _border;

    private readonly int _fs;
    private readonly Noise _warp, _bias, _rim;

    private readonly FarFault _fault;

    public FarlandsPlates(FarlandsView view, FarlandsBorder border, int seed)
        : this(view, border, seed, FarFault.None) { }

    internal FarlandsPlates(FarlandsView view, FarlandsBorder border, int seed, FarFault fault)
    {
        _view = view; _border = border; _fault = fault;
        _fs = FarlandsRules.FarSeed(seed);
        _warp = new Noise(_fs + 1);
        _bias = new Noise(_fs + 2);
        _rim = new Noise(_fs + 10);
    }

    /// <summary>Cellular assignment on one tier: jitter each site of the neighbouring
    /// rows and cells, measure its distance in world units (an angular offset scaled by
    /// the circumference at r), and keep the nearest, together with the nearest distance
    /// of any other plate.</summary>
    public TierHit Nearest(PlateTier t, float r, float theta01, float warpU, float warpV, int reach = 0)
    {
        if (reach <= 0) reach = t.Reach;
        float cu = r - _view.RIn + warpU,
              circle = MathF.Max(MathF.Tau * r, 1f),
              cvv = theta01 + warpV / circle;
        var hcell = t.RowAt(cu);

        // 81 slots hold a 9 by 9 neighbourhood, so reach must stay at 4 or below; (2*reach+1)^2
        // above 81 overruns the spans.
        Span<int> hu = stackalloc int[81],           // hosting plate's row
            hv = stackalloc int[81];                  // and cell
        Span<float> sd = stackalloc float[81];
        int n = 0;
        for (int bv = -reach; bv <= reach; bv++)
        {
            var row = hcell + bv;
            int nN = t.N(row);
            float top = t.Top(row), depth = t.Depth(row);
            // Jitter amplitude of the expected distance, scaled by the row's depth.
            float amp = t.Weight * depth * 2f;
            int iv0 = (int)MathF.Floor(cvv * nN);
            for (int du = -reach; du <= reach; du++)
            {
                // iv is kept unwrapped so the site's angle stays beside the query across the seam,
                // while cell wraps for hashing so the same site hashes alike on both sides.
                int iv = iv0 + du, cell = FarMath.Mod(iv, nN);
                // Site position repeats the formula in SiteOffset and SiteOf; all three must stay
                // identical or offsets and dead tests drift from the assignment.
                float pu = top + (0.5f + (Noise.Hash2(row, cell, _fs + t.Salt + 1) - 0.5f) * FIELD) * depth;
                float pv = (iv + 0.5f + (Noise.Hash2(row, cell, _fs + t.Salt + 2) - 0.5f) * FIELD) / nN;
                float jit = (Noise.Hash2(row, cell, _fs + t.Salt + 3) - 0.5f) * amp;
                float eu = pu - cu, ev = (pv - cvv) * circle;
                // Subtracting jitter weights the cells: a larger jit makes a site win from further
                // away.
                var u = MathF.Sqrt(eu * eu + ev * ev) - jit;       // expected distance

                // The plate that hosts the site: the site itself, unless the tier
                // merges leaf sites into a neighbouring plate.
                int ku, kv;
                if (!t.Merges) { ku = row; kv = cell; }
                else (ku, kv) = HostOf(t, row, cell);

                hu[n] = ku; hv[n] = kv; sd[n] = u; n++;
            }
        }
        int b = 0;
        for (int i = 1; i < n; i++) if (sd[i] < sd[b]) b = i;
        int bu = hu[b], bv0 = hv[b];
        float dn = sd[b], second = float.MaxValue;
        // The rival distance only counts sites hosted by a different plate, so leaf sites merged
        // into the winner draw no boundary inside it.
        for (int i = 0; i < n; i++)
            if (hu[i] != bu || hv[i] != bv0)
                if (sd[i] < second) second = sd[i];
        // With a single site, or every candidate hosted by one plate, there is no rival; pushing
        // second 10000 units past the winner keeps the bisector gap large instead of overflowing
        // from float.MaxValue.
        if (second == float.MaxValue) second = dn + 10000f;

        SiteOffset(t, bu, bv0, cu, cvv, circle, out float du2, out float dv2);
        return new TierHit(bu, bv0, dn, second, du2, dv2);
    }

    /// <summary>The winning site's offset from the query, unwrapping the angle onto its
    /// nearer replica so the offset stays continuous across the angular seam.</summary>
    private void SiteOffset(PlateTier t, int row, int cell, float q, float theta, float circle,
        out float du, out float dv)
    {
        int nN = t.N(row);
        float top = t.Top(row), depth = t.Depth(row);
        float pu = top + (0.5f + (Noise.Hash2(row, cell, _fs + t.Salt + 1) - 0.5f) * FIELD) * depth;
        float pv = (cell + 0.5f + (Noise.Hash2(row, cell, _fs + t.Salt + 2) - 0.5f) * FIELD) / nN;
        float dth = pv - theta;
        // Sites just across the angular seam sit near 0 while the query sits near 1; shifting pv
        // by a whole turn picks the nearer replica, so dth of 0.9 becomes -0.1 and dv stays small.
        if (dth > 0.5f) pv -= 1f; else if (dth < -0.5f) pv += 1f;
        du = q - pu;
        dv = (theta - pv) * circle;
    }

    /// <summary>Whether a site is a leaf that a neighbouring plate may host.
    /// Hash-decoded, never stored.</summary>
    private bool IsLeaf(PlateTier t, int k, int j) =>
        Noise.Hash2(k, j, _fs + t.Salt + 4) < t.LeafShare(k);

    /// <summary>The plate that contains a site. A non-leaf site is its own plate. A leaf
    /// picks a candidate host: 35% the next cell of its row, 35% the previous cell, 15%
    /// the matching cell one row outward and 15% one row inward. A candidate that is
    /// itself a leaf is refused and the site keeps its own plate.</summary>
    private (int, int) HostOf(PlateTier t, int k, int j)
    {
        if (!IsLeaf(t, k, j)) return (k, j);
        float u = Noise.Hash2(k, j, _fs + t.Salt + 5);
        const float self = 0.35f;
        int nN = t.N(k);
        int rim = k, cell;
        if (u < self) cell = FarMath.Mod(j + 1, nN);
        else if (u < 2f * self) cell = FarMath.Mod(j - 1, nN);
        else
        {
            // Values from 0.70 to 0.85 step one row outward and the rest one row inward, giving
            // the 15% and 15% split.
            rim = k + (u < 2f * self + 0.15f ? 1 : -1);
            int nR = t.N(rim);
            // The cell is carried across by its angular fraction, since neighbouring rows can hold
            // different cell counts; with nN 10, nR 20 and j 3, (3.5/10)*20 gives cell 7. The
            // clamp guards the rounding at the last cell.
            cell = Math.Clamp((int)MathF.Floor((j + 0.5f) / nN * nR), 0, nR - 1);
        }
        // Refusing a leaf candidate keeps hosting one step deep: a leaf never hosts another leaf,
        // so no chain or cycle of hosts can form.
        return IsLeaf(t, rim, cell) ? (k, j) : (rim, cell);
    }

    // ----------- per-column answers ---------------------------------------------

    /// <summary>The coarse-region (tier-0) id of a column at radius r, straight off the
    /// plate assignment with no altitude mask.</summary>
    public int CoarseIdAt(int wx, int wz, float r)
    {
        Frame(wx, wz, out float theta01, out float warpU, out float warpV);
        return Nearest(_view.Coarse, r, theta01, warpU, warpV).Id;
    }

    /// <summary>One tier's nearest for a column. <paramref name="fine"/> picks the
    /// realised tier, else the coarse tier; <paramref name="reach"/> 0 keeps the tier's
    /// own reach.</summary>
    public TierHit TierHitAt(bool fine, int wx, int wz, float r, int reach = 0)
    {
        Frame(wx, wz, out float theta01, out float warpU, out float warpV);
        return Nearest(fine ? _view.Fine : _view.Coarse, r, theta01, warpU, warpV, reach);
    }

    /// <summary>Everything the two-tier plate structure says about a surface column:
    /// nearest coarse boundary's distance and bisector, how far past it the column lies
    /// (bySqrt is the column's seam budget), the margin and rigid offsets, the
    /// fine-tier verdict, the plate kind, and the conditioning terms the height works
    /// on. Dead perturbs the mask, never the plate partition.</summary>
    public PlateHit PlateAt(int wx, int wz, float r, float t)
    {
        Frame(wx, wz, out float theta01, out float warpU, out float warpV);
        var seamScale = _view.Dials.SeamScale;
        TierHit ch = Nearest(_view.Coarse, r, theta01, warpU, warpV), fh;
        var plate = FragOf(ch.Id); var kind = KindOf(ch.Id, plate);

        bool isHost = kind == PlateKind.Host;
        // bySqrt grows from 0 at t 540 to 24 times seamScale from t 2520 on.
        var bySqrt = 24f * FarMath.Smooth(540f, 2520f, t) * seamScale;
        var focusSqrt = ch.Bisector - bySqrt;

        var rise = FarMath.Smooth(600f, 2280f, t);
        // The factor runs from -0.2 to 1.0 with the hash, so the margin offset spans -32 to 160
        // times rise.
        var marginOffset = 160f * rise * (-0.2f + 1.2f * Noise.Hash2(ch.Id, 0, _fs + 4));
        var tiltU = (Noise.Hash2(ch.Id, 0, _fs + 5) - 0.5f) * 2f * 0.3f;
        var tiltV = (Noise.Hash2(ch.Id, 0, _fs + 6) - 0.5f) * 2f * 0.3f;
        var rigidRaw = tiltU * ch.Du + tiltV * ch.Dv;
        // Dividing by 1 + |raw|/90 keeps the rigid offset below 90 times rise however far the
        // column sits from the site; raw 90 gives 45.
        var rigidOffset = rise * rigidRaw / (1f + MathF.Abs(rigidRaw) / 90f);

        // Host plates are flat: no margin offset and no rigid slope.
        if (isHost) { marginOffset = 0f; rigidOffset = 0f; }
        var height = 0.8f + 0.45f * Noise.Hash2(ch.Id, 0, _fs + 7);
        int fine = -1;
        float bandSqrt = float.MaxValue;
        float fragFuse = 0f;
        bool dead = false, deadFine = false;

        // Below t 0 the column keeps fine -1, no band and no dead flags.
        if (t >= 0f)
        {
            // A host is never dead and keeps its coarse plate as its fine one; other
            // plates test the coarse dead mask and decode the fine tier.
            dead = !isHost && IsDead(_view.Coarse, in ch, 0, 1f);
            if (!isHost)
            {
                fh = Nearest(_view.Fine, r, theta01, warpU, warpV);
                fine = fh.Id;
                var fu = FarMath.Smooth(1320f, 2340f, t);
                var fragSqrt = plate * 8f * fu * seamScale;
                bandSqrt = fh.Bisector - fragSqrt;
                fragFuse = plate * fu;
                // A plate value of 0 scales the dead share to 0, so the fine test is skipped.
                if (plate > 0f) deadFine = IsDead(_view.Fine, in fh, 1, plate);
                // Up to 40 more blocks either way, hashed per fine plate so fine plates inside one
                // coarse plate differ.
                marginOffset += 40f * plate * rise * fu * (2f * Noise.Hash2(fine, 1, _fs + 4) - 1f);
            }
            else
            {
                fine = ch.Id;
            }
        }

        var buriedDead = dead || deadFine;
        return new PlateHit(ch.Id, fine, focusSqrt, bandSqrt, bySqrt, buriedDead, deadFine,
            plate, marginOffset, rigidOffset, height, fragFuse, kind);
    }

    /// <summary>A coarse plate's elevation kind: a plate whose fragmentation is at most
    /// one half and whose hash falls under one half is a flat host; all others are
    /// normal.</summary>
    public PlateKind KindOf(int id, float frag)
    {
        // The NoHostRule fault turns every plate normal.
        if ((_fault & FarFault.NoHostRule) != 0) return PlateKind.Normal;
        return frag <= 0.5f && Noise.Hash2(id, 0, _fs + 22) < 0.5f
            ? PlateKind.Host : PlateKind.Normal;
    }

    public PlateKind KindOf(int id) => KindOf(id, FragOf(id));

    public float FragOf(int id) =>
        (_fault & FarFault.FragZero) != 0 ? 0f : Noise.Hash2(id, 0, _fs + 8);

    /// <summary>The world-anchored raggedness of the radius falloff's rim, from 0 to 6
    /// blocks.</summary>
    public float RimBite(int wx, int wz) => 6f * (0.5f + 0.5f * _rim.Perlin2(wx / 40f, wz / 40f));

    /// <summary>The share of realised plates flagged dead at a column: it grows with t
    /// from 1440 to 2520, carries a world-anchored horizontal bias, gains up to 35% more
    /// headroom further out and never exceeds 1.</summary>
    public float DeadShare(int x, int z, float t)
    {
        var zs = FarMath.Smooth(1440f, 2520f, t);
        if (zs <= 0) return 0f;
        var bu = 0.5f + 0.5f * _bias.Fbm2(x / 2200f, z / 2200f, 2, 2f, 0.5f);
        var headroom = 1f + 0.35f * FarMath.Smooth(2520f, 6500f, t);
        // At full zs, bias and headroom the share reaches 0.56 * 1.35, about 0.76, before
        // DeadScale.
        var share = zs * (0.14f + 0.42f * bu) * headroom * _view.Dials.DeadScale;
        return share > 1f ? 1f : share;
    }

    /// <summary>The world position of a tier plate's SITE -- the same pure functions
    /// Nearest measures distance to, back in view coordinates and then unviewed into
    /// world space.</summary>
    public (int U, int V) SiteOf(PlateTier t, int row, int cell)
    {
        int nN = t.N(row);
        var top = t.Top(row);
        var depth = t.Depth(row);
        var pu = top + (0.5f + (Noise.Hash2(row, cell, _fs + t.Salt + 1) - 0.5f) * FIELD) * depth;
        var pv = (cell + 0.5f + (Noise.Hash2(row, cell, _fs + t.Salt + 2) - 0.5f) * FIELD) / nN;
        var r = _view.RIn + pu;   // warp ignored -- a centre readout, not a boundary one
        FarMath.Turn(pv - 0.5f, out float cosA, out float sinA);
        return ((int)MathF.Round(r * cosA), (int)MathF.Round(r * sinA));
    }

    private bool IsDead(PlateTier t, in TierHit hit, int tierMark, float scale)
    {
        var (cu, cv) = SiteOf(t, hit.Cu, hit.Cv);
        // Squaring in double keeps the sum exact for large site coordinates.
        var r = (float)Math.Sqrt((double)cu * cu + (double)cv * cv);
        var rU = _border.TAt(cu, cv, r);
        var p = DeadShare(cu, cv, rU) * scale;
        // Tier mark 0 or 1 gives the coarse and fine tests separate draws for the same id.
        return p > 0f && Noise.Hash2(hit.Id, tierMark, _fs + 3) < p;
    }

    private void Frame(int wx, int wz, out float theta01, out float warpU, out float warpV)
    {
        // Atan2 returns -pi to pi; adding pi and dividing by tau maps the angle to 0 to 1.
        theta01 = (FarMath.Atan2(wz, wx) + MathF.PI) / MathF.Tau;
        var x = wx / 180f;
        var z = wz / 180f;
        var bx = wx / 700f;
        var bz = wz / 700f;
        // Two octaves of warp at two scales, offset so each axis draws independent noise; up to
        // about 240 units each way.
        warpU = 90f * _warp.FbmR(x, z, 2)
              + 150f * _warp.FbmR(bx + 5.3f, bz - 8.1f, 2);
        warpV = 90f * _warp.FbmR(x + 31.7f, z - 12.3f, 2)
              + 150f * _warp.FbmR(bx - 11.9f, bz + 4.4f, 2);
    }
}
