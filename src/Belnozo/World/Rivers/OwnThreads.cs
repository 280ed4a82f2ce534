namespace Belnozo.World.Rivers;

/// <summary>
/// A parallel loop on threads of its own rather than the shared pool's, for work that can be
/// asked for from inside the pool (a cache filled from a parallel loop) and must not wait on
/// pool threads that are themselves waiting on it.
/// </summary>
internal static class OwnThreads
{
    /// <summary>Runs <paramref name="body"/> once for every index below <paramref name="count"/>, one thread per processor, and waits for all.</summary>
    public static void For(int count, Action<int> body)
    {
        int next = -1;
        Exception? failed = null;
        var threads = new Thread[Math.Max(1, Math.Min(count, Environment.ProcessorCount))];
        for (int t = 0; t < threads.Length; t++)
        {
            threads[t] = new Thread(() =>
            {
                try
                {
                    for (int i = Interlocked.Increment(ref next); i < count && Volatile.Read(ref failed) == null; i = Interlocked.Increment(ref next))
                        body(i);
                }
                catch (Exception e)
                {
                    Interlocked.CompareExchange(ref failed, e, null);
                }
            }) { IsBackground = true, Name = "own-threads" };
            threads[t].Start();
        }
        foreach (Thread thread in threads) thread.Join();
        if (failed != null) throw new AggregateException(failed);
    }
}
