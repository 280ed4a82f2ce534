using System.Numerics;
using Belnozo.Items;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The relic-quest client bridge: the answers the server sent back, queued for the frame
/// loop to take. Each queue is bounded at QueueMax, dropping the oldest.</summary>
public sealed class RemoteRelics
{
    public const int QueueMax = 64;

    private readonly Queue<RelicsTaken> _taken = new();
    private readonly Queue<AltarAnswer> _answers = new();

    /// <summary>When a TakeRelic went out, until its answer arrives.</summary>
    public double? TakePending { get; set; }

    public double? OfferPending { get; set; }

    public static bool Handles(Msg msg) => msg is RelicMsg.RelicsTaken or RelicMsg.AltarAnswer;

    public void Receive(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case RelicMsg.RelicsTaken:
                var taken = RelicsTaken.Read(r);
                // Only an answer clears the pending take; a list with no outcome (None), the
                // one sent on joining, leaves TakePending set.
                if (taken.Outcome != RelicOutcome.None) TakePending = null;
                _taken.Enqueue(taken);
                while (_taken.Count > QueueMax) _taken.Dequeue();
                break;
            case RelicMsg.AltarAnswer:
                // Any altar answer ends the pending offer, whatever its outcome.
                OfferPending = null;
                var answer = AltarAnswer.Read(r);
                _answers.Enqueue(answer);
                while (_answers.Count > QueueMax) _answers.Dequeue();
                break;
        }
    }

    public bool TakeTaken(out RelicsTaken taken) => _taken.TryDequeue(out taken);
    public bool TakeAnswer(out AltarAnswer answer) => _answers.TryDequeue(out answer);
}
