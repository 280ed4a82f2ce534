using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

/// <summary>
/// Defaults used when no settings are loaded; each property keeps its initializer value when the
/// JSON omits it.
/// </summary>
public sealed class FishingConfig
{
	public int MediumBaitLevel { get; set; } = 20;
	public int HighBaitLevel { get; set; } = 50;
	public float LegendaryWeightAtLevel0 { get; set; } = 0.05f;
	public float LegendaryCurve { get; set; } = 2f;
	public float BiteKeennessAtMax { get; set; } = 0.5f;
	/// <summary>
	/// Indexed alongside DoubleCatchChances, so both arrays should keep the same length.
	/// </summary>
	public int[] DoubleCatchLevels { get; set; } = { 10, 25, 40, 60, 80, 99 };
	public float[] DoubleCatchChances { get; set; } = { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 1f };
	public float ScareChanceAtMax { get; set; } = 0.6f;
	public float ScareCurve { get; set; } = 1f;
	public float ForgiveWindowSeconds { get; set; } = 1f;
}

public static class FishingTuning
{
	public const string FileName = "fishing.json";
	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter() },
		ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
	};
	public static FishingConfig Current { get; private set; } = new();
	private static readonly Dictionary<string, string> _firstText = new();
	/// <summary>
	/// Key is the full path of fishing.json under contentRoot, so relative and absolute roots
	/// naming one folder share an entry; unknown folders return null.
	/// </summary>
	public static string FirstLoadText(string contentRoot)
    {
        lock (_firstText)
            return _firstText.GetValueOrDefault(Path.GetFullPath(Path.Combine(contentRoot, FileName)));
    }
	/// <summary>
	/// Reads fishing.json from contentRoot into Current. A missing file is written with the
	/// defaults; a file lacking some dials reads them as defaults and is written back in full;
	/// a file that does not parse gives the defaults and is left as it is.
	/// </summary>
	public static void Load(string contentRoot)
	{
		string path = Path.Combine(contentRoot, FileName);
		try
		{
			if (!File.Exists(path))
			{
				Current = new FishingConfig();
				File.WriteAllText(path, JsonSerializer.Serialize(Current, Json));
				return;
			}
			string text = File.ReadAllText(path);
			lock (_firstText) _firstText.TryAdd(Path.GetFullPath(path), text);
			// A file holding the JSON literal null yields defaults.
			Current = JsonSerializer.Deserialize<FishingConfig>(text, Json) ?? new FishingConfig();
			// Rewritten in full so every dial appears in the file.
			try { File.WriteAllText(path, JsonSerializer.Serialize(Current, Json)); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Console.WriteLine($"{FileName} could not be written back ({e.Message}); the dials as read stand.");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine($"{FileName} failed to load, using defaults: {ex.Message}");
			Current = new FishingConfig();
		}
	}
	public static FishingConfig Swap(FishingConfig config)
	{
		// Returns the replaced settings so a caller can restore them later.
		FishingConfig old = Current; Current = config; return old;
	}
}
