using System.Text;

namespace Belnozo.Items;

/// <summary>
/// One placed storage chest: its id, the grid it holds, and the label and icon the owner gave it.
/// The label keeps capitals, digits and a little punctuation, cut to the dials' length; the icon
/// must be one of the dials' icons, and anything else clears it.
/// </summary>
public sealed class Chest
{
    // What a label may keep besides letters, digits and spaces.
    private const string Punctuation = "&-'.,/#()";

    public Chest(string id, int capacity)
    {
        Id = id;
        Grid = new StorageGrid(capacity);
    }

    public string Id { get; }

    public StorageGrid Grid { get; }

    public string Label { get; private set; } = "";

    public string Icon { get; private set; } = "";

    /// <summary>Cleans and takes a label, returning what was kept.</summary>
    public string SetLabel(string? text)
    {
        Label = CleanLabel(text);
        return Label;
    }

    /// <summary>Takes an icon from the dials' list; anything else, the empty string included,
    /// clears the icon and answers false.</summary>
    public bool SetIcon(string? icon)
    {
        bool known = !string.IsNullOrEmpty(icon) && StorageDials.Current.ChestIcons.Contains(icon, StringComparer.OrdinalIgnoreCase);
        Icon = known ? icon!.ToLowerInvariant() : "";
        return known;
    }

    /// <summary>A label and icon as saved, taken as they stand.</summary>
    internal void Restore(string label, string icon)
    {
        Label = label ?? "";
        Icon = icon ?? "";
    }

    /// <summary>Upper-cased, tags dropped, only letters, digits, spaces and a little punctuation
    /// kept, runs of spaces closed up, and cut to the dials' length.</summary>
    private static string CleanLabel(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var kept = new StringBuilder();
        bool inTag = false;
        foreach (char c in text)
        {
            if (c == '<') { inTag = true; continue; }
            if (inTag) { if (c == '>') inTag = false; continue; }
            char up = char.ToUpperInvariant(c);
            if (up is >= 'A' and <= 'Z' || up is >= '0' and <= '9' || Punctuation.Contains(up))
                kept.Append(up);
            else if (char.IsWhiteSpace(up) && kept.Length > 0 && kept[^1] != ' ')
                kept.Append(' ');
        }
        string label = kept.ToString().Trim();
        int most = Math.Max(0, StorageDials.Current.LabelLength);
        return label.Length > most ? label[..most].TrimEnd() : label;
    }
}
