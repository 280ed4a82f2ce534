namespace Belnozo.Core.Intro;

/// <summary>
/// Decides when the walls' state is worth saying to the host, so the same information
/// isn't repeated too soon.
/// </summary>
public sealed class WallsWord
{
    /// <summary>How long former information is suppressed - re-saying it would be nagging.</summary>
    public const double RepeatSeconds = 4.0;

    /// <summary>
    /// Starting at negative infinity makes the first non-Down state always due.
    /// </summary>
    private double _at = double.NegativeInfinity;

    public WallsState Said { get; private set; }

    public (int X, int Z) Site { get; private set; }

    /// <summary>Whether this current state deserves words now.</summary>
    public bool Due(WallsState state, (int X, int Z) site, double now)
    {
        // Down is said once. After that, repeated Down calls stay quiet until some other state has
        // been said.
        if (state == WallsState.Down)
        {
            if (Said == WallsState.Down) return false;  // nothing to unsay
        }
        else if (state == Said && site == Site && now - _at < RepeatSeconds)
        {
            return false;                               // same information, too soon
        }

        Said = state;
        // On Down the old site is kept.
        if (state != WallsState.Down) Site = site;
        _at = now;
        return true;
    }

    /// <summary>A fresh playback state: any information said before is no longer true.</summary>
    public void Forget() { Said = WallsState.Down; Site = default; _at = double.NegativeInfinity; }
}
