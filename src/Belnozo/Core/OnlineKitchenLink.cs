using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// Reports kitchen work to the host over the session, naming the station by its place as the
/// player sees it. Stations without a place are not reported.
/// </summary>
internal sealed class OnlineKitchenLink : IKitchenLink
{
    private readonly Func<OnlineSession?> _session;
    private readonly Func<Player> _player;

    public OnlineKitchenLink(Func<OnlineSession?> session, Func<Player> player)
    {
        _session = session; _player = player;
    }

    public void Report(KitchenKind kind, object station, string id, int amount)
    {
        // With no session there is no host to tell, so the work goes unreported.
        var net = _session();
        if (net is null) return;
        // Furnaces take their place from their own rules; any other station kind gets no place.
        var place = station switch
        {
            Oven o => KitchenRules.PlaceOf(_player(), o),
            Mill m => KitchenRules.PlaceOf(_player(), m),
            Furnace f => FurnaceRules.PlaceOf(_player(), f),
            _ => null,
        };
        // A station the player has no place for cannot be named to the host.
        if (place is null) return;
        net.SendKitchen(kind, place, id, amount);
    }
}
