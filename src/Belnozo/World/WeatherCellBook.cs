namespace Belnozo.World;

using Belnozo.Core;
using System.Linq;

/// <summary>
/// Every cell's frozen sky.
///
/// The first visit writes the cell's weather from the cell's seed, its site and
/// every storm ever summoned in it; every later read advances that same weather.
/// </summary>
public sealed class WeatherCellBook
{
    /// <summary>
    /// Keyed by cell; an entry lives until Forget drops it, and Get is the only place one is
    /// created.
    /// </summary>
    readonly Dictionary<WeatherCell, CellWeather> _cells = [];

    /// The time of each cell's last read, so Forget can let go of the cells nobody
    /// is reading. A forgotten cell replays back from the log when read again.
    readonly Dictionary<WeatherCell, double> _touched = [];

    /// <summary>
    /// Kept sorted by summon time after Load; Summon appends, so a cell replays its summons in the
    /// order they were cast.
    /// </summary>
    readonly List<WeatherSummonRecord> _log = [];

    /// The write-ups kept, newest last.
    public const int LogCap = 4000;

    public WeatherCellBook(int worldSeed, int epoch, WeatherTerrain terrain)
    {
        WorldSeed = worldSeed;
        Epoch = epoch;
        Terrain = terrain;
    }

    public int WorldSeed { get; }
    public int Epoch { get; }
    public WeatherTerrain Terrain { get; }
    public int Count => _cells.Count;

    /// Who got there before you.
    public IReadOnlyList<WeatherSummonRecord> SummonLog => _log;

    /// Install a saved log, ordered by the time of each summon.
    public void Load(IEnumerable<WeatherSummonRecord> summons)
    {
        _log.Clear();
        // Replay order matters: a cell remembers summons in log order, so a later summon must come
        // after an earlier one.
        _log.AddRange(summons.OrderBy(s => s.At));
    }

    /// The cell, brought to rest at the given moment. The first read writes the
    /// cell's history; every read after it advances the writing.
    public CellWeather Get(WeatherCell cell, double time)
    {
        if (!_cells.TryGetValue(cell, out CellWeather? held))
        {
            // A new cell is built from seed, site and the whole log, so a cell rebuilt after
            // Forget reaches the same state as before, as long as TrimLog has not dropped its
            // summons.
            held = new CellWeather(cell, WeatherCellSite.Of(cell, Terrain), WeatherSeeds.ForCell(WorldSeed, Epoch, cell));
            foreach (WeatherSummonRecord summon in _log)
            {
                if (summon.CellX == cell.X && summon.CellZ == cell.Z)
                {
                    held.Remember(summon);
                }
            }
            _cells[cell] = held;
        }
        // Stamped before advancing, so Forget sees this read even if AdvanceTo throws.
        _touched[cell] = time;
        held.AdvanceTo(time);
        return held;
    }

    /// The held cell, if any - never creates one.
    public CellWeather? Held(WeatherCell cell) => _cells.GetValueOrDefault(cell);

    /// A spellcast at a place: summon the kind in the cell there for that long.
    /// Returns the write-up, kept for the next player to arrive.
    public WeatherSummonRecord Summon(WeatherCell cell, WeatherKind kind, float seconds, double time)
    {
        // Get runs first so the cell exists and has caught up to the summon time before the summon
        // lands.
        WeatherSummonRecord record = Get(cell, time).Summon(kind, seconds, time);
        _log.Add(record);
        return record;
    }

    /// Let go of every cell nobody has read since before the given time. A cell
    /// read again afterwards rebuilds itself from the log.
    public int Forget(double before)
    {
        // Materialised with ToList because the loop below removes from _touched while enumerating
        // it.
        List<WeatherCell> stale = _touched.Where(t => t.Value < before).Select(t => t.Key).ToList();
        foreach (WeatherCell cell in stale)
        {
            _cells.Remove(cell);
            _touched.Remove(cell);
        }
        return stale.Count;
    }

    /// Hold the write-ups to LogCap, newest kept.
    public void TrimLog()
    {
        if (_log.Count > LogCap)
        {
            // Drops the oldest entries; a forgotten cell whose summons were trimmed rebuilds
            // without them.
            _log.RemoveRange(0, _log.Count - LogCap);
        }
    }
}

/// What one cell's weather draws on: its ring, the ground it stands on, the
/// biome's severity and dial, and how often the sky here reaches for each kind.
public readonly record struct WeatherSite(int Ring, Biome Biome, int HeightVoxels, float Severity, int Dial, Func<WeatherKind, int> Multiplicity);
