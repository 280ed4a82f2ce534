/*
 * Runs the ranged-combat and held-weapon self-checks, adds up the integers that each Check call
 * returns, and holds the small helpers those checks share. RunRangedChecks builds three check
 * groups and also calls the local check methods further down, keeping a running total in three
 * stages. Those local checks build a creature with hanging arms, find its weapon grip, and then
 * compare its posed arm, held-item transform or muzzle against the player's shooting pose, the
 * player's blade, or the creature's own fist. Simulate, SwingWithStyle and FirstContact all step
 * at the fixed Step tick, and DrawnArm reuses a single rig kept in a static field. A failing check
 * prints one line of measurements and returns false, and a passing one prints a summary line.
 */
using System;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for ranged combat: the ammunition bag's stacking, the bow and
/// musket designs, shots against enemy boxes, the rule that an enemy never
/// harms its own kin, thrown spears, and the aim poses a player and a
/// creature take, which are compared by driving both over the same ground.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// One simulation tick of 1/60 second, used by Simulate and FirstContact. With it, a 0.9 second
    /// wait in SwingWithStyle comes to about 54 ticks.
    /// </summary>
    private const float Step = 1f / 60f;

    /// <summary>
    /// Created by DrawnArm on its first call and reused by every later call, so all players
    /// measured share one rig.
    /// </summary>
    private static CharacterRig _drawnRig;

    /// <summary>
    /// The right arm as the renderer draws it, turned into world space: its
    /// angle up from hanging straight down and its heading.
    /// </summary>
    private static (float Elevation, float Heading) DrawnArm(Player player)
    {
        // The rig is built only once; later calls skip this and pose the cached rig again for the
        // new player's state.
        if (_drawnRig == null)
        {
            _drawnRig = RigGolden.NewRig();
        }
        var state = CharacterState.Of(player);
        // The renderer's own matrix set for this state and equipment, so the arm measured is the
        // arm that gets drawn.
        var matrices = _drawnRig.Matrices(state, player.Equipment, true, null, null);
        // Sends straight down (-Y) through the right-arm matrix to get the arm's direction in the
        // rig's frame, then turns it about Y by the facing to put it in world space. For the
        // heading, an arm along +X reads 0 and an arm along -Z reads pi/2.
        var arm = Vector3.Normalize(Vector3.TransformNormal(Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, matrices.ArmRight)), Matrix4x4.CreateRotationY(state.Facing)));
        // Elevation is measured from straight down: an arm hanging down gives 0, one held level
        // gives pi/2. The clamp keeps Acos defined when rounding pushes the component just past
        // one.
        return (MathF.Acos(Math.Clamp(-arm.Y, -1f, 1f)), MathF.Atan2(-arm.Z, arm.X));
    }

    /// <summary>
    /// Attacks until a swing of the wanted style starts, giving up after six tries; returns true at
    /// once on a match. The style comes from the player after each attack, not from the caller.
    /// </summary>
    private static bool SwingWithStyle(Player player, IVoxelSource world, SwingStyle style)
    {
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // The && stops early, so the style is read only when an attack actually started.
            if (player.TryAttack() && player.SwingStyle == style)
            {
                return true;
            }
            // Waits out the current swing before the next try: at least 0.9 s, or the swing's
            // duration plus 0.1 s when that is longer. A failed or wrongly styled attack still
            // uses up one of the six tries.
            Simulate(player, world, Vector3.Zero, MathF.Max(0.9f, player.SwingDuration + 0.1f));
        }
        return false;
    }

    /// <summary>
    /// Samples the blade pose at one point of a blow using a default previous pose, a fresh still
    /// body and the current tuning. The result therefore depends only on set, blow and progress.
    /// </summary>
    private static BlowPose BladeAt(SwingSet set, int blow, float progress)
    {
        var previous = default(BlowPose);
        var body = new BodyContext(0f, false, false, null);
        return SwingContact.Sample(set, blow, progress, in previous, 0f, CombatTuning.Current, in body, 0);
    }

    /// <summary>
    /// The first point of the blow's progress at which the blade touches a
    /// target at the given yaw, or -1 if it never does.
    /// </summary>
    private static float FirstContact(SwingSet set, int blow, float targetYaw, Func<float, float> distanceAt, float reach = 5f, float halfWidth = 0.1f)
    {
        var config = CombatTuning.Current;
        var contact = SwingContact.ContactOf(set, blow, config);
        // The first slice starts at the blow's contact window start rather than at zero.
        float previous = contact.From;
        // Moves forward one tick at a time. Each tick tests the slice from the last tick to this
        // one, so a fast blade cannot pass the target between samples without being tested.
        for (float t = Step; t <= 1f; t += Step)
        {
            // WindowSlice trims the tick's interval to the contact window. Ticks outside the
            // window are skipped, but previous still moves forward.
            if (SwingContact.WindowSlice(in contact, previous, t, out float from, out float to))
            {
                var start = BladeAt(set, blow, from);
                var end = BladeAt(set, blow, to);
                // Tests the blade's sweep from the slice start to the slice end against the
                // target's yaw, at the distance the caller gives for this tick.
                if (SwingContact.Touches(in contact, start.Yw, end.Yw, end.A, distanceAt(t), reach, targetYaw, halfWidth, config))
                {
                    // Returns the tick's end, not the exact moment of contact, so the result is
                    // off by up to one Step.
                    return t;
                }
            }
            // Updated on every tick, even one with no slice, so the next slice covers only the
            // newest tick.
            previous = t;
        }
        return -1f;
    }

    /// <summary>
    /// Drives the player for a number of seconds at a constant wish direction, with the jump flag
    /// held as given throughout.
    /// </summary>
    private static void Simulate(Player player, IVoxelSource world, Vector3 wish, float seconds, bool jump = false)
    {
        // The tick count is truncated, so any leftover shorter than one Step is dropped and a
        // duration under one tick runs no update at all.
        for (int i = 0; i < (int)(seconds / Step); i++)
        {
            player.Update(world, Step, wish, jump, false, false, null);
        }
    }

    /// <summary>
    /// Absolute tolerance, inclusive at the bound; with the default, 0.3 and 0.301 count as equal.
    /// </summary>
    private static bool Near(float a, float b, float tolerance = 0.001f)
    {
        return MathF.Abs(a - b) <= tolerance;
    }

    /// <summary>
    /// Runs every ranged and held-weapon check in a fixed order and returns the sum of what Check
    /// returned for each.
    /// </summary>
    public static int RunRangedChecks()
    {
        // Three separate check groups, each one supplying instance methods to the lists below.
        var game = new GameChecks();
        var ranged = new RangedChecks();
        var held = new Checks();
        // First stage: ammunition, bow and musket designs, shots and hits, and enemy shooting.
        int ammoAndBows = 0
            + Check("a stack pours into the bag, splits without re-merging, and counts true", game.ArrowsStack)
            + Check("ammo wears on no body slot, however it is pushed there", game.AmmoCannotBeEquipped)
            + Check("the bow's grid holds the string's ground: three columns behind, three rows past each end", game.BowDesignLeavesRoomForString)
            + Check("every block on a bow raises damage AND durability; a musket splits stock from barrel", game.ForgeMaterialsChangeStats)
            + Check("the built-in ranged designs assemble under the forge's own rules", game.SeedDesignsBecomeItems)
            + Check("a ranged weapon never swings - its trigger is the aim", game.BowDoesNotSwing)
            + Check("an arrow flies from the bag: one round per shot, an arc in the air, a hit that knocks", game.ArrowsFlyAndHit)
            + Check("an enemy shoots the player, never its own kin, and the player never shoots back into itself", game.ArcherShootsPlayer)
            + Check("a shot grazing a slim enemy lands, a wide one still misses, and a wolf's box is untouched", game.GrazingShotsHitPeople)
            + Check("a swung blade gets no aim forgiveness - shooting only", game.SwingArcUsesTrueWidth)
            + Check("an aiming person brings the WEAPON up, not just the arms", game.CarryStylesMatch)
            + Check("an enemy's shot leaves the gun, not the top of its head", ranged.MusketBallLeavesTheBarrel)
            + Check("one enemy person spotting the player brings the whole camp", ranged.ShoutRalliesCompanions)
            + Check("an enemy shoots UPWARD at a player above it, and leads the drop", ranged.ArchersLeadAndMusketsAimStraight)
            + Check("a plain arrow carries FLAT: near level at twenty metres, the arc only after", ranged.ArrowFliesFlat)
            + Check("the musket lives by its ramrod: no shot unloaded, R takes two seconds and a ball, no shove on the hit", ranged.MusketReloadsAndHits)
            + Check("a shot spends a point of the forged weapon's durability, and a spent weapon refuses", ranged.BowWearsOutWithUse);
        // Second stage, continuing from the first total: spears, pistols, item cloning, and aim
        // and swing poses.
        int spearsAndPoses = ammoAndBows
            + Check("the spear replaced the mace: half the canvas, and the old designs still open", ranged.MaceForgesAsWideSpear)
            + Check("a thrown spear leaves the hand, plants itself, and comes back with E", ranged.ThrownSpearCanBeRetrieved)
            + Check("a thrown spear is nobody's until it is pulled back out of the ground", ranged.SpearThrownFromEveryHeldState)
            + Check("dropping a spear is not throwing it - a drop is ordinary ground loot", ranged.DroppedSpearLandsAsDrop)
            + Check("a spear in flight strikes what it passes through and flies on, robbed of its pace", Check_spear_in_flight_strikes_through)
            + Check("a short barrel makes a pistol: the half-zone boundary, the muzzle, and the quicker reload", Check_short_barrel_makes_a_pistol)
            + Check("a faster arrow hits harder and shoves further, in exact proportion", Check_faster_arrow_hits_harder)
            + Check("a cloned item keeps its resolved stats - the portal grants copies, not blanks", Check_cloned_item_keeps_stats)
            + Check("a maxed-velocity arrow taken from the portal flies at full speed", Check_portal_arrow_flies_full_speed)
            + Check("the player and a creature take their aim angles from the SAME place", Check_player_and_creature_share_aim_angles)
            + Check("an armed creature swings with the PLAYER'S OWN blow, weapon and all", Check_armed_creature_swings_player_blow)
            + Check("a creature's swung WEAPON is rolled into the cut and carried across, not waved flat", Check_creature_weapon_rolled_into_cut)
            + Check("eating brings the hand up to the mouth the way the reload brings it down to the muzzle", EatingReachesTheMouth)
            + Check("a shooting creature's arms leave the walk cycle outright, and come back after", AimingArmIgnoresTheWalk)
            + Check("the arm the RENDERER draws holds the aim, and the weapon hangs off that arm", DrawnArmHoldsTheAim)
            + Check("an aiming creature's arms EASE into a special attack and back out, never snapping", AimFadesUnderAClip)
            + Check("a weapon's release point is the shape its own painter paints, stock or forged", ranged.ReleaseMatchesModel);
        // Final stage, added onto the running total: recoil, muzzles, weapons held in a creature's
        // fist, and a creature's use of ranged weapons.
        return spearsAndPoses
            + Check("the recoil bump drags the arms back and eases out of it, sharp then soft", ranged.RecoilKicksArms)
            + Check("a creature's weapon hand rides the arm that holds it, not the trunk", HeldBladeFollowsTheArm)
            + Check("a creature's ball leaves the end of ITS barrel, and a longer barrel puts it further out", ranged.MuzzleReadsDesign)
            + Check("turn a creature round and its muzzle turns with it, and aim up and the muzzle rises", ranged.MuzzleTurnsWithBody)
            + Check("aim up and the WEAPON ITSELF turns, not just the fist carrying it", ranged.WeaponFollowsAim)
            + Check("a creature's arrow leaves the CENTRE of its bow, not its chest", ranged.ArrowLeavesBowMiddle)
            + Check("every weapon the bench can hand a creature is drawn in its fist, tipped toward the ground, and a spear leaves the point", Check_every_bench_weapon_drawn_in_fist)
            + Check("a THROWN SPEAR leaves the middle of the spear the running game drew (the point that spear in the air is drawn about)", SpearThrowSelfTest.TheReleaseIsTheSpawn)
            + Check("a creature's weapon and its shot are folded with the very clip the body is", Check_weapon_and_shot_folded_with_body)
            + Check("a creature shooter fires from the muzzle, and one with no hands never fires at all", Check_creature_shooter_fires_from_muzzle)
            + Check("a big creature's gun stays a gun, never fires from past you, and never through a wall", held.GiantBarrelGuard)
            + Check("an ordinary tall shooter still shoots you at fighting range, and at point-blank its barrel is past you and its fists are not", held.PointBlankCreature)
            + Check("a creature handed a bow, a musket or a spear shoots it - plain arrows, lead balls, its spear - with no end to them, and reloads a musket as the player does", held.HeldRangedWeapons)
            + Check("a creature with a shot lined up for its bow or musket stands its ground and never swings it, while a spear-carrier closes and thrusts", held.RangedStandOff)
            + Check("a creature reloads a musket with the player's own reload - gun stood on end, the other hand patting the muzzle - and lets go of a spear it throws", held.GunHeldAndReloaded)
            + Check("a creature at the aim holds a bow and a gun as the player does - the other hand on the bow's grip or under the barrel, reached for from its own shoulder, the arms turned and the body bent into the shot", held.OffHandReachesWeapon);
    }
    /// <summary>
    /// An aiming creature's weapon arm takes the player's own aim: the swing and the turn the
    /// shooting pose gives the player's rig, for a bow, a musket and a pistol, at every pitch and
    /// recoil, the turn mirrored to the side the creature holds its weapon on.
    /// </summary>
    private static bool Check_player_and_creature_share_aim_angles()
    {
        // The creature whose arm is posed for every aim below; only its weapon grip is used.
        MobBlueprint creature = HangingArmCreature(2f);
        MobGrip grip = MobArms.WeaponGrip(creature).Value;
        // The sign of the weapon side. It flips the player's right-arm yaw so the comparison holds
        // for a creature that carries its weapon on the other side.
        float side = CreatureHold.WeaponSide(in grip);
        int compared = 0;
        // Three weapons, three pitches and two recoils give 18 comparisons when every one matches.
        foreach (var (held, pistol) in new[] { (Archetype.Bow, false), (Archetype.Musket, false), (Archetype.Musket, true) })
        {
            foreach (float pitch in new[] { -0.4f, 0f, 0.5f })
            {
                foreach (float recoil in new[] { 0f, 0.6f })
                {
                    // The player's rig lifts its arm to exactly what the shooting pose gives.
                    ShootingPose.AimArms player = ShootingPose.Aim(held, pistol, pitch, recoil).Value;
                    // A creature's shooting frame for the same weapon, pitch and recoil, with the
                    // pistol flag passed through so the short barrel is posed as well.
                    CreatureHold.ShooterState frame = ShooterFrame(held, true, 0f, pitch, recoil, 0f, 0f, 1f, pistol);
                    CreatureHold.LimbPose arm = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, in frame);
                    // The swing must equal the player's right-arm swing directly, while the yaw is
                    // compared after mirroring by side. Both use Near's 0.001 tolerance.
                    if (!Near(arm.Swing, player.ArmRight) || !Near(arm.Yaw, side * player.ArmYawRight))
                    {
                        Console.WriteLine($"    {held}{(pistol ? " as a pistol" : "")} at pitch {pitch:0.##}, recoil {recoil:0.##}: the creature's arm swings " +
                            $"{arm.Swing:0.###} turned {arm.Yaw:0.###}, the player's {player.ArmRight:0.###} turned {side * player.ArmYawRight:0.###}");
                        return false;
                    }
                    compared++;
                }
            }
        }
        Console.WriteLine($"    {compared} aims: the creature's weapon arm reads the player's own angles");
        return true;
    }

    /// <summary>
    /// An armed creature's blow is the player's blade sampled from the same cue - the sweeps and the
    /// stab at every point of the swing - and the weapon in its fist is drawn on that blow, folded
    /// as a creature's blows are.
    /// </summary>
    private static bool Check_armed_creature_swings_player_blow()
    {
        // Built and measured the same way as in the aim check, so both checks pose the same arm.
        MobBlueprint creature = HangingArmCreature(2f);
        CreatureHold.Metrics body = CreatureHold.MeasureBody(creature);
        MobGrip grip = MobArms.WeaponGrip(creature).Value;
        // Standing still: the creature samples its blow on a body of no stride.
        var still = new BodyContext(0f, false, false, 0f);
        int compared = 0;
        // Both sweeps and the stab, sampled at progress 0.1, 0.3, 0.5, 0.7 and 0.9: fifteen points
        // when all of them pass.
        foreach (SwingStyle style in new[] { SwingStyle.SweepLeft, SwingStyle.SweepRight, SwingStyle.Stab })
        {
            // One cue drives both sides: the player's blade is built from it here, and it is
            // handed to the creature's frame below.
            SwingCue cue = SwingContact.LegacyCue(Archetype.Sword, SheathSlot.None, style);
            var blade = new EntityManager.PlayerBlade(cue, still, CombatTuning.Current);
            for (float progress = 0.1f; progress < 1f; progress += 0.2f)
            {
                // The player's reference pose. All four angles of the creature's blow must match
                // it within 0.001.
                BlowPose player = blade.At(progress);
                // A resting sword frame switched into a swing at this progress and style, carrying
                // the same cue as the player's blade.
                CreatureHold.ShooterState frame = ShooterFrame(Archetype.Sword, false)
                    with { Swinging = true, SwingProgress = progress, SwingStyle = style, Cue = cue };
                // Held in both hands the blow is taken as it is, unfolded.
                if (CreatureHold.FightingOf(in frame, 0f, false) is not { } swung
                    || !Near(swung.A, player.A) || !Near(swung.Yw, player.Yw) || !Near(swung.Pitch, player.Pitch) || !Near(swung.Roll, player.Roll))
                {
                    Console.WriteLine($"    {style} at {progress:0.0}: the creature's blow is not the player's blade");
                    return false;
                }
                // The sword as drawn in the creature's fist for this blow, held in the two-hand
                // sword style.
                Matrix4x4 held = CreatureHold.HeldItemTransform(in grip, in frame, in body, CharacterRig.HeldStyle.TwoHandSword,
                    RangedHold.ModelHeightVoxels, 1f, Vector3.Zero, 1f);
                // The model's Y axis runs along the blade, so this is the direction the drawn
                // weapon points.
                Vector3 drawn = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, held));
                // The player's blow folded the way a creature's blows are and carried into world
                // space, so the same axis can be compared.
                Vector3 wanted = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, SwingContact.BladeWorld(SwingContact.Folded(in player))));
                // Both directions are unit vectors, so a distance of 0.001 allows only about a
                // thousandth of a radian between them.
                if (Vector3.Distance(drawn, wanted) > 0.001f)
                {
                    Console.WriteLine($"    {style} at {progress:0.0}: the weapon in the creature's fist points {drawn}, the player's blade {wanted}");
                    return false;
                }
                compared++;
            }
        }
        Console.WriteLine($"    {compared} points of three blows: the creature's blow and its weapon are the player's blade");
        return true;
    }

    /// <summary>
    /// A creature's sword as it is drawn in its fist rolls its flat into each cut - the two sweeps
    /// hold it half a radian apart at mid-swing - and a sweep carries it across the body.
    /// </summary>
    private static bool Check_creature_weapon_rolled_into_cut()
    {
        MobBlueprint creature = HangingArmCreature(2f);
        CreatureHold.Metrics body = CreatureHold.MeasureBody(creature);
        MobGrip grip = MobArms.WeaponGrip(creature).Value;
        ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
        CharacterRig.HeldStyle carry = SceneRenderer.CarryStyleFor(sword, false, false);
        // Where the sword model sits for one style at one point of the swing, using the sword's
        // own carry style and scales.
        Matrix4x4 Held(SwingStyle style, float progress)
        {
            SwingCue cue = SwingContact.LegacyCue(Archetype.Sword, SheathSlot.None, style);
            CreatureHold.ShooterState frame = ShooterFrame(Archetype.Sword, false)
                with { Swinging = true, SwingProgress = progress, SwingStyle = style, Cue = cue };
            return CreatureHold.HeldItemTransform(in grip, in frame, in body, carry, RangedHold.ModelHeightVoxels,
                RangedHold.ItemScaleFor(sword), Vector3.Zero, RangedHold.ModelUnitScaleOf(sword));
        }
        // The flat faces along the model's X; its length runs up its Y.
        Vector3 Flat(Matrix4x4 held) => Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, held));
        Vector3 Along(Matrix4x4 held) => Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, held));

        // The angle between the flat's direction in the left sweep and in the right sweep at
        // mid-swing. The clamp keeps Acos defined when rounding pushes the dot product just past
        // one.
        float rolled = MathF.Acos(Math.Clamp(Vector3.Dot(Flat(Held(SwingStyle.SweepLeft, 0.5f)), Flat(Held(SwingStyle.SweepRight, 0.5f))), -1f, 1f));
        // Half a radian is about 29 degrees; a smaller gap counts as the sword being waved flat.
        if (rolled < 0.5f)
        {
            Console.WriteLine($"    at mid-swing the two sweeps hold the drawn sword's flat only {rolled:0.###} rad apart - waved flat, not rolled into the cut");
            return false;
        }
        SwingSet set = SwingSets.Of(Archetype.Sword, SheathSlot.None);
        // The blow index of the left sweep, used to look up that blow's own key times.
        int blow = SwingContact.LegacyCue(Archetype.Sword, SheathSlot.None, SwingStyle.SweepLeft).Blow;
        // The start and end of the blade's window for that blow; the middle key time is not
        // needed.
        var (from, _, to) = SwingContact.KeyTimes(set, blow, BlowGroup.Blade, CombatTuning.Current);
        // How far the sword's length swings along Z between the start and end of the window. For
        // unit vectors this ranges from 0 to 2.
        float across = MathF.Abs(Along(Held(SwingStyle.SweepLeft, from)).Z - Along(Held(SwingStyle.SweepLeft, to)).Z);
        if (across < 0.5f)
        {
            Console.WriteLine($"    over the blade's window of a sweep the drawn sword moved {across:0.###} across the body - the arm swept and the weapon did not");
            return false;
        }
        Console.WriteLine($"    the drawn sword's flat turns {rolled:0.##} rad between the sweeps, and a sweep carries it {across:0.##} across");
        return true;
    }

    /// <summary>
    /// Every weapon the mob bench can give a creature to shoot with - a bow, a musket, a spear - is
    /// drawn with its grip in the creature's fist, carried at rest tipped toward the ground, and a
    /// spear's throw leaves from its point, out past the fist.
    /// </summary>
    private static bool Check_every_bench_weapon_drawn_in_fist()
    {
        MobBlueprint creature = HangingArmCreature(2f);
        CreatureHold.Metrics body = CreatureHold.MeasureBody(creature);
        MobGrip grip = MobArms.WeaponGrip(creature).Value;
        // Every weapon here must pass the grip, tilt and, for the spear, release tests; the first
        // failure ends the check.
        foreach (Archetype kind in new[] { Archetype.Bow, Archetype.Musket, Archetype.Spear })
        {
            ItemDefinition weapon = ItemDefinition.NewWeapon(kind);
            CharacterRig.HeldStyle carry = SceneRenderer.CarryStyleFor(weapon, false, false);
            // The weapon carried at rest, with no aim and no swing.
            CreatureHold.ShooterState rest = ShooterFrame(kind, false);
            float itemScale = RangedHold.ItemScaleFor(weapon);
            float unitScale = RangedHold.ModelUnitScaleOf(weapon);
            Matrix4x4 held = CreatureHold.HeldItemTransform(in grip, in rest, in body, carry, RangedHold.ModelHeightVoxels,
                itemScale, Vector3.Zero, unitScale);
            // The grip sits the handle's length up the model; that point must land in the fist.
            float handle = CharacterRig.GripOffset(carry, RangedHold.ModelHeightVoxels, itemScale);
            // The handle offset is divided by both scales to put it in the model's own units
            // before held carries it into the world. The result should be the point the fist
            // closes on.
            Vector3 gripped = Vector3.Transform(new Vector3(0f, handle / (unitScale * itemScale), 0f), held);
            Vector3 fist = CreatureHold.WeaponHand(in grip, in rest, in body);
            // The gripped point and the fist, worked out separately, must agree to within 0.01
            // voxels.
            if (Vector3.Distance(gripped, fist) > 0.01f)
            {
                Console.WriteLine($"    the {kind} is held {Vector3.Distance(gripped, fist):0.###} voxels from the creature's fist");
                return false;
            }
            // The weapon's length direction in the world at rest.
            Vector3 along = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, held));
            // A weapon held exactly level (Y of zero) fails as well; it has to point below the
            // horizontal.
            if (along.Y >= 0f)
            {
                Console.WriteLine($"    at rest the {kind} points {along.Y:0.##} upward, not tipped toward the ground");
                return false;
            }
            if (kind == Archetype.Spear)
            {
                // The spear's world release point, built from its own release length along the
                // model.
                Vector3 leaves = CreatureHold.MuzzleWorld(in grip, in rest, in body, carry, RangedHold.ReleaseUnits(weapon),
                    RangedHold.ModelHeightVoxels, itemScale, Vector3.Zero, unitScale, Vector3.Zero);
                // A positive projection onto the weapon's direction puts the release ahead of the
                // fist, toward the point; zero or negative puts it beside or behind the hand.
                if (Vector3.Dot(leaves - fist, along) <= 0f)
                {
                    Console.WriteLine("    the spear's throw leaves from behind the fist, not from its point");
                    return false;
                }
            }
        }
        Console.WriteLine("    a bow, a musket and a spear each drawn in the fist, tipped toward the ground, the spear thrown from its point");
        return true;
    }

    /// <summary>
    /// A clip folded over an aiming creature's arms carries its weapon and its shot with them: at
    /// every weight the gun's grip is in the clipped arm's hand and the ball leaves the gun as it is
    /// drawn, and the clip really moves both.
    /// </summary>
    private static bool Check_weapon_and_shot_folded_with_body()
    {
        MobBlueprint creature = HangingArmCreature(2f);
        CreatureHold.Metrics body = CreatureHold.MeasureBody(creature);
        MobGrip grip = MobArms.WeaponGrip(creature).Value;
        ItemDefinition musket = ItemDefinition.NewWeapon(Archetype.Musket);
        // The musket's carry style worked out with the aim flag on, to match the aiming frames
        // below.
        CharacterRig.HeldStyle carry = SceneRenderer.CarryStyleFor(musket, true, false);
        float itemScale = RangedHold.ItemScaleFor(musket);
        float unitScale = RangedHold.ModelUnitScaleOf(musket);
        // The handle offset depends only on the carry style and scales, so it is worked out once
        // for every clip weight.
        float handle = CharacterRig.GripOffset(carry, RangedHold.ModelHeightVoxels, itemScale);
        Vector3 firstHand = Vector3.Zero;
        Vector3 firstShot = Vector3.Zero;
        float handMoved = 0f;
        float shotMoved = 0f;
        // Five clip weights: 0, 0.25, 0.5, 0.75 and 1.
        for (int step = 0; step <= 4; step++)
        {
            // An aiming musket frame with an arm clip that replaces the aim, faded in by the
            // weight of this step.
            CreatureHold.ShooterState frame = ShooterFrame(Archetype.Musket, true, 0.8f)
                with { Clip = ArmClip(0.9f), ClipWeight = step / 4f, ClipReplaces = true };
            float scale = body.Scale * frame.VisualScale;
            // The hand comes straight from the arm's limb matrix, apart from the held transform,
            // so agreement below shows both follow the clip.
            Vector3 hand = Vector3.Transform(CreatureHold.HandOf(in grip),
                CreatureHold.LimbMatrixFor(CreatureHold.JointOf(in grip), MobPartKind.Arm, grip.ArmOrder, grip, in frame, in body, scale));
            Matrix4x4 held = CreatureHold.HeldItemTransform(in grip, in frame, in body, carry, RangedHold.ModelHeightVoxels,
                itemScale, Vector3.Zero, unitScale);
            Vector3 gripped = Vector3.Transform(new Vector3(0f, handle / (unitScale * itemScale), 0f), held);
            if (Vector3.Distance(gripped, hand) > 0.01f)
            {
                Console.WriteLine($"    under the clip at {step / 4f:0.##} the gun is held {Vector3.Distance(gripped, hand):0.###} voxels from the hand the arm is drawn with");
                return false;
            }
            // The musket's release length along the model's Y, used both to place the shot and to
            // find the drawn barrel point.
            float release = RangedHold.ReleaseUnits(musket);
            Vector3 shot = CreatureHold.MuzzleWorld(in grip, in frame, in body, carry, release, RangedHold.ModelHeightVoxels,
                itemScale, Vector3.Zero, unitScale, Vector3.Zero);
            Vector3 barrel = Vector3.Transform(new Vector3(0f, release, 0f), held);
            // The shot the muzzle code reports must leave from the barrel of the gun as it is
            // drawn, to within 0.01 voxels.
            if (Vector3.Distance(shot, barrel) > 0.01f)
            {
                Console.WriteLine($"    under the clip at {step / 4f:0.##} the ball leaves {Vector3.Distance(shot, barrel):0.###} voxels from the barrel as drawn");
                return false;
            }
            // Weight zero, with the aim alone, is the baseline that the clip's movement is
            // measured from.
            if (step == 0)
            {
                firstHand = hand;
                firstShot = shot;
            }
            // Measured against the baseline again on every step, so after the loop these hold the
            // full clip's displacement.
            handMoved = Vector3.Distance(hand, firstHand);
            shotMoved = Vector3.Distance(shot, firstShot);
        }
        // A clip that moved nothing would prove nothing.
        if (handMoved < 0.1f || shotMoved < 0.1f)
        {
            // Prints both distances so that a clip which moved only one of the two can be seen.
            Console.WriteLine($"    the clip moved the hand {handMoved:0.###} and the shot {shotMoved:0.###} voxels - nothing was folded");
            return false;
        }
        Console.WriteLine($"    the clip carried the gun's hand {handMoved:0.##} and its shot {shotMoved:0.##} voxels, the two together at every weight");
        return true;
    }
}
