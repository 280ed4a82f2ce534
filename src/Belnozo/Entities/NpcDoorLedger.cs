using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The NPC's brain about doors (→A.17): never a permanent record, always a
/// claim with a deadline. The ledger reads the voxel world for every leaf it
/// watches, and the leaves IT opened it closes again when the last holder is
/// through, or when nobody has renewed a hold for a while.
/// </summary>
public sealed class NpcDoorLedger
{
    private readonly IVoxelSource _world;
    private readonly Action<DoorLeaf> _toggle;
    private readonly Func<IEnumerable<DoorBody>> _bodies;
    private readonly Dictionary<(int X, int Y, int Z), Record> _records = new();
    /// <summary>
    /// Maps every voxel of a watched leaf to the same Record that _records holds under the leaf
    /// key.
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z), Record> _byCell = new();
    /// <summary>
    /// Remembers when each leaf was last shut, used by the flap count. Entries here outlive their
    /// records.
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z), double> _closedAt = new();
    /// <summary>
    /// Each pass copies the records into this list first, because Remove changes _records while the
    /// pass is running.
    /// </summary>
    private readonly List<Record> _scratch = new();

    /// <param name="toggle">
    /// (→A.19) Flips one authored leaf on the world — the ledger keeps
    /// asking its world after this returns, instead of patching a shadow of
    /// the voxels it read.
    /// </param>
    public NpcDoorLedger(IVoxelSource world, Action<DoorLeaf> toggle,
        Func<IEnumerable<DoorBody>> bodies)
    {
        _world = world;
        _toggle = toggle;
        _bodies = bodies;
    }

    /// <summary>A leaf was worked: (leaf, opened). Lets a caller echo it into a read replica.</summary>
    public Action<NpcDoorLeaf, bool>? Worked { get; set; }

    /// <summary>Leaves worked open and shut.</summary>
    public int Opened { get; private set; }
    public int Closed { get; private set; }

    /// <summary>Flaps: opened again within two seconds of shutting.</summary>
    public int Flaps { get; private set; }

    /// <summary>The leaves the ledger is watching right now.</summary>
    public int Count => _records.Count;

    /// <summary>The leaves the ledger opened itself and still holds open: ours.</summary>
    public int OpenByUs => _records.Values.Count(r => r.Ours);

    /// <summary>How many walkers are holding this leaf right now.</summary>
    public int HoldersOf(NpcDoorLeaf leaf) =>
        _records.TryGetValue(leaf.Key, out var record) ? record.Holds.Count : 0;

    /// <summary>(→A.20) The walkers holding leaves and where each stood when it last held.</summary>
    public IEnumerable<(object Walker, Vector3 Feet)> HeldWalkers()
    {
        foreach (var record in _records.Values)
        {
            foreach (var (walker, holding) in record.Holds)
            {
                yield return (walker, holding.Feet);
            }
        }
    }

    /// <summary>Whether the ledger opened this leaf and has not shut it yet.</summary>
    public bool IsOurs(NpcDoorLeaf leaf) =>
        _records.TryGetValue(leaf.Key, out var record) && record.Ours;

    /// <summary>The ledger's door at a cell, only while the ledger has it OPEN (→A.19).</summary>
    public NpcDoorLeaf? OursAt(int x, int y, int z) =>
        _byCell.TryGetValue((x, y, z), out var record) && record.Ours
            ? record.Leaf : null;

    /// <summary>
    /// Ask for this leaf for this walker: open it for the walker, hold it
    /// open, or wave the walker back — a backoff, or another body in the
    /// doorway (→A.17).
    /// </summary>
    public NpcDoorLedger.Grant Hold(NpcDoorLeaf leaf, object walker, Vector3 feet, bool wantOpen, double now)
    {
        // Never touch a door whose chunk is not loaded (→A.18).
        if (!_world.IsLoaded(leaf.MinX, leaf.MinY, leaf.MinZ)) { return Grant.Wait; }
        _records.TryGetValue(leaf.Key, out var record);
        bool open = leaf.IsOpenIn(_world);
        // A leaf we opened that is now shut was closed by someone else, so it stops being ours and
        // gets a one-second backoff before reopening.
        if (record != null && record.Ours && !open) { LetGo(record, now, shutByAnother: true); }
        if (open)
        {
            // An open door that is not ours gets no record and no hold, because we will never be
            // the ones to shut it.
            if (record == null || !record.Ours) { return Grant.Open; }
            Refresh(record, walker, feet, now);
            return Grant.Open;
        }
        // A shut leaf is recorded even when the walker does not want it open, so its hold can be
        // tracked.
        if (record == null) { record = Make(leaf); }
        Refresh(record, walker, feet, now);
        if (!wantOpen) { return Grant.Shut; }
        if (now < record.NoOpenUntil) { return Grant.Wait; }
        if (Crowded(record, walker)) { return Grant.Busy; }
        Work(record, opening: true, now);
        record.Ours = true;
        return Grant.Opened;
    }

    /// <summary>The walker has passed this leaf; the last one out lets go.</summary>
    public void Release(NpcDoorLeaf leaf, object walker, double now)
    {
        if (!_records.TryGetValue(leaf.Key, out var record)) { return; }
        record.Holds.Remove(walker);
        // The close timer is only armed if none is pending, so a later release cannot push back a
        // close that is already due.
        if (record.Holds.Count == 0 && double.IsNaN(record.CloseAt))
        {
            // The 0.8 s delay gives the last walker time to clear the leaf before it shuts.
            record.CloseAt = now + 0.8; // they are through; close in 0.8 s
        }
    }

    /// <summary>The walker has left the game entirely: let go of everything it held.</summary>
    public void Forget(object walker, double now)
    {
        _scratch.Clear();
        _scratch.AddRange(_records.Values);
        foreach (var record in _scratch)
        {
            if (record.Holds.Remove(walker) && record.Holds.Count == 0 && double.IsNaN(record.CloseAt))
            {
                record.CloseAt = now + 0.8;
            }
        }
    }

    /// <summary>The local player opens or shuts a DOOR (→A.17): it belongs to
    /// them now — hands off.</summary>
    public void PlayerTouched(DoorLeaf door, double now)
    {
        if (door.Voxels.Count == 0) { return; }
        // Door.Voxels[0] is used to look up the record, so any watched leaf sharing that first
        // cell is treated as this door.
        if (!_byCell.TryGetValue(door.Voxels[0], out var record))
        {
            // Not watched and already open: there is nothing of the NPC's in it.
            var seen = new NpcDoorLeaf(door);
            if (seen.IsOpenIn(_world)) { return; }
            record = Make(seen);
        }
        // The player now owns the leaf: the ledger will not close it and drops any pending close.
        record.Ours = false;
        record.CloseAt = double.NaN;
        bool open = record.Leaf.IsOpenIn(_world);
        // A leaf the player shut cannot be reopened by walkers for one second. A leaf the player
        // opened has no backoff.
        record.NoOpenUntil = open ? 0d : now + 1d;
        // If the door is open and nobody holds it, the ledger forgets it. If it is held, the
        // record stays so the holders can keep passing.
        if (record.Holds.Count == 0 && open) { Remove(record); } // leftover: nobody needs it back
    }

    /// <summary>A TERRAIN MOVE threw ground over these footprints: every
    /// leaf the ledger watches there is dropped, record and close history
    /// alike. Returns how many were let go.</summary>
    public int LetGoIn(IReadOnlyList<RectI> footprints)
    {
        if (_records.Count == 0 || footprints.Count == 0) { return 0; }
        _scratch.Clear();
        foreach (var record in _records.Values)
        {
            // Only X and Z are tested against the footprints, so a leaf is dropped whatever its
            // height.
            if (record.Leaf.Voxels.Any(c => footprints.Any(f => f.Contains(c.Item1, c.Item3))))
            {
                _scratch.Add(record);
            }
        }
        foreach (var record in _scratch)
        {
            Remove(record);
            // The close history is dropped as well, so a rebuilt door there starts with no flap
            // count.
            _closedAt.Remove(record.Leaf.Key);
        }
        return _scratch.Count;
    }

    /// <summary>Ask the world, record by record: drop holds not renewed for
    /// ten seconds, forget leaves that are not ours once their backoff has
    /// passed, and shut our own leaves once nobody holds them and the doorway
    /// is clear.</summary>
    public void Tick(double now)
    {
        if (_records.Count == 0) { return; }
        _scratch.Clear();
        _scratch.AddRange(_records.Values);
        foreach (var record in _scratch)
        {
            var leaf = record.Leaf;
            // Re-read only what is loaded: never "discover" a door shut off a
            // chunk that simply is not in the world right now (→A.18).
            if (!_world.IsLoaded(leaf.MinX, leaf.MinY, leaf.MinZ)) { continue; }
            bool open = leaf.IsOpenIn(_world);
            if (record.Ours && !open) { LetGo(record, now, shutByAnother: true); }
            if (record.Holds.Count > 0)
            {
                List<object>? lost = null;
                foreach (var (walker, holding) in record.Holds)
                {
                    // A hold that has not been renewed for more than ten seconds is treated as a
                    // walker that went away without releasing.
                    if (now - holding.Seen > 10) { (lost ??= new List<object>()).Add(walker); }
                }
                if (lost != null) { foreach (var walker in lost) { record.Holds.Remove(walker); } }
                if (record.Holds.Count == 0 && double.IsNaN(record.CloseAt)) { record.CloseAt = now + 0.8; }
            }
            if (record.Holds.Count > 0)
            {
                // While anyone still holds the leaf, any pending close is cancelled.
                record.CloseAt = double.NaN;
                continue;
            }
            if (!record.Ours)
            {
                // Leaves that are not ours are kept only until their backoff passes, so that
                // backoff stays enforced.
                if (now >= record.NoOpenUntil) { Remove(record); }
                continue;
            }
            if (double.IsNaN(record.CloseAt)) { record.CloseAt = now + 0.8; }
            if (now < record.CloseAt) { continue; }
            // If a body is in the way, the close is retried every 0.25 s instead of shutting on
            // it.
            if (InTheDoorway(record)) { record.CloseAt = now + 0.25; continue; }
            Work(record, opening: false, now);
            Remove(record);
        }
    }

    /// <summary>(→A.20) Undo the ledger's OWN door writes in a block edit
    /// bound for the save: every cell of a leaf the ledger opened and has
    /// not shut yet is written back SHUT; all other entries pass through.</summary>
    public IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> CleanForSave(
        IEnumerable<KeyValuePair<(int X, int Y, int Z), BlockType>> overrides)
    {
        Dictionary<(int, int, int), BlockType>? shut = null;
        foreach (var record in _records.Values)
        {
            if (!record.Ours) { continue; }
            shut ??= new Dictionary<(int, int, int), BlockType>();
            // The leaf is described as open so that Doors.Becomes gives the shut block for each
            // cell.
            var door = new DoorLeaf(record.Leaf.Voxels, IsOpen: true, record.Leaf.Authored);
            foreach (var cell in record.Leaf.Voxels)
            {
                shut[cell] = Doors.Becomes(door, cell);
            }
        }
        if (shut == null) { return overrides; }
        // Only cells already present in overrides are rewritten. This does not add shut cells for
        // leaves that are missing from the edit.
        return overrides.Select(pair =>
            shut.TryGetValue(pair.Key, out var block)
                ? new KeyValuePair<(int X, int Y, int Z), BlockType>(pair.Key, block)
                : pair);
    }

    private Record Make(NpcDoorLeaf leaf)
    {
        var record = new Record(leaf);
        _records[leaf.Key] = record;
        foreach (var cell in leaf.Voxels) { _byCell[cell] = record; }
        return record;
    }

    private void Remove(Record record)
    {
        _records.Remove(record.Leaf.Key);
        foreach (var cell in record.Leaf.Voxels)
        {
            // The ReferenceEquals check leaves alone any cell that a newer record has since
            // claimed.
            if (_byCell.TryGetValue(cell, out var owner) && ReferenceEquals(owner, record))
            {
                _byCell.Remove(cell);
            }
        }
    }

    private static void Refresh(Record record, object walker, Vector3 feet, double now)
    {
        record.Holds[walker] = new Holding(feet, now);
        // Any renewed hold cancels a pending close.
        record.CloseAt = double.NaN;
    }

    private void LetGo(Record record, double now, bool shutByAnother)
    {
        record.Ours = false;
        // A leaf that is just being released without being shut by someone else keeps its existing
        // backoff.
        if (shutByAnother) { record.NoOpenUntil = now + 1; }
    }

    /// <summary>Any body other than this walker and the leaf's holders — an
    /// ownerless one included — crowding the doorway: the leaf waits until
    /// it is clear (→A.17).</summary>
    private bool Crowded(Record record, object walker)
    {
        foreach (var body in _bodies())
        {
            // A body with no owner is never excused, so it always counts as crowding.
            if (body.Owner != null && (ReferenceEquals(body.Owner, walker) || record.Holds.ContainsKey(body.Owner))) { continue; }
            if (record.Leaf.Crowds(body)) { return true; }
        }
        return false;
    }

    /// <summary>A body — NPC or player — is in the doorway, about to meet the
    /// leaf we are about to close on it.</summary>
    private bool InTheDoorway(Record record)
    {
        foreach (var body in _bodies())
        {
            if (record.Leaf.ShutsOn(body)) { return true; }
        }
        return false;
    }

    /// <summary>Flip the leaf on the world and count the change (→A.18).</summary>
    private void Work(Record record, bool opening, double now)
    {
        _toggle(record.Leaf.In(_world));
        if (opening)
        {
            Opened++;
            // Reopening within two seconds of our own close counts as a flap.
            if (_closedAt.TryGetValue(record.Leaf.Key, out double shut) && now - shut < 2) { Flaps++; }
        }
        else
        {
            Closed++;
            _closedAt[record.Leaf.Key] = now;
        }
        // Worked is invoked after the toggle and the counters have been updated.
        Worked?.Invoke(record.Leaf, opening);
    }

    private readonly record struct Holding(Vector3 Feet, double Seen);

    private sealed class Record
    {
        public Record(NpcDoorLeaf leaf)
        {
            Leaf = leaf;
            CloseAt = double.NaN;
            Holds = new Dictionary<object, Holding>();
        }

        public NpcDoorLeaf Leaf { get; }
        public bool Ours;
        public double NoOpenUntil;
        public double CloseAt;
        public readonly Dictionary<object, Holding> Holds;
    }

    /// <summary>What the ledger decided about a leaf.</summary>
    public enum Grant
    {
        /// <summary>Passable for this walker: it is open.</summary>
        Open,
        /// <summary>Open now — this walker's call opened it.</summary>
        Opened,
        /// <summary>Left it shut.</summary>
        Shut,
        /// <summary>Not yet: a backoff, or its chunk is not loaded.</summary>
        Wait,
        /// <summary>Another body is at its threshold; clear off first.</summary>
        Busy,
    }
}
