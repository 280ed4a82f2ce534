namespace Belnozo.Core;

/// <summary>
/// A test run's bosses: while a switch such as the story bot's is on, a boss stands at a share of
/// its health rather than all of it, so a scripted run gets through its fights in good time.
/// Off, every boss stands whole.
/// </summary>
public static class TestBossHealth
{
    /// <summary>The share of its health a boss stands at: 1 unless a test switch lowered it.</summary>
    public static float Share { get; private set; } = 1f;

    /// <summary>The switch that lowered it, or null while bosses stand whole.</summary>
    public static string? By { get; private set; }

    /// <summary>
    /// Turns the lowered health on at <paramref name="share"/> of a boss's own (held to a sliver
    /// and the whole), named for the switch that asked; off puts every boss back to whole.
    /// </summary>
    public static void Enable(float share, string by, bool on)
    {
        Share = on ? Math.Clamp(share, 0.01f, 1f) : 1f;
        By = on ? by : null;
        if (on) Console.WriteLine($"Test: bosses stand at {Share:P0} of their health ({by}).");
    }
}
