using System.Runtime.CompilerServices;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Which pieces of the baked world two layouts actually disagree about,
/// WITHOUT painting anything of either into a column.
///
/// A swap is asked over what the features DECLARE: a homestead square's outline
/// and its tree-clear, village props, structures, farm plots, and any identity
/// a caller registered, as flat boxes or painted cells. A piece with no name
/// keeps one atom per instance and widens its whole bounds.
/// </summary>
public sealed class FeatureSwap
{
    /// <summary>
    /// The empty swap: no areas, nothing gone or came, no changes and nothing counted the same.
    /// </summary>
    public static FeatureSwap None { get; } = new(System.Array.Empty<RectI>(), System.Array.Empty<RectI>(), System.Array.Empty<RectI>(), false, 0);

    /// <summary>How far a protected wild tree reaches past the square, in columns —
    /// the band a changing square could touch that nothing authors a diff for.</summary>
    public const int TreeBanReach = 2;

    /// <summary>
    /// Last number handed to an anonymous feature; only Interlocked.Increment touches it, so
    /// parallel diffs never hand out one number twice.
    /// </summary>
    private static long _anonymous;

    private FeatureSwap(
        IReadOnlyList<RectI> areas,
        IReadOnlyList<RectI> gone,
        IReadOnlyList<RectI> came,
        bool changes,
        int same)
    {
        Areas = areas;
        Gone = gone;
        Came = came;
        Changes = changes;
        Same = same;
    }

    /// <summary>Every row a changed piece can read or reach: its widened area and
    /// the widened strips of changed painted cells.</summary>
    public IReadOnlyList<RectI> Areas { get; }

    /// <summary>Rows of pieces the earlier layout held more of: a removed atom's
    /// footprint, or a solid paint's removed strips.</summary>
    public IReadOnlyList<RectI> Gone { get; }

    /// <summary>Rows of pieces the later layout holds more of: an added atom's
    /// footprint, or a solid paint's added strips.</summary>
    public IReadOnlyList<RectI> Came { get; }

    /// <summary>Anything differs.</summary>
    public bool Changes { get; }

    /// <summary>Features and painted kinds the two layouts share unchanged.</summary>
    public int Same { get; }

    /// <summary>
    /// Tells the diff how a feature the census has no name for says itself. Keyed by
    /// reference in a weak table, so an identity dies with its feature and the diff
    /// adds no lifetime of its own to it.
    /// </summary>
    public static void Identify(WorldFeature feature, SwapIdentity identity) => Identities.AddOrUpdate(feature, identity);

    /// <summary>Does the diff say more about this feature than its bounds?</summary>
    public static bool Knows(WorldFeature feature) =>
        Identities.TryGetValue(feature, out _)
        || feature is HomesteadSquareFeature or VillagePropFeature or StructureFeature or FarmPlotFeature;

    private static readonly ConditionalWeakTable<WorldFeature, SwapIdentity> Identities = new();

    /// <summary>
    /// Held by reference, so the same anonymous instance gets the same number in both layouts and
    /// matches itself, while two equal-looking instances never match.
    /// </summary>
    private static readonly ConditionalWeakTable<WorldFeature, Box> Anonymous = new();

    private static readonly ConditionalWeakTable<StructureDefinition, string> Prints = new();

    /// <summary>
    /// A prefab's print: an authored prefab's is a hash of its DEFINITION, cached per
    /// definition; any other is its name and dimensions.
    /// </summary>
    private static string PrefabPrint(IPrefab prefab) => prefab is AuthoredPrefab authored
        ? Prints.GetValue(authored.Definition, definition => StableHash.Of(JsonSerializer.Serialize(definition)).ToString("x8"))
        : $"{prefab.Name}/{prefab.SizeX}x{prefab.SizeY}x{prefab.SizeZ}";

    /// <summary>Everything a structure's paint varies with, joined into one atom key.</summary>
    public static string StructureKey(StructureFeature s) => string.Join(
        '|',
        "S",
        s.GetType().Name,
        s.Name,
        s.OriginX,
        s.OriginZ,
        s.Rotation,
        s.GroundY,
        s.WorldSizeX,
        s.WorldSizeZ,
        s.Apron,
        s.TreeClearance,
        (int)s.PlatformSurface,
        (int)s.PlatformFiller,
        PrefabPrint(s.Prefab),
        s.InteriorFurniture?.Count ?? -1,
        s.InteriorClip?.Count ?? -1);

    /// <summary>An anonymous feature's identity: a fresh number per instance, held
    /// in a weak table so it lives exactly as long as the feature does.</summary>
    private sealed record Box(long Id);

    private sealed class Atom
    {
        /// <summary>
        /// Count is how many features share this key, so duplicates in one layout are diffed by
        /// multiplicity rather than collapsed.
        /// </summary>
        public string Key = "";
        public RectI? Area;
        /// <summary>
        /// Asked only when the atom differs and has no Area, so unchanged props never pay for
        /// computing their reach.
        /// </summary>
        public Func<RectI?>? LateArea;
        public RectI? Footprint;
        public int Count;

        /// <summary>The atom's Area, or the late asker's if it has none.</summary>
        public RectI? Reach => Area ?? LateArea?.Invoke();
    }

    /// <summary>Painted cells of one kind, with the reach they widen by and whether
    /// their changes also count as gone and came.</summary>
    private sealed class Paint
    {
        public int Reach;
        public bool Solid;
        public readonly List<RunSet> Sets = [];
    }

    /// <summary>What a layout holds, by identity: a feature's key names its kind and
    /// everything that varies with it, so two layouts' features decompose into atoms
    /// and the diff is what only one of them holds. A piece the census has no name
    /// for keeps one atom per piece.
    /// </summary>
    private sealed class Parts
    {
        public readonly Dictionary<string, Atom> Atoms = [];

        public void Add(string key, RectI? area, RectI? footprint, Func<RectI?>? late = null)
        {
            // A repeated key keeps the first instance's area and footprint; only the count grows.
            if (Atoms.TryGetValue(key, out var known)) known.Count++;
            else Atoms[key] = new Atom { Key = key, Area = area, LateArea = late, Footprint = footprint, Count = 1 };
        }

        /// <summary>
        /// An identified feature's cells, kept whole rather than hulled. One entry per
        /// KIND: several pieces of a kind add several sets, united on the way out.
        /// </summary>
        public readonly Dictionary<string, Paint> Paints = [];

        public void Add(string kind, RunSet cells, int reach, bool solid)
        {
            // Reach only grows and Solid only turns on as more sets of a kind arrive, so the kind
            // widens by its widest piece.
            if (!Paints.TryGetValue(kind, out var one)) Paints[kind] = one = new Paint { Reach = reach, Solid = solid };
            one.Sets.Add(cells);
            one.Reach = Math.Max(one.Reach, reach);
            one.Solid |= solid;
        }
    }

    private static Parts PartsOf(IReadOnlyList<WorldFeature> features)
    {
        var parts = new Parts();
        foreach (var feature in features)
        {
            // A registered identity wins over the built-in cases, even for a square, prop,
            // structure or plot.
            if (Identities.TryGetValue(feature, out var identity))
            {
                // With cells the feature is diffed cell by cell per kind; without, it becomes one
                // atom whose footprint counts as gone or came only when solid.
                if (identity.Cells is { } cells) parts.Add(identity.Kind, cells, identity.Reach, identity.Solid);
                else parts.Add(identity.Kind + "|" + identity.Key, feature.Bounds, identity.Solid ? feature.Bounds : default(RectI?));
                continue;
            }
            switch (feature)
            {
                case HomesteadSquareFeature square:
                    // A square's atom carries no area: its changed ground shows up through the
                    // tree-clear cells below instead.
                    parts.Add($"Q|{square.At.I},{square.At.J}|{square.Square}", null, null);
                    parts.Add("treeclear", square.TreeClear, TreeBanReach, false);
                    break;
                case VillagePropFeature village:
                    // Each prop is its own atom, so moving one prop of a village widens only that
                    // prop's reach.
                    foreach (var prop in village.Props)
                    {
                        parts.Add($"P|{prop.AssetId}|{prop.X}|{prop.Z}|{prop.Rotation}", null, null,
                            () => VillagePropFeature.ReachOf(prop));
                    }
                    break;
                case StructureFeature structure:
                    parts.Add(StructureKey(structure), structure.Bounds, structure.Footprint);
                    break;
                case FarmPlotFeature plot:
                    parts.Add("plot", RunSet.FromCells(plot.Cells), 1, false);
                    break;
                default:
                    // The number is drawn once per instance and then reused from the weak table.
                    var box = Anonymous.GetValue(feature, _ => new Box(Interlocked.Increment(ref _anonymous)));
                    // Bounds is in the key too, so an instance that moved counts as one gone and
                    // one came.
                    parts.Add($"?|{feature.GetType().Name}|{box.Id}|{feature.Bounds}", feature.Bounds, null);
                    break;
            }
        }
        return parts;
    }

    public static FeatureSwap Diff(IReadOnlyList<WorldFeature> before, IReadOnlyList<WorldFeature> after)
    {
        var bp = PartsOf(before);
        var ap = PartsOf(after);
        var areas = new List<RectI>();
        var gone = new List<RectI>();
        var came = new List<RectI>();
        var changes = false;
        var same = 0;
        // Ordinal order keeps the output rects in the same order run to run, whatever the
        // dictionaries hold.
        foreach (var key in bp.Atoms.Keys.Union(ap.Atoms.Keys).Order(StringComparer.Ordinal))
        {
            bp.Atoms.TryGetValue(key, out var before1);
            ap.Atoms.TryGetValue(key, out var after1);
            // Example: 3 before and 1 after adds 1 to Same and reports the key once, from the
            // before atom, under Gone.
            var (l, r) = (before1?.Count ?? 0, after1?.Count ?? 0);
            // Same counts matched instances, so a key held 2 and 2 adds 2.
            same += Math.Min(l, r);
            if (l == r) continue;
            changes = true;
            // The side holding more supplies the area and footprint, so a removed piece reports
            // where it was, an added one where it is.
            var atom = l > r ? before1! : after1!;
            if (atom.Reach is { } reach) areas.Add(reach);
            if (atom.Footprint is { } footprint) (l > r ? gone : came).Add(footprint);
        }
        foreach (var part in bp.Paints.Keys.Union(ap.Paints.Keys).Order(StringComparer.Ordinal))
        {
            bp.Paints.TryGetValue(part, out var b);
            ap.Paints.TryGetValue(part, out var a);
            // A kind missing on one side unites to an empty set, so its whole other side becomes
            // removed or added.
            var before2 = RunSet.Union(b?.Sets ?? []);
            var after2 = RunSet.Union(a?.Sets ?? []);
            var reach = Math.Max(b?.Reach ?? 0, a?.Reach ?? 0);
            var solid = (b?.Solid ?? false) || (a?.Solid ?? false);
            var removed = new List<CellRun>();
            var added = new List<CellRun>();
            RunSet.Difference(before2, after2, removed, added);
            // A painted kind with identical cells counts once toward Same, however many pieces
            // painted it.
            if (removed.Count == 0 && added.Count == 0)
            {
                same++;
                continue;
            }
            changes = true;
            foreach (var run in removed) areas.Add(Widened(run, reach));
            foreach (var run in added) areas.Add(Widened(run, reach));
            // Only solid kinds feed gone and came; others widen the areas alone.
            if (solid)
            {
                foreach (var run in removed) gone.Add(Widened(run, reach));
                foreach (var run in added) came.Add(Widened(run, reach));
            }
        }
        return changes
            ? new FeatureSwap(Stacked(areas), Stacked(gone), Stacked(came), true, same)
            // One shared empty array per side: nothing here mutates what it was handed.
            : new FeatureSwap(Array.Empty<RectI>(), Array.Empty<RectI>(), Array.Empty<RectI>(), false, same);
    }

    /// <summary>
    /// Widens the swap by wild places the diff cannot see: every place's bounds joins
    /// the areas, and a structure's footprint or a wall's bounds joins came when the
    /// place is far, gone otherwise.
    /// </summary>
    public FeatureSwap WithWildPlaces(
        IReadOnlyList<(WorldFeature Place, bool Far)> places)
    {
        // Returned as is, so Changes stays false for an unchanged swap with no places.
        if (places.Count == 0) return this;
        var areas = new List<RectI>(Areas);
        var gone = new List<RectI>(Gone);
        var came = new List<RectI>(Came);
        foreach (var (piece, far) in places)
        {
            areas.Add(piece.Bounds);
            RectI? footprint = piece switch
            {
                StructureFeature structure => structure.Footprint,
                VillageWallFeature wall => wall.Bounds,
                _ => null,
            };
            if (footprint is not { } held) continue;
            (far ? came : gone).Add(held);
        }
        // Any place at all marks the swap as changed, even when the diff had none.
        return new FeatureSwap(Stacked(areas), Stacked(gone), Stacked(came), true, Same);
    }

    /// <summary>A swap of changed ground alone: the areas given, nothing gone and nothing come.</summary>
    public static FeatureSwap From(IReadOnlyList<RectI> areas) =>
        areas.Count == 0 ? None : new FeatureSwap(Stacked([.. areas]), [], [], true, 0);

    /// <summary>A run's row as a rect, grown by reach on every side.</summary>
    private static RectI Widened(CellRun run, int reach) => new(
        run.X0 - reach, run.Z - reach, run.X0 + run.Len - 1 + reach, run.Z + reach);

    /// <summary>
    /// Greedy row merge of exact rects — atoms, and the divergent strips the painted
    /// atoms yield. It merges only rects identical in both x extents and overlapping
    /// or adjacent in z, so the union is the same cells.
    /// </summary>
    private static List<RectI> Stacked(List<RectI> rects)
    {
        var stacked = new List<RectI>();
        foreach (var arm in rects
            .GroupBy(r => (r.MinX, r.MaxX))
            .OrderBy(g => g.Key.MinX).ThenBy(g => g.Key.MaxX))
        {
            RectI? open = null;
            foreach (var strip in arm.OrderBy(r => r.MinZ).ThenBy(r => r.MaxZ))
            {
                // The + 1 also joins strips that merely touch, since rects here are inclusive in
                // both axes.
                if (open is { } o && strip.MinZ <= o.MaxZ + 1)
                {
                    // Sorted by MinZ, so o.MinZ is already the least; only MaxZ can grow.
                    open = new RectI(o.MinX, o.MinZ, o.MaxX, Math.Max(o.MaxZ, strip.MaxZ));
                    continue;
                }
                if (open is { } shut) stacked.Add(shut);
                open = strip;
            }
            if (open is { } left) stacked.Add(left);
        }
        return stacked;
    }

    /// <summary>
    /// The chunk-aligned rects covering every area grown by the margin, merged per
    /// chunk row; columns counts the chunks they hold.
    /// </summary>
    public IReadOnlyList<RectI> GroundRects(int margin, out int columns)
    {
        var byRow = new SortedDictionary<int, List<(int, int)>>();
        foreach (var area in Areas)
        {
            var grown = area.Expanded(margin);
            // Floor division keeps negative coordinates in the right chunk: x -1 falls in chunk
            // -1, not 0.
            var x0 = VoxelWorld.FloorDiv(grown.MinX, 32);
            var x1 = VoxelWorld.FloorDiv(grown.MaxX, 32);
            var z0 = VoxelWorld.FloorDiv(grown.MinZ, 32);
            var z1 = VoxelWorld.FloorDiv(grown.MaxZ, 32);
            for (var cz = z0; cz <= z1; cz++)
            {
                // An area spanning several chunk rows adds its x span to each of them.
                if (!byRow.TryGetValue(cz, out var spans)) byRow[cz] = spans = [];
                spans.Add((x0, x1));
            }
        }
        var rects = new List<RectI>();
        var total = 0;
        foreach (var (row, spans) in byRow)
        {
            // Sorting by start chunk lets one pass merge overlapping or adjacent spans; byRow only
            // holds rows with at least one span, so spans[0] exists.
            spans.Sort();
            var (first, last) = spans[0];

            void Close()
            {
                // Chunk indices back to inclusive block coordinates: chunks 2..3 in row 1 give x
                // 64..127, z 32..63.
                rects.Add(new RectI(first * 32, row * 32, (last + 1) * 32 - 1, (row + 1) * 32 - 1));
                // Merged spans never overlap within a row, so total counts every chunk once.
                total += last - first + 1;
            }

            for (var s = 1; s < spans.Count; s++)
            {
                if (spans[s].Item1 <= last + 1)
                {
                    last = Math.Max(last, spans[s].Item2);
                }
                else
                {
                    Close();
                    (first, last) = spans[s];
                }
            }
            Close();
        }
        columns = total;
        return rects;
    }
}
