using System.Text.Json;

namespace Belnozo.Core.Intro;

/// <summary>The Story World remembering where everything was set down - the landing spot, the farm, the town, the mills and the camp - so that it can be laid again the same way.</summary>
public sealed class StoryWorldRecord
{
    /// <summary>More than any honest record can ever be, and only so that a file swollen by something else cannot stand still while it is read.</summary>
    public const int MaxJson = 8192;

    /// <summary>
    /// The Web defaults read property names without regard to case and write them in camel case, so
    /// the names in the saved file differ from the C# names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    public LandingRecord? Landing { get; set; }
    public SavedStorySite? Farm { get; set; }
    public SavedStoryTown? Town { get; set; }
    /// <summary>The spots of the mills, at most four.</summary>
    public List<SavedStorySite> Mills { get; set; } = [];
    public SavedStorySite? Camp { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Null for anything that is not a record - leaving the world to be arrived in fresh - and never throwing.</summary>
    public static StoryWorldRecord? FromJson(string? json)
    {
        // Rejects an overlong string before it is parsed, so a swollen file is never read at all.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxJson) return null;
        try
        {
            var record = JsonSerializer.Deserialize<StoryWorldRecord>(json, Options);
            // A record with no landing spot, or with a null mill in its list, is treated as no
            // record at all, so Relay can rely on Landing not being null.
            return record is { Landing: { } l, Mills: { } mills } && l.IsSound() && mills.All(m => m != null) && record.Sound() ? record : null;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>True when every spot stands inside what the game would itself have laid - no more than four mills, and every name no longer than 64 characters: only a file spoiled outside the game could fail.</summary>
    private bool Sound()
    {
        // A town that is present needs both of its names, while an absent town passes; more than
        // four mills fails the whole record.
        if (!PoiOf(Farm) || !((Town is null) || (TextOk(Town.Name) && TextOk(Town.SmithName))) || Mills.Count > 4) return false;
        return Mills.All(PoiOf) && PoiOf(Camp);
    }

    internal static bool TextOk(string? text) => text is not null && text.Length <= 64; // a name - never more than a line of it

    /// <summary>Whether a remembered spot is absent or names something short enough to be the game's own.</summary>
    internal static bool PoiOf(SavedStorySite? site) => site is null || TextOk(site.Poi);

    /// <summary>Every spot remembered - the farm first, then the mills other than <c>story_mill</c>, the camp last.</summary>
    public List<SavedStorySite> Sites() => [.. Farm is { } f ? new[] { f } : [], .. Mills.Where(m => m.Poi != "story_mill"), .. Camp is { } c ? new[] { c } : []];
}
