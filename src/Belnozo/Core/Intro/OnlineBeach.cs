using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>What the guide's own <c>shipwrecked</c> quest and chest ask of the game in a shared world, settled from the quest's own progress alone.</summary>
public static class OnlineBeach
{
    /// <summary>Whether the story's chest has been opened to its end - the quest has either finished or moved past its first step.</summary>
    public static bool LootDone(QuestKeeper quests) => quests.Finished("shipwrecked") || quests.IsOn("shipwrecked") && quests.Step >= 1;

    /// <summary>The chest for the guide - a copy of <paramref name="kept"/> where one was kept, or the one <paramref name="derive"/> finds where nothing is kept, opened and looted as far as the quest says. Null where no chest stands.</summary>
    public static SavedWreckChest? ChestFor(QuestKeeper quests, SavedWreckChest? kept, Func<(Vector3 Foot, int Rotation)?> derive)
    {
        // The loot state comes from the quest alone, so a kept chest's own Opened and Looted flags
        // are replaced rather than trusted.
        var looted = LootDone(quests);
        if (kept is { } saved) return new SavedWreckChest { X = saved.X, Y = saved.Y, Z = saved.Z, Rotation = saved.Rotation, Opened = looted, Looted = looted };
        // The kept chest wins and derive is never called; when there is no kept chest and derive
        // finds nothing, no chest stands.
        if (derive() is not (var foot, var rotation)) return null;
        // The chest is placed at the foot that derive found, with opened and looted set to match
        // the quest.
        return new SavedWreckChest { X = foot.X, Y = foot.Y, Z = foot.Z, Rotation = rotation, Opened = looted, Looted = looted };
    }

    /// <summary>True when a chest stands, no quest is active and <c>shipwrecked</c> is not finished.</summary>
    public static bool QuestMissing(QuestKeeper quests, bool chestStands) => chestStands && quests.Active is null && !quests.Finished("shipwrecked");
}
