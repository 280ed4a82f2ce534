namespace Belnozo.Audio;

/// <summary>Timer logic for the pause between two tracks. The caller owns the fade
/// and the clock — this only counts down — so it is testable without NAudio.</summary>
public sealed class MusicGap
{
    private float _seconds;
    private float _remaining;

    public MusicGap(float seconds) => _seconds = seconds;

    public bool Waiting => _remaining > 0f;
    public float Remaining => _remaining;

    /// <summary>
    /// Restarting mid-gap resets the countdown to the full length.
    /// </summary>
    public void Begin() => _remaining = _seconds;
    public void Cancel() => _remaining = 0f;

    /// <summary>Counts down; true on the frame the gap ends. A gap that elapses is
    /// reported once, and the gap is closed when it does.</summary>
    public bool Elapsed(float dt)
    {
        if (_remaining <= 0f) return false;
        // A large dt can overshoot below zero; that still ends the gap this frame.
        _remaining -= dt;
        if (_remaining > 0f) return false;
        // Clamping to zero makes the next call return false, so the end is reported once.
        _remaining = 0f;
        return true;
    }
}
