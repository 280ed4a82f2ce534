/*
 * Value records for sills and depressions, where a depression derives its depth and voxel areas
 * from stored counts.
 */
namespace Belnozo.World.Rivers;

public record struct Sill(int RimNode, int RimReceiver, int Crossing, bool CarriesRiver);

public record struct Depression(
    int Id, DepressionKind Kind,
    int PourNode, int PourReceiver, int Floor, int Spill, int Level,
    int SillFirst, int SillCount, int NodeCount, int WetNodes,
    bool Crossed, int SeaBody, int Inlet)
{
    public int Depth => Spill - Floor;
    /// <summary>
    /// Casting to long first keeps the product out of int range; for example, 10 nodes at spacing 4
    /// give 160.
    /// </summary>
    public long AreaVoxels(int spacing) => (long)NodeCount * spacing * spacing;
    public long WetAreaVoxels(int spacing) => (long)WetNodes * spacing * spacing;
}
