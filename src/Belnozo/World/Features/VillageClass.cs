/*
 * Seven village classes, with NotOffered sitting last at value 6.
 */
namespace Belnozo.World.Features;


public enum VillageClass
{
    Home,
    Stall,
    Special,
    Hall,
    Fixture,
    Farmhouse,
    NotOffered
}
