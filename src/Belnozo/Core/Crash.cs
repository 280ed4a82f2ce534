/*
 * Reports an unhandled exception three ways: it writes the exception, with a timestamp, to
 * crash.log beside the executable, echoes it to standard error, and on Windows shows an error box
 * naming the exception type, its message and where the log went.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Belnozo.Core;

/// <summary>
/// A crash nobody can read is a game that won't start forever.
/// </summary>
internal static class Crash
{
    private const uint IconError = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    public static void Report(Exception ex)
    {
        var log = Path.Combine(AppContext.BaseDirectory, "crash.log");
        try
        {
            File.WriteAllText(log,
                $"Belnozo crashed at {DateTime.Now:u}{Environment.NewLine}{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // If the write fails, this note stands in for the path in the message box, so the
            // report still reaches the other outputs.
            log = "(the log could not be written)";
        }

        Console.Error.WriteLine(ex);

        // The box is shown only on Windows, since user32.dll exists only there.
        if (OperatingSystem.IsWindows())
            MessageBoxW(nint.Zero,
                $"Belnozo hit an error and had to close.\n\n{ex.GetType().Name}: {ex.Message}\n\nDetails written to:\n{log}",
                "Belnozo", IconError);
    }
}
