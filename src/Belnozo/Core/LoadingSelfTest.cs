/*
 * Runs the loading screens' self-checks with no window, then offers a single-frame PNG render for
 * what the checks cannot judge. Run feeds each named lambda to Check, which prints pass or FAIL,
 * turns a thrown exception into a failure and adds one to the failure count. The checks drive
 * LoadingPace, LaunchProgress, Arrival and LoadingTimes with a simulated clock or fixed frame
 * ticks rather than real time, so every result repeats from run to run. The last checks queue a
 * frame on a UiRenderer and read its quads back through QueuedForChecks. LoadingShot queues one
 * frame the same way and hands it to UiShot.Write.
 */
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// `--selftest=loading`: the loading screens, without a window.
///
/// These are the loading pins: how the bars are paced, the launch's steps, an arrival's plate,
/// the times kept beside the game save and read back, and the loading bar's size and position
/// on the canvas. `--shot=loading[:launch|new|return|card[:<percent>]]` draws a frame to PNG
/// for eyes a pin cannot speak for.
/// </summary>
public static class LoadingSelfTest
{
    /// <summary>
    /// One frame at 60 Hz, in seconds; every simulated tick below advances by this much.
    /// </summary>
    const float Frame = 1f / 60f;

    public static int Run()
    {
        // Each Check returns 0 or 1, so this ends as the number of failed checks, which Run
        // returns.
        int failures = 0;

        failures += Check("a wait paced by the clock never fills its stretch by itself, and slows rather than stops", () =>
        {
            float last = -1f;
            // 20001 samples 0.05 s apart cover 1000 s, far past the 6 s the wait claims to need,
            // so both the slowing and the hold below full get exercised.
            for (int step = 0; step <= 20000; step++)
            {
                float elapsed = step * 0.05f;
                float shown = LoadingPace.Waited(elapsed, expected: 6);
                if (shown < last) { Console.WriteLine($"    went backwards at {elapsed:F2} s: {last} then {shown}"); return false; }
                // Held just under full until the work says it is done: a moving bar it could not yet fill is the inching it exists not to be.
                if (shown > 0.98f) { Console.WriteLine($"    stood at {shown} after {elapsed:F2} s of a wait that was still running"); return false; }
                if (shown >= 1.0) { Console.WriteLine($"    stood at {shown} after {elapsed:F2} s of a wait that was still running"); return false; }
                last = shown;
            }
            // A wait that takes exactly its expected time must stand at 0.9, within 0.0001.
            float onTime = LoadingPace.Waited(6f, expected: 6);
            if (MathF.Abs(onTime - 0.9f) > 0.0001f)
            { Console.WriteLine($"    a wait exactly as long as expected stood at {onTime}, not {0.9f}"); return false; }
            // Three equal 6 s spans, 0-6, 6-12 and 12-18: the second must cover less than the
            // first, and the third must still cover more than nothing.
            float early = LoadingPace.Waited(6f, expected: 6) - LoadingPace.Waited(0f, expected: 6);
            float firstHalfLater = LoadingPace.Waited(12f, expected: 6) - LoadingPace.Waited(6f, expected: 6);
            float secondHalfLater = LoadingPace.Waited(18f, expected: 6) - LoadingPace.Waited(12f, expected: 6);
            // A wait that overruns what it said should slow down and keep moving - it must never stop.
            if (firstHalfLater >= early || secondHalfLater <= 0)
            { Console.WriteLine($"    spans covered {early:F3}, {firstHalfLater:F3}, {secondHalfLater:F3} - a long wait must slow down and keep moving"); return false; }
            return true;
        });

        failures += Check("the drawn bar chases where it should be: never backwards, never past it, and it gets there", () =>
        {
            // A fixed seed keeps the 5000 random targets the same on every run.
            Random random = new(26);
            float drawn = 0;
            for (int i = 0; i < 5000; i++)
            {
                float toward = random.NextSingle();
                float now = LoadingPace.Chase(drawn, toward, Frame);
                // When the target is below the drawn value the bar must hold; otherwise it may
                // rise up to the target, plus 1e-6 for float rounding, but no further.
                if (now < drawn || now > MathF.Max(drawn, toward) + 1e-6f)
                { Console.WriteLine($"    from {drawn} toward {toward} it drew {now}"); return false; }
                drawn = now;
            }
            // The case it was built for: a finished load reporting that all that is left is a little while.
            float shown = 0; int frames = 0;
            // The 600-frame cap only ends the loop if the bar never arrives; the check then
            // demands full within 45 frames (0.75 s) but not in one.
            while (shown < 1 && frames < 600) { shown = LoadingPace.Chase(shown, 1, Frame); frames++; }
            if (shown < 1 || frames > 45)
            { Console.WriteLine($"    an empty bar told it was full reached {shown} in {frames} frames - it should be there within 45"); return false; }
            if (frames == 1) return Say("    the bar jumped the whole way in one frame - a stage finishing early should run, not jump");
            return true;
        });

        failures += Check("the launch's bar only ever moves forward, and is full only when the launch is", () =>
        {
            double clock = 0;
            // An in-memory store, so the times this launch teaches are read back below without any
            // file.
            LoadingTimes times = LoadingTimes.InMemory();
            // The clock lambda reads the local clock, so advancing that variable is how simulated
            // time passes for the progress object.
            LaunchProgress progress = new(times, "launch.world", () => clock);
            // Through the steps in order, as Boot takes them - each taking as long as the plan gives it.
            float reachedSoFar = 0;
            double worldStart = 0;
            foreach ((LaunchProgress.Step step, string line, float seconds) in LaunchProgress.Plan)
            {
                // The clock at the World step is kept so the split of time between content and
                // world can be checked after Finish.
                if (step == LaunchProgress.Step.World) worldStart = clock;
                progress.Begin(step);
                // Each step must leave the bar no lower than before and still short of full, since
                // only Finish may fill it.
                if (progress.Done < reachedSoFar || progress.Done >= 1f)
                { Console.WriteLine($"    {step} put the bar at {progress.Done} after {reachedSoFar}"); return false; }
                if (progress.Line != line)
                    return Say($"    {step} said {progress.Line}, not its own line");
                reachedSoFar = progress.Done;
                // Each step is charged at least 0.1 s, so a step planned at zero seconds still
                // moves the clock.
                clock += MathF.Max(seconds, 0.1f);
            }
            // Then waiting on the renderer while it builds - which takes as long as it takes.
            for (int i = 0; i < 1000; i++)
            {
                clock += 0.1;
                progress.Waiting("CARVING THE RIVERS");
                if (progress.Done < reachedSoFar || progress.Done >= 1f)
                { Console.WriteLine($"    {clock:F1} s in, waiting, the bar went from {reachedSoFar} to {progress.Done}"); return false; }
                reachedSoFar = progress.Done;
            }
            progress.Finish();
            if (progress.Done != 1f) return Say($"    a finished launch left the bar at {progress.Done}");
            // Finish must have taught launch.content the time up to the World step and
            // launch.world the remainder, each within 0.01 s.
            float content = times.Expect("launch.content"), worldWaited = times.Expect("launch.world");
            return (MathF.Abs(content - (float)worldStart) < 0.01f && MathF.Abs(worldWaited - (float)(clock - worldStart)) < 0.01f)
                ? true
                : Say($"    a launch of {worldStart:F1} s of steps and {clock - worldStart:F1} s of world taught {content:F1} s and {worldWaited:F1} s");
        });

        failures += Check("the launch's steps are listed in the order Boot takes them, each with its own line", () =>
        {
            (LaunchProgress.Step Step, string Line, float Seconds)[] plan = LaunchProgress.Plan;
            // Enum.GetValues lists the steps in the enum's value order, which the plan must match
            // entry for entry.
            LaunchProgress.Step[] taken = Enum.GetValues<LaunchProgress.Step>();
            if (plan.Length != taken.Length)
                return Say($"    {plan.Length} lines for {taken.Length} steps");
            for (int i = 0; i < plan.Length; i++)
            {
                if (plan[i].Step != taken[i]) return Say($"    entry {i} is {plan[i].Step}, not {taken[i]}");
                if (plan[i].Line.Length == 0) return Say($"    {plan[i].Step} says nothing");
            }
            // Any repeated line makes Distinct count fewer entries than the plan holds.
            return plan.Select(p => p.Line).Distinct().Count() == plan.Length
                ? true
                : Say("    two steps say the same thing - the screen would look stuck between them");
        });

        failures += Check("an arrival closes over the title before its world is built, and lifts only once the bar is full", () =>
        {
            Arrival arrival = Arrival.IntoNewWorld(LoadingTimes.InMemory());
            float bar = 0;
            // The closing loop gives up after 120 frames, two simulated seconds, so a plate that
            // never closes fails rather than hangs.
            int frame = 0, safety = 120;

            // Closing. The plate thins only one way.
            float before = 0;
            // Frame is post-incremented in the condition, so it counts the passes taken when the
            // loop ends.
            while (!arrival.Closed && frame++ < safety)
            {
                if (arrival.PlateAlpha < before) return Say("    the plate thinned while it was closing");
                if (arrival.PlateAlpha >= 1) return Say("    the plate was solid before the arrival said it had closed");
                before = arrival.PlateAlpha;
                arrival.Tick(Frame);
            }
            // Closed must be reached with the plate fully opaque; a closed arrival with a thinner
            // plate fails.
            if (!arrival.Closed || arrival.PlateAlpha < 1) return Say($"    after {frame} frames closed = {arrival.Closed}, plate {arrival.PlateAlpha}");

            arrival.Reach(Arrival.Stage.Shaping);
            for (int i = 0; i < 120; i++)
            {
                arrival.Tick(Frame);
                if (!Monotonic("carving the rivers") || arrival.PlateAlpha < 1) return false;
            }
            arrival.Reach(Arrival.Stage.Placing);
            // Reach must restart the per-stage frame count, which the lifting check below relies
            // on through StageSeconds.
            if (arrival.StageTicks != 0) return Say("    a new stage began with frames already counted");
            for (int i = 0; i < 60; i++)
            {
                arrival.Tick(Frame);
                if (!Monotonic("finding the road") || arrival.PlateAlpha < 1) return false;
            }
            arrival.Reach(Arrival.Stage.Streaming);
            for (int i = 0; i < 30; i++)
            {
                // Streamed is held at zero so the bar moves only on its own pacing while no ground
                // reports as built.
                arrival.Streamed = 0;
                arrival.Tick(Frame);
                if (!Monotonic("waiting for the ground") || arrival.PlateAlpha < 1) return false;
            }
            // All ground built is what lets the arrival lift.
            arrival.Streamed = 1;
            if (!arrival.MayLift) return Say("    all the ground built, and the arrival would not lift");
            // The bar must still be short of 95% here, or the lift test below could not catch a
            // plate lifting before the bar fills.
            if (arrival.Shown > 0.95f) return Say($"    the bar was already at {arrival.Shown:P0} - this check needs it short of the end");

            // Lifting. The plate only starts to go once the bar is full, or once it has waited a beat.
            arrival.Reach(Arrival.Stage.Lifting);
            before = 1;
            // Ten simulated seconds at most; the loop stops as soon as the arrival reports Lifted.
            for (frame = 0; !arrival.Lifted && frame < 60 * 10; frame++)
            {
                arrival.Tick(Frame);
                if (!Monotonic("lifting")) return false;
                if (arrival.PlateAlpha > before) return Say("    the plate came back while it was lifting");
                // The plate may start to thin only once the bar reads at least 99.9% or the stage
                // has run 0.4 s.
                if (arrival.PlateAlpha < 1 && arrival.Shown < 0.999f && arrival.StageSeconds < 0.4f)
                    return Say($"    the plate started to lift off a bar at {arrival.Shown:P0}");
                before = arrival.PlateAlpha;
            }
            if (!arrival.Lifted || arrival.PlateAlpha > 0) return Say($"    after {frame} frames the plate still stood at {arrival.PlateAlpha}");
            // The number of frames the lift took is compared against this ceiling.
            float most = 61.999996f;
            return frame <= most ? true : Say($"    the plate took {frame} frames to lift - at most {most:F0}");

            // A local function sharing the captured bar value: it fails on any drop and otherwise
            // raises the mark to the current reading.
            bool Monotonic(string where)
            {
                if (arrival.Shown < bar) return Say($"    the bar went back from {bar} to {arrival.Shown} {where}");
                bar = arrival.Shown;
                return true;
            }
        });

        failures += Check("an arrival's bar never outruns a wait that has not finished", () =>
        {
            LoadingTimes times = LoadingTimes.InMemory();
            Arrival arrival = Arrival.IntoNewWorld(times);
            // The fractions of the bar owned by each stage come from the expected times in the
            // same store the arrival was built with.
            float rivers = times.Expect("arrival.rivers");
            float spawn = times.Expect("arrival.spawn");
            float stream = times.Expect("arrival.stream");
            float total = rivers + spawn + stream;
            while (!arrival.Closed) arrival.Tick(Frame);

            arrival.Reach(Arrival.Stage.Shaping);
            // 240 × 60 frames is four simulated minutes, far beyond any default expectation, yet
            // the bar must stay short of the rivers' share.
            for (int i = 0; i < (int)(240 * 60); i++) arrival.Tick(Frame);
            if (arrival.Shown >= rivers / total)
                return Say($"    four minutes of rivers took the bar to {arrival.Shown}, past {rivers / total}");

            arrival.Reach(Arrival.Stage.Placing);
            for (int i = 0; i < (int)(240 * 60); i++) arrival.Tick(Frame);
            if (arrival.Shown >= (rivers + spawn) / total)
                return Say($"    four minutes of road took the bar to {arrival.Shown}, past {(rivers + spawn) / total}");

            // Streaming counts what is real: half the ground built.
            arrival.Reach(Arrival.Stage.Streaming);
            // Half the ground built should put the bar at the end of the first two shares plus
            // half the stream share, within 0.01 once 5 s have let it settle.
            arrival.Streamed = 0.5f;
            for (int i = 0; i < 5 * 60; i++) arrival.Tick(Frame);
            // For example, with rivers 4, spawn 2 and stream 4 this is (4 + 2 + 2) / 10 = 0.8.
            float expected = (rivers + spawn + stream * 0.5f) / total;
            if (MathF.Abs(arrival.Shown - expected) > 0.01f)
                return Say($"    half the ground built drew the bar at {arrival.Shown}, not {expected}");
            return arrival.MayLift ? Say("    the plate would lift with half the ground built and time to spare") : true;
        });

        failures += Check("an arrival never waits for the ground for ever", () =>
        {
            Arrival arrival = Arrival.BackTo("Save 1", LoadingTimes.InMemory());
            arrival.Reach(Arrival.Stage.Streaming);
            int frames = 0;
            // Ground never arrives; the loop stops once MayLift turns true, or after 3600 frames.
            while (!arrival.MayLift && frames < 60 * 60) { arrival.Streamed = 0; arrival.Tick(Frame); frames++; }
            float waited = frames * Frame;
            // 12.05 allows up to a few frames past the 12 s cap, given how frames are counted
            // against Frame.
            return arrival.MayLift && waited <= 12.05f
                ? true
                : Say($"    with no ground coming the plate was still up after {waited:F1} s (cap {12f} s)");
        });

        failures += Check("nothing asks the ground while an arrival's rivers are drawn or its road is found", () =>
        {
            // With no arrival in progress the ground must be free to answer.
            if (!Arrival.GroundAnswers(null))
                return Say("    with no arrival at all the ground may not be asked");
            Arrival arrival = Arrival.IntoNewWorld(LoadingTimes.InMemory());
            foreach (Arrival.Stage stage in Enum.GetValues<Arrival.Stage>())
            {
                // Reach is only ever called forward, so the first stage, which the arrival already
                // stands at, is checked without a call.
                if (stage > arrival.Now) arrival.Reach(stage);
                // The ground may answer at every stage except Shaping and Placing.
                if (Arrival.GroundAnswers(arrival) != (stage is not (Arrival.Stage.Shaping or Arrival.Stage.Placing)))
                    return Say($"    at {stage} the ground {(Arrival.GroundAnswers(arrival) ? "may" : "may not")} be asked");
            }
            return true;
        });

        failures += Check("how long each wait took is kept beside the game, halfway to each new run, and a torn file is the defaults", () =>
        {
            // A fresh folder named by a GUID's 32 hex digits per run, so nothing left by an
            // earlier run is read; the finally deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "bw-loading-check-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "loading-times.json");
            try
            {
                // A file left torn by a crash means the defaults, not an exception, and not '0'.
                float defaultRivers = LoadingTimes.Defaults["arrival.rivers"];
                // JSON cut off after the first value, as a crash mid-write would leave it.
                File.WriteAllText(file, "{ \"arrival.rivers\": 3.5, ");
                if (LoadingTimes.Load(folder).Expect("arrival.rivers") != defaultRivers)
                    return Say("    a torn file was read as if it said something");
                // '-4' and an absurd wait are both believed about nothing - and what sits beside
                // them is kept, not thrown away for them.
                File.WriteAllText(file, "{ \"arrival.rivers\": -4, \"arrival.spawn\": 1e9, \"arrival.stream\": 3 }");
                LoadingTimes read = LoadingTimes.Load(folder);
                if (read.Expect("arrival.rivers") != defaultRivers ||
                    read.Expect("arrival.spawn") != LoadingTimes.Defaults["arrival.spawn"]
                    || read.Expect("arrival.stream") != 3)
                    return Say("    a negative or absurd wait was believed, or a sensible one beside it was not");

                // Halfway to each new run; a first run is taken as it is.
                read.Record("arrival.stream", 5);
                // The 6 for rivers must come back as 6 after the round trip through Save and Load.
                read.Record("arrival.rivers", 6);
                read.Record("arrival.spawn", float.NaN); // a NaN is believed about nothing
                read.Save();
                LoadingTimes back = LoadingTimes.Load(folder);
                if (back.Expect("arrival.stream") != 4) return Say($"    3 s then 5 s came back as {back.Expect("arrival.stream")}, not halfway");
                if (back.Expect("arrival.rivers") != 6) return Say($"    a first run of 6 s came back as {back.Expect("arrival.rivers")}");
                if (back.Expect("arrival.spawn") != LoadingTimes.Defaults["arrival.spawn"]) return Say("    a NaN wait was written down");

                // A wait is believed up to two minutes - never that it returned an hour later.
                back.Record("arrival.unpack", 3600);
                return back.Expect("arrival.unpack") <= 120 ? true : Say("    an hour-long wait was believed");
            }
            finally { try { Directory.Delete(folder, true); } catch (Exception) { } }
        });

        failures += Check("every word a loading screen says is one the font can draw", () =>
        {
            List<string> lines =
            [
                "LOADING", "BELNOZO",
                "CARVING THE RIVERS", "FINDING THE ROAD", "FINDING THE GROUND",
            ];
            // The launch plan's own lines are added so that any step's line is checked too.
            lines.AddRange(LaunchProgress.Plan.Select(p => p.Line));
            foreach (Arrival arrival in new[] { Arrival.IntoNewWorld(LoadingTimes.InMemory()), Arrival.BackTo("Save 46", LoadingTimes.InMemory()) })
            {
                lines.Add(arrival.Eyebrow);
                lines.Add(arrival.Name);
                foreach (Arrival.Stage stage in Enum.GetValues<Arrival.Stage>())
                {
                    // Every stage's line is collected by walking the arrival forward through them,
                    // as in the ground check above.
                    if (stage > arrival.Now) arrival.Reach(stage);
                    lines.Add(arrival.Line);
                }
            }
            // NN% draws at the widest the bar can be.
            for (int percent = 0; percent <= 100; percent++) lines.Add(LoadingScreen.Percent(percent / 100f));
            foreach (string line in lines)
                foreach (char ch in line)
                    if (ch != ' ' && BitmapFont.IndexOf(ch) == BitmapFont.IndexOf(' '))
                        return Say($"    '{ch}' in \"{line}\" would be drawn as a blank");
            return true;
        });

        failures += Check("the loading bar stands exactly where the byline card's rule does, and fills in proportion", () =>
        {
            UiRenderer renderer = new();
            Widgets widgets = new(renderer);
            // The texture U of the tab cell, which picks out solid-filled quads among those
            // queued.
            float solid = UiRenderer.CellU('\t');

            // The card's own rule: a full-cell horizontal line over 100 px wide.
            renderer.Begin(1920, 1080);
            new MainMenu(widgets, new SettingsPage(widgets), null)
                .DrawSplash(1920, 1080, 3.5f);
            // The first solid quad at most 2 px tall and over 100 px wide is taken as the card's
            // rule; FirstOrDefault yields a zero-width quad when there is none.
            UiRenderer.QueuedQuad rule = renderer.QueuedForChecks().FirstOrDefault(q => q.U == solid && q.H <= 2 && q.W > 100);
            if (rule.W == 0) return Say("    the byline card has no rule to line the bar up with");

            foreach (float fill in new[] { 0.25f, 0.5f, 1f })
            {
                renderer.Begin(1920, 1080);
                LoadingScreen.Draw(widgets, 1920, 1080, "LOADING", "BELNOZO", "CARVING THE RIVERS", fill, 1f, 0);
                // Solid quads 4 px tall are the bar: the first queued is the track, and the fill
                // is told apart by the Accent colour.
                List<UiRenderer.QueuedQuad> bars = renderer.QueuedForChecks().Where(q => q.U == solid && q.H == 4).ToList();
                if (bars.Count == 0) return Say("    no bar was drawn");
                UiRenderer.QueuedQuad track = bars[0];
                if (MathF.Abs(track.X - rule.X) > 0.01f || MathF.Abs(track.Y - rule.Y) > 0.01f || MathF.Abs(track.W - rule.W) > 0.01f)
                    return Say($"    the bar stands at ({track.X}, {track.Y}) {track.W} wide; the card's rule at ({rule.X}, {rule.Y}) {rule.W} wide");
                UiRenderer.QueuedQuad filled = bars.FirstOrDefault(q => q.Colour == Widgets.Accent);
                // The fill must start at the track's left edge and be its width times the fill
                // within half a pixel, so 0.25 on a 400 px track gives 100 px.
                if (MathF.Abs(filled.W - track.W * fill) > 0.5f || filled.X != track.X)
                    return Say($"    at {fill:P0} the fill is {filled.W} of {track.W}");
            }
            return true;
        });

        failures += Check("the loading screen covers the whole canvas, and a long save name stays on it", () =>
        {
            UiRenderer renderer = new();
            Widgets widgets = new(renderer);
            // Standard, ultrawide and 4:3 canvases, each drawn with an oversized save name.
            foreach ((int width, int height) in new[] { (1920, 1080), (2580, 1080), (1920, 1440) })
            {
                renderer.Begin(width, height);
                LoadingScreen.Draw(widgets, width, height,
                    "RETURNING TO", "THE LONGEST SAVE NAME ANYBODY HAS EVER TYPED INTO A BOX, AND THEN SOME MORE OF IT",
                    "PUTTING EVERYTHING BACK", 0.5f, 1, 0);
                List<UiRenderer.QueuedQuad> quads = renderer.QueuedForChecks();

                // The first quad queued must be the plate, covering the whole canvas at full
                // opacity.
                UiRenderer.QueuedQuad plate = quads[0];
                if (plate.X != 0 || plate.Y != 0 || plate.W != width || plate.H != height || plate.Colour != MainMenu.PlateWith(1))
                    return Say($"    at {width}x{height} the first thing drawn was not the plate over the whole canvas");
                // Only horizontal bounds are checked, with 0.01 px of slack on the right edge.
                foreach (UiRenderer.QueuedQuad quad in quads)
                    if (quad.X < 0 || quad.X + quad.W > width + 0.01f)
                        return Say($"    at {width}x{height} something was drawn from {quad.X} to {quad.X + quad.W}, off the canvas");
            }
            return true;
        });

        return failures;
    }

    /// <summary>
    /// Prints the reason and returns false, so a failing check can return it directly.
    /// </summary>
    static bool Say(string why) { Console.WriteLine(why); return false; }

    static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A throwing check is reported as a failure instead of stopping the checks after it.
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}

/// <summary>
/// `--shot=loading[:launch|new|return|card[:<percent>]]` - one presentation of the screen, to
/// PNG, for what its pins cannot speak for.
/// </summary>
internal static class LoadingShot
{
    public static int Run(string[] args)
    {
        // args[1] names the screen, args[2] the fill and args[3] the output path; each falls back
        // when absent.
        string which = args.Length > 1 ? args[1].ToLowerInvariant() : "launch";
        // The fill is parsed with the invariant culture, so '0.5' reads the same everywhere, then
        // clamped to 0-1; a missing or unparsable value gives 0.42.
        float percent = args.Length > 2 && float.TryParse(args[2], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float p)
            ? Math.Clamp(p, 0f, 1f) : .42f;
        string path = args.Length > 3 ? args[3] : "loading_" + which + ".png";

        UiRenderer renderer = new();
        Widgets widgets = new(renderer);
        renderer.Begin(1920, 1080);

        switch (which)
        {
            case "launch":
                (LaunchProgress.Step Step, string Line, float Seconds)[] plan = LaunchProgress.Plan;
                // The launch line is the plan step at that fraction: 0.42 over six steps picks
                // index 2, and a full bar is clamped to the last step.
                string line = plan[Math.Min(plan.Length - 1, (int)(percent * plan.Length))].Line;
                LoadingScreen.Draw(widgets, 1920, 1080, "LOADING", "BELNOZO", line, percent, 1f, .6);
                break;
            case "new":
            case "return":
                Arrival arrival = which == "new" ? Arrival.IntoNewWorld(LoadingTimes.InMemory()) : Arrival.BackTo("Save 46", LoadingTimes.InMemory());
                // Placing is drawn, so the shot shows that stage's line beneath the eyebrow and
                // name.
                arrival.Reach(Arrival.Stage.Placing);
                LoadingScreen.Draw(widgets, 1920, 1080, arrival.Eyebrow, arrival.Name, arrival.Line, percent, 1f, .6);
                break;
            case "card":
                new MainMenu(widgets, new SettingsPage(widgets), null).DrawSplash(1920, 1080, 3.5f);
                break;
            default:
                // An unknown name returns 1 without writing a file.
                Console.WriteLine($"no loading screen called {which} - launch, new, return or card");
                return 1;
        }

        // Renders the queued frame at 1920 × 1080 into the PNG at path.
        UiShot.Write(renderer, 1920, 1080, path);
        Console.WriteLine($"wrote {path}");
        return 0;
    }
}
