using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game
{
    // ── The captain: Wren's father ────────
    private Mob SpawnBram(Vector3 feet, Vector3 facing)
    {
        // Bram is only spawned when both the blueprint and its named kind resolve; otherwise the
        // caller gets null despite the non-nullable return type.
        MobBlueprint? blueprint = _mobDatabase.Find("wren_father");
        MobKind? kind = blueprint is null ? null : _entities.ResolveNamed("wren_father");
        if (blueprint is null || kind is null) return null!;
        // Feet are settled to the kind's footing, then lifted 0.05 so the body does not start
        // inside the ground.
        Mob bram = _entities.SpawnAt(kind, SettleFeet(feet, kind) + Vector3.UnitY * 0.05f, 1, true);
        _entities.ApplyDesign(bram, blueprint);
        bram.Scripted = true;
        bram.Spared = true;
        // Facing is a yaw in radians from the X axis toward Z, taken from the flat components of
        // the direction vector.
        bram.Facing = MathF.Atan2(facing.Z, facing.X);
        return bram;
    }

    /// <summary>The way BACK - the farm's way reversed, then carried on over the ground
    /// beyond its end and smoothed. <c>null</c>: no way.</summary>
    private StoryRide? StoryRoad(StoryFarm farm)
    {
        List<Vector3> road = farm.Way();
        // A way of fewer than two points has no heading to continue along, so there is no road
        // back.
        if (road.Count < 2) return null;
        List<Vector3> home = new(road);
        home.Reverse();
        Vector3 stay = home[^1];
        // The heading is the last leg of the reversed way, flattened, so the continuation carries
        // on in the direction the road was already going.
        Vector3 heading = Core.Intro.WrenScene.Flat(stay - home[^2]);

        List<Vector3> fromHere = Core.Intro.StoryRide.WayOn(stay, heading, WorldScale.ToVoxels(3.8f) * 37.65f,
            (x, z, y) => SurfaceTopAt(x, z, y), (x, z) => IsWetAt(x, z),
            2f, 2.2f);
        // The first point of the continuation repeats the reversed way's end, so it is skipped to
        // avoid a duplicate point.
        home.AddRange(fromHere.Skip(1));
        List<Vector3> back = Core.Intro.StoryRide.Smooth(home, (x, z, y) => SurfaceTopAt(x, z, y), 1f, 5);
        // Smoothing can drop points; a result with fewer than two points is treated as no road.
        return back.Count < 2 ? null : new Core.Intro.StoryRide(back);
    }

    // ── Morning: he wakes in the bed; an engine outside
    private void BeginMorning(JourneyRun run)
    {
        Cutscene cs = OpenCutscene("morning");
        cs.Black = 1f;
        cs.Caption = null; // Wren's line is the whole of it

        // The bed side is only recomputed when no bed is known yet; a found bed overwrites the
        // run's bed side.
        if (_bedAt.Item1 == default)
        {
            var bed = BigBed();
            if (bed is { } b) run.BedSide = BesideTheBed(b);
        }
        // The player is laid down before the shots are chosen, so both cameras frame the scene as
        // it will be seen.
        LayInTheBed(run, true);
        run.Bedroom = BedroomShot(run);
        run.Window = WindowShot(run);
        cs.Pose = run.Bedroom;
        cs.Subject = run.Car?.Position; // the cut swings toward the engine
        run.EngineStarted = false;
        run.GotUp = false;
        run.Enter(JourneyStage.Morning);
        Console.WriteLine("Quest: the next morning - an engine outside.");
    }

    /// <summary>The camera for the lying-in-bed shot: the first angle about the bed whose eye
    /// is not blocked and has a clear line to the bed; else a fixed offset toward the bed's
    /// side.</summary>
    private CameraPose BedroomShot(JourneyRun run)
    {
        Vector3 bed = _bedAt.Item1;
        Vector3 at = bed + Vector3.UnitY * WorldScale.ToVoxels(1.3f);
        Vector3 side = Core.Intro.WrenScene.Flat(run.BedSide - bed);
        float toSide = MathF.Atan2(side.Z, side.X);
        // Bearings are tried nearest the bed's side first, alternating sides and widening, so the
        // first clear pose is the one closest to side-on.
        foreach (float offset in new[] { 0.35f, -0.35f, 0.7f, -0.7f, 0f, ChestClearMetres, -1.1f })
        foreach (float reach in new[] { IntroFunnelBoost, 2.1f, 1.7f })
        foreach (float rise in new[] { 1.9f, 1.6f })
        {
            float bearing = toSide + offset;
            Vector3 at2 = bed + new Vector3(MathF.Cos(bearing), 0f, MathF.Sin(bearing))
                * WorldScale.ToVoxels(reach) + Vector3.UnitY * WorldScale.ToVoxels(rise);
            // A pose counts only if the eye cell is open and the line to the bed is clear; the
            // first one passing both wins.
            if (IsCameraBlocked(at2)) continue;
            if (!WolfPack.ClearLine(at2, at, IsCameraBlocked, WorldScale.ToVoxels(WorldBossNameUnder))) continue;
            return CameraPose.Looking(at2, at, 58f);
        }
        // Fallback when every candidate is blocked: a fixed offset along the side direction,
        // raised half a unit, with a wider field of view.
        return CameraPose.Looking(at + new Vector3(
            MathF.Cos(toSide), 0f + 0.5f, MathF.Sin(toSide)) * WorldScale.ToVoxels(1.6f), at, 62f);
    }

    private CameraPose WindowShot(JourneyRun run)
    {
        // The window looks at the midpoint between car and wagon, 1 m up, when both exist;
        // otherwise at a point above the bed side.
        Vector3 show = run.Car is { } cr && run.Wagon is { } gg
            ? (cr.Position + gg.Position) * 0.5f + Vector3.UnitY * WorldScale.ToVoxels(1f)
            : run.BedSide + Vector3.UnitY * WorldScale.ToVoxels(1f);
        Vector3 winFeet = run.BedSide + Vector3.UnitY * WorldScale.ToVoxels(1.6f);
        Vector3 post = Core.Intro.WrenScene.Flat(show - winFeet);
        // Out through the wall - the first clear cell past it holds the eye
        bool seenWall = false;
        // The eye is marched out in 0.25-voxel steps for up to 14 m. Open cells before any wall
        // are skipped, so the eye lands outside the room, not inside it.
        for (float run0 = 0f; run0 < WorldScale.ToVoxels(14f); run0 += 0.25f)
        {
            Vector3 at = winFeet + post * run0;
            if (IsCameraBlocked(at)) { seenWall = true; continue; }
            if (!seenWall) continue;
            Vector3 eye = at + post * WorldScale.ToVoxels(0.35f);
            // The player's window spot sits 1.2 m back from the first clear cell, at floor level;
            // the 1.6 m eye lift is taken off again.
            run.AtWindow = winFeet + post * MathF.Max(0f, run0 - WorldScale.ToVoxels(1.2f))
                - Vector3.UnitY * WorldScale.ToVoxels(1.6f);
            return CameraPose.Looking(eye, show, 50f);
        }
        // When no wall and clearing are found within range, the player stays at the bed side and
        // the camera falls back to a high view from behind the direction of sight.
        run.AtWindow = run.BedSide;
        return CameraPose.Looking(
            show + new Vector3(-post.X, 0f, -post.Z) * WorldScale.ToVoxels(9f)
               + Vector3.UnitY * WorldScale.ToVoxels(5f), show, 52f);
    }

    private void TickMorning(JourneyRun run, float dt)
    {
        Cutscene? cs = _cutscene;
        // If the morning cutscene was closed or replaced, the stage ends at once, so the journey
        // cannot stall in Morning.
        if (cs is null || cs.Name != "morning") { EndMorning(run); return; }
        float t = cs.Real;
        // Fade from black over the first 1.4 s; at t = 0.7 the black is 0.5.
        cs.Black = 1f - Math.Clamp(t / 1.4f, 0f, 1f);          // outside comes up out of the dark

        // The flag makes each cue fire only once per scene, even though this runs every frame.
        if (!run.EngineStarted && t >= 0.6f && run.Car is { } here)
        {
            // The engine starts.
            run.EngineStarted = true;
            Sfx.PlayAt("car_start", here.Position, GravesLookAside, 1f);
        }

        if (!run.GotUp && t >= 1.4f)
        {
            // He gets up - out of the blanket.
            run.GotUp = true;
            AnimationClip? getup = AnimationLibrary.TryGet("bed-getup");
            if (getup is not null) _player.Animation.Start(getup);
        }

        // At 4.4 s the player is lifted out of the bed and placed at the window, but only while he
        // is still perched and not riding a vehicle.
        if (t >= 4.4f && _player.RidePerch is not null && _vehicles.Riding is null)
        {
            OutOfTheBed();
            _player.TeleportTo(run.AtWindow + Vector3.UnitY * 0.05f);
            // Facing the car
            if (run.Car is { } gone)
                _player.Facing = _facingYaw = MathF.Atan2(gone.Position.Z - _player.Position.Z,
                    gone.Position.X - _player.Position.X);
        }

        // The pose switches from the bedroom to the window shot on the same frame as the teleport.
        cs.Pose = t < 4.4f ? run.Bedroom : run.Window;

        foreach (Mob? m in new[] { run.Girl, run.Father })
        {
            if (m is null) continue;
            m.Halt();
            m.TurnToward(run.AtWindow, dt, 8f);
        }

        // Wren's call opens at 5.6 s, only if she exists and no talk is already running.
        if (t >= 5.6f && cs.Talk is null && run.Girl is not null)
            cs.Talk = new StoryTalk([.. Core.Intro.Journey.WrenCalls], Gender.Female,
                DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"),
                DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
        StoryTalk? talk = cs.Talk;
        // A second and a half after the words are out
        bool said = talk is { Typing: false } && t >= (_morningSaidAt ??= t) + 1.6f;
        // The scene also ends at a hard time limit, or at 7.6 s when there is no Wren to speak.
        if (said || t >= WordPixelMetres || (run.Girl is null && t >= 7.6f))
            EndMorning(run);
    }

    private void EndMorning(JourneyRun run)
    {
        // Cleared so the next morning scene measures its own finish time afresh.
        _morningSaidAt = null;
        _cutscene?.Close();
        if (_vehicles.Riding is null) OutOfTheBed();
        SeatTheFolk(run);
        // The boarding quest is given only if it is the next one due, so repeat calls do not give
        // it twice.
        if (_quests.Next?.Id == "board_the_wagon") _quests.Give();
        _quests.Target = run.Wagon?.Position;
        run.Enter(JourneyStage.Board);
        Console.WriteLine("Quest: get in the wagon - " +
            (run.Wagon is { } w ? $"{WolfPack.FlatMetres(w.Position, _player.Position):F0} m" : "no wagon") + " away.");
    }

    /// <summary>Wren on the BENCH of the wagon, Bram in the DRIVER's seat of the car -
    /// the chain (<see cref="WrenScene.MachinePoint"/>), so the places match
    /// wherever the vehicles sit.</summary>
    private void SeatTheFolk(JourneyRun run)
    {
        // Seats come from the vehicle's own machine points, so the places follow the vehicles
        // wherever they are.
        if (run.Wagon is { } wagon && run.Girl is { } girl
            && _scene?.MachinePoint(wagon, WrenBench) is { } bench)
        {
            girl.Pinned = true;
            girl.Seated = true;
            girl.Halt();
            girl.PlaceFeet(_scene.SeatedFeet(girl, bench));
            girl.Facing = wagon.Facing + MathF.PI; // faces backward
        }

        if (run.Car is { } car && run.Father is { } illu
            && _scene?.MachinePoint(car, DriverSeat) is { } wheel)
        {
            illu.Pinned = true;
            illu.Seated = true;
            illu.Halt();
            illu.PlaceFeet(_scene.SeatedFeet(illu, wheel));
            illu.Facing = car.Facing; // facing the nose
        }
    }

    /// <summary>Waiting for him to board the wagon.</summary>
    private void TickBoard(JourneyRun run)
    {
        // A morning still waiting to be laid out is set up once the story is free; the engine
        // counts as already running, so its cue does not replay.
        if (_layMorningPending && _storyFarm is not null && FreeForTheStory())
        {
            _layMorningPending = false;
            LayTheMorning(run);
            run.EngineStarted = true;
        }

        // Story folk that are gone from the world are let go; whoever is left stands by the car.
        if (run.Girl is not null && !_entities.Mobs.Contains(run.Girl)) run.Girl = null;
        if (run.Father is not null && !_entities.Mobs.Contains(run.Father)) run.Father = null;
        if (run.Girl is null || run.Father is null)
        {
            if (run.Car is not null && FreeForTheStory()) StandTheFolkByTheCar(run);
        }
        SeatTheFolk(run);

        // The quest marker follows the wagon.
        if (run.Wagon is { Position: var at }) _quests.Target = at;

        if (!_layMorningPending && _cutscene is null && _quests.Next?.Id == "board_the_wagon")
            _quests.Give();

        // A save taken on the road resumes here: the player is put straight back into the wagon
        // once both vehicles exist and the story is free.
        if (_rideAgainPending && run.Wagon is not null && run.Car is not null && !_layMorningPending
            && FreeForTheStory())
        {
            _rideAgainPending = false;
            BoardTheWagon(run);
            Console.WriteLine("Quest: the road again, from the yard (a save from the road): the jacket's hand-over first.");
        }
    }

    /// <summary>Seats him in the wagon and opens the jacket scene.</summary>
    private void BoardTheWagon(JourneyRun run)
    {
        if (run.Wagon is not { } wagon) return;
        // Seat and settle first, so the jacket shot is framed from his riding position.
        _vehicles.Seat(_player, wagon);
        SettleRide();
        BeginJacket(run); // the jacket scene plays in the ride
    }

    /// <summary>The boarding stop is done - the drive begins.</summary>
    private void OnToTheRoad(JourneyRun run)
    {
        _quests.Complete("board_the_wagon", true);
        BeginDrive(run);
    }

    /// <summary>His JACKET over her shoulders - her line first, then the hand-over.</summary>
    private void BeginJacket(JourneyRun run)
    {
        SeatTheFolk(run);
        Cutscene cs = OpenCutscene("jacket");
        cs.Talk = new StoryTalk(Core.Intro.Journey.JacketLines, Gender.Female,
            DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"),
            DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
        run.Shot = WagonShot(run);
        cs.Pose = run.Shot;
        cs.Subject = run.Girl is { } w ? w.Feet + Vector3.UnitY * (w.Height * 0.78f) : null;
        run.JacketOut = null;
        run.Enter(JourneyStage.Jacket);
        Console.WriteLine("Quest: in the wagon - Wren's jacket.");
    }

    /// <summary>Over the captain's shoulder toward her chest; else side-on to the pair;
    /// else a fixed offset to the side.</summary>
    private CameraPose WagonShot(JourneyRun run)
    {
        Vector3 theirs = CaptainsChest();
        // Without Wren, her chest is guessed 1.6 m ahead of the captain along the wagon's facing.
        Vector3 hers = HerChest(run) ?? theirs + new Vector3(
            MathF.Cos(run.Wagon?.Facing ?? 0f), 0f, MathF.Sin(run.Wagon?.Facing ?? 0f)) * WorldScale.ToVoxels(1.6f);
        Vector3 out1 = Core.Intro.WrenScene.Flat(hers - theirs);
        Vector3 across = new(-out1.Z, 0f, out1.X);
        Vector3 aim = hers + Vector3.UnitY * WorldScale.ToVoxels(0.2f);
        foreach (float side in new[] { 1f, -1f })
            foreach (float back in new[] { 2.4f, 1.9f })
            {
                Vector3 eye = theirs - out1 * WorldScale.ToVoxels(back)
                    + across * (side * WorldScale.ToVoxels(1.3f)) + Vector3.UnitY * WorldScale.ToVoxels(1.2f);
                if (IsCameraBlocked(eye)) continue;
                if (!WolfPack.ClearLine(eye, aim, IsCameraBlocked, WorldScale.ToVoxels(WorldBossNameUnder))) continue;
                // The camera aims two thirds of the way toward her and one third toward him,
                // keeping both in frame.
                return CameraPose.Looking(eye, (aim * 2f + theirs) / 3f, 48f);
            }
        // Side-on: down either flank, the pair centred in it
        Vector3 both = (theirs + hers) * 0.5f;
        foreach (float side in new[] { 1f, -1f })
            foreach (float back in new[] { 4.2f, 3.6f, 3f })
            {
                Vector3 eye = both + across * (side * WorldScale.ToVoxels(back))
                    + Vector3.UnitY * WorldScale.ToVoxels(IsleJumpSnap);
                if (IsCameraBlocked(eye)) continue;
                if (!WolfPack.ClearLine(eye, both, IsCameraBlocked, WorldScale.ToVoxels(WorldBossNameUnder))) continue;
                return CameraPose.Looking(eye, both, 48f);
            }
        return CameraPose.Looking(both + across * WorldScale.ToVoxels(4.2f)
            + Vector3.UnitY * WorldScale.ToVoxels(1.8f), both, 52f);
    }

    /// <summary>His chest.</summary>
    private Vector3 CaptainsChest() => _player.VisualFeet + Vector3.UnitY * (Player.Height * 0.6f);

    /// <summary>Her chest, if she is there.</summary>
    private static Vector3? HerChest(JourneyRun run) => run.Girl is { } g
        ? g.Feet + Vector3.UnitY * (g.Height * 0.6f)
        : null;

    private void TickJacket(JourneyRun run, float dt)
    {
        SeatTheFolk(run);
        if (run.Girl is { } girl)
            girl.Facing = MathF.Atan2(
                _player.Position.Z - girl.Feet.Z, _player.Position.X - girl.Feet.X); // she turns to him

        Cutscene? jcs = _cutscene;
        // If the jacket scene was closed from outside, the hand-over is still completed so the
        // jacket is never lost.
        if (jcs is null || jcs.Name != "jacket")
        {
            GiveTheJacket(run);
            OnToTheRoad(run);
            return;
        }
        jcs.Pose = run.Shot;
        if (jcs.Talk is { At: >= 1 })
            run.JacketOut ??= jcs.Real;
        if (run.JacketOut is { } outAt && !run.JacketGiven && _items.Find("linen_jacket") is { } jacket)
        {
            // The hand-over starts 0.8 s after that. The value dtA runs from 0 to 1 over the given
            // span, and the hand-over completes at 1.
            float dtA = (jcs.Real - outAt - 0.8f) / ChestClearMetres;
            Vector3 from = CaptainsChest();
            Vector3 to = HerChest(run) ?? from;
            Vector3 along = WrenScene.Flat(from - to);
            Vector3 hand = to + along * WorldScale.ToVoxels(GrabBegins) + Vector3.UnitY * WorldScale.ToVoxels(0.1f);
            float yaw = MathF.Atan2(from.Z - hand.Z, from.X - hand.X);
            float eased = Core.Intro.IntroShots.Ease(Math.Clamp(dtA, 0f, 1f));
            // The jacket eases along a straight path and rises in a sine arch that peaks halfway.
            Vector3 at = Vector3.Lerp(hand, from, eased)
                + Vector3.UnitY * (MathF.Sin(eased * MathF.PI) * WorldScale.ToVoxels(HowlNoseUp));
            if (dtA >= 1f) GiveTheJacket(run); // handed over
            else _scene.Handed = (jacket, at, yaw);
        }
        if (jcs.Talk is { Over: true })
        {
            jcs.Close();
            GiveTheJacket(run);
            OnToTheRoad(run);
        }
    }

    /// <summary>The jacket changes hands once per run; the step is paid once.</summary>
    private void GiveTheJacket(JourneyRun run)
    {
        _scene!.Handed = null; // the jacket leaves his hand
        // Runs once per run. The held jacket is cleared every call, even after the jacket has been
        // given.
        if (run.JacketGiven) return;
        run.JacketGiven = true;
        // A new jacket is only made if the step was never paid or the player still carries it;
        // otherwise the marker "paid before" stands in for one.
        string? had = !_quests.StepPaid("back_on_your_feet", "board_the_wagon") || Core.Intro.Journey.HasTheJacket(_player)
            ? Core.Intro.Journey.HandTheJacket(_player, _items.Find("linen_jacket"))
            : "paid before";
        if (had is null)
        {
            Console.WriteLine("Quest: no 'linen_jacket' in the item library - Wren has no jacket to give.");
            return;
        }
        // The step is marked paid only offline.
        if (!Online)
            _quests.MarkStepPaid("back_on_your_feet", "board_the_wagon");
        if (had == "paid before")
        {
            Console.WriteLine("Quest: Wren's jacket handed over before and not carried now - the scene plays, no second jacket is made.");
            return;
        }
        string name = (_player.Equipment.Get(EquipSlot.Chest) ?? _items.Find("linen_jacket"))?.Name ?? "JACKET";
        _entities.AddText(_player.Position + Vector3.UnitY * Player.Height, name.ToUpperInvariant(),
            new Vector4(1f, 0.92f, 0.72f, 1f));
        Sfx.Play("pickup", 0.8f, 1f);
        Console.WriteLine($"Quest: Wren's jacket handed over ({had}) - {(_player.Equipment.Get(EquipSlot.Chest) is { } worn && Core.Intro.Journey.IsTheJacket(worn) ? "worn" : "NOT worn")}.");
    }

    // ── The LANDING: while the wreck chest stands, the player is kept near the wreck.
    private bool LandingHolds => LandingHoldsFor(_quests, _wreckChest is not null) && _dungeons.Inside is null
        && _intro is null && !_player.FlyMode;

    internal static bool LandingHoldsFor(QuestKeeper quests, bool chest) =>
        Core.Intro.StoryCalm.LandingHolds(quests, chest);

    // ── "Stay near the wreck for now" — the boundary talker. Just past the edge,
    //    coming from inside, the player is held in; the line is spoken at most
    //    every five seconds.
    private bool _landingInside;

    private void KeepToTheLanding()
    {
        if (!LandingHolds || !_player.IsAlive || _wreckChest is not { } wreck)
        {
            _landingInside = false;
            return;
        }
        float radius = WorldScale.ToVoxels(40f);
        // The distance is flat, on the ground plane; height is ignored.
        float distance = new Vector2(_player.Position.X - wreck.Position.X, _player.Position.Z - wreck.Position.Z).Length();
        bool atEdge = EdgeHolds(distance, radius, WorldScale.ToVoxels(12f), _landingInside);
        // Inside is remembered, so the edge only holds a player who came from within. One who
        // starts outside the radius plus slack is never pulled in.
        _landingInside = distance <= radius || atEdge;
        if (!atEdge || !_player.HoldInside(wreck.Position, radius)) return;
        // The warning is spoken at most once every five seconds, however often the player is held.
        if (_elapsed - _landingToldAt < 5f) return;
        _landingToldAt = _elapsed;
        Told("STAY NEAR THE WRECK FOR NOW");
    }

    internal static bool EdgeHolds(float distance, float radius, float slack, bool wasInside) =>
        wasInside && distance > radius && distance <= radius + slack;

    /// <summary>While the landing holds near the wreck, wild spawns are suppressed and
    /// aggressive wild mobs are swept away.</summary>
    private bool _landingHushed;
    private float _landingClearIn;

    /// <summary><c>true</c> while the wreck landing holds and the player is within 52 m of it.</summary>
    private bool LandingHushes => LandingHolds
        && _wreckChest is { } wreck && WolfPack.FlatMetres(wreck.Position, _player.Position) <= 52f;

    /// <summary>Ticks the hush AND (throttled) the sweep: aggressive wild mobs that
    /// <see cref="LandingSweeps"/> picks are dismissed; the story cast is kept.</summary>
    private void KeepTheLandingClear(float dt)
    {
        if (!LandingHushes)
        {
            // The spawn suppression is lifted only if no other hush still wants it. Otherwise
            // leaving the landing would switch off another scene's quiet.
            if (_landingHushed && _dungeons.Inside is null && !PackHushesTheLand && !SkeletonHushesTheLand
                && !WrenHushesTheLand && !SceneHushesTheLand && !FarmHushesTheLand) _entities.SuppressWildSpawns = false;
            _landingHushed = false;
            return;
        }
        _landingHushed = true;
        _entities.SuppressWildSpawns = true;
        _landingClearIn -= dt;
        if (_landingClearIn > 0f) return;
        _landingClearIn = 0.5f; // every half-second - not per frame
        SweepTheLanding();
    }

    private void SweepTheLanding()
    {
        // The story cast, gathered fresh - dismissing mutates the mob list.
        List<Mob> story = [];
        if (_pack is { } pk) story.AddRange(pk.Wolves);
        if (_skeleton?.Bones is { } bones) story.Add(bones);
        if (_wren?.Girl is { } g) story.Add(g);

        foreach (Mob mob in _entities.Mobs.ToList())
            if (LandingSweeps(mob, story, _player.Position)) _entities.Dismiss(mob);
    }

    /// <summary>The sweep predicate: aggressive, never a puppet, and cleared by
    /// <see cref="WolfPack.Clears"/> against the story cast.</summary>
    internal static bool LandingSweeps(Mob mob, IReadOnlyCollection<Mob> story, Vector3 player) =>
        !mob.IsPuppet && mob.Kind.Temper == MobTemper.Aggressive && WolfPack.Clears(mob, story, player);

    /// <summary>The wreck-landing boundary marker, drawn while the landing holds.</summary>
    private void QueueLandingEdge()
    {
        if (_scene is null || !LandingHolds || !_player.IsAlive || _wreckChest is not { } wreck) return;
        QueueEdgeMark(wreck.Position, 40f);
    }

    /// <summary>THE YELLOW LINE for any place with a radius: an arc of ground quads on the
    /// circle, nearest the player, brighter the closer the player is to the edge.</summary>
    private void QueueEdgeMark(Vector3 centre, float radiusMetres)
    {
        Vector3 Point(float angle, float s)
        {
            float px = centre.X + MathF.Cos(angle) * s, pz = centre.Z + MathF.Sin(angle) * s;
            return new Vector3(px, SurfaceTopAt(px, pz, _player.Position.Y) + 0.07f, pz);
        }

        if (_scene is null) return;
        float ring = WorldScale.ToVoxels(radiusMetres);
        Vector2 previous = new(_player.Position.X - centre.X, _player.Position.Z - centre.Z);
        float gap = ring - previous.Length();
        float fadeWidth = WorldScale.ToVoxels(7f);
        // Nothing is drawn when the player is more than 7 m inside or more than 2 m past the edge.
        // Nothing is drawn at the exact centre either, where there is no bearing.
        if (gap > fadeWidth || previous.Length() > ring + WorldScale.ToVoxels(2f)
            || previous.LengthSquared() < 0.000001f)
            return;

        // The heat rises from 0 at 7 m inside to 1 at the edge or beyond. For example, a gap of
        // 3.5 m gives 0.5.
        float heat = 1f - Math.Clamp(gap / fadeWidth, 0f, 1f);
        float nearest = MathF.Atan2(previous.Y, previous.X);
        // The quads are spaced 1.3 m apart along the arc, whatever the radius.
        float arcPitch = WorldScale.ToVoxels(1.3f) / ring;
        const int perSide = 8;
        float halfArc = arcPitch * 0.28f;
        float inner = WorldScale.ToVoxels(0.06f), outer = WorldScale.ToVoxels(0.06f);
        for (int slot = -perSide; slot <= perSide; slot++)
        {
            float distance = 1f - MathF.Abs(slot) / (perSide + 1f);
            // The brightness falls off squared toward the arc's ends and with distance from the
            // edge. At heat 0.5, the centre slot's brightness is 0.25.
            float bandHeat = heat * heat * distance * distance;
            if (bandHeat <= 0.01f) continue;
            float a = nearest + slot * arcPitch;
            Vector4 lit = new(LandingMark.X, LandingMark.Y, LandingMark.Z, LandingMark.W * bandHeat);
            _scene.GroundQuads.Add((Point(a - halfArc, ring - inner), Point(a + halfArc, ring - inner),
                Point(a + halfArc, ring + outer), Point(a - halfArc, ring + outer), lit, lit, lit, lit));
        }
    }

    private void ResetLeatherStone() => _leather = null;
}
