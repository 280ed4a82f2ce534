namespace Belnozo.Core.StoryBot;
/// <summary>The watchdog a long-running bot carries: it looks at health and blows
/// taken over windows of seconds. A window that looks stuck trips it; a second one
/// in a row gives up.</summary>
internal sealed class BotWatchdog
{
    public enum Verdict { None, Tripped, GaveUp }

    /// <summary>How long each window runs.</summary>
    public const double WindowSeconds = 6;
    private double _from;
    private float _health;
    private int _blows;
    private bool _tripped;
    private bool _started;
    /// <summary>How many times the bot has been tripped, and how many it gave up after.</summary>
    public int Trips, GiveUps;

    public void Reset(double now, float health, int blows)
        => (_from, _health, _blows, _tripped, _started) = (now, health, blows, false, true);

    public Verdict Tick(double now, float health, int blows)
    {
        // The first tick only opens a window, so a fresh watchdog never trips on it.
        if (!_started) { Reset(now, health, blows); return Verdict.None; }
        if (now - _from < WindowSeconds) return Verdict.None;
        // Health counts as dropping only when it falls by more than 0.01.
        bool moved = health < _health - 0.01f;
        bool hit = blows > _blows;
        (_from, _health, _blows) = (now, health, blows);
        // A window with a blow landed, or with no health lost, is fine and cancels a pending trip;
        // only losing health without landing a blow looks stuck.
        if (hit || !moved) { _tripped = false; return Verdict.None; }
        // Two stuck windows in a row give up, and the counter starts afresh after that.
        if (_tripped)
        {
            _tripped = false;
            GiveUps++;
            return Verdict.GaveUp;
        }
        _tripped = true;
        Trips++;
        return Verdict.Tripped;
    }
}
