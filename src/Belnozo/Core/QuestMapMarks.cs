using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// What the map shows of the quests: the question mark where the next story quest begins - and,
/// once a quest is on, its objective's own place and words.
/// </summary>
/// <remarks>
/// With no story quest left to name, the question mark says "A QUEST STARTS HERE". The window
/// reads the block a place floors to (Block); this hands back what the mark carries.
/// </remarks>
public static class QuestMapMarks
{
    /// <summary>What the question mark says when there is no next story quest to name.</summary>
    public const string StartsHere = "A QUEST STARTS HERE";

    /// <summary>
    /// The words and block a mark carries right now: the objective's own place while a quest is on
    /// (nothing when it has no place or no objective), otherwise the next story quest's start named
    /// for the quest - nothing when no question mark is up.
    /// </summary>
    public static (int X, int Z, string Words)? Goal(QuestKeeper quests, Vector3? nextStart, Vector3? target)
    {
        // An active quest decides alone: the next start is never marked while one is on, even when
        // given.
        if (quests.Active != null)
        {
            // Both a place and an objective line are needed; either missing marks nothing.
            if (target is { } objective && quests.Objective is { } line)
            {
                return (Block(objective.X), Block(objective.Z), line.Text);
            }

            return null;
        }

        if (nextStart is not { } at)
        {
            return null;
        }

        // Named from the keeper's progress, not from the given place: the place only says a
        // question mark is up.
        Quest? next = Quests.NextInTheStory(quests);
        string words = next == null ? StartsHere : "NEXT QUEST - " + next.Title;
        return (Block(at.X), Block(at.Z), words);
    }

    private static int Block(float voxels)
    {
        // Rounds to the nearest block rather than truncating: 1203.4 gives 1203, -655.6 gives
        // -656.
        return (int)MathF.Round(voxels);
    }
}
