/*
 * Checks the blow clock, which maps a swing's windup and recovery progress onto a position in each
 * set's blow table. It first samples Mob.BlowClock and Mob.RecoverClock directly for every blow of
 * every set. It then drives a Fighter tick by tick, with a person and with a creature, wielding
 * six fixture items. The live pass records each blow's commit, impact and recovery frames from the
 * mob's state transitions and compares them with SwingContact's wind and impact fractions; for a
 * person it also compares the drawn pose with SwingContact.Sample. The global CombatTuning is
 * swapped for the live pass and swapped back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core
{
    /// <summary>
    /// Self-checks of the creature swing: the blow clock over every set,
    /// walked again through live fights with a person and a creature.
    /// </summary>
    public static partial class CreatureBlowSelfTest
    {
        /// <summary>A fighting body's pose, read the way the carried pass reads it.</summary>
        private static BlowPose? PersonPose(Mob mob)
        {
            // Reads the body's state through SceneRenderer.PersonStateForChecks and hands it to
            // CharacterRig.FightingPose; callers treat a null result as no fighting pose drawn on
            // this frame.
            CharacterState state = SceneRenderer.PersonStateForChecks(mob);
            return CharacterRig.FightingPose(in state, true);
        }

        /// <summary>
        /// The commit fraction picks where the blow is in the table: at 0.6
        /// of the windup the blade is at its wind apex W, at the damage it is
        /// at I, the recovery runs from I to 1, and nothing runs backwards or
        /// jumps on the way. Checked on every blow any set draws, and again
        /// through a live fight below.
        /// </summary>
        private static bool TheBlowClock()
        {
            // Both passes use this commit mark: the pure pass feeds 0.6 straight to the clock, and
            // the live pass waits until WindupProgress reaches 0.6 × WindupDuration.
            const float commit = 0.6f;
            // Counts blows that passed every pure check; the final return compares it with the sum
            // of BlowCount over Sets.
            int buildChecks = 0;
            foreach (SwingSet set in Sets)
            {
                int blows = SwingContact.BlowCount(set);
                for (int blow = 0; blow < blows; blow++)
                {
                    float wind = SwingContact.WindFraction(set, blow);
                    float impact = SwingContact.ImpactFraction(set, blow);
                    if (!(0f < wind && wind < impact && impact < 1f))
                        return Fail(Named(set, blow) + ": W " + wind.ToString("0.000") + " and I " + impact.ToString("0.000") + " are not in order");

                    // The clock takes a windup fraction: 0.6 must land on W and 1 must land on I,
                    // each within 0.01.
                    float atCommit = Mob.BlowClock(set, blow, commit);
                    float atImpact = Mob.BlowClock(set, blow, 1f);
                    if (MathF.Abs(atCommit - wind) > 0.01f)
                        return Fail(Named(set, blow) + ": the blade is at " + atCommit.ToString("0.000")
                            + " as the blow commits, its wind apex W is " + wind.ToString("0.000") + " - the telegraph lies about where the blade is");
                    if (MathF.Abs(atImpact - impact) > 0.01f)
                        return Fail(Named(set, blow) + ": the blade is at " + atImpact.ToString("0.000")
                            + " as the damage lands, its impact I is " + impact.ToString("0.000"));
                    // Compared exactly rather than within a tolerance, so every blow starts from
                    // table position 0.
                    if (Mob.BlowClock(set, blow, 0f) != 0f)
                        return Fail(Named(set, blow) + ": the clock does not start at 0");

                    // previous starts at 0, the value just required at fraction 0, so the step to
                    // frame 1 is measured from the true start.
                    float previous = 0f, greatest = 0f;
                    // 400 even steps of 0.0025 each; a drop of more than 1e-6 counts as running
                    // backwards, and the largest single rise is kept for the jump test.
                    for (int frame = 1; frame <= 400; frame++)
                    {
                        float clock = Mob.BlowClock(set, blow, frame / 400f);
                        if (clock < previous - 1e-6f)
                            return Fail(Named(set, blow) + ": the clock runs backwards at " + (frame / 400f).ToString("0.000"));
                        greatest = MathF.Max(greatest, clock - previous);
                        previous = clock;
                    }
                    // A rise above 0.01 in one step means the blade skips more than a hundredth of
                    // the table between two samples.
                    if (greatest > 0.01f)
                        return Fail(Named(set, blow) + ": the clock jumps " + greatest.ToString("0.000") + " in a 1/400 step of the windup");

                    // The recovery runs from the same blade to the rest: the
                    // player reads the arm still at I the frame the blow is
                    // done.
                    if (MathF.Abs(Mob.RecoverClock(set, blow, 0f) - impact) > 1e-6f
                        || MathF.Abs(Mob.RecoverClock(set, blow, 1f) - 1f) > 1e-6f)
                        return Fail(Named(set, blow) + ": the recovery does not run from I to 1");
                    // Reached only when every check for this blow passed, because each failure
                    // returns at once.
                    buildChecks++;
                }
            }

            // The same is walked through a fight alive, reading the clock at
            // the frame it reaches the commit rather than at an even fraction.
            CombatConfig shipped = CombatTuning.Current;
            // Stays null until the first Swap in the loop below, so the finally block knows
            // whether anything needs swapping back.
            CombatConfig restore = null;
            try
            {
                int blowChecks = 0;
                // Track the largest gaps over all live blows for the summary line; they do not
                // decide pass or fail.
                float worstCommit = 0f, worstImpact = 0f;
                float worstAtCommit = 0f, worstAtImpact = 0f;
                // true runs a person and false a creature; both walk the same six items, which is
                // why the final check doubles the live count.
                foreach (bool person in new[] { true, false })
                {
                    foreach ((string equipId, SwingSet expected) in new[] {
                            ("stone_shortsword", SwingSet.Sword1H),
                            ("iron_arming_sword", SwingSet.Sword2H),
                            ("flint_hand_axe", SwingSet.Axe1H),
                            ("iron_felling_axe", SwingSet.Axe2H),
                            (DaggerFixtureId, SwingSet.Dagger),
                            ("steel_tipped_spear", SwingSet.Spear) })
                    {
                        // The dagger fixture id builds an iron MicroBladeFixture sword instead of
                        // looking an item up; the next check still requires it to resolve to
                        // Dagger.
                        ItemDefinition wielded = equipId == DaggerFixtureId
                            ? MicroBladeFixture.Sword(ForgeMaterial.Iron)
                            : Item(equipId);
                        // Guards the fixture table itself, so that later failures are not reported
                        // under the wrong set.
                        SwingSet wielding = SwingSets.Of(wielded);
                        if (wielding != expected)
                            return Fail(equipId + " swings " + wielding + ", the fixture means " + expected);
                        // Every body chains the whole set before it breathes.
                        CombatConfig swapped = CombatTuning.Swap(new CombatConfig
                        {
                            MobBlowsBeforeBreather = SwingSets.ChainLength(wielding, shipped)
                        });
                        // Each item swaps again with its own chain length; only the first Swap's
                        // return is kept, so the finally block swaps back to that value and not to
                        // a later item's.
                        if (restore == null) restore = swapped;
                        // Re-read after the swap, so chain is the length under the swapped tuning,
                        // and that is how many whole blows must be recorded.
                        CombatConfig tuning = CombatTuning.Current;
                        int chain = SwingSets.ChainLength(wielding, tuning);
                        // The tick length of 1/480 pairs with the 120 × 480 tick cap below and
                        // with fighter.Dt in the breather check.
                        var fighter = new Fighter(
                            person ? PersonKind(2f) : CreatureKind(1.9f, 2f),
                            wielded, 1f / 480f, 0.4f, 1, 64f, null);

                        var records = new List<BlowRecord>();
                        BlowRecord current = null;
                        // Holds the state from before the current Tick; every transition test
                        // compares it with the state after Tick, so it is updated at the end of
                        // each iteration.
                        MobState previous_ = fighter.Mob.State;
                        // 57,600 ticks; the loop ends early once chain records are complete.
                        const int twoMinutes = 120 * 480;
                        for (int i = 0; i < twoMinutes && records.Count < chain; i++)
                        {
                            fighter.Tick();
                            Mob mob = fighter.Mob;

                            // A new swing opens on the state's first frame.
                            if (previous_ != MobState.Windup && mob.State == MobState.Windup)
                            {
                                // A record opens on the first Windup frame; Run takes the cue's
                                // chain length at that moment and is later required to equal
                                // chain.
                                current = new BlowRecord
                                {
                                    Set = mob.SwingSet,
                                    Blow = mob.SwingBlow,
                                    Run = mob.BlowCue.ChainLength,
                                    StartTick = fighter.Ticks,
                                    StartCue = mob.BlowCue
                                };
                            }
                            // The commit frame: the fraction's mark on the
                            // windup.
                            if (current != null && mob.State == MobState.Windup && float.IsNaN(current.Commit)
                                && mob.WindupProgress >= mob.WindupDuration * commit)
                            {
                                // Filled once per blow, because the test above treats NaN as
                                // unset; the first windup frame at or past 0.6 of the duration
                                // wins, e.g. with a 0.5 s windup the first frame at 0.3 s or
                                // later.
                                current.Commit = mob.BlowProgress;
                                current.CommitPose = person ? PersonPose(mob) : null;
                                current.CommitTick = fighter.Ticks;
                            }
                            // The impact frame: the windup just completed
                            // and the recovery opens on it.
                            if (current != null && previous_ == MobState.Windup && mob.State == MobState.Recover)
                            {
                                // The first Recover frame, where BlowProgress should sit on I;
                                // fighter.Hit read here decides Landed.
                                current.Impact = mob.BlowProgress;
                                current.ImpactPose = person ? PersonPose(mob) : null;
                                current.Landed = fighter.Hit;
                                current.LandTick = fighter.Ticks;
                            }
                            // This also runs on the impact frame, so Recover[0] equals Impact and
                            // is later checked against I.
                            if (current != null && mob.State == MobState.Recover)
                                current.Recover.Add(mob.BlowProgress);
                            // The blow ends as the body returns to the chase.
                            if (current != null && previous_ == MobState.Recover && mob.State == MobState.Chase)
                            {
                                // Captured on the Recover to Chase frame, where the blow's
                                // lead-out cue must have just begun, with an age of zero.
                                current.EndCue = mob.BlowCue;
                                current.EndedPose = person ? PersonPose(mob) : null;
                                records.Add(current);
                                current = null;
                            }
                            previous_ = mob.State;
                        }
                        // Fewer records than chain within the tick cap means some blow never ran
                        // windup, recovery and return to chase in full.
                        if (records.Count < chain)
                            return Fail(equipId + ": only " + records.Count + " of " + chain + " blows ran their whole course in two minutes");
                        // A live fight walks the whole set once, each blow in
                        // a run of the chain's length.
                        if (records.Select(r => r.Blow).Distinct().Count() != chain || records.Any(r => r.Run != chain))
                            return Fail(equipId + ": the live fight walked " + Named(records.Select(r => new Wound(r.Set, r.Blow, r.Run, SwingStyle.Stab, 0)))
                                + " - not the whole chain of " + chain + " once");

                        // The clock, read at the frame it reaches each mark.
                        var probe = new BodyContext(0f, false, false, null);
                        // Each recorded blow is checked against its own W and I, not against the
                        // set's first blow.
                        foreach (BlowRecord r in records)
                        {
                            string who = (person ? "a person" : "a creature") + " with " + equipId + ", " + Named(r.Set, r.Blow);
                            float wind = SwingContact.WindFraction(r.Set, r.Blow);
                            float impact = SwingContact.ImpactFraction(r.Set, r.Blow);
                            worstCommit = MathF.Max(worstCommit, MathF.Abs(r.Commit - wind));
                            worstImpact = MathF.Max(worstImpact, MathF.Abs(r.Impact - impact));
                            // NaN means the windup ended before it reached the commit mark.
                            if (float.IsNaN(r.Commit) || MathF.Abs(r.Commit - wind) > 0.01f)
                                return Fail(who + ": at the commit (0.6 of the windup) the blade is at " + r.Commit.ToString("0.000")
                                    + ", its wind apex W is " + wind.ToString("0.000"));
                            if (float.IsNaN(r.Impact) || MathF.Abs(r.Impact - impact) > 0.01f)
                                return Fail(who + ": when the damage lands the blade is at " + r.Impact.ToString("0.000")
                                    + ", its impact I is " + impact.ToString("0.000"));
                            // Every live blow is required to land on the player.
                            if (!r.Landed)
                                return Fail(who + ": the windup completed with the player a metre off and no blow landed");
                            // At least 10 recovery frames, so the order and end checks below have
                            // samples to test.
                            if (r.Recover.Count < 10)
                                return Fail(who + ": only " + r.Recover.Count + " frames of recovery");
                            for (int f = 1; f < r.Recover.Count; f++)
                                if (r.Recover[f] < r.Recover[f - 1] - 1e-6f)
                                    return Fail(who + ": the recovery runs backwards at frame " + f);
                            if (MathF.Abs(r.Recover[0] - impact) > 0.01f)
                                return Fail(who + ": the recovery starts at " + r.Recover[0].ToString("0.000") + ", I is " + impact.ToString("0.000"));
                            // 0.98 rather than 1, since the last sample is the final Recover tick
                            // before the state turns to Chase.
                            if (r.Recover[^1] < 0.98f)
                                return Fail(who + ": the recovery ends at " + r.Recover[^1].ToString("0.000") + ", short of 1 - the blow never finishes");

                            // The blow's lead-out: its own carrier kind, its
                            // own length, and an age of zero on the end frame.
                            SwingCue end = r.EndCue;
                            // Two-handed sets take SwingLeadSecondsTwoHand, all others the
                            // one-hand length.
                            float lead = SwingSets.BothHands(r.Set)
                                ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;
                            // The cue must be inactive and its last entry must be this same blow
                            // at progress 1 (within 1e-6); otherwise the else branch reports the
                            // cue's fields.
                            if (!end.Active && end.Last.Kind == EntryKind.Blow && end.Last.Set == r.Set
                                && end.Last.Blow == r.Blow && !(MathF.Abs(end.Last.Progress - 1f) > 1e-6f))
                            {
                                if (MathF.Abs(end.LeadSeconds - lead) > 1e-6f)
                                    return Fail(who + ": its lead-out is " + end.LeadSeconds.ToString("0.000")
                                        + " s, the set's is " + lead.ToString("0.000") + " s");
                                if (end.LeadAge > 0.0001f)
                                    return Fail(who + ": the lead-out's age is " + end.LeadAge.ToString("0.0000") + " on the end frame, it must be zero");
                            }
                            else
                                return Fail(who + ": the recovery did not end in the lead-out of the blow (cue Active " + end.Active
                                    + ", Last " + end.Last.Kind + " " + end.Last.Set + "." + end.Last.Blow + " at " + end.Last.Progress.ToString("0.000") + ")");

                            if (person)
                            {
                                // The drawn pose against the table, at the
                                // commit and at the landing.
                                BlowPose cold = default;
                                BlowPose tableAtCommit = SwingContact.Sample(
                                    r.Set, r.Blow, wind, in cold, 0f, tuning, in probe, r.Run);
                                BlowPose tableAtImpact = SwingContact.Sample(
                                    r.Set, r.Blow, impact, in cold, 0f, tuning, in probe, r.Run);
                                BlowPose drawnAtCommit = r.CommitPose
                                    ?? throw new InvalidOperationException("a person's windup drew no fighting pose at the commit");
                                BlowPose drawnAtImpact = r.ImpactPose
                                    ?? throw new InvalidOperationException("a person's recovery drew no fighting pose at the landing");
                                // The gap is the larger of the A and Yw differences; closure caps
                                // both at 0.05, which the summary line reports in radians.
                                float atCommit = MathF.Max(
                                    MathF.Abs(drawnAtCommit.A - tableAtCommit.A), MathF.Abs(drawnAtCommit.Yw - tableAtCommit.Yw));
                                float atImpactFrame = MathF.Max(
                                    MathF.Abs(drawnAtImpact.A - tableAtImpact.A), MathF.Abs(drawnAtImpact.Yw - tableAtImpact.Yw));
                                worstAtCommit = MathF.Max(worstAtCommit, atCommit);
                                worstAtImpact = MathF.Max(worstAtImpact, atImpactFrame);
                                const float closure = 0.05f;
                                if (atCommit > closure)
                                    return Fail(who + ": at the commit the drawn blade is " + atCommit.ToString("0.000")
                                        + " off the table's wind apex (A " + drawnAtCommit.A.ToString("0.000") + " / " + tableAtCommit.A.ToString("0.000")
                                        + ", Yw " + drawnAtCommit.Yw.ToString("0.000") + " / " + tableAtCommit.Yw.ToString("0.000") + ")");
                                if (atImpactFrame > closure)
                                    return Fail(who + ": when the damage lands the drawn blade is " + atImpactFrame.ToString("0.000")
                                        + " off the table's impact (A " + drawnAtImpact.A.ToString("0.000") + " / " + tableAtImpact.A.ToString("0.000")
                                        + ", Yw " + drawnAtImpact.Yw.ToString("0.000") + " / " + tableAtImpact.Yw.ToString("0.000") + ")");

                                // The lead-out starts where the blow ended,
                                // walked from the resting pose's entry.
                                BlowPose last = r.EndedPose
                                    ?? throw new InvalidOperationException("a person's end frame drew no lead-out pose");
                                // Rest poses read from the mob's current state feed StartPose with
                                // the end cue; the blow is then sampled at fraction 1 from that
                                // start with the cue's EntryChain.
                                CharacterState restState = SceneRenderer.PersonStateForChecks(fighter.Mob);
                                BlowPose rest = CharacterRig.RestPose(in restState, true);
                                CharacterState otherRestState = SceneRenderer.PersonStateForChecks(fighter.Mob);
                                BlowPose otherRest = CharacterRig.RestPose(in otherRestState, true);
                                BlowPose firstCue = SwingContact.StartPose(in end, in rest, in otherRest, tuning, in probe);
                                BlowPose entry = SwingContact.Sample(
                                    r.Set, r.Blow, 1f, in firstCue, SwingContact.EntryChain(in end),
                                    tuning, in probe, end.ChainLength);
                                BlowPose walked = SwingContact.Folded(in entry);
                                // Both poses go through Folded before comparing, so A and Yw are
                                // compared in the same form.
                                last = SwingContact.Folded(in last);
                                if (MathF.Abs(last.A - walked.A) > 0.05f || MathF.Abs(last.Yw - walked.Yw) > 0.05f)
                                    return Fail(who + ": the lead-out starts at A " + last.A.ToString("0.000") + " / Yw " + last.Yw.ToString("0.000")
                                        + ", the blow ended at " + walked.A.ToString("0.000") + " / " + walked.Yw.ToString("0.000"));
                            }
                        }

                        // The breather lands between chains: a person still
                        // draws the last blow's lead-out until the cue's own
                        // clock runs it out.
                        if (person)
                        {
                            // Same one-hand or two-hand choice as above, now for the wielded set.
                            float lead = SwingSets.BothHands(wielding)
                                ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;
                            Mob mob = fighter.Mob;
                            bool masked = false, carried = false;
                            // Allows the lead-out's length in ticks plus 40 spare ticks; e.g. a
                            // 0.25 s lead at 1/480 s gives about 120 + 40 = 160 ticks.
                            int cap = (int)(lead / fighter.Dt) + 40;
                            // Stops as soon as the mob leaves Chase, so only the breather after
                            // the last blow is observed.
                            for (int i = 0; i < cap && mob.State == MobState.Chase; i++)
                            {
                                SwingCue cue = mob.BlowCue;
                                float age = cue.LeadAge;
                                BlowPose? drawn = PersonPose(mob);
                                // masked: a pose is still drawn while the lead-out runs; carried:
                                // none is drawn after it has run out; no pose more than two ticks
                                // (about 0.0042 s) before the end fails.
                                if (age < lead - 1e-4f && drawn != null)
                                    masked = true;
                                if (age > lead + 1e-3f && drawn == null)
                                    carried = true;
                                if (age < lead - 2f * fighter.Dt && drawn == null)
                                    return Fail(equipId + ": the lead-out vanished at age " + age.ToString("0.000") + " of " + lead.ToString("0.000") + " s");
                                fighter.Tick();
                            }
                            // A drawn lead-out is required; carried only changes the printed line.
                            if (!masked)
                                return Fail(equipId + ": a person drew no lead-out after its blow");
                            Console.WriteLine("    " + equipId + ": " + records.Count + " blows, led out of over "
                                + lead.ToString("0.00") + " s" + (carried ? " and then the carry" : ""));
                        }
                        // Adds this body's records for this item, normally chain of them, to the
                        // live total.
                        blowChecks += records.Count;
                    }
                }
                Console.WriteLine("    " + buildChecks + " blows' clocks pure; " + blowChecks + " live (two bodies): the blade " + worstCommit.ToString("0.0000")
                    + " off W at the commit and " + worstImpact.ToString("0.0000") + " off I at the landing;"
                    + " the person's drawn pose " + worstAtCommit.ToString("0.000") + " / " + worstAtImpact.ToString("0.000") + " rad off the table's keys there");
                // Both totals must match, e.g. sets with chain lengths 3, 2 and 4 need 2 × 9 = 18
                // live blows.
                return buildChecks == Sets.Sum(SwingContact.BlowCount)
                    && blowChecks == 2 * Sets.Sum(s => SwingSets.ChainLength(s, shipped));
            }
            finally
            {
                // Runs on every exit, failures included, but swaps back only if the live pass
                // reached a swap.
                if (restore != null) CombatTuning.Swap(restore);
            }
        }
    }
}
