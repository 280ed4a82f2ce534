using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using System.Numerics;
using Intro = Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game
{
    private string? ObjectiveDetail()
    {
        if (_quests.Objective?.Id == "kill_the_pack")
            return $"{_quests.Progress} OF {3} DOWN";
        if (_quests.Objective?.Id == "harvest_the_old_mills_flax")
            return Intro.Gear.FlaxProgress(_quests.Progress);
        if (_quests.Objective?.Id == "gather_linen_and_wool" ||
            _quests.Objective?.Id == "bring_the_armorer_the_cloth" && !Intro.Gear.HasItAll(_player.MaterialCount))
            return Intro.Gear.Progress(_player.MaterialCount);
        if (_quests.Target == null) return null;

        var goal = _quests.Target.Value;
        var flat = new Vector2(goal.X - _player.Position.X, goal.Z - _player.Position.Z);
        // Only the flat XZ gap counts, so a goal above or below still reads as HERE within 2 m.
        var metres = flat.Length() * 0.5f;
        return metres < 2 ? "HERE" : $"{metres:F0} M AWAY";
    }

    private void QueueGuidePath()
    {
        if (_scene == null) return;
        // Cleared on every call, so any early return below leaves no ground quads from the last
        // frame.
        _scene.GroundQuads.Clear();
        if (_intro != null || _menuVista) return;   // the land is not there yet

        if (InWorldBossFight) return;
        QueueLandingEdge();
        QueueArenaEdge();
        QueueMarkerPath();

        if (_quests.Target is not { } goal || !_player.IsAlive || _dungeons.Inside != null)
            return;

        // The big one arriving is what the shot is FOR: no streaks over her head.
        if (StoryScenePlaying || _trailer is { HidePath: true }) return;

        // The streaks rise out of the ground and gather at the goal - goal and
        // breadcrumbs growing in the same instant would read as the same kind of thing.
        var reveal = _questCards.PathReveal;
        // At reveal 0 neither the streaks nor the ring are queued, so both appear together.
        if (reveal <= 0f) return;

        GuidePath.Marks(_player.Position, goal, _elapsed, reveal,
            PathGround(_player.Position, goal), _guideMarks);
        foreach (var mark in _guideMarks)
        {
            // Each mark is drawn twice: wide arms in the glow colour first, then narrower arms in
            // the core colour laid over them.
            var (a, b) = GuidePath.Arms(mark, 1.9f);
            GroundQuad(a, PathGlow, mark.Alpha);
            GroundQuad(b, PathGlow, mark.Alpha);

            var (csa, csb) = GuidePath.Arms(mark, 1.0f);
            GroundQuad(csa, PathCore, mark.Alpha);
            GroundQuad(csb, PathCore, mark.Alpha);
        }
        QueueGoalRing(goal, reveal, PathCore, PathGlow);
    }

    /// Clears the flora around the wreck chest, or where the tossed chest is headed.
    private void ScourAroundTheWreck()
    {
        _flora.Clearing = ScourOf(_wreckChest?.Position ?? _chestToss?.To);
    }

    /// The cleared patch around a point, as centre and sizes in voxels.
    internal static Vector4 ScourOf(Vector3? heart)
    {
        // With neither a chest nor a toss, a zero clearing is returned.
        if (heart is not { } at) return Vector4.Zero;
        return new Vector4(at.X, at.Z,
            WorldScale.ToVoxels(ScourMetres), WorldScale.ToVoxels(6f));
    }

    /// A trail laid in the flora from the player toward the quest goal, or the map marker.
    private void TreadGuideTrail()
    {
        var reveal = _questCards.PathReveal;
        var goal = _quests.Target;
        if (goal == null || reveal <= 0f)
        {
            // No quest goal showing: the map marker, faded in by its age.
            if (MapMarkerGoal is { } marked) { goal = marked; reveal = Math.Clamp(_mapMarkerAge / 0.8f, 0f, 1f); }
        }
        if (_intro != null || _menuVista || goal == null || reveal <= 0f || !_player.IsAlive || _dungeons.Inside != null)
        {
            _flora.TrailSize = Vector2.Zero;
            return;
        }

        // Up to a fixed reach toward the goal, grown in with the reveal.
        var from = new Vector2(_player.Position.X, _player.Position.Z);
        var offset = new Vector2(goal.Value.X, goal.Value.Z) - from;
        var span = offset.Length();
        var reach = WorldScale.ToVoxels(64f);
        var closing = span <= reach;
        // Inside the reach the trail runs the whole offset; beyond it, the unit direction times
        // the reach. Both are scaled by reveal, so at reveal 0.5 and a goal 10 voxels off the
        // trail ends 5 voxels out.
        var towards = from + (closing ? offset : offset / MathF.Max(span, 1e-3f) * reach) * reveal;

        _flora.Trail = new Vector4(from.X, from.Y, towards.X, towards.Y);
        _flora.TrailSize = new Vector2(WorldScale.ToVoxels(1f),
                                       closing && reveal >= 1f ? WorldScale.ToVoxels(1.85f) : 0f);
    }

    /// Footprints in the flora under the player while walking on the ground.
    private void TreadUnderfoot()
    {
        if (_intro != null || _menuVista || !_player.IsAlive || _player.Riding || !_player.OnGround) return;
        _flora.Tread.Step(_player.Position, _elapsed);
    }

    /// One flat quad on the ground, in one colour faded by alpha.
    private void GroundQuad(
        (Vector3, Vector3, Vector3, Vector3) q, Vector4 colour, float alpha)
    {
        // Only the alpha is scaled; the same colour goes to all four corners.
        colour.W *= alpha;
        _scene.GroundQuads.Add((q.Item1, q.Item2, q.Item3, q.Item4, colour, colour, colour, colour));
    }

    /// The end of the trail: a flat wide ring on the ground, turning, grown in on the
    /// course's reveal so it arrives with the streaks.
    private void QueueGoalRing(Vector3 goal, float reveal, Vector4 pathCore, Vector4 pathGlow)
    {
        Vector3 Point(float angle, float t)
        {
            var x = goal.X + MathF.Cos(angle) * t;
            var z = goal.Z + MathF.Sin(angle) * t;
            return new Vector3(x, SurfaceTopAt(x, z, goal.Y) + 0.07f, z);
        }

        var radius = GuidePath.RingRadius(_elapsed);
        var half = WorldScale.ToVoxels(0.07f);
        var width = WorldScale.ToVoxels(0.16f);

        var core = pathCore with { W = pathCore.W * reveal };
        // The soft edge has zero alpha, so each band fades from the glow at the ring to nothing at
        // its outer rim.
        var soft = pathGlow with { W = 0f };
        var glow = pathGlow with { W = pathGlow.W * reveal };
        // 32 segments, each about 11.25 degrees; each segment gets a soft inner band, the core
        // band and a soft outer band.
        const int points = 32;
        for (var i = 0; i < points; i++)
        {
            var a0 = i * MathF.Tau / points;
            var a1 = (i + 1) * MathF.Tau / points;

            var outerA = Point(a0, radius - half - width);
            var outerB = Point(a1, radius - half - width);
            var innerA = Point(a0, radius - half);
            var innerB = Point(a1, radius - half);
            var mainInnerA = Point(a0, radius + half);
            var mainInnerB = Point(a1, radius + half);
            var mainOuterA = Point(a0, radius + half + width);
            var mainOuterB = Point(a1, radius + half + width);

            _scene.GroundQuads.Add((outerA, outerB, innerB, innerA, soft, soft, glow, glow));
            _scene.GroundQuads.Add((innerA, innerB, mainInnerB, mainInnerA, core, core, core, core));
            _scene.GroundQuads.Add((mainInnerA, mainInnerB, mainOuterB, mainOuterA, glow, glow, soft, soft));
        }
    }

    /// The deck, the wall tops and a stair's lip all read as the ground they are laid on.
    private float SurfaceTopAt(float x, float z, float nearY)
    {
        var tx = (int)MathF.Floor(x);
        var tz = (int)MathF.Floor(z);
        // With no story footing near nearY, falls back to the plain ground top at this column.
        if (StoryFooting.GroundTop(_world, tx, tz, nearY) is not { } top) return GroundTopAt(x, z);
        for (var step = 0; step < TitleDetailChunks && _world.GetBlock(tx, top, tz) == BlockType.Water; top++, step++)
        {
        }
        return top;
    }

    private Func<float, float, float> PathGround(Vector3 feet, Vector3 goal)
    {
        var run = new Vector2(goal.X - feet.X, goal.Z - feet.Z);
        // Floored so a goal straight above or below the feet never divides by zero.
        var lengthSq = MathF.Max(run.LengthSquared(), 1e-4f);
        return (x, z) =>
        {
            // Projects the point onto the feet-to-goal run, clamped to 0..1, so the height hint
            // slides from the feet's Y at the start to the goal's Y at the end; a point beyond the
            // goal keeps the goal's Y.
            var reach = Math.Clamp(Vector2.Dot(new Vector2(x - feet.X, z - feet.Z), run) / lengthSq, 0f, 1f);
            return SurfaceTopAt(x, z, float.Lerp(feet.Y, goal.Y, reach));
        };
    }

    /// The farm's site while there is a farm, else the stored sites bar the mill's;
    /// then the old mill's site and one camp site, each at most once.
    private List<SavedStorySite> StorySitesToSave()
    {
        // With a farm, its site stands in for all stored sites; otherwise the mill's own sites are
        // left out here and the old mill is added once below.
        List<SavedStorySite> kept = _storyFarm is { } farm ? [farm.Site] : _storySites.Where(s => !StoryMills.Owns(s.Poi)).ToList();

        var beside = _storyMills?.Site("story_old_mill") ?? _storySites.FirstOrDefault(s => s.Poi == "story_old_mill");
        if (beside != null)
            kept.Add(beside);

        var here = _storyCamp ?? _storySites.FirstOrDefault(s => StoryCamp.Owns(s.Poi));
        // Any camp sites are removed first, so at most one camp site is saved, taken from the live
        // camp when there is one.
        kept.RemoveAll(s => StoryCamp.Owns(s.Poi));
        if (here != null)
            kept.Add(here);
        return kept;
    }

    /// The beach chest in an online world: the saved one, or one placed off the shared
    /// landing while that landing is sound.
    private Intro.WreckChest? OnlineWreckChest(SaveData save)
    {
        var saved = Intro.OnlineBeach.ChestFor(_quests, save.WreckChest, () =>
        {
            if (_online?.StoryWorld?.Landing is not { } landing || !landing.IsSound()) return null;
            var (at, dwell) = WreckChestSpot(landing.ToSite(), []);
            return (at, dwell);
        });
        return saved == null ? null : Intro.WreckChest.Restore(saved, []);
    }

    /// Starts the shipwreck quest on the beach chest when the character has no quest yet.
    private void BeginTheBeachQuestIfNone()
    {
        if (!Intro.OnlineBeach.QuestMissing(_quests, _wreckChest != null)) return;
        if (_wreckChest is not { } chest) return;

        if (Environment.GetEnvironmentVariable("BW_NO_INTRO") == "1") return;
        // The target is set only when Start succeeds; the log line below is written either way.
        if (_quests.Start(Quests.Shipwrecked, false))
            _quests.Target = chest.Position;
        Console.WriteLine("Quest: SHIPWRECKED had not begun for this character - it begins now.");
    }

    /// <summary>While the skeleton's run is on outside a dungeon and the player is near
    /// it, the land is kept quiet.</summary>
    private bool SkeletonHushesTheLand => _dungeons.Inside == null &&
        _skeleton is { Stage: not (SkeletonStage.None or SkeletonStage.Done) } run &&
        WolfPack.Near(run.Stage switch
        {
            SkeletonStage.Fight => WolfPack.Nearness.WhileStanding,
            SkeletonStage.Returning => WolfPack.Nearness.WhileLastSeen,
            _ => WolfPack.Nearness.Always,
        }, run.Bones is { IsAlive: true } b ? [b.Feet] : [], run.LastSeen, _player.Position);

    /// <summary>After the pack: a skeleton is due.</summary>
    private void QueueSkeleton()
    {
        if (_skeleton != null) return;
        _skeleton = new SkeletonRun(SkeletonStage.Due);
        Console.WriteLine("Quest: the wolf pack is down - a skeleton heard the howling, and is coming.");
    }

    private void ResetSkeleton()
    {
        _skeleton = null;
        // Unhooked before hooking so that repeated resets never leave the handler attached twice.
        _entities.MobKilled -= OnSkeletonKilled;
        _entities.MobKilled += OnSkeletonKilled;
    }

    private void OnSkeletonKilled(Mob mob)
    {
        // Only the run's own skeleton counts; other kills are ignored.
        if (_skeleton is { } run && ReferenceEquals(run.Bones, mob)) run.Down = true;
    }

    private void TickSkeleton(float dt)
    {
        if (_skeleton is not { } run) return;
        run.Clock += dt;
        if (run.Bones is { IsAlive: true } bones) run.LastSeen = bones.Feet;

        // Held, not just declared: every other mob - the wolves in their circle most of all -
        // would close the distance while the skeleton thinks.
        if (run.Stage != SkeletonStage.None && run.Stage != SkeletonStage.Done)
        {
            var held = SkeletonHushesTheLand;
            // Spawns stay off while the skeleton hushes the land, and always inside a dungeon.
            _entities.SuppressWildSpawns = held || _dungeons.Inside != null;
            if (held) KeepTheLandQuiet(run, dt, run.Bones is { } b ? [b] : []);
        }

        // It was chasing, and it is gone: it turns back to where it was last seen.
        if (run.Stage is > SkeletonStage.None and < SkeletonStage.Done and not (SkeletonStage.Due or SkeletonStage.Returning) && _player.IsAlive &&
            !run.Down && (run.Bones is not { } b3 || !_entities.Mobs.Contains(b3)))
        {
            run.Bones = null;
            run.Enter(SkeletonStage.Returning);
        }

        switch (run.Stage)
        {
            case SkeletonStage.Due: TickSkeletonDue(run, dt); break;
            case SkeletonStage.Scene: TickSkeletonScene(run, dt); break;
            case SkeletonStage.Approach: TickSkeletonApproach(run, dt); break;
            case SkeletonStage.Leap: TickSkeletonLeap(run); break;
            case SkeletonStage.Slam: TickSkeletonSlam(run); break;
            case SkeletonStage.Returning: TickSkeletonReturning(run, dt); break;
        }

        if (!LessonHeld) KeepTheSkeletonOnItsFeet(run, dt);

        // Finished once, after the stage tick, so a kill in any stage ends the run.
        if (run.Down && run.Stage != SkeletonStage.Done) FinishSkeleton(run);
    }

    private void KeepTheSkeletonOnItsFeet(SkeletonRun run, float dt)
    {
        if (run.Bones is not { } b || run.Stage is SkeletonStage.None or SkeletonStage.Done) return;
        float? max = run.Stage switch
        {
            SkeletonStage.Approach => 7f,
            SkeletonStage.Fight when !b.Scripted => b.Kind.AttackRangeMetres + IsleJumpSnap,
            _ => null,
        };
        KeepOnItsFeet(run, b, dt, max);
    }

    private void TickSkeletonDue(SkeletonRun run, float dt)
    {
        // The skeleton waits at least 3 s after being queued, and longer if the story is busy.
        if (run.Clock < 3f || !FreeForTheStory()) return;

        if (FindStoryDen(run, dt, SkeletonFight.DenMetres, SkeletonKind) is not { } den) return;

        BeginSkeletonScene(run, den);
    }

    private void BeginSkeletonScene(SkeletonRun run, Den den)
    {
        // From here the mind owns every mob: wolves standing by the rail must NOT walk up
        // and have it out while the cut holds it.
        _entities.SuppressWildSpawns = true;
        SweepForStory([]);
        den = SettleDen(den, SkeletonKind);
        run.Bones = SpawnSkeleton(den.Lead, den.Toward);
        run.Den = den;
        (run.Watching, run.ComingEye) = WolfPack.Shots(den, _player.Position,
            SurfaceTopAt, IsCameraBlocked);
        run.Rattled = false;
        _player.HoldBlock(false);
        run.Enter(SkeletonStage.Scene);
        Console.WriteLine($"Quest: the skeleton comes - " +
            $"watching from {WolfPack.FlatMetres(den.Lead, _player.Position):F0} m.");
    }

    /// <summary>The skeleton kind - resolved once, for the cut, the bones and the label.</summary>
    private MobKind SkeletonKind => _entities.ResolveNamed("skeleton") ?? MobKind.Skeleton;
}
