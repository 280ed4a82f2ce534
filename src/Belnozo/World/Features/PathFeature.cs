namespace Belnozo.World.Features;

/// <summary>
/// The footpath from a village building to the square: a straight strip three blocks wide, paved
/// in the style's path and sloped evenly from the building's floor to the village's ground. Ground
/// another feature claimed keeps its height and only takes the path's surface.
/// </summary>
public sealed class PathFeature : WorldFeature
{
    /// <summary>Columns either side of the centreline the path covers.</summary>
    private const int HalfWidth = 1;

    private readonly SettlementSite _site;
    private readonly int _fromX, _fromZ, _fromY;
    private readonly BuildStyle _style;
    private readonly RectI _bounds;

    public PathFeature(SettlementSite site, int x, int z, int groundY, BuildStyle style)
    {
        _site = site;
        _fromX = x;
        _fromZ = z;
        _fromY = groundY;
        _style = style;
        Village = (site.X, site.Z);
        _bounds = new RectI(Math.Min(x, site.X), Math.Min(z, site.Z), Math.Max(x, site.X), Math.Max(z, site.Z))
            .Expanded(HalfWidth);
    }

    public override string Name => "Path";

    public override RectI Bounds => _bounds;

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;
        // How far along the path (0 at the building, 1 at the square) and how far off it.
        float dx = _site.X - _fromX, dz = _site.Z - _fromZ;
        float length = dx * dx + dz * dz;
        float t = length <= 0f ? 0f : Math.Clamp(((wx - _fromX) * dx + (wz - _fromZ) * dz) / length, 0f, 1f);
        float offX = wx - (_fromX + dx * t), offZ = wz - (_fromZ + dz * t);
        if (offX * offX + offZ * offZ > (HalfWidth + 0.5f) * (HalfWidth + 0.5f))
            return false;

        shape.Surface = _style.Path;
        // Claimed ground keeps its height: only the surface is the path's.
        if (shape.Claimed)
            return true;
        shape.Height = (int)MathF.Round(_fromY + (_site.GroundY - _fromY) * t);
        shape.Claimed = true;
        shape.TreesBanned = true;
        return true;
    }
}
