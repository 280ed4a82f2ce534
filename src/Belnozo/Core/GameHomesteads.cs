using System;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

public sealed partial class Game
{
    #region _R_Init

    // Homesteads: the book of rules is loaded and adopted, the quest forge shares it, the
    // homestead screen is built, and the dialogue's deed and owed asks are wired.
    private void InitHomesteads()
    {
        _homesteadBook = HomesteadBook.In(Paths.TownNeeds);
        _homesteadBook.Load();
        HomesteadBook.Adopt(_homesteadBook.Rules);
        _questForge.HomesteadBook = _homesteadBook;
        _homestead = new HomesteadScreen(_widgets);
        _homestead.CloseRequested += CloseScreen;
        _dialogue.DeedRequested += person => OnDeedRequested(person);
        _dialogue.OwedRequested += person => OnOwedRequested(person);
        HomesteadsBuilt();
    }
    #endregion
    #region __Tick

    private void TickHomesteads(float dt)
    {
        TickHomesteadWorks(dt);
        TickHomesteadClaims(dt);
    }
    #endregion
}
