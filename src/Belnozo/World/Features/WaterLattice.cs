using System.Collections.Concurrent;

namespace Belnozo.World.Features;

/// <summary>
/// The terrain read on a coarse lattice, one node every <see cref="Spacing"/> blocks, for the
/// road planner's shore and detour searches. Node readings are cached, since a search asks the
/// same nodes many times and the terrain answers are pure functions of the column.
/// </summary>
public sealed class WaterLattice : IWaterField
{
    /// <summary>Blocks between neighbouring nodes.</summary>
    public const int Spacing = 16;

    private readonly ITerrainSampler _terrain;
    private readonly ConcurrentDictionary<long, (int Relief, bool River, bool Lake)> _nodes = new();

    public WaterLattice(ITerrainSampler terrain)
    {
        _terrain = terrain;
    }

    /// <summary>The world coordinate of a node index.</summary>
    public static int WorldOf(int node) => node * Spacing;

    /// <summary>The node index nearest a world coordinate.</summary>
    public static int NearestNode(float world) => (int)MathF.Round(world / Spacing);

    private (int Relief, bool River, bool Lake) Node(int nx, int nz)
    {
        long key = (long)nx << 32 ^ (uint)nz;
        return _nodes.GetOrAdd(key, _ =>
        {
            int x = WorldOf(nx), z = WorldOf(nz);
            return (_terrain.NaturalHeight(x, z) - _terrain.SeaLevel, _terrain.IsRiver(x, z), _terrain.IsLake(x, z));
        });
    }

    /// <summary>The node's ground height above the sea, negative under it.</summary>
    public int Relief(int nx, int nz) => Node(nx, nz).Relief;

    /// <summary>
    /// Standing water: ground under the sea plane (a channel cut below it included) or a lake's
    /// basin. An ordinary river running above the sea is not standing water.
    /// </summary>
    public bool IsWet(int nx, int nz)
    {
        var node = Node(nx, nz);
        return node.Relief < 0 || node.Lake;
    }

    /// <summary>A river runs at the node.</summary>
    public bool IsRiver(int nx, int nz) => Node(nx, nz).River;

    /// <summary>The node stands in high country.</summary>
    public bool IsHigh(int nx, int nz) => Relief(nx, nz) > IWaterField.HighRelief;
}
