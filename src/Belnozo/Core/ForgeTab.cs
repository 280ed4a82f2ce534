namespace Belnozo.Core;

/// <summary>The benches of the forge, in the order of its tab strip.</summary>
public enum ForgeTab
{
    Portal,
    Weapons,
    Armour,
    Assets,
    Mobs,
    Vehicles,
    Buildings,
    Settlements,
    Pois,
    Dungeons,
    Biomes,
    Quests,
}
