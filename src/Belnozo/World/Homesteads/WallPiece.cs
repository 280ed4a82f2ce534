namespace Belnozo.World.Homesteads;

/// <summary>One wall enclosure's cells as they stand before it is lowered to pillars,
/// beams and rails. A ring is the walled frame; a filled rectangle is the walled pen of a
/// farm.</summary>
public sealed class WallPiece
{
    internal WallPiece(
        IReadOnlyList<(int X, int Z)> cells,
        IReadOnlyList<(int X, int Z)> gates,
        RunSet set,
        int centreX,
        int centreZ,
        bool ring,
        string key
    )
    {
        // The lists and the set are kept as handed in; the piece does not copy them.
        Cells = cells;
        Gates = gates;
        Set = set;
        CentreX = centreX;
        CentreZ = centreZ;
        Ring = ring;
        // Key and the centre are given by the builder. The piece does not derive them from its
        // cells.
        Key = key;
    }

    public IReadOnlyList<(int X, int Z)> Cells { get; }

    /// <summary>The opening cells on the entrance wall, read back from the cells the
    /// decomposition left unwalled, and handed to the lowering that carries the gateway: the
    /// lintel and the hinged, swinging leaves.</summary>
    public IReadOnlyList<(int X, int Z)> Gates { get; }

    /// <summary>The cells as runs, the wall's own structure as the decomposition found it:
    /// the drape, the overlap tests and the output run on these.</summary>
    public RunSet Set { get; }
    public int CentreX { get; }
    public int CentreZ { get; }
    public bool Ring { get; }
    public string Key { get; }
}
