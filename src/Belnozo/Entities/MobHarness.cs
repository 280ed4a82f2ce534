namespace Belnozo.Entities;

/// <summary>How a spawner's monsters are held to the spot they are put down at: loose, to roam
/// and chase, or penned in, as a flock is.</summary>
public enum MobHarness
{
    Loose,
    Penned,
}
