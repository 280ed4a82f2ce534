namespace Belnozo.Core.StoryBot;

/// <summary>
/// A re-pressed E as one more press: down, then up, on a fixed cadence.
/// </summary>
internal sealed class BotTapTrain
{
	public const double DownSeconds = 0.08;
	private double _clock;

	/// <summary>
	/// Whether E should be down this tick: down for the tap's reach, then up
	/// for the rest of the cycle. <paramref name="wanted"/> false resets the
	/// cycle, so the tap after a pause starts on a clean press and not in the
	/// middle of one.
	/// </summary>
	public bool Down(bool wanted, double dt)
	{
		if (!wanted) { _clock = 0; return false; }
		// Decided before the clock moves, so the first tick after a reset is always down.
		bool down = _clock < DownSeconds;
		_clock += dt;
		// Subtracting rather than zeroing keeps the leftover time; with dt 0.1, 0.3 becomes 0.0
		// and 0.35 becomes 0.05.
		if (_clock >= PeriodSeconds) _clock -= PeriodSeconds;
		return down;
	}

	/// <summary>Down plus 0.22 s up.</summary>
	public const double PeriodSeconds = 0.3;
}
