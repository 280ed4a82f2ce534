namespace Belnozo.World.Features;

/// <summary>
/// One planned thing in the world: a building, a road, a bridge, a dock, a cleared lot. The
/// generator asks each feature to shape the columns under it (<see cref="ShapeColumn"/>) before
/// any block is laid, then to stamp its own blocks into each chunk it touches
/// (<see cref="Stamp"/>).
/// </summary>
public abstract class WorldFeature
{
    /// <summary>What a player or a report calls it.</summary>
    public abstract string Name { get; }

    /// <summary>Every column the feature may touch, inclusive.</summary>
    public abstract RectI Bounds { get; }

    /// <summary>
    /// The village whose plan laid this feature, by its site, or null for a feature of the open
    /// country.
    /// </summary>
    public (int X, int Z)? Village { get; internal set; }

    /// <summary>The wild place this feature belongs to, or null.</summary>
    public WildPoiSite? WildPoi { get; internal set; }

    /// <summary>The homestead this feature was laid for, or null.</summary>
    public string? Homestead { get; internal set; }

    /// <summary>Whether the feature's bounds meet an area.</summary>
    public bool Touches(RectI area) => Bounds.Overlaps(area);

    /// <summary>
    /// Reshapes one column of ground before blocks are laid. Returns whether the feature
    /// touched the column. The default shapes nothing.
    /// </summary>
    public virtual bool ShapeColumn(int wx, int wz, ref ColumnShape shape) => false;

    /// <summary>Writes the feature's own blocks into a chunk. The default writes nothing.</summary>
    public virtual void Stamp(Chunk chunk)
    {
    }
}
