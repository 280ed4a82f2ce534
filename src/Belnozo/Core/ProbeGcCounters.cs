/*
 * Measures garbage-collector activity over an interval. Reset, which the constructor also calls,
 * records the collection count for each generation and the total bytes allocated. Delta returns
 * the change since that record and then moves the record forward, so back-to-back Delta calls give
 * consecutive, non-overlapping intervals.
 */
using System;
using System.Runtime;

namespace Belnozo.Core;

public sealed class ProbeGcCounters
{
    int _gen0;
    int _gen1;
    int _gen2;
    long _allocated;

    public ProbeGcCounters()
    {
        Reset();
    }

    public void Reset()
    {
        _gen0 = GC.CollectionCount(0);
        _gen1 = GC.CollectionCount(1);
        _gen2 = GC.CollectionCount(2);
        // Passing true asks the runtime for a precise total instead of an approximate one.
        _allocated = GC.GetTotalAllocatedBytes(true);
    }

    /// <summary>
    /// Collections per generation and bytes allocated since the last Reset or Delta.
    /// </summary>
    public (int Gen0, int Gen1, int Gen2, long AllocatedBytes) Delta()
    {
        int gen0 = GC.CollectionCount(0);
        int gen1 = GC.CollectionCount(1);
        int gen2 = GC.CollectionCount(2);
        long allocated = GC.GetTotalAllocatedBytes(true);
        var delta = (gen0 - _gen0, gen1 - _gen1, gen2 - _gen2, allocated - _allocated);
        (_gen0, _gen1, _gen2, _allocated) = (gen0, gen1, gen2, allocated);
        return delta;
    }

    public static string ModeLabel()
    {
        // Reports whether server or workstation GC is in use, together with the current latency
        // mode.
        return $"{(GCSettings.IsServerGC ? "server" : "workstation")} GC, latency {GCSettings.LatencyMode}";
    }
}
