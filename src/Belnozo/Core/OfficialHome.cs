using System.Text;
using System.Text.Json;

namespace Belnozo.Core;

/// <summary>One pass on this machine, as the key file keeps it: the library it was given at
/// ('Url', the server, no slash at the end), the key that stands in as the person, the name it
/// was given under, the machine it was asked for, and the id. The key file never holds two
/// with the same 'Url'.</summary>
public sealed record OfficialSignIn(string Url, string Key, string Name, string Machine, string Id);

/// <summary>The library's place on this machine: the keys it keeps, and the library folders
/// beside them. 'BW_LIBRARY_HOME' is where the folder goes (defaults to a library folder under
/// the local application data). 'BW_LIBRARY_URL' is the server to ask; it has a default.</summary>
public static class OfficialHome
{
	/// <summary>
	/// Indented so the key file stays readable by hand; any case is read back.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>The library folder: 'BW_LIBRARY_HOME' when set, otherwise under the local
	/// application data.</summary>
	public static string Folder => Environment.GetEnvironmentVariable("BW_LIBRARY_HOME") is { Length: > 0 } home
		? home
		: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Belnozo", "library");

	/// <summary>The library server: 'BW_LIBRARY_URL' when set, otherwise the default one; no
	/// slash at the end.</summary>
	public static string Url => (Environment.GetEnvironmentVariable("BW_LIBRARY_URL") is { Length: > 0 } at
		? at : "https://library.example").TrimEnd('/');

	/// <summary>The machine a sign-in names.</summary>
	public static string Machine => Environment.MachineName;

	private static string KeyFile => Path.Combine(Folder, "key.json");

	/// <summary>The pass on this machine for the library at 'url'. 'BW_LIBRARY_KEY' is asked
	/// first; otherwise the key file's pass for that library. Null when there is none.
	/// </summary>
	public static OfficialSignIn? SignedIn(string url)
	{
		if (Environment.GetEnvironmentVariable("BW_LIBRARY_KEY") is { Length: > 0 } asked)
		{
			// The key from the environment stands for whatever url is asked and is never written
			// to the key file; name and id stay empty.
			return new OfficialSignIn(url, asked.Trim(), "", Machine, "");
		}
		// Urls are compared ignoring case, the same way Keep and Forget drop older passes.
		return All().FirstOrDefault(s => s.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The key file's passes, in the order the file has them; empty when the file is
	/// missing or cannot be read.</summary>
	private static List<OfficialSignIn> All()
	{
		try
		{
			return File.Exists(KeyFile)
				? JsonSerializer.Deserialize<List<OfficialSignIn>>(File.ReadAllText(KeyFile), Json) ?? new()
				: new List<OfficialSignIn>();
		}
		catch (Exception ex) when (ex is JsonException or IOException)
		{
			return new();
		}
	}

	/// <summary>Keep a pass for this library in place of any earlier one for it, saved to
	/// <c>key.json</c>.</summary>
	public static void Keep(OfficialSignIn signIn)
	{
		// Dropping any pass for the same url before adding keeps at most one per library.
		var all = All().Where(s => !s.Url.Equals(signIn.Url, StringComparison.OrdinalIgnoreCase)).ToList();
		all.Add(signIn);
		Write(all);
	}

	/// <summary>Give a library's pass up on this machine.</summary>
	public static void Forget(string url)
	{
		Write(All().Where(s => !s.Url.Equals(url, StringComparison.OrdinalIgnoreCase)).ToList());
	}

	private static void Write(List<OfficialSignIn> all)
	{
		Directory.CreateDirectory(Folder);
		// Written beside the file and then moved over it, so a write cut short never leaves a
		// half-written key.json.
		var tmp = KeyFile + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json));
		File.Move(tmp, KeyFile, true);
	}

	/// <summary>Where the copy of 'url' for a content root stands: under roots/, named by a
	/// digest of the full content root and the url, both case-folded.
	/// </summary>
	public static string RootFolder(string contentRoot, string url)
	{
		// The trailing slash is trimmed and both parts lowercased, so "C:\Root\" and "c:\root"
		// give the same folder; the first 12 characters of the sha name it.
		var key = Path.GetFullPath(contentRoot).TrimEnd('\\', '/').ToLowerInvariant() + "|" + url.ToLowerInvariant();
		return Path.Combine(Folder, "roots", OfficialRules.Sha(Encoding.UTF8.GetBytes(key))[..12]);
	}
}
