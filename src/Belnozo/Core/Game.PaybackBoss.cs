using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The payback quest's boss fight. The gunslinger comes out of his hall and knocks
/// the guards out, then he is fought. Once he falls, the guards get up and head home.</summary>
public sealed partial class Game : IDisposable
{
    private void OnPaybackBossFelled(PoiFeature feature, PoiBoss card, Mob boss)
    {
        // Only the boss of the current run counts; a felled mob that is not that same instance, or
        // any fall with no run going, is ignored.
        if (_payback is not { } run || run.Boss is not { } b || !ReferenceEquals(b, boss))
            return;
        run.GunslingerFallen = true;
        run.CampQuiet = true;
        run.Enter(PaybackStage.Aftermath);
        PayThePaybackReward(run);
    }

    private void PayThePaybackReward(PaybackRun run)
    {
        // The reward is paid at most once: the run flag guards a repeat within this run, and the
        // saved quest step guards a repeat after a reload. It is never paid while online.
        if (Online || run.RewardPaid || _quests.StepPaid("payback", "defeat_the_gunslinger"))
            return;
        // Both marks are set before any goods are handed out, so a second fall reported during the
        // loop cannot pay again.
        run.RewardPaid = true;
        _quests.MarkStepPaid("payback", "defeat_the_gunslinger");
        // The tier is read from the player's block column, truncated toward zero, so a player at X
        // = -0.5 reads column 0.
        int tier = _entities.TierFor((int)_player.Position.X, (int)_player.Position.Z);
        foreach (var goods in StoryGoods.SceneLoot(StoryKind.Step, "defeat_the_gunslinger",
                     PoiPlacementSource.Pois,
                     _mobDatabase, _items, tier, _paybackRandom))
        {
            _player.GiveOrDrop(goods);
            // A stack of one is shown by name alone; a stack of three arrows would read "+ 3
            // ARROWS".
            Told(goods.Count > 1
                ? $"+ {goods.Count} {goods.Name.ToUpperInvariant()}"
                : $"+ {goods.Name.ToUpperInvariant()}");
        }
    }

    // --- BEAT 0: the gunslinger comes out of his hall ------------------------

    /// <summary>He steps out of his hall. The guards are stood on the yard ahead of him and the
    /// player beyond them. The cut then opens on him, with his song and his name.</summary>
    private void BeginTheEntrance(PaybackRun run)
    {
        if (run.Boss is not { } boss || run.BossCard is not { } card)
            return;
        LetTheBanditsGo(run);
        run.Kit = CaptainsKit.Take(_player);
        // Without a camp site or a door for this card, he starts where he stands and walks out
        // along his own facing.
        var (stood, outward) = CampSite(run)?.BossDoor(card)
            ?? (boss.Feet, new Vector3(MathF.Cos(boss.Facing), 0f, MathF.Sin(boss.Facing)));
        // The door spot's height is replaced by his feet's, so only its horizontal place is kept.
        stood.Y = boss.Feet.Y;
        // The yard's sideways axis is the outward direction turned a quarter turn in the flat
        // plane.
        var aside = new Vector3(-outward.Z, 0f, outward.X);
        var hall = boss.Feet;
        run.WalkOutTo = hall + outward * V(RunnersLead);

        // The guards muster on the yard past the spot where he stops.
        var knoll = run.WalkOutTo.Value + outward * V(HowlSpinRate);
        knoll.Y = SurfaceTopAt(knoll.X, knoll.Z, hall.Y + 2f);
        run.Muster = knoll;
        for (int i = 0; i < run.Guards.Count; i++)
        {
            // The guards stand in a row 2.1 m apart, offsets -2.1, 0 and +2.1 for guards 0 to 2,
            // with the middle one 0.6 m back toward him. The row assumes three guards; any more
            // are spread further out.
            var spot = knoll + aside * V((i - 1) * 2.1f) - outward * V(i == 1 ? 0.6f : 0f);
            spot.Y = SurfaceTopAt(spot.X, spot.Z, knoll.Y + 2f);
            run.Guards[i].Animation.Stop();
            run.Guards[i].StandDown();
            // Each guard faces back toward the hall, against the outward direction.
            PlaceStoryPerson(run.Guards[i], spot, -outward);
            run.Guards[i].Defends = false;
            run.Guards[i].Spared = true;
        }

        // The player stands one more HowlSpinRate step beyond the guards, so the order outward
        // from the hall is boss, guards, player.
        var cameraFrom = knoll + outward * V(HowlSpinRate);
        _player.TeleportTo(CaptainGround(cameraFrom));
        // The player faces back toward the hall; the story facing is held until the chief is let
        // loose.
        _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(-outward.Z, -outward.X);
        // He is scripted so his own AI does not move him while the cutscene walks him out.
        boss.Scripted = true;
        boss.Halt();
        boss.Facing = MathF.Atan2(outward.Z, outward.X);
        var cutscene = OpenCutscene("gunslinger");
        var party = run.Guards.Select(g => (g.Feet, g.Height)).Append((_player.Position, Player.Height)).ToList();
        var eye = EntranceEye(run.WalkOutTo.Value, outward, boss, party);
        cutscene.Pose = CameraPose.Looking(eye, EyeOf(boss), 56f);
        // His eye, so the doll turns to watch it.
        cutscene.Subject = EyeOf(boss);
        StartTheBossSong(boss, card);
        _titleCard.Show(_pois.BossName(card).ToUpperInvariant());
        run.Unanswered = 0f;
        run.Enter(PaybackStage.Entrance);
        Console.WriteLine($"Quest: {_pois.BossName(card)} comes out of his hall - " +
                          $"stood {WolfPack.FlatMetres(hall, stood):F1} m off its door, " +
                          $"the guards {WolfPack.FlatMetres(knoll, hall):F1} m off him.");
    }

    /// <summary>The place the gunslinger's entrance is filmed from. It is the first of the asked
    /// places that has room for a camera, is not right on top of anyone and sees all of
    /// him past the party. Failing that, it is the first place asked.</summary>
    private Vector3 EntranceEye(Vector3 stop, Vector3 outward, Mob boss, IReadOnlyList<(Vector3 Feet, float Height)> party)
    {
        var aside = new Vector3(-outward.Z, 0f, outward.X);
        // Four marks on him must all be seen: near the head, mid-body, and mid-body at each
        // shoulder, half his width to each side.
        var mark = new[] { stop + Vector3.UnitY * (boss.Height * .86f), stop + Vector3.UnitY * (boss.Height * .6f),
                           stop + Vector3.UnitY * (boss.Height * .6f) + aside * (boss.Kind.Width * .5f),
                           stop + Vector3.UnitY * (boss.Height * .6f) - aside * (boss.Kind.Width * .5f) };
        Vector3? first = null;
        var direction = MathF.Atan2(outward.Z, outward.X);
        // The search runs reach first, then turn, then lift, so a nearer reach is always preferred
        // over any turn or lift at a further one.
        foreach (float reach in Payback.EntranceCameraReaches)
            foreach (float turn in Payback.EntranceCameraTurns)
                foreach (float lift in Payback.EntranceCameraLifts)
                {
                    var eye = stop + new Vector3(MathF.Cos(direction + turn), 0f, MathF.Sin(direction + turn)) * V(reach);
                    // The eye is never below the spot where he stops, even over a drop.
                    eye.Y = MathF.Max(stop.Y, SurfaceTopAt(eye.X, eye.Z, stop.Y + 2f)) + V(lift);
                    // The first place asked is kept as the fallback even if it is walled in.
                    first ??= eye;
                    // A place within 2.2 m of any party member is passed over, even if it sees
                    // him.
                    if (RoomForTheLens(eye) && !party.Any(b => WolfPack.FlatMetres(b.Feet, eye) < 2.2f)
                        && mark.All(m => NothingBetween(eye, m) && Sees(eye, m, party)))
                    {
                        Console.WriteLine($"Quest: the gunslinger's line filmed from {reach:F1} m out, {turn:F2} rad aside, {lift:F1} m up.");
                        return eye;
                    }
                }
        Console.WriteLine("Quest: no clear place for the gunslinger's line - filmed from the first asked.");
        // With no camera places asked at all, the eye falls back to 7.5 units out along his path.
        return first ?? stop + outward * V(7.5f);
    }

    /// <summary>Whether there is room for a camera there. The eye itself, and a step out from it
    /// in each of eight directions, must all be air.</summary>
    private bool RoomForTheLens(Vector3 eye)
    {
        if (BlockAt(eye) != Belnozo.World.BlockType.Air)
            return false;
        foreach (var d in LensRoom)
            if (BlockAt(eye + d * V(1f)) != Belnozo.World.BlockType.Air)
                return false;
        return true;
    }

    // --- BEAT 1: the greeting ------------------------------------------------

    private void TickPaybackEntrance(PaybackRun run, float dt)
    {
        // If he died or is gone, the cutscene is shut and the fight stage is entered straight
        // away.
        if (run.Boss is not { } boss || !boss.IsAlive)
        {
            if (_cutscene is { Name: "gunslinger" } opened)
                opened.Close();
            run.Enter(PaybackStage.Boss);
            return;
        }
        // Closing the cutscene early skips the rest of the entrance and starts the fight at once.
        if (_cutscene is not { Name: "gunslinger" } cutscene)
        {
            // The cutscene was closed early.
            LetTheChiefLoose(run, boss);
            return;
        }
        var toCamp = new Vector3(MathF.Cos(boss.Facing), 0f, MathF.Sin(boss.Facing));
        // The muster point is the guards' mean foot position; the Max keeps it from dividing by
        // zero with no guards.
        var muster = run.Guards.Aggregate(Vector3.Zero, (a, g) => a + g.Feet) / Math.Max(1, run.Guards.Count);
        foreach (var g in run.Guards)
            g.TurnToward(boss.Position, dt, 6f);

        switch (run.Beat)
        {
            case 0:
                // He walks out to the spot, for a limited time at most.
                var spot = run.WalkOutTo ?? boss.Feet;
                // The walk is cut off after 2.2 s even if he has not reached the spot.
                if (WolfPack.FlatMetres(boss.Feet, spot) > HowlNoseUp && run.InBeat < 2.2f)
                {
                    boss.SprintBlend = 0f;
                    boss.Stalk(_world!, spot, V(RunnersLead / 2.2f), dt);
                }
                else
                    boss.Halt();
                cutscene.Subject = EyeOf(boss);
                // Nothing is said until he has had a moment in frame.
                if (run.InBeat < 1.32f)
                    break;
                if (cutscene.Talk == null)
                    cutscene.Talk = new StoryTalk([Payback.ChiefLine(_pois.BossName(run.BossCard))],
                        boss.Kind.Gender, .82f, DialogueScreen.PersonOf(
                            "THE GUNSLINGER", run.Town?.Name ?? ""));
                if (cutscene.Talk is { } lines)
                {
                    // Answered or not, the line moves on after a while.
                    float unanswered = run.Unanswered;
                    // The unanswered timer is copied out and back because it is passed by ref
                    // while it lives on the run.
                    Incident.MoveOnUnanswered(ref unanswered, lines, dt);
                    run.Unanswered = unanswered;
                    if (!lines.Over)
                        break;
                }
                cutscene.Talk = null;
                boss.Scripted = false;
                boss.LeapTo = muster;
                // If the leap special cannot start, the leap target is cleared and he is moved
                // scripted toward the muster instead, so the beat never stalls.
                if (!SpecialMoves.TryStart(boss, MobSpecialAttack.Leap, _player))
                {
                    boss.LeapTo = null;
                    boss.Scripted = true;
                    boss.LeapToward(muster, HowlSpinSeconds);
                }
                Sfx.PlayVariedAt(boss.Kind.Voice, boss.Position);
                var upperLeft = _player.Position + toCamp * V(2.5f) + new Vector3(-toCamp.Z, 0f, toCamp.X) * V(2.2f) + Vector3.UnitY * V(2.4f);
                var upperBetween = Vector3.Lerp(muster, boss.Feet, 0.5f) + Vector3.UnitY * V(1.4f);
                cutscene.Pose = CameraPose.Looking(upperLeft, upperBetween, 60f);
                run.NextBeat();
                break;

            case 1:
                // The guards go down the moment his leap slams.
                cutscene.Subject = EyeOf(boss);
                var clip = SpecialMoves.CreatureClipFor(MobSpecialAttack.Leap, false);
                // The guards fall at the clip's "slam" moment as a share of its length; with no
                // clip or no such moment, they fall after HowlSpinSeconds.
                var appliedAfter = clip?.Moment("slam") is { } moment
                    ? moment * clip.Duration
                    : HowlSpinSeconds;
                // The 2.5 s cap makes the guards go down even if the slam moment comes later.
                if (run.InBeat < appliedAfter && run.InBeat < 2.5f)
                    break;
                boss.Scripted = true;
                boss.Halt();
                foreach (var g in run.Guards)
                    KnockTheGuardOut(run, g, boss.Feet);
                Sfx.PlayAt("slam_boom", boss.Position);
                _recoilKick += 0.8f;
                run.NextBeat();
                Console.WriteLine($"Quest: the gunslinger lands among the guards - all three knocked out.");
                break;

            case 2:
                boss.Halt();
                boss.TurnToward(_player.Position, dt, 5f);
                if (run.InBeat < 1.6f)
                    break;
                cutscene.Close();
                LetTheChiefLoose(run, boss);
                break;
        }
    }

    /// <summary>A guard is knocked down and falls away from the blow. He stays down as a
    /// collapsed, spared bystander until he is got up again.</summary>
    private void KnockTheGuardOut(PaybackRun run, Mob guard, Vector3 from)
    {
        // The Down set makes this idempotent: a guard already down, or a dead one, is left alone.
        if (!guard.IsAlive || !run.Down.Add(guard))
            return;
        guard.StandDown();
        guard.Halt();
        guard.Defends = false;
        guard.Spared = true;
        guard.SprintBlend = 0f;
        var away = WrenScene.Flat(guard.Feet - from);
        // A guard standing right on the blow falls along X rather than taking a zero direction.
        if (away.LengthSquared() < .0001f)
            away = Vector3.UnitX;
        // He faces the blow, so he falls backward away from it.
        guard.Facing = MathF.Atan2(-away.Z, -away.X);
        var collapse = AnimationLibrary.TryGet("collapse");
        if (collapse != null)
            guard.Animation.Start(collapse);
        _entities.AddText(guard.Position + Vector3.UnitY * V(.6f), "KNOCKED OUT",
            new(.8f, .8f, DazeMuffleShare, 1f));
    }

    /// <summary>The chief is let loose on the player and the fight begins.</summary>
    private void LetTheChiefLoose(PaybackRun run, Mob boss)
    {
        boss.Scripted = false;
        boss.LeapTo = null;
        boss.Alert();
        run.BossShown = true;
        _storyFacing = null;
        // The fight step is given only if it is the next one due, so this is safe on a second
        // call.
        if (_quests.Next?.Id == "defeat_the_gunslinger")
            _quests.Give();
        run.Enter(PaybackStage.Boss);
        Console.WriteLine("Quest: DEFEAT THE GUNSLINGER.");
    }

    /// <summary>Skips his entrance. The bandit camp step is closed, and he is let loose with
    /// his song.</summary>
    private void BringTheChiefIn(PaybackRun run)
    {
        if (run.Boss is not { } boss)
            return;
        if (_quests.Objective?.Id == "clear_the_bandit_camp")
            _quests.Complete("clear_the_bandit_camp", holdNext: true);
        if (run.BossCard is { } card)
            StartTheBossSong(boss, card);
        LetTheChiefLoose(run, boss);
    }

    // --- the fight -----------------------------------------------------------

    /// <summary>Called every tick of the fight. It keeps all three guards down and still, and
    /// it lets loose a chief who is still scripted.</summary>
    private void TickPaybackBoss(PaybackRun run, float dt)
    {
        // Any guard who is missing, short of three, or no longer in the world makes all three be
        // laid down again.
        if (run.Guards.Count < 3 || run.Guards.Any(g => !_entities.Mobs.Contains(g)))
            LayTheGuardsDown(run);
        foreach (var g in run.Guards)
            g.Halt();
        // A live chief who has left the world is dropped from the run instead of being let loose.
        if (run.Boss is { } chief && !_entities.Mobs.Contains(chief) && chief.IsAlive)
            run.Boss = null;
        // A scripted chief during the fight would stand idle, so he is let loose again.
        if (run.Boss is { IsAlive: true } bishop && bishop.Scripted)
            LetTheChiefLoose(run, bishop);
    }

    private void LayTheGuardsDown(PaybackRun run)
    {
        // Wherever they mustered, or where they hid, or else by the player.
        var at = run.Muster ?? run.Hide ?? _player.Position;
        var aside = new Vector3(-run.ToCamp.Z, 0f, run.ToCamp.X);

        // A guard who is missing or dead is spawned again in his place, already down.
        for (int i = 0; i < 3; i++)
        {
            var mate = i < run.Guards.Count ? run.Guards[i] : null;
            if (mate != null && mate.IsAlive && _entities.Mobs.Contains(mate))
                continue;
            // Replacements take the same 2.1 m row as the muster, without the middle guard's step
            // back.
            var spot = at + aside * V((i - 1) * 2.1f);
            spot.Y = SurfaceTopAt(spot.X, spot.Z, at.Y + 2f);
            var replacement = SpawnStoryPerson(Payback.Designs[i], spot, run.ToCamp, 6f);
            if (replacement == null)
                continue;
            if (mate != null)
                run.Down.Remove(mate);
            if (i < run.Guards.Count)
                run.Guards[i] = replacement;
            else
                run.Guards.Add(replacement);
            // Clearing Down first lets the knock-out go through for a replacement.
            run.Down.Remove(replacement);
            // The blow comes from one step toward the camp, so he falls away from it.
            KnockTheGuardOut(run, replacement, spot - run.ToCamp);
        }
    }

    // --- Aftermath: the guards get up ----------------------------------------

    private void TickPaybackAftermath(PaybackRun run, float dt)
    {
        switch (run.Beat)
        {
            case 0:
                if (run.InBeat < 2.2f)
                    break;
                if (run.Guards.Count < 3 || run.Guards.Any(g => !_entities.Mobs.Contains(g)))
                    LayTheGuardsDown(run);
                // Down to black.
                OpenCutscene("payback_end").Black = 1f;
                run.NextBeat();
                break;

            case 1:
                if (_cutscene is not { Name: "payback_end" } ending)
                {
                    FinishPayback(run);
                    break;
                }
                if (run.InBeat < 0.05f)
                    break;
                // The scene is set once, only on the first fully black tick, since Rising is
                // filled here and stays filled.
                if (ending.Black >= 1f && run.Rising.Count == 0)
                {
                    // The player is put in front of the first guard, facing him.
                    var chief = run.Guards[0];
                    var chiefToward = new Vector3(MathF.Cos(chief.Facing), 0f, MathF.Sin(chief.Facing));
                    var spot = chief.Feet + chiefToward * V(4.2f) + new Vector3(-chiefToward.Z, 0f, chiefToward.X) * V(1.2f);
                    _player.TeleportTo(CaptainGround(spot));
                    var face = WrenScene.Flat(chief.Feet - _player.Position);
                    _storyFacing = _facingYaw = _player.Facing = MathF.Atan2(face.Z, face.X);
                    for (int i = 0; i < run.Guards.Count; i++)
                        run.Rising[run.Guards[i]] = i * GrabBegins;

                    // The shot is built while the screen is still black.
                    var street = run.Guards.Select(g => g.Feet + Vector3.UnitY * V(0.5f)).ToList();
                    var middle = street.Aggregate(Vector3.Zero, (a, b) => a + b) / street.Count;
                    var party = run.Guards.Select(g => (g.Feet, g.Height)).ToList();
                    ending.Pose = PeopleShot(middle + Vector3.UnitY * V(0.6f),
                        WrenScene.Flat(_player.Position - middle) is var tt && tt.LengthSquared() > .0001f ? Vector3.Normalize(tt) : Vector3.UnitX,
                        HowlSpinRate, 0.6f, 55f, street, party, "the guards getting up");
                    ending.Subject = middle;
                }
                // The black fades out over 0.6 s.
                ending.Black = MathF.Max(0f, ending.Black - dt / 0.6f);

                // Each guard gets up at his own moment.
                float t = run.InBeat;
                foreach (var (guard, begins) in run.Rising.ToList())
                    if (t >= begins && run.Down.Contains(guard))
                    {
                        run.Down.Remove(guard);
                        guard.Animation.Stop();
                        if (AnimationLibrary.TryGet(GetUpClip) is { } up)
                            guard.Animation.Start(up);
                        Sfx.PlayAt("npc_herm", guard.Position, 0.7f);
                    }

                // Only when they are all up is the first one spoken to.
                float rising = AnimationLibrary.TryGet(GetUpClip)?.Duration
                    ?? WorldBossRideBoom;
                // Talk waits until the get-up clip, plus two pauses, has run from the beat's start
                // and no guard is still down. Later guards who start at i × GrabBegins are covered
                // only by the Down check.
                if (t < rising + GravesLookAside + WorldBossNameUnder
                    || run.Down.Count > 0)
                    break;
                foreach (var g in run.Guards)
                {
                    g.Animation.Stop();
                    // Guards are healed to full when they stand, undoing any hurt taken while they
                    // were down.
                    g.Heal(g.MaxHealth);
                }
                var lines = run.Guards[0];
                var goSide = run.Guards.Skip(1)
                    .Select(g => (g.Feet, g.Height)).ToList();
                var overLeft = TalkShotOn(lines.Feet, EyeOf(lines), lines.Facing, lines.Height, goSide);
                ending.Pose = overLeft;
                ending.Subject = EyeOf(lines);
                ending.Talk = GuardsTalk(run, Payback.AfterLines);
                run.Unanswered = 0f;
                run.NextBeat();
                break;

            default:
                if (_cutscene is not { Name: "payback_end" } closing)
                {
                    FinishPayback(run);
                    break;
                }
                // Toward the player while they talk.
                foreach (var gg in run.Guards)
                    gg.TurnToward(_player.Position, dt, 4f);
                if (closing.Talk is not { } at)
                    break;
                float unanswered = run.Unanswered;
                Incident.MoveOnUnanswered(ref unanswered, at, dt);
                run.Unanswered = unanswered;
                if (!at.Over)
                    break;
                closing.Talk = null;
                run.Enter(PaybackStage.Leaving);
                break;
        }
    }

    /// <summary>
    /// This runs when the ending cutscene is gone, whether the talk finished or the cutscene was
    /// closed early.
    /// </summary>
    private void FinishPayback(PaybackRun run)
    {
        _storyFacing = null;
        if (_quests.Objective?.Id == "defeat_the_gunslinger")
            _quests.Complete("defeat_the_gunslinger", holdNext: false);
        if (_quests.IsOn("payback"))
            _quests.Finish();
        _campFired = false;
        foreach (var g in run.Guards)
        {
            g.Animation.Stop();
            g.Defends = false;
            g.Spared = true;
            // A health floor of zero lets the guards be hurt like anyone else from here on.
            g.HealthFloor = 0f;
        }
        run.Boss = null;
        // With no town, there is no home to walk to.
        run.Home = run.Town is { } t ? TownMiddle(t) : null;
        run.Walked = 0f;
        run.Enter(PaybackStage.Homeward);
        Console.WriteLine("Quest: PAYBACK complete - the guards head home, talking all the way.");
    }
}
