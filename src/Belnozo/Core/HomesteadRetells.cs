using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Areas that are held back for a delay before they are handed on. The running game's dt advances the
/// delay; Clear drops everything still waiting.
/// </summary>
public sealed class HomesteadRetells
{
    private readonly List<(RectI Area, float Left)> _waiting = new();

    /// <summary>How many areas are still waiting.</summary>
    public int Count => _waiting.Count;

    public void Add(RectI area, float seconds = 3f)
        => _waiting.Add((area, seconds));

    public void Add(IEnumerable<RectI> areas, float seconds = 3f)
    {
        foreach (var a in areas) Add(a, seconds);
    }

    /// <summary>Counts each waiting area down by dt; once its time is out it is removed and passed to
    /// tell.</summary>
    public void Tick(float dt, Action<RectI> tell)
    {
        // Walks backwards so RemoveAt does not shift entries still to be visited; an area added
        // from inside tell is not ticked this pass.
        for (int i = _waiting.Count - 1; i >= 0; i--)
        {
            var (area, left) = _waiting[i];
            left -= dt;
            // An area with exactly zero left is handed on now, so Add with 0 or a negative delay
            // fires on the next Tick.
            if (left > 0) _waiting[i] = (area, left);
            else
            {
                _waiting.RemoveAt(i);
                tell(area);
            }
        }
    }

    public void Clear() => _waiting.Clear();
}
