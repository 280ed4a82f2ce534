/*
 * Keeps two process-wide counters updated through Interlocked, so any thread may bump or read
 * them; Issue returns the new count, starting at 1.
 */
namespace Belnozo.Core;

public static class PutDown
{
    private static long _issued;
    private static long _recalls;

    public static long Issue() => Interlocked.Increment(ref _issued);

    public static long Latest => Interlocked.Read(ref _issued);

    public static long Recalls => Interlocked.Read(ref _recalls);

    internal static void NoteRecall() => Interlocked.Increment(ref _recalls);
}
