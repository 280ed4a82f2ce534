using System.Numerics;

namespace Belnozo.Core;

/// <summary>What the story asks of the world about where a pair of feet stands: near the beach,
/// a town, the farm or the old mill.</summary>
public interface IStoryWorld
{
    bool NearBeach(Vector3 feet);

    bool NearTown(Vector3 feet);

    bool NearFarm(Vector3 feet);

    bool NearOldMill(Vector3 feet);
}
