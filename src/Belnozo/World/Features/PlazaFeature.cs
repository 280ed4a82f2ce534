namespace Belnozo.World.Features;

/// <summary>
/// A village's square: a disc round the well levelled to the village's ground and paved in
/// stone. The buildings it is handed keep their footprints as they drew them; a yard another
/// feature levelled keeps its height and claim and takes the square's paving.
/// </summary>
public sealed class PlazaFeature : WorldFeature
{
    /// <summary>Half the side of the window the smoothed reading averages over, and its step.</summary>
    private const int SmoothReach = 2, SmoothStep = 2;

    private readonly int _radius;
    private readonly BuildStyle _style;
    private readonly ITerrainSampler _terrain;
    private readonly IReadOnlyList<RectI> _reserved;
    private readonly RectI _bounds;

    /// <param name="reserved">Building footprints the square leaves alone; null for none.</param>
    public PlazaFeature(SettlementSite site, int radius, BuildStyle style, ITerrainSampler terrain,
        IReadOnlyList<RectI>? reserved = null)
    {
        Site = site;
        _radius = radius;
        _style = style;
        _terrain = terrain;
        _reserved = reserved ?? Array.Empty<RectI>();
        _bounds = new RectI(site.X - radius, site.Z - radius, site.X + radius, site.Z + radius);
        Village = (site.X, site.Z);
    }

    /// <summary>The village the square is the heart of.</summary>
    public SettlementSite Site { get; }

    public override string Name => "Square";

    public override RectI Bounds => _bounds;

    /// <summary>
    /// The natural ground averaged over a small window round a column, so one bump does not set a
    /// square's level.
    /// </summary>
    public static float SmoothedNaturalUnrounded(ITerrainSampler terrain, int x, int z)
    {
        long sum = 0;
        int count = 0;
        for (int dz = -SmoothReach; dz <= SmoothReach; dz += SmoothStep)
            for (int dx = -SmoothReach; dx <= SmoothReach; dx += SmoothStep)
            {
                sum += terrain.NaturalHeight(x + dx, z + dz);
                count++;
            }
        return sum / (float)count;
    }

    /// <summary>The smoothed reading rounded to a whole block, half up.</summary>
    public static int SmoothedNatural(ITerrainSampler terrain, int x, int z) =>
        (int)MathF.Floor(SmoothedNaturalUnrounded(terrain, x, z) + 0.5f);

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;
        long dx = wx - Site.X, dz = wz - Site.Z;
        if (dx * dx + dz * dz > (long)_radius * _radius)
            return false;
        // A yard already levelled keeps its height and claim, and is paved with the square.
        if (shape.Claimed)
        {
            // What a building drew on its footprint is its own: the square fills around it.
            foreach (RectI footprint in _reserved)
                if (footprint.Contains(wx, wz))
                    return false;
            shape.Surface = BlockType.Cobble;
            return true;
        }
        shape.Height = Site.GroundY;
        shape.Surface = BlockType.Cobble;
        shape.Filler = _style.Path == BlockType.Sandstone ? BlockType.Sandstone : BlockType.Stone;
        shape.Claimed = true;
        shape.TreesBanned = true;
        return true;
    }
}
