using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// Bookkeeping for block edits heard from the server: the batches still waiting to be
/// applied, the results of our edit requests, and which requests are still in the air.
/// </summary>
public sealed class RemoteEdits
{
    // A bound rather than a habit: the queue cannot outgrow what memory allows.
    // Past it the oldest go, and Dropped is how that stops being silent.
    public const int PendingMax = 1_500_000;

    /// <summary>
    /// Only the latest 100 results are kept; older ones are dropped unread.
    /// </summary>
    public const int ResultsMax = 100;

    // A request with no reply yet is dead to us after this long.
    public const double ResendAfterSeconds = 3.0;

    // The next request of one kind goes out no earlier than this after the last.
    public const double LeastGapSeconds = 0.2;

    /// <summary>
    /// Requests share slots by enum value modulo 3. Kinds with the same remainder share one flight
    /// flag and one send time.
    /// </summary>
    private const int InFlightSlots = 3;

    private int _pendingEdits;

    public int ColumnsHeard { get; private set; }
    public int LiveHeard { get; private set; }
    public long EditsHeard { get; private set; }
    public long PitsHeard { get; private set; }
    public int ResultsHeard { get; private set; }
    public long Dropped { get; private set; }
    public int Pending => _pendingEdits;

    /// <summary>The three messages this class can hear.</summary>
    public static bool Handles(Msg msg) => msg is Msg.EditColumn or Msg.EditLive or Msg.EditResult;

    public void Receive(Msg msg, NetDataReader r)
    {
        if (msg == Msg.EditResult)
        {
            var result = EditResult.Read(r);
            ResultsHeard++;
            // Any reply ends its flight whatever the verdict.
            _inFlight[(byte)result.Request % InFlightSlots] = false;
            _results.Enqueue(result);
            while (_results.Count > ResultsMax) _results.Dequeue();
            return;
        }
        if (msg is not (Msg.EditColumn or Msg.EditLive)) return;

        // The flag tells the reader whether this is a column batch rather than a live one.
        var batch = EditBatch.Read(r, msg == Msg.EditColumn);
        if (batch.IsColumn) ColumnsHeard++; else LiveHeard++;
        EditsHeard += batch.Edits.Count;
        PitsHeard += batch.Pits.Count;
        _batches.Enqueue(batch);
        _pendingEdits += batch.Edits.Count;
        // Trimming stops at one batch, so a single batch larger than PendingMax is still kept
        // whole.
        while (_pendingEdits > PendingMax && _batches.Count > 1)
        {
            var oldest = _batches.Dequeue();
            _pendingEdits -= oldest.Edits.Count;
            Dropped += oldest.Edits.Count;
        }
    }

    /// <summary>
    /// Taking a batch removes its edits from Pending. Pending therefore always equals the edits in
    /// queued batches.
    /// </summary>
    public bool TakeBatch(out EditBatch batch)
    {
        if (!_batches.TryDequeue(out batch)) return false;
        _pendingEdits -= batch.Edits.Count;
        return true;
    }

    public bool TakeResult(out EditResult result) => _results.TryDequeue(out result);

    /// <summary>
    /// Whether a request of this kind is still owing an answer within the deadline.
    /// </summary>
    public bool InFlight(EditRequest request, double now)
        => _inFlight[(byte)request % InFlightSlots] && now - _sentAt[(byte)request % InFlightSlots] < ResendAfterSeconds;

    /// <summary>
    /// Marks a request as sent, if the gate allows it. The gate is
    /// <see cref="InFlight"/> - a request still owing an answer is never sent again within
    /// the deadline - plus a floor of <see cref="LeastGapSeconds"/> between sends of the
    /// same kind.
    /// </summary>
    public bool TryBegin(EditRequest request, double now)
    {
        // Say a request was sent at 10.0. With no reply, it is blocked until 13.0. If a reply
        // came, it is still blocked until 10.2.
        if (InFlight(request, now) || now - _sentAt[(byte)request % InFlightSlots] < LeastGapSeconds)
            return false;
        _inFlight[(byte)request % InFlightSlots] = true;
        _sentAt[(byte)request % InFlightSlots] = now;
        return true;
    }

    /// <summary>Stops waiting on every request now.</summary>
    public void ReleaseInFlight() => System.Array.Clear(_inFlight);

    /// <summary>
    /// Counters and send times are left as they are, so the gap floor still holds after clearing.
    /// </summary>
    internal void Clear()
    {
        _batches.Clear();
        _results.Clear();
        _pendingEdits = 0;
        System.Array.Clear(_inFlight);
    }

    private readonly Queue<EditBatch> _batches = new();
    private readonly Queue<EditResult> _results = new();
    /// <summary>
    /// Starting far in the past lets the first request near time zero pass the gap check.
    /// </summary>
    private readonly double[] _sentAt = { -100, -100, -100 };
    private readonly bool[] _inFlight = new bool[3];
}
