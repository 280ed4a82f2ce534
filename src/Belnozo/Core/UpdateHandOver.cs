using System.Diagnostics;
using System.Globalization;

namespace Belnozo.Core;

/// <summary>
/// How a staged update is given to the program that is about to be replaced.
/// <para>
/// A game cannot write over its own files while it runs, so it starts the staged copy, which puts the new files in
/// place once the running game has gone.
/// </para>
/// </summary>
public static class UpdateHandOver
{
    /// <summary>
    /// Passed as the first argument, ahead of the install folder and the process id.
    /// </summary>
    public const string Flag = "--apply-update";

    /// <summary>
    /// The command the game starts instead of itself: the staged executable, given the install folder and the
    /// running game's process id.
    /// </summary>
    public static ProcessStartInfo StartInfo(string staging, string install, int processId)
    {
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(staging, "Belnozo.exe"),
            WorkingDirectory = staging,
            UseShellExecute = false,
        };
        // ArgumentList quotes each item separately, so an install path with spaces arrives as one
        // argument.
        info.ArgumentList.Add(Flag);
        // Trimmed so the receiver gets a path without a trailing separator, which would otherwise
        // escape the closing quote.
        info.ArgumentList.Add(install.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        info.ArgumentList.Add(processId.ToString(CultureInfo.InvariantCulture));
        return info;
    }
}
