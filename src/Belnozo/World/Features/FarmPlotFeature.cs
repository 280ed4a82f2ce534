using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.World.Features;

/// <summary>
/// A plot's growing field. The surface and the ground beneath are <see cref="BlockType.Dirt"/>
/// whatever region it lies in, the cells are claimed, and trees are kept off them.
/// </summary>
public sealed class FarmPlotFeature : WorldFeature, Belnozo.World.Farlands.IIslandFeature {
    /// <summary>
    /// Cells are copied into a set, so duplicates collapse; an empty list gives an inverted box
    /// (max below min) that contains nothing.
    /// </summary>
    private HashSet<(int, int)>? _cells; public FarmPlotFeature(IReadOnlyList<(int, int)> cells, PlotYards? yards = null) { var s = new HashSet<(int, int)>(); foreach (var c in cells) s.Add(c); _cells = s; _yards = yards; _bounds = cells.Count == 0 ? new RectI(0, 0, -1, -1) : new(cells.Min(c => c.Item1), cells.Min(c => c.Item2), cells.Max(c => c.Item1), cells.Max(c => c.Item2)); }
    public FarmPlotFeature(RunSet runs) { _runs = runs; _bounds = runs.Bounds ?? new RectI(0, 0, -1, -1); }
    private readonly RunSet? _runs; public override string Name => "Farm plots"; private readonly RectI _bounds; private readonly PlotYards? _yards;
    public bool Public { get; init; }
    /// <summary>
    /// Rows run along X when the box is at least as wide in X as in Z; a square plot counts as
    /// along X. A run-built plot is one field, so every cell reports 0. The field map is built once
    /// on first call; if two threads race, the first stored map wins.
    /// </summary>
    private Dictionary<(int, int), int>? _fields; public bool RowsAlongX => _bounds.MaxX - _bounds.MinX >= _bounds.MaxZ - _bounds.MinZ; public int FieldOf(int wx, int wz) { if (!Contains(wx, wz)) return -1; if (_runs != null) return 0; return (_fields ?? Interlocked.CompareExchange(ref _fields, Fields(_cells!), null) ?? _fields!).TryGetValue((wx, wz), out var f) ? f : -1; }
    private static Dictionary<(int, int), int> Fields(HashSet<(int, int)> cells) {
        var set = new Dictionary<(int, int), int>(cells.Count); var q = new Queue<(int, int)>(); int next = 0;
        // Flood fill over the four edge neighbours, starting cells in Z then X order, so field
        // numbers are stable and count up from 0 in that scan order. Diagonal cells fall in
        // separate fields.
        foreach (var start in cells.OrderBy(c => c.Item2).ThenBy(c => c.Item1)) { if (set.ContainsKey(start)) continue; set[start] = next; q.Enqueue(start); while (q.Count > 0) { var (x, z) = q.Dequeue();
                    foreach (var n in new[] { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
                        if (cells.Contains(n) && set.TryAdd(n, next)) q.Enqueue(n); } next++; } return set; } public override RectI Bounds => _bounds;
    public RunSet? Runs => _runs; public IReadOnlyCollection<(int, int)> Cells => _cells ?? Listed();
    /// <summary>
    /// Expands runs to single cells on first request; a racing thread's set is dropped in favour of
    /// whichever was stored first.
    /// </summary>
    internal bool CellsListedForChecks => _cells != null; private HashSet<(int, int)> Listed() { var s = new HashSet<(int, int)>(); foreach (var r in _runs!.Runs) for (int k = 0; k < r.Len; k++) s.Add((r.X0 + k, r.Z)); return Interlocked.CompareExchange(ref _cells, s, null) ?? s; } public bool Contains(int wx, int wz) => _bounds.Contains(wx, wz) && (_runs?.Contains(wx, wz) ?? _cells!.Contains((wx, wz)));
    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape) {
        if (!Contains(wx, wz)) return false;
        // Where water claimed this ground (a river's banks, a lake's rim, a chasm) it stays as it is.
        if (shape.River || shape.Lake || shape.WaterLevel > shape.Height || shape.Chasm) return false;
        // Kept ground never becomes a field.
        if (_yards?.Keeps(wx, wz) == true) return false;
        // Kept cells were already refused above, so this only decides yard margins on claimed
        // ground.
        if (shape.Claimed)
            // Claimed ground is only tilled where it is a yard around a building.
            if (_yards?.Tills(wx, wz) != true) return false;
        // Marking the column claimed keeps later features from reshaping it.
        shape.Surface = BlockType.Dirt; shape.Filler = BlockType.Dirt; shape.Claimed = true;
        // Trees stay off the fields.
        shape.TreesBanned = true;
        return true;
    }
}
