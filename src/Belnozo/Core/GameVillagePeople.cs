using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class Game
{
    // Who counts as a village's mayor, solo from the boards and online from the host's mayor book,
    // and the villagers let go of whenever a village changes.
    private void BeginVillagePeople()
    {
        if (!Online) _villagerSpawner.Mayored = _boards.MayorOf;
        // Online, the story towns never count as mayored.
        if (Online) _villagerSpawner.Mayored = (x, z) => _mayorTold.AssistantAt(x, z) && !IsStoryTown(x, z);
        _villagerSpawner.TookOut = LetGoOf;
        _dialogue.SpeaksToTheMayor = person => _boards.MayorOf(person.Site.Item1, person.Site.Item2);
        _villageReports.Mayored = (x, z) => _villagerSpawner.Mayored(x, z);
        if (Online) _villageReports.MayorNameOf = (x, z) => IsStoryTown(x, z) ? "" : _mayorTold.MayorNameAt(x, z);

        // Removed before adding, so calling this again doesn't add the handler twice.
        VillageChanges.Changed -= OnVillageChanged;
        VillageChanges.Changed += OnVillageChanged;
    }

    private void OnVillageChanged(int siteX, int siteZ)
    {
        if (_villagerSpawner is null) return;
        LetGoOf(_villagerSpawner.Forget(siteX, siteZ, _villagers));
    }

    internal int SwapTheMayorForTheAssistant(int siteX, int siteZ)
    {
        var gone = _villagerSpawner.SwapTheSeat(siteX, siteZ, _villagers, true);
        LetGoOf(gone);
        return gone.Count;
    }

    // Villagers leaving the world: the quest giver is forgotten, and a dialogue or trade with one of
    // them is closed.
    private void LetGoOf(IReadOnlyList<Villager> gone)
    {
        // An empty list changes nothing, so the HUD and screen checks are skipped.
        if (gone.Count == 0) return;

        var giver = _hud.QuestGiver;
        if (giver is not null && gone.Contains(giver)) _hud.QuestGiver = null;

        var speakerGone = _screen == Screen.Dialogue && _dialogue.Speaking is { } speaking && gone.Contains(speaking);
        var traderGone = _screen == Screen.Trade && _trade.Trading is { } trading && gone.Contains(trading);
        // The screen is closed only when the villager it was showing is among those gone.
        if (speakerGone || traderGone) CloseScreen();
    }
}
