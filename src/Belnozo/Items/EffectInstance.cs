using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>One weapon effect on an item: the handler that runs it and its named numbers.</summary>
public sealed class EffectInstance
{
    public string Handler { get; set; } = "";

    /// <summary>The effect's numbers by name. Read back from a file into the same dictionary.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, float> Params { get; } = new();

    /// <summary>A number the effect sets, or <paramref name="fallback"/> when it sets none.</summary>
    public float Get(string name, float fallback) => Params.TryGetValue(name, out float value) ? value : fallback;

    /// <summary>A copy with its own numbers, so editing one item's effect leaves the other's alone.</summary>
    public EffectInstance Clone()
    {
        var copy = new EffectInstance { Handler = Handler };
        foreach (var (name, value) in Params) copy.Params[name] = value;
        return copy;
    }
}
