using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Belnozo.Core;

/// <summary>
/// Every speaking of an editor with the library server at <c>/api/library</c>: ask with the key
/// in the bearer, answer with one small JSON object and an HTTP status. The key is what the
/// server handed back at sign-in. A file comes down and is checked against the sha the server
/// names for it. A save goes up on one revision: what the folder looked like at the last hold
/// ('base') against what it looks like now, and what both sides changed comes back to the
/// editor as a clash.
/// </summary>
public sealed class OfficialClient : IDisposable
{
	/// <summary>
	/// Camel case goes out and any case is read back, so the server's JSON names match the records
	/// either way.
	/// </summary>
	public static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
	};

	private readonly HttpClient _http;

	/// <summary>The server the editor speaks with, no slash at the end.</summary>
	public string Url { get; }

	/// <summary>The key the server handed back at sign-in; it goes by itself on every ask.</summary>
	public string? Key { get; set; }

	/// <param name="handler">What carries the bytes - left out, the real wire; a test puts
	/// one in that answers from a folder instead.</param>
	public OfficialClient(string url, string? key, HttpMessageHandler? handler = null)
	{
		Url = url.TrimEnd('/');
		Key = key;
		// With a handler given, the client does not take ownership of it, so disposing this client
		// leaves the handler usable.
		_http = handler is null ? new HttpClient() : new HttpClient(handler, false);
		// The trailing slash matters: without it, relative paths would replace the last segment of
		// the server path.
		_http.BaseAddress = new Uri(Url + "/");
		_http.Timeout = TimeSpan.FromSeconds(60);
	}

	public void Dispose()
	{
		_http.Dispose();
	}

	/// <summary>One file of a save: the path as the server keeps it, what it held at the last
	/// hold ('Base') and what it holds now - 'Data' null deleting it.</summary>
	public sealed record SaveFile(string Path, string Base, byte[]? Data);

	/// <summary>One ask of the server: the path under the library, the key as bearer when there
	/// is one, and the body as JSON when there is one.</summary>
	private HttpRequestMessage Ask(HttpMethod method, string path, object? body = null)
	{
		// The relative path has no leading slash, so it resolves under BaseAddress, which ends in
		// a slash; a server at a sub-path keeps that sub-path.
		var ask = new HttpRequestMessage(method, "/api/library/".TrimStart('/') + path);
		if (Key is { Length: > 0 } key)
		{
			ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Key);
		}
		if (body is not null)
		{
			ask.Content = new StringContent(
				JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
		}
		return ask;
	}

	/// <summary>Sends one ask. A question the server refuses comes back as an answer; one it
	/// cannot be asked at all comes back as zero and what said so.</summary>
	private async Task<(OfficialAnswer answer, JsonElement body)> Call(
		HttpRequestMessage ask, CancellationToken cancel)
	{
		try
		{
			using var sent = ask;
			using var reply = await _http.SendAsync(ask, cancel).ConfigureAwait(false);
			var text = await reply.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
			var body = default(JsonElement);
			try
			{
				// Clone keeps the element alive after the parsed document is dropped; a body that
				// is not JSON leaves it as default, whose ValueKind is Undefined.
				body = JsonDocument.Parse(text).RootElement.Clone();
			}
			catch (JsonException)
			{
			}
			var code = (int)reply.StatusCode;
			// The server's own "error" text wins; a 200 with no error gives an empty message, and
			// any other status names its code.
			var message = body.ValueKind == JsonValueKind.Object
					&& body.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
				? error.GetString() ?? ""
				: code == 200 ? "" : $"THE LIBRARY ANSWERED {code}";
			return (new OfficialAnswer(code, message), body);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
		{
			return (new OfficialAnswer(0, "THE LIBRARY CANNOT BE REACHED"), default);
		}
	}

	/// <summary>Asks the library whether it answers, with the key as it stands.</summary>
	public async Task<OfficialAnswer> PingAsync(CancellationToken cancel = default)
	{
		var (answer, _) = await Call(Ask(HttpMethod.Get, "ping", null), cancel).ConfigureAwait(false);
		return answer;
	}

	/// <summary>Sign in as a person: name, password and machine go up, and the server answers
	/// with the key to keep. The key goes by itself from here on.</summary>
	public async Task<(OfficialAnswer answer, string key, string name, string id)> SignInAsync(
		string name, string password, string machine, CancellationToken cancel = default)
	{
		var (answer, body) = await Call(
			Ask(HttpMethod.Post, "sign-in", new { name, password, machine }), cancel).ConfigureAwait(false);
		if (!answer.Ok)
		{
			return (answer, "", "", "");
		}
		// A successful sign-in is trusted to carry key, name and id; a missing property throws
		// rather than returning an answer.
		var key = body.GetProperty("key").GetString() ?? "";
		// From here on every ask goes with the new key as its bearer.
		Key = key;
		return (answer, key, body.GetProperty("name").GetString() ?? name,
			body.GetProperty("id").GetString() ?? "");
	}

	/// <summary>Give the key back - the library stops answering it on this machine.</summary>
	public async Task<OfficialAnswer> SignOutAsync(CancellationToken cancel = default)
	{
		var (answer, _) = await Call(Ask(HttpMethod.Post, "sign-out", new { }), cancel)
			.ConfigureAwait(false);
		return answer;
	}

	/// <summary>What the folder looks like: the revision it stands at and what is in it, every
	/// file with its sha.</summary>
	public async Task<(OfficialAnswer answer, int rev, List<OfficialFile> files)> ManifestAsync(
		CancellationToken cancel = default)
	{
		var (answer, body) = await Call(Ask(HttpMethod.Get, "manifest", null), cancel)
			.ConfigureAwait(false);
		if (!answer.Ok)
		{
			return (answer, 0, new List<OfficialFile>());
		}
		// Rev is read after files, so a body missing either throws instead of answering.
		var files = JsonSerializer.Deserialize<List<OfficialFile>>(
			body.GetProperty("files"), Json) ?? new List<OfficialFile>();
		return (answer, body.GetProperty("rev").GetInt32(), files);
	}

	/// <summary>One file as the server holds it: the bytes, and 'Ok' false with 'Data' null when
	/// the library refuses the call. A server that names the sha it sends gets its bytes checked
	/// against it - a file that does not match comes back as nothing.</summary>
	public async Task<(OfficialAnswer answer, byte[]? data)> FileAsync(
		string path, string? sha = null, CancellationToken cancel = default)
	{
		var query = "file?path=" + Uri.EscapeDataString(path) + (sha is null ? "" : "&sha=" + sha);
		try
		{
			using var ask = Ask(HttpMethod.Get, query, null);
			using var reply = await _http.SendAsync(ask, cancel).ConfigureAwait(false);
			// A refusal is asked once more through Call, so its JSON error text is read the same
			// way as for every other call.
			if (reply.StatusCode != HttpStatusCode.OK)
			{
				var (answer, _) = await Call(Ask(HttpMethod.Get, query, null), cancel).ConfigureAwait(false);
				return (answer, null);
			}
			var data = await reply.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
			// The check only runs when the reply names a sha; a reply without the header is taken
			// as sent.
			var seal = reply.Headers.TryGetValues("X-BW-Sha256", out var seals)
				? seals.FirstOrDefault() ?? "" : "";
			if (seal.Length > 0 && OfficialRules.Sha(data) != seal)
			{
				return (new OfficialAnswer(0, "A FILE CAME DAMAGED - TRY AGAIN"), null);
			}
			return (new OfficialAnswer(200, ""), data);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
		{
			return (new OfficialAnswer(0, "THE LIBRARY CANNOT BE REACHED"), null);
		}
	}

	/// <summary>Send a save: files with data go up and files without come out of the library
	/// folder, each on its 'base'. 'note' goes with the save and 'force' asks the server to take
	/// the files over. The answer names the revision, what was saved, what was the same, the
	/// clashes and replaced files, and a path when the server gives one.</summary>
	public async Task<OfficialSaveResult> SaveAsync(
		IReadOnlyList<SaveFile> files, string note, bool force, CancellationToken cancel = default)
	{
		var body = new
		{
			note,
			force,
			files = files.Select(f => f.Data is null
				? (object)new { path = f.Path, @base = f.Base, deleted = true }
				: new { path = f.Path, @base = f.Base, data = Convert.ToBase64String(f.Data) }).ToList(),
		};
		var (answer, reply) = await Call(Ask(HttpMethod.Post, "save", body), cancel).ConfigureAwait(false);
		// Anything that is not a JSON object, including a wire failure, gives revision zero and
		// empty lists, with the answer still telling why.
		if (reply.ValueKind != JsonValueKind.Object)
		{
			return new OfficialSaveResult(answer, 0, new(), new(), new(), null);
		}
		// Each part is read only when present and of the right kind, so a partial reply still
		// gives what it has.
		var rev = reply.TryGetProperty("rev", out var r) && r.ValueKind == JsonValueKind.Number
			? r.GetInt32() : 0;
		var saved = reply.TryGetProperty("saved", out var s) && s.ValueKind == JsonValueKind.Array
			? s.EnumerateArray().Select(x => x.GetProperty("path").GetString() ?? "").ToList() : new List<string>();
		var same = reply.TryGetProperty("same", out var u) && u.ValueKind == JsonValueKind.Array
			? u.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
		// conflicts and replaced come back in the same shape and go into one list.
		var conflicts = new List<OfficialClash>();
		foreach (var which in new[] { "conflicts", "replaced" })
		{
			if (reply.TryGetProperty(which, out var clashes) && clashes.ValueKind == JsonValueKind.Array)
			{
				conflicts.AddRange(JsonSerializer.Deserialize<List<OfficialClash>>(clashes, Json) ?? new());
			}
		}
		var path = reply.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String
			? p.GetString() : null;
		return new OfficialSaveResult(answer, rev, saved, same, conflicts, path);
	}
}
