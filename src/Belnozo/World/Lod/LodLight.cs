
namespace Belnozo.World.Lod;

/// <summary>
/// Lighting for an LOD surface cell at sample coordinate (x, y, z): a low sky value at or below
/// the tile's top-surface column and full sky above it, plus a short lantern glow around the
/// carrier cells that fall inside the tile's span.
/// </summary>
public readonly struct LodLight : ILightReader
{
    private readonly sbyte[] _topCell;
    private readonly int _span;
    private readonly HashSet<(int Index, int Y)>? _lampCells;
    private readonly int _stride;

    /// <param name="topCell">
    /// The tile's top surface: <c>span*span</c> values indexed as
    /// <c>((x + 1) + (z + 1) * span)</c>.
    /// </param>
    /// <param name="lampCells">
    /// This tile's lantern carrier cells as (column index, y), or null when no lamp reaches the span.
    /// </param>
    /// <param name="stride">
    /// The sample step of the tile whose surface is being shaded. At stride 8 and above only the
    /// carrier cell itself is lit; at stride 4 its six neighbours get a dimmer glow than at the
    /// finer strides.
    /// </param>
    public LodLight(sbyte[] topCell, int span, HashSet<(int Index, int Y)>? lampCells = null, int stride = 2)
    {
        _topCell = topCell;
        _span = span;
        // An empty set is stored as null so Block's first check returns 0 without any hash probe.
        _lampCells = lampCells is { Count: > 0 } ? lampCells : null;
        _stride = stride;
    }

    /// <summary>
    /// The tile's top at a sample coordinate, or <see cref="sbyte.MinValue"/> off-span.
    /// </summary>
    private int TopAt(int x, int z)
    {
        // Sample coordinates start at -1, so the one-cell border ring maps to column and row 0;
        // with span 34, x runs from -1 to 32.
        var col = x + 1;
        var row = z + 1;
        if (col < 0 || col >= _span || row < 0 || row >= _span)
        {
            // Off-span columns compare as the lowest possible top, so every y there reads as open
            // sky.
            return sbyte.MinValue;
        }

        return _topCell[col + row * _span];
    }

    public int Sky(int x, int y, int z)
    {
        // At or below the surface column gets the low value 60; anything strictly above gets full
        // 255.
        return y <= TopAt(x, z) ? 60 : 255;
    }

    /// <summary>
    /// Full intensity in a carrier cell, a weaker value in its six direct neighbours (only below
    /// stride 8), nothing elsewhere.
    /// </summary>
    public int Block(int x, int y, int z)
    {
        if (_lampCells == null)
        {
            return 0;
        }
        var col = x + 1;
        var row = z + 1;
        if (col < 0 || col >= _span || row < 0 || row >= _span)
        {
            return 0;
        }
        // The same flattened layout as the top surface, so lamp cells and top cells share one
        // column index.
        var index = col + row * _span;
        if (_lampCells.Contains((index, y)))
        {
            return 255;
        }
        // Coarse surfaces get no neighbour glow, which also skips the six hash probes below.
        if (_stride >= 8)
        {
            return 0;
        }
        var weaker = _stride >= 4 ? 96 : 128;
        // Lit when any of the six direct neighbours is a carrier cell.
        if (_lampCells.Contains((index, y - 1)) || _lampCells.Contains((index, y + 1))
            || (col + 1 < _span && _lampCells.Contains((index + 1, y)))
            || (col - 1 >= 0 && _lampCells.Contains((index - 1, y)))
            || (row + 1 < _span && _lampCells.Contains((index + _span, y)))
            || (row - 1 >= 0 && _lampCells.Contains((index - _span, y))))
        {
            return weaker;
        }
        return 0;
    }
}
