using System.Diagnostics;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The default start, no seed: the title, then NEW GAME, played by the game's own story bot.</summary>
public class TitleStartTests
{
    /// <summary>The bot taps through the splash and the maker's card, clicks NEW GAME on the title
    /// over its vista, and the story's intro begins; the process lives through all of it.</summary>
    [Fact]
    public void NewGameOnTheTitleBeginsTheIntro()
    {
        // Needs a display: .ci/run runs the tests under xvfb.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetTempPath(), RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Belnozo.dll"));
        start.Environment["BW_STORYBOT"] = "1";
        using var game = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        var begun = new ManualResetEventSlim();
        game.OutputDataReceived += (_, line) =>
        {
            if (line.Data is null) { begun.Set(); return; }
            lock (output) output.AppendLine(line.Data);
            if (line.Data.StartsWith("Intro: begun", StringComparison.Ordinal)) begun.Set();
        };
        game.BeginOutputReadLine();
        Task<string> errors = game.StandardError.ReadToEndAsync();
        begun.Wait(TimeSpan.FromMinutes(10));
        // A beat more, so a title that dies as the intro stands up is caught too.
        bool exited = game.WaitForExit(3000);
        if (!exited) game.Kill(entireProcessTree: true);
        game.WaitForExit();
        string said;
        lock (output) said = output.ToString();
        Assert.False(exited, $"exit {game.ExitCode}\n{said}{errors.Result}");
        Assert.Contains("STORYBOT t=", said);
        Assert.Contains(": title: NEW GAME", said);
        Assert.Contains("Intro: begun, seed", said);
    }
}
