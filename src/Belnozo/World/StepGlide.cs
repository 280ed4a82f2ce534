namespace Belnozo.World;

/// <summary>The camera's catch-up after a step, as a critically damped spring.
/// <see cref="Bank"/> opens <see cref="Lag"/> by a step's rise; <see cref="Settle"/> pulls it
/// closed without overshoot and clears it once it falls below a small threshold.</summary>
public sealed class StepGlide
{
    public const float Stiffness = 30f;

    private const float Arrived = 0.02f;

    private float _rate;

    /// <summary>How far the glide still has to close, in blocks.</summary>
    public float Lag { get; private set; }

    /// <summary>Opens the spring by a step's rise. Non-positive rises leave it be.</summary>
    /// <param name="rise">The rise, in blocks.</param>
    /// <param name="most">The ceiling, in blocks.</param>
    public void Bank(float rise, float most)
    {
        if (rise <= 0f) return;
        Lag = MathF.Min(most, Lag + rise);

        // Keep the closing rate no faster than the spring's own for the new lag.
        _rate = MathF.Max(_rate, -Stiffness * Lag);
    }

    /// <summary>Closes the spring across a frame.</summary>
    /// <param name="dt">The frame's delta-time.</param>
    public void Settle(float dt)
    {
        if (Lag <= 0f) return;

        // This is the exact step of a critically damped spring, so it stays stable for any frame
        // length, not just small ones.
        float decay = MathF.Exp(-Stiffness * dt);
        float b = _rate + Stiffness * Lag;
        float angular = (Lag + b * dt) * decay;
        _rate = (_rate - Stiffness * b * dt) * decay;

        // Once the lag falls below 0.02 blocks both lag and rate are cleared, so the spring never
        // creeps on forever.
        if (angular < Arrived)
        {
            Reset();
            return;
        }

        Lag = angular;
    }

    /// <summary>Clears the glide.</summary>
    public void Reset()
    {
        Lag = 0f;
        _rate = 0f;
    }
}
