using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The experience a scripted fight may still give, online: the allowance the table sets for
/// the step on, none once the server has paid that step, and no limit away from a scene.</summary>
public sealed partial class Game
{
    /// <summary>The objective the allowance was last set for; null for no limit.</summary>
    private string? _fightXpFor;

    /// <summary>Sets the captain's allowance for kills whenever the step it is for changes.</summary>
    private void TickFightXp()
    {
        var quest = _quests.Active;
        var on = _quests.Objective;
        bool paid = quest is not null && on is not null && _quests.StepPaid(quest.Id, FightXp.MarkOf(on.Id));
        string? now = FightXp.AllowanceFor(Online, InStoryPhase, on?.Id, paid);
        if (now == _fightXpFor) return;
        _fightXpFor = now;
        _player.KillXpLeft = now switch
        {
            null => null,
            "" => 0,
            _ => FightXp.Allowance(_player, now, _player.Position, PoiPlacementSource.Pois, _mobDatabase),
        };
    }

    /// <summary>The fight begins again: its allowance is set afresh.</summary>
    private void RefillFightXp()
    {
        _fightXpFor = null;
        TickFightXp();
    }
}
