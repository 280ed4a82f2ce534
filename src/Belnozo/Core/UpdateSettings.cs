using System.Text.Json;
using System.Text.Json.Nodes;

namespace Belnozo.Core;

/// <summary>
/// The settings files an update merges rather than overwrites: the shipped file brings its new
/// keys and values, and the keys the player sets from the settings page keep the player's values.
/// </summary>
internal static class UpdateSettings
{
    /// <summary>The keys the settings page writes into <c>graphics.json</c>.</summary>
    private static readonly string[] GraphicsKeys =
    [
        "viewChunks", "ambientOcclusion", "volumetricFogEnabled", "depthOfFieldEnabled", "hdWater",
        "upscaler", "waterRaytracedReflections", "sunMoonRaysEnabled", "fullscreen", "window",
        .. Enum.GetValues<FloraSetting>().Select(GraphicsTuning.KeyOf).Distinct(),
    ];

    /// <summary>The keys the settings page writes into <c>audio.json</c>.</summary>
    private static readonly string[] AudioKeys =
    [
        "musicVolume", "sfxVolume", "natureVolume", "babbleVolume", "gruntVolume", "voiceVolume",
    ];

    /// <summary>The player's keys in a content file of that name, or null when the file is not merged.</summary>
    public static IReadOnlyList<string>? KeysFor(string name) => name.ToLowerInvariant() switch
    {
        "graphics.json" => GraphicsKeys,
        "audio.json" => AudioKeys,
        _ => null,
    };

    /// <summary>
    /// The shipped text with the player's value put in for each of <paramref name="keys"/> the
    /// player's copy holds. No player copy, or one that is not a JSON object, leaves the shipped
    /// text as it is; so does a shipped file that is not one.
    /// </summary>
    public static string Merge(string shipped, string? player, IReadOnlyList<string> keys)
    {
        if (player is null) return shipped;
        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        JsonObject? game, theirs;
        try
        {
            game = JsonNode.Parse(shipped, documentOptions: options) as JsonObject;
            theirs = JsonNode.Parse(player, documentOptions: options) as JsonObject;
        }
        catch (JsonException)
        {
            return shipped;
        }
        if (game is null || theirs is null) return shipped;
        bool changed = false;
        foreach (var key in keys)
        {
            if (!theirs.TryGetPropertyValue(key, out var value)) continue;
            game[key] = value?.DeepClone();
            changed = true;
        }
        return changed ? game.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) : shipped;
    }
}
