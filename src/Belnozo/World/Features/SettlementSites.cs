/*
 * Picks at most one settlement site per village block of cells, places and names it, then layers
 * layout pins, layout draws and village edits over it and pairs settlements for roads. A lookup
 * runs In → Raw (a supplied per-cell source, or Plan → Winner → Choose → Site with its terrain
 * checks) → Finish (Pinned, Draw, Worn). Every stage is memoised as a Lazy in a concurrent
 * dictionary, so each cell, village, draw and pairing is worked out once across threads.
 * PinLayout, SetEdit and a change of the layout library version clear the derived caches under
 * _pinGate, while _raw, _winners and the raw pairings are never cleared. Road pairing links each
 * settlement to its three nearest peers, and proposers invert that relation; a legacy instance,
 * when given, supplies pairings and draws for ground sites.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Belnozo.World.Rivers;

namespace Belnozo.World.Features;

/// <summary>
/// Settlement siting on the cell grid, layout draws, and the road pairing between settlements.
/// </summary>
public sealed class SettlementSites
{
    /// <summary>
    /// Side length of the settlement grid.
    /// </summary>
    public const int CellSize = 1024;

    /// <summary>
    /// Distance kept clear of each cell edge: 1024 - 2 × 420 leaves a 184-wide band in the middle
    /// of the cell where site centres are drawn.
    /// </summary>
    private const int Inset = 420;

    public const int FootprintReach = 176;

    /// <summary>
    /// Seeds the per-cell random in Site and, offset by 7919, the rolls that rank a village's
    /// candidate cells.
    /// </summary>
    private readonly int _seed;
    /// <summary>
    /// Supplies the heights, sea level, rivers and biomes that every siting check reads.
    /// </summary>
    private readonly ITerrainSampler _terrain;

    /// <summary>
    /// Sky-island field. Cells with an island get no ground site.
    /// </summary>
    private readonly SkyIsles? _isles;

    /// <summary>True while sky islands carry no content; then any island blocks a site.</summary>
    private readonly bool _contentFreeIsles;

    /// <summary>
    /// Siting context. Its layouts size keep-outs and decide which town halls must stand dry.
    /// </summary>
    private readonly SitingContext? _siting;

    /// <summary>Terrain whose natural biome <see cref="SettlementSite.Biome"/> records.</summary>
    private readonly ITerrainSampler? _labels;

    /// <summary>Per-cell site source. Null keeps procedural <see cref="Site"/>.</summary>
    private readonly System.Func<int, int, SettlementSite?>? _sited;

    /// <summary>Decides whether sites with no pinned layout draw one.</summary>
    private readonly bool _drawsLayouts;

    /// <summary>Sky-ground verdicts. When set, only cells it governs get sites.</summary>
    private readonly ISkyGround? _sky;

    /// <summary>Older siting whose road pairing and layout draws ground sites keep.</summary>
    private readonly SettlementSites? _legacy;

    /// <summary>
    /// The heavy part of <see cref="In"/>, keyed by cell. Planning visits a cell and its
    /// neighbours one after another; this makes it happen once across calls and threads.
    /// </summary>
    private readonly ConcurrentDictionary<long, Lazy<SettlementSite?>> _raw = new();

    /// <summary>Finished answers, so <see cref="In"/> stays cheap.</summary>
    private readonly ConcurrentDictionary<long, Lazy<SettlementSite?>> _cache = new();

    /// <summary>
    /// What <see cref="Draw"/> rolled for each settlement of this world, made once.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), Lazy<string?>> _drawn = new();

    /// <summary>The layout library version the caches were built against.</summary>
    private int _libraryVersion = SettlementLayouts.Version;

    /// <summary>
    /// The cell that wins each village, with its site, keyed by village.
    /// </summary>
    private readonly ConcurrentDictionary<long, Lazy<(int X, int Z, SettlementSite Site)?>> _winners = new();

    /// <summary>
    /// Road neighbours of each settlement, keyed by settlement position.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), Lazy<SettlementSite[]>> _neighbours = new();

    /// <summary>
    /// Settlements that pick each target as a neighbour, keyed by target position.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), Lazy<SettlementSite[]>> _proposers = new();

    /// <summary>
    /// The same pairing over the sites in <see cref="_raw"/>, before pins, draws and edits.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), Lazy<SettlementSite[]>> _rawNeighbours = new();

    /// <summary>
    /// Proposer counterpart of _rawNeighbours, read by Next so layout draws depend only on the raw
    /// linkage.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), Lazy<SettlementSite[]>> _rawProposers = new();

    /// <summary>
    /// Village footprint in settlement cells.
    /// </summary>
    public const int VillageCellsWide = 4, VillageCellsDeep = 5;

    /// <summary>Cells in each village.</summary>
    public const int CellsPerVillage = 20;

    public const int VillageCellsAcross = 5;

    /// <summary>
    /// Border cells on each side of a village that never hold its site.
    /// </summary>
    private const int InnerMargin = 1;

    public const int SpacingCells = 3;

    public const int MinSpacingVoxels = 2888;

    /// <summary>Village edits, by site position.</summary>
    private volatile Dictionary<(int X, int Z), VillageEdit> _edits = new();

    /// <summary>
    /// Replaced as a whole array under _pinGate rather than changed in place, so readers loop over
    /// a stable snapshot without locking.
    /// </summary>
    private volatile LayoutPin[] _pins = [];
    /// <summary>
    /// Memo of Pinned by cell key, emptied whenever a pin is added.
    /// </summary>
    private readonly ConcurrentDictionary<long, SettlementSite> _pinned = new();
    /// <summary>
    /// Serialises every writer of pins, edits and the library version along with the cache clears
    /// that go with them.
    /// </summary>
    private readonly Lock _pinGate = new();

    /// <summary>
    /// Margin added to a site's radius when checking its ground, so the buildings around
    /// the square have room.
    /// </summary>
    private const int DryMargin = 16;

    /// <summary>Spacing of the probe grid laid over that margined disc.</summary>
    private const int WaterProbeStep = 8;

    /// <summary>
    /// Width of the outer band of the checked disc that may meet water.
    /// </summary>
    public const int BuildMargin = 24;

    /// <summary>
    /// Steepest vertical drop across a site's plot that is treated as buildable.
    /// </summary>
    public const int MaxSiteRelief = 15;

    /// <summary>Structure id whose placements mark a layout's central building footprint.</summary>
    public const string TownHallStructure = "town_hall";

    /// <summary>Half-width of the plot that must stand dry under a town hall.</summary>
    internal const int TownHallHalf = 22;

    /// <summary>Nearest other settlements a settlement links to by road.</summary>
    private const int Connections = 3;
    /// <summary>
    /// Half-width in cells of the square searched for road partners; it also sets MaxRoadLength to
    /// 7 × 1024 = 7168.
    /// </summary>
    private const int NeighbourCells = 7;

    public SettlementSites(
        int seed,
        ITerrainSampler terrain,
        SkyIsles? isles = null,
        bool contentFreeIsles = false,
        SitingContext? siting = default,
        ITerrainSampler? labels = null,
        System.Func<int, int, SettlementSite?>? sited = null,
        bool drawsLayouts = true,
        ISkyGround? sky = null,
        SettlementSites? legacy = null)
    {
        _seed = seed;
        _terrain = terrain;
        _isles = isles;
        _contentFreeIsles = contentFreeIsles;
        _siting = siting;
        _labels = labels;
        _sited = sited;
        _drawsLayouts = drawsLayouts;
        _sky = sky;
        _legacy = legacy;
    }

    /// <summary>
    /// Puts cellX in the high 32 bits and cellZ in the low 32; the uint cast stops a negative cellZ
    /// from sign-extending over them. Example: (1, -1) gives 0x00000001_FFFFFFFF, so distinct cells
    /// get distinct keys.
    /// </summary>
    private static long Key(int cx, int cz) => (long)cx << 32 ^ (uint)cz;

    /// <summary>The settlement sited in a cell, with pins, layout draws and edits applied.</summary>
    public SettlementSite? In(int cellX, int cellZ)
    {
        // Drops caches built against an older layout library before anything is read from them.
        EnsureCurrent();
        long key = Key(cellX, cellZ);
        // The TryGetValue path avoids allocating a closure on hits; when threads race, GetOrAdd
        // keeps one Lazy and everyone reads that one's Value.
        Lazy<SettlementSite?> lazy = _cache.TryGetValue(key, out var hit)
            ? hit
            : _cache.GetOrAdd(key, _ => Memo.Once(() => Finish(key, Raw(cellX, cellZ))));
        return lazy.Value;
    }

    /// <summary>The current form of a site that still stands at its place; otherwise the site as given.</summary>
    public SettlementSite Handed(SettlementSite site)
    {
        // Only a site at exactly the same position counts as still standing; if the cell now holds
        // nothing or a different site, the caller's copy is returned unchanged.
        if (In(FeaturePlanner.CellOf(site.X), FeaturePlanner.CellOf(site.Z)) is { } current
            && current.X == site.X && current.Z == site.Z)
            return current;
        return site;
    }

    private SettlementSite? Raw(int cellX, int cellZ)
    {
        long key = Key(cellX, cellZ);
        Lazy<SettlementSite?> lazy = _raw.TryGetValue(key, out var hit)
            ? hit
            : _raw.GetOrAdd(key, _ => Memo.Once(() => _sited == null ? Plan(cellX, cellZ) : Relabel(_sited(cellX, cellZ))));
        return lazy.Value;
    }

    /// <summary>
    /// Layers go on in a fixed order: pin, then draw, then edit. A site that already has a layout
    /// (pinned or from the source), or any site when draws are off, skips the draw.
    /// </summary>
    private SettlementSite? Finish(long key, SettlementSite? decided)
    {
        if (decided is not { } site)
            return null;

        SettlementSite chosen = _pins.Length == 0 ? site : Pinned(key, site);
        if (chosen.Layout != null || !_drawsLayouts)
            return Worn(chosen);

        // The draw is made from the unpinned site; Draw memoises by position, so both forms map to
        // the same roll.
        string? drawn = Draw(site);
        return Worn(drawn == null ? chosen : chosen with { Drawn = drawn });
    }

    private SettlementSite Worn(SettlementSite site)
    {
        // Reads the field once, so a concurrent SetEdit swapping the dictionary cannot change it
        // in the middle of the lookup.
        Dictionary<(int X, int Z), VillageEdit> edits = _edits;
        if (edits.Count <= 0 || !edits.TryGetValue((site.X, site.Z), out VillageEdit? edit))
            return site;
        return site with { Edit = edit };
    }

    /// <summary>Sets or, with null, clears the edit of the village at a site position.</summary>
    public bool SetEdit(int x, int z, VillageEdit? edit)
    {
        // Refuses an edit filed under a different position or one that reports a problem, and
        // nothing changes. Clearing a position that has no edit still returns true.
        if (edit != null && (edit.SiteX != x || edit.SiteZ != z || edit.Problem() != null))
            return false;

        lock (_pinGate)
        {
            // Copy-on-write: the new dictionary is built in full and then published, so lock-free
            // readers see either the old set or the new one.
            var edits = new Dictionary<(int X, int Z), VillageEdit>(_edits);
            if (edit == null)
                edits.Remove((x, z));
            else
                edits[(x, z)] = edit.Copy();
            _edits = edits;
            // Finished sites and pairings carry the Edit, so they are rebuilt; raw sites and
            // layout draws do not depend on edits and are kept.
            _cache.Clear();
            _neighbours.Clear();
            _proposers.Clear();
        }

        // Runs outside the lock, after the new edits have been published.
        VillageGroundFeature.ForgetSquaresOf(x, z);
        return true;
    }

    /// <summary>A copy of the edit of the village at a site position, or null.</summary>
    public VillageEdit? EditOf(int x, int z)
    {
        if (!_edits.TryGetValue((x, z), out VillageEdit? edit))
            return null;
        // Hands out a copy so callers cannot change the stored edit behind SetEdit's checks.
        return edit.Copy();
    }

    public int EditCount => _edits.Count;

    /// <summary>
    /// Double-checked: a volatile read makes the common case lock-free, and the second check under
    /// the lock stops two threads from both clearing. The version is written last, so a thread that
    /// sees it also sees the emptied caches.
    /// </summary>
    private void EnsureCurrent()
    {
        int version = SettlementLayouts.Version;
        if (version == Volatile.Read(ref _libraryVersion))
            return;

        lock (_pinGate)
        {
            if (_libraryVersion == version)
                return;
            _cache.Clear();
            _drawn.Clear();
            _neighbours.Clear();
            _proposers.Clear();
            Volatile.Write(ref _libraryVersion, version);
        }
    }

    /// <summary>Pins a layout on every site within a distance of a point.</summary>
    public void PinLayout(int x, int z, int within, string layout)
    {
        // Forwarded first, so the legacy instance, which supplies draws for ground sites, sees the
        // same pins.
        _legacy?.PinLayout(x, z, within, layout);
        lock (_pinGate)
        {
            // Pins only accumulate. Pinned takes the first matching pin in this order, so an
            // earlier pin wins over a later overlapping one.
            _pins = [.. _pins, new LayoutPin(x, z, within, layout)];
            _pinned.Clear();
            _neighbours.Clear();
            _proposers.Clear();
            _cache.Clear();
            _drawn.Clear();
        }
    }

    /// <summary>
    /// Same matching rule as Pinned but yields only the layout id. Resolve uses it to treat a
    /// neighbour's pinned layout as taken.
    /// </summary>
    private string? PinnedLayoutId(SettlementSite site)
    {
        foreach (LayoutPin pin in _pins)
        {
            long dx = site.X - pin.X;
            long dz = site.Z - pin.Z;
            // Squared distances are compared in long so large coordinate gaps or radii cannot
            // overflow int.
            if (dx * dx + dz * dz > (long)pin.Within * pin.Within)
                continue;
            // A pin naming a layout the library cannot resolve is skipped, and a later pin may
            // still match.
            SettlementLayout? layout = SettlementLayouts.Pinned(pin.Layout);
            if (layout != null)
                return layout.Id;
        }
        return null;
    }

    private SettlementSite Pinned(long key, SettlementSite site)
    {
        if (_pinned.TryGetValue(key, out SettlementSite known))
            return known;

        SettlementSite result = site;
        foreach (LayoutPin pin in _pins)
        {
            long dx = site.X - pin.X;
            long dz = site.Z - pin.Z;
            if (dx * dx + dz * dz > (long)pin.Within * pin.Within)
                continue;
            SettlementLayout? layout = SettlementLayouts.Pinned(pin.Layout);
            if (layout == null)
                continue;
            result = site with { Layout = pin.Layout };
            // KeepOut is only ever raised to fit the pinned layout, never shrunk below what siting
            // gave the site.
            result.KeepOut = MathF.Max(site.KeepOut, VillageFootprint.KeepOutFor(in result, [layout]));
            break;
        }
        // If another thread stored a result first, that stored result is returned, so every caller
        // agrees.
        return _pinned.GetOrAdd(key, result);
    }

    private SettlementSite? Relabel(SettlementSite? site)
    {
        if (site is not { } relabelled)
            return null;
        // Clears any Drawn value from the source, so layout draws always come from this instance's
        // Finish.
        if (relabelled.Drawn != null)
            relabelled = relabelled with { Drawn = null };
        // Sky sites keep their own biome; ground sites take the natural biome of _labels when it
        // is set.
        if (relabelled.IsSky)
            return relabelled;
        return _labels == null
            ? relabelled
            : relabelled with { Biome = _labels.NaturalBiome(relabelled.X, relabelled.Z) };
    }

    private SettlementSite? Plan(int cellX, int cellZ)
    {
        // Only a village's inner cells can host its site, and only the one cell that wins the
        // village actually does.
        if (!InnerCell(cellX, cellZ, out int villageX, out int villageZ))
            return null;
        if (Winner(villageX, villageZ) is { } won && won.X == cellX && won.Z == cellZ)
            return won.Site;
        return null;
    }

    private (int X, int Z, SettlementSite Site)? Winner(int villageX, int villageZ)
    {
        // The village choice is memoised, so all six inner cells of a village share a single
        // Choose run.
        return _winners.GetOrAdd(Key(villageX, villageZ), _ => Memo.Once(() => Choose(villageX, villageZ))).Value;
    }

    /// <summary>
    /// Forces the village choice ahead of time, so later cell lookups only read the memo.
    /// </summary>
    internal void Decide(int villageX, int villageZ)
    {
        Winner(villageX, villageZ);
    }

    /// <summary>
    /// Scans the square of cells from -cellRadius to cellRadius and lists each village that has an
    /// inner cell in it once, in order of first meeting, row by row along z.
    /// </summary>
    internal static List<(int X, int Z)> VillageCellsWithin(int cellRadius)
    {
        var seen = new HashSet<(int X, int Z)>();
        var villages = new List<(int X, int Z)>();
        for (int cz = -cellRadius; cz <= cellRadius; cz++)
        {
            for (int cx = -cellRadius; cx <= cellRadius; cx++)
            {
                if (InnerCell(cx, cz, out int villageX, out int villageZ) && seen.Add((villageX, villageZ)))
                    villages.Add((villageX, villageZ));
            }
        }
        return villages;
    }

    private static bool InnerCell(int cellX, int cellZ, out int villageX, out int villageZ)
    {
        // FloorDiv keeps negative cells in the right village. Example: cell (-1, 7) gives village
        // (-1, 1) and local (3, 2); local x must be 1 or 2, so the cell is a border cell.
        villageX = FloorDiv(cellX, VillageCellsWide);
        villageZ = FloorDiv(cellZ, VillageCellsDeep);
        int localX = cellX - villageX * VillageCellsWide;
        int localZ = cellZ - villageZ * VillageCellsDeep;
        return localX >= InnerMargin && localX < VillageCellsWide - InnerMargin
            && localZ >= InnerMargin && localZ < VillageCellsDeep - InnerMargin;
    }

    private (int X, int Z, SettlementSite Site)? Choose(int villageX, int villageZ)
    {
        // Inner block of 2 × 3 = 6 cells per village.
        int width = VillageCellsWide - 2 * InnerMargin;
        int depth = VillageCellsDeep - 2 * InnerMargin;
        var candidates = new List<(float Roll, int X, int Z)>(width * depth);
        for (int dz = 0; dz < depth; dz++)
        {
            for (int dx = 0; dx < width; dx++)
            {
                int cx = villageX * VillageCellsWide + InnerMargin + dx;
                int cz = villageZ * VillageCellsDeep + InnerMargin + dz;
                candidates.Add((Noise.Hash2(cx, cz, _seed + 7919), cx, cz));
            }
        }

        // Highest roll first, with ties broken by X and then Z, so the order and the winner are
        // the same every run.
        candidates.Sort((a, b) =>
        {
            int byRoll = b.Roll.CompareTo(a.Roll);
            if (byRoll != 0)
                return byRoll;
            int byX = a.X.CompareTo(b.X);
            return byX != 0 ? byX : a.Z.CompareTo(b.Z);
        });

        // The first candidate whose own Site succeeds wins. A village where every candidate fails
        // has no settlement.
        foreach (var candidate in candidates)
        {
            if (Site(candidate.X, candidate.Z) is { } site)
                return (candidate.X, candidate.Z, site);
        }
        return null;
    }

    /// <summary>
    /// Rounds toward negative infinity, unlike integer division; going through double is exact for
    /// every int.
    /// </summary>
    private static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);

    private SettlementSite? Site(int cellX, int cellZ)
    {
        // With sky verdicts present, cells they do not govern get no site at all, and governed
        // cells skip the island test.
        bool skyGoverned = _sky != null && _sky.Governs(cellX, cellZ);
        if (_sky != null && !skyGoverned)
            return null;

        // When islands carry no content, any island over the cell blocks it; otherwise only an
        // island In reports does.
        bool underIsle = !skyGoverned && (_contentFreeIsles
            ? _isles != null && _isles.Exists(cellX, cellZ)
            : _isles?.In(cellX, cellZ) != null);
        if (underIsle)
            return null;

        // Seeding from the cell hash makes the radius, all 12 position attempts and the name
        // repeat for a given cell and seed.
        var random = new StructureRandom(Hash(cellX, cellZ, _seed));
        int originX = cellX * CellSize + Inset;
        int originZ = cellZ * CellSize + Inset;
        int spread = CellSize - 2 * Inset;
        int radius = random.Range(86, 136);

        for (int attempt = 0; attempt < 12; attempt++)
        {
            int x = originX + random.Next(spread);
            int z = originZ + random.Next(spread);

            if (skyGoverned)
            {
                // A sky cell takes the first position with a verdict and builds a Plains pad at
                // the verdict's height, without any terrain checks.
                if (_sky!.Judge(x, z) is not { } verdict)
                    continue;
                // The name is drawn after the position draws, so it depends on how many attempts
                // came before.
                var pad = new SettlementSite(x, z, verdict.PadY, radius, MakeName(random), Biome.Plains,
                    float.PositiveInfinity, null, null, null, verdict.PadY);
                pad.KeepOut = VillageFootprint.KeepOutFor(in pad, _siting?.Layouts);
                return pad;
            }

            Biome biome = _terrain.NaturalBiome(x, z);
            if (biome == Biome.Ocean || biome == Biome.Mountains)
                continue;
            // Distant corrupted biomes are rejected, except the Scourlands.
            if (BiomeCorruption.IsFar(biome) && biome != Biome.Scourlands)
                continue;
            // Ground is tested over radius + DryMargin so that buildings around the square stay
            // dry. The town hall check comes second because IsBuildable can reject sooner.
            if (!IsBuildable(x, z, radius + DryMargin, out int anchor) || !TownHallStands(x, z))
                continue;

            Biome label = _labels == null ? biome : _labels.NaturalBiome(x, z);
            var site = new SettlementSite(x, z, anchor, radius, MakeName(random), label,
                float.PositiveInfinity, null, null, null, 0);
            site.KeepOut = VillageFootprint.KeepOutFor(in site, _siting?.Layouts);
            return site;
        }
        return null;
    }

    private bool TownHallStands(int x, int z)
    {
        // When any layout has a positive Chance, only those layouts are checked; otherwise all
        // are. Each distinct town hall offset is tested once, any wet plot rejects the position,
        // and layouts without a town hall let it pass.
        IReadOnlyList<SettlementLayout> layouts = _siting?.Layouts ?? SettlementLayouts.All;
        bool anyDrawable = layouts.Any(l => l.Chance > 0);
        List<(int X, int Z)>? checkedSpots = null;

        foreach (SettlementLayout layout in layouts)
        {
            if (anyDrawable && layout.Chance <= 0)
                continue;
            foreach (SettlementLayoutBuilding building in layout.Buildings)
            {
                if (!string.Equals(building.Structure, TownHallStructure, StringComparison.OrdinalIgnoreCase))
                    continue;
                var spot = (building.X, building.Z);
                checkedSpots ??= new List<(int X, int Z)>();
                if (checkedSpots.Contains(spot))
                    continue;
                checkedSpots.Add(spot);
                if (!DryPlot(x + building.X, z + building.Z))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Samples every second block over a 45 × 45 square (23 × 23 = 529 probes). Any probe at or
    /// below sea level, or on a river, fails the plot.
    /// </summary>
    private bool DryPlot(int cx, int cz)
    {
        for (int dz = -TownHallHalf; dz <= TownHallHalf; dz += 2)
        {
            for (int dx = -TownHallHalf; dx <= TownHallHalf; dx += 2)
            {
                int px = cx + dx;
                int pz = cz + dz;
                if (_terrain.NaturalHeight(px, pz) <= _terrain.SeaLevel)
                    return false;
                if (_terrain.IsRiver(px, pz))
                    return false;
            }
        }
        return true;
    }

    private bool IsBuildable(int x, int z, int radius, out int anchor)
    {
        anchor = 0;
        int centre = _terrain.NaturalHeight(x, z);
        // The centre must stand more than 3 above sea level and be off any river before the
        // costlier scans run.
        if (centre <= _terrain.SeaLevel + 3)
            return false;
        if (_terrain.IsRiver(x, z))
            return false;

        // Eight probes on a ring the size of the plaza, clamped to 18..30. Example: radius 116
        // gives 116 / 3 = 38, which is clamped to 30.
        int plaza = Math.Clamp(radius / 3, 18, 30);
        for (int i = 0; i < 8; i++)
        {
            float angle = i * MathF.Tau / 8f;
            int px = x + (int)(MathF.Cos(angle) * plaza);
            int pz = z + (int)(MathF.Sin(angle) * plaza);
            if (_terrain.IsRiver(px, pz))
                return false;
        }

        int low = centre, high = centre;
        int coreLow = centre, coreHigh = centre;
        // Example with radius 116: water is forbidden within 92 of the centre, and the anchor is
        // averaged over heights within 76. The outer 24-block band may be wet but still counts
        // toward relief.
        int dryReach = radius - BuildMargin;
        int coreReach = radius - DryMargin - BuildMargin;

        const int coarseStep = 32;
        int coarseLow = centre, coarseHigh = centre;
        // A coarse 32-step pass rejects steep ground cheaply before the 8-step pass, which does
        // many more terrain reads.
        for (int dz = -radius; dz <= radius; dz += coarseStep)
        {
            for (int dx = -radius; dx <= radius; dx += coarseStep)
            {
                if (dx * dx + dz * dz > radius * radius)
                    continue;
                int height = _terrain.NaturalHeight(x + dx, z + dz);
                coarseLow = Math.Min(coarseLow, height);
                coarseHigh = Math.Max(coarseHigh, height);
            }
        }
        if (coarseHigh - coarseLow > MaxSiteRelief)
            return false;

        for (int dz = -radius; dz <= radius; dz += WaterProbeStep)
        {
            for (int dx = -radius; dx <= radius; dx += WaterProbeStep)
            {
                int distSq = dx * dx + dz * dz;
                if (distSq > radius * radius)
                    continue;

                int px = x + dx;
                int pz = z + dz;
                int height = _terrain.NaturalHeight(px, pz);
                if (distSq <= dryReach * dryReach)
                {
                    if (height <= _terrain.SeaLevel)
                        return false;
                    if (_terrain.IsRiver(px, pz))
                        return false;
                    // Ground within 4 of sea level gets a full 9 × 9 check around the probe,
                    // catching water between grid points.
                    if (height <= _terrain.SeaLevel + 4)
                    {
                        for (int oz = -4; oz <= 4; oz++)
                        {
                            for (int ox = -4; ox <= 4; ox++)
                            {
                                if (_terrain.NaturalHeight(px + ox, pz + oz) <= _terrain.SeaLevel)
                                    return false;
                                if (_terrain.IsRiver(px + ox, pz + oz))
                                    return false;
                            }
                        }
                    }
                    if (distSq <= coreReach * coreReach)
                    {
                        coreLow = Math.Min(coreLow, height);
                        coreHigh = Math.Max(coreHigh, height);
                    }
                }
                low = Math.Min(low, height);
                high = Math.Max(high, height);
            }
        }
        // Relief is measured over the whole disc, outer band included, and low/high start at the
        // centre height.
        if (high - low > MaxSiteRelief)
            return false;

        // Midpoint of the core's lowest and highest heights, rounded down. Example: core 70..75
        // gives 72, which must still be more than 1 above sea level.
        anchor = coreLow + (coreHigh - coreLow) / 2;
        return anchor > _terrain.SeaLevel + 1;
    }

    /// <summary>
    /// Qualifier, opener and closer are joined as they stand, e.g. "Old " + "Oak" + "dale" = "Old
    /// Oakdale".
    /// </summary>
    private static string MakeName(StructureRandom random)
    {
        return Qualifiers[random.Next(Qualifiers.Length)]
            + Openers[random.Next(Openers.Length)]
            + Closers[random.Next(Closers.Length)];
    }

    /// <summary>
    /// Mixes the cell and seed through odd multipliers and xor-shift rounds into a single 64-bit
    /// seed for StructureRandom.
    /// </summary>
    private static ulong Hash(int x, int z, int seed)
    {
        ulong h = (uint)x * 11400714819323198485ul ^ (uint)z * 14029467366897019727ul ^ (uint)seed * 2870177450012600261ul;
        h = (h ^ h >> 29) * 13787848793156543929ul;
        h = (h ^ h >> 32) * 10723151780598845931ul;
        return h ^ h >> 29;
    }

    /// <summary>
    /// Same 18..30 clamp as the plaza ring in IsBuildable, applied to the site's own radius.
    /// </summary>
    public static int PlazaRadiusFor(SettlementSite site) => Math.Clamp(site.Radius / 3, 18, 30);

    /// <summary>The settlement whose disc holds a world position, if any.</summary>
    public SettlementSite? SiteAt(int wx, int wz)
    {
        // Only the settlement of the cell containing the position is checked against its disc.
        if (In(FeaturePlanner.CellOf(wx), FeaturePlanner.CellOf(wz)) is not { } site)
            return null;
        long dx = wx - site.X;
        long dz = wz - site.Z;
        if (dx * dx + dz * dz > (long)site.Radius * site.Radius)
            return null;
        return site;
    }

    /// <summary>The settlement nearest a world position within a number of cells.</summary>
    public SettlementSite? Nearest(int wx, int wz, int maxCellRadius = 6)
    {
        int cellX = FeaturePlanner.CellOf(wx);
        int cellZ = FeaturePlanner.CellOf(wz);
        var found = new List<SettlementSite>();
        SettlementSite? best = null;
        long bestDistSq = long.MaxValue;

        // Grows the square ring by ring. Once a site is found, limit shrinks to the rings its
        // distance can still cover. Example: best at 1500 found at ring 0 gives reach 1500 / 1024
        // + 1 = 2, so rings 1 and 2 are still searched.
        for (int limit = maxCellRadius, ring = 0; ring <= limit; ring++)
        {
            // Collect clears the list and refills the whole square, so inner cells are looked at
            // again on each ring.
            Collect(cellX, cellZ, ring, found);
            foreach (SettlementSite site in found)
            {
                long dx = site.X - wx;
                long dz = site.Z - wz;
                long distSq = dx * dx + dz * dz;
                if (distSq < bestDistSq)
                {
                    best = site;
                    bestDistSq = distSq;
                }
            }
            if (best.HasValue)
            {
                int reach = (int)(Math.Sqrt(bestDistSq) / CellSize) + 1;
                limit = Math.Min(maxCellRadius, Math.Max(ring, reach));
            }
        }
        return best;
    }

    public static float MaxRoadLength => NeighbourCells * CellSize;

    /// <summary>Fills <paramref name="results"/> with the settlements a settlement links to.</summary>
    public void NeighboursOf(SettlementSite origin, List<SettlementSite> results)
    {
        EnsureCurrent();
        results.Clear();
        results.AddRange(NeighboursMemo(origin, false));
    }

    /// <summary>
    /// raw picks the memo over unpinned, undrawn sites, which stays valid after pins and edits.
    /// </summary>
    private SettlementSite[] NeighboursMemo(SettlementSite origin, bool raw)
    {
        var memo = raw ? _rawNeighbours : _neighbours;
        var key = (origin.X, origin.Z);
        if (!memo.TryGetValue(key, out var lazy))
        {
            lazy = memo.GetOrAdd(key, _ => Memo.Once(() =>
            {
                var chosen = new List<SettlementSite>();
                ChooseNeighbours(origin, chosen, raw);
                return chosen.ToArray();
            }));
        }
        return lazy.Value;
    }

    private void ChooseNeighbours(SettlementSite origin, List<SettlementSite> results, bool raw)
    {
        int cellX = FeaturePlanner.CellOf(origin.X);
        int cellZ = FeaturePlanner.CellOf(origin.Z);
        // When a legacy instance exists, ground sites keep its pairing, mapped onto their current
        // forms.
        if (!raw && _legacy != null && !origin.IsSky)
        {
            ByLegacy(_legacy.NeighboursMemo(origin, false), results);
            return;
        }

        var candidates = new List<SettlementSite>();
        CollectFrom(raw, cellX, cellZ, NeighbourCells, candidates);
        results.Clear();
        // Outside the raw pairing, sky sites get no road partners.
        if (!raw && origin.IsSky)
            return;

        // Drops the origin itself, anything beyond MaxRoadLength, and sky sites unless both the
        // pairing is raw and the origin is sky.
        candidates.RemoveAll(s => (s.X == origin.X && s.Z == origin.Z)
            || Distance(origin, s) > MaxRoadLength
            || (s.IsSky && (!raw || !origin.IsSky)));
        // Nearest first, with ties broken by X and then Z, so the Connections (3) chosen are
        // stable across runs.
        candidates.Sort((a, b) =>
        {
            int byDistance = Distance(origin, a).CompareTo(Distance(origin, b));
            if (byDistance != 0)
                return byDistance;
            int byX = a.X.CompareTo(b.X);
            return byX != 0 ? byX : a.Z.CompareTo(b.Z);
        });
        for (int i = 0; i < Math.Min(Connections, candidates.Count); i++)
            results.Add(candidates[i]);
    }

    /// <summary>Fills <paramref name="results"/> with the settlements that link to a target.</summary>
    public void ProposersOf(SettlementSite target, List<SettlementSite> results)
    {
        EnsureCurrent();
        results.Clear();
        results.AddRange(ProposersMemo(target, false));
    }

    private SettlementSite[] ProposersMemo(SettlementSite target, bool raw)
    {
        var memo = raw ? _rawProposers : _proposers;
        var key = (target.X, target.Z);
        if (!memo.TryGetValue(key, out var lazy))
        {
            lazy = memo.GetOrAdd(key, _ => Memo.Once(() =>
            {
                var chosen = new List<SettlementSite>();
                ChooseProposers(target, chosen, raw);
                return chosen.ToArray();
            }));
        }
        return lazy.Value;
    }

    /// <summary>
    /// The inverse of ChooseNeighbours: a candidate in the same square counts only when its own
    /// neighbour list names the target, so the two relations agree.
    /// </summary>
    private void ChooseProposers(SettlementSite target, List<SettlementSite> results, bool raw)
    {
        int cellX = FeaturePlanner.CellOf(target.X);
        int cellZ = FeaturePlanner.CellOf(target.Z);
        if (!raw && _legacy != null && !target.IsSky)
        {
            ByLegacy(_legacy.ProposersMemo(target, false), results);
            return;
        }

        var candidates = new List<SettlementSite>();
        CollectFrom(raw, cellX, cellZ, NeighbourCells, candidates);
        results.Clear();
        if (!raw && target.IsSky)
            return;

        foreach (SettlementSite candidate in candidates)
        {
            if (candidate.X == target.X && candidate.Z == target.Z)
                continue;
            // Same sky filter as ChooseNeighbours, so a candidate skipped here could never have
            // listed the target.
            if (candidate.IsSky && !(raw && target.IsSky))
                continue;
            if (Distance(target, candidate) > MaxRoadLength)
                continue;
            if (NeighboursMemo(candidate, raw).Any(s => s.X == target.X && s.Z == target.Z))
                results.Add(candidate);
        }
    }

    /// <summary>
    /// Each legacy site is swapped for this instance's current site when a ground site still stands
    /// at the same position; otherwise the legacy site is kept.
    /// </summary>
    private void ByLegacy(SettlementSite[] before, List<SettlementSite> results)
    {
        results.Clear();
        foreach (SettlementSite old in before)
        {
            if (In(FeaturePlanner.CellOf(old.X), FeaturePlanner.CellOf(old.Z)) is { } current
                && !current.IsSky && current.X == old.X && current.Z == old.Z)
                results.Add(current);
            else
                results.Add(old);
        }
    }

    public static float Distance(SettlementSite a, SettlementSite b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Fills <paramref name="into"/> with the settlements in a square of cells.</summary>
    public void Collect(int cellX, int cellZ, int cellRadius, List<SettlementSite> into)
    {
        CollectFrom(false, cellX, cellZ, cellRadius, into);
    }

    /// <summary>
    /// Clears the list, then adds sites row by row over (2r + 1)² cells. raw reads planned sites
    /// before pins, draws and edits.
    /// </summary>
    private void CollectFrom(bool raw, int cellX, int cellZ, int cellRadius, List<SettlementSite> into)
    {
        into.Clear();
        for (int cz = cellZ - cellRadius; cz <= cellZ + cellRadius; cz++)
        {
            for (int cx = cellX - cellRadius; cx <= cellX + cellRadius; cx++)
            {
                SettlementSite? site = raw ? Raw(cx, cz) : In(cx, cz);
                if (site is { } found)
                    into.Add(found);
            }
        }
    }

    /// <summary>
    /// Every site linked to this one in either direction under the raw pairing, each position once.
    /// These are the sites whose draws must differ.
    /// </summary>
    private SettlementSite[] Next(SettlementSite site)
    {
        var linked = new List<SettlementSite>(NeighboursMemo(site, true));
        foreach (SettlementSite proposer in ProposersMemo(site, true))
        {
            if (!linked.Exists(s => s.X == proposer.X && s.Z == proposer.Z))
                linked.Add(proposer);
        }
        return linked.ToArray();
    }

    private string? Draw(SettlementSite site)
    {
        // Ground sites take the legacy instance's draw, so their layouts stay as before.
        if (_legacy != null && !site.IsSky)
            return _legacy.Draw(site);

        var key = (site.X, site.Z);
        Lazy<string?> lazy = _drawn.TryGetValue(key, out var hit)
            ? hit
            : _drawn.GetOrAdd(key, _ => Memo.Once(() => Resolve(site)));
        return lazy.Value;
    }

    private string? Resolve(SettlementSite site)
    {
        // With fewer than two layouts there is nothing to vary, so no draw is made.
        IReadOnlyList<SettlementLayout> layouts = SettlementLayouts.All;
        if (layouts.Count < 2)
            return null;

        var taken = new HashSet<string>(StringComparer.Ordinal);
        // Pinned neighbours always reserve their layout. Unpinned ones reserve their own draw only
        // when they outrank this site, which lets draws resolve in rank order through Draw's
        // recursion.
        foreach (SettlementSite other in Next(site))
        {
            string? pinned = PinnedLayoutId(other);
            if (pinned != null)
            {
                taken.Add(pinned);
            }
            else if (SettlementLayouts.Outranks(other, site))
            {
                string? drawn = Draw(other);
                if (drawn != null)
                    taken.Add(drawn);
            }
        }
        return SettlementLayouts.Choose(layouts, site, taken)?.Id;
    }

    private static readonly string[] Openers =
    [
        "Ash", "Bram", "Cold", "Dun", "East", "Fern", "Grey", "Holl", "Iron", "Kel",
        "Lang", "Mor", "North", "Oak", "Pine", "Raven", "Stone", "Thorn", "West", "Wyn",
    ];

    private static readonly string[] Closers =
    [
        "bury", "combe", "dale", "ford", "gate", "hollow", "mere", "reach", "stead", "thorpe",
        "vale", "watch", "wick", "wood",
    ];

    /// <summary>
    /// Four empty entries out of ten make an unqualified name the most common case; the others
    /// carry their own trailing space.
    /// </summary>
    private static readonly string[] Qualifiers =
    [
        "", "", "", "", "Upper ", "Lower ", "Little ", "Old ", "New ", "Far ",
    ];

    /// <summary>
    /// A pin: centre, radius in blocks, and the layout name to apply.
    /// </summary>
    private readonly record struct LayoutPin(int X, int Z, int Within, string Layout);
}
