namespace Belnozo.Core.WorldBoss;

/// <summary>
/// Where a world-boss fight stands. It is sent as a byte and compared in order (the captain mans
/// the guns until <see cref="Floes"/>), so the stages keep their places: add new ones at the end.
/// </summary>
public enum FightStage : byte
{
    // The fight's own stages: the isle reached is the isle, its loss and the win, three to five
    // (WorldBossOnline.ReportsDue counts them by number).
    Intro,
    Sky,
    Grab,
    Isle,
    IsleLost,
    Victory,
    SkyLost,
    Waking,
    Swarm,
    Releasing,
    Falling,
    Approach,
    Gunship,
    Boat,
    Air,
    Limits,
    Opening,
    Howl,
    Toward,
    Striking,
    Groundwork,
    Fight,
    Peak,

    // The isle under its other names: the guns are manned until it.
    Floes = Isle,
    Horizon = IsleLost,
}
