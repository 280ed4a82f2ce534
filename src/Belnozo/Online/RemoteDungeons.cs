using Belnozo.Items;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The client's dungeon ledger: the offers the server sent, keyed by Offer.Instance, plus
/// queues of dungeon states and events for the frame loop to take.
///
/// A prompt decays. The offer carries the seconds it has left when it is sent, and this ledger keeps
/// the client-clock time it ends. A prompt past its end reads back as standing. A Gone offer removes
/// its instance.</summary>
public sealed class RemoteDungeons
{
    public const int QueueMax = 200;

    private readonly Queue<DungeonState> _states = new();
    private readonly Queue<DungeonEvent> _events = new();

    /// <summary>The current offers by Offer.Instance.</summary>
    private readonly Dictionary<int, DungeonOffer> _offers = new();
    private readonly Dictionary<int, double> _promptEnds = new(); // Instance -> client clock the prompt dies by
    private readonly HashSet<int> _hidden = new(); // instances hidden from the standing view

    public static bool Handles(Msg msg) => DungeonMsg.ForClient(msg);

    /// <summary>Bumped whenever the offers change.</summary>
    public int Version { get; private set; }

    /// <summary>Offers are keyed by Offer.Instance; states and events are queued in arrival order.
    /// now is the frame clock the caller stamps.</summary>
    public void Receive(Msg msg, NetDataReader r, double now)
    {
        switch (msg)
        {
            case DungeonMsg.Offer:
                DungeonOffer offer = DungeonOffer.Read(r);
                if (offer.Kind == OfferKind.Gone)
                {
                    _offers.Remove(offer.Instance);
                    _promptEnds.Remove(offer.Instance);
                    _hidden.Remove(offer.Instance);
                }
                else
                {
                    _offers[offer.Instance] = offer;
                    if (offer.Kind == OfferKind.Popup)
                        _promptEnds[offer.Instance] = now + Math.Clamp(offer.Seconds, 0f, 600f);
                    else
                        _promptEnds.Remove(offer.Instance);
                }
                // The version is bumped for every offer message, including one for an instance
                // that did not exist.
                Version++;
                break;
            case DungeonMsg.State:
                _states.Enqueue(DungeonState.Read(r));
                while (_states.Count > QueueMax) _states.Dequeue();
                Version++;
                break;
            case DungeonMsg.Event:
                _events.Enqueue(DungeonEvent.Read(r));
                while (_events.Count > QueueMax) _events.Dequeue();
                // Events do not bump Version, since Version tracks only offers and states.
                break;
        }
    }

    /// <summary>The first prompt not yet past its clock, or null.</summary>
    public DungeonOffer? PromptAt(double now)
    {
        foreach ((int inst, DungeonOffer offer) in _offers)
        {
            // A prompt must have both Kind Prompt and a live end time to count; an expired one
            // belongs to StandingAt instead.
            if (offer.Kind == OfferKind.Popup && _promptEnds.TryGetValue(inst, out double end) && now < end)
                return offer;
        }
        return null;
    }

    /// <summary>The seconds a prompt has left.</summary>
    public double SecondsLeft(DungeonOffer prompt, double now)
        => _promptEnds.TryGetValue(prompt.Instance, out double end) ? Math.Max(0, end - now) : 0;

    /// <summary>The first offer not hidden that is standing, or a prompt past its clock read as
    /// standing, or null.</summary>
    public DungeonOffer? StandingAt(double now)
    {
        foreach ((int inst, DungeonOffer offer) in _offers)
        {
            // Hiding affects only this view; PromptAt, Joinable and ForDoor still return a hidden
            // offer.
            if (_hidden.Contains(inst)) continue;
            if (offer.Kind == OfferKind.Standing)
                return offer;
            // A prompt with no recorded end also reads as standing, and the copy is returned while
            // the stored offer stays a prompt.
            if (offer.Kind == OfferKind.Popup && (!_promptEnds.TryGetValue(inst, out double end) || now >= end))
                return offer with { Kind = OfferKind.Standing };
        }
        return null;
    }

    /// <summary>Every offer not gone, ordered by instance.</summary>
    public IReadOnlyList<DungeonOffer> Joinable()
        => [.. _offers.Values
            .Where(o => o.Kind != OfferKind.Gone)
            .OrderBy(o => o.Instance)];

    /// <summary>The offer at this door (DoorX, DoorZ), or null.</summary>
    public DungeonOffer? ForDoor(int doorX, int doorZ)
    {
        foreach (DungeonOffer offer in _offers.Values)
        {
            if (offer.AtDoor && offer.DoorX == doorX && offer.DoorZ == doorZ &&
                offer.Kind != OfferKind.Gone)
                return offer;
        }
        return null;
    }

    /// <summary>Hides <paramref name="instance"/> from the standing view; the offer itself stays.</summary>
    public void Hide(int instance)
    {
        _hidden.Add(instance); Version++;
    }

    /// <summary>The prompt was answered: it turns standing and loses its clock.</summary>
    public void Answered(int instance)
    {
        // Only a prompt is converted; answering any other kind changes nothing and does not bump
        // Version.
        if (_offers.TryGetValue(instance, out DungeonOffer offer) && offer.Kind == OfferKind.Popup)
        {
            _promptEnds.Remove(instance);
            DungeonOffer standing = offer with { Kind = OfferKind.Standing };
            _offers[instance] = standing;
            Version++;
        }
    }

    public bool TakeState(out DungeonState state) => _states.TryDequeue(out state);
    public bool TakeEvent(out DungeonEvent e) => _events.TryDequeue(out e);

    /// <summary>The world this client left: everything goes.</summary>
    public void Clear()
    {
        _states.Clear(); _events.Clear();
        _offers.Clear(); _promptEnds.Clear(); _hidden.Clear();
        Version++;
    }
}
