using System.Numerics;

namespace Belnozo.Entities;

/// <summary>
/// Where a walking person asks for a door: the local ledger in a world of one's own, or the server
/// online. A hold answers whether the door stands open, is to be waited on, or stays shut.
/// </summary>
public interface INpcDoorPort
{
    /// <summary>Whether the port can take holds now.</summary>
    bool Ready { get; }

    /// <summary>Ask for <paramref name="leaf"/> on behalf of <paramref name="walker"/>, standing at <paramref name="feet"/>.</summary>
    NpcDoorLedger.Grant Hold(NpcDoorLeaf leaf, object walker, Vector3 feet, bool wantOpen);

    /// <summary>The walker is done with the door.</summary>
    void Release(NpcDoorLeaf leaf, object walker);

    /// <summary>The door this port keeps at a cell, if any.</summary>
    NpcDoorLeaf? OursAt(int x, int y, int z);

    /// <summary>Let go of every door the walker holds.</summary>
    void Forget(object walker);

    /// <summary>Let go of every door every walker holds.</summary>
    void ReleaseAll();

    /// <summary>Advance the port's timers to <paramref name="now"/>.</summary>
    void Tick(double now);
}
