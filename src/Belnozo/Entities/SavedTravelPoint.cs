using System.Text.Json.Serialization;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Entities;

/// <summary>A fast-travel stop as it sits in a save file. X/Z is the spot; Name is what the board
/// says. Saves written before Kind and Homestead existed lack those fields and read back as village
/// stops.</summary>
public sealed class SavedTravelPoint
{
    /// <summary>
    /// Shown on the travel board. Homestead stops get the station name plus
    /// HomesteadStation.YourLand.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// X and Z together key the stop: two stops on the same spot replace each other when known
    /// stops are restored.
    /// </summary>
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>What kind of stop this is. Left out of the file when it is the default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public TravelStopKind Kind { get; set; }

    /// <summary>Which homestead this stop is part of: its <see cref="HomesteadStation.Id"/>. Left out
    /// for stops that belong to no homestead.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Homestead { get; set; }
}
