using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Homesteads;

namespace Belnozo.World.Features;

/// <summary>A plot's ground, frozen at build: the floor of every building, the yard around it
/// (its footprint expanded by its apron), and the kept cells.</summary>
public sealed class PlotYards
{
    private IReadOnlyList<RectI> _floors; private IReadOnlyList<RectI> _yards;
    private IReadOnlySet<(int, int)> _kept;
    public PlotYards(IReadOnlyList<RectI> floors, IReadOnlyList<RectI> yards, IReadOnlySet<(int, int)> kept) { _floors = floors; _yards = yards; _kept = kept; }
    /// <summary>A plot's frozen ground, from its built structures and its kept cells.</summary>
    public static PlotYards Of(IEnumerable<StructureFeature> buildings, IEnumerable<(int, int)> kept) { var bs = buildings.ToList(); return new([.. bs.Select(b => b.Footprint)], [.. bs.Select(b=>b.Footprint.Expanded(b.Apron))], kept.ToHashSet()); }
    /// <summary>A kept cell never grows into a furrow.</summary>
    public bool Keeps(int wx, int wz) => _kept.Contains((wx, wz));
    /// <summary>True for a cell inside a building's yard but outside every building's floor,
    /// unless it is kept.</summary>
    public bool Tills(int wx, int wz)
    {
        // Kept cells win over a yard, even one wholly inside it.
        if (_kept.Contains((wx, wz))) return false;
        bool in_yard = false;
        // Yards may overlap; one hit is enough.
        foreach (var c in _yards) if (c.Contains(wx, wz)) { in_yard = true; break; }
        if (!in_yard) return false;
        // A floor cell is refused even when it lies in another building's yard, so only the margin
        // between footprint and apron is tilled.
        foreach (var f in _floors) if (f.Contains(wx, wz)) return false; return true;
    }
}
