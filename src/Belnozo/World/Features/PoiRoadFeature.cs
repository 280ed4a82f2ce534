namespace Belnozo.World.Features;

using Belnozo;
using Belnozo.Items;
using Belnozo.World.Farlands;

/// <summary>
/// A footpath between two places on the same landmass: a deck at the height of the ground it follows,
/// gravel under a surface of the style's path speckled with cobble and dirt, with shoulders easing the
/// land to meet it.
///
/// A path yields to claimed and river columns, lets the site plots it crosses keep their ground, and
/// draws only where its <c>holds</c> test allows when it has one.
/// </summary>
public sealed class PoiRoadFeature : WorldFeature, IIslandFeature
{
    private readonly Func<int, int, int> _heightAt;
    private readonly int _seaLevel;
    private readonly IReadOnlyList<(int X, int Z)> _cells;
    // Built once, not per column: a route can be hundreds of cells long.
    private readonly HashSet<(int X, int Z)> _cellSet;
    private readonly IReadOnlyList<RectI> _plots;
    private readonly BuildStyle _style;
    private readonly RectI _bounds;
    private readonly Func<int, int, int>? _nearest;
    private readonly Func<int, int, bool>? _holds;
    private const int Shoulder = 2;

    /// <summary>The deck's own reach on each side of its line.</summary>
    internal const int ShoulderReach = 2;

    public PoiRoadFeature(PoiFeature site, IReadOnlyList<(int, int)> cells, BuildStyle style,
        IReadOnlyList<RectI> plots)
        : this(site.HeightAt, site.SeaLevel, cells, style, plots) { }

    public PoiRoadFeature(Func<int, int, int> heightAt, int seaLevel, IReadOnlyList<(int, int)> cells,
        BuildStyle style, IReadOnlyList<RectI> plots)
    {
        _heightAt = heightAt;
        _seaLevel = seaLevel;
        _cells = cells;
        _cellSet = new(cells);
        _plots = plots;
        _style = style;
        var minX = int.MaxValue;
        var minZ = int.MaxValue;
        var maxX = int.MinValue;
        var maxZ = int.MinValue;
        foreach (var (x, z) in cells)
        {
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minZ = Math.Min(minZ, z);
            maxZ = Math.Max(maxZ, z);
        }

        // Bounds widen by the shoulder so columns easing to the deck at either side are still
        // visited.
        _bounds = new RectI(minX - Shoulder, minZ - Shoulder, maxX + Shoulder, maxZ + Shoulder);
    }

    /// <summary>
    /// A path given by its bounding rect and a distance to its run rather than by its cells, drawing only
    /// where <paramref name="holds"/> allows.
    /// </summary>
    internal PoiRoadFeature(Func<int, int, int> heightAt, int seaLevel, RectI cells, Func<int, int, int> nearest,
        BuildStyle style, IReadOnlyList<RectI> plots, Func<int, int, bool> holds)
    {
        _heightAt = heightAt;
        _seaLevel = seaLevel;
        _cells = Array.Empty<(int, int)>();
        _cellSet = new();
        _plots = plots;
        _style = style;
        _nearest = nearest;
        _holds = holds;
        _bounds = new RectI(cells.MinX - Shoulder, cells.MinZ - Shoulder, cells.MaxX + Shoulder, cells.MaxZ + Shoulder);
    }

    public override RectI Bounds => _bounds;
    public override string Name => "Path";

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz))
            return false;

        // Where the holds test refuses a cell, the site draws it and the path leaves it untouched.
        if (_holds != null && !_holds(wx, wz))
            // the site draws on this cell
            return false;

        // Returning true on claimed and river columns reports them as the path's without reshaping
        // them.
        if (shape.Claimed)
            // a claimed column keeps the shape its owner gave it
            return true;

        if (shape.River)
            return true; // a river crossing is the river's

        // Water columns stay unpaved; the deck itself is kept at least one above sea level further
        // down.
        if (shape.Height <= _seaLevel)
            return false; // in the water

        // a site's ground is the path's right of way, too
        foreach (var p in _plots)
            if (p.Contains(wx, wz))
                return true;

        var d = int.MaxValue;
        if (_nearest != null)
        {
            d = _nearest(wx, wz);
        }
        else
        {
            // Chebyshev distance to the nearest path cell within the shoulder; the loops stop
            // early once a cell on the line is found.
            for (var dz = -Shoulder; dz <= Shoulder && d > 0; dz++)
                for (var dx = -Shoulder; dx <= Shoulder && d > 0; dx++)
                    if (_cellSet.Contains((wx + dx, wz + dz)))
                        d = Math.Min(d, Math.Max(Math.Abs(dx), Math.Abs(dz)));
        }
        // No path cell within the shoulder, so the column is not the path's.
        if (d == int.MaxValue)
            return false;

        var deck = Math.Max(_heightAt(wx, wz), _seaLevel + 1);
        if (d == 0)
        {
            // The deck itself: gravel under a surface of the style's path, speckled with cobble and
            // dirt, claimed and kept free of trees.
            shape.Height = deck;
            shape.Filler = BlockType.Gravel;
            // Hash of the column, so the speckle is fixed per cell and the same on every pass.
            var hash = wx * 73856093 ^ wz * 19349663;
            var mixed = (hash ^ hash >>> 13) * 1540483477;
            // The low 24 bits scaled to 0..1: about 12 percent cobble, 20 percent dirt, the rest
            // the style's path.
            var roll = (uint)((mixed ^ mixed >>> 15) & 0xFFFFFF) / 16777216f;
            shape.Surface = roll < 0.12f ? BlockType.Cobble : roll < 0.32f ? BlockType.Dirt : _style.Path;
            shape.Claimed = true;
            shape.TreesBanned = true;
        }
        else
        {
            // Shoulder: the land easing to meet the deck, smoothly over the shoulder's width.
            var t = d / (float)(Shoulder + 1);
            t = t * t * (3 - 2 * t);
            shape.Height = (int)MathF.Round(deck + (shape.Height - deck) * t);
            shape.TreesBanned = true;
            // the shoulder column next to the deck is claimed too
            if (d == 1)
                shape.Claimed = true;
        }

        return true;
    }
}
