using System;
using System.Numerics;
using Belnozo;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The stages of the skeleton's fight.</summary>
public enum SkeletonStage
{
    None,
    Due,
    Arrived,
    Faceoff,
    Fallen,
    Rattled,
    Leaping,
    Exchange,
    Slam,
    Winded,
    FlyingFall,
    Wreck,
    Returning,
    Owed,
    Again,
    Scene,
    Approach,
    Leap,
    DodgeLesson,
    Fight,
    Done,

    /// <summary>The cutscene the reckoning opens on: the same stage as <see cref="Due"/>.</summary>
    Cutscene = Due,
}

/// <summary>The skeleton's quest run: its stage and what the fight has recorded so far.</summary>
public sealed class SkeletonRun : StoryRun
{
    public SkeletonRun(SkeletonStage stage) => Stage = stage;
    public SkeletonStage Stage { get; private set; }

    /// <summary>
    /// Entering a stage also calls Restart, so each stage begins from a fresh run state rather than
    /// carrying over the previous stage's progress.
    /// </summary>
    public void Enter(SkeletonStage next)
    {
        Stage = next;
        Restart();
    }

    public Mob Bones { get; set; }
    public bool Down { get; set; }
    public bool Rattled { get; set; }
    public int Tries { get; set; }
    /// <summary>Health of the bones when the dodge was offered.</summary>
    public float HealthAtDodge { get; set; }
    public bool Judged { get; set; }
    public bool Taught { get; set; }
}

/// <summary>The skeleton's fight, stated as numbers and moments the tests can ask of without a window or a generated world.</summary>
public static class SkeletonFight
{
    /// <summary>Seconds before the reckoning is due.</summary>
    public const float DueSeconds = 3f;

    /// <summary>The health fraction the skeleton collapses at.</summary>
    public const float RattleAt = 0.35f;

    /// <summary>How far the bones walk each second, in metres, not voxels.</summary>
    public const float StrideMetresPerSecond = 2.2f;

    public const float HealthScale = 0.6f;
    public const float DamageScale = 0.5f;

    /// <summary>The leap closes from this far away, in metres, not voxels.</summary>
    public const float LeapFromMetres = 7f;
    public const float LeapNearestMetres = 3f;
    /// <summary>The leap ends here, in metres, not voxels.</summary>
    public const float BackOffMetres = 4.5f;
    public const float ApproachGiveUpSeconds = 30f;
    /// <summary>The fight is caught so many times and no more.</summary>
    public const int MostTries = 3;
    /// <summary>Seconds before the slam during which the dodge window is open.</summary>
    public const float FreezeBeforeSlamSeconds = 0.38f;

    public const string DodgedWord = "DODGED";

    /// <summary>
    /// Converts metres to voxels, so reaches stated in metres can be compared with heights measured
    /// in voxels.
    /// </summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);
    
    /// <summary>A ring's health and damage scaled down; its speed is kept.</summary>
    public static (float Health, float Damage, float Speed) Scales((float Health, float Damage, float Speed) ring) => (ring.Health * HealthScale, ring.Damage * DamageScale, ring.Speed);

    /// <summary>The stages in which the fight holds the player.</summary>
    public static bool HoldsThePlayer(SkeletonStage stage) => stage is SkeletonStage.Approach or SkeletonStage.Leap or SkeletonStage.Slam;
    /// <summary>The stages in which the wreck is hidden: the dodge lesson and the slam it leads into.</summary>
    public static bool HidesTheWreck(SkeletonStage stage) => stage is SkeletonStage.DodgeLesson or SkeletonStage.Slam;

    /// <summary>The take-off and slam moments of the leap in seconds, read from the clip rather than trusted - a missing or unordered moment is nothing happening.</summary>
    public static (float Takeoff, float Slam)? Moments(AnimationClip leap)
    {
        // The clip stores its moments as fractions of its length, and the conditional access turns
        // a null clip into two missing moments.
        float? takeoff = leap?.Moment("takeoff");
        float? slam = leap?.Moment("slam");
        // A slam at or before the take-off counts as no leap at all, as does a missing moment.
        if (!takeoff.HasValue || !slam.HasValue || slam.Value <= takeoff.Value) return null;
        // Fractions 0.25 and 0.75 of a 2-second clip give (0.5, 1.5) seconds.
        return (takeoff.Value * leap!.Duration, slam.Value * leap.Duration);
    }

    /// <summary>Whether the leap is held for the dodge: airborne and inside the window just before the slam.</summary>
    public static bool HoldsForDodge(float elapsed, float slamSeconds, bool airborne) => airborne && elapsed >= slamSeconds - FreezeBeforeSlamSeconds && elapsed < slamSeconds;

    
    /// <summary>The back-flip's direction: opposite to the facing.</summary>
    public static Vector3 BackFlip(float facingYaw) => -new Vector3(MathF.Cos(facingYaw), 0, MathF.Sin(facingYaw));

    /// <summary>The slam's reach: four metres, or 0.8 of the caster's height if that is more.</summary>
    public static float SlamReachVoxels(float casterHeight) => MathF.Max(V(4f), casterHeight * 0.8f);

    /// <summary>The run a saved quest state restores to, or null when there is none.</summary>
    public static SkeletonRun? Restored(QuestKeeper quests) =>
        quests.Next?.Id == "defeat_the_skeleton" ? new SkeletonRun(SkeletonStage.Due) { Clock = 1.5f }
            : quests.Objective?.Id == "defeat_the_skeleton" ? new SkeletonRun(SkeletonStage.Returning) { Taught = true }
            : null;

    public static readonly float[] DenMetres = { 28f, 24f, 32f, 20f, 16f };
}
