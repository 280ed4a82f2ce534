using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>
/// Where a player stood as a fight began — the scene, their feet, facing, camera yaw, quests and kit —
/// so a save can put them back there.
/// </summary>
public sealed record FreePoint(string Scene, Vector3 Feet, float Facing, float CameraYaw, IReadOnlyList<SavedQuest> Quests, CaptainsKit Kit)
{
    /// <summary>
    /// Quests are copied one by one, so the page does not share entries with the live quest list. A
    /// null kit saves as no kit.
    /// </summary>
    public SavedFreePoint ToSaved() => new()
    {
        Scene = Scene, X = Feet.X, Y = Feet.Y, Z = Feet.Z, Facing = Facing, CameraYaw = CameraYaw,
        Quests = [.. Quests.Select(q => new SavedQuest { Id = q.Id, Step = q.Step, Progress = q.Progress, Waiting = q.Waiting, Paid = q.Paid })],
        Kit = Kit?.ToSaved(Scene),
    };
}

/// <summary>The one page, as the save keeps it.</summary>
public sealed class SavedFreePoint
{
    public string Scene { get; set; } = "";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Facing { get; set; }
    public float CameraYaw { get; set; }
    public List<SavedQuest> Quests { get; set; } = [];

    /// <summary>The fight's kit.</summary>
    public SavedFightKit Kit { get; set; }
}

/// <summary>
/// A fight read off the quests the save already carries.
/// </summary>
public static class FightPoints
{
    /// <summary>The quests the intro fights.</summary>
    public static readonly string[] FightObjectives = ["clear_the_bandit_camp", "defeat_the_gunslinger", "survive_the_raid", "survive_the_ambush"];

    /// <summary>Is this quest one the intro fights?</summary>
    public static bool IsFightObjective(string objectiveId) => objectiveId is not null && Array.IndexOf(FightObjectives, objectiveId) >= 0;

    /// <summary>
    /// Is the player <em>in</em> a fight? That is the active objective, or else the next one being offered.
    /// </summary>
    public static bool InAFight(QuestKeeper quests) => IsFightObjective((quests.Objective ?? quests.Next)?.Id);

    /// <summary>The quests as they stand, without those waiting at their first step.</summary>
    public static List<SavedQuest> FreeQuests(QuestKeeper quests)
    {
        var list = new List<SavedQuest>();
        quests.CaptureTo(list);
        // A quest at step 0 that is still waiting has only been offered, so it is left off the
        // page and its arrival later does not count as progress.
        list.RemoveAll(q => q.Step == 0 && q.Waiting);
        return list;
    }

    /// <summary>Have the quests moved on since this snapshot?</summary>
    public static bool NothingPaidSince(IReadOnlyList<SavedQuest> free, QuestKeeper now)
    {
        var come = new List<SavedQuest>();
        now.CaptureTo(come);
        // The completed quests (step -1) must be the same set.
        if (!new HashSet<string>(free.Where(q => q.Step == -1).Select(q => q.Id)).SetEquals(
                come.Where(q => q.Step == -1).Select(q => q.Id)))
            return false;
        // So must the quests at step -3.
        if (!new HashSet<string>(free.Where(q => q.Step == -3).Select(q => q.Id)).SetEquals(
                come.Where(q => q.Step == -3).Select(q => q.Id)))
            return false;
        // Only the first quest at step zero or beyond is compared, so a snapshot is taken to hold
        // at most one quest in progress.
        var was = free.FirstOrDefault(q => q.Step >= 0);
        var cameNow = come.FirstOrDefault(q => q.Step >= 0);
        // With none in progress now, nothing has moved only if none was in progress at the
        // snapshot either.
        if (cameNow is null) return was is null;
        // A quest that turned up at step 0 since the snapshot is only newly taken up, not paid, so
        // the page still applies.
        if (was is null) return cameNow.Step == 0;
        return was.Id == cameNow.Id && was.Step == cameNow.Step;
    }

    /// <summary>
    /// Is there a page left to stand on, against the quests as they are this minute? Both conditions:
    /// you are in a fight, and the quests have not moved on since the page was taken.
    /// </summary>
    public static bool Applies(FreePoint point, QuestKeeper quests) =>
        point is not null && InAFight(quests) && NothingPaidSince(point.Quests, quests);

    /// <summary>Is this quest complete in these quests?</summary>
    public static bool Over(IReadOnlyList<SavedQuest> quests, string questId)
    {
        return quests.Any(q => q.Id == questId && q.Step == -1);
    }

    /// <summary>
    /// Put the player on their page: position, facing, camera and quests go back as the page left them,
    /// the ambush is dropped unless "back_on_your_feet" was complete, and the page is cleared.
    /// Returns the page's kit, if it kept one.
    /// </summary>
    public static CaptainsKit Rewind(SaveData save)
    {
        // Without a page there is nothing to rewind, and the save is left untouched.
        if (save.FightPoint is not { } page) return null;
        save.Player.X = page.X; save.Player.Y = page.Y; save.Player.Z = page.Z;
        save.Player.Facing = page.Facing;
        save.Camera.Yaw = page.CameraYaw;
        // The page's quests are copied, so the save and the page never share entries.
        save.Quests = [.. page.Quests.Select(q => new SavedQuest
            { Id = q.Id, Step = q.Step, Progress = q.Progress, Waiting = q.Waiting, Paid = q.Paid })];
        // This reads the page's quests, not the save's current ones, so an ambush is kept only if
        // the page itself had back_on_your_feet complete.
        if (!Over(page.Quests, "back_on_your_feet")) save.Ambush = null;
        // Clearing the page makes a second rewind a no-op until a new page is frozen.
        save.FightPoint = null;
        return page.Kit is not { } kit ? null : CaptainsKit.FromSaved(kit);
    }
}

/// <summary>
/// Follows where the player is outside a scene, and freezes that place as a page once a scene starts.
/// </summary>
public sealed class FreeTracker
{
    public FreePoint Frozen { get; private set; }
    List<SavedQuest> _quests = [];
    Vector3 _feet;
    float _facing;
    float _yaw;
    bool _followed;

    /// <summary>One frame: with no scene the player is followed; once a scene starts, the last place followed is frozen.</summary>
    public void Tick(string scene, Vector3 feet, float facing, float cameraYaw, QuestKeeper quests, Func<CaptainsKit> kit)
    {
        // Following the player also clears any frozen page, so the next scene freezes a fresh one.
        if (scene is null) { Frozen = null; _feet = feet; _facing = facing; _yaw = cameraYaw; _quests = FightPoints.FreeQuests(quests); _followed = true; return; }
        // The page is frozen only once per scene and only after at least one free frame, so a
        // scene that is already running when tracking starts, or after Reset, never freezes a
        // page. The kit is asked for only at that moment.
        if (Frozen is null && _followed) Frozen = new FreePoint(scene, _feet, _facing, _yaw, _quests, kit());
    }

    /// <summary>A step is done: the frozen page moves to where the player is now.</summary>
    public void StepDone(Vector3 feet, float facing, float cameraYaw, QuestKeeper quests, Func<CaptainsKit> kit)
    {
        // Without a frozen page a finished step moves nothing.
        if (Frozen is not { } page) return;
        Frozen = page with { Feet = feet, Facing = facing, CameraYaw = cameraYaw, Quests = FightPoints.FreeQuests(quests), Kit = kit() };
    }

    /// <summary>Forget the page and everything followed.</summary>
    public void Reset() { Frozen = null; _followed = false; _quests = []; }
}
