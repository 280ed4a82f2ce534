/*
 * Tracks the free ranges of a fixed-size arena as (offset, length) pairs sorted by offset.
 * TryAllocate does a best-fit search and carves the request from the front of the chosen range.
 * Free puts a range back and merges it with neighbours that touch it. The largest free length is
 * cached; allocation can mark it stale, and LargestFree rescans the list only then.
 */
namespace Belnozo.Rendering;

internal sealed class ArenaFreeList
{
    /// <summary>
    /// Kept in ascending offset order, so Free can find a range's neighbours by its position in the
    /// list.
    /// </summary>
    private readonly List<(int Offset, int Length)> _free;

    private int _largest;

    private bool _largestStale;

    /// <summary>
    /// Counts the list entries visited by best-fit searches and largest-block rescans.
    /// </summary>
    internal long ScanSteps;

    public int Capacity { get; }

    public ArenaFreeList(int capacity)
    {
        Capacity = capacity;
        _free = capacity > 0 ? new List<(int, int)>(new[] { (0, capacity) }) : new List<(int, int)>();
        _largest = capacity;
    }

    public bool TryAllocate(int length, out int offset)
    {
        offset = 0;

        if (length <= 0)
        {
            // A zero or negative request succeeds at offset 0 and takes nothing.
            return true;
        }

        if (length > LargestFree)
        {
            return false;
        }

        int best = -1;
        int bestLength = int.MaxValue;

        for (int i = 0; i < _free.Count; i++)
        {
            ++ScanSteps;

            if (_free[i].Length >= length && _free[i].Length < bestLength)
            {
                bestLength = _free[i].Length;
                best = i;

                // An exact fit cannot be beaten, so the scan stops early.
                if (bestLength == length)
                {
                    break;
                }
            }
        }

        if (best < 0)
        {
            return false;
        }

        // Taking 10 from the largest block (64) leaves 54, and another block may now be larger, so
        // the cache is rescanned on next read.
        if (bestLength >= _largest)
        {
            _largestStale = true;
        }

        (int start, int remaining) = _free[best];
        offset = start;

        if (remaining == length)
        {
            _free.RemoveAt(best);
        }
        else
        {
            // Allocating 10 from (0, 64) returns offset 0 and leaves (10, 54) in the same slot, so
            // the order is kept.
            _free[best] = (start + length, remaining - length);
        }
        return true;
    }

    public void Free(int offset, int length)
    {
        if (length <= 0)
        {
            return;
        }

        int insertAt = 0;

        while (insertAt < _free.Count && _free[insertAt].Offset < offset)
        {
            ++insertAt;
        }

        // Freeing (10, 6) between (0, 10) and (16, 4) sets both flags and yields one range (0,
        // 20).
        bool next = insertAt < _free.Count && _free[insertAt].Offset == offset + length;
        bool previous = insertAt > 0 && _free[insertAt - 1].Offset + _free[insertAt - 1].Length == offset;

        int merged;

        if (previous && next)
        {
            merged = _free[insertAt - 1].Length + length + _free[insertAt].Length;
            _free[insertAt - 1] = (_free[insertAt - 1].Offset, merged);
            _free.RemoveAt(insertAt);
        }
        else if (previous)
        {
            merged = _free[insertAt - 1].Length + length;
            _free[insertAt - 1] = (_free[insertAt - 1].Offset, merged);
        }
        else if (next)
        {
            merged = length + _free[insertAt].Length;
            _free[insertAt] = (offset, merged);
        }
        else
        {
            merged = length;
            _free.Insert(insertAt, (offset, length));
        }

        // Merging only grows a block, so the cache can be raised without a rescan.
        if (merged > _largest)
        {
            _largest = merged;
        }
    }

    public long TotalFree => _free.Sum(f => (long)f.Length);

    public int LargestFree
    {
        get
        {
            if (_largestStale)
            {
                int largest = 0;

                for (int i = 0; i < _free.Count; i++)
                {
                    ++ScanSteps;
                    if (_free[i].Length > largest) { largest = _free[i].Length; }
                }

                _largest = largest;
                _largestStale = false;
            }

            return _largest;
        }
    }

    public int FreeBlockCount => _free.Count;

    public bool FullyCoalesced => _free.Count == 1 && _free[0].Offset == 0 && _free[0].Length == Capacity;

    internal IReadOnlyList<(int Offset, int Length)> DebugRanges => _free;
}
