using Belnozo.Entities;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>Where the trade screen gets a merchant's counter when the game is online: the
/// offer heard for a merchant, the ask for one, and a basket sent to be settled.</summary>
public interface IShopLink
{
    /// <summary>The counter heard for this merchant, null while none is.</summary>
    ServedCounter? CounterOf(Villager merchant);

    /// <summary>Ask for this merchant's counter.</summary>
    void Ask(Villager merchant);

    /// <summary>Send a basket to be settled; false when none went.</summary>
    bool SendBasket(Villager merchant, List<TradeSell> sells, List<TradeBuy> buys);
}
