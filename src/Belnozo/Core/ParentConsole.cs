using System.Runtime.InteropServices;

namespace Belnozo.Core;

/// Attaches a windowed process to the console it was launched from, so its
/// output shows there.
internal static class ParentConsole
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    public static void Attach()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Fails when the parent has no console or this process already has one; output then stays
        // unattached.
        if (!AttachConsole(AttachParentProcess)) return;

        // Redirected streams are kept as they are; only console-bound ones are rebound to the
        // newly attached console.
        if (!Console.IsOutputRedirected)
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        if (!Console.IsErrorRedirected)
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
    }
}
