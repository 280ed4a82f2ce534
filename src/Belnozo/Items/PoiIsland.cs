using System.Text.Json.Serialization;
using Belnozo.World.Farlands;

namespace Belnozo.Items;

/// <summary>How a point of interest's island is shaped.</summary>
public sealed record PoiIsland
{
    /// <summary>The most cells <see cref="Pad"/> may be.</summary>
    public const int MaxPad = 16;

    /// <summary>Written out only where it differs from <see cref="IslandStyle.None"/>, so an
    /// island blueprint saved by an older game publishes exactly as it did.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IslandStyle Style { get; set; }

    /// <summary>Written out only where it differs from <see cref="IslandBand.Any"/>, so an
    /// island blueprint saved by an older game publishes exactly as it did.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IslandBand Altitude { get; set; }

    /// <summary>Written out only where it differs from <see cref="IslandDepth.Any"/>, so an
    /// island blueprint saved by an older game publishes exactly as it did.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public IslandDepth Depth { get; set; }

    /// <summary>Cells of land around the arena, past its outer edge. At most <see cref="MaxPad"/>.
    /// Zero is written out as nothing at all.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Pad { get; set; }

    /// <summary>Which direction the land faces - written out only where it is not the
    /// default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PoiIslandFacing Facing { get; set; }

    /// <summary>How much debris stands at the surface. Written out only where it is not the
    /// default.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PoiIslandDebris Debris { get; set; }

    /// <summary>Whether the smaller islands out past the arena's land are drawn; null reads as
    /// true and is not written out.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Satellites { get; set; }

    /// <summary>Nothing here departs from the defaults a blueprint built before these fields
    /// existed already had.</summary>
    [JsonIgnore]
    public bool IsDefault =>
        Style == IslandStyle.None
        && Altitude == IslandBand.Any
        && Depth == IslandDepth.Any
        && Pad == 0
        && Facing == PoiIslandFacing.Default
        && Debris == PoiIslandDebris.Some
        && Satellites != false;
}
