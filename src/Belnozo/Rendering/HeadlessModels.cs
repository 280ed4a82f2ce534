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

    /// <summary>The model an item is drawn with in hand: its forged shape, or its archetype's stock model.</summary>
    public static VoxelModel Weapon(ItemDefinition item)
    {
        item = DualPairs.Drawn(item)!;
        return item.Forge is { } blueprint ? Forged(blueprint) : Stock(item.Archetype);
    }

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
