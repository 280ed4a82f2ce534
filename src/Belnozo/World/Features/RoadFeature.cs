using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// A road through the country, or a ramp down into a village: a deck laid along a centreline at
/// the heights planned for it, of the biome's road surface over gravel, with shoulders easing the
/// land to meet it. Stretches a bridge carries and stretches inside a bore are left to the bridge
/// and the tunnel. A long road is planned cell by cell as pieces that share one centreline, each
/// clipped to its cell.
/// </summary>
public sealed class RoadFeature : WorldFeature
{
    /// <summary>Blocks of deck on each side of the centre column.</summary>
    public const int HalfWidth = 3;

    /// <summary>Blocks of shoulder past the deck that are eased to meet it.</summary>
    private const int Shoulder = 3;

    /// <summary>How far from its centreline a road reshapes the ground: deck and shoulder.</summary>
    public const int StampRadius = HalfWidth + Shoulder;

    /// <summary>How far from a bore's portal the face the bore is cut into stands.</summary>
    public const float FaceReach = 8f;

    private readonly Vector2[] _points;
    private readonly float[] _heights;
    private readonly float[] _along;
    private readonly RectI _bounds;
    private readonly BlockType _surface;
    private readonly int _seed;
    private readonly int _seaLevel;

    /// <param name="points">The centreline; pieces of one road share the array.</param>
    /// <param name="heights">The deck's height at each point.</param>
    /// <param name="clip">The columns this piece may shape: its planning cell.</param>
    /// <param name="surface">The deck's top block.</param>
    /// <param name="seed">Keys the speckle of the deck's worn edges.</param>
    /// <param name="seaLevel">The sea's surface, which no deck goes under.</param>
    /// <param name="padding">Columns the bounds reach past the shoulders.</param>
    public RoadFeature(Vector2[] points, float[] heights, RectI clip, BlockType surface, int seed = 0,
        int seaLevel = TerrainGenerator.Sea, int padding = 0)
    {
        _points = points;
        _heights = heights;
        _surface = surface;
        _seed = seed;
        _seaLevel = seaLevel;
        _along = RoadSource.AlongOf(points);

        float lx = float.MaxValue, hx = float.MinValue, lz = float.MaxValue, hz = float.MinValue;
        foreach (Vector2 p in points)
        {
            lx = MathF.Min(lx, p.X); hx = MathF.Max(hx, p.X);
            lz = MathF.Min(lz, p.Y); hz = MathF.Max(hz, p.Y);
        }
        int reach = StampRadius + Math.Max(0, padding);
        // Clipped to the cell; a piece whose line misses the cell comes out with empty bounds.
        _bounds = points.Length == 0
            ? new RectI(0, 0, -1, -1)
            : new RectI(
                Math.Max(clip.MinX, (int)MathF.Floor(lx) - reach), Math.Max(clip.MinZ, (int)MathF.Floor(lz) - reach),
                Math.Min(clip.MaxX, (int)MathF.Floor(hx) + reach), Math.Min(clip.MaxZ, (int)MathF.Floor(hz) + reach));
    }

    public override string Name => IsRamp ? "Ramp" : "Road";

    public override RectI Bounds => _bounds;

    /// <summary>The whole road's centreline, unclipped; the same list for every piece of one road.</summary>
    public IReadOnlyList<Vector2> Centreline => _points;

    /// <summary>The deck's height at each centreline point.</summary>
    public float[] Heights => _heights;

    /// <summary>A ramp down into a village, not a trunk between villages.</summary>
    public bool IsRamp { get; init; }

    /// <summary>The bores on this road; the columns inside them are the tunnel's.</summary>
    public IReadOnlyList<TunnelBore> Bores { get; init; } = Array.Empty<TunnelBore>();

    /// <summary>Stretches, by distance along the centreline, that a bridge carries.</summary>
    public IReadOnlyList<(float, float)> Bridged { get; init; } = Array.Empty<(float, float)>();

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (_points.Length == 0 || !_bounds.Contains(wx, wz))
            return false;

        var centre = new Vector2(wx + 0.5f, wz + 0.5f);
        if (!Nearest(centre, out float distance, out float along, out float height))
            return false;

        // A bridge carries its stretch, and a bore's columns are the tunnel's.
        foreach ((float from, float to) in Bridged)
            if (along >= from && along <= to)
                return false;
        foreach (TunnelBore bore in Bores)
            if (bore.Bounds.Contains(wx, wz) && bore.Contains(centre))
                return false;

        // A column a village or a yard has claimed keeps the shape its owner gave it.
        if (shape.Claimed)
            return true;

        int deck = Math.Max((int)MathF.Round(height), _seaLevel + 1);
        if (distance <= HalfWidth + 0.5f)
        {
            shape.Height = deck;
            shape.Filler = BlockType.Gravel;
            shape.Surface = _surface;
            // The deck's outer columns are worn: a few show dirt, fixed per column by the seed.
            if (distance > HalfWidth - 0.5f && Roll(wx, wz) < 0.15f)
                shape.Surface = BlockType.Dirt;
            shape.Claimed = true;
            shape.TreesBanned = true;
            shape.River = false;
            shape.Lake = false;
            if (shape.WaterLevel > deck) shape.WaterLevel = 0;
            return true;
        }

        // Shoulder: the land eases to meet the deck over the shoulder's width.
        if (shape.River || shape.Lake || shape.Height <= _seaLevel)
            return false;
        float t = (distance - (HalfWidth + 0.5f)) / (Shoulder + 0.5f);
        t = Math.Clamp(t, 0f, 1f);
        t = t * t * (3f - 2f * t);
        shape.Height = (int)MathF.Round(deck + (shape.Height - deck) * t);
        shape.TreesBanned = true;
        // The column beside the deck is the road's verge.
        if (distance <= HalfWidth + 1.5f)
            shape.Claimed = true;
        return true;
    }

    /// <summary>
    /// The nearest point of the centreline within the stamp's reach: how far off it the point lies,
    /// how far along the road, and the deck's height there.
    /// </summary>
    private bool Nearest(Vector2 point, out float distance, out float along, out float height)
    {
        distance = float.MaxValue;
        along = 0f;
        height = _heights.Length > 0 ? _heights[0] : 0f;
        float limit = StampRadius + 0.5f;
        if (_points.Length == 1)
        {
            distance = Vector2.Distance(point, _points[0]);
            return distance <= limit;
        }
        for (int i = 0; i + 1 < _points.Length; i++)
        {
            Vector2 a = _points[i], b = _points[i + 1];
            // Segments whose box misses the reach are passed over before any projection.
            if (point.X < MathF.Min(a.X, b.X) - limit || point.X > MathF.Max(a.X, b.X) + limit
                || point.Y < MathF.Min(a.Y, b.Y) - limit || point.Y > MathF.Max(a.Y, b.Y) + limit)
                continue;
            Vector2 ab = b - a;
            float lengthSquared = ab.LengthSquared();
            float f = lengthSquared <= 0f ? 0f : Math.Clamp(Vector2.Dot(point - a, ab) / lengthSquared, 0f, 1f);
            float d = Vector2.Distance(point, a + ab * f);
            if (d >= distance) continue;
            distance = d;
            along = _along[i] + (_along[i + 1] - _along[i]) * f;
            height = i + 1 < _heights.Length ? _heights[i] + (_heights[i + 1] - _heights[i]) * f : _heights[^1];
        }
        return distance <= limit;
    }

    /// <summary>A roll in [0, 1) fixed per column and seed.</summary>
    private float Roll(int wx, int wz)
    {
        int hash = wx * 73856093 ^ wz * 19349663 ^ _seed * 83492791;
        int mixed = (hash ^ hash >>> 13) * 1540483477;
        return (uint)((mixed ^ mixed >>> 15) & 0xFFFFFF) / 16777216f;
    }
}
