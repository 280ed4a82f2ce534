using System.Numerics;
using System.Threading;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>The story's walls, as a set of columns between <see cref="MinY"/> and
/// <see cref="MaxY"/> that exist whether or not a chunk was ever built there, plus a set of gate
/// columns that only count while <see cref="GateClosed"/> is set.</summary>
public sealed class StoryWalls
{
    // Columns packed as (x << 32 | uint(z)).
    private readonly HashSet<long> _wall;
    /// <summary>
    /// Gate columns stay stored when open; only GateClosed decides whether they count.
    /// </summary>
    private readonly HashSet<long> _gate;

    // Bounding box of all wall and gate columns, to reject most lookups early.
    private readonly int _minX, _maxX, _minZ, _maxZ;

    public int MinY { get; }
    public int MaxY { get; }

    /// <summary>
    /// Volatile, so each thread sees the latest gate state without a lock, though there is no
    /// ordering with the other fields.
    /// </summary>
    private volatile bool _gateClosed;

    /// <summary>Whether the gate columns count as wall. Volatile, as it may be read from more
    /// than one thread.</summary>
    public bool GateClosed { get => _gateClosed; set => _gateClosed = value; }

    public StoryWalls(
        IEnumerable<(int X, int Z)> wall,
        IEnumerable<(int X, int Z)> gate,
        int minY,
        int maxY)
    {
        _wall = [.. wall.Select(Key)];
        _gate = [.. gate.Select(Key)];
        MinY = minY;
        MaxY = maxY;

        // Both inputs are enumerated a second time here, so they must give the same columns each
        // time.
        var all = wall.Concat(gate).ToList();
        _minX = all.Count == 0 ? 0 : all.Min(c => c.X);
        // With no columns, max below min makes every bounds check fail, so all lookups return
        // false.
        _maxX = all.Count == 0 ? -1 : all.Max(c => c.X);
        _minZ = all.Count == 0 ? 0 : all.Min(c => c.Z);
        _maxZ = all.Count == 0 ? -1 : all.Max(c => c.Z);
    }

    /// <summary>
    /// Z is cast through uint so a negative z fills only the low 32 bits and cannot spill into x's
    /// half.
    /// </summary>
    private static long Key((int X, int Z) c) => ((long)c.X << 32) | (uint)c.Z;

    /// <summary>Columns the walls cover right now - the wall always, the gate columns too only
    /// while the gate is shut.</summary>
    public int Columns => _wall.Count + (_gateClosed ? _gate.Count : 0);

    /// <summary>Does the wall, or the closed gate, cover this column.</summary>
    public bool CoversColumn(int x, int z)
    {
        if (x < _minX || x > _maxX || z < _minZ || z > _maxZ) return false;
        long k = ((long)x << 32) | (uint)z;
        return _wall.Contains(k) || (_gateClosed && _gate.Contains(k));
    }

    /// <summary>The wall exists at this block.</summary>
    public bool Covers(int x, int y, int z) =>
        y >= MinY && y <= MaxY && CoversColumn(x, z);

    /// <summary>Does a box standing at <paramref name="feet"/> overlap the wall's columns within
    /// the wall's vertical band, optionally counting the gate columns whether open or not.</summary>
    public bool Overlaps(Vector3 feet, float width, float height, bool withTheGate = false) =>
        Overlap(feet, width, height, wall: true, gate: withTheGate);

    /// <summary>The gate's columns alone, open or shut.</summary>
    public bool OverlapsGate(Vector3 feet, float width, float height) =>
        Overlap(feet, width, height, wall: false, gate: true);

    private bool Overlap(Vector3 feet, float width, float height, bool wall, bool gate)
    {
        int lo = Math.Max(MinY, (int)MathF.Floor(feet.Y));
        // Both ends are inclusive: a box from y 10.0 of height 2.0 tests rows 10 to 12, including
        // the row its top touches.
        int hi = Math.Min(MaxY, (int)MathF.Floor(feet.Y + height));
        if (lo > hi) return false;
        float hw = width * 0.5f;
        // Edges are inclusive too, so a box whose side lies exactly on a block boundary also tests
        // the block beyond.
        int x0 = (int)MathF.Floor(feet.X - hw), x1 = (int)MathF.Floor(feet.X + hw);
        int z0 = (int)MathF.Floor(feet.Z - hw), z1 = (int)MathF.Floor(feet.Z + hw);
        for (int z = z0; z <= z1; z++)
        for (int x = x0; x <= x1; x++)
        {
            if (x < _minX || x > _maxX || z < _minZ || z > _maxZ) continue;
            long k = ((long)x << 32) | (uint)z;
            if ((wall && _wall.Contains(k)) || (gate && _gate.Contains(k))) return true;
        }
        return false;
    }

    /// <summary>The walls layered onto one block read: a non-solid block the walls cover reads
    /// as Clip; solid blocks and uncovered blocks are returned as they are.</summary>
    public static BlockType Read(StoryWalls? walls, BlockType block, int x, int y, int z)
    {
        // Solid blocks pass through unchanged, so the walls only fill air and other non-solid
        // blocks, never replacing terrain.
        if (walls == null || block.IsSolid() || !walls.Covers(x, y, z)) return block;
        return BlockType.Clip;
    }
}
