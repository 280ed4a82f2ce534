namespace Belnozo.Audio;

/// <summary>How a playing score shares the music with the mood beneath it (see <see cref="ScoreRules.Rule"/>).</summary>
public enum ScoreRule
{
    /// <summary>No score is playing: the mood has the music.</summary>
    None,

    /// <summary>A held score plays alone.</summary>
    Alone,

    /// <summary>A score no longer held lets an exploring mood wait for it.</summary>
    Waits,

    /// <summary>A score no longer held gives way to any other mood.</summary>
    GivesWay,
}
