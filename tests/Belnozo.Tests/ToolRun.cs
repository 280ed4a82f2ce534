using System.Buffers.Binary;
using System.Diagnostics;
using Xunit;

namespace Belnozo.Tests;

/// <summary>What one run of the game's binary left: its exit code, everything it printed, and the
/// scratch folder it ran in (where a tool writes the files it is given no path for).</summary>
internal sealed record ToolResult(int Code, string Output, string Folder)
{
    public string File(string name) => Path.Combine(Folder, name);
}

/// <summary>Runs <c>Belnozo.dll</c>, built beside the tests, as Program.cs is run from a shell: a
/// child process, in a fresh working folder, its content found from the repository's
/// <c>Belnozo.slnx</c>.</summary>
internal static class ToolRun
{
    public static ToolResult Run(params string[] args)
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_tool_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Belnozo.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException(string.Join(' ', args) + " ran past five minutes");
        }
        return new ToolResult(process.ExitCode, output.Result + errors.Result, folder);
    }

    /// <summary>The width and height a PNG's header holds; fails when the file is not a PNG.</summary>
    public static (int Width, int Height) PngSize(string path)
    {
        Assert.True(File.Exists(path), path + " was not written");
        byte[] bytes = File.ReadAllBytes(path);
        Assert.True(bytes.Length > 33, path + " is too short for a PNG");
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, bytes[..8]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(bytes, 12, 4));
        return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }
}
