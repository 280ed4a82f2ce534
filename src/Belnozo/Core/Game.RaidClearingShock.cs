using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Ends the pin: the look and the music put back, the memory put away, a living pinner
    /// dismissed, the captain's pinned clip stopped, and the bandits set loose on him - he
    /// is enraged to the fight's end.
    /// </summary>
    private void EndThePin(RaidRun run)
    {
        _storyFacing = null;
        _scene.PlayerRedEyes = false;
        _storySaturation = 1f;
        _music.ScoreMuffle = 0f;

        PutTheMemoryAway(run);
        var pinner = run.Pinner;
        if (pinner != null)
        {
            pinner.Unseen = false;
            if (pinner.IsAlive) _entities.Dismiss(pinner);
            run.Pinner = null;
        }
        // Only the pin's own clips are stopped, so any other animation the captain is in keeps
        // running.
        if (_player.Animation.Is("pinned") || _player.Animation.Is("throw-off")) _player.Animation.Stop();
        // Only living bandits are released; the dead keep their scripted state.
        foreach (var b in run.Bandits!.Where(b => b.IsAlive)) { b.Scripted = false; b.Alert(); }
        run.Pin = PinBeat.Done;
        run.PinSeen = true;
        run.Raging = true;
        Console.WriteLine("Quest: the pin over - the captain ENRAGED to the fight's end.");
    }

    private Vector3? FindClearing(Vector3 near, float metres, Vector3? awayFrom = null, Vector3? well = null)
    {
        // Nearest first, outwards.
        for (float ring = 0f; ring <= 30f; ring += 3f)
        {
            // Ring zero is the centre alone; each later ring gets about one sample per 3 units of
            // circumference, never fewer than 8. At ring 9 that is (int)(2π·9/3) = 18 samples.
            int count = ring <= 0 ? 1 : Math.Max(8, (int)(2 * MathF.PI * ring / 3f));
            for (int i = 0; i < count; i++)
            {
                float angle = i * 2 * MathF.PI / count;
                var candidate = near + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * V(ring);
                // Candidates too near the spot to keep away from are skipped. The distance
                // compared is SkippedSettleSeconds, used here as a flat distance.
                if (awayFrom is { } keep && WolfPack.FlatMetres(candidate, keep) < SkippedSettleSeconds) continue;
                // The whole disc plus 3 metres must stay off the well, so a clearing never
                // overlaps it.
                if (well is { } runWell && WolfPack.FlatMetres(candidate, runWell) < metres + 3f) continue;
                // Each candidate is set on the ground top before testing, so IsClearing measures
                // levelness from real ground.
                candidate.Y = SurfaceTopAt(candidate.X, candidate.Z, near.Y);
                if (IsClearing(candidate, metres)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// A level ground disc standing clear above it - every column under it loaded,
    /// every ground top within half a block of the centre's, then nothing solid over it.
    /// </summary>
    private bool IsClearing(Vector3 centre, float metres)
    {
        int foot = (int)MathF.Floor(centre.Y);
        // The ground check samples every V(1) blocks. The air check in StandsClear walks every
        // column.
        int step = Math.Max(1, (int)MathF.Round(V(1f)));
        int extent = (int)MathF.Ceiling(V(metres));
        int baseX = (int)MathF.Floor(centre.X), baseZ = (int)MathF.Floor(centre.Z);
        for (int dx = -extent; dx <= extent; dx += step)
            for (int dz = -extent; dz <= extent; dz += step)
            {
                if (dx * dx + dz * dz > extent * extent) continue;
                int x = baseX + dx, z = baseZ + dz;
                // An unloaded column fails the disc outright, so clearings never reach into
                // unloaded ground.
                if (!_world.IsLoaded(x, foot, z)) return false;
                // Each column's ground top must sit within half a block of the centre's height, or
                // the disc counts as sloped.
                if (MathF.Abs(SurfaceTopAt(x + 0.5f, z + 0.5f, centre.Y) - centre.Y) > V(0.5f)) return false;
            }
        return StandsClear(_world.GetBlock, centre, metres);
    }

    /// <summary>
    /// Nothing but air over the disc, from just above the feet up to head height.
    /// </summary>
    internal static bool StandsClear(Func<int, int, int, BlockType> blockAt, Vector3 centre, float metres)
    {
        int foot = (int)MathF.Floor(centre.Y);
        int step = Math.Max(1, (int)MathF.Round(V(0.5f)));
        int height = (int)MathF.Round(V(3.4f));
        int extent = (int)MathF.Ceiling(V(metres));
        int cx = (int)MathF.Floor(centre.X), cz = (int)MathF.Floor(centre.Z);
        for (int dx = -extent; dx <= extent; dx++)
            for (int dz = -extent; dz <= extent; dz++)
            {
                if (dx * dx + dz * dz > extent * extent) continue;
                // Air is checked from step blocks above the foot block up to head height, so the
                // ground block itself is never tested.
                for (int y = foot + step; y <= foot + height; y++)
                    if (blockAt(cx + dx, y, cz + dz) != BlockType.Air) return false;
            }
        return true;
    }

    /// <summary>Bandits and town fighters standing on the clearing are set down just outside it.</summary>
    private void ClearTheGround(RaidRun run, Vector3 clearing, float metres)
    {
        foreach (var m in run.Bandits!.Concat(TownFighters(run)).Where(m => m.IsAlive).ToList())
        {
            // Anyone within half a metre outside the rim is moved too, so no one is left
            // straddling its edge.
            if (WolfPack.FlatMetres(m.Feet, clearing) > metres + 0.5f) continue;
            var away = WrenScene.Flat(m.Feet - clearing);
            // Someone standing on the exact centre has no direction out, so he is pushed along +X.
            if (away.LengthSquared() < 0.0001f) away = Vector3.UnitX;
            var at = clearing + away * V(metres + IsleJumpSnap);
            at.Y = SurfaceTopAt(at.X, at.Z, clearing.Y);
            // Feet are set a little above the settled spot so the body does not start embedded in
            // the ground.
            m.PlaceFeet(SettleFeet(at, m.Kind) + Vector3.UnitY * 0.05f);
        }
    }

    /// <summary>
    /// The way the brute throws the captain from where he stands, how far, and which side the
    /// throw is watched from.
    /// </summary>
    private (Vector3 Way, float Metres, float Side) OpenestThrow(Vector3 facing, Vector3 well)
    {
        var feet = _player.Position;
        var (way, metres, side, seen) = ChooseThrow(facing,
            w => ClearRun(feet, w, 10.5f, well),
            (w, m, s) => ThrowEyeSees(feet, w, feet + w * V(m), s));
        if (!seen)
            Console.WriteLine($"Quest: no way round the captain open {10.5f:F1} m with its landing in sight - the brute thrown {metres:F1} m.");
        return (way, metres, side);
    }

    /// <summary>
    /// Turns out from the facing, one side then the other, 24 ways round. The first way open the
    /// whole length with its landing in sight wins outright; failing that, the way with the most open
    /// ground, a seen landing counting for the whole length, thrown as far as it is open.
    /// </summary>
    internal static (Vector3 Way, float Metres, float Side, bool Seen) ChooseThrow(Vector3 facing,
        Func<Vector3, float> openRun, Func<Vector3, float, float, bool> eyeSees)
    {
        float wanted = 10.5f;
        float yaw = MathF.Atan2(facing.Z, facing.X);
        (Vector3 Way, float Metres, float Side, bool Seen) best = (facing, 9f, 1f, false);
        float bestScore = float.NegativeInfinity;
        for (int i = 0; i < 24; i++)
        {
            // Turns go 0, +1, -1, +2, -2 and so on. The facing is tried first, and then each side
            // alternately, nearest first.
            int turn = (i + 1) / 2 * (i % 2 == 1 ? 1 : -1);
            // One turn step is 2π/ScourMetres radians. How far the 24 tries sweep depends on that
            // constant, not on 24.
            float angle = yaw + turn * 2 * MathF.PI / ScourMetres;
            var way = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float open = openRun(way);
            // The throw stops short of the open run's end by IsleJumpSnap, held between 5 and 9
            // metres. An open run of 3 still throws 5, and one of 12 throws 9.
            float metres = Math.Clamp(open - IsleJumpSnap, 5f, 9f);
            // Side 1 is tried before -1; 0 means the landing is seen from neither side.
            float side = eyeSees(way, metres, 1f) ? 1f : eyeSees(way, metres, -1f) ? -1f : 0f;
            // Only a full-length run with a seen landing returns early, and it always throws the
            // full 9 metres.
            if (open >= wanted && side != 0f) return (way, 9f, side, true);
            // A seen landing adds the whole wanted length. A seen run of 2 (score 12.5) beats an
            // unseen run of 10 (score 10).
            float score = open + (side != 0f ? wanted : 0f);
            if (score > bestScore)
            {
                bestScore = score;
                // A fallback way with no seen side still reports side 1, so the watching eye
                // always has a side to stand on.
                best = (way, metres, side != 0f ? side : 1f, false);
            }
        }
        return best;
    }

    private float ClearRun(Vector3 feet, Vector3 way, float upTo, Vector3 well)
    {
        float clear = 0f;
        // The first probe is one metre out, or less when upTo is under a metre. After that each
        // probe steps a metre further, capped at upTo.
        float upO = MathF.Min(1f, upTo);
        while (clear < upTo)
        {
            var at = feet + way * V(upO);
            if (WolfPack.FlatMetres(at, well) < 4.25f)
                break; // Never routed back over the well.
            if (!_world.IsLoaded((int)MathF.Floor(at.X), (int)MathF.Floor(feet.Y), (int)MathF.Floor(at.Z))
                || IsWetAt(at.X, at.Z)) break;
            at.Y = SurfaceTopAt(at.X, at.Z, feet.Y);
            if (MathF.Abs(at.Y - feet.Y) > V(1f)) break; // A ledge run - the captain would walk off it and take the fall.
            if (!StandsClear(_world.GetBlock, at, 1.25f)) break;
            // clear only ever records the last probe that passed, so a failure returns the
            // distance short of it.
            clear = upO;
            upO = MathF.Min(upO + 1f, upTo);
        }
        return clear;
    }

    /// <summary>
    /// The spot the throw is watched from: off to the given side of the captain, a little
    /// ahead along the way and a little up.
    /// </summary>
    private static Vector3 ThrowEye(Vector3 feet, Vector3 way, float side) =>
        feet + new Vector3(-way.Z, 0f, way.X) * (side * V(HowlSpinRate)) + way * V(2f) + Vector3.UnitY * V(0.7f);

    private bool ThrowEyeSees(Vector3 feet, Vector3 way, Vector3 landing, float side)
    {
        var eye = ThrowEye(feet, way, side);
        // The eye has to be free of bodies and in air before either sightline is tested.
        if (!CameraFree(eye, NoBodies) || BlockAt(eye) != BlockType.Air) return false; // The spot itself is no good - inside a block or inside someone.
        return NothingBetween(eye, feet + Vector3.UnitY * V(IsleJumpSnap))
            && NothingBetween(eye, landing + Vector3.UnitY * V(0.6f));
    }

    private bool NothingBetween(Vector3 eye, Vector3 point) =>
        WolfPack.ClearLine(eye, point, p => BlockAt(p) != BlockType.Air, V(0.3f));

    private BlockType BlockAt(Vector3 p) => _world.GetBlock((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z));

    /// <summary>
    /// Bandits and town fighters standing in the captain's run are moved aside off it.
    /// </summary>
    private void ClearTheLane(RaidRun run, Vector3 feet, Vector3 way, float metres)
    {
        var across = new Vector3(-way.Z, 0f, way.X);
        foreach (var m in run.Bandits!.Concat(TownFighters(run)).Where(m => m.IsAlive).ToList())
        {
            var rel = m.Feet - feet;
            float along = Vector3.Dot(rel, way), beside = Vector3.Dot(rel, across);
            // The lane runs from half a metre behind the captain to half a metre past the landing,
            // and is 1.75 wide on each side.
            if (along < -V(0.5f) || along > V(metres + 0.5f)) continue;
            if (MathF.Abs(beside) > V(1.75f)) continue;
            // Set aside off the line, level with where he stood along it.
            var at = feet + way * along + across * ((beside < 0 ? -1f : 1f) * V(2.75f));
            at.Y = SurfaceTopAt(at.X, at.Z, feet.Y);
            m.PlaceFeet(SettleFeet(at, m.Kind) + Vector3.UnitY * 0.05f);
        }
    }

    /// <summary>
    /// Ground past the gate to send people to - or behind the middle when the run has no ways -
    /// set on whatever stands there.
    /// </summary>
    private Vector3 RoadBeyondTheGate(RaidRun run, RaidWay road, Vector3 outward)
    {
        // The spot is 7 units out past the road when the run has ways; otherwise it is 12 units
        // behind the middle, against the look.
        var spot = run.Ways!.Count > 0 ? road.At + outward * V(7f) : run.Middle - run.Look * V(12f);
        spot.Y = SurfaceTopAt(spot.X, spot.Z, run.Middle.Y);
        // If no raid ground is found within 6, the unchecked spot is used as it stands.
        return RaidGround(run, spot, 6f).GetValueOrDefault(spot);
    }

    /// <summary>
    /// The story's memory figures dismissed, and everyone hidden for it shown again.
    /// </summary>
    private void PutTheMemoryAway(RaidRun run)
    {
        if (run.MemoryWren is { } wren) _entities.Dismiss(wren);
        if (run.MemoryRifleman is { } rifleman) _entities.Dismiss(rifleman);
        // Both references are cleared even if only one was set, so a second call dismisses nothing
        // twice.
        run.MemoryWren = run.MemoryRifleman = null;
        foreach (var m in run.MemoryHidden) m.Unseen = false;
        run.MemoryHidden.Clear();
        _storyAlone = false;
    }

    /// <summary>
    /// Calls the pin off wherever it stands - ended first if it was under way - and puts the
    /// rage, the look and the music back.
    /// </summary>
    private void CallOffThePin(RaidRun run)
    {
        // The cutscene is closed before EndThePin so the pin's camera no longer holds the screen
        // while the look is put back.
        if (_cutscene is { Name: "raid_pin" } pin) pin.Close();
        // EndThePin leaves the pin Done and raging. The lines after it overwrite that, so a
        // called-off pin counts as never seen.
        if (run.Pin is not (PinBeat.None or PinBeat.Done)) EndThePin(run);
        run.Pin = PinBeat.None;
        run.PinSeen = false;
        run.Raging = false;
        _scene.PlayerRedEyes = false;
        _storySaturation = 1f;
        _music.ScoreMuffle = 0f;
    }

    /// <summary>
    /// Every living bandit held scripted and still, and every town fighter who is neither
    /// knocked out nor rising stopped where he stands.
    /// </summary>
    private void HoldTheFieldStill(RaidRun run)
    {
        foreach (var b in run.Bandits!.Where(b => b.IsAlive))
        {
            b.Scripted = true;
            b.Aiming = false;
            b.SprintBlend = 0f;
            b.Halt();
        }
        // Downed and rising fighters are left to finish their own animation rather than being
        // halted mid-fall.
        foreach (var onfoot in TownFighters(run).Where(p => !run.KnockedOut.ContainsKey(p) && !run.Rising.ContainsKey(p)))
        {
            onfoot.SprintBlend = 0f;
            onfoot.Halt();
        }
    }

    private CameraPose Shaken(CameraPose pose, float shake)
    {
        if (shake <= 0f) return pose;
        // Shake above HowlNoseUp is capped there. Below it, the magnitude equals the shake itself.
        float mag = HowlNoseUp * MathF.Min(1f, shake / HowlNoseUp);
        var offset = new Vector3(_raidRandom.NextSingle() - 0.5f, _raidRandom.NextSingle() - 0.5f,
            _raidRandom.NextSingle() - 0.5f) * V(mag);
        return pose with { Eye = pose.Eye + offset };
    }

    private void BeginTheShock(RaidRun run)
    {
        var cutscene = OpenCutscene("raid_end");
        _music.Hushed = true; // The fight's done - let the screen breathe.

        // The mayor may be null; OfType drops him then, and the dead are filtered out.
        var everyone = new[] { run.Mayor }.OfType<Mob>().Concat(run.Guards!).Concat(run.Townsfolk!.Keys).Where(m => m.IsAlive).ToList();
        foreach (var m in everyone)
        {
            m.Scripted = true;
            m.Animation.Stop();
            m.SprintBlend = 0f;
        }

        (var stand, _, var watch) = Raid.Gathered(run.Middle, run.Look);
        var mayorStand = RaidGround(run, stand, 2f) ?? stand;
        PlaceStoryPerson(run.Mayor!, mayorStand, run.Look);

        var people = run.Guards!.Concat(run.Townsfolk!.Keys).Where(m => m.IsAlive)
            .OrderBy(_ => _raidRandom.Next()).ToList();
        for (int k = 0; k < people.Count; k++)
        {
            (var arriveG, var faceG) = Raid.ShockSpot(mayorStand, run.Look, k, people.Count, _raidRandom);
            PlaceStoryPerson(people[k], RaidGround(run, arriveG, IsleJumpSnap) ?? arriveG, faceG);
        }
        // Downed is cleared only after everyone is placed, so the downed are stood among the rest.
        run.Downed.Clear();

        _player.TeleportTo(CaptainGround(watch));
        _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(run.Look.Z, run.Look.X);

        var heads = everyone.Select(m => m.Feet + Vector3.UnitY * (m.Height * NapDark)).ToList();
        var stood = run.Middle + run.Look * V(IntroFunnelBoost) + Vector3.UnitY * V(IsleJumpSnap);
        // With nobody alive, the shot frames the standing point so PeopleShot still has a head to
        // aim at.
        if (heads.Count == 0) heads.Add(stood);
        run.Shot = PeopleShot(stood, run.Look,
            7.5f, 0.2f, 58f,
            heads, RaidBodies(run), "the shock", -run.Look);
        cutscene.Pose = run.Shot;
        cutscene.Subject = stood;
        run.Shocked.Clear();
        run.KnockedOut.Clear();
        run.Rising.Clear();
        run.Pointed = false;
        run.Enter(RaidStage.Shock);
    }

    private void TickRaidShock(RaidRun run, float dt)
    {
        // If the end cutscene is gone, for example closed by a skip, the run jumps to the map
        // instead of ticking the scene.
        if (_cutscene is not { Name: "raid_end" } cutscene)
        {
            SkipToTheMap(run);
            return;
        }

        TickTheDowned(run, dt);
        foreach (var runner in run.Fled!.ToList())
        {
            var away = WrenScene.Flat(runner.Feet - run.Middle);
            runner.SprintBlend = 1f;
            runner.Stalk(_world, runner.Feet + away * V(10f), V(5.2f), dt);
        }
        switch (run.Beat)
        {
            case 0:
            {
                var shocked = new[] { run.Mayor }.OfType<Mob>().Concat(run.Guards!).Concat(run.Townsfolk!.Keys).Where(m => m.IsAlive).ToList();
                var flinch = AnimationLibrary.TryGet("shock");
                for (int k = 0; k < shocked.Count; k++)
                {
                    var m = shocked[k];
                    m.Halt();
                    // Each person flinches 0.18 s after the previous one: the fifth at 0.72 s.
                    // Anyone downed or already shocked is skipped.
                    if (run.Downed.ContainsKey(m) || run.Shocked.Contains(m) || run.InBeat < k * 0.18f) continue;
                    run.Shocked.Add(m);
                    if (flinch is not null) m.Animation.Start(flinch);
                }
                cutscene.Pose = run.Shot;
                // The field is held for 3.2 s of shock before the mayor speaks.
                if (run.InBeat < 3.2f) return;

                var speaker = run.Mayor;
                if (speaker is null || !speaker.IsAlive) { run.Enter(RaidStage.Hall); return; }

                var said = run.MayorVillager;
                if (said is null) { run.Enter(RaidStage.Hall); return; }

                // Too near the captain or too far from him: the mayor is stood a few steps ahead of him.
                var gap = WolfPack.FlatMetres(speaker.Feet, _player.Position);
                // The mayor is moved only outside the range IsleJumpSnap to 4, so a mayor already
                // at talking distance is not teleported.
                if (gap < IsleJumpSnap || gap > 4f)
                {
                    var ahead = new Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing));
                    var spot = _player.Position + ahead * V(IntroFunnelBoost);
                    spot.Y = SurfaceTopAt(spot.X, spot.Z, _player.Position.Y);
                    PlaceStoryPerson(speaker, RaidGround(run, spot, 2f) ?? spot, WrenScene.Flat(_player.Position - spot));
                }

                speaker.Facing = MathF.Atan2(_player.Position.Z - speaker.Feet.Z, _player.Position.X - speaker.Feet.X);
                var toHim = WrenScene.Flat(speaker.Feet - _player.Position);
                // If the two stand on one spot, the captain's facing is left as it was.
                if (toHim.LengthSquared() > 0.0001f)
                    _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(toHim.Z, toHim.X);
                var head = speaker.Feet + Vector3.UnitY * (speaker.Height * NapDark);
                cutscene.Pose = PointShot(run, speaker);
                cutscene.Subject = head;
                cutscene.Talk = MayorTalk(said, Raid.FieldLines(MayorName(said)));
                run.Unanswered = 0f;
                run.NextBeat();
                Console.WriteLine($"Quest: the mayor on the field - {WolfPack.FlatMetres(speaker.Feet, _player.Position):F1} m from the captain.");
                break;
            }
            case 1:
            {
                var speaker = run.Mayor;
                if (speaker is not null)
                {
                    speaker.TurnToward(_player.Position, dt, 6f);
                    // The point fires once, when the talk reaches its second line, and Pointed
                    // guards it against replays.
                    if (!run.Pointed && cutscene.Talk is { At: >= 1 })
                    {
                        run.Pointed = true;
                        if (AnimationLibrary.TryGet("point") is { } clip) speaker.Animation.Start(clip);
                        Console.WriteLine("Quest: the mayor points at the captain - YOU, COME WITH ME.");
                    }
                }
                var t = cutscene.Talk;
                if (t is not null)
                {
                    float unanswered = run.Unanswered;
                    // MoveOnUnanswered works on a ref local, so the result has to be copied back
                    // into the run by hand.
                    Incident.MoveOnUnanswered(ref unanswered, t, dt);
                    run.Unanswered = unanswered;
                }
                if (cutscene.Talk is { Over: true }) run.Enter(RaidStage.Hall);
                break;
            }
        }
    }

    /// <summary>
    /// The mayor's point filmed over the captain's shoulder - one side, then the other, then the
    /// same a little higher - from the first spot that is free and sees both his head and his chest.
    /// Failing all of them, the usual talk shot on the mayor.
    /// </summary>
    private CameraPose PointShot(RaidRun run, Mob mayor)
    {
        var bodies = RaidBodies(run);
        var toward = WrenScene.Flat(mayor.Feet - _player.Position);
        if (toward.LengthSquared() < 0.0001f) toward = run.Look;
        var sideways = new Vector3(-toward.Z, 0f, toward.X);          // Across the line between them.
        var head = mayor.Feet + Vector3.UnitY * (mayor.Height * NapDark);
        var chest = mayor.Feet + Vector3.UnitY * (mayor.Height * 0.6f);

        foreach (float rise in new[] { 0f, 0.35f })
        {
            foreach (float side in new[] { 1f, -1f })
            {
                var eye = _player.Position + Vector3.UnitY * V(1.8f + rise) - toward * V(1f) + sideways * V(side * 2f);
                if (!CameraFree(eye, bodies) || !Sees(eye, head, bodies) || !Sees(eye, chest, bodies)) continue;
                Console.WriteLine($"Story: the mayor's point filmed over the captain's shoulder, {2f:F1} m to the side ({(side > 0f ? "one" : "the other")}), {WolfPack.FlatMetres(eye, mayor.Feet):F1} m off him.");
                return CameraPose.Looking(eye, Vector3.Lerp(chest, head, GrabBegins), 46f);
            }
        }
        return TalkShotOn(mayor.Feet, head, mayor.Facing, mayor.Height, bodies);
    }

    private void TickRaidHall(RaidRun run, float dt)
    {
        if (_cutscene is not { Name: "raid_end" } cutscene)
        {
            SkipToTheMap(run);
            return;
        }

        switch (run.Beat)
        {
            case 0:
            {
                // Down to black, then the hall.
                cutscene.Black = MathF.Min(1f, run.InBeat / GrabBegins);
                if (cutscene.Black < 1f) return;

                // The field is cleared under full black so no one sees people vanish.
                ClearTheField(run);
                var villager = run.MayorVillager;
                if (villager is null)
                {
                    SkipToTheMap(run);
                    return;
                }

                var ahead = new Vector3(MathF.Cos(villager.Facing), 0f, MathF.Sin(villager.Facing));
                // A stored hall stand wins; otherwise the captain stands 2.2 ahead of where the
                // mayor faces.
                var stand = run.HallStand ?? CaptainGround(villager.Feet + ahead * V(2.2f));
                _player.TeleportTo(stand);
                var toMayor = WrenScene.Flat(villager.Feet - stand);
                if (toMayor.LengthSquared() > 0.0001f)
                    _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(toMayor.Z, toMayor.X);

                // The mayor may have died or never been stood; one is made at the villager before
                // the talk.
                if (run.Mayor is null) StandTheMayorIn(run, villager);
                var mayor = run.Mayor;
                if (mayor is not null)
                {
                    mayor.Animation.Stop();
                    // The mayor takes the villager's own feet, turned toward the captain.
                    PlaceStoryPerson(mayor, villager.Feet, WrenScene.Flat(stand - villager.Feet));
                }

                cutscene.Pose = RaidTalkShot(villager);
                cutscene.Subject = villager.Eye;
                cutscene.Talk = MayorTalk(villager, Raid.HallLines(MayorName(villager)));
                run.Unanswered = 0f;
                run.NextBeat();
                Console.WriteLine($"Quest: back in the hall - the captain {WolfPack.FlatMetres(stand, villager.Feet):F1} m from the mayor.");
                break;
            }
            case 1:
            {
                // Fades back in over GrabBegins seconds from the start of the talk beat.
                cutscene.Black = MathF.Max(0f, 1f - run.InBeat / GrabBegins);
                run.Mayor?.TurnToward(_player.Position, dt, 4f);
                var t = cutscene.Talk;
                if (t is not null)
                {
                    float unanswered = run.Unanswered;
                    Incident.MoveOnUnanswered(ref unanswered, t, dt);
                    run.Unanswered = unanswered;
                }
                if (cutscene.Talk is not { Over: true }) return;

                // The cutscene closes before the mayor goes home and the stage changes, so the map
                // stage starts with no cutscene open.
                cutscene.Close();
                _storyFacing = null;
                BringTheMayorHome(run);
                run.Enter(RaidStage.Map);
                Console.WriteLine("Quest: the mayor's said his piece - the captain's hands back in the hall.");
                break;
            }
        }
    }
}
