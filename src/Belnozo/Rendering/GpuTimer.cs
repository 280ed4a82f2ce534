using System.Diagnostics;

namespace Belnozo.Rendering;

/// <summary>
/// Times the frame's GPU passes with timer queries, never waiting on one: a pass's query is
/// read back only once the GPU says it is done, a few frames later, and reported through
/// <see cref="ResultArrived"/> with the frame it was issued on and how many frames late it was.
/// A pass begun several times in one frame is summed into one result. Beginning a pass ends the
/// one before it, so queries never nest. A paced timer fences the CPU to the GPU after every
/// pass it ends, and counts the wait apart.
/// </summary>
public sealed class GpuTimer : IDisposable
{
    /// <summary>How many passes there are: one slot per <see cref="GpuPass"/>.</summary>
    public const int PassCount = 9;

    /// <summary>Frames a query may wait before it is given up on.</summary>
    const int GiveUpFrames = 16;

    readonly IGpuQueryBackend _backend;
    readonly bool _paced;
    readonly List<(uint Query, GpuPass Pass, long Frame)> _waiting = new();
    // Per pass and frame: the queries still out and the time summed so far.
    readonly Dictionary<(GpuPass Pass, long Frame), (int Out, double Ms)> _sums = new();
    bool _running;

    GpuTimer(IGpuQueryBackend backend, bool paced)
    {
        _backend = backend;
        _paced = paced;
    }

    /// <summary>A timer, or null when timing is off; the backend is built only when it is on.</summary>
    public static GpuTimer? For(bool enabled, Func<IGpuQueryBackend> backend, bool paced = false) =>
        enabled ? new GpuTimer(backend(), paced) : null;

    /// <summary>The frame being timed, counted from 1.</summary>
    public long Frame { get; private set; }

    /// <summary>Pass results given up on because their queries never came back.</summary>
    public int Skipped { get; private set; }

    /// <summary>How many fences the timer has run.</summary>
    public int FenceCalls { get; private set; }

    /// <summary>Milliseconds this frame spent waiting in fences.</summary>
    public double FenceWaitMs { get; private set; }

    /// <summary>A pass's time: the pass, the frame it was issued on, how many frames later it arrived, and milliseconds.</summary>
    public event Action<GpuPass, long, long, double>? ResultArrived;

    /// <summary>Starts a frame: reads back every query that has finished.</summary>
    public void BeginFrame()
    {
        Frame++;
        FenceWaitMs = 0;
        for (int i = 0; i < _waiting.Count; i++)
        {
            var (query, pass, frame) = _waiting[i];
            bool done = _backend.IsAvailable(query);
            if (!done && Frame - frame < GiveUpFrames)
            {
                continue;
            }
            double ms = done ? _backend.ReadNanoseconds(query) / 1_000_000.0 : double.NaN;
            _backend.Delete(query);
            _waiting.RemoveAt(i--);
            var key = (pass, frame);
            var (left, sum) = _sums[key];
            if (!done)
            {
                // One lost query spoils its pass's sum for that frame.
                _sums.Remove(key);
                Skipped++;
                _waiting.RemoveAll(w => w.Pass == pass && w.Frame == frame && Forget(w.Query));
                continue;
            }
            left--;
            sum += ms;
            if (left > 0)
            {
                _sums[key] = (left, sum);
                continue;
            }
            _sums.Remove(key);
            ResultArrived?.Invoke(pass, frame, Frame - frame, sum);
        }
    }

    /// <summary>Ends the pass running, if any, and starts timing <paramref name="pass"/>.</summary>
    public void Begin(GpuPass pass)
    {
        EndRunning();
        uint query = _backend.Create();
        _backend.Begin(query);
        _running = true;
        _waiting.Add((query, pass, Frame));
        var key = (pass, Frame);
        _sums[key] = _sums.TryGetValue(key, out var had) ? (had.Out + 1, had.Ms) : (1, 0.0);
    }

    /// <summary>Ends the frame's last pass.</summary>
    public void EndFrame() => EndRunning();

    void EndRunning()
    {
        if (!_running)
        {
            return;
        }
        _backend.End();
        _running = false;
        if (_paced)
        {
            long start = Stopwatch.GetTimestamp();
            _backend.Fence();
            FenceCalls++;
            FenceWaitMs += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        }
    }

    /// <summary>Gives back every query still out; their results are not waited for.</summary>
    public void Dispose()
    {
        if (_running)
        {
            _backend.End();
            _running = false;
        }
        foreach (var (query, _, _) in _waiting)
        {
            _backend.Delete(query);
        }
        _waiting.Clear();
        _sums.Clear();
    }

    bool Forget(uint query)
    {
        _backend.Delete(query);
        return true;
    }
}
