/*
 * Handles camp chests and pits online. A press at a chest sends an open request keyed by its site;
 * with no chest in reach the press becomes a pit gather. Each tick applies told openings, shows
 * chest results, drops a pending chest unanswered for 5 on the session clock, shows settler
 * results, and turns announcements into quest cards or floating text over the player.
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

// The camps online: E at a chest or a pit is asked of the server, and its answers shown.
public sealed partial class Game
{
    private bool OnlinePoiPress()
    {
        OnlineSession? session = _online;
        if (session == null || !OnlineInPlay)
        {
            return false;
        }

        // Without a chest to open, the same press falls through to the pit in reach; the chest's
        // site goes out as a key built by PoiChests.SiteKey.
        if (_pois.ChestToOpen(_player) is not { } found) return OnlinePitPress(session);

        session.SendOpenChest(PoiChests.SiteKey(found.Item1), found.Item2);
        return true;
    }

    private void TickOnlinePois(OnlineSession session)
    {
        if (!OnlineInPlay)
        {
            return;
        }

        RemotePois places = session.Places;
        while (places.TakeOpened(out ChestsOpened opened))
        {
            // A replacing batch first forgets all opened lids, then applies its own.
            if (opened.Replace)
            {
                _pois.ForgetOpened();
            }

            foreach ((string site, int[] indices) in opened.Places)
            {
                OpenLids(site, indices);
            }
        }

        while (places.TakeResult(out ChestResult result))
        {
            // Any result clears the pending chest, whichever chest it answers.
            places.Pending = null;
            ShowChestResult(result);
        }

        // Pending since 12.0, the chest is dropped on the first tick at 17.0 or later.
        if (places.Pending.HasValue && session.ClockNow - places.PendingSince >= 5d)
        {
            places.Pending = null;
        }

        while (places.TakeSettlerResult(out SettlerResult settler))
        {
            ShowSettlerResult(settler);
        }

        Vector3 above = _player.Position + new Vector3(0f, Player.Height + 0.6f, 0f);
        while (places.TakeAnnounce(out PoiAnnounce announce))
        {
            if (announce.Kind == AnnounceKind.Cleared)
            {
                // The stock title "AREA CLEARED" is passed as an empty title; any other title goes
                // through as it is.
                _questCards.AreaCleared(
                    announce.Title == "AREA CLEARED" ? "" : announce.Title,
                    announce.Lines);
            }
            else
            {
                _entities.AddText(above, announce.Title,
                    new Vector4(1f, DazeMuffleShare, GrabBegins, 1f));
            }
        }
    }

    private void OpenLids(string site, int[] indices)
    {
        // Dungeon lids are tried first; only when OpenDungeonLids does not take the site is it
        // parsed as a camp key of kind and x, z, and a key that does not parse is ignored.
        if (OpenDungeonLids(site, indices))
        {
            return;
        }

        if (PoiChests.TryParseSiteKey(site, out string kind, out int x, out int z))
        {
            _pois.ApplyOpened(kind, x, z, indices);
        }
    }

    private void ShowChestResult(ChestResult result)
    {
        switch (result.Outcome)
        {
        case ChestOutcome.Opened:
        {
            OpenLids(result.Site, new[] { result.Index });
            Sfx.Play("door_open", 0.6f, 1f);
            // The lid opens, then the loot lines stack upward from above the head, GravesLookAside
            // apart, or one empty-chest note when there are none.
            Vector3 above = _player.Position + new Vector3(0f, Player.Height + 0.6f, 0f);
            if (result.Lines.Length == 0)
            {
                _entities.AddText(above, "THE CHEST IS EMPTY",
                    new Vector4(1f, DazeMuffleShare, GrabBegins, 1f));
            }

            for (int i = 0; i < result.Lines.Length; i++)
            {
                _entities.AddText(
                    above + new Vector3(0f, i * GravesLookAside, 0f),
                    result.Lines[i],
                    new Vector4(0.6f, 0.95f, 0.6f, 1f),
                    RunnersLead);
            }

            return;
        }
        case ChestOutcome.InventoryFull:
            Told("INVENTORY FULL");
            return;
        case ChestOutcome.OutOfReach:
            Told("MOVE CLOSER TO THE CHEST");
            return;
        case ChestOutcome.NotOpenOnline:
            Told("THIS CHEST IS NOT OPEN ONLINE YET");
            return;
        case ChestOutcome.NoSuchChest:
            Told("THERE IS NO CHEST HERE");
            return;
        // The lid is opened locally with no message, so an already looted chest still shows as
        // open.
        case ChestOutcome.AlreadyOpened:
            OpenLids(result.Site, new[] { result.Index });
            return;
        // Any other outcome shows nothing.
        default:
            return;
        }
    }
}
