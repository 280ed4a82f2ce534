using System.Net;
using System.Numerics;
using LiteNetLib.Utils;
using Silk.NET.Input;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineUiSelfTest
{
    /// <summary>Parses a chat line as the local player types it.</summary>
    internal static ChatParse ParseChat(string input, ChatChannel sticky = ChatChannel.World, string stickyTarget = "", string last = null) => ChatCommands.Parse(input, sticky, stickyTarget, last, "WREN");

    /// <summary>A session signed in to the loopback address and joined, with no live connection.</summary>
    private static OnlineSession Session()
    {
        // The loopback address and port 1 are never connected to. JoinForChecks puts the session
        // into its joined state for the checks.
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"), new RemotePlayers());
        session.JoinForChecks();
        return session;
    }

    /// <summary>Delivers a HELLO line on the given channel to the chat box.</summary>
    private static void HearHello(ChatChannel channel, string from, int id, ref ChatScope scope)
        => scope.box.Hear(new ChatLine { Channel = channel, FromNetId = id, From = from, To = "Wren", Text = "HELLO" });

    private static Snapshot Answer(uint ack, Vector3 feet, params RemotePose[] others)
        => new() { Tick = ack, AckSeq = ack, Feet = feet, Health = 20f, Others = others.ToList() };

    private static RemotePose Pose(int id, float x)
        => new() { NetId = id, Position = new Vector3(x, 0f, 0f), Clip = "" };

    private static void Receive(OnlineSession session, Action<NetDataWriter> write)
    {
        var writer = new NetDataWriter();
        write(writer);
        session.ReceiveForChecks(new NetDataReader(writer));
    }

    internal static int Find(string text, string needle, int from = 0) => text.IndexOf(needle, from, StringComparison.Ordinal);

    private static List<(string Text, float X, float Y, float Height)> DrawPlates(RemotePlayer[] remotes, ref PlateScope scope)
    {
        scope.ui.Begin(Width, Height);
        scope.hud.DrawWorldOverlays(Width, Height, scope.eye, scope.entities, Array.Empty<Villager>(), remotes);
        return PlateRows(scope.ui);
    }

    /// <summary>
    /// Line endings are normalised on both sides so that text built with CRLF still matches.
    /// </summary>
    internal static bool ContainsText(string text, string needle) => text.Replace("\r\n", "\n").Contains(needle.Replace("\r\n", "\n"), StringComparison.Ordinal);

    internal sealed class FakeServer : HttpMessageHandler
    {
        public Func<HttpRequestMessage, HttpResponseMessage> Reply { get; set; }
        public Func<HttpRequestMessage, Task<HttpResponseMessage>> ReplyAsync { get; set; }
        public readonly List<(string Method, string Url, string Body)> Seen = new();
        public readonly List<(string Url, string Value)> Authorizations = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // The body is read before logging so a test can check what was posted. A request with
            // no content is logged with an empty body.
            string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            // Requests may come from several threads, so each list is locked while it is added to.
            lock (Seen)
                Seen.Add((request.Method.Method, request.RequestUri.ToString(), body));
            lock (Authorizations)
                Authorizations.Add((
                    request.RequestUri.ToString(),
                    request.Headers.TryGetValues("Authorization", out var values) ? string.Join(",", values) : ""));
            // ReplyAsync takes precedence over Reply and is cut short by the request's
            // cancellation. With neither set the request fails as if the host could not be
            // reached.
            if (ReplyAsync != null) return await ReplyAsync(request).WaitAsync(cancel).ConfigureAwait(false);
            if (Reply == null) throw new HttpRequestException("no route to host");
            return Reply(request);
        }
    }

    /// <summary>
    /// Runs the client's prediction against a simulated server over an imperfect link and measures
    /// how far the client's position was from the server's for each input both of them applied:
    /// the worst of all of them, and the worst over the last quarter.
    /// </summary>
    private sealed class Link
    {
        public float Peak, Tail, Moved, LargestStep;

        public static Link Run(float fps, float oneWay, Vector3 offset, bool walking, float seconds, float drift = 0,
            (float At, Vector3 Delta)? jolt = null, float jitter = 0, float loss = 0)
        {
            // A fixed seed makes jitter and loss the same on every run, so a failing measurement
            // can be reproduced.
            var rng = new Random(12345);
            var link = new Link();
            using var session = OnlineUiSelfTest.Session();
            float dt = 1f / fps;
            var client = Vector3.Zero;
            // The server starts at offset while the client starts at zero, giving an initial error
            // the reconciliation must close.
            var server = offset;
            uint sent = 0, applied = 0, ackSeen = 0;
            var unacked = new List<InputFrame>();
            var inFlight = new List<(double At, InputFrame[] Frames)>();
            var incoming = new List<(double At, Snapshot Snap)>();
            var clientAt = new Dictionary<uint, Vector3>();
            var serverAt = new Dictionary<uint, Vector3>();
            double nextSend = 0, nextServer = 0, clock = 0;
            bool joltDone = false;
            for (double t = 0; t < seconds; t += dt)
            {
                // The server steps at thirty hertz until it has caught up with the client.
                while (clock <= t)
                {
                    // Input that has arrived is applied once, in sequence order.
                    for (int i = inFlight.Count - 1; i >= 0; i--)
                        if (inFlight[i].At <= clock)
                        {
                            foreach (var f in inFlight[i].Frames)
                                if (f.Seq > applied)
                                {
                                    // The move must match the client's own 8 units per second;
                                    // drift scales only the server side to make a steady mismatch
                                    // the prediction has to absorb.
                                    server += f.Wish * 8f * f.Dt * (1f + drift);
                                    serverAt[f.Seq] = server;
                                    applied = f.Seq;
                                }
                            inFlight.RemoveAt(i);
                        }

                    // A push the client never asked for: the server moves the body on its own.
                    if (jolt is { } j && !joltDone && clock >= j.At) { server += j.Delta; joltDone = true; }

                    // The server answers at 20 Hz, and an answer can be lost.
                    if (clock >= nextServer)
                    {
                        nextServer += 0.05;
                        if (rng.NextDouble() >= loss)
                            incoming.Add((clock + oneWay + rng.NextDouble() * jitter, Answer(applied, server)));
                    }
                    clock += 1.0 / 30.0;
                }

                // Arrivals are handled in acknowledgement order, so a late-delivered older answer
                // is seen before a newer one and then skipped as stale.
                foreach (var arrival in incoming.Where(d => d.At <= t).OrderBy(d => d.Snap.AckSeq).ToList())
                {
                    incoming.Remove(arrival);
                    var s = arrival.Snap;
                    // Answers can arrive out of order through jitter. One acknowledging less than
                    // the latest already taken would move the client back, so it is dropped.
                    if (s.AckSeq < ackSeen) continue; // a stale answer is ignored
                    ackSeen = s.AckSeq;
                    session.TakeSnapshot(s);
                    unacked.RemoveAll(f => f.Seq <= ackSeen);
                }

                // The correction is applied before this step's own move.
                var movedFor = session.Reconcile(dt);
                client += movedFor;
                link.Moved += movedFor.Length();
                link.LargestStep = MathF.Max(link.LargestStep, movedFor.Length());
                var wish = walking ? Vector3.UnitX : Vector3.Zero;
                client += wish * 8f * dt;
                sent++;
                session.RecordInput(dt, wish, InputFlags.None, 0f, 0f, client, CombatKeys.None);
                clientAt[sent] = client;
                unacked.Add(new InputFrame { Seq = sent, Dt = dt, Wish = wish });
                if (t >= nextSend)
                {
                    nextSend = t + 1.0 / 30.0;
                    // Each send carries up to the last 24 unacknowledged frames, so a lost answer
                    // or a late ack does not starve the server of input. At 30 sends per second
                    // that is about 0.8 s of history.
                    inFlight.Add((t + oneWay, unacked.TakeLast(24).ToArray()));
                }
            }

            // Only sequences both sides recorded are compared, in sequence order, so inputs the
            // server never applied are left out of Peak and Tail.
            var errors = serverAt.Keys.Where(clientAt.ContainsKey).OrderBy(k => k).Select(k => (clientAt[k] - serverAt[k]).Length()).ToList();
            link.Peak = errors.Count == 0 ? 0 : errors.Max();
            // Tail is the worst error over the last quarter of the shared sequences, after startup
            // and any jolt have had time to settle. With 100 errors it skips 75 and takes the max
            // of the final 25.
            link.Tail = errors.Count == 0 ? 0 : errors.Skip(errors.Count * 3 / 4).Max();
            return link;
        }
    }

    private sealed class Cases
    {
        public static readonly Cases Instance = new();

        internal bool TeleportClearsOwed()
        {
            using var session = Session();
            // The server placed us here. We moved before it had acted on any of our input.
            var home = new Vector3(10, 5, 10);
            session.RecordInput(0.016f, Vector3.UnitX, InputFlags.None, 0, 0, home, CombatKeys.None);
            session.RecordInput(0.016f, Vector3.UnitX, InputFlags.None, 0, 0, home + Vector3.UnitX * 0.1f, CombatKeys.None);
            session.TakeSnapshot(Answer(1, home + new Vector3(3, 0, 0)));
            // If nothing is owed before the move, the later zero checks would pass trivially, so
            // the case reports itself as not testing anything.
            if (session.OwedForChecks == Vector3.Zero)
                return Say("    a 3 voxel error was not owed before the teleport (the check is not testing anything)");

            session.ServerMoved(new Vector3(500, 20, 500), 1.2f);

            if (session.OwedForChecks != Vector3.Zero)
                return Say($"    after the server moved the captain {session.OwedForChecks} was still owed");
            // The move must also be handed out as a teleport with the new feet, here x = 500.
            if (session.TakeTeleport() is not var (feet, _) || feet.X != 500)
                return Say("    the teleport was not handed to the game");

            // An answer to something that left before the move must not put the error back.
            session.TakeSnapshot(Answer(2, home + new Vector3(4, 0, 0)));
            if (session.OwedForChecks != Vector3.Zero)
                return Say($"    a snapshot from before the teleport put {session.OwedForChecks} owed on the captain");
            return true;
        }
    }

    /// <summary>Records what a chat box sends and types text into it.</summary>
    private sealed class ChatHarness
    {
        public List<(ChatChannel Channel, string Target, string Text)> sent;
        public ChatBox box;

        internal void Send(ChatChannel channel, string target, string text) => sent.Add((channel, target, text));
        internal void Type(string text) { foreach (char c in text) box.OnCharacter(c); }
    }

    /// <summary>Opens a chat box, types text into it and submits it with Enter, recording what is sent.</summary>
    private sealed class SubmitHarness
    {
        public List<(ChatChannel Channel, string Target, string Text)> sent;
        public ChatBox box;

        internal void Send(ChatChannel channel, string target, string text) => sent.Add((channel, target, text));
        internal void Submit(string text)
        {
            box.Open();
            foreach (char c in text) box.OnCharacter(c);
            // Enter is delivered with the final flag set, which is what submits the line to the
            // send callback.
            box.OnKeyDown(Key.Enter, false, false, null, true);
        }
    }

    /// <summary>
    /// Draws the main menu with the online overlay over it for a stopped server, and records which of
    /// the overlay's buttons was pressed.
    /// </summary>
    private sealed class OverlayHarness
    {
        public bool newGame;
        public UiRenderer ui;
        public Widgets widgets;
        public MainMenu menu;
        public bool left, quit;

        internal void StartNewGame() => newGame = true;
        internal void Draw(ref OverlayScope scope)
        {
            ui.Begin(Width, Height);
            // A cursor at (-1, -1) lies off screen, so no button reads as hovered while the frame
            // is drawn.
            widgets.BeginFrame(new Vector2(-1, -1));
            menu.Draw(Width, Height, "Upper Dunwood", 16, 384);
            OnlineOverlay.Draw(widgets, Width, Height, scope.mode,
                "127.0.0.1", "Wren_2", "THE SERVER STOPPED ANSWERING", "",
                () => left = true, () => quit = true);
        }
    }

    private struct ChatScope
    {
        public ChatBox box;
    }

    private struct PlateScope
    {
        public UiRenderer ui;
        public Hud hud;
        public Camera eye;
        public EntityManager entities;
    }

    private struct OverlayScope
    {
        public OnlineOverlayMode mode;
    }
}
