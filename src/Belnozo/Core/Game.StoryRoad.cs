using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.Entities;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>The road the story's drive runs on, with the name of the stop it is heading for.
    /// Null when no road will do.</summary>
    // A road near the farm first; failing that, the nearest road out of the farm's neighbourhood that
    // reaches a town and has room for the shot.
    internal static (StoryRide Ride, string Stop)? VillageRoad(TerrainGenerator generator, StoryFarm farm)
    {
        var here = new Vector2(farm.Centre.X, farm.Centre.Z);
        var turnedDown = new List<string>();
        var near = RoadNear(generator, here, V(VillageRoadSearchMetres), null, turnedDown);
        if (near is { } onTheFarm) return (onTheFarm.Item1, $"near the farm");
        var towns = generator.Settlements;
        var sites = new List<SettlementSite>();
        // Collects the towns within 8 cells of the farm.
        towns.Collect(FeaturePlanner.CellOf((int)here.X), FeaturePlanner.CellOf((int)here.Y), cellRadius: 8, sites);
        // Only the four towns nearest the farm are tried.
        foreach (var site in sites.OrderBy(t => Vector2.DistanceSquared(new Vector2(t.X, t.Z), here)).Take(4))
        {
            var town = new Vector2(site.X, site.Z);
            near = RoadNear(generator, town, site.Radius + V(IntoVillageSearchMetres), site, turnedDown);
            if (near is { } road) return (road.Item1, $"{Vector2.Distance(town, here) * 0.5f:F0} m from the farm");
        }
        // Lists only the first ten reasons a road was turned down.
        Console.WriteLine("Story: no road to a village for the drive - the farm's own lane (turned down: "
            + string.Join("; ", turnedDown.Take(10)) + ").");
        return null;
    }

    static (StoryRide, string)? RoadNear(TerrainGenerator generator, Vector2 centre, float reach, SettlementSite? into, List<string> turnedDown)
    {
        int x = (int)centre.X, z = (int)centre.Y, reachInt = (int)reach;
        var features = new List<WorldFeature>();
        generator.Features.Collect(new RectI(x - reachInt, z - reachInt, x + reachInt, z + reachInt), features);
        float clearOfOthers = V(3.8f);
        float alongEnd = ShotAlong(clearOfOthers);
        // The stretch runs past the shot by three clearances plus V(40), so the camera and the car
        // stopping after the hit stay on the road.
        float shotAt = alongEnd + clearOfOthers * 3f + V(40f);
        var candidates = features.OfType<RoadFeature>()
            .Where(road => !road.IsRamp).DistinctBy(road => road.Centreline)
            .Select(road => (road, c: road.Centreline.Count >= 2 && road.Heights.Length == road.Centreline.Count
                ? StoryRide.NearestOn(road.Centreline, road.Heights, centre) : (0, float.PositiveInfinity, 0f)))
            .Where(candidate => float.IsFinite(candidate.c.Item2)).OrderBy(candidate => candidate.c.Item2).ToList();
        if (candidates.Count == 0) turnedDown.Add($"no road within {reach * 0.5f:F0} m of {(into?.Name ?? "the farm")}");
        foreach (var (road, c) in candidates)
        {
            var line = road.Centreline;
            var heights = road.Heights;
            float length = StoryRide.LengthOf(line);
            var endings = new List<(float From, int Dir)>();
            if (into is not { } site) { endings.Add((c.Item1, 1)); endings.Add((c.Item1, -1)); }
            else
            {
                var towards = new Vector2(site.X, site.Z);
                float backOfTheLot = site.Radius + V(26f) + V(15f); // the camera stays outside the walls
                float aA = Vector2.Distance(line[0], towards), aB = Vector2.Distance(line[^1], towards);
                // A road whose two ends both stay more than the town's radius plus V(150) from it
                // cannot lead in, so it is turned down.
                if (MathF.Min(aA, aB) > site.Radius + V(150f)) { turnedDown.Add("a road near " + site.Name + " that does not reach it"); continue; }
                // When the road's far end is nearer the town, the ride starts shotAt plus
                // backOfTheLot short of that end, so it ends outside the walls; otherwise it
                // starts that far in from the first point and runs back.
                if (aB <= aA) endings.Add((length - backOfTheLot - shotAt, 1));
                else endings.Add((backOfTheLot + shotAt, -1));
            }
            foreach (var (from, dir) in endings)
            {
                string tag = $"{c.Item2 * 0.5f:F0} m off{(into is { } t ? " into " + t.Name : "")}, {(dir > 0 ? "on" : "back")}";
                // The road left in the direction of travel: from the start to the last point when
                // going on, from the start back to the first point otherwise.
                float start = dir > 0 ? length - from : from;
                // Keeps a stretch only if its start lies on the road and at least shotAt of road
                // remains in the direction of travel; the note halves the figures to report them
                // in metres.
                if (from < 0f || from > length || start < shotAt)
                { turnedDown.Add($"{tag}: {MathF.Max(0, start) * 0.5f:F0} m of road, {shotAt * 0.5f:F0} wanted"); continue; }
                float lo = MathF.Min(from, from + dir * shotAt), hi = MathF.Max(from, from + dir * shotAt);
                // Turns the stretch down if any bridged span overlaps [lo, hi] at all, even
                // partly.
                if (road.Bridged.Any(span => span.Item2 > lo && span.Item1 < hi)) { turnedDown.Add(tag + ": a bridge on it"); continue; }
                // The bed sits a voxel above the rounded road height nearest each point.
                float Level(float px, float pz, float _) => MathF.Round(StoryRide.NearestOn(line, heights, new Vector2(px, pz)).Item3) + 1f;
                var ride = new StoryRide(StoryRide.Smooth(StoryRide.RoadStretch(line, heights, from, dir, shotAt), Level, 1f, ease: 3));
                var (shot, _, _) = ride.PoseAt(alongEnd);
                {
                    var townAhead = generator.Settlements.Nearest((int)shot.X, (int)shot.Z, 6);
                    // Turns the stretch down if the shot would fall within the nearest town's
                    // radius plus V(26), because the ambush has to happen in the open.
                    if (townAhead is { } town && Vector2.Distance(new Vector2(town.X, town.Z), new Vector2(shot.X, shot.Z)) < town.Radius + V(26f))
                    { turnedDown.Add(tag + ": the shot would be in " + town.Name); continue; }
                }
                var goal = dir > 0 ? line[^1] : line[0];
                // Names the nearest town to the end the ride heads for, or "TOWN" if there is
                // none.
                string stop = into?.Name ?? generator.Settlements.Nearest((int)goal.X, (int)goal.Y, 6)?.Name ?? "TOWN";
                return (ride, stop);
            }
        }
        return null;
    }

    // How far along the ride the shot lands for a given cruise speed.
    static float ShotAlong(float cruise) => 7.2f + V(IsleJumpSnap) + Ambush.DistanceToShot(cruise);

    internal static Vector3 ShotPlace(StoryRide ride) => ride.PoseAt(ShotAlong(V(3.8f))).Item1;

    /// <summary>A camera beside the road a little ahead of the wagon and above the ground there,
    /// looking back at the car.</summary>
    CameraPose PulloutShot(JourneyRun run)
    {
        var ride = run.Ride;
        // Without a ride, the camera stands just above and behind the player and looks at them.
        if (ride is null) return CameraPose.Looking(_player.Position + new Vector3(0, V(3), V(4)), _player.Position, 55f);
        var pose = ride.PoseAt(ride.Along + V(16f));
        var outward = new Vector3(-MathF.Sin(pose.Item2), 0f, MathF.Cos(pose.Item2));
        var stand = pose.Item1 + outward * V(4.5f);
        // The camera stands V(2) above the ground beside the road, so it is never buried in a
        // slope.
        stand.Y = SurfaceTopAt(stand.X, stand.Z, pose.Item1.Y) + V(2f);
        return CameraPose.Looking(stand, ride.Car.Item1 + Vector3.UnitY * V(1f), 52f);
    }

    /// <summary>A cell of the machine in world space: from the drawn model when the scene has one,
    /// otherwise from the rig.</summary>
    Vector3 OnMachine(Vehicle machine, Vector3 cell) =>
        _scene?.MachinePoint(machine, cell) ?? VehicleRig.WorldPointOf(machine.Machine, cell, machine.DrawnPosition, machine.Facing, machine.Pitch, machine.Bank);

    void TickDrive(JourneyRun run, float dt)
    {
        var a = run.Ambush;
        if (a is null) return;
        var cut = _cutscene;
        // Once the road cutscene has ended or been replaced, the drive is over and the fight
        // starts.
        if (cut is null || cut.Name != "road")
        {
            StartFight(run, a); return;
        }
        float t = cut.Clock;
        AdvanceBeat(run, a, cut, t);
        if (a.Village is not null && cut.Caption is not null)
        {
            // The caption fades in and out over the first 1.6 s of real time, then the black lifts.
            float real = cut.Real;
            // Fades in over 0 to 0.4 s and out over 1.2 to 1.6 s. At real = 0.2 and at real = 1.4
            // the alpha is 0.5.
            cut.CaptionAlpha = System.Math.Clamp(real / 0.4f, 0f, 1f) * System.Math.Clamp((1.6f - real) / 0.4f, 0f, 1f);
            // The black lifts over 1.6 to 2.6 s and is half gone at 2.1 s. The caption is dropped
            // once the black has fully lifted.
            cut.Black = 1f - System.Math.Clamp((real - 1.6f) / 1.0f, 0f, 1f);
            if (cut.Black <= 0f) cut.Caption = null;
        }

        var talk = cut.Talk;
        if (talk is not null && a.Beat is >= DriveBeat.TalkA and < DriveBeat.Rise)
            while (talk.At < Ambush.WrenLineFor(t) && !talk.Over) talk.Next();

        DriveTheCar(run, a, dt, t);
        HoldTheCast(run, a);
        EaseTheSlowFall(a, cut);
        ShootTheBeat(run, a, cut, t, dt);
    }

    // Up to the hit the beats follow the cutscene clock; after it each one waits on the last.
    void AdvanceBeat(JourneyRun run, AmbushRun a, Cutscene cut, float t)
    {
        var target = a.Beat;
        // Before the hit the clock picks the beat. After it, each beat waits on the one before:
        // the skid also waits for the car to stop, which DriveTheCar does once it has slowed to
        // zero.
        if (a.Beat < DriveBeat.Hit) target = Ambush.BeatAt(t);
        else if (a.Beat == DriveBeat.Hit && t - a.BeatAt >= 1.5f) target = DriveBeat.Skid;
        else if (a.Beat == DriveBeat.Skid && a.Speed <= 0.01f && t - a.BeatAt >= 0.75f) target = DriveBeat.Father;
        else if (a.Beat == DriveBeat.Father && t - a.BeatAt >= 1.9f) target = DriveBeat.Emerge;
        else if (a.Beat == DriveBeat.Emerge && t - a.BeatAt >= 3.2f) target = DriveBeat.Jump;
        else if (a.Beat == DriveBeat.Jump && t - a.BeatAt >= 1.3f) target = DriveBeat.Over;
        // Steps one beat at a time, so every beat's entry runs once even when the clock jumps past
        // several in one tick.
        while (a.Beat < target)
        {
            a.Beat++;
            a.BeatAt = t;
            EnterBeat(run, a, cut, a.Beat);
        }
        if (a.Beat == DriveBeat.Over) StartFight(run, a);
    }

    void EnterBeat(JourneyRun run, AmbushRun a, Cutscene cut, DriveBeat beat)
    {
        switch (beat)
        {
            case DriveBeat.TalkA:
                cut.Talk = new StoryTalk(Ambush.WrenOnTheRoad, Gender.Female, DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"), DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
                break;
            case DriveBeat.Rise:
                cut.Talk = null;
                StandTheRifleman(run, a);
                break;
            case DriveBeat.Shot:
                FireTheShot(a);
                break;
            case DriveBeat.Hit:
                StrikeWren(run, a);
                break;
            case DriveBeat.Skid:
                if (run.Car is { } car) Sfx.PlayAt("car_skid", car.Position, 0.75f, 1f);
                break;
            case DriveBeat.Father:
                WreckTheCar(run, a);
                OutWithThePistol(run, a, cut);
                break;
            case DriveBeat.Jump:
                cut.Talk = null;
                JumpDown(run, a);
                break;
        }
    }

    // Moves the car (and the wagon it pulls) along the ride: at the scripted pace until the hit, braking
    // through the skid, then standing.
    void DriveTheCar(JourneyRun run, AmbushRun a, float dt, float t)
    {
        if (run.Ride is not { } ride || run.Car is not { } car) return;
        a.Speed = a.Beat switch
        {
            < DriveBeat.Skid => Ambush.SpeedAt(t, _cruise),
            DriveBeat.Skid => MathF.Max(0f, a.Speed - _cruise / 1.5f * 1.25f * dt),
            _ => 0f,
        };
        float before = ride.Along;
        // Clamps the car at the end of the ride and stops it there.
        ride.Along = MathF.Min(ride.Length, ride.Along + a.Speed * dt);
        if (ride.Along >= ride.Length) a.Speed = 0f;
        var (carAt, carFacing, carPitch) = ride.Car;
        car.Position = carAt;
        car.Facing = carFacing;
        car.Pitch = carPitch;
        // Passes the distance actually covered, so the wheels stop turning once the ride is
        // clamped at its end.
        car.Advance(dt, ride.Along - before, WheelRadiusVoxels);
        if (run.Wagon is { } wagon)
        {
            var (wagonAt, wagonFacing, wagonPitch) = ride.Wagon;
            wagon.Position = wagonAt;
            wagon.Facing = wagonFacing;
            wagon.Pitch = wagonPitch;
            // A player seated on the wagon is carried with it.
            if (ReferenceEquals(_vehicles.Riding, wagon))
            {
                _player.Position = wagonAt;
                _player.Facing = wagonFacing;
            }
        }
        if (a.Beat == DriveBeat.Skid && a.Speed > 0.2f)
        {
            var back = new Vector3(-MathF.Cos(car.Facing), 0f, -MathF.Sin(car.Facing));
            _entities.SpawnSmoke(car.Position + back * V(1.2f) + Vector3.UnitY * V(0.2f), back + Vector3.UnitY * 0.3f,
                a.Speed / _cruise, new Vector3(0.52f, 0.43f, 0.32f), 2);
        }
    }

    // While the player rides the wagon on the drive, keeps them on it.
    void KeepToTheWagon()
    {
        if (_journey is not { Stage: JourneyStage.Drive } journey || journey.Ride is not { } ride
            || journey.Wagon is not { } wagon || !ReferenceEquals(_vehicles.Riding, wagon)) return;
        var (at, facing, _) = ride.Wagon;
        _player.Position = at;
        _player.Facing = facing;
    }

    // Wren on the wagon's bench facing back, seated until the hit; the father in the driver's seat until
    // he gets out.
    void HoldTheCast(JourneyRun run, AmbushRun a)
    {
        if (run.Wagon is { } wagon && run.Girl is { } girl && _scene is not null)
        {
            var bench = OnMachine(wagon, WrenBench);
            girl.Pinned = true;
            girl.Halt();
            // Wren is seated only until the hit, then stays pinned in place on the bench.
            girl.Seated = a.Beat < DriveBeat.Hit;
            girl.PlaceFeet(_scene.SeatedFeet(girl, bench));
            // Wren sits facing the back of the wagon.
            girl.Facing = wagon.Facing + MathF.PI;
        }
        if (run.Car is { } car && run.Father is { } father && _scene is not null && a.Beat < DriveBeat.Father)
        {
            father.Pinned = true;
            father.Seated = true;
            father.Halt();
            father.PlaceFeet(_scene.SeatedFeet(father, OnMachine(car, DriverSeat)));
            father.Facing = car.Facing;
        }
    }

    // The world runs at 28% while Wren is hit, then eases back to full speed a step at a time.
    void EaseTheSlowFall(AmbushRun a, Cutscene cut)
    {
        a.TimeScale = a.Beat switch
        {
            DriveBeat.Hit => 0.28f,
            > DriveBeat.Hit => MathF.Min(1f, a.TimeScale + 0.024f),
            _ => 1f,
        };
        _storyTimeScale = a.TimeScale;
    }

    // Where the ambush happens: the car's place at the hit, and the side of the road with more dry,
    // loaded ground.
    (Vector3 Arrival, Vector3 From) AmbushPlace(JourneyRun run)
    {
        var ride = run.Ride;
        if (ride is null) return (_player.Position, Vector3.UnitX);
        // The hit point is clamped to the ride, for a ride shorter than the distance to the hit.
        var hit = ride.PoseAt(MathF.Min(ride.Length, AlongAtHit(run)));
        int Dry(Vector3 side)
        {
            int dry = 0;
            for (int steps = 1; steps <= 6; steps++)
            {
                var c = hit.Item1 + side * V(steps * 4f);
                if (_world.IsLoaded((int)c.X, (int)c.Y, (int)c.Z) && !IsWetAt(c.X, c.Z)) dry++;
            }
            return dry;
        }
        var pick = new Vector3(-MathF.Sin(hit.Item2), 0f, MathF.Cos(hit.Item2));
        // On a tie the positive side is kept.
        if (Dry(-pick) > Dry(pick)) pick = -pick;
        return (hit.Item1, pick);
    }

    float AlongAtHit(JourneyRun run) => _startAlong + Ambush.DistanceToShot(_cruise);

    /// <summary>Spawns the three bandits out in the field on the ambush side of the road, spread across
    /// it and standing on the ground there.</summary>
    void SendTheRunners(JourneyRun run, AmbushRun a)
    {
        var (arrival, pick) = AmbushPlace(run);
        for (int i = 0; i < 3; i++)
        {
            // Runner i stands ThrowFromMetres + 3i out from the road, and across it at -4, 0 and
            // +4 for i = 0, 1, 2.
            var spot = arrival + pick * V(ThrowFromMetres + i * 3f) + new Vector3(pick.Z, 0, -pick.X) * V((i - 1) * 4f);
            spot.Y = SurfaceTopAt(spot.X, spot.Z, arrival.Y);
            var m = SpawnBandit("settler", spot, rifle: false);
            if (m is not null) { m.Scripted = true; a.Runners.Add(m); }
        }
    }

    /// <summary>Brings the runners in at a sprint to crouch near the road, then, once the shooting has
    /// begun, walks them and the rifleman to their marks.</summary>
    void RunTheRunners(JourneyRun run, AmbushRun a, float dt)
    {
        // Sent once the cutscene clock passes 10.4 s, before the rifleman rises.
        if (a.Runners.Count == 0 && a.Beat < DriveBeat.Rise && _cutscene is { } timer && timer.Clock >= 10.4f) SendTheRunners(run, a);
        var (stop, side) = AmbushPlace(run);
        var across = new Vector3(side.Z, 0f, -side.X);
        for (int i = 0; i < a.Runners.Count; i++)
        {
            var r = a.Runners[i];
            if (!r.IsAlive || !r.Scripted) continue;
            if (a.Beat > DriveBeat.Father)
            {
                // They rise from the crouch, walk to their marks and face the stop.
                if (r.Animation.Clip?.Id == "grass-crouch" && AnimationLibrary.TryGet("grass-rise") is { } rise) r.Animation.Start(rise, null);
                // Runners end up RunnersLead out from the road, 3 apart across it.
                var mark = stop + side * V(RunnersLead) + across * V((i - 1) * 3f);
                r.SprintBlend = 0;
                if (WolfPack.FlatMetres(r.Feet, mark) > 0.6f) r.Stalk(_world, mark, V(2.4f), dt);
                else { r.Halt(); r.TurnToward(a.Stop != default ? a.Stop : stop, dt, 8f); }
                continue;
            }
            var ahead = stop + side * V(9f + i * 2f) + across * V((i - 1) * 3f);
            if (WolfPack.FlatMetres(r.Feet, ahead) > 1.2f)
            {
                r.SprintBlend = 1f;
                r.Stalk(_world, ahead, V(4.4f), dt);
                continue;
            }
            r.SprintBlend = 0f;
            r.Halt();
            r.TurnToward(stop, dt, 8f);
            if (r.Animation.Clip?.Id != "grass-crouch")
            {
                var crouch = AnimationLibrary.TryGet("grass-crouch");
                if (crouch is not null) r.Animation.Start(crouch, null);
            }
        }
        // The rifleman lowers his aim and walks to a place off to the side of the runners.
        if (a.Beat > DriveBeat.Father && a.Rifleman is { IsAlive: true, Scripted: true } stander)
        {
            if (stander.Animation.Clip?.Id == "rifle-rise") stander.Animation.Stop();
            stander.Aiming = false;
            var rear = stop + side * V(RunnersLead) + across * V(6f);
            if (WolfPack.FlatMetres(stander.Feet, rear) > 0.6f) stander.Stalk(_world, rear, V(2.4f), dt);
            else stander.Halt();
        }
    }
}
