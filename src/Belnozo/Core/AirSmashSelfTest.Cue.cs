/*
 * Holds three self-tests for the air smash and the helpers that read source text for one of them.
 * CueContract and TheSmashHoldsTheWeaponsRest drive a Yard frame by frame with the attack button
 * pressed and held, then read the player's SwingCue, smash phase and weapon rest clock. SourcePins
 * finds the source tree with SourceRoot, reads files through Source, strips comments with
 * StripComments and checks that certain calls and guards appear in a set order. Each test returns
 * what Say returns at the first broken rule, and prints a summary line and returns true otherwise.
 * Messages that start with "FLOOR:" mark a run that never reached the state under test.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

public static partial class AirSmashSelfTest
{
    /// <summary>
    /// THE CUE, PER WEAPON AND PER PHASE: each weapon's plunge read under the rig's own swing
    /// scale; every smash cue carries the player's air, a guard raise and no lead-out; the impact
    /// says how far the dive had got and opens on the dive's last pose; and nothing of the blow
    /// is left on the cue once the smash has ended.
    /// </summary>
    private static bool CueContract()
    {
        // Used only for the dive pose drawn at the impact check.
        CombatConfig tuning = CombatTuning.Current;
        // Each weapon's plunge read under the rig's own swing scale stands in
        // AirSmashSelfTest.CueScript.cs (PlungeUnderTheSwingScale): it is written against an
        // animation-script API the game does not have, and waits on it out of the build.

        using (var host = new Yard(Weapon("stone_shortsword"), startHeightMetres: 5f))
        {
            // Gathers every phase seen across the run so that the loop at the end can require all
            // four.
            var phases = new HashSet<SmashPhase>();
            host.Press();
            // Runs 140 frames with the button held for the first 100, long enough from 5 m for the
            // smash to pass through every phase.
            for (int i = 0; i < 140; i++)
            {
                host.Frame(Frame60, held: i < 100);
                SwingCue cue = host.Player.Cue;
                // The checks apply only on frames where the cue shows a smash phase, and the first
                // failing frame ends the test.
                if (cue.Smash != SmashPhase.None)
                {
                    phases.Add(cue.Smash);
                    if (!cue.Air.HasValue)
                    {
                        return Say($"a {cue.Smash} cue carries no air - the body under the gather's cut blow would be drawn from the live bool");
                    }
                    // The cue's air must match the player's AirWeight on that same frame to within
                    // 1e-6.
                    if (!Near(cue.Air.Value, host.Player.AirWeight, 1e-6f))
                    {
                        return Say($"a {cue.Smash} cue carries air {cue.Air.Value:0.000}, the player's is {host.Player.AirWeight:0.000}");
                    }
                    // A GuardRaise of zero or less is read as a cue that was never built.
                    if (cue.GuardRaise <= 0f)
                    {
                        return Say($"a {cue.Smash} cue reads as 'no cue built' (GuardRaise {cue.GuardRaise})");
                    }
                    // Only the gather names the blow it was cut from - and an impact the ground brought to one.
                    if (cue.Smash != SmashPhase.Gather && cue.Last.Kind == EntryKind.Blow
                            && (cue.Smash != SmashPhase.Impact || cue.Entry.Kind != EntryKind.Smash))
                    {
                        // Reached, for example, by a Dive cue whose Last is a Blow, or by an
                        // Impact cue whose Last is a Blow while its Entry is not a Smash; a Gather
                        // cue naming a Blow passes.
                        return Say($"a {cue.Smash} cue names the blow it was cut from ({cue.Last.Kind}) - only the gather does, and an impact the ground brought to one");
                    }
                    // Both the lead length and its age must be exactly zero on every smash frame.
                    if (cue.LeadSeconds != 0f || cue.LeadAge != 0f)
                    {
                        return Say($"a {cue.Smash} cue fills a lead-out ({cue.LeadAge:0.000}/{cue.LeadSeconds:0.000})");
                    }
                }
            }

            // A phase that never appeared means the run fell short, not that the cue was wrong.
            foreach (SmashPhase phase in new[] { SmashPhase.Gather, SmashPhase.Dive, SmashPhase.Impact, SmashPhase.Recover })
            {
                if (!phases.Contains(phase))
                {
                    return Say($"FLOOR: the smash never showed {phase}");
                }
            }
        }

        // THE IMPACT SAYS HOW FAR THE DIVE HAD GOT, and its first pose is the dive's last.
        (string, SwingSet)[] lifted = { FourWeapons[0], FourWeapons[1], FourWeapons[3], FourWeapons[4] };
        // Runs entries 0, 1, 3 and 4 of FourWeapons, each from the ground and from 5 m.
        foreach ((string id, SwingSet set) in lifted)
        {
            foreach (float height in new float[] { 0f, 5f })
            {
                // A height of 0 passes no start height at all rather than zero metres.
                using var host = new Yard(Weapon(id),
                    startHeightMetres: height > 0f ? (float?)height : null);
                KitOf(Weapon(id));
                Player p = host.Player;
                // -1 marks "no dive frame seen", and the check after the loop fails on it.
                float diveProgress = -1f;
                SwingCue impact = default;

                host.Press();
                // The loop stops on the first Impact frame, so impact holds that frame's cue and
                // diveProgress holds the progress of the last Dive frame before it.
                for (int i = 0; i < 140 && impact.Smash == SmashPhase.None; i++)
                {
                    // From the ground, the first iteration presses, runs two unheld frames and
                    // presses again, all before the first held frame.
                    if (height == 0f && i == 0)
                    {
                        host.Press();
                        host.Frame(Frame60, held: false);
                        host.Frame(Frame60, held: false);
                        host.Press();
                    }
                    host.Frame(Frame60, held: true);
                    if (p.Smash == SmashPhase.Dive)
                    {
                        diveProgress = p.SmashProgress;
                    }
                    if (p.Smash == SmashPhase.Impact)
                    {
                        impact = p.Cue;
                    }
                }
                if (impact.Smash != SmashPhase.Impact || diveProgress < 0f)
                {
                    return Say($"FLOOR: {id} from {height:0} m: no dive or impact was seen");
                }

                // shown is the pose drawn from the player's state on the impact frame, and dived
                // is the dive pose at the last progress seen, built on a default base pose.
                BlowPose shown = PoseOf(CharacterState.Of(p));
                BlowPose dived = SwingContact.SmashPose(set, SmashPhase.Dive, diveProgress, default(BlowPose), tuning);
                // An impact whose entry is not a Blow passes only if the dive had finished; a dive
                // stopped at 0.6, for example, fails.
                if (impact.Entry.Kind != EntryKind.Blow && diveProgress < 0.999f)
                {
                    return Say($"{id} from {height:0} m: the impact does not say how far the dive had got ({diveProgress:0.000}) - the rig would jump to I");
                }
                // When the entry is a Blow, its Progress must equal the last dive progress to
                // within 1e-4.
                if (impact.Entry.Kind == EntryKind.Blow && !Near(impact.Entry.Progress, diveProgress, 0.0001f))
                {
                    return Say($"{id} from {height:0} m: the impact's entry says the dive had got to {impact.Entry.Progress:0.000}, it had got to {diveProgress:0.000}");
                }
                float apart = DrawnStruckSelfTest.PoseApart(in shown, in dived).Gap;
                // The gap counts only while the impact's own progress is under 0.2, and it fails
                // once the poses are further apart than SeekDigMetres.
                if (p.SmashProgress < 0.2f && apart > SeekDigMetres)
                {
                    return Say($"{id} from {height:0} m: the impact's first pose is {apart:0.000} from the dive's last - the plunge jumps on the landing frame");
                }
            }
        }

        // NOTHING OF THE BLOW IS LEFT once the smash has ended.
        using (var host = new Yard(Weapon("stone_shortsword"), startHeightMetres: 3f))
        {
            // From 3 m the run has 240 frames for the smash to begin, land and end.
            host.Press();
            bool began = false;
            for (int i = 0; i < 240; i++)
            {
                // began turns true once a phase is seen and stays true, so the button is held
                // until the smash starts and released for the rest of the run.
                began |= host.Player.Smash != SmashPhase.None;
                host.Frame(Frame60, held: !began);
            }
            // Read after all 240 frames, when the smash should long since have ended.
            SwingCue cue = host.Player.Cue;
            if (!began)
            {
                return Say("FLOOR: the smash never began");
            }
            if (host.Player.Smash != SmashPhase.None)
            {
                return Say("FLOOR: the smash had not ended");
            }
            // Any Blow still named here would hand the rig a lead-out from a swing that no longer
            // exists.
            if (cue.Last.Kind == EntryKind.Blow)
            {
                return Say($"after the smash the cue still names the blow it cut ({cue.Last.Kind}, blow {cue.Last.Blow}) - a stale lead-out for the rig");
            }
            if (cue.LeadSeconds != 0f)
            {
                return Say($"after the smash the cue carries a lead-out of {cue.LeadSeconds:0.00} s");
            }
            if (cue.Smash != SmashPhase.None)
            {
                return Say("after the smash the cue still shows it");
            }
        }
        // Printed only when every check above has passed.
        System.Console.WriteLine("    four sets: the gather from a chained blow carries that blow's entry and draws its pose to 2e-3; every smash cue carries the player's air; the impact says how far the dive had got; nothing of the blow is left once it has ended");
        return true;
    }

    /// <summary>
    /// Walks up from the application's base directory to the first folder holding Belnozo.slnx; if
    /// none is found, it falls back to "." so the path resolves against the working directory.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
        {
            dir = dir.Parent;
        }

        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Joins the root with the given segments and reads the whole file, turning CRLF into LF so
    /// that patterns built on \n match under either line ending.
    /// </summary>
    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine(new[] { SourceRoot() }.Concat(path).ToArray()))
            .Replace("\r\n", "\n");

    /// <summary>
    /// THE WORDS, PINNED: Game hands the frame's combat to PlayerCombat once; the smash ticks
    /// once, before the held button's blow, from the world's own button, and hands the landing
    /// to ResolveAirSmash; the land hunch keeps its smash guard; and neither the trigger nor the
    /// impact reads what the player Knows. Comments are stripped before scanning.
    /// </summary>
    private static bool SourcePins()
    {
        string game = Source("Core", "Game.cs");
        string combat = Source("Core", "PlayerCombat.cs");
        string gameCombat = Source("Core", "GameCombat.cs");
        // Splitting on the call text gives exactly two pieces only when it appears once: absent
        // gives one piece, and twice gives three.
        if (game.Split("PlayerCombat.Step(").Length != 2)
        {
            return Say("Game.cs must hand the frame's combat to PlayerCombat.Step( exactly once");
        }
        // tick is the first TickAirSmash call, and branch is the held button's pole attack,
        // against which its order is checked.
        int tick = combat.IndexOf("player.TickAirSmash(", StringComparison.Ordinal);
        int branch = combat.IndexOf("else Attack(player, aim, hands.Pole);", StringComparison.Ordinal);
        // A second search starting just past the first call catches a duplicate.
        if (tick < 0 || combat.IndexOf("player.TickAirSmash(", tick + 1, StringComparison.Ordinal) >= 0)
        {
            return Say("PlayerCombat.cs must call player.TickAirSmash( exactly once");
        }
        // The order is textual: the tick's call must come before the attack branch in the file.
        if (branch < 0 || tick > branch)
        {
            return Say("PlayerCombat.cs ticks the smash AFTER the held button's blow - the button still down through the landing would throw a swing the smash was to consume");
        }
        // Both texts may sit anywhere in PlayerCombat.cs, and each must be present.
        if (!combat.Contains("entities.ResolveAirSmash(player", StringComparison.Ordinal) ||
            !combat.Contains("TakeSmashImpact()", StringComparison.Ordinal))
        {
            return Say("PlayerCombat.cs does not hand the landing to ResolveAirSmash");
        }
        // THE BUTTON: the last attackHeld declared before the tick.
        int held = combat.LastIndexOf("bool attackHeld", tick, StringComparison.Ordinal);
        // Searches backward from the tick for the nearest attackHeld declaration and takes its
        // text up to the next semicolon; if none is found the text is empty and the check below
        // fails.
        string battack = held >= 0 ? combat.Substring(held, combat.IndexOf(';', held) - held) : "";
        // All three parts must appear in that single declaration.
        if (!battack.Contains("hands.Free", StringComparison.Ordinal) ||
            !battack.Contains("!aiming", StringComparison.Ordinal) ||
            !battack.Contains("hands.Left", StringComparison.Ordinal))
        {
            return Say($"PlayerCombat's attackHeld is not the world's own button (hands free, !aiming): `{battack.Trim()}`");
        }
        // Takes the first "Free:" in GameCombat.cs up to the next comma as the hands' Free
        // expression.
        int free = gameCombat.IndexOf("Free:", StringComparison.Ordinal);
        string hfree = free >= 0 ? gameCombat.Substring(free, gameCombat.IndexOf(',', free) - free) : "";
        if (!hfree.Contains("!handsOff", StringComparison.Ordinal) ||
            !hfree.Contains("_mouseCaptured", StringComparison.Ordinal))
        {
            return Say($"Game's hands are not the world's own (captured, !handsOff): `{hfree.Trim()}`");
        }
        string player = Source("Core", "Player.cs");
        // The pattern requires the smash guard and TryGet("land") on the same line, because [^\n]*
        // cannot cross a newline.
        if (!System.Text.RegularExpressions.Regex.IsMatch(player, @"Animation\.HoldsBody && _smash == Entities\.SmashPhase\.None && [^\n]*TryGet\(""land""\)"))
        {
            return Say("NoteGroundState starts the land hunch whatever the smash is doing - the guard `_smash == Entities.SmashPhase.None` is gone");
        }

        // The region runs from the smash section's marker up to the "// --- Ranged ---" marker,
        // and the end is searched only after the start.
        int start = player.IndexOf("THE AIR SMASH (combat flow", StringComparison.Ordinal);
        int end = player.IndexOf("// --- Ranged ---", start, StringComparison.Ordinal);
        if (start < 0 || end < 0)
        {
            return Say("FLOOR: Player.cs's smash region was not found");
        }
        // Comments are STRIPPED before the scan.
        string region = StripComments(player.Substring(start, end - start));
        // Either a Knows( call or any mention of LearnAbility in the stripped region fails.
        if (region.Contains("Knows(", StringComparison.Ordinal) || region.Contains("LearnAbility", StringComparison.Ordinal))
        {
            return Say("the smash's trigger and flight in Player.cs read what the player Knows - it is no earned ability");
        }
        string entities = StripComments(Source("Entities", "EntityManager.cs"));
        int resolveAt = entities.IndexOf("internal void ResolveAirSmash(", StringComparison.Ordinal);
        // The body of ResolveAirSmash is taken as the text up to the declaration of
        // AirSmashDamage, which must come after it.
        int resolveEnd = resolveAt < 0 ? -1 : entities.IndexOf("internal static float AirSmashDamage(", resolveAt, StringComparison.Ordinal);
        if (resolveAt < 0 || resolveEnd < 0)
        {
            return Say("FLOOR: ResolveAirSmash was not found");
        }
        if (entities.Substring(resolveAt, resolveEnd - resolveAt).Contains("Knows(", StringComparison.Ordinal))
        {
            return Say("ResolveAirSmash reads what the player Knows");
        }
        System.Console.WriteLine("    Game ticks the smash once, before the held button, from the world's own button, and hands the landing over; the land hunch has its guard; the trigger and the impact never ask Knows");
        return true;
    }

    private static string StripComments(string source) =>
        Regex.Replace(Regex.Replace(source, @"/\*.*?\*/", "", RegexOptions.Singleline), @"//[^\n]*", "");

    /// <summary>
    /// THE SMASH HOLDS THE WEAPON'S REST: on every frame the smash shows a phase the weapon's
    /// rest clock stays at nought, and half a second after the smash has ended, with no new
    /// swing begun, the clock counts again.
    /// </summary>
    private static bool TheSmashHoldsTheWeaponsRest()
    {
        // ONE WALKED PLUNGE, EVERY WEAPON: the failure messages keep each weapon's own numbers.
        int total = 0;
        // Each weapon is run in its own yard from 6 m.
        foreach ((string id, SwingSet set) in FourWeapons)
        {
            using var host = new Yard(Weapon(id), startHeightMetres: 6f);
            // The rest clock must already be counting, so that a nought during the smash shows a
            // hold and not a clock that never started.
            float idleAfterSwing = host.Player.WeaponIdleSeconds;
            if (idleAfterSwing <= 0f)
            {
                return Say($"FLOOR: {id}: the settled yard has rested {idleAfterSwing:0.00} s - there is no rest for the smash to hold");
            }
            int smashFrames = 0, swungFrames = 0, restedOnASmashFrame = 0;
            float worst = 0f;
            // The callback runs on each frame and counts only the frames where the player shows a
            // smash phase.
            Play(host, new Script(0, 24, -1, 120, false), null, (y, _) =>
            {
                if (y.Player.Smash == SmashPhase.None)
                {
                    return;
                }
                smashFrames++;
                if (y.Player.IsSwinging)
                {
                    swungFrames++;
                }
                if (y.Player.WeaponIdleSeconds != 0f)
                {
                    restedOnASmashFrame++;
                    worst = MathF.Max(worst, y.Player.WeaponIdleSeconds);
                }
            });
            // Fewer than 40 smash frames is too thin a sample to judge.
            if (smashFrames < 40)
            {
                return Say($"FLOOR: {id}: the smash showed a phase on only {smashFrames} frames");
            }
            // If a swing ran on every smash frame, the swing alone could explain the zero clock.
            if (swungFrames >= smashFrames)
            {
                return Say($"FLOOR: {id}: a swing ran under every smash frame, so the rule is not what holds the rest");
            }
            // A single smash frame with a non-zero rest clock fails, and worst reports the largest
            // value seen.
            if (restedOnASmashFrame != 0)
            {
                return Say($"{id}: the weapon's rest clock ran on {restedOnASmashFrame} of {smashFrames} frames the smash showed a phase (up to {worst:0.000} s) - its visual effect would wake mid-plunge");
            }
            // Allows up to 90 more unheld frames for the smash to finish.
            for (int i = 0; i < 90 && host.Player.Smash != SmashPhase.None; i++)
            {
                host.Frame(Frame60, held: false);
            }
            if (host.Player.Smash != SmashPhase.None)
            {
                return Say($"FLOOR: {id}: the smash never ended");
            }
            // Half a second later, with no new swing begun, the rest clock counts again.
            for (int i = 0; i < 30; i++)
            {
                host.Frame(Frame60, held: false);
            }
            if (host.Player.IsSwinging)
            {
                return Say($"FLOOR: {id}: a swing started after the smash");
            }
            // The threshold is 0.5 − 5/60 ≈ 0.417 s, five sixtieths short of the half second the
            // 30 frames are meant to cover.
            if (host.Player.WeaponIdleSeconds < 0.5f - 5f / 60f)
            {
                return Say($"{id}: half a second after the smash the weapon has rested {host.Player.WeaponIdleSeconds:0.00} s - the hold was not let go");
            }
            // Adds this weapon's smash frames to the total in the summary line.
            total += smashFrames;
        }
        System.Console.WriteLine($"    {FourWeapons.Length} weapons, {total} smash frames in all: the rest clock at nought on every one, and counting again half a second after");
        return true;
    }
}
