namespace Belnozo.Core.Intro;

/// <summary>Where an abandoned quest starts again.</summary>
public enum QuestStartPlace
{
    Farm,
    Landing,
    Town,
    Wreck,
}
