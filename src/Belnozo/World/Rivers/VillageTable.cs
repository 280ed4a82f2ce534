using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

/// <summary>
/// The villages of one siting over the whole generated box, sited on the bare landform before any
/// river is drawn, with their keep-outs: what the rivers bend round, the lakes keep out of and the
/// basins leave unraised. Built once by <see cref="VillageTableCache"/> and read-only after; every
/// query is a pure function of the column.
/// </summary>
public sealed class VillageTable
{
    /// <summary>Side of the lookup's square buckets, in blocks.</summary>
    private const int Bucket = 512;

    private readonly SettlementSite[] _sites;
    private readonly Dictionary<(int X, int Z), List<SettlementSite>> _buckets = new();

    /// <summary>The widest keep-out of any village, which bounds how far a lookup must reach.</summary>
    private readonly float _widest;

    private VillageTable(List<SettlementSite> sites)
    {
        _sites = sites.ToArray();
        foreach (SettlementSite site in _sites)
        {
            var key = (VoxelWorld.FloorDiv(site.X, Bucket), VoxelWorld.FloorDiv(site.Z, Bucket));
            if (!_buckets.TryGetValue(key, out var list)) _buckets[key] = list = new List<SettlementSite>();
            list.Add(site);
            if (float.IsFinite(site.KeepOut)) _widest = MathF.Max(_widest, site.KeepOut);
        }
    }

    /// <summary>Every village, in the row walk's order.</summary>
    public IReadOnlyList<SettlementSite> Sites => _sites;

    /// <summary>Roughly what the table holds in memory: each site, its name and the lookup.</summary>
    public long RetainedBytes
    {
        get
        {
            long bytes = 64L * _buckets.Count;
            foreach (SettlementSite site in _sites) bytes += 72 + 2L * (site.Name?.Length ?? 0);
            return bytes;
        }
    }

    /// <summary>The village whose keep-out holds a column, the nearest where two do; null for none.</summary>
    public SettlementSite? KeepOutAt(int wx, int wz) => Nearby(wx, wz, 0f);

    /// <summary>
    /// The village whose keep-out, widened by <paramref name="margin"/>, holds a column - the
    /// nearest where several do; null for none.
    /// </summary>
    public SettlementSite? Nearby(int wx, int wz, float margin)
    {
        float reach = _widest + MathF.Max(0f, margin);
        int minX = VoxelWorld.FloorDiv(wx - (int)MathF.Ceiling(reach), Bucket), maxX = VoxelWorld.FloorDiv(wx + (int)MathF.Ceiling(reach), Bucket);
        int minZ = VoxelWorld.FloorDiv(wz - (int)MathF.Ceiling(reach), Bucket), maxZ = VoxelWorld.FloorDiv(wz + (int)MathF.Ceiling(reach), Bucket);
        SettlementSite? best = null;
        double bestDistance = double.MaxValue;
        for (int bz = minZ; bz <= maxZ; bz++)
            for (int bx = minX; bx <= maxX; bx++)
            {
                if (!_buckets.TryGetValue((bx, bz), out var list)) continue;
                foreach (SettlementSite site in list)
                {
                    double dx = wx - site.X, dz = wz - site.Z;
                    double distance = Math.Sqrt(dx * dx + dz * dz);
                    if (distance > site.KeepOut + margin) continue;
                    // Ties go to the lower X, then Z, so the answer never hangs on bucket order.
                    if (distance < bestDistance || distance == bestDistance && best is { } held
                        && (site.X < held.X || site.X == held.X && site.Z < held.Z))
                    {
                        best = site;
                        bestDistance = distance;
                    }
                }
            }
        return best;
    }

    /// <summary>
    /// The settlement cells, in settlement cells, a table over the given rings walks: every cell
    /// whose village's roads can reach into the drainage lattice's box.
    /// </summary>
    internal static int RadiusFor(RingsSnapshot rings) =>
        (int)Math.Ceiling((RiverLattice.For(rings).HalfExtent + SettlementSites.MaxRoadLength) / SettlementSites.CellSize);

    /// <summary>Builds the table of a generator's villages under a siting, deciding the villages side by side first.</summary>
    internal static VillageTable Build(TerrainGenerator generator, RingsSnapshot rings, SitingContext siting)
    {
        var sites = new SettlementSites(generator.Seed, generator.LandformSampler, generator.Isles, true, siting,
            null, null, false, null, null);
        int radius = RadiusFor(rings);
        DecideAhead(sites, radius);
        return new VillageTable(WalkRows(sites, radius));
    }

    /// <summary>
    /// Decides every village whose cells meet the square of <paramref name="radius"/> cells, side
    /// by side: each once, so the walk that follows reads no ground.
    /// </summary>
    public static void DecideAhead(SettlementSites sites, int radius)
    {
        List<(int X, int Z)> villages = SettlementSites.VillageCellsWithin(radius);
        Parallel.ForEach(villages, village => sites.Decide(village.X, village.Z));
    }

    /// <summary>The settlements of the square of <paramref name="radius"/> cells, row by row from the low corner.</summary>
    public static List<SettlementSite> WalkRows(SettlementSites sites, int radius)
    {
        var found = new List<SettlementSite>();
        for (int cz = -radius; cz <= radius; cz++)
            for (int cx = -radius; cx <= radius; cx++)
                if (sites.In(cx, cz) is { } site)
                    found.Add(site);
        return found;
    }

    /// <summary>
    /// A fingerprint of everything siting reads of a set of layouts: each layout's arrangement (see
    /// <see cref="VillageEdit.Fingerprint"/>) and its share, in the order given. FNV-1a, so the
    /// same layouts give the same value in every process.
    /// </summary>
    public static ulong LayoutFingerprintOf(IReadOnlyList<SettlementLayout> layouts)
    {
        ulong hash = 14695981039346656037UL;
        void Mix(long value)
        {
            hash ^= (ulong)value;
            hash *= 1099511628211UL;
        }
        Mix(layouts.Count);
        foreach (SettlementLayout layout in layouts)
        {
            if (layout == null) { Mix(-3); continue; }
            foreach (char c in VillageEdit.Fingerprint(layout)) Mix(c);
            Mix(layout.Chance);
            // A mark closes each layout, so two layouts cannot run together.
            Mix(-1);
        }
        return hash;
    }
}
