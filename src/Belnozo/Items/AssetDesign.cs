using Belnozo.World;

namespace Belnozo.Items;

public sealed class AssetDesign
{
    public const int Size = 32;
    readonly Dictionary<(int x, int y, int z), BlockType> _cells = new();

    public static readonly BlockType[] Palette =
    {
        BlockType.Plank, BlockType.DarkPlank, BlockType.SawnTimber, BlockType.Cobble, BlockType.Stone,
        BlockType.MossStone, BlockType.Sandstone, BlockType.Plaster, BlockType.Clay, BlockType.Gravel,
        BlockType.Thatch, BlockType.RoofTile, BlockType.ShingleDark, BlockType.ClothBolt, BlockType.AwningRed,
        BlockType.AwningCream, BlockType.Glass, BlockType.Lantern, BlockType.AnvilIron, BlockType.CoalPile,
        BlockType.Produce, BlockType.Pottery, BlockType.WaterBlock,
    };

    public IReadOnlyDictionary<(int x, int y, int z), BlockType> Cells => _cells;
    public int CellCount => _cells.Count;
    public static bool InBounds(int x, int y, int z) => x >= 0 && x < Size && y >= 0 && y < Size && z >= 0 && z < Size;
    public bool Filled(int x, int y, int z) => _cells.ContainsKey((x, y, z));
    public BlockType? At(int x, int y, int z) => _cells.TryGetValue((x, y, z), out var b) ? b : null;

    /// <summary>
    /// Paints one cell, and only if there is somewhere to stand it: first block anywhere, otherwise flush against what
    /// is already there. Painting a different block over an existing cell is allowed — it is recolouring, not adding.
    /// </summary>
    public bool Paint(int x, int y, int z, BlockType block)
    {
        if (!InBounds(x, y, z)) return false;
        // An empty design accepts its first block anywhere; after that a new cell must touch a
        // filled face, which keeps the design one body.
        if (_cells.Count > 0 && !Filled(x, y, z) && !TouchesStructure(x, y, z)) return false;
        var over = At(x, y, z);
        // Repainting the same block costs nothing. Laying a different one costs it.
        if (over != block && !BenchSession.Take(block)) return false;
        _cells[(x, y, z)] = block;
        return true;
    }

    /// <summary>Erasing a cell can strand whatever was resting on it — those part off with it, so the blueprint is always one body.</summary>
    public int Erase(int x, int y, int z)
    {
        if (!_cells.Remove((x, y, z))) return 0;
        // The removed cell plus whatever lost its connection, so removing the only link between
        // two halves reports the smaller half too.
        return 1 + PruneFloaters();
    }

    bool TouchesStructure(int x, int y, int z) =>
        Filled(x + 1, y, z) || Filled(x - 1, y, z) || Filled(x, y + 1, z)
        || Filled(x, y - 1, z) || Filled(x, y, z + 1) || Filled(x, y, z - 1);

    /// <summary>Keeps the largest connected part, drops the rest. Returns how many cells were removed.</summary>
    int PruneFloaters()
    {
        if (_cells.Count == 0) return 0;
        var seen = new HashSet<(int, int, int)>();
        List<(int, int, int)> best = new();
        // Each unseen cell starts a breadth-first flood over the six face neighbours, so every
        // connected part is measured once.
        foreach (var start in _cells.Keys)
        {
            if (seen.Contains(start)) continue;
            var part = new List<(int, int, int)> { start };
            seen.Add(start);
            var queue = new Queue<(int, int, int)>(part);
            while (queue.Count > 0)
            {
                var (x, y, z) = queue.Dequeue();
                foreach (var n in new[] { (x+1,y,z),(x-1,y,z),(x,y+1,z),(x,y-1,z),(x,y,z+1),(x,y,z-1) })
                {
                    if (!_cells.ContainsKey(n) || !seen.Add(n)) continue;
                    part.Add(n); queue.Enqueue(n);
                }
            }
            // On a tie the part found first is kept, and that order follows dictionary
            // enumeration.
            if (part.Count > best.Count) best = part;
        }
        int removed = _cells.Count - best.Count;
        if (removed > 0)
        {
            var keep = new HashSet<(int, int, int)>(best);
            // Keys are copied with ToList before removal, since the dictionary cannot change while
            // it is being enumerated.
            foreach (var k in _cells.Keys.Where(k => !keep.Contains(k)).ToList()) _cells.Remove(k);
        }
        return removed;
    }

    /// <summary>The shared shape placer — clips to bounds, dedupes, and needs at least one cell flush against the structure.</summary>
    bool Stamp(IEnumerable<(int x, int y, int z)> cells, BlockType block)
    {
        // Cells outside the grid are dropped silently, so a shape that overhangs the edge still
        // places its inside part.
        var clipped = cells.Where(c => InBounds(c.x, c.y, c.z)).Distinct().ToList();
        if (clipped.Count == 0) return false;
        // One touching or already filled cell is enough to anchor the whole shape; stamping draws
        // nothing from the bench, unlike Paint.
        if (_cells.Count > 0 && !clipped.Any(c => Filled(c.x, c.y, c.z) || TouchesStructure(c.x, c.y, c.z))) return false;
        foreach (var (x, y, z) in clipped) _cells[(x, y, z)] = block;
        return true;
    }

    /// <summary>A solid box, anchored at its minimum corner.</summary>
    public bool StampBox(int x0, int y0, int z0, int w, int h, int d, BlockType block) =>
        Stamp(from x in Enumerable.Range(x0, Math.Max(1, w))
              from y in Enumerable.Range(y0, Math.Max(1, h))
              from z in Enumerable.Range(z0, Math.Max(1, d))
              select (x, y, z), block);

    /// <summary>A cylinder along Y — a barrel, a column, a stack. `cx`, `cz` is the centre, `y0` the bottom.</summary>
    public bool StampCylinder(int cx, int y0, int cz, int radius, int height, BlockType block)
    {
        int r = Math.Max(1, radius);
        // The extra 0.35 rounds the disc out: at radius 1 it also takes the four diagonal cells,
        // giving a full 3 by 3 square.
        float r2 = (r + 0.35f) * (r + 0.35f);
        return Stamp(from x in Enumerable.Range(cx - r, r * 2 + 1)
                     from z in Enumerable.Range(cz - r, r * 2 + 1)
                     where (x - cx) * (x - cx) + (z - cz) * (z - cz) <= r2
                     from y in Enumerable.Range(y0, Math.Max(1, height))
                     select (x, y, z), block);
    }

    /// <summary>
    /// A roof half — a slab running `length` along x that steps in along z as it rises. Anchored like
    /// `StampBox`: `x0`, `y0`, `z0` is the low corner, and the full depth sits on the bottom row.
    /// </summary>
    public bool StampWedge(int x0, int y0, int z0, int length, int h, int d, BlockType block)
    {
        int height = Math.Max(1, h);
        int depth = Math.Max(1, d);
        // Each row up reaches a share of the depth less, never under one cell.
        var steps = Enumerable.Range(0, height)
            .Select(y => new { y, reach = Math.Max(1, depth - y * depth / height) });
        return Stamp(from s in steps
                     from z in Enumerable.Range(0, s.reach)
                     from x in Enumerable.Range(x0, Math.Max(1, length))
                     select (x, y0 + s.y, z0 + z), block);
    }

    /// <summary>An upper-half ellipsoid, flat on the ground — a pot, a snow mound. Anchored on the ground at its centre.</summary>
    public bool StampDome(int cx, int y0, int cz, int radius, BlockType block)
    {
        int r = Math.Max(1, radius);
        float r2 = (r + 0.35f) * (r + 0.35f);
        // Only y from 0 up is tested, so just the upper half is built, with its flat base on y0.
        return Stamp(from x in Enumerable.Range(cx - r, r * 2 + 1)
                     from y in Enumerable.Range(0, r + 1)
                     from z in Enumerable.Range(cz - r, r * 2 + 1)
                     where (x - cx) * (x - cx) + y * y + (z - cz) * (z - cz) <= r2
                     select (x, y0 + y, z), block);
    }

    /// <summary>A design needs at least one block.</summary>
    public bool Valid(out string reason) { reason = _cells.Count == 0 ? "PLACE AT LEAST ONE BLOCK" : ""; return _cells.Count > 0; }

    public AssetBlueprint ToBlueprint(string id, string name)
    {
        var print = new AssetBlueprint { Id = id, Name = name };
        // Cells are written bottom row first, then by z and x, so saving the same design always
        // gives the same cell order.
        foreach (var ((x, y, z), block) in _cells.OrderBy(c => c.Key.y).ThenBy(c => c.Key.z).ThenBy(c => c.Key.x))
            print.Cells.Add(new AssetCellData { X = x, Y = y, Z = z, Block = block });
        return print;
    }

    public static AssetDesign FromBlueprint(AssetBlueprint print)
    {
        var design = new AssetDesign();
        // Loading skips out-of-grid cells and does no connection or bench check, so a saved
        // blueprint may hold parts Paint would refuse.
        foreach (var c in print.Cells) if (InBounds(c.X, c.Y, c.Z)) design._cells[(c.X, c.Y, c.Z)] = c.Block;
        return design;
    }

    /// <summary>
    /// Moves the filled cells of a box by a delta: lifts them, then paints them back at the offset.
    /// Nothing moves if any of them would land outside the grid.
    /// </summary>
    public bool MoveRegion(int minX, int minY, int minZ, int maxX, int maxY, int maxZ, int dx, int dy, int dz)
    {
        var from = new List<(int x, int y, int z, BlockType b)>();
        for (int y = minY; y <= maxY; y++) for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
        {
            var b = At(x, y, z);
            if (b.HasValue) from.Add((x, y, z, b.Value));
        }
        if (from.Count == 0) return false;

        // Every destination is checked before anything is lifted, so an out-of-grid move leaves
        // the design untouched.
        foreach (var (x, y, z, b) in from)
            if (!InBounds(x + dx, y + dy, z + dz)) return false;

        // All cells are lifted before any is painted back, so overlapping source and target boxes
        // do not overwrite each other.
        var before = new Dictionary<(int, int, int), BlockType>(_cells);
        int apart = Apart(before);
        foreach (var (x, y, z, b) in from) _cells.Remove((x, y, z));
        // Lifted cells are set back as they are, with no bench draw. If the move leaves more of
        // the design apart than before (a loaded blueprint may hold several parts), the design is
        // restored and nothing moves.
        foreach (var (x, y, z, b) in from) _cells[(x + dx, y + dy, z + dz)] = b;
        if (Apart(_cells) > apart)
        {
            _cells.Clear();
            foreach (var kv in before) _cells[kv.Key] = kv.Value;
            return false;
        }
        return true;
    }

    /// <summary>How many of these cells lie outside their largest connected part; nothing is removed.</summary>
    static int Apart(IEnumerable<KeyValuePair<(int x, int y, int z), BlockType>> cells)
    {
        var probe = new AssetDesign();
        foreach (var kv in cells) probe._cells[kv.Key] = kv.Value;
        return probe.PruneFloaters();
    }

    public void Clear() => _cells.Clear();
}
