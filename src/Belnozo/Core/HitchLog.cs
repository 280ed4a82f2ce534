using System.Diagnostics;
using System.Globalization;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// Records every frame that takes too long, with a timestamp per subsystem boundary, so that a freeze can be
/// traced to the system that caused it without attaching a profiler. Off by default; set BW_HITCHLOG=ms to
/// record frames at or above that many milliseconds into hitch.log beside the executable.
/// </summary>
public static class HitchLog
{
    /// <summary>
    /// Laps beyond this count in a frame are dropped, not grown into, so logging allocates no
    /// arrays per frame.
    /// </summary>
    private const int MaxLaps = 96;
    private static readonly string[] Names = new string[MaxLaps];
    private static readonly long[] Stamps = new long[MaxLaps];
    private static int _count;
    private static long _frameStart;
    private static long _frames;
    private static StreamWriter? _writer;

    /// <summary>The garbage collection counts at the start of the frame.</summary>
    private static int _gen0, _gen1, _gen2;

    public static bool Enabled { get; private set; }

    /// <summary>The threshold below which a frame is not written out.</summary>
    public static double ThresholdMs { get; private set; } = 30.0;

    /// <summary>Turns the log on from BW_HITCHLOG, which holds the threshold in milliseconds.</summary>
    public static void FromEnvironment()
    {
        string? value = Environment.GetEnvironmentVariable("BW_HITCHLOG");
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        // A value that does not parse or is not positive still turns the log on, at the 30 ms
        // default.
        EnableFor(double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double ms) && ms > 0 ? ms : 30.0);
    }

    /// <summary>
    /// Sets the threshold and, if the log is not running yet, opens the file and starts it.
    /// </summary>
    public static void EnableFor(double thresholdMs)
    {
        ThresholdMs = thresholdMs;
        if (Enabled)
        {
            return;
        }
        try
        {
            // The file is overwritten each run and flushed per line, so entries written before a
            // crash are kept.
            _writer = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "hitch.log"), append: false) { AutoFlush = true };
            _writer.WriteLine($"hitch log {DateTime.Now:yyyy-MM-dd HH:mm:ss}, frames of {thresholdMs:F0} ms or more; laps over 1 ms listed");
            Enabled = true;
        }
        catch (Exception e)
        {
            Console.WriteLine("hitch.log could not be opened: " + e.Message);
        }
    }

    /// <summary>Called at the top of a frame, so the first lap measures what ran before the window handed over.</summary>
    public static void BeginFrame()
    {
        if (!Enabled)
        {
            return;
        }
        _count = 0;
        _frameStart = Stopwatch.GetTimestamp();
        _frames++;
        _gen0 = GC.CollectionCount(0);
        _gen1 = GC.CollectionCount(1);
        _gen2 = GC.CollectionCount(2);
    }

    /// <summary>Notes the end of a named stretch of the frame.</summary>
    public static void Lap(string name)
    {
        if (!Enabled || _count >= MaxLaps)
        {
            return;
        }
        Names[_count] = name;
        Stamps[_count] = Stopwatch.GetTimestamp();
        _count++;
    }

    /// <summary>Written out if the whole frame came to at least the threshold.</summary>
    public static void EndFrame()
    {
        // A frame start of zero means BeginFrame has not run since enabling, so no partial frame
        // is measured.
        if (!Enabled || _frameStart == 0)
        {
            return;
        }
        long frameEnd = Stopwatch.GetTimestamp();
        double totalMs = Stopwatch.GetElapsedTime(_frameStart, frameEnd).TotalMilliseconds;
        if (totalMs < ThresholdMs)
        {
            return;
        }

        System.Text.StringBuilder line = new System.Text.StringBuilder();
        line.Append($"frame {_frames} at {DateTime.Now:HH:mm:ss.fff}: {totalMs:F1} ms |");
        long last = _frameStart;
        for (int i = 0; i < _count; i++)
        {
            // Each lap is timed from the one before it, so laps sum to the frame apart from the
            // tail logged below.
            double ms = Stopwatch.GetElapsedTime(last, Stamps[i]).TotalMilliseconds;
            last = Stamps[i];
            if (ms < 1.0)
            {
                continue;
            }
            line.Append($" {Names[i]} {ms:F1}");
        }
        double open = Stopwatch.GetElapsedTime(last, frameEnd).TotalMilliseconds;
        if (open >= 1.0)
        {
            line.Append($" (after last lap) {open:F1}");
        }
        line.Append($" | collections this frame gen0 +{GC.CollectionCount(0) - _gen0} gen1 +{GC.CollectionCount(1) - _gen1} gen2 +{GC.CollectionCount(2) - _gen2}");
        // A failed write is ignored so logging never stops the frame.
        try { _writer?.WriteLine(line.ToString()); } catch { }
    }
}
