using System;

namespace Belnozo.Core.Intro;

/// The cutscene's clock. For a tune that is the song; for a tuning without one it is a
/// clock running where the tune would. Either way the machine drives itself, and the
/// source of the time only ever nudges it.
public sealed class SongFollower
{
    /// A drift past this is taken as a seek and jumped to at once. Smaller drift is folded
    /// in gradually.
    public const float SnapSeconds = 0.3f;
    public const float PullPerSecond = 2f;

    public float Seconds { get; private set; }

    public void Set(float seconds) => Seconds = seconds;

    /// `song` is null where there is no audio this run.
    public void Tick(float dt, float? song)
    {
        // Time always advances by dt first, so frames between song updates still move on.
        Seconds += dt;
        if (song is not float target) return;
        float drift = target - Seconds;
        // A drift of 0.3 s or more is treated as a seek and jumped to. A 0.1 s drift at dt=0.016
        // closes about 3% per frame. The factor is capped at 1, so a long frame never overshoots.
        if (MathF.Abs(drift) > SnapSeconds) Seconds = target;
        else Seconds += drift * MathF.Min(1f, PullPerSecond * dt);
    }
}
