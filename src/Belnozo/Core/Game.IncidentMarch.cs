/*
 * Runs the incident cutscene from the moment a villager is chosen to hear the report, through the
 * mayor's talk, the briefing, the march out of town and the party's return to the wreck.
 * IncidentChosen fills the active run and opens the "mayor" cutscene in the Mayor stage.
 * TickTheMayor and TickTheBriefing advance the stages frame by frame, and BeginTheMarch and
 * BackAtTheWreck set up the walks that WalkTheParty drives. These steps share state through the
 * run, _cutscene, _journey, _storyTown and the player. The placement helpers try candidate spots
 * in a fixed order of distance and angle and keep the first one with dry, clear, loaded footing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private void IncidentChosen(Villager person)
    {
        // Nothing changes unless IncidentOffer gives something for this villager and an incident
        // run is active.
        if (IncidentOffer(person) is null || _incident is not { } run) return;
        run.Reported = person;
        // First throws if no town in run.Towns sits at the villager's site, so the reporter must
        // belong to one of the run's towns.
        run.Town = run.Towns.First(t => t.X == person.Site.X && t.Z == person.Site.Z);
        _quests.Target = null;
        QuietTheMusic(run, true);
        KeepTheStoryTownAt(run.Town);
        // When the journey has an ambush, it records which town the report was made in.
        if (_journey?.Ambush is { } journeyAmbush)
        {
            journeyAmbush.Reported = run.Town;
            RecordTheAmbush(journeyAmbush);
        }
        // Only the twoShot element of the returned shots is kept; it is stored on the run so later
        // ticks can reapply it as the pose.
        var shot = Intro.WrenScene.Shots(_player.Position, person.Feet, person.Feet,
            (x, z, y) => SurfaceTopAt(x, z, y), IsCameraBlocked).twoShot;
        run.Shot = shot;
        var cutscene = OpenCutscene("mayor");
        cutscene.Talk = MayorTalk(person, Intro.Incident.MayorLines(MayorName(person)));
        cutscene.Pose = shot;
        cutscene.Subject = person.Eye;
        run.StareAt = person.Eye;
        run.Enter(Intro.IncidentStage.Mayor);
        Console.WriteLine($"Quest: the incident reported to the mayor of {run.Town?.Name}.");
    }

    // The farm chose which town the story keeps; the report chooses again.
    // If the report was made in another town, the story moves there and that town's smith is dropped.
    private void KeepTheStoryTownAt((int X, int Z, string Name)? town)
    {
        if (town is not { } t) return;
        if (Intro.StoryTown.Is(_storyTown, t.X, t.Z)) return;
        _storyTown = Intro.StoryTown.MovedTo(_world.Generator, _storyTown, t.X, t.Z, t.Name);
        Intro.StoryTown.Keep(_world.Generator, _storyTown);
        // Only blacksmiths whose site matches the new town are removed; the count only changes the
        // log wording.
        int gone = _villagers.RemoveAll(v =>
            v.TypeId == "blacksmith" && v.Site.X == t.X && v.Site.Z == t.Z);
        Console.WriteLine($"Story: the report made in {t.Name}, not the town the farm chose " +
            $"- the story's town now{(gone > 0 ? ", its smith gone" : "")}.");
    }

    /// <summary>
    /// An empty name, or "Mayor" in any case, gives "THE MAYOR"; otherwise the name is upper-cased
    /// after "MAYOR ", so "Brin" becomes "MAYOR BRIN".
    /// </summary>
    private static string MayorName(Villager mayor)
    {
        string name = mayor.Name;
        return string.IsNullOrEmpty(name) || name.Equals("Mayor", StringComparison.OrdinalIgnoreCase)
            ? "THE MAYOR" : "MAYOR " + name.ToUpperInvariant();
    }

    // The mayor's story beat, in his own words.
    private static StoryTalk MayorTalk(Villager mayor, IReadOnlyList<StoryLine> lines) =>
        new(lines, mayor.Gender,
            DialogueScreen.VoiceOf(mayor.Name, mayor.Village), DialogueScreen.PersonOf(mayor.Name, mayor.Village));

    /// <summary>
    /// Called each frame in the Mayor stage. If the cutscene was replaced or nobody was reported,
    /// the incident is abandoned. Once the talk is over it is cleared and the run moves to
    /// Briefing.
    /// </summary>
    private void TickTheMayor(Intro.IncidentRun run, float dt)
    {
        var c = _cutscene;
        if (c is not { Name: "mayor" } || run.Reported is not { } mayor)
        {
            AbandonTheIncident(run);
            return;
        }
        if (c.Talk is { } mayorTalk) Intro.Incident.MoveOnUnanswered(run, mayorTalk, dt);
        // The stored shot is reapplied every frame, so the camera stays on run.Shot for as long as
        // the talk lasts.
        c.Pose = run.Shot;
        HoldTheCaptainsGaze(run);
        if (c.Talk is not { Over: true }) return;
        c.Talk = null;
        run.Enter(Intro.IncidentStage.Briefing);
        Console.WriteLine($"Quest: the mayor gathers a party in {run.Town?.Name} - {MayorName(mayor)}.");
    }

    /// <summary>
    /// Two beats: fade out, rearrange the party unseen, then fade in for the briefing talk. Any
    /// other beat value does nothing here.
    /// </summary>
    private void TickTheBriefing(Intro.IncidentRun run, float dt)
    {
        var c = _cutscene;
        if (c is not { Name: "mayor" } || run.Reported is not { } mayor || run.Town is not { } town)
        {
            AbandonTheIncident(run);
            return;
        }
        switch (run.Beat)
        {
            case 0:
                // Fades to black over 0.8 s, so an InBeat of 0.4 gives Black 0.5. The party is
                // only placed once the screen is fully black.
                c.Black = Math.Clamp(run.InBeat / 0.8f, 0f, 1f);
                if (c.Black < 1f) return;
                StandTheParty(run, mayor, town);
                c.Pose = run.Shot;
                c.Subject = run.Mayor?.Position;
                c.Talk = MayorTalk(mayor, Intro.Incident.BriefingLines(MayorName(mayor)));
                run.NextBeat();
                break;
            case 1:
                // The fade in mirrors the fade out: at InBeat 0.2, Black is 0.75.
                c.Black = 1f - Math.Clamp(run.InBeat / 0.8f, 0f, 1f);
                c.Pose = run.Shot;
                foreach (var guard in new[] { run.GuardA, run.GuardB }.OfType<Mob>())
                    if (run.Mayor is { } who) guard.TurnToward(who.Position);
                // The shared stare point sits one unit above the mayor's position.
                if (run.Mayor is { } own) run.StareAt = own.Position + Vector3.UnitY * (float)V(1);
                if (c.Talk is { } t) Intro.Incident.MoveOnUnanswered(run, t, dt);
                HoldTheCaptainsGaze(run);
                if (c.Talk is not { Over: true }) return;
                c.Talk = null;
                // The march begins only after the briefing talk reports Over.
                BeginTheMarch(run);
                break;
        }
    }

    private void StandTheParty(Intro.IncidentRun run, Villager mayor, (int X, int Z, string Name) town)
    {
        // The party faces the wreck; without one, the player's own place.
        Vector3 wreck = WreckPlace() ?? _player.Position;
        // The town's centre block, raised one above the generator's ground height there.
        Vector3 middle = new(town.X + 0.5f, 0f, town.Z + 0.5f);
        middle.Y = _world.Generator.GetHeight(town.X, town.Z) + 1f;
        // Half the known wall radius, or 40 when the run has none for this town; a wall radius of
        // 60 gives 30.
        float radius = run.Radii.TryGetValue((town.X, town.Z), out int wallR) ? wallR * 0.5f : 40f;
        Vector3 ring = Intro.WrenScene.Flat(wreck - middle);
        // A wreck straight above the centre gives no direction, so +X stands in.
        if (ring.LengthSquared() < 0.0001f) ring = Vector3.UnitX;
        // Fallbacks in order: the searched edge spot, open ground within 30 of a point past the
        // radius by the first PastTheEdgeMetres entry, then the mayor's own feet.
        run.Square = EdgeOfTown(middle, wreck, radius)
            ?? OpenGroundNear(middle + ring * (float)V(radius + Intro.Incident.PastTheEdgeMetres[0]), 30f)
            ?? mayor.Feet;
        run.Heading = Intro.WrenScene.Flat(wreck - run.Square);
        if (run.Heading.LengthSquared() < 0.0001f) run.Heading = ring;
        var (front, right, behind, captain) = Intro.Incident.Formation(run.Square, run.Heading);
        // An avatar key "npc:baker" gives the body "baker"; any other key gives "mayor". If that
        // body fails to spawn, "mayor" is tried.
        string body = mayor.AvatarKey.StartsWith("npc:", StringComparison.Ordinal) ? mayor.AvatarKey[4..] : "mayor";
        // ??= keeps party members spawned earlier, so a repeat call does not add a second mayor or
        // extra guards.
        run.Mayor ??= SpawnStoryPerson(body, front, -run.Heading)
            ?? SpawnStoryPerson("mayor", front, -run.Heading);
        run.GuardA ??= SpawnStoryPerson("town_guard", right, run.Heading, 10f);
        run.GuardB ??= SpawnStoryPerson("town_guard_2", behind, run.Heading, 10f);
        _player.TeleportTo(CaptainGround(captain));
        // The player's story facing points from the captain's spot to the mayor's spot.
        _storyFacing = MathF.Atan2(front.Z - captain.Z, front.X - captain.X);
        // The heading turned a quarter turn in the ground plane.
        Vector3 aside = new(-run.Heading.Z, 0f, run.Heading.X);
        Vector3 overShoulder = run.Square - run.Heading * (float)V(IsleJumpSnap) + Vector3.UnitY * (float)V(1.4f);
        Vector3 facing = Intro.WrenScene.Flat(run.Heading - aside * 0.35f);
        run.Shot = PeopleShot(overShoulder, facing, HowlSpinRate, 0.35f, 52f,
            PartyFaces(run), StoryBodies(run), "the briefing");
        Console.WriteLine($"Quest: the party at {town.Name}'s edge, {WolfPack.FlatMetres(run.Square, middle):F0} m out " +
            $"- the mayor{(run.GuardA is null ? "" : ", a guard")}{(run.GuardB is null ? "" : ", a guard")}.");
    }

    // Past the wall toward the wreck, on dry open ground with a clear way on.
    // Small angles first, then wider ones.
    private Vector3? EdgeOfTown(Vector3 middle, Vector3 wreck, float radiusMetres)
    {
        Vector3 ring = Intro.WrenScene.Flat(wreck - middle);
        if (ring.LengthSquared() < 0.0001f) return null;
        // The guard's kind sizes the clearance checks, with WrenKind as fallback. When both are
        // null, those checks are skipped.
        var body = _entities.ResolveNamed("town_guard") ?? WrenKind;
        foreach (float beyond in Intro.Incident.PastTheEdgeMetres)
        foreach (float drift in new[] { 0f, 0.2f, -0.2f, 0.4f, -0.4f })
        {
            float angle = MathF.Atan2(ring.Z, ring.X) + drift;
            Vector3 candidate = middle + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * (float)V(radiusMetres + beyond);
            if (!_world.IsLoaded((int)MathF.Floor(candidate.X), (int)MathF.Floor(middle.Y), (int)MathF.Floor(candidate.Z))) continue;
            if (IsWetAt(candidate.X, candidate.Z)) continue;
            candidate.Y = SurfaceTopAt(candidate.X, candidate.Z, middle.Y + (float)V(4));
            if (body is not null && !StoryFooting.StandsClear(_world, candidate, body.Width, body.Height)) continue;
            if (!OpenSky(candidate)) continue;
            Vector3 toWreck = Intro.WrenScene.Flat(wreck - candidate);
            if (toWreck.LengthSquared() < 0.0001f) continue;
            if (!WayOnClear(candidate, toWreck, 16f)) continue;
            if (FormationStands(candidate, toWreck, body)) return candidate;
        }
        return null;
    }

    // True when the rest of the party finds dry, level, clear footing around the front spot.
    private bool FormationStands(Vector3 front, Vector3 heading, MobKind? body)
    {
        // The front spot is checked by the caller; only the other three spots are tested here.
        var (_, right, behind, captain) = Intro.Incident.Formation(front, heading);
        foreach (Vector3 spot in new[] { right, behind, captain })
        {
            if (IsWetAt(spot.X, spot.Z)) return false;
            var footing = spot;
            footing.Y = SurfaceTopAt(spot.X, spot.Z, front.Y + (float)V(1));
            // A spot whose ground differs in height from the front by more than ChestClearMetres
            // rejects the whole formation.
            if (MathF.Abs(footing.Y - front.Y) > V(ChestClearMetres)) return false;
            if (body is not null && !StoryFooting.StandsClear(_world, footing, body.Width, body.Height)) return false;
        }
        return true;
    }

    /// <summary>
    /// Walks the line in 0.5 m steps, so 16 m means 32 probes. Each probe must be dry, within 1.01
    /// of the previous probe's height, and free of solid blocks at the loop heights 0.3, 0.7, 1.1
    /// and 1.5 passed through V.
    /// </summary>
    private bool WayOnClear(Vector3 feet, Vector3 heading, float metres)
    {
        Vector3 from = feet;
        for (float d = 0.5f; d <= metres; d += 0.5f)
        {
            var probe = feet + heading * (float)V(d);
            if (IsWetAt(probe.X, probe.Z)) return false;
            probe.Y = SurfaceTopAt(probe.X, probe.Z, from.Y + (float)V(1));
            if (MathF.Abs(probe.Y - from.Y) > 1.01f) return false;
            int bx = (int)MathF.Floor(probe.X);
            int bz = (int)MathF.Floor(probe.Z);
            for (float up = 0.3f; up < 1.9f; up += 0.4f)
                if (Blocks.IsSolid(_world.GetBlock(bx, (int)MathF.Floor(probe.Y + (float)V(up)), bz))) return false;
            // Heights are compared step to step, so a gradual slope passes even where the total
            // rise is large.
            from = probe;
        }
        return true;
    }

    private void PlaceStoryPerson(Mob? mob, Vector3 at, Vector3 facing)
    {
        if (mob is null) return;
        // Feet are settled for the mob's kind and lifted 0.05 before placing.
        mob.PlaceFeet(SettleFeet(at, mob.Kind) + Vector3.UnitY * 0.05f);
        mob.Facing = MathF.Atan2(facing.Z, facing.X);
        mob.Halt();
    }

    // The party sets off: the mayor and the guards walk out along the heading while the camera
    // watches from ahead and to the side.
    private void BeginTheMarch(Intro.IncidentRun run)
    {
        // Bound is cleared so only the march targets below drive WalkTheParty.
        run.Enter(Intro.IncidentStage.March);
        run.Bound.Clear();
        Vector3 aside = new(-run.Heading.Z, 0f, run.Heading.X);
        Vector3 through = run.Heading * (float)V(40f);
        if (run.Mayor is { } m) run.Bound[m] = m.Feet + through;
        // The guards' targets sit HowlNoseUp to either side of the mayor's line, one left and one
        // right.
        if (run.GuardA is { } ga) run.Bound[ga] = ga.Feet + through + aside * (float)V(HowlNoseUp);
        if (run.GuardB is { } gb) run.Bound[gb] = gb.Feet + through - aside * (float)V(HowlNoseUp);
        run.WalkTo = _player.Position + through;
        // The camera frames faces sampled along this distance of the walk.
        float alongAfter = 13.64f;
        var marchBodies = AlongTheWalk(run, alongAfter);
        Vector3 away = PartyMiddle(run) + run.Heading * (float)V(alongAfter * GrabBegins) + Vector3.UnitY * (float)V(1.3f);
        Vector3 firstSight = Intro.WrenScene.Flat(run.Heading + aside * WorldBossNameUnder);
        run.Shot = PeopleShot(away, firstSight, 14f, 0.5f, 50f, marchBodies, StoryBodies(run), "the march");
        run.TrackEye = run.Shot.Eye;
        Console.WriteLine("Quest: the party marches out of town.");
    }

    /// <summary>
    /// Called each frame in the March stage. The view follows the party's middle while walkers move
    /// at 2.2 m/s. After 6.2 s the screen fades over 0.8 s, reaching black at 7 s, when the scene
    /// cuts to the wreck; at Clock 6.6, Black is 0.5.
    /// </summary>
    private void TickTheMarch(Intro.IncidentRun run, float dt)
    {
        var c = _cutscene;
        if (c is not { Name: "mayor" })
        {
            AbandonTheIncident(run);
            return;
        }
        c.Pose = Following(run, PartyMiddle(run) + Vector3.UnitY * (float)V(1.2f));
        WalkTheParty(run, dt, 2.2f);
        HoldTheCaptainsGaze(run);
        float holdFor = 6.2f;
        c.Black = run.Clock > holdFor ? Math.Clamp((run.Clock - holdFor) / 0.8f, 0f, 1f) : 0f;
        if (run.Clock < 7f) return;
        BackAtTheWreck(run);
    }

    // A pose framed on a moving subject, re-aimed not re-framed every frame.
    private static Intro.CameraPose Following(Intro.IncidentRun run, Vector3 subject) =>
        run.TrackEye is { } eye
            ? Intro.CameraPose.Looking(eye, subject, run.Shot.Fov)
            : run.Shot;

    /// <summary>
    /// n starts at 1 for the player, so the division never sees zero. The player plus three members
    /// is divided by 4.
    /// </summary>
    private Vector3 PartyMiddle(Intro.IncidentRun run)
    {
        // VisualFeet, not Feet: the view follows where the party is drawn, not where it is headed.
        Vector3 sum = _player.VisualFeet;
        int n = 1;
        foreach (var m in run.Party) { sum += m.VisualFeet; n++; }
        return sum / n;
    }

    // The eye of each party member and the player, optionally looked for 'ahead' metres further
    // along the heading on the ground there.
    private List<Vector3> PartyFaces(Intro.IncidentRun run, float ahead = 0f)
    {
        // With ahead above zero, the feet move that far along the heading and settle on the ground
        // found from one above the feet. The face is tall times NapDark above them.
        Vector3 Face(Vector3 feet, float tall)
        {
            if (ahead > 0f)
            {
                Vector3 spot = feet + run.Heading * (float)V(ahead);
                spot.Y = SurfaceTopAt(spot.X, spot.Z, feet.Y + (float)V(1));
                feet = spot;
            }
            return feet + Vector3.UnitY * (tall * NapDark);
        }
        var faces = new List<Vector3>();
        foreach (var m in run.Party) faces.Add(Face(m.Feet, m.Height));
        // The player's face is always last in the list.
        faces.Add(Face(_player.Position, Player.Height));
        return faces;
    }

    // The party's faces sampled at four points along the walk.
    private List<Vector3> AlongTheWalk(Intro.IncidentRun run, float metres)
    {
        var faces = new List<Vector3>();
        for (int step = 0; step <= 3; step++)
            faces.AddRange(PartyFaces(run, metres * step / 3f));
        return faces;
    }

    // Every body in the party, with the player's own when 'captain' is set.
    private List<(Vector3 Feet, float Height)> StoryBodies(Intro.IncidentRun run, bool captain = true)
    {
        // Uses Feet rather than VisualFeet, unlike PartyMiddle.
        var bodies = run.Party.Select(m => (m.Feet, m.Height)).ToList();
        if (captain) bodies.Add((_player.Position, Player.Height));
        return bodies;
    }

    /// <summary>
    /// Dead walkers are skipped. A walker within 0.6 m flat of its target halts, and the others
    /// stalk toward it. SprintBlend is zeroed either way, so nobody sprints.
    /// </summary>
    private void WalkTheParty(Intro.IncidentRun run, float dt, float metresPerSecond)
    {
        foreach (var (mob, spot) in run.Bound)
        {
            if (!mob.IsAlive) continue;
            // A walker halts once it stands on its spot.
            if (WolfPack.FlatMetres(mob.Feet, spot) < 0.6f)
            {
                mob.Halt();
                mob.SprintBlend = 0f;
                continue;
            }
            mob.SprintBlend = 0f;
            mob.Stalk(_world, spot, (float)V(metresPerSecond), dt);
        }
    }

    // The party is back at the wreck, and Wren is no longer there. The party is placed on the
    // approach and walks in toward the wreck.
    private void BackAtTheWreck(Intro.IncidentRun run)
    {
        if (_journey is not { Ambush: { } ambush } || ambush.Stop == Vector3.Zero)
        {
            AbandonTheIncident(run);
            return;
        }
        ambush.WrenTaken = true;
        if (_journey.Girl is { } afterWren)
        {
            _entities.Dismiss(afterWren);
            _journey.Girl = null;
        }
        RecordTheAmbush(ambush);
        // A light rain over the wreck.
        _weather.Stand(WeatherKind.LightRain, ambush.Stop, run.Heading, 300f);
        // Outward points from the stop toward the town centre, at the stop's height; without a
        // town, 30 along +X is used.
        Vector3 toTown = run.Town is { } town
            ? new Vector3(town.X + 0.5f, ambush.Stop.Y, town.Z + 0.5f)
            : ambush.Stop + Vector3.UnitX * (float)V(30f);
        Vector3 outward = Intro.WrenScene.Flat(toTown - ambush.Stop);
        if (outward.LengthSquared() < 0.0001f) outward = Vector3.UnitX;
        run.Approach = ApproachToTheWreck(ambush.Stop, outward);
        // The party faces the wreck from the approach; a zero-length heading falls back to facing away from town.
        run.Heading = Intro.WrenScene.Flat(ambush.Stop - run.Approach);
        // A zero heading falls back to facing against outward.
        if (run.Heading.LengthSquared() < 0.0001f) run.Heading = -outward;
        Vector3 aside = new(-run.Heading.Z, 0f, run.Heading.X);
        var (mayorAt, right, behind, captain) = Intro.Incident.Arriving(run.Approach, run.Heading);
        PlaceStoryPerson(run.Mayor, mayorAt, run.Heading);
        PlaceStoryPerson(run.GuardA, right, run.Heading);
        PlaceStoryPerson(run.GuardB, behind, run.Heading);
        _player.TeleportTo(CaptainGround(captain));
        _storyFacing = MathF.Atan2(run.Heading.Z, run.Heading.X);
        run.Enter(Intro.IncidentStage.Arrive);
        run.Bound.Clear();
        Vector3 lead = run.Heading * (float)V(Intro.Incident.LeadWalkMetres);
        // Each member's target is LeadWalkMetres ahead of where it now stands.
        foreach (var m in run.Party) run.Bound[m] = m.Feet + lead;
        run.WalkTo = _player.Position + lead;
        var arriveBodies = AlongTheWalk(run, Intro.Incident.LeadWalkMetres);
        Vector3 firstSight = PartyMiddle(run) + run.Heading * (float)V(Intro.Incident.LeadWalkMetres * 0.5f) + Vector3.UnitY * (float)V(1.3f);
        Vector3 backAway = Intro.WrenScene.Flat(run.Heading - aside * WorldBossNameUnder);
        run.Shot = PeopleShot(firstSight, backAway, 11f, 0.4f, 50f, arriveBodies, StoryBodies(run), "the party back at the wreck");
        run.TrackEye = run.Shot.Eye;
        Console.WriteLine("Quest: back at the wreck - and Wren gone from the wagon.");
    }

    // Where the party starts its walk back to the wreck: out along 'back' from the stop, on dry
    // clear ground with a clear way in to the stop.
    private Vector3 ApproachToTheWreck(Vector3 stop, Vector3 back)
    {
        var body = _entities.ResolveNamed("town_guard") ?? WrenKind;
        float facing = MathF.Atan2(back.Z, back.X);
        foreach (float reach in new[] { 20f, 16f, 25f })
        foreach (float drift in new[] { 0f, 0.3f, -0.3f, 0.6f, -0.6f, 0.9f, -0.9f })
        {
            var spot = stop + new Vector3(MathF.Cos(facing + drift), 0f, MathF.Sin(facing + drift)) * (float)V(reach);
            if (!_world.IsLoaded((int)MathF.Floor(spot.X), (int)MathF.Floor(stop.Y), (int)MathF.Floor(spot.Z))) continue;
            if (IsWetAt(spot.X, spot.Z)) continue;
            spot.Y = SurfaceTopAt(spot.X, spot.Z, stop.Y + (float)V(2));
            if (body is not null && !StoryFooting.StandsClear(_world, spot, body.Width, body.Height)) continue;
            Vector3 toStop = Intro.WrenScene.Flat(stop - spot);
            if (toStop.LengthSquared() < 0.0001f) continue;
            // The clear way covers the lead walk plus 3 and 2 more metres.
            if (!WayOnClear(spot, toStop, 3f + Intro.Incident.LeadWalkMetres + 2f)) continue;
            return spot;
        }
        return OpenGroundNear(stop + back * (float)V(20f), 8f) ?? (stop + back * (float)V(20f));
    }
}
