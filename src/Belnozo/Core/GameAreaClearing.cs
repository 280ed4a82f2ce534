using Belnozo.World.Features;
using LiteConsole = System.Console;

namespace Belnozo.Core;

// Area clearing: what the game does when a held place is cleared.
public sealed partial class Game
{
    /// <summary>
    /// Pays the clear's reward and the quest items it owes, and notes reputation and settlers.
    /// </summary>
    private void OnAreaCleared(PoiFeature feature)
    {
        var reward = _areaClearing.Rules.Reward;
        var lines = new List<string>();
        if (reward.Experience > 0)
        {
            _player.GainExperience(reward.Experience);
            lines.Add($"+{reward.Experience} XP");
        }
        if (reward.Coins > 0)
        {
            _player.GiveCoins(reward.Coins);
            lines.Add($"+{reward.Coins} COINS");
        }

        lines.AddRange(HandQuestItems(reward));

        if (_boards.OnPlaceCleared(feature.SiteX, feature.SiteZ, _pois.MobsCleared(feature)) is { } standing)
        {
            lines.Add(AreaClearing.ReputationLine(standing.Points, standing.Village));
        }

        if (_pois.SettlersComing(feature))
        {
            lines.Add("SETTLERS ARE ON THEIR WAY TO SECURE THE AREA");
        }

        _questCards.AreaCleared(feature.Blueprint.Name, lines);
        LiteConsole.WriteLine($"POI: AREA CLEARED at {feature.Blueprint.Name} - pays {reward.Line()}.");

        BeginTheMillBeat(feature);
    }
}
