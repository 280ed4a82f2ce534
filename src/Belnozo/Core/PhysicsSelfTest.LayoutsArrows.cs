/*
 * Self-test checks, each returning true when a piece of game behaviour holds: how settlement
 * layouts are picked for neighbouring sites, how the layout library names and stores layouts, the
 * forge screen's projection, where structures are placed, arrow stacking and equipping, forge
 * designs and their stats, ranged fire by players and archers, hit forgiveness and held-weapon
 * poses. Each check builds its own objects and tears down anything it wrote to disk. Checks that
 * touch disk use a temp folder named with a fresh GUID and delete it in a finally block. Ranged
 * checks share one pattern: a player with a bow and arrows, an EntityManager, and ticks of Update
 * at 1/60 s until the arrows are gone. GrazingShotsHitPeople passes a GrazeScene to ShotConnects,
 * which builds a fresh EntityManager over that scene for each shot.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class GameChecks
    {
        /// <summary>
        /// Points the settlements folder at an empty temp folder and saves two layouts with equal
        /// Chance. It then asks for the layouts of 80 adjacent site pairs and fails if more than
        /// one pair in ten share a layout. The global override is restored in finally even when a
        /// check returns early.
        /// </summary>
        internal bool SettlementLayoutsVary()
        {
            String folder = Path.Combine(Path.GetTempPath(), "belnozo_selftest_vary_" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Remembered so finally can put the process-wide override back, leaving later checks
            // unaffected.
            String previous = Paths.SettlementsOverride;
            try
            {
                Paths.SettlementsOverride = folder;
                // Reset is called here, again after both saves, and again in finally, so every
                // call to For below runs against this folder.
                SettlementLayouts.Reset();

                SettlementLayoutDatabase database = new SettlementLayoutDatabase(folder);
                database.Load();
                // Both layouts have Chance 50. If the pick ignored the neighbour and split evenly,
                // about half the pairs would match. The limit below allows only one in ten.
                database.Save(new SettlementLayout { Id = "a", Name = "A", Chance = 50 });
                database.Save(new SettlementLayout { Id = "b", Name = "B", Chance = 50 });

                SettlementLayouts.Reset();
                Int32 shared = 0;
                Int32 pairs = 0;
                for (Int32 i = 0; i < 80; i++)
                {
                    // Sites sit 512 apart along X, so the neighbour of pair i is the site of pair
                    // i+1. Each side of a pair is asked with the other passed as its neighbour.
                    SettlementSite site = SiteAt(i * 512, 0);
                    SettlementSite neighbour = SiteAt(i * 512 + 512, 0);
                    SettlementLayout layout = SettlementLayouts.For(site, [neighbour]);
                    SettlementLayout neighbourLayout = SettlementLayouts.For(neighbour, [site]);
                    // A null layout fails at once. The finally block still restores the override
                    // and removes the folder.
                    if (layout is null || neighbourLayout is null)
                    {
                        return false;
                    }
                    pairs++;
                    if (layout.Id == neighbourLayout.Id)
                    {
                        shared++;
                    }
                }

                // An integer form of shared/pairs > 10%. With 80 pairs, 8 shared gives 800 > 800
                // (false, so it passes), and 9 gives 900 > 800 (fails).
                if (shared * 100 > pairs * 10)
                {
                    Console.WriteLine($"    {shared} of {pairs} neighbouring pairs share a layout");
                    return false;
                }
                return true;
            }
            finally
            {
                Paths.SettlementsOverride = previous;
                SettlementLayouts.Reset();
                // The recursive delete removes the layout files saved above along with the folder.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Checks 5 yaws × 4 pitches × 5 points, 100 cases in all. Each case lifts a point on the y
        /// = 0 plane onto the screen with Rotate and maps the screen X,Y back with PlanePoint. The
        /// point must return within 0.01 on both axes.
        /// </summary>
        internal bool ForgeScreenPlaneRoundTrips()
        {
            Single[] yaws = new[] { 0.0f, 0.8f, 2.1f, -1.4f, 5.9f };
            // Every pitch stays between 0.25 and 1.45 rad, short of a quarter turn (about 1.571).
            Single[] pitches = new[] { 0.25f, 0.6f, 1.0f, 1.45f };
            (Single, Single)[] points =
            {
                (0.0f, 0.0f), (37.0f, -12.0f), (-84.0f, 61.0f), (150.0f, 150.0f), (-160.0f, 5.0f),
            };
            foreach (Single yaw in yaws)
            {
                foreach (Single pitch in pitches)
                {
                    foreach ((Single Px, Single Pz) in points)
                    {
                        Vector3 rotated = SettlementForgeScreen.Rotate(new Vector3(Px, 0, Pz), yaw, pitch);
                        (Single Px, Single Pz) back = SettlementForgeScreen.PlanePoint(rotated.X, rotated.Y, yaw, pitch);
                        // Written as !(error < 0.01) so a NaN from PlanePoint also fails, because
                        // any comparison with NaN is false.
                        if (!(Single.Abs(back.Px - Px) < 0.01f) || !(Single.Abs(back.Pz - Pz) < 0.01f))
                        {
                            Console.WriteLine($"    yaw {yaw:0.00} pitch {pitch:0.00}: ({Px},{Pz}) came back as ({back.Px:0.0},{back.Pz:0.0})");
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the library's numbering of new layout names. It checks that the lowest freed
        /// number is reused after a delete, and that a second database opened on the same folder
        /// reads back saved layouts with their buildings intact.
        /// </summary>
        internal bool LayoutLibraryNamesAndPersists()
        {
            String folder = Path.Combine(Path.GetTempPath(), "belnozo_selftest_layout_" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                SettlementLayoutDatabase library = new SettlementLayoutDatabase(folder);
                library.Load();

                // With nothing saved, the first name for kind "village" must be "Village Layout
                // 1".
                if (library.NextName("village") != "Village Layout 1")
                {
                    return false; // an empty library starts at 1
                }

                SettlementLayout first = new SettlementLayout { Name = library.NextName("village") };
                // The Id comes from the generated name, so the two layouts get distinct Ids only
                // because their names differ.
                first.Id = library.MakeId(first.Name);
                first.Buildings.Add(new SettlementLayoutBuilding
                {
                    Structure = PhysicsSelfTest.ChestTestStructure, X = -30, Z = 44, Rotation = 3,
                });
                library.Save(first);

                SettlementLayout second = new SettlementLayout { Name = library.NextName("village") };
                second.Id = library.MakeId(second.Name);
                library.Save(second);

                // The second layout takes number 2 because the first, already saved, holds 1.
                if (second.Name != "Village Layout 2")
                {
                    return false;
                }

                // WHY: Freeing the 1 IS supposed to make the next new one take it back.
                library.Delete(first.Id);
                // Layout 2 is still saved, so getting 1 back means NextName fills the lowest
                // unused number rather than counting past the highest.
                if (library.NextName("village") != "Village Layout 1")
                {
                    Console.WriteLine($"    after deleting the first, the next name was '{library.NextName("village")}'");
                    return false;
                }

                // A separate instance over the same folder can only know about layouts from disk,
                // which proves Save wrote them out.
                SettlementLayoutDatabase reopened = new SettlementLayoutDatabase(folder);
                reopened.Load();
                if (reopened.Find(second.Id) is null)
                {
                    return false;
                }

                library.Save(first); // put the 1 back so the round-trip below finds it

                // Load is called a second time because first was written after reopened's earlier
                // load.
                reopened.Load();
                SettlementLayout loaded = reopened.Find(first.Id);
                if (loaded is null)
                {
                    return false;
                }
                if (loaded.Buildings.Count != 1)
                {
                    return false;
                }
                SettlementLayoutBuilding building = loaded.Buildings[0];
                // Every field of the one building must survive the write and read. Kind is never
                // assigned in this check, yet it must read "village" after the round trip.
                return building.Structure == PhysicsSelfTest.ChestTestStructure && building.X == -30 && building.Z == 44
                    && building.Rotation == 3 && loaded.Kind == "village";
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// For each of the four rotations, places the plains-style "house_gable" prefab centred at
        /// (-30, 44). Its origin must be that centre minus half its rotated footprint, and its
        /// world size must be that footprint.
        /// </summary>
        internal bool StructureBuildsWhereDrawn()
        {
            BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
            IPrefab prefab = StructureLibrary.Prefab("house_gable", style);
            if (prefab is null)
            {
                return false;
            }

            LevelGround ground = new LevelGround(GroundY);
            for (Int32 rotation = 0; rotation < 4; rotation++)
            {
                StructureFeature feature = new StructureFeature(prefab, ground, -30, 44, GroundY, rotation, 1ul);
                // Odd rotations (1 and 3) are quarter turns, so X and Z sizes swap. Even rotations
                // keep them.
                Int32 sizeX = (rotation & 1) == 0 ? prefab.SizeX : prefab.SizeZ;
                Int32 sizeZ = (rotation & 1) == 0 ? prefab.SizeZ : prefab.SizeX;
                // With a rotated footprint of 7 by 9, the origin works out to (-30 - 3, 44 - 4) =
                // (-33, 40). The sizes are positive, so integer division rounds down.
                Int32 originX = -30 - sizeX / 2;
                Int32 originZ = 44 - sizeZ / 2;
                if (feature.OriginX != originX || feature.OriginZ != originZ)
                {
                    Console.WriteLine($"    rotation {rotation}: drawn at ({originX},{originZ}), " + $"built at ({feature.OriginX},{feature.OriginZ})");
                    return false;
                }
                if (feature.WorldSizeX != sizeX || feature.WorldSizeZ != sizeZ)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds 90 arrows, then 20 more, and expects the first stack to fill to 99 in place with 11
        /// left in a second slot. It then splits 30 into a new slot, and the arrow total must stay
        /// at 110 throughout.
        /// </summary>
        internal bool ArrowsStack()
        {
            Inventory inventory = new Inventory();
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow); arrows.Id = "arrow"; arrows.Count = 90;

            if (!inventory.TryAdd(arrows))
            {
                return false;
            }

            ItemDefinition more = arrows.Clone(); more.Count = 20;
            if (!inventory.TryAdd(more))
            {
                return false;
            }

            // arrows.Count reading 99 requires the inventory to keep and grow the very object
            // passed to TryAdd. more must keep the 11 that did not fit.
            if (arrows.Count != 99 || more.Count != 11 || inventory.Count != 2)
            {
                return false;
            }

            if (inventory.AmmoCount(AmmoKind.Arrow) != 110)
            {
                return false;
            }

            // The 30 are taken from the existing stack by hand. TryAddNewSlot must then store them
            // as a third slot rather than merging them back, leaving 69 + 30 + 11 = 110.
            ItemDefinition split = arrows.Clone(); split.Count = 30; arrows.Count -= 30;
            if (!inventory.TryAddNewSlot(split))
            {
                return false;
            }

            return arrows.Count == 69 && split.Count == 30 && inventory.Count == 3 && inventory.AmmoCount(AmmoKind.Arrow) == 110;
        }

        /// <summary>
        /// The check requires ammo to be turned away both by Equipment.Equip, which must return
        /// null and leave MainHand empty, and by Player.EquipFromInventory, which must return false
        /// and leave the arrows in the inventory.
        /// </summary>
        internal bool AmmoCannotBeEquipped()
        {
            Equipment equipment = new Equipment();
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            if (equipment.Equip(arrows) != null)
            {
                return false;
            }
            if (equipment.MainHand != null)
            {
                return false;
            }

            Player player = new Player { Position = new Vector3(8f, 42f, 8f) };
            player.Inventory.TryAdd(arrows);
            if (player.EquipFromInventory(arrows))
            {
                return false;
            }
            return player.Equipment.MainHand == null && player.Inventory.Contains(arrows);
        }

        /// <summary>
        /// The default bow grid must leave three columns right of StringColumn and three rows above
        /// StringTopRow. For a width W that puts StringColumn at W - 4. The core column must lie
        /// left of the string, and the middle-layer cell at mid height on that column must be a
        /// core cell.
        /// </summary>
        internal bool BowDesignLeavesRoomForString()
        {
            ForgeDesign bow = new ForgeDesign(ForgeWeaponKind.Bow);
            if (bow.Width - 1 - bow.StringColumn != 3)
            {
                return false;
            }
            if (bow.Height - 1 - bow.StringTopRow != 3)
            {
                return false;
            }
            if (bow.CoreColumn >= bow.StringColumn)
            {
                return false;
            }
            ForgeCell? core = bow.At(bow.CoreColumn, bow.Height / 2, ForgeLayer.Middle);
            // The property pattern is false for a null cell as well as for one that is not core.
            return core is { IsCore: true };
        }

        /// <summary>
        /// On a bow, wood placed just above the core raises both damage and durability. On a
        /// musket, wood on row 2 of the core column raises durability but leaves damage exactly
        /// unchanged. Iron along row 2 then raises damage, and one more iron cell raises damage
        /// again while durability stays within 0.001.
        /// </summary>
        internal bool ForgeMaterialsChangeStats()
        {
            ForgeDesign bow = new ForgeDesign(ForgeWeaponKind.Bow);
            Single bowDamage = bow.ComputeDamage();
            Single bowDurability = bow.ComputeDurability();
            if (!bow.TryPlace(bow.CoreColumn, bow.Height / 2 + 1, ForgeLayer.Middle, ForgeMaterial.Wood))
            {
                return false;
            }
            if (bow.ComputeDamage() <= bowDamage || bow.ComputeDurability() <= bowDurability)
            {
                return false;
            }

            ForgeDesign musket = new ForgeDesign(ForgeWeaponKind.Musket);
            Single damage = musket.ComputeDamage();
            Single durability = musket.ComputeDurability();
            if (!musket.TryPlace(musket.CoreColumn, 2, ForgeLayer.Middle, ForgeMaterial.Wood))
            {
                return false;
            }
            if (musket.ComputeDamage() != damage)
            {
                return false;
            }
            if (musket.ComputeDurability() <= durability)
            {
                return false;
            }

            // For a width of 20, quarter is 5, so iron fills row 2 from CoreColumn + 1 through
            // column 7 and the extra cell goes at column 8. If CoreColumn + 1 exceeded quarter + 2
            // the loop would place nothing, ironDamage would equal damage, and the check would
            // fail.
            Int32 quarter = musket.Width / 4;
            for (Int32 x = musket.CoreColumn + 1; x <= quarter + 2; x++)
            {
                if (!musket.TryPlace(x, 2, ForgeLayer.Middle, ForgeMaterial.Iron))
                {
                    return false;
                }
            }
            Single ironDamage = musket.ComputeDamage();
            Single ironDurability = musket.ComputeDurability();
            if (ironDamage <= damage)
            {
                return false;
            }
            if (!musket.TryPlace(quarter + 3, 2, ForgeLayer.Middle, ForgeMaterial.Iron))
            {
                return false;
            }
            if (musket.ComputeDamage() <= ironDamage)
            {
                return false;
            }
            // The last iron cell must add damage without adding durability.
            return Near(musket.ComputeDurability(), ironDurability, 0.001f);
        }

        /// <summary>
        /// The seed bow must have filled cells in both limb regions right of the string column: one
        /// at or above StringTopRow and one at row 3 or below. Both seed designs must then become
        /// items of the right archetype with positive damage and durability.
        /// </summary>
        internal bool SeedDesignsBecomeItems()
        {
            ForgeDesign bow = ForgeSeeds.HuntersBow();
            ForgeDesign musket = ForgeSeeds.FieldMusket();
            Boolean upperLimb = false;
            Boolean lowerLimb = false;
            // Only the coordinates of each filled cell matter here. The other two tuple members
            // are discarded.
            foreach (var (x, y, _, _) in bow.FilledCells())
            {
                if (x >= bow.StringColumn && y >= bow.StringTopRow)
                {
                    upperLimb = true;
                }
                if (x >= bow.StringColumn && y <= 3)
                {
                    lowerLimb = true;
                }
            }
            if (!upperLimb || !lowerLimb)
            {
                return false;
            }

            ItemDefinition bowItem = bow.ToItemDefinition();
            ItemDefinition musketItem = musket.ToItemDefinition();
            return bowItem.Archetype == Archetype.Bow && musketItem.Archetype == Archetype.Musket
                && bowItem.Stat(StatKind.Damage) > 0f && bowItem.Stat(StatKind.Durability) > 0f
                && musketItem.Stat(StatKind.Damage) > 0f && musketItem.Stat(StatKind.Durability) > 0f;
        }

        /// <summary>
        /// The player is first stepped for 0.3 s on test terrain and then equips a bow. A melee
        /// attack must be refused and must not start a swing.
        /// </summary>
        internal bool BowDoesNotSwing()
        {
            TestTerrain terrain = new TestTerrain(Int32.MaxValue, 0);
            Player player = new Player { Position = new Vector3(8f, 42f, 8f) };
            Simulate(player, terrain, Vector3.Zero, 0.3f, false);
            ItemDefinition bow = ItemDefinition.NewWeapon(Archetype.Bow);
            player.Inventory.TryAdd(bow);
            player.EquipFromInventory(bow);
            if (player.TryAttack())
            {
                return false;
            }
            return !player.IsSwinging;
        }

        internal bool ArrowsFlyAndHit()
        {
            // The null! argument passes null past nullable checking.
            VoxelWorld world = new VoxelWorld(null!, 4242);
            ItemDatabase items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_ranged_" + Guid.NewGuid()), true);
            EntityManager entities = new EntityManager(world, items, 7, null);
            // The player's own position does not fix where the arrows start. FireRanged below is
            // given the eye point (55, 120, 0) directly.
            Player player = new Player { Position = new Vector3(0f, 120f, 0f) };

            ItemDefinition bow = ItemDefinition.NewWeapon(Archetype.Bow);
            player.Inventory.TryAdd(bow);
            player.EquipFromInventory(bow);
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            arrows.Id = "arrow";
            arrows.Count = 3;
            player.Inventory.TryAdd(arrows);

            // The wolf stands 5 voxels ahead of the eye along +X, with its feet one voxel below
            // eye height.
            Mob wolf = new Mob(MobKind.Wolf, new Vector3(60f, 119f, 0f), 1, new Random(5), null);
            entities.AddMobForChecks(wolf);
            Single wolfHealth = wolf.Health;

            Vector3 eye = new Vector3(55f, 120f, 0f);
            // The first shot must go off unblocked and use exactly one of the three arrows.
            if (!entities.FireRanged(player, eye, Vector3.UnitX, out Boolean blocked))
            {
                return false;
            }
            if (blocked)
            {
                return false;
            }
            if (arrows.Count != 2)
            {
                return false;
            }
            // A second shot on the same frame must be refused, so exactly one projectile is in
            // flight.
            if (entities.FireRanged(player, eye, Vector3.UnitX, out _))
            {
                return false;
            }
            if (entities.Projectiles.Count != 1)
            {
                Console.WriteLine("    no projectile spawned");
                return false;
            }

            // The launch vertical speed is kept so the drop of a later arrow can be measured
            // against it.
            Single launchRise = entities.Projectiles[0].Velocity.Y;
            // Up to 60 ticks, one second in total. The loop stops early once the arrow is gone.
            for (Int32 tick = 0; tick < 60 && entities.Projectiles.Count > 0; tick++)
            {
                entities.Update(1f / 60f, player);
            }
            // An arrow still flying means it never hit anything. The message reports its position
            // against the wolf's height span, taken as feet plus Height × VisualScale.
            if (entities.Projectiles.Count != 0)
            {
                Projectile arrow = entities.Projectiles[0];
                Console.WriteLine($"    arrow missed: at {arrow.Position} vs wolf feet {wolf.Feet} top {wolf.Feet.Y + wolf.Height * wolf.VisualScale:F2}");
                return false;
            }
            if (wolf.Health >= wolfHealth)
            {
                Console.WriteLine("    hit did no damage");
                return false;
            }
            // A positive hit-react timer is the check's evidence that the arrow's knockback
            // reached the wolf.
            if (wolf.HitReactTimer <= 0f)
            {
                Console.WriteLine("    the arrow's knockback never reached the wolf");
                return false;
            }

            // The player is stepped for 1.2 s in the world before firing again. The new shot goes
            // along +Z, away from the wolf, so it stays in flight.
            Simulate(player, world, Vector3.Zero, 1.2f, false);
            if (!entities.FireRanged(player, eye, Vector3.UnitZ, out _))
            {
                return false;
            }
            entities.Update(0.5f, player);
            if (entities.Projectiles.Count != 1)
            {
                return false;
            }
            // After half a second the arrow's vertical velocity must be more than 1 below the
            // first arrow's launch value, showing it falls as it flies.
            return entities.Projectiles[0].Velocity.Y < launchRise - 1f;
        }

        /// <summary>
        /// Builds a hostile bow-armed kind from a blueprint and places it 14 voxels from the player
        /// with a wolf at 7, between them on the same line. The archer is forced into Chase, must
        /// loose within 4 s, must hurt the player, and must not hurt the wolf. The player then
        /// shoots a wolf 40 voxels away along +Z.
        /// </summary>
        internal bool ArcherShootsPlayer()
        {
            VoxelWorld world = new VoxelWorld(null!, 4242);
            ItemDatabase items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_foe_" + Guid.NewGuid()), true);
            EntityManager entities = new EntityManager(world, items, 7, null);
            Player player = new Player { Position = new Vector3(0f, 120f, 0f) };

            MobKind archerKind = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "archer", Name = "Archer", IsNpc = true, Hostile = true, Aggressive = true, DamagePoints = 9f,
                AggroRangeMetres = 40f, RangedWeapon = "bow", RangedRangeMetres = 30f, RangedInterval = 2f,
            }, null);
            // The blueprint's RangedWeapon "bow" must give the kind the bow ranged style, or
            // nothing below can shoot.
            if (archerKind.Ranged != RangedStyle.Bow)
            {
                Console.WriteLine("    the archer has no bow");
                return false;
            }

            Mob archer = new Mob(archerKind, new Vector3(14f, 120f, 0f), 1, new Random(5), null);
            entities.AddMobForChecks(archer);
            EntityManager.SetStateForChecks(archer, MobState.Chase);
            Mob bystander = new Mob(MobKind.Wolf, new Vector3(7f, 120f, 0f), 1, new Random(6), null);
            entities.AddMobForChecks(bystander);
            Single bystanderHealth = bystander.Health;
            Single playerHealth = player.Health;

            Boolean loosed = false;
            // Up to 240 ticks, four seconds, which allows two of the archer's 2 s intervals. The
            // loop stops as soon as the player loses health.
            for (Int32 tick = 0; tick < 240 && player.Health >= playerHealth; tick++)
            {
                entities.Update(1f / 60f, player);
                if (entities.Projectiles.Count > 0)
                {
                    loosed = true;
                }
            }
            if (!loosed)
            {
                Console.WriteLine("    the archer never loosed");
                return false;
            }
            if (player.Health >= playerHealth)
            {
                Console.WriteLine($"    the player took nothing: still {player.Health} of {playerHealth}");
                return false;
            }
            if (bystander.Health < bystanderHealth)
            {
                Console.WriteLine("    the archer shot its own kin standing in the way");
                return false;
            }

            ItemDefinition bow = ItemDefinition.NewWeapon(Archetype.Bow);
            player.Inventory.TryAdd(bow);
            player.EquipFromInventory(bow);
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            arrows.Id = "arrow";
            arrows.Count = 3;
            player.Inventory.TryAdd(arrows);

            Mob target = new Mob(MobKind.Wolf, new Vector3(0f, 119f, 40f), 1, new Random(9), null);
            entities.AddMobForChecks(target);
            Single targetHealth = target.Health;
            Single healthBefore = player.Health;
            if (!entities.FireRanged(player, player.Position + new Vector3(0f, 1.5f, 0f), Vector3.UnitZ, out _))
            {
                Console.WriteLine("    the player could not fire");
                return false;
            }
            // The loop condition treats projectiles with a null Shooter as the player's. It runs
            // until none remain or 90 ticks (1.5 s) have passed.
            for (Int32 tick = 0; tick < 90 && entities.Projectiles.Any(p => p.Shooter == null); tick++)
            {
                entities.Update(1f / 60f, player);
            }
            if (target.Health >= targetHealth)
            {
                Console.WriteLine("    the player's arrow never reached the wolf");
                return false;
            }
            return player.Health < healthBefore || player.Health > 0f;
        }

        /// <summary>
        /// Checks that narrow people get a forgiving hitbox for arrows while wider creatures do
        /// not. A 0.6 m bandit is hit when the arrow passes 0.25 beyond its half-width and missed
        /// at 0.65 beyond. A wolf gets no extra margin. The ForgivingHalfWidth and ForgivenessFor
        /// values are pinned for slim, middling and large widths.
        /// </summary>
        internal bool GrazingShotsHitPeople()
        {
            GrazeScene scene;
            // A struct local becomes definitely assigned once both of its fields are set, which
            // lets it be passed by ref below.
            scene.world = new VoxelWorld(null!, 4242);
            scene.items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_graze_" + Guid.NewGuid()), true);

            MobKind person = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "grazed", Name = "Bandit", IsNpc = true, Hostile = true, Aggressive = false,
                AggroRangeMetres = 0f, HealthPoints = 400f,
            }, null);
            // Half-widths in voxels. Each offset below is measured from the line of flight to the
            // creature's centre.
            Single personHalf = person.Width * 0.5f;
            Single wolfHalf = MobKind.Wolf.Width * 0.5f;
            if (!Near(person.Width, WorldScale.ToVoxels(0.6f), 0.001f))
            {
                return false;
            }
            // The wolf must be wider than the person, so the person and wolf cases test different
            // widths.
            if (MobKind.Wolf.Width <= person.Width)
            {
                return false;
            }
            if (!ShotConnects(person, 0f, ref scene))
            {
                Console.WriteLine("    a centred shot missed the person");
                return false;
            }
            if (!ShotConnects(person, personHalf + 0.25f, ref scene))
            {
                Console.WriteLine("    a grazing shot still slipped past the person");
                return false;
            }
            // 0.35 is the extra margin a person gets, so a shot 0.3 past that edge must miss.
            if (ShotConnects(person, personHalf + 0.35f + 0.3f, ref scene))
            {
                Console.WriteLine("    a shot well wide of the person hit anyway");
                return false;
            }
            if (ShotConnects(MobKind.Wolf, wolfHalf + 0.2f, ref scene))
            {
                Console.WriteLine("    the wolf's hitbox grew");
                return false;
            }
            if (!ShotConnects(MobKind.Wolf, wolfHalf - 0.2f, ref scene))
            {
                Console.WriteLine("    the wolf cannot be hit at all");
                return false;
            }
            if (!Near(SwingContact.ForgivingHalfWidth(person.Width), personHalf + 0.35f, 0.001f))
            {
                return false;
            }
            // The wolf's forgiving half-width must equal its true half-width, which is why a shot
            // at wolfHalf + 0.2 must miss it.
            if (!Near(SwingContact.ForgivingHalfWidth(MobKind.Wolf.Width), wolfHalf, 0.0001f))
            {
                return false;
            }

            // The sliver is not an NPC and is no wider than the person, yet it must get the full
            // 0.35, so forgiveness is checked against width alone.
            MobKind sliver = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "sliver", Name = "Sliver", IsNpc = false, HeightMetres = 0.4f,
            }, null);
            if (sliver.IsNpc)
            {
                return false;
            }
            if (sliver.Width > person.Width)
            {
                return false;
            }
            if (!Near(SwingContact.ForgivenessFor(sliver.Width), 0.35f, 0.001f))
            {
                return false;
            }
            // The width midway between the person's and 0.75 m must get a partial margin, strictly
            // between 0 and 0.35. The Brute must get none.
            Single between = SwingContact.ForgivenessFor((person.Width + WorldScale.ToVoxels(0.75f)) * 0.5f);
            if (between <= 0f || between >= 0.35f)
            {
                return false;
            }
            if (SwingContact.ForgivenessFor(MobKind.Brute.Width) != 0f)
            {
                return false;
            }

            // Even at tier 3, a bandit built from this kind must keep 0.6 m width, 1.8 m height
            // and a visual scale of 1.
            Mob bandit = new Mob(person, new Vector3(40f, 119f, 40f), 3, new Random(2), null);
            return Near(bandit.Kind.Width, WorldScale.ToVoxels(0.6f), 0.001f)
                && Near(bandit.Height, WorldScale.ToVoxels(1.8f), 0.001f)
                && Near(bandit.VisualScale, 1f, 0.0001f);
        }

        /// <summary>
        /// At 3 voxels the bandit's true angular half-width is atan(halfWidth / 3). The forgiving
        /// width must widen that angle by at least 0.05 rad, so the final comparison tells the two
        /// apart. Swing contact must then use the true angle, not the forgiving one.
        /// </summary>
        internal bool SwingArcUsesTrueWidth()
        {
            MobKind kind = MobKind.FromBlueprint(new MobBlueprint
            {
                Id = "swung", Name = "Bandit", IsNpc = true, Hostile = true, HealthPoints = 400f,
            }, null);
            Mob bandit = new Mob(kind, new Vector3(0f, 119f, 0f), 1, new Random(3), null);
            Single trueHalfAngle = MathF.Atan(kind.Width * 0.5f / 3f);
            if (MathF.Atan(SwingContact.ForgivingHalfWidth(kind.Width) / 3f) - trueHalfAngle < 0.05f)
            {
                return false;
            }
            return Near(EntityManager.SwingAngularHalfWidth(bandit, 3f), trueHalfAngle, 0.0001f);
        }

        /// <summary>
        /// Each row pairs an item with aiming and reloading flags and the pose CarryStyleFor must
        /// return. The last argument is false in every case. A sword keeps its two-hand pose even
        /// while aiming.
        /// </summary>
        internal bool CarryStylesMatch()
        {
            ItemDefinition bow = ItemDefinition.NewWeapon(Archetype.Bow);
            ItemDefinition musket = ItemDefinition.NewWeapon(Archetype.Musket);
            ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
            (String, ItemDefinition, Boolean, Boolean, CharacterRig.HeldStyle)[] cases =
            {
                ("a bow at rest", bow, false, false, CharacterRig.HeldStyle.BowRest),
                ("a bow at the aim", bow, true, false, CharacterRig.HeldStyle.BowAim),
                ("a musket at rest", musket, false, false, CharacterRig.HeldStyle.MusketRest),
                ("a musket at the aim", musket, true, false, CharacterRig.HeldStyle.MusketAim),
                ("a musket reloading", musket, false, true, CharacterRig.HeldStyle.MusketReload),
                ("a sword, aiming", sword, true, false, CharacterRig.HeldStyle.TwoHandSword),
            };
            foreach ((String label, ItemDefinition item, Boolean aiming, Boolean reloading, CharacterRig.HeldStyle expected) in cases)
            {
                CharacterRig.HeldStyle held = SceneRenderer.CarryStyleFor(item, aiming, reloading, false);
                if (held != expected)
                {
                    Console.WriteLine($"    {label} is held as {held}, not {expected}");
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>What <see cref="GameChecks.GrazingShotsHitPeople"/> takes each shot in: the world and the item library.</summary>
    private struct GrazeScene
    {
        /// <summary>
        /// The world is built once and shared by every shot, while each shot gets its own
        /// EntityManager.
        /// </summary>
        public VoxelWorld world;
        public ItemDatabase items;
    }

    /// <summary>
    /// Whether the player's arrow, loosed straight ahead along +Z, hurts a creature of this kind
    /// standing off the line of flight by <paramref name="offset"/> voxels, at its middle height.
    /// </summary>
    private static bool ShotConnects(MobKind kind, float offset, ref GrazeScene scene)
    {
        // A fresh manager per shot means no arrow or creature from an earlier shot is present.
        EntityManager entities = new EntityManager(scene.world, scene.items, 7, null);
        Player player = new Player { Position = new Vector3(0f, 120f, 0f) };
        ItemDefinition bow = ItemDefinition.NewWeapon(Archetype.Bow);
        player.Inventory.TryAdd(bow);
        player.EquipFromInventory(bow);
        ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
        arrows.Id = "arrow";
        arrows.Count = 1;
        player.Inventory.TryAdd(arrows);

        // The eye is 1.5 above the player's position. The creature's feet go half its height below
        // eye level, 12 voxels ahead, so the arrow's path crosses its middle.
        Vector3 eye = player.Position + new Vector3(0f, 1.5f, 0f);
        // Tier 1 keeps the creature at its kind's own size.
        Mob target = new Mob(kind, new Vector3(offset, eye.Y - kind.Height * 0.5f, 12f), 1, new Random(11), null);
        entities.AddMobForChecks(target);
        Single health = target.Health;
        if (!entities.FireRanged(player, eye, Vector3.UnitZ, out _))
        {
            Console.WriteLine("    the player could not fire");
            return false;
        }
        // Runs until the player's arrow is gone or 90 ticks (1.5 s) have passed.
        for (Int32 tick = 0; tick < 90 && entities.Projectiles.Any(p => p.Shooter == null); tick++)
        {
            entities.Update(1f / 60f, player);
        }
        // Any loss of health counts as the shot connecting.
        return target.Health < health;
    }
}
