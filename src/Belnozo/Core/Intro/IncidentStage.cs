namespace Belnozo.Core.Intro;

/// <summary>The stages of reporting the attack, in story order; the scene's range and the death checks compare them by value.</summary>
public enum IncidentStage
{
    Marked,
    Bodies,
    Report,
    Mayor,
    Briefing,
    March,
    Arrive,
    Rush,
    Question,
    Done,
    // The first and the last of the stages the story plays in a scene after the bodies, as the scene's range names them.
    Cover = Mayor,
    Sleep = Question,
}
