using System.Text.Json.Serialization;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// A job from a village's board (or offered by one of its people), as it sits on the board, in
/// the player's ledger and in a save file: what the need is, where it was posted, what it asks
/// for and where, how far it has gone and what it pays.
/// </summary>
public sealed class SavedTownJob
{
    /// <summary>The town need's id.</summary>
    public string Need { get; set; } = "";
    public TownNeedKind Kind { get; set; }
    public string Title { get; set; } = "";

    /// <summary>The village whose board posted it.</summary>
    public string Village { get; set; } = "";
    public int VillageX { get; set; }
    public int VillageZ { get; set; }

    /// <summary>What it is about: a creature or a material, by its enum name.</summary>
    public string Target { get; set; } = "";
    public string TargetName { get; set; } = "";

    /// <summary>The camp to clear or the village to carry the post to, for those kinds.</summary>
    public string PlaceName { get; set; } = "";
    public int PlaceX { get; set; }
    public int PlaceZ { get; set; }

    public int Amount { get; set; } = 1;
    public int Progress { get; set; }

    public int RewardCoins { get; set; }
    public int RewardReputation { get; set; }

    /// <summary>The person who offered it, or empty for the board's own notice.</summary>
    public string OfferedBy { get; set; } = "";

    /// <summary>Done: as much given, culled, cleared or carried as it asks.</summary>
    [JsonIgnore]
    public bool Complete => Progress >= Amount;

    /// <summary>The same job: the same need at the same village, for the same place and from the same hand.</summary>
    public bool Same(SavedTownJob other) =>
        other != null
        && VillageX == other.VillageX && VillageZ == other.VillageZ
        && string.Equals(Need, other.Need, StringComparison.OrdinalIgnoreCase)
        && PlaceX == other.PlaceX && PlaceZ == other.PlaceZ
        && string.Equals(OfferedBy ?? "", other.OfferedBy ?? "", StringComparison.Ordinal);

    public SavedTownJob Copy() => (SavedTownJob)MemberwiseClone();
}
