/*
 * Builds quest journal rows from a QuestKeeper: main quests from Quests.All first, then side
 * quests from Quests.Side. Finished quests show every objective as done, a quest the keeper is on
 * shows its steps up to the current one, and unstarted side quests are left out. Only the first
 * unstarted main quest can appear, as Next, and only while the keeper has no active quest.
 */
namespace Belnozo.Core;

public sealed record QuestBookStep(string Text, bool Done, bool Current, string Progress);

public sealed record QuestBookLine(Quest Quest, QuestStanding Standing, IReadOnlyList<QuestBookStep> Steps);

public static class QuestBook
{
    public static List<QuestBookLine> Of(QuestKeeper keeper)
    {
        var lines = new List<QuestBookLine>();
        var shownNext = false;

        foreach (var quest in Quests.All)
        {
            if (keeper.Finished(quest.Id))
                lines.Add(new QuestBookLine(quest, QuestStanding.Done,
                    quest.Objectives.Select(o => new QuestBookStep(o.Text, true, false, Count(o, o.Count)))
                        .ToList()));
            else if (keeper.IsOn(quest.Id))
                lines.Add(new QuestBookLine(quest, QuestStanding.On, StepsOn(keeper, quest)));
            else
            {
                if (keeper.Active is null && !shownNext)
                    lines.Add(new QuestBookLine(quest, QuestStanding.Next, []));
                // Set even when no Next line is added, so once one unstarted main quest has been
                // passed, no later one is ever shown as Next.
                shownNext = true;
            }
        }

        foreach (var quest in Quests.Side)
        {
            if (keeper.Finished(quest.Id))
                lines.Add(new QuestBookLine(quest, QuestStanding.Done,
                    quest.Objectives.Select(o => new QuestBookStep(o.Text, true, false, Count(o, o.Count)))
                        .ToList()));
            else if (keeper.IsOn(quest.Id))
                lines.Add(new QuestBookLine(quest, QuestStanding.On, StepsOn(keeper, quest)));
        }

        return lines;
    }

    // Steps before the current one are done; the current one is shown unless the quest is waiting.
    private static List<QuestBookStep> StepsOn(QuestKeeper keeper, Quest quest)
    {
        var steps = new List<QuestBookStep>();
        // The inclusive bound on keeper.Step takes in the current step, while the objective-count
        // bound stops a Step past the last objective from indexing out of range.
        for (var i = 0; i < quest.Objectives.Count && i <= keeper.Step; i++)
        {
            var objective = quest.Objectives[i];
            if (i < keeper.Step)
                steps.Add(new QuestBookStep(objective.Text, true, false, Count(objective, objective.Count)));
            else if (!keeper.Waiting)
                steps.Add(new QuestBookStep(objective.Text, false, true, Count(objective, keeper.Progress)));
        }
        return steps;
    }

    /// <summary>
    /// For example, have 7 against a count of 5 gives "5 OF 5"; a count of zero or less gives an
    /// empty string.
    /// </summary>
    private static string Count(QuestObjective objective, int have) =>
        objective.Count > 0 ? $"{Math.Min(have, objective.Count)} OF {objective.Count}" : "";
}
