using System.Diagnostics;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Lod;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    void TickTheSmoke(IncidentRun run, float dt)
    {
        if (run.Stage != IncidentStage.Bodies || run.SceneSmokeAt is not { } middle) return;
        float scale = ColumnScale(run);
        RaiseTheSmoke(run);
        run.PuffIn -= dt;
        // A loop, not an if, so a long frame catches up on every puff it owes; with puffs due
        // every 0.13 s, a 0.4 s frame lets out three bursts of three at once.
        while (run.PuffIn <= 0f)
        {
            // Adding the interval keeps the leftover fraction, so the spacing stays even over many
            // frames whatever the frame rate.
            run.PuffIn += 0.13f;
            for (int chimney = 0; chimney < 3; chimney++)
                Puff(middle, age: 0f, chimney, scale);
        }
    }

    void Puff(Vector3 middle, float age, int chimney, float scale)
    {
        float R() => (float)_incidentRandom.NextDouble();
        // On the lake it goes downwind like the rest of it; off it, a steady draft.
        Vector2 boat = BoatWind();
        // A wind too weak to give a direction would make Normalize divide by nearly zero, so the
        // fixed draft stands in below that.
        Vector3 wind = boat.LengthSquared() > 0.0001f ? Vector3.Normalize(new Vector3(boat.X, 0f, boat.Y))
            : new Vector3(0.6f, 0f, 0.8f);
        Vector3 at = middle + Incident.ChimneyOffset(chimney) * scale
            + new Vector3(R() - 0.5f, 0f, R() - 0.5f) * V(6f * scale);
        Vector3 begin =
              (Vector3.UnitY * V(2.8f * (0.75f + R() * 0.5f))
            + wind * V(1.1f * (0.7f + R() * 0.6f))
            + new Vector3(R() - 0.5f, 0f, R() - 0.5f) * V(0.4f)) * scale;
        _entities.SpawnPlumePuff(at, begin, V(8f * scale) * (0.8f + R() * 0.4f),
            0.12f, 30f * (0.85f + R() * 0.3f),
            Incident.SmokeColour * (0.7f + R() * 0.6f), age);
    }

    // Where the mover wants to be, as a flat direction to walk: to the next stopping place.
    // Null where nothing has been asked, or the place is already within reach.
    Vector3? IncidentStep()
    {
        IncidentRun? run = _incident;
        if (run == null) return null;
        Vector3? to = run.Via ?? run.WalkTo;
        if (to is not { } point) return null;
        float held = WolfPack.FlatMetres(point, _player.Position);
        // Within grabbing reach the mover counts as arrived, which keeps it from hunting back and
        // forth over the last step.
        if (held < GrabBegins) return null;
        return WrenScene.Flat(point - _player.Position);
    }

    // Whether the walk is the rush, taken at a sprint.
    bool IncidentRuns
    {
        get
        {
            IncidentRun? run = _incident;
            return run != null && run.Stage == IncidentStage.Rush && run.Running && run.WalkTo is not null;
        }
    }

    // How fast the mover goes, as a share of the player's own walk or sprint speed.
    float IncidentPace
    {
        get
        {
            IncidentRun? run = _incident;
            if (run == null) return 1f;

            // On the march the walk is a jog, among the bodies slower, and the rush is a sprint.
            return run.Stage switch
            {
                IncidentStage.March or IncidentStage.Arrive when !run.Running && run.WalkTo is not null => V(2.2f) / Player.WalkSpeedVoxels,
                IncidentStage.Bodies when run.WalkTo is not null => V(1.6f) / Player.WalkSpeedVoxels,
                IncidentStage.Rush when run.Running && run.WalkTo is not null => V(4.5f) / Player.SprintSpeedVoxels,
                _ => 1f,
            };
        }
    }

    // A point a few paces off something, toward where someone is speaking from.
    static Vector3 StandBeside(Vector3 thing, Vector3 from, float metres)
    {
        Vector3 away = WrenScene.Flat(from - thing);
        // Where the speaker stands on the thing itself there is no side to pick, so any fixed side
        // will do.
        if (away.LengthSquared() < 0.0001f) away = Vector3.UnitX;
        return thing + away * V(metres);
    }

    // A camera a few paces from the target on the side toward `toward`, trying angles either way
    // until one is clear; the first one tried where none is.
    CameraPose StoryShot(Vector3 target, Vector3 toward, float metres, float up, float fov,
        bool behind = false)
    {
        Vector3 sideways = WrenScene.Flat(toward - target);
        if (sideways.LengthSquared() < 0.0001f) sideways = Vector3.UnitX;
        if (behind) sideways = -sideways;

        float bearing = MathF.Atan2(sideways.Z, sideways.X);
        CameraPose? first = null;
        // Nearest angles first, each side in turn: 0.6 rad either way, then 0.3, then 1.0, then
        // straight on, then 1.5; the first clear one wins, so a small turn is always preferred to
        // a wide one.
        float[] offers = { 0.6f, -0.6f, 0.3f, -0.3f, 1.0f, -1.0f, 0f, 1.5f, -1.5f };
        foreach (float offer in offers)
        {
            float angle = bearing + offer;
            Vector3 eye = target + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * V(metres);
            // The eye is kept at least a block above the ground under it, and `up` is added after
            // that, so on a slope the camera never sinks into the hillside.
            eye.Y = MathF.Max(eye.Y, SurfaceTopAt(eye.X, eye.Z, target.Y) + 1f) + V(up);
            var pose = CameraPose.Looking(eye, target, fov);
            first ??= pose;
            if (!IsCameraBlocked(eye) && !OnAnyPrint(eye, V(0.6f))
                && WolfPack.ClearLine(eye, target, IsCameraBlocked, V(0.25f))) return pose;
        }
        // When every angle is blocked the first one tried is used; first is always set, because
        // the list is never empty.
        return first!.Value;
    }

    // The ground each vehicle covers right now. Found once a frame.
    List<Footprint> Footprints()
    {
        // Keyed on the game clock, so every query in one frame shares one list; callers must not
        // hold on to the list past the frame, since it is cleared and refilled.
        if (_printsAt == _elapsed) return _prints;
        _printsAt = _elapsed;
        _prints.Clear();

        foreach (Vehicle craft in _vehicles.All)
        {
            List<VehicleCellData> cells = craft.Machine.Cells;
            if (cells.Count == 0)
            {
                // A machine with no cells still takes up room: a zero-length print, which OnPrint
                // treats as a ring around its position.
                _prints.Add(new Footprint(craft.Position, Vector3.UnitX, 0f, Vector3.UnitZ, 0f,
                    craft.DrawnPosition.Y + V(3f), craft.Position, V(2.4f)));
                continue;
            }

            int left = int.MaxValue, right = int.MinValue, back = int.MaxValue, front = int.MinValue, height = 0;
            foreach (VehicleCellData cell in cells)
            {
                left = Math.Min(left, cell.X);
                // Right and front are one past the last cell, so the box covers whole cells; a
                // single cell at 0 gives a box from 0 to 1.
                right = Math.Max(right, cell.X + 1);
                back = Math.Min(back, cell.Z);
                front = Math.Max(front, cell.Z + 1);
                height = Math.Max(height, cell.Y + 1);
            }
            Vector3 corner = OnMachine(craft, new Vector3(left, 0, back));
            Vector3 x = OnMachine(craft, new Vector3(right, 0, back)) - corner;
            Vector3 z = OnMachine(craft, new Vector3(left, 0, front)) - corner;
            // Only the flat extent counts, so a tilted hull still gives a print lying on the
            // ground.
            x.Y = z.Y = 0;
            // The print is flat on the ground; its top is the machine's height above where it is drawn.
            float lengthX = x.Length(), lengthZ = z.Length();
            // Each cell is 0.125 of a block tall, doubled; a machine four cells high gives a top
            // one block above where it is drawn.
            float top = craft.DrawnPosition.Y + height * 0.125f * 2f;
            _prints.Add(new Footprint(corner, lengthX > 1e-3f ? x / lengthX : Vector3.UnitX, lengthX,
                lengthZ > 1e-3f ? z / lengthZ : Vector3.UnitZ, lengthZ, top,
                corner + (x + z) * 0.5f, 0.5f * MathF.Sqrt(lengthX * lengthX + lengthZ * lengthZ)));
        }
        return _prints;
    }

    // Whether a place lies inside a print, widened by `margin` on every side.
    static bool OnPrint(Footprint print, Vector3 place, float margin)
    {
        // A print with no length is a ring around its middle.
        if (print.LengthX < 1e-3f || print.LengthZ < 1e-3f) return WolfPack.FlatMetres(print.Middle, place) < 2.4f;
        Vector3 relative = place - print.Corner;
        relative.Y = 0;
        float x = Vector3.Dot(relative, print.AlongX), z = Vector3.Dot(relative, print.AlongZ);
        return x > -margin && x < print.LengthX + margin && z > -margin && z < print.LengthZ + margin;
    }

    // Whether a place lies on any vehicle's print.
    bool OnAnyPrint(Vector3 place, float margin)
    {
        foreach (var print in Footprints())
            if (OnPrint(print, place, margin)) return true;
        return false;
    }

    // Whether a straight line from one place to another passes through a print below its top.
    bool PrintsInTheWay(Vector3 from, Vector3 to)
    {
        // About one sample every 0.4 m, never fewer than two; the end points themselves are left
        // out.
        int steps = Math.Max(2, (int)(Vector3.Distance(from, to) / V(0.4f)));
        foreach (var print in Footprints())
        {
            // A print whose circle lies more than a metre off the line cannot meet it, so its
            // samples are skipped.
            if (FlatFromLine(print.Middle, from, to) > print.Reach + V(1f)) continue;
            for (int step = 1; step < steps; step++)
            {
                Vector3 at = Vector3.Lerp(from, to, step / (float)steps);
                if (at.Y < print.Top && OnPrint(print, at, V(0.1f))) return true;
            }
        }
        return false;
    }

    // How far `place` is, flat on the ground, from the segment between two points.
    static float FlatFromLine(Vector3 place, Vector3 from, Vector3 to)
    {
        Vector2 direction = new(to.X - from.X, to.Z - from.Z);
        Vector2 offset = new(place.X - from.X, place.Z - from.Z);
        // A segment with no length collapses to its start point.
        float along = direction.LengthSquared() < 1e-6f
            ? 0f
            : Math.Clamp(Vector2.Dot(offset, direction) / direction.LengthSquared(), 0f, 1f);
        return (offset - direction * along).Length();
    }

    // Where to stand to film a group of people, or the nearest story shot where no searched place is clear.
    CameraPose PeopleShot(Vector3 look, Vector3 front, float metres, float up, float fov,
        IReadOnlyList<Vector3> faces, IReadOnlyList<(Vector3 Middle, float Height)> bodies, string what,
        Vector3? facing = null, float[]? turns = null, float[]? lifts = null)
    {
        var sw = Stopwatch.StartNew();
        // A zero front would give a meaningless angle, so it falls back to the x axis.
        if (front.LengthSquared() < 1e-4f) front = Vector3.UnitX;
        (CameraPose? pose, int shown) = PeopleShotSearch(look, front, metres, up, fov, faces, bodies, facing, turns, lifts);
        if (pose is not { } found)
        {
            Console.WriteLine($"Story: no eye in the open for {what} - the nearest shot instead.");
            return StoryShot(look, look + front * V(metres), metres, up, fov, behind: false);
        }
        Console.WriteLine($"Story: {what} filmed from {WolfPack.FlatMetres(found.Eye, look):F1} m, {shown} of {faces.Count} faces in sight ({sw.Elapsed.TotalMilliseconds:F0} ms).");
        return found;
    }

    // The best-scoring place from which a camera may see the faces, and how many faces it shows.
    (CameraPose? Pose, int Shown) PeopleShotSearch(Vector3 look, Vector3 front, float metres, float up, float fov,
        IReadOnlyList<Vector3> faces, IReadOnlyList<(Vector3 Middle, float Height)> bodies,
        Vector3? facing, float[]? turns, float[]? lifts)
    {
        if (front.LengthSquared() < 1e-4f) front = Vector3.UnitX;
        float toward = MathF.Atan2(front.Z, front.X);

        CameraPose? best = null;
        float bestScore = float.NegativeInfinity;
        int bestShown = 0;

        // Turns outermost, then reaches, then lifts; on a tie the first one tried wins.
        foreach (float turn in turns ?? Incident.ShotTurns)
        foreach (float reach in Incident.ShotReaches)
        foreach (float lift in lifts ?? Incident.ShotLifts)
        {
            float turned = toward + turn;
            Vector3 eye = look + new Vector3(MathF.Cos(turned), 0f, MathF.Sin(turned)) * V(metres * reach);
            // The eye keeps at least the target's height and 1.2 m over the ground before `up` and
            // the lift are added.
            eye.Y = MathF.Max(look.Y, SurfaceTopAt(eye.X, eye.Z, look.Y) + V(1.2f)) + V(up + lift);

            if (!CameraFree(eye, bodies)) continue;
            var pose = CameraPose.Looking(eye, look, fov);
            int scored = 0;
            float score = 0f;

            // Every face is scored; the first one only when the camera is in front of it.
            foreach (Vector3 person in faces)
            {
                // Faces are compared by value, so any other face at exactly the first one's spot
                // is held to the same facing rule.
                if (facing is { } way && person == faces[0] && !Incident.InFrontOf(eye - person, way)) continue;
                if (InFrame(pose, person) && Sees(eye, person, bodies)) { scored++; score += 1f; }

                // A little lower, the features count for half.
                Vector3 features = person - Vector3.UnitY * V(0.65f);
                if (InFrame(pose, features) && Sees(eye, features, bodies)) score += 0.5f;
            }
            score = Incident.ShotScore(score, turn, reach, lift);
            // Strictly greater, so a tie keeps the earlier try, as the loop order above says.
            if (score <= bestScore) continue; 
            bestScore = score;
            best = pose;
            bestShown = scored;
        }
        return (best, bestShown);
    }

    // Whether a camera may stand here: clear of the rock around it, out of the water, off any print,
    // and not inside a body.
    bool CameraFree(Vector3 eye, IReadOnlyList<(Vector3 Middle, float Height)> bodies)
    {
        float s = V(0.25f);
        // Seven samples a quarter metre apart keep the near plane from clipping into a block
        // beside the eye.
        if (IsCameraBlocked(eye) || IsCameraBlocked(eye + Vector3.UnitX * s) || IsCameraBlocked(eye - Vector3.UnitX * s)
            || IsCameraBlocked(eye + Vector3.UnitZ * s) || IsCameraBlocked(eye - Vector3.UnitZ * s)
            || IsCameraBlocked(eye + Vector3.UnitY * s) || IsCameraBlocked(eye - Vector3.UnitY * s)) return false;
        if (_world.GetBlock((int)MathF.Floor(eye.X), (int)MathF.Floor(eye.Y), (int)MathF.Floor(eye.Z)) == BlockType.Water) return false;
        if (OnAnyPrint(eye, V(0.6f))) return false;
        foreach (var b in bodies)
            // Close to a body and below the top of its head.
            if (WolfPack.FlatMetres(b.Middle, eye) < 0.7f && eye.Y < b.Middle.Y + b.Height + V(0.4f)) return false;
        return true;
    }

    // Whether a point would appear on the screen from the eye's point of view: ahead of it,
    // and within the half-angle the field of view leaves it with either way.
    static bool InFrame(CameraPose pose, Vector3 point)
    {
        Vector3 forward = pose.Forward;
        Vector3 right = Vector3.Cross(forward, Vector3.UnitY);
        // Looking straight up or down leaves no sideways axis, and such a view counts as showing
        // nothing.
        if (right.LengthSquared() < 1e-6f) return false;   
        right = Vector3.Normalize(right);
        Vector3 up = Vector3.Cross(right, forward);
        Vector3 toward = point - pose.Eye;
        float ahead = Vector3.Dot(toward, forward);
        // Points closer than half a metre are out of frame, so a face right against the lens is
        // never scored.
        if (ahead <= 0.5f) return false;
        // The field of view is taken as vertical; 0.88 keeps points off the edge, and the
        // horizontal limit is widened by a 16:9 screen shape.
        float half = MathF.Tan(pose.Fov * MathF.PI / 360f) * 0.88f;
        return MathF.Abs(Vector3.Dot(toward, up)) / ahead < half
            && MathF.Abs(Vector3.Dot(toward, right)) / ahead < half * 16f / 9f;
    }

    // Whether the eye has straight line to a point: nothing in the rock, on a print, or another body in the way.
    bool Sees(Vector3 eye, Vector3 point, IReadOnlyList<(Vector3 Middle, float Height)> bodies)
    {
        if (!WolfPack.ClearLine(eye, point, IsCameraBlocked, V(0.3f))) return false;

        // A print in the way hides the point, unless the point is on a print itself.
        if (!OnAnyPrint(point, V(0.3f)) && PrintsInTheWay(eye, point)) return false;

        foreach (var body in bodies)
        {
            Vector3 middle = body.Middle;
            // A point on the body itself is not hidden by it.
            if (WolfPack.FlatMetres(middle, point) < GrabBegins && point.Y > middle.Y - V(0.3f)
                && point.Y < middle.Y + body.Height + V(0.3f)) continue;
            if (Incident.BodyInTheWay(eye, point, middle, body.Height)) return false;
        }
        return true;
    }

    // Dry, loaded ground under open sky within `upTo` blocks of a place, where someone could stand.
    Vector3? OpenGroundNear(Vector3 middle, float upTo)
    {
        // Someone must fit there: the guard's size, or the mover's.
        MobKind? speaker = _entities.ResolveNamed("town_guard") ?? WrenKind;
        for (float radius = 0f; radius <= upTo; radius += 2.5f)
        {
            // The middle is tried once; each ring after it has at least eight places, more as it
            // widens, 1.6 for every block of radius.
            int slots = radius < 0.1f ? 1 : Math.Max(8, (int)(radius * 1.6f));
            for (int slot = 0; slot < slots; slot++)
            {
                float angle = slot * (MathF.PI * 2f / slots);
                Vector3 at = middle + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * V(radius);
                // Unloaded chunks read as empty, so they are skipped rather than taken as open
                // ground.
                if (!_world.IsLoaded((int)MathF.Floor(at.X), (int)MathF.Floor(middle.Y), (int)MathF.Floor(at.Z))) continue;
                if (IsWetAt(at.X, at.Z)) continue;
                at.Y = SurfaceTopAt(at.X, at.Z, middle.Y);
                if (speaker != null && !StoryFooting.StandsClear(_world, at, speaker.Width, speaker.Height)) continue;
                if (OpenSky(at)) return at;
            }
        }
        return null;
    }

    // Whether nothing solid stands over a place, from head height up to twelve blocks.
    bool OpenSky(Vector3 feet)
    {
        int x = (int)MathF.Floor(feet.X), z = (int)MathF.Floor(feet.Z);
        // The check starts at 2.2 so the person's own headroom is left to StandsClear.
        for (float up = 2.2f; up <= 12f; up += 0.5f)
            if (Blocks.IsSolid(_world.GetBlock(x, (int)MathF.Floor(feet.Y + V(up)), z))) return false;
        return true;
    }

    // Someone for the story to film: a resting, scripted, spared person who drops nothing.
    Mob? SpawnStoryPerson(string design, Vector3 feet, Vector3 facing, float healthTimes = 1f)
    {
        MobBlueprint? blueprint = _mobDatabase.Find(design);
        MobKind? kind = blueprint == null ? null : _entities.ResolveNamed(design);
        if (kind == null) return null;
        // Settled onto the ground where they stand.
        Vector3 start = SettleFeet(feet, kind) + Vector3.UnitY * 0.05f;
        var scales = WorldRings.MobScalesAt((int)start.X, (int)start.Z);
        // Only the first scale is multiplied by healthTimes; the other two stay as the place gives
        // them.
        Mob mob = _entities.SpawnAt(kind, start, 1, persistent: true, scales: (scales.Item1 * healthTimes, scales.Item2, scales.Item3));
        _entities.ApplyDesign(mob, blueprint!);
        mob.Scripted = true;
        mob.Spared = true;
        // An empty list, not null, so a death rolls no drops.
        mob.LootTable = new List<LootEntry>();   // A story person drops nothing.
        mob.Facing = MathF.Atan2(facing.Z, facing.X);
        return mob;
    }

    // Where someone stands on the ground at or below a place, a hair above the surface.
    Vector3 CaptainGround(Vector3 at)
        => new(at.X, SurfaceTopAt(at.X, at.Z, at.Y + 1f) + 0.05f, at.Z);

    bool IntroHoldsTheClock => _intro is not null;

    void BeginIntro(int seed)
    {
        // Only one intro or arrival runs at a time; a second call does nothing.
        if (_intro != null || _arrival != null) return;
        IntroTuning.Load(Paths.ContentRoot);
        IntroConfig introCfg = IntroTuning.Current;
        var session = new IntroSession(seed, new IntroTimeline(introCfg))
        {
            // The intro opens on its card (the enum's default is the title, the second cutscene).
            Part = IntroPart.Card,
            Given = _online?.StoryWorld,
            ToldHomesteads = HomesteadsToldForTheIntro(),
        };

        _intro = session;
        // A player with no saved game cannot skip the story.
        session.MaySkip = SaveSystem.AnyGame();

        // Online, the skip is always allowed.
        if (Online) session.MaySkip = true;
        if (!session.MaySkip)
            Console.WriteLine("Intro: no save game yet - the storm is played through, no skipping it.");
        _screen = Screen.Intro;
        SetMouseCaptured(true);
        _player.ClearForLoad();
        // Spending all coins leaves the player with none going into the story.
        _player.TrySpend(_player.Coins);

        string songPath = Path.Combine(Paths.Music, introCfg.Song);
        // With no song file, or when it will not play, Scored is false and the intro runs on its
        // own seconds.
        session.Scored = File.Exists(songPath)
            && _music.PlayScore(songPath, TimeSpan.Zero, 0.05f,
                IntroMix.SongGain(_music.Volume, introCfg), loop: false);

        MixIntro(session);
        if (_music.ScoreLength is { } songLength)
            Console.WriteLine($"Intro: the song is {songLength.TotalSeconds:F1} s; with these shots the player takes control at {session.Timeline.ControlAt:F1} s into it. A run of {session.Timeline.MinigameForSongEnd((float)songLength.TotalSeconds):F1} s " + $"would end the song on the last frame of the second cutscene.");


        _day.SetTime(introCfg.NightHour);        // Night: the course is set toward the moon
        Vector3 sun = -_day.SunDirection;
        Vector3 heading = Vector3.Normalize(new Vector3(sun.X, 0f, sun.Z));
        session.Heading = heading;
        session.Right = Vector3.Normalize(Vector3.Cross(heading, Vector3.UnitY));
        session.HeadingYaw = MathF.Atan2(heading.Z, heading.X);

        // The story's place in the world, on the lifted terrace.
        session.Origin = new Vector3(0f, IntroBrim, 0f);
        session.Ocean = OceanWorld.Start();

        session.RealWorld = new VoxelWorld(_gl, seed, 8) { MaxPendingJobs = StageJobs(session) };
        session.RealWorld.RenderRadius = 8;
        session.RealWorld.ViewRadius = StageViewChunks();
        session.RealLod = new LodField(new LodSource(session.RealWorld.Generator),
            GraphicsTuning.Current.LodThreads > 0 ? GraphicsTuning.Current.LodThreads : null) { WorkerLimit = 1 };
        session.RealRenderer = NewStageRenderer();

        // The collector keeps its pauses short while the intro's world is being built.
        session.WasLatency = System.Runtime.GCSettings.LatencyMode;
        // The previous mode is kept in WasLatency so it can be put back when the intro ends.
        System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
        Console.WriteLine($"Intro: begun, seed {seed}. The course runs {session.HeadingYaw:F2} rad, toward the moon.");
    }

    int StageViewChunks() =>
        Math.Min(ViewDistance.ClampForMachine(_viewChunks, _reversedDepthCapable), 48);

    static int StageJobs(IntroSession s) => s.Part switch
    {
        IntroPart.Card => Math.Max(2, Environment.ProcessorCount / 2),
        IntroPart.Run => 2,
        _ => 4,
    };

    // ------------------------------------------------------------------ The introduction

    void TickIntro(IntroSession s, float dt)
    {
        TickSkip(s, dt);
        // The skip can end the intro during this call, so the session must not be ticked further.
        if (_intro is null) return; // the skip just left the intro behind

        TickRealWorld(s, dt);
        // The ocean is built off the main thread; it is stood up once, the first frame its task is
        // done.
        if (!s.OceanUp && s.Ocean is { IsCompleted: true } done) StandUpOcean(s, done.GetAwaiter().GetResult());

        float? songSeconds = SongSeconds(s);

        // Each part of the intro is clocked by the song.
        switch (s.Part)
        {
            case IntroPart.Card:
            case IntroPart.Opening:
                s.Song.Tick(dt, songSeconds);
                // Until the ocean is up, the clock is held just short of the card's end.
                if (!s.OceanUp && s.Song.Seconds >= s.Timeline.CardEnds - 0.1f)
                    s.Song.Set(s.Timeline.CardEnds - 0.1f);

                // The moment, and with it the part, is read from where the song is.
                s.Moment = s.Timeline.BeforeRun(s.Song.Seconds);
                s.Part = s.Moment.Part;

                if (s.OceanUp) SailOpening(s, dt); // The boat sails the opening once the ocean is up.

                if (s.Part == IntroPart.Run)
                {
                    StartRun(s);
                }
                break;

            case IntroPart.Run:
                TickRun(s, dt, songSeconds);
                break;

            case IntroPart.Title:
            case IntroPart.Landing:
                // After the run the song is read relative to where the minigame was due to end, so
                // the second cutscene stays on the music however long the run took; while held, it
                // runs on its own time.
                s.After.Tick(dt, songSeconds is { } at && !s.Held ? at - (s.RunSongStart + s.Config.MinigameSeconds) : null);
                TickSecondCutscene(s, dt);
                break;
        }
        // The cutscene may have ended the intro, and the world below belongs to it.
        if (_intro is null) return; // the cutscene may have ended the intro

        MixIntro(s);
        if (s.OceanUp || s.Swapped)
        {
            TickIntroWorld(s, dt);
            AimIntroCamera(s, dt);
            UpdateWorld(); // Generation, the lod field, the renderer: the same calls the game makes a frame of gameplay.
        }
    }

    // The sound effects and nature play at the intro's own share of the master volume.
    void MixIntro(IntroSession s)
    {
        AudioConfig saved = AudioTuning.Current;
        float share = IntroMix.EffectsShare(s.Config, s.Moment);
        _stage.Volume = saved.MasterVolume * share;
        _nature.Volume = saved.MasterVolume * saved.NatureVolume * share;
    }

    // Where the score is, in seconds, or null when it is not playing, nearly over, or the run is ending.
    float? SongSeconds(IntroSession s)
    {
        if (s.Scored && _music.ScorePosition is { } at && _music.ScoreLength is { } len)
        {
            // In the last quarter second, or once the run is dying, the song no longer drives the
            // clock, so the parts can finish on their own time.
            if (at >= len - TimeSpan.FromSeconds(0.25) || s.Dying >= 0f) return null; // the song is ending, or the run is
            return (float)at.TotalSeconds;
        }
        return null; // no score: the card's own seconds stand in
    }

    // ---- The world while the intro holds the world --------------------------

    // Vehicles, creatures, weather and the storm's effects, once the intro has a world.
    void TickIntroWorld(IntroSession s, float dt)
    {
        float steps = dt * s.SlowMotion;
        _vehicles.Animate(steps, _elapsed, BoatWind(),
            _world, s.Boat is { Afloat: true });
        TipInFunnel(s);
        SettleRide();
        _vehicles.Sound(ascending: false, descending: false);

        if (s.Boat is { } craft && _vehicles.Riding == craft) DriveBoatSpray(craft, steps);

        _entities.SuppressWildSpawns = true;
        _entities.Update(steps, _player);
        _player.TickHurt(steps);
        _weather.RenderRadiusChunks = _world.RenderRadius;
        _weather.Update(dt, _player, _vehicles, inDungeon: false, _camera.Position);
        TickIntroLightning(s, dt);
        WarnBolts(s);
        RenewIntroFunnel(s);
        SprayUnderFunnel(s);

        // The sky clears over the title's ride-in shots and closes again elsewhere.
        bool overhead = s.Part == IntroPart.Title
            && s.Moment.Shot is IntroShot.RideInFinding or IntroShot.RideInVictory;
        // Takes 2.2 s to clear fully or close again, kept between 0 and 1.
        s.Clear = Math.Clamp(s.Clear + (overhead ? dt : -dt) / 2.2f, 0f, 1f);
        s.Jolt = MathF.Max(0f, s.Jolt - dt * 3f);
        // A jolt fades in a third of a second, a flash in about 0.6 s, a close call in one second.
        s.Flash = MathF.Max(0f, s.Flash - dt * 1.6f);
        s.CloseCall = MathF.Max(0f, s.CloseCall - dt);
    }
}
