using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The vigil at the wagon after IT WAS AN AMBUSH!: the party talks among themselves, the
/// guards fight off what comes, and the party walks home to town.</summary>
public sealed partial class Game
{
  void BeginTheVigil(IncidentRun run)
  {
    // Only living party members take posts. With none, no vigil starts and the incident is left as
    // it is.
    var party = run.Party.Where(m => m.IsAlive).ToList();
    if (party.Count == 0) return;
    var vigil = new VigilRun { Stage = VigilStage.Waiting, Quiet = 2.5f, Home = TownMiddle(run.Town) };
    foreach (var m in party)
    {
      vigil.Posts[m] = m.Feet;
      m.Halt();
      m.SprintBlend = 0f;
    }
    vigil.Middle = MiddleOf(party);
    foreach (var g in GuardsOf(run))
    {
      g.Defends = true;
      // HealthFloor is a fraction of MaxHealth given by HowlNoseUp.
      g.HealthFloor = g.MaxHealth * HowlNoseUp;
      // A guard's blow is 3 times the foe design's DamagePoints, at least 1. DamagePoints 4 gives
      // 12; a guard with no design gives 3 × 6 = 18.
      vigil.Blow[g] = 3f * (g.Kind.DesignId is { Length: > 0 } design && _mobDatabase.Find(design) is { } foe
        ? MathF.Max(1f, foe.DamagePoints) : 6f);
    }
    // Bound is cleared as the vigil takes over from the incident.
    run.Bound.Clear();
    run.Vigil = vigil;
    Console.WriteLine($"Quest: the party keeps a vigil at the wagon - home to {run.Town?.Item3 ?? "town"} in 300 s.");
  }

  /// <summary>The wagon's two guards - those still alive.</summary>
  static IEnumerable<Mob> GuardsOf(IncidentRun run) =>
    new[] { run.GuardA, run.GuardB }.OfType<Mob>().Where(g => g.IsAlive);

  /// <summary>Where the vigil stands: among the folk, not on the player.</summary>
  static Vector3 MiddleOf(List<Mob> party) =>
    party.Aggregate(Vector3.Zero, (sum, m) => sum + m.Feet) / party.Count;

  /// <summary>The vigil's frame - or the incident's close when there is no vigil.</summary>
  void TickTheVigil(IncidentRun run, float dt)
  {
    if (run.Vigil is not { } vigil) { TickTheIncidentOver(run); return; }
    var party = run.Party.Where(m => m.IsAlive).ToList();
    if (party.Count == 0) { EndTheVigil(run, "the party gone"); return; }
    vigil.Clock += dt;
    // On the walk home the middle follows the party. Otherwise it stays where the vigil was set.
    var near = Vigil.OnTheWalk(vigil) ? MiddleOf(party) : vigil.Middle;
    // Out of loaded ground the vigil waits where it stands.
    if (!_world.IsLoaded((int)MathF.Floor(near.X), (int)MathF.Floor(near.Y), (int)MathF.Floor(near.Z)))
    {
      // Unloaded ground skips fights and talk, but the 300 s limit still ends the vigil.
      if (vigil.Clock >= 300f) EndTheVigil(run, "gone home out of sight");
      return;
    }
    var foes = FoesOf(vigil, party, near);
    // ToArms runs only on entering a fight, so Fights counts fights, not frames.
    if (foes.Count > 0 && vigil.Stage != VigilStage.Fighting) ToArms(run, vigil, foes);
    switch (vigil.Stage)
    {
      case VigilStage.Fighting:
        FightThemOff(run, vigil, foes, dt);
        // Stand down only when no foes remain and no guard is mid scripted swing.
        if (foes.Count == 0 && !GuardsOf(run).Any(g => g.SwingingScripted)) StandDown(run, vigil);
        break;
      case VigilStage.Waiting:
        if (vigil.Clock >= 300f) { SetOffHome(run, vigil, party); break; }
        StandAndTalk(run, vigil, party, dt);
        break;
      case VigilStage.Leaving:
        WalkHome(run, vigil, party, dt);
        break;
    }
  }

  /// <summary>What is owed to the folk right now: whatever is hostile and near the vigil or the party.</summary>
  List<Mob> FoesOf(VigilRun vigil, List<Mob> party, Vector3 near) =>
    _entities.Mobs.Where(m => Vigil.IsFoe(
      m, party, near, vigil.Stage == VigilStage.Fighting ? 26f : 16f)).ToList();

  /// <summary>A foe comes to the vigil: talking stops, and the guards spare no one.</summary>
  void ToArms(IncidentRun run, VigilRun vigil, List<Mob> foes)
  {
    // The stage before the fight is kept so StandDown can return to waiting or walking.
    vigil.AfterTheFight = vigil.Stage;
    vigil.Stage = VigilStage.Fighting;
    vigil.Fights++;
    StopTheTalk(vigil, 2.5f);
    foreach (var g in GuardsOf(run)) g.Spared = false;
    Console.WriteLine($"Quest: the guards take on {string.Join(", ", foes.Select(f => f.Kind.Name))} at the wagon.");
  }

// ----- the vigil: the guards' half of the fight -----
//
// Each guard takes on the nearest foe close to his post, runs to it, and swings on his own
// beat. With nothing left to fight he walks back to his post. The mayor stands his ground.
private void FightThemOff(IncidentRun run, VigilRun vigil, List<Mob> foes, float dt) {
    // Guards are taken one by one and each finds his own target, so two guards may chase the same
    // foe.
    foreach (Mob guard in GuardsOf(run)) {
        // Rest counts down every tick, even mid-swing or while walking, so a guard who reaches his
        // foe after his interval has run out swings at once.
        float rest = vigil.Rest.GetValueOrDefault(guard) - dt;
        vigil.Rest[guard] = rest;
        // On the walk home there is no post to hold, so the guard's own feet stand in for it and
        // only foes within 26 m of where he now is count.
        Vector3 post = vigil.AfterTheFight != VigilStage.Leaving
            && vigil.Posts.TryGetValue(guard, out Vector3 stood) ? stood : guard.Feet;
        // The 26 m leash is measured from the post but the choice is by the guard's own distance,
        // so he never runs off after a foe that strays far from his spot.
        Mob? target = foes.Where(f => WolfPack.FlatMetres(f.Feet, post) <= 26f)
            .MinBy(f => Vector3.DistanceSquared(f.Feet, guard.Feet));
        float reach = Vigil.ReachMetres(guard.Kind);
        if (guard.SwingingScripted) {
            // the swing in progress: the blow lands if the foe is still near enough
            guard.Halt();
            if (target != null) {
                guard.TurnToward(target.Position, dt, 10f);
            }
            // The blow only lands when the swing reports it is done and the foe is still within
            // 1.4 times the reach, so a foe that has stepped back in the meantime takes no damage.
            if (guard.SwingScripted(dt) && target != null
                && WolfPack.FlatMetres(guard.Feet, target.Feet) <= reach * 1.4f) {
                // Rest is set only when a blow lands, so a swing that misses leaves the guard free
                // to swing again at once.
                vigil.Rest[guard] = guard.Kind.AttackInterval;
                GuardStrikes(vigil, guard, target);
            }
        } else if (target == null) {
            // nothing left to fight - back to his spot at a walk
            guard.SprintBlend = 0;
            // A 0.6 m slack stops the guard from shuffling back and forth around his exact spot.
            if (WolfPack.FlatMetres(guard.Feet, post) > 0.6f) {
                guard.Stalk(_world, post, V(3.2f), dt);
            } else {
                guard.Halt();
            }
        } else if (WolfPack.FlatMetres(guard.Feet, target.Feet) > reach) {
            guard.SprintBlend = 1;
            guard.Stalk(_world, target.Feet, V(3.2f), dt);
        } else {
            guard.SprintBlend = 0;
            guard.Halt();
            guard.TurnToward(target.Position, dt, 10f);
            if (rest <= 0f) {
                guard.BeginScriptedSwing();
            }
        }
    }
    // The mayor stands his ground and faces the nearest foe
    Mob? mayor = run.Mayor;
    // A dead or absent mayor is left out and the guards fight on without him.
    if (mayor != null && mayor.IsAlive) {
        mayor.Halt();
        mayor.SprintBlend = 0;
        Mob? nearest = foes.MinBy(f => Vector3.DistanceSquared(f.Feet, mayor.Feet));
        if (nearest != null) {
            mayor.TurnToward(nearest.Position, dt, 6f);
        }
    }
}

/// <summary>A guard's scripted blow: his own set blow (6 unless set otherwise), a push away
/// from him, and the damage dealt shown as a floating number.</summary>
private void GuardStrikes(VigilRun vigil, Mob guard, Mob foe) {
    float before = foe.Health;
    foe.ApplyDamage(vigil.Blow.GetValueOrDefault(guard, 6f), WrenScene.Flat(foe.Feet - guard.Feet) * V(3f),
        guard);
    // The number shown is the health actually lost, which may be less than the blow if the foe had
    // less health left, so a blow that deals under half a point shows nothing.
    float dealt = before - foe.Health;
    if (dealt > 0.5f) {
        _entities.AddText(foe.Position, $"-{dealt:F0}",
            new Vector4(1f, 0.45f, 0.4f, 1f));
    }
    Sfx.PlayAt("hit_flesh", foe.Position, 0.9f, 1f);
    // Blows counts only landed hits, and it is reported when the fight ends.
    vigil.Blows++;
}

/// <summary>The fight is over: the guards stand down, are healed in full and spared, and
/// the vigil goes back to the stage it was in before the fight.</summary>
private void StandDown(IncidentRun run, VigilRun vigil) {
    foreach (Mob guard in GuardsOf(run)) {
        guard.StandDown();
        // Healing in full and marking the guard spared means each fight starts him fresh.
        guard.Heal(guard.MaxHealth);
        guard.Spared = true;
        guard.SprintBlend = 0;
    }
    // The vigil goes back to the stage it was in before the fight, so a fight on the walk home
    // carries on with the walk.
    vigil.Stage = vigil.AfterTheFight;
    vigil.Quiet = 2.5f; // a pause before the first line is spoken again
    Console.WriteLine(
        $"Quest: the fight at the wagon is over ({vigil.Blows} blows so far) - back to "
        + (vigil.Stage == VigilStage.Leaving ? "the walk home" : "their posts") + ".");
}

/// <summary>
/// The vigil: each member of the party walks to his own post and, once there, faces whoever
/// is speaking (or the listener, or the middle of the group). The talk only runs once
/// everyone has settled on his spot.
/// </summary>
private void StandAndTalk(IncidentRun run, VigilRun vigil, List<Mob> party, float dt) {
    bool allSettled = true;
    foreach (Mob mob in party) {
        // A member with no post of his own counts his own feet as his spot, so he is settled at
        // once.
        Vector3 spot = vigil.Posts.GetValueOrDefault(mob, mob.Feet);
        if (WolfPack.FlatMetres(mob.Feet, spot) > 0.6f) {
            allSettled = false;
            mob.SprintBlend = 0;
            mob.Stalk(_world, spot, V(1.5f), dt);
        } else {
            mob.Halt();
            // The listener is faced only when no one else is speaking, and the middle only when
            // neither applies to this mob, so the speaker himself turns to his listener.
            Vector3 faceAt = vigil.Speaker is { } s && !ReferenceEquals(s, mob)
                ? s.Position
                : vigil.Listener is { } l && !ReferenceEquals(l, mob) ? l.Position : vigil.Middle;
            mob.TurnToward(faceAt, dt, 4f);
        }
    }
    if (!allSettled) {
        // people still walking to their own spot - not talking yet
        StopTheTalk(vigil, 2.5f);
        return;
    }
    TalkOn(run, vigil, party, dt);
}

/// <summary>
/// The quiet spell and the line it leads to, once the party has settled on its spots.
/// </summary>
private void TalkOn(IncidentRun run, VigilRun vigil, List<Mob> party, float dt) {
    Mob? speaker = vigil.Speaker;
    // A new line is chosen when no one is speaking, or the speaker died or has left the party.
    if (speaker == null || !speaker.IsAlive || !party.Contains(speaker)) {
        vigil.Quiet -= dt;
        if (vigil.Quiet > 0f) {
            return;
        }
        // the last speaker does not speak twice in a row while anyone else is there to
        // speak
        List<Mob> pick = party.Where(m => !ReferenceEquals(m, vigil.LastSpeaker))
            .ToList();
        // With only the last speaker left standing, he is allowed to speak again so that the talk
        // never stalls.
        if (pick.Count == 0) {
            pick = party; // one guard left standing - it is all down to him
        }
        speaker = pick[_vigilRandom.Next(pick.Count)];
        List<Mob> hearers = party.Where(m => !ReferenceEquals(m, speaker)).ToList();
        // Whoever spoke last becomes the listener, so the talk goes back and forth like an
        // exchange, and a speaker alone has no listener.
        vigil.Listener = vigil.LastSpeaker != null && hearers.Contains(vigil.LastSpeaker)
            ? vigil.LastSpeaker : hearers.Count > 0 ? hearers[_vigilRandom.Next(hearers.Count)] : null;
        int line = Vigil.NextLine(_vigilRandom, vigil.LastLine);
        (float pitch, uint seed) = VigilVoice(run, speaker);
        vigil.LastLine = line;
        vigil.Speaker = speaker;
        vigil.Voice = pitch;
        vigil.Notes = Babble.Tune([Vigil.Chatter[line]], seed);
        vigil.NoteAt = 0;
        vigil.LineClock = 0f;
        // A line lasts 42 characters a second, so a line of 84 characters takes 2 s.
        vigil.LineSeconds = Vigil.Chatter[line].Length / 42f;
        vigil.Lines++;
    }
    vigil.LineClock += dt;
    // The line is still clocked and its notes used up while the player is far away, so coming near
    // partway through a line hears only what is left of it.
    bool voicesOn = WolfPack.FlatMetres(vigil.Middle, _player.Position) <= ScourMetres;
    // Each of the line's notes sounds at its own time from the speaker's mouth, in his
    // voice, and is only heard while the player is near the group.
    Vector3 vigilMouth = speaker.Feet
        + Vector3.UnitY * (speaker.Height * DazeMuffleShare);
    Gender vigilGender = speaker.Kind.Gender;
    // Note times are in the same 42-per-second units as the line's length, so a note at 21 sounds
    // 0.5 s in.
    while (vigil.NoteAt < vigil.Notes.Count && vigil.Notes[vigil.NoteAt].At / 42f <= vigil.LineClock) {
        var note = vigil.Notes[vigil.NoteAt++];
        if (voicesOn) {
            Sfx.PlayAt(Babble.Sound(note.Vowel, vigilGender), vigilMouth,
                0.328f * note.Weight,
                Babble.Pitch(vigil.Voice, note.Step, vigilGender));
            vigil.NotesHeard++;
        }
    }
    // A quarter second of tail after the last character lets the final note ring before the
    // speaker is cleared.
    if (vigil.LineClock < vigil.LineSeconds + 0.25f) {
        return;
    }
    vigil.LastSpeaker = speaker;
    vigil.Speaker = null;
    // a lull now and then, a short one most times between one of them ending and the next
    // beginning
    vigil.Quiet = _vigilRandom.NextSingle() < 0.18f ? Rand(RunnersLead, 7f) : Rand(0.5f, 1.8f);

    float Rand(float min, float max) => min + _vigilRandom.NextSingle() * (max - min);
}

private static void StopTheTalk(VigilRun vigil, float quiet) {
    // Keeping a speaker who was cut off as the last speaker stops him from starting again first
    // once the talk resumes.
    if (vigil.Speaker is { } talker) {
        vigil.LastSpeaker = talker;
    }
    vigil.Speaker = null;
    vigil.Notes = new List<Babble.Note>();
    vigil.NoteAt = 0;
    // Max means a call with a quiet of 0 leaves any pause still running as it is.
    vigil.Quiet = MathF.Max(vigil.Quiet, quiet);
}

/// <summary>Which voice this guard or the mayor has when he is talking: the mayor's own,
/// read off the villager reported as him, or a guard's voice in the run's town.</summary>
private static (float Pitch, uint Seed) VigilVoice(IncidentRun run, Mob speaker) {
    // The mayor speaks in his own voice only if a villager was reported as him, and otherwise
    // falls back to a guard's voice.
    if (ReferenceEquals(speaker, run.Mayor) && run.Reported is { } rv) {
        return (DialogueScreen.VoiceOf(rv.Name, rv.Village),
            DialogueScreen.PersonOf(rv.Name, rv.Village));
    }
    string town = run.Town?.Item3 ?? "";
    // Only guard B speaks as "GUARD TWO"; anyone else, the mayor included, speaks as "GUARD".
    string speaks = ReferenceEquals(speaker, run.GuardB) ? "GUARD TWO" : "GUARD";
    return (DialogueScreen.VoiceOf(speaks, town), DialogueScreen.PersonOf(speaks, town));
}

/// <summary>
/// The watch is over: with no home to go to, or with the whole party out of the player's
/// sight, the vigil simply ends; otherwise the party sets off on the walk home.
/// </summary>
private void SetOffHome(IncidentRun run, VigilRun vigil, List<Mob> party) {
    Vector3? home = vigil.Home;
    // A party no one will see walking is dismissed at once rather than walked home.
    if (home == null || party.All(m => WolfPack.FlatMetres(m.Feet, _player.Position) > 60f)) {
        EndTheVigil(run, "gone home out of sight");
        return;
    }
    StopTheTalk(vigil, 0f);
    vigil.Stage = VigilStage.Leaving;
    vigil.Walked = 0f;
    // The stuck check measures from the lead's own feet, so the mayor is used where there is one,
    // else the first in the party.
    vigil.ProgressFrom = (run.Mayor ?? party[0]).Feet;
    vigil.ProgressClock = 0f;
    Console.WriteLine("Quest: five minutes - the party sets off home to "
        + (run.Town?.Item3 ?? "town") + ".");
}

/// <summary>
/// The walk home: the lead walks toward home and the guards follow in formation. Within
/// 30 m of home, out of the player's sight, or after four minutes the vigil ends. A lead
/// that has made less than a metre of progress in three seconds side-steps for a while.
/// </summary>
private void WalkHome(IncidentRun run, VigilRun vigil, List<Mob> party, float dt) {
    vigil.Walked += dt;
    // A dead mayor hands the lead to the first in the party, which is assumed not to be empty
    // here.
    Mob lead = run.Mayor is { IsAlive: true } mayor ? mayor : party[0];
    if (vigil.Home is not { } home || WolfPack.FlatMetres(lead.Feet, home) <= 30f) {
        EndTheVigil(run, "home in town");
        return;
    }
    // The 240 s cap, four minutes, ends a walk that never arrives home.
    if (party.All(m => WolfPack.FlatMetres(m.Feet, _player.Position) > 60f) || vigil.Walked >= 240f) {
        EndTheVigil(run, "out of sight on the walk home");
        return;
    }
    Vector3 toward = WrenScene.Flat(home - lead.Feet);
    vigil.ProgressClock += dt;
    if (vigil.ProgressClock >= 3f) {
        // The lead is stuck if he moved under 1 m in 3 s; he then sidesteps for 2.5 s and flips
        // the side each time, so a second stall tries the other way.
        if (WolfPack.FlatMetres(lead.Feet, vigil.ProgressFrom) < 1f) {
            vigil.Sidestep = 2.5f;
            vigil.SidestepSide = -vigil.SidestepSide;
        }
        vigil.ProgressFrom = lead.Feet;
        vigil.ProgressClock = 0f;
    }
    Vector3 goal = home;
    if (vigil.Sidestep > 0f) {
        vigil.Sidestep -= dt;
        // The side direction is the walking way turned a quarter turn on the ground, and the goal
        // lies 6 m aside and 1 m ahead of the lead.
        Vector3 side = new Vector3(-toward.Z, 0f, toward.X) * vigil.SidestepSide;
        goal = lead.Feet + side * V(6f) + toward * V(1f);
    }
    lead.SprintBlend = 0;
    lead.Stalk(_world, goal, V(1.5f), dt);
    var slots = Incident.Formation(lead.Feet, toward);
    int n = 0;
    foreach (Mob g in GuardsOf(run)) {
        // The first guard takes the formation's second slot and any later guard the third.
        Vector3 slot = n++ == 0 ? slots.Item2 : slots.Item3;
        g.SprintBlend = 0;
        if (WolfPack.FlatMetres(g.Feet, slot) > 0.6f) {
            g.Stalk(_world, slot, V(1.9499999f), dt);
        } else {
            g.Halt();
            g.TurnToward(home, dt, 4f);
        }
    }
}

private void EndTheVigil(IncidentRun run, string why) {
    // The party list is copied first, because dismissing a mob may change it while it is being
    // read.
    foreach (Mob mob in run.Party.ToList()) {
        _entities.Dismiss(mob);
    }
    run.Mayor = run.GuardA = run.GuardB = null;
    run.Bound.Clear();
    run.Vigil = null;
    Console.WriteLine("Quest: the vigil at the wagon is over - " + why + ".");
}
}
