/*
 * Runs self-checks on ranged combat, thrown spears and NPC shouts, each building its own voxel
 * world, item database and entity manager so that no state carries from one check to the next.
 * Most checks place mobs with AddMobForChecks, force a mob into Chase with SetStateForChecks, then
 * advance EntityManager.Update in 1/60-second ticks and inspect the projectiles, spears, drops or
 * mob states that result. Player-side checks equip items and call FireRanged, ThrowSpear,
 * TryBeginReload or RetrieveSpear directly. Each check returns true on a pass; some print a reason
 * to the console before returning false, and others fail silently.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Checks on ranged combat, thrown spears and shouting NPCs.
    /// </summary>
    [Serializable] private sealed partial class RangedChecks
    {
        /// <summary>
        /// Passes only if the estimated muzzle sits off the shooter's body in the aim direction and
        /// turns with the aim, and the first musket ball fired starts at the point reported by
        /// MuzzleLocator.
        /// </summary>
        internal bool MusketBallLeavesTheBarrel()
        {
            var world = new VoxelWorld(null, 909);
            // A fresh temp directory with a Guid suffix gives this check its own item store, so it
            // cannot pick up files from another run.
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_muzzle_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 11, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            var kind = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "musketeer", Name = "Musketeer", IsNpc = true, Hostile = true, Aggressive = true,
                DamagePoints = 5f, AggroRangeMetres = 40f,
                RangedWeapon = "musket", RangedRangeMetres = 30f, RangedInterval = 2f,
            }, null);
            // The shooter stands 14 voxels along +X from the player at the same height, so the aim
            // is nearly flat along -X.
            var shooter = new Mob(kind, new Vector3(14f, 120f, 0f), 1, new Random(3), null);

            Vector3 eye = EntityManager.MobEye(shooter);
            Vector3 aim = Vector3.Normalize(player.Position - eye);
            Vector3 muzzle = EntityManager.ApproximateMuzzle(shooter, eye, aim);
            Vector3 offset = muzzle - shooter.Feet;
            var flat = new Vector3(offset.X, 0f, offset.Z);
            // The horizontal distance from feet to muzzle must be at least 0.3 metres once
            // converted to voxels; a smaller value means the muzzle is stacked above the feet.
            if (flat.Length() < WorldScale.ToVoxels(0.3f))
            {
                Console.WriteLine($"    the muzzle sits straight up from the feet: {flat.Length():0.###} voxels out");
                return false;
            }
            Vector3 flatAim = Vector3.Normalize(new Vector3(aim.X, 0f, aim.Z));
            // A dot product of 0.99 between unit vectors allows about 8 degrees between the
            // muzzle's side offset and the flat aim.
            if (Vector3.Dot(Vector3.Normalize(flat), flatAim) < 0.99f)
            {
                Console.WriteLine("    the muzzle is out in front of nothing in particular");
                return false;
            }
            // The muzzle must sit strictly between the feet and the top of the mob, and no more
            // than 2.5 metres out to the side.
            if (offset.Y <= 0f || offset.Y >= shooter.Height || flat.Length() > WorldScale.ToVoxels(2.5f))
            {
                Console.WriteLine($"    the muzzle landed off the body at {offset}");
                return false;
            }
            // Flipping the aim must put the muzzle on the other side of the eye; a dot product of
            // zero or more means both muzzles point the same way from the eye.
            if (Vector3.Dot(EntityManager.ApproximateMuzzle(shooter, eye, -aim) - eye, muzzle - eye) >= 0f)
            {
                Console.WriteLine("    the muzzle does not turn with the aim");
                return false;
            }

            entities.AddMobForChecks(shooter);
            EntityManager.SetStateForChecks(shooter, MobState.Chase);
            // An arbitrary barrel tip, well away from the estimate above, so a ball starting here
            // can only come from the locator.
            Vector3 barrelTip = eye + new Vector3(-2.5f, -0.4f, 1.75f);
            int asked = 0;
            // The locator answers only for this shooter and returns null for any other mob; the
            // counter records whether the manager consulted it at all.
            entities.MuzzleLocator = mob =>
            {
                asked++;
                return mob == shooter ? barrelTip : null;
            };

            Projectile ball = null;
            // 240 ticks at 1/60 second give the musketeer four simulated seconds, twice its ranged
            // interval of 2, to fire.
            for (int tick = 0; tick < 240 && ball == null; tick++)
            {
                entities.Update(1f / 60f, player);
                ball = entities.Projectiles.FirstOrDefault(p => p.Shooter == shooter);
            }
            if (ball == null)
            {
                Console.WriteLine("    the musketeer never fired");
                return false;
            }
            if (asked == 0)
            {
                Console.WriteLine("    the renderer was never asked where the barrel was");
                return false;
            }
            float offTip = Vector3.Distance(ball.Position, barrelTip);
            float oneTick = ball.Velocity.Length() / 60f;
            // The ball may already have flown one tick before it is seen, so up to 1.5 ticks of
            // travel plus 0.01 is allowed; at 120 voxels per second one tick is 2 voxels and the
            // limit is 3.01.
            if (offTip > oneTick * 1.5f + 0.01f)
            {
                Console.WriteLine($"    the ball started {offTip:0.##} voxels off the barrel tip " + $"(one tick of flight is {oneTick:0.##})");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes if one bandit entering Chase pulls a nearby idle bandit into Chase in the same
        /// update, while a peaceful villager, a wolf and a far bandit stay out of it.
        /// </summary>
        internal bool ShoutRalliesCompanions()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_shout_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            var bandit = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "bandit", Name = "Bandit", IsNpc = true, Hostile = true, Aggressive = true,
                DamagePoints = 6f, AggroRangeMetres = 18f,
            }, null);
            // The leader is 6 voxels from the player and the companion 24; the villager and wolf
            // stand near the companion so that their refusal depends on kind rather than distance.
            var leader = new Mob(bandit, new Vector3(6f, 120f, 0f), 1, new Random(1), null);
            var companion = new Mob(bandit, new Vector3(24f, 120f, 0f), 1, new Random(2), null);
            var villagerKind = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "villager", Name = "Villager", IsNpc = true, Hostile = false,
            }, null);
            var villager = new Mob(villagerKind, new Vector3(20f, 120f, 0f), 1, new Random(3), null);
            var wolf = new Mob(MobKind.Wolf, new Vector3(22f, 120f, 0f), 1, new Random(4), null);
            foreach (Mob mob in new[] { leader, companion, villager, wolf })
            {
                entities.AddMobForChecks(mob);
            }
            // The companion must be idle before the shout, or a Chase seen after the update would
            // prove nothing.
            if (companion.State != MobState.Idle)
            {
                Console.WriteLine("    the companion started out hunting");
                return false;
            }

            EntityManager.SetStateForChecks(leader, MobState.Chase);
            // A single tick is all the shout gets to reach the companion.
            entities.Update(1f / 60f, player);
            if (companion.State != MobState.Chase)
            {
                Console.WriteLine($"    the companion never heard the shout: {companion.State}");
                return false;
            }
            if (villager.State == MobState.Chase)
            {
                Console.WriteLine("    a peaceful person was called into the fight");
                return false;
            }
            if (wolf.State == MobState.Chase)
            {
                Console.WriteLine("    a wolf answered a person's shout");
                return false;
            }

            // Added while the leader is still chasing, this bandit 200 voxels out tests that the
            // shout has a limited reach.
            var faraway = new Mob(bandit, new Vector3(200f, 120f, 0f), 1, new Random(5), null);
            entities.AddMobForChecks(faraway);
            entities.Update(1f / 60f, player);
            return faraway.State != MobState.Chase;
        }

        /// <summary>
        /// Passes if a bow shot is aimed above the straight line to a level target to allow for
        /// drop, and a musket shot follows that line exactly with no gravity.
        /// </summary>
        internal bool ArchersLeadAndMusketsAimStraight()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_aim_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var archerKind = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "archer", Name = "Archer", IsNpc = true, Hostile = true, Aggressive = true,
                DamagePoints = 5f, AggroRangeMetres = 40f,
                RangedWeapon = "bow", RangedRangeMetres = 30f, RangedInterval = 99f,
            }, null);
            // The player stands 20 voxels above the archer, so any sensible shot at it must climb.
            var playerAbove = new Player { Position = new Vector3(0f, 140f, 0f) };
            var archer = new Mob(archerKind, new Vector3(20f, 120f, 0f), 1, new Random(5), null);
            entities.AddMobForChecks(archer);
            EntityManager.SetStateForChecks(archer, MobState.Chase);
            entities.Update(1f / 60f, playerAbove);
            // One tick is enough here because the archer is already in Chase when the update runs.
            if (entities.Projectiles.Count == 0)
            {
                Console.WriteLine("    the archer never loosed at a player above it");
                return false;
            }
            Projectile upward = entities.Projectiles[0];
            if (upward.Shooter == null)
            {
                Console.WriteLine("    the shot had no owner");
                return false;
            }
            if (upward.Velocity.Y <= 0f)
            {
                Console.WriteLine($"    the arrow left flat or falling: Y = {upward.Velocity.Y:F2}");
                return false;
            }

            var playerLevel = new Player { Position = new Vector3(0f, 120f, 0f) };
            var secondArcher = new Mob(archerKind, new Vector3(24f, 120f, 0f), 1, new Random(6), null);
            entities.AddMobForChecks(secondArcher);
            EntityManager.SetStateForChecks(secondArcher, MobState.Chase);
            // Earlier projectiles stay in the list, so counting them first lets Skip pick out only
            // what this update adds.
            int before = entities.Projectiles.Count;
            entities.Update(1f / 60f, playerLevel);
            Projectile arrow = entities.Projectiles.Skip(before).FirstOrDefault();
            if (arrow == null)
            {
                Console.WriteLine("    the second archer never loosed");
                return false;
            }
            Vector3 archerEye = EntityManager.MobEye(secondArcher);
            // The sight line is rebuilt from the same muzzle estimate the shooter would use, so
            // the comparison is between aimed and straight headings from one point.
            Vector3 archerMuzzle = EntityManager.ApproximateMuzzle(secondArcher, archerEye, ((ICombatTarget)playerLevel).Position - archerEye);
            Vector3 archerSight = Vector3.Normalize(((ICombatTarget)playerLevel).Position - archerMuzzle);
            Vector3 arrowHeading = Vector3.Normalize(arrow.Velocity);
            // A higher Y on the arrow's unit heading than on the line of sight means the bow aimed
            // up to lead for drop.
            if (arrowHeading.Y <= archerSight.Y)
            {
                Console.WriteLine($"    a level shot was not led: aimed {arrowHeading.Y:F4} vs line of sight {archerSight.Y:F4}");
                return false;
            }

            var gunnerKind = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "gunner", Name = "Gunner", IsNpc = true, Hostile = true, Aggressive = true,
                DamagePoints = 5f, AggroRangeMetres = 40f,
                RangedWeapon = "musket", RangedRangeMetres = 30f, RangedInterval = 99f,
            }, null);
            var gunner = new Mob(gunnerKind, new Vector3(28f, 120f, 0f), 1, new Random(7), null);
            entities.AddMobForChecks(gunner);
            EntityManager.SetStateForChecks(gunner, MobState.Chase);
            before = entities.Projectiles.Count;
            entities.Update(1f / 60f, playerLevel);
            // The first archer may still be shooting, so only a projectile of kind Bullet counts
            // as the gunner's shot.
            Projectile bullet = entities.Projectiles.Skip(before).FirstOrDefault(p => p.Kind == ProjectileKind.Bullet);
            if (bullet == null)
            {
                Console.WriteLine("    the gunner never fired");
                return false;
            }
            // A musket ball must have zero gravity, which is why a straight aim is correct for it.
            if (bullet.Gravity != 0f)
            {
                Console.WriteLine("    a musket ball was given an arc");
                return false;
            }
            Vector3 gunnerEye = EntityManager.MobEye(gunner);
            Vector3 gunnerMuzzle = EntityManager.ApproximateMuzzle(gunner, gunnerEye, ((ICombatTarget)playerLevel).Position - gunnerEye);
            Vector3 gunnerSight = Vector3.Normalize(((ICombatTarget)playerLevel).Position - gunnerMuzzle);
            Vector3 bulletHeading = Vector3.Normalize(bullet.Velocity);
            // With no drop to lead, the bullet's heading may differ from the line of sight by at
            // most 0.001 in Y.
            if (MathF.Abs(bulletHeading.Y - gunnerSight.Y) > 0.001f)
            {
                Console.WriteLine($"    the musket was led: aimed {bulletHeading.Y:F4} vs line of sight {gunnerSight.Y:F4}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes if an arrow fired along +X by the player with an equipped bow is still in flight
        /// 40 voxels out and has dropped no more than 3 voxels.
        /// </summary>
        internal bool ArrowFliesFlat()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_flat_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            ItemDefinition bow = ItemDefinition.NewWeapon(Archetype.Bow);
            player.Inventory.TryAdd(bow);
            player.EquipFromInventory(bow);
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            // Exactly one arrow is stocked, so FireRanged has just enough ammunition for a single
            // shot.
            arrows.Id = "arrow";
            arrows.Count = 1;
            player.Inventory.TryAdd(arrows);

            var origin = new Vector3(0f, 120f, 0f);
            if (!entities.FireRanged(player, origin, Vector3.UnitX, out _))
            {
                return false;
            }
            if (entities.Projectiles.Count != 1)
            {
                return false;
            }
            // The loop ends when the arrow passes 40 voxels ahead, disappears, or the 240-tick
            // limit of four seconds runs out, whichever comes first.
            for (int tick = 0; tick < 240 && entities.Projectiles.Count > 0 && entities.Projectiles[0].Position.X < origin.X + 40f; tick++)
            {
                entities.Update(1f / 60f, player);
            }
            // If the arrow is gone before the check reads it, the loop above ended early because
            // it hit something or expired.
            if (entities.Projectiles.Count != 1)
            {
                Console.WriteLine("    arrow died mid-flight");
                return false;
            }
            float drop = origin.Y - entities.Projectiles[0].Position.Y;
            if (drop > 3f)
            {
                Console.WriteLine($"    arrow fell {drop:F1} voxels over twenty metres");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes if the musket will not fire until reloaded, the reload uses one ball and takes
        /// more than one second but no more than 2.2, and a loaded shot hits a wolf for roughly
        /// weapon plus ammunition damage.
        /// </summary>
        internal bool MusketReloadsAndHits()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_ranged_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            ItemDefinition musket = ItemDefinition.NewWeapon(Archetype.Musket);
            player.Inventory.TryAdd(musket);
            player.EquipFromInventory(musket);
            ItemDefinition balls = ItemDefinition.NewAmmo(AmmoKind.Bullet);
            balls.Id = "lead_ball";
            balls.Count = 2;
            player.Inventory.TryAdd(balls);
            // Terrain handed to Simulate so the player can be advanced in time while reloading.
            var terrain = new TestTerrain(int.MaxValue, 0);

            // A new musket starts unloaded, so this first shot must be refused.
            if (entities.FireRanged(player, player.Position, Vector3.UnitX, out _))
            {
                return false;
            }
            // A null result is what this check expects when the reload starts; once loaded, a
            // second request must return a non-null value.
            if (player.TryBeginReload() != null)
            {
                return false;
            }
            // Starting the reload takes one of the two balls, leaving one.
            if (balls.Count != 1)
            {
                return false;
            }
            if (player.MusketLoaded)
            {
                return false;
            }
            // One second is not enough to load; another 1.2 seconds must be, putting the reload
            // time between 1 and 2.2 seconds.
            Simulate(player, terrain, Vector3.Zero, 1f, false);
            if (player.MusketLoaded)
            {
                return false;
            }
            Simulate(player, terrain, Vector3.Zero, 1.2f, false);
            if (!player.MusketLoaded)
            {
                return false;
            }
            if (player.TryBeginReload() == null)
            {
                return false;
            }

            var wolf = new Mob(MobKind.Wolf, new Vector3(60f, 119f, 0f), 1, new Random(5), null);
            entities.AddMobForChecks(wolf);
            float healthBefore = wolf.Health;
            // The wolf is 5 voxels ahead of the muzzle and one voxel lower, so a shot along +X
            // reaches it within a few ticks.
            var muzzle = new Vector3(55f, 120f, 0f);
            // FireRanged must both accept the call and report through fired that a shot went out,
            // and the shot must use up the load.
            if (!entities.FireRanged(player, muzzle, Vector3.UnitX, out bool fired))
            {
                return false;
            }
            if (!fired)
            {
                return false;
            }
            if (player.MusketLoaded)
            {
                return false;
            }
            // The expected damage adds the musket's and the ball's damage stats; with a total of
            // 20 the wolf's health loss must lie between 8 and 32 to pass the 60 percent
            // tolerance.
            float expected = musket.Stat(StatKind.Damage) + balls.Stat(StatKind.Damage);
            // Half a second of ticks at most; the ball must be gone by then, having hit the wolf
            // or ended its flight.
            for (int tick = 0; tick < 30 && entities.Projectiles.Count > 0; tick++)
            {
                entities.Update(1f / 60f, player);
            }
            if (entities.Projectiles.Count != 0)
            {
                return false;
            }
            if (MathF.Abs(healthBefore - wolf.Health - expected) > expected * 0.6f)
            {
                return false;
            }
            // The check also requires the wolf's hit-react timer to be zero or less after the hit.
            return wolf.HitReactTimer <= 0f;
        }

        /// <summary>
        /// Passes if each bow shot costs exactly one point of durability and the bow refuses a
        /// third shot once down to one point, without spending an arrow.
        /// </summary>
        internal bool BowWearsOutWithUse()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_ranged_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            ItemDefinition bow = ForgeSeeds.HuntersBow().ToItemDefinition();
            // Durability is set to 3 so that two shots bring it to 1 and the limit is reached
            // quickly.
            bow.SetStat(StatKind.Durability, 3f);
            player.Inventory.TryAdd(bow);
            // Learning the id for every use and tier pair means no tier is left unlearned when the
            // bow is equipped.
            foreach (var (use, tier) in GearTier.All())
            {
                player.Learn(GearTier.LearnId(use, tier));
            }
            player.EquipFromInventory(bow);
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            arrows.Id = "arrow";
            arrows.Count = 10;
            player.Inventory.TryAdd(arrows);
            var terrain = new TestTerrain(int.MaxValue, 0);

            if (!entities.FireRanged(player, player.Position, Vector3.UnitX, out _))
            {
                return false;
            }
            if (MathF.Abs(bow.Stat(StatKind.Durability) - 2f) > 0.001f)
            {
                return false;
            }
            // 1.2 simulated seconds pass between shots, the same gap used for the musket reload.
            Simulate(player, terrain, Vector3.Zero, 1.2f, false);
            if (!entities.FireRanged(player, player.Position, Vector3.UnitX, out _))
            {
                return false;
            }
            if (MathF.Abs(bow.Stat(StatKind.Durability) - 1f) > 0.001f)
            {
                return false;
            }
            Simulate(player, terrain, Vector3.Zero, 1.2f, false);
            // The arrow count is taken before the refused shot so the check can show that the
            // refusal spends no ammunition.
            int arrowsLeft = arrows.Count;
            if (entities.FireRanged(player, player.Position, Vector3.UnitX, out _))
            {
                return false;
            }
            return arrows.Count == arrowsLeft;
        }

        /// <summary>
        /// Passes if a mace forges as a Spear archetype 13 wide against the spear's 7, and the
        /// reverse mapping from Spear yields the spear kind while Hammer maps to no forge kind.
        /// </summary>
        internal bool MaceForgesAsWideSpear()
        {
            var spear = new ForgeDesign(ForgeWeaponKind.Spear);
            if (spear.Width != 7 || spear.Archetype != Archetype.Spear)
            {
                return false;
            }
            var mace = new ForgeDesign(ForgeWeaponKind.Mace);
            if (mace.Width != 13 || mace.Archetype != Archetype.Spear)
            {
                return false;
            }
            // The mapping is one-way for the mace: it becomes a Spear archetype, but Spear maps
            // back to the spear kind alone.
            if (ForgeKinds.ToArchetype(ForgeWeaponKind.Mace) == Archetype.Spear
                && ForgeKinds.FromArchetype(Archetype.Spear) == ForgeWeaponKind.Spear)
            {
                return !ForgeKinds.FromArchetype(Archetype.Hammer).HasValue;
            }
            return false;
        }

        /// <summary>
        /// Passes if a spear kept in reserve cell 0 can be equipped, thrown once, lands and sticks,
        /// is found only from nearby, and comes back to the hand and hotbar when pulled out.
        /// </summary>
        internal bool ThrownSpearCanBeRetrieved()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_ranged_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            ItemDefinition spear = ItemDefinition.NewWeapon(Archetype.Spear);
            player.Inventory.Place(Inventory.ReserveIndex(0), spear);
            player.EquipFromInventory(spear);
            if (player.Equipment.MainHand != spear)
            {
                return false;
            }
            // Equipping must not take the spear out of its reserve cell.
            if (player.Inventory.At(Inventory.ReserveIndex(0)) != spear)
            {
                return false;
            }
            if (!entities.ThrowSpear(player, player.Position, Vector3.UnitX))
            {
                return false;
            }
            if (player.Equipment.MainHand != null)
            {
                return false;
            }
            if (entities.Spears.Count != 1)
            {
                return false;
            }
            // A positive throw timer after the throw shows the throw started a cooldown.
            if (player.ThrowTimer <= 0f)
            {
                return false;
            }
            if (!Homes(player, spear, 0, "after the throw"))
            {
                return false;
            }
            // With the spear in flight and the hand empty, a second throw must be refused.
            if (entities.ThrowSpear(player, player.Position, Vector3.UnitX))
            {
                return false;
            }
            // 540 ticks give the spear nine simulated seconds to fall and stick.
            for (int tick = 0; tick < 540; tick++)
            {
                entities.Update(1f / 60f, player);
            }
            if (!entities.Spears[0].Stuck)
            {
                return false;
            }
            ThrownSpear planted = entities.Spears[0];
            // 500 voxels away nothing is in reach, while one voxel away the planted spear must be
            // found.
            if (entities.SpearInReach(planted.Position + new Vector3(500f, 0f, 0f)) != null)
            {
                return false;
            }
            ThrownSpear reached = entities.SpearInReach(planted.Position + new Vector3(1f, 0f, 0f));
            if (reached == null)
            {
                return false;
            }
            entities.RetrieveSpear(player, reached);
            // Retrieval must return the same item to the main hand, give it a hotbar cell and
            // remove the spear from the world.
            return player.Equipment.MainHand == spear && player.Hotbar.IndexOf(spear) >= 0 && entities.Spears.Count == 0;
        }

        /// <summary>
        /// Repeats the throw and retrieve round trip for every weapon state whose name starts with
        /// "held", building a new world each time so that states do not leak into each other.
        /// </summary>
        internal bool SpearThrownFromEveryHeldState()
        {
            foreach (string state in EveryStateAWeaponCanBeIn.Where(s => s.StartsWith("held", StringComparison.Ordinal)))
            {
                var world = new VoxelWorld(null, 4242);
                var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_spear_" + Guid.NewGuid()), true);
                var entities = new EntityManager(world, items, 7, null);
                ItemDefinition spear = ItemDefinition.NewWeapon(Archetype.Spear);
                // Keeping stages the player with the spear in the named state and gives back the
                // home slot to check; null means the state could not be staged.
                var staged = Keeping(state, spear);
                if (staged == null)
                {
                    Console.WriteLine("    could not stage a spear " + state);
                    return false;
                }
                var (player, homeSlot) = staged.Value;
                player.Position = new Vector3(0f, 120f, 0f);
                if (!Homes(player, spear, homeSlot, state + ", before the throw"))
                {
                    return false;
                }
                if (!entities.ThrowSpear(player, player.Position, Vector3.UnitX))
                {
                    Console.WriteLine("    " + state + ", the spear would not be thrown at all");
                    return false;
                }
                if (!Homes(player, spear, 0, state + ", after the throw"))
                {
                    return false;
                }
                // Pressing every hotbar key from 0 to 5 while the spear flies must leave the hand
                // empty, since the item is still out in the world.
                for (int slot = 0; slot < 6; slot++)
                {
                    player.UseHotbarSlot(slot);
                }
                ItemDefinition inHand = player.Equipment.MainHand;
                if (inHand != null)
                {
                    Console.WriteLine($"    {state}, a number key put {inHand.Name} back in the hand while it was still flying");
                    return false;
                }
                if (entities.ThrowSpear(player, player.Position, Vector3.UnitX))
                {
                    Console.WriteLine("    " + state + ", the same spear was thrown a second time");
                    return false;
                }
                // Only one spear entity may exist for the single item, whatever the state it was
                // thrown from.
                if (entities.Spears.Count != 1)
                {
                    Console.WriteLine($"    {state}, {entities.Spears.Count} spears are in the world off one item");
                    return false;
                }
                for (int tick = 0; tick < 540; tick++)
                {
                    entities.Update(1f / 60f, player);
                }
                // The spear is looked for one voxel from where it landed, within reach as in the
                // check above.
                ThrownSpear reached = entities.SpearInReach(entities.Spears[0].Position + new Vector3(1f, 0f, 0f));
                if (reached == null)
                {
                    Console.WriteLine("    " + state + ", the planted spear could not be reached to pull it out");
                    return false;
                }
                entities.RetrieveSpear(player, reached);
                if (player.Equipment.MainHand != spear)
                {
                    Console.WriteLine("    " + state + ", pulling the spear out did not put it back in the hand");
                    return false;
                }
                if (player.Hotbar.IndexOf(spear) < 0)
                {
                    Console.WriteLine("    " + state + ", the spear came back to the hand with no cell to live in");
                    return false;
                }
                // After retrieval the spear's home is checked at slot 2, not the slot 0 used right
                // after the throw.
                if (!Homes(player, spear, 2, state + ", after pulling it back out of the ground"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes if dropping a spear from the inventory leaves one item drop in the world, makes
        /// no thrown spear, and removes the spear from the inventory.
        /// </summary>
        internal bool DroppedSpearLandsAsDrop()
        {
            var world = new VoxelWorld(null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_ranged_" + Guid.NewGuid()), true);
            var entities = new EntityManager(world, items, 7, null);
            var player = new Player { Position = new Vector3(0f, 120f, 0f) };
            ItemDefinition spear = ItemDefinition.NewWeapon(Archetype.Spear);
            player.Inventory.TryAdd(spear);
            entities.DropFromInventory(player, spear);
            return entities.Drops.Count == 1 && entities.Spears.Count == 0 && !player.Inventory.Contains(spear);
        }
    }
}
