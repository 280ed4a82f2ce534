/*
 * Tracks one active quest through its objectives, plus sets of finished quests, quests marked paid
 * and individually paid objectives. Start, Complete or Advance, Give and Finish move the active
 * quest forward and raise events. Complete never ends a quest, so after the last objective
 * Objective is null until Finish records it. CaptureTo flattens this state into SavedQuest rows
 * told apart by Step, and RestoreFrom rebuilds it without raising any event.
 */
using System.Globalization;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// One save row, whose kind depends on Step: zero or more is the active quest's step,
/// PaidStepMarker a paid objective key, RevisionMarker a revision record, and any other negative
/// value a finished quest.
/// </summary>
public sealed class SavedQuest
{
    public string Id { get; set; } = "";
    public int Step { get; set; }
    public int Progress { get; set; }
    public bool Waiting { get; set; }
    public bool Paid { get; set; }
}

public sealed class QuestKeeper
{
    private readonly HashSet<string> _finished = new(StringComparer.Ordinal);
    private readonly HashSet<string> _paid = new(StringComparer.Ordinal);

    public const int PaidStepMarker = -3;
    public const int RevisionMarker = -4;
    private const string RevisionPrefix = "records:";

    public bool Paid(string id) => _paid.Contains(id);

    public void MarkPaid(string id) => _paid.Add(id);

    private readonly HashSet<string> _paidSteps = new(StringComparer.Ordinal);

    /// <summary>
    /// Gives keys such as "shipwrecked/kill_the_pack", which are saved as row ids.
    /// </summary>
    public static string StepKey(string questId, string objectiveId) => questId + "/" + objectiveId;

    public bool StepPaid(string questId, string objectiveId) => _paidSteps.Contains(StepKey(questId, objectiveId));

    public void MarkStepPaid(string questId, string objectiveId) => _paidSteps.Add(StepKey(questId, objectiveId));

    public IReadOnlyCollection<string> PaidSteps => _paidSteps;

    public static string RevisionId(int revision) => RevisionPrefix + revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None accepts digits only, so "records:2" gives 2, while "records:-1", "records:
    /// 2" or an id without the prefix gives null.
    /// </summary>
    public static int? RevisionOf(string id) =>
        id.StartsWith(RevisionPrefix, StringComparison.Ordinal)
        && int.TryParse(id.AsSpan(RevisionPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var revision)
            ? revision
            : null;

    /// <summary>
    /// Finished quests not yet marked paid; OfType drops ids that Find cannot resolve.
    /// </summary>
    public IEnumerable<Quest> Unpaid =>
        _finished.Where(id => !_paid.Contains(id)).Select(Quests.Find).OfType<Quest>();

    public Quest Active { get; private set; }
    public int Step { get; private set; }
    public int Progress { get; private set; }
    /// <summary>When the quest has GIVEN its next objective (Start's holdFirst, Complete's
    /// holdNext) but it has not begun yet: the next objective is shown, but Objective is
    /// null, so nothing of it is live. Give() begins it.</summary>
    public bool Waiting { get; private set; }

    public QuestObjective Objective
    {
        get
        {
            if (Active == null || Step >= Active.Objectives.Count || Waiting) return null;
            return Active.Objectives[Step];
        }
    }

    /// <summary>The next objective while the quest is Waiting - the one Give() begins -
    /// and null while it has begun (Objective is set) or there is no next one.</summary>
    public QuestObjective Next =>
        Active is { } a && Waiting && Step < a.Objectives.Count ? a.Objectives[Step] : null;

    /// <summary>The last place the player was told to look for the current objective.
    /// Set by whatever directs the quest; cleared when the objective changes.</summary>
    public Vector3? Target { get; set; }

    public bool Finished(string id) => _finished.Contains(id);

    public bool IsOn(string id) => Active?.Id == id;

    public event Action<Quest> Started;
    public event Action<Quest, QuestObjective> ObjectiveGiven;
    public event Action<Quest, QuestObjective> ObjectiveDone;
    public event Action<Quest, QuestObjective, int> Progressed;
    public event Action<Quest> Ended;

    public bool Start(Quest quest, bool holdFirst = false)
    {
        // Only one quest can be active at a time, and a finished quest cannot be restarted.
        if (Active != null || _finished.Contains(quest.Id)) return false;
        Active = quest;
        Step = 0;
        Progress = 0;
        // A quest with no objectives never waits, since Give would have nothing to begin.
        Waiting = holdFirst && quest.Objectives.Count > 0;
        Target = null;
        Started?.Invoke(quest);
        // Fires only when not held; a held first objective is announced later by Give.
        if (Objective is { } first) ObjectiveGiven?.Invoke(quest, first);
        return true;
    }

    public bool Complete(string objectiveId, bool holdNext = false)
    {
        // Only the live objective can be completed; a waiting or stale id is rejected with false.
        if (Active is not { } quest || Objective is not { } objective || objective.Id != objectiveId)
            return false;
        Step++;
        Progress = 0;
        Target = null;
        // Holding applies only if another objective remains; after the last one Waiting stays
        // false and Objective becomes null.
        Waiting = holdNext && Step < quest.Objectives.Count;
        ObjectiveDone?.Invoke(quest, objective);
        if (Objective is { } next) ObjectiveGiven?.Invoke(quest, next);
        return true;
    }

    /// <summary>Begins the quest's next objective while it is Waiting. Returns whether
    /// the quest was waiting.</summary>
    public bool Give()
    {
        if (Active is not { } quest || !Waiting) return false;
        Waiting = false;
        if (Objective is { } objective) ObjectiveGiven?.Invoke(quest, objective);
        return true;
    }

    public bool Advance(string objectiveId, bool holdNext = false)
    {
        if (Objective is not { } objective || objective.Id != objectiveId)
            return false;
        Progress++;
        // An objective with Count 0 or 1 completes on the first call. With Count 3, the first two
        // calls raise Progressed with 1 and 2. The third completes it instead, raising
        // ObjectiveDone and resetting Progress to 0.
        if (Progress >= Math.Max(1, objective.Count))
            Complete(objectiveId, holdNext);
        else if (Active is { } active)
            Progressed?.Invoke(active, objective, Progress);
        return true;
    }

    public void Finish()
    {
        if (Active is not { } quest) return;
        // Not added to the paid set, so the quest appears in Unpaid until MarkPaid.
        _finished.Add(quest.Id);
        Active = null;
        Step = 0;
        Progress = 0;
        Waiting = false;
        Target = null;
        Ended?.Invoke(quest);
    }

    public void Clear()
    {
        _finished.Clear();
        _paid.Clear();
        _paidSteps.Clear();
        Active = null;
        Step = 0;
        Progress = 0;
        Waiting = false;
        Target = null;
    }

    public void CaptureTo(List<SavedQuest> into)
    {
        into.Clear();
        if (Active is { } active)
            into.Add(new SavedQuest
            {
                Id = active.Id, Step = Step, Progress = Progress, Waiting = Waiting
            });
        foreach (var id in _finished)
            into.Add(new SavedQuest { Id = id, Step = -1, Paid = _paid.Contains(id) });
        foreach (var key in _paidSteps.Order(StringComparer.Ordinal))
            into.Add(new SavedQuest { Id = key, Step = PaidStepMarker, Paid = true });
        // The revision is written only beside an active quest, the only entry it affects; a save
        // without it restores as revision 1.
        if (Active is not null)
            into.Add(new SavedQuest { Id = RevisionId(Quests.Revision), Step = RevisionMarker, Paid = true });
    }

    public void RestoreFrom(IEnumerable<SavedQuest> saved)
    {
        Clear();
        if (saved == null) return;
        var entries = saved as IReadOnlyList<SavedQuest> ?? saved.ToList();

        var revision = 1;
        // The last revision record wins.
        foreach (var entry in entries)
            if (entry.Step == RevisionMarker
                && RevisionOf(entry.Id) is { } recorded)
                revision = recorded;

        foreach (var entry in entries)
        {
            if (entry.Step == RevisionMarker)
                continue;
            if (entry.Step == PaidStepMarker)
            {
                _paidSteps.Add(entry.Id);
                continue;
            }
            // The markers are handled above, so any other negative step is a finished quest.
            if (entry.Step < 0)
            {
                _finished.Add(entry.Id);
                if (entry.Paid) _paid.Add(entry.Id);
                continue;
            }
            // Only the first resolvable active entry is used; later ones and unknown ids are
            // ignored.
            if (Active != null) continue;
            var quest = Quests.Find(entry.Id);
            if (quest == null) continue;
            Active = quest;
            // Clamped to 0..Count, where Count means every objective is done and the quest awaits
            // Finish.
            Step = Math.Clamp(Quests.StepOfRevision(quest.Id, entry.Step, revision), 0, quest.Objectives.Count);
            Waiting = entry.Waiting && Step < quest.Objectives.Count;
            // While Waiting, Objective is null, so the held Next supplies the count.
            var objective = Objective ?? Next;
            // Progress stays below Count so a restored objective never starts already met: with
            // Count 40, a saved 55 becomes 39.
            Progress = objective != null && objective.Count > 0
                ? Math.Clamp(entry.Progress, 0, objective.Count - 1)
                : 0;
        }
    }
}
