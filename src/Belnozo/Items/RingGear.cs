using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// What gear a ring lets appear - dropped, sold, looted or taught - read off the live ring
/// book (<see cref="WorldRings.SpecForTier"/>). A ring's shapes and materials allow everything
/// when their list is empty; its machines allow none when theirs is, and a wright stands only
/// where some machine is sold. A tier no ring carries (untiered ground) restricts nothing.
/// </summary>
public static class RingGear
{
    /// <summary>Whether an item may appear in the ring of this tier: its shape when it is a
    /// weapon, its machine when it is one, and the material it is made of. A material stack
    /// that names no forge material is refused where the ring lists its materials.</summary>
    public static bool Allowed(ItemDefinition item, int tier = 1)
    {
        var spec = WorldRings.SpecForTier(tier);
        if (spec is null) return true;
        if (item.Category == ItemCategory.Weapon && !Listed(spec.Archetypes, item.Archetype.ToString())) return false;
        if (item.Category == ItemCategory.Vehicle && Enum.TryParse(item.Vehicle, true, out VehicleKind machine)
            && !VehicleSold(machine, tier)) return false;
        if (MaterialOf(item) is { } material) return MaterialOffered(material, tier);
        return item.Category != ItemCategory.Material || spec.Materials.Count == 0;
    }

    /// <summary>Whether the ring of this tier drops and sells a material.</summary>
    public static bool MaterialOffered(ForgeMaterial material, int tier)
    {
        var spec = WorldRings.SpecForTier(tier);
        return spec is null || Listed(spec.Materials, material.ToString());
    }

    /// <summary>Whether the ring of this tier sells a machine; an empty list sells none.</summary>
    public static bool VehicleSold(VehicleKind kind, int tier)
    {
        var spec = WorldRings.SpecForTier(tier);
        return spec is null || spec.Vehicles.Any(v => string.Equals(v, kind.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a wright, the machine seller, stands in the ring of this tier: only where
    /// some machine is sold.</summary>
    public static bool WrightAppears(int tier) => Enum.GetValues<VehicleKind>().Any(kind => VehicleSold(kind, tier));

    /// <summary>
    /// The material an item is made of: the one it names, or for a forged piece that names none
    /// the highest rung of the metal ladder its cells touch. Null when it is made of nothing the
    /// forge knows.
    /// </summary>
    public static ForgeMaterial? MaterialOf(ItemDefinition item)
    {
        if (Enum.TryParse(item.Material, true, out ForgeMaterial named) && Enum.IsDefined(named)) return named;
        IEnumerable<ForgeMaterial>? cells = item.Forge?.Cells.Select(c => c.Material)
                                            ?? item.ArmourForge?.Cells.Select(c => c.Material);
        if (cells is null) return null;
        ForgeMaterial? top = null;
        foreach (var material in cells)
            if (top is null || GearTier.Of(material) > GearTier.Of(top.Value)) top = material;
        return top;
    }

    /// <summary>An empty list allows everything; otherwise the name must be on it, in any case.</summary>
    private static bool Listed(List<string> list, string name) =>
        list.Count == 0 || list.Any(entry => string.Equals(entry, name, StringComparison.OrdinalIgnoreCase));
}
