/*
 * Checks that a creature's blow is drawn the way the combat model samples it, that a creature's
 * blow timing holds, and that a designed creature's weapon always uses the one-handed hold.
 * ACreatureTurnsIntoTheBlow walks every swing set, blow, progress and walking state, builds a
 * creature ShooterState with Swinging, and compares the body turn, arm, body heading and blade
 * against a table from CombatModel.Sample and Folded. MobTimingDidNotMove ticks fighters at 240
 * steps a second and measures windups, gaps and the commit point. Each check returns Fail at its
 * first mismatch, otherwise prints a summary line. Hanger, Swinging and LeadingOut build the
 * fixtures these checks share.
 */
using System.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Animation;
using Belnozo.Entities;
using CombatModel = Belnozo.Entities.SwingContact;
using Belnozo.Items;
using Belnozo.Rendering;

#nullable disable

namespace Belnozo.Core;

/*
 * A blow is a sequence of beats and a manoeuvre over them, the same model for the
 * player, every creature and a story's character. This holds the contract the places
 * that read one have to keep: at every progress of a blow the posed limbs on a turned
 * body, and the weapon they hold, are the rotations the contact sample was taken at.
 */
public static partial class CreatureBlowSelfTest
{
    /// <summary>
    /// Anything a creature is built from turns into the blow: the creature's State holds
    /// the cue's yaw, and its arm and weapon are posed on the turned body.
    /// 
    /// The last lines check the creature's own body: with a weapon arm it is turned at the
    /// commit of a blow, without one it is not.
    /// </summary>
    private static bool ACreatureTurnsIntoTheBlow()
    {
        // The one tuning snapshot feeds the rest pitch, the chain length and the table sample, so
        // the creature and the table read the same numbers.
        CombatConfig config = CombatTuning.Current;
        // A 2 m creature whose arm joins at row 18 and hangs down to the hand at row 13.
        MobBlueprint blueprint = Hanger(2f, 18, 13);
        Belnozo.Rendering.CreatureHold.Metrics metrics = Belnozo.Rendering.CreatureHold.MeasureBody(blueprint);
        // Everything below poses the weapon arm, so a blueprint without a grip cannot be measured
        // at all.
        if (Belnozo.Items.MobArms.WeaponGrip(blueprint) is not MobGrip grip)
            return Fail("the fixture creature has no weapon grip");
        Vector3 joint = Belnozo.Rendering.CreatureHold.JointOf(grip);
        // poses counts the samples that pass every check, and turning counts those whose body turn
        // is above 0.05 rad. The max values only feed the summary line.
        int poses = 0, turning = 0;
        float maxTurn = 0f, maxDelta = 0f, maxHold = 0f, maxAngle = 0f, maxHeading = 0f, maxCross = 0f;

        foreach (SwingSet set in Sets)
        {
            // Each set is tested with one real item of its kind. Any set not named here falls to
            // the felling axe.
            string itemId = set switch
            {
                SwingSet.Sword1H => "stone_shortsword",
                SwingSet.Sword2H => "iron_arming_sword",
                SwingSet.Axe1H => "flint_hand_axe",
                SwingSet.Spear => "steel_tipped_spear",
                _ => "iron_felling_axe",
            };
            ItemDefinition item = Item(itemId);
            ItemFrame frame = HeadlessModels.Weapon(item).Frame;
            // The drawn size is the item's own scale times the creature's weapon size, the same
            // product the renderer's hold would use.
            float size = RangedHold.ItemScaleFor(item) * Belnozo.Rendering.CreatureHold.WeaponSizeFor(blueprint);
            var style = Belnozo.Rendering.SceneRenderer.CarryStyleFor(item, false, false, false);
            Archetype baseArchetype = item.Archetype;
            // The chain length is passed as the run to both Swinging and Sample, so both sides
            // agree on where the chain ends.
            int last = SwingSets.ChainLength(set, config);

            for (int blow = 0; blow < CombatModel.BlowCount(set); blow++)
            {
                // 0 is standing and 0.8 is walking; the same walk goes into the state and into the
                // table's BodyContext.
                foreach (float walking in new[] { 0f, 0.8f })
                {
                    // 21 samples per blow: progress 0, 0.05, and so on up to 1.
                    for (int tick = 0; tick <= 20; tick++)
                    {
                        float progress = tick / 20f;
                        // The creature faces 0.8 rad; every expected rotation below takes that
                        // facing back out with CreateRotationY(-0.8f) or adds it with
                        // CreateRotationY(0.8f).
                        var state = Swinging(baseArchetype, set, blow, progress, walking, 0.8f, last);
                        // A fixed walk phase makes the arm's walk swing the same on both sides of
                        // the comparison.
                        state.WalkPhase = 0.7f;
                        float stride = Belnozo.Rendering.CreatureHold.StrideOf(in state);
                        // The arm's walk swing goes into the pose twice, as its first component
                        // and inside the third, so the table sees the same arm swing the creature
                        // adds.
                        float bodyWalk = Belnozo.Rendering.CreatureHold.WalkSwing(
                            MobPartKind.Arm, grip.ArmOrder, state.WalkPhase, stride);
                        // The turn is derived from the state and the grip, then written back,
                        // because PoseLimb, LimbMatrixFor, HeldItemTransform and DrawnFacing all
                        // read SwingTurn from the state.
                        float turn = Belnozo.Rendering.CreatureHold.SwingTurnOf(in state, in grip);
                        state.SwingTurn = turn;
                        // The rest pitch is in degrees; an axe whose rest style is AxeRest adds
                        // the axe rest pitch on top. The sum is converted to radians when the pose
                        // is built.
                        float rest = config.RestWeaponPitchDegrees
                            + (Belnozo.Rendering.CharacterRig.RestStyleFor(baseArchetype) == Belnozo.Rendering.CharacterRig.HeldStyle.AxeRest
                                ? config.AxeRestPitchDegrees : 0f);
                        var pose = new BlowPose(
                            bodyWalk, 0f, bodyWalk + -0.85f + rest * (MathF.PI / 180f),
                            0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
                        // Sample, then Folded, gives the table that the creature's arm, body and
                        // blade are all measured against.
                        var table = CombatModel.Sample(set, blow, progress, in pose, 0f, config,
                            new BodyContext(walking, false, false, 0f), last);
                        table = CombatModel.Folded(in table);
                        string point = $"{Named(set, blow)} at {progress:0.00}, walking {walking:0.0}";

                        // The creature must derive the same turn as the table, to within 1e-4 rad.
                        float deviation = MathF.Abs(turn - table.Turn);
                        maxDelta = MathF.Max(maxDelta, deviation);
                        if (deviation > 1e-4f)
                            return Fail($"{point}: the creature turns {turn:0.0000}, the table's turn is {table.Turn:0.0000}");
                        // Only turns above 0.05 rad count, so the floor check below can show that
                        // the fixture really swung the body.
                        if (MathF.Abs(turn) > 0.05f) turning++;
                        maxTurn = MathF.Max(maxTurn, MathF.Abs(turn));

                        // The hand that holds the weapon: the posed limb of the weapon arm.
                        Belnozo.Rendering.CreatureHold.LimbPose held =
                            Belnozo.Rendering.CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, in state);
                        // The arm's swing must equal the table's A. Its yaw must equal Yw less the
                        // turn, because the arm is posed on a body that has already turned by that
                        // amount.
                        if (MathF.Abs(held.Swing - table.A) > 1e-4f
                            || MathF.Abs(held.Yaw - (table.Yw - turn)) > 1e-4f)
                            return Fail($"{point}: the weapon arm is {held.Swing:0.0000}/{held.Yaw:0.0000}, " +
                                        $"the table's A is {table.A:0.0000} and Yw - turn is {table.Yw - turn:0.0000}");

                        // The drawn arm is its table pose on the turned body.
                        Vector3 jointHeld = joint;
                        // The drawn arm's rotation must match Z by A, then Y by Yw, then Y by -0.8
                        // for the facing. In System.Numerics row-vector order, the leftmost factor
                        // applies first. Apart must stay within 1e-3.
                        float rotDeltaHeld = Apart(
                            RotationOf(Belnozo.Rendering.CreatureHold.LimbMatrixFor(jointHeld,
                                MobPartKind.Arm, grip.ArmOrder, grip, in state, metrics, metrics.Scale)),
                            Matrix4x4.CreateRotationZ(table.A) * Matrix4x4.CreateRotationY(table.Yw)
                            * Matrix4x4.CreateRotationY(-0.8f));
                        maxAngle = MathF.Max(maxAngle, rotDeltaHeld);
                        if (rotDeltaHeld > 1e-3f)
                            return Fail($"{point}: the drawn arm's rotation is {rotDeltaHeld:0.0000} off the table's " +
                                        $"(the body turned {turn:0.000})");

                        // The rest of the body is drawn on the facing less the turn.
                        var rest2 = state;
                        // Zeroing the walk keeps the leg from swinging, so the foot's X axis shows
                        // only the body's heading.
                        rest2.WalkPhase = 0f;
                        rest2.WalkIntensity = 0f;
                        Vector3 joint2 = joint;
                        var other = rest2;
                        Matrix4x4 footMatrix = Belnozo.Rendering.CreatureHold.LimbMatrixFor(joint2,
                            MobPartKind.Leg, 0, grip, in other, metrics, metrics.Scale);
                        Vector3 footAxis = Vector3.TransformNormal(Vector3.UnitX, footMatrix);
                        // Atan2(Z, X) of the foot's axis is the drawn heading. For a turn of 0.3
                        // it should be 0.8 - 0.3 = 0.5.
                        float footHeading = MathF.Atan2(footAxis.Z, footAxis.X);
                        // IEEERemainder by 2π folds the difference into [-π, π], so a heading that
                        // differs by a full circle does not fail.
                        float headingDeviation = MathF.Abs(MathF.IEEERemainder(
                            footHeading - (0.8f - turn), MathF.PI * 2f));
                        maxCross = MathF.Max(maxCross, headingDeviation);
                        // DrawnFacing must also give facing less turn, to within 1e-6.
                        if (headingDeviation > 1e-3f
                            || MathF.Abs(Belnozo.Rendering.CreatureHold.DrawnFacing(in state) - (0.8f - turn)) > 1e-6f)
                            return Fail($"{point}: the body is drawn on a heading {footHeading:0.0000}, " +
                                        $"the facing {0.8f:0.000} less the turn {turn:0.000} is {0.8f - turn:0.0000}");

                        // The weapon: BladeWorld of the table's sample, on the body.
                        Matrix4x4 held3 = Belnozo.Rendering.CreatureHold.HeldItemTransform(in grip, in state, metrics,
                            style, frame.WorldHeight, size, frame.LocalPivot, frame.Scale);
                        float bladeDelta = Apart(RotationOf(held3),
                            CombatModel.BladeWorld(in table) * Matrix4x4.CreateRotationY(-0.8f));
                        maxHold = MathF.Max(maxHold, bladeDelta);
                        if (bladeDelta > 1e-3f)
                            return Fail($"{point}: the drawn blade's rotation is {bladeDelta:0.0000} off " +
                                        $"BladeWorld of the table's sample (the body turned {turn:0.000})");

                        // The blade's own direction in the world heads along the table's Yw.
                        Matrix4x4 onBody = held3 * Matrix4x4.CreateRotationY(0.8f);
                        Vector3 heading = Vector3.TransformNormal(Vector3.UnitY, onBody);
                        heading = Vector3.Normalize(heading);
                        // A blade standing nearly vertical (|Y| at or above 0.9) has no usable
                        // horizontal heading, so the heading check is skipped.
                        if (MathF.Abs(heading.Y) < 0.9f)
                        {
                            // The heading is Atan2(-Z, X). The remainder is taken by π, so a blade
                            // pointing either way along the Yw line passes, within 0.05 rad.
                            float measured = MathF.Atan2(-heading.Z, heading.X);
                            float deviationH = MathF.Abs(MathF.IEEERemainder(measured - table.Yw, MathF.PI));
                            maxHeading = MathF.Max(maxHeading, deviationH);
                            if (deviationH > 0.05f)
                                return Fail($"{point}: the drawn blade heads {measured:0.000}, the table's Yw is " +
                                            $"{table.Yw:0.000} (the body turned {turn:0.000})");
                        }
                        poses++;
                    }
                }
            }
        }

        // This fails if at least one of two things holds: fewer than 80 samples turned the body,
        // or the widest turn was under 0.25 rad. In either case the equality checks above would
        // pass even without a turn.
        if (turning < 80 || maxTurn < 0.25f)
            return Fail($"FLOOR: only {turning} poses turned the body and the widest turn was " +
                        $"{maxTurn:0.000} rad - the fixture measures no turn");

        // A whole creature is run until it is in windup at or past 0.6 of its windup duration,
        // which is the commit point used below.
        var fighter = new Fighter(CreatureKind(1.9f, 2f), Item("stone_shortsword"), 1f / 120f, 0.4f, 1);
        if (!fighter.Until(f => f.Mob.State == MobState.Windup && f.Mob.WindupProgress >= f.Mob.WindupDuration * 0.6f, 3600))
            return Fail("the creature never reached the commit of its first blow");

        // And the creature's own body: a fold that writes nothing (or the wrong writer)
        // turns nobody's body.
        if (Belnozo.Items.MobArms.WeaponGrip(Design("brute", new MobStatOverride { SizeMultiplier = 2f })) is not
            MobGrip brute)
            return Fail("the shipped brute has no weapon grip");
        // The same mob is framed twice, once with the brute's grip and once with none. The two
        // states differ only in whether a weapon arm was given.
        var armed = Belnozo.Rendering.SceneRenderer.CreatureFrameOf(fighter.Mob, default, 0f, brute).State;
        var unarmed = Belnozo.Rendering.SceneRenderer.CreatureFrameOf(fighter.Mob, default, 0f, null).State;
        // With a weapon arm, a commit must turn the body by at least 0.05 rad.
        if (MathF.Abs(armed.SwingTurn) < 0.05f)
            return Fail($"a creature with a weapon arm, at the commit of a {Named(fighter.Mob.SwingSet, fighter.Mob.SwingBlow)}, " +
                        $"turned {armed.SwingTurn:0.000} - the fold wrote no turn");
        // Without a weapon arm, the turn must be exactly zero and DrawnFacing must equal the plain
        // facing.
        if (unarmed.SwingTurn != 0f)
            return Fail($"a creature with no weapon arm turned {unarmed.SwingTurn:0.000} for a blow its arms never show");
        if (Belnozo.Rendering.CreatureHold.DrawnFacing(in unarmed) != unarmed.Facing)
            return Fail("a creature with no weapon arm is drawn on a turned facing");
        // A replacing clip at weight 0.5 must halve the turn, for example 0.4 down to 0.2, and at
        // weight 1 it must remove the turn entirely.
        var blending = armed;
        blending.ClipReplaces = true;
        blending.ClipWeight = 0.5f;
        var replacing = armed;
        replacing.ClipReplaces = true;
        replacing.ClipWeight = 1f;
        if (MathF.Abs(Belnozo.Rendering.CreatureHold.SwingTurnOf(in blending, in brute) - armed.SwingTurn * 0.5f) > 1e-5f
            || Belnozo.Rendering.CreatureHold.SwingTurnOf(in replacing, in brute) != 0f)
            return Fail("a replace clip does not take the body's turn back by its weight");

        // The pose count should equal the total blow count times 21 progresses times 2 walk
        // values, because any failing sample returns early.
        Console.WriteLine($"    {poses} poses ({Sets.Sum(CombatModel.BlowCount)} blows x 21 progresses, standing and walking): " +
                          $"the turn up to {maxTurn:0.00} rad is the table's (off {maxDelta:0.00000}); the drawn arm " +
                          $"{maxAngle:0.00000} and blade {maxHold:0.00000} off the table's rotations, the blade's " +
                          $"heading {maxHeading:0.0000} rad off Yw, the body's heading {maxCross:0.00000} off facing - turn; " +
                          $"a creature with a weapon arm turned {armed.SwingTurn:0.00} at a commit, one without " +
                          $"turned {unarmed.SwingTurn:0.00}");
        return true;
    }

    /// <summary>
    /// The cue's cadence is its own: a creature's windup to the damage, the gap between
    /// its blows and the commit at which a blow is decided have not moved.
    /// </summary>
    private static bool MobTimingDidNotMove()
    {
        // Three cases are counted for each fighter (damage timing, gaps, commit), so three
        // fighters give 9.
        int cases = 0;
        // The intervals 1.9, 1.2 and 0.8 s cover a designed creature, an armed person, and a
        // person with no weapon (null).
        var fighters = new (string Name, MobKind Kind, ItemDefinition Weapon)[]
        {
            ("a designed creature (interval 1.9 s)", CreatureKind(1.9f, 2f), Item("flint_hand_axe")),
            ("a person (interval 1.2 s)", PersonKind(1.2f), Item("stone_shortsword")),
            ("a bare-handed person (interval 0.8 s)", PersonKind(0.8f), null),
        };
        foreach (var (name, kind, weapon) in fighters)
        {
            var fighter = new Fighter(kind, weapon, 1f / 240f, 0.4f, 1);
            // The windup is 45% of the interval. For 1.2 s that is 0.54 s, and the loop counts
            // steps k/240 below it, which is about 130.
            float windup = kind.AttackInterval * 0.45f;
            int ticksToDamage = 0;
            for (float t0 = 0f; t0 < windup; t0 += 1f / 240f) ticksToDamage++;

            var starts = new List<int>();
            var hits = new List<int>();
            MobState state = fighter.Mob.State;
            // The loop runs at most 7200 steps, 30 s at 240 a second, and stops after three hits.
            for (int tick = 0; tick < 7200 && hits.Count < 3; tick++)
            {
                fighter.Tick();
                // A start is recorded only on the step the mob enters Windup, not on every step it
                // stays there.
                if (fighter.Mob.State == MobState.Windup && state != MobState.Windup) starts.Add(fighter.Ticks);
                if (fighter.Hit) hits.Add(fighter.Ticks);
                state = fighter.Mob.State;
            }
            if (hits.Count < 3) return Fail($"{name}: only {hits.Count} blows landed in thirty seconds");
            for (int index = 0; index < 3; index++)
            {
                // hits minus starts plus one counts the start step as well. It may differ from the
                // expected count by one step.
                int measured = hits[index] - starts[index] + 1;
                if (Math.Abs(measured - ticksToDamage) > 1)
                    return Fail($"{name}: blow {index + 1} took {measured} ticks from windup to damage, " +
                                $"a windup of {windup:0.000} s is {ticksToDamage} at 240 fps");
            }
            for (int index = 1; index < 3; index++)
            {
                // The gap between consecutive windup starts, in seconds, must match the attack
                // interval within 3 steps (0.0125 s).
                float gap = (starts[index] - starts[index - 1]) * (1f / 240f);
                if (MathF.Abs(gap - kind.AttackInterval) > 3f / 240f)
                    return Fail($"{name}: blows began {gap:0.000} s apart, the attack interval is {kind.AttackInterval:0.000} s");
            }

            // The commit sits at 0.6 of the windup: stepping just out of reach after it
            // must still be struck, stepping out just before it must not.
            foreach (bool stepOut in new[] { true, false })
            {
                // A fresh fighter for each trial, so stepping away in one trial cannot affect the
                // other.
                var trial = new Fighter(kind, weapon, 1f / 240f, 0.4f, 1);
                int windups = 0;
                MobState seen = trial.Mob.State;
                bool hit = false;
                bool stepped = false;
                int landedAt = 0;
                for (int tick = 0; tick < 7200; tick++)
                {
                    trial.Tick();
                    if (trial.Mob.State == MobState.Windup && seen != MobState.Windup) windups++;
                    seen = trial.Mob.State;
                    // Once the first windup is running, the player steps out of reach 3 steps
                    // after the commit when stepOut is true, or 3 steps before it when false. This
                    // happens only once.
                    if (windups >= 1 && !stepped && trial.Mob.State == MobState.Windup)
                    {
                        float commit = trial.Mob.WindupDuration * 0.6f;
                        if (trial.Mob.WindupProgress >= (stepOut
                                ? commit + 3f / 240f
                                : commit - 3f / 240f))
                        { trial.Away = true; stepped = true; landedAt = trial.Ticks; }
                    }
                    // After stepping away, the trial ends as soon as the mob is in Recover,
                    // keeping any hit that landed by then.
                    if (stepped && trial.Ticks > landedAt && seen == MobState.Recover)
                    { hit = hit || trial.Hit; break; }
                    if (trial.Hit) { hit = true; break; }
                }
                // If the commit was never reached, neither outcome proves anything, so the trial
                // fails.
                if (!stepped) return Fail(name + ": the fixture never reached the commit");
                // Stepping out after the commit must still be struck; stepping out before it must
                // not.
                if (stepOut && !hit)
                    return Fail(name + ": the player stepped out of reach just after the commit (0.6 of the windup) " +
                                "and the blow did not land - the commit has moved");
                if (!stepOut && hit)
                    return Fail(name + ": the player stepped out of reach just before the commit and was struck anyway - " +
                                "the commit has moved");
            }
            cases += 3;
            Console.WriteLine($"    {name}: windup {ticksToDamage} ticks to the damage, blows " +
                              $"{(starts[1] - starts[0]) * (1f / 240f):0.000} s apart " +
                              $"(interval {kind.AttackInterval:0.00}); stepping out just after the commit is struck, " +
                              "just before is not");
        }
        return cases == 9;
    }

    /// <summary>
    /// Runs five named checks and adds up what Check returns for each. The description string is
    /// the text Check is given alongside each check.
    /// </summary>
    private static int RunExtras()
    {
        int failures = 0;
        failures += Check("a designed creature's weapon stays out of the floor: the player's own floor guard, " +
            "for the weapon's real length from the creature's own hand, through every blow and every lead-out of " +
            "every chain - the identity where the tip is clear, only the pitch moved where it is eased",
            ACreaturesBladeStaysOutOfTheFloor);
        failures += Check("a mob's cue carries the air as the player's does - eased over " +
            "swingAirSeconds when the creature leaves the ground, lands or swims - and the body under a blow is planted or aloft " +
            "by it",
            AMobsCueCarriesTheAir);
        failures += Check("a story's creature plays its recovery out on its own clock: the " +
            "follow-through runs I to 1 and the body leads out of the blow, it does not stand frozen on the impact for as " +
            "long as the story rests it",
            AStoryCreatureRecoversOnItsOwnClock);
        failures += Check("a designed creature holds every weapon in one hand (P10R, R-a): the drawn weapon, the " +
            "second hand's and the muzzle all go through CharacterRig.OneHanded - a sword and a spear held two-handed are " +
            "the Standard hold, an axe its AxeRest, to the bit", ACreatureHoldsEveryWeaponInOneHand);
        failures += Check("the source is wired to the cue: the person's and the creature's state read the blow's clock, " +
            "the cue, the sheath rule and the turn; the creature is drawn on its turned facing and its blade goes through " +
            "the guard; the old free-running combo is gone", TheSourceReadsTheCue);
        return failures;
    }

    /// <summary>
    /// A designed creature holds every weapon in one hand - CharacterRig.OneHanded of its
    /// carry style - and that holds to the bit wherever the weapon is a parameter: the
    /// drawn weapon (HeldItemTransform), the second hand's (the same function, with the
    /// offhand weapon the grip names) and the muzzle (MuzzleWorld).
    /// </summary>
    private static bool ACreatureHoldsEveryWeaponInOneHand()
    {
        // Expected to reach 12: two creatures, six weapons each.
        int poses = 0;
        // Two creatures of different heights and arm rows, so the hold is checked at two body
        // scales.
        foreach (MobBlueprint blueprint in new[] { Hanger(2f, 11, 5), Hanger(1f, 9, 4) })
        {
            var metrics = Belnozo.Rendering.CreatureHold.MeasureBody(blueprint);
            if (Belnozo.Items.MobArms.WeaponGrip(blueprint) is not MobGrip grip) return Fail("no weapon grip");
            foreach (string itemId in new[] { "iron_arming_sword", "steel_greatblade", "iron_felling_axe",
                                              "flint_hand_axe", "stone_shortsword", "iron_winged_spear" })
            {
                var item = Item(itemId);
                var frame = HeadlessModels.Weapon(item).Frame;
                float size = RangedHold.ItemScaleFor(item) * Belnozo.Rendering.CreatureHold.WeaponSizeFor(blueprint);
                var style = Belnozo.Rendering.SceneRenderer.CarryStyleFor(item, false, false, false);
                // The one-handed counterpart of the weapon's carry style. Every transform below is
                // compared between the two styles.
                var hand = Belnozo.Rendering.CharacterRig.OneHanded(style);
                // Leading out of blow 0 at progress 1, with age 0.05 out of 0.2 s and a run of 3.
                // This gives a non-rest pose to compare.
                var state = LeadingOut(item.Archetype, SwingSets.Of(item), 0, 1f, 0.05f, 0.2f, 3);
                string name = $"{itemId} ({style}) on a {blueprint.HeightMetres:0.#} m creature";

                // Exact matrix equality means the style is replaced by its one-handed form
                // wherever the transform is built, down to the last bit.
                Matrix4x4 once = Belnozo.Rendering.CreatureHold.HeldItemTransform(in grip, in state, metrics,
                    style, frame.WorldHeight, size, frame.LocalPivot, frame.Scale, null, frame.FilledHigh.Y);
                Matrix4x4 again = Belnozo.Rendering.CreatureHold.HeldItemTransform(in grip, in state, metrics,
                    hand, frame.WorldHeight, size, frame.LocalPivot, frame.Scale, null, frame.FilledHigh.Y);
                if (once != again)
                    return Fail($"{name}: the creature's weapon is not held as its one-handed {hand} - " +
                                "a designed creature has no second hand to grip it with");
                // The same check with the grip passed as the offhand weapon's grip, which is the
                // second hand's path.
                Matrix4x4 viaGrip = Belnozo.Rendering.CreatureHold.HeldItemTransform(in grip, in state, metrics,
                    style, frame.WorldHeight, size, frame.LocalPivot, frame.Scale, grip, frame.FilledHigh.Y);
                Matrix4x4 viaGripRef = Belnozo.Rendering.CreatureHold.HeldItemTransform(in grip, in state, metrics,
                    hand, frame.WorldHeight, size, frame.LocalPivot, frame.Scale, grip, frame.FilledHigh.Y);
                if (viaGrip != viaGripRef)
                    return Fail(name + ": the second hand's weapon is not held one-handed");
                // The muzzle, at the frame's filled top with zero offset, must also come out the
                // same for both styles.
                Vector3 muzzle = Belnozo.Rendering.CreatureHold.MuzzleWorld(in grip, in state, metrics,
                    style, frame.FilledHigh.Y, frame.WorldHeight, size, frame.LocalPivot, frame.Scale, Vector3.Zero);
                Vector3 muzzleRef = Belnozo.Rendering.CreatureHold.MuzzleWorld(in grip, in state, metrics,
                    hand, frame.FilledHigh.Y, frame.WorldHeight, size, frame.LocalPivot, frame.Scale, Vector3.Zero);
                if (muzzle != muzzleRef) return Fail(name + ": the muzzle is read from a two-handed hold");

                // Not vacuous: the standard hold carries an axe differently from its own hold.
                if (style == Belnozo.Rendering.CharacterRig.HeldStyle.TwoHandAxe)
                {
                    Matrix4x4 wrongHand = Belnozo.Rendering.CreatureHold.HeldItemTransform(in grip, in state, metrics,
                        Belnozo.Rendering.CharacterRig.HeldStyle.Standard, frame.WorldHeight, size,
                        frame.LocalPivot, frame.Scale, null, frame.FilledHigh.Y);
                    if (once == wrongHand)
                        return Fail(name + ": the axe is carried exactly like a sword - it has lost its hang (AxeRest)");
                }
                poses++;
            }
        }

        Console.WriteLine($"    {poses} weapons on two creatures: the drawn weapon, the second hand's and the " +
                          "muzzle are the one-handed hold's to the bit");
        // Passes only if both creatures got through all six weapons.
        return poses == 2 * 6;
    }

    /// <summary>The fixed step the fighters here are ticked at: sixty to the second.</summary>
    private const float dt = 1f / 60f;

    internal static Belnozo.Rendering.CreatureHold.ShooterState LeadingOut(Archetype held, SwingSet set, int last,
        float progress, float age, float seconds, int run, float walk = 0f, float facing = 0.8f,
        BlowEntry entry = default, float entryWeight = 0f)
    {
        // The contact class is taken from blow last, the blow the lead-out comes from.
        SwingStyle contact = SwingSets.ContactClass(set, last);
        // This cue carries a Blow entry for blow last at the given progress, with age and seconds.
        // In the state built next, the flag before the contact class is false and its progress is
        // 0, unlike in Swinging.
        var cue = new SwingCue(false, set, last, entry, entryWeight,
            new BlowEntry(EntryKind.Blow, set, last, progress, SheathSlot.None, 0f, 0f), age, seconds,
            SmashPhase.None, 0f, 1f, false, 0f, run, 0f, null, null);
        return new Belnozo.Rendering.CreatureHold.ShooterState(facing, 1f, 0.7f, walk, false, held, false,
            0f, 0f, 0f, default, 0f, false, false, 0f, contact, null, 0f, null, 0f, cue, 1f, 0, 0f);
    }

    /// <summary>
    /// A creature in the middle of blow <paramref name="blow"/> of a set, at <paramref name="progress"/>
    /// of its table, with the cue a creature's own blow carries (Mob.BeginBlow) and the entry given.
    /// </summary>
    internal static Belnozo.Rendering.CreatureHold.ShooterState Swinging(Archetype held, SwingSet set, int blow,
        float progress, float walk, float facing, int run, BlowEntry entry = default, float entryWeight = 0f)
    {
        // Contact class of the blow being swung, which the state carries next to its cue.
        SwingStyle contact = SwingSets.ContactClass(set, blow);
        // This cue's first flag is true, it has no lead-out entry, and the run is passed as
        // ChainLength. Progress is carried by the state, not the cue.
        var cue = new SwingCue(true, set, blow, entry, entryWeight, default, 0f, 0f,
            SmashPhase.None, 0f, 0f, false, ChainLength: run);
        return new Belnozo.Rendering.CreatureHold.ShooterState(facing, 1f, 0.7f, walk, false, held, false,
            0f, 0f, 0f, default, 0f, false, true, progress, contact, null, 0f, null, 0f, cue, 1f, 0, 0f);
    }

    /// <summary>
    /// A creature of <paramref name="heightMetres"/> with a torso and one arm: the arm joins the torso at
    /// row <paramref name="shoulder"/> and hangs straight down to the hand at row <paramref name="hand"/>.
    /// A blueprint, so each check places and builds its own.
    /// </summary>
    internal static MobBlueprint Hanger(float heightMetres, int shoulder, int hand)
    {
        // A torso column at x 30–33, rows 0–20, depth 16, all bone.
        var design = new MobDesign { Name = "Hanger" };
        for (int y = 0; y <= 20; y++)
            for (int x = 30; x <= 33; x++)
                design.Paint(x, y, 16, MobMaterial.Bone);
        // One voxel at x 34 joins the arm column at x 35 to the torso at the shoulder row.
        design.Paint(34, shoulder, 16, MobMaterial.Bone); // the connection to the torso
        // The arm runs from the shoulder row down to the hand row. For Hanger(2f, 18, 13) that is
        // rows 18 to 13, six voxels.
        for (int y = shoulder; y >= hand; y--) design.Paint(35, y, 16, MobMaterial.Bone);
        // The foot, joint and hand marks give the blueprint a leg, an arm joint spanning the
        // shoulder and hand rows at x 34, and a hand at the arm's lower end.
        design.MarkFoot(30, 0, 16);
        design.MarkJoint(MobJointKind.Arm, 34, shoulder, 16, 34, hand);
        design.MarkHand(35, hand, 16);
        // The combat stats are fixed. Only height and arm rows vary between callers.
        return design.ToBlueprint("hanger", new MobBlueprint
        {
            HeightMetres = heightMetres, HealthPoints = 40, DamagePoints = 4,
            WalkSpeedMetres = 1.5f, ChaseSpeedMetres = 3f, AttackRangeMetres = 1f,
            AttackInterval = 1f, RangedInterval = 1f,
            Aggressive = true, Temper = MobTemper.Aggressive
        });
    }

    /// <summary>
    /// The pose with its pitch raised by the floor guard for a hand at the given height,
    /// a weapon of the given length and the given floor.
    /// </summary>
    internal static BlowPose Guarded(in BlowPose pose, float handMetres, float lengthMetres, float floorMetres)
    {
        // Copies the pose with only its pitch replaced by the floor guard's pitch for this hand
        // height, weapon length and floor.
        var folded = pose with { Pitch = CombatModel.FloorGuardPitch(handMetres, lengthMetres, pose.Pitch, floorMetres) };
        return folded;
    }
}
