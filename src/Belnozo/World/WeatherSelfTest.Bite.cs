/*
 * Self-checks for the tornado bite and the ledger that heals it. Each method builds a Ground test
 * stand or a real VoxelWorld and drives TornadoBite.Cells, TornadoBite.MayBite, WeatherScars or a
 * WeatherKeeper. On the first mismatch it prints an indented reason and returns false; otherwise
 * it returns true. Within each method the steps run in order: cells are torn into a WeatherScars
 * before an Update of more than the repair time heals them, and world checks first wait for the
 * job queue to drain. As the call in BiteWaitsForAWorkerSlot names them, the Cells arguments after
 * the two predicates are centre x, centre z, top, radius, column budget and depth.
 */
namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    /// <summary>
    /// Surrounds the centre (16,16) with one guarded column per entry in the feature table, then
    /// bites a radius-6 disc there. It fails if any taken cell lies in a guarded column, at or
    /// below y 0, on basalt, or outside the disc. It also fails unless the bite took at least one
    /// grass cell and at least one stone cell, so a bite that took almost nothing cannot pass.
    /// </summary>
    internal static bool BiteSparesFeatures()
    {
        var ground = new Ground(2);
        ground.Put(14, 2, 16, BlockType.Door);        // irreplaceable cells are never taken
        ground.Put(15, 3, 16, BlockType.Clip);
        ground.Put(16, 3, 14, BlockType.Glass);
        ground.Put(16, 3, 15, BlockType.Lantern);     // a world lantern on the ground
        // This cell is written straight into the override store rather than through Put, so its
        // column is guarded only by what the bite knows of overrides.
        ground.Overrides[(17, 2, 16)] = BlockType.Stone; // a cell someone built
        ground.Put(18, 3, 16, BlockType.Water);
        ground.Claimed.Add((16, 17));                 // the planner claims this column
        ground.Unloaded.Add((16, 18));                // no column to cut into

        // Maps each guarded column to the words used in the failure message; a taken cell is
        // looked up here by its (x, z) alone, so any height in a guarded column counts.
        var feature = new System.Collections.Generic.Dictionary<(int x, int z), string>
        {
            [(14, 16)] = "a door",
            [(15, 16)] = "clip",
            [(16, 14)] = "glass",
            [(16, 15)] = "a lantern",
            [(17, 16)] = "an overridden cell",
            [(18, 16)] = "a water column",
            [(16, 17)] = "a claimed column",
            [(16, 18)] = "an unloaded column",
        };

        // The floor predicate treats a cell as floor when it is basalt or sits directly on basalt;
        // the feature predicate defers to the ground's own FeatureAt. The call asks for 500
        // columns at depth 3.
        var bite = TornadoBite.Cells(
            ground,
            (x, y, z) => ground.GetBlock(x, y, z) == BlockType.Basalt
                      || ground.GetBlock(x, y - 1, z) == BlockType.Basalt,
            (x, z) => ground.FeatureAt(x, z),
            16, 16, 2, 6, 500, 3, new System.Random(3));

        bool sawGrass = false, sawStone = false;
        foreach ((int x, int y, int z, BlockType block) in bite)
        {
            if (feature.TryGetValue((x, z), out string? taken))
            {
                System.Console.WriteLine($"    the bite took {block} at ({x},{y},{z}) from the column holding {taken}");
                return false;
            }
            // This check is independent of the floor predicate: it catches a taken cell at or
            // below y 0, and any basalt, even if the predicate had let it through.
            if (y <= 0 || block == BlockType.Basalt)
            {
                System.Console.WriteLine($"    the bite took {block} at ({x},{y},{z}): the world's floor");
                return false;
            }
            int dx = x - 16, dz = z - 16;
            // Squared distances are compared to avoid a square root. For dx 4 and dz 5, 16 + 25 =
            // 41 is more than 36, so the cell is outside the disc.
            if (dx * dx + dz * dz > 6 * 6)
            {
                System.Console.WriteLine($"    the bite took ({x},{y},{z}), outside the 6-voxel disc");
                return false;
            }
            sawGrass |= block == BlockType.GrassPlains;
            sawStone |= block == BlockType.Stone;
        }

        if (!sawGrass || !sawStone)
        {
            // Reports whichever kind is missing; when both are missing, it names grass.
            System.Console.WriteLine($"    the bite took {bite.Count} cells but {(sawGrass ? "no stone" : "no grass")}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Has two halves. In the first, a ledger already holding forty cells is offered those forty
    /// again plus six new ones, and it must take and name only the six. In the second, a live
    /// tornado must take nothing while every worker slot is busy. Once the slots are freed, it must
    /// take ground within a second and throw none of the sand booked around it.
    /// </summary>
    internal static bool LedgerNamesOnlyWhatItTook()
    {
        // The second argument is the ledger's cell budget; 4500 is well above the 46 cells offered
        // here.
        var scars = new WeatherScars(new Ground(63), 4500);
        float repair = Belnozo.Core.WeatherTuning.Current.TornadoRepairSeconds;
        var first = new System.Collections.Generic.List<(int x, int y, int z, BlockType)>();
        for (int x = 0; x < 40; x++)
            first.Add((x, 63, 0, BlockType.Stone));
        // Tear returns how many cells it took. If any of the first forty were refused, the second
        // offer would have more than six new cells and the count below could not be judged.
        if (scars.Tear(first, repair) != first.Count)
        {
            System.Console.WriteLine($"    the ledger took only {scars.Count} of the {first.Count} cells it was seeded with, so the offer below proves nothing");
            return false;
        }

        // The second offer holds all forty again plus six new cells, and only
        // the six are the ledger's to take and name.
        var second = new System.Collections.Generic.List<(int x, int y, int z, BlockType)>(first);
        for (int x = 0; x < 6; x++)
            second.Add((x, 62, 0, BlockType.Dirt));
        var taken = new System.Collections.Generic.List<(int x, int y, int z, BlockType)>();
        // The third argument collects the cells this call took, so its count must equal the
        // returned number.
        int bought = scars.Tear(second, repair, taken);
        if (bought != 6 || taken.Count != bought)
        {
            System.Console.WriteLine($"    of the {second.Count} cells offered the ledger took {bought} and named {taken.Count}; the six new ones were all it could take");
            return false;
        }

        // Everything this call named is one of the six the ledger did not
        // already hold.
        foreach ((int x, int y, int z, BlockType block) in taken)
        {
            // Only the six new dirt cells sit at y 62, so any other height means a cell the ledger
            // already held was named again.
            if (y != 62)
            {
                System.Console.WriteLine($"    the ledger named ({x},{y},{z}) as taken; it was already holding that cell before the offer was made");
                return false;
            }
        }

        // Every worker slot is taken, so the funnel must stand and take nothing.
        var full = new Ground(70) { PendingJobs = 4, MaxPendingJobs = 4 };
        var keeper = new Belnozo.Core.WeatherKeeper(
            full, new System.Random(4242), Belnozo.Core.WeatherTerrain.Level(Biome.Plains, 70));
        var player = new Belnozo.Core.Player
        {
            Position = new System.Numerics.Vector3(0.5f, 71, 0.5f),
        };
        keeper.Summon(WeatherKind.Tornado, player.Position, System.Numerics.Vector3.UnitX);

        // One step of a sixtieth of a second is enough for Summon's funnel to stand.
        keeper.Update(1f / 60f, player, null, false, player.Position);

        // The pattern binds the funnel to held for the ring below. The test fails if there is no
        // funnel or if the ledger took anything.
        if (!(keeper.Funnel is { } held) || keeper.Scars.Count != 0)
        {
            System.Console.WriteLine(
                "    " + (keeper.Funnel is null ? "no funnel stood" : $"the funnel took {keeper.Scars.Count} cells while every worker was busy"));
            return false;
        }

        // Book a ring round the funnel into the ledger and turn that ground to
        // sand, then free the slots: the funnel must take something, and none
        // of it the sand the ledger refused.
        int hx = (int)System.MathF.Floor(held.Ground.X);
        // The funnel's ground position keeps z in its Y component.
        int hz = (int)System.MathF.Floor(held.Ground.Y);
        var own = new System.Collections.Generic.List<(int x, int y, int z, BlockType block)>();
        // A disc of radius 16 at height 70: dx² + dz² ≤ 256 keeps, for example, (12, 10), since
        // 144 + 100 = 244.
        for (int dz = -16; dz <= 16; dz++)
            for (int dx = -16; dx <= 16; dx++)
                if (dx * dx + dz * dz <= 16 * 16)
                    own.Add((hx + dx, 70, hz + dz, BlockType.Stone));
        // Every ring cell must be booked; otherwise an unbooked cell could turn to sand and be
        // thrown legitimately.
        if (keeper.Scars.Tear(own, repair) != own.Count)
        {
            System.Console.WriteLine($"    the ledger holds {keeper.Scars.Count} of the {own.Count} cells the funnel was to be refused");
            return false;
        }
        foreach ((int x, int y, int z, BlockType block) in own)
        {
            // ForgetOverride runs before Put, so no override left by the tear stands over the
            // sand, while the ledger still lists the cell.
            full.ForgetOverride(x, y, z);
            full.Put(x, y, z, BlockType.Sand);
        }
        // Freeing all slots lets MayBite allow the next bite.
        full.PendingJobs = 0;

        int baseline = keeper.Scars.Count;
        // Runs at most sixty ticks, one second of game time, and stops early once the ledger
        // grows.
        for (int tick = 0; tick < 60 && keeper.Scars.Count == baseline; tick++)
            keeper.Update(1f / 60f, player, null, false, player.Position);
        if (keeper.Scars.Count == baseline)
        {
            System.Console.WriteLine("    a second on and the funnel had taken nothing, so nothing was coloured");
            return false;
        }

        // Frame with zero time and false only reads the current debris cubes; it comes after the
        // ledger grew, so some cubes are expected.
        var debris = keeper.Frame(0f, false).Debris;
        if (debris.Count == 0)
        {
            System.Console.WriteLine("    the funnel took ground and threw none of it");
            return false;
        }
        foreach (DebrisCube cube in debris)
        {
            // Sand is what the booked ground round the funnel was made of.
            if (cube.Block == BlockType.Sand)
            {
                System.Console.WriteLine($"    a cube of {cube.Block} is flying round the funnel; every sand cell it was offered was refused by the ledger");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Bites around (31, 31) at top 63. That column is the last one in chunk 0 along both axes, and
    /// a radius-6 disc would reach x and z from 32 to 37 in chunk 1. So every cell must fall in
    /// chunk (0,1,0), which spans x and z from 0 to 31 and y from 32 to 63. The centre column
    /// itself must still be taken.
    /// </summary>
    internal static bool BiteStaysInOneChunk()
    {
        var ground = new Ground(63);
        // This stone at y 64 lies in chunk layer 2, one above the bite's chunk, so taking it would
        // fail the check below.
        ground.Put(30, 64, 30, BlockType.Stone);
        // Both predicates answer false, so neither floor nor features limit this bite; only the
        // chunk can.
        var bite = TornadoBite.Cells(
            ground,
            (x, y, z) => false,
            (x, z) => false,
            31, 31, 63, 6, 500, 2, new System.Random(3));
        if (bite.Count == 0)
        {
            System.Console.WriteLine("    the bite took nothing, so the confinement went untested");
            return false;
        }

        foreach ((int x, int y, int z, BlockType block) in bite)
        {
            // FloorDiv rounds toward negative infinity, so for example x 32 gives chunk 1 and x -1
            // gives chunk -1.
            if (VoxelWorld.FloorDiv(x, 32) != 0 || VoxelWorld.FloorDiv(z, 32) != 0 || VoxelWorld.FloorDiv(y, 32) != 1)
            {
                System.Console.WriteLine($"    the bite took ({x},{y},{z}), in chunk ({VoxelWorld.FloorDiv(x, 32)},{VoxelWorld.FloorDiv(y, 32)},{VoxelWorld.FloorDiv(z, 32)}) rather than (0,1,0)");
                return false;
            }
        }

        // Item1 and Item3 are the cell's x and z.
        if (!System.Linq.Enumerable.Any(bite, cell => cell.Item1 == 31 && cell.Item3 == 31))
        {
            System.Console.WriteLine("    the centre column itself was not taken");
            return false;
        }

        return true;
    }

    /// <summary>
    /// First checks that MayBite allows a bite only while jobs are below the cap, going by the four
    /// table rows. It then checks that the Bite helper writes nothing when the slots are full and
    /// writes once, with several cells, when a slot is free. On a real world, it checks that
    /// Streaming reports true exactly when the job queue reaches its cap, and false once the queue
    /// is idle. It ends with a real bite, which must add one override per torn cell.
    /// </summary>
    internal static bool BiteWaitsForAWorkerSlot()
    {
        // The 40-of-12 row covers a queue already over its cap.
        foreach ((int jobs, int cap, bool allowed) in new[] { (0, 4, true), (3, 4, true), (4, 4, false), (40, 12, false) })
        {
            if (TornadoBite.MayBite(jobs, cap) != allowed)
            {
                System.Console.WriteLine($"    with {jobs} of {cap} jobs in flight the bite was {(allowed ? "refused" : "allowed")}");
                return false;
            }
        }

        var ground = new Ground(63) { MaxPendingJobs = 4 };
        var scars = new WeatherScars(ground, Belnozo.Core.WeatherTuning.Current.TornCellBudget);
        ground.PendingJobs = 4;
        // Zero cells and no SetBlocks call: a refused bite must not even issue an empty write.
        if (Bite(ground, scars, 16, 16, 63, new System.Random(1)) != 0 || ground.SetBlocksCalls != 0)
        {
            System.Console.WriteLine("    the funnel bit while every worker slot was taken");
            return false;
        }

        ground.PendingJobs = 3;
        int tore = Bite(ground, scars, 16, 16, 63, new System.Random(1));
        // With three of four slots busy, the whole bite must go out in exactly one SetBlocks call.
        if (tore == 0 || ground.SetBlocksCalls != 1)
        {
            System.Console.WriteLine($"    with a free slot the bite took {tore} cells in {ground.SetBlocksCalls} writes; one write of several cells was due");
            return false;
        }

        // The world is built with a null GL, seed 4242 and a render radius of 8 chunks.
        var world = new VoxelWorld((Silk.NET.OpenGL.GL)null!, 4242) { RenderRadius = 8 };
        if (world.PendingJobs != 0 || world.Streaming)
        {
            System.Console.WriteLine($"    a fresh world has {world.PendingJobs} jobs in flight and says streaming is {world.Streaming}");
            return false;
        }

        // Yields the centre column and its top height, used as the bite's spot.
        if (!TryFindBiteSpot(world, out int cx, out int cz, out int top))
        {
            System.Console.WriteLine("    no dry, unclaimed chunk centre within forty chunks of the origin");
            return false;
        }

        var spot = new System.Numerics.Vector3(cx + 0.5f, top + 4, cz + 0.5f);
        bool sawCap = false;
        // Up to four Update passes, stopping as soon as the queue is read at its cap.
        for (int pass = 0; pass < 4 && !sawCap; pass++)
        {
            world.Update(spot);
            int queued = world.PendingJobs;
            bool streaming = world.Streaming;
            // Read the count on both sides of the flag, so the flag is only
            // judged where the workers did not move the queue in between.
            int settled = world.PendingJobs;
            // After Update, the queue must hold at least one job and never more than the cap.
            if (queued <= 0 || queued > world.MaxPendingJobs)
            {
                System.Console.WriteLine($"    after Update the world has {queued} jobs in flight against a cap of {world.MaxPendingJobs}");
                return false;
            }
            // When the two reads differ, workers moved the queue during the flag read, so that
            // pass is skipped rather than failed.
            if (queued == settled)
            {
                if (streaming != (queued >= world.MaxPendingJobs))
                {
                    System.Console.WriteLine($"    with {queued} of {world.MaxPendingJobs} jobs in flight the world says streaming is {streaming}");
                    return false;
                }
                sawCap = queued >= world.MaxPendingJobs;
            }
        }
        if (!sawCap)
        {
            System.Console.WriteLine("    the workers drained the queue before it could be read at the cap, so the streaming clause went untested");
            return false;
        }

        // Waits up to 2000 sleeps of 5 ms, about ten seconds, for the workers to drain the queue.
        for (int wait = 0; wait < 2000 && world.PendingJobs > 0; wait++)
            System.Threading.Thread.Sleep(5);
        if (world.PendingJobs != 0 || world.Streaming)
        {
            System.Console.WriteLine($"    idle, the world has {world.PendingJobs} jobs in flight and says streaming is {world.Streaming}");
            return false;
        }

        // Up to eight rounds of Update and drain, until the bite's column reports loaded.
        for (int attempt = 0; attempt < 8 && !world.IsLoaded(cx, top, cz); attempt++)
        {
            world.Update(spot);
            for (int wait = 0; wait < 2000 && world.PendingJobs > 0; wait++)
                System.Threading.Thread.Sleep(5);
        }
        if (!world.IsLoaded(cx, top, cz))
        {
            System.Console.WriteLine($"    the column at ({cx},{cz}) never loaded");
            return false;
        }

        var worldScars = new WeatherScars(world, Belnozo.Core.WeatherTuning.Current.TornCellBudget);
        Belnozo.Core.WeatherConfig tuning = Belnozo.Core.WeatherTuning.Current;
        // Uses the live tuning: its radius comes from TornadoBaseRadiusMetres through
        // WorldScale.ToVoxelsInt, and its column count and depth come from the tuning too.
        var cells = TornadoBite.Cells(
            world,
            (x, y, z) => world.GetBlock(x, y, z) == BlockType.Basalt
                      || world.GetBlock(x, y - 1, z) == BlockType.Basalt,
            world.FeatureAt,
            cx, cz, top, WorldScale.ToVoxelsInt(tuning.TornadoBaseRadiusMetres), tuning.TornadoBiteColumns, tuning.TornadoBiteDepth,
            new System.Random(2));
        int before = world.Overrides.Count;
        // Goes through the same MayBite gate as a funnel would. The overrides must grow by exactly
        // the number torn, one per cell.
        int torn = TornadoBite.MayBite(world.PendingJobs, world.MaxPendingJobs) ? worldScars.Tear(cells, tuning.TornadoRepairSeconds) : 0;
        if (torn == 0 || world.Overrides.Count != before + torn)
        {
            System.Console.WriteLine($"    on the real ground at ({cx},{top},{cz}) the bite found {cells.Count} cells, tore {torn}, and the overrides grew from {before} to {world.Overrides.Count}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks three things. Healing a Ground restores each torn block and leaves no overrides and
    /// no ledger entries. On a world whose chunks never load, the holes live as air overrides, are
    /// left out of saves, and are forgotten by the heal together with their door history. Finally,
    /// the world's FeatureAt must agree with the generator's planner on a village column and a bare
    /// column.
    /// </summary>
    internal static bool HealRestoresAndForgets()
    {
        var ground = new Ground(63);
        float repair = Belnozo.Core.WeatherTuning.Current.TornadoRepairSeconds;
        var scars = new WeatherScars(ground, 4500);
        // Takes the first 30 cells of an unguarded bite, so the count check below also proves the
        // bite found at least 30.
        var torn = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
            TornadoBite.Cells(ground, (x, y, z) => false, (x, z) => false, 16, 16, 63, 6, 500, 2, new System.Random(3)), 30));
        if (torn.Count != 30 || scars.Tear(torn, repair) != 30)
        {
            System.Console.WriteLine($"    the tear took {scars.Count} of the 30 cells offered");
            return false;
        }

        // One step longer than the repair time lets every torn cell reach its heal.
        scars.Update(repair + 1f);
        foreach ((int x, int y, int z, BlockType block) in torn)
        {
            if (ground.GetBlock(x, y, z) != block)
            {
                System.Console.WriteLine($"    ({x},{y},{z}) healed to {ground.GetBlock(x, y, z)}, not the {block} it held");
                return false;
            }
        }
        if (ground.Overrides.Count != 0 || scars.Count != 0)
        {
            System.Console.WriteLine($"    after the heal {ground.Overrides.Count} override(s) and {scars.Count} ledger entries remain");
            return false;
        }

        // Against a world whose chunks never load, the holes live only in the
        // override store, and the heal has to forget them there.
        var world = new VoxelWorld((Silk.NET.OpenGL.GL)null!, 4242);
        // Update is never called on this world, so none of its chunks load.
        var worldScars = new WeatherScars(world, 4500);
        var holes = new System.Collections.Generic.List<(int x, int y, int z, BlockType)>
        {
            (5, 100, 5, BlockType.Dirt),
            (6, 100, 5, BlockType.Dirt),
            (7, 100, 5, BlockType.Dirt),
        };
        if (worldScars.Tear(holes, repair) != 3 || world.Overrides.Count != 3)
        {
            System.Console.WriteLine($"    the real world holds {world.Overrides.Count} override(s) after a tear of three");
            return false;
        }
        foreach ((int x, int y, int z, _) in holes)
        {
            // Each hole must read as an air override.
            if (!world.Overrides.TryGet(x, y, z, out BlockType held) || held != BlockType.Air)
            {
                System.Console.WriteLine($"    the override at ({x},{y},{z}) reads {(world.Overrides.TryGet(x, y, z, out BlockType read) ? read.ToString() : "nothing")}, not the air of a hole");
                return false;
            }
        }
        // CleanForSave filters the override pairs for saving; while a tear is live, none of its
        // holes may reach a save.
        if (System.Linq.Enumerable.Any(worldScars.CleanForSave(world.Overrides.All)))
        {
            System.Console.WriteLine("    a save taken under the tear would have carried a hole");
            return false;
        }

        // Plants a door history on the middle hole, so the heal is also checked for dropping that
        // history.
        world.Overrides.Set(6, 100, 5, BlockType.Air, BlockType.Door);
        if (!world.Overrides.WasDoor(6, 100, 5))
        {
            System.Console.WriteLine("    the planted door history cannot be read back, so the forget's second half went untested");
            return false;
        }

        // The heal must drop both the overrides and the door history for cells whose chunks are
        // not loaded.
        worldScars.Update(repair + 1f);
        if (world.Overrides.Count != 0)
        {
            System.Console.WriteLine($"    after the heal the real world still holds {world.Overrides.Count} override(s); the unloaded cells should have been forgotten");
            return false;
        }
        if (world.Overrides.WasDoor(6, 100, 5))
        {
            System.Console.WriteLine("    the forget took the override at (6,100,5) and left its history behind");
            return false;
        }

        // A zero-length step is one more frame; after it, the ledger must also have let go of the
        // cells it could not restore.
        worldScars.Update(0f);
        if (worldScars.Count != 0)
        {
            System.Console.WriteLine($"    a frame after the forget the ledger still holds {worldScars.Count} cell(s) whose chunks never loaded");
            return false;
        }
        // A cell never written must answer null rather than a block.
        if (world.OverrideAt(9, 9, 9).HasValue)
        {
            System.Console.WriteLine($"    a cell never touched answers {world.OverrideAt(9, 9, 9)} rather than null");
            return false;
        }

        if (!TryFindVillageColumn(world.Generator, out int vx, out int vz) || !TryFindBareColumn(world.Generator, out int bx, out int bz))
        {
            System.Console.WriteLine("    no village or no bare column could be found near the origin, so the claim seam went untested");
            return false;
        }
        bool villageClaimed = world.Generator.Features.At(vx, vz).Count > 0;
        bool bareClaimed = world.Generator.Features.At(bx, bz).Count > 0;
        // The non-short-circuit | evaluates both sides, and the test fails if the village is
        // unclaimed or the bare column is claimed.
        if (!villageClaimed | bareClaimed)
        {
            System.Console.WriteLine($"    the planner claims the village column ({vx},{vz}): {villageClaimed}; the bare column ({bx},{bz}): {bareClaimed}");
            return false;
        }
        // The world's FeatureAt must answer exactly as the planner's Features.At does for both
        // columns.
        if (world.FeatureAt(vx, vz) != villageClaimed || world.FeatureAt(bx, bz) != bareClaimed)
        {
            System.Console.WriteLine($"    the adapter says the village column is {(world.FeatureAt(vx, vz) ? "claimed" : "free")} and the bare one {(world.FeatureAt(bx, bz) ? "claimed" : "free")}, against the planner");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A player's block written into a live hole must survive both the save filter and the heal.
    /// After healing, that block's override is the only one left, and the ledger is empty.
    /// </summary>
    internal static bool HealSparesAWall()
    {
        var ground = new Ground(63);
        float repair = Belnozo.Core.WeatherTuning.Current.TornadoRepairSeconds;
        var scars = new WeatherScars(ground, 4500);
        var torn = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
            TornadoBite.Cells(ground, (x, y, z) => false, (x, z) => false, 16, 16, 63, 6, 500, 2, new System.Random(3)), 12));
        scars.Tear(torn, repair);

        // A player builds a wall into one of the holes while it is still open.
        (int wx, int wy, int wz, _) = torn[4];
        // The plank goes through SetBlocks, the same write the bite uses, so it replaces the air
        // override of the fifth torn cell.
        ground.SetBlocks([(wx, wy, wz, BlockType.Plank)]);
        // While the hole is live, CleanForSave must still carry the plank, since it no longer
        // matches the hole the ledger made.
        if (!System.Linq.Enumerable.Any(scars.CleanForSave(ground.All), pair => pair.Key == (wx, wy, wz) && pair.Value == BlockType.Plank))
        {
            System.Console.WriteLine("    the wall's override was dropped from the save while the hole was live");
            return false;
        }

        scars.Update(repair + 1f);
        if (ground.GetBlock(wx, wy, wz) != BlockType.Plank)
        {
            System.Console.WriteLine($"    the heal wrote {ground.GetBlock(wx, wy, wz)} over the wall");
            return false;
        }
        // After the heal, the plank must remain both in the override store and in the save output.
        if (!ground.Overrides.TryGetValue((wx, wy, wz), out BlockType kept) || kept != BlockType.Plank
            || !System.Linq.Enumerable.Any(scars.CleanForSave(ground.All), pair => pair.Key == (wx, wy, wz)))
        {
            System.Console.WriteLine("    after the heal the wall's override is gone from the store or from the save");
            return false;
        }
        if (ground.Overrides.Count != 1 || scars.Count != 0)
        {
            System.Console.WriteLine($"    after the heal {ground.Overrides.Count} override(s) and {scars.Count} ledger entries remain; only the wall should");
            return false;
        }

        return true;
    }
}
