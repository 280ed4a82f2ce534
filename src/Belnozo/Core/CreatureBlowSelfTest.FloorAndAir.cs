/*
 * Self-tests for creature blows, each a static bool that prints a summary line and returns true,
 * or returns Fail with a message. The floor check pairs every body with every weapon kind and
 * steps each blow of each chain length, and each lead-out, through evenly spaced frames. It hands
 * each frame to CheckGuardedFrame, and that frame's counts and lowest tips come back through ref
 * structs into the run's totals. The air check steps a falling creature and a swimming one tick by
 * tick, reading the air on the blow cue, then compares the body's turn at a blow's commit on and
 * off the ground. The story check drives a scripted blow to its landing and follows its recovery,
 * its lead-out and two kinds of release, and CodeOf reads a source file under the repository root
 * with its comments removed.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

// Checks of a creature's blows: the blade stays out of the floor over every blow of every chain and
// every lead-out, a blow's cue eases the body's air rather than snapping it, and a story's creature
// recovers from its blow on its own clock.
public static partial class CreatureBlowSelfTest
{
    // Four bodies by their shoulder height and eight weapon kinds (two of them drawn one and a half
    // times as long); every blow of every chain length is stepped from the carry and chained, standing
    // and walking, and every blow's lead-out is stepped both run out and cut.
    static bool ACreaturesBladeStaysOutOfTheFloor()
    {
        // Read once, so every fixture and threshold below (floor clearance, lead seconds, cut
        // lead, chain length) uses the same tuning for the whole run.
        var tuning = CombatTuning.Current;
        // Each entry pairs a printed label with a blueprint from Hanger, and the same loops run
        // over all four.
        var bodies = new[]
        {
            ("a 2 m creature, shoulder at 1.7 m", Hanger(2f, 18, 13)),
            ("a 2 m creature, shoulder at 1.1 m", Hanger(2f, 11, 5)),
            ("a 2 m creature, shoulder at 0.9 m", Hanger(2f, 9, 4)),
            ("a 1 m creature, shoulder at 0.45 m", Hanger(1f, 9, 4))
        };
        // Each tuple is a label, an item id and a length factor; at 1.5 the tip is placed half as
        // far again past the pivot, so the last two entries reach further than any item as drawn.
        var kinds = new[] { ("stone_shortsword", "stone_shortsword", 1.0f),
            ("copper_bladed_sword", "copper_bladed_sword", 1.0f),
            ("iron_arming_sword", "iron_arming_sword", 1.0f),
            ("flint_hand_axe", "flint_hand_axe", 1.0f),
            ("iron_felling_axe", "iron_felling_axe", 1.0f),
            ("steel_greatblade", "steel_greatblade", 1.0f),
            ("iron_arming_sword x1.5", "iron_arming_sword", 1.5f),
            ("steel_greatblade x1.5", "steel_greatblade", 1.5f) };
        float floorMetres = tuning.FloorClearanceMetres;
        const float knee = 0.05f;
        // frames counts every checked frame, and clear and engaged split them by whether the guard
        // left the weapon alone or eased it; the lowest tips start at float.MaxValue so the first
        // frame sets them.
        int frames = 0, clear = 0, engaged = 0, bursts = 0;
        float lowestGuarded = float.MaxValue, lowestFree = float.MaxValue, biggest = 0f;
        string lowestWhere = "", freeWhere = "";
        var lowestPer = new Dictionary<string, (float Guarded, float Free)>(); // the lowest tip over one fixture, guarded and without

        foreach (var (bodyName, blueprint) in bodies)
        {
            // Measured once per body and shared by all eight kinds through the limb struct.
            var m = CreatureHold.MeasureBody(blueprint);
            // A blueprint with no weapon grip ends the whole check before any kind is tried.
            if (MobArms.WeaponGrip(blueprint) is not { } grip)
            {
                return Fail($"{bodyName}: no weapon grip");
            }
            var joint = CreatureHold.JointOf(grip);
            var handCell = CreatureHold.HandOf(grip);
            foreach (var (kindName, itemId, width) in kinds)
            {
                var definition = Item(itemId);
                var frame = HeadlessModels.Weapon(definition).Frame;
                // The product of the item's own scale and this body's weapon size factor; both the
                // tip length and the grip offset use it.
                var itemScale = RangedHold.ItemScaleFor(definition) * CreatureHold.WeaponSizeFor(blueprint);
                var style = SceneRenderer.CarryStyleFor(definition, false, false, false);
                var set = SwingSets.Of(definition);
                // Stretches the pivot-to-top distance by the length factor: a pivot Y of 2, a
                // filled top of 10 and a width of 1.5 give 2 + 8 * 1.5 = 14 units.
                var farUnits = frame.LocalPivot.Y + (frame.FilledHigh.Y - frame.LocalPivot.Y) * width;
                var tip = new Vector3(frame.LocalPivot.X, farUnits, frame.LocalPivot.Z);
                var oneHand = CharacterRig.OneHanded(style);
                var gripOffset = CharacterRig.GripOffset(oneHand, frame.WorldHeight, itemScale);
                // The tip's distance past the pivot, in metres, less the grip offset, then halved:
                // with 14 units, a pivot of 2, a frame scale of 0.1, an item scale of 1 and a grip
                // offset of 0.2, this is (1.2 - 0.2) / 2 = 0.5.
                var lengthMetres = ((farUnits - frame.LocalPivot.Y) * frame.Scale * itemScale - gripOffset) / 2f;
                // The set's hand count picks the lead length, and the run-out lead-out below lasts
                // that long.
                var lead = SwingSets.BothHands(set) ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;
                var archetype = definition.Archetype;
                var key = $"{bodyName} / {kindName}";
                // One frame checked by CheckGuardedFrame, with this fixture's body and weapon; its
                // counts and lowest tips are carried back into the run's totals.
                void despatch(CreatureHold.ShooterState state, string what)
                {
                    // The totals are captured locals, so they are copied into tally, passed by ref
                    // and copied back afterwards, which carries one frame's counts into the next
                    // call; lowestPer is a dictionary reference and keeps its entries without the
                    // copy-back.
                    var tally = new dts { tuning = tuning, floorMetres = floorMetres, knee = knee, lowestGuarded = lowestGuarded,
                        lowestFree = lowestFree, biggest = biggest, frames = frames, clear = clear, engaged = engaged,
                        lowestWhere = lowestWhere, freeWhere = freeWhere, lowestPer = lowestPer };
                    var limb = new dtt { grip = grip, body = m, joint = joint, handCell = handCell };
                    var held = new dtu { key = key, frame = frame, itemScale = itemScale, farUnits = farUnits, lengthMetres = lengthMetres,
                        tip = tip, style = style, oneHand = !CharacterRig.IsTwoHand(oneHand) };
                    CheckGuardedFrame(state, what, ref tally, ref limb, ref held);
                    (lowestGuarded, lowestFree, biggest, frames, clear, engaged, lowestWhere, freeWhere) =
                        (tally.lowestGuarded, tally.lowestFree, tally.biggest, tally.frames, tally.clear, tally.engaged, tally.lowestWhere, tally.freeWhere);
                }
                // A GuardFailed thrown anywhere in this kind's loops ends the whole check with its
                // message; other exceptions pass through.
                try
                {
                    var chainLength = SwingSets.ChainLength(set, tuning);
                    // Chains start at two blows, so a set whose chain length is below two gives no
                    // frames for its kind.
                    for (var length = 2; length <= chainLength; length++)
                    {
                        for (var index = 0; index < length; index++)
                        {
                            var blow = SwingSets.BlowAt(set, index, length);
                            // The index wraps around: for index 0 in a chain of 3, (0 + 3 - 1) % 3
                            // = 2, so the first blow is entered from the last.
                            var previous = SwingSets.BlowAt(set, (index + length - 1) % length, length);
                            // Each blow runs standing (0) and walking (0.7), and each of those
                            // both from the carry and chained.
                            foreach (var walking in new[] { 0f, 0.7f })
                            {
                                foreach (var chained in new[] { false, true })
                                {
                                    // 61 frames from progress 0 to 1 inclusive, step 30 being 0.5;
                                    // two walks times two entries make 244 frames per blow.
                                    for (var step = 0; step <= 60; step++)
                                    {
                                        var progress = step / 60f;
                                        // A chained blow enters from the previous blow at its end
                                        // (progress 1) with entry weight 1; from the carry the
                                        // entry is default with weight 0.
                                        var entry = chained
                                            ? new BlowEntry(EntryKind.Blow, set, previous, 1f, SheathSlot.None, 0f, 0f)
                                            : default;
                                        var state = Swinging(archetype, set, blow, progress, walking, 0.8f, length, entry, chained ? 1f : 0f);
                                        despatch(state, $"{Named(set, blow)} of {length}, {(chained ? "chained" : "from the carry")}, walking {walking:0.0}, at {progress:0.00}");
                                    }
                                }
                            }
                            // Two lead-outs per blow: one after a full run-out over the set's
                            // lead, and one cut at 0.3 of the blow over the tuning's cut lead.
                            foreach (var (ranOut, leadSeconds) in new[] { (1f, lead), (0.3f, tuning.SwingCutLeadSeconds) })
                            {
                                // 13 ages from 0 to the full lead; even steps stand and odd ones
                                // walk at 0.7, so each lead-out sees both.
                                for (var step = 0; step <= 12; step++)
                                {
                                    var state = LeadingOut(archetype, set, blow, ranOut, leadSeconds * step / 12f, leadSeconds, length,
                                        step % 2 == 0 ? 0f : 0.7f, 0.8f, default(BlowEntry), 0f);
                                    despatch(state, $"lead-out of the {Named(set, blow)} of {length} ({(ranOut >= 1f ? "ran out" : "cut at 0.3")}) at age {leadSeconds * step / 12f:0.000}");
                                    // Counts only lead-out frames; the summary reports them beside
                                    // the total.
                                    bursts++;
                                }
                            }
                        }
                    }
                }
                catch (GuardFailed reason)
                {
                    return Fail(reason.Message);
                }
            }
        }
        // lowestPer is filled by the frame checks through tally; each fixture prints one line with
        // its guarded and unguarded lowest tips.
        foreach (var (fixture, (guarded, free)) in lowestPer)
        {
            Console.WriteLine($"    {fixture,-62} lowest tip {guarded,7:0.000} m guarded, {free,7:0.000} m without the guard");
        }
        // The unguarded lowest tip must reach below -0.05 m; if no fixture's blade enters the
        // floor without the guard, the guarded results show nothing.
        if (lowestFree > -0.05f)
        {
            return Fail($"FLOOR: with no guard the lowest tip over all the fixtures is {lowestFree:0.000} m - the creatures here never put a weapon in the floor, so nothing is being held");
        }
        // Both outcomes must be measured in bulk: at least 1000 untouched frames, 200 eased ones
        // and an easing of at least 0.1 rad.
        if (clear < 1000 || engaged < 200 || biggest < 0.1f)
        {
            return Fail($"FLOOR: {clear} clear frames, {engaged} eased frames (by up to {biggest:0.00} rad) - the fixture measures too little of each");
        }
        Console.WriteLine($"    {frames} frames ({bursts} in a lead-out): {clear} clear (the weapon's matrix is the unguarded one to the bit), {engaged} eased (by up to {biggest:0.00} rad of pitch, nothing else of the blade); lowest guarded tip {lowestGuarded:0.000} m ({lowestWhere}), " +
            $"without the guard {lowestFree:0.000} m ({freeWhere})");
        return true;
    }

    // A falling creature's cue eases its air in and out, a swimming one carries the whole air, and the
    // cue's air reaches the body: a blow aloft turns and shifts the body far less than one on the ground.
    static bool AMobsCueCarriesTheAir()
    {
        // Builds a 1.9 m person standing at standY and runs it until its windup is 60% done,
        // within 4 * 60 * 15 = 3600 tries. It then sums the absolute turn and shift of the pose
        // drawn while holding the item. A missing commit or a cue without air throws instead of
        // returning Fail.
        float TurnAtTheCommit(float standY)
        {
            var fighter = new Fighter(PersonKind(1.9f), Item("stone_shortsword"), dt, settle: 0.4f, 1, standY, null);
            if (!fighter.Until(candidate => candidate.Mob.State == MobState.Windup
                && candidate.Mob.WindupProgress >= candidate.Mob.WindupDuration * 0.6f, 4 * 60 * 15))
            {
                throw new InvalidOperationException("never reached the commit");
            }
            var cue = fighter.Mob.BlowCue;
            if (!cue.Active || cue.Air is not { } airborne)
            {
                throw new InvalidOperationException("a blow's cue carries no air");
            }
            var pose = CharacterRig.PoseFor(SceneRenderer.PersonStateForChecks(fighter.Mob), holdingItem: true);
            return MathF.Abs(pose.Turn) + MathF.Abs(pose.Shift);
        }

        // A tiny ease would make the per-tick bound below, 1.5 * dt / ease, large enough to pass
        // any change, so the check stops here first.
        float ease = CombatTuning.Current.SwingAirSeconds;
        if (ease <= 0.01f)
        {
            return Fail($"swingAirSeconds is {ease} - there is no ease to hold");
        }

        // A creature dropped three metres: the cue's air rises to the whole of it and settles back
        // after the landing, never moving faster than the ease allows.
        var fighter = new Fighter(CreatureKind(1.9f, 2f), Item("stone_shortsword"), dt,
            settle: 5f, 1, 64f + WorldScale.ToVoxels(3f), null) { Pin = false };
        EntityManager.SetStateForChecks(fighter.Mob, MobState.Idle);
        fighter.Walker.Position = fighter.Stand + new Vector3(WorldScale.ToVoxels(60f), 0f, 0f);

        // previous starts at -1 so the first tick records no change; maximum is the largest change
        // between two ticks, and landed stays -1 until the first landing.
        var previous = -1f;
        var maximum = 0f;
        var peak = 0f;
        var swing = 0;
        var aloft = 0;
        var landed = -1;
        for (var tick = 0; tick < 360; tick++)
        {
            fighter.Mob.Update(fighter.World, dt, fighter.Walker, pin: true);
            var cue = fighter.Mob.BlowCue;
            // Air must be present on every tick, not only during a blow.
            if (cue.Air is not { } air)
            {
                return Fail("a mob's cue carries no Air - the body under its blow snaps with the live bool");
            }
            if (previous >= 0f)
            {
                maximum = MathF.Max(maximum, MathF.Abs(air - previous));
            }
            previous = air;
            peak = MathF.Max(peak, air);
            // Only ticks strictly between 0.05 and 0.95 count as mid-ease; a cue that jumps 0 to 1
            // adds none.
            if (air is > 0.05f and < 0.95f)
            {
                ++swing;
            }
            if (cue.Aloft)
            {
                ++aloft;
            }
            // A ground contact in the first ten ticks does not count as the landing.
            if (landed < 0 && fighter.Mob.OnGround && tick > 10)
            {
                landed = tick;
            }
            // Once (int)(0.4 / dt) ticks have passed since the landing, any air above 0.01 fails
            // at once.
            if (landed >= 0 && tick > landed + (int)(0.4f / dt) && air > 0.01f)
            {
                return Fail($"0.4 s after the landing the cue's air is still {air:0.000} - it never settles back to the ground");
            }
        }
        // With an ease of 0.25 s the bound is 6 * dt + 0.001.
        var bound = 1.5f * dt / ease + 1e-3f;       // one and a half ticks' move of the 0..1 ease, plus slack
        if (maximum > bound)
        {
            return Fail($"a mob's cue air moved {maximum:0.000} in one frame, the ease allows {bound:0.000} ({ease:0.00} s) - it snaps");
        }
        // The fall must reach an air of at least 0.99 and report at least ten aloft ticks.
        if (peak < 0.99f || aloft < 10)
        {
            return Fail($"a creature dropped three metres reached an air of {peak:0.000} over {aloft} aloft frames - the cue never says it is off the ground");
        }
        if (swing < 5)
        {
            return Fail($"only {swing} frames of the fall and the landing carried an air between 0 and 1 - the ease is not an ease");
        }
        // This runs after the air checks, so when it fails the settle-back check above never had a
        // landing to start from.
        if (landed < 0)
        {
            return Fail("the creature never landed");
        }

        // A creature swimming carries the whole air.
        var swimmer = new Fighter(CreatureKind(1.9f, 2f), Item("stone_shortsword"), dt,
            settle: 5f, 1, 60f, null) { Pin = false, World = new Pool() }; // one all-flowing column: no floor to stand on
        EntityManager.SetStateForChecks(swimmer.Mob, MobState.Idle);
        swimmer.Walker.Position = swimmer.Stand + new Vector3(WorldScale.ToVoxels(60f), 0f, 0f);

        // Only the cue after the last of 240 ticks is judged: it must be aloft with an air of at
        // least 0.99.
        var swimming = default(SwingCue);
        for (var tick = 0; tick < 240; tick++)
        {
            swimmer.Mob.Update(swimmer.World, dt, swimmer.Walker, pin: true);
            swimming = swimmer.Mob.BlowCue;
        }
        if (!swimming.Aloft || swimming.Air is not { } airborne || airborne < 0.99f)
        {
            return Fail($"a creature swimming has a cue aloft {swimming.Aloft} with an air of {swimming.Air} - a swimmer carries the whole air");
        }

        // The cue reaches the body's builder: a planted person's blow turns and shifts the body, one
        // aloft far less.
        var planted = TurnAtTheCommit(64f);
        // The same commit measured with the stand two metres higher.
        var airborne2 = TurnAtTheCommit(64f + WorldScale.ToVoxels(2f));
        // A planted sum under 0.05 means the comparison below would measure nothing.
        if (planted < 0.05f)
        {
            return Fail($"a planted person's blow turns and shifts the body by {planted:0.0000} at the commit - the fixture measures nothing");
        }
        // Aloft must be at most 35% of planted: a planted sum of 0.2 allows at most 0.07.
        if (airborne2 > planted * 0.35f)
        {
            return Fail($"a person aloft turns and shifts the body by {airborne2:0.0000} at the commit against {planted:0.0000} on the ground - the cue's air is not reaching the body");
        }
        Console.WriteLine($"    fall: air moved at most {maximum:0.000} a frame (limit {bound:0.000}), {swing} frames between 0 and 1, peak {peak:0.00}; swimming: air {airborne:0.00}; " +
            $"a blow's body turn and shift {planted:0.000} planted, {airborne2:0.000} aloft");
        return true;
    }

    // A story's blow lands and enters the story's Recover; the recovery is drawn forward to the blow's
    // end, then led out once and let go. Released after the rest, the creature serves its whole
    // recovery with no second lead-out; released mid-recovery, the follow-through runs on in even steps
    // and is led out once; a blow begun mid-recovery starts from the pose the recovery had reached.
    static bool AStoryCreatureRecoversOnItsOwnClock()
    {
        var tuning = CombatTuning.Current;
        var fighter = new Fighter(PersonKind(1.2f), Item("stone_shortsword"), dt, settle: 0.4f, 1, 64f, null);
        var mob = fighter.Mob;
        // Scripted is set before BeginScriptedSwing, and the swing must leave both
        // SwingingScripted and IsBlowing true.
        mob.Scripted = true;
        mob.BeginScriptedSwing();
        if (!mob.SwingingScripted || !mob.IsBlowing)
        {
            return Fail("a story's blow did not begin a windup");
        }
        var set = mob.SwingSet;
        var blow = mob.SwingBlow;
        // Taken from the set and blow chosen when the swing began, before any tick runs.
        var impact = SwingContact.ImpactFraction(set, blow);
        var landed = false;
        // Each tick runs Update, then SwingScripted, which returns true on the landing tick; after
        // 600 ticks the blow counts as never landed.
        for (var tick = 0; tick < 600 && !landed; tick++)
        {
            mob.Update(fighter.World, dt, fighter.Walker, pin: true);
            landed = mob.SwingScripted(dt);
        }
        if (!landed)
        {
            return Fail("a story's blow never landed");
        }
        if (mob.State != MobState.Recover)
        {
            return Fail($"a story's blow left the creature {mob.State}, the story's is Recover for good");
        }
        // The landing must put the blade within 0.01 of the blow's impact fraction.
        if (MathF.Abs(mob.BlowProgress - impact) > 0.01f)
        {
            return Fail($"on the landing the blade is at {mob.BlowProgress:0.000}, the blow's impact is {impact:0.000}");
        }
        var drawn = new List<float>();
        // The whole recovery plus eight spare ticks, enough for the drawn recovery to end and
        // leave IsBlowing false.
        var ticks = (int)(mob.RecoverDuration / dt) + 8;
        var out_ = false;
        // Every tick must stay in Recover; progress is recorded while blowing, and the first tick
        // that is not blowing ends the loop.
        for (var tick = 0; tick < ticks; tick++)
        {
            mob.Update(fighter.World, dt, fighter.Walker, pin: true);
            if (mob.State != MobState.Recover)
            {
                return Fail($"the story's creature left Recover on its own ({mob.State})");
            }
            if (mob.IsBlowing)
            {
                drawn.Add(mob.BlowProgress);
            }
            else
            {
                out_ = true;
                break;
            }
        }
        if (!out_)
        {
            return Fail($"{mob.RecoverDuration:0.00} s on, a held creature is still drawn mid-recovery on the impact - it stands frozen while the story rests it");
        }
        if (drawn.Count < 10)
        {
            return Fail($"only {drawn.Count} frames of recovery were drawn");
        }
        // Progress may hold still but never drop by more than 1e-6.
        for (var frame = 1; frame < drawn.Count; frame++)
        {
            if (drawn[frame] < drawn[frame - 1] - 1e-6f)
            {
                return Fail($"the held creature's recovery runs backwards at frame {frame}");
            }
        }
        if (drawn[^1] < 0.9f)
        {
            return Fail($"the held creature's recovery ended at {drawn[^1]:0.000} of its blow, short of 1");
        }
        // Once the recovery has run out the cue carries the blow as ended, led out from its start.
        var ended = mob.BlowCue;
        // Once the recovery ends, the cue must be inactive, with Last holding the same set and
        // blow at progress 1 within 1e-6.
        if (ended.Active
            || ended.Last.Kind != EntryKind.Blow
            || ended.Last.Set != set
            || ended.Last.Blow != blow
            || MathF.Abs(ended.Last.Progress - 1f) > 1e-6f)
        {
            return Fail($"when its recovery ran out the held creature's cue did not carry the blow as ended (Last {ended.Last.Kind} {ended.Last.Set}.{ended.Last.Blow} at {ended.Last.Progress:0.000})");
        }
        var lead = tuning.SwingLeadSecondsOneHand;
        // The lead-out must last the one-hand lead and be no older than two ticks, so it has just
        // begun.
        if (MathF.Abs(ended.LeadSeconds - lead) > 1e-6f
            || ended.LeadAge > 2 * dt)
        {
            return Fail($"its lead-out is {ended.LeadSeconds:0.000} s at age {ended.LeadAge:0.0000}, the set's is {lead:0.000} s at zero");
        }
        if (PersonPose(mob) is null)
        {
            return Fail("the held creature drew no lead-out after its blow ran out");
        }
        // (int)(lead / dt) + 4 ticks outlast the lead; after them no pose may be drawn and the
        // state must still be Recover.
        for (var tick = 0; tick < (int)(lead / dt) + 4; tick++)
        {
            mob.Update(fighter.World, dt, fighter.Walker, pin: true);
        }
        if (PersonPose(mob) is not null)
        {
            return Fail("the held creature is still led out of a blow long after its lead has run");
        }
        if (mob.State != MobState.Recover)
        {
            return Fail("the story's state moved while the lead-out ran");
        }

        // Released after that blow ran out: the AI serves its whole recovery with no second lead-out.
        var recoverTicks = 0;
        // Counted by repeated subtraction, not division, so float rounding can add one: 0.25 s in
        // steps of 0.1 gives 0.15, 0.05, -0.05, which is 3 ticks.
        for (var time = mob.RecoverDuration; time > 0f; time -= dt)
        {
            recoverTicks++;
        }
        // The cue before release; a change in Last, or a LeadAge smaller than this one, would mean
        // a second lead-out began.
        var before = mob.BlowCue;
        mob.Scripted = false;
        mob.Alert();
        var served = 0;
        // The cap of recoverTicks + 10 ends the loop if the creature never leaves Recover.
        while (mob.State == MobState.Recover && served <= recoverTicks + 10)
        {
            mob.Update(fighter.World, dt, fighter.Walker, pin: true);
            served++;
            var after = mob.BlowCue;
            if (after.Last != before.Last || after.LeadAge < before.LeadAge)
            {
                return Fail($"released after its recovery ran out, the creature's blow was run out again {served} tick(s) on: a new lead-out of {after.Last.Kind} {after.Last.Set}.{after.Last.Blow} at {after.Last.Progress:0.000}, age {after.LeadAge:0.000} - it twitches back into the blow's end");
            }
            if (PersonPose(mob) is { } mid)
            {
                return Fail($"released after its recovery ran out, the creature draws a fighting pose {served} tick(s) on (arm {mid.A:0.000}, twist {mid.Twist:0.000}) - it was standing in the carry");
            }
        }
        // The released creature must serve exactly the AI's whole recovery, not what was left of
        // the story's drawn one.
        if (served != recoverTicks)
        {
            return Fail($"released after its blow, the creature served {served} ticks ({served * dt:0.000} s) of recovery where the AI's whole recovery is {recoverTicks} ({mob.RecoverDuration:0.000} s) - the story's drawn clock ate the AI's");
        }

        // Released mid-recovery: the follow-through runs on in even steps and is led out once.
        var releasedFighter = new Fighter(PersonKind(1.2f), Item("stone_shortsword"), dt, settle: 0.4f, 1, 64f, null);
        var releasedMob = releasedFighter.Mob;
        releasedMob.Scripted = true;
        releasedMob.BeginScriptedSwing();
        var landedAgain = false;
        for (var tick = 0; tick < 600 && !landedAgain; tick++)
        {
            releasedMob.Update(releasedFighter.World, dt, releasedFighter.Walker, pin: true);
            landedAgain = releasedMob.SwingScripted(dt);
        }
        // Twelve more ticks after the landing put the blade part-way through its recovery.
        for (var tick = 0; tick < 12; tick++)
        {
            releasedMob.Update(releasedFighter.World, dt, releasedFighter.Walker, pin: true);
        }
        if (!landedAgain || !releasedMob.IsBlowing)
        {
            return Fail("the third held creature is not part-way through its recovery");
        }
        // The starting point for the step and direction checks below.
        var progress = releasedMob.BlowProgress;
        var steps = 0f;
        var leadOuts = 0;
        var recoveryServed = 0;
        releasedMob.Scripted = false;
        releasedMob.Alert();
        while (releasedMob.State == MobState.Recover && recoveryServed <= recoverTicks + 10)
        {
            releasedMob.Update(releasedFighter.World, dt, releasedFighter.Walker, pin: true);
            recoveryServed++;
            var after = releasedMob.BlowCue;
            // A fresh lead-out shows as an inactive cue, last entry a Blow, at an age of at most
            // 1e-6; each such tick counts once.
            if (!after.Active && after.Last.Kind == EntryKind.Blow && after.LeadAge <= 1e-6f)
            {
                leadOuts++;
            }
            if (releasedMob.IsBlowing)
            {
                var now = releasedMob.BlowProgress;
                if (now < progress - 1e-6f)
                {
                    return Fail($"released mid-recovery, the follow-through ran back from {progress:0.000} to {now:0.000} - it jumped toward the impact");
                }
                steps = MathF.Max(steps, now - progress);
                progress = now;
            }
        }
        // The even step covers the span after impact over the recovery: an impact at 0.4 and a 0.6
        // s recovery give 0.6 * dt / 0.6 = dt, with 1.5 times that plus 1e-4 allowed.
        var stepBudget = (1f - SwingContact.ImpactFraction(releasedMob.SwingSet, releasedMob.SwingBlow)) * dt / releasedMob.RecoverDuration;
        if (steps > 1.5f * stepBudget + 1e-4f)
        {
            return Fail($"released mid-recovery, the follow-through stepped {steps:0.0000} in a tick, its even step is {stepBudget:0.0000}");
        }
        if (leadOuts != 1)
        {
            return Fail($"released mid-recovery, the blow was led out of {leadOuts} times - it runs out once");
        }
        if (recoveryServed != recoverTicks)
        {
            return Fail($"released mid-recovery, the creature served {recoveryServed} ticks of recovery after the release where the AI's whole recovery is {recoverTicks}");
        }

        // A blow begun mid-recovery starts from the pose the recovery had reached.
        var beginning = new Fighter(PersonKind(1.2f), Item("stone_shortsword"), dt, settle: 0.4f, 1, 64f, null);
        var beginningMob = beginning.Mob;
        beginningMob.Scripted = true;
        beginningMob.BeginScriptedSwing();
        var landedThird = false;
        for (var tick = 0; tick < 600 && !landedThird; tick++)
        {
            beginningMob.Update(beginning.World, dt, beginning.Walker, pin: true);
            landedThird = beginningMob.SwingScripted(dt);
        }
        for (var tick = 0; tick < 12; tick++)
        {
            beginningMob.Update(beginning.World, dt, beginning.Walker, pin: true);
        }
        // Read before the swing is begun again, which replaces the blade's progress and blow.
        var reached = beginningMob.BlowProgress;
        var reachedBlow = beginningMob.SwingBlow;
        // The blade must be past the impact by more than 1e-4, or the check would not be
        // mid-recovery.
        if (!beginningMob.IsBlowing || reached <= SwingContact.ImpactFraction(beginningMob.SwingSet, reachedBlow) + 1e-4f)
        {
            return Fail("the second held creature is not part-way through its recovery");
        }
        // Beginning a new swing here must set the entry to the reached blow at the reached
        // progress, within 1e-4, with a weight of 1.
        beginningMob.BeginScriptedSwing();
        var begun = beginningMob.BlowCue;
        var entry = begun.Entry;
        if (!begun.Active
            || entry.Kind != EntryKind.Blow
            || entry.Blow != reachedBlow
            || MathF.Abs(entry.Progress - reached) > 1e-4f
            || MathF.Abs(begun.EntryWeight - 1f) > 1e-4f)
        {
            return Fail($"a blow begun mid-recovery starts from {entry.Kind} {entry.Blow} at {entry.Progress:0.000}, weight {begun.EntryWeight:0.000} - the recovery was at {reached:0.000}");
        }

        Console.WriteLine($"    a story's creature: landed at {impact:0.00}, recovered {drawn[0]:0.00} -> {drawn[^1]:0.00} over {mob.RecoverDuration:0.00} s in the story's own Recover, led out over {lead:0.00} s; " +
            $"a blow begun mid-recovery starts from the pose it had reached ({reached:0.000}); let go after the rest it stood in the carry with no second lead-out " +
            $"and served its whole recovery ({served} ticks of {recoverTicks}), let go mid-recovery it ran the follow-through on and out once ({leadOuts} lead-out, {recoveryServed} ticks served)");
        return true;
    }

    /// <summary>
    /// Walks up from the app's base directory to the first folder holding Belnozo.slnx; if none is
    /// found, the path starts at the current directory instead.
    /// </summary>
    static string SourceRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
        {
            directory = directory.Parent;
        }

        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Reads a file under SourceRoot and turns CRLF into LF. It strips block comments first, with
    /// Singleline so one may span lines, then each // to the line's end.
    /// </summary>
    static string CodeOf(string relative) =>
        Regex.Replace(Regex.Replace(File.ReadAllText(Path.Combine(SourceRoot(), relative)).Replace("\r\n", "\n"),
            @"/\*.*?\*/", "", RegexOptions.Singleline),
            @"//[^\n]*", "");
}
