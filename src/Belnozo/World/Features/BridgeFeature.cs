using System.Numerics;
using Belnozo;

namespace Belnozo.World.Features;

/// <summary>
/// A world feature (STRUCT_OF_ARRAYS.txt §3.14): a bridge along its path.
/// A short span is a plank deck with dark-plank railings and posts; a
/// span of ≥ LongSpan is the long kind — a wider deck between cobble
/// towers, a parabolic forge-iron cable hung between them over the
/// railings, and forge-iron hangers down to the deck. Both kinds rise to
/// a shallow parabolic arch (DESIGN.txt §27.8).
/// Bounded, content-determined, deterministic; every chunk the span
/// crosses stamps its own part, and cells past either end of the path
/// belong to the connecting road.
/// </summary>
public sealed class BridgeFeature : WorldFeature
{
    /// <summary>A bridge's deck half-width by span kind; deriving the kind
    /// from Length keeps old worlds' bridges replaying the narrow form
    /// under the same seed. DESIGN.md §27.8.</summary>
    internal const int ShortHalfWidth = 3;
    /// <summary>
    /// Long spans get a wider deck; HalfWidthFor picks between the two from span length.
    /// </summary>
    internal const int LongHalfWidth = 5;

    /// <summary>The span that earns the long kind (DESIGN.md §27.8).</summary>
    public const float LongSpan = 48f;

    /// <summary>
    /// Short spans drop a post every eighth meter along the deck; long spans have no intermediate
    /// posts.
    /// </summary>
    const int PostSpacing = 8;

    /// <summary>A short span's arch rises one block per ArchSpanPerRise
    /// meters of span, capped at three.</summary>
    const float ArchSpanPerRise = 12f;
    /// <summary>
    /// So a short span reaches the cap at 36 m of length.
    /// </summary>
    const int ArchRiseCap = 3;

    /// <summary>The long span's arch is gentler: one block per 24 meters,
    /// twice the short span's, capped at six (DESIGN.md §27.8).</summary>
    const float LongArchSpanPerRise = 24f;
    /// <summary>
    /// So a long span reaches the cap at 144 m.
    /// </summary>
    const int LongArchRiseCap = 6;

    /// <summary>Cobble towers rise this many blocks above the deck; they
    /// stand every TowerSpacing meters, TowerInset in from either end
    /// (DESIGN.md §27.8).</summary>
    internal const int TowerHeight = 16;
    const float TowerSpacing = 64f;
    /// <summary>
    /// The towers start and end this far in from each end of the deck.
    /// </summary>
    const float TowerInset = 8f;

    /// <summary>The cable's lowest point above the mid-span deck, and the
    /// hanger spacing in meters.</summary>
    const int CableLow = 3;
    /// <summary>
    /// A hanger drops wherever the floored along-distance is a multiple of this.
    /// </summary>
    const int HangerSpacing = 3;

    /// <summary>The visual curve's allowance over its chord: the larger
    /// of a 2 m floor and 6% of the chord, with at most 15 degrees of
    /// tangent turn between the curve's pieces. DESIGN.md §23.7.</summary>
    internal const float CurveFloor = 2f;
    internal const float CurvePerChord = 0.06f;
    internal const float MaxTurnDegrees = 15f;
    /// <summary>
    /// Path pieces shorter than this are too short for a reliable heading and are ignored in the
    /// turn measure.
    /// </summary>
    const float MinTurnSegment = 2f;

    /// <summary>The default cross-chord limit in meters for a road that
    /// must run straight. DESIGN.md §23.4.</summary>
    internal const float RoadOffDeck = 2f;

    readonly Vector2[] _path;
    /// <summary>
    /// Cumulative length: _reach[i] is the meters along the path to point i, so _reach[0] is 0.
    /// </summary>
    readonly float[] _reach;   // along length to each path point; last = total
    readonly int _deckY;
    readonly RectI _bounds;
    readonly bool _long;
    readonly int _halfWidth;
    /// <summary>
    /// Empty for short spans; every tower loop and CableY rely on that.
    /// </summary>
    readonly float[] _towers;  // placement meters, long spans only

    /// <summary>The visual curve's allowance over a chord — the larger of
    /// 2 m and 6% of it; DESIGN.md §23.7.</summary>
    internal static float CurveAllowance(float chord)
        => MathF.Max(CurveFloor, CurvePerChord * chord);

    /// <summary>A curve's bend by its own two complaints: cross-chord,
    /// the farthest path point from the chord line, and tangent-turn,
    /// the sharpest turn between consecutive pieces of at least 2 m
    /// (shorter pieces are skipped).
    /// (chord, cross, turn) — turn in degrees.</summary>
    internal static (float Chord, float Cross, float TurnDegrees)
        Bend(IReadOnlyList<Vector2> path)
    {
        // A path of fewer than two points has no chord and reports no bend.
        if (path.Count < 2) return (0, 0, 0);
        var origin = path[0];
        var aim = path[^1] - origin;
        float chord = aim.Length();
        float cross = 0f;
        foreach (var p in path)
        {
            // When the ends meet, every point is measured against the start point.
            float along = chord < 1e-3f ? 0f
                : Math.Clamp(Vector2.Dot(p - origin, aim) / (chord * chord), 0f, 1f);
            // Projection is clamped to the chord segment, so points past either end are measured
            // to the nearest endpoint.
            cross = MathF.Max(cross, Vector2.Distance(p, origin + aim * along));
        }

        float turn = 0f;
        Vector2? lastHeading = null;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var step = path[i + 1] - path[i];
            float length = step.Length();
            // Skipped pieces break no chain: the next long piece is compared with the last long
            // heading.
            if (length < MinTurnSegment) continue;
            step /= length;
            if (lastHeading is Vector2 previous)
            {
                // Clamped because rounding can push the dot of unit vectors slightly past ±1,
                // where Acos gives NaN.
                float cos = Math.Clamp(Vector2.Dot(previous, step), -1f, 1f);
                turn = MathF.Max(turn, MathF.Acos(cos) * 180f / MathF.PI);
            }
            lastHeading = step;
        }
        return (chord, cross, turn);
    }

    /// <summary>True when both bends sit under their allowances.</summary>
    internal static bool WithinCurve(IReadOnlyList<Vector2> path)
    {
        var (chord, cross, turn) = Bend(path);
        return cross <= CurveAllowance(chord) && turn <= MaxTurnDegrees;
    }

    /// <summary>True when the path bows no more than within meters off its
    /// chord and turns no sharper than MaxTurnDegrees.</summary>
    internal static bool RoadRunsStraight(IReadOnlyList<Vector2> path,
        float within = RoadOffDeck)
    {
        var (_, cross, turn) = Bend(path);
        return cross <= within && turn <= MaxTurnDegrees;
    }

    /// <summary>A span's deck half-width: the kind follows the span so old
    /// worlds' bridges replay the narrow form under the same seed
    /// (DESIGN.md §27.8).</summary>
    internal static int HalfWidthFor(float length)
        => length >= LongSpan ? LongHalfWidth : ShortHalfWidth;

    public BridgeFeature(Vector2[] path, int deckY)
    {
        // path[0] is read with no length check, so an empty path throws here.
        var trimmed = new List<Vector2>(path.Length) { path[0] };
        // Points closer than half a meter to the last kept point are dropped; the first point is
        // compared with itself and never added twice.
        foreach (var p in path)
            if (Vector2.Distance(p, trimmed[^1]) >= 0.5f)
                trimmed.Add(p);
        // A path that collapses to one point gains a half-meter stub so it still has a segment and
        // a nonzero length.
        if (trimmed.Count == 1)
            trimmed.Add(trimmed[0] + new Vector2(0.5f, 0f));
        _path = trimmed.ToArray();
        _deckY = deckY;
        _reach = new float[_path.Length];
        for (int i = 1; i < _path.Length; i++)
            _reach[i] = _reach[i - 1] + Vector2.Distance(_path[i - 1], _path[i]);

        // The long kind and the half-width both follow the trimmed length, not the raw path.
        _long = _reach[^1] >= LongSpan;
        _halfWidth = HalfWidthFor(_reach[^1]);
        _towers = _long ? TowerPlaces(_reach[^1]) : Array.Empty<float>();

        float minX = _path[0].X, maxX = minX, minZ = _path[0].Y, maxZ = minZ;
        foreach (var p in _path)
        {
            minX = MathF.Min(minX, p.X);
            maxX = MathF.Max(maxX, p.X);
            minZ = MathF.Min(minZ, p.Y);
            maxZ = MathF.Max(maxZ, p.Y);
        }
        // Pad covers the deck plus the two-block tower band beside it and one spare block.
        int pad = _halfWidth + 3;
        // The int casts truncate toward zero, so for negative coordinates the pad also absorbs the
        // partial block.
        _bounds = new RectI((int)minX - pad, (int)minZ - pad,
                            (int)maxX + pad, (int)maxZ + pad);
    }

    static float[] TowerPlaces(float length)
    {
        // Example: a 100 m deck leaves 84 m between insets; 84 / 64 rounds to 1 span, so towers
        // stand at 8 and 92 m.
        float between = MathF.Max(0f, length - 2f * TowerInset);
        // At least one span, so a long bridge always has two towers, even when the insets overlap.
        int spans = Math.Max(1, (int)MathF.Round(between / TowerSpacing));
        var places = new float[spans + 1];
        for (int i = 0; i <= spans; i++)
            places[i] = TowerInset + between * i / spans;
        return places;
    }

    public override string Name => "Bridge";

    public override RectI Bounds => _bounds;

    public int DeckY => _deckY;

    public (Vector2 A, Vector2 B) Span => (_path[0], _path[^1]);

    /// <summary>The deck's path waypoints, first to last — the bend gate's
    /// check (DESIGN.md §23.7).</summary>
    public IReadOnlyList<Vector2> Path => _path;

    /// <summary>Deck length in meters; the towers stand at TowerPlaces.</summary>
    public float Length => _reach[^1];

    /// <summary>True for a span the long kind stamps (DESIGN.md §27.8).</summary>
    public bool IsCable => _long;

    /// <summary>True when the crossing was carved over a sea gap — read by
    /// landmark consumers.</summary>
    public bool OverSea { get; init; }

    /// <summary>This span's deck half-width in blocks (DESIGN.md §27.8).</summary>
    public int HalfWidth => _halfWidth;

    /// <summary>Tower placements along the deck in meters (empty for a
    /// short span), evenly spaced (DESIGN.md §27.8).</summary>
    public IReadOnlyList<float> Towers => _towers;

    /// <summary>Claims the deck's columns, and the columns beside a tower
    /// within two blocks of the deck, banning trees there.</summary>
    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        DistanceAlong(wx, wz, out float across, out float along, out _, out bool beyond);
        // Outside the deck, only a column near a tower stays claimed, and then only within two
        // blocks of the deck edge.
        if (beyond || (MathF.Abs(across) > _halfWidth && TowerNear(along) < 0))
            return false;
        if (MathF.Abs(across) > _halfWidth + 2)
            return false;
        shape.TreesBanned = true;
        return true;
    }

    public override void Stamp(Chunk chunk)
    {
        // Assumes 32-cube chunks; Put and Down use the same bound.
        const int chunkSize = 32;
        for (int z = 0; z < chunkSize; z++)
        for (int x = 0; x < chunkSize; x++)
        {
            int wx = chunk.OriginX + x;
            int wz = chunk.OriginZ + z;
            DistanceAlong(wx, wz, out float across, out float along,
                          out float length, out bool beyond);
            if (beyond) continue;
            float distance = MathF.Abs(across);
            // Towers are stamped before the deck test so the pillars beside the deck are reached
            // too.
            if (_long)
                StampTower(chunk, x, z, distance, along);
            if (distance > _halfWidth) continue;
            int arch = _deckY + ArchAt(along, length);
            Put(chunk, x, arch, z, BlockType.Plank);
            // The outermost block of the deck carries the railing.
            bool rail = distance > _halfWidth - 1;
            if (rail)
                Put(chunk, x, arch + 1, z, BlockType.DarkPlank);
            if (_long && rail)
                StampCable(chunk, x, z, along, length, arch);
            // Every bridge gets end posts within 1.5 m of each end; only short spans add posts at
            // multiples of PostSpacing.
            if (rail && (along < 1.5f || along > length - 1.5f ||
                (!_long && (int)along % PostSpacing == 0)))
                Down(chunk, x, z, arch - 1, BlockType.DarkPlank);
        }
    }

    /// <summary>A tower column: a two-block cobble head at tower height
    /// over the deck; beside the deck, a solid cobble pillar from the
    /// deck level up, with a pier lowered beneath it.</summary>
    void StampTower(Chunk chunk, int lx, int lz, float side, float along)
    {
        int tower = TowerNear(along);
        if (tower < 0 || side > _halfWidth + 2) return;
        // The tower's base follows the arch at the tower's own place, not at this column, so the
        // whole tower shares one height.
        int cap = _deckY + ArchAt(_towers[tower], Length);
        int top = cap + TowerHeight;
        Put(chunk, lx, top, lz, BlockType.Cobble);
        Put(chunk, lx, top - 1, lz, BlockType.Cobble);
        // Over the deck only the head is placed, leaving the deck passable beneath it.
        if (side <= _halfWidth) return;
        for (int boxY = cap; boxY < top - 1; boxY++)
            Put(chunk, lx, boxY, lz, BlockType.Cobble);
        // The pier lowers from just under the deck level until it meets terrain.
        Down(chunk, lx, lz, cap - 1, BlockType.Cobble);   // pier below the deck level
    }

    /// <summary>The cable over a rail cell: forge iron between the cable's
    /// heights half a meter either side (DESIGN.md §27.8); every third
    /// meter a forge-iron hanger runs down to two above the deck.</summary>
    void StampCable(Chunk chunk, int lx, int lz, float along, float length, int deckHere)
    {
        float yA = CableY(MathF.Max(0f, along - 0.5f), length);
        float yB = CableY(MathF.Min(length, along + 0.5f), length);
        // Sampling half a meter either side fills the vertical gap where the cable is steep, so it
        // reads as one unbroken line.
        int cableMin = (int)MathF.Round(MathF.Min(yA, yB));
        int cableMax = (int)MathF.Round(MathF.Max(yA, yB));
        // Raising the minimum can lift it past the maximum, leaving this column with no cable
        // block.
        cableMin = Math.Max(cableMin, deckHere + 2);    // stays above the railing
        for (int y = cableMin; y <= cableMax; y++)
            Put(chunk, lx, y, lz, BlockType.ForgeIron);
        if ((int)MathF.Floor(along) % HangerSpacing != 0) return;
        // The hanger fills only from two above the deck up to the cable's lowest block.
        for (int y = deckHere + 2; y < cableMin; y++)
            Put(chunk, lx, y, lz, BlockType.ForgeIron);
    }

    float CableY(float along, float length)
    {
        // Outside the end towers the cable falls on a quadratic from two
        // below each end tower's top to two above the deck at the span's
        // ends; between towers it hangs as a parabola that sags to
        // CableLow over the mid-span deck.
        float TopOf(int tower) => _deckY + ArchAt(_towers[tower], length)
            + TowerHeight - 2;
        // Only reached from the long stamp path, where towers are always present.
        if (_towers.Length == 0) return _deckY + CableLow;

        float bowstring = _deckY + 2f;   // deck + 2
        if (along <= _towers[0])
        {
            // A tower at or before the start puts the cable at the tower top right away.
            float t = _towers[0] <= 0f ? 1f : along / _towers[0];
            return bowstring + (TopOf(0) - bowstring) * t * t;
        }
        int last = _towers.Length - 1;
        if (along >= _towers[last])
        {
            float rest = length - _towers[last];
            // t runs from 1 at the last tower down to 0 at the deck's far end, mirroring the near
            // side.
            float t = rest <= 0f ? 1f : (length - along) / rest;
            return bowstring + (TopOf(last) - bowstring) * t * t;
        }

        int s = 0;
        while (s + 1 < last && along > _towers[s + 1]) s++;
        float left = _towers[s], right = _towers[s + 1];
        // A floor of one meter keeps coincident towers from dividing by zero.
        float fraction = (along - left) / MathF.Max(1f, right - left);
        float top = float.Lerp(TopOf(s), TopOf(s + 1), fraction);
        float midArch = _deckY + ArchAt((left + right) * 0.5f, length) + CableLow;
        float endMidpoint = float.Lerp(TopOf(s), TopOf(s + 1), 0.5f);
        float sag = endMidpoint - midArch;                // sag below the chord's midpoint
        // 4·f·(1 - f) is 1 at mid-span, so the cable sits exactly sag below the chord there and
        // meets both tower tops at the ends.
        return top - 4f * sag * fraction * (1f - fraction);
    }

    int TowerNear(float along)
    {
        for (int i = 0; i < _towers.Length; i++)
            if (MathF.Abs(along - _towers[i]) <= 1.5f) return i;
        return -1;
    }

    /// <summary>Parabolic deck height above origin at along meters from
    /// start: a short span rises to length / 12 capped at
    /// ArchRiseCap, a long one to length / 24 capped at LongArchRiseCap
    /// (DESIGN.md §27.8); spans under six meters stay flat.</summary>
    int ArchAt(float along, float length)
    {
        // Spans under six meters stay flat regardless of kind.
        if (length < 6f) return 0;
        int rise = _long
            ? Math.Min(LongArchRiseCap, (int)(length / LongArchSpanPerRise))
            : Math.Min(ArchRiseCap, (int)(length / ArchSpanPerRise));
        if (rise <= 0) return 0;
        float t = Math.Clamp(along / length, 0f, 1f);
        // Example: a 30 m short span rises min(3, 2) = 2; at the middle t = 0.5 gives 2, at a
        // quarter 2·0.75 = 1.5, rounding to 2.
        return (int)MathF.Round(rise * 4f * t * (1f - t));
    }

    /// <summary>A raw write (DESIGN.md §21.2): overwrites whatever stands in
    /// the cell, skipping cells outside the chunk.</summary>
    static void Put(Chunk chunk, int lx, int yWorld, int lz, BlockType block)
    {
        int ly = yWorld - chunk.OriginY;
        // Cells above or below this chunk are left to the chunk that holds them.
        if (ly < 0 || ly >= 32) return;
        chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }

    /// <summary>Lowers only through air and water: anything else stops the
    /// run (DESIGN.md §21.2 — never build through terrain).</summary>
    static void Down(Chunk chunk, int lx, int lz, int fromY, BlockType block)
    {
        // Stops at the chunk's floor; the chunk below continues the run when stamped.
        for (int wy = fromY; wy >= chunk.OriginY; wy--)
        {
            int ly = wy - chunk.OriginY;
            // Starting cells above the chunk are skipped rather than stopping the run.
            if (ly >= 32) continue;
            var at = chunk.Get(lx, ly, lz);
            // The first solid block ends the run, so piers and posts stop at the ground.
            if (at != BlockType.Air && at != BlockType.Water) break;
            Put(chunk, lx, wy, lz, block);
        }
    }

    /// <summary>True when the given column is on this bridge's deck — asked
    /// before decorating a column, so no flora stems on the deck
    /// (FLORA.md §18.11).</summary>
    internal bool CarriesDeck(int wx, int wz) => OnDeck(wx, wz);

    /// <summary>The deck's top Y over the given column.</summary>
    internal int DeckAt(int wx, int wz)
    {
        DistanceAlong(wx, wz, out _, out float along, out float length, out _);
        return _deckY + ArchAt(along, length);
    }

    bool OnDeck(int wx, int wz)
    {
        DistanceAlong(wx, wz, out float across, out _, out _, out bool beyond);
        return !beyond && MathF.Abs(across) <= _halfWidth;
    }

    /// <summary>Distance to the span and meters along it, with a flag for
    /// cells past either endpoint: past-the-ends cells belong to the
    /// connecting road and must read unowned (DESIGN.md §21.38).</summary>
    void DistanceAlong(int wx, int wz, out float across, out float along,
                       out float length, out bool beyond)
    {
        var p = new Vector2(wx + 0.5f, wz + 0.5f);
        length = _reach[^1];
        across = float.MaxValue;
        along = 0f;
        beyond = false;
        // The index of the final segment, the only one whose far end can count as beyond.
        int last = _path.Length - 2;
        for (int i = 0; i + 1 < _path.Length; i++)
        {
            var d = _path[i + 1] - _path[i];
            float len = d.Length();
            // Matches the constructor's half-meter trim, which leaves only the stub as a possible
            // short segment; a stub is then skipped.
            if (len < 0.5f) continue;
            d /= len;
            var relative = p - _path[i];
            float t = Vector2.Dot(relative, d);
            float clampedT = Math.Clamp(t, 0f, len);
            var nearest = _path[i] + d * clampedT;
            float dist = Vector2.Distance(p, nearest);
            // The nearest segment wins; on a tie, the earlier segment keeps the cell.
            if (dist < MathF.Abs(across))
            {
                // signed lateral offset by the side of the path
                float cross = relative.X * d.Y - relative.Y * d.X;
                across = dist * (cross < 0f ? -1f : 1f);
                along = _reach[i] + clampedT;
                // Only overhang past the path's true ends counts as beyond; overhang at an inner
                // bend lies on a neighbouring segment.
                beyond = i == 0 && t < 0f || i == last && t > len;
            }
        }
        // When every segment was skipped, across reads zero and along zero, as if the cell sat at
        // the path's start.
        if (across == float.MaxValue) across = 0f;
    }
}
