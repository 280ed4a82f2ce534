using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>The car's engine loop: it runs while the engine is started and the car
    /// is on the road. It gets louder and higher with the ambush's speed, and it stops
    /// once the ambush is far enough along.</summary>
    private void TickEngine(JourneyRun run)
    {
        // The stage test is a plain disjunction of three stages joined to the other terms; the
        // wreck beat or any other stage drops through to StopLoop, so the loop never outlives the
        // ride.
        if (run.EngineStarted && run.Car != null
            && run.Stage is JourneyStage.Morning or JourneyStage.Board or JourneyStage.Drive
            && run.Ambush is not { Beat: >= AmbushBeat.Wrecked }
            && run.Car is { } car)
        {
            // Speed is normalised against 3.8 metres in voxels and clamped to 0..1: at half that
            // speed the loop plays at volume 0.7 and pitch 1.15, and with no ambush it idles at
            // 0.5 and 1.0.
            float speed = run.Ambush is { } ambush
                ? Math.Clamp(ambush.Speed / WorldScale.ToVoxels(3.8f), 0f, 1f) : 0f;
            Sfx.Loop(EngineLoop, "car_idle", car.Position, 0.5f + 0.4f * speed, 1f + 0.3f * speed);
            return;
        }
        Sfx.StopLoop(EngineLoop);
    }

    private string? JourneyOffer(Villager person)
    {
        if (person.Name != "WREN" || person.Village != "BRAMBLE HILL") return null;
        // Before the journey is marked, Wren offers the linen line only when it can be handed in.
        if (!JourneyMarked) return LinenReady ? "HERE'S YOUR LINEN - FORTY OF IT, AS YOU ASKED." : null;
        return "I'M TRYING TO GET TO THE FAR LANDS, BUT MY BOAT WAS DESTROYED.";
    }

    private void JourneyChosen(Villager person)
    {
        if (JourneyMarked)
        {
            BeginFarLandsTalk(person);
            return;
        }
        if (LinenReady) BeginLinenTalk(person);
    }

    /// <summary>Wren's linen line has something to hand only while the errand's
    /// hand-in is up and forty cream linen are in the bag.</summary>
    private bool LinenReady =>
        _journey is { Stage: JourneyStage.Errand }
        && _quests.Objective?.Id == "bring_wren_the_linen"
        && _player.MaterialCount(ForgeMaterial.LinenCream) >= 40;

    private void TickFarLandsTalk(JourneyRun run, float dt)
    {
        if (FarmFolk("WREN") is { } wren)
            _facingYaw = MathF.Atan2(wren.Feet.Z - _player.Position.Z, wren.Feet.X - _player.Position.X);
        // A cutscene that is closed or replaced still hands out the errand, so the quest cannot
        // stall in the talk stage.
        if (_cutscene is not { Name: "far lands" } cut)
        {
            GiveTheErrand(run);
            return;
        }
        cut.Pose = run.Shot;
        if (cut.Talk is not { Over: true }) return;
        cut.Close();
        GiveTheErrand(run);
    }

    private void GiveTheErrand(JourneyRun run)
    {
        if (_quests.Next?.Id == "harvest_flax") _quests.Give();
        run.Enter(JourneyStage.Errand);
        TickErrand(run);
        string where = _quests.Target is { } target
            ? $"{WolfPack.FlatMetres(target, _player.Position):F0} m" : "none standing";
        Console.WriteLine("Quest: harvest flax for Wren - " + where + " to the nearest.");
    }

    private void TickErrand(JourneyRun run)
    {
        // Quests are handed out only outside cutscenes, and only for the three errand steps.
        if (_cutscene == null && _quests.Next?.Id is "harvest_flax" or "mill_the_flax" or "bring_wren_the_linen")
            _quests.Give();
        WrenSays(Journey.WrenOnTheErrand);
        switch (_quests.Objective?.Id)
        {
            case "harvest_flax":
                _quests.Target = NearestFarmFlax();
                break;
            case "mill_the_flax":
            {
                // linen already in the bag counts toward the milling
                int linen = Math.Min(_player.MaterialCount(ForgeMaterial.LinenCream), 40);
                // Each advance is checked against the objective, so the loop stops the moment
                // milling completes and never advances the next objective.
                while (_quests.Objective?.Id == "mill_the_flax" && _quests.Progress < linen)
                    _quests.Advance("mill_the_flax", false);
                if (_quests.Objective?.Id == "mill_the_flax")
                {
                    _quests.Target = _storyFarm?.MillPiece(FarmStretcher)?.Item1;
                    return;
                }
                Console.WriteLine("Quest: forty linen in the bag - bring it to Wren.");
                break;
            }
            case "bring_wren_the_linen":
                _quests.Target = FarmFolk("WREN")?.Feet ?? _storyFarm?.BeforeTheDoor(10.5f, 2f);
                break;
        }
    }

    /// <summary>The nearest unworked flax on the story farm, null when none stands.</summary>
    private Vector3? NearestFarmFlax()
    {
        if (_storyFarm is not { } farm) return null;
        Vector3? best = null;
        float bestMetres = float.MaxValue;
        foreach (var flax in farm.Flax)
        {
            // Worked flax is skipped, so the target moves to the next unpulled stalk.
            if (_resources.IsWorked(flax)) continue;
            float metres = WolfPack.FlatMetres(flax, _player.Position);
            if (metres < bestMetres)
            {
                bestMetres = metres;
                best = flax;
            }
        }
        return best;
    }

    private void FlaxPulled(ResourceKind kind, int count)
    {
        if (kind != ResourceKind.Flax) return;
        // Pulls beyond what the harvest needs are dropped once the objective moves on, rather than
        // counted toward milling.
        for (int i = 0; i < count && _quests.Objective?.Id == "harvest_flax"; i++)
            _quests.Advance("harvest_flax", false);
        // Progress zero on the milling objective right after a pull means the harvest has just
        // finished, so the line prints once.
        if (_quests.Objective?.Id == "mill_the_flax" && _quests.Progress == 0)
            Console.WriteLine("Quest: forty flax pulled - now the windmill.");
    }

    private void WrenSays(IReadOnlyList<string> lines)
    {
        // The dialogue is replaced only when it differs, so an unchanged list is not copied every
        // tick.
        if (FarmFolk("WREN")?.Type is not { } type || type.Dialogue.SequenceEqual(lines)) return;
        type.Dialogue = lines.ToList();
    }

    private IReadOnlyList<string> WrenAtHomeNow =>
        _journey is { Stage: JourneyStage.Errand } ? Journey.WrenOnTheErrand : WrenScene.WrenAtHome;

    private void BeginLinenTalk(Villager wren)
    {
        if (_journey is not { Stage: JourneyStage.Errand } run || !LinenReady) return;
        // The spend is checked again after LinenReady; when it fails, nothing is completed and the
        // stage stays at the errand.
        if (!_player.TrySpendMaterial(ForgeMaterial.LinenCream, 40)) return;

        _entities.AddText(_player.Position + Vector3.UnitY * Player.Height, "-40 LINEN",
            new Vector4(1f, 0.92f, 0.72f, 1f));
        Sfx.Play("pickup", 0.8f, 1f);
        _quests.Complete("bring_wren_the_linen", true);
        var at = WrenScene.Shots(_player.Position, wren.Feet, wren.Feet,
            (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked).Item2;
        run.Shot = at;
        var cut = OpenCutscene("linen");
        cut.Talk = new StoryTalk(Journey.LinenLines, Gender.Female,
            DialogueScreen.VoiceOf("WREN", "BRAMBLE HILL"),
            DialogueScreen.PersonOf("WREN", "BRAMBLE HILL"));
        cut.Pose = at;
        cut.Subject = wren.Eye;
        run.Enter(JourneyStage.Linen);
        Console.WriteLine("Quest: the linen handed to Wren - her talk of the jacket, the far lands and the town.");
    }

    private void TickLinenTalk(JourneyRun run, float dt)
    {
        if (FarmFolk("WREN") is { } wren)
            _facingYaw = MathF.Atan2(wren.Feet.Z - _player.Position.Z, wren.Feet.X - _player.Position.X);
        WrenSays(WrenScene.WrenAtHome);
        // As with the far-lands talk, losing the cutscene still moves on to the bed.
        if (_cutscene is not { Name: "linen" } cut)
        {
            GiveTheBed(run);
            return;
        }
        cut.Pose = run.Shot;
        if (cut.Talk is not { Over: true }) return;
        cut.Close();
        GiveTheBed(run);
    }

    private void TickSleep()
    {
        if (_cutscene == null && _quests.Next?.Id == "sleep_in_the_big_bed") _quests.Give();
        // The target is filled only when empty, so a target already set is not overwritten each
        // tick.
        _quests.Target ??= BigBed()?.Block;
    }

    private void GiveTheBed(JourneyRun run)
    {
        if (_quests.Next?.Id == "sleep_in_the_big_bed") _quests.Give();
        _quests.Target = BigBed()?.Block;
        run.Enter(JourneyStage.Sleep);
        string where = _quests.Target is { } target
            ? $"{WolfPack.FlatMetres(target, _player.Position):F0} m" : "nowhere";
        Console.WriteLine("Quest: sleep in the big bed - " + where + " away.");
    }

    /// <summary>A point a step outside the big bed, with floor under it and room for
    /// the whole body; failing that, the bed's roomier side edge.</summary>
    internal Vector3 BesideTheBed((Vector3 Block, int MetaBits) bed)
    {
        _bedAt = bed;
        // The low two meta bits give the bed's facing; any other value falls back to minus Z.
        // BedEdge and LayInTheBed repeat this same table, so all three must stay in step.
        var front = (bed.MetaBits & 3) switch
        {
            1 => Vector3.UnitX,
            2 => Vector3.UnitZ,
            3 => -Vector3.UnitX,
            _ => -Vector3.UnitZ,
        };
        // Side is front turned a quarter around the Y axis, so the long sides of the bed lie along
        // plus and minus side.
        var side = new Vector3(-front.Z, 0f, front.X);
        float floor = bed.Block.Y;
        bool Solid(float x, float y, float z)
            => Blocks.IsSolid(_world.GetBlock((int)MathF.Floor(x), (int)MathF.Floor(y), (int)MathF.Floor(z)));
        bool Room(Vector3 p)
        {
            // A spot counts only with a solid block half a voxel below the bed's floor level.
            if (!Solid(p.X, floor - 0.5f, p.Z)) return false;
            // The footprint corners, not the centre — and the whole body height.
            float r = WorldScale.ToVoxels(0.28f);
            foreach (var (dx, dz) in (ReadOnlySpan<(float, float)>)[(0, 0), (r, r), (r, -r), (-r, r), (-r, -r)])
                for (float dy = 0.2f; dy <= Player.Height + 0.3f; dy += 0.5f)
                    if (Solid(p.X + dx, floor + dy, p.Z + dz)) return false;
            return true;
        }
        // Stand a little way off the bed: the long sides first, then the corners and the ends.
        Vector3[] offs = [side, -side, side - front * 0.6f, -side - front * 0.6f,
            -front, side + front * 0.6f, -side + front * 0.6f];
        // Nearer distances are tried first over every offset, so the closest open spot wins over a
        // better direction further out.
        foreach (float d in (ReadOnlySpan<float>)[1.1f, 1.4f, 1.7f, 2f, 2.2f])
            foreach (var o in offs)
            {
                var p = bed.Block + Vector3.Normalize(o) * WorldScale.ToVoxels(d);
                if (!Room(p)) continue;
                p.Y = floor;                    // the floor exactly — no mid-air settle
                return p;
            }
        return BedEdge(bed);
    }

    private Vector3 BedEdge((Vector3 Block, int MetaBits) bed)
    {
        _bedAt = bed;
        var front = (bed.MetaBits & 3) switch
        {
            1 => Vector3.UnitX,
            2 => Vector3.UnitZ,
            3 => -Vector3.UnitX,
            _ => -Vector3.UnitZ,
        };
        var side = new Vector3(-front.Z, 0f, front.X);
        Vector3 Edge(float s) => bed.Block + side * (s * WorldScale.ToVoxels(0.55f));
        // the side with more open camera room wins
        int Room(float s) { var p = Edge(s) + side * (s * WorldScale.ToVoxels(0.9f));
            return new[] { 0.4f, 1f, 1.6f }.Count(h => !IsCameraBlocked(p + Vector3.UnitY * WorldScale.ToVoxels(h))); }
        // Ties go to the plus side.
        float sign = Room(1f) >= Room(-1f) ? 1f : -1f;
        var at = Edge(sign); at.Y = bed.Block.Y; return at;
    }
    private void LayInTheBed(JourneyRun run, bool lying)
    {
        var bed = _bedAt;
        var front = (bed.Item2 & 3) switch
        {
            1 => Vector3.UnitX,
            2 => Vector3.UnitZ,
            3 => -Vector3.UnitX,
            _ => -Vector3.UnitZ,
        };
        // The small lift keeps the teleport from landing the feet inside the floor block.
        _player.TeleportTo(run.BedSide + Vector3.UnitY * 0.05f);
        _player.Ride = RidePose.None;
        _player.Facing = MathF.Atan2(-front.Z, -front.X);
        _facingYaw = _player.Facing;
        _storyFacing = _player.Facing;
        // The perch sits 0.2 m toward the head of the bed and 1.15 m up, which is where the lying
        // pose is held.
        _storyPerch = bed.Item1 - front * WorldScale.ToVoxels(0.2f) + Vector3.UnitY * WorldScale.ToVoxels(1.15f);
        _player.RidePerch = _storyPerch;
        var clip = AnimationLibrary.TryGet("bed-liedown");
        if (clip == null) return;              // no made-up lie when the asset is absent
        _player.Animation.Start(clip);
        if (lying) _player.Animation.Tick(clip.Duration + 0.1f, []);   // already lying: skip to the held end pose
    }

    /// <summary>The person lying in the bed stands up — the night's pose state
    /// cleared back for the day.</summary>
    private void OutOfTheBed()
    {
        _storyPerch = null; _storyFacing = null;
        _player.RidePerch = null; _player.Ride = RidePose.None;
        if (_player.Animation.Clip?.Id is "bed-liedown" or "bed-getup")
            _player.Animation.Stop();
    }
    private void TickNight(JourneyRun run)
    {
        var cut = _cutscene;
        // When the night cutscene is gone early, the morning is still laid before it begins, so
        // the morning never starts without its scene.
        if (cut is not { Name: "night" }) { LayTheMorning(run); BeginMorning(run); return; }
        // The night's first 1.6 s holds the bedroom before black starts; black then climbs over
        // the next 1.6 s, so it is full at 3.2 s of real time.
        float t = cut.Real - 1.6f;
        cut.Pose = run.Bedroom;
        cut.Black = Math.Clamp(t / 1.6f, 0f, 1f);     // black climbs out of the night's cut
        // the morning's caption fades in over full black, holds, then fades out
        float clock = t - 1.6f;
        cut.Caption = "THE NEXT MORNING";
        // The caption clock starts once black is full: the caption fades in over 0.6 s, holds, and
        // fades out by clock 3.2, so it reaches zero exactly when t reaches 4.8 and the morning
        // begins.
        cut.CaptionAlpha = Math.Clamp(clock / 0.6f, 0f, 1f) * Math.Clamp((3.2f - clock) / 0.6f, 0f, 1f);
        // The morning is laid only under full black, so the car, wagon and moved villagers never
        // pop in on screen; MorningLaid keeps it to one pass.
        if (cut.Black >= 1f && !run.MorningLaid) LayTheMorning(run);
        if (t >= 4.8f) BeginMorning(run);
    }

    /// <summary>Place the scene under the next morning's black: the clock at dawn,
    /// the car and the wagon on the farm road, and Wren and Bram taken out of the
    /// village and stood by the car.</summary>
    private void LayTheMorning(JourneyRun run)
    {
        run.MorningLaid = true;
        // Dawn is set before the road check, so even a morning without the car and wagon still
        // starts at daybreak.
        _day.SetTime(0.28f);
        if (_storyFarm is not { } b0 || StoryRoad(b0) is not { } ride)
        {
            // a missing farm road is named, not silent — the morning is laid
            // without the car and the wagon.
            Console.WriteLine("Story: no farm road for the motorcar - the morning is laid without it.");
            return;
        }
        run.Ride = ride;
        // The ride begins 7.2 plus 1.5 metres along the road.
        ride.Along = 7.2f + WorldScale.ToVoxels(1.5f);
        PlaceTheMachines(run);
        foreach (var name in new[] { "WREN", "BRAM" })
            if (FarmFolk(name) is { } p) _villagers.Remove(p);
        StandTheFolkByTheCar(run);
    }

    /// <summary>Spawn the road's car and wagon at the ride's spots, replacing any
    /// placed before, each pitched by its own spot's grade.</summary>
    private void PlaceTheMachines(JourneyRun run)
    {
        if (run.Ride is not { } ride) return;
        // Vehicles from an earlier placing are removed first, so laying the morning again leaves
        // one car and one wagon.
        if (run.Car is { } oldCar) _vehicles.Remove(oldCar);
        if (run.Wagon is { } oldWagon) _vehicles.Remove(oldWagon);
        var car = ride.Car; var wagon = ride.Wagon;
        run.Car = _machines.Find("car") is { } sc
            ? _vehicles.Place(sc, car.Feet, car.Facing, true) : null;
        run.Wagon = _machines.Find("story_wagon") is { } spec
            ? _vehicles.Place(spec, wagon.Feet, wagon.Facing, true) : null;
        // Pitch is set after placement so each vehicle follows its own spot's grade rather than a
        // shared one.
        if (run.Car is { } summoned) summoned.Pitch = car.Pitch;      // the road's signed grade
        if (run.Wagon is { } cart) cart.Pitch = wagon.Pitch;
    }

    /// <summary>Stand Wren by the wagon and Bram by the car, on the car's side that
    /// faces the farm door; each spawned once, and both free to walk.</summary>
    private void StandTheFolkByTheCar(JourneyRun run)
    {
        if (run.Car is not { } car || run.Wagon is not { } wagon) return;
        var toward = _storyFarm?.Door is { } door ? WrenScene.Flat(door.Item1 - car.Position) : Vector3.UnitX;
        var side = new Vector3(-MathF.Sin(car.Facing), 0f, MathF.Cos(car.Facing));
        Vector3 Beside(Vector3 at, float out_)
        {
            var p = at + side * WorldScale.ToVoxels(out_);
            p.Y = SurfaceTopAt(p.X, p.Z, at.Y);
            return p;
        }
        // Side is flipped toward the farm door, so both villagers stand on the door side of the
        // vehicles.
        if (Vector3.Dot(side, toward) < 0f) side = -side;
        // The null-coalescing assignment spawns each villager only once; later calls only free
        // them.
        run.Girl ??= SpawnWren(Beside(wagon.Position, 1.6f), toward);
        run.Father ??= SpawnBram(Beside(car.Position, 1.7f), toward);
        if (run.Girl is { } wren) { wren.Seated = false; wren.Pinned = false; }
        if (run.Father is { } bram) { bram.Seated = false; bram.Pinned = false; }
    }
}
