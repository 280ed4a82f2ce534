/*
 * Writes two JSON designs into one folder and starts the LibraryStandIn process on a free loopback
 * port. An OfficialJournal sends them from there, and a second journal pulls them into an empty
 * folder, where the bytes must match. The run must go in order: wait for the process to answer a
 * ping, sign in, send and flush, then pull. Everything lives under one temporary root, which the
 * finally block deletes after the process tree is killed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belnozo.Core;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The content library's send and pull, through the game's own <see cref="OfficialJournal"/>,
/// against the library stand-in (<c>stubs/Belnozo.LibraryStandIn</c>) started here on a free port of
/// 127.0.0.1 over a scratch folder.</summary>
public sealed class LibraryStandInTests
{
    [Fact]
    public async Task SendFromOneFolderThenPullIntoAnotherBringsTheBytes()
    {
        // A unique root per run keeps the design folders, the process's library folder and both
        // ledgers apart from other runs.
        string root = Path.Combine(Path.GetTempPath(), "belnozo_library_" + Guid.NewGuid().ToString("N"));
        string mine = Path.Combine(root, "mine"), theirs = Path.Combine(root, "theirs");
        var designs = new Dictionary<string, byte[]>
        {
            ["items/test_blade.json"] = Encoding.UTF8.GetBytes("{ \"id\": \"test_blade\", \"damage\": 7 }"),
            ["mobs/test_boar.json"] = Encoding.UTF8.GetBytes("{ \"id\": \"test_boar\", \"health\": 30 }"),
        };
        // Each design path such as items/test_blade.json needs its subfolder made before the file
        // is written.
        foreach (var (path, bytes) in designs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mine, path))!);
            File.WriteAllBytes(Path.Combine(mine, path), bytes);
        }
        // The port is passed to the process as an argument and also makes the URL the clients use.
        int port = FreePort();
        string url = "http://127.0.0.1:" + port;
        var said = new StringBuilder();
        using Process standIn = StartStandIn(Path.Combine(root, "library"), port, said);
        try
        {
            using var client = new OfficialClient(url, null);
            // Polls every 100 ms for up to 60 seconds. The test fails early if the process exits,
            // and the message carries everything it printed.
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(60);
            while (!(await client.PingAsync()).Ok)
            {
                Assert.False(standIn.HasExited || DateTime.UtcNow > until, "the stand-in did not answer: " + said);
                await Task.Delay(100);
            }
            // The name and password match the "wren" and "ember" arguments given to the process.
            var (answer, key, name, id) = await client.SignInAsync("wren", "ember", "test-machine");
            Assert.True(answer.Ok, answer.Error);
            var pass = new OfficialSignIn(url, key, name, "test-machine", id);

            // Each journal has its own ledger folder, so the sender's record of what it sent never
            // tells the puller it already has the files.
            using (var sender = new OfficialJournal(mine, url, pass, null, Path.Combine(root, "ledger-mine")))
            {
                await Ready(sender);
                // Before any send, both design paths exist only locally, so OnlyHere must list
                // exactly the two keys.
                var (_, comparison, _) = await sender.CompareAsync();
                Assert.Equal(designs.Keys.Order(), comparison!.OnlyHere.Order());
                // Send reports how many paths it queued, here 2; FlushAsync waits up to 30 seconds
                // for them to go.
                Assert.Equal(2, sender.Send(comparison.OnlyHere, "two designs"));
                Assert.True(await sender.FlushAsync(TimeSpan.FromSeconds(30)), "the send did not go: " + said);
                // One send makes one revision, so the sender's Rev is 1.
                Assert.Equal(1, sender.Rev);
            }

            using var puller = new OfficialJournal(theirs, url, pass, null, Path.Combine(root, "ledger-theirs"));
            await Ready(puller);
            var pull = await puller.PullAsync(false);
            Assert.True(pull.Answer.Ok, pull.Answer.Error);
            // The puller reaches revision 1, fetches the 2 designs and removes 0 files, since its
            // folder started empty.
            Assert.Equal((1, 2, 0), (pull.Rev, pull.Fetched, pull.Removed));
            foreach (var (path, bytes) in designs)
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(theirs, path)));
        }
        finally
        {
            // The whole process tree is killed and waited on before the root is deleted, so no
            // open file keeps the folder in use.
            standIn.Kill(entireProcessTree: true);
            standIn.WaitForExit();
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Starts the journal and polls its Ready flag every 20 ms, with no time limit of its own.
    /// </summary>
    private static async Task Ready(OfficialJournal journal)
    {
        journal.Start(false);
        while (!journal.Ready) await Task.Delay(20);
    }

    /// <summary>
    /// Binding to port 0 lets the system choose a free loopback port, which is read back and then
    /// released for the process to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs the stand-in built beside this test's build (the test project references it
    /// for the build only), as its README line does.</summary>
    private static Process StartStandIn(string folder, int port, StringBuilder said)
    {
        // The output folder's last two names, such as the configuration and target folders, give
        // the matching path under the LibraryStandIn build.
        var output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var repo = output;
        while (repo is not null && repo.GetFiles("*.slnx").Length == 0) repo = repo.Parent;
        Assert.NotNull(repo);
        string dll = Path.Combine(repo.FullName, "stubs", "Belnozo.LibraryStandIn", "bin", output.Parent!.Name, output.Name, "Belnozo.LibraryStandIn.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Arguments in order: the dll, the library folder, the port, then the name and password
        // later used to sign in.
        foreach (string arg in new[] { dll, folder, port.ToString(), "wren", "ember" }) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Output and error lines can arrive on different threads, so both append to the shared
        // builder under a lock.
        process.OutputDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
