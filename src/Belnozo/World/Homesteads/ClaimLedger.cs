using System;
using System.Collections.Generic;
using System.Threading;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The Land Office's open book: every homestead a player has bought, and the
/// answer to what may still be bought.
///
/// The authoritative copy is a plain dictionary, touched only under a lock;
/// every change of it republishes an immutable <see cref="LedgerSnapshot"/>,
/// and everybody reads whichever snapshot was last published. A snapshot is
/// never changed, so a reader that asks many questions of one snapshot gets
/// answers from one state of the book and never sees a change half made.
/// </summary>
public sealed class ClaimLedger
{
    /// <summary>
    /// This is replaced as a whole and never changed in place. Readers take it with Volatile.Read
    /// and need no lock.
    /// </summary>
    private LedgerSnapshot _snapshot;
    private long _version;
    private readonly object _gate = new();
    private readonly Dictionary<string, HomesteadRecord> _records = new(StringComparer.Ordinal);

    public ClaimLedger(int span)
    {
        // Span must be positive, because the snapshot divides by it and takes remainders by it.
        if (span <= 0) throw new ArgumentOutOfRangeException(nameof(span));
        Span = span;
        // Version 0 is an empty book, so Snapshot() is never null.
        _snapshot = new LedgerSnapshot(span, 0, Array.Empty<HomesteadRecord>());
    }

    public ClaimLedger(HomesteadRules rules) : this(rules.Span) { }

    /// <summary>The voxels per square this ledger was built for.</summary>
    public int Span { get; }

    /// <summary>A number that goes up every time the book changes.</summary>
    public long Version => Volatile.Read(ref _version);

    /// <summary>How many homesteads are on the book.</summary>
    public int Count => Snapshot().Count;

    /// <summary>The current state of the book. Cheap, and safe to keep and share.</summary>
    public LedgerSnapshot Snapshot() => Volatile.Read(ref _snapshot);

    /// <summary>Replaces the whole book at once, for load, and publishes one snapshot.</summary>
    public void Replace(IEnumerable<HomesteadRecord> records)
    {
        // A load clears the book and refills it under one lock and one publish, so no reader ever
        // sees a half-loaded book.
        lock (_gate)
        {
            _records.Clear();
            foreach (var record in records)
                if (!string.IsNullOrEmpty(record.Id)) _records[record.Id] = record.Copy();
            Publish();
        }
    }

    /// <summary>Adds a record, or replaces the one with its id, and publishes once.</summary>
    /// <returns>false if the record has no id or no squares</returns>
    public bool Upsert(HomesteadRecord record)
    {
        // This is checked before taking the lock. Such a record would only be dropped when the
        // snapshot is built.
        if (string.IsNullOrEmpty(record.Id) || record.Squares is not { Count: > 0 }) return false;
        lock (_gate)
        {
            // The copy keeps the caller's object apart from the stored record.
            _records[record.Id] = record.Copy();
            Publish();
            return true;
        }
    }

    /// <summary>Takes a homestead off the book, and publishes once.</summary>
    public bool Remove(string id)
    {
        lock (_gate)
        {
            if (!_records.Remove(id)) return false;
            Publish();
            return true;
        }
    }

    /// <summary>
    /// This is called only while holding _gate, so versions are handed out in the same order the
    /// snapshots are published.
    /// </summary>
    private void Publish()
    {
        var version = Interlocked.Increment(ref _version);
        // Every change builds a whole new snapshot, so the cost of a change grows with the size of
        // the book.
        Volatile.Write(ref _snapshot, new LedgerSnapshot(Span, version, _records.Values));
    }

    /// <summary>
    /// May <paramref name="owner"/> hold <paramref name="square"/>? A pure
    /// function of the snapshot it is asked of: the same snapshot, asked the same
    /// question, always says the same thing.
    /// </summary>
    public LedgerVerdict Judge(SquareKey square, long owner, ClaimMode mode, HomesteadRules rules)
        => Snapshot().Judge(square, owner, mode, rules);

    /// <summary>Is the voxel inside any keep‑out rectangle, widened by <paramref name="margin"/> voxels?</summary>
    public bool Contains(int x, int z, int margin) => Snapshot().Contains(x, z, margin);
}
