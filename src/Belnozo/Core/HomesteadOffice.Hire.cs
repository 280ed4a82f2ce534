using Belnozo.World.Homesteads;

namespace Belnozo.Core;

public static partial class HomesteadOffice
{
    /// <summary>
    /// Hires a balloonist for the land at the book's price: the fight question first, then the
    /// land, a spot for the station found and the keeper's word that it would file the record -
    /// and only then is the coin spent, once, before the record is filed. A filing that fails
    /// takes the hire back.
    /// </summary>
    public static Outcome Hire(IHomesteadHost host, string id, PlacementExtras? extras = null)
    {
        if (host.Player.FightHolds || host.Facts.ScriptedFight || host.Facts.FightHolds)
            return new Outcome(false, FightWords, null, null);
        var record = host.Keeper.Get(id);
        if (record is null) return new Outcome(false, GoneWords, null, null);
        if (record.Owner != host.Account) return new Outcome(false, NotYoursWords, null, null);
        if (record.Station is not null)
            return new Outcome(false, "A BALLOONIST WORKS THIS LAND ALREADY", record, null);

        var index = HomesteadPlacement.IndexOf(PlacementFor(host, record, extras), record.Plan);
        if (HomesteadPlacement.ChooseStation(index, record.Plan) is not { } spot)
            return new Outcome(false, "THERE IS NOWHERE ON THIS LAND FOR A BALLOON STATION", record, null);

        var next = record.Copy();
        next.Station = spot;
        next.Revision = record.Revision + 1;
        if (!host.Keeper.WouldKeep(next))
            return new Outcome(false, NotFiledWords, record, null);

        int price = host.Rules.BalloonHire;
        if (!host.Player.TrySpend(price))
            return new Outcome(false, $"A BALLOONIST IS {price:N0} COIN", record, null);
        if (!host.Keeper.Upsert(next))
        {
            UndoHire(host, record);
            return new Outcome(false, NotFiledWords, record, null);
        }
        return new Outcome(true, $"A BALLOONIST IS HIRED FOR {price:N0} COIN - HIS STATION STANDS BY YOUR DESK",
            host.Keeper.Get(id) ?? next, null);
    }

    /// <summary>Takes a hire back: the record as it was before, and the coin returned.</summary>
    public static void UndoHire(IHomesteadHost host, HomesteadRecord before)
    {
        if (host.Keeper.Get(before.Id) is { Station: not null } && before.Station is null)
            host.Keeper.Upsert(before.Copy());
        host.Player.GiveCoins(host.Rules.BalloonHire);
    }
}
