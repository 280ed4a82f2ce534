namespace Belnozo.Items;

/// <summary>One weapon effect on an item: the handler that runs it and its named numbers.</summary>
public sealed class EffectInstance
{
    public string Handler { get; set; } = "";

    public Dictionary<string, float> Params { get; } = new();
}
