namespace Belnozo.Entities;

/// <summary>
/// (→a29) The shared time and door port that every walker's door requests
/// use: all of them agree on NOW and on which port answers them.
/// </summary>
public sealed class NpcDoorDesk
{
    /// <summary>The clock every walker's door requests are made against this tick.</summary>
    public double Now { get; private set; }

    /// <summary>(→a29) The port every walker uses this tick; exactly one at a
    /// time (→A.19).</summary>
    public INpcDoorPort? Port { get; private set; }

    /// <summary>Whether there is a port and it may speak for the leaves this tick (→A.19).</summary>
    public bool Ready => Port is { Ready: true };

    /// <summary>Advance the shared clock by a step and tick the port with the new time.</summary>
    public void Advance(float dt)
    {
        Now += dt;
        // The clock moves first, so the port ticks with the same Now that later requests in this
        // tick will see.
        Port?.Tick(Now);
    }

    /// <summary>Choose the port for door requests. Choosing the port that is
    /// already in force keeps its state.</summary>
    public void Use(INpcDoorPort port)
    {
        // Re-selecting the current port is a no-op and keeps its holds.
        if (ReferenceEquals(port, Port)) { return; }
        // The outgoing port releases its holds before the new port takes over, so no walker is
        // still held through the old port.
        Port?.ReleaseAll(); // leaving a port: everything it holds, released (→A.19)
        Port = port;
    }
}

/// <summary>
/// (→a29) The local port: the ledger, on the desk's clock, remembering which
/// walkers it has served so it can release them all.</summary>
public sealed class LocalDoorPort : INpcDoorPort
{
    private NpcDoorDesk desk;
    private readonly HashSet<object> _walkers = new();

    public LocalDoorPort(NpcDoorLedger ledger, NpcDoorDesk desk)
    {
        this.desk = desk;
        Ledger = ledger;
    }

    public NpcDoorLedger Ledger { get; }
    public bool Ready => true;

    public NpcDoorLedger.Grant Hold(NpcDoorLeaf leaf, object walker, System.Numerics.Vector3 feet, bool wantOpen)
    {
        // Every walker that asks is remembered, even one that is later refused, so ReleaseAll can
        // reach it.
        _walkers.Add(walker);
        return Ledger.Hold(leaf, walker, feet, wantOpen, desk.Now);
    }

    public void Release(NpcDoorLeaf leaf, object walker)
    {
        Ledger.Release(leaf, walker, desk.Now);
    }

    public NpcDoorLeaf? OursAt(int x, int y, int z)
    {
        return Ledger.OursAt(x, y, z);
    }

    public void Forget(object walker)
    {
        Ledger.Forget(walker, desk.Now);
        _walkers.Remove(walker);
    }

    public void ReleaseAll()
    {
        // Forget may set close timers, and those take effect on the next ledger tick.
        foreach (var walker in _walkers)
        {
            Ledger.Forget(walker, desk.Now);
        }
        // The walker set is emptied afterwards, so a second ReleaseAll call does nothing.
        _walkers.Clear();
    }

    public void Tick(double now)
    {
        Ledger.Tick(now);
    }
}
