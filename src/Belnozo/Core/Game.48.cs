using System.Numerics;
using Belnozo.Audio;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>The lead's bite as it lands: the player is knocked back away from it, and the
    /// wolf springs back out of reach before the pack recoils.</summary>
    private void BiteFromTheLeap(PackRun pack, Mob lead)
    {
        // Flat direction from the lead to the player; height is dropped so the knockback stays
        // horizontal.
        var away = new Vector3(_player.Position.X - lead.Feet.X, 0f, _player.Position.Z - lead.Feet.Z);
        // When the player stands right on the lead's feet the direction would be zero and
        // Normalize would yield NaN, so the lead's facing is used instead.
        away = away.LengthSquared() > 1e-6f ? Vector3.Normalize(away) : new Vector3(MathF.Cos(lead.Facing), 0f, MathF.Sin(lead.Facing));
        // The guard is read before the damage is applied, so the log reports the stance the bite
        // actually met.
        var blockValid = _player.Blocking;
        var beforeH = _player.Health;
        _player.ApplyDamage(lead.Damage, away * V(3f), lead);
        // Damage taken is read back as the health difference, so any reduction from the guard is
        // already included; for example 20 health before and 17 after gives 3.
        var taken = beforeH - _player.Health;
        // Floating text appears only for more than half a point, so a fully guarded bite shows no
        // "-0".
        if (taken > 0.5f) _entities.AddText(_player.Position, $"-{taken:F0}", new(1f, 0.45f, 0.4f, 1f));
        // The lead springs 0.9 m back along the same line, away from the player.
        lead.LeapToward(lead.Feet - away * V(0.9f), 0.3f);
        // Its facing is set along the away direction, the same way as the knockback.
        lead.Facing = MathF.Atan2(away.Z, away.X);
        // Recoil starts with the lead still in the air; TickPackRecoil waits for it to land.
        pack.Enter(PackStage.Recoil);
        Console.WriteLine($"Quest: the bite lands - {(blockValid ? "on the guard" : "unguarded")}, {taken:F1} taken.");
    }

    /// <summary>Waits for the lead to land after its bite (or two seconds at most), then either
    /// regathers it where it stands, if that is already within striking distance, or sends it
    /// closing in again.</summary>
    private void TickPackRecoil(PackRun pack, float dt)
    {
        var lead = pack.Lead;
        // Any hurt to the lead ends the staged scene at once and starts the real fight with the
        // lead alone.
        if (lead is null || !lead.IsAlive || lead.Health < lead.MaxHealth) { StartPackFight(pack, false); return; }
        HoldTheOthers(pack, dt);
        // The lead must be on the ground and past SharkDiveShare, and two seconds always ends the
        // wait, so a lead that never lands cannot hold the scene.
        if ((lead.OnGround && pack.Clock >= SharkDiveShare) || pack.Clock >= 2f)
        {
            lead.Halt();
            lead.TurnToward(_player.Position, dt, 14f);
            // If the leap back already left it at striking distance, the close run-in is skipped.
            if (WolfPack.InAttackStand(WolfPack.FlatMetres(lead.Feet, _player.Position))) Regather(pack, lead);
            else pack.Enter(PackStage.Close);
        }
    }

    /// <summary>The close run-in itself, aimed at the lead's attack stand beside the player;
    /// after three seconds it either regathers from where it got to or the fight begins.</summary>
    private void TickPackClose(PackRun pack, float dt)
    {
        var lead = pack.Lead;
        // As in recoil, a hurt or missing lead drops straight into the fight.
        if (lead is null || !lead.IsAlive || lead.Health < lead.MaxHealth) { StartPackFight(pack, false); return; }
        HoldTheOthers(pack, dt);
        var stand = WolfPack.AttackStand(_player.Position, lead.Feet);
        var distance = WolfPack.FlatMetres(lead.Feet, _player.Position);
        // Being within 0.25 m of the stand counts as arrived, whatever the clock says.
        if (WolfPack.FlatMetres(lead.Feet, stand) <= 0.25f) { Regather(pack, lead); return; }
        // After three seconds of running in, a lead that is still short of its stand starts the
        // fight instead of pouncing.
        if (pack.Clock >= 3f)
        {
            if (WolfPack.InAttackStand(distance)) Regather(pack, lead);
            else StartPackFight(pack, false);
            return;
        }
        // Stalking runs only while neither exit above has been taken.
        lead.Stalk(_world, stand, V(2.4f), dt);
    }

    /// <summary>Stops the lead and starts its pounce wind-up.</summary>
    private void Regather(PackRun pack, Mob lead)
    {
        lead.Halt();
        // The pounce clip is optional; without it the regather stage still runs, timed by
        // PounceMove.Item2.
        if (PounceMove.Item1 is { } clip) lead.Animation.Start(clip, null);
        pack.Enter(PackStage.Regather);
    }

    /// <summary>Holds the lead still and facing the player through the pounce wind-up, then
    /// opens the attack lesson.</summary>
    private void TickPackRegather(PackRun pack, float dt)
    {
        var lead = pack.Lead;
        if (lead is null || !lead.IsAlive || lead.Health < lead.MaxHealth) { StartPackFight(pack, false); return; }
        HoldTheOthers(pack, dt);
        lead.Halt();
        lead.TurnToward(_player.Position, dt, 14f);
        // The lesson waits for a living player, so the lead holds its wind-up while the player is
        // down.
        if (pack.Clock >= PounceMove.Item2 && _player.IsAlive) HoldForPackLesson(pack, Lessons.Attack);
    }

    /// <summary>Holds each scripted member other than the lead at its own flank spot around
    /// the player, facing the player once it is there.</summary>
    private void HoldTheOthers(PackRun pack, float dt)
    {
        var player = _player.Position;
        // Index 0 is the lead and is moved by its own stage, so the loop starts at 1.
        for (var i = 1; i < pack.Wolves.Count; i++)
        {
            var w = pack.Wolves[i];
            if (!w.IsAlive || !w.Scripted) continue;
            // Flank spots are placed around the lead while it lives; otherwise each wolf uses its
            // own feet, so the spot still resolves.
            var about = pack.Lead is { IsAlive: true } l ? l.Feet : w.Feet;
            var hold = WolfPack.HoldPoint(player, about, WolfPack.FlankOf(i), _elapsed);
            // A 0.6 m slack stops the others from jittering around their hold point.
            if (WolfPack.FlatMetres(w.Feet, hold) > 0.6f) w.Stalk(_world, hold, V(2.4f), dt);
            else { w.Halt(); w.TurnToward(player, dt, 8f); }
        }
    }

    /// <summary>Hands each member the reach it is kept on its feet within for the pack's
    /// current stage: a released wolf in the fight its bite reach and a little more, the lead
    /// on its approach 5.5 m, and nothing otherwise.</summary>
    private void KeepThePackOnItsFeet(PackRun pack, float dt)
    {
        // Nothing is kept on its feet before the pack scene starts or after it ends.
        if (pack.Stage is PackStage.None or PackStage.Done) return;
        for (var i = 0; i < pack.Wolves.Count; i++)
        {
            var w = pack.Wolves[i];
            float? onTop = pack.Stage switch
            {
                PackStage.Fight when !w.Scripted => w.Kind.AttackRangeMetres + 1.5f,
                PackStage.Approach when i == 0 => 5.5f,
                _ => null,
            };
            KeepOnItsFeet(pack, w, dt, onTop);
        }
    }

    /// <summary>
    /// True if any living member has lost health, the lead included.
    /// </summary>
    private static bool PackHurt(PackRun pack) => pack.Wolves.Any(w => w.IsAlive && w.Health < w.MaxHealth);

    /// <summary>Draws the sword if it is away, lowers the guard and holds the scene for the
    /// given lesson: the block lesson raises the guard as the bite lands, the attack lesson
    /// swings back and starts the fight.</summary>
    private void HoldForPackLesson(PackRun pack, MoveLesson lesson)
    {
        var lead = pack.Lead!;
        // The guard can be taught only while holding something that can block.
        if (!_player.CanBlock) TakeUpBlade();
        // The guard is lowered here so the lesson callback can raise it afresh.
        _player.HoldBlock(false);
        var blockLesson = lesson == Lessons.Block;
        pack.Enter(blockLesson ? PackStage.BlockLesson : PackStage.AttackLesson);
        // The block lesson is not over until the bite lands, which happens in the Landing stage;
        // the attack lesson opens the fight directly.
        HoldForLesson(lesson, lead.Position, blockLesson ? () => GuardUpAsItLands(pack) : new Action(() => SwingBackAtIt(pack)));
        // The height is logged as half of the voxel difference.
        Console.WriteLine($"Quest: held for {lesson.Title} - the lead {WolfPack.FlatMetres(lead.Feet, _player.Position):F1} m off and {(lead.Feet.Y - _player.Position.Y) * 0.5f:F1} m up.");
    }

    /// <summary>Arms the player: the first hotbar item that can block, else the first carried
    /// item not on the hotbar.</summary>
    private void TakeUpBlade()
    {
        // Only the first six hotbar slots are tried, and each is selected in turn until one can
        // block, so a failed search leaves the last non-empty slot in hand.
        for (var h = 0; h < 6; h++)
            if (_player.Hotbar[h] is not null) { _player.UseHotbarSlot(h); if (_player.CanBlock) return; }
        // The fallback takes the first carried item not already on the hotbar, whether or not it
        // can block.
        if (_player.Inventory.Items.FirstOrDefault(i => i is not null && _player.Hotbar.IndexOf(i) < 0) is { } first)
            _player.TakeUpInHand(first);
    }

    /// <summary>Raises the guard afresh and lets the bite land on it.</summary>
    private void GuardUpAsItLands(PackRun pack)
    {
        // The guard is released and raised again so that a guard already held still counts as a
        // fresh raise.
        _player.HoldBlock(false);
        _player.HoldBlock(true);
        pack.Enter(PackStage.Landing);
    }

    /// <summary>Swings back at once - the fight begins with the lead alone.</summary>
    private void SwingBackAtIt(PackRun pack)
    {
        _player.HoldBlock(false);
        // The fight starts before the swing, so the swing lands on a wolf that is already
        // released.
        StartPackFight(pack, false);
        TryAttack();
    }

    /// <summary>Ends any lesson hold and pounce, then releases the lead - or, together, the
    /// whole pack at once - into the fight, handing out the pack quest if it is next.</summary>
    private void StartPackFight(PackRun pack, bool together)
    {
        ClearLessonHold();
        // Only pounce clips are stopped, so other animations keep playing into the fight.
        foreach (var wolf in pack.Wolves.Where(w => w.Animation.Clip?.Id.EndsWith(":pounce", StringComparison.Ordinal) == true))
            wolf.Animation.Stop();
        pack.Enter(PackStage.Fight);
        for (var i = 0; i < pack.Wolves.Count; i++)
            if (i == 0 || together) Release(pack.Wolves[i], i > 0);
        // The quest is given once: after Give it is no longer Next.
        if (_quests.Next?.Id == "kill_the_pack") _quests.Give();
        Console.WriteLine($"Quest: the fight is on - {PackAlive(pack)} of the pack standing{(together ? ", all at once" : "")}.");
    }

    /// <summary>Lets a scripted wolf go to fight on its own, snarling as it does if asked.</summary>
    private static void Release(Mob wolf, bool snarl)
    {
        // Non-scripted wolves are left alone, so releasing twice has no effect.
        if (!wolf.Scripted) return;
        wolf.Scripted = false;
        // A dead wolf is still unscripted but is not alerted and makes no sound.
        if (!wolf.IsAlive) return;
        wolf.Alert();
        if (snarl) Belnozo.Audio.Sfx.PlayVariedAt(wolf.Kind.Voice, wolf.Position, DazeMuffleShare, 0.1f);
    }

    /// <summary>Releases each member still held back once its join time comes or as soon as
    /// it is hurt, holding the rest around the player meanwhile.</summary>
    private void TickPackFight(PackRun pack, float dt)
    {
        for (var i = 1; i < pack.Wolves.Count; i++)
        {
            var w = pack.Wolves[i];
            if (!w.Scripted || !w.IsAlive) continue;
            // Members beyond the JoinSeconds table use its last entry.
            var joinAt = WolfPack.JoinSeconds[Math.Min(i, WolfPack.JoinSeconds.Length - 1)];
            // Being hurt releases a member early, whatever the clock says.
            if (pack.Clock >= joinAt || w.Health < w.MaxHealth) Release(w, true);
        }
        // Wolves just released are no longer scripted, so HoldTheOthers skips them.
        HoldTheOthers(pack, dt);
    }

    /// <summary>Once the story is free and the player is back near where the pack was last
    /// seen, brings the missing members back from a den with a howl and starts the fight
    /// with all of them at once.</summary>
    private void TickPackReturning(PackRun pack, float dt)
    {
        // A 2.5 s grace period keeps the return from firing right after the stage is entered.
        if (pack.Clock < 2.5f || !FreeForTheStory()) return;
        if (!WolfPack.Near(WolfPack.Nearness.WhileLastSeen, [], pack.LastSeen, _player.Position)) return;
        var missing = PackMissing(pack);
        if (missing > 0)
        {
            // With no den found this frame, the check runs again next tick.
            if (FindStoryDen(pack, dt, WolfPack.ReturnMetres, PackKind) is not { } den) return;
            SpawnPack(pack, den, missing);
            Belnozo.Audio.Sfx.PlayAt("wolf_howl", den.Lead, 0.9f, 1f);
            Console.WriteLine($"Quest: {missing} of the pack back, {WolfPack.FlatMetres(den.Lead, _player.Position):F0} m off.");
        }
        // Wild spawns are held off for the return fight; FinishPack lets them back in.
        _entities.SuppressWildSpawns = true;
        StartPackFight(pack, true);
    }

    /// <summary>Ends the pack scene and lets wild spawns back in outside a dungeon.</summary>
    private void FinishPack(PackRun pack)
    {
        pack.Enter(PackStage.Done);
        ClearLessonHold();
        // Inside a dungeon the dungeon's own suppression is left standing.
        if (_dungeons.Inside == null) _entities.SuppressWildSpawns = false;
        QueueSkeleton();
    }

    private int PackAlive(PackRun pack) =>
        pack.Wolves.Count(w => w.IsAlive && !pack.Fallen.Contains(w) && _entities.Mobs.Contains(w));

    /// <summary>How many of the pack's three are neither down nor standing in the world.</summary>
    private int PackMissing(PackRun pack) => 3 - pack.Down - PackAlive(pack);

    private Vector3? QuestRespawnAnchor()
    {
        // The farm anchor wins over payback, and the wreck chest applies only while shipwrecked is
        // on.
        if (FarmRespawnAnchor() is { } farm) return farm;
        if (PaybackRespawnAnchor() is { } paid) return paid;
        return !_quests.IsOn("shipwrecked") || _wreckChest is not { } chest
            ? null
            : WolfPack.BesideChest(chest.Position, chest.Rotation, (x, z, y) => SurfaceTopAt(x, z, y), IsWetAt);
    }

    /// <summary>Brings the pack back from the saved quests, last seen at the wreck's chest.</summary>
    private void RestorePack()
    {
        ClearLessonHold();
        _pack = WolfPack.Restored(_quests);

        // With no wreck chest, LastSeen stays null.
        if (_pack is { } pack)
            pack.LastSeen = _wreckChest?.Position;
    }

    // ── Wren's first scene ──────────────────────────────────────────────────

    /// <summary>Whether Wren's scene is on screen - running in, talking or nodding.</summary>
    private bool WrenScenePlaying => _wren is { Stage: WrenStage.Coming or WrenStage.Talk or WrenStage.Nod };

    /// <summary>
    /// Talking also needs her lines to exist; Talk can be null after a restart.
    /// </summary>
    private bool WrenTalking => _wren is { Stage: WrenStage.Talk, Talk: not null };

    /// <summary>Whether the land is kept quiet for Wren: outside a dungeon, from her running in
    /// until she leads, while she is missing or within 90 m of the player.</summary>
    private bool WrenHushesTheLand =>
        _dungeons.Inside == null
        && _wren is { Stage: WrenStage.Coming or WrenStage.Talk or WrenStage.Nod or WrenStage.Lead } run
        && (run.Girl is not { } girl || WolfPack.FlatMetres(girl.Feet, _player.Position) < 90f);

    private void QueueWren()
    {
        // A scene already queued or running is kept.
        if (_wren != null) return;
        _wren = new(WrenStage.Due);
    }

    private void ResetWren()
    {
        _wren = null;
        _wrenMissingSaid = false;
    }

    /// <summary>Puts Wren's scene back where the saved quests left it: due again if following
    /// her is next, leading if it is under way, and done once the wreck is finished or the
    /// wood and cooking quests are reached.</summary>
    private void RestoreWren()
    {
        _wren = null;

        // The 1.7 s head start against the 3.2 s gate in TickWrenDue makes a restored scene begin
        // about 1.5 s after loading.
        if (_quests.Next?.Id == "follow_wren") _wren = new(WrenStage.Due) { Clock = 1.7f };
        else if (_quests.Objective?.Id == "follow_wren") { _wren = new(WrenStage.Lead); _quests.Target = FarmDoorstep(); }
        else if (_quests.Finished("shipwrecked")
            || (_quests.Objective ?? _quests.Next)?.Id is "gather_wood" or "cook_the_meat")
            _wren = new(WrenStage.Done);
    }

    /// <summary>Advances Wren's scene by its stage, keeping the land quiet around her while
    /// she is on her way in, talking or leading.</summary>
    private void TickWren(float dt)
    {
        // Farm folk tick even when there is no Wren scene.
        TickFarmFolk();

        var run = _wren;
        if (run is null) return;
        run.Clock += dt;
        if (WrenScenePlaying) run.SceneClock += dt;

        // A girl removed from the world is forgotten, so the stage ticks restart the scene.
        if (run.Girl is { } kept && !_entities.Mobs.Contains(kept)) run.Girl = null;
        if (run.Stage is WrenStage.Coming or WrenStage.Talk or WrenStage.Nod or WrenStage.Lead)
        {
            var hush = WrenHushesTheLand;
            // Inside a dungeon suppression stays on whether she hushes the land or not.
            _entities.SuppressWildSpawns = hush || _dungeons.Inside != null;
            if (hush) KeepTheLandQuiet(run, dt, run.Girl is { } g ? [g] : []);
        }

        switch (run.Stage)
        {
            case WrenStage.Due: TickWrenDue(run); break;
            case WrenStage.Coming: TickWrenComing(run, dt); break;
            case WrenStage.Talk: TickWrenTalk(run, dt); break;
            case WrenStage.Nod: TickWrenNod(run, dt); break;
            case WrenStage.Lead: TickWrenLead(run, dt); break;
            case WrenStage.Home: TickWrenHome(run, dt); break;
        }
    }

    /// <summary>Begins the scene once it has been due a little while, the story is free and no
    /// lesson is held - waiting out a fight for up to twenty seconds more.</summary>
    private void TickWrenDue(WrenRun run)
    {
        // A lesson hold or busy story defers the scene without resetting its clock.
        if (run.Clock < 3.2f || !FreeForTheStory() || LessonHeld) return;
        // Combat delays her by up to 20 s past the 3.2 s gate; at 23.2 s she comes anyway.
        if (_entities.PlayerInCombat && run.Clock < 23.2f) return;
        BeginWrenScene(run);
    }

    /// <summary>Decides where she comes in from, spawns her running, sets up the shots and her
    /// lines, and starts her coming.</summary>
    private void BeginWrenScene(WrenRun run)
    {
        var player = _player.Position;
        var at = WrenScene.Flat(FarmWay() - player);
        // With no spot found the clock is set back to 2.7 s, so the next try comes about 0.5 s
        // later.
        if (ComeFromSpot(player, at, 30) is not { } from) { run.Clock = 2.7f; return; }
        var way = WrenScene.Flat(from - player);
        // She stops 2.4 m short of the player, on the side she runs in from.
        var stop = player + way * WorldScale.ToVoxels(2.4f);
        stop.Y = SurfaceTopAt(stop.X, stop.Z, player.Y);
        if (WrenKind is { } k) stop = SettleFeet(stop, k);

        var girl = SpawnWren(from, -way);
        // Without a "wren" in the library the scene skips straight to the lead, so the quest can
        // still go on.
        if (girl == null) { BeginLead(run); return; }
        girl.SprintBlend = 1;

        run.Girl = girl;
        run.From = from; run.Stop = stop; run.SceneClock = 0; run.TwoShotAt = null;
        (run.Wide, run.TwoShot) = WrenScene.Shots(player, from, stop, (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked);
        run.Talk = new([WrenScene.Hail, .. WrenScene.Lines], Gender.Female, DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"), DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
        _entities.SuppressWildSpawns = true;
        SweepForStory([girl]);
        _player.HoldBlock(false);
        run.Enter(WrenStage.Coming);
        Console.WriteLine($"Quest: the girl from the farm comes running, from {WolfPack.FlatMetres(from, player):F0} m.");
    }

    /// <summary>Spawns her, scripted and spared, facing the given way - or says once that the
    /// creature library has no "wren".</summary>
    private Mob? SpawnWren(Vector3 feet, Vector3 facing)
    {
        var design = _mobDatabase.Find("wren");
        if (design == null || _entities.ResolveNamed("wren") is not { } kind)
        {
            if (!_wrenMissingSaid) Console.WriteLine("Story: no 'wren' in the creature library - the girl cannot come.");
            _wrenMissingSaid = true;
            return null;
        }

        // She is lifted 0.05 above settled ground, so she does not start clipped into it.
        var girl = _entities.SpawnAt(kind, SettleFeet(feet, kind) + Vector3.UnitY * 0.05f, 1, true);
        _entities.ApplyDesign(girl, design);
        girl.Scripted = true;
        girl.Spared = true;
        girl.Facing = MathF.Atan2(facing.Z, facing.X);
        return girl;
    }

    /// <summary>The way she comes in from: the story farm's centre once there is one, else
    /// 60 m behind the wreck's chest, else 60 m straight ahead of the camera.</summary>
    private Vector3 FarmWay()
    {
        if (_storyFarm is { } farm) return farm.Centre;
        if (_wreckChest is { } c)
        {
            // The chest's rotation counts quarter turns; "behind" is opposite its rotated +Z.
            var ahead = Vector3.Transform(Vector3.UnitZ, Matrix4x4.CreateRotationY(-c.Rotation * MathF.PI * 0.5f));
            return c.Position - ahead * WorldScale.ToVoxels(60f);
        }
        return _player.Position + _camera.FlatForward * WorldScale.ToVoxels(60);
    }

    /// <summary>The girl's own kind, from the creature library's "wren".</summary>
    private MobKind? WrenKind => _entities.ResolveNamed("wren");

    /// <summary>A spot about the given distance from <paramref name="from"/> toward
    /// <paramref name="toward"/>, trying a fan of bearings and distances, on dry loaded ground
    /// near the same height where she has room to stand.</summary>
    private Vector3? ComeFromSpot(Vector3 from, Vector3 toward, float metres)
    {
        var kind = WrenKind;
        // The fan tries the straight bearing first and widens to 75° either side, trying four
        // distances at each angle.
        foreach (var deg in new[] { 0f, 15, -15, 30, -30, 50, -50, 75, -75 })
        foreach (var scale in new[] { 1f, 0.85f, 0.7f, 1.15f })
        {
            var h = deg * MathF.PI / 180;
            var bearing = new Vector3(toward.X * MathF.Cos(h) - toward.Z * MathF.Sin(h), 0,
                toward.X * MathF.Sin(h) + toward.Z * MathF.Cos(h));
            var p = from + bearing * WorldScale.ToVoxels(metres * scale);
            // The load check uses the player's height, because the ground height is not yet known.
            if (!_world.IsLoaded((int)MathF.Floor(p.X), (int)MathF.Floor(from.Y), (int)MathF.Floor(p.Z))) continue;
            if (IsWetAt(p.X, p.Z)) continue;
            p.Y = SurfaceTopAt(p.X, p.Z, from.Y);
            // Spots more than 6 m above or below the player are rejected.
            if (MathF.Abs(p.Y - from.Y) > WorldScale.ToVoxels(6)) continue;
            if (kind is not null && !StoryFooting.StandsClear(_world, p, kind.Width, kind.Height))
            {
                // A blocked spot may be swapped for a clear one within 3, but otherwise the next
                // bearing is tried.
                if (StoryFooting.ClearSpotNear(_world, p, kind.Width, kind.Height, 3, from, IsWetAt) is { } near) return near;
                continue;
            }
            return p;
        }
        return null;
    }

    /// <summary>Runs her in, easing from a sprint as she nears her stop; there, or after eleven
    /// seconds, she is set down and her first line comes up.</summary>
    private void TickWrenComing(WrenRun run, float dt)
    {
        if (run.Girl is not { } girl) { RestartWrenScene(run); return; }
        run.Talk?.Update(dt);
        _facingYaw = MathF.Atan2(girl.Feet.Z - _player.Position.Z, girl.Feet.X - _player.Position.X);

        var left = WolfPack.FlatMetres(girl.Feet, run.Stop);
        // The two-shot cut is stamped once, when she comes within 6 m.
        if (run.TwoShotAt == null && left <= 6) run.TwoShotAt = run.SceneClock;
        if (left > 0.35f && run.Clock < 11f)
        {
            // Speed eases linearly inside 3 m, and is never below 0.35 so she still arrives; for
            // example 1.5 m left gives 0.5.
            var speed = Math.Clamp(left / 3f, 0.35f, 1f);
            girl.SprintBlend = speed;
            girl.Stalk(_world, run.Stop, WorldScale.ToVoxels(5.4f) * speed, dt);
        }
        else
        {
            // After the 11 s timeout she is snapped onto her stop.
            if (left > 0.35f) girl.PlaceFeet(run.Stop);
            girl.Halt();
            girl.SprintBlend = 0;
            // If she never came within 6 m, the cut happens as she stops.
            run.TwoShotAt ??= run.SceneClock;
            run.Talk?.Next(); // her first line comes up as she stops
            run.Enter(WrenStage.Talk);
        }
    }

    /// <summary>Holds her facing the player while her lines run, then moves on to the nod.</summary>
    private void TickWrenTalk(WrenRun run, float dt)
    {
        if (run.Girl is not { } girl) { RestartWrenScene(run); return; }
        girl.Halt();
        girl.TurnToward(_player.Position, dt, 8);
        _facingYaw = MathF.Atan2(girl.Feet.Z - _player.Position.Z, girl.Feet.X - _player.Position.X);
        run.Talk?.Update(dt);
        // Lines that run out on their own start the nod, as a press does in WrenPress.
        if (run.Talk is { Over: true }) BeginNod(run);
    }

    /// <summary>A press while she talks advances her lines; past the last one, the nod begins.</summary>
    private void WrenPress()
    {
        if (_wren is not { Stage: WrenStage.Talk, Talk: { } talk }) return;
        talk.Press();
        if (talk.Over) BeginNod(_wren);
    }

    /// <summary>The player nods, and her way home is laid out.</summary>
    private void BeginNod(WrenRun run)
    {
        run.Enter(WrenStage.Nod);
        if (AnimationLibrary.TryGet("nod") is { } nod) _player.Animation.Start(nod, null);
        run.Path.Clear();
        if (run.Girl is { } girl)
            run.Path.AddRange(WrenScene.WayHome(_storyFarm, girl.Feet, FarmWay() - girl.Feet));
        run.Waypoint = 0;
    }

    /// <summary>She keeps facing the player for a moment, then sets off home; the lead begins
    /// shortly after.</summary>
    private void TickWrenNod(WrenRun run, float dt)
    {
        if (run.Girl is not { } girl) { RestartWrenScene(run); return; }
        _facingYaw = MathF.Atan2(girl.Feet.Z - _player.Position.Z, girl.Feet.X - _player.Position.X);
        // She faces the player for 0.85 s, walks from then on, and the lead takes over at 1.55 s.
        if (run.Clock < 0.85f) { girl.Halt(); girl.TurnToward(_player.Position, dt, 8); }
        else WalkHome(run, girl, dt, false);
        if (run.Clock >= 1.55f) BeginLead(run);
    }

    /// <summary>The way the story steps the player: toward her once she has been nodding a
    /// second, else the incident's own step.</summary>
    private Vector3? StoryStep()
    {
        // Only after one second of the nod is the player stepped toward her.
        if (_wren is { Stage: WrenStage.Nod, Girl: { } girl } run && run.Clock >= 1f)
            return WrenScene.Flat(girl.Feet - _player.Position);
        return IncidentStep();
    }

    /// <summary>Drops her lines and makes the scene due again shortly.</summary>
    private void RestartWrenScene(WrenRun run)
    {
        run.Talk = null;
        run.Enter(WrenStage.Due);
        // Set to 2.2 s, one second short of the 3.2 s gate.
        run.Clock = 2.2f;
    }

    /// <summary>Hands out the follow quest if it is next and points it at her doorstep.</summary>
    private void BeginLead(WrenRun run)
    {
        run.Enter(WrenStage.Lead);
        run.Talk = null;
        // The follow quest is given only once; the target is set every time.
        if (_quests.Next?.Id == "follow_wren") _quests.Give();
        _quests.Target = FarmDoorstep();

        Console.WriteLine($"Quest: follow Wren - her door {(_quests.Target is { } w ? $"{WolfPack.FlatMetres(w, _player.Position):F0} m" : "nowhere")} away.");
    }

    /// <summary>Her doorstep: before the story farm's door, else the end of her way home.</summary>
    private Vector3? FarmDoorstep()
    {
        if (_storyFarm is { } farm)
        {
            var door = farm.BeforeTheDoor(11.5f, 0f);
            door.Y = SurfaceTopAt(door.X, door.Z, door.Y);
            return door;
        }
        // A default position is taken to mean no path, so a waypoint exactly at the origin is
        // treated as none.
        var p = _wren?.Path.LastOrDefault() ?? default;
        if (p == default) p = WrenScene.WayHome(null, _player.Position, WrenScene.Flat(FarmWay() - _player.Position)).Last();
        p.Y = SurfaceTopAt(p.X, p.Z, _player.Position.Y);
        return p;
    }
}
