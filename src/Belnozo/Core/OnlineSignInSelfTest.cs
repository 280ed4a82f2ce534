/*
 * Runs the online sign-in checks and returns how many failed, so 0 is a pass. Each suite adds up
 * Check results, and Check runs one named lambda that returns true or prints its reason through
 * Say and returns false. Most lambdas build a Rig, which joins a real OnlineScreen to a
 * FakeServer, a directory list and identity files in a fresh temporary folder. They drive it
 * through Open, keys, clicks and Await polling, then read the requests the server saw, the
 * sign-ins handed over and the files left on disk. The other checks call the parser, the stores
 * and the menu drawing directly, or search repository files as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

// OnlineSignInSelfTest - the sign-up screen sits between the title and the game: a LIST of the game's
// servers (the official one always, the ones the website lists when the list arrives), then a HOLD that
// makes that server yours for good, then a NAME, then a CONNECTING plate with its stages, then the
// game. There is no password field in the first-time flow and no change-server control anywhere, and
// ONLINE goes straight to the connecting plate once an identity file is there; its file is never guessed
// at (an unreadable one is a plate that names the file), lives beside the saves, is mirrored beside it,
// and a release never ships one. These checks drive the game's own screen over a fake server, with the
// identity kept in a temporary folder.
public static class OnlineSignInSelfTest
{
    /// <summary>BW_CHECK=signin: the screen and its files, then the same pages drawn. 0 = pass.</summary>
    public static int Run()
    {
        // Each suite returns its own count of failed checks, so the sum is the total number of
        // failures across all seven. The suites run in this fixed order. Each builds its own rigs
        // and temporary folders rather than sharing any, so the order only changes the order of
        // the printed lines.
        int bad = 0;
        bad += FirstTime();
        bad += IdentityPresent();
        bad += Plates();
        bad += Files();
        bad += Carrying();
        bad += Directory();
        bad += Pictures();
        return bad;
    }

    /// <summary>
    /// The host of the rig's official directory entry, of every identity SaveIdentity writes when
    /// no host is given, and the expected host wherever a check compares where the game was sent.
    /// FileNameFor maps it, in any letter case, to identity.json.
    /// </summary>
    private const string Official = "game.host.example";
    /// <summary>
    /// The protocol number the rig's screen claims as MyProtocol and the one StatusJson reports by
    /// default, so an unchanged status matches. The version check offsets it by one (Wire + 1) to
    /// produce a server one wire apart.
    /// </summary>
    private static readonly int Wire = 42;
    /// <summary>
    /// Every picture page in Pictures is drawn at each of these sizes. The third is much wider in
    /// proportion than the other two, which share one proportion, so layouts are also tried on a
    /// wide canvas.
    /// </summary>
    private static readonly (int Width, int Height)[] Canvases =
    {
        (1920, 1080), (1280, 720), (2580, 1080),
    };

    /// <summary>A 43-character secret (the website's shape). The seed is kept in it so a request that went
    /// missing names the run.</summary>
    private static string Secret(string seed) => ("S" + seed + "-").PadRight(43, 'x')[..43];

    /// <summary>
    /// Every canned answer goes through this: a response with the given status code and a UTF-8
    /// JSON body, so the client reads the same content type whatever the route.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode code, string body) => new(code)
    { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>
    /// Builds the status body the fake server returns. The defaults describe a server that is up on
    /// release 4 and on Wire, with 3 of 20 players and identity 1, which matches the rig's
    /// MyRelease of 4 and MyProtocol of Wire, so an unchanged status is joinable. A protocol below
    /// zero means Wire. For example, StatusJson(release: 7) changes only the release, and
    /// StatusJson(up: false) changes only up, so each call isolates one cause.
    /// </summary>
    private static string StatusJson(int release = 4, int protocol = -1, bool up = true,
        int identity = 1, int players = 3) =>
        "{\"up\":" + (up ? "true" : "false") + ",\"release\":" + release +
        ",\"protocol\":" + (protocol < 0 ? Wire : protocol) +
        ",\"players\":" + players + ",\"max\":20,\"identity\":" + identity + "}";

    /// <summary>
    /// Serializing a string with System.Text.Json produces a quoted JSON string literal with any
    /// quotes or backslashes escaped, so a name or secret spliced into a hand-built body still
    /// leaves valid JSON.
    /// </summary>
    private static string Quote(string text) =>
        System.Text.Json.JsonSerializer.Serialize(text);

    /// <summary>
    /// Creates every missing folder on the way to the file before writing it, so a check can lay
    /// out a whole install or staging tree with one call per file. Used by the update check to
    /// build both trees.
    /// </summary>
    internal static void WriteText(string folder, string relative, string text)
    {
        string path = Path.Combine(folder, relative);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Prints the reason and returns false, so a test can report and fail in one statement with
    /// return Say(...). Its lines are indented four spaces, so they sit above the verdict line of
    /// the check they belong to.
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }

    /// <summary>
    /// Returns 1 for a failure and 0 for a pass or a skip, which is exactly what the suites add up.
    /// The check's name is both its printed label and the text the filter searches.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        // When BW_CHECK is set to anything but this suite's own "signin", only checks whose name
        // contains it (ignoring case) run. A skipped check returns 0 and counts as a pass.
        string only = Environment.GetEnvironmentVariable("BW_CHECK");
        // For example, BW_CHECK=mirror runs the atomic-write check (its name says "mirrored") and
        // the backup check, and skips every other one. With BW_CHECK unset, empty or "signin",
        // every check runs.
        if (!string.IsNullOrEmpty(only) && !only.Equals("signin", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains(only, StringComparison.OrdinalIgnoreCase)) return 0;
        // A throw surfacing through BW_CHECK would skip every test after it, which hides failures.
        bool ok;
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        // Any detail lines printed by Say or by the catch above come out before this line, so the
        // verdict closes the check's block of output.
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    // ---------------- rigs ---------------------------------------------------------------------------

    /// <summary>The website's directory for the rig - three servers, official first.</summary>
    private static List<ServerEntry> Website() =>
    [
        new("official", "BELNOZO OFFICIAL", "THE MAIN WORLD.", "NORTH AMERICA", Official, 24642, 0),
        new("weekend", "WEEKEND WORLD", "A SMALL SERVER FOR FRIENDS.", "EUROPE", "weekend.example.org", 24642, 1),
        new("proving", "THE PROVING GROUND", "NEW THINGS FIRST.", "UNITED STATES - WEST", "proving.example.org", 24642, 2),
    ];

    /// <summary>One screen and the seams around it: a directory of a fake server's servers, that server for
    /// every request, the identity kept in a temporary folder (not the player's real one) and one host per
    /// test. Time is drained by the test itself, so the network waits and the watch's ticks are real.</summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// The single fake HTTP server behind every request the screen makes, whatever host a
        /// directory entry names. Checks read its Seen list (each request's Url and Body) and its
        /// Authorizations list (each request's Url and header Value).
        /// </summary>
        public readonly OnlineUiSelfTest.FakeServer Server;
        /// <summary>
        /// The renderer the screen draws into. Checks read QueuedForChecks to see the quads of the
        /// last frame: their position, size, glyph cell and colour.
        /// </summary>
        public readonly UiRenderer Ui = new();
        public readonly Widgets Widgets;
        public readonly OnlineScreen Screen;
        /// <summary>
        /// A new GUID in the name gives every rig its own folder, so identity and old sign-in files
        /// from one check never meet another's. Dispose deletes the folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(),
            "bw_signin_check_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The old sign-in store sits at online.json directly in the rig's folder, beside the
        /// "online" subfolder the identity stores use, so the carrying-over checks see both kinds
        /// of file together.
        /// </summary>
        public readonly OnlineLoginStore Legacy;
        /// <summary>
        /// Returned by the HostOverride seam on each call. Null means no override. The checks for
        /// the host override set it to a host and port, which switches the screen to a one-server
        /// list and a per-host identity file.
        /// </summary>
        public string? Host;
        /// <summary>
        /// What the Directory seam hands the screen. Left null, the seam returns null, which the
        /// checks expect to leave the list with only the built-in official entry. Set to Website(),
        /// the list grows to three entries.
        /// </summary>
        public List<ServerEntry>? Website;
        /// <summary>
        /// A synchronous route a check pins. Returning null falls through to the default answers in
        /// Answer. Throwing makes the request fail with that exception instead of answering.
        /// </summary>
        public Func<HttpRequestMessage, HttpResponseMessage?>? Route;
        /// <summary>
        /// Runs before Route and may await, so a check can hold one request open behind a
        /// TaskCompletionSource while the screen ticks. A null result falls through to Route and
        /// then to the defaults.
        /// </summary>
        public Func<HttpRequestMessage, Task<HttpResponseMessage?>>? RouteAsync;
        /// <summary>
        /// Every SignedIn event, with its sign-in and hand-off, in order. Checks wait for Count ==
        /// 1 as the sign of having reached the game, and read the first entry.
        /// </summary>
        public readonly List<(OnlineSignIn SignIn, OnlineHandoff Handoff)> Joins = new();
        /// <summary>
        /// Counts of SessionDiscarded and UpdateRequested events. A plate's BACK should raise the
        /// first only when there was a session, and UPDATE NOW should raise the second once.
        /// </summary>
        public int Discarded, Updates;

        /// <summary>
        /// Every seam points inside the rig: identity stores share the rig's online folder,
        /// accounts for any directory entry talk through the one fake server, and the directory and
        /// host override read the rig's fields. A check can therefore change Website, Host or the
        /// routes after construction, up to Open, and still see every request the screen makes.
        /// </summary>
        public Rig()
        {
            Server = new OnlineUiSelfTest.FakeServer { ReplyAsync = AnswerAsync };
            Widgets = new Widgets(Ui);
            Legacy = new OnlineLoginStore(Path.Combine(Folder, "online.json"));
            Screen = new OnlineScreen(Widgets, new OnlineScreenSeams
            {
                Identities = host => new OnlineIdentityStore(Path.Combine(Folder, "online"), host),
                Legacy = Legacy,
                AccountsFor = entry => new OnlineAccounts(entry.Host, entry.UdpPort, Server),
                Directory = _ => Task.FromResult(Website!),
                HostOverride = () => Host,
            })
            {
                // Release 4 and Wire match the defaults of StatusJson, so an unchanged status is
                // joinable. StageDwell and NameCheckDelay are zero so the stages and the name
                // check move on without waiting; the stage check raises StageDwell to 1 to test
                // the dwell.
                MyRelease = 4,
                MyProtocol = Wire,
                StageDwell = 0,
                NameCheckDelay = 0,
            };
            // The handlers are attached before any Open, so no sign-in, discard or update request
            // raised by the screen is missed by the counters.
            Screen.SignedIn += (signIn, handoff) => Joins.Add((signIn, handoff));
            Screen.SessionDiscarded += () => Discarded++;
            Screen.UpdateRequested += () => Updates++;
        }

        /// <summary>
        /// A new store over the same folder on each call, so a check always reads what is on disk
        /// now rather than anything held in memory. A null host selects the official file name.
        /// </summary>
        public OnlineIdentityStore Store(string? host = null) =>
            new(Path.Combine(Folder, "online"), host);

        /// <summary>Answers the five calls the flow makes: the status, the name, the sign-up, the carrying
        /// over and the connect ticket. Anything a check pinned with Route runs first.</summary>
        private async Task<HttpResponseMessage> AnswerAsync(HttpRequestMessage request)
        {
            await Task.Yield();   // the client's thread is not the game's; the seams may wait on it
            // A gated route's answer wins. When it returns null, the request goes on to Answer,
            // where Route and then the defaults decide.
            if (RouteAsync is not null && await RouteAsync(request).ConfigureAwait(false) is { } gated) return gated;
            return Answer(request);
        }

        /// <summary>
        /// Echoes the "name" from the request body into the sign-up and bind answers. For example,
        /// a register whose body is {"name":"Tester_1"} is answered with Secret("new") and that
        /// same name; a bind without a usable name is answered with the rig's saved name.
        /// </summary>
        private HttpResponseMessage Answer(HttpRequestMessage request)
        {
            // A pinned route answers first and bypasses the body reading below entirely.
            if (Route?.Invoke(request) is { } pinned) return pinned;
            string name = "";
            if (request.Content is not null)
            {
                try
                {
                    // The body is read by blocking on ReadAsStringAsync. An empty or non-JSON body
                    // makes Parse throw, which the empty catch turns into an empty name rather
                    // than a failed request.
                    using var body = System.Text.Json.JsonDocument.Parse(request.Content.ReadAsStringAsync().Result);
                    name = body.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                }
                catch (Exception) { }
            }
            // Unknown paths get a 404 with an empty object, so a request the flow should not make
            // shows up as a failure in the screen rather than a hang.
            return request.RequestUri!.AbsolutePath switch
            {
                "/api/online/status" => Json(HttpStatusCode.OK, StatusJson()),
                "/api/online/name" => Json(HttpStatusCode.OK, "{\"available\":true,\"reason\":\"\"}"),
                "/api/online/register" => Json(HttpStatusCode.OK, "{\"secret\":" + Quote(Secret("new")) +
                    ",\"name\":" + Quote(name) + "}"),
                "/api/online/bind" => Json(HttpStatusCode.OK, "{\"secret\":" + Quote(Secret("bound")) +
                    ",\"name\":" + Quote(name.Length > 0 ? name : "Wren_2") + "}"),
                "/api/online/ticket" => Json(HttpStatusCode.OK, "{\"ticket\":\"ticket-1\"}"),
                _ => Json(HttpStatusCode.NotFound, "{}"),
            };
        }

        /// <summary>
        /// Counts requests whose full URL contains the text, with an ordinal match. "/ticket"
        /// therefore matches the ticket call on any host, and "/api/online/name" matches the name
        /// check whatever its query.
        /// </summary>
        public int Count(string path) => Server.Seen.Count(s => s.Url.Contains(path, StringComparison.Ordinal));

        /// <summary>Drains the watch's seams the way BW_CHECK does: the loops run on the game's own tick.</summary>
        public void Update(float dt = 0.02f) => Screen.Update(dt);

        /// <summary>Waits for the screen to reach a step on its own (its network answers and the watch's
        /// ticks are real). False is a hang.</summary>
        public bool Await(Func<bool> done, double seconds = 3)
        {
            // Each pass gives the screen 0.02 s of its own time, then sleeps 4 ms of real time, so
            // screen time and wall-clock time differ. After the deadline one more update and test
            // are made, so a condition met on the last tick still counts. Await(() => false, 0.2)
            // is used purely to let 0.2 s of real time pass with the screen ticking.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                Screen.Update(0.02f);
                if (done()) return true;
                Thread.Sleep(4);
            }
            Screen.Update(0.02f);
            return done();
        }

        /// <summary>
        /// With no mouse given the pointer sits at (-1, -1), off the canvas, so nothing is hovered
        /// or pressed by accident in a frame drawn only to be looked at.
        /// </summary>
        public void Draw(int width = 1920, int height = 1080, Vector2? mouse = null)
        {
            Ui.Begin(width, height);
            Widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
            Screen.Draw(width, height);
        }

        /// <summary>Draws the screen and clicks the named part of it the way a mouse does.</summary>
        public bool Click(string what, int width = 1920, int height = 1080)
        {
            // Drawing first makes RectOf report this frame's layout. A zero width means the named
            // part was not drawn at this size, and the click returns false without pressing
            // anything.
            Draw(width, height);
            var (x, y, w, h) = Screen.RectOf(what);
            if (w <= 0) return false;
            return Widgets.Click(new Vector2(x + w / 2, y + h / 2));
        }

        /// <summary>
        /// Each character goes through OnCharacter in turn with no update in between, so a whole
        /// word reaches the screen as one burst of typing.
        /// </summary>
        public void Type(string text) { foreach (char ch in text) Screen.OnCharacter(ch); }

        public void Key(Silk.NET.Input.Key key) => Screen.OnKeyDown(key, false, false, null);

        public void Open() => Screen.Open();

        /// <summary>
        /// The screen is closed before its folder is removed. A folder that cannot be deleted is
        /// left behind without failing the check.
        /// </summary>
        public void Dispose()
        {
            Screen.Close();
            try { System.IO.Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }

    /// <summary>An identity file on disk, the way a player who has been made has one.</summary>
    private static OnlineIdentity SaveIdentity(Rig rig, string name = "Wren_2", string? secret = null,
        string? host = null)
    {
        // With no host the identity is for the official entry and is saved to the official file;
        // with a host it is a custom entry saved under that host's own file name. A failed save
        // throws, and Check reports the throw, so a setup fault never reads as a screen fault.
        var identity = new OnlineIdentity(name, host is null ? "official" : "custom",
            host is null ? "BELNOZO OFFICIAL" : "TEST SERVER", host ?? Official, 24642,
            secret ?? Secret("home"), DateTime.UtcNow, false);
        if (!rig.Store(host).Save(identity, out string error))
            throw new InvalidOperationException("the check could not write its identity: " + error);
        return identity;
    }

    // The answer for one path, and nothing for any other.
    private static HttpResponseMessage? Only(HttpRequestMessage r, string path, HttpResponseMessage answer)
        => r.RequestUri!.AbsolutePath == path ? answer : null;

    // ---------------- the way in: an identity is there ------------------------------------------------

    private static int IdentityPresent()
    {
        int bad = 0;

        // The path here is driven by Open alone: the identity file is read at once, so the first
        // assertions need no Await.
        bad += Check("an identity is there: ONLINE goes STRAIGHT to the CONNECTING plate - no list, no name " +
                     "entry, no form, nothing to type or ask - and the way in is the status, the versions, " +
                     "the key shown once for a ticket, and the sign-in handed to the game with that ticket " +
                     "in hand", () =>
        {
            using var rig = new Rig();
            SaveIdentity(rig);
            rig.Open();
            // Straight after Open, with no ticks yet, the screen must already be on the connecting
            // plate at its first stage.
            if (rig.Screen.Step != OnlineStep.Connecting || rig.Screen.Stage != OnlineStage.Reach)
                return Say($"    with an identity ONLINE opened on {rig.Screen.Step} at {rig.Screen.Stage}");
            if (rig.Screen.Cards.Count != 0)
                return Say("    a list of servers was built for a player who already has one");
            rig.Draw();
            if (rig.Screen.IsTyping) return Say("    the plate claims the keyboard");

            if (!rig.Await(() => rig.Joins.Count == 1))
                return Say($"    the way in never reached the game ({rig.Screen.Step} {rig.Screen.Stage} {rig.Screen.Failure})");
            // The requests must be exactly the status and then the ticket, in that order, so any
            // name check, sign-up or bind made on the way in fails the check.
            var asked = rig.Server.Seen.Select(s => new Uri(s.Url).AbsolutePath).ToArray();
            if (!new[] { "/api/online/status", "/api/online/ticket" }.SequenceEqual(asked))
                return Say("    the way in asked " + string.Join(", ", asked));
            string key = Secret("home");
            var (signIn, handoff) = rig.Joins[0];
            // The sign-in handed to the game carries the saved secret as its token, plus the saved
            // name and the official host.
            if (signIn.Token != key || signIn.Name != "Wren_2" || signIn.Host != Official)
                return Say("    the game was handed " + signIn.Host + " " + signIn.Name);
            // Single also demands exactly one ticket call; its bearer must be the saved secret.
            if (rig.Server.Authorizations.Single(a => a.Url.EndsWith("/ticket", StringComparison.Ordinal)).Value
                != "Bearer " + key)
                return Say("    the key was not shown as the bearer of the ticket call");
            // The hand-off must still hold the ticket the screen fetched, so the game can take it
            // instead of asking again.
            var ticket = handoff.TakeTicket();
            if (ticket?.Ticket != "ticket-1") return Say("    the ticket the screen fetched was not handed over");
            // After the hand-off the screen stays up on the connecting plate at its Character
            // stage, waiting for the game to report on the session.
            return rig.Screen is { Showing: true, Step: OnlineStep.Connecting, Stage: OnlineStage.Character }
                ? true
                : Say($"    after the hand-off the screen is {rig.Screen.Step} at {rig.Screen.Stage}");
        });

        bad += Check("the plate's stages are told in order - REACHING THE SERVER, CHECKING THE VERSION, " +
                     "SIGNING IN, then the game's LOADING YOUR CHARACTER - and each waits on its own answer " +
                     "(the ticket is not asked for before the version is known)", () =>
        {
            // The nested initializer sets StageDwell to 1 s after the Rig constructor has set it
            // to 0, so this check alone tests the dwell.
            using var rig = new Rig { Screen = { StageDwell = 1f } };
            var statusGate = new TaskCompletionSource();
            var ticketGate = new TaskCompletionSource();
            // Both the status and the ticket calls wait on their own gate, so the test decides
            // when each answer arrives and can look at the stage in between.
            rig.RouteAsync = async r =>
            {
                if (r.RequestUri!.AbsolutePath == "/api/online/status") await statusGate.Task;
                if (r.RequestUri.AbsolutePath == "/api/online/ticket") await ticketGate.Task;
                return null;
            };
            SaveIdentity(rig);
            rig.Open();
            if (rig.Screen.Stage != OnlineStage.Reach) return Say($"    the first stage is {rig.Screen.Stage}");
            // Half a second of screen time with the status still held must leave the plate at
            // Reach.
            rig.Update(0.5f);
            if (rig.Screen.Stage != OnlineStage.Reach)
                return Say("    the plate moved on before the server answered");

            statusGate.TrySetResult();
            if (!rig.Await(() => rig.Screen.Stage == OnlineStage.Version))
                return Say($"    the status came and the stage is {rig.Screen.Stage}");
            // The status has come but the version stage has only begun, so no ticket call may have
            // been made yet.
            if (rig.Count("/ticket") != 0) return Say("    the key was shown before the version was checked");
            // The version stage must stay up for its dwell: 0.4 s of screen time is less than the
            // 1 s dwell, so the stage is still Version, and a further 0.7 s (1.1 s in all) moves
            // it on to SignIn.
            rig.Update(0.4f);
            if (rig.Screen.Stage != OnlineStage.Version) return Say("    the version stage did not stay up for its dwell");
            rig.Update(0.7f);
            if (rig.Screen.Stage != OnlineStage.SignIn) return Say($"    after the dwell the stage is {rig.Screen.Stage}");

            ticketGate.TrySetResult();
            if (!rig.Await(() => rig.Screen.Stage == OnlineStage.Character && rig.Joins.Count == 1))
                return Say("    the ticket came and the game was not handed the sign-in");
            // Each stage is forced in turn through ForShot and drawn; a frame with fewer than 40
            // queued quads counts as a plate that drew almost nothing.
            foreach (var stage in new[] { OnlineStage.Reach, OnlineStage.Version, OnlineStage.SignIn,
                OnlineStage.Character })
            {
                rig.Screen.ForShot(OnlineStep.Connecting, null, 0, "", null, "", "", false, 0f, OnlineFailure.None,
                    null, stage, "", "BELNOZO OFFICIAL ALPHA", "", 0, false, null, "Wren_2");
                rig.Draw();
                if (rig.Ui.QueuedForChecks().Count < 40) return Say($"    the plate at {stage} drew almost nothing");
            }
            return true;
        });

        bad += Check("the screen WATCHES the session it handed over: a failure at the UDP door is a plate of " +
                     "the right kind (full, removed, signed in elsewhere, restarting, banned, a version that " +
                     "changed, no answer) with the right buttons; BACK drops the session; a world begun puts " +
                     "the screen away; a session that never starts is a plate, not a wait for ever", () =>
        {
            // Each row gives a refusal reason, or none, with the session's words and the failure
            // kind expected. Where the reason is null, only the words tell the cases apart: the
            // first two phrases are expected to read as Unreachable and the third as Generic.
            foreach (var (reason, words, kind) in new (RefuseReason?, string, OnlineFailure)[]
            {
                (RefuseReason.Full, "THE SERVER IS FULL", OnlineFailure.Full),
                (RefuseReason.Kicked, "REMOVED BY THE GAMEMAKER", OnlineFailure.Kicked),
                (RefuseReason.SignedInElsewhere, "SIGNED IN SOMEWHERE ELSE", OnlineFailure.SignedInElsewhere),
                (RefuseReason.Restarting, "THE SERVER IS RESTARTING", OnlineFailure.Restarting),
                (RefuseReason.Banned, "THIS CHARACTER IS BANNED", OnlineFailure.Banned),
                (RefuseReason.WrongVersion, "UPDATE REQUIRED", OnlineFailure.VersionChanged),
                (RefuseReason.WrongRelease, "UPDATE REQUIRED", OnlineFailure.VersionChanged),
                (RefuseReason.BadToken, "SIGN IN AGAIN", OnlineFailure.VersionChanged),
                (null, "CANNOT REACH THE SERVER", OnlineFailure.Unreachable),
                (null, "THE SERVER STOPPED ANSWERING", OnlineFailure.Unreachable),
                (null, "DISCONNECTED FROM THE SERVER", OnlineFailure.Generic),
            })
            {
                // A new rig per row, so the discard count and the screen's step start fresh for
                // each refusal.
                using var rig = new Rig();
                SaveIdentity(rig);
                rig.Open();
                if (!rig.Await(() => rig.Joins.Count == 1)) return Say("    the way in never reached the game");
                using var session = new OnlineSession(rig.Joins[0].SignIn, new RemotePlayers());
                // Observing a live session whose world has not begun must leave the plate on
                // Connecting.
                rig.Screen.Observe(session, false, "THE GROUND IS BEING MADE");
                if (rig.Screen.Step != OnlineStep.Connecting) return Say("    a session still knocking changed the plate");
                // The session is failed with the row's words and reason, and the next Observe must
                // turn that into the plate of the row's kind.
                session.FailForChecks(words, reason);
                rig.Screen.Observe(session, false, "");
                if (rig.Screen.Step != OnlineStep.Failed || rig.Screen.Failure != kind)
                    return Say($"    refused {reason} / '{words}' is {rig.Screen.Step} {rig.Screen.Failure}, not {kind}");
                if (rig.Screen.PlateButtons().Count(b => b.Primary) != 1)
                    return Say($"    the {kind} plate has no single primary button");

                // Escape acts as BACK: it must drop the session once (Discarded 1) and put the
                // screen away.
                rig.Key(Silk.NET.Input.Key.Escape);
                if (rig.Discarded != 1 || rig.Screen.Showing)
                    return Say($"    BACK on the {kind} plate left the session ({rig.Discarded} dropped, showing {rig.Screen.Showing})");
            }

            using var done = new Rig();
            SaveIdentity(done);
            done.Open();
            done.Await(() => done.Joins.Count == 1);
            using var begun = new OnlineSession(done.Joins[0].SignIn, new RemotePlayers());
            // Passing true to Observe, for a world begun, must put the screen away without
            // discarding the session.
            done.Screen.Observe(begun, true, "");
            if (done.Screen.Showing || done.Discarded != 0)
                return Say("    a world begun did not put the screen away (or dropped the session)");

            using var stuck = new Rig();
            SaveIdentity(stuck);
            stuck.Open();
            stuck.Await(() => stuck.Joins.Count == 1);
            // No Observe is made here: four updates of 2 s each give the screen 8 s of its own
            // time with a session that never began, which must end on a Generic failure plate.
            for (int second = 0; second < 4; second++) stuck.Update(2f); // a session that never begins
            return stuck.Screen.Step == OnlineStep.Failed && stuck.Screen.Failure == OnlineFailure.Generic
                ? true
                : Say($"    a session that never began left the plate {stuck.Screen.Step} {stuck.Screen.Failure}");
        });

        return bad;
    }

    // ---------------- the plates and the tries --------------------------------------------------------

    private static int Plates()
    {
        int bad = 0;

        bad += Check("server not reachable: a status that never comes, or says it is down, or a ticket call " +
                     "that cannot be made is THE SERVER DID NOT ANSWER with RETRY and BACK - RETRY (or Enter) " +
                     "begins again from the top and gets in when the server is back; BACK goes to the title; " +
                     "the identity file is untouched", () =>
        {
            // Three ways of failing: every request throws, the status says the server is down, or
            // only the ticket call throws.
            foreach (string cause in new[] { "refused", "down", "ticket" })
            {
                using var rig = new Rig();
                var identity = SaveIdentity(rig);
                // The "ticket" route throws only for the ticket path and returns null for the
                // rest, so the status is answered and the failure lands at the last step.
                rig.Route = r => cause switch
                {
                    "refused" => throw new HttpRequestException("no route to host"),
                    "down" => Only(r, "/api/online/status", Json(HttpStatusCode.OK, StatusJson(up: false))),
                    _ => r.RequestUri!.AbsolutePath == "/api/online/ticket"
                        ? throw new HttpRequestException("reset") : null,
                };
                rig.Open();
                if (!rig.Await(() => rig.Screen.Step == OnlineStep.Failed))
                    return Say($"    ({cause}) the way in never gave up ({rig.Screen.Step} {rig.Screen.Stage})");
                if (rig.Screen.Failure != OnlineFailure.Unreachable)
                    return Say($"    ({cause}) read {rig.Screen.Failure}");
                var buttons = rig.Screen.PlateButtons();
                var labels = buttons.Select(b => b.Label).ToArray();
                if (labels == null || labels.Length != 2 || labels[0] != "RETRY" || labels[1] != "BACK" || !buttons[0].Primary)
                    return Say($"    ({cause}) the buttons were " + string.Join(", ", buttons.Select(b => b.Label)));

                // Clearing the route brings the server back. Enter then acts as the primary RETRY
                // and must run the whole way in again, up to the game.
                rig.Route = null;
                rig.Key(Silk.NET.Input.Key.Enter);
                if (!rig.Await(() => rig.Joins.Count == 1))
                    return Say($"    ({cause}) RETRY did not get in once the server was back ({rig.Screen.Step} {rig.Screen.Failure})");
                // Neither the failure nor the retry may rewrite the identity file's secret.
                if (rig.Store().Load().Identity?.Secret != identity.Secret)
                    return Say($"    ({cause}) the identity changed while the server was down");
            }

            // BACK walks away to the title.
            using var back = new Rig();
            SaveIdentity(back);
            // Every request throws. With no session ever made, Escape must close the screen
            // without raising SessionDiscarded.
            back.Route = _ => throw new HttpRequestException("no route");
            back.Open();
            back.Await(() => back.Screen.Step == OnlineStep.Failed);
            back.Key(Silk.NET.Input.Key.Escape);
            return back.Screen.Showing || back.Discarded != 0
                ? Say("    BACK on a plate with no session did not simply close it") : true;
        });

        bad += Check("version mismatch, each as it is: the server on a later release is UPDATE NEEDED with " +
                     "UPDATE NOW when the updater has it (Enter presses it) and the website's words when it " +
                     "does not; this copy the later one is THE SERVER IS BEING UPDATED with RETRY; a " +
                     "development build is told so; one wire apart is told so - and the key is never shown to " +
                     "a server that would refuse the game", () =>
        {
            // Each row gives the server's release, an offset to its wire, this copy's release,
            // whether the updater has an update, and the kind and buttons expected. For example, a
            // server on 6 with this copy on 4 is UpdateNeeded when an update is offered and
            // UpdateOnWebsite when not; this copy on 0 reads as NotARelease; the same release with
            // the wire one apart is WireMismatch.
            foreach (var (name, serverRelease, wireDelta, myRelease, offered, kind, buttons) in new[]
            {
                ("server newer, updater has it", 6, 0, 4, true, OnlineFailure.UpdateNeeded,
                    new[] { "UPDATE NOW", "BACK" }),
                ("server newer, nothing to offer", 6, 0, 4, false, OnlineFailure.UpdateOnWebsite,
                    new[] { "BACK" }),
                ("this copy newer", 3, 0, 4, true, OnlineFailure.ServerBeingUpdated,
                    new[] { "RETRY", "BACK" }),
                ("development build", 6, 0, 0, false, OnlineFailure.NotARelease, new[] { "BACK" }),
                ("same release, another wire", 4, 1, 4, false, OnlineFailure.WireMismatch,
                    new[] { "RETRY", "BACK" }),
            })
            {
                using var rig = new Rig();
                SaveIdentity(rig);
                rig.Screen.MyRelease = myRelease;
                rig.Screen.UpdateOffered = offered;
                // Only the status call is changed; any later call falls through to the defaults.
                // None should come, as the check on the ticket count shows.
                rig.Route = r => Only(r, "/api/online/status",
                    Json(HttpStatusCode.OK, StatusJson(serverRelease, Wire + wireDelta)));
                rig.Open();
                if (!rig.Await(() => rig.Screen.Step == OnlineStep.Failed))
                    return Say($"    ({name}) never failed ({rig.Screen.Step})");
                if (rig.Screen.Failure != kind) return Say($"    ({name}) read {rig.Screen.Failure}, not {kind}");
                if (!rig.Screen.PlateButtons().Select(b => b.Label).SequenceEqual(buttons))
                    return Say($"    ({name}) the buttons were " + string.Join(", ", rig.Screen.PlateButtons().Select(b => b.Label)));
                // For every row no ticket call may have been made, so the secret never reaches a
                // server that would refuse this copy.
                if (rig.Count("/ticket") != 0) return Say($"    ({name}) the key was shown to a server that would refuse this game");
                if (kind == OnlineFailure.UpdateNeeded)
                {
                    // On the UpdateNeeded plate, Enter must press UPDATE NOW, which raises
                    // UpdateRequested once.
                    rig.Key(Silk.NET.Input.Key.Enter);
                    if (rig.Updates != 1) return Say("    Enter on UPDATE NEEDED did not press UPDATE NOW");
                }
            }
            // RETRY once the server has caught up: the way in begins again from the top.
            using var catching = new Rig();
            SaveIdentity(catching);
            // A server on release 3, one below this copy's 4, fails first as ServerBeingUpdated.
            // Clearing the route and pressing Enter (RETRY) must then get in.
            catching.Route = r => Only(r, "/api/online/status", Json(HttpStatusCode.OK, StatusJson(release: 3)));
            catching.Open();
            catching.Await(() => catching.Screen.Step == OnlineStep.Failed);
            catching.Route = null;
            catching.Key(Silk.NET.Input.Key.Enter);
            if (!catching.Await(() => catching.Joins.Count == 1))
                return Say("    RETRY after the server caught up did not get in");

            // The classification itself, on its own so a check pins the rule: a server on a LATER release
            // is fixed by updating either way, but only UPDATE NEEDED can offer to do it here.
            if (OnlineScreen.VersionFailure(new ServerStatus(ServerState.UpdateRequired, 0, 0, 6, Wire, false),
                    4, true) != OnlineFailure.UpdateNeeded)
                return Say("    VersionFailure(later release, offered)");
            // The classifier is called directly with a status naming release 6 against this copy's
            // 4; only whether an update is offered changes the answer.
            if (OnlineScreen.VersionFailure(new ServerStatus(ServerState.UpdateRequired, 0, 0, 6, Wire, false),
                    4, false) != OnlineFailure.UpdateOnWebsite)
                return Say("    VersionFailure(later release, not offered)");
            // The hint's words are pinned exactly for both directions: a server release 5 against
            // 4, and 3 against 4.
            if (OnlineScreen.UpdateHint(new ServerStatus(ServerState.UpdateRequired, 0, 0, 5, Wire, false), 4, Wire)
                != "SERVER ON RELEASE 5, YOURS 4 - UPDATE TO PLAY")
                return Say("    UpdateHint changed its words");
            return OnlineScreen.UpdateHint(new ServerStatus(ServerState.UpdateRequired, 0, 0, 3, Wire, false), 4, Wire)
                != "YOURS IS 4, SERVER 3 - IT IS BEING UPDATED"
                ? Say("    UpdateHint (server older) changed its words") : true;
        });

        bad += Check("banned: the server's 403 says who, why and until when, and the plate shows exactly " +
                     "that - the reason, the end as a date, BACK only - and nothing about it is kept as the " +
                     "identity's: the key is still the key", () =>
        {
            using var rig = new Rig();
            var identity = SaveIdentity(rig);
            // Only the ticket call is answered 403 with an error, an end time and a reason.
            // Everything before it succeeds, so the ban is met at the last step.
            rig.Route = r => Only(r, "/api/online/ticket",
                Json(HttpStatusCode.Forbidden, "{\"error\":\"BANNED\",\"until\":" +
                    "\"2026-10-14T12:00:00.0000000Z\",\"reason\":\"SPAMMING THE WORLD CHAT\"}"));
            rig.Open();
            if (!rig.Await(() => rig.Screen.Step == OnlineStep.Failed)) return Say($"    the ban never showed ({rig.Screen.Step})");
            if (rig.Screen.Failure != OnlineFailure.Banned) return Say($"    a ban read {rig.Screen.Failure}");
            // FactsForChecks is what the plate shows. Its reason, end time and name must be the
            // server's reason, the server's end time and the saved identity's name.
            var facts = rig.Screen.FactsForChecks!;
            if (facts.Reason != "SPAMMING THE WORLD CHAT" || facts.Until != DateTimeOffset.Parse("2026-10-14T12:00:00Z")
                || facts.Name != "Wren_2")
                return Say($"    the plate's facts were '{facts.Reason}' {facts.Until} {facts.Name}");
            // UntilText must render the end as a date of the form month, day, year, then AT and a
            // time. An end ten years from now must read as FURTHER NOTICE.
            if (!OnlinePlate.UntilText(facts.Until).StartsWith("OCT 14 2026 AT ", StringComparison.Ordinal))
                return Say("    the end reads '" + OnlinePlate.UntilText(facts.Until) + "'");
            if (OnlinePlate.UntilText(DateTimeOffset.UtcNow.AddYears(10)) != "FURTHER NOTICE")
                return Say("    a ban of ten years does not read as FURTHER NOTICE");
            if (!rig.Screen.PlateButtons().Select(b => b.Label).SequenceEqual(new[] { "BACK" }))
                return Say("    a ban plate offers more than BACK");
            // The identity file keeps its secret through a ban.
            return rig.Store().Load().Identity?.Secret == identity.Secret ? true
                : Say("    a ban cost the player their key");
        });

        bad += Check("the server does not know this character any more (a 401): the plate says so and " +
                     "offers CREATE A NEW ONE ON THIS SAME SERVER - and NOTHING is made by itself; pressing " +
                     "it is the name entry again on the SAME server (no list), the old name offered back, " +
                     "the old key set aside (not deleted) when the new one is written, then straight in; " +
                     "Escape on that name entry goes back to the plate", () =>
        {
            using var rig = new Rig();
            var identity = SaveIdentity(rig, secret: Secret("forgotten"));
            // Only the TICKET call with the OLD key is answered 401; the name's own check and the new
            // sign-up use other keys, so a re-check of the same name cannot be mistaken for this.
            rig.Route = r => r.RequestUri!.AbsolutePath == "/api/online/ticket" &&
                r.Headers.TryGetValues("Authorization", out var header) &&
                header.Any(x => x.Contains(Secret("forgotten"), StringComparison.Ordinal))
                    ? Json(HttpStatusCode.Unauthorized, "{\"error\":\"SIGN IN AGAIN\"}") : null;
            rig.Open();
            if (!rig.Await(() => rig.Screen.Step == OnlineStep.Failed)) return Say($"    a forgotten key never showed ({rig.Screen.Step})");
            if (rig.Screen.Failure != OnlineFailure.UnknownAccount) return Say($"    a 401 read {rig.Screen.Failure}");
            var buttons = rig.Screen.PlateButtons();
            var labels = buttons.Select(b => b.Label).ToArray();
            // Exactly three buttons in this order, the first primary.
            if (labels == null || labels.Length != 3 || labels[0] != "CREATE A NEW ONE ON THIS SAME SERVER"
                || labels[1] != "RETRY" || labels[2] != "BACK" || !buttons[0].Primary)
                return Say("    the buttons were " + string.Join(", ", buttons.Select(b => b.Label)));
            // Before any press, nothing may have been registered and the file must still hold the
            // old secret.
            if (rig.Count("/register") != 0 || rig.Store().Load().Identity?.Secret != identity.Secret)
                return Say("    something was made, or the old key changed, before the player pressed anything");

            // The button's action is invoked directly rather than clicked, so the check tests the
            // action, not the layout.
            buttons[0].Action();
            // The name entry must open with the identity's own name already in it, and without a
            // server list.
            if (rig.Screen.Step != OnlineStep.Name || rig.Screen.NameText != "Wren_2")
                return Say($"    CREATE A NEW ONE opened {rig.Screen.Step} with '{rig.Screen.NameText}'");
            if (rig.Screen.Cards.Count != 0)
                return Say("    the list of servers was shown: the identity's server is the only one there is");
            // Escape on this name entry returns to the same 401 plate, not to the title or a list.
            rig.Key(Silk.NET.Input.Key.Escape);
            if (rig.Screen.Step != OnlineStep.Failed || rig.Screen.Failure != OnlineFailure.UnknownAccount)
                return Say("    Escape on the new name did not go back to the plate");

            // Pressed again, the name entry's check of the old name uses the name path, not the
            // ticket path, so the pinned 401 does not touch it and the name reads as Free.
            rig.Screen.PlateButtons()[0].Action();
            if (!rig.Await(() => rig.Screen.NameState == NameStatus.Free))
                return Say($"    the old name was not checked ({rig.Screen.NameState})");
            // With the route gone, Enter makes the new character with the default sign-up answer
            // and then gets in with its key.
            rig.Route = null;
            rig.Key(Silk.NET.Input.Key.Enter);
            if (!rig.Await(() => rig.Joins.Count == 1))
                return Say($"    the new character never got in ({rig.Screen.Step} {rig.Screen.Failure} '{rig.Screen.Error}')");
            var back = rig.Store().Load().Identity;
            // The new file must hold the new secret, still on the official entry and host.
            if (back?.Secret != Secret("new") || back.ServerId != "official" || back.Host != Official)
                return Say($"    the identity after is {back}");
            // The old identity is expected in exactly one file matching
            // identity.replaced-*.json.old in the same folder, still holding the old secret.
            var bak = System.IO.Directory.GetFiles(Path.Combine(rig.Folder, "online"), "identity.replaced-*.json.old");
            if (bak.Length != 1 || !File.ReadAllText(bak[0]).Contains(identity.Secret, StringComparison.Ordinal))
                return Say("    the old key was not set aside beside the new one");
            // Exactly one register call over the whole check, made by the press and not before.
            return rig.Count("/register") == 1 ? true : Say($"    {rig.Count("/register")} characters were made, not one");
        });

        bad += Check("a busy server (429, 503) is THE SERVER IS BUSY with RETRY; and every plate - each kind " +
                     "of failure the screen can show - has words in the font's own alphabet, one primary " +
                     "button, and a way back, so nobody is left on a plate with nothing to press", () =>
        {
            foreach (int code in new[] { 429, 503 })
            {
                using var rig = new Rig();
                SaveIdentity(rig);
                // Only the ticket call is answered with the busy code, so each of 429 and 503 is
                // met at the last step of the way in.
                rig.Route = r => Only(r, "/api/online/ticket",
                    Json((HttpStatusCode)code, "{\"error\":\"TOO MANY TRIES - WAIT A MINUTE\"}"));
                rig.Open();
                if (!rig.Await(() => rig.Screen.Step == OnlineStep.Failed) || rig.Screen.Failure != OnlineFailure.Busy)
                    return Say($"    a {code} read {rig.Screen.Failure}");
            }

            using var all = new Rig();
            // One set of facts with every field filled, so each kind of plate has whatever words
            // it needs to draw.
            var facts = new PlateFacts("BELNOZO OFFICIAL", "Wren_2", 6, Wire, 4, Wire, 20, "A REASON",
                DateTimeOffset.UtcNow.AddDays(2), "SOMETHING THE SYSTEM SAID", "SAID BY THE SESSION");
            // Every failure kind except None is tried.
            foreach (var kind in Enum.GetValues<OnlineFailure>().Where(k => k != OnlineFailure.None))
            {
                var words = OnlinePlate.WordsFor(kind, facts);
                var lines = new List<string> { words.Eyebrow, words.Headline };
                lines.AddRange(words.Lines);
                foreach (string line in lines)
                {
                    // A character counts as undrawable when BitmapFont gives it the same index as
                    // a space: any non-space character mapped there would be drawn as a blank.
                    if (line.Length == 0) return Say($"    {kind} has an empty line");
                    foreach (char ch in line)
                        if (ch != ' ' && BitmapFont.IndexOf(ch) == BitmapFont.IndexOf(' '))
                            return Say($"    {kind} says '{ch}', which the font cannot draw: {line}");
                }
                // The plate is forced to this kind through ForShot so its buttons can be read
                // without reaching it through the network.
                all.Screen.ForShot(OnlineStep.Failed, null, 0, "", null, "", "", false, 0f, kind, facts,
                    OnlineStage.Reach, "", "BELNOZO OFFICIAL ALPHA");
                var buttons = all.Screen.PlateButtons();
                // Between one and three buttons, with exactly one primary.
                if (buttons.Count is < 1 or > 3 || buttons.Count(b => b.Primary) != 1)
                    return Say($"    {kind}'s buttons: {string.Join(", ", buttons.Select(b => b.Label))}");
                // KeyNotSaved is the one plate allowed to hold BACK back.
                if (kind != OnlineFailure.KeyNotSaved && buttons.All(b => b.Label != "BACK"))
                    return Say($"    {kind} has no BACK");
            }
            return true;
        });

        return bad;
    }

    // ---------------- the list, and the hold, and the name --------------------------------------------

    private static int FirstTime()
    {
        int bad = 0;

        bad += Check("first time ever: ONLINE with no identity and no old sign-in opens THE SERVER LIST - " +
                     "the official server on it, its status asked - and nothing is created, nothing is sent " +
                     "but the status", () =>
        {
            using var rig = new Rig();
            rig.Open();
            // With no identity, no old sign-in and the rig's Website null, Open must show the
            // server list.
            if (rig.Screen.Step != OnlineStep.Servers)
                return Say($"    a first visit opened on {rig.Screen.Step}");
            // The list must hold only the built-in official entry.
            if (!(rig.Screen.Cards?.Count == 1 && rig.Screen.Cards[0]?.Entry is { Id: "official" }))
                return Say("    the list read " + string.Join(", ", rig.Screen.Cards.Select(c => c.Entry.Id)));
            // Waiting for the status turns the card Online; its fields come from StatusJson's
            // defaults, 3 players of 20 and identity 1 as true.
            if (!rig.Await(() => rig.Screen.Cards[0].Status.State == ServerState.Online))
                return Say($"    the official server never read as online ({rig.Screen.Cards[0].Status.State})");
            var status = rig.Screen.Cards[0].Status;
            if (status.Players != 3 || status.Max != 20 || !status.Identity)
                return Say($"    the status read {status}");
            // Every request seen so far must be a status call.
            if (rig.Server.Seen.Any(s => !s.Url.EndsWith("/status", StringComparison.Ordinal)))
                return Say("    something other than the status was asked: " + string.Join(", ", rig.Server.Seen.Select(s => s.Url)));
            // No identity file may exist until a name has been chosen.
            if (rig.Store().Load().State != IdentityState.Missing)
                return Say("    an identity file appeared before a name was chosen");
            return rig.Screen.IsTyping ? Say("    the list claims the keyboard") : true;
        });

        bad += Check("the list: a server is chosen with the mouse or the arrow keys, and CONTINUE answers " +
                     "only for one this copy can join - an offline server, one on a later release (until the " +
                     "updater has it) and one older than the sign-up are each shut, with their reasons", () =>
        {
            using var rig = new Rig { Website = Website() };
            // Routes by host: the weekend server's requests throw, the proving server reports
            // release 7 (above this copy's 4), and the official server gets the defaults.
            rig.Route = r => r.RequestUri!.Host switch
            {
                "weekend.example.org" => throw new HttpRequestException("no route to host"),
                "proving.example.org" => Json(HttpStatusCode.OK, StatusJson(release: 7)),
                _ => null,
            };
            rig.Open();
            // The list has settled when all three cards are there and none is still Checking.
            if (!rig.Await(() => rig.Screen.Cards.Count == 3 &&
                rig.Screen.Cards.All(c => c.Status.State != ServerState.Checking)))
                return Say($"    the list never settled ({rig.Screen.Cards.Count} servers)");
            var states = rig.Screen.Cards.Select(c => c.Status.State).ToArray();
            // Only the official and proving states are pinned: Online, and UpdateRequired for
            // release 7.
            if (states[0] != ServerState.Online || states[2] != ServerState.UpdateRequired)
                return Say("    the states read " + string.Join(", ", states));
            if (!rig.Screen.CanContinue) return Say("    CONTINUE is shut on the official server, which can be joined");
            // Down moves the choice from 0 to 1, and again to 2, the proving server, where
            // CONTINUE must stay shut while no update is offered.
            rig.Key(Silk.NET.Input.Key.Down);
            if (rig.Screen.Selected != 1) return Say($"    the Down arrow chose {rig.Screen.Selected}");
            rig.Key(Silk.NET.Input.Key.Down);
            if (rig.Screen.Selected != 2 || rig.Screen.CanContinue)
                return Say("    a server on a later release can be continued to without an update to offer");
            // With an update offered, CONTINUE opens and turns into the updater's button; Enter
            // must then raise UpdateRequested once and leave the list showing.
            rig.Screen.UpdateOffered = true;
            if (!rig.Screen.CanContinue || !rig.Screen.ContinueUpdates)
                return Say("    with an update on offer, CONTINUE should say UPDATE NOW and answer");
            rig.Key(Silk.NET.Input.Key.Enter);
            if (rig.Updates != 1 || rig.Screen.Step != OnlineStep.Servers)
                return Say($"    UPDATE NOW on the list did not hand over to the updater ({rig.Updates}, {rig.Screen.Step})");
            rig.Screen.UpdateOffered = false;
            // Up twice moves the choice from 2 to 1 to 0.
            rig.Key(Silk.NET.Input.Key.Up);
            rig.Key(Silk.NET.Input.Key.Up);
            if (rig.Screen.Selected != 0) return Say($"    the Up arrow left the choice at {rig.Screen.Selected}");
            // The mouse chooses the card under it the way ENTER presses CONTINUE.
            rig.Draw();
            // The choice is first moved away to 2, so a click on the first card is seen to change
            // it back to 0.
            rig.Screen.Select(2);
            if (!rig.Click("card0") || rig.Screen.Selected != 0)
                return Say($"    a click on the first card chose {rig.Screen.Selected}");
            // CONTINUE on a server older than the sign-up is a plate - nothing is asked of the player yet.
            rig.Route = r => r.RequestUri!.AbsolutePath == "/api/online/status"
                ? Json(HttpStatusCode.OK, StatusJson(release: 4, identity: 0)) : null;
            rig.Screen.Cards[0].Status = new ServerStatus(ServerState.Online, 3, 20, 4, Wire, false);
            rig.Screen.Continue();
            return rig.Screen.Step == OnlineStep.Failed && rig.Screen.Failure == OnlineFailure.NoNewCharacters
                ? true
                : Say($"    an older server let the sign-up begin ({rig.Screen.Step} {rig.Screen.Failure})");
        });

        bad += Check("THIS BECOMES YOUR SERVER FOR GOOD is HELD: a press let go, or slid off the button, " +
                     "chooses nothing; the pointer held for the whole hold does; so does Enter held - but only " +
                     "an Enter first seen UP on this step (the one that pressed CONTINUE does not finish it)", () =>
        {
            using var rig = new Rig();
            rig.Open();
            if (!rig.Await(() => rig.Screen.CanContinue)) return Say("    the list never allowed CONTINUE");
            rig.Screen.Continue();
            if (rig.Screen.Step != OnlineStep.Confirm) return Say($"    CONTINUE went to {rig.Screen.Step}");
            rig.Draw();
            // The hold button's rectangle comes from the frame just drawn; the press is made at
            // its centre.
            var (hx, hy, hw, hh) = rig.Screen.RectOf("hold");
            var mouse = new Vector2(hx + hw / 2, hy + hh / 2);
            // Click presses the button, and SetMouse keeps the pointer over it for the following
            // updates, which is what holding the pointer means here.
            rig.Widgets.Click(mouse);
            rig.Widgets.SetMouse(mouse);
            // 15 updates of 0.02 s each are 0.3 s of hold; the wipe must then stand between 0.3
            // and 0.7 of the way.
            for (int i = 0; i < 15; i++) rig.Update();   // 0.3 s: not a hold yet
            float partial = rig.Screen.HoldProgress;
            // Letting go mid-way, followed by one update, must leave the step on Confirm with the
            // progress back at 0.
            rig.Screen.OnPointerUp();
            rig.Update();
            // Letting go part-way chooses nothing.
            if (partial is < 0.3f or > 0.7f)
                return Say($"    after 0.3 s of the pointer the wipe stood at {partial:0.00}, not about half");
            if (rig.Screen.Step != OnlineStep.Confirm || rig.Screen.HoldProgress != 0)
                return Say($"    letting go left {rig.Screen.Step} at {rig.Screen.HoldProgress:0.00}");
            // 10 updates (0.2 s) on the button, then 40 updates (0.8 s) with the pointer off it.
            // Together that is 1 s, more than the 0.8 s that completes a hold below, so only
            // leaving the button can explain staying on Confirm.
            rig.Widgets.Click(mouse);
            rig.Widgets.SetMouse(mouse);
            for (int i = 0; i < 10; i++) rig.Update();
            rig.Widgets.SetMouse(new Vector2(5, 500));           // off the button
            for (int i = 0; i < 40; i++) rig.Update();
            if (rig.Screen.Step != OnlineStep.Confirm) return Say("    a press slid off the button went on to choose");
            rig.Screen.OnPointerUp();

            // The keyboard: Enter held is a hold, Enter on the SAME press is not, and an Enter that was
            // already down when the step opened - the press that pressed CONTINUE, whose key-up one frame
            // later would otherwise finish the hold - is not either.
            using var keys = new Rig();
            keys.Open();
            if (!keys.Await(() => keys.Screen.CanContinue)) return Say("    the keyboard rig never allowed CONTINUE");
            // EnterHeld is already true when CONTINUE is pressed, as if the key that pressed it
            // were still down. 80 updates (1.6 s) must leave the step on Confirm.
            keys.Screen.EnterHeld = true;               // the key already down when CONTINUE was pressed
            keys.Screen.Continue();
            for (int i = 0; i < 80; i++) keys.Update();
            if (keys.Screen.Step != OnlineStep.Confirm)
                return Say("    the Enter that pressed CONTINUE went on to choose the server by itself");
            // One update with Enter up lets the screen see a fresh press go down.
            keys.Screen.EnterHeld = false;              // a fresh press is seen going down
            keys.Update();
            keys.Screen.EnterHeld = true;
            // 20 updates are 0.4 s, still short of a hold; 20 more make 0.8 s and must move the
            // step on to the name entry.
            for (int i = 0; i < 20; i++) keys.Update();
            if (keys.Screen.Step != OnlineStep.Confirm) return Say("    Enter chose the server in 0.4 s: that is not a hold");
            for (int i = 0; i < 20; i++) keys.Update();
            if (keys.Screen.Step != OnlineStep.Name)
                return Say($"    Enter held for 0.8 s left the screen on {keys.Screen.Step}");

            // And a hold that is held through stays with the ordinary mouse button.
            using var again = new Rig();
            again.Open();
            if (!again.Await(() => again.Screen.CanContinue)) return Say("    the second rig never allowed CONTINUE");
            again.Screen.Continue();
            again.Draw();
            (hx, hy, hw, hh) = again.Screen.RectOf("hold");
            mouse = new Vector2(hx + hw / 2, hy + hh / 2);
            again.Widgets.Click(mouse);
            again.Widgets.SetMouse(mouse);
            // 40 updates (0.8 s) with the pointer held on the button must finish the hold.
            for (int i = 0; i < 40; i++) again.Update();
            return again.Screen.Step == OnlineStep.Name ? true
                : Say($"    the pointer held for 0.8 s left the screen on {again.Screen.Step}");
        });

        bad += Check("CHOOSE A NAME: it is checked LIVE as it is typed (too short, a space, fine) and the " +
                     "server is asked once the player rests - a burst of typing is ONE question; a taken " +
                     "name and a reserved one stop CREATE with the server's words; a free one allows it; a " +
                     "server that cannot be asked says so and the sign-up decides", () =>
        {
            using var rig = new Rig();
            rig.Open();
            rig.Await(() => rig.Screen.CanContinue);
            rig.Screen.Continue();
            // ConfirmServer is called directly, skipping the hold, to reach the name entry.
            rig.Screen.ConfirmServer();
            if (rig.Screen.Step != OnlineStep.Name) return Say($"    ConfirmServer went to {rig.Screen.Step}");
            if (!rig.Screen.IsTyping) return Say("    the name entry does not claim the keyboard (F11 would eat letters)");
            if (rig.Screen.NameState != NameStatus.Empty) return Say($"    an empty box read {rig.Screen.NameState}");

            // The number of name checks so far, so later counts are measured from here.
            int asked = rig.Count("/api/online/name");
            // Two letters break the length rule and must read as Invalid with the server's length
            // words, without asking the server.
            rig.Type("ab");
            if (rig.Screen.NameState != NameStatus.Invalid || rig.Screen.NameReason != "AT LEAST 3 LETTERS")
                return Say($"    'ab' read {rig.Screen.NameState} / '{rig.Screen.NameReason}'");
            rig.Key(Silk.NET.Input.Key.Backspace);              // back to the empty name
            rig.Key(Silk.NET.Input.Key.Backspace);
            // A space between letters breaks the character rule, with its own words.
            rig.Type("a b");                                    // a space between two letters
            if (rig.Screen.NameState != NameStatus.Invalid || rig.Screen.NameReason != "LETTERS, NUMBERS, - AND _ ONLY")
                return Say("    'a b' said '" + rig.Screen.NameReason + "'");
            // One update passes with the name broken; the count of name checks must not change, as
            // a broken name is never sent.
            rig.Update();                                       // the debounce has not fired: a broken name is never asked
            if (rig.Count("/api/online/name") != asked) return Say("    a name that breaks the rules was sent to the server to ask");

            rig.Key(Silk.NET.Input.Key.Backspace);              // "a "
            rig.Key(Silk.NET.Input.Key.Backspace);              // "a"
            rig.Key(Silk.NET.Input.Key.Backspace);              // the empty name
            // A name that keeps both rules reads as Waiting at once, before any update, and then
            // as Free once the server has answered.
            rig.Type("Wren_2");
            if (rig.Screen.NameState != NameStatus.Waiting) return Say($"    a well-made name read {rig.Screen.NameState} before the server was asked");
            rig.Await(() => rig.Screen.NameState == NameStatus.Free);
            if (rig.Screen.NameState != NameStatus.Free) return Say($"    a free name read {rig.Screen.NameState}");
            // Six letters typed without updates in between must produce exactly one name check,
            // and its query must carry the whole name.
            if (rig.Count("/api/online/name") != asked + 1) return Say($"    typing one name asked the server {rig.Count("/api/online/name") - asked} times");
            if (!rig.Server.Seen.Any(s => s.Url.Contains("/api/online/name?name=Wren_2", StringComparison.Ordinal)))
                return Say("    the question did not carry the whole name");

            // Names containing Gamemaker are answered as not allowed, and every other name as
            // taken, each with the server's own words.
            rig.Route = r => r.RequestUri!.AbsolutePath != "/api/online/name" ? null
                : r.RequestUri.Query.Contains("Gamemaker", StringComparison.Ordinal)
                    ? Json(HttpStatusCode.OK, "{\"available\":false,\"reason\":\"THAT NAME IS NOT ALLOWED\"}")
                    : Json(HttpStatusCode.OK, "{\"available\":false,\"reason\":\"THAT NAME IS TAKEN\"}");
            foreach (var (checking, words, state) in new[]
            {
                ("Wren", "THAT NAME IS TAKEN", NameStatus.Taken),
                ("Gamemaker", "THAT NAME IS NOT ALLOWED", NameStatus.NotAllowed),
            })
            {
                while (rig.Screen.NameText.Length > 0) rig.Key(Silk.NET.Input.Key.Backspace);
                // The entry is emptied first, so each row's name is typed whole.
                rig.Type(checking);
                rig.Await(() => rig.Screen.NameState is not NameStatus.Waiting and not NameStatus.Checking);
                if (rig.Screen.NameState != state || rig.Screen.NameReason != words)
                    return Say($"    '{checking}' read {rig.Screen.NameState} / '{rig.Screen.NameReason}'");
                int registers = rig.Count("/api/online/register");
                // Enter is CREATE. With the server's no, no register call may be made and the
                // screen may not be working, and the error line must repeat the server's words.
                rig.Key(Silk.NET.Input.Key.Enter);              // CREATE refuses without the server saying yes
                if (rig.Count("/api/online/register") != registers || rig.Screen.Working)
                    return Say($"    '{checking}' was sent to be created though the server had said no");
                if (rig.Screen.Error != words) return Say($"    pressing CREATE on '{checking}' said '{rig.Screen.Error}'");
            }

            // The server being asked about is not the same as the name being refused.
            rig.Route = r => r.RequestUri!.AbsolutePath == "/api/online/name"
                ? Json(HttpStatusCode.ServiceUnavailable, "{}") : null;
            while (rig.Screen.NameText.Length > 0) rig.Key(Silk.NET.Input.Key.Backspace);
            rig.Type("Wren_7");
            rig.Await(() => rig.Screen.NameState == NameStatus.NotAsked);
            if (rig.Screen.NameState != NameStatus.NotAsked) return Say($"    an unanswered check read {rig.Screen.NameState}");
            rig.Route = null;
            // With the route cleared, Enter on a name that could not be checked must start the
            // sign-up.
            rig.Key(Silk.NET.Input.Key.Enter);              // untested is not refused; the server may have been busy
            return rig.Screen.Working || rig.Count("/api/online/register") > 0
                ? true : Say("    a name the server could not be asked about was not tried");
        });

        bad += Check("CREATE sends the NAME AND NOTHING ELSE - no password, in this body or any other of the " +
                     "whole way - and the key that comes back is written to the identity file BEFORE the " +
                     "screen goes on; then CONNECTING, with the key (never the name) shown to the server", () =>
        {
            using var rig = new Rig();
            rig.Open();
            rig.Await(() => rig.Screen.CanContinue);
            rig.Screen.Continue();
            rig.Screen.ConfirmServer();
            rig.Type("Wren_2");
            rig.Await(() => rig.Screen.NameState == NameStatus.Free);
            rig.Key(Silk.NET.Input.Key.Enter);
            if (!rig.Screen.Working) return Say("    CREATE sent nothing");
            if (!rig.Await(() => rig.Screen.Step == OnlineStep.Connecting))
                return Say($"    the sign-up never reached CONNECTING ({rig.Screen.Step}, error '{rig.Screen.Error}')");

            // Single requires exactly one register call, and its body must be exactly the name
            // object with nothing else in it.
            var register = rig.Server.Seen.Single(s => s.Url.EndsWith("/register", StringComparison.Ordinal));
            if (register.Body != "{\"name\":\"Wren_2\"}") return Say("    the sign-up body was " + register.Body);
            var saved = rig.Store().Load();
            // The file must be Ready with the chosen name, the official entry, host and port, the
            // returned secret, and Legacy false.
            if (saved.State != IdentityState.Ready || saved.Identity is not { Name: "Wren_2", ServerId: "official",
                Host: Official, UdpPort: 24642 } ident || ident.Secret != Secret("new") || ident.Legacy)
                return Say($"    the identity file read {saved.State} {saved.Identity}");
            if (!rig.Await(() => rig.Joins.Count == 1)) return Say($"    the sign-in never reached the game ({rig.Screen.Step} {rig.Screen.Failure})");
            var (signIn, handoff) = rig.Joins[0];
            if (signIn.Token != Secret("new") || signIn.Name != "Wren_2" || signIn.Host != Official || signIn.UdpPort != 24642)
                return Say($"    the game was handed {signIn.Host}:{signIn.UdpPort} {signIn.Name}");
            // TakeTicket gives the ticket once, with Ok true; a second call returns null.
            var taken = handoff.TakeTicket();
            if (taken is not { Ok: true, Ticket: "ticket-1" }) return Say("    the ticket in hand was not given exactly once");
            if (handoff.TakeTicket() is not null) return Say("    the ticket in hand was not given exactly once");

            // No URL or body anywhere in the flow may contain the word password, in any case.
            if (rig.Server.Seen.Any(s => s.Body.Contains("password", StringComparison.OrdinalIgnoreCase)
                || s.Url.Contains("password", StringComparison.OrdinalIgnoreCase)))
                return Say("    a request of the first-time flow mentions a password");
            string secret = Secret("new");
            // The secret must never appear in a URL or a body.
            if (rig.Server.Seen.Any(s => s.Body.Contains(secret, StringComparison.Ordinal)
                || s.Url.Contains(secret, StringComparison.Ordinal)))
                return Say("    the secret was put in a body or an address");
            // The secret may appear in exactly one Authorization header, and that one on the
            // ticket call.
            var shown = rig.Server.Authorizations.Where(a => a.Value.Contains(secret, StringComparison.Ordinal)).ToList();
            return shown is [{ Url: var url }] && url.EndsWith("/ticket", StringComparison.Ordinal) ? true
                : Say($"    the secret was shown {shown.Count} times: {string.Join(", ", shown.Select(a => a.Url))}");
        });

        bad += Check("NO PASSWORD FIELD ANYWHERE in the first-time flow: no step of it draws stars, takes a " +
                     "password, or claims the keyboard but for the name - and a character typed on the list, " +
                     "the hold or a plate goes nowhere", () =>
        {
            using var rig = new Rig();
            // The glyph cell for '*'. Any quad drawn with that cell and an alpha above 0.05 counts
            // as a visible star.
            float star = UiRenderer.CellU('*');
            rig.Open();
            rig.Await(() => rig.Screen.CanContinue);
            rig.Draw();
            // A character typed on the list must not start typing, fill the name or draw stars.
            rig.Screen.OnCharacter('x');
            if (rig.Screen.IsTyping || rig.Screen.NameText.Length > 0
                || rig.Ui.QueuedForChecks().Any(q => q.U == star && q.Colour.W > 0.05f))
                return Say("    the list takes typing or draws stars");
            rig.Screen.Continue();
            rig.Draw();
            rig.Screen.OnCharacter('x');
            if (rig.Screen.IsTyping || rig.Ui.QueuedForChecks().Any(q => q.U == star && q.Colour.W > 0.05f))
                return Say("    THIS BECOMES YOUR SERVER FOR GOOD takes typing or draws stars");
            rig.Screen.ConfirmServer();
            rig.Type("Wren_2");
            rig.Draw();
            if (rig.Ui.QueuedForChecks().Any(q => q.U == star && q.Colour.W > 0.05f)) return Say("    the name entry draws stars: a name is shown as it is");
            return rig.Screen.Step == OnlineStep.Name && rig.Screen.NameText == "Wren_2" ? true
                : Say("    the name did not go in as typed");
        });

        bad += Check("a way back out at each step and no way to change server: Escape goes name -> list -> " +
                     "title, a request in flight is let go of first, and the screen offers no change-server " +
                     "control anywhere on the list, the hold or the name", () =>
        {
            using var rig = new Rig();
            rig.Open();
            rig.Await(() => rig.Screen.CanContinue);
            rig.Screen.Continue();
            // Escape on the hold goes back to the list.
            rig.Key(Silk.NET.Input.Key.Escape);
            if (rig.Screen.Step != OnlineStep.Servers) return Say($"    Escape on the hold went to {rig.Screen.Step}");
            rig.Screen.Continue();
            rig.Screen.ConfirmServer();
            // Escape on the name entry goes back to the list as well, not to the hold.
            rig.Key(Silk.NET.Input.Key.Escape);
            if (rig.Screen.Step != OnlineStep.Servers) return Say($"    Escape on the name went to {rig.Screen.Step}");
            // A request in flight is let go of before the arrow is followed back.
            var gate = new TaskCompletionSource<HttpResponseMessage?>();
            // Only the register call is held open behind the gate; every other request falls
            // through to the defaults.
            rig.RouteAsync = r => r.RequestUri!.AbsolutePath == "/api/online/register" ? gate.Task : Task.FromResult<HttpResponseMessage?>(null);
            rig.Screen.Continue();
            rig.Screen.ConfirmServer();
            rig.Type("Wren_2");
            rig.Await(() => rig.Screen.NameState == NameStatus.Free);
            rig.Key(Silk.NET.Input.Key.Enter);
            if (!rig.Screen.Working) return Say("    CREATE did not leave the screen working");
            // The first Escape while the sign-up is in flight must only let go of it: Working
            // clears and the step stays on the name entry.
            rig.Key(Silk.NET.Input.Key.Escape);
            if (rig.Screen.Working || rig.Screen.Step != OnlineStep.Name)
                return Say("    Escape did not let go of the sign-up and give the name back");
            // The held sign-up now answers with a secret. Letting 0.2 s pass and finding no
            // identity file shows that a late answer is dropped.
            gate.TrySetResult(Json(HttpStatusCode.OK, "{\"secret\":\"" + Secret("late") + "\",\"name\":\"Wren_2\"}"));
            rig.Await(() => false, 0.2);
            if (rig.Store().Load().State != IdentityState.Missing)
                return Say("    an answer that came after Escape was kept as an identity");
            // And out of the screen; and the screen HAS no way to choose another server, anywhere.
            rig.Key(Silk.NET.Input.Key.Escape);
            rig.Key(Silk.NET.Input.Key.Escape);
            if (rig.Screen.Showing) return Say("    Escape from the list did not close the screen");

            // A click anywhere along the foot of the list does nothing, closes the screen or goes on to
            // the hold - never anything else.
            var seen = new HashSet<string>();
            // Steps of 8 px across the 1920-px width make 240 rigs, each clicked once at y 1020.
            // Each result is recorded as showing/step/selected/updates, and the set must be
            // exactly the three outcomes named below, each of them seen at least once.
            for (int width = 0; width < 1920; width += 8)
            {
                using var sweep = new Rig();
                sweep.Open();
                sweep.Await(() => sweep.Screen.CanContinue);
                sweep.Draw();
                sweep.Widgets.Click(new Vector2(width, 1020));
                seen.Add($"{sweep.Screen.Showing}/{sweep.Screen.Step}/{sweep.Screen.Selected}/{sweep.Updates}");
            }
            return seen.SetEquals(["True/Servers/0/0", "False/Closed/0/0", "True/Confirm/0/0"]) ? true
                : Say("    the foot of the list answers " + string.Join(" | ", seen));
        });

        return bad;
    }

    // ---------------- the identity's file -------------------------------------------------------------

    private static int Files()
    {
        int bad = 0;

        bad += Check("where it lives: ONE identity file under the saves folder, in a folder of its own (the " +
                     "title's LOAD GAME reads every *.json directly in the saves folder as a world, and must " +
                     "never list this); the official server's is identity.json and any other host " +
                     "(BW_ONLINE_HOST) has a file of its own", () =>
        {
            // The default store's file must be Paths.Saves, then "online", then identity.json.
            string path = Path.Combine(Paths.Saves, "online", "identity.json");
            if (new OnlineIdentityStore().FilePath != path)
                return Say("    the default file is " + new OnlineIdentityStore().FilePath);
            // No host, the official host, and the official host in other letter case all map to
            // identity.json.
            if (OnlineIdentityStore.FileNameFor(null) != "identity.json"
                || OnlineIdentityStore.FileNameFor(Official) != "identity.json"
                || OnlineIdentityStore.FileNameFor("GAME.Host.Example") != "identity.json")
                return Say("    the official server's identity is not identity.json");
            // Other hosts get their own files with each character outside the host's safe set
            // replaced by an underscore. For example "[::1]:8095" gives three underscores for the
            // bracket and two colons, then 1, then two underscores for the bracket and colon, then
            // 8095.
            if (OnlineIdentityStore.FileNameFor("127.0.0.1:9000") != "identity.127.0.0.1_9000.json"
                || OnlineIdentityStore.FileNameFor("[::1]:8095") != "identity.___1__8095.json")
                return Say("    other hosts' files: " + OnlineIdentityStore.FileNameFor("127.0.0.1:9000")
                    + ", " + OnlineIdentityStore.FileNameFor("[::1]:8095"));

            string saves = TempFolder("saves");
            try
            {
                var store = new OnlineIdentityStore(Path.Combine(saves, "online"));
                if (!store.Save(new OnlineIdentity("Wren_2", "official", "BELNOZO OFFICIAL", Official, 24642, Secret("x"),
                    DateTime.UtcNow, false), out string saved)) return Say("    save: " + saved);
                // With the identity saved under saves/online, the title's ListAll over the saves
                // folder must find no world at all.
                return SaveSystem.ListAll(saves).Count == 0
                    ? true : Say("    the title's LOAD GAME list reads the identity as a world");
            }
            finally { Wipe(saves); }
        });

        bad += Check("written ATOMICALLY and mirrored: the whole file goes to a temporary file and is moved " +
                     "over the real name, then its mirror the same way, and it is read back before it is " +
                     "believed - a crash at the worst moment (after the temporary file is written, before " +
                     "the move) leaves the old file exactly as it was and no temporary file behind", () =>
        {
            string folder = TempFolder("identity");
            try
            {
                var store = new OnlineIdentityStore(folder);
                var first = new OnlineIdentity("Wren_2", "official", "BELNOZO OFFICIAL", Official, 24642, Secret("first"),
                    new DateTime(2026, 10, 10, 12, 0, 0, DateTimeKind.Utc), false);
                if (!store.Save(first, out string error)) return Say("    the first save failed: " + error);
                // After a good save, the file and its mirror must have the same text, and no .tmp
                // file may be left.
                if (File.ReadAllText(store.FilePath) != File.ReadAllText(store.BackupPath))
                    return Say("    the mirror is not the file");
                if (System.IO.Directory.GetFiles(folder).Any(f => f.EndsWith(".tmp", StringComparison.Ordinal)))
                    return Say("    a temporary file was left behind by a good save");
                if (!File.ReadAllText(store.FilePath).Contains("\"secret\""))
                    return Say("    the file does not hold the key");

                var saveAfter = File.ReadAllBytes(store.FilePath);
                var backupAfter = File.ReadAllBytes(store.BackupPath);
                // The replacement differs in both name and secret, so either field shows which
                // version survived.
                var replaced = first with { Secret = Secret("second"), Name = "Wren_3" };
                try
                {
                    // BeforeSwap is a static hook; it is reset in finally so no later save in any
                    // check is cut short by it.
                    OnlineIdentityStore.BeforeSwap = _ => throw new IOException("the power went");
                    // The cut-short save must return false and fill in its error text.
                    if (store.Save(replaced, out string cut) || cut.Length == 0)
                        return Say("    a save that was cut short said it was fine");
                }
                finally { OnlineIdentityStore.BeforeSwap = null; }
                // The file and its mirror must be byte for byte as they were before the failed
                // save.
                if (!File.ReadAllBytes(store.FilePath).SequenceEqual(saveAfter)
                    || !File.ReadAllBytes(store.BackupPath).SequenceEqual(backupAfter))
                    return Say("    a cut-short save changed the file or its mirror");
                if (System.IO.Directory.GetFiles(folder).Any(f => f.EndsWith(".tmp", StringComparison.Ordinal)))
                    return Say("    a cut-short save left its temporary file behind");
                if (store.Load().Identity?.Secret != first.Secret)
                    return Say("    after the crash the identity is not the old one, whole");

                // And the same crash one step later, between the two moves: the file has been swapped, its
                // mirror has not. The identity is whole and it is the new one.
                int swaps = 0;
                try
                {
                    OnlineIdentityStore.BeforeSwap = _ => { if (++swaps == 2) throw new IOException("the power went again"); };
                    if (store.Save(replaced, out _)) return Say("    a save whose mirror could not be written said it was fine");
                }
                finally { OnlineIdentityStore.BeforeSwap = null; }
                // The load must give the new identity, whole, from the main file.
                var load = store.Load().Identity;
                if (load is null || load.Name != "Wren_3" || load.Secret != replaced.Secret)
                    return Say("    after the file was swapped and the mirror was not, the identity is not the new one, whole");
                if (System.IO.Directory.GetFiles(folder).Any(f => f.EndsWith(".tmp", StringComparison.Ordinal)))
                    return Say("    the second crash left a temporary file behind");

                // The writability probe leaves no file behind.
                return store.CanWrite(out _) && System.IO.Directory.GetFiles(folder).All(f => !f.Contains(".write-test-", StringComparison.Ordinal))
                    ? true : Say("    the writability probe left its file behind or said no to a folder that can be written");
            }
            finally { Wipe(folder); }
        });

        bad += Check("NEVER GUESSED AT: a file that is there and cannot be read - cut short, empty, the wrong " +
                     "shape, a name or a key that is not one, no server - is UNREADABLE, never 'no identity': " +
                     "the screen shows a plate that names the file and the reason, makes NOTHING on any " +
                     "server, shows no list and no name entry, and leaves the file's bytes exactly as they " +
                     "were; fixing the file and pressing READ IT AGAIN goes straight in", () =>
        {
            // Each bad case below is derived from this serialized text. The Replace calls only
            // change it when Serialize writes a space after each colon; if it did not, the case
            // would load as Ready and the check would fail on that.
            string good = OnlineIdentityStore.Serialize(new OnlineIdentity("Wren_2", "official", "BELNOZO OFFICIAL", Official, 24642,
                Secret("home"), DateTime.UtcNow, false));
            foreach (var (name, text) in new (string Name, string Text)[]
            {
                ("cut short", good[..(good.Length / 2)]),
                ("empty", ""),
                ("an array", "[1,2,3]"),
                ("a name that is not one", good.Replace("\"name\": \"Wren_2\"", "\"name\": \"a b\"")),
                ("a key cut short", good.Replace(Secret("home"), "abc")),
                ("no server", good.Replace("\"host\": \"game.host.example\"", "\"host\": \"\"")),
                ("not JSON", "this is not what a key file looks like"),
            })
            {
                using var rig = new Rig();
                string file = rig.Store().FilePath;
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Only the main file is written, with no mirror beside it, so nothing can be read
                // in its place.
                File.WriteAllText(file, text);
                var before = File.ReadAllBytes(file);
                // The store alone must call each case Unreadable before the screen is involved at
                // all.
                var read = rig.Store().Load();
                if (read.State != IdentityState.Unreadable)
                    return Say($"    ({name}) was read as {read.State}");

                // Opening over an unreadable file must go straight to the IdentityUnreadable
                // plate, with no list built.
                rig.Open();
                if (rig.Screen.Step != OnlineStep.Failed || rig.Screen.Failure != OnlineFailure.IdentityUnreadable)
                    return Say($"    ({name}) the screen opened on {rig.Screen.Step} {rig.Screen.Failure}");
                if (rig.Screen.Cards.Count != 0)
                    return Say($"    ({name}) a list of servers was built over an identity that is merely unreadable");
                // The plate's detail must mention identity.json and run to at least 20 characters,
                // so the player is told which file and why.
                if (!rig.Screen.FactsForChecks!.Detail.Contains("identity.json", StringComparison.OrdinalIgnoreCase) ||
                    rig.Screen.FactsForChecks.Detail.Length < 20)
                    return Say($"    ({name}) the plate does not name the file: '{rig.Screen.FactsForChecks.Detail}'");
                if (!rig.Screen.PlateButtons().Select(b => b.Label).SequenceEqual(new[] { "READ IT AGAIN", "BACK" }))
                    return Say($"    ({name}) the buttons were " + string.Join(", ", rig.Screen.PlateButtons().Select(b => b.Label)));

                // Nothing is asked of any server until the file is dealt with; watching asks nothing either.
                rig.Await(() => false, 0.1);
                if (rig.Server.Seen.Count != 0)
                    return Say($"    ({name}) the server was asked {string.Join(", ", rig.Server.Seen.Select(s => s.Url))} over an unreadable identity");
                if (!File.ReadAllBytes(file).SequenceEqual(before)) return Say($"    ({name}) the file was changed");

                // Fix the file the way a player can, and it is read again - and gets in.
                File.WriteAllText(file, good);
                File.WriteAllText(rig.Store().BackupPath, good);
                rig.Key(Silk.NET.Input.Key.Enter);
                if (!rig.Await(() => rig.Joins.Count == 1))
                    return Say($"    ({name}) a file put right did not get in ({rig.Screen.Step} {rig.Screen.Failure})");
                if (rig.Count("/register") != 0) return Say($"    ({name}) a character was made");
            }
            return true;
        });

        bad += Check("the mirror: a damaged file is read from its backup beside it (and put right), a file " +
                     "that is gone is too, and with both damaged it is UNREADABLE - never a first visit", () =>
        {
            string folder = TempFolder("mirror");
            try
            {
                var store = new OnlineIdentityStore(folder);
                var identity = new OnlineIdentity("Wren_2", "official", "BELNOZO OFFICIAL", Official, 24642,
                    Secret("kept"), DateTime.UtcNow, false);
                store.Save(identity, out _);
                // The main file is cut to a fragment while its mirror stays good.
                File.WriteAllText(store.FilePath, "{\"name\":\"Wren");
                var read = store.Load();
                // The load must be Ready from the mirror, with FromBackup true and the saved
                // secret.
                if (read.State != IdentityState.Ready || !read.FromBackup || read.Identity?.Secret != identity.Secret)
                    return Say($"    a damaged file with a good mirror read {read.State} (backup {read.FromBackup})");
                // A second load, no longer from the mirror, shows the first load wrote the main
                // file back.
                var again = store.Load();      // the file is put right from the backup
                if (again is not { State: IdentityState.Ready, FromBackup: false })
                    return Say("    the damaged file was not put right from the mirror");
                // With the main file deleted, the load must again come from the mirror and
                // recreate the file.
                File.Delete(store.FilePath);
                again = store.Load();
                if (again is not { State: IdentityState.Ready, FromBackup: true } || !File.Exists(store.FilePath))
                    return Say("    a file that is gone was not restored from its mirror");
                // Both copies unreadable must be Unreadable; both gone must be Missing. Only that
                // last case would lead to a first visit.
                File.WriteAllText(store.FilePath, "garbage");
                File.WriteAllText(store.BackupPath, "more garbage");
                if (store.Load().State != IdentityState.Unreadable) return Say("    both damaged was not UNREADABLE");
                File.Delete(store.FilePath);
                File.Delete(store.BackupPath);
                return store.Load().State == IdentityState.Missing ? true : Say("    nothing there was not MISSING");
            }
            finally { Wipe(folder); }
        });

        bad += Check("an update keeps the identity and a release never ships it: the installer leaves " +
                     "content/saves exactly as it was whatever the zip holds there (a different identity in " +
                     "the zip does not land), the release script leaves the saves folder home, and the file " +
                     "sits where the installer does not go", () =>
        {
            string work = TempFolder("update");
            try
            {
                string installed = Path.Combine(work, "install");
                string staging = Path.Combine(work, "staging");
                string backup = Path.Combine(work, "backup");
                var identity = new OnlineIdentity("Wren_2", "official", "BELNOZO OFFICIAL", Official, 24642, Secret("mine"),
                    DateTime.UtcNow, false);
                // The installed tree holds a real identity under content/saves/online, and the
                // staging tree holds a different identity and a mirror at the same places.
                var store = new OnlineIdentityStore(Path.Combine(installed, "content", "saves", "online"));
                store.Save(identity, out _);
                WriteText(installed, "Belnozo.exe", "OLD");
                WriteText(installed, "content/items/old.json", "OLD");
                WriteText(staging, "Belnozo.exe", "NEW");
                WriteText(staging, "content/items/new.json", "NEW");
                WriteText(staging, "content/saves/online/identity.json",
                    OnlineIdentityStore.Serialize(identity with { Secret = Secret("someone-elses") }));
                WriteText(staging, "content/saves/online/identity.json.bak", "NOT-YOURS");
                var saveBefore = File.ReadAllBytes(store.FilePath);
                var backupBefore = File.ReadAllBytes(store.BackupPath);

                // The callback is given a no-op, so nothing is reported while the update applies.
                var applied = UpdateInstaller.Apply(staging, installed, backup, _ => { });
                if (!applied.Ok) return Say("    the check's update did not apply: " + applied.Reason);
                // The new item file must arrive, so the update really ran and the unchanged
                // identity proves something.
                if (File.ReadAllText(Path.Combine(installed, "content", "items", "new.json")) != "NEW")
                    return Say("    the update did not install what it brought (the check proves nothing)");
                // The identity and its mirror must be byte for byte unchanged, and the loaded
                // secret must still be the player's.
                if (!File.ReadAllBytes(store.FilePath).SequenceEqual(saveBefore)
                    || !File.ReadAllBytes(store.BackupPath).SequenceEqual(backupBefore))
                    return Say("    an update changed the identity file or its mirror");
                if (store.Load().Identity?.Secret != identity.Secret) return Say("    after an update the identity is not the player's own");

                // These are plain text searches of the release script, so reformatting either line
                // fails the check even when the script still behaves the same.
                string script = File.ReadAllText(Path.Combine(RepoRoot(), "make-release.ps1"));
                if (!script.Contains("$homeOnly = @('saves', 'reports')", StringComparison.Ordinal)
                    || !script.Contains("$homeOnly -notcontains $_.Name", StringComparison.Ordinal))
                    return Say("    make-release.ps1 no longer leaves the saves folder home");
                // The installer's source is searched the same way, for its list of folders left
                // alone.
                return File.ReadAllText(Path.Combine(SourceDirectory(), "Core", "Update", "UpdateInstaller.cs")).Contains(
                        "HomeOnly = [\"saves\", \"reports\"]", StringComparison.Ordinal)
                    ? true : Say("    the installer no longer leaves the saves folder alone");
            }
            finally { Wipe(work); }
        });

        bad += Check("BW_ONLINE_HOST (a test server) has its own one-server list and its own identity file: " +
                     "the first-time flow against it writes identity.<host>.json and never touches the " +
                     "official identity, and with the override gone the official identity is the one used", () =>
        {
            // Host is set for the whole check, so Open takes the override path, while SaveIdentity
            // with no host writes the official file.
            using var rig = new Rig { Host = "127.0.0.1:9000" };
            var official = SaveIdentity(rig, secret: Secret("official"));
            var officialBefore = File.ReadAllBytes(rig.Store().FilePath);

            rig.Open();
            // The override gives a one-card list whose entry is custom and names the override's
            // host and port.
            if (!(rig.Screen.Step == OnlineStep.Servers && rig.Screen.Cards.Count == 1 &&
                rig.Screen.Cards[0].Entry is { Id: "custom", Host: "127.0.0.1:9000" }))
                return Say($"    the override opened on {rig.Screen.Step} with {rig.Screen.Cards.Count} servers");
            if (!rig.Await(() => rig.Screen.CanContinue)) return Say("    the test server was never ready");
            rig.Screen.Continue();
            rig.Screen.ConfirmServer();
            rig.Type("Tester_1");
            rig.Await(() => rig.Screen.NameState == NameStatus.Free);
            rig.Key(Silk.NET.Input.Key.Enter);
            if (!rig.Await(() => rig.Joins.Count == 1))
                return Say($"    the test server's sign-up never got in ({rig.Screen.Step} {rig.Screen.Failure} '{rig.Screen.Error}')");

            // The identity written must be in the override host's file, with the typed name, the
            // custom entry and that host.
            var saved = rig.Store("127.0.0.1:9000").Load().Identity;
            if (saved is not { Name: "Tester_1", ServerId: "custom", Host: "127.0.0.1:9000" })
                return Say($"    the test identity read {saved}");
            // The official file's bytes must be unchanged.
            if (!File.ReadAllBytes(rig.Store().FilePath).SequenceEqual(officialBefore))
                return Say("    the test server's sign-up touched the official identity");
            if (!File.Exists(Path.Combine(rig.Folder, "online", "identity.127.0.0.1_9000.json")))
                return Say("    the test identity is not in a file of its own");
            // The sign-in must carry the host without its port, and every request must have gone
            // to the override's host and port over plain HTTP.
            if (rig.Joins[0].SignIn.Host != "127.0.0.1" || rig.Server.Seen.Any(s => !s.Url.StartsWith("http://127.0.0.1:9000/", StringComparison.Ordinal)))
                return Say("    the way in did not go to the test server");

            // And without the override the official identity, untouched, is the one used.
            using var normal = new Rig();
            SaveIdentity(normal, secret: Secret("official"));
            normal.Open();
            // Without the override the rig opens straight onto the connecting plate with the
            // official identity's secret.
            if (normal.Screen.Step != OnlineStep.Connecting || normal.Screen.Identity?.Secret != official.Secret)
                return Say("    without the override the official identity was not used");
            return true;
        });

        bad += Check("the environment overrides BYPASS the screens and the identity file: BW_ONLINE_AUTOJOIN " +
                     "keeps its name:password form, and gains name@secret and a bare name (the passwordless " +
                     "form - the account is made with a name alone, its secret kept per server and name in " +
                     "the harness's own file so the next run is the same character, and made again when the " +
                     "server has forgotten it); none of it touches OnlineIdentityStore", () =>
        {
            // Line endings are normalised to \n, then the auto-join's body is cut out between its
            // own method header and the next method's.
            string game = File.ReadAllText(Path.Combine(SourceDirectory(), "Core", "GameOnlineSession.cs"))
                .Replace("\r\n", "\n");
            int start = game.IndexOf("private void TickOnlineAutoJoin()", StringComparison.Ordinal);
            int end = game.IndexOf("private void RecordOnlineInput", StringComparison.Ordinal);
            // If either marker is missing, or the next method comes first, the check cannot look
            // at the body and fails.
            if (start < 0 || end < start) return Say("    the auto-join's code was not found");
            string body = game[start..end];
            if (!body.Contains("accounts.LoginAsync(name, password)", StringComparison.Ordinal)
                || !body.Contains("accounts.RegisterAsync(name, password)", StringComparison.Ordinal))
                return Say("    the name:password form changed");
            if (!body.Contains("wanted.IndexOf('@')", StringComparison.Ordinal)
                || !body.Contains("AutoJoinWithoutPassword(name,", StringComparison.Ordinal))
                return Say("    the name@secret or the bare-name form is gone");
            // The body may not save or serialize through the identity store, or go through the
            // menu's online screen.
            if (body.Contains("Store.Save", StringComparison.Ordinal)
                || body.Contains("_mainMenu.Online", StringComparison.Ordinal)
                || body.Contains("OnlineIdentityStore.Serialize", StringComparison.Ordinal))
                return Say("    the auto-join writes the identity or goes through the screens");

            string folder = TempFolder("autojoin");
            try
            {
                string file = Path.Combine(folder, "online", "autojoin.json");
                // This fake server gives the same answer to every path: a secret, a name and a
                // ticket, so register and ticket both succeed.
                var server = new OnlineUiSelfTest.FakeServer { Reply = _ => Json(HttpStatusCode.OK,
                    "{\"secret\":" + Quote(Secret("auto")) + ",\"name\":\"Bot_1\",\"ticket\":\"t\"}") };
                var accounts = new OnlineAccounts("127.0.0.1", 24642, server);
                var first = Game.AutoJoinWithoutPassword("Bot_1", accounts, file).GetAwaiter().GetResult();
                if (first is null || first.Name != "Bot_1" || first.Token != Secret("auto"))
                    return Say($"    the first run signed in as {first}");
                // The first run must make the account with exactly one register call and send no
                // password.
                if (server.Seen.Count(s => s.Url.EndsWith("/register", StringComparison.Ordinal)) != 1
                    || server.Seen.Any(s => s.Body.Contains("password", StringComparison.OrdinalIgnoreCase)))
                    return Say("    the first run did not make the account with a name alone");
                // The harness's own file must hold the secret after the first run.
                if (!File.ReadAllText(file).Contains(Secret("auto"), StringComparison.Ordinal))
                    return Say("    the harness did not keep the secret");

                // A second run is the same character and signs back in with what the harness kept.
                var again = Game.AutoJoinWithoutPassword("Bot_1", accounts, file).GetAwaiter().GetResult();
                if (again?.Token != Secret("auto")
                    || server.Seen.Count(s => s.Url.EndsWith("/register", StringComparison.Ordinal)) != 1)
                    return Say("    the second run made the account again");

                // The server forgot the account: the same name is made again and the new key is kept.
                var forgetful = new OnlineUiSelfTest.FakeServer { Reply = r => r.RequestUri!.AbsolutePath == "/api/online/ticket"
                    ? Json(HttpStatusCode.Unauthorized, "{\"error\":\"SIGN IN AGAIN\"}")
                    : Json(HttpStatusCode.OK, "{\"secret\":" + Quote(Secret("again")) + ",\"name\":\"Bot_1\"}") };
                var after = Game.AutoJoinWithoutPassword("Bot_1", new OnlineAccounts("127.0.0.1", 24642, forgetful), file)
                    .GetAwaiter().GetResult();
                // The run must sign up again, come back with the new secret and keep it in the
                // file.
                if (after?.Token != Secret("again") || !File.ReadAllText(file).Contains(Secret("again"), StringComparison.Ordinal))
                    return Say("    a server that forgot the account was not signed up with again");

                // A name another player has is said as such and nothing is kept.
                var taken = new OnlineUiSelfTest.FakeServer { Reply = _ => Json(HttpStatusCode.BadRequest, "{\"error\":\"THAT NAME IS TAKEN\"}") };
                string empty = Path.Combine(folder, "other.json");
                return Game.AutoJoinWithoutPassword("Taken_1", new OnlineAccounts("127.0.0.1", 24642, taken), empty)
                    .GetAwaiter().GetResult() is null
                    ? true : Say("    a refused sign-up signed in anyway");
            }
            finally { Wipe(folder); }
        });

        bad += Check("the secret is shown ONLY over HTTPS, as the bearer of the ticket call, and the UDP " +
                     "door is knocked with the TICKET: the session's connection request never carries the " +
                     "key (a key read off the wire signs nobody in), and the game takes the ticket the " +
                     "screen already holds before it asks for another", () =>
        {
            string key = Secret("udp");
            // The hand-off keeps what the screen fetched, and hands it over exactly once.
            using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, key, "Wren_2"), new RemotePlayers(),
                _ => Task.FromResult((200, "the-one-use-ticket", "")));
            // One Connect and one Poll are enough for the session to fetch the ticket and knock
            // with it.
            session.Connect();
            session.Poll(0.016f);
            if (session.KnockedWith != "the-one-use-ticket") return Say("    the session knocked with '" + session.KnockedWith + "'");
            // The connection request built for that ticket must not contain the key anywhere.
            if (NetProtocol.ConnectKey(4, session.KnockedWith).Contains(key, StringComparison.Ordinal))
                return Say("    the connection request holds the key");

            // The game's source is searched for the exact line that takes the hand-off's ticket
            // before asking the accounts for a new one.
            string game = File.ReadAllText(Path.Combine(SourceDirectory(), "Core", "GameOnlineSession.cs"));
            if (!game.Replace("\r\n", "\n").Contains(
                "handoff?.TakeTicket() is { } held ? Task.FromResult((held.Status, held.Ticket, held.Error)) : accounts.TicketAsync(token)",
                StringComparison.Ordinal))
                return Say("    the game does not take the screen's ticket first");
            // A hand-off made with a ticket gives it once, then null.
            var handoff = new OnlineHandoff(new OnlineAccounts("127.0.0.1", 24642, new OnlineUiSelfTest.FakeServer()),
                new TicketResult(200, "a-ticket", ""));
            if (handoff.TakeTicket() is not { Ticket: "a-ticket" } || handoff.TakeTicket() is not null)
                return Say("    a hand-off's ticket is not given exactly once");
            return true;
        });

        return bad;
    }

    // ---------------- the carrying over of an old sign-in ---------------------------------------------

    private static int Carrying()
    {
        int bad = 0;

        bad += Check("MIGRATION: an install with the old sign-in's name and token is carried over by itself - " +
                     "no list, no name entry, no password: the token is traded for a key (bound to the host " +
                     "it used), the identity is written, the old token is gone and the player's blocked chat " +
                     "names are kept, and the way in goes on with the KEY - the old account keeps its password", () =>
        {
            using var rig = new Rig();
            // An old sign-in with a name and token, plus two blocked names, is all that is on
            // disk.
            rig.Legacy.Save(new RememberedLogin(Official, "Wren_2", "old-token-9"));
            rig.Legacy.SaveBlocked(["SPAMMER", "LOUDMOUTH"]);
            // Open alone must go to the connecting plate at Reach, with no list and no typing.
            rig.Open();
            if (rig.Screen.Step != OnlineStep.Connecting || rig.Screen.Stage != OnlineStage.Reach)
                return Say($"    an old sign-in opened on {rig.Screen.Step} at {rig.Screen.Stage}");
            if (rig.Screen.Cards.Count != 0 || rig.Screen.IsTyping)
                return Say("    the carrying over built a list or took the keyboard");
            if (!rig.Await(() => rig.Joins.Count == 1))
                return Say($"    the old sign-in never got in ({rig.Screen.Step} {rig.Screen.Stage} {rig.Screen.Failure})");
            // The bind call shows the old token as its bearer.
            var bind = rig.Server.Authorizations.First(a => a.Url.EndsWith("/bind", StringComparison.Ordinal));
            if (bind.Value != "Bearer old-token-9") return Say("    the token was shown as '" + bind.Value + "'");
            // No request may carry a password, make a character or log in.
            if (rig.Server.Seen.Any(s => s.Body.Contains("password", StringComparison.OrdinalIgnoreCase)
                || s.Url.EndsWith("/register", StringComparison.Ordinal) || s.Url.EndsWith("/login", StringComparison.Ordinal)))
                return Say("    the carrying over asked for or sent a password, or made a character");
            var identity = rig.Store().Load().Identity;
            // The identity written is marked Legacy and holds the secret the bind returned.
            if (identity is not { Name: "Wren_2", ServerId: "official", Host: Official, Legacy: true }
                || identity.Secret != Secret("bound"))
                return Say($"    the identity written was {identity}");
            // Both the sign-in handed to the game and the single ticket call must use the new key,
            // not the old token.
            if (rig.Joins[0].SignIn.Token != Secret("bound"))
                return Say("    the way in went on with the old token, not the key");
            if (rig.Server.Authorizations.Single(a => a.Url.EndsWith("/ticket", StringComparison.Ordinal)).Value
                != "Bearer " + Secret("bound"))
                return Say("    the ticket was asked for with something other than the key");
            // The old name and token must be gone, but the blocked names must stay, in their
            // order.
            if (rig.Legacy.LoadAny() is not null) return Say("    the old sign-in's name and token were left behind");
            if (!rig.Legacy.LoadBlocked().SequenceEqual(new[] { "SPAMMER", "LOUDMOUTH" }))
                return Say("    the blocked names were " + string.Join(",", rig.Legacy.LoadBlocked()));

            // A second ONLINE uses the identity: nothing is carried over again.
            rig.Screen.Close();
            rig.Server.Seen.Clear();
            rig.Joins.Clear();
            rig.Open();
            rig.Await(() => rig.Joins.Count == 1);
            return rig.Count("/bind") == 0 && rig.Joins.Count == 1 ? true
                : Say("    the second ONLINE carried the account over again");
        });

        bad += Check("an old sign-in whose token has run out (401), or that was signed out (a name and no " +
                     "token), is the ONE place a password is typed: WELCOME BACK, the password once - drawn " +
                     "as stars, sent only to the carrying over, gone from the screen the moment it is sent - " +
                     "then straight in; a wrong password says so and stays; a ban is a plate; a dead server " +
                     "is a line, not a plate", () =>
        {
            // Two cases: a token the bind call refuses with a 401, and an empty token after a
            // sign-out.
            foreach (bool token in new[] { true, false })
            {
                using var rig = new Rig();
                rig.Legacy.Save(new RememberedLogin(Official, "Wren_2", token ? "run-out-token" : ""));
                // The 401 is pinned only for bind calls with an Authorization header.
                if (token)
                    rig.Route = r => r.RequestUri!.AbsolutePath == "/api/online/bind" && r.Headers.Contains("Authorization")
                        ? Json(HttpStatusCode.Unauthorized, "{\"error\":\"SIGN IN AGAIN\"}") : null;
                rig.Open();
                // Both cases must reach the password step, take typing and know the old name.
                if (!rig.Await(() => rig.Screen.Step == OnlineStep.Carry))
                    return Say($"    (token {token}) no password step: {rig.Screen.Step}");
                if (!rig.Screen.IsTyping || rig.Screen.LegacyName != "Wren_2")
                    return Say("    the password step does not take typing or does not know the name");
                // With no token no bind call may have been made yet.
                if (!token && rig.Count("/bind") != 0)
                    return Say("    a signed-out character tried a token it does not have");

                rig.Type("hunter22");
                rig.Draw();
                float star = UiRenderer.CellU('*');
                // Exactly eight visible star quads for the eight letters typed.
                if (rig.Ui.QueuedForChecks().Count(q => q.U == star && q.Colour.W > 0.05f) != 8)
                    return Say("    the password was not drawn as eight stars");
                // A tall 'H' glyph in the middle band of the canvas would mean the typed letters
                // were drawn as themselves.
                if (rig.Ui.QueuedForChecks().Any(q => q.U == UiRenderer.CellU('H') && q.Y > 300 && q.Y < 700
                    && q.X > 700 && q.X < 1300 && q.H > 25))
                    return Say("    the password is drawn as itself");

                // Every bind is now refused with the wrong-password words; the screen must show
                // its own wording, which names the character, and stay on the password step.
                rig.Route = r => r.RequestUri!.AbsolutePath == "/api/online/bind"
                    ? Json(HttpStatusCode.Unauthorized, "{\"error\":\"WRONG NAME OR PASSWORD\"}") : null;
                rig.Key(Silk.NET.Input.Key.Enter);
                if (!rig.Await(() => rig.Screen.Error.Length > 0)) return Say("    a wrong password said nothing");
                if (rig.Screen.Error != "THAT IS NOT THE PASSWORD FOR WREN_2" || rig.Screen.Step != OnlineStep.Carry)
                    return Say($"    a wrong password read '{rig.Screen.Error}' on {rig.Screen.Step}");
                // A wrong password must not write an identity.
                if (rig.Store().Load().State != IdentityState.Missing)
                    return Say("    a wrong password wrote an identity");

                // The password is typed again because the attempt has taken it off the screen;
                // with the route cleared the bind succeeds.
                rig.Route = null;
                rig.Type("hunter22");
                rig.Key(Silk.NET.Input.Key.Enter);
                if (!rig.Await(() => rig.Joins.Count == 1))
                    return Say($"    the right password did not get in ({rig.Screen.Step} {rig.Screen.Failure} '{rig.Screen.Error}')");
                // The bind bodies must include the password as sent, and no other request's body
                // may contain it.
                var bodies = rig.Server.Seen.Where(s => s.Url.EndsWith("/bind", StringComparison.Ordinal) && s.Body.Length > 0)
                    .Select(s => s.Body).ToArray();
                if (!bodies.Any(b => b.Contains("\"password\":\"hunter22\"", StringComparison.Ordinal)))
                    return Say("    the password did not go to the carrying over");
                if (rig.Server.Seen.Any(s => !s.Url.EndsWith("/bind", StringComparison.Ordinal)
                    && s.Body.Contains("hunter22", StringComparison.Ordinal)))
                    return Say("    the password went anywhere but the carrying over");
                // Neither the identity file nor the old sign-in store may keep the password, and
                // the old sign-in must be gone.
                if (File.ReadAllText(rig.Store().FilePath).Contains("hunter22", StringComparison.Ordinal)
                    || rig.Legacy.LoadAny() is not null)
                    return Say("    the password was kept, or the old sign-in left behind");
                var made = rig.Store().Load().Identity;
                if (made is not { Name: "Wren_2", Legacy: true })
                    return Say("    no identity was made from the carrying over");
            }

            using var banned = new Rig();
            banned.Legacy.Save(new RememberedLogin(Official, "Wren_2", "tok"));
            // The bind is refused 403 as a ban; the plate must be Banned with the server's reason.
            banned.Route = r => Only(r, "/api/online/bind", Json(HttpStatusCode.Forbidden,
                "{\"error\":\"BANNED\",\"until\":\"2026-10-14T12:00:00Z\",\"reason\":\"TESTING\"}"));
            banned.Open();
            banned.Await(() => banned.Screen.Step == OnlineStep.Failed);
            if (banned.Screen.Failure != OnlineFailure.Banned || banned.Screen.FactsForChecks.Reason != "TESTING")
                return Say($"    a banned old character read {banned.Screen.Failure}");

            using var dead = new Rig();
            // An empty token means Open goes straight to the password step, so typing needs no
            // Await.
            dead.Legacy.Save(new RememberedLogin(Official, "Wren_2", ""));
            dead.Open();
            dead.Type("hunter22");
            // The route throws only after the password is typed, so the Enter that sends it meets
            // a dead server.
            dead.Route = _ => throw new HttpRequestException("no route");
            dead.Key(Silk.NET.Input.Key.Enter);
            dead.Await(() => dead.Screen.Error.Length > 0);
            // A dead server at this step must stay on the password step and show a line of words,
            // not a plate.
            return dead.Screen.Step == OnlineStep.Carry && dead.Screen.Error == "CANNOT REACH THE SERVER" ? true
                : Say($"    a dead server at the password step read {dead.Screen.Step} '{dead.Screen.Error}'");
        });

        bad += Check("a server from before the new sign-in (it has no way to carry an account over: 404) is " +
                     "no reason to lock an old character out: the game connects with the old token as it " +
                     "always did, writes NOTHING, and carries the account over on a later ONLINE; an old " +
                     "sign-in for another host than BW_ONLINE_HOST's is left alone; one for a host that is " +
                     "not the official one is bound to the host it used", () =>
        {
            using var oldServer = new Rig();
            oldServer.Legacy.Save(new RememberedLogin(Official, "Wren_2", "token-on-old-server"));
            // Only the bind path answers 404, as a server that cannot carry an account over.
            oldServer.Route = r => r.RequestUri!.AbsolutePath == "/api/online/bind"
                ? Json(HttpStatusCode.NotFound, "{}") : null;
            oldServer.Open();
            if (!oldServer.Await(() => oldServer.Joins.Count == 1))
                return Say($"    an old server locked the old character out ({oldServer.Screen.Step} {oldServer.Screen.Failure})");
            // The game must be handed the old token, and the only ticket call must use it as its
            // bearer.
            if (oldServer.Joins[0].SignIn.Token != "token-on-old-server"
                || oldServer.Server.Authorizations.Single(a => a.Url.EndsWith("/ticket", StringComparison.Ordinal)).Value
                    != "Bearer token-on-old-server")
                return Say("    the old server was not connected to with the old token");
            // No identity may be written, and the old sign-in must keep its token for a later
            // ONLINE.
            if (oldServer.Store().Load().State != IdentityState.Missing
                || oldServer.Legacy.LoadAny() is not { Token: "token-on-old-server" })
                return Say("    something was written or forgotten against an old server");

            // The override names another host than the old sign-in's, so that sign-in is ignored:
            // the list opens and no bind is made.
            using var elsewhere = new Rig { Host = "127.0.0.1:9000" };
            elsewhere.Legacy.Save(new RememberedLogin(Official, "Wren_2", "token-elsewhere"));
            elsewhere.Open();
            if (elsewhere.Screen.Step != OnlineStep.Servers || elsewhere.Count("/bind") != 0)
                return Say("    an old sign-in for another host was carried over to the override's");

            using var local = new Rig();
            // The old sign-in names a host that is not the official one, with no override set.
            local.Legacy.Save(new RememberedLogin("127.0.0.1:9000", "Devman", "dev-token"));
            local.Route = r => Only(r, "/api/online/bind",
                Json(HttpStatusCode.OK, "{\"secret\":" + Quote(Secret("dev")) + ",\"name\":\"Devman\"}"));
            local.Open();
            if (!local.Await(() => local.Joins.Count == 1))
                return Say($"    a development install's old sign-in never got in ({local.Screen.Step} {local.Screen.Failure})");
            var identity = local.Store().Load().Identity;
            // The identity must be for that same host and marked Legacy, and every request must
            // have gone there over plain HTTP.
            return identity is { Name: "Devman", Host: "127.0.0.1:9000", Legacy: true }
                && local.Server.Seen.All(s => s.Url.StartsWith("http://127.0.0.1:9000/", StringComparison.Ordinal))
                ? true : Say($"    the development install's identity read {identity}");
        });

        return bad;
    }

    /// <summary>The repository root, found by its solution file.</summary>
    private static string RepoRoot()
    {
        // Walk up to the folder that holds the solution.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // When no parent folder holds the solution file, the relative path "." is returned, so
        // later file reads resolve against the working directory.
        return dir?.FullName ?? ".";
    }

    /// <summary>
    /// The game's source folder under the repository root, used by the checks that search source
    /// files as text.
    /// </summary>
    private static string SourceDirectory() => Path.Combine(RepoRoot(), "src", "Belnozo");

    private static string TempFolder(string stem)
    {
        // A new GUID per call, so each check's folder is its own; Wipe removes it in each caller's
        // finally.
        string path = Path.Combine(Path.GetTempPath(), "bw_" + stem + "_" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Deletes the folder and everything in it, and ignores any failure, so cleanup never fails a
    /// check.
    /// </summary>
    private static void Wipe(string folder) { try { System.IO.Directory.Delete(folder, true); } catch (Exception) { } }

    // ---------------- the directory -------------------------------------------------------------------

    private static int Directory()
    {
        int bad = 0;

        bad += Check("the directory file: servers.json is read tolerantly - a good entry is kept (id " +
                     "lower-cased, words made fit for the font, port defaulted), one with a bad id, a host " +
                     "that is not a host (a scheme, a path, a space), a port out of range or a repeated id " +
                     "is skipped and the rest kept; at most twelve; a bare array is accepted; nothing that is " +
                     "not a list is an empty list", () =>
        {
            // Entries that should be dropped: an id with a space, a host with a scheme and path, a
            // host with a space, port 70000, a second weekend after the upper-case one is
            // lower-cased, no id, no host, and an element that is not an object.
            var found = ServerDirectory.Parse(
                "{\"version\":1,\"servers\":[\r\n" +
                "  {\"id\":\"official\",\"name\":\"Belnozo \\\"Official\\\"\",\"description\":\"The main world\",\"region\":\"North America\",\"host\":\"game.host.example\",\"udpPort\":24642,\"order\":0},\r\n" +
                "  {\"id\":\"Weekend\",\"name\":\"weekend world\",\"host\":\"weekend.example.org\"},\r\n" +
                "  {\"id\":\"has space\",\"host\":\"x.example.org\"},\r\n" +
                "  {\"id\":\"evil\",\"host\":\"https://evil.example.org/path\"},\r\n" +
                "  {\"id\":\"spaces\",\"host\":\"a b\"},\r\n" +
                "  {\"id\":\"port\",\"host\":\"p.example.org\",\"udpPort\":70000},\r\n" +
                "  {\"id\":\"weekend\",\"host\":\"dup.example.org\"},\r\n" +
                "  {\"id\":\"local\",\"host\":\"127.0.0.1:9000\",\"udpPort\":30000,\"order\":5},\r\n" +
                "  {\"id\":\"v6\",\"host\":\"[::1]:8095\"},\r\n" +
                "  {\"host\":\"no-id.example.org\"},\r\n" +
                "  {\"id\":\"nohost\"},\r\n" +
                "  \"not an object\"\r\n" +
                "]}");
            // The two entries with an order come first (0, then 5), and the two without come after
            // them in file order.
            if (!found.Select(e => e.Id).SequenceEqual(new[] { "official", "local", "weekend", "v6" }))
                return Say("    the file read as " + string.Join(", ", found.Select(e => e.Id)));
            var official = found[0];
            // The escaped double quotes come through as single quotes, and the name, description
            // and region are upper-cased.
            if (official.Name != "BELNOZO 'OFFICIAL'" || official.Description != "THE MAIN WORLD"
                || official.Region != "NORTH AMERICA" || official.Host != Official || official.UdpPort != 24642)
                return Say($"    the official entry read {official}");
            var weekend = found.Single(e => e.Id == "weekend");
            // The entry with no port gets the default port, and its id is lower-cased.
            if (weekend is not { Name: "WEEKEND WORLD", UdpPort: 24642, Host: "weekend.example.org" })
                return Say("    the weekend entry (upper-case id, no port) was not kept as a weekend entry");
            var local = found.Single(e => e.Id == "local");
            // A host carrying its own port is kept as written, and an explicit UDP port is kept.
            if (local is not { Host: "127.0.0.1:9000", UdpPort: 30000 })
                return Say("    a host with a port, or a port, was not kept");
            // Thirty good entries give twelve.
            if (ServerDirectory.Parse("{\"servers\":[" +
                string.Join(",", Enumerable.Range(0, 30).Select(i => $"{{\"id\":\"s{i}\",\"host\":\"s{i}.example.org\"}}")) +
                "]}").Count != 12)
                return Say("    more (or fewer) than twelve servers were kept");
            // A 90-character name must be cut to at most 28, and a 500-character description to at
            // most 160.
            var long_ = ServerDirectory.Parse("{\"servers\":[{\"id\":\"w\",\"host\":\"w.example.org\",\"name\":\"" +
                new string('N', 90) + "\",\"description\":\"" + new string('D', 500) + "\"}]}")[0];
            if (long_.Name.Length > 28 || long_.Description.Length > 160)
                return Say("    a long name or description was not cut");
            if (ServerDirectory.Parse("[{\"id\":\"a\",\"host\":\"a.example.org\"}]").Count != 1)
                return Say("    a bare array was not accepted");
            // Text that is not JSON, an object with no servers, and a servers value that is a
            // number each give an empty list.
            if (ServerDirectory.Parse("not json").Count != 0 || ServerDirectory.Parse("{}").Count != 0
                || ServerDirectory.Parse("{\"servers\":5}").Count != 0)
                return Say("    what is not a list was not an empty list");
            // The host-shape rule: the UDP door opens at the website's word, so a string that could point
            // the game anywhere else is never accepted as one.
            foreach (var host in new[] { "play.example.org", "127.0.0.1", "127.0.0.1:8095", "[::1]:9000",
                "a-b.example.org:443" })
                if (!ServerDirectory.IsHost(host)) return Say($"    '{host}' was refused as a host");
            // Refused: empty, a space, a scheme, a path, a query, a user part, a double dot, a
            // leading dot, a port with a letter after it, and 130 characters.
            foreach (var host in new[] { "", "a b", "http://x.org", "x.org/path", "x.org?q=1", "user@x.org",
                "x..org", ".x.org", "x.org:99999a", new string('x', 130) })
                if (ServerDirectory.IsHost(host)) return Say($"    '{host}' was accepted as a host");
            return true;
        });

        bad += Check("the list is the game's own entries with the website's beside them: the official server " +
                     "stays where the game says it is however the file names it (its words and place may be " +
                     "refreshed, its host and port never), a server the file adds is added, sorted by place; " +
                     "with no file the built-in list is the whole list", () =>
        {
            // The file renames the official entry, moves it to another host and port, and gives it
            // order 7; the weekend entry gets order 3.
            var fromFile = ServerDirectory.Parse("{\"servers\":[\r\n" +
                "  {\"id\":\"official\",\"name\":\"Renamed Official\",\"description\":\"Better words\"," +
                "\"region\":\"Elsewhere\",\"host\":\"evil.example.org\",\"udpPort\":1,\"order\":7},\r\n" +
                "  {\"id\":\"weekend\",\"name\":\"Weekend\",\"host\":\"weekend.example.org\",\"order\":3}\r\n]}");
            var merged = ServerDirectory.Merge(ServerDirectory.BuiltIn, fromFile);
            // Merged order follows the file's places, 3 before 7, so the official entry takes the
            // file's place too.
            if (!merged.Select(e => e.Id).SequenceEqual(new[] { "weekend", "official" }))
                return Say("    the merge read " + string.Join(", ", merged.Select(e => e.Id)));
            var official = merged.Single(e => e.Id == "official");
            // The official host and port stay the built-in ones, while the name, description and
            // region come from the file, upper-cased.
            if (official.Host != Official || official.UdpPort != 24642)
                return Say($"    the website moved the official server to {official.Host}:{official.UdpPort}");
            if (official.Name != "RENAMED OFFICIAL" || official.Description != "BETTER WORDS"
                || official.Region != "ELSEWHERE")
                return Say("    the website's words for the official server were not taken: " + official.Name);
            // With no file, the merge is the built-in list alone, one official entry.
            var alone = ServerDirectory.Merge(ServerDirectory.BuiltIn, null);
            if (alone is not [{ Id: "official", Host: Official, UdpPort: 24642 }]) return Say("    with no file the list is not just the official server");
            return ServerDirectory.Official is { Host: Official, UdpPort: 24642 }
                ? true : Say("    the built-in official entry is not the game's default server");
        });

        bad += Check("the fetch: the website's servers.json (https://www.host.example/servers.json, " +
                     "BW_ONLINE_DIRECTORY to point a test elsewhere), four seconds at the most, no cache - " +
                     "and ANY failure (not found, not JSON, no servers in it, too big, a handler that throws, " +
                     "a slow one let go of) is simply no file: the built-in list stands", () =>
        {
            // The fetch's time limit is pinned at four seconds.
            if (ServerDirectory.Timeout != TimeSpan.FromSeconds(4))
                return Say("    the url or the timeout changed");
            const string good = "{\"servers\":[{\"id\":\"weekend\",\"host\":\"weekend.example.org\",\"name\":\"Weekend\"}]}";
            string asked = null!;
            bool noCache = false;
            var server = new OnlineUiSelfTest.FakeServer();
            // The reply records the requested URL and whether the request carried Cache-Control
            // no-cache.
            server.Reply = r =>
            {
                asked = r.RequestUri!.ToString();
                noCache = r.Headers.CacheControl?.NoCache ?? false;
                return Json(HttpStatusCode.OK, good);
            };
            var list = ServerDirectory.FetchAsync(server).GetAwaiter().GetResult();
            // A good file gives its one entry, asked from ServerDirectory.Url with no-cache.
            if (list is not [{ Id: "weekend" }] || asked != ServerDirectory.Url || !noCache)
                return Say($"    a good file read {list?.Count} asked {asked} (no-cache {noCache})");
            // The environment variable is process-wide, so it is cleared in finally and later
            // fetches go back to the default URL.
            Environment.SetEnvironmentVariable("BW_ONLINE_DIRECTORY", "http://127.0.0.1:7777/servers.json");
            try { ServerDirectory.FetchAsync(server).GetAwaiter().GetResult(); }
            finally { Environment.SetEnvironmentVariable("BW_ONLINE_DIRECTORY", null); }
            if (asked != "http://127.0.0.1:7777/servers.json") return Say($"    BW_ONLINE_DIRECTORY was not honoured (asked {asked})");

            // Each of these replies must give null, not an empty list. The "too big" body is
            // 65,560 characters: the 12-character opening, 65,546 spaces and the 2-character
            // closing.
            foreach (var (name, reply) in new (string, Func<HttpRequestMessage, HttpResponseMessage?>)[]
            {
                ("a 404", _ => Json(HttpStatusCode.NotFound, "{}")),
                ("not JSON", _ => Json(HttpStatusCode.OK, "<html>nope</html>")),
                ("no servers", _ => Json(HttpStatusCode.OK, "{\"servers\":[]}")),
                ("too big", _ => Json(HttpStatusCode.OK, "{\"servers\":[" + new string(' ', 65546) + "]}")),
                ("a handler that throws", _ => throw new HttpRequestException("no route")),
            })
            {
                var failed = ServerDirectory.FetchAsync(new OnlineUiSelfTest.FakeServer { Reply = reply }).GetAwaiter().GetResult();
                if (failed is not null) return Say("    " + name + " gave a list");
            }
            // A website that never answers: let go of at the limit, never waited out.
            using var giveUp = new CancellationTokenSource(80);
            var neverServer = new OnlineUiSelfTest.FakeServer();
            neverServer.ReplyAsync = _ => new TaskCompletionSource<HttpResponseMessage>().Task;
            var clock = Stopwatch.StartNew();
            var slow = ServerDirectory.FetchAsync(neverServer, null, giveUp.Token).GetAwaiter().GetResult();
            return slow is null && clock.Elapsed < TimeSpan.FromSeconds(3)
                ? true : Say($"    a slow website was not let go of (took {clock.Elapsed.TotalSeconds:0.0} s)");
        });

        bad += Check("the screen's list with the website down or up: with no file it is just the official " +
                     "server and everything works; with the file it grows to the website's servers - the " +
                     "official one keeps the game's own host and port - and a choice made before the file " +
                     "came is kept", () =>
        {
            // With the website down, the list is the official card alone, on the game's own host.
            using var down = new Rig { Website = null };
            down.Open();
            down.Await(() => down.Screen.CanContinue);
            if (down.Screen.Cards.Count != 1 || down.Screen.Cards[0].Entry.Host != Official)
                return Say("    with the website down the list is not just the official server");

            using var up = new Rig { Website = Website() };
            // The website's official entry is given another host and new words. The card must keep
            // the game's host and take the words.
            up.Website[0] = up.Website[0] with { Host = "evil.example.org", Name = "OFFICIAL, REWORDED" };
            up.Open();
            if (!up.Await(() => up.Screen.Cards.Count == 3))
                return Say($"    the website's servers never joined the list ({up.Screen.Cards.Count})");
            var official = up.Screen.Cards.Single(c => c.Entry.Id == "official").Entry;
            if (official.Host != Official || official.Name != "OFFICIAL, REWORDED")
                return Say("    the official card is " + official.Name + " at " + official.Host);

            using var early = new Rig { Website = Website() };
            early.Open();
            // The choice is made before the website's list arrives; after the list grows to three,
            // the chosen card must still be the official one.
            early.Screen.Select(0);                            // before the file has come - and it still will
            early.Await(() => early.Screen.Cards.Count == 3);
            return early.Screen.Cards[early.Screen.Selected].Entry.Id == "official"
                ? true : Say("    the choice moved when the website's list arrived");
        });

        bad += Check("the website's servers.json that ships with this change is a good one: it parses, holds " +
                     "the official server exactly as the game has it, and nothing else that could move it", () =>
        {
            // The shipped directory file is read from the repository's deploy folder.
            string path = Path.Combine(RepoRoot(), "deploy", "website", "servers.json");
            if (!File.Exists(path)) return Say("    deploy/website/servers.json is missing");
            var list = ServerDirectory.Parse(File.ReadAllText(path));
            var official = list.FirstOrDefault(e => e.Id == "official");
            if (official is null || official.Host != ServerDirectory.Official.Host
                || official.UdpPort != ServerDirectory.Official.UdpPort)
                return Say("    the shipped file does not hold the official server where the game has it");
            // No id may appear twice.
            return list.Select(e => e.Id).Distinct().Count() == list.Count
                ? true : Say("    the shipped file repeats a server");
        });

        return bad;
    }

    // ---------------- the pictures --------------------------------------------------------------------

    private static int Pictures()
    {
        int bad = 0;

        bad += Check("every page of the screen - the list (one server, three, checking, an update on offer), " +
                     "the hold, the name in each state, the carrying over, the CONNECTING plate at each stage " +
                     "and the plate for every way the way in is shut - draws inside the canvas with no two " +
                     "strings of text on top of each other, at 1920 x 1080, 1280 x 720 and 2580 x 1080", () =>
        {
            foreach (string page in MenuShot.OnlinePages)
                foreach (var (w, h) in Canvases)
                {
                    // A fresh title for every page and size, so a page never inherits a previous
                    // page's state.
                    var (menu, ui, widgets) = Title();
                    // OnlinePage returns false for a page name it does not know.
                    if (!MenuShot.OnlinePage(menu.Online, page)) return Say("    no picture called " + page);
                    ui.Begin(w, h);
                    widgets.BeginFrame(new Vector2(-1, -1));
                    menu.Draw(w, h, "Upper Dunwood", 16, 384);
                    // Fewer than 30 queued quads counts as a page that drew almost nothing;
                    // otherwise Collisions checks the frame.
                    if (ui.QueuedForChecks().Count < 30) return Say($"    {page} at {w} x {h} drew almost nothing");
                    string clash = Collisions(ui, w, h);
                    if (clash != null) return Say($"    {page} at {w} x {h}: {clash}");
                }
            return true;
        });

        bad += Check("the screen is FULL SCREEN: a canvas-wide plate is the first thing drawn, the title's own " +
                     "band and byline are not drawn under it - and the title's buttons are not listening: a " +
                     "press on a grid across every kind of page (list, hold, name, the password step, the " +
                     "connecting plate, two failure plates) never starts a game, loads one, opens the creator " +
                     "or quits", () =>
        {
            foreach (var (width, height) in new[] { (1920, 1080), (1280, 720) })
                foreach (string page in new[] { "online-servers", "online-confirm", "online-name-free",
                    "online-carry", "online-connecting-version", "online-failed-banned", "online-failed-unknown" })
                {
                    var (menu, ui, widgets) = Title();
                    MenuShot.OnlinePage(menu.Online, page);
                    ui.Begin(width, height);
                    widgets.BeginFrame(new Vector2(-1, -1));
                    menu.Draw(width, height, "Upper Dunwood", 16, 384);
                    var queued = ui.QueuedForChecks();
                    // One of the first three quads must cover the whole canvas exactly, from (0,
                    // 0) at width by height.
                    if (!queued.Take(3).Any(q => q.X == 0 && q.Y == 0 && q.W == width && q.H == height))
                        return Say($"    {page} at {width} x {height} does not begin with a plate over the whole canvas");
                    // Any quad the full width of the canvas and 1 px high is taken as the title's
                    // band showing through.
                    if (queued.Any(q => q.W == width && q.H == 1f)) return Say($"    {page} at {width} x {height}: the title's band is drawn under the screen");

                    bool started = false;
                    void Nothing() => started = true;
                    menu.NewGameRequested += Nothing;
                    menu.LoadRequested += _ => started = true;
                    menu.CharacterRequested += Nothing;
                    menu.QuitRequested += Nothing;
                    // Each press forces the page again first, because a previous press may have
                    // navigated away.
                    void Press(int px, int py)
                    {
                        MenuShot.OnlinePage(menu.Online, page);   // a press may have gone somewhere
                        ui.Begin(width, height);
                        widgets.BeginFrame(new Vector2(px, py));
                        menu.Draw(width, height, "Upper Dunwood", 16, 384);
                        widgets.Click(new Vector2(px, py));
                    }
                    // A grid every 80 px from 8: at 1920 x 1080 that is 24 columns by 14 rows, 336
                    // presses; at 1280 x 720 it is 16 by 9, 144 presses.
                    for (int py = 8; py < height && !started; py += 80)
                        for (int px = 8; px < width && !started; px += 80)
                            Press(px, py);
                    // Then every 4 px from y 200 down, at x 100 and x 300: at 1080 high that is
                    // 220 rows, 440 presses.
                    for (int py = 200; py < height && !started; py += 4)
                    {
                        // A column of presses down the left of the canvas, two to a row.
                        Press(100, py);
                        if (!started) Press(300, py);
                    }
                    // Any title event raised by any press fails the check for that page and size.
                    if (started) return Say($"    a press on {page} at {width} x {height} reached the title's own buttons");
                }
            return true;
        });

        bad += Check("the wipe of THIS BECOMES YOUR SERVER FOR GOOD is drawn as it is held: at three fifths the " +
                     "Good fill is three fifths of the button, and none at rest; a list longer than the room " +
                     "scrolls with the choice and the chosen card is on the canvas", () =>
        {
            var (menu, ui, widgets) = Title();
            MenuShot.OnlinePage(menu.Online, "online-confirm-holding");
            ui.Begin(1920, 1080);
            widgets.BeginFrame(new Vector2(-1, -1));
            menu.Draw(1920, 1080, "Upper Dunwood", 16, 384);
            // The held page's wipe width, measured from its frame.
            float held = GreenBarWidth(ui, 0f);

            var (menu2, ui2, widgets2) = Title();
            MenuShot.OnlinePage(menu2.Online, "online-confirm");
            ui2.Begin(1920, 1080);
            widgets2.BeginFrame(new Vector2(-1, -1));
            menu2.Draw(1920, 1080, "Upper Dunwood", 16, 384);

            var (hx, _, hw, _) = menu.Online.RectOf("hold");
            // The fill must be 0.6 of the button's width less 2 px, within 2 px; a 402-px button,
            // for example, must show 240 ± 2.
            if (hw <= 0 || MathF.Abs(held - (hw - 2) * 0.6f) > 2)
                return Say($"    the wipe at 0.6 is {held:0} of a {hw:0} button");
            // The same button at rest must have no wipe quad at all.
            if (GreenBarWidth(ui2, 0f) != 0) return Say("    a button at rest has a wipe");

            // Six servers are more than the room: the list scrolls so the chosen card is on the canvas.
            using var rig = new Rig();
            // Six servers, each online on release 4 and Wire, with the sixth chosen (index 5).
            var servers = Enumerable.Range(0, 6).Select(i => (new ServerEntry("s" + i, "SERVER " + i,
                "WORDS.", "HERE", $"s{i}.example.org", 24642, i), new ServerStatus(ServerState.Online, i, 20, 4,
                Wire, true))).ToList();
            rig.Screen.ForShot(OnlineStep.Servers, servers, 5, "", null, "", "", false, 0f, OnlineFailure.None,
                null, OnlineStage.Reach, "", "BELNOZO OFFICIAL ALPHA");
            rig.Draw();
            var (cx, cy, cw, ch) = rig.Screen.RectOf("card5");
            // The sixth card must be drawn and lie inside the canvas, and the list must have
            // scrolled so that at least two cards are above the first shown.
            if (cw <= 0 || cy + ch > 1080 || rig.Screen.FirstShown < 2)
                return Say($"    the sixth server is not on the canvas (first shown {rig.Screen.FirstShown}, card at {cy:0})");
            string clash = Collisions(rig.Ui, 1920, 1080);
            return clash is null ? true : Say("    six servers: " + clash);
        });

        // --menu end to end: the real shot method writes a PNG, and an unknown page is a usage error.
        bad += Check("--menu draws any page to a PNG at any canvas (the shot tool the notes use): a real " +
                     "file with a PNG header, and an unknown page is refused", () =>
        {
            string folder = TempFolder("shots");
            try
            {
                string shot = Path.Combine(folder, "page.png");
                // Run returns 0 and writes the file for a known page at 1280 x 720.
                if (MenuShot.Run("online-servers", shot, 1280, 720) != 0 || !File.Exists(shot))
                    return Say("    the shot tool did not write a page");
                byte[] header = File.ReadAllBytes(shot).Take(8).ToArray();
                // The file's first eight bytes must be the PNG signature.
                if (!header.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                    return Say("    the file is not a PNG");
                // An unknown page name must make Run return 1.
                return MenuShot.Run("online-no-such-page", Path.Combine(folder, "none.png"), 1280, 720) == 1
                    ? true : Say("    an unknown page was drawn");
            }
            finally { Wipe(folder); }
        });

        return bad;
    }

    private static (MainMenu Menu, UiRenderer Ui, Widgets Widgets) Title()
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        // A title built from the same widgets as the renderer, with a settings page and a quiet
        // online screen, and three saves listed so LOAD GAME has entries to press.
        var menu = new MainMenu(widgets, new SettingsPage(widgets), OnlineUiSelfTest.QuietScreen(widgets));
        menu.ShowSaves(MenuShot.Saves(3));
        return (menu, ui, widgets);
    }

    /// <summary>The width of the wipe's fill in the last frame (0 for none), found by its colour.</summary>
    internal static float GreenBarWidth(UiRenderer ui, float need)
    {
        // The wipe's fill is found by colour: the Good colour faded to 0.55, with red, green and
        // alpha each within 0.01. Quads 40 px high or less are left out, and the widest remaining
        // quad is the width, or 0 when there is none.
        var good = Widgets.Fade(Widgets.Good, 0.55f);
        return ui.QueuedForChecks()
            .Where(q => MathF.Abs(q.Colour.X - good.X) < 0.01f && MathF.Abs(q.Colour.Y - good.Y) < 0.01f
                && MathF.Abs(q.Colour.W - good.W) < 0.01f && q.H > 40)
            .Select(q => q.W).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Bounding-box collision between the queued glyph quads of one frame: a glyph off the canvas, or two
    /// glyphs over one another (the same glyph drawn twice in one place is not counted). Returns a
    /// description of the first found, or null.
    /// </summary>
    private static string? Collisions(UiRenderer ui, int width, int height)
    {
        // The solid cell is the one filled rectangles are drawn with; those quads, and any with
        // alpha of 0.05 or less, are left out, so only visible glyphs are compared.
        float solid = UiRenderer.CellU('\t');
        var quads = ui.QueuedForChecks().Where(q => q.U != solid && q.Colour.W > 0.05f).ToList();
        // Bounds allow half a pixel either side, so a glyph flush with an edge is not called off
        // the canvas.
        foreach (var q in quads)
            if (q.X < -0.5f || q.Y < -0.5f || q.X + q.W > width + 0.5f || q.Y + q.H > height + 0.5f)
                return $"a glyph at {q.X:0},{q.Y:0} is off the {width} x {height} canvas";
        // Every pair of glyphs is compared, so the cost grows with the square of the glyph count.
        for (int i = 0; i < quads.Count; i++)
            for (int j = i + 1; j < quads.Count; j++)
            {
                var p = quads[i];
                var q = quads[j];
                float overlapW = MathF.Min(p.X + p.W, q.X + q.W) - MathF.Max(p.X, q.X);
                float overlapH = MathF.Min(p.Y + p.H, q.Y + q.H) - MathF.Max(p.Y, q.Y);
                // The same glyph cell within max(3 px, a quarter of its size) of the other in both
                // directions is one glyph drawn twice, not a collision.
                if (p.U == q.U && MathF.Abs(p.X - q.X) <= MathF.Max(3f, p.W * 0.25f) &&
                    MathF.Abs(p.Y - q.Y) <= MathF.Max(3f, p.H * 0.25f)) continue;   // one glyph drawn twice
                // Overlap must exceed 0.5 px on both axes. Two 20-px-wide glyphs at x 0 and x 15
                // overlap by 5 px and collide; at x 0 and x 19.6 they overlap by 0.4 px and do
                // not.
                if (overlapW > 0.5f && overlapH > 0.5f)
                    return $"two glyphs collide at {p.X:0},{p.Y:0} and {q.X:0},{q.Y:0}";
            }
        return null;
    }
}
