/*
 * Starts the OnlineStandIn process with free HTTP and UDP ports passed through OnlineAccounts'
 * variables. The test waits until it reports Online, registers two accounts and checks a wrong
 * password. It then joins two OnlineSessions through tickets from those accounts. Bob's chat must
 * reach ann, the roster must name bob, and ann's player list must list him. Sessions are advanced
 * only through Poll, which steps them on the test thread. The finally block disposes the sessions
 * before the process is stopped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Belnozo.Online;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The game's own online code (OnlineAccounts, then OnlineSession, no window) against the
/// online stand-in, started as a shell starts it, on ports of its own.</summary>
public class OnlineStandInTests
{
    [Fact]
    public async Task TwoSessionsJoinTheStandInsSeedHearAndListEachOther()
    {
        int http, udp;
        // Each probe binds port 0, reads the port it was given and releases it when disposed, so
        // the process can bind the same numbers.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); http = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) udp = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetTempPath(), RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Belnozo.OnlineStandIn.dll"));
        // The seed argument 4242 is what ann's Welcome must carry later.
        start.ArgumentList.Add("4242");
        start.Environment[OnlineAccounts.HostVariable] = $"{IPAddress.Loopback}:{http}";
        start.Environment[OnlineAccounts.UdpVariable] = udp.ToString();
        using var standIn = Process.Start(start)!;
        // Both streams are drained to the end in the background, so a full output pipe can never
        // block the process.
        Task<string> output = standIn.StandardOutput.ReadToEndAsync(), errors = standIn.StandardError.ReadToEndAsync();
        var sessions = new List<OnlineSession>();
        try
        {
            var accounts = new OnlineAccounts($"{IPAddress.Loopback}:{http}", udp);
            var clock = Stopwatch.StartNew();
            // The wait for Online stops after 60 seconds or when the process exits, with no
            // assertion here; a server that never came up fails at registration.
            while ((await accounts.StatusAsync()).State != ServerState.Online && clock.Elapsed < TimeSpan.FromSeconds(60) && !standIn.HasExited)
                await Task.Delay(200);

            var ann = await accounts.RegisterAsync("ann", "ann-pass");
            Assert.True(ann.Ok, ann.Error);
            Assert.Equal("WRONG NAME OR PASSWORD", (await accounts.LoginAsync("ann", "not-her-pass")).Error);
            var bob = await accounts.RegisterAsync("bob", "bob-pass");
            Assert.True(bob.Ok, bob.Error);

            var annRemotes = new RemotePlayers();
            // The ticket delegate lets the session turn the account token into a join ticket
            // through OnlineAccounts.
            var annSession = new OnlineSession(new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, ann.Token, ann.Name), annRemotes, token => accounts.TicketAsync(token));
            sessions.Add(annSession);
            annSession.Connect();
            // Waits until ann either joins or fails; the check after it prints Failure when she
            // did not join.
            Poll(sessions, () => annSession.Now is OnlineSession.Phase.Joined or OnlineSession.Phase.Failed);
            Assert.True(annSession.Now == OnlineSession.Phase.Joined, annSession.Failure);
            Assert.Equal(4242, annSession.Welcome!.Value.Seed);
            // IsNew is true for ann's first join on a fresh server.
            Assert.True(annSession.Welcome.Value.IsNew);

            var bobSession = new OnlineSession(new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, bob.Token, bob.Name), new RemotePlayers(), token => accounts.TicketAsync(token));
            sessions.Add(bobSession);
            bobSession.Connect();
            Poll(sessions, () => bobSession.Now is OnlineSession.Phase.Joined or OnlineSession.Phase.Failed);
            Assert.True(bobSession.Now == OnlineSession.Phase.Joined, bobSession.Failure);
            bobSession.SendChat(ChatChannel.World, null, "hello ann");
            var heard = new List<ChatEvent>();
            // TakeChat is read on each poll and added to heard, so no chat is lost between polls.
            Poll(sessions, () => { heard.AddRange(annSession.TakeChat()); return heard.Count > 0; });

            Assert.Contains(annRemotes.All, r => r.Name == "bob");
            ChatLine line = Assert.Single(heard).Line!.Value;
            // The line must name bob, carry his text, and carry the NetId from bob's own Welcome.
            Assert.Equal(("bob", "hello ann", bobSession.Welcome!.Value.NetId), (line.From, line.Text, line.FromNetId));

            // The Social tab's question: the stand-in's answer names bob, at his level, to ann.
            Assert.True(annSession.ListPlayers());
            Poll(sessions, () => annSession.Group.Players.Count > 0);
            // The entry names bob at level 1 with no flags, matched against ann's Group list.
            Assert.Contains(new PlayerEntry(bobSession.Welcome!.Value.NetId, "bob", 1, PlayerFlags.None), annSession.Group.Players);
        }
        finally
        {
            // Sessions are disposed before the process is stopped, and the process is killed only
            // if it is still running.
            foreach (var session in sessions) session.Dispose();
            if (!standIn.HasExited) standIn.Kill(entireProcessTree: true);
            standIn.WaitForExit();
        }
    }

    /// <summary>Polls every session as the game's frames do until the condition holds, for twenty seconds at most.</summary>
    private static void Poll(List<OnlineSession> sessions, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Thread.Sleep(15);
            foreach (var session in sessions) session.Poll(0.015f);
        }
    }
}
