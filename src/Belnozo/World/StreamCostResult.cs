namespace Belnozo.World;

/// <summary>The StreamCost scenario's settled measurements.</summary>
public sealed record StreamCostResult(int Radius, int Jobs, long Target, long Ready, long Uploads,
    long ReceivedParts, long MeshedParts, int MeshesWaiting, double FillSeconds, bool Stalled,
    long AllocatedBytes, double UpdateP50Ms, double UpdateP99Ms, double SteadyP50Ms,
    double SteadyP99Ms, double CrossingMs);
