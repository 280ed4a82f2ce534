using System.Runtime.CompilerServices;

namespace Belnozo.Items;

/// <summary>
/// A boat's hull as the water sees it, in the boat's own cells: the level it floats to, how
/// far its wetted body runs fore and aft, how broad it is, and the stops of each lantern it
/// carries. Read off a blueprint once and kept with it until the blueprint changes.
/// </summary>
public sealed class BoatHull
{
    /// <summary>The level the water stands at on the hull: the top of its solid bottom.</summary>
    public float Waterline { get; private init; }

    /// <summary>The foremost column of the body below the waterline.</summary>
    public int BowX { get; private init; }

    /// <summary>The aftmost column of the body below the waterline.</summary>
    public int SternX { get; private init; }

    /// <summary>Half the breadth of the body below the waterline.</summary>
    public float HalfBeam { get; private init; }

    /// <summary>Each lantern's stops, in the order the blueprint hangs them.</summary>
    public IReadOnlyList<ShipLantern.Stops> LanternStops { get; private init; } = [];

    private int _shape;

    private static readonly ConditionalWeakTable<VehicleBlueprint, BoatHull> Read = new();

    /// <summary>The hull of a blueprint, worked out again only when the blueprint has changed.</summary>
    public static BoatHull Of(VehicleBlueprint machine)
    {
        int shape = ShapeOf(machine);
        if (Read.TryGetValue(machine, out var known) && known._shape == shape) return known;
        var hull = Measure(machine);
        hull._shape = shape;
        Read.AddOrUpdate(machine, hull);
        return hull;
    }

    /// <summary>
    /// The level the water stands at: the first level above the flat bottom that is no longer
    /// solid across it, so the bottom rides in the water and the rest above it; a hull with no
    /// flat bottom floats on its lowest level.
    /// </summary>
    internal static float WaterlineOf(VehicleBlueprint machine)
    {
        if (BoatRules.FindBottom(machine) is { } bottom) return bottom.Top;
        return machine.Cells.Count == 0 ? 0f : machine.Cells.Min(c => c.Y) + 1;
    }

    private static BoatHull Measure(VehicleBlueprint machine)
    {
        float waterline = WaterlineOf(machine);
        var wet = machine.Cells.Where(c => c.Y < waterline).ToList();
        if (wet.Count == 0) wet = machine.Cells;
        int bow = 0, stern = 0;
        float halfBeam = 0f;
        if (wet.Count > 0)
        {
            bow = wet.Max(c => c.X);
            stern = wet.Min(c => c.X);
            halfBeam = (wet.Max(c => c.Z) - wet.Min(c => c.Z) + 1) / 2f;
        }
        return new BoatHull
        {
            Waterline = waterline,
            BowX = bow,
            SternX = stern,
            HalfBeam = halfBeam,
            LanternStops = machine.Lanterns.Select(l => ShipLantern.StopsFor(machine, l)).ToList(),
        };
    }

    /// <summary>A fingerprint of everything the hull is read from: its cells and its lanterns.</summary>
    private static int ShapeOf(VehicleBlueprint machine)
    {
        var hash = new HashCode();
        foreach (var c in machine.Cells) hash.Add((c.X, c.Y, c.Z));
        foreach (var l in machine.Lanterns) hash.Add((l.X, l.Y, l.Z, l.Chain));
        return hash.ToHashCode();
    }
}
