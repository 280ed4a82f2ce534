using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using System.Numerics;
using Intro = Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>The story's glue from the shore on: the wreck's chest and the first quest, every
/// quest's frame, the quests reset, saved and brought back, and each quest's reward paid.</summary>
public sealed partial class Game
{
    /// <returns>True when the chest was opened.</returns>
    private bool OpenWreckChest()
    {
        if (WreckChestPrompt() == null) return false;
        var wreckChest = _wreckChest!;

        // Whether this step has already paid decides both what Open yields and what is told; a
        // chest that has paid out before gives its things only once.
        var paysOut = _quests.StepPaid("shipwrecked", "loot_the_chest");
        var contents = wreckChest.Open(_items, paysOut);
        var forge = contents.FirstOrDefault(i => i.Id == "forged_sword_3");
        _entities.DropFromChest(wreckChest.Position, "loot_chest_ironbound", contents, forge, forge);
        Told(paysOut ? "THE CHEST IS EMPTY - YOU HAVE YOUR THINGS" : "YOUR THINGS - SAFE AND DRY");
        Sfx.Play("door_open", 0.6f, 1f);
        Console.WriteLine("Quest: the chest in the wreck is open - " +
            (paysOut ? "empty, it gave its things once" : string.Join(", ", contents.Select(i => $"{i.Count} {i.Id}"))) + ".");

        // Complete has to succeed before the wolves are queued, so opening again cannot queue them
        // twice.
        if (paysOut && _quests.Complete("loot_the_chest", true))
            QueueWolves();
        return true;
    }

    private void BeginShoreQuest(IntroSession s)
    {
        if (s.Site is not { } site) return;

        // A chest still in the air lands first.
        if (_chestToss != null) LandWreckChest();

        // Placed once; after that it keeps its spot.
        if (_wreckChest == null)
        {
            var (at, rotation) = WreckChestSpot(site, []);
            _wreckChest = new Intro.WreckChest(at, rotation);
        }
        var chest = _wreckChest;

        void HandOver() => HandOverTheke(chest);

        // When the group holds the hand-over, it runs HandOver itself; otherwise it happens here
        // at once.
        if (!GroupHandOverHeld(Quests.Shipwrecked, HandOver)) HandOver();

        // A zero timer makes the landing clear now rather than after a wait - the pack's ground
        // torn out now; SweepTheLanding relies on it being set first.
        _landingClearIn = 0f;
        SweepTheLanding();
        _entities.SuppressWildSpawns = true;
        Console.WriteLine($"Quest: {Quests.Shipwrecked.Title} begins - " +
            $"the chest stands at {_wreckChest.Position:F0}, {Vector3.Distance(_wreckChest.Position, _player.Position) * 0.5f:F1} m from the captain.");
    }

    /// <summary>The intro hands over to SHIPWRECKED: the quest begins, aimed at the wreck's chest.</summary>
    private void HandOverTheke(Intro.WreckChest chest)
    {
        if (_quests.Start(Quests.Shipwrecked)) _quests.Target = chest.Position;
    }

    private void TickQuests(float dt)
    {
        _questCards.Update(dt);
        KeepTheCampLaid(dt);

        if (_wreckChest is { Opened: true, Looted: false } chest)
        {
            // The step completes only once the chest's drops have been taken up, and the wolves
            // follow only if Complete reports success.
            if (chest.TakeUp(_entities.Drops.Select(d => d.Item)) && _quests.Complete("loot_the_chest", true))
                QueueWolves();
        }

        TickWolves(dt);
        TickSkeleton(dt);
        TickMeal(dt);
        TickShield(dt);
        TickWren(dt);
        TickSupper(dt);
        TickJourney(dt);
        TickIncident(dt);
        TickGear(dt);
        TickRaid(dt);
        TickPayback(dt);
        TickLeatherStone(dt);
        MarkTheMapForTheStory();
        TickMapMarker(dt);
        KeepTheScenesClear(dt);
        KeepTheCampsFightToItself(dt);
        KeepTheLandingClear(dt);
        KeepTheFarmCalm(dt);
        TickMillBeat(dt);
    }

    /// Writes the quest state, the wreck chest and the story sites into the save.
    private void CaptureQuests(SaveData data)
    {
        _quests.CaptureTo(data.Quests);
        data.WreckChest = _wreckChest?.Save();
        data.StorySites = StorySitesToSave();
        data.StoryTown = _storyTown;
        data.Ambush = _savedAmbush;
        CaptureFightPoint(data);
    }

    private void RestoreQuests(SaveData save)
    {
        _quests.RestoreFrom(save.Quests);
        _story?.Restored();
        _questCards.Clear();
        _wreckChest = save.WreckChest is { } sc
            ? Intro.WreckChest.Restore(sc, save.Drops.Select(d => (d.Item, new Vector3(d.X, d.Y, d.Z))))
            : null;

        // Online, the shared-world chest replaces whatever the save restored.
        if (Online)
            _wreckChest = OnlineWreckChest(save);

        if (_quests.Active is { } active)
        {
            // The ground path is quest-driven: a quest picked up earlier, or left in a
            // save, points at its objective from the load - no talking or picking up needed.
            _questCards.Restore(active, _quests.Objective);
            // A saved chest objective points the path at the chest straight from the load.
            if (_quests.Objective?.Id == "loot_the_chest" && _wreckChest is { } ship)
                _quests.Target = ship.Position;
        }

        if (_wreckChest is { Opened: true, Looted: false } ship2)
        {
            // An opened chest not yet looted: the sword lying by it goes straight to the hand.
            foreach (var d in _entities.Drops)
                if (d.Item.Id == "forged_sword_3"
                    && Vector3.Distance(d.Position, ship2.Position) <= 4f)
                    d.ToHand = true;
        }

        StandTheArrivalKit();
        RestoreStoryRuns(save);

        // Copied to a list first because PayQuest marks quests paid, which can change Unpaid while
        // it is read.
        foreach (var unpaid in _quests.Unpaid.ToList()) PayQuest(unpaid);

        if (Online) BeginTheBeachQuestIfNone();
    }

    /// Each story run picks up from the save.
    private void RestoreStoryRuns(SaveData save)
    {
        RestorePack();
        RestoreSkeleton();
        RestoreMeal();
        RestoreShield();
        RestoreWren();
        RestoreSupper();
        RestoreJourney(save);
        RestoreIncident();
        RestoreGear();
        RestoreRaid();
        RestorePayback();
        RestoreLeatherStone();
    }

    /// Each earned quest pays its experience, coins and items exactly once. The lines
    /// queue up under the card that finished the quest.
    private void PayQuest(Quest quest)
    {
        // Marked paid before anything is handed out, and online too, so a quest never pays twice,
        // even on a later restore.
        if (_quests.Paid(quest.Id)) return;
        _quests.MarkPaid(quest.Id);
        // Online, the pay is the shared world's to hand out.
        if (Online) return;

        var reward = _questRewards.RewardFor(quest);
        var lines = new List<string>();
        // Said on QUEST COMPLETE's list of rewards (QuestCards.QuestEnded), not floated over the captain's head.
        if (reward.Experience > 0) _player.GainExperience(reward.Experience);
        if (reward.Coins > 0)
        {
            _player.GiveCoins(reward.Coins);
            lines.Add($"+{reward.Coins} COINS");
        }
        lines.AddRange(HandQuestItems(reward));
        _questCards.AddRewards(lines);
        Console.WriteLine($"Quest: {quest.Title} pays {reward.Line()}.");
    }

    /// Each earned item lands in the pockets - stacking up against what's already held -
    /// one line per item type on the claim card. A missing definition is a content bug,
    /// not a crash: it logs and leaves the line out.
    private List<string> HandQuestItems(QuestReward reward)
    {
        var lines = new List<string>();
        foreach (var item in reward.Items)
        {
            var definition = _items.Find(item.ItemId);
            if (definition == null)
            {
                Console.WriteLine($"Quest: no '{item.ItemId}' in the item library - the reward is a piece short.");
                continue;
            }
            // A MaxStack of zero or less still counts as 1, so the loop below always makes
            // progress.
            var stackLimit = Math.Max(1, definition.MaxStack);
            var left = item.Count;
            while (left > 0)
            {
                var stack = definition.Clone();
                stack.Count = Math.Min(stackLimit, left);
                _player.GiveOrDrop(stack);
                // Subtracting the full limit can take left below zero on the last stack, and that
                // ends the loop: 25 items with a limit of 10 make stacks of 10, 10 and 5.
                left -= stackLimit;
            }
            lines.Add(item.Count == 1
                ? $"+ {definition.Name.ToUpperInvariant()}"
                : $"+ {item.Count} {definition.Name.ToUpperInvariant()}");
        }
        return lines;
    }

    /// <summary>Clears every quest and every story beat back to a fresh start.</summary>
    private void ResetQuests()
    {
        // Unhooked first, so a second reset never doubles the handlers.
        _quests.Started -= _questCards.QuestStarted;
        // Removing before adding leaves exactly one subscription however many resets run.
        _quests.Started += _questCards.QuestStarted;
        _quests.ObjectiveGiven -= _questCards.ObjectiveGiven;
        _quests.ObjectiveGiven += _questCards.ObjectiveGiven;
        _quests.ObjectiveDone -= _questCards.ObjectiveDone;
        _quests.ObjectiveDone += _questCards.ObjectiveDone;
        _quests.Progressed -= _questCards.ObjectiveProgressed;
        _quests.Progressed += _questCards.ObjectiveProgressed;
        _quests.Ended -= _questCards.QuestEnded;
        _quests.Ended += _questCards.QuestEnded;
        _quests.Ended -= PayQuest;
        _quests.Ended += PayQuest;
        _quests.ObjectiveDone -= FreeStepDone;
        _quests.ObjectiveDone += FreeStepDone;
        _free.Reset();
        _arrivalKit = null;
        _questCards.XpOf = quest => _questRewards.RewardFor(quest).Experience;
        // Handlers are hooked before the clear, so the card keeper hears everything after it.
        _quests.Clear();
        _questCards.Clear();
        _wreckChest = null;
        _chestToss = null;
        ResetPack();
        ResetSkeleton();
        ResetMeal();
        ResetShield();
        ResetWren();
        ResetSupper();
        ResetDeath();
        ResetMapMarker();
        ResetJourney();
        ResetIncident();
        ResetGear();
        ResetRaid();
        ResetPayback();
        ResetLeatherStone();
        ResetMillBeat();
        _savedAmbush = null;
        _layAmbushPending = false;
        _layMorningPending = false;
        _rideAgainPending = false;
        ResetAutosave();
        _cutscene = null;
        _storyTimeScale = 1f;
        _storyFarm = null;
        _storyTown = null;
        _storyMills = null;
        _storySites = new List<SavedStorySite>();
        ResetStoryCamp();
        _landingHushed = false;
        _landingInside = false;
        _landingClearIn = 0f;
    }
}
