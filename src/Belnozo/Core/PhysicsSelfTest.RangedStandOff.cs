/*
 * Self-checks for how ranged creatures aim, fire, reload and hold their ground, each returning
 * true on a pass and printing indented reasons on a failure. GiantBarrelGuard first measures how
 * barrel reach grows with creature height. It then uses GiantShotFixture to stand the player so
 * the muzzle lands just past or just short of them, and probes EntityManager.ShotLineClear with
 * chosen solid voxels. The other checks drive mobs tick by tick at 60 Hz against a player healed
 * every tick, and count projectiles, reloads, recoil and the distance closed. HeldRangedFixture
 * and StandOffState collect report lines and a pass flag that stays false after any failure, and
 * the check prints them at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Returns at the first broken rule. The pure reach figures are checked before any world is
        /// built. The live shots then rely on fixture state being set in order: Shoot records the
        /// height, aim is set before ShootPast, and inside and outside are set before BlockInside
        /// and BlockOutside are used.
        /// </summary>
        internal bool GiantBarrelGuard()
        {
            var fixture = new GiantShotFixture();
            // A person-sized creature must draw its weapon at the player's scale, within 0.001 of
            // 1.
            if (MathF.Abs(PhysicsSelfTest.PersonWeaponScale() - 1f) > 0.001f)
            {
                Console.WriteLine($"    a person-sized creature's weapon is drawn at {PhysicsSelfTest.PersonWeaponScale():0.###}, not the player's own size");
                return false;
            }
            // Reach is sampled at 1.8, 3 and 30 metres so the checks can test growth, a cap and
            // the shape of the curve between them.
            float one = PhysicsSelfTest.BarrelReach(1.8f);
            float three = PhysicsSelfTest.BarrelReach(3f);
            float giant = PhysicsSelfTest.BarrelReach(30f);
            if (one < 0.5f)
            {
                Console.WriteLine($"    a person-sized creature's barrel stands {one:0.###} voxels out of its fist - " +
                    "there is no drawn gun here to measure");
                return false;
            }
            // Reach must rise strictly with height. Equal values at 3 and 30 metres count as
            // having stopped growing.
            if (three <= one || giant <= three)
            {
                Console.WriteLine($"    a barrel stands {one:0.##} voxels out of a person's fist, {three:0.##} out of a " +
                    $"three-metre one and {giant:0.##} out of a thirty-metre one - it has stopped growing");
                return false;
            }
            // A 30-metre creature may reach at most 3.05 times a 1.8-metre one, even though it is
            // more than sixteen times as tall.
            if (giant > one * 3.05f)
            {
                Console.WriteLine($"    a thirty-metre creature's barrel stands {giant / one:0.#} times as far out of " +
                    "its fist as a person's - the promise is about three times, and past that it reads as a lance");
                return false;
            }
            // Reach that grew in step with height would give 3 / 1.8 ≈ 1.67. The accepted band of
            // 1.15 to 1.4 requires growth well below linear.
            float tall = three / one;
            if (tall < 1.15f || tall > 1.4f)
            {
                Console.WriteLine($"    a three-metre ogre's barrel stands {tall:0.###} times a person's out of its fist - " +
                    "an ogre's gun reads between 1.15 and 1.4 times a person's, not the 1.67 of its own height");
                return false;
            }
            // The world and library are only needed for the live shots below, which is why they
            // are built after the arithmetic checks.
            fixture.world = new VoxelWorld(null, 41);
            fixture.items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_giant_shot_" + Guid.NewGuid()), true);
            // A 24-metre musket creature with the player only 3 away, so its barrel should reach
            // past them. Shoot stores the height so ShootPast can reuse it.
            CreatureShot near = fixture.Shoot(24f, 3f, PhysicsSelfTest.GroundY);
            // A zero muzzle means the shot path never sampled the barrel, so none of the later
            // results could say anything about the guard.
            if (near.Muzzle == Vector3.Zero)
            {
                Console.WriteLine("    the fixture never got the renderer asked where the giant's barrel was");
                return false;
            }
            // The muzzle is projected onto the eye-to-target line. The setup only counts if that
            // projection is at least the line's length, meaning the barrel ends level with or
            // beyond the player.
            var line = near.Target - near.Eye;
            float dot = Vector3.Dot(near.Muzzle - near.Eye, Vector3.Normalize(line));
            if (dot < line.Length())
            {
                Console.WriteLine($"    the fixture's barrel stops {dot:0.##} along a {line.Length():0.##} line - " +
                    "it never reached past the target, so there is nothing to refuse");
                return false;
            }
            // Any ball here means the creature fired with its barrel beyond the player. The
            // message reports how far along the line the ball spawned.
            var ball = near.Ball;
            if (ball.HasValue)
            {
                Vector3 projectile = ball.GetValueOrDefault();
                float spawnedAt = Vector3.Dot(projectile - near.Eye, Vector3.Normalize(line));
                Console.WriteLine($"    a giant with its muzzle {dot:0.##} out shot anyway, and the ball started {spawnedAt:0.##} " +
                    $"along a {line.Length():0.##} line to the player - behind them");
                return false;
            }
            // Muzzle distance along the line, which ShootPast divides by a fraction to choose the
            // stand-off. For example, aim 6 and fraction 1.05 put the player about 5.71 away, so
            // the barrel reaches 1.05 of the way.
            fixture.aim = Vector3.Dot(near.Muzzle - near.Eye, Vector3.Normalize(line));
            // Just past the player.
            var nearMiss = fixture.ShootPast(1.05f);
            // Stand-off is set from the along-line muzzle distance, so the measured share drifts
            // from 1.05. The 1.01 to 1.12 window accepts that drift but rejects a share that is no
            // longer just past.
            float pastOvershoot = nearMiss.Overshoot;
            if (pastOvershoot < 1.01f || pastOvershoot > 1.12f)
            {
                Console.WriteLine($"    the just-past fixture put the barrel {pastOvershoot:0.###} of the way to the player - it was aimed at " +
                    "a hair past, and this is not a near miss any more");
                return false;
            }
            if (nearMiss.Ball.HasValue)
            {
                Console.WriteLine($"    a creature whose barrel stood {pastOvershoot:0.###} of the way to the player - just past them - " +
                    "took the shot anyway, and the ball spawned behind them");
                return false;
            }
            // Just short of the player.
            var nearShort = fixture.ShootPast(0.95f);
            // With fraction 0.95 the barrel stops short, the ordinary case. The shot must be
            // loosed, and the measured share must fall between 0.88 and 0.99.
            float shortOvershoot = nearShort.Overshoot;
            if (shortOvershoot < 0.88f || shortOvershoot > 0.99f)
            {
                Console.WriteLine($"    the just-short fixture put the barrel {shortOvershoot:0.###} of the way to the player - it was aimed " +
                    "at a hair short, and this is not a near miss any more");
                return false;
            }
            if (!nearShort.Ball.HasValue)
            {
                Console.WriteLine($"    a creature whose barrel stopped {shortOvershoot:0.###} of the way to the player - just short of them, " +
                    "which is the ordinary case - refused to fire");
                return false;
            }
            // With the player 40 off, the giant must fire, and its ball's projection on the line
            // must stop short of the player.
            CreatureShot far = fixture.Shoot(24f, 40f, PhysicsSelfTest.GroundY);
            Vector3 farBall;
            if (far.Ball.HasValue)
            {
                farBall = far.Ball.GetValueOrDefault();
            }
            else
            {
                Console.WriteLine("    a giant standing well off never fired at all - the guard is refusing every shot");
                return false;
            }
            var farLine = far.Target - far.Eye;
            if (Vector3.Dot(farBall - far.Eye, Vector3.Normalize(farLine)) >= farLine.Length())
            {
                Console.WriteLine("    a giant standing well off still spawned its ball past the player");
                return false;
            }
            // inside sits 55% of the way from the eye to the muzzle, on the barrel's arm. outside
            // is halfway from the muzzle to the player, in open line of fire.
            fixture.inside = far.Eye + (far.Muzzle - far.Eye) * 0.55f;
            fixture.outside = far.Muzzle + (far.Target - far.Muzzle) * 0.5f;
            // The counter-case: nothing in the way.
            bool Clear(int vX, int y, int vZ) => false;
            if (!EntityManager.ShotLineClear(far.Eye, far.Muzzle, far.Target,
                    Clear))
            {
                Console.WriteLine("    an empty line between a giant and its target was called blocked");
                return false;
            }
            // A block standing on the barrel's arm, not in front of the
            // player.
            if (EntityManager.ShotLineClear(far.Eye, far.Muzzle, far.Target, fixture.BlockInside))
            {
                // This failure is reached when a block on the eye-to-muzzle segment is ignored.
                // The line must be checked from the body outward as well as from the muzzle.
                Console.WriteLine($"    a block standing between the giant's body and its own barrel - {Vector3.Distance(far.Eye, fixture.inside):0.#} " +
                    $"voxels out along a {Vector3.Distance(far.Eye, far.Muzzle):0.#} voxel arm - did not stop the shot; " +
                    "the line is only being tasted from the muzzle out");
                return false;
            }
            // A block between the muzzle and the player must also stop the shot.
            if (EntityManager.ShotLineClear(far.Eye, far.Muzzle, far.Target, fixture.BlockOutside))
            {
                Console.WriteLine("    a block standing between the barrel and the player did not stop the shot");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Three parts. A 3-metre musket creature at stand-off 10 must fire with its barrel at most
        /// 0.7 of the way. At stand-off 2 it must stay silent, and the check proves the barrel
        /// guard is the reason. Finally, a creature one voxel away must land a melee blow.
        /// </summary>
        internal bool PointBlankCreature()
        {
            var world = new VoxelWorld(null, 43);
            string dirA = Path.Combine(Path.GetTempPath(), "belnozo_pointblank_" + Guid.NewGuid());
            var items = new ItemDatabase(dirA, true);
            // The trailing 20 is the tick count given to ShootAtEyeLevel, the same count used for
            // the point-blank shot.
            var normal = PhysicsSelfTest.ShootAtEyeLevel(world, items, 3f, 10f, 20);
            if (!normal.Ball.HasValue)
            {
                Console.WriteLine($"    a three-metre musket creature at five metres, its barrel only {normal.Overshoot:0.###} of the " +
                    "way to the player, refused to fire - the barrel guard has reached ordinary fighting range");
                return false;
            }
            if (normal.Overshoot > 0.7f)
            {
                Console.WriteLine($"    a three-metre creature's barrel already stands {normal.Overshoot:0.###} of the way to a player " +
                    "at five metres - an ordinary creature is drawn far too much gun");
                return false;
            }
            var point = PhysicsSelfTest.ShootAtEyeLevel(world, items, 3f, 2f, 20);
            if (point.Ball.HasValue)
            {
                Console.WriteLine("    a creature the player is standing on top of shot them at point-blank range rather than swinging");
                return false;
            }
            // Being in Windup, Attack or Cooldown shows the ranged drive ran. Without this, a
            // silent creature could simply never have reached the guard.
            var pointState = point.State;
            if (pointState != MobState.Windup && pointState != MobState.Attack
                && pointState != MobState.Cooldown)
            {
                Console.WriteLine($"    the point-blank creature sat in {point.State}, which DriveRanged skips outright - this " +
                    "fixture never reached the guard at all, so its silence says nothing about the barrel");
                return false;
            }
            if (point.Muzzle == Vector3.Zero)
            {
                Console.WriteLine("    the point-blank creature's drive never asked where its barrel was - it gave up " +
                    "somewhere above the guard, so this silence is not the barrel's doing at all");
                return false;
            }
            // Written as !(x > 1) so that a NaN overshoot also fails rather than passing.
            if (!(point.Overshoot > 1f))
            {
                Console.WriteLine($"    at a metre the barrel stands {point.Overshoot:0.###} of the way to the player - not past " +
                    "them, so the guard is not what silenced this shot and something else is refusing it");
                return false;
            }
            // And the creature that bit instead of firing.
            var ground = new FloorAt(64);
            var player = new Player { Position = new Vector3(0f, 65f, 0f) };

            var adjacent = new Mob(MobKind.FromBlueprint(PhysicsSelfTest.HangingArmCreature(3f), null),
                player.Position + new Vector3(1f, 0f, 0f), 1, new Random(21), null);
            EntityManager.SetStateForChecks(adjacent, MobState.Chase);
            bool landed = false;
            // Up to 600 ticks, ten seconds at 60 Hz. The loop stops at the first tick whose Update
            // returns true, which this check reads as a landed blow.
            for (int tick = 0; tick < 600 && !landed; tick++)
                landed = adjacent.Update(ground, 1f / 60f, player, true);
            if (!landed)
            {
                Console.WriteLine($"    a three-metre creature standing a voxel from the player never landed a blow in ten seconds " +
                    $"- it finished in {adjacent.State}, so at point-blank it neither shoots nor swings");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves four weapons and two tuned ammo items into a temporary library, then runs a
        /// creature card holding each weapon. Every expectation is recorded as a line rather than
        /// returning early. The finally block removes the library directory and swallows any error
        /// doing so.
        /// </summary>
        internal bool HeldRangedWeapons()
        {
            string dirB = Path.Combine(Path.GetTempPath(), "belnozo_held_ranged_" + Guid.NewGuid().ToString("N"));
            try
            {
                var h = new HeldRangedFixture();
                h.world = new VoxelWorld(null, 91);
                h.items = new ItemDatabase(dirB, true);
                h.Register(ItemDefinition.NewWeapon(Archetype.Bow), "probe_bow");
                h.Register(ItemDefinition.NewWeapon(Archetype.Musket), "probe_musket");
                h.Register(ItemDefinition.NewWeapon(Archetype.Spear), "probe_spear");
                h.Register(ItemDefinition.NewWeapon(Archetype.Sword), "probe_sword");
                var arrow = ItemDefinition.NewAmmo(AmmoKind.Arrow);
                // The arrow's velocity and the ball's damage are set here so the checks below can
                // tell whether the card's shots actually use them.
                arrow.SetStat(StatKind.Velocity, 45f);
                h.Register(arrow, "arrow");
                var leadBall = ItemDefinition.NewAmmo(AmmoKind.Bullet);
                leadBall.SetStat(StatKind.Damage, 9f);
                h.Register(leadBall, "lead_ball");
                // Load runs after every Register call and before any card is run.
                h.items.Load();
                h.lines = new List<string>();
                h.ok = true;
                // Bow card: at least 10 shots, all arrows. The first shot's recorded speed must
                // lie within 2% of 72 metres in voxels, and its damage must equal the owner's
                // damage × 1.5. At least one shot must leave after 11 seconds, and the main hand
                // must hold probe_bow.
                var (bow, bowOwner, _, bowTotal) = h.RunCard("probe_bow", "");
                float maximumVoxels = WorldScale.ToVoxels(72f);
                float range = bow.Count > 0 ? bow[0].Item3 : 0f;
                float damage = bow.Count > 0 ? bow[0].Item1.Damage : 0f;
                h.Check("a card's bow: " +
                    $"{bow.Count} shots, all arrows {bow.All(static s => s.Item1.Kind == ProjectileKind.Arrow)}, " +
                    $"flying {range:0.#} of {maximumVoxels:0.#}, hitting {damage:0.##} of {bowOwner.Damage * 1.5f:0.##}",
                    bow.Count >= 10 &&
                    bow.All(static s => s.Item1.Kind == ProjectileKind.Arrow) &&
                    MathF.Abs(range - maximumVoxels) < maximumVoxels * 0.02f &&
                    MathF.Abs(damage - bowOwner.Damage * 1.5f) < 0.01f &&
                    bow.Max(static s => s.Item2) > 11f &&
                    bowOwner.Outfit?.MainHand?.Id == "probe_bow");
                // The summed recoil from both arms, six ticks after the first shot, must match
                // 0.45 within 0.03.
                h.Check($"the bow's kick a tenth of a second on: {bowTotal:0.###}, " +
                    $"the player's {0.45f:0.###}", MathF.Abs(bowTotal - 0.45f) < 0.03f);
                // The archer must be drawn turned by 0.1745 rad, about ten degrees, within 0.005.
                // The frame SceneRenderer builds must use VisualFacing rather than Facing.
                float facingError = bowOwner.VisualFacing - bowOwner.Facing;
                var overlay = default(CreatureOverlay);
                var renderedForOverlay = SceneRenderer.CreatureFrameOf(bowOwner, in overlay, 0f, null);
                float facing = renderedForOverlay.State.Facing;
                h.Check($"the archer drawn {facingError:0.####} rad off its facing, " +
                    $"the player's {0.1745f:0.####}; its frame at " +
                    $"{facing - bowOwner.Facing:0.####}",
                    MathF.Abs(facingError - 0.1745f) < 0.005f
                    && MathF.Abs(facing - bowOwner.VisualFacing) < 0.0001f);
                var (musket, musketOwner, reloadTimes, _) = h.RunCard("probe_musket", "");
                // Gaps between consecutive shot times. For shots at 1.0, 3.1 and 5.2 this gives
                // 2.1 and 2.1.
                var bulletTimes = musket.Zip(musket.Skip(1), static (a, b) => b.Item2 - a.Item2).ToList();
                float ballDamage = musket.Count > 0 ? musket[0].Item1.Damage : 0f;
                // The lead ball's 9 damage adds to the owner's damage, where the bow multiplied
                // it.
                h.Check("a card's musket: " +
                    $"{musket.Count} shots, all balls {musket.All(static s => s.Item1.Kind == ProjectileKind.Bullet)}, " +
                    $"hitting {ballDamage:0.##} of {musketOwner.Damage + 9f:0.##}",
                    musket.Count >= 4 && musket.All(static s => s.Item1.Kind == ProjectileKind.Bullet)
                    && MathF.Abs(ballDamage - (musketOwner.Damage + 9f)) < 0.01f);
                h.Check($"FLOOR a musket is not drawn turned: {musketOwner.VisualFacing - musketOwner.Facing:0.####} rad",
                    MathF.Abs(musketOwner.VisualFacing - musketOwner.Facing) < 0.0001f);
                // Needs at least three reloads, each within 0.05 s of 2 s, and no two musket shots
                // closer together than 2 s.
                h.Check($"reloads: {reloadTimes.Count}, each " +
                    $"{(reloadTimes.Count > 0 ? reloadTimes.Average(static r => r.Item2 - r.Item1) : 0f):0.00} " +
                    $"s of the player's {2f}, shots at least " +
                    $"{(bulletTimes.Count > 0 ? bulletTimes.Min() : 0f):0.00} s apart",
                    reloadTimes.Count >= 3
                    && reloadTimes.All(static r => MathF.Abs(r.Item2 - r.Item1 - 2f) < 0.05f)
                    && bulletTimes.Count > 0 && bulletTimes.Min() >= 2f);
                var (spear, thrower, _, _) = h.RunCard("probe_spear", "");
                // SpearInHand compares against thrower, so it must be assigned before the All call
                // below.
                h.thrower = thrower;
                bool straight = spear.All(h.SpearInHand);
                h.Check($"a card's spear: {spear.Count} throws, all spears " +
                    $"{spear.All(static s => s.Item1.Kind == ProjectileKind.Spear)}, the spear in its hand {straight}",
                    spear.Count >= 10 && spear.All(static s => s.Item1.Kind == ProjectileKind.Spear) && straight);
                // A card declaring it shoots a bow while holding a sword must loose nothing.
                var sword = h.RunCard("probe_sword", "bow").Item1;
                h.Check($"a SHOOTS-bow design holding a sword: {sword.Count} shots", sword.Count == 0);
                // The forge dials must appear for a held bow or a stock musket, and not for a
                // sword under a declared bow or for an empty card.
                bool holdingBow = h.OffersShooting("probe_bow", ""), swordUnderBow = h.OffersShooting("probe_sword", "bow"),
                    stockMusket = h.OffersShooting("", "musket"), nothing = h.OffersShooting("", "");
                h.Check($"the forge's shooting dials: holding a bow {holdingBow}, a sword under SHOOTS bow {swordUnderBow}, " +
                    $"a stock musket {stockMusket}, nothing {nothing}",
                    holdingBow && !swordUnderBow && stockMusket && !nothing);
                foreach (var line in h.lines) Console.WriteLine("    " + line);
                return h.ok;
            }
            finally
            {
                // An empty catch keeps a failed cleanup from hiding the check's own result.
                try { Directory.Delete(dirB, true); } catch { }
            }
        }

        /// <summary>
        /// Uses CloseIn to test whether each archetype holds its ground or closes and attacks,
        /// depending on whether a shot is lined up and whether it is mid-reload. A live bow archer
        /// then shows that a lined-up shooter keeps firing without advancing. Once stunned as a
        /// boss, it must neither fire nor aim.
        /// </summary>
        internal bool RangedStandOff()
        {
            var c = new StandOffState();
            c.ground = new FloorAt(64);
            c.lines = new List<string>();
            c.ok = true;

            // Bow and musket with a shot lined up must close less than one voxel and never swing.
            foreach (var archetype in new[] { Archetype.Bow, Archetype.Musket })
            {
                var (closedIn, swung) = PhysicsSelfTest.CloseIn(archetype, true, false, ref c);
                PhysicsSelfTest.Report($"{archetype} with a shot lined up: closed {closedIn:0.#} voxels, {(swung ? "SWUNG" : "never swung")}",
                    closedIn < 1f && !swung, ref c);
            }
            // With no shot, a bow must close more than five voxels.
            float open = PhysicsSelfTest.CloseIn(Archetype.Bow, false, false, ref c).Item1;
            PhysicsSelfTest.Report($"FLOOR a bow with no shot: closed {open:0.#} voxels", open > 5f, ref c);
            // Only the swing flag matters here: a musket mid-reload with no shot must not swing
            // even when in reach.
            bool reloading = PhysicsSelfTest.CloseIn(Archetype.Musket, false, true, ref c).Item2;
            PhysicsSelfTest.Report("a musket mid-reload with no shot, in reach: " + (reloading ? "SWUNG" : "never swung"), !reloading, ref c);
            // Spear and sword close more than five voxels and attack whether or not a shot is
            // lined up.
            var (spearClosed, thrust) = PhysicsSelfTest.CloseIn(Archetype.Spear, true, false, ref c);
            PhysicsSelfTest.Report($"a spear, lined up or not: closed {spearClosed:0.#} voxels, {(thrust ? "thrust" : "NEVER THRUST")}",
                spearClosed > 5f && thrust, ref c);
            var (swordClosed, swordSwung) = PhysicsSelfTest.CloseIn(Archetype.Sword, true, false, ref c);
            PhysicsSelfTest.Report($"FLOOR a sword: closed {swordClosed:0.#} voxels, {(swordSwung ? "swung" : "NEVER SWUNG")}",
                swordClosed > 5f && swordSwung, ref c);
            const float shooterGround = 612f;
            var shooterWorld = new VoxelWorld(null, 93);
            string shooterDir = Path.Combine(Path.GetTempPath(), "belnozo_stand_" + Guid.NewGuid().ToString("N"));
            var shooterItems = new ItemDatabase(shooterDir, true);
            var shooterEntities = new EntityManager(shooterWorld, shooterItems, 9, null) { SuppressWildSpawns = true };
            var shooterBlueprint = new MobBlueprint
            {
                Id = "probe", Name = "Probe", IsNpc = true, Hostile = true, Aggressive = true,
                DamagePoints = 5f, AggroRangeMetres = 40f, RangedRangeMetres = 30f, RangedInterval = 1f,
            };
            // The archer starts 20 voxels along +x from the player, at the same height.
            var archer = new Mob(MobKind.FromBlueprint(shooterBlueprint, null),
                new Vector3(20.5f, shooterGround, 0.5f), 1, new Random(5), null);
            var archerEquipment = new Equipment();
            archerEquipment.Equip(ItemDefinition.NewWeapon(Archetype.Bow));
            archer.Outfit = archerEquipment;
            var shooterPlayer = new Player { Position = new Vector3(0.5f, shooterGround, 0.5f) };
            shooterEntities.AddMobForChecks(archer);
            EntityManager.SetStateForChecks(archer, MobState.Chase);
            float startGap = PhysicsSelfTest.GapTo(archer, shooterPlayer.Position);
            int shots = 0;
            // 360 ticks is six seconds. Only the feet's height is pinned, so X and Z stay free and
            // the distance closed is real.
            for (int tick = 0; tick < 360; tick++)
            {
                shooterPlayer.Heal(shooterPlayer.MaxHealth);
                shooterEntities.Update(1f / 60f, shooterPlayer);
                archer.PlaceFeet(new Vector3(archer.Feet.X, shooterGround, archer.Feet.Z));
                // Only projectiles no older than one tick are counted, so each shot is counted
                // once, on the tick it appears.
                shots += shooterEntities.Projectiles.Count(p => ReferenceEquals(p.Shooter, archer) && p.Age <= 1f / 60f + 0.0001f);
            }
            // A positive result means the archer moved nearer. The check demands at least three
            // shots and less than one voxel closed.
            float closed = startGap - PhysicsSelfTest.GapTo(archer, shooterPlayer.Position);
            PhysicsSelfTest.Report($"an archer the drive has lined up: {shots} shots, closed {closed:0.#} voxels",
                shots >= 3 && closed < 1f, ref c);
            // Marked as a boss, the archer then takes half its maximum health as damage. The check
            // expects this to stun it.
            archer.IsBoss = true;
            archer.ApplyDamage(archer.MaxHealth * 0.5f, Vector3.Zero, shooterPlayer);
            int stunnedShots = 0;
            bool stunnedAimed = false;
            // Runs for 60% of the tuned boss stun at 60 Hz, with at least 30 ticks. A 2-second
            // stun gives 72 ticks, so the stun should still be running when the loop ends.
            int stunFrames = Math.Max(30, (int)(CombatTuning.Current.BossStunSeconds * 0.6f * 60f));
            for (int tick = 0; tick < stunFrames; tick++)
            {
                shooterPlayer.Heal(shooterPlayer.MaxHealth);
                shooterEntities.Update(1f / 60f, shooterPlayer);
                archer.PlaceFeet(new Vector3(archer.Feet.X, shooterGround, archer.Feet.Z));
                stunnedShots += shooterEntities.Projectiles.Count(p => ReferenceEquals(p.Shooter, archer) && p.Age <= 1f / 60f + 0.0001f);
                stunnedAimed |= archer.Aiming;
            }
            // StunnedFor must still be positive, and not one shot or aiming tick may have
            // happened.
            PhysicsSelfTest.Report($"stunned for {archer.StunnedFor:0.#} s: {stunnedShots} shots, {(stunnedAimed ? "AIMED" : "never aimed")}",
                archer.StunnedFor > 0f && stunnedShots == 0 && !stunnedAimed, ref c);
            foreach (var line in c.lines) Console.WriteLine("    " + line);
            return c.ok;
        }
    }

    private readonly partial record struct CreatureShot
    {
        /// <summary>
        /// How far along the eye-to-target line the muzzle stands, as a share of that line: 1 is
        /// level with the target, past 1 the barrel reaches beyond it.
        /// </summary>
        public float Overshoot
        {
            // Example: eye at the origin, target 10 along x and muzzle at 12 along x give 12 / 10
            // = 1.2. A muzzle to the side counts only by its projection onto the line.
            get
            {
                var line = Target - Eye;
                return Vector3.Dot(Muzzle - Eye, Vector3.Normalize(line)) / line.Length();
            }
        }
    }

    /// <summary>
    /// The giant's-barrel check's world and library, the muzzle distance it aims the near misses
    /// by, and the two points it blocks the shot line at.
    /// </summary>
    private sealed class GiantShotFixture
    {
        /// <summary>
        /// Both are assigned by the check before the first call to Shoot.
        /// </summary>
        public VoxelWorld world = null!;
        public ItemDatabase items = null!;
        /// <summary>
        /// The muzzle's distance along the eye-to-target line from the near shot. It must be set
        /// before ShootPast, or ShootPast divides zero.
        /// </summary>
        public float aim;
        /// <summary>
        /// A point on the barrel's arm. Must be set before BlockInside is passed to ShotLineClear.
        /// </summary>
        public Vector3 inside;
        public Vector3 outside;
        /// <summary>
        /// Recorded by Shoot, so ShootPast repeats the last creature's height.
        /// </summary>
        private float _height;

        /// <summary>A musket creature of the given height shooting a player standOff away at its eye level.</summary>
        public CreatureShot Shoot(float heightMetres, float standOff, int ticks)
        {
            // ShootPast has no height parameter of its own, so the height is remembered here.
            _height = heightMetres;
            return ShootAtEyeLevel(world, items, heightMetres, standOff, ticks);
        }

        /// <summary>
        /// The last creature again, with the player stood so that its barrel, <see cref="aim"/> out
        /// along the line, reaches the given fraction of the way to them.
        /// </summary>
        public CreatureShot ShootPast(float fraction)
            => ShootAtEyeLevel(world, items, _height, aim / fraction);

        /// <summary>
        /// Shaped to be passed to ShotLineClear as its per-voxel solid test, using the inside
        /// point.
        /// </summary>
        public bool BlockInside(int x, int y, int z) => nak(inside, x, y, z);

        /// <summary>
        /// The same shape as BlockInside, but using the point between the muzzle and the target.
        /// </summary>
        public bool BlockOutside(int x, int y, int z) => nak(outside, x, y, z);
    }

    /// <summary>
    /// The held-ranged check's world and library, the spear thrower it last ran, and its running
    /// verdict.
    /// </summary>
    private sealed class HeldRangedFixture
    {
        public VoxelWorld world = null!;
        public ItemDatabase items = null!;
        public List<string> lines = null!;
        /// <summary>
        /// Starts true and only ever drops to false through Check.
        /// </summary>
        public bool ok;
        /// <summary>
        /// Set by the check after the spear run, for SpearInHand to compare against.
        /// </summary>
        public Mob thrower = null!;

        /// <summary>Saves an item into the library under the given id.</summary>
        public void Register(ItemDefinition item, string id)
        {
            // The id must be set before saving, because cards look items up by these ids.
            item.Id = id;
            items.Save(item);
        }

        public void Check(string what, bool right)
        {
            // A failure sticks, and each line is kept.
            ok &= right;
            // Every result is kept, and failed ones are tagged - WRONG, so the final printout
            // shows the whole run.
            lines.Add(what + (right ? "" : " - WRONG"));
        }

        /// <summary>
        /// Runs a creature card holding <paramref name="held"/> and declaring it shoots
        /// <paramref name="shoots"/> for twenty seconds against a player ten metres off, and
        /// returns every shot it loosed (with the time and the speed it left at), the creature,
        /// each reload's start and end, and the kick on its arms a tenth of a second after its
        /// first shot.
        /// </summary>
        public (List<(Projectile Shot, float At, float Speed)> Shots, Mob Owner, List<(float Began, float Ended)> Reloads, float Kick)
            RunCard(string held, string shoots)
        {
            const float Tick = 1f / 60f;
            // Starts from a 2-metre card and overwrites its weapon, declared ranged weapon and
            // ranges. Each run therefore differs only in what it holds and declares.
            MobBlueprint card = HangingArmCreature(2f);
            card.WeaponItemId = held;
            card.RangedWeapon = shoots;
            card.RangedRangeMetres = 30f;
            card.AggroRangeMetres = 40f;
            // Wild spawns are suppressed so this card and the player are the only creatures
            // present.
            var entities = new EntityManager(world, items, 11) { SuppressWildSpawns = true };
            var spot = new Vector3(0.5f, 160f, 0.5f);
            // Facing 0 with the player placed along +x at ten metres, converted to voxels.
            var owner = new Mob(MobKind.FromBlueprint(card), spot, 1, new Random(7)) { Facing = 0f };
            var player = new Player { Position = spot + new Vector3(WorldScale.ToVoxels(10f), 0f, 0f) };
            // The design is applied before the mob is added and set to Chase.
            entities.ApplyDesign(owner, card);
            entities.AddMobForChecks(owner);
            EntityManager.SetStateForChecks(owner, MobState.Chase);

            var shots = new List<(Projectile Shot, float At, float Speed)>();
            var reloads = new List<(float Began, float Ended)>();
            float clock = 0f;
            // The handler reads clock when a shot fires. The loop sets clock before Update, so
            // each shot is stamped with the end time of the tick it left in.
            entities.ProjectileLoosed += p =>
            {
                if (ReferenceEquals(p.Shooter, owner)) shots.Add((p, clock, p.Velocity.Length()));
            };
            float kick = 0f;
            int firstShotTick = -1;
            float reloadBegan = -1f;
            // 1200 ticks at 60 Hz is twenty seconds.
            for (int tick = 0; tick < 1200; tick++)
            {
                clock = (tick + 1) * Tick;
                // Sampled before Update so the code below can see the reload state change within
                // this tick.
                bool wasReloading = owner.ReloadProgress > 0f;
                player.Heal(player.MaxHealth);
                entities.Update(Tick, player);
                // The feet are pinned so the card neither falls through the unloaded world nor
                // walks in on the player, and the range stays the one it started at.
                owner.PlaceFeet(spot);
                if (firstShotTick < 0 && shots.Count > 0) firstShotTick = tick;
                // Six ticks at 60 Hz is a tenth of a second; both barrels' kick is summed.
                if (firstShotTick >= 0 && tick == firstShotTick + 6) kick = owner.FireRecoil + owner.OffFireRecoil;
                // A reload began during the tick its progress first shows, and ended during the
                // tick it drops back to nothing.
                if (!wasReloading && owner.ReloadProgress > 0f) reloadBegan = clock - Tick;
                else if (wasReloading && owner.ReloadProgress <= 0f && reloadBegan >= 0f)
                {
                    reloads.Add((reloadBegan, clock));
                    reloadBegan = -1f;
                }
            }
            // If the first shot comes in the last six ticks, kick stays 0.
            return (shots, owner, reloads, kick);
        }

        /// <summary>Whether a thrown spear is the very spear its thrower holds.</summary>
        public bool SpearInHand((Projectile Shot, float At, float Speed) thrown)
            => thrown.Shot.Item is { } spear && ReferenceEquals(spear, thrower.Outfit?.MainHand);

        /// <summary>Whether the mob forge offers its shooting dials for a card holding and declaring these.</summary>
        public bool OffersShooting(string held, string shoots)
            => MobForgeScreen.ShootingDialsMatter(new MobBlueprint { WeaponItemId = held, RangedWeapon = shoots }, items);
    }
}
