namespace Belnozo.World.Lod;

/// A small priority thread pool dedicated to LOD tile builds. Lower priority values run sooner.
public sealed class LodWorkers : IDisposable
{
    public const int MaxThreads = 8;

    /// Quarter of the logical cores, floored at 1 and capped at <see cref="MaxThreads"/>.
    /// On a 16-core machine that is 4 threads.
    public static int RecommendedWorkerCount =>
        Math.Clamp(Environment.ProcessorCount / 4, 1, MaxThreads);

    private readonly Thread[] _threads;
    private readonly object _lock = new();
    private readonly PriorityQueue<Job, double> _queue = new();
    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
    /// <summary>
    /// Starts unbounded, so only the ring-aware cap applies until Limit is set.
    /// </summary>
    private volatile int _limit = int.MaxValue;
    private volatile bool _nearRingFull;
    private volatile bool _disposed;
    /// <summary>
    /// Count of workers currently running a job, compared against ActiveCap to throttle.
    /// </summary>
    private int _busy;

    public int ThreadCount => _threads.Length;

    /// The throttle, in threads: half the pool while the near ring is still filling, and the whole
    /// pool once it is full.
    public int ActiveCap => Math.Min(_limit, ActiveCapFor(ThreadCount, _nearRingFull));

    public static int ActiveCapFor(int threadCount, bool nearRingFull) =>
        nearRingFull ? threadCount : Math.Max(1, threadCount / 2);

    /// caller-imposed ceiling on top of the ring-aware cap.
    public int Limit { get => _limit; set => _limit = Math.Max(1, value); }

    public void SetNearRingFull(bool full) => _nearRingFull = full;

    public LodWorkers(int? threadCountOverride = null)
    {
        // An override of 0 or less falls back to the recommended count; larger overrides are
        // capped at MaxThreads.
        var count = threadCountOverride is > 0
            ? Math.Min(threadCountOverride.Value, MaxThreads)
            : Math.Clamp(Environment.ProcessorCount / 4, 1, MaxThreads);
        _threads = new Thread[count];
        for (var i = 0; i < count; i++)
        {
            var thread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = $"LodWorker{i}",
            };
            _threads[i] = thread;
            thread.Start();
        }
    }

    /// <param name="isLive">checked once a worker holds the job, just before running it - the pool
    /// takes no cancellation, so a stale job has to be able to skip itself</param>
    public void Enqueue(Action job, double priority = 0, Func<bool>? isLive = null)
    {
        // After disposal, jobs are dropped silently rather than queued.
        if (_disposed)
        {
            return;
        }
        lock (_lock)
        {
            _queue.Enqueue(new Job(job, isLive), priority);
        }
        // One permit per job, released outside the lock; a worker that finds the queue empty
        // simply waits again.
        _signal.Release();
    }

    private readonly record struct Job(Action Run, Func<bool>? IsLive);

    private void WorkerLoop()
    {
        try { RunLoop(); }
        catch (ObjectDisposedException)
        {
            // the signal was disposed while waited on at shutdown - drop that worker quietly
        }
    }

    private void RunLoop()
    {
        while (true)
        {
            _signal.Wait();
            if (_disposed)
            {
                return;
            }

            Job? next;
            lock (_lock)
            {
                // Lowest priority value first; ties come out in no guaranteed order.
                next = _queue.Count > 0 ? _queue.Dequeue() : null;
            }
            if (next is not { } job)
            {
                continue;
            }

            if (job.IsLive is { } isLive && !TryIsLive(isLive))
            {
                continue;
            }

            var entered = false;
            while (!_disposed)
            {
                // Claim a slot optimistically, then back it out and poll every 2 ms if that pushed
                // the count over the cap.
                if (Interlocked.Increment(ref _busy) <= ActiveCap)
                {
                    entered = true;
                    break;
                }
                Interlocked.Decrement(ref _busy);
                Thread.Sleep(2);
            }
            // Disposal during the throttle wait abandons the dequeued job without running it.
            if (!entered)
            {
                return;
            }

            try
            {
                job.Run();
            }
            catch (Exception ex)
            {
                // A failing job is logged and the worker carries on, so one bad tile cannot shrink
                // the pool.
                Console.Error.WriteLine($"Belnozo: LOD tile build failed: {ex}");
            }
            finally
            {
                Interlocked.Decrement(ref _busy);
            }
        }
    }

    private static bool TryIsLive(Func<bool> isLive)
    {
        try { return isLive(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Belnozo: LOD tile liveness check failed: {ex}");
            // A liveness check that throws counts as stale, and the job is skipped.
            return false;
        }
    }

    public void Dispose()
    {
        // Set before releasing, so each woken worker sees the flag and exits instead of taking
        // more jobs.
        _disposed = true;
        // One permit per thread, enough to wake every worker.
        _signal.Release(_threads.Length);
        foreach (var thread in _threads)
        {
            // Workers still inside a long job after 5 s are left running; disposing the semaphore
            // then makes any later Wait throw, which WorkerLoop swallows.
            thread.Join(TimeSpan.FromSeconds(5));
        }
        _signal.Dispose();
    }
}
