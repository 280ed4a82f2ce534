/*
 * Checks that the client's red damage flash comes only from real blows and never from the server's
 * health number. Run adds up the failures of four groups. The first simulates a client mending
 * against delayed snapshots. The second feeds blows to a Player directly and through an
 * EntityManager's cues. The third checks that a session drops the server's health when a scene
 * ends, and the fourth scans the game's own .cs source for every place a flash can be made. Each
 * check runs inside Check, which prints pass or FAIL, and Say prints the reason a check failed.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

// A server snapshot IS a number - the body's health - and it is read from a view that is always
// a trip old, so a number taken against the client's own is never a blow. Only the server's hurt
// cue, a bolt of the shared weather and the acid's sting make the red flash.
//
// The two false flashes this closes: a meal going down, eaten at once on the client and a trip
// later on the server - the client's health ahead for four seconds; and every scene's end - the
// number put on the body as the shared world comes back. For 30, 60, 144 and 240 frames a second,
// levels 1, 20 and 60, an idle captain and one mid-meal, against the real 0.05 s snapshot
// cadence, a client that mends against the server's number, put on it every frame, is never
// flashed, never tints and never goes back to a number behind the one it printed.

public static class OnlineRedFlashSelfTest
{
    /// <summary>
    /// Returns how many checks failed, 0 when all pass. Each group is always run and returns its
    /// own count, so one failing check does not hide the later ones.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        failures += MendChecks();
        failures += BloodChecks();
        failures += SceneChecks();
        failures += DoorChecks();
        return failures;
    }

    /// <summary>
    /// The outcome of one Mend run: the strongest flash seen, how many frames raised the flash, the
    /// client's health at the start and end, the server's end health, the largest drop in health
    /// between two frames, and the maximum health for scale.
    /// </summary>
    private readonly record struct Mended(float Tint, int Flashes, float Start, float Client,
        float Server, float Backwards, float Maximum)
    {
        public override string ToString() =>
            $"tint {Tint:F2}, {Flashes} flashes, health {Start:F1} -> {Client:F1} (the server's {Server:F1} of {Maximum:F0}), the most it went back in a frame {Backwards:F3}";
    }

    /// <summary>
    /// Always returns false, so a test can end with "return Say(...)" or "condition || Say(...)"
    /// and print why it failed in the same expression.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// A thrown exception is printed and counted as a failure instead of ending Run. The result is
    /// 1 for a failure and 0 for a pass, so the groups can add the results together.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Walks up from the build output folder until a folder holds Belnozo.slnx. If no such folder
    /// is found, dir ends as null and the path falls back to src/Belnozo under the working
    /// directory.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Line endings are turned into \n so the exact-text searches below match whether a file was
    /// checked out with CRLF or LF.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    // The text from a signature to the end of the braces it opens.
    private static string BodyOf(string source, string signature)
    {
        // A missing signature, or no opening brace after it, gives an empty string, which callers
        // treat as not found.
        var at = source.IndexOf(signature, StringComparison.Ordinal);
        if (at < 0)
            return "";
        var open = source.IndexOf('{', at);
        if (open < 0)
            return "";
        // Counting starts at the first '{' after the signature and stops at the brace that brings
        // the depth back to zero. For "void F() { if (x) { } }" the slice runs from "void" through
        // the last '}'.
        var depth = 0;
        for (var i = open; i < source.Length; i++)
        {
            if (source[i] == '{')
                depth++;
            else if (source[i] == '}' && --depth == 0)
                return source[at..(i + 1)];
        }
        return "";
    }

    // A body as a session knows one: restored, and knocked down over a single frame.
    private static Player BodyAt(int level, float share)
    {
        // The body is restored at the given level and then set to a share of its MaxHealth through
        // the server's path. For example, a share of 0.4 of a 100 maximum gives 40.
        var player = new Player();
        player.RestoreVitals(level, 0, 1f, 100f, 0, null);
        player.SetHealthFromServer(player.MaxHealth * share);
        return player;
    }

    // A client that mends against the newest snapshot the trip has brought it - 0.05 s of the
    // server's ticks a frame, a snapshot once it has turned round - told nothing but the number
    // itself, and of a blow nothing. Optionally the captain eats, a second into the run, and the
    // server a trip later. The scene variant holds the client's body away from the server's world
    // for a while first and puts the frozen number on it as the world comes back.
    private static Mended Mend(int level, float fps, float seconds, float late, bool eats,
        float scene = 0f)
    {
        // Snapshots leave every 0.05 s and the server ticks at 30 per second. The queue holds each
        // snapshot stamped with the time it arrives, which is the time it was sent plus late, and
        // word is the newest number that has arrived.
        const float snap = 0.05f;
        var server = BodyAt(level, 0.4f);
        var client = BodyAt(level, 0.4f);
        var start = client.Health;
        var onTheWire = new Queue<(float at, float health)>();
        var word = start;
        var dt = 1f / fps;
        var tick = 1f / 30f;
        var serverTicked = 0f;
        var nextSnapshot = 0f;
        var tint = 0f;
        var backwards = 0f;
        var last = start;
        var flashes = 0;

        // Puts the current word on the client once. It counts a frame as a flash when DamageFlash
        // rose, keeps the strongest tint, and keeps the largest fall in health since the previous
        // Put, since last minus Health is positive only when health dropped.
        void Put()
        {
            var before = client.DamageFlash;
            client.SetHealthFromServer(word);
            if (client.DamageFlash > before)
                flashes++;
            tint = MathF.Max(tint, client.DamageFlash);
            backwards = MathF.Max(backwards, last - client.Health);
            last = client.Health;
        }

        var fed = false;
        var server2nd = false;
        // With no scene the run starts in the world. With a scene, the first frame at or after it
        // puts the held word once, which is still the starting number because the server has not
        // ticked. The rest of that frame is then skipped.
        var inWorld = scene <= 0f;
        for (var t = 0f; t < scene + seconds; t += dt)
        {
            // The client's clocks run on every frame, the scene's included, so the client heals on
            // its own while the server's number stays frozen.
            client.TickClocks(dt);
            if (t < scene)
                continue;
            if (!inWorld)
            {
                inWorld = true;
                Put();
                continue;
            }
            // w is the time since the shared world came back. Server ticks, meals and snapshot
            // times are all measured from it, so the server is not simulated during the scene.
            var w = t - scene;
            // The client eats at w = 1 and the server a trip later. With late at 0.08 the server's
            // meal starts at w = 1.08.
            if (eats && !fed && w >= 1f)
            {
                fed = true;
                client.AddStatus(StatusKind.Digesting, duration: 8f, strength: 4f);
            }
            if (eats && !server2nd && w >= 1f + late)
            {
                server2nd = true;
                server.AddStatus(StatusKind.Digesting, duration: 8f, strength: 4f);
            }
            // The server advances only in whole 1/30 s ticks up to w. At 144 fps most frames pass
            // with no server tick, and at 30 fps there is about one per frame.
            for (; serverTicked + tick <= w; serverTicked += tick)
                server.TickClocks(tick);
            // Each snapshot carries the server's health as of this frame, stamped to arrive late
            // seconds after its send time.
            for (; nextSnapshot <= w; nextSnapshot += snap)
                onTheWire.Enqueue((nextSnapshot + late, server.Health));
            // Every snapshot due by now is taken and the last one wins. The queue is in send
            // order, so word only ever moves to a newer number. With late at 0.08 and 60 fps, the
            // first snapshot from w = 0 lands on the frame at about w = 0.083.
            while (onTheWire.Count > 0 && onTheWire.Peek().at <= w)
                word = onTheWire.Dequeue().health;
            Put();
        }
        return new(tint, flashes, start, client.Health, server.Health, backwards, client.MaxHealth);
    }

    /// <summary>
    /// B scales the run lengths of all three checks.
    /// </summary>
    private static int MendChecks()
    {
        const float B = 1f;
        return 0
            + Check($"A HEALTH NUMBER IS NOT A BLOW: a client that mends against the server's number - a snapshot and a trip old, put on it every frame - is never flashed, at 30, 60 and 144 frames a second and at levels 1, 20 and 60, and it mends: the health only ever goes up",
                () =>
                {
                    foreach (var (level, fps) in new[] { (1, 30f), (1, 60f), (20, 60f), (20, 144f),
                                                         (60, 60f), (60, 144f) })
                    {
                        var r = Mend(level, fps, 40f * B, 0.08f, false);
                        // When the regen rate is below 0.5, the amount mended is not required.
                        // Otherwise 40 s must raise the client's health by more than a tenth of
                        // its maximum. Quiet means no tint, no flash and no frame-to-frame drop of
                        // 0.001 or more.
                        var mended = CombatTuning.Current.RegenPercentPerSecond < 0.5f
                                     || r.Client > r.Start + r.Maximum * 0.1f;
                        var quiet = r.Tint == 0f && r.Flashes == 0 && r.Backwards < 0.001f;
                        if (!mended || !quiet)
                            return Say($"    level {level} at {fps:F0} fps: {r} (mended {mended}, quiet {quiet})");
                    }
                    return true;
                })
            + Check($"... and a meal going down is not a blow: eaten at once on the client and a trip later on the server, its health is ahead of the server's number for four seconds and not one frame of it is red (a held red edge for the length of every meal, before)",
                () =>
                {
                    foreach (var (level, fps) in new[] { (1, 60f), (20, 60f), (20, 144f), (60, 240f) })
                    {
                        var r = Mend(level, fps, 14f * B, 0.08f, true);
                        // Fed means that after 14 s the client is more than 10 above its start, so
                        // the meal really ran on the client.
                        var fed = r.Client > r.Start + 10f;
                        var quiet = r.Tint == 0f && r.Flashes == 0 && r.Backwards < 0.001f;
                        if (!fed || !quiet)
                            return Say($"    level {level} at {fps:F0} fps, a meal: {r} (fed {fed}, quiet {quiet})");
                    }
                    return true;
                })
            + Check($"... and a scene's end is not a blow: the client's body heals in a scene of its own while the server's, not simulated, stands where it was, and the frozen number put on it as the shared world comes back replaces its health without a flash (a flash as every scene ended, before)",
                () =>
                {
                    foreach (var (level, fps) in new[] { (1, 60f), (20, 60f), (20, 144f) })
                    {
                        const float ThatLong = 20f;
                        // The run is twenty seconds of scene, then 0.3 s in the world.
                        var r = Mend(level, fps, 0.3f * B, 0.08f, false, ThatLong);
                        // The body healed during the scene, so ending within 1% of the maximum
                        // above the start means the frozen word replaced the healed health.
                        var took = r.Client <= r.Start + 0.01f * r.Maximum; // the word moved it nothing
                        var quiet = r.Tint == 0f && r.Flashes == 0;
                        if (!took || !quiet)
                            return Say($"    level {level} at {fps:F0} fps, a scene of twenty seconds: {r} (the server's word taken {took}, quiet {quiet})");
                    }
                    return true;
                });
    }

    /// <summary>
    /// A struck blow and both guarded kinds bleed. Perfect and PerfectStunned are stopped whole and
    /// do not.
    /// </summary>
    private static bool Bleeds(HurtKind kind) => kind is HurtKind.Hurt or HurtKind.Blocked or HurtKind.BlockedDrained;

    private static int BloodChecks()
    {
        return 0
            + Check($"a client that is told a blow reached it flashes red at the strength a game's own blow does and starts its mend over - unless the blow was stopped whole: struck, guarded and guarded on a drained bar bleed, a perfect block (full bar or empty) does not - and the flash fades in the time a game's does",
                () =>
                {
                    foreach (var kind in new[] { HurtKind.Hurt, HurtKind.Blocked, HurtKind.BlockedDrained,
                                                 HurtKind.Perfect, HurtKind.PerfectStunned })
                    {
                        // The body starts at full health and rests for 10 s, so it needs a combat
                        // clock of at least 9. That makes a restart to 0 after the blow visible.
                        var captain = BodyAt(1, 1f);
                        captain.TickClocks(10f);
                        if (captain.TimeSinceCombat < 9f)
                            return Say($"    the body was not at rest before the blow ({captain.TimeSinceCombat})");
                        captain.FeelBlowFromServer(kind);
                        // A blow that bleeds must flash at exactly 0.35 and any other kind not at
                        // all. Every kind, perfect blocks included, must restart the mend's clock.
                        var after = Bleeds(kind)
                            ? MathF.Abs(captain.DamageFlash - 0.35f) < 0.0001f
                            : captain.DamageFlash == 0f;
                        var mending = captain.TimeSinceCombat == 0f;
                        // A tick a hair longer than 0.35 s must leave a 0.35 flash fully faded.
                        captain.TickClocks(0.35999998f);
                        var faded = captain.DamageFlash == 0f;
                        if (!after || !mending || !faded)
                            return Say($"    {kind}: flash {captain.DamageFlash} (right {after}), the mend started over {mending}, faded in {0.35f} s {faded}");
                    }
                    return true;
                })
            + Check($"the server's hurt cue is the door of the flash: shown to the one it happened to (over the wire, through the manager that shows every cue) it flashes red for a blow that bled and for none stopped whole; shown for a body NEAR them it flashes nobody; and with no captain to show it to it still sounds",
                () =>
                {
                    var world = new VoxelWorld(null!, 4242);
                    // The manager is only used to show cues, so wild spawns are switched off.
                    var client = new EntityManager(world, new ItemDatabase(Paths.Items, true), seed: 7) { SuppressWildSpawns = true, PuppetsOnly = true };
                    var at = new Vector3(5f, 64f, 5f);
                    foreach (var kind in new[] { HurtKind.Hurt, HurtKind.Blocked, HurtKind.BlockedDrained,
                                                 HurtKind.Perfect, HurtKind.PerfectStunned })
                    {
                        var mine = BodyAt(1, 1f);
                        var bystander = BodyAt(1, 1f);
                        var report = new HurtReport(kind, kind == HurtKind.PerfectStunned ? 1.5f : 0f,
                                                    true, false);
                        // Both cues go through OnlineCombatSelfTest.OnTheWire, so the wire form of
                        // the cue is tested as well as the cue built in memory.
                        var self = OnlineCombatSelfTest.OnTheWire(Cue.Hurt(report, at, self: true));
                        var near = OnlineCombatSelfTest.OnTheWire(Cue.Hurt(report, at, self: false));
                        // The same self cue is shown three times: to the one it happened to, as a
                        // near cue to a bystander, and with no captain at all. Listen records the
                        // sounds of the first and third.
                        var heard = OnlineCombatSelfTest.Listen(() => client.ShowCue(self, mine));
                        OnlineCombatSelfTest.Listen(() => client.ShowCue(near, bystander));
                        var nobody = OnlineCombatSelfTest.Listen(() => client.ShowCue(self, null));
                        var right = Bleeds(kind)
                            ? MathF.Abs(mine.DamageFlash - 0.35f) < 0.0001f
                            : mine.DamageFlash == 0f;
                        // The bystander must show no flash and keep a combat clock above 100,
                        // meaning the near cue did not restart its mend.
                        var quiet = bystander.DamageFlash == 0f
                                    && bystander.TimeSinceCombat > 100f;
                        // The self cue must make some sound, and the same sounds with no captain,
                        // so the sound does not depend on a captain being present.
                        var sounds = heard.Count > 0 && OnlineCombatSelfTest.SameSounds(heard, nobody);
                        if (!right || !quiet || !sounds)
                            return Say($"    {kind}: the one it happened to {mine.DamageFlash} (right {right}), a body near them {bystander.DamageFlash} (quiet {quiet}), the sound [{OnlineCombatSelfTest.Describe(heard)}] vs [{OnlineCombatSelfTest.Describe(nobody)}] ({sounds})");
                    }
                    return true;
                });
    }

    private static int SceneChecks()
    {
        return 0
            + Check($"the session forgets the server's health when a scene ends - the number the last snapshot before the scene carried is as old as the scene is long - and takes the first snapshot of the shared world again as the new word, whether the captain left the scene or the server ended it",
                () =>
                {
                    foreach (var ended in new[] { false, true })
                    {
                        // The session joins through a check-only path, and its send hook is
                        // replaced with one that does nothing.
                        using var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "t", "T"),
                            new RemotePlayers(), null);
                        session.JoinForChecks();
                        session.SentForChecks = _ => { };
                        session.TakeSnapshot(new Snapshot { Tick = 1, AckSeq = 0,
                            Feet = new Vector3(10, 5, 10), Health = 60f, Others = [] });
                        if (session.ServerHealth != 60f)
                            return Say("    the snapshot's health was not kept");
                        // The 35 that arrives during the scene and the 60 from before it must both
                        // be dropped once the scene ends, whichever side ended it.
                        session.BeginScene(1, "pack", new Vector3(10, 5, 10), send: true);
                        session.TakeSnapshot(new Snapshot { Tick = 2, AckSeq = 0,
                            Feet = new Vector3(10, 5, 10), Health = 35f, Others = [] });
                        if (ended)
                            session.SceneEndedByServer();
                        else
                            session.EndScene(1, new Vector3(10, 5, 10), 0f);
                        if (session.InScene || session.ServerHealth is not null)
                            return Say($"    the scene ended ({(ended ? "by the server" : "by the captain")}) and the old number {session.ServerHealth} is still the server's word");
                        // The first snapshot after the scene, 55, must become the server's word
                        // again.
                        session.TakeSnapshot(new Snapshot { Tick = 3, AckSeq = 0,
                            Feet = new Vector3(10, 5, 10), Health = 55f, Others = [] });
                        if (session.ServerHealth != 55f)
                            return Say($"    the first snapshot after the scene was not taken ({session.ServerHealth})");
                    }
                    return true;
                });
    }

    private static int DoorChecks()
    {
        return 0
            + Check($"the server's health number has no door to the flash: Player.SetHealthFromServer stings nothing, sets no tint and does not touch the mend's clock, and the session puts the number on the captain outside a scene only",
                () =>
                {
                    // The tokens are matched case-sensitively, which is why both "_damageFlash"
                    // and "DamageFlash" are listed: neither one contains the other.
                    var player = BodyOf(Source("Core", "Player.Net.cs"), "public void SetHealthFromServer(");
                    if (player.Length == 0)
                        return Say("    SetHealthFromServer was not found");
                    foreach (var forbidden in new[] { "Sting(", "_damageFlash", "DamageFlash",
                                                      "TimeSinceCombat", "BlowFlash",
                                                      "FeelBlowFromServer" })
                    {
                        if (player.Contains(forbidden, StringComparison.Ordinal))
                            return Say($"    SetHealthFromServer holds '{forbidden}'");
                    }
                    var session = Source("Core", "GameOnlineSession.cs");
                    // The whole line must match exactly, spacing included, so reformatting that
                    // line in GameOnlineSession.cs fails this check.
                    return session.Contains(
                        "if (session.ServerHealth is { } health && !InStoryPhase) _player.SetHealthFromServer(health);",
                        StringComparison.Ordinal)
                        || Say("    the session no longer puts the server's health on the captain outside a scene, and only there");
                })
            + Check($"a blow's flash is made in four places and no other: the rules where they run (Player.ApplyDamage), the server's hurt cue (EntityManager.Present), a bolt of the shared weather (Game.SkyShow.Struck) and the acid's faint sting (Game.SkyShow.Seared; the world boss's fight and single-player's acid are the game's own) - a sting or a tint set anywhere else is a new door for a flash that is not a blow",
                () =>
                {
                    var root = SourceRoot();
                    var hits = new List<string>();
                    // Files with SelfTest in their name are skipped, since they hold these
                    // patterns as strings, and so is build output under obj.
                    foreach (var file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
                    {
                        var name = Path.GetFileName(file);
                        if (name.Contains("SelfTest", StringComparison.Ordinal)
                            || file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
                            continue;
                        foreach (var raw in File.ReadAllText(file).Replace("\r\n", "\n").Split('\n'))
                        {
                            // Only the text before the first "//" on a line counts, so
                            // commented-out code and trailing comments are not matched.
                            var live = raw.Split("//")[0];
                            if (live.Contains(".Sting(", StringComparison.Ordinal)
                                || live.Contains("_damageFlash =", StringComparison.Ordinal)
                                || live.Contains("FeelBlowFromServer(", StringComparison.Ordinal))
                                hits.Add($"{name}: {live.Trim()}");
                        }
                    }
                    string[] allowed =
                    {
                        // The rules: a blow that was not stopped whole is one.
                        "Player.cs: if (mitigated > 0f) _damageFlash = BlowFlash;",
                        "Player.cs: _damageFlash = MathF.Max(0f, _damageFlash - dt);",
                        "Player.cs: public void Sting(float flash) => _damageFlash = MathF.Max(_damageFlash, flash);",
                        // The server's hurt cue: the captain of the manager the cues arrive on is
                        // the one who got it.
                        "Player.Net.cs: _damageFlash = BlowFlash;",
                        "Player.Net.cs: public void FeelBlowFromServer(HurtKind kind)",
                        "EntityManagerCues.cs: captain.FeelBlowFromServer((HurtKind)(cue.Flags & 0x7F));",
                        // A bolt of the shared weather and the acid's faint sting; then the world
                        // boss's fight and single-player's acid, the game's own.
                        "GameOnlineWeather.cs: game._player.FeelBlowFromServer(HurtKind.Hurt);",
                        "GameOnlineWeather.cs: game._player.Sting(cfg.AcidStingFlash);",
                        "AcidRain.cs: player.Sting(cfg.AcidStingFlash);",
                        "GameWorldBossFight.cs: _player.Sting(0.9f);",
                    };
                    // A hit is its file name, a colon and the trimmed line. It passes when it
                    // starts with an allowed entry, so extra text after an allowed line is still
                    // accepted.
                    var fresh = hits.Where(h => !allowed.Any(a => h.StartsWith(a, StringComparison.Ordinal))).ToList();
                    return fresh.Count == 0 || Say($"    a flash is made somewhere new: {string.Join(" | ", fresh)}");
                })
            + Check($"a bolt of the shared weather that fell on the captain is a blow here: the grunt and the red flash are made together (Game.SkyShow.Struck), the faint sting of acid is not a full flash (Game.SkyShow.Seared stings with the acid's own tint and hisses), and the health either took arrives as a number",
                () =>
                {
                    var source = Source("Core", "GameOnlineWeather.cs");
                    // Struck must hold both the grunt and the full flash. Seared must sting with
                    // the acid's own tint and must not call FeelBlowFromServer. Since && binds
                    // tighter than ||, Say runs only when one of Seared's conditions fails.
                    var struck = BodyOf(source, "public void Struck()");
                    if (!struck.Contains("CombatPresent.Hurt(HurtKind.Hurt);", StringComparison.Ordinal)
                        || !struck.Contains("game._player.FeelBlowFromServer(HurtKind.Hurt);", StringComparison.Ordinal))
                        return Say($"    a bolt that struck the captain does not make the grunt and the flash together: {struck}");
                    var seared = BodyOf(source, "public void Seared(bool hiss)");
                    return seared.Contains("game._player.Sting(cfg.AcidStingFlash);", StringComparison.Ordinal)
                           && !seared.Contains("FeelBlowFromServer", StringComparison.Ordinal)
                        || Say($"    the acid's sting is not the faint tint of its own: {seared}");
                });
    }
}
