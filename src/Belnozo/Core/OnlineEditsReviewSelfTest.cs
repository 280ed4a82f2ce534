using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks from a review of online edits, proved against the server's own world.
///
/// The first: an edit that lands while its chunk is being made — after its overrides were stamped,
/// before it was published — is not lost, and a column told again leaves the world's record of what
/// stood there as it was.
///
/// The second: a fallen log chopped at home is gone for good, while online it grows back where it
/// lay when its wait is up — not over something built there since, and not into a body standing in
/// its square. A rock still comes back as the rock it was.
///
/// The third: where the game is online, neither the weather's funnel nor the abilities tear the ground.
/// </summary>
public static partial class OnlineEditsReviewSelfTest
{
    // Where the probe's log lies.
    private const int LogX = 3720, LogZ = 7840;

    /// <summary>
    /// The result is the number of failed checks across all three groups, so zero means every check
    /// passed.
    /// </summary>
    public static int Run()
        => 0 + WorldChecks() + TimberChecks() + ScarChecks();

    /// <summary>
    /// Returns false so a check can be written as `cond || Say(...)`: the message prints only when
    /// the condition fails, and the result stays false.
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Returns 1 on a failure and 0 on a pass, so the sums in Run and the group methods count
    /// failures. A check that throws counts as failed and prints only the first line of its stack
    /// trace.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            Console.WriteLine(ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Walks up from the build output to the folder that holds Belnozo.slnx and falls back to
    /// the current directory if none is found. CRLF becomes LF so that text matches work whatever
    /// line endings the checkout has.
    /// </summary>
    private static string Source(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        string root = dir?.FullName ?? ".";
        return File.ReadAllText(Path.Combine(root, "src", "Belnozo", relative)).Replace("\r\n", "\n");
    }

    // ----- the first: an edit that lands while its chunk is being made --------------------------------

    private static int WorldChecks()
    {
        StreamProbe.LoadLibraries();

        int failures = 0;

        using var world = new VoxelWorld(null!, seed: 4242);
        world.EnterServerMode();
        int x = 5, z = -507;
        // The probe block sits 20 above the surface, so it starts as air. The anchor stands just
        // above the ground in the same column, and it drives the server to build this chunk.
        int y = world.Generator.GetHeight(x, z) + 20;
        // Chunks are 32 blocks on a side and FloorDiv rounds toward negative infinity: z = -507
        // gives chunk -16, not the -15 that truncating division would give.
        var chunk = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
        var anchor = new Vector3(x, y - 20, z) + new Vector3(0.5f, 2f, 0.5f);

        bool hit = false;
        // This fires once, only for the probe's chunk, and puts the edit into the window between
        // the overrides being stamped and the chunk being published.
        world.BeforePublish = pos =>
        {
            if (pos != chunk || hit) return;
            hit = true;
            world.SetBlock(x, y, z, BlockType.Stone);
        };

        var clock = Stopwatch.StartNew();
        // Updates until the block's chunk loads, giving up after 120 seconds so a stalled build
        // fails rather than hangs.
        while (!world.IsLoaded(x, y, z) && clock.Elapsed.TotalSeconds < 120)
        {
            world.UpdateServer(anchor);
            Thread.Sleep(2);
        }
        bool loaded = world.IsLoaded(x, y, z);
        // Forty more updates let the chunk be stamped again after it is published. The check reads
        // the ground only after this.
        for (int i = 0; i < 40; i++)
        {
            world.UpdateServer(anchor);
            Thread.Sleep(2);
        }

        failures += Check("an edit that lands while its chunk is being made - after its overrides were stamped, before it was published - is not lost: the chunk is stamped again once it is made", () =>
        {
            // If the window was never reached, the test fails instead of passing without having
            // proved anything.
            if (!loaded || !hit)
                return Say($"    the chunk was not made ({loaded}) or the window was not reached ({hit})");
            // The chunk holds the stone the edit put there, and the store records the same stone.
            if (world.GetBlock(x, y, z) != BlockType.Stone || world.OverrideAt(x, y, z) != BlockType.Stone)
                return Say($"    the chunk holds {world.GetBlock(x, y, z)} and the store {world.OverrideAt(x, y, z)}: " +
                           "the edit was written into the store and not into the ground");
            return true;
        });

        failures += Check("a column told again changes nothing in a world that holds it: the edit is not written a second time, and the world still remembers what stood there before it", () =>
        {
            // A second edit at the same place: the world remembers the air that stood there. A column
            // told again keeps that record, and an edit back to air leaves air in the chunk and the store.
            int y2 = y + 1;
            world.SetBlock(x, y2, z, BlockType.Stone);
            // The first edit at y2 must leave air as the replaced block. The later column must
            // keep that record rather than overwrite it with stone.
            if (!world.Overrides.TryGetReplaced(x, y2, z, out var over) || over != BlockType.Air)
                return Say($"    the world's record of what stood there is {over}, not air");

            var column = new EditBatch { IsColumn = true, Cx = chunk.X, Cz = chunk.Z };
            column.Edits = new List<BlockEdit> { new(x, y2, z, BlockType.Stone) };
            OnlineEdits.Apply(world, null, column);
            bool second = world.Overrides.TryGetReplaced(x, y2, z, out var held) && held == BlockType.Air;

            var edit = new EditBatch { Edits = new List<BlockEdit> { new(x, y2, z, BlockType.Air) } };
            OnlineEdits.Apply(world, null, edit);
            bool back = (world.GetBlock(x, y2, z) == BlockType.Air) && (world.OverrideAt(x, y2, z) == BlockType.Air);
            // && binds tighter than ||, so Say runs only when either part is false.
            return second && back || Say($"    the record became {held}; a different block was written: {back}");
        });

        return failures;
    }

    // ----- the second: a log chopped in a game that is online grows back where it lay ----------------

    private static int TimberChecks()
    {
        var probe = new LogProbe();
        int failures = 0;
        // Four blocks, two of them mossy, so the checks can see that each block comes back as its
        // own kind. The Range(0, 4) loops below assume this length.
        probe.logBlocks = new[] { BlockType.LogFallen, BlockType.LogFallenMossy, BlockType.LogFallenMossy, BlockType.LogFallen };

        failures += Check("at home a fallen log is gone for good, as it ever was: no wait is kept for it, and a long time later the ground is still bare", probe.AtHomeStaysGone);
        failures += Check("online a fallen log grows back where it lay when its hour is up - every block as the block it was, the moss where the moss was - and not over something built there since", probe.OnlineGrowsBack);
        failures += Check("a node that comes due where a body stands does not come back into it: it waits, is asked again, and returns the moment the place is free - the blocks round it are back on time", probe.WaitsForBody);

        failures += Check("a rock still comes back as the rock it was (the keeper's restore reads the spent form of the block it names, and for ore that is the spent seam)", () =>
        {
            var ground = new Ground();
            // A seam of three iron blocks: gathering one must spend all three.
            for (int i = 0; i < 3; i++) ground.SetBlock(LogX + i, 64, 7843, BlockType.OreIron);
            var keeper = new ResourceKeeper(ground) { TimberRegrowSeconds = 3600f };
            keeper.GatherAt(new Player { Position = new Vector3(3718, 64, 7843) }, (LogX, 64, 7843));
            bool spent = Enumerable.Range(0, 3).All(i => ground.GetBlock(LogX + i, 64, 7843) == BlockType.OreSpent);
            // A million seconds is far past any wait, so everything due has come back.
            keeper.Update(1_000_000f);

            return spent && Enumerable.Range(0, 3).All(i => ground.GetBlock(LogX + i, 64, 7843) == BlockType.OreIron)
                && !keeper.Worked.Any()
                || Say("    the seam did not come back as it was");
        });

        return failures;
    }

    // ----- the third: no ground is torn where the game is online ---------------------------------------

    private static int ScarChecks()
        => 0 + Check("a funnel tears no ground where the keeper is told not to (a game that is online: the server's world has none torn); the funnel itself is as it ever was - and where it may, it does tear", () =>
        {
            int online = ozm(false, out bool onlineFunnel);
            int home = ozm(true, out bool homeFunnel);
            // Online the funnel must still form but tear nothing. At home it must tear at least
            // one cell, so a funnel that never tears cannot pass.
            return online == 0 && onlineFunnel && home > 0 && homeFunnel
                || Say($"    online: {online} cells torn (funnel {onlineFunnel}); at home: {home} (funnel {homeFunnel})");
        })
        + Check("the game turns both off when it is online: its weather's funnel and its entity manager's tears (the abilities' boulders and slams) - pinned in the source, as the world is begun", () =>
        {
            // This pins the exact source text, so renaming the fields or changing the spacing of
            // these assignments fails the check even if the behaviour is kept.
            string game = Source("Core/Game.cs");
            return game.Contains("_weather.TearsTheGround = !Online;", StringComparison.Ordinal)
                && game.Contains("_entities.TearsTheGround = !Online;", StringComparison.Ordinal)
                || Say("    Game.StartWorld does not set TearsTheGround from Online");
        });

    /// <summary>A summoned funnel walked over the flat floor for twenty seconds, the keeper told
    /// whether it may tear the ground: the cells it tore, and whether the funnel stood.</summary>
    private static int ozm(bool tears, out bool funnel)
    {
        var ground = new Flat(64);
        var keeper = new WeatherKeeper(ground, new Random(4242), WeatherTerrain.Level(Biome.Plains, 64)) { TearsTheGround = tears };
        var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
        keeper.Summon(WeatherKind.Tornado, player.Position, Vector3.UnitX);
        funnel = false;
        for (int tick = 0; tick < 200; tick++)
        {
            keeper.Update(0.1f, player, null!, false, player.Position);
            funnel |= keeper.Funnel is not null;
        }
        return ground.Overrides.Count;
    }

    private sealed class Ground : IVoxelEditor
    {
        public readonly Dictionary<(int, int, int), BlockType> Blocks = new();
        /// <summary>
        /// A cell never set reads as the default BlockType.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => Blocks.GetValueOrDefault((wx, wy, wz));
        public bool IsLoaded(int wx, int wy, int wz) => true;
        public void SetBlock(int wx, int wy, int wz, BlockType block) => Blocks[(wx, wy, wz)] = block;
    }

    /// <summary>
    /// A flat floor: basalt at the bottom, stone up to grass at the floor's height, air above. What is
    /// set is held in its cells and remembered as an override.
    /// </summary>
    private sealed class Flat : IWeatherGround
    {
        public Flat(int floorY) => _floorY = floorY;

        private int _floorY;
        private readonly Dictionary<(int, int, int), BlockType> _cells = new();

        public int SetBlocksCalls;
        public readonly Dictionary<(int, int, int), BlockType> Overrides = new();

        public int PendingJobs { get; set; }
        public int MaxPendingJobs { get; set; } = 4;
        /// <summary>
        /// This is true once pending jobs reach the cap, which is 4 unless changed.
        /// </summary>
        public bool Streaming => PendingJobs >= MaxPendingJobs;

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (_cells.TryGetValue((wx, wy, wz), out var b)) return b;
            // y 0 is basalt and the floor's own height is grass, with stone between. A floor at
            // height 0 is basalt only, and negative heights are air.
            if (wy >= 0 && wy <= _floorY) return wy == 0 ? BlockType.Basalt : wy == _floorY ? BlockType.GrassPlains : BlockType.Stone;
            return BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;

        public void SetBlocks(IEnumerable<(int, int, int, BlockType)> blocks)
        {
            SetBlocksCalls++;
            // Takes a snapshot first, so a lazy sequence that reads this ground is not enumerated
            // while its cells change.
            foreach (var (x, y, z, block) in blocks.ToList())
            {
                Overrides[(x, y, z)] = block;
                _cells[(x, y, z)] = block;
            }
        }

        public BlockType? OverrideAt(int wx, int wy, int wz)
            => Overrides.TryGetValue((wx, wy, wz), out var b) ? b : null;

        /// <summary>
        /// Drops only the record. The cell keeps whatever was set.
        /// </summary>
        public void ForgetOverride(int wx, int wy, int wz) => Overrides.Remove((wx, wy, wz));

        // Nothing stands anywhere.
        public bool FeatureAt(int wx, int wz) => false;
    }

    /// <summary>
    /// A fallen log laid along x from the log's spot, one block for each entry of its blocks.
    /// </summary>
    private sealed class LogProbe
    {
        public BlockType[] logBlocks = null!;

        private Ground MakeGround()
        {
            var ground = new Ground();
            for (int i = 0; i < logBlocks.Length; i++) ground.SetBlock(LogX + i, 64, LogZ, logBlocks[i]);
            return ground;
        }

        // At home the chop keeps no wait: nobody is told, nothing is worked, and long after the
        // blocks are still air.
        public bool AtHomeStaysGone()
        {
            var ground = MakeGround();
            var keeper = new ResourceKeeper(ground);
            var told = new List<(SavedResource Spot, bool Worked)>();
            keeper.Spot += (spot, worked) => told.Add((spot, worked));

            // The chop lands on the second block of the log, yet all four must go. At home no Spot
            // event may fire.
            var chopped = keeper.GatherAt(new Player { Position = new Vector3(3718, 64, 7840) }, (3721, 64, LogZ));
            keeper.Update(1_000_000f);

            return chopped.HasValue && told.Count == 0 && !keeper.Worked.Any()
                && Enumerable.Range(0, 4).All(i => ground.GetBlock(LogX + i, 64, LogZ) == BlockType.Air)
                || Say($"    {told.Count} waits kept; first block {ground.GetBlock(LogX, 64, LogZ)}");
        }

        // Online, the same chop keeps a wait of a full hour, and when the hour is up every block is the
        // block it was, bar the one built over.
        public bool OnlineGrowsBack()
        {
            var ground = MakeGround();
            var keeper = new ResourceKeeper(ground) { TimberRegrowSeconds = 3600 };
            var told = new List<(SavedResource Spot, bool Worked)>();
            keeper.Spot += (spot, worked) => told.Add((spot, worked));
            var player = new Player { Position = new Vector3(3718, 64, 7840) };

            var chopped = keeper.GatherAt(player, (3722, 64, LogZ));
            // Chopping one block takes the whole log for one wood, with a wait for each block.
            // Remaining is allowed one second under 3600 for float rounding.
            if (!chopped.HasValue || player.MaterialCount(ForgeMaterial.Wood) != 1
                || told.Count(t => t.Worked) != logBlocks.Length
                || Enumerable.Range(0, 4).Any(i => ground.GetBlock(LogX + i, 64, LogZ) != BlockType.Air ||
                    !told.Any(t => t.Worked && t.Spot.X == LogX + i && t.Spot.Block == logBlocks[i].ToString() && t.Spot.Remaining >= 3600 - 1)))
                return Say($"    the log was not taken whole with a wait for each block: {told.Count} told");
            // Only the last block is built over. It must be left standing while the other three
            // grow back.
            ground.SetBlock(LogX + 3, 64, LogZ, BlockType.Stone);   // built over before it grew back

            // Halfway through the wait nothing may have grown back.
            keeper.Update(1800f);
            if (Enumerable.Range(0, 4).Any(i => ground.GetBlock(LogX + i, 64, LogZ) !=
                (i == 3 ? BlockType.Stone : BlockType.Air)))
                return Say("    it grew back before its hour was up");
            // 1800 + 1801 = 3601 seconds, just past the hour.
            keeper.Update(1801f);

            bool back = Enumerable.Range(0, 3).All(i => ground.GetBlock(LogX + i, 64, LogZ) == logBlocks[i]);
            bool kept = ground.GetBlock(LogX + 3, 64, LogZ) == BlockType.Stone;
            return back && kept && !keeper.Worked.Any() && told.Count(t => !t.Worked) == logBlocks.Length
                || Say($"    back {back}, built-over kept {kept}, {keeper.Worked.Count()} still worked, {told.Count(t => !t.Worked)} told back");
        }

        // A wait that comes out while a body stands in its square does not put the block into the body:
        // the blocks round it come back on time, and this one comes back once the square is free.
        public bool WaitsForBody()
        {
            var ground = MakeGround();

            bool body = true;                                  // the body stands where the log is
            // Only the second block's square is occupied, and only while body is true.
            var keeper = new ResourceKeeper(ground) { TimberRegrowSeconds = 10f, Occupied = (x, _, _) => body && x == LogX + 1 };
            keeper.GatherAt(new Player { Position = new Vector3(3718, 64, 7840) }, (LogX, 64, LogZ));

            // 11 seconds passes the 10-second wait. The other three blocks come back and one
            // worked spot stays pending.
            keeper.Update(11f);                               // the wait is out; the occupied square is refused
            bool siblings = new[] { 0, 2, 3 }.All(i => ground.GetBlock(LogX + i, 64, LogZ) == logBlocks[i]);
            bool refused = ground.GetBlock(LogX + 1, 64, LogZ) == BlockType.Air && keeper.Worked.Count() == 1;

            // Still blocked after 30 more seconds: the wait holds rather than expiring or placing
            // the block.
            keeper.Update(30f);                               // the body is still there later
            bool held = ground.GetBlock(LogX + 1, 64, LogZ) == BlockType.Air && keeper.Worked.Count() == 1;

            body = false;                                     // the body has gone by the next frame
            // Once the square is free, the block must be back within 2.5 seconds, so the retry
            // cannot lag far behind.
            keeper.Update(2.5f);
            bool back = ground.GetBlock(LogX + 1, 64, LogZ) == logBlocks[1] && !keeper.Worked.Any();

            return siblings && refused && held && back
                || Say($"    round {siblings}, held {refused}, still held {held}, back {back}");
        }
    }
}
