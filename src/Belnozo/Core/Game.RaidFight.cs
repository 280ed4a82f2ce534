/*
 * Scripts a village raid cutscene and its handover to a live fight. StageForTheBirds lines the
 * bandits up outside each way into the village. LeapAndSmash and RaidSongShot both read one rising
 * clock `t`: the first moves a leaping brute through run-up, leap, swing and smash on a guard, and
 * the second picks the camera pose for each time bracket. Everything they share sits on the
 * `RaidRun`: the flags `RunUpSet`, `Leapt`, `Swung` and `SmashLanded` make each phase fire once
 * however often the methods are called, `Shot`/`ShotFor` cache one camera shot per beat, and the
 * `Downed` and `Bound` dictionaries hold per-mob timers and walk targets. BeginTheRaidFight closes
 * the cutscene and frees the cast to fight.
 */
using System;

using System.Buffers;



using System.IO.Compression;

using System.Collections.Concurrent;

using System.Collections.Generic;


using System.Linq;


using System.Net.Http;

using System.Numerics;


using System.Text.Json;

using System.Text.Json.Serialization;



using Belnozo.Audio;

using Belnozo.Entities;


using Belnozo.Items;


using Belnozo.World;
using Silk.NET.Input;

using Silk.NET.OpenGL;

using Silk.NET.Windowing;

using Silk.NET.Maths;


using Belnozo.Core.Intro;
using Belnozo.Animation;

using Key = Silk.NET.Input.Key;

using MouseButton = Silk.NET.Input.MouseButton;

namespace Belnozo.Core
{
    public sealed partial class Game : IDisposable
    {
        /// <summary>
        /// Side `i` is paired with `run.Ways[i]`, and the loop stops at whichever runs out first.
        /// Living mobs are placed in rows that march outward from `run.Middle` along that way.
        /// </summary>
        private void StageForTheBirds(RaidRun run)
        {
            var sides = new List<Mob>[]
            {
                run.MainSide, run.FirstSide, run.SecondSide
            };
            for (var way = 0; way < run.Ways.Count && way < sides.Length; way++)
            {
                // If a way sits on the middle there is no direction to line up along, so that way
                // is skipped and its mobs stay where they are.
                var ahead = WrenScene.Flat(run.Ways[way].At - run.Middle);
                if (ahead.LengthSquared() < 0.0001f)
                {
                    continue;
                }
                // This is `ahead` turned a quarter turn in the ground plane, (x, z) → (−z, x), and
                // it carries the sideways scatter.
                var across = new Vector3(-ahead.Z, 0f, ahead.X);
                // The first row stands at most `Game.ScourMetres` out on the main way and 28 m out
                // on the others, and never beyond the gate itself: a side gate 20 m from the
                // middle gives a depth of 20.
                var depth = MathF.Min(way == 0 ? Game.ScourMetres : 28f,
                    WolfPack.FlatMetres(run.Ways[way].At, run.Middle));
                // Integer division with a floor of 1. On the side ways 9 / 3 gives 3 mobs per row.
                var perRow = Math.Max(1, (way == 0 ? Game.UndergroundFramesToGate : 9) / 3);
                var bandits = sides[way].Where(b => b.IsAlive).ToList();
                for (var i = 0; i < bandits.Count; i++)
                {
                    // With 3 per row, bandit 7 goes in row 2 and stands 6 m deeper than row 0.
                    var row = i / perRow;
                    var leaps = ReferenceEquals(bandits[i], run.Leaper);
                    // The leaper gets a fixed step of −1 and no scatter, so its spot is
                    // predictable. Everyone else is pushed randomly within ±`IntroFunnelBoost`
                    // along the way and ±5.85 (4.5 × 1.3) across it.
                    var aside = leaps ? -1f : (_raidRandom.NextSingle() * 2f - 1f) * IntroFunnelBoost;
                    var jitter = leaps ? 0f : (_raidRandom.NextSingle() * 2f - 1f) * 4.5f * 1.3f;
                    var at = run.Middle + ahead * V(depth + row * 3f + aside)
                        + across * V(jitter);
                    // The height comes from the surface first. `RaidGround` may then pick a spot
                    // within 3, falling back to `at` when it finds none, and the feet are lifted
                    // 0.05 before placing.
                    at.Y = SurfaceTopAt(at.X, at.Z, run.Middle.Y);
                    bandits[i].PlaceFeet(
                        SettleFeet(RaidGround(run, at, 3f) ?? at, bandits[i].Kind)
                        + Vector3.UnitY * 0.05f);
                    // `atan2(−z, −x)` faces along −`ahead`, back toward the middle.
                    bandits[i].Facing = MathF.Atan2(-ahead.Z, -ahead.X);
                }
            }

            // These counts come straight from the lists, so dead mobs are included.
            Console.WriteLine(
                $"Quest: the waves staged for the birds - {run.MainSide.Count} at the line, " +
                $"{run.FirstSide.Count + run.SecondSide.Count} off the sides.");
        }
        /// <summary>
        /// With no living mob, `MinBy` on a reference type yields null despite the `!`, which is
        /// why callers still test the result for null.
        /// </summary>
        private static Mob NearestOf(IEnumerable<Mob> mobs, Vector3 to)
        {
            return mobs.Where(m => m.IsAlive)
                .MinBy(m => Vector3.DistanceSquared(m.Feet, to))!;
        }
        /// <summary>
        /// Four phases are keyed to `t`: the run-up at 19 s, the leap at 19.2 s, the swing
        /// `WindupDuration` before `SkippedSettleSeconds`, and the smash at `SkippedSettleSeconds`.
        /// Each phase sets a flag on `run`, so repeated calls move forward rather than repeating.
        /// </summary>
        private void LeapAndSmash(RaidRun run, float t, float dt)
        {
            var leaper = run.Leaper;
            if (leaper is null || !leaper.IsAlive)
            {
                return;
            }
            // If no living guard exists yet, `RunUpSet` stays false and the run-up is tried again
            // on the next call.
            if (!run.RunUpSet && t >= 19f)
            {
                var guard = NearestOf(run.Guards, leaper.Feet);
                if (guard is not null)
                {
                    run.RunUpSet = true;
                    run.Smashed = guard;
                    // The leaper is set 5.5 out from the guard on the side facing the main gate.
                    // If the guard stands exactly at the gate, `run.Look` stands in for that
                    // direction.
                    var outside = WrenScene.Flat(run.Ways[0].At - guard.Feet);
                    if (outside.LengthSquared() < 0.0001f)
                    {
                        outside = run.Look;
                    }
                    var ready = guard.Feet + outside * V(5.5f);
                    ready.Y = SurfaceTopAt(ready.X, ready.Z, guard.Feet.Y);
                    leaper.PlaceFeet(
                        SettleFeet(RaidGround(run, ready, 2.5f) ?? ready, leaper.Kind)
                        + Vector3.UnitY * 0.05f);
                    // The direction is measured again from where the leaper actually settled. The
                    // leaper faces the guard and the guard faces back, because the two `atan2`
                    // calls take opposite signs.
                    outside = WrenScene.Flat(leaper.Feet - guard.Feet);
                    leaper.Facing = MathF.Atan2(-outside.Z, -outside.X);
                    guard.Halt();
                    guard.SprintBlend = 0f;
                    guard.Facing = MathF.Atan2(outside.Z, outside.X);
                    // This eye is chosen once, here, and RaidSongShot's last shot uses it.
                    run.GroundEye = LeapEye(run, guard, leaper, outside);
                    Console.WriteLine(
                        $"Quest: the run-up at {t:F2} s - the brute {WolfPack.FlatMetres(leaper.Feet, guard.Feet):F1} m from his guard, out toward the gate.");
                }
            }
            if (run.RunUpSet && !run.Leapt)
            {
                var guard = run.Smashed;
                if (guard is not null && guard.IsAlive)
                {
                    guard.Halt();
                    guard.TurnToward(leaper.Position, dt, 8f);
                    // The speed is the gap left to a 4.5 m standoff divided by the time left
                    // before 19.2 s, clamped to 1–7. At t = 19.0 with a gap of 2, that is 2 / 0.2
                    // = 10, which clamps to 7.
                    var left = 19.2f - t;
                    var gap = WolfPack.FlatMetres(leaper.Feet, guard.Feet) - 4.5f;
                    if (left > 0.02f && gap > 0.1f)
                    {
                        leaper.SprintBlend = 1f;
                        leaper.Stalk(_world, guard.Feet,
                            V(Math.Clamp(gap / left, 1f, 7f)), dt);
                    }
                    else
                    {
                        // Once out of time or inside the standoff, the leaper stops and only turns
                        // toward the guard.
                        leaper.Halt();
                        leaper.TurnToward(guard.Position, dt, 10f);
                    }
                }
            }
            if (!run.Leapt && t >= 19.2f)
            {
                var guard = run.Smashed;
                if (guard is not null && guard.IsAlive)
                {
                    run.Leapt = true;
                    var eastward = WrenScene.Flat(guard.Feet - leaper.Feet);
                    run.LeapHeading = eastward;
                    leaper.SprintBlend = 0f;
                    // The flight lasts until `SkippedSettleSeconds`, with a floor of 0.2 s, so the
                    // landing lands on the smash moment.
                    leaper.LeapToward(
                        guard.Feet - eastward * V(0f),
                        MathF.Max(0.2f, SkippedSettleSeconds - t));
                    Sfx.PlayAt(leaper.Kind.Voice, leaper.Position, 1f, 1f);
                    Console.WriteLine(
                        $"Quest: the leap at {t:F2} s - {WolfPack.FlatMetres(leaper.Feet, guard.Feet):F1} m at a guard.");
                }
            }
            // The swing starts one windup length before landing, so the blow's windup ends on
            // impact.
            if (run.Leapt && !run.Swung
                && t >= SkippedSettleSeconds - leaper.WindupDuration)
            {
                run.Swung = true;
                leaper.BeginScriptedSwing();
            }
            if (run.Swung)
            {
                leaper.SwingScripted(dt);
            }
            // After landing, the leaper slides on along `LeapHeading`, slowing linearly over 0.6
            // s: at 0.3 s, `slow` is 0.5 and the speed is 2. The early return keeps the smash
            // below from running again.
            if (run.SmashLanded)
            {
                var seconds = t - SkippedSettleSeconds;
                if (seconds < 0.6f)
                {
                    var slow = 1f - seconds / 0.6f;
                    leaper.SprintBlend = slow;
                    leaper.Stalk(_world, leaper.Feet + run.LeapHeading * V(3f),
                        V(4f * slow), dt);
                }
                else
                {
                    leaper.Halt();
                }
                return;
            }
            // The smash waits until the leap has happened, the clock has reached
            // `SkippedSettleSeconds`, and a target exists.
            if (!run.Leapt || t < SkippedSettleSeconds || run.Smashed is null)
            {
                return;
            }
            var smashed = run.Smashed;
            run.SmashLanded = true;
            run.SmashShake = 0.8f;
            var away = WrenScene.Flat(smashed.Feet - leaper.Feet);
            if (away.LengthSquared() < 0.0001f)
            {
                away = run.LeapHeading;
            }
            // The guard is hit for ten times its maximum health after its spared and floor
            // settings are changed. If it still lives after that, KnockOut finishes it off.
            smashed.Spared = false;
            smashed.HealthFloor = 1f;
            smashed.ApplyDamage(smashed.MaxHealth * 10f, away * V(4.5f), leaper);
            if (smashed.IsAlive)
            {
                KnockOut(run, smashed, false);
            }
            // At most two other living guards within 4.5 flat metres are chosen, nearest first.
            // Each is knocked down away from the smashed guard, or along `away` if it stands on
            // the same spot.
            var near = run.Guards.Where(g => g.IsAlive && !ReferenceEquals(g, smashed)
                && WolfPack.FlatMetres(g.Feet, smashed.Feet) <= 4.5f)
                .OrderBy(g => Vector3.DistanceSquared(g.Feet, smashed.Feet))
                .Take(2).ToList();
            foreach (var guard in near)
            {
                var along = WrenScene.Flat(guard.Feet - smashed.Feet);
                KnockDown(run, guard, along.LengthSquared() < 0.0001f ? away : along, leaper);
            }
            var point = smashed.Position;
            Sfx.PlayAt("slam_boom", point, 1f, 1f);
            Sfx.PlayAt("hit_hard", point, 1f, 1f);
            Sfx.PlayAt(smashed.Kind.Hurt, point, 1f, 1f);
            // The loop count comes from `Game.UndergroundFramesToGate`. Each puff is turned a
            // twelfth of a turn from the one before, so they spread out in a ring.
            for (var i = 0; i < Game.UndergroundFramesToGate; i++)
            {
                var around = i * MathF.Tau / 12f;
                _entities.SpawnSmoke(smashed.Feet,
                    new Vector3(MathF.Cos(around), 0.35f, MathF.Sin(around)),
                    Game.GravesLookAside, new Vector3(Game.GrabBegins, 0.38f, Game.WorldBossNameUnder), 6);
            }
            Console.WriteLine(
                $"Quest: the smash at {t:F2} s - a guard knocked out, {near.Count} knocked down, the brute {WolfPack.FlatMetres(leaper.Feet, smashed.Feet):F1} m from him.");
        }
        /// <summary>
        /// The guard is turned to face the blow, then takes a tenth of its maximum health. If it
        /// survives, it plays the collapse clip when the library has one, and its `Downed` timer
        /// starts at 0.
        /// </summary>
        private void KnockDown(RaidRun run, Mob guard, Vector3 away, Mob by)
        {
            guard.Facing = MathF.Atan2(-away.Z, -away.X);
            guard.SprintBlend = 0f;
            guard.ApplyDamage(guard.MaxHealth * 0.1f, away * V(2.5f), by);
            if (!guard.IsAlive)
            {
                return;
            }
            var collapse = AnimationLibrary.TryGet("collapse");
            if (collapse is not null)
            {
                guard.Animation.Start(collapse);
            }
            run.Downed[guard] = 0f;
        }
        /// <summary>
        /// The loop walks a copy, because removing entries from the dictionary while enumerating it
        /// directly would throw. Dead guards are dropped.
        /// </summary>
        private void TickTheDowned(RaidRun run, float dt)
        {
            foreach (var (guard, elapsed) in run.Downed.ToList())
            {
                if (!guard.IsAlive)
                {
                    run.Downed.Remove(guard);
                    continue;
                }
                run.Downed[guard] = elapsed + dt;
                var rise = AnimationLibrary.TryGet(GetUpClip);
                // The get-up clip starts only on the call where the timer crosses 2.2 s. For
                // example, with elapsed 2.18 and dt 0.03, it fires once.
                if (elapsed < 2.2f && elapsed + dt >= 2.2f && rise is not null)
                {
                    guard.Animation.Start(rise);
                }
                // The entry ends after 2.2 s plus the clip's length, or after 2.2 s alone when
                // there is no clip, and the animation is stopped.
                if (elapsed + dt >= 2.2f + (rise?.Duration ?? 0f))
                {
                    guard.Animation.Stop();
                    run.Downed.Remove(guard);
                }
            }
        }
        /// <summary>
        /// The shot is chosen by time bracket: a zoom on the main gate until 4.5, the second gate
        /// until 7.3, the third gate until 10, the mayor until 11.4, the leaper's eyes until 13.7,
        /// the mayor's eyes until 16, an overhead view until `Game.WordPixelMetres`, then a low
        /// shot of the landing. A bracket whose way or mob is missing falls through to the next
        /// check.
        /// </summary>
        private CameraPose RaidSongShot(RaidRun run, Cutscene cut, float t, float dt)
        {
            var up = Vector3.UnitY;
            var howl = t >= 11.4f && t < 16f;
            // The squeeze ramps up to 1 over 0.35 s during the 11.4–16 s stretch and snaps back to
            // 0 outside it.
            cut.Squeeze = howl ? MathF.Min(1f, cut.Squeeze + dt / 0.35f) : 0f;
            if (t < 4.5f)
            {
                var way = run.Ways[0];
                var pass = Math.Clamp(t / 4.5f, 0f, 1f);
                var want = way.At + way.Out * V(4f) + up * V(1.2f);
                // The zoom eye is found once through `??=` and reused on every later call.
                var eye = run.ZoomEye ??= OpenEye(run.Middle - run.Look * V(5f) + up * V(Game.IntroFunnelBoost),
                    want, RaidBodies(run));
                var away = Raid.ZoomToFov(WolfPack.FlatMetres(eye, want));
                // The field of view eases from 58 toward the zoom value along a smoothstep,
                // `pass²(3 − 2·pass)`. At t = 2.25, `pass` is 0.5 and the blend is halfway.
                var fov = 58f + (away - 58f) * (pass * pass * (3f - 2f * pass));
                return CameraPose.Looking(eye, want, fov);
            }
            if (t < 7.3f && run.Ways.Count > 1)
            {
                return GateShot(run, 1, "the second gate");
            }
            if (t < 10f && run.Ways.Count > 2)
            {
                return GateShot(run, 2, "the third gate");
            }
            if (t < 11.4f && run.Mayor is { } mayor)
            {
                var head = mayor.Feet + up * (mayor.Height * Game.NapDark);
                // The pose is cached under a `ShotFor` key, so `PeopleShot` runs only once per
                // beat. GateShot uses the same cache, so the keys must stay distinct.
                if (run.ShotFor != "surrounded")
                {
                    run.ShotFor = "surrounded";
                    run.Shot = PeopleShot(head, run.Look, 3f, 0.1f, 47f, new[] { head },
                        RaidBodies(run), "WE'RE SURROUNDED", run.Look);
                }
                return run.Shot;
            }
            if (t < 13.7f && run.Leaper is { } leaping)
            {
                return EyesShot(leaping);
            }
            if (t < 16f && run.Mayor is { } townsman)
            {
                return EyesShot(townsman);
            }
            if (t < Game.WordPixelMetres)
            {
                // The overhead view sits 30 up and 4 behind the middle. It looks ahead half the
                // distance to the main gate, capped at 15.
                var high = run.Middle - run.Look * V(4f) + up * V(30f);
                var half = MathF.Min(WolfPack.FlatMetres(run.Middle, run.Ways[0].At), 30f) * 0.5f;
                return CameraPose.Looking(high, run.Middle + run.Look * V(half), 62f);
            }
            // With no leaper, the shot aims 12 ahead of the middle. With a smashed guard, it aims
            // 60% of the way from the guard's head to the leaper's chest. Otherwise it aims at the
            // leaper.
            var landing = run.Leaper is null
                ? run.Middle + run.Look * V(12f)
                : run.Smashed is { } taken
                    ? Vector3.Lerp(taken.Feet + up * (taken.Height * Game.NapDark), run.Leaper.Position + up * V(0.6f), 0.6f)
                    : run.Leaper.Position + up * V(0.6f);
            // The eye found during the run-up is preferred. Failing that, an eye is found once and
            // cached in `FacingEye`.
            var low = run.GroundEye ?? (run.FacingEye ??= OpenEye(
                run.Middle + run.Look * V(2.5f) + up * V(1.2f), landing, RaidBodies(run)));
            if (run.SmashShake > 0f)
            {
                // The shake amplitude scales with `SmashShake / 0.8`. The smash sets it to 0.8 and
                // it falls by `dt`, so the shake fades out over 0.8 s.
                var amount = Game.HowlNoseUp * (run.SmashShake / 0.8f);
                low += new Vector3(_raidRandom.NextSingle() - 0.5f, _raidRandom.NextSingle() - 0.5f,
                    _raidRandom.NextSingle() - 0.5f) * V(amount * 2f);
                run.SmashShake = MathF.Max(0f, run.SmashShake - dt);
            }
            return CameraPose.Looking(low, landing, 56f);
        }
        /// <summary>
        /// The search walks the up, back and aside offsets from `Raid` in their stored order. It
        /// returns the first eye that is clear of bodies and sees the jumper, the victim's head,
        /// and the midpoint 4.5 above them; otherwise it uses a fixed pose over the guard.
        /// </summary>
        private Vector3 LeapEye(RaidRun run, Mob guard, Mob leaper, Vector3 toLeaper)
        {
            var bodies = RaidBodies(run);
            var across = new Vector3(-toLeaper.Z, 0f, toLeaper.X);
            var victim = guard.Feet + Vector3.UnitY * (guard.Height * Game.NapDark);
            var jumper = leaper.Feet + Vector3.UnitY * (leaper.Height * 0.6f);
            var point = Vector3.Lerp(guard.Feet, leaper.Feet, 0.5f) + Vector3.UnitY * V(4.5f);
            foreach (var up in Raid.LeapEyeUpMetres)
            {
                foreach (var back in Raid.LeapEyeBackMetres)
                {
                    foreach (var aside in Raid.LeapEyeAsideMetres)
                    {
                        var eye = guard.Feet - toLeaper * V(back) + across * V(aside);
                        // The eye is never set below the guard's feet, even where the surface
                        // there lies lower.
                        eye.Y = MathF.Max(guard.Feet.Y, SurfaceTopAt(eye.X, eye.Z, guard.Feet.Y + V(1f))) + V(up);
                        if (!CameraFree(eye, bodies) || !Sees(eye, jumper, bodies)
                            || !Sees(eye, victim, bodies) || !Sees(eye, point, bodies))
                        {
                            continue;
                        }
                        Console.WriteLine($"Story: the leap filmed from {back:F1} m behind the guard, {aside:F1} m aside, {up:F1} m up.");
                        return eye;
                    }
                }
            }
            Console.WriteLine("Story: no clear eye on the leap - from high over the guard's shoulder.");
            return guard.Feet - toLeaper * V(3f) + across * V(2f)
                + Vector3.UnitY * V(5f);
        }
        /// <summary>
        /// The result is cached per `what`. The shot aims at the mean position of the living
        /// bandits on that side, or, if none live, at a point halfway out the gate's outside
        /// distance.
        /// </summary>
        private CameraPose GateShot(RaidRun run, int way, string what)
        {
            if (run.ShotFor == what)
            {
                return run.Shot;
            }
            run.ShotFor = what;
            var door = run.Ways[way];
            // A `way` of 1 uses `FirstSide` and any other value uses `SecondSide`; the callers
            // pass 1 or 2.
            var wolves = (way == 1 ? run.FirstSide : run.SecondSide).Where(b => b.IsAlive).ToList();
            var middle = wolves.Count > 0
                ? wolves.Aggregate(Vector3.Zero, (s, b) => s + b.Position) / wolves.Count
                    + Vector3.UnitY * V(HowlNoseUp)
                : door.At + door.Out * V(Raid.WayOutsideMetres[way] * 0.5f) + Vector3.UnitY * V(1.2f);
            var back = door.At - door.Out * V(7f) + Vector3.UnitY * V(1.7f);
            // The first choice is a fixed pose 7 inside the gate and 1.7 up. `PeopleShot` is used
            // only when that spot is blocked by bodies.
            if (CameraFree(back, RaidBodies(run)))
            {
                run.Shot = CameraPose.Looking(back, middle, 46f);
                Console.WriteLine($"Story: {what} filmed from inside it, {WolfPack.FlatMetres(back, middle):F0} m from its bandits.");
                return run.Shot;
            }
            var heads = wolves.Select(b => b.Feet + Vector3.UnitY * (b.Height * Game.NapDark)).ToList();
            if (heads.Count == 0)
            {
                heads.Add(middle);
            }
            run.Shot = PeopleShot(middle, -door.Out, 10f, HowlNoseUp, 46f, heads,
                RaidBodies(run), what, -door.Out);
            return run.Shot;
        }
        private CameraPose EyesShot(Mob who)
        {
            // The camera sits 1.15 in front of the eye height along the facing and looks back at
            // the face.
            var eye = who.Feet + Vector3.UnitY * (who.Height * EyeShareOf(who));
            var ahead = new Vector3(MathF.Cos(who.Facing), 0f, MathF.Sin(who.Facing));
            return CameraPose.Looking(eye + ahead * V(1.15f), eye, 40f);
        }
        /// <summary>
        /// Results are cached per `DesignId`. When the database has no blueprint, 0.78 is used and
        /// cached as well.
        /// </summary>
        private float EyeShareOf(Mob who)
        {
            var id = who.Kind.DesignId;
            if (_raidEyeShares.TryGetValue(id, out var cached))
            {
                return cached;
            }
            var measured = _mobDatabase.Find(id) is { } blueprint
                ? Raid.EyeShare(blueprint.Cells)
                : 0.78f;
            _raidEyeShares[id] = measured;
            return measured;
        }
        /// <summary>
        /// The player plus the living cast serve as obstacles for the camera checks. The list is
        /// rebuilt on every call.
        /// </summary>
        private List<(Vector3 At, float Tall)> RaidBodies(RaidRun run)
        {
            var bodies = new List<(Vector3 At, float Tall)>
            {
                (_player.Position, Player.Height)
            };
            bodies.AddRange(run.Cast.Where(m => m.IsAlive).Select(m => (m.Feet, m.Height)));
            return bodies;
        }
        private void RaidWalk(RaidRun run, float dt, float metresPerSecond)
        {
            foreach (var (mob, spot) in run.Bound)
            {
                if (!mob.IsAlive)
                {
                    continue;
                }
                // Inside 0.6 flat metres of its spot a mob stops and drops its sprint, so it does
                // not jitter around the target.
                if (WolfPack.FlatMetres(mob.Feet, spot) < 0.6f)
                {
                    mob.Halt();
                    mob.SprintBlend = 0f;
                    continue;
                }
                mob.Stalk(_world, spot, V(metresPerSecond), dt);
            }
        }
        /// <summary>
        /// The eye steps from `want` toward `at` by each `Raid.EyeNearer` amount, trying each lift
        /// in turn. The first eye that is clear of bodies and sees `at` (and `alsoSees`, with
        /// nothing between and air at the eye) wins. Otherwise the highest lift above `want` is
        /// returned unchecked.
        /// </summary>
        private Vector3 OpenEye(Vector3 want, Vector3 at, List<(Vector3 At, float Tall)> bodies,
            Vector3? alsoSees = null)
        {
            var toward = WrenScene.Flat(at - want);
            foreach (var nearer in Raid.EyeNearer)
            {
                foreach (var up in Raid.EyeLifts)
                {
                    var eye = want + toward * V(nearer) + Vector3.UnitY * V(up);
                    if (!CameraFree(eye, bodies) || !Sees(eye, at, bodies))
                    {
                        continue;
                    }
                    if (alsoSees is { } other
                        && (!Sees(eye, other, bodies) || !NothingBetween(eye, other)
                            || BlockAt(eye) is not BlockType.Air))
                    {
                        continue;
                    }
                    return eye;
                }
            }
            return want + Vector3.UnitY * V(Raid.EyeLifts[^1]);
        }
        /// <summary>
        /// The order matters here. LetTheRaidersLoose clears `Bound` before SendTheGirlToHide adds
        /// the girl, so her walk target survives. The quest is given only when it is the next one.
        /// </summary>
        private void BeginTheRaidFight(RaidRun run, Cutscene cut, float songAt)
        {
            cut.Squeeze = 0f;
            cut.Close();
            _storyFacing = null;
            run.FightSongStart = songAt;
            if (_quests.Next?.Id == "survive_the_raid")
            {
                _quests.Give();
            }
            LetTheRaidersLoose(run);
            CallTheTownsfolk(run);
            SendTheGirlToHide(run);
            TakeUpBlade();
            _player.DrawWeapon();
            ReadyTheMayor(run);
            run.Kit = TakeTheCaptainsKit();
            run.FightClock = 0f;
            run.Enter(RaidStage.Fight);
            Console.WriteLine(
                $"Quest: SURVIVE THE RAID - {run.Bandits.Count} bandits, {run.Guards.Count} guards, {run.Townsfolk.Count} townsfolk, the song at {songAt:F1} s.");
        }
        private void LetTheRaidersLoose(RaidRun run)
        {
            foreach (var bandit in run.Bandits.Where(b => b.IsAlive))
            {
                bandit.Scripted = false;
                bandit.SprintBlend = 0f;
                bandit.Alert();
            }
            // With `Bound` empty, RaidWalk no longer steers any of the freed bandits.
            run.Bound.Clear();
        }
        private void CallTheTownsfolk(RaidRun run)
        {
            if (run.Town is not var (tx, tz, name))
            {
                return;
            }
            // If townsfolk were already called, the method returns early, so a second call spawns
            // no duplicates.
            if (run.Townsfolk.Count > 0)
            {
                return;
            }
            // The mayor is left out. Each villager becomes a fighting mob and is removed from
            // `_villagers`; `Townsfolk` maps the mob back to that villager.
            var its = _villagers.Where(v => v.Site == (tx, tz) && v.TypeId != "mayor").ToList();
            foreach (var villager in its)
            {
                // An `npc:` avatar key names the spec directly once the prefix is stripped.
                // Otherwise the spec comes from the database. If there is no spec, or spawning
                // fails, the villager is skipped and stays in the list.
                var spec = villager.AvatarKey.StartsWith("npc:", StringComparison.Ordinal)
                    ? villager.AvatarKey[4..] : _mobDatabase.ForVillager(villager.TypeId)?.Id;
                if (spec is null)
                {
                    continue;
                }
                var ahead = new Vector3(MathF.Cos(villager.Facing), 0f, MathF.Sin(villager.Facing));
                var mob = SpawnStoryPerson(spec, villager.Feet, ahead, 1f);
                if (mob is null)
                {
                    continue;
                }
                mob.Spared = false;
                mob.Defends = true;
                mob.HealthFloor = 1f;
                run.Townsfolk[mob] = villager;
                _villagers.Remove(villager);
            }
            Console.WriteLine($"Quest: {run.Townsfolk.Count} of {name}'s people come out to fight.");
        }
        private void SendTheGirlToHide(RaidRun run)
        {
            if (run.Girl is not { } girl)
            {
                return;
            }
            girl.SprintBlend = 1f;
            // The girl is sent `Game.WordPixelMetres` behind the middle, snapped to raid ground
            // within 8 when one is found, and sprints there through RaidWalk.
            var spot = run.Middle - run.Look * V(Game.WordPixelMetres);
            run.Bound[girl] = RaidGround(run, spot, 8f) ?? spot;
        }
    }
}
