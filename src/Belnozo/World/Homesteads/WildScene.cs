using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The claim-time answer for one window of ground: the keep-outs gathered once
/// into a read-only spatial index, and `Check` deciding an anchored square's
/// verdict against them, the sampled land and the world rim.
/// </summary>
/// <remarks>
/// <para>
/// The scene holds the keep-outs that can reach into its window, each with its
/// margin fixed, bucketed so a probe reads only what lies near it.
/// </para>
/// <para>
/// The land is sampled once, through one `LandGrid`, and every verdict reads
/// the dry and unstandable shares from that grid.
/// </para>
/// <para>
/// Immutable once built: `Check` leaves nothing behind apart from a per-thread
/// scratch list, so several threads can share one scene.
/// </para>
/// </remarks>
/// <seealso cref="WildVerdict"/>
/// <seealso cref="WildKeepOut"/>
/// <seealso cref="IWildSource"/>
/// <seealso cref="LandGrid"/>
/// <seealso cref="WildProviders"/>
/// <seealso cref="HomesteadRules"/>
public sealed class WildScene
{
    /// <summary>
    /// A cap on the keep-out offenders listed in one verdict. Only keep-outs
    /// are dropped past the cap; a middle, water, unstandable or edge entry is
    /// always kept.
    /// </summary>
    public const int MaxOffenders = 32;

    /// <summary>
    /// One leg of the intruder index, in voxels. A keep-out is posted in every
    /// leg its reach touches, so a probe reads what lies near it and never the
    /// world.
    /// </summary>
    private const int BucketSize = 256;

    /// <summary>
    /// How much farther the collecting box reaches than the widest margin.
    /// </summary>
    private const int CollectSlack = 60;

    /// <summary>
    /// Each thread's candidate list, so concurrent probes never write into one
    /// another's answer and no list is allocated per probe.
    /// </summary>
    [ThreadStatic]
    private static List<int>? _found;

    private readonly HomesteadRules _rules;
    private readonly WildKeepOut[] _keepOuts;

    /// <summary>
    /// Each keep-out's margin, contiguous, read by the verdict and the index.
    /// </summary>
    private readonly int[] _margins;

    private readonly int[][] _buckets;
    private readonly int _bucketsX;
    private readonly int _bucketsZ;
    private readonly int _bucketMinX;
    private readonly int _bucketMinZ;
    private readonly LandGrid _land;
    private readonly RingsSnapshot _rings;
    private readonly int _span;

    /// <summary>
    /// How far past an anchored square the window must reach for the scene to
    /// answer for that square.
    /// </summary>
    private readonly int _coverPad;

    private WildScene(
        RectI window,
        HomesteadRules rules,
        SceneKey key,
        IWildKeepOut[] keepOuts,
        LandGrid land,
        RingsSnapshot rings)
    {
        Window = window;
        _rules = rules;
        Key = key;
        _land = land;
        _rings = rings;
        _span = rules.Span;
        _coverPad = CoverPad(rules);

        _keepOuts = Array.ConvertAll(keepOuts, keepOut => Fixed(keepOut, rules));
        _margins = new int[_keepOuts.Length];
        for (int i = 0; i < _keepOuts.Length; i++)
        {
            _margins[i] = _keepOuts[i].Margin;
        }

        // A bucket grid covering exactly the window is enough. Register clamps every reach into
        // it, and Check is only reached for squares that Covers has already placed inside the
        // window.
        _bucketMinX = FloorDiv(window.MinX, BucketSize);
        _bucketMinZ = FloorDiv(window.MinZ, BucketSize);
        _bucketsX = FloorDiv(window.MaxX, BucketSize) - _bucketMinX + 1;
        _bucketsZ = FloorDiv(window.MaxZ, BucketSize) - _bucketMinZ + 1;
        var lists = new List<int>[_bucketsX * _bucketsZ];
        for (int index = 0; index < _keepOuts.Length; index++)
        {
            Register(lists, index);
        }
        _buckets = new int[lists.Length][];
        for (int i = 0; i < lists.Length; i++)
        {
            _buckets[i] = lists[i]?.ToArray() ?? Array.Empty<int>();
        }
    }

    /// <summary>What is reported over, sampled once and shared by every verdict.</summary>
    public RectI Window { get; }

    /// <summary>What a retained answer keys on.</summary>
    public SceneKey Key { get; }

    /// <summary>The rules the verdicts are read under.</summary>
    public HomesteadRules Rules => _rules;

    /// <summary>Every settled keep-out in the scene, with its margin.</summary>
    public IReadOnlyList<IWildKeepOut> KeepOuts => _keepOuts;

    /// <summary>How many land samples the scene took.</summary>
    public int LandSamples => _land.Samples;

    /// <summary>
    /// The key a scene built over this window would carry.
    /// </summary>
    /// <param name="generator">The generator whose feature versions are read.</param>
    /// <param name="window">The voxel window the scene reports over.</param>
    /// <param name="rules">The claim rules, clamped into the key.</param>
    /// <param name="ledgerVersion">The story ledger's version, folded into the key.</param>
    /// <param name="extra">The roster-class sources whose prints are folded in.</param>
    /// <returns>The scene key.</returns>
    public static SceneKey KeyFor(
        TerrainGenerator generator,
        RectI window,
        HomesteadRules rules,
        long ledgerVersion = 0,
        IReadOnlyList<IWildSource>? extra = null)
    {
        FeaturePlanner planner = generator.Features;
        return new SceneKey(
            planner.Version,
            planner.Overlaid.Count,
            planner.Clearings,
            planner.WithheldBuildings,
            ledgerVersion,
            WorldRings.Snapshot.Version,
            window,
            rules.Clamped(),
            SourcesPrint(extra));
    }

    /// <summary>
    /// Builds a scene over the window from the generator's features,
    /// settlements and story, plus any extra sources.
    /// </summary>
    /// <param name="generator">The generator.</param>
    /// <param name="window">The window the scene reports over.</param>
    /// <param name="extra">The roster-class sources to fold in.</param>
    /// <param name="rules">The claim rules.</param>
    /// <param name="ledgerVersion">The story ledger's version, folded into the key.</param>
    /// <returns>A scene over the requested window.</returns>
    public static WildScene Build(
        TerrainGenerator generator,
        RectI window,
        IReadOnlyList<IWildSource>? extra,
        HomesteadRules rules,
        long ledgerVersion = 0)
        => Build(generator, window, extra, rules, ledgerVersion, null);

    /// <summary>
    /// Whether every feature cell the window's gathering box can draw from has
    /// already been planned.
    /// </summary>
    public static bool IsWarm(TerrainGenerator generator, RectI window, HomesteadRules rules)
    {
        FeaturePlanner planner = generator.Features;
        // With no feature sources there is nothing to plan, so the window counts as warm straight
        // away.
        if (planner.Sources.Count == 0)
        {
            return true;
        }
        RectI gathering = window.Expanded(rules.Clamped().WidestMarginVoxels + CollectSlack);
        // The 1024-voxel border around the gathering box is checked as well, so a feature planned
        // in a nearby cell that spills into the box is not missed.
        for (int cz = FeaturePlanner.CellOf(gathering.MinZ - 1024); cz <= FeaturePlanner.CellOf(gathering.MaxZ + 1024); cz++)
        {
            for (int cx = FeaturePlanner.CellOf(gathering.MinX - 1024); cx <= FeaturePlanner.CellOf(gathering.MaxX + 1024); cx++)
            {
                if (!planner.IsPlanned(cx, cz))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Builds the scene only when <see cref="IsWarm"/> holds; otherwise null.
    /// </summary>
    public static WildScene? TryBuild(
        TerrainGenerator generator,
        RectI window,
        IReadOnlyList<IWildSource>? extra,
        HomesteadRules rules,
        long ledgerVersion = 0)
        => IsWarm(generator, window, rules) ? Build(generator, window, extra, rules, ledgerVersion) : null;

    /// <summary>
    /// The one land sample an in-game scene is built from, split out so a
    /// caller can sample once and build from it.
    /// </summary>
    internal static LandGrid SampleLand(
        TerrainGenerator generator,
        RectI window,
        HomesteadRules rules)
        => LandGrid.Sample(generator, window, rules.Clamped());

    internal static WildScene Build(
        TerrainGenerator generator,
        RectI window,
        IReadOnlyList<IWildSource>? extra,
        HomesteadRules rules,
        long ledgerVersion,
        LandGrid? land)
    {
        // Building a scene is refused until the rivers are ready. Asking for a scene any earlier
        // would block on the river network.
        if (!generator.RiversReady)
        {
            throw new InvalidOperationException(
                "The wild scene is built only once the rivers are ready (HR4): a cold ask blocks on the river network.");
        }

        // The rules are clamped once here, so the key, the margins and the land sample all read
        // the same clamped values.
        rules = rules.Clamped();
        SceneKey key = KeyFor(generator, window, rules, ledgerVersion, extra);
        RingsSnapshot rings = WorldRings.Snapshot;

        // Warm the cells under the collecting box, then gather their features.
        RectI collecting = window.Expanded(rules.WidestMarginVoxels + CollectSlack);
        generator.Features.Warm(collecting);
        var cells = new List<WorldFeature>();
        generator.Features.Collect(collecting, cells);

        // Settlements are sought wider than the collection box, so every
        // settlement whose keep-out can reach the window is found.
        double walk = Math.Ceiling(363d);
        // Settlements are looked for farther out than the features are collected, so a settlement
        // whose keep-out reaches into the window is found even when its site lies outside the
        // collecting box.
        RectI seeking = window.Expanded((int)walk + rules.WidestMarginVoxels + CollectSlack);
        var sites = new List<SettlementSite>();
        for (int cz = FeaturePlanner.CellOf(seeking.MinZ); cz <= FeaturePlanner.CellOf(seeking.MaxZ); cz++)
        {
            for (int cx = FeaturePlanner.CellOf(seeking.MinX); cx <= FeaturePlanner.CellOf(seeking.MaxX); cx++)
            {
                SettlementSite? planted = generator.Settlements.In(cx, cz);
                if (planted is SettlementSite site)
                {
                    sites.Add(site);
                }
            }
        }

        var shapes = new List<IWildKeepOut>();
        WildProviders.Villages(generator, sites, rules, shapes);
        WildProviders.Features(cells, sites, rules, shapes);
        WildProviders.Story(generator.Features, rules, shapes);
        var context = new WildContext(generator, collecting, rules);
        foreach (IWildSource source in extra ?? Array.Empty<IWildSource>())
        {
            source.Contribute(context, shapes);
        }

        // Drop what cannot reach the window, read at each keep-out's fixed
        // margin plus one unit of tolerance.
        var kept = new List<IWildKeepOut>();
        SquareBox over = SquareBox.OfRect(window);
        foreach (IWildKeepOut shape in shapes)
        {
            // The margin is clamped here before the reach test, so the test uses the same margin
            // the verdict will later read.
            WildKeepOut fixedShape = Fixed(shape, rules);
            if (fixedShape.Shape.IsEmpty)
            {
                continue;
            }
            // This is written as "not greater than" so that a gap which is not a number keeps the
            // shape instead of dropping it.
            if (!(SquareGeometry.Gap(over, fixedShape.Shape.Bounds) > fixedShape.Margin + 1))
            {
                kept.Add(fixedShape);
            }
        }

        LandGrid grid = land ?? LandGrid.Sample(generator, window, rules);
        return new WildScene(window, rules, key, kept.ToArray(), grid, rings);
    }

    /// <summary>
    /// Builds a scene from keep-outs already taken to the shape-and-margin
    /// interface, over an optional generator. With no generator the key's
    /// numbers are zero, so such a scene can only be compared against itself.
    /// </summary>
    /// <param name="window">The window the scene reports over.</param>
    /// <param name="shapes">The keep-outs.</param>
    /// <param name="rules">The claim rules.</param>
    /// <param name="land">
    /// One answer per column; absent, every column is dry and standable.
    /// </param>
    /// <param name="generator">The generator the key reads from; null gives a zeroed key.</param>
    /// <param name="extra">Sources to fold in; they need the generator.</param>
    /// <param name="rings">Absent, the live snapshot is read.</param>
    public static WildScene FromShapes(
        RectI window,
        IReadOnlyList<IWildKeepOut> shapes,
        HomesteadRules rules,
        Func<int, int, LandSample>? land = null,
        TerrainGenerator? generator = null,
        IReadOnlyList<IWildSource>? extra = null,
        RingsSnapshot? rings = null)
    {
        rules = rules.Clamped();
        var shown = new List<IWildKeepOut>(shapes);

        if (extra is not null && extra.Count > 0)
        {
            // Extra sources read the world through the context, so without a generator the call
            // fails here instead of building a scene that ignores them.
            if (generator is null)
            {
                throw new ArgumentException("a source that reads the world needs the generator", nameof(generator));
            }
            var context = new WildContext(generator, window.Expanded(rules.WidestMarginVoxels + CollectSlack), rules);
            foreach (IWildSource source in extra)
            {
                source.Contribute(context, shown);
            }
        }

        // With no land function, every column is dry and standable, so only keep-outs and the
        // world rim can fail a square.
        LandGrid grid = LandGrid.Sample(land ?? (static (_, _) => new LandSample(true, false)), window, rules);
        SceneKey key = generator is null
            ? new SceneKey(0, 0, 0, 0, 0, 0, window, rules, SourcesPrint(extra))
            : KeyFor(generator, window, rules, 0, extra);
        return new WildScene(
            window,
            rules,
            key,
            shown.Select(shape => Fixed(shape, rules)).Where(shape => !shape.Shape.IsEmpty).ToArray(),
            grid,
            rings ?? WorldRings.Snapshot);
    }

    /// <summary>Adds one keep-out's reach into every leg it touches.</summary>
    private void Register(List<int>?[] lists, int index)
    {
        KeepOutShape shape = _keepOuts[index].Shape;
        // The one extra voxel matches the "margin plus one" tolerance used when keep-outs are
        // dropped in Build, so anything kept there is also posted to a bucket here.
        double reach = _margins[index] + 1;

        void Put(double minX, double minZ, double maxX, double maxZ)
        {
            // Parts of a reach that fall outside the window are clamped to the edge buckets. A
            // keep-out beyond the window is still posted to the nearest edge bucket.
            int fr = Math.Max(0, FloorDiv((int)Math.Floor(minX - reach), BucketSize) - _bucketMinX);
            int to = Math.Min(_bucketsX - 1, FloorDiv((int)Math.Ceiling(maxX + reach), BucketSize) - _bucketMinX);
            int frZ = Math.Max(0, FloorDiv((int)Math.Floor(minZ - reach), BucketSize) - _bucketMinZ);
            int toZ = Math.Min(_bucketsZ - 1, FloorDiv((int)Math.Ceiling(maxZ + reach), BucketSize) - _bucketMinZ);
            for (int z = frZ; z <= toZ; z++)
            {
                for (int x = fr; x <= to; x++)
                {
                    List<int>? list = lists[z * _bucketsX + x] ??= new List<int>();
                    // Each stroke segment calls Put separately, and neighbouring segments often
                    // cover the same bucket. Because index is the newest value appended, checking
                    // the last entry is enough to avoid adding it twice.
                    if (list.Count == 0 || list[list.Count - 1] != index)
                    {
                        list.Add(index);
                    }
                }
            }
        }

        // A stroke is posted segment by segment, each widened by its half width. This keeps a long
        // diagonal road out of the buckets that only its overall bounding box would cover.
        if (shape.Type == KeepOutKind.Stroke && shape.Points.Count > 1)
        {
            double half = shape.HalfWidth;
            for (int i = 0; i + 1 < shape.Points.Count; i++)
            {
                Vector2 a = shape.Points[i];
                Vector2 b = shape.Points[i + 1];
                Put(
                    Math.Min(a.X, b.X) - half,
                    Math.Min(a.Y, b.Y) - half,
                    Math.Max(a.X, b.X) + half,
                    Math.Max(a.Y, b.Y) + half);
            }
            return;
        }

        Put(shape.Bounds.MinX, shape.Bounds.MinZ, shape.Bounds.MaxX, shape.Bounds.MaxZ);
    }

    /// <summary>
    /// The pad a square needs inside the window: the widest margin plus the
    /// road's half width (clamped to 64) plus one.
    /// </summary>
    public static int CoverPad(HomesteadRules rules)
        => rules.WidestMarginVoxels
           + (int)Math.Ceiling(Math.Clamp(rules.RoadHalfWidth, 0, 64)) + 1;

    /// <summary>The widest single keep-out margin the scene accepts.</summary>
    public static int MaxOwnMargin(HomesteadRules rules)
        => rules.Clamped().WidestMarginVoxels + CollectSlack;

    /// <summary>The margin a keep-out is read at: its own, or the travel default for -1.</summary>
    /// <remarks>
    /// A margin above <see cref="MaxOwnMargin"/> is cut to it, and a negative
    /// one other than -1 is raised to zero.
    /// </remarks>
    private static WildKeepOut Fixed(IWildKeepOut keepOut, HomesteadRules rules)
    {
        int requested = keepOut.Margin;
        // A margin of -1 means the travel default. Any other negative margin becomes zero, and a
        // margin above MaxOwnMargin is cut to it.
        int margin = requested == -1 ? rules.TravelMarginVoxels : Math.Clamp(requested, 0, MaxOwnMargin(rules));
        // A keep-out whose margin is already settled is reused as it is, so no second copy is
        // made.
        return keepOut is WildKeepOut fixedShape && fixedShape.Margin == margin
            ? fixedShape
            : new WildKeepOut(keepOut.Shape, margin, keepOut.Kind, keepOut.Label);
    }

    /// <summary>
    /// One string per source's print, in order; no sources is the empty string.
    /// </summary>
    private static string SourcesPrint(IReadOnlyList<IWildSource>? extra)
        => extra is { Count: > 0 } ? string.Join("|", extra.Select(source => source.Print)) : "";

    /// <summary>A window centred on a voxel position, reaching the claim window each way.</summary>
    public static RectI WindowAround(int x, int z, HomesteadRules rules)
        => new RectI(x - rules.ClaimWindow, z - rules.ClaimWindow, x + rules.ClaimWindow, z + rules.ClaimWindow);

    /// <summary>
    /// Whether the square, widened by the cover pad, lies inside the window.
    /// </summary>
    public bool Covers(SquareKey square)
    {
        SquareBox box = square.Box(_span);
        // Window's maximum values are inclusive voxel indices, so the box's outer edge may reach
        // one past them.
        return box.MinX - _coverPad >= Window.MinX
            && box.MinZ - _coverPad >= Window.MinZ
            && box.MaxX + _coverPad <= Window.MaxX + 1d
            && box.MaxZ + _coverPad <= Window.MaxZ + 1d;
    }

    /// <summary>
    /// The claim-time verdict for one anchored square.
    /// </summary>
    /// <param name="square">The anchored square.</param>
    /// <returns>The compact pass or repair verdict.</returns>
    public WildVerdict Check(SquareKey square)
    {
        // A square whose padded box sticks out past the window could have keep-outs or land the
        // scene never gathered. It is reported as Unsurveyed instead of being passed.
        if (!Covers(square))
        {
            return new WildVerdict(
                false,
                new[] { new Offender(OffenderKind.Unsurveyed, "", 0, 0, default, default, null) },
                0f)
            {
                MiddleDry = false,
            };
        }

        SquareBox box = square.Box(_span);
        int unit = Math.Max(1, _rules.VoxelsPerBlock);
        List<Offender>? offenders = null;

        List<int> found = Candidates(box);
        for (int c = 0; c < found.Count; c++)
        {
            // Candidates comes back sorted, so a keep-out posted in several buckets shows up as a
            // run of equal indices; comparing with the previous entry reports it only once.
            if (c > 0 && found[c - 1] == found[c])
            {
                continue;
            }
            WildKeepOut ko = _keepOuts[found[c]];
            int margin = _margins[found[c]];

            // Engaged when the gap is under the margin; with no margin, only
            // when the shape intrudes on the square.
            double gap = ko.Shape.Gap(box);
            // With a margin of zero, a gap of zero would not count as engaged even when the shape
            // touches the square, so the intrusion test decides instead.
            bool engaged = margin > 0 ? gap < margin : ko.Shape.Intrudes(box);
            if (engaged)
            {
                Contact contact = ko.Shape.Nearest(box);
                (offenders ??= new List<Offender>()).Add(new Offender(
                    ko.Kind,
                    ko.Label,
                    SquareGeometry.Reported(gap / unit),
                    (int)Math.Ceiling((double)margin / unit),
                    contact.OnShape,
                    contact.OnSquare,
                    ko.Shape) { Slack = gap - margin });
            }
        }

        if (_rings.HasEdge)
        {
            Offender? beyond = EdgeOffender(box, unit);
            if (beyond is not null)
            {
                (offenders ??= new List<Offender>()).Add(beyond);
            }
        }

        // The ground's own shares over the square, read from the sampled grid.
        (int dry, int standable, int columns) = _land.Count(
            square.MinX, square.MinZ, square.MinX + _span, square.MinZ + _span);
        // When there are no columns, both fractions are zero, which makes the water share fail
        // against any positive minimum.
        double dryFraction = columns == 0 ? 0 : (double)dry / columns;
        double standableFraction = columns == 0 ? 0 : (double)standable / columns;

        (var cx, var cz) = square.Centre(_span);
        var middle = new Vector2(cx, cz);
        // The middle column is tested separately from the dry share, so a square can fail on its
        // middle alone even when most of it is dry.
        bool middleDry = _land.DryAt(cx, cz);
        if (!middleDry)
        {
            (offenders ??= new List<Offender>()).Add(new Offender(OffenderKind.Middle, "", 0, 0, middle, middle, null));
        }
        if (dryFraction < _rules.MinDryShare)
        {
            (offenders ??= new List<Offender>()).Add(new Offender(
                OffenderKind.Water,
                "",
                0,
                (int)Math.Round(_rules.MinDryShare * 100),
                middle,
                middle,
                null) { Percent = (int)Math.Floor(dryFraction * 100 + 1e-9) });
        }

        if (standableFraction > _rules.MaxUnstandableShare)
        {
            (offenders ??= new List<Offender>()).Add(new Offender(OffenderKind.Unstandable, "", 0, 0, middle, middle, null)
            {
                Percent = (int)Math.Ceiling(standableFraction * 100 - 1e-9),
            });
        }

        if (offenders is null)
        {
            return WildVerdict.Pass((float)dryFraction, (float)standableFraction);
        }

        // Keep-outs first, most penetrated first; kind, label and position
        // after, so the sort is total.
        offenders.Sort(Compare);

        // The cap counts keep-outs only; the other entries sort after them and
        // are never dropped.
        int keepOuts = offenders.Count(o => o.IsKeepOut);
        if (keepOuts > MaxOffenders)
        {
            // The sort puts every keep-out ahead of the other entries, so removing from index
            // MaxOffenders drops only the surplus keep-outs. For example, 40 keep-outs plus a
            // water entry: the eight keep-outs at indices 32 to 39 go and the water entry moves up
            // to index 32.
            offenders.RemoveRange(MaxOffenders, keepOuts - MaxOffenders);
        }

        return new WildVerdict(false, offenders.ToArray(), (float)dryFraction)
        {
            UnstandableShare = (float)standableFraction,
            MiddleDry = middleDry,
        };
    }

    private static int Compare(Offender a, Offender b)
    {
        // Keep-outs sort before every other kind of entry. The cap in Check depends on this
        // ordering to trim only keep-outs.
        int byClass = (a.IsKeepOut ? 0 : 1).CompareTo(b.IsKeepOut ? 0 : 1);
        if (byClass != 0)
        {
            return byClass;
        }
        if (a.IsKeepOut)
        {
            // Slack is the gap minus the margin, so the most negative value is the deepest
            // penetration and comes first.
            int bySlack = a.Slack.CompareTo(b.Slack);
            if (bySlack != 0)
            {
                return bySlack;
            }
        }
        int byKind = a.Kind.CompareTo(b.Kind);
        if (byKind != 0)
        {
            return byKind;
        }
        // Ordinal comparison keeps the order fixed whatever the current culture is.
        int byLabel = string.CompareOrdinal(a.Label, b.Label);
        if (byLabel != 0)
        {
            return byLabel;
        }
        // Comparing kind, label and position last makes the order total, so equal offenders always
        // come out in the same order.
        int byX = a.OnShape.X.CompareTo(b.OnShape.X);
        return byX != 0 ? byX : a.OnShape.Y.CompareTo(b.OnShape.Y);
    }

    /// <summary>
    /// The world rim's verdict: each of the square's four corners, pushed out
    /// by the edge margin, is tested against the rings, and the corner furthest
    /// past the rim is reported.
    /// </summary>
    private Offender? EdgeOffender(SquareBox box, int unit)
    {
        double wisp = _rules.EdgeMargin;
        (double X, double Z)[] corners =
        {
            (box.MinX - wisp, box.MinZ - wisp),
            (box.MaxX + wisp, box.MinZ - wisp),
            (box.MinX - wisp, box.MaxZ + wisp),
            (box.MaxX + wisp, box.MaxZ + wisp),
        };

        Offender? edge = null;
        foreach ((double x, double z) in corners)
        {
            // The corner is rounded to the nearest voxel before asking the rings whether it lies
            // beyond the rim.
            if (!_rings.Beyond((int)Math.Round(x), (int)Math.Round(z)))
            {
                continue;
            }
            double norm = Math.Sqrt(x * x + z * z);
            double radius = EdgeRadiusOf(_rings);
            // The point on the rim in the corner's direction, and the corner
            // itself without the margin.
            var direction = new Vector2((float)(x - Math.Sign(x) * wisp), (float)(z - Math.Sign(z) * wisp));
            // A corner at the world origin has no direction, so the margin-free corner is reported
            // in its place.
            var at = norm <= 0 ? direction : new Vector2((float)(x / norm * radius), (float)(z / norm * radius));
            var here = new Offender(OffenderKind.Edge, "", 0, (int)Math.Ceiling(wisp / unit), at, direction, null)
            {
                Slack = radius - norm,
            };
            // Slack is the radius minus the distance from the origin, so the smallest slack is the
            // corner furthest past the rim.
            if (edge is null || here.Slack < edge.Slack)
            {
                edge = here;
            }
        }
        return edge;
    }

    /// <summary>The outer radius of the outermost enabled band, or of the first band when none is enabled.</summary>
    private static double EdgeRadiusOf(RingsSnapshot rings)
    {
        for (int i = rings.Bands.Length - 1; i >= 0; i--)
        {
            if (rings.Bands[i].Enabled)
            {
                return rings.Bands[i].OuterRadiusVoxels;
            }
        }
        // When no band is enabled, the first band is used. This index read assumes at least one
        // band exists.
        return rings.Bands[0].OuterRadiusVoxels;
    }

    /// <summary>The keep-out entries whose reach touches the square, in index order.</summary>
    private List<int> Candidates(SquareBox box)
    {
        // This list is per thread and reused, so the list returned is only valid until the same
        // thread calls Candidates again.
        List<int> found = _found ?? (_found = new List<int>());
        found.Clear();
        // The box is not widened here, because Register already widened each keep-out by its
        // margin plus one.
        int fr = Math.Max(0, FloorDiv((int)Math.Floor(box.MinX), BucketSize) - _bucketMinX);
        int to = Math.Min(_bucketsX - 1, FloorDiv((int)Math.Ceiling(box.MaxX), BucketSize) - _bucketMinX);
        int frZ = Math.Max(0, FloorDiv((int)Math.Floor(box.MinZ), BucketSize) - _bucketMinZ);
        int toZ = Math.Min(_bucketsZ - 1, FloorDiv((int)Math.Ceiling(box.MaxZ), BucketSize) - _bucketMinZ);
        for (int z = frZ; z <= toZ; z++)
        {
            for (int x = fr; x <= to; x++)
            {
                found.AddRange(_buckets[z * _bucketsX + x]);
            }
        }
        // Sorting puts repeated indices next to each other so Check can skip them, and makes the
        // order of offenders depend on the index rather than on the bucket.
        found.Sort();
        return found;
    }

    private static int FloorDiv(int value, int by)
        => value >= 0 ? value / by : -((-value + by - 1) / by);

    /// <summary>One sampled column of land: whether it is dry and whether it is unstandable.</summary>
    public readonly record struct LandSample(bool Dry, bool Unstandable);

    /// <summary>
    /// What a retained answer is filed under: the generator's feature numbers,
    /// the ledger's version, the rings' version, the window, the rules and the
    /// sources' prints.
    /// </summary>
    /// <param name="FeaturesVersion"><c>FeaturePlanner.Version</c>.</param>
    /// <param name="Overlaid"><c>FeaturePlanner.Overlaid.Count</c>.</param>
    /// <param name="Clearings"><c>FeaturePlanner.Clearings</c>.</param>
    /// <param name="Withheld"><c>FeaturePlanner.WithheldBuildings</c>.</param>
    /// <param name="LedgerVersion">The story ledger's version.</param>
    /// <param name="RingsVersion">The band snapshot's version.</param>
    /// <param name="Window">The window the scene was built over.</param>
    /// <param name="Rules">The clamped rules.</param>
    /// <param name="Sources">The extra sources' prints, joined.</param>
    public readonly record struct SceneKey(
        int FeaturesVersion,
        int Overlaid,
        int Clearings,
        int Withheld,
        long LedgerVersion,
        int RingsVersion,
        RectI Window,
        HomesteadRules Rules,
        string Sources);
}
