using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    // -------------------------------------------------------- safe-road ambush

    private void AimTheRifleman(JourneyRun run, AmbushRun a, float dt)
    {
        var rider = a.Rifleman;
        if (rider == null || !rider.Scripted || run.Wagon == null) return;
        var target = run.Girl?.Position ?? run.Wagon.Position;
        rider.Halt();
        rider.TurnToward(target, dt);
        // No shot until the rise has held for a moment; the aim lasts through the volley.
        rider.Aiming = (a.Beat > DriveBeat.KateCries
                        || (a.Beat == DriveBeat.Rise && _cutscene is { } cut && cut.Clock - a.BeatAt >= 2.3f))
                       && a.Beat <= DriveBeat.Spasm;
        // Flat distance is doubled before the atan, so the pitch is about half the true elevation:
        // 2 m up at 10 m gives atan2(2, 20) ≈ 0.1 rad. The 0.1 floor keeps the angle defined when
        // the target is directly overhead.
        rider.AimPitch = MathF.Atan2(target.Y - rider.Position.Y,
                                     MathF.Max(0.1f, WolfPack.FlatMetres(target, rider.Position) * 2f));
        // Recoil decays at 3 per second, so a full kick of 1 is gone in about a third of a second
        // and never goes below zero.
        if (rider.FireRecoil > 0f) rider.FireRecoil = MathF.Max(0f, rider.FireRecoil - dt * 3f);
    }

    /// <summary>The cutscene ends and the fight on the road begins: the score starts and the bandits are let loose.</summary>
    private void StartFight(JourneyRun run, AmbushRun a)
    {
        _cutscene?.Close();
        _music.Hushed = false;
        _storyTimeScale = 1f;
        a.TimeScale = 1f;
        // A default (zero) vector means "not yet recorded"; the first stop is kept, so a later
        // StartFight does not move the restart anchor.
        if (a.Stop == default && run.Car != null) { a.Stop = run.Car.Position; a.StopFacing = run.Car.Facing; }
        if (a.WagonAt == default && run.Wagon != null)
        { a.WagonAt = run.Wagon.Position; a.WagonFacing = run.Wagon.Facing; }
        // The captain is taken off the vehicle before the quest and score start, but only once per
        // ambush.
        if (!a.Jumped && _vehicles.Riding != null) JumpDown(run, a);
        if (_quests.Next?.Id == "survive_the_ambush") _quests.Give();
        _quests.Target = null;
        if (!a.Scored)
        {
            var heard = Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3");
            // Scored is true only if the file exists and PlayScore succeeds; without the file the
            // fight runs on the fight clock alone.
            a.Scored = File.Exists(heard)
                       && _music.PlayScore(heard, TimeSpan.Zero, fadeInSeconds: 0.4f, gain: 1.6f, loop: false);
        }
        IntroTuning.Load(Paths.ContentRoot); // so a settings edit is heard without restarting
        // When no score is playing, the fight is reckoned to start 12 s into the song, the same
        // offset SongClock falls back to.
        a.FightSongStart = a.Scored && _music.ScorePosition is { } p ? (float)p.TotalSeconds : 12f;
        if (a.StartAt == default) a.StartAt = _player.Position;
        // The rifleman is appended with the null-forgiving operator; OfType<Mob>() drops him if he
        // is null, so a missing rifleman does not throw here.
        foreach (var m in a.Runners.Append(a.Rifleman!).OfType<Mob>())
        {
            if (!m.IsAlive) continue;
            m.Scripted = false;
            m.Aiming = false;
            m.Animation.Stop();
            m.Alert();
            // The Contains check keeps a mob from being listed twice when StartFight runs again on
            // the same ambush.
            if (!a.Bandits.Contains(m)) a.Bandits.Add(m);
        }
        a.Arrivals = 0;
        a.LastArrivalAt = float.NegativeInfinity;
        a.FightClock = 0f;
        RecordTheAmbush(a);
        // The kit is captured after the jump down and the quest hand-off, so a restart returns
        // exactly what he held when the fight opened.
        a.Kit = CaptainsKit.Take(_player); // what the captain carries now, handed back on a restart
        run.Enter(JourneyStage.Fight);
        Console.WriteLine($"Quest: SURVIVE THE AMBUSH - {a.Bandits.Count} on the field, held at 6 to the song's end.");
    }

    /// <summary>
    /// Rage is held only while the fight is live, no death is running and the player lives; in
    /// every other state a rage tied to this ambush is released. The 3600 s length just keeps it
    /// alive until then.
    /// </summary>
    private void KeepTheRage(JourneyRun run)
    {
        var a = run.Ambush;
        if (a == null) return;
        if (run.Stage == JourneyStage.Fight && a.Dying < 0f && _player.IsAlive)
        {
            if (!_player.EnragedBy(a)) _player.AddStatus(StatusKind.Enraged, 1f, 3600f, a);
        }
        else if (_player.EnragedBy(a))
            _player.ReleaseStatuses(a);
    }

    /// <summary>Keep where the road was stopped and who was reported, for the save.</summary>
    private void RecordTheAmbush(AmbushRun a) => _savedAmbush = new SavedAmbush
    {
        X = a.Stop.X, Y = a.Stop.Y, Z = a.Stop.Z, Facing = a.StopFacing,
        WagonX = a.WagonAt.X, WagonY = a.WagonAt.Y, WagonZ = a.WagonAt.Z, WagonFacing = a.WagonFacing,
        FatherDown = a.FatherDown, FatherX = a.FatherAt.X, FatherY = a.FatherAt.Y, FatherZ = a.FatherAt.Z,
        WrenTaken = a.WrenTaken,
        ReportedX = a.Reported?.Item1 ?? 0, ReportedZ = a.Reported?.Item2 ?? 0, ReportedName = a.Reported?.Item3 ?? ""
    };

    /// <summary>The music's place and total length, falling back to the fight clock when it has stopped.</summary>
    private (float Song, float Duration) SongClock(AmbushRun a)
    {
        // A length of 1 s or less is treated as unknown, so a zero or partial reading never
        // becomes the song's duration.
        if (_music.ScoreActive && _music.ScorePosition is { } p && _music.ScoreLength is { } length && length.TotalSeconds > 1)
        {
            a.SongLength = (float)length.TotalSeconds;
            return ((float)p.TotalSeconds, a.SongLength);
        }
        // The last known length is reused once the music stops, so a fade after a death keeps the
        // same end point.
        if (a.SongLength <= 0f) a.SongLength = SongSecondsFallback;
        // Fallback position: fight clock plus the song start, e.g. 30 s of fighting from a 12 s
        // start reads as 42 s into the song.
        return (a.FightClock + (a.FightSongStart >= 0 ? a.FightSongStart : 12f), a.SongLength);
    }

    /// <summary>Runs the escorted fight each frame: keeps the land quiet, reads whether the captain stands the song out, finishes it.</summary>
    private void TickFight(JourneyRun run, float dt)
    {
        var a = run.Ambush;
        if (a == null)
        {
            // Died after the cue — its revival will lay the battle out again.
            if (!_layAmbushPending) return;
            // A fresh ambush starts with the kit the captain holds now, since the old run and its
            // kit are gone.
            a = (run.Ambush = new AmbushRun { Kit = CaptainsKit.Take(_player) });
        }
        if (_layAmbushPending)
        {
            // Laying out the field may take several frames; until it succeeds nothing else in the
            // fight runs.
            if (!LayTheAmbushAgain(run, a)) return;
            _layAmbushPending = false;
            BeginTheFightAgain(run, a);
        }
        // A death takes over the whole frame: no arrivals, no clock advance and no survival check
        // while dying.
        if (a.Dying >= 0 || !_player.IsAlive) { TickAmbushDeath(run, a, dt); return; }
        if (a.Reviving >= 0)
        {
            a.Reviving += dt;
            if (a.Reviving >= IntroTuning.Current.RestartFadeSeconds) a.Reviving = -1f;
        }
        // The fight clock advances only while the captain is alive, so arrival and squad timing
        // pause during a death.
        a.FightClock += dt;
        KeepTheBodies(run, a);
        // Whether the captain has struck one of the squad.
        if (a.Squad.Any(b => b.LastAttacker == _player)) a.SquadStruck = true;
        // Bandits that died or were removed from the world are pruned before the on-field count,
        // so they do not block new arrivals.
        a.Bandits.RemoveAll(b => !b.IsAlive || !_entities.Mobs.Contains(b));
        a.Squad.RemoveAll(b => !b.IsAlive || !_entities.Mobs.Contains(b));
        var (song, duration) = SongClock(a);
        // The opening four bandits are stood on the first live frame after a restart, not inside
        // RestartTheFight.
        if (a.OpeningPending) { a.OpeningPending = false; StandTheField(a, 4); }

        // Bandits keep arriving until the song is survived.
        if (!Ambush.Survived(song, duration)
            && Ambush.ArrivalDue(OnTheField(a), a.FightClock, a.LastArrivalAt))
            SendArrival(a);

        if (!a.FatherDown)
        {
            // Past half the song a squad comes for the father.
            if (!a.ShooterSent && duration > 0f && song >= duration * 0.52f
                && Ambush.SquadDue(a.Squads, a.Squad.Count, a.FightClock, a.SquadAt))
                SendTheSquad(run, a);
            FatherFights(run, a, dt);
            RunTheSquad(run, a, dt);
            if (!a.FatherDown && !a.ShooterSent && run.Father is { } f)
            {
                // The shooter is sent early if the captain guards his father, otherwise from 0.7
                // of the song (140 s of 200) at the latest.
                if (Ambush.Guarding(a.SquadStruck, WolfPack.FlatMetres(_player.Position, f.Feet),
                                    a.Squad.Count)
                    || (duration > 0f && song >= duration * 0.7f))
                    SendTheShooter(run, a); }
            AimTheShooter(run, a, dt);
        }
        else
            ReleaseTheSquad(a, dt);

        // Wild spawns are suppressed every frame, and only the mobs listed here are spared by
        // KeepTheLandQuiet.
        _entities.SuppressWildSpawns = true;
        var yourMobs = new List<Mob>(a.Bandits);
        yourMobs.AddRange(a.Squad);
        if (a.Shooter is { } sh) yourMobs.Add(sh);
        if (run.Girl is { } gi) yourMobs.Add(gi);
        if (run.Father is { } fa) yourMobs.Add(fa);
        KeepTheLandQuiet(run, dt, yourMobs);

        // Survival is checked last, after this frame's arrivals and squad moves, so it sees the
        // same song time they used.
        if (Ambush.Survived(song, duration)) SurviveTheAmbush(run, a);
    }

    /// <summary>Bandits standing on the captain's road — who has come after him so far.</summary>
    private int OnTheField(AmbushRun a) =>
        a.Bandits.Count + a.Squad.Count
        + (a.Shooter is { } sh && sh.IsAlive && !a.Bandits.Contains(sh)
           && _entities.Mobs.Contains(sh) ? 1 : 0);

    /// <summary>The song runs out with the captain standing: the bandits break and run.</summary>
    private void SurviveTheAmbush(JourneyRun run, AmbushRun a)
    {
        // Distinct guards against a mob listed in both Bandits and Squad being told to run twice.
        foreach (var m in a.Bandits.Concat(a.Squad)
                     .Where(b => b.IsAlive && _entities.Mobs.Contains(b)).Distinct())
        {
            m.Scripted = true;
            m.BreakAndRun();
            a.Fled.Add(m);
        }
        a.Bandits.Clear();
        a.Squad.Clear();
        a.FledSeconds = 0f;
        if (a.Fled.Count > 0) Told("THE BANDITS BREAK AND RUN");
        Console.WriteLine($"Quest: the song is out and the captain still stands - {a.Fled.Count} bandit{(a.Fled.Count == 1 ? "" : "s")} break and run.");
        // The nearest of the fleeing bandits drops the helm.
        if (!a.HelmDropped)
        {
            // The helm goes to the fleeing bandit nearest the captain (the name "far"
            // notwithstanding); with nobody fleeing, no helm drops.
            var far = a.Fled.OrderBy(b => WolfPack.FlatMetres(b.Feet, _player.Position)).FirstOrDefault();
            if (far != null) DropTheHelm(a, far.Feet);
        }
        FinishTheAmbush(run, a);
    }
    private void DropTheHelm(AmbushRun a, Vector3 at)
    {
        if (a.HelmDropped) return;
        // The flag is set before the item lookup, so a missing "bandit_helm" item is never
        // retried.
        a.HelmDropped = true;
        var helm = _items.Find("bandit_helm");
        if (helm == null) return;
        _entities.DropAt(helm.Clone(), at);
        Console.WriteLine($"Quest: the last of the bandits drops the {helm.Name}.");
    }

    /// <summary>The song's out and the captain still stands - the bandits break and run off the road (they are not hunted).</summary>
    private void RunThemOff(AmbushRun a, float dt)
    {
        if (a.Fled.Count == 0) return;
        a.FledSeconds += dt;
        // The list is iterated as a copy because bandits are removed from Fled inside the loop.
        foreach (var m in a.Fled.ToList())
        {
            if (!m.IsAlive || !_entities.Mobs.Contains(m)) { a.Fled.Remove(m); continue; }
            // A fleeing bandit is dismissed at 30 m, or at the latest 9 s after the rout began.
            if (WolfPack.FlatMetres(m.Feet, _player.Position) >= 30f || a.FledSeconds >= 9f)
            { _entities.Dismiss(m); a.Fled.Remove(m); continue; }
            var away = WrenScene.Flat(m.Feet - _player.Position);
            // If a bandit stands exactly on the captain there is no away direction, so +X is used
            // to keep the target from being his own feet.
            if (away.LengthSquared() < 0.0001f) away = Vector3.UnitX;
            m.SprintBlend = 1f;
            m.Stalk(_world, m.Feet + away * V(20f), V(5.2f), dt);
        }
    }

    /// <summary>Start a squad: a new band of bandits breaks out of the grass between the captain and his father.</summary>
    private void SendTheSquad(JourneyRun run, AmbushRun a)
    {
        if (run.Father is not { IsAlive: true } father) return;
        var bearing = Ambush.SquadBearing(father.Feet, _player.Position);
        var places = Ambush.WavePlaces(father.Feet, bearing, 3,
                                       (x, z, y) => SurfaceTopAt(x, z, y), IsWetAt,
                                       (x, z) => _world.IsLoaded((int)MathF.Floor(x), (int)MathF.Floor(father.Feet.Y), (int)MathF.Floor(z)),
                                       _ambushRandom, 13f, 17f);
        // The squad is counted and timed even when no places are found, so a failed wave still
        // waits out its spacing before the next.
        a.Squads += 1;
        a.SquadAt = a.FightClock; // when they came — released to the song's pace below
        if (places == null) return;
        foreach (var p in places)
        {
            var m = SpawnBandit("blacksmith_2", p, false);
            if (m == null) continue;
            m.Scripted = true;
            a.Squad.Add(m);
            a.SquadRest[m] = 0f; // they swing at Bram only once they get near him — not as they break out
        }
        var voiced = a.Squad.FirstOrDefault();
        if (voiced != null) Belnozo.Audio.Sfx.PlayAt(voiced.Kind.Voice, voiced.Position, 1f, 1f);
        Console.WriteLine($"Quest: a squad of {a.Squad.Count} breaks out of the grass behind Bram (squad {a.Squads}).");
    }

    /// <summary>Each of his squad comes at Bram and swings — three hits and he is down.</summary>
    private void RunTheSquad(JourneyRun run, AmbushRun a, float dt)
    {
        if (run.Father is not { IsAlive: true } father || a.FatherDown) return;
        foreach (var m in a.Squad.ToList())
        {
            if (!m.IsAlive || !m.Scripted) continue;
            float rest = (a.SquadRest.GetValueOrDefault(m)) - dt;
            a.SquadRest[m] = rest;
            if (m.SwingingScripted)
            {
                m.Halt();
                m.TurnToward(father.Position, dt);
                if (!m.SwingScripted(dt)) continue;
                // Compares flat distance with 1.4 squared (1.96 m), a wider reach than the 1.4 m
                // approach stop below, so a swing that starts in range still lands.
                if (WolfPack.FlatMetres(m.Feet, father.Feet) <= 1.4f * 1.4f)
                {
                    a.SquadRest[m] = 0.5f; // pause before the next — they take turns until he is down
                    BlowOnTheFather(run, a, m);
                    // The return leaves the rest of the squad unprocessed this frame;
                    // ReleaseTheSquad takes them from the next frame on.
                    if (a.FatherDown) return; // he went down — stop, whoever had not swung yet
                }
                continue;
            }
            if (WolfPack.FlatMetres(m.Feet, father.Feet) > 1.4f)
            { m.SprintBlend = 1f; m.Stalk(_world, father.Feet, V(5.2f), dt); }
            else
            {
                m.SprintBlend = 0f; m.Halt();
                m.TurnToward(father.Position, dt);
                if (rest <= 0f) m.BeginScriptedSwing(); // start the blow — the hit lands at the swing's point
            }
        }
    }
    private void BlowOnTheFather(JourneyRun run, AmbushRun a, Mob by)
    {
        if (run.Father is not { } father) return;
        a.FatherBlows += 1;
        var at = father.Position + Vector3.UnitY * V(0.35f);
        Belnozo.Audio.Sfx.PlayAt("hit_flesh", at, 1f, 1f);
        Belnozo.Audio.Sfx.PlayAt(father.Kind.Hurt, at, 0.9f, 1f);
        _entities.SpawnSmoke(at, WrenScene.Flat(at - by.Position) + Vector3.UnitY * 0.2f, 0.35f, new Vector3(0.55f, 0.05f, 0.05f), 3);
        // Three blows from any squad members in total bring Bram down.
        if (a.FatherBlows >= 3) FatherFalls(run, a, cutDown: true, shotSeen: false);
    }
    /// <summary>After a short hold the squad is let go and turns on the captain with the other bandits.</summary>
    private void ReleaseTheSquad(AmbushRun a, float dt)
    {
        if (a.Squad.Count == 0) return;
        foreach (var m in a.Squad) if (m.IsAlive) m.Halt();
        // A positive delay counts down with every mob held in place, and release happens on the
        // frame it reaches zero or below.
        if (a.SquadReleaseIn > 0f) { a.SquadReleaseIn -= dt; if (a.SquadReleaseIn > 0f) return; }
        foreach (var m in a.Squad)
            if (m.IsAlive)
            { m.Scripted = false; m.SprintBlend = 0f; m.Alert();
              if (!a.Bandits.Contains(m)) a.Bandits.Add(m); }
        a.Squad.Clear();
        a.SquadRest.Clear();
        a.SquadReleaseIn = -1f;
    }

    /// <summary>His daughter Lily wakes behind him, holding a gun, and shoots him in the back.</summary>
    private void SendTheShooter(JourneyRun run, AmbushRun a)
    {
        // Marked sent before any checks, so a failed placement never causes a second attempt; it
        // falls back to FatherFalls instead.
        a.ShooterSent = true;
        if (run.Father is not { IsAlive: true } father) return;
        var chest = father.Feet + Vector3.UnitY * V(1.1f);
        var bearing = Ambush.SquadBearing(father.Feet, _player.Position);
        var kind = _entities.ResolveNamed("settler");
        Vector3? at = null;
        // somewhere behind him to the side, with a clear line to his chest
        foreach (var side in new float[] { 0f, 0.45f, -0.45f, 0.9f, -0.9f, 1.35f, -1.35f }) // first, where there is room
        {
            foreach (var dist in new float[] { 13f, 16f })
            {
                float ang = bearing + side;
                var p = father.Feet + new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang)) * V(dist);
                if (!_world.IsLoaded((int)MathF.Floor(p.X), (int)MathF.Floor(father.Feet.Y), (int)MathF.Floor(p.Z))) continue;
                if (IsWetAt(p.X, p.Z)) continue;
                p.Y = SurfaceTopAt(p.X, p.Z, father.Feet.Y);
                if (kind != null && !StoryFooting.StandsClear(_world, p, (float)kind.Width, (float)kind.Height)) continue;
                if (!WolfPack.ClearLine(p + Vector3.UnitY * V(1.3f), chest, IsCameraBlocked, V(0.2f))) continue; // stone between them
                at = p;
                break;
            }
            if (at != null) break;
        }
        Mob? lily;
        if (at is { } ok && (lily = SpawnBandit("settler", ok, rifle: true)) is not null)
        {
            lily.Scripted = true;
            lily.Facing = MathF.Atan2(father.Feet.Z - ok.Z, father.Feet.X - ok.X);
            if (AnimationLibrary.TryGet("grass-rise") is { } wake) lily.Animation.Start(wake);
            Belnozo.Audio.Sfx.PlayAt(lily.Kind.Voice, lily.Position, 1f, 1f);
            a.Shooter = lily;
            a.ShooterAim = 0f;
            a.SquadReleaseIn = 0f;
            // Zero delay releases the squad on this same call.
            ReleaseTheSquad(a, 0f); // the wake-up scene takes over — the band steps clear
            Console.WriteLine($"Quest: a shooter rises out of the grass {WolfPack.FlatMetres(ok, father.Feet):F0} m from Bram - {(a.SquadStruck ? "the captain struck the squad" : WolfPack.FlatMetres(_player.Position, father.Feet) <= 4.5f ? "the captain stood by him" : "his latest")}.");
        }
        else FatherFalls(run, a, false, false); // nothing could be laid — fall clean
    }

    /// <summary>The daughter takes aim before she fires — Bram goes down to her bullet.</summary>
    private void AimTheShooter(JourneyRun run, AmbushRun a, float dt)
    {
        var shooter = a.Shooter;
        if (shooter == null || a.ShooterAim < 0f) return;
        if (!shooter.IsAlive || !_entities.Mobs.Contains(shooter) || run.Father is not { IsAlive: true } father || a.FatherDown)
        { a.ShooterAim = -1f; if (!a.FatherDown) FatherFalls(run, a, false, false); LetTheShooterGo(a, shooter); return; }
        a.ShooterAim += dt;
        var chest = father.Feet + Vector3.UnitY * V(1.1f);
        shooter.Halt();
        shooter.TurnToward(chest, dt);
        // Aiming shows from 0.81 s (0.9 squared) and the shot fires at 1.8 s.
        shooter.Aiming = a.ShooterAim >= 0.9f * 0.9f;
        shooter.AimPitch = MathF.Atan2(chest.Y - shooter.Position.Y, MathF.Max(0.1f, WolfPack.FlatMetres(chest, shooter.Position) * 2f));
        if (a.ShooterAim < 1.8f) return;
        var aim = WrenScene.Flat(chest - shooter.Position);
        // Fallback muzzle when there is no renderer to place it.
        var muzzle = _scene?.RangedMuzzleWorld(shooter) ?? shooter.Position + aim * V(0.7f) + Vector3.UnitY * V(0.25f);
        shooter.FireRecoil = 1f;
        Belnozo.Audio.Sfx.PlayAt("musket_fire", muzzle, 1f, 1f);
        _entities.SpawnSmoke(muzzle, aim + Vector3.UnitY * 0.2f, 1f,
                             new Vector3(DazeMuffleShare, DazeMuffleShare, 0.82f), 6);
        _scene?.ExtraGlows.Add((muzzle, V(0.6f), new Vector4(1f, 0.8f, 0.4f, 0.9f)));
        _entities.SpawnSmoke(chest, aim + Vector3.UnitY * 0.2f, 0.4f, new Vector3(0.55f, 0.05f, 0.05f), 5);
        a.ShooterAim = -1f;
        FatherFalls(run, a, false, true);
        LetTheShooterGo(a, shooter);
    }

    private static void LetTheShooterGo(AmbushRun a, Mob shooter)
    {
        if (!shooter.IsAlive) return;
        shooter.Scripted = false;
        shooter.Aiming = false;
        shooter.Alert();
        if (!a.Bandits.Contains(shooter)) a.Bandits.Add(shooter);
    }

    /// <summary>The captain is down: the score fades after a hold, then the fight starts again.</summary>
    private void TickAmbushDeath(JourneyRun run, AmbushRun a, float dt)
    {
        if (a.Dying < 0f)
        {
            a.Dying = 0f;
            a.Reviving = -1f;
            a.Deaths++;
            Console.WriteLine($"Quest: the captain fell in the ambush (death {a.Deaths}) - the fight starts again.");
        }
        a.Dying += dt;
        var t = IntroTuning.Current;
        // The score fades only after the hold, and only while it is still audible, so the fade is
        // not started again every frame.
        if (a.Dying >= t.DeathHoldSeconds && a.Scored && _music.ScoreVolume > 0f)
            _music.FadeScore(0f, t.DeathFadeSeconds);
        if (Ambush.RestartDue(a.Dying, t))
        {
            RestartTheFight(run, a);
            return;
        }
    }

    /// <summary>Whether a death now belongs to the ambush: a fight on a stopped road.</summary>
    private bool AmbushTakesTheDeath =>
        _journey is { Stage: JourneyStage.Fight, Ambush: { } ambush } && ambush.Stop != default;

    /// <summary>Lay the captain back on the road: the battle opens again — song back to where the fight began, the shooter
    /// gone, the field laid out afresh.</summary>
    private void RestartTheFight(JourneyRun run, AmbushRun a)
    {
        a.Dying = -1f;
        a.Reviving = 0f;
        // The captain is ejected before respawning so he does not come back seated in a vehicle.
        _vehicles.Eject(_player, false);
        var back = a.StartAt != default
            ? a.StartAt
            : (AmbushRespawnAnchor() ?? a.Stop);
        _player.Respawn(back + Vector3.UnitY * 0.05f);
        StandTheKitBack("the road ambush", a.Kit);     // and the blade in his hand again
        // Mobs are cleared and the girl and father dropped; KeepTheBodies then brings back what
        // the road needs.
        _entities.ClearMobs();
        run.Girl = null;
        run.Father = null;
        a.Bandits.Clear();
        a.Squad.Clear();
        a.SquadRest.Clear();
        a.Squads = 0;
        a.SquadAt = float.NegativeInfinity;
        a.SquadReleaseIn = -1f;
        a.FatherDown = false;
        a.FatherBlows = 0;
        a.FatherShootIn = 1.5f;
        a.Shooter = null;
        a.ShooterSent = false;
        a.ShooterAim = -1f;
        a.SquadStruck = false;
        a.HelmDropped = false;
        a.Arrivals = 0;
        a.LastArrivalAt = float.NegativeInfinity;
        // The opening bandits are placed on the next tick, after the respawn and the clear.
        a.OpeningPending = true;
        a.FightClock = 0f;
        KeepTheBodies(run, a);
        TakeUpBlade();
        _player.DrawWeapon(); // may have drawn a farming tool while the death ran
        var forward = AmbushPlace(run).Item2;
        _facingYaw = _player.Facing = MathF.Atan2(forward.Z, forward.X);
        if (a.Scored)
        {
            // The song goes back to where this fight began, not to its start.
            if (_music.ScoreActive) _music.SeekScore(TimeSpan.FromSeconds(a.FightSongStart));
            else
            {
                var heard = Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3");
                a.Scored = File.Exists(heard)
                           && _music.PlayScore(heard, TimeSpan.FromSeconds(a.FightSongStart), fadeInSeconds: 0f, gain: 1.6f, loop: false);
            }
            _music.FadeScore(1f, IntroTuning.Current.RestartFadeSeconds);
        }
        RecordTheAmbush(a);
        Console.WriteLine($"Quest: the ambush starts again - the song back at {a.FightSongStart:F1} s.");
    }
}
