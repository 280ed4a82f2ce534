using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>How a homestead's record reaches the running world - the homestead version of
/// <see cref="VillageWorks"/>. A record is planned as features under its layer key, off the
/// main thread (<see cref="Prepare"/>); the plan is laid against the layer as it stands when it
/// lands, in the order the changes were asked for (<see cref="Commit"/>): the layer and its clear
/// squares are set, the edits on the changing footprints are forgotten, and the ground the change
/// reaches - and no more - is made again. Bodies standing where a footprint comes or goes are set
/// down on clear ground (<see cref="SetDownIn"/>). On load every record is laid at once, without
/// reading any ground (<see cref="Install"/>).</summary>
public static class HomesteadWorks
{
    /// <summary>How far past a changing footprint a body still counts as standing on it.</summary>
    public const int BodyMargin = VillageWorks.BodyMargin;

    /// <summary>How far round the ground a change reaches it is made again: one chunk.</summary>
    public const int GroundMargin = 32;

    /// <summary>A change worked out for one homestead: the features its layer is to hold, the
    /// squares kept clear, and how it differs from what was laid when it was worked out.</summary>
    public sealed record Prepared(string Id, string LayerKey, IReadOnlyList<WorldFeature> Features, IReadOnlyList<RectI> Squares,
        FeatureSwap? Swap = null)
    {
        /// <summary>Whether this takes the homestead away.</summary>
        public bool Removal { get; init; }

        /// <summary>The record's revision; zero when it was not worked out from a record.</summary>
        public int Revision { get; init; }

        /// <summary>The most ground rects a removal remakes before they are joined into one.</summary>
        public int MaxRects { get; init; } = int.MaxValue;

        internal TerrainGenerator? Generator { get; init; }
        internal long Asked { get; init; }
    }

    /// <summary>What a commit did: the ground rects made again (the far country is told the same),
    /// the chunk columns they hold, the edits forgotten, whether anything changed, and why it was
    /// not laid when it was not.</summary>
    public readonly record struct Done(IReadOnlyList<RectI> Ground, int Columns, int Forgotten, bool Changed, string? Refused);

    /// <summary>What an install laid: the homesteads, their squares, and those whose audit is due.</summary>
    public sealed record Installed(int Laid, int Squares, IReadOnlyList<string> AuditDue);

    /// <summary>A body that may stand where a footprint changes: where its feet are, its size, how
    /// it is set down, and how it is taken out when there is nowhere to set it.</summary>
    public sealed record Body(string Kind, Vector3 Feet, float Width, float Height, Action<Vector3> Place, Action? Remove);

    /// <summary>How the bodies in changing ground fared.</summary>
    public readonly record struct BodiesDone(int Inside, int SetDown, int Removed, int Left)
    {
        public bool Nobody => Inside == 0;
    }

    // What each planner has had laid: the newest revision of each layer, and when a layer was
    // taken away - so an older change, or one asked before the removal, is not laid after it.
    private sealed class Book
    {
        public readonly Dictionary<string, int> Revision = new(StringComparer.Ordinal);
        public readonly Dictionary<string, long> RemovedAt = new(StringComparer.Ordinal);
    }

    private static readonly ConditionalWeakTable<FeaturePlanner, Book> Books = new();
    private static long _clock;

    private static Book BookOf(FeaturePlanner planner) => Books.GetValue(planner, _ => new Book());

    /// <summary>Plans a record's change without touching the world.</summary>
    public static Prepared Prepare(TerrainGenerator generator, HomesteadRecord record, IPlanResolver? plans = null)
    {
        var features = HomesteadPlanner.Plan(record, generator, plans ?? ShippedPlans.Instance, true);
        var squares = record.SquareRects(HomesteadBook.Current.Span);
        var prepared = new Prepared(record.Id, record.LayerKey, features, squares)
        {
            Revision = record.Revision,
            Generator = generator,
            Asked = Interlocked.Increment(ref _clock),
        };
        return prepared with { Swap = SwapOf(generator, prepared) };
    }

    /// <summary>Plans taking a homestead away: its layer emptied and its squares let go.</summary>
    public static Prepared PrepareRemoval(TerrainGenerator generator, string id, int maxRects = int.MaxValue)
    {
        var prepared = new Prepared(id, "homestead:" + id, [], [])
        {
            Removal = true,
            MaxRects = Math.Max(1, maxRects),
            Generator = generator,
            Asked = Interlocked.Increment(ref _clock),
        };
        return prepared with { Swap = SwapOf(generator, prepared) };
    }

    /// <summary>
    /// The change worked out again against the layer as it stands now; null, with why, when it is
    /// not to be laid at all: worked out for another world, older than what is laid, or asked for
    /// before its homestead was taken away.
    /// </summary>
    public static Prepared? Rebased(TerrainGenerator generator, Prepared prepared, out string why)
    {
        why = "";
        if (prepared.Generator is { } own && !ReferenceEquals(own, generator))
        {
            why = "it was worked out for another world";
            return null;
        }
        var book = BookOf(generator.Features);
        lock (book)
        {
            if (!prepared.Removal && book.RemovedAt.TryGetValue(prepared.LayerKey, out long removed) && removed > prepared.Asked)
            {
                why = "the homestead was taken away after it was asked for";
                return null;
            }
            if (!prepared.Removal && prepared.Revision > 0
                && book.Revision.TryGetValue(prepared.LayerKey, out int laid) && prepared.Revision < laid)
            {
                why = $"revision {prepared.Revision} is older than the {laid} laid";
                return null;
            }
        }
        return prepared with { Swap = SwapOf(generator, prepared) };
    }

    // How the prepared layer differs from what is laid, with the wild places its squares keep
    // out or let back.
    private static FeatureSwap SwapOf(TerrainGenerator generator, Prepared prepared)
    {
        var planner = generator.Features;
        var swap = FeatureSwap.Diff(planner.Layer(prepared.LayerKey), prepared.Features);
        var flipped = planner.WildPlacesFlippedBy(prepared.LayerKey, prepared.Squares, out _);
        return swap.WithWildPlaces(flipped.Select(f => (f.Feature, f.WasWithheld)).ToList());
    }

    /// <summary>
    /// Lays a prepared change in the running world, against the layer as it stands: the doors in
    /// the changing footprints are let go and the edits there forgotten, the layer and its clear
    /// squares are set, and the ground the change reaches is made again and told.
    /// </summary>
    public static Done Commit(VoxelWorld world, Prepared prepared, Func<RectI, int>? forget = null,
        NpcDoorLedger? doors = null, Action<RectI>? told = null)
    {
        var generator = world.Generator;
        if (Rebased(generator, prepared, out string why) is not { } current)
            return new Done([], 0, 0, false, why);
        var planner = generator.Features;
        var book = BookOf(planner);
        var swap = current.Swap ?? FeatureSwap.None;
        lock (book)
        {
            if (current.Revision > 0) book.Revision[current.LayerKey] = Math.Max(current.Revision, book.Revision.GetValueOrDefault(current.LayerKey));
            if (current.Removal)
            {
                book.RemovedAt[current.LayerKey] = Interlocked.Increment(ref _clock);
                book.Revision.Remove(current.LayerKey);
            }
        }
        if (!swap.Changes)
        {
            planner.SetClearSquares(current.LayerKey, current.Squares);
            return new Done([], 0, 0, false, null);
        }

        IReadOnlyList<RectI> spliced = [.. swap.Gone, .. swap.Came];
        doors?.LetGoIn(spliced);
        Func<RectI, int> strike = forget ?? world.ForgetOverridesIn;
        int forgotten = 0;
        foreach (var area in spliced) forgotten += strike(area);

        planner.SetLayer(current.LayerKey, current.Features);
        planner.SetClearSquares(current.LayerKey, current.Squares);

        var ground = swap.GroundRects(GroundMargin, out int columns);
        if (ground.Count > current.MaxRects)
        {
            var all = ground.Aggregate((a, b) => new RectI(Math.Min(a.MinX, b.MinX), Math.Min(a.MinZ, b.MinZ),
                Math.Max(a.MaxX, b.MaxX), Math.Max(a.MaxZ, b.MaxZ)));
            ground = [all];
            columns = (VoxelWorld.FloorDiv(all.MaxX, 32) - VoxelWorld.FloorDiv(all.MinX, 32) + 1)
                      * (VoxelWorld.FloorDiv(all.MaxZ, 32) - VoxelWorld.FloorDiv(all.MinZ, 32) + 1);
        }
        foreach (var rect in ground)
        {
            world.Regenerate(rect);
            told?.Invoke(rect);
        }
        return new Done(ground, columns, forgotten, true, null);
    }

    /// <summary>
    /// Lays every record at once, as a load does, in the order of their ids: each one's layer and
    /// clear squares, without reading any ground.
    /// </summary>
    public static Installed Install(TerrainGenerator generator, IEnumerable<HomesteadRecord> records, IPlanResolver? plans = null)
    {
        var sorted = records.Where(r => r is not null).OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
        var rules = HomesteadBook.Current;
        var layers = new List<(string Key, IReadOnlyList<WorldFeature> Features)>();
        var squares = new List<(string Key, IReadOnlyList<RectI> Squares)>();
        var due = new List<string>();
        foreach (var record in sorted)
        {
            layers.Add((record.LayerKey, HomesteadPlanner.Plan(record, generator, plans ?? ShippedPlans.Instance)));
            squares.Add((record.LayerKey, record.SquareRects(rules.Span)));
            if (HomesteadAudit.Due(record)) due.Add(record.Id);
        }
        var planner = generator.Features;
        planner.SetLayers(layers);
        planner.SetClearSquares(squares);
        var book = BookOf(planner);
        lock (book)
            foreach (var record in sorted)
            {
                book.Revision[record.LayerKey] = Math.Max(record.Revision, book.Revision.GetValueOrDefault(record.LayerKey));
                book.RemovedAt.Remove(record.LayerKey);
            }
        return new Installed(sorted.Count, sorted.Sum(r => r.Squares.Count), due);
    }

    /// <summary>Keeps a record's squares clear of the wilds' places, before its features are laid.</summary>
    public static void LayLand(FeaturePlanner planner, HomesteadRecord record) =>
        planner.SetClearSquares(record.LayerKey, record.SquareRects(HomesteadBook.Current.Span));

    /// <summary>Whether the ground the last changes asked for has all been made again.</summary>
    public static bool GroundMade(VoxelWorld world, Vector3 near) => world.RegeneratePending == 0;

    /// <summary>Everywhere a footprint goes or comes, widened by <see cref="BodyMargin"/>.</summary>
    public static IReadOnlyList<RectI> Changing(FeatureSwap swap) =>
        [.. swap.Gone.Concat(swap.Came).Select(f => f.Expanded(BodyMargin))];

    /// <summary>Whether feet stand where a footprint changes.</summary>
    public static bool InsideAny(Vector3 feet, IReadOnlyList<RectI> changing) => VillageWorks.InsideAny(feet, changing);

    /// <summary>Sets down every body standing where a footprint changes, on the nearest clear
    /// ground; one with nowhere to go is taken out if it may be, and left otherwise.</summary>
    public static BodiesDone SetDownIn(IVoxelSource world, IReadOnlyList<RectI> changing, IEnumerable<Body> bodies)
    {
        int inside = 0, setDown = 0, removed = 0, left = 0;
        foreach (var body in bodies)
        {
            if (!InsideAny(body.Feet, changing)) continue;
            inside++;
            if (VillageWorks.SetDownSpot(world, body.Feet, body.Width, body.Height, changing) is { } spot)
            {
                body.Place(spot);
                setDown++;
            }
            else if (body.Remove is { } remove)
            {
                remove();
                removed++;
            }
            else left++;
        }
        return new BodiesDone(inside, setDown, removed, left);
    }
}
