namespace Belnozo.World;

using Belnozo.Core;

/// <summary>
/// The gap weather tears in the ground, and the way it closes. Each torn cell remembers the block
/// it held and the moment it may close. A cell that is torn again keeps its first block and its
/// first closing time. Only the weather's own void is restored. A cell that some other writer
/// filled is forgotten. The cap stops a tear once that many cells are held.
/// </summary>
public sealed class WeatherScars(IWeatherGround ground, int cap)
{
    /// <summary>Up to this many cells restore in one frame; any more wait for a later frame.</summary>
    public const int RestorePerFrame = 64;

    // What a cell was at the moment of the tear, and the moment it may close. A cell whose
    // override was dropped while its chunk was away is Forgotten. It is restored once its chunk
    // is loaded and still holds Air; otherwise it is dropped.
    private struct Entry { public BlockType Was; public float DueAt; public bool Forgotten; }
    private readonly Dictionary<(int X, int Y, int Z), Entry> _cells = new();
    private float _now;
    // The earliest moment any cell can be due, so the walk waits even with nothing restored.
    private float _soonestDue = float.MaxValue;
    private bool _healingAll;

    /// <summary>Cells kept now — the cap's count.</summary>
    public int Count => _cells.Count;

    /// <summary>Cells inspected across the whole gap. Each pass walks every cell, healed or not.</summary>
    public long CellsWalked { get; private set; }

    /// <summary>The sky is clear again and the whole gap is closing up.</summary>
    public bool HealingAll => _healingAll;

    /// <summary>The gap cap for this world.</summary>
    public int Cap => cap;

    /// <summary>Whether a cell is held in the weather's gap.</summary>
    public bool Owns(int x, int y, int z) => _cells.ContainsKey((x, y, z));

    /// <summary>
    /// Tear the given cells into the weather's gap, up to the cap. Each cell not already held
    /// records its block and closes at <c>now</c> plus <paramref name="repairSeconds" />. A cell
    /// that is already held keeps its own block and closing time. The new cells are set to Air in
    /// one write. <c>taken</c>, when given, collects the cells this call newly took.
    /// Returns how many cells this call took.
    /// </summary>
    public int Tear(IReadOnlyList<(int X, int Y, int Z, BlockType Was)> cells, float repairSeconds,
        List<(int X, int Y, int Z, BlockType Was)>? taken = null)
    {
        List<(int X, int Y, int Z, BlockType Was)>? edits = null;
        foreach (var (x, y, z, was) in cells)
        {
            // The cap counts held cells, so cells left over after reaching it are never torn and
            // never recorded.
            if (_cells.Count >= cap) break;
            // Only the first tear to find a cell records what it holds and when it closes.
            if (!_cells.TryAdd((x, y, z), new Entry { Was = was, DueAt = _now + repairSeconds })) continue;
            (edits ??= new()).Add((x, y, z, BlockType.Air));
            taken?.Add((x, y, z, was));
        }
        if (edits == null) return 0;

        // Only reached when something was taken, so a call that took nothing leaves the wake time
        // untouched.
        _soonestDue = MathF.Min(_soonestDue, _now + repairSeconds);
        // Every newly held cell goes out as Air in a single write; cells already held are not
        // written again.
        ground.SetBlocks(edits);
        return edits.Count;
    }

    /// <summary>Advance the clock. Once a cell is due, or while the whole gap is healing, restore
    /// up to a batch of cells. When the gap is empty, healing stops.</summary>
    public void Update(float dt)
    {
        _now += dt;
        // With nothing held, healing-all ends so a later tear waits for its own due time.
        if (_cells.Count == 0) { _healingAll = false; return; }
        if (!_healingAll && _now < _soonestDue) return;
        Heal(all: _healingAll, batchCap: RestorePerFrame);
        if (_cells.Count == 0) _healingAll = false;
    }

    /// <summary>Nothing is raining or fogging, so the gap can close up quickly.</summary>
    public void HealAllSoon() => _healingAll = _cells.Count > 0;

    /// <summary>Stop closing the whole gap; cells close at their own time again.</summary>
    public void StopHealingAll() => _healingAll = false;

    /// <summary>
    /// The overrides that belong in the save: every override except the Air the weather holds
    /// open in its gap.
    /// </summary>
    public IEnumerable<KeyValuePair<(int, int, int), BlockType>> CleanForSave(
        IEnumerable<KeyValuePair<(int, int, int), BlockType>> overrides)
    {
        foreach (var kv in overrides)
            if (kv.Value != BlockType.Air || !_cells.ContainsKey(kv.Key))
                yield return kv;
    }

    /// <summary>
    /// Restore weather-owned cells: all of them while <paramref name="all" /> is set, otherwise
    /// only those that are due. At most <paramref name="batchCap" /> cells are written per pass;
    /// any overflow waits for the next frame. A due cell that no longer holds the weather's Air is
    /// forgotten. A due cell in an unloaded chunk has its override dropped and is marked forgotten,
    /// so it is handled again on the next pass.
    /// </summary>
    private void Heal(bool all, int batchCap)
    {
        List<(int X, int Y, int Z, BlockType Was)>? edits = null;
        List<(int X, int Y, int Z)>? restored = null, forgotten = null, requeued = null;
        float again = float.MaxValue;
        foreach (var kv in _cells)
        {
            var (x, y, z) = kv.Key;
            var entry = kv.Value;
            CellsWalked++;

            // Forgotten cells ignore the due time and the all flag, and they count against the
            // same batch cap.
            if (entry.Forgotten)
            {
                // The override was dropped while the chunk was away. Write the remembered block
                // back only if the chunk is here and still holds the weather's Air.
                if (ground.IsLoaded(x, y, z) && ground.GetBlock(x, y, z) == BlockType.Air)
                {
                    // Setting again to now makes the next frame run Heal again for the cells this
                    // batch left behind.
                    if ((edits?.Count ?? 0) >= batchCap) { again = _now; continue; }
                    (edits ??= new()).Add((x, y, z, entry.Was));
                    (restored ??= new()).Add((x, y, z));
                }
                else
                    (forgotten ??= new()).Add((x, y, z));
                continue;
            }

            // A cell not yet due only lowers the next wake time; while all is set every cell is
            // treated as due.
            if (!all && entry.DueAt > _now) { again = MathF.Min(again, entry.DueAt); continue; }

            // Holds something other than the weather's Air, so a player owns it now and the
            // cell is done.
            if (ground.OverrideAt(x, y, z) is not BlockType was || was != BlockType.Air)
            {
                (forgotten ??= new()).Add((x, y, z));
                continue;
            }
            if (!ground.IsLoaded(x, y, z))
            {
                // The chunk is away: drop the override now and retry the cell once its chunk
                // is loaded.
                ground.ForgetOverride(x, y, z);
                (requeued ??= new()).Add((x, y, z));
                continue;
            }
            // The batch is full: this cell waits a frame.
            if ((edits?.Count ?? 0) >= batchCap) { again = _now; continue; }
            (edits ??= new()).Add((x, y, z, entry.Was));
            (restored ??= new()).Add((x, y, z));
        }
        // Any requeued cell makes the next frame walk again, so a forgotten cell is seen as soon
        // as its chunk returns; otherwise wait for the earliest pending due time, or forever when
        // none is left.
        _soonestDue = requeued != null ? _now : again;

        if (edits != null) ground.SetBlocks(edits);
        if (restored != null)
            foreach (var (x, y, z) in restored) { ground.ForgetOverride(x, y, z); _cells.Remove((x, y, z)); }
        if (forgotten != null)
            foreach (var key in forgotten) _cells.Remove(key);
        if (requeued != null)
            foreach (var key in requeued)
            {
                // Entry is a struct, so the flag is set on a copy that is stored back; the
                // dictionary is changed only after the walk ends.
                var entry = _cells[key];
                entry.Forgotten = true;
                _cells[key] = entry;
            }
    }
}
