using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// What the map points at when no quest stage does: the journal's next quest start, or,
    /// when the journey is marked, the story farm's centre.
    /// </summary>
    private Vector3? NextQuestStartForTheMap =>
        JournalNextStart is { } next ? next
        : JourneyMarked && _storyFarm is { } farm ? farm.Centre
        : null;

    /// <summary>
    /// Puts the story's goal on the map, unless a quest goal is already there.
    /// </summary>
    private void MarkTheMapForTheStory()
    {
        // A quest goal already on the map wins over the story's goal.
        if (_map.QuestGoal is not null)
            return;
        _map.QuestGoal = QuestMapMarks.Goal(_quests, NextQuestStartForTheMap, _quests.Target);
    }
}
