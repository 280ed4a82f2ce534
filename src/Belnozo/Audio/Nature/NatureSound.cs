using Belnozo.World;
namespace Belnozo.Audio.Nature;
/// <summary>One caller family that can sound in a biome: how often it calls <paramref name="When"/> it is active, its falloff from <paramref name="NearMetres"/> to <paramref name="FarMetres"/>, its bouts and gaps, and how rain hushes or boosts it.</summary>
public sealed record CallSpec(string Family, float PerMinute, Activity When, float NearMetres, float FarMetres, float Volume, int BoutMin = 1, int BoutMax = 1, float GapMin = 2f, float GapMax = 6f, float RainHush = 0.9f, float AloftMetres = 0f, float Answer = 0f, float PitchSpread = 0.04f, float RainBoost = 0f);

/// <summary>One biome's soundscape: its summary, its beds, its callers and the space they share.</summary>
public sealed record BiomeSoundscape(Biome Biome, string Summary, BedSpec[] Beds, CallSpec[] Calls, NatureSpace Space);

/// <summary>The shared sound of a space: the outdoor reverb (<paramref name="Room"/>, <paramref name="Damp"/>, <paramref name="Wet"/>), the echo (<paramref name="EchoSeconds"/>, <paramref name="EchoFeedback"/>, <paramref name="EchoMix"/>) and how the <paramref name="Air"/> carries sound over distance.</summary>
public readonly record struct NatureSpace(float Room, float Damp, float Wet, float EchoSeconds, float EchoFeedback, float EchoMix, float Air)
{
	/// <summary>Open country: little room, light wet, no echo.</summary>
	public static readonly NatureSpace Open = new NatureSpace(0.45f, 0.55f, 0.12f, 0f, 0f, 0f, 1f);

	/// <summary>Among trees: more room, mild damping, light wet, no echo.</summary>
	public static readonly NatureSpace Woodland = new NatureSpace(0.74f, 0.45f, 0.24f, 0f, 0f, 0f, 1f);

	/// <summary>Closed in: heavy damping, more wet, and air that dulls sound over distance.</summary>
	public static readonly NatureSpace Enclosed = new NatureSpace(0.62f, 0.78f, 0.32f, 0f, 0f, 0f, 0.8f);

	/// <summary>Cliffs answer: a large room, heavy wet, and an echo 0.38s away with feedback 0.3, mixed at a fifth.</summary>
	public static readonly NatureSpace Echoing = new NatureSpace(0.86f, 0.3f, 0.34f, 0.38f, 0.3f, 0.2f, 1f);

	/// <summary>The most room, little damping, no echo.</summary>
	public static readonly NatureSpace Glass = new NatureSpace(0.93f, 0.12f, 0.36f, 0f, 0f, 0f, 1f);

	/// <summary>Everything deadened: the most damping, and air that smothers sound with distance.</summary>
	public static readonly NatureSpace Fog = new NatureSpace(0.7f, 0.9f, 0.26f, 0f, 0f, 0f, 0.45f);

	/// <summary>Stone and air: a cliff echo at 0.52s with 0.28 feedback.</summary>
	public static readonly NatureSpace Peaks = new NatureSpace(0.6f, 0.5f, 0.16f, 0.52f, 0.28f, 0.24f, 1f);

	/// <summary>Ice: little damping and a quiet echo at 0.45s.</summary>
	public static readonly NatureSpace Ice = new NatureSpace(0.82f, 0.2f, 0.25f, 0.45f, 0.25f, 0.16f, 1f);

	/// <summary>Reed country: a small room, light wet, no echo.</summary>
	public static readonly NatureSpace Marsh = new NatureSpace(0.5f, 0.6f, 0.14f, 0f, 0f, 0f, 0.9f);

	/// <summary>Barely any room, almost no wet, nothing returning.</summary>
	public static readonly NatureSpace Dead = new NatureSpace(0.25f, 0.7f, 0.05f, 0f, 0f, 0f, 1f);

	/// <summary>Blends two spaces parameter by parameter.</summary>
	public static NatureSpace Lerp(in NatureSpace a, in NatureSpace b, float t) => new NatureSpace(float.Lerp(a.Room, b.Room, t), float.Lerp(a.Damp, b.Damp, t), float.Lerp(a.Wet, b.Wet, t), float.Lerp(a.EchoSeconds, b.EchoSeconds, t), float.Lerp(a.EchoFeedback, b.EchoFeedback, t), float.Lerp(a.EchoMix, b.EchoMix, t), float.Lerp(a.Air, b.Air, t));

	/// <summary>Scales every parameter by <paramref name="w"/>.</summary>
	public static NatureSpace Scale(in NatureSpace a, float w) => new NatureSpace(a.Room * w, a.Damp * w, a.Wet * w, a.EchoSeconds * w, a.EchoFeedback * w, a.EchoMix * w, a.Air * w);

	/// <summary>Adds two spaces together, parameter by parameter.</summary>
	public static NatureSpace Add(in NatureSpace a, in NatureSpace b) => new NatureSpace(a.Room + b.Room, a.Damp + b.Damp, a.Wet + b.Wet, a.EchoSeconds + b.EchoSeconds, a.EchoFeedback + b.EchoFeedback, a.EchoMix + b.EchoMix, a.Air + b.Air);
}
