namespace Belnozo.World.Features;

/// <summary>
/// A village's streets, cell for cell as its layout drew them: paved in the style's path and held
/// within two blocks of the village's ground, with shoulders easing the land to meet them. Ground
/// another feature claimed keeps its shape, except that a street cell over a building's own paving
/// (inside the yards it is handed) is repainted as street; an unclaimed cell in such a yard is the
/// building's and left alone.
/// </summary>
public sealed class VillageRoadFeature : WorldFeature
{
    /// <summary>How far either side of the village's ground a street may ride.</summary>
    private const int Band = 2;

    /// <summary>Columns beside a street that are eased to meet it.</summary>
    private const int Shoulder = 2;

    private readonly SettlementSite _site;
    private readonly List<(int X, int Z)> _cells;
    private readonly HashSet<(int X, int Z)> _cellSet;
    private readonly BuildStyle _style;
    private readonly ITerrainSampler _terrain;
    private readonly IReadOnlyList<RectI> _yards;
    private readonly RectI _bounds;

    /// <param name="edgeBuildings">The buildings' yards the streets meet; null for none.</param>
    public VillageRoadFeature(SettlementSite site, IReadOnlyList<(int X, int Z)> cells, BuildStyle style,
        ITerrainSampler terrain, IReadOnlyList<RectI>? edgeBuildings)
    {
        _site = site;
        _cells = cells.ToList();
        _cellSet = new HashSet<(int X, int Z)>(_cells);
        _style = style;
        _terrain = terrain;
        _yards = edgeBuildings ?? Array.Empty<RectI>();
        Village = (site.X, site.Z);
        if (_cells.Count == 0)
        {
            _bounds = new RectI(0, 0, -1, -1);
            return;
        }
        _bounds = new RectI(_cells.Min(c => c.X), _cells.Min(c => c.Z), _cells.Max(c => c.X), _cells.Max(c => c.Z))
            .Expanded(Shoulder);
    }

    public override string Name => "Street";

    public override RectI Bounds => _bounds;

    /// <summary>The street cells, in world columns.</summary>
    public IReadOnlyList<(int X, int Z)> Cells => _cells;

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;
        bool street = _cellSet.Contains((wx, wz));
        bool inYard = false;
        foreach (RectI yard in _yards)
            if (yard.Contains(wx, wz)) { inYard = true; break; }

        if (inYard)
        {
            // A street cell over a building's own paving takes the street's surface and leaves
            // the paving's height and claim; the rest of a yard is the building's.
            if (!street || !shape.Claimed) return false;
            shape.Surface = _style.Path;
            return true;
        }
        // Ground something else claimed keeps its height and its surface.
        if (shape.Claimed)
            return false;

        int deck = Math.Clamp(shape.Height, _site.GroundY - Band, _site.GroundY + Band);
        if (street)
        {
            shape.Height = deck;
            // Worn like a road: the style's path, speckled with cobble and dirt, fixed per column.
            float roll = Roll(wx, wz);
            shape.Surface = roll < 0.12f ? BlockType.Cobble : roll < 0.32f ? BlockType.Dirt : _style.Path;
            shape.Filler = BlockType.Gravel;
            shape.Claimed = true;
            shape.TreesBanned = true;
            return true;
        }

        int distance = DistanceToStreet(wx, wz);
        if (distance > Shoulder)
            return false;
        // The nearer the street, the nearer its height: a shoulder's last column meets the land.
        int nearest = NearestDeck(wx, wz, distance);
        float t = distance / (float)(Shoulder + 1);
        shape.Height = (int)MathF.Round(nearest + (shape.Height - nearest) * t);
        shape.TreesBanned = true;
        return true;
    }

    /// <summary>A roll in [0, 1) fixed per column.</summary>
    private static float Roll(int wx, int wz)
    {
        int hash = wx * 73856093 ^ wz * 19349663;
        int mixed = (hash ^ hash >>> 13) * 1540483477;
        return (uint)((mixed ^ mixed >>> 15) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>Chebyshev distance to the nearest street cell, or more than the shoulder for none within it.</summary>
    private int DistanceToStreet(int wx, int wz)
    {
        for (int d = 1; d <= Shoulder; d++)
            for (int dz = -d; dz <= d; dz++)
                for (int dx = -d; dx <= d; dx++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == d && _cellSet.Contains((wx + dx, wz + dz)))
                        return d;
        return Shoulder + 1;
    }

    /// <summary>The deck height of a street cell at the given distance from a column.</summary>
    private int NearestDeck(int wx, int wz, int distance)
    {
        for (int dz = -distance; dz <= distance; dz++)
            for (int dx = -distance; dx <= distance; dx++)
                if (_cellSet.Contains((wx + dx, wz + dz)))
                    return Math.Clamp(_terrain.NaturalHeight(wx + dx, wz + dz), _site.GroundY - Band, _site.GroundY + Band);
        return _site.GroundY;
    }
}
