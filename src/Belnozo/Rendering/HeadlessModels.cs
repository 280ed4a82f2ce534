using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// Item models built without a GL context: the same bakes the scene draws, kept with their
/// geometry so tools and checks can measure them and rasterise them in software. Each is built
/// once and shared.
/// </summary>
public static class HeadlessModels
{
    static readonly ConditionalWeakTable<ForgeBlueprint, VoxelModel> ForgedModels = new();
    static readonly ConcurrentDictionary<Archetype, VoxelModel> StockModels = new();
    static readonly ConditionalWeakTable<ArmourBlueprint, VoxelModel> ForgedArmour = new();
    static readonly ConcurrentDictionary<string, VoxelModel> KindModels = new();

    /// <summary>The model an item is drawn with in hand: its forged shape, or its archetype's stock model.</summary>
    public static VoxelModel Weapon(ItemDefinition item)
    {
        item = DualPairs.Drawn(item)!;
        return item.Forge is { } blueprint ? Forged(blueprint) : Stock(item.Archetype);
    }

    /// <summary>
    /// The model a good is drawn with, resolved by its kind in the order the scene resolves it
    /// (<see cref="SceneRenderer"/>'s ResolveItemModel), each from the same recipe: tackle, a deed,
    /// a seed's sack or a crop, ammunition, the crate for a placeable, a meat or the joint for food,
    /// a machine, coins, a material's heap, armour off its forge, a forged weapon, the held armour,
    /// and else the archetype's stock model.
    /// </summary>
    public static VoxelModel Item(ItemDefinition item)
    {
        item = DualPairs.Drawn(item)!;
        if (Tackle.IsPole(item)) return Of("pole", FishModels.BuildPole, SceneRenderer.PoleMetres);
        if (item is { Category: ItemCategory.Ammo, Ammo: AmmoKind.Bait }) return Of("bait", FishModels.BuildBait, 0.3f);
        if (FishBook.SpeciesOf(item) is { } fish)
            return Of("fish:" + fish.Id, c => FishModels.Build(c, fish), Math.Clamp(fish.Length, 0.35f, 0.8f));
        if (LandDeeds.Is(item)) return Of("deed", DeedModels.Build, 0.6f);
        if (Farm.OfSeed(item) is { } seed) return Of("farm:" + seed.SeedId, FarmItemModels.Sack, SceneRenderer.LootFire);
        if (Farm.OfCrop(item) is { } crop)
            return Of("farm:" + crop.CropId, crop.Kind switch
            {
                CropKind.Spinach => FarmItemModels.Spinach,
                CropKind.Corn => FarmItemModels.Corn,
                _ => FarmItemModels.Tomato,
            }, SceneRenderer.LootFire);
        if (item.Category == ItemCategory.Ammo)
            return item.Ammo == AmmoKind.Arrow ? Of("arrows", ModelLibrary.ArrowSheaf, 0.75f) : Of("bullets", ModelLibrary.BulletPile, 0.45f);
        if (item.Category == ItemCategory.Asset) return Crate;
        if (item.Category == ItemCategory.Food)
            return Larder.DesignIdFor(item.Id) is { } design && ItemIcon.Pieces?.Find(design) is { } meat && Larder.IsMeatDesign(meat)
                ? Of("meat:" + design, SceneRenderer.MeatRecipe(meat), 1f)
                : Of("joint", ModelLibrary.Joint, 0.35f);
        if (item.Category == ItemCategory.Vehicle && VehicleDatabase.Resolve(item.Vehicle) is { } machine)
            return KindModels.GetOrAdd("machine:" + machine.Id, _ =>
            {
                var (paint, cx, cy, cz, units) = SceneRenderer.MachineRecipe(machine);
                return VoxelModel.Headless(VoxelModel.Bake(paint, cx, cy, cz), units, WorldScale.ToVoxels(1.1f));
            });
        if (Coins.Is(item.Id)) return Of("coins", Coins.Build, 0.32f);
        if (item.Category == ItemCategory.Material)
            return Enum.TryParse(item.Material, true, out ForgeMaterial kind) ? Of("material:" + kind, SceneRenderer.MaterialRecipe(kind), 0.45f) : Crate;
        if (item.ArmourForge is { } armour)
            return ForgedArmour.GetValue(armour, print => VoxelModel.Headless(
                VoxelModel.Bake(canvas => ArmourForgeModelBuilder.Build(print)(canvas.SoleChunk), 1, 1, 1),
                ForgeModelBuilder.ModelUnits, WorldScale.ToVoxels(1f)));
        if (item.Forge is { } blueprint) return Forged(blueprint);
        if (item.Category == ItemCategory.Armour) return Of("armour", ModelLibrary.ArmourHeld, 1f);
        return Stock(item.Archetype);
    }

    /// <summary>A placeable's prop design off the shelf, or none (a structure's is built only where there is a window).</summary>
    public static VoxelModel? Furniture(ItemDefinition item) =>
        item.Asset is { Length: > 0 } design && ItemIcon.Pieces?.Find(design) is { } print
            ? Of("asset:" + design, SceneRenderer.AssetRecipe(print), 4f)
            : null;

    static VoxelModel Crate => Of("crate", ModelLibrary.WoodenCrate, 0.5f);

    // One of the scene's own models, built once from its recipe on the scene's tile, so many metres tall.
    static VoxelModel Of(string key, Action<Chunk> paint, float metres) =>
        KindModels.GetOrAdd(key, _ => VoxelModel.Headless(VoxelModel.Bake(canvas => paint(canvas.SoleChunk), 1, 1, 1),
            SceneRenderer.BedTile, WorldScale.ToVoxels(metres)));

    /// <summary>A forged weapon's model, a metre tall on the forge's grid.</summary>
    public static VoxelModel Forged(ForgeBlueprint blueprint) =>
        ForgedModels.GetValue(blueprint, print =>
        {
            var build = ForgeModelBuilder.Build(print);
            return VoxelModel.Headless(VoxelModel.Bake(canvas => build(canvas.SoleChunk), 1, 1, 1),
                ForgeModelBuilder.ModelUnits, WorldScale.ToVoxels(1f));
        });

    /// <summary>An archetype's stock model, a metre tall.</summary>
    public static VoxelModel Stock(Archetype archetype) =>
        StockModels.GetOrAdd(archetype, a =>
        {
            var build = ModelLibrary.Weapon(a);
            return VoxelModel.Headless(VoxelModel.Bake(canvas => build(canvas.SoleChunk), 1, 1, 1),
                ModelLibrary.WeaponUnits, WorldScale.ToVoxels(1f));
        });
}
