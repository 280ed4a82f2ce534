using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.StoryBot;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>A point in the range prop's own frame, turned by the prop's quarter turns and
    /// placed at its position.</summary>
    internal static Vector3 RangePoint(Vector3 position, int rotation, Vector3 local) =>
        position + Vector3.Transform(local, Matrix4x4.CreateRotationY(-(rotation & 3) * MathF.PI * 0.5f));

    /// <summary>Is the oven at this range burning right now?</summary>
    private bool RangeCooking(Vector3 at) => _player.OvenIfAny(OvenPlace(at))?.Burning == true;

    /// <summary>Flames, a warm glow and a lit door pane at each cooking range near the camera;
    /// brighter while the range is cooking.</summary>
    private void QueueRangeFires()
    {
        if (_scene == null || _intro != null) return;
        var eye = _camera.Position;
        // A small hearth breath: two sine waves at different rates, ±0.15 on its own brightness.
        float breath = 0.85f + 0.15f * MathF.Sin(_elapsed * 9.3f) * MathF.Sin(_elapsed * 3.7f + 1.1f);
        foreach (var (asset, at, _, rotation) in VisibleProps())
        {
            if (!string.Equals(asset, RangeAsset, StringComparison.OrdinalIgnoreCase)) continue;
            // Ranges over 40 voxels from the camera get no flames, glow or pane.
            if (Vector3.DistanceSquared(at, eye) > 40f * 40f) continue;
            var cooking = RangeCooking(at);
            _scene.ExtraFlames.Add((RangePoint(at, rotation, RangeFlameRoot), cooking ? 0.62f : 0.42f, cooking ? 7 : 5));
            _scene.ExtraGlows.Add((RangePoint(at, rotation, RangeGlowAt), cooking ? 0.8f : 0.55f, new Vector4(1f, 0.58f, 0.22f, (cooking ? 0.3f : 0.2f) * breath)));
            var low = RangePaneLow;
            var pl = RangePoint(at, rotation, low);
            // The four corners go around the pane's rectangle; the two low-X corners glow and the
            // two high-X ones are dim.
            var plr = RangePoint(at, rotation, low with { X = RangePaneHigh.X });
            var pr = RangePoint(at, rotation, RangePaneHigh);
            var prl = RangePoint(at, rotation, RangePaneHigh with { X = RangePaneLow.X });
            var paneGlow = new Vector4(1f, 0.64f, 0.3f, 0.2f * breath);
            var paneDim = new Vector4(0.86f, 0.8f, 0.7f, 0.1f);
            _scene.GroundQuads.Add((pl, plr, pr, prl, paneGlow, paneGlow, paneDim, paneDim));
        }
    }

    /// <summary>Steam puffs from each cooking range near the player, more often while it is
    /// cooking; ranges out of reach lose their timers.</summary>
    private void TickRangeSteam(float dt)
    {
        if (_intro != null) return;
        var me = _player.Position;
        var seen = new HashSet<(int, int, int)>();
        foreach (var (asset, at, _, rotation) in VisibleProps())
        {
            if (!string.Equals(asset, RangeAsset, StringComparison.OrdinalIgnoreCase)) continue;
            if (Vector3.DistanceSquared(at, me) > 30f * 30f) continue;
            // Timers are keyed by the range's voxel cell, so two ranges in one cell share a timer.
            var key = ((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z));
            seen.Add(key);
            bool cooking = RangeCooking(at);
            // A range seen for the first time waits a random 0 to 1 s so nearby ranges do not puff
            // together.
            float next = _steamIn.TryGetValue(key, out var left) ? left - dt : (float)_steamRandom.NextDouble();
            if (next <= 0f)
            {
                _entities.SpawnSteam(RangePoint(at, rotation, RangeSteamAt), cooking ? 4 : 3);
                // Cooking puffs every 0.45 to 0.8 s; idle every 0.9 to 1.6 s.
                next = (cooking ? 0.45f : 0.9f) + (float)_steamRandom.NextDouble() * (cooking ? 0.35f : 0.7f);
            }
            _steamIn[key] = next;
        }
        // Timers for ranges that went out of reach are dropped, so one coming back starts with a
        // fresh random delay.
        if (_steamIn.Count > seen.Count)
            foreach (var gone in _steamIn.Keys.Where(k => !seen.Contains(k)).ToList())
                _steamIn.Remove(gone);
    }

    private static float BotV(float metres) => WorldScale.ToVoxels(metres);

    private void BotLog(string text)
    {
        var bot = _bot;
        if (bot == null) return;
        Console.WriteLine($"STORYBOT t={bot.Clock:F1}: {text}");
        Console.Out.Flush();
        bot.Ledger.Lines.Add(text);
    }

    /// <summary>The story bot: plays the session through synthetic keyboard and mouse input,
    /// configured by the BW_STORYBOT environment switches.</summary>
    private void TickStoryBot(float dt)
    {
        var bot = _bot;
        // Without synthetic devices the bot has nothing to drive, so the run's clock does not
        // advance either.
        if (BotDevices.Keyboard is not { } keyboard || BotDevices.Mouse == null) return;  // no synthetic devices: nothing to drive
        if (bot.Finished) return;
        bot.Clock += dt;
        keyboard.Tick();

        // The buttons seen last frame, for this frame's decisions.
        bot.LastButtons = bot.Buttons.ToList();
        bot.Buttons.Clear();

        if (!bot.Started) BotStart(bot);
        BotWatch(bot, dt);
        if (BotEnding(bot)) return;

        // The script runs first each frame; while it is busy, Want stays cleared and the menu,
        // intro and play handlers are skipped, and so is BotApply: the script lets go of its own keys.
        _botScript.Tick(dt);
        bot.Want.Clear();
        if (_botScript.Busy) return;

        if (_screen == Screen.MainMenu) BotTitle(bot, dt);
        else if (_screen == Screen.Loading) { /* the generation is running: it ends by itself */ }
        else if (_screen == Screen.Intro) BotIntro(bot, dt);
        else if (WorldInPlay) BotPlay(bot, dt);

        // The doing line is logged at most once every two seconds, and only when it changed, so a
        // flickering choice cannot flood the log.
        if (bot.LastDoing != bot.LoggedDoing && bot.Clock - bot.DoingLogAt > 2d)
        {
            bot.LoggedDoing = bot.LastDoing;
            bot.DoingLogAt = bot.Clock;
            BotLog($"doing: {bot.LastDoing} (at {_player.Position:F0}, health {_player.Health:F0})");
        }
        BotApply(bot, dt);
    }

    /// <summary>What the bot wants to be holding, passed on to the synthetic keyboard and mouse:
    /// held keys, releases, taps, mouse buttons and mouse motion.</summary>
    private void BotApply(BotBrain bot, float dt)
    {
        var keyboard = BotDevices.Keyboard!;
        var mouse = BotDevices.Mouse!;
        var want = bot.Want;

        // Any frame without a left-button want ends the current press.
        if (!want.Lmb) bot.Press.NotHeld();

        // The human layer's own look is added to the script's look, so both reach the mouse in one
        // move.
        Vector2 look = bot.Human.Look(bot.Clock, want, dt) + want.Look;
        var (pressW, pressA, pressD) = bot.Human.Keys(bot.Clock, want, dt);
        BotTurnStats(bot, want, dt);
        if (look != Vector2.Zero) mouse.MoveBy(look);
        keyboard.Hold(Key.W, pressW);
        keyboard.Hold(Key.S, want.Back || want.Holds.Contains(Key.S));
        keyboard.Hold(Key.A, pressA);
        keyboard.Hold(Key.D, pressD);
        keyboard.Hold(Key.ShiftLeft, want.Sprint);
        keyboard.Hold(Key.Space, want.Jump);
        keyboard.Hold(Key.ControlLeft, want.Crouch || want.Holds.Contains(Key.ControlLeft));

        // Any other held key is the script's, released when it stops wanting it.
        keyboard.Hold(Key.Escape, want.Escape);
        // Iterates a copy because entries are removed from HeldExtra inside the loop.
        foreach (var key in bot.HeldExtra.ToArray())
            if (!want.Holds.Contains(key)) { keyboard.Release(key); bot.HeldExtra.Remove(key); }
        foreach (var key in want.Holds)
        {
            // S and left Control are already set from Back and Crouch above; pressing them here as
            // extras would let the release loop undo those holds.
            if (key is Key.S or Key.ControlLeft) continue;   // the long-standing channels own these two
            keyboard.Press(key);
            bot.HeldExtra.Add(key);
        }
        // The left button goes through the tap helper rather than being held directly from Want.
        mouse.Hold(MouseButton.Left, bot.Tap.Down(want.Lmb, dt));
        mouse.Hold(MouseButton.Right, want.Rmb);

        foreach (var key in want.Taps) keyboard.Tap(key, bot.Human.TapFrames());
    }

    /// <summary>Measures the view's turning while the bot walks: frames where the view rotated
    /// over 300 deg/s and quick changes of direction, reported every 30 walking seconds.</summary>
    private void BotTurnStats(BotBrain bot, BotWant want, float dt)
    {
        float yaw = _camera.Yaw;
        // Frames of 0.1 s or longer are skipped so a hitch does not show up as one huge turn rate;
        // the first frame only records a yaw.
        if (bot.TurnHasLast && want.Moving && dt > 0 && dt < 0.1f)
        {
            // The yaw difference is wrapped before the rate is taken so a crossing of the angle
            // seam does not read as nearly a full turn.
            float delta = BotSteer.Wrap(yaw - bot.TurnLastYaw);
            float rate = MathF.Abs(delta) / dt;
            bot.TurnFrames++;
            bot.TurnSeconds += dt;
            bot.TurnRateSum += rate;
            bot.TurnMax = MathF.Max(bot.TurnMax, rate);
            // 5.236 rad/s is 300 deg/s (5.236 × 57.3 ≈ 300).
            if (rate > 5.236f) bot.TurnFast++;
            // Rates below 0.35 rad/s (about 20 deg/s) count as not turning, so drift does not set
            // a direction.
            int sign = rate < 0.35f ? 0 : (delta > 0 ? 1 : -1);
            if (sign != 0)
            {
                // A reversal is a turn against the previous direction within 0.4 s of it; still
                // frames in between keep the old direction and time.
                if (bot.TurnSign != 0 && sign != bot.TurnSign && bot.Clock - bot.TurnSignAt < 0.4) bot.TurnReversals++;
                bot.TurnSign = sign; bot.TurnSignAt = bot.Clock;
            }
            if (bot.TurnSeconds >= 30)
            {
                BotLog($"LOOK while walking ({(BotHuman.Enabled ? "humanized" : "the old hands")}): " +
                       $"{bot.TurnFrames} frames over {bot.TurnSeconds:F0} s - mean turn {bot.TurnRateSum / bot.TurnFrames * 57.3f:F1} deg/s, " +
                       $"fastest {bot.TurnMax * 57.3f:F0} deg/s, frames turning over 300 deg/s {bot.TurnFast} " +
                       $"({100.0 * bot.TurnFast / bot.TurnFrames:F1}%), turned one way then the other inside 0.4 s {bot.TurnReversals}x " +
                       $"({bot.TurnReversals * 60.0 / bot.TurnSeconds:F1} a minute)");
                // The counters restart after each report, so each line covers about 30 walking
                // seconds.
                bot.TurnFrames = bot.TurnFast = bot.TurnReversals = 0;
                bot.TurnSeconds = bot.TurnRateSum = 0; bot.TurnMax = 0;
            }
        }
        bot.TurnLastYaw = yaw;
        bot.TurnHasLast = true;
    }

    private void BotLetGo() { BotDevices.Keyboard?.ReleaseAll(); BotDevices.Mouse?.ReleaseAll(); }

    /// <summary>Once: reads the run's settings (full story or skipped where it may be, the quest to
    /// stop at, the time limit), hooks the button, blow, hurt and quest reports, and logs the run's shape.</summary>
    private void BotStart(BotBrain bot)
    {
        bot.Started = true;

        // An unset switch means "1", the skipped mode; only "full" in any case plays everything.
        string mode = System.Environment.GetEnvironmentVariable("BW_STORYBOT") ?? "1";
        bot.Full = mode.Equals("full", StringComparison.OrdinalIgnoreCase);
        string stop = System.Environment.GetEnvironmentVariable("BW_STORYBOT_STOP");
        if (stop != null && stop.Length > 0) bot.Until = stop;
        // The limit is read with the invariant culture so "90.5" parses the same under any locale;
        // zero, negative or unparsable values keep the default limit.
        if (double.TryParse(System.Environment.GetEnvironmentVariable("BW_STORYBOT_SECONDS"), System.Globalization.CultureInfo.InvariantCulture, out double secs) && secs > 0) bot.Limit = secs;

        // Every button drawn this frame is reported with its centre.
        Widgets.ButtonSeen = (label, x, y, w, h) => bot.Buttons.Add((label, new Vector2(x + w * 0.5f, y + h * 0.5f)));
        Mob.BlowSeen = BotBlow;
        Player.HurtSeen = BotHurt;
        // An unset or unparsable boss health falls back to 0.1.
        float stand = float.TryParse(System.Environment.GetEnvironmentVariable("BW_STORYBOT_BOSS_HEALTH"), System.Globalization.CultureInfo.InvariantCulture, out float hp) ? hp : 0.1f;
        TestBossHealth.Enable(stand, "BW_STORYBOT", true);
        _quests.Started += quest =>
        {
            bot.QuestBegan[quest.Id] = bot.Clock;
            bot.QuestEventAt = bot.Clock;
            BotLog($"quest begun: {quest.Title}");
        };
        _quests.ObjectiveGiven += (_, objective) => { bot.QuestEventAt = bot.Clock; BotLog($"objective given: {objective.Text}"); };
        _quests.ObjectiveDone += (_, objective) => { bot.QuestEventAt = bot.Clock; BotLog($"step done: {objective.Text}"); };
        // Progress is logged only for the first three counts and every tenth after, e.g. 1, 2, 3,
        // 10, 20.
        _quests.Progressed += (_, objective, n) => { if (n <= 3 || n % 10 == 0) BotLog($"progress: {objective.Text} {n}"); };
        _quests.Ended += quest => BotQuestEnded(bot, quest);

        bool online = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("BW_ONLINE_AUTOJOIN"));
        BotLog($"on - {(online ? "online (" + System.Environment.GetEnvironmentVariable("BW_ONLINE_HOST") + ")" : "single-player")}, intro {(bot.Full ? "played through" : "skipped where it may be")}, until '{bot.Until}', at most {bot.Limit:F0} s");
    }

    private void BotQuestEnded(BotBrain bot, Quest quest)
    {
        // A quest that ended without a recorded start is timed from when play began, or from zero
        // if play has not begun.
        double began = bot.QuestBegan.GetValueOrDefault(quest.Id, bot.PlayStart >= 0 ? bot.PlayStart : 0);
        bot.Ledger.Finished(quest.Id);
        BotLog($"QUEST FINISHED: {quest.Title} - {bot.Clock - began:F0} s since it began");
        if (quest.Id != bot.Until)
        {
            // Every other finished quest prints an interim verdict tagged "so far"; the stop
            // quest's verdict waits for BotFinish.
            Console.WriteLine(bot.Ledger.Verdict(quest.Title, true, bot.Clock - began) + " | so far");
            Console.Out.Flush();
        }
        if (quest.Id == bot.Until && !bot.Ending)
        {
            bot.Ending = true;
            // Online runs wait 8 s before ending rather than 1 s.
            bot.EndAt = bot.Clock + (Online ? 8.0 : 1.0);   // let the screen close over the finish
            bot.EndQuest = quest.Title; bot.EndDone = true; bot.EndSince = bot.Clock - began;
        }
    }

    /// <summary>True once the run should stop this frame. A run past its time limit ends as a
    /// failure.</summary>
    private bool BotEnding(BotBrain bot)
    {
        // Running past the time limit marks a timeout and begins an ending that does not count as
        // done.
        if (!bot.Ending && bot.Clock > bot.Limit) { bot.Ledger.TimedOut = true; BotBeginEnd(bot, false); }
        if (!bot.Ending) return false;
        if (bot.Clock < bot.EndAt) return false;

        // Online, with the story scene still running: wait for it to end (at most 90 s).
        if (bot.EndDone && Online && InStoryPhase && bot.Clock < bot.EndAt + 90)
        {
            bot.EndWaitedForScene = true;
            return false;
        }
        // Once the scene is over, a few more seconds for the server's character.
        if (bot.EndWaitedForScene && bot.EndAfterScene < 0) { bot.EndAfterScene = bot.Clock + 6.0; BotLog("the scene is over - waiting a few seconds for the server's character"); }
        if (bot.EndAfterScene > 0 && bot.Clock < bot.EndAfterScene) return false;

        BotFinish(bot);
        return true;
    }

    /// <summary>Starts the run's ending: when we go (after a short wind-down), and whether the
    /// run counts as done.</summary>
    private void BotBeginEnd(BotBrain bot, bool done)
    {
        // Only the first call counts; a later ending cannot change the when or the verdict already
        // chosen.
        if (bot.Ending) return;
        bot.Ending = true;
        bot.EndAt = bot.Clock + 0.5;
        bot.EndDone = done;
        bot.Ledger.StoppedAt = BotWhere();
        bot.EndQuest = (Quests.Find(bot.Until)?.Title ?? bot.Until).ToUpperInvariant();
        bot.EndSince = bot.Clock - (bot.PlayStart >= 0 ? bot.PlayStart : 0);
        // All synthetic keys and buttons are let go at once so nothing stays held through the
        // wind-down.
        BotLetGo();
    }

    /// <summary>The run's verdict, then a hard exit with the ledger's exit code.</summary>
    private void BotFinish(BotBrain bot)
    {
        bot.Finished = true;
        BotLetGo();
        string verdict = bot.Ledger.Verdict(bot.EndQuest, bot.EndDone, bot.EndSince);
        int exit = bot.Ledger.ExitCode(bot.EndDone);
        Console.WriteLine(verdict);
        Console.WriteLine($"STORYBOT: exit code {exit}");
        Console.Out.Flush();
        BotDevices.ExitCode = exit;

        // Leaving online must not stop the exit; any failure there is dropped.
        try { LeaveOnline(); } catch (Exception) { }
        Console.Out.Flush();
        Console.Error.Flush();

        // The verdict is also written to a marker file when one is asked for.
        string marker = System.Environment.GetEnvironmentVariable("BW_STORYBOT_VERDICT");
        // A failed marker write is dropped so the process still exits with the ledger's code.
        if (!string.IsNullOrEmpty(marker)) try { File.WriteAllText(marker, $"{exit}\n{verdict}\n"); } catch (Exception) { }

        BotDevices.Terminate(exit);
    }
}
