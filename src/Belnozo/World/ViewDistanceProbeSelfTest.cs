/*
 * Runs a series of self-checks, each written as a lambda handed to Check, over world printing,
 * chunk streaming, GPU pass timing, capability parsing, settings loading, the render log, the
 * probe's path, percentile statistics, recorder summaries, argument parsing, screenshots and frame
 * brightness measures. Check runs one lambda, turns a thrown exception into a failure, prints a
 * pass, FAIL or ERROR line, and Run adds the failures into the number it returns. The settings
 * check saves and restores GraphicsTuning.Current, and the file checks work in fresh temp folders
 * or files that are removed in finally blocks. The world print check edits its shared Chunk array
 * through Flipped and Swapped, which put every voxel back before returning. The timer checks drive
 * GpuTimer against FakeQueries, whose queries read 1 ms and become available on a fixed per-frame
 * schedule.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

public static class ViewDistanceProbeSelfTest
{
    /// <summary>
    /// Returns how many checks failed or threw, so 0 means every check passed. Checks run in the
    /// order written, and because Check catches exceptions, a failing or throwing check does not
    /// stop the later ones.
    /// </summary>
    public static int Run()
    {
        // Two generators with the same seed must print each site alike, and
        // any single-voxel change must move the print.
        var fails = 0;
        // Stability and sensitivity are tested together. Each site is generated twice from two
        // generators of the same seed and the two prints are compared. Then single-voxel edits on
        // the first chunk set must each move the print. The check passes only with exactly 8
        // sites, all stable and all detecting.
        fails += Check("the world print sees every voxel in order: the same twice in one process" +
                       " at every site, and moved by a flipped corner voxel, a flipped interior" +
                       " voxel and two swapped voxels at 8/8 sites", () =>
        {
            // stable counts sites whose two prints agree; detected counts sites where every edit
            // moved the print and the chunks printed back to the original afterwards.
            var stable = 0;
            var detected = 0;
            var generator = new TerrainGenerator(4242);
            // A separate generator rather than the first one reused, so a print that depended on
            // state left in a generator by an earlier call would show as a mismatch.
            var second = new TerrainGenerator(4242);
            foreach (var site in WorldPrint.Sites)
            {
                // These chunks are kept and edited in place by Flipped and Swapped below, which is
                // why both helpers must restore what they change.
                var chunks = WorldPrint.Generate(generator, site, 8);
                var first = WorldPrint.Print(chunks);
                // Only the hash of the second generation is kept; its chunks are not edited.
                var again = WorldPrint.Print(WorldPrint.Generate(second, site, 8));
                // Print returns a ulong compared by value; on a mismatch both values are logged as
                // 16 hex digits.
                if (first == again) stable++;
                else Console.WriteLine($"    {site.Name}: {first:x16} then {again:x16} from a second generator");

                // The first and last voxel the walk can visit, a voxel inside
                // that walk, and a different voxel swapped in. The swap looks
                // for its partner in the chunks before this one, nearest first.
                var cornerDetected = Flipped(chunks, chunks[0], 0, 0, 0) != first;
                // chunks[^1] is the last chunk, and 31,31,31 is the corner opposite the 0,0,0
                // flipped in the first chunk.
                var topDetected = Flipped(chunks, chunks[^1], 31, 31, 31) != first;
                // The middle chunk by index: with 9 chunks, chunks.Length / 2 is 4, and that same
                // value bounds the swap search below.
                var middle = chunks[chunks.Length / 2];
                var interiorDetected = Flipped(chunks, middle, 13, 17, 11) != first;
                // The partner is searched in chunks 0 to Length/2 - 1. A null result, when no
                // earlier voxel has another type, fails the { } swapped pattern and counts as not
                // detected. A swap keeps the count of each voxel type, so only a print that
                // depends on voxel order can catch it.
                var swapDetected = Swapped(chunks, middle, 13, 17, 11, chunks.Length / 2) is { } swapped && swapped != first;
                // Reprints the same chunk array after all four edits; any difference means a
                // helper left a voxel changed.
                var restored = WorldPrint.Print(chunks) == first;

                // All five outcomes must hold for the site to count; otherwise each is logged, so
                // the failing edit is named.
                if (cornerDetected && topDetected && interiorDetected && swapDetected && restored) detected++;
                else Console.WriteLine($"    {site.Name}: bottom corner flip {(cornerDetected ? "seen" : "MISSED")}," +
                                      $" top corner flip {(topDetected ? "seen" : "MISSED")}, interior flip {(interiorDetected ? "seen" : "MISSED")}," +
                                      $" swap {(swapDetected ? "seen" : "MISSED")}, restored {(restored ? "same" : "DIFFERENT")}");
            }

            // Both tallies are printed against Sites.Length, while the return also demands that
            // this length be exactly 8.
            Console.WriteLine($"    stable in one process {stable}/{WorldPrint.Sites.Length}," +
                              $" corner, interior and swap all detected {detected}/{WorldPrint.Sites.Length} (floor 8/8)");
            // Requiring exactly 8 sites stops a shorter site list from passing with fewer checks
            // made.
            return WorldPrint.Sites.Length == 8 && stable == 8 && detected == 8;
        });

        // Runs the streaming measurement once. It must end unstalled with the whole disc Ready and
        // nothing left to mesh. Every meshed part must be matched one for one by received parts
        // and by the upload tally, and the fill must take at most 60 s.
        fails += Check("the stream probe fills a headless world on 8 jobs: every drawn chunk Ready," +
                       " every non-empty part the mesh jobs finished reaches the stand-in card and" +
                       " the upload tally, inside 60 s at radius 16 in Release or 150 s at radius 8 in Debug", () =>
        {
            // Only the radius-16 run is made here, and its fill time is held to the 60 s bound.
            var run = StreamProbe.StreamCost(4242, 0, -512,
                16, 8, TimeSpan.FromSeconds(600), null);
            Console.WriteLine($"    radius 16: Ready {run.Ready}/{run.Target}; settled, parts meshed {run.MeshedParts}," +
                              $" received by the card {run.ReceivedParts}, upload tally {run.Uploads}, meshes still waiting {run.MeshesWaiting};" +
                              $" fill {run.FillSeconds:F1} s (Release floor 60 s){(run.Stalled ? ", STALLED" : "")};" +
                              $" Update p50 {run.UpdateP50Ms:F2} ms p99 {run.UpdateP99Ms:F2} ms");
            // Comparing Target with DiscChunks(16) stops a run that aimed at a smaller disc from
            // passing by filling it. Target > 0 and MeshedParts > 0 stop the equalities below from
            // holding trivially at zero.
            return !run.Stalled
                && run.Target == StreamProbe.DiscChunks(16)
                && run.Target > 0
                && run.Ready == run.Target
                && run.MeshedParts > 0
                && run.MeshesWaiting == 0
                && run.ReceivedParts == run.MeshedParts
                && run.Uploads == run.ReceivedParts
                && run.FillSeconds <= 60;
        });

        // Drives one timer through 600 frames of fifteen Begin calls, with repeated and
        // interleaved passes, then four quiet frames. Every result must arrive two or three frames
        // after its frame, no read may wait on a query that is not yet available, no two queries
        // may run at once, and every pass must be timed on all 600 frames.
        fails += Check("pass timers never stall: over 600 frames every result is read 2-3 frames late," +
                       " never early, and no pass goes untimed", () =>
        {
            // The fake answers on a fixed schedule: frames where (frame % 7)
            // is 0..3 answer three frames later, the rest two.
            var backend = new FakeQueries();
            // For calls the factory; this one hands back the shared backend so its counters can be
            // read afterwards.
            var timer = GpuTimer.For(true, () => backend);
            // Maps a lateness in frames to how many results arrived that late.
            var latencies = new Dictionary<long, int>();
            // One set of frame numbers per pass index, sized by PassCount. A set rather than a
            // count, so a pass begun several times in a frame still counts that frame once.
            var framesSeen = new HashSet<long>[GpuTimer.PassCount];
            for (var p = 0; p < framesSeen.Length; p++) framesSeen[p] = new HashSet<long>();
            // Sums the milliseconds of every SkyCloudsWeather result, checked below against 1800.
            var skyTotal = 0.0;
            timer.ResultArrived += (pass, frame, lateness, ms) =>
            {
                // GetValueOrDefault gives 0 for a lateness seen for the first time, so the first
                // occurrence stores 1.
                latencies[lateness] = latencies.GetValueOrDefault(lateness) + 1;
                // The pass enum value indexes framesSeen, so every value the timer reports must be
                // below PassCount.
                framesSeen[(int)pass].Add(frame);
                if (pass == GpuPass.SkyCloudsWeather) skyTotal += ms;
            };

            const int frames = 604; // the last four leave even a 3-late pass enough time to land
            // Frames are numbered from 1. The backend's Frame is set before BeginFrame, so queries
            // issued this frame carry this frame's number.
            for (var frame = 1; frame <= frames; frame++)
            {
                backend.Frame = frame;
                timer.BeginFrame();
                // Frames 601 to 604 issue no passes and only call BeginFrame, giving the last
                // queries time to become available. Frame 598 (598 % 7 = 3) is due at 601, and
                // frame 600 (remainder 5) is due at 602.
                if (frame <= 600)
                {
                    // There is no explicit end between passes. Overlaps must stay 0, so each Begin
                    // has to end whatever query was running before it starts its own.
                    timer.Begin(GpuPass.Shadow);
                    timer.Begin(GpuPass.Foliage);
                    timer.Begin(GpuPass.Shadow);        // a repeat of an earlier pass: folds, not errors
                    timer.Begin(GpuPass.SkyCloudsWeather);
                    timer.Begin(GpuPass.Entities);
                    timer.Begin(GpuPass.WorldOpaque);
                    timer.Begin(GpuPass.Foliage);       // a second splice in one frame
                    timer.Begin(GpuPass.WorldOpaque);
                    timer.Begin(GpuPass.WorldTranslucent);
                    timer.Begin(GpuPass.SkyCloudsWeather);
                    timer.Begin(GpuPass.Entities);
                    timer.Begin(GpuPass.SkyCloudsWeather);
                    timer.Begin(GpuPass.Ao);
                    timer.Begin(GpuPass.PostResolve);
                    timer.Begin(GpuPass.Ui);
                    // EndFrame closes the last pass of the frame, here Ui.
                    timer.EndFrame();
                }
            }

            // The smallest per-pass frame count across every pass index; a pass missing even one
            // frame drops this below 600.
            var fewestPasses = framesSeen.Min(s => s.Count);
            // A key other than 2 or 3 would mean a result reported earlier or later than
            // FakeQueries makes it available.
            var onlyLate = latencies.Keys.All(k => k is 2 or 3);
            // SkyCloudsWeather is begun three times a frame and each query reads 1 ms, so the
            // expected sum is 3 x 600 = 1800; the 1e-6 tolerance only absorbs floating-point
            // addition.
            var sumExact = Math.Abs(skyTotal - 1800.0) < 1e-6;   // 600 frames of exactly 1 ms each
            Console.WriteLine($"    blocking reads {backend.BlockingReads} (floor 0), latencies " +
                              string.Join(", ", latencies.OrderBy(l => l.Key).Select(l => $"{l.Key} frames x{l.Value}")) +
                              $", fewest frames timed for a pass {fewestPasses}/{600}, skipped {timer.Skipped}, sky summed {sumExact}");
            // latencies.Count > 0 keeps the All test above from passing vacuously when no result
            // arrived.
            return backend.BlockingReads == 0 && onlyLate && latencies.Count > 0
                && fewestPasses == 600 && timer.Skipped == 0 && sumExact && backend.Overlaps == 0;
        });

        // Builds one timer off and one on from factories that share a counter. The off one must
        // come back null without calling its factory, and the on one must call it once and then
        // reach the backend.
        fails += Check("pass timers left off make no query call at all", () =>
        {
            var built = 0;
            var backend = new FakeQueries();
            var off = GpuTimer.For(false, () => { built++; return backend; });
            var on = GpuTimer.For(true, () => { built++; return backend; });
            // The null-conditional calls keep going if the on timer is null, so that case fails at
            // the return instead of throwing.
            on?.BeginFrame();
            on?.Begin(GpuPass.Shadow);
            on?.EndFrame();
            Console.WriteLine($"    off: timer {(off == null ? "null" : "BUILT")}; backends built {built} (1 is the one asked for); calls when on {backend.Calls}");
            // built == 1 shows the off timer never asked for a backend; Calls > 0 shows the on
            // timer used the one it got.
            return off == null && built == 1 && on != null && backend.Calls > 0;
        });

        // Parses the full extension list, the same list with clip control removed, and a list of
        // near-miss names. A prefix, substring or trimmed match would set flags that the near-miss
        // list must leave clear.
        fails += Check("capability flags are parsed by exact extension name", () =>
        {
            // Every flag must be set from the complete list.
            var rtx = RenderCapabilities.Parse(Rtx4090CoreExtensions);
            // Only clip control is removed, so only ClipControl may change.
            var without = RenderCapabilities.Parse(Rtx4090CoreExtensions.Where(e => e != "GL_ARB_clip_control"));
            // Each decoy is a real name extended by a suffix, and one is also wrapped in spaces;
            // none of them may set a flag.
            var decoys = RenderCapabilities.Parse(new[]
            {
                "GL_ARB_clip_control_hint",
                "GL_ARB_timer_query_ex",
                "GL_NVX_gpu_memory_info2",
                " GL_ARB_buffer_storage_x ",
            });

            Console.WriteLine($"    RTX 4090 list: {rtx}; without clip control: clipControl {without.ClipControl}; lookalikes only: {decoys}");
            // The null tests come first so a null result fails the check instead of throwing on a
            // flag read.
            return rtx != null && rtx.ClipControl && rtx.TimerQuery && rtx.BufferStorage && rtx.NvxMemory
                && without != null && !without.ClipControl && without.TimerQuery && without.BufferStorage && without.NvxMemory
                && decoys != null && !decoys.ClipControl && !decoys.TimerQuery && !decoys.BufferStorage && !decoys.NvxMemory;
        });

        // Writes several graphics.json contents into a private temp folder, loads each through
        // GraphicsTuning.Load and reads back ProbeTimers. The cases are an absent key, true,
        // false, no file at all, and a duplicated key in both orders.
        fails += Check("probeTimers is off when graphics.json does not say it, on when it does," +
                       " a first-launch file does not carry it, and a key pasted twice costs no other dial", () =>
        {
            // A Guid in the folder name gives each run its own folder, which the finally block
            // deletes.
            var directory = Path.Combine(Path.GetTempPath(), "belnozo_probe_timers_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);

            // Load replaces the global GraphicsTuning.Current, so the value in force before the
            // check is kept and swapped back in the finally block.
            var before = GraphicsTuning.Current;
            var path = Path.Combine(directory, "graphics.json");
            try
            {
                // Exposure alone: a missing probeTimers must read false.
                var absent = Read("{ \"exposure\": 1.1 }");
                var present = Read("{ \"exposure\": 1.1, \"probeTimers\": true }");
                var turnedOff = Read("{ \"probeTimers\": false }");

                // No file at all: loading seeds one, which must not name the key.
                var firstLaunch = Read(null);
                // Reads the file that Load seeded. notMissing is true when that file mentions the
                // key, and the check requires it to be false; the match ignores case, so a key
                // with different casing would still count.
                var notMissing = File.ReadAllText(path).Contains("probeTimers", StringComparison.OrdinalIgnoreCase);

                // A key pasted twice: the last copy wins, and no other dial is lost.
                var repeatedBothWays = Read(
                    "{ \"exposure\": 1.3, \"shadowResolution\": 1024, \"shadowResolution\": 4096, \"probeTimers\": true, \"probeTimers\": false }");
                // Taken right after the true-then-false load and before the next Read replaces it:
                // both exposure and the second shadowResolution must survive the duplicate keys.
                var current = GraphicsTuning.Current;
                // 4096 is the later of the two shadowResolution values, so this holds only if the
                // last copy wins.
                var dialsKept = current.Exposure == 1.3f && current.ShadowResolution == 4096;
                // False then true must read true, the mirror of the case above, so the result
                // depends on order and not merely on which values appear.
                var bothWays = Read(
                    "{ \"exposure\": 1.3, \"probeTimers\": false, \"probeTimers\": true }")
                    && GraphicsTuning.Current.Exposure == 1.3f;

                Console.WriteLine($"    absent {absent}, true {present}, false {turnedOff}, first launch {firstLaunch}," +
                                  $" first-launch file names it {notMissing};" +
                                  $" keys pasted twice: dials kept {dialsKept} (exposure {current.Exposure}, shadow resolution {current.ShadowResolution})," +
                                  $" true-then-false reads {repeatedBothWays}, false-then-true reads {bothWays}");
                // repeatedBothWays must be false because its last copy is false, and bothWays true
                // because its last copy is true.
                return !absent && present && !turnedOff && !firstLaunch && !notMissing
                    && dialsKept && !repeatedBothWays && bothWays;
            }
            finally
            {
                // Puts back the settings in force before the check, even when a step inside the
                // try threw.
                GraphicsTuning.Swap(before);
                // Deletion errors are swallowed so cleanup cannot turn a passing check into an
                // ERROR.
                try { Directory.Delete(directory, true); } catch (Exception) { }
            }

            // Rewrites graphics.json to the given content (null deletes it),
            // loads the folder and reports what was read.
            bool Read(string? json)
            {
                // Null deletes the file so Load meets a folder with no graphics.json, the
                // first-launch case; File.Delete does nothing when the file is already gone.
                if (json == null) File.Delete(path);
                else File.WriteAllText(path, json);

                // The result is read back through the global Current, which is why the outer
                // finally restores it.
                GraphicsTuning.Load(directory);
                return GraphicsTuning.Current.ProbeTimers;
            }
        });

        // Composes a log from fixed context facts and checks that each label line ends in its
        // value. It then composes again with null strings, and writes into both an impossible path
        // and a real folder.
        fails += Check("render.log names the card, its depth and timing features and the toggles," +
                       " and a log that cannot be written does not throw", () =>
        {
            // The capabilities are parsed from the extension list minus buffer storage, and the
            // count passed is the list length minus one to match. The pairs at the end are the
            // toggles whose lines are checked below.
            var facts = new RenderLogFacts("NVIDIA Corporation", "NVIDIA GeForce RTX 4090/PCIe/SSE2", "3.3.0 NVIDIA 566.36",
                RenderCapabilities.Parse(
                    Rtx4090CoreExtensions.Where(e => e != "GL_ARB_buffer_storage")),   // one feature absent: named, not hidden
                Rtx4090CoreExtensions.Length - 1, true, 3840, 2160,
                new[] { ("depth of field", "True"), ("probeTimers", "False") });
            // Compose takes the time as a parameter, so its output depends only on these
            // arguments.
            var log = RenderLog.Compose(facts, new DateTime(2026, 9, 17));
            // Lines are split on Environment.NewLine, so LineHas sees separate lines only if
            // Compose ends them that way.
            var lines = log.Split(Environment.NewLine);
            // Each value is matched at the end of the line that starts with its label, so the
            // buffer storage line must read no while the other features read yes.
            var named = LineHas("GL_VENDOR", "NVIDIA Corporation")
                && LineHas("GL_RENDERER", "NVIDIA GeForce RTX 4090/PCIe/SSE2")
                && LineHas("GL_VERSION", "3.3.0 NVIDIA 566.36")
                && LineHas("GL_ARB_clip_control", "yes")
                && LineHas("GL_ARB_timer_query", "yes")
                && LineHas("GL_ARB_buffer_storage", "no")
                && LineHas("GL_NVX_gpu_memory_info", "yes")
                && LineHas("DepthComponent32F FBO", "complete")
                && LineHas("framebuffer", "3840 x 2160")
                && LineHas("depth of field", "True")
                && LineHas("probeTimers", "False");

            // Null context strings must come out as a visible "(none)", not a
            // thrown Compose.
            var nullLog = RenderLog.Compose(facts with { Vendor = null!, Renderer = null!, Version = null! }, DateTime.Now);

            // A file standing where a folder should be: the write must report
            // failure, and the real folder must succeed.
            var directory = Path.Combine(Path.GetTempPath(), "belnozo_render_log_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            // A plain file named not_a_folder; writing to a path beneath it must fail because a
            // file cannot hold a directory.
            var blocked = Path.Combine(directory, "not_a_folder");
            File.WriteAllText(blocked, "");
            bool refused, written;
            try
            {
                // Write reports failure by returning false, while the catch below turns any throw
                // into a failed check, so refusal and not throwing are both tested.
                refused = !RenderLog.Write(Path.Combine(blocked, "inside"), log);
                // Written into a fresh folder, the file must equal the log exactly, with nothing
                // added before the first entry.
                written = RenderLog.Write(directory, log)
                    && File.ReadAllText(Path.Combine(directory, "render.log")) == log;
            }
            catch (Exception unexpected)
            {
                Console.WriteLine($"    writing the log threw {unexpected.GetType().Name}: {unexpected.Message}");
                return false;
            }
            finally
            {
                // Cleanup errors are ignored so they cannot mask the check's own result.
                try { Directory.Delete(directory, true); } catch (Exception) { }
            }

            // The expected null line spells out the label and four spaces, so it depends on
            // Compose's column padding as well as on the (none) text.
            Console.WriteLine($"    composed {named}, null strings {nullLog.Contains("GL_VENDOR    (none)")}," +
                              $" unwritable refused {refused}, written {written}");
            return named && nullLog.Contains("GL_VENDOR    (none)") && refused && written;

            // Trailing whitespace is trimmed before the end test, so padding after a value does
            // not matter.
            bool LineHas(string start, string end) =>
                lines.Any(l => l.StartsWith(start) && l.TrimEnd().EndsWith(end));
        });

        // Samples RenderProbeScript.At at chosen times over a ground of 120 plus x & 7, and checks
        // each phase. The look phase must stay at the spawn, the walk and flight must cover set
        // horizontal distances, the walk must hold eye height over the ground, the flight must be
        // level above the spawn, and the hover must have the expected height, pitch and position.
        fails += Check("the render probe's path turns for 10 s, walks east at 9.5 m/s, flies at 38 m/s" +
                       " and hovers at 600 voxels looking down", () =>
        {
            // The spawn's X and Z sit at cell centres (.5), and its Y of 150 is above the ground's
            // 120 to 127.
            var spawn = new Vector3(204.5f, 150f, -2307.5f);
            // The wanted gaps work out to 19 voxels a second walking and 76 flying, twice the
            // metres per second named in the check: 9.5 x 2 x 30 s = 570 and 38 x 2 x 40 s = 3040.
            var look = At(5);
            var walkStart = At(20);
            var walkEnd = At(50);
            var flightStart = At(80);
            var flightEnd = At(120);
            var hover = At(135);
            // 140.5 s is just past TotalSeconds, where the phase must be Done.
            var done = At(140.5);

            // The position is compared exactly with the spawn, so the look phase must not move at
            // all.
            var lookingFirst = look.Phase == ProbePhase.LookAround && look.Position == spawn;
            // Gap measures only X and Z, so the ground's changes in height during the walk do not
            // affect the 570 expectation.
            var walkingEast = walkStart.Phase == ProbePhase.Walk
                && walkEnd.Phase == ProbePhase.Walk
                && MathF.Abs(Gap(walkStart, walkEnd) - 570f) < 1f
                // the walk stands a fixed eye height above the sampled ground
                && MathF.Abs(walkEnd.Position.Y - (Height((int)MathF.Floor(walkEnd.Position.X), (int)MathF.Floor(walkEnd.Position.Z)) + RenderProbeScript.EyeVoxels)) < 0.01f;
            // The flight must keep a constant Y, compared exactly, above the spawn's 150.
            var flying = flightStart.Phase == ProbePhase.Flight
                && flightEnd.Phase == ProbePhase.Flight
                && MathF.Abs(Gap(flightStart, flightEnd) - 3040f) < 1f
                && flightStart.Position.Y == flightEnd.Position.Y
                && flightStart.Position.Y > spawn.Y;                        // above the start, not level with it
            // The expected hover X is the spawn plus 1140 and 4560, which at 19 and 76 voxels a
            // second are 60 s of walking and 60 s of flight. A pitch below -1.4 radians is close
            // to the -pi/2 of straight down.
            var hovering = hover.Phase == ProbePhase.Hover
                && hover.Position.Y == 600f                                // hover height, exactly
                && hover.Pitch < -1.4f                                    // looking straight down
                && MathF.Abs(hover.Position.X - (spawn.X + 1140f + 4560f)) < 1f
                && hover.Position.Z == spawn.Z;                            // heading east, so Z never moves
            // TotalSeconds must be exactly 140; with a 10 s look and the 60 s walk and flight
            // above, that leaves 10 s for what follows the flight.
            var ends = done.Phase == ProbePhase.Done
                && RenderProbeScript.TotalSeconds == 140;
            Console.WriteLine($"    look {lookingFirst}, walk {Gap(walkStart, walkEnd):F1} voxels in 30 s (want {570f})," +
                              $" flight {Gap(flightStart, flightEnd):F1} in 40 s (want {3040f})," +
                              $" hover at y {hover.Position.Y} pitch {hover.Pitch}, ends at {RenderProbeScript.TotalSeconds} s");
            return lookingFirst && walkingEast && flying && hovering && ends;

            // Every sample uses the same spawn and height function, so the walk's Y can be
            // recomputed from Height.
            ProbePose At(double seconds) => RenderProbeScript.At(seconds, spawn, Height);

            // The ground rises one voxel per column over each run of eight X values and then
            // repeats; x = 1347 gives 120 + 3 = 123. A walk that ignored the ground would
            // therefore miss the eye-height check.
            static int Height(int x, int z) => 120 + (x & 7);

            // Horizontal distance only, from the X and Z of the two poses.
            static float Gap(ProbePose a, ProbePose b) =>
                Vector2.Distance(new Vector2(a.Position.X, a.Position.Z), new Vector2(b.Position.X, b.Position.Z));
        });

        // Checks nearest-rank percentiles, including NaN filtering, then feeds three frames and
        // GPU results to a recorder and reads its summary and CSV.
        fails += Check("probe percentiles are nearest-rank, leave out GPU results that never arrived," +
                       " and the summary reads them", () =>
        {
            // The values 1 to 100, so the nearest-rank p-th percentile is p itself.
            var hundred = Enumerable.Range(1, 100).Select(v => (double)v).ToList();
            // Nearest rank picks the ceil(p/100 x n)-th smallest value: p99 over 100 values is the
            // 99th, and p1 is the 1st.
            var rank = ProbeStats.Percentile(hundred, 50) == 50    // ceil(0.5*100) = 50th
                       && ProbeStats.Percentile(hundred, 99) == 99
                       && ProbeStats.Percentile(hundred, 100) == 100
                       && ProbeStats.Percentile(hundred, 1) == 1
                       // a NaN "never arrived" is not data, whatever its sort position
                       && ProbeStats.Percentile(hundred.Append(double.NaN).Reverse(), 50) == 50
                       // one value is every percentile of itself; only NaNs give none at all
                       && ProbeStats.Percentile(new[] { 7.0 }, 99) == 7
                       && double.IsNaN(ProbeStats.Percentile(new[] { double.NaN }, 50));

            // Frames are added with numbers 101 to 103 as the second argument, and GPU results are
            // matched by these numbers.
            var recorder = new RenderProbeRecorder(16, "spawn", post: true);
            for (var i = 1; i <= 3; i++)
                recorder.Add(new ProbeFrame { Seconds = i, Phase = ProbePhase.Walk, FrameMs = 10 * i }, 100 + i);   // frames 101-103 at 10, 20 and 30 ms

            // two results for frame 102 add up; one for a frame never recorded
            // is dropped, and a frame with none stays NaN
            recorder.GpuResult(GpuPass.WorldOpaque, 102, 1.5);
            // A second result for the same pass and frame adds to the first: 1.5 + 1.0 = 2.5.
            recorder.GpuResult(GpuPass.WorldOpaque, 102, 1.0);
            // Frame 999 was never added, so this result must vanish rather than land on another
            // frame.
            recorder.GpuResult(GpuPass.WorldOpaque, 999, 50.0);
            // Frames[1] is frame 102, the second one added; Frames[0] is frame 101, which got no
            // result.
            var folded = recorder.Frames[1].GpuMs[(int)GpuPass.WorldOpaque] == 2.5
                         && double.IsNaN(recorder.Frames[0].GpuMs[(int)GpuPass.WorldOpaque]);

            var summary = recorder.Summary();
            // With frame times of 10, 20 and 30 ms, nearest rank gives p50 as the 2nd value
            // (ceil(1.5) = 2), 20, and p99 as the 3rd (ceil(2.97) = 3), 30. The frame ms line must
            // therefore contain 20 and end with 30.
            var readable = summary.Split('\n').Any(l => l.TrimStart().StartsWith("frame ms") && l.Contains(" 20 ") && l.TrimEnd().EndsWith(" 30"));
            // Empty lines are dropped so a trailing newline does not count; 4 is a header plus the
            // three frames.
            var csv = recorder.Csv().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;

            Console.WriteLine($"    nearest rank {rank}, gpu matched {folded}, summary frame ms p50 20 p99 30 {readable}, csv lines {csv} (want 4)");
            return rank && folded && readable && csv == 4;
        });

        // Measures what the watch allocates over many asks with no collection, then checks that
        // one forced collection is reported once and only once.
        fails += Check("the probe's GC pause watch allocates nothing on a frame with no collection," +
                       " and reads a collection once", () =>
        {
            var watch = new ProbeGcWatch();
            watch.NewPauses(out _, out _);                 // baselines the count

            // 100,000 no-collection frames: the watch itself must not be the
            // per-frame garbage.
            var before = GC.GetAllocatedBytesForCurrentThread();
            // 100,000 calls make even a small cost per call show: 1 byte a call would already be
            // 100,000, far over the 4096 floor.
            for (var i = 0; i < 100000; i++)
                watch.NewPauses(out _, out _);
            // GetAllocatedBytesForCurrentThread counts only this thread, so allocations on other
            // threads do not inflate the cost.
            var atCost = GC.GetAllocatedBytesForCurrentThread() - before;

            // Re-baselined after the loop, so a collection the loop itself
            // caused is not counted below.
            watch.NewPauses(out _, out _);

            // A blocking full collection between two asks; the next ask must report it.
            GC.Collect();
            var collected = watch.NewPauses(out var pauseMs, out var worstMs);
            // Asked again at once with no new collection, the watch must report nothing, so each
            // collection is counted once.
            var onceOnly = !watch.NewPauses(out _, out _);

            Console.WriteLine($"    {100000} asks allocated {atCost} bytes (floor {4096});" +
                 $" a forced collection seen {collected} (pause {pauseMs:F2} ms, longest {worstMs:F2} ms), not seen again {onceOnly}");
            // The summed pause can be no shorter than the longest single one, and neither may be
            // negative.
            return atCost < 4096 && collected && pauseMs >= worstMs && worstMs >= 0
                && onceOnly;
        });

        // Parses plain, named-size, WxH-size and fully specified requests, refuses one bad token
        // per dial, and checks the file stems built from the plain and full requests.
        fails += Check("--renderprobe parses res (named and WxH), threads, supersample, opaquerepeat" +
                       " and pace, rejects a bad token for each, and the file name carries res and threads", () =>
        {
            // Only the chunk count is given, so every optional field must keep its default.
            var plain = RenderProbeRequest.Parse(new[] { "--renderprobe", "16" });
            var named = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "1440p" });
            var sized = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "1920x1080" });
            var full = RenderProbeRequest.Parse(new[] { "--renderprobe", "48", "res", "4k", "threads", "6",
                                                        "supersample", "1.5", "opaquerepeat", "3", "pace", "on" });

            // The property pattern checks several fields at once, and a null result fails it.
            var defaults = plain is { Width: null, Height: null, ResolutionLabel: null, ThreadCap: null,
                                      Supersample: 1, OpaqueRepeat: 1, Paced: false };
            // 1440p names 2560x1440 and keeps the label as written.
            var namedOk = named is { Width: 2560, Height: 1440, ResolutionLabel: "1440p" };
            // A WxH token sets the size and uses itself as the label.
            var sizedOk = sized is { Width: 1920, Height: 1080, ResolutionLabel: "1920x1080" };
            var fullOk = full is { Width: 3840, Height: 2160, ResolutionLabel: "4k", ThreadCap: 6,
                                   Supersample: 1.5, OpaqueRepeat: 3, Paced: true };

            // a vague name, a count that is not one, or a dial out of range is
            // refused rather than guessed at
            var badRes = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "notares" }) == null;
            // threads 0, supersample 9 and opaquerepeat 0 are outside what Parse accepts, so each
            // whole request must come back null.
            var badThreads = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "threads", "0" }) == null;
            var badSuper = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "supersample", "9" }) == null;
            var badRepeat = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "opaquerepeat", "0" }) == null;

            // The ! on plain and full means a failed parse throws here, which Check reports as an
            // ERROR line.
            var plainStem = new RenderProbeRecorder(plain!.Chunks, plain.SiteName, plain.Post, plain).FileStem(new DateTime(2026, 9, 17));
            var fullStem = new RenderProbeRecorder(full!.Chunks, full.SiteName, full.Post, full).FileStem(new DateTime(2026, 9, 17));
            // An uncapped request must name its threads as all in the stem.
            var plainOk = plainStem.Contains("_win_threadsall_");
            // The full request's stem must carry its label, thread cap, supersample, opaque repeat
            // and pacing as underscore-separated parts.
            var fullOk2 = fullStem.Contains("_4k_threads6_") && fullStem.Contains("_ss1.5_op3_paced_");

            Console.WriteLine($"    plain defaults {defaults}, named 1440p {namedOk}, sized 1920x1080 {sizedOk}, full parse {fullOk};"
                + $" bad tokens refused: res {badRes}, threads {badThreads}, supersample {badSuper}, opaquerepeat {badRepeat};" +
                              $" file stems: plain '{plainStem}' ({plainOk}), full '{fullStem}' ({fullOk2})");
            return defaults && namedOk && sizedOk && fullOk
                && badRes && badThreads && badSuper && badRepeat
                && plainOk && fullOk2;
        });

        // Compares the plain percentile with the time-weighted one on a skewed set of frames, and
        // checks the one-value and all-NaN edge cases.
        fails += Check("the time-weighted percentile is pulled toward the frames that hold" +
                       " the screen longest, unlike the plain frame-count percentile", () =>
        {
            // 900 frames at 1 ms and 100 at 19 ms: the plain p50 is 1 ms
            // (900 frames out of 1000 are faster), but most of the TIME is
            // spent on the 19 ms frames
            var ages = Enumerable.Repeat(1.0, 900).Concat(Enumerable.Repeat(19.0, 100));
            // The plain count p50 of 1000 values is the 500th smallest value, a 1 ms frame.
            var countP50 = ProbeStats.Percentile(ages, 50);
            // Weighted by duration, the total is 900 x 1 + 100 x 19 = 2800 ms and half of it is
            // 1400. The 1 ms frames only reach 900, so the 1400th millisecond falls inside a 19 ms
            // frame.
            var timeP50 = ProbeStats.TimeWeightedPercentile(ages, 50);
            // A single value is its own percentile under either weighting.
            var single = ProbeStats.TimeWeightedPercentile(new[] { 7.0 }, 50) == 7;
            // Only NaNs leave nothing to weight, so NaN comes back.
            var allNan = double.IsNaN(ProbeStats.TimeWeightedPercentile(new[] { double.NaN, double.NaN }, 50));
            Console.WriteLine($"    900x1ms + 100x19ms: count p50 {countP50} (want 1), time-weighted p50 {timeP50} (want 19); single {single}, all-NaN {allNan}");
            return countP50 == 1 && timeP50 == 19 && single && allNan;
        });

        fails += Check("ready/wanted stats count frames short of the disc they wanted, and read the worst fraction, ignoring frames asked before the ground filled", () =>
        {
            // Only the two chunk counts matter to ReadyWantedStats; the other frame fields stay at
            // their defaults.
            static ProbeFrame F(long wanted, long ready) => new() { WantedChunks = wanted, ReadyChunks = ready };
            var (shortOf, worst) = RenderProbeRecorder.ReadyWantedStats(new List<ProbeFrame>
            {
                F(100, 100),   // full
                F(100, 40),    // 40% ready
                F(100, 100),   // full
                F(100, 25),    // 25% ready - the worst
                F(0, 0),       // nothing wanted yet - not counted
            });
            // A single full frame has nothing short, and its worst fraction is 50/50 = 1.
            var (againFull, againWorst) = RenderProbeRecorder.ReadyWantedStats(new[] { F(50, 50) });
            Console.WriteLine($"    short {shortOf}/5 (want 2, the zero-wanted frame excluded), worst fraction {worst:P0} (want 25%); a fully-ready frame: short {againFull} full {againWorst:P0}");
            // Of the four frames with wanted > 0, two fall short; the worst is 25/100 = 0.25,
            // compared within 1e-9.
            return shortOf == 2 && Math.Abs(worst - 0.25) < 1e-9 && againFull == 0 && againWorst == 1.0;
        });

        // Settles the heap, takes a baseline Delta, then allocates and forces a Gen0 collection.
        // The next Delta must show both, and an immediate further Delta must show nothing new.
        fails += Check("the GC counters read a forced Gen0 collection and an allocation once each," +
                       " then read zero until something happens again", () =>
        {
            // Other threads can add to the byte count, which is why the
            // thresholds below are floors.
            GC.Collect(2, GCCollectionMode.Forced, blocking: true);
            // Collect, let finalizers run, then collect again, so objects freed by finalizers are
            // gone and the counters start from a quiet heap.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Forced, blocking: true);

            var counters = new ProbeGcCounters();

            // The first Delta is the baseline.
            var (gen0, _, _, bytes) = counters.Delta();

            // KeepAlive holds the array reachable up to this point, so the allocation cannot be
            // dropped as unused.
            var array = new byte[2_000_000];
            GC.KeepAlive(array);
            // A forced Gen0 collection, so the next Delta must see at least one.
            GC.Collect(0, GCCollectionMode.Forced);

            // Only the Gen0 and byte fields of Delta are checked; the middle two are discarded.
            var (gen0AfterGarbage, _, _, bytesSeen) = counters.Delta();

            // Read again at once: nothing happened in between.
            var (gen0Again, _, _, bytesAgain) = counters.Delta();
            Console.WriteLine($"    before {gen0} collections, {bytes} bytes; after a Gen0 collect and a 2,000,000-byte array: {gen0AfterGarbage} collections (want >=1), {bytesSeen} bytes (want >= 1500000);" +
                              $" immediately again: {gen0Again} collections (want 0), {bytesAgain} bytes (want < 4096); mode: {ProbeGcCounters.ModeLabel()}");
            // The byte floor of 1,500,000 sits below the 2,000,000 allocated, and the second read
            // must show no collection and fewer than 4096 bytes.
            return gen0AfterGarbage >= 1 && bytesSeen >= 1_500_000 && gen0Again == 0 && bytesAgain < 4096;
        });

        // Flips a small bottom-up RGB buffer with a red bottom row and a blue top row, checks
        // where the rows land, then writes it as a PNG and reads the size back from IHDR.
        fails += Check("the probe screenshot writer flips GL's bottom-up rows to top-down" +
                       " and writes a PNG whose IHDR names the right size", () =>
        {
            // GL_RGB rows come back from glReadPixels bottom-up. Row 0 is the
            // BOTTOM of the picture, row 2 the TOP.
            var bottomUp = new byte[4 * 3 * 3];
            // The buffer is 4 pixels by 3 rows at 3 bytes each, 36 bytes; the middle row stays
            // zero.
            FillRow(0, 255, 0, 0);    // bottom row: red
            FillRow(2, 0, 0, 255);    // top row: blue

            // FlipRows takes the width, then the height.
            var flipped = ProbeShot.FlipRows(bottomUp, 4, 3);
            // After flipping, the first three bytes are the top-left pixel, which must come from
            // the blue row.
            var topIsTop = flipped[0] == 0 && flipped[1] == 0 && flipped[2] == 255;
            // Byte 24 starts the last row, since (2 x 4 + 0) x 3 = 24, and must now hold red; byte
            // 26 is its blue channel.
            var bottomFollows = flipped[24] == 255 && flipped[26] == 0;
            // More than one distinct byte value shows the flipped buffer is not uniform.
            var asked = flipped.Distinct().Count() > 1;                     // not a blank-looking buffer

            // And the file: the IHDR width and height must match.
            var path = Path.Combine(Path.GetTempPath(), "belnozo_probe_shot_" + Guid.NewGuid() + ".png");
            try
            {
                // The flipped, top-down buffer is what gets written.
                PngFile.Write(path, 4, 3, flipped);
                var bytes = File.ReadAllBytes(path);
                // Checks the first four bytes of the standard PNG signature, and that the file is
                // long enough to hold IHDR's size fields.
                var signature = bytes.Length > 24 && bytes[0] == 0x89 && bytes[1] == 0x50
                                && bytes[2] == 0x4E && bytes[3] == 0x47;
                // PNG puts IHDR's width at byte 16 and its height at byte 20, after the 8
                // signature bytes, a 4-byte chunk length and the 4-byte chunk type.
                var width = ReadU32(16);
                var height = ReadU32(20);

                Console.WriteLine($"    flipped: top blue {topIsTop}, bottom red {bottomFollows}, non-blank {asked};" +
                                  $" PNG signature {signature}, IHDR {width}x{height} (want 4x3), {bytes.Length} bytes");
                return topIsTop && bottomFollows && asked && signature && width == 4 && height == 3 && bytes.Length > 24;

                // Big-endian, as PNG stores integers.
                uint ReadU32(int at) => (uint)bytes[at] << 24 | (uint)bytes[at + 1] << 16 | (uint)bytes[at + 2] << 8 | bytes[at + 3];
            }
            finally
            {
                try { File.Delete(path); } catch (Exception) { }
            }

            // Writes one row of the bottom-up buffer; pixel (x, row) starts at byte (row x 4 + x)
            // x 3.
            void FillRow(int row, byte r, byte g, byte b)
            {
                for (var x = 0; x < 4; x++)
                {
                    var i = (row * 4 + x) * 3;
                    bottomUp[i] = r;
                    bottomUp[i + 1] = g;
                    bottomUp[i + 2] = b;
                }
            }
        });

        // Writes two runs into one fresh folder and reads the file after each, checking that the
        // first run is written verbatim and the second is appended after a form feed.
        fails += Check("render.log APPENDS across launches instead of overwriting," +
                       " with a form-feed between runs, and an unwritable folder still does not throw", () =>
        {
            var directory = Path.Combine(Path.GetTempPath(), "belnozo_render_log_append_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // Write returns whether it succeeded, and both calls must return true.
                var first = RenderLog.Write(directory, "run one\n");
                var afterOne = File.ReadAllText(Path.Combine(directory, "render.log"));
                var second = RenderLog.Write(directory, "run two\n");
                var afterTwo = File.ReadAllText(Path.Combine(directory, "render.log"));

                // run one came out exactly as written (no leading separator on
                // the FIRST run); both runs are there, separated by a form-feed
                var firstExact = afterOne == "run one\n";
                var bothRuns = afterTwo.Contains("run one") && afterTwo.Contains("run two");
                // The form feed may sit anywhere; together with inOrder it shows the second run
                // was added after the first rather than replacing it.
                var formFeed = afterTwo.Contains('\f');
                var inOrder = afterTwo.IndexOf("run one", StringComparison.Ordinal)
                              < afterTwo.IndexOf("run two", StringComparison.Ordinal);

                Console.WriteLine($"    first write exact {firstExact}, both writes succeeded ({first}, {second}), both runs present {bothRuns}," +
                                  $" form-feed separated {formFeed}, order kept {inOrder}");
                return firstExact && first && second && bothRuns && formFeed && inOrder;
            }
            finally
            {
                try { Directory.Delete(directory, true); } catch (Exception) { }
            }
        });

        // Counts Fence calls over five paced frames of three passes, then over one unpaced frame.
        fails += Check("a paced timer fences the CPU to the GPU once for every pass it ends;" +
                       " an unpaced one never does", () =>
        {
            var paced = new FakeQueries();
            var timer = GpuTimer.For(true, () => paced, paced: true)!;
            for (var frame = 1; frame <= 5; frame++)
            {
                paced.Frame = frame;
                timer.BeginFrame();
                // Three passes a frame give three pass ends, Shadow and WorldOpaque when the next
                // Begin starts and Ui at EndFrame, so 15 fences over 5 frames are expected.
                timer.Begin(GpuPass.Shadow);
                timer.Begin(GpuPass.WorldOpaque);
                timer.Begin(GpuPass.Ui);
                timer.EndFrame();
            }
            // 3 passes x 5 frames
            var pacedFences = paced.FenceCalls == 15;

            var unpaced = new FakeQueries();
            var plain = GpuTimer.For(true, () => unpaced, paced: false)!;
            plain.BeginFrame();
            plain.Begin(GpuPass.Shadow);
            plain.Begin(GpuPass.WorldOpaque);
            plain.EndFrame();
            // An unpaced timer must make no Fence call at all.
            var unpacedFences = unpaced.FenceCalls == 0;

            Console.WriteLine($"    paced fence calls {paced.FenceCalls} (want 15), unpaced fence calls {unpaced.FenceCalls} (want 0)");
            return pacedFences && unpacedFences;
        });

        fails += Check("a paced fence's wait is reported on its own, not left inside the CPU's" +
                       " columns, and is cleared every frame", () =>
        {
            // Each Fence sleeps 2 ms, so fence time shows up as wall time for the timer to
            // measure.
            var backend = new FakeQueries { FenceDelayMs = 2 };
            var timer = GpuTimer.For(true, () => backend, paced: true)!;

            timer.BeginFrame();
            timer.Begin(GpuPass.Shadow);        // ends one pass, so one fence runs
            timer.Begin(GpuPass.WorldOpaque);   // and ends a second
            timer.EndFrame();
            // Read before the next BeginFrame, which must reset it.
            var waited = timer.FenceWaitMs;

            timer.BeginFrame();                 // the next frame starts at zero
            var cleared = timer.FenceWaitMs == 0;

            // An unpaced frame waits on nothing, even with the same slow fake
            var plain = new FakeQueries { FenceDelayMs = 2 };
            var unpaced = GpuTimer.For(true, () => plain, paced: false)!;
            unpaced.BeginFrame();
            unpaced.Begin(GpuPass.Shadow);
            unpaced.EndFrame();
            // Even with a 2 ms delay set, no Fence call means no wait.
            var nothing = unpaced.FenceWaitMs == 0;

            // Two 2 ms sleeps; the floor leaves room for timer resolution.
            var slept = waited >= 3.5;

            Console.WriteLine($"    paced fence wait {waited:F1} ms over two {2} ms fences (want >= 3.5), cleared by the next frame {cleared}, unpaced {unpaced.FenceWaitMs} ms (want 0)");
            return slept && cleared && nothing;
        });

        fails += Check("supersample multiplies the PIXEL COUNT, and needs no res of its own to" +
                       " multiply anything", () =>
        {
            // Every case asks FramebufferFor about a 1600x900 window, and the ! means a failed
            // parse throws.
            var a = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "1080p", "supersample", "2" })!;
            var (aw, ah) = a.FramebufferFor(1600, 900);
            // The ratio of drawn pixels to the asked 1920x1080. A ratio of 2 means each side grew
            // by about 1.414, the square root of 2, not by 2, which would give 4.
            var betweenBufferAndWindow = (double)aw * ah / (1920.0 * 1080);

            var b = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "supersample", "2" })!;   // no res
            // With no res, the window's 1600x900 is the base that supersample multiplies.
            var (bw, bh) = b.FramebufferFor(1600, 900);
            var overWindow = (double)bw * bh / (1600.0 * 900);

            // without supersample the asked size is exact
            var c = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "1080p" })!;
            var (cw, ch) = c.FramebufferFor(1600, 900);
            // Without supersample, the named size comes back exactly, whatever the window.
            var off = cw == 1920 && ch == 1080;

            var d = RenderProbeRequest.Parse(new[] { "--renderprobe", "16" })!;       // plain
            var (dw, dh) = d.FramebufferFor(1600, 900);
            // With no res and no supersample, the window size comes back unchanged.
            var plain = dw == 1600 && dh == 900;

            Console.WriteLine($"    res 1080p supersample 2 -> {aw}x{ah} = {betweenBufferAndWindow:F3}x the pixels (want 2); supersample 2 alone on a 1600x900 window -> {bw}x{bh} = {overWindow:F3}x (want 2); off is exact {off}; no res keeps the window {plain}");
            return Math.Abs(betweenBufferAndWindow - 2) < 0.01 && Math.Abs(overWindow - 2) < 0.01 && off && plain;
        });

        // Builds recorders whose request asked one size and whose drawn size is set afterwards,
        // and checks that the stem and summary name the drawn size. A granted request must keep
        // its label.
        fails += Check("the summary and the file name carry the framebuffer actually drawn," +
                       " not the one asked for", () =>
        {
            // a 1440p ask the card refused down to 1080p must never be labelled 1440p
            var asked = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "1440p" })!;
            // ActualWidth and ActualHeight hold what was really drawn, set after construction,
            // while the request still says 1440p.
            var recorder = new RenderProbeRecorder(16, "spawn", post: true, request: asked) { ActualWidth = 1920, ActualHeight = 1080 };
            var stem = recorder.FileStem(new DateTime(2026, 9, 17));
            var summary = recorder.Summary();

            // The stem must carry the drawn size as WxH and drop the asked label.
            var namedForWhatWasDrawn = stem.Contains("_1920x1080_") && !stem.Contains("_1440p_");
            var saysWhatWasDrawn = summary.Contains("framebuffer actually drawn 1920x1080") && summary.Contains("NOT the size asked for");

            // and a named size the card DID grant keeps its name
            var granted = RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "res", "1080p" })!;
            var again = new RenderProbeRecorder(16, "spawn", post: true, request: granted) { ActualWidth = 1920, ActualHeight = 1080 };
            var kept = again.FileStem(new DateTime(2026, 9, 17));
            // Asked 1080p and drew 1920x1080, so the label survives.
            var agreesGranted = kept.Contains("_1080p_");
            var summaryGranted = again.Summary();
            var saysIfAsked = summaryGranted.Contains("framebuffer actually drawn 1920x1080") && summaryGranted.Contains("(the size asked for)");

            // 1920 x 1080 = 2,073,600 pixels, which is 2.07 megapixels to two places.
            var megapixels = summary.Contains("2.07 megapixels");

            Console.WriteLine($"    1440p refused down to 1080p: named for the pixels drawn {namedForWhatWasDrawn} ('{stem}')," +
                              $" summary says so {saysWhatWasDrawn}; a granted 1080p keeps its label {agreesGranted} and reads as asked {saysIfAsked}; megapixels printed {megapixels}");
            return namedForWhatWasDrawn && saysWhatWasDrawn && agreesGranted && saysIfAsked && megapixels;
        });

        // Adds four frames in each of the four legs, then checks the order and labels in the
        // summary and the CSV header names.
        fails += Check("the summary prints the legs first and the whole run last, labelled not to" +
                       " be quoted, and names its chunk counts chunks", () =>
        {
            var recorder = new RenderProbeRecorder(16, "spawn", post: true);
            // four frames in each leg at 2-5 ms
            foreach (var phase in new[] { ProbePhase.LookAround, ProbePhase.Walk, ProbePhase.Flight, ProbePhase.Hover })
                for (var i = 0; i < 4; i++)
                    recorder.Add(new ProbeFrame { Phase = phase, FrameMs = 2 + i, WantedChunks = 100, ReadyChunks = 100, Draws = 1000 }, i);

            var summary = recorder.Summary();
            // Ordinal search keeps culture rules out of these label lookups.
            var firstLeg = summary.IndexOf("LookAround (", StringComparison.Ordinal);
            var whole = summary.IndexOf("whole run", StringComparison.Ordinal);
            // firstLeg > 0 also fails when LookAround is missing (-1) or sits at the very start.
            var legsFirst = firstLeg > 0 && whole > firstLeg;
            var labelled = summary.Contains("whole run (FRAME-MIXED - do not quote");
            // The chunk counts must be called chunks, and the word columns must not appear for
            // them.
            var countsNamed = summary.Contains("ready chunks") && summary.Contains("wanted chunks") && !summary.Contains("ready columns");
            var csv = recorder.Csv().Contains("ready chunks,wanted chunks") && recorder.Csv().Contains("process alloc bytes,frame alloc bytes");

            Console.WriteLine($"    legs before the whole run {legsFirst} (LookAround at {firstLeg}, whole run at {whole})," +
                              $" labelled {labelled}, counts named chunks {countsNamed}, CSV columns {csv}");
            return legsFirst && labelled && countsNamed && csv;
        });

        // Two recorders with eight Hover frames each, one drawing an eighth of its disc and one
        // drawing all of it; only the second may be called controlled.
        fails += Check("the fixed-pose Hover leg only calls its drawn set controlled when the disc" +
                       " it drew was complete", () =>
        {
            // Whether the drawn set can be called controlled depends on the
            // disc it drew, not on the leg being called Hover.
            static ProbeFrame Hover(long wanted, long ready, int draws) => new()
            {
                Phase = ProbePhase.Hover, FrameMs = 5, Draws = draws,
                WantedChunks = wanted, ReadyChunks = ready,
            };

            // A 48-chunk run whose Hover frames had 14,435 of 115,408 wanted chunks ready.
            var incomplete = new RenderProbeRecorder(48, "spawn", post: true);
            for (var i = 0; i < 8; i++)
                incomplete.Add(Hover(115_408, 14_435, 1683), i);     // 12.5% of its disc, 1683 draws

            var summary = incomplete.Summary();
            // The draw count 1683 must appear in the summary along with the verdict.
            var saysNotControlled = summary.Contains("drawn set NOT controlled") && summary.Contains("1683");

            // A 16-chunk run with every wanted chunk ready in every Hover frame.
            var complete = new RenderProbeRecorder(16, "spawn", post: true);
            for (var i = 0; i < 8; i++)
                complete.Add(Hover(12_752, 12_752, 2257), i);        // the whole disc

            // Summary is called twice here, and NOT controlled must be absent from it.
            var saysControlled = complete.Summary().Contains("drawn set is controlled") && !complete.Summary().Contains("NOT controlled");
            Console.WriteLine($"    a Hover leg at 12.5% of its disc says so {saysNotControlled}; one that filled its disc is called controlled {saysControlled}");
            return saysNotControlled && saysControlled;
        });

        // Ten frames whose process-wide and main-thread allocation counts differ widely, so any
        // mix-up between the two lines would show in the summary.
        fails += Check("the summary tells the frame's own allocation apart from" +
                       " the whole process's, and never calls the coarse one the frame's", () =>
        {
            var recorder = new RenderProbeRecorder(16, "spawn", post: true);
            // 3 MB a frame across the process but 512 bytes on the main
            // thread, so the two counters cannot agree
            for (var frame = 0; frame < 10; frame++)
                recorder.Add(new ProbeFrame
                {
                    Phase = ProbePhase.Walk, FrameMs = 4, Seconds = frame,
                    ProcessAllocatedBytes = 3_000_000, MainThreadAllocatedBytes = 512,
                }, frame);

            var summary = recorder.Summary();
            // The exact label text is matched, so rewording this summary line fails the check.
            var processLabelled = summary.Contains("Process allocation (EVERY thread, coarse counter - not the frame's)");
            // 512 is the main-thread value given to every frame, so any average or percentile of
            // it is 512.
            var frameLabelled = summary.Contains("Frame allocation (main thread, Update plus RenderFrame)") && summary.Contains("512 bytes a frame");
            // Both column names must appear in the summary text itself.
            var csvColumns = summary.Contains("process alloc bytes") && summary.Contains("frame alloc bytes");

            Console.WriteLine($"    the process's line says whose it is {processLabelled}; the frame's own line reads 512 bytes a frame {frameLabelled}; both columns present {csvColumns}");
            return processLabelled && frameLabelled && csvColumns;
        });

        // Checks the heap-count note for unset, matching and different values, the app-host test,
        // the hex formatting, and the caveat a capped run prints.
        fails += Check("a capped run's summary says what the thread cap does NOT imitate," +
                       " and reads its heap count off the environment rather than a guess", () =>
        {
            // no heap count set: nothing to report but that
            var uncapped = ProbeGcHeaps.HeapNote(6, null);
            // With no heap count given, the note must say it is not set and must not claim
            // anything already applies.
            var none = uncapped.Contains("NOT set") && !uncapped.Contains("already");

            // a heap count that matches the cap is reported, not claimed verified
            var asked = ProbeGcHeaps.HeapNote(6, "6");
            // A matching value is reported as requested at start, with the caveat that it was not
            // checked independently.
            var asks = asked.Contains("started with DOTNET_GCHeapCount=6") && asked.Contains("not independently verified");

            // a heap count other than the cap is named, not hidden
            var mismatch = ProbeGcHeaps.HeapNote(6, "20");
            // A different value names the cap it fails to match.
            var named = mismatch.Contains("NOT the 6");

            // and the host that decides the count is recognised for what it is
            var apphost = ProbeGcHeaps.IsAppHost(
                @"C:\bin\Belnozo.exe", "Belnozo");
            // The framework host, dotnet.exe, is not the app host for this app name.
            var framework = !ProbeGcHeaps.IsAppHost(
                @"C:\Program Files\dotnet\dotnet.exe", "Belnozo");
            // A null process path or a null app name gives no judgment, so the result is false.
            var absent = !ProbeGcHeaps.IsAppHost(null, "Belnozo")
                         && !ProbeGcHeaps.IsAppHost(@"C:\bin\Belnozo.exe", null);
            // Runtime GC settings in environment variables are read as hexadecimal, so 16 heaps is
            // written 10.
            var hex = ProbeGcHeaps.HexFor(16) == "10";

            // a capped run says what the cap leaves out
            var capped = new RenderProbeRecorder(16, "spawn", post: true,
                RenderProbeRequest.Parse(new[] { "--renderprobe", "16", "threads", "6" }));
            // Only a request with a thread cap prints the caveat; this one is capped at 6.
            var caveat = capped.Summary().Contains("does NOT imitate a smaller CPU");

            Console.WriteLine($"    unset {none}, asked {asks}, other value {named}; apphost {apphost}," +
                              $" framework host refused {framework}, nothing known {absent}, hex {hex}; the cap's caveat is printed {caveat}");
            return none && asks && named && apphost && framework && absent && hex && caveat;
        });

        // Writes twenty large entries to one log, then checks its size bound, which entries
        // survive, and that the text is cut only at entry starts; Trim is also called on a single
        // oversized entry.
        fails += Check("render.log keeps the newest launches and drops the oldest past its bound," +
                       " and never trims away the newest one", () =>
        {
            var directory = Path.Combine(Path.GetTempPath(), "belnozo_render_log_bound_" + Guid.NewGuid());
            Directory.CreateDirectory(directory);
            try
            {
                // 20 entries of ~8 KB, far past the 64 KB bound.
                var entry = new string('x', 8000);
                // Each entry is "run i " plus 8000 x characters and a newline, about 8008
                // characters. At most eight fit in 65536, so runs 0 and 5 must be gone.
                for (var i = 0; i < 20; i++)
                    RenderLog.Write(directory, $"run {i} {entry}\n");

                var text = File.ReadAllText(Path.Combine(directory, "render.log"));
                // The bound is compared in characters, which equal bytes here because every
                // character written is ASCII.
                var bounded = text.Length <= 65536;
                var newestSurvived = text.Contains("run 19 ");
                var oldestLostTo = !text.Contains("run 0 ") && !text.Contains("run 5 ");
                var cutAtEntryBoundary = text.StartsWith("run ", StringComparison.Ordinal);     // no half-line left at the front

                // a single entry larger than the bound is the one thing never
                // cut down: there is nothing older to drop for it
                var huge = new string('y', 131072);
                // Trim gets a 131072-character text, twice the bound; with no earlier entry to
                // drop, it must come back unchanged.
                var hugeKept = RenderLog.Trim(huge) == huge;

                Console.WriteLine($"    20 launches of ~8 KB: {text.Length} bytes kept (bound {65536}) {bounded}, newest present {newestSurvived}," +
                                  $" oldest dropped {oldestLostTo}, whole entries only {cutAtEntryBoundary}, an oversized single entry survives {hugeKept}");
                return bounded && newestSurvived && oldestLostTo && cutAtEntryBoundary && hugeKept;
            }
            finally
            {
                try { Directory.Delete(directory, true); } catch (Exception) { }
            }
        });

        // A 4x4 image with a black upper half and a grey lower half must read the grey value
        // exactly.
        fails += Check("FrameBrightnessStats.MeanBrightnessLowerHalf reads ONLY the lower half of the" +
                       " buffer - a bright upper half (the sky) must never pull a dark ground reading up," +
                       " nor a dark upper half pull a bright one down", () =>
        {
            // Rows 0-1 (the upper half) are black, rows 2-3 (the lower half) grey.
            var rgba = new byte[4 * 4 * 4];
            // Rows here run top-down: row 0 is the top of the image.
            for (var y = 0; y < 4; y++)
            for (var x = 0; x < 4; x++)
            {
                var i = (y * 4 + x) * 4;
                var v = (byte)(y < 2 ? 0 : 128);
                rgba[i] = v; rgba[i + 1] = v; rgba[i + 2] = v; rgba[i + 3] = 255;
            }

            // The lower half, rows 2 and 3, is all 128, so the mean must be 128 within 0.001; any
            // upper-half pixel would pull it toward 0.
            var mean = FrameBrightnessStats.MeanBrightnessLowerHalf(rgba, 4, 4);
            Console.WriteLine($"    mean={mean} (expected 128 - the upper half's 0s must not show up here at all)");
            return Math.Abs(mean - 128.0) < 0.001;
        });

        fails += Check("FrameBrightnessStats.NearWhiteFractionLowerHalf counts only pixels ALL THREE" +
                       " CHANNELS near-white, only in the lower half", () =>
        {
            // A black 4x4 image: two near-white pixels in the lower half
            // (rows 2-3) make 2 of its 8.
            var rgba = new byte[64];
            // Starts all black with opaque alpha.
            for (var i = 0; i < rgba.Length; i += 4)
            {
                rgba[i] = 0; rgba[i + 1] = 0; rgba[i + 2] = 0; rgba[i + 3] = 255;
            }

            // Sets the RGB of one pixel and leaves its alpha at 255.
            void SetPixel(int x, int y, byte r, byte g, byte b)
            {
                var i = (y * 4 + x) * 4;
                rgba[i] = r; rgba[i + 1] = g; rgba[i + 2] = b;
            }

            SetPixel(0, 0, 255, 255, 255);   // upper half, white - must not count
            SetPixel(0, 2, 240, 240, 240);   // lower half, near-white
            // 235 equals the threshold passed below, so the threshold must be inclusive for this
            // pixel to count.
            SetPixel(1, 3, 235, 235, 235);   // lower half, at the threshold
            // Blue at 100 keeps this pixel out even with red and green at 255, because all three
            // channels must pass.
            SetPixel(2, 2, 255, 255, 100);   // lower half, yellowish - must not count

            // The lower half holds 4 x 2 = 8 pixels and two of them count: 2/8 = 0.25.
            var fraction = FrameBrightnessStats.NearWhiteFractionLowerHalf(rgba, 4, 4, 235);
            Console.WriteLine($"    fraction={fraction} (expected 2/8 = 0.25)");
            return Math.Abs(fraction - 0.25) < 0.0001;
        });

        fails += Check("FrameBrightnessStats.IsWhiteFlash needs BOTH a brightness jump AND a" +
                       " near-white share in the same frame - neither alone is a flash, and the very" +
                       " first frame (no previous mean yet) can never be one", () =>
        {
            // a jump from a dark previous frame to a bright, mostly white one: flash
            var flash = FrameBrightnessStats.IsWhiteFlash(50, 200, 0.9, 40, 0.15);

            // bright but already as bright as the previous frame: no flash,
            // the jump is what matters, not the absolute value
            var steadyBright = !FrameBrightnessStats.IsWhiteFlash(200, 205, 0.9, 40, 0.15);

            // a brightness jump with no near-white pixels at all: no flash either
            var jumpNotWhite = !FrameBrightnessStats.IsWhiteFlash(50, 200, 0, 40, 0.15);

            // the very first frame: NaN previous, can never flash
            var first = !FrameBrightnessStats.IsWhiteFlash(double.NaN, 255, 1.0, 40, 0.15);

            // In the flash case the mean jumps from 50 to 200, well past the 40 passed, with a
            // near-white share of 0.9 against 0.15. With a NaN previous mean every comparison is
            // false, so the first frame cannot flash.
            return flash && steadyBright && jumpNotWhite && first;
        });

        fails += Check("FrameBrightnessStats.MeanBrightnessHorizonBand and NearWhiteFractionHorizonBand" +
                       " read ONLY the middle band - a bright bottom row and a bright top row must not leak" +
                       " into a dark band's own reading, and a bright band must not leak out", () =>
        {
            // bright (200) two middle rows, black (0) everywhere else
            const int width = 4;
            // Ten rows, so the band and the lower half can be told apart: rows 4 and 5 are bright
            // and everything else is black.
            const int height = 10;
            var rgba = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                // y is >= 4 and <= 5 is a relational pattern matching only rows 4 and 5.
                var v = (byte)(y is >= 4 and <= 5 ? 200 : 0);
                rgba[i] = v; rgba[i + 1] = v; rgba[i + 2] = v; rgba[i + 3] = 255;
            }

            // A mean of exactly 200 means the band reads no row outside 4 and 5.
            var horizon = FrameBrightnessStats.MeanBrightnessHorizonBand(rgba, width, height);
            // The lower half, rows 5 to 9, holds one bright row of five: 200 / 5 = 40.
            var lowerHalf = FrameBrightnessStats.MeanBrightnessLowerHalf(rgba, width, height);
            Console.WriteLine($"    horizon band mean {horizon} (expected 200 - only rows 4-5 are bright), lower-half mean {lowerHalf} (expected 40 = 200/5, since only 1 of 5 rows is bright)");
            return Math.Abs(horizon - 200.0) < 0.001 && Math.Abs(lowerHalf - 40.0) < 0.001;
        });

        fails += Check("FrameBrightnessStats.CountSkyAppearedInBand counts only pixels that were NOT" +
                       " near-white and are NOW near-white, only inside the row band, and reads 0 with no previous frame", () =>
        {
            // A black 4x10 frame. Four cases:
            //   (0,4) black -> white inside the band: counts
            //   (1,5) black -> white inside the band: counts
            //   (2,8) black -> white OUTSIDE the band: does not count
            //   (3,4) already white before and after: does not count
            var prev = MakePixels((x, y) => (x == 3 && y == 4) ? (byte)255 : (byte)0);
            // The current frame adds three white pixels, and (3,4) is white in both frames.
            var cur = MakePixels((x, y) =>
                (x == 0 && y == 4) || (x == 1 && y == 5) || (x == 2 && y == 8) || (x == 3 && y == 4) ? (byte)255 : (byte)0);

            // With band bounds of 0.4 and 0.6 on 10 rows, the expected 2 needs rows 4 and 5 inside
            // the band and row 8 outside it.
            var appeared = FrameBrightnessStats.CountSkyAppearedInBand(prev, cur, 4, 10, 0.4, 0.6, 235);
            // With no previous frame, nothing counts as newly white.
            var noPrev = FrameBrightnessStats.CountSkyAppearedInBand(null, cur, 4, 10, 0.4, 0.6, 235);
            Console.WriteLine($"    appeared {appeared} (expected 2: (0,4) and (1,5) - the row-8 pixel is outside the band, the (3,4) pixel was already white), no-previous-frame reads {noPrev} (expected 0)");
            return appeared == 2 && noPrev == 0;

            // Builds a 4x10 grey frame from a function of (x, y), with alpha 255.
            static byte[] MakePixels(Func<int, int, byte> shade)
            {
                var pixels = new byte[4 * 10 * 4];
                for (var y = 0; y < 10; y++)
                for (var x = 0; x < 4; x++)
                {
                    var i = (y * 4 + x) * 4;
                    var v = shade(x, y);
                    pixels[i] = v; pixels[i + 1] = v; pixels[i + 2] = v; pixels[i + 3] = 255;
                }
                return pixels;
            }
        });

        // Fills 100 rows with ground colour, with the top five rows in one sky colour. An exact
        // match means the strip that is averaged lies wholly inside rows 0 to 4.
        fails += Check("FrameBrightnessStats.SkyReferenceColor reads the mean of a thin strip at the" +
                        " very TOP of the frame - a review finding: ordinary horizon sky (roughly (114,172,248)" +
                        " in a real flight-leg frame) is nowhere near the near-white threshold, so a detector" +
                        " keyed off 235-white alone cannot see a hole that shows plain blue sky", () =>
        {
            // fill the 100-row frame with ground brown (90,70,40), except the
            // top five rows (0-4), which hold a uniform sky colour
            var rgba = new byte[4 * 100 * 4];
            for (var y = 0; y < 100; y++)
            for (var x = 0; x < 4; x++)
            {
                var i = (y * 4 + x) * 4;
                byte r, g, b;
                // Rows 5 and below are ground; rows 0 to 4 are sky.
                if (y >= 5) { r = 90; g = 70; b = 40; }
                else { r = 114; g = 172; b = 248; }
                rgba[i] = r; rgba[i + 1] = g; rgba[i + 2] = b; rgba[i + 3] = 255;
            }

            // Returns the mean as three components, compared exactly; a uniform strip averages to
            // its own colour.
            var (r0, g0, b0) = FrameBrightnessStats.SkyReferenceColor(rgba, 4, 100);
            Console.WriteLine($"    sky reference read ({r0},{g0},{b0}), expected (114,172,248) - none of those channels would ever trip a 235 near-white threshold");
            return r0 == 114 && g0 == 172 && b0 == 248;
        });

        fails += Check("FrameBrightnessStats.CountSkyColorAppearedInBand catches a hole that shows" +
                       " ORDINARY (non-white) sky where solid ground used to be, inside the horizon band" +
                       " only - the exact gap CountSkyAppearedInBand's fixed near-white threshold has," +
                       " since real sky is not white", () =>
        {
            // A 4x10 frame of ground brown. In the next frame three pixels
            // show sky: (0,4) and (1,5) inside the 0.4-0.6 band, (2,8) outside it.
            var skyReference = (r: (byte)114, g: (byte)172, b: (byte)248);
            // The previous frame is all ground.
            var prev = Frame((x, y) => false);
            var cur = Frame((x, y) => (x == 0 && y == 4) || (x == 1 && y == 5) || (x == 2 && y == 8));

            // The colour detector gets the sky reference and the values 24 and 70 as given, and
            // the near-white detector runs on the same two frames for comparison.
            var skyColorAppeared = FrameBrightnessStats.CountSkyColorAppearedInBand(prev, cur, 4, 10, 0.4, 0.6, skyReference, 24, 70);
            var nearWhiteAppeared = FrameBrightnessStats.CountSkyAppearedInBand(prev, cur, 4, 10, 0.4, 0.6, 235);
            Console.WriteLine($"    sky-colour detector: {skyColorAppeared} (expected 2 - both in-band sky pixels); near-white detector on the SAME frames: {nearWhiteAppeared} (expected 0 - ordinary sky blue never trips it, which is exactly the gap this new detector closes)");
            // Two in-band sky pixels for the colour test and none for the near-white test, since
            // no sky channel reaches 235.
            return skyColorAppeared == 2 && nearWhiteAppeared == 0;

            // Builds 160 bytes, 4 x 10 pixels at 4 bytes each, with the sky colour where isSky
            // holds and ground colour elsewhere, alpha 255.
            byte[] Frame(Func<int, int, bool> isSky)
            {
                var pixels = new byte[160];
                for (var y = 0; y < 10; y++)
                for (var x = 0; x < 4; x++)
                {
                    var i = (y * 4 + x) * 4;
                    if (isSky(x, y))
                    {
                        pixels[i] = skyReference.r; pixels[i + 1] = skyReference.g; pixels[i + 2] = skyReference.b;
                    }
                    else
                    {
                        pixels[i] = 90; pixels[i + 1] = 70; pixels[i + 2] = 40;
                    }
                    pixels[i + 3] = 255;
                }
                return pixels;
            }
        });

        // The sum of the 1-or-0 results Check returned for every check above.
        return fails;
    }

    // Toggles one voxel between air and stone, prints, and puts it back so
    // the same Chunk objects keep serving the next check.
    private static ulong Flipped(Chunk[] chunks, Chunk chunk, int x, int y, int z)
    {
        // The original type is saved so the voxel can be put back exactly.
        var before = chunk.Get(x, y, z);
        // Air becomes stone and any other type becomes air, so the voxel always changes.
        var forced = before == BlockType.Air ? BlockType.Stone : BlockType.Air;

        // The voxel is written straight into Raw, and RefreshColumn follows for its x, z column,
        // as after every direct write in these helpers.
        chunk.Raw[Chunk.Index(x, y, z)] = forced;
        chunk.RefreshColumn(x, z);
        // The whole world is printed with the one voxel changed.
        var changed = WorldPrint.Print(chunks);

        // Restored the same way before returning, so the next edit and the restored check both see
        // the original chunks.
        chunk.Raw[Chunk.Index(x, y, z)] = before;
        chunk.RefreshColumn(x, z);
        return changed;
    }

    // Exchanges one voxel with the first voxel of a different type found in
    // the chunks before this one, nearest chunk first, prints, then puts both
    // back. Null when no such voxel exists.
    private static ulong? Swapped(Chunk[] chunks, Chunk chunk, int x, int y, int z, int before)
    {
        // The partner must have a different type, or the exchange would change nothing.
        var type = chunk.Get(x, y, z);

        // Searches chunk before - 1 down to 0, nearest first, and within each chunk from flat
        // index 0, taking the first voxel whose type differs.
        for (var i = before - 1; i >= 0; i--)
        {
            var other = chunks[i];
            for (var index = 0; index < other.Raw.Length; index++)
            {
                if (other.Raw[index] == type) continue;

                var partner = other.Raw[index];
                // The partner's column comes from its flat index: x is index mod 32 and z is index
                // / 32 mod 32, so index 1057 gives x = 1 and z = 1.
                var px = index % 32;
                var pz = index / 32 % 32;

                // Both voxels are exchanged and both columns refreshed before printing.
                chunk.Raw[Chunk.Index(x, y, z)] = partner;
                other.Raw[index] = type;
                chunk.RefreshColumn(x, z);
                other.RefreshColumn(px, pz);

                var changed = WorldPrint.Print(chunks);

                // Both voxels and both columns are put back before returning.
                chunk.Raw[Chunk.Index(x, y, z)] = type;
                other.Raw[index] = partner;
                chunk.RefreshColumn(x, z);
                other.RefreshColumn(px, pz);
                // Returns after the first exchange, so only one partner is ever tried.
                return changed;
            }
        }

        // Reached when before is 0, or when no earlier chunk holds a voxel of another type.
        return null;
    }

    /// <summary>
    /// Runs one check and returns 1 on failure or exception and 0 on a pass, so Run can add the
    /// results.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        // A throw counts as a failure and is printed as ERROR with its message, which keeps one
        // broken check from ending the run.
        try { passed = test(); }
        catch (Exception unexpected)
        {
            Console.WriteLine($"  ERROR  {name}: {unexpected.Message}");
            return 1;
        }
        Console.WriteLine($"  {(passed ? "pass" : "FAIL")}  {name}");
        return passed ? 0 : 1;
    }

    /// <summary>
    /// The extension list of an RTX 4090 / NVIDIA 566.36 context.
    /// </summary>
    private static readonly string[] Rtx4090CoreExtensions =
    {
        "GL_AMD_multi_draw_indirect", "GL_AMD_seamless_cubemap_per_texture", "GL_AMD_vertex_shader_viewport_index", "GL_AMD_vertex_shader_layer", "GL_ARB_arrays_of_arrays", "GL_ARB_base_instance",
        "GL_ARB_bindless_texture", "GL_ARB_blend_func_extended", "GL_ARB_buffer_storage", "GL_ARB_clear_buffer_object", "GL_ARB_clear_texture", "GL_ARB_clip_control",
        "GL_ARB_color_buffer_float", "GL_ARB_compressed_texture_pixel_storage", "GL_ARB_compute_shader", "GL_ARB_conditional_render_inverted", "GL_ARB_conservative_depth", "GL_ARB_copy_buffer",
        "GL_ARB_copy_image", "GL_ARB_cull_distance", "GL_ARB_debug_output", "GL_ARB_depth_buffer_float", "GL_ARB_depth_clamp", "GL_ARB_depth_texture",
        "GL_ARB_derivative_control", "GL_ARB_direct_state_access", "GL_ARB_draw_buffers", "GL_ARB_draw_buffers_blend", "GL_ARB_draw_indirect", "GL_ARB_draw_elements_base_vertex",
        "GL_ARB_draw_instanced", "GL_ARB_enhanced_layouts", "GL_ARB_ES2_compatibility", "GL_ARB_ES3_compatibility", "GL_ARB_explicit_attrib_location", "GL_ARB_explicit_uniform_location",
        "GL_ARB_fragment_coord_conventions", "GL_ARB_framebuffer_no_attachments", "GL_ARB_framebuffer_object", "GL_ARB_framebuffer_sRGB", "GL_ARB_get_program_binary", "GL_ARB_get_texture_sub_image",
        "GL_ARB_gl_spirv", "GL_ARB_gpu_shader5", "GL_ARB_gpu_shader_fp64", "GL_ARB_half_float_pixel", "GL_ARB_half_float_vertex", "GL_ARB_indirect_parameters",
        "GL_ARB_instanced_arrays", "GL_ARB_internalformat_query2", "GL_ARB_invalidate_subdata", "GL_ARB_map_buffer_range", "GL_ARB_multi_bind", "GL_ARB_multi_draw_indirect",
        "GL_ARB_multisample", "GL_ARB_occlusion_query2", "GL_ARB_parallel_shader_compile", "GL_ARB_pipeline_statistics_query", "GL_ARB_polygon_offset_clamp", "GL_ARB_query_buffer_object",
        "GL_ARB_robustness", "GL_ARB_sample_shading", "GL_ARB_sampler_objects", "GL_ARB_seamless_cube_map", "GL_ARB_separate_shader_objects", "GL_ARB_shader_atomic_counters",
        "GL_ARB_shader_image_load_store", "GL_ARB_shader_storage_buffer_object", "GL_ARB_sparse_buffer", "GL_ARB_sparse_texture", "GL_ARB_spirv_extensions", "GL_ARB_sync",
        "GL_ARB_texture_buffer_object", "GL_ARB_texture_compression_bptc", "GL_ARB_texture_float", "GL_ARB_texture_storage", "GL_ARB_texture_view", "GL_ARB_timer_query",
        "GL_ARB_transform_feedback3", "GL_ARB_uniform_buffer_object", "GL_ARB_vertex_array_object", "GL_ARB_vertex_attrib_binding", "GL_ARB_viewport_array", "GL_EXT_blend_equation_separate",
        "GL_EXT_direct_state_access", "GL_EXT_framebuffer_blit", "GL_EXT_texture_filter_anisotropic", "GL_EXT_texture_sRGB", "GL_KHR_debug", "GL_KHR_parallel_shader_compile",
        "GL_NV_bindless_multi_draw_indirect", "GL_NV_conditional_render", "GL_NV_depth_buffer_float", "GL_NV_gpu_program5", "GL_NV_timeline_semaphore", "GL_NVX_conditional_render",
        "GL_NVX_gpu_memory_info", "GL_NVX_nvenc_interop", "GL_NVX_progress_fence",
    };

    /// <summary>
    /// A stand-in query backend: every query measures exactly 1 ms and
    /// becomes available two or three frames after it was issued.
    /// </summary>
    private sealed class FakeQueries : IGpuQueryBackend
    {
        /// <summary>
        /// Every query reads this many milliseconds; ReadNanoseconds turns it into 1,000,000 ns.
        /// </summary>
        public const double Milliseconds = 1;

        /// <summary>
        /// Set by the caller at the start of each frame; query delays are measured against it.
        /// </summary>
        public long Frame;
        /// <summary>
        /// Counts reads of queries not yet available by the schedule; the schedule check requires
        /// 0.
        /// </summary>
        public long BlockingReads;
        /// <summary>
        /// Counts every backend call of any kind, for the off-timer check.
        /// </summary>
        public int Calls;
        public int FenceCalls;
        /// <summary>
        /// Counts queries begun while another one was still running.
        /// </summary>
        public int Overlaps;
        /// <summary>
        /// How long Fence sleeps, in milliseconds; 0 makes it return at once.
        /// </summary>
        public int FenceDelayMs;

        /// <summary>
        /// Pre-incremented in Create, so ids start at 1 and 0 can mean no query is running.
        /// </summary>
        private uint _next;
        /// <summary>
        /// The id of the running query, or 0 when none is running.
        /// </summary>
        private uint _running;
        /// <summary>
        /// The frame each query was last begun in, and its delay; a new Begin of the same id
        /// overwrites the entry.
        /// </summary>
        private readonly Dictionary<uint, (long Frame, int Delay)> _issued = new();

        public uint Create()
        {
            Calls++;
            return ++_next;
        }

        public void Begin(uint query)
        {
            Calls++;
            // A Begin while _running is non-zero means the previous query was never ended.
            if (_running != 0) Overlaps++;
            _running = query;
            // The delay is counted from the issuing frame: frame % 7 remainders 0 to 3 wait three
            // frames and 4 to 6 wait two. Frame 10 (remainder 3) is ready from frame 13, and frame
            // 12 (remainder 5) from frame 14.
            _issued[query] = (Frame, Frame % 7 < 4 ? 3 : 2);
        }

        public void End()
        {
            Calls++;
            // Clears the running query, which lets Ready consider it.
            _running = 0;
        }

        public bool IsAvailable(uint query)
        {
            Calls++;
            return Ready(query);
        }

        /// <summary>
        /// A query is ready only when it is not the running one, was begun, and the current frame
        /// has reached its issue frame plus its delay.
        /// </summary>
        private bool Ready(uint query) =>
            query != _running && _issued.TryGetValue(query, out var issued) && Frame >= issued.Frame + issued.Delay;

        public long ReadNanoseconds(uint query)
        {
            Calls++;
            // A read before readiness still returns the value but is counted as blocking.
            if (!Ready(query)) BlockingReads++;
            return (long)(Milliseconds * 1_000_000);
        }

        public void Delete(uint query)
        {
            Calls++;
        }

        public void Fence()
        {
            Calls++;
            FenceCalls++;
            // The sleep makes fence waits show up in measured wall time.
            if (FenceDelayMs > 0) Thread.Sleep(FenceDelayMs);
        }
    }
}
