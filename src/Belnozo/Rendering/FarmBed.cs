using Belnozo.World.Features;

namespace Belnozo.Rendering;

/// <summary>
/// The tilled look of a farm plot, in quarter cells over each bare soil block: the rows run along
/// the plot's long side, every other row hilled into a ridge with clods on its crown, the furrows
/// between bare but for a clod here and there - the same for a column every time it is asked.
/// </summary>
public static class FarmBed
{
    private const int Q = 4;

    /// <summary>Where a plot's rows are counted from: its first row across its long side.</summary>
    public static int EdgeOf(FarmPlotFeature plot) => plot.RowsAlongX ? plot.Bounds.MinZ : plot.Bounds.MinX;

    /// <summary>
    /// The quarter cells of the bed over the soil block at (<paramref name="x"/>, <paramref name="z"/>)
    /// whose top is <paramref name="shelf"/>: a ridge across the middle of a hilled row's block and
    /// its clods, or a furrow's odd clod.
    /// </summary>
    public static void Column(int x, int z, int shelf, bool alongX, int edge, List<(int X, int Y, int Z)> cells)
    {
        int row = (alongX ? z : x) - edge;
        int y = (shelf + 1) * Q;
        uint hash = Hash(x, z);
        void Put(int along, int across, int layer)
        {
            int qx = alongX ? x * Q + along : x * Q + across;
            int qz = alongX ? z * Q + across : z * Q + along;
            cells.Add((qx, y + layer, qz));
        }
        if ((row & 1) == 0)
        {
            for (int along = 0; along < Q; along++)
            {
                Put(along, 1, 0);
                Put(along, 2, 0);
            }
            // A clod or two on the crown.
            Put((int)(hash % Q), 1 + (int)(hash >> 2 & 1), 1);
            if ((hash >> 4 & 3) == 0) Put((int)(hash >> 6 & 3), 1 + (int)(hash >> 8 & 1), 1);
            return;
        }
        // Some furrow blocks hold a clod, at the furrow's edge.
        if ((hash >> 10) % 5 < 2) Put((int)(hash >> 13 & 3), (hash >> 15 & 1) == 0 ? 0 : Q - 1, 0);
    }

    private static uint Hash(int x, int z)
    {
        unchecked
        {
            uint h = (uint)x * 0x9E3779B1u ^ (uint)z * 0x85EBCA77u;
            h ^= h >> 15;
            h *= 0xC2B2AE3Du;
            h ^= h >> 13;
            return h;
        }
    }
}
