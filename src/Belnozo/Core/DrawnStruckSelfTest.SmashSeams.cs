/*
 * Checks that the smash animation joins cleanly with what comes before and after it, that the
 * axe's carry weight rises and falls across the smash, and that the pose sheets for the lead-out
 * and smash states render with finite numbers and every part visible. It also caches reference
 * items and measures how far two fighting poses are apart. Each check builds character states
 * through IdleOf or StateOf, then compares either the drawn rig matrices (DrawnApart), the leg and
 * bob pose (PoseFor) or the fighting pose knobs (PoseApart) against small tolerances. A failed
 * check returns Fail with a message naming the set, phase and gap. A passing check prints a
 * summary and compares its count of checks against a fixed expected total.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Core;

public static partial class DrawnStruckSelfTest
{
    /// <summary>
    /// The smash's seams: the gather starts on the carry and on the blow it cut short, gather, dive and
    /// impact meet, a short dive lands without a jump, and the recovery ends on the carry or the guard.
    /// </summary>
    private static bool SmashJoinsWhatComesBeforeAndAfter()
    {
        // Read once so the recovery's frame step and the recovery start pose use the same tuning
        // for every set.
        CombatConfig config = CombatTuning.Current;
        // Counts each seam that passed: 4 from the gather starts (two walks times two blows), 3
        // from the short dives and 4 from the recovery ends (two walks times two guards), so 11
        // per set, which the final return checks.
        int joins = 0;
        foreach (SwingSet set in Sets)
        {
            Kit kit = KitFor(set);
            foreach (float walk in new[] { 0f, 0.6f })
            {
                // With walking at 0.6 the carry is taken mid-stride, so the gather must keep the
                // walk's legs and bob on its first frame, not just the arm.
                CharacterState carry = IdleOf(kit, set, default(SwingCue), 0f, walk);
                CharacterState gatherStart = IdleOf(kit, set, SmashCue(set, SmashPhase.Gather, 0f, default, default, false), 0f, walk);
                // Arm gaps are angles in radians and are held to 0.001; the legs and bob below are
                // held to the tighter 0.0001.
                var (arm, blade) = DrawnApart(Draw(kit, carry), Draw(kit, gatherStart));
                CharacterRig.Pose carryPose = CharacterRig.PoseFor(carry, true);
                CharacterRig.Pose gatherPose = CharacterRig.PoseFor(gatherStart, true);
                if (arm > 0.001f || blade > 0.001f)
                {
                    return Fail($"{set}, walking {walk}: the gather does not start on the carry - arm {arm:0.0000} rad, blade {blade:0.0000}");
                }
                if (MathF.Abs(carryPose.LegLeft - gatherPose.LegLeft) > 0.0001f || MathF.Abs(carryPose.LegRight - gatherPose.LegRight) > 0.0001f || MathF.Abs(carryPose.Bob - gatherPose.Bob) > 0.0001f)
                {
                    return Fail($"{set}, walking {walk}: the gather's first frame moves the legs ({carryPose.LegLeft:0.000} -> {gatherPose.LegLeft:0.000}) or the body ({carryPose.Bob:0.000} -> {gatherPose.Bob:0.000})");
                }
                // Tests the first and the last blow of the set; when the set has only one blow
                // both entries are 0, the same blow is checked twice and the join count stays the
                // same.
                foreach (int blow in new[] { 0, SwingContact.BlowCount(set) - 1 })
                {
                    float impact = SwingContact.ImpactFraction(set, blow);
                    // The cut blow is stopped at its own impact fraction, so the gather must pick
                    // up from the pose the blow had reached at contact.
                    BlowEntry cut = new BlowEntry(EntryKind.Blow, set, blow, impact, SheathSlot.None, 0f, 0f);
                    // The cut state is rebuilt with StateOf at the same progress so that it shows
                    // exactly the pose the BlowEntry records.
                    CharacterState cutState = StateOf(kit, set, blow, impact, walk, true, null);
                    CharacterState gatherFromCut = IdleOf(kit, set, SmashCue(set, SmashPhase.Gather, 0f, cut, default, false), 0f, walk);
                    var (cutArm, cutBlade) = DrawnApart(Draw(kit, cutState), Draw(kit, gatherFromCut));
                    CharacterRig.Pose cutPose = CharacterRig.PoseFor(cutState, true);
                    CharacterRig.Pose gatherCutPose = CharacterRig.PoseFor(gatherFromCut, true);
                    if (cutArm > 0.001f || cutBlade > 0.001f)
                    {
                        return Fail($"{Name(set, blow)} cut at {impact:0.00}, walking {walk}: the gather does not start on the cut pose - arm {cutArm:0.0000} rad, blade {cutBlade:0.0000}");
                    }
                    if (MathF.Abs(cutPose.LegLeft - gatherCutPose.LegLeft) > 0.0001f || MathF.Abs(cutPose.LegRight - gatherCutPose.LegRight) > 0.0001f || MathF.Abs(cutPose.Bob - gatherCutPose.Bob) > 0.0001f)
                    {
                        return Fail($"{Name(set, blow)} cut at {impact:0.00}, walking {walk}: the gather's first frame moves the legs ({cutPose.LegLeft:0.000}/{cutPose.LegRight:0.000} -> {gatherCutPose.LegLeft:0.000}/{gatherCutPose.LegRight:0.000}) or the body ({cutPose.Bob:0.000} -> {gatherCutPose.Bob:0.000})");
                    }
                    joins++;
                }
            }

            // The phase seams are checked only standing and unguarded: each phase's last fighting
            // pose (progress 1) must equal the next phase's first (progress 0).
            BlowPose gatherEnd = CharacterRig.FightingPose(IdleOf(kit, set, SmashCue(set, SmashPhase.Gather, 1f, default, default, false), 0f, 0f), true).Value;
            BlowPose diveStart = CharacterRig.FightingPose(IdleOf(kit, set, SmashCue(set, SmashPhase.Dive, 0f, default, default, false), 0f, 0f), true).Value;
            BlowPose diveEnd = CharacterRig.FightingPose(IdleOf(kit, set, SmashCue(set, SmashPhase.Dive, 1f, default, default, false), 0f, 0f), true).Value;
            BlowPose impactStart = CharacterRig.FightingPose(IdleOf(kit, set, SmashCue(set, SmashPhase.Impact, 0f, default, default, false), 0f, 0f), true).Value;

            var (gatherGap, gatherWhat) = PoseApart(in gatherEnd, in diveStart);
            if (gatherGap > 0.0001f)
            {
                return Fail($"{set}: the gather's last pose and the dive's first differ ({gatherWhat} by {gatherGap:0.0000})");
            }
            var (diveGap, diveWhat) = PoseApart(in diveEnd, in impactStart);
            if (diveGap > 0.0001f)
            {
                return Fail($"{set}: the dive's last pose and the impact's first differ ({diveWhat} by {diveGap:0.0000})");
            }

            // Dives cut at 0.1, 0.3 and 0.45 of their length; each passing cut adds one join.
            foreach (float cutAt in new[] { 0.1f, 0.3f, 0.45f })
            {
                // The short dive is handed to the impact as the entry it came from, carrying the
                // progress it was cut at.
                BlowEntry shortDive = new BlowEntry(EntryKind.Blow, set, 0, cutAt, SheathSlot.None, 0f, 0f);
                CharacterState diveState = IdleOf(kit, set, SmashCue(set, SmashPhase.Dive, cutAt, default, default, false), 0f, 0f);
                BlowPose diveCut = CharacterRig.FightingPose(diveState, true).Value;
                // At impact progress 0 the landing must match the dive's pose at the moment it was
                // cut, both in fighting pose knobs and in drawn arm and blade.
                CharacterState landing = IdleOf(kit, set, SmashCue(set, SmashPhase.Impact, 0f, default, shortDive, false), 0f, 0f);
                BlowPose landingPose = CharacterRig.FightingPose(landing, true).Value;
                var (landingGap, landingWhat) = PoseApart(in diveCut, in landingPose);
                if (landingGap > 0.0001f)
                {
                    return Fail($"{set}: a dive cut short at {cutAt:0.00} jumps on the landing frame ({landingWhat} by {landingGap:0.0000})");
                }
                var (landingArm, landingBlade) = DrawnApart(Draw(kit, diveState), Draw(kit, landing));
                if (landingArm > 0.001f || landingBlade > 0.001f)
                {
                    return Fail($"{set}: the drawn arm or blade jumps on the landing frame of a dive cut short at {cutAt:0.00} (arm {landingArm:0.0000} rad, blade {landingBlade:0.0000})");
                }
                // Even after a short dive, the impact's end must reach the recovery's first pose
                // as SwingContact produces it directly, so the start of the recovery does not
                // depend on how deep the dive went.
                BlowPose impactEnd = CharacterRig.FightingPose(IdleOf(kit, set, SmashCue(set, SmashPhase.Impact, 1f, default, shortDive, false), 0f, 0f), true).Value;
                BlowPose recoveryStart = SwingContact.SmashPose(set, SmashPhase.Recover, 0f, default(BlowPose), config);
                var (arrivalGap, arrivalWhat) = PoseApart(in impactEnd, in recoveryStart);
                if (arrivalGap > 0.0001f)
                {
                    return Fail($"{set}: an impact after a dive cut short does not arrive at I ({arrivalWhat} by {arrivalGap:0.0000})");
                }
                joins++;
            }

            foreach (float walk in new[] { 0f, 0.6f })
            {
                foreach (float guard in new[] { 0f, 1f })
                {
                    CharacterState rest = IdleOf(kit, set, default(SwingCue), guard, walk);
                    CharacterRig.RigMatrices restRig = Draw(kit, rest);
                    CharacterRig.Pose restPose = CharacterRig.PoseFor(rest, true);
                    string what = $"{set} recovery into the {(guard > 0f ? "guard" : "carry")}, walking {walk}";
                    // The recovery at progress 1 must settle on the same guard or carry and stride
                    // as a plain idle state, held to 0.002 rad for arm and blade and 0.001 for
                    // legs and bob.
                    CharacterState recoveryEnd = IdleOf(kit, set, SmashCue(set, SmashPhase.Recover, 1f, default, default, false), guard, walk);
                    CharacterRig.Pose endPose = CharacterRig.PoseFor(recoveryEnd, true);
                    var (arm, blade) = DrawnApart(Draw(kit, recoveryEnd), restRig);
                    if (arm > 0.002f || blade > 0.002f)
                    {
                        return Fail($"{what}: the recovery does not end on it - arm {arm:0.0000} rad, blade {blade:0.0000}");
                    }
                    if (MathF.Abs(endPose.LegLeft - restPose.LegLeft) > 0.001f || MathF.Abs(endPose.LegRight - restPose.LegRight) > 0.001f || MathF.Abs(endPose.Bob - restPose.Bob) > 0.001f)
                    {
                        return Fail($"{what}: the legs ({endPose.LegLeft:0.000}/{endPose.LegRight:0.000}) or the body ({endPose.Bob:0.000}) do not end on the walk's ({restPose.LegLeft:0.000}/{restPose.LegRight:0.000}, {restPose.Bob:0.000})");
                    }

                    // Progress covered in one Frame60 of the recovery; for example a recovery four
                    // times Frame60 long gives a step of 0.25, so the loop samples 0.35, 0.60 and
                    // 0.85 (1.10 is past the bound).
                    float step = Frame60 / config.AirSmashRecoverSeconds;
                    List<float> legSteps = new List<float>();
                    List<float> armSteps = new List<float>();
                    List<float> bladeSteps = new List<float>();
                    CharacterRig.RigMatrices? lastRig = null;
                    CharacterRig.Pose? lastPose = null;
                    // Sampling starts at 0.35 of the recovery; the 1.0001 bound absorbs float
                    // drift from repeated adding, and the Min below clamps any sample past 1.
                    for (float progress = 0.35f; progress <= 1.0001f; progress += step)
                    {
                        CharacterState state = IdleOf(kit, set, SmashCue(set, SmashPhase.Recover, MathF.Min(1f, progress), default, default, false), guard, walk);
                        CharacterRig.RigMatrices rig = Draw(kit, state);
                        CharacterRig.Pose pose = CharacterRig.PoseFor(state, true);
                        // Both are null on the first sample, so each list gets one entry fewer
                        // than there are samples; every entry is the change between two
                        // neighbouring frames.
                        if (lastRig is { } before && lastPose is { } beforePose)
                        {
                            armSteps.Add(AngleBetween(AxisOf(before.ArmRight), AxisOf(rig.ArmRight)));
                            // The blade step is the rotation angle between the two weapon
                            // matrices; the legs take the larger of the two legs' changes.
                            bladeSteps.Add(RotationAngle(before.Weapon.Value, rig.Weapon.Value));
                            legSteps.Add(MathF.Max(MathF.Abs(pose.LegLeft - beforePose.LegLeft), MathF.Abs(pose.LegRight - beforePose.LegRight)));
                        }
                        lastRig = rig;
                        lastPose = pose;
                    }

                    // Jumpy returns null when the steps pass and otherwise a message, which is
                    // passed to Fail; the arm is checked before the blade and the legs, so only
                    // the first failure is reported.
                    string armJump = Jumpy(armSteps, what + ": the arm", 0);
                    if (armJump != null)
                    {
                        return Fail(armJump);
                    }
                    string bladeJump = Jumpy(bladeSteps, what + ": the blade", 0);
                    if (bladeJump != null)
                    {
                        return Fail(bladeJump);
                    }
                    string legJump = Jumpy(legSteps, what + ": the legs", 0);
                    if (legJump != null)
                    {
                        return Fail(legJump);
                    }
                    joins++;
                }
            }
        }
        Console.WriteLine($"    {joins} joins: the gather starts on the carry and on the cut blow it was cut from (walking too), gather -> dive -> impact meet, a short dive finishes on the landing frame, the recovery leads out to the carry and the guard");
        return joins == Sets.Length * 11;
    }

    /// <summary>
    /// Expression-bodied, so each read fetches CombatTuning.Current again.
    /// </summary>
    private static CombatConfig tuning => CombatTuning.Current;

    private static bool SmashCarryWeight()
    {
        Kit kit = KitFor(SwingSet.Axe1H);
        // Builds a standing, unguarded axe state for the cue and reads its carry weight, so the
        // table differs only in the cue.
        float Weight(SwingCue cue)
        {
            CharacterState state = IdleOf(kit, SwingSet.Axe1H, cue, 0f, 0f);
            return CharacterRig.CarryWeightOf(in state);
        }
        SwingSet axe = SwingSet.Axe1H;
        // Expected weights: 1 at the gather's start, 0 through the gather's end, dive, impact and
        // the held recovery at 0.35, and back to 1 at the recovery's end and after a lead-out. All
        // entries are computed before the loop, and the first mismatch in table order fails.
        foreach (var (where, weight, expected) in new (string, float, float)[]
        {
            ("the gather's start", Weight(SmashCue(axe, SmashPhase.Gather, 0f, default, default, false)), 1f),
            ("the gather's end", Weight(SmashCue(axe, SmashPhase.Gather, 1f, default, default, false)), 0f),
            ("the dive", Weight(SmashCue(axe, SmashPhase.Dive, 0.5f, default, default, false)), 0f),
            ("the impact", Weight(SmashCue(axe, SmashPhase.Impact, 0.5f, default, default, false)), 0f),
            ("the held recovery", Weight(SmashCue(axe, SmashPhase.Recover, 0.35f, default, default, false)), 0f),
            ("the recovery's end", Weight(SmashCue(axe, SmashPhase.Recover, 1f, default, default, false)), 1f),
            ("a lead-out", Weight(LeadCue(axe, 0, 1f, FlipSlackRadians, 0.18f, 1f)), 1f),
        })
        {
            if (MathF.Abs(weight - expected) > 0.0001f)
            {
                return Fail($"the axe's carry weight at {where} is {weight:0.000}, expected {expected:0.000}");
            }
        }
        return true;
    }

    private static bool SheetStatesRender()
    {
        CombatConfig config = CombatTuning.Current;
        int sheets = 0;
        // "none" stands for bare hands: its item stays null and its weapon part is not required on
        // the picture.
        string[] weapons = { "stone_shortsword", "iron_arming_sword", "flint_hand_axe", "iron_felling_axe", "none" };
        foreach (string weapon in weapons)
        {
            ItemDefinition item = weapon == "none" ? null : ItemDatabaseFind(weapon);
            SwingSet set = SwingSets.Of(item);
            // The blow chain length sets how many lead-out rows the lead sheet must have.
            int chain = SwingSets.ChainLength(set, config);
            SheetResult lead = PoseSheet.Make(new SheetOptions { Weapon = weapon, State = "lead", Frames = 5, Views = new[] { "side", "three" }, Px = 0.3f });
            SheetResult smash = PoseSheet.Make(new SheetOptions { Weapon = weapon, State = "smash", Frames = 5, Views = new[] { "side", "three" }, Px = 0.3f });
            // Lead rows are one lead-out per blow plus two cuts and a raise; for example a chain
            // of 3 needs 6 rows.
            if (lead.Rows.Count != chain + 3)
            {
                return Fail($"{weapon}: --state lead has {lead.Rows.Count} rows, expected a lead-out per blow ({chain}), two cuts and a raise");
            }
            if (smash.Rows.Count != 5)
            {
                return Fail($"{weapon}: --state smash has {smash.Rows.Count} rows, expected five");
            }

            foreach (SheetResult sheet in new[] { lead, smash })
            {
                // A picture must be at least 100 by 100 pixels with three bytes per pixel, so 100
                // by 100 needs 30000 bytes.
                if (sheet.Width < 100 || sheet.Height < 100 || sheet.Rgb.Length != sheet.Width * sheet.Height * 3)
                {
                    return Fail(weapon + ": the picture is not a picture");
                }
                foreach (FrameReport frame in sheet.Frames)
                {
                    CharacterRig.Pose pose = frame.Pose;
                    // Summing the numbers gives a non-finite result when any one of them is NaN or
                    // infinite, so a single test covers all of them.
                    if (!float.IsFinite(pose.ArmRight + pose.ArmYaw + pose.ArmLeft + pose.LegLeft + pose.LegRight + pose.Bob + pose.WaistTwist + pose.WaistBend + pose.Turn + pose.Shift)
                        || !float.IsFinite(frame.TipMetres.X + frame.TipMetres.Y + frame.TipMetres.Z + frame.HandMetres.X + frame.HandMetres.Y + frame.HandMetres.Z))
                    {
                        return Fail($"{weapon}: {frame.Row}, frame {frame.Index}: a number is not finite");
                    }
                }

                Dictionary<string, int> hiddenLeftArm = new Dictionary<string, int>();
                int leftArm = Array.IndexOf(PoseSheet.PartNames, "armLeft");
                // Cells for the same row and frame, one for each view, are grouped, so a part
                // counts as seen when its visible pixels across both views add up to the minimum.
                foreach (IGrouping<(string Row, int Frame), CellReport> cell in sheet.Cells.GroupBy(c => (c.Row, c.Frame)))
                {
                    for (int part = 0; part < PoseSheet.PartNames.Length; part++)
                    {
                        if (weapon == "none" && PoseSheet.PartNames[part] == "weapon")
                        {
                            continue;
                        }
                        // The weapon needs 20 visible pixels and every body part needs 15.
                        int minimum = PoseSheet.PartNames[part] == "weapon" ? 20 : 15;
                        if (cell.Sum(c => c.VisiblePixels[part]) >= minimum)
                        {
                            continue;
                        }
                        // A two-hander's left arm may be hidden behind the haft; it is counted per
                        // row instead of failing at once.
                        if (part == leftArm && SwingSets.BothHands(set))
                        {
                            hiddenLeftArm[cell.Key.Row] = hiddenLeftArm.GetValueOrDefault(cell.Key.Row) + 1;
                        }
                        else
                        {
                            return Fail($"{weapon}: {cell.Key.Row}, frame {cell.Key.Frame}: the {PoseSheet.PartNames[part]} is not on the picture");
                        }
                    }
                }
                // Each sheet has its own count, and a row may hide the left arm in at most 2 of
                // its frames.
                foreach (var (row, hidden) in hiddenLeftArm)
                {
                    if (hidden > 2)
                    {
                        return Fail($"{weapon}: {row}: the left arm is hidden in {hidden} of 5 frames - a two-hander's left hand rides the haft, it is not gone");
                    }
                }
            }

            List<PoseSheet.BlowRef> combo = PoseSheet.ComboOf(item);
            // The first chain rows of the lead sheet are taken as lead-outs in combo order; each
            // must start within 0.02 on A and Yw of its blow's folded pose at progress 1.
            for (int i = 0; i < chain; i++)
            {
                List<FrameReport> frames = lead.Frames.Where(f => f.Row == lead.Rows[i]).ToList();
                BlowPose blowEnd = SwingContact.Folded(SwingContact.Sample(combo[i].Set, combo[i].Blow, 1f, default(BlowPose), 0f, config, default(BodyContext), 0));
                if (frames[0].Blow is not { } first
                    || MathF.Abs(SwingContact.Folded(first).A - blowEnd.A) > 0.02f
                    || MathF.Abs(SwingContact.Folded(first).Yw - blowEnd.Yw) > 0.02f)
                {
                    return Fail(weapon + ": the lead-out after " + combo[i].Name + " does not start on that blow's last pose");
                }
                // Every frame but a row's last must carry a fighting pose; the last may already
                // have handed over to the plain carry.
                if (frames.Take(frames.Count - 1).Any(f => !f.Blow.HasValue))
                {
                    return Fail(weapon + ": a frame inside the lead-out after " + combo[i].Name + " has no fighting pose");
                }
            }

            // The last row is the guard raised from rest; only its frames at full progress may
            // lack a fighting pose.
            if (lead.Frames.Where(f => f.Row == lead.Rows[^1]).Any(f => !f.Blow.HasValue && f.Progress < 1f))
            {
                return Fail(weapon + ": the guard raised from rest has a frame with no fighting pose before it is up");
            }
            if (smash.Frames.Any(f => !f.Blow.HasValue))
            {
                return Fail(weapon + ": a smash row's frame carries no fighting pose");
            }
            // The third smash row is the dive; it must start at progress 0 and its last frame's A
            // must match the dive's end pose from SwingContact, which the seam check ties to the
            // impact's first pose.
            List<FrameReport> dive = smash.Frames.Where(f => f.Row == smash.Rows[2]).ToList();
            if (dive[0].Progress != 0f
                || dive[^1].Blow is not { } diveEnd
                || MathF.Abs(diveEnd.A - SwingContact.SmashPose(set, SmashPhase.Dive, 1f, default(BlowPose), config).A) > 0.001f)
            {
                return Fail(weapon + ": the dive row does not end on the impact pose");
            }
            sheets += 2;
        }

        // A bow must be refused with an ArgumentException saying it does not swing; if Make
        // returns, the check fails, and any other exception escapes the filter.
        foreach (string state in new[] { "lead", "smash" })
        {
            try
            {
                PoseSheet.Make(new SheetOptions { Weapon = "Bow", State = state, Px = 0.3f });
                return Fail("--state " + state + " drew a bow");
            }
            catch (ArgumentException e) when (e.Message.Contains("does not swing"))
            {
            }
        }
        Console.WriteLine($"    {sheets} sheets ({sheets / 2} weapons x lead and smash) render, finite, every part seen, the rows start and end where the rig says");
        // Five weapons times two sheets gives ten.
        return sheets == 10;
    }

    private static ItemDefinition Reference(string id)
    {
        // Each id is built once and then served from ReferenceItems; the dagger, hatchet and
        // pickaxe ids come from fixtures, and everything else comes from the item database.
        if (!ReferenceItems.TryGetValue(id, out ItemDefinition item))
        {
            item = id == DaggerId ? DaggerFixture() : id == HatchetId ? HatchetFixture() : id == PickaxeId ? PickaxeReference() : ItemDatabaseFind(id);
            ReferenceItems[id] = item;
        }
        return item;
    }

    private static ItemDefinition DaggerFixture()
    {
        ItemDefinition item = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // The check relies on the fixture's id matching DaggerId, so a different id throws instead
        // of letting the test use another item.
        if (item.Id != DaggerId)
        {
            throw new InvalidOperationException("the micro sword fixture is " + item.Id + ", this check expects fixture_sword_4_iron");
        }
        return item;
    }

    private static ItemDefinition HatchetFixture()
    {
        ItemDefinition item = MicroBladeFixture.Axe(ForgeMaterial.Iron);
        // Same guard for the axe fixture against HatchetId.
        if (item.Id != HatchetId)
        {
            throw new InvalidOperationException("the micro axe fixture is " + item.Id + ", this check expects fixture_axe_4_iron");
        }
        return item;
    }

    /// <summary>
    /// How far two poses are apart: the widest gap between one of their knobs and the same knob of the
    /// other, and that knob's name.
    /// </summary>
    internal static (float Gap, string Knob) PoseApart(in BlowPose a, in BlowPose b)
    {
        (string Knob, float From, float To)[] knobs =
        {
            ("A", a.A, b.A), ("Yw", a.Yw, b.Yw), ("Pitch", a.Pitch, b.Pitch), ("Roll", a.Roll, b.Roll),
            ("Twist", a.Twist, b.Twist), ("Bend", a.Bend, b.Bend), ("Side", a.Side, b.Side), ("Turn", a.Turn, b.Turn),
            ("DipMetres", a.DipMetres, b.DipMetres), ("ShiftMetres", a.ShiftMetres, b.ShiftMetres),
            ("StanceLeft", a.StanceLeft, b.StanceLeft), ("StanceRight", a.StanceRight, b.StanceRight),
            ("FreeArm", a.FreeArm, b.FreeArm), ("FreeYaw", a.FreeYaw, b.FreeYaw), ("Grip", a.Grip, b.Grip),
            ("WeaponYaw", a.WeaponYaw, b.WeaponYaw), ("OffA", a.OffA, b.OffA), ("OffYw", a.OffYw, b.OffYw),
            ("OffPitch", a.OffPitch, b.OffPitch), ("OffRoll", a.OffRoll, b.OffRoll),
            ("OffWeaponYaw", a.OffWeaponYaw, b.OffWeaponYaw), ("Off", a.Off, b.Off),
            ("Slide", a.Slide, b.Slide), ("Plunge", a.Plunge, b.Plunge),
        };
        // Identical poses return a gap of 0 and "nothing"; with a strict comparison, the first
        // knob in table order wins a tie.
        float widest = 0f;
        string knob = "nothing";
        foreach (var (name, from, to) in knobs)
        {
            if (MathF.Abs(from - to) > widest)
            {
                widest = MathF.Abs(from - to);
                knob = name;
            }
        }
        return (widest, knob);
    }
}
