/*
 * Drives a bot that moves the player's respawn to a bed whenever it reaches a named place, and a
 * second errand that sweeps a payback camp waypoint by waypoint. BotSpawnWhenReady runs once per
 * tick as a state machine on bot.Spawn.Now, moving through Idle, ToBed, Pressing, Napping and
 * Verifying. Each step is gated by the BotSpawnLook snapshot passed to BotSpawnRules.Decide.
 * BotSpawnVerify checks the game's saved spawn and, when online, the server answer that
 * StoryBotHeardSpawn stores. BotWatchSpawn, BotNoteDeathSpawn and BotCheckWake log spawn changes
 * and where the player woke after a death. BotSweepCamp lays stops through BotSweepLay and walks
 * them, keeping all of its progress on bot.Sweep.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Snapshot for BotSpawnRules.Decide. The first field is true only when the current place key
    /// is non-empty and equals the wanted one, so standing in no place never counts as being at the
    /// wanted place. SpawnMetres halves the BotFlat distance, the same conversion every metre
    /// figure logged in this file uses.
    /// </summary>
    private Belnozo.Core.StoryBot.BotSpawnRules.Look BotSpawnLook(Belnozo.Core.StoryBot.BotBrain bot)
    {
        var spawn = bot.Spawn;
        // Scripted is true if any one of these story, vehicle, tutorial, cutscene, fishing or
        // ending states holds.
        bool scripted = BotScriptedFight().Length > 0 || ArenaRing != null || StoryScenePlaying
            || InStoryPhase || _intro != null || _vehicles.Riding != null || InTheTutorial
            || WorldBossTakesTheDeath || LessonHeld || _cutscene != null || bot.Ending
            || FishingHoldsTheAngler;
        // Hurt counts a hit taken within 8 clock units, health under 55% of max (below 55 when max
        // is 100), any eat phase, or any living grudge target.
        bool tired = bot.Clock - bot.HitTakenAt < 8
            || _player.Health < _player.MaxHealth * 0.55f
            || bot.EatPhase != 0
            || bot.Grudges.Held.Any(m => m.IsAlive);
        return new Belnozo.Core.StoryBot.BotSpawnRules.Look(
            spawn.HereKey.Length > 0 && spawn.HereKey == spawn.WantedKey,
            scripted,
            HostileNear: spawn.PlaceHostile || BotHostile(BotV(40f)) != null,
            Hurt: tired,
            SpawnMetres: BotFlat(BotWakeAt(bot), _player.Position) * 0.5f,
            SetHereRecently: bot.Clock - spawn.LastSetAt < 600
                && spawn.LastSetKey == spawn.WantedKey);
    }

    /// <summary>
    /// Returns true while the spawn errand holds the bot this tick (walking, pressing E, napping or
    /// awaiting verification), and false to let other behaviour run.
    /// </summary>
    private bool BotSpawnWhenReady(Belnozo.Core.StoryBot.BotBrain bot, float dt)
    {
        var spawn = bot.Spawn;
        // A dead player drops back to Idle, but Wanted is kept, so the errand can resume after
        // waking.
        if (!_player.IsAlive) { spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle; return false; }

        // What the captain can see - the named point he is standing in, checked once a second.
        if (bot.Clock - spawn.PlaceCheckAt >= 1)
        {
            spawn.PlaceCheckAt = bot.Clock;
            var here = BotPlaceHere();
            // Outside any named place the key becomes "", so leaving a place also counts as a
            // change.
            var key = here?.Key ?? "";
            spawn.PlaceHostile = here is { Hostile: true };
            // Wanted is re-armed only on a change of place, so a Skip verdict below holds until
            // the bot leaves and arrives again.
            if (key != spawn.HereKey)
            {
                spawn.HereKey = key;
                if (here is var (sk, sn, sVillage, _))
                    // A place already found to have no bed is not wished for again.
                    if (!spawn.NoBed.Contains(sk))
                    {
                        spawn.Wanted = true; spawn.WantedKey = sk; spawn.WantedName = sn;
                        // Zero lets the Idle case try on its next pass instead of waiting out an
                        // old retry time.
                        spawn.NextTryAt = 0;
                        BotLog($"SPAWN: arrived at {sn} ({(sVillage ? "a village" : "a point of interest")})"
                            + $" - the spawn would wake the captain {BotFlat(BotWakeAt(bot), _player.Position) * 0.5f:F0} m from here");
                    }
            }
        }

        switch (spawn.Now)
        {
            case Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle:
            {
                // The errand only starts when wanted, when the retry time has come, and with no
                // screen open.
                if (!spawn.Wanted || bot.Clock < spawn.NextTryAt || _screen != Screen.None) return false;
                var look = BotSpawnLook(bot);
                var (verdict, why) = Belnozo.Core.StoryBot.BotSpawnRules.Decide(in look);
                if (verdict == Belnozo.Core.StoryBot.BotSpawnRules.Verdict.Skip)
                {
                    // Skip drops the wish until the place changes; its log line is held to once
                    // per 3 clock units.
                    spawn.Wanted = false;
                    if (bot.Clock - spawn.SkipSaidAt > 3)
                    { spawn.SkipSaidAt = bot.Clock; BotLog($"SPAWN: not at {spawn.WantedName} - {why}"); }
                    return false;
                }
                if (verdict == Belnozo.Core.StoryBot.BotSpawnRules.Verdict.Wait)
                {
                    // Wait keeps the wish and asks again in 5, but logs at most once per 20.
                    spawn.NextTryAt = bot.Clock + 5;
                    if (bot.Clock - spawn.WaitSaidAt > 20)
                    { spawn.WaitSaidAt = bot.Clock; BotLog($"SPAWN: waiting at {spawn.WantedName} - {why}"); }
                    return false;
                }
                // The bed, asked now - a prop stood on isolated ground is not a lie the load loop may keep.
                var near = BotFindBed(bot);
                if (near == null)
                {
                    // Recording the key in NoBed stops the arrival check above from wishing for
                    // this place again.
                    spawn.Wanted = false; spawn.NoBed.Add(spawn.WantedKey);
                    BotLog($"SPAWN: no bed to be seen at {spawn.WantedName} - the spawn stays where it is");
                    return false;
                }
                var (bedAt, bedWear, bedArea) = near.Value;
                spawn.Bed = (bedAt, bedWear, bedArea);
                spawn.Stand = BesideTheBed((bedAt, bedWear));
                // The spawn as it stood before the nap; BotSpawnVerify needs it to tell a fresh
                // set from an unchanged one.
                spawn.Before = BotSpawnOf(_spawn);
                // Clearing Answer keeps a server reply from an earlier nap from being read as this
                // one's; StartedAt starts the 120 walk limit.
                spawn.Answer = null; spawn.StartedAt = bot.Clock;
                spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.ToBed;
                BotLog($"SPAWN: {why}; to the nearest bed at {spawn.WantedName}"
                    + $" ({bedArea} at <{bedAt.X:F0}, {bedAt.Y:F0}, {bedAt.Z:F0}>, {BotFlat(bedAt, _player.Position) * 0.5f:F0} m off)");
                // Falls straight into the walk on the same tick.
                goto case Belnozo.Core.StoryBot.BotSpawnRun.Phase.ToBed;
            }
            case Belnozo.Core.StoryBot.BotSpawnRun.Phase.ToBed:
            {
                // The verdict is asked again on every tick of the walk, so danger or a hurt player
                // mid-walk stops it. Wait keeps Wanted with an 8-unit retry, and Skip clears it.
                var look = BotSpawnLook(bot);
                var (verdict, why) = Belnozo.Core.StoryBot.BotSpawnRules.Decide(in look);
                if (verdict != Belnozo.Core.StoryBot.BotSpawnRules.Verdict.Go)
                { spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle;
                  spawn.Wanted = verdict == Belnozo.Core.StoryBot.BotSpawnRules.Verdict.Wait;
                  spawn.NextTryAt = bot.Clock + 8; BotLog($"SPAWN: the walk to the bed ends - {why}"); return false; }
                // A missing bed, a walk past 120, or an occupied bed all go to BotBedFailed, which
                // marks the bed and retries in 1.
                if (spawn.Bed is not var (walkTo, _, walkArea) || bot.Clock - spawn.StartedAt > 120
                    || BotBedOccupied(walkTo))
                { BotBedFailed(bot); BotLog($"SPAWN: that bed will not do (too long a walk, or somebody is in it) - another"); return false; }
                // Arrival means the bed NearBed reports lies within 1.2 (scaled) of the chosen
                // one, so another bed close by does not count.
                if (NearBed() is var (at, _, _) && BotFlat(at, walkTo) < BotV(1.2f))
                { spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Pressing; spawn.PressedAt = bot.Clock;
                  BotLog($"SPAWN: at the bed ({walkArea}) - E"); goto case Belnozo.Core.StoryBot.BotSpawnRun.Phase.Pressing; }
                bot.LastDoing = $"to a bed at {spawn.WantedName} to set the spawn";
                // The walk targets the stand point beside the bed, not the bed itself.
                BotWalk(bot, spawn.Stand, BotV(0.8f), dt, BotV(IsleJumpSnap), false, false);
                return true;
            }
            case Belnozo.Core.StoryBot.BotSpawnRun.Phase.Pressing:
            {
                // BotWatchSpawn can also move ToBed or Pressing to Napping once a nap has begun.
                if (Napping) { spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Napping; return true; }
                // If E has started no nap after 12 clock units, this bed is marked bad and another
                // is sought.
                if (bot.Clock - spawn.PressedAt > 12)
                { BotBedFailed(bot); BotLog("SPAWN: E at the bed started no nap in twelve seconds - another bed"); return false; }
                bot.LastDoing = "E at the bed - the nap";
                BotInteract(bot, Key.E, 1.2);
                return true;
            }
            case Belnozo.Core.StoryBot.BotSpawnRun.Phase.Napping:
                if (Napping) return true;
                // The nap has ended; VerifyingSince starts the 3 and 10 unit grace periods in
                // BotSpawnVerify.
                spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Verifying; spawn.VerifyingSince = bot.Clock;
                return BotSpawnVerify(bot);
            case Belnozo.Core.StoryBot.BotSpawnRun.Phase.Verifying:
                return BotSpawnVerify(bot);
        }
        return false;
    }

    /// <summary>
    /// Marks the bed's floored X and Z as bad, so a bed at (12.7, y, -3.2) becomes (12, -4). Wanted
    /// stays true and the next try comes in 1 clock unit.
    /// </summary>
    private static void BotBedFailed(Belnozo.Core.StoryBot.BotBrain bot)
    {
        var spawn = bot.Spawn;
        if (spawn.Bed is var (at, _, _)) spawn.BadBeds.Add(((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z)));
        spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle; spawn.Wanted = true; spawn.NextTryAt = bot.Clock + 1;
    }

    /// <summary>
    /// Returns true while still waiting on either check, and false once the run has ended in
    /// success or failure.
    /// </summary>
    private bool BotSpawnVerify(Belnozo.Core.StoryBot.BotBrain bot)
    {
        var spawn = bot.Spawn;
        // With no bed recorded there is nothing to check against, so the run returns to Idle.
        if (spawn.Bed is not var (bedAt, _, _)) { spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle; return false; }
        double elapsed = bot.Clock - spawn.VerifyingSince;

        // What the game kept - the player file's spawn against the one there was before the nap.
        bool mine = _spawn is { Kind: "bed" }
            && BotFlat(new Vector3(_spawn.X, 0, _spawn.Z), bedAt) < BotV(5f)
            && !SameSpawn(BotSpawnOf(_spawn), spawn.Before);
        if (!mine)
        {
            // The game's spawn gets 3 clock units after the nap to change before the nap counts as
            // failed.
            if (elapsed < 3) return true;
            spawn.Tries++; spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle;
            // Tries goes up on each failure. After tries 1 and 2 Wanted stays true; the third
            // gives up on this place. Tries is reset only on success.
            spawn.Wanted = spawn.Tries < 3; spawn.NextTryAt = bot.Clock + 10;
            BotLog($"SPAWN NOT SET: the nap ended and the game's spawn is {(_spawn is {} bad ? $"{bad.Kind} at <{bad.X:F0}, {bad.Y:F0}, {bad.Z:F0}>" : "none")}"
                + $" - the captain was woken before the bed took it" + (spawn.Wanted ? "; tried again in ten seconds" : "; given up for this place"));
            return false;
        }

        // What the server kept - distrusted when there is one: its word, or ten seconds of silence.
        if (Online)
        {
            // Online, the check waits up to 10 clock units for the answer StoryBotHeardSpawn
            // stores.
            if (spawn.Answer == null && elapsed < 10) return true;
            if (spawn.Answer is var (outcome, serverAt, line, _))
            {
                if (outcome != "Done")
                {
                    // BotBedFailed sets Wanted, but the line after it overrides that by the try
                    // count.
                    BotBedFailed(bot);
                    spawn.Tries++; spawn.Wanted = spawn.Tries < 3;
                    BotLog($"SPAWN: the server did not take the nap ({outcome}: '{line}') - {(spawn.Wanted ? "another bed" : "given up for this place")}");
                    return false;
                }
                BotLog($"SPAWN KEPT: the server took the nap and put the spawn at <{serverAt.X:F0}, {serverAt.Y:F0}, {serverAt.Z:F0}>"
                    + $" ({BotFlat(serverAt, new Vector3(_spawn.X, _spawn.Y, _spawn.Z)) * 0.5f:F1} m from the game's own) - the spawn it wakes the captain at");
            }
            else BotLog("SPAWN: no word from the server on the nap in ten seconds");
        }

        // LastSetAt and LastSetKey feed SetHereRecently in BotSpawnLook for the next 600 clock
        // units.
        spawn.LastSetAt = bot.Clock; spawn.LastSetPos = _player.Position; spawn.LastSetKey = spawn.WantedKey;
        spawn.Wanted = false; spawn.Tries = 0; spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle;
        return false;
    }

    /// <summary>
    /// Two nulls are equal and a null against a value is not. Otherwise the kinds must match and
    /// every axis must be within 0.01.
    /// </summary>
    private static bool SameSpawn((float x, float y, float z, string kind)? a, (float x, float y, float z, string kind)? b)
        => a is { } av
            ? b is { } bv && av.kind == bv.kind && MathF.Abs(av.x - bv.x) < 0.01f
                && MathF.Abs(av.y - bv.y) < 0.01f && MathF.Abs(av.z - bv.z) < 0.01f
            : b == null;

    /// <summary>The server's verdict on a nap in the log - the spawn it put, or the refusal.</summary>
    private void StoryBotHeardSpawn(SpawnSet answer)
    {
        var bot = _bot;
        // Answers with Seq 0, or with no bot running, are ignored.
        if (bot == null || answer.Seq == 0) return;
        // Stored with the bot's clock for BotSpawnVerify to read; its third field is the server's
        // line.
        bot.Spawn.Answer = (answer.Outcome.ToString(), answer.At, answer.Line, bot.Clock);
        BotLog($"server answer: spawn - {answer.Outcome} ({answer.Kind}) at <{answer.At.X:F0}, {answer.At.Y:F0}, {answer.At.Z:F0}>" + (answer.Line.Length > 0 ? $" '{answer.Line}'" : ""));
        if (answer.Outcome != Belnozo.Online.ItemOutcome.Done)
        {
            // Any outcome but Done is counted as a refusal in the bot's ledger as well as logged.
            bot.Ledger.Refused();
            BotLog($"SERVER REFUSED the nap: {answer.Outcome} '{answer.Line}' - the game let the captain lie down in a bed the server does not know (ServerSpawns.OnSlept: BedNear over the props IT holds)");
        }
    }

    /// <summary>Watched by direct comparison - a set done before this run began (the friend's, the
    /// loader dwelling, anybody's) is known at the start, and only a change after that is said.</summary>
    private void BotWatchSpawn(Belnozo.Core.StoryBot.BotBrain bot)
    {
        var spawn = bot.Spawn;
        var now = BotSpawnOf(_spawn);
        // A nap that begins while walking or pressing moves the phase to Napping, so its end leads
        // on to verification.
        if (Napping && spawn.Now is Belnozo.Core.StoryBot.BotSpawnRun.Phase.ToBed
            or Belnozo.Core.StoryBot.BotSpawnRun.Phase.Pressing)
            spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Napping;
        // The first call only records a baseline; a spawn set before the run is never logged as a
        // change.
        if (!spawn.KnownSet) { spawn.Known = now; spawn.KnownSet = true; return; }
        if (SameSpawn(now, spawn.Known)) return;
        var old = spawn.Known;
        spawn.Known = now;
        // A spawn cleared to null is recorded but not logged.
        if (now is not { } at) return;
        // Names the wanted place when standing in it, otherwise the raw place key, otherwise "the
        // open".
        var where = spawn.HereKey.Length > 0 && spawn.HereKey == spawn.WantedKey && spawn.WantedName.Length > 0
            ? spawn.WantedName : spawn.HereKey.Length > 0 ? spawn.HereKey : "the open";
        var gap = old is { } before
            ? $"{BotFlat(new Vector3(before.x, 0, before.z), new Vector3(at.x, 0, at.z)) * 0.5f:F0} m from the one before ({before.kind})"
            : "none before";
        BotLog($"SPAWN UPDATED at {where} ({at.x:F0}, {at.y:F0}, {at.z:F0}) - {at.kind}"
            + (at.kind == "bed" ? "" : ", the story's own") + $"; {gap}");
    }

    /// <summary>
    /// Records where the player should wake, where it died, and whether it died in a fight.
    /// DiedChecked is reset so the next BotCheckWake reports once, and the spawn errand falls back
    /// to Idle.
    /// </summary>
    private void BotNoteDeathSpawn(Belnozo.Core.StoryBot.BotBrain bot, bool fight)
    {
        var spawn = bot.Spawn;
        var wake = BotWakeAt(bot);
        // With no game spawn, the kind is given as "the world's".
        spawn.DiedSpawn = (wake.X, wake.Y, wake.Z, _spawn?.Kind ?? "the world's");
        spawn.DiedAt = _player.Position; spawn.DiedChecked = false; spawn.DiedInFight = fight;
        spawn.Now = Belnozo.Core.StoryBot.BotSpawnRun.Phase.Idle;
    }

    private void BotCheckWake(Belnozo.Core.StoryBot.BotBrain bot)
    {
        var spawn = bot.Spawn;
        // Runs once per recorded death; the flag is set before logging.
        if (spawn.DiedChecked || spawn.DiedSpawn is not { } name) return;
        spawn.DiedChecked = true;
        var at = _player.Position;
        float away = BotFlat(new Vector3(name.x, 0, name.z), at) * 0.5f;
        // In a fight the measure is distance from the death spot, 12 m at most for "on the spot".
        // Otherwise it is distance from the recorded spawn, with the same 12 m limit.
        if (spawn.DiedInFight)
        {
            // A quest fight restarts on the spot by design - only a distance from where it died is worth saying.
            float moved = BotFlat(spawn.DiedAt, at) * 0.5f;
            BotLog(moved <= 12
                ? $"WOKE on the spot in a scripted fight (by design) at <{at.X:F0}, {at.Y:F0}, {at.Z:F0}>"
                : $"WOKE {moved:F0} m FROM WHERE IT DIED, in a scripted fight, at <{at.X:F0}, {at.Y:F0}, {at.Z:F0}>"
                  + $" - the game's own respawn (the server's spawn, or the quest's pre-trigger spot);"
                  + $" the spawn held is the {name.kind} one at <{name.x:F0}, {name.y:F0}, {name.z:F0}>, {away:F0} m from where it woke");
        }
        else if (away <= 12)
            BotLog($"WOKE AT THE SPAWN: the {name.kind} spawn at <{name.x:F0}, {name.y:F0}, {name.z:F0}>,"
                + $" the captain at <{at.X:F0}, {at.Y:F0}, {at.Z:F0}> - {away:F1} m off");
        else
            BotLog($"WOKE AWAY FROM THE SPAWN: the {name.kind} spawn is at <{name.x:F0}, {name.y:F0}, {name.z:F0}>"
                + $" and the captain woke at <{at.X:F0}, {at.Y:F0}, {at.Z:F0}> - {away:F0} m off");
    }

    /// <summary>
    /// Returns true while the sweep holds the bot this tick.
    /// </summary>
    private bool BotSweepCamp(Belnozo.Core.StoryBot.BotBrain bot, float dt)
    {
        var sweep = bot.Sweep;
        var pay = _payback;
        // Needs an active payback past its Entrance stage, an arena ring, a living player and a
        // found camp site.
        if (pay == null || PaybackArena is not var (ring, wakeRadius) || pay.Stage == PaybackStage.Entrance
            || !_player.IsAlive || CampSite(pay) is not { } site) return false;

        // Only the Camp stage reads the site's standing count; other stages use -2. A standing of
        // 0 ends the sweep.
        var stage = pay.Stage == PaybackStage.Camp ? _pois.Standing(site) : -2;
        if (stage == 0) return false;

        var camp = (ring.X, ring.Z, wakeRadius);
        // The sweep is laid again whenever the stored stage or the ring tuple no longer match.
        if (!(sweep.Laid && sweep.Stage == (int)pay.Stage && sweep.Ring == camp))
            BotSweepLay(bot, sweep, site, ring, pay.Stage, stage);

        var me = _player.Position;
        // Ticks every unvisited stop the player is inside on X and Z. The height tolerance is 3
        // (scaled) for Inside stops and 8 for the rest, so a roof or floor above or below does not
        // count.
        for (int i = 0; i < sweep.Points.Count; i++)
        {
            if (sweep.Done[i]) continue;
            var (at, kind, radius) = sweep.Points[i];
            float dy = MathF.Abs(at.Y - me.Y);
            if (BotFlat(at, me) > radius) continue;
            if (dy > (kind == Belnozo.Core.StoryBot.BotSweep.Kind.Inside ? BotV(3) : BotV(8))) continue;
            sweep.Done[i] = true; sweep.Visited++;
            BotLog($"SWEEP #{sweep.Number}: waypoint {i + 1}/{sweep.Points.Count} ({kind}) visited"
                + $" - {sweep.Visited} of {sweep.Points.Count} done, {sweep.FoesFound} foes found so far;"
                + " the stage says " + BotSweepLeft(stage));
        }

        // A door pass these points were bypassing - marked done (BotWalk through an opening says why).
        if (bot.DoorSkipGoal is { } skipped)
        {
            // The door-skip goal is used once. Inside stops within 4 of it count as done and
            // skipped, not visited.
            bot.DoorSkipGoal = null;
            for (int i = 0; i < sweep.Points.Count; i++)
                if (!sweep.Done[i] && sweep.Points[i].Item2 == Belnozo.Core.StoryBot.BotSweep.Kind.Inside
                    && BotFlat(sweep.Points[i].Item1, skipped) < BotV(4f))
                { sweep.Done[i] = true; sweep.Skipped++;
                  BotLog($"SWEEP #{sweep.Number}: waypoint {i + 1}/{sweep.Points.Count} (Inside) looked into from the mouth - its door was skipped (DOOR-SKIP)"); }
        }

        // Nearest gives -1 once every stop is done.
        int nearest = Belnozo.Core.StoryBot.BotSweep.Nearest(sweep.Points, sweep.Done, me);
        if (nearest < 0)
        {
            // The first all-done tick logs a summary and starts the 30-unit timer.
            if (!sweep.ToLast)
            {
                sweep.ToLast = true; sweep.ToLastSince = bot.Clock;
                var stand = sweep.LastFoe ?? new Vector3(site.SiteX, me.Y, site.SiteZ);
                BotLog($"SWEEP #{sweep.Number} DONE: {sweep.Visited} of {sweep.Points.Count} waypoints visited"
                    + $" ({sweep.Skipped} given up), {sweep.FoesFound} foes found, in {bot.Clock - sweep.BeganAt:F0} s;"
                    + $" the stage still says {BotSweepLeft(stage)} - to "
                    + (sweep.LastFoe == null ? "the ring's middle"
                       : $"where a foe was last seen, {bot.Clock - sweep.LastFoeAt:F0} s ago") + $" <{stand.X:F0}, {stand.Z:F0}>, then again");
            }
            var goHead = sweep.LastFoe ?? new Vector3(site.SiteX, me.Y, site.SiteZ);
            // The Y is snapped to the surface under the target.
            goHead.Y = SurfaceTopAt(goHead.X, goHead.Z, me.Y);
            bot.LastDoing = $"sweep #{sweep.Number} done, to where a foe was last seen";
            // Close probe first (the foe may still be there); the time out resets the sweep so it is
            // not an endless loop either way.
            if (BotWalk(bot, goHead, BotV(4f), dt) || bot.Clock - sweep.ToLastSince > 30) BotSweepLay(bot, sweep, site, ring, pay.Stage, stage);
            return true;
        }

        // A new stop is chosen only when there is none or the current one is done, so the target
        // does not flip as others become nearer.
        if (sweep.Current < 0 || sweep.Done[sweep.Current])
        {
            sweep.Current = nearest; sweep.PointSince = bot.Clock;
            var (at, kind, _) = sweep.Points[nearest];
            BotLog($"SWEEP #{sweep.Number}: to waypoint {nearest + 1}/{sweep.Points.Count} ({kind}) <{at.X:F0}, {at.Z:F0}>, {BotFlat(at, me) * 0.5f:F0} m off");
        }
        else if (bot.Clock - sweep.PointSince > 45)
        {
            BotLog($"SWEEP #{sweep.Number}: waypoint {sweep.Current + 1}/{sweep.Points.Count} ({sweep.Points[sweep.Current].Item2})"
                + $" given up after 45 s - no way there (route {(bot.Route is { Count: > 0 } r ? $"{r.Count} points" : "none")}, the last plan: {bot.LastPlanHow}, stall stage {bot.Stall.Stage})");
            // After 45 on one stop it is given up, counted as skipped, and a new nearest is chosen
            // next tick.
            sweep.Done[sweep.Current] = true; sweep.Skipped++; sweep.Current = -1;
            return true;
        }
        var (goal, why, radius2) = sweep.Points[sweep.Current];
        bot.LastDoing = $"sweeping the camp: waypoint {sweep.Current + 1}/{sweep.Points.Count} ({why}), {sweep.Visited} done";
        // The radius makes the visit count too: a walk that stops short of the point's own radius never
        // ticks it, and the sweep ends with the site half seen.
        BotWalk(bot, goal, radius2 * 0.8f, dt, why == Belnozo.Core.StoryBot.BotSweep.Kind.Inside ? BotV(3f) : float.MaxValue);
        return true;
    }

    /// <summary>Lays the camp's sweep afresh for this stage and ring: a lattice of stops over the
    /// ground inside the ring - under a roof the Inside ones, in the open the Yard ones - and a
    /// round of Outer stops near its edge, walked last.</summary>
    private void BotSweepLay(Belnozo.Core.StoryBot.BotBrain bot, Belnozo.Core.StoryBot.BotSweep sweep, PoiFeature site,
        Vector3 ring, PaybackStage stage, int standing)
    {
        // The arena's own radius is used when there is one, and the site's content reach
        // otherwise.
        float radius = PaybackArena is { } arena ? arena.Radius : site.ContentReach;
        sweep.Points.Clear();
        // The lattice spans 80% of the radius with 9-unit (scaled) spacing; IsWetAt is handed to
        // it, as it also drops wet Outer stops below.
        foreach (var (x, z) in Belnozo.Core.StoryBot.BotSweep.Lattice(ring.X, ring.Z, radius * 0.8f, BotV(9f), IsWetAt))
        {
            float y = SurfaceTopAt(x, z, ring.Y);
            bool roofed = BotRoofed(x, y, z);
            // Roofed stops are Inside with a 2.5 visit radius; open stops are Yard with 6.
            sweep.Points.Add((new Vector3(x, y, z), roofed ? Belnozo.Core.StoryBot.BotSweep.Kind.Inside : Belnozo.Core.StoryBot.BotSweep.Kind.Yard,
                roofed ? BotV(2.5f) : BotV(6f)));
        }
        // Eight Outer stops at 45° steps on 92% of the radius. For example, i = 2 gives π/2, which
        // places the stop at (ring.X, ring.Z + 0.92·radius).
        for (int i = 0; i < 8; i++)
        {
            float angle = i * MathF.Tau / 8f;
            float x = ring.X + MathF.Cos(angle) * radius * 0.92f, z = ring.Z + MathF.Sin(angle) * radius * 0.92f;
            if (IsWetAt(x, z)) continue;
            sweep.Points.Add((new Vector3(x, SurfaceTopAt(x, z, ring.Y), z), Belnozo.Core.StoryBot.BotSweep.Kind.Outer, BotV(8f)));
        }
        sweep.Lay();
        sweep.Stage = (int)stage;
        sweep.Ring = (ring.X, ring.Z, radius);
        // Number counts lays, so each re-lay logs under a new sweep number.
        sweep.Number++;
        sweep.BeganAt = bot.Clock;
        sweep.LeftAtStart = standing;
        BotLog($"SWEEP #{sweep.Number} LAID: {sweep.Points.Count} waypoints over the camp, {radius * 0.5f:F0} m round; the stage says {BotSweepLeft(standing)}");
    }

    /// <summary>
    /// -2 stands for any stage before Camp, -1 for a camp reported asleep, and any other value is a
    /// count of bandits.
    /// </summary>
    private static string BotSweepLeft(int standing)
        => standing == -2 ? "the chief is yet to be beaten"
            : standing == -1 ? "the camp is asleep" : $"{standing} bandits left";
}
