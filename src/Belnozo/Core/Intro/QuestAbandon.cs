namespace Belnozo.Core.Intro;

/// <summary>
/// Giving up the quest you are on - what it asks, what survives it, and
/// where the quest starts again. Pure rules, nothing live.
/// </summary>
public static class QuestAbandon
{
    /// <summary>The row the pause menu draws.</summary>
    public const string Row = "ABANDON CURRENT QUEST";

    /// <summary>What the question says.</summary>
    public const string Warning = "All quest progress will be lost.";

    /// <summary>The word that goes ahead.</summary>
    public const string Confirm = "ABANDON";

    /// <summary>The word that lets go.</summary>
    public const string Cancel = "CANCEL";

    /// <summary>The kind of saved quest an abandoned one is kept as.</summary>
    public const string Marker = "abandon";

    /// <summary>
    /// Whether the pause menu offers it: only with a quest active, outside
    /// the intro, and while the story holds nothing.
    /// </summary>
    public static bool Shows(bool questActive, bool intro, bool storyHolds) => questActive && !intro && !storyHolds;

    /// <summary>
    /// What survives: everything concluded, and every debt paid. Null when
    /// no quest is in hand.
    /// </summary>
    public static List<SavedQuest>? Abandoned(QuestKeeper quests)
    {
        // Without an active quest there is nothing to give up, so the caller gets null rather than
        // an empty list.
        if (quests.Active == null) return null;
        List<SavedQuest> kept = new();
        quests.CaptureTo(kept);
        // A step of zero or more is a quest still under way, so only concluded entries survive;
        // negative steps stand for ended states.
        kept.RemoveAll(q => q.Step >= 0);
        // A debt already paid is kept as a step -3 entry, added only when the capture does not
        // already hold one for that key, so it is never doubled.
        foreach (string key in StoryGoods.PaidBy(quests))
            if (!kept.Any(q => q.Step == -3 && q.Id == key)) kept.Add(new SavedQuest { Id = key, Step = -3, Paid = true });
        return kept;
    }

    /// <summary>
    /// Whether the ambush stays withdrawn - true once the farm quest's fight
    /// is over among the kept quests.
    /// </summary>
    public static bool KeepsTheAmbush(IReadOnlyList<SavedQuest> quests) =>
        FightPoints.Over(quests, "back_on_your_feet");

    /// <summary>
    /// Where a quest starts again. An unknown id starts in town.
    /// </summary>
    public static QuestStartPlace StartPlaceOf(string questId) => questId switch
    {
        "shipwrecked" => QuestStartPlace.Landing,
        "back_on_your_feet" => QuestStartPlace.Farm,
        "it_was_an_ambush" => QuestStartPlace.Wreck,
        _ => QuestStartPlace.Town,
    };
}
