/*
 * Holds the fixed story-scene table and the per-id rules that StoryLedger checks requests against.
 * StoryScene records say which quests a scene belongs to and how fast and far it reaches, and
 * StoryScenes finds one by id. StoryRules ties objective and quest ids to places, asks an
 * IStoryWorld whether a position is at that place, and gives each objective's minimum time. The
 * ledger's Start and Step use the place and time rules, and SceneAllowed reads the Quests,
 * AnyQuest and ByTicket fields.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Quests holds the quest ids that may ask for this scene. In StoryLedger.SceneAllowed a ByTicket
/// scene is always refused, and an AnyQuest scene is allowed whenever any quest is active or was
/// finished recently.
/// </summary>
public sealed record StoryScene(
    string Id,
    string[] Quests,
    float SpeedMetres,
    float RadiusMetres,
    float MaxSeconds,
    bool AnyQuest = false,
    bool ByTicket = false
);

/// <summary>
/// The calls a story scene can ask for, in the voxels of its own world.
/// </summary>
public static class StoryScenes
{
    public const float StoryRoadCutAwayMetres = 5000f;

    public const float EntryMetres = 60f;
    /// <summary>
    /// The window after a quest's finish in which its scenes may still be asked for: 900 seconds is
    /// 15 minutes, so with LastFinishedAt at 100, a request at 1000 passes and one at 1001 is
    /// refused.
    /// </summary>
    public const double AfterSeconds = 900d;
    public const double BucketSize = 10d;
    public const double RefillSeconds = 45d;

    /// <summary>
    /// MaxSeconds is written as minutes times sixty, so 30 * 60 is 1800 seconds. Find returns the
    /// first match, so a later entry with a repeated id could never be found.
    /// </summary>
    public static readonly IReadOnlyList<StoryScene> All =
    [
        new("shore", ["shipwrecked"], 14f, 150f, 30 * 60),
        new("pack", ["shipwrecked"], 14f, 200f, 30 * 60),
        new("skeleton", ["shipwrecked"], 14f, 200f, 30 * 60),
        new("meal", ["shipwrecked"], 14f, 200f, 20 * 60),
        new("wren", ["shipwrecked", "back_on_your_feet"], 14f, 200f, 30 * 60),
        new("farm", ["shipwrecked", "back_on_your_feet"], 14f, 300f, 40 * 60),
        new("road", ["back_on_your_feet"], 60f, 5000f, 40 * 60),
        new("incident", ["it_was_an_ambush"], 20f, 6000f, 40 * 60),
        new("raid", ["bandit_raid"], 14f, 400f, 40 * 60),
        new("payback", ["payback"], 20f, 8000f, 45 * 60),
        new("cutscene", [], 60f, 300f, 30 * 60, AnyQuest: true),
        new("worldboss", [], 60f, 300f, 45 * 60, ByTicket: true),
    ];

    public static StoryScene? Find(string id)
    {
        // A null id returns null here instead of walking the table.
        if (id == null) return null;
        foreach (var scene in All)
            if (scene.Id == id) return scene;
        return null;
    }

    /// <summary>How far a player can be in this many seconds at the speed the world works to.</summary>
    public static float ReachVoxels(StoryScene scene, double seconds, float fastestVoxels = 0)
        => WorldScale.ToVoxels(MathF.Max(scene.SpeedMetres, fastestVoxels / 2f) * (float)Math.Max(0, seconds) + scene.RadiusMetres);
}

/// <summary>
/// Ties an objective id to the place it is done: the beach, the town, or one's own farm.
/// </summary>
public static class StoryRules
{
    public const float BeachMetres = 320f;
    public const float TownMetres = 420f;
    public const float FarmMetres = 80f;

    /// <summary>
    /// Any id not listed, such as "harvest_flax", falls to Anywhere and so passes At with no world
    /// check.
    /// </summary>
    public static StoryPlace PlaceOf(string objectiveId) => objectiveId switch
    {
        "loot_the_chest" or "kill_the_pack" or "eat_something" or "defeat_the_skeleton" or "pair_the_shield"
            => StoryPlace.Beach,
        "cook_the_meat" or "board_the_wagon" or "follow_wren" or "gather_wood" or "bring_wren_the_linen" or "sleep_in_the_big_bed"
            => StoryPlace.Farm,
        "visit_the_old_mill" => StoryPlace.OldMill,
        "tell_the_mayor" or "see_the_armorer" or "learn_to_wield_stone" or "find_a_weaponsmith"
            or "bring_the_armorer_the_cloth" or "survive_the_raid" or "learn_to_wear_leather"
            => StoryPlace.Town,
        _ => StoryPlace.Anywhere,
    };

    /// <summary>Where a quest may be begun.</summary>
    public static StoryPlace StartPlaceOf(string questId) => questId switch
    {
        "shipwrecked" => StoryPlace.Beach,
        "bandit_raid" or "leather_and_stone" or "payback" => StoryPlace.Town,
        _ => StoryPlace.Anywhere,
    };

    /// <summary>
    /// A place passes outright when it is Anywhere or when no world is given. For example, a
    /// "kill_the_pack" step with a null world is not refused for its place.
    /// </summary>
    public static bool At(StoryPlace place, Vector3 feet, IStoryWorld? world)
        => place == StoryPlace.Anywhere || world == null || place switch
        {
            StoryPlace.Beach => world.NearBeach(feet),
            StoryPlace.Town => world.NearTown(feet),
            StoryPlace.Farm => world.NearFarm(feet),
            StoryPlace.OldMill => world.NearOldMill(feet),
            _ => true,
        };

    /// <summary>
    /// How long an objective has to take at the least, counted from the step before it.
    /// </summary>
    public static float MinSeconds(string objectiveId) => objectiveId switch
    {
        "sleep_in_the_big_bed" => 6f,
        "board_the_wagon" => 4f,
        "see_the_armorer" => 2f,
        "tell_the_mayor" => 3f,
        "learn_to_wield_stone" => 2f,
        "cook_the_meat" => 8f,
        "bring_wren_the_linen" => 2f,
        "bring_the_armorer_the_cloth" => 4f,
        "kill_the_pack" => 12f,
        "defeat_the_skeleton" => 8f,
        "survive_the_ambush" => 60f,
        "report_the_incident" => 20f,
        "fly_back_to_the_mayor" => 15f,
        "gather_wood" => 3f,
        "gather_linen_and_wool" => 12f,
        "survive_the_raid" => 100f,
        "harvest_flax" => 25f,
        "visit_the_old_mill" => 8f,
        "defeat_the_gunslinger" => 15f,
        "clear_the_bandit_camp" => 25f,
        "harvest_the_old_mills_flax" => 45f,
        "loot_the_chest" => 3f,
        "eat_something" => 2f,
        "pair_the_shield" => 2f,
        "follow_wren" => 12f,
        "mill_the_flax" => 10f,
        "learn_to_wear_leather" => 3f,
        "find_a_weaponsmith" => 10f,
        _ => 1f,
    };
}
