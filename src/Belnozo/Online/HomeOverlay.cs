using Belnozo.World;

namespace Belnozo.Online;

/// <summary>
/// The owners' cells of the personal homes, laid over the ground a body is moved through: each
/// house, keyed by its origin, names its cells (furniture as Clip and Glow, doors open or shut, the
/// blocks <see cref="HomeBlocks"/> writes), and a cell it names stands in place of the ground's. An
/// empty overlay is the ground itself.
/// </summary>
public sealed class HomeOverlay
{
    private readonly Dictionary<(int X, int Z), Dictionary<(int, int, int), BlockType>> _houses = new();
    private readonly Dictionary<(int, int, int), BlockType> _cells = new();

    /// <summary>The cells laid, over every house.</summary>
    public int Count => _cells.Count;

    public bool IsEmpty => _cells.Count == 0;

    /// <summary>The origins of the houses laid.</summary>
    public IEnumerable<(int X, int Z)> Houses => _houses.Keys;

    /// <summary>Lays a house's cells, in place of whatever it had laid before.</summary>
    public void Set(int x, int z, IEnumerable<((int, int, int), BlockType)> cells)
    {
        var own = new Dictionary<(int, int, int), BlockType>();
        // A cell named twice keeps the last it was given: the door after the furniture.
        foreach (var (cell, block) in cells) own[cell] = block;
        _houses[(x, z)] = own;
        Rebuild();
    }

    /// <summary>Takes a house's cells away; false when no house stood at that origin.</summary>
    public bool Remove(int x, int z)
    {
        if (!_houses.Remove((x, z))) return false;
        Rebuild();
        return true;
    }

    /// <summary>The block the overlay lays at a cell, or null when it names none there.</summary>
    public BlockType? At(int x, int y, int z) => _cells.TryGetValue((x, y, z), out var block) ? block : null;

    /// <summary>One house's cells; none when no house stands at that origin.</summary>
    public IEnumerable<((int, int, int), BlockType)> CellsOf(int x, int z)
        => _houses.TryGetValue((x, z), out var own) ? own.Select(c => (c.Key, c.Value)) : [];

    /// <summary>The ground with the houses laid over it; the ground itself while nothing is laid.</summary>
    public IVoxelSource Over(IVoxelSource ground) => IsEmpty ? ground : new Laid(this, ground);

    // The houses' cells merged into one table, so a lookup is one probe whatever the houses.
    private void Rebuild()
    {
        _cells.Clear();
        foreach (var own in _houses.Values)
            foreach (var (cell, block) in own) _cells[cell] = block;
    }

    /// <summary>The ground as the overlay shows it: a named cell is the overlay's, the rest and
    /// whether it is loaded are the ground's.</summary>
    private sealed class Laid(HomeOverlay overlay, IVoxelSource ground) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => overlay.At(wx, wy, wz) ?? ground.GetBlock(wx, wy, wz);

        public bool IsLoaded(int wx, int wy, int wz) => ground.IsLoaded(wx, wy, wz);
    }
}
