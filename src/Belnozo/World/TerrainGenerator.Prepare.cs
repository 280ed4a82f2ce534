using Belnozo.World.Rivers;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>
    /// Builds the drainage network for the published rings on a worker and draws it into the
    /// ground. The first ask of the ground starts it too, and waits until it is drawn. Safe to
    /// call again: the first call's task is handed back.
    /// </summary>
    public Task PrepareRivers()
    {
        lock (_riversGate)
        {
            if (_preparing != null) return _preparing;
            if (_network != null) return _preparing = Task.CompletedTask;
            RingsSnapshot rings = WorldRings.Snapshot;
            _preparing = Task.Run(() =>
            {
                Building.Value = true;
                var network = RiverNetworkCache.Get(this, rings, NetworkLandform);
                lock (_riversGate)
                {
                    // A network drawn by hand meanwhile wins over the prepared one. Every plan that
                    // read the rivers waited for this first network, so none is stale: a cell whose
                    // plan is waiting on it is kept, not forgotten as it lands.
                    if (_network == null) Draw(network, forgetPlans: false);
                }
            });
            return _preparing;
        }
    }

    /// <summary>
    /// The drainage network under the given rings: the drawn one where it was built for them,
    /// else the shared cache's (built on first ask).
    /// </summary>
    public RiverNetwork RiversFor(RingsSnapshot rings)
    {
        var drawn = _network;
        if (drawn != null && drawn.Drainage.Key.Equals(DrainageKey.For(Seed, rings, NetworkLandform))) return drawn;
        return RiverNetworkCache.Get(this, rings, NetworkLandform);
    }

}
