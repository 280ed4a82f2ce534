/*
 * Connects the bag and the shop to the session. WireOnlineItems sets the inventory's report hook
 * and builds the shop link, which resolves the session only while online and in play. OnlineShopOn
 * attaches that link to the trade screen and OnlineShopOff detaches and forgets it; each tick
 * drains item and trade results.
 */
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// The bag and the counters online: what the bag does is told to the server, and its answers heard.
public sealed partial class Game
{
    private void WireOnlineItems()
    {
        _inventory.Report = ReportItem;
        _shopLink = new OnlineShopLink(
            () => this.Online && OnlineInPlay ? _online : null,
            _items);
    }

    private void OnlineShopOn()
    {
        _trade.Link = _shopLink;
    }

    private void OnlineShopOff()
    {
        _trade.Link = null;
        _shopLink?.Forget();
    }

    /// <summary>
    /// Requests are dropped, not queued, while offline, out of play or in a story phase.
    /// </summary>
    private void ReportItem(ItemRequest request)
    {
        if (!this.Online || !OnlineInPlay || _online is not { } session)
        {
            return;
        }

        if (InStoryPhase)
        {
            return;
        }

        session.SendItem(request);
    }

    private void TickOnlineItems(OnlineSession session)
    {
        while (session.ItemResults.TryDequeue(out ItemResult result))
        {
            // Only results with a non-default outcome and a line are shown: inside the inventory
            // when it is open, otherwise told.
            if (result.Outcome != default && result.Line.Length != 0)
            {
                if (_screen == Screen.Inventory)
                {
                    _inventory.Say(result.Line);
                }
                else
                {
                    Told(result.Line);
                }
            }
        }

        // Every trade result goes to the trade screen, whatever its outcome.
        while (session.TradeResults.TryDequeue(out TradeResult trade))
        {
            _trade.Heard(trade);
        }
    }
}
