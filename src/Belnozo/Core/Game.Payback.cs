/*
 * Runs the Blackstake Hold payback from the fade to black, through the guards' briefing and the
 * camp fight, to the guards walking home. Each stage has a tick method that reads and updates one
 * shared PaybackRun: its Beat and InBeat counters, the Hide, ToCamp and Road vectors, the Guards
 * list, and the per-guard Down, Rising and Rest tables. The Away tick places the player and lays
 * the rocks, then calls BeginTheBriefing, which enters Briefing. Closing the briefing talk (or
 * losing the cutscene) calls LetThePartyGo, which enters Camp. Predicates keyed on the camp's site
 * coordinates let the point-of-interest code ask whether this run arms the camp, holds it down, or
 * brings its chief back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The payback at Blackstake Hold: under the black to the rocks outside the camp, the
/// guards' briefing, and the fight through the bandit camp with the guards alongside.
/// </summary>
public sealed partial class Game
{
    // Fades to black, finds the hiding place, lays the rocks and crouches the guards behind them.
    private void TickPaybackAway(PaybackRun run, float dt)
    {
        // The cutscene is reused only if it is the payback one. Otherwise a fresh one opens
        // already fully black, so the world is never shown while the player is moved.
        var cut = _cutscene;
        if (cut == null || cut.Name != "payback")
        {
            cut = OpenCutscene("payback");
            cut.Black = 1f;
        }
        cut.Talk = null;
        cut.Caption = "BLACKSTAKE HOLD";

        switch (run.Beat)
        {
            case 0:
            {
                // Beat 0 ramps Black from 0 to 1 over 0.6 s and fades the caption in between 0.4 s
                // and 1.0 s. At InBeat 0.7, Black is 1 and CaptionAlpha is 0.5. Setup waits until
                // the screen is fully black and the camp is known.
                cut.Black = MathF.Min(1f, run.InBeat / 0.6f);
                cut.CaptionAlpha = Math.Clamp((run.InBeat - 0.4f) / 0.6f, 0f, 1f);
                if (cut.Black < 1f || run.Camp is not { } camp) return;

                var (hide, toCamp, road) = PaybackHidingPlace(CampSite(run), camp);
                run.Hide = hide;
                run.Road = road;
                run.ToCamp = toCamp;
                // The player is first parked 2 above the generator height at the hiding spot, so
                // the world can load there while the beat-1 checks wait.
                float ground = _world.Generator.GetHeight((int)hide.X, (int)hide.Z);
                _player.TeleportTo(new Vector3(hide.X, ground + 2f, hide.Z));
                var eye = new Vector3(hide.X, ground + V(3f), hide.Z);
                cut.Pose = CameraPose.Looking(eye, eye + toCamp * V(20f), 55f);
                run.NextBeat();
                Console.WriteLine($"Quest: under the black to the rocks outside Blackstake Hold ({hide.X:F0}, {hide.Z:F0}).");
                return;
            }
            case 1:
            {
                cut.CaptionAlpha = 1f;
                if (run.Hide is not { } hide) return;

                int x = (int)MathF.Floor(hide.X);
                int z = (int)MathF.Floor(hide.Z);
                // Beat 1 waits until both the hide column and a point 12 (scaled) toward the camp
                // are loaded. After 20 s in the beat it goes on anyway.
                bool loaded = _world.IsLoaded(x, (int)hide.Y, z)
                    && _world.IsLoaded((int)(hide.X + run.ToCamp.X * V(12f)), (int)hide.Y, (int)(hide.Z + run.ToCamp.Z * V(12f)));
                if (!loaded && run.InBeat < 20f) return;

                float ground = SurfaceTopAt(hide.X, hide.Z, _world.Generator.GetHeight(x, z) + 2f);
                // Hide.Y is replaced by the measured surface. The guard spots, briefing camera and
                // rocks below all work from this height.
                hide.Y = ground;
                run.Hide = hide;
                // RocksLaid keeps a repeated beat from laying the rocks twice. Only cells that are
                // not already solid are written, though the logged count includes every rock
                // voxel.
                if (!run.RocksLaid)
                {
                    var rocks = Payback.Rocks(hide, run.ToCamp,
                        (rx, rz) => (int)MathF.Floor(SurfaceTopAt(rx + 0.5f, rz + 0.5f, ground + 2f)));
                    _world.SetBlocks(rocks.Where(r => !Blocks.IsSolid(_world.GetBlock(r.Item1, r.Item2, r.Item3))));
                    run.RocksLaid = true;
                    Console.WriteLine($"Quest: {rocks.Count} voxels of rock laid between the captain and the camp.");
                }
                StandTheGuardsAtTheRocks(run, true);
                _player.TeleportTo(new Vector3(hide.X, ground + 0.05f, hide.Z));
                // Facing yaw is Atan2(Z, X) of a flat direction, the same convention used for
                // every facing in this file. The story, camera and player facings are set
                // together.
                _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(run.ToCamp.Z, run.ToCamp.X);
                run.NextBeat();
                return;
            }
            default:
                // The fade-out runs Black over 0.9 s and the caption over 0.7 s. After 0.2 s the
                // briefing begins, and BeginTheBriefing sets Black to 0.
                cut.Black = MathF.Max(0f, 1f - run.InBeat / 0.9f);
                cut.CaptionAlpha = MathF.Max(0f, 1f - run.InBeat / 0.7f);
                if (run.InBeat < 0.2f) return;
                BeginTheBriefing(run, cut);
                return;
        }
    }

    // Hiding place, direction to the camp and the road, measured from the camp's first gate.
    private (Vector3, Vector3, Vector3) PaybackHidingPlace(PoiFeature site, (int, int) camp)
    {
        // The camp centre is the middle of its cell. Y comes from the site's GroundY, or from the
        // generator when there is no site.
        var centre = new Vector3(camp.Item1 + 0.5f,
            site?.GroundY ?? _world.Generator.GetHeight(camp.Item1, camp.Item2),
            camp.Item2 + 0.5f);
        // The first blueprint gate, if any, is passed to Payback.HidingPlace as a flat position.
        // With no site or no gates it passes null.
        PoiCell gate = site?.Blueprint.Gates.FirstOrDefault();
        Vector2? gateAt = gate == null ? null : new Vector2(gate.X, gate.Z);
        return Payback.HidingPlace(centre, gateAt, GroundTopAt);
    }

    private void StandTheGuardsAtTheRocks(PaybackRun run, bool crouched)
    {
        // Every guard is placed on the first three hiding places from Payback.HidingPlaces. A
        // guard that is missing, dead or no longer among the entity mobs is respawned into its
        // slot, or appended to the list; a living one is only moved.
        if (run.Hide is not { } hide) return;

        var places = Payback.HidingPlaces(hide, run.ToCamp, run.Road);
        for (int i = 0; i < 3; i++)
        {
            var spot = places[i];
            spot.Y = SurfaceTopAt(spot.X, spot.Z, hide.Y + 2f);
            Mob guard = i < run.Guards.Count ? run.Guards[i] : null;
            if (guard == null || !guard.IsAlive || !_entities.Mobs.Contains(guard))
            {
                var spawned = SpawnStoryPerson(Payback.Designs[i], spot, run.ToCamp, 6f);
                // A failed spawn leaves that slot as it was and moves on to the next guard.
                if (spawned == null) continue;
                if (i < run.Guards.Count) run.Guards[i] = spawned;
                else run.Guards.Add(spawned);
                guard = spawned;
            }
            else
            {
                PlaceStoryPerson(guard, spot, run.ToCamp);
            }
            // Each placed guard has its animation stopped and is healed to full. It crouches only
            // when asked and when the crouch clip exists.
            guard.Animation.Stop();
            guard.Heal(guard.MaxHealth);
            if (crouched)
            {
                var clip = AnimationLibrary.TryGet("grass-crouch");
                if (clip != null) guard.Animation.Start(clip, null);
            }
        }
        // The per-guard down, rising and rest tables are cleared, because the guards have just
        // been reset.
        run.Down.Clear();
        run.Rising.Clear();
        run.Rest.Clear();
    }

    private void BeginTheBriefing(PaybackRun run, Cutscene cut)
    {
        cut.Black = 0f;
        cut.Caption = null;
        cut.Talk = GuardsTalk(run, Payback.BriefingLines);
        // Unanswered starts at zero for the new talk, and the camera is aimed before the stage
        // changes.
        run.Unanswered = 0f;
        AimTheBriefing(run, cut);
        run.Enter(PaybackStage.Briefing);
        Console.WriteLine("Quest: the briefing behind the rocks - kill them all, then burn it.");
    }

    // The first lines look out over the rocks at the camp; after that the captain stands by the
    // lead guard and the shot is on the talk.
    private void AimTheBriefing(PaybackRun run, Cutscene cut)
    {
        if (run.Hide is not { } hide) return;

        // While the talk is on its first two lines, the camera sits 3.2 behind and 2.6 above the
        // hide. It looks at a point 25.6 toward the camp, raised 1.5 above that point's surface.
        if (cut.Talk is { } talk && talk.At < 2)
        {
            var target = hide + run.ToCamp * V(25.6f);
            target.Y = SurfaceTopAt(target.X, target.Z, hide.Y + 2f) + V(1.5f);
            var from = hide - run.ToCamp * V(3.2f) + Vector3.UnitY * V(2.6f);
            cut.Pose = CameraPose.Looking(from, target, 55f);
            cut.Subject = target;
            return;
        }
        // Beat 1 marks that the captain has been placed. Every later call returns here, so the
        // teleport and turning below run once, and TickPaybackBriefing uses the same beat to keep
        // the guards turning.
        if (run.Beat == 1) return;
        if (run.Guards.Count == 0) return;

        run.NextBeat();
        foreach (var guard in run.Guards) guard.Animation.Stop();

        var lead = run.Guards[0];
        // Side is the flat direction from the hide to the road. With no road, or a road on top of
        // the hide, it is ToCamp turned a quarter, (x, z) to (-z, x).
        Vector3 side = run.Road is { } road && WrenScene.Flat(road - hide).LengthSquared() > 0.0001f
            ? Vector3.Normalize(WrenScene.Flat(road - hide))
            : new Vector3(-run.ToCamp.Z, 0f, run.ToCamp.X);
        // Back points from the lead guard toward the hide, falling back to away from the camp. The
        // captain stands 2.6 back from the lead and 0.5 toward the road side.
        var back = WrenScene.Flat(hide - lead.Feet);
        back = back.LengthSquared() > 0.0001f ? Vector3.Normalize(back) : -run.ToCamp;
        var stand = lead.Feet + back * V(2.6f) + side * V(0.5f);
        _player.TeleportTo(CaptainGround(stand));

        // Zero-length flat vectors are skipped, so a facing is kept rather than taken from
        // Atan2(0, 0).
        var toLead = WrenScene.Flat(lead.Feet - _player.Position);
        if (toLead.LengthSquared() > 0.0001f)
            _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(toLead.Z, toLead.X);

        foreach (var guard in run.Guards)
        {
            var toPlayer = WrenScene.Flat(_player.Position - guard.Feet);
            if (toPlayer.LengthSquared() > 0.0001f)
                guard.Facing = MathF.Atan2(toPlayer.Z, toPlayer.X);
        }

        // The other guards' feet and heights are handed to the talk shot along with the lead's.
        var others = run.Guards.Skip(1).Select(g => (g.Feet, g.Height)).ToList();
        cut.Pose = TalkShotOn(lead.Feet, EyeOf(lead), lead.Facing, lead.Height, others);
        cut.Subject = EyeOf(lead);
    }

    private void TickPaybackBriefing(PaybackRun run, float dt)
    {
        var cut = _cutscene;
        // If the payback cutscene has gone or been replaced, the party is let go at once instead
        // of waiting on a talk that cannot end.
        if (cut == null || cut.Name != "payback")
        {
            LetThePartyGo(run);
            return;
        }
        var talk = cut.Talk;
        if (talk == null) return;

        // Unanswered is routed through a local and written back so MoveOnUnanswered can update it
        // by reference.
        float unanswered = run.Unanswered;
        Incident.MoveOnUnanswered(ref unanswered, talk, dt);
        run.Unanswered = unanswered;
        AimTheBriefing(run, cut);
        if (run.Beat == 1)
        {
            foreach (var guard in run.Guards)
                guard.TurnToward(_player.Position, dt, 4f);
        }
        // The cutscene closes only once the talk reports Over.
        if (!talk.Over) return;

        cut.Close();
        LetThePartyGo(run);
    }

    private void LetThePartyGo(PaybackRun run)
    {
        foreach (var guard in run.Guards)
        {
            guard.Animation.Stop();
            ArmTheGuard(guard);
        }
        // Non-boss camp mobs held as Scripted during the briefing (see ArmTheCampBandit) are
        // released. The boss's scripting is left to OnPaybackBossStaged.
        foreach (var mob in _entities.Mobs.Where(m => m.Scripted && !m.IsBoss && _pois.Keeps(m)))
            mob.Scripted = false;
        _storyFacing = null;
        // The clear-the-camp quest is given only if it is the next quest. The captain's kit is
        // taken into the run before the Camp stage starts.
        if (_quests.Next?.Id == "clear_the_bandit_camp") _quests.Give();
        run.Kit = CaptainsKit.Take(_player);
        run.Enter(PaybackStage.Camp);
        Console.WriteLine("Quest: the party goes in - CLEAR OUT THE BANDIT CAMP.");
    }

    private static void ArmTheGuard(Mob guard)
    {
        // Defends also keeps guards out of FightAlongside's foe search. HealthFloor is 35% of max:
        // a guard with 40 max health has a floor of 14.
        guard.Defends = true;
        guard.Spared = false;
        guard.HealthFloor = guard.MaxHealth * 0.35f;
        guard.SprintBlend = 0f;
    }

    private void TickPaybackCamp(PaybackRun run, float dt)
    {
        // With fewer than three guards, or any guard dropped from the entity list, the party is
        // re-stood at the rocks (upright, not crouched) and armed again.
        if (run.Guards.Count < 3 || run.Guards.Any(g => !_entities.Mobs.Contains(g)))
        {
            StandTheGuardsAtTheRocks(run, false);
            foreach (var guard in run.Guards) ArmTheGuard(guard);
        }
        FightAlongside(run, dt);
        SendBanditsAtTheGuards(run);

        var boss = run.Boss;
        // Nothing more happens until the staged boss is alive and has a card. At that point the
        // clear objective completes, then the chief's entrance begins or continues.
        if (boss == null || !boss.IsAlive || run.BossCard == null) return;
        if (_quests.Objective?.Id == "clear_the_bandit_camp")
            _quests.Complete("clear_the_bandit_camp", true);
        if (run.BossShown)
        {
            BringTheChiefIn(run);
            return;
        }
        BeginTheEntrance(run);
    }

    // Each standing guard goes for the nearest hostile in reach, else keeps its slot beside the player.
    private void FightAlongside(PaybackRun run, float dt)
    {
        if (!_player.IsAlive) return;

        // Only living guards that are not down fight or follow. The index i below picks follow
        // slots, so the slots shift as guards go down.
        var standing = run.Guards.Where(g => g.IsAlive && !run.Down.Contains(g)).ToList();
        var ahead = new Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing));
        var right = new Vector3(-ahead.Z, 0f, ahead.X);
        for (int i = 0; i < standing.Count; i++)
        {
            var guard = standing[i];
            // Rest is a per-guard swing cooldown, 0 for a guard not yet in the table, and it drops
            // by dt every tick.
            float rest = run.Rest.GetValueOrDefault(guard) - dt;
            run.Rest[guard] = rest;
            // A foe must be hostile, not defending, allied, scripted or in the cast. It must be
            // within 14 flat metres of the guard, within ScourMetres of the player, and within
            // V(6) vertically. The nearest is chosen by 3D squared distance.
            var foe = _entities.Mobs
                .Where(m => m.IsAlive && m.Kind.Aggressive && !m.Defends && !m.Ally && !m.Scripted
                    && !run.Cast.Contains(m)
                    && WolfPack.FlatMetres(m.Feet, guard.Feet) <= 14f
                    && WolfPack.FlatMetres(m.Feet, _player.Position) <= ScourMetres
                    && MathF.Abs(m.Feet.Y - guard.Feet.Y) <= V(6f))
                .MinBy(m => Vector3.DistanceSquared(m.Feet, guard.Feet));
            float reach = Vigil.ReachMetres(guard.Kind);

            if (guard.SwingingScripted)
            {
                guard.Halt();
                if (foe != null) guard.TurnToward(foe.Position, dt, 10f);
                // A hit lands only on the tick SwingScripted returns true, with the foe within 1.4
                // times reach; a reach of 2 allows 2.8 m. Rest is then set to 1.6 s before the
                // next swing.
                if (guard.SwingScripted(dt) && foe != null && WolfPack.FlatMetres(guard.Feet, foe.Feet) <= reach * 1.4f)
                {
                    run.Rest[guard] = 1.6f;
                    GuardHits(run, guard, foe);
                }
            }
            else if (foe != null)
            {
                // Beyond reach the guard sprints toward the foe. In reach it stops, turns, and
                // starts a swing once Rest is spent.
                if (WolfPack.FlatMetres(guard.Feet, foe.Feet) > reach)
                {
                    guard.SprintBlend = 1f;
                    guard.Stalk(_world, foe.Feet, V(3.4f), dt);
                }
                else
                {
                    guard.SprintBlend = 0f;
                    guard.Halt();
                    guard.TurnToward(foe.Position, dt, 10f);
                    if (rest <= 0f) guard.BeginScriptedSwing();
                }
            }
            else
            {
                // Guards past the slot table share its last slot. A slot is measured behind and to
                // the right of the player's facing.
                var (behind, aside) = Payback.Slots[Math.Min(i, Payback.Slots.Length - 1)];
                var slot = _player.Position - ahead * V(behind) + right * V(aside);
                float off = WolfPack.FlatMetres(guard.Feet, slot);
                // The guard stays put within 2.1 m of its slot, walks beyond that, and sprints
                // beyond 9.6 m.
                if (off > 2.1f)
                {
                    bool far = off > 9.6f;
                    guard.SprintBlend = far ? 1f : 0f;
                    guard.Stalk(_world, slot, V(far ? 4.4f : 2.8f), dt);
                }
                else
                {
                    guard.SprintBlend = 0f;
                    guard.Halt();
                    guard.TurnToward(_player.Position + ahead * V(8f), dt, 4f);
                }
                // Guards regain 8% of max health per second only while not fighting: 3.2 per
                // second for a 40-health guard.
                if (guard.Health < guard.MaxHealth)
                    guard.Heal(guard.MaxHealth * 0.08f * dt);
            }
        }
    }

    private void GuardHits(PaybackRun run, Mob guard, Mob foe)
    {
        // Damage dealt is read back as the change in health, so the floating text shows the real
        // loss. The text appears only above 0.5. Blows counts every hit, even those that cost
        // nothing.
        float before = foe.Health;
        foe.ApplyDamage(3f, WrenScene.Flat(foe.Feet - guard.Feet) * V(1.5f), guard);
        float dealt = before - foe.Health;
        if (dealt > 0.5f)
            _entities.AddText(foe.Position, $"-{dealt:F0}", new Vector4(1f, 0.45f, 0.4f, 1f));
        Sfx.PlayAt("hit_flesh", foe.Position, 0.8f, 1f);
        run.Blows++;
    }

    private bool PaybackArmsTheCamp(PoiFeature feature)
    {
        // Arming applies only in the Away, Briefing and Camp stages, and only to the feature whose
        // site matches the run's camp cell.
        return _payback is { } run
            && run.Stage is PaybackStage.Away or PaybackStage.Briefing or PaybackStage.Camp
            && run.Camp is { } camp
            && feature.SiteX == camp.Item1 && feature.SiteZ == camp.Item2;
    }

    private void ArmTheCampBandit(PoiFeature feature, Mob bandit)
    {
        // Only NPC kinds are armed. During the briefing the bandit is held as Scripted, and its
        // loot is cut to ammo from its own table or its kin print.
        if (!PaybackArmsTheCamp(feature) || !bandit.Kind.IsNpc) return;

        if (_payback.Stage == PaybackStage.Briefing) bandit.Scripted = true;
        bandit.LootTable = FightLoot.AmmoOnly(bandit.LootTable ?? bandit.KinPrint?.Loot, _items);
        // OnlyWhoIsSent is the mark SendBanditsAtTheGuards uses to pick the bandits it assigns.
        bandit.OnlyWhoIsSent = true;
    }

    private void SendBanditsAtTheGuards(PaybackRun run)
    {
        var bandits = _entities.Mobs.Where(m => m.IsAlive && m.OnlyWhoIsSent).ToList();
        var guards = run.Guards.Where(g => _entities.Mobs.Contains(g)).ToList();
        var sent = Payback.WhoIsSent(bandits, guards);
        foreach (var bandit in bandits)
        {
            // A bandit missing from the pairings gets the default tuple's null target. Alert fires
            // only when a bandit gains a new non-null target.
            var target = sent.FirstOrDefault(s => s.Item1 == bandit).Item2;
            if (bandit.SentAt != target)
            {
                bandit.SentAt = target;
                if (target != null) bandit.Alert();
            }
        }
        // The count is logged only when the number of pairings changes.
        if (sent.Count == run.Duelists) return;

        run.Duelists = sent.Count;
        Console.WriteLine($"Quest: {sent.Count} of the camp's bandits at the guards.");
    }

    private void LetTheBanditsGo(PaybackRun run)
    {
        // SentAt is cleared on every mob that has one, not only the camp's.
        foreach (var mob in _entities.Mobs.Where(m => m.SentAt != null))
            mob.SentAt = null;
        run.Duelists = 0;
    }

    private void ArmTheCampsBandits(PoiFeature feature, IReadOnlyList<Mob> batch)
    {
        if (!PaybackArmsTheCamp(feature)) return;

        var (blades, guns) = Payback.ArmTheCamp(feature, batch, _pois.PacksOf(feature).ToList(), _items);
        Console.WriteLine($"Quest: the camp stood {blades + guns} bandits - {blades} with blades, {guns} with guns.");
    }

    private bool PaybackHoldsTheCampDown(PoiFeature feature)
    {
        // Whether the camp is held down depends on the stage together with the run's CampQuiet and
        // CampPaid flags.
        return _payback is { } run
            && run.Camp is { } camp
            && Payback.CampHeldDown(run.Stage, run.CampQuiet, run.CampPaid)
            && feature.SiteX == camp.Item1 && feature.SiteZ == camp.Item2;
    }

    private bool PaybackBringsTheChiefBack(PoiFeature feature)
    {
        // The chief is brought back in the Boss stage too, which arming does not cover.
        return _payback is { } run
            && run.Stage is PaybackStage.Away or PaybackStage.Briefing or PaybackStage.Camp or PaybackStage.Boss
            && run.Camp is { } camp
            && feature.SiteX == camp.Item1 && feature.SiteZ == camp.Item2;
    }

    // While the camp's fight runs, no wild spawns and a regular sweep of wild hunters near it.
    private void KeepTheCampsFightToItself(float dt)
    {
        var run = _payback;
        if (run == null) return;

        // The fight spans the stages numbered Camp through Camp + 4, so it depends on the enum's
        // order.
        bool fighting = run.Stage >= PaybackStage.Camp && run.Stage <= PaybackStage.Camp + 4;
        if (!fighting || _dungeons.Inside != null || !_player.IsAlive)
        {
            // Wild spawns are switched back on only if this run switched them off, no dungeon is
            // entered, and the story is not hushing the land.
            if (run.WildHeld && _dungeons.Inside == null && !StoryHushesTheLand)
                _entities.SuppressWildSpawns = false;
            run.WildHeld = false;
            return;
        }

        bool first = !run.WildHeld;
        run.WildHeld = true;
        _entities.SuppressWildSpawns = true;
        run.SweepIn -= dt;
        // The first held tick sweeps at once; after that a sweep runs every 0.5 s.
        if (!first && run.SweepIn > 0f) return;

        run.SweepIn = 0.5f;
        var cast = run.Cast.ToList();
        int sent = 0;
        // The mob list is copied before iterating because Dismiss removes mobs. Mobs kept by the
        // point of interest are never swept.
        foreach (var mob in _entities.Mobs.ToList())
        {
            if (!_pois.Keeps(mob) && LandingSweeps(mob, cast, _player.Position))
            {
                _entities.Dismiss(mob);
                sent++;
            }
        }
        if (sent > 0)
            Console.WriteLine($"Quest: {sent} wild hunter{(sent == 1 ? "" : "s")} sent away from the camp's fight.");
    }

    private void LetTheCampGo(PaybackRun run)
    {
        if (!run.CampQuiet || run.Camp is not { } camp) return;

        // CampQuiet clears once the player is flat-farther than SleepRange from the camp cell.
        // Squares are compared, so dx 30 and dz 40 gives 2500 against SleepRange squared.
        float dx = camp.Item1 - _player.Position.X;
        float dz = camp.Item2 - _player.Position.Z;
        if (dx * dx + dz * dz > PoiKeeper.SleepRange * PoiKeeper.SleepRange)
            run.CampQuiet = false;
    }

    private void OnPaybackBossStaged(PoiFeature feature, PoiBoss card, Mob boss)
    {
        var run = _payback;
        // Only a boss staged at this run's camp during the Camp or Boss stage is taken. It drops
        // no loot and stays scripted while the camp fight runs before it has been shown.
        if (run == null || run.Stage is not (PaybackStage.Camp or PaybackStage.Boss) || run.Camp is not { } camp) return;
        if (feature.SiteX != camp.Item1 || feature.SiteZ != camp.Item2) return;

        run.Boss = boss;
        run.BossCard = card;
        boss.LootTable = new List<LootEntry>();
        boss.Scripted = run.Stage == PaybackStage.Camp && !run.BossShown;
    }

    /// <summary>The guards walk home; they are gone once there, or out of sight, or walking too long.</summary>
    private void TickPaybackHomeward(PaybackRun run, float dt)
    {
        run.Walked += dt;
        var walking = run.Guards.Where(g => g.IsAlive).ToList();
        // All() is true on an empty list, so a party with no living guards counts as home at once.
        // A missing Home does too.
        bool home = run.Home is not { } to
            || walking.All(g => WolfPack.FlatMetres(g.Feet, to) < Payback.KeepUpMetres
                || WolfPack.FlatMetres(g.Feet, _player.Position) > Payback.OutOfSightMetres);
        if (home || run.Walked >= Payback.WalkCapSeconds)
        {
            // Dead guards are dismissed as well, from an array copy.
            foreach (var guard in run.Guards.ToArray()) _entities.Dismiss(guard);
            run.Guards.Clear();
            run.Enter(PaybackStage.Done);
            return;
        }
        foreach (var guard in walking)
        {
            guard.Scripted = true;
            // Home is non-null here, because a null Home has already made home true.
            guard.Stalk(_world, run.Home!.Value, V(Payback.WalkMetresPerSecond), dt);
        }
    }

    /// <summary>A death in the camp's fight wakes behind the rocks outside it, where the party hid.</summary>
    private Vector3? PaybackRespawnAnchor() =>
        PaybackTakesTheDeath && _payback?.Hide is { } hide ? hide : null;

    /// <summary>The bandits still standing in the camp, over the fight.</summary>
    private void DrawPaybackMeter(int w, int h)
    {
        if (_payback is not { } run || _screen != Screen.None) return;
        // Standing is -1 when the camp site cannot be found. It counts living, unspared, camp-kept
        // mobs other than guards, and a null text from MeterText hides the meter.
        int standing = CampSite(run) is null ? -1
            : _entities.Mobs.Count(m => m.IsAlive && !m.Spared && _pois.Keeps(m) && !run.Guards.Contains(m));
        if (Payback.MeterText(run.Stage, standing, run.CampPaid) is not { } text) return;
        // The text is centred at scale 2, 24 pixels from the top.
        float x = w * 0.5f - BitmapFont.Measure(text, 2) * 0.5f;
        _widgets.Ui.Text(x, 24f, 2, Widgets.White, text);
    }
}
