using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private const string DawnIncident = "report_the_incident";

    /// <summary>How many towns came back with the wreck.</summary>
    private void FindTheTowns(IncidentRun run, Vector3 wreck)
    {
        // Towns already found are kept, so repeated calls do not reorder them.
        if (run.Towns.Count > 0) return;
        var near = new List<SettlementSite>();
        // Settlements are gathered in the cells around the wreck, eight cells wide, and the three
        // nearest are kept.
        _world.Generator.Settlements.Collect(FeaturePlanner.CellOf((int)wreck.X), FeaturePlanner.CellOf((int)wreck.Z), 8, near);
        foreach (var t in near.OrderBy(t => Vector2.DistanceSquared(new Vector2(t.X, t.Z), new Vector2(wreck.X, wreck.Z))).Take(3))
        {
            run.Towns.Add((t.X, t.Z, t.Name));
            run.Radii[(t.X, t.Z)] = t.Radius;
        }
        // If her own place is among them, it's the only one asked.
        if (_storyTown is { } home && run.Towns.Any(t => StoryTown.Is(home, t.X, t.Z)))
            run.Towns.RemoveAll(t => !StoryTown.Is(home, t.X, t.Z));
        // The column rises over the first town.
        var first = run.Towns.Count > 0 ? near.FindIndex(t => t.X == run.Towns[0].X && t.Z == run.Towns[0].Z) : -1;
        // The smoke sits 7 above the first town's ground at its block centre.
        if (first >= 0) run.SmokeAt = new Vector3(near[first].X + 0.5f, near[first].GroundY + V(7f), near[first].Z + 0.5f);
    }

    private void TickTheBodies(IncidentRun run, float dt)
    {
        // Leaving the beat early, because the ambush is gone or another cutscene has taken over,
        // still hands out the report so the quest never stalls.
        if (_journey is not { Ambush: { } a } || _cutscene?.Name != "bodies") { GiveTheReport(run); return; }
        // The detour's done once she's at it, or after eight seconds.
        if (run.Via is { } past && WolfPack.FlatMetres(past, _player.Position) < 0.6f || run.InBeat > 8f) run.Via = null;
        // The walk target counts as reached within 0.5 m or after eight seconds; it can only be
        // reached once the detour is cleared.
        var reached = (run.Via is null && run.WalkTo is { } mark && (WolfPack.FlatMetres(mark, _player.Position) < 0.5f || run.InBeat > 8f));
        // When the eight-second limit ends the walk short of the mark, she is placed on the mark
        // so the next beat starts from where its shot was planned.
        if (reached && run.WalkTo is { } walked && WolfPack.FlatMetres(walked, _player.Position) >= 0.5f)
            _player.TeleportTo(CaptainGround(walked));
        switch (run.Beat)
        {
            // Beats 0 and 2 are walks and advance on arrival; beats 1 and 3 are holds of 5.2
            // seconds; beat 4 is the smoke rise and closes the scene after eight seconds.
            case 0 or 2 when reached:
                run.WalkTo = null;
                run.NextBeat();
                AimTheBodiesBeat(run, _journey, a);
                break;
            case 1 or 3 when run.InBeat >= 5.2f:
                run.NextBeat();
                AimTheBodiesBeat(run, _journey, a);
                break;
            case 4 when run.InBeat >= 8f:
                _cutscene.Close();
                GiveTheReport(run);
                return;
        }
        // Every pose falls back to the beat's fixed shot when no shoulder has a clear view, so the
        // camera always has a pose.
        _cutscene!.Pose = run.Beat switch
        {
            0 or 1 => OverShoulder(run, SteadyFeet(run, dt), BramBody(_journey, a) + Vector3.UnitY * V(WorldBossNameUnder)) ?? run.Shot,
            2 => OverShoulder(run, SteadyFeet(run, dt), WrenLies(_journey, a) + Vector3.UnitY * V(HowlNoseUp), machines: false, higher: 1f) ?? run.Shot,
            3 when run.InBeat >= 2.34f => OverShoulder(run, SteadyFeet(run, dt), WrenLies(_journey, a) + Vector3.UnitY * V(0.2f), machines: false, higher: 1.6f) ?? run.Shot,
            4 when (run.SceneSmokeAt ?? run.SmokeAt) is { } up => RisingToTheSmoke(run, up),
            _ => run.Shot,
        };
        HoldTheCaptainsGaze(run);
    }

    /// <summary>Sets where she walks, what she looks at and the fallback shot for the beat just begun.</summary>
    private void AimTheBodiesBeat(IncidentRun run, JourneyRun journey, AmbushRun a)
    {
        var her = _player.Position;
        var bram = BramBody(journey, a);
        var wren = WrenLies(journey, a);
        switch (run.Beat)
        {
            case 0:
                run.WalkTo = StandBeside(bram, her, 1.9f);
                run.StareAt = bram;
                run.Shot = StoryShot(bram + Vector3.UnitY * V(0.6f), her, 5.5f, 1.8f, 52f, behind: false);
                break;
            case 1:
                run.StareAt = bram;
                break;
            case 2:
                run.Via = RoundBram(bram, wren, her);
                run.WalkTo = StandBeside(wren, run.Via ?? her, WorldBossSongGain);
                run.StareAt = wren + Vector3.UnitY * V(0.8f);
                run.Shot = StoryShot(wren + Vector3.UnitY * V(GravesLookAside), her, 6f, 1.6f, 52f, behind: false);
                break;
            case 3:
            {
                run.StareAt = wren + Vector3.UnitY * V(0.8f);
                // From just over the body, looking back up at her face.
                var girlEye = _player.Position + Vector3.UnitY * V(1.55f);
                // If she stands on the body the direction is undefined, so +X is used to keep the
                // shot finite.
                var carryingFromHer = WrenScene.Flat(_player.Position - wren);
                if (carryingFromHer.LengthSquared() < 1e-4f) carryingFromHer = Vector3.UnitX;
                var beside = new Vector3(-carryingFromHer.Z, 0f, carryingFromHer.X);
                var eyeAt = wren + Vector3.UnitY * V(1.2f) - carryingFromHer * V(0.35f) + beside * V(0f);
                run.Shot = CameraPose.Looking(eyeAt, girlEye, 50f);
                break;
            }
            case 4 when (run.SceneSmokeAt ?? run.SmokeAt) is { } smoke:
                // The gaze aims 35% of the way up the column, scaled down when the nearer cutscene
                // column is shown.
                run.StareAt = smoke + Vector3.UnitY * V(Incident.PlumeHeightMetres * 0.35f * ColumnScale(run));
                run.RiseAside = ClearestRise(smoke, ColumnScale(run));
                break;
        }
    }

    /// <summary>The player's feet with the height eased: small steps ignored, bigger ones followed slowly.</summary>
    private Vector3 SteadyFeet(IncidentRun run, float dt)
    {
        var feet = _player.Position.Y;
        // The first call has no floor yet, so it starts at the feet.
        var floor = run.ShotFloor ?? feet;
        var dy = feet - floor;
        var forgive = V(0.6f);
        // Only the part of the change beyond 0.6 blocks is followed, at no more than 0.8 blocks a
        // second; for example a 1 block step up moves the floor at most 0.4, and a 0.5 step is
        // ignored entirely.
        if (MathF.Abs(dy) > forgive) floor += MathF.Sign(dy) * MathF.Min(MathF.Abs(dy) - forgive, V(0.8f) * dt);
        run.ShotFloor = floor;
        return _player.Position with { Y = floor };
    }

    private static Vector3 BramBody(JourneyRun journey, AmbushRun a) => journey.Father?.Feet ?? (a.FatherAt != default ? a.FatherAt : a.Stop);
    /// <summary>Where he lies, with or without the journey.</summary>
    private Vector3 BramAt(AmbushRun a) => _journey is { } j ? BramBody(j, a) : (a.FatherAt != default ? a.FatherAt : a.Stop);
    /// <summary>Where she lies: her body, else her seat on the wagon, else where the wagon stood.</summary>
    private Vector3 WrenLies(JourneyRun journey, AmbushRun a) => journey.Girl?.Feet ?? (journey.Wagon is { } wagon ? OnMachine(wagon, WrenBench) : a.WagonAt);

    private void SetTheCaptainBack(JourneyRun journey, AmbushRun a)
    {
        var bram = BramBody(journey, a);
        var toUs = WrenScene.Flat(bram - WrenLies(journey, a));
        if (toUs.LengthSquared() < 1e-4f) toUs = WrenScene.Flat(_player.Position - bram);
        // With no usable direction she is left where she is.
        if (toUs.LengthSquared() < 1e-4f) return;
        // The first try puts her straight back along the line from the girl through the father, so
        // both bodies are ahead of her.
        var angle = MathF.Atan2(toUs.Z, toUs.X);
        // Straight back first, then fanning out to either side.
        ReadOnlySpan<float> fan = [0f, 0.5f, -0.5f, 1f, -1f, IsleJumpSnap, -1.5f];
        foreach (var off in fan)
        {
            var dir = new Vector3(MathF.Cos(angle + off), 0f, MathF.Sin(angle + off));
            var spot = bram + dir * V(6f);
            if (!_world.IsLoaded((int)MathF.Floor(spot.X), (int)MathF.Floor(bram.Y), (int)MathF.Floor(spot.Z)) || IsWetAt(spot.X, spot.Z)) continue;
            spot.Y = SurfaceTopAt(spot.X, spot.Z, bram.Y + V(1f));
            // A spot is taken only if she fits there, stands on no print, and has a clear way of
            // 4.1 back toward him.
            if (!StoryFooting.StandsClear(_world, spot, Player.Width, Player.Height) || OnAnyPrint(spot, V(1f)) || !WayOnClear(spot, -dir, 4.1f)) continue;
            _player.TeleportTo(spot + Vector3.UnitY * 0.05f);
            _storyFacing = MathF.Atan2(-dir.Z, -dir.X);
            break;
        }
    }

    /// <summary>A spot beside him to walk round by, when the straight way to her passes over him.</summary>
    private Vector3? RoundBram(Vector3 bram, Vector3 wren, Vector3 from)
    {
        var guess = StandBeside(wren, from, WorldBossSongGain);
        // No detour when the straight walk passes clear of him.
        {
            var toA = new Vector2(guess.X - from.X, guess.Z - from.Z);
            var toB = new Vector2(bram.X - from.X, bram.Z - from.Z);
            // The projection is clamped to the segment, so his distance is measured to the nearest
            // point of the walk, not of the endless line.
            var along = toA.LengthSquared() < 1e-4f ? 0f : Math.Clamp(Vector2.Dot(toB, toA) / toA.LengthSquared(), 0f, 1f);
            // Half the distance from him to the straight path must exceed 1.52 for the walk to
            // count as clear.
            if ((toB - toA * along).Length() * 0.5f > 1.52f) return null;
        }
        var aimAt = WrenScene.Flat(wren - bram);
        if (aimAt.LengthSquared() < 1e-4f) aimAt = WrenScene.Flat(guess - from);
        var aside = new Vector3(-aimAt.Z, 0f, aimAt.X);
        // A step to either side of him.
        foreach (var sign in new[] { 1, -1 })
        {
            var spot = bram + aside * (sign * V(1.9f));
            spot.Y = SurfaceTopAt(spot.X, spot.Z, bram.Y + V(1f));
            if (!IsWetAt(spot.X, spot.Z) && StoryFooting.StandsClear(_world, spot, Player.Width, Player.Height) && !OnAnyPrint(spot, V(HowlNoseUp)))
                return spot;
        }
        // With neither side usable, the walk goes straight and no detour is set.
        return null;
    }

    /// <summary>Places a stand-in for the town's smoke near enough to be seen from the wreck.</summary>
    private void SetTheSceneSmoke(IncidentRun run, AmbushRun a)
    {
        // Runs once: nothing without a town smoke, and nothing again once a cutscene smoke is
        // placed.
        if (run.SmokeAt is not { } town || run.SceneSmokeAt is not null) return;
        var off = WrenScene.Flat(town - a.Stop);
        if (off.LengthSquared() < 1e-4f) return;
        // No farther than the haze lets it be seen, nor past the drawn world, nor past the town itself.
        var horizon = _world.ViewRadius * 32 * 0.5f;
        var (fogStart, fogEnd) = FogLaw.PlaceWindow(_air, GraphicsTuning.Current, V(horizon));
        var floor = fogStart * HowlSpinSeconds * 0.5f;
        // The distance is at least 60, yet never past the town itself, which wins even when it is
        // nearer than 60.
        var walked = MathF.Min(MathF.Max(MathF.Min(floor, horizon * DazeMuffleShare), 60f), WolfPack.FlatMetres(town, a.Stop));
        // Town radii are keyed by floored coordinates; with no radius known the edge is taken as
        // 40 in from the centre.
        var town0 = run.Radii.TryGetValue(((int)MathF.Floor(town.X), (int)MathF.Floor(town.Z)), out var tr) ? tr / 2f : 40f;
        var shrink = Incident.SceneSmokeShrink(WolfPack.FlatMetres(town, a.Stop) - town0, MathF.Min(fogStart / 2f, horizon * 0.97f), MathF.Min(fogEnd / 2f, horizon));
        var scenePoint = a.Stop + off * V(walked);
        // The column is set 8 below the canopy top, scaled with the shrink, so a small smoke still
        // starts hidden among the trees.
        scenePoint.Y = CanopyTop(scenePoint) - V(8f * shrink);
        run.SceneSmokeAt = scenePoint;
        run.SceneSmokeScale = Incident.SceneSmokeScaleAt(walked) * shrink;
        Console.WriteLine($"Quest: the cutscene's smoke {walked:F0} m off toward {run.Towns.FirstOrDefault().Name} (the haze {fogStart / 2f:F0}-{fogEnd / 2f:F0} m, drawn to {horizon:F0} m; the town's edge {WolfPack.FlatMetres(town, a.Stop) - town0:F0} m off, {(shrink < 1f ? "in sight" : "lost")}), drawn {run.SceneSmokeScale:F2} of the town's, {(scenePoint.Y - a.Stop.Y) * 0.5f:F0} m over the wreck.");
    }

    /// <summary>The highest solid top at and around a spot, trees included.</summary>
    private float CanopyTop(Vector3 at)
    {
        var w = SurfaceTopAt(at.X, at.Z, at.Y + V(1f));
        // The spot and its neighbours three blocks over.
        foreach (var (dx, dz) in new (float, float)[] { (0f, 0f), (3f, 0f), (-3f, 0f), (0f, 3f), (0f, -3f) })
        {
            var x = (int)MathF.Floor(at.X + V(dx)); var z = (int)MathF.Floor(at.Z + V(dz));
            var top = SurfaceTopAt(x + 0.5f, z + 0.5f, at.Y + V(1f));
            w = MathF.Max(w, top);
            // Each column is scanned 45 up from its surface so tree crowns above the ground top
            // count.
            for (var y = (int)top; y < top + V(45f); y++)
                if (Blocks.IsSolid(_world.GetBlock(x, y, z))) w = MathF.Max(w, y + 1f);
        }
        return w;
    }

    /// <summary>A shot from behind and beside her at what she's looking at; null if no shoulder has a clear view.</summary>
    private CameraPose? OverShoulder(IncidentRun run, Vector3 from, Vector3 at, bool machines = true, float fov = 50f, float higher = 0f)
    {
        var away = WrenScene.Flat(at - from);
        if (away.LengthSquared() < 1e-4f) return null;
        var beside = new Vector3(-away.Z, 0f, away.X);
        // Both shoulders at normal height are tried before either raised by 1.2, and the side that
        // last worked is tried first to keep the shot from flipping.
        foreach (var lift in new[] { 0f, 1.2f })
            foreach (var sign in new[] { run.Shoulder, -run.Shoulder })
            {
                var eye = from - away * V(3f) + beside * (sign * V(1.9f)) + Vector3.UnitY * V(2.7f + higher + lift);
                if (!CameraFree(eye, NoBodies)
                    || !WolfPack.ClearLine(eye, at, IsCameraBlocked, V(WorldBossNameUnder))
                    || machines && PrintsInTheWay(eye, at)) continue;
                run.Shoulder = sign;
                return CameraPose.Looking(eye, at, fov);
            }
        return null;
    }

    /// <summary>The camera rising behind her as the beat runs, looking up the column.</summary>
    private CameraPose RisingToTheSmoke(IncidentRun run, Vector3 smoke)
    {
        var findTheirWayDown = smoke + Vector3.UnitY * V(Incident.PlumeHeightMetres * HowlNoseUp * ColumnScale(run));
        return CameraPose.Looking(RiseEye(smoke, run.RiseAside, Incident.SmokeRise(run.InBeat)), findTheirWayDown, 50f);
    }

    private static float ColumnScale(IncidentRun run) => run.SceneSmokeAt is not null ? run.SceneSmokeScale : 1f;

    /// <summary>Behind her and to one side, pulling back and climbing as u goes from 0 to 1.</summary>
    private Vector3 RiseEye(Vector3 smoke, float aside, float u)
    {
        var onSmoke = WrenScene.Flat(smoke - _player.Position);
        if (onSmoke.LengthSquared() < 1e-4f) onSmoke = Vector3.UnitX;
        var beside = new Vector3(-onSmoke.Z, 0f, onSmoke.X);
        return _player.Position - onSmoke * V(IntroFunnelBoost + 12f * u) + beside * V(aside) + Vector3.UnitY * V(2f + 48f * u);
    }

    /// <summary>The side offset whose whole climb has the fewest blocked eyes and still sees the column at the top.</summary>
    private float ClearestRise(Vector3 smoke, float scale)
    {
        var mid = smoke + Vector3.UnitY * V(Incident.PlumeHeightMetres * HowlNoseUp * scale);
        var best = GravesLookAside; var score = int.MaxValue;
        foreach (var aside in new[] { GravesLookAside, -0.9f, 2.5f, -2.5f, 4.5f, -4.5f, 7f, -7f })
        {
            var blocked = 0;
            // The climb is sampled every 0.025 of its course, 41 points from bottom to top.
            for (var u = 0f; u <= 1.001f; u += 0.025f)
                if (!CameraFree(RiseEye(smoke, aside, u), NoBodies)) blocked++;
            // The top of the climb must see the column.
            if (!WolfPack.ClearLine(RiseEye(smoke, aside, 1f), mid, IsCameraBlocked, 0f)) blocked += 10;
            // The first fully clear offset wins at once, so the list order sets the preference.
            if (blocked == 0) return aside;
            if (blocked < score) { score = blocked; best = aside; }
        }
        return best;
    }

    /// <summary>Turns her toward the detour, else where she walks, else what she looks at.</summary>
    private void HoldTheCaptainsGaze(IncidentRun run)
    {
        if ((run.Via ?? run.WalkTo ?? run.StareAt) is not { } at) return;
        var toThem = at - _player.Position;
        if (toThem.X * toThem.X + toThem.Z * toThem.Z > 0.01f) _storyFacing = MathF.Atan2(toThem.Z, toThem.X);
    }

    private void TickTheReport(IncidentRun run)
    {
        // Once no cutscene is playing, the report quest is handed over if it's next.
        if (_cutscene is null && _quests.Next?.Id == DawnIncident)
            _quests.Give();
        // The towns are looked up again if they were lost.
        if (run.Towns.Count == 0 && WreckPlace() is { } here) FindTheTowns(run, here);
        if (_quests.Objective?.Id == DawnIncident)
            _quests.Target = ReportTarget(run);
    }

    private Vector3? WreckPlace() => _journey?.Ambush?.Stop is { } stop && stop != default ? stop
        : _savedAmbush is { } s ? new Vector3(s.X, s.Y, s.Z) : null;

    private Vector3? ReportTarget(IncidentRun run)
    {
        if (run.Towns.Count == 0) return null;
        // The mayor of the first town's the answer when he's in the world; the spot itself otherwise.
        var nearest = run.Towns[0];
        // A mayor counts only if his site matches the first town exactly.
        if (_villagers.FirstOrDefault(v => v.TypeId == "mayor" && v.Site is var (x, z) && x == nearest.X && z == nearest.Z) is { } mayor)
            return mayor.Feet;
        // With no mayor present, the target is one block over the generated ground at the town's
        // block centre.
        return new Vector3(nearest.X + 0.5f, 0f, nearest.Z + 0.5f) with { Y = _world.Generator.GetHeight(nearest.X, nearest.Z) + 1f };
    }

    /// <summary>What a mayor of one of the towns offers while the report is due.</summary>
    private string? IncidentOffer(Villager person)
    {
        if (_incident is not { Stage: IncidentStage.Report } run || _quests.Objective?.Id != DawnIncident
            || !Incident.MayorOf(person, run.Towns)) return null;
        return "I NEED TO REPORT AN ATTACK ON THE ROAD.";
    }
}
