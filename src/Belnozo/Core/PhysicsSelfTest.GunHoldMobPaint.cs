/*
 * Self-tests for creatures holding weapons and for the mob design editor. The two pose checks
 * build a fixture creature with a hand on each arm and shooter frames for it. They compare its
 * posed arms, hands and held weapons against the player's rig or against geometric targets, add
 * one line per expectation to a scratch struct passed by ref, and print all the lines before
 * returning the combined verdict. The remaining checks exercise MobDesign painting, erasing,
 * marks, validation and blueprint conversion. A last check saves a repurposed design into a
 * throwaway folder and reads it back.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class Checks
    {
        internal bool GunHeldAndReloaded()
        {
            // The scratch starts zeroed, so lines and ok must be set before any Expect call:
            // Expect appends to lines and ANDs into ok, so ok has to begin true.
            var state = default(GunHoldScratch);
            var creature = HandedCreature(true, false, false, true, false, 2f, true);
            // Measured once and shared by every PoseLimb and HeldItemTransform call and by HandAt
            // below.
            state.body = CreatureHold.MeasureBody(creature);
            state.lines = new List<string>();
            state.ok = true;
            // The pattern binds both grips only when neither call yields null; without both hands
            // the check fails at once, printing its FLOOR line directly rather than through lines.
            if (MobArms.WeaponGrip(creature) is { } weaponGrip && MobArms.OffHandGrip(creature) is { } offGrip)
            {
                state.grip = weaponGrip;
                state.other = offGrip;
            }
            else
            {
                Console.WriteLine("    FLOOR: the fixture does not have a hand on each arm");
                return false;
            }
            var musket = ItemDefinition.NewWeapon(Archetype.Musket);
            // The musket's own item scale is multiplied by the creature's weapon size, so an item
            // scale of 1.5 on a creature sized 2 draws the gun at 3.
            var gunScale = RangedHold.ItemScaleFor(musket) * CreatureHold.WeaponSizeFor(creature);
            state.gun = new CreatureHold.DrawnWeapon(
                RangedHold.ModelHeightVoxels, VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(musket),
                gunScale, RangedHold.ReleaseUnits(musket), 1f);
            // HandAt multiplies this by each frame's VisualScale when it places a hand.
            state.limbScale = state.body.Scale;

            // The player's rig posed with a musket serves as the reference; the creature's arm
            // swings must match its ArmRight and ArmLeft to within 0.001.
            var player = CharacterRig.PoseFor(new CharacterState(
                Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false,
                Archetype.Musket, 0f, 0.5f), true);

            // Half way through, both arms should swing as the player's do.
            var half = ShooterAt(0.5f, false, ref state);
            // Both arms go through the same call with the same two grips; the arm order argument
            // selects which limb is posed.
            var triggerArm = CreatureHold.PoseLimb(MobPartKind.Arm, state.grip.ArmOrder, state.grip, in half, state.other, state.body);
            var otherArm = CreatureHold.PoseLimb(MobPartKind.Arm, state.other.ArmOrder, state.grip, in half, state.other, state.body);
            Expect($"half way through: the trigger arm at {triggerArm.Swing:0.###} and the other at {otherArm.Swing:0.###}, " +
                $"the player's {player.ArmRight:0.###} and {player.ArmLeft:0.###}",
                MathF.Abs(triggerArm.Swing - player.ArmRight) < 0.001f && MathF.Abs(otherArm.Swing - player.ArmLeft) < 0.001f, ref state);

            // The gun should stand on end, the other hand just over its muzzle.
            var hold = CreatureHold.HeldItemTransform(in state.grip, in half, state.body,
                CharacterRig.HeldStyle.MusketAim,
                state.gun.WorldHeight, state.gun.Scale, state.gun.Pivot, state.gun.UnitScale, state.other);
            // TransformNormal drops the translation, so this is only the direction of the gun's
            // model Y axis; a Y above 0.99 keeps it within about 8 degrees of vertical.
            var up = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, hold));
            // The muzzle is the model point at the pivot's X and Z, raised ReleaseUnits along the
            // model's height, carried into the world by the hold.
            var muzzle = Vector3.Transform(
                new Vector3(state.gun.Pivot.X, state.gun.ReleaseUnits, state.gun.Pivot.Z), hold);
            var otherHand = HandAt(state.other, half, ref state);
            // Only X and Z count here, so the hand can sit above the muzzle and still read as zero
            // sideways.
            var sideways = Vector2.Distance(new Vector2(otherHand.X, otherHand.Z), new Vector2(muzzle.X, muzzle.Z));
            // The height is in voxels; the message halves it to print metres, while the test
            // bounds it between ToVoxels(0.04) and ToVoxels(0.2) with 0.01 slack either way.
            var over = otherHand.Y - muzzle.Y;
            Expect($"the gun {(up.Y > 0.99f ? "on end" : $"TIPPED ({up.Y:0.##} up)")}; " +
                $"the other hand {sideways:0.###} voxels off the muzzle, {over * 0.5f:0.##} m over it",
                up.Y > 0.99f && sideways < 0.05f &&
                over >= WorldScale.ToVoxels(0.04f) - 0.01f && over <= WorldScale.ToVoxels(0.2f) + 0.01f, ref state);

            // And once there is no gun the other hand should leave the muzzle.
            var unarmed = half with { ReloadProgress = 0f, Weapon = null };
            // The frame copies the half-way one with no reload and no weapon; HandAt is called
            // twice on it, so X and Z come from the same pose, and the hand must end more than one
            // voxel from the old muzzle point.
            var fromMuzzle = Vector2.Distance(new Vector2(HandAt(state.other, unarmed, ref state).X,
                HandAt(state.other, unarmed, ref state).Z), new Vector2(muzzle.X, muzzle.Z));
            Expect($"FLOOR not reloading, the other hand is {fromMuzzle:0.#} voxels from where the muzzle would be", fromMuzzle > 1f, ref state);

            // And mid reload the two arms should split between walking and holding
            // the stock.
            var reloading = ShooterAt(0.11f, true, ref state);
            // ShootingPose gives the pistol reload reference at 0.11; the creature's trigger arm
            // should swing ArmRight scaled by Weight, and Weight must lie strictly between 0.2 and
            // 0.8 so the pose is a real blend of walking and holding.
            var reload = ShootingPose.Reload(true, 0.11f);
            var reloadArm = CreatureHold.PoseLimb(MobPartKind.Arm, state.grip.ArmOrder, state.grip, in reloading, state.other, state.body);
            var reloadHold = CreatureHold.HeldItemTransform(in state.grip, in reloading, state.body,
                CharacterRig.HeldStyle.ReloadingRanged,
                state.gun.WorldHeight, state.gun.Scale, state.gun.Pivot, state.gun.UnitScale, state.other);
            // the stock should sit between the hands
            var between = (HandAt(state.grip, reloading, ref state) + HandAt(state.other, reloading, ref state)) * 0.5f
                + new Vector3(WorldScale.ToVoxels(0.06f), 0f, 0f);
            // The gun's pivot as held is measured against the midpoint of the two hands shifted
            // 0.06 m along X, and must lie within 0.01 voxel of it.
            var offMiddle = Vector3.Distance(Vector3.Transform(state.gun.Pivot, reloadHold), between);
            // The message says pistol because ShooterAt above was called with pistol true.
            Expect($"a pistol a ninth of the way in: the trigger arm at {reloadArm.Swing:0.###} of {reload.ArmRight * reload.Weight:0.###}, " +
                $"held {offMiddle:0.###} voxels off the middle of the two hands",
                MathF.Abs(reloadArm.Swing - reload.ArmRight * reload.Weight) < 0.01f &&
                reload.Weight is > 0.2f and < 0.8f &&
                offMiddle < 0.01f, ref state);

            // And a spear should be shown in hand, hidden while it is thrown, and
            // shown again after.
            var wolf = new Mob(MobKind.Wolf, Vector3.Zero, 1, new Random(1))
                { Outfit = new Equipment() };
            // The equipped spear is what HeldWeaponShown decides on for the three reads below.
            wolf.Outfit.Equip(ItemDefinition.NewWeapon(Archetype.Spear));
            var inHand = SceneRenderer.HeldWeaponShown(wolf);
            // A throw under way, here 0.4 of the way through, must hide the spear; setting
            // ThrowProgress back to 0 must show it again.
            wolf.ThrowProgress = 0.4f;
            var midThrow = SceneRenderer.HeldWeaponShown(wolf);
            wolf.ThrowProgress = 0f;
            var after = SceneRenderer.HeldWeaponShown(wolf);
            Expect($"a spear: in hand {inHand}, mid-throw {midThrow}, after {after}", inHand && !midThrow && after, ref state);

            // Lines print only after every expectation has run, so one failure does not hide the
            // later results.
            foreach (var line in state.lines) Console.WriteLine("    " + line);
            return state.ok;
        }

        /// <summary>
        /// Checks where the off hand goes and how the trunk turns while aiming: on the drawn bow's
        /// grip, away when nothing is drawn, along the musket's barrel at a set offset, turned as
        /// the player's rig turns, and turned the opposite way on a mirrored body.
        /// </summary>
        internal bool OffHandReachesWeapon()
        {
            var state = default(OffHandScratch);
            var creature = HandedCreature(true, false, false, true, false, 2f, true);
            state.body = CreatureHold.MeasureBody(creature);
            state.lines = new List<string>();
            state.ok = true;
            if (MobArms.WeaponGrip(creature) is { } weaponGrip && MobArms.OffHandGrip(creature) is { } offGrip)
            {
                state.grip = weaponGrip;
                state.other = offGrip;
            }
            else
            {
                Console.WriteLine("    FLOOR: the fixture does not have a hand on each arm");
                return false;
            }
            // Kept in the scratch because AimingWith scales each drawn weapon by it and the barrel
            // offset below is scaled by it too.
            state.growth = CreatureHold.WeaponSizeFor(creature);
            var bow = ItemDefinition.NewWeapon(Archetype.Bow);
            // Besides building the frame, AimingWith records the bow in state.weapon, which
            // ReachOf needs to choose the carry style.
            var bowShooter = AimingWith(bow, 0.25f, true, ref state);
            // drawn was passed as true, so the frame carries a weapon model.
            var drawn = bowShooter.Weapon!.Value;
            // The grip point sits 2.5 model units off the pivot in X and at half the drawn height,
            // converted back to model units by dividing by UnitScale.
            var bowGrip = Vector3.Transform(
                new Vector3(drawn.Pivot.X - 2.5f, drawn.WorldHeight * 0.5f / drawn.UnitScale, drawn.Pivot.Z),
                HeldTransform(bowShooter, CharacterRig.HeldStyle.BowAim, ref state));
            var (bowHand, bowOff) = ReachOf(state.other, bowShooter, ref state);
            ExpectAim($"the bow: the other hand {Vector3.Distance(bowHand, bowGrip):0.###} voxels off the drawn bow's grip, " +
                $"its arm {bowOff:0.#} degrees off pointing there",
                Vector3.Distance(bowHand, bowGrip) < 0.15f && bowOff < 2f, ref state);

            // The same bow is still in state.weapon, but the frame carries no model, so ReachOf
            // returns a NaN angle and only the hand position is tested, which must be more than
            // 0.5 voxel from the drawn grip.
            var bare = AimingWith(bow, 0.25f, false, ref state);
            var (bareHand, _) = ReachOf(state.other, bare, ref state);
            ExpectAim($"FLOOR with no weapon to measure, that hand is {Vector3.Distance(bareHand, bowGrip):0.##} voxels from the grip",
                Vector3.Distance(bareHand, bowGrip) > 0.5f, ref state);

            // This overwrites state.weapon with the musket, so later ReachOf calls choose a musket
            // carry style.
            var aiming = AimingWith(ItemDefinition.NewWeapon(Archetype.Musket), 0.2f, true, ref state);
            var gun = aiming.Weapon!.Value;
            var hold = HeldTransform(aiming, CharacterRig.HeldStyle.MusketAim, ref state);
            var breech = Vector3.Transform(new Vector3(gun.Pivot.X, 0f, gun.Pivot.Z), hold);
            var muzzle = Vector3.Transform(
                new Vector3(gun.Pivot.X, gun.ReleaseUnits, gun.Pivot.Z), hold);
            var (gunHand, gunOff) = ReachOf(state.other, aiming, ref state);
            // Along the barrel, not at one point on it.
            var barrel = muzzle - breech;
            // This projects the hand onto the barrel: 0 is the breech and 1 the muzzle, so a hand
            // whose projection covers half the squared length gives 0.5; the test wants it
            // strictly between 0.05 and 1.
            var along = Vector3.Dot(gunHand - breech, barrel) / barrel.LengthSquared();
            var offLine = Vector3.Distance(gunHand, breech + barrel * along);
            // The offset scales with the creature's size, so a growth of 2 doubles the 0.06 m
            // standoff from the barrel line.
            var expected = WorldScale.ToVoxels(0.06f) * state.growth;
            ExpectAim($"the gun: the other hand {along:0.##} of the way along the barrel, " +
                $"{offLine:0.###} voxels off its line of {expected:0.###}, " +
                $"its arm {gunOff:0.#} degrees off pointing there",
                along is > 0.05f and < 1f && MathF.Abs(offLine - expected) < 0.05f && gunOff < 2f, ref state);

            // And turned to aim the gun, the trigger arm and the trunk should turn
            // as the player's do, but not while drawing a bow.
            var player = CharacterRig.PoseFor(new CharacterState(
                Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, true,
                Archetype.Musket, 0f, 0f, 0f, false, 0f, 0.2f), true);
            // The side sign mirrors the player's yaws onto whichever arm the creature holds the
            // weapon with.
            var side = CreatureHold.WeaponSide(in state.grip);
            var turnedArm = CreatureHold.PoseLimb(MobPartKind.Arm, state.grip.ArmOrder, state.grip, in aiming, state.other, state.body);
            var trunk = CreatureHold.TrunkTurn(in aiming, state.grip);
            // Drawing a bow must leave the trunk exactly unturned, both pitch and yaw equal to
            // zero.
            var bowTrunk = CreatureHold.TrunkTurn(in bowShooter, state.grip);
            ExpectAim($"turned: the trigger arm {turnedArm.Yaw:0.###} of the player's {side * player.ArmYaw:0.###}; " +
                $"the trunk at {trunk.Pitch:0.###}/{trunk.Yaw:0.###} of {player.BodyPitch:0.###}/{side * player.TorsoYaw:0.###}, " +
                $"and {bowTrunk.Pitch:0.###}/{bowTrunk.Yaw:0.###} drawing a bow",
                MathF.Abs(player.ArmYaw) > 0.05f && MathF.Abs(turnedArm.Yaw - side * player.ArmYaw) < 0.001f &&
                MathF.Abs(trunk.Pitch - player.BodyPitch) < 0.001f &&
                MathF.Abs(trunk.Yaw - side * player.TorsoYaw) < 0.001f &&
                MathF.Abs(player.TorsoYaw) > 0.05f && (bowTrunk is { Pitch: 0f, Yaw: 0f }), ref state);

            // And it has to turn the other way on a mirrored body.
            if (MobArms.WeaponGrip(HandedCreature(
                    state.grip.HandX < OuterHandX, false, false, true, false, 2f,
                    state.grip.HandX >= OuterHandX)) is { } mirrored)
            {
                // The mirrored fixture flips the HandedCreature flags by which side of OuterHandX
                // the grip's hand lies on; its side must be the negation of this one's, and its
                // arm, posed with no weapon, no other grip and no body, must yaw by the opposite
                // amount.
                var mirroredSide = CreatureHold.WeaponSide(in mirrored);
                var mirroredArm = CreatureHold.PoseLimb(MobPartKind.Arm, mirrored.ArmOrder, mirrored,
                    aiming with { Weapon = null }, null, null);
                ExpectAim($"a gun in the other hand: that side is {mirroredSide:0}, this one {side:0}; the trigger arm turned {mirroredArm.Yaw:0.###}",
                    mirroredSide == -side && MathF.Abs(mirroredArm.Yaw + turnedArm.Yaw) < 0.001f, ref state);
            }
            else ExpectAim("FLOOR the mirrored fixture has a hand", false, ref state);

            // Printed after all the expectations, as in the gun check.
            foreach (var line in state.lines) Console.WriteLine("    " + line);
            return state.ok;
        }

        /// <summary>
        /// The first block may go anywhere; after that, a block must touch the existing design.
        /// Both accepted blocks share a face with the first, one along X and one along Z, and the
        /// refused floater must not have been stored, so exactly three cells remain.
        /// </summary>
        internal bool PaintOnlyTouching()
        {
            var design = new MobDesign();
            if (!design.Paint(10, 5, 5, MobMaterial.Fur))
            { Console.WriteLine("    the very first block was refused"); return false; }
            if (design.Paint(20, 20, 5, MobMaterial.Fur))
            { Console.WriteLine("    a floating block was accepted"); return false; }
            if (!design.Paint(11, 5, 5, MobMaterial.Hide)) return false;
            if (!design.Paint(10, 5, 6, MobMaterial.Hide)) return false;
            return design.Cells.Count == 3;
        }

        /// <summary>
        /// Three blocks in a row with a hand on the end; erasing the middle one leaves two pieces,
        /// and exactly one must survive, though the test does not fix which.
        /// </summary>
        internal bool EraseDropsFloating()
        {
            var design = new MobDesign();
            design.Paint(10, 5, 5, MobMaterial.Fur);
            design.Paint(11, 5, 5, MobMaterial.Fur);
            design.Paint(12, 5, 5, MobMaterial.Fur);
            design.MarkHand(12, 5, 5);
            design.Erase(11, 5, 5);
            // Counts the surviving end blocks, from 0 to 2.
            var survivors = (design.Filled(10, 5, 5) ? 1 : 0) + (design.Filled(12, 5, 5) ? 1 : 0);
            if (survivors != 1)
            { Console.WriteLine($"    expected exactly one survivor, found {survivors}"); return false; }
            // A hand left on a block you have taken away should not outlive it.
            if (!design.Filled(12, 5, 5) && design.Hands.Count != 0)
            { Console.WriteLine("    the hand outlived its block"); return false; }
            return true;
        }

        /// <summary>
        /// An L-shaped body: a bottom row from x 5 to 12 at y 0 and a column at x 5 up to y 8. The
        /// test caps feet, hands and leg joints at four each and ties every mark to a filled cell
        /// in an allowed place.
        /// </summary>
        internal bool MarksNeedPlaces()
        {
            var design = new MobDesign();
            // a little body eight wide
            for (var x = 5; x <= 12; x++) design.Paint(x, 0, 5, MobMaterial.Fur);
            for (var y = 1; y <= 8; y++) design.Paint(5, y, 5, MobMaterial.Fur);

            // The body's lowest cells are at y 0, so a foot at y 1 is above the bottom row even
            // though that cell is filled.
            if (design.MarkFoot(5, 1, 5))
            { Console.WriteLine("    a foot above the bottom row was accepted"); return false; }
            if (design.MarkFoot(20, 0, 5))
            { Console.WriteLine("    a foot on an empty cell was accepted"); return false; }
            // Feet at x 5 to 8 fill the cap of four, so the one at x 9 must be refused though its
            // cell is filled and on the bottom row.
            for (var x = 5; x <= 8; x++)
                if (!design.MarkFoot(x, 0, 5))
                { Console.WriteLine($"    a legal foot at {x} was refused"); return false; }
            if (design.MarkFoot(9, 0, 5))
            { Console.WriteLine("    a fifth foot was accepted"); return false; }

            // a hand may not sit on the bottom four rows
            if (design.MarkHand(6, 0, 5))
            { Console.WriteLine("    a hand on the bottom four rows was accepted"); return false; }
            // Hands start at row 4 because rows 0 to 3 are the bottom four; rows 4 to 7 make four,
            // so row 8 is refused.
            for (var y = 4; y <= 7; y++)
                if (!design.MarkHand(5, y, 5))
                { Console.WriteLine($"    a legal hand at row {y} was refused"); return false; }
            if (design.MarkHand(5, 8, 5))
            { Console.WriteLine("    a fifth hand was accepted"); return false; }

            // and a joint needs a filled cell
            if (design.MarkJoint(MobJointKind.Leg, 20, 0, 5))
            { Console.WriteLine("    a joint on an empty cell was accepted"); return false; }
            // Four leg joints on filled column cells reach the cap before row 5.
            for (var y = 1; y <= 4; y++)
                if (!design.MarkJoint(MobJointKind.Leg, 5, y, 5))
                { Console.WriteLine($"    a legal leg joint at row {y} was refused"); return false; }
            if (design.MarkJoint(MobJointKind.Leg, 5, 5, 5))   // that would be the fifth
            { Console.WriteLine("    one leg joint too many was accepted"); return false; }
            // and an arm joint once there is a block beside it
            design.Paint(4, 5, 5, MobMaterial.Fur);
            // Only after the block at x 4 is painted beside (5,5,5) must an arm joint there be
            // accepted.
            return design.MarkJoint(MobJointKind.Arm, 5, 5, 5);
        }

        /// <summary>
        /// An empty design and a footless single block must both fail validation, the second with a
        /// reason containing FOOT; one foot then suffices even with no hands or joints.
        /// </summary>
        internal bool ValidNeedsFeet()
        {
            var design = new MobDesign();

            // The reason is discarded here; only the outcome matters for an empty design.
            if (design.Valid(out _))
            { Console.WriteLine("    an empty design validated"); return false; }

            // A body with no feet has to be refused for want of a foot.
            design.Paint(10, 0, 5, MobMaterial.SlimeBody);
            if (design.Valid(out var reason))
            { Console.WriteLine("    a footless design validated"); return false; }
            if (!reason.Contains("FOOT"))
            { Console.WriteLine($"    wrong reason: {reason}"); return false; }

            design.MarkFoot(10, 0, 5);
            if (!design.Valid(out reason))
            { Console.WriteLine($"    a footed design failed: {reason}"); return false; }

            // A column body still builds, it just has nothing to swing.
            return design.Hands.Count == 0 && design.Joints.Count == 0;
        }

        /// <summary>
        /// Builds a small design with one foot, one hand and one arm joint, converts it with tuned
        /// values, converts back, and compares cells, mark counts, name and NPC flag.
        /// </summary>
        internal bool BlueprintRoundTrip()
        {
            var design = new MobDesign { Name = "Round Tripper", IsNpc = true };
            design.Paint(10, 0, 5, MobMaterial.Chitin);
            design.Paint(10, 1, 5, MobMaterial.Eye);
            design.Paint(10, 1, 6, MobMaterial.Claw);
            for (var y = 2; y <= 4; y++) design.Paint(10, y, 5, MobMaterial.Bone);
            design.Paint(9, 2, 5, MobMaterial.Bone);
            design.MarkFoot(10, 0, 5);
            design.MarkHand(10, 4, 5);
            design.MarkJoint(MobJointKind.Arm, 10, 2, 5);

            // Tuned values that have to survive the trip.
            var tuned = new MobBlueprint
            {
                HealthPoints = 123f,
                DamagePoints = 7f,
                SpecialAttacks = [MobSpecialAttack.Burrow, MobSpecialAttack.Shriek],
            };

            // ToBlueprint registers the blueprint nowhere. Only conversion and the return trip are
            // tested.
            var blueprint = design.ToBlueprint("round_tripper", tuned);
            var back = MobDesign.FromBlueprint(blueprint);

            // With equal counts, finding every original cell with the same material proves the two
            // sets match.
            if (back.Cells.Count != design.Cells.Count)
            { Console.WriteLine("    cells changed count"); return false; }
            foreach (var (cell, material) in design.Cells)
                if (!back.Cells.TryGetValue(cell, out var kept) || kept != material)
                { Console.WriteLine($"    cell {cell} changed"); return false; }

            if (back.Feet.Count != 1 || back.Hands.Count != 1 || back.Joints.Count != 1)
            { Console.WriteLine("    marks changed count"); return false; }

            if (back.Name != "Round Tripper" || !back.IsNpc)
            { Console.WriteLine("    identity changed"); return false; }

            // The tuned values are checked on the blueprint itself, not on the design read back
            // from it.
            return blueprint.HealthPoints == 123f &&
                   blueprint.SpecialAttacks.Count == 2;
        }

        internal bool RepurposeSurvivesSave()
        {
            // The GUID's N format is 32 hex digits with no hyphens, giving a folder name unique to
            // this run.
            var folder = Path.Combine(
                Path.GetTempPath(), "bw-repurpose-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The shipped database, so the design comes off disk.
                var database = new MobDatabase(folder);
                // The check needs at least one NPC design whose Source starts with Villager/.
                database.Load();

                // Any shipped villager design will do.
                var repurposed = database.All.FirstOrDefault(
                    m => m.IsNpc && m.Source.StartsWith("Villager/", StringComparison.Ordinal));
                if (repurposed is null)
                {
                    Console.WriteLine("    no shipped villager design to repurpose");
                    return false;
                }

                // The old role is captured before reassigning, only for the failure message.
                var role = MobDatabase.RoleOf(repurposed);
                repurposed.AssignType("furnishing merchant");
                database.Save(repurposed);

                // Save must keep the new type on the in-memory design; an empty NpcType means
                // saving cleared it.
                if (repurposed.NpcType.Length == 0)
                {
                    Console.WriteLine("    saving wiped the type off a design built as the " + role);
                    return false;
                }
                if (MobDatabase.RoleOf(repurposed) != "furnishing merchant")
                {
                    Console.WriteLine("    it saved as the " + MobDatabase.RoleOf(repurposed));
                    return false;
                }

                // and off disk
                var reloaded = new MobDatabase(folder);
                reloaded.Load();
                var back = reloaded.All.FirstOrDefault(m => m.Id == repurposed.Id);
                if (back is null || back.NpcType != "furnishing merchant")
                {
                    Console.WriteLine("    it came back off disk as '" + (back?.NpcType ?? "gone") + "'");
                    return false;
                }
                return true;
            }
            finally
            {
                // The folder may never have been created if loading or saving failed first; the
                // finally block removes it whether the check passes, fails or throws.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
        }

        /// <summary>The gun-hold check's locals: the measured fixture, its two grips, the musket as drawn, the limb scale and the lines so far.</summary>
        private struct GunHoldScratch
        {
            public CreatureHold.Metrics body;
            public MobGrip grip, other;
            public CreatureHold.DrawnWeapon gun;
            /// <summary>
            /// Copied from the measured body scale; HandAt multiplies it by each frame's
            /// VisualScale.
            /// </summary>
            public float limbScale;
            public List<string> lines;
            public bool ok;
        }

        /// <summary>The off-hand check's locals: the measured fixture, its two grips, the size it holds a weapon at, the weapon aimed and the lines so far.</summary>
        private struct OffHandScratch
        {
            public CreatureHold.Metrics body;
            public MobGrip grip, other;
            public float growth;
            /// <summary>
            /// Set by AimingWith and read by ReachOf to pick the carry style; while null, ReachOf
            /// returns a NaN angle.
            /// </summary>
            public ItemDefinition? weapon;
            public List<string> lines;
            public bool ok;
        }

        /// <summary>The fixture standing still with the musket in hand, <paramref name="reload"/> of the way through a reload (a pistol's when <paramref name="pistol"/>).</summary>
        private static CreatureHold.ShooterState ShooterAt(float reload, bool pistol, ref GunHoldScratch t) =>
            new(0f, 1f, 0f, 0f, false, Archetype.Musket, pistol, 0f, 0f, 0f,
                default, 0f, false, false, 0f, default, null, reload, t.gun);

        /// <summary>Where one of the fixture's hands is in that frame, from the feet: posed on its arm at the measured limb scale.</summary>
        private static Vector3 HandAt(MobGrip hand, CreatureHold.ShooterState frame, ref GunHoldScratch t)
        {
            // Any hand other than the weapon grip is treated as the off hand, and the call swaps
            // arguments so the weapon grip always comes first and the other grip second.
            bool offHand = hand != t.grip;
            var pose = CreatureHold.PoseLimb(MobPartKind.Arm, hand.ArmOrder, offHand ? t.grip : hand, in frame,
                offHand ? hand : t.other, t.body, offHand);
            // The hand's point is placed along its limb from the joint at the posed swing and yaw,
            // scaled by the limb scale times the frame's VisualScale, then shifted by the pose's
            // FloatBy.
            return CreatureHold.PointOnLimb(CreatureHold.HandOf(in hand), CreatureHold.JointOf(in hand), pose.Swing,
                in t.body, t.limbScale * frame.VisualScale, pose.Yaw) + pose.FloatBy;
        }

        /// <summary>Keeps the line, failing the check unless its condition held.</summary>
        private static void Expect(string line, bool right, ref GunHoldScratch t)
        {
            // ANDing means one false result sticks for the rest of the check; later passes cannot
            // reset it, and the failing line is marked WRONG.
            t.ok &= right;
            t.lines.Add(line + (right ? "" : " - WRONG"));
        }

        /// <summary>
        /// The fixture standing still aiming <paramref name="weapon"/> at <paramref name="pitch"/>, the weapon drawn in
        /// its hand at the fixture's size when <paramref name="drawn"/>.
        /// </summary>
        private static CreatureHold.ShooterState AimingWith(ItemDefinition weapon, float pitch, bool drawn, ref OffHandScratch t)
        {
            // Records the weapon as a side effect, so a later ReachOf sees the most recently aimed
            // weapon even when this frame draws none.
            t.weapon = weapon;
            // When not drawn the frame carries no model, which ReachOf and HeldTransform both
            // depend on.
            CreatureHold.DrawnWeapon? model = drawn
                ? new CreatureHold.DrawnWeapon(RangedHold.ModelHeightVoxels, VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(weapon),
                    RangedHold.ItemScaleFor(weapon) * t.growth, RangedHold.ReleaseUnits(weapon), 1f)
                : null;
            // The fixture is aiming with no reload under way, the pistol flag coming from
            // Guns.IsPistol.
            return new(0f, 1f, 0f, 0f, true, weapon.Archetype, Guns.IsPistol(weapon), pitch, 0f, 0f,
                default, 0f, false, false, 0f, default, null, 0f, model);
        }

        /// <summary>Where the weapon drawn in that frame is held, in the given style.</summary>
        private static Matrix4x4 HeldTransform(CreatureHold.ShooterState frame, CharacterRig.HeldStyle style, ref OffHandScratch t)
        {
            // The frame must carry a weapon; reading Value on an empty nullable throws
            // InvalidOperationException.
            var drawn = frame.Weapon!.Value;
            return CreatureHold.HeldItemTransform(in t.grip, in frame, in t.body, style,
                drawn.WorldHeight, drawn.Scale, drawn.Pivot, drawn.UnitScale, t.other);
        }

        /// <summary>
        /// Where a hand is drawn in that frame (its arm posed as the renderer poses it, trunk and all), and how many
        /// degrees its arm is off pointing at the nearest point of the weapon's held line, from its butt to where a shot
        /// leaves; with no weapon drawn there is nothing to point at and the angle is NaN.
        /// </summary>
        private static (Vector3 Hand, float DegreesOff) ReachOf(MobGrip hand, CreatureHold.ShooterState frame, ref OffHandScratch t)
        {
            // The same off-hand test and argument swap as HandAt, but the arm comes from the full
            // limb matrix the renderer uses.
            bool offHand = hand != t.grip;
            var arm = CreatureHold.LimbMatrixFor(CreatureHold.JointOf(in hand), MobPartKind.Arm, hand.ArmOrder,
                offHand ? t.grip : hand, in frame, in t.body, t.body.Scale * frame.VisualScale, offHand ? hand : t.other);
            var joint = Vector3.Transform(CreatureHold.JointOf(in hand), arm);
            var at = Vector3.Transform(CreatureHold.HandOf(in hand), arm);
            // Without a drawn model or a recorded weapon there is nothing to point at.
            if (frame.Weapon is not { } drawn || t.weapon is null) return (at, float.NaN);
            // The style is chosen as the renderer chooses it, from the weapon, the aiming flag and
            // whether a reload is under way.
            var held = HeldTransform(frame, SceneRenderer.CarryStyleFor(t.weapon, frame.Aiming, frame.ReloadProgress > 0f), ref t);
            var butt = Vector3.Transform(new Vector3(drawn.Pivot.X, 0f, drawn.Pivot.Z), held);
            var tip = Vector3.Transform(new Vector3(drawn.Pivot.X, drawn.ReleaseUnits, drawn.Pivot.Z), held);
            var line = tip - butt;
            // Clamping keeps the target on the segment: a projection of -0.3 becomes 0, so the arm
            // is judged against the butt.
            float along = Math.Clamp(Vector3.Dot(at - butt, line) / line.LengthSquared(), 0f, 1f);
            var target = butt + line * along;
            var reach = Vector3.Normalize(at - joint);
            var toward = Vector3.Normalize(target - joint);
            // The dot is clamped to the range -1 to 1 because rounding can push it just outside
            // and make Acos return NaN; a dot of 1 gives 0 degrees.
            float degrees = MathF.Acos(Math.Clamp(Vector3.Dot(reach, toward), -1f, 1f)) * 180f / MathF.PI;
            return (at, degrees);
        }

        /// <summary>Keeps the line, failing the check unless its condition held.</summary>
        private static void ExpectAim(string line, bool right, ref OffHandScratch t)
        {
            // Same rule as Expect: one false result fails the whole check, and its line is marked
            // WRONG.
            t.ok &= right;
            t.lines.Add(line + (right ? "" : " - WRONG"));
        }
    }
}
