using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// A world-boss arena as a world of its own: the arena's blocks from its stable seed, air everywhere
/// else, loaded everywhere - so a body runs on it by the very update it runs on the world with. The
/// stair a captain raises stands on it as stone pillars, as few and as low as the box holds.
/// </summary>
public sealed class ArenaWorld : IVoxelSource
{
    /// <summary>The most pillars the stair may have, the widest one, and the tallest above the deck.</summary>
    public const int MostPillars = 16;
    public const int WidestPillar = 8;
    public const int TallestPillar = 40;

    private readonly WorldBossArena _arena;
    private readonly Dictionary<(int X, int Y, int Z), BlockType> _blocks = new();
    private readonly List<(int X, int Z, int Size, int Height)> _pillars = new();

    public ArenaWorld(WorldBossArena arena)
    {
        _arena = arena;
        foreach (var (x, y, z, block) in arena.Blocks(arena.StableSeed))
            if (block != BlockType.Air) _blocks[(x, y, z)] = block;
    }

    /// <summary>How many blocks the arena holds.</summary>
    public int Count => _blocks.Count;

    public int PillarCount => _pillars.Count;

    public BlockType GetBlock(int wx, int wy, int wz)
    {
        foreach (var (x, z, size, height) in _pillars)
            if (wx >= x && wx < x + size && wz >= z && wz < z + size && wy > _arena.DeckTop && wy <= _arena.DeckTop + height)
                return BlockType.Stone;
        return _blocks.TryGetValue((wx, wy, wz), out var block) ? block : BlockType.Air;
    }

    public bool IsLoaded(int wx, int wy, int wz) => true;

    /// <summary>Whether a body has gone off the deck: below its floor, falling to the void.</summary>
    public bool OffThePlatform(Vector3 feet) => feet.Y < _arena.Floor - 1f;

    /// <summary>Raises the stair: each pillar a square of its size on the deck, its height above it. A pillar of no size or height, or wider than the box holds, is not made.</summary>
    public void SetPillars(IEnumerable<(int X, int Z, int Size, int Height)> pillars)
    {
        _pillars.Clear();
        foreach (var (x, z, size, height) in pillars)
        {
            if (_pillars.Count >= MostPillars) break;
            if (size < 1 || size > WidestPillar || height < 1) continue;
            _pillars.Add((x, z, size, Math.Min(height, TallestPillar)));
        }
    }
}
