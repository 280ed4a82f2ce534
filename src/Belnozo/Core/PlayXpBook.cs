/*
 * Keeps a world's play-XP rules in a JSON file beside the world. Load and Set both clamp the
 * rules, and Save writes only the values that differ from the shipped defaults.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belnozo.Core;

/// <summary>
/// The world's play-XP rules. Only overrides save, so a changed default reaches a
/// world that never set its own.
/// </summary>
public sealed class PlayXpBook
{
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true
	};

	private readonly string path;

	public const string FileName = "play-xp.json";

	public PlayXpBook(string path)
	{
		this.path = path;
		Rules = PlayXpRules.Default;
	}

	public static PlayXpBook In(string folder) => new(Path.Combine(folder, FileName));

	public PlayXpRules Rules { get; private set; }

	/// <summary>
	/// Whether the rules differ from the shipped defaults.
	/// </summary>
	public bool IsSet => !Rules.SameAs(PlayXpRules.Default);

	public void Load()
	{
		// The defaults are restored first, so a missing file or a failed parse leaves the shipped
		// rules in place, not the ones loaded before.
		Rules = PlayXpRules.Default;
		if (!File.Exists(path))
			return;
		try
		{
			var loaded = JsonSerializer.Deserialize<PlayXpRules>(File.ReadAllText(path), JsonOptions);
			if (loaded is not null)
				Rules = loaded.Clamped();
		}
		catch (Exception exception)
		{
			Console.WriteLine($"Play XP rules failed to load: {exception.Message}");
		}
	}

	public void Set(PlayXpRules rules) => Rules = rules.Clamped();

	public void Save()
	{
		var node = JsonSerializer.SerializeToNode(Rules, JsonOptions)!.AsObject();
		var shipped = JsonSerializer.SerializeToNode(PlayXpRules.Default, JsonOptions)!.AsObject();
		foreach (var (name, value) in shipped.ToList())
		{
			// A value equal to its shipped default is dropped. On load, the record's own
			// initializers fill it back in.
			if (JsonNode.DeepEquals(node[name], value))
				node.Remove(name);
		}
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, node.ToJsonString(JsonOptions));
	}
}
