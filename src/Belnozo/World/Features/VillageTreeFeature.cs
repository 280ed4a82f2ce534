namespace Belnozo.World.Features;

/// <summary>
/// The trees a village's layout plants: a tree asked for on each listed column, whatever the
/// ground's own ban says, unless another feature has claimed the column.
/// </summary>
public sealed class VillageTreeFeature : WorldFeature
{
    private readonly HashSet<(int X, int Z)> _spots;
    private readonly RectI _bounds;

    public VillageTreeFeature(SettlementSite site, IReadOnlyList<(int X, int Z)> spots)
    {
        _spots = new HashSet<(int X, int Z)>(spots);
        Village = (site.X, site.Z);
        _bounds = _spots.Count == 0
            ? new RectI(0, 0, -1, -1)
            : new RectI(_spots.Min(s => s.X), _spots.Min(s => s.Z), _spots.Max(s => s.X), _spots.Max(s => s.Z));
    }

    public override string Name => "Village tree";

    public override RectI Bounds => _bounds;

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_spots.Contains((wx, wz)) || shape.Claimed)
            return false;
        shape.PlantTree = true;
        shape.TreesBanned = false;
        return true;
    }
}
