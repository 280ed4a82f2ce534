/*
 * Gathers what the story runs share: which scene is playing (a wolf pack's or the skeleton's, the
 * Wren pair scene, or a lingering cutscene), and from that whether the controls, the camera and
 * the land's wild spawns are held. The camera is set in two passes each frame:
 * StoryViewBeforeFollow aims yaw and pitch before the follow camera moves, then
 * StoryViewAfterFollow overwrites position, angles and field of view whenever a scene pose exists.
 * Den searches widen the longer they run, and every spot a creature is put on is settled onto
 * clear ground through StoryFooting. While a scene hushes the land, KeepTheScenesClear turns wild
 * spawns off and dismisses creatures on a half-second beat.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>What every part of the story shares: the scene in hand, the story's holds on the captain
/// and the land, its dens and footing for its creatures, and the sweep that keeps its scenes clear.</summary>
public sealed partial class Game
{
    /// The scene in hand, whoever it is for - a pack and the skeleton hold on the air they were first
    /// seen in, not wherever the player has walked to since (STORY_SCENES.md, The shared air).
    (CameraPose Pose, Vector3 ComingEye, Mob Who, float Clock)? CurrentScene
        => _pack is { Stage: PackStage.Scene, Lead: { } lead } pack
            ? (pack.Watching, pack.ComingEye, lead, pack.Clock)
            : _skeleton is { Stage: SkeletonStage.Scene, Bones: { } bones } bones_run
                ? (bones_run.Watching, bones_run.ComingEye, bones, bones_run.Clock)
                : null;
    bool StoryScenePlaying => CurrentScene is not null || WrenScenePlaying || _cutscene is not null;

    (string Line, bool Starts, string? Ask)? StoryLineFor(Villager person)
    {
        // Offers are tried in a fixed order, so a villager holding several gives the journey's
        // line first; the middle value says whether the line starts something: for the journey it
        // follows JourneyMarked, for the raid it is always true and carries an extra ask.
        if (JourneyOffer(person) is { } journey) return (journey, JourneyMarked, null);
        if (IncidentOffer(person) is { } incident) return (incident, false, null);
        if (GearOffer(person) is { } gear) return (gear, false, null);
        if (RaidOffer(person) is { } raid) return (raid, true, "YOU'LL WANT TO MAKE SURE YOU HAVE FOOD.");
        // Only that exact question text counts as starting the leather offer; any other leather
        // line does not.
        if (LeatherOffer(person) is { } leather)
            return (leather, leather == "IS THERE ANYTHING ELSE I SHOULD KNOW?", null);
        return null;
    }

    /// <summary>Opens a lingering cutscene. The game's other holds are built on it.</summary>
    Cutscene OpenCutscene(string name)
    {
        _cutscene = new Cutscene(name);
        _player.HoldBlock(false);
        Console.WriteLine("Story: the " + name + " cutscene opens.");
        return _cutscene;
    }

    float StoryTimeScale => _storyTimeScale;

    bool StoryHoldsControls => StoryScenePlaying || LessonHeld || StoryHoldsThePlayer;
    bool StoryHoldsThePlayer => StoryThreat is not null;
    bool WreckHidden => LessonHeld
        || _pack is { } pack && WolfPack.HidesTheWreck(pack.Stage)
        || _skeleton is { } bone && SkeletonFight.HidesTheWreck(bone.Stage);

    Mob? StoryThreat
    {
        get
        {
            // The pack's lead wins over the skeleton; a dead creature, or a stage that does not
            // hold the player, gives null, which also frees StoryHoldsThePlayer.
            if (_pack is { } pack && pack.Lead is { IsAlive: true } lead && WolfPack.HoldsThePlayer(pack.Stage)) return lead;
            if (_skeleton is { } bone && bone.Bones is { IsAlive: true } who && SkeletonFight.HoldsThePlayer(bone.Stage)) return who;
            return null;
        }
    }

    bool StoryHushesTheLand => PackHushesTheLand || SkeletonHushesTheLand || WrenHushesTheLand || LandingHushes
        || SceneHushesTheLand || WorldBossHushesTheLand || FarmHushesTheLand;

    bool StoryCallsTheFight => PackHushesTheLand || SkeletonHushesTheLand;

    Vector3 PlayerEye => _player.Position + Vector3.UnitY * (Player.Height * 0.78f);

    Vector3 CameraPivot => _player.VisualFeet + Vector3.UnitY * (Player.Height * 0.78f + _rideCameraLift);

    /// <summary>
    /// The branches are tried in order and the first that matches returns, so a playing scene
    /// outranks the Wren scene, which outranks a cutscene subject, then a hold's turn, then a live
    /// threat.
    /// </summary>
    void StoryViewBeforeFollow(float dt)
    {
        if (CurrentScene is { } setting)
        {
            (_camera.Yaw, _camera.Pitch) = WolfPack.ViewToward(PlayerEye, setting.Who.Position);
            return;
        }
        if (WrenScenePlaying && _wren?.Girl is { } girl)
        {
            (_camera.Yaw, _camera.Pitch) = WolfPack.ViewToward(PlayerEye, girl.Position);
            return;
        }
        if (_cutscene is { Subject: { } subject })
        {
            (_camera.Yaw, _camera.Pitch) = WolfPack.ViewToward(PlayerEye, subject);
            return;
        }
        if (_hold is { } hold)
        {
            (_camera.Yaw, _camera.Pitch) = WolfPack.Turned(hold.TurnFrom, hold.TurnTo, hold.HeldFor);
            return;
        }
        if (StoryThreat is { } threat)
        {
            var aim = WolfPack.CrosshairOn(CameraPivot, threat.Position, _camera.BoomLength, _camera.ShoulderOffset);
            // Only the threat branch eases in: with dt of 1/60 s the pull is 1 - e^(-5/60), about
            // 0.08, so roughly 8% of the gap closes each frame whatever the frame rate.
            var pull = 1f - MathF.Exp(-5f * MathF.Max(0f, dt));
            // Wrap keeps the yaw step on the short way round, and the facing follows the camera so
            // the captain turns with it.
            _camera.Yaw += Core.Intro.CameraPose.Wrap(aim.yaw - _camera.Yaw) * pull;
            _camera.Pitch = float.Lerp(_camera.Pitch, aim.pitch, pull);
            _facingYaw = _camera.Yaw;
        }
    }

    void StoryViewAfterFollow()
    {
        var frame = CurrentScene is { } setting
            ? WolfPack.ScenePose(setting.Pose, setting.ComingEye, setting.Who.Position, setting.Clock)
            : WrenScenePlaying && _wren is { } pairScene
            ? Core.Intro.WrenScene.ScenePose(pairScene, pairScene.SceneClock, pairScene.Girl?.Position)
            : _cutscene is { Closing: false } lingering
                ? (Core.Intro.CameraPose?)lingering.Pose
                : null;
        // With no scene pose, the field of view goes back to 70 only if a story had set it, so
        // other changes to it are not undone every frame.
        if (frame is not { } f)
        {
            if (_storyLens) _camera.FovDegrees = 70f;
            _storyLens = false;
            return;
        }
        _camera.Position = f.Eye;
        _camera.Yaw = f.Yaw;
        _camera.Pitch = f.Pitch;
        // Pitch is clamped after the pose's pitch is taken, so a pose cannot tilt the camera past
        // its limits.
        _camera.ClampPitch();
        _camera.FovDegrees = f.Fov;
        _storyLens = true;
    }

    void DrawStoryOverlay(int w, int h)
    {
        if (_screen != Screen.None) return;

        if (_cutscene is { } lingering) { lingering.Draw(_widgets.Ui, w, h, LetterboxShare); return; }
        if (WrenScenePlaying && _wren is { } pairScene) { DrawWrenOverlay(pairScene, w, h); return; }
        // Deconstructs the current scene to take only its clock; with no scene there is nothing to
        // draw.
        if (CurrentScene is not var (_, _, _, clock)) return;

        var share = WolfPack.Bars(clock);
        if (share <= 0f) return;

        // Both bars share one height: LetterboxShare of the screen scaled by Bars(clock), so at a
        // share of 0.5 each bar is half its full height.
        var each = h * LetterboxShare * share;

        var black = new Vector4(0f, 0f, 0f, 1f);
        _widgets.Ui.Rect(0, 0, w, each, black);
        _widgets.Ui.Rect(0, h - each, w, each, black);
    }

    /// <summary>The pair scene's letterbox - short bars that climb with it - and its line.</summary>
    void DrawWrenOverlay(WrenRun wren, int w, int h)
    {
        // A smoothstep over the first 0.35 s: at a clock of 0.175 s appear is 0.5 and stays 0.5;
        // at 0.1 s it is 0.286, eased to about 0.2.
        var appear = Math.Clamp(wren.SceneClock / 0.35f, 0f, 1f);
        appear = appear * appear * (3f - 2f * appear);
        var top = h * LetterboxShare * appear;
        // The bottom bar is at least 206 pixels tall when full, and the talk line is drawn in the
        // space above it.
        var bottom = MathF.Max(h * LetterboxShare, 206f) * appear;
        var black = new Vector4(0f, 0f, 0f, 1f);
        _widgets.Ui.Rect(0, 0, w, top, black);
        _widgets.Ui.Rect(0, h - bottom, w, bottom, black);
        wren.Talk?.Draw(_widgets.Ui, w, h - bottom, appear, wren.SceneClock);
    }

    bool FreeForTheStory() => _player.IsAlive && _vehicles.Riding is null && _dungeons.Inside is null;

    /// <summary>
    /// Looks at most twice a second. The run's own rings are tried first; after 8 s of seeking the
    /// return rings too; after 16 s LastResortDen, which always gives a den. Seeking is not reset
    /// here.
    /// </summary>
    Den? FindStoryDen(StoryRun run, float dt, IReadOnlyList<float> rings, MobKind body)
    {
        run.Seeking += dt;
        if (run.Seeking < run.NextLook) return null;
        run.NextLook = run.Seeking + 0.5f;

        if (ChooseStoryDen(rings, body) is { } den) return den;
        var wider = run.Seeking > 8f ? ChooseStoryDen(WolfPack.ReturnMetres, body) : null;
        if (wider is { } widerDen) return widerDen;
        return run.Seeking > 16f ? LastResortDen(body) : null;
    }

    Den? ChooseStoryDen(IReadOnlyList<float> rings, MobKind body)
        => WolfPack.ChooseDen(_player.Position, rings,
            (x, z, y) => SurfaceTopAt(x, z, y),
            IsWetAt,
            IsCameraBlocked,
            (x, z) => _world.IsLoaded((int)MathF.Floor(x), (int)MathF.Floor(_player.Position.Y), (int)MathF.Floor(z)),
            feet => StoryFooting.StandsClear(_world, feet, body.Width, body.Height));

    /// <summary>
    /// Puts the lead 10 m ahead along the camera's flat forward, facing back toward the player,
    /// with the two flanks 2.4 m to either side and 1.4 m farther off; each point's height is taken
    /// from the surface.
    /// </summary>
    Den LastResortDen(MobKind body)
    {
        var ahead = _camera.FlatForward;
        var lead = _player.Position + ahead * WorldScale.ToVoxels(10f);
        lead.Y = SurfaceTopAt(lead.X, lead.Z, _player.Position.Y);
        var toward = -ahead;
        var side = new Vector3(-toward.Z, 0f, toward.X);
        var left = lead + side * -WorldScale.ToVoxels(2.4f) - toward * WorldScale.ToVoxels(1.4f);
        var right = lead + side * WorldScale.ToVoxels(2.4f) - toward * WorldScale.ToVoxels(1.4f);
        left.Y = SurfaceTopAt(left.X, left.Z, lead.Y);
        right.Y = SurfaceTopAt(right.X, right.Z, lead.Y);
        return SettleDen(new Den(lead, left, right, toward, side), body);
    }

    Den SettleDen(Den den, MobKind body)
    {
        var settled = den with
        {
            Lead = SettleFeet(den.Lead, body),
            Left = SettleFeet(den.Left, body),
            Right = SettleFeet(den.Right, body),
        };
        return settled;
    }

    Vector3 SettleFeet(Vector3 feet, MobKind body)
    {
        // Feet already standing clear are kept; otherwise a clear spot within 6 is searched for,
        // and failing that the original feet are used.
        if (StoryFooting.StandsClear(_world, feet, body.Width, body.Height)) return feet;
        return StoryFooting.ClearSpotNear(_world, feet, body.Width, body.Height, 6f, _player.Position, IsWetAt) ?? feet;
    }

    bool SceneHushesTheLand
    {
        get
        {
            // Inside a dungeon no scene hushes the land, whatever is playing.
            if (_dungeons.Inside is null && (StoryScenePlaying || FarmStoryHolds || _journey?.Stage is JourneyStage.Fight || AftermathHolds || RaidHolds)) return true;
            return false;
        }
    }

    /// <summary>Over the grave and out yet - the reveal has spoken and the song's flourish is not.</summary>
    bool AftermathHolds => _journey is { Stage: JourneyStage.Done, Ambush: { } aftermath }
        && (aftermath.AftermathQuiet > 0f || aftermath.SongPlaysOut);

    bool FarmStoryHolds => _supper is { Stage: not SupperStage.Done }
        || _journey?.Stage is JourneyStage.Talk or (>= JourneyStage.Ward and <= JourneyStage.Watch);

    void KeepOnItsFeet(StoryRun run, Mob mob, float dt, float? closeMetres)
    {
        // A dead creature, or one no longer among the mobs, has its watch dropped so the
        // dictionary does not hold it.
        if (!mob.IsAlive || !_entities.Mobs.Contains(mob)) { run.Footing.Remove(mob); return; }
        if (!run.Footing.TryGetValue(mob, out var watch))
        {
            watch = new FootWatch { Anchor = mob.Feet };
            run.Footing[mob] = watch;
        }
        var player = _player.Position;
        var dist = WolfPack.FlatMetres(mob.Feet, player);
        // The close-up push applies only when a distance is given, the player is alive and farther
        // off than that, and the creature is scripted or within its aggro range.
        var closeUp = closeMetres is { } near && _player.IsAlive && dist > near
                      && (mob.Scripted || dist <= mob.Kind.AggroRangeMetres);
        var trouble = StoryFooting.Watch(watch, _world, mob, dt, closeUp);
        if (trouble is FootTrouble.None) return;

        // Up a tree it is brought down; otherwise it is moved nearer the player, to within the
        // close distance plus IsleJumpSnap.
        var spot = trouble is FootTrouble.UpATree
            ? StoryFooting.DownFrom(_world, mob.Feet, mob.Kind.Width, mob.Kind.Height, player, IsWetAt)
            : StoryFooting.Nearer(_world, mob.Feet, player, closeMetres!.Value + IsleJumpSnap,
                mob.Kind.Width, mob.Kind.Height, IsWetAt);
        if (spot is { } where)
        {
            // Half the height difference is logged as metres; feet at 20 set down at 16 log as 2.0
            // m lower, a negative value as higher.
            var gone = (mob.Feet.Y - where.Y) * 0.5f;
            Console.WriteLine($"Story: the {mob.Kind.Name.ToLowerInvariant()} was {(trouble is FootTrouble.UpATree ? "up a tree" : "getting nowhere")} " +
                              $"{WolfPack.FlatMetres(mob.Feet, player):F1} m from the player - set down clear {WolfPack.FlatMetres(where, player):F1} m " +
                              $"from them, {MathF.Abs(gone):F1} m {(gone >= 0f ? "lower" : "higher")}.");
            mob.PlaceFeet(where + Vector3.UnitY * 0.05f);
        }
        // The watch restarts from wherever the feet now are, moved or not, so the next trouble is
        // judged from here.
        watch.Reset(mob.Feet);
    }

    void KeepTheLandQuiet(StoryRun run, float dt, IReadOnlyCollection<Mob> keep)
    {
        // Sweeps at most every 0.5 s; the first sweep waits for SweepIn to run down.
        run.SweepIn -= dt;
        if (run.SweepIn > 0f) return;
        run.SweepIn = 0.5f;
        SweepForStory(keep);
    }

    void SweepForStory(IReadOnlyCollection<Mob> keep)
    {
        // Loops over a copy of the mob list so creatures can be dismissed while it runs.
        foreach (var mob in _entities.Mobs.ToList())
            if (WolfPack.Clears(mob, keep, _player.Position)) _entities.Dismiss(mob);
    }

    void KeepTheScenesClear(float dt)
    {
        if (!SceneHushesTheLand)
        {
            // Wild spawns come back only on the frame this hush ends, outside a dungeon, and only
            // if no other part of the story still hushes the land.
            if (_sceneHushed && _dungeons.Inside is null
                && PackHushesTheLand is false && SkeletonHushesTheLand is false && WrenHushesTheLand is false && LandingHushes is false && FarmHushesTheLand is false && WorldBossHushesTheLand is false)
                _entities.SuppressWildSpawns = false;
            _sceneHushed = false;
            return;
        }

        // The first hushed frame sweeps at once whatever the timer says; after that, once every
        // 0.5 s.
        var first = !_sceneHushed;
        _sceneHushed = true;
        _entities.SuppressWildSpawns = true;
        _sceneClearIn -= dt;
        if (!first && _sceneClearIn > 0f) return;
        _sceneClearIn = 0.5f;

        var cast = StoryCast();

        int turned = 0;
        foreach (var mob in _entities.Mobs.ToList())
        {
            if (!LandingSweeps(mob, cast, _player.Position)) continue;
            _entities.Dismiss(mob);
            turned++;
        }
        // Logged only for the opening sweep, so the later half-second sweeps stay quiet.
        if (first && turned > 0) Console.WriteLine($"Story: {turned} hunting creature{(turned == 1 ? "" : "s")} sent away as the scene began.");
    }
}
