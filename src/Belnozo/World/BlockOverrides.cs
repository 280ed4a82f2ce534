using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The sparse table of block edits laid over generated terrain: one entry per edited cell, holding
/// the block now there and, where it is known, the block the first edit replaced. Entries are kept
/// per chunk, so stamping a chunk reads only its own edits, and per column of chunks, so a patch
/// of ground or a single column is read without a walk over the whole table. Safe to use from the
/// chunk workers and the main thread at once.
/// </summary>
public sealed class BlockOverrides
{
    private readonly record struct Entry(BlockType Block, BlockType? Replaced);

    private readonly object _gate = new();

    /// <summary>Chunk columns (cx, cz), then the chunk's y, then the cell's index inside the chunk.</summary>
    private readonly Dictionary<(int Cx, int Cz), Dictionary<int, Dictionary<int, Entry>>> _columns = new();

    private int _count;

    /// <summary>How many cells hold an edit.</summary>
    public int Count
    {
        get { lock (_gate) return _count; }
    }

    /// <summary>Every edit, as ((x, y, z), block); a snapshot, so the table may change while it is walked.</summary>
    public IReadOnlyDictionary<(int, int, int), BlockType> All
    {
        get
        {
            var all = new Dictionary<(int, int, int), BlockType>();
            lock (_gate)
            {
                foreach (var ((cx, cz), chunks) in _columns)
                    foreach (var (cy, cells) in chunks)
                        foreach (var (index, entry) in cells)
                            all.Add(WorldCell(cx, cy, cz, index), entry.Block);
            }
            return all;
        }
    }

    /// <summary>
    /// Record <paramref name="block"/> at a cell. <paramref name="replaced"/> is the block it stands
    /// in for; a cell already edited keeps the block its first edit replaced unless a new one is given.
    /// </summary>
    public void Set(int x, int y, int z, BlockType block, BlockType? replaced = null)
    {
        var (key, cy, index) = Locate(x, y, z);
        lock (_gate)
        {
            if (!_columns.TryGetValue(key, out var chunks))
                _columns[key] = chunks = new Dictionary<int, Dictionary<int, Entry>>();
            if (!chunks.TryGetValue(cy, out var cells))
                chunks[cy] = cells = new Dictionary<int, Entry>();
            if (cells.TryGetValue(index, out var old))
                cells[index] = new Entry(block, replaced ?? old.Replaced);
            else
            {
                cells[index] = new Entry(block, replaced);
                _count++;
            }
        }
    }

    /// <summary>The edited block at a cell, if the cell holds an edit.</summary>
    public bool TryGet(int x, int y, int z, out BlockType block)
    {
        var found = Find(x, y, z, out var entry);
        block = entry.Block;
        return found;
    }

    /// <summary>The block the cell's edit replaced, when that was recorded.</summary>
    public bool TryGetReplaced(int x, int y, int z, out BlockType replaced)
    {
        replaced = BlockType.Air;
        if (!Find(x, y, z, out var entry) || entry.Replaced is not { } was)
            return false;
        replaced = was;
        return true;
    }

    /// <summary>The cell's edit replaced a door.</summary>
    public bool WasDoor(int x, int y, int z) => TryGetReplaced(x, y, z, out var replaced) && replaced == BlockType.Door;

    /// <summary>Drop the edit at a cell; true if there was one.</summary>
    public bool Remove(int x, int y, int z)
    {
        var (key, cy, index) = Locate(x, y, z);
        lock (_gate)
        {
            if (!_columns.TryGetValue(key, out var chunks) || !chunks.TryGetValue(cy, out var cells) || !cells.Remove(index))
                return false;
            _count--;
            if (cells.Count == 0)
            {
                chunks.Remove(cy);
                if (chunks.Count == 0)
                    _columns.Remove(key);
            }
            return true;
        }
    }

    /// <summary>Write every edit that falls inside <paramref name="chunk"/> into its blocks; the number written.</summary>
    public int ApplyTo(Chunk chunk)
    {
        lock (_gate)
        {
            if (!_columns.TryGetValue((chunk.Pos.X, chunk.Pos.Z), out var chunks) || !chunks.TryGetValue(chunk.Pos.Y, out var cells))
                return 0;
            var raw = chunk.Raw;
            foreach (var (index, entry) in cells)
                raw[index] = entry.Block;
            return cells.Count;
        }
    }

    /// <summary>The highest edited y in a column, or -1 when nothing in the column was edited.</summary>
    public int TopLayerInColumn(int x, int z)
    {
        var (key, _, index) = Locate(x, 0, z);
        int column = index % (Chunk.Size * Chunk.Size);
        int top = -1;
        lock (_gate)
        {
            if (!_columns.TryGetValue(key, out var chunks))
                return -1;
            foreach (var (cy, cells) in chunks)
            {
                // A whole chunk below the best found cannot raise it.
                if (top >= 0 && (cy * Chunk.Size) + Chunk.SizeMask <= top)
                    continue;
                for (int ly = Chunk.SizeMask; ly >= 0; ly--)
                {
                    if (!cells.ContainsKey(column + (ly * Chunk.Size * Chunk.Size)))
                        continue;
                    top = Math.Max(top, (cy * Chunk.Size) + ly);
                    break;
                }
            }
        }
        return top;
    }

    /// <summary>Hand every edit whose column lies inside <paramref name="rect"/> to <paramref name="visit"/> as (x, y, z, block).</summary>
    public void InRect(RectI rect, Action<int, int, int, BlockType> visit)
    {
        // The cells are gathered under the lock and visited outside it, so a visitor may edit the table.
        var found = new List<(int, int, int, BlockType)>();
        lock (_gate)
            Walk(rect, (x, y, z, block) => { found.Add((x, y, z, block)); return true; });
        foreach (var (x, y, z, block) in found)
            visit(x, y, z, block);
    }

    /// <summary>True when any edit's column lies inside <paramref name="rect"/>.</summary>
    public bool AnyInRect(RectI rect)
    {
        bool any = false;
        lock (_gate)
            Walk(rect, (_, _, _, _) => { any = true; return false; });
        return any;
    }

    // Visits the edits inside rect until visit answers false. The caller holds the lock.
    private void Walk(RectI rect, Func<int, int, int, BlockType, bool> visit)
    {
        int minCx = VoxelWorld.FloorDiv(rect.MinX, Chunk.Size), maxCx = VoxelWorld.FloorDiv(rect.MaxX, Chunk.Size);
        int minCz = VoxelWorld.FloorDiv(rect.MinZ, Chunk.Size), maxCz = VoxelWorld.FloorDiv(rect.MaxZ, Chunk.Size);
        bool Visit((int Cx, int Cz) key, Dictionary<int, Dictionary<int, Entry>> chunks)
        {
            foreach (var (cy, cells) in chunks)
                foreach (var (index, entry) in cells)
                {
                    var (x, y, z) = WorldCell(key.Cx, cy, key.Cz, index);
                    if (rect.Contains(x, z) && !visit(x, y, z, entry.Block))
                        return false;
                }
            return true;
        }

        // A rectangle over fewer chunk columns than the table holds is looked up column by column;
        // a wider one walks the table instead.
        long span = ((long)maxCx - minCx + 1) * ((long)maxCz - minCz + 1);
        if (span <= _columns.Count)
        {
            for (int cz = minCz; cz <= maxCz; cz++)
                for (int cx = minCx; cx <= maxCx; cx++)
                    if (_columns.TryGetValue((cx, cz), out var chunks) && !Visit((cx, cz), chunks))
                        return;
            return;
        }
        foreach (var (key, chunks) in _columns)
            if (key.Cx >= minCx && key.Cx <= maxCx && key.Cz >= minCz && key.Cz <= maxCz && !Visit(key, chunks))
                return;
    }

    private bool Find(int x, int y, int z, out Entry entry)
    {
        var (key, cy, index) = Locate(x, y, z);
        lock (_gate)
        {
            if (_columns.TryGetValue(key, out var chunks) && chunks.TryGetValue(cy, out var cells) && cells.TryGetValue(index, out entry))
                return true;
        }
        entry = default;
        return false;
    }

    private static ((int, int) Key, int Cy, int Index) Locate(int x, int y, int z) =>
        ((VoxelWorld.FloorDiv(x, Chunk.Size), VoxelWorld.FloorDiv(z, Chunk.Size)), VoxelWorld.FloorDiv(y, Chunk.Size),
            Chunk.Index(x & Chunk.SizeMask, y & Chunk.SizeMask, z & Chunk.SizeMask));

    private static (int, int, int) WorldCell(int cx, int cy, int cz, int index) =>
        ((cx * Chunk.Size) + (index & Chunk.SizeMask),
         (cy * Chunk.Size) + (index / (Chunk.Size * Chunk.Size)),
         (cz * Chunk.Size) + ((index / Chunk.Size) & Chunk.SizeMask));
}
