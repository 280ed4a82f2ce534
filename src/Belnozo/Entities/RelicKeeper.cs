using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// Which RELICS this player has picked up, by their PLACE.
/// </summary>
/// <remarks>
/// [bookmark:relic-keeper-taken]
/// The save makes a taken key stay taken: a relic is a thing ONE player carries away.
/// </remarks>
public sealed class RelicKeeper
{
    private readonly HashSet<string> _taken = new(StringComparer.Ordinal);

    /// <summary>[bookmark:keeper-reads] Has this one been taken?</summary>
    public bool Taken(string key) => _taken.Contains(key);

    /// <summary>
    /// Does the rule hide this relic from this spot? [bookmark:keeper-taken] Only when something
    /// has been taken at all, the asset is a relic, and its key at this place is among the taken.
    /// </summary>
    public bool Hides(string assetId, Vector3 at, DungeonFeature? inside = null) =>
        _taken.Count > 0 && Relics.Is(assetId) && _taken.Contains(Relics.KeyOf(at, inside));

    /// <summary>
    /// Records one - [bookmark:relic-taken] and says whether it was NEW.
    /// </summary>
    public bool Mark(string key) => key.Length != 0 && _taken.Add(key);

    /// <summary>[bookmark:hud-read] Taken keys held here.</summary>
    public int Count => _taken.Count;
    /// <summary>
    /// The live set itself, so it reflects marks made after it was read.
    /// </summary>
    public IReadOnlyCollection<string> All => _taken;

    /// <summary>Save half of <see cref="RelicKeeper"/>'s taken set — the keys, sorted so one world's save is one file.</summary>
    public void CaptureTo(List<string> into)
    {
        into.Clear();
        // Ordinal sorting fixes the order, so the same taken set always saves the same list.
        into.AddRange(_taken.OrderBy(k => k, StringComparer.Ordinal));
    }

    /// <summary>[bookmark:taken-keys] Loads a save's taken keys — replacing, not merging.</summary>
    public void Replace(IEnumerable<string> keys)
    {
        _taken.Clear();
        if (keys == null) return;
        foreach (string key in keys)
            if (!string.IsNullOrWhiteSpace(key)) _taken.Add(key);
    }
}
