/*
 * Runs five checks that a story fight comes back right from a save. Each check drives a
 * QuestKeeper through Start, Complete, Give, Advance and Finish, and after every step passes it
 * through Reloaded, so WolfPack, SkeletonFight, Journey and Payback read the restored quests and
 * never the live ones. Run adds one for each failing check through Check, which also turns a throw
 * into a failure and prints pass or FAIL with the check's name. A check fails through Say, which
 * prints why and returns false, so a line of the form cond || Say(...) reports only when cond is
 * false. TheRestart needs no quests and reads the death's dials from IntroTuning.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>
/// A story fight taken up again from a save: the quests are written out and read back, and each
/// fight comes back on the stage they say - the wolf pack due again shortly or returning with the
/// wolves already down, the skeleton due or returning, the road's ambush as the fight, PAYBACK's
/// camp and its gunslinger as a death to restart with the kit - and a death in a fight restarts it
/// once the hold and the fade have run.
/// </summary>
public static class FightResumeSelfTest
{
    public static int Run()
    {
        // The total is what Run returns; zero means every check passed.
        int failures = 0;
        failures += Check("THE WOLF PACK COMES BACK AS ITS QUESTS SAY: due again in RestoredDueSeconds when it is next, returning with the wolves already down counted when it is on, and nothing before or after it", ThePack);
        failures += Check("THE SKELETON COMES BACK AS ITS QUESTS SAY: due again when it is next, returning and taught when it is on, nothing otherwise", TheSkeleton);
        failures += Check("THE AMBUSH ON THE ROAD COMES BACK AS THE FIGHT, and a save taken on the road before the ambush is placed comes back as the road", TheRoad);
        failures += Check("PAYBACK'S FIGHT COMES BACK AS A DEATH: on the camp or the gunslinger it restarts with the kit (the kept one, else the player's as it stands), the gunslinger shown on the boss; once PAYBACK is over there is no fight to restart", ThePayback);
        failures += Check("A DEATH IN THE FIGHT RESTARTS IT once the death's hold and its fade have both run, not a moment before", TheRestart);
        return failures;
    }

    /// <summary>
    /// Always returns false, so a failing check can print its reason and fail in a single return
    /// statement.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A throw inside a check is caught, printed with its type and message, and counted as that
        // check's failure, so the checks after it still run.
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>The quests as a save writes them and a load reads them back.</summary>
    private static QuestKeeper Reloaded(QuestKeeper live)
    {
        // Capture and then restore into a fresh keeper, so each check reads only what round-trips
        // through the list of SavedQuest and never the live keeper.
        var saved = new List<SavedQuest>();
        live.CaptureTo(saved);
        var back = new QuestKeeper();
        back.RestoreFrom(saved);
        return back;
    }

    /// <summary>Completes the live objectives of the active quest until <paramref name="id"/> is next (held) or on.</summary>
    private static void CompleteUpTo(QuestKeeper quests, string id, bool held)
    {
        // Each pass completes the current objective; the loop stops once id is current or no
        // objective is left.
        while (quests.Objective is { } objective && objective.Id != id)
        {
            // Looks one objective past Step; null when the current objective is the last.
            var after = quests.Step + 1 < quests.Active.Objectives.Count ? quests.Active.Objectives[quests.Step + 1].Id : null;
            // holdNext is true only on the completion whose next objective is id, so with held set
            // the target is left next rather than on. For example, with objectives A, B, id:
            // completing A passes false and completing B passes true.
            quests.Complete(objective.Id, holdNext: held && after == id);
        }
    }

    private static bool ThePack()
    {
        var quests = new QuestKeeper();
        quests.Start(Quests.Shipwrecked);
        // Before any objective is completed, no pack may be restored at all.
        if (WolfPack.Restored(Reloaded(quests)) is not null) return Say("    a save at the wreck's chest came back with the pack");
        CompleteUpTo(quests, Quests.KillThePackId, held: true);
        // Guards the fixture itself, so a failure here is not mistaken for a fault in restoring.
        if (quests.Next?.Id != Quests.KillThePackId) return Say("    the fixture did not hold the pack as next");
        // A due pack must come back with its clock at RestoredDueSeconds, whatever its clock was
        // live.
        if (WolfPack.Restored(Reloaded(quests)) is not { Stage: PackStage.Due } due || due.Clock != WolfPack.RestoredDueSeconds)
            return Say("    a save with the pack next did not come back due shortly");
        // Give takes up the held pack objective. The two Advance calls then stand for two wolves
        // down, which the restored pack must report as both Down and Counted.
        quests.Give();
        quests.Advance(Quests.KillThePackId);
        quests.Advance(Quests.KillThePackId);
        if (WolfPack.Restored(Reloaded(quests)) is not { Stage: PackStage.Returning } back || back.Down != 2 || back.Counted != 2)
            return Say("    a save with two wolves down did not come back returning with the two counted");
        quests.Advance(Quests.KillThePackId);
        // After a third Advance the save must bring back no pack.
        return WolfPack.Restored(Reloaded(quests)) is null || Say("    a save after the pack came back with the pack");
    }

    private static bool TheSkeleton()
    {
        var quests = new QuestKeeper();
        quests.Start(Quests.Shipwrecked);
        if (SkeletonFight.Restored(Reloaded(quests)) is not null) return Say("    a save at the wreck's chest came back with the skeleton");
        // With held set, the skeleton objective is left next, which must restore as Due.
        CompleteUpTo(quests, Quests.DefeatTheSkeletonId, held: true);
        if (SkeletonFight.Restored(Reloaded(quests)) is not { Stage: SkeletonStage.Due })
            return Say("    a save with the skeleton next did not come back due");
        // Once the skeleton is given, it must come back Returning with Taught set.
        quests.Give();
        if (SkeletonFight.Restored(Reloaded(quests)) is not { Stage: SkeletonStage.Returning, Taught: true })
            return Say("    a save with the skeleton on did not come back returning and taught");
        quests.Complete(Quests.DefeatTheSkeletonId);
        return SkeletonFight.Restored(Reloaded(quests)) is null || Say("    a save after the skeleton came back with it");
    }

    private static bool TheRoad()
    {
        var quests = new QuestKeeper();
        quests.Start(Quests.Shipwrecked);
        // Shipwrecked is finished before BackOnYourFeet starts, which places the save on the road
        // quest.
        quests.Finish();
        quests.Start(Quests.BackOnYourFeet);
        // With held false, the ambush objective is left on rather than next.
        CompleteUpTo(quests, Quests.SurviveTheAmbushId, held: false);
        if (quests.Objective?.Id != Quests.SurviveTheAmbushId) return Say("    the fixture did not reach the ambush");
        // One restored keeper serves all three road checks below.
        var back = Reloaded(quests);
        if (Journey.Restored(back) is not { Stage: JourneyStage.Fight }) return Say("    a save in the ambush did not come back as the fight");
        // With the objective on, RestoredOnTheRoad turns on ambushPlaced alone: true when the
        // ambush is not placed, false once it is.
        if (!Journey.RestoredOnTheRoad(back, ambushPlaced: false)) return Say("    a save on the road before the ambush was placed did not come back as the road");
        if (Journey.RestoredOnTheRoad(back, ambushPlaced: true)) return Say("    a save with the ambush placed came back as the road");
        quests.Complete(Quests.SurviveTheAmbushId);
        return Journey.Restored(Reloaded(quests)) is not { Stage: JourneyStage.Fight } || Say("    a save after the ambush came back as the fight");
    }

    private static bool ThePayback()
    {
        var player = new Player { Position = new Vector3(0f, 101f, 0f) };
        // The town is passed through unread; the check needs only that Restore hands it back
        // unchanged in Town.
        var town = (10, 20, "town");
        var quests = new QuestKeeper();
        quests.Start(Quests.BanditRaid);
        quests.Finish();
        // With BanditRaid finished but Payback not started, Restore must give Stage None, no death
        // and no kit, even when a town is passed.
        if (Payback.Restore(Reloaded(quests), player, null, town) is not { Stage: PaybackStage.None, Died: false, Kit: null })
            return Say("    a save before PAYBACK came back with a fight");
        quests.Start(Quests.Payback);
        // Passing null as the kept kit makes Restore take one from the player as he stands.
        var camp = Payback.Restore(Reloaded(quests), player, null, town);
        if (camp is not { Stage: PaybackStage.Camp, Died: true, BossShown: false } || camp.Kit is not { } kit)
            return Say("    a save on the camp did not come back as a death on the camp with a kit");
        // The kit must copy the player's coins and level and hold a bag of 30 slots.
        if (kit.Coins != player.Coins || kit.Level != player.Level || kit.Bag.Length != 30) return Say("    the kit taken is not the player's as he stands");
        if (camp.Town != town) return Say("    the run forgot its town");
        var kept = CaptainsKit.Take(player);
        // ReferenceEquals shows that the kept kit object itself is returned, not a fresh Take.
        if (!ReferenceEquals(Payback.Restore(Reloaded(quests), player, kept, town)?.Kit, kept)) return Say("    a kept kit did not win over the player's");
        quests.Complete(Quests.ClearTheCampId);
        // Completing ClearTheCamp moves the run to the boss, which still restores as a death but
        // with BossShown set.
        if (Payback.Restore(Reloaded(quests), player, kept, town) is not { Stage: PaybackStage.Boss, Died: true, BossShown: true })
            return Say("    a save on the gunslinger did not come back as a death with the gunslinger shown");
        quests.Finish();
        // Once Payback is finished, the restore must report Done, with no death and no kit.
        return Payback.Restore(Reloaded(quests), player, kept, town) is { Stage: PaybackStage.Done, Died: false, Kit: null }
            || Say("    a save after PAYBACK came back with a fight to restart");
    }

    private static bool TheRestart()
    {
        var dials = IntroTuning.Current;
        // The restart falls due at hold plus fade. For example, with a 2 s hold and a 1 s fade it
        // is due at 3 s, and not at 2.99 s or at 2 s.
        float due = dials.DeathHoldSeconds + dials.DeathFadeSeconds;
        if (Ambush.RestartDue(due - 0.01f, dials)) return Say($"    the restart came {0.01f} s before the hold and the fade had run");
        if (Ambush.RestartDue(dials.DeathHoldSeconds, dials)) return Say("    the restart came at the end of the hold, before the fade");
        // Both the exact moment and a later one must count as due, so the rule holds at the
        // threshold and beyond it.
        return Ambush.RestartDue(due, dials) && Ambush.RestartDue(due + 5f, dials) || Say("    the restart is not due once the hold and the fade have run");
    }
}
