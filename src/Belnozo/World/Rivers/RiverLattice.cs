namespace Belnozo.World.Rivers;

/// <summary>
/// The lattice the global hydrology is solved on: a coarse regular square
/// grid centred on the origin, covering the whole generated extent, so flow,
/// depressions, lakes and the sea share one index space.
///
/// <see cref="Spacing"/> is 64 or 128 blocks.
/// </summary>
public sealed class RiverLattice
{
    /// <summary>Half the square's side, in blocks, measured from the origin.</summary>
    public int HalfExtent { get; }

    /// <summary>Blocks between neighbouring nodes.</summary>
    public int Spacing { get; }

    /// <summary>Lattice nodes along one side.</summary>
    public int Side { get; }

    /// <summary>
    /// True when the generated extent did not fit the node budget and the
    /// square was clamped to fit.
    /// </summary>
    public bool Clamped { get; }

    /// <summary>Lattice nodes in total.</summary>
    public int NodeCount => Side * Side;

    private RiverLattice(int halfExtent, int spacing, bool clamped)
    {
        HalfExtent = halfExtent;
        Spacing = spacing;
        Clamped = clamped;
        // Both arms of the square are inclusive, so the side is 2·halfExtent/spacing + 1 nodes.
        Side = 2 * halfExtent / spacing + 1;
    }

    /// <summary>
    /// Choose the lattice for a ring snapshot at production precision.
    ///
    /// The square is sized to the generated extent rather than to the ring
    /// radius.
    /// </summary>
    public static RiverLattice For(RingsSnapshot rings)
        => For(rings.EdgeRadiusVoxels);

    /// <summary>
    /// Choose the lattice for a generated-extent radius in blocks.
    ///
    /// The half-extent is the radius plus a 6,000-block margin, rounded up to
    /// the spacing. Spacing 64 while the square fits the node budget, then
    /// spacing 128. Past that the square is clamped to the largest 128
    /// multiple whose side still fits, and <see cref="Clamped"/> reports it.
    /// </summary>
    public static RiverLattice For(int edgeRadiusVoxels)
    {
        // The long arithmetic keeps a radius near int.MaxValue from overflowing before the
        // division. A radius of 10,000 gives (16,000 + 63) / 64 · 64, which is 16,000.
        long Wanted(int spacing) => ((edgeRadiusVoxels + 6000L + spacing - 1) / spacing) * spacing;
        long Nodes(long halfExtent, int spacing)
        {
            long side = 2 * halfExtent / spacing + 1;
            return side * side;
        }
        var half = Wanted(64);
        // The budget is 2,200,000 nodes, which allows a side of up to 1,483. At spacing 64 that is
        // a half-extent of at most 47,424 blocks.
        if (Nodes(half, 64) <= 2_200_000L)
            return new RiverLattice((int)half, 64, false);
        var half128 = Wanted(128);
        if (Nodes(half128, 128) <= 2_200_000L)
            return new RiverLattice((int)half128, 128, false);
        // 94,848 is the largest 128 multiple whose square fits the node budget.
        return new RiverLattice(94_848, 128, true);
    }

    /// <summary>Lattice for a known half-extent in blocks, used by tests.</summary>
    public static RiverLattice OfHalfExtent(int halfExtent)
    {
        // Despite its name, this variable holds the half-extent rounded up to a multiple of 64,
        // not the spacing.
        var spacing = ((halfExtent + 64 - 1) / 64) * 64;
        long side = 2L * spacing / 64 + 1;
        if (side * side <= 2_200_000L)
            return new RiverLattice(spacing, 64, false);
        spacing = ((halfExtent + 128 - 1) / 128) * 128;
        // The clamped result is reported only when the rounded half-extent actually exceeded the
        // cap.
        return new RiverLattice(Math.Min(spacing, 94_848), 128, spacing > 94_848);
    }

    /// <summary>Column index of a node, 0 → <see cref="Side"/>-1, west to east.</summary>
    public int Column(int node) => node % Side;

    /// <summary>Row index of a node, 0 → <see cref="Side"/>-1, north to south.</summary>
    public int Row(int node) => node / Side;

    /// <summary>Node index of a (possibly out-of-range) lattice coordinate.</summary>
    public int NodeAt(int ix, int iz) => iz * Side + ix;

    /// <summary>World X of a node's centre, blocks.</summary>
    public int WorldX(int node) => -HalfExtent + Column(node) * Spacing;

    /// <summary>World Z of a node's centre, blocks.</summary>
    public int WorldZ(int node) => -HalfExtent + Row(node) * Spacing;

    /// <summary>World X of lattice column <paramref name="ix"/>.</summary>
    public int WorldXAt(int ix) => -HalfExtent + ix * Spacing;

    /// <summary>World Z of lattice row <paramref name="iz"/>.</summary>
    public int WorldZAt(int iz) => -HalfExtent + iz * Spacing;

    /// <summary>True when the node lies on the outer border of the lattice.</summary>
    public bool OnBorder(int node)
    {
        var column = Column(node);
        var row = Row(node);
        return column == 0 || row == 0 || column == Side - 1 || row == Side - 1;
    }

    /// <summary>Nearest node to a world position, clamped onto the lattice.</summary>
    public int Nearest(float x, float z)
    {
        // MathF.Round rounds halves to even. A point exactly midway between two nodes can
        // therefore go either way, depending on the index's parity.
        var ix = (int)MathF.Round((x + HalfExtent) / Spacing);
        var iz = (int)MathF.Round((z + HalfExtent) / Spacing);
        // Positions beyond the square snap to the nearest border node rather than failing, so
        // callers that need to reject them must test Contains first.
        return NodeAt(Math.Clamp(ix, 0, Side - 1), Math.Clamp(iz, 0, Side - 1));
    }

    /// <summary>True when a world position lies within the lattice square.</summary>
    public bool Contains(float x, float z)
        => MathF.Abs(x) <= HalfExtent && MathF.Abs(z) <= HalfExtent;

    /// <summary>
    /// Offset of each of the eight D8 neighbours, in row order from north-west.
    ///
    /// North is -Z and north-west is -X -Z.
    /// </summary>
    public static readonly (int dx, int dz)[] Neighbours =
    [
        (-1, -1), (0, -1), (1, -1),
        (-1, 0), (1, 0),
        (-1, 1), (0, 1), (1, 1),
    ];

    /// <summary>Chord length between two neighbouring nodes, blocks.</summary>
    public float StepLength(int dx, int dz)
        => dx == 0 || dz == 0 ? Spacing : Spacing * 1.41421356f;
}
