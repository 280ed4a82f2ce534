namespace Belnozo.Core.Intro;

/// <summary>The stages of reporting the attack, in story order; the scene's range and the death checks compare them by value.</summary>
public enum IncidentStage
{
    Marked,
    Bodies,
    Report,
    Cover,
    Mayor,
    Briefing,
    March,
    Arrive,
    Rush,
    Question,
    Sleep,
    Done,
}
