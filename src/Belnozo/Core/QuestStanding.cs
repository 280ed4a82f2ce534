namespace Belnozo.Core;

/// <summary>Where a quest in the book stands: done, on, or next.</summary>
public enum QuestStanding
{
    Done,
    On,
    Next,
}
