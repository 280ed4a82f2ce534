using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>What is in the captain's hands and what is up over the world, as the input and the
/// drawing ask it.</summary>
public sealed partial class Game
{
    /// <summary>The people drawn in the world: none inside a dungeon, everyone outside one.</summary>
    private IReadOnlyList<Villager> DrawnVillagers =>
        _dungeons.Inside is null && _copy is null ? _villagers : [];

    /// <summary>A fishing pole in the hand owns the mouse's buttons: no swing and no guard.</summary>
    private bool PoleInHand => Tackle.IsPole(_player.Wielded);

    /// <summary>An offer from the server is drawn as a panel over a screen and waits for an answer
    /// (a group, a quest or a dungeon to join); over the world it is a card the keys answer.</summary>
    private bool OnlineOfferUp =>
        _screen != Screen.None && Online && OnlineInPlay && _online is { } session
        && (session.Group.InviteAt(session.ClockNow) is not null || session.Party.InviteAt(session.ClockNow) is not null
            || session.Dungeons.PromptAt(session.ClockNow) is not null);
}
