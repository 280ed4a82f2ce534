using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.World.Features;

/// <summary>
/// The props set down in a village or a homestead: lamps, barrels, carts, benches. They stand as
/// models on the ground, which the villagers read; the feature keeps trees off their feet and
/// lights the open air where a prop carries fire.
/// </summary>
public sealed class VillagePropFeature : WorldFeature
{
    /// <summary>One prop put down: its asset, the world column it stands on and its quarter turns.</summary>
    public sealed record Placed(string AssetId, int X, int Z, int Rotation);

    private readonly List<Placed> _props;
    private readonly Func<int, int, int>? _height;
    private readonly int _ground;
    private readonly RectI _bounds;
    private (int X, int Y, int Z)[]? _flames;

    /// <summary>A village's props, off its centre as the layout drew them.</summary>
    /// <param name="height">The ground under a column; null stands every prop on the village's ground.</param>
    public VillagePropFeature(SettlementSite site, List<SettlementLayoutProp> props, Func<int, int, int>? height)
        : this(props.Where(p => p != null).Select(p => new Placed(p.AssetId, site.X + p.X, site.Z + p.Z, p.Rotation & 3)).ToList(),
            site.X, site.Z, height, site.GroundY, null)
    {
        Village = (site.X, site.Z);
    }

    /// <summary>Props already in world columns, laid round an anchor.</summary>
    public VillagePropFeature(List<Placed> placed, int x, int z, Func<int, int, int> height)
        : this(placed, x, z, height, 0, null)
    {
    }

    private VillagePropFeature(List<Placed> placed, int x, int z, Func<int, int, int>? height, int ground, IReadOnlyList<int>? heights)
    {
        _props = placed;
        _height = height;
        _ground = ground;
        PropHeights = heights;
        int minX = x, minZ = z, maxX = x, maxZ = z;
        foreach (Placed p in _props)
        {
            RectI reach = ReachOf(p);
            minX = Math.Min(minX, reach.MinX); minZ = Math.Min(minZ, reach.MinZ);
            maxX = Math.Max(maxX, reach.MaxX); maxZ = Math.Max(maxZ, reach.MaxZ);
        }
        _bounds = new RectI(minX, minZ, maxX, maxZ);
    }

    public override string Name => "Props";

    public override RectI Bounds => _bounds;

    /// <summary>Every prop, in the order it was put down.</summary>
    public IReadOnlyList<Placed> Props => _props;

    /// <summary>The ground height under each prop, one per prop, where the planner read it; null where it did not.</summary>
    public IReadOnlyList<int>? PropHeights { get; }

    /// <summary>The same props carrying the ground read under each; null when the heights do not match the props one for one.</summary>
    public VillagePropFeature? WithHeights(int[] heights)
    {
        if (heights == null || heights.Length != _props.Count) return null;
        var with = new VillagePropFeature(_props, _bounds.MinX, _bounds.MinZ, _height, _ground, heights)
        {
            Village = Village,
            Homestead = Homestead,
            WildPoi = WildPoi,
        };
        return with;
    }

    /// <summary>The columns a prop keeps trees off: its asset's footprint at its turn, two round it.</summary>
    public static RectI ReachOf(Placed prop)
    {
        RectI foot = BuildingDesign.ResolveAsset(prop.AssetId) is { } asset && asset.Cells.Count > 0
            ? HomesteadPlacement.PropFootprint(asset, prop.Rotation & 3, prop.X, prop.Z)
            : new RectI(prop.X, prop.Z, prop.X, prop.Z);
        return foot.Expanded(2);
    }

    /// <summary>The block a prop's base stands in: one above the ground under it.</summary>
    private int FootOf(int index)
    {
        Placed p = _props[index];
        int ground = PropHeights is { } heights ? heights[index] : _height?.Invoke(p.X, p.Z) ?? _ground;
        return ground + 1;
    }

    /// <summary>The cells where the props' fire lights the open air.</summary>
    public IReadOnlyList<(int X, int Y, int Z)> Flames()
    {
        if (_flames != null) return _flames;
        var flames = new List<(int X, int Y, int Z)>();
        for (int i = 0; i < _props.Count; i++)
        {
            Placed p = _props[i];
            var glow = DungeonFeature.OpenAirGlow(p.AssetId, p.Rotation);
            if (glow.Count == 0) continue;
            int foot = FootOf(i);
            foreach (var (dx, dy, dz) in glow)
                flames.Add((p.X + dx, foot + dy, p.Z + dz));
        }
        return _flames = flames.ToArray();
    }

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;
        // No tree grows through a prop.
        foreach (Placed p in _props)
            if (ReachOf(p).Contains(wx, wz))
            {
                shape.TreesBanned = true;
                return true;
            }
        return false;
    }

    public override void Stamp(Chunk chunk)
    {
        foreach (var (fx, fy, fz) in Flames())
        {
            int lx = fx - chunk.OriginX, ly = fy - chunk.OriginY, lz = fz - chunk.OriginZ;
            if ((uint)lx >= Chunk.Size || (uint)ly >= Chunk.Size || (uint)lz >= Chunk.Size)
                continue;
            int index = Chunk.Index(lx, ly, lz);
            // Glow only fills open cells, so a flame never replaces a block.
            if (chunk.Raw[index] == BlockType.Air)
                chunk.Raw[index] = BlockType.Glow;
        }
    }
}
