using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>Wren's part of the story: her first scene on the beach, the walk she leads home to the farm,
/// and her family standing at their door.</summary>
public sealed partial class Game
{
    // ── Wren's first scene ──────────────────────────────────────────────────

    /// <summary>Whether Wren's scene is on screen - running in, talking or nodding.</summary>
    private bool WrenScenePlaying => _wren is { Stage: WrenStage.Coming or WrenStage.Talk or WrenStage.Nod };

    /// <summary>
    /// Talking also needs her lines to exist; Talk can be null after a restart.
    /// </summary>
    private bool WrenTalking => _wren is { Stage: WrenStage.Talk, Talk: not null };

    /// <summary>Whether the land is kept quiet for Wren: outside a dungeon, from her running in
    /// until she leads, while she is missing or within 90 m of the player.</summary>
    private bool WrenHushesTheLand =>
        _dungeons.Inside == null
        && _wren is { Stage: WrenStage.Coming or WrenStage.Talk or WrenStage.Nod or WrenStage.Lead } run
        && (run.Girl is not { } girl || WolfPack.FlatMetres(girl.Feet, _player.Position) < 90f);

    private void QueueWren()
    {
        // A scene already queued or running is kept.
        if (_wren != null) return;
        _wren = new(WrenStage.Due);
    }

    private void ResetWren()
    {
        _wren = null;
        _wrenMissingSaid = false;
    }

    /// <summary>Puts Wren's scene back where the saved quests left it: due again if following
    /// her is next, leading if it is under way, and done once the wreck is finished or the
    /// wood and cooking quests are reached.</summary>
    private void RestoreWren()
    {
        _wren = null;

        // The 1.7 s head start against the 3.2 s gate in TickWrenDue makes a restored scene begin
        // about 1.5 s after loading.
        if (_quests.Next?.Id == "follow_wren") _wren = new(WrenStage.Due) { Clock = 1.7f };
        else if (_quests.Objective?.Id == "follow_wren") { _wren = new(WrenStage.Lead); _quests.Target = FarmDoorstep(); }
        else if (_quests.Finished("shipwrecked")
            || (_quests.Objective ?? _quests.Next)?.Id is "gather_wood" or "cook_the_meat")
            _wren = new(WrenStage.Done);
    }

    /// <summary>Advances Wren's scene by its stage, keeping the land quiet around her while
    /// she is on her way in, talking or leading.</summary>
    private void TickWren(float dt)
    {
        // Farm folk tick even when there is no Wren scene.
        TickFarmFolk();

        var run = _wren;
        if (run is null) return;
        run.Clock += dt;
        if (WrenScenePlaying) run.SceneClock += dt;

        // A girl removed from the world is forgotten, so the stage ticks restart the scene.
        if (run.Girl is { } kept && !_entities.Mobs.Contains(kept)) run.Girl = null;
        if (run.Stage is WrenStage.Coming or WrenStage.Talk or WrenStage.Nod or WrenStage.Lead)
        {
            var hush = WrenHushesTheLand;
            // Inside a dungeon suppression stays on whether she hushes the land or not.
            _entities.SuppressWildSpawns = hush || _dungeons.Inside != null;
            if (hush) KeepTheLandQuiet(run, dt, run.Girl is { } g ? [g] : []);
        }

        switch (run.Stage)
        {
            case WrenStage.Due: TickWrenDue(run); break;
            case WrenStage.Coming: TickWrenComing(run, dt); break;
            case WrenStage.Talk: TickWrenTalk(run, dt); break;
            case WrenStage.Nod: TickWrenNod(run, dt); break;
            case WrenStage.Lead: TickWrenLead(run, dt); break;
            case WrenStage.Home: TickWrenHome(run, dt); break;
        }
    }

    /// <summary>Begins the scene once it has been due a little while, the story is free and no
    /// lesson is held - waiting out a fight for up to twenty seconds more.</summary>
    private void TickWrenDue(WrenRun run)
    {
        // A lesson hold or busy story defers the scene without resetting its clock.
        if (run.Clock < 3.2f || !FreeForTheStory() || LessonHeld) return;
        // Combat delays her by up to 20 s past the 3.2 s gate; at 23.2 s she comes anyway.
        if (_entities.PlayerInCombat && run.Clock < 23.2f) return;
        BeginWrenScene(run);
    }

    /// <summary>Decides where she comes in from, spawns her running, sets up the shots and her
    /// lines, and starts her coming.</summary>
    private void BeginWrenScene(WrenRun run)
    {
        var player = _player.Position;
        var at = WrenScene.Flat(FarmWay() - player);
        // With no spot found the clock is set back to 2.7 s, so the next try comes about 0.5 s
        // later.
        if (ComeFromSpot(player, at, 30) is not { } from) { run.Clock = 2.7f; return; }
        var way = WrenScene.Flat(from - player);
        // She stops 2.4 m short of the player, on the side she runs in from.
        var stop = player + way * WorldScale.ToVoxels(2.4f);
        stop.Y = SurfaceTopAt(stop.X, stop.Z, player.Y);
        if (WrenKind is { } k) stop = SettleFeet(stop, k);

        var girl = SpawnWren(from, -way);
        // Without a "wren" in the library the scene skips straight to the lead, so the quest can
        // still go on.
        if (girl == null) { BeginLead(run); return; }
        girl.SprintBlend = 1;

        run.Girl = girl;
        run.From = from; run.Stop = stop; run.SceneClock = 0; run.TwoShotAt = null;
        (run.Wide, run.TwoShot) = WrenScene.Shots(player, from, stop, (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked);
        run.Talk = new([WrenScene.Hail, .. WrenScene.Lines], Gender.Female, DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"), DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
        _entities.SuppressWildSpawns = true;
        SweepForStory([girl]);
        _player.HoldBlock(false);
        run.Enter(WrenStage.Coming);
        Console.WriteLine($"Quest: the girl from the farm comes running, from {WolfPack.FlatMetres(from, player):F0} m.");
    }

    /// <summary>Spawns her, scripted and spared, facing the given way - or says once that the
    /// creature library has no "wren".</summary>
    private Mob? SpawnWren(Vector3 feet, Vector3 facing)
    {
        var design = _mobDatabase.Find("wren");
        if (design == null || _entities.ResolveNamed("wren") is not { } kind)
        {
            if (!_wrenMissingSaid) Console.WriteLine("Story: no 'wren' in the creature library - the girl cannot come.");
            _wrenMissingSaid = true;
            return null;
        }

        // She is lifted 0.05 above settled ground, so she does not start clipped into it.
        var girl = _entities.SpawnAt(kind, SettleFeet(feet, kind) + Vector3.UnitY * 0.05f, 1, true);
        _entities.ApplyDesign(girl, design);
        girl.Scripted = true;
        girl.Spared = true;
        girl.Facing = MathF.Atan2(facing.Z, facing.X);
        return girl;
    }

    /// <summary>The way she comes in from: the story farm's centre once there is one, else
    /// 60 m behind the wreck's chest, else 60 m straight ahead of the camera.</summary>
    private Vector3 FarmWay()
    {
        if (_storyFarm is { } farm) return farm.Centre;
        if (_wreckChest is { } c)
        {
            // The chest's rotation counts quarter turns; "behind" is opposite its rotated +Z.
            var ahead = Vector3.Transform(Vector3.UnitZ, Matrix4x4.CreateRotationY(-c.Rotation * MathF.PI * 0.5f));
            return c.Position - ahead * WorldScale.ToVoxels(60f);
        }
        return _player.Position + _camera.FlatForward * WorldScale.ToVoxels(60);
    }

    /// <summary>The girl's own kind, from the creature library's "wren".</summary>
    private MobKind? WrenKind => _entities.ResolveNamed("wren");

    /// <summary>A spot about the given distance from <paramref name="from"/> toward
    /// <paramref name="toward"/>, trying a fan of bearings and distances, on dry loaded ground
    /// near the same height where she has room to stand.</summary>
    private Vector3? ComeFromSpot(Vector3 from, Vector3 toward, float metres)
    {
        var kind = WrenKind;
        // The fan tries the straight bearing first and widens to 75° either side, trying four
        // distances at each angle.
        foreach (var deg in new[] { 0f, 15, -15, 30, -30, 50, -50, 75, -75 })
        foreach (var scale in new[] { 1f, 0.85f, 0.7f, 1.15f })
        {
            var h = deg * MathF.PI / 180;
            var bearing = new Vector3(toward.X * MathF.Cos(h) - toward.Z * MathF.Sin(h), 0,
                toward.X * MathF.Sin(h) + toward.Z * MathF.Cos(h));
            var p = from + bearing * WorldScale.ToVoxels(metres * scale);
            // The load check uses the player's height, because the ground height is not yet known.
            if (!_world.IsLoaded((int)MathF.Floor(p.X), (int)MathF.Floor(from.Y), (int)MathF.Floor(p.Z))) continue;
            if (IsWetAt(p.X, p.Z)) continue;
            p.Y = SurfaceTopAt(p.X, p.Z, from.Y);
            // Spots more than 6 m above or below the player are rejected.
            if (MathF.Abs(p.Y - from.Y) > WorldScale.ToVoxels(6)) continue;
            if (kind is not null && !StoryFooting.StandsClear(_world, p, kind.Width, kind.Height))
            {
                // A blocked spot may be swapped for a clear one within 3, but otherwise the next
                // bearing is tried.
                if (StoryFooting.ClearSpotNear(_world, p, kind.Width, kind.Height, 3, from, IsWetAt) is { } near) return near;
                continue;
            }
            return p;
        }
        return null;
    }

    /// <summary>Runs her in, easing from a sprint as she nears her stop; there, or after eleven
    /// seconds, she is set down and her first line comes up.</summary>
    private void TickWrenComing(WrenRun run, float dt)
    {
        if (run.Girl is not { } girl) { RestartWrenScene(run); return; }
        run.Talk?.Update(dt);
        _facingYaw = MathF.Atan2(girl.Feet.Z - _player.Position.Z, girl.Feet.X - _player.Position.X);

        var left = WolfPack.FlatMetres(girl.Feet, run.Stop);
        // The two-shot cut is stamped once, when she comes within 6 m.
        if (run.TwoShotAt == null && left <= 6) run.TwoShotAt = run.SceneClock;
        if (left > 0.35f && run.Clock < 11f)
        {
            // Speed eases linearly inside 3 m, and is never below 0.35 so she still arrives; for
            // example 1.5 m left gives 0.5.
            var speed = Math.Clamp(left / 3f, 0.35f, 1f);
            girl.SprintBlend = speed;
            girl.Stalk(_world, run.Stop, WorldScale.ToVoxels(5.4f) * speed, dt);
        }
        else
        {
            // After the 11 s timeout she is snapped onto her stop.
            if (left > 0.35f) girl.PlaceFeet(run.Stop);
            girl.Halt();
            girl.SprintBlend = 0;
            // If she never came within 6 m, the cut happens as she stops.
            run.TwoShotAt ??= run.SceneClock;
            run.Talk?.Next(); // her first line comes up as she stops
            run.Enter(WrenStage.Talk);
        }
    }

    /// <summary>Holds her facing the player while her lines run, then moves on to the nod.</summary>
    private void TickWrenTalk(WrenRun run, float dt)
    {
        if (run.Girl is not { } girl) { RestartWrenScene(run); return; }
        girl.Halt();
        girl.TurnToward(_player.Position, dt, 8);
        _facingYaw = MathF.Atan2(girl.Feet.Z - _player.Position.Z, girl.Feet.X - _player.Position.X);
        run.Talk?.Update(dt);
        // Lines that run out on their own start the nod, as a press does in WrenPress.
        if (run.Talk is { Over: true }) BeginNod(run);
    }

    /// <summary>A press while she talks advances her lines; past the last one, the nod begins.</summary>
    private void WrenPress()
    {
        if (_wren is not { Stage: WrenStage.Talk, Talk: { } talk }) return;
        talk.Press();
        if (talk.Over) BeginNod(_wren);
    }

    /// <summary>The player nods, and her way home is laid out.</summary>
    private void BeginNod(WrenRun run)
    {
        run.Enter(WrenStage.Nod);
        if (AnimationLibrary.TryGet("nod") is { } nod) _player.Animation.Start(nod, null);
        run.Path.Clear();
        if (run.Girl is { } girl)
            run.Path.AddRange(WrenScene.WayHome(_storyFarm, girl.Feet, FarmWay() - girl.Feet));
        run.Waypoint = 0;
    }

    /// <summary>She keeps facing the player for a moment, then sets off home; the lead begins
    /// shortly after.</summary>
    private void TickWrenNod(WrenRun run, float dt)
    {
        if (run.Girl is not { } girl) { RestartWrenScene(run); return; }
        _facingYaw = MathF.Atan2(girl.Feet.Z - _player.Position.Z, girl.Feet.X - _player.Position.X);
        // She faces the player for 0.85 s, walks from then on, and the lead takes over at 1.55 s.
        if (run.Clock < 0.85f) { girl.Halt(); girl.TurnToward(_player.Position, dt, 8); }
        else WalkHome(run, girl, dt, false);
        if (run.Clock >= 1.55f) BeginLead(run);
    }

    /// <summary>The way the story steps the player: toward her once she has been nodding a
    /// second, else the incident's own step.</summary>
    private Vector3? StoryStep()
    {
        // Only after one second of the nod is the player stepped toward her.
        if (_wren is { Stage: WrenStage.Nod, Girl: { } girl } run && run.Clock >= 1f)
            return WrenScene.Flat(girl.Feet - _player.Position);
        return IncidentStep();
    }

    /// <summary>Drops her lines and makes the scene due again shortly.</summary>
    private void RestartWrenScene(WrenRun run)
    {
        run.Talk = null;
        run.Enter(WrenStage.Due);
        // Set to 2.2 s, one second short of the 3.2 s gate.
        run.Clock = 2.2f;
    }

    /// <summary>Hands out the follow quest if it is next and points it at her doorstep.</summary>
    private void BeginLead(WrenRun run)
    {
        run.Enter(WrenStage.Lead);
        run.Talk = null;
        // The follow quest is given only once; the target is set every time.
        if (_quests.Next?.Id == "follow_wren") _quests.Give();
        _quests.Target = FarmDoorstep();

        Console.WriteLine($"Quest: follow Wren - her door {(_quests.Target is { } w ? $"{WolfPack.FlatMetres(w, _player.Position):F0} m" : "nowhere")} away.");
    }

    /// <summary>Her doorstep: before the story farm's door, else the end of her way home.</summary>
    private Vector3? FarmDoorstep()
    {
        if (_storyFarm is { } farm)
        {
            var door = farm.BeforeTheDoor(11.5f, 0f);
            door.Y = SurfaceTopAt(door.X, door.Z, door.Y);
            return door;
        }
        // A default position is taken to mean no path, so a waypoint exactly at the origin is
        // treated as none.
        var p = _wren?.Path.LastOrDefault() ?? default;
        if (p == default) p = WrenScene.WayHome(null, _player.Position, WrenScene.Flat(FarmWay() - _player.Position)).Last();
        p.Y = SurfaceTopAt(p.X, p.Z, _player.Position.Y);
        return p;
    }

    /// <summary>Wren leads the captain home: she appears beside him if she is not there yet, walks
    /// her path to the farm, waits (and calls) when he falls behind, and the quest ends once he is
    /// close to its target.</summary>
    private void TickWrenLead(WrenRun run, float dt)
    {
        var player = _player.Position;
        // The quest ends as soon as the player is within 8 m of the target, whether or not the
        // girl has arrived.
        if (_quests.Target is { } target && WolfPack.FlatMetres(target, player) < 8f)
        {
            ArriveAtTheFarm(run);
            return;
        }
        var girl = run.Girl;
        if (girl == null)
        {
            // Spawn attempts are at least 2 s apart, and only while the story is free to run.
            if ((run.Retry -= dt) > 0f || !FreeForTheStory()) return;
            run.Retry = 2f;
            var toFarm = WrenScene.Flat(FarmWay() - player);
            if (ComeFromSpot(player, toFarm, 4f) is not { } spot) return;
            var spawned = SpawnWren(spot, toFarm);
            if (spawned == null) return;
            run.Girl = spawned;
            run.Path.Clear();
            run.Path.AddRange(WrenScene.WayHome(_storyFarm, spawned.Feet, toFarm));
            run.Waypoint = 0;
            run.Waiting = false;
            // An existing quest target is kept; the doorstep is used only when none is set.
            _quests.Target ??= FarmDoorstep();
            Console.WriteLine("Quest: Wren is back at the captain's side.");
            return;
        }
        float behind = WrenScene.BehindHer(run.Path, run.Waypoint, girl.Feet, player);
        if (run.Waiting)
        {
            // Once waiting, she resumes only when the player is within 6 m; she stops at 13 m, and
            // the 7 m gap keeps her from toggling at the edge.
            if (behind > 6f)
            {
                girl.Halt();
                girl.TurnToward(player, dt, 8f);
                return;
            }
            run.Waiting = false;
        }
        else if (behind > 13f && run.Waypoint < run.Path.Count)
        {
            run.Waiting = true;
            girl.Halt();
            CallBack(girl, "THIS WAY!");
            return;
        }
        // A player more than 3 m ahead of her makes her hurry.
        if (WalkHome(run, girl, dt, hurry: behind < -WrenScene.HurryMetres)) girl.TurnToward(player, dt, 8f);
    }

    /// <summary>One step along the girl's path home; true once she has reached its end. A girl
    /// that makes no headway for four seconds is lifted a few metres along towards her next point.</summary>
    private bool WalkHome(WrenRun run, Mob girl, float dt, bool hurry = false)
    {
        if (run.Waypoint >= run.Path.Count)
        {
            girl.Halt();
            girl.SprintBlend = 0f;
            return true;
        }
        var next = run.Path[run.Waypoint];
        bool last = run.Waypoint == run.Path.Count - 1;
        float left = WolfPack.FlatMetres(girl.Feet, next);
        // Middle points count as reached at 1.6 m so she does not slow at every corner; the last
        // one needs 0.6 m so she stands on her spot.
        if (left < (last ? 0.6f : 1.6f))
        {
            run.Waypoint++;
            run.Best = float.MaxValue;
            run.Stuck = 0f;
            // The recursive call drops the hurry flag, so the frame a waypoint is reached she
            // walks at the normal pace.
            return WalkHome(run, girl, dt);
        }
        // Headway counts only when she gets 0.3 m closer than her best, so jittering in place
        // still builds up the stuck time.
        if (left < run.Best - 0.3f)
        {
            run.Best = left;
            run.Stuck = 0f;
        }
        else if ((run.Stuck += dt) > 4f)
        {
            // The lift is at most 3 m along the flat direction to the next point, e.g. 7 m left
            // moves her 3 m, 2 m left puts her over the point.
            var hop = girl.Feet + WrenScene.Flat(next - girl.Feet) * WorldScale.ToVoxels(MathF.Min(3f, left));
            hop.Y = SurfaceTopAt(hop.X, hop.Z, girl.Feet.Y);
            girl.PlaceFeet(SettleFeet(hop, girl.Kind) + Vector3.UnitY * 0.05f);
            run.Stuck = 0f;
            run.Best = float.MaxValue;
        }
        float pace = hurry ? 1f : 0.3f;
        // Eases the sprint blend towards the target pace; with a rate of 4 per second about 63% of
        // the gap closes in a quarter second, whatever the frame time.
        girl.SprintBlend += (pace - girl.SprintBlend) * (1f - MathF.Exp(-4f * dt));
        girl.Stalk(_world, next, WorldScale.ToVoxels(hurry ? 5.4f : 4.3f), dt);
        return false;
    }

    /// <summary>A line called out over someone's head, with a short spoken babble.</summary>
    private void CallBack(Mob who, string line)
    {
        _entities.AddText(who.Position + Vector3.UnitY * (who.Height * 0.6f + 0.6f), line, new Vector4(1f, 0.92f, 0.72f, 1f));
        Sfx.PlayAt(Babble.Sound("e", Gender.Female), who.Position, 0.41f, Babble.Pitch(DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"), 3, Gender.Female));
    }

    /// <summary>The captain has reached the farm: the quest completes, supper is queued, a girl
    /// left far behind is put at the end of her path, and her father greets him at the door.</summary>
    private void ArriveAtTheFarm(WrenRun run)
    {
        _quests.Complete("follow_wren", true);
        QueueSupper();
        var girl = run.Girl;
        // Only a girl more than 8 m from her last point is moved there; one nearly home keeps
        // walking.
        if (girl != null && run.Path.Count > 0 && WolfPack.FlatMetres(girl.Feet, run.Path[^1]) > WrenScene.FetchHomeMetres)
        {
            var place = run.Path[^1];
            place.Y = SurfaceTopAt(place.X, place.Z, place.Y);
            girl.PlaceFeet(SettleFeet(place, girl.Kind) + Vector3.UnitY * 0.05f);
            girl.Halt();
            girl.SprintBlend = 0f;
            girl.Facing = MathF.Atan2(_player.Position.Z - place.Z, _player.Position.X - place.X);
            // Her path is marked finished so WalkHome halts her at once.
            run.Waypoint = run.Path.Count;
            run.Waiting = false;
            Console.WriteLine("Quest: the captain beat Wren to the farm - she is stood at her place by the door.");
        }
        run.Enter(WrenStage.Home);
        if (_dungeons.Inside == null) _entities.SuppressWildSpawns = false;
        TickFarmFolk();
        var father = FarmFolk("BRAM");
        if (father != null)
        {
            _entities.AddText(father.Eye + Vector3.UnitY * 0.9f, "HMPH. SO THE SEA SPAT YOU OUT, DID IT? WIPE YOUR BOOTS.", new Vector4(1f, 0.92f, 0.72f, 1f));
            DialogueScreen.Greet(father);
        }
        Console.WriteLine("Quest: the captain is at the farm's door - Wren's gift is next.");
    }

    /// <summary>After supper the girl walks the rest of her way home (at most 25 s) and is then
    /// replaced by her standing villager.</summary>
    private void TickWrenHome(WrenRun run, float dt)
    {
        if (SupperTalking) return;
        // She is dismissed when she reaches her path's end or 25 s into this stage, whichever
        // comes first.
        if (run.Girl is { } girl && !WalkHome(run, girl, dt) && run.Clock < 25f) return;
        if (run.Girl is { } walker) _entities.Dismiss(walker);
        run.Girl = null;
        run.Enter(WrenStage.Done);
        TickFarmFolk();
    }

    /// <summary>The farm's family, standing before their door while the player is near the farm.</summary>
    private void TickFarmFolk()
    {
        var farm = _storyFarm;
        if (farm == null || _dungeons.Inside != null) return;
        // The family is no longer stood out once the journey reaches stage 5 or later.
        if (_journey != null && (int)_journey.Stage >= 5) return;
        var centre = farm.Centre;
        if (Vector2.Distance(new Vector2(centre.X, centre.Z), new Vector2(_player.Position.X, _player.Position.Z)) > WorldScale.ToVoxels(FarmFolkMetres)) return;
        StandAtHome(farm, "BRAM", "wren_father", Gender.Male, -2f, WrenScene.FatherAtHome);
        // Wren stands at home only once her lead is done, or when there is no lead and
        // "shipwrecked" is finished.
        if (_wren?.Stage == WrenStage.Done || (_wren == null && _quests.Finished("shipwrecked")))
            StandAtHome(farm, "WREN", "wren", Gender.Female, 2f, WrenAtHomeNow);
    }

    private void StandAtHome(StoryFarm farm, string name, string design, Gender gender, float aside, IReadOnlyList<string> lines)
    {
        // Each family member is added at most once, and only if their design exists.
        if (FarmFolk(name) != null || _mobDatabase.Find(design) == null) return;
        var at = farm.BeforeTheDoor(10.5f, aside);
        // Nothing is placed in an unloaded block, so the surface height below is real; a later
        // tick tries again.
        if (!_world.IsLoaded((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z))) return;
        at.Y = SurfaceTopAt(at.X, at.Z, at.Y) + 0.05f;
        float facing = farm.Door is { } door ? MathF.Atan2(door.Item2.Z, door.Item2.X) : 0f;
        var blueprint = new NpcTypeBlueprint { Id = "story_" + design, Name = "FARMER", Dialogue = lines.ToList() };
        _villagers.Add(new Villager(blueprint, blueprint.Id, name, "BRAMBLE HILL", (farm.Site.X, farm.Site.Z), at, facing, "npc:" + design, gender, null));
    }

    private Villager FarmFolk(string name) =>
        _villagers.FirstOrDefault(v => v.Name == name && v.Village == "BRAMBLE HILL");
}
