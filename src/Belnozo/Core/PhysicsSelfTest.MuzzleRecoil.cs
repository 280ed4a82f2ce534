/*
 * Runs the self-test checks for ranged weapons: where a shot, throw or arrow leaves the weapon,
 * how recoil moves the arms, whether the weapon hand follows the swinging arm, and whether the
 * muzzle and weapon follow body turn and aim. Each check returns true on success. On the first
 * failed condition it prints one indented line to the console and returns false. Several checks
 * first fill a rig struct with a measured creature body, grip, feet position and sizes. They then
 * pass it by ref to helper methods, so every sample in a check reads the same setup.
 */
using System;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class RangedChecks {
        /// <summary>
        /// Checks release points against what the painter or forge actually draws. Stock musket and
        /// spear must release exactly at the top of their last painted row. Stock and forged bows
        /// must release within one unit of the middle of their limbs or string. A forged spear must
        /// release within one unit of its topmost drawn row.
        /// </summary>
        internal bool ReleaseMatchesModel() {
            foreach ((string name, Archetype archetype) in new[]
            {
                ("the stock musket's muzzle", Archetype.Musket),
                ("the stock spear's point", Archetype.Spear)
            })
            {
                (int first, int last)? painted = PaintedRows(archetype);
                if (!painted.HasValue)
                {
                    Console.WriteLine("    " + name + ": the painter drew nothing at all");
                    return false;
                }
                (int first, int last) rows = painted.Value;
                float release = RangedHold.ReleaseUnits(ItemDefinition.NewWeapon(archetype));
                // Rows are inclusive indices, so the top face of the model is last + 1. A muzzle
                // whose last painted row is 27 must release at 28.0, within 0.001.
                if (MathF.Abs(release - (rows.last + 1)) > 0.001f)
                {
                    Console.WriteLine($"    {name}: the shot leaves at {release:0.##}, but the model stops at {rows.last + 1}");
                    return false;
                }
            }

            (int first, int last)? bowPainted = PaintedRows(Archetype.Bow);
            if (!bowPainted.HasValue)
            {
                Console.WriteLine("    the stock bow's painter drew nothing at all");
                return false;
            }
            (int first, int last) limbs = bowPainted.Value;
            float bowRelease = RangedHold.ReleaseUnits(ItemDefinition.NewWeapon(Archetype.Bow));
            // The middle runs from the bottom face of the first row to the top face of the last
            // row, hence the + 1. For limbs on rows 4..27 the middle is (4 + 27 + 1) * 0.5 = 16.
            float limbMiddle = (limbs.first + limbs.last + 1) * 0.5f;
            if (MathF.Abs(bowRelease - limbMiddle) > 1f)
            {
                Console.WriteLine(
                    $"    the stock bow looses at {bowRelease:0.##}, but its limbs run {limbs.first}..{limbs.last} " +
                    $"and their middle is {limbMiddle:0.##}");
                return false;
            }

            ItemDefinition forgedBow = ForgedBow();
            // A fresh chunk at the default position receives the forge builder's output, so only
            // blocks painted by this design are scanned.
            Chunk bowChunk = new Chunk(default(ChunkPos));
            ForgeModelBuilder.Build(forgedBow.Forge).Invoke(bowChunk);
            // These are sentinels. If no LinenCream block is found, stringHigh stays at
            // int.MinValue, below stringLow, and the check at 71 fails.
            int stringLow = int.MaxValue;
            int stringHigh = int.MinValue;
            // Scans x, y and z over 0..31 each, but only the y extent of matching blocks is kept.
            for (int y = 0; y < 32; y++)
            {
                for (int z = 0; z < 32; z++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // LinenCream blocks are taken as the bow string here; every other block is
                        // ignored.
                        if (bowChunk.Get(x, y, z) == BlockType.LinenCream)
                        {
                            stringLow = System.Math.Min(stringLow, y);
                            stringHigh = System.Math.Max(stringHigh, y);
                        }
                    }
                }
            }
            if (stringHigh < stringLow)
            {
                Console.WriteLine("    the forged bow was drawn with no string on it at all - nothing to nock against");
                return false;
            }
            float forgedRelease = RangedHold.ReleaseUnits(forgedBow);
            float stringMiddle = (stringLow + stringHigh + 1) * 0.5f;
            if (MathF.Abs(forgedRelease - stringMiddle) > 1f)
            {
                Console.WriteLine(
                    $"    a forged bow looses at {forgedRelease:0.##}, but the string the forge draws on it runs " +
                    $"{stringLow}..{stringHigh} and its middle is {stringMiddle:0.##}");
                return false;
            }

            ItemDefinition forgedSpear = ForgedSpear(11);
            Chunk spearChunk = new Chunk(default(ChunkPos));
            ForgeModelBuilder.Build(forgedSpear.Forge).Invoke(spearChunk);
            // This starts at int.MinValue, so any non-air block raises it to 0 or more. A negative
            // value after the scan means the chunk stayed empty.
            int shaftTop = int.MinValue;
            for (int y = 0; y < 32; y++)
            {
                for (int z = 0; z < 32; z++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        if (spearChunk.Get(x, y, z) != BlockType.Air)
                        {
                            shaftTop = System.Math.Max(shaftTop, y);
                        }
                    }
                }
            }
            if (shaftTop < 0)
            {
                Console.WriteLine("    the forged spear was drawn with no shaft on it at all - nothing to have a point");
                return false;
            }
            // The fixture must leave at least one empty row above its topmost block. In a 32-row
            // grid painted up to row 31, the shaft top and the grid top coincide. A release taken
            // from the grid height would then pass the next check for the wrong reason.
            if (shaftTop + 1 >= forgedSpear.Forge.Height)
            {
                Console.WriteLine(
                    $"    the fixture spear was painted to row {shaftTop} of a {forgedSpear.Forge.Height}-row grid " +
                    "- a full canvas cannot tell the design's top from the canvas's top");
                return false;
            }
            float spearRelease = RangedHold.ReleaseUnits(forgedSpear);
            // With the fixture from ForgedSpear(11), the release must sit within one unit of
            // shaftTop + 1, not at the grid's full height.
            if (MathF.Abs(spearRelease - (shaftTop + 1)) > 1f)
            {
                Console.WriteLine(
                    $"    a forged spear looses at {spearRelease:0.##}, but the shaft the forge draws stops at {shaftTop + 1} " +
                    "- the throw is leaving the top of the empty grid, not the point");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Samples arm pitch at recoil 0, 0.5 and 1. A full kick must lower the pitch by at least
        /// 0.05 radians, and half recoil must follow a square law.
        /// </summary>
        internal bool RecoilKicksArms() {
            float rest = ArmPitchAtRecoil(0f);
            float kicked = ArmPitchAtRecoil(1f);
            float half = ArmPitchAtRecoil(0.5f);
            if (rest - kicked < 0.05f)
            {
                Console.WriteLine($"    a full kick moved the arm by {rest - kicked:0.####} radians - no bump at all");
                return false;
            }
            // Under a square law, half recoil gives 0.5² = 0.25 of the full displacement. With
            // rest 1.0 and kicked 0.8 the expected half value is 0.95; a linear law would give
            // 0.9.
            float squareLaw = rest - (rest - kicked) * 0.25f;
            if (MathF.Abs(half - squareLaw) > 0.0001f)
            {
                Console.WriteLine(
                    $"    at half recoil the arm sits at {half:0.####}; a square law wants {squareLaw:0.####}, " +
                    $"a linear one {rest - (rest - kicked) * 0.5f:0.####}");
                return false;
            }
            // Nullable .Value throws if Aim returns no pose for the musket, so this check needs a
            // pose in both cases.
            ShootingPose.AimArms fullKick = ShootingPose.Aim(Archetype.Musket, false, 0f, 1f).Value;
            ShootingPose.AimArms noKick = ShootingPose.Aim(Archetype.Musket, false, 0f, 0f).Value;
            float triggerTravel = noKick.ArmRight - fullKick.ArmRight;
            // A missing left arm reads as 0 travel here, which fails the next condition.
            float supportTravel = noKick.ArmLeft.GetValueOrDefault() - fullKick.ArmLeft.GetValueOrDefault();
            // The support arm must move with the kick, but strictly less than the trigger arm.
            if (supportTravel <= 0f || supportTravel >= triggerTravel)
            {
                Console.WriteLine(
                    $"    the support arm took {supportTravel:0.####} of the kick against the trigger arm's {triggerTravel:0.####}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Over one stride, the computed weapon hand must match the arm's hand point carried
        /// through the limb matrix with the walk swing. It must also actually move.
        /// </summary>
        internal bool HandFollowsArm() {
            MobBlueprint creature = HangingArmCreature(2f);
            CreatureHold.Metrics body = CreatureHold.MeasureBody(creature);
            MobGrip? found = MobArms.WeaponGrip(creature);
            if (!found.HasValue)
            {
                Console.WriteLine("    the fixture had no usable hand");
                return false;
            }
            MobGrip grip = found.Value;
            Vector3 joint = CreatureHold.JointOf(in grip);
            Vector3 hand = CreatureHold.HandOf(in grip);
            float widestStep = 0f;
            Vector3 previous = Vector3.Zero;
            for (int step = 0; step < 16; step++)
            {
                // Takes 16 evenly spaced phases, 22.5 degrees apart, from 0 up to 15/16 of a full
                // turn. Every sample uses the same walk amount of 1.
                float phase = step / 16f * MathF.Tau;
                CreatureHold.ShooterState frame = ShooterFrame(Archetype.Bow, false, 0f, 0f, 0f, phase, 1f, 1f, false);
                float swing = CreatureHold.WalkSwing(MobPartKind.Arm, grip.ArmOrder, phase, 1f);
                Vector3 weaponHand = CreatureHold.WeaponHand(in grip, in frame, in body, false, false);
                Vector3 armHand = Vector3.Transform(
                    hand, CreatureHold.LimbMatrix(joint, swing, 0f, in body, body.Scale, default(Vector3), 0f));
                if (Vector3.Distance(weaponHand, armHand) > 0.001f)
                {
                    Console.WriteLine(
                        $"    at phase {phase:0.##} the weapon hand sits {Vector3.Distance(weaponHand, armHand):0.###} " +
                        "voxels off the arm that is supposed to be carrying it");
                    return false;
                }
                // The first sample is skipped because previous is still the zero placeholder.
                // Measuring from it would count the hand's distance from the origin as movement.
                if (step > 0)
                {
                    widestStep = MathF.Max(widestStep, Vector3.Distance(weaponHand, previous));
                }
                previous = weaponHand;
            }
            // The largest move between consecutive samples must reach 0.02 world units, converted
            // to voxels.
            if (widestStep < WorldScale.ToVoxels(0.02f))
            {
                Console.WriteLine($"    the hand never moved more than {widestStep:0.####} voxels over a whole stride");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one musket-aiming rig and fires forged barrels of 8 and 16 units from it. The
        /// longer design must release measurably farther out, and away from the creature's centre.
        /// </summary>
        internal bool MuzzleReadsDesign() {
            MuzzleRig rig = default;
            MobBlueprint creature = HandedCreature(true, false, false, true, false, 2f, false);
            rig.body = CreatureHold.MeasureBody(creature);
            rig.grip = MobArms.WeaponGrip(creature).Value;
            rig.feet = new Vector3(100f, 60f, 40f);
            rig.frame = ShooterFrame(Archetype.Musket, true, 0.9f, 0f, 0f, 0f, 0f, 1f, false);
            rig.size = CreatureHold.WeaponSizeFor(creature);
            // The hand position is converted into the world using the frame's 0.9 aim value and
            // the feet position. MuzzleReach receives it through the rig.
            rig.handWorld = IntoWorld(CreatureHold.WeaponHand(in rig.grip, in rig.frame, in rig.body, false, false), 0.9f, rig.feet);
            ItemDefinition shortGun = ForgedMusket(8);
            ItemDefinition longGun = ForgedMusket(16);
            float shortReach = MuzzleReach(shortGun, out float shortUnits, ref rig);
            float longReach = MuzzleReach(longGun, out float longUnits, ref rig);
            // A negative reach counts as failure here. No message is printed at this point.
            if (shortReach < 0f || longReach < 0f)
            {
                return false;
            }
            // The stock musket runs through the same helper, so it must also give a non-negative
            // reach.
            if (MuzzleReach(ItemDefinition.NewWeapon(Archetype.Musket), out _, ref rig) < 0f)
            {
                Console.WriteLine("    the STOCK musket - the one both shipped shooters carry - misses its own barrel end");
                return false;
            }
            // The barrels must measure at least 4 units apart, or the reach comparison below would
            // prove little.
            if (longUnits - shortUnits < 4f)
            {
                Console.WriteLine($"    the two barrels measure {shortUnits:0.#} and {longUnits:0.#} units - not different enough to tell apart");
                return false;
            }
            // The long barrel must reach at least 0.05 voxels farther than the short one.
            if (longReach <= shortReach + 0.05f)
            {
                Console.WriteLine(
                    $"    the long barrel fires from {longReach:0.###} voxels out and the short one from {shortReach:0.###} " +
                    "- the release point is not being read off the design");
                return false;
            }
            // Taken as the point on the feet's vertical line at half the body's world height.
            Vector3 centre = rig.feet + new Vector3(0f, rig.body.WorldHeight * 0.5f, 0f);
            Vector3 muzzle = CreatureHold.MuzzleWorld(
                in rig.grip, in rig.frame, in rig.body, CharacterRig.HeldStyle.MusketAim, longUnits,
                RangedHold.ModelHeightVoxels, RangedHold.ItemScaleFor(longGun) * rig.size, VoxelModel.Pivot,
                RangedHold.ModelUnitScaleOf(longGun), rig.feet, null, null);
            // The muzzle must be at least 0.5 world units from that centre point.
            if (Vector3.Distance(muzzle, centre) < WorldScale.ToVoxels(0.5f))
            {
                Console.WriteLine("    the muzzle landed on the creature's own centre line");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns the creature by π in yaw and then pitches the aim up and down. It checks that the
        /// muzzle, measured relative to the feet, turns round and rises and falls with the body.
        /// </summary>
        internal bool MuzzleTurnsWithBody() {
            TurnRig rig = default;
            MobBlueprint creature = HandedCreature(true, false, false, true, false, 2f, false);
            rig.body = CreatureHold.MeasureBody(creature);
            rig.grip = MobArms.WeaponGrip(creature).Value;
            rig.gun = ForgedMusket(14);
            rig.feet = new Vector3(0f, 100f, 0f);
            rig.itemScale = RangedHold.ItemScaleFor(rig.gun) * CreatureHold.WeaponSizeFor(creature);
            rig.release = RangedHold.ReleaseUnits(rig.gun);
            Vector3 facing = MuzzleAt(0f, 0f, ref rig) - rig.feet;
            Vector3 turned = MuzzleAt(MathF.PI, 0f, ref rig) - rig.feet;
            Vector3 facingFlat = new Vector3(facing.X, 0f, facing.Z);
            Vector3 turnedFlat = new Vector3(turned.X, 0f, turned.Z);
            // If the horizontal offset is shorter than 0.2 units, its direction is meaningless, so
            // this fails before normalising.
            if (facingFlat.Length() < WorldScale.ToVoxels(0.2f))
            {
                Console.WriteLine("    the muzzle sits on the creature's own vertical axis");
                return false;
            }
            // A dot product of at most -0.98 means the two flat directions lie within about 11.5
            // degrees of exactly opposite.
            if (Vector3.Dot(Vector3.Normalize(facingFlat), Vector3.Normalize(turnedFlat)) > -0.98f)
            {
                Console.WriteLine("    turning the creature right round did not turn the barrel round with it");
                return false;
            }
            // Turning must not change how far the muzzle stands from the feet; the tolerance is
            // 0.01.
            if (MathF.Abs(facing.Length() - turned.Length()) > 0.01f)
            {
                Console.WriteLine($"    the muzzle stands {facing.Length():0.###} out one way and {turned.Length():0.###} the other");
                return false;
            }
            float up = MuzzleAt(0f, 0.5f, ref rig).Y;
            float level = MuzzleAt(0f, 0f, ref rig).Y;
            float down = MuzzleAt(0f, -0.5f, ref rig).Y;
            // Written with negations, so a NaN height also fails. Aiming up or down by 0.5 must
            // move the muzzle at least 0.05 world units above or below the level height.
            if (!(up > level + WorldScale.ToVoxels(0.05f)) || !(down < level - WorldScale.ToVoxels(0.05f)))
            {
                Console.WriteLine($"    aimed up the muzzle is at {up:0.###}, level {level:0.###}, down {down:0.###}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// For a musket, a pistol-style grip and a bow, the weapon's pitch must change by the aim
        /// angle, within 0.03 radians. The rig holds a fixed 0.7 radian Y rotation in back.
        /// </summary>
        internal bool WeaponFollowsAim() {
            AimRig rig = default;
            MobBlueprint creature = HandedCreature(true, false, false, true, false, 2f, false);
            rig.body = CreatureHold.MeasureBody(creature);
            rig.grip = MobArms.WeaponGrip(creature).Value;
            rig.size = CreatureHold.WeaponSizeFor(creature);
            rig.back = Matrix4x4.CreateRotationY(0.7f);
            foreach ((string name, ItemDefinition weapon, CharacterRig.HeldStyle style, bool oneHanded) in new[]
            {
                ("a shouldered musket", ForgedMusket(14), CharacterRig.HeldStyle.MusketAim, false),
                ("a levelled pistol", ForgedMusket(8), CharacterRig.HeldStyle.PistolAim, true),
                ("a drawn bow", ItemDefinition.NewWeapon(Archetype.Bow), CharacterRig.HeldStyle.BowAim, false)
            })
            {
                // The level-aim pitch is the baseline. Each aim value at 305 is compared against
                // it, not against zero.
                float levelPitch = AimedPitch(weapon, style, oneHanded, 0f, out float length, ref rig);
                // A drawn length under 0.2 units gives no usable direction to measure pitch from.
                if (length < WorldScale.ToVoxels(0.2f))
                {
                    Console.WriteLine($"    {name} is drawn {length:0.###} voxels long - there is no direction to turn");
                    return false;
                }
                foreach (float aim in new float[] { 0.5f, 0.25f, -0.25f, -0.5f })
                {
                    float turnedBy = AimedPitch(weapon, style, oneHanded, aim, out _, ref rig) - levelPitch;
                    if (MathF.Abs(turnedBy - aim) > 0.03f)
                    {
                        Console.WriteLine(
                            $"    aimed {aim:+0.##;-0.##} radians, {name} turned {turnedBy:0.###} - the crosshair " +
                            "moved and the weapon did not follow it");
                        return false;
                    }
                }
                // Non-bow weapons must also point within 0.15 radians of level at zero aim. Bows
                // are exempt from this check.
                if (style != CharacterRig.HeldStyle.BowAim && MathF.Abs(levelPitch) > 0.15f)
                {
                    Console.WriteLine(
                        $"    at a level aim {name} points {levelPitch:0.###} radians off level - forward and level " +
                        "reads 0, straight up 1.571, straight back 3.142");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Places the bow in the bow-aim pose. The arrow's release point must sit near the bow's
        /// middle and away from the chest. Over a full loose, the draw hand must move while the
        /// release point stays nearly still.
        /// </summary>
        internal bool ArrowLeavesBowMiddle() {
            BowRig rig = default;
            MobBlueprint creature = HandedCreature(true, false, false, true, false, 2f, false);
            rig.body = CreatureHold.MeasureBody(creature);
            rig.grip = MobArms.WeaponGrip(creature).Value;
            rig.bow = ItemDefinition.NewWeapon(Archetype.Bow);
            rig.feet = new Vector3(20f, 80f, -5f);
            rig.itemScale = RangedHold.ItemScaleFor(rig.bow) * CreatureHold.WeaponSizeFor(creature);
            rig.unitScale = RangedHold.ModelUnitScaleOf(rig.bow);
            rig.height = RangedHold.ModelHeightVoxels;
            CreatureHold.ShooterState frame = ShooterFrame(Archetype.Bow, true, 0.4f, 0f, 0f, 0f, 0f, 1f, false);
            Matrix4x4 held = CreatureHold.HeldItemTransform(
                in rig.grip, in frame, in rig.body, CharacterRig.HeldStyle.BowAim, rig.height, rig.itemScale,
                VoxelModel.Pivot, rig.unitScale, null, 0f, false);
            // The release point is the design point at the pivot's X and Z with Y = ReleaseUnits.
            // It is carried through the held-item transform and then offset by the feet position.
            Vector3 release = Vector3.Transform(
                new Vector3(VoxelModel.Pivot.X, RangedHold.ReleaseUnits(rig.bow), VoxelModel.Pivot.Z), held) + rig.feet;
            // Dividing the model height by the unit scale gives the model's length in design
            // units. Half of it is the middle, and the full length at 346 is the tip.
            float middleUnits = rig.height / rig.unitScale * 0.5f;
            Vector3 middle = Vector3.Transform(new Vector3(VoxelModel.Pivot.X, middleUnits, VoxelModel.Pivot.Z), held) + rig.feet;
            Vector3 tip = Vector3.Transform(
                new Vector3(VoxelModel.Pivot.X, rig.height / rig.unitScale, VoxelModel.Pivot.Z), held) + rig.feet;
            float halfLimb = Vector3.Distance(middle, tip);
            if (halfLimb < WorldScale.ToVoxels(0.1f))
            {
                Console.WriteLine("    the bow has no length to speak of - nothing to be in the middle of");
                return false;
            }
            // The release must lie within 15% of the half-limb length from the middle. With a
            // half-limb of 2 voxels, the limit is 0.3.
            if (Vector3.Distance(release, middle) > halfLimb * 0.15f)
            {
                Console.WriteLine(
                    $"    the arrow leaves {Vector3.Distance(release, middle):0.###} voxels from the bow's middle, " +
                    $"with a half-limb measuring {halfLimb:0.###}");
                return false;
            }
            // This point is on the feet's vertical axis at the release height, so the distance
            // measures how far the release stands out horizontally.
            Vector3 chest = new Vector3(rig.feet.X, release.Y, rig.feet.Z);
            if (Vector3.Distance(release, chest) < WorldScale.ToVoxels(0.3f))
            {
                Console.WriteLine("    the arrow leaves the creature's chest rather than the bow");
                return false;
            }
            // Draw values 0 and 1 span a full loose. The hand must travel at least 0.2 world units
            // between them.
            float handJut = Vector3.Distance(DrawHandAt(0f, ref rig), DrawHandAt(1f, ref rig));
            if (handJut < WorldScale.ToVoxels(0.2f))
            {
                Console.WriteLine(
                    $"    the draw hand moved {handJut:0.###} voxels over a full loose - there is no jut here " +
                    "for the bow to have resisted");
                return false;
            }
            float releaseDrift = Vector3.Distance(ReleaseAt(0f, ref rig), ReleaseAt(1f, ref rig));
            // The release point may drift at most a tenth of the hand's travel. A 0.5 voxel jut
            // allows 0.05 voxels of drift.
            if (releaseDrift > handJut * 0.1f)
            {
                Console.WriteLine(
                    $"    over a full loose the draw hand juts {handJut:0.###} voxels and drags the arrow's " +
                    $"release point {releaseDrift:0.###} with it - the bow is planted on the live hand, not the steady wrist");
                return false;
            }
            return true;
        }
    }
}
