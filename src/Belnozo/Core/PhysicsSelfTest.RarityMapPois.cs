/*
 * Helpers and a runner for self-tests over map points of interest, loot rarity and enemy chasing.
 * Geometry helpers find a written block's centre and test whether it sits on a label's row. Other
 * helpers make uniquely named temp paths, delete them again, count substring hits and write a
 * small weapon library into a directory. RunMapPoiChecks adds up the int each Check returns. Chase
 * drives one mob toward a dummy on flat ground, and Staged builds an entity manager with a wolf
 * next to a player.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core
{
    public static partial class PhysicsSelfTest
    {
        // ==================================================================
        // MAP POINTS OF INTEREST
        // ==================================================================

        /// <summary>
        /// The centre of a written block.
        /// </summary>
        private static System.Numerics.Vector2 RarityMiddle(PhysicsSelfTest.Written w)
        {
            // Midpoint of each span: a block with X=10, Right=30, Y=4, Bottom=12 has its centre at
            // (20, 8).
            return new System.Numerics.Vector2(w.X + (w.Right - w.X) * 0.5f, w.Y + (w.Bottom - w.Y) * 0.5f);
        }

        /// <summary>
        /// The centres must be less than 6 units apart vertically, and X must lie strictly between
        /// label.X and label.X+398. With label.X=100, a block at X=250 passes but one at X=500 does
        /// not.
        /// </summary>
        private static bool RarityOnRow(PhysicsSelfTest.Written w, PhysicsSelfTest.Written label)
        {
            // Same line as the label, and to its right within the row.
            return System.MathF.Abs(RarityMiddle(w).Y - RarityMiddle(label).Y) < 6f && w.X > label.X && w.X < label.X + 398f;
        }

        private static string RarityScratch(string what)
        {
            // The "N" format writes the GUID as 32 hex digits without hyphens, so each call gives
            // a new name; no directory is created here.
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"belnozo-lootrarity-{what}-{System.Guid.NewGuid():N}");
        }

        private static void RarityForget(string dir)
        {
            // Any exception from the existence check or the recursive delete is swallowed, so
            // cleanup can never fail a check.
            try
            {
                if (System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.Delete(dir, true);
                }
            }
            catch
            {
            }
        }

        private static int TimesIn(string text, string of)
        {
            // Ordinal, so the count does not depend on the current culture.
            int n = 0;
            // The search resumes after the end of each match, so matches don't overlap: "aa"
            // occurs twice in "aaaa", not three times.
            for (int at = text.IndexOf(of, global::System.StringComparison.Ordinal); at >= 0; at = text.IndexOf(of, at + of.Length, global::System.StringComparison.Ordinal))
            {
                n++;
            }
            return n;
        }

        /// <summary>
        /// A weapon library on disk for the blueprint tests: one weapon per entry, named after
        /// its id, with the given rarity, material and forge kind.
        /// </summary>
        private static Belnozo.Items.ItemDatabase RarityLibrary(string dir, params (string id, Belnozo.Items.ForgeWeaponKind kind, Belnozo.Items.Rarity rarity, string material)[] made)
        {
            // One database on the given directory; every entry below is saved into it.
            var items = new Belnozo.Items.ItemDatabase(dir, false);
            foreach ((string id, Belnozo.Items.ForgeWeaponKind kind, Belnozo.Items.Rarity rarity, string material) in made)
            {
                // An Axe forge kind gets the Dagger archetype, and every other kind gets Sword.
                Belnozo.Items.ItemDefinition d = Belnozo.Items.ItemDefinition.NewWeapon((kind == Belnozo.Items.ForgeWeaponKind.Axe) ? Belnozo.Items.Archetype.Dagger : Belnozo.Items.Archetype.Sword);
                d.Id = id;
                // The name is the id, so tests can find an entry by either.
                d.Name = id;
                d.Rarity = rarity;
                d.Material = material;
                d.Forge = new Belnozo.Items.ForgeBlueprint { Kind = kind };
                items.Save(d);
            }
            return items;
        }

        public static int RunMapPoiChecks()
        {
            // The total is the sum of what each Check returns, in the order listed.
            int num = 0;
            num += Check("every kind of point of interest stands on the map as its own glyph, in opaque cubes, under the marker", PoiGlyphsDistinct);
            num += Check("a place's resources are each kind its nodes yield where they stand, once, in order - ring ore by its ring", TestMapGoods);
            num += Check("the resource filter shows every place with nothing ticked, and only FOUND places holding a ticked kind otherwise", TestMapFilters);
            num += Check("the shipped places say what they hold: the farms wood and flax, the logging camps wood, the mine stone and ore", TestShippedPois);
            num += Check("a biome's resources are its wild - logs where clutter lies, flax where wild flax grows - and never ore without a place", TestBiomeResources);
            num += Check("a biome adds what every place that can stand in it holds - by the POI draw's own filter, ring ore by the ring there", TestJobLists);
            num += Check("every material and gathered kind falls in a map good, and every good's icon is drawn in a material of its own family", TestGoodIcons);
            num += Check("a zone's creatures drop what their loot tables name, raw materials only, through the ring's gate - and meat where the flesh rule butchers", TestMobsMapGoods);
            num += Check("a place lists what its KEPT creatures drop - both sheep farms say wool - and never what its foes carry", TestPlaceGoods);
            // The last check is a method on a new SelfChecks instance rather than a static method
            // of this class.
            return num + Check("a material the ring has not reached is not promised by the zone: the same entry shows where the ring allows it", new SelfChecks().FirstRingWithholdsFloorMaterial);
        }

        // ============================================================
        // ENEMY AGGRO CHASE
        // ============================================================

        private static System.ValueTuple<float, float, int> Chase(Belnozo.Entities.MobKind kind, float seconds)
        {
            PhysicsSelfTest.FlatGround flatGround = new PhysicsSelfTest.FlatGround();
            PhysicsSelfTest.Dummy dummy = new PhysicsSelfTest.Dummy
            {
                Position = new System.Numerics.Vector3(0f, 64f, 0f)
            };
            // Start halfway inside the kind's aggro range.
            Belnozo.Entities.Mob mob = new Belnozo.Entities.Mob(kind, new System.Numerics.Vector3(kind.AggroRange * 0.5f, 64f, 0f), 1, new System.Random(7), null);
            float num = float.MaxValue;
            int num2 = 0;
            // Fixed 1/60 s steps; seconds=2 gives about 120 ticks, and float accumulation can add
            // or drop one.
            for (float num3 = 0f; num3 < seconds; num3 += 0.016666668f)
            {
                // Counts the ticks in which the update reports true.
                if (mob.Update(flatGround, 0.016666668f, dummy, true))
                {
                    num2++;
                }

                // Measured after each update, so this is the closest the mob got during the run,
                // not at its start.
                num = System.MathF.Min(num, System.Numerics.Vector3.Distance(mob.Position, dummy.Position));
            }
            // Returns the closest distance, the final distance and the number of ticks whose
            // update returned true.
            return new System.ValueTuple<float, float, int>(num, System.Numerics.Vector3.Distance(mob.Position, dummy.Position), num2);
        }

        /// <summary>
        /// An entity manager over the staged world, with a wolf spawned 6 units from a player
        /// standing at the origin.
        /// </summary>
        private static System.ValueTuple<Belnozo.Entities.EntityManager, Player, Belnozo.Entities.Mob> Staged(string tag)
        {
            // The mob database uses the temp folder named by tag, and the item database below uses
            // its "items" subfolder, so one tag keeps both together.
            MobDatabase mobDatabase = new MobDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(), tag));
            mobDatabase.Load();
            VoxelWorld world = StagedWorld.Value;
            ItemDatabase itemDatabase = new ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(), tag, "items"), true);
            itemDatabase.Load();
            // Wild spawns are switched off at construction so they can't add mobs alongside the
            // wolf spawned below.
            Belnozo.Entities.EntityManager entityManager = new Belnozo.Entities.EntityManager(world, itemDatabase, 4, mobDatabase)
            {
                SuppressWildSpawns = true
            };
            Player player = new Player
            {
                Position = new System.Numerics.Vector3(0f, 64f, 0f)
            };
            // The wolf is 6 units along x from the player at the same height 64.
            Belnozo.Entities.Mob mob = entityManager.SpawnAt(Belnozo.Entities.MobKind.Wolf, new System.Numerics.Vector3(6f, 64f, 0f), 1, true, null);
            return new System.ValueTuple<Belnozo.Entities.EntityManager, Player, Belnozo.Entities.Mob>(entityManager, player, mob);
        }
    }
}
