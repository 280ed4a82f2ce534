using System;
using Belnozo.Audio;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private void QueueShield()
    {
        // A lesson already queued or running is kept; this never restarts it.
        if (_shield is not null)
            return;
        _shield = new ShieldRun(ShieldStage.Due);
        Console.WriteLine("Quest: the captain has eaten - the shield lesson is next.");
    }
    /// <summary>Restart (R) drops any open shield lesson - the freed bag let go.</summary>
    private void ResetShield()
    {
        // The bag is let go before the lesson is dropped, since the bag check reads the lesson's
        // stage.
        LetGoOfTheShieldBag();
        _shield = null;
    }
    /// <summary>The session-restore twin: the shield lesson is put back as the saved quests show it.</summary>
    private void RestoreShield()
    {
        LetGoOfTheShieldBag();
        _shield = ShieldLesson.Restored(_quests);
    }
    /// <summary>Hands the lesson's bag back, if the lesson is holding it.</summary>
    private void LetGoOfTheShieldBag()
    {
        // Only the Bag stage holds the bag, so other stages have nothing to hand back.
        if (_shield is { Stage: ShieldStage.Bag })
            _inventory.EndShieldLesson();
    }
    /// <summary>While the bag is held open for the shield: once the shield has stayed paired on the
    /// sword's arm for a short settle, the bag shuts and the lesson is done.</summary>
    private void TickShieldBag(float dt)
    {
        if (_shield is not { Stage: ShieldStage.Bag } run) return;
        _lessonCard.Update(dt);
        // Taking the shield off again resets the settle, so it must stay on without a break.
        if (!ShieldLesson.Paired(_player))
        {
            run.Landed = 0f;
            return;
        }
        // The pair made in the bag is taken up in the hand the moment it is made.
        if (run.Landed <= 0f) ShieldLesson.TakeUpThePair(_player);
        run.Landed += dt;
        if (run.Landed < 0.55f) return;
        _inventory.EndShieldLesson();
        CloseScreen();
        CompleteTheLesson(run);
        Console.WriteLine("Quest: the shield is on the sword's arm - the bag shut.");
    }
    /// <summary>The shield lesson's ticks - the wait until the story is free to teach it, then the bag held open.</summary>
    private void TickShield(float dt)
    {
        if (_shield is not { } run)
            return;
        switch (run.Stage)
        {
            case ShieldStage.Due:
                run.Clock += dt;
                switch (ShieldLesson.Due(run.Clock, FreeForTheStory(), LessonHeld, _entities.PlayerInCombat, Online, Online && Story.SceneHeld))
                {
                    case ShieldLesson.DueVerdict.Begin: BeginShieldLesson(run); break;
                    case ShieldLesson.DueVerdict.SkipForTheScene:
                        SkipTheLesson(run, "the server has not taken the scene - the hands are held only inside it"); break;
                }
                break;
            case ShieldStage.Bag:
                // Online, a scene the server has let go of for long enough lets go of the hands:
                // the bag is no longer held, and is held again only once the scene is taken.
                bool sceneHeld = Online && Story.SceneHeld;
                run.Unheld = sceneHeld ? 0f : run.Unheld + dt;
                if (ShieldLesson.LetsGoOfTheBag(Online, sceneHeld, run.Unheld))
                {
                    _inventory.EndShieldLesson();
                    break;
                }
                if (_screen == Screen.None && _player.IsAlive)
                {
                    // Re-opening every tick keeps the bag open until the lesson is done.
                    if (ShieldLesson.MayHold(Online, Online && Story.SceneHeld))
                        OpenBagForTheShield(); // hand back off: re-open whatever the player closes before the bag is on
                }
                break;
        }
    }
    /// <summary>The shield objective given and the bag opened for the lesson.</summary>
    private void BeginShieldLesson(ShieldRun run)
    {
        // A player the lesson cannot teach skips it cleanly, with the reason in the log.
        if (!ShieldLesson.Teaches(_player))
        {
            SkipTheLesson(run, ShieldLesson.WhyNot(_player));
            return;
        }
        _quests.Give();
        run.Enter(ShieldStage.Bag);
        OpenBagForTheShield();
        Sfx.Play("lesson_freeze", DazeMuffleShare, 1f);
        Console.WriteLine("Quest: the shield lesson - the bag is open, and held, until the shield is on the sword's arm.");
    }
    /// <summary>Opens the bag for the lesson, with the lesson card showing the pack.</summary>
    private void OpenBagForTheShield()
    {
        OpenScreen(Screen.Inventory);
        _lessonCard.Show(ShieldLesson.Pack, false);
        _inventory.BeginShieldLesson(_lessonCard);
    }
    /// <summary>The lesson done: the card cleared, the pairing objective completed if it is still the
    /// current one, and the next beat queued (<see cref="QueueWren"/>).</summary>
    private void CompleteTheLesson(ShieldRun run)
    {
        run.Enter(ShieldStage.Done);
        _lessonCard.Clear();
        if (_quests.Objective?.Id == "pair_the_shield")
            _quests.Complete("pair_the_shield", true);
        QueueWren();
    }
    /// <summary>The lesson skipped: the quest slips out of the stack through the ordinary API -
    /// completed, never failed - and the story goes on.</summary>
    private void SkipTheLesson(ShieldRun run, string why)
    {
        // No objective card flashes for the beat the lesson would have had.
        _questCards.Hush = true;
        // The hush is lifted in finally, so a throw in the quest calls never leaves cards hushed.
        try
        {
            _quests.Give();
            // Completed only if it is still the current objective, so a stack that moved on is
            // left alone.
            if (_quests.Objective?.Id == "pair_the_shield")
                _quests.Complete("pair_the_shield", true);
        }
        finally { _questCards.Hush = false; }
        run.Enter(ShieldStage.Done);
        QueueWren();
        Console.WriteLine($"Quest: the shield lesson is not taught - {why}; on to the girl from the farm.");
    }
}
