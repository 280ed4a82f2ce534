/*
 * Answers current queries on a local grid by mapping each cell to world coordinates (origin +
 * local × stride) and packing RiverCurrent.At. Cells inside a 33×33 window are cached in one
 * per-thread array shared by all instances, which is cleared whenever the thread switches instance
 * ids. Cells outside the window are recomputed each time.
 */
using System;
using System.Threading;

namespace Belnozo.World.Rivers;

public sealed class RiverCurrentSource : IWaterCurrent
{
    private readonly RiverNetwork _network;
    private readonly int _originX, _originZ;
    private readonly int _stride;

    private static int s_sources;
    private readonly int _id = Interlocked.Increment(ref s_sources);
    private const int Side = 33;
    private const uint Read = 1u << 31;
    [ThreadStatic] private static uint[]? t_known;
    [ThreadStatic] private static int t_owner;

    public RiverCurrentSource(RiverNetwork network, int originX, int originZ, int stride = 1)
    {
        _network = network;
        _originX = originX;
        _originZ = originZ;
        _stride = stride;
    }

    public uint CurrentAt(int localX, int localZ)
    {
        if ((uint)localX >= Side || (uint)localZ >= Side) return Look(localX, localZ);

        var known = t_known ??= new uint[Side * Side];
        if (t_owner != _id)
        {
            Array.Clear(known);
            t_owner = _id;
        }
        ref uint slot = ref known[localX + localZ * Side];
        // Bit 31 marks a filled slot, since a packed current of 0 is a valid answer.
        if ((slot & Read) == 0) slot = Read | Look(localX, localZ);
        return slot & 0xFFFFu;
    }

    private uint Look(int localX, int localZ) =>
        RiverCurrent.At(_network, _originX + localX * _stride, _originZ + localZ * _stride, _stride).Pack();
}
