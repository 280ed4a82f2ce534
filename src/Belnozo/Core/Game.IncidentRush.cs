/*
 * Runs the middle of a town incident cutscene, one frame at a time: the captain arrives with a
 * guard party, points to Bram, finds the wagon empty, runs for it, and then the mayor is
 * questioned. TickTheArrival, TickTheRush and TickTheQuestion each switch on run.Beat and call
 * NextBeat once an InBeat timer or a distance check passes. The Begin methods call run.Enter to
 * switch stage and set the marks (Bound, WalkTo, Via), the gaze and the camera shot that the next
 * tick reads. These three ticks abandon the incident as soon as the "mayor" cutscene or the
 * journey's ambush is gone. Helpers hush the music, dismiss the party, drop the incident and raise
 * the smoke.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private void TickTheArrival(IncidentRun run, float dt)
    {
        var cut = _cutscene;
        var a = _journey?.Ambush;
        // Bails out when the cutscene was closed or replaced, so the beats below never steer a
        // scene that no longer exists.
        if (cut is null || cut.Name != "mayor" || _journey is null || a is null) { AbandonTheIncident(run); return; }
        // Fades in from black over the first 0.8 s: at Clock 0.4, Black is 1 - 0.5 = 0.5, and from
        // 0.8 s on it stays 0.
        cut.Black = 1f - Math.Clamp(run.Clock / 0.8f, 0f, 1f);
        // A default pose that follows the party. Later beats overwrite cut.Pose with run.Shot in
        // the same frame.
        cut.Pose = Following(run, PartyMiddle(run) + Vector3.UnitY * V(1.2f));

        var bram = BramAt(a);
        // The captain's eye sits at the NapDark fraction of the player's height above her
        // position.
        var eye = _player.Position + Vector3.UnitY * (Player.Height * NapDark);
        switch (run.Beat)
        {
            case 0:
                // The party walks to its mark; 8 s is all the wait there is.
                WalkTheParty(run, dt, 2.2f);
                HoldTheCaptainsGaze(run);
                // Waits while a walk target exists, she is still 0.6 m or more from it, and the
                // beat is under 8 s. With no WalkTo the beat moves on at once.
                if (run.WalkTo is { } walkTo && WolfPack.FlatMetres(walkTo, _player.Position) >= 0.6f && run.InBeat < 8f) break;
                foreach (var pal in run.Party) pal.Halt();
                // Clearing the marks and the walk target stops the party from being steered any
                // further.
                run.Bound.Clear(); run.WalkTo = null;
                run.StareAt = bram + Vector3.UnitY * V(HowlNoseUp);
                if (AnimationLibrary.TryGet("point") is { } point) _player.Animation.Start(point);
                // The sight line is FLAT.
                var toBram = WrenScene.Flat(bram - _player.Position);
                // A quarter turn of toBram in the ground plane: toBram (1,0,0) gives (0,0,-1).
                var pointRight = new Vector3(toBram.Z, 0f, -toBram.X);
                // The heading is atan2(z, x) of the flat sight line. It is also kept in
                // _storyFacing, which AbandonTheIncident resets to null.
                _storyFacing = _player.Facing = MathF.Atan2(toBram.Z, toBram.X);
                Console.WriteLine($"Quest: the captain points {WolfPack.FlatMetres(bram, _player.Position):F1} m to Bram.");
                // The direction handed to the shot mixes the sideways vector with 0.55 of the line
                // to Bram. This puts the camera at an angle to the pointing arm instead of
                // straight down it.
                var yHand = WrenScene.Flat(pointRight + toBram * 0.55f);
                run.Shot = PeopleShot(eye + toBram * V(1.2f) - Vector3.UnitY * V(0.2f), yHand,
                    4.6f, -0.25f, 50f,
                    [eye], StoryBodies(run, captain: false),
                    "the captain pointing",
                    facing: toBram, turns: Incident.SideTurns);
                // A null TrackEye holds this shot in place instead of following anyone.
                run.TrackEye = null; cut.Pose = run.Shot;
                // The voice and person are looked up under "GUARD" for the current town, with an
                // empty name when there is no town.
                cut.Talk = new StoryTalk(Incident.PointLines, Gender.Male, DialogueScreen.VoiceOf("GUARD", run.Town?.Name ?? ""), DialogueScreen.PersonOf("GUARD", run.Town?.Name ?? ""));
                run.NextBeat();
                break;

            case 1:
                foreach (var pal in run.Party) pal.TurnToward(bram, dt);
                HoldTheCaptainsGaze(run);
                // Lets the talk move on by itself when the player does not answer. The beat waits
                // until the talk reports Over.
                if (cut.Talk is { } talk) Incident.MoveOnUnanswered(run, talk, dt);
                if (cut.Talk is not { Over: true }) break;
                cut.Talk = null;
                var guideCart = _journey?.Wagon;
                // Looks at the bench on the live wagon when the journey has one, otherwise at the
                // wagon spot recorded in the ambush.
                var gaze = (guideCart is not null ? OnMachine(guideCart, WrenBench) : a.WagonAt) + Vector3.UnitY * V(WorldBossNameUnder);
                run.StareAt = gaze;
                run.Shot = PeopleShot(eye, WrenScene.Flat(gaze - _player.Position),
                    IntroFunnelBoost, .05f, 42f,
                    [eye], StoryBodies(run, captain: false), "the captain seeing the wagon empty");
                cut.Pose = run.Shot;
                run.NextBeat();
                break;

            case 2:
                // The camera dwells on the empty wagon while the jingle starts.
                HoldTheCaptainsGaze(run);
                // Holds the captain's view for 1.8 s before cutting to the wagon.
                if (run.InBeat < 1.8f) break;
                var bitWagon = _journey?.Wagon;
                var at = (bitWagon is not null ? OnMachine(bitWagon, WrenBench) : a.WagonAt) + Vector3.UnitY * V(WorldBossNameUnder);
                // This time the camera sits at the wagon and looks back toward the player.
                run.Shot = PeopleShot(at, WrenScene.Flat(_player.Position - at), WorldBossRideBoom, ChestClearMetres, 45f,
                    [at], NoBodies, "the empty wagon");
                cut.Pose = run.Shot;
                var jingle = Path.Combine(Paths.Music, "story/Questionable Jingle - A Person Thought To Be Dead Is Missing.mp3");
                // The jingle plays only when the file is present. Without it the beat still
                // advances, just without music.
                if (File.Exists(jingle)) _music.PlayScore(jingle, TimeSpan.Zero, 0f, 1.3f, false);
                run.NextBeat();
                break;

            case 3:
                HoldTheCaptainsGaze(run);
                if (run.InBeat < 2.2f) break;
                // After 2.2 s the rush begins. The stage change there means this switch no longer
                // runs.
                BeginTheRush(run, a);
                break;
        }
    }

    private void BeginTheRush(IncidentRun run, AmbushRun a)
    {
        // Prefers the wagon's live position over the one recorded at the ambush.
        var wagonAt = _journey?.Wagon?.Position ?? a.WagonAt;
        var bram = BramAt(a);
        run.Enter(IncidentStage.Rush);
        run.Via = RoundBram(bram, wagonAt, _player.Position);                // Bram stops HERE, clear of her way
        // With no waypoint around Bram, the spot beside the wagon is worked out from the player's
        // own position.
        run.WalkTo = StandBeside(wagonAt, run.Via ?? _player.Position, WorldBossSongGain);
        run.StareAt = wagonAt + Vector3.UnitY * V(0.8f);
        run.Running = true; run.Bound.Clear();
        var flank = 0;
        // Each party member gets its own slot around Bram, with flank indices 0, 1, 2 and so on.
        foreach (var pal in run.Party) run.Bound[pal] = Incident.Round(bram, _player.Position, flank++, 3, WorldBossSongGain);
        var floor = Vector3.UnitY * (Player.Height * NapDark);
        var goal = run.WalkTo is { } gb ? CaptainGround(gb) : _player.Position;
        var rush = new List<Vector3>();
        // Four path points at 0, 1/3, 2/3 and 1 of the way to the goal, each grounded and raised
        // to eye height, so the shot frames the whole run.
        for (var i = 0; i <= 3; i++) rush.Add(CaptainGround(Vector3.Lerp(_player.Position, goal, i / 3f)) + floor);
        var look = WrenScene.Flat(goal - _player.Position);
        // When the goal sits on top of the player (under 1 cm), the camera looks at the wagon
        // instead, so the direction is never zero.
        if (look.LengthSquared() < 0.0001f) look = WrenScene.Flat(wagonAt - _player.Position);
        // The camera backs off half the run plus 4.5: a 6 m run gives 7.5.
        run.Shot = PeopleShot(Vector3.Lerp(_player.Position, goal, 0.5f) + floor, look,
            WolfPack.FlatMetres(_player.Position, goal) * 0.5f + 4.5f, WorldBossNameUnder, 54f,
            rush, StoryBodies(run, captain: false), "the rush to the wagon");
        // Setting TrackEye makes this shot follow along while she runs.
        run.TrackEye = run.Shot.Eye;
        Console.WriteLine("Quest: the captain runs for the wagon.");
    }

    private void TickTheRush(IncidentRun run, float dt)
    {
        var cut = _cutscene;
        var a = _journey?.Ambush;
        if (cut is null || cut.Name != "mayor" || _journey is null || a is null) { AbandonTheIncident(run); return; }
        cut.Pose = Following(run, _player.VisualFeet + Vector3.UnitY * V(1.2f)); // her, moving
        WalkTheParty(run, dt, 2.2f);
        FaceTheBody(run, a, dt);
        HoldTheCaptainsGaze(run);
        switch (run.Beat)
        {
            case 0:
                if (run.Via is { } passage)
                {
                    // The waypoint is dropped once she is within 0.8 m of it, or after 8 s so she
                    // cannot get stuck there.
                    if (WolfPack.FlatMetres(passage, _player.Position) < 0.8f || run.InBeat > 8f)
                        run.Via = null;                       // she is through; straight for the wagon now
                }
                if (run.Via is not null) break;
                // Step off only when she has ARRIVED (or the beat has run past 8 s).
                if (run.WalkTo is { } t && WolfPack.FlatMetres(t, _player.Position) >= 0.5f && run.InBeat < 8f) break;
                run.Running = false; run.WalkTo = null;
                var gcar = _journey?.Wagon;
                var gaze = (gcar is not null ? OnMachine(gcar, WrenBench) : a.WagonAt) + Vector3.UnitY * V(WorldBossNameUnder);
                run.StareAt = gaze;
                run.TrackEye = null;
                // OverShoulder can return null. The fallback places the camera 1.2 scaled metres
                // behind her, away from the gaze, and raises it.
                run.Shot = OverShoulder(run, _player.Position, gaze, false, 48f, 0.6f)
                    ?? CameraPose.Looking(_player.Position + WrenScene.Flat(_player.Position - gaze) * V(1.2f)
                        + Vector3.UnitY * V(IntroFunnelBoost), gaze, 48f);
                cut.Pose = run.Shot;
                run.NextBeat();
                break;

            case 1:
                // Dwells 3.2 s on the empty wagon before the mayor is asked.
                if (run.InBeat < 3.2f) break;
                BeginTheQuestion(run, a);
                break;
        }
    }

    /// <summary>Each guard faces the body once they are close to their mark.</summary>
    private void FaceTheBody(IncidentRun run, AmbushRun a, float dt)
    {
        var bram = BramAt(a);
        foreach (var (pal, spot) in run.Bound)
        {
            // Guards keep facing their direction of travel until they are within 0.8 m of their
            // mark.
            if (WolfPack.FlatMetres(pal.Feet, spot) < 0.8f) pal.TurnToward(bram, dt);
        }
    }

    /// <summary>
    /// The mayor is asked about the missing man: the shot frames his face past the player, with the party in view.
    /// </summary>
    private void BeginTheQuestion(IncidentRun run, AmbushRun a)
    {
        run.Enter(IncidentStage.Question);
        // The stage changes before the null check. With no cutscene or report, the question stage
        // is entered but no shot or talk is set.
        var cut = _cutscene; var reported = run.Reported; if (cut is null || reported is null) return;
        var bram = BramAt(a);
        // Uses the mayor's settled mark when he has one, otherwise his feet. With no mayor at all,
        // it uses Bram's position.
        var mayorFeet = run.Mayor is { } mayor && run.Bound.TryGetValue(mayor, out var hisSpot) ? SettleFeet(hisSpot, mayor.Kind) : run.Mayor?.Feet ?? bram;
        // The player always heads the body list, and party members follow at their settled marks.
        var parties = new List<Vector3>(); var bodies = new List<(Vector3, float)> { (_player.Position, Player.Height) };
        foreach (var pal in run.Party)
        {
            var boot = run.Bound.TryGetValue(pal, out var bt) ? SettleFeet(bt, pal.Kind) : pal.Feet;
            parties.Add(boot + Vector3.UnitY * (pal.Height * NapDark));
            bodies.Add((boot, pal.Height));
        }
        var eye = mayorFeet + Vector3.UnitY * ((run.Mayor?.Height ?? Player.Height) * NapDark);
        var dist = WolfPack.FlatMetres(_player.Position, mayorFeet);
        // The camera sits behind the mayor at the player distance plus 2.4: 3 m apart gives 5.4.
        run.Shot = PeopleShot(eye, WrenScene.Flat(_player.Position - mayorFeet), dist + 2.4f, 0.35f, 50f, parties, bodies,
            "the question");
        run.TrackEye = null; run.StareAt = mayorFeet + Vector3.UnitY * V(1f);
        cut.Talk = MayorTalk(reported, Incident.QuestionLines(MayorName(reported)));
        cut.Subject = mayorFeet + Vector3.UnitY * V(1f);
    }

    private void TickTheQuestion(IncidentRun run, float dt)
    {
        var cut = _cutscene; var a = _journey?.Ambush; var reported = run.Reported;
        if (cut is null || cut.Name != "mayor" || _journey is null || a is null || reported is null) { AbandonTheIncident(run); return; }
        WalkTheParty(run, dt, 2.2f);
        var bram = BramAt(a);
        // OfType drops whichever guard slot is null, leaving zero, one or two guards.
        var flank = run.GuardA is not null || run.GuardB is not null ? new[] { run.GuardA, run.GuardB }.OfType<Mob>().ToList() : new List<Mob>();
        // During the first beat the guards face Bram. From beat 1 on they face the mayor.
        var mayorFeet = run.Beat >= 1 && run.Mayor != null ? run.Mayor.Feet : bram;
        foreach (var g in flank)
        {
            // Still walking to their marks: face the mayor once SETTLED.
            if (!run.Bound.TryGetValue(g, out var spot) || WolfPack.FlatMetres(g.Feet, spot) < 0.8f)
                g.TurnToward(mayorFeet, dt);
        }
        HoldTheCaptainsGaze(run);
        switch (run.Beat)
        {
            case 0:
                cut.Pose = run.Shot;
                // The mayor turns to the player only after 2.2 s.
                if (run.Mayor is { } hill && run.InBeat > 2.2f) hill.TurnToward(_player.Position, dt);
                if (cut.Talk is { } hail) Incident.MoveOnUnanswered(run, hail, dt);
                if (cut.Talk is not { Over: true }) break;
                cut.Talk = null;
                if (run.Mayor is { } himv)
                {
                    var bs = StandBeside(_player.Position, himv.Feet, 1.9f);
                    // The marks are reset so that only the mayor and the guards are steered from
                    // here on.
                    run.Bound.Clear(); run.Bound[himv] = bs;
                    // The guards stand behind the mayor, moved away from Bram when too close to him.
                    for (var i = 0; i < flank.Count; i++)
                    {
                        var at = Incident.BehindTheMayor(_player.Position, bs, i);
                        // A slot within 1.2 m of Bram is pushed by half the gap between this
                        // guard's slot and the other one (index 1 - i), away from that other slot.
                        if (WolfPack.FlatMetres(at, bram) < 1.2f) at += (Incident.BehindTheMayor(_player.Position, bs, i)
                            - Incident.BehindTheMayor(_player.Position, bs, 1 - i)) * 0.5f;
                        run.Bound[flank[i]] = at;
                    }
                    var mayorHead = himv.Feet + Vector3.UnitY * (himv.Height * NapDark);
                    var settleHead = SettleFeet(bs, himv.Kind) + Vector3.UnitY * (himv.Height * NapDark);
                    var approaching = WrenScene.Flat(_player.Position - bs);
                    // Frames both the head at his settled spot and his current head, so he stays
                    // in view while he walks.
                    run.Shot = PeopleShot(settleHead, approaching, 5.3f, GrabBegins, 54f,
                        [settleHead, mayorHead], BoundBodies(run), "the mayor walking over",
                        facing: approaching);
                    run.TrackEye = null;
                }
                run.NextBeat();
                break;

            case 1:
                cut.Pose = run.Shot;
                if (run.Mayor is { } himq && run.Bound.TryGetValue(himq, out var lifted)
                    && WolfPack.FlatMetres(himq.Feet, lifted) >= 0.6f && run.InBeat <= 5f) break; // still walking over
                // Removing his mark stops the party walker from moving him, and her gaze shifts to
                // his head.
                if (run.Mayor is { } himx) { himx.Halt(); run.Bound.Remove(himx); run.StareAt = himx.Feet + Vector3.UnitY * (himx.Height * NapDark); }
                // Setting ShotLine to -1 forces the next beat to build its shot on the first
                // frame.
                run.TrackEye = null; run.ShotLine = -1; cut.Talk = MayorTalk(reported, Incident.AskedAgainLines(MayorName(reported)));
                run.NextBeat();
                break;

            case 2:
                if (cut.Talk is not { } pose) break;
                Incident.MoveOnUnanswered(run, pose, dt);
                var laughs = pose.At == 3 && flank.Count > 0;
                if (run.Mayor is { } hisv)
                    hisv.TurnToward(laughs ? flank.Aggregate(Vector3.Zero, (sum, g) => sum + g.Feet) / flank.Count : _player.Position, dt, 16f);
                // ShotLine caches 3 or 0, so the shot is rebuilt only when the laugh starts or
                // stops.
                if (run.ShotLine != (laughs ? 3 : 0)) { run.ShotLine = laughs ? 3 : 0; run.Shot = AskedAgainShot(run, laughs, flank); }
                cut.Pose = run.Shot;
                if (!pose.Over) break;
                // The incident ends when the second ask is over.
                EndTheIncident(run, cut);
                break;
        }
    }

    /// <summary>The mayor's second ask: a held shot on his head, turned to the guards while they laugh.</summary>
    private CameraPose AskedAgainShot(IncidentRun run, bool laughing, List<Mob> guards)
    {
        // With no mayor, the current shot is kept.
        if (run.Mayor is not { } himq) return run.Shot;
        var head = himq.Feet + Vector3.UnitY * (himq.Height * NapDark);
        if (laughing)
        {
            // Aims at the average of the guards' marks, or their feet when they have no mark.
            // Callers pass laughing only with at least one guard, so Count is never zero here.
            var toward = WrenScene.Flat(guards.Aggregate(Vector3.Zero, (sum, g) => sum + (run.Bound.TryGetValue(g, out var w) ? w : g.Feet)) / guards.Count - himq.Feet);
            return PeopleShot(head, toward, 3.8f, 0.2f, 52f, [head],
                BoundBodies(run), "the mayor laughing with the guards", facing: toward,
                turns: Incident.LaughTurns);
        }
        var at = WrenScene.Flat(_player.Position - himq.Feet);
        // The camera sits behind the mayor at the player distance plus 1.7.
        return PeopleShot(head, at, WolfPack.FlatMetres(_player.Position, himq.Feet) + 1.7f,
            0.25f, 46f, [head], BoundBodies(run), "the mayor asking again",
            facing: at);
    }

    private List<(Vector3 At, float Height)> BoundBodies(IncidentRun run)
    {
        var list = new List<(Vector3, float)> { (_player.Position, Player.Height) };
        // Settled feet, otherwise a guard still walking to his mark moves a stationary shot.
        foreach (var g in run.Party) list.Add((run.Bound.TryGetValue(g, out var s) ? SettleFeet(s, g.Kind) : g.Feet, g.Height));
        return list;
    }

    /// <summary>
    /// Whether the player is at the report stage in a dialogue with someone who offers the incident.
    /// </summary>
    private bool MayorMenuOpen(IncidentRun run)
        => run.Stage == IncidentStage.Report && _screen == Screen.Dialogue
           && _dialogue.Speaking is { } spoken && IncidentOffer(spoken) is not null;

    /// <summary>
    /// Hushes the music for the incident or releases the score again.
    /// Acts only when the requested state differs from the current one.
    /// </summary>
    private void QuietTheMusic(IncidentRun run, bool quiet)
    {
        // A call that asks for the current state does nothing, so repeated calls never stop or
        // release the score twice.
        if (quiet == run.MusicQuiet) return;
        run.MusicQuiet = quiet;
        _music.Hushed = quiet;
        // Hushing stops the score only when one is playing. Un-hushing releases it.
        if (quiet) { if (_music.ScoreActive) _music.StopScore(IsleJumpSnap); }
        else _music.ReleaseScore();
    }

    /// <summary>
    /// Once the whole party is more than 45 m from the player, or the player has died, the party is dismissed.
    /// </summary>
    private void TickTheIncidentOver(IncidentRun run)
    {
        // An empty party means there is nothing to dismiss.
        if (!run.Party.Any()) return;
        if (run.Party.All(m => WolfPack.FlatMetres(m.Feet, _player.Position) > 45f) || !_player.IsAlive)
        { foreach (var m in run.Party.ToList()) _entities.Dismiss(m); run.Mayor = run.GuardA = run.GuardB = null; run.Bound.Clear(); }
    }

    /// <summary>
    /// The incident is dropped: a cutscene tied to it closes, the party is dismissed and the report is given.
    /// </summary>
    private void AbandonTheIncident(IncidentRun run)
    {
        // Closes only cutscenes named "bodies" or "mayor". Any other scene is left running.
        if (_cutscene is { Name: "bodies" or "mayor" } c) c.Close();
        QuietTheMusic(run, false);
        foreach (var m in run.Party.ToList()) _entities.Dismiss(m);
        run.Mayor = run.GuardA = run.GuardB = null;
        run.Bound.Clear(); _storyFacing = null;
        // The report is given only after the party and marks are cleared.
        GiveTheReport(run);
    }

    /// <summary>A sheet of smoke at the scene: three columns of puffs, for 30 s.</summary>
    private void RaiseTheSmoke(IncidentRun run)
    {
        // The smoke rises once, during the Bodies stage, and only when a smoke point is set.
        if (run.Stage != IncidentStage.Bodies || run.SceneSmokeAt is not { } smoke || run.SceneSmokeRisen) return;
        run.SceneSmokeRisen = true; Raise(smoke, run.SceneSmokeScale);

        void Raise(Vector3 middle, float scale)
        {
            // Steps of 0.182 s under 30 s give about 165 time offsets. With three columns, that is
            // about 495 puffs queued in one call.
            for (var time = 0f; time < 30f; time += 0.182f)
            {
                for (var column = 0; column < 3; column++) Puff(middle, time, column, scale);
            }
        }
    }
}
