/*
 * Self-checks for the serpent's moves, its sounds and its wiring. A server snake and a client
 * puppet are stepped together frame by frame, and the puppet applies each frame's net pose. Each
 * move's creature clip is started on the snake, and the puppet's clip, pose, head and tail are
 * then compared against the snake's. The sound checks hold the shipped snake sounds to lengths and
 * peaks and to the sound maker's output byte for byte. They then listen to a simulated fight and
 * match cue times to the windup and to clip fractions. The wiring checks hold the clips, dials,
 * reach and chase speed to fixed values and search source files for exact lines.
 */
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using System.Buffers.Binary;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The serpent's two moves the player can be caught in: the tail swipe and the
/// venom fall.
/// </summary>
public static partial class SerpentSelfTest
{
    /// <summary>
    /// Returns true only when, for each of the seven move, onset and reach cases below, the puppet
    /// plays the snake's clip and passes X at that onset.
    /// </summary>
    private static bool AClientPosesTheMoves()
    {
        // The stage is disposed when the method ends, and that includes each early return.
        using var st = new Stage();
        var library = Library();
        var boss = BossKind(1.05f, library);
        // One stand gives the feet for the snake, for the appearance message and for the puppet,
        // so both bodies start on the same spot.
        var feet = st.Stand(0, 0);

        // A snake, for the client on the other end of the wire to puppet.
        var snake = st.Snake(feet, 0f, boss);
        // Net id 9 is the same on the snake, on the appearance message and on the puppet.
        snake.NetId = 9;
        // The puppet's kind is rebuilt from an appearance message, as a client would get it, and
        // is not taken straight from the boss kind.
        var kind = RemoteMobs.KindOf(library, new MobAppeared
        {
            NetId = 9,
            Design = "grid_serpent",
            Name = "The Core Serpent",
            HeightMetres = boss.HeightMetres,
            WidthMetres = boss.WidthMetres,
            Feet = feet,
        });
        // The puppet faces 0, as the snake does, so any difference between them comes from the
        // poses it is sent.
        var puppet = new Mob(kind, feet, 1, new Random(9))
        {
            NetId = 9,
            IsPuppet = true,
            Facing = 0f,
        };

        // Forty frames to settle, then the snake is forced into Chase and run twenty more, so each
        // move starts on a chasing snake that the puppet already follows.
        Drop(40, st, snake, puppet);
        EntityManager.SetStateForChecks(snake, MobState.Chase);
        Drop(20, st, snake, puppet);

        // The onset is a fraction of the clip's length. The reach is the largest head and tail
        // gap, in metres, that X allows at that moment, and the tail swipe is checked at five
        // points with allowances from 1.2 to 12.
        foreach (var (attack, onset, reach) in new[]
        {
            (MobSpecialAttack.TailSwipe, 0.2f, 1.2f),
            (MobSpecialAttack.TailSwipe, 0.4f, 4.5f),
            (MobSpecialAttack.TailSwipe, 0.61f, 4.5f),
            (MobSpecialAttack.TailSwipe, 0.71f, 12f),
            (MobSpecialAttack.TailSwipe, 0.9f, 6f),
            (MobSpecialAttack.VenomFall, 0.5f, 1.2f),
            (MobSpecialAttack.VenomSpit, 0.4f, 1.2f),
        })
        {
            // The clip is the move, so the clip is what the client is
            // owed, at the moment the body reaches it.
            var clip = SpecialMoves.CreatureClipFor(attack, brawler: false)!;
            snake.Animation.Start(clip, st.Player);
            // Seeks a third of a second before the onset, clamped at zero, so the twenty frames
            // that follow reach the onset. Dt is 1/60 here, as the 540 frames of nine seconds
            // below show. A 3 s clip at 0.2 is due at 0.6 s, so it seeks to about 0.267 s and
            // twenty frames bring it to 0.6 s.
            snake.Animation.SeekTo(MathF.Max(0f, onset * clip.Duration - 1f / 3f));
            Drop(20, st, snake, puppet);

            // Clip ids are compared, so a puppet with no clip at all fails too.
            if (puppet.Animation.Clip?.Id != clip.Id)
                return Say($"    the client's puppet is not playing {clip.Id}");
            if (!X($"{attack} at {onset:0.00} of its clip", reach, st, snake, puppet)) return false;

            // Stopping the clip and running fifty frames lets the next case start from a snake
            // that has left the last move.
            snake.Animation.Stop();
            Drop(50, st, snake, puppet);
        }
        return true;
    }

    /// <summary>
    /// Runs the stage <paramref name="frames"/> frames: the server's snake updates, then the client's
    /// puppet applies the pose it sent, so the puppet runs one step behind on the same clock.
    /// </summary>
    private static void Drop(int frames, Stage st, Mob snake, Mob puppet)
    {
        // Within each frame the server updates first and the client applies that frame's pose
        // after it, so the puppet always trails by one update.
        for (int i = 0; i < frames; i++)
        {
            st.Entities.Update(Dt, st.Player);
            // The snake's net pose goes through Through before the puppet applies it with the same
            // Dt.
            puppet.ApplyNet(Through(snake.NetPose()), Dt);
        }
    }

    /// <summary>
    /// Whether the client's puppet shows what the server's snake does at this moment: the same pose,
    /// and its head and the tail's end no more than <paramref name="reach"/> metres from the server's.
    /// </summary>
    private static bool X(string what, float reach, Stage st, Mob snake, Mob puppet)
    {
        // Both sides compute their pose the same way, and the poses must agree within 0.05 before
        // any distances are measured.
        var server = snake.SerpentPoseNow();
        var client = puppet.SerpentPoseNow();
        if (!Near(server, client, 0.05f))
            return Say($"    {what}: the server's pose {server}, the client's {client}");
        // The last body piece stands for the tail's end. Both gaps go through Metres before they
        // are held to the reach.
        float heads = Metres(Vector3.Distance(snake.Body.Head.Feet, puppet.Body.Head.Feet));
        float tails = Metres(Vector3.Distance(snake.Body.Pieces[^1].Feet, puppet.Body.Pieces[^1].Feet));
        // It fails if either gap exceeds the reach, so a head that matches cannot hide a tail that
        // lags.
        if (heads > reach || tails > reach)
            return Say($"    {what}: the heads are {heads:0.00} m apart, the tails {tails:0.00} m (within {reach:0.0} m)");
        return true;
    }

    /// <summary>
    /// Returns true only when the snake's sounds are shipped, reproducible, wired to its voice and
    /// heard at the right moments of a simulated fight.
    /// </summary>
    private static bool TheSnakeIsHeard()
    {
        // The voices the snake's own strikes are made of, and the check
        // that they are on the disc the player dials the fight's speech.
        var sounds = new SoundBank(Paths.Sfx);
        // Each name comes with the shortest and longest length in seconds that every one of its
        // variants must have.
        foreach (var (name, min, max) in new[]
        {
            ("snake_hiss", 0.4, 0.9), ("snake_hiss_big", 0.9, 1.8),
            ("snake_strike", 0.15, 0.5), ("snake_coil", 0.6, 1.3),
            ("snake_lash", 0.5, 1.0), ("snake_gurgle", 1.0, 2.2),
            ("snake_spit", 0.15, 0.5),
        })
        {
            if (!sounds.Has(name)) return Say($"    content/sfx has no {name} (Belnozo --makesounds writes it)");
            foreach (var clip in sounds.Variants(name))
            {
                // Length assumes 44100 samples a second, so 22050 samples is 0.5 s. Max over an
                // empty sample array would throw rather than fail.
                var seconds = clip.Samples.Length / 44100d;
                var peak = clip.Samples.Max(MathF.Abs);
                if (seconds < min || seconds > max) return Say($"    {clip.Name} is {seconds:0.00} s long: it should be {min:0.0}-{max:0.0}");
                // The loudest absolute sample must lie in 0.5 to 0.99. Below that it is called
                // inaudible and above it clipped.
                if (peak < 0.5f || peak > 0.99f) return Say($"    {clip.Name} peaks at {peak:0.00}: inaudible or clipped");
            }
        }
        if (sounds.Variants("snake_hiss").Count < 3)
            return Say($"    the hiss has {sounds.Variants("snake_hiss").Count} variant(s): a run of bites would be one hiss over and over");
        // A numbered variant name is used to look up the sound group, and it must come back as
        // Grunts.
        if (SoundGroups.Of("snake_hiss_2") != SoundGroup.Grunts) return Say("    the snake's hiss is not on the fight's voice dial");

        // What the game loads is what the sound maker makes.
        var source = Path.Combine(Path.GetTempPath(), "belnozo_snake_sounds_" + Guid.NewGuid());
        try
        {
            // Only the sound maker's names that start with snake_ are kept, matched ordinally.
            var made = SoundSmith.WriteVehicleSounds(source).Where(m => m.StartsWith("snake_", StringComparison.Ordinal)).ToList();
            // Ten is three hisses, two big hisses, and one each of the strike, coil, lash, gurgle
            // and spit.
            if (made.Count != 10) return Say($"    the sound maker makes {made.Count} snake sounds, not the hiss x3, the big hiss x2, the strike, the coil, the lash, the gurgle and the spit");
            foreach (var mod in made)
            {
                var shipped = Path.Combine(Paths.Sfx, mod + ".wav");
                if (!File.Exists(shipped)) return Say($"    {mod}.wav is not shipped in content/sfx");
                // Each shipped file must equal, byte for byte, the file the sound maker just
                // wrote.
                if (!File.ReadAllBytes(shipped).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(source, mod + ".wav"))))
                    return Say($"    content/sfx/{mod}.wav is not what the sound maker makes");
            }
        }
        finally { try { if (Directory.Exists(source)) Directory.Delete(source, true); } catch (IOException) { } }

        // The design plays its voice, and so does the boss it becomes.
        var library = Library();
        // A design that is not found gives a null voice, and that fails here as well.
        if (library.Find("grid_serpent")?.Voice != "snake_hiss")
            return Say($"    the serpent's design has the voice '{library.Find("grid_serpent")?.Voice}', not its hiss");
        if (BossKind(1.05f, library).Voice != "snake_hiss")
            return Say($"    the boss the card makes cries '{BossKind(1.05f, library).Voice}', not its hiss");

        // A fight heard end to end with the sims off: a serpent at the
        // player's feet keeps its hiss, its strikes, its coil, its spit and
        // its gurgle falling at the seconds its clips put them, and behind
        // the player chasing. The clock counts with EntityManager's, so a
        // cue is heard at the time it fell.
        using var st = new Stage();
        var boss = BossKind(1.05f, library);
        var heard = new List<(float At, string Name)>();
        var clock = 0f;
        // Each sound cue is stamped with the clock as it was set before the update that raised it.
        st.Entities.Cued += (cue, _, _) =>
        {
            if (cue.Kind == CueKind.Sound) heard.Add((clock, cue.Name));
        };
        // A persistent tier-2 boss spawns at the stand, and the player stands three V units to its
        // side.
        var snake = st.Entities.SpawnAt(boss, st.Stand(0, 0), tier: 2, persistent: true, null);
        snake.IsBoss = true;
        var player = new Player();
        var beside = snake.Feet + new Vector3(V(3f), 0f, 0f);
        // Nine seconds of bite fight, standing beside the snake the whole
        // time.
        for (var frame = 0; frame < 540; frame++)
        {
            clock = frame * Dt;
            player.Position = beside;
            // The player is healed each frame, so nine seconds of bites cannot end the fight
            // early.
            player.Heal(player.MaxHealth);
            st.Entities.Update(Dt, player);
        }
        var hisses = heard.Where(h => h.Name == "snake_hiss").ToList();
        var strikes = heard.Where(h => h.Name == "snake_strike").ToList();
        if (hisses.Count < 3) return Say($"    nine seconds of a bite fight, and the snake hissed {hisses.Count} times: [{string.Join(", ", heard.Select(h => $"{h.Name}@{h.At:0.0}"))}]");
        // There must be at least three strikes, and the number of hisses and strikes may differ by
        // one at most, since a bite can be cut off at either end of the nine seconds.
        if (strikes.Count < 3 || Math.Abs(strikes.Count - hisses.Count) > 1)
            return Say($"    {hisses.Count} hisses and {strikes.Count} strikes in nine seconds of bites: one of each a bite");
        // The strike should come 72% of the windup after its hiss. A 1 s windup puts it 0.72 s
        // after the hiss, with 0.1 s allowed either way.
        var lurch = snake.WindupDuration * 0.72f;
        foreach (var hit in strikes)
        {
            // Pairs each strike with the latest hiss no later than it, with 0.001 s of slack. With
            // no such hiss, -9 makes the gap far too large, so the check fails.
            var because = hisses.Select(h => h.At).Where(at => at <= hit.At + 0.001f).DefaultIfEmpty(-9f).Max();
            if (MathF.Abs(hit.At - because - lurch) > 0.1f)
                return Say($"    a strike at {hit.At:0.00} s came {hit.At - because:0.00} s after its hiss: the lurch is {lurch:0.00} s into the windup");
        }

        // Ten times its maximum health is dealt to end the first snake, then four frames run
        // before the next part.
        snake.ApplyDamage(snake.MaxHealth * 10f, Vector3.Zero, player);
        for (var i = 0; i < 4; i++) st.Entities.Update(Dt, player);

        // Every one of the creature's own moves plays a sound where its
        // clip marks it.
        var elsewhere = st.Snake(st.Stand(200, 0), facing: 0f, boss);
        var elsewherePlayer = new Player { Position = elsewhere.Feet + new Vector3(0f, 0f, V(6f)) };
        foreach (var (attack, expected) in new[]
        {
            (MobSpecialAttack.TailSwipe, new[] { ("snake_coil", 0.64f), ("snake_lash", 0.496f) }),
            (MobSpecialAttack.VenomFall, new[] { ("snake_gurgle", 0.34f) }),
            (MobSpecialAttack.VenomSpit, new[] { ("snake_spit", 0.5f) }),
        })
        {
            heard.Clear();
            elsewhere.Animation.Stop();
            // The creature clip is preferred and the player's clip is the fallback. A move with
            // neither fails.
            var clip = SpecialMoves.CreatureClipFor(attack, brawler: false) ?? SpecialMoves.ClipFor(attack);
            if (clip is null) return Say($"    no clip for {attack}");
            elsewhere.Animation.Start(clip, elsewherePlayer);
            // The clock keeps running from the fight above, so cue times are measured from when
            // this clip began.
            var began = clock;
            // The clip's length at 60 frames a second plus thirty spare frames, so a 1.5 s clip
            // runs for 120 frames.
            for (var frame = 0; frame < (int)(clip.Duration * 60f) + 30; frame++)
            {
                clock += Dt;
                elsewherePlayer.Heal(elsewherePlayer.MaxHealth);
                st.Entities.Update(Dt, elsewherePlayer);
            }
            foreach (var (name, fraction) in expected)
            {
                var when = heard.Where(h => h.Name == name).ToList();
                if (when.Count == 0) return Say($"    the {attack} made no {name}: heard [{string.Join(", ", heard.Select(h => $"{h.Name}@{h.At - began:0.00}"))}]");
                // Only the first cue of each name is timed.
                var at = when[0].At - began;
                // A TailSwipe coil due at 0.64 of a 2 s clip is due at 1.28 s, and it may come up
                // to 0.2 s either side of that.
                var due = fraction * clip.Duration;
                // The cue drops when the simulation reaches the clip's time.
                if (MathF.Abs(at - due) > 0.2f)
                    return Say($"    the {attack}'s {name} came {at:0.00} s in, not at {due:0.00} s (heard [{string.Join(", ", heard.Select(h => $"{h.Name}@{h.At - began:0.00}"))}], the clip {clip.Id} of {clip.Duration:0.0} s)");
            }
        }
        Console.WriteLine($"    {hisses.Count} hisses and {strikes.Count} strikes in nine seconds of bites, each strike {lurch:0.00} s after its hiss; the coil, lash, gurgle and spit as their clips play");
        return true;
    }

    /// <summary>
    /// Returns true only when both serpent moves are creature-only clips with the right moves,
    /// markers, blend and dials, and the reach, chase speed and pinned source lines all hold.
    /// </summary>
    private static bool TheMovesAreWired()
    {
        var tunings = CombatTuning.Current;
        var reach = V(3.6f);

        // Both moves are the serpent's own, and neither is the player's:
        // two more things the creature can do to the person, held to their
        // own cooldowns and to what hurting them is for.
        foreach (var (attack, clip, moment) in new[]
        {
            (MobSpecialAttack.TailSwipe, "tailswipe", "swipe"),
            (MobSpecialAttack.VenomFall, "venomfall", "fall"),
        })
        {
            // The player's clip table must have no clip for either move.
            if (SpecialMoves.ClipFor(attack) is not null) return Say($"    the player is offered {clip}, a creature's move");
            var creature = SpecialMoves.CreatureClipFor(attack, brawler: false);
            // The creature cut's id is the clip name followed by -mob.
            if (creature is null || creature.Id != clip + "-mob") return Say($"    there is no creature cut {clip}-mob");
            if (creature.Move != (attack == MobSpecialAttack.TailSwipe ? MoveKind.TailSwipe : MoveKind.VenomFall))
                return Say($"    {creature.Id} drives the move {creature.Move}");
            if (SpecialMoves.AttackFor(creature.Move) != attack) return Say($"    the move {creature.Move} is not the special attack {attack}");
            // The pattern fails when the marker is missing. When it is there, its time (fraction
            // times duration) must be at least 0.35 s.
            if (creature.Moment(moment) is not float marked || marked * creature.Duration < 0.35f)
                return Say($"    {creature.Id} marks '{moment}' at {creature.Moment(moment).GetValueOrDefault() * creature.Duration:0.00} s: a creature's clip shows its move a third of a second before it lands");
            // Replace blending is required for the clip to own the body.
            if (creature.Blend != BlendMode.Replace) return Say($"    {creature.Id} does not own the body");
            if (!MobSpecialAttacks.Has(attack, AbilityDial.Cooldown) || !MobSpecialAttacks.Has(attack, AbilityDial.Radius)
                || !MobSpecialAttacks.Has(attack, AbilityDial.Damage))
                return Say($"    {attack} lacks a dial the Gamemaker is told it has");
        }
        // Only the venom fall also needs a Duration dial.
        if (!MobSpecialAttacks.Has(MobSpecialAttack.VenomFall, AbilityDial.Duration))
            return Say("    the venom fall has no Duration dial for how long a puddle lies");

        // The swipe hits everything about the place it swings from...
        if (!SpecialMoves.InReach(MobSpecialAttack.TailSwipe, V(1f), reach, V(2.6f), tunings, null)) return Say("    the tail swipe is not thrown at a player on top of the snake");
        if (!SpecialMoves.InReach(MobSpecialAttack.TailSwipe, V(9.5f), reach, V(2.6f), tunings, null)) return Say("    the tail swipe is not thrown at a player inside the ring's edge");
        if (SpecialMoves.InReach(MobSpecialAttack.TailSwipe, V(10.5f), reach, V(2.6f), tunings, null)) return Say("    the tail swipe is thrown at a player just past the ring, which it cannot touch");
        if (SpecialMoves.InReach(MobSpecialAttack.TailSwipe, V(14f), reach, V(2.6f), tunings, null)) return Say("    the tail swipe is thrown at a player well past the ring");

        // ...and the venom reaches a player near or far.
        if (!SpecialMoves.InReach(MobSpecialAttack.VenomFall, V(1f), reach, V(2.6f), tunings, null)) return Say("    the venom fall has a reach");
        if (!SpecialMoves.InReach(MobSpecialAttack.VenomFall, V(60f), reach, V(2.6f), tunings, null)) return Say("    the venom fall has a reach");

        var boss = BossKind(1.05f, null);
        // Half the boss's chase speed must fall within 5.5 to 9.
        var headlong = boss.ChaseSpeed * 0.5f;
        if (headlong is < 5.5f or > 9f) return Say($"    the boss chases at {headlong:0.0} m/s: it should be faster than a walk (5.2) and slower than a sprint (9.5)");

        var root = SourceRoot();
        var manager = ReadSource(root, "Entities", "EntityManager.cs");
        var abilities = ReadSource(root, "Entities", "EntityManagerAbilities.Tiers.cs");
        var mob = ReadSource(root, "Entities", "Mob.cs");
        var wire = ReadSource(root, "Entities", "Mob.Net.cs");
        var sceneRenderer = ReadSource(root, "Rendering", "SceneRendererSerpent.cs");
        var game = ReadSource(root, "Core", "Game.cs");
        // Each pin is an exact ordinal substring of the file's text. The && chain stops at the
        // first file that fails, so later files go unchecked after it.
        return Pins(manager, ("else if (e.Name == \"swipe\") ResolveTailSwipe(caster, player);", "the clip's swipe marker does not land the tail swipe"),
               ("else if (e.Name == \"fall\") ResolveVenomFall(caster, player);", "the clip's fall marker does not throw the venom"),
               ("VenomFallDue(mob)", "the driver never asks whether the venom fall is due"),
               ("Consider(MobSpecialAttack.TailSwipe);", "the tail swipe is not among the moves the driver weighs"),
               ("mob.FallWait = mob.TuningFor(attack) is { Cooldown: > 0f } fall ? fall.Cooldown : SerpentMoves.FallCooldownSeconds;", "the venom fall keeps no wait of its own"))
               && Pins(abilities, ("TickSerpentMoves(dt, player);", "the venom and the swipe's warning are never ticked"))
               && Pins(mob,
               ("snake.Advance(VisualFeet, Facing, BodySize, WalkPhase, WalkIntensity, SerpentPoseNow(), dt)", "the snake's body is not posed as it moves"),
               ("if (Body is not null) _biteCount++;", "a snake does not count its bites"),
               ("Sound(\"snake_strike\", 0.9f, 0.08f);", "a snake's lurch is not heard"),
               ("FallCasts = 0;", "the venom fall's count is not forgotten when the fight is over"))
               && Pins(wire, ("(byte)(Math.Clamp(_run, 0, 15) | ((_biteCount & 15) << 4))", "a client is not told the bite count"),
               ("var posed = SerpentPoseNow();", "a client's puppet is not posed from the same numbers"))
               && Pins(sceneRenderer, ("var posed = body.Ready ? body.Head :", "the head is drawn where the creature's feet are, not where the pose carries it"))
               && Pins(game, ("QueueSerpentZones();", "the dangers on the ground are never drawn"));
    }

    /// <summary>
    /// True only when every pin is found, so an empty list passes. The first missing pin reports
    /// its reason with the pin itself.
    /// </summary>
    private static bool Pins(string source, params (string Pin, string Why)[] pins)
    {
        foreach (var (pin, why) in pins)
        {
            if (!source.Contains(pin, StringComparison.Ordinal)) return Say($"    {why} ({pin})");
        }
        return true;
    }

    /// <summary>
    /// Climbs from the app's base folder to the first folder that holds Belnozo.slnx. If none is
    /// found it falls back to ".", so the path is then relative to the working directory.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        var top = dir?.FullName ?? ".";
        return Path.Combine(top, "src", "Belnozo");
    }

    /// <summary>
    /// Adds up the six Check results, run in the order listed.
    /// </summary>
    private static int RunReachChecks() =>
        Check("THE SNAKE RAISES ITS HEAD TO BITE A PLAYER ON A LEDGE (\"strike the player anyway\"): the bite's pose is carried up by the lift and comes home to the lifted head; a player on the floor sees no lift at all; one standing 7 m up is bitten, with the head at their height as the blow lands; one past what the head can rear to is not", TheSnakeRearsToBiteAPlayerOnALedge)
        + Check("THE TAIL WHACK'S POSE AND BODY: the tail rises and cocks back, lashes the whole way round and lies back where it began, the body ahead of the whip stays put, and the clip lands its blow in the middle of the lash", TheTailWhackPoseAndBody)
        + Check("THE TAIL WHACK HURTS AND THROWS BACK a player in the disc about the place the tail whips from - not past its edge, not above it, not at the head - and a body nothing can hurt is neither hurt nor thrown", TheTailWhackHurls)
        + Check("A PLAYER AT THE TAIL IS WHACKED (\"prioritizing the end of the tail\"): three blows from beside the tail's end bring the whack, and it lands; blows from beside the head, from far from the tail, or spread between the two bring none, and the score drains; it waits its own seven seconds", ThePlayerAtTheTailIsWhacked)
        + Check("A CLIENT SEES THE HEAD RISE AND THE TAIL WHIP AS THE SERVER DOES: the lift rides the pose the server sends, and the whack's clip poses the same tail", AClientSeesTheRiseAndTheWhack)
        + Check("THE RISE AND THE WHACK ARE WIRED: the whack's clip, markers, dials and reach, the bite's reach upward, the lift on the wire, the driver, the marker, the shove's pause and the ground disc", TheRiseAndTheWhackAreWired);
}
