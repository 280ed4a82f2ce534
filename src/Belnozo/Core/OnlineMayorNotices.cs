using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// Composes the notices about mayoralty and remembers for a short while the lines already shown
/// here, so the host's copy of a line shown locally is not shown twice.
/// </summary>
public sealed class OnlineMayorNotices
{
    /// <summary>How long a line composed here blocks the same one arriving again.</summary>
    public const long EchoMs = 10_000;

    private readonly Func<long> _millis;
    private readonly Dictionary<string, long> _told;

    public OnlineMayorNotices(Func<long>? millis = null)
    {
        // Defaults to the system tick count; tests can pass their own clock.
        _millis = millis ?? (() => Environment.TickCount64);
        _told = new Dictionary<string, long>();
    }

    /// <summary>A seat changing hands is worth saying whichever way it goes.</summary>
    public static string Seat(bool gained, string village)
        => gained
            ? $"YOU ARE MAYOR OF {village.ToUpperInvariant()}"
            : $"{village.ToUpperInvariant()} IS NO LONGER YOURS";

    /// <summary>A line composed for the player the moment it changes: theirs and not the host's.
    /// Called where that happens, so a notice already shown locally is not shown again when the
    /// host's copy of it arrives.</summary>
    public void Note(string text)
    {
        var now = _millis();
        _told[text] = now;
        // Old lines are pruned only past 32 entries, and then only those older than the echo
        // window, so the map can stay above 32 while all are fresh.
        if (_told.Count > 32)
            foreach (var stale in _told.Where(n => now - n.Value > EchoMs).Select(n => n.Key).ToList())
                _told.Remove(stale);
    }

    /// <summary>Whether this line was already said here just now.</summary>
    public bool ToldRecently(string text)
        => _told.TryGetValue(text, out var at) && _millis() - at < EchoMs;

    /// <summary>
    /// Forgets every line, so any echo arriving afterwards is shown again.
    /// </summary>
    public void Clear() => _told.Clear();
}
