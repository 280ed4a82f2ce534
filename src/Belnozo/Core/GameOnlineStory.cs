using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

// The story online: the server's quests and scenes kept in step with this game's.
public sealed partial class Game
{
    /// <summary>The player's side of the shared storyline, made on first use.</summary>
    internal StoryClient Story => _story ??= new StoryClient(_quests, () => Online, () => OnlineInPlay,
                                                             () => _online, () => _player.Position);

    /// <summary>Whether the session is in a story scene.</summary>
    bool InStoryPhase => _online is { InScene: true };

    void HookOnlineStory() => Story.Begin();

    /// <summary>What the story needs to know of this machine's world right now.</summary>
    StoryFacts StoryFactsNow()
    {
        return new StoryFacts
        {
            Away = _dungeons.Inside is not null,
            WorldBoss = _worldBoss is { Ally: false },
            Payback = _payback?.Stage,
            RaidHolds = RaidHolds,
            Incident = _incident?.Stage,
            Vigil = _incident?.Vigil != null,
            Journey = _journey?.Stage,
            Aftermath = AftermathHolds,
            Supper = _supper?.Stage,
            Wren = _wren?.Stage,
            Meal = _meal?.Stage,
            Shield = _shield?.Stage,
            Skeleton = _skeleton?.Stage,
            Pack = _pack?.Stage,
            ChestUnlooted = _wreckChest is { Looted: false } || _chestToss != null,
            Cutscene = _cutscene != null,
            FreeStretch = StoryFacts.IsFree(_quests.Objective?.Id),
        };
    }

    /// <summary>Hears the story's answers, keeps the quests in step with the server's and moves the story's
    /// scenes on, entering and leaving them.</summary>
    void TickOnlineStory(OnlineSession session, float dt)
    {
        while (session.StoryAnswers.TryDequeue(out var answer)) HearStoryAnswer(session, answer);
        TickOnlineAbandon(session);
        // The hold lifts only once the server's quests follow from the reports sent, and then the
        // story is resynced from them.
        if (_abandonHold && session.ServerQuests is { } held && Story.Follows(held, session.QuestReportsSent))
        {
            _abandonHold = false;
            ResyncStory(held, true);
        }
        TickOnlineWorldBoss(session, dt);
        // A divergence from the server's quests, found over time, forces a resync to the server's
        // version.
        if (Story.Diverged(session.ServerQuests, session.QuestReportsSent, dt) is { } diverged) ResyncStory(diverged, false);
        while (session.QuestPays.TryDequeue(out var paid)) _questCards.AddRewards(paid.Lines);
        TickFightXp();
        var facts = StoryFactsNow();
        // While the abandon hold is on no scene is asked for, which keeps the tracker out of
        // scenes until the resync.
        switch (Story.Tick(_abandonHold ? null : facts.Scene(), _player.Facing, dt, facts.FreeStretch))
        {
            case StoryPhaseTracker.Edge.Enter:
                // Puppets from the shared world are cleared on entering a scene, which is this
                // player's own phase.
                _entities.ClearPuppets();
                BeginSceneEdits();
                PartySceneEdge();
                Console.WriteLine("Story: scene '" + Story.Phase.Scene + "' begins - a phase of this player's own.");
                break;
            case StoryPhaseTracker.Edge.Switch:
                Console.WriteLine("Story: the scene goes on as '" + Story.Phase.Scene + "'.");
                break;
            case StoryPhaseTracker.Edge.Leave:
                // Edits still in flight are released on leaving, so none from the scene carry into
                // the shared world.
                session.Edits.ReleaseInFlight();
                LeaveStorySceneLocal();
                PartySceneEdge();
                Console.WriteLine("Story: the scene is over - back in the shared world where the captain stands.");
                break;
        }
    }

    /// <summary>
    /// Put this game's quests back where the server has this account: the quests
    /// are restored from the server's state, the cards, the cutscene, the lesson
    /// and the story mobs are cleared, the wreck chest and the story runs are
    /// rebuilt, and the player is told what happened.
    /// </summary>
    private void ResyncStory(QuestState theirs, bool abandoned = false)
    {
        // What this game believes it is on, before the server's take changes any
        // of it - said once, so a reader of the output can see where the double
        // was.
        string mine = _quests.Active is { } active ? $"{active.Id}:{_quests.Step}" : "none";
        // Only the first entry with a step of zero or more is named as the server's quest. When
        // there is none, the default entry has a null Id and the line reads "none".
        QuestStateEntry entry = theirs.Quests.FirstOrDefault(q => q.Step >= 0);
        string server = entry.Id is not null ? $"{entry.Id}:{entry.Step}" : "none";
        Console.WriteLine(abandoned
            ? $"Story: the server abandoned the quest ({mine} -> {server}) - the server's quests are taken."
            : $"Story: this game's quests ({mine}) are not the server's ({server}) - the server's are taken.");
        // The server's state is turned into saved quests against this game's log, and that list is
        // restored. The same list decides below whether an abandon keeps the ambush.
        List<SavedQuest> take = StoryClient.SavedOf(theirs, _quests);
        _quests.RestoreFrom(take);
        // The ambush is kept on an abandon only when the server's answer still
        // holds an entry that keeps it.
        if (abandoned && !QuestAbandon.KeepsTheAmbush(take))
        {
            // The ambush is dropped before RestoreStoryRuns reads it, so the rebuilt runs leave it
            // out.
            _savedAmbush = null;
        }
        Story.Restored();
        // After RestoreFrom: the card fields are what the restore has made of the
        // step it lands on.
        _questCards.Clear();
        // The cards are rebuilt only when the restore leaves a quest active. Otherwise they stay
        // cleared.
        if (_quests.Active is { } restoredStep)
        {
            _questCards.Restore(restoredStep, _quests.Objective);
        }
        _cutscene?.Close();
        _lessonCard.Clear();
        _inventory.EndFoodLesson();
        _storyTimeScale = 1f;
        _hud.QuestMarkAt = null;
        // Mobs and local drops are cleared only while the story phase holds them. Outside it the
        // world's own mobs are left alone.
        if (InStoryPhase)
        {
            _entities.ClearMobs();
            _entities.ClearLocalDrops();
        }
        // The wreck chest's contents are the server's in an online game: a copy
        // that shows it closed where this game had it open takes the local drops
        // away with it.
        if (OnlineWreckChest(new SaveData { WreckChest = _wreckChest?.Save() }) is { } restored)
        {
            // The drops go only when this game had the chest open and the server's copy is closed.
            // Open to open, or closed to anything, keeps them.
            if (_wreckChest is { Opened: true } open && !restored.Opened)
            {
                _entities.ClearLocalDrops();
            }
            // The chest is replaced only when the online lookup gives one back. Otherwise this
            // game's chest stands.
            _wreckChest = restored;
        }
        // The story runs are rebuilt from the ambush as it now stands.
        RestoreStoryRuns(new SaveData { Ambush = _savedAmbush });
        // This runs after the chest is restored, so the marker points at the restored chest's
        // position, not the old one.
        if (_wreckChest is { } wreck
            && _quests.Objective?.Id == "loot_the_chest")
        {
            _quests.Target = wreck.Position;
        }
        // This runs after the restore, so it only starts the beach quest when the server's state
        // left no quest.
        BeginTheBeachQuestIfNone();
        if (abandoned)
        {
            // The title falls back to "THE QUEST" when no quest was noted or none matches the Id.
            Told((Quests.Find(_abandonedQuest ?? "")?.Title ?? "THE QUEST") + " ABANDONED");
            // The noted quest is cleared so a later abandon is not told under this one's name.
            _abandonedQuest = null;
        }
        else
        {
            // A party event less than 15 on the session clock before this means the move is put
            // down to the party, not to the server.
            Told(_online is { } online && online.ClockNow - _partyLastAt < 15
                ? "YOUR QUEST MOVED ON WITH YOUR PARTY"
                : "YOUR QUEST WAS PUT BACK TO WHERE THE SERVER HAD IT");
        }
    }

    /// <summary>
    /// Leave the story scene on this game's side: the scene's edits are put back,
    /// only the puppets stay, the mobs and the local drops go, and the camps'
    /// memory taken when the scene began is restored.
    /// </summary>
    private void LeaveStorySceneLocal()
    {
        // The scene's set put back first: an edit made for this scene's place
        // follows the scene, whatever runs it or its end.
        EndSceneEdits();
        // Puppets-only is set before the clears, so nothing but puppets is kept from here.
        _entities.PuppetsOnly = true;
        _entities.ClearMobs();
        _entities.ClearLocalDrops();
        // The camps' memory the scene drew into is returned to the prior listing.
        if (_sceneCamps is { } prior)
        {
            // The field is cleared before the revert, so a second leave finds nothing and reverts
            // nothing twice.
            _sceneCamps = null;
            _pois.RevertMemory(prior);
        }
    }

    // An answer the server has given, or refused, to what was said about it: an
    // abandon is handled on its own, an admitted world boss fight is let go, a
    // scene the server ended is ended here too, and a refused scene is given up.
    private void HearStoryAnswer(OnlineSession session, StoryAnswer answer)
    {
        // The bot hears every answer too.
        if (_bot is not null)
        {
            // The bot hears the answer before any branch can return.
            StoryBotHeardAnswer(answer);
        }
        if (answer.About == StoryAnswers.Quest
            && answer.Objective == "abandon")
        {
            // An abandon returns here and never reaches the verdict switch below.
            HearAbandonAnswer(answer);
            return;
        }
        if (answer.About == StoryAnswers.Scene
            && answer.Verdict is StoryVerdict.SceneEntered or StoryVerdict.Accepted)
        {
            // Only entered or accepted scene answers are marked taken. Refusals are handed back to
            // the wait in the switch.
            Story.SceneTaken(answer.Seq);
        }
        switch (answer.Verdict)
        {
            // This case has to come before the general SceneEntered case, or a world boss
            // admission would fall into the plain break.
            case StoryVerdict.SceneEntered when answer.Name == WorldBossOnline.SceneId:
                WorldBossAdmitted();
                break;
            // These verdicts need nothing beyond the taken mark above.
            case StoryVerdict.Accepted or StoryVerdict.SceneEntered or StoryVerdict.SceneLeft or StoryVerdict.SceneChanged:
                break;
            case StoryVerdict.SceneEnded:
                // The session, then the phase, then the fight are ended before the local leave, so
                // the scene's edits are put back with nothing left running.
                session.SceneEndedByServer();
                Story.Phase.Reset();
                // A fight of the server's own ends with it.
                EndTheFightByTheServer();
                LeaveStorySceneLocal();
                // The scene ran shared, so the party's half of the restore is put
                // through here too.
                PartySceneEdge();
                Console.WriteLine($"Story: the server ended the scene '{answer.Name}'.");
                break;
            case StoryVerdict.SceneCorrected:
                Console.WriteLine(
                    $"Story: the scene '{answer.Name}' ended where the server had the captain, not where this game said.");
                break;
            // The filter sends these same verdicts for quest reports on to the default log line
            // instead.
            case StoryVerdict.Unknown or StoryVerdict.SceneNotAllowed or StoryVerdict.SceneTooOften or StoryVerdict.SceneTooFar or StoryVerdict.SceneNotNow
                when answer.About == StoryAnswers.Scene:
                // The refusal is said back to the wait, which gives up on it.
                Story.SceneRefused(answer.Seq);
                Console.WriteLine(
                    $"Story: the server will not have the scene '{answer.Name}' yet: {answer.Verdict}.");
                break;
            default:
                // The objective is added only when it has text.
                Console.WriteLine(
                    $"Story: the server refused {(answer.About == StoryAnswers.Scene ? "scene" : "quest report")} " +
                    $"'{answer.Name}'{(answer.Objective.Length > 0 ? " / " + answer.Objective : "")}: {answer.Verdict}.");
                break;
        }
    }

    /// <summary>Whether the scripted camp holds shut: only in the story phase while the payback holds the camp.</summary>
    private bool StoryRunsTheCamp => InStoryPhase && PaybackHoldsTheCamp;

    #region the scene edit set

    /// <summary>
    /// Begin noting the world's changes in <see cref="_sceneEdits"/>: the camps'
    /// memory is taken, and from here every block the world sets is noted, so the
    /// scene's end can put each changed block back.
    /// </summary>
    private void BeginSceneEdits()
    {
        // The camps' memory is kept so the scene's end can put it back.
        _sceneCamps = _pois.SnapshotMemory();
        // The edit set is built once and reused by every later scene. Only its noting is begun
        // again.
        _sceneEdits ??= new SceneEdits(
            (x, y, z) => _world.IsLoaded(x, y, z),
            (x, y, z) => _world.GetBlock(x, y, z),
            blocks => _world.SetBlocks(blocks));
        _sceneEdits.Begin();
        // The hook is set after Begin, so every block set from here goes into the fresh set.
        _world.OnBlockSet = _sceneEdits.Note;
        // The scene's ground takes a mark where a real blow lands, like any other
        // ground, so the taking blow shows.
        _entities.TearsTheGround = true;
    }

    /// <summary>
    /// End the noting, and put each changed block back to how it stood when the
    /// scene's set began.
    /// </summary>
    private void EndSceneEdits()
    {
        // Outside a scene the ground takes marks only offline; the marks the scene
        // left are healed.
        _entities.TearsTheGround = !Online;
        // Healing and the ground flag run even when no set is noting. Only the block restore
        // depends on the set.
        _entities.HealScars();
        if (_sceneEdits is not { Noting: true } edits)
        {
            return;
        }
        // The hook comes off before End sets the blocks back, so the restore's own sets are not
        // noted as scene edits.
        _world.OnBlockSet = null;
        int restored = edits.End();
        // Nothing is logged when no block changed.
        if (restored > 0)
        {
            Console.WriteLine($"Story: {restored} block{(restored == 1 ? "" : "s")} the scene changed put back.");
        }
    }
    #endregion
}
