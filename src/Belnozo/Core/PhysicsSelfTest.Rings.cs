/*
 * Runs a suite of headless checks over the world's rings and prints a one-line summary. The rings
 * are the concentric bands of the world, and the checks cover how tiers scale mob strength, the
 * level curve, ring borders, the ores in mine pits, biome snapping, points of interest, and which
 * gear and machines each ring allows. Each check is a named lambda passed to Check. The sum of
 * what Check returns is printed and handed back, so zero means every check passed. Several checks
 * replace the static WorldRings state and put it back with Reset in a finally block, so they can
 * run in any order.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Headless checks for simulation code.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the number of failed ring checks, after printing a pass-or-fail line to the console.
    /// </summary>
    public static int RunRingChecks()
    {
        // Accumulates what each Check call returns; the final summary treats zero as all passed.
        int failed = 0;
        // Starts from the default ring book so that state left over from earlier suites cannot
        // shift borders, ores or tiers.
        Belnozo.World.WorldRings.Reset();
        // With no biome lookup the borders stay at their nominal radii; only the border-bending
        // check installs one, and it clears it again.
        Belnozo.World.WorldRings.BiomeAt = null;

        // The checks below only test what TierCurve returns for a table and a tier; they never
        // look at how it builds that value.
        failed += Check("the tier curves make damage climb faster than health, and never throw", () =>
        {
            var combat = CombatTuning.Current;
            float hp5 = Mob.TierCurve(combat.MobHealthTierCurve, 5);
            float dmg5 = Mob.TierCurve(combat.MobDamageTierCurve, 5);
            // A tier-5 mob must gain more from its damage multiplier than from its health
            // multiplier.
            if (dmg5 <= hp5)
            {
                Console.WriteLine($"    at tier 5 damage is x{dmg5} against health x{hp5} - " +
                    "out-of-depth is a grind, not a wall");
                return false;
            }

            // Tier 1 must return exactly 1 from both tables, so a mob in the first ring is left at
            // its base stats.
            if (Mob.TierCurve(combat.MobHealthTierCurve, 1) != 1f ||
                Mob.TierCurve(combat.MobDamageTierCurve, 1) != 1f)
            {
                Console.WriteLine("    tier 1 is no longer the baseline");
                return false;
            }
            // Damage must rise strictly from each tier to the next, from tier 2 up to tier 5.
            for (int tier = 2; tier <= 5; tier++)
            {
                if (Mob.TierCurve(combat.MobDamageTierCurve, tier) <= Mob.TierCurve(combat.MobDamageTierCurve, tier - 1))
                {
                    Console.WriteLine($"    tier {tier} does not hit harder than tier {tier - 1}");
                    return false;
                }
            }

            // No tier, a negative one, and one past the table all degrade rather than throw -
            // the value is not clamped to the rings, so 0 and beyond-five must just be safe.
            foreach (int tier in new[] { 6, 9, 40, 0, -3 })
            {
                // Any returned value that is NaN, infinite, zero or negative counts as a failure
                // for these tiers.
                float v = Mob.TierCurve(combat.MobDamageTierCurve, tier);
                if (!float.IsFinite(v) || v <= 0f)
                {
                    Console.WriteLine($"    tier {tier} produced {v}");
                    return false;
                }
            }

            // Past the last listed tier the curve keeps climbing rather than flattening.
            if (Mob.TierCurve(combat.MobDamageTierCurve, 6) <= Mob.TierCurve(combat.MobDamageTierCurve, 5))
            {
                Console.WriteLine("    past the table the curve flattens instead of continuing");
                return false;
            }

            // A one-entry table, an empty one and no table at all must not index off the end.
            return Mob.TierCurve(new[] { 2f }, 7) == 2f &&
                   Mob.TierCurve([], 3) == 1f &&
                   Mob.TierCurve(null, 3) == 1f;
        });

        // Loads the shipped rings file from Paths.Rings and requires every ring's three scale
        // fields to be exactly 1.
        failed += Check("the shipped rings trim nothing, so tier scaling is applied once", () =>
        {
            // A ring that also carried a flat trim would scale every mob in it twice: once
            // from the tier curve, once from its own number.
            var db = new RingDatabase(Paths.Rings);
            db.Load();
            var book = db.Book;
            // An empty book would pass the loop below without testing anything, so it counts as a
            // failure.
            if (book.Rings.Count == 0)
            {
                Console.WriteLine("    the shipped rings.json produced no rings - this check proves nothing");
                return false;
            }
            foreach (var ring in book.Rings)
            {
                if (ring.MobHealthScale != 1f || ring.MobDamageScale != 1f || ring.MobXpScale != 1f)
                {
                    Console.WriteLine($"    ring {ring.Index} ({ring.Name}) trims {ring.MobHealthScale}/{ring.MobDamageScale}/{ring.MobXpScale} " +
                        "rather than leaving it to the curve");
                    return false;
                }
            }
            return true;
        });

        // LoadOutput returns the text produced when the biomes in a folder are loaded; the check
        // reads that text for what it names.
        failed += Check("the biome library skips the rings' table and says nothing of it - and still says a file in its folder that cannot be read", () =>
        {
            // A folder name made unique with a GUID, so parallel or repeated runs never share
            // files.
            string tmp = Path.Combine(Path.GetTempPath(), "bw-biome-rings-" + Guid.NewGuid().ToString("N"));

            // Both halves in one: the rings' table in the folder quiet, a broken biome loud.
            string realBiomes = LoadOutput(Paths.Biomes);
            // The shipped biomes folder must load without any "failed to load" message before the
            // mixed folder is tried.
            if (realBiomes.Contains("failed to load", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("    the shipped biomes' folder was said to fail: " + realBiomes.Trim());
                return false;
            }

            Directory.CreateDirectory(tmp);
            try
            {
                // A copy of the real rings file sits beside a broken file, so one load shows both
                // the skip and the report.
                File.Copy(Paths.Rings, Path.Combine(tmp, Path.GetFileName(Paths.Rings)));
                // This JSON has the shape of a rings table, not a biome, so the loader has no way
                // to read it as a biome.
                File.WriteAllText(Path.Combine(tmp, "Broken.json"), "{ \"rings\": [ { \"index\": 0 } ] }");

                string mixed = LoadOutput(tmp);
                // The file name is matched without regard to case, so any mention of the rings
                // file counts as saying something about it.
                if (mixed.Contains(Path.GetFileName(Paths.Rings), StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("    the rings' table was said of: " + mixed.Trim());
                    return false;
                }
                // And the promise still holds the other way round - a file in the folder that
                // genuinely cannot be read is reported, so the test above proves the filter and
                // not an exception swallowing the whole method.
                if (!mixed.Contains("Broken.json", StringComparison.Ordinal))
                {
                    Console.WriteLine("    a file that cannot be read as a biome went unsaid: '" + mixed.Trim() + "'");
                    return false;
                }
            }
            finally { Directory.Delete(tmp, recursive: true); }

            // The skip was tested with the file name taken from Paths.Rings, so that name must
            // also be the literal rings.json.
            if (Path.GetFileName(Paths.Rings) != "rings.json")
            {
                Console.WriteLine("    the biome library's name for the rings' table is not Paths.Rings's");
                return false;
            }
            return true;
        });

        // Five rings of ten levels each give the cap of 50; the player's cap must be the same
        // value.
        failed += Check("the rings, the tiers and the level cap are one structure", () =>
        {
            if (WorldRings.Count != 5) return false;
            if (WorldRings.MaxLevel != 50) return false;
            if (Player.MaxLevel != WorldRings.MaxLevel) return false;
            // Level 10 is still tier 1 and level 11 is tier 2; level 99, past the cap, must land
            // in the last tier, 5.
            foreach (var (level, tier) in new[] { (1, 1), (10, 1), (11, 2), (20, 2), (21, 3), (40, 4), (41, 5), (50, 5), (99, 5) })
            {
                if (WorldRings.TierForLevel(level) != tier)
                {
                    Console.WriteLine($"    level {level} lands in tier {WorldRings.TierForLevel(level)}, not {tier}");
                    return false;
                }
            }
            for (int tier = 1; tier <= WorldRings.Count; tier++)
            {
                // For tier t the range must be (t-1)*10+1 to t*10, so tier 3 covers levels 21 to
                // 30.
                var (lo, hi) = WorldRings.LevelsForTier(tier);
                if (lo != (tier - 1) * 10 + 1 || hi != tier * 10)
                {
                    Console.WriteLine($"    tier {tier} claims levels {lo}-{hi}");
                    return false;
                }
            }
            return true;
        });

        // Pushes a new player far past the cap and requires the level to stop exactly at
        // Player.MaxLevel.
        failed += Check("levelling stops at the cap with a full bar, not an empty one", () =>
        {
            var player = new Player { Position = Vector3.Zero };
            // 500 gains of 10,000 give 5,000,000 experience, which is far more than the whole
            // curve needs.
            for (int i = 0; i < 500; i++) player.GainExperience(10_000);

            if (player.Level != Player.MaxLevel)
            {
                Console.WriteLine($"    reached level {player.Level}, cap is {Player.MaxLevel}");
                return false;
            }
            // Not zero of fifty - the bar finishes, so the player can tell the top is reached
            // rather than that its maths has broken.
            if (player.Experience != player.ExperienceForNextLevel) return false;
            // IsMaxLevel has to agree with the level the player reached.
            return player.IsMaxLevel;
        });

        // ExperienceForLevel(L) is the cost to go from level L to L+1. Tier 1 costs 500 +
        // 450*(L-1), and later tiers cost 2,500 + 225*(L-11).
        failed += Check("levels 1-10 take ten times the base curve and later tiers five: level 1 500, level 10 4550, level 11 2500, 1 to 10 is 20,700 - and a new player's bar reads it", () =>
        {
            // These worked values follow from the formulas: level 10 is 500+9*450=4,550, and level
            // 49 is 2,500+38*225=11,050.
            foreach (var (level, cost) in new[] { (1, 500), (2, 950), (10, 4_550), (11, 2_500), (49, 11_050) })
            {
                if (Player.ExperienceForLevel(level) != cost)
                {
                    Console.WriteLine($"    level {level} takes {Player.ExperienceForLevel(level)}, {cost} wanted");
                    return false;
                }
            }
            // The total the first stretch demands.
            int firstTier = 0;
            // Adds the costs of levels 1 through 9, which is the experience needed to reach level
            // 10: nine terms averaging 2,300 give 20,700.
            for (int level = 1; level < 10; level++)
                firstTier += Player.ExperienceForLevel(level);
            if (firstTier != 20_700)
            {
                Console.WriteLine($"    level 1 to 10 takes {firstTier}, 20700 wanted");
                return false;
            }

            // A fresh character reaches level 2 at exactly 500 and then needs 950.
            var fresh = new Player { Position = Vector3.Zero };
            // 499 stays one point short of the 500 that level 1 costs.
            fresh.GainExperience(499);
            if (fresh.Level != 1) return false;
            fresh.GainExperience(1);
            // The last point lifts the player to level 2, and the bar now shows level 2's cost of
            // 950.
            return fresh.Level == 2 && fresh.ExperienceForNextLevel == 950;
        });

        // ExperienceOverCurve gives a per-tier figure that the failure message reports as a count
        // of kills.
        failed += Check("no later tier takes more kills than the first", () =>
        {
            float firstTierKills = ExperienceOverCurve(1);
            for (int tier = 2; tier <= WorldRings.Count; tier++)
            {
                // The 1.001 factor lets a later tier exceed the first by 0.1% before it fails,
                // which absorbs float rounding.
                if (ExperienceOverCurve(tier) > firstTierKills * 1.001f)
                {
                    Console.WriteLine($"    tier {tier} is {ExperienceOverCurve(tier) / firstTierKills:0.00}x the first tier's kills");
                    return false;
                }
            }
            return true;
        });

        failed += Check("a ring's border is where it says, and the world stops at the last", () =>
        {
            // The home ring's outer radius in voxels; the positions tested below sit 8 voxels
            // either side of it.
            int home = WorldRings.OuterRadiusVoxels(0);

            if (WorldRings.RingAt(0, 0) != 0) return false;
            if (WorldRings.RingAt(home - 8, 0) != 0) return false;   // a block inside is still home
            if (WorldRings.RingAt(home + 8, 0) != 1) return false;   // one outside is the ring beyond
            // 0.7071 is about 1/√2, so this point lies on the diagonal just inside the home
            // border; this shows RingAt measures radial distance and not each axis on its own.
            if (WorldRings.RingAt((int)(home * 0.7071f) - 8, (int)(home * 0.7071f) - 8) != 0) return false;

            // Past the last ring is beyond the world, yet a point far out still reports the last ring.
            int last = WorldRings.OuterRadiusVoxels(WorldRings.Count - 1);
            // Beyond is tested 8 voxels inside and 800 outside the last ring's outer radius, so
            // the check does not rely on a point exactly on the border.
            if (WorldRings.Beyond(last - 8, 0)) return false;
            if (!WorldRings.Beyond(last + 800, 0)) return false;
            // A point at four times the last radius must still be reported as ring Count-1, which
            // is 4.
            return WorldRings.RingAt(last * 4, 0) == WorldRings.Count - 1;
        });

        failed += Check("the home ring is the radius the census measured", () =>
        {
            // The default book's outer radii go in 4,000 m steps: 4,000, 8,000, 12,000, 16,000 and
            // 20,000.
            var book = RingBook.Default();
            for (int i = 0; i < 5; i++)
            {
                if (book.Rings[i].OuterRadiusMetres != 4000 * (i + 1))
                {
                    Console.WriteLine($"    ring {i} reaches {book.Rings[i].OuterRadiusMetres} m");
                    return false;
                }
            }
            return true;
        });

        // Feeds Normalise a book with only two rings, an out-of-range tier of 99 and a second ring
        // whose radius is smaller than the first.
        failed += Check("a broken ring book is repaired rather than believed", () =>
        {
            var book = new RingBook();
            book.Rings.Add(new RingSpec { Name = "Only", OuterRadiusMetres = 9_000, Tier = 99 });
            book.Rings.Add(new RingSpec { Name = "Backwards", OuterRadiusMetres = 200 });
            book.Normalise();

            // After Normalise the book must hold exactly five rings.
            if (book.Rings.Count != 5) return false;
            int last = 0;
            foreach (var ring in book.Rings)
            {
                // Radii must rise strictly from ring to ring, so two rings with the same radius
                // fail as well.
                if (ring.OuterRadiusMetres <= last)
                {
                    Console.WriteLine($"    '{ring.Name}' reaches {ring.OuterRadiusMetres} m, inside {last} m");
                    return false;
                }
                last = ring.OuterRadiusMetres;
                if (ring.Name.Length == 0) return false;
                // Tiers must fall within 1 to 9, and every ring must name at least one ore.
                if (ring.Tier is < 1 or > 9) return false;
                if (ring.Ores.Count == 0) return false;
            }
            return true;
        });

        // Uses the default book for the ore tables and the default world for OreAt.
        failed += Check("what a mine pit holds is decided by its ring, and spread across a ring", () =>
        {
            var book = RingBook.Default();

            // The first ring holds neither copper nor iron; the second is where copper appears.
            if (book.Rings[0].Ores.Contains(ResourceKind.Copper)) return false;
            if (book.Rings[0].Ores.Contains(ResourceKind.Iron)) return false;
            if (!book.Rings[1].Ores.Contains(ResourceKind.Copper)) return false;

            // The centre of the world is stone.
            WorldRings.Reset();
            int home = WorldRings.OuterRadiusVoxels(0);
            if (WorldRings.OreAt(0, 0) != ResourceKind.Stone) return false;

            // A whole circle through the ring is sampled, so every ore it names is seen.
            var seen = new System.Collections.Generic.HashSet<ResourceKind>();
            // The angle steps 0.37 radians 400 times, about 23 turns, so samples fall all around
            // the circle. That is enough to meet every ore ring 1 lists.
            for (int i = 0; i < 400; i++)
            {
                double t = i * 0.37;
                // In the default book ring 1 spans one to two times the home radius, so 1.5 times
                // the home radius lies in its middle.
                double radius = home * 1.5;       // comfortably inside ring 1, clear of the border
                seen.Add(WorldRings.OreAt((int)(Math.Cos(t) * radius), (int)(Math.Sin(t) * radius)));
            }
            var ringOne = WorldRings.OresOf(1).ToHashSet();
            // Equal sets are required, so an ore that never turns up fails the check, and so does
            // one that ring 1 does not list.
            if (!seen.SetEquals(ringOne))
            {
                Console.WriteLine("    ring 1 shows " + string.Join('/', seen) + ", names " + string.Join('/', ringOne));
                return false;
            }
            // The same position asked twice must give the same ore.
            return WorldRings.OreAt((int)(home * 1.5f), 120) == WorldRings.OreAt((int)(home * 1.5f), 120);
        });

        // Covers two routes for wood: Normalise on a book, then a book put into the world through
        // Adopt.
        failed += Check("a mine pit never holds timber, whatever the ring book says", () =>
        {
            var book = RingBook.Default();

            // Every ring named as holding wood - the state a hand-edit can leave a ring book in.
            foreach (var ring in book.Rings) ring.Ores.Add(ResourceKind.Wood);
            // Normalise must remove wood from every ring and still leave each ring with at least
            // one ore.
            book.Normalise();
            foreach (var ring in book.Rings)
            {
                if (ring.Ores.Contains(ResourceKind.Wood))
                {
                    Console.WriteLine("    " + ring.Name + " still names wood as one of its ores");
                    return false;
                }
            }
            // And no ring is left empty by it.
            foreach (var ring in book.Rings)
            {
                if (ring.Ores.Count <= 0)
                {
                    Console.WriteLine("    " + ring.Name + " was left with no ore at all");
                    return false;
                }
            }

            // The folder is created empty and rings.json is never written, so the database works
            // only from the book it holds in memory.
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_rings_" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string rings = Path.Combine(dir, "rings.json");
            try
            {
                var db = new RingDatabase(rings);
                foreach (var ring in db.Book.Rings) ring.Ores.Add(ResourceKind.Wood);
                // Wood is added after the database is built and before Adopt, so the world
                // receives it, and OreAt must still never return wood.
                WorldRings.Adopt(db);

                int home = WorldRings.OuterRadiusVoxels(0);
                for (int i = 0; i < 600; i++)
                {
                    double t = i * 0.37;
                    // Half the home radius keeps every sample inside the first ring.
                    double radius = home * 0.5;
                    var kind = WorldRings.OreAt((int)(Math.Cos(t) * radius), (int)(Math.Sin(t) * radius));
                    if (kind == ResourceKind.Wood)
                    {
                        Console.WriteLine("    a mine pit in the first ring handed out timber");
                        return false;
                    }
                }
            }
            finally
            {
                // The default world is restored before the folder is deleted, so the checks after
                // this one do not run on the wood-tainted book.
                WorldRings.Reset();
                Directory.Delete(dir, recursive: true);
            }
            return true;
        });

        // BiomeAt is a settable lookup from a position to a biome; RingAt consults it when
        // deciding where a border falls.
        failed += Check("a ring border bends to keep one biome patch at one tier", () =>
        {
            WorldRings.Reset();
            int home = WorldRings.OuterRadiusVoxels(0);

            // A lookup that returns plains everywhere makes the whole world one patch, which is
            // the case where the border should bend most.
            WorldRings.BiomeAt = (_, _) => Biome.Plains;
            try
            {
                // With plains everywhere, a point just past the nominal border stays in the
                // home ring: the border bends around the patch.
                if (WorldRings.RingAt(home + 200, 0) != 0)
                {
                    Console.WriteLine("    a border did not bend at all - the snap is not running");
                    return false;
                }

                // The bend is bounded: far enough out, the next ring starts whatever the biome.
                if (WorldRings.RingAt(home + 4000, 0) != 1)
                {
                    Console.WriteLine("    a border bent past its bound - one biome can move the world");
                    return false;
                }

                // Where the biome changes at the nominal border, the border does not bend.
                WorldRings.BiomeAt = (x, z) => x * x + z * z > (long)home * home
                    ? Biome.Desert
                    : Biome.Plains;
                // The point 200 voxels out is desert, so it falls in ring 1 even though the same
                // point stayed in ring 0 above.
                return WorldRings.RingAt(home + 200, 0) == 1;
            }
            finally { WorldRings.BiomeAt = null; }
        });

        // A ring's POI list names the only kinds it permits; an empty list permits every kind.
        failed += Check("an empty ring list allows everything, a filled one only itself", () =>
        {
            var book = RingBook.Default();
            // Only the home ring names a POI kind; every other ring's list stays empty.
            book.Rings[0].Pois.Add("ruin");

            // No file is written at this path. The book is filled in memory and then adopted.
            var db = new RingDatabase(Path.Combine(Path.GetTempPath(), "belnozo_rings_" + Guid.NewGuid() + ".json"));
            db.Book.Rings.Clear();
            db.Book.Rings.AddRange(book.Rings);
            // Through Adopt, so the world takes up the whole book.
            WorldRings.Adopt(db);

            try
            {
                // Ruin is listed in the home ring and camp is not, so at the origin ruin is
                // allowed and camp is refused.
                if (!WorldRings.PoiAllowed(0, 0, "ruin")) return false;
                if (WorldRings.PoiAllowed(0, 0, "camp")) return false;

                // Outside the home ring nothing is restricted.
                int beyond = WorldRings.OuterRadiusVoxels(0) + 400;
                return WorldRings.PoiAllowed(beyond, 0, "camp") && WorldRings.PoiAllowed(beyond, 0, "ruin");
            }
            finally { WorldRings.Reset(); }
        });

        // An empty selection stands for every option, so ticking all three boxes has to collapse
        // back to an empty list.
        failed += Check("ticking every box is the same as saying nothing at all", () =>
        {
            System.Collections.Generic.List<(string, string)> all = [("ruin", "Ruin"), ("camp", "Camp"), ("cave", "Cave")];
            var picked = new System.Collections.Generic.List<string>();

            // Starting from empty, which means all three are ticked, un-ticking camp leaves ruin
            // and cave.
            BiomeForgeScreen.Toggle(picked, all, "camp");
            if (picked.Count != 2 || picked.Contains("camp"))
            {
                Console.WriteLine("    after un-ticking camp: " + string.Join('/', picked));
                return false;
            }

            // Ticking camp again ticks every box, which is kept as an empty list.
            BiomeForgeScreen.Toggle(picked, all, "camp");
            if (picked.Count != 0)
            {
                Console.WriteLine($"    re-ticking left {picked.Count} behind");
                return false;
            }

            // Camp is un-ticked again, leaving ruin and cave; un-ticking cave then leaves only
            // ruin.
            BiomeForgeScreen.Toggle(picked, all, "camp");
            BiomeForgeScreen.Toggle(picked, all, "cave");
            return picked.Count == 1 && picked[0] == "ruin";
        });

        // Each row gives a tier, a weapon archetype and whether RingGear.Allowed must accept it.
        failed += Check("no reach and no guns in the first rings", () =>
        {
            WorldRings.Reset();

            // Bows and spears first appear in the third ring, muskets in the fourth.
            foreach (var (tier, archetype, allowed) in new[]
            {
                (1, Archetype.Sword, true),
                (1, Archetype.Bow, false), (1, Archetype.Spear, false), (1, Archetype.Musket, false),
                (2, Archetype.Bow, false), (2, Archetype.Musket, false),
                (3, Archetype.Bow, true), (3, Archetype.Spear, true), (3, Archetype.Musket, false),
                (4, Archetype.Musket, true),
                (5, Archetype.Musket, true),
            })
            {
                // The probe is made of wood, which tier 1 accepts, so only the archetype can
                // decide the result.
                var item = new ItemDefinition
                {
                    Id = "probe", Name = "Probe", Category = ItemCategory.Weapon,
                    Archetype = archetype, Material = "Wood",
                };
                if (RingGear.Allowed(item, tier) != allowed)
                {
                    Console.WriteLine($"    tier {tier} {(allowed ? "refused" : "allowed")} a {archetype}");
                    return false;
                }
            }
            return true;
        });

        // Each row gives a tier, a material and whether it must be allowed. Copper opens at tier
        // 2, iron at 3 and steel at 4.
        failed += Check("steel stays out of the rings that have not earned it", () =>
        {
            WorldRings.Reset();

            // Each material is first allowed one ring later than the one before it.
            foreach (var (tier, material, allowed) in new[]
            {
                (1, ForgeMaterial.Wood, true),
                (1, ForgeMaterial.Copper, false), (1, ForgeMaterial.Iron, false), (1, ForgeMaterial.Steel, false),
                (2, ForgeMaterial.Copper, true), (2, ForgeMaterial.Iron, false),
                (3, ForgeMaterial.Iron, true), (3, ForgeMaterial.Steel, false),
                (4, ForgeMaterial.Steel, true),
                (5, ForgeMaterial.Steel, true),
            })
            {
                // The material is read back first, so a wrong answer from Allowed cannot be put
                // down to MaterialOf misreading the item.
                var item = ProbeSword(material);
                if (RingGear.MaterialOf(item) != material)
                {
                    Console.WriteLine($"    a {material} sword did not read as {material}");
                    return false;
                }
                if (RingGear.Allowed(item, tier) != allowed)
                {
                    Console.WriteLine($"    tier {tier} {(allowed ? "refused" : "allowed")} {material}");
                    return false;
                }
            }
            return true;
        });

        failed += Check("machines are never loot, and are sold only where they should be", () =>
        {
            // No roll at any tier may drop a machine.
            WorldRings.Reset();
            // Loads the shipped item library; the same library backs both the loot rolls and the
            // price checks below.
            var db = new ItemDatabase(Paths.Items, true);
            db.Load();

            // A fixed seed makes the 1,000 rolls the same on every run, so a failure here can be
            // reproduced.
            var rng = new System.Random(4242);
            for (int tier = 1; tier <= 5; tier++)
            {
                for (int i = 0; i < 200; i++)
                {
                    var rolled = LootGenerator.Roll(db, tier, rng);
                    // A roll may return null, meaning nothing dropped, and that counts as a pass.
                    if (rolled != null && rolled.Category == ItemCategory.Vehicle)
                    {
                        Console.WriteLine($"    tier {tier} dropped a machine: '{rolled.Name}'");
                        return false;
                    }
                }
            }

            // Each machine is sold from its own ring onwards.
            foreach (var (tier, kind, sold) in new[]
            {
                (1, VehicleKind.Car, false), (2, VehicleKind.Car, false), (3, VehicleKind.Car, true),
                (3, VehicleKind.Balloon, false), (3, VehicleKind.Plane, false),
                (4, VehicleKind.Balloon, true), (4, VehicleKind.Plane, false),
                (5, VehicleKind.Plane, true), (2, VehicleKind.Boat, false), (3, VehicleKind.Boat, true),
                (5, VehicleKind.Boat, true),
            })
            {
                if (RingGear.VehicleSold(kind, tier) != sold)
                {
                    Console.WriteLine($"    tier {tier} {(sold ? "refused" : "sold")} the {kind}");
                    return false;
                }
            }

            // Wrights are expected only in rings that sell at least one machine; the first
            // machines appear in ring 3.
            if (RingGear.WrightAppears(1) || RingGear.WrightAppears(2))
            {
                Console.WriteLine("    a wright stands in a ring that sells no machines");
                return false;
            }
            if (!RingGear.WrightAppears(3))
            {
                Console.WriteLine("    no wright in the ring that sells the car");
                return false;
            }

            return true;
        });

        // Each listed vehicle id must exist in the shipped library and carry exactly the stated
        // price.
        failed += Check("a machine costs what it is worth", () =>
        {
            var db = new ItemDatabase(Paths.Items, true);
            db.Load();

            foreach (var (id, price) in new[]
            {
                ("vehicle_car", 3_500), ("vehicle_balloon", 6_000),
                ("vehicle_plane", 10_000), ("vehicle_boat", 2_500),
            })
            {
                var item = db.Find(id);
                if (item == null) { Console.WriteLine("    no item called " + id); return false; }
                if (item.Price != price) { Console.WriteLine($"    {id} costs {item.Price}, wanted {price}"); return false; }
            }
            return true;
        });

        // Each material has an accepted price band; wood and stone share the band of 60 to 110.
        failed += Check("a stone weapon costs about 80 and a steel one about 800", () =>
        {
            // Judged against the shipped library, since what a player buys is the entry.
            var db = new ItemDatabase(Paths.Items, true);
            db.Load();
            var wanted = new[] { ("Wood", 60, 110), ("Stone", 60, 110), ("Copper", 130, 240), ("Iron", 290, 520), ("Steel", 620, 1_000) };

            int checkedWeapons = 0;
            foreach (var weapon in db.All)
            {
                // Only weapons whose Price is not above zero are judged, because their price comes
                // from TradeScreen.PriceOf.
                if (weapon.Category != ItemCategory.Weapon || weapon.Price > 0) continue;
                if (RingGear.MaterialOf(weapon) is not { } material) continue;
                var match = wanted.FirstOrDefault(w => string.Equals(w.Item1, material.ToString(), StringComparison.OrdinalIgnoreCase));
                // A default tuple from FirstOrDefault has a null name, meaning this weapon's
                // material has no band and is skipped.
                if (match.Item1 is null) continue;

                int price = TradeScreen.PriceOf(weapon);
                checkedWeapons++;
                if (price < match.Item2 || price > match.Item3)
                {
                    Console.WriteLine($"    {weapon.Name} ({material}) costs {price}, " +
                        $"wanted {match.Item2}-{match.Item3}");
                    return false;
                }
            }
            // At least 20 judged weapons are required, so a library that has too few to judge
            // cannot pass.
            if (checkedWeapons >= 20) return true;
            Console.WriteLine($"    only {checkedWeapons} priced weapons to judge - the library is too thin");
            return false;
        });

        // The summary line is printed whether or not any check failed, and the count is returned
        // as well.
        Console.WriteLine(failed == 0 ? "All ring checks passed." : $"{failed} ring check(s) FAILED.");

        return failed;
    }
}
