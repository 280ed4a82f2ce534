using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// A homestead asset that cannot be stood - not shipped, not a building's
/// own art, not a thing a player may put down.
/// </summary>
/// <param name="Kind">Which list refused it.</param>
/// <param name="Index">The row in that list.</param>
/// <param name="Words">What the player reads back - the refusal and its path.</param>
public sealed record PlacementFailure(PieceKind Kind, int Index, string Words);

/// <summary>
/// Everything the placement rules need, gathered: the record, the rules,
/// the terrain they read, and the assets and plans behind ids.
/// </summary>
public sealed class PlacementContext
{
    /// <summary>The settlement the answer is about.</summary>
    public required HomesteadRecord Record { get; init; }

    /// <summary>The rules in force: the lattice span and the desk reserve.</summary>
    public required HomesteadRules Rules { get; init; }

    /// <summary>
    /// Whether a column holds ground a building may stand on. The terrain
    /// answer, read by the caller.
    /// </summary>
    public required Func<int, int, bool> Standable { get; init; }

    /// <summary>The ground height at a column.</summary>
    public Func<int, int, int>? NaturalHeight { get; init; }

    /// <summary>What a prop could not stand on, in world space.</summary>
    public IReadOnlyList<Obstacle> Obstacles { get; init; } = [];

    /// <summary>The brush's strokes that keep placement out.</summary>
    public IReadOnlyList<IWildKeepOut> Strokes { get; init; } = [];

    /// <summary>The recipe behind an id.</summary>
    public Func<string, AssetBlueprint?> AssetOf { get; init; } =
        id => BuildingDesign.ResolveAsset(id);

    /// <summary>Whether a piece of art may stand as itself - a prop's own.</summary>
    public Func<string, bool> Placeable { get; init; } = id => HomesteadPlacement.PlaceableAsset(id);

    /// <summary>The plans behind a building's name; the shipped set.</summary>
    public IPlanResolver Plans { get; init; } = ShippedPlans.Instance;
}

/// <summary>
/// Who owns what around a homestead, computed once: the owned squares, the
/// desk's reserve, every standing building's footprint and the walls.
/// </summary>
public sealed class PlacementIndex
{
    /// <summary>All the questions are answered against this.</summary>
    public PlacementContext Context { get; }

    internal HashSet<Lattice> Owned { get; }
    internal int Span { get; }
    internal int FounderX { get; }
    internal int FounderZ { get; }

    /// <summary>The ground kept clear around the desk.</summary>
    public RectI DeskReserve { get; }

    /// <summary>Every building that stands, in world space.</summary>
    public List<RectI> Buildings { get; } = [];

    /// <summary>The walls' columns, in world space.</summary>
    public RunSet Walls { get; }

    /// <summary>
    /// Only buildings that are not suspended are measured; a null plan list reads as empty, and a
    /// building whose footprint cannot be found is left out of the index rather than stopping it.
    /// </summary>
    internal PlacementIndex(PlacementContext context, HomesteadPlan plan)
    {
        Context = context;
        var record = context.Record;
        var rules = context.Rules;
        Owned = [.. record.Squares];
        Span = rules.Span;
        FounderX = record.FounderX;
        FounderZ = record.FounderZ;
        int reserve = rules.DeskReserve;
        int deskX = record.FounderX + record.Desk.X;
        int deskZ = record.FounderZ + record.Desk.Z;
        // The reserve is a square centred on the desk, reaching the reserve in each direction, so
        // a reserve of 3 around a desk at (10, 4) covers 7 to 13 by 1 to 7, both ends inclusive.
        DeskReserve = new RectI(deskX - reserve, deskZ - reserve, deskX + reserve, deskZ + reserve);
        foreach (var building in plan.Buildings ?? [])
        {
            if (building is not { Suspended: false }) continue;
            if (HomesteadPlacement.FootprintOf(context, building) is { } footprint)
                Buildings.Add(footprint);
        }
        Walls = RunSet.FromRuns(plan.Walls, record.FounderX, record.FounderZ);
    }

    /// <summary>
    /// Floor, not truncation, so columns west or north of the founder land in negative squares:
    /// with a span of 16, x = founder - 1 gives -1, not 0. The checked cast throws when a square
    /// falls outside the short range.
    /// </summary>
    internal Lattice LatticeOf(int x, int z) => new(
        checked((short)Math.Floor((x - FounderX) / (double)Span)),
        checked((short)Math.Floor((z - FounderZ) / (double)Span)));

    /// <summary>Whether a column is ground this homestead bought and owns.</summary>
    public bool Owns(int x, int z)
    {
        // Same lattice arithmetic as LatticeOf, but a square past the short range reads as not
        // owned instead of throwing, so a far column answers false.
        double lx = Math.Floor((x - FounderX) / (double)Span);
        double lz = Math.Floor((z - FounderZ) / (double)Span);
        if (lx is < short.MinValue or > short.MaxValue
            || lz is < short.MinValue or > short.MaxValue) return false;
        return Owned.Contains(new Lattice((short)lx, (short)lz));
    }

    /// <summary>Whether every column of a footprint is ground this homestead owns.</summary>
    public bool Owns(RectI rect)
    {
        // Every column is tested one at a time, so a large rect costs its area; the first column
        // not owned ends the loop.
        for (int z = rect.MinZ; z <= rect.MaxZ; z++)
        for (int x = rect.MinX; x <= rect.MaxX; x++)
            if (!Owns(x, z)) return false;
        // A rect with no columns (Min above Max) is owned by this rule.
        return true;
    }
}
