/*
 * Builds the text notes that explain how a thread cap relates to the GC's heap count. HeapNote
 * compares the DOTNET_GCHeapCount value against the cap written in hex and picks one of three
 * messages: not set, matching, or different. IsAppHost tells whether the process file is named
 * after the entry assembly, comparing case-insensitively and ignoring the extension.
 */
using System;
using System.IO;

namespace Belnozo.Core;

public static class ProbeGcHeaps
{
    public static string HexFor(int heaps)
    {
        // Uppercase hex without padding: 6 gives "6", 12 gives "C" and 16 gives "10".
        return heaps.ToString("X");
    }

    public static bool IsAppHost(string processPath, string entryAssemblyName)
    {
        // "Belnozo.exe" with entry assembly "Belnozo" gives true, while a process file named
        // "dotnet" gives false.
        return !string.IsNullOrEmpty(processPath)
            && !string.IsNullOrEmpty(entryAssemblyName)
            && string.Equals(Path.GetFileNameWithoutExtension(processPath), entryAssemblyName, StringComparison.OrdinalIgnoreCase);
    }

    public static string HeapNote(int threadCap, string heapCountValue)
    {
        string expected = HexFor(threadCap);
        if (string.IsNullOrEmpty(heapCountValue))
            return "; DOTNET_GCHeapCount is NOT set, so the GC keeps its own heap count and only the world's job pool is capped";

        // The comparison ignores case, so a value of "c" matches the expected "C" for a cap of 12.
        if (string.Equals(heapCountValue, expected, StringComparison.OrdinalIgnoreCase))
            return $"; started with DOTNET_GCHeapCount={heapCountValue} (hex for {threadCap})" +
                   " - not independently verified, since no public API reads the GC's own heap count back";

        return $"; DOTNET_GCHeapCount is {heapCountValue}, NOT the {expected} this cap asked for - the GC's heap count is not what was asked";
    }

    public static string CapCaveat(int threadCap, int logicalProcessors)
    {
        return $"The thread cap holds the world to {threadCap} jobs in flight on a machine of {logicalProcessors} logical processors." +
               " It does NOT imitate a smaller CPU: the render thread, the GC's threads and those jobs each still get a core of their own here and share neither cores nor cache the way they would on a real 6-thread machine. Fill seconds and GC pauses measured under the cap bound the jobs' own concurrency; they are not reference-machine figures.";
    }
}
