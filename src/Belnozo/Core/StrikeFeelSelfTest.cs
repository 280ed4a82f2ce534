/*
 * Three checks test how a strike feels, using a real Player and, for the finisher, a real
 * EntityManager over a fresh VoxelWorld and an item database in a new temp folder. ChainFinisher
 * walks a sword's chain and compares each blow with SwingSets' spread. HitStopHolds freezes a
 * swing with HitStop and measures SwingTimer around the hold. FinisherShown counts camera kicks
 * through SlamLanded events. All time moves in 1/60 s frames through TickTimers, and Check and
 * Fail report as in the other sections.
 */
using System;
using System.IO;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// How a strike feels: the chain marks its finisher and scales each blow as the table spreads it,
/// a finisher that lands holds the swing still for the hit-stop and kicks the camera, and the hold
/// belongs to the swing that landed, never to the next one.
/// </summary>
public static class StrikeFeelSelfTest
{
    private const float Tick = 1f / 60f;

    public static int Run()
    {
        var failed = 0;
        failed += Check("F1 the chain marks its finisher: held through a sword's chain, only the last blow is the finisher, and each blow's damage, knock and seconds are the table's spread at its place", ChainFinisher);
        failed += Check("F2 the hit-stop holds the swing: for FinisherHitStopSeconds the blow's clock stands still, then it runs on for the rest of the frame; a hold for another swing's id, or with no swing, holds nothing", HitStopHolds);
        failed += Check("F3 a finisher shown kicks the camera by FinisherCameraKick at the point struck and holds the swinging player for the hit-stop; an idle player only gets the kick", FinisherShown);
        Console.WriteLine(failed == 0 ? "All strike feel checks passed." : $"{failed} strike feel check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // A check that throws counts as one failure and the run goes on to the next.
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    private static bool Fail(string why)
    {
        Console.WriteLine($"    {why}");
        return false;
    }

    /// <summary>A player with a fresh stock weapon in the hand, equipped from the reserve.</summary>
    private static Player Holding(Archetype archetype)
    {
        var player = new Player { Position = new Vector3(0f, 101f, 0f) };
        var weapon = ItemDefinition.NewWeapon(archetype);
        player.Inventory.Place(Inventory.ReserveIndex(0), weapon);
        player.EquipFromInventory(weapon);
        return player;
    }

    /// <summary>Ticks the body's clocks until the swing in progress ends (or two seconds pass).</summary>
    private static void Finish(Player player)
    {
        // The 2 s cap stops the loop even if a swing never ends.
        for (var t = 0f; player.IsSwinging && t < 2f; t += Tick) player.TickTimers(Tick);
    }

    private static bool ChainFinisher()
    {
        var tuning = CombatTuning.Current;
        var player = Holding(Archetype.Sword);
        var set = SwingSets.Of(player.Equipment.MainHand);
        var length = SwingSets.ChainLength(set, tuning);
        // A chain shorter than two blows has no finisher apart from its opener, so nothing could
        // be told apart.
        if (length < 2) return Fail($"the sword's chain is {length} blow long: there is no finisher to mark");
        float? opener = null;
        for (var position = 0; position < length; position++)
        {
            if (!player.TryAttack()) return Fail($"blow {position + 1} of the chain did not begin");
            if (player.SwingChainIndex != position) return Fail($"the chain stands at {player.SwingChainIndex}, not {position}");
            if (player.SwingIsFinisher != (position == length - 1)) return Fail($"blow {position + 1} of {length} says finisher {player.SwingIsFinisher}");
            if (player.SwingBlow != SwingSets.BlowAt(set, position, tuning)) return Fail($"blow {position + 1} swings {player.SwingBlow}, not the table's {SwingSets.BlowAt(set, position, tuning)}");
            if (MathF.Abs(player.SwingDamageScale - SwingSets.Damage(set, position, tuning)) > 1e-5f || MathF.Abs(player.SwingKnockScale - SwingSets.Knock(set, position, tuning)) > 1e-5f)
                return Fail($"blow {position + 1} deals x{player.SwingDamageScale:0.000} and knocks x{player.SwingKnockScale:0.000}, not the spread's x{SwingSets.Damage(set, position, tuning):0.000} and x{SwingSets.Knock(set, position, tuning):0.000}");
            // The first blow's duration is the base. Each later blow must take the opener's
            // duration times its tempo, but never less than MinBlowSeconds. For example, an opener
            // of 0.4 s at tempo 0.8 gives 0.32 s.
            opener ??= player.SwingDuration;
            var wanted = MathF.Max(tuning.MinBlowSeconds, opener.Value * SwingSets.Tempo(set, position, tuning));
            if (MathF.Abs(player.SwingDuration - wanted) > 1e-4f) return Fail($"blow {position + 1} takes {player.SwingDuration:0.000} s, not the opener's {opener:0.000} s at its tempo ({wanted:0.000} s)");
            // Finishing each swing lets the next TryAttack take the chain's next position.
            Finish(player);
        }
        // And the chain opens again after its finisher.
        if (!player.TryAttack() || player.SwingChainIndex != 0 || player.SwingIsFinisher) return Fail("after the finisher the chain did not open again");
        return true;
    }

    private static bool HitStopHolds()
    {
        var hold = CombatTuning.Current.FinisherHitStopSeconds;
        // A hold of a frame or less would floor to zero frames below and test nothing.
        if (hold <= Tick) return Fail($"the hit-stop is {hold:0.000} s, not even a frame");
        var player = Holding(Archetype.Sword);
        if (!player.TryAttack()) return Fail("the swing did not begin");
        // One tick first starts the swing's clock, so the reading taken before the hold is a
        // mid-swing value.
        player.TickTimers(Tick);
        var before = player.SwingTimer;
        // HitStop takes the seconds to hold and the id of the swing to hold. Only the swing with
        // that id is frozen.
        player.HitStop(hold, player.SwingId);
        // For example, a 0.12 s hold is 7.2 frames, so 7 whole frames pass in the hold. The eighth
        // frame must run the swing for 8/60 − 0.12, about 0.0133 s.
        var frames = (int)MathF.Floor(hold / Tick);
        for (var i = 0; i < frames; i++) player.TickTimers(Tick);
        if (MathF.Abs(player.SwingTimer - before) > 1e-5f) return Fail($"the swing's clock moved {player.SwingTimer - before:0.0000} s inside the hit-stop");
        player.TickTimers(Tick);
        var ran = player.SwingTimer - before;
        var rest = (frames + 1) * Tick - hold;
        if (MathF.Abs(ran - rest) > 1e-4f) return Fail($"the frame that ends the hit-stop ran the swing {ran:0.0000} s, not the {rest:0.0000} s left of it");

        // A hold meant for another swing is not this one's.
        var other = Holding(Archetype.Sword);
        other.TryAttack();
        other.TickTimers(Tick);
        var at = other.SwingTimer;
        // SwingId - 1 names an earlier swing. This swing must still advance by at least half a
        // frame.
        other.HitStop(hold, other.SwingId - 1);
        other.TickTimers(Tick);
        if (other.SwingTimer - at < Tick * 0.5f) return Fail("a hit-stop for an earlier swing held this one");

        // And a hold with no swing does not carry into the next.
        var idle = Holding(Archetype.Sword);
        // The hold is asked for before any swing exists. The swing started next must run freely,
        // so the hold does not carry over.
        idle.HitStop(hold, idle.SwingId);
        idle.TryAttack();
        idle.TickTimers(Tick);
        return idle.SwingTimer >= Tick * 0.5f || Fail("a hit-stop asked for with no swing held the next swing");
    }

    private static bool FinisherShown()
    {
        var tuning = CombatTuning.Current;
        var world = new VoxelWorld(null, 4242);
        // A unique folder name under the temp path keeps each run's item database away from any
        // other's files.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_strike_feel_" + Guid.NewGuid()), true);
        var manager = new EntityManager(world, items, 7, null);
        var kicks = new System.Collections.Generic.List<(Vector3 At, float Strength)>();
        // Each SlamLanded event records one camera kick with its point and strength.
        manager.SlamLanded += (at, strength) => kicks.Add((at, strength));

        var player = Holding(Archetype.Sword);
        player.TryAttack();
        player.TickTimers(Tick);
        var before = player.SwingTimer;
        var struck = new Vector3(3f, 101f, 0f);
        manager.ShowFinisher(player, struck);
        // Exactly one kick must fire, at the struck point and with the strength of
        // FinisherCameraKick.
        if (kicks.Count != 1 || kicks[0].At != struck || MathF.Abs(kicks[0].Strength - tuning.FinisherCameraKick) > 1e-6f)
            return Fail($"the finisher gave {kicks.Count} camera kick(s){(kicks.Count > 0 ? $", the first {kicks[0].Strength:0.00} at {kicks[0].At}" : "")}, not one of {tuning.FinisherCameraKick:0.00} at {struck}");
        player.TickTimers(Tick);
        // On the next frame the swinging player's clock must not move, because the finisher has
        // applied the hit-stop.
        if (MathF.Abs(player.SwingTimer - before) > 1e-5f) return Fail("the finisher shown did not hold the swing still");

        var idle = Holding(Archetype.Sword);
        manager.ShowFinisher(idle, struck);
        // The idle player must still get a kick, which makes two in all. The swing it starts
        // afterwards must run freely.
        if (kicks.Count != 2) return Fail("a finisher shown for an idle player gave no camera kick");
        idle.TryAttack();
        idle.TickTimers(Tick);
        return idle.SwingTimer >= Tick * 0.5f || Fail("a finisher shown with no swing held the next swing");
    }
}
