using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Belnozo.World;

namespace Belnozo.World.Features;

/// <summary>
/// The block map a structure definition's ops leave behind, replayed in
/// authored order, plus the quarter-grid detail kept on top of it.
/// </summary>
public sealed class StructureCells
{
    /// <summary>How many quarters lie along one block edge.</summary>
    public const int Quarter = 4;

    /// <summary>Block coordinate to material token, last writer winning.</summary>
    public IReadOnlyDictionary<(int, int, int), string> Blocks { get; }

    /// <summary>Quarter coordinate to material, for the detail that
    /// <see cref="KeepsDetail"/> keeps.</summary>
    public IReadOnlyDictionary<(int, int, int), string> Quarters { get; }

    /// <summary>Quarter cells that <see cref="KeepsDetail"/> rejected.</summary>
    public int DroppedQuarters { get; }

    /// <summary>
    /// Block cells holding a kept <c>LANTERN</c> quarter that no block op fills,
    /// in ascending (x, y, z) order.
    /// </summary>
    public IReadOnlyList<(int X, int Y, int Z)> LanternHosts { get; }

    private StructureCells(Dictionary<(int, int, int), string> blocks, Dictionary<(int, int, int), string> quarters,
        int dropped)
    {
        Blocks = blocks;
        Quarters = quarters;
        DroppedQuarters = dropped;
        var hosts = new SortedSet<(int, int, int)>();
        foreach (var (q, material) in quarters)
        {
            // Quarter coordinates here are already non-negative in x and z and at least Quarter in
            // y, so plain division gives the right block.
            if (material != "LANTERN") continue;
            var block = (q.Item1 / Quarter, q.Item2 / Quarter, q.Item3 / Quarter);
            // Only lanterns in empty blocks count; lanterns in CLIP or GLOW blocks are not hosts.
            if (!blocks.ContainsKey(block))
                hosts.Add(block);
        }
        LanternHosts = new ValueArray<(int, int, int)>(hosts.ToArray());
    }

    /// <summary>Cached per definition, because the map is a pure function of the
    /// authored ops.</summary>
    public static StructureCells Of(StructureDefinition definition)
        => Cache.GetValue(definition, d => Evaluate(d.Ops, d.QuarterOps));

    public static StructureCells Evaluate(IEnumerable<StructureOp> ops,
        IEnumerable<StructureOp> quarterOps)
    {
        var blocks = Replay(ops, quarter: false);
        var quarters = Replay(quarterOps, quarter: true);
        var kept = new Dictionary<(int, int, int), string>(quarters.Count);
        int dropped = 0;
        foreach (var (q, material) in quarters)
        {
            // Detail is checked against the final block map, so a block op after a quarter op
            // still hides it.
            if (!KeepsDetail(blocks, q.Item1, q.Item2, q.Item3)) { dropped++; continue; }
            kept[q] = material;
        }
        return new StructureCells(blocks, kept, dropped);
    }

    /// <summary>
    /// A quarter is kept when it has no negative x or z, lies at or above the
    /// first block layer, and the block it sits in is either empty or one whose
    /// material lets detail show (<see cref="SharesWithDetail"/>).
    /// </summary>
    public static bool KeepsDetail(IReadOnlyDictionary<(int, int, int), string> blocks, int qx, int qy, int qz)
        => qx >= 0 && qy >= Quarter && qz >= 0
           && (!blocks.TryGetValue((qx / Quarter, qy / Quarter, qz / Quarter), out string? backing)
               || SharesWithDetail(backing));

    /// <summary>Block materials that quarter detail may share a cell with.</summary>
    public static bool SharesWithDetail(string material)
        => material is "CLIP" or "GLOW";

    /// <summary>
    /// Fuses cells of one material into boxes, growing each greedily along x,
    /// then z, then y, and visiting cells in (y, z, x) order.
    /// </summary>
    public static List<StructureOp> Boxes(IReadOnlyDictionary<(int, int, int), string> cells)
    {
        var boxes = new List<StructureOp>();
        var done = new HashSet<(int, int, int)>();
        // The order fixes each box's minimum corner first, so Boxes gives the same list for the
        // same cells.
        foreach (var (p, material) in cells.OrderBy(c => c.Key.Item2).ThenBy(c => c.Key.Item3)
                                           .ThenBy(c => c.Key.Item1))
        {
            bool Same(int cx, int cy, int cz)
                => !done.Contains((cx, cy, cz))
                   && cells.TryGetValue((cx, cy, cz), out string? m) && m == material;
            // A cell already taken by an earlier box is skipped; the growth tests also refuse done
            // cells so boxes never overlap.
            if (done.Contains(p)) continue;
            int x = p.Item1;
            while (Same(x + 1, p.Item2, p.Item3)) x++;
            int z = p.Item3;
            while (true)
            {
                bool row = true;
                for (int cx = p.Item1; cx <= x && row; cx++) row = Same(cx, p.Item2, z + 1);
                if (!row) break;
                z++;
            }
            int y = p.Item2;
            while (true)
            {
                bool layer = true;
                for (int cz = p.Item3; cz <= z && layer; cz++)
                    for (int cx = p.Item1; cx <= x && layer; cx++) layer = Same(cx, y + 1, cz);
                if (!layer) break;
                y++;
            }
            for (int cy = p.Item2; cy <= y; cy++)
                for (int cz = p.Item3; cz <= z; cz++)
                    for (int cx = p.Item1; cx <= x; cx++)
                        done.Add((cx, cy, cz));
            boxes.Add(new StructureOp
            {
                Op = "box", X0 = p.Item1, X1 = x, Y0 = p.Item2, Y1 = y, Z0 = p.Item3, Z1 = z, Material = material,
            });
        }
        return boxes;
    }

    /// <summary>
    /// Replays ops in order, last op covering a cell winning. <c>clear</c> empties
    /// its box, <c>glaze</c> fills it with <c>GLASS</c> at block scale and with its
    /// own material at quarter scale, <c>ring</c> writes the outline of each of its
    /// layers, and every other op fills its box with its material.
    /// </summary>
    public static Dictionary<(int, int, int), string> Replay(IEnumerable<StructureOp> ops, bool quarter)
    {
        var cells = new Dictionary<(int, int, int), string>();
        foreach (var op in ops)
        {
            switch (op.Op)
            {
                case "clear":
                    ForBox(op, p => cells.Remove(p));
                    break;
                case "glaze":
                    // At block scale a glaze always writes GLASS and ignores its own material.
                    ForBox(op, p => cells[p] = quarter ? op.Material : "GLASS");
                    break;
                case "ring":
                {
                    for (int y = op.Y0; y <= op.Y1; y++)
                    {
                        for (int x = op.X0; x <= op.X1; x++)
                        {
                            cells[(x, y, op.Z0)] = op.Material;
                            cells[(x, y, op.Z1)] = op.Material;
                        }
                        // The z walls skip the two corner rows the x loop already wrote, so a
                        // one-wide ring writes each cell once.
                        for (int z = op.Z0 + 1; z <= op.Z1 - 1; z++)
                        {
                            cells[(op.X0, y, z)] = op.Material;
                            cells[(op.X1, y, z)] = op.Material;
                        }
                    }
                    break;
                }
                default:
                    ForBox(op, p => cells[p] = op.Material);
                    break;
            }
        }
        return cells;
    }

    private static void ForBox(StructureOp op, System.Action<(int, int, int)> visit)
    {
        for (int y = op.Y0; y <= op.Y1; y++)
            for (int z = op.Z0; z <= op.Z1; z++)
                for (int x = op.X0; x <= op.X1; x++)
                    visit((x, y, z));
    }

    /// <summary>
    /// Weak keys let a definition and its cached map be collected together.
    /// </summary>
    private static readonly ConditionalWeakTable<StructureDefinition, StructureCells> Cache = new();
}
