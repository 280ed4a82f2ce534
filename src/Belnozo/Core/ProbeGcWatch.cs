namespace Belnozo.Core;

/// Garbage-collection pauses between two probe samples. The cheap collection count is checked
/// every frame; once it moves, GetGCMemoryInfo is polled each frame until its Index changes,
/// and the pauses of that snapshot are reported.
public sealed class ProbeGcWatch
{
    /// <summary>
    /// Summed across generations because any collection should start the wait for a fresh
    /// memory-info snapshot.
    /// </summary>
    private static int Collections() => GC.CollectionCount(0) + GC.CollectionCount(1) + GC.CollectionCount(2);

    private int _collections = Collections();
    private long _index = GC.GetGCMemoryInfo(GCKind.Any).Index;
    private bool _waiting;

    public bool NewPauses(out double totalMs, out double longestMs)
    {
        totalMs = 0;
        longestMs = 0;

        int collections = Collections();
        if (collections != _collections)
        {
            _collections = collections;
            _waiting = true;
        }

        if (!_waiting)
            return false;

        // The snapshot can lag behind the count, so polling continues each frame until its Index
        // changes. No pauses are reported twice, because the last Index is remembered.
        var info = GC.GetGCMemoryInfo(GCKind.Any);
        if (info.Index == _index)
            return false;

        _index = info.Index;
        _waiting = false;

        foreach (var pause in info.PauseDurations)
        {
            totalMs += pause.TotalMilliseconds;
            longestMs = Math.Max(longestMs, pause.TotalMilliseconds);
        }

        return true;
    }
}
