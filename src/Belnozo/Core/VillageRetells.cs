using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The village areas whose far terrain is to be redrawn once more after a swap, each a set number
/// of seconds after it was added, while its columns are still being made again.
/// </summary>
public sealed class VillageRetells
{
    private readonly List<(RectI Area, float Due)> _waiting = [];
    private float _clock;

    /// <summary>How many areas are still waiting to be told again.</summary>
    public int Waiting => _waiting.Count;

    /// <summary>Tell <paramref name="area"/> again <paramref name="seconds"/> from now.</summary>
    public void Add(RectI area, float seconds) => _waiting.Add((area, _clock + seconds));

    /// <summary>Advance the clock and hand every area whose moment has passed to <paramref name="retell"/>,
    /// once, in the order they fall due.</summary>
    public void Tick(float dt, Action<RectI> retell)
    {
        _clock += dt;
        var due = _waiting.Where(w => w.Due <= _clock).OrderBy(w => w.Due).ToList();
        if (due.Count == 0) return;
        // The due areas go off the list before any is told, so a retell that adds again is kept
        // for its own moment.
        _waiting.RemoveAll(w => w.Due <= _clock);
        foreach (var (area, _) in due)
            retell(area);
    }

    /// <summary>Forget every waiting area; a new session starts with none.</summary>
    public void Clear()
    {
        _waiting.Clear();
        _clock = 0f;
    }
}
