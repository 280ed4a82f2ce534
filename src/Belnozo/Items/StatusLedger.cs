namespace Belnozo.Items;

/// <summary>
/// The statuses standing on one fighter, each on its own clock. The same status laid on again by
/// the same holder at the same strength refreshes its entry rather than piling up a second one.
/// </summary>
public sealed class StatusLedger
{
    sealed class Entry
    {
        public StatusKind Kind;
        public float Left, Strength;
        public object? Holder;
    }

    readonly List<Entry> _entries = [];

    /// <summary>How many entries stand.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Lays a status on for <paramref name="duration"/> seconds. A twin of a standing entry (same kind,
    /// strength and holder) sets that entry's clock to the longer of the two.
    /// </summary>
    public void Add(StatusKind kind, float strength, float duration, object? holder)
    {
        if (duration <= 0f) return;
        foreach (var e in _entries)
        {
            if (e.Kind != kind || e.Strength != strength || !ReferenceEquals(e.Holder, holder)) continue;
            e.Left = MathF.Max(e.Left, duration);
            return;
        }
        _entries.Add(new Entry { Kind = kind, Left = duration, Strength = strength, Holder = holder });
    }

    /// <summary>Runs every clock down by <paramref name="dt"/> and drops the entries that ran out.</summary>
    public void Tick(float dt) => _entries.RemoveAll(e => (e.Left -= dt) <= 0f);

    /// <summary>The strength of the strongest entry of a kind; zero when none stands.</summary>
    public float Strongest(StatusKind kind)
    {
        float best = 0f;
        foreach (var e in _entries) if (e.Kind == kind) best = MathF.Max(best, e.Strength);
        return best;
    }
}
