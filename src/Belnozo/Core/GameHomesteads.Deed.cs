using System;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

public sealed partial class Game
{
    #region __Ui

    // The land offer on the shopkeeper dialogue: whether claims are open, the deed's price,
    // whether anything is owed, and - offline - whether this is a mayor's assistant in a village
    // with a mayor.
    private DialogueScreen.LandCounter LandCounterFor(Villager person)
    {
        // Offline the counter is always treated as open; online only when the server's rules open
        // claims.
        bool authoritative = !Online || HomesteadBook.Current.OnlineOpen;
        int price = LandDeeds.PriceOf(_items.Find("land_deed"));
        bool said = _homesteads is { Snapshot.Owed.IsEmpty: false };
        bool owes = string.Equals(person.TypeId, "mayor_assistant", StringComparison.OrdinalIgnoreCase)
            && !Online && _boards.MayorOf(person.Site.Item1, person.Site.Item2);
        return new DialogueScreen.LandCounter(authoritative, price, said, owes);
    }

    internal void WireDeedDialogue()
    {
        // Land deeds are ensured only while no counter is wired, so this runs once before LandOf
        // is set.
        if (_dialogue.LandOf is null) _items.EnsureLandDeeds();
        _dialogue.LandOf ??= LandCounterFor;
    }
    #endregion
}
