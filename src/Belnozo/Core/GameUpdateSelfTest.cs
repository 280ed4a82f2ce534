/*
 * Checks the update rules against local data. Run covers UpdateCheck.Parse's refusals, that
 * UpdateCheck.RunAsync offers only a newer release, and that GameUpdate takes an offer only for an
 * official release. RunTestBuilds covers TestChannel.Parse, how UpdateIdentity.Of chooses between
 * the test channel's file and release.json, and the banner text. Manifests come from a single
 * template in Manifest, so each case changes only the field it is about. Requests go to the Local
 * handler, and files are written into fresh temp folders that each check deletes in a finally
 * block.
 */
using System.Net;

namespace Belnozo.Core;

/// <summary>
/// Checks the update's rules on local data, never the network:
///   * Run: what a manifest must name to be taken, that only a newer release is offered, and that
///     only an official copy takes an offer;
///   * RunTestBuilds: what a test channel's file must hold, that it wins over release.json, and how
///     a test build's notice reads.
/// </summary>
public static class GameUpdateSelfTest
{
    public const string Section = "Game update";
    public const string TestBuildsSection = "Test build updates";

    /// <summary>
    /// A 64-character hex checksum in lower case. The checks upper-case it to show Parse lowers it,
    /// and cut it to 40 characters for a short one.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    public static int Run()
    {
        var failures = 0;
        failures += Check("A MANIFEST MUST NAME A RELEASE, A SAFE DOWNLOAD AND A CHECKSUM: a whole one is read as written (the checksum in lower case); no release, a plain-http download (unless the manifest was pointed elsewhere by hand), or a short checksum are refused in words", ManifestRules);
        failures += Check("ONLY A NEWER RELEASE IS OFFERED: the same manifest, asked through a handler on this machine, is an offer to release 3 and up to date for release 4 and 5", OnlyNewer);
        failures += Check("ONLY AN OFFICIAL COPY TAKES AN OFFER: a release.json naming release 0 is a checkout, and its update stays idle when offered; release 3's moves from idle to offered", OnlyOfficial);
        return failures;
    }

    public static int RunTestBuilds()
    {
        var failures = 0;
        failures += Check("A TEST CHANNEL NEEDS A STAMP AND AN HTTPS MANIFEST: the stamp stands in for the release; a stamp of 0, a missing or plain-http manifest, or a file that is not an object enrol nothing", ChannelRules);
        failures += Check("THE TEST CHANNEL'S FILE WINS OVER RELEASE.JSON: a folder with both measures against the stamp, with release.json alone against the release, with neither against nothing", ChannelWins);
        failures += Check("A TEST BUILD'S NOTICE SAYS SO: its update is a test build and an official one, its banner reads NEW TEST BUILD and its headline is the two labels; a copy without a channel reads UPDATE AVAILABLE", TestNotice);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, so only the double-braced values are
    /// filled in.
    /// </summary>
    private static string Manifest(int release, string url, string sha) =>
        $$"""{ "release": {{release}}, "version": "v1.4.2", "build": 1500, "commit": "ab12cd34ef56", "url": "{{url}}", "size": 123400000, "sha256": "{{sha}}", "date": "2026-11-02" }""";

    /// <summary>The refusal a manifest earns, or null when it is taken.</summary>
    private static string? Refusal(string json, bool overridden)
    {
        // Only an UpdateException counts as a refusal; any other exception escapes to Check and
        // fails the check.
        try { UpdateCheck.Parse(json, overridden); return null; }
        catch (UpdateException e) { return e.Message; }
    }

    private static bool ManifestRules()
    {
        // Sha is passed upper-cased, so the equality with Sha below shows that Parse lowers it.
        var whole = UpdateCheck.Parse(Manifest(4, "https://play.example/r4.zip", Sha.ToUpperInvariant()), false);
        // Megabytes of 123 from a size of 123400000 bytes means megabytes of a million bytes. With
        // 1048576-byte megabytes it would come to about 117.
        if (whole.Release != 4 || whole.Version != ReleaseInfo.PlainLabel("v1.4.2") || whole.Build != 1500 || whole.Url != "https://play.example/r4.zip"
            || whole.Size != 123400000 || whole.Sha256 != Sha || whole.Megabytes != 123)
            return Say($"    read as {whole}");
        // Each case breaks exactly one rule, and none is marked overridden, so plain http counts
        // as a refusal here.
        foreach (var (json, overridden, why) in new[]
        {
            (Manifest(0, "https://play.example/r4.zip", Sha), false, "no release"),
            (Manifest(4, "http://play.example/r4.zip", Sha), false, "a plain-http download"),
            (Manifest(4, "r4.zip", Sha), false, "a download that is no address"),
            (Manifest(4, "https://play.example/r4.zip", Sha[..40]), false, "a short checksum"),
            ("[1, 2]", false, "a list"),
            ("{ release", false, "a manifest that does not read"),
        })
        {
            // A refusal must carry a non-empty message; a manifest that is taken (null) or an
            // empty message both fail.
            if (Refusal(json, overridden) is not { Length: > 0 }) return Say($"    {why} was taken");
        }
        // With overridden set, the same plain-http download must be taken.
        if (Refusal(Manifest(4, "http://localhost/r4.zip", Sha), true) is { } refused)
            return Say($"    a plain-http download from a manifest pointed elsewhere by hand was refused: {refused}");
        return true;
    }

    /// <summary>Answers every request with one manifest, from memory.</summary>
    private sealed class Local(string json) : HttpMessageHandler
    {
        /// <summary>
        /// The request is never read; every call gets 200 OK with the same body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    private static bool OnlyNewer()
    {
        var handler = new Local(Manifest(4, "https://play.example/r4.zip", Sha));
        foreach (var (mine, offered) in new[] { (3, true), (4, false), (5, false) })
        {
            // The async check is run to completion through GetAwaiter().GetResult(), with the
            // Local handler passed in to answer the request.
            var found = UpdateCheck.RunAsync(mine, 1, UpdateCheck.DefaultManifest, false, handler, CancellationToken.None).GetAwaiter().GetResult();
            // Release 3 must be offered release 4. Releases 4 and 5 must get UpToDate, not merely
            // no offer, so any other result also fails.
            if ((found is UpdateCheckResult.Offered o && o.Manifest.Release == 4) != offered
                || (!offered && found is not UpdateCheckResult.UpToDate))
                return Say($"    release {mine} was answered {found}");
        }
        return true;
    }

    /// <summary>A fresh folder under the temp folder, holding the files given.</summary>
    private static string Folder(params (string Name, string Text)[] files)
    {
        // A new Guid in each name keeps folders from colliding between checks or runs.
        var folder = Path.Combine(Path.GetTempPath(), "belnozo_update_check_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }

    private static bool OnlyOfficial()
    {
        var offer = UpdateCheck.Parse(Manifest(4, "https://play.example/r4.zip", Sha), false);
        var checkout = Folder((ReleaseInfo.FileName, """{ "release": 0, "version": "v0" }"""));
        var official = Folder((ReleaseInfo.FileName, """{ "release": 3, "version": "v1.3.0", "build": 1400 }"""));
        try
        {
            var none = ReleaseInfo.Read(checkout);
            // Release 0 must read as ReleaseInfo.None and be unofficial.
            if (none != ReleaseInfo.None || none.Official) return Say($"    release 0 read as {none}");
            var idle = new GameUpdate(none);
            idle.SetOffer(offer);
            // An unofficial copy must stay Idle with no offer after SetOffer.
            if (idle.Phase != UpdatePhase.Idle || idle.Offer != null) return Say($"    a checkout took the offer ({idle.Phase})");
            var three = ReleaseInfo.Read(official);
            if (three.Release != 3 || three.Label != ReleaseInfo.PlainLabel("v1.3.0")) return Say($"    release.json read as {three}");
            var update = new GameUpdate(three);
            update.SetOffer(offer);
            // The update must be Offered, holding the offer that was passed to SetOffer.
            if (update.Phase != UpdatePhase.Offered || update.Offer != offer) return Say($"    release 3 is {update.Phase} with {update.Offer}");
            return true;
        }
        finally
        {
            // The cleanup runs on every return path and on a throw.
            Directory.Delete(checkout, true);
            Directory.Delete(official, true);
        }
    }

    private const string Channel = """{ "stamp": 440000, "version": "TEST 3223", "build": 3223, "commit": "ab12", "date": "2026-11-01", "manifest": "https://play.example/test/manifest.json" }""";

    private static bool ChannelRules()
    {
        // A null result means nothing enrolled.
        var channel = TestChannel.Parse(Channel);
        if (channel is null) return Say("    a whole channel file enrolled nothing");
        // The stamp 440000 becomes the identity's release, and the version becomes its label.
        if (channel.Identity.Release != 440000 || channel.Identity.Label != "TEST 3223" || channel.Manifest != "https://play.example/test/manifest.json")
            return Say($"    read as {channel}");
        // Each case is the whole channel with one part broken by Replace, or a file that is not an
        // object or does not read as JSON.
        foreach (var (json, why) in new[]
        {
            (Channel.Replace("440000", "0"), "a stamp of 0"),
            (Channel.Replace("https://", "http://"), "a plain-http manifest"),
            ("""{ "stamp": 440000 }""", "no manifest"),
            ("[440000]", "a list"),
            ("{ stamp", "a file that does not read"),
        })
        {
            if (TestChannel.Parse(json) is { } wrong) return Say($"    {why} enrolled {wrong}");
        }
        return true;
    }

    private static bool ChannelWins()
    {
        var release = (ReleaseInfo.FileName, """{ "release": 3, "version": "v1.3.0" }""");
        var both = Folder(release, (TestChannel.FileName, Channel));
        var alone = Folder(release);
        var neither = Folder();
        try
        {
            // With both files present, the channel's stamp of 440000 wins over release.json's 3.
            if (UpdateIdentity.Of(both).Release != 440000) return Say($"    with both it measures against {UpdateIdentity.Of(both)}");
            if (UpdateIdentity.Of(alone).Release != 3) return Say($"    with release.json alone it measures against {UpdateIdentity.Of(alone)}");
            // With neither file present, the identity is ReleaseInfo.None.
            if (UpdateIdentity.Of(neither) != ReleaseInfo.None) return Say($"    with neither it measures against {UpdateIdentity.Of(neither)}");
            return true;
        }
        finally
        {
            Directory.Delete(both, true);
            Directory.Delete(alone, true);
            Directory.Delete(neither, true);
        }
    }

    private static bool TestNotice()
    {
        var channel = TestChannel.Parse(Channel)!;
        var update = new GameUpdate(channel.Identity, channel);
        // A test build counts as official, and its release is the channel's stamp.
        if (!update.TestBuild || !update.Official || update.Release != 440000)
            return Say($"    test build {update.TestBuild}, official {update.Official}, release {update.Release}");
        // Even in the Idle phase, a test build's banner reads NEW TEST BUILD.
        var banner = UpdateBanner.HeadlineFor(UpdatePhase.Idle, update);
        if (banner != "NEW TEST BUILD") return Say($"    the banner reads '{banner}'");
        // The offered release 440100 lies above the stamp of 440000.
        var offer = UpdateCheck.Parse(Manifest(440100, "https://play.example/t.zip", Sha), false);
        var headline = UpdateBanner.Headline(offer, update.CurrentLabel, update.TestBuild);
        // The headline pairs the offer's plain label with the test label the player has.
        if (headline != $"{ReleaseInfo.PlainLabel("v1.4.2")} IS READY - YOU HAVE TEST 3223") return Say($"    the headline reads '{headline}'");
        // A ReleaseInfo with no channel gets the ordinary banner.
        var plain = UpdateBanner.HeadlineFor(UpdatePhase.Idle, new GameUpdate(new ReleaseInfo(3, "v1.3.0", 1400, "", "")));
        if (plain != "UPDATE AVAILABLE") return Say($"    a copy without a channel reads '{plain}'");
        return true;
    }
}
