using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using static System.MathF;

namespace Belnozo.Core;

public static partial class SerpentSelfTest
{
    /// <summary>
    /// Every axis the snake's pose has -- a test that compared only the
    /// body's draw and grip amounts would pass two bites that posed the head
    /// the same way, so it would gaze at the wrong spot even as the body
    /// lurched differently.
    /// </summary>
    private static bool Near(SerpentPose a, SerpentPose b, float by = 0.001f) =>
        Abs(a.Rise - b.Rise) < by && Abs(a.Pitch - b.Pitch) < by
      && Abs(a.Lunge - b.Lunge) < by && Abs(a.Side - b.Side) < by
      && Abs(a.Yaw - b.Yaw) < by && Abs(a.Swipe - b.Swipe) < by
      && Abs(a.Sweep - b.Sweep) < by;

    /// <summary>A bite's pose-frame, for asking how a pose would be made.</summary>
    private static SerpentMoment Moment(MobState state = MobState.Chase,
        float windup = 0f, float recover = 0f, int bites = 0,
        string clip = "", float progress = 0f, float reach = 3.6f) =>
        new(true, state, windup, recover, bites, clip, progress, reach, 0f);

    // ---- the four bites -------------------------------------------------

    private static bool TheBiteLurches()
    {
        // The head starts at the raised pose whatever the style; by the
        // instant the strike begins it has coiled back without going forward
        // or sinking; and then it strikes forward to near full reach, with
        // its nose lower than at rest.
        var leans = new List<SerpentPose>();
        for (int style = 0; style < 4; style++)
        {
            var idle = SerpentMoves.BitePose(style, 0f, 3.6f, false, 0f);
            if (!Near(idle, SerpentPose.Raised))
                return Say($"    the {SerpentMoves.BiteNames[style]} does not begin at the raised head: {idle}");
            var wound = SerpentMoves.BitePose(style, 0.72f, 3.6f, false, 0f);
            // The strike is taken to begin at 0.72 of the windup. By then the head may have moved
            // forward no more than CrawlAllowedShare, so all of the forward travel has to fall in
            // the last 28%.
            if (wound.Lunge > CrawlAllowedShare)
                return Say($"    the {SerpentMoves.BiteNames[style]}'s head is {wound.Lunge:0.0} m forward " +
                    "as the strike begins: it has not coiled");
            if (wound.Rise < SerpentMoves.RestRise - 0.01f)
                return Say($"    the {SerpentMoves.BiteNames[style]} sinks as it coils");
            var struck = SerpentMoves.BitePose(style, 1f, 3.6f, false, 0f);
            // A snake does not slow as it strikes: the last part of the
            // windup has to carry the head most of its way.
            var distance = struck.Lunge - wound.Lunge;
            Console.WriteLine($"    {SerpentMoves.BiteNames[style],-20} coils to {wound.Lunge:0.0} m / " +
                $"{wound.Side:0.0} aside / rise {wound.Rise:0.00}, strikes {distance:0.0} m in " +
                $"{(1f - 0.72f) * 100f:0}% of the windup to {struck.Lunge:0.0} m / " +
                $"{struck.Side:0.0} aside, rise {struck.Rise:0.00}, nose {struck.Pitch:0.00}");
            // The range is 0.65 to 1.05 of the 3.6 m reach, so the strike must end between 2.34 m
            // and 3.78 m forward.
            if (struck.Lunge < 3.6f * 0.65f)
                return Say($"    the {SerpentMoves.BiteNames[style]} reaches only {struck.Lunge:0.0} m " +
                    $"of the bite's {3.6f:0.0}");
            if (struck.Lunge > 3.6f * 1.05f)
                return Say($"    the {SerpentMoves.BiteNames[style]} lunges {struck.Lunge:0.0} m, past the bite's {3.6f:0.0}");
            // The strike has to cover at least 1.6 × 1.8 = 2.88 m between 0.72 and 1 of the
            // windup. With a 3.6 m reach, a head still coiled near zero must end up well past the
            // 2.34 m floor checked above.
            if (distance < 1.6f * 1.8f)
                return Say($"    the {SerpentMoves.BiteNames[style]} covers {distance:0.0} m in the strike: it is no lurch");
            if (struck.Pitch >= -0.3f)
                return Say($"    the {SerpentMoves.BiteNames[style]} strikes with its nose no lower than at rest");
            // and it comes back, all the way to the start of the next one
            var released = SerpentMoves.BitePose(style, 0f, 3.6f, true, 0f);
            // The recovery at 0 is compared with the windup at 1 on every axis. Any gap between
            // them would show as a one-frame jump when the bite turns round.
            if (!Near(released, struck))
                return Say($"    the {SerpentMoves.BiteNames[style]}'s recovery does not begin where its windup ended: " +
                    $"{released} against {struck}");
            // The re-coil moves only backwards: a snake's head does not wander
            // forward again while it lowers itself.
            float previousLunge = released.Lunge;
            // The float step of 0.1 can add up to just over 1, so the last sample may be skipped.
            // The pose at exactly 1 is checked on its own below.
            for (float t = 0.1f; t <= 1f; t += 0.1f)
            {
                float lunge = SerpentMoves.BitePose(style, t, 3.6f, true, 0f).Lunge;
                // The small tolerance absorbs float noise, so only a real forward move fails the
                // check.
                if (lunge > previousLunge + 0.0001f)
                    return Say($"    the {SerpentMoves.BiteNames[style]} lunges FORWARD again in its recovery " +
                        $"({previousLunge:0.00} to {lunge:0.00} m)");
                previousLunge = lunge;
            }
            var resting = SerpentMoves.BitePose(style, 1f, 3.6f, true, 0f);
            if (!Near(resting, SerpentPose.Raised))
                return Say($"    the {SerpentMoves.BiteNames[style]} does not retreat to the raised head: {resting}");

            // 0.85 sits between the start of the strike (0.72) and its end (1), so these samples
            // are mid-lurch for every style.
            leans.Add(SerpentMoves.BitePose(style, 0.85f, 3.6f, false, 0f));
        }

        // Four different-looking lurches -- not the one clip played four ways.
        for (int a = 0; a < leans.Count; a++)
            for (int b = a + 1; b < leans.Count; b++)
                if (Near(leans[a], leans[b], 0.15f))
                    return Say($"    the {SerpentMoves.BiteNames[a]} and the {SerpentMoves.BiteNames[b]} " +
                        "are posed alike mid-lurch");

        // And the styles are what the snake is doing, not four independent
        // models: the two hooks go out to opposite sides of the head, by the
        // same distance.
        if (leans[1].Side * leans[2].Side >= 0f ||
            Abs(leans[1].Side + leans[2].Side) > CrawlAllowedShare)
            return Say("    the two hooks are not mirrors of each other");

        // The dive comes down lower than the stab.
        if (leans[3].Rise >= leans[0].Rise)
            return Say("    the dive does not come down lower than the stab");
        return true;
    }

    private static bool TheStylesComeRound()
    {
        // The order is a full cycle of every style, dives dominant, and no
        // two bites in a row open in one style.
        var styles = Enumerable.Range(0, SerpentMoves.BiteOrder.Length)
            .Select(SerpentMoves.BiteStyleOf).ToList();
        // This takes one style per slot of BiteOrder, so it covers a whole cycle of the order.
        if (styles.Distinct().Count() != 4)
            return Say($"    the order [{string.Join(", ", styles)}] does not use all 4 styles");
        // Style 0 must be more common than style 3.
        if (styles.Count(s => s == 0) <= styles.Count(s => s == 3))
            return Say("    the dive is as common as the stab");
        if (styles[0] == styles[1])
            return Say("    the first two bites are thrown in one style");
        // A count of -1 has to map to the last slot of the order rather than fail or pick slot 0.
        if (SerpentMoves.BiteStyleOf(-1) != SerpentMoves.BiteStyleOf(SerpentMoves.BiteOrder.Length - 1))
            return Say("    the order does not wrap for a count before the first bite");

        // And the pose follows the style the serving rolled, on the client
        // too: the same swing seen through the server and through a remote
        // copy is the same pose, every style.
        using var stage = new Stage();
        var db = Library();
        var kind = BossKind(1.05f, db);
        var feet = stage.Stand(0f, 0f);
        var snake = stage.Snake(feet, 0f, kind);
        snake.NetId = 9;
        var copyKind = RemoteMobs.KindOf(db,
            new MobAppeared
            {
                NetId = 9, Design = "grid_serpent", Name = "The Core Serpent",
                HeightMetres = kind.HeightMetres, WidthMetres = kind.WidthMetres, Feet = feet
            });
        // The copy uses the snake's NetId and is a puppet, so its pose comes from what ApplyNet
        // receives. Its seeded Random keeps runs repeatable.
        var copy = new Mob(copyKind, feet, 1, new System.Random(9)) { NetId = 9, IsPuppet = true, Facing = 0f };

        // settling in, so the two sims start alike
        for (int i = 0; i < 30; i++)
        {
            stage.Entities.Update(Dt, stage.Player);
            // Every network pose goes through Through before it is applied, so the copy sees what
            // a client would receive.
            copy.ApplyNet(Through(snake.NetPose()), Dt);
        }

        var seen = new List<int>();
        // A few more turns than the order, so it provably wraps.
        for (int serving = 0; serving < SerpentMoves.BiteOrder.Length + 2; serving++)
        {
            snake.BeginScriptedSwing();
            int style = SerpentMoves.BiteStyleOf(serving);
            seen.Add(style);
            // Twenty-four ticks stop the swing partway through its windup, where the styles differ
            // most.
            for (int i = 0; i < 24; i++)
            {
                snake.SwingScripted(Dt);
                stage.Entities.Update(Dt, stage.Player);
                copy.ApplyNet(Through(snake.NetPose()), Dt);
            }

            // mid wind-up: the server's pose is what arrives
            var serverPose = snake.SerpentPoseNow();
            var seenPose = copy.SerpentPoseNow();
            // The 0.03 allowance covers what is lost between the server's pose and the remote
            // copy's pose.
            if (!Near(serverPose, seenPose, 0.03f))
                return Say($"    bite {serving} (the {SerpentMoves.BiteNames[style]}) mid-windup: " +
                    $"the server's pose {serverPose}, the client's {seenPose}");
            // the pose is the order's style at the wind-up's progress, against
            // half the reach the snake attacks at
            float reach = kind.AttackRange * CombatTuning.Current.MobAttackRangeScale * 0.5f;
            // The progress is clamped to 0..1, because the progress can run past the duration and
            // the pose function takes a share.
            var wanted = SerpentMoves.BitePose(style, Math.Clamp(snake.WindupProgress / snake.WindupDuration, 0f, 1f),
                reach, false, 0f);
            if (!Near(serverPose, wanted, 0.02f))
                return Say($"    bite {serving} was posed {serverPose}, not as the order's " +
                    $"{SerpentMoves.BiteNames[style]} would be ({wanted})");

            // ride the wind-up out, through the lurch, and wait for the head to settle
            int guard = 0;
            // The guard caps the loop at 200 steps, so a snake that never leaves Windup ends the
            // loop instead of hanging it.
            while (snake.State == MobState.Windup && guard++ < 200)
                snake.SwingScripted(Dt);
            for (int i = 0; i < 14; i++)
            {
                stage.Entities.Update(Dt, stage.Player);
                copy.ApplyNet(Through(snake.NetPose()), Dt);
            }
            var serverRest = snake.SerpentPoseNow();
            var seenRest = copy.SerpentPoseNow();
            // The allowance widens to 0.04 here, since the recovery has moved further from the
            // last known pose.
            if (!Near(serverRest, seenRest, 0.04f))
                return Say($"    bite {serving} (the {SerpentMoves.BiteNames[style]}) in the recovery: " +
                    $"the server's pose {serverRest}, the client's {seenRest}");

            // and back to the chase before the next serving
            EntityManager.SetStateForChecks(snake, MobState.Chase);
            for (int i = 0; i < 10; i++)
                stage.Entities.Update(Dt, stage.Player);
        }
        Console.WriteLine($"    {seen.Count} bites in the order [{string.Join(", ", seen.Select(s => SerpentMoves.BiteNames[s]))}], " +
            "each posed alike on the client");
        return true;
    }

    // ---- the crawl's three throws --------------------------------------

    private static bool TheMovesPose()
    {
        // The raised head the quiet hold keeps: every state that is not
        // striking or dead is posed raised.
        foreach (var state in new[] { MobState.Wander, MobState.Chase, MobState.Flee })
        {
            var moment = Moment(state);
            if (!Near(SerpentMoves.PoseOf(moment), SerpentPose.Raised))
                return Say($"    a snake in {state} is not raised");
        }
        var deadMoment = Moment(MobState.Dead);
        // Moment always builds a living frame, so death has to be set here by hand.
        deadMoment = deadMoment with { Alive = false };
        // A dead snake must have a rise of exactly zero, not merely a lower one.
        if (SerpentMoves.PoseOf(deadMoment).Rise != 0f)
            return Say("    a dead snake is posed raised");

        // The tail swipe: the warning, the lash, and the coil.
        static SerpentPose Swipe(float o)
        {
            // Only the clip name and its progress vary. The state is left at Chase, so the pose
            // depends on the clip alone.
            var swiping = Moment(MobState.Chase, 0f, 0f, 0, "tailswipe-mob", o);
            return SerpentMoves.PoseOf(swiping);
        }

        // The warning is a turning of the head: it goes down to the floor and
        // round away from the player, and only then is the arm drawn out.
        // Then the arm lashes round, and the coil is wound once the lash is
        // done, held until the body settles back.
        var whenStood = Swipe(0.2f);
        // At 0.2 of the clip the head must be down at a rise of 0.02 or less, with its nose not
        // raised.
        if (whenStood.Rise > 0.02f || whenStood.Pitch > 0f)
            return Say($"    the head is not on the floor for the swipe's warning: " +
                $"rise {whenStood.Rise:0.00}, nose {whenStood.Pitch:0.00}");
        // The head must be turned at least 0.95π away from the player, which is close to a full
        // half-turn.
        if (whenStood.Yaw < PI * 0.95f)
            return Say($"    the head is not turned away from the player for the warning " +
                $"({whenStood.Yaw:0.00} rad of {PI:0.00})");
        if (whenStood.Swipe > 0.001f)
            return Say($"    the body is drawn out before the swipe");
        // No lash while the arm is drawn out.
        float previous = 0f;
        // Sampling every hundredth up to SweepStart checks that the draw only grows and never
        // jumps.
        for (float t = 0f; t <= SerpentMoves.SweepStart; t += 0.01f)
        {
            var q = Swipe(t);
            if (q.Swipe < previous - 0.0001f)
                return Say($"    the arm is drawn back in while it is being drawn out (at {t:0.00}: {q.Swipe:0.00} " +
                    $"after {previous:0.00})");
            // the draw may cover at most 0.15 of it in one hundredth of the clip
            if (q.Swipe - previous > 0.15f)
                return Say($"    the body snaps out into its arm: {q.Swipe - previous:0.00} of it in one " +
                    $"hundredth of the clip (at {t:0.00})");
            if (q.Sweep > 0.001f)
                return Say($"    the arm is lashing before it is drawn out (at {t:0.00}: {q.Sweep:0.00})");
            previous = q.Swipe;
        }
        var atSweep = Swipe(SerpentMoves.SweepStart);
        // The arm must be at least 0.97 drawn out by the moment the lash starts.
        if (atSweep.Swipe < 0.97f)
            return Say($"    the body is only {atSweep.Swipe:0.00} drawn out when the lash begins");
        // 0.352 is used as a point inside the draw. There the arm must be neither barely started
        // nor already finished.
        var midway = Swipe(0.352f);
        if (midway.Swipe <= 0.1f || midway.Swipe >= 0.95f)
            return Say($"    half way through the draw the body is {midway.Swipe:0.00} drawn out: it should be coming");
        // The lash only ever goes one way, and the arm stays drawn out while
        // it goes round.
        float previousSweep = 0f;
        // From 0.496 up to SwipeStart the lash may only go forward, by at most 0.2 per step, with
        // the arm kept fully out.
        for (float t = 0.496f; t <= SerpentMoves.SwipeStart; t += 0.01f)
        {
            var q = Swipe(t);
            if (q.Sweep < previousSweep - 0.0001f)
                return Say($"    the lash goes back on itself (at {t:0.00}: {q.Sweep:0.00} after {previousSweep:0.00})");
            if (q.Sweep - previousSweep > 0.2f)
                return Say($"    the lash is a snap: {q.Sweep - previousSweep:0.00} of it in one hundredth of the clip " +
                    $"(at {t:0.00})");
            if (q.Swipe < 0.99f)
                return Say($"    the arm is drawn in ({q.Swipe:0.00}) while it is being lashed (at {t:0.00})");
            previousSweep = q.Sweep;
        }
        var atDraw = Swipe(SerpentMoves.SwipeStart);
        if (atDraw.Sweep < 0.99f)
            return Say($"    the lash is only {atDraw.Sweep:0.00} round when it is done");
        var atHit = Swipe(SerpentMoves.HitTime);
        // The blow has to land while the lash is between 0.15 and 0.85 of the way round, not at
        // either end.
        if (atHit.Sweep < 0.15f || atHit.Sweep > 0.85f || atHit.Swipe < 0.99f)
            return Say($"    the blow lands with the lash {atHit.Sweep:0.00} round and the body " +
                $"{atHit.Swipe:0.00} drawn out: it should land as the arm is going round");
        // and the coil is wound once the lash is done, in its own beat, and
        // held until the body settles back
        float previousCoil = 0f;
        // This starts from 0, so the whole lash, before SwipeStart, is also checked for any coil.
        for (float t = 0f; t <= SerpentMoves.SwipeStart + SerpentMoves.CoilHold
            + SerpentMoves.CoilReturn; t += 0.01f)
        {
            var q = Swipe(t);
            if (q.Coil > 0.001f && q.Sweep < 0.99f)
                return Say($"    the tail coils while the lash is still going round (at {t:0.00}: " +
                    $"coil {q.Coil:0.00}, lash {q.Sweep:0.00})");
            if (t < SerpentMoves.SwipeStart - 0.0001f && q.Coil > 0.001f)
                return Say($"    the tail coils before the lash is done (at {t:0.00}: {q.Coil:0.00})");
            if (q.Coil < previousCoil - 0.0001f)
                return Say($"    the coil unwinds while it is winding up (at {t:0.00}: {q.Coil:0.00} after " +
                    $"{previousCoil:0.00})");
            if (q.Coil - previousCoil > 0.2f)
                return Say($"    the tail snaps into its coil: {q.Coil - previousCoil:0.00} of it in one hundredth of " +
                    $"the clip (at {t:0.00})");
            previousCoil = q.Coil;
        }
        var atCoil = Swipe(SerpentMoves.SwipeStart + SerpentMoves.CoilHold);
        if (atCoil.Coil < 0.99f)
            return Say($"    the coil is only {atCoil.Coil:0.00} wound when it should be done");
        var atCoilEnd = Swipe(SerpentMoves.SwipeStart + SerpentMoves.CoilHold
            + SerpentMoves.CoilReturn);
        if (atCoilEnd.Coil < 0.99f)
            return Say($"    the coil is not held until the body settles back");
        // Half of CoilHold after SwipeStart, the coil must be partway wound.
        var coilAway = Swipe(SerpentMoves.SwipeStart + SerpentMoves.CoilHold * 0.5f);
        if (coilAway.Coil <= 0.1f || coilAway.Coil >= 0.95f)
            return Say($"    half way through the coil it is not winding");
        float previousDraw = 1f;
        // For 0.2 of the clip after the coil's return, the arm may only be drawn back in.
        for (float t = SerpentMoves.SwipeStart + SerpentMoves.CoilHold + SerpentMoves.CoilReturn;
             t <= SerpentMoves.SwipeStart + SerpentMoves.CoilHold + SerpentMoves.CoilReturn + 0.2f; t += 0.01f)
        {
            var q = Swipe(t);
            if (q.Swipe > previousDraw + 0.0001f)
                return Say($"    the body is drawn out again while it settles back (at {t:0.00})");
            previousDraw = q.Swipe;
        }
        // Sampling 0.01 before Duration keeps the check inside the clip.
        var atEnd = Swipe(SerpentMoves.Duration - 0.01f);
        if (atEnd.Swipe > CrawlAllowedShare || atEnd.Sweep > CrawlAllowedShare || atEnd.Coil > CrawlAllowedShare)
            return Say($"    the arm is not laid down by the end of the clip");

        // The swipe's clip opens and ends on the raised head.
        foreach (float t in new[] { 0f, 1f })
        {
            var raised = Moment(MobState.Chase, 0f, 0f, 0, "tailswipe-mob", t);
            if (!Near(SerpentMoves.PoseOf(raised), SerpentPose.Raised))
                return Say($"    the tail swipe's clip at {t:0} is not the raised head");
        }

        // ---- the ceiling bite -------------------------------------
        // The head comes UP to strike the ceiling at the throw, and the clip
        // opens and ends on the raised head.
        var atTheStrike = Moment(MobState.Chase, 0f, 0f, 0, "venomfall-mob", 0.5f);
        var falling = SerpentMoves.PoseOf(atTheStrike);
        if (falling.Pitch < 1.4f || falling.Rise < 2.5f)
            return Say($"    at the venom fall's throw the head is not at the ceiling: " +
                $"nose {falling.Pitch:0.00}, rise {falling.Rise:0.00}");
        foreach (float t in new[] { 0f, 1f })
        {
            var raised = Moment(MobState.Chase, 0f, 0f, 0, "venomfall-mob", t);
            if (!Near(SerpentMoves.PoseOf(raised), SerpentPose.Raised))
                return Say($"    the venom fall's clip at {t:0} is not the raised head");
        }

        // ---- the spit -----------------------------------------------
        // The wind-up is low, which no snake's raised head is ...
        var spitting = Moment(MobState.Chase, 0f, 0f, 0, "venomspit", 0.4f);
        var spitWindup = SerpentMoves.PoseOf(spitting);
        // The spit's windup must sit above 0.2 but below 60% of the rest rise.
        if (spitWindup.Rise <= 0.2f || spitWindup.Rise >= SerpentMoves.RestRise * 0.6f)
            return Say($"    the venom spit's head is {spitWindup.Rise:0.00} up: not low-but-not-on-the-floor " +
                $"(the raised head is {SerpentMoves.RestRise:0.00})");
        // ... and it is a head, not the swipe's warning, which is ON the floor
        if (spitWindup.Rise <= whenStood.Rise + 0.2f)
            return Say($"    the venom spit's head is as low as the tail swipe's: on the floor");
        // The head snaps up and forward as the glob leaves.
        var mouthOpen = Moment(MobState.Chase, 0f, 0f, 0, "venomspit", 0.52f);
        var opening = SerpentMoves.PoseOf(mouthOpen);
        // At 0.52, a little after the 0.4 windup sample, the head must be higher than in the
        // windup and forward of its rest position.
        if (opening.Rise <= spitWindup.Rise || opening.Lunge <= 0f)
            return Say($"    the venom spit's head does not snap up and forward as the glob leaves");
        // And the clip ends on the raised head.
        var wrapped = Moment(MobState.Chase, 0f, 0f, 0, "venomspit", 1f);
        if (!Near(SerpentMoves.PoseOf(wrapped), SerpentPose.Raised))
            return Say("    the venom spit does not end on the raised head");

        Console.WriteLine($"    raised {SerpentMoves.RestRise:0.0}; swipe warning on the floor " +
            $"({whenStood.Rise:0.00}), turned {whenStood.Yaw:0.00} rad; spit low " +
            $"({spitWindup.Rise:0.00}); fall at the ceiling (nose {falling.Pitch:0.00}, rise {falling.Rise:0.00})");
        return true;
    }
}
