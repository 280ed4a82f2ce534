using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// Plans the world's features — structures, landmarks, and the rest — into fixed cells, each decided once from the seed and the terrain.
/// <para>
/// <b>Locality:</b> a cell plans its own square only; a read covers the area grown by <see cref="MaxFeatureReach"/> on every side, so every feature that can reach into the area is seen (see <see cref="Collect"/>).
/// </para>
/// <para>
/// <b>Speculation:</b> <see cref="PlanAhead"/> plans cells around the player on background threads, and <see cref="TryCollect"/> misses rather than stalling while a needed cell is still unplanned.
/// </para>
/// </summary>
public sealed class FeaturePlanner
{
    /// <summary>The width of a cell in blocks.</summary>
    public const int CellSize = 1024;

    /// <summary>The largest distance, in blocks, over which a feature can reach outside its own cell's square.</summary>
    public const int MaxFeatureReach = 1024;

    /// <summary>Slack, in blocks, added to a wild place's reach when testing it against the clear squares.</summary>
    public const int ClearSquareSlack = 16;

    /// <summary>How far, in blocks, a clear square is indexed beyond its edges.</summary>
    public const int ClearSquarePad = 200;

    /// <summary>
    /// Unused in the code shown.
    /// </summary>
    internal const int PoiTaperPad = 24;
    /// <summary>
    /// Must stay log2 of CellSize: shifting by 10 is floor division by 1024, negatives included, so
    /// -1 &gt;&gt; 10 is -1, the same cell CellOf gives.
    /// </summary>
    internal const int CellShift = 10;
    public const int PlanAheadThreads = 4;
    private readonly int _seed;
    private readonly ITerrainSampler _terrain;
    private readonly List<IFeatureSource> _sources = new();

    /// <summary>The planned cells, by cell key.</summary>
    private readonly ConcurrentDictionary<long, Lazy<WorldFeature[]>> _cells = new();

    /// <summary>Features laid on top of the planned cells at runtime — a quest's rig, say.</summary>
    private WorldFeature[] _overlay = [];
    private readonly object _overlayGate = new();

    private Clearing[] _clearings = [];

    /// <summary>Buildings the story has withheld from the world.</summary>
    private WithheldBuilding[] _withheldBuildings = [];

    /// <summary>The squares never built over, by the key that set them.</summary>
    private ClearSquareStore _squares = ClearSquareStore.Empty;

    /// <summary>Features laid by key, read on every collect.</summary>
    private LayerTable _layers = LayerTable.Empty;

    /// <summary>Sources registered with <see cref="RegisterUnfenced"/>: they ignore <see cref="Fence"/>.</summary>
    private readonly HashSet<IFeatureSource> _unfenced = new();

    private int _version;

    public FeaturePlanner(int seed, ITerrainSampler terrain) { _seed = seed; _terrain = terrain; }

    /// <summary>Registers a source. Register them all before planning, and do not reorder.</summary>
    public void Register(IFeatureSource source) => _sources.Add(source);
    public IReadOnlyList<IFeatureSource> Sources => _sources;

    /// <summary>Whether a cell is open ground; a closed cell plans only the sources registered with <see cref="RegisterUnfenced"/>. <c>null</c> reads every cell as open.</summary>
    public Func<int, int, bool>? Fence { get; set; }

    /// <summary>Registers a source that ignores <see cref="Fence"/>.</summary>
    public void RegisterUnfenced(IFeatureSource source) { _sources.Add(source); _unfenced.Add(source); }

    /// <summary>How many cells this planner has planned as open ground.</summary>
    public int OpenPlans => Volatile.Read(ref _openPlans);
    private int _openPlans;

    /// <summary>
    /// The high int goes in the top 32 bits and the low int is cast to uint so a negative cz does
    /// not sign-extend over cx; (1,-1) and (0,-1) therefore get distinct keys.
    /// </summary>
    private static long CellKey(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

    /// <summary>The slot a cell lands in — bounded, but collisions are safe: each slot still compares the cell key.</summary>
    private static int Fold(int cx, int cz) => (cx & 63) | ((cz & 63) << 6);

    public static int CellOf(int worldCoordinate) => VoxelWorld.FloorDiv(worldCoordinate, CellSize);

    /// <summary>Whether this cell has been planned — and not <see cref="Forget">since cleared</see>.</summary>
    public bool IsPlanned(int cx, int cz) => _cells.TryGetValue(CellKey(cx, cz), out var cell) && cell.IsValueCreated;

    /// <summary>How many cells this planner has planned.</summary>
    public int ColdPlans => Volatile.Read(ref _coldPlans);
    private int _coldPlans;

    /// <summary>Bumped whenever clear squares, layers or a village swap change what a read returns.</summary>
    public int Version => Volatile.Read(ref _version);

    /// <summary>The features laid on top of the planned cells.</summary>
    public IReadOnlyList<WorldFeature> Overlaid => Volatile.Read(ref _overlay);

    /// <summary>Lays features on top of the planned cells.</summary>
    public void Overlay(IEnumerable<WorldFeature> features)
    {
        // Writers copy under the lock and publish a new array, so readers never lock and always
        // see a whole array.
        lock (_overlayGate)
            Volatile.Write(ref _overlay, [.. _overlay, .. features]);
    }

    /// <summary>Takes the overlaid features matching <paramref name="which"/> out of the planner. Returns the count removed.</summary>
    public int Unlay(Func<WorldFeature, bool> which)
    {
        lock (_overlayGate)
        {
            var held = _overlay.Where(f => !which(f)).ToArray();
            int taken = _overlay.Length - held.Length;
            if (taken > 0) Volatile.Write(ref _overlay, held);
            return taken;
        }
    }

    /// <summary>How many clearings have been laid.</summary>
    public int Clearings => Volatile.Read(ref _clearings).Length;

    /// <summary>The clearings laid, in the order laid.</summary>
    public IReadOnlyList<ClearingStroke> ClearingStrokes
    {
        get
        {
            var laid = Volatile.Read(ref _clearings);
            var strokes = new ClearingStroke[laid.Length];
            for (int i = 0; i < laid.Length; i++)
                strokes[i] = new(laid[i].A, laid[i].B, laid[i].Radius);
            return strokes;
        }
    }

    /// <summary>Lays a clearing: the stretch from <c>(ax,az)</c> to <c>(bx,bz)</c>, <paramref name="radius"/> wide on each side; no wild place stands within it.</summary>
    public void Clear(float ax, float az, float bx, float bz, float radius)
    {
        lock (_overlayGate)
            Volatile.Write(ref _clearings, [.. _clearings, new(new(ax, az), new(bx, bz), radius)]);
    }

    /// <summary>Withholds the building named <paramref name="structure"/> whose centre lies within <paramref name="reach"/> of <c>(x,z)</c>. A repeat of the same building at the same point is ignored.</summary>
    public void WithholdBuilding(int x, int z, int reach, string structure)
    {
        lock (_overlayGate)
        {
            var withheld = Volatile.Read(ref _withheldBuildings);
            // A repeat at the same point and name, ignoring case, is dropped so the list does not
            // grow.
            if (withheld.Any(w => w.X == x && w.Z == z && w.Structure.Equals(structure, StringComparison.OrdinalIgnoreCase))) return;
            Volatile.Write(ref _withheldBuildings, [.. withheld, new(x, z, reach, structure)]);
        }
    }

    /// <summary>How many buildings have been withheld.</summary>
    public int WithheldBuildings => Volatile.Read(ref _withheldBuildings).Length;

    /// <summary>Whether <paramref name="building"/> has been withheld: a withheld entry of its name lies within reach of its centre.</summary>
    public bool Withheld(StructureFeature building)
    {
        var withheld = Volatile.Read(ref _withheldBuildings);
        if (withheld.Length == 0) return false;
        float centreX = building.OriginX + building.WorldSizeX * 0.5f;
        float centreZ = building.OriginZ + building.WorldSizeZ * 0.5f;
        foreach (var w in withheld)
        {
            if (!w.Structure.Equals(building.Name, StringComparison.OrdinalIgnoreCase)) continue;
            float dx = centreX - w.X, dz = centreZ - w.Z;
            // Reach is squared as a float; the building is withheld when its centre lies within
            // reach, edge included.
            if (dx * dx + dz * dz <= (float)w.Reach * w.Reach) return true;
        }
        return false;
    }

    /// <summary>Whether the wild place at <paramref name="site"/> is held back — by a clearing or by a clear square.</summary>
    public bool Withheld(WildPoiSite site) => StoryWithholds(site) || Volatile.Read(ref _squares).Withholds(site);

    private bool StoryWithholds(WildPoiSite site)
    {
        var clearings = Volatile.Read(ref _clearings);
        if (clearings.Length == 0) return false;
        var at = new Vector2(site.X, site.Z);
        foreach (var c in clearings)
        {
            var along = c.B - c.A;
            // t is the clamped projection of the site onto the stretch; a stretch shorter than
            // about 0.001 reads as its point A, avoiding a divide by zero.
            float t = along.LengthSquared() < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(at - c.A, along) / along.LengthSquared(), 0f, 1f);
            // The site's own reach is added to the radius, so a place whose footprint would poke
            // into the clearing is withheld too.
            float reach = c.Radius + site.Reach;
            if (Vector2.DistanceSquared(at, c.A + along * t) <= reach * reach) return true;
        }
        return false;
    }

    /// <summary>The wild places whose withholding would change if <paramref name="key"/>'s clear squares became <paramref name="squares"/>, each with whether it was withheld before. <paramref name="held"/> receives the key's current squares. Nothing is changed.</summary>
    public IReadOnlyList<(WorldFeature Feature, bool WasWithheld)> WildPlacesFlippedBy(string key, IReadOnlyList<RectI> squares, out IReadOnlyList<RectI> held)
    {
        var before = Volatile.Read(ref _squares);
        held = before.Of(key);
        var after = before.With(key, squares);
        if (ReferenceEquals(after, before) || _sources.Count == 0) return [];
        // Only squares added or removed can move a site; squares kept on both sides are left out
        // of the cell walk.
        var changed = held.Except(squares).Concat(squares.Except(held)).ToList();
        var cells = new List<(int Cx, int Cz)>();
        var seen = new HashSet<long>();
        foreach (var square in changed)
        {
            // The square is padded as the store indexes it, then grown by MaxFeatureReach as a
            // read window is, so every cell that can hold a flipped site is walked.
            var (minCx, minCz, maxCx, maxCz) = Window(square.Expanded(ClearSquarePad));
            for (int cz = minCz; cz <= maxCz; cz++)
                for (int cx = minCx; cx <= maxCx; cx++)
                    if (seen.Add(CellKey(cx, cz))) cells.Add((cx, cz));
        }
        var flipped = new Dictionary<WildPoiSite, bool>();
        var visited = new HashSet<WildPoiSite>();
        foreach (var (cx, cz) in cells)
        {
            foreach (var f in Cell(cx, cz))
            {
                // Sites a clearing already withholds are skipped: they stay hidden whatever the
                // squares do, so no flip is visible. visited stops a site seen in two cells being
                // judged twice.
                if (f.WildPoi is not { } site || !visited.Add(site) || StoryWithholds(site)) continue;
                bool was = before.Withholds(site), now = after.Withholds(site);
                if (was != now) flipped[site] = was;
            }
        }
        if (flipped.Count == 0) return [];
        var result = new List<(WorldFeature Feature, bool WasWithheld)>();
        // A second pass gathers every feature of each flipped site, since one site can carry
        // several features across the run.
        foreach (var (cx, cz) in cells)
            foreach (var f in Cell(cx, cz))
                if (f.WildPoi is { } site && flipped.TryGetValue(site, out bool was)) result.Add((f, was));
        return result;
    }

    /// <summary>Sets the clear squares laid under <paramref name="key"/>; an empty list removes them.</summary>
    public void SetClearSquares(string key, IReadOnlyList<RectI> squares)
    {
        lock (_overlayGate)
        {
            var current = Volatile.Read(ref _squares);
            var next = current.With(key, squares);
            if (ReferenceEquals(next, current)) return;
            Volatile.Write(ref _squares, next);
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>Sets the clear squares of several keys at once.</summary>
    public void SetClearSquares(IEnumerable<(string Key, IReadOnlyList<RectI> Squares)> many)
    {
        lock (_overlayGate)
        {
            var current = Volatile.Read(ref _squares);
            var next = current.With(many);
            if (ReferenceEquals(next, current)) return;
            Volatile.Write(ref _squares, next);
            Interlocked.Increment(ref _version);
        }
    }

    public IReadOnlyList<RectI> ClearSquaresOf(string key) => Volatile.Read(ref _squares).Of(key);

    public int ClearSquareCount => Volatile.Read(ref _squares).Count;

    /// <summary>The features laid under <paramref name="key"/>.</summary>
    public IReadOnlyList<WorldFeature> Layer(string key)
    {
        foreach (var (laidKey, features, _) in Volatile.Read(ref _layers).Laid)
            if (laidKey == key) return features;
        return [];
    }

    public IReadOnlyList<string> LayerKeys => [.. Volatile.Read(ref _layers).Laid.Select(l => l.Key)];

    /// <summary>The bounds of the features laid under <paramref name="key"/>.</summary>
    public RectI? LayerBounds(string key)
    {
        foreach (var (laidKey, _, bounds) in Volatile.Read(ref _layers).Laid)
            if (laidKey == key) return bounds;
        return null;
    }

    /// <summary>Lays <paramref name="features"/> under <paramref name="key"/>, replacing what it held; an empty list removes the layer. Returns the area the change covers, or <c>null</c> when nothing changed.</summary>
    public RectI? SetLayer(string key, IReadOnlyList<WorldFeature> features)
    {
        lock (_overlayGate)
        {
            var laid = Volatile.Read(ref _layers).Laid;
            WorldFeature[] old = [];
            foreach (var (laidKey, laidFeatures, _) in laid)
                if (laidKey == key) old = laidFeatures;
            // An unchanged layer returns null and does not bump Version.
            if (old.Length == features.Count && old.SequenceEqual(features)) return null;
            var next = laid.Where(l => l.Key != key).ToList();
            if (features.Count > 0)
            {
                // The features are copied so later changes to the caller's list do not reach
                // readers.
                var copy = features.ToArray();
                next.Add((key, copy, BoundsOf(copy)));
            }
            Volatile.Write(ref _layers, new LayerTable(next.ToArray()));
            Interlocked.Increment(ref _version);
            // The area spans old and new features, so both where things left and where they
            // arrived are redrawn.
            return BoundsOf(old.Concat(features));
        }
    }

    /// <summary>Lays several layers at once, as <see cref="SetLayer"/> does each.</summary>
    public void SetLayers(IEnumerable<(string Key, IReadOnlyList<WorldFeature> Features)> layers)
    {
        lock (_overlayGate)
        {
            var laid = Volatile.Read(ref _layers).Laid.ToList();
            bool changed = false;
            foreach (var (key, features) in layers)
            {
                int at = laid.FindIndex(l => l.Key == key);
                var old = at >= 0 ? laid[at].Features : Array.Empty<WorldFeature>();
                if (old.Length == features.Count && old.SequenceEqual(features)) continue;
                if (at >= 0) laid.RemoveAt(at);
                if (features.Count > 0)
                {
                    var copy = features.ToArray();
                    laid.Add((key, copy, BoundsOf(copy)));
                }
                changed = true;
            }
            if (!changed) return;
            Volatile.Write(ref _layers, new LayerTable(laid.ToArray()));
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>The union of the features' bounds, or <c>null</c> when there are none.</summary>
    public static RectI? BoundsOf(IEnumerable<WorldFeature> features)
    {
        RectI? bounds = null;
        foreach (var f in features)
        {
            var b = f.Bounds;
            bounds = bounds is { } u
                ? new RectI(Math.Min(u.MinX, b.MinX), Math.Min(u.MinZ, b.MinZ), Math.Max(u.MaxX, b.MaxX), Math.Max(u.MaxZ, b.MaxZ))
                : b;
        }
        return bounds;
    }

    /// <summary>Lays <paramref name="features"/> as <paramref name="key"/>'s layer for this thread's reads only, in place of the shared layer of that key, until the returned scope is disposed.</summary>
    public IDisposable WithLayerOnThisThread(string key, IReadOnlyList<WorldFeature> features)
    {
        // The previous thread layer is kept so nested scopes restore it in turn when disposed.
        var before = _threadLayer;
        var copy = features.ToArray();
        _threadLayer = new ThreadLayer(this, key, copy, BoundsOf(copy));
        return new ThreadLayerScope(before);
    }

    /// <summary>Forgets every planned cell, so the next read replans it.</summary>
    public void Forget() => _cells.Clear();

    /// <summary>
    /// Plans what the village at <c>(<paramref name="siteX"/>,<paramref name="siteZ"/>)</c> would be replanned as, against the village run its planned cell holds, without landing it (<see cref="ReplaceVillage(VillageSwap)"/>). <c>null</c> when the cell is not planned, no village is planted there, or the replan is of another village.
    /// </summary>
    public VillageSwap? PlanReplacement(int siteX, int siteZ)
    {
        int cx = CellOf(siteX), cz = CellOf(siteZ);
        if (!_cells.TryGetValue(CellKey(cx, cz), out var held)) return null;
        var village = _sources.OfType<SettlementSource>().FirstOrDefault();
        if (village is null) return null;
        WorldFeature[] current;
        // held.Value replans a forgotten cell here; a plan that throws yields no swap rather than
        // escaping.
        try { current = held.Value; }                                               // a cell whose plan throws is no swap's prior
        catch (Exception) { return null; }
        if (VillageRun(current, siteX, siteZ) is not { } run) return null;
        var made = village.PlanVillageIn(cx, cz, null);
        // The fresh plan must still start with this site's village; a cell that now plants another
        // village is no replacement for this one.
        if (made is null || made.Count == 0 || made[0].Village != (siteX, siteZ)) return null;
        return new(siteX, siteZ, cx, cz, current[run.First..(run.Last + 1)], made);
    }

    /// <summary>
    /// Lands <paramref name="swap"/> on the held cell — but only while the cell still holds the run its plan read (<see cref="VillageSwap.Old"/>); returns the changed area, or <c>null</c> when nothing changed, the swap is a trial, or the cell moved on.
    /// </summary>
    public RectI? ReplaceVillage(VillageSwap swap)
    {
        if (!swap.Changes || swap.Trial) return null;
        lock (_overlayGate)
        {
            // A cell forgotten since the plan is declined: replanning it here would take the
            // lock's time and the run would not match anyway.
            if (!IsPlanned(swap.CellX, swap.CellZ)) return null;
            var origins = Cell(swap.CellX, swap.CellZ);
            if (VillageRun(origins, swap.SiteX, swap.SiteZ) is not { } run) return null;
            // Features are compared by reference, so a run replanned or swapped by another caller
            // since the plan was read counts as changed and the swap is declined.
            if (!RunIs(origins, run, swap.Old)) return null;                        // the run it was planned from is gone
            // The new array is the old one with the run cut out and the fresh run spliced in its
            // place; e.g. 10 features with a run of 3 and 5 fresh gives 12.
            var cells = new WorldFeature[origins.Length - (run.Last - run.First + 1) + swap.Fresh.Count];
            Array.Copy(origins, 0, cells, 0, run.First);
            for (int i = 0; i < swap.Fresh.Count; i++) cells[run.First + i] = swap.Fresh[i];
            Array.Copy(origins, run.Last + 1, cells, run.First + swap.Fresh.Count, origins.Length - run.Last - 1);
            // A new Lazy over the finished array replaces the slot, so readers see either the old
            // array or the new, never a half-copied one.
            _cells[CellKey(swap.CellX, swap.CellZ)] = new(cells);
            Interlocked.Increment(ref _version);
            return swap.Area;
        }
    }

    /// <summary>
    /// Plans a trial of the village at the site: its plan as it stands beside its plan under <paramref name="edit"/>. Never landed. <c>null</c> when the edit names another site, no village source is registered, or no village is planted at the site.
    /// </summary>
    public VillageSwap? PlanTrial(int siteX, int siteZ, VillageEdit? edit)
    {
        if (edit is not null && (edit.SiteX != siteX || edit.SiteZ != siteZ)) return null;
        int cx = CellOf(siteX), cz = CellOf(siteZ);
        var village = _sources.OfType<SettlementSource>().FirstOrDefault();
        if (village is null) return null;
        var old = village.PlanVillageIn(cx, cz, null);
        // The settings are copied and given their own copy of the edit, so the trial cannot alter
        // the edit the caller holds.
        var fresh = village.PlanVillageIn(cx, cz, s => { var c = s; c.Edit = edit?.Copy(); return c; });
        if (old is null || fresh is null || old.Count == 0 || fresh.Count == 0
            || old[0].Village != (siteX, siteZ))
            return null;
        return new(siteX, siteZ, cx, cz, old, fresh) { Trial = true };
    }

    /// <summary>Plans and lands a replacement of the village at the site. <c>null</c> where no village planted, or its swap declined.</summary>
    public RectI? ReplaceVillage(int siteX, int siteZ) =>
        PlanReplacement(siteX, siteZ) is { } swap ? ReplaceVillage(swap) : null;

    /// <summary>Whether <paramref name="swap"/>'s old run is still what its cell holds. False for a <see cref="VillageSwap.Trial">trial</see>.</summary>
    public bool IsCurrent(VillageSwap swap)
    {
        if (swap.Trial) return false;
        lock (_overlayGate)
            return IsPlanned(swap.CellX, swap.CellZ)
                && VillageRun(Cell(swap.CellX, swap.CellZ), swap.SiteX, swap.SiteZ) is { } run
                && RunIs(Cell(swap.CellX, swap.CellZ), run, swap.Old);
    }

    /// <summary>Whether a held run is exactly <paramref name="old"/> — the features a swap's plan read, in order.</summary>
    private static bool RunIs(WorldFeature[] held, (int First, int Last) run, IReadOnlyList<WorldFeature> old)
    {
        if (run.Last - run.First + 1 != old.Count) return false;
        for (int i = 0; i < old.Count; i++) if (!ReferenceEquals(held[run.First + i], old[i])) return false;
        return true;
    }

    private static (int First, int Last)? VillageRun(WorldFeature[] held, int siteX, int siteZ)
    {
        int first = Array.FindIndex(held, f => f.Village == (siteX, siteZ));
        if (first < 0) return null;
        return (first, Array.FindLastIndex(held, f => f.Village == (siteX, siteZ)));
    }

    private static (int minCx, int minCz, int maxCx, int maxCz) Window(RectI area) => (
        CellOf(area.MinX - MaxFeatureReach), CellOf(area.MinZ - MaxFeatureReach),
        CellOf(area.MaxX + MaxFeatureReach), CellOf(area.MaxZ + MaxFeatureReach));

    private WorldFeature[] Cell(int cx, int cz)
    {
        long key = CellKey(cx, cz);
        // TryGetValue first spares building a new memo on every hit; GetOrAdd may still run its
        // factory twice under a race, but only the stored Lazy is planned, so a cell is planned
        // once.
        var slot = _cells.TryGetValue(key, out var c) ? c : _cells.GetOrAdd(key, _ => Memo.Once(() => PlanCell(cx, cz)));
        return slot.Value;
    }

    private WorldFeature[] PlanCell(int cx, int cz)
    {
        Interlocked.Increment(ref _coldPlans);
        if (_sources.Count == 0) return [];
        var fence = Fence;
        // The fence is read once into a local so a Fence swapped mid-plan cannot split one cell's
        // decision.
        bool open = fence is null || fence(cx, cz);                                 // no fence reads as open
        if (open) Interlocked.Increment(ref _openPlans);
        var result = new List<WorldFeature>();
        foreach (var source in _sources)
        {
            if (!open && !_unfenced.Contains(source)) continue;
            // Each source draws from its own stream, mixed from the cell, the seed and its
            // StreamId, so adding or skipping one source leaves the others' plans unchanged; the
            // order of _sources still fixes the order of the result.
            var rng = new StructureRandom(Hash(cx, cz, _seed ^ source.StreamId));
            var ctx = new PlanContext(cx, cz, CellSize, _terrain, rng);
            long start = Stopwatch.GetTimestamp();
            source.Plan(ctx, result);
            long spent = Stopwatch.GetTimestamp() - start;
            Profile.AddOrUpdate(source.GetType().Name, spent, (_, total) => total + spent);
        }
        return result.ToArray();
    }

    /// <summary>Folds a cell's coordinates and a seed into one well-mixed value.</summary>
    private static ulong Hash(int x, int z, int seed)
    {
        ulong h = unchecked((uint)x * 11400714819323198485UL
                         ^  (uint)z * 14029467366897019727UL
                         ^  (uint)seed * 1609587929392839161UL);
        h ^= h >> 29;
        h *= 0xBF58476D1CE4E5B9UL;
        h ^= h >> 32;
        h *= 0x94D049BB133111EBUL;
        h ^= h >> 29;
        return h;
    }

    /// <summary>
    /// Plans every cell an area's reads need, in parallel.
    /// </summary>
    public void Warm(RectI area)
    {
        if (_sources.Count == 0) return;
        var (minCx, minCz, maxCx, maxCz) = Window(area);
        int across = maxCx - minCx + 1;
        // One flat index covers the window; e.g. 3 cells across, i=4 is column 1, row 1.
        Parallel.For(0, across * (maxCz - minCz + 1), i => Cell(minCx + i % across, minCz + i / across));
    }

    /// <summary>
    /// Everything the world has across an area: the planned features of every cell within <see cref="MaxFeatureReach"/> that touch it (less withheld wild places and buildings), the overlay, the laid layers, and this thread's own layer.
    /// </summary>
    public void Collect(RectI area, List<WorldFeature> results)
    {
        results.Clear();
        if (_sources.Count == 0) return;
        var (minCx, minCz, maxCx, maxCz) = Window(area);
        for (int cz = minCz; cz <= maxCz; cz++)
        {
            for (int cx = minCx; cx <= maxCx; cx++)
            {
                foreach (var f in Cell(cx, cz))
                {
                    if (!f.Touches(area)) continue;
                    if (f.WildPoi is { } site && Withheld(site)) continue;          // no wild place there
                    if (f is StructureFeature structure && Withheld(structure)) continue;   // the building isn't there
                    results.Add(f);
                }
            }
        }
        foreach (var f in Volatile.Read(ref _overlay))
            if (f.Touches(area)) results.Add(f);
        var mine = _threadLayer;
        // The thread-static slot is shared by every planner; a layer set through another planner
        // is ignored here.
        mine = ReferenceEquals(mine?.Planner, this) ? mine : null;
        // The table is read once so the indices from Near and the entries read match.
        var layers = Volatile.Read(ref _layers);                                    // one consistent table
        foreach (int slot in layers.Near(area))
        {
            var (key, features, paper) = layers.Laid[slot];
            // This thread's layer replaces the shared one of the same key rather than adding to
            // it.
            if (mine is not null && mine.Key == key) continue;                      // this thread's own layer stands in for it
            if (paper is { } b && !b.Overlaps(area)) continue;
            foreach (var f in features)
                if (f.Touches(area)) results.Add(f);
        }
        if (mine is not null)
        {
            if (mine.Bounds is { } own && !own.Overlaps(area)) return;
            foreach (var f in mine.Features)
                if (f.Touches(area)) results.Add(f);
        }
    }

    /// <summary>As <see cref="Collect"/>, but only when every cell the area needs is already planned; otherwise returns false with <paramref name="results"/> empty.</summary>
    public bool TryCollect(RectI area, List<WorldFeature> results)
    {
        results.Clear();
        // With no sources nothing is planned, so the read cannot miss.
        if (_sources.Count == 0) return true;
        var (minCx, minCz, maxCx, maxCz) = Window(area);
        for (int cz = minCz; cz <= maxCz; cz++)
            for (int cx = minCx; cx <= maxCx; cx++)
                if (!IsPlanned(cx, cz)) return false;
        Collect(area, results);
        return true;
    }

    /// <summary>
    /// A layer laid for one thread's reads only (<see cref="WithLayerOnThisThread"/>).
    /// </summary>
    private sealed record ThreadLayer(FeaturePlanner Planner, string Key, WorldFeature[] Features, RectI? Bounds);

    [ThreadStatic]
    private static ThreadLayer? _threadLayer;

    private sealed class ThreadLayerScope : IDisposable
    {
        private ThreadLayer? _before;
        public ThreadLayerScope(ThreadLayer? before) => _before = before;
        public void Dispose() => _threadLayer = _before;
    }

    public static readonly ConcurrentDictionary<string, long> Profile = new();

    /// <summary>Everything the world has at one block.</summary>
    public List<WorldFeature> At(int wx, int wz)
    {
        var list = new List<WorldFeature>();
        Collect(new RectI(wx, wz, wx, wz), list);
        return list;
    }

    /// <summary>What the world has at one block on top: the feature laid last there, which stamps
    /// over the rest; null where nothing stands.</summary>
    public WorldFeature? Get(int wx, int wz) => At(wx, wz) is { Count: > 0 } here ? here[^1] : null;

    /// <summary>The columns that fence an area of a Farlands plate: its rim, one column deep, each
    /// column once. Whatever stands on them is what breaks the plate's barrier.</summary>
    public static IEnumerable<(int X, int Z)> FarlandBarriersTouching(RectI area)
    {
        for (int x = area.MinX; x <= area.MaxX; x++)
        {
            yield return (x, area.MinZ);
            if (area.MaxZ != area.MinZ) yield return (x, area.MaxZ);
        }
        // The corners came with the two long rows, so the sides run between them.
        for (int z = area.MinZ + 1; z < area.MaxZ; z++)
        {
            yield return (area.MinX, z);
            if (area.MaxX != area.MinX) yield return (area.MaxX, z);
        }
    }

    /// <summary>
    /// Plans ahead of the walker: the unplanned cells within <paramref name="radiusCells"/> of the player's cell, nearest first, on up to <see cref="PlanAheadThreads"/> background threads. Returns at once; the task completes when the threads finish or are cancelled.
    /// </summary>
    public Task PlanAhead(int worldX, int worldZ, int radiusCells, CancellationToken cancel = default)
    {
        int cx = CellOf(worldX), cz = CellOf(worldZ);
        var wanted = new List<(int dist, int cx, int cz)>();
        for (int r = -radiusCells; r <= radiusCells; r++)
            for (int c = -radiusCells; c <= radiusCells; c++)
                if (!IsPlanned(cx + c, cz + r)) wanted.Add((c * c + r * r, cx + c, cz + r));
        if (wanted.Count == 0) return Task.CompletedTask;                           // the whole area already planned
        wanted.Sort((a, b) =>
        {
            int d = a.dist.CompareTo(b.dist);                                       // squared-distance rings outward from the player's cell
            if (d != 0) return d;
            d = a.cx.CompareTo(b.cx);
            return d != 0 ? d : a.cz.CompareTo(b.cz);
        });
        var done = new TaskCompletionSource();
        // running starts at the thread count; the last thread to finish completes the task,
        // whether by running out of cells, cancellation or failure.
        int next = -1, running = Math.Min(PlanAheadThreads, wanted.Count);
        for (int t = 0; t < Math.Min(PlanAheadThreads, wanted.Count); t++)
        {
            new Thread(() =>
            {
                try
                {
                    // A shared counter hands out cells in sorted order, so the nearest are taken
                    // first and none twice.
                    for (int i = Interlocked.Increment(ref next); i < wanted.Count; i = Interlocked.Increment(ref next))
                    {
                        if (cancel.IsCancellationRequested) break;
                        var (_, ccx, ccz) = wanted[i];
                        // One failing cell is logged and skipped so the rest still plan; its Lazy
                        // keeps the failure for later reads.
                        try { Cell(ccx, ccz); }
                        catch (Exception e) { Console.WriteLine($"Planning ahead of cell ({ccx},{ccz}) failed: {e.Message}"); }
                    }
                }
                finally { if (Interlocked.Decrement(ref running) == 0) done.TrySetResult(); }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "plan ahead" }.Start();
        }
        return done.Task;
    }

    /// <summary>A laid clearing: a stretch from <c>A</c> to <c>B</c> and how far out from it the ground is cleared.</summary>
    private readonly record struct Clearing(
        System.Numerics.Vector2 A, System.Numerics.Vector2 B, float Radius
    );

    /// <summary>A laid clearing's stroke: the two ends of the stretch, and how far out from it the clearing reached.</summary>
    public readonly record struct ClearingStroke(System.Numerics.Vector2 A, System.Numerics.Vector2 B, float Radius);

    /// <summary>A withheld building: its name and the point and reach it is withheld within.</summary>
    private readonly record struct WithheldBuilding(int X, int Z, int Reach, string Structure);

    /// <summary>Items bucketed by cell, in a fixed number of slots.</summary>
    private sealed class CellSlots<T>
    {
        /// <summary>
        /// Each slot holds every cell folded into it; lookups compare the full key, so two cells 64
        /// apart stay apart.
        /// </summary>
        private readonly (long Key, T[] Items)[]?[] _slots;

        public CellSlots(Dictionary<long, List<T>> cells)
        {
            _slots = new (long, T[])[4096][];
            foreach (var (key, items) in cells)
            {
                int slot = Fold((int)(key >> 32), (int)(uint)key);
                var held = _slots[slot];
                _slots[slot] = held is not null ? [.. held, (key, items.ToArray())] : [(key, items.ToArray())];
            }
        }

        public bool TryGet(int cx, int cz, out T[] items)
        {
            var slot = _slots[Fold(cx, cz)];
            if (slot is not null)
            {
                long key = CellKey(cx, cz);
                foreach (var (slotKey, found) in slot)
                {
                    if (slotKey == key)
                    {
                        items = found;
                        return true;
                    }
                }
            }
            items = [];
            return false;
        }

        public static readonly CellSlots<T> Empty = new(new Dictionary<long, List<T>>());
    }

    /// <summary>The clear squares by key, also indexed by every cell their padded square covers.</summary>
    private sealed class ClearSquareStore
    {
        private readonly Dictionary<string, RectI[]> _byKey;
        private readonly CellSlots<RectI> _byCell;

        private ClearSquareStore(Dictionary<string, RectI[]> byKey, CellSlots<RectI> byCell)
        {
            _byKey = byKey;
            _byCell = byCell;
            Count = byKey.Values.Sum(s => s.Length);
        }

        public int Count { get; }

        public IReadOnlyList<RectI> Of(string key) => _byKey.TryGetValue(key, out var squares) ? squares : Array.Empty<RectI>();

        public ClearSquareStore With(string key, IReadOnlyList<RectI> squares) => With([(key, squares)]);

        /// <summary>The store with each key's squares replaced; this same store when nothing changes.</summary>
        public ClearSquareStore With(IEnumerable<(string Key, IReadOnlyList<RectI> Squares)> many)
        {
            Dictionary<string, RectI[]>? byKey = null;
            foreach (var (key, squares) in many)
            {
                // Looking in byKey first means a key repeated in one batch compares against its
                // earlier value in that batch, not the store's.
                bool had = (byKey ?? _byKey).TryGetValue(key, out var old);
                if (squares.Count == 0 && !had) continue;
                if (had && old!.Length == squares.Count && old.SequenceEqual(squares)) continue;
                // The dictionary is copied only on the first real change, so an unchanged batch
                // returns this same store and callers can test by reference.
                byKey ??= new Dictionary<string, RectI[]>(_byKey);
                if (squares.Count == 0) byKey.Remove(key);
                else byKey[key] = squares.ToArray();
            }
            // Identity is the no-change signal SetClearSquares and WildPlacesFlippedBy rely on.
            if (byKey is null) return this;
            var byCell = new Dictionary<long, List<RectI>>();
            foreach (var squares in byKey.Values)
            {
                foreach (var square in squares)
                {
                    var padded = square.Expanded(ClearSquarePad);
                    for (int cz = CellOf(padded.MinZ); cz <= CellOf(padded.MaxZ); cz++)
                    {
                        for (int cx = CellOf(padded.MinX); cx <= CellOf(padded.MaxX); cx++)
                        {
                            long cell = CellKey(cx, cz);
                            if (!byCell.TryGetValue(cell, out var list)) byCell[cell] = list = new List<RectI>();
                            list.Add(square);
                        }
                    }
                }
            }
            return new ClearSquareStore(byKey, new CellSlots<RectI>(byCell));
        }

        /// <summary>Whether a clear square lies within the wild place's reach.</summary>
        public bool Withholds(WildPoiSite site)
        {
            if (Count == 0) return false;
            // A negative reach counts as zero. The cell index only covers squares padded by
            // ClearSquarePad, so it answers only when reach fits inside that pad; wider reaches
            // scan every square.
            long reach = Math.Max(0, site.Reach) + ClearSquareSlack;
            if (reach <= ClearSquarePad)
            {
                // The site's own cell is enough: any square within reach of it has a padded square
                // covering that cell. E.g. reach 16+100 ≤ 200.
                if (!_byCell.TryGet(site.X >> CellShift, site.Z >> CellShift, out var near)) return false;
                foreach (var square in near)
                    if (Reaches(square, site, reach)) return true;
                return false;
            }
            foreach (var squares in _byKey.Values)
                foreach (var square in squares)
                    if (Reaches(square, site, reach)) return true;
            return false;
        }

        private static bool Reaches(RectI square, WildPoiSite site, long reach)
        {
            // The gap from the site to the nearest edge on each axis, zero when inside; longs keep
            // the squares from overflowing.
            long dx = Math.Max(Math.Max(square.MinX - site.X, site.X - square.MaxX), 0);
            long dz = Math.Max(Math.Max(square.MinZ - site.Z, site.Z - square.MaxZ), 0);
            return dx * dx + dz * dz <= reach * reach;
        }

        public static readonly ClearSquareStore Empty = new(new Dictionary<string, RectI[]>(), CellSlots<RectI>.Empty);
    }

    /// <summary>The laid layers, indexed by the cells their bounds cover; a layer without bounds, or spread over too many cells, is read everywhere.</summary>
    private sealed class LayerTable
    {
        public const int MaxBucketCells = 64;
        private readonly CellSlots<int> _byCell;
        private readonly int[] _always;
        private readonly int[] _every;

        public (string Key, WorldFeature[] Features, RectI? Bounds)[] Laid { get; }

        public LayerTable((string Key, WorldFeature[] Features, RectI? Bounds)[] laid)
        {
            Laid = laid;
            _every = Enumerable.Range(0, laid.Length).ToArray();
            var byCell = new Dictionary<long, List<int>>();
            var always = new List<int>();
            for (int i = 0; i < laid.Length; i++)
            {
                // An empty or inverted bound cannot be bucketed, so the layer is read everywhere.
                if (laid[i].Bounds is not { } b || b.MaxX < b.MinX || b.MaxZ < b.MinZ)
                {
                    always.Add(i);
                    continue;
                }
                int minCx = b.MinX >> CellShift, maxCx = b.MaxX >> CellShift;
                int minCz = b.MinZ >> CellShift, maxCz = b.MaxZ >> CellShift;
                // A layer over more than 64 cells is read everywhere rather than filling many
                // buckets.
                if ((long)(maxCx - minCx + 1) * (maxCz - minCz + 1) > MaxBucketCells)
                {
                    always.Add(i);
                    continue;
                }
                for (int cz = minCz; cz <= maxCz; cz++)
                {
                    for (int cx = minCx; cx <= maxCx; cx++)
                    {
                        long cell = CellKey(cx, cz);
                        if (!byCell.TryGetValue(cell, out var list)) byCell[cell] = list = new List<int>();
                        list.Add(i);
                    }
                }
            }
            _byCell = new CellSlots<int>(byCell);
            _always = always.ToArray();
        }

        /// <summary>The indices of the layers that may touch <paramref name="area"/>, ascending.</summary>
        public int[] Near(RectI area)
        {
            if (Laid.Length == 0) return None;
            int minCx = area.MinX >> CellShift, maxCx = area.MaxX >> CellShift;
            int minCz = area.MinZ >> CellShift, maxCz = area.MaxZ >> CellShift;
            // With four or fewer layers, or an area over 256 cells, returning every index is
            // cheaper than merging buckets.
            if (Laid.Length <= 4 || maxCx < minCx || maxCz < minCz || (long)(maxCx - minCx + 1) * (maxCz - minCz + 1) > 256)
                return _every;
            int[]? single = null;
            List<int>? merged = null;
            for (int cz = minCz; cz <= maxCz; cz++)
            {
                for (int cx = minCx; cx <= maxCx; cx++)
                {
                    if (!_byCell.TryGet(cx, cz, out var hit)) continue;
                    if (single is null && merged is null) single = hit;
                    else
                    {
                        merged ??= single!.ToList();
                        merged.AddRange(hit);
                    }
                }
            }
            // A lone bucket is returned as stored, unsorted copying skipped; its indices were
            // added ascending.
            if (merged is null && _always.Length == 0) return single ?? None;
            merged ??= single is null ? new List<int>() : single.ToList();
            merged.AddRange(_always);
            // Sorting then dropping repeats gives each layer once, ascending, even when it sat in
            // several buckets.
            merged.Sort();
            var unique = new List<int>(merged.Count);
            foreach (int i in merged)
                if (unique.Count == 0 || unique[^1] != i) unique.Add(i);
            return unique.ToArray();
        }

        public static readonly LayerTable Empty = new([]);
        private static readonly int[] None = [];
    }
}
