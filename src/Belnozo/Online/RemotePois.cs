using LiteNetLib.Utils;

namespace Belnozo.Online;

// <summary>Receives the server's chest, POI and settler messages and queues them for the main loop; POI holds are applied at once.</summary>
public sealed class RemotePois
{
    /// <summary>Telemetry: how many holds messages arrived.</summary>
    public int HoldMessages { get; private set; }
    /// <summary>Telemetry: how many holds messages carried a replace.</summary>
    public int HoldReplacements { get; private set; }

    private readonly Queue<ChestResult> _results = new();
    private readonly Queue<ChestsOpened> _opened = new();
    private readonly Queue<PoiAnnounce> _announces = new();
    private readonly Queue<SettlerResult> _settlerResults = new();
    /// <summary>
    /// Held sites change straight from the network thread's message, unlike the queued kinds, which
    /// wait for a Take call.
    /// </summary>
    private readonly HashSet<(int x, int z)> _held = new();

    /// <summary>The POI sites this client currently holds.</summary>
    public IReadOnlyCollection<(int x, int z)> Held => _held;

    /// <summary>The most messages any queue keeps; older ones are dropped.</summary>
    public const int QueueMax = 200;

    public static bool Handles(Msg msg) => msg switch
    {
        PoiMsg.ChestResult => true,
        PoiMsg.ChestsOpened => true,
        PoiMsg.Announce => true,
        PoiMsg.Holds => true,
        PoiMsg.SettlerResult => true,
        _ => false,
    };

    public void Receive(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case PoiMsg.ChestResult:
                _results.Enqueue(ChestResult.Read(r));
                while (_results.Count > QueueMax) _results.Dequeue();
                break;
            case PoiMsg.ChestsOpened:
                _opened.Enqueue(ChestsOpened.Read(r));
                while (_opened.Count > QueueMax) _opened.Dequeue();
                break;
            case PoiMsg.Announce:
                _announces.Enqueue(PoiAnnounce.Read(r));
                while (_announces.Count > QueueMax) _announces.Dequeue();
                break;
            case PoiMsg.Holds:
                // Holds go through no queue, so Held reflects each message as soon as it arrives.
                ApplyHolds(PoiHolds.Read(r));
                break;
            case PoiMsg.SettlerResult:
                _settlerResults.Enqueue(SettlerResult.Read(r));
                while (_settlerResults.Count > QueueMax) _settlerResults.Dequeue();
                break;
        }
    }

    public bool TakeResult(out ChestResult result) => _results.TryDequeue(out result);
    public bool TakeOpened(out ChestsOpened opened) => _opened.TryDequeue(out opened);
    public bool TakeAnnounce(out PoiAnnounce announce) => _announces.TryDequeue(out announce);
    public bool TakeSettlerResult(out SettlerResult result) => _settlerResults.TryDequeue(out result);

    private void ApplyHolds(PoiHolds holds)
    {
        HoldMessages += 1;
        // A replace clears first, so the message's own Lost and Added then act on an empty set.
        if (holds.Replace) { HoldReplacements += 1; _held.Clear(); }
        // Lost is applied before Added, so a site listed in both stays held.
        foreach (var site in holds.Lost) _held.Remove(site);
        foreach (var site in holds.Added) _held.Add(site);
    }

    /// <summary>The open press awaiting its result: its site and switch index.</summary>
    public (string label, int index)? Pending { get; set; }
    /// <summary>When the pending press was made.</summary>
    public double PendingSince { get; set; }
}
