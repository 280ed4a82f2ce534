namespace Belnozo.World.Features;

/// <summary>
/// The country a shore route is searched over, one node per lattice point
/// (<see cref="WaterLattice"/> spacing): whether a node stands in water, and how high it stands
/// above the sea.
/// </summary>
public interface IWaterField
{
    /// <summary>
    /// Relief above which a node counts as high country. The sea stands at 92 and mountain roads
    /// bore at 160, so 68 above the sea is the foot of the high ground.
    /// </summary>
    const int HighRelief = 68;

    bool IsWet(int nx, int nz);

    /// <summary>The node's ground height above the sea, negative under it.</summary>
    int Relief(int nx, int nz);

    /// <summary>Whether a node stands in high country a road would rather go round.</summary>
    bool IsHigh(int nx, int nz) => Relief(nx, nz) > HighRelief;
}
