using System.Net.Http.Headers;
using System.Text.Json;

namespace Belnozo.Core;

/// <summary>What a check found: a newer release offered, or nothing newer than the running one.</summary>
public abstract record UpdateCheckResult
{
    public sealed record Offered(UpdateManifest Manifest) : UpdateCheckResult;

    public sealed record UpToDate : UpdateCheckResult;
}

/// <summary>
/// Asks the update site's manifest whether a newer official release is out. Only an official
/// release asks (<see cref="GameUpdate.Start"/>); <c>BW_NO_UPDATE_CHECK=1</c> switches it off.
/// </summary>
public static class UpdateCheck
{
    /// <summary>The official manifest.</summary>
    public const string DefaultManifest = "https://play.example/updates/manifest.json";

    /// <summary>The environment variable that points the check at another manifest.</summary>
    public const string ManifestVariable = "BW_UPDATE_MANIFEST";

    /// <summary>How long the manifest may take to come.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Whether the check is switched off for this run.</summary>
    public static bool SwitchedOff => Environment.GetEnvironmentVariable("BW_NO_UPDATE_CHECK") == "1";

    /// <summary>
    /// The manifest to ask: the one <see cref="ManifestVariable"/> names, when it is an absolute
    /// http or https address, else the official one.
    /// </summary>
    public static string ManifestUrl(out bool overridden)
    {
        var asked = Environment.GetEnvironmentVariable(ManifestVariable)?.Trim();
        overridden = Uri.TryCreate(asked, UriKind.Absolute, out var address)
            && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp);
        return overridden ? asked! : DefaultManifest;
    }

    /// <summary>
    /// Reads the manifest at <paramref name="url"/> and compares its release with
    /// <paramref name="release"/>. A manifest that names no release, no download or no sha256 is
    /// refused; the download must be https unless the manifest was <paramref name="overridden"/>.
    /// </summary>
    public static async Task<UpdateCheckResult?> RunAsync(int release, int build, string url, bool overridden,
        HttpMessageHandler? handler, CancellationToken cancel)
    {
        using var http = handler == null ? new HttpClient() : new HttpClient(handler, false);
        http.Timeout = Timeout;
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Belnozo", build.ToString()));
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Release", release.ToString()));
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var reply = await http.GetAsync(url, cancel).ConfigureAwait(false);
        if (!reply.IsSuccessStatusCode)
            throw new UpdateException($"THE UPDATE SITE ANSWERED {(int)reply.StatusCode}.");
        var text = await reply.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        var offer = Parse(text, overridden);
        Console.WriteLine($"update: the site offers release {offer.Release}, this is release {release}");
        return offer.Release > release ? new UpdateCheckResult.Offered(offer) : new UpdateCheckResult.UpToDate();
    }

    /// <summary>The manifest's JSON as an offer; an unusable one throws a worded <see cref="UpdateException"/>.</summary>
    internal static UpdateManifest Parse(string json, bool overridden)
    {
        try
        {
            using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new UpdateException("THE UPDATE SITE SENT SOMETHING THAT IS NOT A MANIFEST.");
            var release = ReleaseInfo.Int(root, "release");
            var download = ReleaseInfo.Text(root, "url");
            var sha = ReleaseInfo.Text(root, "sha256").ToLowerInvariant();
            long size = root.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var n) ? n : 0;
            if (release <= 0) throw new UpdateException("THE UPDATE SITE'S MANIFEST NAMES NO RELEASE.");
            if (!Uri.TryCreate(download, UriKind.Absolute, out var address)
                || !(address.Scheme == Uri.UriSchemeHttps || overridden && address.Scheme == Uri.UriSchemeHttp))
                throw new UpdateException("THE UPDATE SITE'S MANIFEST NAMES NO SAFE DOWNLOAD.");
            if (!OfficialRules.IsSha(sha)) throw new UpdateException("THE UPDATE SITE'S MANIFEST HAS NO CHECKSUM FOR THE DOWNLOAD.");
            return new UpdateManifest(release, ReleaseInfo.PlainLabel(ReleaseInfo.Text(root, "version")),
                Math.Max(0, ReleaseInfo.Int(root, "build")), ReleaseInfo.Text(root, "commit"), download,
                Math.Max(0, size), sha, ReleaseInfo.Text(root, "date"));
        }
        catch (JsonException)
        {
            throw new UpdateException("THE UPDATE SITE SENT A MANIFEST THAT DOES NOT READ.");
        }
    }
}
