/*
 * Checks the game's no-pause rules by reading Game.cs and GameAutosave.cs as plain text and
 * searching for exact source lines, plus one live call to AutosaveRules.Refuses. Run finds the
 * source tree with SourceRoot and passes four named tests through Check, which turns a false
 * result or a thrown exception into a count of one. Has and Say print the reason for a miss and
 * return false, so the tests can chain with && and ternaries. Run prints a summary and returns the
 * number of failed checks.
 */
using System;
using System.IO;

namespace Belnozo.Core;

/// <summary>
/// Self-test for the world that never stops being the world: the gameplay tick runs under every screen of a
/// game in play and stands still only off the game or for a lesson's hold; a screen up takes the captain's
/// hands and holds their facing; nothing is ticked twice a frame; a death shuts the captain's own screens and
/// an autosave waits for a screen to shut.
/// </summary>
public static class NoPauseSelfTest
{
    /// <summary>
    /// Returns a count from 0 to 4, one for each failed check, and prints a summary line either
    /// way.
    /// </summary>
    public static int Run()
    {
        int failed = 0;

        // Both files are read before any Check runs, so a missing file throws out of Run instead
        // of being counted as a failure.
        string root = SourceRoot();
        string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
        string autosave = File.ReadAllText(Path.Combine(root, "Core", "GameAutosave.cs"));

        failed += Check("the world ticks under every screen of a game in play - the bag, the pause menu, a bench, a talk, the map, the Portal, a question box - and stands still only off the game or for a lesson's hold", () =>
        {
            // If this condition is found, gameplay ticks only when no screen is up, and the check
            // fails before anything else is searched.
            if (game.Contains("else if (_screen == Screen.None && _report is not { IsOpen: true })", StringComparison.Ordinal))
                return Say("    the gameplay tick still waits for no screen to be up");

            // The gameplay tick follows WorldInPlay and sits right behind it.
            int inPlay = game.IndexOf("        if (WorldInPlay)", StringComparison.Ordinal);
            // Both searches are ordinal and take the first match in the file.
            int gameplay = game.IndexOf("else UpdateGameplay(dt * StoryTimeScale);", StringComparison.Ordinal);
            // The tick line must come after WorldInPlay and within 400 characters of it. With
            // inPlay at 1000, a gameplay index of 1350 passes and 1450 fails; either search
            // returning -1 also fails.
            if (inPlay < 0 || gameplay < inPlay || gameplay - inPlay > 400)
                return Say("    the gameplay tick is not the game in play's");

            return Has(game,
                    "private bool WorldInPlay => _worldStarted && !_menuVista && _screen is not (Screen.MainMenu or Screen.Loading or Screen.Intro);",
                    "a screen of the game's own still stops it, or one opened from the title (the character creator) wakes the title's world - a wolf in the main menu")
                && Has(game,
                    "private bool Paused => !WorldInPlay || LessonHeld;",
                    "the effects still stand still behind a screen");
        });

        // All three lines must be present, and && stops at the first miss, so only one reason is
        // printed.
        failed += Check("a screen up takes the captain's hands and holds their facing - no step, jump, swing or turn from what is typed or clicked in it", () =>
            Has(game,
                "bool screenUp = _screen != Screen.None || ModalOpen;",
                "a screen does not take the hands")
            && Has(game,
                "bool handsOff = reporting || screenUp || _player.StunnedFor > 0f || StoryScenePlaying || StoryHoldsThePlayer;",
                "the hands are not taken under a screen")
            && Has(game,
                "if (_screen != Screen.None || ModalOpen) _facingYaw = _player.Facing;",
                "a bench's camera turns the captain away from the bench"));

        // The shop's own tick line must be absent. Only then is the bench line searched for;
        // otherwise the double-tick reason is printed.
        failed += Check("nothing is ticked twice now both run: the trade counter on the shop's tick alone, a bench's hammer only under a lesson's hold", () =>
            !game.Contains("else if (_screen == Screen.Trade) _trade.Update(dt);", StringComparison.Ordinal)
                ? Has(game, "if (LessonHeld) _entities.TickBenchWork(dt, _player);",
                    "the bench ticks the hammer the world already ticks")
                : Say("    the counter is ticked by its screen and by the world - twice a frame"));

        // The autosave part pairs a text search with a live call: Refuses is called with its sixth
        // argument, the screen-up flag, set to true, and it must return true.
        failed += Check("a death behind the captain's own screens shuts them - not a forge's work - and an autosave waits for a screen to shut", () =>
            Has(game,
                "if (!_player.IsAlive && ShutsOnDeath(_screen)) CloseScreen();",
                "a death behind the bag goes unseen")
            // An autosave is refused while a screen is up.
            && (autosave.Contains("AutosaveRules.Refuses(_worldStarted, _intro is not null, _player.IsAlive, () => _dungeons.RefuseSave(_player) is not null, InWorldBossFight, _screen != Screen.None, quitting || manual)", StringComparison.Ordinal)
                && AutosaveRules.Refuses(true, false, true, () => false, false, true, false)
                    ? true
                    : Say("    an autosave is written with a thing on the bag's cursor")));

        // The summary names the failure count, so the output shows how many checks failed as well
        // as the return value.
        Console.WriteLine(failed == 0 ? "All no-pause checks passed." : $"{failed} no-pause check(s) FAILED.");
        return failed;
    }

    private static string SourceRoot()
    {
        // Walks up from the running binary's folder until a folder holds Belnozo.slnx. If none
        // does, it falls back to the current directory, ".".
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        string repo = dir != null ? dir.FullName : ".";
        return Path.Combine(repo, "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false, so a printed reason can end a &amp;&amp; chain or a ternary branch.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // An exception from a test counts as a failure and does not stop the later checks.
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// The search is case-sensitive and ordinal. On a miss, both the reason and the missing text
    /// are printed.
    /// </summary>
    private static bool Has(string hay, string needle, string why)
        => hay.Contains(needle, StringComparison.Ordinal) ? true : Say($"    {why} ({needle})");
}
