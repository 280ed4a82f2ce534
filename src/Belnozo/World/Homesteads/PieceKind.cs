/*
 * Seven kinds of homestead piece, from props and buildings to walls and stations.
 */
namespace Belnozo.World.Homesteads;

public enum PieceKind
{
    Prop,
    Building,
    Road,
    Plot,
    Wall,
    WallGate,
    Station
}
