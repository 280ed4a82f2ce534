using System.Diagnostics;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The Warden's ground slam read where it is shown, told once for every place that shows it: the
/// shared world is never written by a fight, the rise follows the fast-up / stand / slow-down law, a
/// shown ring is spikes standing for the seconds a game's do and one told ring is shown once, and what a
/// server tells is what every player near it sees - while a game and a scene's own story still tear the
/// ground down and put it back.
/// </summary>
public static class OnlineSlamSelfTest
{
    private const float Frame = 1f / 60f;

    /// <summary>
    /// Each group returns its failure count, so the sum is the number of failed checks and zero
    /// means all passed.
    /// </summary>
    public static int Run() => LawChecks() + SlamChecks() + WiringChecks();

    /// <summary>
    /// Always returns false so a failing condition can be written as "ok || Say(details)": the
    /// details print only when the check fails.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>Where the program's own sources live: the folder under the solution found above the running build.</summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;

        // Falls back to the working directory when no solution file is found above the build; the
        // source checks then read from there.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    private static string Source(string relative) =>
        File.ReadAllText(Path.Combine(SourceRoot(), relative)).Replace("\r\n", "\n");

    /// <summary>
    /// The rise, stand and fall, checked as the law alone: a drawn spike climbs fast and sinks slow, is
    /// whole in between, and starts and ends as nothing.
    /// </summary>
    private static int LawChecks()
    {
        var failures = 0;

        failures += Check("a drawn spike rises out of the ground fast, stands, and sinks back: nought " +
            "before and after, whole between, never past either, and the two moves share a life too " +
            "short for both", () =>
        {
            var before = SpikeLaw.Raised(0f, 1.6f);
            var beyond = SpikeLaw.Raised(1.6f, 1.6f);
            var past = SpikeLaw.Raised(-1f, 1.6f);
            var after = SpikeLaw.Raised(2.6f, 1.6f);
            var whole = SpikeLaw.Raised(0.8f, 1.6f);

            var rising = true;
            var previous = 0f;
            // Samples the first tenth of a second: the rise must be under way from the first
            // frame, never falling and never past whole.
            for (var t = Frame; t < 0.1f; t += Frame)
            {
                var rose = SpikeLaw.Raised(t, 1.6f);
                rising &= rose >= previous && rose > 0f && rose <= 1f;
                previous = rose;
            }

            var falling = true;
            previous = 1f;
            for (var t = 1.35f; t < 1.6f; t += Frame)
            {
                var sank = SpikeLaw.Raised(t, 1.6f);
                // A little slack absorbs float rounding between neighbouring frames on the way
                // down.
                falling &= sank <= previous + 1e-5f && sank >= 0f;
                previous = sank;
            }

            var bounded = true;
            // An odd step of 0.013 across -0.5 to 2.5 seconds lands between the neat values the
            // other checks use.
            for (var t = -0.5f; t < 2.5f; t += 0.013f)
            {
                var rose = SpikeLaw.Raised(t, 1.6f);
                bounded &= rose >= 0f && rose <= 1f;
            }

            // A shorter life than the whole move rises no higher than it had the time for.
            var brief = SpikeLaw.Raised(0.1f, 0.2f);
            // A life of 0.2 seconds sampled at 0.1 must be part raised: above nought but short of
            // whole.
            var brief_ = brief > 0f && brief < 1f;

            return (before == 0f && beyond == 0f && past == 0f && after == 0f && MathF.Abs(whole - 1f) < 1e-5f
                && rising && falling && bounded && brief_) || Say(
                $"    start {before}, end {beyond}, before {past}, after {after}, mid {whole}, " +
                $"rising {rising}, falling {falling}, bounded {bounded}, brief {brief}");
        });

        return failures;
    }

    /// <summary>The cues a manager tells, as they arrive - what a server sends and so what one player showed another.</summary>
    private static List<Cue> Listen(EntityManager entities)
    {
        var told = new List<Cue>();
        entities.Cued += (cue, _, _) => told.Add(cue);
        return told;
    }

    private static int SlamChecks()
    {
        var failures = 0;

        Rig rig;
        // Building the world may throw; that is reported as one failed check and the slam checks
        // are skipped.
        try { rig = new Rig(); }
        catch (Exception ex) { return Check("a small real world could be made for the slam checks", () => Say($"    {ex.GetType().Name}: {ex.Message}")); }

        using (rig)
        {
            // Without the ground streamed in, every cell read would be meaningless, so one failure
            // is counted and the rest are skipped.
            if (!rig.Loaded)
                return Check("the ground round the slam streamed in", () =>
                    Say($"    {rig.World.LoadedChunks} chunks loaded, {rig.World.PendingJobs} still pending"));

            // ----------------------------------------------------------------- THE SHARED WORLD. An
            // unauthorised fight must not write a block at all, and every block the ground standing is
            // SHOWN - a Spikes cue told at the caster's feet, per ring, and, were one read standing in a
            // shared world, spikes the client makes for the seconds the spec's do.
            failures += Check("a slam in the SHARED world writes no block and is shown: not one write " +
                "reaches the world's sink, no cell differs at any frame and no override is made - and a " +
                "Spikes cue is told for each of the four rings, the rings wider and later, at the caster's " +
                "feet, for the seconds a game's spikes stand", () =>
            {
                var was = rig.Region();
                var overrides = rig.Overrides();
                var writes = 0;
                // Counts every block write the world makes; it is cleared in finally so a failed
                // check cannot leave the counter hooked for the next one.
                rig.World.OnBlockSet = (_, _, _, _) => writes++;

                try
                {
                    var entities = rig.Manager(tears: false, party: true);
                    var told = Listen(entities);
                    var wolf = rig.StartSlam(entities);
                    var players = new List<Player> { rig.Player };

                    var most = 0;
                    var drawn = 0;
                    var settled = true;
                    for (var t = 0f; t < 4.6f; t += Frame)
                    {
                        entities.UpdateMany(Frame, players);
                        // Counting differences costs a full region pass, so it runs only every
                        // fourth frame; the final check below still catches any difference left at
                        // the end.
                        if ((int)(t / Frame) % 4 == 0) most = Math.Max(most, rig.Differences(was));
                        drawn = Math.Max(drawn, entities.SpikeGhosts.Count);

                        foreach (var ghost in entities.SpikeGhosts)
                        {
                            var solid = Blocks.IsSolid(rig.World.GetBlock(ghost.X, ghost.Y, ghost.Z));
                            // A ghost must float over solid ground one or two cells below it, in a
                            // cell that is not solid itself, and carry a real block type, or it is
                            // not standing on the ground it shows.
                            var covered = Blocks.IsSolid(rig.World.GetBlock(ghost.X, ghost.Y - ghost.Lift, ghost.Z))
                                          && ghost.Lift is >= 1 and <= 2;
                            settled &= !solid && covered && ghost.Block != BlockType.Air;
                        }
                    }

                    var rings = told.Where(c => c.Kind == CueKind.Spikes).ToList();
                    var stands = CombatTuning.Current.GroundSlamSpikeSeconds;
                    // Exactly four rings, each radius larger than the last and all positive.
                    var wider = rings.Count == 4 && rings.Zip(rings.Skip(1)).All(p => p.Item2.A > p.Item1.A)
                                 && rings.All(c => c.A > 0f);
                    var atFeet = rings.Count == 4 && rings.All(c => Vector3.Distance(c.At, wolf.Feet) < 0.5f);
                    // Each cue must carry the tuned stand time in B to within a thousandth of a
                    // second and a positive C.
                    var told_ = rings.Count == 4 && rings.All(c => MathF.Abs(c.B - stands) < 1e-3f && c.C > 0f);
                    var cleared = entities.SpikeGhosts.Count == 0;

                    Console.WriteLine($"    shared world: {writes} writes, {most} cells torn, " +
                                      $"{rig.Overrides() - overrides} overrides made; {rings.Count} Spikes " +
                                      $"cues (radii {string.Join("/", rings.Select(c => c.A.ToString("F1")))} " +
                                      $"voxels, {stands}s); up to {drawn} spikes drawn");

                    return (writes == 0 && most == 0 && rig.Differences(was) == 0
                            && rig.Overrides() == overrides && rings.Count == 4 && wider && atFeet && told_
                            && drawn > 0 && settled && cleared) || Say(
                        $"    writes {writes}, cells torn {most}, overrides {rig.Overrides()} (was {overrides}), " +
                        $"{rings.Count} Spikes cues (wider {wider}, at the feet {atFeet}, {stands}s {told_}), " +
                        $"most ghosts {drawn} (on bare air over solid ground {settled}), none left after {cleared}");
                }
                finally { rig.World.OnBlockSet = null; }
            });

            // ---------------------------------------- WHAT THE SERVER TELLS IS WHAT THE OTHERS SEE: the
            // cue a server sends, read off the wire into a CLIENT (which makes DRAWS - it never computes a
            // surface) stands the very cells the server's own picture stood, from the client's own ground.
            failures += Check("... and what a server tells is what every player near it sees: each " +
                "Spikes cue read off the wire into a CLIENT's manager stands the very cells the server's " +
                "own picture stood, from the client's own ground, and writes nothing there either", () =>
            {
                var was = rig.Region();
                var writes = 0;
                rig.World.OnBlockSet = (_, _, _, _) => writes++;

                try
                {
                    var server = rig.Manager(tears: false, party: true);
                    var told = Listen(server);
                    rig.StartSlam(server);
                    var players = new List<Player> { rig.Player };

                    var served = new HashSet<(int, int, int, BlockType)>();
                    for (var t = 0f; t < 5f; t += Frame)
                    {
                        server.UpdateMany(Frame, players);
                        foreach (var ghost in server.SpikeGhosts)
                            served.Add((ghost.X, ghost.Y, ghost.Z, ghost.Block));
                    }

                    var client = rig.Manager(tears: false, puppets: true);
                    // Every Spikes cue goes through a real write and read before the client sees
                    // it, so the client stands cells from what survives the wire rather than from
                    // the server's objects.
                    foreach (var cue in told.Where(c => c.Kind == CueKind.Spikes)) client.ShowCue(OnTheWire(cue), rig.Player);
                    var drawn = client.SpikeGhosts.Select(g => (g.X, g.Y, g.Z, g.Block)).ToHashSet();

                    // The client must have been TOLD enough to stand them, then run out, alone, on its
                    // own clock - and stand the same cells.
                    var same = served.Count > 0 && drawn.SetEquals(served);
                    // Two seconds on the client's own clock, with no further word from the server,
                    // must be enough for every ghost to run out; one left standing fails the
                    // check.
                    for (var t = 0f; t < 2f; t += Frame) client.Update(Frame, rig.Player);

                    return (same && client.SpikeGhosts.Count == 0 && writes == 0 && rig.Differences(was) == 0)
                        || Say($"    the server stood {served.Count} cells and the client {drawn.Count} (same {same}), " +
                               $"{client.SpikeGhosts.Count} left after two seconds, {writes} writes, {rig.Differences(was)} cells differ");
                }
                finally { rig.World.OnBlockSet = null; }
            });

            // ----------------------------------- ONE RING SHOWN ONCE. The caster's own game DOES dig and
            // DRAW a slam's rings (that is the move's feel), and the server's word of the same slam
            // reaches players in the world too - so a ring told twice must be stood ONCE, not stacked.
            failures += Check("... and a ring told twice is stood once: the caster's own game runs the " +
                "move for the feel of it and the server's word of the same slam reaches it too - a " +
                "spike already standing is kept, its time made good, not stacked", () =>
            {
                var entities = rig.Manager(tears: false, party: true);
                var told = Listen(entities);
                rig.StartSlam(entities);
                var players = new List<Player> { rig.Player };

                // Run until the first ring has fired and stands - and stop there, before the move has
                // dug the ground out beneath the wolf: the cue must be read where a player was.
                for (var t = 0f; t < 4f && told.Count(c => c.Kind == CueKind.Spikes) < 1; t += Frame)
                    entities.UpdateMany(Frame, players);
                // First throws if no Spikes cue was told in four seconds, and Check reports that
                // throw as a failure.
                var cue = told.First(c => c.Kind == CueKind.Spikes);

                var client = rig.Manager(tears: false, puppets: true);
                client.ShowCue(cue, rig.Player);
                var once = client.SpikeGhosts.Count;

                // Ten frames in between, then the same ring told again: more standing cells would be two
                // showings of one ring, stacked.
                for (var t = 0; t < 10; t++) client.Update(Frame, rig.Player);
                client.ShowCue(cue, rig.Player);
                var ghosts = client.SpikeGhosts.Select(g => (g.X, g.Y, g.Z)).ToList();

                // Same count and no duplicate cells together mean the second telling was merged in
                // place; a larger count would be the ring stacked.
                return (once > 0 && client.SpikeGhosts.Count == once && ghosts.Distinct().Count() == ghosts.Count
                        && client.SpikeGhosts.All(g => g.Life > g.Age))
                    || Say($"    {once} cells stood, then {client.SpikeGhosts.Count} after the second telling " +
                           $"({ghosts.Distinct().Count()} distinct)");
            });

            // ------------------------ THE PICTURE AT HOME IS THE PICTURE ACROSS THE NETWORK. The spikes
            // a game's slam digs and puts back are the same cells the shared world's move draws as
            // ghosts: the pictures agree where both are seen, and neither can show what the other does not.
            failures += Check("... and it is the SAME picture as at home: the cells a game's slam digs " +
                "up and the cells the shared world draws are the very same cells of the very same blocks, " +
                "ring for ring", () =>
            {
                var was = rig.Region();

                // At home: every cell that differs from the ground before, read while a scar is open.
                var atHome = new HashSet<(int, int, int, BlockType)>();
                var game = rig.Manager(tears: true);
                rig.StartSlam(game);
                var heals = 0;
                for (var t = 0f; t < 4.6f; t += Frame)
                {
                    game.Update(Frame, rig.Player);
                    // Sampling every other frame while a scar is open keeps the diff pass cheap; a
                    // cell that only differs for one frame between samples could be missed.
                    if (heals++ % 2 == 0 && game.OpenScars > 0)
                        DiffInto(atHome, was);
                }
                // The home run must leave the region as it was before the shared-world run starts,
                // or that run would begin on torn ground.
                var restored = rig.Differences(was) == 0;

                // Across the network: the drawn cells are the spikes' own picture of every ring at once.
                var drawn = new HashSet<(int, int, int, BlockType)>();
                var online = rig.Manager(tears: false, party: true);
                rig.StartSlam(online);
                var players = new List<Player> { rig.Player };
                for (var t = 0f; t < 4.6f; t += Frame)
                {
                    online.UpdateMany(Frame, players);
                    foreach (var ghost in online.SpikeGhosts)
                        drawn.Add((ghost.X, ghost.Y, ghost.Z, ghost.Block));
                }

                Console.WriteLine($"    a game digs {atHome.Count} cells, the shared world draws {drawn.Count}");

                // The dug set must be non-empty, so two empty sets cannot pass as the same
                // picture.
                return (restored && atHome.Count > 0 && drawn.SetEquals(atHome)) || Say(
                    $"    at home {atHome.Count} cells (ground back as it was {restored}), drawn {drawn.Count}, " +
                    $"in both {atHome.Intersect(drawn).Count()}");

                // Walks the region in the same y, z, x order as Rig.Region, so the running index
                // lines up with the snapshot; any other order would compare the wrong cells.
                void DiffInto(HashSet<(int, int, int, BlockType)> into, BlockType[] before)
                {
                    var at = 0;
                    // Six below to eight above ground, 15 layers in all, the same bounds as
                    // Region, Differences and Overrides.
                    for (var y = rig.Ground - 6; y <= rig.Ground + 8; y++)
                        for (var z = rig.Z - Rig.Reach; z <= rig.Z + Rig.Reach; z++)
                            for (var x = rig.X - Rig.Reach; x <= rig.X + Rig.Reach; x++, at++)
                            {
                                var block = rig.World.GetBlock(x, y, z);
                                if (block != before[at]) into.Add((x, y, z, block));
                            }
                }
            });

            // ----------------------------------------------------------- SINGLE-PLAYER: a game still
            // tears the ground and heals it, and draws and tells nothing in its place.
            failures += Check("single-player is as it was: a slam digs real spikes up out of the floor " +
                "(cells differ while they stand), the scar takes every one back on its clock, nothing is " +
                "drawn in their place and no cue is told", () =>
            {
                var was = rig.Region();
                var entities = rig.Manager(tears: true);
                var told = Listen(entities);
                rig.StartSlam(entities);

                var mostChanged = 0;
                var mostScars = 0;
                var drawn = 0;
                for (var t = 0f; t < 4.6f; t += Frame)
                {
                    entities.Update(Frame, rig.Player);
                    if ((int)(t / Frame) % 4 == 0) mostChanged = Math.Max(mostChanged, rig.Differences(was));
                    mostScars = Math.Max(mostScars, entities.OpenScars);
                    drawn += entities.SpikeGhosts.Count;
                }

                var restored = rig.Differences(was) == 0 && entities.OpenScars == 0;
                Console.WriteLine($"    at home: up to {mostChanged} cells torn at once by {mostScars} open scars, healed {restored}, {drawn} drawn");

                // At least three scars open at once means at least three rings dug together;
                // told.Count > 0 proves cues were told at all, so "no Spikes cue" is not passing
                // by silence.
                return (mostChanged > 0 && mostScars >= 3 && restored && drawn == 0
                        && told.All(c => c.Kind != CueKind.Spikes) && told.Count > 0) || Say(
                    $"    most cells torn at once {mostChanged}, most scars open {mostScars}, healed {restored}, " +
                    $"ghosts seen {drawn}, Spikes cues {told.Count(c => c.Kind == CueKind.Spikes)} of {told.Count} cues");
            });

            // ----------------- A SCENE'S GROUND: a scripted slam runs INSIDE a story's scene online. The
            // game tears the ground for the scene (`BeginSceneEdits` sets `TearsTheGround = true` once the
            // journal is hooked), so the slam's spikes are dug real in the level presented - and the
            // scene's own store, hooked once at its start, puts every cell back when it ends.
            failures += Check("a slam in a story's SCENE online throws its spikes as at home and they are all put back " +
                "as the scene ends: the manager that tears nothing in the shared world tears again for the " +
                "scene (what Game.BeginSceneEdits does), the journal notes every cell, the scene's end heals " +
                "what stands and leaves the ground as it was - and nothing is drawn or told as a cue", () =>
            {
                var was = rig.Region();
                var entities = rig.Manager(tears: false);
                var told = Listen(entities);

                var edits = new SceneEdits(
                    rig.World.IsLoaded,
                    rig.World.GetBlock,
                    blocks => rig.World.SetBlocks(blocks));
                edits.Begin();
                rig.World.OnBlockSet = edits.Note;
                entities.TearsTheGround = true;
                try
                {
                    rig.StartSlam(entities);
                    int mostTorn = 0, mostScars = 0, ghosts = 0;
                    var rang = false;
                    // Runs until a ring has been owed and then every owed ring has fired, at most
                    // four seconds, so the last ring's spikes are standing when the loop ends.
                    for (var t = 0f; t < 4f && (!rang || entities.RingsOwed != 0); t += Frame)
                    {
                        entities.Update(Frame, rig.Player);
                        rang |= entities.RingsOwed > 0;
                        ghosts += entities.SpikeGhosts.Count;
                        if ((int)(t / Frame) % 2 == 0) mostTorn = Math.Max(mostTorn, rig.Differences(was));
                    }

                    // The last ring's spikes are standing now: the level holds them, and the journal holds
                    // more than them (every ring and every heal went by it).
                    var tornBefore = rig.Differences(was);
                    var scarsBefore = entities.OpenScars;
                    var noted = edits.Count;

                    // The scene's end: the ground is not torn in a scene, every open scar is mended BEFORE
                    // the journal is unhooked (a heal written once the sink is gone is a block nowhere),
                    // and EVERY cell is put back - so the place is as it was found, with nothing of the
                    // slam standing in it.
                    entities.TearsTheGround = false;
                    entities.HealScars();
                    rig.World.OnBlockSet = null;
                    var put = edits.End();

                    // Noting must be false after End, or the journal would keep catching writes
                    // after the scene.
                    var at_home = rig.Differences(was) == 0 && entities.OpenScars == 0 && !edits.Noting;
                    Console.WriteLine($"    in a scene: up to {mostTorn} cells torn at once, {tornBefore} standing " +
                                      $"at the last ring ({scarsBefore} scars open), {noted} noted by the journal, " +
                                      $"{put} put back by it after the heal, ground as it was {at_home}");

                    return (rang && mostTorn > 0 && tornBefore > 0 && scarsBefore > 0 && noted >= tornBefore
                            && at_home && ghosts == 0 && told.All(c => c.Kind != CueKind.Spikes))
                        || Say($"    rings fired {rang}, most cells torn {mostTorn}, standing at the last ring " +
                               $"{tornBefore} (scars open {scarsBefore}, journal noted {noted}), put back by " +
                               $"the journal {put}, ground as it was {at_home}, ghosts {ghosts}, Spikes cues " +
                               $"{told.Count(c => c.Kind == CueKind.Spikes)}");
                }
                finally { rig.World.OnBlockSet = null; }
            });

            failures += Check("... even if the scars were left open the scene's journal alone puts every cell back (a " +
                "spike's own heal, coming late in a world that is the server's, finds nothing to change)", () =>
            {
                var was = rig.Region();
                var entities = rig.Manager(tears: false);
                var edits = new SceneEdits(
                    rig.World.IsLoaded,
                    rig.World.GetBlock,
                    blocks => rig.World.SetBlocks(blocks));
                edits.Begin();
                rig.World.OnBlockSet = edits.Note;
                entities.TearsTheGround = true;
                try
                {
                    rig.StartSlam(entities);
                    var rang = false;
                    for (var t = 0f; t < 4f && (!rang || entities.RingsOwed != 0); t += Frame)
                    {
                        entities.Update(Frame, rig.Player);
                        rang |= entities.RingsOwed > 0;
                    }

                    var torn = rig.Differences(was);
                    var scars = entities.OpenScars;
                    // Here the scars are deliberately left open while the journal is unhooked and
                    // read out, so End alone must restore the ground.
                    entities.TearsTheGround = false;
                    rig.World.OnBlockSet = null;
                    var put = edits.End();
                    var atOnce = rig.Differences(was) == 0;

                    // Now let the spikes finish their heals as they would in a scene that ran them on their
                    // own (nothing tears now): nothing moves.
                    for (var t = 0; t < 400; t++) entities.TickScars(Frame);
                    var heldBack = rig.Differences(was) == 0 && entities.OpenScars == 0;

                    return (torn > 0 && scars > 0 && put > 0 && atOnce && heldBack) || Say(
                        $"    standing {torn} with {scars} scars open, the journal put back {put}, ground as it was {atOnce}, " +
                        $"and after the late heal {heldBack}");
                }
                finally { rig.World.OnBlockSet = null; }
            });
        }

        return failures;
    }

    /// <summary>
    /// A throwing test counts as a failure; its message and the top line of its stack are printed
    /// before the verdict.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        var passed = false;
        try { passed = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            Console.WriteLine(ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
        }

        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    /// <summary>
    /// A small real world that can be queried: a generator warmed under a tight deadline until a patch of
    /// ground round a known column has streamed in, so the slam can be checked against real cells.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        public VoxelWorld World { get; }
        public Items.ItemDatabase Items { get; }
        public Player Player { get; }
        public int X { get; }
        public int Z { get; }

        public int Ground { get; }
        public bool Loaded { get; }

        public const int Reach = 24;

        /// <summary>Where the caster stands: on top of a known column.</summary>
        public Vector3 Feet => new(X + 0.5f, Ground + 1f, Z + 0.5f);

        public Rig()
        {
            StreamProbe.LoadLibraries();

            // A fixed seed gives the same ground every run, so cell counts are comparable between
            // runs.
            World = new VoxelWorld(null!, seed: 4242);
            World.EnterServerMode(renderDistance: 2);

            // A home tucked in the unwarped interior, like the probe's own: the column is known before
            // anything loads, and so is the column every reader would ask about.
            X = 5;
            Z = -507;
            Ground = World.Generator.GetHeight(X, Z);

            var viewer = new Vector3(X + 0.5f, Ground + 2f, Z + 0.5f);

            var watch = Stopwatch.StartNew();
            // Streams until every probed cell is loaded or two minutes pass; the sleep hands the
            // loader threads time to work.
            while (!Ready() && watch.Elapsed.TotalSeconds < 120.0)
            {
                World.UpdateServer(viewer);
                Thread.Sleep(2);
            }

            // Sixty more updates after Ready let chunks that finished late settle before the
            // region is read.
            for (var i = 0; i < 60; i++)
            {
                World.UpdateServer(viewer);
                Thread.Sleep(2);
            }

            Loaded = Ready();

            Items = new Items.ItemDatabase(Path.Combine(Paths.ContentRoot, "items"));
            Items.Load();

            // The player stands 90 voxels off along x, outside the region being compared, with
            // health enough to survive the fight.
            Player = new Player { Position = Feet + new Vector3(90f, 0f, 0f) };
            Player.Heal(10_000f);
        }

        /// <summary>
        /// The four corners at ground level, the centre, and the top and bottom layers of the
        /// compared region must all be loaded.
        /// </summary>
        private bool Ready() =>
            World.IsLoaded(X - Reach, Ground, Z - Reach)
            && World.IsLoaded(X + Reach, Ground, Z - Reach)
            && World.IsLoaded(X - Reach, Ground, Z + Reach)
            && World.IsLoaded(X + Reach, Ground, Z + Reach)
            && World.IsLoaded(X, Ground, Z)
            && World.IsLoaded(X, Ground + 8, Z)
            && World.IsLoaded(X, Ground - 6, Z);

        /// <summary>
        /// A manager over this world that starts nothing of its own: the slam is set off by hand, as
        /// every other kind of check here does, so the wild roster cannot answer for it.
        /// </summary>
        public EntityManager Manager(bool tears, bool party = false, bool puppets = false) => new(World, Items, seed: 31)
        {
            SuppressWildSpawns = true,
            TearsTheGround = tears,
            AssignNetIds = party,
            PuppetsOnly = puppets,
        };

        /// <summary>
        /// A scripted wolf stood at the caster's feet with the ground slam begun: the real clip, so the
        /// tells and the rings are exactly what a cast runs.
        /// </summary>
        public Mob StartSlam(EntityManager entities)
        {
            // The library is loaded on every call, so each check starts its slam from the same
            // clip.
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
            var slam = AnimationLibrary.TryGet("groundslam")
                       ?? throw new InvalidOperationException("the library holds no ground slam");
            // Scripted with a fixed Random so only the clip drives the wolf, and every run casts
            // the same slam.
            var wolf = new Mob(MobKind.Wolf, Feet, 1, new Random(5)) { Scripted = true };
            entities.AddMobForChecks(wolf);
            wolf.Animation.Start(slam, Player);
            return wolf;
        }

        /// <summary>Every cell round the caster, for comparing what the ground held before and after.</summary>
        public BlockType[] Region()
        {
            // Capacity is the region's size: 49 by 49 columns by 15 layers, 36015 cells.
            var cells = new List<BlockType>((2 * Reach + 1) * (2 * Reach + 1) * 15);
            for (var y = Ground - 6; y <= Ground + 8; y++)
                for (var z = Z - Reach; z <= Z + Reach; z++)
                    for (var x = X - Reach; x <= X + Reach; x++)
                        cells.Add(World.GetBlock(x, y, z));

            return cells.ToArray();
        }

        /// <summary>How many cells differ from <paramref name="was"/> right now.</summary>
        public int Differences(BlockType[] was)
        {
            var differing = 0;
            var at = 0;
            for (var y = Ground - 6; y <= Ground + 8; y++)
                for (var z = Z - Reach; z <= Z + Reach; z++)
                    for (var x = X - Reach; x <= X + Reach; x++)
                        if (World.GetBlock(x, y, z) != was[at++]) differing++;

            return differing;
        }

        public int Overrides()
        {
            var n = 0;
            for (var y = Ground - 6; y <= Ground + 8; y++)
                for (var z = Z - Reach; z <= Z + Reach; z++)
                    for (var x = X - Reach; x <= X + Reach; x++)
                        if (World.OverrideAt(x, y, z).HasValue) n++;

            return n;
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>What a cue LOOKS like the instant it leaves one endpoint for another, on a reader: the same
    /// fields, so a value that would not survive one cannot pass by being handed over raw.</summary>
    private static Cue OnTheWire(Cue cue)
    {
        var wire = new NetDataWriter();
        // One cue from the start: only the cue's own fields are compared, so a value the wire
        // format cannot carry shows up as a mismatch on the client.
        CueMessages.Write(wire, [cue], 0, 1);
        var reader = new NetDataReader(wire);
        // The writer puts one leading byte before the cue list; it is consumed here so the reader
        // starts where CueMessages.Read expects, and without it every field would be read one byte
        // off.
        reader.GetByte();
        return CueMessages.Read(reader).Single();
    }

    /// <summary>
    /// The two "one rule" wirings, checked in the source where a runtime check cannot reach: the game's
    /// scene turns the ground's tearing on once its journal is hooking it and off before it is read out,
    /// and the slam's rings draw what is allowed and no other way - a game's ring is spikes in the floor,
    /// the shared world's is told.
    /// </summary>
    private static int WiringChecks()
    {
        var failures = 0;

        // THE SCENE'S GROUND RULE, in order. A scene is a story's own place: the journal put in BeginSceneEdits,
        // the ground torn for its run, and EndSceneEdits puts the shared world's rule back, mends what stands,
        // unhooks the journal and puts every cell back, in that order.
        failures += Check("the game's scene turns the tearing on and off with its journal, and nothing " +
            "else writes the client's world: BeginSceneEdits tears again once the journal is hooked, " +
            "EndSceneEdits puts the shared world's rule back and heals what stands BEFORE the journal is " +
            "unhooked and read out - and the scene's journal is the only hook the client's world has (a " +
            "client sends requests, never edits)", () =>
        {
            var source = Source("Core/GameOnlineStory.cs");

            var begin = source.IndexOf("private void BeginSceneEdits()", StringComparison.Ordinal);
            var beginHooks = source.IndexOf("_world.OnBlockSet = _sceneEdits.Note;", begin, StringComparison.Ordinal);
            var beginTears = source.IndexOf("_entities.TearsTheGround = true;", begin, StringComparison.Ordinal);
            // Each step is searched from BeginSceneEdits onward, and tearing must come after the
            // hook, so no ground torn in a scene escapes the journal.
            if (begin < 0 || beginHooks < 0 || beginTears < beginHooks)
                return Say("    BeginSceneEdits does not turn the tearing on after hooking the journal");

            var end = source.IndexOf("private void EndSceneEdits()", StringComparison.Ordinal);
            var endRestores = source.IndexOf("_entities.TearsTheGround = !Online;", end, StringComparison.Ordinal);
            var endHeals = source.IndexOf("_entities.HealScars();", end, StringComparison.Ordinal);
            var endUnhooks = source.IndexOf("_world.OnBlockSet = null;", end, StringComparison.Ordinal);
            var endPutsBack = source.IndexOf("edits.End()", end, StringComparison.Ordinal);
            // The order is checked by position: restore the rule, heal, unhook, then read out; a
            // missing step has index -1 and fails the comparison.
            if (end < 0 || endRestores < 0 || endHeals < endRestores || endUnhooks < endHeals || endPutsBack < endUnhooks)
                return Say("    EndSceneEdits does not end the tearing, heal what stands, unhook the journal and put the cells back - in that order");

            // The scene's journal is the only hook that world has, and a client never writes a block: the
            // sink is set exactly twice, both in GameOnlineStory.cs (the hooking and the unhooking), so no
            // other file can hook the client's world behind the journal's back.
            var hooked = new List<string>();
            foreach (var file in Directory.EnumerateFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories))
            {
                // Build output under obj and the self-test files themselves are skipped, so only
                // real program sources are counted.
                if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                    || Path.GetFileName(file).Contains("SelfTest", StringComparison.Ordinal)) continue;
                foreach (System.Text.RegularExpressions.Match hook in
                         System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"\bOnBlockSet\s*=(?![=>])"))
                    hooked.Add(Path.GetFileName(file));
            }

            // Exactly two assignments, both in GameOnlineStory.cs: the hook and the unhook.
            return (hooked.Count == 2 && hooked.All(h => h == "GameOnlineStory.cs"))
                   || Say("    the client's world has hooks in: " + string.Join(", ", hooked));
        });

        // THE RINGS' RULE: a ring is dug where the manager tears the ground and shown where it does not,
        // and Scar asks the rule before it writes anything.
        failures += Check("the slam's rings choose by the manager's rule and no other: where it tears (a " +
            "game, a scene) the spikes are dug by Scar exactly as they ever were, where it does not (the " +
            "shared world) they are shown by a Spikes cue - and Scar itself still writes nothing where the " +
            "rule is off", () =>
        {
            var abilities = Source("Entities/EntityManagerAbilities.cs");
            var manager = Source("Entities/EntityManager.cs");

            var fire = abilities.IndexOf("private void FireRing(PendingRing ring, Player player)", StringComparison.Ordinal);
            var digs = abilities.IndexOf("if (TearsTheGround) Scar(MoveTerrain.RingSpikes(_world.GetBlock, ring.Centre, ring.Radius, spacing), stands);", fire, StringComparison.Ordinal);
            var shows = abilities.IndexOf("else FxSpikes(ring.Centre, ring.Radius, spacing, stands);", fire, StringComparison.Ordinal);
            // The else must follow the dig within 200 characters, so the two branches are the same
            // if/else.
            if (fire < 0 || digs < 0 || shows < digs || shows - digs > 200)
                return Say("    FireRing does not dig where the ground tears and show where it does not");

            var scar = manager.IndexOf("internal void Scar(", StringComparison.Ordinal);
            var guard = manager.IndexOf("if (!TearsTheGround) return;", scar, StringComparison.Ordinal);
            var writes = manager.IndexOf("_world.SetBlocks(writes);", scar, StringComparison.Ordinal);
            // The guard must sit between Scar's start and its write, so Scar refuses before it
            // touches the world.
            return (scar >= 0 && guard > scar && guard < writes)
                   || Say("    Scar writes before it asks whether the ground may be torn");
        });

        return failures;
    }
}
