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
}
