using Belnozo.World;

namespace Belnozo.World.Features;

// Floating islands. Each cell of the world grid holds at most one, and
// whether it does is a pure function of the seed: a chance roll, a
// region noise cut, the distance to the world's edge, the biome rules
// and the ground underneath. The island hangs a fixed slack plus a
// random lift above the highest ground under its footprint.
//
// Shape: a top that rolls off near the rim, and a belly that thins
// towards the rim. Both are closed forms over the rim-warped distance
// from the centre, so any column can be evaluated on its own.

/// <summary>One floating island. Plain data with value equality over its six fields.</summary>
public sealed record SkyIsle(int CentreX, int CentreZ, int R, int Thick, int Keel, int HillMax) {
    /// <summary>Height of the top above the keel, before rim and plateau noise.</summary>
    public int ThickMax => (int)(1.25f * Thick) + 4;
}

public sealed class SkyIsles {
    /// <summary>Cell edge. Each cell owns at most one island.</summary>
    public const int CellSize = 1024;
    /// <summary>
    /// Centres land at Inset plus 0..Jitter into the cell, so 420..603 of 1024, and a 380 radius
    /// never crosses more than one cell edge.
    /// </summary>
    private const int Inset = 420;
    private const int Jitter = 184;

    // Region noise: large wavelength, so islands come in groups.
    private const float RegionScale = 7200f;
    public const float RegionCut = 0.15f;          // Region noise <= cut -> no island.
    public const float Chance = 0.45f;             // Share of cells that roll an island.

    public const int MinRadius = 300;              // voxels
    public const int RadiusRange = 81;             // 300..380

    // The rim noise scales the distance up by at most this share, pulling the edge in.
    private const float RimWarp = 0.15f;

    public const int MinThick = 40;                // voxels
    public const int ThickRange = 17;              // 40..56

    public const int KeelSlack = 32;               // Keel height above the highest ground under the island.
    public const int Clearance = 24;
    public const int LiftStep = 12;                // Extra keel height per lift step.
    public const int LiftSteps = 7;                // Lifts of 0..6 steps.
    public const int HillCap = 200;                // Islands over higher ground are refused.
    private const int SeaAllowance = 12;

    // Sampling stride of the footprint scan in HighestUnder.
    public const int HillStride = 8;

    /// <summary>Cache key for a cell.</summary>
    private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

    /// <summary>
    /// Floor, not truncation, so negative coordinates map to the cell below: -1 gives cell -1, not
    /// 0.
    /// </summary>
    private static int CellOf(int w) => (int)MathF.Floor(w / (float)CellSize);

    private readonly int _seed;
    private readonly TerrainGenerator _terrain;

    // Each noise gets its own seed offset.
    private readonly Noise _region;
    private readonly Noise _rim;
    private readonly Noise _plateau;
    private readonly Noise _body;

    public SkyIsles(int seed, TerrainGenerator terrain) {
        _seed = seed;
        _terrain = terrain;
        _region = new Noise(seed + 16);
        _rim = new Noise(seed + 17);
        _plateau = new Noise(seed + 18);
        _body = new Noise(seed + 19);
    }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, System.Lazy<SkyIsle?>> _cache = new();

    /// <summary>The island of a cell, or null. Cached, so each cell is planned once.</summary>
    public SkyIsle? In(int cellX, int cellZ) {
        long k = Key(cellX, cellZ);
        // Lazy keeps a cell planned once even when two threads race into GetOrAdd for the same
        // key.
        return (_cache.TryGetValue(k, out var m) ? m : _cache.GetOrAdd(k, _ => Memo.Once(() => Plan(cellX, cellZ)))).Value;
    }

    /// <summary><see cref="Decide"/> without the refusal.</summary>
    private SkyIsle? Plan(int cellX, int cellZ) => Decide(cellX, cellZ, out _);

    /// <summary>Centre and radius of a cell's candidate island.</summary>
    private (int, int, int) Centre(int cellX, int cellZ) {
        // Centre reads no noise from the chance gate, so every gate and the geometry agree for a
        // cell whatever order they run in.
        int cx = cellX * CellSize + Inset + (int)(Noise.Hash2(cellX, cellZ, _seed + 8111) * Jitter);
        int cz = cellZ * CellSize + Inset + (int)(Noise.Hash2(cellX, cellZ, _seed + 8113) * Jitter);
        int r = MinRadius + (int)(Noise.Hash2(cellX, cellZ, _seed + 8119) * RadiusRange);
        return (cx, cz, r);
    }

    /// <summary>Runs every gate in order. <paramref name="refusal"/> names the
    /// gate that turned the cell down, or <see cref="Refusal.None"/> for an island.</summary>
    internal SkyIsle? Decide(int cellX, int cellZ, out Refusal refusal) {
        var (cx, cz, r) = Centre(cellX, cellZ);

        // Chance before everything else: it is the cheapest gate.
        refusal = Refusal.Chance;
        // Hash2 is compared against Chance, so a cell rolls an island when its hash lies below
        // 0.45.
        if (Noise.Hash2(cellX, cellZ, _seed + 8117) >= Chance) return null;

        refusal = Refusal.Region;
        if (_region.Fbm2(cx / RegionScale, cz / RegionScale, 2, 2f, 0.5f) <= RegionCut) return null;

        refusal = Refusal.Edge;
        // Distance is taken in double and truncated, and the 64 voxel margin keeps the whole
        // footprint short of the edge ring.
        if ((long)System.Math.Sqrt((double)cx * cx + (double)cz * cz) + r > WorldRings.EdgeRadiusVoxels - 64) return null;

        refusal = Refusal.Ring;
        if (!BiomeRules.Available(Biome.FloatingIslands, cx, cz)) return null;

        refusal = Refusal.Sea;
        // The centre column must be at least 80 high, so islands do not hang over open sea.
        if (_terrain.NaturalHeight(cx, cz) < 80) return null;

        refusal = Refusal.High;
        // The footprint scan samples the terrain many times, so it runs after every cheaper gate.
        int highest = HighestUnder(cx, cz, r);
        if (highest > HillCap) return null;

        int thick = MinThick + (int)(Noise.Hash2(cellX, cellZ, _seed + 8123) * ThickRange);
        // The hash scales to 0..6 steps, so the lift is 0, 12, up to 72 voxels.
        int lift = LiftStep * (int)(Noise.Hash2(cellX, cellZ, _seed + 8129) * LiftSteps);
        refusal = Refusal.None;
        // HillMax records the highest ground found, not the cap.
        return new SkyIsle(cx, cz, r, thick, highest + KeelSlack + lift, highest);
    }

    /// <summary>The gates of <see cref="Decide"/>, on the default biome rules
    /// and the terrain's landform sampler.</summary>
    public bool Exists(int cellX, int cellZ) {
        // These gates repeat Decide but on the default biome rules and landform sampler, so the
        // answer can differ from In for the same cell and nothing is cached.
        var (cx, cz, r) = Centre(cellX, cellZ);
        if (Noise.Hash2(cellX, cellZ, _seed + 8117) >= Chance) return false;
        if (_region.Fbm2(cx / RegionScale, cz / RegionScale, 2, 2f, 0.5f) <= RegionCut) return false;
        if ((long)System.Math.Sqrt((double)cx * cx + (double)cz * cz) + r > WorldRings.EdgeRadiusVoxels - 64) return false;
        if (!BiomeRules.AvailableByDefault(Biome.FloatingIslands, cx, cz)) return false;

        ITerrainSampler sampler = _terrain.LandformSampler;
        return sampler.NaturalHeight(cx, cz) >= 80
            && HighestUnder(sampler, cx, cz, r) <= HillCap;
    }

    /// <summary>Highest ground over the island's footprint, sampled every
    /// <see cref="HillStride"/> voxels.</summary>
    internal int HighestUnder(int cx, int cz, int r)
        => HighestUnder(_terrain, cx, cz, r);

    /// <summary>
    /// An r below HillStride still samples the centre, since dx = dz = 0 is always inside the
    /// circle.
    /// </summary>
    private static int HighestUnder(ITerrainSampler sampler, int cx, int cz, int r)
    {
        // The centre point always passes the circle test, so the result is never int.MinValue.
        int highest = int.MinValue;
        long rr = (long)r * r;
        for (int dz = -r; dz <= r; dz += HillStride)
            for (int dx = -r; dx <= r; dx += HillStride)
                if ((long)dx * dx + (long)dz * dz <= rr)
                    highest = System.Math.Max(highest, sampler.NaturalHeight(cx + dx, cz + dz));
        return highest;
    }

    /// <summary>The island covering this voxel column and its rim-warped
    /// distance from the centre, or null and 1f. <c>d &lt; 1</c> is inside.</summary>
    public SkyIsle? At(int wx, int wz, out float d) {
        int cx = CellOf(wx), cz = CellOf(wz);
        // A 380 radius from a centre at most 603 into a cell reaches only neighbouring cells, so
        // the 3x3 ring is enough.
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++) {
                var e = In(cx + i, cz + j);
                if (e == null) continue;
                float dx = wx - e.CentreX, dz = wz - e.CentreZ;
                float H = MathF.Sqrt(dx * dx + dz * dz) / e.R;
                // The raw distance is tested first so the rim noise is only sampled for columns
                // inside the unwarped circle.
                if (H >= 1) continue;
                float ft = MathF.Max(0, _rim.Fbm2(wx / 280f, wz / 280f, 3, 2f, 0.5f));
                // Warp only grows the distance: with ft at 1, a column at 0.9 becomes 1.035 and
                // falls outside.
                d = H * (1 + RimWarp * ft);
                if (d < 1) return e;
            }
        d = 1;
        return null;
    }

    public int Top(int wx, int wz) {
        var e = At(wx, wz, out float d);
        return e == null ? -1 : TopOf(e, wx, wz, d);
    }

    public int Bottom(int wx, int wz) {
        var e = At(wx, wz, out float d);
        return e == null ? -1 : BottomOf(e, wx, wz, d);
    }

    /// <summary>Top and bottom of the island in this column. False is open air.</summary>
    public bool Span(int wx, int wz, out int top, out int bottom) {
        var e = At(wx, wz, out float d);
        if (e == null) {
            top = bottom = -1;
            return false;
        }
        top = TopOf(e, wx, wz, d);
        bottom = BottomOf(e, wx, wz, d);
        // A column near the rim can get a bottom at or above its top; that reads as open air.
        return top > bottom;
    }

    /// <summary><see cref="Span"/>, looking only at the island of the column's own cell.</summary>
    public bool SpanHere(int wx, int wz, out int top, out int bottom)
    {
        top = bottom = -1;
        // Only the own cell is read, so columns of a neighbour's island that overhang this cell
        // are not seen.
        var e = In(CellOf(wx), CellOf(wz));
        if (e == null)
            return false;
        float dx = wx - e.CentreX, dz = wz - e.CentreZ;
        float H = MathF.Sqrt(dx * dx + dz * dz) / e.R;
        if (H >= 1)
            return false;
        float ft = MathF.Max(0, _rim.Fbm2(wx / 280f, wz / 280f, 3, 2f, 0.5f));
        float d = H * (1 + RimWarp * ft);
        if (d >= 1)
            return false;
        top = TopOf(e, wx, wz, d);
        bottom = BottomOf(e, wx, wz, d);
        return top > bottom;
    }

    /// <summary>The chance and region gates alone, which read no terrain height.
    /// A cell that fails here never holds an island.</summary>
    public bool CouldHang(int cellX, int cellZ)
    {
        var (cx, cz, _) = Centre(cellX, cellZ);
        if (Noise.Hash2(cellX, cellZ, _seed + 8117) >= Chance) return false;
        return _region.Fbm2(cx / RegionScale, cz / RegionScale, 2, 2f, 0.5f) > RegionCut;
    }

    private int TopOf(SkyIsle island, int wx, int wz, float d) {
        float p = _plateau.Fbm2(wx / 160f, wz / 160f, 2, 2f, 0.5f);
        // The top rolls off by up to 6 voxels between d = 0.72 and the rim.
        float cut = 6f * Smoothstep(0.72f, 1, d);
        return island.Keel + island.ThickMax - (int)MathF.Round(cut) + (int)MathF.Round(2 * p);
    }

    private int BottomOf(SkyIsle island, int wx, int wz, float d) {
        float b = _body.Fbm2(wx / 120f, wz / 120f, 2, 2f, 0.5f);
        // At d = 0 the belly is the full Thick; at d = 1 it is 0, so the island pinches to nothing
        // at the rim.
        float belly = MathF.Pow(MathF.Max(0, 1 - d * d), 0.75f);
        // The Max keeps the depth at least Thick * belly when the body noise is negative.
        float visible = MathF.Max(island.Thick * belly * (1 + 0.25f * b) + 4, island.Thick * belly);
        return TopOf(island, wx, wz, d) - (int)MathF.Round(visible);
    }

    /// <summary>Islands whose footprint circle reaches into this area.</summary>
    public void Near(RectI area, System.Collections.Generic.List<SkyIsle> into) {
        into.Clear();
        // One extra cell on each side covers islands centred outside the area whose circle reaches
        // in.
        int imin = CellOf(area.MinX) - 1, imax = CellOf(area.MaxX) + 1;
        int jmin = CellOf(area.MinZ) - 1, jmax = CellOf(area.MaxZ) + 1;
        for (int j = jmin; j <= jmax; j++)
            for (int i = imin; i <= imax; i++) {
                var e = In(i, j);
                if (e == null) continue;
                // Distance from the centre to the nearest point of the area.
                int cx = System.Math.Clamp(e.CentreX, area.MinX, area.MaxX);
                int cz = System.Math.Clamp(e.CentreZ, area.MinZ, area.MaxZ);
                long dx = cx - e.CentreX, dz = cz - e.CentreZ;
                // The test is strict, so a circle that only touches the area is left out.
                if (dx * dx + dz * dz >= (long)e.R * e.R) continue;
                into.Add(e);
            }
    }

    private static float Smoothstep(float edge0, float edge1, float x) {
        float t = System.Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>The gate that turned a cell down.</summary>
    internal enum Refusal {
        None,
        Chance,
        Region,
        Edge,
        Ring,
        Sea,
        High,
    }
}
