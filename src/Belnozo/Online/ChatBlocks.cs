using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Online;

/// <summary>
/// The muted nicks.
///
/// Names, not account keys: blocking someone is done by the name they show;
/// a rename ends a nick's hold, so re-blocking the new name is the user's move.
///
/// Stored where the login store is (OnlineLoginStore.LoadBlocked /
/// SaveBlocked), loaded when the list is built.
/// </summary>
public sealed class ChatBlocks
{
    /// <summary>
    /// The longest list kept: Add refuses a new nick once the list holds this many.
    /// </summary>
    public const int Max = 200;

    private readonly OnlineLoginStore? _store;
    private readonly List<string> _names;

    public ChatBlocks(OnlineLoginStore? store = null)
    {
        _store = store;
        // The list starts from whatever the store holds, without going through Add's trim,
        // upper-casing or cap.
        _names = store != null ? new List<string>(store.LoadBlocked()) : new List<string>();
    }

    public IReadOnlyList<string> Names => _names;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " bob" and "BOB" count as the same nick.
    /// </summary>
    public bool Contains(string name) => _names.Contains(name.Trim(),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Mute a nick; false when it is empty, already muted, or the list is full.</summary>
    public bool Add(string name)
    {
        // New nicks are stored upper-cased and trimmed, so the saved list has one spelling per
        // nick.
        name = name.Trim().ToUpperInvariant();
        // The cap is checked last, so an empty or duplicate nick reports false even when the list
        // is full.
        if (name.Length == 0 || Contains(name) || _names.Count >= Max) return false;
        _names.Add(name);
        // Each successful change is saved at once, so the store never lags behind the list.
        _store?.SaveBlocked(_names);
        return true;
    }

    /// <summary>Unmute a nick; false when that nick was not muted.</summary>
    public bool Remove(string name)
    {
        // Only the first match is removed; Add's duplicate check means there should be only one.
        int at = _names.FindIndex(n =>
            string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (at < 0) return false;
        _names.RemoveAt(at);
        _store?.SaveBlocked(_names);
        return true;
    }
}
