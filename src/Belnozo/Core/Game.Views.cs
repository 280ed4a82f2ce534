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

    /// <summary>An offer from the server waits for an answer on screen (a dungeon to join).</summary>
    private bool OnlineOfferUp =>
        Online && OnlineInPlay && _online is { } session && session.Dungeons.PromptAt(session.ClockNow) is not null;
}
