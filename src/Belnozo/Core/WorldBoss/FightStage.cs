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

    // The sky under its other names: the gunship in the air, its guns on the faces.
    Air = Sky,
    Limits = Sky,
    Boat = Sky,
    Opening = Sky,
    Approach = Sky,
    Waking = Sky,
    Groundwork = Sky,

    // The grab under its other names.
    Howl = Grab,
    Swarm = Grab,
    Fight = Grab,

    // The gunship broken: the camera stays with the wreck.
    Gunship = SkyLost,

    // The isle under its other names: the guns are manned until it.
    Floes = Isle,
    Releasing = Isle,
    Falling = Isle,
    Toward = Isle,
    Peak = Isle,
    Horizon = IsleLost,
    Striking = Victory,
}
