namespace Belnozo.Core.StoryBot;

/// <summary>
/// Decides when to press E - and when not to.
/// </summary>
internal sealed class BotPressTimer
{
	// Swinging is the cheap test: a fight with swings asks again after a second,
	// one without after 0.3 s, and never more often than every half second.
	private double _since = -1f;
	/// <summary>
	/// Far in the past so the first check is not held back by a swing or retry that never happened.
	/// </summary>
	private double _lastSwing = -100f;
	private double _retryAt = -100f;

	/// <summary>Not in a fight: do not count yet, and test again when one starts.</summary>
	public void NotHeld() => _since = -1f;

	/// <summary>A fight that ended - nothing carries over into the next one.</summary>
	public void Reset() => _since = -1f;

	/// <summary>
	/// The interval that passed when it is time to ask again, or null while it is not.
	/// </summary>
	public double? Held(double now, bool swinging)
	{
		if (swinging) _lastSwing = now;
		if (_since < 0) _since = now;
		// A swing since the count began means a fight with swings, which is given the longer
		// one-second interval.
		double interval = _lastSwing >= _since ? 1.0 : 0.3;
		// Quiet time counts from the later of start and last swing; the half-second retry gap
		// holds whatever the interval.
		if (now - System.Math.Max(_since, _lastSwing) <= interval || now - _retryAt < 0.5)
			return null;
		_retryAt = now;
		// Answering restarts the count, so the next answer needs a full fresh interval.
		_since = -1f;
		return interval;
	}
}
