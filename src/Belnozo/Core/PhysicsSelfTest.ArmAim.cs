/*
 * Self-tests for how an arm carries what it holds, and for how a character's arm reaches its mouth
 * when eating. Each method builds a body, grip and pose from the hold and rig helpers, samples the
 * pose over a stride, a clip fade or an eating timeline, and checks distances or angles against a
 * limit. On the first failure it prints one indented line and returns false; otherwise it returns
 * true. HeldBladeFollowsTheArm passes one BladeFixture by ref through BladesFollowTheTable, CutAt
 * and BladeAt, so every field has to be set before the first of those calls, and its counters are
 * read back afterward.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
	/// <summary>
	/// A creature's sword is carried by where the hand is. The blades must follow the table for an ordinary and a low-handed creature.
	/// The two sweeps must roll the flat apart, a sweep must carry the blade across the body, and a stab must keep it level.
	/// </summary>
	internal static bool HeldBladeFollowsTheArm()
	{
		// Starts from default, then assigns every field below before the fixture is first passed
		// by ref.
		BladeFixture fixture = default;
		MobBlueprint creature = HangingArmCreature(2f);
		fixture.body = CreatureHold.MeasureBody(creature);
		fixture.grip = MobArms.WeaponGrip(creature).Value;
		float weaponSize = CreatureHold.WeaponSizeFor(creature);
		ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
		fixture.unitScale = RangedHold.ModelUnitScaleOf(sword);
		// The weapon's scale on this creature is the sword's own item scale multiplied by the size
		// the creature gives its weapon.
		fixture.scale = RangedHold.ItemScaleFor(sword) * weaponSize;
		// units is the model's height in voxels divided by its per-unit scale, so units *
		// unitScale * scale below returns to the model height at this scale.
		fixture.units = RangedHold.ModelHeightVoxels / fixture.unitScale;
		fixture.style = SceneRenderer.CarryStyleFor(sword, false, false, false);
		fixture.guardEngaged = 0f;
		float gripOffset = CharacterRig.GripOffset(fixture.style, RangedHold.ModelHeightVoxels, fixture.scale);
		// Takes the scaled model height minus the grip offset, then halves it; for a scaled height
		// of 3 and an offset of 1 this gives (3 - 1) / 2 = 1.
		fixture.lengthMetres = (fixture.units * fixture.unitScale * fixture.scale - gripOffset) / 2f;
		fixture.joint = CreatureHold.JointOf(in fixture.grip);
		fixture.handCell = CreatureHold.HandOf(in fixture.grip);
		// The table pass updates these counters and the guard count, and the final summary prints
		// them, so they start at zero.
		fixture.compared = 0;
		fixture.worstSpine = 0f;
		fixture.worstFlat = 0f;
		if (!BladesFollowTheTable("a creature", ref fixture))
		{
			return false;
		}

		// Records the guard count here so the low-handed pass's own contribution can be taken as a
		// difference afterward.
		float guardedBefore = fixture.guardEngaged;
		// Snapshot of the ordinary creature's fields, restored after the low-handed pass so the
		// cut, sweep and stab checks below run on the first creature.
		var kept = (fixture.body, fixture.grip, fixture.joint, fixture.handCell, fixture.units, fixture.lengthMetres);

		MobBlueprint lowHanded = CreatureBlowSelfTest.Hanger(2f, 9, 4);
		fixture.body = CreatureHold.MeasureBody(lowHanded);
		fixture.grip = MobArms.WeaponGrip(lowHanded).Value;
		fixture.joint = CreatureHold.JointOf(in fixture.grip);
		fixture.handCell = CreatureHold.HandOf(in fixture.grip);
		// Lengthens the weapon 2.5 times for the second creature. gripOffset depends only on the
		// style and scale, so it is reused as is.
		fixture.units *= 2.5f;
		fixture.lengthMetres = (fixture.units * fixture.unitScale * fixture.scale - gripOffset) / 2f;
		if (!BladesFollowTheTable("a low-handed creature with a long weapon", ref fixture))
		{
			return false;
		}
		// The low-handed pass must add at least three guard-eased samples. With fewer, the guarded
		// comparison was barely exercised and the pass proves little.
		if (fixture.guardEngaged - guardedBefore < 3f)
		{
			Console.WriteLine($"    the fixture is wrong: the guard eased only {fixture.guardEngaged - guardedBefore:0} of the low-handed creature's poses, so the guarded yardstick is not what is being measured");
			return false;
		}

		(fixture.body, fixture.grip, fixture.joint, fixture.handCell, fixture.units, fixture.lengthMetres) = kept;

		// Item2 of each cut is the blade's flat at mid-swing (t = 0.5). Unless the two sweeps
		// differ by at least 0.5 rad, a roll error could hide.
		float flatsApart = AngleBetween(CutAt(SwingStyle.SweepLeft, 0.5f, ref fixture).Item2, CutAt(SwingStyle.SweepRight, 0.5f, ref fixture).Item2);
		if (flatsApart < 0.5f)
		{
			Console.WriteLine($"    the fixture is wrong: the two cuts' flats are only {flatsApart:0.###} rad apart, so the roll is not what is being measured");
			return false;
		}

		SwingSet swordSwings = SwingSets.Of(Archetype.Sword, SheathSlot.None);
		// Finds the blow that a left sweep of a sword cues, then that blow's key times. Item1 and
		// Item3 are taken as the start and end of the sweep.
		int blow = SwingContact.LegacyCue(Archetype.Sword, SheathSlot.None, SwingStyle.SweepLeft).Blow;
		var keyTimes = SwingContact.KeyTimes(swordSwings, blow, BlowGroup.Blade, CombatTuning.Current);
		float start = keyTimes.Item1;
		float end = keyTimes.Item3;
		var atStart = BladeAt(SwingStyle.SweepLeft, start, ref fixture);
		var atEnd = BladeAt(SwingStyle.SweepLeft, end, ref fixture);
		// Compares the across-body (Z) part of the blade's unit direction at both ends. For
		// example, a Z of 0.6 at the start and -0.3 at the end gives 0.9, which passes.
		float across = MathF.Abs(Vector3.Normalize(atStart.Item2 - atStart.Item1).Z - Vector3.Normalize(atEnd.Item2 - atEnd.Item1).Z);
		if (across < 0.5f)
		{
			Console.WriteLine($"    over a whole sweep the blade's own direction moved {across:0.###} across the body - " + "the arm swept sideways and the weapon in it did not");
			return false;
		}

		var stab = BladeAt(SwingStyle.Stab, 0.55f, ref fixture);
		Vector3 stabDirection = Vector3.Normalize(stab.Item2 - stab.Item1);
		// A Y component above 0.5 in the unit direction means the blade is more than 30 degrees
		// off level (asin 0.5).
		if (MathF.Abs(stabDirection.Y) > 0.5f)
		{
			Console.WriteLine($"    at the height of a stab the blade stands {stabDirection.Y:0.###} of the way toward vertical - " + "a thrust points the point at what it is thrusting into");
			return false;
		}

		Console.WriteLine($"    {fixture.compared} blades on the table's own rotation, floor-guarded as the player's is ({fixture.guardEngaged:0} table samples eased by the guard; worst {fixture.worstSpine:0.####} along, {fixture.worstFlat:0.####} flat); the two cuts' flats {flatsApart:0.##} rad apart, a sweep carries the blade {across:0.##} across, a stab points it {stabDirection.Y:0.##} off level");
		return true;
	}

	/// <summary>
	/// An arm aimed at the mouth reaches it. The reach eases in and out, and the two bites sit at the mouth with a dip between them.
	/// The hand never jumps along the way.
	/// </summary>
	internal static bool EatingReachesTheMouth()
	{
		Vector3 toMouth = ModelLibrary.Mouth - ModelLibrary.ShoulderRight;
		// Aims the right arm from the shoulder toward the mouth. MouthDelta then gives what is
		// still left between the reached point and the mouth.
		var (swing, yaw) = CharacterRig.AnglesToward(toMouth);
		Vector3 miss = CharacterRig.MouthDelta(swing, yaw);
		float armLength = (ModelLibrary.ShoulderRight - ModelLibrary.HandRight).Length();
		Vector3 reach = Vector3.Normalize(toMouth);
		// Splits the miss into a part along the reach direction and a part perpendicular to it.
		float along = Vector3.Dot(miss, reach);
		float sideways = (miss - reach * along).Length();
		Vector3 glove = ModelLibrary.HandRight - ModelLibrary.ShoulderRight;
		// The glove's own horizontal offset from the shoulder-hand line is an allowance for the
		// sideways miss, to which 5% of the arm length is added.
		float gloveSideways = new Vector2(glove.X, glove.Z).Length();
		// The whole miss must stay under a third of the arm length.
		if (miss.Length() > armLength / 3f || sideways > gloveSideways + 0.05f * armLength)
		{
			Console.WriteLine($"    an arm aimed at the mouth still has {miss.Length():0.##} model units to go " + $"({sideways:0.##} of it sideways, {gloveSideways:0.##} of that the glove's own) " + $"on an arm {armLength:0.##} long");
			return false;
		}

		float shoulderMid = (ModelLibrary.ShoulderLeft.Z + ModelLibrary.ShoulderRight.Z) / 2f;
		// Checks the model's layout: the swing must be at least 0.8; the mouth must be at least
		// half an arm above the hand and forward of the shoulder in X; and it must sit within half
		// the shoulder's Z distance from the body's centre line.
		if (swing < 0.8f
			|| ModelLibrary.Mouth.Y < ModelLibrary.HandRight.Y + armLength * 0.5f
			|| ModelLibrary.Mouth.X <= ModelLibrary.ShoulderRight.X
			|| MathF.Abs(ModelLibrary.Mouth.Z - shoulderMid) > MathF.Abs(ModelLibrary.ShoulderRight.Z - shoulderMid) * 0.5f)
		{
			Console.WriteLine($"    the mouth is not up and ahead of the hand: swing {swing:0.##}, " + $"mouth {ModelLibrary.Mouth}, hand {ModelLibrary.HandRight}");
			return false;
		}

		// The eat weight must be 0 at both ends and about 1 at the middle, rising early on (0.1
		// below 0.2) and falling late (0.85 above 0.95).
		if (CharacterRig.EatWeight(0f) != 0f
			|| CharacterRig.EatWeight(0.5f) < 0.999f
			|| CharacterRig.EatWeight(1f) != 0f
			|| CharacterRig.EatWeight(0.1f) >= CharacterRig.EatWeight(0.2f)
			|| CharacterRig.EatWeight(0.85f) <= CharacterRig.EatWeight(0.95f))
		{
			Console.WriteLine("    the reach does not ease on from nothing and off to nothing");
			return false;
		}

		float[] bites = CharacterRig.Bites;
		// There must be exactly two bites, in ascending order and strictly inside the open range 0
		// to 1.
		if (bites.Length != 2 || bites[0] >= bites[1] || bites[0] <= 0f || bites[1] >= 1f)
		{
			Console.WriteLine($"    {bites.Length} bite(s) in a mouthful, at {string.Join(", ", bites)}");
			return false;
		}

		float approach = CharacterRig.EatLiftMetres(0.05f);
		float retreat = CharacterRig.EatLiftMetres(0.97f);
		float firstBite = CharacterRig.EatLiftMetres(bites[0]);
		float secondBite = CharacterRig.EatLiftMetres(bites[1]);
		float between = CharacterRig.EatLiftMetres((bites[0] + bites[1]) / 2f);
		// Lifts are in metres relative to the mouth. Approach and retreat must be at least 12 cm
		// below it, each bite must lie between 3 cm below and 1 cm above, and the midpoint between
		// the bites must dip at least 4 cm under the first bite.
		if (approach > -0.12f || retreat > -0.12f
			|| firstBite < -0.03f || firstBite > 0.01f
			|| secondBite < -0.03f || secondBite > 0.01f
			|| between > firstBite - 0.04f)
		{
			Console.WriteLine($"    hand under the mouth by: approach {approach:0.###} m, first bite {firstBite:0.###}, " + $"between {between:0.###}, second bite {secondBite:0.###}, retreat {retreat:0.###}");
			return false;
		}

		float previous = CharacterRig.EatLiftMetres(0f);
		// 400 samples of 1/400 each. No two neighbours may differ by more than 2 cm.
		for (int step = 1; step <= 400; step++)
		{
			float lift = CharacterRig.EatLiftMetres(step / 400f);
			if (MathF.Abs(lift - previous) > 0.02f)
			{
				Console.WriteLine($"    the hand jumps {MathF.Abs(lift - previous) * 100f:0.#} cm at t={step / 400f:0.###}");
				return false;
			}
			previous = lift;
		}
		return true;
	}

	/// <summary>
	/// A drawn bow holds its arm at the draw's angle over a whole stride. With the bow down, the arm swings as the walk asks.
	/// </summary>
	internal static bool AimingArmIgnoresTheWalk()
	{
		// The reference draw: a bow aimed with both extra angles at zero. Its ArmRight is where
		// the aiming arm has to settle.
		ShootingPose.AimArms draw = ShootingPose.Aim(Archetype.Bow, false, 0f, 0f).Value;
		float aimedLow = float.MaxValue;
		float aimedHigh = float.MinValue;
		float walkLow = float.MaxValue;
		float walkHigh = float.MinValue;
		CreatureHold.Stance stance;
		// 24 samples over one full walk cycle, 15 degrees of phase apart.
		for (int step = 0; step < 24; step++)
		{
			float phase = step / 24f * MathF.Tau;
			float walk = CreatureHold.WalkSwing(MobPartKind.Arm, 0, phase, 1f);
			walkLow = MathF.Min(walkLow, walk);
			walkHigh = MathF.Max(walkHigh, walk);
			CreatureHold.ShooterState frame = ShooterFrame(Archetype.Bow, true, 0f, 0f, 0f, phase, 1f, 1f, false);
			stance = CreatureHold.StanceOf(in frame);
			float angle = CreatureHold.ArmAngle(in stance, true, walk);
			aimedLow = MathF.Min(aimedLow, angle);
			aimedHigh = MathF.Max(aimedHigh, angle);
		}
		// If the walk swings the arm by less than 0.5, holding the aim would show nothing.
		if (walkHigh - walkLow < 0.5f)
		{
			Console.WriteLine($"    the walk itself only moved the arm by {walkHigh - walkLow:0.###} - nothing to leave");
			return false;
		}
		// Allows 5% of the walk's own range; a range of 0.8 allows 0.04.
		float tolerance = (walkHigh - walkLow) * 0.05f;
		if (aimedHigh - aimedLow > tolerance)
		{
			Console.WriteLine($"    the aiming arm still travels {aimedHigh - aimedLow:0.####} radians over a stride");
			return false;
		}
		if (MathF.Abs(aimedHigh - draw.ArmRight) > 0.0001f)
		{
			Console.WriteLine($"    the aiming arm settled at {aimedHigh:0.####}, not the draw's {draw.ArmRight:0.####}");
			return false;
		}

		float loweredLow = float.MaxValue;
		float loweredHigh = float.MinValue;
		for (int step = 0; step < 24; step++)
		{
			float phase = step / 24f * MathF.Tau;
			float walk = CreatureHold.WalkSwing(MobPartKind.Arm, 0, phase, 1f);
			CreatureHold.ShooterState frame = ShooterFrame(Archetype.Bow, false, 0f, 0f, 0f, phase, 1f, 1f, false);
			stance = CreatureHold.StanceOf(in frame);
			float angle = CreatureHold.ArmAngle(in stance, true, walk);
			loweredLow = MathF.Min(loweredLow, angle);
			loweredHigh = MathF.Max(loweredHigh, angle);
		}
		// With the bow lowered, the arm's range must match the walk's range to within 0.0001, so
		// nothing of the walk is damped.
		if (MathF.Abs(loweredHigh - loweredLow - (walkHigh - walkLow)) > 0.0001f)
		{
			Console.WriteLine($"    with the bow down the arm travels {loweredHigh - loweredLow:0.###}, " + $"but the walk asks for {walkHigh - walkLow:0.###}");
			return false;
		}
		return true;
	}

	/// <summary>
	/// A drawn weapon arm holds its aim through the stride and leaves the legs alone. The weapon hangs from the arm actually drawn.
	/// A replace clip owns the arm, and an add clip is laid over the aim.
	/// </summary>
	internal static bool DrawnArmHoldsTheAim()
	{
		MobBlueprint creature = HangingArmCreature(2f);
		CreatureHold.Metrics body = CreatureHold.MeasureBody(creature);
		MobGrip grip = MobArms.WeaponGrip(creature).Value;
		ShootingPose.AimArms draw = ShootingPose.Aim(Archetype.Bow, false, 0f, 0f).Value;
		Vector3 hand = CreatureHold.HandOf(in grip);
		Vector3 joint = CreatureHold.JointOf(in grip);
		float scale = body.Scale;
		// The hand cell placed by a limb matrix at the draw's arm angle. The draw's yaw is
		// mirrored by the weapon side. This is the point the drawn arm has to hold.
		Vector3 aimedHand = Vector3.Transform(hand, CreatureHold.LimbMatrix(joint, draw.ArmRight, 0.8f, in body, scale, Vector3.Zero, CreatureHold.WeaponSide(in grip) * draw.ArmYawRight));

		MobGrip? heldGrip = grip;
		MobGrip? noOffhand = null;
		// Places the hand cell with the full per-limb matrix for a frame, using the held grip and
		// no offhand grip. The legs are placed from the same cell, as this loop only compares
		// them.
		Vector3 Placed(MobPartKind kind, in CreatureHold.ShooterState frame) =>
			Vector3.Transform(hand, CreatureHold.LimbMatrixFor(joint, kind, grip.ArmOrder, heldGrip, in frame, in body, scale, noOffhand, 0f, null, null));

		float worstOff = 0f;
		var drawnHands = new List<Vector3>();
		var walkingHands = new List<Vector3>();
		for (int step = 0; step < 20; step++)
		{
			float phase = step / 20f * MathF.Tau;
			CreatureHold.ShooterState drawn = ShooterFrame(Archetype.Bow, true, 0.8f, 0f, 0f, phase, 1f, 1f, false);
			Vector3 drawnHand = Placed(MobPartKind.Arm, in drawn);
			worstOff = MathF.Max(worstOff, Vector3.Distance(drawnHand, aimedHand));
			drawnHands.Add(drawnHand);
			// The same frame with aiming turned off is the baseline for what the walk alone does.
			CreatureHold.ShooterState walking = drawn with { Aiming = false };
			walkingHands.Add(Placed(MobPartKind.Arm, in walking));
			Vector3 drawnLeg = Placed(MobPartKind.Leg, in drawn);
			Vector3 walkingLeg = Placed(MobPartKind.Leg, in walking);
			// The legs must match between aiming and not aiming, so the stance affects the arms
			// only.
			if (Vector3.Distance(drawnLeg, walkingLeg) > 0.0001f)
			{
				Console.WriteLine("    drawing a bow moved a LEG - the stance is not staying on the arms");
				return false;
			}
		}

		float walkTravel = Travel(walkingHands);
		// The walk must move the hand at least 0.2 m, converted to voxels, or the test has nothing
		// to measure.
		if (walkTravel < WorldScale.ToVoxels(0.2f))
		{
			Console.WriteLine($"    the walk itself only moved the drawn hand {walkTravel:0.###} voxels - nothing to leave");
			return false;
		}
		// Both the offset from the aim and the drawn hand's own travel must stay within 5% of the
		// walk's travel.
		float tolerance = walkTravel * 0.05f;
		if (worstOff > tolerance)
		{
			Console.WriteLine($"    the drawn weapon arm sits up to {worstOff:0.###} voxels off the aim it is supposed to hold " + $"(the walk moves it {walkTravel:0.###})");
			return false;
		}
		float drawnTravel = Travel(drawnHands);
		if (drawnTravel > tolerance)
		{
			Console.WriteLine($"    the drawn weapon arm still travels {drawnTravel:0.###} voxels over a stride, " + $"against the walk's own {walkTravel:0.###}");
			return false;
		}

		(string Label, CreatureHold.ShooterState Frame)[] cases =
		{
			("at the draw", ShooterFrame(Archetype.Bow, true, 0.8f, 0f, 0f, 1.3f, 1f, 1f, false)),
			("mid-loose", ShooterFrame(Archetype.Bow, true, 0.8f, 0f, 1f, 1.3f, 1f, 1f, false)),
			("under a REPLACE clip that owns the arms", ShooterFrame(Archetype.Bow, true, 0.8f, 0f, 0f, 1.3f, 1f, 1f, false) with { Clip = ArmClip(0.15f), ClipWeight = 1f, ClipReplaces = true }),
		};
		foreach (var (label, frame) in cases)
		{
			Vector3 armHand = Placed(MobPartKind.Arm, in frame);
			// WeaponHand's result is turned by -0.8 rad about Y before it is compared with the
			// placed arm hand.
			Vector3 weaponHand = Vector3.Transform(CreatureHold.WeaponHand(in grip, in frame, in body, false, false), Matrix4x4.CreateRotationY(-0.8f));
			if (Vector3.Distance(armHand, weaponHand) > 0.001f)
			{
				Console.WriteLine($"    {label}: the weapon hangs {Vector3.Distance(armHand, weaponHand):0.###} voxels " + "from the hand of the arm actually drawn");
				return false;
			}
		}

		CreatureHold.ShooterState replaced = ShooterFrame(Archetype.Bow, true, 0.8f, 0f, 1f, 1.3f, 1f, 1f, false) with { Clip = ArmClip(0.15f), ClipWeight = 1f, ClipReplaces = true };
		// A replace clip at full weight must set the arm at exactly the clip's angle of 0.15 with
		// zero yaw, with no aim left in it.
		Vector3 clipHand = Vector3.Transform(hand, CreatureHold.LimbMatrix(joint, 0.15f, 0.8f, in body, scale, Vector3.Zero, 0f));
		Vector3 replacedHand = Placed(MobPartKind.Arm, in replaced);
		if (Vector3.Distance(replacedHand, clipHand) > 0.001f)
		{
			Console.WriteLine($"    under a replace clip the arm is drawn {Vector3.Distance(replacedHand, clipHand):0.###} voxels " + "off the angle the clip asked for - the aim is still fighting it");
			return false;
		}

		CreatureHold.ShooterState layered = ShooterFrame(Archetype.Bow, true, 0.8f, 0f, 0f, 1.3f, 1f, 1f, false) with { Clip = ArmClip(0.9f), ClipWeight = 0.5f, ClipReplaces = false };
		// An add clip with angle 0.9 at weight 0.5 adds 0.45 on top of the draw angle and keeps
		// the aim's yaw.
		Vector3 halfClipHand = Vector3.Transform(hand, CreatureHold.LimbMatrix(joint, draw.ArmRight + 0.45f, 0.8f, in body, scale, Vector3.Zero, CreatureHold.WeaponSide(in grip) * draw.ArmYawRight));
		Vector3 layeredHand = Placed(MobPartKind.Arm, in layered);
		if (Vector3.Distance(layeredHand, halfClipHand) > 0.001f)
		{
			Console.WriteLine($"    under an ADD clip at half weight the arm is drawn {Vector3.Distance(layeredHand, halfClipHand):0.###} " + "voxels off the aim plus half the clip - the clip is being laid over the wrong thing, or dropped");
			return false;
		}
		return true;
	}

	/// <summary>
	/// As a replace clip's weight rises, the drawn hand eases out of the aim without jumping at any one step.
	/// </summary>
	internal static bool AimFadesUnderAClip()
	{
		DrawnHandFixture fixture = default;
		MobBlueprint creature = HangingArmCreature(2f);
		fixture.body = CreatureHold.MeasureBody(creature);
		fixture.grip = MobArms.WeaponGrip(creature).Value;
		fixture.handCell = CreatureHold.HandOf(in fixture.grip);
		fixture.joint = CreatureHold.JointOf(in fixture.grip);
		fixture.scale = fixture.body.Scale;
		CreatureHold.ShooterState drawn = ShooterFrame(Archetype.Bow, true, 0.4f, 0f, 0f, 2.1f, 1f, 1f, false);
		// The first entry is the clip-free drawn hand. The loop adds 11 more, at weights 0, 0.1
		// and so on up to 1, which makes 12 hands and 11 steps.
		var hands = new List<Vector3> { DrawnHand(drawn, ref fixture) };
		for (int step = 0; step <= 10; step++)
		{
			// The clip swings the arm to -1.1, well away from the aim, so the fade crosses a long
			// distance.
			CreatureHold.ShooterState fading = drawn with { Clip = ArmClip(-1.1f), ClipWeight = step / 10f, ClipReplaces = true };
			hands.Add(DrawnHand(fading, ref fixture));
		}

		float whole = Vector3.Distance(hands[0], hands[hands.Count - 1]);
		// The full fade has to move the hand at least 0.3 m in voxels.
		if (whole < WorldScale.ToVoxels(0.3f))
		{
			Console.WriteLine($"    the clip moved the drawn hand {whole:0.###} voxels in all - there is nothing here to ease into");
			return false;
		}
		// even is the step length if the distance were spread evenly. A whole of 1.1 voxels over
		// 11 steps gives 0.1, so any step above 0.2 counts as a jump.
		float even = whole / (hands.Count - 1);
		float biggest = 0f;
		int biggestAt = 0;
		for (int i = 1; i < hands.Count; i++)
		{
			float stepLength = Vector3.Distance(hands[i - 1], hands[i]);
			if (stepLength > biggest)
			{
				biggest = stepLength;
				biggestAt = i;
			}
		}
		if (biggest > even * 2f)
		{
			Console.WriteLine($"    the drawn hand jumped {biggest:0.###} voxels at step {biggestAt} of {hands.Count - 1}, " + $"out of {whole:0.###} for the whole fade - the aim is being dropped rather than faded out");
			return false;
		}
		return true;
	}
}
