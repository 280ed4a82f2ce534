using System.Collections.Generic;
using System.Text.Json.Serialization;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// A building design as <see cref="BuildingDatabase"/> keeps it on disk: the shell model's plan,
/// walls, roof and fittings (<see cref="BuildingDesign"/>), or a free-form build
/// (<see cref="FreeBuilding"/>, <see cref="Format"/> <see cref="FreeFormFormat"/>).
/// </summary>
public sealed class BuildingBlueprint
{
    /// <summary>The format of a free-form build.</summary>
    public const int FreeFormFormat = 2;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>How the design is kept: 0 is the shell model, <see cref="FreeFormFormat"/> a
    /// free-form build.</summary>
    public int Format { get; set; }

    /// <summary>The structure this design is built into, by name; null for none.</summary>
    public string? Source { get; set; }

    public int Price { get; set; }

    public int WallHeight { get; set; } = BuildingDesign.WallHeight;
    public int UpperWallHeight { get; set; } = BuildingDesign.WallHeight;

    public List<BuildingFootCell> Foundation { get; set; } = new();
    public List<BuildingFootCell> UpperFloor { get; set; } = new();
    public List<BuildingFootCell> SlabHoles { get; set; } = new();
    public List<BuildingWallCell> Walls { get; set; } = new();

    /// <summary>Blocks painted inside the walls.</summary>
    public List<BuildingExtraCell> Interior { get; set; } = new();

    /// <summary>Blocks painted outside the walls.</summary>
    public List<BuildingExtraCell> Extras { get; set; } = new();

    /// <summary>None unless the shell model gives one: a free-form build has no shell roof.</summary>
    public BuildingRoofStyle Roof { get; set; } = BuildingRoofStyle.None;
    public BuildingRidge? Ridge { get; set; }
    public int RoofOverhang { get; set; } = 1;
    public BuildingCondition RoofCondition { get; set; }
    public int RoofVariant { get; set; } = 1;
    public BuildingCondition WallCondition { get; set; }
    public int WallVariant { get; set; } = 1;

    public BuildingStair? Stair { get; set; }

    /// <summary>Where the building's resident stands; null for nowhere.</summary>
    public BuildingFootCell? NpcSpawn { get; set; }

    public List<BuildingFurnitureItem> Furniture { get; set; } = new();

    /// <summary>A free-form build's blocks and quarter detail, as boxes of one material each.</summary>
    public List<StructureOp> Ops { get; set; } = new();
    public List<StructureOp> QuarterOps { get; set; } = new();

    /// <summary>The doors of a free-form build.</summary>
    public List<StructureDoor> Doors { get; set; } = new();

    /// <summary>A free-form build's FOR SALE board; null for none.</summary>
    public StructureSaleSign? SaleSign { get; set; }

    /// <summary>A free-form build's guard posts; null for none.</summary>
    public List<StructureGuardPost>? GuardPosts { get; set; }

    /// <summary>The upper floor of a free-form build; null for a single storey.</summary>
    public BuildingFloorMark? SecondFloor { get; set; }

    /// <summary>The wall heights follow the blocks as they stand rather than what the design was
    /// given.</summary>
    public bool HeadroomMeasured { get; set; }

    [JsonIgnore]
    public bool IsFreeForm => Format == FreeFormFormat;

    /// <summary>Whether the design has a storey over the ground floor.</summary>
    [JsonIgnore]
    public bool HasSecondFloor => IsFreeForm ? SecondFloor != null : UpperFloor.Count > 0;
}
