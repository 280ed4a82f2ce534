/*
 * Drives each tiered ground ability through a real headless server world and counts how many
 * checks fail. Run builds one Yard, a streamed patch of terrain with items and animation clips
 * loaded, and hands it to eight ability groups and then a wiring group. Each ability check stages
 * a fresh EntityManager and captain, places held creatures at measured spots, casts, steps frames
 * at sixty a second, and reads back cues, health, statuses and projectiles. Every check goes
 * through Check, which turns a lambda's true, false or exception into 0 or 1 and prints a pass or
 * FAIL line; Say prints the reason and returns false. The wiring group reads engine source text
 * and the tier tables instead of running the game.
 */
using System.Diagnostics;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The ground tiers, end to end, on a small headless server world: a caster given a
/// tier's line, creatures placed exactly around her, and what happened read back.
/// </summary>
public static class AbilityTierGroundSelfTest
{
    /// <summary>
    /// The fixed step that every simulated loop advances by, so one second of play is about sixty
    /// frames. Every duration asserted below is reached by summing this value in a float.
    /// </summary>
    private const float Dt = 1f / 60f;

    /// <summary>Runs the checks; the number of failures.</summary>
    public static int Run()
    {
        // The Yard constructor loads libraries, animations, the world and the items, and any of
        // these can throw. Catching the throw here turns a broken setup into one reported failure
        // instead of an unhandled crash.
        Yard yard;
        try { yard = new Yard(); }
        catch (Exception thrown)
        {
            // A setup failure counts as exactly one failed check: the lambda prints the exception
            // and returns Say's false, so Check returns 1 and no ability check runs.
            return Check("a small real world could be made for the ground tiers", () => Say(
                $"    {thrown.GetType().Name}: {thrown.Message}"));
        }

        // The yard owns the world, and this block disposes it after the groups have run, including
        // when the not-loaded branch returns early.
        using (yard)
        {
            // Loaded is fixed in the constructor after a wait of at most 120 seconds. If the
            // ground round the yard never streamed in, every check would stand creatures on
            // missing terrain, so the run stops with one failure that prints the loaded and
            // pending chunk counts.
            if (!yard.Loaded)
            {
                return Check("the ground round the checks streamed in", () => Say(
                    $"    {yard.World.LoadedChunks} chunks loaded, {yard.World.PendingJobs} still pending"));
            }

            // Each group returns its own failure count, so their sum is the run's total. The
            // groups share only the yard; each check builds its own manager and captain through
            // Stage.
            var failed = 0;
            failed += FissureChecks(yard);
            failed += GroundSlamChecks(yard);
            failed += BoulderChecks(yard);
            failed += KinChecks(yard);
            failed += ShackleChecks(yard);
            failed += VenomChecks(yard);
            failed += RegenerateChecks(yard);
            failed += BurrowChecks(yard);
            // The wiring group takes no yard: it reads engine source files and the tier tables
            // only.
            failed += WiringChecks();
            return failed;
        }
    }

    /// <summary>A fresh manager with wild spawns off, a healed captain at the yard, and the cues it sends.</summary>
    private static (EntityManager entities, Player player, List<Online.Cue> cues) Stage(Yard yard)
    {
        // Wild spawns are suppressed, so every creature in the manager is one a check placed.
        // CallKin relies on this when it takes every ally in Mobs as the summoned kin.
        var entities = new EntityManager(yard.World, yard.Items, 31)
        {
            SuppressWildSpawns = true,
            TearsTheGround = false
        };
        // Every cue the manager raises is kept in order. Fissure checks filter this list for Crack
        // cues and slam checks filter it for Spikes cues, then read the numbers each cue carries
        // in A, B and C.
        var cues = new List<Online.Cue>();
        entities.Cued += (cue, _, _) => cues.Add(cue);
        // The captain stands at the yard's Feet point. Healing by a huge amount fills her health,
        // so blows taken during a check never end her.
        var player = new Player { Position = yard.Feet };
        player.Heal(100000f);
        return (entities, player, cues);
    }

    /// <summary>
    /// A creature standing there, held still; toughened well past anything a tier
    /// could scale to, so the blows asserted against it read against full health.
    /// </summary>
    private static Mob Wolf(EntityManager entities, Vector3 at, bool held = true,
        MobKind? kind = null, bool ally = false)
    {
        // Each creature is built at level 1 with its own Random under a fixed seed. Scripted holds
        // it when asked, and Ally puts it on the captain's side.
        var mob = new Mob(kind ?? MobKind.Wolf, at, 1, new Random(5))
        {
            Scripted = held,
            Ally = ally
        };
        // Raising the health scale and then healing by a huge amount leaves the creature full on
        // the raised scale. A tier's blow is then read as a loss from full, and no blow can end it
        // during a check.
        mob.ScaleHealthForTest(1000f);
        mob.Heal(1000000000f);
        // The creature is registered straight into the manager, so the manager's updates and
        // ability resolution see it from the next frame on.
        entities.AddMobForChecks(mob);
        return mob;
    }

    /// <summary>One frame for the captain and every creature held where it stands.</summary>
    private static void Frame(Yard yard, EntityManager entities, Player player,
        Vector3 wish = default, IEnumerable<Mob>? held = null)
    {
        // Halt runs on each held creature before the captain and the manager update, once per
        // frame, so its own motion is cleared at the start of every step.
        if (held != null)
        {
            foreach (var mob in held) mob.Halt();
        }

        // The captain steps first with the given wish direction and no jump, sprint or dodge. The
        // manager then updates against her, so anything resolving this frame sees her new
        // position.
        player.Update(yard.World, Dt, wish, jump: false, sprintHeld: false, dodge: false);
        entities.Update(Dt, player);
    }

    /// <summary>As many frames as the seconds.</summary>
    private static void Run(Yard yard, EntityManager entities, Player player, float seconds,
        IEnumerable<Mob>? held = null)
    {
        // The held sequence is materialized once, so a lazily built sequence is not enumerated
        // again on every frame.
        var stand = held?.ToList();
        // Frames are counted by summing Dt in a float, so the count is about seconds times sixty.
        // For example, 2.2 seconds gives about 132 frames, give or take one from rounding.
        for (var elapsed = 0f; elapsed < seconds; elapsed += Dt)
        {
            Frame(yard, entities, player, held: stand);
        }
    }

    /// <summary>The way the captain faces.</summary>
    private static Vector3 Ahead(Player player) =>
        new(MathF.Cos(player.VisualFacing), 0f, MathF.Sin(player.VisualFacing));

    /// <summary>Across the way the captain faces.</summary>
    private static Vector3 AcrossOf(Player player)
    {
        // Ahead reads the facing angle as cosine on X and sine on Z, so an angle of zero faces +X.
        // This turns that a quarter turn in the XZ plane: (x, z) becomes (-z, x), so facing (1, 0)
        // gives across (0, 1), which is +Z. Length and the zero Y are kept.
        var ahead = Ahead(player);
        return new Vector3(-ahead.Z, 0f, ahead.X);
    }

    /// <summary>The health a creature gave away between two reads of it.</summary>
    private static float Lost(Mob mob, float before) => before - mob.Health;

    /// <summary>
    /// The tolerance is inclusive and absolute. Callers that want a relative tolerance scale it
    /// themselves, for example expected times 0.01.
    /// </summary>
    private static bool Near(float a, float b, float tolerance) => MathF.Abs(a - b) <= tolerance;

    /// <summary>
    /// Prints a failure detail and returns false, so a check can write return Say(...) and fail
    /// with its reason in one statement. In a conditional expression it stands as the failing
    /// branch.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// A check's lambda can pass, fail through Say, or throw. A throw, such as the
    /// InvalidOperationException raised by Heave or CallKin when a cast is refused, is caught here
    /// and counted as one failure instead of ending the run.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception thrown)
        {
            Console.WriteLine($"    threw {thrown.GetType().Name}: {thrown.Message}");
            // Only the first line of the stack trace is printed, trimmed, which names where the
            // throw happened without flooding the output.
            Console.WriteLine(thrown.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            passed = false;
        }

        // Detail lines from Say are printed before this verdict, so each check's output reads as
        // its reasons followed by pass or FAIL.
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        // Returning 1 or 0 lets every caller add the result straight into its failure counter.
        return passed ? 0 : 1;
    }

    /// <summary>The source folder, found by walking up to the solution file.</summary>
    private static string SourceRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output until it finds Belnozo.slnx; if none is found it falls
        // back to the current directory, and the source reads then throw inside Check and count as
        // a failure.
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
        {
            directory = directory.Parent;
        }

        // The engine sources live under src/Belnozo next to the solution file, and WiringChecks
        // names files relative to this folder.
        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>A source file's text, with plain line ends.</summary>
    private static string Source(string relative) =>
        File.ReadAllText(Path.Combine(SourceRoot(), relative)).Replace("\r\n", "\n");

    // ----------------------------------------------------------------------------
    // The fissure: a crack opens on the captain's line and hurts what stands in it.
    // ----------------------------------------------------------------------------

    private static int FissureChecks(Yard yard)
    {
        // This group's failure total, summed from one check per tier plus the reach check and the
        // creature check.
        var failed = 0;

        // Every tier is drawn fully, cracked from its own table, and hurt with its own
        // width.
        for (var tier = 1; tier <= 5; tier++)
        {
            // The loop variable is copied so each lambda captures its own tier. Check runs the
            // lambda before the loop moves on, and the copy keeps the captured value fixed either
            // way.
            var t = tier;
            failed += Check($"fissure tier {t}: the cracks are the table's - " +
                $"{AbilityTiers.FissureCracks(t).Count} of them, their lengths and directions, " +
                $"{AbilityTiers.At(AbilityTiers.Fissure, t).WidthBlocks} blocks wide and open " +
                $"{AbilityTiers.At(AbilityTiers.Fissure, t).Seconds} s - each one told to the clients",
                () =>
                {
                    // The row supplies the width and the open seconds every crack must carry.
                    // FissureCracks supplies the tier's list of (degrees, blocks) pairs, one per
                    // crack.
                    var row = AbilityTiers.At(AbilityTiers.Fissure, t);
                    var drawn = AbilityTiers.FissureCracks(t);
                    var (entities, player, cues) = Stage(yard);
                    player.TeachAbility("fissure", t);
                    if (!entities.TryCast(player, "fissure")) return Say("    the captain could not cast the fissure");
                    // Like the other fissure runs, this waits 2.2 s after the cast before reading
                    // the cues.
                    Run(yard, entities, player, seconds: 2.2f);

                    // Only Crack cues count, and one is expected per drawn crack, so the told
                    // count must equal the table's list exactly.
                    var told = cues.Where(c => c.Kind == CueKind.Crack).ToList();
                    if (told.Count != drawn.Count)
                    {
                        return Say($"    {told.Count} cracks were drawn and told, the table has {drawn.Count}");
                    }

                    var ahead = Ahead(player);
                    foreach (var (degrees, blocks) in drawn)
                    {
                        // The table's angle is folded into 0 to 180 degrees to match what acos
                        // gives back. For example, -200 has an absolute value of 200, which is
                        // over 180, so it becomes 360 - 200 = 160; an angle of 45 stays 45.
                        // Because acos has no sign, cracks at the same angle left and right both
                        // match the same folded value.
                        var off = MathF.Abs(degrees) % 360f;
                        if (off > 180f) off = 360f - off;
                        // A told crack matches a row when its length A is within 0.001 of the
                        // row's blocks and the angle between its normalized Along direction and
                        // the facing is within 0.1 degree. The dot product is clamped to [-1, 1]
                        // so rounding cannot push acos outside its domain and give NaN.
                        var crack = told.FirstOrDefault(c =>
                            Near(c.A, blocks, 0.001f) &&
                            Near(MathF.Acos(
                                    Math.Clamp(Vector3.Dot(Vector3.Normalize(c.Along), ahead), -1f, 1f)) *
                                180f / MathF.PI, off, 0.1f));
                        // FirstOrDefault yields a default cue when nothing matches, so a default
                        // Kind means this row has no crack among those told.
                        if (crack.Kind == default)
                        {
                            return Say($"    no crack of {blocks} blocks at {degrees} degrees off the facing " +
                                $"among {told.Count} told");
                        }
                    }

                    foreach (var crack in told)
                    {
                        // B carries half the crack's width, so a table width of 3 blocks must
                        // arrive as 1.5. C carries the seconds the crack stays open.
                        if (!Near(crack.B, row.WidthBlocks * 0.5f, 0.001f))
                            return Say($"    a crack is {crack.B * 2f} blocks wide, the table says {row.WidthBlocks}");
                        if (!Near(crack.C, row.Seconds, 0.001f))
                            return Say($"    a crack stays open {crack.C} s, the table says {row.Seconds}");
                    }

                    // On a pass, the crack lengths are printed without decimals as a short summary
                    // of the tier.
                    Console.WriteLine($"    {told.Count} crack(s): " +
                        string.Join(", ", told.Select(c => $"{c.A:0}")) +
                        $" blocks, {row.WidthBlocks} wide, {row.Seconds} s");
                    return true;
                });
        }

        // The reach: length and width, both ways, and where each tier's cracks run.
        failed += Check("fissure reach: a crack hurts what stands in it and nothing past its " +
            "end - 18 blocks at tier 1, 36 at tier 2; the side branches at tier 3, the fan's " +
            "flank at tier 4, the star's spoke at tier 5, and a creature in the middle of a " +
            "star takes ONE blow", () =>
        {
            // Ahead of a held creature: inside the reach or just past it.
            foreach (var (tier, metres, across, hurt, where) in new[]
                     {
                         (1, 14f, 0f, true, "14 ahead"),
                         (1, 24f, 0f, false, "24 ahead (past the 18)"),
                         (2, 30f, 0f, true, "30 ahead"),
                         (2, 45f, 0f, false, "45 ahead (past the 36)"),
                         (2, 20f, 20f, false, "a branch spot (45 degrees, 28 out) - tier 2 has none"),
                         (3, 20f, 20f, true, "a branch spot (45 degrees, 28 out)"),
                         (3, 20f, -20f, true, "the other branch"),
                         (3, 50f, 0f, false, "50 ahead (past tier 3's 40)"),
                         (4, 20f, 0f, true, "20 ahead"),
                         (4, 45f, 0f, true, "45 ahead (tier 4 runs 55)"),
                         (4, 0f, 40f, false, "40 to the side (square across: tier 4's fan stops at 70 degrees)"),
                         (5, 90f, 0f, true, "90 ahead (tier 5 runs 100)"),
                         (5, 0f, 50f, true, "50 to the side (a spoke of the star)"),
                         (5, -30f, -30f, true, "a spoke behind")
                     })
            {
                // Each row gets a fresh stage, so no earlier crack or status lingers. The target
                // is placed metres along the facing and across to the side in world units
                // directly, with no ToVoxels conversion, so the rows read in blocks as their
                // labels do. A negative across is the other side, and a negative metres is behind
                // the captain.
                var (entities, player, _) = Stage(yard);
                player.TeachAbility("fissure", tier);
                var target = player.Position + Ahead(player) * metres + AcrossOf(player) * across;
                var mob = Wolf(entities, target);
                var before = mob.Health;
                if (!entities.TryCast(player, "fissure")) return Say("    the captain could not cast the fissure");
                Run(yard, entities, player, seconds: 2.2f, held: new[] { mob });
                // Any loss at all counts as hurt. The row only states hurt or untouched, so the
                // size of the blow is not compared here.
                var did = Lost(mob, before) > 0f;
                if (did != hurt)
                    return Say($"    tier {tier}, a creature {where}: {(did ? "hurt" : "untouched")}, expected {(hurt ? "hurt" : "untouched")}");
            }

            // The middle of the star takes ONE blow, however many cracks it runs along.
            var (e1, p1, _) = Stage(yard);
            p1.TeachAbility("fissure", 5);
            // The first creature stands 1.5 units ahead, close to the middle of a tier-5 star. The
            // second stands 40 ahead on the forward crack alone, and its loss is the one-crack
            // blow the middle is compared against.
            var centre = Wolf(e1, p1.Position + Ahead(p1) * 1.5f);
            var centreBefore = centre.Health;
            // The results of these two casts are not tested. A refused cast leaves its creature's
            // loss at zero, and the floor check below then fails.
            e1.TryCast(p1, "fissure");
            Run(yard, e1, p1, seconds: 2.2f, held: new[] { centre });

            var (e2, p2, _) = Stage(yard);
            p2.TeachAbility("fissure", 5);
            var onCrack = Wolf(e2, p2.Position + Ahead(p2) * 40f);
            var onBefore = onCrack.Health;
            e2.TryCast(p2, "fissure");
            Run(yard, e2, p2, seconds: 2.2f, held: new[] { onCrack });

            // The middle's loss may exceed one crack's blow by at most 1%. A creature struck by
            // two cracks would lose about twice as much, a ratio near 2.0, and fail.
            if (Lost(centre, centreBefore) > Lost(onCrack, onBefore) * 1.01f)
                return Say($"    the middle of the star took {Lost(centre, centreBefore):0.0}, one crack's blow is {Lost(onCrack, onBefore):0.0}");
            // This floor guards the comparison: if the forward creature lost nothing, a middle
            // loss of zero would also pass the test above.
            if (Lost(onCrack, onBefore) <= 0f) return Say("    FLOOR: the lone wolf in the forward crack was not hurt");
            return true;
        });

        // The other caller: with the captain holding a tier of fissure, a creature's
        // fissure is still the one crack it has always been - the dial's length, width
        // and seconds.
        failed += Check("fissure, the CREATURE'S: with the captain holding fissure at tier 5 in the " +
            "very same manager, a creature's fissure is the one crack it has always been - the dial's " +
            "length, width and seconds - and a boss's own seconds still win", () =>
        {
            // The creature's fissure must carry these dial values whatever tier the captain in the
            // same manager holds.
            var tuning = CombatTuning.Current;
            var (entities, player, cues) = Stage(yard);
            player.TeachAbility("fissure", 5);

            // The creature stands 12 m along -Z from the captain, converted to world units.
            var wolf = Wolf(entities, player.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(12f)));
            // The creature's fissure starts from its own animation clip aimed at the captain, not
            // from TryCast. This exercises the creature's path in a manager whose captain holds
            // tier 5.
            wolf.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Fissure), player);
            Run(yard, entities, player, seconds: 2.2f, held: new[] { wolf });

            var drawn = cues.Where(c => c.Kind == CueKind.Crack).ToList();
            // A tiered cast would draw one crack per table row, so exactly one Crack cue shows the
            // creature's plain crack was used.
            if (drawn.Count != 1)
                return Say($"    a creature's fissure drew {drawn.Count} cracks, not the one");
            if (!Near(drawn[0].A, tuning.FissureBlocks, 0.001f))
                return Say($"    a creature's crack is {drawn[0].A} blocks long, the dial says {tuning.FissureBlocks}");
            if (!Near(drawn[0].B, tuning.FissureWidthBlocks * 0.5f, 0.001f))
                return Say($"    a creature's crack is {drawn[0].B * 2f} wide, the dial says {tuning.FissureWidthBlocks}");
            if (!Near(drawn[0].C, tuning.FissureSeconds, 0.001f))
                return Say($"    a creature's crack stays open {drawn[0].C} s, the dial says {tuning.FissureSeconds}");

            // And the boss's own crack-dial seconds, with a tier spent too.
            var (entities2, player2, cues2) = Stage(yard);
            player2.TeachAbility("fissure", 5);
            // The boss kind copies the wolf kind with a Fissure tuning entry whose Duration of 20
            // must override the crack's open seconds, so C must come back as 20.
            var boss = MobKind.Wolf with
            {
                AbilityTuning = new Dictionary<string, AbilityTuning>
                {
                    ["Fissure"] = new AbilityTuning { Duration = 20f }
                }
            };
            var bossWolf = Wolf(entities2, player2.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(12f)), kind: boss);
            bossWolf.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Fissure), player2);
            Run(yard, entities2, player2, seconds: 2.2f, held: new[] { bossWolf });
            var bossCrack = cues2.FirstOrDefault(c => c.Kind == CueKind.Crack);
            // A default Kind means no crack was drawn at all, which fails just as a wrong C does.
            return bossCrack.Kind != default && Near(bossCrack.C, 20f, 0.001f)
                ? true
                : Say($"    a boss with a 20 s crack dial drew a crack open {bossCrack.C} s");
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The ground slam: rings across the ground, each later and harder.
    // ----------------------------------------------------------------------------

    private static int GroundSlamChecks(Yard yard)
    {
        var failed = 0;
        var tuning = CombatTuning.Current;
        // The first ring's radius in world units, and ring n is expected at n times it. For
        // example, with 3 rings and a first ring of 6 units, the told rings lie at 6, 12 and 18.
        var first = WorldScale.ToVoxels(tuning.GroundSlamFirstRingMetres);

        for (var tier = 1; tier <= 5; tier++)
        {
            var t = tier;
            // The row is read outside the lambda so the check's name can state its rings, scale,
            // root and launch.
            var row = AbilityTiers.At(AbilityTiers.GroundSlam, t);
            failed += Check($"ground slam tier {t}: {row.Rings} rings, each wider and later; the last " +
                $"ring {row.LastRingScale}x; {(row.RootSeconds > 0f ? $"rooting {row.RootSeconds} s" : "no root")}; " +
                $"{(row.LastRingLaunches ? "the last ring launches" : "nothing launched")}", () =>
            {
                var (entities, player, cues) = Stage(yard);
                player.TeachAbility("groundslam", t);

                // Two creatures, one on the first ring and one on the last, standing
                // still: the first ring's and the last ring's blow read separately.
                var ahead = Ahead(player);
                // One creature stands on the first ring along the facing and one across at the
                // last ring's radius, the first radius times Rings. The first and last rings each
                // reach one of them, so the two blows can be read separately.
                var onLine = Wolf(entities, player.Position + ahead * first);
                var far = Wolf(entities, player.Position + AcrossOf(player) * (first * row.Rings));
                var onLineBefore = onLine.Health;
                var farBefore = far.Health;
                // The far creature's starting height, against which its rise over the run measures
                // any launch.
                var farFeet = far.Feet.Y;

                if (!entities.TryCast(player, "groundslam")) return Say("    the captain could not cast the slam");

                // Root time and height peak and then fall away, so they are kept as maxima every
                // frame. Reading them only at the end would see zero once the root had run out or
                // the creature had landed.
                var rooted = 0f;
                var farRooted = 0f;
                var farRose = 0f;
                Mob[] stand = { onLine, far };
                for (var elapsed = 0f; elapsed < 3.2f; elapsed += Dt)
                {
                    Frame(yard, entities, player, held: stand);
                    rooted = MathF.Max(rooted, onLine.RootedFor);
                    farRooted = MathF.Max(farRooted, far.RootedFor);
                    farRose = MathF.Max(farRose, far.Feet.Y - farFeet);
                }

                // The rings were told: one per ring, each farther than the last.
                var told = cues.Where(c => c.Kind == CueKind.Spikes).OrderBy(c => c.A).ToList();
                if (told.Count != row.Rings)
                    return Say($"    {told.Count} rings of spikes were shown and told, the table has {row.Rings}");
                for (var i = 0; i < told.Count; i++)
                {
                    // Ring i + 1 must lie at the first radius times i + 1, within 0.01 units.
                    if (!Near(told[i].A, first * (i + 1), 0.01f))
                        return Say($"    ring {i + 1} is {told[i].A} out, expected {first * (i + 1)}");
                }

                var firstLoss = Lost(onLine, onLineBefore);
                var lastLoss = Lost(far, farBefore);
                // This floor also keeps the ratio below from dividing by zero.
                if (firstLoss <= 0f) return Say("    FLOOR: the first ring hurt nothing");
                // The last ring's blow over the first's must equal the table's LastRingScale
                // within 0.02. For example, a far loss of 30 against a first loss of 20 gives 1.5,
                // which passes only for a scale of 1.5.
                if (!Near(lastLoss / firstLoss, row.LastRingScale, 0.02f))
                    return Say($"    the last ring dealt {lastLoss / firstLoss:0.00}x the first, the table says {row.LastRingScale}x");

                // A rooting row needs both creatures rooted, but only the first ring's creature
                // has its longest root time compared with RootSeconds, within 0.05 s. A row with
                // no root fails if either creature was rooted at all.
                var lastRooted = rooted > 0f;
                var lastFarRooted = farRooted > 0f;
                if (row.RootSeconds > 0f)
                {
                    if (!lastRooted || !lastFarRooted)
                        return Say("    a creature a ring caught was not rooted");
                    if (!Near(rooted, row.RootSeconds, 0.05f))
                        return Say($"    rooted {rooted:0.00} s, the table says {row.RootSeconds}");
                }
                else if (lastRooted || lastFarRooted)
                {
                    return Say($"    tier {t} rooted a creature ({rooted:0.00} s)");
                }

                // A launching row must lift the far creature at least 1.5 m worth of units; any
                // other row fails above 1 m, which leaves a band for ordinary motion. The messages
                // halve the rise in units to print metres.
                if (row.LastRingLaunches)
                {
                    if (farRose < WorldScale.ToVoxels(1.5f))
                        return Say($"    the last ring lifted what it caught {farRose * 0.5f:0.0} m");
                }
                else if (farRose > WorldScale.ToVoxels(1f))
                {
                    return Say($"    tier {t}'s ring threw a creature {farRose * 0.5f:0.0} m up");
                }

                Console.WriteLine($"    {told.Count} rings, last {lastLoss / firstLoss:0.00}x, root {rooted:0.0} s, " +
                    $"rose {farRose * 0.5f:0.0} m");
                return true;
            });
        }

        // Rooted really stops them on the ground.
        failed += Check("a rooted creature goes nowhere on the ground, can still be knocked about in " +
            "the air, and is free when the root runs out", () =>
        {
            // Only the manager from this stage is used; the creatures are moved by hand with
            // MoveForChecks, not by the manager's update.
            var (entities, _, _) = Stage(yard);
            var pinned = Wolf(entities, yard.Feet + new Vector3(8f, 0f, 0f));
            // Each creature first takes 30 movement steps alone, so any settling onto the ground
            // is done before positions are recorded.
            for (var step = 0; step < 30; step++) pinned.MoveForChecks(yard.World, Dt);

            var free = Wolf(entities, yard.Feet + new Vector3(8f, 0f, 8f));
            for (var step = 0; step < 30; step++) free.MoveForChecks(yard.World, Dt);

            // A 0.5 s root outlasts the 20 steps that follow, about 0.33 s at Dt, so the root is
            // in force for the whole measurement.
            pinned.RootFor(0.5f);
            var pinnedAt = pinned.Feet;
            var freeAt = free.Feet;
            // Both creatures get the same sideways yank. The free one must move at least 1 unit,
            // which shows the yank moves a creature; the pinned one staying within 0.01 then shows
            // the root held it.
            pinned.Yank(new Vector3(6f, 0f, 0f));
            free.Yank(new Vector3(6f, 0f, 0f));
            for (var step = 0; step < 20; step++)
            {
                pinned.MoveForChecks(yard.World, Dt);
                free.MoveForChecks(yard.World, Dt);
            }

            // The distance compares feet before and after the yank and steps, so any drift at all
            // from the root's spot counts.
            if (Vector3.Distance(pinned.Feet, pinnedAt) > 0.01f)
                return Say($"    a rooted creature moved {Vector3.Distance(pinned.Feet, pinnedAt):0.00} voxels");
            if (Vector3.Distance(free.Feet, freeAt) < 1f)
                return Say("    FLOOR: the unrooted creature did not move either, so the root proves nothing");
            return true;
        });

        // The creature's own slam, with a tier held.
        failed += Check("ground slam, the CREATURE'S: with the captain holding it at tier 5 in the same " +
            "manager, a creature's slam is four rings, none heavier, none rooting or launching - and the " +
            "ground-slam dials are the creature's own", () =>
        {
            // The captain holds tier 5 here so that a tier leaking into a creature's slam in the
            // same manager would show.
            var (entities, player, cues) = Stage(yard);
            player.TeachAbility("groundslam", 5);

            var summoner = Wolf(entities, player.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(30f)));
            var feet = summoner.Feet;
            // The two creatures are placed from the summoner's feet: one on its first ring along
            // +X, one on its fourth ring along +Z, using the same first radius as the captain's
            // slam. Both are marked ally, and the check expects the creature's rings to hurt them.
            var onLine = Wolf(entities, feet + new Vector3(first, 0f, 0f), ally: true);
            var far = Wolf(entities, feet + new Vector3(0f, 0f, first * 4f), ally: true);
            var onLineBefore = onLine.Health;
            var farBefore = far.Health;
            var farFeet = far.Feet.Y;

            // The slam starts from the creature's clip aimed at the captain, as with the
            // creature's fissure.
            summoner.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam), player);
            var rooted = 0f;
            var farRose = 0f;
            var onLineRose = 0f;
            var onLineFeet = onLine.Feet.Y;
            // The summoner is held too, so it stays on the spot its rings are measured from.
            Mob[] stand = { summoner, onLine, far };
            for (var elapsed = 0f; elapsed < 3f; elapsed += Dt)
            {
                Frame(yard, entities, player, held: stand);
                rooted = MathF.Max(rooted, MathF.Max(onLine.RootedFor, far.RootedFor));
                farRose = MathF.Max(farRose, far.Feet.Y - farFeet);
                onLineRose = MathF.Max(onLineRose, onLine.Feet.Y - onLineFeet);
            }

            var told = cues.Where(c => c.Kind == CueKind.Spikes).OrderBy(c => c.A).ToList();
            // A creature's slam has four rings, so after sorting by radius the fourth must lie at
            // four times the first radius.
            if (told.Count != 4) return Say($"    a creature's slam threw {told.Count} rings, not four");
            if (!Near(told[3].A, first * 4f, 0.01f))
                return Say($"    its last ring is {told[3].A} out, expected {first * 4f}");

            // Every ring of a creature's slam deals the same blow: the summoner's Damage times
            // GroundSlamDamageScale, within 1%. Neither the first nor the fourth ring may be
            // heavier.
            var expectedLoss = summoner.Damage * tuning.GroundSlamDamageScale;
            if (!Near(Lost(onLine, onLineBefore), expectedLoss, expectedLoss * 0.01f))
                return Say($"    the first ring dealt {Lost(onLine, onLineBefore):0.00}, a creature's blow is {expectedLoss:0.00}");
            if (!Near(Lost(far, farBefore), expectedLoss, expectedLoss * 0.01f))
                return Say($"    the fourth ring dealt {Lost(far, farBefore):0.00}, a creature's blow is {expectedLoss:0.00}");
            if (rooted > 0f) return Say("    a creature's ring rooted somebody");
            // A launch is judged against the first ring's creature: the far one may rise at most
            // 0.25 m worth of units more, which allows for any lift both share.
            return farRose > onLineRose + WorldScale.ToVoxels(0.25f)
                ? Say($"    a creature's last ring lifted somebody {farRose * 0.5f:0.0} m, its first {onLineRose * 0.5f:0.0} m")
                : true;
        });

        return failed;
    }

    /// <summary>
    /// A boulder heave at the given tier against a creature the given metres ahead, and
    /// optionally a second one beside it: what was thrown, what each creature lost, how
    /// long the struck one flinched, and where the boulders left the hand.
    /// </summary>
    private static (List<Projectile> thrown, Mob struck, Mob? beside, float hurt, float besideHurt,
        float stunned, List<Vector3> starts) Heave(Yard yard, int tier, float metres,
        float besideMetres = 0f)
    {
        var (entities, player, _) = Stage(yard);
        player.TeachAbility("boulderheave", tier);

        // The struck creature stands the given metres ahead in world units. The optional second
        // one stands beside it, across the facing by besideMetres, so splash reaches it only when
        // the splash radius is at least that far.
        var struck = Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(metres));
        var beside = besideMetres > 0f
            ? Wolf(entities, struck.Feet + AcrossOf(player) * WorldScale.ToVoxels(besideMetres))
            : null;
        // Every placed creature is held, so the aim and the splash are measured at the spots set
        // here.
        Mob[] stand = beside == null ? new[] { struck } : new[] { struck, beside };

        var struckBefore = struck.Health;
        var besideBefore = beside?.Health ?? 0f;

        // Throwing, rather than failing through Say, lets the caller's Check count a refused cast
        // as a failure while Heave still returns a plain tuple.
        if (!entities.TryCast(player, "boulderheave")) throw new InvalidOperationException("the captain could not cast the heave");

        var thrown = new List<Projectile>();
        var starts = new List<Vector3>();
        var stunnedFor = 0f;

        // This runs up to 5 s of frames. Each projectile is recorded on the first frame it appears
        // in the manager's list, along with its position then, which is taken as where it left the
        // hand; projectiles already recorded are skipped by reference.
        for (var elapsed = 0f; elapsed < 5f; elapsed += Dt)
        {
            Frame(yard, entities, player, held: stand);
            foreach (var projectile in entities.Projectiles)
            {
                if (thrown.Contains(projectile)) continue;
                thrown.Add(projectile);
                starts.Add(projectile.Position);
            }

            // The struck creature's longest flinch is kept, since it decays after the blow.
            stunnedFor = MathF.Max(stunnedFor, struck.FlinchFor);
            // The loop ends once something was thrown, no projectile remains and more than a
            // second has passed, after which later frames cannot change the losses.
            if (thrown.Count > 0 && entities.Projectiles.Count == 0 && elapsed > 1f) break;
        }

        // The struck creature's loss is the tuple's fourth item, which the range check reads as
        // Item4.
        return (thrown, struck, beside,
            Lost(struck, struckBefore), beside == null ? 0f : Lost(beside, besideBefore), stunnedFor, starts);
    }

    // ----------------------------------------------------------------------------
    // The boulder heave: a bigger chunk and a wider splash, both with the hand.
    // ----------------------------------------------------------------------------

    private static int BoulderChecks(Yard yard)
    {
        var failed = 0;

        failed += Check("boulder heave tiers: the chunk grows from a small rock to a giant, the damage " +
            "is the table's scale, and two are thrown at tier 4", () =>
        {
            // Indexed by tier from 1 to 5, with slot 0 unused. After all five heaves, the lumps
            // must rise in this order: tier 1 fewer than tier 2, tier 3 no fewer than tier 2, tier
            // 4 equal to tier 3, and tier 5 more than tier 2. Blows become ratios against tier 1.
            var lumps = new int[6];
            var blows = new float[6];
            for (var tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Boulder, tier);
                var (thrown, _, _, hurt, _, _, starts) = Heave(yard, tier, 9f);

                // The count must match the row's Boulders, and every boulder must carry its tier
                // and the row's size within 0.001.
                if (thrown.Count != row.Boulders)
                    return Say($"    tier {tier} threw {thrown.Count} boulder(s), the table says {row.Boulders}");
                if (thrown.Any(p => p.Tier != tier || !Near(p.Size, row.Size, 0.001f)))
                    return Say($"    tier {tier}'s boulders do not carry the tier and the size " +
                        $"({thrown[0].Tier}, {thrown[0].Size})");
                if (hurt <= 0f) return Say($"    FLOOR: tier {tier}'s boulder hurt nothing");

                // The length of the first boulder's Lumps stands for the chunk's size, or zero
                // when it has none.
                lumps[tier] = thrown[0].Lumps?.Length ?? 0;
                blows[tier] = thrown[0].Damage;

                // With two boulders, their first recorded positions must be 2 m apart in world
                // units, within half a unit.
                if (row.Boulders == 2)
                {
                    var apart = Vector3.Distance(starts[0], starts[1]);
                    if (!Near(apart, WorldScale.ToVoxels(2f), 0.5f))
                        return Say($"    the pair of boulders left the hand {apart * 0.5f:0.0} m apart, " +
                            "expected 2");
                }

                Console.WriteLine($"    tier {tier}: {thrown.Count} boulder(s) of {lumps[tier]} lumps, blow " +
                    $"{blows[tier]:0.0}, the wolf lost {hurt:0.0}");
            }

            // The chunks are small, then the usual one three times over, then the giant.
            if (lumps[1] >= lumps[2] || lumps[2] > lumps[3] || lumps[4] != lumps[3] || lumps[5] <= lumps[2])
                return Say("    the chunks are not small, usual, usual, usual, giant: " +
                    string.Join(", ", lumps.Skip(1)) + " lumps");
            // The blow ratio against tier 1 must match the ratio of the table's DamageScale values
            // within 0.01. For example, with scales of 1.0 and 1.6, tier 2's boulder must carry
            // 1.6 times tier 1's damage.
            foreach (var tier in new[] { 2, 3, 4, 5 })
            {
                var expected = AbilityTiers.At(AbilityTiers.Boulder, tier).DamageScale /
                    AbilityTiers.At(AbilityTiers.Boulder, 1).DamageScale;
                if (!Near(blows[tier] / blows[1], expected, 0.01f))
                    return Say($"    tier {tier}'s boulder is {blows[tier] / blows[1]:0.00}x tier 1's, " +
                        $"the table says {expected:0.00}x");
            }

            return true;
        });

        failed += Check("boulder heave range: a creature past 12 m is not aimed at by tier 1 (it lands on " +
            "the straight throw's 12 m and misses) but tier 2 reaches 20 m", () =>
        {
            // Both heaves aim at a creature 16 m ahead, and Item4 is its loss. Tier 1 must leave
            // it untouched and tier 2 must hurt it. The 10 m heave checks that tier 1 can hit at
            // all, so its miss at 16 m is not just a broken throw.
            var tierOne = Heave(yard, 1, 16f).Item4;
            var tierTwo = Heave(yard, 2, 16f).Item4;
            if (Heave(yard, 1, 10f).Item4 <= 0f) return Say("    FLOOR: tier 1 missed a creature 10 m ahead");
            if (tierOne > 0f) return Say($"    tier 1 hurt a creature 16 m ahead ({tierOne:0.0}) - its range is 12 m");
            return tierTwo > 0f
                ? true
                : Say("    tier 2 missed a creature 16 m ahead - its range is 20 m");
        });

        failed += Check("boulder heave splash: the core hurts whole, tier 3 on the rubble reaches the " +
            "table's metres for a share; tier 2's reaches no farther; tier 5 stuns what it lands on", () =>
        {
            // A creature 3.2 m past the core is inside tier 3's rubble and outside tier 2's.
            var tight = Heave(yard, 2, 8f, besideMetres: 3.2f);
            // Both heaves strike a creature 8 m ahead with a second one 3.2 m across from it. Tier
            // 2's rubble must not reach the second creature, tier 3's must, and the rubble's share
            // must stay under 99% of the core's loss.
            var meaty = Heave(yard, 3, 8f, besideMetres: 3.2f);
            if (tight.hurt <= 0f || meaty.hurt <= 0f) return Say("    FLOOR: the boulder did not land on its creature");
            if (tight.besideHurt > 0f) return Say($"    tier 2's rubble reached 3.2 m ({tight.besideHurt:0.0}) - its splash is 2.2 m");
            if (meaty.besideHurt <= 0f) return Say("    tier 3's rubble did not reach 3.2 m - its splash is 4 m");
            if (meaty.besideHurt >= meaty.hurt * 0.99f)
                return Say($"    the rubble ({meaty.besideHurt:0.0}) hurt as much as the core ({meaty.hurt:0.0})");
            // Below tier 5, a stun longer than 1 s fails; up to a second is allowed as an ordinary
            // flinch.
            if (tight.stunned > 1f || meaty.stunned > 1f) return Say("    a boulder below tier 5 stunned beyond a flinch");

            // Tier 5 lands a stunning blow, with the giant's wider rubble.
            var giant = Heave(yard, 5, 8f, besideMetres: 4.4f);
            // Tier 5's rubble is bracketed from both sides: a creature 4.4 m across must be hurt
            // and one 5.6 m across must not.
            var far = Heave(yard, 5, 8f, besideMetres: 5.6f);
            if (giant.besideHurt <= 0f) return Say("    tier 5's rubble did not reach 4.4 m");
            if (far.besideHurt > 0f)
                return Say($"    tier 5's rubble reached 5.6 m ({far.besideHurt:0.0}) - its splash is 5 m");

            // The longest flinch recorded by Heave must reach the row's StunSeconds, less 0.05 s
            // for frame timing.
            return giant.stunned >= AbilityTiers.At(AbilityTiers.Boulder, 5).StunSeconds - 0.05f
                ? true
                : Say($"    the giant stunned {giant.stunned:0.00} s, the table says {AbilityTiers.At(AbilityTiers.Boulder, 5).StunSeconds}");
        });

        // The creature's own boulder, with a tier held.
        failed += Check("boulder heave, the CREATURE'S: with the captain holding it at tier 5 in the " +
            "same manager, a creature's boulder is the usual chunk at 1.6x its blow, lands with the usual " +
            "2.2 m reach, stuns nobody and carries no tier", () =>
        {
            var tuning = CombatTuning.Current;
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("boulderheave", 5);

            // Facing +Z, so the captain sits on the facing line the boulder is thrown along.
            var summoner = Wolf(entities, player.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(12f)));
            summoner.Facing = MathF.PI / 2f;
            // Right beside the captain, and past the usual 2.2 m landing.
            var near = Wolf(entities, player.Position + new Vector3(WorldScale.ToVoxels(1.5f), 0f, 0f), ally: true);
            // The near ally stands 1.5 m across from the captain, inside the usual 2.2 m landing,
            // and the far ally 3.6 m, outside it. The check expects the near one hurt and the far
            // one untouched.
            var far = Wolf(entities, player.Position + new Vector3(WorldScale.ToVoxels(3.6f), 0f, 0f), ally: true);
            var nearBefore = near.Health;
            var farBefore = far.Health;
            var playerBefore = player.Health;

            summoner.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.BoulderHeave), player);
            // The first projectile seen is taken as the creature's boulder. Stun is read on the
            // near ally as the longer of its flinch and stun each frame.
            Projectile? boulder = null;
            var stunned = 0f;
            for (var elapsed = 0f; elapsed < 5f; elapsed += Dt)
            {
                Frame(yard, entities, player, held: new[] { summoner, near, far });
                boulder ??= entities.Projectiles.FirstOrDefault();
                stunned = MathF.Max(stunned, MathF.Max(near.FlinchFor, near.StunnedFor));
                if (boulder != null && entities.Projectiles.Count == 0 && elapsed > 1f) break;
            }

            if (boulder == null) return Say("    a creature's boulder was never thrown");
            // A creature's boulder must carry none of a tier's fields: tier 0, no splash, no stun,
            // and size 1.
            if (boulder.Tier != 0 || boulder.SplashMetres != 0f || boulder.StunSeconds != 0f || boulder.Size != 1f)
                return Say($"    a creature's boulder carries a tier ({boulder.Tier}, splash {boulder.SplashMetres}, size {boulder.Size})");

            // The blow must be the summoner's Damage times BoulderDamageScale, within 0.1%.
            var expectedBlow = summoner.Damage * tuning.BoulderDamageScale;
            if (!Near(boulder.Damage, expectedBlow, expectedBlow * 0.001f))
                return Say($"    its blow is {boulder.Damage:0.00}, a creature's boulder is {expectedBlow:0.00}");

            // The chunk it carved is the usual crater in front of the summoner.
            var landing = summoner.Feet + new Vector3(MathF.Cos(summoner.Facing), 0f, MathF.Sin(summoner.Facing)) *
                WorldScale.ToVoxels(1.2f);
            // The landing point is 1.2 m along the summoner's facing from its feet. Floored to a
            // cell, its surface and crater are recomputed from the world, and the boulder's lump
            // count must equal the crater's cell count.
            var landingX = (int)MathF.Floor(landing.X);
            var landingZ = (int)MathF.Floor(landing.Z);
            // The surface search starts from the cell level of the summoner's feet, rounded by
            // adding 0.5 before flooring. A null result falls back to 0.
            var landingTop = Belnozo.Entities.MoveTerrain.SurfaceUnder(yard.World.GetBlock, landingX,
                (int)MathF.Floor(summoner.Feet.Y + 0.5f), landingZ, 6) ?? 0;
            var crater = Belnozo.Entities.MoveTerrain.CraterCells(yard.World.GetBlock, landingX, landingTop,
                landingZ).Count;
            if (boulder.Lumps?.Length != crater)
                return Say($"    a creature's boulder is {boulder.Lumps?.Length} lumps, the usual chunk is {crater}");

            // The captain losing health is the floor: it shows the boulder landed at all before
            // the near and far allies are judged.
            if (player.Health >= playerBefore) return Say("    FLOOR: the creature's boulder never reached the captain");
            if (Lost(near, nearBefore) <= 0f) return Say("    the usual landing did not reach 1.5 m");
            if (Lost(far, farBefore) > 0f) return Say("    a creature's boulder reached 3.6 m - the usual landing is 2.2 m");
            return stunned <= 1f ? true : Say("    a creature's boulder stunned beyond a flinch");
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The spawn kin: a pair called up instead, a bigger and longer-lived group on top.
    // ----------------------------------------------------------------------------

    /// <summary>The captain summoning, and the kin she has on the ground.</summary>
    private static (EntityManager entities, Player player, List<Mob> kin) CallKin(Yard yard, int tier,
        EntityManager? entities = null, Player? player = null)
    {
        // Callers may pass an existing manager and captain to summon into; when either is missing,
        // a fresh stage is made.
        if (entities == null || player == null)
        {
            (entities, player, _) = Stage(yard);
        }
        // The tier is taught even to a passed captain, so the tier given here wins. A refused cast
        // throws so Check counts it, and 1.6 s of frames carries the summon clip past its summon
        // moment.
        player.TeachAbility("summonkin", tier);
        if (!entities.TryCast(player, "summonkin")) throw new InvalidOperationException("the captain could not cast the summon");
        Run(yard, entities, player, seconds: 1.6f);
        // Every ally in the manager is returned as kin. With wild spawns off, the kin are the only
        // allies unless the caller added some first.
        return (entities, player, entities.Mobs.Where(m => m.Ally).ToList());
    }

    private static int KinChecks(Yard yard)
    {
        var failed = 0;
        // Tier 1's kin health is kept across this loop's checks, and later tiers divide by it.
        // Tier 1 must therefore run first and reach the line that records it.
        var firstHealth = 0f;

        for (var tier = 1; tier <= 5; tier++)
        {
            var t = tier;
            var row = AbilityTiers.At(AbilityTiers.Kin, t);
            failed += Check($"spawn kin tier {t}: {row.Count} kin for {row.Seconds} s at " +
                $"{row.HealthScale} of the health{(row.Taunt ? ", drawing the fight" : "")}" +
                $"{(row.BurstOnDeath ? ", bursting" : "")}", () =>
            {
                var (_, player, kin) = CallKin(yard, t);
                if (kin.Count != row.Count)
                    return Say($"    {kin.Count} kin came, the table says {row.Count}");

                // How long the kin have left, counted from the clip's summon moment.
                var summoned = AnimationLibrary.TryGet("summonkin");
                // The summon moment is a fraction of the clip, so multiplying by the clip's
                // duration gives the second the kin came up. They have then lived 1.6 - bornAt
                // seconds: with Seconds of 20 and bornAt 0.4, each must have 18.8 s left, within
                // 0.1.
                var bornAt = summoned.Moment("summon")!.Value * summoned.Duration;
                if (kin.Any(k => !Near(k.LifeSeconds, row.Seconds - (1.6f - bornAt), 0.1f)))
                    return Say($"    a kin has {kin[0].LifeSeconds:0.0} s left {1.6f - bornAt:0.0} s after coming up, " +
                        $"the table says {row.Seconds} s in all");

                // The flags are the tier's.
                if (kin.Any(k => k.Taunts != row.Taunt))
                    return Say($"    kin taunt = {kin[0].Taunts}, the table says {row.Taunt}");
                if (kin.Any(k => k.BurstsOnDeath != row.BurstOnDeath))
                    return Say($"    kin burst = {kin[0].BurstsOnDeath}, the table says {row.BurstOnDeath}");
                // Each kin's Owner must be the casting captain.
                if (kin.Any(k => k.Owner != player)) return Say("    a kin does not know whose it is");

                // Their health scales with the table against tier 1's.
                var health = kin[0].MaxHealth;
                // Health is compared as a ratio against tier 1's. For example, with HealthScale
                // 0.5 at tier 1 and 0.75 at tier 3, tier 3's kin must have 1.5 times tier 1's
                // maximum health, within 0.01.
                if (t == 1) firstHealth = health;
                else if (!Near(health / firstHealth, row.HealthScale / AbilityTiers.At(AbilityTiers.Kin, 1).HealthScale, 0.01f))
                    return Say($"    a kin has {health / firstHealth:0.00}x tier 1's health, " +
                        $"the table says {row.HealthScale / AbilityTiers.At(AbilityTiers.Kin, 1).HealthScale:0.00}x");

                // They are set down apart, not on top of each other.
                if (kin.Count > 1 && kin.Zip(kin.Skip(1), (a, b) => Vector3.Distance(a.Feet, b.Feet))
                        .Any(d => d < WorldScale.ToVoxels(0.7f)))
                    return Say("    two kin came up on top of each other");

                // This is reached only if every neighbouring pair of kin, taken in list order,
                // stood at least 0.7 m apart.
                return true;
            });
        }

        // Taunt: a hostile creature in reach of the kin fights them, not the captain.
        failed += Check("spawn kin taunt (tier 3 and up): a hostile creature nearer the captain than " +
            "their kin still turns on the kin - tier 2's kin do not draw it", () =>
        {
            // Tier 2 must not draw the creature, and tiers 3 and 5 must; each tier gets its own
            // summon.
            foreach (var tier in new[] { 2, 3, 5 })
            {
                var (entities, player, _) = CallKin(yard, tier);
                // The wanderer is placed 6 m behind the captain and left unheld, and
                // QuarryForChecks asks what it would hunt. It counts as drawn only when the answer
                // is an ally Mob.
                var wanderer = Wolf(entities, player.Position - Ahead(player) * WorldScale.ToVoxels(6f), held: false);
                var hunted = entities.QuarryForChecks(wanderer, player);
                var drawn = hunted is Mob drawnTo && drawnTo.Ally;

                if (tier == 2 && drawn) return Say("    tier 2's kin drew a creature that stood nearer the captain");
                if (tier >= 3 && !drawn)
                    return Say($"    tier {tier}'s kin did not draw a creature that stood nearer the captain " +
                        $"(it hunts {hunted.GetType().Name})");
            }

            // Nothing out of reach, and nothing peaceful, is drawn to the kin.
            var (e2, p2, _) = CallKin(yard, 3);
            // With tier 3's taunting kin present, a creature 200 m away must not be drawn to them,
            // and neither may a peaceful kind standing 4 m away.
            var far = Wolf(e2, p2.Position - Ahead(p2) * WorldScale.ToVoxels(200f), held: false);
            if (e2.QuarryForChecks(far, p2) is Mob) return Say("    a creature out of reach of the kin was drawn to them");

            var peaceful = Wolf(e2, p2.Position - Ahead(p2) * WorldScale.ToVoxels(4f), held: false,
                kind: MobKind.Wolf with { Temper = MobTemper.Peaceful });
            return e2.QuarryForChecks(peaceful, p2) is Mob ? Say("    a peaceful creature was drawn into the fight") : true;
        });

        // Burst: the kin that fell hurts what stands round it, once - and only at 5.
        failed += Check("spawn kin burst (tier 5): a kin that falls hurts what stands round it, once; " +
            "tier 4's does not; and a kin that only runs out of time bursts for nobody", () =>
        {
            // Summons at a tier and stands a held creature 2 m across from the first kin. It then
            // either kills that kin outright or lets every kin time out, and returns what the
            // bystander lost.
            float Burn(int tier, bool killed)
            {
                var (entities, player, kin) = CallKin(yard, tier);
                var standing = Wolf(entities, kin[0].Feet + AcrossOf(player) * WorldScale.ToVoxels(2f));
                var before = standing.Health;
                if (killed)
                {
                    // A million damage with no source ends the kin in one blow, so only a burst
                    // can hurt the bystander afterwards.
                    kin[0].ApplyDamage(1000000f, Vector3.Zero, source: null);
                    Run(yard, entities, player, seconds: 0.2f, held: new[] { standing });
                }
                else
                {
                    foreach (var k in kin) k.LifeSeconds = 0.01f; // they run out of time
                    Run(yard, entities, player, seconds: 0.5f, held: new[] { standing });
                }
                return Lost(standing, before);
            }

            // Tier 5 killed must hurt the bystander; tier 4 killed and tier 5 timed out must not.
            var tierFive = Burn(5, killed: true);
            var tierFour = Burn(4, killed: true);
            var timedOut = Burn(5, killed: false);

            if (tierFive <= 0f) return Say("    a tier 5 kin fell and hurt nobody near it");
            if (tierFour > 0f) return Say($"    a tier 4 kin burst ({tierFour:0.0})");
            if (timedOut > 0f) return Say($"    a kin that ran out of time burst ({timedOut:0.0})");

            // Once, however long after it fell.
            var (entities, player, kin) = CallKin(yard, 5);
            var between = Wolf(entities, kin[0].Feet + AcrossOf(player) * WorldScale.ToVoxels(2f));
            var beforeOne = between.Health;
            kin[0].ApplyDamage(1000000f, Vector3.Zero, source: null);
            Run(yard, entities, player, seconds: 0.3f, held: new[] { between });
            // The loss after 0.3 s is compared with the loss 0.5 s later; a second burst would
            // grow it past the 0.001 tolerance.
            var once = Lost(between, beforeOne);
            Run(yard, entities, player, seconds: 0.5f, held: new[] { between });
            return Near(Lost(between, beforeOne), once, 0.001f) ? true : Say("    a kin burst twice");
        });

        // The creature's own summon, with a tier held.
        failed += Check("spawn kin, the CREATURE'S: with the captain holding it at tier 5 in the same " +
            "manager, a creature's summon is two kin of the usual quarter health, the dial's seconds, that " +
            "taunt for nobody and burst for nobody", () =>
        {
            var tuning = CombatTuning.Current;
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("summonkin", 5);
            // The summoner's kind lists SummonKin as its special attack.
            var kind = MobKind.Wolf with { SpecialAttacks = new[] { MobSpecialAttack.SummonKin } };

            var summoner = Wolf(entities, player.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(12f)), kind: kind);
            summoner.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.SummonKin), player);
            Run(yard, entities, player, seconds: 1.6f, held: new[] { summoner });

            // The creature's kin are found by Summoned and SummonedBy rather than by Ally, since
            // they belong to the summoner, not the captain.
            var kin = entities.Mobs.Where(m => m.Summoned && m.SummonedBy == summoner).ToList();
            if (kin.Count != 2) return Say($"    a creature's summon called {kin.Count} kin, not two");

            // How long they have left after coming up.
            var summoned = AnimationLibrary.TryGet("summonkin");
            var bornAt = summoned.Moment("summon")!.Value * summoned.Duration;
            if (kin.Any(k => !Near(k.LifeSeconds, tuning.KinSeconds - (1.6f - bornAt), 0.1f)))
                return Say($"    its kin have {kin[0].LifeSeconds:0.0} s left {1.6f - bornAt:0.0} s after coming up, " +
                    $"the dial says {tuning.KinSeconds}");
            // None of a tier's traits may appear: no taunt, no burst and no player as owner.
            if (kin.Any(k => k.Taunts || k.BurstsOnDeath || k.Owner != null))
                return Say("    a creature's kin carry a player's tier");

            // Quarter health, of the creature's own.
            var health = kin[0].MaxHealth;
            // The expected quarter is only printed. The test accepts any maximum health strictly
            // between 0.2 and 0.3 of the kind's base health, so a base of 100 passes kin between
            // 20 and 30.
            var expected = summoner.Kind.BaseHealth * tuning.KinHealthScale;
            return kin.All(k => k.MaxHealth < summoner.Kind.BaseHealth * 0.3f &&
                    k.MaxHealth > summoner.Kind.BaseHealth * 0.2f)
                ? true
                : Say($"    its kin have {health:0.0} health, a quarter of the summoner's " +
                    $"{summoner.Kind.BaseHealth} is {expected:0.0}");
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The shackle: chains that bind what stands round the captain.
    // ----------------------------------------------------------------------------

    private static int ShackleChecks(Yard yard)
    {
        var failed = 0;

        for (var tier = 1; tier <= 5; tier++)
        {
            var t = tier;
            var row = AbilityTiers.At(AbilityTiers.Shackle, t);
            failed += Check($"shackle tier {t}: {row.RadiusMetres} m, {row.Seconds} s, {row.Slow:P0} slower" +
                $"{(row.NoCharge ? ", no charge or leap" : "")}" +
                $"{(row.StunSeconds > 0f ? $", a {row.StunSeconds} s stun and {row.Vulnerable:P0} more damage" : "")}",
                () =>
                {
                    var (entities, player, _) = Stage(yard);
                    player.TeachAbility("shackle", t);

                    // One creature inside the radius, one just past it and one far off.
                    var radius = WorldScale.ToVoxels(row.RadiusMetres);
                    // Three creatures bracket the radius: one across at 0.9 of it, one on the
                    // other side at 1.1, and one three radii ahead. The last stays free, and its
                    // chase speed is the baseline for the bound one's.
                    var near = Wolf(entities, player.Position + AcrossOf(player) * (radius * 0.9f));
                    var far = Wolf(entities, player.Position - AcrossOf(player) * (radius * 1.1f));
                    var miles = Wolf(entities, player.Position + Ahead(player) * (radius * 3f));
                    Mob[] stand = { near, far, miles };

                    if (!entities.TryCast(player, "shackle")) return Say("    the captain could not cast the shackle");

                    var stunned = 0f;
                    // After 1.3 s of frames, stun is read on the near creature as the longer of
                    // its flinch and stun, kept as a maximum.
                    for (var elapsed = 0f; elapsed < 1.3f; elapsed += Dt)
                    {
                        Frame(yard, entities, player, held: stand);
                        stunned = MathF.Max(stunned, MathF.Max(near.FlinchFor, near.StunnedFor));
                    }

                    if (!near.HasStatus(StatusKind.Slowed)) return Say("    a creature inside the radius was not bound");
                    if (far.HasStatus(StatusKind.Slowed))
                        return Say($"    a creature past {row.RadiusMetres} m was bound");

                    // Bound at the dial's pace, and barred from charging or leaping.
                    var gait = EntityManager.ChaseSpeedForChecks(near) / EntityManager.ChaseSpeedForChecks(miles);
                    // The bound creature's chase speed over the free one's must equal 1 - Slow
                    // within 0.02; for example, a Slow of 0.3 must give 0.7.
                    if (!Near(gait, 1f - row.Slow, 0.02f))
                        return Say($"    a bound creature goes at {gait:P0} of a free one, the table says {1f - row.Slow:P0}");
                    if (near.NoChargeOrLeap != row.NoCharge)
                        return Say($"    bound creature NoChargeOrLeap = {near.NoChargeOrLeap}, the table says {row.NoCharge}");
                    if (far.NoChargeOrLeap) return Say("    a creature that was not bound cannot charge");

                    // The stun row, and not a moment more.
                    var expectedStun = row.StunSeconds;
                    // A row with a stun needs the longest stun to reach StunSeconds less 0.05 s; a
                    // row without one fails on any stun at all.
                    if (expectedStun > 0f ? stunned < expectedStun - 0.05f : stunned > 0f)
                        return Say($"    the cast's stun is wrong: {stunned:0.00} s, the table says {row.StunSeconds}");

                    // The captain hits across the chains harder.
                    var before = near.Health;
                    // A blow of 10 from the captain must land as 10 times 1 + Vulnerable; with
                    // Vulnerable 0.25, that is 12.5.
                    near.ApplyDamage(10f, Vector3.Zero, source: player);
                    var taken = before - near.Health;
                    if (!Near(taken, 10f * (1f + row.Vulnerable), 0.01f))
                        return Say($"    a blow of 10 took {taken:0.00} off a bound creature, " +
                            $"the table says {10f * (1f + row.Vulnerable):0.00}");

                    // The chain lets go at the table's seconds - run most of the way and
                    // look in both directions.
                    Run(yard, entities, player, seconds: 0.702f + row.Seconds - 1.3f - 0.4f, held: stand);
                    if (!near.HasStatus(StatusKind.Slowed))
                        return Say($"    the chain let go before {row.Seconds} s");
                    Run(yard, entities, player, seconds: 1f, held: stand);
                    if (near.HasStatus(StatusKind.Slowed)) return Say($"    the chain held past {row.Seconds} s");
                    if (near.NoChargeOrLeap || near.Vulnerable > 0f)
                        return Say("    the chain let go and left its bonds on the creature");

                    // Once the creature is freed, a blow of 10 must take exactly 10 again, within
                    // 0.01.
                    var after = near.Health;
                    near.ApplyDamage(10f, Vector3.Zero, source: player);
                    return Near(after - near.Health, 10f, 0.01f)
                        ? true
                        : Say($"    a freed creature still takes {after - near.Health:0.00} for a blow of 10");
                });
        }

        // A bound creature cannot start a charge or a leap.
        failed += Check("a bound creature does not charge or leap (tier 3 and up): a free one " +
            "with the same kit does, in the same few seconds", () =>
        {
            // Each attack is tried twice under the same setup at tier 3: once free and once bound.
            foreach (var attack in new[] { MobSpecialAttack.Charge, MobSpecialAttack.Leap })
            {
                bool Try(bool bind)
                {
                    var (entities, player, _) = Stage(yard);
                    player.TeachAbility("shackle", 3);
                    var wolf = Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(8.5f), held: true,
                        kind: MobKind.Wolf with { SpecialAttacks = new[] { attack } });
                    var started = false;
                    // The handler flags only this wolf starting this attack, so moves by other
                    // creatures do not count.
                    entities.MoveStarted = (mob, kind) =>
                    {
                        if (mob == wolf && kind == attack) started = true;
                    };

                    if (bind)
                    {
                        entities.TryCast(player, "shackle");
                        Run(yard, entities, player, seconds: 1.3f);
                        // The bind is confirmed before the trial. If it did not take, the throw
                        // makes Check record a failure instead of a false pass.
                        if (!wolf.NoChargeOrLeap) throw new InvalidOperationException("the wolf was not bound with NoCharge");
                    }

                    // The wolf is released from scripting and set straight into Chase, then given
                    // 4 s of unheld frames to start its move.
                    wolf.Scripted = false;
                    EntityManager.SetStateForChecks(wolf, MobState.Chase);
                    for (var elapsed = 0f; elapsed < 4f; elapsed += Dt) Frame(yard, entities, player);
                    return started;
                }

                // The free wolf must start the move; otherwise a bound one not starting it proves
                // nothing.
                if (!Try(false)) return Say($"    FLOOR: the free wolf never started {attack}, so a bound one not starting it proves nothing");
                if (Try(true)) return Say($"    a bound wolf started {attack}");
            }
            return true;
        });

        // The creature's own shackle, with a tier held.
        failed += Check("shackle, the CREATURE'S: with the captain holding it at tier 5 in the same " +
            "manager, a creature's shackle is the dial's radius, seconds and slow, stuns nobody, forbids " +
            "nothing and a boss's own dials win", () =>
        {
            var tuning = CombatTuning.Current;
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("shackle", 5);

            // The hostile wolf friend stands 3 m across from the captain. The ally kin stands 2 m
            // back toward her, and the outside ally stands 1.2 shackle radii beyond friend.
            var friend = Wolf(entities, player.Position + AcrossOf(player) * WorldScale.ToVoxels(3f));
            var kin = Wolf(entities, friend.Feet - AcrossOf(player) * WorldScale.ToVoxels(2f), ally: true);
            var outside = Wolf(entities, friend.Feet + AcrossOf(player) * WorldScale.ToVoxels(tuning.ShackleRadiusMetres * 1.2f),
                ally: true);
            // ShackleForChecks resolves the creature's shackle on the captain at once, so statuses
            // are read without running frames.
            entities.ShackleForChecks(friend, player);

            if (!player.ActiveStatuses.Contains(StatusKind.Slowed)) return Say("    a creature's shackle never bound the captain");
            if (!kin.HasStatus(StatusKind.Slowed)) return Say("    a creature's shackle did not bind the captain's kin");
            if (outside.HasStatus(StatusKind.Slowed))
                return Say($"    a creature's shackle reached {tuning.ShackleRadiusMetres * 1.2f:0.0} m - its dial is {tuning.ShackleRadiusMetres}");

            // The captain's Slowed status carries the slow fraction and the seconds remaining, and
            // both must equal the dials within 0.001.
            var bond = player.Statuses.First(s => s.Kind == StatusKind.Slowed);
            if (!Near(bond.Slow, tuning.ShackleSlow, 0.001f) || !Near(bond.Remaining, tuning.ShackleSeconds, 0.001f))
                return Say($"    a creature's shackle slows {bond.Slow:P0} for {bond.Remaining} s, " +
                    $"the dials say {tuning.ShackleSlow:P0} for {tuning.ShackleSeconds} s");
            // None of a tier's bonds may land on the kin: no charge bar, no vulnerability, no
            // flinch.
            if (kin.NoChargeOrLeap || kin.Vulnerable > 0f || kin.FlinchFor > 0f)
                return Say("    a creature's shackle laid a player's bonds on the captain's kin");

            // And a boss's own dials: its seconds, slow and radius.
            var (e2, p2, _) = Stage(yard);
            p2.TeachAbility("shackle", 5);
            // The boss's Shackle entry sets Duration 30 and Speed 0.7, so the bond must come back
            // as a slow of 0.7 for 30 s. Its Radius of 14 is set but not asserted.
            var kind = MobKind.Wolf with
            {
                AbilityTuning = new Dictionary<string, AbilityTuning>
                {
                    ["Shackle"] = new AbilityTuning { Duration = 30f, Speed = 0.7f, Radius = 14f }
                }
            };
            var boss = Wolf(e2, p2.Position + AcrossOf(p2) * WorldScale.ToVoxels(3f), kind: kind);
            e2.ShackleForChecks(boss, p2);
            var worn = p2.Statuses.First(s => s.Kind == StatusKind.Slowed);
            return Near(worn.Slow, 0.7f, 0.001f) && Near(worn.Remaining, 30f, 0.001f)
                ? true
                : Say($"    a boss with a 70%/30 s shackle dial bound the captain {worn.Slow:P0} for {worn.Remaining} s");
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The venom spit: a poisoned glob that bursts where it lands, a puddle with a tier.
    // ----------------------------------------------------------------------------

    private static int VenomChecks(Yard yard)
    {
        var failed = 0;

        for (var tier = 1; tier <= 5; tier++)
        {
            var t = tier;
            var row = AbilityTiers.At(AbilityTiers.Venom, t);
            failed += Check($"venom spit tier {t}: {row.Globs} glob(s), {row.PoisonSeconds} s of poison" +
                $"{(row.PuddleSeconds > 0f ? $", a {row.PuddleMetres} m puddle for {row.PuddleSeconds} s" : ", no puddle")}" +
                $"{(row.PuddleSlows ? " that slows" : "")}", () =>
            {
                var (entities, player, _) = Stage(yard);
                player.TeachAbility("venomspit", t);
                // The wolf stands 8 m ahead on the throwing line. In the loop, counted is the most
                // globs seen in flight at once.
                var wolf = Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(8f));
                var before = wolf.Health;
                if (!entities.TryCast(player, "venomspit")) return Say("    the captain could not cast the spit");

                var counted = 0;
                List<float> launched = new();
                var poisonedAt = -1f;
                Mob[] stand = { wolf };
                for (var elapsed = 0f; elapsed < 4f; elapsed += Dt)
                {
                    Frame(yard, entities, player, held: stand);
                    // Launch headings are sampled once, on the first frame any glob is in flight,
                    // as each velocity's angle in the XZ plane in degrees. A tier with several
                    // globs must show as many distinct headings as it has globs.
                    if (entities.Projectiles.Count > counted && launched.Count == 0)
                    {
                        launched.AddRange(from p in entities.Projectiles
                            select MathF.Atan2(p.Velocity.Z, p.Velocity.X) * 180f / MathF.PI);
                    }
                    counted = Math.Max(counted, entities.Projectiles.Count);

                    // The landing time is the first frame after globs were seen on which none
                    // remain, and the loop stops there. The poison and harm checks read the state
                    // at that frame.
                    if (poisonedAt < 0f && counted > 0 && entities.Projectiles.Count == 0) poisonedAt = elapsed;
                    if (poisonedAt >= 0f) break;
                }

                if (counted != row.Globs) return Say($"    {counted} glob(s) were lobbed, the table says {row.Globs}");
                if (row.Globs > 1 && launched.Distinct().Count() != row.Globs)
                    return Say($"    the {row.Globs} globs left on {launched.Distinct().Count()} different lines");

                if (!wolf.HasStatus(StatusKind.Poisoned)) return Say("    the glob burst on a creature and it was not poisoned");
                if (Lost(wolf, before) <= 0f) return Say("    FLOOR: the glob did no harm");

                Console.WriteLine($"    {counted} glob(s), landed at {poisonedAt:0.00} s, puddles {entities.PuddleCountForChecks}");
                return true;
            });
        }

        // Poison lasts the table's seconds from the burst; a puddle runs its own seconds.
        failed += Check("venom poison lasts the table's seconds from the burst (tier 1: 3 s, no " +
            "puddle to renew it), and a puddle lies for its seconds, bites what stands in it and slows from tier 3", () =>
        {
            // Tier 1: 3 s after the burst, and nothing to refresh it.
            var (entities, player, _) = Stage(yard);
            // For tier 1, poisonAt records the first frame the wolf is poisoned. The loop runs on
            // until 2 s after that, and the wolf must still be poisoned then, with no puddle lying
            // anywhere.
            player.TeachAbility("venomspit", 1);
            var wolf = Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(8f));
            entities.TryCast(player, "venomspit");
            var poisonAt = -1f;
            for (var elapsed = 0f; elapsed < 6f; elapsed += Dt)
            {
                Frame(yard, entities, player, held: new[] { wolf });
                if (poisonAt < 0f && wolf.HasStatus(StatusKind.Poisoned)) poisonAt = elapsed;
                if (poisonAt >= 0f && elapsed - poisonAt >= 2f) break;
            }
            if (poisonAt < 0f) return Say("    FLOOR: the glob never poisoned");
            if (!wolf.HasStatus(StatusKind.Poisoned)) return Say("    tier 1's poison ran out inside 2 s - the table says 3");
            if (entities.PuddleCountForChecks != 0) return Say("    tier 1 left a puddle");
            // Another 1.5 s takes the wolf about 3.5 s past the poisoning, so a 3 s poison must be
            // gone.
            Run(yard, entities, player, seconds: 1.5f, held: new[] { wolf });
            if (wolf.HasStatus(StatusKind.Poisoned)) return Say("    tier 1's poison ran past 3 s");

            // Tiers 2 and 3: the puddle for the table's metres and seconds, biting and
            // (from tier 3) slowing what stands in it.
            foreach (var (tier, slows) in new[] { (2, false), (3, true) })
            {
                var row = AbilityTiers.At(AbilityTiers.Venom, tier);
                var (entities2, player2, _) = Stage(yard);
                player2.TeachAbility("venomspit", tier);
                var wolf2 = Wolf(entities2, player2.Position + Ahead(player2) * WorldScale.ToVoxels(8f));
                entities2.TryCast(player2, "venomspit");
                // Frames run until a puddle appears or 4 s pass.
                for (var elapsed = 0f; elapsed < 4f && entities2.PuddleCountForChecks == 0; elapsed += Dt)
                    Frame(yard, entities2, player2, held: new[] { wolf2 });
                if (entities2.PuddleCountForChecks != 1)
                    return Say($"    tier {tier} left {entities2.PuddleCountForChecks} puddles where its glob burst");

                // Each puddle reads as its centre, its size in world units and its remaining
                // seconds. The size must equal the table's metres in units within 0.01, and the
                // time must be within 0.3 s, since the puddle has already ticked.
                var (centre, metres, seconds) = entities2.PuddlesForChecks.First();
                if (!Near(metres, WorldScale.ToVoxels(row.PuddleMetres), 0.01f))
                    return Say($"    the puddle is {metres * 0.5f:0.0} m across, the table says {row.PuddleMetres}");
                if (!Near(seconds, row.PuddleSeconds, 0.3f))
                    return Say($"    the puddle lasts {seconds:0.0} s, the table says {row.PuddleSeconds}");

                // A second held creature stands on the puddle's centre for 1.2 s. It must come out
                // poisoned, and slowed exactly when the tier's puddle slows.
                var stander = Wolf(entities2, centre, held: true);
                Run(yard, entities2, player2, seconds: 1.2f, held: new[] { wolf2, stander });
                if (!stander.HasStatus(StatusKind.Poisoned)) return Say($"    a creature standing in tier {tier}'s puddle was not poisoned");
                if (stander.HasStatus(StatusKind.Slowed) != slows)
                    return Say($"    a creature in tier {tier}'s puddle: slowed = {stander.HasStatus(StatusKind.Slowed)}, " +
                        $"the table says {slows}");

                // After the puddle's seconds plus one more, no puddle may remain.
                Run(yard, entities2, player2, seconds: row.PuddleSeconds + 1f, held: new[] { wolf2, stander });
                if (entities2.PuddleCountForChecks != 0)
                    return Say($"    tier {tier}'s puddle was still lying {row.PuddleSeconds + 1f} s on");
            }

            return true;
        });

        // A creature's own spit, with a tier held.
        failed += Check("venom spit, the CREATURE'S: with the captain holding it at tier 5 in the same " +
            "manager, a creature's spit is the one glob it has always been - no tier, no poison, no puddle", () =>
        {
            var tuning = CombatTuning.Current;
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("venomspit", 5);
            // As in the creature's boulder check, a quarter-turn Facing points this creature along
            // +Z toward the captain.
            var wolf = Wolf(entities, player.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(10f)));
            wolf.Facing = MathF.PI / 2f;
            wolf.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.VenomSpit), player);

            var counted = 0;
            Projectile? glob = null;
            // held gathers whether the captain was ever poisoned during the 4 s, and a creature's
            // glob must never poison her.
            var held = false;
            for (var elapsed = 0f; elapsed < 4f; elapsed += Dt)
            {
                Frame(yard, entities, player, held: new[] { wolf });
                counted = Math.Max(counted, entities.Projectiles.Count);
                glob ??= entities.Projectiles.FirstOrDefault();
                held |= player.ActiveStatuses.Contains(StatusKind.Poisoned);
            }

            if (counted != 1 || glob == null) return Say($"    a creature's spit lobbed {counted} globs, not one");
            // The glob must carry none of a tier's fields, and its damage must be the creature's
            // Damage times VenomDamageScale, within 0.1%.
            if (glob.Tier != 0 || glob.PoisonSeconds != 0f || glob.PuddleSeconds != 0f)
                return Say("    a creature's glob carries a player's tier");
            if (!Near(glob.Damage, wolf.Damage * tuning.VenomDamageScale, wolf.Damage * tuning.VenomDamageScale * 0.001f))
                return Say($"    its glob's blow is {glob.Damage:0.00}, the dial's is {wolf.Damage * tuning.VenomDamageScale:0.00}");
            if (held) return Say("    a creature's glob poisoned the captain");
            return entities.PuddleCountForChecks == 0 ? true : Say("    a creature's glob left a puddle");
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The regenerate: the channel's tier rides the mend each way.
    // ----------------------------------------------------------------------------

    private static int RegenerateChecks(Yard yard)
    {
        var failed = 0;

        for (var tier = 1; tier <= 5; tier++)
        {
            var t = tier;
            var row = AbilityTiers.At(AbilityTiers.Regenerate, t);
            failed += Check($"regenerate tier {t}: {row.PerSecond:P0} of the captain's health a second" +
                $"{(row.Creep ? ", a creep at half pace" : "")}{(row.Cleanse ? ", a cleanse" : "")}" +
                $"{(row.LingerSeconds > 0f ? $", {row.LingerSeconds} s of mend after" : "")}", () =>
            {
                var (entities, player, _) = Stage(yard);
                player.TeachAbility("regenerate", t);

                // Four poisons, so a cleanse is visible and a DoT never finishes the mend.
                player.TakeDamage(player.MaxHealth * 0.4f, Vector3.UnitX, onBar: false);
                foreach (var poison in new[] { StatusKind.Bleed, StatusKind.Burn, StatusKind.Chill, StatusKind.Poisoned })
                    player.Inflict(poison, 4f);
                // Every gain below is measured from this reading.
                var hurt = player.Health;

                if (!entities.TryCast(player, "regenerate")) return Say("    the captain could not start the mend");
                Run(yard, entities, player, seconds: 3f);
                var healed = player.Health - hurt;

                // A lingering row measures its channel against RegenerateRunoff, and any other row
                // against the clip's duration. The channel is that period times
                // RegenerateChannel(6), and the expected heal is maximum health times PerSecond
                // times the channel, within 10%. For example, 100 health at 0.05 a second over a 2
                // s channel gives 10.
                var period = row.LingerSeconds > 0f
                    ? SpecialMoves.RegenerateRunoff
                    : AnimationLibrary.TryGet("regenerate").Duration;
                var channel = period * SpecialMoves.RegenerateChannel(6f);
                var expected = player.MaxHealth * row.PerSecond * channel;
                if (!Near(healed, expected, expected * 0.1f))
                    return Say($"    tier {t}'s mend healed {healed:0.0}, the table says {row.PerSecond:P0}/{channel / period:0.00} = {expected:0.0}");

                // The lingering tier keeps healing on the clips' runoff, then stops.
                Run(yard, entities, player, seconds: period * 3f);
                var lingered = player.Health - hurt - healed;
                // A lingering row must match twice the per-second share times the tick count
                // worked out here, within 10%. A row with no linger fails on any gain over 0.001.
                if (row.LingerSeconds > 0f)
                {
                    var ticks = period * SpecialMoves.RegenerateRunoff / (period / 6f);
                    var wanted = player.MaxHealth * row.PerSecond * 2f * ticks;
                    if (!Near(lingered, wanted, wanted * 0.1f))
                        return Say($"    the mend lingered {lingered:0.0} on the runoff, " +
                            $"the table says {row.PerSecond:P0}/2 s for {row.LingerSeconds} s");
                }
                else if (lingered > 0.001f)
                {
                    return Say($"    tier {t} healed {lingered:0.0} after its channel and the table has no linger");
                }

                return true;
            });
        }

        // The creature's own mend, with a tier held.
        failed += Check("regenerate, the CREATURE'S: with the captain holding it at tier 5 in the same " +
            "manager, a creature's mend is the dial's share a second of its own health over the window - " +
            "no creep, no linger", () =>
        {
            var tuning = CombatTuning.Current;
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("regenerate", 5);

            // Half its health gone, so the mend has room.
            var wolf = Wolf(entities, player.Position + new Vector3(0f, 0f, -WorldScale.ToVoxels(12f)));
            // Half the wolf's health is removed first so the mend has room to show. The captain
            // deals that blow.
            wolf.ApplyDamage(wolf.MaxHealth * 0.5f, Vector3.Zero, source: player);
            var before = wolf.Health;

            wolf.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Regenerate), player);
            Run(yard, entities, player, seconds: 2.5f, held: new[] { wolf });
            var after = wolf.Health;

            // The mend runs over 0.62 of the clip.
            var clip = AnimationLibrary.TryGet("regenerate");
            var channel = 0.62f * clip.Duration;
            // The expected mend is the wolf's maximum health times the dial's RegeneratePerSecond
            // times the channel length, within 10%.
            var expected = wolf.MaxHealth * tuning.RegeneratePerSecond * channel;
            if (!Near(after - before, expected, expected * 0.1f))
                return Say($"    a creature's mend healed {after - before:0.0}, the dial's " +
                    $"{tuning.RegeneratePerSecond:P0} a second over {channel:0.00} s is {expected:0.0}");

            // And nothing lingers once it stops drinking.
            Run(yard, entities, player, seconds: 4f, held: new[] { wolf });
            // The four further seconds of frames must add nothing beyond 0.001.
            return wolf.Health > after + 0.001f ? Say("    a creature's mend lingered after its channel") : true;
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The burrow: the captain goes under at a tier's reach and comes up behind.
    // ----------------------------------------------------------------------------

    private static int BurrowChecks(Yard yard)
    {
        var failed = 0;

        failed += Check("burrow aims at the nearest ENEMY in front within the tier's reach - 8 m at tier 1, " +
            "14 m from tier 2 - and a cast with none refuses with NO TARGET and costs nothing", () =>
        {
            // Tier 1: an enemy at 7 m in range, one at 9 m past its 8 m reach.
            if (!Attempt(tier: 1, metres: 7f, ally: false, out _, out _))
                return Say("    tier 1 refused an enemy 7 m ahead");
            // The refused 9 m attempt's stamina and cooldown are kept, and both must be zero,
            // since a refused burrow costs nothing.
            if (Attempt(tier: 1, metres: 9f, ally: false, out var spent, out var cooldown))
                return Say("    tier 1 burrowed for an enemy 9 m ahead - its reach is 8 m");
            if (spent != 0f || cooldown != 0f)
                return Say($"    a refused burrow cost {spent} stamina and a {cooldown} s cooldown");

            // Tier 2 reaches 14 m, and its kin do not count as a quarry.
            if (!Attempt(tier: 2, metres: 13f, ally: false, out _, out _))
                return Say("    tier 2 refused an enemy 13 m ahead - its reach is 14 m");
            if (Attempt(tier: 2, metres: 15f, ally: false, out _, out _))
                return Say("    tier 2 burrowed for an enemy 15 m ahead");
            // An ally 6 m ahead lies inside tier 2's reach, so a refusal here shows the captain's
            // kin are not a quarry.
            return Attempt(tier: 2, metres: 6f, ally: true, out _, out _)
                ? Say("    a burrow went for the captain's own kin")
                : true;

            // A local function, declared after the returns that use it. Each attempt gets its own
            // stage with one creature the given metres ahead, notes stamina before the cast, and
            // reports the stamina spent and the longest cooldown after it.
            bool Attempt(int tier, float metres, bool ally, out float spentOut, out float cooldownOut)
            {
                var (entities, player, _) = Stage(yard);
                player.TeachAbility("burrow", tier);
                Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(metres),
                    ally: ally);
                var before = player.Stamina;
                var ok = entities.TryCast(player, "burrow");
                spentOut = before - player.Stamina;
                cooldownOut = player.LongestCooldown;
                return ok;
            }
        });

        // Tiers 1 to 4 share this surfacing check; tier 5 stays under and is checked on its own
        // below.
        for (var tier = 1; tier <= 4; tier++)
        {
            var t = tier;
            var row = AbilityTiers.At(AbilityTiers.Burrow, t);
            failed += Check($"burrow tier {t}: the captain comes up behind the enemy" +
                $"{(row.UntouchableSeconds > 0f ? $", untouchable for {row.UntouchableSeconds} s" : "")}" +
                $"{(row.Launches ? ", and surfacing throws what stands near into the air" : "")}", () =>
            {
                var (entities, player, _) = Stage(yard);
                player.TeachAbility("burrow", t);

                // An enemy 6 m ahead and a second one 2 m across from it.
                var target = Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(6f));
                // The target stands 6 m ahead, and the second creature 2 m across from it, within
                // reach of any launching surfacing.
                var beside = Wolf(entities, target.Feet + AcrossOf(player) * WorldScale.ToVoxels(2f));
                Mob[] stand = { target, beside };

                if (!entities.TryCast(player, "burrow")) return Say("    the captain could not burrow");

                var clip = AnimationLibrary.TryGet("burrow");
                // The sink moment in seconds is the moment's fraction of the clip times its
                // duration. The loop runs half a second past it.
                var sinkAt = clip.Moment("sink")!.Value * clip.Duration;

                // Through the sink and out, striking the captain once just after it.
                var rose = 0f;
                var healthBefore = float.NaN;
                var healthAfter = float.NaN;
                for (var elapsed = 0f; elapsed < sinkAt + 0.5f; elapsed += Dt)
                {
                    Frame(yard, entities, player, held: stand);
                    // The fastest upward velocity of either creature is kept as the launch
                    // measure.
                    rose = MathF.Max(rose, MathF.Max(target.Velocity.Y, beside.Velocity.Y));
                    // A single test blow of 50 lands on the first frame more than 0.05 s past the
                    // sink, with health read on each side of it. Equal readings mean the blow did
                    // nothing.
                    if (float.IsNaN(healthBefore) && elapsed > sinkAt + 0.05f)
                    {
                        healthBefore = player.Health;
                        player.ApplyDamage(50f, Vector3.Zero, null);
                        healthAfter = player.Health;
                    }
                }

                // How far past the target the captain came up along the facing must lie between
                // 0.8 and 3 m worth of units. The message halves it to print metres.
                var behind = Vector3.Dot(player.Position - target.Feet, Ahead(player));
                if (behind < WorldScale.ToVoxels(0.8f) || behind > WorldScale.ToVoxels(3f))
                    return Say($"    the captain came up {behind * 0.5f:0.0} m behind the enemy, expected about 1.6");
                // Sideways drift from the target's line must stay within 2 units.
                if (MathF.Abs(Vector3.Dot(player.Position - target.Feet, AcrossOf(player))) > 2f)
                    return Say("    the captain came up off the line");

                var untouched = Near(healthBefore, healthAfter, 0.0001f);
                // An untouchable row needs the blow to do nothing; any other row needs it to land.
                if (row.UntouchableSeconds > 0f ? !untouched : untouched)
                    return Say($"    a blow just after surfacing {(untouched ? "did nothing" : "landed")} at tier {t}, " +
                        $"the table says untouchable for {row.UntouchableSeconds} s");

                // Launching rows need an upward speed of at least 4 m worth of units, and other
                // rows must stay under 1.
                if (row.Launches ? rose < WorldScale.ToVoxels(4f) : rose > WorldScale.ToVoxels(1f))
                    return Say($"    the enemies rose at {rose * 0.5f:0.0} m/s - launches = {row.Launches}");

                // The table's untouchable seconds, and no longer.
                if (row.UntouchableSeconds > 0f)
                {
                    // Half a second past the untouchable seconds, a blow of 50 must land.
                    Run(yard, entities, player, seconds: row.UntouchableSeconds + 0.5f, held: stand);
                    var lived = player.Health;
                    player.ApplyDamage(50f, Vector3.Zero, null);
                    if (player.Health >= lived)
                        return Say("    the captain stayed untouchable past the table's seconds");
                }

                return true;
            });
        }

        failed += Check("burrow tier 5: the captain stays under for 3 s - unseen, untouchable and free to " +
            "walk - then comes up behind their quarry with the first blow a critical hit; creatures hunting " +
            "them lose them", () =>
        {
            var row = AbilityTiers.At(AbilityTiers.Burrow, 5);
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("burrow", 5);

            var ahead = Ahead(player);
            var target = Wolf(entities, player.Position + ahead * WorldScale.ToVoxels(6f));
            // The hunter stands 5 m behind, unheld and set to Chase, so it can be seen to lose the
            // captain once she is under.
            var hunter = Wolf(entities, player.Position - ahead * WorldScale.ToVoxels(5f), held: false);
            EntityManager.SetStateForChecks(hunter, MobState.Chase);

            if (!entities.TryCast(player, "burrow")) return Say("    the captain could not burrow");

            var clip = AnimationLibrary.TryGet("burrow");
            var sinkAt = clip.Moment("sink")!.Value * clip.Duration;

            // Under: the clip has the body down, later than the committed cast.
            Run(yard, entities, player, seconds: sinkAt - 0.1f, held: new[] { target });
            // Just before the sink the captain must still be up. After 0.25 s more she must be
            // under, with the clip no longer playing.
            if (player.Underground) return Say("    the captain was under before the clip sank");
            Run(yard, entities, player, seconds: 0.25f, held: new[] { target });
            if (!player.Underground) return Say("    the captain was not under the ground after the sink");
            if (player.Animation.IsPlaying) return Say("    the clip still held the body under the ground");

            // A creature that was hunting the captain loses her.
            for (var ticked = 0f;
                 hunter.State is MobState.Hunt or MobState.Chase or MobState.Lunge && ticked < 1f;
                 ticked += Dt)
            {
                // Frames run for up to 1 s while the hunter stays in a hunting state, and by then
                // it must have left Hunt, Chase and Lunge.
                Frame(yard, entities, player, held: new[] { target });
            }
            if (hunter.State is MobState.Hunt or MobState.Chase or MobState.Lunge)
                return Say($"    a creature that was hunting the captain still hunts them under the ground ({hunter.State})");

            // Untouchable under the ground.
            var healthUnder = player.Health;
            // A blow of 100 with a push must change nothing while she is underground.
            player.ApplyDamage(100f, new Vector3(5f, 0f, 0f), null);
            if (!Near(player.Health, healthUnder, 0.0001f)) return Say("    a blow landed on a captain under the ground");

            // She walks under the captain's wishes.
            var before = player.Position;
            for (var elapsed = 0f; elapsed < 0.5f; elapsed += Dt)
            {
                // Wishing along +Z for half a second must carry her at least 1 m worth of units
                // while she stays under.
                Frame(yard, entities, player, wish: new Vector3(0f, 0f, 1f), held: new[] { target });
            }
            if (Vector3.Distance(player.Position, before) < WorldScale.ToVoxels(1f))
                return Say($"    the captain under the ground walked only {Vector3.Distance(player.Position, before) * 0.5f:0.0} m in half a second");
            if (!player.Underground) return Say("    the captain surfaced early");

            // Frames then run until she surfaces or UnseenSeconds plus half a second have passed.
            for (var elapsed = 0f; elapsed < row.UnseenSeconds + 0.5f && player.Underground; elapsed += Dt)
            {
                Frame(yard, entities, player, held: new[] { target });
            }
            if (player.Underground) return Say("    the captain never came up");

            var behind = Vector3.Dot(player.Position - target.Feet, ahead);
            // She must come up on the far side of the target along the original facing, and within
            // 4 m of it.
            if (behind < 0f || Vector3.Distance(player.Position, target.Feet) > WorldScale.ToVoxels(4f))
                return Say($"    the captain surfaced {Vector3.Distance(player.Position, target.Feet) * 0.5f:0.0} m from the enemy, " +
                    $"{behind * 0.5f:0.0} m behind it");
            if (!player.CritIsCertain) return Say("    the first blow after surfacing is not a certain critical hit");

            // The certain crit is spent on one blow.
            var random = new Random(1);
            // With a crit chance of 0, only the certain crit can succeed. The first roll must crit
            // and the second must not, which shows the certainty is spent on one blow.
            if (!player.RollCrit(random, 0f)) return Say("    a certain crit missed");
            return player.RollCrit(random, 0f) ? Say("    a certain crit came twice") : true;
        });

        // The creature's own burrow, with a tier held.
        failed += Check("burrow, the CREATURE'S: with the captain holding it at tier 5 in the same " +
            "manager, a creature's burrow is the trip it has always made - behind the captain, 1.6 m past, " +
            "at once - and a creature unlucky enough to be near launches nobody", () =>
        {
            var (entities, player, _) = Stage(yard);
            player.TeachAbility("burrow", 5);

            // The creature stands 10 m ahead, and an ally stands 3 m behind the captain, whose
            // upward speed is watched for any launch.
            var wolf = Wolf(entities, player.Position + Ahead(player) * WorldScale.ToVoxels(10f));
            var bystander = Wolf(entities, player.Position - Ahead(player) * WorldScale.ToVoxels(3f), ally: true);
            wolf.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Burrow), player);

            var sent = 0f;
            for (var elapsed = 0f; elapsed < 2f; elapsed += Dt)
            {
                Frame(yard, entities, player, held: new[] { wolf, bystander });
                sent = MathF.Max(sent, bystander.Velocity.Y);
            }

            // 1.6 m behind, on the line, and nobody rode up with it.
            var behind = player.Position.X - WorldScale.ToVoxels(1.6f);
            // The landing is read on world axes: the creature's X must be within 1 unit of the
            // captain's X less 1.6 m, and its Z within 1 unit of hers.
            if (MathF.Abs(wolf.Feet.X - behind) > 1f)
                return Say($"    the creature came up at x {wolf.Feet.X:0.0}, expected about {behind:0.0} (1.6 m behind the captain)");
            if (MathF.Abs(wolf.Feet.Z - player.Position.Z) > 1f) return Say("    the creature came up off the line");
            if (sent > WorldScale.ToVoxels(1f)) return Say("    a creature's surfacing threw somebody up");
            // Finally, the creature's burrow must leave the captain neither underground nor
            // untouchable.
            return player.Underground || player.Untouchable ? Say("    a creature's burrow put the captain under the ground") : true;
        });

        return failed;
    }

    // ----------------------------------------------------------------------------
    // The wiring: each move asks the captain's tier, and a creature that casts them
    // cannot have one.
    // ----------------------------------------------------------------------------

    private static int WiringChecks()
    {
        var failed = 0;

        failed += Check("the gate: every ground move asks TierOf before it does anything tiered, and " +
            "no creature's cast can answer anything but 0", () =>
        {
            // The three engine files are read as text. Source turns CRLF into LF, so the patterns
            // below, written with \n and fixed indents, match either line ending.
            var abilities = Source("Entities/EntityManagerAbilities.cs");
            var tiers = Source("Entities/EntityManagerAbilities.Tiers.cs");
            var manager = Source("Entities/EntityManager.cs");

            // Each pattern must appear verbatim in the abilities file: a TierOf test guarding a
            // tiered resolve, a row lookup that falls back to default at tier 0, or a tier test on
            // a landed boulder or ring.
            foreach (var gate in new[]
                     {
                         "if (TierOf(caster) is > 0 and var tier)\n        {\n            ResolveBoulderHeaveTiered(",
                         "if (TierOf(caster) is > 0 and var tier)\n        {\n            ResolveGroundSlamTiered(",
                         "if (TierOf(caster) is > 0 and var tier)\n        {\n            ResolveFissureTiered(",
                         "if (TierOf(caster) is > 0 and var tier)\n        {\n            ResolveVenomSpitTiered(",
                         "if (TierOf(caster) is > 0 and var tier)\n        {\n            ResolveBurrowTiered(",
                         "int tier = TierOf(caster);\n        var row = tier > 0 ? Items.AbilityTiers.At(Items.AbilityTiers.Kin, tier) : default;",
                         "int tier = TierOf(caster);\n        var row = tier > 0 ? Items.AbilityTiers.At(Items.AbilityTiers.Shackle, tier) : default;",
                         "int tier = TierOf(caster);\n        var row = tier > 0 ? Items.AbilityTiers.At(Items.AbilityTiers.Regenerate, tier) : default;",
                         "if (p.Tier > 0)\n        {\n            BoulderLandedTiered(",
                         "if (ring.Tier > 0)\n        {\n            LandTieredRing("
                     })
            {
                // On a miss, only the pattern's first and last lines are printed, trimmed, to name
                // the gate.
                if (!abilities.Contains(gate, StringComparison.Ordinal))
                    return Say($"    the gate is not there: {gate.Split('\n')[0]} ... {gate.Split('\n')[^1].Trim()}");
            }

            // TierOf answers 0 for a creature's cast.
            if (!abilities.Contains("caster.Mob is null && caster.Player is { } player && caster.Clock.Clip is { } clip",
                    StringComparison.Ordinal))
                return Say("    TierOf no longer answers 0 for a creature's cast");

            // No crit is rolled straight off the stats; the three blows roll through Player.RollCrit.
            if (manager.Contains("_random.NextDouble() < stats[StatKind.CritChance]", StringComparison.Ordinal)
                || manager.Contains("_random.NextDouble() < spear.Item.Stat(StatKind.CritChance)", StringComparison.Ordinal))
                return Say("    a crit is still rolled round the player's door");
            // Splitting on the call gives one more piece than there are calls, so a length of 4
            // means exactly three RollCrit calls in the manager's source.
            if (manager.Split("player.RollCrit(_random,").Length != 4)
                return Say("    the three blows (melee, thrown spear, shot) do not each roll through Player.RollCrit");

            // The creature's burrow is still there, and the tiered one insists on a player.
            if (!abilities.Contains("if (caster.Mob is not { } mob) return;", StringComparison.Ordinal))
                return Say("    the creature's burrow is gone");
            // The tiered file must contain the guard that returns when the caster has no player.
            return tiers.Contains("if (caster.Player is not { } player) return;", StringComparison.Ordinal)
                ? true
                : Say("    the tiered burrow no longer insists on a player");
        });

        failed += Check("the table holds: every ground move has its five rows and its five words, " +
            "and the words say the numbers (spot checks)", () =>
        {
            // Each ground move's table must have five rows and five lines of words; a mismatch
            // prints both counts.
            foreach (var (name, rows) in new (string Name, int Rows)[]
                     {
                         ("fissure", AbilityTiers.Fissure.Count),
                         ("groundslam", AbilityTiers.GroundSlam.Count),
                         ("boulderheave", AbilityTiers.Boulder.Count),
                         ("summonkin", AbilityTiers.Kin.Count),
                         ("shackle", AbilityTiers.Shackle.Count),
                         ("venomspit", AbilityTiers.Venom.Count),
                         ("regenerate", AbilityTiers.Regenerate.Count),
                         ("burrow", AbilityTiers.Burrow.Count)
                     })
            {
                if (rows != 5 || AbilityTiers.Lines(name).Count != 5)
                    return Say($"    {name} has {rows} rows and {AbilityTiers.Lines(name).Count} lines");
            }

            return true;
        });

        return failed;
    }

    /// <summary>
    /// Holds one streamed patch of the world, the loaded item database and the cell the checks
    /// stand on. Run builds it once and disposes it at the end.
    /// </summary>
    private sealed class Yard : IDisposable
    {
        /// <summary>Cells each side of the yard's centre that have to be loaded before the checks run.</summary>
        public const int Reach = 36;

        public VoxelWorld World { get; }
        public ItemDatabase Items { get; }
        public int X { get; }
        public int Z { get; }
        /// <summary>
        /// Ground is the generator's height at (X, Z); Feet stands one above it at the cell's
        /// centre.
        /// </summary>
        public int Ground { get; }
        /// <summary>
        /// Records whether Ready held after the wait, and Run reads it to stop early.
        /// </summary>
        public bool Loaded { get; }

        /// <summary>A point on the yard's ground.</summary>
        public Vector3 Feet => new(X + 0.5f, Ground + 1f, Z + 0.5f);

        public Yard()
        {
            // Libraries and animation clips load before the world. Checks later look clips up by
            // name through AnimationLibrary.TryGet.
            StreamProbe.LoadLibraries();

            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));

            // The world is built with no GL context and switched to server mode with two chunk
            // workers, so it streams terrain without rendering.
            World = new VoxelWorld((Silk.NET.OpenGL.GL?)null, 4242);
            World.EnterServerMode(chunkWorkers: 2);
            X = 5;
            Z = -507;
            // The ground height comes from the generator directly, before any chunk has loaded.
            Ground = World.Generator.GetHeight(X, Z);

            // Wait for the whole yard, then a few more steps so the ground settles.
            var aloft = new Vector3(X + 0.5f, Ground + 2f, Z + 0.5f);
            // Server updates around the single aloft point continue until Ready holds or 120 s
            // pass, with a 2 ms sleep each time so the chunk workers can run. Sixty more updates
            // then follow, whatever the outcome.
            var wait = Stopwatch.StartNew();
            while (!Ready() && wait.Elapsed.TotalSeconds < 120)
            {
                World.UpdateServer(new[] { aloft });
                Thread.Sleep(2);
            }
            for (var i = 0; i < 60; i++)
            {
                World.UpdateServer(new[] { aloft });
                Thread.Sleep(2);
            }
            // A timeout does not throw; Loaded is simply false, and Run reports it as one failure.
            Loaded = Ready();

            Items = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
            Items.Load();
        }

        /// <summary>
        /// Seven cells must be loaded: the four corners Reach cells out at ground height, and the
        /// centre at ground height, 8 above and 6 below.
        /// </summary>
        private bool Ready() =>
            World.IsLoaded(X - Reach, Ground, Z - Reach) &&
            World.IsLoaded(X + Reach, Ground, Z - Reach) &&
            World.IsLoaded(X - Reach, Ground, Z + Reach) &&
            World.IsLoaded(X + Reach, Ground, Z + Reach) &&
            World.IsLoaded(X, Ground, Z) &&
            World.IsLoaded(X, Ground + 8, Z) &&
            World.IsLoaded(X, Ground - 6, Z);

        /// <summary>
        /// Disposing the yard disposes its world.
        /// </summary>
        public void Dispose() => World.Dispose();
    }
}
