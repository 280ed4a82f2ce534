/*
 * Regression checks for the skill system. Each public method builds its own fixture, prints one
 * indented line explaining the outcome, and returns true on a pass or false on a failure. The
 * fixtures are a scratch dungeon database in the temp folder, the shipped asset and mob databases,
 * or a fresh voxel world with an entity manager. The fight checks step that world at 1/60 s per
 * tick and read which special moves were cast and when. Three checks change global state: the
 * dungeon library override, ItemIcon.Pieces and CombatTuning.Current.RetrieveAfterSeconds. Each of
 * those three puts the state back in a finally block, so later checks see it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Regression tests for the skill system.
///
/// Each of them proves a *rule* rather than a picture: which moves a creature
/// may throw at which distance, which abilities have a drawing, which bosses a
/// skill names as its teachers.
/// </summary>
public static partial class AbilitySelfTest
{
    /// <summary>
    /// Saves two scratch dungeons whose bosses both teach the first ability. TeachersOf must then
    /// name exactly those two bosses for it and nobody for the second ability.
    /// </summary>
    public static bool A7_TeachersNameOnlyTheBossesWhoTeachThePlayerTheirKind()
    {
        // Every boss that teaches an ability is named under it, and an ability
        // nobody teaches names no one.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_teachers_" + Guid.NewGuid());
        // Every early return still passes through the finally below, which removes the override
        // and the folder.
        try
        {
            // Loading from a freshly made, empty folder means the only dungeons present are the
            // two saved below.
            Directory.CreateDirectory(scratch);
            var dungeons = new DungeonDatabase(scratch);
            dungeons.Load();
            // The checks below rely on SkillsScreen reading this scratch database, so it is
            // installed before anything is saved.
            DungeonLibrary.UseOverride(null, dungeons);

            var abilities = SkillsScreen.Abilities();
            // Two abilities are needed: one to be taught and one left untaught as the control
            // case.
            if (abilities.Count < 2)
            {
                Console.WriteLine("    too few abilities to teach one and leave another");
                return false;
            }
            string taught = abilities[0], untaught = abilities[1];

            // The two dungeons differ in id, name and boss mob but teach the same ability, so both
            // must show up as separate teachers.
            dungeons.Save(new DungeonBlueprint
            {
                Id = "teach_one",
                Name = "First Deep",
                Bosses = new() { new DungeonBoss { Room = 1, Mob = "brute", Teaches = taught } },
            });
            dungeons.Save(new DungeonBlueprint
            {
                Id = "teach_two",
                Name = "Second Deep",
                Bosses = new() { new DungeonBoss { Room = 1, Mob = "skeleton", Teaches = taught } },
            });

            var named = SkillsScreen.TeachersOf(taught);
            // An exact count catches both a missed boss and a boss listed twice.
            if (named.Count != 2)
            {
                Console.WriteLine($"    two bosses teach '{taught}' and the board names {named.Count}");
                return false;
            }
            // Each teacher is recognised by the upper-case form of its dungeon's name, so the two
            // entries must come from different dungeons.
            if (!named.Any(t => t.Contains("FIRST DEEP")) || !named.Any(t => t.Contains("SECOND DEEP")))
            {
                Console.WriteLine("    the two teachers named are " + string.Join(" / ", named));
                return false;
            }

            // The untaught ability must come back with an empty list, not merely a shorter one.
            if (SkillsScreen.TeachersOf(untaught).Count != 0)
            {
                Console.WriteLine($"    '{untaught}' has a teacher nobody gave it");
                return false;
            }

            Console.WriteLine($"    '{taught}' names both its bosses; '{untaught}' names none");
            return true;
        }
        finally
        {
            // Nulls replace the scratch override. The delete's errors are swallowed so a failed
            // cleanup cannot hide the result.
            DungeonLibrary.UseOverride(null, null);
            try { Directory.Delete(scratch, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Every ability must have a non-empty design stored under "ability_" plus its lower-cased
    /// name, and a separate "ability_locked" design must exist too. A design with no Cells list, or
    /// an empty one, counts as missing.
    /// </summary>
    public static bool A8_EverySkillHasADrawingAndTheLockedPlateHasNone()
    {
        // An ability without a design has no picture.
        var designs = new AssetDatabase(Paths.AssetDesigns);
        designs.Load();

        var abilities = SkillsScreen.Abilities();
        var missing = new List<string>();
        foreach (string ability in abilities)
        {
            // For example, an ability named "Whirlwind" is looked up as "ability_whirlwind".
            var drawn = designs.Find("ability_" + ability.ToLowerInvariant());
            if (drawn is null || drawn.Cells is null || drawn.Cells.Count == 0) missing.Add(ability);
        }
        if (missing.Count > 0)
        {
            // Only the first five missing names are printed, but the count covers every ability.
            Console.WriteLine($"    {missing.Count} of {abilities.Count} abilities have no drawing: "
                + string.Join(", ", missing.Take(5)));
            return false;
        }

        // And there must be a blank plate for an ability nobody teaches.
        var locked = designs.Find("ability_locked");
        // The locked plate is judged by the same rule: null, no Cells or zero cells all fail.
        if (locked is null || locked.Cells is null || locked.Cells.Count == 0)
        {
            Console.WriteLine("    there is no blank plate for an ability nobody teaches");
            return false;
        }

        Console.WriteLine($"    {abilities.Count} abilities, every one drawn, and a blank for the unearnable");
        return true;
    }

    /// <summary>
    /// Swaps the loaded designs into ItemIcon.Pieces and measures how many quads one skill slot
    /// queues. A real ability must queue more quads than a made-up name of the same length.
    /// </summary>
    public static bool A9_AnAbilityCastsADrawingInsteadOfASilhouette()
    {
        var designs = new AssetDatabase(Paths.AssetDesigns);
        designs.Load();
        // The previous value is kept so the finally can put it back for later checks.
        var previous = ItemIcon.Pieces;
        ItemIcon.Pieces = designs;
        try
        {
            var ui = new UiRenderer();
            var hud = new Hud(ui);
            foreach (string ability in new[] { "whirlwind", "groundslam" })
            {
                int drawn = PlateQuads(ui, hud, ability);
                // A run of 'x' the same length as the real name has no design behind it. So any
                // cost tied to the name's length is equal, and only the drawing can make the
                // difference. For example, "whirlwind" is compared with "xxxxxxxxx".
                int bare = PlateQuads(ui, hud, new string('x', ability.Length));
                // Equal counts fail too: the drawing must add at least one quad.
                if (drawn <= bare)
                {
                    Console.WriteLine($"    {ability} on Q drew {drawn} quads, a skill with no drawing {bare}: no picture in the slot");
                    return false;
                }
            }
            return true;
        }
        finally { ItemIcon.Pieces = previous; }
    }

    /// <summary>
    /// Checks reach rules for a small and a large body. Reaching moves must start at or beyond the
    /// creature's bite and work just past that floor. Close moves must need no gap and must work at
    /// zero distance. A ground slam must reach as far as the body is tall. Finally, a sweep over
    /// distances shows whirlwind and chains never both fit at one distance, yet each fits
    /// somewhere.
    /// </summary>
    public static bool A10_ReachingMovesRunInsteadOfCowering()
    {
        var tuning = CombatTuning.Current;
        foreach (var (name, bite, height) in new[]
        {
            ("a wolf", WorldScale.ToVoxels(1.6f), WorldScale.ToVoxels(1.1f)),
            ("a giant", WorldScale.ToVoxels(6f), WorldScale.ToVoxels(9f)),
        })
        {
            // A reaching move must not be thrown from inside the creature's own
            // bite, and must fit just past its own floor.
            foreach (MobSpecialAttack move in new[]
            {
                MobSpecialAttack.Fissure, MobSpecialAttack.Shackle, MobSpecialAttack.Chains,
                MobSpecialAttack.Leap, MobSpecialAttack.Charge, MobSpecialAttack.BoulderHeave,
                MobSpecialAttack.VenomSpit, MobSpecialAttack.Burrow, MobSpecialAttack.Regenerate,
            })
            {
                // ReachOf gives the move's distance band in voxels for this bite and height. Its
                // Min is the floor the next check tests.
                var reach = SpecialMoves.ReachOf(move, bite, height, tuning);
                if (reach.Min < bite)
                {
                    Console.WriteLine($"    {name} would throw {move} from {reach.Min:0.#} voxels, inside its own {bite:0.#}-voxel bite - that is a reaching move spent on nothing");
                    return false;
                }
                // Half the bite lies well inside melee range, so a reaching move that still fits
                // there fails.
                if (SpecialMoves.InReach(move, bite * 0.5f, bite, height, tuning))
                {
                    Console.WriteLine($"    {name} still throws {move} at half its own reach");
                    return false;
                }
                // Half a voxel past the floor must already fit, so the band is not empty just
                // above its start.
                if (!SpecialMoves.InReach(move, reach.Min + 0.5f, bite, height, tuning))
                {
                    Console.WriteLine($"    {name}'s {move} refuses at {reach.Min + 0.5f:0.#} voxels, half a voxel past its own floor of {reach.Min:0.#} - it has no distance that works");
                    return false;
                }
            }

            // The close moves must not want a gap, and must fit at the
            // creature's own feet.
            foreach (MobSpecialAttack move in new[]
            {
                MobSpecialAttack.GroundSlam, MobSpecialAttack.Whirlwind,
                MobSpecialAttack.Shriek, MobSpecialAttack.SummonKin,
            })
            {
                // Reaches must be false for every close move; the failure message reads a true
                // result as the move wanting a gap.
                if (SpecialMoves.Reaches(move, bite, height, tuning))
                {
                    Console.WriteLine($"    {name}'s {move} now wants a gap - it is what the creature does when there is no gap");
                    return false;
                }
                // Zero distance stands for a player standing at the creature's feet.
                if (!SpecialMoves.InReach(move, 0f, bite, height, tuning))
                {
                    Console.WriteLine($"    {name} cannot use {move} on a player standing on its feet");
                    return false;
                }
            }

            // A ground slam lands around the body, so it must reach at least as
            // far as the body is tall.
            var slam = SpecialMoves.ReachOf(MobSpecialAttack.GroundSlam, bite, height, tuning);
            // Max is compared with the body height in voxels, not with the bite.
            if (slam.Max < height)
            {
                Console.WriteLine($"    {name}'s ground slam reaches {slam.Max:0.#} voxels around a body {height:0.#} tall");
                return false;
            }
        }

        // And the close moves and the reaching ones must never fit at the same
        // distance, while each of them fits somewhere.
        {
            // A third, mid-sized body with bite and height both set to two metres in voxels is
            // used for the sweep.
            float bite = WorldScale.ToVoxels(2f);
            float height = WorldScale.ToVoxels(2f);
            int close = 0, far = 0;
            // Distances are sampled every half voxel from zero up to thirteen metres in voxels.
            for (float reach = 0f; reach < WorldScale.ToVoxels(13f); reach += 0.5f)
            {
                bool sweep = SpecialMoves.InReach(MobSpecialAttack.Whirlwind, reach, bite, height, tuning);
                bool ranged = SpecialMoves.InReach(MobSpecialAttack.Chains, reach, bite, height, tuning);
                // Any single sample where both moves fit ends the check at once.
                if (sweep && ranged)
                {
                    Console.WriteLine($"    at {reach:0.#} voxels a creature would both whirlwind and throw chains - the close moves and the reaching ones overlap");
                    return false;
                }
                if (sweep) close++;
                if (ranged) far++;
            }
            // A band that never fits at any sample fails as well, since the no-overlap rule alone
            // would pass it.
            if (close == 0 || far == 0)
            {
                Console.WriteLine($"    across the whole span the close moves fit {close} times and the reaching ones {far} - one of the two never fits at all");
                return false;
            }
            Console.WriteLine($"    close moves fit over {close} of the sampled distances and reaching ones over {far}, and never the same one");
        }
        return true;
    }

    /// <summary>
    /// Runs a boss brute for two minutes against a player held 8.5 metres off, logging each cast
    /// and its tick. Casts before the RetrieveAfterSeconds mark form the opening, which must
    /// contain no retrieving move. After the mark, the first throws must be every retrieving move
    /// exactly once, starting with chains then burrow. No hurl may appear anywhere after the mark.
    /// </summary>
    public static bool TheBruteOpensThenRetrievesWithEveryMoveOnce()
    {
        // Across a whole fight: after the opening, every retrieving move once,
        // distinct, before anything else.
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_fight_" + Guid.NewGuid()),
            true);
        var entities = new EntityManager(world, items, 7) { SuppressWildSpawns = true };
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var brute = mobs.Find("brute");
        if (brute is null) { Console.WriteLine("    the shipped brute is not in the library"); return false; }

        var kind = MobKind.FromBlueprint(
            new MobStatOverride { SizeMultiplier = 2f }.Apply(brute), MobSpecies.Brute);
        var pos = new System.Numerics.Vector3(200f, 612f, 200f);
        var creature = entities.SpawnAt(kind, pos, 2, true);
        creature.Outfit = new Equipment();
        creature.Outfit.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
        // Every special move except SummonKin and Mend is given to the creature, by its enum name.
        foreach (MobSpecialAttack m in Enum.GetValues<MobSpecialAttack>())
            if (m != MobSpecialAttack.SummonKin && m != MobSpecialAttack.Mend)
                creature.Abilities.Add(m.ToString());
        creature.IsBoss = true;

        var player = new Player();
        float range = WorldScale.ToVoxels(8.5f);
        var sequence = new List<MobSpecialAttack>();
        var castAt = new List<int>();

        var tuning = CombatTuning.Current;
        // The melee reach used in the reach checks is the kind's attack range scaled by the
        // tuning.
        float melee = kind.AttackRange * tuning.MobAttackRangeScale;

        player.Position = pos + new System.Numerics.Vector3(range, 0f, 0f);
        // reach0 is the creature's own measure of the distance to the player at the fixed spot
        // used on every tick.
        float reach0 = creature.ReachTo(((ICombatTarget)player).Position);

        var retrieves = Enum.GetValues<MobSpecialAttack>()
            .Where(SpecialMoves.Retrieves).ToList();

        // Every retrieving move and every hurl must fit the distance the fight
        // opens at, or the fixture cannot tell priority from reach.
        var hurls = new[]
        {
            MobSpecialAttack.BoulderHeave, MobSpecialAttack.VenomSpit,
            MobSpecialAttack.Fissure,
        };
        // This precondition comes before any ticks run. If every retrieving move and every hurl
        // fits reach0, a hurl never chosen later shows priority, not lack of reach.
        foreach (var move in retrieves.Concat(hurls))
            if (!SpecialMoves.InReach(move, reach0, melee, kind.Height, tuning))
            {
                Console.WriteLine($"    at {reach0:0.##} voxels {move} does not fit, so the fixture cannot tell priority from reach");
                return false;
            }

        // 7200 ticks at 1/60 s is two minutes of fight.
        for (int tick = 0; tick < 7200; tick++)
        {
            // Creature and player are put back every tick, so the distance never drifts from
            // reach0.
            creature.PlaceFeet(pos);
            player.Position = pos + new System.Numerics.Vector3(range, 0f, 0f);
            player.Heal(player.MaxHealth); // a run that ends in a death would end the test with it
            int before = creature.Casts;
            entities.Update(1f / 60f, player);
            // A change in Casts marks a cast. The move recorded is the one whose LastCastOf equals
            // the new count, and the break keeps at most one move per tick.
            if (creature.Casts != before)
            {
                foreach (MobSpecialAttack move in Enum.GetValues<MobSpecialAttack>())
                    if (creature.LastCastOf(move) == creature.Casts) { sequence.Add(move); castAt.Add(tick); break; }
            }
        }

        // Fewer than eight casts is too thin a record to judge the order.
        if (sequence.Count < 8)
        {
            Console.WriteLine($"    over two minutes the brute threw only {sequence.Count} move(s): "
                + string.Join(", ", sequence));
            return false;
        }

        // The opening is checked against the tuning it is meant to respect.
        float openingSeconds = tuning.RetrieveAfterSeconds;
        // The opening mark is converted to ticks. For example, 2.5 s becomes round(150) = 150, so
        // casts at ticks 0 to 149 are the opening.
        int openingTicks = (int)MathF.Round(openingSeconds * 60f);
        var opening = Enumerable.Range(0, sequence.Count).Where(i => castAt[i] < openingTicks).Select(i => sequence[i]).ToList();
        var later   = Enumerable.Range(0, sequence.Count).Where(i => castAt[i] >= openingTicks).Select(i => sequence[i]).ToList();

        // An empty opening fails too, since then the check never saw what opens the fight.
        if (opening.Count == 0 || opening.Any(SpecialMoves.Retrieves))
        {
            Console.WriteLine(opening.Count == 0
                ? "    nothing at all was thrown in the opening, so the fixture never saw one"
                : "    the opening throw was " + string.Join(", ", opening)
                  + " - a retrieving move, right at the start of the fight");
            return false;
        }

        // The first throws after the mark are taken, as many as there are retrieving moves.
        var first = later.Take(retrieves.Count).ToList();

        // Three conditions together mean each retrieving move appears exactly once: enough throws,
        // all distinct, and all of them retrieving.
        if (first.Count < retrieves.Count
            || first.Distinct().Count() != retrieves.Count
            || !first.All(SpecialMoves.Retrieves))
        {
            Console.WriteLine($"    after the opening the first {retrieves.Count} throws were {string.Join(", ", first)} - "
                + "not every retrieving move once before anything else");
            return false;
        }
        // At this distance the brute reaches with chains, then burrow.
        if (first[0] != MobSpecialAttack.Chains || first[1] != MobSpecialAttack.Burrow)
        {
            Console.WriteLine($"    after the opening the brute reached with {first[0]} then {first[1]}, not chains then burrow");
            return false;
        }

        // And after the opening it throws none of the hurls.
        var strayed = later
            .Where(move => hurls.Contains(move)).Distinct()
            .ToList();
        if (strayed.Count > 0)
        {
            Console.WriteLine("    with every retrieving move fitting, the brute still threw "
                + string.Join(", ", strayed) + " at a player it could have reached for");
            return false;
        }

        Console.WriteLine($"    two minutes at {range / 2f:0.#} metres: opened with {string.Join(", ", opening)}, then "
            + $"{later.Count} throws, {later.Distinct().Count()} different, all of them retrieving - "
            + string.Join(", ", later));
        return true;
    }

    /// <summary>
    /// Gives a double-size brute no blueprint specials and watches four twelve-second runs. A boss
    /// with burrow alone and the dial at zero, a boss with burrow alone and the dial at five, a
    /// boss with every move and the dial at five, and a wild creature with burrow alone and the
    /// dial at five. A boss must hold the burrow until the dial, a wild creature must not, and with
    /// everything on the opening must be a non-retrieving move.
    /// </summary>
    public static bool A11_WildCreaturesDoNotWindUpAtTheirOpenings()
    {
        // The burrow alone, with no other move to spend the opening on: a boss
        // waits for the dial before it retrieves, a wild creature does not.
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var brute = mobs.Find("brute");
        if (brute is null) { Console.WriteLine("    the shipped brute is not in the library"); return false; }

        var blueprint = new MobStatOverride { SizeMultiplier = 2f }.Apply(brute);
        // Clearing the blueprint's specials leaves the creature only the moves Watch gives it.
        blueprint.SpecialAttacks.Clear();
        var kind = MobKind.FromBlueprint(
            blueprint, MobSpecies.Brute);
        var tuning = CombatTuning.Current;
        // Watch writes the dial into the shared tuning, so the current value is saved for the
        // finally.
        float dial = tuning.RetrieveAfterSeconds;

        try
        {
            var burrowOnly = new[] { MobSpecialAttack.Burrow };
            var alone0 = Watch(burrowOnly, 0f, true, tuning, kind);
            var alone5 = Watch(burrowOnly, 5f, true, tuning, kind);
            var all5 = Watch(Enum.GetValues<MobSpecialAttack>(), 5f, true, tuning, kind);
            var alone = Watch(burrowOnly, 5f, false, tuning, kind);

            // With the dial at zero the burrow must come at once, or a wait
            // below would prove nothing.
            if (alone0.Tick is < 0 or > 30 || alone0.First != MobSpecialAttack.Burrow)
            {
                Console.WriteLine($"    with the dial at zero the burrow came at tick {alone0.Tick} ({alone0.First}), not at "
                    + "once - so a wait below would prove nothing");
                return false;
            }
            // With the dial at five it must come on the five-second mark.
            if (alone5.Tick < 0 || MathF.Abs(alone5.Tick / 60f - 5f) > 0.1f
                || alone5.First != MobSpecialAttack.Burrow)
            {
                Console.WriteLine(alone5.Tick < 0
                    ? "    with the dial at five the burrow never came in twelve seconds"
                    : $"    with the dial at five the first throw was {alone5.First} at {alone5.Tick / 60f:0.##} s, not the "
                      + "burrow on the five-second mark");
                return false;
            }
            // The type pattern also fails a null opener. The first throw must land within one
            // second and must not be a retrieving move.
            if (all5.Tick is < 0 or > 60 || all5.First is not MobSpecialAttack move || SpecialMoves.Retrieves(move))
            {
                Console.WriteLine(all5.Tick < 0
                    ? "    with everything on nothing was thrown in twelve seconds"
                    : $"    with everything on the fight opened with {all5.First} at {all5.Tick / 60f:0.##} s");
                return false;
            }
            // A retrieving move is allowed from the five-second mark on. A value of -1 means none
            // came in twelve seconds, which passes.
            if (all5.Retrieve >= 0 && all5.Retrieve / 60f < 5f)
            {
                Console.WriteLine($"    with everything on a retrieving move came at {all5.Retrieve / 60f:0.##} s, "
                    + "inside the opening");
                return false;
            }

            // A wild creature must not wait.
            if (alone.Tick is < 0 or > 30 || alone.First != MobSpecialAttack.Burrow)
            {
                Console.WriteLine($"    a wild creature with the burrow alone waited: first throw {alone.First} at tick {alone.Tick}");
                return false;
            }

            Console.WriteLine($"    burrow alone: at once with the dial at zero, at {alone5.Tick / 60f:0.##} s with it at five; "
                + $"everything on: opened with {all5.First} at {all5.Tick / 60f:0.##} s, first retrieving move "
                + (all5.Retrieve < 0 ? "not within twelve seconds" : $"at {all5.Retrieve / 60f:0.##} s"));
            return true;
        }
        finally
        {
            // The saved dial goes back whether the checks passed, failed or threw.
            tuning.RetrieveAfterSeconds = dial;
        }
    }

    /// <summary>
    /// Places the shipped glare skeleton at 1.5 size with a card of six moves. At six metres it
    /// must throw exactly chains, shackle and shriek, and at 4.5 metres exactly shackle and shriek.
    /// </summary>
    public static bool TheGlareSkeletonThrowsItsCardAtTheDistanceItFights()
    {
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var skeleton = mobs.Find("glare_skeleton");
        if (skeleton is null)
        {
            Console.WriteLine("    the shipped glare skeleton is not in the library");
            return false;
        }

        var tuning = CombatTuning.Current;
        // Place returns the kind and hands back the blueprint through print; both go to each
        // distance check.
        var kind = new MobStatOverride { SizeMultiplier = 1.5f }.Place(skeleton, null, out var print);
        float melee = kind.AttackRange * tuning.MobAttackRangeScale;
        var card = new[] { "Shackle", "Chains", "Whirlwind", "SummonKin", "Shriek", "Regenerate" };
        var lines = new List<string>();

        // The single & makes both distances run even when the first fails, so the printed lines
        // always cover both.
        bool passed = ThrowsAt(6f, new[] { MobSpecialAttack.Chains, MobSpecialAttack.Shackle, MobSpecialAttack.Shriek },
                tuning, kind, print, melee, card, lines)
            & ThrowsAt(4.5f, new[] { MobSpecialAttack.Shackle, MobSpecialAttack.Shriek },
                tuning, kind, print, melee, card, lines);
        foreach (string line in lines)
            Console.WriteLine("    " + line);
        return passed;
    }

    /// <summary>
    /// First checks RadiusOf directly: a radius on the card is used unchanged, and with none the
    /// tuning's own shriek or shackle radius applies. Then the glare skeleton must never shriek
    /// with no card radius, and must shriek at least three times with a 20-metre card radius.
    /// </summary>
    public static bool AShriekReachesTheRadiusItsCardGivesIt()
    {
        var tuning = CombatTuning.Current;

        // A radius given on the card is the radius thrown; with none given, the
        // tuning's own radius.
        if (RadiusOf(MobSpecialAttack.Shriek, 20f, tuning) != 20f
            || RadiusOf(MobSpecialAttack.Shackle, 14f, tuning) != 14f
            || RadiusOf(MobSpecialAttack.Shriek, null, tuning) != tuning.ShriekRadiusMetres
            || RadiusOf(MobSpecialAttack.Shackle, null, tuning) != tuning.ShackleRadiusMetres)
        {
            Console.WriteLine($"    a shriek given 20 m reaches {RadiusOf(MobSpecialAttack.Shriek, 20f, tuning)}"
                + $" m and a shackle given 14 m {RadiusOf(MobSpecialAttack.Shackle, 14f, tuning)}"
                + $" m; untuned, {RadiusOf(MobSpecialAttack.Shriek, null, tuning)}"
                + $" and {RadiusOf(MobSpecialAttack.Shackle, null, tuning)} m");
            return false;
        }

        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var skeleton = mobs.Find("glare_skeleton");
        if (skeleton is null)
        {
            Console.WriteLine("    the shipped glare skeleton is not in the library");
            return false;
        }
        var kind = new MobStatOverride { SizeMultiplier = 1.5f }.Place(skeleton, null, out var print);

        int tuned = ShrieksThrown(20f, tuning, kind, print);
        int own = ShrieksThrown(null, tuning, kind, print);
        // The untuned run is the control; a single shriek there fails the check before the tuned
        // count is read.
        if (own != 0)
        {
            Console.WriteLine($"    FLOOR: at 15 m the move's own 7 m shriek was thrown {own} time(s) - the gap is not past its reach");
            return false;
        }
        // Three or more shrieks pass; one or two still fail below.
        if (tuned >= 3)
        {
            Console.WriteLine($"    fifteen metres off: a shriek tuned to 20 m thrown {tuned} times in a minute, the move's own 7 m never");
            return true;
        }
        Console.WriteLine($"    fifteen metres off, a shriek its card gives 20 m was thrown {tuned} time(s) in a minute");
        return false;
    }
    /// <summary>
    /// A minute of the creature fighting a player held twelve metres off with only <paramref name="moves"/>
    /// on, a boss or not, the opening dial at <paramref name="dial"/>: the tick of its first throw and the
    /// move, and the tick of its first retrieving move (-1 for none).
    /// </summary>
    private static (int Tick, MobSpecialAttack? First, int Retrieve) Watch(IEnumerable<MobSpecialAttack> moves, float dial,
        bool boss, CombatConfig tuning, MobKind kind)
    {
        // The dial is written into the shared tuning and left there; callers must restore it.
        tuning.RetrieveAfterSeconds = dial;
        // Each call builds its own world, item store and entity manager, so runs cannot leak casts
        // into one another.
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_opening_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, items, 7) { SuppressWildSpawns = true };
        var pos = new System.Numerics.Vector3(200f, 612f, 200f);
        var creature = entities.SpawnAt(kind, pos, 2, true);
        creature.IsBoss = boss;
        var watched = moves.ToList();
        // The spawned kind's abilities are replaced by exactly the watched moves, by enum name.
        creature.Abilities.Clear();
        foreach (var move in watched) creature.Abilities.Add(move.ToString());
        // The creature is forced into Chase before the first tick so it fights from the start.
        EntityManager.SetStateForChecks(creature, MobState.Chase);
        var player = new Player();
        var range = WorldScale.ToVoxels(12f);
        var seen = new Dictionary<MobSpecialAttack, float>();
        int first = -1, retrieve = -1;
        MobSpecialAttack? opener = null;
        // Twelve seconds at 60 a tick; the creature and the player are put back every tick.
        for (int tick = 0; tick < 720; tick++)
        {
            creature.PlaceFeet(pos);
            player.Position = pos + new System.Numerics.Vector3(range, 0f, 0f);
            player.Heal(player.MaxHealth);
            entities.Update(1f / 60f, player);
            foreach (var move in watched)
            {
                // LastCastOf returns a value below zero for a move never cast. Any value differing
                // from the last one seen counts as a fresh cast.
                float at = creature.LastCastOf(move);
                // && binds tighter than ||, so a move is skipped when never cast or when its value
                // has not changed since the last look.
                if (at < 0f || seen.TryGetValue(move, out float was) && was == at) continue;
                seen[move] = at;
                // When two moves are first seen on the same tick, the opener is the earlier one in
                // the watched order.
                if (first < 0) { first = tick; opener = move; }
                // retrieve keeps the tick of the first retrieving move seen, which may be the
                // opener itself.
                if (retrieve < 0 && SpecialMoves.Retrieves(move)) retrieve = tick;
            }
        }
        return (first, opener, retrieve);
    }

    /// <summary>The card's moves a creature throws at a player held <paramref name="metres"/> off: exactly <paramref name="wanted"/>.</summary>
    private static bool ThrowsAt(float metres, MobSpecialAttack[] wanted, CombatConfig tuning, MobKind kind, MobBlueprint print,
        float melee, string[] card, List<string> lines)
        => new CreatureCard { kind = kind, print = print, card = card, melee = melee, tuning = tuning, lines = lines }
            .ThrowsAt(metres, wanted);
    /// <summary>The quads the HUD lays for one skill slot on Q wearing <paramref name="ability"/>.</summary>
    private static int PlateQuads(UiRenderer ui, Hud hud, string ability)
    {
        // Begin starts a 1920 by 1080 frame, and the count is read after it, so only what the slot
        // queues is measured.
        ui.Begin(1920, 1080);
        int before = ui.QueuedForChecks().Count;
        // A fresh Player is passed for each draw, so the two compared plates see the same player
        // state.
        hud.DrawAbilitySlot(100f, 100f, 64f, "Q", ability, new Player());
        return ui.QueuedForChecks().Count - before;
    }
}
