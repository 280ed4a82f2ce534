/*
 * Collects per-frame probe measurements during a render run and writes them out at the end as a
 * CSV of every frame and a text summary of percentiles. Frames are also indexed by timer frame, so
 * GPU timings that arrive later can be added to the frame that submitted them. Add must therefore
 * run before GpuResult for the same timer frame, or that GPU time is dropped. The static Columns
 * list and Values must keep the same order, because Csv and WriteStats pair them by index. Write
 * names both files with FileStem, then fills them from Csv and Summary.
 */
using System.Diagnostics;
using System.Globalization;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Accumulates probe frames in memory and writes them once at the end.
/// </summary>
public sealed class RenderProbeRecorder
{
    /// <summary>
    /// Keeps Add order; Summary takes the run length from the first and last entries' Seconds.
    /// </summary>
    private readonly List<ProbeFrame> _frames = new();
    /// <summary>
    /// A repeated timer frame replaces the mapping, so later GPU results go to the newer frame,
    /// while _frames keeps both.
    /// </summary>
    private readonly Dictionary<long, ProbeFrame> _byTimerFrame = new();

    public RenderProbeRecorder(int chunks, string site, bool post, RenderProbeRequest? request = null)
    {
        Chunks = chunks;
        Site = site;
        Post = post;
        Request = request;
    }

    public int Chunks { get; }
    public string Site { get; }
    public bool Post { get; }
    public RenderProbeRequest? Request { get; }

    /// <summary>The framebuffer's own size once it has been measured, else 0.</summary>
    public int ActualWidth { get; set; }

    public int ActualHeight { get; set; }

    /// <summary>
    /// The resolution the run actually drew at, when it drew at something other than the size it
    /// was asked for, else null.
    /// </summary>
    public string? ActualResolutionLabel
    {
        get
        {
            // An unmeasured size (0) yields null, so FileStem falls back to the request's label.
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return null;
            }

            (int width, int height)? asked = Request?.FramebufferFor(ActualWidth, ActualHeight);
            // With no request, asked is null and any measured size produces a label. For example,
            // if asked comes back as 1920x1080 and 1280x720 was drawn, the label is "1280x720"; if
            // it matches the drawn size, the label is null.
            return asked != null && asked.Value.width == ActualWidth && asked.Value.height == ActualHeight
                ? null
                : $"{ActualWidth}x{ActualHeight}";
        }
    }

    /// <summary>Total GC pause time, in milliseconds.</summary>
    public double GcPauseTotalMs { get; set; }
    public double GcPauseMaxMs { get; set; }
    public IReadOnlyList<ProbeFrame> Frames => _frames;
    public List<string> Notes { get; } = new();

    public void Add(ProbeFrame frame, long timerFrame)
    {
        _frames.Add(frame);
        // A duplicate timer frame overwrites the lookup entry but still appends a second frame.
        _byTimerFrame[timerFrame] = frame;
    }

    /// <summary>Routes a GPU duration to the frame that submitted it.</summary>
    public void GpuResult(GpuPass pass, long timerFrame, double ms)
    {
        // A timer frame that was never added is ignored silently.
        if (_byTimerFrame.TryGetValue(timerFrame, out ProbeFrame? frame))
        {
            // The pass's integer value is the index into GpuMs. NaN marks that no result has
            // arrived yet: the first result replaces it, and later ones for the same pass and
            // frame add up. For example, NaN then 0.4 gives 0.4, and a further 0.3 gives 0.7.
            ref double slot = ref frame.GpuMs[(int)pass];
            slot = double.IsNaN(slot) ? ms : slot + ms;
        }
    }

    public string FileStem(DateTime at)
    {
        // Priority: the drawn size (only when it differs from the asked size), then the request's
        // label, then "win".
        string res = ActualResolutionLabel ?? Request?.ResolutionLabel ?? "win";
        string th = Request?.ThreadCap is { } n ? $"threads{n}" : "threadsall";
        // Every knob that differs from its default is suffixed onto the stem.
        string extra = "";
        if (Request is { } q)
        {
            if (q.Supersample != 1.0)
            {
                // The invariant "0.##" format turns 1.5 into "1.5" and 2 into "2", always with a
                // point and never a comma.
                extra += "_ss" + q.Supersample.ToString("0.##", CultureInfo.InvariantCulture);
            }

            if (q.OpaqueRepeat != 1)
            {
                extra += $"_op{q.OpaqueRepeat}";
            }

            if (q.Upscaler != "off")
            {
                extra += "_dlss-" + q.Upscaler;
            }

            if (q.Paced)
            {
                extra += "_paced";
            }
        }

        // For example, 200 chunks, site "my site!", post off and no request give
        // "renderprobe_200_my_site__postoff_win_threadsall_" followed by the yyyyMMdd_HHmmss
        // timestamp.
        return $"renderprobe_{Chunks}_{Safe(Site)}_post{(Post ? "on" : "off")}_{res}_{th}{extra}_{at:yyyyMMdd_HHmmss}";
    }

    /// <summary>
    /// Every character that is not a letter, digit or hyphen becomes an underscore, so the length
    /// stays the same.
    /// </summary>
    private static string Safe(string name) =>
        new(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());

    /// <summary>
    /// The order here must match Columns exactly: six timings, then one GpuMs entry per pass, then
    /// the counters. Booleans become 1 or 0, and NaN entries pass through unchanged.
    /// </summary>
    private static IEnumerable<double> Values(ProbeFrame f)
    {
        var list = new List<double> { f.FrameMs, f.CpuWorldMs, f.CpuSubmitMs, f.SubmitOnlyMs, f.FenceWaitMs, f.ProbeOverheadMs };
        list.AddRange(f.GpuMs);
        list.Add(f.Draws);
        list.Add(f.Triangles);
        list.Add(f.Uploads);
        list.Add(f.UploadMs);
        list.Add(f.VramUsedMb);
        list.Add(f.ProcessRamMb);
        list.Add(f.Gen0Collections);
        list.Add(f.Gen1Collections);
        list.Add(f.Gen2Collections);
        list.Add(f.ProcessAllocatedBytes);
        list.Add(f.MainThreadAllocatedBytes);
        list.Add(f.ReadyChunks);
        list.Add(f.WantedChunks);
        list.Add(f.NobodyDrawnColumns);
        list.Add(f.DoublyDrawnColumns);
        list.Add(f.MeanBrightnessLowerHalf);
        list.Add(f.NearWhiteFractionLowerHalf);
        list.Add(f.WhiteFlash ? 1.0 : 0.0);
        list.Add(f.MeanBrightnessHorizonBand);
        list.Add(f.NearWhiteFractionHorizonBand);
        list.Add(f.HorizonBandFlash ? 1.0 : 0.0);
        list.Add(f.NewSkyPixelsInHorizonBand);
        list.Add(f.NewSkyColorPixelsInHorizonBand);
        return list;
    }

    /// <summary>(frames short of the wanted disc, worst ready/wanted ratio) over the frames that
    /// wanted any chunks; (0, 1) when none did.</summary>
    public static (int Short, double WorstRatio) ReadyWantedStats(IEnumerable<ProbeFrame> frames)
    {
        // Frames that wanted no chunks are left out, which also avoids dividing by zero. For
        // example, ready/wanted of 8/10, 10/10 and 5/4 gives (1, 0.8); 5/4 is a ratio of 1.25 and
        // is not short.
        var have = frames.Where(f => f.WantedChunks > 0).ToList();
        if (have.Count == 0)
        {
            return (0, 1.0);
        }

        int below = have.Count(f => f.ReadyChunks < f.WantedChunks);
        double worst = have.Min(f => (double)f.ReadyChunks / f.WantedChunks);
        return (below, worst);
    }

    public string Csv()
    {
        var sb = new System.Text.StringBuilder();
        // The header is seconds, phase, the Columns names, then "gc pause ms", mirroring the row
        // built from Values plus GcPauseMs.
        sb.AppendLine("seconds,phase," + string.Join(",", Columns.Append("gc pause ms")));
        foreach (ProbeFrame f in _frames)
        {
            sb.Append(f.Seconds.ToString("F3", CultureInfo.InvariantCulture)).Append(',').Append(f.Phase);
            foreach (double v in Values(f).Append(f.GcPauseMs))
            {
                // NaN is written as an empty field; other values are rounded to at most three
                // decimals with an invariant point.
                sb.Append(',').Append(double.IsNaN(v) ? "" : v.ToString("0.###", CultureInfo.InvariantCulture));
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    public string Summary()
    {
        var sb = new System.Text.StringBuilder();
        // Sections in order: the run header, request settings, the drawn framebuffer, conditional
        // caveats, notes, GC and allocation totals, then per-phase statistics and the whole-run
        // statistics.
        sb.AppendLine($"Render probe: {Chunks} chunks, site {Site}, post {(Post ? "on" : "off")}, {_frames.Count} frames");
        // What was asked for and what was drawn are reported on separate lines.
        string askedFor = Request?.ResolutionLabel is { } lb ? $"{lb} ({Request.Width}x{Request.Height})" : "the window's own size";
        // Without a request, the defaults are shown: supersample 1, uncapped threads, opaque
        // repeat 1, pace off.
        sb.AppendLine($"resolution asked for {askedFor}; supersample {(Request?.Supersample ?? 1.0).ToString("0.##", CultureInfo.InvariantCulture)}x the pixels;" +
            $" threads {Request?.ThreadCap?.ToString() ?? "uncapped"} (of {Environment.ProcessorCount} logical);" +
            $" opaque repeat {Request?.OpaqueRepeat ?? 1}; pace {(Request?.Paced == true ? "on" : "off")}");
        if (ActualWidth > 0 && ActualHeight > 0)
        {
            // A non-null ActualResolutionLabel means FileStem used the drawn size, which this line
            // tells the reader.
            string flag = ActualResolutionLabel == null
                ? "(the size asked for)"
                : "- NOT the size asked for; the files are named for this one";
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"framebuffer actually drawn {ActualWidth}x{ActualHeight} = " +
                $"{ActualWidth * (double)ActualHeight / 1e6:F2} megapixels {flag}"));
        }
        else
        {
            sb.AppendLine("framebuffer actually drawn: not recorded");
        }

        // Only a repeat above 1 adds a line, so default runs read as before.
        if (Request is { OpaqueRepeat: > 1 })
        {
            sb.AppendLine($"opaque repeat {Request.OpaqueRepeat}: the world is drawn that many times a frame, and the draw and" +
                " triangle columns count every one of those draws - the shadow pass included, once.");
        }

        // A paced run's CPU columns include the fence wait.
        if (Request?.Paced == true)
        {
            sb.AppendLine("pace on: the CPU waits for the card at every pass boundary. That wait is inside 'cpu submit ms' and 'submit only ms', and is reported on its own as 'fence wait ms' - subtract it before reading either as CPU cost, or a paced run reads as a CPU regression.");
        }

        // Every report at a thread cap carries the cap's caveat.
        if (Request?.ThreadCap is { } cap)
        {
            // The caveat text comes from ProbeGcHeaps, given the cap and the machine's logical
            // processor count.
            sb.AppendLine(ProbeGcHeaps.CapCaveat(cap, Environment.ProcessorCount));
        }

        foreach (string note in Notes)
        {
            sb.AppendLine(note);
        }

        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"GC pauses: total {GcPauseTotalMs:F1} ms, max {GcPauseMaxMs:F1} ms; {ProbeGcCounters.ModeLabel()}"));
        long procBytes = _frames.Sum(f => f.ProcessAllocatedBytes);
        // Measured from the first frame's Seconds to the last, so a single frame gives 0 s, and
        // the MB/s guard below then reports 0.
        double secs = _frames.Count > 0 ? _frames[^1].Seconds - _frames[0].Seconds : 0.0;
        double mbPerSec = secs > 0 ? procBytes / 1e6 / secs : 0.0;
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Process allocation (EVERY thread, coarse counter - not the frame's): {procBytes / 1e6:F1} MB over {secs:F1} s = {mbPerSec:F2} MB/s;" +
            $" collections gen0 {_frames.Sum(f => f.Gen0Collections)} gen1 {_frames.Sum(f => f.Gen1Collections)} gen2 {_frames.Sum(f => f.Gen2Collections)}"));
        long frameBytes = _frames.Sum(f => f.MainThreadAllocatedBytes);
        // The average is over all recorded frames; with no frames it is 0 rather than a division
        // by zero.
        double framePerFrame = _frames.Count > 0 ? (double)frameBytes / _frames.Count : 0.0;
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Frame allocation (main thread, Update plus RenderFrame): {frameBytes / 1e6:F1} MB = {framePerFrame:F0} bytes a frame - this is the number the WP-GC floor is stated in (A1.5 #9)"));

        // Each phase except Done is reported in enum order, and phases with no frames are skipped.
        foreach (ProbePhase phase in Enum.GetValues<ProbePhase>().Where(p => p != ProbePhase.Done))
        {
            List<ProbeFrame> leg = _frames.Where(f => f.Phase == phase).ToList();
            if (leg.Count > 0)
            {
                WriteStats(phase.ToString(), leg, sb);
            }
        }

        // All frames pooled, whatever their phase.
        WriteStats("whole run (FRAME-MIXED - do not quote; see Amendment 1, A1.1)", _frames, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Filled once by the static constructor and shared by Csv and WriteStats.
    /// </summary>
    private static readonly string[] Columns;

    static RenderProbeRecorder()
    {
        var list = new List<string> { "frame ms", "cpu world ms", "cpu submit ms", "submit only ms", "fence wait ms", "probe overhead ms" };
        // One column per GpuPass value in enum order. If GpuMs holds a different number of
        // entries, every later column shifts against its header.
        list.AddRange(Enum.GetValues<GpuPass>().Select(p => $"gpu {p} ms"));
        list.AddRange(new[]
        {
            "draws", "triangles", "uploads", "upload ms", "vram used mb", "process ram mb",
            "gen0", "gen1", "gen2", "process alloc bytes", "frame alloc bytes",
            "ready chunks", "wanted chunks",
            "nobody-drawn columns", "doubly-drawn columns", "mean brightness lower half",
            "near-white fraction lower half", "white flash",
            "mean brightness horizon band", "near-white fraction horizon band", "horizon band flash",
            "new sky pixels horizon band",
            "new sky-colour pixels horizon band"
        });
        // Csv appends "gc pause ms" separately, because WriteStats iterates only these columns and
        // never reads that last value.
        Columns = list.ToArray();
    }

    private static void WriteStats(string title, IReadOnlyList<ProbeFrame> frames, System.Text.StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine($"{title} ({frames.Count} frames)");
        sb.AppendLine($"  {"",-26} {"p50",10} {"p99",10}");
        // Each frame's values are flattened once, then read by column index i.
        List<double[]> arrays = frames.Select(f => Values(f).ToArray()).ToList();
        for (int i = 0; i < Columns.Length; i++)
        {
            // p50 and p99 come from the same column across every frame in this set.
            double p50 = ProbeStats.Percentile(arrays.Select(r => r[i]), 50);
            double p99 = ProbeStats.Percentile(arrays.Select(r => r[i]), 99);
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  {Columns[i],-26} {p50,10:0.###} {p99,10:0.###}"));
        }

        // The time-weighted frame time, after the per-frame percentiles.
        double[] frameOnly = frames.Select(f => f.FrameMs).Where(v => !double.IsNaN(v)).ToArray();
        // Frames with NaN frame time were already filtered out; if none are left, the
        // time-weighted line is omitted.
        if (frameOnly.Length > 0)
        {
            double tw50 = ProbeStats.TimeWeightedPercentile(frameOnly, 50);
            double tw99 = ProbeStats.TimeWeightedPercentile(frameOnly, 99);
            double seconds = frameOnly.Sum() / 1000.0;
            // fps is the frame count over the summed frame time. For example, 100 frames totalling
            // 2000 ms give 2 s and 50 fps.
            double fps = seconds > 0 ? frameOnly.Length / seconds : double.NaN;
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"  frame ms, time-weighted   p50 {tw50,7:0.###}  p99 {tw99,7:0.###}   fps {fps,7:0.#}"));
        }

        (int lacking, double worstRatio) = ReadyWantedStats(frames);
        // Shown only when some frame wanted chunks; otherwise the (0, 1) default would be
        // misleading.
        if (frames.Any(f => f.WantedChunks > 0))
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"  ready/wanted chunks: {lacking}/{frames.Count} frames short of the wanted disc, worst {worstRatio:P1}"));
        }

        double[] nobodyDrawn = frames.Select(f => (double)f.NobodyDrawnColumns).Where(v => !double.IsNaN(v)).ToArray();
        if (nobodyDrawn.Length > 0)
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"  nobody-drawn columns (sampled {nobodyDrawn.Length}x): worst {(int)nobodyDrawn.Max()}, {nobodyDrawn.Count(v => v > 0)} sample(s) > 0"));
        }

        double[] doublyDrawn = frames.Select(f => f.DoublyDrawnColumns).Where(v => !double.IsNaN(v)).ToArray();
        // Doubly-drawn columns are reported only when at least one sample is above zero.
        if (doublyDrawn.Length > 0 && doublyDrawn.Max() > 0)
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  doubly-drawn columns (sampled {doublyDrawn.Length}x): worst {(int)doublyDrawn.Max()}"));
        }

        int whiteFlash = frames.Count(f => f.WhiteFlash);
        // The line appears if any frame flashed, or if lower-half brightness was measured at all,
        // so a measured run with zero flashes still reports 0/N.
        if (whiteFlash > 0 || frames.Any(f => !double.IsNaN(f.MeanBrightnessLowerHalf)))
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  white-flash frames: {whiteFlash}/{frames.Count}"));
        }

        // Negative horizon-band samples were not measured and are left out.
        int horizonFlash = frames.Count(f => f.HorizonBandFlash);
        // Only non-negative samples count as measured, so the denominator is the measured frames,
        // not all frames.
        int[] newSkyPixels = frames.Select(f => f.NewSkyPixelsInHorizonBand).Where(v => v >= 0).ToArray();
        if (horizonFlash > 0 || newSkyPixels.Length > 0)
        {
            // With flashes but no measured sky samples, the worst count reads 0.
            int worstSky = newSkyPixels.Length > 0 ? newSkyPixels.Max() : 0;
            int framesWithSky = newSkyPixels.Count(v => v > 0);
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"  horizon-band flash frames: {horizonFlash}/{frames.Count}; sky-appeared-over-terrain pixels (near-white): worst {worstSky} in one frame, {framesWithSky}/{newSkyPixels.Length} frame(s) > 0"));
        }

        int[] newSkyColor = frames.Select(f => f.NewSkyColorPixelsInHorizonBand).Where(v => v >= 0).ToArray();
        if (newSkyColor.Length > 0)
        {
            int worstSky = newSkyColor.Max();
            int framesWithSky = newSkyColor.Count(v => v > 0);
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"  sky-appeared-over-terrain pixels (actual sky colour, not just near-white): worst {worstSky} in one frame, {framesWithSky}/{newSkyColor.Length} frame(s) > 0"));
        }

        // Applies only to the leg whose phase name is "Hover", and uses that leg's own shortfall
        // count and worst ratio computed above.
        if (title == "Hover" && frames.Any(f => f.WantedChunks > 0))
        {
            double p50Draws = ProbeStats.Percentile(frames.Select(f => (double)f.Draws), 50);
            // A zero shortfall means every wanted chunk was ready in every frame, so the draw
            // count reflects the pose rather than streaming.
            sb.AppendLine(lacking == 0
                ? string.Create(CultureInfo.InvariantCulture, $"  fixed pose AND a complete disc: this leg's drawn set is controlled (draws p50 {p50Draws:0})")
                : string.Create(CultureInfo.InvariantCulture, $"  fixed pose, drawn set NOT controlled: only {worstRatio:P1} of the wanted disc was ready at worst, so draws (p50 {p50Draws:0}) are a streaming outcome. Do not read a difference between two Hover legs as a working-set effect without comparing these two numbers first (A1.6 #11)."));
        }
    }

    public (string csv, string txt)? Write(string directory, DateTime at)
    {
        try
        {
            // Both files share one stem and differ only in extension.
            string stem = Path.Combine(directory, FileStem(at));
            File.WriteAllText(stem + ".csv", Csv());
            File.WriteAllText(stem + ".txt", Summary());
            return (stem + ".csv", stem + ".txt");
        }
        catch (Exception ex)
        {
            // Any exception is reported on the console and null is returned; if the text file
            // fails, the CSV may already be on disk.
            Console.WriteLine($"render probe results could not be written: {ex.Message}");
            return null;
        }
    }
}
