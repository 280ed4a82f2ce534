using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// Reads villager counters out of the connected session. It decodes the server's heard replies on
/// request. Building one must not pay for decoding anyone standing nearby.
/// </summary>
internal sealed class OnlineShopLink : IShopLink
{
    private readonly Func<OnlineSession?> _session;
    private readonly ItemDatabase _items;
    // Decoded per merchant, so a reply is decoded once rather than on every use.
    private readonly Dictionary<string, (string[] Goods, ServedCounter Served)> _decoded = new();

    // How long after the last ask a merchant may be asked again.
    private const double ReaskSeconds = 3.0;

    // When each merchant was last asked, on the session clock.
    private readonly Dictionary<string, double> _askedAt = new();

    public OnlineShopLink(Func<OnlineSession?> session, ItemDatabase items)
    {
        _session = session; _items = items;
    }

    /// <summary>Forget decoded offers and when they were asked for.</summary>
    public void Forget()
    {
        _decoded.Clear();
        _askedAt.Clear();
    }

    public static MerchantRef Ref(Villager merchant) => new()
    {
        X = merchant.Site.X, Z = merchant.Site.Z,
        Type = merchant.TypeId, Name = merchant.CounterName,
    };

    /// <summary>Ask the session for the offer.</summary>
    public void Ask(Villager merchant)
    {
        var net = _session();
        if (net is null) return;
        var merchantRef = Ref(merchant);
        // The ask time is stamped before sending, so a refresh in the same moment does not ask
        // twice.
        _askedAt[merchantRef.ToString()] = net.ClockNow;
        net.AskCounter(merchantRef);
    }

    /// <summary>The session's offer for this merchant, null when nothing is heard yet.</summary>
    public ServedCounter? CounterOf(Villager merchant)
    {
        var net = _session();
        if (net is null) return null;
        var merchantRef = Ref(merchant);
        var key = merchantRef.ToString();
        // Nothing heard yet for this merchant reads as no offer.
        if (!net.Counters.TryGetValue(key, out var heard)) return null;

        // The goods array is compared by reference, so only a new reply from the session forces a
        // fresh decode.
        if (_decoded.TryGetValue(key, out var cached)
            && cached.Goods == heard.Goods)
            return Refresh(cached.Served, net, key, merchant);

        var served = Decode(heard, net);
        _decoded[key] = (heard.Goods, served);
        return Refresh(served, net, key, merchant);
    }

    /// <summary>Re-ask when the offer is due to rotate, or when the host said "not now" without a
    /// reason. Either re-asks at most once every <see cref="ReaskSeconds"/>.</summary>
    private ServedCounter Refresh(ServedCounter served, OnlineSession s, string key, Villager merchant)
    {
        // An offer with no rotation time never counts as due to rotate.
        var needs = (served.RotatesInNow is float f && f <= 0f) || served.Retry;
        // A merchant never asked defaults to -100, so the first due refresh asks at once.
        if (needs && s.ClockNow - _askedAt.GetValueOrDefault(key, -100) >= ReaskSeconds)
            Ask(merchant);
        return served;
    }

    private ServedCounter Decode(CounterIs heard, OnlineSession s)
    {
        var goods = new List<ItemDefinition>();
        // An id this install does not know is shown by its own text rather than silently dropped,
        // so a mismatch is visible rather than hidden.
        if (heard.Outcome == CounterOutcome.Shown)
            foreach (var id in heard.Goods)
                goods.Add(_items.Find(id) ?? new ItemDefinition
                {
                    Id = id, Name = id.ToUpperInvariant(), Category = ItemCategory.Material, Price = 1
                });

        var explain = heard.Outcome switch
        {
            CounterOutcome.Shown => heard.Explain,
            CounterOutcome.TooFar => "MOVE CLOSER TO THEM",
            CounterOutcome.NotAMerchant => "THEY KEEP NO COUNTER",
            CounterOutcome.NotNow => heard.Explain.Length > 0 ? heard.Explain : "NOT NOW",
            _ => "THE SERVER DOES NOT KNOW THEM",
        };
        // Counts that do not line up with the goods are replaced by -1 for each item rather than
        // misaligned.
        return new ServedCounter
        {
            Goods = goods,
            Left = heard.Left.Length == goods.Count ? heard.Left
                : Enumerable.Repeat((short)-1, goods.Count).ToArray(),
            RotatesIn = heard.Outcome == CounterOutcome.Shown ? heard.RotatesIn : -1f,
            HeardAt = s.ClockNow, Now = () => s.ClockNow, Explain = explain,
            // A bare "not now" is worth another ask; one that gives a reason is not.
            Retry = heard.Outcome == CounterOutcome.NotNow && heard.Explain.Length == 0,
        };
    }

    public bool SendBasket(Villager merchant, List<TradeSell> sells, List<TradeBuy> buys)
    {
        var net = _session();
        if (net is null) return false;
        // A zero from the send means it did not go out.
        return net.SendTrade(new TradeRequest
        {
            Who = Ref(merchant), Sells = sells, Buys = buys,
        }) != 0;
    }
}
