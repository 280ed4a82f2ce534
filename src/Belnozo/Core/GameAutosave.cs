/*
 * Saves the game on a timer, when a story checkpoint is reached, on entering or leaving a dungeon,
 * by hand, and on quit. Every path goes through Autosave. It refuses online, while a trailer runs,
 * or when AutosaveRules refuses; otherwise it writes the slot and restarts the timer.
 * PrimeAutosave must run before ticking, so the checkpoint and dungeon a game loads in are not
 * taken as changes.
 */
using Belnozo.World.Features;
using LiteConsole = System.Console;

namespace Belnozo.Core;

public sealed partial class Game
{
    private float AutosaveNoteAlpha()
    {
        // Full for two seconds after a write, then fading to nothing at three; 2.5 seconds after,
        // it gives 0.5.
        return System.Math.Clamp(3f - (_elapsed - _autosavedAt), 0f, 1f);
    }

    private void ResetAutosave()
    {
        _autosaveIn = AutosaveEverySeconds;
        _storyPointSeen = null;
        _storyPointIn = -1f;
        _insideLastTick = null;
        _leftDungeon = null;
    }

    private void PrimeAutosave()
    {
        // Reset first clears the seen state, then it is filled with where the game stands now.
        ResetAutosave();
        _storyPointSeen = StoryCheckpoints.At(_quests, _savedAmbush is not null);
        _insideLastTick = _dungeons.Inside?.Blueprint.Name;
    }

    private void TickAutosave(float dt)
    {
        var here = StoryCheckpoints.At(_quests, _savedAmbush is not null);
        if (here != _storyPointSeen)
        {
            _storyPointSeen = here;
            // A newly reached checkpoint is saved IsleJumpSnap (1.5) seconds later; leaving all
            // checkpoints gives -1, which cancels a pending save.
            _storyPointIn = here is null ? -1f : IsleJumpSnap;
        }

        if (_storyPointIn >= 0f)
        {
            _storyPointIn -= dt;
            if (_storyPointIn < 0f)
            {
                if (here is { } checkpoint && Autosave(StoryCheckpoints.Title(checkpoint), checkpoint))
                {
                    // Saved at the checkpoint.
                }
                else if (here is not null)
                {
                    // Refused, so the countdown is held at zero; the next tick takes it below zero
                    // and tries again.
                    _storyPointIn = 0f;
                }
            }
        }

        string? inside = _dungeons.Inside?.Blueprint.Name;
        if (inside is null && _insideLastTick is { } was)
        {
            // Kept until a save is accepted, so a refused save is retried on every later tick.
            _leftDungeon = was;
        }

        _insideLastTick = inside;
        if (_leftDungeon is { } left && Autosave("LEFT " + left.ToUpperInvariant()))
        {
            _leftDungeon = null;
        }

        _autosaveIn -= dt;
        if (_autosaveIn <= 0f)
        {
            // A refused save leaves the countdown at or below zero, so it is tried again on each
            // tick.
            Autosave(null);
        }
    }

    private void AutosaveEnteringDungeon(DungeonFeature feature)
    {
        Autosave("ENTERING " + feature.Blueprint.Name.ToUpperInvariant());
    }

    /// <summary>
    /// Saves the current game by hand. Nothing is written before the world exists or while online.
    /// </summary>
    private void SaveCurrentGame()
    {
        if (!_worldStarted || Online)
        {
            return;
        }

        // Autosave returns true even when the write threw, so _lastAutosaveWrote tells an accepted
        // save from one really written.
        if (Autosave("SAVE GAME", manual: true) && _lastAutosaveWrote)
        {
            _pause.NoteSaved(_slot.SlotName ?? "Save");
            SaveSound.Kept();
        }
        else
        {
            SaveSound.NotKept();
        }
    }

    private bool Autosave(string? why, StoryPoint? checkpoint = null, bool quitting = false, bool manual = false)
    {
        if (Online)
        {
            return false;
        }
        if (TrailerOn)
        {
            return false;
        }

        if (AutosaveRules.Refuses(
            _worldStarted,
            _intro is not null,
            _player.IsAlive,
            inADungeon: () => _dungeons.RefuseSave(_player) != null,
            worldBossFight: InWorldBossFight,
            screenUp: _screen != Screen.None,
            quitting: quitting || manual))
        {
            return false;
        }
        if (quitting && _jobReturn is not null)
        {
            LeaveBench();
        }

        var data = CaptureCurrentGame(_slot.SlotName ?? "Save");

        bool wrote = false;
        try
        {
            string path = _slot.Write(data);
            if (checkpoint is { } point)
            {
                // A checkpoint save also writes a copy, renamed after the slot write, into that
                // checkpoint's testing file.
                Directory.CreateDirectory(SaveSystem.TestingDirectory());
                data.Name = "TESTING - " + StoryCheckpoints.Title(point);
                SaveSystem.Write(data, StoryCheckpoints.FileOf(point));
            }
            wrote = true;
            LiteConsole.WriteLine($"Autosaved{(why is null ? "" : " - " + why)} to {Path.GetFileName(path)}.");
        }
        catch (Exception ex)
        {
            LiteConsole.WriteLine($"Autosave failed: {ex.Message}");
        }

        // Reached whenever the rules allow a save, so the timer restarts and true is returned even
        // when writing failed.
        _autosaveIn = AutosaveEverySeconds;
        _lastAutosaveWrote = wrote;
        if (wrote)
        {
            _autosavedAt = _elapsed;
        }

        return true;
    }

    /// <summary>
    /// Saves once on the way out, with <c>quitting: true</c>.
    /// </summary>
    private void SaveOnQuit()
    {
        // Any failure is caught, so a save that fails does not stop the quit.
        if (_booting || _faulted || Probe is not null || !WorldInPlay)
        {
            return;
        }

        try
        {
            if (Autosave("QUIT", quitting: true))
            {
                LiteConsole.WriteLine("Saved on the way out.");
            }
        }
        catch (Exception failure)
        {
            LiteConsole.WriteLine($"Saving on the way out failed: {failure.Message}");
        }
    }
}
