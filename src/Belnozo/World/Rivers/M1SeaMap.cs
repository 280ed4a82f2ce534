/*
 * Stores a sea classification byte and a height for each node of a river lattice, with node and
 * body counts per kind, drainage stats and a lake list. The constructor keeps the arrays it is
 * given, and the accessors index them by node number without copying.
 */
namespace Belnozo.World.Rivers;
public sealed class M1SeaMap
{
    public const byte Land = 0, Ocean = 1, Lagoon = 2, Pond = 3;
    readonly byte[] _kind;
    readonly short[] _height;

    public M1SeaMap(RiverLattice lattice, byte[] kind, short[] height,
        int oceanNodes, int lagoonNodes, int pondNodes, int inlandNodes, int oceans, int lagoons, int ponds, int inlandBodies,
        DrainageStats stats, M1Lake[] lakes, double lakeMs)
    {
        Lattice = lattice;
        OceanNodes = oceanNodes; LagoonNodes = lagoonNodes; PondNodes = pondNodes; InlandNodes = inlandNodes;
        Oceans = oceans; Lagoons = lagoons; Ponds = ponds; InlandBodies = inlandBodies;
        Stats = stats; _kind = kind; _height = height;
        Lakes = lakes; LakeMs = lakeMs;
    }

    public RiverLattice Lattice { get; }
    public int OceanNodes { get; }
    public int LagoonNodes { get; }
    public int PondNodes { get; }
    public int InlandNodes { get; }
    public int Oceans { get; }
    public int Lagoons { get; }
    public int Ponds { get; }
    public int InlandBodies { get; }
    public DrainageStats Stats { get; }
    public byte KindAt(int node) => _kind[node];
    public int HeightAt(int node) => _height[node];
    /// <summary>
    /// Ponds are not strip sea; only Ocean and Lagoon nodes count.
    /// </summary>
    public bool IsStripSea(int node) { var k = _kind[node]; return k is Ocean or Lagoon; }
    public IReadOnlyList<M1Lake> Lakes { get; }
    public double LakeMs { get; }

    /// <summary>
    /// Three bytes per node are one kind byte plus a two-byte height. Each lake adds four bytes per
    /// member plus 16. For example, 1000 nodes and one 10-member lake give 3000 + 56 = 3056.
    /// </summary>
    public long RetainedBytes => _kind.Length * 3L + Lakes.Sum(l => l.Members.Length * 4L + 16);
}

public sealed record M1Lake(int Pour, int Spill, int Floor, int[] Members);
