/*
 * Checks, against live ticking fighters, how creatures and people behave in combat. One test hits
 * a mob partway through its first blow's recovery. It then ticks through the flinch, checking that
 * the recovery's clock stays frozen, that the cue records the cut and leads out over the
 * configured time, that no arm pose jumps, and that the AI leaves recovery and picks its next blow
 * as an unhit twin does. A second check winds up four runs of blows and compares each blow with
 * the configured chain length, opener, finisher and style. A third compares a held weapon's
 * guarded and unguarded matrices against the floor clearance, adding to shared tallies and
 * throwing GuardFailed on a breach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// A creature hit in the middle of its swing still cuts where the recovery was: the freeze holds
/// the recovery, the lead-out leads out over swingCutLeadSeconds, and the recovery's remainder and
/// the next blow are what the AI had made of the swing, untouched.
/// </summary>
public static partial class CreatureBlowSelfTest
{
    /// <summary>
    /// Returns true only when all 24 cases pass; every failed check returns Fail's result at once,
    /// and checks whose messages start with "FLOOR" mean the fixture never reached the state being
    /// tested.
    /// </summary>
    static bool AFlinchInTheRecoveryLeadsOut()
    {
        // Swap hands back the tuning it replaced, and the finally restores it, so a case that
        // fails or throws never leaves the FlinchEveryHit tuning in place for later tests.
        CombatConfig saved = CombatTuning.Swap(FlinchEveryHit());
        try
        {
            CombatConfig C = CombatTuning.Current;
            float lead = C.SwingCutLeadSeconds, flinch = C.MobFlinchSeconds;
            int cases = 0;
            float worstStep = 0, worstLead = 0;
            bool[] people = { true, false };
            for (int b = 0; b < people.Length; b++)
            {
                bool asPerson = people[b];
                // Four weapons, three hit points and two kinds of mob make the 24 cases counted by
                // the inner loop's cases++.
                foreach ((string id, float[] fractions) in new[]
                    { ("stone_shortsword", new[] { 0.10f, 0.5f, 0.9f }),
                      ("iron_arming_sword", new[] { 0.10f, 0.5f, 0.9f }),
                      ("flint_hand_axe", new[] { 0.10f, 0.5f, 0.9f }),
                      ("iron_felling_axe", new[] { 0.10f, 0.5f, 0.9f }) })
                for (int fr = 0; fr < fractions.Length; fr++, cases++)
                {
                    float hitAt = fractions[fr];
                    ItemDefinition weapon = Item(id);
                    SwingSet set = SwingSets.Of(weapon);
                    MobKind kind = asPerson ? PersonKind(2f) : CreatureKind(1.9f, 2f);
                    string what = $"{(asPerson ? "a person" : "a creature")} with {id} flinched at {hitAt:0.00} of its first blow's recovery";
                    Fighter mob = new(kind, weapon);
                    List<BlowPose> recovery = new();
                    // Runs the fighter until its recovery reaches hitAt, within 7200 steps; for a
                    // person, every recovery pose seen on the way is kept, so the frames just
                    // before the cut can later be checked for pops.
                    if (!mob.Until(r => { if (asPerson && r.Mob.State == MobState.Recover
                                && PersonPose(r.Mob) is BlowPose reached) recovery.Add(reached);
                            return r.Mob.State == MobState.Recover && r.Mob.RecoverFraction >= hitAt; },
                        7200)) return Fail("FLOOR: " + what + ": the recovery was never reached");
                    Mob m = mob.Mob;
                    int blow = m.SwingBlow;
                    float recoverAt = m.BlowProgress;
                    // Time still owed to the recovery: a RecoverFraction of 0.5 on a 0.4 s
                    // RecoverDuration leaves 0.2 s, which the AI should still spend after the
                    // freeze.
                    float remainder = (1 - m.RecoverFraction) * m.RecoverDuration;
                    // A creature has no person pose, so default stands in and is never compared.
                    BlowPose poise = asPerson ? PersonPose(m) ?? throw new InvalidOperationException("no pose in the recovery") : default;
                    if (!m.IsBlowing)
                        return Fail("FLOOR: " + what + ": the blow was not being drawn");
                    // The fight with no hit: the chain is the position's alone to set.
                    List<Wound> free = Windups(new Fighter(kind, weapon), 2, 7200);
                    if (free.Count < 2) return Fail($"FLOOR: {what}: the twin threw {free.Count} blows");
                    m.ApplyDamage(0.01f, Vector3.Zero, mob.Walker); // a flinch the creature takes: it must stick, not clash
                    // The freeze must last at least MobFlinchSeconds, allowing 1e-4 s of float
                    // slack.
                    if (m.FlinchFor < flinch - 1e-4f)
                        return Fail($"FLOOR: {what}: the hit did not flinch the creature (frozen for {m.FlinchFor:0.000} s)");
                    // The mob's state is the AI's: the freeze holds the recovery pose, it does not take the AI away.
                    if (m.State != MobState.Recover)
                        return Fail($"{what}: the flinch took the creature out of its recovery ({m.State}) - the AI's state does not move");
                    SwingCue cue = m.BlowCue;
                    // On the cut frame the cue must be inactive, with its last entry still naming
                    // this blow of this set; otherwise the follow-through either stays drawn or
                    // jumps to the carry.
                    if (cue.Active || cue.Last.Kind != EntryKind.Blow || cue.Last.Set != set || cue.Last.Blow != blow)
                        return Fail($"{what}: the cue did not keep the cut blow - the follow-through is frozen on the screen or snapped to the carry (Active {cue.Active}, Last {cue.Last.Kind} {cue.Last.Set}.{cue.Last.Blow})");
                    if (MathF.Abs(cue.Last.Progress - recoverAt) > 1e-4f)
                        return Fail($"{what}: the cut was recorded at {cue.Last.Progress:0.0000}, the recovery was at {recoverAt:0.0000}");
                    // The lead-out must last exactly SwingCutLeadSeconds and must start at age
                    // zero on the cut frame.
                    if (MathF.Abs(cue.LeadSeconds - lead) > 1e-6f)
                        return Fail($"{what}: led out over {cue.LeadSeconds:0.000} s, the cut lead is swingCutLeadSeconds {lead:0.000}");
                    if (cue.LeadAge > 1e-4f)
                        return Fail($"{what}: the lead-out's age is {cue.LeadAge:0.0000} on the cut frame");
                    List<BlowPose> freeze = new();
                    if (asPerson)
                    {
                        if (PersonPose(m) is not BlowPose cut)
                            throw new InvalidOperationException(what + ": no lead-out pose on the cut frame - the body snapped to the carry");
                        (float drift, string wheres) = DrawnStruckSelfTest.PoseApart(poise, cut);
                        if (drift > 1e-3f)
                            return Fail($"{what}: the lead-out's first pose is {drift:0.0000} off the last recovery frame's ({wheres}) - it pops on the cut");
                        // The pop check's sequence starts with the last five recovery frames and
                        // the cut frame.
                        freeze.AddRange(recovery.TakeLast(5));
                        freeze.Add(cut);
                    }
                    // The recovery fraction at the hit must not move while FlinchFor is positive,
                    // since the freeze pauses the AI's timing without replacing it.
                    float recovery1 = m.RecoverFraction;
                    int exitTicks = 0, leadEnded = -1;
                    bool sawLead = false;
                    // Gives the freeze plus the remainder 1.5 s of headroom in 120 Hz steps: a 0.3
                    // s flinch and a 0.2 s remainder allow 240 ticks.
                    for (; exitTicks < (int)((flinch + remainder + 1.5f) / (1f / 120f)); exitTicks++)
                    {
                        mob.Tick();
                        if (m.FlinchFor > 0f)
                        {
                            if (m.State != MobState.Recover)
                                return Fail($"{what}: the creature left its recovery inside the freeze ({m.State})");
                            if (MathF.Abs(m.RecoverFraction - recovery1) > 1e-4f)
                                return Fail($"{what}: the recovery's clock moved inside the freeze ({recovery1:0.0000} -> {m.RecoverFraction:0.0000}) - the AI's timing is untouched");
                        }
                        SwingCue now = m.BlowCue;
                        // Once the lead-out is a sixtieth of a second past its length, with the
                        // freeze still running, nothing may be drawn; sawLead records that the
                        // freeze outlasted the lead-out, so this was actually observed.
                        if (m.FlinchFor > 0f && now.LeadAge >= lead + 1f / 60f)
                        {
                            if (now.Active) return Fail($"{what}: the follow-through is drawn again {now.LeadAge:0.000} s into the freeze - it stands frozen");
                            if (asPerson && PersonPose(m) != null)
                                return Fail($"{what}: a lead-out pose is still drawn {now.LeadAge:0.000} s into the freeze (the cut lead is {lead:0.00} s)");
                            sawLead = true;
                        }
                        if (asPerson)
                        {
                            // When no blow pose is drawn, the rest pose is appended, so the pop
                            // check also covers the hand-off from lead-out to rest; the 400 cap
                            // bounds the list.
                            if (PersonPose(m) is BlowPose posed) freeze.Add(posed);
                            else if (freeze.Count > 0 && freeze.Count < 400)
                                freeze.Add(CharacterRig.RestPose(Rendering.SceneRenderer.PersonStateForChecks(m), true));
                        }
                        // leadEnded is the 1-based tick on which the AI left recovery, which turns
                        // into the elapsed time below.
                        if (m.State != MobState.Recover) { leadEnded = exitTicks + 1; break; }
                    }
                    if (!sawLead) return Fail("FLOOR: " + what + ": the freeze ended before the lead-out could be read");
                    if (leadEnded < 0) return Fail($"{what}: the creature never left its recovery");
                    if (asPerson) // no pop on the cut: every arm pose curve of the complete first swing after the freeze
                    {
                        (string, Func<BlowPose, float>)[] arms =
                        {
                            ("arm A", p => p.A), ("yaw", p => p.Yw), ("blade pitch", p => p.Pitch),
                            ("roll", p => p.Roll), ("waist twist", p => p.Twist), ("waist bend", p => p.Bend),
                            ("turn", p => p.Turn),
                        };
                        // The window is the six opening frames, the lead-out's length in ticks,
                        // and 12 more frames of settling.
                        List<BlowPose> at = freeze.Take(6 + (int)(lead / (1f / 120f)) + 12).ToList();
                        foreach ((string name, Func<BlowPose, float> value) in arms)
                        {
                            List<float> steps = new();
                            for (int s = 1; s < at.Count; s++) steps.Add(MathF.Abs(value(at[s]) - value(at[s - 1])));
                            for (int s = 0; s < steps.Count; s++)
                            {
                                // A step counts as a pop when it exceeds 1.5 times its larger
                                // neighbour plus 0.02 rad: with neighbours of 0.04 and 0.02 the
                                // limit is 0.08, so a 0.1 step fails.
                                float ease = MathF.Max(s > 0 ? steps[s - 1] : 0f, s + 1 < steps.Count ? steps[s + 1] : 0f);
                                if (steps[s] > 1.5f * ease + 0.02f)
                                    return Fail($"{what}: the {name} pops - step {s} moves {steps[s]:0.000} rad against its neighbours' {ease:0.000}");
                                worstStep = MathF.Max(worstStep, steps[s]);
                            }
                        }
                    }
                    // Each loop tick counts as 1/120 s here, and the exit must land within three
                    // ticks (25 ms) of the freeze plus the remainder.
                    float enterAt = leadEnded * (1f / 120f), resumeAt = flinch + remainder;
                    worstLead = MathF.Max(worstLead, MathF.Abs(enterAt - resumeAt));
                    if (MathF.Abs(enterAt - resumeAt) > 3 * (1f / 120f))
                        return Fail($"{what}: the creature left its recovery {enterAt:0.000} s after the hit, the freeze ({flinch:0.00} s) plus what was left of the recovery ({remainder:0.000} s) is {resumeAt:0.000} s");
                    // The chain: the AI's next blow is what it would have thrown without the hit.
                    List<Wound> aftered = new();
                    MobState prev = m.State;
                    // Ticks for up to 3600 steps until the first entry into Windup, recording that
                    // blow the same way the twin's blows were recorded.
                    for (int t = 0; t < 3600 && aftered.Count < 1; t++)
                    {
                        mob.Tick();
                        if (m.State == MobState.Windup && prev != MobState.Windup)
                            aftered.Add(new Wound(m.SwingSet, m.SwingBlow, m.BlowCue.ChainLength, m.SwingStyle, mob.Ticks));
                        prev = m.State;
                    }
                    if (aftered.Count == 0) return Fail("FLOOR: " + what + ": no next blow was ever wound up");
                    // free[1] is compared because free[0] matches the blow already thrown before
                    // the hit.
                    if (aftered[0].Blow != free[1].Blow || aftered[0].Set != free[1].Set)
                        return Fail($"{what}: the next blow is {Named(aftered[0].Set, aftered[0].Blow)}, the fight with no hit throws {Named(free[1].Set, free[1].Blow)} - a flinch in the recovery takes nothing back");
                }
            }
            Console.WriteLine($"    {cases} flinches in the recovery (four weapons, early, half way and late, a person and a designed creature): " +
                $"each cut where the recovery was and led out of over {lead:0.00} s inside the {flinch:0.00} s freeze, no frame a pop (widest step {worstStep:0.000} rad)," +
                $" the recovery's remainder and the chain exactly as before (the AI leaves its recovery within {worstLead * 1000f:0} ms of freeze + remainder)");
            // Each case that gets this far has passed, so reaching 24 means every weapon, fraction
            // and kind ran.
            return cases == 24;
        }
        finally { CombatTuning.Swap(saved); }
    }

    /// <summary>The chain check's count of blows walked, across its fights.</summary>
    internal struct dtk
    {
        /// <summary>
        /// Raised by the number of blows checked each time CheckChainRuns succeeds.
        /// </summary>
        public int walked;
    }

    /// <summary>
    /// Tally shared across CheckGuardedFrame calls: the floor clearance and knee band, the lowest
    /// guarded and free tips with labels, per-key minima, frame counts, and the largest pitch
    /// change.
    /// </summary>
    internal struct dts
    {
        public CombatConfig tuning;
        public float floorMetres, knee, lowestGuarded, lowestFree, biggest;
        public int frames, clear, engaged;
        public string lowestWhere, freeWhere;
        /// <summary>
        /// Must be set to a dictionary before CheckGuardedFrame, which indexes it on every frame.
        /// </summary>
        public Dictionary<string, (float Guarded, float Free)> lowestPer;
    }

    /// <summary>
    /// The limb that holds the weapon: its grip, body metrics, joint and the hand-cell point used
    /// for hand height.
    /// </summary>
    internal struct dtt
    {
        public MobGrip grip;
        public CreatureHold.Metrics body;
        public Vector3 joint, handCell;
    }

    /// <summary>
    /// The held item: its key, frame, scale, reach units, length in metres, tip point, hold style
    /// and whether it is one-handed.
    /// </summary>
    internal struct dtu
    {
        public string key;
        public ItemFrame frame;
        public float itemScale, farUnits, lengthMetres;
        public Vector3 tip;
        public CharacterRig.HeldStyle style;
        public bool oneHand;
    }

    static readonly SwingSet[] Sets = [SwingSet.Sword1H, SwingSet.Sword2H, SwingSet.Axe1H, SwingSet.Axe2H, SwingSet.Dagger, SwingSet.Spear];

    /// <summary>
    /// Winds up four runs of a creature's blows with the given weapon and checks them against the
    /// configured chain length: each run opens on the weapon's own swing and ends on the finisher in
    /// its family's style, and walks the named blows where they are given. Null when the runs hold,
    /// else what went wrong.
    /// </summary>
    static string CheckChainRuns(string who, MobKind kind, ItemDefinition weapon, ItemDefinition? off, int dial, string[] literal, ref dtk tally)
    {
        CombatConfig C = CombatTuning.Current;
        SwingSet s = SwingSets.Of(weapon, off);
        // run is the configured chain length for this set, and finisher is the set's last blow
        // index.
        int run = Mob.RunLength(s, C);
        int finisher = SwingContact.BlowCount(s) - 1;
        // Two-handed sets close with their sweep ahead of the axe check, so a two-handed axe closes with
        // the sweep, not the overhead chop.
        SwingStyle closing = SwingSets.TwoHanded(s) ? SwingStyle.SweepLeft : CreatureBlowSelfTest.IsAxeFamily(s) ? SwingStyle.Overhead : SwingStyle.Stab;
        // A fixture with runs of two or more must name exactly one blow per position in the run.
        if (dial >= 2 && (literal == null || literal.Length != dial))
            return $"{who}: the fixture names {literal?.Length ?? 0} blows for a run of {dial}";
        int throws = dial * 4;
        // The 1/60 s step makes 14,400 ticks the four minutes named in the failure message.
        List<Wound> walked = Windups(new Fighter(kind, weapon, 1f / 60f, offHand: off), throws, 14_400);
        if (walked.Count < throws) return $"{who}: only {walked.Count} of {throws} blows were wound up in four minutes - the fixture ran dry";
        for (int q = 0; q < throws; q++)
        {
            // o is the blow's position within its run; q / dial + 1 is the run's number.
            int o = q % dial;
            Wound got = walked[q];
            if (got.Set != s) return $"{who}: blow {q + 1} was wound up on the {got.Set} chain, the weapon in the hand swings {s}";
            if (got.Run != run) return $"{who}: blow {q + 1}'s cue carries a chain length of {got.Run}, the run is {run} - the settle would aim at the wrong next blow";
            string drawn = SwingContact.BlowName(got.Set, got.Blow);
            // For a single-blow run the expected blow alternates between opener 0 and the finisher
            // by parity.
            string asked = dial >= 2 ? literal![o] : SwingContact.BlowName(s, q % 2 == 0 ? 0 : finisher);
            if (drawn != asked) return $"{who}: blow {q + 1} (the {o + 1}{Ordinal(o + 1)} of its run of {dial}) was the {Named(got.Set, got.Blow)}, the run walks the {asked} - walked {Named(walked.Take(Math.Min(throws, 2 * dial)))}";
            // A negative position means the blow is absent from the chain once it is cut to run
            // blows.
            if (SwingSets.PositionOf(s, got.Blow, run) < 0)
                return $"{who}: blow {q + 1} was the {Named(got.Set, got.Blow)}, which the chain shortened to {run} does not hold";
            if (got.Style != SwingSets.ContactClass(s, got.Blow)) return $"{who}: blow {q + 1}'s style {got.Style} does not mirror its contact class {SwingSets.ContactClass(s, got.Blow)}";
            if (dial >= 2 && o == 0 && got.Blow != 0) return $"{who}: a run opened on the {Named(got.Set, got.Blow)}, not the weapon's own swing";
            if (dial >= 2 && o == dial - 1)
            {
                if (got.Blow != finisher) return $"{who}: run {q / dial + 1} ended on the {Named(got.Set, got.Blow)}, not the finisher ({Named(s, finisher)})";
                if (got.Style != closing) return $"{who}: the finisher of run {q / dial + 1} is a {got.Style}, the {(SwingSets.TwoHanded(s) ? "two-handed " : "")}{(CreatureBlowSelfTest.IsAxeFamily(s) ? "axe" : "sword")} family finishes with a {closing}";
            }
            // Only the last position in a run may be the finisher.
            if (dial >= 2 && o < dial - 1 && got.Blow == finisher) return $"{who}: blow {q + 1} (the {o + 1}{Ordinal(o + 1)} of a run of {dial}) was the finisher";
        }
        // Compares each of the four runs as a whole against the named blows joined with commas.
        if (literal != null)
            for (int r = 0; r < 4; r++)
            {
                string run4 = Named(walked.Skip(r * dial).Take(dial));
                string asked4 = string.Join(", ", literal);
                if (run4 != asked4) return $"{who}: run {r + 1} walked {run4}, not {asked4}";
            }
        // A single-blow run never chains: the opener and the finisher alternate by run.
        if (dial == 1 && !(walked.Select((w, n) => w.Blow == SwingSets.BlowAt(s, n % 2, 2)).All(x => x)
            && walked[0].Blow == 0 && walked[1].Blow == finisher))
            return who + ": single-blow runs walked " + Named(walked) + " - they should alternate the opener and the finisher";
        // Only fights that pass every check add their blows to the tally.
        tally.walked += throws;
        Console.WriteLine($"    {who}: {Named(walked.Take(Math.Min(throws, dial == 1 ? 4 : dial)))} ... x{4}");
        return null;
    }

    internal static bool IsAxeFamily(SwingSet s) => SwingSets.AxeFamily(s);

    /// <summary>
    /// The carried matrix passes farUnits, so the floor guard applies; the unguarded one omits it.
    /// Their tips, halved as here, are compared with floorMetres.
    /// </summary>
    static void CheckGuardedFrame(Rendering.CreatureHold.ShooterState state, string what, ref dts tally, ref dtt limb, ref dtu held)
    {
        // SwingTurn is refreshed from the grip first so both transforms and the later limb matrix
        // read the same turn.
        state = state with { SwingTurn = CreatureHold.SwingTurnOf(state, limb.grip) };
        Matrix4x4 carried = CreatureHold.HeldItemTransform(in limb.grip, state,
            in limb.body, held.style, held.frame.WorldHeight, held.itemScale, held.frame.LocalPivot, held.frame.Scale, null, held.farUnits),
            unguarded = CreatureHold.HeldItemTransform(in limb.grip, state,
                in limb.body, held.style, held.frame.WorldHeight, held.itemScale, held.frame.LocalPivot, held.frame.Scale);
        float tipNow = Vector3.Transform(held.tip, carried).Y / 2f, tipThen = Vector3.Transform(held.tip, unguarded).Y / 2f;
        if (tipNow < tally.lowestGuarded) { tally.lowestGuarded = tipNow; tally.lowestWhere = held.key + ", " + what; }
        if (tipThen < tally.lowestFree) { tally.lowestFree = tipThen; tally.freeWhere = held.key + ", " + what; }
        (float worst, float open) = tally.lowestPer.GetValueOrDefault(held.key, (float.MaxValue, float.MaxValue));
        tally.lowestPer[held.key] = (MathF.Min(worst, tipNow), MathF.Min(open, tipThen));
        tally.frames++;
        // A guarded tip more than 5 mm below the floor clearance is a failure even when the guard
        // engaged.
        if (tipNow < tally.floorMetres - 0.005f)
            throw new GuardFailed($"{held.key}, {what}: the drawn tip is {tipNow:0.000} m, under the floor clearance {tally.floorMetres:0.000} m (unguarded {tipThen:0.000} m)");
        // Above the floor plus the knee band the guard must leave the matrix exactly as it was,
        // and the frame counts as clear.
        if (tipThen >= tally.floorMetres + tally.knee + 0.001f)
        {
            if (carried != unguarded) throw new GuardFailed($"{held.key}, {what}: the unguarded tip is {tipThen:0.000} m (clear) but the guard changed the weapon's matrix - it is not the identity");
            tally.clear++;
            return;
        }
        tally.engaged++;
        // The limit holds the blow back: what it cuts is the same pose with the pitch limited and
        // nothing else. The swing's drawn pitch on this hold's hand.
        float pitch = CreatureHold.WalkSwing(MobPartKind.Arm, limb.grip.ArmOrder, state.WalkPhase, CreatureHold.StrideOf(state));
        if (CreatureHold.FightingOf(state, pitch, held.oneHand) is not BlowPose wants) throw new GuardFailed(held.key + ", " + what + ": no fighting pose");
        Matrix4x4 hand = CreatureHold.LimbMatrixFor(limb.joint, MobPartKind.Arm, limb.grip.ArmOrder, limb.grip, state, limb.body, limb.body.Scale);
        float cell = Vector3.Transform(limb.handCell, hand).Y / 2f;
        // Limits only the pitch, using the hand's height, blade length and the cue's guard floor;
        // the drawn blade must match this pose's BladeWorld turned by facing within 0.001.
        BlowPose got = Guarded(wants, cell, held.lengthMetres, SwingContact.GuardFloorMetres(state.Cue, tally.tuning));
        float apart = Apart(RotationOf(carried), SwingContact.BladeWorld(got) * Matrix4x4.CreateRotationY(-state.Facing));
        tally.biggest = MathF.Max(tally.biggest, MathF.Abs(got.Pitch - wants.Pitch));
        if (apart > 0.001f)
            throw new GuardFailed($"{held.key}, {what}: the drawn blade is {apart:0.00000} from BladeWorld of the pose with only the pitch limited (hand {cell:0.000} m, length {held.lengthMetres:0.000} m) - the guard moved something else, or read another hand or length");
    }
}
