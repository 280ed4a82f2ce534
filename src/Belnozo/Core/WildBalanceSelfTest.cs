/*
 * Measures the wild-spawn rulings in four groups, whose failure counts Run adds up: the static
 * tables and WildBalance numbers, the mob kinds the rulings produce, how a wolf's AI reacts to the
 * shortened notice range, and spawn censuses over a generated server-mode world. Each group hands
 * named lambdas to Check, which prints pass or FAIL and turns a thrown exception into a failure.
 * Say prints a diagnostic and returns false, so a failing branch reads "return Say(...)" or "ok ||
 * Say(...)". The world checks build one Arena, find three places with FindPlace and stream their
 * ground in. They then compare Births (per-tick counts from empty) and Fills (snapshots filled to
 * the cap) under WildBalance.None and WildBalance.Shipped. Seed and Scale are read once from the
 * environment in the static constructor, and Arena resets the static BiomeRules and WorldRings
 * state when it is made and when it is disposed.
 */
using System.Diagnostics;
using System.Numerics;
using System.Text;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
///     The shipped rulings on the wild (<see cref="WildBalance.Shipped" />) - a forest keeps 0.85 of its wolves and a
///     forest wolf 0.8 of its notice range, a tundra keeps half of its brutes and half of its yetis - take effect where
///     they are ruled and leave every other wild animal exactly as it was.
/// </summary>
/// <remarks>
///     <para>Checked on the tables alone (which draws are ruled, what a draw costs of the generator's random stream,
///     what room each biome keeps), on the creatures the rulings make, on a wolf's notice and give-up distances, and
///     over a server-mode world of seed 4242 (<c>BW_SELFTEST_SEED</c>): births and fills round a player in a forest, a
///     tundra and country with neither, on the single player's tick and on the party's, and with a forest list of the
///     Gamemaker's own.</para>
/// </remarks>
public static class WildBalanceSelfTest
{
    #region The rulings

    /// <summary>The generator's seed (<c>BW_SELFTEST_SEED</c>, 4242 by default).</summary>
    private static readonly int Seed;

    /// <summary>The census scale (<c>BW_WILD_SCALE</c>, 1 by default); the long censuses run this many times over.</summary>
    private static readonly int Scale;

    /// <summary>
    ///     The biome tables as they stood; a biome not listed draws slime.
    /// </summary>
    private static readonly ValueTuple<Biome, string>[] OldTables;

    /// <summary>
    /// Runs once, before the class is first used, so the environment is read a single time for the
    /// whole run and later changes to it have no effect.
    /// </summary>
    static WildBalanceSelfTest()
    {
        // Any integer is accepted here, zero and negatives included; a missing or non-numeric
        // value falls back to 4242.
        Seed = int.TryParse(Environment.GetEnvironmentVariable("BW_SELFTEST_SEED"),
            out int env) ? env : 4242;
        // Only a positive integer is taken, so "0", "-3" or "abc" all leave the census scale at 1
        // and the long censuses never run zero passes.
        Scale = int.TryParse(Environment.GetEnvironmentVariable("BW_WILD_SCALE"),
            out int scale) && scale > 0 ? scale : 1;

        // Each entry is a space-separated species list in the same format Names produces, so the
        // first ruling check compares plain strings. A repeated name counts: the forest's two
        // wolves among six entries are the 2/6 in the room check further down. Biomes missing from
        // this list are compared against "Slime".
        OldTables =
        [
            (Biome.Ocean, "Slime"),
            (Biome.Beach, "Slime"),
            (Biome.Plains, "Slime Slime Wolf Sheep Boar"),
            (Biome.Forest, "Wolf Wolf Slime Skeleton Boar Stag"),
            (Biome.Desert, "Skeleton Skeleton Slime Scorpion Vulture"),
            (Biome.Mountains, "Brute Skeleton Wolf Yeti Vulture"),
            (Biome.Tundra, "Wolf Skeleton Brute Sheep Yeti"),
            (Biome.MegaMountains, "Yeti Yeti Brute Vulture"),
            (Biome.WickedPlains, "Wolf Wolf Skeleton Slime"),
            (Biome.Sporewood, "Skeleton Skeleton Slime Brute"),
            (Biome.Scourlands, "Wolf Wolf Skeleton Scorpion"),
            (Biome.Whitepan, "Scorpion Scorpion Vulture Brute"),
            (Biome.Glasswaste, "Wolf Skeleton Skeleton Brute"),
            (Biome.Ashpeaks, "Wolf Wolf Vulture Brute"),
            (Biome.Rimefall, "Wolf Wolf Stag Yeti"),
            (Biome.Stormcrown, "Skeleton Skeleton Vulture Brute"),
            (Biome.Shallows, "Slime Slime Stag Wolf"),
            (Biome.Hollows, "Boar Wolf Skeleton Brute"),
            (Biome.FloatingIslands, "Sheep Sheep Stag Vulture Wolf")
        ];
    }

    /// <summary>A ground with nothing on or in it: everything below 64, so a mob rides it without falling.</summary>
    private sealed class FlatGround : IVoxelSource
    {
        /// <inheritdoc />
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Stone fills every layer below 64 and y = 64 is the first air layer, so a mob placed
            // at y 64 stands on the stone's top face.
            return wy < 64 ? BlockType.Stone : BlockType.Air;
        }

        /// <inheritdoc />
        public bool IsLoaded(int wx, int wy, int wz)
        {
            // Every position reports loaded, so a mob's update on this ground never meets an
            // unloaded region.
            return true;
        }
    }

    /// <summary>A standing target for a mob's sight, at ground level, healthy enough to stand.</summary>
    private sealed class Dummy : ICombatTarget
    {
        /// <inheritdoc />
        public Vector3 Position { get; set; }

        /// <inheritdoc />
        public float MaxHealth => 100f;

        /// <summary>Its health.</summary>
        public float Health { get; private set; } = 100f;

        /// <inheritdoc />
        public bool IsAlive => Health > 0f;

        /// <inheritdoc />
        public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source)
        {
            // Health goes down but is never restored. Notices and GivesUpAt each make a new Dummy,
            // so no damage carries from one probe into the next.
            Health -= amount;
        }

        /// <inheritdoc />
        public void Heal(float amount)
        {
        }

        /// <inheritdoc />
        public void AddStatus(StatusKind kind, float magnitude, float duration)
        {
        }
    }

    #endregion

    #region Running

    /// <summary>Run every check.</summary>
    /// <returns>Failures.</returns>
    public static int Run()
    {
        // Each group returns how many of its checks failed, so the sum is the total number of
        // failed checks; zero means all passed. SpawnerChecks comes last because it builds and
        // streams a whole world.
        return 0 + RulingChecks() + CreatureChecks() + NoticeChecks() + SpawnerChecks();
    }

    /// <summary>Print a line and fail.</summary>
    private static bool Say(string line)
    {
        // Prints before returning false, so with "ok || Say(...)" the line is only printed when
        // the condition fails, thanks to short-circuit evaluation.
        Console.WriteLine(line);
        return false;
    }

    /// <summary>Run one check, print its verdict, and count it as 1 if it failed or threw.</summary>
    private static int Check(string name, Func<bool> test)
    {
        // A throwing test counts as a failure and prints the exception's type and message first,
        // so one broken check does not stop the checks after it.
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }

        // Prints the verdict on every check, passing or failing, after any lines the test itself
        // printed.
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    #endregion

    #region The generator's tables, before and after

    /// <summary>
    /// Joins species names with single spaces, matching the OldTables format, so a table compares
    /// to its pinned form by plain string equality.
    /// </summary>
    private static string Names(IEnumerable<MobKind> table)
    {
        return string.Join(' ', table.Select(k => k.Species));
    }

    /// <summary>True where two numbers are within the tolerance of each other.</summary>
    private static bool Near(float a, float b, float tolerance)
    {
        // The bound is inclusive: a difference exactly equal to the tolerance still counts as
        // near.
        return MathF.Abs(a - b) <= tolerance;
    }

    /// <summary>
    ///     The rulings' claims, measured on the shipped table alone: the table's pick is untouched, a draw costs a
    ///     random number exactly where a ruling is on it, and a ruled biome's room and its rulings' shares come to
    ///     what they say.
    /// </summary>
    /// <returns>Failures.</returns>
    private static int RulingChecks()
    {
        // Counts failed checks in this group; each Check adds 1 or 0.
        int fail = 0;
        WildBalance ruled = WildBalance.Shipped;

        // Compares every biome's current table with its pinned list. The rulings are meant to act
        // at draw time, so the lists themselves must stay identical.
        fail += Check("the biome tables are exactly what they were - the rulings edit no list, so no table check, map line or Gamemaker's list moves (every biome's, pinned whole)", () =>
        {
            foreach (Biome biome in Enum.GetValues<Biome>())
            {
                // A biome with no pinned entry is expected to draw a lone slime, the fallback the
                // OldTables comment describes.
                string old = OldTables.Any(t => t.Item1 == biome) ? OldTables.First(t => t.Item1 == biome).Item2 : "Slime";
                string now = Names(MobKind.ForBiome(biome));
                if (now != old)
                {
                    return Say($"    the {biome}'s table is [{now}], it was [{old}]");
                }
            }

            return true;
        });

        // Exact float comparison. Kept and SightKept must return these literals bit for bit; a
        // value computed another way, such as 1 - 0.15, could differ in the last bit and fail.
        fail += Check("the rulings are the Gamemaker's numbers - the forest keeps 0.85 of its wolves, the tundra 0.5 of its brutes and of its yetis, a forest wolf 0.8 of its notice range - and nothing else is ruled, in any biome, for any species", () =>
        {
            if (ruled.Kept(Biome.Forest, MobSpecies.Wolf) != .85f ||
                ruled.Kept(Biome.Tundra, MobSpecies.Brute) != .5f ||
                ruled.Kept(Biome.Tundra, MobSpecies.Yeti) != .5f ||
                ruled.SightKept(Biome.Forest, MobSpecies.Wolf) != .8f)
            {
                return Say($"    the shipped rulings do not carry the Gamemaker's numbers: the forest's wolves {ruled.Kept(Biome.Forest, MobSpecies.Wolf)}, the tundra's brutes {ruled.Kept(Biome.Tundra, MobSpecies.Brute)} and yetis {ruled.Kept(Biome.Tundra, MobSpecies.Yeti)}, a forest wolf's sight {ruled.SightKept(Biome.Forest, MobSpecies.Wolf)}");
            }

            // Walks every biome and species pair, so any ruling outside the three named pairs
            // fails as well as a missing one.
            foreach (Biome biome in Enum.GetValues<Biome>())
            {
                foreach (MobSpecies species in Enum.GetValues<MobSpecies>())
                {
                    // Exactly three pairs carry a count ruling (forest wolf, tundra brute, tundra
                    // yeti), and only the forest wolf carries a sight ruling.
                    bool count = (biome, species) is (Biome.Forest, MobSpecies.Wolf) or (Biome.Tundra, MobSpecies.Brute or MobSpecies.Yeti);
                    bool sight = biome == Biome.Forest && species == MobSpecies.Wolf;

                    // Fails both ways: a pair that should be ruled but keeps 1, or an unruled pair
                    // that keeps something other than 1.
                    if ((ruled.Kept(biome, species) != 1f) != count)
                    {
                        return Say($"    the {species}'s count in the {biome} is {(count ? "not" : "")} ruled: it keeps {ruled.Kept(biome, species)}");
                    }

                    if ((ruled.SightKept(biome, species) != 1f) != sight)
                    {
                        return Say($"    the {species}'s notice range in the {biome} is {(sight ? "not" : "")} ruled: it keeps {ruled.SightKept(biome, species)}");
                    }
                }
            }

            return true;
        });
        
        // Checks, for every pair, that Keeps consumes exactly one random number when a ruling
        // applies and none when it does not. That leaves the random stream, and so the wild
        // outside the rulings, unchanged.
        fail += Check("a draw costs a random number only where a ruling is on it - a species no ruling is on is kept WITHOUT touching the generator, so the wild outside the rulings is made from the very stream it always was - and a ruled one costs exactly one and is kept as often as its ruling says (0.85 of 20,000 wolves, 0.5 of brutes and yetis)", () =>
        {
            foreach (Biome biome in Enum.GetValues<Biome>())
            {
                foreach (MobSpecies species in Enum.GetValues<MobSpecies>())
                {
                    // Two generators with the same seed. Keeps is given one, and the other is
                    // advanced by hand by exactly the amount a ruled draw is allowed to use.
                    Random after = new Random(5);
                    Random alone = new Random(5);
                    bool kept = ruled.Keeps(biome, species, after);
                    // A ruling is taken to apply wherever Kept is below 1; that is the case in
                    // which the manual generator is advanced once.
                    bool ruledBy = ruled.Kept(biome, species) < 1f;

                    if (ruledBy)
                    {
                        alone.NextDouble();
                    }

                    // An unruled species must always be kept, whatever the generator holds.
                    if (!ruledBy && !kept)
                    {
                        return Say($"    a {species} drawn in the {biome}, which no ruling is on, was not kept");
                    }

                    // If Keeps used the generator the same number of times as the manual advance,
                    // both streams now stand at the same point and return the same next value. An
                    // unruled plains wolf, for example, must leave both returning the first value
                    // of seed 5.
                    if (after.Next() != alone.Next())
                    {
                        return Say($"    a {species} drawn in the {biome} cost {(ruledBy ? "more or fewer than one random number" : "a random number, and no ruling is on it")}");
                    }
                }
            }

            // Measures frequency over 20,000 draws with seed 9. A forest wolf passes when between
            // about 16,800 and 17,200 are kept (0.85 ± 0.01 of 20,000), and a brute or yeti when
            // between about 9,800 and 10,200 are kept.
            foreach ((Biome biome, MobSpecies species, double share) in new[]
                     {
                         (Biome.Forest, MobSpecies.Wolf, .85),
                         (Biome.Tundra, MobSpecies.Brute, .5),
                         (Biome.Tundra, MobSpecies.Yeti, .5)
                     })
            {
                Random r = new Random(9);
                int kept = 0;
                for (int i = 0; i < 20000; i++)
                {
                    if (ruled.Keeps(biome, species, r))
                    {
                        kept++;
                    }
                }

                if (Math.Abs(kept / 20000d - share) > .01)
                {
                    return Say($"    {kept} of 20000 {species} drawn in the {biome} were kept, the ruling is {share}");
                }
            }

            return true;
        });

        // Room is one minus the share of the table the rulings take out. Forest: 1 - 0.15 x 2/6 =
        // 0.95. Tundra: 1 - 0.5 x 2/5 = 0.8. Applied to a cap of 22 these give 20.9 and 17.6,
        // which CapIn must turn into 21 and 18.
        fail += Check("a ruled biome holds what its rulings took out and no more - the forest 22 x (1 - 0.15 x 2/6) = 20.9 to 21 creatures round a player, the tundra 22 x (1 - 0.5 x 2/5) = 17.6 to 18 - every other biome the whole 22", () =>
        {
            if (!Near(ruled.Room(Biome.Forest), .95f, 1e-5f) ||
                !Near(ruled.Room(Biome.Tundra), .8f, 1e-5f))
            {
                return Say($"    the forest keeps {ruled.Room(Biome.Forest)} of its room, the tundra {ruled.Room(Biome.Tundra)}");
            }

            foreach (Biome biome in Enum.GetValues<Biome>())
            {
                int want = biome switch
                {
                    Biome.Forest => 21,
                    Biome.Tundra => 18,
                    _ => 22
                };

                // Every biome is tried with a cap of 22. Unruled biomes must return it unchanged,
                // so any stray room factor there shows up both here and in the Room test below.
                int got = ruled.CapIn(biome, 22);
                if (got != want)
                {
                    return Say($"    a {biome} holds {got} wild creatures round a player, not {want}");
                }

                if (biome is not Biome.Forest and not Biome.Tundra && ruled.Room(biome) != 1f)
                {
                    return Say($"    the {biome} keeps {ruled.Room(biome)} of its room");
                }
            }

            // With a cap of 1 the tundra's room gives 0.8 of a creature. The cap must still come
            // back as at least 1, so a ruled biome never ends up holding nothing.
            return ruled.CapIn(Biome.Forest, 1) >= 1 && ruled.CapIn(Biome.Tundra, 1) >= 1 ||
                   Say("    a ruled biome can be held to nothing");
        });

        // Prints and checks the expected creature counts round a player. The check's figures work
        // out as follows. Forest wolves before: 22 x 2/6 = 7.33. After: 21 x 1.7/5.7 = 6.26, a
        // ratio of 0.854, within 0.025 of 0.85. Tundra brutes before: 22 x 1/5 = 4.40. After: 18 x
        // 0.5/4 = 2.25.
        fail += Check("what that comes to round a player at the cap, before and after: forest wolves 7.33 to 6.26 (x0.85) and every other forest creature as it was; tundra brutes and yetis 4.40 to 2.25 each (x0.5) and every other tundra creature as it was - within the whole creature the cap is rounded to", () =>
        {
            foreach ((Biome biome, MobSpecies species) in new[]
                     {
                         (Biome.Forest, MobSpecies.Wolf),
                         (Biome.Tundra, MobSpecies.Brute),
                         (Biome.Tundra, MobSpecies.Yeti)
                     })
            {
                float before = WildBalance.ExpectedBefore(biome, species, 22);
                float after = ruled.Expected(biome, species, 22);
                float kept = ruled.Kept(biome, species);
                Console.WriteLine($"    {biome} {species}: {before:0.00} -> {after:0.00} round a player at the cap (x{after / before:0.000}; the ruling says x{kept:0.00}); {WildBalance.TableShare(biome, species):P1} of the table's draws -> {ruled.Share(biome, species):P1}");
                // The tolerance allows for the cap being rounded to a whole creature, which pulls
                // the ratio a little off the exact ruling.
                if (MathF.Abs(after / before - kept) > .025f)
                {
                    return Say($"    the {biome}'s {species} come to x{after / before:0.000} of what they were, the ruling is x{kept}");
                }
            }

            foreach (Biome biome in new[] { Biome.Forest, Biome.Tundra })
            {
                foreach (MobSpecies species in Enum.GetValues<MobSpecies>())
                {
                    // Skips species the biome's table never draws, where the ratio below would be
                    // 0/0, and the ruled species already checked above.
                    if (WildBalance.TableShare(biome, species) == 0f ||
                        ruled.Kept(biome, species) != 1f)
                    {
                        continue;
                    }

                    float before = WildBalance.ExpectedBefore(biome, species, 22);
                    float after = ruled.Expected(biome, species, 22);
                    // Unruled species can gain a little share while the cap shrinks. Tundra wolves
                    // go from 22 x 1/5 = 4.4 to 18 x 1/4 = 4.5, a ratio of 1.023, which the 0.04
                    // tolerance admits.
                    if (MathF.Abs(after / before - 1f) > .04f)
                    {
                        return Say($"    the {biome}'s {species}, which no ruling is on, come to x{after / before:0.000} of what they were");
                    }
                }
            }

            return true;
        });

        return fail;
    }

    #endregion

    #region The creatures the wild makes

    /// <summary>Load the mob designs from the content folder.</summary>
    private static MobDatabase LoadDesigns()
    {
        // Each call builds and loads a new database from the mob content folder, so the groups do
        // not share one instance.
        MobDatabase designs = new MobDatabase(Paths.Mobs);
        designs.Load();
        return designs;
    }

    /// <summary>
    ///     The creature the WILD makes: <see cref="WildBalance.Adjusted" /> over what the designs say.
    /// </summary>
    private static int CreatureChecks()
    {
        int fail = 0;
        WildBalance ruled = WildBalance.Shipped;
        MobDatabase designs = LoadDesigns();

        // Checks both the built-in wolf and the one resolved from the designs. A forest wolf's
        // notice range and give-up distance must both scale by 0.8. Every other biome, and every
        // non-wolf kind everywhere, must get back the very instance passed in.
        fail += Check("a wolf born in a forest keeps 0.8 of its design's notice range and so of its give-up distance (1.6 times it: the wild's chase) and is the same creature in every other respect; every other creature, and a wolf of every other biome, is the very kind it was", () =>
        {
            // The lookup result is null-checked here; a missing design throws, and Check records
            // that as a failure.
            MobKind designWolf = EntityManager.ResolveNamed(designs, "wolf") ?? throw new InvalidOperationException("the library has no wolf design");
            MobKind forestWolf = ruled.Adjusted(Biome.Forest, designWolf);
            foreach (MobKind design in new[] { MobKind.Wolf, designWolf })
            {
                MobKind adjusted = ruled.Adjusted(Biome.Forest, design);
                // Notice range in metres must be exactly 0.8 of the design's, within 0.0001 m.
                if (!Near(adjusted.AggroRangeMetres, design.AggroRangeMetres * .8f, .0001f))
                {
                    return Say($"    a forest wolf notices at {adjusted.AggroRangeMetres} m, its design says {design.AggroRangeMetres}");
                }

                // Compares the give-up distance in voxels, 1.6 times AggroRange. This confirms the
                // voxel range follows the metre range down by 0.8 as well.
                if (!Near(adjusted.AggroRange * 1.6f, design.AggroRange * 1.6f * .8f, .001f))
                {
                    return Say($"    a forest wolf gives a chase up at {adjusted.AggroRange * 1.6f} voxels");
                }

                // The with expression copies the adjusted kind with the design's notice range put
                // back, then compares by value equality. Any other field the adjustment changed
                // makes the copy differ from the design and fails.
                if (adjusted with { AggroRangeMetres = design.AggroRangeMetres } != design)
                {
                    return Say("    a forest wolf differs from its design in more than its notice range");
                }

                foreach (Biome biome in Enum.GetValues<Biome>())
                {
                    if (biome != Biome.Forest &&
                        !ReferenceEquals(ruled.Adjusted(biome, design), design))
                    {
                        return Say($"    a wolf in the {biome} was copied or changed");
                    }
                }
            }

            // Every non-wolf kind in MobKind.All is tried in every biome, the forest included, and
            // must come back as the very same instance.
            foreach (MobKind kind in MobKind.All.Where(k => k.Species != MobSpecies.Wolf))
            {
                foreach (Biome biome in Enum.GetValues<Biome>())
                {
                    if (!ReferenceEquals(ruled.Adjusted(biome, kind), kind))
                    {
                        return Say($"    a {kind.Species} in the {biome} was copied or changed");
                    }
                }
            }

            Console.WriteLine($"    (the wolf design says {designWolf.AggroRangeMetres:0.0} m: a forest wolf notices at {forestWolf.AggroRangeMetres:0.0} m and gives a chase up at {forestWolf.AggroRangeMetres * 1.6f:0.0} m, not {designWolf.AggroRangeMetres * 1.6f:0.0} m)");
            return true;
        });

        fail += Check("the wolf's design and every wolf the wild does not make - the story's pack, a camp's, a dungeon's, the Gamemaker's SPAWN - are exactly as they were: 22 m in the shipped game, the very range the design says", () =>
        {
            // The built-in wolf's 22 m is pinned here. The forest wolf's 17.6 m in later check
            // names is 0.8 of this.
            if (MobKind.Wolf.AggroRangeMetres != 22f)
            {
                return Say($"    the built-in wolf notices at {MobKind.Wolf.AggroRangeMetres} m, not 22");
            }

            using VoxelWorld world = new VoxelWorld(null, 11);
            string temp = Path.GetTempPath();
            string prefix = "belnozo-wild-balance-";
            // A fresh folder name under the temp path for each run, so item snapshots from
            // different runs never share a folder.
            string snapshotFolder = Path.Combine(temp, prefix + Guid.NewGuid().ToString("N"));
            
            ItemDatabase items = new ItemDatabase(snapshotFolder, true);
            
            // The manager is built on the shared designs, so the kind it resolves by name can be
            // compared with the design's own range.
            EntityManager entities = new EntityManager(world, items, 3, designs) { SuppressWildSpawns = true };

            MobKind wolf = entities.ResolveNamed("wolf") ?? throw new InvalidOperationException("no wolf to resolve");
            // Falls back to -1 when no wolf design exists, so the comparison below fails and
            // reports it.
            float designWolf = designs.Find("wolf")?.AggroRangeMetres ?? -1f;
            if (wolf.AggroRangeMetres != designWolf)
            {
                return Say($"    the story's pack kind notices at {wolf.AggroRangeMetres} m, its design says {designWolf}");
            }

            // Both wolves are placed directly with SpawnAt and made persistent. Their kinds must
            // keep their unadjusted ranges: the design's for the named wolf and 22 m for the
            // built-in one.
            Mob packHunter = entities.SpawnAt(wolf, new Vector3(0f, 64f, 0f), 1, persistent: true);
            Mob worldWolf = entities.SpawnAt(MobKind.Wolf, new Vector3(40f, 64f, 0f), 1, persistent: true);
            return packHunter.Kind.AggroRangeMetres == designWolf && worldWolf.Kind.AggroRangeMetres == 22f ||
                   Say($"    a placed wolf notices at {packHunter.Kind.AggroRangeMetres} m, a built-in one at {worldWolf.Kind.AggroRangeMetres}");
        });

        return fail;
    }

    /// <summary>Whether a wolf of the kind, placed <paramref name="metres" /> m from a still player on open ground, takes notice of him (<see cref="Mob.State" /> gets past <see cref="MobState.Idle" />).</summary>
    private static bool Notices(MobKind kind, float metres)
    {
        // The mob starts metres away along x, converted to voxels, with the target at the origin
        // at the same height. A fixed Random(7) makes each probe repeat exactly.
        FlatGround world = new FlatGround();
        Mob wolf = new Mob(kind, new Vector3(WorldScale.ToVoxels(metres), 64, 0), 1, new Random(7));
        Dummy target = new Dummy { Position = new Vector3(0, wolf.Position.Y, 0) };

        // Runs at most 18 frames of 1/60 s, about 0.3 s of game time. Chase, Attack or Flee count
        // as noticing; any other state at the end counts as not noticing.
        for (int i = 0; i < 18; ++i)
        {
            wolf.Update(world, 1f / 60f, target, true);
            if (wolf.State is MobState.Chase or MobState.Attack or MobState.Flee)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    ///     Whether a wolf of the kind has given up a player <paramref name="metres" /> m away - it takes notice of him
    ///     first (from inside its sight) and is then dismissed back to <see cref="MobState.Idle" /> once he is past its give-up
    ///     distance.
    /// </summary>
    private static bool GivesUpAt(MobKind kind, float metres)
    {
        // The wolf always starts 8 m out, well inside any wolf's notice range, so it can first
        // take up the chase before the target is moved away.
        FlatGround world = new FlatGround();
        Mob wolf = new Mob(kind, new Vector3(WorldScale.ToVoxels(8f), 64, 0), 1, new Random(7));
        Dummy target = new Dummy { Position = new Vector3(0, wolf.Position.Y, 0) };
        // Up to 30 frames for the chase to start; the loop stops early as soon as the wolf is
        // chasing.
        for (int i = 0; i < 30 && wolf.State != MobState.Chase; ++i)
        {
            wolf.Update(world, 1f / 60f, target, true);
        }

        if (wolf.State != MobState.Chase)
        {
            // Thrown rather than returned so Check prints it as an exception; the probe's answer
            // means nothing if the chase never started.
            throw new InvalidOperationException("a wolf 8 m from a player did not take notice");
        }

        // The target jumps to metres beyond the wolf's current position along x, measured from
        // where the wolf now stands rather than from the origin.
        target.Position = wolf.Position + new Vector3(WorldScale.ToVoxels(metres), 0, 0);
        // A single update decides the outcome: Idle after that frame means the wolf gave up.
        wolf.Update(world, 1f / 60f, target, true);
        return wolf.State == MobState.Idle;
    }

    /// <summary>The AI's reading of the shorter sight: a forest wolf takes notice nearer in than another wolf, and gives a chase up nearer still.</summary>
    private static int NoticeChecks()
    {
        int fail = 0;
        MobDatabase designs = LoadDesigns();
        MobKind designWolf = EntityManager.ResolveNamed(designs, "wolf") ?? throw new InvalidOperationException("the library has no wolf design");
        MobKind forestWolf = WildBalance.Shipped.Adjusted(Biome.Forest, designWolf);
        // With a 22 m design: notice range 22 m and give-up distance 22 x 1.6 = 35.2 m. A forest
        // wolf then has 17.6 m and 28.16 m.
        float notices = designWolf.AggroRangeMetres;
        float gives = designWolf.AggroRangeMetres * 1.6f;

        // Probes sit either side of each range. 0.68 x 22 = 14.96 m is inside the forest wolf's
        // 17.6 m. 0.95 x 22 = 20.9 m is outside it but inside the other wolf's 22 m. 1.14 x 22 =
        // 25.08 m is outside both.
        fail += Check("the AI reads it: a forest wolf takes notice of a standing player 15 m off and not 21 m off (a wolf anywhere else does at 21 m, and not at 25 m) - the shorter chase starts nearer", () =>
        {
            bool near = Notices(forestWolf, .68f * notices);
            bool past = Notices(forestWolf, .95f * notices);
            bool otherNear = Notices(designWolf, .95f * notices);
            bool otherFar = Notices(designWolf, 1.14f * notices);
            return near && !past && otherNear && !otherFar ||
                   Say($"    a forest wolf notices at {.68f * notices:0.0} m {near} and at {.95f * notices:0.0} m {past}; another wolf at {.95f * notices:0.0} m {otherNear} and at {1.14f * notices:0.0} m {otherFar}");
        });

        // Give-up probes, again either side of each range. Forest wolf (28.16 m): 0.74 x 35.2 =
        // 26.05 m keeps the chase and 0.86 x 35.2 = 30.27 m drops it. Other wolf (35.2 m): 0.94 x
        // 35.2 = 33.1 m keeps it and 1.08 x 35.2 = 38.0 m drops it.
        fail += Check("... and gives a chase up nearer: a forest wolf keeps a chase up with the player 26 m off and gives it up at 30 m; a wolf anywhere else keeps it up at 33 m and gives it up at 38 m", () =>
        {
            bool nearUp = !GivesUpAt(forestWolf, .74f * gives);
            bool nearDown = GivesUpAt(forestWolf, .86f * gives);
            bool farUp = !GivesUpAt(designWolf, .94f * gives);
            bool farDown = GivesUpAt(designWolf, 1.08f * gives);
            return nearUp && nearDown && farUp && farDown ||
                   Say($"    a forest wolf keeps a chase up at {.74f * gives:0.0} m {nearUp} and drops it at {.86f * gives:0.0} m {nearDown}; another wolf keeps it at {.94f * gives:0.0} m {farUp} and drops it at {1.08f * gives:0.0} m {farDown}");
        });

        return fail;
    }

    #endregion

    #region Finding a world for the census

    /// <summary>
    ///     A place for the census - a spawning ring wide of one biome that no other reaches, on dry high ground near its
    ///     centre, searched outward up to 12,000 voxels.
    /// </summary>
    /// <remarks>
    ///     <paramref name="allowed" />, where given, narrows the search to the centres it accepts.
    /// </remarks>
    public static Vector3? FindPlace(TerrainGenerator g, Func<Biome, bool> wanted, Func<float, float, bool>? allowed = null)
    {
        // Every biome on sixteen bearings of rings out to 150 voxels round (cx, cz) must be wanted.
        bool Pure(int cx, int cz)
        {
            // Samples ten rings, 15 to 150 voxels, on sixteen bearings each: 160 points, all of
            // which must be a wanted biome.
            for (int radius = 15; radius <= 150; radius += 15)
            {
                for (int bearing = 0; bearing < 16; ++bearing)
                {
                    double angle = bearing * Math.PI * 2d / 16d;
                    int x = cx + (int)(Math.Cos(angle) * radius);
                    int z = cz + (int)(Math.Sin(angle) * radius);
                    if (!wanted(g.GetBiome(x, z)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        Vector3? Land(int cx, int cz)
        {
            // Walks out from the centre in 8-voxel rings to 160 voxels and returns the first
            // sample that is high, dry ground.
            for (int radius = 0; radius <= 160; radius += 8)
            {
                // The centre ring has radius 0 and gets one sample, since twelve bearings there
                // would all be the same point.
                for (int i = 0; i < (radius == 0 ? 1 : 12); ++i)
                {
                    double angle = i * Math.PI * 2d / 12d;
                    int x = cx + (int)(Math.Cos(angle) * radius);
                    int z = cz + (int)(Math.Sin(angle) * radius);
                    int y = g.GetHeight(x, z);
                    // High enough that no water is a few blocks away.
                    if (y > 95 &&
                        !g.IsRiver(x, z) && !g.IsLake(x, z) && !g.Breached(x, z, y))
                    {
                        // The block's centre in x and z, one block above the reported height, so a
                        // player placed here stands on top of the ground.
                        return new Vector3(x + .5f, y + 1, z + .5f);
                    }
                }
            }

            return null;
        }

        // Searches rings every 160 voxels out to 12,000, with 24 bearings each. The first centre
        // that passes all tests wins, so places near the origin are preferred, taken in bearing
        // order within a ring.
        for (int radius = 0; radius <= 12000; radius += 160)
        {
            for (int i = 0; i < (radius == 0 ? 1 : 24); ++i)
            {
                double angle = i * Math.PI * 2d / 24d;
                int cx = (int)(Math.Cos(angle) * radius);
                int cz = (int)(Math.Sin(angle) * radius);
                // The caller's filter runs first, before the biome and land tests, so centres it
                // rejects cost nothing further.
                if (allowed is not null && !allowed(cx, cz))
                {
                    continue;
                }

                // The cheap single-point biome test runs first, then the 160-point Pure test, and
                // Land only for centres that pass both.
                if (wanted(g.GetBiome(cx, cz)) &&
                    Pure(cx, cz) && Land(cx, cz) is { } at)
                {
                    return at;
                }
            }
        }

        return null;
    }

    /// <summary>The wild manager an end makes its tick with.</summary>
    /// <remarks>
    ///     A party's manager assigns wire ids and caches its creatures' kinds, as a server's does, and leaves the ground
    ///     as first generated; the single player's does neither and tears it.
    /// </remarks>
    private static EntityManager Manager(Arena arena, WildBalance balance, int seed, bool party)
    {
        // The party flag sets all three switches together, so party and single-player managers
        // differ in exactly these settings. The seed argument lets each census use its own fixed
        // value.
        return new EntityManager(arena.World, arena.Items, seed, arena.Designs)
        {
            Balance = balance,
            AssignNetIds = party,
            CacheKinds = party,
            TearsTheGround = !party
        };
    }

    /// <summary>A player standing on his own ground.</summary>
    private static Player Stand(Vector3 feet)
    {
        Player player = new Player { Position = feet };
        player.Heal(10000f); // a lethal hit in a pack of this size must not throw the test off
        return player;
    }

    /// <summary>One tick of the wild, on both surfaces.</summary>
    private static void Tick(EntityManager entities, Player player, List<Player> party, float dt, bool online)
    {
        // Healed again on every tick, so the player stays alive over thousands of ticks of attack,
        // not just the first one.
        player.Heal(10000f);
        if (online)
        {
            // The online path goes through the party-wide update with the one-player list; offline
            // uses the single-player overload.
            entities.UpdateMany(dt, party);
        }
        else
        {
            entities.Update(dt, player);
        }
    }

    #endregion

    #region What the wild is made of

    /// <summary>The creatures a run of the birth census is made of, by kind.</summary>
    private sealed class Census
    {
        /// <summary>The census passes run.</summary>
        public int Passes;

        /// <summary>Every creature born in them, by kind.</summary>
        public readonly int[] BornOf = new int[16];

        /// <summary>The creatures born in them, in all.</summary>
        public int Born;

        /// <summary>How many of a species the census made per pass.</summary>
        public double PerPass(MobSpecies species)
        {
            // Counts are indexed by the species' enum value. With zero passes the double division
            // gives NaN or infinity rather than throwing.
            return (double)BornOf[(int)species] / Passes;
        }
    }

    #endregion

    #region The census

    /// <summary>One run of the fill census: what the fills of the cap left standing, by kind and as a whole.</summary>
    private sealed class Fill
    {
        /// <summary>The fills run.</summary>
        public int Fills;

        /// <summary>Every creature left standing at the end of each fill, by kind, averaged over the fills.</summary>
        public readonly double[] RoundOf = new double[16];

        /// <summary>The most creatures a player stood round at the end of a fill.</summary>
        public int MostRound;

        /// <summary>The creatures a player stood round at the end of a fill, on average.</summary>
        public double RoundOnAverage;

        /// <summary>Where the fills stood (species, where, tier) - cheap equality, so "the wild is made the same" is a compare.</summary>
        public readonly StringBuilder Signature = new();

        /// <summary>The creatures the last fill left standing, for the notice-range checks.</summary>
        public readonly List<Mob> Last = new();
    }

    #endregion

    #region Drivers

    /// <summary>
    ///     A server-mode world over the test seed, its river network finished, with the shipped items and mob designs.
    /// </summary>
    private sealed class Arena : IDisposable
    {
        /// <summary>The world being examined.</summary>
        public VoxelWorld World { get; }

        /// <summary>The items the wild's managers are made with.</summary>
        public ItemDatabase Items { get; }

        /// <summary>The mob designs the wild's named kinds resolve against.</summary>
        public MobDatabase Designs { get; }

        /// <summary>Make the arena.</summary>
        public Arena()
        {
            // Clears static biome state left behind by anything that ran earlier, before a new
            // world reads it.
            WorldRings.Reset();
            BiomeRules.Reset();

            StreamProbe.LoadLibraries();
            World = new VoxelWorld(null, Seed);
            World.EnterServerMode(5);
            // Points the static biome lookup at this world's generator for as long as the arena
            // lives; Dispose sets it back to null.
            WorldRings.BiomeAt = World.Generator.NaturalBiome;

            Stopwatch river = Stopwatch.StartNew();
            // Polls every 20 ms until the river network lets the world generate. After 180 s it
            // throws, and SpawnerChecks reports that as a single failure.
            while (!World.CanGenerate)
            {
                if (river.Elapsed.TotalSeconds > 180)
                {
                    throw new TimeoutException("the river network never finished");
                }

                Thread.Sleep(20);
            }

            // Items and designs load only after the river wait, so a timeout above skips them.
            Items = new ItemDatabase(Paths.Items, true);
            Items.Load();
            Designs = LoadDesigns();
        }

        /// <summary>The nearest place wanted answers for, its own spawning ring wide of any other biome.</summary>
        public Vector3? Find(Func<Biome, bool> wanted)
        {
            // Searches with no centre filter, out to 12,000 voxels from the origin.
            return FindPlace(World.Generator, wanted);
        }

        /// <summary>
        ///     Load the generation ring round the given centres until it is whole, and let the last jobs settle, before any
        ///     generated ground is read.
        /// </summary>
        public bool Stream(IReadOnlyList<Vector3> centres, double seconds = 240)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int stalled = 0;
            int loaded = -1;
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                // Each round asks the server to load round all centres, then checks whether
                // loading has settled.
                World.UpdateServer(centres);
                int now = World.LoadedChunks;
                // A round counts as stalled only with no pending jobs and an unchanged, non-zero
                // chunk count. Any change resets the streak; the initial -1 means the first round
                // can never count.
                stalled = World.PendingJobs == 0 && now == loaded && now > 0 ? stalled + 1 : 0;
                loaded = now;
                // Needs 20 settled rounds in a row, at least about 200 ms of sleeps, and each
                // centre loaded along with the four points 120 voxels away on the x and z axes.
                if (stalled >= 20 && centres.All(c =>
                    {
                        int x = (int)c.X;
                        int y = (int)c.Y;
                        int z = (int)c.Z;
                        return World.IsLoaded(x, y, z) &&
                               World.IsLoaded(x + 120, y, z) &&
                               World.IsLoaded(x - 120, y, z) &&
                               World.IsLoaded(x, y, z + 120) &&
                               World.IsLoaded(x, y, z - 120);
                    }))
                {
                    return true;
                }

                Thread.Sleep(10);
            }

            // Returns false when the time runs out, without throwing; the caller turns that into a
            // failed check.
            return false;
        }

        /// <summary>Release the world.</summary>
        public void Dispose()
        {
            // The world is disposed first, then the static ring and biome state is cleared so
            // later code starts clean.
            World.Dispose();
            WorldRings.Reset();
            WorldRings.BiomeAt = null;
            BiomeRules.Reset();
        }
    }

    #endregion

    #region Checks

    /// <summary>
    ///     Tick the wild from nothing <paramref name="iterations" /> times round a player standing at
    ///     <paramref name="at" />, and count the creatures each tick made.
    /// </summary>
    private static Census Births(Arena arena, Vector3 at, WildBalance balance, int iterations, bool online)
    {
        // Seed 7 for every birth census, so a run with no rulings and a run with rulings start
        // from the same random stream.
        EntityManager wild = Manager(arena, balance, 7, online);
        Player player = Stand(at);
        List<Player> party = [player];
        Census out_ = new();
        for (int pass = 0; pass < iterations; ++pass)
        {
            // One 0.8 s tick from an empty wild. Whatever is alive afterwards was born in that
            // tick.
            Tick(wild, player, party, .8f, online);
            ++out_.Passes;
            foreach (Mob mob in wild.Mobs)
            {
                // Persistent mobs are skipped, so only ordinary wild births are counted.
                if (mob.IsAlive && !mob.Persistent)
                {
                    ++out_.BornOf[(int)mob.Kind.Species];
                    ++out_.Born;
                }
            }

            // Clears every mob so the next pass also starts from nothing; each pass measures one
            // tick's births.
            wild.ClearMobs();
        }

        return out_;
    }

    /// <summary>
    ///     Fill from nothing <paramref name="fills" /> times - ticking until the count has held for ten ticks, or 160
    ///     ticks - and record what each fill left standing round one stood-up player.
    /// </summary>
    private static Fill Fills(Arena arena, Vector3 at, WildBalance balance, int fills, bool online)
    {
        // Seed 11 for every fill census. Runs with and without rulings from the same place can
        // then be compared creature for creature.
        EntityManager wild = Manager(arena, balance, 11, online);
        Player player = Stand(at);
        List<Player> party = [player];
        Fill out_ = new();
        for (int fill = 0; fill < fills; ++fill)
        {
            wild.ClearMobs();
            int previous = -1;
            int stalled = 0;
            // Ticks of 0.5 s until the count has not changed for ten ticks in a row, or 160 ticks
            // at most. Since previous starts at -1, the first tick never counts toward the ten.
            for (int tick = 0; tick < 160 && stalled < 10; ++tick)
            {
                Tick(wild, player, party, .5f, online);
                int around = wild.Mobs.Count(m => m.IsAlive && !m.Persistent);
                stalled = around == previous ? stalled + 1 : 0;
                previous = around;
            }

            int round = 0;
            foreach (Mob mob in wild.Mobs)
            {
                if (mob.IsAlive && !mob.Persistent)
                {
                    ++round;
                    ++out_.RoundOf[(int)mob.Kind.Species];
                    // Records each creature's species, feet x and z rounded to hundredths as
                    // integers, and tier. A mob at x 12.3456 is written as 1235, so equal
                    // signatures mean the same creatures in the same places.
                    out_.Signature.Append(mob.Kind.Species).Append(':')
                        .Append((int)MathF.Round(mob.Feet.X * 100f)).Append(',')
                        .Append((int)MathF.Round(mob.Feet.Z * 100f)).Append(',')
                        .Append(mob.Tier).Append(';');
                }
            }

            // A bar closes each fill, so creatures cannot shift from one fill into the next
            // without changing the signature.
            out_.Signature.Append('|');

            ++out_.Fills;
            out_.RoundOnAverage += round;
            out_.MostRound = Math.Max(out_.MostRound, round);
        }

        // Sums become averages. Math.Max(1, fills) keeps a zero-fill run from dividing by zero.
        out_.RoundOnAverage /= Math.Max(1, fills);
        for (int i = 0; i < out_.RoundOf.Length; ++i)
        {
            out_.RoundOf[i] /= Math.Max(1, fills);
        }

        // Only the last fill's living, non-persistent mobs are kept. The notice-range checks read
        // their kinds.
        out_.Last.AddRange(wild.Mobs.Where(m => m.IsAlive && !m.Persistent));
        return out_;
    }

    private static string Show(Vector3? at)
    {
        // Shows x and z to whole voxels, or "none" when no place was found.
        return at is { } place ? $"({place.X:0},{place.Z:0})" : "none";
    }

    #endregion

    #region World & chunk tests

    /// <summary>
    ///     The rulings over the real generator: a forest, a tundra and country with neither are found on the test seed,
    ///     the ground round all three is streamed in, and the wild is built there with the rulings and without them - on
    ///     the single player's tick and on the party's, and with a forest list of the Gamemaker's own.
    /// </summary>
    private static int SpawnerChecks()
    {
        int fail = 0;
        Arena arena;
        try
        {
            // Building the arena can time out or fail to load content. Any such exception becomes
            // one failed check, and the rest of this group is skipped.
            arena = new Arena();
        }
        catch (Exception ex)
        {
            return Check("a server-mode world of seed 4242 could be made for the spawner's checks", () =>
                Say("    " + ex.GetType().Name + ": " + ex.Message));
        }

        // The using block disposes the arena on every path out of it, including the early returns.
        using (arena)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Vector3? a = arena.Find(b => b == Biome.Forest);
            Vector3? b1 = arena.Find(b => b == Biome.Tundra);
            // Country with neither: any biome except ocean, beach, forest and tundra, so the
            // unruled comparison runs on land away from both ruled biomes.
            Vector3? c = arena.Find(b => b is not Biome.Ocean and not Biome.Beach and not Biome.Forest and not Biome.Tundra);
            Console.WriteLine($"    (places on seed {Seed}, found in {watch.Elapsed.TotalSeconds:0.0} s: forest {Show(a)}, tundra {Show(b1)}, country with neither {Show(c)})");
            // If any of the three places is missing, one failure is recorded and the world checks
            // stop, since each of them needs all three places.
            if (a is not { } forestAt || b1 is not { } tundraAt || c is not { } plainAt)
            {
                return fail + Check($"seed {Seed} has a forest, a tundra and country with neither, each a whole spawning ring wide (searched outward to 12000 voxels)", () =>
                    Say("    one of them was not found"));
            }

            // All three places stream in together. If they do not settle in time, one failure is
            // recorded and the rest is skipped.
            if (!arena.Stream([forestAt, tundraAt, plainAt]))
            {
                return fail + Check("the ground round the census places streamed in", () =>
                    Say($"    {arena.World.LoadedChunks} chunks loaded, {arena.World.PendingJobs} still pending"));
            }

            Console.WriteLine($"    (the ground round all three streamed in by {watch.Elapsed.TotalSeconds:0.0} s)");
            WildBalance none = WildBalance.None;
            WildBalance shipped = WildBalance.Shipped;

            // Outside ruled biomes the output must be identical. Fifty fills must give the same
            // signature with and without the rulings, and a thousand birth passes the same
            // per-species counts. The length and count floors stop an empty wild from passing
            // trivially.
            fail += Check("country with neither a forest nor a tundra in reach is made EXACTLY as it was: with the rulings and without them, the wild of fifty fills - every creature, where it stands, its tier - is the same to the last digit, and so is the count of who is born over a thousand passes", () =>
            {
                Fill before = Fills(arena, plainAt, none, 50, false);
                Fill after = Fills(arena, plainAt, shipped, 50, false);
                Census newBorn = Births(arena, plainAt, none, 1000, false);
                Census oldBorn = Births(arena, plainAt, shipped, 1000, false);
                Console.WriteLine($"    {before.Fills} fills of {before.RoundOnAverage:0.0} creatures on average (most {before.MostRound}), {newBorn.Born} born in {newBorn.Passes} passes; with the rulings {after.RoundOnAverage:0.0} (most {after.MostRound}), {oldBorn.Born} born");
                return before.Signature.Length > 100 &&
                       before.Signature.ToString() == after.Signature.ToString() &&
                       newBorn.BornOf.SequenceEqual(oldBorn.BornOf) && newBorn.Born > 500 ||
                       Say("    the wild outside a ruled biome was not made the same");
            });

            // Births from empty over 6,000 passes times Scale, with and without the rulings. The
            // per-pass wolf ratio must be within 0.05 of 0.85, and each unruled forest species
            // within 0.06 of 1.
            fail += Check("THE FOREST, over the real generator: wolves are born 15% less often (x0.85 of the births per pass), every other creature as often as before; a forest wolf is born noticing at 17.6 m", () =>
            {
                Census before = Births(arena, forestAt, none, 6000 * Scale, false);
                Census after = Births(arena, forestAt, shipped, 6000 * Scale, false);
                StringBuilder names = new StringBuilder();
                foreach (MobSpecies species in new[] { MobSpecies.Wolf, MobSpecies.Slime, MobSpecies.Skeleton, MobSpecies.Boar, MobSpecies.Stag })
                {
                    names.Append($" {species} {before.BornOf[(int)species]} -> {after.BornOf[(int)species]} (x{after.PerPass(species) / before.PerPass(species):0.000});");
                }

                Console.WriteLine($"    births in {before.Passes} passes in the forest:{names}");

                double wolves = after.PerPass(MobSpecies.Wolf) / before.PerPass(MobSpecies.Wolf);
                if (Math.Abs(wolves - .85) > .05)
                {
                    return Say($"    forest wolves are born x{wolves:0.000} as often, the ruling is x0.85");
                }

                foreach (MobSpecies species in new[] { MobSpecies.Slime, MobSpecies.Skeleton, MobSpecies.Boar, MobSpecies.Stag })
                {
                    double unruled = after.PerPass(species) / before.PerPass(species);
                    if (Math.Abs(unruled - 1) > .06)
                    {
                        return Say($"    forest {species} are born x{unruled:0.000} as often - nothing rules them");
                    }
                }

                return true;
            });

            // Forest fills, 120 times Scale each. The most creatures round a player must be
            // exactly 22 without rulings and 21 with them, and the average wolf count must fall by
            // a ratio within 0.08 of 0.85.
            fail += Check("... and the forest HOLDS what the ruling took out and no more: filled from nothing again and again it stands at 21 creatures round a player, not 22, with wolves down x0.85 (7.3 to 6.3) and each other creature as it was", () =>
            {
                Fill old = Fills(arena, forestAt, none, 120 * Scale, false);
                Fill now = Fills(arena, forestAt, shipped, 120 * Scale, false);
                StringBuilder line = new StringBuilder();
                foreach (MobSpecies species in new[] { MobSpecies.Wolf, MobSpecies.Slime, MobSpecies.Skeleton, MobSpecies.Boar, MobSpecies.Stag })
                {
                    line.Append($" {species} {old.RoundOf[(int)species]:0.00} -> {now.RoundOf[(int)species]:0.00};");
                }

                Console.WriteLine($"    round a player at the cap in the forest, {old.Fills} fills each: {old.RoundOnAverage:0.0} (most {old.MostRound}) -> {now.RoundOnAverage:0.0} (most {now.MostRound}):{line}");
                if (old.MostRound != 22 || now.MostRound != 21)
                {
                    return Say($"    the most round a player was {old.MostRound} before and {now.MostRound} now - 22 and 21 are wanted");
                }

                double wolves = now.RoundOf[(int)MobSpecies.Wolf] / old.RoundOf[(int)MobSpecies.Wolf];
                return Math.Abs(wolves - .85) < .08 || Say($"    forest wolves round a player come to x{wolves:0.000} of what they were");
            });

            // The tundra counterpart of the forest birth check. Brutes and yetis must come out
            // within 0.05 of half, and the wolf, skeleton and sheep within 0.06 of unchanged.
            fail += Check("THE TUNDRA, over the real generator: brutes and yetis are born half as often (x0.5 of the births per pass), the wolf, the skeleton and the sheep as often as before", () =>
            {
                Census before = Births(arena, tundraAt, none, 6000 * Scale, false);
                Census after = Births(arena, tundraAt, shipped, 6000 * Scale, false);
                StringBuilder names = new StringBuilder();
                foreach (MobSpecies species in new[] { MobSpecies.Brute, MobSpecies.Yeti, MobSpecies.Wolf, MobSpecies.Skeleton, MobSpecies.Sheep })
                {
                    names.Append($" {species} {before.BornOf[(int)species]} -> {after.BornOf[(int)species]} (x{after.PerPass(species) / before.PerPass(species):0.000});");
                }

                Console.WriteLine($"    births in {before.Passes} passes in the tundra:{names}");

                foreach (MobSpecies species in new[] { MobSpecies.Brute, MobSpecies.Yeti })
                {
                    double ruledShare = after.PerPass(species) / before.PerPass(species);
                    if (Math.Abs(ruledShare - .5) > .05)
                    {
                        return Say($"    tundra {species} are born x{ruledShare:0.000} as often, the ruling is x0.5");
                    }
                }

                foreach (MobSpecies species in new[] { MobSpecies.Wolf, MobSpecies.Skeleton, MobSpecies.Sheep })
                {
                    double unruled = after.PerPass(species) / before.PerPass(species);
                    if (Math.Abs(unruled - 1) > .06)
                    {
                        return Say($"    tundra {species} are born x{unruled:0.000} as often - nothing rules them");
                    }
                }

                return true;
            });

            // Tundra fills: the most round a player must be exactly 22 before and 18 after. Brutes
            // and yetis must be within 0.1 of half, and unruled species within 0.15 of unchanged,
            // a wider band because fill averages vary more than birth counts.
            fail += Check("... and the tundra HOLDS what the rulings took out and no more: it stands at 18 creatures round a player, not 22, with brutes and yetis down to x0.5 (4.4 to 2.2 each) and the wolf, the skeleton and the sheep as they were - not a third commoner", () =>
            {
                Fill old = Fills(arena, tundraAt, none, 120 * Scale, false);
                Fill now = Fills(arena, tundraAt, shipped, 120 * Scale, false);
                StringBuilder line = new StringBuilder();
                foreach (MobSpecies species in new[] { MobSpecies.Brute, MobSpecies.Yeti, MobSpecies.Wolf, MobSpecies.Skeleton, MobSpecies.Sheep })
                {
                    line.Append($" {species} {old.RoundOf[(int)species]:0.00} -> {now.RoundOf[(int)species]:0.00};");
                }

                Console.WriteLine($"    round a player at the cap in the tundra, {old.Fills} fills each: {old.RoundOnAverage:0.0} (most {old.MostRound}) -> {now.RoundOnAverage:0.0} (most {now.MostRound}):{line}");
                if (old.MostRound != 22 || now.MostRound != 18)
                {
                    return Say($"    the most round a player was {old.MostRound} before and {now.MostRound} now - 22 and 18 are wanted");
                }

                foreach (MobSpecies species in new[] { MobSpecies.Brute, MobSpecies.Yeti })
                {
                    double got = now.RoundOf[(int)species] / old.RoundOf[(int)species];
                    if (Math.Abs(got - .5) > .1)
                    {
                        return Say($"    tundra {species} round a player come to x{got:0.000} of what they were");
                    }
                }

                foreach (MobSpecies species in new[] { MobSpecies.Wolf, MobSpecies.Skeleton, MobSpecies.Sheep })
                {
                    double got = now.RoundOf[(int)species] / old.RoundOf[(int)species];
                    if (Math.Abs(got - 1) > .15)
                    {
                        return Say($"    tundra {species} round a player come to x{got:0.000} of what they were - nothing rules them");
                    }
                }

                return true;
            });

            // Repeats the fill censuses on the party manager and tick path. The caps must be 22
            // and 21 for the forest, 22 and 18 for the tundra, and 22 for the plain country. Every
            // wolf in the last forest fill must carry 0.8 of the design range, 17.6 m for a 22 m
            // design.
            fail += Check("THE SERVER'S WAY (the manager as ServerCreatures makes it, ticked as the party's UpdateMany ticks it): the same wild - the forest at 21 with wolves x0.85, the tundra at 18 with brutes and yetis x0.5, country with neither at 22 - and every forest wolf it makes notices at 17.6 m", () =>
            {
                Fill forestBefore = Fills(arena, forestAt, none, 100 * Scale, true);
                Fill forestAfter = Fills(arena, forestAt, shipped, 100 * Scale, true);
                Fill tundraBefore = Fills(arena, tundraAt, none, 100 * Scale, true);
                Fill tundraAfter = Fills(arena, tundraAt, shipped, 100 * Scale, true);
                Fill plainAfter = Fills(arena, plainAt, shipped, 30, true);
                int wolf = (int)MobSpecies.Wolf;
                int brute = (int)MobSpecies.Brute;
                int yeti = (int)MobSpecies.Yeti;
                Console.WriteLine($"    the party's wild at the cap: forest {forestBefore.RoundOnAverage:0.0} -> {forestAfter.RoundOnAverage:0.0} (most {forestBefore.MostRound} -> {forestAfter.MostRound}), wolves {forestBefore.RoundOf[wolf]:0.00} -> {forestAfter.RoundOf[wolf]:0.00}; " +
                                  $"tundra {tundraBefore.RoundOnAverage:0.0} -> {tundraAfter.RoundOnAverage:0.0} (most {tundraBefore.MostRound} -> {tundraAfter.MostRound}), brutes {tundraBefore.RoundOf[brute]:0.00} -> {tundraAfter.RoundOf[brute]:0.00}, yetis {tundraBefore.RoundOf[yeti]:0.00} -> {tundraAfter.RoundOf[yeti]:0.00}; " +
                                  $"country with neither {plainAfter.RoundOnAverage:0.0} (most {plainAfter.MostRound})");
                if (forestBefore.MostRound != 22 || forestAfter.MostRound != 21 || tundraBefore.MostRound != 22 || tundraAfter.MostRound != 18 || plainAfter.MostRound != 22)
                {
                    return Say("    the party's caps are not 22 / 21, 22 / 18 and 22");
                }

                double wolfRatio = forestAfter.RoundOf[wolf] / forestBefore.RoundOf[wolf];
                double brutes = tundraAfter.RoundOf[brute] / tundraBefore.RoundOf[brute];
                double yetis = tundraAfter.RoundOf[yeti] / tundraBefore.RoundOf[yeti];
                // Tolerances here are wider than on the single-player path: 0.1 for the wolf ratio
                // and 0.12 for brutes and yetis.
                if (Math.Abs(wolfRatio - .85) > .1 || Math.Abs(brutes - .5) > .12 || Math.Abs(yetis - .5) > .12)
                {
                    return Say($"    wolves x{wolfRatio:0.00}, brutes x{brutes:0.00}, yetis x{yetis:0.00} round a player on the party's tick");
                }

                List<Mob> wolves = forestAfter.Last.Where(m => m.Kind.Species == MobSpecies.Wolf).ToList();
                MobKind designWolf = EntityManager.ResolveNamed(arena.Designs, "wolf");
                float want = designWolf.AggroRangeMetres * .8f;
                return wolves.Count > 0 && wolves.All(w => Math.Abs(w.Kind.AggroRangeMetres - want) < .001f) ||
                       Say($"    {wolves.Count} forest wolves stand there, with notice ranges {string.Join(", ", wolves.Select(w => w.Kind.AggroRangeMetres).Distinct())} - {want} wanted");
            });

            fail += Check("only a forest's wolves are shorter-sighted: a wolf born in the tundra notices at the full 22 m, and the creatures of the forest other than the wolf are born as their designs say", () =>
            {
                // Seed 13 in the tundra. Each pass is one tick from empty, so the wolves collected
                // across 400 passes are all fresh births.
                EntityManager wild = Manager(arena, shipped, 13, false);
                Player player = Stand(tundraAt);
                List<Player> party = [player];
                List<Mob> wolves = [];
                for (int pass = 0; pass < 400; ++pass)
                {
                    Tick(wild, player, party, .8f, false);
                    wolves.AddRange(wild.Mobs.Where(m => m.IsAlive && m.Kind.Species == MobSpecies.Wolf));
                    wild.ClearMobs();
                }

                MobKind designWolf = EntityManager.ResolveNamed(arena.Designs, "wolf");
                Console.WriteLine($"    {wolves.Count} tundra wolves born, notice ranges {string.Join(", ", wolves.Select(w => w.Kind.AggroRangeMetres).Distinct())} m (the design says {designWolf.AggroRangeMetres})");
                // Needs more than 20 wolves, so the check means something, and every one must
                // carry exactly the design's notice range.
                return wolves.Count > 20 && wolves.All(w => w.Kind.AggroRangeMetres == designWolf.AggroRangeMetres) ||
                       Say("    a wolf born outside the forest was made shorter-sighted, or none was born");
            });

            fail += Check("a forest the Gamemaker has written a list for is HIS: the rulings take no draw out of it and the cap is the whole 22 - a list with no wolf in it is made creature for creature as it would be with no ruling at all, and one with wolves keeps them as often as it names them (only a wolf born there is still a forest wolf, 17.6 m)", () =>
            {
                string temp = Path.GetTempPath();
                string prefix = "belnozo-wild-balance-biomes-";
                // A unique temp folder holds a one-biome forest list, so the shipped content
                // folder is never written to.
                string folder = Path.Combine(temp, prefix + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);

                // The Gamemaker's own forest list, written over the shipped one and adopted.
                void Write(string mobs)
                {
                    // Writes the forest list as JSON, then loads and adopts the folder. Each call
                    // replaces the forest list the rules use with the new one.
                    File.WriteAllText(Path.Combine(folder, "Forest.json"),
                        "{ \"id\": \"Forest\", \"name\": \"Forest\", \"enabled\": true, \"mobs\": [" + mobs + "] }");
                    BiomeDatabase biomes = new BiomeDatabase(folder);
                    biomes.Load();
                    BiomeRules.Adopt(biomes);
                }

                try
                {
                    // Two lists: one naming no wolf, and one naming the wolf twice among four
                    // entries.
                    const string slime = "\"slime\", \"skeleton\", \"skeleton\", \"boar\"";
                    const string wolves = "\"wolf\", \"wolf\", \"slime\", \"skeleton\"";
                    Write(slime);
                    Fill itsOwn = Fills(arena, forestAt, none, 40, false);
                    Fill weighted = Fills(arena, forestAt, shipped, 40, false);
                    Console.WriteLine($"    a list of his with no wolf: the forest holds {weighted.RoundOnAverage:0.0} round a player (most {weighted.MostRound}), as with no ruling {itsOwn.RoundOnAverage:0.0} (most {itsOwn.MostRound}); signatures equal {itsOwn.Signature.ToString() == weighted.Signature.ToString()}");
                    // With a list of the Gamemaker's that names no wolf, the rulings must change
                    // nothing: same signature, not trivially short, and the full cap of 22.
                    if (itsOwn.Signature.Length < 100 || itsOwn.Signature.ToString() != weighted.Signature.ToString() || weighted.MostRound != 22)
                    {
                        return Say("    the wild made from a list of the Gamemaker's differs with the rulings on");
                    }

                    Write(wolves);
                    Census plainWolves = Births(arena, forestAt, none, 3000, false);
                    Census itsWolves = Births(arena, forestAt, shipped, 3000, false);
                    Fill his = Fills(arena, forestAt, shipped, 40, false);
                    // With the wolf list, births per pass with and without rulings must be within
                    // 0.05 of equal, so no draws were removed. Wolves that are born still carry
                    // the forest's 0.8 sight.
                    double drawn = itsWolves.PerPass(MobSpecies.Wolf) / plainWolves.PerPass(MobSpecies.Wolf);
                    float want = EntityManager.ResolveNamed(arena.Designs, "wolf").AggroRangeMetres * .8f;
                    List<Mob> itsOwnWolf = his.Last.Where(m => m.Kind.Species == MobSpecies.Wolf).ToList();
                    Console.WriteLine($"    a list of his naming the wolf twice in four: wolves born {plainWolves.BornOf[(int)MobSpecies.Wolf]} -> {itsWolves.BornOf[(int)MobSpecies.Wolf]} in {plainWolves.Passes} passes (x{drawn:0.000}), {his.RoundOnAverage:0.0} round a player (most {his.MostRound}), the wolves notice at {string.Join(", ", itsOwnWolf.Select(w => w.Kind.AggroRangeMetres).Distinct())} m");
                    return Math.Abs(drawn - 1) < .05 && his.MostRound == 22 && itsOwnWolf.Count > 0 && itsOwnWolf.All(w => Math.Abs(w.Kind.AggroRangeMetres - want) < .001f) ||
                           Say("    the rulings took wolves or room out of a list of the Gamemaker's, or its forest wolves are not shorter-sighted");
                }
                finally
                {
                    // Runs whether the check passed, failed or threw. It resets the adopted biome
                    // list so later checks see the shipped rules again.
                    BiomeRules.Reset();

                    try
                    {
                        // A failed delete is ignored, so cleanup never turns a passing check into
                        // a failure.
                        Directory.Delete(folder, true);
                    }
                    catch
                    {
                    }
                }
            });

            // Reports whether the shipped forest and tundra files carry their own creature lists.
            // It always returns true, so it only informs.
            fail += Check("the live content leaves the table in charge: content/biomes/Forest.json and Tundra.json name no creatures of their own (a list of his is his to weight, and the rulings stand aside for it) - printed for the Gamemaker, never a failure", () =>
            {
                BiomeDatabase content = new BiomeDatabase(Paths.Biomes);
                content.Load();
                foreach (string name in new[] { "Forest", "Tundra" })
                {
                    // Matches the blueprint id without regard to case. A missing file, an empty
                    // list and a list of his own are each reported differently.
                    BiomeBlueprint? blueprint = content.All.FirstOrDefault(b => string.Equals(b.Id, name, StringComparison.OrdinalIgnoreCase));
                    string line = blueprint is null
                        ? "no file"
                        : blueprint.Mobs.Count == 0
                            ? "no list: the built-in table rules, the rulings apply"
                            : "a list of his own (" + string.Join(", ", blueprint.Mobs) + "): the rulings do not apply to it";

                    Console.WriteLine("    " + name + ".json: " + line);
                }

                return true;
            });
        }

        return fail;
    }

    #endregion
}
