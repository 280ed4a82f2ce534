namespace Belnozo.Core;

/// <summary>
/// One release's note as update-notes.json gives it: what changed, in points and headed
/// sections, and the gift, if any, that comes with reading it.
/// </summary>
public sealed class UpdateNote
{
    /// <summary>A headed group of points.</summary>
    public sealed class Section
    {
        public string Heading { get; init; } = "";
        public List<string> Points { get; init; } = new();
    }

    public string Version { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Date { get; init; } = "";
    public List<string> Points { get; init; } = new();
    public List<Section> Sections { get; init; } = new();

    /// <summary>What reading the note hands over, or null.</summary>
    public QuestReward? Gift { get; init; }

    /// <summary>A line about the gift, shown under it.</summary>
    public string GiftNote { get; init; } = "";

    /// <summary>Whether the note hands anything over.</summary>
    public bool Gives => Gift is { } gift && (gift.Coins > 0 || gift.Experience > 0 || gift.Items.Count > 0);
}
