/*
 * Builds the list of game servers a player can choose from: a fixed built-in entry, an optional
 * entry made from a host override, and entries read from a JSON listing fetched over HTTP.
 * FetchAsync downloads at most MaxBytes and hands the text to Parse, which checks and cleans each
 * entry and sorts them. Merge then lays that result over BuiltIn without changing any built-in
 * host or port. Failures in fetching or parsing end as null or an empty list, never as an
 * exception.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belnozo.Core;

namespace Belnozo.Online;

public sealed record ServerEntry(string Id, string Name, string Description,
							string Region, string Host, int UdpPort, int Order = 0);

public static class ServerDirectory
{
	public const string Url = "https://directory.example/servers.json";
	public const string UrlVariable = "BW_ONLINE_DIRECTORY";
	public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

	public const int MaxServers = 12;
	public const int MaxNameLength = 28;
	public const int MaxDescriptionLength = 160;
	public const int MaxRegionLength = 32;
	public const int MaxBytes = 64 * 1024;

	public static ServerEntry Official { get; } = new("official", "BELNOZO OFFICIAL ALPHA",
		"THE MAIN WORLD, RUN BY ITS MAKER. EVERYONE STARTS HERE.",
		"NORTH AMERICA", "game.host.example", 24642);

	public static IReadOnlyList<ServerEntry> BuiltIn { get; } = [Official];

	/// <summary>
	/// The host part from SplitHost only chooses the region text; the entry itself keeps the whole
	/// trimmed host string, any port suffix included, with trailing slashes removed.
	/// </summary>
	public static ServerEntry ForOverride(string host, int udpPort)
	{
		string shown = OnlineAccounts.SplitHost(host).Host;
		return new ServerEntry("custom", "TEST SERVER",
			"THE SERVER NAMED BY BW_ONLINE_HOST: A TRIAL COPY OF THE GAME TALKING TO ITS OWN SERVER.",
			OnlineAccounts.IsLocal(shown) ? "THIS COMPUTER" : "CUSTOM",
			host.Trim().TrimEnd('/'), udpPort);
	}

	/// <summary>
	/// Matches either a bracketed literal of hex digits, colons and dots, or a name of letters,
	/// digits, dots and hyphens that starts and ends on a letter or digit, optionally followed by a
	/// colon and one to five digits. For example, "game.host.example:24642" and "[::1]:9000" match,
	/// while "-bad.example" does not.
	/// </summary>
	private static readonly Regex HostShapeRegex = new(
		@"^(\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9]([A-Za-z0-9.-]*[A-Za-z0-9])?)(:[0-9]{1,5})?$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);
	private static readonly Regex IdShape = new(@"^[a-z0-9-]{1,24}$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Also rejects empty input, anything over 120 characters, and a double dot such as "a..b",
	/// which the pattern alone would let through.
	/// </summary>
	public static bool IsHost(string host)
		=> host.Length is > 0 and <= 120 && HostShapeRegex.IsMatch(host)
		&& !host.Contains("..", StringComparison.Ordinal);

	/// <summary>
	/// Read one listing. An entry that is off - a bad shape, a host that is not a host, an
	/// id already taken - is skipped, and a listing that is not JSON reads as empty; no error
	/// anywhere.
	/// </summary>
	public static List<ServerEntry> Parse(string json)
	{
		var entries = new List<ServerEntry>();
		try
		{
			// Comments and trailing commas are tolerated. Any other malformed text throws
			// JsonException here, before the loop starts, so it ends as an empty list.
			using var document = JsonDocument.Parse(json, new JsonDocumentOptions
			{
				CommentHandling = JsonCommentHandling.Skip,
				AllowTrailingCommas = true
			});
			JsonElement root = document.RootElement;
			// Either a bare array or an object whose "servers" property is an array is accepted;
			// anything else leaves array at default, whose kind is Undefined.
			JsonElement array = root.ValueKind == JsonValueKind.Array ? root
				: root.ValueKind == JsonValueKind.Object
					&& root.TryGetProperty("servers", out JsonElement wrapped)
					&& wrapped.ValueKind == JsonValueKind.Array ? wrapped : default;
			if (array.ValueKind != JsonValueKind.Array)
			{
				return entries;
			}
			int position = 0;
			foreach (JsonElement item in array.EnumerateArray())
			{
				if (entries.Count >= MaxServers)
				{
					break;
				}
				if (item.ValueKind != JsonValueKind.Object)
				{
					continue;
				}
				// The id is lower-cased before the checks, so "EU-1" after "eu-1" counts as a
				// duplicate and is skipped; the cap above counts only accepted entries.
				string id = Text(item, "id").Trim().ToLowerInvariant();
				string host = Text(item, "host").Trim().TrimEnd('/');
				if (!IdShape.IsMatch(id) || !IsHost(host) || entries.Any(e => e.Id == id))
				{
					continue;
				}
				// A missing, non-numeric or non-Int32 udpPort falls back to 24642, but an explicit
				// value outside 1 to 65535 drops the entry.
				int port = item.TryGetProperty("udpPort", out JsonElement numeric)
					&& numeric.ValueKind == JsonValueKind.Number
					&& numeric.TryGetInt32(out int port_) ? port_ : 24642;
				if (port is < 1 or > 65535)
				{
					continue;
				}
				// position counts only entries that passed every check above. So the first
				// accepted entry without an order gets 100 and the next gets 101, which places
				// them after small explicit orders while keeping their listing order.
				int order = item.TryGetProperty("order", out JsonElement ranked)
					&& ranked.ValueKind == JsonValueKind.Number
					&& ranked.TryGetInt32(out int ranked_) ? ranked_ : 100 + position;
				position++;
				string name = Fit(UpdateFiles.Plain(Text(item, "name")), MaxNameLength);
				entries.Add(new ServerEntry(
					id, name.Length > 0 ? name : id.ToUpperInvariant(),
					Fit(UpdateFiles.Plain(Text(item, "description")), MaxDescriptionLength),
					Fit(UpdateFiles.Plain(Text(item, "region")), MaxRegionLength),
					host, port, order));
			}
		}
		catch (JsonException)
		{
		}
		return entries.OrderBy(e => e.Order).ToList();
	}

	private static string Text(JsonElement item, string name)
		=> item.TryGetProperty(name, out JsonElement value)
			&& value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

	/// <summary>
	/// Cuts to most characters and then trims trailing whitespace, so the result can be shorter
	/// than most.
	/// </summary>
	private static string Fit(string text, int most)
		=> text.Length > most ? text[..most].TrimEnd() : text;

	/// <summary>
	/// The fetched list merged over the built-in one: a built-in server sent again keeps its
	/// host and port and takes the listing's notes and order; any other server is added. The
	/// built-in servers always stay.
	/// </summary>
	public static List<ServerEntry> Merge(IReadOnlyList<ServerEntry> builtIn,
		IReadOnlyList<ServerEntry> fetched)
	{
		var merged = new List<ServerEntry>(builtIn);
		foreach (ServerEntry entry in fetched ?? Array.Empty<ServerEntry>())
		{
			int at = merged.FindIndex(e => e.Id == entry.Id);
			if (at >= 0)
			{
				ServerEntry was = merged[at];
				// Id, Host and UdpPort stay from the built-in entry, and empty fetched text keeps
				// the built-in text. Order, however, is always taken from the listing.
				merged[at] = was with
				{
					Name = entry.Name.Length > 0 ? entry.Name : was.Name,
					Description = entry.Description.Length > 0 ? entry.Description : was.Description,
					Region = entry.Region.Length > 0 ? entry.Region : was.Region,
					Order = entry.Order
				};
			}
			else
			{
				merged.Add(entry);
			}
		}
		// Sorts by Order and breaks ties by position in merged, so a built-in entry comes before
		// an added one of equal rank.
		return merged.Select((e, i) => (e, i)).OrderBy(x => x.e.Order).ThenBy(x => x.i)
			.Select(x => x.e).ToList();
	}

	/// <summary>
	/// Returns null for a thrown exception, a non-success status, a body over MaxBytes, or a
	/// listing with no usable entries; a non-null result always holds at least one entry.
	/// </summary>
	public static async Task<List<ServerEntry>?> FetchAsync(HttpMessageHandler? handler = null,
		string? url = null, CancellationToken cancel = default)
	{
		try
		{
			using HttpClient http = handler is null ? new HttpClient()
				: new HttpClient(handler, false);
			// The client is built with disposeHandler false, so a supplied handler is not disposed
			// along with it. The timeout bounds each request to four seconds.
			http.Timeout = Timeout;
			http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
			// The URL is taken from the url argument first, then from a non-empty
			// BW_ONLINE_DIRECTORY, and otherwise from Url.
			url ??= Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } fromEnvironment
				? fromEnvironment : Url;
			using HttpResponseMessage response = await http
				.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel)
				.ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				return null;
			}
			// A declared length over the cap is refused before anything is read; when no length is
			// declared, the read loop below enforces the cap.
			if (response.Content.Headers.ContentLength is { } length && length > MaxBytes)
			{
				return null;
			}
			await using Stream stream = await response.Content.ReadAsStreamAsync(cancel)
				.ConfigureAwait(false);
			// Read at most one byte past the bound: a listing that keeps coming is a
			// mistake, and is not read to the end.
			byte[] buffer = new byte[MaxBytes + 1];
			int total = 0;
			// Stops when the MaxBytes + 1 buffer is full or the stream ends, so a 70,000-byte body
			// stops at 65,537 bytes and is refused below.
			for (int read; total < buffer.Length && (read = await stream
				.ReadAsync(buffer.AsMemory(total), cancel).ConfigureAwait(false)) > 0;)
			{
				total += read;
			}
			if (total > MaxBytes)
			{
				return null;
			}
			List<ServerEntry> list = Parse(Encoding.UTF8.GetString(buffer, 0, total));
			return list.Count > 0 ? list : null;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
