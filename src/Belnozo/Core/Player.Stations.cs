using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The captain's stations, each kept by the word of the place it stands: the ranges' ovens,
/// the windmills' mills and the furnaces.
/// </summary>
public sealed partial class Player
{
    readonly Dictionary<string, Oven> _ovens = new(StringComparer.Ordinal);
    readonly Dictionary<string, Mill> _mills = new(StringComparer.Ordinal);
    readonly Dictionary<string, Furnace> _furnaces = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, Oven> Ovens => _ovens;
    public IReadOnlyDictionary<string, Mill> Mills => _mills;
    public IReadOnlyDictionary<string, Furnace> Furnaces => _furnaces;

    /// <summary>The oven at a place, made the first time it is asked for.</summary>
    public Oven OvenAt(string place)
    {
        if (!_ovens.TryGetValue(place, out var oven)) _ovens[place] = oven = new Oven();
        return oven;
    }

    /// <summary>The oven at a place, or null when none was ever made there.</summary>
    public Oven? OvenIfAny(string place) => _ovens.GetValueOrDefault(place);

    /// <summary>
    /// Opens the oven at a range. A range opened for the first time takes over the oven an
    /// older save kept under the village's word (or the wilderness's empty word); a range's
    /// own word is never taken for an old one.
    /// </summary>
    public Oven OpenOvenAt(string place, string legacy)
    {
        if (_ovens.TryGetValue(place, out var oven)) return oven;
        bool old = legacy.Count(c => c == ',') < 2 && legacy != place;
        if (old && _ovens.Remove(legacy, out var kept))
        {
            _ovens[place] = kept;
            return kept;
        }
        return OvenAt(place);
    }

    public void ClearOvens() => _ovens.Clear();

    /// <summary>The mill at a place, its batch time set by the mill that stands there.</summary>
    public Mill MillAt(string place, float batchSeconds)
    {
        if (!_mills.TryGetValue(place, out var mill)) _mills[place] = mill = new Mill();
        mill.BatchSeconds = batchSeconds;
        return mill;
    }

    public void RestoreMill(string place, Mill.Saved saved)
    {
        if (!_mills.TryGetValue(place, out var mill)) _mills[place] = mill = new Mill();
        mill.Restore(saved);
    }

    public void ClearMills() => _mills.Clear();

    public Furnace FurnaceAt(string place)
    {
        if (!_furnaces.TryGetValue(place, out var furnace)) _furnaces[place] = furnace = new Furnace();
        return furnace;
    }

    public void RestoreFurnace(string place, Furnace.Saved saved) => FurnaceAt(place).Restore(saved);

    public void ClearFurnaces() => _furnaces.Clear();
}
