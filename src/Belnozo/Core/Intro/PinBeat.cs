namespace Belnozo.Core.Intro;

/// <summary>Which emote the key is acting in the raid's pin.</summary>
public enum PinBeat
{
    None,
    Done,
    /// <summary>The brute in the air at the captain (<see cref="Raid.PinLeapSeconds"/>).</summary>
    Leap,
    /// <summary>The captain held down under him (<see cref="Raid.PinHeldSeconds"/>).</summary>
    Pinned,
    /// <summary>The memory: Wren's face (<see cref="Raid.MemoryFaceSeconds"/>).</summary>
    Face,
    /// <summary>The memory: the rifle raised at her (<see cref="Raid.MemoryAimSeconds"/>).</summary>
    Aim,
    /// <summary>The memory: the shot (<see cref="Raid.MemoryShotSeconds"/>).</summary>
    Shot,
    /// <summary>The memory: she falls (<see cref="Raid.MemoryFallSeconds"/>).</summary>
    Fall,
    /// <summary>Back under the brute, the eyes red (<see cref="Raid.ComeBackSeconds"/>).</summary>
    ComeBack,
    /// <summary>The brute thrown along the open way (<see cref="Raid.LaunchSeconds"/>).</summary>
    Launch,
}
