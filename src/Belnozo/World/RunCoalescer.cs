namespace Belnozo.World;

/// <summary>
/// Accumulates a stream of index-space intervals into one run: the first Extend opens the run
/// at its offset, every later Extend adds its count, and Break reports the open run and closes it.
/// </summary>
internal struct RunCoalescer
{
    private int _offset;
    private int _count;
    private bool _open;

    public void Extend(int offset, int count)
    {
        if (!_open)
        {
            _open = true;
            // Only the first interval's offset is kept; later offsets are ignored, so callers must
            // feed adjoining intervals in order.
            _offset = offset;
            _count = count;
            return;
        }
        _count += count;
    }

    /// <summary>The open run's <c>(offset, count)</c>, or null when nothing extended it.</summary>
    public (int Offset, int Count)? Break()
    {
        if (!_open)
        {
            return null;
        }
        _open = false;
        var count = _count;
        _count = 0;
        // A run whose counts add up to zero or less is closed but reported as null, the same as no
        // run.
        return count > 0 ? (_offset, count) : null;
    }
}
