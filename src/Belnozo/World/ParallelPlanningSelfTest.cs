using System.Diagnostics;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.World;

/// <summary>
/// Self-checks for the work that runs on more than one thread. A planning cell is planned once
/// however many threads ask for it; planning ahead spreads over the threads it is given and can be
/// called off; planning in parallel comes out the same as planning on one thread; the bundled
/// dungeon rooms are seeded once; and publishing a building does not disturb threads reading the
/// library. Alongside them: stamping edits into a chunk agrees with a full scan, the edit index
/// answers patch and column questions, and the view distance is chosen and remembered correctly.
/// </summary>
public static class ParallelPlanningSelfTest
{
    /// <summary>
    /// One planning cell spans 1024 blocks a side, so cell c covers blocks c*1024 through
    /// c*1024+1023. Every rectangle below is built from this span and has to match the planner's
    /// own cell size.
    /// </summary>
    private const int CellSpan = 1024;

    /// <summary>
    /// Returns the number of checks that failed or threw, so zero means all passed.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check(
            "a cold planning cell is planned ONCE however many threads ask for it at the same moment",
            () =>
            {
                // Floor: a cell's entry runs once, whatever the number of threads that reach it;
                // every other thread has its features when the one planning it is done, and a
                // second thread inside the same cell would meet the first at the barrier.
                using var gate = new Barrier(participantCount: 2);
                // Only cell (0,0) is watched. Every other cell the planner visits returns at once,
                // so it never reaches the barrier.
                var watched = new WatchedSource(gate, cellX: 0, cellZ: 0);
                var planner = new FeaturePlanner(seed: 4242, new LevelGround(64));
                planner.Register(watched);
                var threads = new Thread[8];
                var thrown = new List<string>();
                for (int i = 0; i < threads.Length; i++)
                {
                    threads[i] = new Thread(() =>
                    {
                        var scratch = new List<WorldFeature>();
                        try
                        {
                            // Blocks 16..32 lie inside cell (0,0), so all eight threads want the
                            // same cold cell at once. The planner also plans the cells around it,
                            // which is why ColdPlans reports the 3x3 window.
                            planner.Collect(new RectI(16, 16, 32, 32), scratch);
                        }
                        catch (Exception exception)
                        {
                            // An exception is recorded rather than allowed to escape the thread,
                            // because an unhandled exception on a thread would end the process
                            // instead of failing the check.
                            lock (thrown) thrown.Add(exception.GetType().Name + ": " + exception.Message);
                        }
                    });
                    threads[i].Start();
                }
                foreach (var thread in threads) thread.Join();

                // Entries must be exactly 1. Zero would mean the cell was never planned, and two
                // would mean it was planned twice. A meeting means two threads were inside the
                // cell's planning together.
                if (watched.Entries != 1 || watched.Meetings != 0 || thrown.Count > 0)
                {
                    Console.WriteLine("    FLOOR: 1 entry, 0 barrier meetings and 0 exceptions; "
                        + $"8 threads made {watched.Entries} entr{(watched.Entries == 1 ? "y" : "ies")}, "
                        + $"met {watched.Meetings} time(s) and threw {thrown.Count} time(s)");
                    // Only the first three messages are printed, to keep a cascade of identical
                    // failures readable.
                    foreach (var thrown1 in thrown.Take(3)) Console.WriteLine("      " + thrown1);
                    return false;
                }

                Console.WriteLine($"    8 threads, 1 planning of the cell, 0 meetings at the barrier; "
                    + $"{planner.ColdPlans} cells planned in all (the 3x3 window)");
                return true;
            });

        failures += Check(
            "planning ahead of an arrival means the chunks there pay for nothing",
            () =>
            {
                // The mechanism, not a timing: planned ahead, the 7x7 cells around the mark are all
                // done before the chunks arrive, and the 5x5 cells the chunks then collect plan
                // nothing of their own.
                var watched = new CountingSource();
                var planner = new FeaturePlanner(seed: 4242, new LevelGround(64));
                planner.Register(watched);

                // A window of 3 reaches 3 cells each way from the mark: 2*3+1 = 7 a side, 49 cells
                // in all.
                const int window = 3; // 7x7 cells
                const int expected = (window * 2 + 1) * (window * 2 + 1);
                // The wait is bounded so that a planner that hangs fails the check instead of
                // stalling the whole run.
                if (!planner.PlanAhead(0, 0, window, default).Wait(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("    planning ahead of 7x7 cells did not finish inside 30 s");
                    return false;
                }
                // The count taken after planning ahead is the baseline. Whatever grows past it was
                // planned by the chunks themselves.
                int aheadAfter = planner.ColdPlans;

                var gathered = new List<WorldFeature>();
                // Cells -2..2 form a 5x5 block that sits inside the 7x7 planned ahead. Collecting
                // them, together with the neighbours each collect looks at, must stay within cells
                // already planned.
                for (int cellZ = -2; cellZ <= 2; cellZ++)
                    for (int cellX = -2; cellX <= 2; cellX++)
                    {
                        // For example, cell -2 covers blocks -2048 to -1025, and cell 2 covers
                        // 2048 to 3071.
                        int minX = cellX * CellSpan, minZ = cellZ * CellSpan;
                        planner.Collect(new RectI(minX, minZ, minX + CellSpan - 1, minZ + CellSpan - 1), gathered);
                    }
                int onArrival = planner.ColdPlans - aheadAfter;

                if (aheadAfter != expected || onArrival != 0)
                {
                    Console.WriteLine($"    FLOOR: {expected} cells planned ahead and 0 planned by the "
                        + $"chunks; planned {aheadAfter} ahead and {onArrival} on arrival");
                    return false;
                }

                // A try collects country that has been planned, and refuses country that has not
                // without planning anything for it.
                var warmCollected = new List<WorldFeature>();
                var collected = new List<WorldFeature>();
                // Blocks 0..63 lie in cell (0,0), which was planned ahead, so this try must
                // succeed.
                bool warmOk = planner.TryCollect(new RectI(0, 0, 63, 63), warmCollected);
                // Block 400000 falls in cell 390, far outside the 7x7 window. The try must refuse
                // it, leave the list empty and plan nothing there.
                bool coldOk = planner.TryCollect(new RectI(400000, 400000, 400063, 400063), collected);
                // Both earlier counts are subtracted, so only cells planned by the two tries are
                // left.
                int afterTry = planner.ColdPlans - aheadAfter - onArrival;
                if (!warmOk || coldOk || collected.Count != 0 || afterTry != 0)
                {
                    Console.WriteLine($"    FLOOR: planned country collected (got {warmOk}), cold country refused "
                        + $"(got {!coldOk}) with nothing gathered ({collected.Count} feature(s)) and "
                        + $"nothing planned ({afterTry} cell(s))");
                    return false;
                }

                Console.WriteLine($"    {aheadAfter} cells planned ahead on at most {4} "
                    + $"threads; the 5x5 cells of chunks that followed planned {onArrival}, and a try "
                    + $"at country three hundred cells away planned {afterTry}");
                return true;
            });

        failures += Check(
            "planning ahead uses every thread it is given, and finishes even when a cell is cheaper "
            + "than starting a thread",
            () =>
            {
                // Four threads have to be inside a cell at once for the countdown to reach zero
                // before the source's patience runs out; and fifty plan-aheads of empty country must
                // each finish rather than wait on a cell that costs nothing.
                using var mustered = new CountdownEvent(4);
                // With no gate, only the countdown holds a thread. Each thread waits at most 5 s
                // for all four to arrive, and then carries on anyway.
                var gated = new MusteredSource(mustered, released: null, TimeSpan.FromSeconds(5));
                var planner = new FeaturePlanner(seed: 4242, new LevelGround(64));
                planner.Register(gated);
                // A window of 3 gives 49 cells, more than enough to keep four threads busy at
                // once.
                if (!planner.PlanAhead(0, 0, radiusCells: 3, default).Wait(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("    planning 7x7 cells ahead did not finish inside 30 s");
                    return false;
                }
                // Exactly four distinct threads must have entered a cell. Fewer means planning
                // ahead did not spread across the threads it was given. More than four would break
                // the count this check relies on.
                if (gated.Threads != 4)
                {
                    Console.WriteLine($"    FLOOR: {4} threads planning at once; "
                        + $"{gated.Threads} ever got inside a cell");
                    return false;
                }

                // Each trial uses a source that plans nothing, so every cell finishes at once.
                // Fifty runs with varied seeds give an early-finishing cell many chances to leave
                // a plan-ahead waiting forever.
                for (int trial = 0; trial < 50; trial++)
                {
                    var spin = new FeaturePlanner(seed: 4242 + trial, new LevelGround(64));
                    spin.Register(new CountingSource());
                    // A window of 1 is 3x3, the 9 cells named in the message.
                    if (!spin.PlanAhead(0, 0, radiusCells: 1, default).Wait(TimeSpan.FromSeconds(5)))
                    {
                        Console.WriteLine($"    FLOOR: all {50} plan-aheads of 9 empty cells finish inside "
                            + $"5 s; number {trial + 1} never finished at all");
                        return false;
                    }
                }

                Console.WriteLine($"    {gated.Threads} threads planned at the same moment, and {50} of {50} "
                    + "plan-aheads of country that costs nothing still finished");
                return true;
            });

        failures += Check(
            "an arrival that is over calls its planning off",
            () =>
            {
                // Once the planning threads are all inside a cell, the planning is called off and
                // the gate released: threads already in a cell finish theirs, none of the rest start.
                using var mustered = new CountdownEvent(4);
                using var released = new ManualResetEventSlim(initialState: false);
                // Patience is 20 s here, so threads stay inside their cells until the test
                // releases the gate, well before patience runs out.
                var gated = new MusteredSource(mustered, released, patience: TimeSpan.FromSeconds(20));
                var planner = new FeaturePlanner(seed: 4242, new LevelGround(64));
                planner.Register(gated);

                using var cancellation = new CancellationTokenSource();
                var ahead = planner.PlanAhead(0, 0, radiusCells: 3, cancellation.Token);
                // Cancelling is pointless until all four threads are inside a cell. Waiting for
                // the countdown makes the cancellation land while exactly four cells are in hand.
                if (!mustered.Wait(TimeSpan.FromSeconds(20)))
                {
                    Console.WriteLine("    the planning threads never all got inside a cell, "
                        + "so nothing was called off");
                    return false;
                }
                // The cancellation comes before the gate is released, so the threads leaving their
                // cells already see it and must not start another cell.
                cancellation.Cancel();
                released.Set();
                if (!ahead.Wait(TimeSpan.FromSeconds(20)))
                {
                    Console.WriteLine("    planning did not stop within 20 s of being called off");
                    return false;
                }
                // Four cells were in hand when planning was called off. Any count above four means
                // a cell was started after the cancellation.
                if (planner.ColdPlans > 4)
                {
                    Console.WriteLine($"    FLOOR: at most the {4} cells in hand when it "
                        + $"was called off, out of 49; {planner.ColdPlans} were planned");
                    return false;
                }

                Console.WriteLine($"    called off with four threads in the field: {planner.ColdPlans} of 49 "
                    + "cells planned, and the threads were done inside 20 s");
                return true;
            });

        failures += Check(
            "three whole sites plan in parallel through the real sources, and come out the same as one thread",
            () =>
            {
                // The real sources, not a stand-in: planning ahead on several threads must finish,
                // and must give the same features as one thread collecting the same window.
                foreach (var seed in new[] { 4242, 1, 29694 })
                {
                    // Two generators share a seed. One plans ahead on several threads, and the
                    // other only ever collects on one thread, so the two runs share no planned
                    // state.
                    var parallel = new TerrainGenerator(seed);
                    var serial = new TerrainGenerator(seed);
                    // A window of 2 is 5x5, giving the 25 cells this check counts.
                    if (!parallel.Features.PlanAhead(0, 0, radiusCells: 2, default).Wait(TimeSpan.FromSeconds(120)))
                    {
                        Console.WriteLine($"    seed {seed}: planning 25 cells on {4} threads did not finish "
                            + "inside 120 s - which is what a memo waiting on itself looks like");
                        return false;
                    }

                    var fromParallel = new List<WorldFeature>();
                    var fromSerial = new List<WorldFeature>();
                    // Blocks -1024..2047 are cells -1..1, the centre 3x3 of the 25 planned. Its
                    // neighbours are still inside the 5x5, so collecting it needs no new planning.
                    var window = new RectI(-CellSpan, -CellSpan, 2 * CellSpan - 1, 2 * CellSpan - 1);
                    parallel.Features.Collect(window, fromParallel);
                    serial.Features.Collect(window, fromSerial);

                    // An empty result would make the two sides trivially equal, so it fails the
                    // check instead.
                    if (fromParallel.Count == 0)
                    {
                        Console.WriteLine($"    seed {seed}: 25 cells planned nothing at all, so this "
                            + "proves nothing");
                        return false;
                    }

                    // The collect reads the 25 cells already planned ahead rather than planning more.
                    if (parallel.Features.ColdPlans != 25)
                    {
                        Console.WriteLine($"    seed {seed}: the window reads {parallel.Features.ColdPlans} cells rather "
                            + "than the 25 that were planned ahead");
                        return false;
                    }

                    // Each feature is described by name and bounds, and sorted ordinally. Threads
                    // can finish cells in any order, so only the set of features is compared, not
                    // the order they came in.
                    string[] fromParallelDescribed = [.. fromParallel.Select(Describe).Order(StringComparer.Ordinal)];
                    string[] fromSerialDescribed = [.. fromSerial.Select(Describe).Order(StringComparer.Ordinal)];
                    if (!fromParallelDescribed.SequenceEqual(fromSerialDescribed, StringComparer.Ordinal))
                    {
                        Console.WriteLine($"    seed {seed}: four threads planned {fromParallelDescribed.Length} "
                            + $"feature(s) and one thread {fromSerialDescribed.Length}; "
                            + $"{fromParallelDescribed.Except(fromSerialDescribed, StringComparer.Ordinal).Count()} "
                            + "differ");
                        return false;
                    }

                    Console.WriteLine($"    seed {seed}: {fromParallelDescribed.Length} features over the centre "
                        + "of 25 cells planned, the same on four threads as on one");
                }
                return true;
            });

        failures += Check(
            "the built-in dungeon rooms are seeded ONCE however many threads want the library at the same moment",
            () =>
            {
                // The library's lazy seeding writes the bundled rooms into a fresh directory; eight
                // threads asking for the library at once must make one seeding, and the ledger and
                // the library must both hold the six bundled rooms.
                var directory = Path.Combine(Path.GetTempPath(), "belnozo_seed_race_" + Guid.NewGuid());
                var otherDirectory = Path.Combine(Path.GetTempPath(), "belnozo_seed_race_d_" + Guid.NewGuid());
                // The real paths are kept so the finally block can restore them whatever happens
                // in the check.
                string? realRooms = Paths.DungeonRoomsOverride;
                string? realDungeons = Paths.DungeonsOverride;
                try
                {
                    Directory.CreateDirectory(directory);
                    Paths.DungeonRoomsOverride = directory;
                    Paths.DungeonsOverride = otherDirectory;
                    // Clearing the library's override makes its next use lazily seed again, into
                    // the temporary directory.
                    DungeonLibrary.UseOverride(null, null);

                    // A second seeding at the same time would meet the first at the barrier.
                    using var gate = new Barrier(participantCount: 2);
                    int entries = 0, meetings = 0;
                    // The hook runs inside the seeding step. It counts entries and uses the same
                    // barrier trick as the planning check.
                    DungeonContent.Seeding = () =>
                    {
                        Interlocked.Increment(ref entries);
                        try
                        {
                            // SignalAndWait returns true only if a second participant arrived
                            // within the second. A lone seeding times out and returns false.
                            if (gate.SignalAndWait(TimeSpan.FromSeconds(1)))
                                Interlocked.Increment(ref meetings);
                        }
                        catch (InvalidOperationException)
                        {
                            // The barrier throws this when more threads signal than it has
                            // participants. Three or more seeders at once count as a meeting.
                            Interlocked.Increment(ref meetings);
                        }
                    };

                    var threads = new Thread[8];
                    var thrown = new List<string>();
                    for (int i = 0; i < threads.Length; i++)
                    {
                        threads[i] = new Thread(() =>
                        {
                            // Touching Rooms is enough to trigger the lazy seeding. The value
                            // itself is discarded.
                            try { _ = DungeonLibrary.Rooms; }
                            catch (Exception exception)
                            {
                                lock (thrown) thrown.Add(exception.GetType().Name + ": " + exception.Message);
                            }
                        });
                        threads[i].Start();
                    }
                    foreach (var thread in threads) thread.Join();

                    // The ledger lists one room id per line. Blank lines are dropped before
                    // counting, so a trailing newline does not count as a room.
                    string ledger = Path.Combine(directory, ".seeded");
                    string[] seeded = File.Exists(ledger)
                        ? File.ReadAllLines(ledger).Where(line => line.Length > 0).ToArray()
                        : [];
                    // This read comes after all threads have joined, so it sees whatever the
                    // single seeding loaded.
                    int loaded = DungeonLibrary.Rooms.All.Count;
                    if (entries != 1 || meetings != 0 || thrown.Count > 0 || seeded.Length != 6 || loaded != 6)
                    {
                        Console.WriteLine($"    FLOOR: 1 entry, 0 meetings, 0 exceptions and a ledger of 6 room "
                            + $"ids; got {entries} entr{(entries == 1 ? "y" : "ies")}, {meetings} meeting(s), "
                            + $"{thrown.Count} exception(s), {seeded.Length} ledger id(s), {loaded} room(s) loaded");
                        foreach (var thrown1 in thrown.Take(3)) Console.WriteLine("      " + thrown1);
                        return false;
                    }

                    Console.WriteLine($"    8 threads, 1 seeding, 0 meetings, 0 exceptions; the ledger holds "
                        + $"{seeded.Length} rooms and the library loaded {loaded}");
                    return true;
                }
                finally
                {
                    // The hook is cleared first, so the reset on the following lines cannot
                    // trigger counted seeding again.
                    DungeonContent.Seeding = null;
                    Paths.DungeonRoomsOverride = realRooms;
                    Paths.DungeonsOverride = realDungeons;
                    // The library is reset again, so later code reloads from the restored real
                    // paths instead of the temporary ones.
                    DungeonLibrary.UseOverride(null, null);
                    try { Directory.Delete(directory, recursive: true); }
                    catch (Exception) { }
                    try { if (Directory.Exists(otherDirectory)) Directory.Delete(otherDirectory, recursive: true); }
                    catch (Exception) { }
                }
            });

        failures += Check(
            "a building published in the forge does not disturb the threads reading the library",
            () =>
            {
                // Readers walk the whole library and look a building up while buildings are saved
                // beside them; none may throw, and every building saved must be there afterwards.
                var directory = Path.Combine(Path.GetTempPath(), "belnozo_structure_race_" + Guid.NewGuid());
                string? realStructures = Paths.StructuresOverride;
                try
                {
                    Directory.CreateDirectory(directory);
                    Paths.StructuresOverride = directory;
                    // Reset drops anything loaded from the real structures folder, so the library
                    // starts from the temporary directory alone.
                    StructureLibrary.Reset();
                    // One building is saved before the readers start, so Find always has something
                    // to look up and the first walk is not empty.
                    StructureLibrary.Save(Shed("shed_first"), false);

                    var thrown = new List<string>();
                    using var stop = new ManualResetEventSlim(initialState: false);
                    var readers = new Thread[3];
                    // The seen count exists to show the readers actually walked the library. A
                    // zero total fails the check.
                    long seen = 0;
                    for (int i = 0; i < readers.Length; i++)
                    {
                        readers[i] = new Thread(() =>
                        {
                            try
                            {
                                while (!stop.IsSet)
                                {
                                    // A build counted must have a size - never a hollow entry.
                                    foreach (var (_, definition) in StructureLibrary.All)
                                        if (definition.SizeX > 0) Interlocked.Increment(ref seen);

                                    // A lookup runs alongside the walk, so both read paths are
                                    // exercised while saves are in flight.
                                    StructureLibrary.Find("shed_first");
                                }
                            }
                            catch (Exception exception)
                            {
                                lock (thrown) thrown.Add(exception.GetType().Name + ": " + exception.Message);
                            }
                        });
                        readers[i].Start();
                    }

                    const int passes = 200;
                    for (int i = 0; i < passes; i++)
                        StructureLibrary.Save(Shed("shed_" + i), false);

                    // Readers are stopped only after the last save has returned, so every save
                    // overlaps live reads.
                    stop.Set();
                    foreach (var reader in readers) reader.Join();

                    int held = StructureLibrary.All.Count;
                    // 200 saves plus shed_first must leave 201 entries.
                    if (thrown.Count > 0 || held != passes + 1 || seen == 0)
                    {
                        Console.WriteLine($"    FLOOR: {passes} buildings published under {readers.Length} readers with 0 "
                            + $"exceptions and all {passes + 1} in the library; {thrown.Count} "
                            + $"exception(s), {held} held, {seen} building(s) read");
                        foreach (var thrown1 in thrown.Take(3)) Console.WriteLine("      " + thrown1);
                        return false;
                    }

                    Console.WriteLine($"    {passes} buildings published while {readers.Length} threads read the library {seen:N0} "
                        + $"times over: 0 exceptions, all {held} there afterwards");
                    return true;
                }
                finally
                {
                    Paths.StructuresOverride = realStructures;
                    StructureLibrary.Reset();
                    try { Directory.Delete(directory, recursive: true); }
                    catch (Exception) { }
                }
            });

        failures += Check(
            "stamping a played-in world's edits into a chunk reads that chunk's own: same voxels as the "
            + "full scan, and a chunk with none costs under 0.05 ms",
            () =>
            {
                // Fifty thousand scattered edits: a chunk holding some of them must come out of the
                // stamp exactly as the full scan leaves it, and a chunk far from all of them must
                // cost next to nothing to stamp.
                var overrides = new BlockOverrides();
                var random = new Random(4242);
                const int edits = 50000;
                var placed = new (int x, int y, int z)[edits];
                for (int i = 0; i < edits; i++)
                {
                    // X and z run from -4096 to 4095, and y from 1 to 511, so about 256x16x256
                    // chunks hold the edits. Duplicate positions simply overwrite one another.
                    var at = (x: random.Next(-4096, 4096), y: random.Next(1, 512), z: random.Next(-4096, 4096));
                    placed[i] = at;
                    // Two block types are mixed, so a stamp that wrote the wrong type would differ
                    // from the scan.
                    overrides.Set(at.x, at.y, at.z, i % 3 == 0 ? BlockType.Wood : BlockType.Stone, null);
                }

                const int sampled = 200;
                int differing = 0;
                for (int sample = 0; sample < sampled; sample++)
                {
                    // Each sample picks a chunk known to hold at least one edit.
                    var (x, y, z) = placed[random.Next(edits)];
                    // FloorDiv keeps negative coordinates in the right chunk. For example, x = -1
                    // belongs to chunk -1, where plain division would give 0.
                    var position = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32),
                        VoxelWorld.FloorDiv(z, 32));
                    var stamped = new Chunk(position);
                    overrides.ApplyTo(stamped);
                    var scanned = new Chunk(position);
                    FullScan(overrides, scanned);
                    // The loop stops at the first differing voxel, so the count is of chunks that
                    // differ, not of voxels.
                    for (int i = 0; i < 32 * 32 * 32; i++)
                    {
                        if (stamped.Raw[i] != scanned.Raw[i])
                        {
                            differing++;
                            break;
                        }
                    }
                }

                // Chunk (1000, 4, 1000) starts at block 32000, far beyond the ±4096 spread of the
                // edits, so it holds none of them.
                var empty = new Chunk(new ChunkPos(1000, 4, 1000));
                var timings = new double[400];
                for (int i = 0; i < timings.Length; i++)
                {
                    long started = Stopwatch.GetTimestamp();
                    overrides.ApplyTo(empty);
                    timings[i] = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                }
                Array.Sort(timings);
                // For 400 timings the median is index 200.
                double median = timings[timings.Length / 2];

                if (differing > 0 || median > 0.05)
                {
                    Console.WriteLine($"    FLOOR: {sampled}/{sampled} sampled chunks identical to the full scan and a median "
                        + $"of 0.05 ms on a chunk holding none of {edits:N0} overrides; "
                        + $"{sampled - differing}/{sampled} identical, median {median:F4} ms");
                    return false;
                }

                Console.WriteLine($"    {sampled}/{sampled} sampled chunks identical to the full scan; a chunk holding "
                    + $"none of {edits:N0} overrides took {median:F4} ms (floor 0.05)");
                return true;
            });

        failures += Check(
            "the far country can read the edits over a patch of ground and the top of a column",
            () =>
            {
                // The patch and column reads must give exactly what the whole table gives, and the
                // replaced block of an edit must be remembered. This needs no device: it is about
                // the table alone.
                var overrides = new BlockOverrides();
                var random = new Random(77);
                var everything = new List<(int x, int y, int z)>();
                for (int i = 0; i < 4000; i++)
                {
                    int x = random.Next(-600, 600), y = random.Next(1, 512), z = random.Next(-600, 600);
                    overrides.Set(x, y, z, BlockType.GrassPlains, null);
                    everything.Add((x, y, z));
                }
                // Several edits stacked in one column, so the top of that column has something to
                // get wrong.
                int[] heights = [30, 31, 33, 64, 99, 100, 260, 401];
                foreach (int at in heights)
                {
                    overrides.Set(-17, at, 42, BlockType.GrassPlains, null);
                    everything.Add((-17, at, 42));
                }

                // The rectangle covers x -120..71 and z 33..200, with height unbounded. The
                // expected set is filtered on x and z only.
                var patch = new RectI(-120, 33, 71, 200);
                var expected = new HashSet<(int x, int y, int z)>();
                foreach (var (x, y, z) in everything)
                    if (x >= patch.MinX && x <= patch.MaxX && z >= patch.MinZ && z <= patch.MaxZ) expected.Add((x, y, z));

                var seen = new HashSet<(int x, int y, int z)>();
                int outside = 0;
                // Any edit reported outside the rectangle is counted separately from edits that
                // were missed.
                overrides.InRect(patch, (x, y, z, _) =>
                {
                    if (x < patch.MinX || x > patch.MaxX || z < patch.MinZ || z > patch.MaxZ) outside++;
                    seen.Add((x, y, z));
                });
                if (outside > 0 || !seen.SetEquals(expected))
                {
                    Console.WriteLine($"    FLOOR: exactly the {expected.Count} edits inside the patch; the "
                        + $"index gave {seen.Count}, {outside} of them outside it, "
                        + $"{expected.Except(seen).Count()} missed");
                    return false;
                }

                var top = new Dictionary<(int, int), int>();
                foreach (var (x, y, z) in everything)
                    top[(x, z)] = top.TryGetValue((x, z), out int current) ? Math.Max(current, y) : y;
                int missed = 0;
                foreach (var ((x, z), y) in top)
                    if (overrides.TopLayerInColumn(x, z) != y) missed++;
                // A column nothing was ever written to must read as nothing.
                if (overrides.TopLayerInColumn(9000, -9000) != -1) missed++;

                // This rewrites an existing edit and records Air as the block it replaced.
                overrides.Set(-17, 30, 42, BlockType.Stone, BlockType.Air);
                if (!overrides.TryGetReplaced(-17, 30, 42, out var replaced) || replaced != BlockType.Air) missed++;
                // (-17, 31, 42) was set with no replaced block, so the lookup must report none.
                if (overrides.TryGetReplaced(-17, 31, 42, out _)) missed++;

                if (missed > 0)
                {
                    Console.WriteLine($"    FLOOR: the right top layer in all {top.Count} edited columns and -1 "
                        + $"in an untouched one; {missed} wrong");
                    return false;
                }

                Console.WriteLine($"    the patch gave exactly its {expected.Count} edits of {everything.Count}, "
                    + $"and {top.Count} columns all reported their highest edit");
                return true;
            });

        failures += Check(
            "a new game is built at the distance that was chosen, not at the shipped default",
            () =>
            {
                // A world is built with no GL at all, so only the radius it was asked for is checked
                // here; nothing is drawn.
                int chose = new VoxelWorld((GL)null!, 4242, 24).RenderRadius;
                if (chose != 24)
                {
                    Console.WriteLine($"    a world asked for 24 chunks came up at {chose}");
                    return false;
                }
                // Asks above and below the range must be clamped to 8..24. 9999 and 384 give 24,
                // and 0 gives 8.
                int clamped = new VoxelWorld((GL)null!, 4242, 9999).RenderRadius;
                int floored = new VoxelWorld((GL)null!, 4242, 384).RenderRadius;
                int bottom = new VoxelWorld((GL)null!, 4242, 0).RenderRadius;
                if (clamped != 24 || floored != 24 || bottom != 8)
                {
                    Console.WriteLine($"    the radius handed to a new world is not clamped to the detail range "
                        + $"{8}..{24} "
                        + $"(asked {384}, got {floored})");
                    return false;
                }

                // A null tree fails the check, so a missing source tree cannot pass it unread.
                string? source = SourceTree();
                if (source is null)
                {
                    Console.WriteLine("    the source tree is not beside the executable, so this check read nothing");
                    return false;
                }
                // BeginWorld and FinishWorld need a live GL and a window, so the lines that choose
                // the distance, build the world at it, tell the weather and plan ahead are read out
                // of the source rather than run.
                var wanted = new (string method, string line)[]
                {
                    ("BeginWorld", "_viewChunks = ViewDistance.Opening(GraphicsTuning.Current.ViewChunks, save?.ViewChunks);"),
                    ("BeginWorld", "_world = new VoxelWorld(_gl, seed, _viewChunks);"),
                    ("BeginWorld", "_weather.RenderRadiusChunks = _world.RenderRadius;"),
                    ("FinishWorld", "PlanAheadOf(_player.Position);")
                };
                // The path is taken under src as Belnozo/Core/Game.cs.
                var stem = Path.Combine(source, "Belnozo", "Core", "Game.cs");
                string gameSource = File.ReadAllText(stem);
                foreach (var (method, line) in wanted)
                {
                    string? body = Method(method, gameSource);
                    if (body is null)
                    {
                        Console.WriteLine($"    FLOOR: {stem} has no {method} to read");
                        return false;
                    }
                    if (!body.Contains(line, StringComparison.Ordinal))
                    {
                        Console.WriteLine($"    {method} in {stem} does not say: {line}");
                        return false;
                    }
                }
                Console.WriteLine("    a world asked for 24 chunks draws 24, the range is clamped, BeginWorld "
                    + "builds at the chosen distance and tells the weather, and FinishWorld plans ahead");
                return true;
            });

        failures += Check(
            "the view distance belongs to the machine: graphics.json decides, a save only where it says nothing",
            () =>
            {
                // The machine's distance opens a world whenever it has one; the save's is the
                // fallback for a machine that has never chosen.
                if (ViewDistance.Opening(machine: 24, saved: 32) != 24
                    || ViewDistance.Opening(machine: null, saved: 32) != 32
                    || ViewDistance.Opening(machine: null, saved: null) != 16
                    || ViewDistance.Opening(machine: 9999, saved: 32) != 384)
                {
                    Console.WriteLine($"    the opening distance is wrong: machine 24 over save 32 gave "
                        + $"{ViewDistance.Opening(machine: 24, saved: 32)}, no machine over save 32 gave "
                        + $"{ViewDistance.Opening(machine: null, saved: 32)}, neither gave "
                        + $"{ViewDistance.Opening(machine: null, saved: null)}");
                    return false;
                }

                var directory = Path.Combine(Path.GetTempPath(),
                    "belnozo_viewchunks_" + Guid.NewGuid());
                // Swap returns the config it replaced, which the finally block puts back.
                GraphicsConfig held = GraphicsTuning.Swap(new GraphicsConfig());
                try
                {
                    Directory.CreateDirectory(directory);
                    // No "viewChunks" at all is what says nothing has been chosen, and a save is
                    // allowed to speak.
                    var existing = new GraphicsConfig { Exposure = 1.37f, ShadowResolution = 4096 };
                    string file = Path.Combine(directory, "graphics.json");
                    File.WriteAllText(file, JsonSerializer.Serialize(existing, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    }));
                    GraphicsTuning.Load(directory);
                    if (GraphicsTuning.Current.ViewChunks is not null)
                    {
                        Console.WriteLine($"    a file with no view distance in it read as "
                            + $"{GraphicsTuning.Current.ViewChunks} chunks, so an old save's own "
                            + $"setting would never be honoured");
                        return false;
                    }

                    // Remembering the distance writes that key beside the rest of the file and
                    // nothing else: the live exposure must not reach the file.
                    GraphicsTuning.Current.Exposure = 9f;
                    GraphicsTuning.SaveViewDistance(directory, 32);
                    GraphicsTuning.Load(directory);
                    if (GraphicsTuning.Current.ViewChunks != 32
                        || MathF.Abs(GraphicsTuning.Current.Exposure - 1.37f) > 0.0001f
                        || GraphicsTuning.Current.ShadowResolution != 4096)
                    {
                        Console.WriteLine($"    after remembering 32 chunks the file reads view "
                            + $"{GraphicsTuning.Current.ViewChunks}, exposure "
                            + $"{GraphicsTuning.Current.Exposure}, "
                            + $"shadows {GraphicsTuning.Current.ShadowResolution}");
                        return false;
                    }

                    // The live config must not serialise the distance, or a first-run file would
                    // claim a choice the machine never made.
                    var from = GraphicsTuning.Swap(new GraphicsConfig { ViewChunks = 48 });
                    string written = JsonSerializer.Serialize(GraphicsTuning.Current, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });
                    GraphicsTuning.Swap(from);
                    if (written.Contains("viewChunks", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("    the live config serialises viewChunks, so a first-run file "
                            + "would claim the machine had chosen when it had not");
                        return false;
                    }
                    // The key appears twice. The read must keep the last value, 48, and still hold
                    // the other settings.
                    File.WriteAllText(file,
                        """
                        {
                          "exposure": 1.37,
                          "viewChunks": 16,
                          "shadowResolution": 4096,
                          "viewChunks": 48
                        }
                        """);
                    GraphicsTuning.Load(directory);
                    if (GraphicsTuning.Current.ViewChunks != 48
                        || MathF.Abs(GraphicsTuning.Current.Exposure - 1.37f) > 0.0001f
                        || GraphicsTuning.Current.ShadowResolution != 4096)
                    {
                        Console.WriteLine($"    a file naming viewChunks twice read "
                            + $"{GraphicsTuning.Current.ViewChunks} with exposure "
                            + $"{GraphicsTuning.Current.Exposure} and shadows "
                            + $"{GraphicsTuning.Current.ShadowResolution} - the whole file was lost");
                        return false;
                    }

                    // One corrupted line is worth exactly that line - every other setting survives it.
                    File.WriteAllText(file, """{ "exposure": 1.37, "viewChunks": "far" }""");
                    GraphicsTuning.Load(directory);
                    if (GraphicsTuning.Current.ViewChunks is not null
                        || MathF.Abs(GraphicsTuning.Current.Exposure - 1.37f) > 0.0001f)
                    {
                        Console.WriteLine($"    a viewChunks of \"far\" read as "
                            + $"{GraphicsTuning.Current.ViewChunks} with exposure "
                            + $"{GraphicsTuning.Current.Exposure}");
                        return false;
                    }
                }
                finally
                {
                    // The config is restored even when a check returns early or throws.
                    GraphicsTuning.Swap(held);
                    try { Directory.Delete(directory, recursive: true); }
                    catch (Exception) { }
                }

                Console.WriteLine("    the machine's distance wins over a save's, an absent key leaves the "
                    + "save its say, one key is written and the file survives being named twice");
                return true;
            });

        return failures;
    }

    /// <summary>A small structure: a 3x3x3 footprint with a single box op.</summary>
    private static StructureDefinition Shed(string name) => new()
    {
        Name = name, SizeX = 3, SizeY = 3, SizeZ = 3,
        Ops = [new StructureOp { Op = "box", X1 = 2, Y1 = 2, Z1 = 2, Material = "WALL" }],
    };

    /// <summary>
    /// Name and horizontal bounds are enough to tell features apart here. The result is compared
    /// across the two runs as an ordinal string.
    /// </summary>
    private static string Describe(WorldFeature feature) =>
        $"{feature.Name} {feature.Bounds.MinX},{feature.Bounds.MinZ}..{feature.Bounds.MaxX},{feature.Bounds.MaxZ}";

    /// <summary>
    /// The reference replay: every recorded edit in the table, each checked against the chunk's
    /// bounds and written at its chunk-local position.
    /// </summary>
    private static void FullScan(BlockOverrides overrides, Chunk chunk)
    {
        foreach (var ((worldX, worldY, worldZ), type) in overrides.All)
        {
            // The result is the chunk-local offset. For example, with origin -32, world x -1 gives
            // a local x of 31.
            int x = worldX - chunk.OriginX, y = worldY - chunk.OriginY, z = worldZ - chunk.OriginZ;
            // Casting to uint turns negatives into huge values, so one comparison per axis rejects
            // both below 0 and at 32 or above.
            if ((uint)x < 32u && (uint)y < 32u && (uint)z < 32u)
                chunk.Raw[Chunk.Index(x, y, z)] = type;
        }
    }

    /// <summary>
    /// The src folder, found by walking up from the running assembly until a solution file turns up.
    /// No solution anywhere above, or no src beside it, means there is nothing to read the source
    /// out of, which is the caller's cue rather than a failure.
    /// </summary>
    private static string? SourceTree()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            // Either a .slnx or a .sln file marks the root. The first directory up that holds one
            // decides the answer, even when it has no src.
            bool anchored = directory.EnumerateFiles("*.slnx").Any() || directory.EnumerateFiles("*.sln").Any();
            if (!anchored) continue;

            string source = Path.Combine(directory.FullName, "src");
            return Directory.Exists(source) ? source : null;
        }
        return null;
    }

    /// <summary>
    /// One method's source, from its declaration to the first closing brace at four spaces of
    /// indent after it. Returns null when the declaration or its close is not there.
    /// </summary>
    private static string? Method(string name, string file)
    {
        int head = file.IndexOf("private void " + name + "(", StringComparison.Ordinal);
        // The body ends at the first newline followed by four spaces and a brace after the
        // declaration, which assumes the method sits at one level of indent. CRLF files still
        // match, because the pattern starts at the newline.
        int close = head < 0 ? -1 : file.IndexOf("\n    }", head, StringComparison.Ordinal);
        return head < 0 || close < 0 ? null : file[head..close];
    }

    /// <summary>
    /// A check that throws counts as one failure and reports its message, so the remaining checks
    /// still run.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception exception)
        {
            Console.WriteLine("  ERROR  " + name + ": " + exception.Message);
            return 1;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Counts the entries into one cell and waits up to a second at a barrier there, so a second
    /// thread planning the same cell at the same time would meet the first.
    /// </summary>
    private sealed class WatchedSource(Barrier gate, int cellX, int cellZ) : IFeatureSource
    {
        private int _entries;
        private int _meetings;

        /// <summary>
        /// Each test source has its own stream id, so the planner can keep them apart.
        /// </summary>
        public int StreamId => 28929;

        public int Entries => Volatile.Read(ref _entries);
        public int Meetings => Volatile.Read(ref _meetings);

        public void Plan(PlanContext context, List<WorldFeature> into)
        {
            // Cells other than the watched one return at once, so only the watched cell's entries
            // are counted.
            if (context.CellX != cellX || context.CellZ != cellZ) return;

            Interlocked.Increment(ref _entries);
            try
            {
                if (gate.SignalAndWait(TimeSpan.FromSeconds(1), CancellationToken.None))
                    Interlocked.Increment(ref _meetings);
            }
            catch (InvalidOperationException)
            {
                Interlocked.Increment(ref _meetings);
            }
        }
    }

    /// <summary>Plans nothing: only the planner's own count of cells matters.</summary>
    private sealed class CountingSource : IFeatureSource
    {
        public int StreamId => 28930;

        public void Plan(PlanContext context, List<WorldFeature> into) { }
    }

    /// <summary>
    /// Holds every thread that plans a cell until the countdown has heard from as many distinct
    /// threads as it counts, or until its patience runs out; then, when there is a gate, until the
    /// gate is released. Each thread signals only on its first visit.
    /// </summary>
    private sealed class MusteredSource(
        CountdownEvent mustered, ManualResetEventSlim? released, TimeSpan patience) : IFeatureSource
    {
        private readonly HashSet<int> _threads = [];

        public int StreamId => 28931;
        public int Threads { get { lock (_threads) return _threads.Count; } }

        public void Plan(PlanContext context, List<WorldFeature> into)
        {
            bool arrived;
            // The thread id is added under a lock. Only a thread's first visit signals, so one
            // thread cannot count down for several.
            lock (_threads) arrived = _threads.Add(Environment.CurrentManagedThreadId);

            try
            {
                // Once the countdown reaches zero, another Signal throws. Swallowing it lets a
                // fifth thread or later round still plan its cell.
                if (arrived) mustered.Signal();
            }
            catch (InvalidOperationException) { }

            // Both waits return after their patience even if nothing happened, so a short-handed
            // planner slows down but never hangs here.
            mustered.Wait(patience);
            released?.Wait(patience);
        }
    }

    /// <summary>
    /// Terrain with no relief and no water: one height everywhere, plains, no river and a sea level
    /// of zero.
    /// </summary>
    private sealed class LevelGround(int height) : ITerrainSampler
    {
        /// <summary>
        /// A flat height with no river and sea level 0 keeps planning independent of terrain noise.
        /// </summary>
        public int NaturalHeight(int wx, int wz) => height;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public bool IsRiver(int wx, int wz) => false;
        public int SeaLevel => 0;
    }
}
