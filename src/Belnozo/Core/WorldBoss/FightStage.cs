namespace Belnozo.Core.WorldBoss;

/// <summary>
/// Where a world-boss fight stands. It is sent as a byte and compared in order (the captain mans
/// the guns until <see cref="Floes"/>), so the stages keep their places: add new ones at the end.
/// </summary>
public enum FightStage : byte
{
    Intro,
    Waking,
    Swarm,
    Releasing,
    Falling,
    Approach,
    Gunship,
    Boat,
    Air,
    Limits,
    Sky,
    Grab,
    Opening,
    Howl,
    Floes,
    Horizon,
    Toward,
    Striking,
    Groundwork,
    Fight,
    Peak,
    Isle,
    SkyLost,
    IsleLost,
    Victory,
}
