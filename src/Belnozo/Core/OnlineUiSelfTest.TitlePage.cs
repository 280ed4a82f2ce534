using System.Net;
using System.Net.Http;
using System.Text;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Headless checks for the multiplayer title-screen page: ONLINE stands on the menu where LOAD GAME
/// stood, its status line reads like the server's own door, and its two buttons reach across plain
/// HTTP - the token and name out, the server's own words back for a refusal.
/// </summary>
public static partial class OnlineUiSelfTest
{
    /// <summary>Every live (filled) glyph quad on the screen.</summary>
    private static List<UiRenderer.QueuedQuad> Glyphs(UiRenderer ui)
    {
        float solid = UiRenderer.CellU('\t');
        // The solid cell's U marks background fills rather than letters, and alpha of 0.02 or less
        // counts as not drawn.
        return ui.QueuedForChecks().Where(q => q.U != solid && q.Colour.W > 0.02f).ToList();
    }

    private static string? Contained(UiRenderer ui, ChatLayout lay)
    {
        foreach (var q in ui.QueuedForChecks())
            if (q.X < lay.X - 1f || q.Y < lay.Y - 1f || q.X + q.W > lay.Right + 1f || q.Y + q.H > lay.Bottom + 1f)
                return $"a quad at {q.X:0},{q.Y:0} ({q.W:0} x {q.H:0}) is outside the box ({lay.X:0},{lay.Y:0} to {lay.Right:0},{lay.Bottom:0})";
        return null;
    }

    private static string? NoCollisions(UiRenderer ui)
    {
        // Pure black glyphs are left out, so a dark shadow drawn under its own letter is not
        // reported as a collision with that letter.
        var glyphs = Glyphs(ui).Where(g => g.Colour.X != 0f || g.Colour.Y != 0f || g.Colour.Z != 0f).ToList();
        for (int i = 0; i < glyphs.Count; i++)
            for (int j = i + 1; j < glyphs.Count; j++)
            {
                var a = glyphs[i]; var b = glyphs[j];
                float ox = MathF.Min(a.X + a.W, b.X + b.W) - MathF.Max(a.X, b.X);
                float oy = MathF.Min(a.Y + a.H, b.Y + b.H) - MathF.Max(a.Y, b.Y);
                // Overlaps of half a pixel or less are allowed, so glyphs that only touch at a
                // shared edge pass.
                if (ox > 0.5f && oy > 0.5f)
                    return $"two glyphs collide at {a.X:0},{a.Y:0} and {b.X:0},{b.Y:0}";
            }
        return null;
    }

    /// <summary>A glyph over the blank cell is text the font cannot draw.</summary>
    private static string? NoBlankGlyphs(UiRenderer ui)
    {
        float blank = UiRenderer.CellU(' ');
        var bad = Glyphs(ui).FirstOrDefault(g => g.U == blank);
        // FirstOrDefault returns a zero struct when nothing matches, and a real glyph always has
        // width. A zero W therefore means "none found" here, not a glyph at 0,0.
        return bad.W > 0f ? $"a glyph at {bad.X:0},{bad.Y:0} is the blank cell (a character the font cannot draw)" : null;
    }

    public static int Run()
    {
        int fails = 0;

        // ONLINE stands between LOAD GAME and CHARACTER: on the left column there are the only two
        // rows whose touch names a page rather than a game, so reading top-down is reading the menu
        // as the player meets it - through the game, not around it.
        fails += Check("ONLINE stands on the title menu between LOAD GAME and CHARACTER, and pressing it raises OnlineRequested and opens the sign-in", () =>
        {
            float load = PressY(m => () => m.Browsing);
            float online = PressY(m => { bool raised = false; m.OnlineRequested += () => raised = true; return () => raised && m.OnlineShowing; });
            float character = PressY(m => { bool raised = false; m.CharacterRequested += () => raised = true; return () => raised; });
            if (float.IsNaN(online)) return Say("    nothing on the title menu raises OnlineRequested and opens the sign-in page");
            if (float.IsNaN(load) || float.IsNaN(character))
                return Say("    LOAD GAME or CHARACTER could not be found on the title menu");
            // The menu is read top-down, so a smaller y is higher on the screen. ONLINE must sit
            // strictly between the other two heights.
            return load < online && online < character ||
                   Say($"    the column reads LOAD GAME (y {load:0}), ONLINE (y {online:0}), CHARACTER (y {character:0}) - ONLINE is not between them");
        });

        fails += Check("names: NameProblem accepts Wren_2 and refuses ab, a b and seventeen letters", () =>
        {
            string? accepted = NetProtocol.NameProblem("Wren_2");
            if (accepted != null) return Say("    Wren_2 was refused: " + accepted);
            // Two letters must be refused; the shortest accepted length is not pinned here.
            if (NetProtocol.NameProblem("ab") == null) return Say("    ab (two letters) was accepted");
            if (NetProtocol.NameProblem("a b") == null) return Say("    a b (a space) was accepted");
            // Together with the 16-letter case below, this pins the upper length limit exactly: 16
            // is accepted and 17 is refused.
            if (NetProtocol.NameProblem(new string('a', 17)) == null) return Say("    seventeen letters were accepted");
            string? sixteen = NetProtocol.NameProblem(new string('a', 16));
            return sixteen == null || Say("    sixteen letters were refused: " + sixteen);
        });

        fails += Check("the client's base url: http on the machine's own port for 127.0.0.1 / localhost, https on the website by default, the UDP host with no port", () =>
        {
            // With no port given, a loopback host gets the default 8095 over plain http. Both IPv4
            // and the bracketed IPv6 loopback must be recognised.
            if (OnlineAccounts.BaseUrlFor("127.0.0.1") != "http://127.0.0.1:8095/api/online/")
                return Say("    127.0.0.1 built " + OnlineAccounts.BaseUrlFor("127.0.0.1"));
            if (OnlineAccounts.BaseUrlFor("localhost:9000") != "http://localhost:9000/api/online/")
                return Say("    localhost:9000 built " + OnlineAccounts.BaseUrlFor("localhost:9000"));
            if (OnlineAccounts.BaseUrlFor("[::1]") != "http://[::1]:8095/api/online/")
                return Say("    [::1] built " + OnlineAccounts.BaseUrlFor("[::1]"));
            if (OnlineAccounts.BaseUrlFor("play.voxelhub.example") != "https://play.voxelhub.example/api/online/")
                return Say("    the default host built " + OnlineAccounts.BaseUrlFor("play.voxelhub.example"));
            // A non-loopback host keeps an explicit port but still uses https. The scheme depends
            // on the host, not on whether a port was given.
            if (OnlineAccounts.BaseUrlFor("example.org:8443") != "https://example.org:8443/api/online/")
                return Say("    example.org:8443 built " + OnlineAccounts.BaseUrlFor("example.org:8443"));

            // The env seam is what build.sh's test against an isolated stack leaves off, so the
            // released game always asks the real website.
            return WithEnvironment("BW_ONLINE_HOST", null, () => WithEnvironment("BW_ONLINE_UDP", null, () =>
            {
                var accounts = new OnlineAccounts();
                if (accounts.BaseUrl != "https://play.voxelhub.example/api/online/")
                    return Say("    with BW_ONLINE_HOST unset the base is " + accounts.BaseUrl);
                if (accounts.UdpHost != "play.voxelhub.example" || accounts.UdpPort != 24642)
                    return Say($"    the UDP door is {accounts.UdpHost}:{accounts.UdpPort}");
                // These values are set inside the cleared scope, so each variable is restored to
                // its outer value in reverse order when the checks finish.
                return WithEnvironment("BW_ONLINE_HOST", "127.0.0.1:9000", () => WithEnvironment("BW_ONLINE_UDP", "30000", () =>
                {
                    var dev = new OnlineAccounts();
                    // The UDP host is the HTTP host with its port removed. The UDP port comes only
                    // from BW_ONLINE_UDP.
                    return dev.BaseUrl == "http://127.0.0.1:9000/api/online/" && dev.UdpHost == "127.0.0.1" && dev.UdpPort == 30000;
                })) || Say("    BW_ONLINE_HOST=127.0.0.1:9000 and BW_ONLINE_UDP=30000 were not honoured (host without its port for UDP)");
            }));
        });

        fails += Check("the status line: SERVER ONLINE - N PLAYERS, SERVER OFFLINE, and UPDATE REQUIRED for another release or another wire", () =>
        {
            // The arguments appear to be up, server release, server protocol, players, max, then
            // this build's release and protocol. A status line counts as matching only when both
            // pairs agree, here 5 and 42.
            var up = ServerStatus.Decide(true, 5, 42, 3, 20, 5, 42, false);
            if (up.State != ServerState.Online || up.Line != "SERVER ONLINE - 3 PLAYERS")
                return Say($"    a matching server read {up.State} \"{up.Line}\"");
            // With exactly one player the word is singular, so the line reads "1 PLAYER", not "1
            // PLAYERS".
            if (ServerStatus.Decide(true, 5, 42, 1, 20, 5, 42, false).Line != "SERVER ONLINE - 1 PLAYER")
                return Say("    one player was not said as 1 PLAYER");
            if (ServerStatus.Decide(false, 5, 42, 0, 20, 5, 42, false).Line != "SERVER OFFLINE")
                return Say("    up:false was not SERVER OFFLINE");
            if (ServerStatus.Decide(true, 6, 42, 0, 20, 5, 42, false).Line != "UPDATE REQUIRED")
                return Say("    another release was not UPDATE REQUIRED");
            if (ServerStatus.Decide(true, 5, 43, 0, 20, 5, 42, false).Line != "UPDATE REQUIRED")
                return Say("    another wire version was not UPDATE REQUIRED");

            var body = OnlineAccounts.ReadStatus("{\"up\":true,\"release\":5,\"protocol\":" + 42 + ",\"players\":7,\"max\":20}", 5, 42);
            if (body.State != ServerState.Online || body.Players != 7 || body.Max != 20)
                return Say($"    a status body read {body}");
            // An unreadable body must fall back to Offline rather than throw.
            return OnlineAccounts.ReadStatus("not json", 5, 42).State == ServerState.Offline ||
                   Say("    a body that is not JSON was not OFFLINE");
        });

        fails += Check("the calls: status, login and register against a fake server - the token and name out, the server's own words for a refusal, and CANNOT REACH THE SERVER for a dead host", () =>
        {
            var fake = new FakeServer
            {
                Reply = request => request.RequestUri!.AbsolutePath switch
                {
                    "/api/online/status" => Json(HttpStatusCode.OK, "{\"up\":true,\"release\":0,\"protocol\":" + 42 + ",\"players\":4,\"max\":20}"),
                    "/api/online/login" => Json(HttpStatusCode.OK, "{\"token\":\"abc123\",\"name\":\"Wren_2\"}"),
                    "/api/online/register" => Json(HttpStatusCode.Conflict, "{\"error\":\"That name is taken.\"}"),
                    _ => Json(HttpStatusCode.NotFound, "{}"),
                },
            };
            var accounts = new OnlineAccounts("127.0.0.1", 24642, fake);

            var status = accounts.StatusAsync().GetAwaiter().GetResult();
            if (status.Players != 4 || status.State == ServerState.Offline)
                return Say($"    the status call read {status}");

            var login = accounts.LoginAsync("wren_2", "secret1").GetAwaiter().GetResult();
            if (!login.Ok || login.Token != "abc123" || login.Name != "Wren_2")
                return Say($"    the login read {login}");
            var loginSent = fake.Seen.FirstOrDefault(s => s.Url.EndsWith("/login"));
            // The name is sent exactly as typed ("wren_2"), while the reply's spelling ("Wren_2")
            // is what the login result reports.
            if (loginSent.Method != "POST" || !loginSent.Body.Contains("\"name\":\"wren_2\"") || !loginSent.Body.Contains("\"password\":\"secret1\""))
                return Say("    the login was sent as " + loginSent.Method + " " + loginSent.Body);

            var taken = accounts.RegisterAsync("Wren_2", "secret1").GetAwaiter().GetResult();
            // The server's refusal text is shown in upper case, so "That name is taken." must come
            // back as "THAT NAME IS TAKEN.".
            if (taken.Ok || taken.Error != "THAT NAME IS TAKEN.")
                return Say($"    a refused register read {taken}");

            // A FakeServer with no Reply fails every call, which stands for a host that cannot be
            // reached.
            var gone = new OnlineAccounts("127.0.0.1", 24642, new FakeServer());
            var dead = gone.LoginAsync("wren_2", "secret1").GetAwaiter().GetResult();
            if (dead.Ok || dead.Error != "CANNOT REACH THE SERVER")
                return Say($"    a dead host read {dead}");
            return gone.StatusAsync().GetAwaiter().GetResult().State == ServerState.Offline ||
                   Say("    a dead host's status was not OFFLINE");
        });

        // The two lists this change adds a page to. Game.cs cannot be driven headlessly, so the
        // wiring is checked where it is written: both lists must ask the sign-in what it holds, the
        // menu escalation must hand a sign-in to BeginOnline with the ticket the screen already has,
        // and the INPUT PATH list must run before the update banner - Enter is that banner's accept.
        fails += Check("wiring: Game gives the online screen its characters and its keys before the update banner, counts it in TypingNow (or F11 eats letters), and hands a sign-in to BeginOnline with the ticket the screen already holds", () =>
        {
            // The delegates are wired for the game's whole life, so a menu rebuild (which repoints
            // _mainMenu) reads the current one rather than the screen the game booted with.
            string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs"));
            // Splitting on the name gives one more piece than there are occurrences, hence the
            // minus one before counting.
            if (game.Split("_mainMenu.OnlineTyping", StringSplitOptions.None).Length - 1 < 2)
                return Say("    Game.cs names OnlineTyping fewer than twice: OnKeyChar and TypingNow both need it");
            if (!game.Contains("|| (_screen == Screen.MainMenu && _mainMenu is not null && _mainMenu.OnlineTyping)", StringComparison.Ordinal))
                return Say("    TypingNow does not include the sign-in's fields");
            if (!game.Contains("_mainMenu.OnlineCharacter(c)", StringComparison.Ordinal))
                return Say("    OnKeyChar does not route characters to the sign-in");
            if (!game.Contains("_mainMenu.Online.SignedIn += (signIn, handoff) => BeginOnline(signIn, handoff);", StringComparison.Ordinal))
                return Say("    a sign-in is not handed to BeginOnline");

            int online = game.IndexOf("_mainMenu.OnlineKeyDown(", StringComparison.Ordinal);
            int banner = game.IndexOf("if (enterCounts) _mainMenu.AcceptUpdate();", StringComparison.Ordinal);
            // Both positions must be found, and the online key handler must come first in the
            // file. Otherwise Enter reaches the update banner's accept before the sign-in page
            // sees it.
            return online > 0 && banner > online ||
                   Say("    the update banner sees Enter before the sign-in page does");
        });

        // These checks are defined elsewhere in this partial class. They add their failures to the
        // same count.
        fails += RunRemotes();
        fails += RunSession();
        fails += RunChat();

        return fails;
    }

    /// <summary>The ordinary multiplayer page, with the Community screen switched off - the menu's
    /// OpenWorld seam would otherwise create (and never join) a thread-pool world, which keeps the
    /// process from exiting once these checks finish.</summary>
    private static (MainMenu, UiRenderer, Widgets) Menu()
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var menu = new MainMenu(widgets, new SettingsPage(widgets), QuietScreen(widgets));
        // Three saves are loaded so LOAD GAME is shown and the left column is laid out the same
        // way on every try.
        menu.ShowSaves(MenuShot.Saves(3));
        return (menu, ui, widgets);
    }

    /// <summary>Opens the online page by clicking down a corridor on the left column, since ONLINE's
    /// height belongs to the layout and must not be hard-coded here.</summary>
    private static float PressY(Func<MainMenu, Func<bool>> watch)
    {
        // Each try builds a fresh menu, because a click that lands may open a page and leave the
        // menu in a state the next row would not meet. The 4-pixel stride is finer than any row,
        // so no button can fall between two tries.
        for (int y = 600; y < Height; y += 4)
        {
            var (menu, ui, widgets) = Menu();
            var done = watch(menu);
            Draw(menu, ui, widgets);
            // The watch runs only after a click the widgets accepted. A row counts only if it both
            // takes the click and raises what the watch looks for, so LOAD GAME and CHARACTER
            // never answer for ONLINE.
            if (widgets.Click(new System.Numerics.Vector2(100, y), false) && done()) return y;
        }
        // NaN marks "never found". The caller tests for it before comparing heights, since every
        // comparison against NaN is false.
        return float.NaN;
    }

    private static void Draw(MainMenu menu, UiRenderer ui, Widgets widgets)
    {
        ui.Begin(Width, Height);
        widgets.BeginFrame(new System.Numerics.Vector2(-1, -1));
        menu.Draw(Width, Height, "Upper Dunwood", 16, 384);
    }

    /// <summary>An online page whose directory resolves to nothing with no network, and whose names
    /// file lives in a folder no other self-test uses.</summary>
    internal static OnlineScreen QuietScreen(Widgets widgets)
    {
        // A fresh folder for each screen keeps one check's stored names from leaking into another
        // run or another check.
        string folder = Path.Combine(Path.GetTempPath(), "bw_online_quiet_" + Guid.NewGuid().ToString("N"));
        return new OnlineScreen(widgets, new OnlineScreenSeams
        {
            // A FakeServer with no Reply fails its first call at once, so the community screen's own
            // boot settles without a wire round trip even though this page builds one.
            Identities = _ => new OnlineIdentityStore(folder),
            Legacy = new OnlineLoginStore(Path.Combine(folder, "online.json")),
            AccountsFor = entry => new OnlineAccounts(entry.Host, entry.UdpPort, new FakeServer()),
            Directory = _ => Task.FromResult<List<ServerEntry>?>(null),
            HostOverride = () => null,
        });
    }

    private static HttpResponseMessage Json(HttpStatusCode code, string body) => new(code)
    {
        Content = new StringContent(body, Encoding.UTF8, "application/json"),
    };

    /// <summary>An up:true status body that claims this build's release and this build's protocol.</summary>
    private static string Up(int? release = null) => "{\"up\":true,\"release\":" + (release ?? ReleaseInfo.Current.Release)
        + ",\"protocol\":" + 42 + ",\"players\":2,\"max\":20}";

    /// <summary>Runs the body with one env var set (or cleared) and puts the old value back after.</summary>
    private static bool WithEnvironment(string name, string? value, Func<bool> body)
    {
        string? old = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        // The finally restores the old value even when the body throws. Setting it to null removes
        // the variable again.
        try { return body(); }
        finally { Environment.SetEnvironmentVariable(name, old); }
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        var filter = Environment.GetEnvironmentVariable("BW_CHECK");
        // When BW_CHECK is set, only checks whose name contains that text run. Any skipped check
        // counts as a pass.
        if (!string.IsNullOrEmpty(filter) && !name.Contains(filter, StringComparison.OrdinalIgnoreCase)) return 0;

        bool ok;
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        Console.WriteLine((ok ? "  pass" : "  FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
