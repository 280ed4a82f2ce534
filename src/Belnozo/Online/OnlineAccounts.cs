/*
 * Wraps the HTTP calls to an online account service: status and name checks, password register and
 * login, name-only identity registration, key or password binding, and ticket sign-in. Each
 * instance call sends its request against BaseUrl and hands the body text, often with the status
 * code, to a static Read method that can be driven without a network. Failures come back as result
 * values carrying a short uppercase message instead of exceptions. The constructor settles Host,
 * BaseUrl, UdpHost and UdpPort once, and every call shares one HttpClient configured there.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Belnozo.Core;

namespace Belnozo.Online;

/// <summary>
/// Describe joins three fields, so a name "kit" on server "Main" at "example.org" reads "kit on
/// Main (example.org)".
/// </summary>
public sealed record OnlineIdentity(
    string Name,
    string ServerId,
    string ServerName,
    string Host,
    int UdpPort,
    string Secret,
    DateTime CreatedUtc,
    bool Legacy = false)
{
    public string Describe => $"{Name} on {ServerName} ({Host})";
}

/// <summary>
/// Talks to the online account service over HTTP with a short timeout. Whatever goes wrong ends up
/// as one plain error string.
/// </summary>
public sealed class OnlineAccounts
{
    /// <summary>
    /// The sign-in, identity and account calls return this as their error when the request throws
    /// for any reason other than a requested cancellation.
    /// </summary>
    public const string Unreachable = "CANNOT REACH THE SERVER";

    /// <summary>
    /// A request that outlasts this throws a cancellation exception while the caller's token is not
    /// cancelled, so the when-filters let it through and it ends as Unreachable, or as Offline or
    /// NotAsked.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Read only when the constructor gets no host argument.
    /// </summary>
    public const string HostVariable = "BW_ONLINE_HOST";
    /// <summary>
    /// Read only when the constructor gets no UDP port argument.
    /// </summary>
    public const string UdpVariable = "BW_ONLINE_UDP";

    private readonly HttpClient _http;

    public string BaseUrl { get; }
    public string UdpHost { get; }
    public int UdpPort { get; }
    public string Host { get; }

    public OnlineAccounts(string? host = null, int? udpPort = null, HttpMessageHandler? handler = null)
    {
        // An explicit host wins over the environment; Clean then falls back to the official
        // directory host when both are blank.
        Host = Clean(host ?? Environment.GetEnvironmentVariable(HostVariable));
        BaseUrl = BaseUrlFor(Host);
        // Only the bare host is kept, so "[::1]:8095" gives "::1"; a port in the host string never
        // reaches UdpPort.
        UdpHost = SplitHost(Host).Host;
        // An explicit port is taken as given, unchecked. The environment value counts only if it
        // parses and lies in 1..65535, so "70000" or "abc" falls back to 24642.
        UdpPort = udpPort
            ?? (int.TryParse(Environment.GetEnvironmentVariable(UdpVariable), out int port) && port > 0 && port <= 65535
                ? port
                : 24642);
        // Passing false leaves a supplied handler with its owner, so disposing this client does
        // not dispose it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        _http.Timeout = Timeout;
        // Every request carries the running release number in its User-Agent.
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("Belnozo", ReleaseInfo.Current.Release.ToString()));
        // Sets no-cache on every request, so answers such as the status are asked for fresh rather
        // than from a cache.
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
    }

    /// <summary>
    /// Trims spaces and all trailing slashes, so "example.org//" becomes "example.org"; null, empty
    /// or whitespace gives the official host.
    /// </summary>
    private static string Clean(string? host) =>
        string.IsNullOrWhiteSpace(host) ? ServerDirectory.Official.Host : host.Trim().TrimEnd('/');

    /// <summary>
    /// Splits "127.0.0.1:8095", 127.0.0.1 and "name:port". A single colon has to be a port; more
    /// than one colon is IPv6 and has to be bracketed like [::1]:8095.
    /// </summary>
    public static (string Host, int? Port) SplitHost(string host)
    {
        host = Clean(host);
        // A pasted address is often a whole URL; the web part carries no information here.
        int scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
            host = host[(scheme + 3)..];
        int slash = host.IndexOf('/');
        if (slash >= 0)
            host = host[..slash];
        // A bracketed address keeps its colons: "[::1]:8095" gives ("::1", 8095) and "[::1]" gives
        // ("::1", null). A '[' with no ']' falls through to the colon rules below.
        if (host.StartsWith('['))
        {
            int close = host.IndexOf(']');
            if (close > 0)
            {
                string inside = host[1..close];
                string rest = host[(close + 1)..];
                // The port is not range-checked here; text after ']' that does not start with ':'
                // or is not a number gives a null port.
                return (inside, rest.StartsWith(':') && int.TryParse(rest[1..], out int port) ? port : null);
            }
        }

        int colon = host.LastIndexOf(':');
        // No colon, or more than one as in a bare "::1", returns the whole string with no port.
        if (colon < 0 || host.IndexOf(':') != colon)
            return (host, null);
        // "name:abc" gives ("name", null): a non-numeric port is dropped along with its colon.
        if (!int.TryParse(host[(colon + 1)..], out int parsed))
            return (host[..colon], null);
        return (host[..colon], parsed);
    }

    /// <summary>
    /// Only these three spellings count as local; any other loopback address is treated like a
    /// remote host.
    /// </summary>
    public static bool IsLocal(string name) =>
        name.Equals("127.0.0.1", StringComparison.Ordinal)
        || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || name == "::1";

    /// <summary>
    /// The local machine gets plain HTTP, on port 8095 unless another is given. Any other host
    /// gets HTTPS, with its port if one is given.
    /// </summary>
    public static string BaseUrlFor(string host)
    {
        (string name, int? port) = SplitHost(host);
        // An IPv6 name comes back from SplitHost unbracketed and must be bracketed again to sit in
        // a URL.
        string authority = name.Contains(':') ? "[" + name + "]" : name;
        if (IsLocal(name))
        {
            int door = port ?? 8095;
            return $"http://{authority}:{door}/api/online/";
        }
        return port is { } real
            ? $"https://{authority}:{real}/api/online/"
            : $"https://{authority}/api/online/";
    }

    /// <summary>
    /// Any failure, including cancellation, is reported as Offline, so the caller cannot tell them
    /// apart.
    /// </summary>
    public async Task<ServerStatus> StatusAsync(CancellationToken cancel = default)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(BaseUrl + "status", cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return ServerStatus.Offline;
            string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            // The running release and 42 are passed as this side's release and protocol for Decide
            // to compare.
            return ReadStatus(text, ReleaseInfo.Current.Release, 42);
        }
        catch (Exception)
        {
            return ServerStatus.Offline;
        }
    }

    /// <summary>
    /// Parses the status JSON and passes its fields to ServerStatus.Decide. A root that is not an
    /// object gives Offline, "up" counts only as the literal true, and each missing or non-integer
    /// number reads as 0.
    /// </summary>
    public static ServerStatus ReadStatus(string json, int myRelease, int myProtocol)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return ServerStatus.Offline;
            bool up = root.TryGetProperty("up", out JsonElement upElement)
                      && upElement.ValueKind == JsonValueKind.True;
            return ServerStatus.Decide(
                up,
                Int(root, "release"),
                Int(root, "protocol"),
                Int(root, "players"),
                Int(root, "max"),
                myRelease, myProtocol,
                Int(root, "identity") >= 1);
        }
        catch (JsonException)
        {
            return ServerStatus.Offline;
        }
    }

    /// <summary>
    /// Registration and login differ only in the endpoint that PostAsync posts to.
    /// </summary>
    public Task<AccountResult> RegisterAsync(string name, string password, CancellationToken cancel = default) =>
        PostAsync("register", name, password, cancel);

    public Task<AccountResult> LoginAsync(string name, string password, CancellationToken cancel = default) =>
        PostAsync("login", name, password, cancel);

    /// <summary>Asks for a ticket and hands back its status, the ticket and any error.</summary>
    public async Task<(int Status, string Ticket, string Error)> TicketAsync(string token, CancellationToken cancel = default)
    {
        // Passes on the status, ticket and error of SignInAsync and drops its end time and reason.
        TicketResult signed = await SignInAsync(token, cancel).ConfigureAwait(false);
        return (signed.Status, signed.Ticket, signed.Error);
    }

    /// <summary>One sign-in with the secret as bearer token.</summary>
    public async Task<TicketResult> SignInAsync(string secret, CancellationToken cancel = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "ticket");
            // The secret is added without header validation, so its characters are sent exactly as
            // given.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + secret);
            using HttpResponseMessage response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            // The body is read whatever the status, so a refusal can still carry the server's
            // message and ban details.
            string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            return ReadTicket(text, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // A cancelled sign-in gives status 0 and an empty error, which keeps it apart from the
            // Unreachable case.
            return new TicketResult(0, "", "");
        }
        catch (Exception)
        {
            return new TicketResult(0, "", Unreachable);
        }
    }

    /// <summary>
    /// Bad JSON leaves every field empty but keeps the HTTP status. The error goes through Voice
    /// and is cut to 110 characters, while the reason is only made plain and is not cut.
    /// </summary>
    public static TicketResult ReadTicket(string json, int status)
    {
        string ticket = "";
        string error = "";
        string reason = "";
        DateTimeOffset? until = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                ticket = Text(root, "ticket") ?? "";
                string? message = Text(root, "error");
                error = message is null ? "" : Voice(message);
                // The reason and the end time, kept apart from the message.
                string? signedReason = Text(root, "reason");
                reason = signedReason is null ? "" : Core.UpdateFiles.Plain(signedReason);
                string? end = Text(root, "until");
                // The end time is parsed in the invariant culture and read as UTC when it has no
                // offset; a time that will not parse leaves it null.
                if (end is not null && DateTimeOffset.TryParse(end,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
                    until = parsed;
            }
        }
        catch (JsonException) { }
        return new TicketResult(status, ticket, error, until, reason);
    }

    /// <summary>Registers a name with no password; the server hands back a secret.</summary>
    public async Task<IdentityResult> RegisterIdentityAsync(string name, CancellationToken cancel = default)
    {
        try
        {
            // The body is just {"name": ...}, with no password field.
            string body = JsonSerializer.Serialize(new { name });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response =
                await _http.PostAsync(BaseUrl + "register", content, cancel).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            return ReadIdentity(text, (int)response.StatusCode, name);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return IdentityResult.Fail("");
        }
        catch (Exception)
        {
            return IdentityResult.Fail(Unreachable);
        }
    }

    /// <summary>Asks the server who the key in hand belongs to.</summary>
    public async Task<IdentityResult> BindAsync(string token, CancellationToken cancel = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "bind");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using HttpResponseMessage response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            // No typed name is known here, so a success whose answer has no name gives an empty
            // name.
            return ReadIdentity(text, (int)response.StatusCode, "");
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return IdentityResult.Fail("");
        }
        catch (Exception)
        {
            return IdentityResult.Fail(Unreachable);
        }
    }

    // Binding with a name and password instead of a key.
    public async Task<IdentityResult> BindWithPasswordAsync(string name, string password,
        CancellationToken cancel = default)
    {
        try
        {
            // Same endpoint as BindAsync, but credentials go in the JSON body instead of an
            // Authorization header.
            string body = JsonSerializer.Serialize(new { name, password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response =
                await _http.PostAsync(BaseUrl + "bind", content, cancel).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            return ReadIdentity(text, (int)response.StatusCode, name);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return IdentityResult.Fail("");
        }
        catch (Exception)
        {
            return IdentityResult.Fail(Unreachable);
        }
    }

    /// <summary>
    /// Success needs a 2xx status and a non-empty secret; a missing or blank name falls back to
    /// typedName. Otherwise the server's error text wins and carries the ban end and reason.
    /// Failing that, a fixed message chosen by status is used, and ban end and reason are not
    /// passed on.
    /// </summary>
    public static IdentityResult ReadIdentity(string json, int status, string typedName)
    {
        string? secret = null, name = null, error = null, reason = null, until = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                secret = Text(root, "secret");
                name = Text(root, "name");
                error = Text(root, "error");
                reason = Text(root, "reason");
                until = Text(root, "until");
            }
        }
        catch (JsonException) { }
        // A 201 with a secret succeeds; a 200 without one ends at "THE SERVER ANSWERED WITH NO
        // KEY".
        if (status is >= 200 and < 300 && !string.IsNullOrEmpty(secret))
            return new IdentityResult(true, secret, string.IsNullOrWhiteSpace(name) ? typedName : name!, "", status, null, "");
        DateTimeOffset? banned = until is not null
                                 && DateTimeOffset.TryParse(until, System.Globalization.CultureInfo.InvariantCulture,
                                     System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
            ? parsed
            : null;
        string why = reason is null ? "" : Core.UpdateFiles.Plain(reason);
        if (!string.IsNullOrWhiteSpace(error))
            return new IdentityResult(false, "", "", Voice(error), status, banned, why);
        // Statuses outside the listed ones, such as 302 or 418, read as "THE SERVER SAID 418".
        // Here 401 and 403 speak of an unknown key, unlike the wrong-password wording in
        // ReadAccount.
        string message = status switch
        {
            400 => "THE SERVER REFUSED THAT",
            401 or 403 => "THE SERVER DOES NOT KNOW THAT",
            409 => "THAT NAME IS TAKEN",
            429 => "TOO MANY TRIES - WAIT A MINUTE",
            >= 500 => "THE SERVER HAD A PROBLEM",
            >= 200 and < 300 => "THE SERVER ANSWERED WITH NO KEY",
            _ => $"THE SERVER SAID {status}",
        };
        return IdentityResult.Fail(message, status);
    }

    /// <summary>
    /// The name is escaped for the query, so "a b&amp;c" is sent as "a%20b%26c"; any failed status
    /// or exception gives NotAsked.
    /// </summary>
    public async Task<NameAnswer> NameCheckAsync(string name, CancellationToken cancel = default)
    {
        try
        {
            using HttpResponseMessage response =
                await _http.GetAsync(BaseUrl + "name?name=" + Uri.EscapeDataString(name), cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return NameAnswer.NotAsked;
            return ReadNameAnswer(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
        }
        catch (Exception)
        {
            return NameAnswer.NotAsked;
        }
    }

    /// <summary>
    /// Only a JSON boolean counts: "available": "true" as a string gives NotAsked, like a missing
    /// field or bad JSON. A string reason goes through Voice; anything else gives an empty reason.
    /// </summary>
    public static NameAnswer ReadNameAnswer(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("available", out JsonElement element)
                || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return NameAnswer.NotAsked;
            return new NameAnswer(true, element.ValueKind == JsonValueKind.True, Text(root, "reason") is { } why ? Voice(why) : "");
        }
        catch (JsonException)
        {
            return NameAnswer.NotAsked;
        }
    }

    /// <summary>
    /// Shared by register and login; the body is {"name": ..., "password": ...}.
    /// </summary>
    private async Task<AccountResult> PostAsync(string call, string name, string password, CancellationToken cancel)
    {
        try
        {
            string body = JsonSerializer.Serialize(new { name, password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response =
                await _http.PostAsync(BaseUrl + call, content, cancel).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            return ReadAccount(text, (int)response.StatusCode, name);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return AccountResult.Fail("");
        }
        catch (Exception)
        {
            return AccountResult.Fail(Unreachable);
        }
    }

    /// <summary>
    /// Follows the same order as ReadIdentity, but looks for a token and keeps neither the status
    /// nor any ban details.
    /// </summary>
    public static AccountResult ReadAccount(string json, int status, string typedName)
    {
        string? token = null, name = null, error = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                token = Text(root, "token");
                name = Text(root, "name");
                error = Text(root, "error");
            }
        }
        catch (JsonException) { }

        // A 2xx with a token succeeds; the name falls back to typedName when the server gives
        // none.
        if (status is >= 200 and < 300 && !string.IsNullOrEmpty(token))
            return new AccountResult(true, token, string.IsNullOrWhiteSpace(name) ? typedName : name!, "");
        if (!string.IsNullOrWhiteSpace(error))
            return AccountResult.Fail(Voice(error));
        string message = status switch
        {
            400 => "THE SERVER REFUSED THAT",
            401 or 403 => "WRONG NAME OR PASSWORD",
            409 => "THAT NAME IS TAKEN",
            429 => "TOO MANY TRIES - WAIT A MINUTE",
            >= 500 => "THE SERVER HAD A PROBLEM",
            >= 200 and < 300 => "THE SERVER ANSWERED WITH NO TOKEN",
            _ => $"THE SERVER SAID {status}",
        };
        return AccountResult.Fail(message);
    }

    /// <summary>
    /// The server's own message, made plain and cut to at most 110 characters.
    /// </summary>
    public static string Voice(string text)
    {
        // Text that comes out empty after Plain becomes the generic refusal. Longer text is cut to
        // 110 characters and trailing whitespace is trimmed, so a cut that ends on a space leaves
        // 109.
        string plain = UpdateFiles.Plain(text);
        if (plain.Length == 0)
            return "THE SERVER REFUSED THAT";
        return plain.Length <= 110 ? plain : plain[..110].TrimEnd();
    }

    /// <summary>
    /// A missing field, a non-number, a fraction such as 3.5 or a value beyond Int32 all read as 0.
    /// </summary>
    private static int Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element)
        && element.ValueKind == JsonValueKind.Number
        && element.TryGetInt32(out int value)
            ? value
            : 0;

    /// <summary>
    /// Only JSON strings are returned: a number such as 5, or null, gives null rather than text.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
