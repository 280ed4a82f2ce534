using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The saved part of the story: which quests are done, where this world says it is now,
/// and what was deferred.
///
/// Not the physics (what falls off the beach), not the scene (what the village looks
/// like for a cutscene), and not what is scheduled. The client recomputes those and a
/// load that tried to restore them would be a client deciding what the server is
/// waiting for. Not who sits where either: a seat is how a character is sitting.
/// </summary>
public sealed class StoryLedger
{
    /// <summary>When the last step changed hands.</summary>
    public double LastAt { get; private set; }

    /// <summary>The last quest that was finished, if any. Which village lines still tell against.</summary>
    /// <remarks>
    /// Here and not in StoryServer, because the client keeps one too and for the same
    /// thing: a scene that was asked for moments ago is the one the client is sitting
    /// in, and which place may start one has to be the same decision in both.
    /// </remarks>
    public string? LastFinished { get; private set; }

    /// <summary>When it was finished, for the window after the village may still say its piece.</summary>
    public double LastFinishedAt { get; private set; }

    /// <summary>
    /// Every request accepted, counted alongside Refused.
    /// </summary>
    public int Accepted { get; private set; }

    /// <summary>Every request refused, for what it is worth to the servers' log.</summary>
    public int Refused { get; private set; }

    public QuestKeeper Keeper { get; } = new();

    /// <summary>
    /// The scale on a step's minimum time.
    /// </summary>
    public double MinScale { get; set; } = 1;

    public StoryLedger(double now)
    {
        // Both clocks start at now, so the first step waits its minimum time from construction and
        // the scene window after a finish is already open.
        LastAt = LastFinishedAt = now;
    }

    public void Restore(IEnumerable<SavedQuest> saved, double now)
    {
        Keeper.RestoreFrom(saved);
        // Reset to now on load, so a step's minimum time counts from the restore, not from when
        // the save was made.
        LastAt = LastFinishedAt = now;
        // The world's last finished quest, by order.
        LastFinished = null;
        // The later quest in main-then-side order wins, so with side quests done LastFinished
        // names a side quest even if main quests were finished after it.
        foreach (var quest in Quests.All.Concat(Quests.Side))
            if (Keeper.Finished(quest.Id)) LastFinished = quest.Id;
    }

    public void CaptureTo(List<SavedQuest> into) => Keeper.CaptureTo(into);

    /// <summary>Finished since it was last shown: the "Good job" page. Give it once, then forget it.</summary>
    public IEnumerable<Quest> Unpaid => Keeper.Unpaid;

    /// <summary>One definite answer and the tally behind it.</summary>
    private Online.StoryVerdict Refuse(Online.StoryVerdict verdict)
    {
        Refused++;
        return verdict;
    }

    private Online.StoryVerdict Accept()
    {
        Accepted++;
        return Online.StoryVerdict.Accepted;
    }

    /// <summary>A quest may be begun where it is begun.</summary>
    public Online.StoryVerdict Start(string questId, bool held, double now, Vector3 feet, IStoryWorld? world)
    {
        var quest = Quests.Find(questId);
        if (quest == null) return Refuse(Online.StoryVerdict.Unknown);
        // Only one quest may be active at a time, and a finished quest is never started again.
        if (Keeper.Finished(questId) || Keeper.Active is not null) return Refuse(Online.StoryVerdict.NotStartable);
        // A side quest waits for the bandit raid; a main quest for the quests before it.
        if (!(quest.Side ? Keeper.Finished("bandit_raid")
            : Quests.AllBeforeFinished(Keeper, questId))) return Refuse(Online.StoryVerdict.NotStartable);
        var place = StoryRules.StartPlaceOf(questId);
        if (!StoryRules.At(place, feet, world)) return Refuse(Online.StoryVerdict.WrongPlace);
        // Keeper may still refuse, and the reply is then NotStartable like the other order checks.
        if (!Keeper.Start(quest, held)) return Refuse(Online.StoryVerdict.NotStartable);

        LastAt = now;
        return Accept();
    }

    /// <summary>An objective may be done where it is done.</summary>
    /// <remarks>
    /// Unknown ids and steps out of order are refused outright.
    /// </remarks>
    public Online.StoryVerdict Step(string questId, string objectiveId, int index, bool holdNext, double now, Vector3 feet, IStoryWorld? world)
    {
        var quest = Quests.Find(questId);
        if (quest == null) return Refuse(Online.StoryVerdict.Unknown);
        // Repeated when the quest was already finished; NotOn when it was never begun or another
        // quest is active.
        if (Keeper.Active?.Id != questId) return Refuse(Keeper.Finished(questId) ? Online.StoryVerdict.Repeated : Online.StoryVerdict.NotOn);
        // The index and id must agree, so a client cannot name one objective and claim another's
        // slot.
        if (index < 0 || index >= quest.Objectives.Count || quest.Objectives[index].Id != objectiveId)
            return Refuse(Online.StoryVerdict.Unknown);
        if (index < Keeper.Step) return Refuse(Online.StoryVerdict.Repeated);
        if (index > Keeper.Step) return Refuse(Online.StoryVerdict.OutOfOrder);
        // Checked before the place, so a request that is both early and misplaced comes back
        // TooFast.
        if (now < DueAt(objectiveId)) return Refuse(Online.StoryVerdict.TooFast);

        var place = StoryRules.PlaceOf(objectiveId);
        if (!StoryRules.At(place, feet, world)) return Refuse(Online.StoryVerdict.WrongPlace);

        // A pending hand-over is settled before the step is completed, so a step is never refused
        // for an item still awaited.
        if (Keeper.Waiting) Keeper.Give();
        if (!Keeper.Complete(objectiveId, holdNext)) return Refuse(Online.StoryVerdict.OutOfOrder);
        LastAt = now;
        return Accept();
    }

    /// <summary>When this objective may be done, on this clock.</summary>
    public double DueAt(string objectiveId) => LastAt + StoryRules.MinSeconds(objectiveId) * MinScale;

    /// <summary>Whether this is the one step the quest is waiting on.</summary>
    public bool IsNextStep(string questId, int index, string objectiveId)
    {
        if (Keeper.Active is not { } active || active.Id != questId) return false;
        if (index != Keeper.Step || index < 0 || index >= active.Objectives.Count) return false;
        return active.Objectives[index].Id == objectiveId;
    }

    /// <summary>
    /// An objective that asks for an item may be handed it.
    /// </summary>
    /// <remarks>
    /// What this checks is that the quest is the one in question and that an item is
    /// what the quest was waiting for.
    /// </remarks>
    public Online.StoryVerdict Give(string questId, double now)
    {
        // Unlike Step, the id is not looked up, so an unknown quest answers NotOn.
        if (Keeper.Active?.Id != questId) return Refuse(Online.StoryVerdict.NotOn);
        if (!Keeper.Give()) return Refuse(Online.StoryVerdict.Repeated);

        LastAt = now;
        return Accept();
    }

    /// <summary>The quest may be finished by name at the end.</summary>
    /// <remarks>
    /// Not the active quest, or not at the end, is refused.
    /// </remarks>
    public Online.StoryVerdict Finish(string questId, double now, out Quest? quest)
    {
        quest = null;
        var found = Quests.Find(questId);
        if (found == null) return Refuse(Online.StoryVerdict.Unknown);
        if (Keeper.Active?.Id != questId) return Refuse(Keeper.Finished(questId) ? Online.StoryVerdict.Repeated : Online.StoryVerdict.NotOn);
        // Every objective must be completed first; Step equals Objectives.Count at the end.
        if (Keeper.Step < found.Objectives.Count) return Refuse(Online.StoryVerdict.OutOfOrder);

        Keeper.Finish();
        LastFinished = questId;
        LastFinishedAt = now;
        quest = found;
        return Accept();
    }

    /// <summary>Whether a scene may be asked for now.</summary>
    /// <remarks>
    /// A scene belongs to the active quest, or, for a while after it was finished,
    /// to the last quest finished.
    /// </remarks>
    public bool SceneAllowed(StoryScene scene, double now)
    {
        // By ticket or not at all.
        if (scene.ByTicket) return false;
        // While a quest is active only it counts; the last finished quest is not consulted.
        if (Keeper.Active is { } active)
            return scene.AnyQuest || Array.Exists(scene.Quests, id => id == active.Id);
        // After a finish the window is AfterSeconds, 900 s, measured from LastFinishedAt.
        if (LastFinished is not { } last || now - LastFinishedAt > StoryScenes.AfterSeconds) return false;
        return scene.AnyQuest || Array.Exists(scene.Quests, id => id == last);
    }

    /// <summary>Where this quest stands, judged against the ledger as it now is.</summary>
    public PartyCredit CreditFor(string questId)
    {
        if (Quests.Find(questId) is not { } quest) return PartyCredit.NotYet;
        if (Keeper.Active?.Id == questId) return PartyCredit.Current;
        if (Keeper.Finished(questId)) return PartyCredit.Done;
        // Still on something else entirely; nothing here to hand.
        if (Keeper.Active != null) return PartyCredit.OtherQuest;
        // A side quest waits for the bandit raid; a main quest for the quests before it.
        return quest.Side ? (Keeper.Finished("bandit_raid") ? PartyCredit.Begins : PartyCredit.NotYet)
            : (Quests.AllBeforeFinished(Keeper, questId) ? PartyCredit.Begins : PartyCredit.NotYet);
    }

    /// <summary>Ruling for a shared party step. No place or time check.</summary>
    public Online.StoryVerdict CreditStep(string questId, string objectiveId, int index, double now)
    {
        var quest = Quests.Find(questId);
        if (quest == null) return Refuse(Online.StoryVerdict.Unknown);
        if (Keeper.Active?.Id != questId) return Refuse(Keeper.Finished(questId) ? Online.StoryVerdict.Repeated : Online.StoryVerdict.NotOn);
        if (index < 0 || index >= quest.Objectives.Count || quest.Objectives[index].Id != objectiveId)
            return Refuse(Online.StoryVerdict.Unknown);
        if (index < Keeper.Step) return Refuse(Online.StoryVerdict.Repeated);
        if (index > Keeper.Step) return Refuse(Online.StoryVerdict.OutOfOrder);

        // Completes without holding the next step, and does not check the minimum time, which
        // still moves LastAt.
        if (Keeper.Waiting) Keeper.Give();
        if (!Keeper.Complete(objectiveId, false)) return Refuse(Online.StoryVerdict.OutOfOrder);
        LastAt = now;
        return Accept();
    }
}
